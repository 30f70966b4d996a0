using System;
using System.Windows;
using System.Windows.Data;

namespace BraleTra.Helpers
{
    /// <summary>Visibilità da una stringa: vuota o solo spazi → Collapsed, altrimenti → Visible.</summary>
    public class StringToVisibilityConverter : IValueConverter
    {
        /// <summary>Converte la stringa in visibilità.</summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => string.IsNullOrWhiteSpace(value as string)
                ? Visibility.Collapsed
                : Visibility.Visible;

        /// <summary>Legame a doppio senso non supportato.</summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}
