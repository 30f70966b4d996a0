/*
 * Runs the disk health check and turns its result into what the page shows. AnalyzeAsync does all
 * the reading on a background thread: the prediction service, the saved SMART history, the
 * per-disk frame, the health update, the space snapshot and the Windows drive letter all feed
 * VistaDeiDischi.Componi. Mostra then copies the composed view into the bound collections and
 * raises the notifications for every property derived from it. IsBusy and HasScanned, together
 * with the stored read error, give three exclusive states: not read yet, read, or failed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using BraleTra.Helpers;
using BraleTra.Models;
using BraleTra.Services;

namespace BraleTra.ViewModels;

/// Controllo del disco: legge i contatori, spiega in parole semplici come stanno e consiglia di copiare i dati.
public sealed class PrevisioneViewModel : ObservableObject
{
    private readonly FailurePredictionService _service;
    private readonly SmartHistoryService _storico;
    private readonly HardwareMonitorService _monitor;
    private bool _isBusy;
    private bool _hasScanned;
    private string _statusText = Loc.T("Analisi non ancora eseguita.", "Analysis not run yet.");
    private string _erroreLettura = "";
    private VistaDischi _vista = new VistaDischi();

    /// Modo in cui vedere i dischi (Windows / dal più critico / per nome). Dura per sessione, come in Disco
    private OrdineElenco? _ordineDischi;
    /// <summary>
    /// Built on first access, when Dischi already exists, and then kept for the life of this
    /// instance.
    /// </summary>
    public OrdineElenco OrdineDischi => _ordineDischi ??= CreaOrdineDischi();

    private OrdineElenco CreaOrdineDischi()
    {
        // The "windows" key sorts by the position in Dischi. The verdict key maps "da-sistemare"
        // to 0, "da-guardare" to 1 and any other level to 2, so levels ok, da-guardare,
        // da-sistemare sort as 2, 1, 0. The name breaks ties.
        var o = new OrdineElenco("previsione-dischi", new[]
        {
            ColonnaOrdine.Di<SchedaDisco>("windows", "Ordine di Windows", "Windows order",
                x => Dischi.IndexOf(x)),
            ColonnaOrdine.Di<SchedaDisco>("giudizio", "Giudizio (prima chi sta peggio)", "Verdict (worst first)",
                x => x.Livello == "da-sistemare" ? 0 : x.Livello == "da-guardare" ? 1 : 2),
            ColonnaOrdine.Di<SchedaDisco>("nome", "Nome", "Name",
                x => x.Nome),
        }, "windows", o => (o as SchedaDisco)?.Nome);
        o.Applica(Dischi);
        return o;
    }

    public Avanzamento Avanzamento { get; }

    public PrevisioneViewModel(FailurePredictionService service, SmartHistoryService storico, HardwareMonitorService monitor)
    {
        // Stessa mascherina degli altri strumenti: finché il controllo gira gli si sta accanto
        Avanzamento = AvanzamentoDaStato.Segui(this, nameof(IsBusy), nameof(StatusText),
            Loc.T("Analisi dello stato dei dischi", "Checking disk health"));
        _service = service;
        _storico = storico;
        _monitor = monitor;
    }

    public ObservableCollection<SchedaDisco> Dischi { get; } = new();
    public ObservableCollection<FattoDeiDischi> Fatti { get; } = new();

    public bool IsBusy
    {
        get => _isBusy;
        // A change re-raises the three derived state properties.
        set { if (SetProperty(ref _isBusy, value)) NotificaStati(); }
    }

    public bool HasScanned
    {
        get => _hasScanned;
        set { if (SetProperty(ref _hasScanned, value)) NotificaStati(); }
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    /// Tre stati soltanto: prima della prima lettura, lettura riuscita, o lettura che non è riuscita.
    public bool StaLeggendo => !HasScanned;
    /// <summary>
    /// After a scan, an empty error string means success and a non-empty one means failure, so
    /// Letta and NonRiuscita are never both true.
    /// </summary>
    public bool Letta => HasScanned && _erroreLettura.Length == 0;
    public bool NonRiuscita => HasScanned && _erroreLettura.Length > 0;
    public string ErroreLettura => _erroreLettura;

    public string LivelloFascia => _vista.Livello;
    public string TitoloFascia => _vista.Titolo;
    public string FraseFascia => _vista.Frase;
    public bool ConsigliaLaCopia => _vista.ConsigliaLaCopia;
    public string Conteggio => _vista.Conteggio;

    private void NotificaStati()
    {
        OnPropertyChanged(nameof(StaLeggendo));
        OnPropertyChanged(nameof(Letta));
        OnPropertyChanged(nameof(NonRiuscita));
    }

    public IAsyncRelayCommand AnalyzeCommand => analyzeCommand ??= new AsyncRelayCommand(AnalyzeAsync);
    private AsyncRelayCommand? analyzeCommand;

    public async Task AvviaAsync()
    {
        // Only the first automatic run happens here; later runs go through AnalyzeCommand.
        if (HasScanned || IsBusy) return;
        await AnalyzeAsync();
    }

    private async Task AnalyzeAsync()
    {
        // Guards against a second run starting while one is still in progress.
        if (IsBusy)
            return;
        IsBusy = true;
        StatusText = Loc.T("Lettura dei dischi e dei loro contatori…", "Reading the disks and their counters…");
        try
        {
            // Each secondary source falls back to an empty list, to 'C' or to no update when it
            // fails. Only an exception from AnalizzaConDischi or Componi reaches the catch below.
            var v = await Task.Run(() =>
            {
                var (r, dischi) = _service.AnalizzaConDischi();
                List<SmartPoint> letture;
                try { letture = _storico.Load(); } catch { letture = new List<SmartPoint>(); }
                // il quadro mobile e la salute: le stesse cose che vede Dischi/SMART, calcolate una volta sola qui
                List<QuadroDisco> quadro;
                try { quadro = SmartQuadro.PerDisco(letture); } catch { quadro = new List<QuadroDisco>(); }
                try { SaluteDischi.Aggiorna(dischi, letture); } catch { }
                List<DiskInfo> occupazione = new List<DiskInfo>();
                try { occupazione = _monitor?.GetSnapshot()?.Disks ?? occupazione; } catch { }
                char lettera = 'C';
                try { lettera = char.ToUpperInvariant((DiscoDiWindows.Lettera ?? "C")[0]); } catch { }
                return VistaDeiDischi.Componi(dischi, r, quadro, occupazione, lettera, DateTime.Now, letture);
            });

            // The error is cleared before Mostra, so Letta reads true when Mostra raises its
            // notifications.
            _erroreLettura = "";
            Mostra(v);
            StatusText = v.Titolo;
        }
        catch (Exception ex)
        {
            // Torna la frase del fallimento vero, non un generico "nessun dato"
            _erroreLettura = MessaggioDiErrore.PerLUtente("previsione", "la lettura dei dischi", ex);
            // _erroreLettura has no property setter, so its change has to be announced by hand.
            OnPropertyChanged(nameof(ErroreLettura));
            StatusText = Loc.T("Lettura dei dischi non riuscita.", "Disk reading failed.");
        }
        finally
        {
            // Set even on failure, so NonRiuscita can show the error; IsBusy is cleared last.
            HasScanned = true;
            IsBusy = false;
        }
    }

    // Tutto quello che si vede nasce qui, così il test non ha un PC da legare a una rotta di WMI
    internal void Mostra(VistaDischi v)
    {
        // A null view becomes an empty one. The collections are refilled in place, so the bindings
        // keep the same instances.
        _vista = v ?? new VistaDischi();
        Dischi.Clear();
        foreach (var s in _vista.Dischi) Dischi.Add(s);
        Fatti.Clear();
        foreach (var f in _vista.Fatti) Fatti.Add(f);
        OnPropertyChanged(nameof(LivelloFascia));
        OnPropertyChanged(nameof(TitoloFascia));
        OnPropertyChanged(nameof(FraseFascia));
        OnPropertyChanged(nameof(ConsigliaLaCopia));
        OnPropertyChanged(nameof(Conteggio));
        NotificaStati();
    }
}
