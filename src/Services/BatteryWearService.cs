using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace BraleTra.Services;

/// <summary>
/// Quanto è consumata la batteria. Il produttore le attribuisce una capacità di progetto che non cambia
/// mai: il rapporto tra quella e la capacità con cui si ricarica oggi è la sua salute.
/// </summary>
public sealed class BatteriaUsura
{
    public bool BatteriaPresente { get; set; }
    public string Nome { get; set; } = "";
    /// <summary>Capacità come l'ha progettata il produttore, in mWh. -1 se il sistema non la dichiara.</summary>
    public long DesignMwh { get; set; } = -1;
    /// <summary>Quanta ne contiene adesso a carica piena, in mWh.</summary>
    public long PienaMwh { get; set; } = -1;
    public int Cicli { get; set; } = -1;
    public double SalutePercento { get; set; } = -1;
    public bool Disponibile { get; set; }
    /// <summary>Le capacità sono espresse in unità relative e non in mWh: il rapporto della salute
    /// non cambia, manca solo il numero in wattora.</summary>
    public bool UnitaRelative { get; set; }
    /// <summary>Nel computer c'è già una batteria, ma è un gruppo di continuità (batteria a breve
    /// termine) e non è della persona.</summary>
    public bool SoloBreveTermine { get; set; }
    public string MotivoAssenza { get; set; } = "";
}

public sealed class BatteryWearService
{
    // Flag di Capabilities in BatteryStaticData.
    private const uint CapacitaRelativa = 0x4000_0000;       // capacità in unità relative, non in mWh.
    /// <summary>
    /// Public so the same UPS flag check can be applied from other places.
    /// </summary>
    public  const uint BreveTermine     = 0x2000_0000;       // sorgente a breve termine (gruppo di continuità).
    public const int GiorniUtili = 30;
    /// <summary>
    /// Decline threshold in health points over the first to last reading: 85.0 down to 83.0 counts,
    /// 85.0 down to 83.5 does not.
    /// </summary>
    public const double CaloMinimoPunti = 2d;

    /// <summary>Vero se la capacità dichiarata non è quella di una sorgente a breve termine
    /// (gruppo di continuità).</summary>
    public static bool BatteriaDelComputer(uint capacita)
        => (capacita & BreveTermine) == 0;

    /// <summary>Esiste almeno una classe Battery con fonte normale: cioe' una batteria vera.
    /// Senza capacita' dichiarate (Capabilities assente) vale il criterio storico: c'e' se
    /// Win32_Battery ne mostra una.</summary>
    public static bool CeUnaBatteriaDelComputer(bool inWin32Battery, System.Collections.Generic.IEnumerable<uint> capacita)
    {
        // A null list counts as empty, which falls back to the Win32_Battery answer.
        var letti = (capacita ?? System.Linq.Enumerable.Empty<uint>()).ToList();
        // With capabilities read, one normal-source instance is enough, even beside a UPS; with
        // none read, Win32_Battery decides.
        return letti.Count > 0 ? letti.Any(BatteriaDelComputer) : inWin32Battery;
    }

    /// <summary>Vero se Win32_Battery mostra una batteria e questa non è soltanto un gruppo di
    /// continuità.</summary>
    public static bool BatteriaDelComputerPresente()
    {
        bool inWin32 = false;
        try
        {
            using var s = new ManagementObjectSearcher("SELECT BatteryStatus FROM Win32_Battery");
            using var r = s.Get(); inWin32 = r.Count > 0;
        }
        catch { }
        // With no Win32_Battery record the capabilities are not read at all, so the answer is
        // false.
        if (!inWin32) return false;
        var letti = new System.Collections.Generic.List<uint>();
        Query("SELECT Capabilities FROM BatteryStaticData",
              o => letti.Add((uint)Math.Max(0L, ToLong(o["Capabilities"]))));
        return CeUnaBatteriaDelComputer(inWin32, letti);
    }

    /// <summary>L'andamento ricavato dalla storia: i punti raccolti una volta al giorno dal diario,
    /// in ordine di data, esistono già e non serve registrarne una copia nostra.</summary>
    public static Andamento Analizza(List<DiarioPoint> diario)
    {
        var a = new Andamento();
        var osservati = (diario ?? new List<DiarioPoint>())
            .Where(p => p != null && p.BatteryHealthPercent >= 0 && !string.IsNullOrWhiteSpace(p.Date))
            .OrderBy(p => p.Date, StringComparer.Ordinal)
            .ToList();
        if (osservati.Count == 0) return a;

        a.Disponibile = true;
        a.SaluteOggi = osservati[^1].BatteryHealthPercent;
        a.SaluteInizio = osservati[0].BatteryHealthPercent;

        // A single point gives today and start health but no decline and no day count.
        if (osservati.Count < 2) { a.StoricoCorto = true; return a; }

        // If either date does not parse, GiorniOsservati stays 0 and the history counts as short.
        if (DateTime.TryParse(osservati[0].Date, out var primo) && DateTime.TryParse(osservati[^1].Date, out var ultimo))
            a.GiorniOsservati = Math.Max(0, (int)(ultimo.Date - primo.Date).TotalDays);

        // Decline goes from first to last point, so a rise gives a negative value: 84.2 then 85.0
        // gives -0.8.
        a.CaloPunti = Math.Round(a.SaluteInizio - a.SaluteOggi, 1);

        // Under 30 days the decline is still computed but never flagged as InCalo.
        if (a.GiorniOsservati < GiorniUtili) { a.StoricoCorto = true; return a; }
        // Due punti sono rumore: la salute riportata da Windows balla di mezzo punto da una lettura
        // all'altra senza che la batteria sia cambiata di niente, e avvisare di un consumo per quello
        // significa abituare a ignorare gli avvisi veri.
        a.InCalo = a.CaloPunti >= CaloMinimoPunti;
        return a;
    }

