using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace BraleTra.Helpers;

/// <summary>
/// Riscrive la rotellina come la si aspetta in Windows: un pezzetto per scatto, non
/// dalla cima al fondo di colpo.
///
/// Si aggancia alla finestra: a ogni scatto sale fino al primo ScrollViewer che scorre
/// davvero e lo sposta di un passo fisso, in righe o in pixel secondo come misura.
/// Cursori, caselle combinate, caselle numeriche e testi che scorrono da se' restano
/// con la loro rotellina.
/// </summary>
public static class MouseWheelHelper
{
    public static readonly DependencyProperty EnableProperty =
        DependencyProperty.RegisterAttached("Enable", typeof(bool), typeof(MouseWheelHelper), new PropertyMetadata(false));

    public static bool GetEnable(DependencyObject obj) => (bool)obj.GetValue(EnableProperty);
    public static void SetEnable(DependencyObject obj, bool value) => obj.SetValue(EnableProperty, value);

    /// <summary>Righe per scatto, come di serie in Windows.</summary>
    private const double LinesPerNotch = 3;

    /// <summary>Il delta di uno scatto della rotellina.</summary>
    private const double WheelDelta = 120;
    private const double PixelsPerLine = 16; // altezza di riga quando non se ne trova una vera
    private const int MaxHops = 400;

    public static void AttachToWindow(Window window)
    {
        window.AddHandler(UIElement.MouseWheelEvent, new MouseWheelEventHandler(OnMouseWheel), handledEventsToo: true);
    }

    private static void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source) return;
        // Sliders, combo boxes, number boxes and text boxes with their own overflow keep their
        // native wheel behaviour.
        if (HasInteractiveAncestor(source)) return;

        var sv = FindScrollableAncestor(source);
        // The scroller named NavScroll is left to its own handling.
        if (sv is null || sv.Name == "NavScroll") return;

        // Example: one notch (delta 120) gives 3 lines; in pixels with 24-pixel rows that is 72,
        // with no row height 3 × 16 = 48.
        double passo = PassoDelloScatto(e.Delta, MisuraInPixel(sv), AltezzaDiUnaRiga(sv));
        // Positive delta means wheel up, so the offset decreases; ScrollToVerticalOffset clamps
        // out-of-range values.
        sv.ScrollToVerticalOffset(sv.VerticalOffset - passo);
        // Marking handled stops the default handler from also scrolling; the window handler sees
        // events already handled inside too.
        e.Handled = true;
    }

    /// <summary>
    /// Quanto spostare per un delta: tre righe per scatto. Se lo ScrollViewer misura in
    /// pixel, le righe si moltiplicano per l'altezza di una riga (o per 16 se non la si conosce);
    /// altrimenti il passo resta in elementi.
    /// </summary>
    internal static double PassoDelloScatto(int delta, bool misuraInPixel, double altezzaRiga)
    {
        double passo = delta / WheelDelta * LinesPerNotch;
        if (!misuraInPixel) return passo;

        double h = altezzaRiga > 1 ? altezzaRiga : PixelsPerLine;
        return passo * h;
    }

    /// <summary>
    /// True se lo spostamento va in pixel: quando il contenuto non scorre per elementi,
    /// o quando il controllo che lo ospita scorre per pixel.
    /// </summary>
    private static bool MisuraInPixel(ScrollViewer sv)
    {
        // Without content scrolling, offsets are in pixels; with it they are in items unless the
        // owning control scrolls by pixel.
        if (!sv.CanContentScroll) return true;

        DependencyObject? owner = sv.TemplatedParent;

        if (owner is not null
            && VirtualizingPanel.GetScrollUnit(owner) == ScrollUnit.Pixel)
            return true;

        return false;
    }

    private static double AltezzaDiUnaRiga(ScrollViewer sv)
    {
        if (sv.TemplatedParent is not ItemsControl ic) return 0;

        int n = ic.Items.Count;
        // Only the first five realized containers are sampled; unrealized or zero-height rows are
        // skipped.
        for (int i = 0; i < n && i < 5; i++)
        {
            if (ic.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement fe && fe.ActualHeight > 1)
                return fe.ActualHeight;
        }
        return 0; // senza una misura vera si tiene il vecchio 16, non si inventa nulla
    }

    private static bool HasInteractiveAncestor(DependencyObject element)
    {
        var current = element;
        // The hop limit guards against overly deep or cyclic parent chains.
        for (int hops = 0; current is not null && hops < MaxHops; current = GetParent(current), hops++)
        {
            if (current is Slider or ComboBox) return true;
            if (current is System.Windows.Controls.Primitives.TextBoxBase tb && tb.ExtentHeight > tb.ViewportHeight)
                return true;

            // Matched by type name so no library reference is needed; any type with that name is
            // excluded.
            if (current.GetType().Name == "NumberBox") return true;
        }
        return false;
    }

    private static ScrollViewer? FindScrollableAncestor(DependencyObject element)
    {
        var current = element;
        for (int hops = 0; current is not null && hops < MaxHops; current = GetParent(current), hops++)
        {
            // Only a scroller that can actually move vertically qualifies, so the wheel bubbles
            // past non-scrolling nested ones.
            if (current is ScrollViewer sv
                && sv.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled
                && sv.ScrollableHeight > 0)
                return sv;
        }
        return null;
    }

    private static DependencyObject? GetParent(DependencyObject d)
    {
        // Content elements that are not visuals, such as text runs, have only a logical parent.
        if (d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D)
            return System.Windows.Media.VisualTreeHelper.GetParent(d);
        return LogicalTreeHelper.GetParent(d);
    }
}
