/*
 * Picks the pale background brush for a severity, using the same keys and theme lookup as
 * SeverityToColorConverter.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace BraleTra.Helpers
{
    public class SeverityToSoftColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string severity = value?.ToString() ?? "ok";
            // Unlike the strong converter, null and any unknown value get the green soft brush,
            // not grey.
            return (severity switch
            {
                "critical" or "attenzione" =>
                    ColoriDelTema.Pennello("AppRedSoft", Color.FromRgb(250, 232, 231)),
                "warning"  or "verifica"  =>
                    ColoriDelTema.Pennello("AppAmberSoft", Color.FromRgb(251, 240, 220)),
                _ =>
                    ColoriDelTema.Pennello("AppGreenSoft", Color.FromRgb(229, 245, 236)),
            });
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
