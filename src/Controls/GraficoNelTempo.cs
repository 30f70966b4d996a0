using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BraleTra.Helpers;

namespace BraleTra.Controls;

/// <summary>
/// Grafico nel tempo: linea, colonne, pallini o giorni. Senza assi ne' etichette.
/// I valori sono "non ancora disponibili" quando null; NaN per il minimo e il massimo
/// vuol dire "derivali dai valori".
///
/// All'ingresso il disegno cresce con <see cref="Progresso"/>; quando i valori cambiano la
/// serie passa da prima a dopo con <see cref="Cambio"/>. Senza dati bastanti al posto del
/// grafico resta la dicitura <see cref="FraseDaRiempire"/>.
/// </summary>
public class GraficoNelTempo : FrameworkElement
{
    private IReadOnlyList<double?>? _prima;
    private bool _ingressoFatto;

    public static string FraseDaRiempire
        => Loc.T("Il grafico si riempie nei prossimi giorni.", "The chart fills in over the next few days.");

    public GraficoNelTempo()
    {
        Loaded += AlPrimoIngresso;
        SnapsToDevicePixels = true;
    }

    protected override System.Windows.Automation.Peers.AutomationPeer? OnCreateAutomationPeer()
        => new System.Windows.Automation.Peers.FrameworkElementAutomationPeer(this);

    private void AlPrimoIngresso(object s, RoutedEventArgs e)
    {
        // Unsubscribing means the entry animation runs only on the first Loaded, even when the
        // control is unloaded and loaded again.
        Loaded -= AlPrimoIngresso;
        if (_ingressoFatto)
        {
            return;
        }

        _ingressoFatto = true;
        // With motion turned off, or outside the entry window, Progresso stays at its default of 1
        // and the chart appears fully drawn.
        if (!Movimento.Attive || !Animazioni.DentroLIngresso(DateTime.UtcNow, Animazioni.UltimoIngresso))
        {
            return;
        }

        // Senza i dati bastanti il grafico e' fermo sulla dicitura: niente da crescere.
        if (!AbbastanzaDati(Valori))
        {
            return;
        }

        var durata = Tipo == Forma.Linea ? DurataLinea : DurataColonne;
        // Progresso is animated from 0 to 1; the line grows over 600 ms and the other shapes over
        // 500 ms.
        try { Animazioni.Breve(this, ProgressoProperty, 0d, 1, durata, new CubicEase { EasingMode = EasingMode.EaseOut }); } catch { }
    }

    private static void ValoriCambiati(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var g = (GraficoNelTempo)d;
        // Quello che c'era prima si tiene solo se c'e' un cambio da muovere.
        if (!Movimento.Attive
            || e.OldValue is not IReadOnlyList<double?> prima
            || e.NewValue is not IReadOnlyList<double?> dopo
            || !DaMuovere(prima, dopo))
        {
            // Clearing the earlier series here means OnRender draws the new values straight away,
            // with no blend from stale data.
            g._prima = null;
            return;
        }

        // A copy is kept so that later changes to the caller's list cannot alter the starting
        // point of the blend.
        g._prima = prima.ToArray();
        // Il passaggio parte quando il riquadro e' a vista.
        System.Action? scrivi = null;
        // Failures starting the animation are swallowed; Cambio then stays where it is and the
        // chart is still drawn.
        scrivi = () => { try { Animazioni.Breve(g, CambioProperty, 0d, 1, CambioAVista.Durata, new CubicEase { EasingMode = EasingMode.EaseOut }); } catch { } };
        CambioAVista.QuandoAVista(g, scrivi);
    }

    /// <summary>
    /// Se il passaggio da una serie all'altra va mosso: entrambe hanno dati bastanti,
    /// la stessa lunghezza e almeno un punto diverso.
    /// </summary>
    public static bool DaMuovere(IReadOnlyList<double?>? prima, IReadOnlyList<double?>? dopo)
        => AbbastanzaDati(prima) && AbbastanzaDati(dopo) && prima!.Count == dopo!.Count
           && Enumerable.Range(0, dopo!.Count).Any(i => prima[i].HasValue != dopo[i].HasValue
                                                        || (prima[i].HasValue && Math.Abs(prima[i]!.Value - dopo[i]!.Value) > 1e-9));

