using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace BraleTra.Helpers;

/// <summary>
/// La schermata che accompagna la partenza di BraleTra: una finestra senza
/// bordi sopra ogni altra, con il logotipo che compare e una lama di luce
/// che gli passa sopra, e la versione ai suoi piedi.
///
/// Sta lontano dalla GUI: è un thread suo, con il proprio dispatcher. Se
/// qualcosa va storto la finestra chiude e l'avvio prosegue come sempre.
/// </summary>
public sealed class SchermataDiAvvio
{
    /// <summary>La durata dell'intro completa: prima che sia trascorsa la
    /// dissolvenza di chiusura aspetta il tempo che manca.</summary>
    public static readonly TimeSpan DurataIntro = TimeSpan.FromMilliseconds(2700);

    /// <summary>La dissolvenza della finestra di chiusura.</summary>
    public static readonly TimeSpan DurataDissolvenza = TimeSpan.FromMilliseconds(450);

    /// <summary>Quale forma prende l'intro su questa macchina e in questa
    /// sessione.</summary>
    internal enum ModoIntro { Piena, SoloDissolvenze, Ferma }

    /// <summary>
    /// Reduced motion in a remote session gives the still form, with no fades at all; reduced
    /// motion on a local machine keeps only the fades. Whether the session is remote does not
    /// matter once animations are on.
    /// </summary>
    internal static ModoIntro Modo(bool animazioniAttive, bool remota)
    {
        if (!animazioniAttive) return remota ? ModoIntro.Ferma : ModoIntro.SoloDissolvenze;
        return ModoIntro.Piena;
    }

    /// <summary>
    /// Ogni durata scritta in questo file passa per qui e viene moltiplicata
    /// per questo fattore: regolare il passo del logo è un valore solo.
    /// </summary>
    internal const double Lentezza = 0.8;

    internal static TimeSpan Rallentato(double x)
    {
        // For example, 1000 ms becomes 800 ms at a slowness of 0.8.
        return TimeSpan.FromMilliseconds(x * Lentezza);
    }

    /// <summary>
    /// Il tempo che l'intro vuole ancora prima di lasciare la scena, dato
    /// quanto è già passato dalla prima apparizione. In modalità ferma vale
    /// zero.
    /// </summary>
    internal static TimeSpan AttesaPrimaDiChiudere(ModoIntro modo, TimeSpan passato)
    {
        if (modo == ModoIntro.Ferma) return TimeSpan.Zero;
        // For example, 1000 ms after the first appearance the wait is 1700 ms; at 3000 ms it is
        // zero, never negative.
        return passato >= DurataIntro ? TimeSpan.Zero : DurataIntro - passato;
    }

    private Thread? _thread;
    private Dispatcher? _dispatcher;
    private Window? _finestra;
    private DateTime _mostrataAlle;
    private ModoIntro _modo;
    private volatile bool _chiusa;
    private readonly ManualResetEventSlim _pronta = new(false);

    /// <summary>
    /// Apre la schermata e ritorna appena è sullo schermo. Se su questa
    /// macchina non si riesce ad aprirla, il chiamante va avanti lo stesso.
    /// </summary>
    /// <param name="scuro">Il tema scelto dall'utente.</param>
    /// <param name="ingrandita">La finestra dell'app sarà ingrandita: la
    /// schermata copre tutto e non ha angoli tondi.</param>
    public void Show(bool scuro, bool ingrandita = false)
    {
        // The window lives on its own STA thread with its own dispatcher, so it keeps animating
        // while the main thread is busy loading.
        _thread = new Thread(() =>
        {
            try
            {
                _dispatcher = Dispatcher.CurrentDispatcher;
                _modo = Modo(Movimento.Attive, SessioneRemota.Attiva);
                _finestra = Costruisci(scuro, ingrandita, _modo);
                _finestra.Show();
                // The time is taken after Show, so the wait for the intro is measured from when
                // the window is actually on screen.
                _mostrataAlle = DateTime.UtcNow;
                _pronta.Set();
                Dispatcher.Run();
            }
            catch
            {
                // La grafica è un'aggiunta: senza non si blocca nulla.
                _dispatcher = null;
                // The signal is also set on failure, so Show never waits the full half second for
                // a thread that has already given up.
                _pronta.Set();
            }
        })
        { IsBackground = true, Name = "schermata di avvio" };
        // WPF windows require an STA thread, and the apartment has to be set before Start.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // Solo il tempo di mettersi in scena, mai più di mezzo secondo: se il
        // thread non risponde si prosegue.
        _pronta.Wait(TimeSpan.FromMilliseconds(500));
    }

