using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Quello che <see cref="StartupService"/> non vede: le attività di Utilità di pianificazione, i servizi e i segnaposto
/// dei programmi molto vecchi (<c>load=</c>).
/// </summary>
public sealed class AltriAvviiService
{
    public const string FileServiziSpenti = "servizi-spenti-dall-avvio.json";
    public const string FileLoadSpento = "load-spento.json";
    private const string ChiaveLoad = @"Software\Microsoft\Windows NT\CurrentVersion\Windows";

    /// <summary>Tetto alle attività pianificate lette.</summary>
    public const int AttivitaMassime = 5000;

    public const string FileServiziRitardati = "servizi-ritardati-dall-avvio.json";

    /// <summary>I tempi dell'ultima lettura, per il registro diagnostico.</summary>
    public static string UltimiTempi { get; private set; } = "";

    /// <summary>
    /// Legge attività pianificate, servizi e voci <c>load=</c>. Le attività pianificate si leggono in un thread a parte,
    /// mentre si leggono i servizi.
    /// </summary>
    public List<AltroAvvio> Leggi()
    {
        var voci = new List<AltroAvvio>();
        var t = System.Diagnostics.Stopwatch.StartNew();
        // Le attività pianificate si leggono in parallelo al resto.
        var losheduler = System.Threading.Tasks.Task.Run(static () =>
        {
            try { return LeggiAttivitaPianificate(); }
            catch (Exception e) { Log.Warn("altri-avvii", $"attivita': {e.Message}"); return null; }
        });
        // The security context is read on this thread while the scheduler read runs on the other
        // one, so its time is the first figure in UltimiTempi.
        var ctx = ContestoSicurezza.Leggi();
        var dopoContesto = t.ElapsedMilliseconds;
        try { voci.AddRange(LeggiServizi(ctx)); }
        catch (Exception e) { Log.Warn("altri-avvii", $"servizi: {e.Message}"); }
        var dopoServizi = t.ElapsedMilliseconds;
        // Le attività vanno in testa all'elenco, prima dei servizi.
        try { voci.InsertRange(0, LeggiAttivita(losheduler.GetAwaiter().GetResult(), ctx)); }
        catch (Exception e) { Log.Warn("altri-avvii", $"attivita': {e.Message}"); }
        var dopoAttivita = t.ElapsedMilliseconds;
        try { voci.AddRange(LeggiLoad()); }
        catch (Exception e) { Log.Warn("altri-avvii", $"load: {e.Message}"); }
        UltimiTempi = $"contesto {dopoContesto} ms, servizi {dopoServizi - dopoContesto} ms, attivita' {dopoAttivita - dopoServizi} ms, totale {t.ElapsedMilliseconds} ms";
        return voci;
    }

