using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using BraleTra.Helpers;
using BraleTra.Models;
using LibreHardwareMonitor.Hardware;

namespace BraleTra.Services;

/// <summary>
/// Le misure dell'hardware: processore (carico, frequenza, temperatura), memoria e dischi (spazio,
/// salute, temperatura), e i sensori della scheda (temperature e ventole) letti col driver dei sensori.
/// I sensori si aprono una volta sola, sorvegliati da <see cref="SentinellaSensori"/>: se l'apertura ha
/// fatto chiudere il programma, non la si ritenta da sé.
/// </summary>
public sealed class HardwareMonitorService : IDisposable
{
    /// <summary>L'ultima istantanea letta da chiunque; null prima della prima.</summary>
    public static SystemSnapshot? UltimaLettura { get; private set; }

    /// <summary>Il driver dei sensori (PawnIO) è installato.</summary>
    public static bool SensorDriverInstalled
    {
        // Only the presence of the driver's service key is checked. Any registry error counts as
        // not installed.
        get
        {
            try
            {
                using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO");
                return k != null;
            }
            catch { return false; }
        }
    }

    /// <summary>I sensori non si aprono adesso: le aperture di prima hanno fatto chiudere il programma.</summary>
    public static bool SensoriMessiDaParteOra => SentinellaSensori.MeglioNonAprirli();

    /// <summary>Quanto restano buoni i dati dei dischi fisici (modello, salute, temperatura).</summary>
    private static readonly TimeSpan DurataDischi = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Guards the sensor Computer, the open flag, the previous CPU times and the disk cache. All
    /// instance reads and Dispose go through it.
    /// </summary>
    private readonly object _serratura = new();
    private Computer? _computer;
    /// <summary>
    /// Set on the first attempt and never cleared. Each instance tries to open the sensors at most
    /// once, whether that attempt fails, is refused or succeeds.
    /// </summary>
    private bool _apertura;
    private (string nome, int core, int thread)? _processore;
    private long[]? _tempiPrima;
    private List<SmartDisk>? _smart;
    private Dictionary<int, DiskHealth>? _saluteWindows;
    private DateTime _smartQuando;

    /// <summary>Processore, memoria e dischi adesso; diventa anche l'<see cref="UltimaLettura"/>.</summary>
    public SystemSnapshot GetSnapshot()
    {
        // Memory is read outside the lock because LeggiMemoria touches no instance state.
        var s = new SystemSnapshot { Ram = LeggiMemoria() };
        lock (_serratura)
        {
            s.Cpu = LeggiProcessore();
            s.Disks = LeggiDischi();
        }
        s.Timestamp = DateTime.Now;
        // This is static, so with several instances the most recent snapshot from any of them
        // wins.
        UltimaLettura = s;
        return s;
    }

    /// <summary>La memoria: totale e usata, in GB.</summary>
    public static RamInfo LeggiMemoria()
    {
        var ram = new RamInfo();
        try
        {
            // The API reads Length to learn the struct size, so it must be set before the call.
            var m = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            if (GlobalMemoryStatusEx(ref m))
            {
                // Bytes to GB by dividing by 1024 three times, e.g. 17179869184 → 16.0.
                ram.TotalGb = m.TotalPhys / 1024.0 / 1024 / 1024;
                ram.UsedGb = (m.TotalPhys - m.AvailPhys) / 1024.0 / 1024 / 1024;
            }
        }
        catch { /* fuori da Windows: nessuna lettura */ }
        return ram;
    }

    /// <summary>La temperatura del processore in gradi; -1 se non si legge.</summary>
    public double ReadCpuTemperature()
    {
        var sensori = ReadSensors();
        // Hardware is matched against the enum's name as written by Raccogli. Zero readings are
        // dropped.
        var cpu = sensori.Where(x => x.Group == "temp" && x.Hardware == nameof(HardwareType.Cpu) && x.Value > 0).ToList();
        // Il pacchetto intero, se c'è; se no il core più caldo.
        var pacchetto = cpu.FirstOrDefault(x => x.Name.Contains("Package", StringComparison.OrdinalIgnoreCase)
                                                || x.Name.Contains("Tctl", StringComparison.OrdinalIgnoreCase));
        if (pacchetto != null) return pacchetto.Value;
        if (cpu.Count > 0) return cpu.Max(x => x.Value);
        // Falls back to the ACPI zone only when no CPU temperature sensor gave a positive value.
        return ZonaTermica() ?? -1;
    }