    /// <summary>
    /// Chiude la schermata con la dissolvenza (zero: subito). Se non c'è
    /// niente da chiudere, i due gesti girano subito; il secondo giro non
    /// chiude due volte.
    /// </summary>
    /// <param name="primaDiSfumare">Quel che va fatto prima della
    /// dissolvenza, con la finestra ancora a schermo.</param>
    /// <param name="allaFine">Quello che va fatto a schermata via.</param>
    /// <param name="dissolvenza">Quanto dura il velo; zero vuol dire
    /// andarsene subito.</param>
    public void Close(TimeSpan dissolvenza,
                      Action? primaDiSfumare = null,
                      Action? allaFine = null)
    {
        // Taking the dispatcher atomically means only one Close call reaches the window; any later
        // call sees null.
        var d = Interlocked.Exchange(ref _dispatcher, null);
        if (d is null)
        {
            // La finestra non è mai nata, o è già andata via: quel che andava
            // fatto si conclude uguale.
            if (_chiusa) return;
            _chiusa = true;
            SicuroGiro(primaDiSfumare);
            SicuroGiro(allaFine);
            return;
        }
        // This is set before the window is reached, so a later Close that also finds a null
        // dispatcher does not run the caller's actions a second time.
        _chiusa = true;
        try
        {
            d.BeginInvoke(new Action(() =>
            {
                // The timers and FineUI all run on the splash dispatcher, so the window is read
                // and closed only from its own thread.
                var w = _finestra;

                // Chiude la finestra, fa girare l'ultimo gesto e spegne il
                // dispatcher della schermata.
                void FineUI()
                {
                    try { w?.Close(); } catch { }
                    SicuroGiro(allaFine);
                    // Shutting down the dispatcher ends Dispatcher.Run, which lets the splash
                    // thread finish.
                    try { d.InvokeShutdown(); } catch { }
                }

                try
                {
                    if (w is null) { SicuroGiro(primaDiSfumare); FineUI(); return; }
                    // A zero fade, or the still mode, skips both the remaining intro time and the
                    // fade.
                    bool animata = dissolvenza > TimeSpan.Zero
                                   && _modo != ModoIntro.Ferma;
                    TimeSpan passato = DateTime.UtcNow - _mostrataAlle;
                    TimeSpan residuo = animata
                        ? AttesaPrimaDiChiudere(_modo, passato)
                        : TimeSpan.Zero;
                    var t = new DispatcherTimer(
                        DispatcherPriority.Normal, d)
                    { Interval = residuo > TimeSpan.Zero ? residuo : TimeSpan.FromMilliseconds(1) };
                    t.Tick += (_, _) =>
                    {
                        t.Stop();
                        // Prima si termina quel che l'app aveva da fare, con la
                        // finestra ancora a schermo, poi si sfuma.
                        SicuroGiro(primaDiSfumare);
                        if (!animata) { FineUI(); return; }
                        // A short 60 ms pause after primaDiSfumare gives the dispatcher room to
                        // render before the fade starts.
                        var respiro = new DispatcherTimer(
                            DispatcherPriority.Normal, d)
                        { Interval = TimeSpan.FromMilliseconds(60) };
                        respiro.Tick += (_, _) =>
                        {
                            respiro.Stop();
                            // This starts from 1 rather than from the current value, so the fade
                            // always begins at full opacity.
                            var fade = new DoubleAnimation(1, 0, dissolvenza)
                            {
                                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                            };
                            fade.Completed += (_, _) => FineUI();
                            w.BeginAnimation(UIElement.OpacityProperty, fade);
                        };
                        respiro.Start();
                    };
                    t.Start();
                }
                catch
                {
                    SicuroGiro(primaDiSfumare);
                    FineUI();
                }
            }));
        }
        catch
        {
            // Se non si riesce a raggiungere il thread della schermata, i
            // gesti del chiamante girano comunque.
            SicuroGiro(primaDiSfumare);
            SicuroGiro(allaFine);
        }
    }

    // Un gesto rotto del chiamante non deve lasciare la schermata appesa.
    internal static void SicuroGiro(Action? a)
    {
        // Exceptions from the caller's action are swallowed so that the close sequence always runs
        // to the end.
        try { a?.Invoke(); } catch { }
    }

    /// <summary>La larghezza della scritta, in proporzione alla finestra ma
    /// entro un minimo e un massimo.</summary>
    internal static double LarghezzaScritta(double larghezzaFinestra)
    {
        // The width is 37% of the window, clamped to 300–520; for example, a 1440-wide window
        // gives 532.8, which is clamped to 520.
        return Math.Max(300, Math.Min(520, larghezzaFinestra * 0.37));
    }

