/*
 * Edits and runs backups for a settings page. BackupService loads a BackupConfig into editable
 * fields, and ApplyToConfig copies those fields back into the shared `_cfg` before any service
 * call or save. A text signature of the fields is compared with the one taken at the last load or
 * save to detect unsaved edits. A set of watched property names triggers a recomputation of the
 * three setup steps (what, where, when) and of every property derived from them. Slow work (disk
 * reads, schedule checks, backups, measurements) runs on background tasks and hands results back
 * to the UI thread, where generation counters, reference checks or busy flags discard stale
 * results. Backups started elsewhere are followed through the static LavoriInCorso events and a
 * polling timer, so Dispose must run to unhook them.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using BraleTra.Controls;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;
using BraleTra.Services.Traguardi;
using BraleTra.Helpers;
using BraleTra.Views;

namespace BraleTra.ViewModels;

public class BackupViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Value of the "same as the file copy" row in the image destination list. ValoreSalvato turns
    /// it into an empty string before it reaches `_imageTargetPath`, and SceltaImmagineAttuale maps
    /// an empty path back to this row.
    /// </summary>
    internal const string ComeIFile = "<come-i-file>";

    /// <summary>Dischi finti per le prove: se c'è, non si leggono quelli veri.</summary>
    internal static Func<IEnumerable<(string lettera, string tipo, double liberiGb, double totaleGb)>>? DischiPerLeProve;

    private readonly BackupService _service;
    /// <summary>
    /// Working configuration that ApplyToConfig writes into and the service reads from. It is
    /// replaced as a whole by RileggiLeImpostazioniSalvate, so code must not keep a reference to it
    /// across awaits when it expects the live one.
    /// </summary>
    private BackupConfig _cfg;
    /// <summary>
    /// Captured when the constructor runs, so the view model must be built on the UI thread.
    /// Handlers raised from other threads use it to post their work back there.
    /// </summary>
    private readonly Dispatcher _filo = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Polling timer that exists only while the page waits for a backup started elsewhere; it
    /// clears itself once that backup ends.
    /// </summary>
    private DispatcherTimer? _attesaDiUnAltro;
    /// <summary>
    /// Whether Windows has the scheduled task: null means not checked yet. It starts from the
    /// cached ScheduledKnown and is corrected by InitAsync or set directly by SaveAsync.
    /// </summary>
    private bool? _pianificato;
    /// <summary>
    /// Output of Firma() at the last load or save; DaSalvare compares the current signature with it
    /// to tell whether anything is unsaved.
    /// </summary>
    private string _firmaSalvata = "";

    /// <summary>
    /// Busy flag and single pending slot for AggiornaAltroBackup. A state that arrives during a
    /// read replaces any earlier pending one, so only the newest is replayed.
    /// </summary>
    private bool _altroInLettura;
    private StatoDelBackup? _statoInAttesa;
    private string _titoloBackup = "";
    private bool _ciSonoRigheBackup;

    private string _statusText = Loc.T("Le modifiche valgono da quando si preme “Salva impostazioni”.", "Changes take effect once “Save settings” is pressed.");
    private string _targetPath;
    /// <summary>
    /// Drive letters used by the destination check. Once ImpostaLettereDeiDischi sets
    /// `_lettereAMano`, the asynchronous read no longer overwrites them.
    /// </summary>
    private HashSet<string>? _lettereCede;
    private HashSet<string>? _lettereDeiFile;
    private bool _lettereAMano;
    private string _avvisoDestinazione = "";
    private string _username;
    private string _password = "";
    private string _timeText;
    private bool _incrementalOnly;
    private bool _keepVersions;
    private bool _partiQuandoSiCollega;
    private bool _scollegaAllaFine;
    private bool _comprimi;
    private bool _ultimoBackupRiuscito;
    private int _versionsToKeep;
    private bool _enabled;
    private string? _lastRunText;
    private string _outcomeDetail = "";
    private string _testoProgrammaIndicato = "";
    private bool _mostraIndicaProgramma;
    private BackupOutcome _outcome;
    /// <summary>
    /// Generation number of the latest outcome read; older continuations compare against it and
    /// drop their results.
    /// </summary>
    private int _giroDellEsito;
    private string _scheduleStateText;
    private string _foldersSummary;
    private OrdineElenco? _ordineCartelle;
    private bool _includeSystemImage;
    private int _giorniImmagine;
    private string _imageTargetPath = "";
    /// <summary>
    /// Becomes true only when the user picks an image destination, so ApplyToConfig leaves the
    /// saved ImageTargetPath alone until then.
    /// </summary>
    private bool _destinazioneImmagineScelta;
    private List<SceltaImmagine>? _destinazioni;
    private bool _isBackupRunning;
    private int _progressPercent;
    private string _progressLabel = Loc.T("Backup in corso…", "Backup in progress…");
    private ImmagineAperta? _immagineAperta;
    /// <summary>
    /// True only for a backup started from this page's button; `_seguoQuelloDiAltri` marks one
    /// started elsewhere. Only the first can be stopped from here.
    /// </summary>
    private bool _staCopiandoQui;
    private bool _seguoQuelloDiAltri;
    private List<DiscoCollegato>? _dischi;
    private bool _dischiAMano;
    /// <summary>
    /// Reentrancy guard for RicalcolaIPassi, whose property notifications can lead back into it.
    /// </summary>
    private bool _staRicalcolando;
    private MisuraImmagini? _misuraImmagini;
    private bool _togliendoImmagini;
    /// <summary>
    /// Token source of the latest destination measurement; a new measurement cancels the previous
    /// one through it.
    /// </summary>
    private CancellationTokenSource? _misuraDove;

    public BackupViewModel(BackupService service)
    {
        _service = service;
        _cfg = _service.Load();
        _targetPath = _cfg.TargetPath;
        _username = _cfg.Username;
        _timeText = $"{_cfg.Hour:00}:{_cfg.Minute:00}";
        _incrementalOnly = _cfg.IncrementalOnly;
        _keepVersions = _cfg.KeepVersions;
        _partiQuandoSiCollega = _cfg.PartiQuandoSiCollega;
        _scollegaAllaFine = _cfg.ScollegaAllaFine;
        _comprimi = _cfg.Comprimi;
        _versionsToKeep = _cfg.VersionsToKeep;
        _enabled = _cfg.Enabled;
        _includeSystemImage = _cfg.IncludeSystemImage;
        // A stored interval below one day falls back to seven: a saved 0 shows as 7.
        _giorniImmagine = _cfg.GiorniImmagine < 1 ? 7 : _cfg.GiorniImmagine;
        _imageTargetPath = _cfg.ImageTargetPath ?? "";
        Folders = new ObservableCollection<string>(_service.GetFolders(_cfg));
        _foldersSummary = _service.FoldersSummary(_cfg);
        _pianificato = _cfg.ScheduledKnown;
        _scheduleStateText = TestoPianificazione(_pianificato);
        RefreshOutcomeFromConfig();

        // Static events keep this instance alive until Dispose removes the handlers. The direct
        // call right after picks up a backup already registered before the subscription.
        LavoriInCorso.Cambiato += SeguiIlBackupDiAltri;
        LavoriInCorso.Finito += QuandoFinisceIlBackupDiAltri;
        SeguiIlBackupDiAltri();
        BackupService.ImpostazioniCambiateDaFuori += QuandoCambianoDaFuori;

        SaveCommand = new AsyncRelayCommand(SaveAsync);
        BackupNowCommand = new AsyncRelayCommand(BackupNowAsync);
        FermaBackupCommand = new RelayCommand(FermaBackup);
        BrowseCommand = new RelayCommand(Browse);
        RestoreCommand = new AsyncRelayCommand(RestoreAsync);
        RipristinoPerDataCommand = new RelayCommand(ApriIlRipristinoPerData);
        AddFolderCommand = new RelayCommand(AddFolder);
        RemoveFolderCommand = new RelayCommand<string>(RemoveFolder);
        SystemImageNowCommand = new AsyncRelayCommand(SystemImageNowAsync);
        ApriLImmagineCommand = new AsyncRelayCommand(ApriOChiudiLImmagineAsync);
        ChiavettaDiRipristinoCommand = new RelayCommand(CreaLaChiavettaDiRipristino);

        // Taken after every field and Folders are filled from the configuration, so a freshly
        // opened page counts as saved.
        _firmaSalvata = Firma();
        // Adding or removing a folder changes the first step and the destination check, neither of
        // which goes through a property setter.
        Folders.CollectionChanged += (_, __) =>
        {
            OnPropertyChanged(nameof(NessunaCartella));
            RicalcolaIPassi();
        };
        SuggerisciDiscoCommand = new RelayCommand(
            () => { if (DiscoSuggerito.Length > 0) TargetPath = DiscoSuggerito; },
            () => DiscoSuggerito.Length > 0);
        SuggerisciReteCommand = new RelayCommand(SuggerisciRete);

        // The steps are computed once synchronously so bindings have values. The asynchronous
        // reads then start without being awaited, and each refreshes its part of the page when it
        // completes.
        RicalcolaIPassi();
        InitAsync();
        LeggiLettereDeiDischiAsync();
        RileggiDoveVannoAsync();
        SeguiUnBackupGiaInCorso();
    }

    public string TitoloBackup
    {
        get => _titoloBackup;
        private set => SetProperty(ref _titoloBackup, value);
    }

    public bool CiSonoRigheBackup
    {
        get => _ciSonoRigheBackup;
        private set => SetProperty(ref _ciSonoRigheBackup, value);
    }

    public ObservableCollection<RigaDiBackup> RigheBackup { get; } = new();

    /// <summary>Cerca anche i backup fatti da altri programmi; se ne arriva uno nuovo mentre si legge, si rifà dopo.</summary>
    private void AggiornaAltroBackup(StatoDelBackup s)
    {
        // If a read is already running, the new state waits in the single pending slot; the
        // continuation below replays it.
        if (_altroInLettura) { _statoInAttesa = s; return; }
        _altroInLettura = true;
        string dove = _cfg?.TargetPath ?? "";
        // The search for other programs' backups runs off the UI thread; a failure is logged and
        // treated as "none found" so the rows are still rebuilt.
        Task.Run<AltroBackup?>(() =>
        {
            try { return BackupDiAltriProgrammi.Cerca(); }
            catch (Exception e) { Log.Warn("backup", "altro programma: " + e.Message); return null; }
        }).ContinueWith(t =>
        {
            // Runs on the UI context when one was captured, because it rewrites the bound
            // RigheBackup collection. Without a context it falls back to the default scheduler.
            _altroInLettura = false;
            var adesso = DateTime.Now;
            var righe = StatoDelBackup.RigheDaMostrare(StatoDelBackup.ElencoDeiBackup(s, dove, t.Result), s?.ProtettoAltrove ?? false);
            RigheBackup.Clear();
            foreach (var riga in righe)
                RigheBackup.Add(new RigaDiBackup { Nome = riga.Nome, Dettaglio = Maiuscola(StatoDelBackup.DettaglioDelBackup(riga, adesso)) });
            TitoloBackup = StatoDelBackup.TitoloDeiBackup(righe);
            CiSonoRigheBackup = RigheBackup.Count > 0;

            // Replays the state that arrived during the read, so the rows end up matching the
            // newest state.
            var inAttesa = _statoInAttesa;
            _statoInAttesa = null;
            if (inAttesa != null) AggiornaAltroBackup(inAttesa);
        }, SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default);
    }

    /// <summary>
    /// Capitalises only the first character with the current culture, for example "ieri alle 21:30"
    /// becomes "Ieri alle 21:30"; null or empty gives an empty string.
    /// </summary>
    private static string Maiuscola(string s)
        => string.IsNullOrEmpty(s) ? "" : char.ToUpper(s[0], CultureInfo.CurrentCulture) + s.Substring(1);

    public StatoPerIlCoach StatoPerIlCoach
    {
        // Snapshot for the coach. When the time text does not parse, the trimmed raw text is
        // passed in place of a formatted time.
        get
        {
            bool orarioValido = TryParseTime(TimeText, out int ore, out int minuti);
            return new StatoPerIlCoach(Folders.Count, DoveFatto, (TargetPath ?? "").Trim(), Destinazione.Problema ?? "", Enabled,
                orarioValido, orarioValido ? Loc.Orario(ore, minuti) : (TimeText ?? "").Trim(), QuandoFatto, DaSalvare, DiscoSuggerito ?? "");
        }
    }

    public Avanzamento Avanzamento { get; } = new();

    /// <summary>Se all'apertura c'è già un backup partito altrove, la pagina lo aspetta e poi mostra l'esito.</summary>
    private void SeguiUnBackupGiaInCorso()
    {
        // Does nothing when this page already shows a running backup or the service reports none.
        if (IsBackupRunning || !BackupService.BackupInCorso()) return;
        IsBackupRunning = true;
        StatusText = Loc.T("C'è un backup in corso, partito da un'altra parte (il menu vicino all'orologio o il backup automatico). I pulsanti tornano attivi quando finisce.",
            "A backup is running, started elsewhere (the menu by the clock or the automatic backup). The buttons come back when it finishes.");
        // Checks every four seconds. The handler returns early while the backup is still running
        // and, on the first tick after it ends, stops the timer and reloads the outcome.
        _attesaDiUnAltro = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _attesaDiUnAltro.Tick += (_, __) =>
        {
            if (BackupService.BackupInCorso()) return;
            _attesaDiUnAltro?.Stop();
            _attesaDiUnAltro = null;
            IsBackupRunning = false;
            RefreshOutcomeFromConfig();
            StatusText = Loc.T("Il backup in corso è finito: l'esito è qui in alto.", "The running backup has finished: the result is at the top.");
        };
        _attesaDiUnAltro.Start();
    }

    public string UltimaImmagineText
    {
        get
        {
            // LastImageResult holds an outcome word and an optional note separated by '|'. For
            // example "fail|disk full" gives esito "fail" and nota "disk full". A string starting
            // with '|' gives no note, because the separator must sit after position 0.
            if (_cfg == null) return "";
            // With no image recorded, a line appears only if the system image is switched on in
            // the loaded configuration; otherwise the text is empty and HaUltimaImmagine is false.
            if (!_cfg.LastImageUtc.HasValue)
                return _cfg.IncludeSystemImage ? Loc.T("Ultima immagine: nessuna finora.", "Last image: none so far.") : "";

            string quando = _cfg.LastImageUtc.Value.ToLocalTime().ToString(Loc.FormatoData("dd/MM/yyyy HH:mm"), Loc.CulturaDelleDate);
            string risultato = _cfg.LastImageResult ?? "";
            string esito = risultato.Split('|')[0];
            int sbarra = risultato.IndexOf('|');
            string nota = sbarra > 0 ? risultato.Substring(sbarra + 1).Trim() : "";

            if (esito == "ok" && nota == "controllata")
                return Loc.T("Ultima immagine: {0}, riuscita e controllata (si apre e contiene Windows).", "Last image: {0}, succeeded and checked (it opens and contains Windows).", quando);
            if (esito == "ok")
                return Loc.T("Ultima immagine: {0}, riuscita.", "Last image: {0}, succeeded.", quando);
            if (esito == "warn")
                return Loc.T("Ultima immagine: {0}, ancora in corso quando BraleTra ha smesso di aspettare. {1}", "Last image: {0}, still running when BraleTra stopped waiting. {1}", quando, nota);
            // Any outcome word other than "ok" and "warn" is reported as a failure with its note.
            return Loc.T("Ultima immagine: {0}, non riuscita. {1}", "Last image: {0}, failed. {1}", quando, nota);
        }
    }

    public bool HaUltimaImmagine => UltimaImmagineText.Length > 0;

    private void RileggiLEsito()
    {
        // Copies only the result fields from disk, so unsaved edits in `_cfg` survive. A failed
        // read is ignored and the previous values stay.
        try
        {
            var letto = _service.Load();
            _cfg.LastResult = letto.LastResult;
            _cfg.LastRunUtc = letto.LastRunUtc;
            _cfg.LastImageResult = letto.LastImageResult;
            _cfg.LastImageUtc = letto.LastImageUtc;
            _cfg.NomiNellaCopia = letto.NomiNellaCopia;
        }
        catch { }
        OnPropertyChanged(nameof(UltimaImmagineText));
        OnPropertyChanged(nameof(HaUltimaImmagine));
    }

    private string TestoPianificazione(bool? scheduled)
    {
        // Three cases: not yet known, saved state equal to the edited switch, or a mismatch. For
        // example, a scheduled task with Enabled unticked reads "OK: it turns off with Save
        // settings".
        if (!scheduled.HasValue) return Loc.T("Verifica dello stato in corso…", "Checking status…");
        if (scheduled.Value == Enabled) return scheduled.Value ? Attivo() : Spento();
        return Enabled
            ? Loc.T("Spento: si accende con “Salva impostazioni”", "Off: it turns on with “Save settings”")
            : Loc.T("OK: si spegne con “Salva impostazioni”", "OK: it turns off with “Save settings”");
    }

    private string Spento() => Loc.T("Spento: nessuna copia programmata", "Off: no copy scheduled");

    private string Attivo()
        => _cfg == null
            ? Loc.T("OK", "OK")
            : Loc.T("OK: ogni giorno alle {0}", "OK: every day at {0}", Loc.Orario(_cfg.Hour, _cfg.Minute));

    private async Task InitAsync()
    {
        try
        {
            // Asks Windows about the scheduled task off the UI thread. The cached ScheduledKnown
            // is rewritten only when the answer differs, and a failed save of that cache is
            // ignored.
            bool pianificato = await Task.Run(() => _service.IsScheduled());
            _pianificato = pianificato;
            ScheduleStateText = TestoPianificazione(pianificato);
            if (_cfg.ScheduledKnown != pianificato)
            {
                _cfg.ScheduledKnown = pianificato;
                try { await _service.SalvaAsync(_cfg).ConfigureAwait(true); }
                catch { }
            }
        }
        catch (Exception e)
        {
            // On failure the text changes only when no cached answer exists; otherwise the cached
            // state stays on screen.
            if (!_cfg.ScheduledKnown.HasValue)
                ScheduleStateText = Loc.T("Stato della pianificazione non verificabile", "Schedule status can't be checked");
            Log.Warn("backup", "Controllo pianificazione non riuscito: " + e.Message);
        }
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public string TargetPath
    {
        get => _targetPath;
        set { if (SetProperty(ref _targetPath, value)) RicalcolaAvvisoDestinazione(); }
    }

    internal void ImpostaLettereDeiDischi(HashSet<string> cede, HashSet<string> deiFile)
    {
        // Letters supplied here take priority: `_lettereAMano` stops LeggiLettereDeiDischiAsync
        // from replacing them later.
        _lettereAMano = true;
        _lettereCede = cede;
        _lettereDeiFile = deiFile;
        RicalcolaAvvisoDestinazione();
    }

    public string AvvisoDestinazione
    {
        get => _avvisoDestinazione;
        private set => SetProperty(ref _avvisoDestinazione, value);
    }

    private void RicalcolaAvvisoDestinazione() => RicalcolaIPassi();

    private async Task LeggiLettereDeiDischiAsync()
    {
        try
        {
            // The folders are copied to a list first, so the background read never touches the
            // bound collection.
            var cartelle = Folders.ToList();
            var (cede, deiFile) = await Task.Run(() => CopiaDiSalvataggio.LettereDiAdesso(cartelle));
            // Checked after the await, because manual letters may have been set while the read
            // ran.
            if (_lettereAMano) return;
            _lettereCede = cede;
            _lettereDeiFile = deiFile;
            var dischi = await Task.Run(() => PassiDelBackup.DischiDiAdesso());
            if (!_dischiAMano) _dischi = dischi;
            RicalcolaAvvisoDestinazione();
        }
        catch (Exception e) { Log.Warn("backup", "lettere dei dischi non lette: " + e.Message); }
    }

    public string Username
    {
        get => _username;
        set => SetProperty(ref _username, value);
    }

    public string Password
    {
        get => _password;
        set => SetProperty(ref _password, value);
    }

    public string TimeText
    {
        get => _timeText;
        set => SetProperty(ref _timeText, value);
    }

    public bool IncrementalOnly
    {
        get => _incrementalOnly;
        set => SetProperty(ref _incrementalOnly, value);
    }

    public bool KeepVersions
    {
        get => _keepVersions;
        set => SetProperty(ref _keepVersions, value);
    }

    public bool PartiQuandoSiCollega
    {
        get => _partiQuandoSiCollega;
        set => SetProperty(ref _partiQuandoSiCollega, value);
    }

    public bool ScollegaAllaFine
    {
        get => _scollegaAllaFine;
        set => SetProperty(ref _scollegaAllaFine, value);
    }

    public bool Comprimi
    {
        get => _comprimi;
        set => SetProperty(ref _comprimi, value);
    }

    public IRelayCommand RipristinoPerDataCommand { get; }

    private void ApriIlRipristinoPerData()
    {
        // Pushes the edits into `_cfg` first, so the window uses the destination and folders as
        // currently typed. An empty destination passes an empty root.
        ApplyToConfig();
        new RipristinoPerDataWindow(string.IsNullOrWhiteSpace(_cfg.TargetPath) ? "" : _service.PcBackupRoot(_cfg), _service.OriginiDellaCopia(_cfg))
        {
            Owner = Application.Current?.MainWindow
        }.ShowDialog();
    }

    public int VersionsToKeep
    {
        get => _versionsToKeep;
        set => SetProperty(ref _versionsToKeep, value);
    }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (!SetProperty(ref _enabled, value)) return;
            // The schedule text compares the saved schedule with this switch, so it has to be
            // rebuilt on every change.
            ScheduleStateText = TestoPianificazione(_pianificato);
        }
    }

    public string? LastRunText
    {
        get => _lastRunText;
        set => SetProperty(ref _lastRunText, value);
    }

    public string OutcomeDetail
    {
        get => _outcomeDetail;
        set => SetProperty(ref _outcomeDetail, value);
    }

    public string TestoProgrammaIndicato
    {
        get => _testoProgrammaIndicato;
        private set { if (SetProperty(ref _testoProgrammaIndicato, value)) OnPropertyChanged(nameof(CeProgrammaIndicato)); }
    }

    public bool CeProgrammaIndicato => TestoProgrammaIndicato.Length > 0;

    public bool MostraIndicaProgramma
    {
        get => _mostraIndicaProgramma;
        private set => SetProperty(ref _mostraIndicaProgramma, value);
    }

    public void RileggiIlProgrammaIndicato() => RefreshOutcomeFromConfig();

    private void AggiornaIlProgrammaIndicato(StatoDelBackup s, bool attivo)
    {
        // Builds one line from the indicated program, for example "Backup program set: X · doesn't
        // show as active" when it is not verified as active. With no indicated program the text is
        // empty.
        var indicato = BackupIndicato.Attuale;
        TestoProgrammaIndicato = indicato == null
            ? ""
            : Loc.T("Programma di backup indicato: {0}", "Backup program set: {0}", indicato.Nome)
              + (!attivo ? " · " + Loc.T("non risulta attivo", "doesn't show as active") : "")
              + (indicato.EsclusaDaQui ? " · " + Loc.T("copia dei file fuori dal punteggio", "file copy out of the score") : "");
        // The prompt to indicate a program appears only when none is set, the PC is not protected
        // elsewhere, and the state says the matter needs discussing now.
        MostraIndicaProgramma = indicato == null && !s.ProtettoAltrove && s.DaDiscutere(DateTime.Now);
    }

    public BackupOutcome Outcome
    {
        get => _outcome;
        set => SetProperty(ref _outcome, value);
    }

    /// <summary>Che cosa dice la fascia quando un backup dei file non c'è ancora.</summary>
    internal static (string titolo, string dettaglio, BackupOutcome esito) FasciaSenzaFile(StatoDelBackup s, DateTime adesso)
    {
        // Cases are checked in order: protected by another program, image only, last image failed,
        // nothing at all. Only a failed image with no other protection yields Fail.
        string immagineFallita = s.Immagine?.NotaFallita() ?? "";
        if (s.ProtettoAltrove)
            return (Loc.T("Nessun backup di BraleTra", "No BraleTra backup"), Unisci(s.FraseProtezione(adesso), immagineFallita), BackupOutcome.Unknown);
        if (s.SoloImmagine)
            return (s.Immagine!.FraseBreve() + " · " + Loc.T("nessun backup dei file", "no file backup"), Unisci(immagineFallita, s.MotivoIndicato ?? ""), BackupOutcome.Warn);
        if (immagineFallita.Length > 0)
            return (Loc.T("Nessun backup dei file · l'ultima immagine di Windows non è riuscita", "No file backup · the last Windows image did not succeed"), Unisci(immagineFallita, s.MotivoIndicato ?? ""), BackupOutcome.Fail);
        return (Loc.T("Nessun backup ancora eseguito", "No backup run yet"), s.MotivoIndicato ?? "", BackupOutcome.Unknown);
    }

    private static string Unisci(string a, string b)
    {
        // Joins two notes with a spaced bullet and skips empty sides: ("a", "") gives "a", and
        // ("a", "b") gives "a   •   b".
        if (a.Length == 0) return b;
        if (b.Length == 0) return a;
        return a + "   •   " + b;
    }

    private void RefreshOutcomeFromConfig()
    {
        // Result fields are reread synchronously first, so the image line updates at once. The
        // slower state read then runs in the background.
        RileggiLEsito();
        int giro = ++_giroDellEsito;
        Task.Run(() =>
        {
            var stato = _service.Stato();
            // The indicated program counts as active when none is set, or when the check returns
            // nothing or reports protection.
            bool indicatoAttivo = BackupIndicato.Attuale == null || (BackupIndicato.VerificaOra()?.Protegge ?? true);
            return (stato, indicatoAttivo);
        }).ContinueWith(t =>
        {
            // Each call bumps `_giroDellEsito`; a continuation whose number is no longer current
            // was overtaken and must not overwrite the newer outcome.
            if (giro != _giroDellEsito) return;          // è già partita una lettura più nuova
            if (t.Status != TaskStatus.RanToCompletion)
            {
                Log.Warn("backup", "stato del backup non letto: " + t.Exception?.GetBaseException().Message);
                return;
            }
            MostraLEsito(t.Result.stato, t.Result.indicatoAttivo);
        }, SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default);
    }

    private void MostraLEsito(StatoDelBackup s, bool indicatoAttivo)
    {
        // The indicated program, the 30-day dots and the other-backup rows are refreshed for every
        // state, including one where no backup was ever made.
        AggiornaIlProgrammaIndicato(s, indicatoAttivo);
        AggiornaIPallini(s.Esito == "fail", s);
        AggiornaAltroBackup(s);

        if (s.MaiFatto)
        {
            var (titolo, dettaglioFascia, esitoFascia) = FasciaSenzaFile(s, DateTime.Now);
            LastRunText = titolo;
            OutcomeDetail = dettaglioFascia;
            Outcome = esitoFascia;
            return;
        }

        // Quando is dereferenced without a check, so this path relies on the state always having a
        // time whenever MaiFatto is false.
        string quando = s.Quando!.Value.ToString(Loc.FormatoData("dd/MM/yyyy HH:mm"), Loc.CulturaDelleDate);
        string ultimo = _cfg.LastResult ?? "";
        // The saved LastResult detail is trusted only when its run time is within two minutes of
        // the state's time. For example, "fail|disk full" saved at 21:31 for a state at 21:30
        // gives the detail "disk full"; an "ok|" result contributes no detail.
        bool stessoGiro = _cfg.LastRunUtc.HasValue
                          && Math.Abs((_cfg.LastRunUtc.Value.ToLocalTime() - s.Quando.Value).TotalMinutes) <= 2;
        int sbarra = ultimo.IndexOf('|');
        string dettaglio = stessoGiro && sbarra > 0 && !ultimo.StartsWith("ok|", StringComparison.OrdinalIgnoreCase)
            ? ultimo.Substring(sbarra + 1) : "";
        if (s.NotaInUso.Length > 0) dettaglio = Unisci(dettaglio, s.NotaInUso);
        if (s.NotaImmagine.Length > 0) dettaglio = Unisci(dettaglio, s.NotaImmagine);
        if (s.NotaVerifica.Length > 0) dettaglio = Unisci(dettaglio, s.NotaVerifica);

        // "warn" keeps an Ok outcome with its detail. The default branch handles "ok" and any
        // unknown word, and shows Warn only when the system image failed.
        switch (s.Esito)
        {
            case "fail":
                LastRunText = Loc.T("Ultimo backup {0}: non riuscito", "Last backup {0}: failed", quando);
                OutcomeDetail = string.IsNullOrEmpty(dettaglio)
                    ? Loc.T("Motivo non registrato: il dettaglio sta nel registro di BraleTra (Impostazioni, Cartelle BraleTra).", "Reason not recorded: the detail is in the BraleTra log (Settings, BraleTra folders).")
                    : dettaglio;
                Outcome = BackupOutcome.Fail;
                break;
            case "warn":
                LastRunText = Loc.T("Ultimo backup {0}: completato con avvisi", "Last backup {0}: completed with warnings", quando);
                OutcomeDetail = dettaglio;
                Outcome = BackupOutcome.Ok;
                break;
            default:
                LastRunText = s.ImmagineNonRiuscita
                    ? Loc.T("Ultimo backup {0}: file copiati, immagine di sistema non riuscita", "Last backup {0}: files copied, system image failed", quando)
                    : Loc.T("Ultimo backup {0}: completato", "Last backup {0}: completed", quando);
                OutcomeDetail = dettaglio;
                Outcome = s.ImmagineNonRiuscita ? BackupOutcome.Warn : BackupOutcome.Ok;
                break;
        }
    }

    public string ScheduleStateText
    {
        get => _scheduleStateText;
        set => SetProperty(ref _scheduleStateText, value);
    }

    public string FoldersSummary
    {
        get => _foldersSummary;
        set => SetProperty(ref _foldersSummary, value);
    }

    public ObservableCollection<string> Folders { get; }

    public bool NessunaCartella => Folders.Count == 0;

    /// <summary>
    /// Built on first read, then reused, so the sort settings survive later reads.
    /// </summary>
    public OrdineElenco OrdineCartelle => _ordineCartelle ??= CreaOrdineCartelle();

    private OrdineElenco CreaOrdineCartelle()
    {
        var ordine = new OrdineElenco("backup-cartelle", new ColonnaOrdine[]
        {
            ColonnaOrdine.Di<string>("percorso", "Percorso", "Path", x => x, false),
            ColonnaOrdine.Di<string>("nome", "Nome della cartella", "Folder name", x => Path.GetFileName(x.TrimEnd('\\')), false),
        }, "percorso", o => o as string, true);
        ordine.Applica(Folders);
        return ordine;
    }

    public bool IncludeSystemImage
    {
        get => _includeSystemImage;
        set => SetProperty(ref _includeSystemImage, value);
    }

    public int GiorniImmagine
    {
        get => _giorniImmagine;
        set { if (SetProperty(ref _giorniImmagine, value)) OnPropertyChanged(nameof(TitoloImmagine)); }
    }

    public string TitoloImmagine
        => Loc.T("Immagine di sistema rifatta {0}", "System image redone {0}", DoveVannoIBackup.OgniQuanto(GiorniImmagine));

    /// <summary>
    /// The standard intervals plus the current value, without duplicates and sorted. A current
    /// value of 5 gives 1, 3, 5, 7, 14, 30, 60, 90.
    /// </summary>
    public IReadOnlyList<int> SceltaGiorniImmagine
        => new[] { 1, 3, 7, 14, 30, 60, 90 }.Append(GiorniImmagine).Distinct().OrderBy(g => g).ToList();

    /// <summary>Quando si accende l'immagine di sistema, chiede conferma mostrando lo spazio che servirà; se si rinuncia, resta spenta.</summary>
    public void ConfermaAccensioneImmagine(Func<(bool, string, string, string), bool> chiedi)
    {
        // Acts only on the switch from saved off to edited on; an image already on in the saved
        // configuration is never asked about again.
        if (!IncludeSystemImage || _cfg.IncludeSystemImage) return;
        // A throwaway configuration holding just the typed destinations, so the image destination
        // is computed from current edits rather than `_cfg`.
        string destinazione = BackupService.DestinazioneDellImmagine(new BackupConfig { TargetPath = (TargetPath ?? "").Trim(), ImageTargetPath = ImageTargetPath ?? "" });
        string discoDiWindows = (Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "").TrimEnd('\\');
        var (liberiWindows, totaleWindows) = SpazioDi(discoDiWindows);
        var (liberiDestinazione, totaleDestinazione) = SpazioDi(destinazione);
        // Used space on the Windows drive is total minus free, or -1 when either reading is
        // missing.
        long occupatiWindows = totaleWindows > 0 && liberiWindows >= 0 ? totaleWindows - liberiWindows : -1;
        var domanda = DoveVannoIBackup.DomandaPerAccendere(destinazione, discoDiWindows, occupatiWindows, liberiDestinazione, totaleDestinazione, GiorniImmagine);
        // The switch goes back off when the user declines or when the question's first element is
        // false.
        if (!chiedi(domanda) || !domanda.Item1) IncludeSystemImage = false;
    }

    private static (long liberi, long totale) SpazioDi(string disco)
    {
        // Only paths starting with a drive letter and colon are measured: "D:\Backup" is read as
        // "D:\", while a network path gives (-1, -1).
        if (string.IsNullOrEmpty(disco) || disco.Length < 2 || disco[1] != ':') return (-1L, -1L);
        var lettura = SpazioDisco.Leggi(disco.Substring(0, 2) + "\\");
        return lettura != null ? (lettura.LiberiByte, lettura.TotaleByte) : (-1L, -1L);
    }

    internal static string ValoreSalvato(string valoreDellaRiga)
        => !string.IsNullOrEmpty(valoreDellaRiga) && valoreDellaRiga != ComeIFile ? valoreDellaRiga : "";

    public string ImageTargetPath => _imageTargetPath;

    /// <summary>
    /// Falls back to the first row when no row matches the saved path; SceltePerLImmagine always
    /// puts the "same as files" row at index 0.
    /// </summary>
    public SceltaImmagine SceltaImmagineAttuale
        => DestinazioniImmagine.Find(s => string.Equals(ValoreSalvato(s.Valore), _imageTargetPath, StringComparison.OrdinalIgnoreCase))
           ?? DestinazioniImmagine[0];

    public bool ScegliLaDestinazioneDellImmagine(SceltaImmagine? scelta, Func<(string, string), bool>? chiedi)
    {
        if (scelta == null) return false;
        string valore = ValoreSalvato(scelta.Valore);
        // Choosing the row already in effect changes nothing and returns false.
        if (string.Equals(valore, _imageTargetPath, StringComparison.OrdinalIgnoreCase)) return false;
        if (DaConfermare((TargetPath ?? "").Trim(), valore))
        {
            var domanda = DomandaPerLaDestinazione(valore, scelta?.Testo ?? valore);
            if (chiedi == null || !chiedi(domanda))
            {
                // On refusal nothing is stored, and the notification makes the bound selector snap
                // back to the previous row.
                OnPropertyChanged(nameof(SceltaImmagineAttuale));
                return false;
            }
        }
        _imageTargetPath = valore;
        _destinazioneImmagineScelta = true;
        OnPropertyChanged(nameof(ImageTargetPath));
        OnPropertyChanged(nameof(SceltaImmagineAttuale));
        // The image destination affects the step texts, so the steps are recomputed after the
        // choice is stored.
        RicalcolaIPassi();
        return true;
    }

    internal static bool DaConfermare(string destinazioneFile, string destinazioneImmagine)
        => destinazioneImmagine.Length > 0
           && (AttivatoreBackup.EUnaCartellaDiRete(destinazioneFile) || BackupService.EUnDiscoDiRete(destinazioneFile));

    internal static (string titolo, string testo) DomandaPerLaDestinazione(string disco, string riga)
        => (Loc.T("Salvare l’immagine su {0} invece che in rete?", "Save the image on {0} instead of the network?", disco),
            Loc.T("I file vanno in rete; l’immagine andrebbe su {0}. Un’immagine di sistema occupa quasi quanto il disco di Windows e se ne tengono più versioni: controlla che lì ci sia posto.",
                  "Files go to the network; the image would go to {0}. A system image takes almost as much as the Windows drive and several versions are kept: check there is room there.", riga));

    public List<SceltaImmagine> DestinazioniImmagine => _destinazioni ??= LeggiLeDestinazioniImmagine();

    private List<SceltaImmagine> LeggiLeDestinazioniImmagine()
    {
        var dischi = new List<(string lettera, string tipo, double liberiGb, double totaleGb)>();
        // When the test hook is set, real drives are never queried.
        if (DischiPerLeProve != null)
        {
            dischi.AddRange(DischiPerLeProve());
        }
        else
        {
            try
            {
                foreach (var disco in SpazioDisco.Tutti())
                {
                    DriveType tipo;
                    // Drives whose type cannot be read are skipped, as are types other than fixed
                    // and removable.
                    try { tipo = new DriveInfo(disco.Radice).DriveType; }
                    catch { continue; }
                    if (tipo == DriveType.Fixed || tipo == DriveType.Removable)
                        dischi.Add((disco.Lettera, tipo == DriveType.Removable ? "usb" : "interno", disco.LiberiGb, disco.TotaleGb));
                }
            }
            catch { }
        }

        var scelte = SceltePerLImmagine(dischi, Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\");
        // A saved destination that is not among the connected drives is still offered, marked as
        // not connected, so the selection does not silently jump.
        if (_imageTargetPath.Length > 0 && !scelte.Exists(s => s.Valore == _imageTargetPath))
            scelte.Add(new SceltaImmagine(_imageTargetPath, Loc.T("{0} · non collegato adesso", "{0} · not connected now", _imageTargetPath)));
        return scelte;
    }

    internal static List<SceltaImmagine> SceltePerLImmagine(IEnumerable<(string lettera, string tipo, double liberiGb, double totaleGb)>? dischi, string discoDiSistema)
    {
        // The "same as files" row always comes first; drives on the system drive are left out.
        var scelte = new List<SceltaImmagine> { new(ComeIFile, Loc.T("Come la copia dei file", "Same as the file copy")) };
        foreach (var disco in dischi ?? Enumerable.Empty<(string, string, double, double)>())
        {
            if (BackupService.SulDiscoDiSistema(disco.lettera, discoDiSistema)) continue;
            string tipo = disco.tipo == "usb" ? Loc.T("disco USB", "USB drive") : Loc.T("disco interno", "internal drive");
            scelte.Add(new SceltaImmagine(disco.lettera, Loc.T("{0} · {1} · {2} liberi su {3}", "{0} · {1} · {2} free of {3}",
                disco.lettera, tipo, TestiVitali.Gb(disco.liberiGb), TestiVitali.Gb(disco.totaleGb))));
        }
        return scelte;
    }

    public bool IsBackupRunning
    {
        get => _isBackupRunning;
        set { if (SetProperty(ref _isBackupRunning, value)) OnPropertyChanged(nameof(SiPuoFermare)); }
    }

    /// <summary>
    /// Stopping is offered only for a backup started from this page, never for one being followed
    /// from elsewhere.
    /// </summary>
    public bool SiPuoFermare => _isBackupRunning && _staCopiandoQui;

    public int ProgressPercent
    {
        get => _progressPercent;
        set { if (SetProperty(ref _progressPercent, value)) OnPropertyChanged(nameof(ProgressText)); }
    }

    public string ProgressText => ProgressPercent + "%";

    public string ProgressLabel
    {
        get => _progressLabel;
        set => SetProperty(ref _progressLabel, value);
    }

    public IRelayCommand SaveCommand { get; }
    public IRelayCommand BackupNowCommand { get; }
    public IRelayCommand FermaBackupCommand { get; }
    public IRelayCommand BrowseCommand { get; }
    public IRelayCommand RestoreCommand { get; }
    public IRelayCommand AddFolderCommand { get; }
    public IRelayCommand<string> RemoveFolderCommand { get; }
    public IRelayCommand SystemImageNowCommand { get; }
    public IRelayCommand ApriLImmagineCommand { get; }
    public IRelayCommand ChiavettaDiRipristinoCommand { get; }

    public bool ImmagineApertaOra => _immagineAperta != null;

    public string TestoApriImmagine
        => ImmagineApertaOra ? Loc.T("Chiudi l'immagine", "Close the image") : Loc.T("Prendi un file dall'immagine", "Take a file from the image");

    /// <summary>Apre l'ultima immagine di sistema in sola lettura per prenderne dei file, oppure la richiude.</summary>
    private async Task ApriOChiudiLImmagineAsync()
    {
        // Toggles: an open image is disposed and forgotten, otherwise the newest image on the
        // current destination is opened read-only.
        if (_immagineAperta != null)
        {
            _immagineAperta.Dispose();
            _immagineAperta = null;
            StatusText = Loc.T("Immagine chiusa.", "Image closed.");
        }
        else
        {
            ApplyToConfig();
            string? vhdx = ImmagineAperta.UltimoVhdx(BackupService.DestinazioneDellImmagine(_cfg));
            if (vhdx == null)
            {
                StatusText = Loc.T("Sulla destinazione scelta non c'è ancora un'immagine di sistema.", "There is no system image on the chosen destination yet.");
                return;
            }
            string perche = "";
            var aperta = await Task.Run(() => ImmagineAperta.Apri(vhdx, true, out perche));
            // An image that opens without volumes is disposed at once and reported as not
            // openable.
            if (aperta == null || aperta.Volumi.Count == 0)
            {
                aperta?.Dispose();
                StatusText = Loc.T("L'immagine non si apre: {0}", "The image doesn't open: {0}",
                    perche.Length > 0 ? perche : Loc.T("Windows non le ha dato un disco.", "Windows didn't give it a drive."));
                return;
            }
            _immagineAperta = aperta;
            // The Windows volume is preferred; otherwise the first volume is shown in Explorer.
            string disco = aperta.VolumeDiWindows.Length > 0 ? aperta.VolumeDiWindows : aperta.Volumi[0];
            ComeUtente.TramiteExplorer(disco);
            StatusText = Loc.T("L'immagine è aperta in sola lettura come disco {0}: copia fuori i file che ti servono, poi premi “Chiudi l'immagine”. Non si può cambiare niente dentro.",
                "The image is open read-only as drive {0}: copy out the files you need, then press “Close the image”. Nothing inside can be changed.", disco.TrimEnd('\\'));
        }
        OnPropertyChanged(nameof(ImmagineApertaOra));
        OnPropertyChanged(nameof(TestoApriImmagine));
    }

    private void CreaLaChiavettaDiRipristino()
    {
        try
        {
            // Starts the Windows recovery drive tool through the shell; a failure to start becomes
            // a status message.
            Process.Start(new ProcessStartInfo(ProcessRunner.ResolveSystemExe("RecoveryDrive.exe")) { UseShellExecute = true });
            StatusText = Loc.T("Si è aperto “Crea un'unità di ripristino” di Windows: serve una chiavetta USB (almeno 16 GB, verrà cancellata). Tienila da parte: è quella che fa ripartire il computer se il disco si guasta.",
                "Windows “Create a recovery drive” is open: you need a USB drive (at least 16 GB, it will be erased). Keep it somewhere safe: it’s what starts the computer if the drive fails.");
        }
        catch (Exception e)
        {
            StatusText = MessaggioDiErrore.PerLUtente("backup", "apertura dello strumento di Windows per la chiavetta di ripristino", e);
        }
    }

    private void ApplyToConfig()
    {
        // Copies every edit into `_cfg` without saving it. VersionsToKeep below 1 is stored as 1,
        // so 0 becomes 1.
        _cfg.TargetPath = (TargetPath ?? "").Trim();
        _cfg.Username = (Username ?? "").Trim();
        _cfg.IncrementalOnly = IncrementalOnly;
        _cfg.KeepVersions = KeepVersions;
        _cfg.PartiQuandoSiCollega = PartiQuandoSiCollega;
        _cfg.ScollegaAllaFine = ScollegaAllaFine;
        _cfg.Comprimi = Comprimi;
        _cfg.VersionsToKeep = VersionsToKeep < 1 ? 1 : VersionsToKeep;
        _cfg.Enabled = Enabled;
        _cfg.IncludeSystemImage = IncludeSystemImage;
        _cfg.GiorniImmagine = GiorniImmagine;
        if (_destinazioneImmagineScelta) _cfg.ImageTargetPath = _imageTargetPath;
        _cfg.Folders = new List<string>(Folders);
        // An unparsable time leaves the previously stored hour and minute unchanged.
        if (TryParseTime(TimeText, out int ore, out int minuti))
        {
            _cfg.Hour = ore;
            _cfg.Minute = minuti;
        }
        // The password is stored only when one was typed, and only in the form returned by
        // ProtectPassword; an empty box keeps the stored one.
        if (!string.IsNullOrEmpty(Password)) _cfg.ProtectedPassword = _service.ProtectPassword(Password);
    }

    public event Action? PasswordConsegnata;

    private string Firma()
        => string.Join("|",
            (TargetPath ?? "").Trim(), (Username ?? "").Trim(), (TimeText ?? "").Trim(),
            IncrementalOnly, KeepVersions, Enabled, IncludeSystemImage, GiorniImmagine,
            PartiQuandoSiCollega, ScollegaAllaFine, Comprimi, string.Join(";", Folders), _imageTargetPath);

    /// <summary>C'è qualcosa di scritto che non è ancora stato salvato?</summary>
    public bool DaSalvare => Firma() != _firmaSalvata || !string.IsNullOrEmpty(Password);

    public ControlloDestinazione Destinazione { get; private set; }

    public bool CosaFatto => Folders.Count > 0;

    public bool DoveFatto => Destinazione.Valida;

    /// <summary>
    /// The third step counts as done when the automatic backup is on with a valid time, and either
    /// edits are pending or the schedule is not known to be missing (null counts).
    /// </summary>
    public bool QuandoFatto => Enabled && TryParseTime(TimeText, out _, out _) && (DaSalvare || _pianificato != false);

    /// <summary>
    /// True when the known scheduled state disagrees with the edited switch, meaning the change
    /// waits for a save.
    /// </summary>
    private bool AutomaticoInSospeso => _pianificato.HasValue && _pianificato.Value != Enabled;

    public PassoDelBackup PassoAttivo => PassiDelBackup.Attivo(CosaFatto, DoveFatto, QuandoFatto);

    public string TestoCosa => PassiDelBackup.TestoCosa(Folders.Count);

    public string TestoDove => PassiDelBackup.TestoDove(TargetPath, DoveFatto);

    public string TestoQuando
        => PassiDelBackup.TestoQuando(Enabled, TryParseTime(TimeText, out int ore, out int minuti) ? Loc.Orario(ore, minuti) : (TimeText ?? "").Trim());

    internal static string NomeDelPasso(int numero, string titolo, string testo, bool fatto, bool attivo)
        => Loc.T("Passo {0}, {1}: {2}", "Step {0}, {1}: {2}", numero, titolo, testo)
           + (fatto ? Loc.T(", fatto", ", done") : attivo ? Loc.T(", da fare adesso", ", to do now") : "");

    public string NomePassoCosa
        => NomeDelPasso(1, Loc.T("cosa salvare", "what to back up"), TestoCosa, CosaFatto, PassoAttivo == PassoDelBackup.Cosa);

    public string NomePassoDove
        => NomeDelPasso(2, Loc.T("dove salvare", "where to save"), TestoDove, DoveFatto, PassoAttivo == PassoDelBackup.Dove);

    public string NomePassoQuando
        => NomeDelPasso(3, Loc.T("quando", "when"), TestoQuando, QuandoFatto, PassoAttivo == PassoDelBackup.Quando);

    public bool SiPuoEseguire => !IsBackupRunning && !DaSalvare && CosaFatto && DoveFatto;

    public bool SiPuoFareLImmagine => !IsBackupRunning && DoveFatto;

    public string LivelloFascia
    {
        get
        {
            StatoDelBackup? stato = null;
            try { stato = _service.Stato(); }
            catch { }
            return SpieDelloStato.LivelloDelBackup(stato, DateTime.Now, CopiaSulloStessoDisco) switch
            {
                "da-sistemare" => "sistema",
                "da-guardare" => "guarda",
                _ => "ok",
            };
        }
    }

    public string TestoFascia
    {
        get
        {
            string automatico = "";
            // The schedule text is folded in with its first letter lowercased and a trailing
            // period added, only once the scheduled state is known.
            if (_pianificato.HasValue && !string.IsNullOrEmpty(ScheduleStateText))
            {
                automatico = Loc.T("Backup automatico", "Automatic backup") + " " + char.ToLowerInvariant(ScheduleStateText[0]) + ScheduleStateText.Substring(1);
                if (!automatico.EndsWith(".", StringComparison.Ordinal)) automatico += ".";
            }
            // While the schedule disagrees with the switch, the missing-items text ignores the
            // pending save and treats the automatic part as done.
            string manca = AutomaticoInSospeso
                ? PassiDelBackup.CosaManca(CosaFatto, DoveFatto, true, false)
                : PassiDelBackup.CosaManca(CosaFatto, DoveFatto, Enabled && _pianificato.GetValueOrDefault(), DaSalvare);
            string vecchio = "";
            try
            {
                var stato = _service.Stato();
                // The age sentence appears when the last successful backup is old, or when no
                // success has happened since configuration; its first letter is capitalised.
                if ((!stato.MaiFatto && stato.Esito == "ok" && stato.Vecchio(DateTime.Now)) || stato.MaiRiuscitoDaConfigurato(DateTime.Now))
                {
                    string pezzo = ContoDelleCose.PezzoDelBackup(stato, DateTime.Now).Item3;
                    vecchio = char.ToUpperInvariant(pezzo[0]) + pezzo.Substring(1) + ".";
                }
            }
            catch { }
            return (Destinazione.Avviso + " " + vecchio + " " + automatico + " " + manca).Trim();
        }
    }

    public string AzioneFascia
        => PassoAttivo != PassoDelBackup.Quando || !Enabled || CopiaSulloStessoDisco
            ? PassiDelBackup.AzioneDellaFascia(PassoAttivo, CopiaSulloStessoDisco)
            : "";

    /// <summary>
    /// A destination that passes the check but still carries a warning is treated as a copy on the
    /// same drive.
    /// </summary>
    public bool CopiaSulloStessoDisco => Destinazione.Valida && Destinazione.Avviso.Length > 0;

    public bool HaAzioneFascia => AzioneFascia.Length > 0 && !IsBackupRunning;

    public bool SalvaInEvidenza => AzioneFascia.Length == 0 && (DaSalvare || (PassoAttivo == PassoDelBackup.Quando && Enabled));

    internal void ImpostaDischi(List<DiscoCollegato> dischi)
    {
        // Drives supplied here are kept; the asynchronous read stops replacing them.
        _dischiAMano = true;
        _dischi = dischi;
        RicalcolaIPassi();
    }

    public string DiscoSuggerito
        => _dischi != null
            ? PassiDelBackup.DiscoDaSuggerire(_dischi, Environment.GetEnvironmentVariable("SystemDrive") ?? "C:", Folders, _lettereCede, _lettereDeiFile)
            : "";

    public string TestoDiscoSuggerito
        => DiscoSuggerito.Length > 0
            ? Loc.T("Scrive {0}", "Fills in {0}", DiscoSuggerito)
            : Loc.T("Adesso non c’è un altro disco collegato, diverso da quello dei file.", "There is no other drive connected right now, different from the one with the files.");

    public IRelayCommand SuggerisciDiscoCommand { get; }

    public IRelayCommand SuggerisciReteCommand { get; }

    public event Action? ScriviIlNas;

    private void SuggerisciRete()
    {
        string rete = PassiDelBackup.ReteDaSuggerire(PassiDelBackup.CondivisioniNote(), Folders);
        // With no known share, the destination becomes just the `\\` prefix so the user can type
        // the rest; ScriviIlNas lets the view react to it.
        TargetPath = rete.Length > 0 ? rete : @"\\";
        ScriviIlNas?.Invoke();
    }

    private void RicalcolaIPassi()
    {
        // Folders is null only before the constructor assigns it; the guard also stops a nested
        // recomputation triggered by the notifications below.
        if (_staRicalcolando || Folders == null) return;
        _staRicalcolando = true;
        try
        {
            // Rebuilds the destination check, then raises every derived property, because none of
            // them store a value of their own.
            Destinazione = PassiDelBackup.Controlla(TargetPath, Folders, _lettereCede, _lettereDeiFile);
            AvvisoDestinazione = Destinazione.Problema;
            foreach (string nome in Ricalcolate) OnPropertyChanged(nome);
            (SuggerisciDiscoCommand as RelayCommand)?.NotifyCanExecuteChanged();
        }
        finally { _staRicalcolando = false; }
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Any watched property triggers a full recomputation. An empty property name is not in the
        // set, so a whole-page refresh needs an explicit RicalcolaIPassi call.
        if (e.PropertyName != null && CambianoIPassi.Contains(e.PropertyName)) RicalcolaIPassi();
    }

    /// <summary>
    /// Accepts exactly one colon with integer hours 0–23 and minutes 0–59. "21:30" gives 21 and 30,
    /// "9:5" gives 9 and 5, and "24:00" or "21.30" return false with 12:00 in the outputs.
    /// </summary>
    private static bool TryParseTime(string s, out int h, out int m)
    {
        h = 12;
        m = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        var parti = s.Split(':');
        if (parti.Length == 2 && int.TryParse(parti[0], out h) && int.TryParse(parti[1], out m)
            && h >= 0 && h <= 23 && m >= 0 && m <= 59)
            return true;
        h = 12;
        m = 0;
        return false;
    }

    private string _rigaDoveFile = "";
    private string _rigaDoveImmagine = "";
    private string _avvisoAltroDisco = "";
    private string _avvisoSpazioImmagini = "";
    private string _notaImmagini = "";

    public string RigaDoveFile
    {
        get => _rigaDoveFile;
        private set => SetProperty(ref _rigaDoveFile, value);
    }

    public string RigaDoveImmagine
    {
        get => _rigaDoveImmagine;
        private set => SetProperty(ref _rigaDoveImmagine, value);
    }

    public string AvvisoImmagineAltroDisco
    {
        get => _avvisoAltroDisco;
        private set => SetProperty(ref _avvisoAltroDisco, value);
    }

    public string AvvisoSpazioImmagini
    {
        get => _avvisoSpazioImmagini;
        private set => SetProperty(ref _avvisoSpazioImmagini, value);
    }

    public string NotaImmagini
    {
        get => _notaImmagini;
        private set => SetProperty(ref _notaImmagini, value);
    }

    public bool MostraDoveVanno => RigaDoveFile.Length > 0;

    public ObservableCollection<RigaVersioneImmagine> VersioniImmagine { get; } = new();

    public bool CiSonoVersioni => VersioniImmagine.Count > 0;

    /// <summary>Si può togliere solo dal disco attaccato a questo PC: su un NAS non riusciamo a farlo da qui.</summary>
    public bool SiPossonoTogliereVersioni
        => _misuraImmagini is { InRete: false }
           && (_misuraImmagini?.Versioni?.Count ?? 0) > 1 && !_togliendoImmagini;

    public IReadOnlyList<int> SceltaTieniVersioni
        => Enumerable.Range(1, Math.Max(1, (_misuraImmagini?.Versioni?.Count ?? 2) - 1)).ToList();

    private int _tieniVersioni = 2;

    public int TieniVersioni
    {
        get => _tieniVersioni;
        // Values below 1 are stored as 1.
        set => SetProperty(ref _tieniVersioni, Math.Max(1, value));
    }

    public async Task RileggiDoveVannoAsync()
    {
        // Cancels the previous measurement and gives this one 90 seconds; the source is stored so
        // a later call can tell whether it was overtaken.
        _misuraDove?.Cancel();
        var fermo = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        _misuraDove = fermo;

        // Measures the saved configuration from disk, not the unsaved edits; if the load returns
        // null, the working copy is used.
        var c = _service.Load() ?? _cfg;
        string destFile = (c?.TargetPath ?? "").Trim();
        if (destFile.Length == 0) { Svuota(); return; }

        string destImmagine = BackupService.DestinazioneDellImmagine(c!);
        bool attiva = c!.IncludeSystemImage;

        // Rows appear at once with an unknown size (-1); the sizes arrive after the background
        // measurement.
        RigaDoveFile = DoveVannoIBackup.RigaFile(destFile, -1);
        RigaDoveImmagine = DoveVannoIBackup.RigaImmagine(attiva, destImmagine, null, c.GiorniImmagine);
        AvvisoImmagineAltroDisco = attiva ? DoveVannoIBackup.AvvisoAltroDisco(destFile, destImmagine) : "";
        OnPropertyChanged(nameof(MostraDoveVanno));

        string cartellaDelPc = _service.PcBackupRoot(c!);
        try
        {
            var (occupato, immagini) = await Task.Run(() =>
            {
                // Network destinations are connected before measuring, so both the file folder and
                // the images can be reached.
                if (destFile.StartsWith(@"\\")) _service.CollegaAlNas(c!, destFile);
                long o = DoveVannoIBackup.MisuraIFile(cartellaDelPc, fermo.Token);
                var m = DoveVannoIBackup.MisuraLeImmagini(destImmagine, fermo.Token);
                return (o, m);
            }, fermo.Token).ConfigureAwait(true);

            // If another measurement started during this one, these results are stale and are
            // dropped.
            if (!ReferenceEquals(_misuraDove, fermo)) return;

            _misuraImmagini = immagini;
            RigaDoveFile = DoveVannoIBackup.RigaFile(destFile, occupato);
            RigaDoveImmagine = DoveVannoIBackup.RigaImmagine(attiva, destImmagine, immagini, c.GiorniImmagine);
            AvvisoImmagineAltroDisco = attiva || immagini.ByteImmagini > 0
                ? DoveVannoIBackup.AvvisoAltroDisco(destFile, destImmagine) : "";
            AvvisoSpazioImmagini =
                DoveVannoIBackup.AvvisoSpazio(immagini);
            VersioniImmagine.Clear();
            // Versions are listed in reverse order of the measurement, showing the identifier when
            // a version has no date.
            foreach (var v in (immagini.Versioni ?? new List<VersioneImmagine>()).AsEnumerable().Reverse())
                VersioniImmagine.Add(new RigaVersioneImmagine(v.Quando?.ToString(Loc.FormatoData("dd/MM/yyyy HH:mm"), Loc.CulturaDelleDate) ?? v.Identificatore));
            // Keeps the kept-versions choice within the new range; for example, 5 with only three
            // versions drops to 2.
            if (TieniVersioni > SceltaTieniVersioni.Max()) TieniVersioni = SceltaTieniVersioni.Max();
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Log.Warn("backup", "dove vanno i backup: misura non riuscita: " + e.Message); }
        // Raised after success, cancellation or failure alike, so dependent bindings follow
        // `_misuraImmagini`.
        OnPropertyChanged(nameof(CiSonoVersioni));
        OnPropertyChanged(nameof(SiPossonoTogliereVersioni));
        OnPropertyChanged(nameof(SceltaTieniVersioni));
    }

    private void Svuota()
    {
        RigaDoveFile = RigaDoveImmagine = AvvisoImmagineAltroDisco = AvvisoSpazioImmagini = "";
        _misuraImmagini = null;
        VersioniImmagine.Clear();
        OnPropertyChanged(nameof(MostraDoveVanno));
        OnPropertyChanged(nameof(CiSonoVersioni));
        OnPropertyChanged(nameof(SiPossonoTogliereVersioni));
    }

    /// <summary>
    /// Apre la domanda solo se togliere una cosa è davvero possibile: senza disco locale, o già al minimo,
    /// non c'è da avvisare nessuno e sarebbe un rumore in più a ogni giro.
    /// </summary>
    public (string Titolo, string Corpo, string Nota)? DomandaPerTogliere()
    {
        // Returns null unless a local removal is possible and the chosen count would actually
        // remove something.
        if (!SiPossonoTogliereVersioni) return null;
        var versioni = _misuraImmagini!.Versioni;
        if (DoveVannoIBackup.DaTogliere(versioni.Count, TieniVersioni) == 0) return null;
        return DoveVannoIBackup.Domanda(DoveVannoIBackup.Disco(_misuraImmagini.Destinazione), versioni, TieniVersioni);
    }

    public async Task TogliLeImmaginiVecchieAsync()
    {
        // Refuses while any backup is running; the destination, starting size and count are
        // captured before the await.
        if (!SiPossonoTogliereVersioni || BackupService.BackupInCorso()) return;
        var dest = _misuraImmagini!.Destinazione;
        long prima = _misuraImmagini.ByteImmagini;
        int tieni = TieniVersioni;
        // Removal disables its own button through `_togliendoImmagini` until the new measurement
        // completes.
        _togliendoImmagini = true;
        OnPropertyChanged(nameof(SiPossonoTogliereVersioni));
        NotaImmagini = Loc.T("Windows sta togliendo le immagini vecchie.", "Windows is removing the old images.");

        string errore;
        try { errore = await Task.Run(() => DoveVannoIBackup.TieniLeUltime(dest!, tieni)).ConfigureAwait(true); }
        catch (Exception e) { errore = e.Message; }

        _togliendoImmagini = false;
        await RileggiDoveVannoAsync().ConfigureAwait(true);
        long dopo = _misuraImmagini?.ByteImmagini ?? -1;
        // Freed space is reported only when both sizes are known and shrank: 120 GB before and 80
        // GB after reports 40 GB. Otherwise a generic message says Windows may return the space
        // later.
        NotaImmagini = errore.Length > 0 ? Loc.T("Windows non ha tolto le immagini: {0}", "Windows did not remove the images: {0}", errore)
            : prima > 0 && dopo >= 0 && prima > dopo
            ? Loc.T("Fatto: liberati {0} sul disco {1}.", "Done: {0} freed on drive {1}.", CleanupService.FormatBytes(prima - dopo), DoveVannoIBackup.Disco(dest))
            : Loc.T("Fatto. Windows può impiegare qualche minuto a restituire lo spazio.", "Done. Windows may take a few minutes to give the space back.");
    }

    /// <summary>L’arco de’ traguardi: i backup riusciti degli ultimi 30 giorni (niente backup = niente pallino).</summary>
    private double?[] _pallini = Array.Empty<double?>();

    public double?[] PalliniBackup
    {
        get => _pallini;
        private set => SetProperty(ref _pallini, value);
    }

    /// <summary>Accesa solo se l’ultimo backup ha fallito.</summary>
    private bool _ultimoNonRiuscito;

    public bool UltimoNonRiuscito
    {
        get => _ultimoNonRiuscito;
        private set { if (SetProperty(ref _ultimoNonRiuscito, value)) OnPropertyChanged(nameof(MostraPallini)); }
    }

    public string ContoPallini => FraseDeiPallini(PalliniBackup);
    public bool PalliniHannoDati => BraleTra.Controls.GraficoNelTempo.AbbastanzaDati(PalliniBackup);
    public string NomePallini => Loc.T("Backup negli ultimi 30 giorni: {0}", "Backup over the last 30 days: {0}", ContoPallini);
    /// <summary>Non si vede una serie di puntini spenti finché non c’è campo né un backup andato male.</summary>
    public bool MostraPallini => PalliniDaMostrare(PalliniBackup, UltimoNonRiuscito);
    /// <summary>
    /// Shown when the last backup failed or at least one day is covered: [null, 0, 1] shows, while
    /// [0, 0] with no failure does not.
    /// </summary>
    internal static bool PalliniDaMostrare(double?[]? p, bool ultimoNonRiuscito)
        => ultimoNonRiuscito || (p ?? Array.Empty<double?>()).Any(v => v > 0);
    internal static string FraseDeiPallini(double?[]? p)
    {
        // Needs at least three days with data, otherwise the phrase is empty. For example, [null,
        // 1, 0, 1] has three data days and two covered.
        var dati = (p ?? Array.Empty<double?>()).Where(v => v.HasValue).ToList();
        if (dati.Count < 3) return "";
        int coperti = dati.Count(v => v > 0);
        return coperti != 0
            ? Loc.N(coperti, "1 giorno coperto da un backup recente (meno di 48 ore)", "{0} giorni coperti da un backup recente (meno di 48 ore)",
                "1 day covered by a recent backup (less than 48 hours)", "{0} days covered by a recent backup (less than 48 hours)")
            : Loc.T("nessun giorno coperto da un backup recente", "no day covered by a recent backup");
    }

    private bool _appenaFattoUnBackup;

    /// <summary>
    /// Flags the next state read to record the milestone once, then refreshes the destination
    /// sizes.
    /// </summary>
    private void DopoUnBackup()
    {
        _appenaFattoUnBackup = true;
        RileggiDoveVannoAsync();
    }
    private bool _palliniInLettura;
    private void AggiornaIPallini(bool ultimoNonRiuscito, StatoDelBackup? stato = null)
    {
        UltimoNonRiuscito = ultimoNonRiuscito;
        // Only the first state read after a backup records it; the flag is cleared at once so
        // later reads do not record again.
        bool registra = _appenaFattoUnBackup && stato != null;
        _appenaFattoUnBackup = false;
        // While a read is running, plain rereads are skipped; a recording read still starts.
        if (_palliniInLettura && !registra) return;                 // una rilettura resta ferma finché quella è in corso
        _palliniInLettura = true;
        Task.Run(() =>
        {
            try
            {
                if (registra)                                        // il backup si appunta una volta, non una per ogni lettura dello stato
                {
                    RaccoltaTraguardi.RegistraIlBackup(stato!, DateTime.Now);
                    StoricoGrafici.Dimentica();                      // il disegno non sa del traguardo che è appena uscito: deve pescarlo
                }
                return StoricoGrafici.Leggi(DateTime.Now);
            }
            catch (Exception e) { Log.Warn("backup", "pallini: " + e.Message); return null; }
        }).ContinueWith(t =>
        {
            _palliniInLettura = false;
            if (t.Result == null) return;    // senza campo non si vedono cerchietti finti: al posto loro, niente
            // Maps each day to 1 for a success, 0 for a failure, and null for a day without data.
            PalliniBackup = t.Result.BackupOk.Select<bool?, double?>(b => b is null ? null : (b.Value ? 1 : 0)).ToArray();
            OnPropertyChanged(nameof(ContoPallini));
            OnPropertyChanged(nameof(PalliniHannoDati));
            OnPropertyChanged(nameof(NomePallini));
            OnPropertyChanged(nameof(MostraPallini));
        }, SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default);
    }

    // Le altre cose che fanno backup (quella del vassoio, quella del telefono) non cambiano queste
    // impostazioni loro da sole, ma registrano quando finiscono il backup e risalvano l'orario del
    // programma. Senza leggere lì, la tabella restava indietro: mostrava il programma di prima e,
    // se era stato spento e riacceso, " · non risulta attivo" — il contrario di quello che era.
    private void QuandoCambianoDaFuori(object? sender, EventArgs e)
    {
        // The event may arrive on another thread; the reread is posted to the UI thread that owns
        // the bound collections.
        if (!_filo.CheckAccess()) { _filo.BeginInvoke(RileggiLeImpostazioniSalvate); return; }
        RileggiLeImpostazioniSalvate();
    }

    /// <summary>Riprende da disco le impostazioni salvate e ridisegna tutta la pagina.</summary>
    public void RileggiLeImpostazioniSalvate()
    {
        BackupConfig? letto;
        try { letto = _service.Load(); }
        catch (Exception e) { Log.Warn("backup", "impostazioni non rilette: " + e.Message); return; }
        if (letto == null) return;

        // Unsaved edits are discarded. Backing fields are written directly so no setter triggers
        // recomputation one property at a time.
        _cfg = letto;
        _targetPath = _cfg.TargetPath;
        _username = _cfg.Username;
        _timeText = $"{_cfg.Hour:00}:{_cfg.Minute:00}";
        _incrementalOnly = _cfg.IncrementalOnly;
        _keepVersions = _cfg.KeepVersions;
        _partiQuandoSiCollega = _cfg.PartiQuandoSiCollega;
        _scollegaAllaFine = _cfg.ScollegaAllaFine;
        _comprimi = _cfg.Comprimi;
        _versionsToKeep = _cfg.VersionsToKeep;
        _enabled = _cfg.Enabled;
        _includeSystemImage = _cfg.IncludeSystemImage;
        _giorniImmagine = _cfg.GiorniImmagine < 1 ? 7 : _cfg.GiorniImmagine;
        _imageTargetPath = _cfg.ImageTargetPath ?? "";
        _foldersSummary = _service.FoldersSummary(_cfg);

        Folders.Clear();
        foreach (var f in _service.GetFolders(_cfg)) Folders.Add(f);
        _pianificato = _cfg.ScheduledKnown;
        _scheduleStateText = TestoPianificazione(_pianificato);
        _firmaSalvata = Firma();

        _statusText = Loc.T("Impostazioni aggiornate: sono quelle appena salvate.", "Settings updated: these are the ones just saved.");
        // An empty name refreshes every binding at once; because it does not match the watched
        // names, the steps are recomputed explicitly on the next line.
        OnPropertyChanged(string.Empty);
        RicalcolaIPassi();
        RefreshOutcomeFromConfig();
        InitAsync();
        RileggiDoveVannoAsync();
    }

    private async Task RestoreAsync()
    {
        // Edits are applied first, so the folder opened follows the destination currently typed.
        ApplyToConfig();
        StatusText = Loc.T("Apertura della cartella dei backup…", "Opening the backup folder…");
        var cfg = _cfg;
        bool aperta;
        try { aperta = await Task.Run(() => _service.OpenBackupFolder(cfg)); }
        catch (Exception e) { Log.Warn("backup", "apertura della cartella dei backup: " + e.Message); aperta = false; }
        StatusText = aperta
            ? Loc.T("Cartella dei backup aperta. I file sono copie normali: trascina fuori quelli che ti servono.", "The backup folder is open. The files are plain copies: drag out the ones you need.")
            : Loc.T("La cartella dei backup non c’è ancora, oppure adesso non si raggiunge (disco staccato o rete assente). " +
                    "Dopo il primo backup, con la destinazione collegata, le copie si sfogliano da qui.",
                    "The backup folder doesn't exist yet, or it can't be reached right now (drive unplugged or no network). After the first backup, with the destination connected, you can browse the copies from here.");
    }

    /// <summary>Parla all’utente: “Backup adesso” copia davvero i file, obiettivo dichiarato.</summary>
    internal static string FraseConfermaBackupAdesso(string destinazione)
        => Loc.T("Prima si salvano le impostazioni di questa pagina, poi si copiano le cartelle scelte in {0}. La prima volta copia tutto, poi solo le modifiche. I file sul computer non si toccano.",
                 "First the settings on this page are saved, then the chosen folders are copied to {0}. The first time everything is copied, then only the changes. The files on the computer aren't touched.", destinazione);

    private async Task BackupNowAsync()
    {
        _ultimoBackupRiuscito = false;
        // The backup runs with saved settings, so pending edits block it first. A missing or
        // invalid destination is reported only when folders exist, and an empty folder list is
        // checked after applying edits.
        if (DaSalvare) { StatusText = Loc.T("Premi prima “Salva impostazioni”: il backup usa le impostazioni salvate.", "Press “Save settings” first: the backup uses the saved settings."); return; }
        if (!DoveFatto && Folders.Count > 0)
        { StatusText = AvvisoDestinazione.Length > 0 ? AvvisoDestinazione : Loc.T("Manca la destinazione: scegli dove salvare il backup.", "No destination: choose where to save the backup."); return; }
        ApplyToConfig();
        if (Folders.Count == 0) { StatusText = Loc.T("Nessuna cartella da salvare: aggiungine almeno una in “Cosa salvare”.", "No folder to save: add at least one under “What gets backed up”."); return; }
        StatusText = Loc.T("Controllo della destinazione…", "Checking the destination…");
        var check = await CheckTargetAsync();
        if (!check.ok) { StatusText = Loc.T("Impossibile avviare: ", "Can't start: ") + check.detail; return; }
        // Confirmation comes after the destination check, so the user is never asked about a
        // destination that cannot be reached.
        if (!DangerGate.Confirm(Loc.T("Fare il backup adesso?", "Back up now?"), FraseConfermaBackupAdesso(_cfg.TargetPath), true, Loc.T("Fai il backup", "Back up"))) return;

        _staCopiandoQui = true;
        OnPropertyChanged(nameof(SiPuoFermare));
        StatusText = Loc.T("Impostazioni salvate. Backup in corso… (la prima volta copia tutto, poi solo le modifiche). BraleTra resta utilizzabile.",
            "Settings saved. Backup in progress… (the first time copies everything, then only the changes). BraleTra stays usable.");
        IsBackupRunning = true;
        ProgressPercent = 0;
        Avanzamento.Inizia(Loc.T("Preparazione del backup…", "Getting the backup ready…"));
        try
        {
            // The configuration is saved before copying. Progress percentages update both the bar
            // and Avanzamento with a total of 100.
            await _service.SalvaAsync(_cfg).ConfigureAwait(true);
            var progress = new Progress<int>(p => { ProgressPercent = p; Avanzamento.TotaleNoto(100); Avanzamento.Fatti(p); });
            var campione = new CampioneLavoro { Copia = true };
            Avanzamento.Campiona(campione);
            bool ok = await Task.Run(() => _service.RunFileBackupNow(_cfg, progress, p => Avanzamento.Passo(p), campione, "app"));
            _ultimoBackupRiuscito = ok;
            DopoUnBackup();
            RefreshOutcomeFromConfig();
            // Branches in order: stopped by the user, not started because another backup runs,
            // failed, completed with skipped files in use, completed with a plain note, completed
            // with warnings, and plain success.
            if (!ok && _service.UltimoFermato)
            {
                StatusText = FraseFermato(_service.ParzialiTolti);
                Toast.Show(Loc.T("Backup fermato.", "Backup stopped."), ToastKind.Info);
            }
            else if (!ok && _service.UltimoNonPartitoPercheInCorso)
            {
                StatusText = _service.LastRunErrorDetail;
                Toast.Show(Loc.T("C'è già un backup in corso.", "A backup is already running."), ToastKind.Info);
            }
            else if (!ok)
            {
                StatusText = Loc.T("Backup non riuscito: il motivo esatto è indicato in alto (e nel registro di BraleTra).", "Backup failed: the exact reason is shown at the top (and in the BraleTra log).");
                Toast.ShowConPagina(Loc.T("Backup non riuscito", "Backup failed"), Loc.T("Il motivo esatto è nella pagina Backup e ripristino.", "The exact reason is on the Backup and restore page."), ToastKind.Error, Loc.T("Vedi il motivo", "See the reason"), typeof(BackupPage));
            }
            else if (_service.SaltatiInUsoUltimo > 0)
            {
                // Ha funzionato, ma non ha copiato tutto: un file era aperto e non si è potuto leggere.
                // Lo diciamo a fianco della data dell'ultimo backup (dove l'occhio si ferma quando lo guarda), non al posto suo.
                string nota = _service.Stato().NotaInUso;
                StatusText = Loc.T("Backup completato.", "Backup completed.") + (nota.Length > 0 ? " " + nota + "." : "");
                Toast.ShowConPagina(Loc.T("Backup completato", "Backup completed"), nota, ToastKind.Success, Loc.T("Apri Backup e ripristino", "Open Backup and restore"), typeof(BackupPage));
            }
            else if (!string.IsNullOrEmpty(_service.LastRunNote) && !_service.UltimoEsitoConAvvisi)
            {
                // La copia è andata (la cartella di un programma che non aveva nulla, per esempio): lo diciamo
                // per il nome del programma, e senza il “con avvisi”, che atterrirebbe per nulla.
                string nota = _service.LastRunNote.TrimEnd('.');
                StatusText = Loc.T("Backup completato.", "Backup completed.") + " " + nota + ".";
                Toast.ShowConPagina(Loc.T("Backup completato", "Backup completed"), nota + ".", ToastKind.Success, Loc.T("Apri Backup e ripristino", "Open Backup and restore"), typeof(BackupPage));
            }
            else if (!string.IsNullOrEmpty(_service.LastRunNote))
            { StatusText = Loc.T("Backup completato con avvisi: dettagli in alto.", "Backup completed with warnings: details at the top."); Toast.ShowConPagina(Loc.T("Backup completato con avvisi", "Backup completed with warnings"), _service.LastRunNote!, ToastKind.Warning, Loc.T("Vedi gli avvisi", "See the warnings"), typeof(BackupPage)); }
            else
            { StatusText = Loc.T("Backup completato. I file sono sulla destinazione: “Apri la cartella dei backup” li mostra.", "Backup completed. The files are on the destination: “Open the backup folder” shows them."); Toast.ShowConPagina(Loc.T("Backup completato", "Backup completed"), Loc.T("I file sono sulla destinazione scelta.", "The files are on the chosen destination."), ToastKind.Success, Loc.T("Apri Backup e ripristino", "Open Backup and restore"), typeof(BackupPage)); }
        // The drive is disconnected only after a successful backup and only when that option is
        // saved; a drive letter not found skips it.
        if (_cfg.ScollegaAllaFine && _ultimoBackupRiuscito)
        {
            string lettera = DiscoDiBackup.Trova(_cfg);
            if (lettera.Length > 0)
            {
                var (scollegato, nota) = await Task.Run(() =>
                {
                    bool fatto = DiscoDiBackup.Scollega(lettera, out string lanota);
                    return (fatto, lanota);
                });
                StatusText += " " + (scollegato
                    ? Loc.T("Il disco è stato scollegato: si può staccare (così un virus non può raggiungere la copia).", "The drive has been disconnected: it can be unplugged (so a virus can't reach the copy).")
                    : Loc.T("Il disco non è stato scollegato: ", "The drive wasn't disconnected: ") + nota);
            }
        }
        }
        catch (Exception ex) { StatusText = MessaggioDiErrore.PerLUtente("backup", "copia di sicurezza", ex); }
        finally { Avanzamento.Finisci(); IsBackupRunning = false; _staCopiandoQui = false; OnPropertyChanged(nameof(SiPuoFermare)); }
    }

    private void FermaBackup()
    {
        // Only a backup started from this page can be stopped here.
        if (!_staCopiandoQui) return;
        _service.Ferma();
        StatusText = Loc.T("Arresto del backup in corso…", "Stopping the backup…");
        Avanzamento.Passo(Loc.T("Arresto del backup in corso…", "Stopping the backup…"));
    }

    /// <summary>
    /// Zero partial files gives the "none left half-copied" sentence; three gives "3 half-copied
    /// files were removed".
    /// </summary>
    internal static string FraseFermato(int parzialiTolti) =>
        Loc.T("Backup fermato. I file già copiati restano nella copia; ", "Backup stopped. The files already copied stay in the copy; ")
        + (parzialiTolti == 0
            ? Loc.T("nessun file era rimasto a metà. ", "no file was left half-copied. ")
            : Loc.N(parzialiTolti, "1 file rimasto a metà è stato tolto. ", "{0} file rimasti a metà sono stati tolti. ",
                "1 half-copied file was removed. ", "{0} half-copied files were removed. "))
        + Loc.T("Il prossimo backup copia solo quello che manca.", "The next backup copies only what is missing.");

    /// <summary>Mentre un backup partito altrove va avanti, la pagina ne mostra l'avanzamento.</summary>
    private void SeguiIlBackupDiAltri()
    {
        // Posts itself to the UI thread when raised elsewhere. A backup started on this page is
        // already shown by BackupNowAsync, so it is ignored here.
        if (!_filo.CheckAccess()) { _filo.BeginInvoke(SeguiIlBackupDiAltri); return; }
        if (_staCopiandoQui) return;
        var lavoro = LavoriInCorso.Trova("backup");
        if (lavoro == null) return;
        // The first update of a followed backup switches the page to running; later updates only
        // move the progress.
        if (!_seguoQuelloDiAltri)
        {
            _seguoQuelloDiAltri = true;
            IsBackupRunning = true;
            Avanzamento.Inizia(Loc.T("Preparazione del backup…", "Getting the backup ready…"));
            StatusText = TestoDelBackupDiAltri(lavoro.Origine);
        }
        // A negative percentage leaves the bar where it is.
        if (lavoro.Percento >= 0)
        {
            ProgressPercent = lavoro.Percento;
            Avanzamento.TotaleNoto(100);
            Avanzamento.Fatti(lavoro.Percento);
        }
        if (!string.IsNullOrEmpty(lavoro.Frase)) Avanzamento.Passo(lavoro.Frase);
    }

    private void QuandoFinisceIlBackupDiAltri(FineLavoro? fine)
    {
        // Endings of other jobs are filtered out before marshalling. The page reacts only if it
        // was following this backup.
        if (fine?.Lavoro.Id != "backup") return;
        if (!_filo.CheckAccess()) { _filo.BeginInvoke(() => QuandoFinisceIlBackupDiAltri(fine)); return; }
        if (!_seguoQuelloDiAltri) return;
        _seguoQuelloDiAltri = false;
        Avanzamento.Finisci();
        IsBackupRunning = false;
        RefreshOutcomeFromConfig();
        StatusText = fine.Frase;
    }

    /// <summary>
    /// Maps the starting origin to a sentence; any unknown origin gives the generic one.
    /// </summary>
    internal static string TestoDelBackupDiAltri(string origine) => origine switch
    {
        "vassoio" => Loc.T("Backup in corso, partito dal menu vicino all'orologio.", "Backup in progress, started from the menu by the clock."),
        "telefono" => Loc.T("Backup in corso, partito dal telefono.", "Backup in progress, started from the phone."),
        "orario" => Loc.T("Backup in corso, partito all'ora programmata.", "Backup in progress, started at the scheduled time."),
        _ => Loc.T("Backup in corso.", "Backup in progress."),
    };

    private void Browse()
    {
        try
        {
            var dlg = new OpenFolderDialog { Title = Loc.T("Scegli la cartella o il disco dove salvare il backup", "Choose the folder or drive where backups are saved") };
            // The dialog runs inside a scope that marks the interface as waiting for the user; the
            // destination changes only when the dialog returns true.
            using (AttivitaInterfaccia.AspettaLaPersona("la scelta di una cartella")) if (dlg.ShowDialog() == true) TargetPath = dlg.FolderName;
        }
        catch (Exception e) { StatusText = MessaggioDiErrore.PerLUtente("backup", "apertura della finestra per scegliere la cartella", e); }
    }

    private void AddFolder()
    {
        try
        {
            var dlg = new OpenFolderDialog();
            dlg.Title = Loc.T("Scegli una cartella da includere nel backup", "Choose a folder to include in the backup");
            bool? scelta;
            using (AttivitaInterfaccia.AspettaLaPersona("la scelta di una cartella")) scelta = dlg.ShowDialog();
            if (scelta != true) return;
            string chosen = dlg.FolderName;

            // Rejects a whole drive: for "D:\" the root equals the choice once trailing
            // backslashes are removed.
            string cartellaDelDisco = Path.GetPathRoot(chosen) ?? "";
            if (!string.IsNullOrEmpty(cartellaDelDisco)
                && string.Equals(cartellaDelDisco.TrimEnd('\\'), chosen.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                StatusText = Loc.T("Non puoi includere un intero disco (per esempio C:\\) tra le cartelle: contiene file di sistema protetti e il backup fallirebbe. Per proteggere tutto il computer c’è l’immagine di sistema, più sotto; qui aggiungi le cartelle con i tuoi file.",
                    "You can't include a whole drive (for example C:\\) among the folders: it contains protected system files and the backup would fail. To protect the whole computer there is the system image, below; add the folders with your files here.");
                return;
            }
            if (CartelleProtette.EUnaRadiceDiSistema(chosen))
            {
                StatusText = CartelleProtette.PerchePropriaNo(chosen);
                return;
            }

            // A folder already listed, compared without case, is ignored without a message.
            foreach (var existing in Folders)
                if (string.Equals(existing, chosen, StringComparison.OrdinalIgnoreCase)) return;
            Folders.Add(chosen);
            OnPropertyChanged(nameof(NessunaCartella));

            LeggiLettereDeiDischiAsync();                   // l'ultima prova riaggiorna il suggerimento sul tasto
            RileggiDoveVannoAsync();

            // Edits go into `_cfg`, so the summary counts the new folder list, without saving.
            ApplyToConfig();                 // così la misura dice quanto occupa adesso, non quella di prima
            FoldersSummary = _service.FoldersSummary(_cfg);
            StatusText = CartelleProtette.EDentroIlSistema(chosen)
                ? CartelleProtette.AvvisoPerUnaSottocartella(chosen)
                : Loc.T("Cartella aggiunta. “Salva impostazioni” la applica anche al backup automatico.", "Folder added. Press “Save settings” to apply it to the automatic backup too.");
        }
        catch (Exception e) { StatusText = MessaggioDiErrore.PerLUtente("backup", "apertura della finestra per scegliere la cartella", e); }
    }

    private void RemoveFolder(string? path)
    {
        // A null or empty path is ignored; the removal then refreshes letters, sizes and the
        // summary, as AddFolder does.
        if (string.IsNullOrEmpty(path)) return;
        Folders.Remove(path);
        OnPropertyChanged(nameof(NessunaCartella));
        LeggiLettereDeiDischiAsync();                       // l'ultima prova riaggiorna il suggerimento sul tasto
        RileggiDoveVannoAsync();

        ApplyToConfig();                 // così la misura dice quanto occupa adesso, non quella di prima
        FoldersSummary = _service.FoldersSummary(_cfg);
        StatusText = Folders.Count == 0
            ? Loc.T("Elenco vuoto: così il backup non copia niente. Aggiungi almeno una cartella.", "Empty list: this way the backup copies nothing. Add at least one folder.")
            : Loc.T("Cartella rimossa. “Salva impostazioni” applica la modifica anche al backup automatico.", "Folder removed. Press “Save settings” to apply it to the automatic backup too.");
    }

    private async Task SystemImageNowAsync()
    {
        // Unlike a file backup, this uses the current edits without requiring or performing a
        // save.
        ApplyToConfig();

        StatusText = Loc.T("Controllo della destinazione…", "Checking the destination…");
        string destinazioneImmagine = BackupService.DestinazioneDellImmagine(_cfg);

        var check = await CheckImageTargetAsync();
        if (!check.ok) { StatusText = Loc.T("Impossibile avviare: ", "Can't start: ") + check.detail; return; }
        if (!DangerGate.Confirm(Loc.T("Creare l’immagine di sistema adesso?", "Create the system image now?"),
                Loc.T("Si crea una copia completa di Windows, dei programmi e delle impostazioni in {0}. La prima volta può richiedere parecchio tempo; il computer resta utilizzabile.",
                      "A full copy of Windows, programs and settings is created in {0}. The first time it can take quite a while; you can keep using the computer.", destinazioneImmagine),
                true, Loc.T("Crea l’immagine", "Create the image"))) return;

        ProgressLabel = Loc.T("Immagine di sistema in corso…", "System image in progress…");
        StatusText = Loc.T("Creazione dell’immagine di sistema (la prima volta può richiedere parecchio tempo). Il computer resta utilizzabile.", "Creating the system image (the first time can take quite a while). You can keep using the computer.");
        IsBackupRunning = true;
        ProgressPercent = 0;
        Avanzamento.Inizia(Loc.T("Preparazione dell’immagine di sistema…", "Getting the system image ready…"));
        try
        {
            string ultimoRacconto = "";
            // Each non-blank message updates the status and the step, and is kept as the label for
            // the percentage updates that follow.
            var racconto = new Progress<string>(s => { if (string.IsNullOrWhiteSpace(s)) return; ultimoRacconto = s; StatusText = s; Avanzamento.Passo(s); });
            var progress = new Progress<int>(p => { ProgressPercent = p; Avanzamento.TotaleNoto(100); Avanzamento.Fatti(p, ultimoRacconto.Length > 0 ? ultimoRacconto : Loc.T("Immagine di sistema in corso…", "System image in progress…")); });
            bool ok = await Task.Run(() => _service.RunSystemImageNow(_cfg, progress, racconto));
            string spiegazione = _service.UltimaSpiegazioneImmagine;
            DopoUnBackup();
            RefreshOutcomeFromConfig();
            // When another backup is running, the explanation is shown and the success and failure
            // messages are skipped; the finally block still resets the page.
            if (!ok && _service.UltimoNonPartitoPercheInCorso)
            { StatusText = spiegazione; Toast.Show(Loc.T("C'è già un backup in corso.", "A backup is already running."), ToastKind.Info); return; }
            Toast.Show(ok ? Loc.T("Immagine di sistema completata.", "System image completed.") : Loc.T("Immagine di sistema non riuscita.", "System image failed."), ok ? ToastKind.Success : ToastKind.Error);
            StatusText = ok
                ? Loc.T("Immagine di sistema completata: da questa si ripristina l’intero computer, con Windows, programmi e file.", "System image completed: the entire computer can be restored from it, with Windows, programs and files.")
                : (!string.IsNullOrWhiteSpace(spiegazione) ? spiegazione : Loc.T("Immagine di sistema non riuscita. Controlla che sulla destinazione ci sia spazio libero e che si possa scrivere.", "System image failed. Check that the destination has free space and can be written to."));
        }
        catch (Exception ex) { StatusText = MessaggioDiErrore.PerLUtente("backup", "creazione dell'immagine di sistema", ex); }
        finally { Avanzamento.Finisci(); IsBackupRunning = false; ProgressLabel = Loc.T("Backup in corso…", "Backup in progress…"); CureEventi.Rimisura("backup"); RileggiDoveVannoAsync(); }
    }

    /// <summary>La destinazione dell'immagine, se diversa da quella dei file: si controlla anche lei prima di partire.</summary>
    private async Task<(bool ok, string detail)> CheckImageTargetAsync()
    {
        // The image checks get five seconds. When no separate image destination is set, the file
        // destination check runs as well.
        var task = Task.Run(() => BackupService.PercheLImmagineNonParte(_cfg));
        if (!await LavoroLasciato.EntroAsync(task, TimeSpan.FromSeconds(5), "controllo della destinazione dell'immagine"))
            return (false, Loc.T("La destinazione non risponde entro pochi secondi: verifica rete, percorso e credenziali.", "The destination isn't responding within a few seconds: check network, path and credentials."));
        string incoerenze = await task;
        if (incoerenze.Length > 0) return (false, incoerenze);
        if (string.IsNullOrWhiteSpace(_cfg.ImageTargetPath)) return await CheckTargetAsync();
        return (true, "");
    }

    internal static string FraseAutomaticoNonAttivo(bool senzaDestinazione)
        => senzaDestinazione
            ? Loc.T("Spento: manca la destinazione, scegli dove salvare", "Off: no destination, choose where to save")
            : Loc.T("Spento: Windows non ha registrato l’operazione pianificata", "Off: Windows didn't register the scheduled task");

    private async Task<(bool ok, string detail)> CheckTargetAsync()
    {
        // Gives the destination check five seconds; a slower answer counts as unreachable.
        var task = Task.Run(() => _service.CheckTarget(_cfg));
        if (!await LavoroLasciato.EntroAsync(task, TimeSpan.FromSeconds(5), "controllo della destinazione del backup"))
            return (false, Loc.T("La destinazione non risponde entro pochi secondi: verifica rete, percorso e credenziali.", "The destination isn't responding within a few seconds: check network, path and credentials."));
        return await task;
    }

    /// <summary>
    /// Validation comes before any save: an invalid time or a destination with a problem stops
    /// here. A failed reachability check still saves, with the status starting "Warning:".
    /// </summary>
    [BraleTra.Helpers.SenzaDomanda(BraleTra.Helpers.SenzaDomandaAttribute.Perche.Modulo,
        "si salva ed esegue il backup dalla pagina, su finestra dichiarata")]
    private async Task SaveAsync()
    {
        if (!TryParseTime(TimeText, out _, out _)) { StatusText = Loc.T("Orario non valido: scrivi ore e minuti, per esempio 21:30.", "Invalid time: enter hours and minutes, for example 21:30."); return; }
        var dove = Destinazione;
        if (!dove.Valida && dove.Problema.Length > 0) { StatusText = dove.Problema; return; }
        ApplyToConfig();

        StatusText = Loc.T("Controllo della destinazione e salvataggio delle impostazioni…", "Checking the destination and applying settings…");

        try
        {
        var check = await CheckTargetAsync();          // su un NAS spento levava la finestra: adesso non più

        await _service.SalvaAsync(_cfg).ConfigureAwait(true);                          // le impostazioni vanno su subito

        bool pianificato = false;
        string fraseDisco = "";
        // With the automatic backup on but no valid destination, no task is registered, and the
        // message says a destination is needed.
        bool senzaDove = _cfg.Enabled && !dove.Valida;
        string message = await Task.Run(() =>
        {
            if (senzaDove) return Loc.T("Il backup automatico si attiva dopo aver scelto dove salvare.", "The automatic backup turns on once a destination is chosen.");
            // Registering the schedule and applying the drive option run off the UI thread; both
            // results are read after the await.
            pianificato = _service.ApplicaLaPianificazione(_cfg);
            fraseDisco = _service.ApplicaIlDisco(_cfg);
            if (_cfg.Enabled)
            {
                if (!pianificato) return Loc.T("Impossibile registrare l’operazione pianificata in Windows: il backup automatico non è attivo. Servono i permessi di amministratore.",
                    "The scheduled task couldn't be registered in Windows: the automatic backup isn't active. Administrator permissions are required.");
                return Loc.T("Backup automatico attivo: ogni giorno alle {0}. Se il computer è spento a quell’ora, il backup parte appena lo riaccendi.",
                    "Automatic backup active: every day at {0}. If the computer is off at that time, the backup runs as soon as it is turned on again.", Loc.Orario(_cfg.Hour, _cfg.Minute));
            }
            return Loc.T("Backup automatico disattivato.", "Automatic backup turned off.");
        });
        // The scheduled state is set from this result rather than asking Windows again; it is
        // false whenever the automatic backup is off.
        _pianificato = _cfg.Enabled && pianificato;      // stato noto e già verificato: niente secondo giro
        ScheduleStateText = !_cfg.Enabled
            ? Spento()
            : pianificato ? Attivo() : FraseAutomaticoNonAttivo(senzaDove);
        StatusText = (check.ok ? Loc.T("Impostazioni salvate. ", "Settings saved. ") : Loc.T("Attenzione: ", "Warning: ") + check.detail + " ")
                     + message + (fraseDisco is { Length: > 0 } f ? " " + f : "");
        PartiQuandoSiCollega = _cfg.PartiQuandoSiCollega;

        // Once the password is saved, the box is cleared and the signature is taken again, so
        // DaSalvare becomes false; PasswordConsegnata lets the view clear its own field.
        Password = "";
        _firmaSalvata = Firma();
        RicalcolaIPassi();
        PasswordConsegnata?.Invoke();
        CureEventi.Rimisura("backup");
        RileggiDoveVannoAsync();
        }
        catch (Exception ex) { StatusText = MessaggioDiErrore.PerLUtente("backup", "salvataggio delle impostazioni", ex); }
    }

    /// <summary>
    /// Derived properties that RicalcolaIPassi raises on every recomputation.
    /// </summary>
    private static readonly string[] Ricalcolate =
    {
        nameof(DaSalvare), nameof(Destinazione), nameof(CosaFatto), nameof(DoveFatto), nameof(QuandoFatto), nameof(PassoAttivo),
        nameof(TestoCosa), nameof(TestoDove), nameof(TestoQuando), nameof(SiPuoEseguire), nameof(SiPuoFareLImmagine),
        nameof(LivelloFascia), nameof(TestoFascia), nameof(AzioneFascia), nameof(HaAzioneFascia), nameof(SalvaInEvidenza),
        nameof(CopiaSulloStessoDisco), nameof(DiscoSuggerito), nameof(TestoDiscoSuggerito),
        nameof(NomePassoCosa), nameof(NomePassoDove), nameof(NomePassoQuando),
    };

    /// <summary>
    /// Changes to these properties trigger RicalcolaIPassi from the OnPropertyChanged override.
    /// </summary>
    private static readonly HashSet<string> CambianoIPassi = new()
    {
        nameof(TargetPath), nameof(Username), nameof(Password), nameof(TimeText), nameof(IncrementalOnly), nameof(KeepVersions),
        nameof(Enabled), nameof(IncludeSystemImage), nameof(GiorniImmagine), nameof(PartiQuandoSiCollega), nameof(ScollegaAllaFine),
        nameof(Comprimi), nameof(IsBackupRunning), nameof(Outcome), nameof(LastRunText), nameof(ScheduleStateText),
    };

    /// <summary>
    /// Removes the three static event handlers that the constructor added.
    /// </summary>
    public void Dispose() { LavoriInCorso.Cambiato -= SeguiIlBackupDiAltri; LavoriInCorso.Finito -= QuandoFinisceIlBackupDiAltri; BackupService.ImpostazioniCambiateDaFuori -= QuandoCambianoDaFuori; }

    /// <summary>Una riga della scelta di dove mettere l'immagine: il valore salvato e il testo che si legge.</summary>
    public sealed record SceltaImmagine(string Valore, string Testo)
    {
        /// <summary>
        /// The text is what a selector shows for the row.
        /// </summary>
        public override string ToString() => Testo;
    }
}
