/*
 * Builds a horizontal row holding a label, a drop-down of sort choices and a direction button, and
 * links it to a shared OrdineElenco. Setting Ordine runs Collega, which binds the drop-down and
 * the button to that object. After that, the control holds no sort state of its own: every choice
 * and direction lives in the OrdineElenco.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BraleTra.Helpers;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BraleTra.Controls;

/// <summary>
/// La riga di un elenco senza intestazioni: «Ordina per» con le scelte in
/// una tendina e il verso a fianco. Dove le colonne non si disegnano, per
/// l'ordine non c'è altra uscita.
/// </summary>
public sealed class OrdinaPerTendina : StackPanel
{
    /// <summary>
    /// The change callback runs Collega every time Ordine gets a new value, so swapping the order
    /// object rebinds the whole row.
    /// </summary>
    public static readonly DependencyProperty OrdineProperty =
        DependencyProperty.Register(nameof(Ordine), typeof(OrdineElenco),
            typeof(OrdinaPerTendina),
            new PropertyMetadata(null, (d, _) => ((OrdinaPerTendina)d).Collega()));

    private readonly ComboBox _scelte;
    private readonly Button _verso;

    public OrdinaPerTendina()
    {
        // DisplayMemberPath makes each choice show its Nome property rather than its ToString.
        _scelte = new ComboBox
        {
            MinWidth = 150,
            VerticalAlignment = VerticalAlignment.Center,
            DisplayMemberPath = "Nome",
        };
        _verso = new Button { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Orientation = Orientation.Horizontal;
        var etichetta = new TextBlock
        {
            Text = Loc.T("Ordina per", "Sort by"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        etichetta.SetResourceReference(TextBlock.ForegroundProperty, "Testo2");
        etichetta.SetResourceReference(TextBlock.FontSizeProperty, "CarattereDettaglio");
        // The visible label is a separate TextBlock not tied to the drop-down, so the drop-down
        // gets its own accessible name here.
        AutomationProperties.SetName(_scelte, Loc.T("Ordina per", "Sort by"));
        _verso.SetResourceReference(StyleProperty, "Tf.Pulsante.Secondario.Piccolo");
        // The order of adding fixes the left-to-right order: label, choices, direction.
        Children.Add(etichetta);
        Children.Add(_scelte);
        Children.Add(_verso);
    }

    /// <summary>L'ordine condiviso, di solito solo dell'elenco con cui parla.</summary>
    public OrdineElenco? Ordine { get => (OrdineElenco?)GetValue(OrdineProperty); set => SetValue(OrdineProperty, value); }

    private void Collega()
    {
        var o = Ordine;
        // With a null Ordine nothing is rebound, and any earlier bindings stay in place.
        if (o == null) return;
        // Attiva is called before Scelte is read and the bindings are made.
        o.Attiva();
        _scelte.ItemsSource = o.Scelte;
        // TwoWay means picking an item writes SceltaCorrente, and a change made elsewhere moves
        // the selection.
        _scelte.SetBinding(Selector.SelectedItemProperty,
            new System.Windows.Data.Binding(nameof(OrdineElenco.SceltaCorrente)) { Source = o, Mode = System.Windows.Data.BindingMode.TwoWay });
        _verso.SetBinding(ContentControl.ContentProperty,
            new System.Windows.Data.Binding(nameof(OrdineElenco.EtichettaVerso)) { Source = o, Mode = System.Windows.Data.BindingMode.OneWay });
        // Il nome del verso, aggiornato col verso, anche per il lettore di
        // schermo.
        _verso.SetBinding(AutomationProperties.NameProperty,
            new System.Windows.Data.Binding(nameof(OrdineElenco.NomeVerso)) { Source = o, Mode = System.Windows.Data.BindingMode.OneWay });
        _verso.SetBinding(ToolTipProperty,
            new System.Windows.Data.Binding(nameof(OrdineElenco.NomeVerso)) { Source = o, Mode = System.Windows.Data.BindingMode.OneWay });
        // A click on the direction button runs the order's InvertiCommand.
        _verso.Command = o.InvertiCommand;
    }
}
