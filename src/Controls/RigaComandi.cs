using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace BraleTra.Controls;

/// <summary>
/// Mette dato e comandi sulla stessa riga quando ci sta, e li impila se la
/// finestra li allarga. A differenza di uno StackPanel orientato, decide da
/// sé quando andare a capo, a seconda della larghezza che gli viene data.
/// </summary>
public class RigaComandi : Panel
{
    public static readonly DependencyProperty SpazioProperty =
        DependencyProperty.Register(nameof(Spazio), typeof(double),
            typeof(RigaComandi), new FrameworkPropertyMetadata(18.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty SpazioACapoProperty =
        DependencyProperty.Register(nameof(SpazioACapo), typeof(double),
            typeof(RigaComandi), new FrameworkPropertyMetadata(14.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure));

    // Quando va a capo i comandi possono scendere a sinistra, invece di
    // restare a destra.
    public static readonly DependencyProperty ACapoASinistraProperty =
        DependencyProperty.Register(nameof(ACapoASinistra), typeof(bool),
            typeof(RigaComandi), new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.AffectsMeasure));

    // Quanto i comandi vanno a capo rientrati; vale solo se ACapoASinistra
    // è acceso.
    public static readonly DependencyProperty RientroACapoProperty =
        DependencyProperty.Register(nameof(RientroACapo), typeof(double),
            typeof(RigaComandi), new FrameworkPropertyMetadata(0.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double Spazio { get => (double)GetValue(SpazioProperty); set => SetValue(SpazioProperty, value); }

    public double SpazioACapo { get => (double)GetValue(SpazioACapoProperty); set => SetValue(SpazioACapoProperty, value); }

    public bool ACapoASinistra { get => (bool)GetValue(ACapoASinistraProperty); set => SetValue(ACapoASinistraProperty, value); }

    public double RientroACapo { get => (double)GetValue(RientroACapoProperty); set => SetValue(RientroACapoProperty, value); }

    // Le file dei comandi allineate a destra scendono a sinistra quando si
    // va a capo; si segnano quelle spostate, così tornano a destra solo loro.
    private static readonly DependencyProperty FilaSpostataProperty =
        DependencyProperty.RegisterAttached("FilaSpostata", typeof(bool),
            typeof(RigaComandi), new PropertyMetadata(false));

    public bool ComandiACapo { get; private set; }

    private UIElement? Dato => InternalChildren.Count > 0 ? InternalChildren[0] : null;

    private UIElement? Comandi => InternalChildren.Count > 1 ? InternalChildren[1] : null;

    protected override Size MeasureOverride(Size disponibile)
    {
        var dato = Dato;
        var comandi = Comandi;
        var larghezza = disponibile.Width;
        // Con larghezza infinita non si va mai a capo.
        var infinita = double.IsInfinity(larghezza) || double.IsNaN(larghezza);

        // With no commands there is nothing to wrap, so the value alone takes the whole space it
        // is given.
        if (comandi == null)
        {
            ComandiACapo = false;
            if (dato == null) return new Size(0, 0);
            dato.Measure(disponibile);
            return dato.DesiredSize;
        }

        // The commands are measured at infinite size first, so their natural single-line width
        // decides whether the row wraps, not a width squeezed to fit.
        comandi.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var larghezzaComandi = comandi.DesiredSize.Width;

        var larghezzaDato = 0.0;
        if (dato != null)
        {
            dato.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            larghezzaDato = dato.DesiredSize.Width;
        }

        // Only a real overflow drops the commands: half a pixel of slack keeps rounding in the two
        // widths from flipping the row on and off at the edge. Example: dato 200, Spazio 18,
        // comandi 120 make 338, which still fits a width of 337.6.
        ComandiACapo = !infinita && larghezzaDato + Spazio + larghezzaComandi > larghezza + 0.5;

        // Gli stessi comandi si allineano a destra sulla riga, e a sinistra
        // quando scendono.
        if (ACapoASinistra) AllineaLeFile(comandi, ComandiACapo);

        if (!ComandiACapo)
        {
            var mc = comandi.DesiredSize;
            var md = dato?.DesiredSize ?? new Size(0, 0);
            return new Size(md.Width + Spazio + mc.Width, Math.Max(md.Height, mc.Height));
        }

        // When wrapped, the commands are measured again with the real width minus the indent, so a
        // panel inside them can wrap too; the arrange pass reads this second DesiredSize.
        comandi.Measure(new Size(Math.Max(0, larghezza - Rientro), double.PositiveInfinity));
        var spazioComandi = comandi.DesiredSize;
        var spazioDato = new Size(0, 0);
        if (dato != null)
        {
            dato.Measure(new Size(larghezza, double.PositiveInfinity));
            spazioDato = dato.DesiredSize;
        }

        // Example: dato 30 high, SpazioACapo 14, comandi 32 high give 76 of height; the width is
        // the wider of the value and the indented commands.
        return new Size(Math.Max(spazioDato.Width, Rientro + spazioComandi.Width),
            spazioDato.Height + SpazioACapo + spazioComandi.Height);
    }

    /// <summary>
    /// ArrangeOverride trusts ComandiACapo and the DesiredSize values left by the last measure; it
    /// never decides on wrapping by itself.
    /// </summary>
    protected override Size ArrangeOverride(Size finale)
    {
        var dato = Dato;
        var comandi = Comandi;

        if (comandi == null)
        {
            dato?.Arrange(new Rect(0, 0, finale.Width, finale.Height));
            return finale;
        }

        var mc = comandi.DesiredSize;
        var md = dato?.DesiredSize ?? new Size(0, 0);

        if (!ComandiACapo)
        {
            // On one row the commands keep their natural width against the right edge, and the
            // value gets what is left minus Spazio, never below zero.
            var x = Math.Max(0, finale.Width - mc.Width);
            dato?.Arrange(new Rect(0, Centrato(md.Height, finale.Height),
                Math.Max(0, x - Spazio), md.Height));
            comandi.Arrange(new Rect(x, Centrato(mc.Height, finale.Height), mc.Width, mc.Height));
            return finale;
        }

        dato?.Arrange(new Rect(0, 0, finale.Width, md.Height));
        // A sinistra i comandi rientrano di RientroACapo, invece di tornare
        // al margine.
        var x0 = ACapoASinistra ? Math.Min(Rientro, Math.Max(0, finale.Width - mc.Width))
            : Math.Max(0, finale.Width - mc.Width);
        // The width is capped at the final width, so commands wider than the panel are clipped
        // instead of running out to the right.
        comandi.Arrange(new Rect(x0, md.Height + SpazioACapo, Math.Min(mc.Width, finale.Width), mc.Height));
        return finale;
    }

    /// <summary>
    /// A negative RientroACapo counts as zero, and it has no effect at all unless ACapoASinistra is
    /// on.
    /// </summary>
    private double Rientro => ACapoASinistra ? Math.Max(0, RientroACapo) : 0;

    /// <summary>
    /// Only direct FrameworkElement children of a Panel are touched. SetCurrentValue keeps any
    /// local value or binding on HorizontalAlignment, and the private flag makes sure only rows
    /// this method moved are put back to the right.
    /// </summary>
    private static void AllineaLeFile(UIElement comandi, bool aCapo)
    {
        if (comandi is not Panel pannello) return;
        foreach (UIElement figlio in pannello.Children)
        {
            if (figlio is not FrameworkElement fila) continue;
            if (aCapo && fila.HorizontalAlignment == HorizontalAlignment.Right)
            {
                fila.SetCurrentValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
                fila.SetValue(FilaSpostataProperty, true);
            }
            else if (!aCapo && (bool)fila.GetValue(FilaSpostataProperty))
            {
                fila.SetCurrentValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
                fila.ClearValue(FilaSpostataProperty);
            }
        }
    }

    /// <summary>
    /// When the element is taller than the space, the offset is clamped to zero so it starts at the
    /// top and never moves up.
    /// </summary>
    private static double Centrato(double altezza, double disponibile) => Math.Max(0, (disponibile - altezza) / 2);
}
