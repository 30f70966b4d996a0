using System;

namespace BraleTra.Cervello;

/// <summary>
/// Quello che BraleTra sa di un errore preciso: da quali sorgenti e con
/// quali codici arriva, cosa significa e cosa fare.
/// </summary>
public sealed class VoceErrore
{
    public string Chiave = "";
    public string[] Sorgenti = new string[0];
    public int[] Codici = new int[0];
    public string Titolo = "";
    public string Significato = "";
    public string Perche = "";
    public string CosaFare = "";
    public string Risoluzione = "";
    /// <summary>
    /// The default severity also applies when null is passed to the constructor.
    /// </summary>
    public string Gravita = "daguardare";

    /// <summary>
    /// Quante volte questo errore è stato risolto. Mai meno di 1.
    /// </summary>
    public int RisoluzioneDaVolte = 1;

    public VoceErrore(string chiave, string[] sorgenti, int[] codici, string titolo, string significato,
        string perche, string gravita, string cosaFare, string risoluzione = "", int risoluzioneDaVolte = 1)
    {
        Chiave = chiave;
        // Null arrays become empty: no sources means Copre is always false, no codes means every
        // code of the source is covered.
        Sorgenti = sorgenti ?? new string[0];
        Codici = codici ?? new int[0];
        Titolo = titolo ?? "";
        Significato = significato ?? "";
        Perche = perche ?? "";
        CosaFare = cosaFare ?? "";
        Risoluzione = risoluzione ?? "";
        // Values of zero or below are raised to 1: passing 0 gives 1.
        RisoluzioneDaVolte = risoluzioneDaVolte < 1 ? 1 : risoluzioneDaVolte;
        Gravita = gravita ?? "daguardare";
    }

    /// <summary>
    /// La sorgente normalizzata (senza accenti) deve contenere una di queste.
    /// Confronto aperto e non per parola intera. Senza codici la voce copre
    /// ogni codice di quelle sorgenti.
    /// </summary>
    public bool Copre(string sorgenteNormalizzata, int codice)
    {
        if (string.IsNullOrEmpty(sorgenteNormalizzata)) return false;

        bool giusta = false;
        foreach (string s in Sorgenti)
        {
            // Substring match: a source entry of "disk" also covers a source called "diskmanager";
            // the first match is enough.
            if (sorgenteNormalizzata.Contains(s, StringComparison.Ordinal)) { giusta = true; break; }
        }
        if (!giusta) return false;

        // Empty code list: any code counts, including 0.
        if (Codici.Length == 0) return true;
        foreach (int c in Codici)
        {
            if (c == codice) return true;
        }
        return false;
    }
}

/// <summary>
/// Una domanda su un errore preciso: il codice e, se conosciuta, la voce
/// che lo descrive.
/// </summary>
public sealed class DomandaSuUnErrore
{
    /// <summary>null = l'errore non è tra quelli conosciuti.</summary>
    public VoceErrore? Voce;
    public int Codice;

    /// <summary>
    /// Known only when a Voce is present; Codice keeps the code requested even when the error is
    /// unknown.
    /// </summary>
    public bool NonLoConosco => Voce == null;
}
