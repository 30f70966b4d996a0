/*
 * Gives an element a small scale response to the mouse: 1.02 on hover, 0.98 while the left button
 * is down, and back on release. Every change animates a single ScaleTransform over 100 ms,
 * installing it on the element on demand.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Xaml.Behaviors;

namespace BraleTra.Helpers;

/// <summary>
/// Al passaggio del mouse l'elemento si ingrandisce appena; premuto si rimpicciolisce, e al
/// rilascio torna com'era.
/// </summary>
public sealed class TocchettoAlPassaggio : Behavior<UIElement>
{
    private ScaleTransform? _scala;

    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.MouseEnter += Entra;
        AssociatedObject.MouseLeave += Esce;
        // Preview events tunnel, so the press is seen even when a child control handles the click.
        AssociatedObject.PreviewMouseLeftButtonDown += Preme;
        AssociatedObject.PreviewMouseLeftButtonUp += Rilascia;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.MouseEnter -= Entra;
        AssociatedObject.MouseLeave -= Esce;
        AssociatedObject.PreviewMouseLeftButtonDown -= Preme;
        AssociatedObject.PreviewMouseLeftButtonUp -= Rilascia;
        base.OnDetaching();
    }

    private void Entra(object s, MouseEventArgs e) => Vai(1.02);
    private void Esce(object s, MouseEventArgs e) => Vai(1.0);
    private void Preme(object s, MouseButtonEventArgs e) => Vai(0.98);
    /// <summary>
    /// The pointer may have left during the press, so release returns to hover size only if it is
    /// still over the element.
    /// </summary>
    private void Rilascia(object s, MouseButtonEventArgs e) => Vai(AssociatedObject.IsMouseOver ? 1.02 : 1.0);

    private void Vai(double a)
    {
        if (Animazioni.AnimazioniRidotte)
            return;
        try
        {
            // Reinstalls a fresh transform if RenderTransform was replaced elsewhere, since
            // animating a detached transform would have no visible effect.
            if (_scala is null || !ReferenceEquals(AssociatedObject.RenderTransform, _scala))
            {
                _scala = new ScaleTransform(1, 1);
                AssociatedObject.RenderTransformOrigin = new Point(0.5, 0.5);
                AssociatedObject.RenderTransform = _scala;
            }

            var durata = TimeSpan.FromMilliseconds(100);
            var dec = new CubicEase { EasingMode = EasingMode.EaseOut };
            // Going back to 1.0 uses Stop so the animation falls away onto the base scale of 1;
            // other targets hold their end value until the next animation replaces them.
            var fill = a == 1.0 ? FillBehavior.Stop : FillBehavior.HoldEnd;

            // No From value, so each animation starts from the current animated scale and a quick
            // enter-press-release sequence stays smooth.
            _scala.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(a, durata) { EasingFunction = dec, FillBehavior = fill });
            _scala.BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(a, durata) { EasingFunction = dec, FillBehavior = fill });
        }
        catch
        {
        }
    }
}
