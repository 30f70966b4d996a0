/*
 * Bindable state and start-up wiring for the dashboard: backing fields, computed display
 * properties, the cached snapshot that fills the screen before live readings arrive, and the
 * reactions to cure events. The constructor stores the services, builds a one-second timer,
 * applies the cached snapshot, hooks the area and cure events, and postpones the first live reads
 * until after the first frame. SaveCurrentStateToCache writes the reverse snapshot and strips
 * loading placeholders so they never come back on the next start. Pause, Resume and Dispose only
 * stop or restart the timer and the background reads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Models;
using BraleTra.Services;

namespace BraleTra.ViewModels;

public partial class DashboardViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Starts at -1, a value no count can take, so it cannot be mistaken for a real zero.
    /// </summary>
    private int _startupDaAlleggerireCache = -1;

    private int _erroriSettimanaCache = -1;

    private double _secondiAvvioCache = -1;

    private int _lastPersistedHealthScore = -1;

    private string _loadingStatus = "";
    /// <summary>
    /// ApplyCachedState clears this as soon as any snapshot loads, even one with only some fields
    /// filled.
    /// </summary>
    private bool _isFirstLoad = true;
    private string _cacheFreshness = "";

    /// <summary>
    /// Filled from the snapshot's SavedAt by DashboardCacheService.FreshnessText when the cached
    /// state is applied.
    /// </summary>
    public string CacheFreshness
    {
        get => _cacheFreshness;
        set => SetProperty(ref _cacheFreshness, value);
    }

    /// <summary>
    /// The localized loading text starts with "Caricamento" or "Loading", which NotPlaceholder
    /// turns into an empty string, so it is never written to the cache.
    /// </summary>
    private string _cpuName = Loc.T("Caricamento…", "Loading…");
    /// <summary>
    /// A lone "-" also counts as a placeholder in NotPlaceholder and is saved as empty.
    /// </summary>
    private string _cpuUsageText = "-";
    private string _cpuTempText = "-";
    private string _cpuCores = "-";
    private string _cpuClockText = "-";

    private string _ramUsageText = "";
    private string _ramDetailText = "-";

    private string _healthScoreText = "-";
    private string _healthRating = Loc.T("Analisi…", "Analyzing…");
    private Brush _healthColor = NeutralBrush;
    private string _lastUpdate = "";

    private string _statUptime = "-";
    private string _statFreeSpace = "-";
    private string _statCleanable = "-";

    private Brush _cpuArcColor = AccentBrush;
    private Brush _ramArcColor = AccentBrush;
    private Brush _mainDiskArcColor = NeutralBrush;

    /// <summary>
    /// Loc.T gets the Windows drive letter as a format argument, so both texts name that drive from
    /// the start.
    /// </summary>
    private string _mainDiskLabel = Loc.T("Disco {0}", "Drive {0}", DiscoDiWindows.Lettera);
    private string _diskCardTitle = Loc.T("Utilizzo disco {0}", "Drive {0} usage", DiscoDiWindows.Lettera);
    private Brush _optimizationsBrush = NeutralBrush;
    private Brush _avvioBrush = NeutralBrush;
    private Brush _logErrorsBrush = NeutralBrush;
    private Brush _backupBrush = NeutralBrush;

    /// <summary>
    /// Like the other loading texts, this is dropped by NotPlaceholder if the real summary has not
    /// arrived before the cache is saved.
    /// </summary>
    private string _systemSummary = Loc.T("Caricamento informazioni di sistema…", "Loading system information…");
    private string _cpuTempLabel = "-";
    private string _cpuCoreThread = "-";
    private string _cpuFreqCurrent = "-";
    private string _gpuName = Loc.T("Caricamento…", "Loading…");
    private string _winVersion = Loc.T("Caricamento…", "Loading…");
    private string _lastBootText = "-";
    private string _antivirusNome = "";
    private string _antivirusText = "-";
    private string _bitlockerText = "-";
    private string _pendingUpdatesText = Loc.T("verifica…", "checking…");
    private string _powerType = Loc.T("Caricamento…", "Loading…");
    private string _monitorsText = "-";
    private string _audioDevice = "-";
    private string _batteryStatus = "-";

    private DateTime _viewModelCreatedAt = DateTime.Now;

    public ObservableCollection<HealthTip> HealthTips { get; } = new();
    public ObservableCollection<HealthTip> Alerts { get; } = new();

    /// <summary>
    /// Read by AggiornaVoceChePesa to find the score item that costs the most points.
    /// </summary>
    public ObservableCollection<VocePunteggio> VociPunteggio { get; } = new();

    private string _riepilogoPunteggio = "";

    /// <summary>
    /// Replaced wholesale from the cached snapshot and copied back into it on save; every change
    /// also raises MainDiskSizeText.
    /// </summary>
    public ObservableCollection<DiskInfo> Disks { get; } = new();
    public ObservableCollection<SystemInfoService.PrinterDevice> Printers { get; } = new();

    private string _statusHeadline = "";
    private string _protectionText = "-";
    private string _lastBackupShort = "-";
    private string _optimizationsText = "-";
    private string _startupCountText = "-";
    private string _logErrorsText = "-";

    private int _ultimoPunteggio = -1;
    private string _frasePunti = "";
    private string _fraseBackup = "";
    private string _giudizioSenzaCoda = "";

    private List<CosaDaGuardare> _informazioni = [];

    private readonly Dictionary<string, string> _frasiDeiGuai = new();

    private List<(string Chiave, bool Aperto, string Frase)> _guaiElenco = [];

    private string _restorePointsText = "-";
    private string _diskFreeGbText = "";
    private string _diskTotalGbText = "";
    private Brush _restorePointsBrush = NeutralBrush;
    private Brush _pendingUpdatesBrush = NeutralBrush;
    private string _consigliOkTesto = "";
    private string _voceChePesa = "";
    private string _voceChePesaDettaglio = "";
    private string _avvioVitale = "";
    private string _avvioVitaleNota = "";
    private string _erroriVitale = "";
    private string _erroriVitaleNota = "";
    private string _backupVitale = "";
    private string _backupVitaleNota = "";
    private string _tendenzaDeltaText = "";
    private string _tendenzaFrase = "";
    private string _tendenzaAttesa = "";

    public ObservableCollection<SchedaDiagnosi> Consigli { get; } = new();

    /// <summary>
    /// Guards the three flags of the post-cure loop. The event handler and the dispatcher loop both
    /// take it, so a request can never be lost between the loop's final check and its exit.
    /// </summary>
    private readonly object _serraturaDopoCura = new();
    private double?[] _serieVoto = Array.Empty<double?>();
    private double?[] _serieSpazio = Array.Empty<double?>();
    /// <summary>
    /// NaN, not zero, until a capacity is known.
    /// </summary>
    private double _capacitaSpazio = double.NaN;
    private string _coloreVoto = "Testo3";
    private IReadOnlyList<CardInEvidenza> _evidenze = Array.Empty<CardInEvidenza>();
    private string _improntaDelResoconto = "";
    private int _votoRegistrato = -1;

    public Avanzamento Avanzamento { get; } = new();

    private int _punteggioNellaFotografia = -1;
    /// <summary>
    /// Ordinal set; AggiornaConsigli checks it for "diario del computer" before calling
    /// ParteArrivata, to learn whether that reading had been flagged as late.
    /// </summary>
    private readonly HashSet<string> _partiScadute = new(StringComparer.Ordinal);
    private DateTime _quadroTrattenutoDal = DateTime.MinValue;
    private int _erroriMostrati = -1;
    private int _puntiMostrati = -1;
    private int _aggiornamentiMostrati = -1;
    private readonly Dictionary<string, int> _coseViste = new(StringComparer.Ordinal);
    private List<(string, int)> _coseVisibili = [];

    public ObservableCollection<SchedaDaFare> SchedeDaFare { get; } = new();

    private readonly HashSet<string> _tempiScritti = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts filled with eleven tile keys, compared ordinally.
    /// </summary>
    private readonly HashSet<string> _tessereInLettura = new(StringComparer.Ordinal)
    {
        "spazio", "salute-disco", "memoria", "avvio", "protezione", "pulizia",
        "accensione", "aggiornamenti", "backup", "ripristino", "errori"
    };
    private int _coseDaGuardare = -1;
    private string _pulsanteInizia = "";
    private string _fraseUmana = "";
    private string _pastigliaConto = "";
    private string _livelloConto = "sconosciuto";
    private string _avanzamentoTesto = "";
    private string _lettiAlle = "";
    private string _rigaMisurato = Loc.T("Stato del computer · misura in corso", "Computer status · measuring");

    public ObservableCollection<StatoInBreve> StatiInBreve { get; } = new();

    private string _livelloSpazio = "sconosciuto";
    private string _livelloMemoria = "sconosciuto";
    private string _livelloAvvio = "sconosciuto";
    private string _etichettaSpazio = Loc.T("Spazio libero", "Free space");
    private string _saluteDiscoValore = "";
    private string _saluteDiscoDettaglio = "";
    private string _livelloSaluteDisco = "sconosciuto";
    private string _protezioneValore = "";
    private string _protezioneDettaglio = "";
    private string _protezioneDettaglioBreve = "";

    private double _memoriaDelGiorno = -1;
    private string _memoriaNotaTessera = "";
    /// <summary>
    /// Built once from an empty IngressiDelleSpie, so the lights exist before any reading.
    /// </summary>
    private IReadOnlyList<SpiaDelloStato> _spie = SpieDelloStato.Componi(new IngressiDelleSpie());

    public string VoceChePesa
    {
        get => _voceChePesa;
        private set => SetProperty(ref _voceChePesa, value);
    }

    public string VoceChePesaDettaglio
    {
        get => _voceChePesaDettaglio;
        private set => SetProperty(ref _voceChePesaDettaglio, value);
    }

    /// <summary>
    /// True only when AggiornaVoceChePesa found an item to show; the two texts above are empty
    /// otherwise.
    /// </summary>
    public bool VoceChePesaCE
    {
        get => _voceChePesaCE;
        private set => SetProperty(ref _voceChePesaCE, value);
    }

    /// <summary>
    /// Of the measured, non-excluded items below 100%, the one with the lowest percentage wins. For
    /// example, items at 80, 45 and 100 give the 45 one. If none is left, the flag goes false and
    /// both texts are cleared.
    /// </summary>
    private void AggiornaVoceChePesa()
    {
        var voce = VociPunteggio
            .Where(v => v.Misurata && !v.Esclusa && v.Percentuale < 100)
            .OrderBy(v => v.Percentuale)
            .FirstOrDefault();
        if (voce == null)
        {
            VoceChePesaCE = false;
            VoceChePesa = "";
            VoceChePesaDettaglio = "";
            return;
        }
        VoceChePesaCE = true;
        VoceChePesa = voce.Nome;
        VoceChePesaDettaglio = voce.Impatto;
    }

    /// <summary>
    /// Splits DiskFreeGbText into its number and unit; each getter parses the text again on every
    /// read.
    /// </summary>
    public string SpazioCifra => TestiVitali.CifraEUnita(DiskFreeGbText).Item1;
    public string SpazioUnita => TestiVitali.CifraEUnita(DiskFreeGbText).Item2;

    /// <summary>
    /// While _memoriaDelGiorno is still -1, the raw RamUsageText is used. From 0 upward,
    /// NumeroGrandeDellaMemoria combines RamUsage with that daily value and TestiVitali formats it
    /// as a percentage.
    /// </summary>
    private string MemoriaGrande => _memoriaDelGiorno >= 0
        ? TestiVitali.MemoriaPercento(NumeroGrandeDellaMemoria(RamUsage, _memoriaDelGiorno))
        : RamUsageText;

    /// <summary>
    /// Computed from the current score on each read, with no backing field.
    /// </summary>
    public string LivelloDelQuadro => SemaforoStato.Fascia(SaluteCorrente.Punteggio);

    public string MemoriaCifra => TestiVitali.CifraEUnita(MemoriaGrande).Item1;
    public string MemoriaUnita => TestiVitali.CifraEUnita(MemoriaGrande).Item2;
    public string AvvioCifra => TestiVitali.CifraEUnita(AvvioVitale).Item1;
    public string AvvioUnita => TestiVitali.CifraEUnita(AvvioVitale).Item2;
    /// <summary>
    /// Picks the programs wording from the number part of AvvioVitale.
    /// </summary>
    public string AvvioUnitaTessera => TestiVitali.UnitaProgrammi(AvvioCifra);
    public string ErroriCifra => TestiVitali.CifraEUnita(ErroriVitale).Item1;
    public string ErroriUnita => TestiVitali.CifraEUnita(ErroriVitale).Item2;
    public string BackupCifra => TestiVitali.CifraEUnita(BackupVitale).Item1;
    public string BackupUnita => TestiVitali.CifraEUnita(BackupVitale).Item2;

    /// <summary>
    /// These getters have no fields of their own, so WPF learns of changes only from these explicit
    /// notifications. The setters of AvvioVitale, ErroriVitale and BackupVitale call this, and the
    /// spazio and memoria pairs are raised along with them.
    /// </summary>
    private void NotificaCifreVitali()
    {
        OnPropertyChanged(nameof(SpazioCifra));
        OnPropertyChanged(nameof(SpazioUnita));
        OnPropertyChanged(nameof(MemoriaCifra));
        OnPropertyChanged(nameof(MemoriaUnita));
        OnPropertyChanged(nameof(AvvioCifra));
        OnPropertyChanged(nameof(AvvioUnita));
        OnPropertyChanged(nameof(AvvioUnitaTessera));
        OnPropertyChanged(nameof(ErroriCifra));
        OnPropertyChanged(nameof(ErroriUnita));
        OnPropertyChanged(nameof(BackupCifra));
        OnPropertyChanged(nameof(BackupUnita));
        NotificaGliStati();
    }

    public string AvvioVitale
    {
        get => _avvioVitale;
        // Notifies only when SetProperty reports a real change, so assigning the same text does
        // not trigger the whole cascade.
        private set { if (SetProperty(ref _avvioVitale, value)) NotificaCifreVitali(); }
    }

    public string AvvioVitaleNota
    {
        get => _avvioVitaleNota;
        private set => SetProperty(ref _avvioVitaleNota, value);
    }

    public string ErroriVitale
    {
        get => _erroriVitale;
        private set { if (SetProperty(ref _erroriVitale, value)) NotificaCifreVitali(); }
    }

    public string ErroriVitaleNota
    {
        get => _erroriVitaleNota;
        private set => SetProperty(ref _erroriVitaleNota, value);
    }

    public string BackupVitale
    {
        get => _backupVitale;
        private set { if (SetProperty(ref _backupVitale, value)) NotificaCifreVitali(); }
    }

    public string BackupVitaleNota
    {
        get => _backupVitaleNota;
        private set => SetProperty(ref _backupVitaleNota, value);
    }

    public bool TendenzaSiSa
    {
        get => _tendenzaSiSa;
        private set => SetProperty(ref _tendenzaSiSa, value);
    }

    public string TendenzaDeltaText
    {
        get => _tendenzaDeltaText;
        private set => SetProperty(ref _tendenzaDeltaText, value);
    }

    public string TendenzaFrase
    {
        get => _tendenzaFrase;
        private set => SetProperty(ref _tendenzaFrase, value);
    }

    public string TendenzaAttesa
    {
        get => _tendenzaAttesa;
        private set => SetProperty(ref _tendenzaAttesa, value);
    }

    public bool TendenzaScende
    {
        get => _tendenzaScende;
        private set => SetProperty(ref _tendenzaScende, value);
    }

    /// <summary>
    /// Each call takes a new round number. After the history loads off the UI thread, a round that
    /// is no longer the latest returns, so a slow older load cannot overwrite a newer result.
    /// </summary>
    private async Task AggiornaTendenzaAsync(int punteggioDiOggi)
    {
        int giro = ++_giroTendenza;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property writes below
            // happen on the calling, UI, context.
            var storico = await Task.Run(() => _storicoSalute.Load()).ConfigureAwait(true);
            if (giro != _giroTendenza) return;

            // The same 30 is passed to Periodo further down.
            var tendenza = TendenzaSalute.Calcola(storico, punteggioDiOggi, 30);
            _tendenza = tendenza;
            NotificaGliStati();
            TendenzaSiSa = tendenza.SiSa;
            TendenzaScende = tendenza.Verso == VersoTendenza.Scende;
            // These four names are passed as literals, so the compiler will not catch a renamed
            // property.
            OnPropertyChanged("LivelloAndamento");
            OnPropertyChanged("ParolaAndamento");
            OnPropertyChanged("TendenzaUnitaTessera");
            OnPropertyChanged("TendenzaPeriodoTessera");

            // With too little history, the delta and phrase are cleared and only the waiting
            // message is shown.
            if (!tendenza.SiSa)
            {
                TendenzaDeltaText = "";
                TendenzaFrase = "";
                TendenzaAttesa = Loc.T("Serve ancora qualche giorno di misure per dire dove sta andando.",
                                       "It takes a few more days of measurements to tell where it's heading.");
                return;
            }

            TendenzaAttesa = "";
            TendenzaDeltaText = TendenzaSalute.Movimento(tendenza);
            TendenzaFrase = TendenzaSalute.Periodo(tendenza, 30);
        }
        catch (Exception ex)
        {
            // On failure the trend is marked unknown and the waiting text is cleared, but the
            // delta and phrase keep their previous values.
            Log.Warn("dashboard", "tendenza non calcolata: " + ex.Message);
            TendenzaSiSa = false;
            TendenzaAttesa = "";
        }
    }

    public bool ConsigliTuttoOk
    {
        get => _consigliTuttoOk;
        set => SetProperty(ref _consigliTuttoOk, value);
    }

    public string ConsigliOkTesto
    {
        get => _consigliOkTesto;
        set => SetProperty(ref _consigliOkTesto, value);
    }

    /// <summary>
    /// With no MeccanicoService, the diary is just marked read. Otherwise a run in progress blocks
    /// a second one, and unless forced, a run within 30 minutes of the last success is skipped.
    /// </summary>
    private void AggiornaConsigli(bool forza = false)
    {
        if (_meccanico == null)
        {
            _consigliLetti = true;
            return;
        }
        if (_consigliInCorso) return;
        if (!forza && DateTime.UtcNow - _consigliQuandoUtc < TimeSpan.FromMinutes(30)) return;

        _consigliInCorso = true;
        // Registered only before the first successful read.
        if (!_consigliLetti)
            SegnaLettaDopoIlTetto("diario del computer", () => _consigliLetti, () => _consigliLetti = true, null);

        Task.Run(() =>
        {
            try
            {
                // A forced run passes TimeSpan.Zero as the cache age, so the analysis is redone;
                // otherwise a result up to 30 minutes old may be reused. The call is timed under
                // the label "diario del computer (Meccanico)".
                MeccanicoService.SelezionaPerDashboard(
                    TempiDelleLetture.Misura("diario del computer (Meccanico)",
                        () => _meccanico.AnalizzaConCache(forza ? TimeSpan.Zero : TimeSpan.FromMinutes(30))),
                    out var problemi, out var ok);

                // Invoke blocks this worker until the UI thread has replaced the collection, so
                // the timestamp below is set only after the cards are visible.
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    Consigli.Clear();
                    foreach (var scheda in problemi) Consigli.Add(scheda);
                    // The all-clear banner shows whenever the selection returned an ok card.
                    ConsigliTuttoOk = ok != null;
                    AggiornaIlGiudizio();
                    AggiornaLaRigaDiStato();
                    ConsigliOkTesto = ok != null
                        ? MeccanicoService.TitoloNienteDaSegnalare + (string.IsNullOrEmpty(ok.Fatto) ? "" : " · " + ok.Fatto)
                        : "";
                });
                // Reached only when nothing threw; the empty catch leaves the old timestamp, so a
                // failed run is retried on the next call without waiting 30 minutes.
                _consigliQuandoUtc = DateTime.UtcNow;
            }
            catch { }
            finally
            {
                // Cleared on the worker thread, even on failure, so later calls are not blocked
                // forever.
                _consigliInCorso = false;
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Checked before ParteArrivata. The judgment and status line are rebuilt only
                    // on the first read, or when this reading had been flagged as late.
                    bool eraScaduta = _partiScadute.Contains("diario del computer");
                    ParteArrivata("diario del computer");
                    if (_consigliLetti && !eraScaduta) return;
                    _consigliLetti = true;
                    AggiornaIlGiudizio();
                    AggiornaLaRigaDiStato();
                }));
            }
        });
    }

    #region Interno
    public DashboardViewModel(HardwareMonitorService monitor,
                              HealthScoreService healthService,
                              CleanupService cleanupService,
                              StartupService startupService,
                              SystemInfoService sysInfo,
                              ScansioneRapidaService scansione,
                              OptimizeHistoryService optimizeHistory,
                              OptimizationService optimizationService,
                              BackupService backupService,
                              RestorePointService restorePointService,
                              DashboardCacheService cache,
                              MeccanicoService meccanico,
                              HealthHistoryService storicoSalute,
                              DiarioService diario,
                              AppCleanupService appCleanupService,
                              BrowserCleanupService browserCleanupService)
    {
        _meccanico = meccanico;
        _storicoSalute = storicoSalute;
        _diario = diario;
        _cache = cache;
        _monitor = monitor;
        _healthService = healthService;
        _cleanupService = cleanupService;
        _appCleanupService = appCleanupService;
        _browserCleanupService = browserCleanupService;
        _startupService = startupService;
        _sysInfo = sysInfo;
        _scansione = scansione;
        _optimizeHistory = optimizeHistory;
        _optimizationService = optimizationService;
        _backupService = backupService;
        _restorePointService = restorePointService;

        // Not started here; Resume starts it, and each tick awaits RefreshAsync.
        _timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _timer.Tick += async (_, _) => await RefreshAsync();

        OptimizeCommand = new AsyncRelayCommand(OnOptimize);

        // MainDiskSizeText is derived from the collection, so any add, remove or clear must raise
        // it.
        Disks.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(MainDiskSizeText));
        };

        // 1) Mostra SUBITO l'ultimo stato noto dalla cache (avvio istantaneo).
        ApplyCachedState();
        // Runs after the cached state, so any reaction to guai and cure starts from the cached
        // values.
        AgganciaGuaiECure();

        // Both subscriptions are skipped while the disk access runs under automated tests.
        if (!BraleTra.Services.Recupero.AccessoAiDischi.SottoProveAutomatiche)
            GiudizioDelleAree.Cambiato += new UnaVoltaSola(AllineaLeTessereAlleAree, DispatcherPriority.Background).Chiedi;

        if (!BraleTra.Services.Recupero.AccessoAiDischi.SottoProveAutomatiche)
            BraleTra.Services.Risoluzioni.CureEventi.Cambiata += chiaveCura =>
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null) return;
                // Actions in the "stato" or "backup" families also ask for a full re-read of the
                // extended information, not just a new score.
                var famiglia = BraleTra.Services.Risoluzioni.AggiornamentoDopoCura.FamigliaDi(chiaveCura);
                lock (_serraturaDopoCura)
                {
                    if (famiglia == "stato" || famiglia == "backup") _rileggiAncheIlResto = true;
                    // While a pass is running, a new event only sets the again flag and returns;
                    // the running loop will do one more pass.
                    if (_ricalcoloDopoCuraInCorso) { _ricalcoloDopoCuraDiNuovo = true; return; }
                    _ricalcoloDopoCuraInCorso = true;
                }
                dispatcher.BeginInvoke(new Action(async () =>
                {
                    while (true)
                    {
                        bool rilettura;
                        // Takes the re-read request and clears both flags in one step, so any
                        // event from now on triggers the next pass.
                        lock (_serraturaDopoCura) { rilettura = _rileggiAncheIlResto; _rileggiAncheIlResto = false; _ricalcoloDopoCuraDiNuovo = false; }
                        try
                        {
                            if (rilettura)
                            {
                                // Inner try, so a failed re-read still lets the score be
                                // recomputed and published.
                                try { await LoadExtendedInfoAsync(); }
                                catch (Exception exRilettura) { Log.Warn("dashboard", "rilettura dopo l'azione: " + exRilettura.Message); }
                            }

                            try { await RicalcolaIlPunteggioAsync(); }
                            catch (Exception e1) { Log.Warn("dashboard", "punteggio dopo una cura: " + e1.Message); }
                            PubblicaIlQuadro();

                            // Forced so the 30-minute throttle does not hide the effect of the
                            // cure; skipped when no cards are shown.
                            if (Consigli.Count > 0) AggiornaConsigli(forza: true);

                        }
                        catch (Exception e3) { Log.Warn("dashboard", "aggiornamento dopo una cura: " + e3.Message); }

                        lock (_serraturaDopoCura)
                        {
                            // Example: three events arrive during the first pass. Each sets the
                            // again flag, so exactly one extra pass runs before the loop clears
                            // the running flag and stops.
                            if (!_ricalcoloDopoCuraDiNuovo) { _ricalcoloDopoCuraInCorso = false; break; }
                        }
                    }
                }));
            };

        // Shown until the deferred live readings replace it.
        LoadingStatus = Loc.T("Lettura di processore, memoria e dischi…", "Reading processor, memory, and disks…");

        // QuickRefreshAsync is called without awaiting and LoadExtendedInfoAsync is discarded, so
        // both run in parallel after the first frame and their errors do not reach here.
        DopoCheLaFinestraECompars(() =>
        {
            QuickRefreshAsync();
            _ = LoadExtendedInfoAsync();
        });
    }

    #endregion

    #region Interno
    /// <summary>
    /// Wraps DopoIlPrimoFotogramma.Esegui so the constructor can hand over the reads to run after
    /// the first frame.
    /// </summary>
    private static void DopoCheLaFinestraECompars(Action letture) => DopoIlPrimoFotogramma.Esegui(letture);

    #endregion

    #region Interno
    /// <summary>
    /// Only non-blank strings replace the defaults. A health score or recoverable size of zero or
    /// less is ignored, and an empty disk list leaves Disks unchanged. A missing snapshot leaves
    /// everything as it was.
    /// </summary>
    private void ApplyCachedState()
    {
        try
        {
            var snapshot = _cache?.Load();
            if (snapshot == null) return;

            if (!string.IsNullOrWhiteSpace(snapshot.CpuName)) CpuName = snapshot.CpuName;
            if (!string.IsNullOrWhiteSpace(snapshot.CpuCores)) CpuCores = snapshot.CpuCores;
            if (!string.IsNullOrWhiteSpace(snapshot.CpuCoreThread)) CpuCoreThread = snapshot.CpuCoreThread;
            if (!string.IsNullOrWhiteSpace(snapshot.GpuName)) GpuName = snapshot.GpuName;
            if (!string.IsNullOrWhiteSpace(snapshot.WinVersion)) WinVersion = snapshot.WinVersion;
            if (!string.IsNullOrWhiteSpace(snapshot.RamDetailText)) RamDetailText = snapshot.RamDetailText;
            if (!string.IsNullOrWhiteSpace(snapshot.SystemSummary)) SystemSummary = snapshot.SystemSummary;
            if (!string.IsNullOrWhiteSpace(snapshot.PowerType)) PowerType = snapshot.PowerType;
            if (snapshot.HealthScore > 0) HealthScore = snapshot.HealthScore;
            if (snapshot.RecuperabileByte > 0)
            {
                _recuperabileTotaleCache = snapshot.RecuperabileByte;
                // Both the byte total and its formatted text are restored, so the next save writes
                // the same value back even before a new scan.
                StatCleanable = CleanupService.FormatBytes(snapshot.RecuperabileByte);
            }

            if (snapshot.Disks is { Count: > 0 })
            {
                Disks.Clear();
                foreach (var d in snapshot.Disks)
                {
                    Disks.Add(new DiskInfo
                    {
                        Name = d.Name,
                        Model = d.Model,
                        Type = d.Type,
                        TotalGb = d.TotalGb,
                        UsedGb = d.UsedGb
                    });
                }
            }

            IsFirstLoad = false;
            CacheFreshness = DashboardCacheService.FreshnessText(snapshot.SavedAt);
        }
        catch { /* cache corrotta: arriverà un refresh live */ }
    }

    /// <summary>
    /// Returns the input untrimmed when it is real. Blank, "-", "--", or anything starting with
    /// "Caricamento" or "Loading" (any case) becomes "". For example, "  Loading…" gives "" and
    /// "Intel Core" is kept as it is.
    /// </summary>
    private static string NotPlaceholder(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var t = value.Trim();
        if (t.StartsWith("Caricamento", StringComparison.OrdinalIgnoreCase)) return "";
        if (t.StartsWith("Loading", StringComparison.OrdinalIgnoreCase)) return "";
        if (t == "--" || t == "-") return "";
        return value;
    }

    /// <summary>
    /// Placeholders are saved as empty strings, which ApplyCachedState skips as blank, so loading
    /// texts never come back from the cache. Any exception, including one from Save, is ignored.
    /// </summary>
    private void SaveCurrentStateToCache()
    {
        try
        {
            if (_cache == null) return;

            var snapshot = new DashboardCacheSnapshot
            {
                CpuName = NotPlaceholder(CpuName),
                CpuCores = NotPlaceholder(CpuCores),
                CpuCoreThread = NotPlaceholder(CpuCoreThread),
                GpuName = NotPlaceholder(GpuName),
                WinVersion = NotPlaceholder(WinVersion),
                RamDetailText = NotPlaceholder(RamDetailText),
                SystemSummary = NotPlaceholder(SystemSummary),
                PowerType = NotPlaceholder(PowerType),
                HealthScore = PunteggioDaSalvare(HealthScore, SaluteCorrente.CeUnPunteggio && !SaluteCorrente.DaFotografiaSalvata, SaluteCorrente.Punteggio),
                RecuperabileByte = _recuperabileTotaleCache
            };

            // Each disk is copied field by field into the cache's own CachedDisk type.
            foreach (var dicolore in Disks)
            {
                snapshot.Disks.Add(new DashboardCacheSnapshot.CachedDisk
                {
                    Name = dicolore.Name,
                    Model = dicolore.Model,
                    Type = dicolore.Type,
                    TotalGb = dicolore.TotalGb,
                    UsedGb = dicolore.UsedGb
                });
            }

            _cache.Save(snapshot);
        }
        catch
        {
        }
    }

    #endregion

    #region Interno
    /// <summary>
    /// Only stops the timer; the event subscriptions from the constructor stay in place.
    /// </summary>
    public void Dispose() => _timer.Stop();
    #endregion

    #region Interno
    /// <summary>
    /// Stops the per-second refresh; Resume restarts it.
    /// </summary>
    public void Pause() => _timer.Stop();
    public void Resume()
    {
        // Restarts the daily listening and the timer, refreshes once right away without waiting a
        // tick, and asks for advice (still subject to the 30-minute throttle) and cards.
        AscoltaLeMisureDelGiorno();
        _timer.Start();
        _ = RefreshAsync();
        AggiornaConsigli();
        LeggiLeCardSeServe();
    }

    /// <summary>
    /// Created on first access and then reused. It wraps LeggiLeCardAsync with a 15-second
    /// TimeSpan.
    /// </summary>
    private BraleTra.Helpers.LetturaCondivisa LetturaDelleCard =>
        _letturaDelleCard ??= new BraleTra.Helpers.LetturaCondivisa(LeggiLeCardAsync, TimeSpan.FromSeconds(15), null);
    #endregion
    #region Interno

    /// <summary>
    /// Every extras refresh goes through the single shared LetturaCondivisa instance.
    /// </summary>
    private System.Threading.Tasks.Task RefreshDashboardExtrasAsync() => LetturaDelleCard.Nuova();
    #endregion
}
