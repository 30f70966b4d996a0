using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BraleTra.Helpers;
using Button = System.Windows.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BraleTra.Controls;

/// <summary>
/// Una colonna dell'elenco che, premuta, lo ordina. La freccia compare solo
/// su quella per cui l'ordine è attivo, ed è sempre allineata al nome:
/// destra per la colonna numerica, sinistra per il resto.
/// </summary>
public sealed class TestaOrdinabile : Button
{
    public static readonly DependencyProperty OrdineProperty =
        DependencyProperty.Register(nameof(Ordine), typeof(OrdineElenco),
            typeof(TestaOrdinabile),
            new PropertyMetadata(null, (d, _) => ((TestaOrdinabile)d).Collega()));

    public static readonly DependencyProperty ColonnaProperty =
        DependencyProperty.Register(nameof(Colonna), typeof(string),
            typeof(TestaOrdinabile),
            new PropertyMetadata("", (d, _) => ((TestaOrdinabile)d).Collega()));

    public static readonly DependencyProperty TestoProperty =
        DependencyProperty.Register(nameof(Testo), typeof(string),
            typeof(TestaOrdinabile),
            new PropertyMetadata("", (d, _) => ((TestaOrdinabile)d).Disegna()));

    public static readonly DependencyProperty DestraProperty =
        DependencyProperty.Register(nameof(Destra), typeof(bool),
            typeof(TestaOrdinabile),
            new PropertyMetadata(false, (d, _) => ((TestaOrdinabile)d).Disegna()));

    private OrdineElenco? _collegato;
    private readonly TextBlock _nome = new();
    private readonly TextBlock _freccia = new();
    private readonly StackPanel _riga = new() { Orientation = Orientation.Horizontal };

    public TestaOrdinabile()
    {
        SetResourceReference(StyleProperty, "Tf.Tabella.TestaOrdinabile");
        _nome.SetResourceReference(StyleProperty, "Tf.Tabella.Intestazione");
        _freccia.SetResourceReference(StyleProperty, "Tf.Tabella.Intestazione");
        Content = _riga;
        Disegna();
    }

    /// <summary>L'ordine condiviso, di solito solo dell'elenco con cui parla.</summary>
    public OrdineElenco? Ordine { get => (OrdineElenco?)GetValue(OrdineProperty); set => SetValue(OrdineProperty, value); }

    public string Colonna { get => (string)GetValue(ColonnaProperty); set => SetValue(ColonnaProperty, value); }

    public string Testo { get => (string)GetValue(TestoProperty); set => SetValue(TestoProperty, value); }

    public bool Destra { get => (bool)GetValue(DestraProperty); set => SetValue(DestraProperty, value); }

    /// <summary>Il segno che l'ordine di questa colonna ha ora; vuoto se
    /// l'ordine non è su questa colonna. Sta accanto al nome, non sopra.</summary>
    public string FrecciaMostrata => _freccia.Text;

    /// <summary>
    /// Every change of Testo or Destra rebuilds the row order, so the arrow always sits on the
    /// inner side next to the name: before it on the right, after it on the left.
    /// </summary>
    private void Disegna()
    {
        _nome.Text = Testo ?? "";
        // Allineata allo stesso modo delle celle sotto, come in Excel dove
        // intestazione e contenuto stanno insieme: a destra numeri e simboli,
        // a sinistra le parole.
        HorizontalContentAlignment = Destra ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        _riga.Children.Clear();
        if (Destra)
        {
            _freccia.Margin = new Thickness(0, 0, 5, 0);
            _riga.Children.Add(_freccia);
            _riga.Children.Add(_nome);
        }
        else
        {
            _freccia.Margin = new Thickness(5, 0, 0, 0);
            _riga.Children.Add(_nome);
            _riga.Children.Add(_freccia);
        }
        // Clic serve anche da tastiera: il Button lo fa da sé con Spazio e
        // Invio. Il nome detto a chi usa il lettore di schermo dice cosa fa
        // il clic.
        AutomationProperties.SetName(this, Loc.T("Ordina per {0}", "Sort by {0}", (Testo ?? "").ToLowerInvariant()));
        Aggiorna();
    }

    /// <summary>
    /// The old order is unhooked before the new one is hooked, so a header moved to another order
    /// stops reacting to the first one. The weak event manager keeps this header from holding the
    /// order alive; the empty name listens to every property.
    /// </summary>
    private void Collega()
    {
        if (_collegato != null)
            PropertyChangedEventManager.RemoveHandler(_collegato, Cambiato, "");
        _collegato = Ordine;
        if (_collegato != null)
            PropertyChangedEventManager.AddHandler(_collegato, Cambiato, "");
        _collegato?.Attiva();
        // A null order also clears the command, so the header then stops sorting. CommandParameter
        // tells the shared command which column was pressed.
        Command = _collegato?.OrdinaPerCommand;
        CommandParameter = Colonna;
        Aggiorna();
    }

    private void Cambiato(object? sender, PropertyChangedEventArgs e) => Aggiorna();

    /// <summary>
    /// An empty arrow means this column is not the active one; then the help text is emptied too,
    /// and Discendente is read only when the arrow is there.
    /// </summary>
    private void Aggiorna()
    {
        var f = _collegato?[Colonna ?? ""] ?? "";
        _freccia.Text = f;
        AutomationProperties.SetHelpText(this,
            f.Length == 0 ? ""
            : _collegato!.Discendente ? Loc.T("Ordinato dal più grande", "Sorted descending")
            : Loc.T("Ordinato dal più piccolo", "Sorted ascending"));
    }
}
