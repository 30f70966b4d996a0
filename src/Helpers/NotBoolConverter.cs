using System.Globalization;
using System.Windows.Data;

namespace BraleTra.Helpers;

/// <summary>Il contrario di un vero o falso: la risorsa <c>NotBool</c> che le pagine chiedono,
/// per esempio per spegnere un pulsante mentre una lettura è in corso.</summary>
public sealed class NotBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is not true;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is not true;
}
