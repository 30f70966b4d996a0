using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Microsoft.Xaml.Behaviors;

namespace BraleTra.Helpers;

/// <summary>
/// Il movimento dell'interfaccia, e niente di più.
///
/// Le animazioni non cambiano un solo dato, non decidono nulla, non toccano i
/// servizi: girano sopra quello che c'è già e si disinseriscono da sole quando
/// finiscono, restituendo la proprietà al suo valore vero. Tutto è governato
/// dalle preferenze.
/// </summary>
public static class Animazioni
{
    /// <summary>
    /// Everything below checks this before starting: with reduced motion on, no animation starts,
    /// except the opacity return of the dot.
    /// </summary>
    private static bool Ridotte => !Movimento.Attive;

    /// <summary>
    /// Qualunque proprietà, in un colpo solo. Con un'attesa, il valore di partenza resta fermo
    /// fino alla fine dell'attesa e la durata finisce al punto giusto.
    /// </summary>
    internal static void Breve(IAnimatable bersaglio, DependencyProperty proprieta,
                               double? da, double a, TimeSpan durata, IEasingFunction? andamento = null,
                               TimeSpan attesa = default)
    {
        AnimationTimeline animazione;
        // Only with a delay and a known start value: a plain DoubleAnimation with BeginTime would
        // leave the property at its true value during the wait, so the start value is held by a
        // discrete key frame instead.
        if (attesa > TimeSpan.Zero && da is not null)
        {
            var keyframe = new DoubleAnimationUsingKeyFrames { Duration = attesa + durata, FillBehavior = FillBehavior.Stop };
            keyframe.KeyFrames.Add(new DiscreteDoubleKeyFrame(da.Value, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            // Second key frame at the end of the wait keeps the start value flat until then.
            // Example: wait 80 ms, duration 320 ms gives a 400 ms clock easing only over its last
            // 320 ms.
            keyframe.KeyFrames.Add(new DiscreteDoubleKeyFrame(da.Value, KeyTime.FromTimeSpan(attesa)));
            keyframe.KeyFrames.Add(new EasingDoubleKeyFrame(a, KeyTime.FromTimeSpan(attesa + durata), andamento));
            animazione = keyframe;
        }
        else
        {
            // With no start value (da null) the animation starts from the property's current
            // value, and any delay is ignored.
            animazione = new DoubleAnimation
            {
                From = da,
                To = a,
                Duration = durata,
                EasingFunction = andamento,
                FillBehavior = FillBehavior.Stop,
            };
        }

        var orologio = animazione.CreateClock();
        // L'ultima animazione avviata su una (bersaglio, proprietà) è quella che occupa la proprietà.
        // La fine di un'animazione più vecchia non deve togliere il valore di una ancora viva.
        var ultimi = _ultimoMovimento.GetOrCreateValue(bersaglio);
        // Registering before hooking Completed means a later call on the same pair overwrites this
        // clock, so this one's Completed finds a different entry and leaves the property alone.
        ultimi[proprieta] = orologio;
        orologio.Completed += (_, _) =>
        {
            // FillBehavior.Stop already drops the value at the end; removing the clock here also
            // frees the entry, but only if no newer animation took the pair.
            if (!ultimi.TryGetValue(proprieta, out var ultimo) || !ReferenceEquals(ultimo, orologio))
                return;
            ultimi.Remove(proprieta);
            bersaglio.ApplyAnimationClock(proprieta, null);
        };

        // Applying a new clock replaces any earlier one on the same property, so the start jumps
        // to the new start value.
        bersaglio.ApplyAnimationClock(proprieta, orologio);
    }

    // =================================================================
    // TOCCHETTO AL PASSAGGIO
    // =================================================================

    public static readonly DependencyProperty HoverProperty =
        DependencyProperty.RegisterAttached("Hover", typeof(bool), typeof(Animazioni),
            new PropertyMetadata(false, HoverCambiato));

    public static bool GetHover(DependencyObject d) => (bool)d.GetValue(HoverProperty);
    public static void SetHover(DependencyObject d, bool v) => d.SetValue(HoverProperty, v);

    private static void HoverCambiato(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement elemento)
            return;

        // Same pattern for every attached flag: at most one behaviour of the kind per element;
        // setting True twice adds nothing, setting False removes it.
        var behaviors = Interaction.GetBehaviors(elemento);

        // Il comportamento viene aggiunto e tolto qui, dalla proprietà allegata: nel XAML basta
        // scriverla a True.
        foreach (var b in behaviors)
            if (b is TocchettoAlPassaggio)
            {
                if (!(bool)e.NewValue)
                    behaviors.Remove(b);
                // Returning here keeps a second instance from being added when the flag is set
                // True again.
                return;
            }

        if ((bool)e.NewValue)
            behaviors.Add(new TocchettoAlPassaggio());
    }

    // =================================================================
    // ACCENSIONE DEL PALLINO
    // =================================================================

    public static readonly DependencyProperty AccensioneProperty =
        DependencyProperty.RegisterAttached("Accensione", typeof(bool), typeof(Animazioni),
            new PropertyMetadata(false, AccensioneCambiata));

    public static bool GetAccensione(DependencyObject d) => (bool)d.GetValue(AccensioneProperty);
    public static void SetAccensione(DependencyObject d, bool v) => d.SetValue(AccensioneProperty, v);

    private static void AccensioneCambiata(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement pallino)
            return;

        var behaviors = Interaction.GetBehaviors(pallino);
        foreach (var b in behaviors)
            if (b is AccensioneDelPallino)
            {
                if (!(bool)e.NewValue)
                    behaviors.Remove(b);
                return;
            }

        if ((bool)e.NewValue)
            behaviors.Add(new AccensioneDelPallino());
    }

