using System.IO;
using System.Text;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// I criteri del computer scritti con l'Editor Criteri di gruppo locali (il file Registry.pol):
/// un valore che sta lì, Windows lo rimette dopo poco anche se lo si toglie dal registro.
/// </summary>
public static class CriteriLocali
{
    /// <summary>Il file dei criteri del computer.</summary>
    internal static Func<string> File_ = () => Path.Combine(Environment.SystemDirectory, "GroupPolicy", "Machine", "Registry.pol");

    /// <summary>Chiave e nome di ogni valore nei criteri locali; vuoto se non ce ne sono, null se il file non si legge.</summary>
    public static List<(string Chiave, string Nome)>? DelComputer()
    {
        try
        {
            var f = File_();
            return File.Exists(f) ? Leggi(File.ReadAllBytes(f)) : new();
        }
        catch (Exception ex) { Log.Warn("criteri-locali", "non letti: " + ex.Message); return null; }
    }

    /// <summary>Se fra i criteri c'è il valore <paramref name="nome"/> della chiave <paramref name="chiave"/>.</summary>
    public static bool Contiene(IEnumerable<(string, string)>? criteri, string chiave, string nome)
        => criteri != null && criteri.Any(c => string.Equals(c.Item1, chiave, StringComparison.OrdinalIgnoreCase)
                                            && string.Equals(c.Item2, nome, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Il formato del file: "PReg", la versione, poi voci [chiave;nome;tipo;lunghezza;dato] con
    /// chiave e nome in UTF-16 terminati da zero, tipo e lunghezza in quattro byte.
    /// </summary>
    internal static List<(string Chiave, string Nome)> Leggi(byte[] b)
    {
        var voci = new List<(string, string)>();
        if (b.Length < 8 || Encoding.ASCII.GetString(b, 0, 4) != "PReg") return voci;
        int i = 8;
        while (i + 2 <= b.Length)
        {
            if (Carattere(b, i) != '[') { i += 2; continue; }
            i += 2;
            string chiave = Testo(b, ref i);
            if (!Salta(b, ref i, ';')) break;
            string nome = Testo(b, ref i);
            if (!Salta(b, ref i, ';')) break;
            i += 4;
            if (!Salta(b, ref i, ';') || i + 4 > b.Length) break;
            int lunghezza = BitConverter.ToInt32(b, i);
            i += 4;
            if (!Salta(b, ref i, ';') || lunghezza < 0) break;
            i += lunghezza;
            if (!Salta(b, ref i, ']')) break;
            voci.Add((chiave, nome));
        }
        return voci;
    }

    private static char Carattere(byte[] b, int i) => i + 1 < b.Length ? (char)(b[i] | (b[i + 1] << 8)) : '\0';

    private static string Testo(byte[] b, ref int i)
    {
        var s = new StringBuilder();
        while (i + 1 < b.Length && Carattere(b, i) != '\0') { s.Append(Carattere(b, i)); i += 2; }
        i += 2;
        return s.ToString();
    }

    private static bool Salta(byte[] b, ref int i, char atteso)
    {
        if (Carattere(b, i) != atteso) return false;
        i += 2;
        return true;
    }
}
