using System.Globalization;
using System.Windows.Data;

namespace BraleTra.Helpers;

/// <summary>Vero se il valore, come testo, è uguale al parametro; all'indietro
/// un vero rimanda il parametro, un falso non tocca nulla.</summary>
public sealed class MatchToBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.Ordinal);

    /// <summary>
    /// Unchecking a radio option sends nothing back, so only the checked option writes its value.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool scelto && scelto ? parameter : Binding.DoNothing;
}
