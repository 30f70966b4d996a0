using System;
using System.Collections.Generic;

namespace BraleTra.Cervello;

/// <summary>
/// La forma di una frase che racconta un guasto: un soggetto (la stampante, il disco, la
/// batteria…) e un sintomo (è lento, si blocca, scalda, non funziona…). Dalla coppia si
/// ricava l'argomento anche quando nessun modo di dire del lessico l'ha riconosciuto.
/// Il soggetto è il nome di una voce di <see cref="Lessico.Entita"/>; il computer intero
/// non è un soggetto.
/// </summary>
public static class Sintomi
{
    /// <summary>Come si è letta la forma di una frase.</summary>
    public sealed class Lettura
    {
        /// <summary>Il nome della cosa di cui si parla, o "" se la frase non ne nomina una.</summary>
        public string Soggetto { get; set; } = "";
        /// <summary>La chiave del sintomo, o "" se la frase non ne dice uno.</summary>
        public string Sintomo { get; set; } = "";
        /// <summary>L'argomento che la forma indica, o "" se non ne indica nessuno.</summary>
        public string Intento { get; set; } = "";
        /// <summary>Le radici delle parole su cui poggia la lettura.</summary>
        public List<string> Radici { get; } = new();

        public bool Valida => Intento.Length > 0;
        /// <summary>Vero quando la frase dice un sintomo, con o senza soggetto.</summary>
        public bool Completa => Sintomo.Length > 0;
    }

    /// <summary>Un sintomo: le sue forme, l'argomento di serie e quelli che cambiano col soggetto.</summary>
    private sealed record VoceSintomo(string Chiave, string[] Forme, string Intento, (string Soggetto, string Intento)[] PerSoggetto);

    private static readonly VoceSintomo[] Tabella =
    {
        new("lento", new[] { "lent", "rallent", "ci mette tanto", "ci mette una vita", "ci mette un secolo", "va piano", "scatta", "lagga", "slow" },
            Intenti.Lentezza, new[] { ("avvio", Intenti.Avvio), ("rete", Intenti.Riparazioni), ("gioco", Intenti.Gioco), ("stampante", Intenti.Riparazioni) }),
        new("si-blocca", new[] { "si blocca", "si bloccano", "bloccat", "si pianta", "si impalla", "impallat", "si chiude da sol", "crash", "freez", "congela" },
            Intenti.Blocchi, new[] { ("schermo", Intenti.Periferiche), ("mouse", Intenti.Periferiche), ("tastiera", Intenti.Periferiche) }),
        new("scalda", new[] { "scalda", "scotta", "bollent", "surriscald", "fa rumore", "rumoros", "overheat" },
            Intenti.Temperatura, new[] { ("batteria", Intenti.Batteria) }),
        new("pieno", new[] { "pieno", "piena", "senza spazio", "spazio finito", "manca spazio", "non c e piu spazio" },
            Intenti.Spazio, new[] { ("ram", Intenti.Memoria), ("cestino", Intenti.Pulizia), ("cache", Intenti.Pulizia) }),
        new("non-si-accende", new[] { "non si accende", "non si avvia", "non si carica" },
            Intenti.Avvio, new[] { ("batteria", Intenti.Batteria), ("programma", Intenti.Riparazioni), ("schermo", Intenti.Periferiche), ("webcam", Intenti.Periferiche) }),
        new("si-scarica", new[] { "si scarica", "dura poco", "non tiene la carica" },
            Intenti.Batteria, Array.Empty<(string, string)>()),
        new("errore", new[] { "da errore", "da un errore", "messaggio di errore", "codice di errore", "segnala un errore" },
            Intenti.Errori, Array.Empty<(string, string)>()),
        new("sparito", new[] { "sparit", "scompars", "non trovo piu", "cancellato per sbaglio", "cancellati per sbaglio" },
            Intenti.FileSpariti, new[] { ("programma", Intenti.Disinstalla) }),
        new("non-funziona", new[] { "non funzion", "non va piu", "non va", "non risponde", "smesso di funzionare", "non si sente", "non stampa", "non si connette", "non si collega", "non riconosce", "non vede" },
            "", Array.Empty<(string, string)>()),
        new("qualcosa-non-va", new[] { "qualcosa non va", "c e qualcosa che non va", "c e un problema", "ho un problema", "ha un problema", "ha dei problemi", "fa cose strane", "si comporta in modo strano" },
            Intenti.Salute, Array.Empty<(string, string)>()),
        new("pagare", new[] { "pagare", "pagament", "si paga", "quanto costa", "costa qualcosa", "gratis" },
            Intenti.Licenza, Array.Empty<(string, string)>()),
    };