    /// <summary>
    /// Costruisce la finestra SENZA mostrarla.
    /// </summary>
    private static Window Costruisci(bool scuro, bool ingrandita, ModoIntro modo)
    {
        bool anima = Movimento.Attive;
        // Ferma = nessun logotipo che si compone: il marchio si legge lì dove
        // sta, a piena opacità.
        bool logotipo = modo != ModoIntro.Ferma;
        // Scale and light sweep run only in full mode; fades-only keeps the opacity fades.
        anima = anima && modo == ModoIntro.Piena;
        var token = new ResourceDictionary
        {
            Source = new Uri(
                "pack://application:,,,/BraleTra;component/Themes/"
                + (scuro ? "Tokens.Dark.xaml" : "Tokens.Light.xaml"),
                UriKind.Absolute)
        };
        Color tono = ColoreDi(token, "AppAccentFill", "#026EFB");
        Brush sfondo = Pennello(token, "AppCanvas", scuro ? "#161618" : "#F4F8FD");
        Brush volgiNote = Pennello(token, "AppInk3", scuro ? "#BABEC6" : "#3A4256");
        var pallinoFisso = new SolidColorBrush(tono);
        pallinoFisso.Freeze();

        // Le lettere si disegnano direttamente: il cammino di ciascuna viene
        // tirato fuori dal disegno del token, con i suoi pennelli.
        (List<Geometry> galleggiano, Brush? pieno, List<Geometry> esce,
            Brush? segno) = Lettere(token);
        // Without a gradient in the token, the front shapes use the solid accent colour.
        if (segno is null) segno = pallinoFisso;
        if (pieno is null) pieno = Pennello(token, "AppInk", scuro ? "#E9EAEC" : "#151C2B");

        var marchio = new Canvas
        {
            Width = ScrittaLarghezza, Height = ScrittaAltezza
        };
        // Piano di fondo: le lettere a tinta piena.
        foreach (var gP in galleggiano)
        {
            var path = new System.Windows.Shapes.Path { Data = gP };
            path.Fill = pieno;
            marchio.Children.Add(path);
        }
        // Piano davanti: le forme col gradiente del segno, che all'avvio
        // partono quasi trasparenti e si accendono dopo il passaggio della lama.
        var pathFix = new List<System.Windows.Shapes.Path>();
        foreach (var gE in esce)
        {
            var path = new System.Windows.Shapes.Path
            {
                Data = gE, Fill = segno, Opacity = logotipo ? 0.15 : 1
            };
            pathFix.Add(path);
            marchio.Children.Add(path);
        }

        // Se le geometrie non si leggono, il marchio si vede comunque: il
        // disegno del token, com'è.
        if (galleggiano.Count == 0 && token["MarchioScritta"] is ImageSource sorgente)
            marchio.Children.Add(new System.Windows.Controls.Image
            {
                Source = sorgente, Width = ScrittaLarghezza,
                Height = ScrittaAltezza, Stretch = Stretch.Uniform
            });

        // La striscia di luce: un secondo disegno delle stesse forme, riempito
        // con un gradiente che scorre sopra la scritta.
        Color chiaro = scuro
            ? Color.FromRgb(0xFF, 0xFF, 0xFF)
            : Color.FromRgb(0x7F, 0xB4, 0xFF);
        Color scuroL = scuro
            ? Color.FromRgb(0xCF, 0xE3, 0xFF)
            : Color.FromRgb(0x4A, 0x90, 0xFF);
        var strisciaPennello = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(380, 0),
            GradientStops = new GradientStopCollection
            {
                new GradientStop(Color.FromArgb(0, chiaro.R, chiaro.G, chiaro.B), 0.0),
                new GradientStop(Color.FromArgb(112, scuroL.R, scuroL.G, scuroL.B), 0.35),
                new GradientStop(Color.FromArgb(240, chiaro.R, chiaro.G, chiaro.B), 0.50),
                new GradientStop(Color.FromArgb(112, scuroL.R, scuroL.G, scuroL.B), 0.65),
                new GradientStop(Color.FromArgb(0, chiaro.R, chiaro.G, chiaro.B), 1.0)
            }
        };
        // La luce parte fuori dal bordo sinistro e attraversa l'intera
        // larghezza della scritta.
        var corsaLama = new TranslateTransform(-420, 0);
        strisciaPennello.Transform = corsaLama;

