using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BraleTra.Helpers;

/// <summary>
/// Il pulsante di aggiornamento di una pagina, marcato con <see cref="AggiornaProperty"/>, e il modo di premerlo.
/// </summary>
public static class Scorciatoia
{
    public static readonly DependencyProperty AggiornaProperty =
        DependencyProperty.RegisterAttached(
            "Aggiorna", typeof(bool), typeof(Scorciatoia), new PropertyMetadata(false));

    public static bool GetAggiorna(DependencyObject d) => (bool)d.GetValue(AggiornaProperty);
    public static void SetAggiorna(DependencyObject d, bool valore) => d.SetValue(AggiornaProperty, valore);

    /// <summary>Il pulsante di aggiornamento della pagina, se lo ha: quello marcato <see cref="AggiornaProperty"/>.</summary>
    public static Button? PulsanteDiAggiorna(DependencyObject? pagina)
    {
        if (pagina == null) return null;
        // Only a visible, enabled button counts. A marked button that is disabled stops being a
        // match, and the search goes on among its children.
        if (pagina is Button b && GetAggiorna(b) && b.IsVisible && b.IsEnabled) return b;

        // VisualTreeHelper accepts only Visual or Visual3D; other objects, such as content
        // elements, are treated as leaves.
        int nc = pagina is Visual || pagina is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetChildrenCount(pagina) : 0;
        for (int i = 0; i < nc; i++)
        {
            // Depth first in child order: the first matching button found wins.
            var trovato = PulsanteDiAggiorna(VisualTreeHelper.GetChild(pagina, i));
            if (trovato != null) return trovato;
        }
        return null;
    }

    /// <summary>Esegue il comando del pulsante di aggiornamento, se la pagina ne ha uno e abilitato.</summary>
    public static bool PremiAggiorna(DependencyObject? pagina)
    {
        var b = PulsanteDiAggiorna(pagina);
        if (b == null) return false;

        // Click simulato: arriva sia a chi ascolta il Click sia al comando.
        b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, b));
        // Raising ClickEvent does not run the Command by itself, so the command is run here too,
        // only when it can execute.
        if (b.Command != null && b.Command.CanExecute(b.CommandParameter))
            b.Command.Execute(b.CommandParameter);
        return true;
    }
}
