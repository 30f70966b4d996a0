using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace BraleTra.Helpers;

/// <summary>
/// Il valore di una barra che ci arriva scorrendo invece che a scatti: la proprietà allegata
/// <c>Valore</c> porta la barra al nuovo valore con una breve animazione (subito, ad animazioni
/// spente).
/// </summary>
public static class ProgressoMorbido
{
    private static readonly TimeSpan Durata = TimeSpan.FromMilliseconds(350);

    public static readonly DependencyProperty ValoreProperty =
        DependencyProperty.RegisterAttached("Valore", typeof(double), typeof(ProgressoMorbido),
            new PropertyMetadata(0.0, AlCambio));

    public static double GetValore(DependencyObject d) => (double)d.GetValue(ValoreProperty);
    public static void SetValore(DependencyObject d, double v) => d.SetValue(ValoreProperty, v);

    private static void AlCambio(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RangeBase barra) return;
        double nuovo = (double)e.NewValue;
        if (!Movimento.Attive)
        {
            barra.BeginAnimation(RangeBase.ValueProperty, null);
            barra.Value = nuovo;
            return;
        }
        var corsa = new DoubleAnimation(nuovo, Durata)
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        // At the end the true value takes the place of the animation.
        corsa.Completed += (_, _) =>
        {
            if (GetValore(barra) != nuovo) return;
            barra.BeginAnimation(RangeBase.ValueProperty, null);
            barra.Value = nuovo;
        };
        barra.BeginAnimation(RangeBase.ValueProperty, corsa);
    }
}
