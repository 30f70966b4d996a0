namespace BraleTra.Services;

/// <summary>La fotografia che si scatta una volta al giorno: il segno dice l'ultimo giorno già fatto.</summary>
public static class FotografiaDelGiorno
{
    /// <summary>
    /// Scatta se il giorno nel segno non è oggi, poi scrive oggi nel segno. Vero se ha scattato.
    /// Un segno che non si legge vale "mai fatta"; se lo scatto lancia, il segno non si scrive.
    /// </summary>
    public static bool SeServe(Func<string> leggi, Action scatta, Action<string> scrivi, DateTime oggi)
    {
        var giorno = oggi.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        string segno;
        try { segno = (leggi() ?? "").Trim(); } catch { segno = ""; }
        if (segno == giorno) return false;
        scatta();
        try { scrivi(giorno); } catch (Exception ex) { Log.Warn("profondita", "segno del giorno non scritto: " + ex.Message); }
        return true;
    }
}