    public sealed class Andamento
    {
        public bool Disponibile { get; set; }
        public int GiorniOsservati { get; set; }
        public double SaluteOggi { get; set; } = -1;
        public double SaluteInizio { get; set; } = -1;
        public double CaloPunti { get; set; } = -1;
        public bool InCalo { get; set; }
        public bool StoricoCorto { get; set; }
    }

    public BatteriaUsura Leggi()
    {
        var u = new BatteriaUsura();

        // Win32_Battery dice se c'è e come si chiama.
        try
        {
            using var s = new ManagementObjectSearcher("SELECT Name FROM Win32_Battery");
            foreach (ManagementObject o in s.Get())
            {
                u.BatteriaPresente = true;
                u.Nome = (Convert.ToString(o["Name"]) ?? "").Trim();
                // Only the first battery's name is kept.
                o.Dispose(); break;
            }
        }
        catch { }

        // Progetto e cicli, solo dalle istanze che non sono un gruppo di continuità: la carica
        // piena si abbina poi per istanza, e senza una coppia valida si dice "non leggibile".
        var progetto = new Dictionary<string, (long Design, int Cycles, bool Relative, string Name)>(StringComparer.OrdinalIgnoreCase);
        var capacitaLette = new System.Collections.Generic.List<uint>();
        Query("SELECT InstanceName, DesignedCapacity, CycleCount, Capabilities, DeviceName FROM BatteryStaticData", o =>
        {
            string key = Convert.ToString(o["InstanceName"]) ?? "";
            // Instances with no name cannot be paired with full-charge data and are skipped.
            if (key.Length == 0) return;
            long design = ToLong(o["DesignedCapacity"]);
            int cycles = ToInt(o["CycleCount"]);
            uint cap = (uint)Math.Max(0L, ToLong(o["Capabilities"]));
            string devName = (Convert.ToString(o["DeviceName"]) ?? "").Trim();
            // Every capability is recorded before the UPS filter, so the check below can tell a
            // UPS-only machine from one with no data.
            capacitaLette.Add(cap);
            if (!BatteriaDelComputer(cap)) return;       // gruppo di continuità annunciato come categoria Battery
            progetto[key] = (design, cycles, (cap & CapacitaRelativa) != 0, devName);
        });
        // Niente classe a fonte normale da nessuna parte = la batteria del portatile non è nel
        // computer: e' un gruppo di continuità raccontato come "Battery".
        if (!CeUnaBatteriaDelComputer(u.BatteriaPresente, capacitaLette))
        {
            // SoloBreveTermine needs capabilities actually read; with none read this is just "no
            // battery".
            u.SoloBreveTermine = capacitaLette.Count > 0;
            u.BatteriaPresente = false;
            u.MotivoAssenza = u.SoloBreveTermine
                ? "solo batterie a breve termine (gruppo di continuita')"
                : "nessuna batteria";
            return u;
        }

        var piena = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        Query("SELECT InstanceName, FullChargedCapacity FROM BatteryFullChargedCapacity", o =>
        {
            string key = Convert.ToString(o["InstanceName"]) ?? "";
            if (key.Length == 0) return;
            piena[key] = ToLong(o["FullChargedCapacity"]);
        });

        // A battery was seen but the pairing classes are missing: health stays unavailable with a
        // reason.
        if (progetto.Count == 0 && piena.Count == 0)
        {
            u.MotivoAssenza = u.BatteriaPresente ? "classi BatteryStaticData/BatteryFullChargedCapacity non esposte" : "nessuna batteria";
            return u;
        }

        // Si prova ogni istanza che ha insieme le due capacità e si tiene la prima valida.
        foreach (var kv in progetto)
        {
            // Design and full-charge values are matched by instance name, case-insensitively.
            if (!piena.TryGetValue(kv.Key, out long full)) continue;
            long design = kv.Value.Design;
            // Zero or -1 (unreadable) capacity would make the ratio meaningless or a division by
            // zero.
            if (design <= 0 || full <= 0) continue;
            u.BatteriaPresente = true;
            u.Disponibile = true;
            u.DesignMwh = design;
            u.PienaMwh = full;
            u.Cicli = kv.Value.Cycles > 0 ? kv.Value.Cycles : -1;
            u.UnitaRelative = kv.Value.Relative;
            // Health is full over design, one decimal: 42000 full on 50000 design gives 84.0; a
            // battery above design gives over 100.
            u.SalutePercento = Math.Round(full * 100.0 / design, 1);
            // The Win32_Battery name wins; the device name only fills an empty one.
            if (string.IsNullOrWhiteSpace(u.Nome)) u.Nome = kv.Value.Name;
            return u;
        }
        u.MotivoAssenza = "capacita' esposte ma non valide (progetto o carica piena a zero)";
        return u;
    }

    private static long ToLong(object v)
    {
        try { return v == null ? -1 : Convert.ToInt64(v); } catch { return -1; }
    }

    private static int ToInt(object v)
    {
        try { return v == null ? -1 : Convert.ToInt32(v); } catch { return -1; }
    }

    private static void Query(string wql, Action<ManagementObject> onRow)
    {
        try
        {
            using var s = new ManagementObjectSearcher(@"\\.\root\WMI", wql);
            foreach (ManagementObject o in s.Get())
            {
                // A failing row is skipped without stopping the others, and every object is
                // disposed.
                try { onRow(o); }
                catch { }
                finally { o.Dispose(); }
            }
        }
        catch { }
    }
}