    /// <summary>Le attività pianificate, cartella per cartella. Da chiamare da un thread a parte, vedi sopra.</summary>
    public static List<AttivitaLetta>? LeggiAttivitaPianificate()
    {
        // A null ProgID means the Task Scheduler COM class is not available. The caller then lists
        // no tasks at all.
        var tipo = Type.GetTypeFromProgID("Schedule.Service");
        if (tipo is null) return null;

        dynamic service = Activator.CreateInstance(tipo)!;
        service.Connect();

        var attivita = new List<AttivitaLetta>();
        // Visita in profondità, con una pila.
        var da_guardare = new Stack<dynamic>();
        da_guardare.Push(service.GetFolder(@"\"));
        // The AttivitaMassime limit is checked only between folders, so the last folder read can
        // push the total a little past it.
        while (da_guardare.Count > 0 && attivita.Count < AttivitaMassime)
        {
            var cartella = da_guardare.Pop();
            // A subfolder that cannot be listed is logged and skipped; the tasks of the current
            // folder are still read.
            try { foreach (dynamic sotto in cartella.GetFolders(0)) da_guardare.Push(sotto); }
            catch (Exception e) { Log.Warn("attivita-pianificate", $"cartella: {e.Message}"); }
            System.Collections.IEnumerable elenco;
            // Flag 1 asks for hidden tasks as well.
            try { elenco = cartella.GetTasks(1); }
            catch (Exception e) { Log.Warn("attivita-pianificate", $"attivita' di una cartella: {e.Message}"); continue; }
            foreach (dynamic compito in elenco)
            {
                try
                {
                    var v = new AttivitaLetta { Percorso = (string)compito.Path };
                    // Properties that cannot be read keep their defaults (false or ""). The task
                    // is still listed rather than lost.
                    try { v.Accesa = (bool)compito.Enabled; } catch { }
                    dynamic def = compito.Definition;
                    try { v.Autore = (string)(def.RegistrationInfo.Author ?? ""); } catch { }
                    foreach (dynamic azione in def.Actions)
                    {
                        try
                        {
                            // Only the first action that runs a program is kept; other action
                            // types such as e-mail or a COM handler are skipped.
                            if ((int)azione.Type != 0) continue;            // 0 = esegue un programma
                            v.Exe = (string)(azione.Path ?? "");
                            v.Argomenti = (string)(azione.Arguments ?? "");
                            break;
                        }
                        catch { }
                    }
                    foreach (dynamic innesco in def.Triggers)
                    {
                        // Disabled triggers are left out, so QuandoAttivita describes only what
                        // can really start the task.
                        try { if (!(bool)innesco.Enabled) continue; v.Inneschi.Add((int)innesco.Type); } catch { }
                    }
                    attivita.Add(v);
                }
                catch (Exception e) { Log.Warn("attivita-pianificate", $"un'attivita': {e.Message}"); }
            }
        }
        return attivita;
    }

    /// <summary>Il nome da mostrare per le attività di BraleTra, nella lingua dell'interfaccia; gli altri nomi restano come sono.</summary>
    internal static string NomeDaMostrare(string nome)
    {
        // Names with a suffix, such as "BraleTra - Sentinella (user)", are translated through
        // their root, and the suffix is kept as it is.
        foreach (var radice in new[] { "BraleTra - Sentinella", "BraleTra - Avvio in background", "BraleTra - Backup automatico", "BraleTra - Backup al collegamento del disco" })
            if (nome != null && nome.StartsWith(radice + " (", StringComparison.Ordinal))
                return NomeDaMostrare(radice) + nome[radice.Length..];
        return nome switch
        {
            "BraleTra - Sentinella" => Loc.T("BraleTra - Sentinella", "BraleTra - Sentinel"),
            "BraleTra - Avvio in background" => Loc.T("BraleTra - Avvio in background", "BraleTra - Background start"),
            "BraleTra - Backup automatico" => Loc.T("BraleTra - Backup automatico", "BraleTra - Automatic backup"),
            "BraleTra - Backup al collegamento del disco" => Loc.T("BraleTra - Backup al collegamento del disco", "BraleTra - Backup when the drive is connected"),
            _ => nome,
        };
    }

    private static IEnumerable<AltroAvvio> LeggiAttivita(List<AttivitaLetta>? lette, ContestoSicurezza ctx)
    {
        // A failed or unavailable scheduler read arrives here as null and yields no tasks; the
        // services and load entries are still listed.
        if (lette is null) yield break;
        foreach (var l in lette)
        {
            // Quotes are stripped before expansion. A bare name such as "cmd" is looked up in
            // System32, then the Windows folder, then PATH, so that the vendor and the
            // missing-file check see a full path.
            var exe = Risolvi(Espandi(l.Exe.Trim().Trim('"')), ctx.Windows);
            var produttore = Produttore(exe);
            // Microsoft's own tasks are dropped before anything else is worked out. The signature
            // is checked only when the file claims Microsoft and sits outside the Windows folder;
            // otherwise the helper returns true and the check is left to the folder and the
            // vendor.
            if (AttivitaDiMicrosoft(l.Percorso, exe, produttore, ctx.Windows, FirmaDiMicrosoftSeServe(exe, produttore, ctx.Windows))) continue;
            var nomeInterno = NomeDaMostrare(l.Percorso.TrimStart('\\'));
            var usaWindows = UsaUnProgrammaDiWindows(exe, produttore, ctx.Windows);
            var (descrizione, prodotto) = usaWindows ? ("", "") : NomiLeggibili.DalFile(exe);
            var voce = new AltroAvvio
            {
                Tipo = TipoAltroAvvio.Attivita,
                Id = l.Percorso,
                NomeInterno = nomeInterno,
                Descrizione = descrizione, Prodotto = prodotto,
                Nome = NomiLeggibili.NomeDaMostrare(nomeInterno, descrizione, prodotto, Ripiego(TipoAltroAvvio.Attivita, usaWindows ? "" : produttore)),
                Comando = (l.Exe.Trim() + " " + l.Argomenti.Trim()).Trim(),
                Programma = exe,
                Produttore = produttore,
                Quando = QuandoAttivita(l.Inneschi),
                Acceso = l.Accesa,
                Orfana = ProgrammaMancante(exe),
            };
            ApplicaProtezione(voce, exe, ctx, false, usaWindows);
            yield return voce;
        }
    }

    /// <summary>Le voci <c>load=</c> / <c>run=</c> della chiave Windows di HKCU, comprese quelle spente da BraleTra.</summary>
    private static IEnumerable<AltroAvvio> LeggiLoad()
    {
        var spenti = LeggiLoadSpenti();
        using var k = Registry.CurrentUser.OpenSubKey(ChiaveLoadUsata);
        foreach (var valore in ValoriLoad)
        {
            var riga = (k?.GetValue(valore) as string ?? "").Trim();
            if (riga.Length == 0 && !spenti.ContainsKey(valore)) continue;

            // Con la riga in mano si vede il programma; se è già spento si vede quello che c'era prima, cioè chi l'ha messo.
            var comando = riga.Length > 0 ? riga : spenti[valore];
            var intestazione = Path.GetFileName(StartupService.ProgrammaDelComando(comando));
            // The list Id stays the value name (Load or Run). The file name is only for display;
            // if the command has no program part, the whole command is shown instead.
            var id = intestazione is { Length: > 0 } ? intestazione : comando;
            var (descrizione, prodotto) =
                NomiLeggibili.DalFile(StartupService.ProgrammaDelComando(comando));
            yield return new AltroAvvio
            {
                Tipo = TipoAltroAvvio.VecchioLoad,
                Id = valore,
                NomeInterno = id, Descrizione = descrizione, Prodotto = prodotto,
                Nome = NomiLeggibili.NomeDaMostrare(Path.GetFileNameWithoutExtension(id), descrizione, prodotto, ""),
                Comando = comando,
                Programma = StartupService.ProgrammaDelComando(comando),
                Orfana = ProgrammaMancante(StartupService.ProgrammaDelComando(comando)),
                Quando = Loc.T("all’accesso (modo di Windows 3.1, oggi usato quasi solo da programmi vecchi o malevoli)", "at sign-in (Windows 3.1 style, today used almost only by old or malicious programs)"),
                Acceso = riga.Length > 0,
            };
        }
    }

    /// <summary>I servizi dal Registro, senza i driver e senza quelli di Microsoft.</summary>
    private static IEnumerable<AltroAvvio> LeggiServizi(ContestoSicurezza ctx)
    {
        var spenti = LeggiServiziSpenti();
        using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
        if (k is null) yield break;

        foreach (var nome in k.GetSubKeyNames())
        {
            AltroAvvio? voce = null;
            try
            {
                using var s = k.OpenSubKey(nome);
                if (s is null) continue;
                var tipo = Convert.ToInt32(s.GetValue("Type", 0));
                // Only 0x10 (own process) and 0x20 (shared process) count as services. Kernel and
                // file-system drivers (0x1, 0x2) have neither bit and are skipped.
                if ((tipo & (0x10 | 0x20)) == 0) continue;                  // i driver non si toccano mai

                var start = Convert.ToInt32(s.GetValue("Start", 3));
                var spento = spenti.ContainsKey(nome);
                var comando = Espandi(s.GetValue("ImagePath") as string ?? "");
                var exe = StartupService.ProgrammaDelComando(comando);
                var produttore = Produttore(exe);
                var windows = s.GetValue("DisplayName") as string ?? "";
                // Bits 0x40 and 0x80 mark per-user services. For these, a Microsoft binary under
                // Windows is enough to hide them, with no display-name check.
                if (ServizioDiMicrosoft(exe, produttore, ctx.Windows, windows, (tipo & (0x40 | 0x80)) != 0,
                                        FirmaDiMicrosoftSeServe(exe, produttore, ctx.Windows))) continue;

                // Display names that start with "@" are resource references such as
                // "@%SystemRoot%\x.dll,-100", not readable text, so the key name is used instead.
                var visibile = windows.Length == 0 || windows.StartsWith("@") ? nome : windows; // quello che vede chi apre services.msc
                var ritardato = Convert.ToInt32(s.GetValue("DelayedAutostart", 0)) == 1;
                var protetto = Convert.ToInt32(s.GetValue("LaunchProtected", 0));
                var usaWindows = UsaUnProgrammaDiWindows(exe, produttore, ctx.Windows);
                var (descrizione, prodotto) = usaWindows ? ("", "") : NomiLeggibili.DalFile(exe);
                // Start 2 is automatic, 3 is on demand and 4 is disabled; the default 3 is used
                // when the value is missing. A service that BraleTra has turned off reads as 3 but
                // still shows its boot-time "Quando", so it can be turned back on.
                var acceso = start == 2;
                voce = new AltroAvvio
                {
                    Tipo = TipoAltroAvvio.Servizio,
                    Id = nome,
                    NomeInterno = visibile,
                    Descrizione = descrizione, Prodotto = prodotto,
                    Nome = NomiLeggibili.NomeDaMostrare(visibile, descrizione, prodotto, Ripiego(TipoAltroAvvio.Servizio, usaWindows ? "" : produttore)),
                    Comando = comando,
                    Programma = exe,
                    Produttore = produttore,
                    Quando = (start == 2 || spento)
                              ? (ritardato ? Loc.T("all’accensione, poco dopo", "at boot, a little later") : Loc.T("all’accensione", "at boot"))
                              : start == 4 ? Loc.T("spento", "off")
                              : Loc.T("solo quando un programma lo chiama", "only when a program calls it"),
                    Acceso = acceso,
                    Ritardato = acceso && ritardato,
                    SoloARichiesta = start != 2 && !spento,
                    Orfana = ProgrammaMancante(exe),
                };
                ApplicaProtezione(voce, exe, ctx, protetto != 0, usaWindows);
            }
            catch (Exception e)
            {
                Log.Warn("altri-avvii", $"servizio {nome}: {e.Message}");
            }
            // The yield is outside the try because C# does not allow yield return inside a try
            // that has a catch. One bad key is logged and skipped.
            if (voce is not null) yield return voce;
        }
    }

    /// <summary>Un'attività è di Microsoft se sta nella sua cartella di Utilità di pianificazione, o se il programma è di
    /// Microsoft, sta fuori da Windows e la firma lo conferma.</summary>
    internal static bool AttivitaDiMicrosoft(string percorso, string exe, string produttore, string cartellaWindows, bool firmaDiMicrosoft = true) =>
        (percorso ?? "").StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase) ||
        EDiMicrosoft(produttore) && !Sotto(exe, cartellaWindows) && firmaDiMicrosoft;

    /// <summary>Un servizio è di Microsoft se lo dice il produttore e la firma lo conferma; sotto Windows contano anche
    /// i servizi ospitati da svchost e quelli senza produttore.</summary>
    internal static bool ServizioDiMicrosoft(string exe, string produttore, string cartellaWindows, string nomeVisibile, bool perUtente = false, bool firmaDiMicrosoft = true)
    {
        if (perUtente && Sotto(exe, cartellaWindows) && EDiMicrosoft(produttore)) return true;
        if (Sotto(exe, cartellaWindows) &&
            Path.GetFileName(exe).Equals("svchost.exe", StringComparison.OrdinalIgnoreCase)) return true;                       // ospitato da svchost.exe
        if (EDiMicrosoft(produttore))
            return !Sotto(exe, cartellaWindows) ? firmaDiMicrosoft : (nomeVisibile ?? "").StartsWith("@");
        if (!Sotto(exe, cartellaWindows)) return false;
        // DriverStore holds vendor driver packages, so an empty vendor there does not make the
        // service a system one.
        if (Sotto(exe, Path.Combine(cartellaWindows, "System32", "DriverStore"))) return false;                                 // driver del produttore, non del sistema
        // Under Windows and not in DriverStore, a binary with no vendor string is treated as a
        // system one.
        return string.IsNullOrWhiteSpace(produttore);
    }

    /// <summary>Se il produttore dice Microsoft e il programma sta fuori da Windows, conta anche chi l'ha firmato;
    /// negli altri casi la firma non serve.</summary>
    internal static bool FirmaDiMicrosoftSeServe(string exe, string produttore, string cartellaWindows)
    {
        if (!EDiMicrosoft(produttore) || Sotto(exe, cartellaWindows)) return true;
        return FirmatoDaMicrosoft(exe);
    }

    internal static bool FirmatoDaMicrosoft(string exe)
    {
        try
        {
            // A file with a trusted embedded signature must be signed by a "Microsoft…" subject. A
            // file without one counts only if a catalog signature vouches for it. Any error means
            // not Microsoft.
            return FirmaDigitale.Attendibile(exe)
                ? FirmaDigitale.ChiLhaFirmato(exe).StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)
                : FirmaDigitale.AttendibileAncheDaCatalogo(exe);
        }
        catch { return false; }
    }

