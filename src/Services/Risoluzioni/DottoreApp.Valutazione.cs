using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il dottore dei programmi: stessa logica dell'anamnesi di Windows, ma per le app.
///
/// Il giro da applicare:
///   1. un programma si è chiuso da solo negli ultimi 14 giorni (dal registro degli eventi)
///   2. è l'errore stesso a dire dove avviene: nel programma, dentro Windows, o nel
///      motore del .NET che il programma usa (i nomi dei moduli sono nell'evento);
///   3. la cura, solo sul passo 2 e solo con la prova del passo 1; se la prova non si
///      sostiene, si dice come stanno le cose e non si tocca niente.
/// </summary>
public sealed class DottoreApp
{
    /// <summary>
    /// This is the size of the window passed to the crash read; it also appears in the all-clear
    /// texts.
    /// </summary>
    public const int Giorni = 14;

    /// <summary>Un programma che si chiude da solo è già un guaio; da due in su si insiste.</summary>
    public const int VoltePerDireGuaio = 2;

    /// <summary>Sopra queste cifre non è più colpa di un errore isolato.</summary>
    public const int VoltePerRosso = 5;
    /// <summary>
    /// This is measured in distinct days within the last 7, not in individual crashes.
    /// </summary>
    public const int VoltePerRossoRecente = 3;

    private readonly IMondoApp _mondo;

    public DottoreApp(IMondoApp mondo) => _mondo = mondo;

    public DiagnosiApp Rileva()
    {
        FattiApp fatti;
        try
        {
            // A failure to read the crashes is the only failure that discards everything. The
            // integrity, update and date reads each have their own catch below.
            fatti = new FattiApp { Crash = _mondo.Crash(Giorni) };
            try
            {
                // L'ultimo "Ripara i file di Windows" riuscito fa da perno ai crash: solo
                // quelli di dopo contano come sintomo del problema attuale. Senza cure
                // riuscite il risultato è vuoto: nessun filtro.
                fatti.DopoLaRiparazione = new RegistroCure().Elenco()
                    .Where(v => v.Chiave == "integrita.ripara" && v.Riuscita && !v.Annullata && !v.Cancellata)
                    .Select(v => (DateTime?)v.Quando).Max();
            }
            catch { /* senza il registro delle cure vale l'intera finestra dei giorni */ }
            try
            {
                fatti.Integrita = _mondo.Integrita();
            }
            catch { /* senza lo stato dell'integrità si va avanti con il resto */ }

            // Verifica locale degli aggiornamenti: solo se c'è un programma che si chiude
            // (e solo tra quelli che si possono davvero aggiornare), e mai bloccando il
            // resto: una lettura andata male nasconde la riga, niente di più.
            if (fatti.Crash.Any(c => SiPuoAggiornare(c.Programma)))
            {
                try
                {
                    fatti.Aggiornabili = _mondo.Aggiornamenti();
                }
                catch (Exception e)
                {
                    Log.Warn("dottore-app", $"aggiornamenti non letti: {e.Message}");
                }
            }

            try
            {
                var percorso = Environment.ProcessPath;
                // Solo se è davvero lui: altrimenti non si considerano "crash di prima",
                // e restano in lista, che è l'errore del lato giusto.
                if (percorso is not null && SonoIo.Vale(percorso))
                {
                    // The executable's last write time is used as the date the current version was
                    // installed. Crashes of this program before it are dropped at line 259.
                    fatti.NostraVersioneDal = File.GetLastWriteTime(percorso);
                }
            }
            catch { /* senza data i crash restano tutti in lista: meglio mostrarli che nasconderli */ }
        }
        catch (Exception e)
        {
            Log.Warn("dottore-app", $"lettura non riuscita: {e.Message}");
            // Letti = false short-circuits Valuta into the "couldn't read" answer, with no signals
            // and no cure.
            fatti = new FattiApp { Letti = false };
        }

        return Valuta(fatti);
    }

    // ---------------------------------------------------------------
    // il ragionamento, a parte
    // ---------------------------------------------------------------

    /// <summary>I codici che dicono che l'errore è del programma stesso.</summary>
    public static readonly string[] CodiciDelProgramma = [
        "e0434352",   // eccezione .NET non gestita
        "c0000409",   // controllo di sicurezza dello stack
        "c0000374",   // heap corrotto: difetto del programma
        "e06d7363",   // eccezione C++ non gestita
        "80000003",   // breakpoint lasciato nel programma
    ];