    /// <summary>Le letture dei sensori della scheda: temperature ("temp"), ventole ("fan"), carichi e frequenze.</summary>
    public List<HwSensor> ReadSensors()
    {
        var fuori = new List<HwSensor>();
        lock (_serratura)
        {
            // This may open the sensors, so it must stay inside the lock.
            var c = Apri();
            if (c == null) return fuori;
            try
            {
                foreach (var h in c.Hardware) Raccogli(h, fuori);
            }
            catch (Exception e) { Log.Warn("sensori", "lettura non riuscita: " + e.Message); }
        }
        return fuori;
    }

    private static void Raccogli(IHardware h, List<HwSensor> fuori)
    {
        // Update refreshes the values. Without it the sensors keep their previous reading.
        h.Update();
        foreach (var s in h.Sensors)
        {
            // Sensors with no current value are skipped, not reported as zero.
            if (s.Value is not float v) continue;
            var (gruppo, unita) = s.SensorType switch
            {
                SensorType.Temperature => ("temp", " °C"),
                SensorType.Fan => ("fan", " RPM"),
                SensorType.Load => ("load", " %"),
                SensorType.Clock => ("clock", " MHz"),
                _ => ("", ""),
            };
            // Only temperature, fan, load and clock sensors are kept.
            if (gruppo.Length == 0) continue;
            fuori.Add(new HwSensor
            {
                Group = gruppo, Name = s.Name, Value = v, Hardware = h.HardwareType.ToString(), Dispositivo = h.Name,
                Display = v.ToString("0", CultureInfo.CurrentCulture) + unita,
            });
        }
        // Children are walked recursively, so nested sensors land in the same flat list.
        foreach (var sotto in h.SubHardware) Raccogli(sotto, fuori);
    }

    /// <summary>Apre i sensori alla prima domanda, sotto la sorveglianza delle sentinelle; null se non si aprono.</summary>
    private Computer? Apri()
    {
        // After one attempt this returns whatever it left, including null after a failure. No
        // retry is made.
        if (_computer != null || _apertura) return _computer;
        _apertura = true;
        if (SentinellaSensori.MeglioNonAprirli()) return null;
        // Marked before Open. If Open takes the whole process down, the next start knows not to
        // try again.
        SentinellaSensori.StoPerAprire();
        try
        {
            var c = new Computer
            {
                IsCpuEnabled = true, IsGpuEnabled = true, IsMotherboardEnabled = true,
                // Se la lettura dei dischi ha già fatto chiudere il programma, i dischi restano fuori.
                IsStorageEnabled = !SentinellaDischi.MeglioNonLeggerli(),
            };
            c.Open();
            _computer = c;
            SentinellaSensori.AndataBene();
        }
        catch (Exception e)
        {
            // The error is recorded for the disk sentinel and the sensor sentinel before logging.
            SentinellaDischi.Segna(e);
            SentinellaSensori.ChiusuraInOrdine();
            Log.Warn("sensori", "apertura non riuscita: " + e.Message);
        }
        return _computer;
    }

    // --- processore -------------------------------------------------------------------------

    private CpuInfo LeggiProcessore()
    {
        var cpu = new CpuInfo();
        // Cached for the life of the instance, so the WMI query runs once.
        _processore ??= NomeDelProcessore();
        cpu.Name = _processore.Value.nome.Length > 0 ? _processore.Value.nome : cpu.Name;
        cpu.CoreCount = _processore.Value.core;
        // If WMI gave no logical processor count, the runtime's count is used instead.
        cpu.ThreadCount = _processore.Value.thread > 0 ? _processore.Value.thread : Environment.ProcessorCount;

        var carichi = CarichiDeiCore();
        var mhz = FrequenzeDeiCore();
        // Cores are listed even on the first call, when loads are null, if frequencies are known.
        // Missing loads show 0 and missing or zero clocks show null.
        int n = Math.Max(carichi?.Length ?? 0, mhz?.Length ?? 0);
        for (int i = 0; i < n; i++)
            cpu.Cores.Add(new CpuCore
            {
                Index = i,
                Load = carichi != null && i < carichi.Length ? carichi[i] : 0,
                ClockMhz = mhz != null && i < mhz.Length && mhz[i] > 0 ? mhz[i] : null,
            });
        // The overall usage is the plain mean of the per-core loads.
        if (carichi is { Length: > 0 }) cpu.UsagePercent = carichi.Average();
        if (mhz is { Length: > 0 } && mhz.Max() > 0) cpu.ClockMhz = mhz.Max();
        double gradi = ReadCpuTemperature();
        if (gradi > 0) cpu.TemperatureCelsius = (float)Math.Round(gradi, 1);
        return cpu;
    }