    /// <summary>La voce lancia un programma di Microsoft che sta in Windows, escluso l'archivio dei driver.</summary>
    internal static bool UsaUnProgrammaDiWindows(string exe, string produttore, string cartellaWindows) =>
        Sotto(exe, cartellaWindows) && EDiMicrosoft(produttore) && !Sotto(exe, Path.Combine(cartellaWindows, "System32", "DriverStore"));

    /// <summary>Il programma a cui una voce d'avvio punta non esiste più. I percorsi di rete e quelli non completi
    /// non si giudicano.</summary>
    internal static bool ProgrammaMancante(string exe)
    {
        var f = (exe ?? "").Trim().Trim('"');
        // Fewer than 4 characters cannot be a rooted path to a file. UNC paths are never judged,
        // because a share that does not answer would look like a missing file.
        if (f.Length < 4 || f.StartsWith(@"\\", StringComparison.Ordinal)) return false;   // un indirizzo di rete può non rispondere
        // Relative names and bare roots are not judged either. Only an absolute path with a folder
        // part can be reported as missing.
        try { if (!Path.IsPathRooted(f) || (Path.GetDirectoryName(f)?.Length ?? 0) == 0) return false; } catch { return false; }
        try { return !FileEsiste(f); } catch { return false; }
    }

    internal static bool EDiMicrosoft(string produttore) => (produttore ?? "").TrimStart()
        .StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Perché una voce non si tocca: è di BraleTra, è dell'antivirus o serve a un driver. Vuoto se si può toccare.
    /// </summary>
    internal static string MotivoProtezione(string exe, bool servizioProtetto,
        IEnumerable<string> cartelleAntivirus, IEnumerable<string> cartelleDriver,
        string cartellaWindows, string cartellaBraleTra, string produttoreBraleTra, string produttore)
    {
        // && binds tighter than ||, so this reads: (inside BraleTra's folder) or (vendor is
        // BraleTra). Each test is skipped when its value is empty.
        if (cartellaBraleTra.Length > 0 && Sotto(exe, cartellaBraleTra) ||
            produttoreBraleTra.Length > 0 && string.Equals(produttore, produttoreBraleTra, StringComparison.OrdinalIgnoreCase))
            return Loc.T("È di BraleTra: si regola dalle sue Impostazioni.", "It belongs to BraleTra: it is set from its Settings.");
        if (servizioProtetto || cartelleAntivirus.Any(c => Sotto(exe, c)))
            return Loc.T("Fa parte dell’antivirus: non si tocca.", "It is part of the antivirus: it is not touched.");
        // A driver folder matches only when it is exactly the program's own folder, not a parent
        // of it. This way a shared "Program Files" cannot protect everything.
        if (Sotto(exe, Path.Combine(cartellaWindows, "System32", "DriverStore")) ||
            cartelleDriver.Any(c => string.Equals(Path.GetDirectoryName(exe)?.TrimEnd('\\'),
                                                  c.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
            return MotivoDriver;
        return "";
    }

    /// <summary>Tra il motivo di <see cref="MotivoProtezione"/>, che sa solo da dove viene un file, e
    /// <see cref="MotivoInfrastruttura"/>, che legge il nome, vince il più concreto.</summary>
    internal static string MotivoPiuPreciso(string motivoCartella, string motivoCategoria) =>
        motivoCartella.Length != 0 && motivoCartella != MotivoDriver || motivoCategoria.Length == 0 ? motivoCartella : motivoCategoria;

    /// <summary>Il motivo per le voci che servono a un driver.</summary>
    internal static string MotivoDriver => Loc.T(
        "Serve a un driver (scheda video, audio, rete…): non si tocca.",
        "It serves a driver (graphics, audio, network…): it is not touched.");

    /// <summary>Quando parte un'attività, dai tipi dei suoi inneschi attivi.</summary>
    internal static string QuandoAttivita(IEnumerable<int> inneschi)
    {
        // A null list is treated as empty, which gives "on demand only".
        var t = (inneschi ?? []).ToList();
        var cosa = new List<string>();
        if (t.Contains(9)) cosa.Add(Loc.T("all’accesso", "at sign-in"));
        if (t.Contains(8)) cosa.Add(Loc.T("all’accensione", "at boot"));
        // Trigger types 1 to 5 are all grouped as "on a schedule".
        if (t.Any(x => x is >= 1 and <= 5)) cosa.Add(Loc.T("a orario", "on a schedule"));            // 1..5: orario, ripetizione, ogni giorno
        if (t.Contains(6)) cosa.Add(Loc.T("a PC inattivo", "when idle"));
        // Types 0, 7 and 11 are all shown as "on an event".
        if (t.Contains(0) || t.Contains(11) || t.Contains(7)) cosa.Add(Loc.T("a un evento", "on an event"));
        return cosa.Count == 0 ? Loc.T("solo a richiesta", "on demand only") : string.Join(", ", cosa);
    }

    /// <summary>Il percorso sta dentro la cartella (senza distinguere maiuscole e minuscole).</summary>
    internal static bool Sotto(string percorso, string cartella)
    {
        if (string.IsNullOrWhiteSpace(percorso) || string.IsNullOrWhiteSpace(cartella)) return false;
        var radice = cartella.TrimEnd('\\') + @"\";
        // The trailing backslash is added so that "C:\Windows" does not match "C:\WindowsApps\…".
        return percorso.StartsWith(radice, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Il motivo per non toccare una voce che dal nome serve a VPN, backup o gestione del computer.</summary>
    internal static string MotivoInfrastruttura(string nome, string exe, string produttore)
    {
        var t = (nome + " " + Path.GetFileName(exe ?? "") + " " + produttore).ToLowerInvariant();
        // Matches p only at the start of a word. For example, "tunnel" matches "ssh tunnel" but
        // not "xtunnel"; the match may still run on past the end of p.
        bool Parola(string p) => System.Text.RegularExpressions.Regex.IsMatch(t, "(^|[^a-z0-9])" + System.Text.RegularExpressions.Regex.Escape(p));
        // "vpn" is a plain substring test, so it also matches inside longer words such as
        // "openvpn".
        if (t.Contains("vpn") || Parola("tunnel") || Parola("ipsec") || t.Contains("rete privata") || t.Contains("private network") || t.Contains("remote access"))
            return Loc.T(
                "Serve alla VPN o all’accesso remoto: spegnerlo può lasciare il computer fuori dalla rete dell’ufficio. Se lo conosci, si spegne da Servizi o da Utilità di pianificazione.",
                "It serves the VPN or remote access: turning it off can leave the computer outside the office network. If you know it, turn it off from Services or Task Scheduler.");
        if (BackupDiAltriProgrammi.DiceBackupNelTesto(t))
            return Loc.T(
                "Serve alle copie dei dati (backup): spegnerlo fermerebbe le copie senza avvisare. Se lo conosci, si spegne dal suo programma.",
                "It serves the data copies (backup): turning it off would stop the copies without warning. If you know it, turn it off from its own program.");
        if (Parola("mdm") || t.Contains("device management") || t.Contains("gestione dispositivi") || t.Contains("management agent") || t.Contains("endpoint manag"))
            return Loc.T(
                "Serve alla gestione del computer da parte di un’organizzazione: non si tocca da qui.",
                "It serves the management of the computer by an organization: it is not touched from here.");
        return "";
    }

    private static void ApplicaProtezione(AltroAvvio v, string exe, ContestoSicurezza ctx, bool servizioProtetto, bool usaWindows)
    {
        v.PercheProtetto = MotivoProtezione(exe, servizioProtetto, ctx.Antivirus, ctx.Driver, ctx.Windows, ctx.BraleTra, ctx.ProduttoreBraleTra, v.Produttore);
        // The name-based check runs only when there is no reason yet or the reason is the driver
        // one. A BraleTra or antivirus reason is never replaced.
        if (v.PercheProtetto.Length == 0 || v.PercheProtetto == MotivoDriver)
            v.PercheProtetto = MotivoPiuPreciso(v.PercheProtetto,
                MotivoInfrastruttura((v.NomeInterno + " " + v.Id + " " + v.Nome + " " + v.Descrizione).Trim(), exe, v.Produttore));
        // The Windows-program fallback comes last, so that any more specific reason shows first.
        if (v.PercheProtetto.Length == 0 && usaWindows)
            v.PercheProtetto = Loc.T(
                "Lancia un programma di Windows ({0}): non si può dire con certezza che non sia di Windows, quindi BraleTra non lo spegne. Se lo conosci, si spegne da Utilità di pianificazione o da Servizi.",
                "It launches a Windows program ({0}): it cannot be said for sure that it is not part of Windows, so BraleTra does not turn it off. If you know it, turn it off from Task Scheduler or Services.",
                Path.GetFileName(exe));
        v.Protetto = v.PercheProtetto.Length > 0;
        v.LanciaUnProgrammaDiWindows = usaWindows;
    }

    private static string Espandi(string s)
    {
        try
        {
            s = Environment.ExpandEnvironmentVariables(s ?? "");
            if (s.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
                s = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), s[12..]);
            // Strips the NT object prefix "\??\" that some ImagePath values carry before a drive
            // letter.
            if (s.StartsWith(@"\??\")) s = s[4..];
            return s;
        }
        catch { return s ?? ""; }
    }

    /// <summary>Un programma scritto senza cartella si cerca in System32, in Windows e nel PATH.</summary>
    internal static string Risolvi(string exe, string cartellaWindows)
    {
        try
        {
            // Anything with a folder part or a root is returned as it is; only bare names are
            // searched.
            if (string.IsNullOrWhiteSpace(exe) || Path.IsPathRooted(exe) || exe.Contains('\\')) return exe;
            // With no extension, "name.exe" is tried before the bare name in each folder.
            var nomi = Path.HasExtension(exe) ? new[] { exe } : new[] { exe + ".exe", exe };
            var cartelle = new List<string> { Path.Combine(cartellaWindows, "System32"), cartellaWindows };
            cartelle.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries));
            foreach (var c in cartelle)
                foreach (var n in nomi)
                {
                    var p = Path.Combine(Environment.ExpandEnvironmentVariables(c.Trim()), n);
                    if (File.Exists(p)) return p;
                }
        }
        catch { }
        return exe;
    }

    private static string Ripiego(TipoAltroAvvio tipo, string azienda)
    {
        var marchio = NomiLeggibili.Marchio(azienda);
        if (marchio.Length == 0) return "";
        return tipo == TipoAltroAvvio.Servizio
            ? Loc.T("Servizio di {0}", "{0} service", marchio)
            : Loc.T("Attività pianificata di {0}", "{0} scheduled task", marchio);
    }

    private static string Produttore(string exe)
    {
        // Missing or unreadable files give an empty vendor, which every Microsoft test treats as
        // not Microsoft.
        try { return File.Exists(exe) ? (System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).CompanyName ?? "").Trim() : ""; }
        catch { return ""; }
    }

    /// <summary>Accende o spegne una voce: attività pianificata, servizio o voce <c>load=</c>.</summary>
    public bool Cambia(AltroAvvio v, bool acceso, out string messaggio)
    {
        messaggio = Loc.T("Nessuna voce scelta.", "No entry chosen.");
        if (v is null) return false;
        // Protected entries are refused here as well, not only in the interface, and the reason
        // becomes the message.
        if (v.Protetto) { messaggio = v.PercheProtetto; return false; }

        try
        {
            var fatto = v.Tipo switch
            {
                TipoAltroAvvio.Attivita => CambiaAttivita(v.Id, acceso),
                TipoAltroAvvio.Servizio => CambiaServizio(v.Id, acceso),
                _ => CambiaLoad(v.Id, acceso),
            };
            messaggio = fatto
                ? (acceso ? Loc.T("{0} riacceso: parte di nuovo come prima.", "{0} turned back on: it starts again as before.", v.Nome)
                          : Loc.T("{0} spento: non parte più da solo. Con “Riaccendi” torna com’era.", "{0} turned off: it no longer starts by itself. “Turn back on” restores it.", v.Nome))
                : Loc.T("{0} non è stato cambiato: Windows non l’ha permesso.", "{0} was not changed: Windows didn't allow it.", v.Nome);
            Log.Info("altri-avvii", $"{v.Tipo} '{v.Id}' -> {(acceso ? "acceso" : "spento")}: {(fatto ? "fatto" : "non riuscito")}");
            return fatto;
        }
        catch (Exception e)
        {
            messaggio = Loc.T("{0} non è stato cambiato: {1}", "{0} was not changed: {1}", v.Nome, MessaggioDiErrore.Motivo("altri-avvii", $"{v.Tipo} '{v.Id}'", e));
            return false;
        }
    }

    private static bool CambiaAttivita(string percorso, bool acceso)
    {
        var tipo = Type.GetTypeFromProgID("Schedule.Service") ?? throw new InvalidOperationException("Utilità di pianificazione non disponibile");
        dynamic service = Activator.CreateInstance(tipo)!;
        service.Connect();
        var ultima = percorso.LastIndexOf('\\');
        // The path is split at its last backslash. "\Foo\Bar" gives folder "\Foo" and name "Bar";
        // "\Bar" (index 0) gives folder "\".
        var cartella = ultima <= 0 ? @"\" : percorso[..ultima];
        dynamic compito = service.GetFolder(cartella).GetTask(percorso[(ultima + 1)..]);
        compito.Enabled = acceso;
        // Si rilegge l'attività per verificare che il cambio sia rimasto.
        dynamic letto = service.GetFolder(cartella).GetTask(percorso[(ultima + 1)..]);
        return (bool)letto.Enabled == acceso;
    }

    internal static string CartellaComune = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BraleTra");
    internal static string CartellaUtente = PortablePaths.DataDir;

    private static Dictionary<string, ServizioSpento> LeggiServiziSpenti()
    {
        try
        {
            var p = Path.Combine(CartellaComune, FileServiziSpenti);
            if (!File.Exists(p)) return new(StringComparer.OrdinalIgnoreCase);
            var lista = JsonSerializer.Deserialize<List<ServizioSpento>>(File.ReadAllText(p)) ?? [];
            // Entries with an empty Nome are dropped. Duplicate names, compared without regard to
            // case, keep the last record in the file.
            return lista.Where(x => x.Nome.Length > 0).GroupBy(x => x.Nome, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);
        }
        catch { return new(StringComparer.OrdinalIgnoreCase); }
    }

    private static void ScriviServiziSpenti(Dictionary<string, ServizioSpento> d)
    {
        Directory.CreateDirectory(CartellaComune);
        var p = Path.Combine(CartellaComune, FileServiziSpenti);
        // Writing to .tmp and then moving it over the target means a crash mid-write never leaves
        // a half-written file in place.
        File.WriteAllText(p + ".tmp", JsonSerializer.Serialize(d.Values.ToList()));
        File.Move(p + ".tmp", p, overwrite: true);
    }

    /// <summary>
    /// These delegates are fields so that the file, registry and sc.exe access can be replaced
    /// without touching the logic.
    /// </summary>
    internal static Func<string, bool> FileEsiste = File.Exists;

    /// <summary>Imposta l'avvio di un servizio con <c>sc.exe config</c>.</summary>
    internal static Func<string, string, bool> ImpostaAvvioServizio = (nome, modo) =>
        ProcessRunner.Run("sc.exe", ["config", nome, "start=", modo], 15_000).Ok;

    /// <summary>L'avvio di un servizio: se è automatico, <c>Start</c> a 2, e <c>DelayedAutostart</c> dice se aspetta qualche minuto dopo l'inizio.</summary>
    internal static Func<string, (int Start, bool Ritardato)?> LeggiAvvioServizio = nome =>
    {
        using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + nome);
        return k is null ? null : (Convert.ToInt32(k.GetValue("Start", 3)), Convert.ToInt32(k.GetValue("DelayedAutostart", 0)) == 1);
    };

    /// <summary>Spegne un servizio automatico portandolo a richiesta, e lo riaccende com'era, dal suo nome interno.</summary>
    internal static bool CambiaServizio(string nome, bool acceso)
    {
        var spenti = LeggiServiziSpenti();
        var messo = LeggiAvvioServizio(nome);
        if (messo is null) return false;

        if (!acceso)
        {
            // Prima si annota com'era l'avvio, poi lo si cambia: se il cambio non riesce la nota si toglie.
            if (messo.Value.Start != 2) return false;               // manuale, disabilitato, già fermo
            // Only automatic services are turned off, so Start is always saved as 2. Ritardato
            // records whether it was "delayed-auto" so the same mode can be restored.
            spenti[nome] = new ServizioSpento { Nome = nome, Start = 2, Ritardato = messo.Value.Ritardato };
            // The note is written before the change. If the process stops after sc.exe has run,
            // the service can still be restored.
            ScriviServiziSpenti(spenti);
            if (!ImpostaAvvioServizio(nome, "demand"))
            { spenti.Remove(nome); ScriviServiziSpenti(spenti); return false; }
            var letto = LeggiAvvioServizio(nome);
            // sc.exe "demand" should leave Start at 3. Any other value counts as failure, but the
            // note stays, so turning it back on is still possible.
            return letto?.Start == 3;
        }
        else
        {
            if (!spenti.TryGetValue(nome, out var vecchio)) return false;
            if (!ImpostaAvvioServizio(nome, vecchio.Ritardato ? "delayed-auto" : "auto")) return false;
            var fatto = LeggiAvvioServizio(nome);
            // On failure the note is kept, so turning it back on can be tried again.
            if (fatto?.Start != 2) return false;                    // non si toglie il nome finché non è davvero ripartito
            spenti.Remove(nome);
            ScriviServiziSpenti(spenti);
        }
        return true;
    }

    /// <summary>I servizi il cui avvio è stato ritardato da BraleTra.</summary>
    public static List<string> ServiziRitardatiDaBraleTra()
    {
        try
        {
            var p = Path.Combine(CartellaComune, FileServiziRitardati);
            if (!File.Exists(p)) return [];
            return (JsonSerializer.Deserialize<List<string>>(File.ReadAllText(p)) ?? [])
                   .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch { return []; }
    }

    private static void ScriviServiziRitardati(List<string> nomi)
    {
        Directory.CreateDirectory(CartellaComune);
        var p = Path.Combine(CartellaComune, FileServiziRitardati);
        File.WriteAllText(p + ".tmp", JsonSerializer.Serialize(nomi));
        File.Move(p + ".tmp", p, overwrite: true);
    }

    internal static bool RitardaServizio(string nome, bool ritarda)
    {
        var elenco = ServiziRitardatiDaBraleTra();
        var messo = LeggiAvvioServizio(nome);
        if (messo is null) return false;
        var nostro = elenco.Contains(nome, StringComparer.OrdinalIgnoreCase);

        if (ritarda)
        {
            // Only automatic services that are not yet delayed can be delayed.
            if (messo.Value.Start != 2 || messo.Value.Ritardato) return false;   // manuale, disabilitato, già ritardato
            if (!nostro) { elenco.Add(nome); ScriviServiziRitardati(elenco); }   // prima il segno, poi la config
            // Success needs both the sc.exe result and a re-read showing Start 2 with the delayed
            // flag. Otherwise the mark added above is taken out again.
            if (ImpostaAvvioServizio(nome, "delayed-auto") && LeggiAvvioServizio(nome) is { Start: 2, Ritardato: true }) return true;
            elenco.RemoveAll(n => string.Equals(n, nome, StringComparison.OrdinalIgnoreCase));
            ScriviServiziRitardati(elenco);
            return false;
        }

        // Only services in BraleTra's list are put back; a delay set by Windows or by the vendor
        // stays as it is.
        if (!nostro) return false;                              // impostazione di fabbrica: BraleTra non la tocca
        // If the service is no longer automatic and delayed, it has already changed outside
        // BraleTra; the note is just dropped and the change counts as done.
        if (messo.Value.Start == 2 && messo.Value.Ritardato)
        {
            if (!ImpostaAvvioServizio(nome, "auto") || LeggiAvvioServizio(nome) is not { Start: 2, Ritardato: false })
                return false;                                   // finché non torna com'era resta annotato
        }
        elenco.RemoveAll(n => string.Equals(n, nome, StringComparison.OrdinalIgnoreCase));
        ScriviServiziRitardati(elenco);
        return true;
    }

    public bool Ritarda(AltroAvvio v, bool ritarda, out string messaggio)
    {
        messaggio = Loc.T("Nessun servizio scelto.", "No service chosen.");
        // Only services can be delayed; tasks and load entries return false with the "no service"
        // message.
        if (v is null || v.Tipo != TipoAltroAvvio.Servizio) return false;
        if (v.Protetto) { messaggio = v.PercheProtetto; return false; }
        try
        {
            var fatto = RitardaServizio(v.Id, ritarda);
            messaggio = fatto
                ? (ritarda ? Loc.T(
                      "{0} ora parte un paio di minuti dopo l’accensione: Windows non lo aspetta più. Con “Rimetti com’era” torna a partire subito.",
                      "{0} now starts a couple of minutes after boot: Windows no longer waits for it. “Put back as it was” makes it start right away again.", v.Nome)
                  : Loc.T("{0} rimesso com’era: parte di nuovo subito all’accensione.", "{0} put back as it was: it starts right at boot again.", v.Nome))
                : Loc.T("{0} non è stato cambiato: Windows non l’ha permesso.", "{0} was not changed: Windows didn't allow it.", v.Nome);
            Log.Info("altri-avvii", $"Servizio '{v.Id}' -> {(ritarda ? "ritardato" : "non piu' ritardato")}: {(fatto ? "fatto" : "non riuscito")}");
            return fatto;
        }
        catch (Exception e)
        {
            messaggio = Loc.T("{0} non è stato cambiato: {1}", "{0} was not changed: {1}", v.Nome, MessaggioDiErrore.Motivo("altri-avvii", $"Servizio '{v.Id}'", e));
            return false;
        }
    }

    /// <summary>Le righe <c>load=</c> / <c>run=</c> spente da BraleTra, con il loro contenuto.</summary>
    private static Dictionary<string, string> LeggiLoadSpenti()
    {
        try
        {
            var p = Path.Combine(CartellaUtente, FileLoadSpento);
            return File.Exists(p)
                ? new((JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(p)) ?? new Dictionary<string, string>()), StringComparer.OrdinalIgnoreCase)
                : new(StringComparer.OrdinalIgnoreCase);
        }
        catch { return new(StringComparer.OrdinalIgnoreCase); }
    }

    internal static string ChiaveLoadUsata = ChiaveLoad;

    /// <summary>Spegne una riga <c>load=</c> / <c>run=</c> svuotandola, e la riaccende rimettendo il contenuto salvato.</summary>
    internal static bool CambiaLoad(string valore, bool acceso)
    {
        // Only the Load and Run values can be changed, so any other Id from the caller cannot
        // reach the registry.
        if (!ValoriLoad.Contains(valore, StringComparer.OrdinalIgnoreCase)) return false;
        var spenti = LeggiLoadSpenti();
        var p = Path.Combine(CartellaUtente, FileLoadSpento);

        // CreateSubKey opens the key for writing, and creates it if it is missing.
        using var k = Registry.CurrentUser.CreateSubKey(ChiaveLoadUsata, true)!;
        if (!acceso)
        {
            var riga = (k.GetValue(valore) as string ?? "").Trim();
            // An empty line has nothing to save. Without this check, an empty string could
            // overwrite a line saved earlier.
            if (riga.Length == 0) return false;
            // Prima si salva la riga, poi la si svuota nel Registro.
            spenti[valore] = riga;
            Directory.CreateDirectory(CartellaUtente);
            // The line is saved before it is cleared. If the write throws, the registry is left
            // untouched and nothing is lost.
            File.WriteAllText(p, System.Text.Json.JsonSerializer.Serialize(spenti));
            // The value is set to an empty string, not deleted, and a blank or whitespace value
            // counts as off when read.
            k.SetValue(valore, "", RegistryValueKind.String);
            return (k.GetValue(valore) as string ?? "").Length == 0;
        }

        if (!spenti.TryGetValue(valore, out var riga2)) return false;
        // Prima si rimette la riga nel Registro, poi la si toglie dal file.
        k.SetValue(valore, riga2, RegistryValueKind.String);
        spenti.Remove(valore);
        // Written directly, without the .tmp step used for the service files.
        File.WriteAllText(p, System.Text.Json.JsonSerializer.Serialize(spenti));
        return k.GetValue(valore) as string == riga2;
    }

    private static readonly string[] ValoriLoad = ["Load", "Run"];

    /// <summary>Un servizio spento da BraleTra e com'era il suo avvio.</summary>
    private sealed class ServizioSpento
    {
        public string Nome { get; set; } = "";
        public int Start { get; set; } = 2;
        public bool Ritardato { get; set; }
    }

    public sealed class AttivitaLetta
    {
        public string Percorso = "", Autore = "", Exe = "", Argomenti = "";
        public bool Accesa;
        public List<int> Inneschi = [];
    }

    private sealed class ContestoSicurezza
    {
        public string Windows = "", BraleTra = "", ProduttoreBraleTra = "";
        public List<string> Antivirus = [], Driver = [];

        public static ContestoSicurezza Leggi()
        {
            var ctx = new ContestoSicurezza
            {
                Windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                BraleTra = AppContext.BaseDirectory.TrimEnd('\\'),
                ProduttoreBraleTra = "BraleTra",
            };

            // Le cartelle dei prodotti di sicurezza registrati nel Centro sicurezza di Windows.
            foreach (var classe in new[] { "AntiVirusProduct", "AntiSpywareProduct", "FirewallProduct" })
            {
                try
                {
                    using var s = new System.Management.ManagementObjectSearcher(@"\\.\root\SecurityCenter2", "SELECT * FROM " + classe);
                    foreach (System.Management.ManagementObject o in s.Get())
                        using (o)
                            foreach (var campo in new[] { "pathToSignedProductExe", "pathToSignedReportingExe" })
                                try
                                {
                                    var v = Espandi(Convert.ToString(o[campo]) ?? "");
                                    var c = v.Length > 0 ? Path.GetDirectoryName(v) : null;
                                    // Security products installed in Windows or System32 are
                                    // skipped, so that the whole system folder does not become
                                    // "antivirus" and protect every entry.
                                    if (!string.IsNullOrEmpty(c) && !c.TrimEnd('\\').Equals(ctx.Windows, StringComparison.OrdinalIgnoreCase) &&
                                        !c.TrimEnd('\\').Equals(Path.Combine(ctx.Windows, "System32"), StringComparison.OrdinalIgnoreCase))
                                        ctx.Antivirus.Add(c);
                                }
                                catch { }
                }
                catch { }
            }

            // Le cartelle dei driver installati fuori da Windows.
            try
            {
                using var sys = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
                foreach (var nome in sys?.GetSubKeyNames() ?? [])
                    try
                    {
                        using var s = sys!.OpenSubKey(nome);
                        // Only kernel (0x1) and file-system (0x2) drivers are collected. Drivers
                        // under Windows or with relative paths are left out, since folder matching
                        // needs an absolute path.
                        if ((Convert.ToInt32(s?.GetValue("Type", 0) ?? 0) & 0x3) == 0) continue;
                        var percorso = Espandi(s?.GetValue("ImagePath") as string ?? "");
                        if (percorso.Length == 0 || Sotto(percorso, ctx.Windows) || !Path.IsPathRooted(percorso)) continue;
                        var c = Path.GetDirectoryName(percorso);
                        if (!string.IsNullOrEmpty(c)) ctx.Driver.Add(c);
                    }
                    catch { }
            }
            catch { }
            return ctx;
        }
    }
}