    /// <summary>Su quali programmi BraleTra offre l'aggiornamento: niente di Windows, niente strumenti di sviluppo.</summary>
    public static bool SiPuoAggiornare(string programma)
        => !string.IsNullOrWhiteSpace(programma)
           && !EProgrammaDiWindows(programma)
           && !EStrumentoDiSviluppo(programma)
           && !programma.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Da chi dipende un crash, leggendo il modulo che lo ha provocato, senza codice d'errore.
    /// </summary>
    public static string CausaDalModulo(string modulo, string programma)
        => CausaDalModulo(modulo, programma, "");

    /// <summary>
    /// Da chi dipende un crash: prima il codice dell'errore, poi il modulo.
    ///
    /// Il codice è quello che dice l'errore di che cosa si tratta, e batte sempre il
    /// modulo. 0xe0434352 è l'eccezione .NET non gestita: è il .NET, anche se a caderci
    /// dentro è un programma.
    /// </summary>
    public static string CausaDalModulo(string modulo, string programma, string codice)
    {
        // An empty module ends the reading here, before the error code is looked at, so a code
        // without a module never yields a cause and the result is "".
        var m = (modulo ?? "").ToLowerInvariant();
        if (m.Length == 0) return "";

        var cod = (codice ?? "").Trim().ToLowerInvariant();
        // Both "0xE0434352" and "e0434352" reduce to "e0434352", so event codes match the list
        // with or without the prefix.
        if (cod.StartsWith("0x", StringComparison.Ordinal)) cod = cod[2..];
        // This code is checked before the CodiciDelProgramma list, which also contains it, so an
        // unhandled .NET exception is always "net" and never "programma".
        if (cod == "e0434352") return "net";
        // A code from the list decides the cause on its own, whatever module the event names.
        if (Array.IndexOf(CodiciDelProgramma, cod) >= 0) return "programma";

        // A module whose name equals the program's full name, e.g. "app.exe" against "App.exe", is
        // the program's own code. The comparison is skipped when the program name is empty.
        if (programma.Length > 0 && m.Equals(programma.ToLowerInvariant(), StringComparison.Ordinal))
            return "programma";

        // The graphics checks come before the .NET, Visual C++ and Windows checks, so a module
        // that matches several patterns counts as "video". Prefixes and substrings are matched
        // loosely, and any module starting with "amd" or containing "d3d" qualifies.
        if (m.StartsWith("nv") || m.StartsWith("ati") || m.StartsWith("amd")
            || m.Contains("d3d") || m.Contains("dxgi") || m.Contains("igd"))
            return "video";

        if (m.Contains("clr") || m.Contains("mscor") || m.Contains("coreclr") || m.Contains("hostfxr"))
            return "net";

        // Only the module name's prefix is tested, so versioned names such as "msvcp140.dll" or
        // "vcruntime140_1.dll" all count as "runtime".
        if (m.StartsWith("msvc") || m.StartsWith("vcruntime") || m.StartsWith("ucrtbase"))
            return "runtime";

        // Componenti di Windows: se l'errore è lì dentro, dire "colpa del programma"
        // sarebbe sbagliato.
        if (m == "ntdll.dll" || m == "kernelbase.dll" || m == "kernel32.dll"
            || m == "combase.dll" || m == "user32.dll" || m == "gdi32.dll"
            || m.StartsWith("windows.") || m == "unknown")
            return "windows";

        // Any module not recognised above is counted as the program's own, including third-party
        // libraries it loads.
        return "programma";
    }