    /// <summary>
    /// La serie a meta' del cammino tra prima e dopo (0 e' prima, 1 e' dopo).
    /// </summary>
    public static double?[] AMetaStrada(IReadOnlyList<double?> prima, IReadOnlyList<double?> dopo, double t)
        => dopo.Select((v, i) => CambioAVista.Fra(i < prima.Count ? prima[i] : null, v, t)).ToArray();

    /// <summary>
    /// C'e' qualcosa da disegnare: almeno tre numeri.
    /// </summary>
    public static bool AbbastanzaDati(IReadOnlyList<double?>? v)
        => v is not null && v.Count(x => x.HasValue) >= 3;

    /// <summary>
    /// Minimo e massimo del grafico: quelli imposti, o quelli dei valori con un margine
    /// sopra e sotto (e se una serie e' piatta li allarga per non dividere per zero).
    /// </summary>
    public static (double Min, double Max) Scala(IReadOnlyList<double?>? v, double minimo, double massimo)
    {
        var dati = (v ?? Array.Empty<double?>()).Where(x => x.HasValue).Select(x => x!.Value).ToList();
        // With no numbers at all the scale falls back to 0 to 1.
        var a = double.IsNaN(minimo) ? (dati.Count > 0 ? dati.Min() : 0) : minimo;
        var b = double.IsNaN(massimo) ? (dati.Count > 0 ? dati.Max() : 1) : massimo;
        // The margin is added only when both limits come from the data; a limit that is set
        // explicitly is kept exactly.
        if (double.IsNaN(minimo) && double.IsNaN(massimo) && dati.Count > 0)
        {
            // The margin is the largest of 15% of the span, 2% of the top value and 0.5. Example:
            // values 10 to 20 give pad = max(1.5, max(0.4, 0.5)) = 1.5, so the scale runs from 8.5
            // to 21.5.
            var pad = Math.Max((b - a) * 0.15, Math.Max(Math.Abs(b) * 0.02, 0.5));
            a -= pad; b += pad;
        }
        // A flat range (or a maximum set at or below the minimum) is widened to one unit so the
        // height division never divides by zero.
        if (b - a < 1e-9)
        {
            b = a + 1;
        }
        return (a, b);
    }

    /// <summary>
    /// Tangenti di una curva che passa per i punti, senza uscire mai dall'intervallo che
    /// va da un punto al seguente.
    /// </summary>
    public static double[] TangentiMonotone(IReadOnlyList<Point> p)
    {
        var n = p.Count;
        var t = new double[n];
        // With fewer than two points there is no segment, so the tangents stay all zero.
        if (n < 2)
        {
            return t;
        }
        var d = new double[n - 1];
        for (var i = 0; i < n - 1; i++)
        {
            // The 1e-9 floor on the horizontal step keeps two points with the same X from dividing
            // by zero.
            d[i] = (p[i + 1].Y - p[i].Y) / Math.Max(1e-9, p[i + 1].X - p[i].X);
        }
        t[0] = d[0];
        t[n - 1] = d[n - 2];
        for (var i = 1; i < n - 1; i++)
        {
            // At a local peak or valley (slopes of opposite sign, or one flat) the tangent is zero
            // so the curve does not overshoot the point; otherwise it is the mean of the two
            // neighbouring slopes.
            t[i] = d[i - 1] * d[i] <= 0 ? 0 : (d[i - 1] + d[i]) / 2;
        }
        for (var i = 0; i < n - 1; i++)
        {
            // A flat segment forces both end tangents to zero, so the curve stays exactly level
            // between two equal values.
            if (d[i] == 0)
            {
                t[i] = 0;
                t[i + 1] = 0;
            }
            else
            {
                double ai = t[i] / d[i], bi = t[i + 1] / d[i], s = ai * ai + bi * bi;
                // When the two tangent-to-slope ratios lie outside the circle of radius 3 they are
                // scaled back onto it, which keeps the segment monotone. Example: ratios 3 and 3
                // give s = 18, f = 3/√18 ≈ 0.71, so both tangents shrink to about 2.1 times the
                // slope.
                if (s > 9)
                {
                    var f = 3 / Math.Sqrt(s);
                    t[i] = f * ai * d[i];
                    t[i + 1] = f * bi * d[i];
                }
            }
        }
        return t;
    }

