/*
 * Plays a short "light-up" animation on a dot when the item behind it is marked as read. The
 * behaviour finds the object to watch in the element's DataContext and subscribes to its
 * PropertyChanged. It moves that subscription whenever the context changes, and drops it on unload
 * or detach. When Letta changes, it fades opacity from 0.3 back to 1. Unless animations are
 * reduced, it also scales the dot from 0.4 to 1 with an overshoot, and all three animations share
 * one staggered start delay.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Xaml.Behaviors;
using BraleTra.ViewModels;

namespace BraleTra.Helpers;

/// <summary>
/// Il pallino di un guaio si riaccende quando il guaio viene segnato come letto: cresce con un
/// piccolo rimbalzo e torna opaco. Con le animazioni ridotte torna solo opaco.
/// </summary>
public sealed class AccensioneDelPallino : Behavior<FrameworkElement>
{
    /// <summary>
    /// The object currently subscribed to, kept so its handler can be removed before a new context
    /// is watched; otherwise an old item would keep lighting this dot.
    /// </summary>
    private INotifyPropertyChanged? _vista;
    /// <summary>
    /// The transform this behaviour installed, compared by reference with RenderTransform so a
    /// transform set by anyone else is replaced instead of animated.
    /// </summary>
    private ScaleTransform? _scala;

    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.DataContextChanged += ContestoCambiato;
        AssociatedObject.Unloaded += Scaricato;
        Aggancia(AssociatedObject.DataContext);
    }

    protected override void OnDetaching()
    {
        AssociatedObject.DataContextChanged -= ContestoCambiato;
        AssociatedObject.Unloaded -= Scaricato;
        Aggancia(null);
        base.OnDetaching();
    }

    private void Scaricato(object s, RoutedEventArgs e) => Aggancia(null);
    private void ContestoCambiato(object s, DependencyPropertyChangedEventArgs e) => Aggancia(e.NewValue);

    /// <summary>La vista osservata, dal contesto del pallino: un guaio o la sua tessera nella diagnosi.</summary>
    internal static INotifyPropertyChanged? VistaDi(object? contesto) => contesto switch
    {
        GuaioVista g => g,
        DiagnosticViewModel.TesseraGuaio t => t.Vista,
        _ => null,
    };

    /// <summary>
    /// Unsubscribes first, then resolves the new context; null or an unrecognised context leaves
    /// nothing subscribed, which is how unload and detach tear down.
    /// </summary>
    private void Aggancia(object? contesto)
    {
        if (_vista is not null)
            _vista.PropertyChanged -= VistaCambiata;
        _vista = VistaDi(contesto);
        if (_vista is not null)
            _vista.PropertyChanged += VistaCambiata;
    }

    private void VistaCambiata(object? s, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(GuaioVista.Letta))
            return;
        // A GuaioVista lights only when it becomes read, not when marked unread; any other watched
        // type lights on every Letta change.
        if (_vista is GuaioVista g && !g.Letta)
            return;
        Accendi();
    }

    public void Accendi()
    {
        // Con le animazioni ridotte resta solo il ritorno all'opacità piena.
        if (Animazioni.AnimazioniRidotte)
        {
            try
            {
                Animazioni.Breve(AssociatedObject, UIElement.OpacityProperty, 0.3, 1.0, Durata, null, Animazioni.Turno());
            }
            catch { }
            return;
        }

        try
        {
            if (_scala is null || !ReferenceEquals(AssociatedObject.RenderTransform, _scala))
            {
                _scala = new ScaleTransform(1, 1);
                AssociatedObject.RenderTransformOrigin = new Point(0.5, 0.5);
                AssociatedObject.RenderTransform = _scala;
            }

            // Amplitude 0.6 makes the scale overshoot past 1 before settling, giving the small
            // bounce.
            var a = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 };
            // One delay for all three animations keeps scale and opacity starting together;
            // successive calls to Turno are spaced 40 ms apart, capped at 240 ms.
            var t = Animazioni.Turno();
            Animazioni.Breve(_scala, ScaleTransform.ScaleXProperty, 0.4, 1.0, Durata, a, t);
            Animazioni.Breve(_scala, ScaleTransform.ScaleYProperty, 0.4, 1.0, Durata, a, t);
            Animazioni.Breve(AssociatedObject, UIElement.OpacityProperty, 0.3, 1.0, Durata,
                new CubicEase { EasingMode = EasingMode.EaseOut }, t);
        }
        catch { }
    }

    /// <summary>
    /// Length of each animation after its delay; with a 40 ms turn the keyframe timeline lasts 360
    /// ms.
    /// </summary>
    public static readonly TimeSpan Durata = TimeSpan.FromMilliseconds(320);
}
