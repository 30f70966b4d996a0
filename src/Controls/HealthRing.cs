using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BraleTra.Helpers;

namespace BraleTra.Controls;

/// <summary>Anello di completezza per le card diagnostiche.</summary>
public sealed class HealthRing : FrameworkElement
{
	public static readonly DependencyProperty ValueProperty =
		DependencyProperty.Register(nameof(Value), typeof(double), typeof(HealthRing),
			new PropertyMetadata(0.0, OnValueChanged));

	public double Value
	{
		get => (double)GetValue(ValueProperty);
		set => SetValue(ValueProperty, value);
	}

	public static readonly DependencyProperty RingThicknessProperty =
		DependencyProperty.Register(nameof(RingThickness), typeof(double), typeof(HealthRing),
			new FrameworkPropertyMetadata(10.0, FrameworkPropertyMetadataOptions.AffectsRender));

	public double RingThickness
	{
		get => (double)GetValue(RingThicknessProperty);
		set => SetValue(RingThicknessProperty, value);
	}

	public static readonly DependencyProperty TrackBrushProperty =
		DependencyProperty.Register(nameof(TrackBrush), typeof(Brush), typeof(HealthRing),
			new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

	public Brush TrackBrush
	{
		get => (Brush)GetValue(TrackBrushProperty);
		set => SetValue(TrackBrushProperty, value);
	}

	public static readonly DependencyProperty RingBrushProperty =
		DependencyProperty.Register(nameof(RingBrush), typeof(Brush), typeof(HealthRing),
			new FrameworkPropertyMetadata(Brushes.DodgerBlue, FrameworkPropertyMetadataOptions.AffectsRender));

	public Brush RingBrush
	{
		get => (Brush)GetValue(RingBrushProperty);
		set => SetValue(RingBrushProperty, value);
	}

	// La percentuale che l'anello disegna. Parte da zero la prima volta che
	// l'anello compare, poi insegue la percentuale vera con un'animazione.
	private static readonly DependencyProperty ShownProperty =
		DependencyProperty.Register("Shown", typeof(double), typeof(HealthRing),
			new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

	/// <summary>
	/// Clamps to 0..100. It sets Shown directly when motion is off, when Shown is nearly equal, or
	/// before the first load while still at zero. That last case leaves the rise to the entrance
	/// animation.
	/// </summary>
	private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var ring = (HealthRing)d;
		var cibo = e.NewValue is double cifra ? Math.Max(0, Math.Min(100, cifra)) : 0;
		var daLa = (double)ring.GetValue(ShownProperty);
		if (!Movimento.Attive || (!ring.IsLoaded && daLa <= 0.1) || Math.Abs(daLa - cibo) < 0.5)
		{
			// Senza animazione il valore si ferma e si imposta subito.
			NumeriInMovimento.Fermo(ring, ShownProperty);
			ring.SetValue(ShownProperty, cibo);
			return;
		}

		// L'animazione parte dalla percentuale mostrata nel momento in cui
		// l'anello è a vista, e arriva al valore corrente di allora.
		CambioAVista.QuandoAVista(ring, () =>
		{
			var facciata = Math.Max(0, Math.Min(100, ring.Value));
			var raggiunto = new DoubleAnimation((double)ring.GetValue(ShownProperty), facciata, CambioAVista.Durata)
			{
				EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
			};
			NumeriInMovimento.Anima(ring, ShownProperty, raggiunto);
		});
	}

	public static readonly TimeSpan DurataIngresso = TimeSpan.FromMilliseconds(600);
	private bool _ingressoFatto;

	/// <summary>
	/// Re-subscribing on every parent change, removing first, keeps exactly one Loaded handler
	/// until the entrance has run.
	/// </summary>
	protected override void OnVisualParentChanged(DependencyObject oldParent)
	{
		base.OnVisualParentChanged(oldParent);
		// L'animazione d'ingresso si aggancia una sola volta, al primo Loaded.
		if (!_ingressoFatto)
		{
			Loaded -= AlPrimoIngresso;
			Loaded += AlPrimoIngresso;
		}
	}

	private void AlPrimoIngresso(object sender, RoutedEventArgs e)
	{
		Loaded -= AlPrimoIngresso;
		if (_ingressoFatto) return;
		_ingressoFatto = true;
		var salita = (double)GetValue(ShownProperty);
		// It only rises from zero when motion is on, there is something to show and the entrance
		// window is still open. Otherwise the ring stays where it is.
		if (!Movimento.Attive || salita <= 0.1 || !Animazioni.DentroLIngresso(DateTime.UtcNow, Animazioni.UltimoIngresso))
			return;
		var sale = new DoubleAnimation(0, salita, DurataIngresso)
		{
			EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
		};
		NumeriInMovimento.Anima(this, ShownProperty, sale);
	}

	protected override void OnRender(DrawingContext dc)
	{
		var w = ActualWidth;
		var h = ActualHeight;
		if (w <= 1 || h <= 1) return;

		var grossezza = Math.Max(2, RingThickness);
		// The pen straddles the path, so the radius subtracts the thickness to keep the stroke
		// inside the bounds.
		var raggio = (Math.Min(w, h) - grossezza) / 2;
		if (raggio <= 0) return;
		var centro = new Point(w / 2, h / 2);

		// Il punto sull'anello a un angolo in gradi, con 0° in alto e il giro
		// in senso orario — così l'arco si racconta come un quadrante d'orologio.
		Point PointAt(double angleDeg)
		{
			var rad = (angleDeg - 90) * Math.PI / 180;
			return new Point(centro.X + raggio * Math.Cos(rad), centro.Y + raggio * Math.Sin(rad));
		}

		// La traccia di fondo fa sempre un giro completo: l'anello al 73 %
		// segna la traccia per il restante 27 %, senza doverglielo dire.
		var track = new Pen(TrackBrush, grossezza);
		dc.DrawEllipse(null, track, centro, raggio, raggio);

		var val = (double)GetValue(ShownProperty);
		// Near zero, a round-capped arc would still draw as a dot, so nothing is drawn.
		if (val <= 0.1) return;

		var ring = new Pen(RingBrush, grossezza)
		{
			StartLineCap = PenLineCap.Round,
			EndLineCap = PenLineCap.Round,
		};

		// An arc with start equal to end draws nothing, so near full a whole ellipse is used.
		if (val >= 99.9)
		{
			dc.DrawEllipse(null, ring, centro, raggio, raggio);
			return;
		}

		var angolo = val / 100 * 360;
		var geo = new StreamGeometry();
		using (var ctx = geo.Open())
		{
			ctx.BeginFigure(PointAt(0), false, false);
			// The large-arc flag is needed past 180°, for example 73 % = 262.8°.
			ctx.ArcTo(PointAt(angolo), new Size(raggio, raggio), 0, angolo > 180,
				SweepDirection.Clockwise, true, false);
		}
		geo.Freeze();
		dc.DrawGeometry(null, ring, geo);
	}
}
