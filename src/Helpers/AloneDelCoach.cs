using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BraleTra.Helpers
{
    /// <summary>
    /// Alone di azione + bordo acceso nel colore del coach.
    /// E' un <see cref="Adorner"/>: si disegna SOPRA l'elemento e non tocca il suo
    /// layout.
    /// </summary>
    public sealed class AloneDelCoach : Adorner
    {
        private const int Anelli = 6;
        private readonly double _raggio;

        // Proprieta' di dipendenza, cosi' che l'animazione la muova per WPF.
        public static readonly DependencyProperty FaseProperty = DependencyProperty.Register("Fase", typeof(double), typeof(AloneDelCoach), new FrameworkPropertyMetadata(0.5, FrameworkPropertyMetadataOptions.AffectsRender));

        private static readonly Color BluDelCoach = Color.FromRgb(0x02, 0x6E, 0xFB);

        /// <summary>0 = al minimo, 1 = al massimo.</summary>
        public double Fase { get => (double)GetValue(FaseProperty); set => SetValue(FaseProperty, value); }

        private AloneDelCoach(UIElement suCosa, double raggio) : base(suCosa)
        {
            _raggio = raggio;

            // Il tocco deve arrivare all'elemento, non all'adorner: questo si disegna e basta.
            IsHitTestVisible = false;

            // When motion is off the phase stays at its default 0.5, so the halo is drawn static
            // at mid strength.
            if (!Movimento.Attive) return;

            DoubleAnimation anim = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(900)));
            anim.AutoReverse = true;
            anim.RepeatBehavior = RepeatBehavior.Forever;
            anim.EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut };
            // La proprieta' e' dichiarata con AffectsRender: WPF la ridisegna da solo.
            Timeline.SetDesiredFrameRate(anim, 30);
            this.BeginAnimation(FaseProperty, anim);
        }

        protected override void OnRender(DrawingContext dc)
        {
            Size misura = AdornedElement.RenderSize;
            if (misura.Width <= 0 || misura.Height <= 0) return;

            // The phase is clamped to 0..1 so eased or overshooting values cannot push opacity or
            // width out of range.
            double fase = Math.Max(0, Math.Min(1, Fase));
            // Example: ring spacing goes from 1.6 at phase 0 to 3.2 at phase 1.
            double passo = 1.6 + 1.6 * fase;

            // Rings are drawn from the outermost inward so the brighter inner rings paint over the
            // faint outer ones.
            for (int i = Anelli; i >= 1; i--)
            {
                double spinta = 2 + i * passo;
                // Example: at phase 1 the innermost ring has opacity 0.55 and the outermost 0.55 ×
                // 1/6 ≈ 0.09.
                double opacita = (0.30 + 0.25 * fase) * (1 - (i - 1) / (double)Anelli);
                Pen pen = new Pen(new SolidColorBrush(Color.FromArgb((byte)(255 * opacita), BluDelCoach.R, BluDelCoach.G, BluDelCoach.B)), passo + 0.6);
                pen.Freeze();
                // Negative offsets draw outside the element's bounds; the adorner is not clipped
                // to them.
                Rect r = new Rect(-spinta, -spinta, misura.Width + 2 * spinta, misura.Height + 2 * spinta);
                dc.DrawRoundedRectangle(null, pen, r, _raggio + spinta, _raggio + spinta);
            }

            // e il bordo netto sopra.
            Pen borso = new Pen(new SolidColorBrush(BluDelCoach), 2);
            borso.Freeze();
            dc.DrawRoundedRectangle(null, borso, new Rect(-1, -1, misura.Width + 2, misura.Height + 2), _raggio + 1, _raggio + 1);
        }

        /// <summary>Mette la cornice SOPRA un elemento. Null se l'elemento non ha uno strato di adorner.</summary>
        public static AloneDelCoach? Metti(UIElement suCosa, double raggio = 12)
        {
            if (suCosa == null) return null;
            AdornerLayer strato = AdornerLayer.GetAdornerLayer(suCosa);
            // Without an adorner layer, for example before the element is in a visual tree with
            // one, nothing is shown and null is returned.
            if (strato == null) return null;
            AloneDelCoach cornice = new AloneDelCoach(suCosa, raggio);
            strato.Add(cornice);
            return cornice;
        }

        /// <summary>Ferma l'animazione e toglie la cornice dal suo strato.</summary>
        public void Togli()
        {
            // Passing null stops the animation, so a removed adorner no longer keeps rendering.
            this.BeginAnimation(FaseProperty, null);
            if (VisualParent is AdornerLayer strato) strato.Remove(this);
        }
    }
}
