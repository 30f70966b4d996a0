/*
 * Builds a health-trend view from a history of dated scores plus today's score. ConOggi merges
 * today into a sorted copy of the history, NelPeriodo cuts it to a window of days, and Componi
 * turns the result into five tiles (today, versus yesterday, 7-day average, lowest day, trend) and
 * per-day colour counts for a chart. Dates are compared as invariant "yyyy-MM-dd" strings, so a
 * point whose Date has another shape never matches today or yesterday and is dropped by the day
 * window. Each tile carries value, unit, detail, level and a spoken word, which NomeLettore joins
 * for screen readers.
 */
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Una tessera dell'andamento: etichetta, valore, dettaglio e giudizio, con il testo per chi legge a voce.
/// </summary>
public sealed class TesseraAndamento
{
    public string Chiave { get; set; } = "";
    public string Etichetta { get; set; } = "";
    public string Icona { get; set; } = "";
    public string Valore { get; set; } = "";
    public string Unita { get; set; } = "";
    public string Dettaglio { get; set; } = "";
    /// <summary>
    /// Componi sets no level in a tile's no-measurement branch, so such tiles keep this default;
    /// only the trend tile sets "sconosciuto" explicitly.
    /// </summary>
    public string Livello { get; set; } = "sconosciuto";
    public string Parola { get; set; } = "";

    /// <summary>
    /// Empty detail or word is skipped along with its comma, and Trim drops the unit's leading
    /// space, e.g. "Rispetto a ieri" with "+2", " punti", "ieri 70", "In salita" reads "Rispetto a
    /// ieri: +2 punti, ieri 70, In salita".
    /// </summary>
    public string NomeLettore => Etichetta + ": " + (Valore + Unita).Trim()
        + (Dettaglio.Length > 0 ? ", " + Dettaglio : "")
        + (Parola.Length > 0 ? ", " + Parola : "");
}

/// <summary>L'andamento passato, pronto per guardare e per chi lo racconta.</summary>
public sealed class VistaAndamento
{
    public List<TesseraAndamento> Tessere = new();
    /// <summary>
    /// Verdi, Ambra and Rosse count the chart days by score level, and SenzaMisura counts the days
    /// in the window with no point, so the four add up to GiorniPeriodo when the dates are
    /// distinct.
    /// </summary>
    public int Verdi;
    public int Ambra;
    public int Rosse;
    public int SenzaMisura;
    public int GiorniPeriodo;
}

/// <summary>
/// Il confronto tra oggi e il passato, calcolato sui punti `HealthPoint`.
/// </summary>
public static class AndamentoSalute
{
    /// <summary>C'è l'andamento se c'è almeno questo numero di giorni misurati.</summary>
    public const int GiorniPerLAndamento = 5;

    /// <summary>
    /// Read on every access, so numbers follow the culture current at formatting time.
    /// </summary>
    static System.Globalization.CultureInfo C => System.Globalization.CultureInfo.CurrentCulture;

    /// <summary>I giorni distinti in cui c'è un punteggio.</summary>
    public static int GiorniMisurati(IEnumerable<HealthPoint> punti) =>
        (punti ?? Enumerable.Empty<HealthPoint>())
        .Where(p => p != null && !string.IsNullOrEmpty(p.Date))
        .Select(p => p.Date).Distinct().Count();

    /// <summary>Vero se ci sono abbastanza giorni misurati per l'andamento.</summary>
    public static bool CeLAndamento(IEnumerable<HealthPoint> punti) =>
        GiorniMisurati(punti) >= GiorniPerLAndamento;

    /// <summary>
    /// Una copia dello storico con il punteggio di oggi aggiunto o aggiornato, ordinata per data.
    /// Lo storico passato non viene toccato.
    /// </summary>
    public static List<HealthPoint> ConOggi(List<HealthPoint> storico, int oggi, DateTime adesso)
    {
        // Each point is copied into a new HealthPoint, so setting today's score below does not
        // change the caller's objects; null points and empty dates are dropped.
        var copia = (storico ?? new List<HealthPoint>())
            .Where(p => p != null && !string.IsNullOrEmpty(p.Date))
            .Select(p => new HealthPoint { Date = p.Date, Score = p.Score })
            .ToList();
        // A negative score means no score today, and the copy is returned as filtered, without
        // sorting.
        if (oggi < 0) return copia;
        var giorno = adesso.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var seOggi = copia.FirstOrDefault(p => p.Date == giorno);
        // If today's date is already present, only the first matching point gets the new score.
        if (seOggi != null) seOggi.Score = oggi;
        else copia.Add(new HealthPoint { Date = giorno, Score = oggi });
        // Ordinal order on fixed-width "yyyy-MM-dd" strings is also date order.
        return copia.OrderBy(p => p.Date, StringComparer.Ordinal).ToList();
    }

