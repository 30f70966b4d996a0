using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

public class EventLogViewModel : ObservableObject, IDisposable
{
    public const int EventiIniziali = 5;
    public const int GiorniDelGrafico = 7;

    private readonly Action _seCambiaIlGiudizio;
    public void Dispose()
        => GiudizioDelleAree.Cambiato -= _seCambiaIlGiudizio;

    /// <summary>
    /// Rifà giudizio e totali sui gruppi già letti: ripassa dalla pagina
    /// solo i gruppi riletti, senza ripassare dal processore.
    /// </summary>
    internal void RigiudicaDalleAree()
    {
        // A re-judgement before the first read, during a scan or without events has nothing to
        // work on; the scan that follows applies the current judgement anyway.
        if (!HasScanned || IsBusy || _eventiRecenti == null) return;
        bool cambiato = false;
        foreach (SystemEvent ev in _eventiRecenti)
            cambiato |= GiudizioDelleAree.Applica(ev);
        // When no event changed level the groups and counts are already right, and regrouping
        // would only make the list flicker.
        if (!cambiato) return;
        ErroriQuadro.UnaVoltaSola(_eventiRecenti);
        _gruppiGrezzi = ErroriQuadro.Gruppi(_eventiRecenti,
            nomeInterno: _catalogo != null ? new Func<string, string>(_catalogo.NomeInternoServizio) : null);
        ApplicaStatoAiGruppi();
        // The weekly recount runs only on real reads; with test readers or counters the totals are
        // left as they are.
        if (ContaErrori == null && LeggiEventi == null) _ = RicontaDopoIlGiudizioAsync();
    }

    // Il giudizio conta per conto suo: gli eventi presi da Windows non
    // cambiano, ma ora alcuni valgono verifica e altri innocui — e i
    // riquadri "Errori di Windows" vengono dal conto del processore, che
    // il riesame non ha toccato.
    private async Task RicontaDopoIlGiudizioAsync()
    {
        int n;
        // Any failure of the recount keeps the totals already shown.
        try { n = await Task.Run(EventLogService.ErroriDellaSettimana); }
        catch { return; }
        // A negative count means the log was not readable; a scan started in the meantime will
        // write its own totals, so these are dropped.
        if (n < 0 || IsBusy) return;
        MostraGiornoPerGiorno(EventLogService.UltimiErroriPerGiorno, DateTime.Now);
        TotalCount = n;
        TotalCountText = n.ToString();
    }

    /// <summary>Quali gruppi hanno la cura segnalata. Puro e provabile a
    /// parte: è la parte di questo ViewModel che non dipende dal registro
    /// di Windows.</summary>
    public static List<GruppoErrori> GruppiConLaCura(
        IEnumerable<GruppoErrori> gruppi, string chiave)
    {
        // An empty key would match every group with no remedy, so it matches nothing.
        if (string.IsNullOrEmpty(chiave)) return new();
        return gruppi.Where(g => g.Risoluzione == chiave).ToList();
    }

    /// <summary>
    /// Le cure segnalate da un'altra schermata (NOTE-0155): una causa già
    /// risolta non richiede attenzione, e chi passa di qui non deve più
    /// rivederla marcata da fare — si rilegge il quadro e si guarda se è
    /// sparita. Chi torna senza aver fatto niente (cure vuote) non legge
    /// niente.
    /// </summary>
    internal async Task DopoCureAsync(IReadOnlyList<CuraSegnalata>? cure)
    {
        // A screen that returns with no cures causes no re-read.
        if (cure == null || cure.Count == 0) return;

        bool cambiato = false;
        foreach (CuraSegnalata c in cure)
        {
            if (c == null) continue;
            List<GruppoErrori> toccati = GruppiConLaCura(_gruppiGrezzi, c.Chiave);
            // A cure for a cause this page has not read changes nothing here.
            if (toccati.Count == 0) continue;

            // Undoing wins over Verificata when a cure has both.
            if (c.Annullo)
            {
                // La cura è stata tolta: i gruppi tornano da sistemare.
                // Il registro eventi di Windows non è mai stato cambiato.
                foreach (GruppoErrori g in toccati) _stato.TogliSistemato(g.Chiave);
                cambiato = true;
            }
            else if (c.Verificata)
            {
                // Una cura verificata altrove segna sistemati tutti i
                // gruppi che hanno quella causa.
                string risolto = _catalogo?.Trova(c.Chiave)?.Titolo ?? c.Chiave;
                foreach (GruppoErrori g in toccati)
                    _stato.SegnaSistemato(g.Chiave, g.UltimoEvento,
                        Loc.T("Causa sistemata da un'altra schermata di BraleTra: {0}.",
                              "Cause fixed from another BraleTra screen: {0}.", risolto));
                cambiato = true;
            }
        }

        // The saved state is applied before the re-read so the list is right even if no scan
        // follows.
        if (cambiato) ApplicaStatoAiGruppi();
        // Only a page that has already read the log reads it again; otherwise the first scan will
        // pick up the new state.
        if (HasScanned) await ScanAsync();
    }


    public EventLogViewModel(EventLogService service, DiarioService diario,
        StatoErroriService stato, INavigationService nav)
        : this(service, diario, stato, nav, null!, null!) { }

