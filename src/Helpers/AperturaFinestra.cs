using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Xaml.Behaviors;

namespace BraleTra.Helpers;

/// <summary>
/// La finestra compare leggermente rimpicciolita e si assesta: centosessanta millisecondi appena, il
/// tempo di accorgersene. Si aggancia con Animazioni.AllApertura.
/// </summary>
public sealed class AperturaFinestra : Behavior<Window>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.Loaded += QuandoCaricata;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.Loaded -= QuandoCaricata;
        base.OnDetaching();
    }

    private void QuandoCaricata(object sender, RoutedEventArgs e)
    {
        // Only the first Loaded counts; reopening the same window does not replay the zoom.
        AssociatedObject.Loaded -= QuandoCaricata;
        if (Animazioni.AnimazioniRidotte)
            return;

        // Non si anima la finestra ma il suo contenuto, in opacità e scala: il layout non cambia.
        if (AssociatedObject.Content is not FrameworkElement radice)
            return;

        try
        {
            var durata = TimeSpan.FromMilliseconds(160);
            var dec = new CubicEase { EasingMode = EasingMode.EaseOut };

            var scala = new ScaleTransform(0.97, 0.97);
            radice.RenderTransformOrigin = new Point(0.5, 0.5);
            // The previous RenderTransform of the content is replaced and, at the end, set to null
            // rather than restored.
            radice.RenderTransform = scala;

            // FillBehavior.Stop returns opacity and scale to their base values (1 and 0.97) at the
            // end, so the completion handler must remove the transform too.
            var o = new DoubleAnimation(0, 1, durata) { EasingFunction = dec, FillBehavior = FillBehavior.Stop };
            var x = new DoubleAnimation(0.97, 1, durata) { EasingFunction = dec, FillBehavior = FillBehavior.Stop };
            var y = new DoubleAnimation(0.97, 1, durata) { EasingFunction = dec, FillBehavior = FillBehavior.Stop };

            // Hooked on opacity only: all three animations share duration and start, so they end
            // together.
            o.Completed += (_, _) =>
            {
                // Finita l'animazione si tolgono la trasformazione e l'animazione dell'opacità
                radice.RenderTransform = null;
                radice.BeginAnimation(UIElement.OpacityProperty, null);
            };

            radice.BeginAnimation(UIElement.OpacityProperty, o);
            scala.BeginAnimation(ScaleTransform.ScaleXProperty, x);
            scala.BeginAnimation(ScaleTransform.ScaleYProperty, y);
        }
        catch
        {
            // If starting fails, the content is forced visible and unscaled so it cannot stay half
            // hidden.
            radice.Opacity = 1;
            radice.RenderTransform = null;
        }
    }
}
