using System;
using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Le domande sul passato: sono domande su numeri del computer di prima. Quando c'è una misura
    /// salvata dal passato, si risponde con il confronto vero; quando non c'è, lo si dice, invece di
    /// restituire il numero di adesso facendolo passare per un confronto.
    /// </summary>
    public sealed class DomandaSulPassato
    {
        /// <summary>La misura di cui si vuole il commento, se c'è dentro la domanda; vuota se la domanda
        /// vale per tutte le misure.</summary>
        public string Misura = "";
    }

    /// <summary>
    /// Recognition needs a time expression first; the measure and the number form are only checked
    /// after that.
    /// </summary>
    internal static class IlPassato
    {
        // Le espressioni che dicono "prima invece di adesso", anche scritte come le scrive chi parla senza
        // punteggiatura. Se non c'è neanche una di queste, la frase non è una domanda sul passato.
        private static readonly string[] EspressioniDiTempo = {
            "un mese fa", "mese scorso", "settimana scorsa", "settimane fa", "mesi fa", "giorni fa",
            "l ultima volta", "ultima volta", "in passato", "tempo fa", "di prima", "rispetto a prima",
            "com era", "come era", "prima era", "era meglio", "era peggio",
            "prima avevo", "avevo prima", "partivano prima", "partivano all avvio", "partivano",
            "andava prima", "scaldava", "scaldava prima", "all inizio", "quando l ho comprato",
            "quando era nuovo", "l anno scorso" };

        /// <summary>
        /// Used only when no measure word is found, to accept generic questions like "quanto era
        /// prima".
        /// </summary>
        private static readonly string[] FormeDaNumero =
            { "quanto", "quanta", "quanti", "quante", "qual era", "quale era", "quant era" };

        // misura, etichetta, unità, chiave di oggi, chiave di prima, se il numero più alto è meglio
        private static (string misura, string etichetta, string unita, string oggi, string prima, bool piuAltoEMeglio)[] Tabella => new[] {
            ("spazio", Loc.T("spazio libero sul disco", "free disk space"), "%", "spazio.percento-libero", "spazio.percento-libero-prima", true),
            ("salute", Loc.T("punteggio di salute", "health score"), "", "salute.punteggio", "salute.punteggio-prima", true),
            ("avvio", Loc.T("programmi che partono da soli", "programs that start on their own"), "", "avvio.programmi", "avvio.programmi-prima", false),
            ("temperatura", Loc.T("temperatura del processore", "processor temperature"), Loc.T("gradi", "degrees"), "temperatura.cpu", "temperatura.cpu-prima", false),
            ("errori", Loc.T("errori nel registro di Windows", "errors in the Windows log"), "", "errori.settimana", "errori.settimana-prima", false),
            ("batteria", Loc.T("salute della batteria", "battery health"), "%", "batteria.salute", "batteria.salute-prima", true),
            ("programmi", Loc.T("programmi installati", "installed programs"), "", "programmi.installati", "programmi.installati-prima", false),
        };

        // Le misure e le parole che le riconoscono nella domanda; vince la prima che compare.
        private static readonly (string misura, string[] parole)[] LeMisure = {
            ("avvio", new[]{"avvio","accension","partivano","partono","parte da sol","si accende"}),
            ("temperatura", new[]{"temperatur","gradi","scaldav","scalda","ventol"}),
            ("batteria", new[]{"batteria","autonomia"}),
            ("errori", new[]{"errori","blocchi","si bloccava","crash","piantav"}),
            ("salute", new[]{"salute","punteggio","stato di salute"}),
            ("spazio", new[]{"spazio","gb liber","disco pieno","posto sul disco","spazio libero"}),
            ("programmi", new[]{"programmi installat","installat","programmi sul pc"}),
        };

        /// <summary>
        /// Restituisce la domanda se nella frase si parla del passato e di una delle misure, oppure del
        /// passato con una forma da numero ("quanto", "qual era"). Altrimenti restituisce <c>null</c>.
        /// </summary>
        public static DomandaSulPassato Riconosci(string fraseNormalizzata)
        {
            // Blank input is never a question about the past, and Contains would throw on null.
            if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return null;
            string t = fraseNormalizzata;

            // Ordinal matching: the phrase is expected already normalised, without apostrophes ("l
            // ultima volta").
            if (!Contiene(t, EspressioniDiTempo)) return null;

            // Empty means "all measures", and it is also the value passed to Confronti for that
            // case.
            string misuraTrovata = "";
            // LeMisure is scanned in order and stops at the first hit, so "avvio" beats
            // "programmi" in a phrase that holds both.
            foreach (var (misura, parole) in LeMisure)
                if (Contiene(t, parole)) { misuraTrovata = misura; break; }

            // Senza una misura precisa serve almeno una forma da numero: allora la domanda vale per tutte.
            if (misuraTrovata.Length == 0 && !Contiene(t, FormeDaNumero)) return null;

            // Misura is always a key from LeMisure or empty, the same keys used in Tabella.
            return new DomandaSulPassato { Misura = misuraTrovata };
        }

        /// <summary>
        /// One row of the comparison; CeIlPassato and CeAdesso say which of Prima and Adesso are
        /// real readings.
        /// </summary>
        public sealed class Confronto
        {
            public string Misura = "";
            public string Etichetta = "";
            public string Unita = "";
            /// <summary>
            /// If CeAdesso is false this holds whatever StatoPc.Valore returns for an unmeasured
            /// key, not a reading.
            /// </summary>
            public double Adesso;
            /// <summary>
            /// Same as Adesso: meaningful only when CeIlPassato is true.
            /// </summary>
            public double Prima;
            public bool CeIlPassato;
            public bool CeAdesso;
            // true se il numero più alto è meglio (spazio, salute, batteria); false se è peggio
            // (avvio, temperatura, errori, programmi installati).
            public bool PiuAltoEMeglio;
        }

        /// <summary>
        /// Lo stato di oggi e quello del passato per le misure salvate. Senza una misura chiesta entrano
        /// solo quelle che hanno entrambi i numeri; con una misura chiesta entra anche se ce n'è uno solo.
        /// </summary>
        public static List<Confronto> Confronti(StatoPc stato, string misura)
        {
            // An empty list, never null, is returned for a null state or when nothing matches.
            var v = new List<Confronto>();
            if (stato == null) return v;

            foreach (var riga in Tabella)
            {
                // Requires a non-null misura; an unknown measure name simply yields an empty list.
                if (misura.Length > 0 && riga.misura != misura) continue;
                bool ceP = stato.Misurato(riga.prima), ceA = stato.Misurato(riga.oggi);
                // A row with neither value is always left out, even when that measure was asked
                // for.
                if (!ceP && !ceA) continue;
                // Without a specific measure only complete pairs enter, so a general answer never
                // shows a one-sided comparison.
                if (misura.Length == 0 && !(ceP && ceA)) continue;
                v.Add(new Confronto { Misura = riga.misura, Etichetta = riga.etichetta, Unita = riga.unita,
                    Adesso = stato.Valore(riga.oggi), Prima = stato.Valore(riga.prima),
                    CeIlPassato = ceP, CeAdesso = ceA, PiuAltoEMeglio = riga.piuAltoEMeglio });
            }
            return v;
        }

        /// <summary>Da quanti giorni c'è memoria di questo computer, se c'è. Zero vuol dire adesso o niente.</summary>
        public static int GiorniIndietro(StatoPc stato)
        {
            // The day count is read only if it was measured; otherwise zero.
            if (stato == null || !stato.Misurato("confronto.giorni")) return 0;
            // Rounded to the nearest whole day, e.g. 29.6 becomes 30.
            return (int)Math.Round(stato.Valore("confronto.giorni"));
        }

        private static bool Contiene(string t, string[] pezzi)
        {
            // True on the first piece found; an empty array gives false.
            foreach (string p in pezzi) if (t.Contains(p, StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
