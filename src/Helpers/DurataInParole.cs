using System;

namespace BraleTra.Helpers;

/// <summary>
/// Il tempo di un'attesa da dire in parole: una stima non la si dà precisa, e
/// una parola che lascia un margine è il modo onesto di dirla.
/// </summary>
public static class DurataInParole
{
    /// <summary>
    /// Una durata in minuti detta in minuti, ore o giorni. Sotto un minuto (o
    /// senza un numero valido) si dice "meno di un minuto".
    /// </summary>
    public static string Minuti(double minuti)
    {
        // NaN fails every comparison, so it has to be caught here or it would fall through to the
        // day branch.
        if (double.IsNaN(minuti) || minuti < 1)
            return Loc.T("meno di un minuto", "less than a minute");
        // 59.5 matches the rounding: anything that would round to 60 minutes is said in hours
        // instead.
        if (minuti < 59.5)
            return Loc.N((int)Math.Round(minuti),
                "1 minuto", "{0} minuti", "1 minute", "{0} minutes");
        // From 23.5 hours on, days are used, so "24 hours" is never said.
        if (minuti < 23.5 * 60)
            return Ore(minuti / 60);
        return Giorni(minuti / (24.0 * 60));
    }

    /// <summary>Idem, presa da un TimeSpan.</summary>
    public static string Da(TimeSpan durata) => Minuti(durata.TotalMinutes);

    static string Ore(double ore)
    {
        // Per difetto: il resto decide la parola che accompagna la cifra.
        int piene = (int)Math.Floor(ore);
        double resto = ore - piene;
        // Example: 2.8 hours reads "about 3 hours"; the 0.75 limit moves it up to the next whole
        // hour.
        if (resto >= 0.75) return Loc.N(piene + 1, "quasi un’ora", "quasi {0} ore", "about an hour", "about {0} hours");
        // Example: 2.5 hours gives "2 and a half hours"; 1.4 down to 1.4 exactly still counts as
        // half.
        if (resto >= 0.40) return Loc.N(piene, "un’ora e mezza", "{0} ore e mezza", "an hour and a half", "{0} and a half hours");
        if (resto >= 0.15) return Loc.N(piene, "più di un’ora", "più di {0} ore", "over an hour", "over {0} hours");
        return Loc.N(piene, "un’ora", "{0} ore", "an hour", "{0} hours");
    }

    static string Giorni(double giorni)
    {
        int piene = (int)Math.Floor(giorni);
        double resto = giorni - piene;
        if (resto >= 0.75) return Loc.N(piene + 1, "quasi un giorno", "quasi {0} giorni", "about a day", "about {0} days");
        // Example: 1.3 days reads "over a day"; days have no half step.
        if (resto >= 0.25) return Loc.N(piene, "più di un giorno", "più di {0} giorni", "over a day", "over {0} days");
        return Loc.N(piene, "un giorno", "{0} giorni", "a day", "{0} days");
    }
}