    public EventLogViewModel(EventLogService service, DiarioService diario,
        StatoErroriService stato, INavigationService nav,
        CatalogoRisoluzioni catalogo, MotoreRisoluzioni motore)
    {
        Ordine = new OrdineElenco("errori-windows", new[]
        {
            ColonnaOrdine.Di<GruppoErrori>("errore", "Errore", "Error", x => x.NomeLeggibile),
            ColonnaOrdine.Di<GruppoErrori>("volte", "Volte", "Times", x => x.Volte, partePerDecrescente: true),
            ColonnaOrdine.Di<GruppoErrori>("valutazione",
                "Valutazione (prima le cose da fare)",
                "Assessment (to-do first)",
                x => Gruppi.IndexOf(x)),
        }, predefinita: "valutazione", spareggio: o => (o as GruppoErrori)?.NomeLeggibile);
        Ordine.Applica(Gruppi);

        OrdineEventi = new OrdineElenco("errori-windows-eventi", new[]
        {
            ColonnaOrdine.Di<SystemEvent>("data", "Data", "Date", x => x.Time, partePerDecrescente: true),
            ColonnaOrdine.Di<SystemEvent>("errore", "Errore", "Error", x => x.NomeLeggibile),
            ColonnaOrdine.Di<SystemEvent>("valutazione",
                "Valutazione (prima le cose da fare)",
                "Assessment (to-do first)",
                x => x.Livello == "da-sistemare" ? 0 : x.Livello == "da-guardare" ? 1 : 2),
        }, predefinita: "data", spareggio: o => (o as SystemEvent)?.Time);
        OrdineEventi.Cambiato += (_, _) => AggiornaEventiVisibili();

        Avanzamento = AvanzamentoDaStato.Segui(this, nameof(IsBusy), nameof(StatusText),
            Loc.T("Lettura del registro eventi di Windows", "Reading the Windows event log"));
        _service = service;
        _diario = diario;
        _stato = stato;
        _nav = nav;
        _catalogo = catalogo;
        _motore = motore;
        // The engine can only navigate when there is a navigation service to hand it.
        if (_motore != null && _nav != null)
            _motore.Naviga ??= t => _nav.Navigate(t);

        // Agganciata, non mescolata: stesso refresh, cura diversa.
        AggiornamentoDopoCura.Aggancia("errori", this,
            vm => vm.IsBusy,
            (vm, cure) => vm.DopoCureAsync(cure));

        // Ogni rivalutazione delle aree (la prima lettura, e una
        // successiva che cambi qualcosa) riassegna ai gruppi il
        // giudizio: i pallini e l'ordine delle schede seguono il
        // quadro vero del momento.
        _seCambiaIlGiudizio = new UnaVoltaSola(
            () => RigiudicaDalleAree(), System.Windows.Threading.DispatcherPriority.Background).Chiedi;
        // Static event: Dispose must unhook it or the handler keeps this ViewModel alive.
        GiudizioDelleAree.Cambiato += _seCambiaIlGiudizio;
    }

    private readonly EventLogService _service;
    private readonly DiarioService _diario;
    private readonly StatoErroriService _stato;
    private readonly INavigationService _nav;
    private readonly CatalogoRisoluzioni _catalogo;
    private readonly MotoreRisoluzioni _motore;

    private bool _isBusy;
    private bool _hasScanned;
    private int _totalCount;
    private int _attentionCount;
    private int _innocuousCount;
    private bool _mostraTuttiEventi;
    private IRelayCommand? _mostraTuttiCommand;
    private bool? _pcGestito;
    private bool _mostraIgnorati;
    private int _quantiIgnorati;
    private int _quantiSistemati;
    private IRelayCommand<GruppoErrori?>? _segnaUrgenteCommand;
    private IRelayCommand<GruppoErrori?>? _ignoraCommand;
    private IRelayCommand<GruppoErrori?>? _ripristinaCommand;
    private IRelayCommand<GruppoErrori?>? _chiediAllAssistenteCommand;

    public Avanzamento Avanzamento { get; }
    public OrdineElenco Ordine { get; }
    public OrdineElenco OrdineEventi { get; }

    /// <summary>Gli eventi grezzi dell'ultima lettura: quelli in evidenza.</summary>
    public ObservableCollection<SystemEvent> Events { get; } = new();
    /// <summary>Gli stessi eventi ridotti ai gruppi (NOTE-0112).</summary>
    public ObservableCollection<GruppoErrori> Gruppi { get; } = new();

    private List<GruppoErrori> _gruppiGrezzi = new();
    private string _totalCountText = "";
    private string _statusText = Loc.T("Lettura del registro eventi di Windows…", "Reading the Windows event log…");
    private string _capNota = ""; // detto subito sotto quando il conteggio si ferma al tetto, che è comunque gestito
    private string _notaDiario = "";
    private string _lineaDiBaseEsito = ""; // spiegazione dopo un svolta
    /// <summary>Gli stessi eventi, per la linea degli ultimi giorni (NOTE-0113).</summary>
    private List<SystemEvent> _eventiRecenti = new();

    /// <summary>Tutti gli eventi invece dei primi <see cref="EventiIniziali"/>.</summary>
    public bool MostraTuttiEventi
    {
        get => _mostraTuttiEventi;
        set
        {
            if (_mostraTuttiEventi == value) return;
            _mostraTuttiEventi = value;
            AggiornaEventiVisibili();
        }
    }

    /// <summary>Gli eventi nell'ordine scelto, ridotti ai primi se non si è chiesto di vederli tutti.</summary>
    public IReadOnlyList<SystemEvent> EventiVisibili
    {
        get
        {
            List<SystemEvent> ordinati = OrdineEventi.Ordina<SystemEvent>(Events);
            // Take copes with fewer than EventiIniziali events and returns them all.
            return MostraTuttiEventi ? ordinati : ordinati.Take(EventiIniziali).ToList();
        }
    }

    public bool HasEvents => Events.Count > 0;

    public bool MostraPulsanteTuttiEventi => !MostraTuttiEventi && Events.Count > EventiIniziali;

    public string TestoMostraTuttiEventi => Loc.T("Mostra tutti ({0})", "Show all ({0})", Events.Count);

    public IRelayCommand MostraTuttiCommand => _mostraTuttiCommand ??= new RelayCommand(() => MostraTuttiEventi = true);

