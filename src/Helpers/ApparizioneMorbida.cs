/*
 * Fades an element in from opacity 0 to 1 over 200 ms each time it becomes visible. The delay
 * comes from Animazioni.Turno, so sections that appear together fade in one after another. Nothing
 * happens when animations are reduced.
 */
using System.Windows;
using System.Windows.Media.Animation;
using Microsoft.Xaml.Behaviors;

namespace BraleTra.Helpers;

/// <summary>
/// Le sezioni delle schermate compaiono in dissolvenza invece che a strappo.
///
/// Si aggancia all'elemento e reagisce quando questo diventa visibile.
/// </summary>
public sealed class ApparizioneMorbida : Behavior<FrameworkElement>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.IsVisibleChanged += VisibilitaCambiata;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.IsVisibleChanged -= VisibilitaCambiata;
        base.OnDetaching();
    }

    private void VisibilitaCambiata(object s, DependencyPropertyChangedEventArgs e)
    {
        // Only the change to visible animates; hiding happens at once.
        if (!(bool)e.NewValue)
            return;
        Appari();
    }

    public void Appari()
    {
        if (Animazioni.AnimazioniRidotte)
            return;
        try
        {
            // Breve stops the animation at the end, so opacity returns to the element's own value.
            Animazioni.Breve(AssociatedObject, UIElement.OpacityProperty, 0, 1, Durata,
                new CubicEase { EasingMode = EasingMode.EaseOut }, Animazioni.Turno());
        }
        catch
        {
        }
    }

    public static readonly TimeSpan Durata = TimeSpan.FromMilliseconds(200);
}
