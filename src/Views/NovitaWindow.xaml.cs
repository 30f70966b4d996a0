/*
 * Builds the what's-new dialog entirely in code. A CorniceFinestra frame holds a body grid with a
 * phone image on the left and, on the right, a title, a short text and three icon rows, with the
 * Later and connect buttons below. Every way out goes through Chiudi, and only the connect button
 * sets CollegaScelto, so the caller reads that property once the dialog has closed. Loc.T picks
 * each text between Italian and English, and fonts and colours come from named resources.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Views;

/// <summary>
/// La finestra «Le novità di BraleTra»: l'immagine della prima pagina sul
/// telefono accanto alla spiegazione di tre novità, coi pulsanti «Più tardi»
/// e «Collega il telefono».
/// </summary>
public sealed class NovitaWindow : System.Windows.Window
{
    /// <summary>Vero se ha scelto «Collega il telefono».</summary>
    public bool CollegaScelto { get; private set; }

    public NovitaWindow()
    {
        Animazioni.AllApertura(this);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // When CurrentVersionText is null, the subtitle argument falls back to the fixed text 9.0.
        var cornice = new CorniceFinestra(this,
            Loc.T("Le novità di BraleTra", "What's new in BraleTra"),
            Loc.T("BraleTra {0}",
                "BraleTra {0}", AppUpdateService.CurrentVersionText ?? "9.0"),
            stileIcona: "Tf.Finestra.Icona.Info", icona: Wpf.Ui.Controls.SymbolRegular.Info24,
            larghezza: 600);
        // The frame's close button counts as declining, the same as Later.
        cornice.Chiudi.Click += (_, _) => Chiudi(false);

        var griglia = new System.Windows.Controls.Grid();
        griglia.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        // The first column sizes itself to the 172-pixel image plus its 24-pixel right margin, and
        // the star column gives the text all the remaining width.
        griglia.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

        var immagine = new System.Windows.Controls.Image
        {
            Width = 172,
            Stretch = System.Windows.Media.Stretch.Uniform,
            Margin = new Thickness(0, 0, 24, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            SnapsToDevicePixels = true,
        };
        // Building a BitmapImage from a pack URI can throw when the resource is not in the
        // assembly. The empty catch keeps the dialog usable with a blank image slot.
        try { immagine.Source = new BitmapImage(new Uri("pack://application:,,,/assets/novita-telefono.png")); }
        catch { /* immagine assente: la finestra resta com'è */ }
        // Uniform stretch scales the picture to 172 pixels wide, and high-quality scaling keeps
        // the downscaled picture sharp.
        RenderOptions.SetBitmapScalingMode(immagine, BitmapScalingMode.HighQuality);
        // Gives screen readers a name for the image, which has no text of its own.
        AutomationProperties.SetName(immagine,
            Loc.T("La prima pagina di BraleTra sul telefono", "The BraleTra home screen on a phone"));
        griglia.Children.Add(immagine);

        var testo = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        System.Windows.Controls.Grid.SetColumn(testo, 1);
        var titolo = new System.Windows.Controls.TextBlock
        {
            Text = Loc.T("BraleTra ora anche sul telefono", "BraleTra now on your phone too"),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
        };
        // Resource references, rather than fixed values, let size and colour follow later changes
        // to these named resources.
        titolo.SetResourceReference(System.Windows.Controls.TextBlock.FontSizeProperty, "CarattereTitoloSezione");
        titolo.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Testo1");
        testo.Children.Add(titolo);
        var corpo = new System.Windows.Controls.TextBlock
        {
            Text = Loc.T("Controlla il computer, ricevi gli avvisi e lancia pulizie e backup a distanza.", "Check your computer, get alerts, and start cleanups and backups remotely."),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            LineHeight = 22,
        };
        corpo.SetResourceReference(System.Windows.Controls.TextBlock.FontSizeProperty, "CarattereCorpo");
        corpo.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Testo2");
        testo.Children.Add(corpo);

        // Le tre novità, ciascuna con la sua icona a fianco.
        var righe = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        righe.Children.Add(Riga(Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle32,
            Loc.T("Riparazioni a semafori: ogni area dice cosa ha trovato, col pulsante per risolverlo.", "Color-coded Repairs: each area shows what it found, with a button to fix it.")));
        righe.Children.Add(Riga(Wpf.Ui.Controls.SymbolRegular.Ribbon24,
            Loc.T("Le medaglie: i traguardi delle buone abitudini, calcolati sul tuo computer.", "Medals: milestones for good habits, calculated on your computer.")));
        righe.Children.Add(Riga(Wpf.Ui.Controls.SymbolRegular.Rocket24,
            Loc.T("Più veloce: pagine che si aprono prima e controlli più leggeri.", "Faster: pages open sooner and checks are lighter.")));
        testo.Children.Add(righe);

        griglia.Children.Add(testo);
        cornice.Corpo.Children.Add(griglia);

        var piuTardi = cornice.Pulsante(Loc.T("Più tardi", "Later"), "Tf.Pulsante.Secondario");
        // IsCancel makes Escape act as Later, just as IsDefault below makes Enter choose the
        // connect button.
        piuTardi.IsCancel = true;
        piuTardi.Click += (_, _) => Chiudi(false);
        var collega = cornice.Pulsante(Loc.T("Collega il telefono", "Connect your phone"), "Tf.Pulsante.Principale",
            Wpf.Ui.Controls.SymbolRegular.Phone24);
        collega.Margin = new Thickness(10, 0, 0, 0);
        collega.IsDefault = true;
        // The flag is set before closing so it is already true when ShowDialog returns to the
        // caller.
        collega.Click += (_, _) => { CollegaScelto = true; Chiudi(true); };

        // Focus is given on Loaded because during construction the button is not yet part of a
        // shown window.
        Loaded += (_, _) => collega.Focus();
    }

    /// <summary>Una riga delle novità: l'icona simbolo col suo colore e la
    /// frase.</summary>
    private static System.Windows.Controls.Grid Riga(Wpf.Ui.Controls.SymbolRegular icona, string frase)
    {
        var g = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 10) };
        g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        // Top alignment plus a 1-pixel top margin lines the 18-point icon up with the first line
        // of text when the sentence wraps.
        var ic = new BraleTra.Controls.Icona { Symbol = icona, FontSize = 18, Margin = new Thickness(0, 1, 10, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top };
        ic.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "BluTesto");
        g.Children.Add(ic);
        var t = new System.Windows.Controls.TextBlock { Text = frase, TextWrapping = System.Windows.TextWrapping.Wrap };
        t.SetResourceReference(System.Windows.Controls.TextBlock.FontSizeProperty, "CarattereDidascalia");
        t.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Testo2");
        System.Windows.Controls.Grid.SetColumn(t, 1);
        g.Children.Add(t);
        return g;
    }

    private void Chiudi(bool risposta)
    {
        // Setting DialogResult closes the window and becomes ShowDialog's return value. It throws
        // InvalidOperationException when the window was opened with Show, so in that case the
        // window is simply closed.
        try { DialogResult = risposta; }
        catch (InvalidOperationException) { Close(); }
    }
}
