using System.IO;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Un giorno del feed: data (yyyy-MM-dd) e l'ultimo punteggio salute di quel giorno.</summary>
public sealed class HealthPoint
{
    public string Date { get; set; } = "";
    public int Score { get; set; }
}

/// <summary>
/// Feed giornaliero del punteggio salute, persistito in <c>health-history.json</c> nella cartella dati
/// (<see cref="PortablePaths.DataDir"/>). Un punto per giorno: l'ultimo calcolo vale per tutta la
/// giornata; la storia è limitata agli ultimi <see cref="MaxDays"/> giorni.
/// </summary>
public sealed class HealthHistoryService
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    // Scrittore unico del feed: ogni aggiornamento legge, rimergia e riscrive il file in un solo passaggio.
    private static readonly FileInCoda<HealthPoint> _file = new(
        () => FilePath,
        InterpretaStorico,
        punti => JsonSerializer.Serialize(punti, WriteOptions),
        cosa: "storico della salute", conRiserva: true);

    /// <summary>Il tetto del feed in giorni.</summary>
    public const int MaxDays = 180;

    private static string FilePath => Path.Combine(PortablePaths.DataDir, "health-history.json");

    /// <summary>
    /// Aggiunge (o aggiorna) il punto del giorno corrente. I punti dei giorni precedenti restano invariati.
    /// </summary>
    public void Record(int score)
    {
        // Any failure, including I/O or a corrupt file, is swallowed so that recording history
        // never aborts the health analysis.
        try
        {
            // The local clock sets the day key, so a change of time zone or clock can move the
            // point to another date.
            var oggi = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            _file.Cambia(punti => Merge(punti, oggi, score, MaxDays));
        }
        catch { /* la storia è secondaria: non deve rompere l'analisi salute */ }
    }

    /// <summary>Il feed così com'è, in ordine di data (lo legge l'esporta per il grafico).</summary>
    public List<HealthPoint> Load() => _file.Leggi().Valore ?? new List<HealthPoint>();

    /// <summary>
    /// Logica pura del feed (senza I/O): rimuove le date duplicate tenendo l'ultimo punto di ciascuna,
    /// applica/aggiorna il punto di <paramref name="today"/> col punteggio clampato a 0-100, ordina per
    /// data lessicografica sul formato yyyy-MM-dd e tiene al più <paramref name="maxDays"/> punti
    /// (gli ultimi).
    /// </summary>
    public static List<HealthPoint> Merge(IEnumerable<HealthPoint> existing, string today, int score, int maxDays)
    {
        // Out-of-range scores are clamped rather than rejected: -5 is stored as 0 and 130 as 100.
        if (score < 0) score = 0;
        if (score > 100) score = 100;

        // Date duplicate: vince l'ULTIMO (scansione in ordine d'inserimento), anche per date non contigue.
        var byDate = (existing ?? Enumerable.Empty<HealthPoint>())
            .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Date))
            .GroupBy(p => p.Date, StringComparer.Ordinal)
            .Select(g => new HealthPoint { Date = g.Key, Score = g.Last().Score })
            .ToDictionary(p => p.Date, StringComparer.Ordinal)!; // non-null: il Where del ramo sopra esclude date nulle/vuote
        // Today's point always overwrites any stored one, so several analyses on the same day
        // leave only the latest score.
        byDate[today] = new HealthPoint { Date = today, Score = score }; // inserisce o sostituisce il giorno

        // Ordinal order on yyyy-MM-dd strings matches calendar order, so the last entries are the
        // most recent days.
        var ordinati = byDate.Values.OrderBy(p => p.Date, StringComparer.Ordinal).ToList();
        // A maxDays of zero or less disables the cap. With 181 points and maxDays 180, Skip(1)
        // drops the oldest day.
        if (maxDays > 0 && ordinati.Count > maxDays)
            ordinati = ordinati.Skip(ordinati.Count - maxDays).ToList(); // mantiene gli ultimi giorni
        return ordinati;
    }

    /// <summary>
    /// Interpreta lo storico salvato: scarta i punti nulli o senza data e li ordina per data.
    /// Un contenuto letterale "null" restituisce <c>null</c>.
    /// </summary>
    private static List<HealthPoint>? InterpretaStorico(string testo)
    {
        // A file whose content is the JSON literal null gives null here, and Load then returns an
        // empty list; malformed JSON throws from Deserialize.
        var parsed = JsonSerializer.Deserialize<List<HealthPoint>>(testo);
        return parsed == null
            ? null
            : parsed.Where(p => p != null && !string.IsNullOrWhiteSpace(p.Date))
                    .OrderBy(p => p.Date, StringComparer.Ordinal)
                    .ToList();
    }

}
