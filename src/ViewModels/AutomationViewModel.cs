using System;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.ViewModels;

/// <summary>
/// Un'automazione programmata: interruttore + frequenza + ora + esegui adesso.
/// </summary>
public sealed class AutomationItem : ObservableObject
{
    private readonly AutomationService _svc;
    private bool _loading;
    private bool _enabled;
    private bool _daily;
    private int _hour = 3;
    private string _lastRun = "";
    private string _status = "";
    private bool _busy;

    /// <summary>Elenco orari per il menu a tendina (00:00 … 23:00).</summary>
    public string[] Orari { get; } = Enumerable.Range(0, 24)
        .Select(h => Loc.T("alle {0}", "at {0}", Loc.Orario(h, 0))).ToArray();

    /// <summary>Elenco frequenze per il menu a tendina.</summary>
    public string[] Frequenze { get; } = new[] { Loc.T("Ogni giorno", "Every day"), Loc.T("Ogni domenica", "Every Sunday") };

    /// <summary>
    /// Chiede conferma prima di lanciare a mano un'automazione.
    /// </summary>
    internal static Func<AutomationItem, bool> ChiediFaiAdesso { get; set; } =
        voce => DangerGate.Confirm(Loc.T("Eseguire adesso “{0}”?", "Run “{0}” now?", voce.Title),
            Loc.T("Parte subito quello che l’automazione fa all’ora scelta: {0}",
                  "What the automation does at the chosen time starts right away: {0}", voce.Description),
            true, Loc.T("Esegui adesso", "Run now"), "");

    /// <summary>Identificativo dell'automazione.</summary>
    public string Id { get; }

    /// <summary>Titolo dell'automazione.</summary>
    public string Title { get; }

    /// <summary>Descrizione dell'automazione.</summary>
    public string Description { get; }

    /// <summary>Se agisce solo in lettura.</summary>
    public bool ReadOnlySafe { get; }

    /// <summary>Se serve l'elevazione per pianificare.</summary>
    public bool NeedsElevation => !IsElevated;

    /// <summary>Se il processo corrente è elevato.</summary>
    public bool IsElevated { get; } = ComputeElevated();

    /// <summary>
    /// Ora del giorno in cui parte l'automazione.
    /// </summary>
    public int Hour
    {
        get => _hour;
        set { if (SetProperty(ref _hour, value) && !_loading) { OnPropertyChanged(nameof(FrequencyText)); if (_enabled) ApplyAsync(); } }
    }

    /// <summary>
    /// Nome del bottone "esegui adesso", per i lettori di schermo.
    /// </summary>
    public string NomeFaiAdesso => Loc.T("{0}: esegui adesso", "{0}: run now", Title);

    /// <summary>Nome del controllo di frequenza, per i lettori di schermo.</summary>
    public string NomeFrequenza => Loc.T("{0}: ogni quanto", "{0}: how often", Title);

    /// <summary>Nome del controllo dell'orario.</summary>
    public string NomeOra => Loc.T("{0}: a che ora", "{0}: at what time", Title);

    /// <summary>Indice selezionato nella tendina delle frequenze.</summary>
    public int IndiceFrequenza
    {
        // Any value other than daily maps to index 1, so a saved frequency other than "daily"
        // shows as the Sunday entry.
        get => Daily ? 0 : 1;
        // A negative index, as a ComboBox reports when its selection is cleared, leaves Daily
        // unchanged, but the change is still raised so the control reselects the current entry.
        set { if (value >= 0) Daily = value == 0; OnPropertyChanged(nameof(IndiceFrequenza)); }
    }

    /// <summary>
    /// Testo di riepilogo presentato sotto alla voce: frequenza e ora.
    /// </summary>
    public string FrequencyText => (Daily ? Loc.T("Ogni giorno", "Every day") : Loc.T("Ogni domenica", "Every Sunday"))
                                   + $" · {Hour:00}:00";

