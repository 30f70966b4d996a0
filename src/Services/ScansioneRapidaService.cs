/*
 * Runs the Dashboard's quick check and turns its findings into a list of rows to fix. Analizza
 * runs four reads in a fixed order: the system measurement, reclaimable space, startup programs
 * and unapplied tweaks. Each read sits in its own try/catch, so a failure only logs a warning and
 * the remaining reads still run. Progress phrases go to the optional callback through Dici. Voci
 * then turns the raw measurement and the filled result into rows, ordered from "attenzione" to
 * "verifica" to "ok".
 */
using System.Linq;
using BraleTra.Helpers;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services;

/// <summary>
/// Il controllo rapido della Dashboard: misura il computer (lo stesso controllo di Stato del
/// computer), quanto spazio si libera, cosa parte all'avvio e quali regolazioni mancano, e ne fa
/// l'elenco delle cose da sistemare, ognuna col suo tasto.
/// </summary>
public sealed class ScansioneRapidaService
{
    /// <summary>Sopra questo spazio da liberare la pulizia diventa una riga da fare.</summary>
    public const long ByteDaProporre = 1L << 30;
    /// <summary>Sopra questa quota il disco più pieno è da guardare, sopra la seconda da sistemare.</summary>
    public const double DiscoDaGuardare = 85, DiscoDaSistemare = 95;
    /// <summary>Da quanti programmi da alleggerire l'avvio diventa una riga.</summary>
    public const int AvvioDaAlleggerire = 5;

    /// <summary>
    /// The six services are set once by the constructor and only read inside Analizza.
    /// </summary>
    private readonly ControlloSistemaService _controllo;
    private readonly CleanupService _pulizia;
    private readonly AppCleanupService _programmi;
    private readonly BrowserCleanupService _browser;
    private readonly StartupService _avvio;
    private readonly OptimizationService _ottimizzazioni;

    public ScansioneRapidaService(ControlloSistemaService controllo, CleanupService pulizia, AppCleanupService programmi,
        BrowserCleanupService browser, StartupService avvio, OptimizationService ottimizzazioni)
    {
        _controllo = controllo;
        _pulizia = pulizia;
        _programmi = programmi;
        _browser = browser;
        _avvio = avvio;
        _ottimizzazioni = ottimizzazioni;
    }

    /// <summary>Il controllo intero; <paramref name="passo"/> riceve la frase di quello che sta guardando.</summary>
    public EsitoScansioneRapida Analizza(Action<string>? passo = null)
    {
        // Punteggio is set to -1 here and nothing else in this class changes it.
        var esito = new EsitoScansioneRapida { Punteggio = -1 };

        Dici(passo, Loc.T("Controllo dei dischi, della protezione e di Windows…", "Checking drives, protection and Windows…"));
        // m stays null when Misura throws; Voci then skips the disk and antivirus rows and adds
        // the "misura" row instead.
        MisureControllo? m = null;
        try { m = _controllo.Misura(passo); }
        catch (Exception ex) { Log.Warn("scansione", "misura non riuscita: " + ex.Message); }

        Dici(passo, Loc.T("Misura dello spazio da liberare…", "Measuring the space to free…"));
        try
        {
            // Both numbers come from one snapshot: the byte total is taken as is, while the file
            // count sums only entries that are in the default choices and not in use.
            var foto = InventarioPulizia.Fotografia(_pulizia, _programmi, _browser);
            esito.SpazioRecuperabile = foto.BytePredefiniti;
            esito.FileRecuperabili = foto.Voci.Where(v => v.NelleSceltePredefinite && !v.InUso).Sum(v => v.File);
        }
        catch (Exception ex) { Log.Warn("scansione", "spazio non misurato: " + ex.Message); }

        Dici(passo, Loc.T("Lettura dei programmi all'avvio…", "Reading the startup programs…"));
        // This count is kept local and passed to Voci rather than stored on the result. It stays 0
        // on failure, which keeps the startup row off. If only the second call throws,
        // ProgrammiAllAvvio is still set.
        int daAlleggerire = 0;
        try
        {
            esito.ProgrammiAllAvvio = _avvio.QuantiPartonoConWindows();
            daAlleggerire = _avvio.QuantiDaAlleggerire();
        }
        catch (Exception ex) { Log.Warn("scansione", "avvio non letto: " + ex.Message); }

        Dici(passo, Loc.T("Controllo delle regolazioni di Windows…", "Checking Windows tweaks…"));
        try
        {
            // Counts tweaks that are not applied, leaving out any whose Id TenutaSpentaPerScelta
            // reports as true.
            esito.OttimizzazioniNonApplicate = _ottimizzazioni.GetOptimizations()
                .Count(o => !o.IsApplied && !OptimizationService.TenutaSpentaPerScelta(o.Id));
        }
        catch (Exception ex) { Log.Warn("scansione", "regolazioni non lette: " + ex.Message); }

        // These fields are copied only when the measurement succeeded. Null service lists become
        // empty lists so the loop over stopped services in Voci can iterate.
        if (m != null)
        {
            esito.Integrita = m.Integrita;
            esito.AntivirusAttivo = m.AntivirusAttivo;
            esito.RipristinoAttivo = m.RipristinoAttivo;
            esito.ServiziFermiChiavi = m.ServiziFermiChiavi ?? new List<string>();
            esito.ServiziDisattivatiChiavi = m.ServiziDisattivatiChiavi ?? new List<string>();
        }
        // Voci also takes m itself, because the fullest drive's name and percentage are read from
        // m and not from the result.
        esito.Voci = Voci(m, esito, daAlleggerire);
        Dici(passo, Loc.T("Controllo finito.", "Check finished."));
        return esito;
    }