    public void AggiornaEventiVisibili()
    {
        OnPropertyChanged(nameof(EventiVisibili));
        OnPropertyChanged(nameof(HasEvents));
        OnPropertyChanged(nameof(MostraPulsanteTuttiEventi));
        OnPropertyChanged(nameof(TestoMostraTuttiEventi));
    }

    public bool HasGruppi => Gruppi.Count > 0 || CeQualcosaDaParte;

    public string TotalCountText { get => _totalCountText; private set => SetProperty(ref _totalCountText, value); }

    /// <summary>La precisazione sulla lettura cappata, detta sotto il numero.</summary>
    public string CapNota { get => _capNota; private set => SetProperty(ref _capNota, value); }

    public string NotaDiario { get => _notaDiario; private set => SetProperty(ref _notaDiario, value); }

    public bool IsBusy
    {
        get => _isBusy;
        set { if (SetProperty(ref _isBusy, value)) NotificaStatiVuoti(); }
    }

    public bool HasScanned
    {
        get => _hasScanned;
        set { if (SetProperty(ref _hasScanned, value)) NotificaStatiVuoti(); }
    }

    /// <summary>Pagina aperta ma lettura ancora in corso: non c'è niente da
    /// dire sugli eventi, che non sono ancora stati letti.</summary>
    public bool StaLeggendo => IsBusy && !HasScanned;

    /// <summary>Pagina aperta ma lettura mai cominciata (p.es. AutoScan
    /// spento): la vista dice di farla partire invece di mostrare quadri
    /// a zero.</summary>
    public bool NonLetto => !IsBusy && !HasScanned;

    private void NotificaStatiVuoti()
    {
        OnPropertyChanged(nameof(StaLeggendo));
        OnPropertyChanged(nameof(NonLetto));
    }

    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    public int TotalCount
    {
        get => _totalCount;
        set => SetProperty(ref _totalCount, value);
    }

    public int AttentionCount
    {
        get => _attentionCount;
        set => SetProperty(ref _attentionCount, value);
    }

    public int InnocuousCount
    {
        get => _innocuousCount;
        set => SetProperty(ref _innocuousCount, value);
    }

    private int _reviewCount;
    public int ReviewCount { get => _reviewCount; set => SetProperty(ref _reviewCount, value); }

    private (int guardare, int volte, int sistemare) _daGuardare;
    /// <summary>Gli errori da guardare, quante volte si sono presentati e
    /// quanti sono da sistemare, sui gruppi non sistemati e non messi da
    /// parte.</summary>
    internal (int guardare, int volte, int sistemare) DaGuardareDellaPagina => _daGuardare;
    /// <summary>La stessa misura sui conti degli ultimi errori, per una
    /// pagina che si apre senza rileggere.</summary>
    public static int UltimiDaGuardare => ErroriQuadro.UltimiDaControllare.Errori;
    public static int UltimiDaSistemare => ErroriQuadro.UltimiDaControllare.DaSistemare;
    public static event Action? DaGuardareCambiato;
    static EventLogViewModel()
        => ErroriQuadro.AvvisaCambiato = () => DaGuardareCambiato?.Invoke();

    private DateTime? _lettiAlle;

    public IAsyncRelayCommand ScanCommand => scanCommand ??= new AsyncRelayCommand(ScanAsync);
    private AsyncRelayCommand? scanCommand;

    public string TitoloRiassunto => TitoloDelRiassunto(HasScanned, IsBusy, TotalCount, AttentionCount,
        GruppiAncoraDaFare(Gruppi));

    /// <summary>Le famiglie che chiedono qualcosa ancora oggi: non sistemate
    /// e non messe da parte.</summary>
    internal static int GruppiAncoraDaFare(IEnumerable<GruppoErrori> gruppi)
        => gruppi.Count(g => !g.Sistemato && !g.Ignorato);

    public string RigaRiassunto => RigaDelRiassunto(HasScanned, _daGuardare.guardare, _daGuardare.volte, _daGuardare.sistemare);

    /// <summary>Testo del riquadro dopo una lettura: mai "nessun errore" a
    /// sistema non letto (NOTE-0108).</summary>
    internal static string RigaDelRiassunto(bool letto, int errori, int volte, int daSistemare)
    {
        if (!letto) return "";
        string b = ErroriQuadro.ErroriEVolte(errori, volte);
        // Assumes ErroriEVolte never returns an empty string; b[0] would throw on empty.
        b = char.ToUpper(b[0], Loc.CulturaDeiNumeri) + b[1..];
        if (errori > 0 && daSistemare > 0)
            b += " · " + Loc.N(daSistemare, "1 da sistemare", "{0} da sistemare",
                                     "1 needs fixing", "{0} need fixing");
        return b;
    }

    internal static string TitoloDelRiassunto(bool letto, bool occupato, int totale, int daSistemare,
                                              int siRipetono)
    {
        if (!letto)
            return occupato
                ? Loc.T("BraleTra sta leggendo il registro eventi di Windows",
                        "BraleTra is reading the Windows event log")
                : Loc.T("Il registro eventi di Windows non è stato letto",
                        "The Windows event log hasn't been read");

        if (daSistemare > 0)
            return Loc.N(daSistemare,
                "1 errore da sistemare",
                "{0} errori da sistemare",
                "1 error needs fixing",
                "{0} errors need fixing");

        if (siRipetono > 0)
            return Loc.N(siRipetono,
                "Un errore si ripete",
                "{0} errori si ripetono",
                "One error keeps coming back",
                "{0} errors keep coming back");

        if (totale > 0)
            return Loc.T("Errori di Windows: {0}", "Windows errors: {0}", TestiVitali.ErroriInSetteGiorni(totale));

        return Loc.T("Nessun errore da segnalare", "No errors to report");
    }

