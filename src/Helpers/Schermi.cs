using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace BraleTra.Helpers;

/// <summary>Dove sta lo schermo e che cos'è in pixel.</summary>
/// <remarks>
/// Le grandezze si confrontano in PIXEL, con la scala di <i>quello</i> schermo, e si tornano in punti
/// per WPF solo quando serve.
/// </remarks>
public static class Schermi
{
    /// <summary>
    /// Cached on first read: the monitor under the pointer at that moment stays the fallback for
    /// the rest of the run, even if the pointer later moves.
    /// </summary>
    public static Schermo DiPartenza
        => _diPartenza ??= DelCursore();
    private static Schermo? _diPartenza;

    /// <summary>Lo schermo dove sta BraleTra adesso (si aggiorna quando la si trascina).</summary>
    public static Schermo DellApp()
    {
        try
        {
            var finestra = System.Windows.Application.Current?.MainWindow;
            if (finestra is { IsLoaded: true })
            {
                var h = new System.Windows.Interop.WindowInteropHelper(finestra).Handle;
                if (h != nint.Zero) return DellaFinestra(h);
            }
        }
        catch { }
        // Reached when there is no application, no loaded main window, no handle yet, or the
        // lookup threw.
        return DiPartenza;
    }

    /// <summary>Lo schermo dov'è il puntatore ora.</summary>
    public static Schermo DelCursore()
    {
        try
        {
            if (GetCursorPos(out var p)) return DelPunto(p.X, p.Y);
        }
        catch { }
        // If the pointer position cannot be read, the monitor nearest the origin is used instead.
        return DelPunto(0, 0);
    }

    public static Schermo DelPunto(int x, int y)
    {
        // Flag 2 asks for the nearest monitor when the point lies outside every monitor, so a
        // valid handle is expected even for off-screen points.
        try { return Da(MonitorFromPoint(new PUNTO { X = x, Y = y }, VicinoSeFuori)); }
        catch { return Principale(); }
    }

    public static Schermo DellaFinestra(nint hwnd)
    {
        // A missing handle falls back to the starting screen rather than asking Windows about
        // handle zero.
        if (hwnd == nint.Zero) return DiPartenza;
        try { return Da(MonitorFromWindow(hwnd, VicinoSeFuori)); }
        catch { return Principale(); }
    }

    public static Schermo DellaFinestra(Window w)
    {
        var h = nint.Zero;
        try { h = new WindowInteropHelper(w).Handle; } catch { }
        // A window without a handle yet is placed on the application's screen.
        return h != nint.Zero ? DellaFinestra(h) : DellApp();
    }

    /// <summary>Pixel → punti WPF (sono i punti di QUESTO schermo).</summary>
    public static Rect InPunti(Rect px, double scala)
    {
        // A zero or negative scale is treated as 1 so the division never produces infinity or
        // flips signs.
        if (scala <= 0) scala = 1;
        return new Rect(px.X / scala, px.Y / scala, px.Width / scala, px.Height / scala);
    }

    public static Rect InPixel(Rect dip, double scala)
    {
        // Results are rounded to whole pixels because SetWindowPos takes integers; at scale 1.5 a
        // 101-point width becomes 152 pixels.
        if (scala <= 0) scala = 1;
        return new Rect(
            Math.Round(dip.X * scala), Math.Round(dip.Y * scala),
            Math.Round(dip.Width * scala), Math.Round(dip.Height * scala));
    }

    /// <summary>Tira il rettangolo dentro l'area di lavoro dello schermo.</summary>
    public static Rect Dentro(Rect px, Rect lavoroPx)
    {
        // The size is capped first so a window larger than the work area gets shrunk instead of
        // pushed off the left or top edge.
        double lar = Math.Min(px.Width, lavoroPx.Width);
        double alt = Math.Min(px.Height, lavoroPx.Height);
        // Left edge wins over right: with a 1200-wide work area at 0 and a 400-wide window at
        // x=1000, x becomes 800.
        double x = Math.Max(lavoroPx.Left, Math.Min(px.X, lavoroPx.Right - lar));
        double y = Math.Max(lavoroPx.Top, Math.Min(px.Y, lavoroPx.Bottom - alt));
        return new Rect(x, y, lar, alt);
    }

