using System.Collections.Generic;
using System.Linq;

namespace BraleTra.Helpers;

/// <summary>
/// Le frasi di un elenco si uniscono in quell'ordine su una sola riga, separate da
/// "; ": ogni frase perde i punti e i punti e virgola finali, i puntini di
/// sospensione restano e le frasi vuote si saltano.
/// </summary>
public static class ElencoDiFrasi
{
    /// <summary>Senza pezzi la stringa è vuota, non nulla.</summary>
    public static string Unisci(IEnumerable<string> pezzi) =>
        pezzi is null ? ""
        : string.Join("; ", pezzi.Select(Pulisci).Where(p => p.Length > 0));

    static string Pulisci(string pezzo)
    {
        // A null piece counts as empty and is skipped by the caller's filter.
        string p = (pezzo ?? "").Trim();
        // Una frase che finisce coi puntini di sospensione resta com'è.
        if (p.EndsWith("..." ) || p.EndsWith("…"))
            return p;
        // Più di un punto in fila si toglie tutto.
        while (p.EndsWith(".") || p.EndsWith(";")) p = p[..^1].TrimEnd();
        return p;
    }
}
