/*
 * Keeps a live, sortable, filterable list of running processes and the summary tiles around it
 * (process counts, total processor use, memory use), and lets the user close a selected process
 * after confirming. RefreshAsync reads processes on a background thread, picks the rows worth
 * showing, sorts them with the shared column order and merges them into the bound collection in
 * place. It then updates the tiles and raises their change notifications. The constructor runs one
 * read at once, and the 2-second timer repeats reads only after Resume starts it. Pause and
 * Dispose stop it.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Models;
using BraleTra.Services;

namespace BraleTra.ViewModels;

public class ProcessesViewModel : ObservableObject, IDisposable
{
    private readonly ProcessService _service;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Set while a read is running, so timer ticks, Resume or a kill that arrive mid-read are
    /// dropped rather than overlapping.
    /// </summary>
    private bool _isReading;
    private ProcessInfo? _selectedProcess;
    private int _shownCount;
    private int _systemCount;
    private RelayCommand? killSelectedCommand;
    private bool _haLetto;
    private bool _letturaRiuscita;
    private OrdineElenco? _ordineComune;
    private RelayCommand<string>? ordinaPerCommand;
    /// <summary>
    /// True when EsitoAzione holds a read error rather than an action result, so the next
    /// successful read clears only that kind of message.
    /// </summary>
    private bool _esitoELErrore;
    private bool _ritmoMisurato;

    /// <summary>
    /// At most this many rows are picked by memory. QuelliDaMostrare then adds up to twice
    /// RighePerRitmo rows for activity, so no more than 90 rows are shown.
    /// </summary>
    internal const int RighePerMemoria = 60;
    internal const int RighePerRitmo = 15;
    internal const double ProcessoreCheConta = 0.5;
    internal const double DiscoCheConta = 64;

    public bool HaLetto
    {
        get => _haLetto;
        private set { if (SetProperty(ref _haLetto, value)) NotificaLeTessere(); }
    }

    public bool LetturaRiuscita
    {
        get => _letturaRiuscita;
        private set { if (SetProperty(ref _letturaRiuscita, value)) NotificaLeTessere(); }
    }

    /// <summary>
    /// The tiles count as measured only after a read has finished and the last read succeeded.
    /// Before that, or after a failure, the texts below fall back to "-" or "".
    /// </summary>
    public bool TessereMisurate => _haLetto && _letturaRiuscita;

    public OrdineElenco Ordine => _ordineComune ??= new OrdineElenco("processi", new[]
    {
        new ColonnaOrdine("nome", "Nome", "Name", _ => null, false),
        new ColonnaOrdine("memoria", "Memoria", "Memory", _ => null, true),
        new ColonnaOrdine("cpu", "Processore", "CPU", _ => null, true),
        new ColonnaOrdine("disco", "Disco", "Disk", _ => null, true)
    }, "memoria", null, true);

    /// <summary>
    /// The column and direction are kept only in Ordine, so every property below reads them from
    /// there.
    /// </summary>
    private string _ordinePer => Ordine.Colonna;
    private bool _ordineDiscendente => Ordine.Discendente;

    public string OrdinePer => _ordinePer;
    public bool OrdineDiscendente => _ordineDiscendente;

    public string FrecciaNome => Freccia("nome");
    public string FrecciaMemoria => Freccia("memoria");
    public string FrecciaCpu => Freccia("cpu");
    public string FrecciaDisco => Freccia("disco");

    /// <summary>
    /// Only the sorted column gets an arrow: "▼" when descending, "▲" when ascending. Every other
    /// column gets "".
    /// </summary>
    private string Freccia(string colonna)
    {
        if (!string.Equals(_ordinePer, colonna, StringComparison.Ordinal)) return "";
        return _ordineDiscendente ? "▼" : "▲";
    }

    public IRelayCommand<string> OrdinaPerCommand => ordinaPerCommand ??= new RelayCommand<string>(OrdinaPer);

    /// <summary>
    /// After Ordine records the new column or direction, the arrow and order properties are raised.
    /// The rows already shown are re-sorted without reading processes again.
    /// </summary>
    private void OrdinaPer(string? colonna)
    {
        if (string.IsNullOrWhiteSpace(colonna)) return;
        Ordine.OrdinaPer(colonna);
        OnPropertyChanged(nameof(OrdinePer));
        OnPropertyChanged(nameof(OrdineDiscendente));
        OnPropertyChanged(nameof(FrecciaNome));
        OnPropertyChanged(nameof(FrecciaMemoria));
        OnPropertyChanged(nameof(FrecciaCpu));
        OnPropertyChanged(nameof(FrecciaDisco));
        SyncInPlace(Ordina(Processes.ToList()));
    }

    /// <summary>
    /// A null list gives an empty one, and an unknown column falls back to memory. Equal keys are
    /// ordered by Pid. The final OrderBy is stable, so it keeps that order within each group while
    /// moving every DiSistema row below the others. For example, with memory descending, a 900 MB
    /// system process comes after a 50 MB ordinary one.
    /// </summary>
    internal List<ProcessInfo> Ordina(List<ProcessInfo>? righe)
    {
        if (righe is null) return new List<ProcessInfo>();
        IOrderedEnumerable<ProcessInfo> ordinati = _ordinePer switch
        {
            "nome" => _ordineDiscendente
                ? righe.OrderByDescending(p => p.Titolo, StringComparer.CurrentCultureIgnoreCase)
                : righe.OrderBy(p => p.Titolo, StringComparer.CurrentCultureIgnoreCase),
            "cpu" => _ordineDiscendente
                ? righe.OrderByDescending(p => p.CpuPercent)
                : righe.OrderBy(p => p.CpuPercent),
            "disco" => _ordineDiscendente
                ? righe.OrderByDescending(p => p.DiscoKbAlSecondo)
                : righe.OrderBy(p => p.DiscoKbAlSecondo),
            _ => _ordineDiscendente
                ? righe.OrderByDescending(p => p.MemoryMb)
                : righe.OrderBy(p => p.MemoryMb)
        };
        return ordinati.ThenBy(p => p.Pid).OrderBy(p => p.DiSistema ? 1 : 0).ToList();
    }

    public string Filtro
    {
        get => _filtro;
        set
        {
            // A null filter is stored as "", so Trim and Length in FiltroAttivo never see null.
            if (SetProperty(ref _filtro, value ?? ""))
            {
                OnPropertyChanged(nameof(FiltroAttivo));
                OnPropertyChanged(nameof(NotaElenco));
            }
        }
    }

    public bool FiltroAttivo => Filtro.Trim().Length > 0;

    /// <summary>
    /// A row matches when the filter fits any of its name, title, description, Pid as text or
    /// system reason. A null row never matches.
    /// </summary>
    public bool Corrisponde(ProcessInfo? p)
        => p is not null && FiltroElenco.Corrisponde(Filtro, new[] { p.Name, p.Titolo, p.Descrizione, p.Pid.ToString(), p.MotivoSistema });

    /// <summary>
    /// Empty while no filter is active. Otherwise it is built from the filter, the matching row
    /// count and the shown row count.
    /// </summary>
    public string NotaElenco => !FiltroAttivo ? "" : FiltroElenco.Nota(Filtro, Processes.Count(Corrisponde), Processes.Count);

    public double MemoriaMassimaMb
    {
        get => _memoriaMassimaMb;
        // Values below 1 are stored as 1, so this maximum is never zero or negative.
        private set => SetProperty(ref _memoriaMassimaMb, value < 1 ? 1 : value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public string EsitoAzione
    {
        get => _esitoAzione;
        // Any change of message resets the error flag. RefreshAsync therefore sets the flag only
        // after assigning its error text.
        private set { if (SetProperty(ref _esitoAzione, value)) _esitoELErrore = false; }
    }

    public ProcessInfo? SelectedProcess
    {
        get => _selectedProcess;
        set { if (SetProperty(ref _selectedProcess, value)) killSelectedCommand?.NotifyCanExecuteChanged(); }
    }

    public int ShownCount
    {
        get => _shownCount;
        set => SetProperty(ref _shownCount, value);
    }

    public string MemoriaSuText
    {
        get => _memoriaSuText;
        set => SetProperty(ref _memoriaSuText, value);
    }

    public string TotalMemoryText
    {
        get => _totalMemoryText;
        set { if (SetProperty(ref _totalMemoryText, value)) OnPropertyChanged(nameof(MemoriaUsataText)); }
    }

    public int SystemCount
    {
        get => _systemCount;
        set => SetProperty(ref _systemCount, value);
    }

    public int ProcessiTotali { get; private set; }

    /// <summary>
    /// "-" until a successful read, then the count of all processes read, not just those shown.
    /// </summary>
    public string ProcessiTotaliText => !TessereMisurate ? "-" : ProcessiTotali.ToString();

    public int ProcessiDiSistema { get; private set; }

    public string ProcessiDiSistemaText => TessereMisurate
        ? Loc.N(ProcessiDiSistema, "1 è di Windows o di sistema", "{0} sono di Windows o di sistema", "1 belongs to Windows or the system", "{0} belong to Windows or the system")
        : "";

    public double ProcessoreTotale { get; private set; }

    /// <summary>
    /// Also "-" when no process reported a measured rate (RitmoMisurato), since the summed
    /// percentages would mean nothing.
    /// </summary>
    public string ProcessoreText => !TessereMisurate || !_ritmoMisurato ? "-" : ProcessoreTotale.ToString("0");

    public string LivelloProcessore => Soglie.LivelloProcessore(ProcessoreTotale);

    public string ParolaProcessore => !TessereMisurate || !_ritmoMisurato ? "" : ParolaDelLivello(LivelloProcessore);

    public string LivelloMemoria => DashboardViewModel.GiudizioDellaMemoria(MemoriaPercento, _memoriaDelGiorno);

    public string ParolaMemoria => FraseDellaMemoria(MemoriaPercento, _memoriaDelGiorno);

    /// <summary>
    /// Returns "" when the current percentage is negative, which means unknown. If the daily
    /// average is negative or NaN (the !(&gt;=0) test catches both), it shows the current value.
    /// For example, 42.3 and -1 give "42% · word", while 42.3 and 55.6 give "today's average 56% ·
    /// word". The word comes from judging both values.
    /// </summary>
    internal static string FraseDellaMemoria(double adesso, double delGiorno)
    {
        if (adesso < 0) return "";
        var parola = ParolaDelLivello(DashboardViewModel.GiudizioDellaMemoria(adesso, delGiorno));
        return !(delGiorno >= 0) ? Loc.T("{0}% · {1}", "{0}% · {1}", adesso.ToString("0"), parola) : Loc.T("media di oggi {0}% · {1}", "today's average {0}% · {1}", Math.Round(delGiorno).ToString("0"), parola);
    }

    public string MemoriaUsataText => !string.IsNullOrEmpty(TotalMemoryText) ? TotalMemoryText : "-";

    /// <summary>
    /// Counts, totals and MemoriaPercento have private setters that raise nothing. Every tile text
    /// derived from them is therefore raised here after each read and whenever HaLetto or
    /// LetturaRiuscita changes.
    /// </summary>
    private void NotificaLeTessere()
    {
        foreach (var nome in new[] { nameof(TessereMisurate), nameof(ProcessiTotali), nameof(ProcessiTotaliText), nameof(ProcessiDiSistemaText), nameof(ProcessiDiSistema), nameof(ProcessoreText), nameof(LivelloProcessore), nameof(ParolaProcessore), nameof(MemoriaPercento), nameof(LivelloMemoria), nameof(ParolaMemoria), nameof(MemoriaUsataText) })
            OnPropertyChanged(nome);
    }

    internal static string ParolaDelLivello(string livello) => ParoleDegliStati.Parola(livello);

    public IRelayCommand KillSelectedCommand => killSelectedCommand ??= new RelayCommand(KillSelected, () => SelectedProcess is not null);

    private string _statusText = Loc.T("Caricamento processi…", "Loading processes…");
    private string _totalMemoryText = "0 GB";

    public ObservableCollection<ProcessInfo> Processes { get; } = new();
    private string _filtro = "";
    private double _memoriaMassimaMb = 1;
    private string _esitoAzione = "";
    private string _memoriaSuText = "";

    /// <summary>
    /// -1 means total memory was not known at the last read.
    /// </summary>
    public double MemoriaPercento { get; private set; } = -1;

    private double _memoriaDelGiorno = -1;
    /// <summary>
    /// MinValue makes the first read fetch the daily average and series at once.
    /// </summary>
    private DateTime _memoriaDelGiornoLetta = DateTime.MinValue;
    private double?[] _serieMemoria = Array.Empty<double?>();

    public ProcessesViewModel(ProcessService service)
    {
        _service = service;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // The timer is created stopped. Ticks refresh only after Resume starts it.
        _timer.Tick += async (_, _) => await RefreshAsync();
        _ = RefreshAsync();
    }

    /// <summary>
    /// Takes the 60 largest by memory, then adds up to 15 processes using at least 0.5% processor
    /// and up to 15 doing at least 64 KB/s of disk. Pids already taken are skipped. So a 2% process
    /// outside the memory top 60 still appears once, even if it also qualifies for disk.
    /// </summary>
    internal static List<ProcessInfo> QuelliDaMostrare(IReadOnlyList<ProcessInfo> tutti)
    {
        var scelti = new List<ProcessInfo>(tutti.OrderByDescending(p => p.MemoryMb).Take(RighePerMemoria));
        var presi = new HashSet<int>(scelti.Select(p => p.Pid));
        var attivi = tutti.Where(p => p.CpuPercent >= ProcessoreCheConta).OrderByDescending(p => p.CpuPercent).Take(RighePerRitmo)
            .Concat(tutti.Where(p => p.DiscoKbAlSecondo >= DiscoCheConta).OrderByDescending(p => p.DiscoKbAlSecondo).Take(RighePerRitmo));
        foreach (var p in attivi)
        {
            if (presi.Add(p.Pid)) scelti.Add(p);
        }
        return scelti;
    }

    private async Task RefreshAsync()
    {
        if (_isReading) return;
        _isReading = true;
        try
        {
            var allProcesses = await Task.Run(() =>
            {
                var letti = _service.GetProcesses();
                // Reading IconSource here means any work its getter does runs on the background
                // thread, not the UI thread.
                foreach (var p in letti) _ = p.IconSource;
                return letti;
            });
            var daMostrare = Ordina(QuelliDaMostrare(allProcesses));
            SyncInPlace(daMostrare);
            // The largest memory value among the shown rows, or 1 when none are shown.
            MemoriaMassimaMb = daMostrare.Count > 0 ? daMostrare.Max(p => p.MemoryMb) : 1;
            ShownCount = Processes.Count;
            if (FiltroAttivo) OnPropertyChanged(nameof(NotaElenco));

            RamInfo ram = HardwareMonitorService.LeggiMemoria();
            // The daily average and memory series come from slower sources, so they are re-read at
            // most once a minute. A failure keeps the previous values. The daily-average failure
            // is ignored silently, while the series failure is logged.
            if (DateTime.UtcNow - _memoriaDelGiornoLetta > TimeSpan.FromMinutes(1))
            {
                _memoriaDelGiornoLetta = DateTime.UtcNow;
                try { if (App.Services?.GetService(typeof(DiarioService)) is DiarioService di) _memoriaDelGiorno = await Task.Run(di.MemoriaDiOggi); } catch { }
                try { SerieMemoria = (await Task.Run(() => StoricoGrafici.Leggi(DateTime.Now))).RamPct; }
                catch (Exception ex) { Log.Warn("processi", $"memoria nel tempo: {ex.Message}"); }
            }

            // This holds the used memory, formatted. It is empty when total memory is not known.
            TotalMemoryText = ram.TotalGb > 0 ? TestiVitali.MemoriaTotale(ram.UsedGb) : "";
            MemoriaSuText = ram.TotalGb > 0 ? Loc.T("su {0} disponibili a Windows", "of {0} available to Windows", TestiVitali.MemoriaTotale(ram.TotalGb)) : "";

            SystemCount = allProcesses.Count(p => p.IsSystemCritical);
            ProcessiTotali = allProcesses.Count;
            ProcessiDiSistema = allProcesses.Count(p => p.DiSistema);
            // Per-process percentages can add up to more than 100, so the total is capped at 100.
            ProcessoreTotale = Math.Min(100, allProcesses.Sum(p => p.CpuPercent));
            _ritmoMisurato = allProcesses.Any(p => p.RitmoMisurato);

            MemoriaPercento = ram.TotalGb > 0 ? ram.UsedGb / ram.TotalGb * 100.0 : -1;
            NotificaLeTessere();
            StatusText = Loc.T("{0} processi in esecuzione. Mostrati i 60 con più memoria e quelli che stanno usando processore o disco.", "{0} running processes. Showing the 60 using the most memory and those using the processor or the disk.", allProcesses.Count);
            LetturaRiuscita = true;
            if (_esitoELErrore) { EsitoAzione = ""; _esitoELErrore = false; }
        }
        catch (Exception ex)
        {
            LetturaRiuscita = false;
            // The same user message goes to both the status line and the action message. The flag
            // is set after this assignment because the EsitoAzione setter clears it.
            EsitoAzione = StatusText = MessaggioDiErrore.PerLUtente("processi", "lettura dei programmi in esecuzione", ex);
            _esitoELErrore = true;
        }
        finally
        {
            // Set even on failure, so the tiles stop showing a loading state after the first
            // attempt.
            HaLetto = true;
            _isReading = false;
        }
    }

    /// <summary>
    /// Merges the new list into Processes without replacing it, so existing row objects and the
    /// selection survive. Rows whose Pid is gone are removed first. Then, for each incoming
    /// position i, an existing row gets its memory, processor, disk and rate values copied and is
    /// moved to i, or a new row is inserted at i. Positions before i already match, so the
    /// collection ends in the incoming order. Other fields of existing rows are not updated.
    /// </summary>
    private void SyncInPlace(List<ProcessInfo> incoming)
    {
        var incomingPids = new HashSet<int>(incoming.Select(p => p.Pid));
        for (int i = Processes.Count - 1; i >= 0; i--)
        {
            if (!incomingPids.Contains(Processes[i].Pid))
                Processes.RemoveAt(i);
        }

        var existing = Processes.ToDictionary(p => p.Pid);
        for (int i = 0; i < incoming.Count; i++)
        {
            var p = incoming[i];
            if (existing.TryGetValue(p.Pid, out var e))
            {
                e.MemoryMb = p.MemoryMb; e.CpuPercent = p.CpuPercent;
                e.DiscoKbAlSecondo = p.DiscoKbAlSecondo; e.RitmoMisurato = p.RitmoMisurato;
                var idx = Processes.IndexOf(e);
                if (idx != i && i < Processes.Count) Processes.Move(idx, i);
            }
            else
            {
                Processes.Insert(Math.Min(i, Processes.Count), p);
                existing[p.Pid] = p;
            }
        }
    }

    private void KillSelected()
    {
        if (SelectedProcess is null) { StatusText = EsitoAzione = Loc.T("Scegli prima un processo dall’elenco.", "Choose a process from the list first."); return; }
        // Only processes not flagged IsSystemCritical go through confirmation. DiSistema ones get
        // a stronger warning that includes their system reason. Declining returns without trying
        // to close anything.
        if (!SelectedProcess.IsSystemCritical)
        {
            var nome = SelectedProcess.Descrizione.Length > 0 ? SelectedProcess.Name + " (" + SelectedProcess.Descrizione + ")" : SelectedProcess.Name;
            if (SelectedProcess.DiSistema
                ? !DangerGate.Confirm(Loc.T("Chiudere questo processo?", "Close this process?"),
                    Loc.T("{0} è un componente di sistema: {1}. Chiuderlo può togliere una protezione, la rete o un driver finché non riparte. Se non sei sicuro, lascialo com'è.", "{0} is a system component: {1}. Closing it may remove a protection, the network or a driver until it restarts. If you aren't sure, leave it.", nome, SelectedProcess.MotivoSistema),
                    true, Loc.T("Chiudi il processo", "Close the process"), Loc.T("Lascia com'è", "Leave it"))
                : !DangerGate.Confirm(Loc.T("Chiudere questo processo?", "Close this process?"),
                    Loc.T("{0} si chiude subito. Se sta salvando qualcosa, chiuderlo da qui fa perdere quel lavoro: chiudilo dalla sua finestra, se ce l’ha.", "{0} closes immediately. If it's saving something, closing it from here loses that work: close it from its own window, if it has one.", nome),
                    false, Loc.T("Chiudi il processo", "Close the process"), Loc.T("Lascia com'è", "Leave it")))
                return;
        }
        // The service fills esito with the message to show in both cases. On success the list is
        // read again at once instead of waiting for the next tick.
        if (_service.KillProcess(SelectedProcess.Pid, SelectedProcess.Name, out var esito))
        { StatusText = EsitoAzione = esito; _ = RefreshAsync(); }
        else
            StatusText = EsitoAzione = esito;
    }

    public void Dispose()
    {
        _timer.Stop();
    }

    public void Pause() => _timer.Stop();

    /// <summary>
    /// Restarts periodic reads and reads immediately so the view is current on return.
    /// </summary>
    public void Resume()
    {
        _timer.Start();
        _ = RefreshAsync();
    }

    public double?[] SerieMemoria
    {
        get => _serieMemoria;
        // The series' description text depends on the array, so it is raised together with it.
        private set { if (SetProperty(ref _serieMemoria, value)) OnPropertyChanged(nameof(NomeSerieMemoria)); }
    }

    public string NomeSerieMemoria => DashboardViewModel.FraseDellaSerie(Loc.T("Memoria usata, media del giorno", "Memory used, daily average"), SerieMemoria, "%");
}