    /// <summary>Strumenti di sviluppo: prove, compilazioni, traffico di servizio dell'IDE.</summary>
    public static bool EStrumentoDiSviluppo(string programma)
    {
        var n = (programma ?? "").Trim().ToLowerInvariant();
        foreach (var p in new[] { "testhost", "vstest", "dotnet", "msbuild", "vbcscompiler", "devenv", "servicehub" })
            if (n.StartsWith(p, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Un componente critico di Windows che si chiude da solo è il problema grave di
    /// questo dottore. Stessa lista del servizio dei processi.
    /// </summary>
    public static bool EComponenteCriticoDiWindows(string programma)
    {
        var n = (programma ?? "").Trim();
        // The ".exe" suffix is removed before asking ProcessService, so "csrss.exe" and "csrss"
        // give the same answer.
        if (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) n = n[..^4];
        return n.Length > 0 && ProcessService.ECritico(n);
    }

    /// <summary>
    /// Un programma di Windows: quello che c'è nel computer e che la cura non tocca.
    /// Comprende i componenti critici di Windows (ProcessService.ECritico).
    /// </summary>
    public static bool EProgrammaDiWindows(string programma)
    {
        var n = (programma ?? "").Trim().ToLowerInvariant();
        if (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) n = n[..^4];
        if (n.Length == 0) return false;
        // Componenti critici di Windows: se uno "crasha" è un fatto grave, non un'app.
        if (EComponenteCriticoDiWindows(n)) return true;
        foreach (var p in new[] { "explorer", "searchhost", "searchapp", "searchui", "shellexperiencehost",
                                  "startmenuexperiencehost", "applicationframehost", "systemsettings",
                                  "textinputhost", "runtimebroker", "sihost", "taskhostw", "dllhost",
                                  "ctfmon", "lsass", "fontdrvhost", "wudfhost", "conhost", "openwith",
                                  "rundll32", "windowsterminal", "notepad", "mspaint", "calculator", "calc",
                                  "photos", "microsoft.photos" })
            if (n == p) return true;
        // Any "microsoft.windows." package name counts as Windows, so it is excluded from updates.
        return n.StartsWith("microsoft.windows.", StringComparison.Ordinal);
    }

    /// <summary>
    /// Un'app installata dallo Store (Foto, Blocco note, Calcolatrice, Strumento di Cattura,
    /// Terminale, ecc.): file di Windows in senso stretto non sono, ma sono anch'esse
    /// componenti di sistema.
    /// </summary>
    public static bool EAppDelloStore(string programma)
    {
        var n = (programma ?? "").Trim().ToLowerInvariant();
        if (n.EndsWith(".exe", StringComparison.Ordinal)) n = n[..^4];
        if (n.Length == 0) return false;
        foreach (var p in new[] { "photos", "microsoft.photos", "calculator", "calc", "calculatorapp",
                                  "notepad", "mspaint", "paint", "snippingtool", "screenclippinghost",
                                  "screensketch", "windowsterminal", "clipchamp", "yourphone",
                                  "phoneexperiencehost", "stickynot", "video.ui", "music.ui" })
            if (n == p) return true;
        // A "microsoft." name is a Store app only when it is not a "microsoft.windows." one. This
        // keeps it apart from EProgrammaDiWindows.
        return n.StartsWith("microsoft.", StringComparison.Ordinal) && !n.StartsWith("microsoft.windows.", StringComparison.Ordinal);
    }

    /// <summary>
    /// I codici delle eccezioni: cosa significano, in italiano normale. Non sono
    /// decorazione: dicono se è colpa del programma, di Windows o di un componente
    /// aggiuntivo, e se c'è qualcosa da fare anche da parte dell'utente.
    /// </summary>
    public static string SpiegaCodice(string codice)
    {
        var c = (codice ?? "").Trim().ToLowerInvariant();
        if (c.Length == 0) return "";
        // The prefix is added so that codes written with or without "0x" match the same case
        // labels.
        if (!c.StartsWith("0x", StringComparison.Ordinal)) c = "0x" + c;
        return c switch
        {
            "0xc0000005" => Loc.T("Il programma ha provato a leggere o scrivere in una zona di memoria che non era sua: quasi sempre un difetto del programma, a volte un componente aggiuntivo o un driver.", "The program tried to read or write memory that wasn't its own: almost always a defect of the program, sometimes an add-on or a driver."),
            "0xc0000409" => Loc.T("Un controllo di sicurezza interno del programma è scattato e Windows lo ha chiuso di colpo: succede quando i dati che sta usando non tornano.", "An internal safety check of the program tripped and Windows closed it at once: it happens when the data it is using doesn't add up."),
            "0xc0000374" => Loc.T("La memoria che il programma gestisce si è danneggiata mentre lavorava: tipico di una versione vecchia o di un componente aggiuntivo che non va d'accordo.", "The memory the program manages got corrupted while working: typical of an old version or an add-on that doesn't get along."),
            "0xe0434352" => Loc.T("Un errore del .NET non gestito dal programma: è un difetto del programma, e di solito un aggiornamento lo corregge.", "An unhandled .NET error: it's a defect of the program, and an update usually fixes it."),
            "0xc06d007e" => Loc.T("Manca un componente che il programma si aspetta di trovare (una libreria): succede dopo un'installazione a metà o una disinstallazione di altro.", "A component the program expects is missing (a library): it happens after a half-finished installation or after uninstalling something else."),
            "0xc0000142" => Loc.T("Il programma non è nemmeno riuscito a partire: una delle sue librerie non si è caricata.", "The program didn't even manage to start: one of its libraries failed to load."),
            "0xc00000fd" => Loc.T("Il programma è andato troppo a fondo con i suoi calcoli e ha finito lo spazio per lavorare (stack): è un difetto suo.", "The program went too deep with its own calls and ran out of working space (stack): it's a defect of its own."),
            "0x80000004" or "0x80000003" => Loc.T("Il programma si è fermato su un controllo lasciato dentro da chi lo ha scritto: è una versione di prova o mal costruita.", "The program stopped on a check left in by whoever wrote it: it's a test or badly built version."),
            _ => ""
        };
    }

    public static DiagnosiApp Valuta(FattiApp f)
    {
        var d = new DiagnosiApp { Fatti = f, Letta = f.Letti };
        if (!f.Letti)
        {
            d.Spiegazione = Loc.T("Il registro dei programmi non si è potuto leggere.", "The programs log couldn't be read.");
            return d;
        }

        var segnali = d.Segnali;
        // Dopo l'ultimo Ripara contano solo i crash nuovi, tranne quelli che non
        // avvengono dentro Windows: la riparazione non li riguarda.
        IEnumerable<CrashDiProgramma> daUltimaRipara = f.DopoLaRiparazione is { } fino
            ? f.Crash.Where(c => c.Quando > fino
                || CausaDalModulo(c.Modulo, c.Programma, c.Codice) != "windows")
            : f.Crash;
        // I crash di BraleTra stesso contano solo se avvenuti con la versione installata ora.
        if (f.NostraVersioneDal is { } nostra)
            daUltimaRipara = daUltimaRipara.Where(c =>
                !SonoIo.Vale(c.Programma) || c.Quando >= nostra);

        d.Programmi = daUltimaRipara
            .Where(c => !c.Programma.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase))
            .GroupBy(c => c.Programma.ToLowerInvariant())
            .Select(g =>
            {
                // This is the most frequent module, compared without regard to case. When counts
                // tie, the module seen first wins, because GroupBy keeps the order of first
                // appearance and OrderByDescending is stable. The spelling shown is the one from
                // that module's first event.
                var modulo = g.Where(c => c.Modulo.Length > 0)
                              .GroupBy(c => c.Modulo.ToLowerInvariant())
                              .OrderByDescending(x => x.Count())
                              .Select(x => x.First().Modulo).FirstOrDefault() ?? "";
                // Il codice più frequente: è lui che dice se la colpa è del programma o
                // di un motore prima del modulo.
                var codice = g.Where(c => c.Codice.Length > 0)
                              .GroupBy(c => c.Codice.ToLowerInvariant())
                              .OrderByDescending(x => x.Count())
                              .Select(x => x.First().Codice).FirstOrDefault() ?? "";
                var p = new ProgrammaCheCade
                {
                    // Il nome come scritto nel primo evento del gruppo.
                    Programma = g.First().Programma,
                    // I blocchi si contano a parte dalle chiusure.
                    Volte = g.Count(c => c.Tipo != "blocco"),
                    Blocchi = g.Count(c => c.Tipo == "blocco"),
                    Ultimo = g.Max(c => c.Quando),
                    GiorniDiversi = g.Select(c => c.Quando.Date).Distinct().Count(),
                    GiorniRecenti = g.Where(c => (f.Oggi - c.Quando).TotalDays <= 7)
                                     .Select(c => c.Quando.Date).Distinct().Count(),
                    ModuloPiuFrequente = modulo,
                    CodicePiuFrequente = codice,
                };
                // A "net" event with no module would otherwise get "" from CausaDalModulo, which
                // returns "" for an empty module, so it is assigned to .NET directly.
                p.Causa = g.Any(c => c.Tipo == "net") && modulo.Length == 0
                    ? "net" : CausaDalModulo(modulo, p.Programma, codice);
                var percorso = g.Select(c => c.Percorso).FirstOrDefault(x => x.Length > 0) ?? "";
                var id = IdentitaProgramma.Leggi(p.Programma, percorso);
                p.Prodotto = id.Prodotto;
                p.Produttore = id.Produttore;
                p.Percorso = percorso;
                return p;
            })
            .OrderByDescending(p => p.Volte + p.Blocchi).ThenByDescending(p => p.Ultimo)
            .ToList();

        var cadeInWindows = false;
        var insiste = false;
        ProgrammaCheCade? chiPuoAggiornare = null;
        UpdateItem? tPuoAggiornare = null;
        // tuttiSviluppo starts true only when the list is non-empty and is cleared by any program
        // that is not a development tool. Combined with qualcunoSviluppo at line 385, it means
        // every one of the first five is a development tool.
        bool tuttiSviluppo = d.Programmi.Count > 0, qualcunoSviluppo = false;
        // Only the first five programs get a signal line. Programs further down still affect the
        // Windows-damage check and the choice of `top`.
        foreach (var p in d.Programmi.Take(5))
        {
            // A program is grave when it crashed on 5 or more distinct days in the 14-day window,
            // or on 3 or more distinct days in the last 7. For example, crashes on Monday, Tuesday
            // and Wednesday of this week make it grave, while ten crashes all on one day do not.
            var grave = p.GiorniDiversi >= VoltePerRosso || p.GiorniRecenti >= VoltePerRossoRecente;
            // Niente di Windows né strumenti di sviluppo: l'aggiornamento non li tocca mai.
            bool aggiornabile = SiPuoAggiornare(p.Programma);
            bool sviluppo = EStrumentoDiSviluppo(p.Programma);
            // A critical Windows component raises the line to InDifficolta only when it is also
            // grave. When it is not grave, it falls back to the rules that apply to any other
            // program.
            var critico = grave && !sviluppo && EComponenteCriticoDiWindows(p.Programma);
            // "Ci torna": almeno due giorni diversi.
            var ci = !sviluppo && p.GiorniDiversi >= VoltePerDireGuaio;
            if (grave && !sviluppo) insiste = true;
            if (sviluppo) qualcunoSviluppo = true;
            else tuttiSviluppo = false;

            // La spiegazione segue la causa letta dall'evento.
            var cosa = p.Causa switch
            {
                "video" => grave
                    ? Loc.T("l'errore avviene nel driver video ({0}), non nel codice del programma, e continua a succedere: la soluzione è installare il driver del produttore della scheda video (riquadro “Scheda video”, pulsante “Driver del produttore”).", "the crash happens in the graphics driver ({0}), not in the program's own code, and it keeps happening: the fix is installing the graphics card manufacturer's driver (the “Graphics card” panel, “Manufacturer’s driver” button).", p.ModuloPiuFrequente)
                    : Loc.T("l'errore avviene nel driver video ({0}), non nel codice del programma. Poche volte è normale: da controllare. Se continua a succedere, la soluzione è installare il driver del produttore della scheda video.", "the crash happens in the graphics driver ({0}), not in the program's own code. A few times is OK: needs checking. If it keeps happening, the fix is installing the graphics card manufacturer's driver.", p.ModuloPiuFrequente),
                "net" => Loc.T("l'errore avviene nel .NET ({0}), il motore che molti programmi usano: di solito si risolve reinstallando il .NET dal sito Microsoft, o reinstallando il programma stesso.",
                    "the crash happens in .NET ({0}), the engine many programs use: usually fixed by reinstalling .NET from the Microsoft site, or by reinstalling the program itself.",
                    p.ModuloPiuFrequente.Length > 0 ? p.ModuloPiuFrequente : ".NET Runtime"),
                "runtime" => Loc.T("l'errore avviene nel Visual C++ ({0}), una libreria di Microsoft: di solito si risolve reinstallando il “Visual C++ Redistributable” dal sito Microsoft.", "the crash happens in Visual C++ ({0}), a Microsoft library: usually fixed by reinstalling the “Visual C++ Redistributable” from the Microsoft site.", p.ModuloPiuFrequente),
                "windows" => Loc.T("l'errore avviene dentro un componente di Windows ({0}): può essere un file di Windows danneggiato, e allora la riparazione dei file di Windows aiuta; oppure è il programma che lo usa male.", "the crash happens inside a Windows component ({0}): it may be a damaged Windows file, and then the Windows file repair helps; or the program is misusing it.", p.ModuloPiuFrequente),
                "programma" => p.Produttore.Length > 0
                    ? Loc.T("l'errore avviene nel codice del programma ({0}). Fa parte di {1}: la soluzione è aggiornare quel software dal sito di {2} o dal suo programma di aggiornamento; non è un aggiornamento di Windows, e BraleTra non lo può riparare.", "the crash happens in the program's own code ({0}). It belongs to {1}: the fix is updating that software from the {2} website or its own updater; it isn't a Windows update, and BraleTra can't repair it.", p.ModuloPiuFrequente, p.Prodotto.Length > 0 ? p.Prodotto : p.Produttore, p.Produttore)
                    : Loc.T("l'errore avviene nel codice del programma ({0}). La soluzione è aggiornarlo o reinstallarlo dal sito del produttore; BraleTra non lo può riparare.", "the crash happens in the program's own code ({0}). The fix is updating or reinstalling it from its manufacturer's website; BraleTra can't repair it.", p.ModuloPiuFrequente),
                _ => Loc.T("dall'evento non si legge dove avviene l'errore.", "the event doesn't say where the crash happens."),
            };
            // For a development tool this text replaces the cause-based explanation, but the cause
            // is still used for the Windows-crash flag below.
            if (sviluppo) cosa = Loc.T("è uno strumento di sviluppo: le prove e le compilazioni lo chiudono di continuo, fa parte del lavoro di chi programma e non è un problema del computer.", "it's a development tool: tests and builds close it all the time, it's part of a programmer's work and not a computer problem.");
            // Un crash grave dentro Windows porta alla riparazione dei file di Windows.
            if (p.Causa == "windows" && grave) cadeInWindows = true;
            // L'aggiornamento si propone solo a un programma che ci torna e che si può aggiornare.
            var puoAggiornare = ci && aggiornabile && f.Aggiornabili is not null
                ? AggiornamentoDelProgramma.Trova(f.Aggiornabili, p.Prodotto, p.Programma) : null;
            // Only the first program with an update, in list order, feeds the recommended cure.
            // Later programs still show their own update in their line.
            if (puoAggiornare is not null && chiPuoAggiornare is null)
            {
                chiPuoAggiornare = p;
                tPuoAggiornare = puoAggiornare;
            }

            segnali.Add(new SegnaleGuaio
            {
                RisoltoDa = puoAggiornare is not null ? "programma.aggiorna:" + puoAggiornare.Id : "",
                Codice = "programma-che-cade:" + p.Programma.ToLowerInvariant(),
                Gravita = critico ? GravitaGuaio.InDifficolta : ci ? GravitaGuaio.Attenzione : GravitaGuaio.Ok,
                Titolo = p.Blocchi > 0 && p.Volte == 0
                    ? Loc.T("{0} si è bloccato {1}", "{0} froze {1}", p.NomeInChiaro, Volte(p.Blocchi))
                    : p.Blocchi > 0
                        ? Loc.T("{0} si è chiuso da solo {1} e si è bloccato {2}", "{0} closed on its own {1} and froze {2}", p.NomeInChiaro, Volte(p.Volte), Volte(p.Blocchi))
                        : Loc.T("{0} si è chiuso da solo {1}", "{0} closed on its own {1}", p.NomeInChiaro, Volte(p.Volte)),
                Dettaglio = Loc.T("L'ultima volta il {0}: ", "Last time on {0}: ", p.Ultimo.ToString(Loc.FormatoData("dd/MM HH:mm"), Loc.CulturaDelleDate))
                            + cosa
                            + (puoAggiornare is not null
                                ? " " + Loc.T("C'è un aggiornamento: {0} {1} → {2}.", "There is an update: {0} {1} → {2}.", puoAggiornare.Name, puoAggiornare.CurrentVersion, puoAggiornare.AvailableVersion)
                                : ""),
            });
        }

        // Se un programma cade dentro Windows e Windows segnala componenti danneggiati,
        // lo si dice a parte.
        if (d.Programmi.Any(p => p.Causa == "windows" && !EStrumentoDiSviluppo(p.Programma)))
        {
            if (f.Integrita == StatoIntegrita.DannoRiparabile || f.Integrita == StatoIntegrita.DannoNonRiparabile)
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "componenti-danneggiati",
                    Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Loc.T("Windows segnala componenti danneggiati", "Windows reports damaged components"),
                    Dettaglio = f.Integrita == StatoIntegrita.DannoRiparabile
                        ? Loc.T("Lo strumento di riparazione di Windows segnala un danno riparabile nell'archivio da cui Windows si ripara: i programmi che si chiudono dentro Windows possono dipendere da questo. La riparazione dei file di Windows lo sistema.", "The Windows repair tool reports repairable damage in the store Windows repairs itself from: programs crashing inside Windows may depend on it. The Windows file repair fixes it.")
                        : Loc.T("Lo strumento di riparazione di Windows segnala un danno che da solo non può riparare: serve il supporto di installazione di Windows.", "The Windows repair tool reports damage it can't repair on its own: Windows installation media is needed."),
                });
        }

        d.Gravita = DiagnosiGuaio.Peggiore(segnali);
        d.QualcunoInsiste = insiste;
        d.SoloStrumentiDiSviluppo = tuttiSviluppo && qualcunoSviluppo;

        // This is the first recurring program that is not a development tool. It drives only the
        // graphics-driver flag below.
        var top = d.Programmi.FirstOrDefault(p => p.GiorniDiversi >= VoltePerDireGuaio && !EStrumentoDiSviluppo(p.Programma));
        // Repairable damage alone is enough to recommend the repair, even without a crash inside
        // Windows. The repair also always takes priority over a program update.
        if (f.Integrita == StatoIntegrita.DannoRiparabile || (cadeInWindows && insiste))
        {
            // Il danno segnalato da Windows, o un crash grave dentro Windows che
            // continua a succedere, portano alla stessa riparazione.
            d.CuraConsigliata = "integrita.ripara";
            d.EtichettaCura = Loc.T("Ripara i file di Windows", "Repair the Windows files");
        }
        else if (chiPuoAggiornare is { } ai && tPuoAggiornare is { } upd)
        {
            // Altrimenti l'aggiornamento del primo programma che ne ha uno.
            d.CuraConsigliata = "programma.aggiorna:" + upd.Id;
            d.EtichettaCura = Loc.T("Aggiorna {0}", "Update {0}", upd.Name.Length > 0 ? upd.Name : ai.NomeInChiaro);
        }

        // Il primo programma che ci torna cade nel driver video.
        d.CadeNelDriverVideo = top is { Causa: "video" };

        d.Spiegazione = Spiega(d);
        return d;
    }

