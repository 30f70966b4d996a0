using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BraleTra.Helpers
{
    /// <summary>
    /// Barra che corre da sinistra a destra e riparte, in loop
    /// fino a quando la proprietà Corre è true.
    ///
    /// Uso in XAML:
    /// &lt;Border helpers:CorsaDellaBarra.Corre="{Binding IsBusy}" .../&gt;
    /// </summary>
    public static class CorsaDellaBarra
    {
        // La durata di un giro.
        internal static readonly TimeSpan Ciclo = TimeSpan.FromSeconds(2);

        // Fattore di velocità dell'animazione.
        internal const double VelocitaDiWindows = 1.0;

        // La corsa di un segmento: ampiezza, partenza, arrivo, attesa iniziale e fine dell'attacco.
        // Il secondo segmento (velo2) è più largo e parte in ritardo.
        internal static (double Ampiezza, double Partenza, double Arrivo,
                         TimeSpan Fissa, TimeSpan In) Corsa(double largo, bool secondo) =>
            secondo
                ? (largo * 0.6, -largo * 0.6 * 1.5, largo * 0.6 * 1.66,
                   TimeSpan.FromSeconds(0.75), TimeSpan.FromSeconds(2))
                : (largo * 0.4, -largo * 0.4, largo * 0.4 * 3,
                   TimeSpan.Zero, TimeSpan.FromSeconds(1.5));

        // Il raggio del ritaglio: quello del segmento, ma non oltre metà dell'altezza.
        internal static double RaggioDelRitaglio(CornerRadius delSegmento, double alto) =>
            Math.Min(delSegmento.TopLeft, alto / 2);

        // La curva dell'attacco.
        private static readonly KeySpline Curva = Congelata(new KeySpline(0.4, 0, 0.6, 1));

        // Congelata: la spline non cambia più.
        private static KeySpline Congelata(KeySpline k) { k.Freeze(); return k; }

        public static readonly DependencyProperty CorreProperty =
            DependencyProperty.RegisterAttached(
                "Corre",
                typeof(bool),
                typeof(CorsaDellaBarra),
                new PropertyMetadata(false, QuandoCambia));

        /// <summary>
        /// The cast assumes the value is a bool, which the registration guarantees.
        /// </summary>
        public static bool GetCorre(DependencyObject o) => (bool)o.GetValue(CorreProperty);
        public static void SetCorre(DependencyObject o, bool v) => o.SetValue(CorreProperty, v);

        /* -------------------------- plumbing privato -------------------------- */

        // Il momento della partenza, in tick di Stopwatch.
        private static readonly DependencyProperty PartenzaProperty =
            DependencyProperty.RegisterAttached(
                "Partenza", typeof(long), typeof(CorsaDellaBarra), new PropertyMetadata(0L));

        // La larghezza per cui l'animazione è stata fatta.
        private static readonly DependencyProperty LarghezzaProperty =
            DependencyProperty.RegisterAttached(
                "Larghezza", typeof(double), typeof(CorsaDellaBarra), new PropertyMetadata(-1.0));

        private static void QuandoCambia(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // Only FrameworkElements can be animated. Any other target is ignored.
            if (o is not FrameworkElement barra) return;

            // Il binario è il padre reale della barra.
            var binario = VisualTreeHelper.GetParent(barra) as FrameworkElement;
            // When Corre is set from XAML, the bar may not be in the visual tree yet, so it has no
            // parent at this point.
            if (binario == null)
            {
                // La barra viene prima del suo binario: si riprova al caricamento.
                if ((bool)e.NewValue) barra.Loaded += AlPrimoCaricamento;
                return;
            }

            if ((bool)e.NewValue)
            {
                // -= prima di +=: un solo ascoltatore
                binario.SizeChanged -= QuandoCambiaMisura;
                binario.SizeChanged += QuandoCambiaMisura;
                // Records a new start time, so each fresh start begins at phase zero.
                barra.SetValue(PartenzaProperty, System.Diagnostics.Stopwatch.GetTimestamp());
                // Resetting the stored width to -1 forces Parti to rebuild the animation even if
                // the size has not changed.
                barra.SetValue(LarghezzaProperty, -1.0);
                Parti(barra, binario);
            }
            else
            {
                binario.SizeChanged -= QuandoCambiaMisura;
                // A later restart then rebuilds the animation instead of taking the early exit.
                barra.SetValue(LarghezzaProperty, -1.0);
                // Passing null to BeginAnimation removes the animation, and X goes back to its
                // base value.
                if (barra.RenderTransform is TranslateTransform t)
                    t.BeginAnimation(TranslateTransform.XProperty, null);
            }
        }

        // Al caricamento il binario c'è, e la barra può partire.
        private static void AlPrimoCaricamento(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement barra) return;
            barra.Loaded -= AlPrimoCaricamento;
            if (!GetCorre(barra)) return;

            if (VisualTreeHelper.GetParent(barra) is not FrameworkElement binario) return;
            binario.SizeChanged -= QuandoCambiaMisura;
            binario.SizeChanged += QuandoCambiaMisura;
            barra.SetValue(PartenzaProperty, System.Diagnostics.Stopwatch.GetTimestamp());
            Parti(barra, binario);
        }

        // Ridimensionamento: ogni barra accesa del binario si adegua alla nuova misura.
        private static void QuandoCambiaMisura(object sender, SizeChangedEventArgs e)
        {
            if (sender is not FrameworkElement binario) return;
            // Every running sibling on the same track is resized, for example velo2 as well.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(binario); i++)
            {
                if (VisualTreeHelper.GetChild(binario, i) is FrameworkElement f && GetCorre(f))
                    Parti(f, binario);
            }
        }

        private static void Parti(FrameworkElement segmento, FrameworkElement binario)
        {
            var largo = binario.ActualWidth;
            var alto = binario.ActualHeight;
            // Before layout, the size is 0. In that case the call waits for the SizeChanged that
            // follows.
            if (largo <= 0 || alto <= 0) return;

            // Larghezza quasi invariata e animazione già attiva: non si riparte.
            if (Math.Abs((double)segmento.GetValue(LarghezzaProperty) - largo) < 0.5
                && segmento.RenderTransform is TranslateTransform giaVivo
                && giaVivo.HasAnimatedProperties)
                return;
            segmento.SetValue(LarghezzaProperty, largo);

            var velo2 = string.Equals(segmento.Name, "velo2", StringComparison.Ordinal);
            // With a width of 300, the first segment is 120 wide and runs from -120 to 360 over
            // 0–1.5 s. velo2 is 180 wide, waits until 0.75 s, then runs from -270 to about 299 by
            // 2 s.
            var (ampiezza, partenza, arrivo, fissa, attacco) = Corsa(largo, velo2);

            segmento.HorizontalAlignment = HorizontalAlignment.Left;
            // The segment is never narrower than twice the track height. With a height of 4 px
            // that means at least 8 px.
            segmento.Width = Math.Max(binario.ActualHeight * 2, Math.Round(ampiezza));

            // Il ritaglio del binario, col raggio della barra: fuori dal binario il segmento non si vede.
            var raggio = RaggioDelRitaglio(
                (segmento as System.Windows.Controls.Border)?.CornerRadius ?? new CornerRadius(4), alto);
            // A new clip is set on every rebuild so it matches the current size. Without it, the
            // off-track start and end positions would be visible.
            binario.Clip = new RectangleGeometry(new Rect(0, 0, largo, alto), raggio, raggio);

            // Senza TranslateTransform, o con uno congelato, se ne crea uno.
            if (segmento.RenderTransform is not TranslateTransform t || t.IsFrozen)
            {
                t = new TranslateTransform();
                segmento.RenderTransform = t;
            }

            var animazione = new DoubleAnimationUsingKeyFrames
            {
                Duration = Ciclo,
                RepeatBehavior = RepeatBehavior.Forever,
                SpeedRatio = VelocitaDiWindows,
            };
            // [0, Fissa]: il segmento resta alla partenza.
            animazione.KeyFrames.Add(new DiscreteDoubleKeyFrame(partenza, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            // Without this second keyframe, the segment would move as soon as the cycle starts
            // instead of holding at its start position.
            if (fissa > TimeSpan.Zero)
                animazione.KeyFrames.Add(new DiscreteDoubleKeyFrame(partenza, KeyTime.FromTimeSpan(fissa)));
            animazione.KeyFrames.Add(new SplineDoubleKeyFrame(arrivo, KeyTime.FromTimeSpan(attacco), Curva));
            // Fino alla fine del ciclo il segmento resta all'arrivo.
            if (attacco < Ciclo)
                animazione.KeyFrames.Add(new DiscreteDoubleKeyFrame(arrivo, KeyTime.FromTimeSpan(Ciclo)));

            // Fase rispetto alla partenza: l'animazione riprende a metà corsa invece di ricominciare.
            var partito = (long)segmento.GetValue(PartenzaProperty);
            // A value of 0 means no start time was recorded, for example after a resize that came
            // before any start.
            if (partito == 0)
            {
                partito = System.Diagnostics.Stopwatch.GetTimestamp();
                segmento.SetValue(PartenzaProperty, partito);
            }
            var trascorso = (System.Diagnostics.Stopwatch.GetTimestamp() - partito)
                            / (double)System.Diagnostics.Stopwatch.Frequency;
            var corso = Ciclo.TotalSeconds / VelocitaDiWindows;
            // With 3.3 s elapsed and a 2 s cycle, the phase is 1.3. A negative BeginTime of -1.3 s
            // starts the animation 1.3 s into the cycle, so a resize does not cause a visible
            // jump.
            var fase = trascorso % corso;
            animazione.BeginTime = TimeSpan.FromSeconds(-fase);
            // The animation is frozen because it is never changed after this point.
            animazione.Freeze();
            t.BeginAnimation(TranslateTransform.XProperty, animazione);
        }
    }
}
