// Stand-in for WPF-UI's icon controls (not served here). Drawing the icon font is WPF-UI's renderer,
// which this stand-in does not rebuild: a SymbolIcon keeps its symbol and takes a square of its font
// size, so layouts and bindings work as with the real control.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

public abstract class IconElement : Control
{
}

public class SymbolIcon : IconElement
{
    public static readonly DependencyProperty SymbolProperty =
        DependencyProperty.Register(nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
            new FrameworkPropertyMetadata(SymbolRegular.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    protected override Size MeasureOverride(Size constraint) => new(FontSize, FontSize);
}

public enum WindowBackdropType { None }

public static class ControlHelper
{
    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.RegisterAttached("PlaceholderText", typeof(string), typeof(ControlHelper));

    public static string? GetPlaceholderText(DependencyObject d) => (string?)d.GetValue(PlaceholderTextProperty);
    public static void SetPlaceholderText(DependencyObject d, string? value) => d.SetValue(PlaceholderTextProperty, value);
}
