using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace BraleTra.Helpers;

/// <summary>
/// Copre una finestra con il cloaking di DWM, così che non si veda mentre torna, e la
/// scopre dopo.
/// </summary>
public static class FinestraCoperta
{
    private const int DWMWA_CLOAK = 13;

    /// <summary>
    /// Dopo questo tempo la finestra coperta si scopre comunque.
    /// </summary>
    public static readonly TimeSpan AttesaMassima = TimeSpan.FromSeconds(12);

    private static nint _coperta;
    private static Timer? _rete;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attributo,
        ref int valore, int dimensione);

    public static bool CeUnaFinestraCoperta => _coperta != 0;

    /// <summary>False se la finestra non si è potuta coprire.</summary>
    public static bool Copri(nint hwnd)
    {
        if (hwnd == 0) return false;
        try
        {
            var si = 1;
            // A non-zero HRESULT means the window is not cloaked, so nothing is recorded.
            if (DwmSetWindowAttribute(hwnd, DWMWA_CLOAK, ref si, sizeof(int)) != 0) return false;
        }
        catch { return false; }

        var precedente = Interlocked.Exchange(ref _coperta, hwnd);
        if (precedente != 0 && precedente != hwnd)
        {
            try
            {
                var no = 0;
                DwmSetWindowAttribute(precedente, DWMWA_CLOAK, ref no, sizeof(int));
            }
            catch { }
        }
        // Uncloaks automatically after AttesaMassima in case no one calls Scopri; this timer
        // replaces any earlier one without disposing it.
        try { _rete = new Timer(_ => Scopri(), null, AttesaMassima, Timeout.InfiniteTimeSpan); }
        catch { }
        return true;
    }

    /// <summary>Si può chiamare più volte e anche quando nessuna finestra è coperta.</summary>
    public static void Scopri()
    {
        // The exchange makes sure only one caller uncloaks, so the timer and a direct call can
        // both run safely.
        var h = Interlocked.Exchange(ref _coperta, nint.Zero);
        try { _rete?.Dispose(); } catch { }
        _rete = null;
        if (h == 0) return;
        try
        {
            var no = 0;
            DwmSetWindowAttribute(h, DWMWA_CLOAK, ref no, sizeof(int));
        }
        catch { }
    }
}