    /// <summary>
    /// Cosa c'è sotto il titolo: dopo una lettura riga strutturale fissa
    /// (errori · da sistemare · quando letto); prima di averne una, il
    /// testo a parole dell'attesa o in corso.
    /// </summary>
    public string SottoRiassunto
    {
        get
        {
            if (!HasScanned)
                return IsBusy ? Loc.T("La prima volta ci vuole qualche secondo.", "The first time takes a few seconds.") : StatusText ?? "";
            var parti = new List<string>
            {
                TestiVitali.ErroriInSetteGiorni(TotalCount),
                AttentionCount == 0 ? Loc.T("nessuno da sistemare", "none need fixing")
                            : Loc.N(AttentionCount,
                                "{0} da sistemare",
                                "{0} da sistemare",
                                "{0} needs fixing",
                                "{0} need fixing"),
            };
            if (_lettiAlle.HasValue)
                parti.Add(Loc.T("letti alle {0:HH:mm}", "read at {0:HH:mm}", _lettiAlle.Value));
            return string.Join(" · ", parti);
        }
    }

    /// <summary>
    /// Il livello del riquadro: "sconosciuto" prima della lettura, poi
    /// misurato sui gruppi da guardare e da sistemare.
    /// </summary>
    public string LivelloRiassunto
        => HasScanned ? LivelloDegliErrori(_daGuardare.guardare, _daGuardare.sistemare) : "sconosciuto";

