using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BraleTra.Helpers;

/// <summary>
/// Anima le sezioni di un pannello facendole salire e apparire in fila, con un
/// TranslateTransform nuovo su ciascuna.
/// </summary>
public static class Entrance
{
    /// <summary>
    /// Sfalsamento fra la salita di una sezione e la successiva.
    /// </summary>
    private const int SfasatturaMs = 50;

    public static void Play(params UIElement?[] sections)
    {
        // With motion turned off, sections keep their current opacity and transform.
        if (!BraleTra.Helpers.Movimento.Attive) return;
        for (int i = 0; i < sections.Length; i++)
        {
            var c = sections[i];
            if (c is null) continue;

            // Starts 12 units lower and transparent; this replaces any RenderTransform the element
            // already had.
            var t = new TranslateTransform(0, 12);
            c.RenderTransform = t;
            c.Opacity = 0;

            // Section i starts at 40 + 50·i ms, so the third section (i = 2) begins at 140 ms.
            var delay = TimeSpan.FromMilliseconds(40 + i * SfasatturaMs);
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280))
            {
                BeginTime = delay,
                EasingFunction = ease,
            };
            // The slide lasts 40 ms longer than the fade, so movement settles after the section is
            // fully visible.
            var slide = new DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(320))
            {
                BeginTime = delay,
                EasingFunction = ease,
            };
            c.BeginAnimation(UIElement.OpacityProperty, fade);
            t.BeginAnimation(TranslateTransform.YProperty, slide);
        }
    }
}
