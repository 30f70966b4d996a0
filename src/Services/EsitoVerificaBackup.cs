using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BraleTra.Services;

/// <summary>Il risultato di un ricontrollo a campione di una copia.</summary>
public sealed class EsitoVerificaBackup
{
    /// <summary>Se la destinazione si è potuta elencare. Falso, non vuol dire "tutto bene".</summary>
    public bool Letta;

    /// <summary>Quanti file sono stati ricontrollati.</summary>
    public int Controllati;

    /// <summary>Quanti di questi non sono nella copia, o non ci tornano.</summary>
    public int Diversi;

    /// <summary>Tra questi, quanti sono stati riletti per intero. Vale per quelli piccoli, finché c'è tempo.</summary>
    public int Riletti;

    /// <summary>Tra i riletti, quanti hanno il contenuto diverso dall'originale pur con la stessa dimensione: la copia si è rovinata.</summary>
    public int Rovinati;

    /// <summary>I nomi di al più tre file diversi, come esempio.</summary>
    public List<string> Esempi = new();

    /// <summary>Il resoconto come testo, per tenerlo da una corsa all'altra.</summary>
    public string Codifica()
    {
        // Only the marker is written when the destination wasn't listed, so the counts of an
        // unread check are never stored.
        if (!Letta) return "nonletta";
        string Coda = "|r" + Riletti.ToString(CultureInfo.InvariantCulture)
            + "|x" + Rovinati.ToString(CultureInfo.InvariantCulture);
        // Example: 200 checked, 12 read back, none damaged, encodes as "ok|200|r12|x0".
        if (Diversi == 0) return "ok|" + Controllati.ToString(CultureInfo.InvariantCulture) + Coda;
        // Example names are joined with '/', so any '/' or '|' inside them becomes '_' to keep the
        // fields and the list separable.
        return "warn|" + Diversi.ToString(CultureInfo.InvariantCulture)
            + "|" + Controllati.ToString(CultureInfo.InvariantCulture)
            + "|" + string.Join("/", Esempi.Select(x => x.Replace("/", "_").Replace("|", "_")))
            + Coda;
    }

    /// <summary>
    /// Tail fields are recognised by their leading letter, not their position, so text without them
    /// still decodes with zero read back and zero damaged.
    /// </summary>
    private static void LeggiCoda(EsitoVerificaBackup e, string[] p)
    {
        foreach (var t in p)
        {
            if (t.Length > 1 && t[0] == 'r' && int.TryParse(t.Substring(1),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out int r)) e.Riletti = r;
            if (t.Length > 1 && t[0] == 'x' && int.TryParse(t.Substring(1),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)) e.Rovinati = x;
        }
    }

    /// <summary>L'inverso di <see cref="Codifica"/>. Null se non si capisce.</summary>
    public static EsitoVerificaBackup? Decodifica(string? testo)
    {
        var p = (testo ?? "").Split('|');
        // Splitting always gives at least one element, so this rejects null, empty text and text
        // that starts with a separator.
        if (p.Length == 0 || p[0].Length == 0) return null;
        if (p[0] == "nonletta") return new EsitoVerificaBackup { Letta = false };
        if (p[0] == "ok" && p.Length >= 2 && int.TryParse(p[1], NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int c))
        {
            var e0 = new EsitoVerificaBackup { Letta = true, Controllati = c };
            LeggiCoda(e0, p.Skip(2).ToArray());
            return e0;
        }
        // With "warn", the fourth field holds the examples and may be empty; the tail starts after
        // it.
        if (p[0] == "warn" && p.Length >= 3
            && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int q)
            && int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int c2))
        {
            var e = new EsitoVerificaBackup { Letta = true, Diversi = q, Controllati = c2 };
            // Empty entries are dropped, so an empty examples field gives an empty list rather
            // than one blank name.
            e.Esempi = p.Length >= 4 ? p[3].Split('/', System.StringSplitOptions.RemoveEmptyEntries).ToList()
                : new List<string>();
            LeggiCoda(e, p.Skip(4).ToArray());
            return e;
        }
        return null;
    }
}
