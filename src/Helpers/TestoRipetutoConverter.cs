using System;
using System.Globalization;
using System.Windows.Data;
using BraleTra.ViewModels;

namespace BraleTra.Helpers;

/// <summary>
/// Opacità 0 quando il valore ripete la parola del livello (per esempio
/// "errore" accanto al livello "errore"), 1 altrimenti.
/// </summary>
public class TestoRipetutoConverter : IMultiValueConverter
{
    /// <summary>
    /// Missing or non-string values count as null, so the result is full opacity.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        => Ripetuto(values?.Length > 0 ? values[0] as string : null,
                    values?.Length > 1 ? values[1] as string : null)
            ? 0.0 : 1.0;

    /// <summary>
    /// Blank values never count as repeats; the comparison trims the value and ignores case.
    /// </summary>
    internal static bool Ripetuto(string? valore, string? livello)
        => !string.IsNullOrWhiteSpace(valore)
           && string.Equals(valore.Trim(), DashboardViewModel.ParolaDelLivello(livello),
                            StringComparison.OrdinalIgnoreCase);

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