        var corsaMarchio = new Canvas
        {
            Width = ScrittaLarghezza,
            Height = ScrittaAltezza,
            IsHitTestVisible = false,
            Opacity = anima ? 1 : 0
        };
        var geom = new GeometryGroup();
        foreach (var g in galleggiano) geom.Children.Add(g);
        foreach (var g in esce) geom.Children.Add(g);
        geom.Freeze();
        corsaMarchio.Children.Add(new System.Windows.Shapes.Path
        {
            Data = geom, Fill = strisciaPennello
        });
        // Un alone del colore d'accento dietro la scritta: a riposo resta
        // tenue, e nella versione ferma è già al suo posto.
        double aloneFermo = scuro ? 0.35 : 0.22;
        var alone = new Ellipse
        {
            Width = 560, Height = 220,
            Fill = new RadialGradientBrush(
                Color.FromArgb(140, tono.R, tono.G, tono.B),
                Color.FromArgb(0, tono.R, tono.G, tono.B)),
            Opacity = logotipo ? 0 : aloneFermo,
            IsHitTestVisible = false
        };
        // The halo sits partly outside the text area; ClipToBounds=false on pallinoPunto keeps it
        // from being cut off.
        Canvas.SetLeft(alone, 560);
        Canvas.SetTop(alone, -50);

        var pallinoPunto = new Canvas
        {
            Width = ScrittaLarghezza, Height = ScrittaAltezza, ClipToBounds = false
        };
        pallinoPunto.Children.Add(alone);
        var strati = new Grid { Width = ScrittaLarghezza, Height = ScrittaAltezza };
        strati.Children.Add(pallinoPunto);
        strati.Children.Add(marchio);
        strati.Children.Add(corsaMarchio);
        // Il respiro della scritta: scala 1,06 → 1 in un movimento solo.
        var scala = new ScaleTransform(anima ? 1.06 : 1, anima ? 1.06 : 1);
        strati.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
        strati.RenderTransform = scala;
        // When logotipo is true, everything starts at zero opacity and is revealed by the Loaded
        // animations.
        strati.Opacity = logotipo ? 0 : 1;

        // Dove nasce la finestra: lo stesso posto in cui si aprirà l'app.
        var schermoDiPartenza = Schermi.DiPartenza;
        var postoPx = PosizioneIniziale.InPixelSu(
            schermoDiPartenza, 1440, 900, Services.AccessibilitaService.FattoreDelTesto,
            ingrandita);
        // The position is computed in pixels for the startup monitor and then converted to points
        // with that monitor's scale.
        var posto = Schermi.InPunti(postoPx, schermoDiPartenza.Scala);
        // La larghezza della scritta segue la finestra, entro un minimo e un
        // massimo.
        var v = new Viewbox
        {
            Width = LarghezzaScritta(posto.Width),
            Child = strati,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            ClipToBounds = false
        };