    private static (string, int, int) NomeDelProcessore()
    {
        try
        {
            using var q = new ManagementObjectSearcher("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor");
            using var r = q.Get();
            string nome = ""; int core = 0, thread = 0;
            foreach (ManagementBaseObject o in r)
            {
                using var _ = o;
                if (nome.Length == 0) nome = (Convert.ToString(o["Name"]) ?? "").Trim();
                core += Convert.ToInt32(o["NumberOfCores"] ?? 0);
                thread += Convert.ToInt32(o["NumberOfLogicalProcessors"] ?? 0);
            }
            return (nome, core, thread);
        }
        catch { return ("", 0, Environment.ProcessorCount); }
    }

    /// <summary>Il carico di ogni core dalla volta prima, 0–100; null al primo giro o fuori da Windows.</summary>
    private float[]? CarichiDeiCore()
    {
        try
        {
            int n = Environment.ProcessorCount;
            var buf = new long[n * 6];   // idle, kernel, user, dpc, interrupt, conteggio
            var h = GCHandle.Alloc(buf, GCHandleType.Pinned);
            try
            {
                // The buffer length is given in bytes, 8 per long. On failure this returns before
                // the previous sample is replaced.
                if (NtQuerySystemInformation(8, h.AddrOfPinnedObject(), buf.Length * 8, out _) != 0) return null;
            }
            finally { h.Free(); }
            var prima = _tempiPrima;
            _tempiPrima = buf;
            // The first call, or a change in processor count, only stores a baseline and gives no
            // loads.
            if (prima == null || prima.Length != buf.Length) return null;
            var fuori = new float[n];
            for (int i = 0; i < n; i++)
            {
                long idle = buf[i * 6] - prima[i * 6];
                long totale = (buf[i * 6 + 1] - prima[i * 6 + 1]) + (buf[i * 6 + 2] - prima[i * 6 + 2]);   // il kernel comprende l'idle
                // Example: idle delta 600, kernel delta 800, user delta 200 → total 1000, busy
                // 400, load 40%.
                fuori[i] = totale > 0 ? (float)Math.Clamp(100.0 * (totale - idle) / totale, 0, 100) : 0;
            }
            return fuori;
        }
        catch { return null; }
    }

    private static float[]? FrequenzeDeiCore()
    {
        try
        {
            int n = Environment.ProcessorCount;
            var buf = new uint[n * 6];   // numero, max, attuale, limite, stato idle massimo e attuale
            // The size is in bytes, 4 per uint. Each processor has 6 entries, and the current MHz
            // is the third one.
            if (CallNtPowerInformation(11, IntPtr.Zero, 0, buf, buf.Length * 4) != 0) return null;
            var fuori = new float[n];
            for (int i = 0; i < n; i++) fuori[i] = buf[i * 6 + 2];
            return fuori;
        }
        catch { return null; }
    }