    static DateTime? Giorno(string d)
    {
        // Anything not exactly in "yyyy-MM-dd" form, null included, gives null, which the callers
        // treat as not a day.
        return DateTime.TryParseExact(d, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var data) ? data : null;
    }

    /// <summary>I punti degli ultimi `giorni` giorni, contando oggi.</summary>
    public static List<HealthPoint> NelPeriodo(List<HealthPoint> punti, DateTime adesso, int giorni) =>
        punti.Where(p => Giorno(p.Date) is DateTime data &&
                         (adesso.Date - data).Days >= 0 && (adesso.Date - data).Days < giorni).ToList();

    /// <summary>
    /// L'andamento pronto: una fila di tessere e i conteggi del grafico.
    /// </summary>
    public static VistaAndamento Componi(List<HealthPoint> storico, int oggi, DateTime adesso,
        int giorniGrafico = 7)
    {
        var vista = new VistaAndamento { GiorniPeriodo = giorniGrafico };
        // The chain includes today's score, while the raw storico is what goes to the trend at the
        // tendenza step.
        var catena = ConOggi(storico, oggi, adesso);
        var seOggi = catena.FirstOrDefault(p => p.Date == adesso.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        var seIeri = catena.FirstOrDefault(p => p.Date == adesso.AddDays(-1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        // NelPeriodo keeps day differences from 0 to giorni − 1, so 7 covers today and the six
        // days before, and future dates are left out.
        var settimana = NelPeriodo(catena, adesso, 7);

        // Oggi.
        var oggiT = new TesseraAndamento { Chiave = "oggi", Etichetta = Loc.T("Oggi", "Today"), Icona = "Gauge24" };
        // No point for today when the score was negative and the history has no entry for today.
        if (seOggi != null)
        {
            oggiT.Valore = seOggi.Score.ToString(C);
            oggiT.Unita = Loc.T(" su 100", " of 100");
            oggiT.Dettaglio = adesso.ToString(Loc.FormatoData("dddd d MMMM"), Loc.CulturaDelleDate);
            oggiT.Livello = GiudizioDelPunteggio.Livello(seOggi.Score);
            oggiT.Parola = GiudizioDelPunteggio.Parola(seOggi.Score);
        }
        else
        {
            oggiT.Valore = "-";
            oggiT.Dettaglio = Loc.T("non ancora misurato", "not measured yet");
            oggiT.Parola = ParoleDegliStati.NonLetto;
        }
        vista.Tessere.Add(oggiT);

        // Rispetto a ieri.
        var ierit = new TesseraAndamento { Chiave = "ieri", Etichetta = Loc.T("Rispetto a ieri", "Since yesterday"), Icona = "ArrowTrending24" };
        // The comparison needs both days, otherwise the tile stays unmeasured.
        if (seOggi != null && seIeri != null)
        {
            var differenza = seOggi.Score - seIeri.Score;
            // With today 68 and yesterday 71 the difference is −3, shown with a typographic minus
            // sign and the level "informazione"; a rise or no change gives "ok".
            ierit.Valore = differenza > 0 ? "+" + differenza.ToString(C)
                         : differenza < 0 ? "−" + (-differenza).ToString(C) : "0";
            // Singular only when the difference is exactly 1 point either way.
            ierit.Unita = Math.Abs(differenza) == 1 ? Loc.T(" punto", " point") : Loc.T(" punti", " points");
            ierit.Dettaglio = Loc.T("ieri {0}", "yesterday {0}", seIeri.Score);
            ierit.Livello = differenza < 0 ? "informazione" : "ok";
            ierit.Parola = differenza > 0 ? Loc.T("In salita", "Going up")
                       : differenza < 0 ? Loc.T("In discesa", "Going down") : Loc.T("Uguale", "Same");
        }
        else
        {
            ierit.Valore = "-";
            // When yesterday is missing, that is reported even if today is missing too.
            ierit.Dettaglio = seIeri == null ? Loc.T("ieri nessuna misura", "no measurement yesterday")
                              : Loc.T("oggi non ancora misurato", "not measured today yet");
            ierit.Parola = Loc.T("Senza misura", "No measurement");
        }
        vista.Tessere.Add(ierit);

        // Media degli ultimi 7 giorni.
        var media = new TesseraAndamento { Chiave = "media", Etichetta = Loc.T("Media 7 giorni", "7-day average"), Icona = "DataHistogram24" };
        if (settimana.Count > 0)
        {
            // Away-from-zero rounding turns an average of 70.5 into 71, where the default banker's
            // rounding would give 70.
            var media7 = (int)Math.Round(settimana.Average(p => p.Score), MidpointRounding.AwayFromZero);
            media.Valore = media7.ToString(C);
            media.Unita = Loc.T(" su 100", " of 100");
            // Singular wording for exactly one day.
            media.Dettaglio = settimana.Count == 1 ? Loc.T("1 giorno con il punteggio", "1 day with a score")
                                                  : Loc.T("{0} giorni con il punteggio", "{0} days with a score", settimana.Count);
            media.Livello = GiudizioDelPunteggio.Livello(media7);
            media.Parola = GiudizioDelPunteggio.Parola(media7);
        }
        else
        {
            media.Valore = "-";
            media.Dettaglio = Loc.T("nessun giorno con il punteggio", "no day with a score");
            media.Parola = Loc.T("Senza misura", "No measurement");
        }
        vista.Tessere.Add(media);

        // Il giorno più basso degli ultimi 7.
        var basso = new TesseraAndamento { Chiave = "basso", Etichetta = Loc.T("Giorno più basso", "Lowest day"), Icona = "ArrowTrendingDown24" };
        // Ties on the lowest score go to the earliest date, e.g. two days at 60 pick the first.
        var peggiore = settimana.OrderBy(p => p.Score).ThenBy(p => p.Date, StringComparer.Ordinal).FirstOrDefault();
        if (peggiore != null)
        {
            basso.Valore = peggiore.Score.ToString(C);
            basso.Unita = Loc.T(" su 100", " of 100");
            // Formatted with the same weekday, day and month pattern as the today tile.
            basso.Dettaglio = Giorno(peggiore.Date) is DateTime data
                ? data.ToString(Loc.FormatoData("dddd d MMMM"), Loc.CulturaDelleDate) : peggiore.Date;
            basso.Livello = GiudizioDelPunteggio.Livello(peggiore.Score);
            basso.Parola = GiudizioDelPunteggio.Parola(peggiore.Score);
        }
        else
        {
            basso.Valore = "-";
            basso.Parola = Loc.T("Senza misura", "No measurement");
        }
        vista.Tessere.Add(basso);

        // La tendenza degli ultimi 30 giorni.
        var tendenza = new TesseraAndamento { Chiave = "tendenza", Etichetta = Loc.T("Tendenza", "Trend"), Icona = "Line24" };
        // Uses the stored score for today if the chain has one, else the raw oggi, over a 30-day
        // span.
        var t = TendenzaSalute.Calcola(storico, seOggi?.Score ?? oggi, 30);
        switch (t.Verso)
        {
            case VersoTendenza.Sale: tendenza.Valore = Loc.T("In salita", "Going up"); tendenza.Livello = "ok"; break;
            case VersoTendenza.Scende: tendenza.Valore = Loc.T("In discesa", "Going down"); tendenza.Livello = "informazione"; break;
            case VersoTendenza.Ferma: tendenza.Valore = Loc.T("Stabile", "Steady"); tendenza.Livello = "ok"; break;
            default: tendenza.Valore = Loc.T("Servono più giorni", "More days needed"); tendenza.Livello = "sconosciuto"; break;
        }
        // When the trend is unknown, the detail names the minimum of GiorniPerLAndamento days.
        tendenza.Dettaglio = t.SiSa
            ? (t.Verso == VersoTendenza.Ferma ? TendenzaSalute.Periodo(t, 30) : TendenzaSalute.MovimentoEPeriodo(t))
            : Loc.T("almeno {0} giornate", "at least {0} days", GiorniPerLAndamento);
        // An empty word makes NomeLettore leave it out for an unknown trend.
        tendenza.Parola = t.SiSa ? (t.Verso == VersoTendenza.Scende ? ParoleDegliStati.DaControllare : ParoleDegliStati.NellaNorma) : "";
        vista.Tessere.Add(tendenza);

        // Il grafico, giorno per giorno.
        var risultato = NelPeriodo(catena, adesso, giorniGrafico);
        // Any level other than "ok" or "da-guardare" is counted as red.
        foreach (var punto in risultato)
            switch (GiudizioDelPunteggio.Livello(punto.Score))
            {
                case "ok": vista.Verdi++; break;
                case "da-guardare": vista.Ambra++; break;
                default: vista.Rosse++; break;
            }
        // Max keeps the count at zero or above when the window holds more points than days, as
        // duplicate dates can cause.
        vista.SenzaMisura = Math.Max(0, giorniGrafico - risultato.Count);

        return vista;
    }
}
