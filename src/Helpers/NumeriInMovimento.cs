using System.Windows;
using System.Windows.Media.Animation;

namespace BraleTra.Helpers;

/// <summary>
/// Tiene il conto delle animazioni dei numeri ancora in corsa, per sapere quando sono
/// tutte ferme.
/// </summary>
public static class NumeriInMovimento
{
    /// <summary>Le animazioni in corsa, una per oggetto animato.</summary>
    private static readonly Dictionary<DependencyObject, Timeline> _inCorsa = [];

    /// <summary>Vero quando nessuna animazione è in corsa.</summary>
    public static bool Fermi => _inCorsa.Count == 0;

    internal static void Anima(
        IAnimatable dove, DependencyProperty proprieta, AnimationTimeline animazione)
    {
        // Un IAnimatable qualsiasi, ma di fatto sempre un DependencyObject: senza di esso il
        // conto non si può tenere e l'animazione parte e basta.
        if (dove is not DependencyObject conto)
        {
            dove.BeginAnimation(proprieta, animazione);
            return;
        }

        // A new animation on the same object replaces the old entry, so each object counts once
        // whatever it runs.
        _inCorsa[conto] = animazione;
        // The handler captures this animation, so the identity check below can tell it apart from
        // a later one.
        animazione.Completed += (_, _) =>
        {
            // Potrebbe essere già partita la successiva, e allora non va rimossa.
            if (_inCorsa.TryGetValue(conto, out var attuale) && ReferenceEquals(attuale, animazione))
                _inCorsa.Remove(conto);
        };
        dove.BeginAnimation(proprieta, animazione);
    }

    /// <summary>
    /// Ferma l'animazione e toglie il conto di un'eventuale corsa ancora aperta. Senza farlo
    /// <see cref="Fermi"/> resterebbe falso per sempre.
    /// </summary>
    internal static void Fermo(IAnimatable dove, DependencyProperty proprieta)
    {
        // Passing null removes the animation; the Completed handler may not fire for it, which is
        // why the entry is dropped by hand here.
        dove.BeginAnimation(proprieta, null);
        if (dove is DependencyObject conto) _inCorsa.Remove(conto);
    }
}
