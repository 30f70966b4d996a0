/*
 * Turns a bool into the word for on or off through Loc.T, using the feminine Italian form when the
 * converter parameter is "f"; the English word is the same for both forms.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BraleTra.Helpers;

/// <summary>
/// bool -> "Acceso"/"Spento" (o "Accesa"/"Spenta" col parametro "f").
/// </summary>
public sealed class AccesoSpentoConverter : IValueConverter
{
    public static string Parola(bool acceso, bool femminile = false)
        => acceso
            ? (femminile ? Loc.T("Accesa", "On") : Loc.T("Acceso", "On"))
            : (femminile ? Loc.T("Spenta", "Off") : Loc.T("Spento", "Off"));

    /// <summary>
    /// Anything other than a boxed true, including null, reads as off, and any parameter other than
    /// the exact string "f" gives the masculine form.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => Parola(value is bool b && b, parameter as string == "f");

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