    /// <summary>Dove mettere una finestra di quella misura sopra un'altra? Al centro, poi dentro allo schermo.</summary>
    public static Rect CentratoSu(Rect padronePx, Size misuraPx, Rect lavoroPx)
    {
        // A dialog larger than its owner gives a negative offset and starts left of or above the
        // owner; Dentro then pulls it back in.
        double x = padronePx.X + (padronePx.Width - misuraPx.Width) / 2;
        double y = padronePx.Y + (padronePx.Height - misuraPx.Height) / 2;
        return Dentro(new Rect(Math.Round(x), Math.Round(y), misuraPx.Width, misuraPx.Height), lavoroPx);
    }

    /// <summary>
    /// Mette la finestra in un punto deciso in pixel; con <paramref name="conMisura"/> le dà anche la misura.
    /// </summary>
    public static void Colloca(Window w, Rect px, bool conMisura = true)
    {
        var h = nint.Zero;
        try { h = new WindowInteropHelper(w).EnsureHandle(); } catch { }
        // Without a handle nothing can be moved, so the call does nothing.
        if (h == nint.Zero) return;

        const uint SWP_NOSIZE = 0x0001, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;

        // The first call only moves the window. This lets it settle on the target monitor, where a
        // DPI change may resize it, before the second call sets the final size in that monitor's
        // pixels.
        SetWindowPos(h, nint.Zero, (int)px.X, (int)px.Y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);

        // With conMisura false the window keeps its current size and only the position is applied
        // again.
        SetWindowPos(h, nint.Zero, (int)px.X, (int)px.Y, (int)px.Width, (int)px.Height,
            (conMisura ? 0u : SWP_NOSIZE) | SWP_NOZORDER | SWP_NOACTIVATE);
    }

    /// <summary>
    /// Marks a window that has already been centred, so later size changes do not move it again.
    /// </summary>
    private static readonly DependencyProperty CentrataProperty =
        DependencyProperty.RegisterAttached("Centrata", typeof(bool), typeof(Schermi),
            new PropertyMetadata(false));

    private const int VicinoSeFuori = 2;