    /// <summary>
    /// Gli argomenti in cui una cosa può entrare: un disco in uno spazio che manca, non in una
    /// batteria che si scarica.
    /// </summary>
    private static readonly Dictionary<string, string[]> Coinvolti = new(StringComparer.Ordinal)
    {
        ["disco"] = new[] { Intenti.Spazio, Intenti.DiscoSalute, Intenti.Pulizia, Intenti.Lentezza, Intenti.FileGrandi },
        ["ram"] = new[] { Intenti.Memoria, Intenti.Lentezza, Intenti.LentoAdesso },
        ["cpu"] = new[] { Intenti.Temperatura, Intenti.Processi, Intenti.Lentezza, Intenti.LentoAdesso },
        ["gpu"] = new[] { Intenti.Temperatura, Intenti.Hardware, Intenti.Gioco },
        ["ventola"] = new[] { Intenti.Temperatura },
        ["batteria"] = new[] { Intenti.Batteria, Intenti.Temperatura },
        ["avvio"] = new[] { Intenti.Avvio, Intenti.Lentezza },
        ["programma"] = new[] { Intenti.Avvio, Intenti.Processi, Intenti.Disinstalla, Intenti.Memoria, Intenti.Lentezza, Intenti.Blocchi, Intenti.Spazio },
        ["browser"] = new[] { Intenti.Pulizia, Intenti.Memoria, Intenti.Lentezza, Intenti.Processi },
        ["cache"] = new[] { Intenti.Pulizia, Intenti.Spazio },
        ["cestino"] = new[] { Intenti.Pulizia, Intenti.Spazio, Intenti.FileSpariti },
        ["windows"] = new[] { Intenti.Aggiornamenti, Intenti.Errori, Intenti.Blocchi, Intenti.Lentezza, Intenti.Avvio, Intenti.Licenza },
        ["aggiornamenti"] = new[] { Intenti.Aggiornamenti, Intenti.Spazio, Intenti.Avvio },
        ["gioco"] = new[] { Intenti.Gioco, Intenti.Temperatura, Intenti.Lentezza, Intenti.LentoAdesso },
    };

    /// <summary>
    /// Legge soggetto e sintomo della frase normalizzata. Fra più sintomi vince la forma più
    /// lunga; fra più soggetti il primo nominato.
    /// </summary>
    public static Lettura Leggi(string[] parole, string normalizzato)
    {
        var l = new Lettura();
        parole ??= Array.Empty<string>();
        string testo = " " + (normalizzato ?? "").Trim() + " ";

        VoceSintomo? sintomo = null;
        string formaSintomo = "";
        foreach (var v in Tabella)
            foreach (var forma in v.Forme)
                if (forma.Length > formaSintomo.Length && Contiene(testo, parole, forma))
                {
                    sintomo = v;
                    formaSintomo = forma;
                }

        string soggetto = "", formaSoggetto = "";
        int primo = int.MaxValue;
        foreach (var (nome, forme) in Lessico.Entita)
            foreach (var forma in forme)
            {
                int dove = Posizione(testo, parole, forma);
                // La forma del soggetto che sta dentro quella del sintomo ("non stampa") conta
                // lo stesso: dice di che cosa si parla.
                if (dove >= 0 && dove < primo) { primo = dove; soggetto = nome; formaSoggetto = forma; }
            }

        l.Soggetto = soggetto;
        if (formaSoggetto.Length > 0) l.Radici.Add(formaSoggetto);
        if (sintomo != null)
        {
            l.Sintomo = sintomo.Chiave;
            l.Radici.Add(formaSintomo);
            l.Intento = sintomo.Intento;
            bool trovato = false;
            foreach (var (s, i) in sintomo.PerSoggetto)
                if (s == soggetto) { l.Intento = i; trovato = true; break; }
            // Un sintomo generico prende l'argomento dal soggetto, quando ce n'è uno; «non
            // funziona» senza dire cosa resta senza argomento.
            if (!trovato && soggetto.Length > 0 && (sintomo.Chiave == "non-funziona" || sintomo.Chiave == "qualcosa-non-va"))
            {
                string delSoggetto = DelSoggetto(soggetto);
                if (delSoggetto.Length > 0) l.Intento = delSoggetto;
            }
        }
        else if (soggetto.Length > 0)
        {
            l.Intento = DelSoggetto(soggetto);
        }
        return l;
    }

    /// <summary>Se la cosa nominata può entrare nel guaio misurato.</summary>
    public static bool PuoRiguardare(string soggetto, string guaio)
    {
        if (string.IsNullOrEmpty(soggetto) || string.IsNullOrEmpty(guaio)) return false;
        if (DelSoggetto(soggetto) == guaio) return true;
        return Coinvolti.TryGetValue(soggetto, out var aree) && Array.IndexOf(aree, guaio) >= 0;
    }

    private static string DelSoggetto(string soggetto)
    {
        foreach (var (s, voce) in Lessico.SoggettoQuandoNonSiCapisce)
            if (s == soggetto) return voce;
        return "";
    }

    private static bool Contiene(string testo, string[] parole, string forma) => Posizione(testo, parole, forma) >= 0;

    /// <summary>
    /// Dove compare la forma: per le forme di più parole, nel testo a inizio di parola; per una
    /// parola sola, come inizio di una parola della frase (le forme di due lettere, intere).
    /// Restituisce -1 se non c'è.
    /// </summary>
    private static int Posizione(string testo, string[] parole, string forma)
    {
        if (forma.IndexOf(' ') >= 0)
        {
            int i = testo.IndexOf(" " + forma, StringComparison.Ordinal);
            return i < 0 ? -1 : i;
        }
        int cursore = 0;
        foreach (var p in parole)
        {
            int j = testo.IndexOf(" " + p, cursore, StringComparison.Ordinal);
            if (j < 0) j = cursore;
            if (forma.Length <= 3 ? p == forma : p.StartsWith(forma, StringComparison.Ordinal)) return j;
            cursore = j + p.Length;
        }
        return -1;
    }
}
