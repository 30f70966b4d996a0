using System.IO;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Lo storico dei contatori dei dischi, in <c>smart-history.json</c> nella cartella dati: una
/// fotografia per disco a ogni verifica, una sola per giorno (l'ultima del giorno vince), per al
/// più <see cref="MaxDays"/> giorni. Da qui Previsione e Diario dicono se qualcosa peggiora e da quando.
/// </summary>
public sealed class SmartHistoryService
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>Il tetto dello storico in giorni.</summary>
    public const int MaxDays = 180;

    private static readonly FileInCoda<SmartPoint> _file = new(
        () => FilePath,
        testo => JsonSerializer.Deserialize<List<SmartPoint>>(testo),
        punti => JsonSerializer.Serialize(punti, WriteOptions),
        cosa: "storico SMART", conRiserva: true);

    private static string FilePath => Path.Combine(PortablePaths.DataDir, "smart-history.json");

    /// <summary>Registra la fotografia di oggi dei dischi letti; un errore non ferma chi la chiede.</summary>
    public void Record(List<SmartDisk>? dischi)
    {
        try
        {
            var oggi = PuntiDiOggi(dischi, DateTime.Now.ToString("yyyy-MM-dd"));
            if (oggi.Count == 0) return;
            _file.Cambia(punti => Merge(punti, oggi, MaxDays));
        }
        catch { /* lo storico è secondario: non deve rompere la verifica */ }
    }

    /// <summary>Lo storico così com'è, in ordine di data.</summary>
    public List<SmartPoint> Load()
        => (_file.Leggi().Valore ?? new List<SmartPoint>())
            .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Date))
            .OrderBy(p => p.Date, StringComparer.Ordinal).ToList();

    /// <summary>I punti di oggi, uno per disco con un nome, dai dischi appena letti.</summary>
    public static List<SmartPoint> PuntiDiOggi(IEnumerable<SmartDisk?>? dischi, string oggi)
    {
        var punti = new List<SmartPoint>();
        foreach (var d in dischi ?? Enumerable.Empty<SmartDisk?>())
        {
            if (d == null || string.IsNullOrWhiteSpace(d.InstanceName)) continue;
            d.Attributes.TryGetValue(232, out var riserva);
            punti.Add(new SmartPoint
            {
                Date = oggi,
                Disk = d.InstanceName,
                Model = d.Model ?? "",
                Drives = d.Drives ?? "",
                PredictFailure = d.PredictFailure,
                Reallocated = d.Raw(5),
                Pending = d.Raw(197),
                Uncorrectable = d.Raw(187),
                Offline = d.Raw(198),
                Crc = d.Raw(199),
                PowerOnHours = d.Raw(9) is long ore ? (int?)Math.Min(ore, int.MaxValue) : null,
                PowerCycles = d.Raw(12),
                TemperatureC = d.Nvme != null ? SmartReadService.GradiPlausibili(d.Nvme.TemperaturaC) : d.TemperaturaSmart(),
                Wear = d.VitaResidua().Percentuale,
                Riserva = d.Nvme != null ? d.Nvme.Riserva : riserva?.Current,
                ErroriLettura = ContoDelGiorno(d.ErroriLetturaPerGiorno, oggi),
                Ritentativi = ContoDelGiorno(d.RitentativiPerGiorno, oggi),
            });
        }
        return punti;
    }

    private static int? ContoDelGiorno(IReadOnlyDictionary<string, int>? perGiorno, string giorno)
        => perGiorno == null ? null : perGiorno.TryGetValue(giorno, out var n) ? n : 0;

    /// <summary>
    /// Unisce i punti nuovi allo storico: per ogni disco e giorno resta l'ultimo punto, si ordina per
    /// data e si tengono gli ultimi <paramref name="maxDays"/> giorni (zero o meno: tutti).
    /// </summary>
    public static List<SmartPoint> Merge(IEnumerable<SmartPoint?>? storico, IEnumerable<SmartPoint?>? nuovi, int maxDays)
    {
        var perChiave = new Dictionary<(string, string), SmartPoint>();
        foreach (var p in (storico ?? Enumerable.Empty<SmartPoint?>()).Concat(nuovi ?? Enumerable.Empty<SmartPoint?>()))
        {
            if (p == null || string.IsNullOrWhiteSpace(p.Date)) continue;
            perChiave[(p.Date, (p.Disk ?? "").ToUpperInvariant())] = p;
        }
        var ordinati = perChiave.Values.OrderBy(p => p.Date, StringComparer.Ordinal).ToList();
        if (maxDays <= 0) return ordinati;
        var giorni = ordinati.Select(p => p.Date).Distinct(StringComparer.Ordinal).ToList();
        if (giorni.Count <= maxDays) return ordinati;
        var primo = giorni[giorni.Count - maxDays];
        return ordinati.Where(p => string.CompareOrdinal(p.Date, primo) >= 0).ToList();
    }
}
