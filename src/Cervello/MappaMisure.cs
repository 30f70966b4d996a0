/*
 * Recognizes which system measurement a normalized phrase asks about (memory, disk space,
 * temperature, startup programs, errors, internet speed and so on) and returns the matching
 * VoceMisura with its Misure value. Riconosci needs a question formula plus one of an entry's
 * words. The memory, cpu, space and battery entries also need a 'right now' signal. The first
 * matching entry in Misurabili wins, so table order decides overlaps. RiconosciTutte splits the
 * phrase on Separatori and reruns the private Riconosci on each piece, carrying over the formula
 * and the now signal seen in the whole phrase.
 */
using System;
using System.Collections.Generic;

namespace BraleTra.Cervello
{
    /// <summary>
    /// One recognizable measurement: a key, the Misure value naming which readings it needs, the
    /// words that name it, and whether the phrase must also carry a now signal. The constructor
    /// replaces a null word list with an empty array, so Contiene can loop over it.
    /// </summary>
    public sealed class VoceMisura
    {
        /// <summary>
        /// Misure values can be combined with |, as the temperature entry combines Consumi and
        /// Temperatura.
        /// </summary>
        public Misure Sensore;
        /// <summary>
        /// When true, Riconosci accepts the entry only if the phrase, or the whole phrase it was
        /// split from, contains one of the SegnaliDiAdesso.
        /// </summary>
        public bool VuoleUnSegnaleDiAdesso;
        public string Chiave = "";
        public string[] Parole = new string[0];

        public VoceMisura(string chiave, Misure sensore, string[] parole, bool vuoleSegnale = false)
        {
            Chiave = chiave;
            Sensore = sensore;
            Parole = parole ?? new string[0];
            VuoleUnSegnaleDiAdesso = vuoleSegnale;
        }
    }

    /// <summary>
    /// Holds only static tables and recognizers and keeps no state. Misurabili is readonly only as
    /// a reference; the fields of its entries can still be assigned.
    /// </summary>
    internal static class MappaMisure
    {
        /// <summary>
        /// Quale misura chiede la frase, o null. Servono DUE cose insieme: che ci sia una FORMULA DI
        /// DOMANDA ("quanto", "quali", "dimmi") e la parola della misura. Per le misure che vogliono
        /// l'istante ("ram", "cpu", "spazio", "batteria") la frase deve dire anche un segnale di adesso.
        /// </summary>
        public static VoceMisura Riconosci(string fraseNormalizzata)
        {
            // Public entry point: neither the formula nor the now signal is assumed, so the phrase
            // must carry each one itself where it is needed.
            return Riconosci(fraseNormalizzata, false, false);
        }

        /// <summary>
        /// The two flags let RiconosciTutte test a split piece as if it still had the formula and
        /// now signal of the whole phrase. For example, 'disco libero' cut from 'quanta ram e disco
        /// libero' has no 'quanta' of its own.
        /// </summary>
        private static VoceMisura Riconosci(string fraseNormalizzata, bool formulaGiaVista, bool adessoGiaVisto)
        {
            // Blank input is rejected before any list is searched.
            if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return null;
            // Phrases with a Lessico.ChiedonoIlRecuperabile word, or accepted by
            // MotoreIntenti.ChiedeQuantoSiPuoLiberare, yield no measurement whatever words they
            // contain. These checks also run on every split piece.
            if (Contiene(fraseNormalizzata, Lessico.ChiedonoIlRecuperabile)) return null;
            if (MotoreIntenti.ChiedeQuantoSiPuoLiberare(fraseNormalizzata)) return null;
            // Without a question formula, either its own or carried over, the phrase is not a
            // measurement request: 'la ram libera' alone returns null.
            if (!formulaGiaVista && !Contiene(fraseNormalizzata, FormuleDiDomanda)) return null;
            // Computed once for the whole loop; it only matters for entries flagged
            // VuoleUnSegnaleDiAdesso.
            bool siNecessitaDiAdesso = adessoGiaVisto || Contiene(fraseNormalizzata, SegnaliDiAdesso);
            // ParoleDellaTemperatura is wider than the temperature entry's own words. So 'quanto e
            // calda la cpu adesso' contains 'cald' and skips the cpu entry, but matches no
            // temperature word either, and the loop finds nothing rather than returning a load
            // reading.
            bool chiedeLaTemperatura = Contiene(fraseNormalizzata, ParoleDellaTemperatura);
            // Entries are tried in Misurabili order and the first match returns, not the longest:
            // 'quanto consuma la cpu' hits 'consum' in the consumi entry before the cpu entry is
            // reached.
            foreach (var voce in Misurabili)
            {
                // Se la frase parla di temperatura, "cpu" non chiede il carico del processore.
                if (voce.Chiave == "cpu" && chiedeLaTemperatura) continue;
                // Flagged entries also need the now signal. 'quanto e grande il disco' names
                // 'disco' but has no signal, so the space entry is passed over.
                if (Contiene(fraseNormalizzata, voce.Parole)
                    && (!voce.VuoleUnSegnaleDiAdesso || siNecessitaDiAdesso)) return voce;
            }
            // No entry matched, or each match lacked the now signal it needed.
            return null;
        }

