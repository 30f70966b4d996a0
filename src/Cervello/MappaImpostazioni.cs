/*
 * Maps a normalized user phrase onto the app's setting entries without changing anything.
 * Riconosci picks the entry whose longest matching word wins. ChiedeLoStato separates a request to
 * view settings from a request to change them. Direzione reads whether the phrase means on or off,
 * and ValoreChiesto picks the value for a choice entry such as theme or language. The entry table
 * is the Voci property, rebuilt as a new array on every read, and every lookup here walks it from
 * the top. Entry words, value words and general words go through Contiene, while state formulas
 * and on/off stems are plain ordinal substring searches; no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using static BraleTra.Helpers.Loc;

namespace BraleTra.Cervello
{
    /// <summary>
    /// SOLO per capire quali impostazioni vuole guardare l'utente e in che direzione vuole
    /// muoverle. NON cambia nulla, non legge e non scrive file.
    /// Una voce è "Scelta" (tema, lingua) o "Interruttore" (le altre): per quella di tipo Scelta serve
    /// SCEGLIERE il valore, non un verbo secco come per un interruttore.
    /// </summary>
    internal static class MappaImpostazioni
    {
        /// <summary>
        /// Stems that mean turning something on, searched as plain ordinal substrings by Direzione.
        /// They are only consulted after every Spegni stem has failed, so 'voglio' can never beat
        /// 'non voglio'.
        /// </summary>
        private static readonly string[] Accendi =
        {
            "attiv", "accend", "abilit", "riattiv", "riaccend", "metti", "voglio", "rimetti", "torna",
        };
        /// <summary>
        /// Stems that mean turning off or removing. They are checked before Accendi, which matters
        /// because several on-stems sit inside them: 'disattiva' contains 'attiv' and 'non voglio'
        /// contains 'voglio', yet both come out as off.
        /// </summary>
        private static readonly string[] Spegni =
        {
            "disattiv", "disabilit", "spegn", "togli", "leva", "basta", "smetti", "non voglio", "non mi",
            "elimin", "zittisc", "silenzi",
        };

        // FORMULE per CHIEDERE lo stato: dentro a una di queste, e con un'impostazione, è chiaro che
        // l'impostazione non va CAMBIATA ma GUARDATA.
        private static readonly string[] FormuleDiStato =
        {
            "sono accesi", "sono accese", "sono attivi", "sono attive", "sono spenti", "sono spente",
            "sono disattivati", "sono disattivate", "sono attivati", "sono attivate",
            "e acceso", "e accesa", "e attivo", "e attiva", "e spento", "e spenta",
            "e disattivat", "e attivat", "e impostat",
            "com e impostat", "come e impostat", "come sono impostat", "come sono messe", "come sono messi",
            "come stanno", "come sono messo", "come e messo", "com e messa", "come e messa",
            "com e messo", "com e messi", "com e messe", "com e regolat", "come e regolat",
            "quali avvisi", "quali flag", "quali impostazioni", "quali interruttori", "quali sono",
            "quale tema", "che tema", "quale lingua", "che lingua",
            "che impostazioni", "che flag", "quanti avvisi", "stato delle impostazioni", "stato dei flag",
            "ho acceso", "ho attivo", "ho attivi",
            "dimmi le impostazioni", "mi dici le impostazioni", "elenco delle impostazioni",
            "lista delle impostazioni", "fammi vedere le impostazioni", "riepilogo delle impostazioni",
        };

        // PAROLE GENERALI: dentro a una formula di stato bastano anche senza un'impostazione precisa.
        private static readonly string[] ParoleGenerali =
        {
            "impostazion", "flag", "interruttor", "opzion", "preferenz", "settaggi", "avvis", "tema",
            "lingua", "notifich",
        };

        /// <summary>Le quattro chiavi che sono avvisi.</summary>
        public static readonly string[] TuttiGliAvvisi =
            { "avviso-spazio", "avviso-backup", "avviso-salute", "avviso-avvio" };
        /// <summary>
        /// Every setting the assistant can talk about, in a fixed order that settles ties in
        /// Riconosci. Each Interruttore entry passes null where a Scelta entry passes its
        /// ValoreScelta list. The word lists are lower case without accents or apostrophes, like
        /// the normalized phrases they are compared with.
        /// </summary>
        public static VoceImpostazione[] Voci
        {
            // Builds a fresh array with new entry objects on each read. An entry kept from an
            // earlier read is therefore a different instance from one found later, and all
            // constructor arguments are evaluated again every time.
            get
            {
                // The four single-alert entries come before the general 'avvisi' entry, whose
                // short stems 'avvis' and 'notific' overlap with them. When both match, Riconosci
                // still picks the single alert because its phrase is longer: 'avviso spazi' (12)
                // beats 'avvis' (5).
                return new[]
                {
                    new VoceImpostazione("avviso-spazio", T("Avviso quando lo spazio sta per finire", "Alert when space is running out"),
                        T("l'avviso sullo spazio", "the space alert"),
                        new[] { "avviso spazi", "avvisi spazi", "avviso disc", "avvisami quando lo spazi" },
                        T("Quando il disco di Windows sta per riempirsi compare un avviso vicino all'orologio.",
                            "When the Windows drive is about to fill up, an alert appears next to the clock."),
                        ConfermaImpostazione.Spegnendola, TipoImpostazione.Interruttore, null, false),
                    new VoceImpostazione("avviso-backup", T("Avviso quando il backup non va", "Alert when the backup isn't working"),
                        T("l'avviso sul backup", "the backup alert"),
                        new[] { "avviso backup", "avvisi backup", "avvisami quando il backup" },
                        T("Quando il backup fallisce o resta fermo troppo a lungo compare un avviso.",
                            "When the backup fails or sits still for too long, an alert appears."),
                        ConfermaImpostazione.Spegnendola, TipoImpostazione.Interruttore, null, false),
                    new VoceImpostazione("avviso-salute", T("Avviso quando la salute del computer cala", "Alert when the computer health drops"),
                        T("l'avviso sulla salute", "the health alert"),
                        new[] { "avviso salut", "avvisi salut", "avvisami quando la salut" },
                        T("Quando il punteggio di salute scende in modo netto compare un avviso.",
                            "When the score drops sharply, an alert appears."),
                        ConfermaImpostazione.Spegnendola, TipoImpostazione.Interruttore, null, false),
                    new VoceImpostazione("avviso-avvio", T("Avviso quando i programmi all'avvio aumentano", "Alert when startup programs increase"),
                        T("l'avviso sull'avvio", "the startup alert"),
                        new[] { "avviso avvio", "avvisi avvio", "avviso accension", "avvisi accension",
                            "avvisami quando i programm" },
                        T("Quando i programmi che partono con Windows aumentano parecchio compare un avviso.",
                            "When the programs that start with Windows grow a lot, an alert appears."),
                        ConfermaImpostazione.Spegnendola, TipoImpostazione.Interruttore, null, false),
                    new VoceImpostazione("avvisi", T("Tutti gli avvisi", "All alerts"), T("gli avvisi", "the alerts"),
                        new[] { "avvis", "notifich", "notific" },
                        T("Gli avvisi che posso accendere e spegnere da qui: spazio, backup, salute e programmi all'avvio. Gli altri si regolano nelle Impostazioni, scheda “Cosa fa da solo”.",
                            "The alerts I can turn on and off from here: space, backup, health and startup programs. The others are set in Settings, on the “What it does on its own” tab."),
                        ConfermaImpostazione.Spegnendola, TipoImpostazione.Interruttore, null, false),
                    new VoceImpostazione("rete-sicurezza", T("Punto di ripristino prima delle rimozioni", "Restore point before removals"),
                        T("il punto di ripristino prima delle rimozioni", "the restore point before removals"),
                        new[] { "rete di sicurezz", "punto di ripristino automatic", "punto prima del", "rete sicurezz" },
                        T("Prima di ogni rimozione delicata BraleTra crea un punto di ripristino di Windows.",
                            "Before every delicate removal BraleTra creates a Windows restore point."),
                        ConfermaImpostazione.Spegnendola, TipoImpostazione.Interruttore, null, false),
                    new VoceImpostazione("avvio-automatico", T("Avvia con Windows", "Start with Windows"),
                        T("l'avvio automatico", "the automatic start"),
                        new[] { "avvia con window", "avvio con window", "avvio automatic", "partire con window", "parta con window", "parte con window",
                            "all avvio di window", "insieme a window" },
                        T("BraleTra parte con Windows e resta vicino all'orologio. Se lo spegni, il backup automatico e gli avvisi non funzionano quando la finestra è chiusa.",
                            "BraleTra starts with Windows and stays next to the clock. If you turn this off, the automatic backup and the alerts don't work while the window is closed."),
                        ConfermaImpostazione.Spegnendola, TipoImpostazione.Interruttore, null, false),
                    new VoceImpostazione("aggiornamenti-automatici", T("Controlla da solo se c'è una versione nuova", "Check on its own for a new version"),
                        T("il controllo automatico degli aggiornamenti", "the automatic update check"),
                        new[] { "controllo automatico degli aggiornament", "aggiornamenti automatic", "controlla gli aggiornamenti da sol",
                            "cerca aggiornament" },
                        T("BraleTra controlla da solo se c'è una versione nuova e lo segnala con un pallino sulla voce Aggiornamenti; il controllo a mano si fa dalla schermata Aggiornamenti.",
                            "BraleTra checks on its own whether there's a new version and shows a dot on the Updates entry; a manual check is done from the Updates screen."),
                        ConfermaImpostazione.Spegnendola, TipoImpostazione.Interruttore, null, false),
                    new VoceImpostazione("controllo-salute-automatico", T("Controllo automatico", "Automatic check"),
                        T("il controllo automatico della salute", "the automatic health check"),
                        new[] { "controllo automatico della salut", "controllo salute automatic", "controllo automatic" },
                        T("Windows esegue da solo, a intervalli, il controllo di salute di BraleTra.",
                            "Windows runs the BraleTra health check on its own, at intervals."),
                        ConfermaImpostazione.Spegnendola, TipoImpostazione.Interruttore, null, false),
                    new VoceImpostazione("pulizia-periodica", T("Pulizia periodica", "Periodic cleanup"),
                        T("la pulizia periodica", "the periodic cleanup"),
                        new[] { "pulizia periodic", "pulizia automatic", "pulizia pianificat", "pulisca da sol" },
                        T("Windows esegue da solo, a intervalli, la pulizia dei file temporanei.",
                            "Windows runs the temporary-file cleanup on its own, at intervals."),
                        ConfermaImpostazione.Sempre, TipoImpostazione.Interruttore, null, false),

                    new VoceImpostazione("statistiche",
                        T("Statistiche anonime di utilizzo", "Anonymous usage statistics"),
                        T("le statistiche anonime", "the anonymous statistics"),
                        new[] { "statistich", "telemetri", "dati anonim", "utilizzo anonim" },
                        T("Se sono accese, escono quali pagine si aprono, quali operazioni partono e che tipo di domande si fanno all'assistente. Non escono nomi di file, testo delle domande o dati personali.",
                            "If they're on, what goes out is which pages open, which operations start and what kind of questions are asked to the assistant. File names, the text of questions and personal data don't go out."),
                        ConfermaImpostazione.Mai, TipoImpostazione.Interruttore, null, false),

                    new VoceImpostazione("rapporti-errore", T("Rapporti d'errore", "Error reports"),
                        T("l'invio dei rapporti d'errore", "the sending of error reports"),
                        new[] { "rapporti di error", "rapporto di error", "segnalazioni di error", "crash report" },
                        T("Quando BraleTra va in errore manda allo sviluppatore il rapporto, con nome utente e percorsi personali già cancellati.",
                            "When BraleTra hits an error it sends the report to the developer, with the user name and the personal paths already wiped."),
                        ConfermaImpostazione.Mai, TipoImpostazione.Interruttore, null, false),

                    new VoceImpostazione("tema", T("Tema", "Theme"), T("il tema", "the theme"),
                        new[] { "tema", "temi", "scur", "chiar", "modalita nott", "dark mode" },
                        T("Cambia subito l'aspetto di BraleTra, senza riavviare.", "Changes the look of BraleTra right away, with no restart."),
                        ConfermaImpostazione.Mai, TipoImpostazione.Scelta,
                        new[]
                        {
                            new ValoreScelta("dark", T("Scuro", "Dark"), new[] { "scur", "nott", "dark", "buio", "ner" }),
                            new ValoreScelta("light", T("Chiaro", "Light"), new[] { "chiar", "giorn", "light", "bianc" }),
                            new ValoreScelta("system", T("Come Windows", "Same as Windows"),
                                new[] { "come windows", "segue windows", "segua windows", "come il sistema",
                                    "same as windows", "follow windows" }),
                        }, false),

                    new VoceImpostazione("lingua", T("Lingua", "Language"), T("la lingua", "the language"),
                        new[] { "lingu", "italian", "ingles", "english" },
                        T("Cambia la lingua di tutta l'app.", "Changes the language of the whole app."),
                        ConfermaImpostazione.Mai, TipoImpostazione.Scelta,
                        new[]
                        {
                            new ValoreScelta("it", "Italiano", new[] { "italian" }),
                            new ValoreScelta("en", "English", new[] { "ingles", "english" }),
                            new ValoreScelta("auto", T("Automatico (italiano su qualunque Windows)", "Automatic (Italian on any Windows)"),
                                new[] { "automatic", "lingua di window" }),
                        }, true),
                };
            }
        }

        /// <summary>
        /// Compares the key against each entry in table order with an exact, case-sensitive ordinal
        /// comparison and returns the first hit. A null, empty or unknown key gives null, so
        /// callers must check the result.
        /// </summary>
        public static VoceImpostazione Trova(string chiave)
        {
            if (string.IsNullOrEmpty(chiave)) return null;
            foreach (var voce in Voci)
                if (string.Equals(voce.Chiave, chiave, StringComparison.Ordinal)) return voce;
            return null;
        }

        /// <summary>
        /// La voce di cui la frase nomina la parola più lunga, o null se non ne nomina nessuna.
        /// </summary>
        public static VoceImpostazione Riconosci(string fraseNormalizzata)
        {
            // Null or empty input recognizes nothing and never builds the table.
            if (string.IsNullOrEmpty(fraseNormalizzata)) return null;
            // The best entry so far and the length of the word that chose it. Starting at 0 lets
            // any non-empty matching word set the first pick.
            VoceImpostazione trovata = null;
            int miglioreLunghezza = 0;
            // If the sentence talks about Windows or Microsoft but never names BraleTra, the
            // statistics entry is skipped. That way "telemetria di windows" doesn't turn into this
            // app's anonymous statistics.
            bool parlaDiWindows = !fraseNormalizzata.Contains("braletra")
                && (fraseNormalizzata.Contains("windows") || fraseNormalizzata.Contains("microsoft"));
            // Each word of each entry is tried, and a match replaces the current pick only when
            // its word is strictly longer, so an equal length keeps the entry met earlier. For
            // 'disattiva l avviso spazio', avviso-spazio sets the length to 12 first, and the
            // later 'avvis' (5) of the avvisi entry cannot replace it.
            foreach (var voce in Voci)
            {
                if (parlaDiWindows && voce.Chiave == "statistiche") continue;
                foreach (var parola in voce.Parole)
                    if (parola.Length > miglioreLunghezza && Contiene(fraseNormalizzata, parola))
                    {
                        trovata = voce;
                        miglioreLunghezza = parola.Length;
                    }
            }
            // Null when no word of any entry matched.
            return trovata;
        }

        /// <summary>
        /// La frase chiede di GUARDARE le impostazioni: una formula di stato insieme a un'impostazione
        /// riconosciuta o a una parola generale.
        /// </summary>
        public static bool ChiedeLoStato(string fraseNormalizzata)
        {
            // Empty input asks for nothing.
            if (string.IsNullOrEmpty(fraseNormalizzata)) return false;
            bool formula = false;
            // State formulas are plain ordinal substrings, not word-start matches, so 'e acceso'
            // is found in 'il tema e acceso'. The first formula found is enough.
            foreach (var f in FormuleDiStato)
                if (fraseNormalizzata.Contains(f, StringComparison.Ordinal)) { formula = true; break; }
            // Without a formula the phrase is not a status request, whatever setting it names;
            // 'spegni il tema' returns false here.
            if (!formula) return false;
            // A recognized entry is enough; otherwise a general word must appear. Example: 'come
            // sono messe le impostazioni' has the formula 'come sono messe' and the general word
            // 'impostazion', so it is true even though no single entry is named.
            if (Riconosci(fraseNormalizzata) != null) return true;
            foreach (var parola in ParoleGenerali)
                if (Contiene(fraseNormalizzata, parola)) return true;
            // A formula with nothing about settings, such as 'quali sono i file grandi', ends here
            // as false.
            return false;
        }

        /// <summary>
        /// Verso: "off" se la frase vuole spegnere/togliere, "on" se vuole accendere/rimettere, "" se non
        /// si capisce. Se compaiono entrambe, vince spegnere: è la richiesta più delicata da non prendere
        /// a caso.
        /// </summary>
        public static string Direzione(string fraseNormalizzata)
        {
            // Empty input gives the empty string, the same result as an undecided phrase.
            if (string.IsNullOrEmpty(fraseNormalizzata)) return "";
            // The first matching off stem returns at once, before any on stem is looked at.
            // Example: 'togli e rimetti il tema' contains 'togli', so it is off even though
            // 'rimetti' is also there.
            foreach (var s in Spegni)
                if (fraseNormalizzata.Contains(s, StringComparison.Ordinal)) return "off";
            // Reached only when no off stem occurs. Substring search lets a stem match inside
            // another word: 'torna' is also found in 'ritorna'.
            foreach (var a in Accendi)
                if (fraseNormalizzata.Contains(a, StringComparison.Ordinal)) return "on";
            // The empty string, not null, marks an undecided direction.
            return "";
        }

        /// <summary>
        /// Quale valore sceglie la frase per una voce di tipo <see cref="TipoImpostazione.Scelta"/>
        /// ("tema scuro" → "dark"): tra i valori della voce prende quello di cui la frase porta UNA
        /// parola, e tra quelli la PIÙ SPECIFICA (più lunga). "" se la frase non sceglie nessun valore.
        /// </summary>
        public static string ValoreChiesto(VoceImpostazione voce, string fraseNormalizzata)
        {
            // Null entries and toggle entries have no values, so they return the empty string
            // before the value list is touched.
            if (voce == null || voce.Tipo != TipoImpostazione.Scelta) return "";
            if (string.IsNullOrEmpty(fraseNormalizzata)) return "";
            // No value yet and length 0. As in Riconosci, a pick is replaced only by a strictly
            // longer matching word, so a tie keeps the value listed first.
            string valore = "";
            int miglioreLunghezza = 0;
            // Example for the theme: in 'tema scuro come windows', 'scur' (4) for dark and 'come
            // windows' (12) for system can both match, and system wins because 12 > 4.
            foreach (var v in voce.Valori)
                foreach (var parola in v.Parole)
                    if (parola.Length > miglioreLunghezza && Contiene(fraseNormalizzata, parola))
                    {
                        valore = v.Valore;
                        miglioreLunghezza = parola.Length;
                    }
            // Empty string when no value word matched; 'cambia il tema' names the entry but none
            // of its values.
            return valore;
        }

        /// <summary>Il nome umano del valore della voce ("dark" → "Scuro"), o il valore stesso se non lo trovi.</summary>
        public static string NomeDelValore(VoceImpostazione voce, string valore)
        {
            // A null entry or an empty value is handed back as given, with null turned into the
            // empty string.
            if (voce == null || string.IsNullOrEmpty(valore)) return valore ?? "";
            // Exact ordinal comparison on the stored value, so 'Dark' does not find 'dark'; an
            // unknown value falls through and is returned unchanged.
            foreach (var v in voce.Valori)
                if (string.Equals(v.Valore, valore, StringComparison.Ordinal)) return v.Nome;
            return valore;
        }

        /// <summary>
        /// The single place where this class matches entry words, value words and general words.
        /// The rule lives in MappaApp.ContieneParolaCheIniziaCon, so changing that method changes
        /// all three.
        /// </summary>
        private static bool Contiene(string frase, string radice)
        {
            return MappaApp.ContieneParolaCheIniziaCon(frase, radice);
        }

        /// <summary>
        /// Yields the keys lazily in table order. Each enumeration reads Voci once and so builds
        /// the whole table again.
        /// </summary>
        public static IEnumerable<string> Chiavi()
        {
            foreach (var voce in Voci) yield return voce.Chiave;
        }
    }
}
