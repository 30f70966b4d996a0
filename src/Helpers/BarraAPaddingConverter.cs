using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BraleTra.Helpers
{
    /// <summary>
    /// Trasforma un valore numerico in un margine destro di <see cref="Thickness"/>.
    /// <para>
    /// Valori non numerici, non finiti o negativi diventano zero.
    /// </para>
    /// </summary>
    public sealed class BarraAPaddingConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double pct = 0;
            // Invariant culture, so strings such as "12.5" parse the same on every system locale.
            try { pct = System.Convert.ToDouble(value, CultureInfo.InvariantCulture); }
            catch { pct = 0; }
            if (double.IsNaN(pct) || double.IsInfinity(pct) || pct < 0) pct = 0;

            // Only the right side is set: a value of 30 gives a 30-unit right padding.
            return new Thickness(0, 0, pct, 0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
