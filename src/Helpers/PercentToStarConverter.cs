/*
 * Turns a bound percentage into a star-sized grid length; only double and int values are read, and
 * converting back is not supported.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BraleTra.Helpers;

/// <summary>A percentage as a star-sized grid length, never below zero.</summary>
public sealed class PercentToStarConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Anything else, null included, weighs 0.
        var p = value is double d ? d : value is int i ? i : 0.0;
        // GridLength rejects negative values, so -5 becomes 0*.
        return new GridLength(Math.Max(0, p), GridUnitType.Star);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
