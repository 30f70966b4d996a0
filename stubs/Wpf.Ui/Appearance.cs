// Stand-in for WPF-UI's theme manager (not served here). It would recolour WPF-UI's own controls;
// the stand-in's icons take their colours from BraleTra's dictionaries, so applying a theme has
// nothing of its own to change.
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme { Light, Dark }

public static class ApplicationThemeManager
{
    public static void Apply(ApplicationTheme theme, WindowBackdropType backdrop, bool updateAccent) { }
}