        /// <summary>
        /// Tutte le misure che la frase chiede INSIEME ("quanta ram e quanto disco"): si spezza la frase
        /// e si tiene l'elenco solo se i pezzi danno almeno due misure diverse; altrimenti resta la
        /// misura della frase intera.
        /// </summary>
        public static List<VoceMisura> RiconosciTutte(string fraseNormalizzata)
        {
            // Stays empty when the whole phrase names no measurement; otherwise it is returned
            // only holding that single result.
            var trovate = new List<VoceMisura>();
            // The whole phrase is checked first, so a phrase that fails there is never split, even
            // if one piece alone would match.
            var prima = Riconosci(fraseNormalizzata);
            if (prima == null) return trovate;
            var pezzi = Spezza(fraseNormalizzata);
            // One piece means no separator split the phrase, so the single result is used.
            if (pezzi.Count >= 2)
            {
                // Formula and now signal are read from the whole phrase and handed to each piece,
                // so a later piece without its own 'quanto' or 'libero' can still be recognized.
                bool formulaVista = Contiene(fraseNormalizzata, FormuleDiDomanda);
                bool adessoVisto = Contiene(fraseNormalizzata, SegnaliDiAdesso);
                var nellOrdine = new List<VoceMisura>();
                foreach (var pezzo in pezzi)
                {
                    // Each piece still goes through the exclusion checks and the first-match rule
                    // of the private Riconosci; pieces that match nothing are skipped.
                    var voce = Riconosci(pezzo, formulaVista, adessoVisto);
                    if (voce == null) continue;
                    // Duplicate keys are dropped and the first position is kept.
                    bool gia = false;
                    foreach (var v in nellOrdine)
                        if (v.Chiave == voce.Chiave) { gia = true; break; }
                    if (!gia) nellOrdine.Add(voce);
                }
                // Only two or more distinct keys replace the single result. 'quanta ram e quanto
                // disco libero' splits into 'quanta ram' and 'quanto disco libero' and gives
                // memoria then spazio. 'quanta ram libera e quanta memoria usata' yields memoria
                // twice, keeps one, and falls back.
                if (nellOrdine.Count >= 2) return nellOrdine;
            }
            // Fallback: the measurement of the whole phrase, as a one-element list.
            trovate.Add(prima);
            return trovate;
        }

        /// <summary>
        /// Le parti di una frase collegate dai <see cref="Separatori"/>. Un separatore all'inizio o in
        /// fondo non spezza.
        /// </summary>
        private static List<string> Spezza(string testo)
        {
            // Separators are applied one after another in Separatori order, each one splitting
            // every piece produced so far.
            var pezzi = new List<string> { testo };
            foreach (var sep in Separatori)
            {
                var nuovi = new List<string>();
                foreach (var pezzo in pezzi)
                {
                    var resto = pezzo;
                    while (true)
                    {
                        int p = resto.IndexOf(sep, StringComparison.Ordinal);
                        // p <= 0 stops at a separator at the very start, and p + length >=
                        // resto.Length stops at one at the very end. In both cases what remains is
                        // kept as one piece.
                        if (p <= 0 || p + sep.Length >= resto.Length) break;
                        // With ' e ', 'quanta ram e quanto disco' gives 'quanta ram' and goes on
                        // with 'quanto disco'. That part has no further separator and is added
                        // whole after the loop.
                        nuovi.Add(resto.Substring(0, p));
                        resto = resto.Substring(p + sep.Length);
                    }
                    nuovi.Add(resto);
                }
                pezzi = nuovi;
            }
            // The separator text itself is dropped; each piece keeps only the words on its side.
            return pezzi;
        }

