/*
 * Builds a showcase window that fills three named panels in code with sample area tiles, a sample
 * table and the icon set, using the shared styles and brushes from application resources. The
 * constructor runs the three fill steps after InitializeComponent, because they write into
 * TessereAree, TabellaProva and GrigliaIcone and look up styles with FindResource. Colours are
 * attached with SetResourceReference, so the two theme buttons can switch light and dark and every
 * sample repaints without being rebuilt.
 */
using System.Windows;
using BraleTra.Helpers;
using BraleTra.Services;
using Wpf.Ui.Controls;
using WpfControls = System.Windows.Controls;

namespace BraleTra.Views;

/// <summary>
/// La vetrina dei componenti: ogni pulsante, ogni lettera, ogni icona di
/// BraleTra su un'unica pagina, tutti allo stesso posto.
/// </summary>
public partial class CatalogoComponenti : Window
{
    public CatalogoComponenti()
    {
        // Must run first: it creates the named panels the fill methods add to.
        InitializeComponent();
        RiempiTessere();
        RiempiTabella();
        RiempiIcone();
    }

    /// <summary>
    /// Each click builds a new ThemeService and passes the theme key; nothing is kept between
    /// clicks.
    /// </summary>
    private void Chiaro_Click(object sender, RoutedEventArgs e) => new ThemeService().ApplicaSenzaSalvare("light");
    private void Scuro_Click(object sender, RoutedEventArgs e) => new ThemeService().ApplicaSenzaSalvare("dark");

