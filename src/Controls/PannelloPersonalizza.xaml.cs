/*
 * Builds a customisation sheet from a list of groups. Imposta lays the groups out in a grid of up
 * to three columns and gives each group an ElencoRiordinabile, filled from the values that group's
 * read delegates return. Edits in a list go back through that group's write delegates and then
 * raise Cambiato. The restore button writes empty strings for every group, reloads each list and
 * raises Cambiato once. A radio button subclass sends automation selection through its own click
 * handling.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BraleTra.Helpers;

namespace BraleTra.Controls;

/// <summary>
/// Un gruppo del foglio «Personalizza»: le voci già pronte e gli accessi per
/// leggere e scrivere l’ordine e le voci nascoste.
/// </summary>
public sealed record GruppoPersonalizzabile(
    string Titolo,
    IReadOnlyList<VoceRiordinabile> Voci,
    Func<string> LeggiOrdine,
    Action<string> ScriviOrdine,
    Func<string> LeggiNascoste,
    Action<string> ScriviNascoste);

/// <summary>
/// Il foglio «Personalizza» della scheda: dispone i gruppi in colonne, ciascuno
/// con il proprio elenco riordinabile, e offre «Ripristina predefiniti».
/// «Cambiato» segnala ogni modifica all’ordine o alle voci nascoste.
/// </summary>
public sealed class PannelloPersonalizza : UserControl
{
    /// <summary>
    /// Raised only after the group's write delegate has run, so handlers read the stored value.
    /// </summary>
    public event Action? Cambiato;

    /// <summary>
    /// The single row here is only a starting value: Imposta sets both Columns and Rows each time
    /// it runs.
    /// </summary>
    private readonly UniformGrid _colonne = new() { Rows = 1 };
    /// <summary>
    /// Pairs each group from the last Imposta call with its list, so Ripristina can write to the
    /// group and reload the list.
    /// </summary>
    private readonly List<(GruppoPersonalizzabile Gruppo, ElencoRiordinabile Elenco)> _gruppi = [];

    public PannelloPersonalizza()
    {
        var radice = new StackPanel();
        radice.Children.Add(_colonne);

        var piede = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        piede.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        piede.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var avviso = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0),
            Text = Loc.T(
                "Trascina una voce dai puntini per cambiare l’ordine; da tastiera Ctrl+Su e Ctrl+Giù. La casella la mostra o la nasconde.",
                "Drag an item by the dots to reorder it, or use Ctrl+Up and Ctrl+Down on the keyboard. The checkbox shows or hides it.")
        };
        avviso.SetResourceReference(TextBlock.FontSizeProperty, "Text11");
        avviso.SetResourceReference(TextBlock.ForegroundProperty, "AppInk3");
        piede.Children.Add(avviso);

        var ripristina = new Button
        {
            Padding = new Thickness(12, 6, 12, 6),
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center
        };
        ripristina.SetResourceReference(FrameworkElement.StyleProperty, "TechButton");
        var contenuto = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var icona = new Icona { Symbol = Wpf.Ui.Controls.SymbolRegular.ArrowCounterclockwise24, FontSize = 14, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        // Binds the icon to the nearest Button ancestor's Foreground, so the icon changes colour
        // whenever the TechButton style changes the button's text colour.
        icona.SetBinding(Control.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Button), 1) });
        contenuto.Children.Add(icona);
        contenuto.Children.Add(new TextBlock { Text = Loc.T("Ripristina predefiniti", "Restore defaults"), VerticalAlignment = VerticalAlignment.Center });
        ripristina.Content = contenuto;
        AutomationProperties.SetName(ripristina, Loc.T("Ripristina predefiniti", "Restore defaults"));
        ripristina.Click += (_, _) => Ripristina();
        Grid.SetColumn(ripristina, 1);
        piede.Children.Add(ripristina);

        radice.Children.Add(piede);
        Content = radice;
    }

    public void Imposta(IReadOnlyList<GruppoPersonalizzabile>? gruppi)
    {
        // The grid and _gruppi are cleared before the null check, so a null or empty list leaves
        // an empty sheet and gives Ripristina nothing to reset.
        _colonne.Children.Clear();
        _gruppi.Clear();
        if (gruppi is null || gruppi.Count == 0) return;

        // Fino a tre colonne, con tante righe quante ne servono.
        _colonne.Columns = Math.Min(3, gruppi.Count);
        // Ceiling division: with 5 groups, Columns is 3 and Rows is (5 + 3 − 1) / 3 = 2.
        _colonne.Rows = (gruppi.Count + _colonne.Columns - 1) / _colonne.Columns;

        for (var i = 0; i < gruppi.Count; i++)
        {
            var g = gruppi[i];
            // The first column of each row gets no left gap. With 3 columns, groups 0 and 3 get 0
            // and the others get 16.
            var colonna = new StackPanel { Margin = new Thickness(i % _colonne.Columns == 0 ? 0 : 16, 0, 0, 8) };
            var titolo = new TextBlock
            {
                Text = g.Titolo,
                Margin = new Thickness(0, 0, 0, 6)
            };
            titolo.SetResourceReference(FrameworkElement.StyleProperty, "EtichettaDato");
            colonna.Children.Add(titolo);

            var elenco = new ElencoRiordinabile();
            // The list starts from whatever order and hidden set the group has stored now.
            elenco.Imposta(g.Voci, g.LeggiOrdine(), g.LeggiNascoste());
            elenco.OrdineCambiato += ordine =>
            {
                g.ScriviOrdine(ordine);
                Cambiato?.Invoke();
            };
            elenco.NascostaCambiata += (chiave, nascosta) =>
            {
                // The hidden set is read again when the event fires, not captured at setup, so
                // changes written since then are kept. ConNascosta then adds or removes the single
                // key before the new string is written back.
                g.ScriviNascoste(PersonalizzazioneCruscotto.ConNascosta(g.LeggiNascoste(), chiave, nascosta));
                Cambiato?.Invoke();
            };
            colonna.Children.Add(elenco);
            _colonne.Children.Add(colonna);
            _gruppi.Add((g, elenco));
        }
    }

    /// <summary>
    /// Azzera ordine e voci nascoste di ogni gruppo, ridisegna gli elenchi e
    /// segnala il cambiamento.
    /// </summary>
    private void Ripristina()
    {
        foreach (var (gruppo, elenco) in _gruppi)
        {
            // Empty strings are written for both order and hidden items, and the list is reloaded
            // with the same empty values so it matches what was stored.
            gruppo.ScriviOrdine("");
            gruppo.ScriviNascoste("");
            elenco.Imposta(gruppo.Voci, "", "");
        }

        // Raised once after the loop, even when there are no groups.
        Cambiato?.Invoke();
    }
}

/// <summary>
/// Un pulsante di scelta il cui peer di automazione gestisce la selezione
/// premendo il pulsante come un clic.
/// </summary>
public class PulsanteDiScelta : RadioButton
{
    /// <summary>
    /// Without this override, automation would use the standard radio button peer instead of the
    /// click-based selection below.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new PeerDelPulsanteDiScelta(this);

    /// <summary>
    /// Exposes the protected OnClick so the peer can select through RadioButton's own click path,
    /// including its Click event.
    /// </summary>
    internal void PremiComeUnClic() => OnClick();
}

/// <summary>
/// Il peer del pulsante di scelta: la selezione da automazione passa per il
/// clic del pulsante.
/// </summary>
internal sealed class PeerDelPulsanteDiScelta : RadioButtonAutomationPeer, ISelectionItemProvider
{
    public PeerDelPulsanteDiScelta(PulsanteDiScelta pulsante) : base(pulsante) { }

    private PulsanteDiScelta Pulsante => (PulsanteDiScelta)Owner;

    bool ISelectionItemProvider.IsSelected => Pulsante.IsChecked == true;
    IRawElementProviderSimple ISelectionItemProvider.SelectionContainer => null!;

    void ISelectionItemProvider.Select()
    {
        // A disabled button rejects selection. Selecting a button that is already checked does
        // nothing.
        if (!IsEnabled()) throw new ElementNotEnabledException();
        if (Pulsante.IsChecked != true) Pulsante.PremiComeUnClic();
    }

    void ISelectionItemProvider.AddToSelection()
    {
        // Only one item can be selected, so adding to the selection succeeds only if this button
        // is already the selected one.
        if (Pulsante.IsChecked != true) throw new InvalidOperationException();
    }

    void ISelectionItemProvider.RemoveFromSelection()
    {
        // A checked radio button cannot be deselected through automation, so this throws. An
        // unchecked one is left as it is.
        if (Pulsante.IsChecked == true) throw new InvalidOperationException();
    }
}