        /// <summary>La frase CHIEDE un numero: contiene una formula di domanda.</summary>
        public static bool ChiedeUnNumero(string fraseNormalizzata)
        {
            // Blank text asks for nothing.
            if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return false;
            // Only the formula is checked; unlike Riconosci, no measurement word is needed.
            return Contiene(fraseNormalizzata, FormuleDiDomanda);
        }

        /// <summary>
        /// Keys in Misurabili order, in a new list each call, so a caller can change it without
        /// touching the table.
        /// </summary>
        public static List<string> Chiavi()
        {
            var chiavi = new List<string>();
            foreach (var voce in Misurabili) chiavi.Add(voce.Chiave);
            return chiavi;
        }

        /// <summary>
        /// True as soon as any non-empty piece matches. Under the left-boundary rule 'ram' is not
        /// found in 'programma', because a 'g' comes before it, while 'consum', longer than three
        /// letters, is found anywhere.
        /// </summary>
        private static bool Contiene(string frase, string[] pezzi)
        {
            foreach (var pezzo in pezzi)
                // Le parole brevi e senza spazio sono radici: vogliono il CONFINE DI SINISTRA. Le
                // espressioni (con spazio) e le parole lunghe si cercano ovunque nella frase.
                if (!string.IsNullOrEmpty(pezzo) && (pezzo.Length > 3 || pezzo.Contains(' ')
                    ? frase.Contains(pezzo, StringComparison.Ordinal)
                    : InizioDiParola(frase, pezzo)))
                    return true;
            return false;
        }

        /// <summary>La parola cerca il suo confine di SINISTRA: o è l'inizio della frase, o il carattere prima non è una lettera.</summary>
        internal static bool InizioDiParola(string frase, string parola)
        {
            // Scans each occurrence in turn. In 'programma ram', 'ram' is first found at index 4
            // after the letter 'g', then the search resumes at 5 and finds it at 10 after a space,
            // so the result is true. Only the left side is tested, so 'ram' also matches the start
            // of 'ramo'.
            int p = 0;
            while (true)
            {
                int q = frase.IndexOf(parola, p, StringComparison.Ordinal);
                if (q < 0) return false;
                // Any non-letter counts as a boundary, digits included, so 'gb' is found in '8gb'
                // but not in 'rgb'.
                if (q == 0 || !char.IsLetter(frase[q - 1])) return true;
                // Moving just one past the rejected hit means no later occurrence is skipped.
                p = q + 1;
            }
        }

        /// <summary>
        /// Three-letter entries such as 'chi' get only the left-boundary test, so they also match
        /// the start of longer words like 'chiudi'. Entries with a space or more than three letters
        /// are plain substrings.
        /// </summary>
        private static readonly string[] FormuleDiDomanda =
        {
            "quanto", "quanta", "quanti", "quante", "qual e", "quale", "quali", "che temperatura",
            "che gradi", "com e", "come sta", "come e messo", "mi dici", "dimmi", "sai dirmi", "sai se",
            "mi sai dire", "fammi vedere", "mostrami", "controlla", "verifica", "che ne pensi",
            "misura la velocita", "misurami la velocita", "fai uno speed test", "fai lo speed test",
            "how fast", "test the speed", "measure the speed",
            "elenca", "elencami", "lista", "i nomi", "nomi dei", "che programmi", "storico di",
            "storico dei", "storico degli", "storico delle", "cronologia di", "cronologia dei",
            "cronologia degli", "cronologia delle", "che processi", "che file", "che roba", "che cosa",
            "che errori", "e attivo", "e attivato", "risulta", "c e qualcosa", "c e",
            "ci sono", "cosa", "chi",
            "how much", "how many", "what s the", "whats the", "what is the", "show me", "tell me",
            "do i have", "is there", "are there", "check the", "what starts", "what runs",
            "which programs", "which apps", "what should",
        };

        /// <summary>
        /// Used only to keep the cpu entry from answering; it is wider than the temperature entry's
        /// own words.
        /// </summary>
        private static readonly string[] ParoleDellaTemperatura =
        {
            "cald", "gradi", "temperatur", "scald", "scott", "bollent", "surriscald", "hot", "degrees",
        };

