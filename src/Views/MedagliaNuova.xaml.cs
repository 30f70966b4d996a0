using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Traguardi;

namespace BraleTra.Views;

/// <summary>
/// La medaglia, appena guadagnata o riaperta: la moneta che gira con un lampo
/// e un riflesso, e sotto il nome, il livello e la regola.
/// </summary>
public partial class MedagliaNuova : UserControl
{
	/// <summary>
	/// Quanto dura tutta l'animazione, riflesso compreso. Il giro della moneta
	/// ne prende una parte.
	/// </summary>
	public static readonly TimeSpan Durata = TimeSpan.FromMilliseconds(2000);

	/// <summary>
	/// Lo zoom della moneta durante il giro: parte piccola, passa un poco oltre
	/// e si assesta.
	/// </summary>
	private static DoubleAnimationUsingKeyFrames Frames(TimeSpan giro)
	{
		DoubleAnimationUsingKeyFrames k = new()
		{
			Duration = new Duration(giro),
			FillBehavior = FillBehavior.HoldEnd
		};
		k.KeyFrames.Add(new LinearDoubleKeyFrame(0.7, KeyTime.FromPercent(0.0)));
		// The zoom goes from 0.7 to 1.06 at 55% of the turn (825 ms of 1500), settles to 1.00 at
		// 80% (1200 ms) and is then held.
		k.KeyFrames.Add(new EasingDoubleKeyFrame(1.06, KeyTime.FromPercent(0.55), new CubicEase { EasingMode = EasingMode.EaseOut }));
		k.KeyFrames.Add(new EasingDoubleKeyFrame(1.00, KeyTime.FromPercent(0.80), new SineEase()));
		k.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromPercent(1.0)));
		return k;
	}
	private readonly Queue<(Medaglia m, bool nuova)> _inCoda = new();

	private Action<Type>? _naviga;
	private IInputElement? _primaDelFuoco;
	private System.Diagnostics.Stopwatch? _orologio;
	private long _ultimo;
	private int _fotogrammi;
	private double _pausaPiuLunga;
	private TimeSpan _finoA;

	public MedagliaNuova()
	{
		InitializeComponent();
		// The overlay starts hidden, and Mostra uses this visibility to tell whether a medal is
		// already open.
		Visibility = Visibility.Collapsed;

		// Le parti stampate si tagliano sulla medaglia con la maschera, quindi il
		// colore si vede soltanto su di lei.
		Lampo.Fill = Brushes.White;

		// Il riflesso e' una striscia sfocata: un RelativeTransform sul gradiente
		// la sposta da un bordo all'altro.
		Riflesso.Fill = new LinearGradientBrush
		{
			StartPoint = new Point(0, 0.2),
			EndPoint = new Point(1, 0.8),
			GradientStops =
			{
				new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.35),
				new GradientStop(Color.FromArgb(220, 255, 255, 255), 0.50),
				new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.65),
			},
			RelativeTransform = new TranslateTransform(-1, 0)
		};
	}

	/// <summary>
	/// Se animare davvero, dato l'interruttore del programma e quello di Windows.
	/// Statica perche' si puo' provarla senza aprire nulla e senza disegnare.
	/// </summary>
	public static bool SiAnima(bool interruttore, bool animazioniDiWindows) => interruttore && animazioniDiWindows;

	/// <summary>
	/// Quanto resta di larghezza della moneta a questo avanzamento (0-1): il
	/// coseno dell'angolo, che parte con la moneta di taglio e finisce con la
	/// moneta di piatto dopo un giro e un quarto.
	/// </summary>
	public static double LarghezzaDelGiro(double avanzamento)
	{
		// Progress outside 0-1 is clamped, so the result always stays between edge-on at 0 and
		// flat at 1.
		double a = Math.Clamp(avanzamento, 0.0, 1.0);
		// Una cubica che parte in fretta e rallenta.
		// A -90 gradi la moneta e' di taglio, a 360 torna vista di piatto.
		double u = 1.0 - Math.Pow(1.0 - a, 3.0);
		// For example, a = 0.5 gives u = 0.875 and an angle of 303.75°, so cos ≈ 0.556. u = 0
		// gives cos(-90°) = 0, with the coin edge-on, and u = 1 gives cos(360°) = 1, with the coin
		// flat. Between 90° and 270° the value is negative, so ScaleX mirrors the image and the
		// back of the coin shows reversed.
		return Math.Cos((-90.0 + 450.0 * u) * Math.PI / 180.0);
	}

	/// <summary>Senza <see cref="Collega"/> il pulsante dei traguardi non porta da nessuna parte.</summary>
	public void Collega(Action<Type> naviga)
	{
		_naviga = naviga;
	}

	/// <param name="nuova">
	/// <c>true</c> quando arriva la prima volta, <c>false</c> quando la si apre
	/// di nuovo: in alto si scrive <em>Nuova medaglia</em> o
	/// <em>La tua medaglia</em>.
	/// </param>
	public void Mostra(Medaglia m, bool nuova = true)
	{
		// A null medal is ignored and nothing opens.
		if (m == null)
		{
			return;
		}

		// Altra medaglia gia' aperta: questa aspetta che si chiuda e poi si apre,
		// invece di cambiare scheda sotto il naso di chi sta leggendo quella.
		if (Visibility == Visibility.Visible)
		{
			_inCoda.Enqueue((m, nuova));
			return;
		}

		Apri(m, nuova);
	}

	/// <summary>
	/// Il testo di sopra: <em>Nuova medaglia</em> quando arriva adesso, e
	/// <em>La tua medaglia</em> quando la si e' gia' guadagnata e la si riapre.
	/// </summary>
	public static string IntestazioneDi(bool nuova)
	{
		return nuova ? Loc.T("Nuova medaglia", "New medal")
				: Loc.T("La tua medaglia", "Your medal");
	}

	private void Apri(Medaglia m, bool nuova)
	{
		Intestazione.Text = IntestazioneDi(nuova);
		try
		{
			// An invalid or relative path makes the Uri throw. The medal still opens, just without
			// an image.
			Immagine.Source = new BitmapImage(new Uri(m.Immagine));
		}
		catch (Exception ec)
		{
			Log.Warn("medaglie", "immagine: " + ec.Message);
			Immagine.Source = null;
		}

		// Le due parti stampate si tagliano sulla medaglia stessa (l'<c>OpacityMask</c>):
		// cosi' si leggono fino ai bordi arrotondati, senza scatoline.
		ImageBrush stampa = new(Immagine.Source) { Stretch = Stretch.Uniform };
		Lampo.OpacityMask = stampa;
		Riflesso.OpacityMask = stampa;

		Nome.Text = m.Nome;
		Livello.Text = m.LivelloNome;
		Regola.Text = m.Famiglia?.Regola ?? "";

		// The current focus is saved before the overlay takes it, so Chiudi can give it back.
		_primaDelFuoco = Keyboard.FocusedElement;
		Visibility = Visibility.Visible;

		// Con l'interruttore del programma o di Windows spento si apre di colpo e basta.
		if (SiAnima(AppSettings.Current.AnimazioneMedaglie, Movimento.Attive))
		{
			Gira();
		}
		else
		{
			Ferma();
		}

		// Il fuoco sul pulsante Chiudi, cosi' si chiude dalla tastiera senza
		// dover prendere il mouse.
		Dispatcher.BeginInvoke(new Action(() => BtnChiudi.Focus()),
			System.Windows.Threading.DispatcherPriority.Input);
	}

	/// <summary>
	/// Senza animazione: la moneta gia' di piatto, con la scheda al suo posto e
	/// lampo e riflesso spenti, per chi ha l'interruttore del programma o quello
	/// di Windows spenti.
	/// </summary>
	private void Ferma()
	{
		PulisciAnimazioni();
		Giro.ScaleX = 1;
		Zoom.ScaleX = 1;
		Zoom.ScaleY = 1;
		Moneta.Opacity = 1;
		Scheda.Opacity = 1;
		Testi.Opacity = 1;
		SchedaPos.Y = 0;
		Lampo.Opacity = 0;
		Riflesso.Opacity = 0;
	}

	/// <summary>
	/// Stacca le animazioni di tutto, cosi' si ricomincia da capo senza che ne
	/// resti qualcuna da una volta prima.
	/// </summary>
	private void PulisciAnimazioni()
	{
		// Passing null removes each animation, so the property falls back to its base value set in
		// Ferma.
		Giro.BeginAnimation(ScaleTransform.ScaleXProperty, null);
		Zoom.BeginAnimation(ScaleTransform.ScaleXProperty, null);
		Zoom.BeginAnimation(ScaleTransform.ScaleYProperty, null);
		Moneta.BeginAnimation(OpacityProperty, null);
		Scheda.BeginAnimation(OpacityProperty, null);
		Testi.BeginAnimation(OpacityProperty, null);
		SchedaPos.BeginAnimation(TranslateTransform.YProperty, null);
		Lampo.BeginAnimation(OpacityProperty, null);
		Riflesso.BeginAnimation(OpacityProperty, null);
		if (Riflesso.Fill is LinearGradientBrush pg && pg.RelativeTransform is TranslateTransform ps)
		{
			ps.BeginAnimation(TranslateTransform.XProperty, null);
		}
	}

	private void Gira()
	{
		// Ferma comes first, so a medal reopened from the queue starts from clean base values
		// rather than where the previous animation stopped.
		Ferma();

		// il giro della moneta, piu' breve della durata intera
		TimeSpan giro = TimeSpan.FromMilliseconds(1500);
		// The card fades in over 180 ms while sliding up 12 px over 260 ms, so the slide ends
		// after the fade.
		Scheda.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
		{ FillBehavior = FillBehavior.HoldEnd });
		SchedaPos.BeginAnimation(TranslateTransform.YProperty,
			new DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(260))
			{
				EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
				FillBehavior = FillBehavior.HoldEnd
			});

		// La larghezza della moneta, campionata da LarghezzaDelGiro in quaranta
		// segmenti lineari lungo il giro.
		DoubleAnimationUsingKeyFrames giroMoneta = new()
		{
			Duration = new Duration(giro),
			FillBehavior = FillBehavior.HoldEnd
		};
		// The loop adds 41 keyframes, from i = 0 to 40 inclusive, so the first sits at time zero
		// and the last at the full turn. With a 1500 ms turn, each segment lasts 37.5 ms.
		for (int i = 0; i <= 40; i++)
		{
			double k = (double)i / 40;
			giroMoneta.KeyFrames.Add(new LinearDoubleKeyFrame(
				LarghezzaDelGiro(k),
				KeyTime.FromTimeSpan(TimeSpan.FromTicks((long)(giro.Ticks * k)))));
		}

		Giro.BeginAnimation(ScaleTransform.ScaleXProperty, giroMoneta);
		// X and Y each get their own curve instance with identical values, so the coin scales
		// evenly without distortion.
		Zoom.BeginAnimation(ScaleTransform.ScaleXProperty, Frames(giro));
		Zoom.BeginAnimation(ScaleTransform.ScaleYProperty, Frames(giro));
		Moneta.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250))
		{ FillBehavior = FillBehavior.HoldEnd });
		// il lampo: un passaggio solo, fatto di segmenti lineari
		Lampo.BeginAnimation(OpacityProperty, new DoubleAnimationUsingKeyFrames
		{
			Duration = new Duration(giro),
			FillBehavior = FillBehavior.HoldEnd,
			KeyFrames =
			{
				new LinearDoubleKeyFrame(0.0, KeyTime.FromPercent(0.30)),
				new LinearDoubleKeyFrame(0.35, KeyTime.FromPercent(0.50)),
				new LinearDoubleKeyFrame(0.0, KeyTime.FromPercent(0.75)),
			}
		});

		// Il riflesso resta spento per quasi tutto il giro, si accende poco prima
		// che finisca e poi attraversa la medaglia fino alla fine della durata.
		TimeSpan entra = giro - TimeSpan.FromMilliseconds(100);

		// The keyframes are discrete, so the shine snaps to full opacity at 1400 ms and holds
		// until 1999 ms. HoldEnd then keeps it at 1, so after the animation the shine stays
		// visible at whatever position the brush ends on.
		Riflesso.BeginAnimation(OpacityProperty, new DoubleAnimationUsingKeyFrames
		{
			Duration = new Duration(Durata),
			FillBehavior = FillBehavior.HoldEnd,
			KeyFrames =
			{
				new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)),
				new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(entra)),
				new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(Durata - TimeSpan.FromMilliseconds(1))),
			}
		});
		// The band is opaque only between stops 0.35 and 0.65, so an offset of -1 keeps it off the
		// medal. It waits there until 1400 ms and then eases across to +1 over the last 600 ms of
		// Durata.
		if (Riflesso.Fill is LinearGradientBrush g && g.RelativeTransform is TranslateTransform m)
		{
			m.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimationUsingKeyFrames
			{
				Duration = new Duration(Durata),
				FillBehavior = FillBehavior.HoldEnd,
				KeyFrames =
				{
					new DiscreteDoubleKeyFrame(-1, KeyTime.FromTimeSpan(TimeSpan.Zero)),
					new DiscreteDoubleKeyFrame(-1, KeyTime.FromTimeSpan(entra)),
					new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(Durata),
						new SineEase { EasingMode = EasingMode.EaseInOut }),
				}
			});
		}

		// I testi compaiono dopo, quando la moneta ha quasi finito di girare.
		Testi.BeginAnimation(OpacityProperty, new DoubleAnimationUsingKeyFrames
		{
			Duration = new Duration(TimeSpan.FromMilliseconds(1200)),
			FillBehavior = FillBehavior.HoldEnd,
			KeyFrames =
			{
				new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)),
				new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(900))),
				new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1200))),
			}
		});

		Misura(Durata);
	}

	/// <summary>
	/// Misura l'animazione: quanti fotogrammi sono davvero usciti e quanto e'
	/// durata la pausa piu' lunga tra due di loro.
	///
	/// <para>
	/// Si aggancia a <see cref="System.Windows.Media.CompositionTarget.Rendering"/>
	/// e scrive il risultato nel log. Si ferma da se' alla fine della durata.
	/// </para>
	/// </summary>
	private void Misura(TimeSpan durata)
	{
		_orologio = System.Diagnostics.Stopwatch.StartNew();
		_ultimo = 0;
		_fotogrammi = 0;
		_pausaPiuLunga = 0;
		_finoA = durata;
		// Removing the handler before adding it means a second call never subscribes twice, which
		// would otherwise count every frame double.
		CompositionTarget.Rendering -= AlFotogramma;
		CompositionTarget.Rendering += AlFotogramma;
	}

	private void AlFotogramma(object? sender, EventArgs e)
	{
		if (_orologio == null)
		{
			return;
		}
		long ora = _orologio.ElapsedTicks;
		// The first frame has no earlier frame to compare with, so gaps are measured only from the
		// second frame on.
		if (_fotogrammi > 0)
		{
			double ms = (ora - _ultimo) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
			if (ms > _pausaPiuLunga)
			{
				_pausaPiuLunga = ms;
			}
		}
		_ultimo = ora;
		_fotogrammi++;

		// The measurement ends on the first frame at or after Durata. ms0 is therefore never less
		// than Durata, and it is the divisor for the frames-per-second figure.
		if (_orologio.Elapsed < _finoA)
		{
			return;
		}
		CompositionTarget.Rendering -= AlFotogramma;
		double ms0 = _orologio.Elapsed.TotalMilliseconds;
		_orologio = null;

		// The property is static, so the last measurement is shared by every instance of the
		// control.
		UltimaMisura = (_fotogrammi, ms0, _pausaPiuLunga);
		Log.Info("medaglie", string.Format(System.Globalization.CultureInfo.InvariantCulture,
			"animazione: {0} fotogrammi in {1:0} ms ({2:0.0} al secondo), pausa massima {3:0} ms",
			_fotogrammi, ms0, _fotogrammi * 1000.0 / ms0, _pausaPiuLunga));
	}

	/// <summary>Ultima misura: fotogrammi, durata in millisecondi e pausa maggiore. Per il test.</summary>
	public static (int fotogrammi, double durataMs, double pausaMaxMs) UltimaMisura { get; private set; }

	/// <summary>Ferma la misura e le animazioni e nasconde la medaglia.</summary>
	private void Chiudi()
	{
		// Unsubscribing here stops a measurement that was cut short, so nothing is logged for it.
		CompositionTarget.Rendering -= AlFotogramma;
		_orologio = null;
		PulisciAnimazioni();
		Visibility = Visibility.Collapsed;
		// Dropping the image and the masks means the next Apri rebuilds them from scratch.
		Immagine.Source = null;
		Lampo.OpacityMask = null;
		Riflesso.OpacityMask = null;

		// Se nel frattempo era arrivata un'altra medaglia, la si apre adesso.
		if (_inCoda.Count > 0)
		{
			// The next medal opens immediately, and focus is not given back in between.
			var (m, nuova) = _inCoda.Dequeue();
			Apri(m, nuova);
			return;
		}

		// The saved element may no longer be able to take focus, so any exception is ignored.
		try { _primaDelFuoco?.Focus(); } catch { }
		_primaDelFuoco = null;
	}

	private void OnChiudi(object sender, RoutedEventArgs e) => Chiudi();
	private void OnVelo(object sender, MouseButtonEventArgs e) => Chiudi();

	private void OnTasto(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Escape)
		{
			// Marking the key handled stops Escape from also reaching the controls underneath.
			e.Handled = true;
			Chiudi();
		}
	}

	/// <summary>
	/// Apre la pagina dei traguardi.
	/// <para>
	/// Chiude prima la medaglia, che altrimenti resterebbe sopra il programma.
	/// La coda la si svuota, che sennò chiudendola si riaprirebbero le medaglie
	/// in attesa.
	/// </para>
	/// </summary>
	private void OnTraguardi(object sender, RoutedEventArgs e)
	{
		// The queue has to be emptied before Chiudi, otherwise Chiudi would immediately open the
		// next medal on top of the page.
		_inCoda.Clear();
		Chiudi();
		try
		{
			_naviga?.Invoke(typeof(TraguardiPage));
		}
		catch (Exception ec)
		{
			Log.Warn("medaglie", "traguardi: " + ec.Message);
		}
	}
}
