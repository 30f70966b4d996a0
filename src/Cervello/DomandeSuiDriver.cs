using System;

namespace BraleTra.Cervello;

// DOMANDE SUI DRIVER: STATO E APERTURA
//
// Una frase sulla parola driver è una domanda sul loro stato ("i miei driver
// sono a posto?") oppure chiede la pagina da cui scaricarli ("apri il sito
// dei driver").
internal static class DomandeSuiDriver
{
    /// <summary>
    /// Also includes the misspelled forms "diver del" and "driwer", matched as substrings.
    /// </summary>
    private static readonly string[] LaParola =
    {
        "driver", "drivers", "diver del", "driwer"
    };

    /// <summary>
    /// Loose roots such as "aggiornat" and "obsolet" cover masculine, feminine and plural; they
    /// only count if the driver word is present as well.
    /// </summary>
    private static readonly string[] Formule =
    {
        "aggiornat", "vecchi", "vecchio", "obsolet", "sono a posto", "a posto",
        "come sono messo", "come sono messa", "come siamo messi",
        "come sto", "come e messo", "come stanno", "come sono", "controlla", "controllare", "controllami",
        "verifica", "guarda", "guardami", "dimmi", "mi dici", "sai dirmi", "mi sai dire", "che mi dici",
        "ho bisogno", "devo aggiornare", "aggiorna", "aggiornare", "aggiornami",
        "update", "up to date", "check my", "how old",
        "sistema", "sistemami", "installa", "scarica", "scaricami", "cerca", "trova",
        "quanti", "quali", "quale", "che driver", "che data", "di quando", "quando", "data del"
    };

    // Quando la pagina si chiede di proposito ci sono i verbi (apri,
    // portami, mandami) o le parole per nominarla (sito, link,
    // indirizzo).
    private static readonly string[] VuoleLaPagina =
    {
        "apri", "aprimi", "portami", "mandami",
        "vai al sito", "vai sul sito", "fammi vedere il sito",
        "link", "indirizzo", "sito", "pagina", "dove si scarica", "dove lo scarico", "dove scarico",
        "dove li scarico", "dove trovo"
    };

    // La parola sola, senza nessuna formula, è già una domanda sui driver.
    private static readonly string[] SoloLaParola =
    {
        "driver", "i driver", "drivers", "i drivers", "il driver"
    };

    /// <summary>
    /// True se la domanda è sui driver (stato, o apertura della pagina).
    /// </summary>
    public static bool ParlaDiDriver(string fraseNormalizzata)
    {
        // Null, empty or blank input is not about drivers.
        if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return false;

        // The bare word is compared whole after Trim: "driver" alone counts, "driver?" with other
        // characters around it does not.
        string piena = fraseNormalizzata.Trim();
        foreach (string nuda in SoloLaParola)
        {
            if (piena == nuda) return true;
        }

        if (!Contiene(piena, LaParola)) return false;
        // Asking for the page wins over the state forms; both still need the driver word.
        if (Contiene(piena, VuoleLaPagina)) return true;
        return Contiene(piena, Formule);
    }

    /// <summary>
    /// True se la persona chiede una pagina.
    /// </summary>
    public static bool ChiedeLaPagina(string fraseNormalizzata)
    {
        // This does not check for the driver word: on its own it recognizes "apri il sito" on any
        // subject, so it only makes sense after ParlaDiDriver.
        if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return false;
        return Contiene(fraseNormalizzata, VuoleLaPagina);
    }

    /// <summary>
    /// Same as the other files: empty pieces are skipped so they don't match everything.
    /// </summary>
    private static bool Contiene(string frase, string[] pezzi)
    {
        foreach (string pezzo in pezzi)
        {
            if (string.IsNullOrEmpty(pezzo)) continue;
            if (frase.Contains(pezzo, StringComparison.Ordinal)) return true;
        }
        return false;
    }
}
