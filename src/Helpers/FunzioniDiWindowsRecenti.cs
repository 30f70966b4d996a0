using System;
using System.Runtime.InteropServices;

namespace BraleTra.Helpers;

/// <summary>
/// Funzioni di Windows che le versioni vecchie non hanno: si cercano al momento, e dove mancano
/// la risposta è «non si sa».
/// </summary>
public static class FunzioniDiWindowsRecenti
{
    private delegate int GetDpiForMonitorFn(nint monitor, int tipo, out uint dpiX, out uint dpiY);
    private delegate bool IsProcessCriticalFn(nint processo, out bool critico);

    private static readonly GetDpiForMonitorFn? DpiDelMonitor = Cerca<GetDpiForMonitorFn>("shcore.dll", "GetDpiForMonitor");
    private static readonly IsProcessCriticalFn? ProcessoECritico = Cerca<IsProcessCriticalFn>("kernel32.dll", "IsProcessCritical");

    /// <summary>La scala del monitor (1 = 96 DPI), o null se Windows non la sa dire.</summary>
    public static double? ScalaDelMonitor(nint monitor)
    {
        if (DpiDelMonitor == null || monitor == 0) return null;
        try
        {
            // 0 = MDT_EFFECTIVE_DPI.
            return DpiDelMonitor(monitor, 0, out var x, out _) == 0 && x > 0 ? x / 96.0 : null;
        }
        catch { return null; }
    }

    /// <summary>Se il processo è segnato come critico (chiuderlo ferma Windows). Senza risposta conta come critico.</summary>
    public static bool ProcessoCritico(nint processo)
    {
        if (ProcessoECritico == null) return false;
        try { return !ProcessoECritico(processo, out var critico) || critico; }
        catch { return true; }
    }

    private static T? Cerca<T>(string libreria, string funzione) where T : Delegate
    {
        try
        {
            if (NativeLibrary.TryLoad(libreria, out var h) && NativeLibrary.TryGetExport(h, funzione, out var f))
                return Marshal.GetDelegateForFunctionPointer<T>(f);
        }
        catch { }
        return null;
    }
}
