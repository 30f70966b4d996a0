using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;

namespace BraleTra.Controls;

/// <summary>
/// Tendenza di una serie di valori, disegnata sottile e senza assi —
/// non e' un grafico, e' un sussurro di direzione accanto a un numero.
/// </summary>
public sealed class MiniLinea : FrameworkElement
{
	/// <summary>
	/// Margine also leaves room at the right and top so the end dot, radius plus ring 7.5, isn't
	/// clipped.
	/// </summary>
	public const double Spessore = 2.5, Raggio = 5, Anello = 2.5, Margine = 7.5;

	public static readonly DependencyProperty ValoriProperty = DependencyProperty.Register(
		nameof(Valori), typeof(IReadOnlyList<double?>), typeof(MiniLinea), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

	public IReadOnlyList<double?> Valori
	{
		get => (IReadOnlyList<double?>)GetValue(ValoriProperty);
		set => SetValue(ValoriProperty, value);
	}

	// Nome di una risorsa di colore, non il colore diretto:
	// cambia il tema senza toccarlo qui.
	public static readonly DependencyProperty ColoreProperty = DependencyProperty.Register(
		nameof(Colore), typeof(string), typeof(MiniLinea), new FrameworkPropertyMetadata("BluGrafico", FrameworkPropertyMetadataOptions.AffectsRender));

	public string Colore
	{
		get => (string)GetValue(ColoreProperty);
		set => SetValue(ColoreProperty, value);
	}

	// Si ridisegna quando la proprietà cambia, niente evento esplicito.
	public static readonly DependencyProperty MinimoProperty = DependencyProperty.Register(
		nameof(Minimo), typeof(double), typeof(MiniLinea), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

	// Il fondo della scala: la curva parte dal più basso fra questo valore
	// e quelli misurati.
	public double Minimo
	{
		get => (double)GetValue(MinimoProperty);
		set => SetValue(MinimoProperty, value);
	}

	protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);

	// I punti del grafico, in coordinate locali. Senza valori validi non
	// c'è nulla da tracciare — niente finta linea da uno zero o da un nulla.
	internal static List<Point> Punti(IReadOnlyList<double?> v, double w, double h, double minimo = 0)
	{
		var punti = new List<Point>();
		// Up to 15 pixels of height are kept for padding: 7.5 top plus 7.5 bottom.
		if (v is null || v.Count == 0 || w <= Margine || h <= 15) return punti;

		// Solo i valori davvero misurati decidono l'altezza del grafico.
		List<double> validi = [.. v.Where(x => x.HasValue).Select(x => x.Value)];
		if (validi.Count == 0) return punti;
		var lo = Math.Min(minimo, validi.Min());
		var hi = validi.Max();
		// Flat series get a ±1 range, so the line sits mid-height instead of dividing by zero.
		if (hi - lo < 1e-9) { hi += 1; lo -= 1; }

		var passo = (double)(w - Margine);
		var scala = h - 15;
		for (var i = 0; i < v.Count; i++)
		{
			// Missing values leave gaps in the points but keep their x slot, so later values stay
			// at their time position.
			if (!v[i].HasValue) continue;
			// Un punto solo resta a destra, su tutta la larghezza.
			var x = v.Count > 1 ? i * passo / (v.Count - 1) : passo;
			punti.Add(new Point(x, Margine + scala * (1 - (v[i].Value - lo) / (hi - lo))));
		}
		return punti;
	}

	// Curva di Bézier su tutti i punti: la tangente è la media delle
	// pendenze vicine, zero dove la pendenza cambia segno. Con un fondo la
	// figura si chiude su quel bordo e si riempie.
	internal static PathGeometry Curva(IReadOnlyList<Point> p, double? fondo = null)
	{
		var figura = new PathFigure { StartPoint = p[0], IsClosed = fondo is not null, IsFilled = fondo is not null };
		var n = p.Count;
		if (n >= 2)
		{
			var dx = new double[n - 1];
			var m = new double[n - 1];
			for (var i = 0; i < n - 1; i++)
			{
				dx[i] = p[i + 1].X - p[i].X;
				// Coincident x gets slope zero rather than infinity.
				m[i] = dx[i] == 0 ? 0 : (p[i + 1].Y - p[i].Y) / dx[i];
			}
			var t = new double[n];
			t[0] = m[0];
			for (var i = 1; i < n - 1; i++)
				t[i] = m[i - 1] * m[i] <= 0 ? 0 : (m[i - 1] + m[i]) / 2;
			t[n - 1] = m[n - 2];
			for (var i = 0; i < n - 1; i++)
				figura.Segments.Add(new BezierSegment(
					new Point(p[i].X + dx[i] / 3, p[i].Y + t[i] * dx[i] / 3),
					new Point(p[i + 1].X - dx[i] / 3, p[i + 1].Y - t[i + 1] * dx[i] / 3),
					p[i + 1], true));
		}
		if (fondo is { } bordo)
		{
			// Invisible edges (stroke false) close the fill down to the bottom, so only the curve
			// appears as line.
			figura.Segments.Add(new LineSegment(new Point(p[n - 1].X, bordo), false));
			figura.Segments.Add(new LineSegment(new Point(p[0].X, bordo), false));
		}
		var geo = new PathGeometry();
		geo.Figures.Add(figura);
		geo.Freeze();
		return geo;
	}

	protected override void OnRender(DrawingContext dc)
	{
		var w = ActualWidth;
		var h = ActualHeight;
		var punti = Punti(Valori, w, h, Minimo);
		if (punti.Count == 0) return;

		// Il colore si cerca fra le risorse a ogni disegno, così segue il
		// tema in vigore.
		var colore = (TryFindResource(Colore ?? "") as SolidColorBrush)?.Color ?? Colors.DodgerBlue;

		// Area sfumata sotto la curva, poi la linea sopra.
		if (punti.Count >= 2)
		{
			// At 90°, fully opaque 0x33 at the top fades to transparent at the bottom.
			var area = new LinearGradientBrush(Color.FromArgb(0x33, colore.R, colore.G, colore.B),
				Color.FromArgb(0x00, colore.R, colore.G, colore.B), 90);
			area.Freeze();
			dc.DrawGeometry(area, null, Curva(punti, fondo: h));
			var linea = new Pen(new SolidColorBrush(colore), Spessore)
			{
				StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round,
			};
			linea.Freeze();
			dc.DrawGeometry(null, linea, Curva(punti));
		}

		// The halo takes the card background so the end dot looks cut out of the line.
		var sfondo = FondoDellaCard() ?? TryFindResource("Superficie") as Brush ?? Brushes.White;
		var tratto = new SolidColorBrush(colore);
		tratto.Freeze();
		var fine = punti[^1];
		dc.DrawEllipse(sfondo, null, fine, Anello + Raggio, Anello + Raggio);
		dc.DrawEllipse(tratto, null, fine, Raggio, Raggio);
	}

	/// <summary>
	/// Only an opaque solid brush counts. Translucent ones are skipped to find the real surface
	/// colour.
	/// </summary>
	private Brush FondoDellaCard()
	{
		for (var anc = VisualTreeHelper.GetParent(this); anc is not null; anc = VisualTreeHelper.GetParent(anc))
		{
			if (anc is Border { Background: SolidColorBrush { Color.A: 255 } sfondo }) return sfondo;
			if (anc is Control { Background: SolidColorBrush { Color.A: 255 } sfondoControllo }) return sfondoControllo;
		}
		return null;
	}
}
