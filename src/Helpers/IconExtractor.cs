using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BraleTra.Helpers;

/// <summary>
/// L'icona di un programma dal suo eseguibile: dalla riga di comando con cui parte, o dalle voci
/// con cui Windows lo elenca fra i programmi installati. Le icone si tengono a memoria per percorso.
/// </summary>
public static class IconExtractor
{
    private static readonly ConcurrentDictionary<string, ImageSource?> Gia = new(StringComparer.OrdinalIgnoreCase);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int indice, nint[]? grandi, nint[]? piccole, uint quante);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icona);

    /// <summary>L'icona dell'eseguibile d'una riga di comando; null se non si trova.</summary>
    public static ImageSource? ForCommand(string? comando)
    {
        var exe = Eseguibile(comando);
        return exe.Length == 0 ? null : Gia.GetOrAdd(exe + ",0", _ => DaFile(exe, 0));
    }

    /// <summary>
    /// L'icona d'un programma installato: quella indicata dalla sua voce («file,indice»), poi
    /// quella del suo disinstallatore (se non è Windows Installer), poi il primo eseguibile della
    /// sua cartella.
    /// </summary>
    public static ImageSource? ForProgram(string? icona, string? disinstalla, string? cartella)
    {
        var (file, indice) = FileEIndice(icona);
        if (file.Length > 0 && File.Exists(file))
        {
            var trovata = Gia.GetOrAdd(file + "," + indice, _ => DaFile(file, indice));
            if (trovata != null) return trovata;
        }
        var exe = Eseguibile(disinstalla);
        if (exe.Length > 0 && !Path.GetFileName(exe).Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase))
        {
            var trovata = ForCommand(exe);
            if (trovata != null) return trovata;
        }
        try
        {
            if (!string.IsNullOrWhiteSpace(cartella) && Directory.Exists(cartella.Trim('"')))
            {
                var primo = Directory.EnumerateFiles(cartella.Trim('"'), "*.exe").FirstOrDefault();
                if (primo != null) return ForCommand(primo);
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// L'eseguibile d'una riga di comando: il primo pezzo fra virgolette, oppure il tratto più corto
    /// prima d'uno spazio che sia un file esistente; le variabili d'ambiente si espandono.
    /// </summary>
    internal static string Eseguibile(string? comando)
    {
        var c = Environment.ExpandEnvironmentVariables((comando ?? "").Trim());
        if (c.Length == 0) return "";
        if (c[0] == '"')
        {
            int fine = c.IndexOf('"', 1);
            var dentro = fine > 0 ? c[1..fine] : c[1..];
            return File.Exists(dentro) ? Path.GetFullPath(dentro) : "";
        }
        for (int i = c.IndexOf(' '); ; i = c.IndexOf(' ', i + 1))
        {
            var pezzo = i < 0 ? c : c[..i];
            if (File.Exists(pezzo)) return Path.GetFullPath(pezzo);
            if (!Path.HasExtension(pezzo) && File.Exists(pezzo + ".exe")) return Path.GetFullPath(pezzo + ".exe");
            if (i < 0) return "";
        }
    }

    /// <summary>«C:\x.exe,-101» → (C:\x.exe, -101); senza indice, 0.</summary>
    internal static (string File, int Indice) FileEIndice(string? voce)
    {
        var v = Environment.ExpandEnvironmentVariables((voce ?? "").Trim());
        int virgola = v.LastIndexOf(',');
        int indice = 0;
        if (virgola > 0 && int.TryParse(v[(virgola + 1)..].Trim(), out var n))
        {
            indice = n;
            v = v[..virgola];
        }
        return (v.Trim().Trim('"'), indice);
    }

    private static ImageSource? DaFile(string file, int indice)
    {
        var grandi = new nint[1];
        try
        {
            if (ExtractIconEx(file, indice, grandi, null, 1) == 0 || grandi[0] == 0) return null;
            var immagine = Imaging.CreateBitmapSourceFromHIcon(grandi[0], Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            immagine.Freeze();
            return immagine;
        }
        catch { return null; }
        finally { if (grandi[0] != 0) DestroyIcon(grandi[0]); }
    }
}
