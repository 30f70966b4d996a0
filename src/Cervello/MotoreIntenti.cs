using System;
using System.Collections.Generic;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Il cervello. Legge una frase scritta in italiano e dice IN QUALE MODO chi parla vorrebbe
    /// che il PC fosse diverso da come e.
    ///
    /// Un intento non e un'azione: e la cosa che si vuole. "Il PC e lento" e "non parte piu" e
    /// "ho finito lo spazio" portano tre intenti diversi e due azioni diverse messe insieme,
    /// perche la cura non ha un nome solo. Fidarsi di una lista piatta di comandi era il motivo
    /// per cui la frase che non ci si aspettava restava fuori.
    ///
    /// Le regole sono pesate e non a un bivio: contano le parole giuste, e vale piu il modo di
    /// dire di una parola sola. "Non mi riconosce piu il monitor" da solo cade su blocchi; con il
    /// modo di dire diventa periferiche e dice perche.
    /// </summary>
    public static class MotoreIntenti
    {
        /// <summary>Sotto questa fiducia non facciamo finta di aver capito.</summary>
        public const double SogliaMinima = 0.42;
        /// <summary>Sopra questa il piano va avanti senza confermare.</summary>
        public const double SogliaSicurezza = 0.55;
        /// <summary>Se due intenti si contendono la stessa frase, quello piu forte deve vincere
        /// di almeno questa frazione per andare da solo; altrimenti chiediamo.</summary>
        public const double VicinanzaAmbigua = 0.85;

        // Sotto questo punteggio non c'e confronto che tenga, anche se il poco che c'e indovina:
        // una parola sola (o anche due) e quasi sempre una di quelle che si dicono a proposito
        // di tutto. Su "che lavoro fai" la parola "lavoro" portava verso il backup e passava cosi
        // poco che andava avanti lo stesso: un saluto finiva su un lavoro che non c'era. Chi vuol
        // far eseguire qualcosa dice piu di una parola; chi ha detto una parola sola non e stato
        // capito, e si puo chiedere.
        private const int PuntiMinimi = 3;

        /// Fino a quante parole una parolina (due lettere al massimo: "e", "no") conta ancora
        /// nella frase. Dove la frase e piu lunga conta soltanto se la trovi insieme ad altro.
        private const int ParoleMassimePerUnaParolina = 3;
        /// La pendenza con cui la fiducia sale: piu basso e il numero, piu ci vogliono punti per
        /// arrivarci.
        private const double Morbidezza = 4.0;

        // Quanto vale capire la FORMA al posto del solo intendere a indizi. Piu del cappello
        // perche la forma sa anche chi e che cosa, non e solo "salute": la si sceglie solo quando
        // si e ne letta una davvero, e non quando c'e gia un'intenzione forte.
        private const double FiduciaDallaForma = 0.52;

        // Quanto vale conoscere il soggetto senza il verbo atteso: "hard disk" senza
        // nient'altro e un caso vero e va chiesto, ma un soggetto isolato non deve mai far
        // scegliere da solo. E un gradino piu in basso del mezzo cappello: meno sicurezza di
        // quella che bastava per agire senza chiedere, ma piu del caso del tutto estraneo.
        private const double FiduciaDaUnPezzoSolo = 0.45;

        /// <summary>Quanta delle frase le parole giuste devono coprire, a meno di non avere un
        /// verbo solo e saldo. Si parte da li e non da meno: "non con quei nomi" mette in campo
        /// solo parole senza senso (non, con, nomi), e 0.20 di copertura le faceva bastare da sole.
        /// Resta per l'esempio del manuale, il caso vero non ha parole tanto grandi.</summary>
        private const double CoperturaMinima = 0.50;

        /// <summary>
        /// Public entry point. It runs the scoring twice at most: first with every idiom counted,
        /// and only if that result is ambiguous a second time with nested idioms removed (see
        /// ModiDiDireCoperti). The second result is kept only when it is no longer ambiguous, so a
        /// sentence that already resolved on the first pass can never be changed by the
        /// tie-breaking rule.
        /// </summary>
        public static Comprensione Capisci(string frase)
        {
            // Si prova prima senza il pareggio sciolto e si sceglie il primo confronto che ha
            // capito davvero — cioe non ambiguo e sopra la fiducia minima. Scioglierlo solo
            // quando ce n'e bisogno tiene ferma ogni frase che gia andava bene, e tien conto di
            // cio che la frase e davvero quando gia lo sa una volta. Sciogliendo in partenza ogni
            // difetto restava un gradino piu in su: la tabella lo conta a righe uguali, e cosi
            // nessuna porta avanti l'altra anche se c'e un cappello nuovo.
            Comprensione primo = Capisci(frase, sciogliIlPareggio: false);
            if (!primo.Ambigua) return primo;
            Comprensione sciolto = Capisci(frase, sciogliIlPareggio: true);
            // If the second pass is still ambiguous it brings nothing new, and the first reading
            // is returned so callers see the alternative computed with all idioms counted.
            return sciolto.Ambigua ? primo : sciolto;
        }

        /// <summary>
        /// Core scoring pass. Order matters: the empty-text exit, the English translation, the
        /// leading-greeting split and the fixed-phrase shortcuts all return before any word
        /// scoring. The shortcuts also return before LeggiContorno, so Entita, Periodo, Negata and
        /// RiferitaAlPrecedente keep their defaults on those paths.
        /// </summary>
        private static Comprensione Capisci(string frase, bool sciogliIlPareggio)
        {
            var c = new Comprensione();
            string testo = Testo.Normalizza(frase);
            c.Normalizzato = testo;
            // Empty input after normalisation returns the freshly built Comprensione as it is,
            // with no intent set and Ambigua left at its default, rather than a forced "ambiguous
            // at zero" result.
            if (testo.Length == 0)
            {
                // Senza lasciare il vecchio bozzolo a dire "ambiguo e a fiducia zero": quello
                // alzava il gradino e faceva tener ferma la tabella in piu del dovuto.
                return c;
            }

            // The translation runs after the empty check and before every lexicon lookup, because
            // all the phrase lists below are matched against Italian text.
            testo = TraduzioneInglese.Applica(testo);

            // Only a greeting that is the whole first word and is followed by a space is split
            // off. sp > 0 excludes a leading space; a lone "ciao" has no space and is scored
            // normally further down.
            int sp = testo.IndexOf(' ');
            if (sp > 0 && ESalutoPuro(testo.Substring(0, sp)))
            {
                // Il saluto era prima, ne seguiva il resto: e letto da solo lo leggeva e lo
                // mandava in fuori tema, perche "Mi riconosci i file" e offtopic e basta; prima
                // del saluto e riconosciuto senza problemi.
                string resto = testo.Substring(sp + 1).Trim();
                if (resto.Length > 0)
                {
                    // This recursive call goes through the public two-pass Capisci on the
                    // remainder. The remainder's reading wins only when it is a real, non-social,
                    // in-scope intent at or above SogliaSicurezza. Otherwise the full sentence,
                    // greeting included, is scored as usual.
                    Comprensione s = Capisci(resto);
                    if (!Intenti.ESociale(s.Intento) && s.Intento != "fuori-ambito" &&
                        s.Fiducia >= SogliaSicurezza)
                        return s;
                }
            }

            // Una frase che parla di ridurre un effetto (dall'avvio, dalla partenza) nella
            // forma del togliere: e il proposito piu forte che abbiamo, non lo lascia a meta' la
            // tabella generale dove la domanda vince per fiducia o il consenso dice "dopo".
            if (DiceDallAvvio(testo) && ChiedeDiToglierDallAvvio(testo))
            {
                // The startup-removal shortcut needs both a startup marker and a removal verb
                // (ChiedeDiToglierDallAvvio). A marker alone, such as "quando accendo", falls
                // through to normal scoring.
                c.Intento = "avvio";
                c.Fiducia = 0.9;
                c.Indizi = new List<string> { "dall'avvio" };
                c.Tipo = TipoFrase.Ordine;
                return c;
            }

            // Una richiesta negativa a proposito di recuperare una cosa gia tolta ("non mi si
            // riescono a recuperare i dati") non passava M1, perche la domanda e fatta per
            // chiedere cause; e andava al consenso "va bene cosi?".
            foreach (string d in Lessico.ChiedonoIlRecuperabile)
            {
                // Plain ordinal substring test, not word-bounded: a phrase from
                // ChiedonoIlRecuperabile also matches inside a longer sentence. The first phrase
                // in list order becomes the only clue.
                if (testo.Contains(d, StringComparison.Ordinal))
                {
                    c.Intento = "pulizia";
                    c.Fiducia = 0.9;
                    c.Indizi = new List<string> { d };
                    c.Tipo = TipoFrase.Domanda;
                    return c;
                }
            }

            // Checked after the recovery phrases, so a sentence matching both is classified by the
            // recovery list, although both give "pulizia" at 0.9.
            if (ChiedeQuantoSiPuoLiberare(testo))
            {
                c.Intento = "pulizia";
                c.Fiducia = 0.9;
                c.Indizi = new List<string> { "quanto ... liberare" };
                c.Tipo = TipoFrase.Domanda;
                return c;
            }

            // "Cosa conviene fare?" e cosa ci occorre per capire *quale* passo dal momento che il
            // consenso di default avrebbe avuto gia un picco sopra la soglia. Un "va bene cosi?"
            // senza cornice e un dato vuoto, mentre questa e l'unica domanda precisa possibile
            // come primo passo: restringiamo just il cosa-fare.
            foreach (string dc in Lessico.ChiedonoIlPassoDopo)
            {
                // Unlike the checks above, this one needs the whole normalised text to equal the
                // phrase, so "cosa conviene fare adesso" does not take this path. The fixed 0.47
                // lies between SogliaMinima (0.42) and SogliaSicurezza (0.55): the intent counts
                // as understood, but it is not strong enough to proceed without confirmation.
                if (string.Equals(testo, dc, StringComparison.Ordinal))
                {
                    c.Intento = "cosa-fare";
                    c.Fiducia = 0.47;
                    c.Indizi = new List<string> { dc };
                    c.Tipo = TipoFrase.Domanda;
                    return c;
                }
            }

            string[] parole = Testo.Parole(testo);

            // EUnaDomanda looks at the raw frase for the trailing "?", because normalisation may
            // remove punctuation, and at the normalised words for a leading question word.
            bool domanda = EUnaDomanda(frase, parole);
            var punti = new Dictionary<string, int>(StringComparer.Ordinal);
            var indizi = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // This records which intents scored at least one exact decisive root. Later it limits
            // which non-social intents may take over from a social winner.
            var conDecisivo = new HashSet<string>(StringComparer.Ordinal);

            // Lo sfogo sulle cose e il consenso che dicono la stessa cosa ("Va bene cosi",
            // "Quello si puo fare"): di qua ci passa nel secondo giro.
            HashSet<string> dettoPerIntero = sciogliIlPareggio
                ? ModiDiDireCoperti(testo)
                : new HashSet<string>(StringComparer.Ordinal);

            foreach (var voce in Lessico.Voci)
            {
                int valore = 0;
                var trovati = new List<string>();

                // Il modo di dire vince sulla parola singola come un decisivo, e un po' di piu
                // a seconda di quante ne mette insieme.
                foreach (string modo in voce.ModiDiDire)
                {
                    // Idioms are matched on word boundaries in the normalised text. In the second
                    // pass an idiom that lies inside a longer idiom of another intent is skipped
                    // for this intent only.
                    if (ContieneIlModoDiDire(testo, modo) &&
                        !dettoPerIntero.Contains(voce.Intento + "|" + modo))
                    {
                        // An idiom scores 4 plus 2 per word: a two-word idiom gives 8 and a
                        // three-word idiom 10. Any matched idiom therefore clears PuntiMinimi (3)
                        // on its own.
                        valore += 4 + 2 * ContaParole(modo);
                        trovati.Add(modo);
                        continue;
                    }
                    // Le stesse parole in un ordine diverso ("computer non riconosce il mio
                    // monitor"): qui nessun modo di dire c'e, ma ce ne sono quasi tutte, e vale
                    // come il modo di dire a meta'. Dentro c'e gia "non riconosce" e "monitor",
                    // nessuna parola aggiuntiva.
                    if (ContaParole(modo) >= 3 && TutteLeParoleCiSono(parole, modo))
                    {
                        // The scrambled-order fallback applies only to idioms of three or more
                        // words, whose words must all appear as whole tokens. It scores 2 plus the
                        // word count, so a three-word idiom gives 5 instead of 10. The idiom
                        // string itself is stored as the clue, so it still counts as an idiom (it
                        // contains a space) in DecisoDaUnModoDiDire and Fiducia.
                        valore += 2 + ContaParole(modo);
                        trovati.Add(modo);
                    }
                }

                // Il decisivo e esatto vale al massimo delle frasi; il forte indovina a una
                // parola sola ("disco pieno" con disc-, "leggono lento" con lent-). Tra i due
                // serve un po' piu di confidenza, perche un forte solo puo venire per caso.
                bool conDecisivoQui = false;
                bool conForteQui = false;
                // Each word is tested against decisive, then strong, then weak roots, and only the
                // first matching class counts. A word matching both a decisive and a strong root
                // adds 4, not 7. Weak roots add 1 and are not recorded as clues.
                foreach (string t in parole)
                {
                    // Cosi una parolina sola non basta a fissare niente, e dove le accompagna
                    // qualcos'altro pesa poco. "non" e "pc" non sono "cosa", e pero insieme
                    // dicono di che parlare.
                    if (t.Length <= 2 && (domanda || parole.Length > ParoleMassimePerUnaParolina))
                        continue;

                    // IniziaCon needs an exact match for roots of two letters or fewer, and a
                    // prefix match for longer roots. Together with the skip above, a two-letter
                    // word counts only in short non-question sentences (three words or fewer).
                    if (IniziaCon(t, voce.Decisive)) { valore += 4; conDecisivoQui = true; trovati.Add(t); }
                    else if (IniziaCon(t, voce.Forti)) { valore += 3; conForteQui = true; trovati.Add(t); }
                    else if (IniziaCon(t, voce.Deboli)) { valore += 1; }
                }

                // Poi l'indovinello, ma soltanto dove un decisivo esatto ancora non c'e. Un
                // indovinello sopra un forte scavala il giusto in due tranche, per dir male una
                // sola parola: "ative" ha portato prima sul backup ("archivio") e poi su un
                // processo. L'indovinello esatto vale le stesse frasi del forte in chiaro.
                if (!conDecisivoQui)
                {
                    // Fuzzy matching against decisive roots runs only when no exact decisive root
                    // hit for this intent. Words under five letters are never fuzzy-matched. Each
                    // word adds 3 at most, because of the break after its first similar root.
                    foreach (string t in parole)
                    {
                        if (t.Length < 5) continue;
                        foreach (string forte in voce.Decisive)
                        {
                            if (Distanza.SomigliaAllaRadice(t, forte))
                            {
                                // Fuzzy clues are stored as "typed~root". The tilde is how
                                // Fiducia, SoloParoleIndovinate, SoloIndiziGenerici and Copertura
                                // tell guessed words from exact ones.
                                valore += 3; trovati.Add(t + "~" + forte);
                                break;
                            }
                        }
                    }
                }
                // Fuzzy matching against strong roots runs only when neither a decisive nor a
                // strong root hit exactly. It adds 2 per word. A word can match here as well as in
                // the decisive loop above, adding 3 + 2.
                if (!conDecisivoQui && !conForteQui)
                {
                    foreach (string t in parole)
                    {
                        if (t.Length < 5) continue;
                        foreach (string forte in voce.Forti)
                        {
                            if (Distanza.SomigliaAllaRadice(t, forte))
                            {
                                valore += 2; trovati.Add(t + "~" + forte);
                                break;
                            }
                        }
                    }
                }

                // An intent with zero points is left out of the dictionaries, so every later
                // indizi[...] lookup only ever reaches intents that scored.
                if (valore <= 0) continue;
                punti[voce.Intento] = valore;
                indizi[voce.Intento] = trovati;
                if (conDecisivoQui) conDecisivo.Add(voce.Intento);
            }

            // Cerco i due intenti piu forti.
            string migliore = "";
            string secondo = "";
            int puntiMigliore = 0;
            int puntiSecondo = 0;
            // Voci are scanned in lexicon order and the comparisons are strict, so on equal points
            // the intent listed earlier stays best. A later intent with the same score as the
            // current best can only become second if it beats the current second.
            foreach (var voce in Lessico.Voci)
            {
                if (!punti.TryGetValue(voce.Intento, out int quantiNeHo)) continue;
                if (quantiNeHo > puntiMigliore)
                {
                    secondo = migliore; puntiSecondo = puntiMigliore;
                    migliore = voce.Intento; puntiMigliore = quantiNeHo;
                }
                else if (quantiNeHo > puntiSecondo)
                {
                    secondo = voce.Intento; puntiSecondo = quantiNeHo;
                }
            }

            // The best intent needs at least PuntiMinimi (3). One strong root (3) is just enough;
            // one weak root (1) or a single fuzzy strong match (2) is not.
            if (puntiMigliore < PuntiMinimi)
            {
                // Non abbiamo capito l'intento, ma la forma della frase si puo comunque leggere:
                // soggetto e verbo sono quasi sempre chiari anche se la parola sfugge. Prima la
                // frase andava a fuori-ambito e alla fine la risposta era "La lascio stare": un
                // IMP-A1 che non ripartiva mai, di vero ce n'erano diversi.
                c.Intento = "fuori-ambito";
                c.Fiducia = 0;
                // LeggiContorno runs first because LeggiLaForma checks RiferitaAlPrecedente. A
                // bare reply like "fallo" therefore stays out of scope here and is not read by its
                // form.
                LeggiContorno(c, testo, parole);
                LeggiLaForma(c, parole);
                // LeggiLaForma may have set an intent with FiduciaDallaForma (0.52) or
                // FiduciaDaUnPezzoSolo (0.45), both above SogliaMinima (0.42). Otherwise Fiducia
                // is still 0 and the intent is reset.
                if (c.Fiducia < SogliaMinima) c.Intento = "fuori-ambito";
                return c;
            }

            // La frase porta insieme il convenevole e il resto ("Ciao mi riconosci il pc scritto
            // cosi oggi"), che e comunque meglio del solo saluto: tengo il resto. Un convenevole
            // tolto, pero, conta come un'intenzione a parte: se c'e anche un'intenzione forte nel
            // resto di questa stessa frase, vince di nuovo quella ("va bene cosi eppure ho quasi
            // finito lo spazio sul disco").
            if (Intenti.ESociale(migliore) && parole.Length > 1)
            {
                // A social winner is reconsidered only if it won without any idiom, or if the
                // sentence has an adversative ("ma", "pero"...). The non-social replacement then
                // needs at least 3 points of its own, whether or not it has a decisive root.
                if (SenzaModiDiDire(indizi[migliore]) || CeUnAvversativo(parole))
                {
                    // "bene" vive sia nel nucleo del saluto-saluto che in quello del
                    // ringraziamento, e "Il programma mi sembra andare bene" non era un
                    // ringraziamento: queste e dicevano "sei il benvenuto" su tutto. Il
                    // convenevole non mangia un problema vero solo perche ha vinto con
                    // poco: un'intenzione di quelle vere, anche se debole, torna a vincere.
                    // La battuta die "bene" ruba una frase che aveva un'intenzione forte. Il
                    // veto sta su "male" (che l'alternativa dica male tutto da se) e sull'inciso
                    // avversativo "ma"/"però"/"eppure": senza, "va bene ma il PC e lento" tornava
                    // al ringraziamento e si perdeva il problema vero accanto.
                    if (SoloParoline(indizi[migliore]) || ParlaDelComputer(parole) || CeUnAvversativo(parole))
                    {
                        // This picks the highest-scoring non-social intent, with earlier Voci
                        // winning ties. The social intent that lost is kept as the second.
                        string migliore2 = "";
                        int quantiNe2 = 0;
                        foreach (var voce in Lessico.Voci)
                        {
                            if (Intenti.ESociale(voce.Intento)) continue;
                            if (!punti.TryGetValue(voce.Intento, out int n) || n < 3) continue;
                            if (n > quantiNe2) { migliore2 = voce.Intento; quantiNe2 = n; }
                        }

                        if (migliore2.Length > 0)
                        {
                            secondo = migliore;
                            puntiSecondo = puntiMigliore;
                            migliore = migliore2;
                            puntiMigliore = quantiNe2;
                        }
                    }
                }
            }

            // La stessa cosa in versione affermativa ("sei stato utile") mentre la richiesta vive
            // nell'altra voce della stessa famiglia: un riconoscimento riuscito non diventa una
            // richiesta, e neppure il contrario (la 2ª coda). Vale anche quando il saluto vince
            // sulla seconda intenzione; il saluto di prima capo resta.
            if (Intenti.ESociale(migliore))
            {
                string secondo2 = "";
                int quantiNeAlt = 0;
                foreach (var voce in Lessico.Voci)
                {
                    if (Intenti.ESociale(voce.Intento)) continue;
                    if (!conDecisivo.Contains(voce.Intento)) continue;
                    if (!punti.TryGetValue(voce.Intento, out int n) || n < 3) continue;
                    if (n > quantiNeAlt) { secondo2 = voce.Intento; quantiNeAlt = n; }
                }
                if (secondo2.Length > 0)
                {
                    secondo = migliore;
                    puntiSecondo = puntiMigliore;
                    migliore = secondo2;
                    puntiMigliore = quantiNeAlt;
                }
            }

            // Anche il secondo va riletto con la stessa regola del primo: una risposta che ha
            // trovato maggioranza su piu pezzi pesa meno di una che ha centrato una frase intera.
            // "Ti pare un prodotto grandioso" ha fatto perdere al segnale la sua parola-avverbio
            // (grandiose -> sferzata) per un tia-chiede-di-noi messo su un pezzo solo; il primo
            // e cambiato troppo e si e detto "non posso promettere", che era sbagliato sul serio.
            if (secondo.Length > 0 && puntiSecondo >= PuntiMinimi &&
                !Intenti.ESociale(secondo) && EGenerico(migliore) && !EGenerico(secondo))
            {
                if (Fiducia(puntiSecondo, indizi[secondo]) >=
                    Fiducia(puntiMigliore, indizi[migliore]) * VicinanzaAmbigua)
                {
                    string scelto = migliore; migliore = secondo; secondo = scelto;
                    int punteggio = puntiMigliore; puntiMigliore = puntiSecondo; puntiSecondo = punteggio;
                }
            }

            c.Intento = migliore;
            // Fiducia is computed from the final winner's points and clues, after all the
            // overrides above.
            c.Fiducia = Fiducia(puntiMigliore, indizi[migliore]);
            c.Indizi = indizi[migliore];

            // An alternative is reported only when it also reached PuntiMinimi, so one weak or
            // guessed word never appears as "forse intendevi".
            if (secondo.Length > 0 && puntiSecondo >= PuntiMinimi)
            {
                c.Alternativa = secondo;
                c.FiduciaAlternativa = Fiducia(puntiSecondo, indizi[secondo]);
                // Lo ambiguo serve quando non cio che e piu forte non va da solo: stesso indovinello
                // con fiducia davvero vicina, e o l'alternativa e davvero credibile, o dove restava
                // anche incerta, si puo indovinare lo stesso — finiva col dire che non aveva capito.
                //
                // Il gruppo delle famiglie larghe, pero, non da solo scuse per tenersi un po' meno:
                // se l'indovinello parla di un disco che non cura, c'e una spiegazione lunga scritta
                // proprio per quella confusione tra "tascabile" e il pieno; il caso del manuale a
                // scelta ha due prove, e non ne serve una in piu.
                // Quel che conta di loro e l'unica cosa che distingue le prove, ma non su tutto:
                // tra due famiglie strette resta che un altro significato, e anche un altro
                // rimedio, e non lo si va a scommettere da lontano quando basta chiedere. Il
                // parente in fondo al campo non e un'altra strada ma un'altra parola per la
                // stessa: "lentezza" per "velocizza", "errori" per "blocchi". Li si lascia e si
                // va avanti, come per una sinonimia qualunque.
                bool larghe = EGenerico(migliore) ^ EGenerico(secondo);
                bool parenti = SonoParenti(migliore, secondo);
                // Ambiguous requires an alternative of at least 0.42 that is neither the
                // broad/narrow pair nor related, and then either the two are close (alternative at
                // least 85% of the best) or the best is below 0.55. Example: best 0.70 with
                // alternative 0.58 is ambiguous (0.58 ≥ 0.595 is false, but 0.70 < 0.55 is also
                // false, so actually not ambiguous); best 0.50 with alternative 0.45 is ambiguous.
                c.Ambigua = c.FiduciaAlternativa >= SogliaMinima && !larghe && !parenti &&
                            (c.FiduciaAlternativa >= c.Fiducia * VicinanzaAmbigua ||
                                            c.Fiducia < SogliaSicurezza);
            }

            // Tipo, negation, entities and period are read before the relevance check, because
            // Pertinente depends on RiferitaAlPrecedente set here.
            LeggiContorno(c, testo, parole);

            if (!Pertinente(c, parole))
            {
                // La risposta non toccherebbe il computer: diciamo che e fuori e basta, senza
                // inventare un fallimento. Da qui niente forma e niente argomento estraneo: da
                // solo vorrebbe dire che diventerebbe il caso guasto, e non e piu cosi.
                c.Intento = "fuori-ambito";
                c.Fiducia = 0;
                c.Alternativa = "";
                c.FiduciaAlternativa = 0;
                c.Ambigua = false;
                c.Indizi = new List<string>();
                // Il caso guasto si annusa anche quando la pertinenza si e fermata prima:
                // "Il disco e pieno ma non so farlo" e una cura vera, e diceva che non puo capire
                // quando la forma da sola la sa un soggetto e un verbo sul computer. Un argomento
                // estraneo pero blocca anche questa strada — e una domanda che nomina Windows
                // resta chiacchiera, non una forma da leggere.
                LeggiLaForma(c, parole);
                // An off-topic sentence is rescued only if its form reading reached SogliaMinima
                // and rests on at least one root not in IndiziGenerici. Otherwise everything is
                // reset, including DallaForma.
                if (c.Fiducia >= SogliaMinima && PoggiaSuQualcosaDiPreciso(c.DallaForma))
                {
                    return c;
                }
                c.Intento = "fuori-ambito";
                c.Fiducia = 0;
                c.DallaForma = null;
                // FuoriTema is filled only on this rejection path, so callers can tell "off topic
                // because it names something else" from a plain low score.
                c.FuoriTema = NominaUnArgomentoEstraneo(parole, testo);
                return c;
            }

            // On the normal path the form reading may still replace a scored intent, at
            // FiduciaDallaForma (0.52). The final threshold check below therefore applies to
            // whichever of the two won.
            LeggiLaForma(c, parole);

            if (c.Fiducia < SogliaMinima)
            {
                c.Intento = "fuori-ambito";
            }
            return c;
        }

        /// <summary>
        /// Dove non c'e un discorso chiaro si tenta il previsto: "soggetto + verbo" che il
        /// motore non sa ancora (oppure la frase gia annusata che prova a chiarirlo). Non
        /// sostituisce una prova dei modi di dire, ma se l'intento non l'ha ancora deciso.
        /// </summary>
        private static void LeggiLaForma(Comprensione c, string[] parole)
        {
            // "E poi?" non e un discorso a se: continua quello prima. Se ne fosse letta la forma
            // la domanda-solo cadrebbe un'altra volta dove parla del solo verbo o solo del
            // soggetto, e si chiederebbe un'altra volta.
            if (c.RiferitaAlPrecedente) return;

            // Lo sfogo col modo di dire e il consenso che si prendono dalla parola dove l'hanno
            // detto, come il resto dei modi di dire: "Il tuo prodotto e fantastico" e il sapore
            // su cui la manopola di scatto stringe, non il computer che "non funziona piu" (che
            // si legge di default con lo stesso verbo, e dice di cose tolte gia da un pezzo).
            // Vale come la relazione a fiducia minima der sotto: cappello raggiunto, e basta.
            if (Intenti.ESociale(c.Intento) && DecisoDaUnModoDiDire(c.Indizi))
            {
                // A social intent that came from an idiom is final; a computer form in the same
                // sentence does not override it.
                return;
            }

            // Una frase che nomina un computer, una casa, un'auto, un soldo non va letta con il
            // verbo del PC, per quanto il verbo combaci: e un'offerta di aiuto sbagliata, non un
            // consiglio sbagliato.
            if (NominaUnArgomentoEstraneo(parole, c.Normalizzato)) return;

            // Sintomi.Leggi gets both the tokens and the normalised text. Nothing below runs
            // unless it reports a valid reading.
            var letta = Sintomi.Leggi(parole, string.Join(" ", parole));
            if (!letta.Valida) return;

            // Il verbo fare senza soggetto dice davvero di non aver capito, non anche del resto.
            if (letta.Sintomo == "pagare" && letta.Soggetto.Length == 0 &&
                !ParlaDelComputer(parole))
            {
                // The "pagare" symptom with no subject is used only when the sentence names a
                // computer word; otherwise the reading is dropped.
                return;
            }

            bool decisoDaUnModoDiDire = DecisoDaUnModoDiDire(c.Indizi);

            if (letta.Completa && letta.Soggetto.Length > 0)
            {
                // Chiesta per errore: la scelta e rivista e si dice cosa si era tolto, o si
                // ridanno gli indizi da capo.
                if (c.Intento == letta.Intento || SonoParenti(c.Intento, letta.Intento))
                {
                    c.DallaForma = letta;
                    return;
                }
                // A narrow intent decided by an idiom keeps its place against a complete form
                // reading. A broad one is replaced.
                if (decisoDaUnModoDiDire && !EGenerico(c.Intento))
                {
                    c.DallaForma = letta;
                    return;
                }
                // Replacement clears the alternative and ambiguity, because the form names one
                // cure. Confidence becomes 0.52: above SogliaMinima, below SogliaSicurezza, so the
                // plan will still ask for confirmation.
                c.Intento = letta.Intento;
                c.Fiducia = FiduciaDallaForma;
                c.Alternativa = "";
                c.FiduciaAlternativa = 0;
                c.Ambigua = false;
                c.DallaForma = letta;
                return;
            }

            // From here on the form reading is incomplete or has no subject, so an idiom-decided
            // intent is never replaced.
            if (decisoDaUnModoDiDire) return;

            // Il verbo solo senza indizi affidabili: e nominato il problema, ma non il computer,
            // quindi il soggetto si dice senza far scegliere.
            if (letta.Completa)
            {
                if (c.Intento == letta.Intento)
                {
                    c.DallaForma = letta;
                    return;
                }

                c.Intento = letta.Intento;
                c.Fiducia = FiduciaDallaForma;
                c.Alternativa = "";
                c.FiduciaAlternativa = 0;
                c.Ambigua = false;
                c.DallaForma = letta;
                return;
            }

            // Il soggetto senza un verbo previsto e una frase vera e tale ("mi firma" al posto di
            // "firma"): il problema si svelta senza scegliere un gesto. Questo soggetto da se e
            // una scheda grafica o un impianto elettrico senza che una cura sia uscita altrimenti
            // (fiducia sotto la soglia) e senza un pareggio tra due intenti diversi — un argomento
            // gia nominato e scelto vince sul computer.
            if (c.Fiducia >= SogliaMinima && !SoloParoleIndovinate(c.Indizi)) return;

            c.Intento = letta.Intento;
            // 0.45 clears SogliaMinima (0.42) by a small margin, so this intent survives the final
            // check but is always below the 0.52 given to a complete form.
            c.Fiducia = FiduciaDaUnPezzoSolo;
            c.DallaForma = letta;
        }

        /// La forma letta poggia su almeno una radice che non sia di quelle generiche.
        private static bool PoggiaSuQualcosaDiPreciso(Sintomi.Lettura l)
        {
            if (l == null || l.Radici.Count == 0) return false;
            foreach (string r in l.Radici)
            {
                bool generica = false;
                foreach (string g in Lessico.IndiziGenerici)
                {
                    if (r.StartsWith(g, StringComparison.Ordinal) ||
                        g.StartsWith(r, StringComparison.Ordinal))
                    {
                        generica = true;
                        break;
                    }
                }
                if (!generica) return true;
            }
            return false;
        }

        /// <summary>Una frase che nomina un argomento che non e il PC ("rasoio automatico", "la casa"):
        /// prima gli intenti vinti volavano dentro al discorso in corso dalla frase prima e la
        /// spiegazione verbosa gridava al guasto.</summary>
        private static bool NominaUnArgomentoEstraneo(string[] parole, string testo)
        {
            foreach (var e in Lessico.ArgomentiEstranei)
            {
                if (e.IndexOf(' ') > 0)
                {
                    if (testo != null && testo.Contains(e, StringComparison.Ordinal)) return true;
                }
                else
                {
                    foreach (string p in parole)
                    {
                        if (IniziaCon(p, new[] { e })) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True only when there is at least one clue and every clue is a fuzzy guess. An empty clue
        /// list returns false.
        /// </summary>
        private static bool SoloParoleIndovinate(List<string> indizi)
        {
            if (indizi == null || indizi.Count == 0) return false;
            foreach (string i in indizi)
            {
                if (i.IndexOf('~') < 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Any clue containing a space counts as an idiom. This includes clues from the
        /// scrambled-order match, and also fuzzy clues whose root contains a space.
        /// </summary>
        private static bool DecisoDaUnModoDiDire(List<string> indizi)
        {
            if (indizi == null) return false;
            foreach (string i in indizi)
            {
                if (i.IndexOf(' ') > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Un intento deve toccare un computer. "Mettimi la sveglia alle 8" o "devo bere altra
        /// acqua?" possono combaciare con cose di famiglia (azioni, backup, salute), ma la risposta
        /// corretta e rifiutarle, non cercare la parola che prova a metterci un file dentro.
        /// </summary>
        private static bool Pertinente(Comprensione c, string[] parole)
        {
            // Una risposta breve ("Fallo") si capisce solo col discorso prima: non e fuori tema
            // solo perche da sola non nomina un computer. Era cosi, e una buona risposta diventava
            // la spiegazione estesa che la avvertiva di pochi dati.
            if (c.RiferitaAlPrecedente) return true;

            if (Intenti.ESociale(c.Intento))
            {
                // "Hola que tal" si legge come ringraziamento, ma e solo un saluto, non una presa
                // in giro; il saluto sociale vale anche su frasi che nominano cose estranee
                // ("Hola que tal, che la casa è pulita"), che prima contavano come un ringraziamento
                // che censurava un sei passato di pertinenza perche nominava una casa.
                bool haArgomentoEstranero = false;
                bool nominaIlComputer = false;
                foreach (string t in parole)
                {
                    if (IniziaCon(t, Lessico.ArgomentiEstranei)) haArgomentoEstranero = true;
                    if (IniziaCon(t, Lessico.ParoleDelComputer)) nominaIlComputer = true;
                }

                if (c.Intento == "saluto" || c.Intento == "ringraziamento")
                {
                    if (haArgomentoEstranero && !nominaIlComputer && parole.Length > 3) return false;
                }
                return true;
            }
            // An already out-of-scope result passes here, so the caller's reset path is not
            // entered twice.
            if (c.Intento == "fuori-ambito") return true;

            // Un sostantivo del computer in Italiano o nell'inglese del traduttore ("windows
            // update", "mi cambi lo sfondo") conta da se; vale anche quando l'altro e stampato
            // con la cifra ("pc5"): si legge "pc5" anche come *pc* senza cifra, e il confronto
            // del lessico spesso abbina sia l'uno che l'altro ("hard disc" prima che "pagina").
            bool nominaIlComputer2 = false;
            bool nominaLaCasa = false;
            foreach (string t in parole)
            {
                if (IniziaCon(t, Lessico.ParoleDelComputer)) nominaIlComputer2 = true;
                if (IniziaCon(t, Lessico.ArgomentiEstranei)) nominaLaCasa = true;
            }

            // Fuzzy matching against computer nouns is tried only when a foreign topic is named,
            // so a misspelt computer word can still rescue the sentence. Without a foreign topic,
            // no computer word at all is not a rejection by itself.
            if (!nominaIlComputer2 && nominaLaCasa)
            {
                foreach (string t in parole)
                {
                    if (t.Length < 5) continue;
                    foreach (string sostantivo in Lessico.ParoleDelComputer)
                    {
                        if (Distanza.SomigliaAllaRadice(t, sostantivo))
                        {
                            nominaIlComputer2 = true;
                            break;
                        }
                    }
                    if (nominaIlComputer2) break;
                }
            }

            if (nominaIlComputer2) return true;

            if (nominaLaCasa) return false;

            // Nessuna radice che abbia un peso proprio: non gestiamo il computer per indovinelli.
            if (SoloIndiziGenerici(c.Indizi)) return Copertura(c.Indizi, parole) >= CoperturaMinima;

            return true;
        }

        /// <summary>Vero se tutti gli indizi sono radici troppo comuni, che da sole condurrebbero
        /// ovunque.</summary>
        private static bool SoloIndiziGenerici(List<string> indizi)
        {
            if (indizi == null || indizi.Count == 0) return false;
            foreach (string i in indizi)
            {
                string radice = i;
                int tilde = radice.IndexOf('~');
                // Here the root after the tilde is checked, because genericity is a property of
                // the lexicon root, not of the misspelt word.
                if (tilde >= 0) radice = radice.Substring(tilde + 1);
                bool generico = false;
                foreach (string gen in Lessico.IndiziGenerici)
                {
                    if (radice.Equals(gen, StringComparison.Ordinal) ||
                        radice.StartsWith(gen, StringComparison.Ordinal))
                    {
                        generico = true;
                        break;
                    }
                }
                if (!generico) return false;
            }
            return true;
        }

        /// <summary>
        /// For coverage, the typed word before the tilde is measured, and idioms count all their
        /// words. The result is capped at 1.0; no tokens counts as full coverage, which avoids
        /// dividing by zero.
        /// </summary>
        private static double Copertura(List<string> indizi, string[] parole)
        {
            if (parole.Length == 0) return 1.0;
            int coperte = 0;
            foreach (string i in indizi)
            {
                string radice = i;
                int tilde = radice.IndexOf('~');
                if (tilde >= 0) radice = radice.Substring(0, tilde);
                // Un modo di dire intero conta con le sue parole, non da una sola.
                coperte += ContaParole(radice);
            }
            double rapporto = (double)coperte / parole.Length;
            return rapporto > 1.0 ? 1.0 : rapporto;
        }

        private static void LeggiContorno(Comprensione c, string testo, string[] parole)
        {
            // Tipo is derived from the final intent at the time of the call. LeggiContorno is
            // called before LeggiLaForma may change the intent, so Tipo reflects the scored
            // intent.
            c.Tipo = TipoDi(c.Intento, testo, parole);
            c.Negata = Negata(parole, c.Tipo);
            c.RiferitaAlPrecedente = SoloUnRiferimento(testo);

            // Each entity is added at most once. The inner break stops at its first matching word,
            // whether or not the entity was already present.
            foreach (var e in Lessico.Entita)
            {
                foreach (string parola in parole)
                {
                    if (!IniziaCon(parola, e.Item2)) continue;
                    if (c.Entita.Contains(e.Item1)) break;
                    c.Entita.Add(e.Item1);
                    break;
                }
            }

            // Le frasi intere hanno la precedenza sulle parole, per la stessa ragione degli
            // altri modi di dire.
            foreach (var p in Lessico.Periodi)
            {
                foreach (string frase in p.Item2)
                {
                    // The first period in lexicon order whose phrase appears as a substring wins,
                    // and the scan stops.
                    if (testo.Contains(frase, StringComparison.Ordinal))
                    {
                        c.Periodo = p.Item1;
                        break;
                    }
                }
                if (c.Periodo.Length > 0) break;
            }
        }

        private static TipoFrase TipoDi(string intento, string testo, string[] parole)
        {
            if (Intenti.ESociale(intento)) return TipoFrase.Sociale;

            // The precedence is social, then venting, then question formulas, then a command verb
            // near the start. Anything else is treated as a question.
            foreach (string f in Lessico.Sfoghi)
            {
                if (testo.Contains(f, StringComparison.Ordinal)) return TipoFrase.Sfogo;
            }

            foreach (string f in Lessico.FormuleDaDomanda)
            {
                if (testo.Contains(f, StringComparison.Ordinal)) return TipoFrase.Domanda;
            }

            // Only the leading run of particles is scanned. "per favore togli" can be a command;
            // "il pc togli" is not, unless a verb comes before the first non-particle.
            for (int i = 0; i < parole.Length; i++)
            {
                if (IniziaCon(parole[i], Lessico.VerbiCheOrdinano)) return TipoFrase.Ordine;
                // Un verbo scritto sbagliato che combacia con uno che ordina e un ordine anche
                // lui.
                if (SomigliaAUnVerboCheOrdina(parole[i])) return TipoFrase.Ordine;
                // Davanti all'ordine possono stare solo particelle: alla prima parola che non lo
                // e si smette di cercare.
                if (!EParticella(parole[i])) break;
            }
            return TipoFrase.Domanda;
        }

        /// La punteggiatura e la parola iniziale bastano a dire se e una domanda, ma solo a chi
        /// scrive con la punteggiatura e le maiuscole; il testo dato al PC e in minuscolo e
        /// senza. Per questo vale il punto interrogativo finale oppure una parola da domanda
        /// in testa (perche, quando, come...).
        private static bool EUnaDomanda(string frase, string[] parole)
        {
            // The trailing "?" is read on the raw sentence, because normalisation may remove it. A
            // blank sentence skips this test.
            if (!string.IsNullOrWhiteSpace(frase) && frase.TrimEnd().EndsWith("?", StringComparison.Ordinal))
            {
                return true;
            }
            if (parole.Length == 0) return false;
            // Solo nella controparte italiana; l'inglese passa dal preprocessamento.
            foreach (string d in ParoleDaDomanda)
            {
                if (string.Equals(parole[0], d, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// Vicino dopo una negazione di questa frase — e non piu di due parole, perche e in quell'orbita
        /// che la negazione vale davvero ("non penso che questa cosa vada": due parole fra il
        /// non e il verbo e sono già questa). "Non" e "no" restano solo la curva del riscontro.
        private static bool Negata(string[] parole, TipoFrase tipo)
        {
            // For commands, a negation anywhere is checked. For other types only the first word
            // is, so "non" must open the sentence to count.
            int fino = tipo == TipoFrase.Ordine ? parole.Length : 1;
            for (int i = 0; i < fino; i++)
            {
                bool negazione = false;
                foreach (string n in Lessico.Negazioni)
                {
                    if (string.Equals(parole[i], n, StringComparison.Ordinal)) { negazione = true; break; }
                }
                if (!negazione) continue;
                // A negation covers at most the next two words, and only command verbs count. In
                // "non mi togliere", "togliere" is the second word after "non" and is inside the
                // window.
                int stop = Math.Min(parole.Length - 1, i + 2);
                for (int j = i + 1; j <= stop; j++)
                {
                    if (IniziaCon(parole[j], Lessico.VerbiCheOrdinano)) return true;
                }
            }
            return false;
        }

        private static bool SoloUnRiferimento(string testo)
        {
            // Whole-text equality: "va bene" alone refers back, "va bene grazie" does not.
            foreach (string f in SoloSeCEUnPrima)
            {
                if (string.Equals(testo, f, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// Da un discorso solo al discorso: i modi di dire di due voci, una dentro l'altra
        /// ("questo computer è fantastico" e "fantastico"). Ne viene tolta una, non se ne
        /// aggiunge una nuova da sola.
        private static HashSet<string> ModiDiDireCoperti(string testo)
        {
            // The result holds "intent|idiom" keys. An idiom is marked covered only when a longer
            // idiom of a different intent contains it on word boundaries. Idioms of the same
            // intent never cancel each other.
            var trovati = new List<(string intento, string modo)>();
            foreach (var voce in Lessico.Voci)
            {
                foreach (string modo in voce.ModiDiDire)
                {
                    if (ContieneIlModoDiDire(testo, modo))
                        trovati.Add((voce.Intento, modo));
                }
            }

            var coperti = new HashSet<string>(StringComparer.Ordinal);
            foreach (var man in trovati)
            {
                foreach (var altro in trovati)
                {
                    if (string.Equals(altro.intento, man.intento, StringComparison.Ordinal)) continue;
                    if (altro.modo.Length <= man.modo.Length) continue;
                    // Padding both with spaces makes the containment word-bounded, so "bene" is
                    // covered by "va bene cosi" but not by "benessere".
                    if (!(" " + altro.modo + " ").Contains(" " + man.modo + " ", StringComparison.Ordinal)) continue;
                    coperti.Add(man.intento + "|" + man.modo);
                    break;
                }
            }
            return coperti;
        }

        /// L'indovinello vale un po' meno del cappello scritto: se tra le parole lette ce n'e una
        /// per tentativi, un decisivo che l'ha fatto arrivare alla soglia non basta da solo —
        /// quel che il lavoro *era* lo dice il verbo, quel che gli sta attorno conferma che
        /// se ne parla proprio.
        private static double Fiducia(int punti, List<string> indizi)
        {
            // Logistic-style curve with Morbidezza 4: 3 points give 0.43, 4 give 0.50, 6 give
            // 0.60, 12 give 0.75. Each clue then sets a floor: a fuzzy clue at least 0.58, an
            // idiom at least 0.72, an exact word at least 0.60. The result is capped at 0.97.
            double f = punti / (punti + Morbidezza);
            if (indizi != null)
            {
                foreach (string n in indizi)
                {
                    // IndexOf > 0 (not >= 0) is used here. A clue starting with "~" would fall
                    // through to the space test or the exact-word floor.
                    if (n.IndexOf('~') > 0)
                        f = Math.Max(f, 0.58);     // indovinello: confermato da un indizio chiaro
                    else if (n.IndexOf(' ') > 0)
                        f = Math.Max(f, 0.72);     // modo di dire intero: detto per intero
                    else
                        f = Math.Max(f, 0.60);     // parola controllata dal contesto
                }
            }
            return Math.Min(0.97, f);
        }

        private static bool SomigliaAUnVerboCheOrdina(string parola)
        {
            if (string.IsNullOrEmpty(parola) || parola.Length < 5) return false;
            foreach (string v in Lessico.VerbiCheOrdinano)
            {
                if (Distanza.SomigliaAllaRadice(parola, v)) return true;
            }
            return false;
        }

        private static bool EParticella(string parola)
        {
            foreach (string p in Lessico.ParticelleDavantiAUnOrdine)
            {
                if (string.Equals(parola, p, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// "ma" e le altre figure del ripensamento non valgono da sole: tra un indizio di fatto
        /// e un discorso che va in tutt'altra direzione sono il soffio che li separa
        /// ("Fantastico ma lento" e tutt'altra cosa rispetto a "lento"). Senza un indizio non
        /// succede nulla.
        private static bool CeUnAvversativo(string[] parole)
        {
            foreach (string p in parole)
            {
                // Exact token comparison. Accented "però" matches only if normalisation turns it
                // into "pero".
                if (p == "ma" || p == "pero" || p == "eppure" || p == "tuttavia" || p == "invece")
                    return true;
            }
            return false;
        }

        /// "abbiamo" "stato" resta la parola breve smontata a pezzi: basta a dire che lo sfogo
        /// vale, ma non che e tutto lo sfogo. Se ci sono solo parole smontate, non ha
        /// rovesciato nulla.
        private static bool SoloParoline(List<string> indizi)
        {
            if (indizi == null || indizi.Count == 0) return false;
            foreach (string i in indizi)
            {
                // Social wins resting only on one- or two-letter tokens, like "ok" or "si", count
                // as thin and allow a real intent to take over.
                if (i.Length > 2) return false;
            }
            return true;
        }

        /// Il consenso che si prende "vai" e il saluto che si prende "ciao" stanno nella stessa
        /// frase solo perche la parola, fatta valere da sola, decide l'intento — non perche la
        /// frase e di quello che parla. Il veto sta su di loro, che decidono da soli senza
        /// nemmeno un contesto; il modo di dire, invece, e il ringraziamento, come il parlato di
        /// lavoro e dentro allo sfogo, vale per quanto il contrario gli parli accanto.
        private static bool SenzaModiDiDire(List<string> indizi)
        {
            // An empty clue list counts as "no idiom", so it allows the social override.
            if (indizi == null || indizi.Count == 0) return true;
            foreach (string i in indizi)
            {
                if (i.IndexOf(' ') > 0) return false;
            }
            return true;
        }

        /// Una parola che viene dal computer, dal programma o dall'hardware: "hardware" e la
        /// ragione del problema, e basta a riaprire la porta a uno sfogo del computer che un
        /// prodotto di cui si parlava male aveva abbassato (e "cliente" in senso stretto,
        /// con la sua radice, non c'entrava nulla).
        private static bool ParlaDelComputer(string[] parole)
        {
            foreach (var p in parole)
            {
                if (IniziaCon(p, Lessico.ParoleDelComputer)) return true;
            }
            return false;
        }

        private static bool ESalutoPuro(string parola)
        {
            foreach (string s in SalutiPuri)
            {
                if (string.Equals(parola, s, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        private static bool EGenerico(string intento)
        {
            foreach (string g in Generici)
            {
                if (string.Equals(g, intento, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Due intenti che sono, nei fatti, la stessa cura con un altro nome (o la stessa forma di sfogo
        /// del PC): "salute" e "stallo"/"blocco" toccano la stessa cura (e la stessa tabella dell'azione),
        /// "strano/non riconosciuto," e "errori" si scambiano a corsa di intendimento.
        ///
        /// Sapere che si parlava di uno dei due e abbastanza: l'altro lo diciamo per precisare,
        /// non per chiedere da capo i sette argomenti.
        /// </summary>
        private static bool SonoParenti(string a, string b)
        {
            foreach (var p in Parenti)
            {
                if ((p.Item1 == a && p.Item2 == b) || (p.Item1 == b && p.Item2 == a)) return true;
            }
            return false;
        }

        /// <summary>"Come faccio a sapere quanto posso liberare?" non è un consiglio di salute e nemmeno
        /// un ordine di pulire: chiede quanto spazio si possa liberare, cioè ILL-D5. Alcune voci
        /// dormienti trovano i verbi "liberare" e "posso" e poi lasciavano la risposta su uno
        /// sfogo fuori tema.</summary>
        internal static bool ChiedeQuantoSiPuoLiberare(string testoNormalizzato)
        {
            if (string.IsNullOrEmpty(testoNormalizzato)) return false;
            // The text is padded with spaces so every " word " probe matches whole words at the
            // start and end of the sentence too.
            string padded = " " + testoNormalizzato + " ";
            if (!padded.Contains(" quanto ", StringComparison.Ordinal) &&
                !padded.Contains(" quanti ", StringComparison.Ordinal)) return false;

            // Una pulizia gia fatta non la si domanda: chi dice "ho liberato" non chiede quanto
            // si potra liberare.
            string[] prove = {
                "hai liberato", "ho liberato", "e stato liberato", "hai recuperato", "ho recuperato",
                "hai pulito", "ho pulito", "abbiamo liberato"
            };
            // Past-tense cleaning phrases veto the shortcut before the ability check, so "quanto
            // ho liberato" is never read as a request.
            foreach (var p in prove)
            {
                if (padded.Contains(p, StringComparison.Ordinal)) return false;
            }

            // L'arguzia dell'apertura della delega; senza, era solo il verbo che basta.
            string[] cenni = { " posso ", " poso ", " possa ", " puoi ", " puo ", " si puo ",
                               " riesco ", " riesci ", " riesce ", " e possibile ", " potrei ",
                               " potresti ", " riusciresti ", " si riesce " };
            bool cenno = false;
            foreach (var c in cenni)
            {
                if (padded.Contains(c, StringComparison.Ordinal)) { cenno = true; break; }
            }
            if (!cenno) return false;

            // La stessa richiesta può essere nella forma affermativa ("recuperare i file") ma anche
            // complessa ("farmi recuperare i documenti") in affermazione: qui non la si cerca tra le
            // cose da liberare, ma senza questi nomi non potrebbero uscire documenti la richiesta
            // finita su una impostazione a caso.
            string[] documenti = { " file ", " foto ", " documenti ", " cartelle ", " dati " };
            bool nominaUnDocumento = false;
            foreach (var d in documenti)
            {
                if (padded.Contains(d, StringComparison.Ordinal)) { nominaUnDocumento = true; break; }
            }

            // "recuperar" counts as asking how much space can be freed only when no document noun
            // appears. With files or photos named, it is a recovery request instead.
            foreach (string t in Testo.Parole(testoNormalizzato))
            {
                if (t.StartsWith("liberar", StringComparison.Ordinal)) return true;
                if (t.StartsWith("liberam", StringComparison.Ordinal)) return true;
                if (!nominaUnDocumento && t.StartsWith("recuperar", StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>Una richiesta di ridurre un effetto nel momento in cui il PC si accende ("dall'avvio",
        /// "all accensione"): e SEL-B, e la dà solo se il verbo di ridurre c'è davvero — altrimenti si
        /// aspetti e ci si taccia.</summary>
        private static bool DiceDallAvvio(string testoNormalizzato)
        {
            if (string.IsNullOrEmpty(testoNormalizzato)) return false;
            string plain = testoNormalizzato;
            string[] marche =
            {
                "dall avvio",  "dallavvio",  "dal avvio",  "all avvio",  "allavvio", "in avvio",
                "dall accension", "dallaccension", "all accension", "allaccension", "dall accens", "all accens",
                "con windows", "con win", "insieme a windows", "insieme a win", "partire con windows", "parte con windows",
                "parta con windows", "partono con windows", "non farlo partire", "non partire da solo", "non parta da solo",
                "non parta da sola", "quando accendo", "quando si accende", "all accendere",
            };
            foreach (string f in marche)
            {
                // Plain substring test, not word-bounded. "all accens" also matches "all
                // accensione", which is why truncated stems are listed.
                if (plain.Contains(f)) return true;
            }
            return false;
        }

        /// <summary>È quella richiesta che, presa da sola, l'intento "avvio" la dà vinta? Richiamato da
        /// [SelB] per farla restar sola anche dove non s'era riusciti a scoprire il verbo.</summary>
        public static bool ERichiestaDiToglierDallAvvio(string frase)
        {
            // A null sentence is treated as empty, which always gives false.
            string n = Testo.Normalizza(frase ?? "");
            return DiceDallAvvio(n) && ChiedeDiToglierDallAvvio(n);
        }

        /// <summary>Chiede di toglierlo: verbo di ridurre, un po' di senso in più del fariamolo, perché
        /// verso quella famiglia si può scivolare anche da lontano ("rallenta") per ben altri argomenti —
        /// le vere parole del toglierlo ne hanno almeno un po'.</summary>
        private static bool ChiedeDiToglierDallAvvio(string testoNormalizzato)
        {
            if (string.IsNullOrEmpty(testoNormalizzato)) return false;
            string plain = testoNormalizzato;
            string[] verbi =
            {
                "togli", "tolg", "toglier", "rimuov", "leva", "levar", "leval", "levat", "disattiv",
                "spegni", "spegnil", "disabilit", "non far partire", "non farlo partire", "non farla partire",
                "non partire", "non parta", "non parti", "non deve partire", "che non parta", "elimin", "cancell", "escludi", "stacca", "sfila",
                "non farmi partire", "non fargli partire", "non voglio che parta", "non voglio che parti",
                "non deve avviarsi", "che non si avvii",
            };
            foreach (string f in verbi)
            {
                // Substring match with no word boundaries. Short stems like "leva" or "tolg" match
                // anywhere in the text, which is acceptable only because a startup marker must
                // also be present.
                if (plain.Contains(f)) return true;
            }
            return false;
        }

        /// <summary>
        /// Dove ha deciso male il motore intendimentale, cos'altro avrebbe potuto essere: serve
        /// solo a dire "Forse intendevi..." in faccia a chi aveva sfiorato di risultare tra quelli
        /// non capiti, ma vicino a capire. Non decide nulla, non guida nessuna azione generica.
        /// </summary>
        public static string IntentoSfiorato(string frase)
        {
            string testo = Testo.Normalizza(frase);
            if (testo.Length == 0) return "";

            string[] parole = Testo.Parole(testo);
            foreach (var voce in Lessico.Indizi)
            {
                foreach (string parola in parole)
                {
                    if (IniziaCon(parola, voce.Item2)) return voce.Item1;
                }
            }
            return "";
        }

        /// <summary>
        /// Il modo di dire e trovato per intero e non per radice sola: "hard disc" deve valere
        /// quello, non dare anche la priorita al suo "disc" dell'avarizia del disco.
        /// </summary>
        private static bool ContieneIlModoDiDire(string testo, string modo)
        {
            if (string.IsNullOrEmpty(modo)) return false;
            int inizio = 0;
            // The search restarts one character after each rejected hit, so a match inside a
            // longer word does not hide a later whole-word match of the same idiom.
            while (inizio < testo.Length)
            {
                int posto = testo.IndexOf(modo, inizio, StringComparison.Ordinal);
                if (posto < 0) return false;

                bool primaOk = posto == 0 || testo[posto - 1] == ' ';
                int dopo = posto + modo.Length;
                bool dopoOk = dopo >= testo.Length || testo[dopo] == ' ';
                if (primaOk && dopoOk) return true;

                inizio = posto + 1;
            }
            return false;
        }

        /// Un modo di dire detto con le stesse parole in ordine diverso ("computer hai troppo
        /// lavoro" per "troppo lavoro computer") e lo stesso detto in italiano: tutte le sue
        /// parole ci sono, anche se non in fila. E piu di una parola, che basterebbe da se.
        private static bool TutteLeParoleCiSono(string[] parole, string modo)
        {
            // Empty pieces from double spaces are skipped. Tokens must match exactly, with no
            // prefix or fuzzy matching.
            foreach (string p in modo.Split(' '))
            {
                if (p.Length == 0) continue;
                bool presente = false;
                foreach (string t in parole)
                {
                    if (string.Equals(t, p, StringComparison.Ordinal)) { presente = true; break; }
                }
                if (!presente) return false;
            }
            return true;
        }

        /// <summary>
        /// Counts spaces plus one, so a double space inside an idiom adds a phantom word, raising
        /// its score and its Copertura.
        /// </summary>
        private static int ContaParole(string frase)
        {
            if (string.IsNullOrEmpty(frase)) return 0;
            int n = 1;
            foreach (char c in frase)
            {
                if (c == ' ') n++;
            }
            return n;
        }

        private static bool IniziaCon(string parola, string[] radici)
        {
            if (string.IsNullOrEmpty(parola) || radici == null) return false;
            foreach (string radice in radici)
            {
                // "do" e "fa" sono una parola da sole: basta iniziare con loro, non vale metterla
                // in mezzo dove le frasi sono senza le h con cui si ordina.
                if (radice.Length <= 2)
                {
                    if (string.Equals(parola, radice, StringComparison.Ordinal)) return true;
                    continue;
                }

                // The length check is already implied by StartsWith. A root longer than two
                // letters matches any word that begins with it, so "disc" matches "disco" and
                // "discorso" alike.
                if (parola.Length >= radice.Length && parola.StartsWith(radice, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        // Le coppie di intenti imparentati di cui sopra.
        private static readonly (string, string)[] Parenti =
        {
            ("spazio", "pulizia"),
            ("lentezza", "velocizza"),
            ("errori", "blocchi"),
            ("salute", "cosa-fare"),
            ("cosa-sai", "capacita"),
            ("backup", "ripristino"), ("consenso", "saluto"),
            ("riparazioni", "errori"), ("riparazioni", "blocchi"), ("riparazioni", "aggiornamenti"),
            ("processi", "memoria"),
        ("file-grandi", "spazio"), ("file-grandi", "pulizia"),
            ("cosa-hai-fatto", "annulla"), ("annulla", "rifiuto"),
            ("gioco", "velocizza"), ("gioco", "lentezza"),
            ("residui", "disinstalla"), ("residui", "pulizia"),
            ("registro", "cosa-hai-fatto"),
            ("periferiche", "riparazioni"),
            ("licenza", "impostazioni"), ("hardware", "memoria"),
        };

        /// Gli intenti larghi, che raccolgono molte frasi senza dire una cura precisa: se un
        /// intento piu stretto e vicino, vince quello.
        private static readonly string[] Generici = { "lentezza", "salute", "cosa-fare" };

        /// Le frasi e parole che senza un prima non si spiegano da sole.
        private static readonly string[] SoloSeCEUnPrima =
        {
            "si", "no", "ok", "okay", "va bene", "fallo", "fai", "vai", "procedi", "dai", "certo",
            "confermo", "annulla", "lascia stare", "lascia perdere", "meglio di no", "perche no",
            "quello", "quella", "il primo", "la prima", "il secondo", "anche quello"
        };

        /// Prima parola di una domanda senza punto interrogativo (la punteggiatura e
        /// l'iniziale maiuscola spariscono e bisogna indovinarla dalla prima parola) e ogni
        /// ripulito "che" usato come domanda.
        private static readonly string[] ParoleDaDomanda =
        {
            "perche", "come", "cosa", "quanto", "quanta", "quanti", "quante", "quando",
            "dove", "chi", "quale", "quali", "qual", "cos", "che"
        };

        /// Un saluto da solo, senza null'altro: "Ciao", "Hola" (dallo preprocessamento in spagnolo,
        /// che poi arriva qui).
        private static readonly string[] SalutiPuri =
        {
            "ciao", "ehi", "hey", "salve", "buongiorno", "buonasera", "buonanotte",
            "buoniorno", "hola", "ehila"
        };
    }
}