    public static string LivelloDegliErrori(int daGuardare, int daSistemare)
        => daGuardare < 0 ? "informazione" : daSistemare > 0 ? "da-sistemare" : daGuardare > 0 ? "da-guardare" : "ok";

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName is nameof(HasScanned) or nameof(IsBusy)
            or nameof(TotalCount) or nameof(AttentionCount) or nameof(ReviewCount) or nameof(StatusText))
        {
            // L'ora della lettura: quando la pagina riceve i numeri buoni.
            if ((e.PropertyName is nameof(HasScanned) or nameof(IsBusy)) && HasScanned && !IsBusy)
                _lettiAlle = DateTime.Now;
            OnPropertyChanged(nameof(TitoloRiassunto));
            OnPropertyChanged(nameof(RigaRiassunto));
            OnPropertyChanged(nameof(SottoRiassunto));
            OnPropertyChanged(nameof(LivelloRiassunto));
        }
    }

    /// <summary>Se si guarda solo dagli errori successivi a un momento scelto.</summary>
    public bool LineaDiBaseAttiva => LineaDiBaseErrori.Attiva;

    /// <summary>Se i registri di Windows si possono svuotare da qui.</summary>
    public bool PuoSvuotareRegistri => PuoSvuotare(_pcGestito);

    /// <summary>Come <see cref="AutoScanService.PuoEseguire"/>: sapere che il
    /// PC è gestito non è vietare.</summary>
    public static bool PuoSvuotare(bool? pcGestito)
        => true;

    /// <summary>L'avviso per un computer gestito da un'organizzazione, detto accanto al pulsante.</summary>
    public string AvvisoSvuotare => AvvisoPerIlPcGestito(_pcGestito);

    /// <inheritdoc cref="AutoScanService.AvvisoPerLeImpostazioni"/>
    public static string AvvisoPerIlPcGestito(bool? pcGestito)
        => pcGestito != true ? ""
           : Loc.T("Questo computer è gestito da un'organizzazione: i registri di Windows servono anche a chi lo amministra, e un suo criterio può impedire di svuotarli.",
                   "This computer is managed by an organization: the Windows logs are also used by whoever administers it, and one of its policies may prevent clearing them.");

    public string SpiegazioneSenzaErrori
        => TestiVitali.FraseErroriInSetteGiorni(0) + ".";

    /// <summary>Il paragrafo "Si guarda tutto … / Si guarda solo da …":
    /// dice da quando si contano gli errori.</summary>
    public string LineaDiBaseTesto
    {
        get
        {
            DateTime? da = LineaDiBaseErrori.Da;
            return da is { } d
                ? Loc.T("Si guarda solo da {0}: gli errori di prima non contano più, in nessuna schermata. Il registro eventi di Windows è intatto.", "Only errors from {0} onwards are counted: earlier ones no longer count, on any screen. The Windows event log is untouched.", d.ToString(Loc.FormatoData("dd/MM/yyyy HH:mm"), Loc.CulturaDelleDate))
                : Loc.T("Si guarda tutto quello che Windows ha registrato negli ultimi 7 giorni.", "Everything Windows recorded in the last 7 days is looked at.");
        }
    }

    /// <summary>Dopo una svolta (guarda-da-ora / guarda-tutto / svuota): cosa
    /// è successo, appena sotto la linea di base.</summary>
    public string LineaDiBaseEsito
    {
        get => _lineaDiBaseEsito;
        set => SetProperty(ref _lineaDiBaseEsito, value);
    }

    private void AggiornaLineaDiBase()
    {
        OnPropertyChanged(nameof(LineaDiBaseAttiva));
        OnPropertyChanged(nameof(LineaDiBaseTesto));
        OnPropertyChanged(nameof(SpiegazioneSenzaErrori));
    }

    /// <summary>
    /// La rimisura dei registri da segnalare dopo ogni cambio della linea
    /// di base o uno svuotamento, perché le altre schermate rifacciano i conti.
    /// </summary>
    internal static string RimisuraDeiRegistri => AggiornamentoDopoCura.Rimisura("registri");

    public async Task GuardaDaOraAsync()
    {
        LineaDiBaseErrori.GuardaDaOra();
        // Other screens are told before the rescan so they recount with the new baseline.
        CureEventi.Segnala(RimisuraDeiRegistri);
        LineaDiBaseEsito = Loc.T("Da adesso in poi. Per tornare a vedere tutto c'è il pulsante accanto.", "From now on. To see everything again, use the button next to it.");
        AggiornaLineaDiBase();
        await ScanAsync();
    }

    public async Task GuardaTuttoAsync()
    {
        LineaDiBaseErrori.GuardaTutto();
        CureEventi.Segnala(RimisuraDeiRegistri);
        LineaDiBaseEsito = "";
        AggiornaLineaDiBase();
        await ScanAsync();
    }

    /// <summary>
    /// Svuota i registri di Windows: prima ne viene salvata una copia
    /// (vedi <see cref="LineaDiBaseErrori"/>).
    /// </summary>
    public async Task SvuotaRegistriAsync()
    {
        IsBusy = true;
        StatusText = Loc.T("Windows salva una copia dei registri e li svuota: per qualche secondo il computer può rallentare…", "Windows is saving a copy of the logs and clearing them: the computer may slow down for a few seconds…");
        LineaDiBaseErrori.EsitoSvuotamento esito;
        // IsBusy is released before the message and the rescan, because ScanAsync returns at once
        // while busy.
        try { esito = await Task.Run(LineaDiBaseErrori.SvuotaRegistriDiWindows); }
        finally { IsBusy = false; }

        CureEventi.Segnala(RimisuraDeiRegistri);
        // The outcome is shown whether clearing worked or not, and the page is read again either
        // way.
        LineaDiBaseEsito = esito.Riuscito
            ? Loc.T("Registri svuotati. Una copia di com'erano è in {0}: si apre col Visualizzatore eventi.", "Logs cleared. A copy of how they were is in {0}: it opens with Event Viewer.", esito.CartellaCopie)
            : Loc.T("Non è stato possibile svuotare i registri, e non è stato toccato niente: {0}", "The logs couldn't be cleared, and nothing was touched: {0}", esito.Errore);
        AggiornaLineaDiBase();
        await ScanAsync();
    }

    private async Task ScanAsync()
    {
        // A second request while busy is dropped, not queued: the commands and the page refresh
        // can all reach here at the same time.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        StatusText = Loc.T("Lettura del registro eventi di Windows…", "Reading the Windows event log…");

        try
        {
            (List<SystemEvent> lista, List<GruppoErrori> gruppi, string nota, int grezzi) =
                await Task.Run(() =>
                {
                    var lista = LeggiEventi != null
                        ? LeggiEventi(7, 100)
                        : _service.GetRecentErrors(7, 100);
                    var gruppi = ErroriQuadro.GruppiDellaPagina(lista,
                        nomeInterno: _catalogo != null ? new Func<string, string>(_catalogo.NomeInternoServizio) : null).ToList();
                    // Root causes are looked for only on real reads with a catalogue; a failure
                    // here is logged and the scan goes on without them, except for running out of
                    // memory.
                    if (LeggiEventi == null && _catalogo != null)
                    {
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        try
                        {
                            int colpite =
                                CausaRadiceLettore.ApplicaAiGruppi(gruppi, lista,
                                    c => RimedioPerLaCausa(c));
                            Log.Info("causa-radice",
                                $"cause trovate: {colpite} in {sw.ElapsedMilliseconds} ms");
                        }
                        catch (Exception eCausa) when (eCausa is not OutOfMemoryException)
                        {
                            Log.Warn("causa-radice", "catena non letta: " + eCausa.GetType().Name);
                        }
                    }
                    string nota;
                    // A diary that cannot be loaded only loses its note and does not stop the
                    // scan.
                    try { nota = ErroriQuadro.NotaDiario(_diario.Load()); }
                    catch { nota = ""; }
                    int totale = ContaErrori != null ? ContaErrori()
                        : LeggiEventi != null ? lista.Count
                        : EventLogService.ErroriDellaSettimana();

                    // Reset before reading so that a failure leaves the state unknown instead of
                    // the value from the previous scan.
                    _pcGestito = null;
                    try { _pcGestito = RegolaDellAzione.LeggiGestito(); } catch { }

                    return (lista, gruppi, nota, totale);
                });

            OnPropertyChanged(nameof(PuoSvuotareRegistri));

            // The results are copied into the bound collections after the background task, so the
            // collections are only changed from the thread that awaited.
            Events.Clear();
            foreach (SystemEvent item in lista) Events.Add(item);
            AggiornaEventiVisibili();
            // The raw groups and events must be set before ApplicaStatoAiGruppi, which reads both
            // to rebuild the list and the counts.
            _gruppiGrezzi = gruppi;
            _eventiRecenti = lista;
            ApplicaStatoAiGruppi();
            NotaDiario = nota;
            // HasScanned is set after the counts so that the first notification of a finished read
            // already sees the new numbers.
            HasScanned = true;
            if (ContaErrori == null && LeggiEventi == null)
                MostraGiornoPerGiorno(EventLogService.UltimiErroriPerGiorno, DateTime.Now);

            // A negative total from the counter means the week could not be counted, and the page
            // falls back to the length of the list it read.
            int mostrati = grezzi >= 0 ? grezzi : lista.Count;
            // Tetto visibile (NOTE-0152): il conto degli errori della settimana oltre
            // il tetto dice "molti" e basta; l'elenco che sta sotto mostra 100.
            bool tagliato = lista.Count >= 100 && mostrati > lista.Count;
            TotalCount = mostrati;
            // With no weekly total, the text comes from the capped list, and the note below says
            // the count stops at 100.
            TotalCountText = grezzi >= 0 ? mostrati.ToString() : ErroriQuadro.Conteggio(lista.Count, 100);
            CapNota = tagliato
                ? Loc.T("l'elenco qui sotto mostra i {0} più recenti", "the list below shows the {0} most recent", 100)
                : grezzi < 0 && lista.Count >= 100
                    ? Loc.T("il conteggio si ferma a {0}", "the count stops at {0}", 100)
                    : "";
            ScriviLaRigaDiStato();
        }
        catch (Exception ex)
        {
            StatusText = MessaggioDiErrore.PerLUtente("eventi", "lettura del registro eventi di Windows", ex);
        }
        finally
        {
            // IsBusy always drops, even on failure, so later scans and re-judgements are not
            // blocked for good.
            IsBusy = false;
            OnPropertyChanged(nameof(HasGruppi));
        }
    }

    /// <summary>Mostra anche i gruppi messi da parte.</summary>
    public bool MostraIgnorati
    {
        get => _mostraIgnorati;
        set
        {
            if (_mostraIgnorati == value) return;
            _mostraIgnorati = value;
            OnPropertyChanged(nameof(MostraIgnorati));
            ApplicaStatoAiGruppi();
        }
    }

    public int QuantiIgnorati
    {
        get => _quantiIgnorati;
        private set
        {
            if (_quantiIgnorati == value) return;
            _quantiIgnorati = value;
            OnPropertyChanged(nameof(QuantiIgnorati));
            OnPropertyChanged(nameof(CeQualcosaDaParte));
            OnPropertyChanged(nameof(TestoMostraIgnorati));
        }
    }

    public bool CeQualcosaDaParte => _quantiIgnorati > 0;

    /// <summary>Lettore sostitutivo degli eventi (giorni, massimo), per le prove.</summary>
    internal Func<int, int, List<SystemEvent>>? LeggiEventi { get; set; }

    /// <summary>Conteggio sostitutivo degli errori, per le prove.</summary>
    internal Func<int>? ContaErrori { get; set; }

    private void ScriviLaRigaDiStato()
    {
        if (!HasScanned) return;
        StatusText = ErroriQuadro.RigaDiStato(TotalCount, AttentionCount, ReviewCount);
    }

    /// <summary>La chiave del rimedio per una causa, solo se il catalogo la conosce.</summary>
    private string RimedioPerLaCausa(Cambiamento c)
    {
        string chiave = CausaRadice.ChiaveDelRimedio(c);
        return _catalogo?.Trova(chiave) == null ? "" : chiave;
    }

    /// <summary>
    /// Riporta sui gruppi lo stato salvato (urgente, messo da parte,
    /// sistemato) e ricalcola elenco e conti della pagina.
    /// </summary>
    private void ApplicaStatoAiGruppi()
    {
        // Ordinal comparison: group keys are matched exactly, case included.
        var chiaviSistemate = new HashSet<string>(StringComparer.Ordinal);
        // «Mostra messi da parte» ridà solo l'elenco: il conto lì sotto
        // si conta sempre.
        foreach (GruppoErrori g in _gruppiGrezzi)
        {
            g.Urgente = _stato.EUrgente(g.Chiave);
            g.Ignorato = _stato.EIgnorato(g.Chiave);
            Risoluzione? automatico = _catalogo?.Trova(g.Risoluzione);
            g.EtichettaRisolvi = automatico != null ? automatico.Etichetta : "";
            var sistematura = _stato.SistematoDi(g.Chiave);
            bool ricaduta = StatoErroriService.ERicaduta(sistematura, g.UltimoEvento);
            // No saved fix gives the default date.
            g.SistematoIl = sistematura?.Quando ?? default;
            g.Ricaduta = ricaduta;
            // A relapse, meaning an event after the fix, means the group needs work again.
            g.Sistemato = sistematura != null && !ricaduta;
            if (g.Sistemato)
            {
                chiaviSistemate.Add(g.Chiave);
                // An outcome already on the group is kept; the saved text only fills an empty one.
                if (g.Esito.Length == 0)
                {
                    g.Riuscita = true;
                    g.Esito = sistematura!.Esito;
                }
            }
        }
        // Non sistemati avanti, poi urgenti, poi da sistemare prima dei da
        // guardare e degli altri, a parità il più frequente.
        var grezziPerGruppi = _mostraIgnorati ? _gruppiGrezzi : _gruppiGrezzi.Where(g => !_stato.EIgnorato(g.Chiave));
        var ordinati = InOrdineDiValutazione(grezziPerGruppi);
        Gruppi.Clear();
        foreach (GruppoErrori g in ordinati) Gruppi.Add(g);

        OnPropertyChanged(nameof(TitoloRiassunto));
        OnPropertyChanged(nameof(RigaRiassunto));

        // Anche i riquadri guardano la pezza (NOTE-0108): i conti non
        // cambiano da soli quando un gruppo è sistemato e la pagina non
        // viene riletta. Chi sistema, smette di comparire.
        bool NonSistemato(SystemEvent e)
            => !chiaviSistemate.Contains(ErroriQuadro.ChiaveDi(e)) && !_stato.EIgnorato(ErroriQuadro.ChiaveDi(e));
        // Counts add up repetitions, and groups that are fixed or set aside drop out of attention
        // and review so the tiles match the list.
        AttentionCount = Volte(_eventiRecenti, e => e.Assessment == "attenzione" && NonSistemato(e));
        InnocuousCount = Volte(_eventiRecenti, e => e.Assessment == "innocuo");
        ReviewCount = Volte(_eventiRecenti, e => e.Assessment == "verifica" && NonSistemato(e));
        QuantiSistemati = _eventiRecenti.Count(e => chiaviSistemate.Contains(ErroriQuadro.ChiaveDi(e)));
        QuantiIgnorati = _gruppiGrezzi.Count(g => _stato.EIgnorato(g.Chiave));
        bool delResto(GruppoErrori g) => g.SistematoDavvero || _stato.EIgnorato(g.Chiave);
        _daGuardare = ErroriQuadro.DaGuardare(Gruppi, delResto);
        // Published for pages that open without reading again.
        ErroriQuadro.PubblicaDaControllare(_daGuardare.guardare, _daGuardare.volte, _daGuardare.sistemare);
        OnPropertyChanged(nameof(RigaRiassunto));
        OnPropertyChanged(nameof(LivelloRiassunto));
        OnPropertyChanged(nameof(HasGruppi));
        ScriviLaRigaDiStato();
    }

    /// <summary>
    /// Le occorrenze della famiglia (NOTE-0112): così le righe del testo
    /// combaciano col riquadro della tab.
    /// </summary>
    internal static int Volte(IEnumerable<SystemEvent> eventi, Func<SystemEvent, bool> filtro)
        => eventi?.Where(filtro).Sum(e => Math.Max(1, e.Ripetute)) ?? 0;

    /// <summary>
    /// Quanto di questa lettura resta da guardare oltre i gruppi
    /// sistemati o messi da parte (NOTE-0106).
    /// </summary>
    internal static int RigheDaGuardare(IEnumerable<GruppoErrori> gruppi,
        Func<string, bool> ignorato)
        => ErroriQuadro.DaGuardare(gruppi, g => g.SistematoDavvero || ignorato(g.Chiave)).Gruppi;

    /// <summary>
    /// I gruppi nel modo con cui la schermata li mostra (NOTE-0109), non
    /// nell'ordine d'arrivo.
    /// </summary>
    internal static IEnumerable<GruppoErrori> InOrdineDiValutazione(IEnumerable<GruppoErrori> gruppi)
        => gruppi.OrderBy(g => g.SistematoDavvero)
                 .ThenByDescending(g => g.Urgente)
                 .ThenBy(g => g.Livello == "da-sistemare" ? 0 : g.Livello == "da-guardare" ? 1 : 2)
                 .ThenByDescending(g => g.Volte);

    /// <summary>
    /// Quanti eventi letti hanno la causa già sistemata.
    /// </summary>
    public int QuantiSistemati { get => _quantiSistemati; private set { if (_quantiSistemati != value) { _quantiSistemati = value; OnPropertyChanged(nameof(QuantiSistemati)); OnPropertyChanged(nameof(TestoSistemati)); } } }
    public string TestoSistemati => _quantiSistemati switch
    {
        0 => "",
        1 => Loc.T("1 di questi ha la causa già sistemata da BraleTra: l'evento resta nel registro e, se si ripete, viene segnalato di nuovo.", "1 of these has its cause already fixed by BraleTra: the event stays in the log and, if it happens again, it's reported anew."),
        _ => Loc.T("{0} di questi hanno la causa già sistemata da BraleTra: gli eventi restano nel registro e, se si ripetono, vengono segnalati di nuovo.", "{0} of these have their cause already fixed by BraleTra: the events stay in the log and, if they happen again, they are reported anew.", _quantiSistemati),
    };

    /// <summary>Segna il gruppo come urgente, o gli toglie l'urgenza.</summary>
    public IRelayCommand<GruppoErrori?> SegnaUrgenteCommand => _segnaUrgenteCommand ??= new RelayCommand<GruppoErrori?>(g =>
    {
        if (g == null) return;
        // Toggles: asking again takes the urgency off.
        _stato.SegnaUrgente(g.Chiave, !_stato.EUrgente(g.Chiave));
        ApplicaStatoAiGruppi();
    });

    public IRelayCommand<GruppoErrori?> IgnoraCommand => _ignoraCommand ??= new RelayCommand<GruppoErrori?>(g =>
    {
        if (g == null) return;
        _stato.Ignora(g.Chiave);
        ApplicaStatoAiGruppi();
    });

    public IRelayCommand<GruppoErrori?> RipristinaCommand => _ripristinaCommand ??= new RelayCommand<GruppoErrori?>(g =>
    {
        if (g == null) return;
        _stato.Ripristina(g.Chiave);
        ApplicaStatoAiGruppi();
    });
    public IRelayCommand<GruppoErrori?> ChiediAllAssistenteCommand => _chiediAllAssistenteCommand ??= new RelayCommand<GruppoErrori?>(g =>
    {
        if (g == null) return;
        AssistenteViewModel.DepositaDomanda(Loc.T("Cosa significa l'errore di Windows “{0}” (evento {1})? È grave e cosa posso fare?", "What does the Windows error “{0}” (event {1}) mean? Is it serious and what can I do?", g.Source, g.EventId));
        _nav?.Navigate(typeof(Views.AssistentePage));
    });
    public string TestoMostraIgnorati => Loc.N(
        _quantiIgnorati,
        "Mostra l'unico messo da parte",
        "Mostra i {0} messi da parte",
        "Show the one set aside",
        "Show the {0} set aside");

    /// <summary>
    /// Applica la risoluzione del catalogo che corrisponde al gruppo.
    /// </summary>
    public IAsyncRelayCommand<GruppoErrori?> RisolviCommand => _risolviCommand ??= new AsyncRelayCommand<GruppoErrori?>(RisolviAsync);
    private IAsyncRelayCommand<GruppoErrori?>? _risolviCommand;
    private async Task RisolviAsync(GruppoErrori? g)
    {
        if (g == null || _catalogo == null || _motore == null) return;
        var r = _catalogo.Trova(g.Risoluzione);
        // A group already being worked on is not started twice.
        if (r == null || g.InLavorazione) return;

        // Un passo non aspetta in silenzio dentro la finestra (NOTE-0118).
        if (r.Modo == ModoRisoluzione.Porta) { await _motore.Applica(r); return; }

        g.InLavorazione = true;
        // Only remedies that ask for confirmation hold the page busy and show progress.
        if (r.ChiedeConferma) { IsBusy = true; StatusText = r.Titolo + "…"; }
        try
        {
            var esito = await _motore.Applica(r, riga =>
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => StatusText = riga));

            if (esito.Stato == StatoEsito.Annullata)
            {
                StatusText = esito.Testo.Length > 0 ? esito.Testo
                    : Loc.T("Annullato: non è stato toccato niente.",
                            "Canceled: nothing was touched.");
                // A cancel with no text leaves the group's earlier outcome alone.
                if (esito.Testo.Length > 0) { g.Riuscita = false; g.Esito = esito.Testo; }
                return;
            }

            g.Riuscita = esito.Riuscita;
            g.Esito = esito.Testo;
            if (r.ChiedeConferma) StatusText = esito.Testo;
            // Only a verified outcome marks the group fixed.
            if (esito.Verificata)
            {
                _stato.SegnaSistemato(g.Chiave, g.UltimoEvento, esito.Testo);
                // Sistemato sùbito nel riquadro, non al giro dopo.
                ApplicaStatoAiGruppi();
            }
        }
        finally
        {
            g.InLavorazione = false;
            if (r.ChiedeConferma) IsBusy = false;
        }
    }

    /// <summary>Errori di Windows dell'ultima settimana per giorno, per la
    /// linea del riquadro Home; giorno senza registro = null, non zero.</summary>
    public double?[] ErroriPerGiorno { get => _erroriPerGiorno; private set => SetProperty(ref _erroriPerGiorno, value); }
    private double?[] _erroriPerGiorno = Array.Empty<double?>();

    /// <summary>Le etichette dei giorni sotto il grafico.</summary>
    public string[] EtichetteGiorni { get => _etichetteGiorni; private set => SetProperty(ref _etichetteGiorni, value); }
    private string[] _etichetteGiorni = Enumerable.Repeat("", GiorniDelGrafico).ToArray();

    public string GiornoPeggiore { get => _giornoPeggiore; private set => SetProperty(ref _giornoPeggiore, value); }
    private string _giornoPeggiore = "";

    /// <summary>
    /// Both parts are needed: values that are all null, or present but all zero, hide the chart.
    /// </summary>
    public bool HaErroriPerGiorno => ErroriPerGiorno.Count(v => v.HasValue) > 0 && ErroriPerGiorno.Any(v => v > 0);

    /// <summary>Annuncio del grafico per schermo: i numeri del giorno per
    /// giorno, per chi non lo vede (NOTE-0161).</summary>
    public string NomeErroriPerGiorno
        => Loc.T("Errori di Windows, giorno per giorno negli ultimi 7 giorni: {0}",
                 "Windows errors, day by day over the last 7 days: {0}",
                 string.Join(", ", EtichetteGiorni.Zip(ErroriPerGiorno,
                     (e, v) => e + " " + (v is double n ? n.ToString(System.Globalization.CultureInfo.CurrentCulture)
                                                        : Loc.T("non contato", "not counted")))));

    /// <summary>
    /// Parte pura e provabile a parte: i giorni solari fino a oggi, con
    /// etichetta e valore (NOTE-0113). Un giorno senza errori vale zero;
    /// un giorno prima dell'inizio del conto, o un registro che non si
    /// legge, resta null.
    /// </summary>
    internal static (double?[] valori, string[] etichette) Giorni(
        IReadOnlyDictionary<DateTime, int>? perGiorno, DateTime? dal, DateTime adesso, int giorni = 7)
    {
        var valori = new double?[giorni];
        var etichette = new string[giorni];
        // The window ends today and reaches back giorni-1 calendar days: with adesso on the 10th
        // and giorni 7, inizio is the 4th and the slots run 4th..10th, the last labelled "today".
        DateTime inizio = adesso.Date.AddDays(-(giorni - 1));
        for (int i = 0; i < giorni; i++)
        {
            DateTime g = inizio.AddDays(i);
            etichette[i] = g == adesso.Date ? Loc.T("oggi", "today") : g.ToString(Loc.FormatoData("ddd dd"), Loc.CulturaDelleDate);
            // A day before the start of the count, a null dictionary or a null start leaves the
            // slot null rather than zero, so the chart shows "not counted" instead of a false
            // zero.
            if (perGiorno == null || dal == null || g < dal.Value.Date) continue;
            // A day inside the count with no entry is a real zero.
            valori[i] = perGiorno.TryGetValue(g, out int n) ? n : 0;
        }
        return (valori, etichette);
    }

    /// <summary>Riga sotto il grafico: il giorno con più errori, se ce n'è
    /// almeno uno.</summary>
    internal static string FraseDelGiornoPeggiore(double?[] valori, string[] etichette)
    {
        // Starting at -1 with max 0 means an all-zero or all-null series gives no sentence; on a
        // tie the earliest day wins because only a strictly greater value moves it.
        int peggiore = -1;
        double max = 0;
        for (int i = 0; i < valori.Length; i++)
            if (valori[i] is double v && v > max) { max = v; peggiore = i; }
        if (peggiore < 0) return "";
        // The count goes in as {0} and the day label as {1}, so the singular text can say "once"
        // without the number.
        return Loc.N((int)max,
                     "il giorno peggiore: {1}, 1 volta",
                     "il giorno peggiore: {1}, {0} volte",
                     "worst day: {1}, once",
                     "worst day: {1}, {0} times",
                     etichette[peggiore]);
    }

    private void MostraGiornoPerGiorno(
        (IReadOnlyDictionary<DateTime, int>? perGiorno, DateTime? dal) conto, DateTime adesso)
    {
        (double?[] valori, string[] etichette) = Giorni(conto.perGiorno, conto.dal, adesso);
        ErroriPerGiorno = valori;
        EtichetteGiorni = etichette;
        GiornoPeggiore = FraseDelGiornoPeggiore(valori, etichette);
        OnPropertyChanged(nameof(HaErroriPerGiorno));
        OnPropertyChanged(nameof(NomeErroriPerGiorno));
    }
}
