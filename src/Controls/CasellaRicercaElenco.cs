using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace BraleTra.Controls;

/// <summary>
/// La casella di ricerca degli elenchi: una lente, il TextBox, un segnaposto sopra la casella
/// e una X per svuotare il testo, il tutto dentro un bordo arrotondato.
/// </summary>
public sealed class CasellaRicercaElenco : UserControl
{
    private readonly Border _cornice;
    private readonly TextBox _casella;
    private readonly TextBlock _segnaposto;
    private readonly Button _pulisci;

    /// <summary>
    /// Il testo di ricerca. TwoWay per impostazione e aggiornato dal vivo, a ogni tasto.
    /// </summary>
    public static readonly DependencyProperty TestoProperty =
        DependencyProperty.Register(nameof(Testo), typeof(string), typeof(CasellaRicercaElenco),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((CasellaRicercaElenco)d).TestoCambiato()));

    public string Testo
    {
        // Null is read and written as "", so Testo.Length in TestoCambiato never meets null.
        get => (string?)GetValue(TestoProperty) ?? "";
        set => SetValue(TestoProperty, value ?? "");
    }

    /// <summary>
    /// The callback copies the new value straight into the TextBlock, with null shown as an empty
    /// placeholder.
    /// </summary>
    public static readonly DependencyProperty SegnapostoProperty =
        DependencyProperty.Register(nameof(Segnaposto), typeof(string), typeof(CasellaRicercaElenco),
            new PropertyMetadata("", (d, e) => ((CasellaRicercaElenco)d)._segnaposto.Text = (string?)e.NewValue ?? ""));

    /// <summary>
    /// Il testo mostrato quando la casella è vuota.
    /// </summary>
    public string Segnaposto
    {
        get => (string?)GetValue(SegnapostoProperty) ?? "";
        set => SetValue(SegnapostoProperty, value ?? "");
    }

    public CasellaRicercaElenco()
    {
        // The width scaling only changes Width, so this minimum still applies when the scaled
        // width is smaller.
        MinWidth = 220;

        var riga = new Grid();
        riga.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        riga.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        riga.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var lente = new Icona
        {
            Symbol = SymbolRegular.Search24,
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(11, 0, 8, 0),
            IsHitTestVisible = false,
        };
        lente.SetResourceReference(ForegroundProperty, "AppInk3");
        Grid.SetColumn(lente, 0);
        riga.Children.Add(lente);

        // BorderThickness 0: il bordo lo fa il bordo tutto intorno.
        _casella = new TextBox
        {
            MinHeight = 32,
            Padding = new Thickness(0, 6, 0, 6),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        _casella.TextChanged += (_, _) =>
        {
            // The guard stops a loop: setting Testo runs TestoCambiato, which writes back to the
            // box only when the text differs, so each keystroke makes one round trip.
            if (Testo != _casella.Text) Testo = _casella.Text;   // dal vivo, a ogni battito
        };
        // Esc svuota la casella quando contiene del testo.
        _casella.KeyDown += (_, e) =>
        {
            // Escape is handled only when there is text. On an empty box it stays unhandled and
            // keeps bubbling to the parent controls.
            if (e.Key == Key.Escape && _casella.Text.Length > 0)
            {
                Pulisci();
                e.Handled = true;
            }
        };
        Grid.SetColumn(_casella, 1);
        riga.Children.Add(_casella);

        // Il segnaposto è un TextBlock sopra la casella, non il «Text» del TextBox.
        _segnaposto = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        _segnaposto.SetResourceReference(TextBlock.FontSizeProperty, "Text12");
        _segnaposto.SetResourceReference(TextBlock.ForegroundProperty, "AppInk3");
        // Clicks pass through the placeholder because it is not hit-testable, so they reach the
        // TextBox underneath in the same column.
        Grid.SetColumn(_segnaposto, 1);
        riga.Children.Add(_segnaposto);

        // La ✕ della casella prende il colore del bottone che la contiene.
        var x = new Icona
        {
            Symbol = SymbolRegular.Dismiss16,
            FontSize = 14,
        };
        // The binding looks up the enclosing Button, so the ✕ follows whatever Foreground the
        // TechButtonGhost style gives it in each state.
        x.SetBinding(ForegroundProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1),
        });
        _pulisci = new Button
        {
            Content = x,
            Width = 28,
            Height = 28,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 4, 0),
            Cursor = Cursors.Hand,
            Visibility = Visibility.Collapsed,
            ToolTip = Helpers.Loc.T("Svuota la ricerca", "Clear the search"),
        };
        _pulisci.SetResourceReference(FrameworkElement.StyleProperty, "TechButtonGhost");
        AutomationProperties.SetName(_pulisci, Helpers.Loc.T("Svuota la ricerca", "Clear the search"));
        _pulisci.Click += (_, _) => Pulisci();
        Grid.SetColumn(_pulisci, 2);
        riga.Children.Add(_pulisci);

        // One-pixel border. Snapping to device pixels keeps it sharp instead of blurred across two
        // pixels.
        _cornice = new Border { BorderThickness = new Thickness(1), SnapsToDevicePixels = true, Child = riga };
        _cornice.SetResourceReference(Border.BackgroundProperty, "AppCardBg");
        _cornice.SetResourceReference(Border.BorderBrushProperty, "AppLine");
        _cornice.SetResourceReference(Border.CornerRadiusProperty, "RaggioM");
        // Il bordo prende il colore d'accento finché il fuoco è dentro il controllo.
        IsKeyboardFocusWithinChanged += (_, _) =>
            _cornice.SetResourceReference(Border.BorderBrushProperty,
                IsKeyboardFocusWithin ? "AppAccent" : "AppLine");
        Content = _cornice;

        // Al Loaded la casella prende il nome di automazione del controllo, e la larghezza
        // viene adattata alla taglia del carattere.
        Loaded += (_, _) => AutomationProperties.SetName(_casella, AutomationProperties.GetName(this));
        Loaded += (_, _) => CresciColTesto();
    }

    // La larghezza impostata in origine, letta una volta sola.
    private double? _larghezzaScritta;

    /// <summary>
    /// Scala la larghezza impostata secondo il rapporto tra la risorsa «Text13» e 13.
    /// </summary>
    private void CresciColTesto()
    {
        // The width is captured only on the first Loaded, so reloading the control rescales from
        // the original value and does not compound. For example, 300 with Text13 at 15.6 gives 300
        // × 1.2 = 360 on every load, not 432 on the second.
        _larghezzaScritta ??= Width;
        // NaN means no explicit width was set (automatic sizing), so there is nothing to scale and
        // the control keeps sizing itself.
        if (double.IsNaN(_larghezzaScritta.Value)) return;
        // If Text13 is missing, not a double, or not positive, the factor falls back to 1 and the
        // width stays unchanged.
        double taglia = TryFindResource("Text13") is double d && d > 0 ? d / 13.0 : 1;
        // The result is rounded to whole units to avoid fractional widths.
        Width = System.Math.Round(_larghezzaScritta.Value * taglia);
    }

    /// <summary>
    /// Dà il fuoco alla casella e ne seleziona il testo.
    /// </summary>
    public void DaiIlFuoco()
    {
        _casella.Focus();
        _casella.SelectAll();
    }

    /// <summary>
    /// Svuota il testo e rimette il fuoco nella casella.
    /// </summary>
    private void Pulisci()
    {
        // Clearing through Text fires TextChanged, which updates Testo, so the placeholder and the
        // clear button switch through the same path as typing.
        _casella.Text = "";
        _casella.Focus();
    }

    /// <summary>
    /// Il testo è cambiato, da fuori o da dentro: la casella si allinea, il segnaposto si mostra
    /// solo a casella vuota e la X solo a casella piena.
    /// </summary>
    private void TestoCambiato()
    {
        string testo = Testo;
        // Non si riscrive un testo già uguale
        if (_casella.Text != testo) _casella.Text = testo;

        // The placeholder and the clear button are always in opposite states: exactly one of them
        // is visible.
        bool vuoto = testo.Length == 0;
        _segnaposto.Visibility = vuoto ? Visibility.Visible : Visibility.Collapsed;
        _pulisci.Visibility    = vuoto ? Visibility.Collapsed : Visibility.Visible;
    }
}
