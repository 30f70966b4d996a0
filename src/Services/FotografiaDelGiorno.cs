namespace BraleTra.Services;

/// <summary>
/// Una cosa da fare una volta al giorno (la fotografia del giorno): si fa solo se il segno scritto
/// l'ultima volta non è già il giorno di oggi, e il segno si scrive dopo averla fatta.
/// </summary>
public static class FotografiaDelGiorno
{
    /// <summary>Vero se oggi la fotografia si è fatta adesso; falso se era già fatta.</summary>
    public static bool SeServe(Func<string> leggi, Action scatta, Action<string> scrivi, DateTime oggi)
    {
        var giorno = oggi.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        string segno;
        try { segno = (leggi() ?? "").Trim(); } catch { segno = ""; }
        if (segno == giorno) return false;
        scatta();
        try { scrivi(giorno); } catch (Exception ex) { Log.Warn("diario", "segno del giorno non scritto: " + ex.Message); }
        return true;
    }
}
