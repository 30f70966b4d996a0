using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Helpers;
using BraleTra.Models;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;
using BraleTra.ViewModels;

namespace BraleTra.Views;

public partial class EsitoScansioneWindow : Window
{
    /// <summary>
    /// From the status list only the count decides; from the scan the scan's own "all fine" flag
    /// also counts, even if some rows are left.
    /// </summary>
    internal static bool NessunProblema(bool scansioneTuttoAPosto, bool dalQuadro, int problemi) =>
        dalQuadro ? problemi == 0 : scansioneTuttoAPosto || problemi == 0;

    // ---- Dati che la schermata espone alla vista ----

    public int Punteggio { get; }
    /// <summary>Il punteggio si vede solo se c’è davvero.</summary>
    public bool CeUnPunteggio { get; }
    public string Giudizio { get; }
    /// <summary>Pastiglia e livello del Conto di questo PC, così la schermata dice anche il LIVELLO, non solo il numero.</summary>
    public string PastigliaConto { get; }
    public string LivelloConto { get; }
    public string Sottotitolo { get; }
    public string RigaSpazio { get; }
    public string RigaAvvio { get; }
    public string TitoloElenco { get; }
    public string NotaConto { get; }

    /// <summary>
    /// Cosa dice ogni riga, col suo tasto. Quando c'e' il giudizio del Conto le righe vengono da Stato del
    /// computer, nello stesso ordine; altrimenti sono quelle della scansione.
    /// </summary>
    public List<VoceDiagnosi> Voci { get; }
    public bool CiSonoRighe => Voci != null && Voci.Count > 0;

    /// <summary>Il testo del pulsante Inizia, preso dalla pagina principale; vuoto se non c'è.</summary>
    public string TestoInizia { get; }
    public bool MostraInizia => TestoInizia.Length > 0;

