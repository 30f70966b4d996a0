/*
 * Runs a guided tour over the window: it dims everything with a veil, cuts a rounded hole around a
 * target rectangle, and places a text bubble with a pointer next to that hole. One progress value
 * going from 0 to 1 drives every slide, and each change of it redraws the veil, the glow, the
 * bubble and the pointer from the stored start and end positions. Before starting a new move, the
 * code sets each start to the currently interpolated position, so an interrupted slide carries on
 * from where it is. The buttons and the arrow and Escape keys only raise events, and the owner
 * answers by calling the step methods. The file also defines a plain step record and a helper that
 * builds the score text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Wpf.Ui.Controls;
using BraleTra.Helpers;
using UserControl = System.Windows.Controls.UserControl;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace BraleTra.Views;

public partial class TourOverlay : UserControl
{
    /// <summary>
    /// These are raised by the buttons and by the keys, and the overlay never changes step by
    /// itself.
    /// </summary>
    public event Action? Next;
    public event Action? Prev;
    public event Action? Skip;

    /// <summary>
    /// Raised after every size change of the root, once the positions have been snapped or redrawn.
    /// </summary>
    public event Action? Ridimensionato;

    private Point _fumettoDa;
    private Point _fumettoA;
    /// <summary>
    /// True while the bubble is shown or fading in, and false once it is hidden or fading out.
    /// </summary>
    private bool _fumettoVisibile;
    private Rect? _bersaglio;
    private LatoDelFumetto _lato;
    /// <summary>
    /// Set by ShowStep and cleared by Sgombera; it gates the text, target and resize repositioning
    /// paths.
    /// </summary>
    private bool _haPassoConFumetto;

    public TourOverlay()
    {
        InitializeComponent();
        NextBtn.Click += (s, e) => Next?.Invoke();
        PrevBtn.Click += (s, e) => Prev?.Invoke();
        SkipBtn.Click += (s, e) => Skip?.Invoke();
        // With a bubble step active, the resize recomputes both destinations; otherwise it only
        // redraws the veil at the new size.
        Root.SizeChanged += (s, sa) => { if (_haPassoConFumetto) PosizionaSubito(); else Disegna(); Ridimensionato?.Invoke(); };
        PreviewKeyDown += OnPreviewKeyDown;
    }

    static readonly TimeSpan Scivolata = TimeSpan.FromMilliseconds(360);
    static readonly TimeSpan Dissolvenza = TimeSpan.FromMilliseconds(240);
    /// <summary>
    /// When this is false, every animated path writes its final value directly instead.
    /// </summary>
    static bool Anima => Movimento.Attive;

    /// <summary>
    /// Empty means no hole has been set since the last clear, so the first target appears in place
    /// instead of sliding.
    /// </summary>
    private Rect _bucoDa = Rect.Empty;
    private Rect _bucoA = Rect.Empty;
    internal const double Margine = 16;
    internal const double Distacco = 14;
    internal const double Bordo = 6;
    internal const double LarghezzaFumetto = 420;

    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        switch (e.Key)
        {
            case System.Windows.Input.Key.Escape: Skip?.Invoke(); e.Handled = true; break;
            case System.Windows.Input.Key.Right: Next?.Invoke(); e.Handled = true; break;
            case System.Windows.Input.Key.Left: Prev?.Invoke(); e.Handled = true; break;
        }
    }

    /// <summary>
    /// Progress of the current slide, default 1 meaning settled; the change callback redraws, so
    /// animating this value animates the whole overlay.
    /// </summary>
    private static readonly DependencyProperty AvanzamentoProperty =
        DependencyProperty.Register("Avanzamento", typeof(double), typeof(TourOverlay),
            new PropertyMetadata(1d, (d, e) => ((TourOverlay)d).Disegna()));

    public void Entra()
    {
        Visibility = Visibility.Visible;
        // With motion off, passing null drops any running fade so the local value of 1 takes
        // effect.
        BeginAnimation(OpacityProperty, Anima ? new DoubleAnimation(0, 1, Dissolvenza) : null);
        if (!Anima) Opacity = 1;
    }

    public void Esci(Action allaFine)
    {
        // Skips the fade when hidden or without motion; in every path allaFine still runs,
        // immediately or when the fade completes.
        if (!Anima || Visibility != Visibility.Visible) { Sgombera(allaFine); return; }
        var a = new DoubleAnimation(Opacity, 0, Dissolvenza);
        a.Completed += (s, e) => Sgombera(allaFine);
        BeginAnimation(OpacityProperty, a);
    }

    private void Sgombera(Action allaFine)
    {
        // The fade animation must be removed first, or its held value of 0 would hide the Opacity
        // = 1 set below.
        BeginAnimation(OpacityProperty, null);
        Visibility = Visibility.Hidden;
        Opacity = 1;
        // The bubble is left transparent so the next ShowStep fades it in.
        Callout.Opacity = 0;
        _fumettoVisibile = _haPassoConFumetto = false;
        _bucoDa = _bucoA = Rect.Empty;
        allaFine?.Invoke();
    }

    /// <summary>
    /// Fades only the bubble and keeps the veil; since the flag turns false, the next ShowStep
    /// snaps the bubble to its place instead of sliding it.
    /// </summary>
    public void InAttesa()
    {
        if (!_fumettoVisibile) return;
        _fumettoVisibile = false;
        Dissolvi(Callout, 0, TimeSpan.FromMilliseconds(140));
    }

    public void Punta(Rect? target)
    {
        var area = new Size(Root.ActualWidth, Root.ActualHeight);
        var buco = BucoPer(target, area);
        // A repeated call with the same destination is ignored, so a running slide is not
        // restarted.
        if (!_bucoA.IsEmpty && buco == _bucoA) return;
        _bucoDa = _bucoA.IsEmpty ? buco : Interpola(_bucoDa, _bucoA, (double)GetValue(AvanzamentoProperty));
        _bucoA = buco;
        // The bubble freezes at its current interpolated spot while only the hole slides. For
        // example, at progress 0.5 between x=0 and x=100, it stays at x=50.
        _fumettoDa = _fumettoA = Interpola(_fumettoDa, _fumettoA, (double)GetValue(AvanzamentoProperty));
        Avvia();
    }

    public void ShowStep(Rect? target, string title, string body,
                         int index, int total, bool showPrev, bool lastStep, LatoDelFumetto lato)
    {
        CoTitle.Text = title;
        CoBody.Text = body;
        PrevBtn.Visibility = showPrev ? Visibility.Visible : Visibility.Collapsed;
        NextBtn.Content = lastStep ? Loc.T("Fine", "Done") : Loc.T("Avanti", "Next");

        // index is zero-based, so the label shows index + 1.
        CoStep.Text = Loc.T("Passo {0} di {1}", "Step {0} of {1}", new object[] { index + 1, total });
        MettiIPallini(index, total);

        _bersaglio = target;
        _lato = lato;
        _haPassoConFumetto = true;

        var area = new Size(Root.ActualWidth, Root.ActualHeight);
        var buco = BucoPer(target, area);
        var fumetto = MisuraFumetto(area);
        // With no target the bubble is centred, even though buco is then a zero-size point.
        var arrivo = PosizioneDelFumetto(target == null ? null : buco, fumetto, area, lato);

        // A hidden bubble, or one with motion off, jumps straight to its destination while the
        // hole still slides from its current place.
        if (!_fumettoVisibile || !Anima)
        {
            _bucoDa = _bucoA.IsEmpty ? buco : Interpola(_bucoDa, _bucoA, (double)GetValue(AvanzamentoProperty));
            _bucoA = buco;
            _fumettoDa = _fumettoA = arrivo;
        }
        else
        {
            var ora = (double)GetValue(AvanzamentoProperty);
            _bucoDa = Interpola(_bucoDa, _bucoA, ora);
            _fumettoDa = Interpola(_fumettoDa, _fumettoA, ora);
            _bucoA = buco;
            _fumettoA = arrivo;

            // The new text fades in from 0 over 260 ms while the bubble slides.
            Dissolvi(CoTitle, 1, TimeSpan.FromMilliseconds(260), 0);
            Dissolvi(CoBody, 1, TimeSpan.FromMilliseconds(260), 0);
        }

        Avvia();

        if (!_fumettoVisibile)
        {
            _fumettoVisibile = true;
            Dissolvi(Callout, 1, Dissolvenza);
        }
        // Focus is deferred to Input priority so it lands after the current layout and visibility
        // changes.
        FocusPrimary(NextBtn);
    }

    public void CambiaIlTesto(string body)
    {
        if (!_haPassoConFumetto || CoBody.Text == body) return;
        CoBody.Text = body;
        // Deferred to Loaded priority, after pending layout, so the snap uses the bubble's size
        // with the new text.
        Dispatcher.BeginInvoke(new Action(PosizionaSubito), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    public void AggiornaBersaglio(Rect? target)
    {
        if (!_haPassoConFumetto) return;
        _bersaglio = target;
        PosizionaSubito();
    }

    /// <summary>
    /// Places the hole and the bubble at their final spots with no slide, and stops any slide in
    /// progress.
    /// </summary>
    private void PosizionaSubito()
    {
        var area = new Size(Root.ActualWidth, Root.ActualHeight);
        var buco = BucoPer(_bersaglio, area);
        _bucoDa = _bucoA = buco;
        _fumettoDa = _fumettoA = PosizioneDelFumetto(_bersaglio == null ? null : buco, MisuraFumetto(area), area, _lato);
        BeginAnimation(AvanzamentoProperty, null);
        SetValue(AvanzamentoProperty, 1d);
        Disegna();
    }

    private void MettiIPallini(int index, int total)
    {
        Pallini.Items.Clear();
        for (int k = 0; k < total; k++)
        {
            var pallino = new Ellipse
            {
                Width = 6,
                Height = 6,
                Margin = new Thickness(k == 0 ? 0 : 4, 0, 0, 0)
            };
            // The dots use dynamic resources: one colour for the current step, one for earlier
            // steps and one for later steps.
            pallino.SetResourceReference(Shape.FillProperty, k == index ? "Blu" : k < index ? "BluTenue2" : "Superficie3");
            Pallini.Items.Add(pallino);
        }
    }

    private void FocusPrimary(System.Windows.Controls.Button b) =>
        Dispatcher.BeginInvoke(new Action(() => b.Focus()),
            System.Windows.Threading.DispatcherPriority.Input);

    private void Avvia()
    {
        // With nothing to move, or with motion off, the final state is drawn at once; otherwise
        // progress eases out from 0 to 1 over 360 ms.
        if (!Anima || (_bucoDa == _bucoA && _fumettoDa == _fumettoA))
        {

            BeginAnimation(AvanzamentoProperty, null);
            SetValue(AvanzamentoProperty, 1d);
            Disegna();
            return;
        }
        BeginAnimation(AvanzamentoProperty, new DoubleAnimation(0, 1, Scivolata)
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        });
    }

    private Size MisuraFumetto(Size area)
    {
        // Width is area width minus 32, capped at 420 and never below 240. An area 500 wide gives
        // 420, 300 gives 268, and 200 gives 240, which is wider than the area.
        var larghezza = Math.Max(240, Math.Min(LarghezzaFumetto, area.Width - 32));
        Callout.Width = larghezza;
        Callout.Measure(new Size(larghezza, double.PositiveInfinity));
        return new Size(larghezza, Callout.DesiredSize.Height);
    }

    private Rect BucoPer(Rect? target, Size area)
    {
        // A missing target shrinks the hole to a point at the centre of the current hole, or of
        // the area if none is set, so it closes smoothly instead of vanishing.
        if (target == null || target.Value.IsEmpty)
        {
            var punto = _bucoA.IsEmpty ? new Rect(area.Width / 2, area.Height / 2, 0, 0) : _bucoA;
            return new Rect(punto.X + punto.Width / 2, punto.Y + punto.Height / 2, 0, 0);
        }
        var buco = target.Value;
        // The target is padded by 6 on each side and clipped to the area; (10,10,100,40) becomes
        // (4,4,112,52). A target wholly outside the area gives a centre point.
        buco.Inflate(Bordo, Bordo);
        buco.Intersect(new Rect(0, 0, Math.Max(0, area.Width), Math.Max(0, area.Height)));
        return buco.IsEmpty ? new Rect(area.Width / 2, area.Height / 2, 0, 0) : buco;
    }

    private void Disegna()
    {
        var larghezza = Root.ActualWidth;
        var altezza = Root.ActualHeight;
        // Before layout, the root has no size and nothing is drawn.
        if (larghezza <= 0 || altezza <= 0) return;

        double t = (double)GetValue(AvanzamentoProperty);
        var buco = _bucoA.IsEmpty ? Rect.Empty : Interpola(_bucoDa, _bucoA, t);

        // EvenOdd makes the inner rectangle a hole cut out of the full-area rectangle.
        var velo = new GeometryGroup { FillRule = FillRule.EvenOdd };
        velo.Children.Add(new RectangleGeometry(new Rect(0, 0, larghezza, altezza)));
        // Holes narrower or shorter than 2 px count as none, so the zero-size point from BucoPer
        // hides the hole and the glow.
        bool haBuco = !buco.IsEmpty && buco.Width >= 2 && buco.Height >= 2;
        if (haBuco)
        {
            // The corner radius is at most 12 and at most half the shorter side. Glow opacity
            // reaches 1 at a shorter side of 24, so 12 gives 0.5.
            var r = Math.Min(12, Math.Min(buco.Width, buco.Height) / 2);
            velo.Children.Add(new RectangleGeometry(buco, r, r));
            Glow.Visibility = Visibility.Visible;
            Glow.Margin = new Thickness(buco.Left, buco.Top, 0, 0);
            Glow.Width = buco.Width;
            Glow.Height = buco.Height;
            Glow.Opacity = Math.Min(1, Math.Min(buco.Width, buco.Height) / 24);
        }
        else
        {
            Glow.Visibility = Visibility.Collapsed;
        }
        Dim.Data = velo;

        var p = Interpola(_fumettoDa, _fumettoA, t);
        // Rounded to whole pixels; the pointer below uses these rounded values.
        CalloutPos.X = Math.Round(p.X);
        CalloutPos.Y = Math.Round(p.Y);
        MettiIlBecco(haBuco ? buco : Rect.Empty, new Point(CalloutPos.X, CalloutPos.Y));
    }

    /// <summary>
    /// p is the bubble's top-left corner. With a 1 px tolerance, the tests check in turn whether
    /// the bubble is below, above, right of or left of the hole, and the pointer is hidden when the
    /// bubble overlaps it.
    /// </summary>
    private void MettiIlBecco(Rect buco, Point p)
    {
        static double Tra(double v, double c, double z) => Math.Max(c, Math.Min(z, v));
        void Metti(double x, double y)
        {
            Canvas.SetLeft(Becco, x);
            Canvas.SetTop(Becco, y);
        }
        double fl = Callout.ActualWidth, fh = Callout.ActualHeight;
        if (buco.IsEmpty || fl <= 0 || fh <= 0) { Becco.Visibility = Visibility.Collapsed; return; }

        if (p.Y >= buco.Bottom - 1)
        {
            BeccoGiro.Angle = 0;
            // The pointer sits on the top edge, aimed at the hole's left plus half its width
            // capped at 90, and clamped between 24 and fl - 40. Hole left 100, width 300 and p.X
            // 50 give 100 + 90 - 50 - 8 = 132.
            Metti(Tra(buco.Left + Math.Min(buco.Width / 2, 90) - p.X - 8, 24, fl - 40), -8);
        }
        else if (p.Y + fh <= buco.Top + 1)
        {
            BeccoGiro.Angle = 180;
            Metti(Tra(buco.Left + Math.Min(buco.Width / 2, 90) - p.X - 8, 24, fl - 40), fh - 1);
        }
        else if (p.X >= buco.Right - 1)
        {
            BeccoGiro.Angle = -90;
            // On the side edges, the pointer aims 22 px below the hole's top, clamped between 20
            // and fh - 20.
            Metti(-11.5, Tra(buco.Top + 22 - p.Y, 20, fh - 20) - 4.5);
        }
        else if (p.X + fl <= buco.Left + 1)
        {
            BeccoGiro.Angle = 90;
            Metti(fl - 4.5, Tra(buco.Top + 22 - p.Y, 20, fh - 20) - 4.5);
        }
        else
        {
            Becco.Visibility = Visibility.Collapsed;
            return;
        }
        Becco.Visibility = Visibility.Visible;
    }

    internal static Point PosizioneDelFumetto(Rect? riflettore, Size fumetto, Size area, LatoDelFumetto lato)
    {
        // Math.Max keeps each maximum at least Margine, so in a small area the clamps pin the
        // bubble to the top-left margin.
        double minX = Margine, maxX = Math.Max(Margine, area.Width - fumetto.Width - Margine);
        double minY = Margine, maxY = Math.Max(Margine, area.Height - fumetto.Height - Margine);
        double Fx(double x) => Math.Max(minX, Math.Min(maxX, x));
        double Fy(double y) => Math.Max(minY, Math.Min(maxY, y));
        // A missing, empty or under-2 px hole centres the bubble in the area.
        if (riflettore == null || riflettore.Value.IsEmpty || riflettore.Value.Width < 2)
            return new Point(Fx((area.Width - fumetto.Width) / 2), Fy((area.Height - fumetto.Height) / 2));

        var b = riflettore.Value;
        // Each choice tries the requested side, then the opposite one, then the other two;
        // anything else starts with Sotto.
        var ordine = lato switch
        {
            LatoDelFumetto.Sopra => new[] { LatoDelFumetto.Sopra, LatoDelFumetto.Sotto, LatoDelFumetto.Destra, LatoDelFumetto.Sinistra },
            LatoDelFumetto.Destra => new[] { LatoDelFumetto.Destra, LatoDelFumetto.Sinistra, LatoDelFumetto.Sotto, LatoDelFumetto.Sopra },
            LatoDelFumetto.Sinistra => new[] { LatoDelFumetto.Sinistra, LatoDelFumetto.Destra, LatoDelFumetto.Sotto, LatoDelFumetto.Sopra },
            _ => new[] { LatoDelFumetto.Sotto, LatoDelFumetto.Sopra, LatoDelFumetto.Destra, LatoDelFumetto.Sinistra }
        };
        foreach (var via in ordine)
            switch (via)
            {
                case LatoDelFumetto.Sotto:
                    // Only the side's own axis is checked for fit, and the other axis is clamped.
                    // In an area of 1000×800 with a bubble of 420×200 and b=(100,600,200,50),
                    // Sotto fails because 864 > 784, and Sopra gives y = 386 and x = Fx(-10) = 16.
                    if (b.Bottom + Distacco + fumetto.Height <= area.Height - Margine)
                        return new Point(Fx(b.Left + (b.Width - fumetto.Width) / 2), b.Bottom + Distacco);
                    break;
                case LatoDelFumetto.Sopra:
                    if (b.Top - Distacco - fumetto.Height >= Margine)
                        return new Point(Fx(b.Left + (b.Width - fumetto.Width) / 2), b.Top - Distacco - fumetto.Height);
                    break;
                case LatoDelFumetto.Destra:
                    if (b.Right + Distacco + fumetto.Width <= area.Width - Margine)
                        return new Point(b.Right + Distacco, Fy(b.Top + (b.Height - fumetto.Height) / 2));
                    break;
                case LatoDelFumetto.Sinistra:
                    if (b.Left - Distacco - fumetto.Width >= Margine)
                        return new Point(b.Left - Distacco - fumetto.Width, Fy(b.Top + (b.Height - fumetto.Height) / 2));
                    break;
            }
        // When no side fits, the bubble is pinned to the bottom margin, even if it covers the
        // hole.
        return new Point(Fx(b.Left + (b.Width - fumetto.Width) / 2), maxY);
    }

    private static Rect Interpola(Rect a, Rect b, double t)
    {
        // An empty end yields the other end unchanged, and the width and height never go negative.
        if (a.IsEmpty) return b;
        if (b.IsEmpty) return a;
        return new Rect(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t,
                        Math.Max(0, a.Width + (b.Width - a.Width) * t),
                        Math.Max(0, a.Height + (b.Height - a.Height) * t));
    }

    private static Point Interpola(Point a, Point b, double t)
        => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    /// <summary>
    /// The fade runs from the current opacity unless da is given; with motion off, the value is set
    /// and allaFine runs synchronously.
    /// </summary>
    private static void Dissolvi(UIElement e, double a, TimeSpan durata, double? da = null, Action? allaFine = null)
    {
        if (!Anima)
        {
            e.BeginAnimation(OpacityProperty, null);
            e.Opacity = a;
            allaFine?.Invoke();
            return;
        }
        var anim = new DoubleAnimation(a, durata) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        if (da != null) anim.From = da.Value;
        if (allaFine != null) anim.Completed += (_, _) => allaFine();
        e.BeginAnimation(OpacityProperty, anim);
    }
}

/// <summary>
/// Holds a step's settings as settable properties; the text ones default to empty strings, and
/// nothing in this file reads them.
/// </summary>
public sealed class TourStep
{
    public string TitleIt { get; set; } = "";
    public string TitleEn { get; set; } = "";
    public string BodyIt { get; set; } = "";
    public string BodyEn { get; set; } = "";

    public Type? NavigateTo { get; set; }
    public string? MenuTag { get; set; }
    public string? TourId { get; set; }

    public string? ShellElement { get; set; }

    public LatoDelFumetto Lato { get; set; }

    public bool AspettaINumeri { get; set; }

    public Func<string>? Corpo { get; set; }

    /// <summary>
    /// Without a score, it gives a single fixed sentence. With a score, it inserts the score and
    /// the verdict with its first letter lowered (an empty verdict stays empty), then appends a
    /// second sentence. Because the conditional binds looser than +, that suffix belongs only to
    /// the scored branch.
    /// </summary>
    internal static string TestoDelPunteggio(bool cePunteggio, int punteggio, string giudizio, int quante, string conto) =>
        !cePunteggio
            ? Loc.T(
                "Il punteggio del computer, misurato qui. Accanto trovi cosa c’è da controllare.",
                "The computer's score, measured here. Next to it you'll see what needs checking.")
            : Loc.T(
                "Il punteggio del computer, misurato qui: oggi è {0} ({1}).",
                "The computer's score, measured here: today it's {0} ({1}).",
                new object[] { punteggio, string.IsNullOrEmpty(giudizio) ? "" : char.ToLowerInvariant(giudizio[0]) + giudizio[1..] }) + " " +
            (quante < 0
                ? Loc.T("Accanto trovi cosa c’è da controllare.", "Next to it you'll see what needs checking.")
                : quante == 0
                    ? Loc.T("Accanto trovi cosa c’è da controllare: adesso niente.", "Next to it you'll see what needs checking: nothing right now.")
                    : string.IsNullOrEmpty(conto)
                        ? Loc.T("Accanto trovi cosa c’è da controllare.", "Next to it you'll see what needs checking.")
                        : Loc.T("Accanto trovi cosa c’è da fare: {0}.", "Next to it you'll see what needs doing: {0}.", new object[] { conto }));
}