    // =================================================================
    // APPARIZIONE MORBIDA
    // =================================================================

    public static readonly DependencyProperty ApparizioneProperty =
        DependencyProperty.RegisterAttached("Apparizione", typeof(bool), typeof(Animazioni),
            new PropertyMetadata(false, ApparizioneCambiata));

    public static bool GetApparizione(DependencyObject d) => (bool)d.GetValue(ApparizioneProperty);
    public static void SetApparizione(DependencyObject d, bool v) => d.SetValue(ApparizioneProperty, v);

    private static void ApparizioneCambiata(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Un FrameworkElement: è il tipo a cui si aggancia ApparizioneMorbida.
        if (d is not FrameworkElement elemento)
            return;

        var behaviors = Interaction.GetBehaviors(elemento);
        foreach (var b in behaviors)
            if (b is ApparizioneMorbida)
            {
                if (!(bool)e.NewValue)
                    behaviors.Remove(b);
                return;
            }

        if ((bool)e.NewValue)
            behaviors.Add(new ApparizioneMorbida());
    }

    // =================================================================
    // I GRAFICI CHE CRESCONO
    // =================================================================

    public static readonly DependencyProperty CrescitaProperty =
        DependencyProperty.RegisterAttached("Crescita", typeof(bool), typeof(Animazioni),
            new PropertyMetadata(false, CrescitaCambiata));

    public static bool GetCrescita(DependencyObject d) => (bool)d.GetValue(CrescitaProperty);
    public static void SetCrescita(DependencyObject d, bool v) => d.SetValue(CrescitaProperty, v);

    /// <summary>
    /// La barra cresce dal minimo solo al suo primo caricamento, e solo se questo cade dentro
    /// la finestra di ingresso aperta da <see cref="SegnaIngresso"/>.
    /// </summary>
    private static void CrescitaCambiata(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RangeBase barra)
            return;

