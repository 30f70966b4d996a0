using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BraleTra.Services;

/// <summary>
/// Il giudizio di un contatore del disco, che è uno solo in tutta l'app.
///
/// Il contatore grezzo non basta da solo: conta anche se è salito rispetto
/// a un punto di riferimento di circa trenta giorni prima.
/// </summary>
public static class GiudizioContatori
{
    // Quanti giorni indietro si cerca il punto di riferimento per misurare
    // la salita di un contatore.
    public const int GiorniInAumento = 30;

    /// <summary>Oltre questa soglia i settori riallocati sono critici anche se fermi.</summary>
    public const long RiallocatiTroppi = 20;

    /// <summary>Percentuale di vita residua a cui o sotto cui serve guardare.</summary>
    public const int VitaDaControllare = 20;

    /// <summary>Percentuale di vita residua a cui o sotto cui serve sistemare.</summary>
    public const int VitaDaSistemare = 10;

    /// <summary>
    /// Il contatore a cui si riferisce un id, sul punto del disco. Null per
    /// gli id che non hanno un contatore qui.
    /// </summary>
    public static long? Valore(SmartPoint p, int id) => id switch
    {
        5 => p.Reallocated,
        197 => p.Pending,
        187 => p.Uncorrectable,
        198 => p.Offline,
        199 => p.Crc,
        _ => null,
    };

    /// <summary>
    /// Parses only the exact "yyyy-MM-dd" form with the invariant culture; a null point, a missing
    /// date or any other format yields null, so that point is dropped from every trend.
    /// </summary>
    private static DateTime? Data(SmartPoint p)
        => DateTime.TryParseExact(p?.Date ?? "", "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : null;

    /// <summary>
    /// Il punto di riferimento per misurare la salita: fra i punti prima
    /// dell'ultimo, il più recente di almeno trenta giorni fa, e se non ce
    /// n'è uno il primo più recente di trenta giorni. Senza un riferimento
    /// non c'è salita da dire.
    /// </summary>
    public static (long Valore, DateTime Data)? Riferimento(
        IEnumerable<SmartPoint> punti, System.Func<SmartPoint, long?> campo)
    {
        // Only points with both a value for this counter and a readable date take part, sorted
        // oldest first; the last one is always today's reading.
        var ordinati = (punti ?? Enumerable.Empty<SmartPoint>())
            .Where(p => campo(p).HasValue && Data(p) is not null)
            .OrderBy(p => Data(p)!.Value)
            .ToList();
        // A single dated point has nothing to compare against, so there is no reference.
        if (ordinati.Count < 2)
            return null;
        var inizio = DateTime.Today.AddDays(-GiorniInAumento);
        // The last point is excluded so the reference is never the reading it is compared with.
        // Example: readings on days -45, -32, -10 and 0 give -32; readings on -10, -5 and 0 give
        // -10, the oldest of the recent ones.
        var basso = ordinati.Take(ordinati.Count - 1)
            .LastOrDefault(p => Data(p)!.Value <= inizio)
            // se nessun punto ha trenta giorni il riferimento è il primo
            // punto più recente
            ?? ordinati.Take(ordinati.Count - 1).FirstOrDefault(p => Data(p)!.Value > inizio);
        // Returns null only if the filtered list had fewer than two points; otherwise one of the
        // two searches always finds a point.
        return basso is null ? null : (campo(basso)!.Value, Data(basso)!.Value);
    }

    /// <summary>
    /// Se il contatore nell'ultimo punto del disco è più alto che nel punto
    /// di riferimento.
    /// </summary>
    public static bool InAumento(IEnumerable<SmartPoint> punti, System.Func<SmartPoint, long?> campo)
    {
        // Repeats the same filter and ordering so the last element here matches the last point
        // Riferimento excluded.
        var ordinati = (punti ?? Enumerable.Empty<SmartPoint>())
            .Where(p => campo(p).HasValue && Data(p) is not null)
            .OrderBy(p => Data(p)!.Value)
            .ToList();
        if (ordinati.Count < 2)
            return false;
        var basso = Riferimento(ordinati, campo);
        // Only a strict rise counts; a counter that stays the same or drops is not rising.
        return basso is not null
            && campo(ordinati[ordinati.Count - 1])!.Value > basso.Value.Valore;
    }

    /// <summary>
    /// Il giudizio di un contatore sul valore del giorno e sulla sua salita.
    /// I settori in attesa sono sempre critici; i riallocati dipendono dal
    /// loro numero e da se salgono; gli errori CRC pesano solo se salgono.
    /// </summary>
    public static string Stato(int id, long valore, bool inAumento)
    {
        // Zero or negative counters are always ok, whatever the id or the trend.
        if (valore <= 0)
            return "ok";
        switch (id)
        {
            case 197:
                return "critical";
            case 5:
                // Example: 12 reallocated sectors that are not rising give "warning"; 21, or 12
                // that are rising, give "critical".
                return !inAumento && valore <= RiallocatiTroppi ? "warning" : "critical";
            case 187:
            case 198:
                return inAumento ? "critical" : "warning";
            case 199:
                // CRC errors that are not rising are ok even when the count is high.
                return inAumento ? "warning" : "ok";
            default:
                return "ok";
        }
    }

    /// <summary>Lo stato "vita residua" secondo le soglie.</summary>
    public static string StatoVita(int vitaResidua)
        => vitaResidua <= VitaDaSistemare ? "critical"
            : vitaResidua <= VitaDaControllare ? "warning" : "ok";
}
