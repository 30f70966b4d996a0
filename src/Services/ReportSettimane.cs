using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BraleTra.Helpers;

// Il ritmo dei report della settimana, per i grafici delle pagine storiche.
//
// Ogni settimana e' una colonna con il numero dei report che cadono nei suoi sette giorni, da lunedi'
// a domenica. Il grafico racconta qualcosa solo se ci sono almeno tre report in almeno due settimane:
// altrimenti non c'e' un ritmo, c'e' un'occasione.
//
// Qui si calcolano SOLO LE ALTEZZE: nessun colore e' messo qui, il grafico li legge dal tema, come
// ogni altra cosa. Misurato in pixel: nessuna colonna e' piu' alta di AltezzaMassima.
namespace BraleTra.Services;

public sealed class SettimanaReport
{
    public int Conteggio { get; set; }

    public string Etichetta { get; set; } = "";

    public string Tooltip { get; set; } = "";

    public double Height { get; set; }

    public string ConteggioText => Conteggio.ToString(CultureInfo.CurrentCulture);
}

public static class ReportSettimane
{
    public const double AltezzaMassima = 56;

    public const int SettimaneMostrate = 6;

    /// <summary>
    /// A null series counts as not worth showing. It needs a total of at least 3 spread over at
    /// least 2 weeks.
    /// </summary>
    public static bool ValeLaPena(List<SettimanaReport> serie)
    {
        if (serie == null)
        {
            return false;
        }

        int totale = serie.Sum(s => s.Conteggio);
        int settimaneConDati = serie.Count(s => s.Conteggio > 0);
        return totale >= 3 && settimaneConDati >= 2;
    }

    /// <summary>
    /// Builds one column per week, oldest first, ending with the week that contains oggi. A count
    /// below 1 is raised to 1, so the list is never empty.
    /// </summary>
    public static List<SettimanaReport> Serie(IEnumerable<DateTime> date, DateTime oggi, int settimane = SettimaneMostrate)
    {
        if (settimane < 1)
        {
            settimane = 1;
        }

        DateTime inizioSettimanaCorrente = InizioSettimana(oggi.Date);
        var conteggi = (date ?? Enumerable.Empty<DateTime>()).Select(d => d.Date).ToList();

        var serie = new List<SettimanaReport>();
        for (int i = settimane - 1; i >= 0; i--)
        {
            DateTime inizio = inizioSettimanaCorrente.AddDays(-7 * i);
            DateTime fine = inizio.AddDays(6);
            // Dates are compared without their time, so a report late on Sunday still falls in
            // that week.
            int conteggio = conteggi.Count(d => d >= inizio && d <= fine);
            string intervallo = inizio.ToString(Loc.FormatoData("d MMM"), Loc.CulturaDelleDate) + " - " + fine.ToString(Loc.FormatoData("d MMM"), Loc.CulturaDelleDate);
            serie.Add(new SettimanaReport
            {
                Conteggio = conteggio,
                Etichetta = inizio.ToString(Loc.FormatoData("d MMM"), Loc.CulturaDelleDate),
                Tooltip = Loc.T("{0}: {1} report", "{0}: {1} reports", intervallo, conteggio)
            });
        }

        double massimo = serie.Count > 0 ? serie.Max(s => s.Conteggio) : 0;
        foreach (var settimana in serie)
        {
            // Heights scale to the busiest week. With counts 1 and 8, the top is 56 and the other
            // is 7, but a single report would be 56/8 = 7 anyway; any non-empty week gets at least
            // 4 so it stays visible. Empty weeks stay at 0.
            settimana.Height = massimo <= 0 || settimana.Conteggio == 0 ? 0 : Math.Max(4, settimana.Conteggio / massimo * AltezzaMassima);
        }

        return serie;
    }

    /// <summary>
    /// The note only appears when some column is empty, to explain the gaps.
    /// </summary>
    public static string Nota(List<SettimanaReport> serie)
    {
        if (serie == null || !serie.Any(s => s.Conteggio == 0))
        {
            return "";
        }

        return Loc.T("Le colonne vuote sono le settimane senza un report nuovo.", "Empty columns are the weeks with no new report.");
    }

    private static DateTime InizioSettimana(DateTime d)
    {
        // DayOfWeek counts Sunday as 0, so shifting by 6 mod 7 makes Monday 0 and Sunday 6: a
        // Sunday goes back six days.
        int daLunedi = ((int)d.DayOfWeek + 6) % 7;
        return d.AddDays(-daLunedi);
    }
}