    /// <summary>Data dell'ultima esecuzione.</summary>
    public string LastRun
    {
        get => _lastRun;
        private set => SetProperty(ref _lastRun, value);
    }

    /// <summary>Messaggio di stato dell'operazione.</summary>
    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    /// <summary>Se un'esecuzione è in corso.</summary>
    public bool Busy
    {
        get => _busy;
        private set { if (SetProperty(ref _busy, value)) RunNowCommand.NotifyCanExecuteChanged(); }
    }

    private AsyncRelayCommand? runNowCommand;
    /// <summary>Comando che esegue l'automazione subito.</summary>
    public AsyncRelayCommand RunNowCommand => runNowCommand ??= new AsyncRelayCommand(RunNowAsync, () => !_busy);

    // Percorso dell'ultimo rapporto di fine esecuzione.
    private string _lastReport = "";
    /// <summary>Percorso dell'ultimo rapporto, o stringa vuota.</summary>
    public string LastReport
    {
        get => _lastReport;
        // A null value is stored as an empty string, which keeps the Length check in HaRapporto
        // valid.
        private set { if (SetProperty(ref _lastReport, value ?? "")) OnPropertyChanged(nameof(HaRapporto)); }
    }
    /// <summary>Se c'è un rapporto su disco da aprire.</summary>
    public bool HaRapporto => _lastReport.Length > 0 && System.IO.File.Exists(_lastReport);
    /// <summary>Nome del bottone che apre l'ultimo rapporto.</summary>
    public string NomeApriRapporto => Loc.T("{0}: apri l’ultimo rapporto", "{0}: open the last report", Title);

