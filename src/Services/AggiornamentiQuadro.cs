/*
 * Builds the report sentences about installed programs and pending Windows updates from a series
 * of daily points, comparing the latest measured point with earlier ones.
 */
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Le frasi degli aggiornamenti per la relazione: scrive quello che il foglio sa davvero (i programmi è Setup che lo
/// dice, Windows è Windows Update) e tace sul resto.
/// </summary>
public static class AggiornamentiQuadro
{
    /// <summary>
    /// Compares the latest measured point with the one before it in date order. For example, counts
    /// 40 then 42 give '42 programs installed, +2 vs yesterday'. diWindows is appended only when it
    /// lies between 1 and today's count.
    /// </summary>
    public static string Installati(IEnumerable<DiarioPoint>? punti, int diWindows = -1)
    {
        var con = ConMisura(punti, p => p.InstalledCount);
        if (con.Count == 0) return "";
        var oggi = con[^1].InstalledCount;
        var frase = Loc.N(oggi, "1 programma installato", "{0} programmi installati",
                          "1 program installed", "{0} programs installed");
        if (con.Count >= 2)
        {
            var diff = oggi - con[^2].InstalledCount;
            frase += diff switch
            {
                1 => Loc.T(", uno in più di ieri", ", one more than yesterday"),
                0 => Loc.T(", come ieri", ", same as yesterday"),
                -1 => Loc.T(", uno in meno di ieri", ", one less than yesterday"),
                _ => Loc.T(", {0} rispetto a ieri", ", {0} vs yesterday", (diff > 0 ? "+" : "") + diff)
            };
        }

        if (diWindows > 0 && diWindows <= oggi)
            frase += diWindows == 1
                ? Loc.T(". Di questi, 1 fa parte di Windows", ". Of these, 1 is part of Windows")
                : Loc.T(". Di questi, {0} fanno parte di Windows", ". Of these, {0} are part of Windows", diWindows);
        return frase;
    }

    public static string AttesaWindows(IEnumerable<DiarioPoint>? punti) => AttesaWindows(punti, -1);

    /// <summary>
    /// Returns an empty string when no point has a measurement. The waiting clause appears only
    /// when updates have been pending on at least two consecutive points.
    /// </summary>
    public static string AttesaWindows(IEnumerable<DiarioPoint>? punti, int adesso)
    {
        var (oggi, giorni) = Windows(punti, adesso);
        if (oggi < 0) return "";
        if (oggi == 0) return Loc.T("Windows: nessun aggiornamento da installare", "Windows: no update to install");
        var frase = TestiVitali.AggiornamentiWindows(oggi);
        if (giorni <= 1) return frase;
        return oggi == 1
            ? Loc.T("{0}, in attesa da {1} giorni: non si sta installando da solo", "{0}, waiting for {1} days: it is not installing on its own", frase, giorni)
            : Loc.T("{0}, in attesa da {1} giorni: non si stanno installando da soli", "{0}, waiting for {1} days: they are not installing on their own", frase, giorni);
    }

    /// <summary>
    /// giorni counts the trailing run of points with pending updates. For example, values 0, 3, 2
    /// give (2, 2), while 3, 0, 2 give (2, 1). With no measured point the result is (-1, 0).
    /// </summary>
    public static (int oggi, int giorni) Windows(IEnumerable<DiarioPoint>? punti, int adesso)
    {
        var con = ConMisura(punti, p => p.PendingUpdates);
        // Un punto d'ieri non dice com'è Windows adesso: il controllo del momento prende il posto del punto di oggi.
        if (adesso >= 0)
        {
            var oggiData = DateTime.Now.ToString("yyyy-MM-dd");
            con = con.Where(p => p.Date != oggiData).ToList();
            con.Add(new DiarioPoint { Date = oggiData, PendingUpdates = adesso });
        }
        if (con.Count == 0) return (-1, 0);
        var oggi = con[^1].PendingUpdates;
        var giorni = 0;
        for (var i = con.Count - 1; i >= 0 && con[i].PendingUpdates > 0; i--) giorni++;
        return (oggi, giorni);
    }

    /// <summary>
    /// Negative values mean no measurement and are dropped, as are null points and empty dates.
    /// Ordinal order on yyyy-MM-dd strings is chronological order.
    /// </summary>
    private static List<DiarioPoint> ConMisura(IEnumerable<DiarioPoint>? punti, Func<DiarioPoint, int> campo) =>
        (punti ?? Enumerable.Empty<DiarioPoint>()).Where(p => p != null && !string.IsNullOrEmpty(p.Date) && campo(p) >= 0)
            .OrderBy(p => p.Date, StringComparer.Ordinal).ToList();
}
