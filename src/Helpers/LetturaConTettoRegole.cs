using System;

namespace BraleTra.Helpers;

/// <summary>
/// Le regole di <see cref="LetturaConTetto{T}"/> che non dipendono dall'orologio: fino a quando
/// una lettura lenta si aspetta, e quando la si lascia per farne partire un'altra.
/// </summary>
internal static class LetturaConTettoRegole
{
    /// <summary>La scadenza dura più corta: sotto questa nessuna lettura si lascia.</summary>
    internal static readonly TimeSpan ScadenzaMinima = TimeSpan.FromSeconds(30);

    /// <summary>Quante volte il tetto dura la scadenza dura.</summary>
    internal const int VolteIlTetto = 6;

    /// <summary>La scadenza dura di un tetto: sei volte il tetto, mai meno di trenta secondi.</summary>
    public static TimeSpan ScadenzaDura(TimeSpan tetto)
    {
        var volte = TimeSpan.FromTicks(Math.Max(0, tetto.Ticks) * VolteIlTetto);
        return volte > ScadenzaMinima ? volte : ScadenzaMinima;
    }

    /// <summary>Una lettura in corso da più della scadenza dura si lascia.</summary>
    public static bool DaAbbandonare(TimeSpan inCorsoDa, TimeSpan scadenzaDura) => inCorsoDa > scadenzaDura;
}
