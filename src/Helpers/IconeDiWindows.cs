using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BraleTra.Helpers;

/// <summary>
/// Le icone che Esplora file mostra per cartelle, dischi e tipi di file. Quella «del tipo» si ha
/// subito, senza toccare il disco; quella vera (la cartella con la sua icona, il disco col suo
/// simbolo) si legge su un filo a parte e si tiene a memoria.
/// </summary>
public static class IconeDiWindows
{
    private const uint ConIcona = 0x100, Piccola = 0x1, DaiAttributi = 0x10;
    private const uint AttributoCartella = 0x10, AttributoFile = 0x80;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct InfoFile
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfo(string percorso, uint attributi, ref InfoFile info, uint dimensione, uint flag);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icona);

    private static readonly ConcurrentDictionary<string, ImageSource?> DelleCose = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, ImageSource?> Vere = new(StringComparer.OrdinalIgnoreCase);
    private static readonly System.Collections.Concurrent.BlockingCollection<(string, Action<ImageSource?>)> Coda = new();
    private static int _filoPartito;

    /// <summary>Se il percorso è un disco intero: «C:» o «C:\».</summary>
    public static bool EUnDisco(string percorso)
    {
        var p = (percorso ?? "").TrimEnd('\\', '/');
        return p.Length == 2 && char.IsAsciiLetter(p[0]) && p[1] == ':';
    }

    /// <summary>L'icona del tipo: di cartella, o del file con quell'estensione.</summary>
    public static ImageSource? DelTipo(string percorso, bool cartella)
    {
        string chiave = cartella ? "<cartella>" : Path.GetExtension(percorso ?? "").ToLowerInvariant();
        return DelleCose.GetOrAdd(chiave, _ =>
            Leggi(cartella ? "cartella" : "file" + chiave, cartella ? AttributoCartella : AttributoFile, DaiAttributi));
    }

    /// <summary>L'icona vera, se è già stata letta; null altrimenti.</summary>
    public static ImageSource? VeraSeCe(string percorso) =>
        Vere.TryGetValue(Chiave(percorso), out var icona) ? icona : null;

    /// <summary>Legge l'icona vera su un filo a parte e la dà a <paramref name="quandoCe"/> (da quel filo).</summary>
    public static void Vera(string percorso, Action<ImageSource?> quandoCe)
    {
        if (Vere.TryGetValue(Chiave(percorso), out var gia)) { quandoCe?.Invoke(gia); return; }
        if (Interlocked.Exchange(ref _filoPartito, 1) == 0)
        {
            // One STA thread for all reads: the shell wants COM, and a list of rows must not start
            // one thread each.
            var filo = new Thread(() =>
            {
                foreach (var (p, fatto) in Coda.GetConsumingEnumerable())
                {
                    var icona = Vere.GetOrAdd(Chiave(p), _ => Leggi(Chiave(p), 0, 0));
                    try { fatto?.Invoke(icona); } catch { }
                }
            }) { IsBackground = true, Name = "icone-di-windows" };
            filo.SetApartmentState(ApartmentState.STA);
            filo.Start();
        }
        Coda.Add((percorso, quandoCe));
    }

    /// <summary>Un disco si chiede con la barra in fondo, come lo chiede Esplora file.</summary>
    private static string Chiave(string percorso)
    {
        var p = percorso ?? "";
        return EUnDisco(p) ? p.TrimEnd('\\', '/') + "\\" : p;
    }

    private static ImageSource? Leggi(string percorso, uint attributi, uint flag)
    {
        var info = new InfoFile();
        try
        {
            SHGetFileInfo(percorso, attributi, ref info, (uint)Marshal.SizeOf<InfoFile>(), ConIcona | Piccola | flag);
            if (info.hIcon == 0) return null;
            var immagine = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            immagine.Freeze();
            return immagine;
        }
        catch { return null; }
        finally { if (info.hIcon != 0) DestroyIcon(info.hIcon); }
    }
}
