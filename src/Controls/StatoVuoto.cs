using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BraleTra.Controls;

/// <summary>
/// Il messaggio con il quale una pagina risponde a "non c'è ancora niente":
/// elenco svuotato dal filtro, ricerca senza risultati, pagina ancora da
/// riempire. Titolo, spiegazione e comando sono tre proprietà, in una sola
/// forma per tutte le pagine.
/// </summary>
public sealed class StatoVuoto : Control
{
    public static readonly DependencyProperty TitoloProperty =
        DependencyProperty.Register(nameof(Titolo), typeof(string),
            typeof(StatoVuoto), new PropertyMetadata(""));

    public static readonly DependencyProperty SpiegazioneProperty =
        DependencyProperty.Register(nameof(Spiegazione), typeof(string),
            typeof(StatoVuoto), new PropertyMetadata(""));

    public static readonly DependencyProperty IconaProperty =
        DependencyProperty.Register(nameof(Icona), typeof(SymbolRegular),
            typeof(StatoVuoto), new PropertyMetadata(SymbolRegular.CheckmarkCircle24));

    /// <summary>
    /// Il vuoto è una buona notizia: non c'è niente da fare. Il tondo passa
    /// dal blu dei messaggi neutri al verde, ma le parole restano dove
    /// stavano, nel testo: il colore dà l'esito e non dice da solo cos'è.
    /// </summary>
    public static readonly DependencyProperty BuonaNotiziaProperty =
        DependencyProperty.Register(nameof(BuonaNotizia), typeof(bool),
            typeof(StatoVuoto), new PropertyMetadata(false));

    public static readonly DependencyProperty TestoComandoProperty =
        DependencyProperty.Register(nameof(TestoComando), typeof(string),
            typeof(StatoVuoto), new PropertyMetadata(""));

    public static readonly DependencyProperty ComandoProperty =
        DependencyProperty.Register(nameof(Comando), typeof(System.Windows.Input.ICommand),
            typeof(StatoVuoto));

