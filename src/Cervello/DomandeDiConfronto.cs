using System;

namespace BraleTra.Cervello;

// DOMANDE DI CONFRONTO
//
// Domande come "sono messo bene rispetto agli altri?", "il mio PC è
// vecchio?", "va bene o va meglio?": la risposta buona è "rispetto a chi".
// Il confronto col passato del pc ("rispetto a prima") non passa da qui.
internal static class DomandeDiConfronto
{
    /// <summary>
    /// The order of the checks matters: each exclusion (past, recovery, freeing space, the disk)
    /// runs before the two ways of saying yes, so a phrase that is both an exclusion and a
    /// comparison always gets false.
    /// </summary>
    public static bool ChiedeIlParagone(string fraseNormalizzata)
    {
        // Null, empty or whitespace-only input is never a comparison.
        if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return false;

        // Il confronto con prima non è un paragone con gli altri pc.
        if (Contiene(fraseNormalizzata, SegnaliDelPassato)) return false;

        // "il mio disco è vecchio, posso recuperare i file?" contiene "è
        // vecchio", ma è una domanda sul recupero dei file.
        if (Contiene(fraseNormalizzata, Lessico.ChiedonoIlRecuperabile))
        {
            return false;
        }
        // "quanto mi libero?" è un consiglio su cosa cancellare, non il
        // paragone del pc.
        if (MotoreIntenti.ChiedeQuantoSiPuoLiberare(fraseNormalizzata))
        {
            return false;
        }
        // Le domande sul disco fisico ("quanto dura un disco?") non sono un
        // paragone, a meno che la frase non dica esplicitamente di esserlo.
        if (Contiene(fraseNormalizzata, PezziConUnaRispostaLoro)
            && !Contiene(fraseNormalizzata, ParagoneDetto))
        {
            return false;
        }
        // A phrase from this list is enough on its own, even with no question form; it still has
        // to get past the exclusions above.
        if (Contiene(fraseNormalizzata, DomandeCheSonoGiaUnParagone)) return true;

        // Otherwise it needs both a comparison signal and a question form: "rispetto agli altri"
        // alone, with no "come sto" or similar, is not taken.
        if (!Contiene(fraseNormalizzata, SegnaliDiParagone)) return false;
        return Contiene(fraseNormalizzata, FormuleDiDomanda);
    }

    /// <summary>
    /// Plain substring match, not whole words: "in media" also matches inside longer phrases. Empty
    /// entries are skipped because Contains with "" would always be true.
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

    // Forme che fanno della frase una domanda.
    private static readonly string[] FormuleDiDomanda =
    {
        "sono messo", "sono messa", "come sono messo", "e messo", "e messa", "com e messo", "come e messo",
        "come sta", "come sto", "come siamo messi", "come va", "va bene", "va meglio", "va peggio",
        "e nella", "sta nella", "e buono", "e buona", "dimmi", "mi dici", "sai dirmi", "mi sai dire",
        "quanto e", "quanto sono", "secondo te", "che ne pensi", "confronta", "confrontalo", "paragona",
        "e tanto", "e poco", "e troppo"
    };

    // Cosa dice nella domanda che stiamo parlando di paragone.
    private static readonly string[] SegnaliDiParagone =
    {
        "rispetto agli altri", "rispetto ad altri", "rispetto agli", "rispetto alla media", "rispetto ad altr",
        "degli altri", "di altri pc", "come gli altri", "degli altri pc", "della media", "nella media",
        "sopra la media", "sotto la media", "in media", "media dei pc", "altri computer", "altri pc",
        "altre persone", "confronto", "paragone", "paragonat", "normale per un pc", "e normale", "nella norma",
        "standard", "messo bene", "messo male", "messa bene", "messa male", "meglio o peggio", "tipico",
        "tipica", "come dovrebbe"
    };

    // Se dice "prima", "un mese fa", "peggiorato" il confronto che vuole è
    // col passato, non con gli altri pc.
    private static readonly string[] SegnaliDelPassato =
    {
        "di prima", "rispetto a prima", "rispetto a un mese", "rispetto al mese", "un mese fa",
        "una settimana fa", "l anno scorso", "ultimamente", "negli ultimi giorni", "com era", "come era",
        "rispetto a ieri", "settimana scorsa", "mese scorso", "peggiorato", "migliorato", "e cambiato",
        "sta peggiorando", "sta migliorando"
    };

    // Alcune domande sono già un paragone scritto: "il mio PC è vecchio?"
    // vuol dire "è vecchio rispetto a un PC normale?". Bastano da sole,
    // senza bisogno di una formula in più.
    private static readonly string[] DomandeCheSonoGiaUnParagone =
    {
        "il mio pc e vecchio", "il mio computer e vecchio", "il pc e vecchio", "e vecchio il mio pc",
        "e vecchio questo pc", "questo pc e vecchio", "il mio portatile e vecchio", "ho un pc vecchio",
        "e un pc vecchio", "e obsoleto", "e sorpassato", "e da rottamare",
        "il pc e da cambiare", "il computer e da cambiare", "questo pc e da cambiare", "il portatile e da cambiare",
        "e da cambiare il pc", "e da cambiare il computer",
        // Solo i casi in cui è il pc il soggetto: "il pc è da buttare".
        "il pc e da buttare", "il computer e da buttare", "questo pc e da buttare",
        "e da buttare il pc", "e da buttare il computer", "e da buttare questo pc",
        "va cambiato", "devo cambiare pc", "devo cambiare computer", "conviene cambiare pc",
        "regge ancora", "tiene ancora", "e ancora buono", "e ancora valido", "vale ancora",
        "e un buon pc", "e un buon computer", "ho un buon pc", "e potente", "e abbastanza potente",
        "e un pc potente", "e lento di suo", "e scarso", "e scarsino", "fa ancora il suo",
        // Domande su quanto "dovrebbe" avere il pc: il confronto è dentro.
        "quanti giga dovrebbe", "quanta ram dovrebbe", "quanta memoria dovrebbe", "quanto dovrebbe metterci",
        "quanto dovrebbe durare", "quanto dovrebbe avere", "quanti dovrebbero essere",
        "quanto spazio bisogna tenere", "quanto libero bisogna", "quanti ne dovrei avere", "quanta ne serve",
        "quanta ne dovrei avere", "quanto e giusto", "quale sarebbe il normale", "cosa e considerato normale"
    };

    // I pezzi che nominano il disco. In quei casi la domanda di paragone
    // non passa se non dice in modo esplicito che è un paragone.
    private static readonly string[] PezziConUnaRispostaLoro =
    {
        " disco ", " ssd ", " hard disk ", " hdd ", " nvme ", " l ssd", " il disco"
    };

    /// <summary>
    /// Loose roots that override the disk exclusion: "tipic" covers "tipico" and "tipica",
    /// "confront" covers "confronto" and "confrontare".
    /// </summary>
    private static readonly string[] ParagoneDetto =
    {
        "rispetto", "media", "altri", "altre", "normale", "norma", "standard",
        "tipic", "dovrebbe", "confront", "paragon"
    };
}
