/*
 * A heading for a group of menu entries, exposing a name and a narrow flag as dependency
 * properties for its template. It takes no keyboard focus and does not react to the mouse.
 */
using System.Windows;
using System.Windows.Controls;

namespace BraleTra.Controls;

public class TitoloGruppoMenu : Control
{
    public static readonly DependencyProperty NomeProperty =
        DependencyProperty.Register(nameof(Nome), typeof(string), typeof(TitoloGruppoMenu), new PropertyMetadata(""));

    public TitoloGruppoMenu()
    {
        Focusable = false;
        // With hit testing off, clicks and hover pass through to whatever lies beneath.
        IsHitTestVisible = false;
    }

    public string Nome
    {
        get => (string)GetValue(NomeProperty);
        set => SetValue(NomeProperty, value);
    }

    public static readonly DependencyProperty StrettoProperty =
        DependencyProperty.Register(nameof(Stretto), typeof(bool), typeof(TitoloGruppoMenu),
            new PropertyMetadata(false));

    public bool Stretto
    {
        get => (bool)GetValue(StrettoProperty);
        set => SetValue(StrettoProperty, value);
    }
}
