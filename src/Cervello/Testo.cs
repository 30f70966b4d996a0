namespace BraleTra.Cervello;

/// <summary>
/// Normalizzazione del testo dell'utente. Prima di confrontarlo con le frasi
/// conosciute viene <b>pulito</b>, perché le persone scrivono come capita:
/// omettono gli accenti, usano abbreviazioni e fanno errori di battitura.
///
/// <para>Tutto è <b>deliberatamente conservativo</b>. Una lettera ripetuta tre
/// o più volte di seguito («raalllllmente») si riduce a una sola. Le lettere
/// doppie, invece, restano intatte, perché spesso appartengono a parole vere.
/// Le abbreviazioni note si correggono solo quando coincidono esattamente con
/// la parola scritta.</para>
/// </summary>
public static class Testo
{
    /// <summary>
    /// Abbreviazioni ed errori di battitura frequenti, con la parola estesa
    /// che li sostituisce. Si applicano solo a parole intere.
    /// </summary>
    private static readonly Dictionary<string, string> Scorciatoie =
        new(StringComparer.Ordinal)
        {
            ["nn"] = "non",
            ["compiuter"] = "computer",
            ["conputer"] = "computer",
            ["computr"] = "computer",
            ["compiter"] = "computer",
            ["xke"] = "perche",
            ["xche"] = "perche",
            ["perke"] = "perche",
            ["xk"] = "perche",
            ["x"] = "per",
            ["ke"] = "che",
            ["kome"] = "come",
            ["cmq"] = "comunque",
            ["qnd"] = "quando",
            ["qndo"] = "quando",
            ["qlc"] = "qualcosa",
            ["qlcs"] = "qualcosa",
            ["qst"] = "questo",
            ["tt"] = "tutto",
            ["tvb"] = "grazie",
            ["grz"] = "grazie",
            ["pls"] = "per favore",
            ["plz"] = "per favore",
            ["sn"] = "sono",
            ["cel"] = "ce l",
            ["dv"] = "dove",
            ["vlt"] = "volte",
            ["prg"] = "programma",
            ["pc"] = "pc",
        };

    private static readonly (string Da, string A)[] Attaccate =
    {
        ("wi fi", "wifi"),
        ("web cam", "webcam"),
        ("blue tooth", "bluetooth"),
        ("anti virus", "antivirus"),
        ("fire wall", "firewall"),
    };

    /// <summary>
    /// Le espressioni che indicano il tempo trascorso dall'acquisto
    /// («da quando l ho comprato», «da quando l ho preso»…) si riducono
    /// tutte a «da sempre», così non servono varianti per ciascuna.
    /// </summary>
    private static readonly string[] TempiDellAcquisto =
    {
        "da quando l ho comprato",
        "da quando lo ho comprato",
        "da quando l ho preso",
        "da quando l ho acquistato",
        "da quando l ho comperato",
        "da quando ce l ho",
        "da quando l abbiamo comprato",
        "da quando l abbiamo preso",
    };

    /// <summary>
    /// Normalizza il testo per il confronto. <b>Mai lancia eccezioni.</b>
    /// </summary>
    public static string Normalizza(string testo)
    {
        if (string.IsNullOrWhiteSpace(testo))
        {
            return "";
        }

        // --- maiuscole, accenti e punteggiatura, via tutto ---

        // Le lettere accentate diventano quelle semplici («papà» → «papa»),
        // e ogni sequenza di caratteri non alfanumerici diventa un solo spazio.
        var pulito = new System.Text.StringBuilder(testo.Length);
        // Lowercasing comes first because SenzaAccento only maps lowercase accented letters.
        string minuscolo = testo.ToLowerInvariant();
        for (int i = 0; i < minuscolo.Length; i++)
        {
            char c = minuscolo[i];
            if (char.IsLetterOrDigit(c))
                pulito.Append(SenzaAccento(c));
            else if (pulito.Length > 0 && pulito[^1] != ' ')
                pulito.Append(' ');
        }
        // Trim drops the single trailing space a final punctuation mark can leave; text made only
        // of symbols ends up empty here.
        string testoPulito = pulito.ToString().Trim();
        if (testoPulito.Length == 0)
            return "";

        var parole = testoPulito.Split(' ');
        var ricostruito = new System.Text.StringBuilder(testoPulito.Length);
        foreach (string p in parole)
        {
            if (p.Length == 0) continue;
            string nuova = Sgonfia(p);
            // Shorthand is looked up after Sgonfia, so «nnnn» shrinks to «n» and is no longer
            // expanded, while «nn» stays two letters and becomes «non». An expansion may hold a
            // space («per favore», «ce l»), so the result can have more words than the input.
            if (Scorciatoie.TryGetValue(nuova, out var estesa)) nuova = estesa;
            if (ricostruito.Length > 0) ricostruito.Append(' ');
            ricostruito.Append(nuova);
        }

        // Order matters: split words are joined after shorthand expansion, and the since-purchase
        // phrases are folded last, so «cel» has already become «ce l» and «da quando cel ho»
        // matches «da quando ce l ho».
        return SenzaIlTempoDellAcquisto(ParoleAttaccate(ricostruito.ToString()));
    }

