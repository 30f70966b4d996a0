using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace BraleTra.Helpers;

/// <summary>
/// Scorrimento verticale animato: una proprietà allegata che, quando cambia, sposta il visualizzatore.
/// </summary>
/// <remarks>
/// Con <c>Movimento.Attive</c> spento lo scorrimento va a scatto.
/// </remarks>
public static class ScorrimentoDolce
{
    public static readonly DependencyProperty PosizioneProperty =
        DependencyProperty.RegisterAttached(
            "Posizione", typeof(double), typeof(ScorrimentoDolce),
            new PropertyMetadata(0.0, QuandoCambia));

    public static void SetPosizione(DependencyObject d, double v) => d.SetValue(PosizioneProperty, v);
    public static double GetPosizione(DependencyObject d) => (double)d.GetValue(PosizioneProperty);

    private static void QuandoCambia(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a ScrollViewer reacts; on other elements the property just stores a number.
        if (d is ScrollViewer sv) sv.ScrollToVerticalOffset((double)e.NewValue);
    }

    /// <summary>Fa scorrere il visualizzatore fino a <paramref name="destinazione"/>, in morbido se si può.</summary>
    public static void PortaA(ScrollViewer? scorri, double destinazione, double millesimi = 220)
    {
        if (scorri == null) return;
        // The target is clamped to 0..ScrollableHeight, so negative or excessive values scroll to
        // the ends.
        destinazione = Math.Max(0, Math.Min(destinazione, scorri.ScrollableHeight));

        var attuale = scorri.VerticalOffset;
        // Niente animazione per un passo di nemmeno due punti, o se il movimento è spento: a scatto.
        if (Math.Abs(destinazione - attuale) < 2 || !Movimento.Attive)
        {
            // Any animation still running is stopped first; otherwise it would keep overriding the
            // jump.
            Ferma(scorri);
            scorri.ScrollToVerticalOffset(destinazione);
            return;
        }

        var a = new DoubleAnimation(attuale, destinazione, TimeSpan.FromMilliseconds(millesimi))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop, // a fine corsa resta la posizione vera (del contenuto)
        };
        a.Completed += (_, _) =>
        {
            // Prima si stacca l'animazione, poi si scrive la posizione vera: al contrario il valore
            // scritto resterebbe coperto.
            scorri.BeginAnimation(PosizioneProperty, null);
            // Writing the final value after the animation is removed also fires QuandoCambia,
            // which leaves the viewer exactly on the target.
            SetPosizione(scorri, destinazione);
        };

        // Si parte da dove si è, non dal salto.
        SetPosizione(scorri, attuale);
        // Starting a new animation replaces any running one on the same property, so repeated
        // calls continue from the current offset.
        scorri.BeginAnimation(PosizioneProperty, a);
    }

    /// <summary>Ferma lo scorrimento a meta' corsa, lasciando il visualizzatore dov'è stato fermato.</summary>
    public static void Ferma(ScrollViewer? scorri)
    {
        if (scorri == null) return;
        // Removing the animation returns the property to its base value, so the base value is
        // first set to the current animated position.
        SetPosizione(scorri, GetPosizione(scorri));
        scorri.BeginAnimation(PosizioneProperty, null);
    }
}
