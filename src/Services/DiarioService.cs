using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Il diario del computer, in <c>diario.json</c> nella cartella dati: un punto per giorno con le
/// misure di quel giorno (punteggio, spazio, memoria, avvio, batteria, punti di ripristino, servizi…).
/// Chi registra porta solo quello che ha misurato: il resto del punto del giorno resta com'era.
/// Accanto, <c>servizi-noti.json</c> tiene l'elenco dei servizi del giro prima.
/// </summary>
public sealed class DiarioService
{
    /// <summary>Quanti giorni tiene il diario.</summary>
    public const int MaxDays = 365;

    /// <summary>Ogni quanto un campione della memoria entra nella media del giorno.</summary>
    public static readonly TimeSpan OgniQuantoLaMemoria = TimeSpan.FromMinutes(5);

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    // Uno scrittore per file, condiviso da tutti i DiarioService che guardano lo stesso file.
    private static readonly ConcurrentDictionary<string, FileInCoda<DiarioPoint>> _file = new(StringComparer.OrdinalIgnoreCase);

    private readonly Func<string> _cartella;

    public DiarioService() : this(() => PortablePaths.DataDir) { }

    /// <summary>Un diario in un'altra cartella dati.</summary>
    internal DiarioService(Func<string> cartella) => _cartella = cartella;

    private string FileDiario => Path.Combine(_cartella(), "diario.json");
    private string FileServizi => Path.Combine(_cartella(), "servizi-noti.json");

    private FileInCoda<DiarioPoint> File => _file.GetOrAdd(FileDiario, p => new FileInCoda<DiarioPoint>(
        () => p,
        testo => JsonSerializer.Deserialize<List<DiarioPoint>>(testo) ?? new List<DiarioPoint>(),
        punti => JsonSerializer.Serialize(punti, WriteOptions),
        cosa: "diario", conRiserva: true));

    private static string Oggi => DateTime.Now.ToString("yyyy-MM-dd");

    /// <summary>Il diario in ordine di data, un punto per giorno.</summary>
    public List<DiarioPoint> Load()
        => (File.Leggi().Valore ?? new List<DiarioPoint>())
            .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Date))
            .OrderBy(p => p.Date, StringComparer.Ordinal).ToList();

    /// <summary>Aggiunge al punto del suo giorno (oggi, se non ne ha uno) le misure che porta.</summary>
    public void Record(DiarioPoint punto)
    {
        if (punto == null) return;
        var giorno = string.IsNullOrWhiteSpace(punto.Date) ? Oggi : punto.Date;
        Cambia(giorno, p => Unisci(p, punto));
    }

    /// <summary>Il punteggio di salute di oggi (l'ultimo calcolato vale per il giorno).</summary>
    public void UpdateTodayHealth(int punteggio)
        => Cambia(Oggi, p => p.HealthScore = Math.Clamp(punteggio, 0, 100));

    /// <summary>
    /// Un campione della memoria in uso (percento): diventa la misura di adesso e, se è passato
    /// abbastanza dall'ultimo, entra nella media del giorno.
    /// </summary>
    public void RegistraMemoriaDelGiorno(double percento)
    {
        if (double.IsNaN(percento) || percento < 0 || percento > 100) return;
        var adesso = DateTime.Now;
        Cambia(Oggi, p => AggiungiCampione(p, percento, adesso));
    }

    /// <summary>La media della memoria in uso di oggi; -1 se oggi non c'è ancora un campione.</summary>
    public double MemoriaDiOggi()
        => Load().FirstOrDefault(p => p.Date == Oggi) is { RamPercentGiorno: >= 0 } p ? p.RamPercentGiorno : -1;

    /// <summary>I servizi visti al giro precedente; null al primo giro.</summary>
    public List<string>? LoadServiziNoti()
    {
        try
        {
            var path = FileServizi;
            return System.IO.File.Exists(path) ? JsonSerializer.Deserialize<List<string>>(System.IO.File.ReadAllText(path)) : null;
        }
        catch { return null; }
    }

    public void SaveServiziNoti(List<string> servizi)
        => AtomicFile.WriteAllText(FileServizi, JsonSerializer.Serialize(servizi ?? new List<string>()));

    /// <summary>La memoria libera e quella totale adesso, in GB; (-1, -1) se non si legge.</summary>
    public static (double liberi, double totale) ReadRamGb()
    {
        var ram = HardwareMonitorService.LeggiMemoria();
        return ram.TotalGb > 0 ? (ram.AvailableGb, ram.TotalGb) : (-1, -1);
    }

    private void Cambia(string giorno, Action<DiarioPoint> cambio)
    {
        try
        {
            File.Cambia(punti =>
            {
                var lista = (punti ?? new List<DiarioPoint>()).Where(p => p != null && !string.IsNullOrWhiteSpace(p.Date)).ToList();
                var p = lista.FirstOrDefault(x => x.Date == giorno);
                if (p == null) lista.Add(p = new DiarioPoint { Date = giorno });
                cambio(p);
                return Taglia(lista, MaxDays);
            });
        }
        catch (Exception e) { Log.Warn("diario", "non scritto: " + e.Message); }
    }

    /// <summary>In ordine di data, gli ultimi <paramref name="maxDays"/> giorni.</summary>
    internal static List<DiarioPoint> Taglia(List<DiarioPoint> punti, int maxDays)
    {
        var ordinati = punti.OrderBy(p => p.Date, StringComparer.Ordinal).ToList();
        return maxDays > 0 && ordinati.Count > maxDays ? ordinati.Skip(ordinati.Count - maxDays).ToList() : ordinati;
    }

    /// <summary>
    /// Porta in <paramref name="giorno"/> le misure di <paramref name="nuovo"/>: un numero a -1, un testo
    /// vuoto o un elenco vuoto vogliono dire "non misurato" e lasciano il valore di prima.
    /// </summary>
    internal static void Unisci(DiarioPoint giorno, DiarioPoint nuovo)
    {
        foreach (var prop in typeof(DiarioPoint).GetProperties())
        {
            if (!prop.CanWrite || prop.Name == nameof(DiarioPoint.Date)) continue;
            var v = prop.GetValue(nuovo);
            bool misurato = v switch
            {
                null => false,
                int i => i != -1,
                long l => l != -1,
                double d => d != -1,
                string s => s.Length > 0,
                ICollection c => c.Count > 0,
                _ => true,
            };
            if (misurato) prop.SetValue(giorno, v);
        }
    }

    internal static void AggiungiCampione(DiarioPoint p, double percento, DateTime adesso)
    {
        p.RamPercent = Math.Round(percento, 1);
        if (DateTime.TryParse(p.RamUltimoCampione, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var ultimo)
            && adesso - ultimo < OgniQuantoLaMemoria && p.RamCampioniGiorno > 0) return;
        p.RamSommaGiorno = Math.Max(0, p.RamSommaGiorno) + percento;
        p.RamCampioniGiorno = Math.Max(0, p.RamCampioniGiorno) + 1;
        p.RamPercentGiorno = Math.Round(p.RamSommaGiorno / p.RamCampioniGiorno, 1);
        p.RamUltimoCampione = adesso.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    }
}
