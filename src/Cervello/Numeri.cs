using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Cervello;

/// <summary>
/// Come scrivere un numero del computer in una frase: i GB e i MB con la virgola dove serve,
/// la percentuale, i gradi, i giorni e i secondi, in italiano o in inglese. Dai MB scende al KB e al B.
/// </summary>
internal static class Numeri
{
    static readonly System.Globalization.CultureInfo It = System.Globalization.CultureInfo.GetCultureInfo("it-IT");
    static readonly System.Globalization.CultureInfo En = System.Globalization.CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Read on every call, so switching language takes effect on the next number written without
    /// rebuilding anything.
    /// </summary>
    private static System.Globalization.CultureInfo Cultura => Loc.English ? En : It;

    public static string Gb(double gb) => TestiVitali.Gb(gb, Cultura);

    /// <summary>I byte, abbassandosi di 1024 in 1024: <c>16,4 GB</c>, <c>12 MB</c>, <c>341 KB</c>, <c>128 byte</c>.</summary>
    public static string Byte(double byteTotali)
    {
        // Steps down by 1024, not 1000: 1 610 612 736 bytes gives 1.5 GB, 5 242 880 gives "5 MB",
        // 2 048 gives "2 KB".
        if (byteTotali >= 1024d * 1024 * 1024) return Gb(byteTotali / 1024 / 1024 / 1024);
        double mb = byteTotali / 1024 / 1024;
        // MB and KB are rounded to whole units, so 1.6 MB prints as "2 MB"; only the GB branch can
        // show a decimal.
        if (mb >= 1) return System.Math.Round(mb, 0).ToString("0", Cultura) + " MB";
        double kb = byteTotali / 1024;
        if (kb >= 1) return System.Math.Round(kb, 0).ToString("0", Cultura) + " KB";
        return System.Math.Round(byteTotali, 0).ToString("0", Cultura) + " " + Loc.T("byte", "bytes");
    }

    public static string Percento(double p) => System.Math.Round(p, 0).ToString("0", Cultura) + "%";

    public static string Gradi(double c) => System.Math.Round(c, 0).ToString("0", Cultura) + " " + Loc.T("gradi", "degrees");

    public static string Giorni(double g)
    {
        int n = (int)System.Math.Round(g);
        return n + " " + (n == 1 ? Loc.T("giorno", "day") : Loc.T("giorni", "days"));
    }

    public static string Intero(double v) => System.Math.Round(v, 0).ToString("#,0", Cultura);

    public static string Secondi(double v)
    {
        // Below 10 seconds one decimal is kept, from 10 up none: 3.46 gives "3,5 secondi" in
        // Italian, 12.4 gives "12 secondi".
        double r = System.Math.Round(v, v < 10 ? 1 : 0);
        // The singular is chosen on the rounded value, so 0.96 rounds to 1 and reads "1 secondo".
        return r.ToString(v < 10 ? "0.#" : "0", Cultura) + " " + (r == 1 ? Loc.T("secondo", "second") : Loc.T("secondi", "seconds"));
    }

    /// <summary>Un conteggio di oggetti al plurale o al singolare, da scrivere dentro la frase ("4 programmi").</summary>
    public static string Conta(double quanti, string singolare, string plurale)
    {
        // Singular only when the rounded count is exactly 1; zero and negative counts take the
        // plural.
        int n = (int)System.Math.Round(quanti);
        return n + " " + (n == 1 ? singolare : plurale);
    }
}
