/*
 * Turns the bound value into the level's display word. It passes the value to
 * DashboardViewModel.ParolaDelLivello as text, or as null when it is not a string. Converting back
 * is not supported.
 */
using System.Globalization;
using System.Windows.Data;

namespace BraleTra.Helpers;

/// <summary>Il nome del livello, nella lingua scelta.</summary>
public class LivelloInParolaConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => ViewModels.DashboardViewModel.ParolaDelLivello(value as string);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