        /// <summary>
        /// Entries padded with spaces need those spaces in the phrase. ' usa ' needs a space on
        /// both sides and ' lavora' one before, so 'usa' as the first or last word does not count.
        /// </summary>
        private static readonly string[] SegnaliDiAdesso =
        {
            "liber", "occupat", "usat", "in uso", "adesso", "in questo momento", "consuma",
            "sta consumando", "resta", "restano", "rimane", "rimangono", "disponibil",
            "sta girando", "sta usando", "al momento",
            "occupa", "sta occupando", "mangia", "sta mangiando", "divora",
            "free", "used", "in use", "left", "remaining", "available", "right now", "currently",
            "usand", "consumand",
            "ne uso", "ram uso", "memoria uso", "spazio uso", "disco uso", "batteria uso",
            "ne consumo", "ram consumo", "memoria consumo", " usa ", " usano ", "memoria usa", "ram usa",
            "cpu usa", "processore usa",
            "caric", "impegnat", " lavora", "al 100", "al cento", "percentual",
        };

        /// <summary>
        /// Order matters because Riconosci returns the first match. The long specific phrases come
        /// before the generic memoria, cpu and spazio entries, which also need a now signal.
        /// 'sospetti' and 'avvio-elenco' share Misure.Sospetti but keep separate keys, and the
        /// internet speed entry carries Misure.Nessuna.
        /// </summary>
        public static readonly VoceMisura[] Misurabili =
        {
            new VoceMisura("accensione", Misure.Accensione, new[] { "rallenta l accension", "rallenta l avvio",
                "rallenta all avvio", "rallenta all accension", "ci mette ad accender", "ci mette ad avviar",
                "tempo di accension", "tempo di avvio", "secondi per accender", "secondi ad accender", "lento ad accender",
                "lenta l accension", "conto dell accension", "pesa sull accension", "pesa sull avvio",
                "durata dell accension" }),
            new VoceMisura("temperatura", Misure.Consumi | Misure.Temperatura, new[] { "temperatur", "gradi", "scalda", "ventol", "quanto scotta" }),
            new VoceMisura("attivazione", Misure.Attivazione, new[] { "windows e attiv", "windows attiv", "attivazione di windows", "licenza di windows",
                "attiva windows", "windows non e attiv" }),
            new VoceMisura("periferiche", Misure.Periferiche, new[] { "perifer", "dispositiv", "gestione disposit" }),
            new VoceMisura("servizi", Misure.Servizi, new[] { "servizi fermi", "servizio fermo", "servizi sono fermi", "servizi di windows",
                "servizio di windows", "servizi bloccati", "servizi sono bloccati", "servizi che non partono",
                "servizi non partono", "coda di stampa", "spooler", "windows services", "stopped services" }),
            new VoceMisura("crash", Misure.Crash, new[] { "si blocca spesso", "si chiude da solo",
                "quante volte si e chiuso", "crash", "quante volte si e bloccato", "storico dei blocchi" }),
            new VoceMisura("sospetti", Misure.Sospetti, new[] { "notific", "pubblicit", "popup", "pop up", "parte da solo",
                "avvio automatico", "roba che parte" }),
            new VoceMisura("avvio-elenco", Misure.Sospetti, new[] { "rallentano l avvio", "rallentano all avvio",
                "rallenta l avvio del", "quali programmi partono", "quali processi partono", "che programmi partono",
                "che processi partono", "che programmi si avviano", "che programmi partono con windows",
                "quali programmi si avviano", "quali processi si avviano", "quali programmi rallentano",
                "quali processi rallentano", "elenco dei programmi all avvio", "nomi dei programmi all avvio",
                "lista dei programmi all avvio", "elencami i programmi all avvio", "togliere dall avvio", "posso togliere dall avvio",
                "togliere dall accension", "disattivare all avvio", "posso disattivare all avvio", "disattivare dall avvio",
                "quali si avviano con windows", "quali partono con windows",
                "cosa parte all avvio", "cosa si avvia all avvio", "cosa parte con windows", "cosa parte insieme a windows",
                "cosa si avvia con windows", "cosa parte quando accendo", "che roba parte all avvio", "cosa si avvia",
                "cosa parte quando accendo", "che roba parte all avvio", "cosa si avvia", "quanti programmi partono",
                "quanti processi partono", "quanti programmi si avviano", "quanti partono all avvio", "quanti partono con windows",
                "quanti ne partono", "quanti programmi partono con windows", "quanti programmi partono all avvio", "cosa parte assieme",
                "cosa si avvia assieme", "parte assieme a windows", "quali partono assieme", "quanti partono assieme", "che parte assieme",
                "cosa si accende all accension", "cosa si accende quando accendo", "cosa si accende da solo",
                "che si accende all accension", "programmi che si avviano da soli", "programmi si avviano da soli", "si avviano da soli", "partono da soli con windows" }),
            new VoceMisura("errori-elenco", Misure.Errori, new[] { "quali errori", "che errori", "quanti errori",
                "elenco degli errori", "elenca gli errori", "elencami gli errori", "lista degli errori", "nomi degli errori",
                "errori ci sono stati", "errori ci sono", "errori ha registrato", "errori registrati", "errori di windows",
                "ci sono errori", "sono stati errori", "c e qualche errore", "cosa c e nel registro", "cosa dice il registro eventi",
                "which errors", "what errors", "how many errors", "list the errors", "are there any errors", "any errors",
                "do i have any errors", "do i have errors", "were there any errors", "show me the errors",
                "what errors do i have", "are there errors" }),
            new VoceMisura("consumi", Misure.Consumi, new[] { "consum", "sta girando", "processi piu pesant", "usa la cpu",
                "usando la cpu", "usa piu memoria", "usa la memoria", "usando la memoria", "chi sta lavorando",
                "chi sta usando", "occupa la cpu", "programma mi rallenta", "programmi mi rallentano", "programma sta rallentando",
                "programmi stanno rallentando", "cosa mi rallenta adesso", "chi mi rallenta", "chi sta rallentando",
                "processi che consuma", "programmi che consuma", "processi attiv", "processi sono attiv",
                "programmi sono attiv", "processi ci sono", "gira adesso", "cosa gira", "chi gira", "che gira adesso",
                "girando adesso", "in esecuzion", "sono in esecuzion",
                "processes are running", "processes running", "processes are open", "programs are running", "apps are running",
                "processes are there",
                "processi girano", "processi stanno girando", "processi sono aperti", "programmi sono aperti",
                "processi sono in esecuzion", "processi in esecuzion", "programmi in esecuzion",
                "programmi aperti", "processi posso chiudere", "chiudere per ridurre", "ridurre il lavoro",
                "meno lavoro alla cpu", "lavoro della cpu", "carico della cpu", "roba che gira", "che gira adesso",
                "nomi dei process",
                "processi posso terminare", "programmi posso chiudere", "programmi posso terminare", "app posso chiudere",
                "processi da chiudere", "programmi da chiudere", "app da chiudere", "processi da terminare",
                "sfoltire i process", "alleggerire la cpu", "alleggerire il processore", "sgravare la cpu",
                "meno carico alla cpu", "meno carico sulla cpu",
                "mangia la ram", "mangia la memoria",
                "mangia la cpu", "mangia le risorse", "occupa la memoria", "occupa la ram", "occupa il processore",
                "divora la ram", "divora la memoria", "si mangia il pc", "si mangia tutto",
                "chi lavora di piu", "cosa lavora di piu",
            }),
            new VoceMisura("memoria", Misure.Consumi, new[] { "ram", "memoria" }, true),
            new VoceMisura("cpu", Misure.Consumi, new[] { "cpu", "processore" }, true),
            new VoceMisura("spazio", Misure.Spazio, new[] { "spazio", "disco", "giga", "gb" }, true),
            new VoceMisura("batteria", Misure.Batteria, new[] { "batteri" }, true),
            new VoceMisura("velocita-internet", Misure.Nessuna, new[] { "velocita di internet", "velocita internet",
                "velocita della connessione", "velocita della rete", "velocita della linea", "velocita di connessione",
                "veloce e internet", "veloce va internet", "quanto va internet", "speed test", "speedtest", "internet speed",
                "connection speed", "fast is my internet", "fast is the internet" }),
        };

        /// <summary>
        /// Tried in this order so compound separators are removed before the bare ' e ' and ' poi
        /// ': 'quanta ram e anche disco' becomes 'quanta ram' and 'disco', not 'anche disco'. ' e '
        /// also cuts 'qual e la temperatura' into 'qual' and 'la temperatura'. That split is
        /// discarded because only one measurement comes out of it.
        /// </summary>
        private static readonly string[] Separatori = { " e anche ", " e poi ", " e pure ", " poi ", " e ", ", ", " ma anche " };
    }
}
