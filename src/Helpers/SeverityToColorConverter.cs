/*
 * Maps a severity string to a theme brush for bindings: the text is matched against Italian keys
 * and their English equivalents, and ColoriDelTema returns the named theme brush or a fixed
 * fallback colour.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
namespace BraleTra.Helpers
{
    public class SeverityToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null becomes an empty string and lands on the grey default; matching is exact and
            // case-sensitive, so "Critical" is grey too.
            string severity = value?.ToString() ?? "";
            return (severity switch
            {
                // Chiavi in italiano, con le corrispondenti inglesi accettate
                // anch'esse.
                "critical" or "attenzione" => ColoriDelTema.Pennello("AppRed", Color.FromRgb(198, 40, 40)),
                "verifica"  or "warning"    => ColoriDelTema.Pennello("AppAmber", Color.FromRgb(229, 163, 0)),
                "innocuo"    or "ok"       or "buono" => ColoriDelTema.Pennello("AppGreen", Color.FromRgb(29, 117, 72)),
                _                               => ColoriDelTema.Pennello("AppInk3", Color.FromRgb(122, 130, 140))
            });
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>Pennelli del tema attivo, con un colore di ripiego se la
    /// chiave non si trova.</summary>
    internal static class ColoriDelTema
    {
        internal static Brush Pennello(string chiaveToken, Color ripiego)
        {
            try
            {
                // Only a SolidColorBrush counts as a hit; a missing key, another brush type or a
                // thrown lookup all fall through to the fallback.
                if (Application.Current?.TryFindResource(chiaveToken) is SolidColorBrush pennello)
                    return pennello;
            }
            catch { }
            var pennelloDiRipiego = new SolidColorBrush(ripiego);
            // Frozen, the fallback brush cannot be changed and can be shared across threads.
            pennelloDiRipiego.Freeze();
            return pennelloDiRipiego;
        }
    }
}
