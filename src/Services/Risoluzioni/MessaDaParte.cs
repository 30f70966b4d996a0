using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Mettere da parte dei file in un'altra cartella, invece di cancellarli, e rimetterli al loro
/// posto: il modo in cui le cure delle cache si possono annullare.
/// </summary>
public static class MessaDaParte
{
    /// <summary>Quanto pesano i file e quanti sono; quelli che non si leggono non contano.</summary>
    public static (long Byte, int Numero) Misura(IEnumerable<string> file)
    {
        long byte_ = 0; int numero = 0;
        foreach (var f in file ?? Enumerable.Empty<string>())
        {
            try { byte_ += new FileInfo(f).Length; numero++; }
            catch { }
        }
        return (byte_, numero);
    }

    /// <summary>Sposta i file dalla cartella <paramref name="da"/> alla cartella <paramref name="a"/>, con lo stesso nome; quanti ne ha spostati.</summary>
    public static int Sposta(List<string> file, string da, string a)
    {
        int spostati = 0;
        Directory.CreateDirectory(a);
        foreach (var f in file ?? new List<string>())
        {
            try
            {
                // Solo i file della cartella di partenza: niente si sposta da altrove.
                if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(f))?.TrimEnd('\\', '/'), Path.GetFullPath(da).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) continue;
                File.Move(f, Path.Combine(a, Path.GetFileName(f)));
                spostati++;
            }
            catch (Exception ex) { Log.Warn("messa-da-parte", Path.GetFileName(f) + ": " + ex.Message); }
        }
        return spostati;
    }

    /// <summary>
    /// Rimette nella cartella <paramref name="a"/> i file messi da parte nella cartella
    /// <paramref name="da"/>, al posto di quelli che Windows ha rifatto nel frattempo; quanti.
    /// La cartella messa da parte, svuotata, si toglie.
    /// </summary>
    public static int Rimetti(string da, string a)
    {
        if (!Directory.Exists(da)) return 0;
        int rimessi = 0;
        Directory.CreateDirectory(a);
        foreach (var f in Directory.GetFiles(da))
        {
            try { File.Move(f, Path.Combine(a, Path.GetFileName(f)), true); rimessi++; }
            catch (Exception ex) { Log.Warn("messa-da-parte", Path.GetFileName(f) + ": " + ex.Message); }
        }
        try { if (Restano(da) == 0) Directory.Delete(da); } catch { }
        return rimessi;
    }

    /// <summary>Quanti file sono ancora nella cartella messa da parte; 0 se non c'è più.</summary>
    public static int Restano(string cartella)
    {
        try { return Directory.Exists(cartella) ? Directory.GetFiles(cartella).Length : 0; }
        catch { return -1; }
    }
}
