using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace BraleTra.Helpers;

/// <summary>
/// Dove sta l'eseguibile: il percorso con cui il processo è stato aperto e quello
/// reale, risolto dal sistema a partire dal file aperto.
/// </summary>
public static class EseguibileCorrente
{
    #region Il nucleo

    private const uint OpenExisting = 3;
    /// <summary>
    /// Sharing read, write and delete, so opening never conflicts with other handles on the running
    /// executable.
    /// </summary>
    private const uint ShareAll = 0x7;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(
        string name, uint access, uint share,
        nint sec, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(
        SafeFileHandle h, StringBuilder path, uint len, uint flags);

    /// <summary>
    /// Il percorso dell'eseguibile così come lo vede il processo.
    /// </summary>
    public static string Aperto
    {
        get
        {
            try
            {
                // MainModule can throw, for example when access is denied, so the catch falls back
                // to Environment.ProcessPath; the result is empty if neither is known.
                return Process.GetCurrentProcess().MainModule?.FileName
                    ?? Environment.ProcessPath ?? "";
            }
            catch
            {
                return Environment.ProcessPath ?? "";
            }
        }
    }
    #endregion

    /// <summary>
    /// Il percorso reale dell'eseguibile, risolto una volta sola.
    /// </summary>
    public static string Reale => _reale.Value;

    // Il percorso finale del file, chiesto al sistema attraverso un handle aperto;
    // se qualcosa non riesce resta quello ricevuto.
    internal static string Risolvi(string percorso)
    {
        // Null or empty yields an empty string.
        if (string.IsNullOrEmpty(percorso)) return "";
        try
        {
            using SafeFileHandle h = CreateFile(percorso, /*FILE_READ_ATTRIBUTES*/ 0x80, ShareAll,
                nint.Zero, OpenExisting, /*NORMAL*/ 0, nint.Zero);
            if (h.IsInvalid) return percorso;
            var sb = new StringBuilder(1024);
            // 0x80 is read-attributes only, enough to query the final path. The flags value 0 asks
            // for the normalized path with its drive letter.
            uint n = GetFinalPathNameByHandle(h, sb, (uint)sb.Capacity, 0);
            // 0 means failure; a value at or above the capacity is the size the buffer needs, so
            // the result is cut short and the input is kept.
            if (n == 0 || n >= (uint)sb.Capacity) return percorso;
            // windows antepone \\?\
            string s = sb.ToString();
            // \\?\UNC\server\share becomes \\server\share; dropping only \\?\ here would leave
            // "UNC\..." behind.
            if (s.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)) return @"\\" + s.Substring(8);
            if (s.StartsWith(@"\\?\", StringComparison.Ordinal)) return s.Substring(4);
            return s;
        }
        catch { return percorso; }
    }

    /// <summary>
    /// Resolved once, on first use, so the cost of opening a handle is paid only once.
    /// </summary>
    private static readonly Lazy<string> _reale = new(() => Risolvi(Aperto));
}