    /// <summary>
    /// «web cam», «blue tooth» e simili, scritte staccate, diventano una
    /// parola sola.
    /// </summary>
    private static string ParoleAttaccate(string normalizzato)
    {
        // Padding with spaces lets the search match whole words only, including at the start and
        // end, so «wi fi» does not match inside a longer word.
        string avvolto = " " + normalizzato + " ";
        foreach (var (da, a) in Attaccate)
            if (avvolto.Contains(" " + da + " "))
                avvolto = avvolto.Replace(" " + da + " ", " " + a + " ");
        return avvolto.Trim();
    }

    /// <summary>
    /// Sostituisce ogni espressione di <see cref="TempiDellAcquisto"/> con
    /// «da sempre».
    /// </summary>
    private static string SenzaIlTempoDellAcquisto(string normalizzato)
    {
        // Matching is plain substring search with no word boundaries, and phrases are replaced in
        // array order; the input has already been reduced to single spaces between lowercase
        // words, so the phrases must be written the same way.
        foreach (var tempo in TempiDellAcquisto)
            if (normalizzato.Contains(tempo))
                normalizzato = normalizzato.Replace(tempo, "da sempre");
        return normalizzato;
    }

    /// <summary>Le parole del testo già normalizzato, nell'ordine in cui compaiono.</summary>
    public static string[] Parole(string testoNormalizzato)
    {
        // For empty input this returns an empty array, never null.
        if (string.IsNullOrWhiteSpace(testoNormalizzato)) return new string[0];
        return testoNormalizzato.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Riduce a una sola ogni lettera ripetuta <b>almeno tre volte</b> di
    /// seguito. Le lettere singole e doppie restano come sono.
    /// </summary>
    public static string Sgonfia(string parola)
    {
        // Words shorter than three letters cannot hold a run of three, so they are returned
        // unchanged; null gives an empty string.
        if (string.IsNullOrEmpty(parola) || parola.Length < 3) return parola ?? "";
        var sb = new System.Text.StringBuilder(parola.Length);
        int i = 0;
        while (i < parola.Length)
        {
            char c = parola[i];
            int fine = i + 1;
            while (fine < parola.Length && parola[fine] == c) fine++;
            // A run of three or more keeps one letter: «ciaaaao» becomes «ciao», while «ciaao»
            // stays as it is.
            sb.Append(c, fine - i >= 3 ? 1 : fine - i);
            i = fine;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Indica se il testo originale, prima della normalizzazione, contiene
    /// un punto interrogativo.
    /// </summary>
    public static bool HaPuntoInterrogativo(string testoGrezzo) =>
        !string.IsNullOrEmpty(testoGrezzo) && testoGrezzo.Contains('?');

    internal static char SenzaAccento(char c) => c switch
    {
        'à' or 'á' or 'â' or 'ä' or 'å' => 'a',
        'è' or 'é' or 'ê' or 'ë' => 'e',
        'ì' or 'í' or 'î' or 'ï' => 'i',
        'ò' or 'ó' or 'ô' or 'ö' => 'o',
        'ù' or 'ú' or 'û' or 'ü' => 'u',
        'ç' => 'c',
        'ñ' => 'n',
        _ => c,
    };
}