    // Il pennello da una risorsa del tema, cercato a ogni disegno.
    private Brush Pennello(string token, Brush ripiego)
        => TryFindResource(token ?? "") as Brush ?? ripiego;

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // At 4 pixels or less the 6-pixel margins would leave no room to draw.
        if (w <= 4 || h <= 4)
        {
            return;
        }
        // The transparent rectangle makes the whole area hit-testable, not just the drawn shapes.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

        var v = Valori;
        var testo = Pennello("Testo3", Brushes.Gray);
        if (!AbbastanzaDati(v))
        {
            // La dicitura centrata nel posto del grafico.
            var dpi = VisualTreeHelper.GetDpi(this);
            var pieno = TryFindResource("CarattereDidascalia") is double d && d > 0 ? d : 13;
            var t = new FormattedText(FraseDaRiempire, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), pieno, testo, dpi.PixelsPerDip)
            { MaxTextWidth = w, MaxTextHeight = h, Trimming = TextTrimming.CharacterEllipsis };
            dc.DrawText(t, new Point(0, Math.Max(0, (h - t.Height) / 2)));
            return;
        }
        var colore = Pennello(Colore, Brushes.DodgerBlue);
        var griglia = Pennello("AppLine2", Brushes.LightGray);
        var prog = Math.Clamp(Progresso, 0, 1);
        var cambio = Math.Clamp(Cambio, 0, 1);
        // La serie di prima si usa solo durante il passaggio e se ha la stessa lunghezza.
        var pri = cambio < 1 && _prima is not null && _prima.Count == v!.Count ? _prima : null;
        switch (Tipo)
        {
            case Forma.Linea:
                DisegnaLinea(dc, pri is null ? v! : AMetaStrada(pri, v!, cambio), w, h, colore, griglia, prog);
                break;
            case Forma.Colonne:
                DisegnaColonne(dc, pri is null ? v! : AMetaStrada(pri, v!, cambio), w, h, colore, griglia, testo, prog);
                break;
            case Forma.Pallini:
                DisegnaPallini(dc, v!, w, h, colore, prog, pri, cambio);
                break;
            case Forma.Giorni:
                DisegnaGiorni(dc, v!, w, h, colore, prog, pri, cambio);
                break;
        }
    }

    private void DisegnaLinea(DrawingContext dc, IReadOnlyList<double?> v, double w, double h,
                              Brush colore, Brush griglia, double prog)
    {
        var (min, max) = Scala(v, Minimo, Massimo);
        if (Griglia)
        {
            // Tre righe: in basso, a meta' e in alto.
            var gp = new Pen(griglia, 1);
            foreach (var fr in new[] { 0d, 0.5, 1 })
            {
                // Rows sit 6 pixels inside the top and bottom edges; rounding plus 0.5 puts a
                // 1-pixel line on a single device row.
                var gy = Math.Round(6 + fr * (h - 12)) + 0.5;
                dc.DrawLine(gp, new Point(0, gy), new Point(w, gy));
            }
        }
        else
        {
            // Senza griglia resta comunque il filo in basso.
            dc.DrawLine(new Pen(griglia, 1), new Point(0, h - 0.5), new Point(w, h - 0.5));
        }
        int n = v.Count;
        var pt = new List<Point>();
        for (var i = 0; i < n; i++)
        {
            if (v[i] is null)
            {
                continue;
            }
            // X is spread by index, so a missing value leaves a gap in position while the curve
            // joins the points on either side of it.
            pt.Add(new Point(6 + i * (w - 12) / Math.Max(1, n - 1), h - 6 - (v[i]!.Value - min) / (max - min) * (h - 12)));
        }
        // Only one plotted point gives no segment to draw.
        if (pt.Count < 2)
        {
            return;
        }
        var d = TangentiMonotone(pt);
        // Tratto e riempimento sotto la curva.
        var linea = new StreamGeometry();
        var area = new StreamGeometry();
        using (var g = linea.Open())
        using (var sotto = area.Open())
        {
            g.BeginFigure(pt[0], false, false);
            // The filled shape starts at the bottom under the first point, follows the same curve,
            // and closes back down under the last point.
            sotto.BeginFigure(new Point(pt[0].X, h), true, true);
            sotto.LineTo(pt[0], false, false);
            for (var i = 0; i < pt.Count - 1; i++)
            {
                var dx = (pt[i + 1].X - pt[i].X) / 3;
                var c1 = new Point(pt[i].X + dx, pt[i].Y + d[i] * dx);
                var c2 = new Point(pt[i + 1].X - dx, pt[i + 1].Y - d[i + 1] * dx);
                g.BezierTo(c1, c2, pt[i + 1], true, false);
                sotto.BezierTo(c1, c2, pt[i + 1], false, false);
            }
            sotto.LineTo(new Point(pt[^1].X, h), false, false);
        }
        linea.Freeze();
        area.Freeze();
        // During the entry animation the drawing is clipped from the left to a width proportional
        // to Progresso; the Pop below has to match this Push.
        if (prog < 1)
        {
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, w * prog, h)));
        }
        var rgb = (colore as SolidColorBrush)?.Color ?? Colors.DodgerBlue;
        var riemp = new LinearGradientBrush(Color.FromArgb(56, rgb.R, rgb.G, rgb.B), Color.FromArgb(0, rgb.R, rgb.G, rgb.B), 90);
        riemp.Freeze();
        dc.DrawGeometry(riemp, null, area);
        dc.DrawGeometry(null, new Pen(colore, 2.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, linea);
        if (prog < 1)
        {
            dc.Pop();
        }
        // The end dot appears only near the end of the growth so it does not show ahead of the
        // clipped line.
        if (prog >= 0.98)
        {
            var fine = pt[^1];
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(46, rgb.R, rgb.G, rgb.B)), null, fine, 7, 7);
            dc.DrawEllipse(colore, null, fine, 3.6, 3.6);
        }
    }

    /// <summary>
    /// Le colonne: l'ultima a colore pieno, le altre in ombra; i giorni senza dato sono
    /// una traccia bassa; il "solito" e' una linea tratteggiata.
    /// </summary>
    private void DisegnaColonne(DrawingContext dc, IReadOnlyList<double?> v, double w, double h,
                                Brush colore, Brush griglia, Brush testo, double prog)
    {
        int n = v.Count;
        // With no Massimo set the top is at least 1, so small or all-zero series do not blow up;
        // Solito raises it so the reference line always stays inside the area.
        double max = double.IsNaN(Massimo)
            ? Math.Max(1, v.Where(x => x.HasValue).Select(x => x!.Value).DefaultIfEmpty(0).Max())
            : Massimo;
        if (!double.IsNaN(Solito))
        {
            max = Math.Max(max, Solito);
        }
        // Because the chart has enough data, n is at least 3, so the step never divides by zero.
        double passo = w / n;
        double barra = Math.Min(14, passo * 0.55);
        double basso = h - 1;
        dc.DrawLine(new Pen(griglia, 1), new Point(0, basso + 0.5), new Point(w, basso + 0.5));
        var rgb = (colore as SolidColorBrush)?.Color ?? Colors.DodgerBlue;
        var ombra = new SolidColorBrush(Color.FromArgb(150, rgb.R, rgb.G, rgb.B));
        ombra.Freeze();
        var traccia = Pennello("EroeTracciaNeutra", Brushes.LightGray);
        for (var i = 0; i < n; i++)
        {
            var x = i * passo + (passo - barra) / 2;
            // Sfalsata da sinistra, una colonnina dopo l'altra.
            var soglia = Math.Clamp((prog * (n + 4) - i) / 5, 0, 1);
            if (v[i] is null)
            {
                dc.DrawRoundedRectangle(traccia, null, new Rect(x, basso - 3, barra, 3), 1.5, 1.5);
                continue;
            }
            // A positive value is at least 3 pixels tall so it stays visible; zero or negative
            // values draw nothing.
            var alt = v[i]!.Value <= 0 ? 0 : Math.Max(3, v[i]!.Value / max * (h - 6)) * soglia;
            if (alt <= 0)
            {
                continue;
            }
            var r = Math.Min(3, barra / 2);
            dc.DrawRoundedRectangle(i == n - 1 ? colore : ombra, null,
                new Rect(x, basso - alt, barra, alt), r, r);
        }
        if (!double.IsNaN(Solito) && Solito > 0)
        {
            var y = Math.Round(basso - Solito / max * (h - 6)) + 0.5;
            var trattoL = new Pen(testo, 1.2) { DashStyle = new DashStyle(new[] { 3d, 3 }, 0) };
            dc.DrawLine(trattoL, new Point(0, y), new Point(w, y));
        }
    }

    private void DisegnaPallini(DrawingContext dc, IReadOnlyList<double?> v, double w, double h,
                                Brush colore, double prog, IReadOnlyList<double?>? prima = null, double cambio = 1)
    {
        int n = v.Count;
        var passo = w / n;
        var r = Math.Min(6, Math.Min(passo, h) * 0.4);
        var traccia = Pennello("EroeTracciaNeutra", Brushes.LightGray);
        var rosso = Pennello("SistemaPunto", Brushes.Red);
        for (var i = 0; i < n; i++)
        {
            // I pallini si accendono in fila da sinistra.
            var soglia = Math.Clamp(prog * (n + 4) - i, 0, 1);
            if (soglia <= 0)
            {
                continue;
            }
            // The red last item never takes part in the blend, so it is always drawn in its alert
            // colour.
            bool critico = UltimoRosso && i == n - 1;
            var pennello = critico ? rosso : (v[i] is > 0 ? colore : traccia);
            var c = new Point(i * passo + passo / 2, h / 2);
            dc.PushOpacity(soglia);
            // Only a change in whether a value is positive is animated; a change in size alone
            // does not alter a dot.
            if (prima is not null && !critico && (prima[i] is > 0) != (v[i] is > 0))
            {
                // Si spegne o si accende: sotto il colore di prima, sopra quello nuovo che cresce.
                dc.DrawEllipse(prima[i] is > 0 ? colore : traccia, null, c, r, r);
                dc.PushOpacity(cambio);
                dc.DrawEllipse(pennello, null, c, r * (0.55 + 0.45 * cambio), r * (0.55 + 0.45 * cambio));
                dc.Pop();
            }
            else
            {
                dc.DrawEllipse(pennello, null, c, r, r);
            }
            dc.Pop();
        }
    }

    // La cella del giorno i su n: il segmento prende la sua larghezza con un filo d'aria.
    internal static Rect CellaDelGiorno(int i, int n, double w, double h)
    {
        var passo = w / n;
        // Cells narrower than 10 pixels get a 1-pixel gap instead of 2, and the width never goes
        // below 1 pixel.
        var gap = passo >= 10 ? 2 : 1;
        // Cells are at most 16 pixels tall and are centred vertically.
        var alt = Math.Min(16, h);
        return new Rect(i * passo, (h - alt) / 2, Math.Max(1, passo - gap), alt);
    }

    private void DisegnaGiorni(DrawingContext dc, IReadOnlyList<double?> v, double w, double h,
                               Brush colore, double prog, IReadOnlyList<double?>? prima = null, double cambio = 1)
    {
        int n = v.Count;
        var traccia = Pennello("EroeTracciaNeutra", Brushes.LightGray);
        var rosso = Pennello("SistemaPunto", Brushes.Red);
        for (var i = 0; i < n; i++)
        {
            // Come i pallini.
            var soglia = Math.Clamp(prog * (n + 4) - i, 0, 1);
            if (soglia <= 0)
            {
                continue;
            }
            bool critico = UltimoRosso && i == n - 1;
            var pennello = critico ? rosso : (v[i] is > 0 ? colore : traccia);
            var rect = CellaDelGiorno(i, n, w, h);
            dc.PushOpacity(soglia);
            if (prima is not null && !critico && (prima[i] is > 0) != (v[i] is > 0))
            {
                dc.DrawRoundedRectangle(prima[i] is > 0 ? colore : traccia, null, rect, 2, 2);
                dc.PushOpacity(cambio);
                dc.DrawRoundedRectangle(pennello, null, rect, 2, 2);
                dc.Pop();
            }
            else
            {
                dc.DrawRoundedRectangle(pennello, null, rect, 2, 2);
            }
            dc.Pop();
        }
    }

    // --- proprieta' ------------------------------------------------------

    public static readonly DependencyProperty ValoriProperty = DependencyProperty.Register(
        nameof(Valori), typeof(IReadOnlyList<double?>), typeof(GraficoNelTempo),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, ValoriCambiati));

    public IReadOnlyList<double?>? Valori
    {
        get => (IReadOnlyList<double?>?)GetValue(ValoriProperty);
        set => SetValue(ValoriProperty, value);
    }

    public enum Forma { Linea, Colonne, Pallini, Giorni }

    public static readonly DependencyProperty TipoProperty = DependencyProperty.Register(
        nameof(Tipo), typeof(Forma), typeof(GraficoNelTempo),
        new FrameworkPropertyMetadata(Forma.Linea, FrameworkPropertyMetadataOptions.AffectsRender));

    public Forma Tipo
    {
        get => (Forma)GetValue(TipoProperty);
        set => SetValue(TipoProperty, value);
    }

    /// <summary>Il nome di una risorsa del tema, default blu.</summary>
    public static readonly DependencyProperty ColoreProperty = DependencyProperty.Register(
        nameof(Colore), typeof(string), typeof(GraficoNelTempo),
        new FrameworkPropertyMetadata("BluGrafico", FrameworkPropertyMetadataOptions.AffectsRender));

    public string Colore
    {
        get => (string)GetValue(ColoreProperty);
        set => SetValue(ColoreProperty, value);
    }

    public static readonly DependencyProperty MinimoProperty = DependencyProperty.Register(
        nameof(Minimo), typeof(double), typeof(GraficoNelTempo),
        new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Limite inferiore; NaN = dal valore piu' basso.</summary>
    public double Minimo
    {
        get => (double)GetValue(MinimoProperty);
        set => SetValue(MinimoProperty, value);
    }

    public static readonly DependencyProperty MassimoProperty = DependencyProperty.Register(
        nameof(Massimo), typeof(double), typeof(GraficoNelTempo),
        new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Limite superiore; NaN = dal valore piu' alto.</summary>
    public double Massimo
    {
        get => (double)GetValue(MassimoProperty);
        set => SetValue(MassimoProperty, value);
    }

    // Nel grafico a colonne il "solito" e' una linea tratteggiata di riferimento.
    public static readonly DependencyProperty SolitoProperty = DependencyProperty.Register(
        nameof(Solito), typeof(double), typeof(GraficoNelTempo),
        new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Solito
    {
        get => (double)GetValue(SolitoProperty);
        set => SetValue(SolitoProperty, value);
    }

    // Senza griglia, nel grafico a linea resta solo il filo in basso.
    public static readonly DependencyProperty GrigliaProperty = DependencyProperty.Register(
        nameof(Griglia), typeof(bool), typeof(GraficoNelTempo),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    public bool Griglia
    {
        get => (bool)GetValue(GrigliaProperty);
        set => SetValue(GrigliaProperty, value);
    }

    public static readonly DependencyProperty UltimoRossoProperty = DependencyProperty.Register(
        nameof(UltimoRosso), typeof(bool), typeof(GraficoNelTempo),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public bool UltimoRosso
    {
        get => (bool)GetValue(UltimoRossoProperty);
        set => SetValue(UltimoRossoProperty, value);
    }

    /// <summary>
    /// Quanto e' "cresciuto" il grafico (0-1): la linea si disegna, le colonne salgono, i
    /// segmenti e i pallini si accendono in fila.
    /// </summary>
    public static readonly DependencyProperty ProgressoProperty = DependencyProperty.Register(
        nameof(Progresso), typeof(double), typeof(GraficoNelTempo),
        new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Progresso
    {
        get => (double)GetValue(ProgressoProperty);
        set => SetValue(ProgressoProperty, value);
    }

    /// <summary>
    /// Quanto e' avanzato il passaggio dalla serie di prima a quella nuova (0-1).
    /// </summary>
    public static readonly DependencyProperty CambioProperty = DependencyProperty.Register(
        nameof(Cambio), typeof(double), typeof(GraficoNelTempo),
        new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Cambio
    {
        get => (double)GetValue(CambioProperty);
        set => SetValue(CambioProperty, value);
    }

    public static readonly TimeSpan DurataLinea = TimeSpan.FromMilliseconds(600);
    public static readonly TimeSpan DurataColonne = TimeSpan.FromMilliseconds(500);
}
