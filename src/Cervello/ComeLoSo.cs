#nullable enable

namespace BraleTra.Cervello
{
    // Quando l'utente chiede COME lo sai, oppure mette in dubbio il numero,
    // oppure vuole la versione corta: qui.
    public sealed class DomandaSulRagionamento
    {
        /// <summary>
        /// Set for a question about the source. Riconosci also sets it when the user only doubts
        /// the answer.
        /// </summary>
        public bool ChiedeLaFonte;      // "come fai a saperlo"
        public bool MetteInDubbio;      // "sei sicuro", "secondo me sbagli"
        public bool VuoleLaVersioneCorta; // "in parole povere", "troppo lungo"
    }

    /// <summary>
    /// Matches whole phrases as substrings of the normalized text. The short-version request takes
    /// priority over the other two kinds.
    /// </summary>
    internal static class ComeLoSo
    {
        // Le frasi intere, non le parole sciolte: "sicuro" da solo prenderebbe
        // anche la domanda sulla memoria sicura.
        private static readonly string[] ChiedonoLaFonte = new[]
        {
            "come fai a saperlo", "come fai a sapere", "come lo sai", "come lo sapevi",
            "da dove viene questo numero", "da dove viene il numero", "da dove viene questo dato",
            "da dove lo prendi", "da dove li prendi",
            "dove l hai letto", "dove lo leggi",
            "su cosa ti basi", "in base a cosa", "su che base",
            "come l hai misurato", "come l hai calcolato", "come lo hai misurato",
            "chi te l ha detto", "perche me lo dici", "perche lo dici", "come mai me lo dici",
            "quando l hai guardato", "quando l hai misurato", "quando lo hai guardato",
            "con cosa lo misuri", "come lo misuri", "e un dato vero",
            "how do you know", "how do you know that", "where did you get that",
            "how did you measure it", "is that real", "says who",
        };

        /// <summary>
        /// Doubt phrases. Matching any of them alone still yields a source request, with
        /// MetteInDubbio also set.
        /// </summary>
        private static readonly string[] MettonoInDubbio = new[]
        {
            "sei sicuro", "ne sei sicuro", "sicuro sicuro", "e se ti sbagli",
            "e se sbagli", "puoi sbagliare", "ti sbagli", "non ci credo", "secondo me sbagli",
            "non e vero", "sara vero", "davvero e cosi", "ma e vero",
            "are you sure", "are you certain", "is that right", "i dont believe it",
            "you might be wrong", "what if youre wrong",
        };

        /// <summary>
        /// Requests for a simpler or shorter answer. These win over every other kind.
        /// </summary>
        private static readonly string[] VoglionoLaVersioneCorta = new[]
        {
            "in parole povere", "in parole semplici", "piu semplice", "piu facile",
            "non ho capito la risposta", "non ho capito niente", "non ci ho capito niente",
            "me lo spieghi meglio", "spiegamelo meglio", "spiegati meglio",
            "puoi rispiegarmelo", "in breve", "in due parole", "riassumi",
            "fammela corta", "troppo lungo",
            "explain it simpler", "explain that simpler", "in simple terms",
            "in plain english", "simpler please", "i didnt understand the answer",
            "i dont understand the answer", "i didnt get any of it", "i understood nothing",
            "make it short", "too long", "sum it up", "explain it again", "say that again simpler",
        };

        // La frase è già normalizzata: niente accenti, minuscolo, punteggiatura
        // tolta. Così le frasi qui sopra sono già nella forma giusta.
        public static DomandaSulRagionamento? Riconosci(string fraseNormalizzata)
        {
            // Null or blank text is treated as no question about the reasoning.
            if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return null;
            string testo = fraseNormalizzata;

            // All three lists are checked before deciding, so the doubt flag can travel with the
            // source answer.
            bool corta = Contiene(testo, VoglionoLaVersioneCorta);
            bool ragione = Contiene(testo, ChiedonoLaFonte);
            bool dubbio = Contiene(testo, MettonoInDubbio);

            // Null tells the caller the phrase is not about the reasoning at all.
            if (!corta && !ragione && !dubbio) return null;

            // Se chiede più cose insieme vince quella di cui ha più bisogno:
            // la versione corta prima di tutto, perché è la più spiazzata.
            if (corta) return new DomandaSulRagionamento { VuoleLaVersioneCorta = true };
            // When the short version was not asked for, ChiedeLaFonte is always true. This holds
            // even when only a doubt phrase matched, for example "sei sicuro" yields both the
            // source flag and the doubt flag.
            return new DomandaSulRagionamento { ChiedeLaFonte = true, MetteInDubbio = dubbio };
        }

        /// <summary>
        /// Ordinal substring test that stops at the first list entry found. A phrase only needs to
        /// contain one entry, for example "ok ma come lo sai" matches "come lo sai".
        /// </summary>
        private static bool Contiene(string t, string[] pezzi)
        {
            foreach (var p in pezzi)
                if (t.Contains(p, System.StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