    /// <summary>La zona termica dell'ACPI, quando i sensori non ci sono: in decimi di kelvin.</summary>
    private static double? ZonaTermica()
    {
        try
        {
            using var q = new ManagementObjectSearcher(@"root\wmi", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
            using var r = q.Get();
            double? max = null;
            foreach (ManagementBaseObject o in r)
            {
                using var _ = o;
                // Tenths of a kelvin to °C, e.g. 3031 → 303.1 K → 29.95 °C. Only values between 0
                // and 120 are kept.
                double c = Convert.ToDouble(o["CurrentTemperature"] ?? 0) / 10.0 - 273.15;
                if (c is > 0 and < 120 && (max == null || c > max)) max = c;
            }
            return max;
        }
        catch { return null; }
    }

    // --- dischi ---------------------------------------------------------------------------------

    private List<DiskInfo> LeggiDischi()
    {
        var fuori = new List<DiskInfo>();
        // SMART, Windows health and the history are refreshed at most every five minutes. UtcNow
        // keeps clock shifts from upsetting the interval.
        if (_smart == null || DateTime.UtcNow - _smartQuando > DurataDischi)
        {
            _smart = new SmartReadService().Read();
            _saluteWindows = SaluteDiWindows();
            _smartQuando = DateTime.UtcNow;
            List<SmartPoint> storico;
            // An unreadable history counts as empty, so health is still updated.
            try { storico = new SmartHistoryService().Load(); } catch { storico = new List<SmartPoint>(); }
            SaluteDischi.Aggiorna(_smart, storico);
        }
        var perLettera = CopiaDiSalvataggio.DiscoPerLettera();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // Only ready fixed drives are listed. Removable, network and optical drives are
                // left out.
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                // The name loses its trailing separator, e.g. "C:\" → "C:".
                var d = new DiskInfo
                {
                    Name = drive.Name.TrimEnd('\\', '/'),
                    TotalGb = drive.TotalSize / 1024.0 / 1024 / 1024,
                    UsedGb = (drive.TotalSize - drive.TotalFreeSpace) / 1024.0 / 1024 / 1024,
                };
                // Physical details apply only when the letter maps to a physical disk number.
                if (perLettera.TryGetValue(CopiaDiSalvataggio.LetteraDi(d.Name), out var numero))
                {
                    d.NumeroDiscoFisico = (int)numero;
                    var fisico = _smart.FirstOrDefault(x => x.Indice == (int)numero);
                    if (fisico != null)
                    {
                        if (fisico.Model.Length > 0) d.Model = fisico.Model;
                        if (fisico.Tipo.Length > 0) d.Type = fisico.Tipo;
                        // NVMe temperature comes from its own log. Other disks use SMART.
                        int? gradi = fisico.Nvme != null ? SmartReadService.GradiPlausibili(fisico.Nvme.TemperaturaC) : fisico.TemperaturaSmart();
                        if (gradi.HasValue) d.TemperatureCelsius = gradi.Value;
                        d.PowerOnHours = SmartReadService.OrePlausibili(fisico.Raw(9));
                    }
                    // Windows health is applied separately from SMART, so it can be set even
                    // without a SMART match.
                    if (_saluteWindows != null && _saluteWindows.TryGetValue((int)numero, out var salute)) d.Health = salute;
                }
                // Applied to every drive, including those with no physical disk found.
                SaluteDischi.Applica(d);
                fuori.Add(d);
            }
            catch { /* unità che sparisce mentre la si legge */ }
        }
        return fuori;
    }

    /// <summary>Il giudizio di Windows su ogni disco fisico (HealthStatus di MSFT_PhysicalDisk).</summary>
    private static Dictionary<int, DiskHealth> SaluteDiWindows()
    {
        var fuori = new Dictionary<int, DiskHealth>();
        try
        {
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            scope.Connect();
            using var q = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DeviceId, HealthStatus FROM MSFT_PhysicalDisk"));
            using var r = q.Get();
            foreach (ManagementBaseObject o in r)
            {
                using var _ = o;
                if (!int.TryParse(Convert.ToString(o["DeviceId"]), out int n)) continue;
                // A missing HealthStatus becomes Unknown, as does any value other than 0, 1 or 2.
                // DeviceIds that are not numbers are skipped.
                fuori[n] = Convert.ToInt32(o["HealthStatus"] ?? 5) switch
                {
                    0 => DiskHealth.Good,
                    1 => DiskHealth.Warning,
                    2 => DiskHealth.Critical,
                    _ => DiskHealth.Unknown,
                };
            }
        }
        catch { }
        return fuori;
    }

    public void Dispose()
    {
        // Taken under the lock so the sensors are not closed during a read. _apertura stays set,
        // so they are not reopened afterwards.
        lock (_serratura)
        {
            try { _computer?.Close(); } catch { }
            _computer = null;
        }
    }

    /// <summary>
    /// Sequential layout keeps the field order of the native structure the API fills in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx stato);

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int classe, IntPtr dati, int lunghezza, out int resi);

    [DllImport("powrprof.dll")]
    private static extern uint CallNtPowerInformation(int livello, IntPtr dentro, int quantiDentro, [Out] uint[] fuori, int quantiFuori);
}