    public EsitoScansioneWindow(EsitoScansioneRapida esito, TimeSpan? durata = null)
    {
        // Si appoggia sul rettangolo di lavoro del monitor della finestra.
        Loaded += (_, _) => AppoggiaADestra();
        (Punteggio, CeUnPunteggio, Giudizio) = SaluteCorrente.CeUnPunteggio
            ? (SaluteCorrente.Punteggio, true, SaluteCorrente.Giudizio)
            : (esito.Punteggio, esito.Punteggio >= 0, esito.Giudizio);
        (PastigliaConto, LivelloConto, int nelConto) = SaluteCorrente.PastigliaDelConto();
        // Durations under one second are left out of the subtitle.
        Sottotitolo = Loc.T("Oggi alle {0}", "Today at {0}", DateTime.Now.ToString("t", System.Globalization.CultureInfo.CurrentUICulture))
            + (durata.HasValue && durata.Value.TotalSeconds >= 1 ? " · " + Loc.T("durato {0}", "took {0}", Durata(durata.Value)) : "");
        // Gli spazi fissi tra gruppi di cifre si scrivono a mano come \u00A0, mai come carattere letterale.
        RigaSpazio = Loc.N(esito.FileRecuperabili,
            "Si possono liberare {1} (1\u00A0file)",
            "Si possono liberare {1} ({0}\u00A0file)",
            "{1} can be freed (1\u00A0file)",
            "{1} can be freed ({0}\u00A0files)",
            (esito.SpazioRecuperabileText ?? "").Replace(' ', '\u00A0'));
        RigaAvvio = esito.ProgrammiAllAvvio == 1
            ? Loc.T("Parte con Windows 1\u00A0programma", "1\u00A0program starts with Windows")
            : Loc.T("Partono con Windows {0}\u00A0programmi", "{0}\u00A0programs start with Windows", esito.ProgrammiAllAvvio);

        // Quando il giudizio del Conto c'è, l'elenco di questa schermata viene dalla stessa fonte di Stato
        // del computer: così non si vedono due righe che dicono la stessa cosa. Senza giudizio (il Conto
        // non è arrivato) l'elenco resta quello della scansione, invariato: sempre meglio di una
        // schermata vuota.
        var cose = SaluteCorrente.Cose;
        // The status list is used only when the score comes from the current health state, the
        // account count is known (not negative) and the list exists.
        bool elencoDelleCose = SaluteCorrente.CeUnPunteggio && nelConto >= 0 && cose != null;
        Voci = elencoDelleCose
            ? RigheDalloStatoDelPc(cose, esito.Voci)
            : esito.Voci;
        // Le proposte facoltative vanno in fondo alla lista, cosi' le righe con qualcosa da fare stanno
        // tutte prima.
        if (!elencoDelleCose) SegnaLeProposteFacoltative(Voci);

        // Il conto di quello che resta da mettere a posto, e il titolo dell'elenco.
        int daControllare = elencoDelleCose
            ? cose!.Count
            : (esito.Voci == null ? 0 : esito.Voci.Count(v => v.Gravita != "ok"));
        bool scuro = elencoDelleCose
            ? cose!.Any(c => c.DaSistemare)
            : (esito.Voci != null && esito.Voci.Any(v => v.Gravita == "attenzione"));
        TitoloElenco = NessunProblema(esito.TuttoAPosto, elencoDelleCose, daControllare)
            ? Loc.T("Niente da controllare: il computer è OK, su quanto misurato.", "Nothing needs checking: the computer is OK, based on what was measured.")
            : scuro
                ? daControllare == 1 ? Loc.T("C’è 1 problema da sistemare", "1 problem needs fixing") : Loc.T("Ci sono {0} problemi da sistemare", "{0} problems need fixing", daControllare)
                : elencoDelleCose ? Loc.T("Nello Stato del computer: {0}", "In Computer status: {0}", ParoleDegliStati.CoseDaControllare(daControllare))
                : daControllare == 1 ? Loc.T("Da qui si può migliorare 1 cosa", "1 thing can be improved from here")
                : Loc.T("Da qui si possono migliorare {0} cose", "{0} things can be improved from here", daControllare);
        // La nota sotto l'elenco rimanda al percorso guidato quando lo Stato del computer ha ancora qualcosa
        // da far guardare; senza le righe dello Stato dice anche quante sono.
        NotaConto = elencoDelleCose
            ? (nelConto > 0 ? Loc.T("Il percorso guidato le propone una alla volta.", "The guided path goes through them one at a time.") : "")
            : (nelConto > 0 ? Loc.T("Nello Stato del computer: {0}. Il percorso guidato le propone una alla volta.", "In Computer status: {0}. The guided path goes through them one at a time.", ParoleDegliStati.CoseDaControllare(nelConto)) : "");
        DashboardViewModel? casa = null;
        // Resolving the dashboard may throw; without it the Start button text stays empty and the
        // button is hidden.
        try { casa = App.Services?.GetService(typeof(DashboardViewModel)) as DashboardViewModel; }
        catch { }
        TestoInizia = casa?.PulsanteInizia ?? "";

        // The properties above are all set before the XAML loads and the data context is set,
        // since they are read-only and raise no change events.
        InitializeComponent();
        DataContext = this;
        // Senza il tasto Inizia è Chiudi a diventare il pulsante principale.
        if (!MostraInizia) BottoneChiudi.Style = (Style)FindResource("Tf.Pulsante.Principale");
    }

