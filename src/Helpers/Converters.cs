/*
 * Two WPF value converters map bool to Visibility and back, the second inverted.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BraleTra.Helpers
{
    // Converts bool to Visibility (true = Visible)
    public class BoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Non-bool input, null included, gives Collapsed, which also frees the element's layout
        /// space.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is bool b && b ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Hidden and Collapsed both map back to false.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is Visibility v && v == Visibility.Visible;
    }

    // Converts bool to Visibility (true = Collapsed, false = Visible)
    public class InverseBoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Only a boxed true collapses; false, null or non-bool values stay Visible.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is true ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Hidden also reads as true.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is Visibility v && v != Visibility.Visible;
    }
}
