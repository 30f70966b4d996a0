using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using BraleTra.Helpers;

namespace BraleTra.Controls;

/// <summary>
/// L’alone descritto da una `DropShadowEffect` (colore, sfocatura, scarto,
/// direzione e opacità), disegnato con gradienti e rettangoli invece che
/// applicato come effetto.
/// </summary>
public sealed class OmbraDisegnata : FrameworkElement
{
    /// <summary>Il numero di passi della sfumatura.</summary>
    private const int Passi = 12;

    /// <summary>
    /// La descrizione dell’alone da disegnare.
    /// </summary>
    public static readonly DependencyProperty ModelloProperty =
        DependencyProperty.Register(nameof(Modello), typeof(DropShadowEffect), typeof(OmbraDisegnata),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Il raggio dell’angolo della forma che fa da riferimento all’alone.
    /// </summary>
    public static readonly DependencyProperty RaggioProperty =
        DependencyProperty.Register(nameof(Raggio), typeof(CornerRadius), typeof(OmbraDisegnata),
            new FrameworkPropertyMetadata(new CornerRadius(12), FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// La descrizione dell’alone da rendere: di quella interpreta il colore, la
    /// sfocatura, lo scarto, la direzione e l’opacità.
    /// </summary>
    public DropShadowEffect? Modello
    {
        get => (DropShadowEffect?)GetValue(ModelloProperty);
        set => SetValue(ModelloProperty, value);
    }

    /// <summary>
    /// Il raggio del riquadro nello stile del pulsante o della riga.
    /// </summary>
    public CornerRadius Raggio
    {
        get => (CornerRadius)GetValue(RaggioProperty);
        set => SetValue(RaggioProperty, value);
    }

    public OmbraDisegnata()
    {
        // Purely decorative: takes no clicks or focus, so the control beneath receives them.
        IsHitTestVisible = false;
        Focusable = false;

        SnapsToDevicePixels = false;

        // Si ridisegna quando cambia la modalità leggera, finché è in pagina.
        Loaded += (_, _) => Movimento.Stato.PropertyChanged += AlCambioDelDisegno;
        Unloaded += (_, _) => Movimento.Stato.PropertyChanged -= AlCambioDelDisegno;
    }

    private void AlCambioDelDisegno(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Movimento.Stato.Leggero))
            Dispatcher.BeginInvoke(InvalidateVisual);
    }

    /// <summary>
    /// La forza dell’alone alla distanza <paramref name="d"/> dal bordo della
    /// forma: una curva logistica che approssima la sfumatura gaussiana, con
    /// sigma pari a un terzo della sfocatura (almeno 0,5).
    /// </summary>
    internal static double Forza(double d, double sfocatura, double forza)
    {
        // The 0.5 floor keeps sigma positive, so a zero blur radius still divides safely and gives
        // a sharp but finite edge.
        var sigma = Math.Max(0.5, sfocatura / 3.0);
        // At the shape edge (d = 0) the strength is half of the opacity; inside it tends to the
        // full opacity, outside to zero. With blur 9, sigma is 3 and at d = 3 about 15% remains.
        return forza * (1.0 - Gauss(d / sigma));
    }

    private static double Gauss(double x) => 1.0 / (1.0 + Math.Exp(-1.702 * x));

    private static GradientStopCollection Sfumatura(Color c, double raggio, double fine, double sfocatura, double forza)
    {
        var punti = new GradientStopCollection();
        for (var i = 0; i <= Passi; i++)
        {
            var t = i / (double)Passi;
            // Stop t maps to distance t·fine − raggio from the edge: t = 0 is the corner centre,
            // inside by raggio, and t = 1 is the outer end of the blur. With raggio 12 and blur 9,
            // fine is 21 and the edge falls at t = 12/21.
            var forse = Forza(t * fine - raggio, sfocatura, forza);

            punti.Add(new GradientStop(
                Color.FromArgb((byte)Math.Round(255.0 * Math.Clamp(forse, 0, 1)), c.R, c.G, c.B), t));
        }

        // Frozen once and shared by every side and corner brush drawn in this pass.
        punti.Freeze();
        return punti;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // In modalità leggera l’alone non si disegna.
        if (Movimento.Leggero) return;

        var ombra = Modello;
        if (ombra is null || ombra.Opacity <= 0 || ActualWidth <= 0 || ActualHeight <= 0) return;

        var sfocatura = Math.Max(0d, ombra.BlurRadius);
        // Direction is in degrees counter-clockwise from the right, like the effect; the sine is
        // negated because screen Y grows downwards. Direction 270 with depth 4 gives dx 0, dy 4, a
        // shadow below.
        var rad = ombra.Direction * Math.PI / 180.0;
        var dx = Math.Cos(rad) * ombra.ShadowDepth;
        var dy = -Math.Sin(rad) * ombra.ShadowDepth;
        var w = ActualWidth;
        var h = ActualHeight;

        // One radius for all four corners, the largest, capped at half the shorter side so the
        // inner rectangle never has a negative size.
        var raggio = Math.Min(
            Math.Max(Math.Max(Raggio.TopLeft, Raggio.TopRight), Math.Max(Raggio.BottomLeft, Raggio.BottomRight)),
            Math.Min(w, h) / 2);

        // The inner rectangle is the shape shrunk by the radius and moved by the offset; sides and
        // corners grow outwards from it by fine.
        var interno = new Rect(dx + raggio, dy + raggio, Math.Max(0, w - 2 * raggio), Math.Max(0, h - 2 * raggio));
        var fine = raggio + sfocatura;

        var punti = Sfumatura(ombra.Color, raggio, fine, sfocatura, ombra.Opacity);

        // Il colore pieno al centro, quello del primo passo della sfumatura.
        var pieno = new SolidColorBrush(punti[0].Color);
        pieno.Freeze();
        dc.DrawRectangle(pieno, null, interno);

        // I lati e gli angoli della parte di alone che esce.
        void Bordo(Rect zona, Point da, Point a)
        {
            if (zona.Width <= 0 || zona.Height <= 0) return;
            var g = new LinearGradientBrush(punti, da, a);
            g.Freeze();
            dc.DrawRectangle(g, null, zona);
        }

        // Each side runs from the inner edge outwards, so the gradient start points at the inner
        // rectangle.
        Bordo(new Rect(interno.Left, interno.Top - fine, interno.Width, fine), new Point(0.5, 1), new Point(0.5, 0));
        Bordo(new Rect(interno.Left, interno.Bottom, interno.Width, fine), new Point(0.5, 0), new Point(0.5, 1));
        Bordo(new Rect(interno.Left - fine, interno.Top, fine, interno.Height), new Point(1, 0.5), new Point(0, 0.5));
        Bordo(new Rect(interno.Right, interno.Top, fine, interno.Height), new Point(0, 0.5), new Point(1, 0.5));

        // Il tondo di ogni angolo: radiale, tagliato al proprio quarto.
        var tondo = new RadialGradientBrush(punti)
        {
            Center = new Point(0.5, 0.5),
            GradientOrigin = new Point(0.5, 0.5),
            RadiusX = 0.5, RadiusY = 0.5
        };
        tondo.Freeze();

        // The square of side 2·fine centred on the corner, with a radial brush from the same
        // stops, is clipped to the outer quarter so quarters do not overlap the sides.
        void Angolo(Point centro, Rect quarto)
        {
            dc.PushClip(new RectangleGeometry(quarto));
            dc.DrawRectangle(tondo, null,
                new Rect(centro.X - fine, centro.Y - fine, 2 * fine, 2 * fine));
            dc.Pop();
        }

        Angolo(interno.TopLeft, new Rect(interno.Left - fine, interno.Top - fine, fine, fine));
        Angolo(interno.TopRight, new Rect(interno.Right, interno.Top - fine, fine, fine));
        Angolo(interno.BottomLeft, new Rect(interno.Left - fine, interno.Bottom, fine, fine));
        Angolo(interno.BottomRight, new Rect(interno.Right, interno.Bottom, fine, fine));
    }
}
