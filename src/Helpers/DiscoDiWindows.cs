using System;
using System.IO;

namespace BraleTra.Helpers;

/// <summary>
/// Il disco su cui sta Windows.
/// </summary>
public static class DiscoDiWindows
{
    /// <summary>La radice, per esempio «C:\».</summary>
    public static string Radice { get; } = Leggi();

    /// <summary>La lettera con i due punti, per esempio «C:».</summary>
    public static string Lettera => Radice.TrimEnd('\\', '/');

    private static string Leggi()
    {
        try
        {
            var r = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            if (!string.IsNullOrEmpty(r)) return r;
        }
        catch { }
        return @"C:\";
    }
}
