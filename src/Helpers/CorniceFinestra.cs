/*
 * Builds a borderless, transparent modal dialog frame in code around the Window it is given. A
 * styled ContentControl holds a header (icon, title, optional subtitle, close button), a body
 * panel and a footer with a left slot and a right row of buttons, and it becomes the window's
 * content. After construction, the body and footer are filled through Corpo, Paragrafo, Pulsante
 * and AzioneASinistra. Chiudi gets no click handler here. On Loaded the owning MainWindow, if any,
 * shows its veil, and on Closed the veil is removed. Once the content first renders, the visible
 * body text is passed to Annunci.Notifica.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;

namespace BraleTra.Helpers
{
    /// <summary>
    /// Telaietto delle finestre modali.
    /// Si monta da solo: titolo col suo segno, corpo, azioni sulla destra.
    /// </summary>
    internal sealed class CorniceFinestra
    {
        // Lo spazio trasparente attorno al telaietto, fuori dal contenuto.
        internal static readonly Thickness Margine = new Thickness(40, 28, 40, 56);

        /// <summary>
        /// Il simbolo che finisce nel cerchietto.
        /// </summary>
        internal static SymbolRegular SimboloNelCerchio(SymbolRegular icona) =>
            icona == (SymbolRegular)63038 ? (SymbolRegular)63033 : icona;

        public CorniceFinestra(Window finestra, string titolo, string sotto, string stileIcona,
                               SymbolRegular icona, double larghezza = 480)
        {
            finestra.Title = titolo;
            AutomationProperties.SetIsDialog(finestra, true);

            // Altrimenti una dialog WPF è rettangolo opaco
            finestra.WindowStyle = WindowStyle.None;
            // WPF accepts AllowsTransparency only together with WindowStyle.None, and the flag
            // cannot change once the window is shown, so this setup must run before Show.
            finestra.AllowsTransparency = true;
            finestra.Background = Brushes.Transparent;
            finestra.ResizeMode = ResizeMode.NoResize;
            finestra.ShowInTaskbar = false;
            // Only the height follows the content; the width is fixed below, so long body text
            // wraps inside larghezza instead of widening the window.
            finestra.SizeToContent = SizeToContent.Height;

            // The window is wider than the visible frame by the transparent margin: with the
            // default 480 it is 480 + 40 + 40 = 560.
            finestra.Width = larghezza + Margine.Left + Margine.Right;
            finestra.UseLayoutRounding = true;
            // Display formatting, layout rounding and pixel snapping together keep text and edges
            // on whole device pixels.
            TextOptions.SetTextFormattingMode(finestra, TextFormattingMode.Display);
            finestra.SnapsToDevicePixels = true;

            // If the resource is missing or is not a FontFamily, the window keeps its inherited
            // font.
            if (Application.Current?.TryFindResource("AppFontUI") is FontFamily appFont)
                finestra.FontFamily = appFont;

            var involucro = new ContentControl
            {
                Margin = Margine,
                Width  = larghezza,
            };
            // A resource reference is resolved dynamically: a missing key raises no error and only
            // leaves the element unstyled, and swapping the resource restyles it.
            involucro.SetResourceReference(FrameworkElement.StyleProperty, "Tf.Finestra");

            var pila = new StackPanel();
            involucro.Content = pila;

            // TRASCINA LA FINESTRA: la barra dei titoli non c'è, quindi si trascina dall'intestazione.
            var intestazioneRow = new Grid
            {
                Margin = new Thickness(24, 22, 14, 0),
                // NECESSARIO: una Grid senza sfondo non prende i click fuori dai suoi controlli, e il
                // DragMove qui sotto non scatterebbe sulla zona vuota dell'intestazione.
                Background = Brushes.Transparent,
            };
            intestazioneRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            intestazioneRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            intestazioneRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Button marks its own left press as handled, so a press on Chiudi does not bubble up
            // to this handler and start a drag.
            intestazioneRow.MouseLeftButtonDown += (_, e) =>
            {
                if (e.ChangedButton != MouseButton.Left) return;
                // DragMove throws InvalidOperationException if the left button is no longer down;
                // the empty catch turns that into a no-op.
                try { finestra.DragMove(); } catch { /* già in movimento */ }
            };

            var segno = new ContentControl
            {
                Margin = new Thickness(0, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            segno.SetResourceReference(FrameworkElement.StyleProperty, stileIcona);
            // SimboloNelCerchio swaps one specific symbol for another and passes every other
            // symbol through unchanged.
            Componenti.SetIcona(segno, SimboloNelCerchio(icona));
            intestazioneRow.Children.Add(segno);

            var etichette = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

            Titolo = new TextBlock { Text = titolo };
            Titolo.SetResourceReference(FrameworkElement.StyleProperty, "Tf.Finestra.Titolo");
            etichette.Children.Add(Titolo);

            // A null or whitespace subtitle adds no second line, so the title sits alone, centered
            // beside the icon.
            if (!string.IsNullOrWhiteSpace(sotto))
            {
                var sottoTitolo = new TextBlock { Text = sotto };
                sottoTitolo.SetResourceReference(FrameworkElement.StyleProperty, "Tf.Finestra.Sotto");
                etichette.Children.Add(sottoTitolo);
            }

            // The icon sits in Auto column 0 and the close button in Auto column 2 at the right
            // edge, while the labels in the Star column take whatever width remains.
            Grid.SetColumn(etichette, 1);
            intestazioneRow.Children.Add(etichette);

            Chiudi = new Button
            {
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(8, 0, 0, 0),
            };
            Chiudi.SetResourceReference(FrameworkElement.StyleProperty, "Tf.Pulsante.SoloIcona.Piccolo");
            Componenti.SetIcona(Chiudi, SymbolRegular.Dismiss24);
            // The same localized string serves as accessible name and tooltip, because the
            // icon-only button has no text content.
            var focolareChiudi = Loc.T("Chiudi", "Close");
            AutomationProperties.SetName(Chiudi, focolareChiudi);
            Chiudi.ToolTip = focolareChiudi;
            Grid.SetColumn(Chiudi, 2);
            intestazioneRow.Children.Add(Chiudi);

            pila.Children.Add(intestazioneRow);

            Corpo = new StackPanel { Margin = new Thickness(24, 16, 24, 22) };
            pila.Children.Add(Corpo);

            var pannelloFinestra = new Border();
            pannelloFinestra.SetResourceReference(FrameworkElement.StyleProperty, "Tf.Finestra.Piede");

            // With LastChildFill false, the last child added (PiedeSinistra) is not stretched over
            // the leftover space and keeps its natural width on the left.
            var pannelloPiede = new DockPanel { LastChildFill = false };

            PiedeDestra = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(PiedeDestra, Dock.Right);

            // Il controllo a sinistra del piede. VerticalAlignment=Center lo tiene a metà del piede.
            PiedeSinistra = new ContentControl
            {
                Focusable = false,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0),
            };
            DockPanel.SetDock(PiedeSinistra, Dock.Left);

            // PiedeDestra is added first, so it claims the right edge before PiedeSinistra docks
            // left.
            pannelloPiede.Children.Add(PiedeDestra);
            pannelloPiede.Children.Add(PiedeSinistra);
            pannelloFinestra.Child = pannelloPiede;
            pila.Children.Add(pannelloFinestra);

            finestra.Content = involucro;

            // Both handlers capture velata, so Closed removes the veil from the same window Loaded
            // found. Owner must be set before Loaded; with no owner, or one that is not a
            // MainWindow, no veil appears. Errors from the veil calls are swallowed so they never
            // block opening or closing.
            MainWindow? velata = null;
            finestra.Loaded += (_, _) =>
            {
                velata = finestra.Owner as MainWindow;
                try { velata?.MostraIlVelo(); } catch { }
            };
            finestra.Closed += (_, _) =>
            {
                try { velata?.TogliIlVelo(); } catch { }
            };

            // ContentRendered fires after the first render, so body content added after the
            // constructor but before showing is included in the announcement.
            finestra.ContentRendered += (_, _) => Annunci.Notifica(finestra, TestoDelCorpo());
        }

        /// <summary>Il testo del corpo, in fila: quello che Narratore dice quando la finestra si apre.</summary>
        internal string TestoDelCorpo()
        {
            var pezzi = new List<string>();
            // Only direct children of Corpo count: a TextBlock's Text, or a ContentControl whose
            // Content is a string. Nested panels and any non-Visible child add nothing. For
            // example, a visible "Save?" paragraph plus a collapsed "x" yields "Save?".
            foreach (System.Windows.UIElement c in Corpo.Children)
            {
                if (c.Visibility != Visibility.Visible) continue;
                string testo = c switch
                {
                    TextBlock t => t.Text,
                    ContentControl cc when cc.Content is string s => s,
                    _ => ""
                };
                // Each piece is trimmed and the pieces are joined with single spaces; an empty
                // body returns an empty string.
                if (!string.IsNullOrWhiteSpace(testo)) pezzi.Add(testo.Trim());
            }
            return string.Join(" ", pezzi);
        }

        public StackPanel Corpo { get; }

        public ContentControl PiedeSinistra { get; }

        public StackPanel PiedeDestra { get; }

        public Button Chiudi { get; }

        public TextBlock Titolo { get; }

        /// <summary>Un paragrafo nel corpo, già col suo stile.</summary>
        public TextBlock Paragrafo(string testo, double sotto = 0)
        {
            // A null text becomes empty; sotto only adds spacing below the paragraph.
            var t = new TextBlock
            {
                Text   = testo ?? "",
                Margin = new Thickness(0, 0, 0, sotto),
            };
            t.SetResourceReference(FrameworkElement.StyleProperty, "Tf.Finestra.Testo");
            Corpo.Children.Add(t);
            return t;
        }

        /// <summary>
        /// Buttons line up left to right in call order. Only the first has no margin and each later
        /// one gets 10 on its left, so the first call ends up leftmost.
        /// </summary>
        public Button Pulsante(string testo, string stile, SymbolRegular icona = SymbolRegular.Empty)
        {
            var b = new Button
            {
                Content  = testo,
                MinWidth = 96,
            };
            b.SetResourceReference(FrameworkElement.StyleProperty, stile);
            // The default SymbolRegular.Empty means the button gets no icon.
            if (icona != SymbolRegular.Empty) Componenti.SetIcona(b, icona);
            if (PiedeDestra.Children.Count > 0)
                b.Margin = new Thickness(10, 0, 0, 0);
            PiedeDestra.Children.Add(b);
            return b;
        }

        // Il pulsante a sinistra del piede. Fantasma di serie
        // — un'azione opzionale, non si ruba l'occhio all'azione principale
        public Button AzioneASinistra(string testo, SymbolRegular icona)
        {
            var b = new Button { Content = testo };
            b.SetResourceReference(FrameworkElement.StyleProperty, "Tf.Pulsante.Fantasma");
            if (icona != SymbolRegular.Empty) Componenti.SetIcona(b, icona);
            // The slot holds a single control, so a second call replaces the previous left action.
            PiedeSinistra.Content = b;
            return b;
        }
    }
}
