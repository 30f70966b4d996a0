using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Controls;

/// <summary>Una riga del glossario, già tradotta: il termine e la spiegazione nella lingua dell'app.</summary>
public sealed class RigaGlossario
{
    public string Termine { get; set; } = "";
    public string Testo { get; set; } = "";
}

/// <summary>
/// «Cosa vuol dire ogni numero»: il dizionario, PER QUESTA schermata e non tutto insieme.
///
/// È un `Control` e non un `UserControl`: ha il SUO modello (`Template`), costruito in codice.
/// </summary>
public sealed class CosaVuolDire : Control
{
    /// <summary>
    /// Changing the screen rebuilds the entries and the visibility in one step, through
    /// SchermataCambiata.
    /// </summary>
    public static readonly DependencyProperty SchermataProperty =
        DependencyProperty.Register(nameof(Schermata), typeof(string), typeof(CosaVuolDire),
            new PropertyMetadata("", SchermataCambiata));

    /// <summary>
    /// L'altezza massima che questa cosa può occupare; il suo elenco ci si adatta, e si
    /// scorre se non ci sta tutto.
    /// </summary>
    public static readonly DependencyProperty AltezzaMassimaProperty =
        DependencyProperty.Register(nameof(AltezzaMassima), typeof(double), typeof(CosaVuolDire),
            new PropertyMetadata(double.PositiveInfinity));

    // Il modello si lega a questa: le voci già tradotte della schermata.
    internal static readonly DependencyProperty VociProperty =
        DependencyProperty.Register(nameof(Voci), typeof(IReadOnlyList<RigaGlossario>), typeof(CosaVuolDire));

    public string Schermata
    {
        get => (string)GetValue(SchermataProperty);
        set => SetValue(SchermataProperty, value);
    }

    public double AltezzaMassima
    {
        get => (double)GetValue(AltezzaMassimaProperty);
        set => SetValue(AltezzaMassimaProperty, value);
    }

    internal IReadOnlyList<RigaGlossario> Voci
    {
        get => (IReadOnlyList<RigaGlossario>)GetValue(VociProperty);
        set => SetValue(VociProperty, value);
    }

    public CosaVuolDire()
    {
        // The template is assigned in the constructor, so a style that sets Template later would
        // replace it.
        Template = CostruisciTemplate();
        HorizontalAlignment = HorizontalAlignment.Stretch; // la colonna fissa la larghezza
        // Materiale di lettura, non un comando: non deve avere il fuoco.
        Focusable = false;
        // Invisibile finché la schermata non ha una voce.
        Visibility = Visibility.Collapsed;
    }

    private static void SchermataCambiata(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var cosa = (CosaVuolDire)d;
        var voci = Righe(e.NewValue as string);
        cosa.Voci = voci;
        // A screen with no entries, including an empty or null name, hides the whole control and
        // takes no space.
        cosa.Visibility = voci.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Le voci di questa schermata, già tradotte nella lingua dell'app.</summary>
    internal static List<RigaGlossario> Righe(string? schermata)
    {
        List<RigaGlossario> righe = new();
        foreach (var voce in Glossario.PerSchermata(schermata))
        {
            righe.Add(new RigaGlossario
            {
                Termine = Loc.T(voce.TermineIt, voce.TermineEn),
                Testo = Loc.T(voce.TestoIt, voce.TestoEn),
            });
        }
        return righe;
    }

    /// <summary>
    /// Espande + contenuto che scorre + le voci, costruiti in C#.
    /// </summary>
    private static ControlTemplate CostruisciTemplate()
    {
        var espander = new FrameworkElementFactory(typeof(Expander));
        espander.SetResourceReference(StyleProperty, "ComeFunziona"); // stesso banner del resto del pannello
        espander.SetValue(HeaderedContentControl.HeaderProperty, Loc.T("Cosa vuol dire ogni numero", "What each number means"));

        // Scorre in verticale entro `AltezzaMassima`.
        var scroll = new FrameworkElementFactory(typeof(ScrollViewer));
        scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        // Horizontal scrolling is off so that the text blocks wrap to the column width instead of
        // growing sideways.
        scroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        // The limit is set on the ScrollViewer and not on the control, so the Expander header
        // always stays visible and only the list scrolls.
        scroll.SetBinding(FrameworkElement.MaxHeightProperty, Legame(nameof(AltezzaMassima)));

        var elenco = new FrameworkElementFactory(typeof(ElencoDiRiquadri));
        elenco.SetBinding(ItemsControl.ItemsSourceProperty, Legame(nameof(Voci)));
        elenco.SetValue(ItemsControl.ItemTemplateProperty, ModelloRiga());

        scroll.AppendChild(elenco);
        espander.AppendChild(scroll);

        return new ControlTemplate(typeof(CosaVuolDire)) { VisualTree = espander };
    }

    private static DataTemplate ModelloRiga()
    {
        var riga = new FrameworkElementFactory(typeof(StackPanel));
        // The bottom margin of 14 separates one entry from the next.
        riga.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 14));

        var termine = new FrameworkElementFactory(typeof(TextBlock));
        termine.SetBinding(TextBlock.TextProperty, new Binding(nameof(RigaGlossario.Termine)));
        termine.SetValue(TextBlock.FontSizeProperty, 13.0);
        termine.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        termine.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        termine.SetResourceReference(TextBlock.ForegroundProperty, "AppInk");
        riga.AppendChild(termine);

        var testo = new FrameworkElementFactory(typeof(TextBlock));
        testo.SetBinding(TextBlock.TextProperty, new Binding(nameof(RigaGlossario.Testo)));
        testo.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 3, 0, 0));
        testo.SetValue(TextBlock.FontSizeProperty, 12.0);
        testo.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        testo.SetValue(TextBlock.LineHeightProperty, 18.0);
        testo.SetResourceReference(TextBlock.ForegroundProperty, "AppInk2");
        riga.AppendChild(testo);

        var modello = new DataTemplate(typeof(RigaGlossario)) { VisualTree = riga };
        // The template is sealed because it is built once and shared by all the rows.
        modello.Seal();
        return modello;
    }

    /// <summary>
    /// These bindings read the properties of the control that owns the template, so they work
    /// without any DataContext.
    /// </summary>
    private static Binding Legame(string proprieta) => new(proprieta)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
    };
}