    /// <summary>Le volte, al singolare o al plurale.</summary>
    private static string Volte(int n) => Loc.N(n, "una volta", "{0} volte", "once", "{0} times");

    private static string Spiega(DiagnosiApp d)
    {
        // Ok means no program recurred and none was critical, so the text only says how many
        // one-off closures, if any, were seen.
        if (d.Gravita == GravitaGuaio.Ok)
            return d.SoloStrumentiDiSviluppo
                ? Loc.T("Si sono chiusi solo strumenti di sviluppo (prove, compilazioni): fa parte del lavoro di chi programma, non è un problema del computer.", "Only development tools closed (tests, builds): that is part of a programmer's work, not a computer problem.")
                : d.Programmi.Count > 0
                    ? Loc.T("Nessun programma si è chiuso da solo più di una volta negli ultimi {0} giorni.", "No program closed on its own more than once in the last {0} days.", Giorni)
                    : Loc.T("Nessun programma si è chiuso da solo negli ultimi {0} giorni.", "No program closed on its own in the last {0} days.", Giorni);

        var parti = new List<string>();
        // InDifficolta is checked first, so a critical Windows component is reported ahead of an
        // ordinary repeating program.
        parti.Add(d.InDifficolta
            ? Loc.T("Un componente di Windows si chiude da solo, e continua a succedere.", "A Windows component closes on its own, and it keeps happening.")
            : d.QualcunoInsiste
                ? Loc.T("C'è un programma che si chiude da solo, e continua a succedere: da controllare, non un guasto del computer.", "There is a program that closes on its own, and it keeps happening: needs checking, not a computer fault.")
                : Loc.T("Qualche programma si è chiuso da solo, poche volte: da controllare, non un guasto.", "A program closed on its own a few times: needs checking, not a fault."));

        if (d.CuraConsigliata == "integrita.ripara")
            parti.Add(Loc.T("Il problema avviene dentro Windows: la riparazione possibile è quella dei file di Windows (con punto di ripristino). Se dopo si chiude ancora, è il programma: aggiornalo o reinstallalo.", "The problem happens inside Windows: the possible fix is the Windows file repair (with a restore point). If it still crashes afterwards, it's the program: update or reinstall it."));
        else if (d.CuraConsigliata.StartsWith("programma.aggiorna:", StringComparison.Ordinal))
            parti.Add(Loc.T("Per il programma che si chiude c'è un aggiornamento: la riparazione è installarlo, con winget (lo strumento di Windows per i programmi), dopo la tua conferma. Se dopo si chiude ancora, reinstallalo.", "There is an update for the program that closes: the fix is to install it, with winget (the Windows tool for programs), after you confirm. If it still closes afterwards, reinstall it."));
        else if (d.CadeNelDriverVideo)
            parti.Add(d.QualcunoInsiste
                ? Loc.T("L'errore avviene nel driver video, non nel codice del programma: la soluzione è aggiornare il driver dal sito del produttore della scheda video (riquadro “Scheda video”, pulsante “Driver del produttore”). Un riavvio del driver da quel riquadro può aiutare per un po', ma non risolve il problema.", "The crash happens in the graphics driver, not in the program's own code: the fix is updating the driver from the graphics card manufacturer's website (the “Graphics card” panel, “Manufacturer’s driver” button). Restarting the driver from that panel may help for a while, but it doesn't solve the problem.")
                : Loc.T("L'errore avviene nel driver video, non nel codice del programma: non serve fare niente adesso. Se continua a succedere, la soluzione è il driver del produttore della scheda video (riquadro “Scheda video”).", "The crash happens in the graphics driver, not in the program's own code: nothing to do right now. If it keeps happening, the fix is the graphics card manufacturer's driver (the “Graphics card” panel)."));
        else if (d.InDifficolta || d.QualcunoInsiste)
        {
            // A program qualifies if it has at least two events of any kind and its producer is
            // known. Within the frequency order, the first one that qualifies is named.
            var prodotto = d.Programmi.FirstOrDefault(p => p.Volte + p.Blocchi >= 2 && p.Produttore.Length > 0 && !EStrumentoDiSviluppo(p.Programma));
            parti.Add(prodotto is not null
                ? Loc.T("L'errore avviene nel codice del programma: da qui BraleTra non può ripararlo. È {0}: la soluzione è aggiornarlo dal sito di {1} (o dal suo programma di aggiornamento), e se non basta reinstallarlo. Non è un aggiornamento di Windows.", "The crash happens in the program's own code: BraleTra can't repair it from here. It is {0}: the fix is updating it from the {1} website (or its own updater), and reinstalling it if that isn't enough. It isn't a Windows update.", prodotto.Prodotto.Length > 0 ? prodotto.Prodotto : prodotto.Produttore, prodotto.Produttore)
                : Loc.T("L'errore avviene nel codice del programma o in una sua libreria: da qui BraleTra non può ripararlo. Cosa fare: aggiorna o reinstalla il programma dal sito del produttore (per le app dello Store: Impostazioni, App, il programma, Opzioni avanzate, Ripara). Se l'errore avviene in .NET o Visual C++, reinstallali dal sito Microsoft.", "The crash happens in the program's own code or in one of its libraries: BraleTra can't repair it from here. What to do: update or reinstall the program from its manufacturer's website (for Store apps: Settings, Apps, the program, Advanced options, Repair). If the crash happens in .NET or Visual C++, reinstall them from the Microsoft site."));
        }
        else
            parti.Add(Loc.T("Non serve fare niente adesso: se succede di nuovo, la riga dirà dove avviene l'errore.", "Nothing to do right now: if it happens again, the line will say where the crash happens."));
        // The parts are joined with a single space. The first part is always there, and exactly
        // one advice sentence follows it.
        return string.Join(" ", parti);
    }
}