    /// <summary>
    /// Exceptions thrown by the callback are swallowed, so a failing progress display cannot abort
    /// the scan.
    /// </summary>
    private static void Dici(Action<string>? passo, string frase)
    {
        try { passo?.Invoke(frase); } catch { }
    }

    /// <summary>
    /// The view type is found by name at runtime. Type.GetType returns null when no such type is
    /// found, so a renamed view leaves Destinazione null.
    /// </summary>
    private static Type? Pagina(string nome) => Type.GetType("BraleTra.Views." + nome);

    /// <summary>Le righe da mostrare: prima quelle da sistemare, poi quelle da guardare; un computer a posto ne ha una sola.</summary>
    internal static List<VoceDiagnosi> Voci(MisureControllo? m, EsitoScansioneRapida esito, int daAlleggerire)
    {
        var voci = new List<VoceDiagnosi>();
        // The row needs m present and a percentage value. For example, 90% gives a "verifica" row,
        // 96% gives "attenzione", and 80% gives no row.
        if (m?.DiscoPiuPienoUsatoPercento is double pieno && pieno >= DiscoDaGuardare)
            voci.Add(new VoceDiagnosi
            {
                Chiave = "disco",
                Titolo = Loc.T("Disco {0} pieno al {1:0}%", "Drive {0} is {1:0}% full", m.DiscoPiuPienoNome, pieno),
                Dettaglio = Loc.T("Con il disco quasi pieno Windows rallenta e gli aggiornamenti non si installano.", "With the drive almost full Windows slows down and updates don't install."),
                Gravita = pieno >= DiscoDaSistemare ? "attenzione" : "verifica",
                Azione = Loc.T("Libera spazio", "Free up space"),
                Correzione = CorrezioneVoce.PuliziaSicura,
                Destinazione = Pagina("SpazioPage"),
            });
        // The threshold is 1 << 30 = 1,073,741,824 bytes, so 900 MB of reclaimable files adds no
        // row.
        if (esito.SpazioRecuperabile >= ByteDaProporre)
            voci.Add(new VoceDiagnosi
            {
                Chiave = "file",
                Titolo = Loc.T("{0} di file temporanei e cache", "{0} of temporary files and caches", esito.SpazioRecuperabileText),
                Dettaglio = Loc.T("Si tolgono senza rischi: Windows e i programmi li rifanno quando servono.", "They can be removed safely: Windows and the programs rebuild them when needed."),
                Gravita = "verifica",
                Azione = Loc.T("Pulisci", "Clean"),
                Correzione = CorrezioneVoce.PuliziaSicura,
                Destinazione = Pagina("PuliziaPage"),
            });
        // The comparison with false means a null m or an unknown antivirus state adds nothing;
        // only a confirmed inactive antivirus does.
        if (m?.AntivirusAttivo == false)
            voci.Add(new VoceDiagnosi
            {
                Chiave = "antivirus",
                Titolo = Loc.T("Nessun antivirus attivo", "No active antivirus"),
                Dettaglio = Loc.T("Senza protezione in tempo reale un file scaricato può infettare il computer.", "Without real-time protection a downloaded file can infect the computer."),
                Gravita = "attenzione",
                Azione = Loc.T("Apri", "Open"),
                Destinazione = Pagina("DiagnosticPage"),
            });
        // Both damage states add a row, but only DannoRiparabile gets the Risoluzione correction
        // with key "integrita.ripara". The unrepairable case gets Nessuna and an empty key,
        // leaving just the page link.
        if (esito.Integrita is StatoIntegrita.DannoRiparabile or StatoIntegrita.DannoNonRiparabile)
            voci.Add(new VoceDiagnosi
            {
                Chiave = "integrita",
                Titolo = Loc.T("Windows annota un danno ai suoi file", "Windows has recorded damage to its files"),
                Dettaglio = Loc.T("La riparazione (DISM, poi SFC) non tocca i file personali.", "The repair (DISM, then SFC) doesn't touch personal files."),
                Gravita = "attenzione",
                Azione = Loc.T("Ripara", "Repair"),
                Correzione = esito.Integrita == StatoIntegrita.DannoRiparabile ? CorrezioneVoce.Risoluzione : CorrezioneVoce.Nessuna,
                Risoluzione = esito.Integrita == StatoIntegrita.DannoRiparabile ? "integrita.ripara" : "",
                Destinazione = Pagina("AdvancedToolsPage"),
            });
        // Each stopped service adds its own row, and all of them share the Chiave "servizio". The
        // disabled-services list is not turned into rows here.
        foreach (var chiave in esito.ServiziFermiChiavi)
            voci.Add(new VoceDiagnosi
            {
                Chiave = "servizio",
                Titolo = Loc.T("Servizio di Windows fermo: {0}", "Windows service stopped: {0}", chiave),
                Gravita = "attenzione",
                Azione = Loc.T("Apri", "Open"),
                Destinazione = Pagina("DiagnosticPage"),
            });
        // Only an explicit false adds this row.
        if (esito.RipristinoAttivo == false)
            voci.Add(new VoceDiagnosi
            {
                Chiave = "ripristino",
                Titolo = Loc.T("Protezione sistema spenta", "System Protection is off"),
                Dettaglio = Loc.T("Senza, non ci sono punti di ripristino a cui tornare se qualcosa va storto.", "Without it there are no restore points to go back to if something goes wrong."),
                Gravita = "verifica",
                Azione = Loc.T("Apri", "Open"),
                Destinazione = Pagina("RestorePointPage"),
            });
        // The threshold is inclusive: 4 programs to trim give no row, 5 give one.
        if (daAlleggerire >= AvvioDaAlleggerire)
            voci.Add(new VoceDiagnosi
            {
                Chiave = "avvio",
                Titolo = Loc.T("{0} programmi all'avvio si potrebbero togliere", "{0} startup programs could be removed", daAlleggerire),
                Dettaglio = Loc.T("Meno programmi all'accensione, prima il computer è pronto.", "Fewer programs at startup, the sooner the computer is ready."),
                Gravita = "verifica",
                Azione = Loc.T("Apri", "Open"),
                Destinazione = Pagina("StartupPage"),
            });
        // Loc.N picks the form by count: 1 gives "1 Windows tweak to apply", 3 gives "3 Windows
        // tweaks to apply".
        if (esito.OttimizzazioniNonApplicate > 0)
            voci.Add(new VoceDiagnosi
            {
                Chiave = "ottimizzazioni",
                Titolo = Loc.N(esito.OttimizzazioniNonApplicate, "1 regolazione di Windows da applicare", "{0} regolazioni di Windows da applicare",
                               "1 Windows tweak to apply", "{0} Windows tweaks to apply"),
                Dettaglio = Loc.T("Modifiche reversibili: si annullano quando vuoi.", "Reversible changes: they can be undone whenever you want."),
                Gravita = "verifica",
                Azione = Loc.T("Applica", "Apply"),
                Correzione = CorrezioneVoce.Ottimizzazioni,
                Destinazione = Pagina("SpeedUpPage"),
            });
        // A failed measurement gets its own row, so the computer is never declared fine on data
        // that was not read. This row also keeps the "nothing to fix" row from appearing.
        if (m == null)
            voci.Add(new VoceDiagnosi
            {
                Chiave = "misura",
                Titolo = Loc.T("Dischi, protezione e Windows non si sono potuti controllare", "Drives, protection and Windows couldn't be checked"),
                Dettaglio = Loc.T("La misura non è riuscita: quello che non si è misurato non si può dire a posto.", "The measurement failed: what wasn't measured can't be called fine."),
                Gravita = "verifica",
                Azione = Loc.T("Apri", "Open"),
                Destinazione = Pagina("DiagnosticPage"),
            });
        // The fallback row has no Chiave, action or destination and is already marked Fatto.
        if (voci.Count == 0)
            voci.Add(new VoceDiagnosi
            {
                Titolo = Loc.T("Niente da sistemare", "Nothing to fix"),
                Dettaglio = Loc.T("Su quanto misurato, il computer è a posto.", "Based on what was measured, the computer is fine."),
                Gravita = "ok",
                Stato = StatoVoce.Fatto,
            });
        // OrderBy is stable, so rows keep their insertion order within each severity. For example,
        // a 90% disk row added first still follows a later "attenzione" antivirus row.
        return voci.OrderBy(v => v.Gravita == "attenzione" ? 0 : v.Gravita == "verifica" ? 1 : 2).ToList();
    }
}
