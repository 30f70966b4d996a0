/*
 * Picks a column count for a layout from the width it is given. Convert parses the
 * «minimum|choices» parameter, scales the minimum by the text factor, and lets Colonne try each
 * choice in order. It returns the count, or, for list targets, the sequence 1..count built by
 * Elenco.
 */
using System.Collections;
using System.Globalization;
using System.Windows.Data;

namespace BraleTra.Helpers;

/// <summary>Quante colonne stanno nella larghezza della pagina. Il parametro
/// è «larghezza minima|scelte», per esempio «320|3,2,1»: vince la prima
/// scelta in cui ogni colonna resta almeno larga quanto la minima.</summary>
public class ColonneDallaLarghezzaConverter : IValueConverter
{
    public const double Margine = 12;
    public const double Imbottitura = 64;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var parti = (parameter as string ?? "").Split('|');
        int colonne = 1;
        // A missing or malformed parameter leaves the count at 1. A choice that does not parse as
        // an integer counts as 1, and a value that is not a double is treated as width 0.
        if (parti.Length == 2 && double.TryParse(parti[0], NumberStyles.Float,
                CultureInfo.InvariantCulture, out var minima))
            colonne = Colonne(value is double larghezza ? larghezza : 0,
                minima * FattoreDelTesto(),
                Array.ConvertAll(parti[1].Split(','), s => int.TryParse(s, out var n) ? n : 1));
        // A un elenco si dà 1..n, a un numero il numero.
        if (typeof(IEnumerable).IsAssignableFrom(targetType) && targetType != typeof(string))
            return Elenco(colonne);
        return colonne;
    }

    private static double FattoreDelTesto()
    {
        // A factor below 1 is raised to 1, so the scaled minimum is never smaller than the one in
        // the parameter. Any failure while reading the factor falls back to 1.
        try { return Math.Max(1, Services.AccessibilitaService.FattoreDelTesto); }
        catch { return 1; }
    }

    public static int[] Elenco(int n)
    {
        // A negative count gives an empty array, and 3 gives {1, 2, 3}.
        var elenco = new int[Math.Max(0, n)];
        for (int i = 0; i < elenco.Length; i++) elenco[i] = i + 1;
        return elenco;
    }

    public static int Colonne(double larghezzaPagina, double minima, int[] scelte)
    {
        if (scelte == null || scelte.Length == 0) return 1;
        // An unknown or zero width, and a width where no choice fits, both fall back to the last
        // choice.
        if (double.IsNaN(larghezzaPagina) || larghezzaPagina <= 0)
            return scelte[scelte.Length - 1];
        // Example with minimum 320 and choices 3,2,1: width 900 leaves 836 usable. Three columns
        // get (836 - 24) / 3 ≈ 270.7, which is too narrow. Two columns get (836 - 12) / 2 = 412,
        // so 2 is returned.
        double utile = larghezzaPagina - Imbottitura;
        foreach (var n in scelte)
            if (n > 0 && (utile - Margine * (n - 1)) / n >= minima)
                return n;
        return scelte[scelte.Length - 1];
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