    private CommunityToolkit.Mvvm.Input.IRelayCommand? _apriRapporto;
    /// <summary>Apre il rapporto con l'applicazione del sistema.</summary>
    public CommunityToolkit.Mvvm.Input.IRelayCommand ApriRapportoCommand =>
        _apriRapporto ??= new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            // The file may have been deleted since the flag was last raised, so the check is
            // repeated and HaRapporto is raised again to hide the button.
            if (!HaRapporto) { Status = Loc.T("Il rapporto non c’è più.", "The report is no longer there."); OnPropertyChanged(nameof(HaRapporto)); return; }
            BraleTra.Helpers.ApriDocumento.Apri(_lastReport);
        });

    /// <summary>
    /// Crea la voce leggendo la configurazione salvata e poi verifica in background se
    /// l'automazione è davvero pianificata.
    /// </summary>
    public AutomationItem(AutomationService svc, string id, string title, string description, bool readOnlySafe)
    {
        _svc = svc;
        Id = id;
        Title = title;
        Description = description;
        ReadOnlySafe = readOnlySafe;

        // Fields are set directly under _loading so that reading the saved configuration never
        // triggers ApplyAsync; the setters would otherwise reschedule on construction.
        _loading = true;
        var c = svc.Get(id);
        _enabled = c.Enabled;
        _daily = string.Equals(c.Frequency, "daily", StringComparison.OrdinalIgnoreCase);
        _hour = c.Hour;
        _loading = false;

        LastRun = FormatLastRun(c);
        LastReport = c.LastReport ?? "";
        // The saved Enabled flag may disagree with what is really scheduled; this corrects the
        // switch in the background without calling Apply.
        ReconcileEnabled();
    }

    /// <summary>
    /// Allinea l'interruttore con lo stato reale della pianificazione, senza ripianificare.
    /// </summary>
    private void ReconcileEnabled()
    { _ = Task.Run(() =>
        {
            bool vero = _svc.IsScheduled(Id);
            // The result is marshalled to the UI thread because the switch is bound to the view.
            // Current is null outside a running WPF application, in which case the switch keeps
            // the saved value.
            System.Windows.Application.Current?.Dispatcher.Invoke(() => SetEnabledSilently(vero));
        }); }

    private void SetEnabledSilently(bool value)
    {
        if (_enabled == value) return;
        // The previous _loading value is restored rather than cleared, so a call made while
        // loading is already on does not end it early.
        var prima = _loading;
        _loading = true;
        // Setting Enabled with _loading on raises the change for the view but skips ApplyAsync, so
        // aligning the switch never reschedules.
        Enabled = value;
        _loading = prima;
    }

    /// <summary>Se il processo corrente è elevato, calcolato una sola volta.</summary>
    public static bool ProgrammaElevato { get; } = ComputeElevated();

    private static bool ComputeElevated()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    private static string FormatLastRun(AutomationConfig c)
    {
        if (!string.IsNullOrEmpty(c.LastRun))
            return Loc.T("Ultima: ", "Last: ") + c.LastRun
                   + (string.IsNullOrEmpty(c.LastResult) ? "" : " · " + c.LastResult);
        return Loc.T("Mai eseguita.", "Never run.");
    }

    /// <summary>Indica se l'automazione è pianificata.</summary>
    public bool Enabled
    {
        get => _enabled;
        set { if (SetProperty(ref _enabled, value) && !_loading) ApplyAsync(); }
    }

    /// <summary>Indica se la frequenza è giornaliera (altrimenti settimanale).</summary>
    public bool Daily
    {
        get => _daily;
        set { if (SetProperty(ref _daily, value) && !_loading) { OnPropertyChanged(nameof(FrequencyText)); OnPropertyChanged(nameof(IndiceFrequenza)); if (_enabled) ApplyAsync(); } }
    }



    [SenzaDomanda(SenzaDomandaAttribute.Perche.Interruttore, "")]
    private void ApplyAsync()
    {
        // Weekly runs are always on Sunday, matching the "Every Sunday" label; Day is sent even
        // for daily runs.
        var c = new AutomationConfig { Enabled = _enabled, Frequency = _daily ? "daily" : "weekly", Hour = _hour, Day = "SUN" };
        // The requested state is captured before the background work so that the outcome can be
        // compared with what was asked for.
        bool wanted = _enabled;
        Status = wanted ? Loc.T("Pianificazione…", "Scheduling…") : Loc.T("Disattivazione…", "Disabling…");
        _ = Task.Run(() =>
        {
            _svc.Apply(Id, c);
            // The outcome is judged by querying the real schedule, not by Apply, so a silent
            // failure still shows up as a mismatch.
            bool real = _svc.IsScheduled(Id);   // verifica il risultato reale
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                // The switch follows the real state: if enabling failed, it flips back off without
                // starting another Apply.
                SetEnabledSilently(real);
                // Any mismatch between wanted and real is reported as a missing administrator
                // permission, whatever the actual cause was.
                Status = wanted == real
                    ? (real ? Loc.T("Pianificata.", "Scheduled.") : Loc.T("Spenta.", "Off."))
                    : Loc.T("Non riuscito: servono i permessi di amministratore.", "Failed: administrator permissions required.");
            });
        });
    }

    private async Task RunNowAsync()
    {
        // The confirmation is asked before Busy is set, so cancelling leaves the command enabled
        // and the status untouched.
        if (!ChiediFaiAdesso(this)) return;
        Busy = true;
        Status = Loc.T("In esecuzione…", "Running…");
        try
        {
            var r = await Task.Run(() => _svc.RunHeadless(Id));
            Status = r;
            // The configuration is read again after the run because the last run, the result and
            // the report path are updated by the service.
            var c = _svc.Get(Id);
            LastRun = FormatLastRun(c);
            LastReport = c.LastReport ?? "";
        }
        finally { Busy = false; }
    }
}

/// <summary>Una riga di "cosa finisce nello zip", con un dettaglio a lato.</summary>
public sealed class RigaDiBackup
{
    /// <summary>Nome della voce.</summary>
    public string Nome { get; init; } = "";
    /// <summary>Dettaglio della voce.</summary>
    public string Dettaglio { get; init; } = "";
    /// <summary>Nome e dettaglio, separati da due punti.</summary>
    public override string ToString() => Nome + ": " + Dettaglio;
}