    /// <summary>
    /// Le righe dell'elenco quando c'è il giudizio del Conto: una per <b>cosa da guardare</b>, nello stesso
    /// ordine di Stato del computer. Il tasto porta alla pagina della cosa; per la protezione apre Sicurezza
    /// di Windows dal catalogo delle risoluzioni. Se la scansione ha trovato un'ottimizzazione ancora da
    /// fare, la mette in coda come facoltativa.
    /// </summary>
    /// <param name="cose">Il "Cosa devi fare" dello Stato vero e proprio: le fonti <c>"protezione"</c> e <c>"guai"</c>.</param>
    internal static List<VoceDiagnosi> RigheDalloStatoDelPc(IReadOnlyList<CosaDaGuardare> cose, IEnumerable<VoceDiagnosi>? scansione)
    {
        var righe = new List<VoceDiagnosi>();
        foreach (var c in cose ?? Array.Empty<CosaDaGuardare>())
        {
            bool sicurezza = c.Fonte == "protezione";
            // La destinazione deve essere la pagina che PULISCE quello specifico guasto, non quella del
            // contenitore.
            var o = ContoDelleCose.PaginaDellaCosa(c) ?? Type.GetType("BraleTra.Views." + c.Voce);
            // Per i guai il titolo aggiunge la descrizione breve, se dice qualcosa in più della frase.
            string titolo = c.Fonte == "guai" && !string.IsNullOrWhiteSpace(c.Breve) && c.Breve != c.Frase ? c.Frase + ": " + c.Breve : c.Frase;
            righe.Add(new VoceDiagnosi
            {
                Titolo = titolo,
                Gravita = c.DaSistemare ? "attenzione" : "verifica",
                Azione = sicurezza ? Loc.T("Apri Sicurezza di Windows", "Open Windows Security") : o != null ? Loc.T("Apri", "Open") : "",
                Destinazione = sicurezza ? null : o,
                Correzione = sicurezza ? CorrezioneVoce.Risoluzione : CorrezioneVoce.Nessuna,
                // Sicurezza ha già il suo catalogo (sicurezza.apri, chiave "antivirus").
                Risoluzione = sicurezza ? "sicurezza.apri" : "",
                Chiave = sicurezza ? "antivirus" : ""
            });
        }

        // L'ottimizzazione ancora da fare trovata dalla scansione veloce va in coda, come proposta facoltativa.
        var ott = scansione?.FirstOrDefault(v => v.Correzione == CorrezioneVoce.Ottimizzazioni && v.DaFare);
        if (ott != null)
        {
            // The scan row object is modified and moved into this list, so the same instance is
            // shared with the scan result.
            ott.Titolo = Loc.T("In più, facoltativo: {0}", "Also, optional: {0}", ott.Titolo);
            ott.Gravita = "ok";
            righe.Add(ott);
            SegnaLeProposteFacoltative(righe);
        }
        return righe;
    }

    /// <summary>
    /// Segna come facoltative le righe già a posto che hanno ancora un tasto e le fa passare per ultime:
    /// una proposta facoltativa non deve stare in mezzo alle cose da sistemare.
    /// </summary>
    internal static void SegnaLeProposteFacoltative(List<VoceDiagnosi>? righe)
    {
        if (righe == null) return;
        // Optional rows are recognised by their title prefix, which is localised; the prefix check
        // also stops a row from being prefixed twice.
        var inizio = Loc.T("In più, facoltativo", "Also, optional");
        foreach (var r in righe)
            if (string.Equals(r.Gravita, "ok", StringComparison.Ordinal) && r.HaUnTasto
                && !(r.Titolo ?? "").StartsWith(inizio, StringComparison.Ordinal))
                r.Titolo = Loc.T("In più, facoltativo: {0}", "Also, optional: {0}", r.Titolo);
        // OrderBy is a stable sort, so rows keep their relative order; optional ones just move to
        // the end.
        var ordinate = righe.OrderBy(r => (r.Titolo ?? "").StartsWith(inizio, StringComparison.Ordinal) ? 1 : 0).ToList();
        righe.Clear();
        righe.AddRange(ordinate);
    }

    internal static string Durata(TimeSpan t)
    {
        // Seconds are rounded, then split: 125 s gives "2 min 5 s"; under 60 only seconds are
        // shown.
        int s = (int)Math.Round(t.TotalSeconds);
        return s < 60 ? (s == 1 ? Loc.T("1 secondo", "1 second") : Loc.T("{0} secondi", "{0} seconds", s)) : Loc.T("{0} min {1} s", "{0} min {1} s", s / 60, s % 60);
    }