        // Si ascolta solo il primo Loaded: BarraCaricata si sgancia da sola.
        barra.Loaded -= BarraCaricata;
        if ((bool)e.NewValue)
            barra.Loaded += BarraCaricata;
    }

    private static void BarraCaricata(object sender, RoutedEventArgs e)
    {
        if (sender is not RangeBase barra)
            return;
        // Unsubscribing first makes the growth run only on the first Loaded, even if the bar is
        // unloaded and loaded again.
        barra.Loaded -= BarraCaricata;
        Cresci(barra, DateTime.UtcNow);
    }

    /// <summary>
    /// Separata da BarraCaricata perché riceve l'ora da fuori. Dal minimo al valore vero, in
    /// <see cref="DurataCrescita"/>; restituisce se l'animazione è partita.
    /// </summary>
    internal static bool Cresci(RangeBase barra, DateTime adesso)
    {
        // Outside the entry window the bar shows its value at once; with _ultimoIngresso at
        // MinValue no bar grows until SegnaIngresso is called.
        if (Ridotte || !DentroLIngresso(adesso, _ultimoIngresso))
            return false;
        if (barra is ProgressBar progresso && progresso.IsIndeterminate)
            return false;
        // Una barra governata da ProgressoMorbido ha già la sua animazione verso il valore.
        if (barra.ReadLocalValue(ProgressoMorbido.ValoreProperty) != DependencyProperty.UnsetValue)
            return false;
        // Una barra ferma al minimo non ha nulla da cui crescere.
        var traguardo = barra.Value;
        // A value at or below the minimum would animate from the minimum to itself or downward.
        if (traguardo <= barra.Minimum)
            return false;
        // Any failure to start the animation is reported as false and the bar keeps its value.
        try
        {
            Breve(barra, RangeBase.ValueProperty, barra.Minimum, traguardo, DurataCrescita,
                  new CubicEase { EasingMode = EasingMode.EaseOut });
        }
        catch
        {
            return false;
        }
        return true;
    }

    /// <summary>Aggancia alla finestra l'animazione di apertura.</summary>
    public static void AllApertura(Window finestra)
    {
        if (finestra is null)
            return;
        Interaction.GetBehaviors(finestra).Add(new AperturaFinestra());
    }

    internal static bool AnimazioniRidotte => Ridotte;

    internal static DateTime UltimoIngresso => _ultimoIngresso;

    /// <summary>
    /// Segna l'ingresso in una pagina: per <see cref="FinestraDiIngresso"/> le barre che si
    /// caricano crescono dal minimo.
    /// </summary>
    public static void SegnaIngresso() => _ultimoIngresso = DateTime.UtcNow;

    /// <summary>
    /// La finestra dopo l'ingresso entro cui una barra caricata cresce ancora.
    /// </summary>
    public static readonly TimeSpan FinestraDiIngresso = TimeSpan.FromMilliseconds(1500);

    /// <summary>Vero se l'ora data cade dentro la finestra che parte dall'ingresso.</summary>
    internal static bool DentroLIngresso(DateTime adesso, DateTime ingresso)
        => adesso - ingresso >= TimeSpan.Zero && adesso - ingresso <= FinestraDiIngresso;

    public static readonly TimeSpan DurataCrescita = TimeSpan.FromMilliseconds(300);

    private static DateTime _ultimoIngresso = DateTime.MinValue;

    // =================================================================
    // IL DECORSO DELLA BARRA
    // =================================================================

    /// <summary>
    /// Il ritardo del prossimo movimento: i movimenti che partono insieme si mettono in fila a
    /// <see cref="Passo"/> l'uno dall'altro, mai più lontano di <see cref="Massimo"/>.
    /// </summary>
    internal static TimeSpan Turno() => Turno(DateTime.UtcNow);
    internal static TimeSpan Turno(DateTime adesso)
    {
        // The queue starts from now if the previous slot is already past, so motions after a pause
        // have no delay.
        var primo = _prossimoTurno > adesso ? _prossimoTurno : adesso;
        var ritardo = primo - adesso;
        // Example: seven motions at once get 0, 40, 80, 120, 160, 200, 240 ms; the eighth would
        // want 280 and is capped at 240, and the next after it also at 240.
        if (ritardo > Massimo)
        {
            // Oltre il massimo la fila riparte da ora: il ritardo non si accumula.
            ritardo = Massimo;
            primo = adesso + Massimo;
        }
        // Each call reserves a slot; the next caller waits one Passo after this one.
        _prossimoTurno = primo + Passo;
        return ritardo;
    }
    internal static void SvuotaTurni() => _prossimoTurno = DateTime.MinValue;

    public static readonly TimeSpan Passo = TimeSpan.FromMilliseconds(40);
    public static readonly TimeSpan Massimo = TimeSpan.FromMilliseconds(240);

    private static DateTime _prossimoTurno = DateTime.MinValue;

    /// <summary>L'ultima animazione per coppia: l'uscita di una non cancella quella di sua sorella,
    /// né il valore di un'animazione più recente.</summary>
    private static readonly ConditionalWeakTable<IAnimatable, Dictionary<DependencyProperty, AnimationClock>>
        _ultimoMovimento = [];
}
