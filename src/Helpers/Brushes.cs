/*
 * Turns a colour string into a WPF brush through BrushConverter.
 */
using System.Windows.Media;

namespace BraleTra.Helpers
{
    public static class Pennelli
    {
        public static Brush FromHex(string hex) =>
            (Brush)new BrushConverter().ConvertFromString(hex)!;
    }
}
