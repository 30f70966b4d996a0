using System;
using System.Linq;

namespace BraleTra.Cervello;

/// <summary>
/// Risponde a chi chiede <em>delle segnalazioni</em>: «perché lo stato è
/// arancione», «cos'è la parte in rosso», «mi spieghi il punto esclamativo».
/// Racconta le segnalazioni che lo Stato del computer sta mostrando, con il
/// motivo, cosa fare e la schermata dove si sistemano.
/// </summary>
public static class SpiegaLaSegnalazione
{
    // Le parole che nominano lo stato o una segnalazione.
    private static readonly string[] ParoleDelloStato =
    {
        "da sistemare", "da controllare", "da guard", "segnalazion", "avviso", "avvisi",
        "allarme", "rosso", "rossa", "arancion", "ambra", "giall",
        "punto esclamativo", "needs fixing", "needs checking", "warning", "alert", "red", "orange",
    };

    // Le parole che chiedono come stanno le cose.
    private static readonly string[] ParoleDelPerche =
    {
        "perche", "perch", "come mai", "per quale motivo", "qual e il motivo",
        "cosa vuol dire", "che vuol dire", "cosa significa", "che significa",
        "spiegami", "mi spieghi", "cosa devo fare", "che devo fare", "come si sistema",
        "come la sistemo", "come lo sistemo",
        "why", "what does", "what do i do", "how do i fix",
    };

    /// <summary>
    /// Vero se la frase normalizzata nomina lo stato o una segnalazione (stato,
    /// allarme, avviso, rosso, arancione, punto esclamativo) e insieme chiede il
    /// perché o cosa fare. Ogni parola va cercata all'inizio di una parola della frase.
    /// </summary>
    public static bool ChiedeDiUnaSegnalazione(string normalizzato)
    {
        // Null or empty input never counts as a question about a warning.
        if (string.IsNullOrEmpty(normalizzato)) return false;
        // Padding with spaces lets a word at the very start of the sentence match " " + p.
        var frase = " " + normalizzato + " ";
        // Only the start of a word is anchored, so "segnalazion" matches "segnalazioni" and
        // "arancion" matches "arancione".
        bool nomina = ParoleDelloStato.Any(p => frase.Contains(" " + p, StringComparison.Ordinal));
        bool perche = ParoleDelPerche.Any(p => frase.Contains(" " + p, StringComparison.Ordinal));
        // Both are needed: "rosso" alone or "perche" alone is not enough.
        return nomina && perche;
    }

    /// <summary>
    /// La risposta, oppure null se chi parla non chiede di una segnalazione o se
    /// non c'è un elenco di segnalazioni mostrate (allora tocca a <see cref="Assistente"/>).
    /// </summary>
    public static Reazione? Rispondi(string frase, System.Collections.Generic.IReadOnlyList<SegnalazioneMostrata>? mostrate)
    {
        string qui = Testo.Normalizza(frase);
        // A null list hands the question back to Assistente; an empty list still gets an answer.
        if (mostrate is null || !ChiedeDiUnaSegnalazione(qui)) return null;

        // Fiducia 0.9 is fixed: this answer does not score the match.
        var r = new Reazione { Intento = "salute", Fiducia = 0.9, Icona = "Chat24" };
        if (mostrate.Count == 0)
        {
            r.Testo = BraleTra.Helpers.Loc.T(
                "Adesso lo Stato del computer non mostra niente da sistemare né da controllare.",
                "Right now Computer status shows nothing that needs fixing or checking.");
            return r;
        }

        // Se nomina una o più segnalazioni tiene quelle, altrimenti le prende tutte.
        var nominate = mostrate.Where(s => Nomina(qui, s)).ToList();
        // Naming no known warning falls back to the whole list instead of returning nothing.
        var da = nominate.Count > 0 ? nominate : mostrate.ToList();

        if (da.Count == 1)
        {
            var s = da[0];
            r.Testo = Riga(s);
            // The reason is left out when, once normalized, it only repeats the sentence already
            // shown by Riga.
            if (Pulita(s.Perche).Length > 0 && !Uguali(s.Perche, s.Frase))
                r.Dettagli.Add(BraleTra.Helpers.Loc.T("Il motivo: {0}", "The reason: {0}", Pulita(s.Perche)));
            if (Pulita(s.Azione).Length > 0)
                r.Dettagli.Add(BraleTra.Helpers.Loc.T("Cosa fare: {0}", "What to do: {0}", Pulita(s.Azione)));
            // The link to the screen is only offered when there is exactly one warning, so it
            // cannot be ambiguous.
            if (!string.IsNullOrEmpty(s.Schermata)) { r.Schermata = s.Schermata; r.EtichettaSchermata = Voce.ApriLaSchermata(s.Schermata); }
            return r;
        }

        r.Testo = BraleTra.Helpers.Loc.N(da.Count,
            "Lo Stato del computer mostra 1 segnalazione:",
            "Lo Stato del computer mostra {0} segnalazioni:",
            "Computer status shows 1 item:",
            "Computer status shows {0} items:");
        // Al massimo sei righe di dettaglio.
        foreach (var s in da.Take(6))
        {
            var riga = Riga(s);
            if (Pulita(s.Azione).Length > 0)
                riga += " " + BraleTra.Helpers.Loc.T("Cosa fare: {0}", "What to do: {0}", Pulita(s.Azione));
            r.Dettagli.Add(riga);
        }
        r.Dettagli.Add(BraleTra.Helpers.Loc.T(
            "Per il motivo e dove si sistema, chiedi di una alla volta.",
            "For the reason and where to fix it, ask about one at a time."));
        return r;
    }

    /// <summary>«Nome: da sistemare.» seguito dalla frase della segnalazione, se dice qualcosa in più.</summary>
    private static string Riga(SegnalazioneMostrata s)
    {
        string stato = s.DaSistemare ? BraleTra.Services.ParoleDegliStati.DaSistemare : BraleTra.Services.ParoleDegliStati.DaControllare;
        string frase = Pulita(s.Frase);
        // A null name becomes empty, giving a line such as ": da sistemare.".
        string riga = (s.Nome ?? "").Trim() + ": " + stato.ToLowerInvariant() + ".";
        // A sentence equal to the name would only repeat it, so the line stops at the state.
        if (frase.Length == 0 || Uguali(frase, s.Nome)) return riga;
        // frase is non-empty here, so frase[0] is safe; "disco pieno" becomes "Disco pieno.".
        return riga + " " + char.ToUpperInvariant(frase[0]) + frase[1..] + (frase.EndsWith(".") ? "" : ".");
    }

    /// <summary>Vero se la frase nomina la segnalazione per nome o con una delle sue parole (almeno tre lettere).</summary>
    private static bool Nomina(string normalizzato, SegnalazioneMostrata s)
    {
        string frase = " " + normalizzato + " ";
        foreach (var p in new[] { s.Nome }.Concat(s.Parole ?? System.Array.Empty<string>()))
        {
            string q = Testo.Normalizza(p);
            // Unlike the keyword check, both ends are anchored, so only whole words match; names
            // and words shorter than three letters are ignored, which avoids false hits.
            if (q.Length >= 3 && frase.Contains(" " + q + " ", StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private static string Pulita(string? t) => (t ?? "").Trim();
    private static bool Uguali(string a, string b) => string.Equals(Testo.Normalizza(a), Testo.Normalizza(b), StringComparison.Ordinal);
}
