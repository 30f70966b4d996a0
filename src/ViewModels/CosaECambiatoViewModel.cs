/*
 * Builds the "what changed" page by reading the diary, the health history and the recently removed
 * programs off the UI thread, then passing them with the chosen window (1, 7 or 30 days) to
 * ConfrontoService. It exposes the resulting verdict, items, period wording and disk-space
 * forecast for binding. Alongside the comparison it loads the cure register, filters it by the
 * same window or by the whole diary, and offers undo through CuraServizi after a confirmation. It
 * also reads the quarantine totals, offers a command to empty the quarantine, and can cancel a
 * scheduled restart through the resolution engine. _finestra drives both the comparison and the
 * cure filter, and _giroLettura numbers each read so that only the newest one is applied. Applica
 * always runs Calcola before CaricaCure, and CaricaCure refreshes the cures, the quarantine and
 * the restart flag together.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

/// <summary>
/// La pagina «Cosa è cambiato»: lo stato di oggi messo accanto a quello di ieri, di una settimana o di
/// un mese fa, con le cure fatte su questo computer (annullabili) e la quarantena dei residui.
/// </summary>
public class CosaECambiatoViewModel : ObservableObject
{
    private readonly DiarioService _diario;
    private readonly HealthHistoryService _salute;
    /// <summary>
    /// Optional collaborators: the two-argument constructor leaves the register and the cure
    /// service null, and the four-argument one leaves the catalogue and the engine null. With these
    /// null, the cure list stays empty, undo does nothing and restart cancelling returns early.
    /// </summary>
    private readonly RegistroCure? _registro;
    private readonly CuraServizi? _cure;
    private readonly CatalogoRisoluzioni? _catalogo;
    private readonly MotoreRisoluzioni? _motore;
    /// <summary>
    /// Created lazily on first read, so the binding always gets the same command instance.
    /// </summary>
    private IAsyncRelayCommand? _annullaRiavvioCommand;

    /// <summary>C'è un riavvio già programmato?</summary>
    public bool RiavvioProgrammato => _catalogo != null && _catalogo.RiavvioProgrammato;

    /// <summary>Annulla il riavvio programmato con la risoluzione «sistema.riavvio-annulla».</summary>
    public IAsyncRelayCommand AnnullaRiavvioCommand => _annullaRiavvioCommand ??= new AsyncRelayCommand(async () =>
    {
        // Returns quietly when the catalogue or the engine is missing, or when the catalogue has
        // no resolution with that key.
        if (_catalogo == null || _motore == null) return;
        var c = _catalogo.Trova("sistema.riavvio-annulla");
        if (c == null) return;
        // Shows the outcome text of the applied resolution, then re-raises RiavvioProgrammato so
        // the button reflects the catalogue's new state.
        EsitoRiavvio = (await _motore.Applica(c)).Testo;
        OnPropertyChanged(nameof(RiavvioProgrammato));
    });

    private string _esitoRiavvio = "";
    /// <summary>L'esito dell'annullamento del riavvio, nel linguaggio di tutti i giorni.</summary>
    public string EsitoRiavvio { get => _esitoRiavvio; set => SetProperty(ref _esitoRiavvio, value); }

    /// <summary>Le cure del periodo scelto, più recenti in cima.</summary>
    public ObservableCollection<VoceCuraVista> Cure { get; } = new();

    /// <summary>Si mostra solo quando c’è almeno una cura.</summary>
    public bool HaCure => Cure.Count > 0;

    /// <summary>L'ordinamento delle voci del confronto.</summary>
    public OrdineElenco Ordine { get; }

    /// <summary>L'ordinamento delle cure.</summary>
    public OrdineElenco OrdineCure { get; }

    /// <summary>Conferma prima di annullare una cura.</summary>
    public Func<string, string, bool> Conferma { get; set; } =
        (titolo, testo) => Helpers.DangerGate.Confirm(titolo, testo, true, titolo,
            Loc.T("Lascia com'è", "Leave it"), false);

    /// <summary>
    /// Convenience overload that leaves every optional collaborator null.
    /// </summary>
    public CosaECambiatoViewModel(DiarioService diario, HealthHistoryService salute)
        : this(diario, salute, null, null) { }

    public CosaECambiatoViewModel(DiarioService diario, HealthHistoryService salute,
        RegistroCure? registro, CuraServizi? cure)
        : this(diario, salute, registro, cure, null, null) { }

    /// <summary>
    /// The sort definitions are created and attached to their collections before the data fields
    /// are assigned and before the first Refresh fills them.
    /// </summary>
    public CosaECambiatoViewModel(DiarioService diario, HealthHistoryService salute,
        RegistroCure? registro, CuraServizi? cure,
        CatalogoRisoluzioni? catalogo, MotoreRisoluzioni? motore)
    {
        // The assessment key maps "peggio" to 0, "meglio" to 1 and anything else to 2, so on
        // ascending order the worsening items come first, then the improving ones, then the rest.
        Ordine = new OrdineElenco("cosa-e-cambiato", new ColonnaOrdine[]
        {
            ColonnaOrdine.Di<VoceConfronto>("cosa", "Cosa", "What", x => x.Nome, false),
            ColonnaOrdine.Di<VoceConfronto>("valutazione", "Valutazione (prima ciò che peggiora)", "Assessment (worse first)",
                x => x.Esito == "peggio" ? 0 : x.Esito == "meglio" ? 1 : 2, false),
        }, "valutazione", o => (o as VoceConfronto)?.Nome, true);
        Ordine.Applica(Voci);
        // For cures the outcome key treats Riuscita of true or null as 1 and only false as 0, so
        // only explicitly failed cures sort ahead.
        OrdineCure = new OrdineElenco("cosa-e-cambiato-cure", new ColonnaOrdine[]
        {
            ColonnaOrdine.Di<VoceCuraVista>("quando", "Quando", "When", x => x.Voce.Quando, true),
            ColonnaOrdine.Di<VoceCuraVista>("cosa", "Cosa", "What", x => x.Cosa, false),
            ColonnaOrdine.Di<VoceCuraVista>("esito", "Esito (prima le non riuscite)", "Outcome (failed first)",
                x => x.Riuscita != false ? 1 : 0, false),
        }, "quando", o => (o as VoceCuraVista)?.Voce.Quando, true);
        OrdineCure.Applica(Cure);
        _diario = diario;
        _salute = salute;
        _registro = registro;
        _cure = cure;
        _catalogo = catalogo;
        _motore = motore;
        // The first read is synchronous on the constructing thread. Later refreshes, triggered
        // after every cure, go through RefreshAsync.
        Refresh();
        // La pagina si riaggiorna da sola dopo ogni cura.
        AggiornamentoDopoCura.Aggancia<CosaECambiatoViewModel>("cosa-e-cambiato", this,
            _ => false, (vm, _) => vm.RefreshAsync());
    }

    /// <summary>Tutte le cure del registro; in <see cref="Cure"/> vanno quelle del periodo scelto.</summary>
    private List<VoceCura> _tutteLeCure = new();

    /// <summary>Rilegge il registro delle cure, le mostra secondo il periodo scelto e rilegge la quarantena.</summary>
    private void CaricaCure()
    {
        // Reset before reading, so a failed read shows an empty list instead of the previous one.
        _tutteLeCure = new List<VoceCura>();
        if (_registro != null)
        {
            // A read failure is only logged, and the rest of the page still loads.
            try { _tutteLeCure = _registro.Elenco().ToList(); }
            catch (Exception ex) { BraleTra.Services.Log.Warn("cure", "elenco non letto: " + ex.Message); }
        }
        // The order matters: the filter needs the fresh _tutteLeCure, and the quarantine and
        // restart state are refreshed in the same pass.
        MostraLeCure();
        LeggiQuarantena();
        OnPropertyChanged(nameof(RiavvioProgrammato));
    }

    private bool _tuttoIlDiario;

    /// <summary>Tutto il diario invece del solo periodo scelto.</summary>
    public bool TuttoIlDiario
    {
        get => _tuttoIlDiario;
        // Only an actual change re-filters the cures. The comparison itself is not recalculated,
        // because it does not depend on this flag.
        set { if (SetProperty(ref _tuttoIlDiario, value)) MostraLeCure(); }
    }

    public IRelayCommand TuttoIlDiarioCommand => _tuttoIlDiarioCommand
        ??= new RelayCommand(() => TuttoIlDiario = !TuttoIlDiario);
    private IRelayCommand? _tuttoIlDiarioCommand;

    /// <summary>Le cure del periodo scelto (o tutte, con <paramref name="tutto"/>), più recenti in cima.</summary>
    internal static List<VoceCura> CureDellaFinestra(IEnumerable<VoceCura> tutte, int finestra, DateTime adesso, bool tutto)
    {
        // Tolerates a null sequence and null entries.
        var filtrate = (tutte ?? Enumerable.Empty<VoceCura>()).Where(v => v != null);
        // The cutoff compares dates, not times, and the window is at least 1 day. Example: at
        // 15:00 with a window of 7, anything dated seven days ago or later is kept, even from
        // 00:05 on that day; a window of 0 or less behaves like 1.
        if (!tutto) filtrate = filtrate.Where(v => v.Quando.Date >= adesso.Date.AddDays(-Math.Max(1, finestra)));
        // Newest first, independent of the sort the user picks in OrdineCure.
        return filtrate.OrderByDescending(v => v.Quando).ToList();
    }

    private void MostraLeCure()
    {
        // The collection is rebuilt in place. The derived properties below read Cure and
        // _tutteLeCure directly, so each one is notified by hand.
        Cure.Clear();
        foreach (var v in CureDellaFinestra(_tutteLeCure, _finestra, DateTime.Now, TuttoIlDiario))
            Cure.Add(new VoceCuraVista(v));
        OnPropertyChanged(nameof(HaCure));
        OnPropertyChanged(nameof(HaInterventi));
        OnPropertyChanged(nameof(RigaInterventi));
        OnPropertyChanged(nameof(TestoTuttoIlDiario));
        OnPropertyChanged(nameof(NessunoNelPeriodo));
    }

    /// <summary>C'è almeno una cura nel diario, anche se in questo periodo non ce ne sono state.</summary>
    public bool HaInterventi => _tutteLeCure.Count > 0;

    /// <summary>Ci sono interventi nel diario ma non nel periodo scelto: si dice, e si offre di guardarli tutti.</summary>
    public bool NessunoNelPeriodo => HaInterventi && Cure.Count == 0;

    /// <summary>La testa dell'elenco: il periodo, e quanti interventi ci sono dentro.</summary>
    public string RigaInterventi
    {
        get
        {
            // A window of 1 or less reads as "since yesterday". Example: a window of 30 with four
            // cures gives "in the last 30 days · 4 actions".
            string finestra = TuttoIlDiario ? Loc.T("da quando c'è il diario", "since the history started")
                : _finestra <= 1 ? Loc.T("da ieri", "since yesterday") : Loc.T("negli ultimi {0} giorni", "in the last {0} days", _finestra);
            var n = Cure.Count;
            // Singular wording only for exactly one cure, so zero takes the plural form.
            string conteggio = n == 1 ? Loc.T("1 intervento", "1 action") : (Loc.T("{0} interventi", "{0} actions", n));
            return finestra + " · " + conteggio;
        }
    }

    public string TestoTuttoIlDiario => TuttoIlDiario ? Loc.T("Solo il periodo scelto", "Only the chosen period")
        : Loc.T("Guarda tutto il diario", "See the whole history");

    // --- La quarantena: residui spostati al sicuro, che si cancellano da soli 30 giorni dopo essere entrati.
    public QuarantenaResidui? Quarantena { get; set; } = UninstallerService.Quarantena;

    /// <summary>
    /// Cached by LeggiQuarantena; HaQuarantena, RigaQuarantena and the empty guard all read these
    /// cached values rather than the quarantine itself.
    /// </summary>
    private int _inQuarantena;
    private long _byteInQuarantena;

    /// <summary>Conferma prima di svuotare la quarantena: è una cancellazione irrimediabile.</summary>
    public Func<string, string, bool> ConfermaSvuota { get; set; } =
        (titolo, testo) => Helpers.DangerGate.Confirm(titolo, testo, false,
            Loc.T("Svuota la quarantena", "Empty the quarantine"), Loc.T("Lascia com'è", "Leave it"), false);

    public bool HaQuarantena => _inQuarantena > 0;

    /// <summary>«Un residuo in quarantena (1,2 GB): si cancella da solo 30 giorni dopo essere entrato.»</summary>
    public string RigaQuarantena => _inQuarantena == 0 ? ""
        : Loc.N(_inQuarantena, "Un residuo in quarantena ({1}): si cancella da solo 30 giorni dopo essere entrato.",
            "{0} residui in quarantena ({1}): ognuno si cancella da solo 30 giorni dopo essere entrato.",
            "One leftover in quarantine ({1}): it deletes itself 30 days after it came in.",
            "{0} leftovers in quarantine ({1}): each deletes itself 30 days after it came in.",
            CleanupService.FormatBytes(_byteInQuarantena));

    private void LeggiQuarantena()
    {
        // A missing quarantine counts as empty. Any exception zeroes both totals, which hides the
        // quarantine section.
        try
        {
            var elenco = Quarantena?.Elenco() ?? new List<ElementoQuarantena>();
            _inQuarantena = elenco.Count;
            // Total size of all entries, e.g. two entries of 700 MB and 500 MB give 1.2 GB in
            // RigaQuarantena through FormatBytes.
            _byteInQuarantena = elenco.Sum(x => x.Byte);
        }
        catch (Exception ex) { BraleTra.Services.Log.Warn("quarantena", ex.Message); _inQuarantena = 0; _byteInQuarantena = 0; }
        // The row and the flag are computed properties, so they are notified explicitly after the
        // cached counts change.
        OnPropertyChanged(nameof(HaQuarantena));
        OnPropertyChanged(nameof(RigaQuarantena));
    }

    private string _esitoQuarantena = "";
    /// <summary>L'esito dello svuotamento della quarantena.</summary>
    public string EsitoQuarantena { get => _esitoQuarantena; set => SetProperty(ref _esitoQuarantena, value); }

    public IAsyncRelayCommand SvuotaQuarantenaCommand => _svuotaQuarantenaCommand ??= new AsyncRelayCommand(SvuotaLaQuarantenaAsync);
    private IAsyncRelayCommand? _svuotaQuarantenaCommand;

    private async Task SvuotaLaQuarantenaAsync()
    {
        // Uses the cached count: with nothing recorded at the last read, no confirmation is even
        // shown.
        if (Quarantena == null || _inQuarantena == 0) return;
        var testo = Loc.N(_inQuarantena,
            "Il residuo in quarantena viene cancellato per sempre: non si potrà più rimettere niente. Le altre voci di “Cosa è cambiato” non si toccano.",
            "I {0} residui in quarantena vengono cancellati per sempre: non si potrà più rimettere niente. Le altre voci di “Cosa è cambiato” non si toccano.",
            "The leftover in quarantine is deleted for good: nothing can be put back anymore. The other entries of “What changed” aren't touched.",
            "The {0} leftovers in quarantine are deleted for good: nothing can be put back anymore. The other entries of “What changed” aren't touched.");
        // A negative answer leaves the quarantine untouched and EsitoQuarantena unchanged.
        if (!ConfermaSvuota(Loc.T("Svuotare la quarantena?", "Empty the quarantine?"), testo)) return;
        // Captured in a local so the background delegate works on the instance checked above, even
        // if the property is reassigned meanwhile.
        var q = Quarantena;
        // The deletion runs on the thread pool. Only its outcome text is kept.
        EsitoQuarantena = (await Task.Run(() => q.SvuotaTutto())).Testo;
        // Rereads cures and quarantine, so the counts drop to what is left after emptying.
        CaricaCure();
        CureEventi.Rimisura("spazio");   // meno GB in quarantena = più spazio libero
    }

    public IAsyncRelayCommand<VoceCuraVista> AnnullaCommand => _annullaCommand
        ??= new AsyncRelayCommand<VoceCuraVista>(AnnullaAsync);
    private IAsyncRelayCommand<VoceCuraVista>? _annullaCommand;

    /// <summary>La frase della conferma prima di annullare una cura: dipende da come quella cura si ripristina.</summary>
    internal static string FraseDellAnnulla(VoceCura voce, bool cartelle)
    {
        // The boot-configuration restore has its own wording, supplied by RiparazioneAvvio.
        if (string.Equals(voce.Ripristino, "windows-avvio-configurazione", StringComparison.Ordinal))
            return RiparazioneAvvio.FraseDellAnnulla(voce);
        // Any other restore kind gets a generic sentence that embeds the cure's description with
        // trailing dots trimmed. Example: "Cleaned temp files." becomes "...before this change:
        // Cleaned temp files." with no double period.
        if ((voce.Ripristino ?? "").Length > 0)
            return Loc.T("Si torna a com’era prima di questa modifica: {0}.", "It goes back to how it was before this change: {0}.", (voce.Cosa ?? "").TrimEnd('.'));
        // With no restore kind and no set-aside folders, the cure is described as a service
        // start-type change, and AvvioPrima is put into words.
        if (!cartelle)
        {
            var partenza = CuraServizi.InParole(voce.AvvioPrima);
            return Loc.T("Il tipo di avvio di questo servizio torna {0}, com'era prima che BraleTra lo cambiasse. Se era Disabilitato, il servizio viene anche fermato.",
                "The start type of this service goes back to {0}, as it was before BraleTra changed it. If it was Disabled, the service is also stopped.", partenza);
        }
        // The remaining case is the repair that moved folders aside.
        return Loc.T("Le cartelle messe da parte da questa riparazione tornano al loro posto; quella che Windows ha ricostruito nel frattempo viene tolta (è una cache nuova, senza niente di personale). I servizi degli aggiornamenti vengono fermati e riavviati. Pochi secondi.",
            "The folders set aside by this repair go back in place; the one Windows rebuilt in the meantime is removed (it's a fresh cache, with nothing personal). The update services are stopped and restarted. A few seconds.");
    }

    private async Task AnnullaAsync(VoceCuraVista? v)
    {
        // Ignores null items, items not marked undoable, and pages built without a cure service.
        if (v == null || _cure == null || !v.Annullabile) return;
        var titolo = Loc.T("Annulla", "Undo");
        // Folders count only when the list exists and has at least one entry. This choice picks
        // between the service sentence and the folders sentence.
        bool cartelle = v.Voce.Cartelle != null && v.Voce.Cartelle.Count > 0;
        var testo = FraseDellAnnulla(v.Voce, cartelle);
        // Declining the confirmation ends the operation with no change.
        if (!Conferma(titolo, testo)) return;

        await AnnullaConfermatoAsync(v);
    }

    private async Task AnnullaConfermatoAsync(VoceCuraVista v)
    {
        if (_cure == null) return;

        // Marks the item busy for the whole undo. The finally block clears the flag even when
        // Annulla throws, and the exception then reaches the command.
        v.InLavorazione = true;
        try
        {
            // The undo runs off the UI thread. Its result text is stored on the item itself rather
            // than on the page.
            var esito = await Task.Run(() => _cure.Annulla(v.Voce));
            v.EsitoAnnulla = esito.Testo;
            v.Aggiorna();
        }
        finally { v.InLavorazione = false; }
    }

    /// <summary>
    /// Exactly one of these three is true for each window the commands can set; the window starts
    /// at 7.
    /// </summary>
    public bool IeriAttivo => _finestra == 1;
    public bool SettimanaAttiva => _finestra == 7;
    public bool MeseAttivo => _finestra == 30;

    public IRelayCommand IeriCommand => _ieriCommand ??= new RelayCommand(() => Finestra(1));
    public IRelayCommand SettimanaCommand => _settimanaCommand ??= new RelayCommand(() => Finestra(7));
    public IRelayCommand MeseCommand => _meseCommand ??= new RelayCommand(() => Finestra(30));
    private IRelayCommand? _ieriCommand, _settimanaCommand, _meseCommand;

    private void Finestra(int giorni)
    {
        // Choosing the current window again does nothing, so no recalculation happens.
        if (_finestra == giorni) return;
        _finestra = giorni;
        OnPropertyChanged(nameof(IeriAttivo));
        OnPropertyChanged(nameof(SettimanaAttiva));
        OnPropertyChanged(nameof(MeseAttivo));
        // Recomputes from the points already in memory without rereading files, then re-filters
        // cures for the new window.
        Calcola();
        CaricaCure();
    }
    private int _finestra = 7;

    public string Titolo { get => _titolo; set => SetProperty(ref _titolo, value); }
    public string Testo { get => _testo; set => SetProperty(ref _testo, value); }
    public string Verso { get => _verso; set => SetProperty(ref _verso, value); }
    public string Icona { get => _icona; set => SetProperty(ref _icona, value); }
    private string _titolo = "";
    private string _testo = "";
    /// <summary>
    /// The initial verdict "muto" and the History24 icon match what IconaPerVerso returns for it.
    /// </summary>
    private string _verso = "muto";
    private string _icona = "History24";

    /// <summary>
    /// La pagina dove si guarda la prima voce che peggiora (vedi <see cref="DoveSiGuarda"/>); vuota se
    /// nessuna voce peggiora.
    /// </summary>
    public string AzionePagina { get; private set; } = "";
    public bool HaVoci { get => _haVoci; set => SetProperty(ref _haVoci, value); }
    public string SpiegazioneVuoto { get => _spiegazioneVuoto; set => SetProperty(ref _spiegazioneVuoto, value); }
    public string NotaStorico { get => _notaStorico; set => SetProperty(ref _notaStorico, value); }
    private string _spiegazioneVuoto = "";
    private string _notaStorico = "";
    private bool _haVoci;

    public bool HaPrevisione { get => _haPrevisione; set => SetProperty(ref _haPrevisione, value); }
    public string PrevisioneTesto { get => _previsioneTesto; set => SetProperty(ref _previsioneTesto, value); }
    public string PrevisioneFatto { get => _previsioneFatto; set => SetProperty(ref _previsioneFatto, value); }
    private bool _haPrevisione;
    private string _previsioneTesto = "";
    private string _previsioneFatto = "";

    public void Refresh()
    {
        // Incrementing the counter makes any RefreshAsync already in flight discard its result
        // when it finishes.
        _giroLettura++;
        Applica(LeggiIFile());
    }

    /// <summary>Il giro di lettura dei file, e i programmi tolti letti da <see cref="StoricoDisinstallazioni"/>.</summary>
    private int _giroLettura;
    private List<ProgrammaTolto>? _tolti;

    /// <summary>
    /// La pagina legge i file (diario, storico della salute, programmi tolti) <b>fuori dal thread
    /// d'interfaccia</b>, e applica quello che ha letto solo se nel frattempo non è partito un giro più nuovo.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Example: read 3 starts, read 4 starts and finishes first and applies, then read 3
        // finishes, sees 3 ≠ 4 and is dropped.
        int giro = ++_giroLettura;
        // ConfigureAwait(true) resumes on the captured context, so Applica updates the bound
        // collections from the thread that started the refresh.
        var letti = await Task.Run(LeggiIFile).ConfigureAwait(true);
        if (giro == _giroLettura) Applica(letti);          // un giro più nuovo ha già applicato i suoi
    }

    private (List<DiarioPoint>, List<HealthPoint>, List<ProgrammaTolto>) LeggiIFile()
    {
        List<ProgrammaTolto>? tolti = null;
        // If the uninstall history fails, the list just stays null.
        try { tolti = StoricoDisinstallazioni.Recenti(); } catch { }
        // If either load throws, both point lists come back empty, but the removed programs
        // already read are kept.
        try { return (_diario.Load(), _salute.Load(), tolti); }
        catch (Exception ex) { BraleTra.Services.Log.Warn("confronto", "lettura storico fallita: " + ex.Message); return (new List<DiarioPoint>(), new List<HealthPoint>(), tolti); }
    }

    private void Applica((List<DiarioPoint> diario, List<HealthPoint> salute, List<ProgrammaTolto> tolti) letti)
    {
        // The points are stored first because Calcola reads them from the fields.
        _puntiDiario = letti.diario;
        _puntiSalute = letti.salute;
        _tolti = letti.tolti;
        Calcola();
        CaricaCure();
    }
    private List<DiarioPoint> _puntiDiario = new();
    private List<HealthPoint> _puntiSalute = new();

    /// <summary>Le voci del confronto mostrate dalla pagina.</summary>
    public ObservableCollection<VoceConfronto> Voci { get; } = new();

    public string Periodo { get => _periodo; private set => SetProperty(ref _periodo, value); }
    public string RigaConfronto { get => _rigaConfronto; private set => SetProperty(ref _rigaConfronto, value); }
    public string LivelloFascia { get => _livelloFascia; private set => SetProperty(ref _livelloFascia, value); }
    public string AzioneTesto
    {
        get => _azioneTesto;
        // HaAzione is derived from this text, so it is notified only when the text really changes.
        private set { if (SetProperty(ref _azioneTesto, value)) OnPropertyChanged(nameof(HaAzione)); }
    }
    public bool HaAzione => AzioneTesto.Length > 0;
    private string _periodo = "";
    private string _rigaConfronto = "";
    private string _livelloFascia = "sconosciuto";
    private string _azioneTesto = "";

    /// <summary>La pagina dove si guarda una voce del confronto, e il suo nome.</summary>
    public static (string pagina, string nome) DoveSiGuarda(string chiave)
    {
        // Unknown keys return an empty page, which Calcola turns into no action button.
        switch (chiave)
        {
            case "spazio": return ("PuliziaPage", Loc.T("Spazio su disco", "Disk space"));
            case "salute": return ("DashboardPage", Loc.T("Stato del computer", "Computer status"));
            case "avvio-secondi":
            case "avvio-programmi": return ("StartupPage", Loc.T("Avvio e processi", "Startup and processes"));
            case "ram": return ("ProcessesPage", Loc.T("Avvio e processi", "Startup and processes"));
            case "temperatura": return ("TuningPage", Loc.T("Energia", "Power"));
            case "programmi": return ("UninstallerPage", Loc.T("Disinstallazione", "Uninstall programs"));
            default: return ("", "");
        }
    }

    /// <summary>«dal 3 al 10 maggio · 5 giorni con una misura»: il periodo confrontato e i giorni misurati dentro.</summary>
    internal static string PeriodoInParole(int finestra, string oggi, List<DiarioPoint> diario, List<HealthPoint> salute)
    {
        // Expects today as yyyy-MM-dd. An empty or malformed value gives an empty period line.
        if (!DateTime.TryParseExact(oggi ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fine))
            return "";
        // Same floor of one day as the cure filter; both ends of the range are included.
        var inizio = fine.AddDays(-Math.Max(1, finestra));
        string da = inizio.ToString("yyyy-MM-dd");
        var giorni = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in diario ?? new List<DiarioPoint>())
            if (string.CompareOrdinal(p.Date, da) >= 0 && string.CompareOrdinal(p.Date, oggi) <= 0) giorni.Add(p.Date);
        foreach (var p in salute ?? new List<HealthPoint>())
            if (string.CompareOrdinal(p.Date, da) >= 0 && string.CompareOrdinal(p.Date, oggi) <= 0) giorni.Add(p.Date);
        var cultura = Loc.CulturaDelleDate;
        var formato = Loc.FormatoData("d MMMM");
        // Within one month, Italian drops the month from the first day ("dal 3 al 10 maggio"),
        // while English keeps it on the first day and drops it from the last.
        bool stessoMese = inizio.Month == fine.Month && inizio.Year == fine.Year;
        bool inglese = Loc.Lang == "en";
        string primo = stessoMese && !inglese ? inizio.Day.ToString(cultura) : inizio.ToString(formato, cultura);
        string ultimo = stessoMese && inglese ? fine.Day.ToString(cultura) : fine.ToString(formato, cultura);
        string conteggio = giorni.Count == 1 ? Loc.T("1 giorno con una misura", "1 day with a measurement")
            : Loc.T("{0} giorni con una misura", "{0} days with a measurement", giorni.Count);
        return Loc.T("dal {0} al {1}", "from {0} to {1}", primo, ultimo) + " · " + conteggio;
    }

    /// <summary>
    /// Maps the report verdict to a band level. A mixed verdict is informational, and any unknown
    /// verdict is treated as unknown.
    /// </summary>
    internal static string LivelloDelVerso(string verso) => verso switch
    {
        "peggio" => "da-guardare",
        "meglio" => "ok",
        "muto" => "sconosciuto",
        "uguale" => "ok",
        "misto" => "informazione",
        _ => "sconosciuto",
    };

    private void Calcola()
    {
        // The report is built from all the points, the window and the removed programs. The period
        // line ends at the last day with data, not at the clock's today.
        var report = ConfrontoService.Confronta(_puntiDiario, _puntiSalute, _finestra, _tolti);
        Periodo = PeriodoInParole(_finestra, ConfrontoService.UltimoGiorno(_puntiDiario, _puntiSalute), _puntiDiario, _puntiSalute);
        LivelloFascia = LivelloDelVerso(report.Verso);
        // The first worsening item, in report order, decides which page the action button opens.
        var peggiore = report.Voci.FirstOrDefault(v => v.Verso == "peggio");
        var (pagina, nomePagina) = peggiore == null ? ("", "") : DoveSiGuarda(peggiore.Chiave);
        AzionePagina = pagina;
        AzioneTesto = pagina.Length > 0 ? Loc.T("Apri {0}", "Open {0}", nomePagina) : "";
        var datePrima = report.Voci.Select(v => v.DataPrima).Where(d => !string.IsNullOrEmpty(d)).Distinct().ToList();
        // The "date and today" line appears only when every item with an earlier date shares the
        // same one; otherwise it stays empty.
        RigaConfronto = datePrima.Count == 1 ? Loc.T("{0} e oggi", "{0} and today", datePrima[0]) : "";
        Titolo = report.Titolo;
        Testo = report.Testo;
        Verso = report.Verso;
        Icona = IconaPerVerso(report.Verso);
        NotaStorico = report.NotaStorico;
        Voci.Clear();
        foreach (var v in report.Voci)
            Voci.Add(v);
        HaVoci = report.HaDati;
        int giorniOsservati = ConfrontoService.GiorniOsservati(_puntiDiario, _puntiSalute);
        // Zero or fewer observed days becomes -1, meaning an empty diary. Otherwise one is
        // subtracted, so a single observed day reads as "only today's" measurement.
        SpiegazioneVuoto = report.HaDati ? "" : SpiegazioneDelVuoto(_finestra, giorniOsservati <= 0 ? -1 : giorniOsservati - 1);
        // The forecast uses the diary points alone, and a null result hides the forecast block.
        var previsione = PrevisioneSpazioService.Calcola(_puntiDiario);
        HaPrevisione = previsione != null;
        PrevisioneTesto = previsione != null ? previsione.Testo : "";
        PrevisioneFatto = previsione != null ? previsione.Fatto : "";
    }

    /// <summary>Perché il confronto non c'è ancora: il diario è vuoto, o manca una misura abbastanza vecchia.</summary>
    public static string SpiegazioneDelVuoto(int finestra, int giorniFaLaPiuVecchia)
    {
        // The windows up to 7 days are worded as last week and the longer ones as last month,
        // while the required distance comes from ConfrontoService.
        int minima = ConfrontoService.DistanzaMinima(finestra);
        string conChi = finestra <= 7 ? Loc.T("la settimana scorsa", "last week") : Loc.T("il mese scorso", "last month");
        // A negative value means no measurement at all, the empty-diary case.
        if (giorniFaLaPiuVecchia < 0)
            return Loc.T("Il diario di questo computer è ancora vuoto. BraleTra lo riempie da solo: una misura al giorno, nei giorni in cui lo apri.",
                "This computer's history is still empty: BraleTra fills it on its own, one measurement a day, on the days you open it.");
        // When the oldest measurement is old enough but no comparison came out, the cause given is
        // a gap in the recorded days around the window.
        if (giorniFaLaPiuVecchia >= minima)
            return Loc.T("Per confrontare con {0} manca una misura di circa {1} giorni fa: in quei giorni BraleTra non è stato aperto, e le misure si registrano solo nei giorni in cui lo si apre.",
                "To compare with {0} a measurement from about {1} days ago is missing: BraleTra wasn't opened on those days, and measurements are recorded only on the days it's opened.", conChi, finestra);
        // Example: with a 7-day window whose minimum is larger than 3, an oldest measurement from
        // 3 days ago reads "the oldest one there is dates from 3 days ago".
        string laPiuVecchia = giorniFaLaPiuVecchia switch
        {
            0 => Loc.T("per ora c'è solo quella di oggi", "for now there is only today's"),
            1 => Loc.T("la più vecchia che c'è è di ieri", "the oldest one there is dates from yesterday"),
            _ => Loc.T("la più vecchia che c'è è di {0} giorni fa", "the oldest one there is dates from {0} days ago", giorniFaLaPiuVecchia),
        };
        return Loc.T("Per confrontare con {0} serve una misura di almeno {1} giorni fa: {2}. BraleTra ne registra una al giorno, nei giorni in cui lo apri.",
            "To compare with {0} a measurement at least {1} days old is needed: {2}. BraleTra records one a day, on the days you open it.", conChi, minima, laPiuVecchia);
    }

    /// <summary>
    /// Any verdict not listed, including "muto", falls back to the history icon.
    /// </summary>
    private static string IconaPerVerso(string verso)
    {
        if (verso == "peggio") return "ArrowTrending24";
        if (verso == "meglio") return "CheckmarkCircle24";
        if (verso == "misto") return "ArrowSwap24";
        if (verso == "uguale") return "ShieldCheckmark24";
        return "History24";
    }
}