    static StatoVuoto()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(StatoVuoto),
            new FrameworkPropertyMetadata(typeof(StatoVuoto)));
    }

    /// <summary>
    /// The template is built in code and set here, so the control draws even if no style sets a
    /// template for it.
    /// </summary>
    public StatoVuoto()
    {
        Template = CostruisciTemplate();
        // In una colonna larga tutta la riga: il messaggio dice "qui", e non
        // sta in un angolo.
        HorizontalAlignment = HorizontalAlignment.Stretch;
        // The message itself takes no focus; only the inner button, when it shows, is a tab stop.
        Focusable = false;
    }

    public string Titolo { get => (string)GetValue(TitoloProperty); set => SetValue(TitoloProperty, value); }

    public string Spiegazione
    {
        get => (string)GetValue(SpiegazioneProperty);
        set => SetValue(SpiegazioneProperty, value);
    }

    /// <summary>Il simbolo nel tondo: la spunta per il vuoto buono, "non trovato"
    /// per i risultati, "apri" per una pagina da riempire.</summary>
    public SymbolRegular Icona { get => (SymbolRegular)GetValue(IconaProperty); set => SetValue(IconaProperty, value); }

    /// <summary>Vedi BuonaNotiziaProperty: il verde è dell'esito, il blu del resto.</summary>
    public bool BuonaNotizia { get => (bool)GetValue(BuonaNotiziaProperty); set => SetValue(BuonaNotiziaProperty, value); }

    /// <summary>
    /// La cosa da fare subito, dove c'è: riprova, svuota il filtro, apri...
    /// Vuota niente disegna niente: il messaggio può anche solo stare lì
    /// (un risultato di ricerca non lo si sblocca da qui, lo si cambia).
    /// </summary>
    public string TestoComando { get => (string)GetValue(TestoComandoProperty); set => SetValue(TestoComandoProperty, value); }

    public System.Windows.Input.ICommand? Comando { get => (System.Windows.Input.ICommand?)GetValue(ComandoProperty); set => SetValue(ComandoProperty, value); }

    /// <summary>
    /// The parts are named Tondo and Icona because the trigger setters below find them by those
    /// names; renaming one breaks the green good-news look.
    /// </summary>
    private static ControlTemplate CostruisciTemplate()
    {
        var pila = new FrameworkElementFactory(typeof(StackPanel));
        pila.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        pila.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 26, 0, 30));
        // Un messaggio lungo non attraversa tutta la finestra: si legge meglio
        // e resta dove si guarda.
        pila.SetValue(FrameworkElement.MaxWidthProperty, 420.0);

        var tondo = new FrameworkElementFactory(typeof(Border));
        tondo.SetValue(FrameworkElement.WidthProperty, 56.0);
        tondo.SetValue(FrameworkElement.HeightProperty, 56.0);
        tondo.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        tondo.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        tondo.Name = "Tondo";
        // Un azzurro tenue, preso dai colori del tema.
        tondo.SetResourceReference(Border.BackgroundProperty, "BluTenue");
        // This sets the inherited font size on the circle so the symbol inside gets 24 as well.
        tondo.SetValue(System.Windows.Documents.TextElement.FontSizeProperty, 24.0);
        pila.AppendChild(tondo);

        var simbolo = new FrameworkElementFactory(typeof(SymbolIcon));
        simbolo.SetBinding(SymbolIcon.SymbolProperty, Legame(nameof(Icona)));
        simbolo.SetValue(FontSizeProperty, 24.0);
        simbolo.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        simbolo.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        simbolo.Name = "Icona";
        // Blu, e la notizia buona colora anche lui.
        simbolo.SetResourceReference(ForegroundProperty, "BluTesto");
        tondo.AppendChild(simbolo);

        var titolo = new FrameworkElementFactory(typeof(TextBlock));
        titolo.SetBinding(TextBlock.TextProperty, Legame(nameof(Titolo)));
        titolo.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 16, 0, 0));
        titolo.SetResourceReference(TextBlock.FontSizeProperty, "CarattereTitoloVuoto");
        titolo.SetResourceReference(TextBlock.LineHeightProperty, "InterlineaTitoloVuoto");
        titolo.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        titolo.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        titolo.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        titolo.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        titolo.SetResourceReference(ForegroundProperty, "Testo1");
        pila.AppendChild(titolo);

        var spiegazione = new FrameworkElementFactory(typeof(TextBlock));
        spiegazione.SetBinding(TextBlock.TextProperty, Legame(nameof(Spiegazione)));
        spiegazione.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 6, 0, 0));
        spiegazione.SetResourceReference(TextBlock.FontSizeProperty, "CarattereCorpo");
        spiegazione.SetResourceReference(TextBlock.LineHeightProperty, "InterlineaCorpo");
        spiegazione.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        spiegazione.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        spiegazione.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        spiegazione.SetResourceReference(ForegroundProperty, "Testo3");
        pila.AppendChild(spiegazione);

        var comando = new FrameworkElementFactory(typeof(Button));
        comando.SetBinding(ContentControl.ContentProperty, Legame(nameof(TestoComando)));
        comando.SetBinding(ButtonBase_CommandProperty(), Legame(nameof(Comando)));
        comando.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 16, 0, 0));
        comando.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        comando.SetResourceReference(FrameworkElement.StyleProperty, "Tf.Pulsante.Secondario");
        // Senza comando non è un pulsante che non funziona: non c'è.
        comando.SetBinding(VisibilityProperty,
            new Binding(nameof(TestoComando))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
                Converter = new TestoPresenteConverter(),
            });
        pila.AppendChild(comando);

        var modello = new ControlTemplate(typeof(StatoVuoto)) { VisualTree = pila };

        // The trigger's DynamicResourceExtension values keep following theme changes, the same as
        // the resource references set on Tondo and Icona.
        var quando = new Trigger { Property = BuonaNotiziaProperty, Value = true };
        quando.Setters.Add(new Setter(Border.BackgroundProperty,
            new DynamicResourceExtension("OkFondo"), "Tondo"));
        quando.Setters.Add(new Setter(ForegroundProperty,
            new DynamicResourceExtension("OkTesto"), "Icona"));
        modello.Triggers.Add(quando);
        return modello;
    }

    // ButtonBase.CommandProperty, con il suo spazio dei nomi scritto per intero.
    private static DependencyProperty ButtonBase_CommandProperty() =>
        System.Windows.Controls.Primitives.ButtonBase.CommandProperty;

    private static Binding Legame(string proprieta) => new(proprieta)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
    };

    /// <summary>
    /// The converter goes one way only; ConvertBack returns DoNothing so nothing is ever written
    /// back to TestoComando.
    /// </summary>
    private sealed class TestoPresenteConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => Binding.DoNothing;
    }
}
