using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace BraleTra.Helpers
{
    /// <summary>
    /// Contrassegna un campo da <b>inserire o scegliere</b> prima che il passaggio possa
    /// partire: un anello attorno al campo, che si toglie appena lo si compila.
    /// </summary>
    public static class CampoDaCompletare
    {
        /// <summary>Il nome del campo, con cui lo si cerca e lo si accende.</summary>
        public static readonly DependencyProperty CampoProperty =
            DependencyProperty.RegisterAttached("Campo", typeof(string), typeof(CampoDaCompletare),
                new PropertyMetadata(""));

        /// <summary>
        /// Acceso — il campo mostra il suo contrassegno finché non lo si compila.
        /// </summary>
        public static readonly DependencyProperty AccesoProperty =
            DependencyProperty.RegisterAttached("Acceso", typeof(bool), typeof(CampoDaCompletare),
                new PropertyMetadata(false, OnAccesoCambiato));

        /// <summary>Gli anelli accesi, campo per campo.</summary>
        private static readonly Dictionary<FrameworkElement, AnelloAdorner> Accesi = new();

        public static void SetCampo(DependencyObject d, string? value) => d.SetValue(CampoProperty, value);
        public static string? GetCampo(DependencyObject d) => (string?)d.GetValue(CampoProperty);
        public static void SetAcceso(DependencyObject d, bool value) => d.SetValue(AccesoProperty, value);
        public static bool GetAcceso(DependencyObject d) => (bool)d.GetValue(AccesoProperty);

        /// <summary>
        /// Every Acceso change adds or removes the ring, so clearing the property is how the
        /// handlers below switch it off.
        /// </summary>
        private static void OnAccesoCambiato(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement el) return;
            if ((bool)e.NewValue) Accendi(el);
            else Spegni(el);
        }

        /// <summary>
        /// Ci mette davanti l'<b>adorner</b> — un anello che sta <i>sopra</i> il campo, fuori
        /// dal suo layout — e porta il campo in vista.
        /// </summary>
        private static void Accendi(FrameworkElement el)
        {
            // A field already ringed is not ringed twice.
            if (Accesi.ContainsKey(el)) return;
            // A field that already holds text is switched straight back off, without a ring.
            if (GiaCompilato(el)) { el.SetValue(AccesoProperty, false); return; }
            var layer = AdornerLayer.GetAdornerLayer(el);
            // Without an adorner layer there is nothing to draw on yet.
            if (layer is null)
            {
                // Non ancora visuale — lo si accende col primo Loaded.
                if (!el.IsLoaded)
                {
                    // The handler removes itself, so it runs on the first Loaded only, and
                    // rechecks Acceso in case it was cleared meanwhile.
                    RoutedEventHandler? sulCarico = null;
                    sulCarico = (_, _) =>
                    {
                        el.Loaded -= sulCarico;
                        if (GetAcceso(el)) Accendi(el);
                    };
                    el.Loaded += sulCarico;
                }
                // A loaded element still lacking a layer is left unringed, with no retry.
                return;
            }
            var anello = new AnelloAdorner(el);
            layer.Add(anello);
            Accesi[el] = anello;
            // Listening starts only once the ring exists, so Spegni has a matching unsubscribe.
            AscoltaIlRiempimento(el, true);
            el.Unloaded -= SuScarico;
            el.Unloaded += SuScarico;
            // Deferred to Loaded priority so layout is done before scrolling; failures are
            // ignored.
            el.Dispatcher.BeginInvoke(new Action(() => { try { el.BringIntoView(); } catch { } }), DispatcherPriority.Loaded);
        }

        private static void Spegni(FrameworkElement el)
        {
            // Unsubscribing runs even when no ring was recorded; removing an absent handler does
            // nothing.
            AscoltaIlRiempimento(el, false);
            el.Unloaded -= SuScarico;
            if (!Accesi.TryGetValue(el, out var anello)) return;
            Accesi.Remove(el);
            // The layer is looked up again because the element may have moved or left the tree.
            try { AdornerLayer.GetAdornerLayer(el)?.Remove(anello); } catch { }
        }

        /// <summary>
        /// Un campo si toglie il suo contrassegno appena lo si riempie — non ha senso tenerlo
        /// acceso mentre si sta compilando proprio lui. Selezioni, pulsanti e il resto:
        /// basta sceglierli, premerli o toccarli.
        /// </summary>
        private static void AscoltaIlRiempimento(FrameworkElement el, bool ascolta)
        {
            // Order matters: PasswordBox is tested before Selector and ToggleButton, and anything
            // else falls back to a mouse press.
            switch (el)
            {
                case TextBox t:
                    if (ascolta) t.TextChanged += SuTestoCambiato; else t.TextChanged -= SuTestoCambiato;
                    break;
                case PasswordBox p:
                    if (ascolta) p.PasswordChanged += SuPasswordCambiata; else p.PasswordChanged -= SuPasswordCambiata;
                    break;
                case Selector s:
                    if (ascolta) s.SelectionChanged += SuSelezioneCambiata; else s.SelectionChanged -= SuSelezioneCambiata;
                    break;
                case ToggleButton b:
                    if (ascolta) b.Click += SuPremuto; else b.Click -= SuPremuto;
                    break;
                default:
                    if (ascolta) el.PreviewMouseDown += SuTocco; else el.PreviewMouseDown -= SuTocco;
                    break;
            }
        }

        private static void SuScarico(object s, RoutedEventArgs e)
        {
            if (s is not FrameworkElement el) return;
            Spegni(el);
            el.Loaded -= SuRicarico;
            el.Loaded += SuRicarico;
        }
        private static void SuRicarico(object s, RoutedEventArgs e)
        {
            if (s is not FrameworkElement el) return;
            el.Loaded -= SuRicarico;
            if (GetAcceso(el)) Accendi(el);
        }

        private static void SuTestoCambiato(object s, TextChangedEventArgs e)
        {
            // Whitespace-only text does not count as filled.
            if (s is TextBox t && t.Text.Trim().Length > 0) t.SetValue(AccesoProperty, false);
        }
        private static void SuPasswordCambiata(object s, RoutedEventArgs e)
        {
            if (s is PasswordBox p && p.Password.Length > 0) p.SetValue(AccesoProperty, false);
        }
        /// <summary>
        /// Any selection change clears the mark, even one that clears the selection.
        /// </summary>
        private static void SuSelezioneCambiata(object s, SelectionChangedEventArgs e)
            => (s as DependencyObject)?.SetValue(AccesoProperty, false);
        private static void SuPremuto(object s, RoutedEventArgs e)
            => (s as DependencyObject)?.SetValue(AccesoProperty, false);
        private static void SuTocco(object s, MouseButtonEventArgs e)
            => (s as DependencyObject)?.SetValue(AccesoProperty, false);

        /// <summary>Già compilato: il contrassegno non si mostra e basta.</summary>
        private static bool GiaCompilato(FrameworkElement el) => el switch
        {
            TextBox t => t.Text.Trim().Length > 0,
            PasswordBox p => p.Password.Length > 0,
            _ => false
        };

        /// <summary>
        /// Accende i campi marcati sotto <paramref name="radice"/> il cui nome è fra
        /// <paramref name="nomi"/>, e spegne tutti gli altri.
        /// </summary>
        public static void AccendiCampi(FrameworkElement? radice, IEnumerable<string>? nomi)
        {
            if (radice is null) return;
            // Names match exactly and case-sensitively; null names switch every marked field off.
            var cercato = new HashSet<string>(nomi ?? [], StringComparer.Ordinal);
            foreach (var campo in Marcati(radice))
            {
                var campoNome = GetCampo(campo) ?? "";
                // Fields with an empty name are always switched off.
                var acceso = campoNome.Length > 0 && cercato.Contains(campoNome);
                // Only actual changes are written, avoiding needless ring rebuilds.
                if (GetAcceso(campo) != acceso) SetAcceso(campo, acceso);
            }
        }

        /// <summary>Il campo di una finestra col suo nome — per portarcisi davanti da fuori.</summary>
        public static FrameworkElement? Trova(FrameworkElement? radice, string campo)
        {
            // An empty name never matches, so unnamed fields cannot be found.
            if (radice is null || string.IsNullOrEmpty(campo)) return null;
            foreach (var el in Marcati(radice))
                if (string.Equals(GetCampo(el), campo, StringComparison.Ordinal))
                    return el;
            return null;
        }

        /// <summary>
        /// Depth-first, with the node itself before its descendants.
        /// </summary>
        private static IEnumerable<FrameworkElement> Marcati(DependencyObject nodo)
        {
            if (nodo is null) yield break;
            if (nodo is FrameworkElement f && !string.IsNullOrEmpty(GetCampo(f))) yield return f;
            // Prima i figli visuali; quelli logici solo se di visuali non ce ne sono.
            var figli = nodo is System.Windows.Media.Media3D.Visual3D || nodo is System.Windows.Media.Visual
                ? VisualTreeHelper.GetChildrenCount(nodo) : 0;
            // Visual children are preferred; the logical tree is walked only when there are none,
            // so content not yet templated is still reached.
            if (figli > 0)
            {
                for (var i = 0; i < figli; i++)
                    foreach (var trovato in Marcati(VisualTreeHelper.GetChild(nodo, i)))
                        yield return trovato;
                yield break;
            }
            foreach (var figlio in LogicalTreeHelper.GetChildren(nodo))
                if (figlio is DependencyObject el)
                    foreach (var trovato in Marcati(el))
                        yield return trovato;
        }

        /// <summary>
        /// L'adorner: un bordo pieno attorno al campo — e una cornice più larga,
        /// trasparente, che ne fa da alone. Non prende il cursore.
        /// </summary>
        private sealed class AnelloAdorner : Adorner
        {
            private const double Raggio = 12;
            private const double Fuori = 3;

            public AnelloAdorner(UIElement adornato) : base(adornato)
            {
                // The ring lets clicks through to the field underneath.
                IsHitTestVisible = false;
                // The flash is skipped when Movimento.Attive is false.
                if (!Movimento.Attive) return;
                // Solo all'apertura — tre lampi e finita (FillBehavior.Stop).
                var lampo = new DoubleAnimation(1.0, 0.45, TimeSpan.FromMilliseconds(700))
                {
                    AutoReverse = true,
                    RepeatBehavior = new RepeatBehavior(3),
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                    FillBehavior = FillBehavior.Stop
                };
                // FillBehavior.Stop returns opacity to 1 after the three pulses.
                BeginAnimation(OpacityProperty, lampo);
            }

            // "AreaVivo", se no "AppAccent", se no un blu.
            private Brush Colore() =>
                AdornedElement is FrameworkElement f && f.TryFindResource("AreaVivo") is Brush b ? b
                : AdornedElement as FrameworkElement is { } g
                  && g.TryFindResource("AppAccent") is Brush a2 ? a2
                : new SolidColorBrush(Color.FromRgb(67, 99, 212));

            protected override void OnRender(DrawingContext dc)
            {
                var ampiezza = AdornedElement.RenderSize;
                // Nothing is drawn before the field has a size.
                if (ampiezza.Width <= 0 || ampiezza.Height <= 0) return;
                var colore = Colore();
                // The wide, faint halo is drawn first, 3 units outside the field, so the solid
                // border sits on top of it.
                var alone = new Pen(colore, 5) { Brush = Trasparente(colore, 0.22) };
                dc.DrawRoundedRectangle(null, alone,
                    new Rect(-Fuori, -Fuori, ampiezza.Width + 2 * Fuori, ampiezza.Height + 2 * Fuori),
                    Raggio + 3, Raggio + 3);
                var bordo = new Pen(colore, 2);
                dc.DrawRoundedRectangle(null, bordo,
                    new Rect(-1, -1, ampiezza.Width + 2, ampiezza.Height + 2),
                    Raggio, Raggio);
            }

            /// <summary>
            /// The brush is copied so the shared resource's opacity is never altered; the copy is
            /// frozen.
            /// </summary>
            private static Brush Trasparente(Brush b, double opacita)
            {
                if (b is SolidColorBrush colore)
                {
                    var copia = new SolidColorBrush(colore.Color) { Opacity = opacita };
                    copia.Freeze();
                    return copia;
                }
                var copia2 = b.Clone();
                copia2.Opacity = opacita;
                copia2.Freeze();
                return copia2;
            }
        }
    }
}
