using System;

namespace BraleTra.Cervello;

// DOMANDE SUGLI AVVISI: PERCHÉ MI HAI AVVISATO?
//
// Chi ha appena ricevuto una notifica chiede "Perché mi hai avvisato?": vuole
// sapere di quale avviso si tratta, non una risposta su un altro tema.
internal static class DomandeSugliAvvisi
{
    /// <summary>
    /// Chiede una spiegazione sul PERCHÉ di un avviso o di una notifica già
    /// arrivata. Non è la domanda "che cos'è" su un processo. Qui la persona
    /// ha addosso un avviso che la riguarda e vuole sapere di cosa si tratta.
    /// </summary>
    public static bool ChiedeConto(string fraseNormalizzata)
    {
        // Null or blank is never a request for an explanation.
        if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return false;
        // The first formula found is enough; the entries include English forms, so the normalized
        // text is expected in lowercase.
        foreach (string f in Formule)
        {
            if (fraseNormalizzata.Contains(f, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// La domanda di TABELLONE: "quali avvisi sono attivi adesso?", "ci sono
    /// avvisi?". Qui non c'è un avviso da spiegare, c'è da dire che cosa sta
    /// suonando in questo momento.
    /// </summary>
    public static bool ChiedeQualiSuonano(string fraseNormalizzata)
    {
        // This is independent of ChiedeConto: a phrase can satisfy both, and which one wins is
        // decided by whoever calls.
        if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return false;
        foreach (string f in FormuleSuQualiSuonano)
        {
            if (fraseNormalizzata.Contains(f, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// Fragments like "quell avviso" and "quella notifica" match on substrings, so they also catch
    /// longer phrases that mention the notice without asking why.
    /// </summary>
    private static readonly string[] Formule =
    {
        "perche mi hai avvisato", "perche mi hai avvertito", "perche mi avvisi", "perche mi avverti",
        "perche mi hai mandato", "di cosa mi hai avvisato", "cosa mi hai avvisato", "cos era quell avviso",
        "quell avviso", "che avviso era", "che avviso e", "che notifica era", "perche la notifica",
        "perche questa notifica", "quella notifica", "perche mi e uscito", "perche mi e uscita",
        "mi e uscita quella", "mi e uscito quell", "cosa c era che non andava", "cosa non andava",
        "perche e comparso", "perche mi e comparso", "che problema hai trovato", "che cosa hai trovato",
        "perche mi hai avvisata", "why did you warn me", "what was that alert", "why the alert",
        "why the notification"
    };

    /// <summary>
    /// The list of notices active now, not the explanation of a single notice.
    /// </summary>
    private static readonly string[] FormuleSuQualiSuonano =
    {
        "quali avvisi sono attivi", "quali avvisi ci sono", "che avvisi ci sono", "quali avvisi hai",
        "che avvisi hai", "ci sono avvisi", "c e qualche avviso", "quali allarmi sono attivi",
        "che allarmi ci sono", "avvisi attivi adesso"
    };
}
