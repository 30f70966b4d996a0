/*
 * Drives the settings page. Most switches mirror one value of AppSettings.Current: the field
 * initializers read that value, and on a real change the setter writes it back and saves at once.
 * A few switches also start outside work on a background task, such as the scheduled task of the
 * Sentinel or the Windows startup entry, and report the result later through property-change
 * notifications. The constructor collects the computer facts, starts reading the autostart state
 * and builds the exception and ignored-item rows. RileggiInterruttori and RileggiComputer refresh
 * values that can change after construction. The data commands (export, import, history deletion,
 * reset) put their outcome into EsitoDati as text instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;
using BraleTra.Services.Telefono;

namespace BraleTra.ViewModels;

/// <summary>
/// ObservableObject's SetProperty stores a value and raises PropertyChanged only when the new value
/// differs, and it returns whether it did. Every setter below relies on that return value to skip
/// saving AppSettings when the same value is assigned again.
/// </summary>
public class SettingsViewModel : ObservableObject
{
    /// <summary>Apre una cartella, un sito o un programma: si appoggia a chi sa come si fa.</summary>
    private readonly IShellService _shell;

    /// <summary>
    /// Each command field stays null until its public property is first read. The ??= in that
    /// property then creates the command once and returns the same instance on every later read, so
    /// bindings always see one stable object.
    /// </summary>
    private RelayCommand? openAppFolderCommand;
    private RelayCommand? openTaskManagerCommand;
    private RelayCommand? openWindowsSettingsCommand;
    private RelayCommand? openReportsFolderCommand;
    private RelayCommand? openLogsFolderCommand;
    private RelayCommand? openBackupRegistryCommand;
    private readonly EventiTelemetria _eventiTelemetria;
    private readonly ITelemetryService _telemetry;
    /// <summary>
    /// This is a local copy of the telemetry service's switch, read in the constructor and again in
    /// RileggiInterruttori. The TelemetryEnabled setter pushes changes into the service, not into
    /// AppSettings.
    /// </summary>
    private bool _telemetryEnabled;
    /// <summary>
    /// This flag is true when the Sentinel is on but the last attempt to create its scheduled task
    /// returned false or threw. Only ApplicaLaSentinellaAsync sets it, and StatoSentinella reads it
    /// to choose the warning sentence.
    /// </summary>
    private bool _sentinellaNonPianificata;
    private RelayCommand? _cambiaSoglieCommand;
    private RelayCommand? _ripristinaSoglieCommand;
    private bool _autostartEnabled;
    private bool _autostartBusy;
    /// <summary>
    /// The flag is raised only around the assignments that copy the value read back from Windows
    /// into AutostartEnabled. That way the assignment updates the bound switch without calling
    /// ApplyAutostart again, which would otherwise write the same value once more.
    /// </summary>
    private bool _suppressAutostart;
    private IRelayCommand<string>? _riprendiCommand;
    private IRelayCommand? _esportaImpostazioniCommand;
    private IRelayCommand? _importaImpostazioniCommand;
    private IRelayCommand<RigaEccezione>? _togliEccezioneCommand;
    private IRelayCommand<string>? _scegliPaginaAperturaCommand;
    private readonly ThemeService _theme;
    /// <summary>
    /// This field has no initializer because CurrentThemeText reads _theme. The constructor fills
    /// it only after the theme service has been stored.
    /// </summary>
    private string _themeStatus;
    private IRelayCommand<string>? _setThemeCommand;
    private readonly AccessibilitaService _accessibilita;
    private IRelayCommand<string>? _setTestoCommand;
    private IRelayCommand<string>? _setContrastoCommand;
    private IRelayCommand<string>? _setLanguageCommand;
    private IRelayCommand? _copiaCodiceComputerCommand;
    private IRelayCommand? _mostraCosaInviatoCommand;
    private IRelayCommand? _esportaDatiCommand;
    private IRelayCommand? _cancellaDiarioCommand;
    private IRelayCommand? _ripristinaImpostazioniCommand;

    /// <summary>
    /// Every setting-backed field below is read once from AppSettings.Current when the view model
    /// is built. After that, the fields change only through this class's setters,
    /// RipristinaSoglieCommand and RileggiInterruttori.
    /// </summary>
    private string _appVersion = AppUpdateService.CurrentVersionText;
    /// <summary>
    /// These strings start empty and the constructor's try block fills them. If one step there
    /// throws, every later field in that block keeps its empty value, and the page shows blanks
    /// instead of failing.
    /// </summary>
    private string _windowsVersion = "";
    private string _hostname = "";
    private string _username = "";
    private string _uptime = "";
    private string _exePath = "";
    private string _reportsFolder = "";
    private string _logsFolder = "";
    private string _backupRegistryFolder = "";
    private string _windowsVersionBreve = "";
    private bool _crashReportsEnabled = AppSettings.Current.CrashReportsEnabled;
    // ADR-076 — interruttori individuali dell’aspetto
    private bool _facciaAssistente = AppSettings.Current.FacciaAssistente;
    private bool _invitoAlCaffe = AppSettings.Current.InvitoAlCaffe;
    private bool _animazioneMedaglie = AppSettings.Current.AnimazioneMedaglie;
    // ADR-101 — faccia anima dell'hub: di serie acceso
    private bool _facciaSiFaViva = AppSettings.Current.FacciaSiFaViva;
    // ADR-107 — la Sentinella e i suoi avvisi, ognuno con il suo interruttore
    private bool _sentinellaAccesa = AppSettings.Current.SentinellaAccesa;
    private bool _avvisoServizio = AppSettings.Current.AvvisoServizio;
    /// <summary>
    /// The three thresholds are read through SoglieSentinella.Da, the same source the descriptions,
    /// the short sentences and CosaSorveglio use. The numbers on the editors and in the sentences
    /// therefore come from one reading of the settings.
    /// </summary>
    private int _sogliaSpazio = SoglieSentinella.Da(AppSettings.Current).SpazioPercentoLibero;
    private int _sogliaAvvio = SoglieSentinella.Da(AppSettings.Current).AvvioAumento;
    private int _sogliaSalute = SoglieSentinella.Da(AppSettings.Current).SaluteCalo;
    private bool _avvisoSpazio = AppSettings.Current.AvvisoSpazio;
    private bool _avvisoBackup = AppSettings.Current.AvvisoBackup;
    private bool _avvisoSalute = AppSettings.Current.AvvisoSalute;
    private bool _avvisoAvvio = AppSettings.Current.AvvisoAvvio;
    private bool _avvisoDisco = AppSettings.Current.AvvisoDisco;
    private bool _avvisoCrash = AppSettings.Current.AvvisoCrash;
    private bool _avvisoPeriferica = AppSettings.Current.AvvisoPeriferica;
    private bool _avvisoBatteria = AppSettings.Current.AvvisoBatteria;
    private bool _avvisoGuardiano = AppSettings.Current.AvvisoGuardiano;
    // Cerchiamo ogni tanto se c'è una versione nuova
    private bool _checkUpdatesOnStart = AppSettings.Current.CheckUpdatesOnStart;
    /// <summary>ADR-084 — le cose che l’utente ha chiesto di non riguardare più, con la via per
    /// riprenderle. Si rileggono qui quando la pagina viene scelta e quando si torna da lì.</summary>
    private List<RigaCosaIgnorata> _coseIgnorate = new();
    /// <summary>ADR-098 — le eccezioni alle regole (pulizia, avvio, scelte, aree della salute):
    /// stessa lente, stessa via per revocarle.</summary>
    private List<RigaEccezione> _eccezioni = new();
    /// <summary>ADR-073 — la prima pagina di BraleTra.</summary>
    private string _paginaApertura = PaginaDiApertura.Normalizza(AppSettings.Current.PaginaApertura, AppSettings.Current.AvviaConAssistente);
    // Backup sempre un passo prima
    private bool _restorePointBeforeRiskyOps = AppSettings.Current.RestorePointBeforeRiskyOps;
    /// <summary>
    /// CurrentLanguageText is static, which lets it run in a field initializer before the
    /// constructor body.
    /// </summary>
    private string _languageStatus = CurrentLanguageText();

    /// <summary>Le cose che restano su questo computer, dette in parole semplici.</summary>
    public string[] CoseCheRestanoQui { get; } =
    {
        Loc.T("Il diario: le misure giorno per giorno", "The history: the measurements day by day"),
        Loc.T("I report e i riepiloghi creati", "The reports and summaries created"),
        Loc.T("Gli avvisi della Sentinella e le loro soglie", "The Sentinel alerts and their thresholds"),
        Loc.T("I backup e le impostazioni", "The backups and the settings")
    };

    // Le gestioni: esito in prosa delle copie e dell’esportazione, e la frase su cosa esce in rete.
    private string _esitoCopiaCodice = "";
    private string _cosaInviato = "";
    private string _esitoDati = "";

    /// <summary>
    /// This is a static format string with a {0} placeholder, left for the view to fill with a
    /// version text.
    /// </summary>
    public static string FormatoVersione => Loc.T("Versione {0}", "Version {0}");

    public string AppVersion
    {
        get => _appVersion;
        set => SetProperty(ref _appVersion, value);
    }

    public string WindowsVersion
    {
        get => _windowsVersion;
        set => SetProperty(ref _windowsVersion, value);
    }

    public string WindowsVersionBreve
    {
        get => _windowsVersionBreve;
        set => SetProperty(ref _windowsVersionBreve, value);
    }

    public string Hostname
    {
        get => _hostname;
        set => SetProperty(ref _hostname, value);
    }

    public string Username
    {
        get => _username;
        set => SetProperty(ref _username, value);
    }

    public string Uptime
    {
        get => _uptime;
        set => SetProperty(ref _uptime, value);
    }

    public string ExePath
    {
        get => _exePath;
        set => SetProperty(ref _exePath, value);
    }

    public string ReportsFolder
    {
        get => _reportsFolder;
        set => SetProperty(ref _reportsFolder, value);
    }

    public string LogsFolder
    {
        get => _logsFolder;
        set => SetProperty(ref _logsFolder, value);
    }

    public string BackupRegistryFolder
    {
        get => _backupRegistryFolder;
        set => SetProperty(ref _backupRegistryFolder, value);
    }

    /// <summary>
    /// Each of these properties turns a stored folder path into words through DoveInParole,
    /// recomputed on every read. No setter notifies them, so they reflect the path that was set at
    /// the time the view reads them.
    /// </summary>
    public string DoveReport => DoveInParole(ReportsFolder);
    public string DoveLog => DoveInParole(LogsFolder);
    public string DoveBackupRegistro => DoveInParole(BackupRegistryFolder);
    public string CartellaDati => PortablePaths.DataDir;

    /// <summary>
    /// The method expands the path to an absolute one, then lets ReportArchivio.CartellaInParole
    /// describe it against three known roots, each paired with a localised label: Documents, the
    /// program folder and the data folder. A null or blank path becomes an empty string before the
    /// call.
    /// </summary>
    private static string DoveInParole(string cartella)
    {
        try
        {
            // GetFullPath throws on malformed paths. The catch keeps the path as it was given, so
            // the description still has something to show. It also resolves segments such as "..",
            // which GetBackupRegistryFolder leaves in its portable path.
            cartella = string.IsNullOrWhiteSpace(cartella) ? "" : Path.GetFullPath(cartella);
        }
        catch
        {
            // si dice com'è scritta
        }

        // The list of (path, label) pairs is built again on every call, so the labels come from
        // Loc at the moment the property is read.
        return ReportArchivio.CartellaInParole(cartella, new (string, string)[]
        {
            (Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Loc.T("Documenti", "Documents")),
            (AppContext.BaseDirectory, Loc.T("Cartella di BraleTra", "BraleTra folder")),
            (PortablePaths.DataDir, Loc.T("Dati di BraleTra", "BraleTra data"))
        });
    }

    /// <summary>
    /// Three of these commands open a stored folder through TryOpen. The Task Manager and Windows
    /// Settings commands hand a program name or a settings URI to Apri instead.
    /// </summary>
    public IRelayCommand OpenAppFolderCommand => openAppFolderCommand ??= new RelayCommand(OpenAppFolder);
    public IRelayCommand OpenTaskManagerCommand => openTaskManagerCommand ??= new RelayCommand(OpenTaskManager);
    public IRelayCommand OpenWindowsSettingsCommand => openWindowsSettingsCommand ??= new RelayCommand(OpenWindowsSettings);
    public IRelayCommand OpenReportsFolderCommand => openReportsFolderCommand ??= new RelayCommand(OpenReportsFolder);
    public IRelayCommand OpenLogsFolderCommand => openLogsFolderCommand ??= new RelayCommand(OpenLogsFolder);
    public IRelayCommand OpenBackupRegistryCommand => openBackupRegistryCommand ??= new RelayCommand(OpenBackupRegistry);

    /// <summary>
    /// The services are assigned first because CurrentThemeText, called right after, reads _theme.
    /// The telemetry switch is taken from the service itself, not from AppSettings.
    /// </summary>
    public SettingsViewModel(ITelemetryService telemetry, IShellService shell, ThemeService theme,
        AccessibilitaService accessibilita, EventiTelemetria eventiTelemetria)
    {
        _telemetry = telemetry;
        _shell = shell;
        _theme = theme;
        _accessibilita = accessibilita;
        _eventiTelemetria = eventiTelemetria;
        _themeStatus = CurrentThemeText();
        _telemetryEnabled = telemetry.IsEnabled;
        // All computer facts are gathered in one best-effort block. The first step that throws
        // ends the block, the remaining properties keep their initial values, and the view model
        // is still built.
        try
        {
            AppVersion = AppUpdateService.CurrentVersionText;
            WindowsVersion = FriendlyWindowsName();
            WindowsVersionBreve = NomeWindowsBreve();
            Hostname = Environment.MachineName;
            Username = Environment.UserName;
            // TickCount64 counts milliseconds since Windows started, so this is the time the
            // computer has been on, not the time BraleTra has been running.
            TimeSpan up = TimeSpan.FromMilliseconds(Environment.TickCount64);
            // TempoAcceso formats the span. For example, a TickCount64 of 90,000,000 gives a
            // TimeSpan of one day and one hour.
            Uptime = TestiVitali.TempoAcceso(up);
            ExePath = AppContext.BaseDirectory;
            ReportsFolder = PortablePaths.GetReportsFolder();
            LogsFolder = PortablePaths.GetLogsFolder();
            BackupRegistryFolder = GetBackupRegistryFolder();
        }
        catch
        {
            /* best-effort */
        }

        // LoadAutostartAsync is started without awaiting. It sets AutostartBusy before its first
        // await, so the switch is already marked busy when the constructor returns, and the read
        // itself finishes in the background. RileggiLeCoseIgnorate then fills both lists
        // synchronously.
        LoadAutostartAsync();
        RileggiLeCoseIgnorate();
    }

    /// <summary>ADR-104 — BraleTra si disinstalla da sé, quando l'installazione lo permette.</summary>
    public bool DisinstallabileDaApp => DisinstallazioneApp.Disponibile();

    /// <summary>ADR-109 — il tempo acceso letto all'apertura resta fermo a quel momento:
    /// si rilegge quando si mostra la scheda.</summary>
    public void RileggiComputer()
    {
        // Only the uptime is recomputed, using the same TickCount64 conversion as the constructor.
        // A failure leaves the previous text in place.
        try
        {
            Uptime = TestiVitali.TempoAcceso(TimeSpan.FromMilliseconds(Environment.TickCount64));
        }
        catch
        {
        }
    }

    public bool TelemetryEnabled
    {
        get => _telemetryEnabled;
        set
        {
            // The service's switch is written only on a real change. Unlike the other switches,
            // nothing is saved to AppSettings here, so keeping the choice is up to the telemetry
            // service.
            if (SetProperty(ref _telemetryEnabled, value))
            {
                _telemetry.IsEnabled = value;
            }
        }
    }

    // I rapporti d'errore quando BraleTra si chiude all'improvviso
    public bool CrashReportsEnabled
    {
        get => _crashReportsEnabled;
        set
        {
            // Besides the value, the setter records that the user made this choice. Both flags are
            // written before one Save, so they are stored together.
            if (SetProperty(ref _crashReportsEnabled, value))
            {
                AppSettings.Current.CrashReportsEnabled = value;
                AppSettings.Current.CrashReportsChosenByUser = true;
                AppSettings.Current.Save();
            }
        }
    }

    // ADR-076 — gli interruttori dell’aspetto

    public bool FacciaAssistente
    {
        get => _facciaAssistente;
        set
        {
            // The appearance switches share one pattern: assigning the current value returns false
            // from SetProperty, so nothing is written or saved. A new value is stored and saved
            // immediately, with no further notification.
            if (SetProperty(ref _facciaAssistente, value))
            {
                AppSettings.Current.FacciaAssistente = value;
                AppSettings.Current.Save();
            }
        }
    }

    public bool InvitoAlCaffe
    {
        get => _invitoAlCaffe;
        set
        {
            if (SetProperty(ref _invitoAlCaffe, value))
            {
                AppSettings.Current.InvitoAlCaffe = value;
                AppSettings.Current.Save();
            }
        }
    }

    /// <summary>
    /// ADR-101 — la faccia dell'hub che si anima e parla: è l'interruttore che l'utente
    /// vede e spegne. ADR-120: sia le spiegazioni a fumetto sia le trasformazioni del
    /// teatrino vanno insieme a lui — acceso li ha tutti, spento resta la faccia ferma
    /// nelle tacche di batteria.
    /// </summary>
    public bool FacciaSiFaViva
    {
        get => _facciaSiFaViva;
        set
        {
            if (SetProperty(ref _facciaSiFaViva, value))
            {
                AppSettings.Current.FacciaSiFaViva = value;
                AppSettings.Current.Save();
            }
        }
    }

    public bool AnimazioneMedaglie
    {
        get => _animazioneMedaglie;
        set
        {
            if (SetProperty(ref _animazioneMedaglie, value))
            {
                AppSettings.Current.AnimazioneMedaglie = value;
                AppSettings.Current.Save();
            }
        }
    }

    /// <summary>
    /// ADR-107 — la Sentinella. Accendendo o spegnendo si aggiorna anche la sua attività
    /// di Utilità di pianificazione, che esegue BraleTra in silenzio a finestra chiusa — il
    /// dettaglio nello stato qui sotto, perché senza di lei la Sentinella non avvisa.
    /// </summary>
    [SenzaDomanda(SenzaDomandaAttribute.Perche.Interruttore, "")]
    public bool SentinellaAccesa
    {
        get => _sentinellaAccesa;
        set
        {
            // The order matters. The setting is saved and StatoSentinella refreshed at once, still
            // using the old not-scheduled flag. The scheduled task is then updated in the
            // background, and its result refreshes the sentence a second time.
            if (!SetProperty(ref _sentinellaAccesa, value))
            {
                return;
            }

            AppSettings.Current.SentinellaAccesa = value;
            AppSettings.Current.Save();
            OnPropertyChanged(nameof(StatoSentinella));
            // The returned Task is not awaited, so the setter returns right away.
            // ApplicaLaSentinellaAsync catches failures of Imposta itself and turns them into a
            // false result.
            ApplicaLaSentinellaAsync(value);
        }
    }

    /// <summary>
    /// L’attività pianificata si aggiorna in background: l’interruttore non la aspetta fermo.
    /// </summary>
    [SenzaDomanda(SenzaDomandaAttribute.Perche.Interruttore, "")]
    private async Task ApplicaLaSentinellaAsync(bool accesa)
    {
        bool pianificato;
        try
        {
            // Imposta runs on a thread-pool thread, so the interface keeps responding while
            // Windows creates or removes the task. An exception counts the same as a false return.
            pianificato = await Task.Run(() => SentinellaPianificata.Imposta(accesa));
        }
        catch
        {
            pianificato = false;
        }

        // If the switch moved again while Imposta was running, this result belongs to an older
        // request and is dropped; the newer call sets the flag when it finishes. Example: on, then
        // quickly off. The "on" result finds _sentinellaAccesa false and returns without touching
        // the flag.
        if (accesa != _sentinellaAccesa)
        {
            return; // nel frattempo è cambiato di nuovo
        }

        // The warning is raised only when the Sentinel is on and its task was not created. A
        // completed "off" request always clears it, because accesa is false.
        _sentinellaNonPianificata = accesa && !pianificato;
        OnPropertyChanged(nameof(StatoSentinella));
    }

    /// <summary>
    /// Il dettaglio dello stato: la Sentinella accesa senza l'attività pianificata lavora,
    /// ma a finestra chiusa non avvisa.
    /// </summary>
    public string StatoSentinella => FraseStatoSentinella(_sentinellaAccesa, _sentinellaNonPianificata);

    /// <summary>
    /// There are three outcomes: on without the task, on with the task, and off. In the "on" case,
    /// the whole hours of AvvisiService.Periodo are passed to Loc.N, which chooses between the
    /// one-hour and the {0}-hours wording. The cast truncates, so a period of 90 minutes counts as
    /// 1.
    /// </summary>
    internal static string FraseStatoSentinella(bool accesa, bool attivitaNonCreata)
    {
        if (accesa)
        {
            // The third argument fills {0} with the task name shown to the user.
            return attivitaNonCreata
                ? Loc.T("Accesa, ma Windows non ha creato l'attività pianificata “{0}”: a finestra chiusa non controlla. Spegni e riaccendi per riprovare.", "On, but Windows didn't create the scheduled task “{0}”: with the window closed it doesn't check. Turn it off and on to try again.", "BraleTra - Sentinella")
                : Loc.N((int)BraleTra.Services.AvvisiService.Periodo.TotalHours, "Accesa: un controllo ogni ora, anche a finestra chiusa.", "Accesa: un controllo ogni {0} ore, anche a finestra chiusa.", "On: one check every hour, even with the window closed.", "On: one check every {0} hours, even with the window closed.");
        }

        return Loc.T("Spenta: nessun avviso, e l'attività pianificata viene tolta.", "Off: no alerts, and the scheduled task is removed.");
    }

    public bool AvvisoServizio
    {
        get => _avvisoServizio;
        set
        {
            if (SetProperty(ref _avvisoServizio, value))
            {
                AppSettings.Current.AvvisoServizio = value;
                AppSettings.Current.Save();
            }
        }
    }

    /// <summary>
    /// The 6 is a literal format argument. BreveAvvisoServizio repeats the same 6 on its own, so
    /// the two sentences agree only while both literals match.
    /// </summary>
    public string DescrizioneAvvisoServizio => Loc.T("Uno dei servizi da cui dipendono audio, rete, stampa e orari resta fermo da almeno {0} ore. Il clic sulla notifica lo fa ripartire, con conferma.", "One of the services that audio, network, printing and time rely on stays stopped for at least {0} hours. Clicking the notification starts it again, with confirmation.", 6);

    /// <summary>La soglia di spazio libero in percento, ADR-108: fra 3 e 30.</summary>
    public int SogliaSpazioPercento
    {
        get => _sogliaSpazio;
        set
        {
            // Math.Clamp limits the value to 3–30 before the comparison. Entering 50 stores 30,
            // entering 0 stores 3. If the clamped value equals the current one, nothing is saved
            // and SoglieCambiate does not run.
            int ripulito = Math.Clamp(value, 3, 30);
            if (!SetProperty(ref _sogliaSpazio, ripulito))
            {
                return;
            }

            AppSettings.Current.SentinellaSpazioPercento = ripulito;
            AppSettings.Current.Save();
            // SoglieCambiate runs after the new value is in AppSettings.Current. The descriptions
            // it notifies read the thresholds again through SoglieSentinella.Da, so they pick up
            // the new number.
            SoglieCambiate();
        }
    }

    public int SogliaAvvioAumento
    {
        get => _sogliaAvvio;
        set
        {
            // The startup threshold is kept between 2 and 20. For example, 1 becomes 2 and 25
            // becomes 20.
            int ripulito = Math.Clamp(value, 2, 20);
            if (!SetProperty(ref _sogliaAvvio, ripulito))
            {
                return;
            }

            AppSettings.Current.SentinellaAvvioAumento = ripulito;
            AppSettings.Current.Save();
            SoglieCambiate();
        }
    }

    /// <summary>ADR-108 — quanti punti la salute può perdere in una settimana prima
    /// dell'avviso: fra 5 e 40.</summary>
    public int SogliaSaluteCalo
    {
        get => _sogliaSalute;
        set
        {
            // The health threshold is kept between 5 and 40. For example, 45 becomes 40.
            int ripulito = Math.Clamp(value, 5, 40);
            if (!SetProperty(ref _sogliaSalute, ripulito))
            {
                return;
            }

            AppSettings.Current.SentinellaSaluteCalo = ripulito;
            AppSettings.Current.Save();
            SoglieCambiate();
        }
    }

    /// <summary>
    /// This flag only controls whether the threshold editors are shown. It is not saved, so each
    /// new instance starts with them closed.
    /// </summary>
    private bool _soglieAperte;

    /// <summary>
    /// ADR-108 — i numeri delle soglie non stanno più accanto a ogni avviso: si aprono da
    /// «cambia le soglie», così chi non li tocca trova la stessa facciata di sempre.
    /// </summary>
    public bool SoglieAperte
    {
        get => _soglieAperte;
        set
        {
            if (SetProperty(ref _soglieAperte, value))
            {
                // TestoCambiaSoglie is computed from this flag, so it must be notified whenever
                // the flag really changes.
                OnPropertyChanged(nameof(TestoCambiaSoglie));
            }
        }
    }

    public string TestoCambiaSoglie => _soglieAperte
        ? Loc.T("Chiudi le soglie", "Close the thresholds")
        : Loc.T("Cambia le soglie", "Change the thresholds");

    /// <summary>
    /// The command only flips SoglieAperte. The setter's notification then also refreshes the
    /// button text.
    /// </summary>
    public IRelayCommand CambiaSoglieCommand => _cambiaSoglieCommand ??= new RelayCommand(() => SoglieAperte = !SoglieAperte);

    /// <summary>
    /// This value is computed on every read and refreshed by SoglieCambiate after a threshold
    /// change or a reset.
    /// </summary>
    public bool SoglieDiSerie => SoglieSentinella.Da(AppSettings.Current).SonoQuellePredefinite;

    /// <summary>Dopo ogni variazione si avvisano le descrizioni e le righe di «Cosa
    /// controllo», che dipendono dalle soglie.</summary>
    private void SoglieCambiate()
    {
        // Every computed property that reads the thresholds has to be listed here. One left out
        // would keep showing the old number until something else notified it.
        OnPropertyChanged(nameof(SoglieDiSerie));
        OnPropertyChanged(nameof(CosaSorveglio));
        OnPropertyChanged(nameof(DescrizioneAvvisoSpazio));
        OnPropertyChanged(nameof(DescrizioneAvvisoSalute));
        OnPropertyChanged(nameof(DescrizioneAvvisoAvvio));
        OnPropertyChanged(nameof(BreveAvvisoSpazio));
        OnPropertyChanged(nameof(BreveAvvisoSalute));
        OnPropertyChanged(nameof(BreveAvvisoAvvio));
    }

    /// <summary>
    /// The command writes 0 to the three stored thresholds, then shows SoglieSentinella.Predefinite
    /// in the fields. It calls SetProperty on the backing fields, not the public setters, so the
    /// clamps and the per-setter saves do not run and the stored zeros are not replaced by the
    /// default numbers.
    /// </summary>
    public IRelayCommand RipristinaSoglieCommand => _ripristinaSoglieCommand ??= new RelayCommand(() =>
    {
        AppSettings.Current.SentinellaSpazioPercento = 0;
        AppSettings.Current.SentinellaAvvioAumento = 0;
        AppSettings.Current.SentinellaSaluteCalo = 0;
        AppSettings.Current.Save();
        SoglieSentinella predefinite = SoglieSentinella.Predefinite;
        // Passing the public property name makes SetProperty raise PropertyChanged for
        // SogliaSpazioPercento itself, so the bound editor updates even though the setter is
        // bypassed. A field that already held the default raises nothing.
        SetProperty(ref _sogliaSpazio, predefinite.SpazioPercentoLibero, nameof(SogliaSpazioPercento));
        SetProperty(ref _sogliaAvvio, predefinite.AvvioAumento, nameof(SogliaAvvioAumento));
        SetProperty(ref _sogliaSalute, predefinite.SaluteCalo, nameof(SogliaSaluteCalo));
        SoglieCambiate();
    });

    /// <summary>
    /// «Cosa controllo» — ADR-108/ADR-112: letto dalle regole vere, con le soglie di
    /// questo computer.
    /// </summary>
    public string CosaSorveglio => string.Join("\n", Sentinella.CosaSorveglio(
        SoglieSentinella.Da(AppSettings.Current)).Select(r => "• " + r));

    public string NotaPrivacySentinella => Loc.T("Tutto resta su questo computer: le misure, le soglie e la memoria degli avvisi, nella cartella dei dati di BraleTra. Nessun dato viene inviato. Niente intelligenza artificiale: una regola per soglia, scritta qui sopra.", "Everything stays on this computer: the measurements, the thresholds and the memory of the alerts, in BraleTra's data folder. No data is sent. No artificial intelligence: one rule per threshold, written above.");

    /// <summary>
    /// Each alert switch from here on stores its own flag and saves. None of them touches the
    /// scheduled task: in this class, only SentinellaAccesa updates it.
    /// </summary>
    public bool AvvisoSpazio
    {
        get => _avvisoSpazio;
        set
        {
            if (SetProperty(ref _avvisoSpazio, value))
            {
                AppSettings.Current.AvvisoSpazio = value;
                AppSettings.Current.Save();
            }
        }
    }

    public bool AvvisoBackup
    {
        get => _avvisoBackup;
        set
        {
            if (SetProperty(ref _avvisoBackup, value))
            {
                AppSettings.Current.AvvisoBackup = value;
                AppSettings.Current.Save();
            }
        }
    }

    public bool AvvisoSalute
    {
        get => _avvisoSalute;
        set
        {
            if (SetProperty(ref _avvisoSalute, value))
            {
                AppSettings.Current.AvvisoSalute = value;
                AppSettings.Current.Save();
            }
        }
    }

    public bool AvvisoAvvio
    {
        get => _avvisoAvvio;
        set
        {
            if (SetProperty(ref _avvisoAvvio, value))
            {
                AppSettings.Current.AvvisoAvvio = value;
                AppSettings.Current.Save();
            }
        }
    }

    public bool AvvisoDisco
    {
        get => _avvisoDisco;
        set
        {
            if (SetProperty(ref _avvisoDisco, value))
            {
                AppSettings.Current.AvvisoDisco = value;
                AppSettings.Current.Save();
            }
        }
    }

    public bool AvvisoCrash
    {
        get => _avvisoCrash;
        set
        {
            if (SetProperty(ref _avvisoCrash, value))
            {
                AppSettings.Current.AvvisoCrash = value;
                AppSettings.Current.Save();
            }
        }
    }

    public bool AvvisoPeriferica
    {
        get => _avvisoPeriferica;
        set
        {
            if (SetProperty(ref _avvisoPeriferica, value))
            {
                AppSettings.Current.AvvisoPeriferica = value;
                AppSettings.Current.Save();
            }
        }
    }

    public bool AvvisoBatteria
    {
        get => _avvisoBatteria;
        set
        {
            if (SetProperty(ref _avvisoBatteria, value))
            {
                AppSettings.Current.AvvisoBatteria = value;
                AppSettings.Current.Save();
            }
        }
    }

    /// <summary>ADR-113 — il guardiano personale confronta il computer con se stesso.</summary>
    public bool AvvisoGuardiano
    {
        get => _avvisoGuardiano;
        set
        {
            if (SetProperty(ref _avvisoGuardiano, value))
            {
                AppSettings.Current.AvvisoGuardiano = value;
                AppSettings.Current.Save();
            }
        }
    }

    /// <summary>
    /// Descriptions that depend on thresholds read SoglieSentinella.Da on every access and are
    /// refreshed by SoglieCambiate. The other numbers in these sentences are literal format
    /// arguments and never change with the settings.
    /// </summary>
    public string DescrizioneAvvisoSpazio => Sentinella.FraseSogliaSpazio(SoglieSentinella.Da(AppSettings.Current)) +
                                             " " + Loc.T("Porta a Spazio su disco, scheda Libera spazio.", "Takes you to Disk space, Free up space tab.");
    public string DescrizioneAvvisoBackup => Sentinella.FraseSogliaBackup() +
                                             " " + Loc.T("Porta a Backup e ripristino, scheda Backup.", "Takes you to Backup and restore, Backup tab.");
    /// <summary>
    /// With a health threshold of 10, this reads "At least 10 points lost in 7 days, and only if
    /// the score dropped below 75". The 7 and the 75 are literals, not settings.
    /// </summary>
    public string DescrizioneAvvisoSalute => Loc.T("Almeno {0} punti persi in {1} giorni, e solo se il punteggio è finito sotto {2}. Porta a Salute nel tempo, scheda Andamento.", "At least {0} points lost in {1} days, and only if the score dropped below {2}. Takes you to Health over time, Trend tab.", SoglieSentinella.Da(AppSettings.Current).SaluteCalo, 7, 75);
    /// <summary>
    /// With a startup threshold of 4, this says at least 4 more startup programs than 14 days ago.
    /// Only the 4 comes from the settings.
    /// </summary>
    public string DescrizioneAvvisoAvvio => Loc.T("Almeno {0} programmi in più che partono con Windows rispetto a {1} giorni fa. Porta ad Avvio e processi, scheda Avvio.", "At least {0} more programs starting with Windows than {1} days ago. Takes you to Startup and processes, Startup tab.", SoglieSentinella.Da(AppSettings.Current).AvvioAumento, 14);
    public string DescrizioneAvvisoDisco => Loc.T("Se il disco alza da solo il segnale di pre-guasto, o se i suoi contatori di errore stanno salendo fra una misura e l'altra. Un contatore alto ma fermo non fa scattare niente. Porta a Hardware e dischi, scheda Salute dei dischi.", "If the drive raises its own pre-failure flag, or if its error counters are rising between measurements. A high but stable counter triggers nothing. Takes you to Hardware and disks, Disk health tab.");
    public string DescrizioneAvvisoCrash => Loc.T("Se lo stesso programma si chiude da solo o si blocca almeno {0} volte in un mese, contate nel registro eventi di Windows, e se è successo di nuovo negli ultimi {1} giorni. Un periodo di problemi già concluso non produce avvisi. Porta all'Assistente.", "If the same program crashes or freezes at least {0} times in a month, counted in the Windows event log, and it happened again within the last {1} days. A rough patch that is already over triggers nothing. Takes you to the Assistant.", 5, 7);
    public string DescrizioneAvvisoPeriferica => Loc.T("Se una periferica risulta in errore in Gestione dispositivi per due controlli di fila. Una periferica spenta di proposito o staccata non è un errore e non fa uscire niente. Porta all'Assistente.", "If a device is reported in error in Device Manager on two checks in a row. A device turned off on purpose or unplugged isn't an error and triggers nothing. Takes you to the Assistant.");
    /// <summary>
    /// The five numbers fill the placeholders in order: 2 weeks of learning, 15 extra seconds of
    /// boot, 15 points of memory, an 80% memory level and 10 GB of disk.
    /// </summary>
    public string DescrizioneAvvisoGuardiano => Loc.T("BraleTra impara com'è fatto questo computer nelle prime {0} settimane (la linea di base: accensione, memoria, errori, programmi all'avvio, spazio) e confronta le ultime settimane con quella. Avvisa se l'accensione dura almeno la metà in più, e almeno {1} secondi in più, se la memoria è {2} punti sopra e oltre l'{3}%, se il disco a questo ritmo finisce sotto i {4} GB entro un mese, se gli errori di Windows raddoppiano. Porta ad Avvio e processi, a Esplora il disco o alle Riparazioni.", "BraleTra learns what this computer is like in the first {0} weeks (the baseline: boot, memory, errors, startup programs, space) and compares the last weeks with it. It warns if boot takes at least 50% longer, and at least {1} seconds more, if memory is {2} points above and over {3}%, if at this pace the disk drops below {4} GB within a month, if Windows errors double. Takes you to Startup and processes, Explore the disk or Repairs.", 2, 15, 15, 80, 10);
    public string DescrizioneAvvisoBatteria => Loc.T("Se la batteria tiene meno del {0}% di quando era nuova, misurato su almeno {1} misure diverse. Sui computer fissi non esce mai. Porta a Hardware e dischi, scheda Hardware.", "If the battery holds less than {0}% of its original capacity, measured over at least {1} different readings. Never fires on desktop computers. Takes you to Hardware and disks, Hardware tab.", 60, 3);

    /// <summary>Le frasi brevi accanto agli interruttori, con le soglie di questo computer.</summary>
    public string BreveAvvisoSpazio => Loc.T("Sotto il {0}% libero o sotto {1} GB", "Below {0}% free or below {1} GB", SoglieSentinella.Da(AppSettings.Current).SpazioPercentoLibero, 10);
    public string BreveAvvisoDisco => Loc.T("Se il disco lo segnala o gli errori salgono", "If the drive reports it or errors rise");
    /// <summary>
    /// The short sentences are read once per binding. Only those listed in SoglieCambiate (space,
    /// health, startup) are refreshed when a threshold changes.
    /// </summary>
    public string BreveAvvisoBackup => Loc.T("Se fallisce o è fermo da più di {0} giorni", "If it fails or has stopped for over {0} days", 14);
    /// <summary>
    /// This sentence uses the same threshold and the same literals 7 and 75 as
    /// DescrizioneAvvisoSalute, so the short and long wording show the same numbers.
    /// </summary>
    public string BreveAvvisoSalute => Loc.T("{0} punti persi in {1} giorni, sotto {2}", "{0} points lost in {1} days, below {2}", SoglieSentinella.Da(AppSettings.Current).SaluteCalo, 7, 75);
    public string BreveAvvisoAvvio => Loc.T("{0} in più rispetto a {1} giorni fa", "{0} more than {1} days ago", SoglieSentinella.Da(AppSettings.Current).AvvioAumento, 14);
    public string BreveAvvisoCrash => Loc.T("{0} volte in un mese, l'ultima da poco", "{0} times in a month, the last one recently", 5);
    public string BreveAvvisoServizio => Loc.T("Audio, rete, stampa, orari: fermo da {0} ore", "Audio, network, printing, time: stopped for {0} hours", 6);
    public string BreveAvvisoPeriferica => Loc.T("In errore per due controlli di fila", "In error on two checks in a row");
    public string BreveAvvisoGuardiano => Loc.T("Confronto con le prime {0} settimane", "Compared with the first {0} weeks", 2);
    public string BreveAvvisoBatteria => Loc.T("Sotto il {0}% della capacità di fabbrica", "Below {0}% of its factory capacity", 60);

    /// <summary>
    /// La regola degli avvisi — ADR-108: gli avvisi si aprono con un clic e non si
    /// ripetono di continuo.
    /// </summary>
    public string RegolaDegliAvvisi => Loc.T("Gli avvisi compaiono vicino all'orologio, anche a finestra chiusa. Facendo clic su un avviso, BraleTra si apre sulla schermata giusta. Fra un avviso e il successivo passano almeno {0} giorni; se la situazione peggiora l'avviso può arrivare prima, ma mai prima di {1} giorni. Un dato non misurato non produce mai un avviso.", "Alerts appear next to the clock, even with the window closed. Clicking an alert opens BraleTra on the right screen. At least {0} days pass between one alert and the next; if things get worse the alert can come sooner, but never before {1} days. A value that wasn't measured never produces an alert.", 7, 2);

    /// <summary>
    /// A real change made by the user reaches ApplyAutostart. A change made while
    /// _suppressAutostart is set only stores the field and notifies, which is how the value read
    /// back from Windows is shown without being written again.
    /// </summary>
    public bool AutostartEnabled
    {
        get => _autostartEnabled;
        set
        {
            if (!SetProperty(ref _autostartEnabled, value))
            {
                return;
            }

            if (_suppressAutostart)
            {
                return;
            }

            ApplyAutostart(value);
        }
    }

    /// <summary>ADR-065 — la frase sull'avvio con Windows e sul telefono abbinato, letta
    /// dalla stessa verità.</summary>
    public string FraseAvvioETelefono
    {
        get
        {
            try
            {
                // The phone service is looked up from App.Services on every read. A missing
                // container or service counts as not connected. Any exception gives an empty
                // sentence, which MostraFraseAvvioETelefono then hides.
                ServizioTelefono? p = App.Services?.GetService(typeof(ServizioTelefono)) as ServizioTelefono;
                bool collegato = p != null && AvvioPerIlTelefono.Collegato(p.Ponte.Archivio.Leggi());
                return AvvioPerIlTelefono.Frase(collegato, _autostartEnabled);
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>
    /// This reads FraseAvvioETelefono again, and so reads the phone archive again on each check.
    /// AggiornaFraseAvvioETelefono notifies both properties together.
    /// </summary>
    public bool MostraFraseAvvioETelefono => FraseAvvioETelefono.Length > 0;

    /// <summary>
    /// This is called only after the real autostart state is known, so the sentence is built from
    /// the value read back, not the requested one.
    /// </summary>
    private void AggiornaFraseAvvioETelefono()
    {
        OnPropertyChanged(nameof(FraseAvvioETelefono));
        OnPropertyChanged(nameof(MostraFraseAvvioETelefono));
    }

    public bool AutostartBusy
    {
        get => _autostartBusy;
        set => SetProperty(ref _autostartBusy, value);
    }

    /// <summary>
    /// Interruttore: niente conferma in mezzo. Dopo la scrittura si rilegge se è davvero
    /// in avvio.
    /// </summary>
    [SenzaDomanda(SenzaDomandaAttribute.Perche.Interruttore, "")]
    private async void ApplyAutostart(bool on)
    {
        AutostartBusy = true;
        try
        {
            // Set and IsEnabled run one after the other on pool threads. What the switch ends up
            // showing is decided by the read-back, not by the request. For example, if Windows
            // does not keep the entry, a switch turned on goes back to false.
            await Task.Run(() => Autostart.Set(on));
            bool actual = await Task.Run(() => Autostart.IsEnabled());
            // Raising the flag around the assignment stops the setter from calling ApplyAutostart
            // again for the value that was just read.
            _suppressAutostart = true;
            AutostartEnabled = actual;
            _suppressAutostart = false;
            AggiornaFraseAvvioETelefono();
        }
        catch
        {
        }
        finally
        {
            AutostartBusy = false;
        }
    }

    /// <summary>
    /// This reads the current Windows state without writing it. It is used at construction and by
    /// RileggiInterruttori. Both callers start it without awaiting, so it catches its own errors.
    /// </summary>
    private async Task LoadAutostartAsync()
    {
        AutostartBusy = true;
        try
        {
            bool actual = await Task.Run(() => Autostart.IsEnabled());
            _suppressAutostart = true;
            AutostartEnabled = actual;
            _suppressAutostart = false;
            AggiornaFraseAvvioETelefono();
        }
        catch
        {
        }
        finally
        {
            AutostartBusy = false;
        }
    }

    public bool CheckUpdatesOnStart
    {
        get => _checkUpdatesOnStart;
        set
        {
            if (SetProperty(ref _checkUpdatesOnStart, value))
            {
                AppSettings.Current.CheckUpdatesOnStart = value;
                AppSettings.Current.Save();
            }
        }
    }

    /// <summary>ADR-084 — le cose che l’utente ha chiesto di non riguardare più.</summary>
    public List<RigaCosaIgnorata> CoseIgnorate => _coseIgnorate;
    /// <summary>
    /// These flags are computed from the current list and notified by RileggiLeCoseIgnorate, which
    /// replaces the list.
    /// </summary>
    public bool CeUnaCosaIgnorata => _coseIgnorate.Count > 0;
    public bool NessunaCosaIgnorata => _coseIgnorate.Count == 0;
    /// <summary>
    /// With three ignored items the title becomes "Ignored items (3)". With none, the count is left
    /// out.
    /// </summary>
    public string TitoloCoseIgnorate => _coseIgnorate.Count != 0
        ? Loc.T("Cose ignorate ({0})", "Ignored items ({0})", _coseIgnorate.Count)
        : Loc.T("Cose ignorate", "Ignored items");

    /// <summary>
    /// The command takes the key of a RigaCosaIgnorata and asks the shared CoseIgnorate store to
    /// resume it. It then rebuilds both lists, so the row disappears and the counts in both titles
    /// change.
    /// </summary>
    public IRelayCommand<string> RiprendiCommand => _riprendiCommand ??= new RelayCommand<string>(chiave =>
    {
        BraleTra.Services.CoseIgnorate.Correnti.Riprendi(chiave);
        RileggiLeCoseIgnorate();
    });

    public IRelayCommand EsportaImpostazioniCommand => _esportaImpostazioniCommand ??= new RelayCommand(() =>
    {
        SaveFileDialog dialogo = new()
        {
            FileName = BraleTra.Services.EsportaImpostazioni.NomeProposto(DateTime.Now),
            Filter = Loc.T("Impostazioni di BraleTra", "BraleTra settings") + " (*.tfxset)|*.tfxset",
            DefaultExt = ".tfxset",
            Title = Loc.T("Dove salvare le impostazioni", "Where to save the settings")
        };
        // Cancelling the dialog returns before anything is written and leaves EsitoDati as it was.
        if (dialogo.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Esporta returns a count. Zero selects the nothing-to-export sentence; anything else
            // names the chosen file. An exception is turned into a user message through
            // MessaggioDiErrore instead of leaving the command.
            int salvate = BraleTra.Services.EsportaImpostazioni.DiSerie().Esporta(dialogo.FileName, DateTime.Now);
            EsitoDati = salvate == 0
                ? Loc.T("Niente da esportare: non ci sono ancora impostazioni salvate.", "Nothing to export: no settings saved yet.")
                : Loc.T("Impostazioni ed eccezioni salvate in {0}. Dentro non ci sono diario né telefoni abbinati.", "Settings and exceptions saved to {0}. It doesn't include the history or the paired phones.", dialogo.FileName);
        }
        catch (Exception eccezione)
        {
            EsitoDati = MessaggioDiErrore.PerLUtente("impostazioni", "l'esportazione", eccezione);
        }
    });

    /// <summary>
    /// Il pacco va aperto e va detto che cosa contiene (chissà da dove viene) — poi le
    /// impostazioni di prima restano in copia nella cartella dati prima di sostituirle.
    /// </summary>
    public IRelayCommand ImportaImpostazioniCommand => _importaImpostazioniCommand ??= new RelayCommand(() =>
    {
        // The import runs in order: choose a file, read its manifest without importing, show its
        // contents and origin for confirmation, then import, reload and rebuild the lists. Each
        // step can end the command early.
        OpenFileDialog dialogo = new()
        {
            Filter = Loc.T("Impostazioni di BraleTra", "BraleTra settings") + " (*.tfxset)|*.tfxset",
            Title = Loc.T("Quale file di impostazioni importare", "Which settings file to import"),
            CheckFileExists = true
        };
        if (dialogo.ShowDialog() != true)
        {
            return;
        }

        ManifestoImpostazioni? manifesto = BraleTra.Services.EsportaImpostazioni
            .Leggi(dialogo.FileName, out string? perche);
        // A null manifest means Leggi could not accept the file. It then supplies the reason in
        // perche, which is shown as it is.
        if (manifesto == null)
        {
            EsitoDati = perche!;
            return;
        }

        // The file names in the manifest become readable labels joined by commas, for example
        // "Theme, Alerts" if the labels were those.
        string quali = string.Join(", ", manifesto.File.Select(BraleTra.Services.EsportaImpostazioni.NomeLeggibile));
        // Confirm returns false when the user cancels, and nothing is imported. The date is
        // formatted with the app's date culture, not the system's.
        if (!DangerGate.Confirm(
                Loc.T("Importare queste impostazioni?", "Import these settings?"),
                Loc.T("Dal file: {0} (salvato il {1} da “{2}”, BraleTra {3}). Quelle di adesso vengono sostituite, ma prima ne resta una copia nella cartella dati. Alcune si vedono dopo il riavvio di BraleTra.", "From the file: {0} (saved on {1} by “{2}”, BraleTra {3}). The current ones are replaced, but a copy stays in the data folder first. Some show up after BraleTra restarts.", quali, manifesto.Quando.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate), manifesto.Computer, manifesto.Versione),
                true, Loc.T("Importa", "Import"), Loc.T("Annulla", "Cancel")))
        {
            return;
        }

        try
        {
            // Importa returns the names it imported and, in copia, the path of the copy of the
            // current settings. RicaricaTutto reloads them, and RileggiLeCoseIgnorate shows any
            // imported exceptions.
            List<string> importate = BraleTra.Services.EsportaImpostazioni
                .DiSerie().Importa(dialogo.FileName, DateTime.Now, out string copia);
            BraleTra.Services.EsportaImpostazioni.RicaricaTutto();
            RileggiLeCoseIgnorate();
            EsitoDati = Loc.T("Importate: {0}. Quelle di prima sono in {1}. Riavvia BraleTra per vederle tutte applicate.", "Imported: {0}. The previous ones are in {1}. Restart BraleTra to see them all applied.", string.Join(", ", importate.Select(BraleTra.Services.EsportaImpostazioni.NomeLeggibile)), copia);
        }
        catch (Exception eccezione)
        {
            EsitoDati = MessaggioDiErrore.PerLUtente("impostazioni", "l'importazione", eccezione);
        }
    });

    public List<RigaEccezione> Eccezioni => _eccezioni;
    public bool CeUnaEccezione => _eccezioni.Count > 0;
    public string TitoloEccezioni
    {
        get
        {
            // The count adds both lists: 2 exceptions and 1 ignored item give "Exceptions (3)".
            // TitoloEccezioni is notified by RileggiLeCoseIgnorate, which rebuilds both lists.
            int quante = _eccezioni.Count + _coseIgnorate.Count;
            return quante != 0
                ? Loc.T("Eccezioni ({0})", "Exceptions ({0})", quante)
                : Loc.T("Eccezioni", "Exceptions");
        }
    }

    /// <summary>
    /// A null row does nothing. Rows of type "area" are not kept in Eccezioni.Correnti but in the
    /// saved string of excluded health areas, so the code parses that string, drops the key and
    /// saves it again. Every other type goes to Eccezioni.Correnti.Togli. Both paths end by
    /// rebuilding the lists.
    /// </summary>
    public IRelayCommand<RigaEccezione> TogliEccezioneCommand => _togliEccezioneCommand ??= new RelayCommand<RigaEccezione>(r =>
    {
        if (r == null)
        {
            return;
        }

        if (r.Tipo == "area")
        {
            HashSet<string> escluse =
                AreeSalute.Escluse(AppSettings.Current.AreeSaluteEscluse);
            // Removing a key that is not in the set leaves it unchanged, so a stale row simply
            // saves the same list again.
            escluse.Remove(r.Chiave);
            AppSettings.Current.AreeSaluteEscluse = AreeSalute.Salva(escluse);
            AppSettings.Current.Save();
            // Il punteggio si rimisura subito, senza aspettare il prossimo giro.
            CureEventi.Rimisura("");
        }
        else
        {
            BraleTra.Services.Eccezioni.Correnti.Togli(r.Tipo, r.Chiave);
        }
        RileggiLeCoseIgnorate();
    });

    /// <summary>Una riga per eccezione, con da quando vale e dove la si trova.</summary>
    internal static List<RigaEccezione> RigheDelleEccezioni(
        BraleTra.Services.Eccezioni fonte, string areeEscluse)
    {
        // Rows are built in a fixed order: cleanup exceptions, startup exceptions, chosen ones,
        // then excluded health areas in the order of AreeSalute.Tutte. Each row keeps Tipo and
        // Chiave so TogliEccezioneCommand can remove it later.
        List<RigaEccezione> righe = new();
        foreach (Eccezione e in fonte.Elenco("pulizia"))
        {
            righe.Add(new RigaEccezione(e.Tipo, e.Chiave, e.Nome,
                Loc.T("Non si pulisce mai, dal {0} · Pulizia", "Never cleaned, since {0} · Cleanup", e.Quando.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate))));
        }

        foreach (Eccezione e in fonte.Elenco("avvio"))
        {
            righe.Add(new RigaEccezione(e.Tipo, e.Chiave, e.Nome,
                Loc.T("Resta sempre all’avvio, dal {0} · Avvio e processi", "Always stays at startup, since {0} · Startup and processes", e.Quando.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate))));
        }

        foreach (Eccezione e in fonte.Elenco("scelta"))
        {
            righe.Add(new RigaEccezione(e.Tipo, e.Chiave, e.Nome,
                Loc.T("Scelta dal {0}: non conta come problema · Riparazioni", "Chosen on {0}: not counted as a problem · Repairs", e.Quando.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate))));
        }

        // The backup program in use is read once, before the loop. Only the "copie" area uses it,
        // naming that program when one is set.
        ProgrammaIndicato indicato = BackupIndicato.Attuale;
        foreach (string area in AreeSalute.Tutte)
        {
            // Areas come from AreeSalute.Tutte and are listed only if the parsed exclusion set
            // contains them, so an unknown key in the stored string never becomes a row.
            if (AreeSalute.Escluse(areeEscluse).Contains(area))
            {
                righe.Add(new RigaEccezione("area", area, AreeSalute.Nome(area),
                    area == "copie" && indicato != null
                        ? Loc.T("Non entra nel punteggio: le copie le fa {0} · Backup e ripristino", "Not counted in the score: copies are made by {0} · Backup and restore", indicato.Nome)
                        : Loc.T("Non entra nel punteggio · Stato del computer", "Not counted in the score · Computer status")));
            }
        }

        return righe;
    }

    /// <summary>ADR-084 — si rileggono insieme eccezioni e cose ignorate: è la rilettura
    /// che arriva quando si sceglie la pagina e quando si torna da lì.</summary>
    internal void RileggiLeCoseIgnorate()
    {
        // The current time is taken once and passed to Elenco. The ignored items are sorted newest
        // first by Quando before they become rows.
        DateTime oraAttuale = DateTime.Now;
        _eccezioni = RigheDelleEccezioni(BraleTra.Services.Eccezioni.Correnti, AppSettings.Current.AreeSaluteEscluse);
        _coseIgnorate = BraleTra.Services.CoseIgnorate.Correnti.Elenco(oraAttuale)
            .OrderByDescending(c => c.Quando)
            .Select(c => new RigaCosaIgnorata(c.Chiave, c.Nome, DettaglioDi(c)))
            .ToList();
        // Both lists have just been replaced by new List objects, so every dependent property is
        // notified and the view binds to the new instances and counts.
        OnPropertyChanged(nameof(Eccezioni));
        OnPropertyChanged(nameof(CeUnaEccezione));
        OnPropertyChanged(nameof(CoseIgnorate));
        OnPropertyChanged(nameof(CeUnaCosaIgnorata));
        OnPropertyChanged(nameof(NessunaCosaIgnorata));
        OnPropertyChanged(nameof(TitoloCoseIgnorate));
        OnPropertyChanged(nameof(TitoloEccezioni));
    }

    /// <summary>«Quando», «per quanto», e la voce da cui viene: così chi la rivede può
    /// capire che cosa ha smesso di vedere senza tornare dov’era.</summary>
    internal static string DettaglioDi(CosaIgnorata c)
    {
        // A postponed item shows its end date from Fino, which must have a value whenever
        // Rimandata is true. Any other item shows the date it was ignored.
        string quando = c.Rimandata
            ? Loc.T("Rimandata fino al {0}", "Postponed until {0}", c.Fino!.Value.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate))
            : Loc.T("Ignorata dal {0}", "Ignored since {0}", c.Quando.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate));
        string? voce = string.IsNullOrEmpty(c.Voce)
            ? null
            : BraleTra.Services.ContoDelleCose.NomeDellaVoce(c.Voce);
        // The name of the source entry is appended after " · " only when NomeDellaVoce returns
        // non-empty text. Otherwise only the date sentence remains.
        return voce is { Length: > 0 } ? quando + " · " + voce : quando;
    }

    /// <summary>ADR-073 — la pagina di apertura: tre scelte, lette da AppSettings.</summary>
    public string PaginaApertura => _paginaApertura;
    /// <summary>
    /// Exactly one of these flags is true when _paginaApertura holds "assistente", "stato" or
    /// "ultima". Any other text leaves all three false.
    /// </summary>
    public bool ApreAssistente => _paginaApertura == "assistente";
    public bool ApreStato => _paginaApertura == "stato";
    public bool ApreUltima => _paginaApertura == "ultima";

    public IRelayCommand<string> ScegliPaginaAperturaCommand => _scegliPaginaAperturaCommand ??= new RelayCommand<string>(ScegliPaginaApertura);

    internal void ScegliPaginaApertura(string scelta)
    {
        // The raw choice is normalised before anything is stored. The current ApreAssistente goes
        // to Normalizza in the same position AvviaConAssistente takes when the value is first
        // read.
        string normalizzata = PaginaDiApertura.Normalizza(scelta, ApreAssistente);
        AppSettings.Current.PaginaApertura = normalizzata;
        // La chiave vecchia non resta alzata dove la scelta non è l’assistente: a leggerla da
        // fuori una non può smentire l’altra.
        AppSettings.Current.AvviaConAssistente = normalizzata == "assistente";
        AppSettings.Current.Save();
        // The normalised value, not the raw argument, is what the page then shows as selected.
        MostraLaPaginaApertura(normalizzata);
    }

    /// <summary>
    /// Segna la scelta mostrata e avvisa la pagina.
    /// </summary>
    private void MostraLaPaginaApertura(string pagina)
    {
        // The field is set and all four properties notified every time, even when the page has not
        // changed.
        _paginaApertura = pagina;
        OnPropertyChanged(nameof(PaginaApertura));
        OnPropertyChanged(nameof(ApreAssistente));
        OnPropertyChanged(nameof(ApreStato));
        OnPropertyChanged(nameof(ApreUltima));
    }

    public bool RestorePointBeforeRiskyOps
    {
        get => _restorePointBeforeRiskyOps;
        set
        {
            if (SetProperty(ref _restorePointBeforeRiskyOps, value))
            {
                AppSettings.Current.RestorePointBeforeRiskyOps = value;
                AppSettings.Current.Save();
                // RestorePointWarning is computed from this switch, so it is notified after every
                // real change.
                OnPropertyChanged(nameof(RestorePointWarning));
            }
        }
    }

    /// <summary>
    /// The warning is empty while restore points are on, so the view can hide it by its length.
    /// </summary>
    public string RestorePointWarning => RestorePointBeforeRiskyOps
        ? ""
        : Loc.T("Punto di ripristino prima delle rimozioni disattivato: riparazioni e rimozioni partono senza crearne uno, e se creano problemi non ci sarà un punto a cui tornare.", "Restore point before removals is off: repairs and removals start without creating one, and if they cause trouble there will be no restore point to go back to.");

    /// <summary>Rilegge da AppSettings gli interruttori che possono essere cambiati altrove
    /// (privacy, sicurezza, avvio): la finestra Impostazioni è una sola per tutta la sessione.</summary>
    public void RileggiInterruttori()
    {
        // Rereading uses SetProperty on the backing fields, not the public setters, so nothing is
        // saved again and no side effect starts. Each field that differs still raises
        // PropertyChanged. The fields reread are the alerts for space, backup, health, startup and
        // guardian, the restore point, the update check, the opening page, crash reports and
        // telemetry.
        AppSettings a = AppSettings.Current;
        // Le eccezioni prese altrove vanno in vista al ritorno su Impostazioni.
        RileggiLeCoseIgnorate();
        SetProperty(ref _avvisoSpazio, a.AvvisoSpazio, nameof(AvvisoSpazio));
        SetProperty(ref _avvisoBackup, a.AvvisoBackup, nameof(AvvisoBackup));
        SetProperty(ref _avvisoSalute, a.AvvisoSalute, nameof(AvvisoSalute));
        SetProperty(ref _avvisoAvvio, a.AvvisoAvvio, nameof(AvvisoAvvio));
        SetProperty(ref _avvisoGuardiano, a.AvvisoGuardiano, nameof(AvvisoGuardiano));
        SetProperty(ref _restorePointBeforeRiskyOps, a.RestorePointBeforeRiskyOps, nameof(RestorePointBeforeRiskyOps));
        SetProperty(ref _checkUpdatesOnStart, a.CheckUpdatesOnStart, nameof(CheckUpdatesOnStart));
        // The opening page is normalised with the same arguments the field initializer uses, so a
        // reread gives the value a fresh instance would show.
        MostraLaPaginaApertura(PaginaDiApertura.Normalizza(a.PaginaApertura, a.AvviaConAssistente));
        SetProperty(ref _crashReportsEnabled, a.CrashReportsEnabled, nameof(CrashReportsEnabled));
        // Telemetry is read back from the service, the same source the constructor uses.
        SetProperty(ref _telemetryEnabled, _telemetry.IsEnabled, nameof(TelemetryEnabled));
        OnPropertyChanged(nameof(RestorePointWarning));
        ThemeStatus = CurrentThemeText();
        LanguageStatus = CurrentLanguageText();
        AvvisaScelteTema();
        AvvisaScelteLingua();
        // The autostart state is read in the background again. AutostartBusy stays true until the
        // read finishes.
        LoadAutostartAsync();
    }

    public string ThemeStatus
    {
        get => _themeStatus;
        set => SetProperty(ref _themeStatus, value);
    }

    public IRelayCommand<string> SetThemeCommand => _setThemeCommand ??= new RelayCommand<string>(SetTheme);

    private string CurrentThemeText()
    {
        // "system" is reported as "Same as Windows" whatever colours result. Otherwise
        // _theme.IsDark decides, so the text follows the theme actually applied.
        string name = ThemeService.Scelta == "system"
            ? Loc.T("Come Windows", "Same as Windows")
            : _theme.IsDark
                ? Loc.T("Scuro", "Dark")
                : Loc.T("Chiaro", "Light");

        return Loc.T("Tema attuale: ", "Current theme: ") + name;
    }

    // Quale tema è stato scelto, per chi sa mostrarlo su un interruttore.
    public bool TemaScuro => ThemeService.Scelta == "dark";
    public bool TemaChiaro => ThemeService.Scelta == "light";
    public bool TemaComeWindows => ThemeService.Scelta == "system";

    // ADR-075 — la stessa cosa per la lingua: chi sceglie "Automatico" vede segnato
    // quello che ha scelto.
    public bool LinguaAuto => Loc.Preference != "it" && Loc.Preference != "en";
    public bool LinguaItaliano => Loc.Preference == "it";
    public bool LinguaInglese => Loc.Preference == "en";
    /// <summary>
    /// Each pair reads the same service flag, one of them negated, so the two radio-style flags of
    /// a pair are never both true.
    /// </summary>
    public bool TestoNormale => !_accessibilita.TestoGrande;
    public bool TestoGrande => _accessibilita.TestoGrande;
    public bool ContrastoNormale => !_accessibilita.AltoContrasto;
    public bool ContrastoAlto => _accessibilita.AltoContrasto;

    /// <summary>ADR-076 — se in Windows è acceso il contrasto elevato.</summary>
    public bool ContrastoDiWindowsAcceso => ContrastoDiWindows.Acceso;

    /// <summary>ADR-076 — se in Windows il testo è ingrandito, lo si dice dove l'utente
    /// guarda: BraleTra lo segue da solo.</summary>
    public string NotaTestoDiWindows
    {
        get
        {
            double fattore = AccessibilitaService.FattoreDiWindows();
            // A factor above 1.001 counts as enlarged, so a value only slightly above 1 shows
            // nothing. For example, a factor of 1.25 becomes Math.Round(125.0), so 125 is shown.
            return fattore > 1.001
                ? Loc.T("In Windows il testo è ingrandito al {0}%: BraleTra lo segue.", "In Windows the text is enlarged to {0}%: BraleTra follows it.", (int)Math.Round(fattore * 100))
                : "";
        }
    }

    /// <summary>ADR-076 — vero quando BraleTra non gira con i diritti di amministratore.</summary>
    public bool AutomazioniSenzaAmministratore => !AutomationItem.ProgrammaElevato;

    public string TestoStatus =>
        Loc.T("Grandezza del testo: ", "Text size: ") + (_accessibilita.TestoGrande ? Loc.T("Grande", "Large") : Loc.T("Normale", "Normal"));

    public string ContrastoStatus =>
        Loc.T("Contrasto: ", "Contrast: ") + (_accessibilita.AltoContrasto ? Loc.T("Alto", "High") : Loc.T("Normale", "Normal"));

    public IRelayCommand<string> SetTestoCommand => _setTestoCommand ??= new RelayCommand<string>(SetTesto);
    public IRelayCommand<string> SetContrastoCommand => _setContrastoCommand ??= new RelayCommand<string>(SetContrasto);

    private void SetTesto(string taglia)
    {
        // Any argument other than "grande", null included, selects normal text. The three
        // dependent properties are then notified, because they read the service.
        _accessibilita.CambiaTesto(taglia == "grande");
        OnPropertyChanged(nameof(TestoNormale));
        OnPropertyChanged(nameof(TestoGrande));
        OnPropertyChanged(nameof(TestoStatus));
    }

    private void SetContrasto(string livello)
    {
        // Any argument other than "alto", null included, selects normal contrast.
        _accessibilita.CambiaContrasto(livello == "alto");
        OnPropertyChanged(nameof(ContrastoNormale));
        OnPropertyChanged(nameof(ContrastoAlto));
        OnPropertyChanged(nameof(ContrastoStatus));
    }

    private void AvvisaScelteTema()
    {
        OnPropertyChanged(nameof(TemaScuro));
        OnPropertyChanged(nameof(TemaChiaro));
        OnPropertyChanged(nameof(TemaComeWindows));
    }

    private void AvvisaScelteLingua()
    {
        OnPropertyChanged(nameof(LinguaAuto));
        OnPropertyChanged(nameof(LinguaItaliano));
        OnPropertyChanged(nameof(LinguaInglese));
    }

    private void SetTheme(string? theme)
    {
        // Anything other than "light" or "system", null included, becomes "dark".
        theme = theme == "light" || theme == "system" ? theme : "dark";

        // The user-choice flag is set before Change and Save, so the same Save stores it.
        AppSettings.Current.ThemeChosenByUser = true;
        _theme.Change(theme);
        // Se salvare va storto il tema resta cambiato per la sessione.
        try
        {
            AppSettings.Current.Save();
        }
        catch
        {
            // la scelta è attiva nella sessione.
        }
        // The status text and the three flags are recomputed after the change, so they reflect the
        // theme Change has just applied.
        ThemeStatus = CurrentThemeText();
        AvvisaScelteTema();
    }

    public string LanguageStatus
    {
        get => _languageStatus;
        set => SetProperty(ref _languageStatus, value);
    }

    public IRelayCommand<string> SetLanguageCommand => _setLanguageCommand ??= new RelayCommand<string>(SetLanguage);

    private static string CurrentLanguageText() =>
        TestoDellaLingua(Loc.Preference, Loc.Lang, Loc.LinguaDiWindows());

    /// <summary>ADR-086 — «Lingua attuale» solo se la lingua in uso è quella scelta;
    /// altrimenti la scelta aspetta il riavvio.</summary>
    internal static string TestoDellaLingua(string preferenza, string attiva,
        string linguaDiWindows)
    {
        string nome = preferenza switch
        {
            "it" => "Italiano",
            "en" => "English",
            _ => Loc.T("Automatico (lingua di Windows)", "Automatic (Windows language)")
        };
        // The language that ought to be active is the preference when it is "it" or "en", and
        // Windows' own language otherwise. If that matches the active one, the current-language
        // sentence is returned; if not, the restart sentence. Example: preference "auto", Windows
        // "it", active "en" gives the restart sentence.
        if (((preferenza == "it" || preferenza == "en") ? preferenza : linguaDiWindows) == attiva)
        {
            return Loc.T("Lingua attuale: ", "Current language: ") + nome;
        }

        return Loc.T("Scelta salvata: {0}. Riavvia BraleTra per applicarla.", "Choice saved: {0}. Restart BraleTra to apply it.", nome);
    }

    private void SetLanguage(string? code)
    {
        // Null becomes "auto" before it is stored. The status always asks for a restart here,
        // without the comparison TestoDellaLingua makes. RileggiInterruttori later recomputes it
        // with that comparison.
        Loc.SetPreference(code ?? "auto");
        string name = code switch
        {
            "it" => "Italiano",
            "en" => "English",
            _ => Loc.T("Automatico", "Automatic")
        };

        LanguageStatus = Loc.T("Scelta salvata: {0}. Riavvia BraleTra per applicarla.", "Choice saved: {0}. Restart BraleTra to apply it.", name);
        AvvisaScelteLingua();
    }

    /// <summary>
    /// ADR-083 — il codice corto di questo computer, con cui si riconosce una segnalazione
    /// senza chiedere all’utente dati personali.
    /// Niente se la macchina non lo dà: la pagina non inventa un codice.
    /// </summary>
    public string CodiceDiQuestoComputer
    {
        get
        {
            string codice = "";
            try
            {
                // The code is read again on every access. An empty result or an exception shows
                // "not available" instead.
                codice = SegnaleInstallazione.CodiceBreve();
            }
            catch
            {
                // la pagina non salta per un identificativo letto male
            }

            return codice.Length > 0 ? codice : Loc.T("non disponibile", "not available");
        }
    }

    public string EsitoCopiaCodice
    {
        get => _esitoCopiaCodice;
        private set => SetProperty(ref _esitoCopiaCodice, value);
    }

    public IRelayCommand CopiaCodiceComputerCommand => _copiaCodiceComputerCommand ??= new RelayCommand(() =>
    {
        // The code is read again here rather than taken from CodiceDiQuestoComputer, because that
        // property can return the "not available" text, which must not reach the clipboard.
        string codice = "";
        try
        {
            codice = SegnaleInstallazione.CodiceBreve();
        }
        catch
        {
            // niente codice, niente appunti: lo si scrive a mano
        }

        if (codice.Length == 0)
        {
            EsitoCopiaCodice = Loc.T("Il codice non è disponibile.", "The code isn't available.");
            return;
        }

        try
        {
            // Clipboard.SetText throws when another program holds the clipboard. The failure is
            // logged with its message, and the user is told to type the code by hand.
            System.Windows.Clipboard.SetText(codice);
            EsitoCopiaCodice = Loc.T("Codice copiato.", "Code copied.");
        }
        catch (Exception eccezione)
        {
            Log.Warn("impostazioni", "copia del codice di questo computer: " + eccezione.Message);
            EsitoCopiaCodice = Loc.T("Non sono riuscito a copiarlo: scrivilo a mano.", "It couldn't be copied: type it by hand.");
        }
    });

    /// <summary>ADR-082 — l’identificativo anonimo (casuale, generato una volta, non collegato a
    /// nessuna persona) con cui i rapporti d’errore si riuniscono fra loro.</summary>
    public string IdAnonimo
    {
        get
        {
            try
            {
                // The identifier is read on every access, so any exception from InstallId.Get is
                // caught and shows "not available".
                return InstallId.Get();
            }
            catch
            {
                return Loc.T("non disponibile", "not available");
            }
        }
    }

    public string CosaInviato
    {
        get => _cosaInviato;
        private set => SetProperty(ref _cosaInviato, value);
    }

    /// <summary>ADR-082 — la frase di trasparenza detta per intero sulla pagina.</summary>
    public string SpiegazioneTrasparenza => Loc.T("Le statistiche d'uso sono spente di serie e partono solo con il consenso qui sopra. Sono anonime: escono solo un codice casuale che non identifica nessuno, la versione, se Windows è 10 o 11, e un elenco di etichette prese da una lista fissa (mai quello che si scrive); con loro, una volta al giorno, quante riparazioni sono riuscite o no e quanti errori ha avuto BraleTra, solo come numeri. I rapporti d'errore sono invece accesi di serie e si spengono con il loro interruttore qui sopra. Partono solo quando BraleTra va in errore: subito, oppure al prossimo avvio se in quel momento non si può. Escono il dettaglio tecnico dell'errore con i passi dell'avvio, la memoria del computer in quel momento, la versione di BraleTra, data e ora, un'impronta che raggruppa gli errori uguali e il codice del PC. Prima dell'invio nome utente, nome del computer, percorsi delle cartelle personali e indirizzi email vengono tolti per quanto è possibile riconoscerli; il contenuto dei file e le password non escono. Insieme al controllo automatico degli aggiornamenti, una volta al giorno, parte invece sempre il codice di questo computer con la versione di BraleTra, la lingua, la versione di Windows, la memoria in una fascia e se il disco è a stato solido: serve a contare le installazioni in uso e a ritrovare questo computer se chiedi aiuto. Mai il nome del computer, il nome utente o gli indirizzi.", "Usage statistics are off by default and are sent only with the consent above. They are anonymous: only a random code that doesn't say who you are, the version, whether Windows is 10 or 11, and a list of labels taken from a fixed set (never what you type); with them, once a day, how many repairs succeeded or not and how many errors BraleTra had, only as numbers. Error reports are on by default instead, and you can turn them off with their own switch above. They are sent only when BraleTra runs into an error: right away, or at the next start if that isn't possible at that moment. What goes out is the technical detail of the error with the startup steps, the computer's memory at that moment, the BraleTra version, date and time, a fingerprint that groups identical errors, and the PC code. Before sending, the user name, computer name, personal folder paths and email addresses are removed as far as they can be recognized; file contents and passwords don't go out. Together with the automatic update check, once a day, this computer's code is always sent with the BraleTra version, the language, the Windows version, the memory in a range and whether the disk is solid state: it is used to count the installations in use and to find this computer if you ask for help. Never the computer name, the user name or addresses.");

    public IRelayCommand MostraCosaInviatoCommand => _mostraCosaInviatoCommand ??= new RelayCommand(AggiornaCosaInviato);

    private void AggiornaCosaInviato()
    {
        try
        {
            // CodaPerMostrarla may return null. Both null and an empty queue give the
            // nothing-queued sentence.
            IReadOnlyList<EventoTelemetria>? coda = _eventiTelemetria.CodaPerMostrarla();
            if (coda == null || coda.Count == 0)
            {
                CosaInviato = Loc.T("Niente in coda: non c'è nessun evento in attesa di essere inviato.", "Nothing queued: there is no event waiting to be sent.");
                return;
            }

            System.Text.StringBuilder sb = new();
            foreach (EventoTelemetria ev in coda)
            {
                string quando = ev.Quando ?? "";
                // Only timestamps longer than 16 characters are changed. An ISO-style value of the
                // form yyyy-MM-ddTHH:mm:ss is cut to yyyy-MM-dd HH:mm: the seconds are dropped and
                // the T becomes a space. Shorter values are shown as they are.
                if (quando.Length > 16)
                {
                    quando = quando.Substring(0, 16).Replace('T', ' ');
                }

                sb.AppendLine("• [" + ev.Tipo + "] " + ev.Nome + (quando.Length > 0 ? "   (" + quando + ")" : ""));
            }

            // TrimEnd removes the newline that AppendLine adds after the last event.
            CosaInviato = sb.ToString().TrimEnd();
        }
        catch
        {
            CosaInviato = Loc.T("Non è stato possibile leggere la coda.", "Couldn't read the queue.");
        }
    }

    public string EsitoDati
    {
        get => _esitoDati;
        private set => SetProperty(ref _esitoDati, value);
    }

    /// <summary>
    /// ADR-084 — esportare non chiede conferma: scrive in una cartella scelta dall’utente
    /// e non tocca i dati in uso.
    /// </summary>
    public IRelayCommand EsportaDatiCommand => _esportaDatiCommand ??= new RelayCommand(EsportaDati);

    private void EsportaDati()
    {
        try
        {
            // The whole method, dialog included, is inside the try, so a failure of the folder
            // dialog also ends up in EsitoDati.
            OpenFolderDialog dialogo = new()
            {
                Title = Loc.T("Scegli dove salvare la copia dei dati", "Choose where to save the copy of your data")
            };
            bool? scelta;
            // Mentre la persona sceglie la cartella, l'interfaccia sa che si sta aspettando lei.
            using (AttivitaInterfaccia.AspettaLaPersona("la scelta di una cartella"))
            {
                // The using scope closes as soon as the dialog returns, so the waiting state
                // covers only the time the dialog is open.
                scelta = dialogo.ShowDialog();
            }

            if (scelta != true)
            {
                return;
            }

            // EsportaDiario returns the path of the new export, or null or empty when there was
            // nothing to export, which selects the first sentence.
            string nuova = ManutenzioneDati.EsportaDiario(PortablePaths.DataDir,
                dialogo.FolderName, DateTime.Now);
            EsitoDati = string.IsNullOrEmpty(nuova)
                ? Loc.T("Non c'è ancora niente da esportare: il diario si riempie un giorno alla volta.", "There is nothing to export yet: the history fills up one day at a time.")
                : Loc.T("Dati esportati in: ", "Data exported to: ") + nuova;
        }
        catch (Exception eccezione)
        {
            EsitoDati = MessaggioDiErrore.PerLUtente("dati", "esportazione dei dati", eccezione);
        }
    }

    public IRelayCommand CancellaDiarioCommand => _cancellaDiarioCommand ??= new RelayCommand(CancellaDiario);

    private void CancellaDiario()
    {
        // Confirmation comes first, marked as dangerous; the data folder is touched only after it.
        // Cancelling returns and leaves EsitoDati unchanged.
        if (!DangerGate.Confirm(
                Loc.T("Cancellare il diario?", "Delete the history?"),
                Loc.T("Vengono tolti i file di storico che BraleTra accumula giorno per giorno (misure, punteggio di salute, contatori dei dischi). Le impostazioni e i backup non vengono toccati. Lo storico non si può recuperare: riparte da zero e si riaccumula un giorno alla volta.", "This removes the history files BraleTra builds day by day (measurements, score, drive counters). Your settings and backups aren't touched. The history can't be recovered: it starts from zero and builds up again one day at a time."),
                true, Loc.T("Cancella il diario", "Delete the history"), pericolo: true))
        {
            return;
        }

        try
        {
            // The number of removed items selects the sentence: zero means there was no history to
            // delete.
            int tolti = ManutenzioneDati.CancellaDiario(PortablePaths.DataDir);
            EsitoDati = tolti > 0 ? Loc.T("Diario cancellato.", "History deleted.") : Loc.T("Non c'era nessun diario da cancellare.", "There was no history to delete.");
        }
        catch (Exception eccezione)
        {
            EsitoDati = MessaggioDiErrore.PerLUtente("dati", "cancellazione del diario", eccezione);
        }
    }

    public IRelayCommand RipristinaImpostazioniCommand => _ripristinaImpostazioniCommand ??= new RelayCommand(RipristinaImpostazioni);

    private void RipristinaImpostazioni()
    {
        // The reset also asks first, without the danger mark. Only a confirmed request reaches
        // ManutenzioneDati.
        if (!DangerGate.Confirm(
                Loc.T("Riportare le impostazioni come appena installate?", "Reset settings to first install?"),
                Loc.T("Tema, lingua, avvisi e consensi tornano ai valori predefiniti. Il diario e i backup non vengono toccati. Alcune modifiche si vedono del tutto alla prossima apertura dell'app.", "Theme, language, alerts and consents go back to their default values. The history and backups aren't touched. Some changes fully appear the next time you open the app."),
                true, Loc.T("Rimetti le impostazioni predefinite", "Restore default settings")))
        {
            return;
        }

        try
        {
            // Only EsitoDati is updated afterwards. The switches on this page keep their values
            // until RileggiInterruttori reads the settings again.
            ManutenzioneDati.RipristinaImpostazioni();
            EsitoDati = Loc.T("Impostazioni riportate ai valori predefiniti.", "Settings reset to defaults.");
        }
        catch (Exception eccezione)
        {
            EsitoDati = MessaggioDiErrore.PerLUtente("dati", "ripristino delle impostazioni", eccezione);
        }
    }

    private string GetBackupRegistryFolder()
    {
        // In portable mode, the folder sits one level above the logs folder, and the ".." stays in
        // the returned path. Otherwise it is a fixed folder under Documents.
        if (PortablePaths.IsPortable)
        {
            return Path.Combine(PortablePaths.GetLogsFolder(), "..", "Backup_Registro");
        }
        else
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "BraleTra Backup Registro");
        }
    }

    // Il nome di Windows per esteso.
    private static string FriendlyWindowsName()
        => BraleTra.Services.VersioneWindows.NomeCompleto;

    /// <summary>Il nome breve di Windows, per i titoli e le didascalie.</summary>
    private static string NomeWindowsBreve()
        => BraleTra.Services.VersioneWindows.NomeConVersione;

    private void OpenAppFolder()
    {
        // All folder commands go through TryOpen, so they share one call to Apri.CartellaEDillo
        // with the same second argument.
        TryOpen(ExePath);
    }

    private void OpenTaskManager()
    {
        Apri.SchermataDiWindowsEDillo("taskmgr.exe");
    }

    private void OpenWindowsSettings()
    {
        // "ms-settings:" is the Windows URI scheme that opens the Settings app.
        Apri.SchermataDiWindowsEDillo("ms-settings:");
    }

    private void OpenReportsFolder()
    {
        TryOpen(ReportsFolder);
    }

    private void OpenLogsFolder()
    {
        TryOpen(LogsFolder);
    }

    private void OpenBackupRegistry()
    {
        TryOpen(BackupRegistryFolder);
    }

    private void TryOpen(string path)
    {
        Apri.CartellaEDillo(path, true);
    }

    /// <summary>ADR-084/ADR-098 — una voce in cui l’utente ha detto «non dirmelo più», con la
    /// via per riprenderla: <paramref name="Chiave"/> è quella delle liste nascoste.</summary>
    public sealed record RigaCosaIgnorata(string Chiave, string Nome, string Dettaglio)
    {
        /// <summary>
        /// Records compare equal when all their fields match. ToString returns NomeParlato, so
        /// anything that shows the row as plain text gets the name and the detail joined by a
        /// comma.
        /// </summary>
        public string NomeParlato => Nome + ", " + Dettaglio;
        public string NomeDelPulsante => Loc.T("Riprendi: {0}", "Restore: {0}", Nome);

        public override string ToString() => NomeParlato;
    }

    /// <summary>ADR-098 — una voce del registro eccezioni: Tipo/Chiave per toglierla da
    /// <c>Eccezioni.Correnti</c> o da <c>AreeSaluteEscluse</c>.</summary>
    public sealed record RigaEccezione(string Tipo, string Chiave, string Nome, string Dettaglio)
    {
        /// <summary>
        /// Tipo and Chiave are kept so TogliEccezioneCommand can tell an excluded health area
        /// ("area") from an entry in Eccezioni.Correnti and remove the right one.
        /// </summary>
        public string NomeParlato => Nome + ", " + Dettaglio;
        public string NomeDelPulsante => Loc.T("Togli l’eccezione: {0}", "Remove the exception: {0}", Nome);

        public override string ToString() => NomeParlato;
    }
}
