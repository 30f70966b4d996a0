using System.Text.RegularExpressions;

namespace BraleTra.Helpers;

/// <summary>
/// Un percorso in fondo al testo di un titolo si accorcia al solo nome, fra virgolette:
/// prima quello che si sta facendo, poi l'oggetto. Il percorso intero resta a parte.
/// </summary>
public static class PercorsoNelTitolo
{
    /// <summary>
    /// Il percorso in coda al testo, se c'è: il testo con il solo nome al suo posto, e il
    /// percorso intero.
    /// </summary>
    public static (string Testo, string Percorso) Separa(string testo)
    {
        // Null comes back as an empty string, so callers always get a non-null text.
        if (string.IsNullOrWhiteSpace(testo)) return (testo ?? "", "");

        var m = InFondo.Match(testo.TrimEnd());
        if (!m.Success) return (testo, "");

        // Il nodo dell'albero è elencato con «\» in coda, come una cartella.
        var percorso = m.Groups[1].Value.TrimEnd('\\', ' ');
        var barra = percorso.LastIndexOf('\\');
        var nome = barra >= 0 ? percorso[(barra + 1)..] : percorso;
        // A bare root such as "C:" or a path with no backslash is left unchanged.
        if (nome.Length == 0 || nome.Length == percorso.Length) return (testo, "");

        var prima = testo[..m.Index].TrimEnd();
        // "Delete C:\Temp\log.txt" gives "Delete “log.txt”" and the full path.
        return ((prima.Length > 0 ? prima + " " : "") + "“" + nome + "”", percorso);
    }

    // Non dentro una parola o un percorso già cominciato.
    private static readonly Regex InFondo = new(
        @"(?<![\w\\])((?:[A-Za-z]:\\|\\\\|HK(?:LM|CU|CR|U|EY_[A-Z_]+)\\)[^\r\n""<>|*?]*)$",
        RegexOptions.CultureInvariant);
}