    /// <summary>Chiude questa schermata e avvia il percorso guidato; se non si può, va alla pagina principale.</summary>
    private void Inizia_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The window closes before the guided path starts, so the path doesn't open under this
            // screen.
            if (App.Services?.GetService(typeof(DashboardViewModel)) is DashboardViewModel vm)
            {
                Close();
                vm.AvviaIlPercorso();
                return;
            }
        }
        catch (Exception ex) { Log.Warn("scansione", "percorso dall'esito non partito: " + ex.Message); }
        // Reached when the dashboard can't be found or starting the path throws.
        Naviga(typeof(DashboardPage));
    }

    /// <summary>Cosa occupa lo spazio si vede nella pagina della pulizia, non in questo elenco.</summary>
    private void ApriSpazio_Click(object sender, RoutedEventArgs e) => Naviga(typeof(PuliziaPage));

    /// <summary>I programmi che partono con Windows si gestiscono nella loro pagina.</summary>
    private void ApriAvvio_Click(object sender, RoutedEventArgs e) => Naviga(typeof(StartupPage));

    /// <summary>Il clic sinistro sulla testata sposta la finestra, che non ha un bordo di sistema.</summary>
    private void OnTrascina(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        // DragMove throws if the left button is no longer pressed; the exception is dropped.
        try { DragMove(); } catch { }
    }

    /// <summary>
    /// Il clic su una riga: con un tasto di correzione, quella riga prova a sistemarsi da sola e la schermata resta
    /// aperta a mostrare il risultato; per il resto si va alla pagina.
    /// </summary>
    // async void di proposito: e' l'entry point di un'azione partita da un clic, deve restare un async void.
    private async void Vai_Click(object sender, RoutedEventArgs e)
    {
        // Il segno d'attesa resta sul tasto per tutta la risoluzione.
        using var segno = SegnoDiLavoro.Inizia(sender);
        // The wait marker starts before this check, so it also covers clicks that end up doing
        // nothing.
        if (sender is not Button b || b.DataContext is not VoceDiagnosi voce || voce.Stato != StatoVoce.DaFare) return;
        switch (voce.Correzione)
        {
            case CorrezioneVoce.PuliziaSicura:
                await RisolviPulizia(voce);
                break;
            case CorrezioneVoce.Ottimizzazioni:
                await RisolviOttimizzazioni(voce);
                break;
            case CorrezioneVoce.Risoluzione:
                // La risoluzione della riga viene dal catalogo, che la applica e la verifica.
                await RisolviDalCatalogo(voce);
                break;
            default:
                // Senza correzione automatica il tasto porta alla pagina della voce.
                Naviga(voce.Destinazione);
                break;
        }
    }

    /// <summary>La risoluzione del catalogo di questa riga, col dettaglio che si aggiorna mentre lavora.</summary>
    private async Task RisolviDalCatalogo(VoceDiagnosi voce)
    {
        var catalogo = App.Services?.GetService<CatalogoRisoluzioni>();
        var cura = App.Services?.GetService<MotoreRisoluzioni>();
        Risoluzione? r = catalogo?.Trova(voce.Risoluzione);
        if (r == null || cura == null) { Naviga(voce.Destinazione); return; }
        // A "door" resolution only opens something: it gets the navigation hook and runs without
        // marking the row as busy.
        if (r.Modo == ModoRisoluzione.Porta) { cura.Naviga ??= Naviga; await cura.Applica(r); return; }

        voce.Stato = StatoVoce.InLavorazione;
        string dettaglioPrima = voce.Dettaglio;
        try
        {
            // Progress lines may arrive off the UI thread, so each one is posted to the dispatcher
            // before touching the row.
            var esito = await cura.Applica(r, riga => Dispatcher.BeginInvoke(() => { voce.Dettaglio = riga; voce.Cambiata(nameof(voce.Dettaglio)); }));
            // A refused resolution puts the row back to "to do" without touching detail or
            // outcome, so the button shows again.
            if (esito.Stato == StatoEsito.Annullata) { voce.Stato = StatoVoce.DaFare; return; }
            // The live progress lines are only temporary: the detail goes back to its earlier text
            // once the resolution ends.
            voce.Dettaglio = dettaglioPrima; voce.Cambiata(nameof(voce.Dettaglio));
            voce.Esito = esito.Testo;
            if (esito.Verificata) voce.Gravita = "ok";
            if (esito.Verificata && voce.ChiaveStatoErrore.Length > 0)
            {
                try
                {
                    (App.Services?.GetService<StatoErroriService>() ?? new StatoErroriService()).SegnaSistemato(voce.ChiaveStatoErrore, voce.UltimoEvento, esito.Testo);
                    voce.Esito = esito.Testo + " " + Loc.T("Sistemato: se si ripete viene segnalato di nuovo.", "Fixed: if it happens again it's reported again.");
                }
                catch (Exception ex) { Log.Warn("scansione", "sistemato non ricordato: " + ex.Message); }
            }
            // An "opened" outcome with no text leaves the row to do, since nothing was actually
            // done from here.
            voce.Stato = esito.Stato == StatoEsito.Aperta && esito.Testo.Length == 0 ? StatoVoce.DaFare : StatoVoce.Fatto;
        }
        catch (Exception ex)
        {
            Log.Warn("scansione", "cura dal catalogo non riuscita: " + ex.Message);
            voce.Esito = MessaggioDiErrore.PerLUtente("scansione", r.Titolo, ex);
            // On an exception the row is still closed as done, showing the user message instead of
            // the button.
            voce.Stato = StatoVoce.Fatto;
        }
    }

    /// <summary>Apre la pagina della voce nella finestra principale.</summary>
    private static void Naviga(Type? pagina)
    {
        // A row without a page does nothing on click.
        if (pagina == null) return;
        try { if (App.Services?.GetService(typeof(INavigationService)) is INavigationService nav) nav.Navigate(pagina); }
        catch (Exception ex) { Log.Warn("scansione", "navigazione dall'esito non riuscita: " + ex.Message); }
    }

    private async Task RisolviPulizia(VoceDiagnosi voce)
    {
        // Chiede conferma prima di cancellare; la pulizia vale poi per tutte le righe di spazio ancora da fare.
        if (!DangerGate.Confirm(
            Loc.T("Cancellare i file temporanei e le cache?", "Delete temporary files and caches?"),
            Loc.T("Vengono tolti solo i file temporanei e le cache, come nella pulizia normale. Il Cestino, la cronologia dei browser e i documenti non vengono toccati.", "Only temporary files and caches are removed, as in the normal cleanup. The Recycle Bin, browser history and documents aren't touched."),
            true, testoSi: Loc.T("Cancella i file", "Delete the files"), testoNo: Loc.T("Annulla", "Cancel")))
            return;

        // All space rows still to do are cleaned in one pass, so they are marked busy together and
        // all get the same outcome.
        var righeSpazio = Voci.FindAll(v => v.Correzione == CorrezioneVoce.PuliziaSicura && v.Stato == StatoVoce.DaFare);
        foreach (var vv in righeSpazio) vv.Stato = StatoVoce.InLavorazione;

        // Pulizia, poi la misura del disco di sistema: la riga del disco dice lo spazio libero vero dopo
        // la pulizia, non una stima.
        CleanupResult? esito = null;
        double liberiDopo = -1, totale = -1;
        try
        {
            var pulizia = App.Services?.GetRequiredService<CleanupService>();
            var monitor = App.Services?.GetService<HardwareMonitorService>();
            await Task.Run(() =>
            {
                esito = pulizia?.PuliziaSicura();
                var snap = monitor?.GetSnapshot();
                DiskInfo? disco = null;
                // The system drive name is reduced to its letter, e.g. "C:\" becomes "C", to match
                // disk names that start with it.
                string sistema = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\').TrimEnd(':');
                // The last matching disk with a positive size wins.
                if (snap?.Disks != null)
                    foreach (var d in snap.Disks)
                        if (d != null && d.TotalGb > 0 && (d.Name ?? "").TrimStart().StartsWith(sistema, StringComparison.OrdinalIgnoreCase))
                            disco = d;
                if (disco != null) { liberiDopo = disco.FreeGb; totale = disco.TotalGb; }
            });
        }
        catch (Exception ex) { Log.Warn("scansione", "pulizia dall'esito non riuscita: " + ex.Message); }
        string liberato = CleanupService.FormatBytes(esito?.BytesLiberatiDavvero ?? 0);
        foreach (var vv in righeSpazio)
        {
            // When a cleanup is already running, the rows go back to "to do" with that message
            // instead of a result.
            if (esito != null && esito.GiaInCorso)
            {
                vv.Esito = CleanupService.FraseGiaInCorso;
                vv.Stato = StatoVoce.DaFare;
                continue;
            }
            if (vv.Chiave == "disco" && liberiDopo >= 0)
            {
                // La stessa soglia dello Stato del computer: se lo spazio resta quasi finito la riga non
                // passa a verde.
                bool quasiPieno = totale > 0 && HealthScoreService.DiscoQuasiPienoDavvero(liberiDopo, totale);
                vv.Esito = Loc.T("Liberati {0}, restano {1} liberi su {2}", "Freed {0}. Now {1} free of {2}.", liberato, TestiVitali.Gb(liberiDopo), TestiVitali.Gb(totale));
                // The disk row turns green only when it is no longer nearly full by the same rule
                // as the health score.
                if (!quasiPieno) vv.Gravita = "ok";
            }
            else
            {
                string extra = esito == null ? "" : ProgrammiAperti.Frase(esito.ProgrammiAperti);
                vv.Esito = esito == null ? Loc.T("Non riuscito: si può riprovare da Libera spazio.", "Failed: try again from Free up space.") : Loc.T("Fatto: liberati {0}", "Done: freed {0}", liberato) + (extra.Length > 0 ? ". " + extra : "");
                if (esito != null) vv.Gravita = "ok";
            }
            vv.Stato = StatoVoce.Fatto;
        }
    }

    private async Task RisolviOttimizzazioni(VoceDiagnosi voce)
    {
        if (App.Services?.GetService<OptimizationService>() is not OptimizationService servizio) { Naviga(voce.Destinazione); return; }

        List<Optimization> daFare;
        // Optimizations already applied and those kept off by the user's choice are left out.
        try { daFare = servizio.GetOptimizations().FindAll(o => !o.IsApplied && !OptimizationService.TenutaSpentaPerScelta(o.Id)); }
        catch (Exception ex) { Log.Warn("scansione", "ottimizzazioni non lette: " + ex.Message); Naviga(voce.Destinazione); return; }

        if (daFare.Count == 0) { voce.Esito = Loc.T("Tutte OK", "All OK"); voce.Stato = StatoVoce.Fatto; voce.Gravita = "ok"; return; }

        if (!DangerGate.Confirm(
            daFare.Count == 1 ? Loc.T("Applicare 1 ottimizzazione?", "Apply 1 optimization?") : Loc.T("Applicare {0} ottimizzazioni?", "Apply {0} optimizations?", daFare.Count),
            Loc.T("Sono modifiche di sistema reversibili: si annullano in qualsiasi momento dalla pagina Regolazioni di Windows.", "These are reversible system changes: they can be undone at any time from the Windows tweaks page."),
            true, testoSi: Loc.T("Applica", "Apply"), testoNo: Loc.T("Annulla", "Cancel")))
            return;

        voce.Stato = StatoVoce.InLavorazione;
        int applicate = 0, fallite = 0;
        await Task.Run(() =>
        {
            foreach (var o in daFare)
            {
                // A failing toggle counts as failed instead of stopping the loop, so the others
                // still run.
                try { if (servizio.Toggle(o, out _)) applicate++; else fallite++; }
                catch (Exception) { fallite++; }
            }
        });

        // Only a clean run turns the row green; with failures it stays as it was, showing how many
        // got applied.
        if (fallite == 0) { voce.Esito = Loc.T("Sistemato", "Fixed"); voce.Gravita = "ok"; }
        else voce.Esito = Loc.T("Applicate {0} su {1}: le altre da Regolazioni di Windows", "Applied {0} of {1}: the rest from Windows tweaks", applicate, daFare.Count);
        voce.Stato = StatoVoce.Fatto;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Appoggia la finestra a destra dentro alla finestra padrone, nel rettangolo di lavoro del suo monitor;
    /// senza padrone, o col padrone ridotto a icona, la centra sul rettangolo di lavoro.
    /// </summary>
    private void AppoggiaADestra()
    {
        try
        {
            var owner = Owner;
            var s = owner != null ? Schermi.DellaFinestra(owner) : Schermi.DellApp();
            if (owner == null || owner.WindowState == WindowState.Minimized)
            {
                // Before layout ActualHeight can be zero, so 600 DIP stands in for the height when
                // centring.
                var piccolaPx = new Size(Math.Round(Width * s.Scala), Math.Round((ActualHeight > 0 ? ActualHeight : 600.0) * s.Scala));
                Schermi.Colloca(this, Schermi.CentratoSu(s.LavoroPx, piccolaPx, s.LavoroPx));
                return;
            }
            // For a maximized owner its own rectangle isn't used, the monitor's work area is.
            var padrone = owner.WindowState == WindowState.Maximized ? s.LavoroPx : Schermi.RettangoloPx(owner);
            if (padrone.IsEmpty) padrone = s.LavoroPx;
            // Il posto e l'altezza massima si calcolano insieme, in punti del monitor.
            var (area, altezza) = PostoADestra(padrone, s, Width, ActualHeight, Riquadro.Margin);
            MaxHeight = altezza;
            Schermi.Colloca(this, area);
        }
        catch { }
    }

    /// <summary>
    /// Il posto a destra dentro al padrone: a 16 punti dal bordo visibile (l'ombra del riquadro esclusa),
    /// sotto la testata del padrone, e l'altezza massima che ci sta.
    /// </summary>
    internal static (Rect Area, double Altezza) PostoADestra(
        Rect padronePx, Schermo s, double larghezzaDip, double altezzaDip, Thickness ombra)
    {
        var padrone = Schermi.InPunti(padronePx, s.Scala);
        // L'altezza segue il contenuto, ma mai oltre l'altezza del padrone meno i margini.
        var maxH = Math.Max(300, padrone.Height - 32 - 60) + ombra.Top + ombra.Bottom;
        var altezza = altezzaDip > 0 ? Math.Min(altezzaDip, maxH) : maxH;
        // The shadow on the right is subtracted so the 16 DIP gap is measured from the visible
        // border, not from the transparent margin.
        double dx = padrone.Right - (larghezzaDip - ombra.Right) - 16; // 16 DIP di respiro dal bordo visibile
        // The top sits 76 + 16 DIP below the owner's top, moved up by the shadow so the visible
        // edge lands there.
        double dy = padrone.Top + 76 + 16 - ombra.Top;
        // If the visible bottom would pass 16 DIP above the owner's bottom, the window slides up,
        // but never above 16 DIP under the owner's top.
        if (dy + altezza - ombra.Bottom > padrone.Bottom - 16)
            dy = Math.Max(padrone.Top + 16 - ombra.Top, padrone.Bottom - 16 - altezza + ombra.Bottom);
        // The rectangle is converted back to pixels and forced inside the monitor's work area, so
        // the window can't end up off screen.
        var area = Schermi.Dentro(Schermi.InPixel(new Rect(dx, dy, larghezzaDip, altezza), s.Scala), s.LavoroPx);
        return (area, maxH);
    }
}