    [DllImport("user32.dll")] private static extern bool GetCursorPos(out PUNTO p);
    [DllImport("user32.dll")] private static extern nint MonitorFromPoint(PUNTO p, int flags);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hwnd, int flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint hMonitor, ref INFO_MONITOR mi);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out RETTANGOLO r);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint h, nint dopo, int x, int y, int cx, int cy, uint flags);

    /// <summary>Il rettangolo della finestra in pixel, bordi compresi.</summary>
    public static Rect RettangoloPx(System.Windows.Window w)
    {
        try
        {
            var h = new WindowInteropHelper(w).Handle;
            if (h != nint.Zero && GetWindowRect(h, out var r))
                return new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
        }
        catch { }
        // An empty Rect means "no pixel size known"; callers test IsEmpty rather than width or
        // height.
        return Rect.Empty;
    }

    private static Schermo Principale()
    {
        // This fallback mixes units: the rectangles are in points but are labelled scale 1, so on
        // a scaled primary screen they are not true pixels.
        var lavoro = SystemParameters.WorkArea; // già in punti, dello schermo principale
        return new Schermo(
            new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight),
            lavoro, scala: 1.0);
    }

    private static Schermo Da(nint monitor)
    {
        if (monitor == nint.Zero) return Principale();
        var info = new INFO_MONITOR { cbSize = Marshal.SizeOf<INFO_MONITOR>() };
        if (!GetMonitorInfo(monitor, ref info)) return Principale();

        // When the per-monitor scale cannot be read, 1.0 is assumed.
        double scala = FunzioniDiWindowsRecenti.ScalaDelMonitor(monitor) ?? 1.0;
        return new Schermo(
            new Rect(info.rcMonitor.Left, info.rcMonitor.Top,
                     info.rcMonitor.Right - info.rcMonitor.Left,
                     info.rcMonitor.Bottom - info.rcMonitor.Top),
            new Rect(info.rcWork.Left, info.rcWork.Top,
                     info.rcWork.Right - info.rcWork.Left,
                     info.rcWork.Bottom - info.rcWork.Top),
            scala);
    }

    /// <summary>
    /// Idempotent: the class handler is registered at most once per process.
    /// </summary>
    public static void Attiva()
    {
        if (_inAscolto) return;
        _inAscolto = true;
        // handledEventsToo so the handler runs even when another handler already marked
        // SizeChanged as handled.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler(AllaPrimaMisura), handledEventsToo: true);
    }

    private static bool _inAscolto;

    private static void AllaPrimaMisura(object sender, SizeChangedEventArgs e)
    {
        if (sender is not Window w) return;
        // Centring is done once per window, on its first size change that has a pixel size.
        if ((bool)w.GetValue(CentrataProperty)) return;

        // Solo le finestre che chiedono di stare al centro del padrone.
        if (w.WindowStartupLocation != WindowStartupLocation.CenterOwner) return;

        // Senza handle non c'è misura in pixel: si aspetta la prossima.
        if (RettangoloPx(w).IsEmpty) return;

        // The flag is set before centring, so a failure or a resize caused by Colloca cannot
        // trigger another attempt.
        w.SetValue(CentrataProperty, true);
        try { CentraSulPadrone(w); } catch { /* la finestra la si apre comunque */ }
    }

    /// <summary>
    /// Centra la finestra sul <b>padrone</b> se è visibile, altrimenti sull'area di lavoro dello schermo dell'app.
    /// </summary>
    public static void CentraSulPadrone(Window w)
    {
        Window? padre = w.Owner;
        Schermo schermo;
        Rect accantoPx;

        // A hidden or minimised owner has no useful rectangle, so the app's work area is used
        // instead.
        if (padre is { IsVisible: true, WindowState: not WindowState.Minimized })
        {
            schermo = DellaFinestra(padre);
            // Massimizzata: si centra sull'area di lavoro del suo schermo.
            accantoPx = padre.WindowState == WindowState.Maximized
                ? schermo.LavoroPx
                : RettangoloPx(padre);
            // If the owner's pixel rectangle cannot be read, its screen's work area is used.
            if (accantoPx.IsEmpty) accantoPx = schermo.LavoroPx;
        }
        else
        {
            schermo = DellApp();
            accantoPx = schermo.LavoroPx;
        }

        var misuraPx = RettangoloPx(w);
        // Without a handle there is no pixel size to centre, so the window is left where it is.
        if (misuraPx.IsEmpty) return;

        // La misura della finestra riportata alla scala dello schermo d'arrivo.
        double scalaQui = 1;
        // The window's current pixels are at its present DPI. Dividing by that scale and
        // multiplying by the target screen's scale gives the size it will have there: 300 px at
        // 1.0 becomes 450 px on a 1.5 screen.
        try { scalaQui = VisualTreeHelper.GetDpi(w).DpiScaleX; } catch { }
        var misura = new System.Windows.Size(
            Math.Round(misuraPx.Width / scalaQui * schermo.Scala),
            Math.Round(misuraPx.Height / scalaQui * schermo.Scala));

        Colloca(w, CentratoSu(accantoPx, misura, schermo.LavoroPx), conMisura: false);
    }

    /// <summary>
    /// Field order and types must match the native MONITORINFO layout; cbSize must be set before
    /// the call.
    /// </summary>
    private struct INFO_MONITOR
    {
        public int cbSize;
        public RETTANGOLO rcMonitor;
        public RETTANGOLO rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// Right and Bottom are exclusive edges, so width is Right - Left.
    /// </summary>
    private struct RETTANGOLO
    {
        public int Left, Top, Right, Bottom;
    }

    private struct PUNTO
    {
        public int X, Y;
    }
}
