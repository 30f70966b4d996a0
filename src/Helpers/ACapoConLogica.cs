using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;

namespace BraleTra.Helpers;

/// <summary>
/// Converter XAML di ACapoConLogica.Prepara.
/// </summary>
public sealed class ACapoConLogicaConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => ACapoConLogica.Prepara(value as string);
    public object ConvertBack(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Divide il testo sulle virgole: le parti di al massimo tre parole si tengono insieme con
/// spazi non separabili (U+00A0), le altre passano a SenzaParolaSolaConverter.Applica.
/// </summary>
public static class ACapoConLogica
{
    private const char Unite = '\u00A0'; // non-breaking space

    // Numero massimo di parole di una parte da tenere unita.
    private const int ParoleDiUnaParte = 3;

    public static string Prepara(string testo)
    {
        // Blank text is returned as is, null becomes empty; a comma without a following space is
        // never a split point.
        if (string.IsNullOrWhiteSpace(testo)) return testo ?? "";
        // Divide sulle virgole seguite da spazio e ricompone con lo stesso separatore.
        var parti = testo.Split(new[] { ", " }, StringSplitOptions.None);
        return string.Join(", ", parti.Select(Parte));
    }

    private static string Parte(string parte)
    {
        var parole = parte.Split(' ');
        // Short parts are joined with non-breaking spaces so a line never breaks inside them.
        if (parole.Length <= ParoleDiUnaParte) return string.Join(Unite, parole);
        return SenzaParolaSolaConverter.Applica(parte);
    }
}
