using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BraleTra.Helpers;

namespace BraleTra.Controls
{
    /// <summary>
    /// Elenco di voci con cui l'utente decide l'ordine e quali voci
    /// mostrare.
    ///
    /// Ogni voce è una riga con, da sinistra, una presa col simbolo
    /// "Riordina", la casella per mostrarla o nasconderla (se la voce lo
    /// permette) e il nome. Si sposta trascinandone la riga oppure da
    /// tastiera con Ctrl+Su e Ctrl+Giù sulla riga che ha il fuoco: così la
    /// modifica è raggiungibile da chi non usa il puntatore e si ascolta col
    /// lettore di schermo attraverso il nome accessibile della riga.
    ///
    /// Il controllo mantiene in memoria la forma attuale (ordine e voci
    /// nascoste); chi lo ospita la legge e la salva quando gli eventi lo
    /// segnalano.
    /// </summary>
    public sealed class ElencoRiordinabile : UserControl
    {
        /// <summary>
        /// Custom drag format, so DragOver and Drop only accept data that one of these rows
        /// started; anything else gets no Move effect and no reordering.
        /// </summary>
        private const string FormatoTrascinamento = "BraleTra.VoceRiordinabile";

        private readonly StackPanel _righe = new StackPanel();
        private IReadOnlyList<VoceRiordinabile> _voci = System.Array.Empty<VoceRiordinabile>();
        private List<string> _ordine = new List<string>();
        private string _nascoste = "";

        // Trascinamento: dove si è presa la riga, quale riga si sta
        // attraversando e da che parte sta il segno di dove andrà a finire.
        private Point _puntoDiPresa;
        private Border? _rigaInPresa;
        private Border? _rigaSegnata;
        private bool _segnoSotto;

        /// <summary>La forma è cambiata: ordine fra le voci.</summary>
        public event System.Action<string>? OrdineCambiato;

        /// <summary>Una voce è stata mostrata o nascosta.</summary>
        public event System.Action<string, bool>? NascostaCambiata;

        public ElencoRiordinabile()
        {
            Content = _righe;
            Focusable = false;
        }

        /// <summary>
        /// Mostra le voci nella forma data dalle impostazioni.
        /// </summary>
        public void Imposta(IReadOnlyList<VoceRiordinabile> voci, string? ordineSalvato, string? nascosteSalvate)
        {
            _voci = voci ?? System.Array.Empty<VoceRiordinabile>();
            // The saved order is reconciled against the keys actually offered; Ridisegna still
            // skips any key in _ordine that has no matching item.
            _ordine = PersonalizzazioneCruscotto.Ordina(_voci.Select(v => v.Chiave).ToList(), ordineSalvato);
            _nascoste = nascosteSalvate ?? "";
            // Passing null as the focus key: a fresh load moves focus to no row.
            Ridisegna(null);
        }

        /// <summary>L'ordine attuale, nella forma da mettere nelle impostazioni.</summary>
        public string Ordine => PersonalizzazioneCruscotto.Serializza(_ordine);

        // --- Disegno --------------------------------------------------

