using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using BraleTra.Helpers;

namespace BraleTra.Controls;

/// <summary>
/// Anello di progresso diviso in parti colorate, con un testo al centro (il tempo
/// rimasto, o la percentuale). Il colore di ogni parte è la risorsa che porta il nome
/// del suo stato.
/// </summary>
public sealed class AnelloParti : FrameworkElement
{
    /// <summary>Le parti da mostrare, nell'ordine in cui stanno sull'anello.</summary>
    public static readonly DependencyProperty PartiProperty =
        DependencyProperty.Register(nameof(Parti), typeof(IReadOnlyList<(double W, string Stato)>),
            typeof(AnelloParti),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender, PartiCambiate));

    /// <summary>Il testo al centro dell'anello — il tempo rimasto, o la percentuale.</summary>
    public static readonly DependencyProperty CentroProperty =
        DependencyProperty.Register(nameof(Centro), typeof(string), typeof(AnelloParti),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Quanto è largo l'anello, in pixel.</summary>
    public static readonly DependencyProperty SpessoreProperty =
        DependencyProperty.Register(nameof(Spessore), typeof(double), typeof(AnelloParti),
            new FrameworkPropertyMetadata(6.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Quanta parte dell'anello è disegnata (0…1).</summary>
    public static readonly DependencyProperty ProgressoProperty =
        DependencyProperty.Register(nameof(Progresso), typeof(double), typeof(AnelloParti),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Le parti da mostrare, nell'ordine in cui stanno sull'anello.</summary>
    public IReadOnlyList<(double W, string Stato)>? Parti
    {
        get => (IReadOnlyList<(double, string)>?)GetValue(PartiProperty);
        set => SetValue(PartiProperty, value);
    }

    /// <summary>Il testo al centro dell'anello — il tempo rimasto, o la percentuale.</summary>
    public string Centro
    {
        get => (string)GetValue(CentroProperty);
        set => SetValue(CentroProperty, value);
    }

    /// <summary>Quanto è largo l'anello, in pixel.</summary>
    public double Spessore
    {
        get => (double)GetValue(SpessoreProperty);
        set => SetValue(SpessoreProperty, value);
    }

    /// <summary>Quanta parte dell'anello è disegnata (0…1).</summary>
    public double Progresso
    {
        get => (double)GetValue(ProgressoProperty);
        set => SetValue(ProgressoProperty, value);
    }

    /// <summary>
    /// Quanto è avanzata la transizione dalla forma di prima a quella di ora.
    /// 1 = nessuna transizione; riparte da 0 a ogni forma nuova e sale fino a 1.
    /// </summary>
    public static readonly DependencyProperty CambioProperty =
        DependencyProperty.Register(nameof(Cambio), typeof(double), typeof(AnelloParti),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Quanto è avanzata la transizione tra due forme (0…1).</summary>
    public double Cambio
    {
        get => (double)GetValue(CambioProperty);
        set => SetValue(CambioProperty, value);
    }

    /// <summary>La durata di ingresso dell'anello: 600 ms.</summary>
    public static readonly System.TimeSpan Durata = System.TimeSpan.FromMilliseconds(600);

    /// <summary>
    /// Le parti com'erano prima della forma di ora — la foto da cui parte la transizione
    /// (<see cref="AMetaStrada"/>).
    /// </summary>
    private IReadOnlyList<(double W, string Stato)>? _prima;

    /// <summary>
    /// Il primo ingresso sullo schermo di questo anello, già fatto. Il Loaded scatta
    /// anche a ogni ricostruzione della pagina.
    /// </summary>
    private bool _ingressoFatto;

    public AnelloParti()
    {
        Loaded += AlPrimoIngresso;
    }

    /// <summary>
    /// Registrata una forma nuova: si tiene quella di prima e, quando l'anello è in vista
    /// (<see cref="Helpers.CambioAVista"/>), la transizione parte da zero.
    /// </summary>
    private static void PartiCambiate(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // PartiCambiate is static, so the owning instance comes from d; _prima is per instance and
        // is never shared between rings.
        var t = (AnelloParti)d;
        var prima = e.OldValue as IReadOnlyList<(double W, string Stato)>;
        var dopo  = e.NewValue as IReadOnlyList<(double W, string Stato)>;
        // With motion off, or no real change, _prima is dropped and the next render jumps straight
        // to the new shape.
        if (!Movimento.Attive || !DaMuovere(prima, dopo))
        {
            t._prima = null;
            return;
        }

        // A copy taken now, so the start of the transition stays fixed even if the old list is
        // changed later; null clears it so OnRender draws Parti directly.
        t._prima = prima?.ToArray();
        CambioAVista.QuandoAVista(t, () =>
        {
            // Any failure to start the animation is swallowed: Cambio then stays where it was and
            // the ring still draws Parti.
            try { Animazioni.Breve(t, CambioProperty, 0d, 1d, CambioAVista.Durata,
                new System.Windows.Media.Animation.CubicEase { EasingMode =
                    System.Windows.Media.Animation.EasingMode.EaseOut }); }
            catch { }
        });
    }

    /// <summary>
    /// Se tra le due forme c'è qualcosa da muovere: entrambe non vuote, e diverse per
    /// numero, ordine degli stati o pesi.
    /// </summary>
    public static bool DaMuovere(IReadOnlyList<(double W, string Stato)>? prima,
        IReadOnlyList<(double W, string Stato)>? dopo)
    {
        // Negative weights count as zero here, so a shape whose weights are all zero or negative
        // never starts a transition from or towards "nothing".
        if (prima == null || dopo == null
            || prima.Sum(p => Math.Max(0, p.W)) <= 0
            || dopo.Sum(p => Math.Max(0, p.W)) <= 0)
            return false;
        if (prima.Count != dopo.Count) return true;
        for (int i = 0; i < dopo.Count; i++)
        {
            // Weights closer than 1e-9 count as equal, so rounding noise from a recomputation does
            // not restart the animation.
            if (prima[i].Stato != dopo[i].Stato || Math.Abs(prima[i].W - dopo[i].W) > 1e-9)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Le parti a un punto <paramref name="t"/> (0…1) della strada tra due forme: ogni stato
    /// di dopo passa dal peso che aveva prima (0 se non c'era) al suo; quelli che
    /// spariscono si restringono fino a zero, in fondo.
    /// </summary>
    public static List<(double W, string Stato)> AMetaStrada(IReadOnlyList<(double W, string Stato)> prima,
        IReadOnlyList<(double W, string Stato)> dopo, double t)
    {
        double k = Math.Clamp(t, 0, 1);
        var r = new List<(double W, string Stato)>();
        foreach (var (w, stato) in dopo)
        {
            // Weights of the same state in prima are summed, so a state that appears twice there
            // starts from its total; a new state starts from 0.
            double da = prima.Where(p => p.Stato == stato).Select(p => p.W).DefaultIfEmpty(0).Sum();
            // Linear interpolation: with da 2, w 6 and k 0.25 the weight is 2 + 4 × 0.25 = 3.
            r.Add((da + (w - da) * k, stato));
        }
        foreach (var (w, stato) in prima)
        {
            // States that disappear are appended after all of dopo's, so they shrink at the end of
            // the ring and never push the surviving parts around.
            if (!dopo.Any(p => p.Stato == stato))
                r.Add((w * (1 - k), stato));
        }
        return r;
    }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new FrameworkElementAutomationPeer(this);

    /// <summary>
    /// Al primo ingresso sullo schermo l'anello parte da "niente" e va alla sua forma.
    /// Solo quel primo giro: una ricostruzione successiva della pagina trova già <c>1</c>.
    /// </summary>
    private void AlPrimoIngresso(object s, RoutedEventArgs e)
    {
        // Unsubscribing and the flag together keep a later Loaded, after a page rebuild, from
        // replaying the entry animation.
        Loaded -= AlPrimoIngresso;
        if (_ingressoFatto) return;
        _ingressoFatto = true;

        // The entry animation only runs within the app's entry window; outside it Progresso stays
        // 1 and the ring appears whole at once.
        if (!Movimento.Attive || !Animazioni.DentroLIngresso(System.DateTime.UtcNow, Animazioni.UltimoIngresso))
            return;
        try
        {
            Animazioni.Breve(this, ProgressoProperty, 0d, 1d, Durata,
                new System.Windows.Media.Animation.CubicEase { EasingMode =
                    System.Windows.Media.Animation.EasingMode.EaseOut });
        }
        catch { }
    }

    /// <summary>Ciò che c'è da disegnare: gli spicchi pieni (colore della parte), ciascuno
    /// con l'angolo di partenza e l'ampiezza in gradi.</summary>
    public static List<(double Dal, double Quanto, string Stato)> Spicchi(
        IReadOnlyList<(double W, string Stato)> parti, double progresso, double stacco = 3)
    {
        var r = new List<(double, double, string)>();
        // Only positive weights take part, so zero or negative parts take no angle and produce no
        // spoke.
        var p = (parti ?? Array.Empty<(double, string)>()).Where(x => x.W > 0).ToList();
        double tot = p.Sum(x => x.W);
        // With nothing to share, the result is empty and OnRender draws only the grey track.
        if (tot <= 0) return r;

        double fine = 360 * Math.Clamp(progresso, 0, 1);
        double a = 0;
        foreach (var (w, stato) in p)
        {
            // The angle always comes from the full total, not from progress: with weights 1 and 3
            // the spokes are 90° and 270°, and at progresso 0.5 (fine 180°) the second is cut to
            // 90°.
            double gradi = 360 * w / tot;
            // Parts that start beyond the end of the progress are skipped; the ones after them
            // would lie there too.
            if (a >= fine) break;
            double quanto = Math.Min(gradi, fine - a);
            // Tra due spicchi un solco sottile, che si veda anche con colori vicini.
            double s = p.Count > 1 ? Math.Min(stacco, quanto * 0.4) : 0;
            // Each spoke stays at least 0.1° wide so a very small part still shows; a stays on the
            // uncut angle, so the gaps do not pile up.
            r.Add((a, Math.Max(0.1, quanto - s), stato));
            a += gradi;
        }
        return r;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double l = ActualWidth, h = ActualHeight;
        // At 4 pixels or less there is no room for the track and the text.
        if (l <= 4 || h <= 4) return;
        double s = Math.Max(2, Spessore);
        // The radius runs to the middle of the stroke: in a 100×100 box with thickness 6 it is 47,
        // so the outer edge touches the border.
        double raggio = (Math.Min(l, h) - s) / 2;
        var centro = new Point(l / 2, h / 2);

        // Un punto dell'anello a una certa ora (0 = in alto, in senso orario).
        Point P(double gradi)
        {
            // The −90° shift moves angle 0 from the right-hand side of WPF's axes to the top.
            double a = (gradi - 90) * Math.PI / 180;
            return new Point(centro.X + raggio * Math.Cos(a), centro.Y + raggio * Math.Sin(a));
        }

        var tracciato = TryFindResource("EroeTracciaNeutra") as Brush ?? Brushes.LightGray;
        dc.DrawEllipse(null, new Pen(tracciato, s), centro, raggio, raggio);

        // A metà della transizione tra due forme, le parti disegnate si muovono da quelle
        // di prima a quelle di dopo. A fine cambio combaciano con le Parti, senza salti.
        var daDisegnare = Cambio < 1 && _prima != null
            ? AMetaStrada(_prima, Parti ?? System.Array.Empty<(double, string)>(), Cambio)
            : Parti;
        foreach (var (dal, quanto, stato) in Spicchi(daDisegnare, Progresso))
        {
            // An unknown or empty state falls back to grey instead of leaving a hole in the ring.
            if (TryFindResource(stato ?? "") is not Brush colore) colore = Brushes.Gray;
            var penna = new Pen(colore, s) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat };
            // Un solo spicchio pieno = cerchio intero (l'arco non chiuso farebbe un buco).
            if (quanto >= 359.9)
                dc.DrawEllipse(null, penna, centro, raggio, raggio);
            else
            {
                var sg = new StreamGeometry();
                using (var ctx = sg.Open())
                {
                    ctx.BeginFigure(P(dal), false, false);
                    // isLargeArc must be true above 180°, or ArcTo would pick the short arc
                    // between the same two points.
                    ctx.ArcTo(P(dal + quanto), new Size(raggio, raggio), 0,
                        quanto > 180, SweepDirection.Clockwise, true, false);
                }
                // Freezing the geometry lets WPF skip change tracking; it is rebuilt at every
                // render anyway.
                sg.Freeze();
                dc.DrawGeometry(null, penna, sg);
            }
        }

        // Il testo al centro, contenuto entro l'anello: misurato all'istante e
        // rimpicciolito a passi, mai tagliato sul vivo dell'anello.
        var testo = Centro ?? "";
        if (testo.Length > 0)
        {
            double pxPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // Available width: the inner diameter less 4 pixels of margin per side. With radius 47
            // and thickness 6 this gives 2 × 44 − 8 = 80.
            double interno = 2 * (raggio - s / 2) - 8;
            // Starting size about 0.62 of the radius, never below 10.
            double em = Math.Max(10, raggio * 0.62);
            FormattedText ft;
            for (;;)
            {
                ft = new FormattedText(testo, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Segoe UI Variable Display, Segoe UI"),
                        FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
                    em, TryFindResource("Testo1") as Brush ?? Brushes.Black, pxPerDip);
                // The size drops one unit at a time; at 10 it stops even if the text still
                // overflows, so the loop always ends.
                if (ft.Width <= interno || em <= 10) break;
                em -= 1;
            }
            dc.DrawText(ft, new Point(centro.X - ft.Width / 2, centro.Y - ft.Height / 2));
        }
    }
}
