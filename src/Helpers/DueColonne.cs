using System;
using System.Windows;
using System.Windows.Controls;

namespace BraleTra.Helpers;

/// <summary>
/// Pannello per due bambini: se la larghezza arriva alla soglia li mette
/// affiancati, dividendo lo spazio fra loro secondo i pesi o la proporzione;
/// sotto la soglia li mette uno sopra l'altro. Un bambino nascosto non prende
/// spazio e non si conta lo spazio fra i due.
/// </summary>
public sealed class DueColonne : Panel
{
    /// <summary>
    /// Sotto questa larghezza i bambini si mettono uno sopra l'altro.
    /// </summary>
    public static readonly DependencyProperty SogliaProperty =
        DependencyProperty.Register(nameof(Soglia), typeof(double), typeof(DueColonne),
            new FrameworkPropertyMetadata(880.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Lo spazio fra i due bambini, orizzontale e verticale.</summary>
    public static readonly DependencyProperty SpazioProperty =
        DependencyProperty.Register(nameof(Spazio), typeof(double), typeof(DueColonne),
            new FrameworkPropertyMetadata(16.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Quanto dello spazio disponibile prende il primo bambino quando i
    /// pesi non sono dati a entrambi.</summary>
    public static readonly DependencyProperty ProporzioneProperty =
        DependencyProperty.Register(nameof(Proporzione), typeof(double), typeof(DueColonne),
            new FrameworkPropertyMetadata(0.5,
                FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Il peso di un bambino nella divisione della larghezza; conta solo
    /// se entrambi i bambini ne hanno uno maggiore di zero.</summary>
    public static readonly DependencyProperty PesoProperty =
        DependencyProperty.RegisterAttached("Peso", typeof(double), typeof(DueColonne),
            new FrameworkPropertyMetadata(0d,
                FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public double Soglia
    {
        get => (double)GetValue(SogliaProperty);
        set => SetValue(SogliaProperty, value);
    }

    public double Spazio
    {
        get => (double)GetValue(SpazioProperty);
        set => SetValue(SpazioProperty, value);
    }

    public double Proporzione
    {
        get => (double)GetValue(ProporzioneProperty);
        set => SetValue(ProporzioneProperty, value);
    }

    public static double GetPeso(DependencyObject d) => (double)d.GetValue(PesoProperty);
    public static void SetPeso(DependencyObject d, double v) => d.SetValue(PesoProperty, v);

    /// <summary>
    /// Se la larghezza data basta ad affiancare i due bambini. Una larghezza
    /// infinita non li affianca mai.
    /// </summary>
    public static bool Affiancate(double larghezza, double soglia) =>
        !double.IsInfinity(larghezza) && larghezza >= soglia;

    /// <summary>
    /// La larghezza di ciascun bambino affiancato — il primo, poi il secondo.
    /// </summary>
    public static (double A, double B) Larghezze(
        double w, double spazio, double proporzione,
        double pesoA, double pesoB, bool aVisibile, bool bVisibile)
    {
        // A hidden second child leaves the whole width to the first, and no gap is subtracted.
        if (!bVisibile) return (w, 0);
        if (!aVisibile) return (0, w);
        // The gap comes off before the split; a width smaller than the gap leaves zero, never a
        // negative width.
        double disponibile = Math.Max(0, w - spazio);
        // Weights count only when both are positive; otherwise the proportion decides.
        double a = pesoA > 0 && pesoB > 0
            ? pesoA / (pesoA + pesoB)
            : proporzione;
        // Clamped so neither column drops below a tenth. Example: w 1000, gap 16, weights 2 and 1
        // gives 984 wide, first 656, second 328.
        double primo = Math.Round(disponibile * Math.Clamp(a, 0.1, 0.9));
        // The second takes the remainder, so rounding never loses or adds a pixel.
        return (primo, disponibile - primo);
    }

    (double A, double B) Larghezze(double w, UIElement a, UIElement b) =>
        Larghezze(w, Spazio, Proporzione,
            GetPeso(a), GetPeso(b),
            a.Visibility != Visibility.Collapsed, b.Visibility != Visibility.Collapsed);

    protected override Size MeasureOverride(Size disponibile)
    {
        double w = disponibile.Width;
        // Only the first two children are measured or arranged; any further child gets no layout.
        var comando = InternalChildren.Count > 0 ? InternalChildren[0] : null;
        var parola = InternalChildren.Count > 1 ? InternalChildren[1] : null;

        // With no children the panel asks for no space.
        if (comando is null) return new Size(0, 0);
        if (parola is null)
        {
            comando.Measure(disponibile);
            return comando.DesiredSize;
        }

        // An infinite width is never side by side, so Larghezze never sees infinity.
        if (Affiancate(w, Soglia))
        {
            var (lc, lp) = Larghezze(w, comando, parola);
            comando.Measure(new Size(lc, double.PositiveInfinity));
            parola.Measure(new Size(lp, double.PositiveInfinity));
            // Side by side the panel always claims the full width it was offered.
            return new Size(w, Math.Max(comando.DesiredSize.Height, parola.DesiredSize.Height));
        }

        // Uno sopra l'altro: le altezze si sommano. Con larghezza infinita si
        // prende quella del bambino più largo.
        comando.Measure(new Size(w, double.PositiveInfinity));
        parola.Measure(new Size(w, double.PositiveInfinity));
        var spazio = parola.Visibility == Visibility.Collapsed
            || comando.Visibility == Visibility.Collapsed ? 0 : Spazio;
        return new Size(
            double.IsInfinity(w) ? Math.Max(comando.DesiredSize.Width, parola.DesiredSize.Width) : w,
            comando.DesiredSize.Height + spazio + parola.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size finale)
    {
        var comando = InternalChildren.Count > 0 ? InternalChildren[0] : null;
        var parola = InternalChildren.Count > 1 ? InternalChildren[1] : null;
        if (comando is null) return finale;
        if (parola is null)
        {
            comando.Arrange(new Rect(finale));
            return finale;
        }

        double w = finale.Width;
        if (Affiancate(w, Soglia))
        {
            var (lc, lp) = Larghezze(w, comando, parola);
            comando.Arrange(new Rect(0, 0, lc, finale.Height));
            // The gap goes in only when both columns have width; a hidden first child lets the
            // second start at 0.
            parola.Arrange(new Rect(lc > 0 && lp > 0 ? lc + Spazio : lc, 0, lp, finale.Height));
        }
        else
        {
            // Must match the gap rule in MeasureOverride, or the arranged height would differ from
            // the measured one.
            var riga = parola.Visibility == Visibility.Collapsed
                || comando.Visibility == Visibility.Collapsed ? 0 : Spazio;
            comando.Arrange(new Rect(0, 0, w, comando.DesiredSize.Height));
            parola.Arrange(new Rect(0, comando.DesiredSize.Height + riga, w, parola.DesiredSize.Height));
        }
        return finale;
    }
}