        /// <summary>
        /// Ridisegna l'elenco rispettando l'ordine corrente; le righe si
        /// rimpiazzano tutte. Dopo uno spostamento si rimette il fuoco sulla
        /// riga spostata, perché quella di prima non c'è più.
        /// </summary>
        private void Ridisegna(string? chiaveDaRimettereAFuoco)
        {
            // Every row is rebuilt, so stale references to an old drag or drop marker must be
            // dropped with it.
            _righe.Children.Clear();
            _rigaInPresa = null;
            _rigaSegnata = null;

            for (var i = 0; i < _ordine.Count; i++)
            {
                var voce = _voci.FirstOrDefault(v => string.Equals(v.Chiave, _ordine[i], System.StringComparison.OrdinalIgnoreCase));
                // A key in the order with no item behind it is skipped without a row, but it still
                // counts in _ordine.Count for the "position i of n" name.
                if (voce is null) continue;

                var riga = Riga(voce, i);
                _righe.Children.Add(riga);

                if (chiaveDaRimettereAFuoco is not null &&
                    string.Equals(voce.Chiave, chiaveDaRimettereAFuoco, System.StringComparison.OrdinalIgnoreCase))
                    riga.Dispatcher.BeginInvoke(new System.Action(() => riga.Focus()),
                        System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        private Border Riga(VoceRiordinabile voce, int indice)
        {
            var grigla = new Grid();
            grigla.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grigla.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grigla.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // La presa del trascinamento: puramente decorativa, l'intera
            // riga è la maniglia.
            var maniglia = new Icona
            {
                Symbol = Wpf.Ui.Controls.SymbolRegular.ArrowMove24,
                FontSize = 16,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 8, 0),
                Cursor = Cursors.SizeAll,
                ToolTip = Loc.T("Trascina per riordinare (da tastiera: Ctrl+Su e Ctrl+Giù)",
                                "Drag to reorder (keyboard: Ctrl+Up and Ctrl+Down)")
            };
            maniglia.SetResourceReference(ForegroundProperty, "AppInk3");
            Grid.SetColumn(maniglia, 0);
            grigla.Children.Add(maniglia);

            // Hidden-state is looked up by key in the serialized string, so a row shows as checked
            // unless its key is listed there.
            var mostrata = !PersonalizzazioneCruscotto.Nascosta(_nascoste, voce.Chiave);
            var casella = new CheckBox
            {
                IsChecked = mostrata,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                MinWidth = 0,
                Visibility = voce.Nascondibile ? Visibility.Visible : Visibility.Hidden,
                ToolTip = Loc.T("Mostra o nascondi", "Show or hide")
            };
            AutomationProperties.SetName(casella, Loc.T("Mostra {0}", "Show {0}", voce.Titolo));
            casella.Checked += (_, _) =>
            {
                var nascosta = casella.IsChecked != true;
                _nascoste = PersonalizzazioneCruscotto.ConNascosta(_nascoste, voce.Chiave, nascosta);
                NascostaCambiata?.Invoke(voce.Chiave, nascosta);
            };
            casella.Unchecked += (_, _) =>
            {
                // Checked and Unchecked share the same logic; the state is read from the box
                // rather than inferred from which event fired.
                var nascosta = casella.IsChecked != true;
                _nascoste = PersonalizzazioneCruscotto.ConNascosta(_nascoste, voce.Chiave, nascosta);
                NascostaCambiata?.Invoke(voce.Chiave, nascosta);
            };
            Grid.SetColumn(casella, 1);
            grigla.Children.Add(casella);

            var titolo = new TextBlock
            {
                Text = voce.Titolo,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            titolo.SetResourceReference(TextBlock.FontSizeProperty, "Text13");
            titolo.SetResourceReference(TextBlock.ForegroundProperty, "AppInk");
            Grid.SetColumn(titolo, 2);
            grigla.Children.Add(titolo);

            var riga = new RigaPremibile
            {
                ComeVoceDiElenco = true,
                Tag = voce.Chiave,
                Child = grigla,
                Padding = new Thickness(6, 5, 8, 5),
                Margin = new Thickness(0, 0, 0, 2),
                BorderThickness = new Thickness(0, 2, 0, 2),
                BorderBrush = Brushes.Transparent,
                Background = Brushes.Transparent,
                Focusable = true,
                AllowDrop = true,
                Cursor = Cursors.Arrow
            };
            riga.SetResourceReference(Border.CornerRadiusProperty, "RaggioM");
            riga.SetResourceReference(FrameworkElement.FocusVisualStyleProperty, "AccentFocusVisual");

            // The position is baked into the name at draw time; it stays correct only because
            // every move calls Ridisegna.
            AutomationProperties.SetName(riga, Loc.T(
                "{0}, posizione {1} di {2}. Trascina per riordinare, oppure Ctrl+Su e Ctrl+Giù.",
                "{0}, position {1} of {2}. Drag to reorder, or Ctrl+Up and Ctrl+Down.",
                voce.Titolo, indice + 1, _ordine.Count));

            riga.MouseEnter += (_, _) =>
            {
                // No hover highlight while a row is held, so it does not compete with the drop
                // marker.
                if (_rigaInPresa is null)
                    riga.SetResourceReference(Border.BackgroundProperty, "AppCardHi");
            };
            // Background is restored to Transparent on every leave, even after a highlight was
            // skipped.
            riga.MouseLeave += (_, _) => riga.Background = Brushes.Transparent;

            // Il trascinamento: si prende la riga dovunque, la casella
            // d'accanto è il solo pezzo che non trascina.
            riga.PreviewMouseLeftButtonDown += (_, e) =>
            {
                // A press that starts inside the checkbox never arms a drag, so clicking the box
                // only toggles it.
                if (e.OriginalSource is DependencyObject d && DentroCasella(d, casella)) return;
                _puntoDiPresa = e.GetPosition(this);
                _rigaInPresa = riga;
            };

            riga.PreviewMouseMove += (_, e) =>
            {
                if (!ReferenceEquals(_rigaInPresa, riga) || e.LeftButton != MouseButtonState.Pressed) return;

                // Sotto una certa distanza non è un trascinamento: la riga
                // non si muove.
                var lavori = e.GetPosition(this) - _puntoDiPresa;
                if (System.Math.Abs(lavori.X) < SystemParameters.MinimumHorizontalDragDistance &&
                    System.Math.Abs(lavori.Y) < SystemParameters.MinimumVerticalDragDistance) return;

                // DoDragDrop blocks until the drop ends, so the finally always restores opacity,
                // clears the hold and removes the marker, even when the drop is cancelled or
                // outside.
                riga.Opacity = 0.45;
                try
                {
                    DragDrop.DoDragDrop(riga, new DataObject(FormatoTrascinamento, voce.Chiave), DragDropEffects.Move);
                }
                finally
                {
                    riga.Opacity = 1;
                    _rigaInPresa = null;
                    TogliSegno();
                }
            };

            // A release without enough movement disarms the row, so a later move with the button
            // down does not start a stale drag.
            riga.PreviewMouseLeftButtonUp += (_, _) => _rigaInPresa = null;

            riga.DragOver += (_, e) =>
            {
                if (!e.Data.GetDataPresent(FormatoTrascinamento))
                {
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                    return;
                }
                e.Effects = DragDropEffects.Move;
                // The drop side is decided by the pointer's half: below the midpoint means "after
                // this row".
                var sotto = e.GetPosition(riga).Y > riga.ActualHeight / 2;
                Segna(riga, sotto);
                e.Handled = true;
            };

            riga.DragLeave += (_, _) =>
            {
                if (ReferenceEquals(_rigaSegnata, riga)) TogliSegno();
            };

            riga.Drop += (_, e) =>
            {
                if (!e.Data.GetDataPresent(FormatoTrascinamento)) return;
                var presa = e.Data.GetData(FormatoTrascinamento) as string ?? "";
                var sotto = e.GetPosition(riga).Y > riga.ActualHeight / 2;
                TogliSegno();

                var a = _ordine.FindIndex(k => string.Equals(k, voce.Chiave, System.StringComparison.OrdinalIgnoreCase));
                var da = _ordine.FindIndex(k => string.Equals(k, presa, System.StringComparison.OrdinalIgnoreCase));
                // Either key missing (an empty or unknown payload) means nothing is moved.
                if (a < 0 || da < 0) return;

                // The target is computed before removal; when the source sits above it, removing
                // it shifts everything up by one. Example: moving index 1 to below row 3 gives 4,
                // then 3.
                var nuovo = sotto ? a + 1 : a;
                if (da < nuovo) nuovo--;
                Sposta(presa, nuovo);
                e.Handled = true;
            };

            // Il ripiego da tastiera: su una riga che ha il fuoco, Ctrl+Su e
            // Ctrl+Giù la spostano.
            riga.KeyDown += (_, e) =>
            {
                // Without Ctrl the keys pass through, so plain arrows still navigate normally.
                if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
                var indiceAttuale = _ordine.FindIndex(k =>
                    string.Equals(k, voce.Chiave, System.StringComparison.OrdinalIgnoreCase));

                if (e.Key == Key.Up && indiceAttuale > 0)
                {
                    Sposta(voce.Chiave, indiceAttuale - 1);
                    e.Handled = true;
                }
                else if (e.Key == Key.Down && indiceAttuale >= 0 && indiceAttuale < _ordine.Count - 1)
                {
                    Sposta(voce.Chiave, indiceAttuale + 1);
                    e.Handled = true;
                }
            };

            return riga;
        }

        private static bool DentroCasella(DependencyObject d, CheckBox casella)
        {
            while (d is not null)
            {
                if (ReferenceEquals(d, casella)) return true;
                // Content elements such as Run are not Visuals, so for them the walk climbs the
                // logical tree; VisualTreeHelper would throw on them.
                d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        // --- Spostamento ---------------------------------------------

        /// <summary>
        /// Mette la voce nel punto richiesto e ridisegna, tenendo il fuoco
        /// su di lei; se l'ordine è cambiato lo annuncia con
        /// <see cref="OrdineCambiato"/>.
        /// </summary>
        internal void Sposta(string chiave, int nuovoIndice)
        {
            var prova = PersonalizzazioneCruscotto.SpostaA(_ordine, chiave, nuovoIndice);
            // A drop onto its own position yields the same sequence; then nothing is redrawn and
            // no event fires.
            if (prova.SequenceEqual(_ordine, System.StringComparer.OrdinalIgnoreCase)) return;

            _ordine = prova;
            Ridisegna(chiave);
            OrdineCambiato?.Invoke(Ordine);
        }

        private void Segna(Border riga, bool sotto)
        {
            // DragOver fires continuously, so the brush is rebuilt only when the row or side
            // changes.
            if (ReferenceEquals(_rigaSegnata, riga) && _segnoSotto == sotto) return;

            TogliSegno();
            _rigaSegnata = riga;
            _segnoSotto = sotto;

            // Un filo del colore d'accento nel punto in cui la riga andrà a
            // finire.
            var colore = TryFindResource("AppAccent") as Brush ?? Brushes.DodgerBlue;
            // A non-solid accent brush has no single colour, so DodgerBlue is used for the stops.
            var pieno = colore is SolidColorBrush p ? p.Color : Colors.DodgerBlue;
            // A vertical hard-split gradient on a 2-px top and bottom border colours only one
            // edge: top for "before", bottom for "after".
            riga.BorderBrush = new LinearGradientBrush(
                new GradientStopCollection
                {
                    new GradientStop(sotto ? Colors.Transparent : pieno, 0),
                    new GradientStop(sotto ? Colors.Transparent : pieno, 0.5),
                    new GradientStop(sotto ? pieno : Colors.Transparent, 0.5),
                    new GradientStop(sotto ? pieno : Colors.Transparent, 1)
                },
                new Point(0, 0), new Point(0, 1));
        }

        private void TogliSegno()
        {
            if (_rigaSegnata is not null)
                _rigaSegnata.BorderBrush = Brushes.Transparent;
            _rigaSegnata = null;
        }
    }
}
