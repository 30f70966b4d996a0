namespace BraleTra.Cervello;

public sealed class Rimando
{
    /// <summary>
    /// This field starts at the enum default. Riconosci returns that default when no reference is
    /// found.
    /// </summary>
    public TipoRimando Tipo;

    /// <summary>La posizione: 0, 1, 2…, oppure -1 per l’ultima.</summary>
    public int Quale = -1;

    /// <summary>
    /// <c>true</c> se a chiederlo è stato il verbo del <i>fare</i>:
    /// «sistemalo», «fix the third», «fai l’ultimo».
    /// </summary>
    public bool VuoleCheSiFaccia;
}

/// <summary>
/// Riconosce le domande che non ridicono un nome ma rimandano all’elenco appena citato.
///
/// Tre cose, dopo aver guardato un registro:
///
/// <list type="number">
/// <item>
/// <b>«quali?»</b> — chiede l’elenco intero delle righe appena citate.
/// Hanno avvistato sei processi e tu chiedi
/// «e quali sono?». Quelle righe già ce le abbiamo, non serve guardare di nuovo.
/// </item>
/// <item>
/// <b>«il primo», «il terzo», «l’ultimo»</b> — chiede quella soltanto.
/// E può volerla anche risolta («fai il terzo»).
/// </item>
/// <item>
/// <b>«il primo, posso toglierlo?»</b> — chiede di <i>quel</i> processo, per spiegarlo.
/// </item>
/// </list>
///
/// Senza, bisogna ridire il nome.
/// </summary>
public static class RimandiAllElenco
{
    /// <summary>
    /// Riconosce nella frase un rimando all’elenco appena citato.
    /// Se non ce n’è, torna un <see cref="Rimando"/> col tipo di partenza.
    /// </summary>
    public static Rimando Riconosci(string fraseNormalizzata)
    {
        // Every exit that finds no reference returns this fresh default instance.
        var nessuno = new Rimando();
        if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return nessuno;

        var frase = fraseNormalizzata.Trim();
        // A leading "e " or "and " is removed before anything is compared. After that, only exact
        // matches of the rest count.
        if (frase.StartsWith("e ", StringComparison.Ordinal)) frase = frase[2..].Trim();
        else if (frase.StartsWith("and ", StringComparison.Ordinal)) frase = frase[4..].Trim();
        // A bare "e" or "and" leaves nothing to compare.
        if (frase.Length == 0) return nessuno;

        // The whole sentence must equal one of the forms. "quali" inside a longer question does
        // not count.
        foreach (var forma in TuttoQuanto)
            if (frase == forma) return new Rimando { Tipo = TipoRimando.TuttoLElenco };

        var faccia = false;
        // The first verb in list order that prefixes the sentence wins, and only its prefix is cut
        // off, a final "the" kept ("fix the third" leaves "the third"). "fai " carries a trailing
        // space so it does not eat the start of "fallo" or "falla".
        foreach (var verbo in VerbiDelFare)
        {
            if (!frase.StartsWith(verbo, StringComparison.Ordinal)) continue;
            faccia = true;
            frase = frase[(verbo.EndsWith(" the", StringComparison.Ordinal) ? verbo.Length - 3 : verbo.Length)..].Trim();
            break;
        }
        // «sistemalo» da solo non dice quale.
        if (faccia && frase.Length == 0) return nessuno;

        // Positions run 0 to 4 and the first matching form wins. The list index becomes Quale, so
        // reordering these arrays changes which item is picked.
        for (var posizione = 0; posizione < Ordinali.Length; posizione++)
        {
            foreach (var ordinale in Ordinali[posizione])
            {
                if (frase == ordinale)
                    return new Rimando { Tipo = TipoRimando.UnaVoce, Quale = posizione, VuoleCheSiFaccia = faccia };
                // When a question is attached, VuoleCheSiFaccia is always false, even after a
                // do-verb, because the user is asking for an explanation, not the action.
                if (ConLaDomandaAttaccata(frase, ordinale))
                    return new Rimando { Tipo = TipoRimando.UnaVoce, Quale = posizione, VuoleCheSiFaccia = false };
            }
        }

        // Ordinals are checked before "last", so any ordinal form takes priority. The last item is
        // marked with -1 because the list length is unknown here.
        foreach (var ultimo in Ultimo)
        {
            if (frase == ultimo)
                return new Rimando { Tipo = TipoRimando.UnaVoce, Quale = -1, VuoleCheSiFaccia = faccia };
            if (ConLaDomandaAttaccata(frase, ultimo))
                return new Rimando { Tipo = TipoRimando.UnaVoce, Quale = -1, VuoleCheSiFaccia = false };
        }

        return nessuno;
    }

