using System;
using System.Windows;
using System.Windows.Media;

namespace BraleTra.Helpers;

/// <summary>Ritaglia un elemento sul suo stesso rettangolo, agli angoli voluti.
/// Esiste perche' il CornerRadius di un Border tiene l'angolo ma non ne ferma lo sfondo: lo
/// stesso angolo lo fa Clip, e taglia tutto cio' che vi sta dentro, non solo il contorno.</summary>
public static class RitaglioTondo
{
    public static readonly DependencyProperty RaggioProperty =
        DependencyProperty.RegisterAttached("Raggio", typeof(CornerRadius), typeof(RitaglioTondo),
            new PropertyMetadata(new CornerRadius(), QuandoCambia));

    public static CornerRadius GetRaggio(DependencyObject d)
    {
        ArgumentNullException.ThrowIfNull(d);

        return (CornerRadius)d.GetValue(RaggioProperty);
    }

    public static void SetRaggio(DependencyObject d, CornerRadius valore)
    {
        ArgumentNullException.ThrowIfNull(d);

        d.SetValue(RaggioProperty, valore);
    }

    private static void QuandoCambia(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement elemento)
            return;

        // Always unhooked first, so repeated changes never attach the handler twice.
        elemento.SizeChanged -= QuandoCambiaMisura;
        
        // Only TopLeft is read; the other corners of the value do not affect the clip.
        if (GetRaggio(elemento).TopLeft > 0)
            elemento.SizeChanged += QuandoCambiaMisura;

        Ritaglia(elemento);
    }

    private static void QuandoCambiaMisura(object sender, SizeChangedEventArgs e) =>
        Ritaglia((FrameworkElement)sender);

    private static void Ritaglia(FrameworkElement elemento)
    {
        double larghezza = elemento.ActualWidth;
        double altezza = elemento.ActualHeight;
        double raggio = GetRaggio(elemento).TopLeft;

        if (raggio <= 0 || larghezza <= 0 || altezza <= 0)
        {
            // With no radius or no size yet, any old clip is removed instead of leaving a stale
            // shape.
            elemento.ClearValue(UIElement.ClipProperty);
            return;
        }

        // Un angolo piu' largo della meta' del lato si strozzerebbe da solo: la geometria
        // la fa gia' da se', ma allora lo sfondo non esce dalla sua curva.
        raggio = Math.Min(raggio, Math.Min(larghezza, altezza) / 2);

        var forma = new RectangleGeometry(new Rect(0, 0, larghezza, altezza), raggio, raggio);
        // Frozen, since a new shape is built on every resize and the old one is never changed
        // again.
        forma.Freeze();

        elemento.Clip = forma;
    }
}
