using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

public sealed class IntegritaWindows
{
    public const int SecondiControlloRapido = 120;
    public const int MinutiMassimiDism = 90;
    public const int MinutiMassimiSfc = 45;
    public const int MinutiMassimiCura = 135;
    public const int MinutiMassimiScan = 25;
    public const int MinutiMassimiProcedura = 250;

    // Riferimenti secchi ai due strumenti: da usare ovunque invece del loro nome da solo.
    // Sono gli stessi percorsi ESATTI per ogni processo qui dentro, e tali restano: BraleTra
    // gira come amministratore e parte anche da un executable o da uno script magari scaricato,
    // e un percorso risolto dal nome lascerebbe il posto a chiunque l'abbia piazzato prima in giro per il sistema.
    private static string Dism => ProcessRunner.ResolveSystemExe("Dism.exe");
    private static string Sfc => ProcessRunner.ResolveSystemExe("sfc.exe");

    private static string CbsLog => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Logs", "CBS", "CBS.log");

    // Quanto può metterci il comando. /RestoreHealth e /scannow scaricano e riscrivono pezzi
    // interi di Windows: mezz'ora su un disco lento la passano.
    internal static bool ECuraLunga(string[] args)
    {
        foreach (var a in args ?? [])
        {
            if (a.Equals("/RestoreHealth", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("/scannow",       StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>Veloce e sicuro: legge soltanto ciò che Windows ha già registrato sull'archivio dei componenti.</summary>
    public EsitoIntegrita VerificaRapida()
    {
        ProcessResult r;
        // The timeout is in milliseconds: 120 s gives 120000 ms. English output is requested
        // because the status is recognised by matching English phrases.
        try { r = Esegui(Dism, ["/Online", "/Cleanup-Image", "/CheckHealth", "/English"], SecondiControlloRapido * 1000); }
        catch (Exception ex) { return new EsitoIntegrita { Motivo = ex.Message }; }

        if (r.StartFailed) return new EsitoIntegrita { Motivo = Loc.T("DISM non è partito.", "DISM didn't start.") };
        if (r.TimedOut) return new EsitoIntegrita { Motivo = Loc.T("DISM non ha risposto entro {0} secondi.", "DISM didn't answer within {0} seconds.", SecondiControlloRapido) };

        return new EsitoIntegrita { Stato = InterpretaCheckHealth(r.StdOut + "\n" + r.StdErr, r.ExitCode), Motivo = "" };
    }

    public static StatoIntegrita InterpretaCheckHealth(string uscita, int codice)
    {
        // Output is lowercased before matching, so every phrase below must be written in
        // lowercase. A null output counts as empty and ends as NonLetto.
        var o = (uscita ?? "").ToLowerInvariant();
        // "No corruption" is tested first, so text that also mentions a repairable store still
        // counts as undamaged.
        if (o.Contains("no component store corruption detected")) return StatoIntegrita.NessunDannoAnnotato;
        if (o.Contains("component store is repairable"))         return StatoIntegrita.DannoRiparabile;
        if (o.Contains("component store is not repairable"))     return StatoIntegrita.DannoNonRiparabile;
        // Any output without a known phrase gives NonLetto, whatever the exit code. The code is
        // passed in but never looked at.
        return StatoIntegrita.NonLetto;
    }

    // ---- Le riparazioni vere -----------------------------------------------------------

    /// <summary>Ripara l'archivio dei componenti di Windows. DISM scarica i pezzi mancanti da Windows Update: serve la Rete.</summary>
    public EsitoRiparazioneIntegrita EseguiDism(Action<string>? avanzamento = null)
    {
        avanzamento?.Invoke(Loc.T("Riparazione dell'archivio dei componenti di Windows (DISM) in corso: di solito da 5 a 30 minuti, su un disco lento di più. Non viene interrotta."
                                , "Repair of the Windows component store (DISM) in progress: usually 5 to 30 minutes, more on a slow drive. It isn't interrupted."));
        ProcessResult r;
        try { r = Esegui(Dism, ["/Online", "/Cleanup-Image", "/RestoreHealth", "/English"], MinutiMassimiDism * 60000); }
        catch (Exception ex) { return new EsitoRiparazioneIntegrita { Testo = Loc.T("DISM non è partito: {0}", "DISM didn't start: {0}", MessaggioDiErrore.Motivo("integrita", "avvio di DISM", ex)) }; }

        return InterpretaDism(r);
    }

    public static EsitoRiparazioneIntegrita InterpretaDism(ProcessResult r)
    {
        var e = new EsitoRiparazioneIntegrita();
        if (r.StartFailed) { e.Testo = Loc.T("DISM non è partito.", "DISM didn't start."); return e; }

        if (r.TimedOut)
        {
            e.EsitoNonLeggibile = true; e.AncoraAlLavoro = r.LasciatoFinire;
            e.Testo = r.LasciatoFinire
                ? Loc.T("DISM non ha finito entro {0} minuti. Non è stato interrotto: sta ancora lavorando da solo, meglio non spegnere il computer finché non finisce. L'esito non si è potuto leggere.", "DISM didn't finish within {0} minutes. It wasn't interrupted: it's still working on its own, better not to turn the computer off until it finishes. The result couldn't be read.", MinutiMassimiDism)
                : Loc.T("DISM non ha finito entro {0} minuti: interrotto.", "DISM didn't finish within {0} minutes: stopped.", MinutiMassimiDism);
            return e;
        }
        var uscita = (r.StdOut + "\n" + r.StdErr).ToLowerInvariant();
        // Keeps the last six non-empty, trimmed lines of standard output only; standard error is
        // matched below but never shown.
        e.Righe.AddRange((r.StdOut ?? "").Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).TakeLast(6));

        // A generic "operation completed" counts as success only with exit code 0. The restore
        // phrase counts as success on its own.
        if (uscita.Contains("the restore operation completed successfully") ||
            (r.ExitCode == 0 && uscita.Contains("the operation completed successfully")))
        { e.Riuscita = true; e.Testo = Loc.T("Archivio dei componenti di Windows nella norma (DISM: operazione completata)."
                                           , "Windows component store normal (DISM: operation completed)."); return e; }

        // The 0x800f081f text is checked after success. ProceduraCompleta looks for this code
        // inside Testo to decide whether to try an installation image, so the message must keep
        // it.
        if (uscita.Contains("source files could not be found") || uscita.Contains("0x800f081f"))
        { e.Testo = Loc.T("DISM non ha trovato i file da cui riparare (0x800f081f): serve il supporto di installazione di Windows, oppure una connessione a Windows Update."
                      , "DISM couldn't find the files to repair from (0x800f081f): the Windows installation media is needed, or a connection to Windows Update."); return e; }

        // Exit code 0 without any known phrase is never reported as success. It is only marked as
        // unreadable.
        if (r.ExitCode == 0)
        { e.EsitoNonLeggibile = true; e.Testo = Loc.T("DISM è finito senza errori, ma il suo esito non si è potuto leggere con certezza."
                                                    , "DISM finished without errors, but its result couldn't be read with certainty."); return e; }

        e.Testo = Loc.T("DISM non è riuscito (codice {0}). Il dettaglio è nel file dism.log di Windows (Logs\\DISM\\dism.log)."
                      , "DISM didn't succeed (code {0}). The detail is in the Windows file dism.log (Logs\\DISM\\dism.log).", r.ExitCode);
        return e;
    }

    /// <summary>Controlla i file di sistema di Windows e riprova a ripararli. Va preceduta da DISM /RestoreHealth.</summary>
    public EsitoRiparazioneIntegrita EseguiSfc(Action<string>? avanzamento = null)
    {
        avanzamento?.Invoke(Loc.T("Controllo dei file di Windows (SFC) in corso: di solito da 5 a 20 minuti, su un disco lento di più. Non viene interrotto."
                                , "Windows file check (SFC) in progress: usually 5 to 20 minutes, more on a slow drive. It isn't interrupted."));
        long da;
        // The CBS.log size is taken before SFC starts, so only the lines SFC writes from here on
        // are read back. A failed read gives -1, and then nothing is read afterwards.
        try { da = LunghezzaCbs(); } catch { da = -1; }

        ProcessResult r;
        try { r = Esegui(Sfc, ["/scannow"], MinutiMassimiSfc * 60000); }
        catch (Exception ex) { return new EsitoRiparazioneIntegrita { Testo = Loc.T("SFC non è partito: {0}", "SFC didn't start: {0}", MessaggioDiErrore.Motivo("integrita", "avvio di SFC", ex)) }; }

        string nuovo;
        // With no start offset the text is empty, and InterpretaSfc then reports an unreadable
        // result instead of success.
        try { nuovo = da >= 0 ? LeggiCbsDa(da) : ""; } catch { nuovo = ""; }
        return InterpretaSfc(r, nuovo);
    }

    public static EsitoRiparazioneIntegrita InterpretaSfc(ProcessResult r, string righeNuoveDiCbs)
    {
        var e = new EsitoRiparazioneIntegrita();
        if (r.StartFailed) { e.Testo = Loc.T("SFC non è partito.", "SFC didn't start."); return e; }

        if (r.TimedOut)
        {
            e.EsitoNonLeggibile = true;
            e.Testo = r.LasciatoFinire
                ? Loc.T("SFC non ha finito entro {0} minuti. Non è stato interrotto: sta ancora lavorando da solo, meglio non spegnere il computer finché non finisce. L'esito non si è potuto leggere.", "SFC didn't finish within {0} minutes. It wasn't interrupted: it's still working on its own, better not to turn the computer off until it finishes. The result couldn't be read.", MinutiMassimiSfc)
                : Loc.T("SFC non ha finito entro {0} minuti: interrotto.", "SFC didn't finish within {0} minutes: stopped.", MinutiMassimiSfc);
            return e;
        }

        // SFC non parla qui: scrive le proprie righe in CBS.log, tutto in inglese, parole in chiaro.
        // Le righe "[SR] No file repair burden"/"unable to repair" dicono quanto riparabile non ha riparato:
        // il codice d'uscita da solo non lo dice, e lì dentro si capisce se DISM è passato davvero.
        var sr = (righeNuoveDiCbs ?? "").Split('\n').Where(x => x.Contains("[SR]", StringComparison.Ordinal)).Select(x => x.Trim()).ToList();
        e.Righe.AddRange(sr.TakeLast(8));

        // With no [SR] lines the result is unreadable, even when the exit code is 0.
        if (sr.Count == 0)
        { e.EsitoNonLeggibile = true; e.Testo = Loc.T("SFC è finito (codice {0}), ma il suo esito non si è potuto leggere dal file CBS.log: per questo non viene indicato come riparato.", "SFC finished (code {0}), but its result couldn't be read from the CBS.log file: so it isn't reported as repaired.", r.ExitCode); return e; }

        // The checks run in a fixed order: any "Cannot repair" line wins over repair lines, which
        // win over a verify-complete line. A run that repaired some files but not others is
        // reported as a failure.
        var nonRiparati = sr.Count(x => x.Contains("Cannot repair", StringComparison.OrdinalIgnoreCase));
        // Each repair line counts once. The number is lines, not files: with two lines for one
        // file, riparati is 2.
        var riparati    = sr.Count(RigaDiRiparazioneVera);
        // La prova "tutto in ordine" non è più la sola riga "Verifica completa" da sola: un riepilogo
        // in cui Windows Resource Protection ha tagliato le proprie parole spezza la frase e lascia la
        // riga senza "Verify complete", che prima andava a cadere sul terzo ramo con un "esito non
        // leggibile" e niente altro. Conta anche "Verify and Repair Transaction completed".
        var terminato   = sr.Any(x => x.Contains("Verify complete", StringComparison.OrdinalIgnoreCase)
                                   || x.Contains("Verify and Repair Transaction completed", StringComparison.OrdinalIgnoreCase));

        if (nonRiparati > 0)
        { e.Testo = Loc.T("SFC ha trovato file danneggiati e non ne ha riparati {0}: il dettaglio è in Windows\\Logs\\CBS\\CBS.log (righe [SR]). La riparazione dell'archivio (DISM) è il passo prima di riprovare.", "SFC found damaged files and didn't repair {0} of them: the detail is in Windows\\Logs\\CBS\\CBS.log ([SR] lines). Repairing the store (DISM) is the step before trying again.", nonRiparati); return e; }

        if (riparati > 0)
        { e.Riuscita = true; e.Testo = Loc.N(riparati, "SFC ha trovato e riparato file di Windows danneggiati ({0} riga di riparazione in CBS.log).",
                                                                      "SFC ha trovato e riparato file di Windows danneggiati ({0} righe di riparazione in CBS.log).",
                                                                      "SFC found and repaired damaged Windows files ({0} repair line in CBS.log).",
                                                                      "SFC found and repaired damaged Windows files ({0} repair lines in CBS.log).");
            return e; }

        // Reached only when nothing was repaired and nothing failed, so the success message says
        // no damage was found.
        if (terminato)
        { e.Riuscita = true; e.Testo = Loc.T("SFC non ha trovato file di Windows danneggiati.", "SFC found no damaged Windows files."); return e; }

        // [SR] lines with none of the known phrases fall here. They are never treated as success.
        e.EsitoNonLeggibile = true;
        e.Testo = Loc.T("SFC è finito, ma le righe del file CBS.log non dicono chiaramente com'è andata."
                      , "SFC finished, but the CBS.log lines don't say clearly how it went.");
        return e;
    }

    /// <summary>
    /// Una riga "[SR]" che dice davvero di CONTENUTO rimesso a posto. Il conto DI COMPONENTI non basta:
    /// con un archivio danneggiato Windows scrive la frase corta intera, e le tre righe sotto sono
    /// lunghe più della pagina e i "%SystemRoot%" vengono inghiottiti come variabili d'ambiente vuote
    /// — la frase di coda non la legge più nessuno. Dentro c'è sempre "C:" di Windows, quindi il
    /// percorso non si riconosce da lì: si riconoscono le parole che Windows usa solo per questa.
    /// </summary>
    internal static bool RigaDiRiparazioneVera(string? riga)
    {
        // Null or empty lines return false, so callers can pass unfiltered lines.
        if (string.IsNullOrEmpty(riga)) return false;
        if (riga.Contains("Repairing corrupted file", StringComparison.OrdinalIgnoreCase)) return true;
        if (riga.Contains("Repaired file", StringComparison.OrdinalIgnoreCase)) return true;
        // Both parts are needed. "Repairing file" alone could be a line that goes on without
        // saying it came from the store.
        if (riga.Contains("Repairing file ", StringComparison.OrdinalIgnoreCase) &&
            riga.Contains(" from store", StringComparison.OrdinalIgnoreCase)) return true;
        var m = System.Text.RegularExpressions.Regex.Match(riga, @"Repairing\s+(\d+)\s+components",
                                                             System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // "Repairing 0 components" gives false. A number too big for int fails TryParse and also
        // gives false.
        return m.Success && int.TryParse(m.Groups[1].Value, out int n) && n > 0;
    }

    /// <summary>DISM e poi, se DISM è passato davvero, SFC: l'ordine che Microsoft indica.</summary>
    public EsitoRiparazioneIntegrita RiparaTutto(Action<string>? avanzamento = null)
    {
        // DISM /RestoreHealth lascia un riavvio in sospeso e tiene lo store occupato per il resto
        // della sessione: con il componente già sano quasi tutto finirebbe lì. Si guarda prima.
        var (stato, maStato) = StatoDellArchivio(avanzamento);
        // Any state other than a confirmed "no damage" runs RestoreHealth, including NonLetto.
        var dism = ServeRestoreHealth(stato)
            ? EseguiDism(avanzamento)
            : new EsitoRiparazioneIntegrita { Riuscita = true, Testo = Loc.T("L'archivio dei componenti è OK (controllo DISM /ScanHealth): non serviva ripararlo.", "The component store is fine (DISM /ScanHealth check): it didn't need repairing.") };
        // While DISM is still running on its own, SFC is not started. That avoids two processes
        // working on the same store.
        var sfc  = dism.AncoraAlLavoro ? EsitoRiparazioneIntegrita.SfcRimandato() : EseguiSfc(avanzamento);

        var esito = new EsitoRiparazioneIntegrita
        {
            Riuscita          = dism.Riuscita && sfc.Riuscita,
            EsitoNonLeggibile = dism.EsitoNonLeggibile || sfc.EsitoNonLeggibile,
            Testo             = dism.Testo + " " + sfc.Testo,
        };
        esito.Righe.AddRange(dism.Righe);
        esito.Righe.AddRange(sfc.Righe);
        return esito;
    }

    /// <summary>
    /// Solo uno stato letto resta buono per saltare DISM. Chi non ha letto nulla (controllo saltato
    /// o fallito) non dà buono: "non annotato" a pari merito con "già controllato" era il modo in cui
    /// la riparazione restava in sospeso tutto il giorno senza mai ripararsi.
    /// </summary>
    internal static bool ServeRestoreHealth(StatoIntegrita stato) => stato != StatoIntegrita.NessunDannoAnnotato;

    /// <summary>
    /// Rapido prima, poi approfondito: /CheckHealth dice "nessun danno" su un componente che lo
    /// scanner non ha ancora guardato, mentre /ScanHealth lo controlla davvero e funziona anche senza Rete.
    /// Se il controllo rapido non legge nulla, resta il suo motivo. Solo lettura.
    /// </summary>
    private (StatoIntegrita Stato, string Motivo) StatoDellArchivio(Action<string>? avanzamento)
    {
        var veloce = VerificaRapida();
        // ScanHealth runs only if CheckHealth gave a readable state. Otherwise the quick check's
        // reason is passed on and the long scan is skipped.
        var fondo = veloce.Stato != StatoIntegrita.NonLetto
            ? VerificaApprofondita(avanzamento)
            : new EsitoIntegrita { Motivo = veloce.Motivo };
        // The thorough state wins whenever it was read. If it is NonLetto, the quick state is used
        // instead, so a successful CheckHealth can still stand in for a ScanHealth that timed out.
        return (fondo.Stato != StatoIntegrita.NonLetto ? fondo.Stato : veloce.Stato,
                fondo.Motivo.Length > 0 ? fondo.Motivo : veloce.Motivo);
    }

    /// <summary>
    /// Il controllo vero, /ScanHealth, che esiste apposta perché /CheckHealth legge solo l'annotazione
    /// già scritta sul disco e non sa se il controllo c'è mai stato: appena fatta l'installazione o un
    /// RestoreHealth senza Rete lasciano /CheckHealth muto ("nessun danno annotato") finché non passa
    /// uno scandisco completo. Chiamarlo a freddo non ripara: rilegge lo stato subito dopo. Solo lettura.
    /// </summary>
    public EsitoIntegrita VerificaApprofondita(Action<string>? avanzamento = null)
    {
        avanzamento?.Invoke(Loc.T("Controllo approfondito dell'archivio dei componenti (DISM /ScanHealth): di solito da 5 a 15 minuti, solo lettura."
                                , "Thorough check of the component store (DISM /ScanHealth): usually 5 to 15 minutes, read-only."));
        ProcessResult r;
        try { r = Esegui(Dism, ["/Online", "/Cleanup-Image", "/ScanHealth", "/English"], MinutiMassimiScan * 60000); }
        catch (Exception ex) { return new EsitoIntegrita { Motivo = ex.Message }; }

        if (r.StartFailed) return new EsitoIntegrita { Motivo = Loc.T("DISM non è partito.", "DISM didn't start.") };
        if (r.TimedOut)    return new EsitoIntegrita { Motivo = Loc.T("DISM non ha finito entro {0} minuti.", "DISM didn't finish within {0} minutes.", MinutiMassimiScan) };

        return new EsitoIntegrita { Stato = InterpretaScanHealth(r.StdOut + "\n" + r.StdErr, r.ExitCode) };
    }

    public static StatoIntegrita InterpretaScanHealth(string uscita, int codice)
    {
        var o = (uscita ?? "").ToLowerInvariant();
        if (o.Contains("no component store corruption detected")) return StatoIntegrita.NessunDannoAnnotato;
        // Unlike CheckHealth, this requires "the" before "component store"; it also accepts
        // "cannot be repaired" as not repairable.
        if (o.Contains("the component store is repairable"))
            return StatoIntegrita.DannoRiparabile;
        if (o.Contains("the component store is not repairable") || o.Contains("cannot be repaired"))
            return StatoIntegrita.DannoNonRiparabile;
        return StatoIntegrita.NonLetto;
    }

    // ---- Le sorgenti: DISM /RestoreHealth chiede l'installazione, e quando WU manca non la trova



    public sealed class SorgenteDiRiparazione
    {
        public string File { get; set; } = ""; // percorso completo di install.wim o install.esd
        public string Nome { get; set; } = ""; // edizione, per il dettaglio
        public int Indice { get; set; }
        public int Build { get; set; }
        public bool Esd => File.EndsWith(".esd", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Gli indici presenti in un'installazione: "Index : 1", "Index : 2"...</summary>
    public static List<int> IndiciDelWim(string uscita)
    {
        var indici = new List<int>();
        foreach (System.Text.RegularExpressions.Match m in
                 System.Text.RegularExpressions.Regex.Matches(uscita ?? "", @"Index\s*:\s*(\d+)"))
        {
            // Duplicate indexes are skipped and the order of appearance is kept. An index too
            // large for int is dropped.
            if (int.TryParse(m.Groups[1].Value, out int n) && !indici.Contains(n)) indici.Add(n);
        }
        return indici;
    }

    /// <summary>La versione e il nome di un'edizione, da /Get-WimInfo /Index.</summary>
    public static (int Build, string Nome) BuildENomeDelWim(string uscita)
    {
        int build = 0; string nome = "";
        // Only the third number of "Version : a.b.c" is read: "10.0.22631" gives build 22631. If
        // it can't be read, build stays 0.
        var v = System.Text.RegularExpressions.Regex.Match(uscita ?? "", @"Version\s*:\s*\d+\.\d+\.(\d+)");
        if (v.Success) int.TryParse(v.Groups[1].Value, out build);
        // Matches the first "Name :" line only. ".+" stops at the end of the line, and Trim
        // removes any trailing "\r".
        var n = System.Text.RegularExpressions.Regex.Match(uscita ?? "", @"Name\s*:\s*(.+)");
        if (n.Success) nome = n.Groups[1].Value.Trim();
        return (build, nome);
    }

    /// <summary>
    /// La sorgente giusta per ripetere /RestoreHealth senza Windows Update: un install.wim o
    /// install.esd con la STESSA versione di Windows di questo PC. Un'ISO di un'altra build fa
    /// fallire di nuovo DISM, quindi qui la versione si legge, non si presume. Solo lettura e profili
    /// esistenti: niente monta immagini, niente scrive.
    /// </summary>
    public SorgenteDiRiparazione? TrovaSorgente(Action<string>? avanzamento = null)
    {
        int locale;
        // If the local build can't be read it is 0, and the "build > 0" check below then makes
        // sure nothing matches.
        try { locale = BuildLocale(); } catch { locale = 0; }
        List<string> candidati;
        try { candidati = CandidatiSorgente() ?? new(); } catch { candidati = new(); }

        foreach (var wim in candidati)
        {
            avanzamento?.Invoke(Loc.T("Verifica della versione di {0}…", "Checking whether {0} is the same Windows version…", Path.GetFileName(Path.GetDirectoryName(wim) ?? "") + "\\" + Path.GetFileName(wim)));
            ProcessResult info;
            try { info = Esegui(Dism, ["/Get-WimInfo", "/WimFile:" + wim, "/English"], 120000); }
            catch { continue; }
            // An image that can't be read is skipped, and the search goes on to the next
            // candidate.
            if (info.StartFailed || info.TimedOut || info.ExitCode != 0) continue;

            foreach (var idx in IndiciDelWim(info.StdOut))
            {
                ProcessResult dettagli;
                try { dettagli = Esegui(Dism, ["/Get-WimInfo", "/WimFile:" + wim, "/Index:" + idx, "/English"], 120000); }
                catch { continue; }
                if (dettagli.StartFailed || dettagli.TimedOut || dettagli.ExitCode != 0) continue;

                var (build, nome) = BuildENomeDelWim(dettagli.StdOut);
                // The first index with exactly the same build wins. The edition name is not
                // compared.
                if (build > 0 && build == locale)
                    return new SorgenteDiRiparazione { File = wim, Indice = idx, Build = build, Nome = nome };
            }
        }
        return null;
    }

    /// <summary>DISM /RestoreHealth attingendo ai file di installazione: niente Rete, niente Windows Update.</summary>
    public EsitoRiparazioneIntegrita EseguiDismConSorgente(SorgenteDiRiparazione sorgente, Action<string>? avanzamento = null)
    {
        avanzamento?.Invoke(Loc.T("Riparazione dell'archivio dalla sorgente {0} (indice {1}), senza Windows Update: di solito da 5 a 30 minuti."
                                , "Repair of the store from the source {0} (index {1}), without Windows Update: usually 5 to 30 minutes.", Path.GetFileName(sorgente.File), sorgente.Indice));
        // The /Source prefix must match the file type, for example "WIM:D:\sources\install.wim:1".
        // /LimitAccess keeps DISM from falling back to Windows Update.
        string tipo = sorgente.Esd ? "ESD" : "WIM";
        ProcessResult r;
        try
        {
            r = Esegui(Dism, ["/Online", "/Cleanup-Image", "/RestoreHealth",
                              "/Source:" + tipo + ":" + sorgente.File + ":" + sorgente.Indice,
                              "/LimitAccess", "/English"], MinutiMassimiDism * 60000);
        }
        catch (Exception ex) { return new EsitoRiparazioneIntegrita { Testo = Loc.T("DISM non è partito: {0}", "DISM didn't start: {0}", MessaggioDiErrore.Motivo("integrita", "avvio di DISM", ex)) }; }

        return InterpretaDism(r);
    }

    /// <summary>Estrae i nomi dei file riparati dalle righe [SR] di CBS.log.</summary>
    public static List<string> NomiFileRiparati(IEnumerable<string> righeSr)
    {
        var nomi = new List<string>();
        foreach (var riga in righeSr ?? [])
        {
            // Only repair lines that mention "file" are used, so "Repairing N components" lines
            // give no name.
            if (!RigaDiRiparazioneVera(riga) || !riga.Contains("file", StringComparison.OrdinalIgnoreCase)) continue;
            // L'ultima tra virgolette è il percorso del file riparato; le prime sono la risorsa di protezione.
            string nome;
            var percorsi = System.Text.RegularExpressions.Regex.Matches(riga, @"""([^""]+)""");
            if (percorsi.Count > 0)
                nome = percorsi[percorsi.Count - 1].Groups[1].Value.Trim();
            else
            {
                // SFC a volte perde le virgolette: "Repairing file C:\...\x.exe from store".
                var m = System.Text.RegularExpressions.Regex.Match(riga,
                        @"Repairing file\s+(.+?)\s+from store", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (!m.Success) continue;
                var fine = m.Groups[1].Value.Trim().TrimEnd('\\');
                int d = fine.LastIndexOf('\\');
                // Keeps only the text after the last backslash: "C:\Windows\x.exe" gives "x.exe".
                nome = d >= 0 ? fine[(d + 1)..] : fine;
            }
            if (nome.Length == 0 || nome.EndsWith("\\")) continue;   // c'era solo il percorso di una cartella
            if (!nomi.Contains(nome, StringComparer.OrdinalIgnoreCase)) nomi.Add(nome);
            // The list stops at ten distinct names, ignoring case, so the report line stays short.
            if (nomi.Count >= 10) break;
        }
        return nomi;
    }

    /// <summary>
    /// Lo stato dell'archivio (DISM /CheckHealth e /ScanHealth), la sua riparazione da Windows Update o,
    /// se lì manca la sorgente, dall'installazione della stessa versione, poi SFC e infine il controllo
    /// di una riparazione in sospeso.
    /// </summary>
    public EsitoRiparazioneIntegrita ProceduraCompleta(Action<string>? avanzamento = null)
    {
        var e = new EsitoRiparazioneIntegrita();
        void Riga(string t) => e.Righe.Add(t);

        avanzamento?.Invoke(Loc.T("Passo 1 di 4: lettura dello stato dei componenti (DISM /CheckHealth)…", "Step 1 of 4: reading what Windows records about its components (DISM /CheckHealth)…"));
        var (stato, maStato) = StatoDellArchivio(avanzamento);
        Riga(Loc.T("1. Archivio dei componenti: {0}", "1. Component store: {0}", stato switch
        {
            StatoIntegrita.NessunDannoAnnotato => Loc.T("nessun danno (DISM /ScanHealth)", "no damage (DISM /ScanHealth)"),
            StatoIntegrita.DannoRiparabile     => Loc.T("danno riparabile (DISM /ScanHealth)", "repairable damage (DISM /ScanHealth)"),
            StatoIntegrita.DannoNonRiparabile  => Loc.T("danno che DISM da solo non ripara", "damage DISM alone doesn't repair"),
            _                                  => Loc.T("non letto ({0})", "not read ({0})", maStato),
        }));

        var dismServe = ServeRestoreHealth(stato);
        bool dismFuoriTempo = false;
        if (dismServe)
        {
            avanzamento?.Invoke(Loc.T("Passo 2 di 4: riparazione dell'archivio dei componenti (DISM /RestoreHealth)…", "Step 2 of 4: repairing the component store (DISM /RestoreHealth)…"));
            var dism = EseguiDism(avanzamento);
            // This must be read before checking success. A DISM that was left running must not be
            // followed by an image repair or by SFC.
            dismFuoriTempo = dism.AncoraAlLavoro;
            if (dism.Riuscita) { dismServe = false; Riga(Loc.T("2. Archivio riparato da Windows Update.", "2. Store repaired from Windows Update.")); }
            else
            {
                // 0x800f081f = i componenti mancanti non si possono scaricare: a Windows Update manca
                // la sorgente. Con l'installazione della STESSA versione in mano, DISM li riprende da lì.
                var senzaSorgente = dism.Testo.Contains("0x800f081f", StringComparison.Ordinal);
                Riga(Loc.T("2. Riparazione da Windows Update non riuscita: {0}", "2. Repair from Windows Update didn't succeed: {0}", dism.Testo));
                if (dism.EsitoNonLeggibile) e.EsitoNonLeggibile = true;

                // The installation-image route is tried only for the missing-source error, and
                // only when no DISM is still running.
                if (senzaSorgente && !dismFuoriTempo)
                {
                    var sorgente = TrovaSorgente(avanzamento);
                    if (sorgente is null)
                    {
                        // BuildLocale is called again here without a try, unlike in TrovaSorgente,
                        // so a failure here would throw.
                        Riga(Loc.T("2b. Nessun supporto di installazione della stessa versione ({0}) trovato in Download, sul Desktop, sulle chiavette o in una ISO montata. Serve l'ISO di Windows della stessa identica versione (Microsoft, gratuita): aprila con un doppio clic e avvia di nuovo questa riparazione.", "2b. No installation media of the same version ({0}) found in Downloads, on the Desktop, on USB drives or in a mounted ISO. The Windows ISO of the exact same version (Microsoft, free) is needed: open it with a double click and run this repair again.", BuildLocale()));
                    }
                    else
                    {
                        var dism2 = EseguiDismConSorgente(sorgente, avanzamento);
                        if (dism2.Riuscita) { dismServe = false; Riga(Loc.T("2b. Archivio riparato dal supporto {0} (indice {1}, {2}).", "2b. Store repaired from the media {0} (index {1}, {2}).", Path.GetFileName(sorgente.File), sorgente.Indice, sorgente.Nome)); }
                        else
                        {
                            Riga(Loc.T("2b. Riparazione dal supporto {0} non riuscita: {1}", "2b. Repair from the media {0} didn't succeed: {1}", Path.GetFileName(sorgente.File), dism2.Testo));
                            if (dism2.EsitoNonLeggibile) e.EsitoNonLeggibile = true;
                            dismFuoriTempo = dism2.AncoraAlLavoro;
                        }
                    }
                }
            }
        }
        else Riga(Loc.T("2. Niente da riparare nell'archivio.", "2. Nothing to repair in the store."));

        avanzamento?.Invoke(Loc.T("Passo 3 di 4: controllo dei file di Windows (SFC /scannow)…", "Step 3 of 4: checking the Windows files (SFC /scannow)…"));
        // SFC lavora con le stesse regole di prima: davanti ai componenti danneggiati si ferma a metà.
        // Su un DISM ancora in corso si lascia stare: due processi sullo stesso archivio danno falsi esiti.
        var sfc = dismFuoriTempo ? EsitoRiparazioneIntegrita.SfcRimandato() : EseguiSfc(avanzamento);
        var nomi = NomiFileRiparati(sfc.Righe);
        Riga(nomi.Count > 0 ? Loc.T("3. {0} I file riparati sono: {1}.", "3. {0} Files repaired: {1}.", sfc.Testo, string.Join(", ", nomi))
                            : Loc.T("3. {0}", "3. {0}", sfc.Testo));
        if (sfc.EsitoNonLeggibile) e.EsitoNonLeggibile = true;

        // pending.xml è il punto esatto che DISM lascia per finire al riavvio. Qui non si riavvia:
        // BraleTra non fa partire riavvii da sé, neanche sapendo che quello è quello giusto.
        bool riavvio;
        // If the check fails, it is reported as "no restart needed".
        try { riavvio = RiparazioneInSospeso(); } catch { riavvio = false; }
        e.ServeRiavvio = riavvio;
        Riga(riavvio ? Loc.T("4. C'è una riparazione in sospeso (pending.xml): la completa il riavvio del computer. BraleTra non la tocca e non riavvia da solo."
                           , "4. There is a pending repair (pending.xml): a restart of the computer completes it. BraleTra doesn't touch it and doesn't restart on its own.")
                     : Loc.T("4. Nessuna riparazione in sospeso."
                           , "4. No pending repair."));

        // Success needs the store to be repaired or not needed, SFC to succeed, and no unreadable
        // step anywhere. A pending restart does not count against it.
        e.Riuscita = !dismServe && sfc.Riuscita && !e.EsitoNonLeggibile;
        e.Testo = e.Riuscita ? Loc.T("Procedura completa finita: archivio dei componenti nella norma e file di Windows controllati."
                                    , "Full procedure finished: component store normal and Windows files checked.")
                             : Loc.T("Procedura completa finita, ma non tutto è OK: il dettaglio è nei passi qui sotto."
                                           , "Full procedure finished, but not everything is OK: the detail is in the steps below.");
        return e;
    }






    /// <summary>
    /// Dove un'installazione di Windows si trova di solito: Download, Desktop, e la radice e la cartella
    /// "sources" di ogni unità fissa, rimovibile od ottica.
    /// </summary>
    private static List<string> CandidatiSorgenteVeri()
    {
        var cartelle = new List<string>();
        var sorgenti = new List<string>();
        try
        {
            var casa = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            cartelle.Add(Path.Combine(casa, "Downloads"));
            cartelle.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        }
        catch { }
        // Le unità vere e quelle montate come tali: l'ISO di Windows sta tra loro come unità ottica montata.
        try
        {
            foreach (var d in System.IO.DriveInfo.GetDrives())
            {
                if (!d.IsReady) continue;
                // Only fixed, removable and optical drives are searched. A mounted ISO shows up as
                // an optical drive.
                if (d.DriveType != System.IO.DriveType.Fixed && d.DriveType != System.IO.DriveType.Removable
                    && d.DriveType != System.IO.DriveType.CDRom) continue;
                cartelle.Add(d.RootDirectory.FullName);
                cartelle.Add(Path.Combine(d.RootDirectory.FullName, "sources"));
            }
        }
        catch { }

        foreach (var cartella in cartelle)
        {
            try
            {
                if (!Directory.Exists(cartella)) continue;
                // Solo i file di installazione veri: "install.wim" e "install.esd", come li hanno tutti gli ISO Microsoft.
                foreach (var nome in new[] { "install.wim", "install.esd" })
                {
                    var file = Path.Combine(cartella, nome);
                    // Duplicates are compared ignoring case, so the same file reached by two
                    // routes is listed once.
                    if (File.Exists(file) && !sorgenti.Contains(file, StringComparer.OrdinalIgnoreCase))
                        sorgenti.Add(file);
                }
            }
            catch { }
        }
        return sorgenti;
    }

    /// <summary>Quanto pesa oggi CBS.log: i passi SFC scrivono dopo, quello che viene prima è lavoro d'altri e non si conta.</summary>
    private static long LunghezzaCbsVera()
    {
        // A missing log gives 0, so the whole log written later will be read. A failed read gives
        // -1, and then nothing is read.
        try { return File.Exists(CbsLog) ? new System.IO.FileInfo(CbsLog).Length : 0L; }
        catch { return -1L; }
    }
    private static string LeggiCbsVeroDa(long da)
    {
        try
        {
            // Sharing with ReadWrite|Delete lets the file be opened while Windows keeps CBS.log
            // open for writing.
            using var fs = new FileStream(CbsLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // If the log got shorter, for example after rotation, the offset is past the end. The
            // result is empty and nothing is read.
            if (da >= fs.Length) return "";
            if (da > 0) fs.Seek(da, SeekOrigin.Begin);
            using var rd = new StreamReader(fs, System.Text.Encoding.UTF8);
            return rd.ReadToEnd();
        }
        catch { return ""; }
    }

    // Punti di aggancio per i test: di default i comandi passano da ProcessRunner e i file
    // sono quelli veri di Windows.
    public Func<string, string[], int, ProcessResult> Esegui { get; set; } =
        (exe, args, ms) => ProcessRunner.Run(exe, args, ms, false, null, ECuraLunga(args));
    public Func<long>              LunghezzaCbs   { get; set; } = () => LunghezzaCbsVera();
    public Func<long, string>      LeggiCbsDa     { get; set; } = da => LeggiCbsVeroDa(da);
    /// <summary>
    /// This is the build number of the running OS, compared against the image build.
    /// </summary>
    public Func<int>               BuildLocale    { get; set; } = () => Environment.OSVersion.Version.Build;
    public Func<List<string>>      CandidatiSorgente { get; set; } = CandidatiSorgenteVeri;
    public Func<bool>              RiparazioneInSospeso { get; set; } = () =>
    {
        try { return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "WinSxS", "pending.xml")); }
        catch { return false; }
    };
}