        // Versione ai piedi della scritta.
        var vv = typeof(SchermataDiAvvio).Assembly.GetName().Version ?? new Version(0, 0, 0);
        var versione = new TextBlock
        {
            Text = Loc.T("versione {0}", "version {0}", $"{vv.Major}.{vv.Minor}.{vv.Build}"),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13,
            Foreground = volgiNote,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 28, 0, 0),
            Opacity = logotipo ? 0 : 1
        };

        var stack = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        stack.Children.Add(v);
        stack.Children.Add(versione);

        var corpo = new Border
        {
            Background = sfondo,
            CornerRadius = new CornerRadius(ingrandita ? 0 : 8),
            Child = stack,
            ClipToBounds = true
        };

        var finestra = new Window
        {
            Title = "BraleTra",
            Left = posto.Left,
            Top = posto.Top,
            Width = posto.Width,
            Height = posto.Height,
            WindowStartupLocation = WindowStartupLocation.Manual,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ShowInTaskbar = false,
            Topmost = true,
            ShowActivated = false,
            Content = corpo,
            UseLayoutRounding = true,
            SnapsToDevicePixels = true,
            Opacity = logotipo ? 0 : 1
        };
        System.Windows.Media.TextOptions.SetTextFormattingMode(finestra,
            System.Windows.Media.TextFormattingMode.Display);

        // La posizione si riapplica quando la finestra esiste per davvero,
        // con la scala del monitor su cui sta.
        finestra.SourceInitialized += (_, _) => Schermi.Colloca(finestra, postoPx, true);
        // The animations start only after Loaded, so their timing runs from the moment the window
        // appears.
        if (logotipo) finestra.Loaded += (_, _) =>
        {
            // Dissolvenza d'ingresso della finestra.
            finestra.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(
                    0, 1, Rallentato(220))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            // Il logotipo compare dopo un attimo.
            strati.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(
                    0, 1, Rallentato(800))
            {
                BeginTime = Rallentato(100),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
            if (anima)
            {
                // Il logotipo torna dalla scala 1,06 a misura reale mentre
                // arriva, poi passa la lama di luce.
                scala.BeginAnimation(ScaleTransform.ScaleXProperty,
                    new DoubleAnimation(
                        1.06, 1, Rallentato(1100))
                    {
                        BeginTime = Rallentato(100),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    });
                scala.BeginAnimation(ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(
                        1.06, 1, Rallentato(1100))
                    {
                        BeginTime = Rallentato(100),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    });
                corsaLama.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(
                        -420, 1118.7, Rallentato(1500))
                    {
                        BeginTime = Rallentato(1000),
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                    });
            }
            // Le forme del segno si accendono dopo il passaggio della lama,
            // e l'alone sale e si posa al suo valore di riposo.
            foreach (var path in pathFix)
            {
                path.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(
                        0.15, 1, Rallentato(600))
                    {
                        BeginTime = Rallentato(1800),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    });
            }
            var posa = new DoubleAnimation(0.65, aloneFermo,
                Rallentato(700))
            { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
            var aloneAnim = new DoubleAnimation(0, 0.65,
                Rallentato(500))
            {
                BeginTime = Rallentato(1850),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            alone.BeginAnimation(UIElement.OpacityProperty, aloneAnim);
            // Completed is attached after BeginAnimation, but the clock fires it later, so the
            // settle to the resting value still runs.
            aloneAnim.Completed += (_, __) =>
            {
                alone.BeginAnimation(UIElement.OpacityProperty, posa);
            };
            // La versione arriva per ultima.
            versione.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(
                    0, 1, Rallentato(500))
                {
                    BeginTime = Rallentato(2300),
                });
        };
        return finestra;
    }

    /// <summary>La misura della scritta dell'intro, in punti.</summary>
    private const double ScrittaLarghezza = 1038.7;
    private const double ScrittaAltezza = 121.8;

    /// <summary>
    /// Il cammino di ciascuna lettera viene fuori dal disegno del token, non
    /// viene rifatto a mano: le forme a gradiente lineare vanno in «esce» col
    /// loro gradiente come segno, le altre in «galleggiano» col primo
    /// pennello trovato. Le forme del tutto trasparenti si saltano.
    /// </summary>
    private static (List<Geometry> galleggiano, Brush? pieno, List<Geometry> esce, Brush? segno)
        Lettere(ResourceDictionary token)
    {
        var galleggiano = new List<Geometry>();
        var esce = new List<Geometry>();
        Brush? segno = null;
        Brush? pieno = null;
        try
        {
            // Any failure while reading the token leaves the lists empty, and the caller falls
            // back to the image.
            if (token["MarchioScritta"] is System.Windows.Media.DrawingImage img
                && img.Drawing is DrawingGroup gruppo)
                foreach (var child in gruppo.Children)
                {
                    // Solo le forme vere, con geometria e pennello.
                    if (child is not GeometryDrawing gd || gd.Geometry is null
                        || gd.Brush is null) continue;
                    if (gd.Brush is SolidColorBrush sp && sp.Color.A == 0) continue;

                    // Un cammino del token, copiato e mai cambiato.
                    var gm = gd.Geometry.Clone();
                    // Frozen geometry and brushes can be shared safely with the splash thread's
                    // rendering.
                    gm.Freeze();
                    if (gd.Brush is LinearGradientBrush gradiente)
                    {
                        esce.Add(gm);
                        // When there are several gradients, the last one found wins.
                        segno = gradiente.Clone();
                        segno.Freeze();
                    }
                    else
                    {
                        galleggiano.Add(gm);
                        if (pieno is null)
                        {
                            pieno = gd.Brush.Clone();
                            pieno.Freeze();
                        }
                    }
                }
        }
        catch
        {
        }
        return (galleggiano, pieno, esce, segno);
    }

    private static Color ColoreDi(ResourceDictionary token, string chiave, string ripiego)
    {
        try
        {
            if (token[chiave] is SolidColorBrush pennello) return pennello.Color;
        }
        catch
        {
        }
        return (Color)ColorConverter.ConvertFromString(ripiego);
    }

    private static Brush Pennello(ResourceDictionary token, string chiave, string ripiego)
    {
        try
        {
            if (token[chiave] is Brush pennello)
            {
                // A brush from the dictionary is frozen when possible so it can be used on this
                // thread.
                if (pennello.CanFreeze) pennello.Freeze();
                return pennello;
            }
        }
        catch
        {
        }
        var riserva = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ripiego));
        riserva.Freeze();
        return riserva;
    }
}
