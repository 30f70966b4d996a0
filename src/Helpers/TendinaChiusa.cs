using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BraleTra.Helpers;

/// <summary>
/// La rotella che passa sopra una tendina chiusa fa scorrere la pagina, non il
/// valore.
/// </summary>
public static class TendinaChiusa
{
    public static readonly DependencyProperty RotellinaAllaPaginaProperty =
        DependencyProperty.RegisterAttached(
            "RotellinaAllaPagina", typeof(bool), typeof(TendinaChiusa),
            new PropertyMetadata(false, Cambiata));

    public static bool GetRotellinaAllaPagina(DependencyObject o)
        => (bool)o.GetValue(RotellinaAllaPaginaProperty);

    public static void SetRotellinaAllaPagina(DependencyObject o, bool v)
        => o.SetValue(RotellinaAllaPaginaProperty, v);

    private static void Cambiata(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ComboBox c) return;
        // Always detached first, so setting true twice never attaches the handler twice.
        c.PreviewMouseWheel -= Rotellina;
        if ((bool)e.NewValue) c.PreviewMouseWheel += Rotellina;
    }

    /// <summary>
    /// Runs in the preview phase, before the ComboBox itself would change the selection.
    /// </summary>
    private static void Rotellina(object sender, MouseWheelEventArgs e)
    {
        // A tendina aperta la rotella resta alla tendina.
        if (sender is not ComboBox c || c.IsDropDownOpen || e.Handled) return;
        // Altrimenti la tendina cambierebbe valore.
        e.Handled = true;
        // Non si rilancia sulla ComboBox: tornerebbe qui. Dal suo genitore e basta.
        if (VisualTreeHelper.GetParent(c) is UIElement sopra)
            sopra.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
            });
    }
}