    /// <summary>
    /// La frase è l’ordinale con una domanda attaccata, prima o dopo?
    /// </summary>
    private static bool ConLaDomandaAttaccata(string frase, string ordinale)
    {
        // Only an exact join with a single space is accepted, either "ordinal question" or
        // "question ordinal". Extra words break the match.
        foreach (var coda in CodeCheChiedonoSpiegazione)
        {
            if (frase == ordinale + " " + coda) return true;
            if (frase == coda + " " + ordinale) return true;
        }
        return false;
    }

    /// <summary>
    /// Tutto l’elenco appena citato. Lo chiediamo nominandolo — «quali sono» — perché
    /// da solo non vorrebbe dire niente: si potrebbe stare parlando d’altro.
    /// </summary>
    private static readonly string[] TuttoQuanto =
    [
        "cosa hai trovato", "che cosa hai trovato", "cosa avevi trovato", "cosa hai visto",
        "cosa hai notato", "che cosa hai notato", "cosa avevi notato",
        "quali sono", "quali erano", "quali sarebbero", "e quali sono", "e quali erano",
        "quali altre", "quali altre cose", "e le altre", "quali sono le altre", "e quali sono le altre",
        "dimmi le altre", "elencamele", "elencameli", "me le elenchi", "me li elenchi",
        "fammele vedere", "fammeli vedere", "quali cose", "che cose", "che altro", "e cosa altro",
        "cos altro", "quali", "e quali", "quali di preciso", "quali di questi", "e quali di questi",
        "dimmeli", "dimmele", "elencali", "elencale",
        "what did you find", "what have you found", "which ones",
        "what are they", "which", "which ones exactly", "list them", "show me the list",
        "what else", "dimmi di piu", "dammi piu dettagli", "piu dettagli", "vai piu a fondo",
        "approfondisci", "raccontami meglio", "e cos altro hai visto", "cosa altro c e",
        "tell me more", "give me more detail", "more details", "go deeper", "what else did you find",
    ];

    /// <summary>Il primo, il secondo… Ordine di priorità: il più grave prima.</summary>
    private static readonly string[][] Ordinali =
    [
        ["il primo", "la prima", "primo", "prima", "il numero uno", "il numero 1", "quello sopra",
            "il piu grave", "il piu importante", "quello piu grave",
         "the first", "the first one", "number one"],
        ["il secondo", "la seconda", "secondo", "seconda", "il numero due", "il numero 2",
            "quello dopo", "quello sotto",
         "the second", "the second one", "number two"],
        ["il terzo", "la terza", "terzo", "terza", "il numero tre", "il numero 3",
         "the third", "the third one", "number three"],
        ["il quarto", "la quarta", "quarto", "quarta", "il numero quattro", "the fourth", "the fourth one"],
        ["il quinto", "la quinta", "quinto", "quinta", "il numero cinque", "the fifth", "the fifth one"],
    ];

    /// <summary>
    /// Le forme con cui si chiede di spiegare (o risolvere) <i>quello</i>. Attaccate all’ordinale
    /// dànno il rimando: «il primo cosa vuol dire», «the second how do i fix it».
    /// </summary>
    private static readonly string[] CodeCheChiedonoSpiegazione =
    [
        "cosa vuol dire", "che vuol dire", "cosa significa", "che significa", "cos e",
        "che cos e", "cosa sarebbe", "spiegamelo", "spiegamela", "me lo spieghi", "spiegami",
        "dimmi di piu su", "parlami di", "raccontami", "approfondisci",
        "come lo risolvo", "come la risolvo", "come si risolve", "come lo sistemo",
        "come la sistemo", "come si sistema", "cosa faccio", "che faccio", "cosa devo fare",
        "what does it mean", "what is it", "how do i fix it", "explain it",
        "can i remove it", "can i remove", "can i delete", "can i delete it", "can i uninstall it",
        "should i remove it", "should i delete it", "is it safe to remove",
        "do i need it", "what is it for", "tell me about it", "tell me more about",
        "posso toglierlo", "posso toglierla", "posso rimuoverlo", "posso cancellarlo",
        "posso disinstallarlo", "lo posso togliere", "la posso togliere",
        "serve a qualcosa", "mi serve", "posso farne a meno", "e sicuro toglierlo",
    ];

    /// <summary>«L’ultimo»: quello che stava in fondo.</summary>
    private static readonly string[] Ultimo =
    [
        "l ultimo", "l ultima", "ultimo", "ultima", "quello in fondo", "quella in fondo",
        "the last", "the last one",
    ];

    /// <summary>«Fai il secondo», «sistema l’ultimo», «fix the third».</summary>
    private static readonly string[] VerbiDelFare =
    [
        "fai ", "fallo", "falla", "sistema ", "sistemalo", "sistemala", "risolvi", "risolvilo",
        "risolvila", "esegui", "avvia", "parti con", "procedi con", "do the", "fix the",
        "run the", "start the",
    ];
}
