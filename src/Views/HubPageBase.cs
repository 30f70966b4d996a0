using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BraleTra.Views;

/// <summary>
/// Ciò che un hub deve al proprio scorrimento quando accoglie una scheda: un limite di altezza
/// come DependencyProperty attached e il panning degli scorrimenti interni.
/// </summary>
public static class HubPageBase
{
    /// <summary>
    /// L'altezza massima che la scheda dà al proprio scorrimento quand'è un hub accolto.
    /// NaN: fuori dall'hub, niente limite.
    /// </summary>
    public static readonly DependencyProperty HostedMaxHeightProperty =
        DependencyProperty.RegisterAttached(
            "HostedMaxHeight", typeof(double), typeof(HubPageBase),
            new PropertyMetadata(double.NaN));

    public static double GetHostedMaxHeight(DependencyObject obj) =>
        (double)obj.GetValue(HostedMaxHeightProperty);

    public static void SetHostedMaxHeight(DependencyObject obj, double value) =>
        obj.SetValue(HostedMaxHeightProperty, value);

    /// <summary>
    /// Applica (o toglie) il limite di altezza dell'hub alla scheda, ne chiede una nuova misura
    /// e adegua il panning degli scorrimenti interni.
    /// </summary>
    public static void SetHostedScrolling(Page? page, bool hosted)
    {
        // A null page is ignored.
        if (page is null) return;

        // Limits go on first and the measure is invalidated before panning changes, so the new
        // MaxHeight takes effect on the next layout.
        ApplyHostedLimits(page, hosted);
        page.InvalidateMeasure();

        ApplicaPanning(page, hosted);
    }

    /// <summary>
    /// In hosting gli scorrimenti verticali fuori da un elemento limitato non reggono il panning;
    /// fuori dall'hub tornano al panning verticale.
    /// </summary>
    private static void ApplicaPanning(DependencyObject node, bool hosted,
        bool dentroUnaLista = false)
    {
        // Oltre un elemento con limite di altezza non si tocca più il panning.
        if (node is FrameworkElement fe && !double.IsNaN(GetHostedMaxHeight(fe)))
        {
            // Once set, the flag passes to every descendant, so scrollers inside a height-limited
            // element keep their own panning.
            dentroUnaLista = true;
        }

        // Horizontal-only scrollers and those with the vertical bar disabled are left alone in
        // both directions.
        if (node is ScrollViewer sv && !dentroUnaLista
            && sv.PanningMode != PanningMode.HorizontalOnly
            && sv.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled)
        {
            // With PanningMode.None, touch panning is left to the hub's scroller instead of being
            // taken by the inner one.
            sv.PanningMode = hosted
                ? PanningMode.None
                : PanningMode.VerticalOnly;
        }

        foreach (object child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is DependencyObject childDo)
            {
                ApplicaPanning(childDo, hosted, dentroUnaLista);
            }
        }
    }

    // Percorre l'albero logico: in hosting dà a ogni elemento il proprio limite di altezza,
    // fuori dall'hub lo toglie.
    private static void ApplyHostedLimits(DependencyObject node, bool hosted)
    {
        // Only elements carrying a HostedMaxHeight are touched; leaving the hub sets
        // PositiveInfinity, the WPF default, clearing any MaxHeight set in markup too.
        if (node is FrameworkElement fe && !double.IsNaN(GetHostedMaxHeight(fe)))
        {
            fe.MaxHeight = hosted
                ? GetHostedMaxHeight(fe)
                : double.PositiveInfinity;
        }

        // The logical tree is walked, so elements created only by templates are not reached.
        foreach (object child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is DependencyObject childDo)
            {
                ApplyHostedLimits(childDo, hosted);
            }
        }
    }
}
