using System.Diagnostics;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using BraleTra.Cervello.Momento;
using BraleTra.Helpers;

namespace BraleTra.Services;

public sealed class ProcessService
{
    private static readonly HashSet<string> CriticalNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "System","Idle","csrss","wininit","winlogon","services","lsass","smss","svchost",
        "explorer","dwm","fontdrvhost","Registry","Memory Compression","RuntimeBroker",
        "sihost","ctfmon","spoolsv","WUDFHost"
    };

    /// <summary>
    /// Descrizione dei file degli eseguibili trovati, cercata UNA volta per
    /// percorso: a ogni giro di controllo non si rilegge su centinaia di processi.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _descrizioniDeiFile =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>La descrizione che sta scritta nel file dell'eseguibile ("Windows
    /// Defender", "Google Chrome"), se c'è: serve quando il nome del processo non
    /// dice niente da solo. Un file senza testo dà il vuoto, e quello vale come
    /// risposta: niente si ricerca due volte.</summary>
    internal static string DescrizioneDelFile(string exePath, string nomeProcesso)
    {
        // Blank paths are not cached, so an unknown path never occupies a cache entry.
        if (string.IsNullOrWhiteSpace(exePath)) return "";
        return DescrizioneUtile(
            _descrizioniDeiFile.GetOrAdd(exePath, p =>
            {
                // A file without a readable description caches the empty string, so it is never
                // read again for that path.
                try { return (FileVersionInfo.GetVersionInfo(p).FileDescription ?? "").Trim(); }
                catch { return ""; }
            }),
            nomeProcesso);
    }

    /// <summary>La descrizione del file così com'è, senza confronto col nome del
    /// processo: sta nella stessa cache di DescrizioneDelFile.</summary>
    internal static string NomeDelFile(string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath)) return "";
        // Shares its cache with DescrizioneDelFile, so whichever is called first does the only
        // file read.
        return _descrizioniDeiFile.GetOrAdd(exePath, p =>
        {
            try { return (FileVersionInfo.GetVersionInfo(p).FileDescription ?? "").Trim(); }
            catch { return ""; }
        });
    }

    /// <summary>Se la descrizione del file è utile in lista, che non ripeta il nome
    /// del processo: "Avvisatore Microfoni / Cuffie" vale, "Avast.exe" no.</summary>
    internal static string DescrizioneUtile(string descrizione, string nomeProcesso)
    {
        var d = (descrizione ?? "").Trim();
        if (d.Length == 0) return "";
        var n = (nomeProcesso ?? "").Trim();
        // "Avast" or "Avast.exe" against the process name "Avast" gives the empty string, meaning
        // nothing worth showing.
        if (string.Equals(d, n, StringComparison.OrdinalIgnoreCase)
            || string.Equals(d, n + ".exe", StringComparison.OrdinalIgnoreCase))
            return "";
        return d;
    }

    private const uint InfoLimitate = 0x1000;   // PROCESS_QUERY_LIMITED_INFORMATION

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint accesso, bool eredita, int pid);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr maniglia);

    [StructLayout(LayoutKind.Sequential)]
    private struct ContatoriIo
    {
        /// <summary>
        /// Field order and types must match the native IO_COUNTERS structure, six 64-bit counters,
        /// or the values read are shifted.
        /// </summary>
        public ulong Letture, Scritture, Altre;
        public ulong ByteLetti, ByteScritti, ByteAltri;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessIoCounters(IntPtr processo, out ContatoriIo contatori);

    /// <summary>
    /// I byte che un processo ha letto e scritto, tutto insieme: disco, rete
    /// e periferiche condividono lo stesso contatore. 0 se il processo non si
    /// apre.
    /// </summary>
    internal static ulong ByteDiIo(int pid)
    {
        var h = OpenProcess(InfoLimitate, false, pid);
        // A process that cannot be opened counts as zero bytes, which the rate below treats as not
        // measured.
        if (h == IntPtr.Zero) return 0;
        try
        {
            // Read and written bytes are summed; the "other" counters are left out.
            return GetProcessIoCounters(h, out var c) ? c.ByteLetti + c.ByteScritti : 0;
        }
        finally { CloseHandle(h); }
    }

    public static bool EProtetto(int pid)
    {
        // PIDs 0 and 4 are answered without opening them.
        if (pid == 0 || pid == 4) return true;   // Idle e System non si toccano
        // Per gli altri decide Windows: se il processo è segnato come critico.
        var h = OpenProcess(InfoLimitate, false, pid);
        // Failing to open counts as protected: a process that cannot be inspected is never offered
        // for closing.
        if (h == IntPtr.Zero) return true;   // se non si apre, non si tocca
        // The handle is closed in the finally even if the check throws.
        try { return FunzioniDiWindowsRecenti.ProcessoCritico(h); }
        finally { CloseHandle(h); }
    }

    /// <summary>Se un nome è uno dei pezzi di Windows che non si toccano, anche
    /// se vanno e vengono, o un antivirus: lo dicono i nomi noti del cervello,
    /// e la lista corta qui sopra resta di supporto.</summary>
    public static bool ECritico(string nome)
        => CriticalNames.Contains(nome)
        || NomiNoti.E(nome, "pezzo-di-windows")
        || NomiNoti.E(nome, "antivirus");

    /// <summary>A cosa serve, dai nomi noti del cervello: il motivo del pezzo di
    /// Windows se lo è, sennò la voce del programma stesso se la sa. Di fianco
    /// al nome, così chi non sa che cos'è un processo capisce subito che cosa
    /// sta chiudendo.</summary>
    private static string Descrizione(string nome)
    {
        try
        {
            // A Windows component gets the fixed label before any other lookup.
            if (NomiNoti.E(nome, "pezzo-di-windows"))
                return Loc.T("Componente di Windows", "Windows component");
            // la voce di cos'è ha la precedenza sul nome leggibile: il nome
            // leggibile del tipo "Avast" vale solo finché la voce non risponde.
            var cosa = NomiNoti.CosaFa(nome);
            if (cosa.Length > 0) return cosa;
            var etichetta = NomiNoti.Visibile(nome);
            // A readable name that only repeats the normalised process name counts as no
            // description, so the file description can be tried.
            return string.Equals(etichetta, NomiNoti.Normalizza(nome), StringComparison.OrdinalIgnoreCase)
                ? "" : etichetta;   // niente se torna semplicemente il nome brutto
        }
        catch (Exception) { return ""; }
    }

    /// <summary>Quanti processi ci sono in questo momento (-1 se non si possono contare).</summary>
    public static int QuantiAdesso()
    {
        try
        {
            // Every Process object is disposed after counting; only the length is kept.
            var n = Process.GetProcesses();
            var quanti = n.Length;
            foreach (var x in n) x.Dispose();
            return quanti;
        }
        catch { return -1; }
    }

    private Dictionary<int, TimeSpan> _lastCpuTimes = new();
    private Dictionary<int, ulong> _ultimoIo = new();
    private DateTime _lastSampleTime = DateTime.UtcNow;
    /// <summary>
    /// Paths are cached per PID and dropped when the PID disappears, so a reused PID is read afresh
    /// only after a cycle in which it was missing.
    /// </summary>
    private readonly Dictionary<int, string> _exePathCache = new();   // PID-reuse guard: path is immutable per PID lifetime
    private readonly Dictionary<int, string> _motivoSistemaCache = new();

    /// <summary>Se ha già fatto un giro: senza un precedente da confrontare
    /// il ritmo del disco non si misura.</summary>
    private bool _haUnPrima;

    public List<ProcessInfo> GetProcesses()
    {
        var now = DateTime.UtcNow;
        var elapsedMs = (now - _lastSampleTime).TotalMilliseconds;
        // A clock step backwards or a zero interval falls back to one second, avoiding division by
        // zero or negative rates.
        if (elapsedMs <= 0) elapsedMs = 1000;

        var currentCpuTimes = new Dictionary<int, TimeSpan>();
        var ioOra = new Dictionary<int, ulong>();
        // Il disco in KB al secondo si mostra solo se il ritmo è stato misurato
        // su una finestra abbastanza lunga, altrimenti la cifra non dice niente.
        var ritmoMisurato = _haUnPrima && elapsedMs >= 200;
        var result = new List<ProcessInfo>();
        int cpuCount = Environment.ProcessorCount;

        foreach (var p in Process.GetProcesses())
        {
            try
            {
                TimeSpan total;
                try { total = p.TotalProcessorTime; }
                catch { total = TimeSpan.Zero; }
                currentCpuTimes[p.Id] = total;

                double cpu = 0;
                if (_lastCpuTimes.TryGetValue(p.Id, out var prev))
                {
                    // CPU time used in the interval over wall time times cores: 500 ms used in
                    // 1000 ms on 4 cores gives 12.5%.
                    cpu = (total - prev).TotalMilliseconds / (elapsedMs * cpuCount) * 100.0;
                    // Clamped because a reused PID or timing jitter can give values outside 0–100.
                    cpu = Math.Clamp(cpu, 0, 100);
                }

                if (!_exePathCache.TryGetValue(p.Id, out var exePath))
                {
                    // MainModule fails for many system and other-user processes; the empty path is
                    // cached so it is not retried every cycle.
                    try { exePath = p.MainModule?.FileName ?? ""; } catch { exePath = ""; }
                    _exePathCache[p.Id] = exePath;
                }

                var protetto = EProtetto(p.Id);
                if (!_motivoSistemaCache.TryGetValue(p.Id, out var motivo))
                {
                    int sessione = -1;
                    try { sessione = p.SessionId; } catch { }
                    // Protected processes get no reason text; the reason is computed once per PID.
                    motivo = protetto ? "" : ComponentiDiSistema.MotivoProcesso(sessione, exePath);
                    _motivoSistemaCache[p.Id] = motivo;
                }

                // Quanto ha letto e scritto dall'ultima volta (disco, rete e
                // periferiche insieme): la molla vera di chi lavora senza fare
                // rumore.
                var ioNow = ByteDiIo(p.Id);
                ioOra[p.Id] = ioNow;
                double discoKbs = 0;
                // A counter that did not grow, or a PID with no previous reading, gives 0 instead
                // of a negative or spurious rate.
                if (ritmoMisurato && ioNow > 0 && _ultimoIo.TryGetValue(p.Id, out var ioPrima) && ioNow > ioPrima)
                    discoKbs = (ioNow - ioPrima) / 1024.0 / (elapsedMs / 1000.0);

                // Di fianco al nome, quando sta scritto, che cosa è: i nomi dei
                // processi sono brutti ("QBittorrent", "Registry") e chi non li
                // conosce non sa se può chiuderli.
                var descrizione = p.Id == Environment.ProcessId
                    ? Loc.T("questa app", "this app") : Descrizione(p.ProcessName);
                // Fall back to the file description only when the name lookup gave nothing.
                if (descrizione.Length == 0)
                    // Il ripiego del file è lento sulla prima volta: è GetOrAdd
                    // a tenere la risposta.
                    descrizione = DescrizioneDelFile(exePath ?? "", p.ProcessName);
                result.Add(new ProcessInfo
                {
                    Pid = p.Id,
                    Name = p.ProcessName,
                    MemoryMb = p.WorkingSet64 / (1024.0 * 1024.0),
                    CpuPercent = cpu,
                    DiscoKbAlSecondo = discoKbs,
                    RitmoMisurato = ritmoMisurato,
                    IsSystemCritical = protetto,
                    MotivoSistema = motivo,
                    Descrizione = descrizione,
                    NomeDalFile = NomeDelFile(exePath ?? ""),
                    ExePath = exePath ?? "",
                    UsatoDaBraleTra = ComponentiDiBraleTra.NellaCartellaDiUnComponente(exePath)
                });
            }
            catch
            {
                // skip this PID (exited mid-enumeration, access denied, etc.)
            }
            finally
            {
                // Each Process is disposed even when an earlier step threw and the entry was
                // skipped.
                p.Dispose();
            }
        }

        // The dictionaries are swapped whole, so exited PIDs drop out of the CPU and IO history on
        // their own.
        _lastCpuTimes = currentCpuTimes;
        _ultimoIo = ioOra;
        _lastSampleTime = now;
        _haUnPrima = true;

        // PID-reuse & memory-bound: drop path-cache entries for PIDs that disappeared this cycle.
        if (_exePathCache.Count > currentCpuTimes.Count)
        {
            // ToList copies the keys first, since the dictionary cannot be changed while
            // enumerating it.
            foreach (var dead in _exePathCache.Keys.Where(pid => !currentCpuTimes.ContainsKey(pid)).ToList())
            {
                _exePathCache.Remove(dead);
                _motivoSistemaCache.Remove(dead);
            }
        }

        // Sorted by memory, largest first.
        return result.OrderByDescending(x => x.MemoryMb).ToList();
    }

    public bool KillProcess(int pid, out string message)
        => KillProcess(pid, null, out message);

    /// <summary>Chiude il processo solo se all'altro capo c'è ancora il programma
    /// che la pagina indicava: tra la lista e il click il pid può essersi
    /// riusato, e "chiudere questa riga" non può andare a sparare su un altro
    /// programma. Se chiude, fa rimisurare le cure.</summary>
    public bool KillProcess(int pid, string? nomeAtteso, out string message)
    {
        bool ok = ChiudiIlProcesso(pid, nomeAtteso, out message);
        // Re-measuring happens only after a confirmed close.
        if (ok) Risoluzioni.CureEventi.Rimisura("processo");
        return ok;
    }

    private bool ChiudiIlProcesso(int pid, string? nomeAtteso, out string message)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            // The name check runs first, so a PID reused by another program is refused before
            // anything else is looked at.
            if (!string.IsNullOrWhiteSpace(nomeAtteso)
                && Risoluzioni.ChiusuraDiUnProgramma.Normale(p.ProcessName)
                   != Risoluzioni.ChiusuraDiUnProgramma.Normale(nomeAtteso))
            {
                message = Loc.T("{0} non è più aperto: niente è stato chiuso.",
                                "{0} is no longer open: nothing was closed.", nomeAtteso);
                return false;
            }
            // The protected check is repeated at close time, not trusted from the list.
            if (EProtetto(p.Id))
            {
                message = Loc.T(
                    "“{0}” è un processo critico di Windows: non si può chiudere.",
                    "“{0}” is a critical Windows process: it can't be closed.", p.ProcessName);
                return false;
            }
            p.Kill();
            // Waits up to five seconds so a success message means the process has really exited.
            if (!p.WaitForExit(5000))
            {
                // Kill() vale come ordine, non come fatto: se dopo cinque
                // secondi è ancora aperto, non si dice chiuso.
                message = Loc.T(
                    "Windows ha accettato la chiusura, ma {0} risulta ancora aperto.",
                    "Windows accepted the close, but {0} still shows as open.", p.ProcessName);
                return false;
            }
            message = Loc.T("“{0}” chiuso.", "“{0}” closed.", p.ProcessName);
            return true;
        }
        catch (Exception ex) { message = MessaggioDiErrore.PerLUtente("processi", "termina processo", ex); return false; }
    }
}
