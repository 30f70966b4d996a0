using System.Text.RegularExpressions;

namespace BraleTra.Cervello;

/// <summary>
/// Non ripetersi al giro successivo.
///
/// Un fatto si aggiunge a quello che c'è già soltanto se racconta qualcosa di nuovo: un fatto con gli stessi numeri del testo,
/// o con le stesse parole lunghe, non aggiunge nulla e non si mostra.
/// </summary>
public static class NienteDueVolte
{
    // Il numero vero, quello con le cifre (24, 16,7, 2.4).
    static readonly Regex Numeri = new(@"\d+(?:[.,]\d+)?", RegexOptions.Compiled);

    /// <summary>
    /// Il fatto da scrivere a fianco di <paramref name="testo"/>, oppure vuoto se il testo lo dice già o se non c'è un fatto.
    /// </summary>
    public static string FattoDaMostrare(string testo, string fatto)
    {
        // An empty or blank fact is never shown; a blank text cannot already say anything, so the
        // fact passes as it is.
        if (string.IsNullOrWhiteSpace(fatto)) return "";
        if (string.IsNullOrWhiteSpace(testo)) return fatto;

        var numeriDelFatto = Numeri.Matches(fatto);

        // Senza cifre nel fatto, la ripetizione è testuale.
        if (numeriDelFatto.Count == 0)
        {
            if (Contiene(testo, fatto)) return "";
            return fatto;
        }

        // Numbers are compared as the exact digit strings, so "16,7" and "16.7" count as different
        // numbers and "24" does not match "240".
        var numeriDelTesto = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match m in Numeri.Matches(testo)) numeriDelTesto.Add(m.Value);

        // Un testo senza numeri e un fatto che parte da zero: non c'è niente da aggiungere.
        if (numeriDelTesto.Count == 0 && fatto.TrimStart().StartsWith("0 ", StringComparison.Ordinal)) return "";

        // Un numero comune a entrambi: il fatto è già detto.
        foreach (Match m in numeriDelFatto)
        {
            // One shared number is enough to drop the whole fact, even if its other numbers are
            // new.
            if (numeriDelTesto.Contains(m.Value))
            {
                return "";
            }
        }

        // The fact has digits, but none of them appear in the text, so it is dropped only if its
        // long words are all already in the text.
        if (!DiceLeStesseParole(testo, fatto)) return fatto;
        return "";
    }

    // Le parole del fatto con almeno sei lettere: se sono almeno tre e tutte iniziano uguale nel testo, il fatto è già detto.
    static bool DiceLeStesseParole(string testo, string fatto)
    {
        // Both sides go through the same Testo.Normalizza, so the comparison does not depend on
        // how the text was originally written.
        var testoNorm = Testo.Normalizza(testo);

        var significative = new List<string>();
        foreach (var parola in Testo.Normalizza(fatto).Split(' '))
        {
            if (parola.Length >= 6) significative.Add(parola);
        }

        // With fewer than three long words the match would be too weak, so the fact is kept.
        if (significative.Count < 3) return false;

        foreach (var parola in significative)
        {
            // Only the first six characters are compared, so "controllo" and "controllare" count
            // as the same word.
            if (!testoNorm.Contains(parola[..6], StringComparison.Ordinal)) return false;
        }

        return true;
    }

    /// <summary>
    /// I punti di una <i>spiegazione</i> che non sono già stati detti sopra.
    /// </summary>
    public static List<string> PuntiNuovi(List<string> punti, string giaDetto)
    {
        var nuovi = new List<string>();
        if (punti == null) return nuovi;
        // With nothing said yet every point is new, blank ones included; the loop below skips
        // blank points.
        if (string.IsNullOrWhiteSpace(giaDetto)) { nuovi.AddRange(punti); return nuovi; }

        foreach (var p in punti)
        {
            if (string.IsNullOrWhiteSpace(p)) continue;
            if (GiaDettoSopra(p, giaDetto)) continue;
            nuovi.Add(p);
        }

        return nuovi;
    }

    static bool GiaDettoSopra(string punto, string giaDetto)
    {
        // Il punto per intero, se era già stato scritto.
        if (Contiene(giaDetto, punto)) return true;

        var due = punto.IndexOf(':');
        // The index is the length of the part before the colon, so the prefix is compared only
        // when it has at least 12 characters; a shorter label like "Disco:" would match almost
        // anything.
        if (due < 12) return false; // niente pezzo prima dei due punti abbastanza lungo da confrontare

        return Contiene(giaDetto, punto.Substring(0, due));
    }

    // La ricerca resta letterale, dopo Testo.Normalizza.
    static bool Contiene(string dove, string cosa)
    {
        var d = Testo.Normalizza(dove ?? "");
        var c = Testo.Normalizza(cosa ?? "");
        // An empty search is treated as already said, so a fact that normalizes to nothing is
        // never shown.
        if (c.Length == 0) return true;
        return d.Contains(c, StringComparison.Ordinal);
    }
}
