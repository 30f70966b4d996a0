using System;
using System.Text.RegularExpressions;

namespace BraleTra.Helpers;

/// <summary>
/// Articoli davanti a date e numeri scritti come si leggono in italiano:
/// "l'8 giugno 2026", "dell'11/12/2026", "gli 8", "degli 11".
/// </summary>
public static class TestoItaliano
{
    // i/dei/ai/dai/nei/sui, con o senza maiuscola, subito seguiti da una cifra.
    private static readonly Regex ArticoloENumero = new(
        @"\b(?<art>i|I|dei|Dei|ai|Ai|dai|Dai|nei|Nei|sui|Sui) (?<num>\d[\d.]*)",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    /// <summary>"il" davanti alla data: "l'" quando il giorno è 8 o 11.</summary>
    internal static string Il(string data) => ConArticolo("il", data);

    internal static string Dal(string data) => ConArticolo("dal", data);

    internal static string Al(string data) => ConArticolo("al", data);

    internal static string Del(string data) => ConArticolo("del", data);

    /// <summary>
    /// Unisce articolo e data. Se la data comincia con 8 o 11 l'articolo si
    /// elide ("all'8", "dell'11"); altrimenti resta separato da uno spazio.
    /// </summary>
    public static string ConArticolo(string articolo, string data)
    {
        // A missing article gives back the date alone; a null date becomes an empty string, never
        // null.
        if (string.IsNullOrEmpty(articolo)) return data ?? "";
        if (string.IsNullOrEmpty(data)) return articolo;
        // Elision depends only on the leading day digits, for example "8 giugno" or "08/06".
        if (!VuoleApostrofo(data)) return articolo + " " + data;

        // Gli articoli senza forma elisa restano come sono.
        string elisione = Elisione(articolo.ToLowerInvariant());
        // Articles outside the table, such as "lo", stay separate even before 8 or 11.
        if (elisione == null) return articolo + " " + data;

        // La maiuscola dell'articolo passa alla forma elisa.
        if (char.IsUpper(articolo[0])) elisione = char.ToUpperInvariant(elisione[0]) + elisione.Substring(1);
        // No space after the apostrophe: "del" + "11/12" gives "dell'11/12".
        return elisione + data;
    }

    private static string? Elisione(string articolo) => articolo switch
    {
        "il"  => "l'",
        "dal" => "dall'",
        "al"  => "all'",
        "del" => "dell'",
        "nel" => "nell'",
        "sul" => "sull'",
        _ => null,
    };

    /// <summary>
    /// Davanti ai numeri che si leggono con una vocale, gli articoli plurali
    /// "i", "dei", "ai", "dai", "nei", "sui" diventano "gli", "degli", "agli",
    /// "dagli", "negli", "sugli".
    /// </summary>
    internal static string ArticoliDavantiAiNumeri(string testo)
        => ArticoliDavantiAiNumeri(testo, ArticoloENumero);

    internal static string ArticoliDavantiAiNumeri(string testo, Regex regola)
    {
        // Senza uno spazio non c'è un articolo seguito da un numero.
        if (string.IsNullOrEmpty(testo) || testo.IndexOf(' ') < 0) return testo ?? "";
        // Il timeout sta per il testo che prende il volo.
        try
        {
            return regola.Replace(testo, m =>
            {
                if (!SiLeggeConVocale(m.Groups["num"].Value)) return m.Value;
                string art = m.Groups["art"].Value;
                // "i" becomes "gli"; the longer forms drop the final "i" and add "gli": "dei" →
                // "de" + "gli" = "degli".
                string gli = art.Length == 1
                    ? "gli"
                    : art.Substring(0, art.Length - 1).ToLowerInvariant() + "gli";
                // Keeps the capital letter: "Ai 80" becomes "Agli 80".
                if (char.IsUpper(art[0])) gli = char.ToUpperInvariant(gli[0]) + gli.Substring(1);
                return gli + " " + m.Groups["num"].Value;
            });
        }
        catch (RegexMatchTimeoutException) { return testo; }
    }

    /// <summary>
    /// Se il numero si legge cominciando con una vocale: otto e i suoi
    /// derivati, undici, undicimila, undici milioni. I punti delle migliaia
    /// si tolgono, dopo un punto decimale conta solo la parte intera.
    /// </summary>
    private static bool SiLeggeConVocale(string cifre)
    {
        // Only a well-formed thousands group such as "11.000" is read as one integer (11000);
        // otherwise "8.5" keeps only "8".
        string intero = System.Text.RegularExpressions.Regex.IsMatch(cifre, @"^\d{1,3}(?:\.\d{3})+$",
                            RegexOptions.None, TimeSpan.FromSeconds(1))
            ? cifre.Replace(".", "")
            : cifre.Split('.')[0];
        // A leading zero, as in "08", is never counted as vowel-initial here.
        if (intero.Length == 0 || intero[0] == '0') return false;
        if (intero[0] == '8') return true;                       // otto, ottanta, ottocento…
        // 2, 5, 8… digits read as "undici", "undicimila", "undici milioni"; "110" (3 digits) reads
        // "centodieci".
        return intero.StartsWith("11", StringComparison.Ordinal) // undici…
            && intero.Length % 3 == 2;                           // …non cento e undici
    }

    // Le cifre in testa alla data sono il giorno: "08" vale come "8".
    // Vuole l'apostrofo solo il giorno 8 o 11.
    private static bool VuoleApostrofo(string data)
    {
        int i = 0;
        while (i < data.Length && char.IsDigit(data[i])) i++;
        if (i == 0) return false;
        // Parsing can fail on a very long run of digits that overflows int; that counts as no
        // apostrophe.
        if (!int.TryParse(data.AsSpan(0, i), out int giorno)) return false;
        return giorno == 8 || giorno == 11;
    }
}