    /// <summary>Una tessera colorata per ogni area, con la sua icona e il suo nome.</summary>
    private void RiempiTessere()
    {
        // Each entry gives the background brush key, the icon shown on the tile, and the label
        // placed under it.
        var colori = new (string chiave, SymbolRegular icona, string nome)[]
        {
            ("AreaTeal", SymbolRegular.DatabaseArrowUp24, "Backup"),
            ("AreaViola", SymbolRegular.ArrowCounterclockwise24, "Ripristino"),
            ("AreaBlu", SymbolRegular.ArrowDownload24, "Aggiornam."),
            ("AreaMagenta", SymbolRegular.ErrorCircle24, "Errori"),
            ("AreaArancio", SymbolRegular.Wrench24, "Riparazioni"),
            ("AreaVerde", SymbolRegular.Leaf24, "Energia"),
            ("AreaIndaco", SymbolRegular.Lightning24, "Prestazioni"),
            ("AreaArdesia", SymbolRegular.Desktop24, "Hardware"),
            ("AreaOro", SymbolRegular.Shield24, "Spazio"),
        };

        foreach (var (chiave, icona, nome) in colori)
        {
            var tessera = new WpfControls.ContentControl
            {
                Style = (Style)FindResource("Tf.TesseraArea"),
            };
            // A resource reference rather than a fixed brush, so the tile follows the current
            // theme after a switch.
            tessera.SetResourceReference(BackgroundProperty, chiave);
            Componenti.SetIcona(tessera, icona);

            // The right margin of 20 spaces the labelled tiles apart in the panel.
            var blocco = new WpfControls.StackPanel { Margin = new Thickness(0, 0, 20, 0) };
            blocco.Children.Add(tessera);
            var etichetta = new WpfControls.TextBlock { Text = nome, Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center, FontSize = 12 };
            // The label colour is also a resource reference, so it follows the theme.
            etichetta.SetResourceReference(WpfControls.TextBlock.ForegroundProperty, "Testo3");
            blocco.Children.Add(etichetta);

            TessereAree.Children.Add(blocco);
        }

        // E le misure delle tessere, dalla più grande alla più piccola.
        foreach (var chiave in new[] { "Tf.TesseraArea.52", "Tf.TesseraArea", "Tf.TesseraArea.36", "Tf.TesseraArea.32" })
        {
            // These size samples go straight into the same panel after the nine labelled blocks,
            // with no label.
            var tessera = new WpfControls.ContentControl
            {
                Style = (Style)FindResource(chiave),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            // The same colour and icon on every sample, so only the style's size differs between
            // them.
            tessera.SetResourceReference(BackgroundProperty, "AreaViola");
            Componenti.SetIcona(tessera, SymbolRegular.ArrowCounterclockwise24);
            TessereAree.Children.Add(tessera);
        }
    }

    /// <summary>La tabella a righe: proprio così avanzano in fila i controlli della diagnosi.</summary>
    private void RiempiTabella()
    {
        // Each row gives the title, the secondary text, the status text, the status badge's style
        // key and the size text; FindResource throws if a key is missing.
        var righe = new[]
        {
            ("Programma di esempio", "Editore di esempio", "Nella norma", "Tf.Stato.Ok", "412 MB"),
            ("Secondo programma", "Editore di esempio", "Da controllare", "Tf.Stato.Guarda", "1,2 GB"),
            ("Programma selezionato", "Editore di esempio", "Non letto", "Tf.Stato.Nd", "88 MB"),
            ("Altro programma", "Editore di esempio", "Nella norma", "Tf.Stato.Ok", "37 MB"),
        };
        foreach (var (titolo, tenue, stato, stile, peso) in righe)
        {
            var riga = new WpfControls.Grid();
            // The star widths 3, 2, 1.5 and 1 add up to 7.5, so the columns take 40%, about 27%,
            // 20% and about 13% of the row width.
            riga.ColumnDefinitions.Add(new() { Width = new GridLength(3, GridUnitType.Star) });
            riga.ColumnDefinitions.Add(new() { Width = new GridLength(2, GridUnitType.Star) });
            riga.ColumnDefinitions.Add(new() { Width = new GridLength(1.5, GridUnitType.Star) });
            riga.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

            var titoli = new WpfControls.StackPanel { Orientation = WpfControls.Orientation.Horizontal };
            var icona = new WpfControls.ContentControl { Style = (Style)FindResource("Tf.Tabella.IconaCella"), Margin = new Thickness(0, 0, 12, 0) };
            Componenti.SetIcona(icona, SymbolRegular.Document24);
            titoli.Children.Add(icona);
            titoli.Children.Add(new WpfControls.TextBlock { Text = titolo, Style = (Style)FindResource("Tf.Tabella.Cella.Titolo") });
            // With no Grid.SetColumn call, this panel stays in column 0.
            riga.Children.Add(titoli);

            var secondaria = new WpfControls.TextBlock { Text = tenue, Style = (Style)FindResource("Tf.Tabella.Cella.Tenue") };
            WpfControls.Grid.SetColumn(secondaria, 1);
            riga.Children.Add(secondaria);

            // The status style key comes from the row, so each badge takes its own look.
            var etichetta = new WpfControls.ContentControl
            {
                Content = stato,
                Style = (Style)FindResource(stile),
                VerticalAlignment = VerticalAlignment.Center,
            };
            WpfControls.Grid.SetColumn(etichetta, 2);
            riga.Children.Add(etichetta);

            var size = new WpfControls.TextBlock { Text = peso, Style = (Style)FindResource("Tf.Tabella.Cella.Numero") };
            WpfControls.Grid.SetColumn(size, 3);
            riga.Children.Add(size);

            // Un ListBox, come nelle pagine vere: ogni riga è un ListBoxItem.
            TabellaProva.Items.Add(new WpfControls.ListBoxItem { Content = riga });
        }
        // The index is zero-based, so the third row, "Programma selezionato", is shown selected.
        TabellaProva.SelectedIndex = 2;
    }

    /// <summary>Tutte le icone col loro nome, a grandezze e tratti naturali.</summary>
    private void RiempiIcone()
    {
        // Each name becomes part of a resource key such as "Tf.Punteggio.20.Filled".
        var nomi = new[] { "Punteggio", "Cura", "Sentinella", "Assistente", "DaGuardare",
            "SaluteDisco", "SpazioNascosto", "CopiaSalvataggio", "Accensione", "Logo" };
        foreach (var nome in nomi)
        {
            var blocco = new WpfControls.StackPanel { Margin = new Thickness(0, 0, 16, 16), Width = 92 };

            var doppia = new WpfControls.StackPanel { Orientation = WpfControls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center };
            // Le varianti piene si colorano d'accento, quelle a tratto col testo secondario.
            foreach (var taglia in new[] { "20.Regular", "20.Filled", "24.Regular" })
            {
                // "24.Regular" gets a 24-pixel box and both "20" variants get 20 pixels.
                var lato = taglia.StartsWith("24") ? 24 : 20;
                var prova = new System.Windows.Shapes.Path { Width = lato, Height = lato };
                // With no stretching, the geometry is drawn at its own size, and Width and Height
                // only reserve the box.
                prova.Stretch = System.Windows.Media.Stretch.None;
                prova.SnapsToDevicePixels = true;
                prova.Margin = new Thickness(2, 0, 2, 0);
                prova.VerticalAlignment = VerticalAlignment.Center;
                // A resource reference does not throw when the key is missing; the path just has
                // no geometry and draws nothing.
                prova.SetResourceReference(System.Windows.Shapes.Path.DataProperty, "Tf." + nome + "." + taglia);
                // Only keys containing "Filled" get "BluTesto"; the two others get "Testo2".
                prova.SetResourceReference(System.Windows.Shapes.Shape.FillProperty,
                    taglia.Contains("Filled") ? "BluTesto" : "Testo2");
                doppia.Children.Add(prova);
            }
            blocco.Children.Add(doppia);

            // The name under the three variants is the same string used to build their keys.
            var etichetta = new WpfControls.TextBlock { Text = nome, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0), FontSize = 12 };
            etichetta.SetResourceReference(WpfControls.TextBlock.ForegroundProperty, "Testo3");
            blocco.Children.Add(etichetta);

            GrigliaIcone.Children.Add(blocco);
        }
    }
}
