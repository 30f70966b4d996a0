/*
 * Picks a fixed reply for questions that have nothing to do with this computer, such as weather,
 * sport or recipes. Riconosci first uses EUnConto to test whether the phrase asks "quanto fa"
 * followed by a digit, and if so returns the entry keyed "conti" straight away. Otherwise it
 * checks every word of every entry in Voci and keeps the entry whose longest contained word is the
 * longest overall. A null result means the phrase is not recognized as off topic, and each reply
 * is passed to Loc.T as an Italian and an English text.
 */
using System;
using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Le domande che con questo computer non c'entrano niente, come "che tempo farà domani".
    ///
    /// Qui sta la risposta onesta: si dice cosa si sa fare, e niente al di là di quello. Le parole
    /// stanno nel programma fisso, una per una, e la risposta è una frase pronta.
    /// </summary>
    public sealed class VoceFuoriTema
    {
        /// <summary>
        /// Riconosci searches Voci for the value "conti" to answer arithmetic phrases, so changing
        /// that key leaves such phrases to the plain word scan.
        /// </summary>
        public string   Chiave    = "";
        /// <summary>
        /// These are searched as ordinal, case-sensitive substrings. They are lowercase and have no
        /// accents or apostrophes ("fara", "l inter"), so they match only a phrase normalized the
        /// same way. Their length decides which entry wins.
        /// </summary>
        public string[] Parole    = Array.Empty<string>();
        public string   Risposta  = "";

        /// <summary>
        /// A null word array becomes an empty one and a null reply becomes an empty string, so the
        /// loops in Riconosci never meet a null array; the key is stored as given.
        /// </summary>
        public VoceFuoriTema(string chiave, string[] parole, string risposta)
        {
            Chiave   = chiave;
            Parole   = parole ?? Array.Empty<string>();
            Risposta = risposta ?? "";
        }
    }

    internal static class FuoriTema
    {
        /// <summary>Vero se la frase chiede "quanto fa" seguito subito da un numero.</summary>
        private static bool EUnConto(string t)
        {
            // Only the first occurrence is examined. For example, "quanto fa 12 per 3" leaves the
            // remainder "12 per 3", which starts with a digit, so the result is true; "quanto fa
            // freddo" leaves "freddo", so the result is false.
            int i = t.IndexOf("quanto fa ", StringComparison.Ordinal);
            if (i < 0) return false;
            string dopo = t.Substring(i + "quanto fa ".Length);
            // The length check covers a phrase that ends right after "quanto fa ", where the
            // remainder is empty and reading its first character would throw.
            return dopo.Length > 0 && char.IsDigit(dopo[0]);
        }

        /// <summary>
        /// Restituisce la voce da dire, oppure null se la frase non è fuori tema.
        /// </summary>
        public static VoceFuoriTema Riconosci(string fraseNormalizzata)
        {
            // Null, empty or whitespace-only input returns null before any matching.
            if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return null;
            // Quando la frase è un conto con i numeri, si restituisce direttamente la voce dei conti.
            if (EUnConto(fraseNormalizzata))
            {
                // This returns the first entry keyed "conti", whatever its words are; those words
                // only name advanced operations, so a plain sum would not match them. If no such
                // entry were found, the code would go on to the normal scan.
                foreach (VoceFuoriTema v in Voci)
                    if (v.Chiave == "conti") return v;
            }

            // Vince la voce con la parola più lunga che ci sta dentro.
            VoceFuoriTema migliore = null;
            // Holds the length of the best word so far. Because the comparison is strict, an
            // earlier winner keeps its place on a tie, so the order of Voci breaks ties. For
            // example, "che tempo fa per la partita" contains "che tempo fa" (12 characters,
            // meteo) and "partita" (7, sport), so meteo wins.
            int maglia = 0;
            foreach (VoceFuoriTema v in Voci)
                foreach (string parola in v.Parole)
                    if (fraseNormalizzata.Contains(parola, StringComparison.Ordinal)
                        && parola.Length > maglia) { migliore = v; maglia = parola.Length; }
            // Null when no word of any entry is contained in the phrase.
            return migliore;
        }

        /// <summary>
        /// The order matters: it breaks ties between words of equal length, and the "conti" lookup
        /// takes the first entry with that key.
        /// </summary>
        public static readonly VoceFuoriTema[] Voci = new[]
        {
        new VoceFuoriTema("meteo",
            new[] { "che tempo fa", "tempo fa domani", "meteo", "previsioni", "piove",
                    "che tempo fara", "domani piove", "weather", "fa freddo domani" },
            Loc.T("Il meteo non lo conosco: guardo solo dentro questo computer.",
                  "I don't know the weather: I only look inside this computer.")),

        new VoceFuoriTema("conti",
            new[] { "radice quadrata", "radice cubica", "logaritmo", "seno di", "coseno di",
                    "fattoriale", "derivata", "integrale", "equazione", "espressione algebrica" },
            Loc.T("Questo conto non lo so fare: mi fermo alle quattro operazioni, alle percentuali e alle potenze. Per il resto su Windows c'è la Calcolatrice, nel menu Start.",
                  "This one I can't work out: I stop at the four operations, percentages and powers. For anything else Windows has the Calculator, in the Start menu.")),

        new VoceFuoriTema("cucina",
            new[] { "carbonara", "ricetta", "come si cucina", "come si cuoce", "ingredienti",
                    "come si prepara la", "cucinare", "in cucina" },
            Loc.T("Di cucina non so niente. Io mi occupo del tuo computer.",
                  "I know nothing about cooking. I look after your computer.")),

        new VoceFuoriTema("sport",
            new[] { "campionato", "chi ha vinto", "partita", "calcio", "la juve", "il milan",
                    "l inter", "formula 1", "mondiali", "risultati di ieri" },
            Loc.T("Di sport non so niente. Io mi occupo del tuo computer.",
                  "I know nothing about sport. I look after your computer.")),

        new VoceFuoriTema("salute",
            new[] { "mi fa male", "ho mal di", "mal di testa", "ho la febbre", "sto male",
                    "medicina", "dal medico", "mi gira la testa", "non mi sento bene" },
            Loc.T("Su questo non ti so aiutare: per come stai, senti un medico.",
                  "I can't help with this: for how you're feeling, see a doctor.")),

        new VoceFuoriTema("scrivere",
            new[] { "scrivimi una mail", "scrivi una mail", "scrivimi un testo", "scrivi un testo",
                    "scrivimi una lettera", "scrivi una lettera", "fammi un tema",
                    "scrivimi un messaggio", "traducimi", "riassumimi" },
            Loc.T("Testi non ne scrivo: dico solo quello che misuro su questo computer.",
                  "I don't write text: I only say what I measure on this computer.")),

        new VoceFuoriTema("comprare",
            new[] { "quanto costa una macchina", "quanto costa una casa", "quanto costa un",
                    "conviene comprare", "dove compro", "che macchina", "prezzo di mercato" },
            Loc.T("Sui prezzi delle cose non so niente: so dire solo i numeri di questo computer.",
                  "I know nothing about prices: the only numbers I know are this computer's.")),

        new VoceFuoriTema("chiacchiere",
            new[] { "barzelletta", "raccontami una storia", "una poesia",
                    "fammi ridere", "dimmi qualcosa di bello", "cantami", "indovinello",
                    "come stai" },
            Loc.T("Chiacchiere e barzellette non sono il mio campo: guardo solo questo computer.",
                  "Small talk and jokes aren't my field: I only look at this computer.")),

        new VoceFuoriTema("mondo",
            new[] { "la capitale", "qual e la capitale", "quanti abitanti", "in che anno",
                    "chi ha inventato", "chi ha scritto", "chi era", "chi e stato",
                    "che lingua si parla", "quanti chilometri", "quanto e alta la",
                    "quando e nato", "quando e morto", "in che continente",
                    "che moneta si usa" },
            Loc.T("Questa è cultura generale, e qui dentro non c'è: c'è solo quello che misuro su questo computer.",
                  "That's general knowledge, and there's none in here: only what I measure on this computer.")),

        new VoceFuoriTema("notizie",
            new[] { "che notizie", "cosa succede nel mondo", "telegiornale", "le news",
                    "chi e il presidente", "che ore sono", "che giorno e oggi" },
            Loc.T("Di quello che succede fuori non so niente: lavoro solo su questo computer e non cerco niente su internet.",
                  "I know nothing about what goes on outside: I only work on this computer and I don't look anything up on the internet.")),
        };
    }
}
