/*
 * Turns each user message into a Reazione: AscoltaEDecidi tries a fixed, ordered chain of
 * recognisers and returns the first non-null answer, and Ascolta then reworks that answer before
 * it reaches the chat. The rework retries weak answers joined to the previous question, strips
 * plan lines from orders, adds the context preface, trends, links and correlations, and records
 * topic, answer, screen and question in Memoria. State that lasts between messages lives in
 * Memoria, Procedura (the step-by-step backup setup), Profilo (written through the archive only
 * after a skill succeeds or is refused) and a few private fields. Stato, Backup, Richiesta and the
 * Func hooks are read while a message is answered, so they must be set before calling Ascolta. A
 * proposed skill is then run with Preparami, and the outcome comes back through AnnotaEsito,
 * SkillRiuscita or SkillRifiutata.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Il ponte tra quello che la persona scrive e il resto dell'app.
    /// Ascolta, decide, e quando un'azione sul computer è sicura può anche eseguirla, passo per
    /// passo.
    ///
    /// È un motore di regole scritto a mano, di proposito: questo assistente spiega quello che
    /// misura il computer, quindi deve poter motivare ogni risposta.
    /// </summary>
    public sealed class MotoreCervello
    {
        /// <summary>
        /// Skill lookup used everywhere a skill is proposed or started. Trova looks up a skill by
        /// its own key and PerIntento by an intent. Each proposal path checks for null first, so a
        /// missing skill only means nothing is proposed.
        /// </summary>
        private readonly RegistroSkill _registro;
        /// <summary>
        /// Profile store: Carica is read once in the constructor and Salva is called only from
        /// Salva() below, after a skill is reported done or refused.
        /// </summary>
        private readonly IArchivioProfilo _archivio;
        /// <summary>
        /// Log of actions done from the chat. It is read (Leggi) for "cosa hai fatto", for undo and
        /// for the line RigaDelRegistro adds to lost-file answers, and written only by AnnotaEsito.
        /// </summary>
        private readonly IRegistroAzioni _azioni;

        /// <summary>Le parole massime di un messaggio perché il ripiego provi a trovarci una pagina.</summary>
        private const int ParoleMassimePerIlRipiego = 6;

        /// <summary>
        /// Le lettere minime di una parola perché il ripiego la prenda come il nome di una schermata.
        /// </summary>
        private const int LunghezzaMinimaPerIlRipiego = 6;

        /// <summary>
        /// Vero se l'assistente sta aspettando di sapere come vuole fare il backup: a chiederglielo
        /// è la pagina stessa, con i due pulsanti, e la risposta arriva come messaggio normale.
        /// </summary>
        private bool _aspettoIlModoDelBackup;

        /// <summary>La forma dell'ultima frase ascoltata, o null se quella non ha detto niente di utile.</summary>
        private Sintomi.Lettura _formaDellUltimaFrase;

        /// <summary>
        /// Compared with the Regola of the top cause of the security diagnosis. When that cause is
        /// this rule, or there is no cause, a non-order security question gets the general security
        /// answer instead of the diagnosis.
        /// </summary>
        private const string RegolaCheRubavaLaSicurezza = "aggiornamenti.fermi";
        /// <summary>
        /// Threshold for the measured value consumi.cpu-top in RispondiSuArea. For the lentezza and
        /// velocizza areas, a value of 30 sends the reply to the live "something is using it"
        /// situation, while 24.9 falls through to the diagnosis.
        /// </summary>
        private const double SogliaCpuViva = 25d;
        /// <summary>
        /// ProvaCatena stops collecting once it holds three distinct skill keys. Pieces after the
        /// third are not examined and are not reported as not understood.
        /// </summary>
        private const int PassiMassimi = 3;
        /// <summary>
        /// Cap shared by ProvaPiuDomande (how many separate answers are built) and
        /// LaPrimaEParcheggioLeAltre (how many extra questions become buttons).
        /// </summary>
        private const int DomandeRicordate = 3;

        /// <summary>
        /// Thread of the conversation: topic, previous question, pending proposal, clarification
        /// choices, last list, measure and screen. Ascolta ages it by one turn at the start of each
        /// message, and most recognisers close it with Chiudi before answering on a new subject.
        /// </summary>
        public MemoriaConversazione Memoria { get; } = new MemoriaConversazione();

        /// <summary>
        /// Il modo a passi del backup, finché l'utente non lo chiude o non va via.
        /// </summary>
        public ProceduraBackup Procedura { get; } = new ProceduraBackup();

        /// <summary>
        /// Replaced as a whole by the UI with the latest measurements. Nearly every answer reads it
        /// through Misurato, Valore, Testo or Tendenza, so it must be current before Ascolta is
        /// called.
        /// </summary>
        public StatoPc Stato { get; set; } = new StatoPc();

        /// <summary>
        /// Vero (predefinito) quando l'utente è esperto: allora l'assistente esegue sul posto e mostra i
        /// comandi. Falso lo porta sulla pagina.
        /// </summary>
        public bool ModalitaEsperto { get; set; } = true;

        // L'argomento della pagina da cui è arrivata la richiesta: si rimette come filo dopo la risposta.
        private string _argomentoDellaPagina = "";

        // La pagina da cui è arrivata la richiesta della schermata.
        private string _paginaDellaDomanda = "";

        /// <summary>La pagina aperta quando è stata posta la domanda, o stringa vuota.</summary>
        public string PaginaDellaDomanda { get; private set; } = "";

        // La schermata di cui l'ultima risposta ha proposto i due modi (fallo tu / guidami).
        private string _paginaDeiModiProposti = "";

        /// <summary>
        /// La schermata aperta davanti a cui sta chi scrive, se ce n'è una riconoscibile.
        /// </summary>
        public string Schermata { get; set; } = "";

        // Il contesto acquisito su questa frase, o testo vuoto se non c'era nulla da premettere.
        private string _contestoDellUltimaFrase = "";

        /// <summary>
        /// La data di oggi, passata dal resto dell'app.
        /// </summary>
        private string _oggi = "";

        /// <summary>
        /// Every dependency is optional, so the engine can be built with no arguments, using the
        /// standard skill set and in-memory stores.
        /// </summary>
        public MotoreCervello(RegistroSkill registro = null, IArchivioProfilo archivio = null, IRegistroAzioni azioni = null)
        {
            _registro = registro ?? RegistroSkill.Standard();
            _archivio = archivio ?? new ArchivioProfiloMemoria();
            _azioni = azioni ?? new RegistroAzioniMemoria();
            // If Carica returns null, a fresh profile is used. Nothing is written back until Salva
            // runs.
            Profilo = _archivio.Carica() ?? new ProfiloUtente();
        }

        public IRegistroAzioni Azioni
        {
            get { return _azioni; }
        }

        public ProfiloUtente Profilo { get; private set; }

        /// <summary>Lo stato della Cronologia file in questo momento: lo legge la UI e glielo si passa.</summary>
        public StatoBackup Backup { get; set; }

        public RegistroSkill Skill
        {
            get { return _registro; }
        }

        /// <summary>
        /// La battuta con cui l'assistente apre la chat, prima ancora che qualcuno scriva.
        /// Conta le conversazioni, così chi torna si sente riconosciuto.
        /// </summary>
        public Reazione Apertura()
        {
            // The counter changes only in memory here. It reaches the archive at the next Salva,
            // which follows a skill reported done or refused.
            Profilo.Conversazioni++;
            return Voce.Saluto(Stato, Profilo);
        }

        /// <summary>
        /// Risponde a un messaggio e, se serve, fa partire l'azione corrispondente. Restituisce
        /// una reazione: testo, eventuale pagina da aprire, eventuale riparazione.
        /// </summary>
        public Reazione Ascolta(string frase, string oggi = "")
        {
            // Cleared at every message because it is set again only when the message gets as far
            // as MotoreIntenti.Capisci near the end of AscoltaEDecidi. Without the reset, the
            // shape of an earlier message would survive an answer given by an earlier recogniser.
            _formaDellUltimaFrase = null;

            // Quale pagina stava aperta quando è stata posta questa domanda, letta prima che la
            // risposta cambi la schermata.
            PaginaDellaDomanda = Richiesta?.Pagina ?? "";

            // Un turno di vita della conversazione: le memorie a termine valgono di meno.
            Memoria.PassaUnTurno();

            // Una domanda intera in inglese si riporta alla sua forma, tenendo il "?".
            string parola = TraduzioneInglese.DomandaIntera(Testo.Normalizza(frase));
            // DomandaIntera returns an empty string when the message is not a whole English
            // question it knows, and then the message is left as typed.
            if (parola.Length > 0)
            {
                // The question mark is put back because later steps, RimettiIlSeguito among them,
                // use HaPuntoInterrogativo on this text to decide whether a joined sentence stays
                // a question.
                frase = Testo.HaPuntoInterrogativo(frase) ? parola + "?" : parola;
            }

            // Il "prima aspetta" davanti a una richiesta viene via prima di capirla.
            frase = SenzaLaPremessa(frase);

            // First pass on the message as typed, or as rewritten by the two steps above.
            Reazione r = AscoltaEDecidi(frase, oggi);

            // Taken from the first-pass answer: when it proposed "fallo tu / guidami" for a
            // screen, the next message is read against that screen by PortaDeiDueModiEDellaGuida,
            // which reads and clears this field.
            _paginaDeiModiProposti = GuideDellePagine.SchermataDeiModi(r);

            // Una risposta debole può diventare quella giusta quando chi chiede si riferisce alla
            // domanda precedente: la frase si unisce al filo e si riprova.
            if (r != null && (r.ChiedeChiarimento || ((r.NonHoCapito || r.Intento == "fuori-ambito") && EUnSeguitoPuro(frase)) || ((r.NonHoCapito || r.Intento == "fuori-ambito") && EUnaContinuazioneDichiarata(frase)) || ((r.NonHoCapito || r.Intento == "fuori-ambito") && EUnaDomandaSuQuelloDiPrima(frase)) || EUnOrdineColPronome(frase) || ((EUnSeguitoDiGiudizio(frase) || EUnDettaglioDiPrima(frase)) && Memoria != null && Memoria.DomandaViva) || (!r.NonHoCapito && r.Intento != "fuori-ambito" && r.Fiducia > 0 && r.Fiducia < 0.55)))
            {
                // Reached when the first answer asks for clarification, or is not understood or
                // off scope and the message is a pure follow-up, a declared continuation or a
                // question about the previous screen. It is also reached for any pronoun order,
                // for a judgement or detail follow-up while the previous question is still alive,
                // and for an understood answer whose Fiducia is above 0 and below 0.55. Example:
                // "perche" after a question about the disk is not understood alone, matches
                // SeguitiPuri, and is retried joined to the earlier question.
                string rimesso = RimettiIlSeguito(frase);
                // RimettiIlSeguito hands back the same string when it finds nothing to join, so
                // equality means there is nothing to retry.
                if (rimesso != frase)
                {
                    // The retry goes through AscoltaEDecidi, not Ascolta, so memory is not aged
                    // twice and the post-processing below runs once, on whichever answer is kept.
                    Reazione ripresa = AscoltaEDecidi(rimesso, oggi);
                    // The retry wins only if it is a real answer. Otherwise the first answer stays
                    // and so does the user's own wording.
                    if (ripresa != null && !ripresa.ChiedeChiarimento && !ripresa.NonHoCapito)
                    {
                        r = ripresa;
                        // From here on, order detection, topic recovery and the question recorded
                        // in Memoria all work on the joined sentence.
                        frase = rimesso;
                    }
                }
            }

            // Un messaggio corto che non si è capito, ma che nomina una schermata, porta lì.
            // Solo quando di schermata la risposta non ne ha proprio.
            if (r != null && (r.NonHoCapito || r.Intento == "fuori-ambito" || r.Intento == "saluto") && r.Schermata.Length == 0 && !MotoreIntenti.Capisci(frase).FuoriTema && FuoriTema.Riconosci(Testo.Normalizza(frase)) == null && PuoRipiegareSullaMappa(Testo.Normalizza(frase)))
            {
                // Fallback to a screen only for short messages: the answer was not understood, off
                // scope or a greeting, it carries no screen, neither MotoreIntenti nor FuoriTema
                // calls the text off topic, and PuoRipiegareSullaMappa accepts it (at most six
                // words, one of them starting with a screen word of six or more letters).
                VoceSchermata sul = MappaApp.Riconosci(Testo.Normalizza(frase));
                if (sul != null)
                {
                    // The earlier thread is closed because the reply is now about opening a
                    // screen, not about what was being discussed.
                    Memoria.Chiudi(false);
                    // ModalitaEsperto is passed so that Voce.Apertura can choose between acting in
                    // place and sending the user to the page.
                    r = Voce.Apertura(sul, ModalitaEsperto);
                }
            }

            // Un ordine su un'area misurata non ripete le righe del piano, e la coda delle altre
            // misure si rifà sul testo senza.
            if (r != null && !r.ChiedeChiarimento && r.Dettagli.Count > 0 && EUnAreaMisurata(r.Intento))
            {
                // Only orders, or answers that open with a number, lose their plan lines: when the
                // user asked for an action, the step list would repeat what is about to run. Plain
                // questions keep the plan.
                if (MotoreIntenti.Capisci(frase).Tipo == TipoFrase.Ordine || r.ApreColNumero)
                {
                    // Filters the details through EUnaRigaDelPiano, keeping everything that is
                    // neither an "Il piano" line nor a numbered "N. " line, in the original order.
                    List<string> tenute = new List<string>();
                    foreach (string riga in r.Dettagli)
                    {
                        if (!EUnaRigaDelPiano(riga))
                        {
                            tenute.Add(riga);
                        }
                    }
                    // Cleared and refilled in place rather than replaced, so any other reference
                    // to the same Dettagli list sees the filtered content.
                    r.Dettagli.Clear();
                    r.Dettagli.AddRange(tenute);
                    if (r.CodaDelleAltre.Length > 0)
                    {
                        // The old tail naming the other measures is cut out of the body, and a new
                        // tail is built from the stripped body with the same Altre, so the mention
                        // of other causes survives without the plan text.
                        string senzaCoda = r.Testo.Replace(r.CodaDelleAltre, "");
                        Voce.RifaiLaCoda(r, Voce.CodaPerQuesto(new Reazione { Testo = senzaCoda, Altre = r.Altre }));
                    }
                }
            }

            // Only answers that already have both a screen key and a label are touched. A screen
            // with an empty label keeps no button text.
            if (r != null && r.Schermata.Length > 0 && r.EtichettaSchermata.Length > 0)
            {
                // The label is rebuilt from the screen key alone, so every "open screen" button
                // uses the same wording for the same screen whichever recogniser produced it.
                r.EtichettaSchermata = Voce.ApriLaSchermata(r.Schermata);
            }

            // Le conferme non si saltano su richiesta: dirlo prima serve a chi non aveva capito
            // perché gli viene chiesto.
            if (r != null && (r.Skill.Length > 0 || r.PianoSkill.Count > 0) && ChiedeDiSaltareLaConferma(frase))
            {
                // The note goes first among the details. The skill or plan stays proposed and
                // still needs confirming.
                r.Dettagli.Insert(0, Voce.LaConfermaNonSiSalta());
            }

            // This flag is true for orders and numbered answers, and it is what
            // suppresses the context preface below.
            bool senzaPremessa = r != null && (MotoreIntenti.Capisci(frase).Tipo == TipoFrase.Ordine || r.ApreColNumero);

            // Se nell'ultima frase c'era anche un contesto e la risposta non lo richiama già,
            // glielo si premette: è il perché del consiglio.
            if (_contestoDellUltimaFrase.Length > 0 && r != null && !r.Dettagli.Contains(_contestoDellUltimaFrase) && !senzaPremessa)
            {
                // The explanation of why this area was chosen (built by Spiega) goes on top of the
                // details, and is skipped when the answer already contains that line or when the
                // message was an order or a numbered answer.
                r.Dettagli.Insert(0, _contestoDellUltimaFrase);
            }

            // Everything below records the answer in Memoria, so it runs only when an answer
            // exists.
            if (r != null)
            {
                // An intent becomes the topic only if Voce has a description for it, which keeps
                // social and technical intents such as "consenso" or "apri" from becoming the
                // thread.
                if (Voce.Descrizione(r.Intento).Length > 0)
                {
                    Memoria.RicordaArgomento(r.Intento);
                }
                else
                {
                    // When the answer's own intent has no description, the message is classified
                    // again and its area is recorded if it has one.
                    string area = MotoreIntenti.Capisci(frase).Intento;
                    if (Voce.Descrizione(area).Length > 0)
                    {
                        Memoria.RicordaArgomento(area);
                    }
                }

                // Se la richiesta è arrivata da un'altra pagina, il filo è quello della pagina.
                if (_argomentoDellaPagina.Length > 0)
                {
                    // Recorded after the answer's own topic, so a request coming from a page
                    // leaves that page's area as the latest topic.
                    Memoria.RicordaArgomento(_argomentoDellaPagina);
                }
                // Cleared here so the page topic applies only to the message that carried the
                // request.
                _argomentoDellaPagina = "";

                // Il corpo di una risposta a un fuoritema non racconta niente del computer: non si
                // salva come "l'ultima risposta".
                if (!string.IsNullOrWhiteSpace(r.Testo) && !r.Testo.StartsWith("In due parole:", StringComparison.Ordinal))
                {
                    // Fatto is stored together with the body, so a later "come lo sai" or "in
                    // parole povere" (ProvaDomandaSulRagionamento) can quote both.
                    Memoria.RicordaLaRisposta(r.Testo, r.Fatto);
                }

                if (r.Schermata.Length > 0)
                {
                    // Recorded so that a following "a cosa serve?" can be answered by
                    // ProvaDomandaSullaSchermataDiPrima.
                    Memoria.RicordaSchermata(r.Schermata);
                }

                // True only when the screen was opened immediately under the intent "apri". A
                // following "no, intendevo ..." is taken by ProvaCorrezioneDellaMeta only after
                // such an opening.
                Memoria.RicordaApertura(r.ApriSubito && r.Intento == "apri");
            }

            // Se la risposta ha elencato più di una misura, il "di quali?" che seguirà dovrà
            // scegliere fra loro.
            if (r != null && r.Altre.Count > 0 && !r.ChiedeChiarimento)
            {
                // The main cause goes first and the others follow, so positions in the remembered
                // list match the order in which the answer named them.
                List<Causa> ricordate = new List<Causa>();
                Causa prima = r.Principale;
                if (prima != null)
                {
                    ricordate.Add(prima);
                }
                // ReferenceEquals leaves out the main cause if it also appears in Altre, so it is
                // not listed twice.
                foreach (Causa c in r.Altre)
                {
                    if (!ReferenceEquals(c, prima))
                    {
                        ricordate.Add(c);
                    }
                }
                // The message is stored with the list so that later references to the list can
                // report which request produced it.
                Memoria.RicordaElencoDaCause(ricordate, frase);
            }

            if (r != null)
            {
                // True when the answer ended with the tail naming other causes, or when a list is
                // alive and this answer had more than one detail. QualiSullArgomento and
                // CosaFaccioSullArgomento return null while it is set, so a bare "quali?" or "cosa
                // faccio?" goes to the list instead.
                Memoria.AltreDetteAVoce = r.CodaDelleAltre.Length > 0 || (r.Altre.Count == 0 && Memoria.ElencoVivo && r.Dettagli.Count > 1);
            }

            if (r != null)
            {
                bool proseguito = false;
                // The first trend in Stato.Andamenti that concerns this area. Only one is ever
                // used.
                Andamento andamento = TrovaAndamento(r.Intento);
                if (andamento != null && andamento.Frase.Length > 0)
                {
                    // For "cambiato" answers whose body is the stock "everything is as before"
                    // text, the trend sentence replaces the body. Otherwise it is added once as a
                    // detail.
                    if (CorpoDiceTuttoComEra(r))
                    {
                        r.Testo = andamento.Frase;
                    }
                    else if (!r.Dettagli.Contains(andamento.Frase))
                    {
                        r.Dettagli.Add(andamento.Frase);
                    }
                    proseguito = true;
                    // The trend's cure is offered only if the answer has no skill or plan yet
                    // (OffriLaCura checks this), so it never replaces a proposal already made.
                    OffriLaCura(r, andamento.Cura);
                }

                // Un nesso fra la misura e quello che è cambiato è più forte della correlazione generica.
                Nesso nesso = proseguito ? null : INessi.Trova(Stato, r.Intento);
                // Not added again if the same sentence is already among the details.
                if (nesso != null && !r.Dettagli.Contains(nesso.Frase))
                {
                    r.Dettagli.Add(nesso.Frase);
                    proseguito = true;
                }

                // A parità di andamento o di nesso, le correlazioni nel tempo.
                if (!proseguito)
                {
                    // Correlations over time are the last choice, tried only when neither a trend
                    // nor a link was found.
                    Correlazione corr = CorrelazioniNelTempo.Trova(Stato, r.Intento);
                    if (corr != null)
                    {
                        // An empty sentence means the correlation has nothing to say for the
                        // current Stato, and nothing is added.
                        string detto = corr.Frase(Stato);
                        if (detto.Length > 0)
                        {
                            if (CorpoDiceTuttoComEra(r))
                            {
                                r.Testo = detto;
                            }
                            else if (!r.Dettagli.Contains(detto))
                            {
                                r.Dettagli.Add(detto);
                            }
                        }
                    }
                }
            }

            // Ultimo passaggio: il Fatto che ripete il corpo viene via, e i trattini delle liste
            // si tolgono prima di arrivare alla schermata.
            if (r != null)
            {
                // FattoDaMostrare removes the Fatto when the body already says it. The same
                // applies to each part of a multi-question answer.
                r.Fatto = NienteDueVolte.FattoDaMostrare(r.Testo, r.Fatto);
                foreach (ParteRisposta parte in r.Parti)
                {
                    parte.Fatto = NienteDueVolte.FattoDaMostrare(parte.Testo, parte.Fatto);
                }
                // Runs last, after every step above has finished comparing and inserting detail
                // strings.
                SenzaTrattini.Pulisci(r);
            }

            if (Memoria != null)
            {
                // Recorded after all processing, so the next message's RimettiIlSeguito and
                // ProvaLuogoDelRecupero see this message (or its joined form) as
                // DomandaPrecedente. A sub-question answered through a nested Ascolta is recorded
                // the same way.
                Memoria.RicordaDomanda(frase);
            }

            return r;
        }

        /// <summary>
        /// Accepts a message that is exactly one of SeguitiDiGiudizio, even with a leading "e ".
        /// </summary>
        private static bool EUnSeguitoDiGiudizio(string frase)
        {
            // Solo la frase che ci si aspetta come seguito di misura, anche con una "e" davanti.
            string n = Testo.Normalizza(frase);
            // The "e " is removed only when the whole text is not already in the list, because
            // some entries begin with "e" themselves: "e sicuro" matches as it is, while "e
            // conviene" becomes "conviene".
            if (n.StartsWith("e ") && Array.IndexOf(SeguitiDiGiudizio, n) < 0) n = n.Substring(2);
            return Array.IndexOf(SeguitiDiGiudizio, n) >= 0;
        }

        /// <summary>
        /// «era Comet Lake?», «erano tanti?», «stava lavorando?», «it was Comet Lake?»: il
        /// dettaglio di una cosa che la risposta di prima ha appena nominato.
        /// </summary>
        private static bool EUnDettaglioDiPrima(string frase)
        {
            // Two to six words, beginning with a past "era/erano/stava/stavano" or with "it was".
            // For example "era comet lake" is accepted, while "era" alone or a seven-word sentence
            // is not.
            string[] p = Testo.Parole(Testo.Normalizza(frase));
            if (p.Length < 2 || p.Length > 6) return false;
            // The test is on the first word only, so "it was" has to be checked as two words.
            return p[0] == "era" || p[0] == "erano" || p[0] == "stava" || p[0] == "stavano"
                || (p[0] == "it" && p[1] == "was");
        }

        /// <summary>
        /// "e quali sono?", "e di cosa si tratta?", "e come funziona?": un seguito dichiarato con
        /// la congiunzione davanti.
        /// </summary>
        private static bool EUnaContinuazioneDichiarata(string frase)
        {
            // After normalizing, the message must start with "e" or "and" followed by two to four
            // words, the first of them a question word.
            string[] p = Testo.Parole(Testo.Normalizza(frase));
            if (p.Length < 2) return false;
            if (p[0] != "e" && p[0] != "and") return false;
            int resto = p.Length - 1;
            // Example: "e quali sono" leaves two words after the conjunction, with "quali" first,
            // so it is accepted. "e quali" leaves one word and is rejected.
            if (resto < 2 || resto > 4) return false;
            return Array.Exists(ParoleCheChiedonoUnSeguito, x => x == p[1]);
        }

        /// <summary>
        /// Matches a known Windows tool name anywhere in the normalized text, as a plain substring.
        /// </summary>
        private static bool RiconosceUnoStrumentoDiWindows(string testoNormalizzato)
        {
            if (string.IsNullOrWhiteSpace(testoNormalizzato)) return false;
            foreach (string s in StrumentiDiWindows)
                if (testoNormalizzato.Contains(s, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Decides whether an unanswered short message may fall back to opening a screen. Blank
        /// text and "how do I" openings return false because they want steps. Messages of more than
        /// six words return false too.
        /// </summary>
        private static bool PuoRipiegareSullaMappa(string testoNormalizzato)
        {
            if (string.IsNullOrWhiteSpace(testoNormalizzato)) return false;
            // «come si fa», «how do i»: chiedono un passo a passo, non una pagina.
            foreach (string s in ChiedonoUnaProcedura)
                if (testoNormalizzato.StartsWith(s, StringComparison.Ordinal)) return false;
            if (Testo.Parole(testoNormalizzato).Length > ParoleMassimePerIlRipiego) return false;
            // Una parola della schermata che compare nel messaggio come prefisso, ma solo se è lunga.
            foreach (VoceSchermata v in MappaApp.Schermate)
            {
                // Only screen words of at least LunghezzaMinimaPerIlRipiego letters count, and
                // they must begin a word of the message. Short, common words therefore cannot pull
                // the user to a screen by accident.
                foreach (string parola in v.Parole)
                    if (parola.Length >= LunghezzaMinimaPerIlRipiego && MappaApp.ContieneParolaCheIniziaCon(testoNormalizzato, parola)) return true;
                // The screen's own name is normalized the same way as the message before the
                // prefix test, and a missing name counts as empty, which is always too short.
                string nome = Testo.Normalizza(v.Nome ?? "");
                if (nome.Length >= LunghezzaMinimaPerIlRipiego && MappaApp.ContieneParolaCheIniziaCon(testoNormalizzato, nome)) return true;
            }
            return false;
        }

        /// <summary>
        /// The whole normalized message must equal one of SeguitiPuri. A follow-up word inside a
        /// longer sentence does not count.
        /// </summary>
        private static bool EUnSeguitoPuro(string frase)
        {
            string n = Testo.Normalizza(frase);
            foreach (string s in SeguitiPuri)
                if (string.Equals(n, s, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Answers "is it serious?"-type questions about the current topic. Danger questions need a
        /// live question with a topic. Other gravity questions are answered even without a thread,
        /// by asking what the user means.
        /// </summary>
        private Reazione ProvaDomandaDiGravita(string frase)
        {
            if (Memoria != null && Memoria.DomandaViva && Memoria.Argomento.Length > 0)
            {
                string pericolo = Testo.Normalizza(frase).Trim();
                // The phrases in these lists start with "e", so a leading conjunction gives text
                // like "e e pericoloso". Dropping two characters leaves "e pericoloso", which
                // matches.
                if (pericolo.StartsWith("e e ", StringComparison.Ordinal)) pericolo = pericolo.Substring(2);
                // Danger questions are always answered with the negative reading (false) of
                // QuantoEGrave.
                if (Array.IndexOf(DomandeDiPericolo, pericolo) >= 0)
                {
                    Memoria.Chiudi(false);
                    return Voce.QuantoEGrave(Stato, Memoria.Argomento, false);
                }
            }

            if (Memoria == null) return null;

            // Whether there is a thread to judge, read before any closing below.
            bool filoVivo = Memoria.DomandaViva && Memoria.Argomento.Length > 0;
            string n = Testo.Normalizza(frase).Trim();
            string senzaE = "";
            if (n.StartsWith("e ", StringComparison.Ordinal)) senzaE = n.Substring(2).Trim();
            else if (n.StartsWith("and ", StringComparison.Ordinal)) senzaE = n.Substring(4).Trim();

            // A match may be exact or follow a leading "e " or "and ". For example "and is that
            // bad" becomes "is that bad".
            foreach (string domanda in DomandeDiGravita)
            {
                if (string.Equals(n, domanda, StringComparison.Ordinal) || (senzaE.Length > 0 && string.Equals(senzaE, domanda, StringComparison.Ordinal)))
                {
                    // With no live topic, the reply asks what the user is referring to, and memory
                    // is left as it is.
                    if (!filoVivo) return Voce.GraveDiCosa();
                    Memoria.Chiudi(false);
                    // The flag is true for questions asked positively ("e normale", "is that ok"),
                    // so QuantoEGrave can answer "yes, it's fine" rather than "no, it's not
                    // serious".
                    return Voce.QuantoEGrave(Stato, Memoria.Argomento, Array.IndexOf(DomandeInPositivo, domanda) >= 0);
                }
            }
            return null;
        }

        /// <summary>
        /// True when the message, after one leading "e " or "and ", is exactly a question about
        /// what a screen does, for example "e a cosa serve".
        /// </summary>
        private static bool EUnaDomandaSuQuelloDiPrima(string frase)
        {
            string n = Testo.Normalizza(frase).Trim();
            if (n.StartsWith("e ", StringComparison.Ordinal)) n = n.Substring(2).Trim();
            else if (n.StartsWith("and ", StringComparison.Ordinal)) n = n.Substring(4).Trim();
            foreach (string d in DomandeSullaSchermataDiPrima)
                if (string.Equals(n, d, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// "toglili", "remove them": un ordine che si riferisce a quello di cui si parlava.
        /// </summary>
        private static bool EUnOrdineColPronome(string frase)
        {
            // Exact match on the whole normalized message. Unlike the other follow-up tests, a
            // leading "e" is not removed here.
            string m = Testo.Normalizza(frase);
            foreach (string p in OrdiniColPronome)
                if (string.Equals(m, p, StringComparison.Ordinal))
                    return true;
            return false;
        }

        /// <summary>
        /// Unisce un seguito alla domanda precedente ancora viva, così che si capisca da sé.
        /// </summary>
        private string RimettiIlSeguito(string frase)
        {
            // Solo con la domanda precedente ancora viva.
            if (Memoria == null || !Memoria.DomandaViva) return frase;

            // Joins a short follow-up to the still-live previous question so it can be understood
            // alone. With a live subject, screen questions get the subject's name added. Detail
            // questions get the previous question put in front. Other follow-ups, after any
            // leading "e"/"and" is removed, take the words of the previous question that they do
            // not already contain.
            string n = Testo.Normalizza(frase);
            string[] p = Testo.Parole(n);

            // Example: subject "antivirus" remembered, message "cosa fa" gives "cosa fa
            // antivirus".
            if (Memoria.SoggettoVivo && EUnaDomandaSuQuelloDiPrima(frase))
                return n + " " + Testo.Normalizza(Memoria.SoggettoNome);

            // Un dettaglio di quella di prima: il filo gli dà quello che manca.
            if (EUnDettaglioDiPrima(frase)) return Testo.Normalizza(Memoria.DomandaPrecedente) + " " + n;

            // The follow-up shapes that may take the topic description when the previous question
            // is too short. Other follow-ups must pass the 2-to-4-word question-word test below.
            bool concorda = EUnSeguitoPuro(frase) || EUnOrdineColPronome(frase) || EUnSeguitoDiGiudizio(frase) || EUnDettaglioDiPrima(frase);

            // La congiunzione in testa si toglie prima di capire.
            if (p.Length > 1 && (p[0] == "e" || p[0] == "and")) { var t = new List<string>(); for (int i = 1; i < p.Length; i++) t.Add(p[i]); p = t.ToArray(); n = string.Join(" ", p); }

            // A follow-up outside those shapes must have two to four words beginning with a
            // question word, such as "quali sono" or "quanto spazio". Otherwise the message is
            // left alone.
            if (!concorda)
            {
                if (p.Length < 2 || p.Length > 4) return frase;
                if (!Array.Exists(ParoleCheChiedonoUnSeguito, x => x == p[0])) return frase;
            }

            // A previous question of fewer than three words carries too little to borrow from, so
            // the topic's description is used instead.
            string[] prima = Testo.Parole(Testo.Normalizza(Memoria.DomandaPrecedente));
            if (prima.Length < 3)
            {
                // Niente domanda da riprendere: si unisce la descrizione dell'argomento rimasto.
                if (!concorda || Memoria.Argomento.Length == 0) return frase;
                string d = Voce.Descrizione(Memoria.Argomento);
                if (d.Length == 0) return frase;

                string unito = n + " " + Testo.Normalizza(d);
                // The question mark is decided from the original message, because normalization
                // has removed it from n.
                return Testo.HaPuntoInterrogativo(frase) ? unito + "?" : unito;
            }

            // Della domanda di prima si riprende quello che il seguito non dice già.
            int inizio = Array.Exists(ParoleCheChiedonoUnSeguito, x => x == prima[0]) ? 1 : 0;
            while (inizio < prima.Length && Array.IndexOf(p, prima[inizio]) >= 0) inizio++;
            if (inizio >= prima.Length) return frase;

            bool haUnVerbo = false;
            foreach (string w in p)
            {
                // When the follow-up has a verb of its own, the previous question's verbs are left
                // out to avoid a second verb.
                if (Array.IndexOf(VerbiDelleDomande, w) >= 0) { haUnVerbo = true; break; }
            }

            List<string> aggiunte = new List<string>();
            for (int i = inizio; i < prima.Length; i++)
            {
                // Example: follow-up words [quali, sono] with previous words [quanti, programmi,
                // ho, installati]. Copying starts at "programmi". "sono" is a verb, so "ho" is
                // dropped, and the result is "quali sono programmi installati".
                if (!haUnVerbo || Array.IndexOf(VerbiDelleDomande, prima[i]) < 0) aggiunte.Add(prima[i]);
            }
            // If every remaining word was a verb and was dropped, nothing is joined and the
            // message stays as typed.
            if (aggiunte.Count == 0) return frase;

            string ripresa = n + " " + string.Join(" ", aggiunte);
            return Testo.HaPuntoInterrogativo(frase) ? ripresa + "?" : ripresa;
        }

        private Andamento TrovaAndamento(string intento)
        {
            // No state or no trends means no trend sentence, not an error.
            if (Stato == null || Stato.Andamenti == null) return null;
            foreach (Andamento a in Stato.Andamenti)
            {
                if (a != null && a.RiguardaQuestArea(intento)) return a;
            }
            return null;
        }

        /// <summary>
        /// True only for a "cambiato" answer whose body contains the VaBene text of the "cambiato"
        /// explanation, that is, the stock "nothing changed" sentence that a trend or correlation
        /// may replace.
        /// </summary>
        private static bool CorpoDiceTuttoComEra(Reazione r)
        {
            if (r == null || r.Intento != "cambiato") return false;
            Spiegazione s = Spiegazioni.Per("cambiato");
            string vaBene = s != null ? s.VaBene : "";
            return vaBene.Length > 0 && r.Testo != null && r.Testo.Contains(vaBene, StringComparison.Ordinal);
        }

        /// <summary>
        /// Adds a skill proposal to an answer that has none. It is skipped when the key is empty,
        /// the answer already carries a skill or plan, the skill is unknown, it was refused in this
        /// conversation, or the profile says it may not be offered again as of _oggi.
        /// </summary>
        private void OffriLaCura(Reazione r, string chiaveCura)
        {
            if (r == null || string.IsNullOrEmpty(chiaveCura)) return;
            if (r.Skill.Length > 0 || (r.PianoSkill != null && r.PianoSkill.Count > 0)) return;
            ISkill skill = _registro.Trova(chiaveCura);
            if (skill == null) return;
            if (Memoria.GiaRifiutata(skill.Chiave) || !Profilo.PossoRiproporre(skill.Chiave, _oggi)) return;
            // Registered in Memoria as the pending proposal, where the consent branch of
            // AscoltaEDecidi looks for what a following "sì" refers to.
            Memoria.Proponi(skill.Chiave, skill.Nome, "");
            r.Skill = skill.Chiave;
            r.EtichettaSkill = skill.Nome;
        }

        /// <summary>
        /// Special answer for slowness: it needs area lentezza or velocizza, a measured
        /// lentezza.verdetto and a verdict value of at least 1. A verdict of 0 falls back to the
        /// normal diagnosis.
        /// </summary>
        private Reazione RispostaDelDottoreDellaLentezza(Comprensione c, string area)
        {
            if (area != "lentezza" && area != "velocizza") return null;
            if (Stato == null || !Stato.Misurato("lentezza.verdetto")) return null;
            if (Stato.Valore("lentezza.verdetto", 0d) < 1d) return null;

            Reazione r = Voce.PercheELento(Stato);
            r.Intento = area;
            // With a measured cure, the repair skill is proposed with the fixed phrase "perche e
            // lento". The button label comes from Tendenza("lentezza.cura") when that is not
            // empty, otherwise from the skill name.
            if (Stato.Misurato("lentezza.cura"))
            {
                ISkill skill = _registro.PerIntento("riparazioni");
                if (skill != null && !Memoria.GiaRifiutata(skill.Chiave))
                {
                    string fraseSkill = "perche e lento";
                    Memoria.Proponi(skill.Chiave, skill.Nome, fraseSkill);
                    r.Skill = skill.Chiave;
                    string etichetta = Stato.Tendenza("lentezza.cura");
                    r.EtichettaSkill = etichetta.Length > 0 ? etichetta : skill.Nome;
                    r.FraseSkill = fraseSkill;
                    // An order such as "sistema" or "fix it" starts the repair immediately instead
                    // of waiting for a "sì".
                    if (EUnOrdineDiSistemare(c.Normalizzato))
                    {
                        r.AvviaSubito = true;
                    }
                }
            }
            else
            {
                // Without a measured cure there is nothing to propose, and the thread is closed.
                Memoria.Chiudi(false);
            }
            return r;
        }

        /// <summary>
        /// Catalog card lookup for a cure key. Each call is wrapped in try/catch, so a missing hook
        /// or one that throws simply means no card.
        /// </summary>
        public Func<string, SchedaCura> SchedaDellaCura { get; set; }

        /// <summary>
        /// Reads the most recent fixes done from screens, called with 20. Errors and null are
        /// treated as "no fixes".
        /// </summary>
        public Func<int, List<CuraFatta>> CureFatte { get; set; }

        /// <summary>
        /// Notifications currently shown, used by SpiegaLaSegnalazione. Errors and null mean none.
        /// </summary>
        public Func<IReadOnlyList<SegnalazioneMostrata>> SegnalazioniMostrate { get; set; }

        /// <summary>
        /// A request coming from another page. It holds for one message only, because
        /// PortaRichiestaDaUnAltraSchermata sets it back to null at the start of every
        /// AscoltaEDecidi.
        /// </summary>
        public RichiestaDallaSchermata Richiesta { get; set; }

        /// <summary>
        /// Maps a page class name to the topic it stands for. Several pages share a topic, and an
        /// unknown or null page gives an empty string, so no topic is recorded.
        /// </summary>
        internal static string ArgomentoDellaPagina(string pagina)
        {
            switch (pagina ?? "")
            {
                case "DashboardPage":
                case "RiparazioniPage":
                    return "salute";
                case "SpeedUpPage":
                    return "velocizza";
                case "StartupPage":
                    return "avvio";
                case "ProcessesPage":
                    return "processi";
                case "TuningPage":
                    return "batteria";
                case "PuliziaPage":
                case "SpazioPage":
                    return "pulizia";
                case "SpaceAnalyzerPage":
                    return "spazio";
                case "UninstallerPage":
                    return "disinstalla";
                case "HardwareInfoPage":
                case "HardwareEDischiPage":
                    return "hardware";
                case "PrevisionePage":
                    return "disco-salute";
                case "HealthTrendPage":
                case "CosaECambiatoPage":
                case "SaluteNelTempoPage":
                    return "cambiato";
                case "BackupPage":
                    return "backup";
                case "RestorePointPage":
                    return "ripristino";
                case "UpdatesPage":
                    return "aggiornamenti";
                case "EventLogPage":
                    return "errori";
                case "AdvancedToolsPage":
                    return "riparazioni";
                case "RecuperoFilePage":
                    return "file-spariti";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Offers a catalog cure on an answer and returns whether a proposal was actually added. It
        /// does nothing when the answer already carries a skill or plan.
        /// </summary>
        internal bool OffriLaCuraDelCatalogo(Reazione r, string chiave)
        {
            if (r == null || string.IsNullOrWhiteSpace(chiave)) return false;
            if (r.Skill.Length > 0 || (r.PianoSkill != null && r.PianoSkill.Count > 0)) return false;

            // A catalog key that has an equivalent chat skill goes through OffriLaCura, and
            // success is judged by whether r.Skill was filled.
            string equivalente = CureDalCatalogo.SkillEquivalente(chiave);
            if (equivalente.Length > 0)
            {
                OffriLaCura(r, equivalente);
                return r.Skill.Length > 0;
            }

            SchedaCura scheda = null;
            try
            {
                scheda = SchedaDellaCura?.Invoke(chiave);
            }
            catch
            {
                scheda = null;
            }
            // No card (missing hook, exception or unknown key) or a card with Porta set means no
            // proposal. A cure refused earlier in this conversation, stored under "cura:" plus the
            // key, is not offered again.
            if (scheda == null || scheda.Porta) return false;
            if (Memoria.GiaRifiutata("cura:" + chiave)) return false;

            string fraseSkill = SkillCura.FrasePer(chiave);
            // Every catalog cure uses the shared skill "cura". The key travels inside the phrase
            // SkillCura.FrasePer builds, so one skill can run any card.
            Memoria.Proponi("cura", scheda.Titolo, fraseSkill);
            r.Skill = "cura";
            r.EtichettaSkill = scheda.Titolo;
            r.FraseSkill = fraseSkill;
            return true;
        }

        /// <summary>
        /// Public entry for the UI. It returns null when the cure cannot be offered, for example
        /// because it was refused or its card is missing.
        /// </summary>
        public Reazione ProponiCura(string chiave)
        {
            Reazione r = new Reazione { Intento = "riparazioni", Fiducia = 0.9, Icona = "Wrench24" };
            if (!OffriLaCuraDelCatalogo(r, chiave)) return null;
            r.Testo = Voce.PropostaDiCura(r.EtichettaSkill, chiave);
            return r;
        }

        /// <summary>
        /// Merges the chat's action log with up to 20 fixes done from screens, so "cosa hai fatto"
        /// and undo see both. A failed or empty read returns just a copy of the chat entries,
        /// unsorted.
        /// </summary>
        private List<VoceRegistro> ConLeCureFatte(List<VoceRegistro> dallaChat)
        {
            List<VoceRegistro> tutte = new List<VoceRegistro>(dallaChat ?? new List<VoceRegistro>());
            List<CuraFatta> cure = null;
            try
            {
                cure = CureFatte?.Invoke(20);
            }
            catch
            {
                cure = null;
            }
            if (cure == null || cure.Count == 0) return tutte;

            HashSet<string> giaAnnotate = new HashSet<string>(StringComparer.Ordinal);
            foreach (VoceRegistro v in tutte)
            {
                // Chat entries that already carry a cure undo keep the fix id in DatiAnnullo.
                // Collecting these ids keeps the same fix from being listed twice.
                if (v.ChiaveAnnullo == "cura.annulla" && !string.IsNullOrEmpty(v.DatiAnnullo))
                {
                    giaAnnotate.Add(v.DatiAnnullo);
                }
            }

            foreach (CuraFatta cura in cure)
            {
                // Fixes with no id cannot be matched or undone and are skipped.
                if (string.IsNullOrEmpty(cura.Id) || giaAnnotate.Contains(cura.Id)) continue;
                VoceRegistro voce = new VoceRegistro();
                voce.Quando = cura.Quando;
                voce.Skill = "cura";
                voce.Cosa = Loc.T("Riparazione dalla schermata: {0}", "Fix from the screen: {0}", cura.Cosa);
                voce.Esito = cura.Riuscita ? "riuscita" : "fallita";
                voce.ComeAnnullo = cura.Annullabile
                    ? Loc.T("Si può annullare: rimetto com'era quello che la riparazione ha cambiato (è la stessa voce di “Cosa è cambiato”).", "It can be undone: I put back what the fix changed (it's the same entry as in “What changed”).")
                    : Loc.T("Non c'è niente da ripristinare: la riparazione non ha cambiato impostazioni (per esempio ha solo riavviato qualcosa e riletto lo stato), oppure è già stata annullata.", "There's nothing to restore: the fix didn't change any settings (for example it only restarted something and read the state again), or it has already been undone.");
                // Only undoable fixes get the undo key and id, which is what an undo offer needs
                // to find the fix again.
                voce.ChiaveAnnullo = cura.Annullabile ? "cura.annulla" : "";
                voce.DatiAnnullo = cura.Annullabile ? cura.Id : "";
                tutte.Add(voce);
            }

            // Descending ordinal sort on the Quando text. A missing Quando counts as empty and so
            // ends up last.
            tutte.Sort((x, y) => string.CompareOrdinal(y.Quando ?? "", x.Quando ?? ""));
            return tutte;
        }

        /// <summary>
        /// Answers a request sent from another page. A catalog cure is tried first, with the page's
        /// facts put in front. If the cure cannot be offered and there is no repair key either,
        /// null lets the normal chain answer the message.
        /// </summary>
        private Reazione RispondiAllaRichiestaDallaSchermata(RichiestaDallaSchermata rq, string frase)
        {
            if (rq == null) return null;
            string fatti = (rq.Fatti ?? "").Trim();

            if (!string.IsNullOrWhiteSpace(rq.Cura))
            {
                Reazione r = new Reazione { Intento = "riparazioni", Fiducia = 0.9, Icona = "Wrench24" };
                // The thread is closed before the attempt, so it stays closed even when the cure
                // is not offered.
                Memoria.Chiudi(false);
                if (OffriLaCuraDelCatalogo(r, rq.Cura))
                {
                    r.Testo = (fatti.Length > 0 ? fatti + " " : "") + Voce.PropostaDiCura(r.EtichettaSkill, rq.Cura);
                    return r;
                }
                if (string.IsNullOrWhiteSpace(rq.Dottore)) return null;
            }

            // A repair key is used only if ChiaviRiparazione recognises it as a repair key. Any
            // other key returns null and the message goes through the normal chain.
            if (!string.IsNullOrWhiteSpace(rq.Dottore) && ChiaviRiparazione.EDelDottore(rq.Dottore))
            {
                ISkill skill = _registro.PerIntento("riparazioni");
                if (skill == null) return null;
                Memoria.Chiudi(false);
                string fraseSkill = SkillRiparazioni.FrasePerIlDottore(rq.Dottore);
                Memoria.Proponi(skill.Chiave, skill.Nome, fraseSkill);
                Reazione r = Voce.ProponiRiparazione(Testo.Normalizza(fraseSkill), skill);
                r.Intento = "riparazioni";
                r.FraseSkill = fraseSkill;
                if (fatti.Length > 0)
                {
                    r.Testo = fatti + " " + r.Testo;
                }
                return r;
            }
            return null;
        }

        /// <summary>
        /// Fills in missing context for a message from the previous topic, the open screen or the
        /// current measured trouble, in that order of priority. It also rewrites c's intent and
        /// confidence. It is skipped for off-topic, social and backward-referring messages and for
        /// messages that name an unrelated subject.
        /// </summary>
        private void LeggiIlContesto(Comprensione c, string argomentoPrima)
        {
            _contestoDellUltimaFrase = "";
            if (c == null || c.FuoriTema) return;
            if (Intenti.ESociale(c.Intento) || c.RiferitaAlPrecedente) return;
            if (NominaUnAltroArgomento(c)) return;

            // Built once and read for the screen-based guess (DallaSchermata) and by Spiega.
            Contesto ctx = new Contesto { Schermata = Schermata, ArgomentoPrima = argomentoPrima };
            string guaio = Contesto.IlGuaioDiAdesso(Stato);

            // An off-scope message becomes a guessed area only when something ties it to the
            // computer. Confidence 0.47 keeps it below the 0.55 mark, but the non-empty
            // explanation stops NonSonoSicuroDiAverCapito from asking for confirmation.
            if (c.Intento == "fuori-ambito")
            {
                if (!QualcosaLaLegaAlComputer(c, argomentoPrima)) return;
                string scelto = PrimoNonVuoto(argomentoPrima, ctx.DallaSchermata(), guaio);
                if (scelto.Length == 0) return;
                c.Intento = scelto;
                c.Fiducia = 0.47;
                _contestoDellUltimaFrase = Spiega(scelto, argomentoPrima, ctx, guaio);
                return;
            }

            // For an ambiguous message, the context may only choose between the two candidates
            // already found. A guess that is neither leaves the ambiguity for Voce.Chiarimento.
            if (c.Ambigua)
            {
                string scelto = PrimoNonVuoto(argomentoPrima, ctx.DallaSchermata(), guaio);
                if (scelto.Length == 0) return;
                if (scelto != c.Intento && scelto != c.Alternativa) return;
                if (scelto == c.Alternativa)
                {
                    c.Alternativa = c.Intento;
                    c.Intento = scelto;
                }
                c.Ambigua = false;
                // Capped at 0.54 so the answer still counts as uncertain. An answer that proposes
                // nothing and has no Fatto is then marked not understood at the end of
                // AscoltaEDecidi.
                c.Fiducia = Math.Min(c.Fiducia, 0.54);
                _contestoDellUltimaFrase = Spiega(c.Intento, argomentoPrima, ctx, guaio);
                return;
            }

            // A vague "qualcosa non va" with no subject takes the context area, unless that area
            // is the one already found.
            if (c.DallaForma != null && c.DallaForma.Sintomo == "qualcosa-non-va" && c.DallaForma.Soggetto.Length == 0)
            {
                string scelto = PrimoNonVuoto(argomentoPrima, ctx.DallaSchermata(), guaio);
                if (scelto.Length > 0 && scelto != c.Intento)
                {
                    c.Intento = scelto;
                    c.Fiducia = 0.47;
                    _contestoDellUltimaFrase = Spiega(scelto, argomentoPrima, ctx, guaio);
                    return;
                }
            }

            // A subject named without a symptom (for example a part of the computer) is pointed at
            // the current measured trouble, if Sintomi says that subject can be involved in it.
            if (c.DallaForma != null && c.DallaForma.Soggetto.Length > 0 && c.DallaForma.Sintomo.Length == 0 && guaio.Length > 0 && guaio != c.Intento && Sintomi.PuoRiguardare(c.DallaForma.Soggetto, guaio))
            {
                c.Intento = guaio;
                c.Fiducia = 0.47;
                _contestoDellUltimaFrase = Spiega(guaio, argomentoPrima, ctx, guaio);
            }
        }

        /// <summary>
        /// True for an off-scope message that is a follow-up to a live topic, an outburst, or a
        /// message that uses a word about the computer.
        /// </summary>
        private static bool QualcosaLaLegaAlComputer(Comprensione c, string argomentoPrima)
        {
            if (argomentoPrima.Length > 0 && EUnSeguito(c.Normalizzato)) return true;
            if (c.Tipo == TipoFrase.Sfogo) return true;
            return ParlaDiQuestoComputer(c);
        }

        /// <summary>
        /// True when the message reads as a continuation: one or two words that are all "e", "ma"
        /// or one-word question words, or a first word "e", or any word from ParoleDaSeguito.
        /// Examples: "ma perche" and "allora" are accepted, "schermo rotto" is not.
        /// </summary>
        private static bool EUnSeguito(string normalizzato)
        {
            string[] parole = Testo.Parole(normalizzato ?? "");
            if (parole.Length == 0) return false;

            if (parole.Length <= 2)
            {
                bool tutteDiSeguito = true;
                foreach (string p in parole)
                {
                    bool diSeguito = string.Equals(p, "e", StringComparison.Ordinal) || string.Equals(p, "ma", StringComparison.Ordinal);
                    if (!diSeguito)
                    {
                        foreach (string d in DomandeDiUnaParola)
                        {
                            if (string.Equals(p, d, StringComparison.Ordinal))
                            {
                                diSeguito = true;
                                break;
                            }
                        }
                    }
                    if (!diSeguito)
                    {
                        tutteDiSeguito = false;
                        break;
                    }
                }
                if (tutteDiSeguito) return true;
            }

            if (string.Equals(parole[0], "e", StringComparison.Ordinal)) return true;

            foreach (string p in parole)
            {
                foreach (string s in ParoleDaSeguito)
                {
                    if (string.Equals(p, s, StringComparison.Ordinal)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when the security diagnosis has no top cause or only the cause named
        /// RegolaCheRubavaLaSicurezza. Only then does a non-order security question get the general
        /// security answer.
        /// </summary>
        private bool SullaSicurezzaLaDiagnosiNonHaNienteDiMeglio()
        {
            Diagnosi diagnosi = MotoreDiagnosi.Valuta(Stato, "sicurezza");
            Causa prima = diagnosi != null ? diagnosi.Prima : null;
            if (prima == null) return true;
            return string.Equals(prima.Regola, RegolaCheRubavaLaSicurezza, StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds the blue-screen vocabulary from the fixed words plus every form
        /// CodiciSchermataBlu knows, with duplicates removed. It is called by a static initializer,
        /// so ParoleDellaSchermataBlu must stay declared above ParoleEcodiciDellaSchermataBlu: C#
        /// runs static field initializers in textual order, and moving it below would pass null to
        /// the List constructor.
        /// </summary>
        private static string[] MettiInsieme()
        {
            List<string> tutte = new List<string>(ParoleDellaSchermataBlu);
            foreach (string forma in CodiciSchermataBlu.TutteLeForme())
            {
                if (!tutte.Contains(forma)) tutte.Add(forma);
            }
            return tutte.ToArray();
        }

        /// <summary>
        /// True when the classification is too weak to answer without asking. Social, off-scope,
        /// outburst, backward-referring and negated messages, and messages with a context
        /// explanation, never qualify. Fiducia of 0.55 or more passes.
        /// </summary>
        private static bool NonSonoSicuroDiAverCapito(Comprensione c)
        {
            if (c == null) return false;
            if (Intenti.ESociale(c.Intento) || c.Intento == "fuori-ambito") return false;
            if (c.Tipo == TipoFrase.Sfogo) return false;
            if (c.RiferitaAlPrecedente || c.Negata) return false;
            if (c.PercheDalContesto.Length > 0) return false;
            if (c.Fiducia >= 0.55) return false;
            // Under 0.55, ambiguity always asks. Clues, or a complete shape with a subject, are
            // enough to answer anyway.
            if (c.Ambigua) return true;
            if (c.Indizi.Count > 0) return false;
            if (c.DallaForma != null && c.DallaForma.Completa && c.DallaForma.Soggetto.Length > 0) return false;
            return true;
        }

        /// <summary>
        /// Substring test on the already normalized text, so "recycle" also matches "recycle bin".
        /// </summary>
        internal static bool ParlaDelCestino(string fraseNormalizzata)
        {
            if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return false;
            foreach (string p in ParoleDelCestino)
                if (fraseNormalizzata.Contains(p, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// The text is padded with spaces so words at the start or end match as whole words. "non
        /// ho svuotato il cestino" is negated, while "nonno" does not match " non ".
        /// </summary>
        private static bool ENegata(string fraseNormalizzata)
        {
            if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return false;
            string t = " " + fraseNormalizzata + " ";
            return t.Contains(" non ", StringComparison.Ordinal) || t.Contains(" mai ", StringComparison.Ordinal) || t.Contains(" lascia stare ", StringComparison.Ordinal) || t.Contains(" senza ", StringComparison.Ordinal);
        }

        /// <summary>
        /// Plain substring test. Any of the loss phrases anywhere in the normalized text counts.
        /// </summary>
        internal static bool RaccontaUnaPerdita(string fraseNormalizzata)
        {
            if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return false;
            foreach (string p in RaccontanoUnaPerdita)
                if (fraseNormalizzata.Contains(p, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Normalizes internally, unlike the two helpers above, and searches both fixed words and
        /// stop-code forms.
        /// </summary>
        internal static bool ParlaDiSchermataBlu(string frase)
        {
            string n = Testo.Normalizza(frase);
            if (n.Length == 0) return false;
            foreach (string p in ParoleEcodiciDellaSchermataBlu)
                if (n.Contains(p, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Any of the "don't ask me" phrases anywhere in the normalized message counts.
        /// </summary>
        internal static bool ChiedeDiSaltareLaConferma(string frase)
        {
            string n = Testo.Normalizza(frase);
            foreach (string p in SaltaLaConferma)
                if (n.Contains(p, StringComparison.Ordinal)) return true;
            return false;
        }

        // Un "sì" o un "no" nudo: li prende solo quando sono l'intero messaggio.
        internal static bool EParolaSecca(string normalizzato, bool si) =>
            EUnaParolaSecca(normalizzato, si ? ParoleDiSiSecco : ParoleDiNoSecco);

        /// <summary>
        /// The trimmed message must equal an entry exactly, so "si" counts but "si pero dopo" does
        /// not. Empty or null text is never a bare word.
        /// </summary>
        private static bool EUnaParolaSecca(string normalizzato, string[] elenco)
        {
            string m = (normalizzato ?? "").Trim();
            if (m.Length == 0) return false;
            foreach (string p in elenco)
                if (string.Equals(m, p, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Recognises plan lines: text starting with "Il piano", or with digits followed by ". "
        /// and at least one more character. "12. Libera spazio" is a plan line. "3.5 GB liberi" is
        /// not, because the dot is followed by a digit.
        /// </summary>
        private static bool EUnaRigaDelPiano(string dettaglio)
        {
            string t = (dettaglio ?? "").TrimStart();
            if (t.Length == 0) return false;
            if (t.StartsWith("Il piano", StringComparison.Ordinal)) return true;
            int cifre = 0;
            while (cifre < t.Length && char.IsDigit(t[cifre])) cifre++;
            return cifre > 0 && cifre + 1 < t.Length && t[cifre] == '.' && t[cifre + 1] == ' ';
        }

        /// <summary>
        /// Areas that have their own measurements. Only these lose their plan lines when the user
        /// gives an order.
        /// </summary>
        private static bool EUnAreaMisurata(string intento)
        {
            switch (intento)
            {
                case "salute":
                case "spazio":
                case "errori":
                case "backup":
                case "pulizia":
                case "memoria":
                case "disco-salute":
                case "avvio":
                case "processi":
                case "batteria":
                case "temperatura":
                case "disinstalla":
                case "aggiornamenti":
                case "ripristino":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Argument order is the priority. The first non-empty value wins, and "" comes back when
        /// all are empty.
        /// </summary>
        private static string PrimoNonVuoto(params string[] valori)
        {
            foreach (string v in valori)
                if (!string.IsNullOrEmpty(v)) return v;
            return "";
        }

        /// <summary>
        /// Takes the request from another page and clears it at once, so it serves exactly one
        /// message. It sets the page topic and page even when the request turns out empty.
        /// </summary>
        private Reazione PortaRichiestaDaUnAltraSchermata(string frase)
        {
            RichiestaDallaSchermata rq = Richiesta;
            Richiesta = null;
            if (rq != null)
            {
                _argomentoDellaPagina = ArgomentoDellaPagina(rq.Pagina);
            }
            // Reset to "" when there is no request, so a page from an earlier message does not
            // linger.
            _paginaDellaDomanda = rq?.Pagina ?? "";
            // An empty request, or a backup setup in progress, leaves the message to the rest of
            // the chain. The setup keeps priority over requests from other screens.
            if (rq == null || rq.Vuota || Procedura.InCorso) return null;
            return RispondiAllaRichiestaDallaSchermata(rq, frase);
        }

        /// <summary>
        /// Cures and repair keys named in words. A cure name wins over a repair key, and nothing
        /// happens during the backup setup.
        /// </summary>
        private Reazione PortaCuraANome(string frase)
        {
            if (Procedura.InCorso) return null;
            var (cura, dottore) = CureAParole.Riconosci(Testo.Normalizza(frase));

            if (cura.Length > 0)
            {
                // A cure refused earlier in this conversation is not offered again. Null lets
                // later recognisers answer the message.
                if (Memoria.GiaRifiutata("cura:" + cura)) return null;
                Reazione r = new Reazione { Intento = "riparazioni", Fiducia = 0.9, Icona = "Wrench24" };
                Memoria.Chiudi(false);
                if (OffriLaCuraDelCatalogo(r, cura))
                {
                    r.Testo = Voce.PropostaDiCura(r.EtichettaSkill, cura);
                    return r;
                }
                return null;
            }

            if (dottore.Length > 0 && ChiaviRiparazione.EDelDottore(dottore))
            {
                ISkill skill = _registro.PerIntento("riparazioni");
                if (skill == null) return null;
                Memoria.Chiudi(false);
                string fraseSkill = SkillRiparazioni.FrasePerIlDottore(dottore);
                Memoria.Proponi(skill.Chiave, skill.Nome, fraseSkill);
                Reazione r = Voce.ProponiRiparazione(Testo.Normalizza(fraseSkill), skill);
                r.Intento = "riparazioni";
                r.FraseSkill = fraseSkill;
                return r;
            }
            return null;
        }

        /// <summary>
        /// A catalog key typed directly in the message, recognised by SkillCura.ChiaveDallaFrase.
        /// </summary>
        private Reazione PortaChiaveDelCatalogoScrittaAMano(string frase)
        {
            string chiave = SkillCura.ChiaveDallaFrase(frase);
            if (chiave.Length == 0 || Procedura.InCorso) return null;
            Reazione r = new Reazione { Intento = "riparazioni", Fiducia = 0.9, Icona = "Wrench24" };
            Memoria.Chiudi(false);
            if (!OffriLaCuraDelCatalogo(r, chiave)) return null;
            r.Testo = Voce.PropostaDiCura(r.EtichettaSkill, chiave);
            return r;
        }

        /// <summary>
        /// Lost-after-emptying-the-bin story: the message must mention the bin, tell of a loss and
        /// not be negated. "ho svuotato il cestino per sbaglio" qualifies, and "non ho svuotato il
        /// cestino" does not.
        /// </summary>
        private Reazione PortaCestinoSvuotato(string frase)
        {
            string n = Testo.Normalizza(frase);
            if (!ParlaDelCestino(n) || !RaccontaUnaPerdita(n) || ENegata(n)) return null;
            Memoria.Chiudi(false);
            return MotoreSituazioni.Rispondi("file-spariti", Stato, Backup, _registro, "");
        }

        /// <summary>
        /// Backup orders, checked in this sequence: turning off the automatic backup, then setup or
        /// change requests, then resuming a setup set aside earlier, then "already configured"
        /// unless the user wants to redo it, and otherwise offering the two modes.
        /// </summary>
        private Reazione PortaOrdiniSulBackup(string frase)
        {
            if (ProceduraBackup.ChiedeDiSpegnereLAutomatico(frase))
            {
                Memoria.Chiudi(false);
                ISkill spegni = Skill.Trova("backup-automatico-off");
                if (spegni != null) return Voce.Avvio(spegni, Stato, false, "");
                return null;
            }

            // Short setup follow-ups count only while the topic starts with "backup", which covers
            // every backup-related topic key.
            bool seguitoDaImpostare = Memoria.Argomento.StartsWith("backup", StringComparison.Ordinal) && ProceduraBackup.EUnSeguitoDaImpostare(frase);
            if (!ProceduraBackup.ChiedeDiImpostare(frase) && !ChiedeDiCambiareIlBackup(frase) && !seguitoDaImpostare) return null;

            Memoria.Chiudi(false);
            if (Procedura.PuoRiprendere) return Procedura.Riprendi();
            if (Backup != null && Backup.Configurato && !VuoleRifarlo(frase)) return Voce.BackupGiaConfigurato(Backup);

            // I due modi li propone la pagina: la risposta arriva come messaggio normale.
            _aspettoIlModoDelBackup = true;
            // The flag set just before makes the next message, whatever it says, go first to the
            // mode choice in PortaDeiDueModiEDellaGuida, which clears it.
            return ModiDelBackup.Proponi(ModiDelBackup.SullaPaginaBackup(PaginaDellaDomanda));
        }

        private string Spiega(string scelto, string argomentoPrima, Contesto ctx, string guaio)
        {
            List<string> motivi = new List<string>();
            if (argomentoPrima.Length > 0 && argomentoPrima == scelto)
            {
                motivi.Add(Loc.T("l'argomento era già {0}", "the topic was already {0}", Voce.Descrizione(argomentoPrima)));
            }
            string dallaSchermata = ctx.DallaSchermata();
            if (dallaSchermata.Length > 0 && dallaSchermata == scelto)
            {
                // Shows the screen's translated name when the map knows the key, and the raw key
                // otherwise.
                VoceSchermata voce = MappaApp.Trova(ctx.Schermata);
                motivi.Add(Loc.T("sei sulla schermata {0}", "you're on the {0} screen", voce != null ? voce.NomeLoc : ctx.Schermata));
            }
            if (guaio.Length > 0 && guaio == scelto)
            {
                // A measured trouble is given as a reason only if Contesto can name it.
                string nome = Contesto.ComeSiChiamaIlGuaio(guaio, Stato);
                if (nome.Length > 0)
                {
                    motivi.Add(Loc.T("ho misurato che {0}", "I measured that {0}", nome));
                }
            }
            if (motivi.Count == 0) return "";
            return Loc.T("Ho risposto su questo perché ", "I answered about this because ") + string.Join(Loc.T(", e ", ", and "), motivi) + Loc.T(". Se intendevi altro, riscrivilo con altre parole.", ". If you meant something else, write it in other words.");
        }

        private static bool GiaDettoComeHoLetto(Reazione r)
        {
            foreach (string riga in r.Dettagli)
            {
                if (riga != null && (riga.StartsWith("Ho capito", StringComparison.Ordinal) || riga.StartsWith("Here's what I understood", StringComparison.Ordinal)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Handles the answer to a two-way offer. First comes a pending backup-mode choice. Then
        /// comes the "fallo tu / guidami" choice for the screen offered by the previous answer.
        /// Last, a direct request to be guided through a page is tried. Frase is passed by ref
        /// because "fallo tu" is rewritten into a plain consent.
        /// </summary>
        private Reazione PortaDeiDueModiEDellaGuida(ref string frase)
        {
            if (_aspettoIlModoDelBackup)
            {
                // Cleared before reading the choice, so the pending choice lasts one message. A
                // reply that is neither mode falls through with the flag already gone.
                _aspettoIlModoDelBackup = false;
                switch (ModiDelBackup.Scelta(frase))
                {
                    case SceltaDelModo.FalloTu:
                        Memoria.Chiudi(false);
                        return Procedura.Avvia();
                    case SceltaDelModo.Guidami:
                        Memoria.Chiudi(false);
                        // Uses the page of the current request, set moments earlier by
                        // PortaRichiestaDaUnAltraSchermata.
                        return ModiDelBackup.Guida(ModiDelBackup.SullaPaginaBackup(_paginaDellaDomanda));
                }
            }

            // Read and cleared together, so the screen offer also applies to one message only.
            string modiProposti = _paginaDeiModiProposti;
            _paginaDeiModiProposti = "";
            if (modiProposti.Length > 0 && !Procedura.InCorso)
            {
                switch (ModiDelBackup.Scelta(frase, false))
                {
                    case SceltaDelModo.FalloTu:
                        // Rewriting the caller's message to "sì"/"yes" lets the consent branch
                        // start the pending proposal. Nothing is returned here, so the rest of
                        // AscoltaEDecidi runs on the rewritten text.
                        frase = Loc.T("sì", "yes");
                        break;
                    case SceltaDelModo.Guidami:
                        // If the message names a screen once the polite formulas are removed, it
                        // is treated as a request for that screen and not as "guide me here".
                        if (MappaApp.Riconosci(GuideDellePagine.SenzaLeFormule(Testo.Normalizza(frase))) == null)
                        {
                            Memoria.Chiudi(false);
                            // The flag tells the guide whether the screen being explained is the
                            // very page the question came from.
                            return GuideDellePagine.Guida(modiProposti, string.Equals(modiProposti, GuideDellePagine.SchermataDellaPagina(_paginaDellaDomanda), StringComparison.Ordinal));
                        }
                        break;
                }
            }

            if (!Procedura.InCorso)
            {
                // A direct request for a walkthrough of a page. It is skipped during the backup
                // setup.
                string dove = GuideDellePagine.DoveGuidare(Testo.Normalizza(frase), _paginaDellaDomanda);
                if (dove.Length > 0)
                {
                    Memoria.Chiudi(false);
                    return GuideDellePagine.Guida(dove, string.Equals(dove, GuideDellePagine.SchermataDellaPagina(_paginaDellaDomanda), StringComparison.Ordinal));
                }
            }
            return null;
        }

        /// <summary>
        /// Runs the message through the recognisers in a fixed order, and the first non-null answer
        /// is returned. Page requests, typed catalog keys and pending two-way choices come first.
        /// Notification questions and the backup setup come next, then fixed knowledge tables, then
        /// follow-ups to the thread. Only at the end is the message classified by MotoreIntenti.
        /// Moving a recogniser changes which answer wins when several match.
        /// </summary>
        private Reazione AscoltaEDecidi(string frase, string oggi = "")
        {
            if (!string.IsNullOrEmpty(oggi))
            {
                // An empty date keeps the previous day, which may also have been set through
                // Oggi(), so later calls without a date still use a date for the re-propose
                // checks.
                _oggi = oggi;
            }

            Reazione dallaSchermata = PortaRichiestaDaUnAltraSchermata(frase);
            if (dallaSchermata != null) return dallaSchermata;

            Reazione chiaveAMano = PortaChiaveDelCatalogoScrittaAMano(frase);
            if (chiaveAMano != null) return chiaveAMano;

            Reazione modi = PortaDeiDueModiEDellaGuida(ref frase);
            if (modi != null) return modi;

            // Questions about shown notifications are ignored during the backup setup, so the
            // setup's own replies are not taken over.
            if (!Procedura.InCorso)
            {
                IReadOnlyList<SegnalazioneMostrata> mostrate = null;
                try
                {
                    mostrate = SegnalazioniMostrate?.Invoke();
                }
                catch
                {
                    mostrate = null;
                }
                Reazione segnalazione = SpiegaLaSegnalazione.Rispondi(frase, mostrate);
                if (segnalazione != null)
                {
                    Memoria.Chiudi(false);
                    return segnalazione;
                }
            }

            // During the backup setup: exiting cancels it, a different question sets it aside and
            // is answered, a yes at the summary asks the UI to switch the backup on, and anything
            // else is one setup step. A null step answer lets the normal chain run.
            if (Procedura.InCorso)
            {
                if (ProceduraBackup.EsceDavvero(frase)) return Procedura.Annulla();
                if (ProceduraBackup.VaMessaDaParte(frase))
                {
                    Procedura.MettiDaParte();
                    // After setting the setup aside, the message is answered through the whole
                    // Ascolta pipeline, which ages and records Memoria once more. The outer
                    // Ascolta then post-processes the returned answer again.
                    Reazione altrove = Ascolta(frase, oggi);
                    altrove.Dettagli.Insert(0, Loc.T("Ho messo da parte l'impostazione del backup per rispondere, e quello che mi hai già detto me lo tengo: per riprendere da lì, scrivi \"impostami il backup\".", "I've set the backup setup aside to answer, and I'm keeping what you already told me: to pick up from there, write \"set up the backup for me\"."));
                    return altrove;
                }
                if (Procedura.Passo == PassoBackup.Riepilogo && ProceduraBackup.EUnSiAlRiepilogo(frase))
                {
                    // Nothing is switched on here. AttivaBackup tells the caller to do it, and the
                    // setup summary is what is being confirmed.
                    return new Reazione { Intento = "backup.procedura", Fiducia = 0.9, Icona = "CloudArrowUp24", Testo = Loc.T("Attivazione del backup…", "Turning on the backup…"), AttivaBackup = true };
                }
                Reazione passo = Procedura.Rispondi(frase);
                if (passo != null) return passo;
            }

            Reazione cestino = PortaCestinoSvuotato(frase);
            if (cestino != null) return cestino;

            // A question about whether a backup exists is answered from the Backup status the UI
            // supplied, and that may be null.
            if (DomandeDiStato.ChiedeStatoBackup(Testo.Normalizza(frase)))
            {
                Memoria.Chiudi(false);
                return Voce.StatoDelBackup(Backup);
            }

            Reazione ordiniBackup = PortaOrdiniSulBackup(frase);
            if (ordiniBackup != null) return ordiniBackup;

            Reazione correzione = ProvaCorrezioneDellaMeta(frase);
            if (correzione != null) return correzione;

            Reazione luogo = ProvaLuogoDelRecupero(frase, oggi);
            if (luogo != null) return luogo;

            Reazione doveSalva = ProvaDoveSalvaIlBackup(frase);
            if (doveSalva != null) return doveSalva;

            Reazione durata = ProvaDomandaSullaDurata(frase);
            if (durata != null) return durata;

            Reazione avvisi = ProvaDomandaSugliAvvisi(frase);
            if (avvisi != null) return avvisi;

            Reazione qualiAvvisi = ProvaQualiAvvisiSuonano(frase);
            if (qualiAvvisi != null) return qualiAvvisi;

            Reazione catena = ProvaCatena(frase);
            if (catena != null) return catena;

            Reazione piuDomande = ProvaPiuDomande(frase);
            if (piuDomande != null) return piuDomande;

            Reazione curaANome = PortaCuraANome(frase);
            if (curaANome != null) return curaANome;

            // Questions about how a mechanism works come before the driver and symptom tables. The
            // table works on the English-to-Italian knowledge form of the message.
            VoceParola meccanismo = ParoleDelComputer.RiconosciMeccanismo(TraduzioneInglese.PerLaConoscenza(frase));
            if (meccanismo != null)
            {
                Memoria.Chiudi(false);
                return Voce.CosaVuolDireQuestaParola(meccanismo);
            }

            Reazione driver = ProvaDomandaDriver(frase);
            if (driver != null) return driver;

            VoceSintomoWindows sintomo = SintomiDiWindows.Riconosci(TraduzioneInglese.PerLaConoscenza(frase));
            if (sintomo != null)
            {
                Memoria.Chiudi(false);
                Reazione r = Voce.SintomoDiWindows(sintomo);
                // Only the missing-shell symptom comes with a repair offer, under the phrase "menu
                // start".
                if (sintomo.Chiave == "shell-sparita")
                {
                    ISkill riparazioni = _registro.PerIntento("riparazioni");
                    if (riparazioni != null && !Memoria.GiaRifiutata(riparazioni.Chiave))
                    {
                        Memoria.Proponi(riparazioni.Chiave, riparazioni.Nome, "menu start");
                        r.Skill = riparazioni.Chiave;
                        r.FraseSkill = "menu start";
                        r.EtichettaSkill = Loc.T("Riavvia Esplora file da qui", "Restart File Explorer from here");
                    }
                }
                return r;
            }

            // A blue screen is answered with the specific stop code when one is recognised and
            // generically otherwise, and a look at local traces is offered unless repairs were
            // refused.
            if (ParlaDiSchermataBlu(frase))
            {
                Memoria.Chiudi(false);
                VoceStopCode stopCode = CodiciSchermataBlu.Riconosci(Testo.Normalizza(frase));
                Reazione r = stopCode != null ? Voce.QuestoStopCode(stopCode, Stato) : Voce.SchermataBlu(Stato);
                ISkill riparazioni = _registro.PerIntento("riparazioni");
                if (riparazioni != null && !Memoria.GiaRifiutata(riparazioni.Chiave))
                {
                    Memoria.Proponi(riparazioni.Chiave, riparazioni.Nome, "schermata blu");
                    r.Skill = riparazioni.Chiave;
                    r.FraseSkill = "schermata blu";
                    r.EtichettaSkill = Loc.T("Guarda le tracce su questo computer", "Look at the traces on this computer");
                }
                return r;
            }

            // Hex codes are searched in the raw message lowercased, not in the normalized text.
            string minuscola = (frase ?? "").ToLowerInvariant();
            VoceCodiceHex codiceHex = CodiciEsadecimali.Riconosci(minuscola);
            if (codiceHex != null)
            {
                Memoria.Chiudi(false);
                return Voce.QuestoCodiceHex(codiceHex);
            }

            // An unknown hex code may still be a stop-code number. Otherwise the reply says the
            // code is unknown.
            string codiceIgnoto = CodiciEsadecimali.CEnUnCodiceCheNonConosco(minuscola);
            if (codiceIgnoto.Length > 0)
            {
                VoceStopCode perNumero = CodiciSchermataBlu.PerNumero(codiceIgnoto);
                if (perNumero != null)
                {
                    Memoria.Chiudi(false);
                    return Voce.QuestoStopCode(perNumero, Stato);
                }
                Memoria.Chiudi(false);
                return Voce.CodiceHexCheNonConosco(codiceIgnoto);
            }

            // ErroriDiWindows gets both the normalized and the raw text. A recognised but unknown
            // error code gets its own reply.
            DomandaSuUnErrore errore = ErroriDiWindows.Riconosci(Testo.Normalizza(frase), frase);
            if (errore != null)
            {
                Memoria.Chiudi(false);
                if (!errore.NonLoConosco) return Voce.QuestoErroreDiWindows(errore.Voce);
                return Voce.ErroreCheNonConosco(errore.Codice);
            }

            // Three tables of technician answers in priority order: fears, practical security,
            // common beliefs. The second argument is the area the reply is filed under.
            string perLaConoscenza = TraduzioneInglese.PerLaConoscenza(frase);
            VocePaura paura = LaPaura.Riconosci(perLaConoscenza);
            if (paura != null)
            {
                Memoria.Chiudi(false);
                return Voce.RispostaDaTecnico(paura, "sicurezza");
            }

            VocePaura pratica = SicurezzaPratica.Riconosci(perLaConoscenza);
            if (pratica != null)
            {
                Memoria.Chiudi(false);
                return Voce.RispostaDaTecnico(pratica, "sicurezza");
            }

            VocePaura luogoComune = LuoghiComuni.Riconosci(perLaConoscenza);
            if (luogoComune != null)
            {
                Memoria.Chiudi(false);
                return Voce.RispostaDaTecnico(luogoComune, "capacita");
            }

            VoceNonMisurata nonMisurata = CosaNonMisuro.Riconosci(TraduzioneInglese.PerLaConoscenza(frase));
            if (nonMisurata != null && ParoleDelComputer.ELaParolaEBasta(Testo.Normalizza(frase)))
            {
                nonMisurata = null;
            }
            if (nonMisurata != null)
            {
                Memoria.Chiudi(false);
                return Voce.NonLoMisuro(nonMisurata);
            }

            VoceNonFatta nonFatta = CosaNonFaccio.Riconosci(TraduzioneInglese.PerLaConoscenza(frase));
            if (nonFatta != null)
            {
                Memoria.Chiudi(false);
                Reazione r = Voce.NonLoFaccio(nonFatta);
                if (nonFatta.Chiave == "togliere-virus")
                {
                    OffriLaCuraDelCatalogo(r, "sicurezza.apri");
                }
                return r;
            }

            // The subject from the thread is passed only while it is alive, so a bare "cos'e?" can
            // refer to the program just discussed.
            LetturaNome nome = DomandeSuiNomi.LeggiConIlFilo(frase, Memoria.SoggettoVivo ? Memoria.SoggettoNome : "");
            // Bare words and off-topic messages are not treated as questions about a program name.
            if (nome != null && ParoleDelComputer.ELaParolaEBasta(Testo.Normalizza(frase)))
            {
                nome = null;
            }
            if (nome != null && FuoriTema.Riconosci(TraduzioneInglese.PerLaConoscenza(frase)) != null)
            {
                nome = null;
            }
            if (nome != null)
            {
                Memoria.Chiudi(false);
                if (nome.Nome.Length > 0)
                {
                    // The remembered subject is what lets a following "cosa fa" be joined to this
                    // name in RimettiIlSeguito.
                    Memoria.RicordaSoggetto(nome.Nome);
                }
                // Questions about turning protection off, or closing a program known as an
                // antivirus, get the protection answer. DiChiSiParla adds which program is meant
                // when the name came from the thread.
                if (nome.ProtezioneInGenerale || (nome.ChiedeSeChiudere && Momento.NomiNoti.E(nome.Nome, "antivirus")))
                {
                    return DiChiSiParla(Voce.SpegnereLaProtezione(nome.ChiedeSeChiudere), nome);
                }
                if (nome.CordoneConLAzienda || (nome.ChiedeSeChiudere && Momento.NomiNoti.E(nome.Nome, "gestione-remota")))
                {
                    return DiChiSiParla(Voce.CordoneConLAzienda(), nome);
                }
                // A complaint about a named program offers the "look at what is using it now"
                // skill. This offer does not check whether that skill was refused earlier in the
                // conversation.
                if (nome.SiLamenta)
                {
                    Reazione r = Voce.LamentelaSuUnNome(nome.Nome);
                    ISkill adesso = _registro.PerIntento("lento-adesso");
                    if (adesso != null)
                    {
                        Memoria.Proponi(adesso.Chiave, adesso.Nome, "");
                        r.Skill = adesso.Chiave;
                        r.EtichettaSkill = Loc.T("Guarda cosa consuma adesso", "Look at what is using it now");
                    }
                    return r;
                }
                return Voce.CosEQuestoNome(nome);
            }

            // A sum the calculator can do is answered. One beyond its reach gets the out-of-scope
            // reply.
            RisultatoCalcolo conto = Calcolatrice.Prova(frase);
            if (conto != null)
            {
                Memoria.Chiudi(false);
                return Voce.EccoIlConto(conto);
            }
            if (Calcolatrice.OltreIlMioConto(frase))
            {
                Memoria.Chiudi(false);
                return Voce.FuoriAmbito(frase);
            }

            // Bin-size questions are answered from the measured state before the general procedure
            // and word tables.
            if (ChiedeQuantoPesaIlCestino(Testo.Normalizza(frase)))
            {
                Memoria.Chiudi(false);
                return Voce.IlPesoDelCestino(Stato);
            }

            if (Voce.ChiedeDiBraleTra(Testo.Normalizza(frase)))
            {
                Memoria.Chiudi(false);
                return Voce.StatoDiBraleTra();
            }

            VoceProcedura procedura = ComeSiFa.Riconosci(TraduzioneInglese.PerLaConoscenza(frase));
            if (procedura != null)
            {
                Memoria.Chiudi(false);
                return Voce.EccoComeSiFa(procedura);
            }

            VoceParola parolaDelComputer = ParoleDelComputer.Riconosci(TraduzioneInglese.PerLaConoscenza(frase));
            if (parolaDelComputer != null)
            {
                Memoria.Chiudi(false);
                return Voce.CosaVuolDireQuestaParola(parolaDelComputer);
            }

            VoceValoreNormale valoreNormale = ValoriNormali.Riconosci(Testo.Normalizza(frase));
            if (valoreNormale != null)
            {
                Memoria.Chiudi(false);
                return Voce.QuestoValoreNormale(valoreNormale, Stato);
            }

            // Structured follow-ups, in order: comparisons, how-do-you-know, the past, the same
            // measure on another part, the value again, judgement or gravity, lists, "quali/cosa
            // faccio" on the topic, references to a listed item, the previous screen, measures,
            // hardware, opening screens, settings state and setting changes.
            Reazione confronto = ProvaDomandaConfronto(frase);
            if (confronto != null) return confronto;

            Reazione ragionamento = ProvaDomandaSulRagionamento(frase);
            if (ragionamento != null) return ragionamento;

            Reazione passato = ProvaDomandaSulPassato(frase);
            if (passato != null) return passato;

            Reazione suUnAltro = ProvaStessaMisuraSuUnAltro(frase);
            if (suUnAltro != null) return suUnAltro;

            Reazione valoreDiPrima = ProvaDomandaSulValoreDiPrima(frase, oggi);
            if (valoreDiPrima != null) return valoreDiPrima;

            // Judgement on the last measure is tried before the generic gravity question, so "e
            // tanto?" after a measure reruns that measure.
            Reazione giudizio = ProvaGiudizioSullaMisura(frase) ?? ProvaDomandaDiGravita(frase);
            if (giudizio != null) return giudizio;

            Reazione elenco = ProvaDomandaDiElenco(frase);
            if (elenco != null) return elenco;

            // A bare "quali?" has priority over a bare "cosa faccio?". Both return null while the
            // list of other causes was just spoken.
            Reazione sullArgomento = QualiSullArgomento(frase) ?? CosaFaccioSullArgomento(frase);
            if (sullArgomento != null) return sullArgomento;

            Reazione rimando = ProvaRimandoAllElenco(frase);
            if (rimando != null) return rimando;

            Reazione schermataDiPrima = ProvaDomandaSullaSchermataDiPrima(frase);
            if (schermataDiPrima != null) return schermataDiPrima;

            Reazione misura = ProvaDomandaMisura(frase);
            if (misura != null) return misura;

            Reazione hardware = ProvaDomandaHardware(frase);
            if (hardware != null) return hardware;

            Reazione apertura = ProvaApertura(frase);
            if (apertura != null) return apertura;

            Reazione statoImpostazioni = ProvaDomandaImpostazioni(frase);
            if (statoImpostazioni != null) return statoImpostazioni;

            Reazione impostazione = ProvaImpostazione(frase);
            if (impostazione != null) return impostazione;

            // Only messages no recogniser took reach the classifier. The context may then change
            // the intent before the explanation is copied onto the classification.
            Comprensione c = MotoreIntenti.Capisci(frase);
            LeggiIlContesto(c, Memoria.Argomento);
            c.PercheDalContesto = _contestoDellUltimaFrase;
            _formaDellUltimaFrase = c.DallaForma;

            // Both pending states are read before NuovoTurno records this turn, because they
            // describe what the previous turn left open.
            bool aspettavoUnChiarimento = Memoria.AspettoUnChiarimento;
            string chiarita = aspettavoUnChiarimento ? Memoria.RisolviChiarimento(c) : "";
            string consenso = Memoria.RisolviConsenso(c);
            Memoria.NuovoTurno(c);

            // Consent goes first to a pending clarification, then to a pending proposal. A "sì"
            // with nothing pending gets a neutral reply.
            if (c.Intento == "consenso")
            {
                if (chiarita.Length > 0)
                {
                    Memoria.ChiediChiarimento(Array.Empty<string>());
                    return RispondiSuArea(c, chiarita);
                }
                if (consenso.Length > 0)
                {
                    // Plan and phrase are copied into locals before Chiudi, so closing the thread
                    // cannot affect the values used below.
                    string[] piano = Memoria.PianoProposto;
                    string fraseProposta = Memoria.FraseProposta;
                    ISkill skill = _registro.Trova(consenso);
                    Memoria.Chiudi(false);
                    // A plan of two or more skills starts as a plan. A single skill starts with
                    // the phrase that was proposed with it, or with the user's own words.
                    if (skill != null && piano.Length > 1)
                    {
                        return Voce.AvvioPiano(piano, _registro, Stato);
                    }
                    if (skill != null)
                    {
                        string fraseSkill = fraseProposta.Length > 0 ? fraseProposta : Testo.Normalizza(frase);
                        Reazione avvio = Voce.Avvio(skill, Stato, ParlaDelCestino(Testo.Normalizza(frase)), fraseSkill);
                        if (fraseProposta.Length > 0)
                        {
                            avvio.PianoFrasi.Add(fraseProposta);
                        }
                        // A repair proposed for a specific repair key starts with an empty body.
                        if (fraseProposta.Length > 0 && skill.Chiave == "riparazioni" && ChiaviRiparazione.EDelDottore(SkillRiparazioni.IdDallaFrase(fraseProposta)))
                        {
                            avvio.Testo = "";
                        }
                        return avvio;
                    }
                }
                Reazione siSenzaNiente = Voce.SiSenzaNiente();
                // Marked not understood unless the message was exactly a bare yes. A longer
                // message read as consent with nothing to confirm can then be retried by Ascolta
                // as a follow-up.
                siSenzaNiente.NonHoCapito = !EUnaParolaSecca(c.Normalizzato, ParoleDiSiSecco);
                return siSenzaNiente;
            }

            if (c.Intento == "rifiuto")
            {
                // A "no" to a single-choice confirmation means the guess was wrong, and the
                // choices are cleared.
                if (Memoria.SceltePerChiarire.Length == 1)
                {
                    Memoria.ChiediChiarimento(Array.Empty<string>());
                    return Voce.HoCapitoMale();
                }
                // "annulla..." with no pending proposal is an undo request, not a refusal.
                if (Memoria.SkillInSospeso.Length == 0 && c.Normalizzato.StartsWith("annull", StringComparison.Ordinal))
                {
                    return RispondiAllAnnullo();
                }
                // Only here and in SkillRifiutata is Chiudi called with true. The refused skill is
                // also written into the profile, which governs whether it is offered again.
                string inSospeso = Memoria.SkillInSospeso;
                Memoria.Chiudi(true);
                if (inSospeso.Length > 0)
                {
                    Profilo.Rifiutata(inSospeso, oggi);
                }
                Reazione negato = Voce.OrdineNegato();
                // A plain "no" is a full answer. A longer negative with nothing pending is marked
                // not understood so Ascolta can retry it.
                negato.NonHoCapito = inSospeso.Length == 0 && !EUnaParolaSecca(c.Normalizzato, ParoleDiNoSecco);
                return negato;
            }

            if (c.Intento == "stop")
            {
                Memoria.Chiudi(false);
                return Voce.Fermato();
            }

            if (chiarita.Length > 0)
            {
                Memoria.ChiediChiarimento(Array.Empty<string>());
                return RispondiSuArea(c, chiarita);
            }

            // While choices are pending, a reference to a position beyond them is answered by
            // listing the valid choices. The count is zero-based: with two choices, "il terzo"
            // gives position 2 and is outside.
            if (aspettavoUnChiarimento)
            {
                Rimando scelta = RimandiAllElenco.Riconosci(Testo.Normalizza(frase));
                if (scelta.Tipo == TipoRimando.UnaVoce && scelta.Quale >= 0 && scelta.Quale >= Memoria.SceltePerChiarire.Length)
                {
                    return Voce.OrdinaleFuoriDalleScelte(Memoria.SceltePerChiarire);
                }
            }

            if (c.Intento == "saluto") return Voce.RispostaAlSaluto();
            if (c.Intento == "ringraziamento") return Voce.Ringraziamento();
            if (c.Intento == "capacita") return Voce.Capacita(Stato, _registro);
            if (c.Intento == "cosa-sai") return Voce.CosaSai(Stato);
            if (c.Intento == "controlli-fatti") return Voce.ControlliFatti(Stato);
            if (c.Intento == "privacy")
            {
                Memoria.Chiudi(false);
                return Voce.Privacy();
            }
            if (c.Intento == "privacy-windows")
            {
                Memoria.Chiudi(false);
                return Voce.PrivacyWindows();
            }
            if (c.Intento == "garanzie")
            {
                Memoria.Chiudi(false);
                return Voce.Garanzie();
            }
            if (c.Intento == "non-ti-ho-aiutato")
            {
                Memoria.Chiudi(false);
                return Voce.NonTiHoAiutato();
            }
            if (c.Intento == "manda-registro") return Voce.ChiediSeMandareIlRegistro();
            // The last 10 chat actions, merged with screen fixes by ConLeCureFatte.
            if (c.Intento == "cosa-hai-fatto") return Voce.CosaHoFatto(ConLeCureFatte(_azioni.Leggi(10)), _azioni.StoriaPrecedentePersa);
            if (c.Intento == "annulla") return RispondiAllAnnullo();

            // An off-scope message that names a computer part is answered on that part at
            // confidence 0.55, with a note saying so. Then everyday or repair-key troubles get a
            // repair offer. Only then is it marked off scope and not understood.
            if (c.Intento == "fuori-ambito")
            {
                string dalSoggetto = IntentoDalSoggetto(c);
                if (dalSoggetto.Length > 0)
                {
                    Comprensione sulSoggetto = new Comprensione { Intento = dalSoggetto, Fiducia = 0.55, Normalizzato = c.Normalizzato, Tipo = TipoFrase.Domanda, Periodo = c.Periodo };
                    sulSoggetto.Entita.AddRange(c.Entita);
                    Reazione r = dalSoggetto == "periferiche" ? Voce.Periferica(c.Entita) : dalSoggetto == "licenza" ? Voce.Licenza(frase) : RispondiSuArea(sulSoggetto, dalSoggetto);
                    r.Dettagli.Insert(0, Voce.MiSonoBasatoSulSoggetto(c.Entita));
                    return r;
                }

                // When normalization leaves nothing of a non-blank message, the general "what to
                // do" answer is given.
                if (c.Normalizzato.Length == 0 && !string.IsNullOrWhiteSpace(frase))
                {
                    Comprensione cosaFare = new Comprensione { Intento = "cosa-fare", Fiducia = 0.47, Normalizzato = "", Tipo = TipoFrase.Domanda };
                    return RispondiSuArea(cosaFare, "cosa-fare");
                }

                string guaio = SkillRiparazioni.GuaioDiTuttiIGiorni(c.Normalizzato);
                if (guaio.Length == 0)
                {
                    guaio = SkillRiparazioni.GuaioDeiDottoriNuovi(c.Normalizzato);
                }
                if (guaio.Length > 0)
                {
                    ISkill riparazioni = _registro.PerIntento("riparazioni");
                    if (riparazioni != null && !Memoria.GiaRifiutata(riparazioni.Chiave))
                    {
                        Memoria.Proponi(riparazioni.Chiave, riparazioni.Nome, c.Normalizzato);
                        Reazione r = Voce.ProponiRiparazione(c.Normalizzato, riparazioni);
                        r.Intento = "riparazioni";
                        return r;
                    }
                }

                Reazione fuori = Voce.FuoriAmbito(frase);
                fuori.NonHoCapito = true;
                return fuori;
            }

            if (c.Intento == "licenza")
            {
                Memoria.Chiudi(false);
                return Voce.Licenza(frase);
            }

            // Only questions get the general security answer, and only when the diagnosis has
            // nothing better. Security orders go on to the skill for that intent.
            if (c.Intento == "sicurezza" && c.Tipo != TipoFrase.Ordine && SullaSicurezzaLaDiagnosiNonHaNienteDiMeglio())
            {
                Memoria.Chiudi(false);
                Reazione r = Voce.Sicurezza(Stato, c.Normalizzato);
                OffriLaCuraDelCatalogo(r, "sicurezza.apri");
                return r;
            }

            // A repair key found in the message is proposed even when the intent is another area,
            // and the answer keeps that intent.
            if (GuaioDelDottoreNellaFrase(c).Length > 0)
            {
                ISkill riparazioni = _registro.PerIntento("riparazioni");
                if (riparazioni != null && !Memoria.GiaRifiutata(riparazioni.Chiave))
                {
                    Memoria.Proponi(riparazioni.Chiave, riparazioni.Nome, c.Normalizzato);
                    Reazione r = Voce.ProponiRiparazione(c.Normalizzato, riparazioni);
                    r.Intento = c.Intento;
                    return r;
                }
            }

            if (c.Intento == "periferiche")
            {
                Memoria.Chiudi(false);
                return Voce.Periferica(c.Entita);
            }

            if (c.Intento == "riavvia-admin")
            {
                ISkill riavvia = _registro.Trova("riavvia-admin");
                if (riavvia != null)
                {
                    Memoria.Proponi(riavvia.Chiave, riavvia.Nome, frase);
                    Reazione r = RispondiSuArea(c, "riavvia-admin");
                    r.Skill = riavvia.Chiave;
                    r.EtichettaSkill = riavvia.Nome;
                    return r;
                }
            }

            // A negated request such as "non pulire" is refused plainly, before any skill lookup.
            if (c.Negata) return Voce.OrdineNegato();

            // Ambiguous messages that are not outbursts ask to pick one of the two areas, when
            // Voce can phrase that choice.
            if (c.Ambigua && c.Tipo != TipoFrase.Sfogo && Voce.PuoChiedereFraLeDue(c.Intento, c.Alternativa))
            {
                Memoria.ChiediChiarimento(new[] { c.Intento, c.Alternativa });
                return Voce.Chiarimento(c);
            }

            // An uncertain reading with a known area asks for confirmation and remembers the
            // single choice. Without a known area it is off scope.
            if (NonSonoSicuroDiAverCapito(c))
            {
                if (Voce.Descrizione(c.Intento).Length > 0)
                {
                    Memoria.ChiediChiarimento(new[] { c.Intento });
                    return Voce.ChiedoConferma(c);
                }
                Reazione fuori = Voce.FuoriAmbito(frase);
                fuori.NonHoCapito = true;
                return fuori;
            }

            if (c.Intento == "lento-adesso")
            {
                ISkill adesso = _registro.PerIntento("lento-adesso");
                if (adesso != null)
                {
                    Memoria.Proponi(adesso.Chiave, adesso.Nome, "");
                    Reazione r = Voce.GuardoAdesso(adesso, c.Normalizzato);
                    r.PianoFrasi.Add(c.Normalizzato);
                    return r;
                }
            }

            // Any order whose intent has a skill proposes that skill with the message as its
            // phrase. The cestino flag tells Voce.Avvio whether the bin was mentioned.
            if (c.Tipo == TipoFrase.Ordine)
            {
                ISkill skill = _registro.PerIntento(c.Intento);
                if (skill != null)
                {
                    Memoria.Proponi(skill.Chiave, skill.Nome, "");
                    Reazione r = Voce.Avvio(skill, Stato, ParlaDelCestino(Testo.Normalizza(frase)), Testo.Normalizza(frase));
                    r.PianoFrasi.Add(c.Normalizzato);
                    return r;
                }
            }

            if (c.Intento == "riparazioni")
            {
                ISkill riparazioni = _registro.PerIntento("riparazioni");
                if (riparazioni != null && !Memoria.GiaRifiutata(riparazioni.Chiave))
                {
                    Memoria.Proponi(riparazioni.Chiave, riparazioni.Nome, c.Normalizzato);
                    return Voce.ProponiRiparazione(c.Normalizzato, riparazioni);
                }
            }

            // Backup questions, not orders, get the missing-backup situation when it applies.
            if (c.Intento == "backup" && c.Tipo != TipoFrase.Ordine)
            {
                Reazione situazione = MotoreSituazioni.Rispondi("backup-assente", Stato, Backup, _registro, frase);
                if (situazione != null)
                {
                    Memoria.Chiudi(false);
                    return situazione;
                }
            }

            // Lost files: with no matching situation, the recovery skill starts at once on the
            // recovery screen. With a situation, a line from the action log is added, and if the
            // recovery skill exists the situation text and details are moved into the details of a
            // recovery start.
            if (c.Intento == "file-spariti")
            {
                Reazione situazione = MotoreSituazioni.Rispondi("file-spariti", Stato, Backup, _registro, "");
                if (situazione == null)
                {
                    ISkill recupero = _registro.Trova("recupero-file");
                    if (recupero != null)
                    {
                        Memoria.Chiudi(false);
                        Reazione r = Voce.Avvio(recupero, Stato, false, "");
                        r.Intento = "file-spariti";
                        r.Testo = Loc.T("Guardo subito nel Cestino…", "Looking in the Recycle Bin right away…");
                        r.Icona = "ArrowUndo24";
                        r.Schermata = "recupero-file";
                        r.EtichettaSchermata = Voce.ApriLaSchermata("recupero-file");
                        return r;
                    }
                }
                if (situazione != null)
                {
                    Memoria.Chiudi(false);
                    situazione.Dettagli.Add(RigaDelRegistro());
                    ISkill recupero = _registro.Trova("recupero-file");
                    if (recupero != null)
                    {
                        Reazione r = Voce.Avvio(recupero, Stato, false, "");
                        r.Intento = "file-spariti";
                        r.Testo = Loc.T("Guardo subito nel Cestino…", "Looking in the Recycle Bin right away…");
                        r.Icona = "ArrowUndo24";
                        r.Schermata = situazione.Schermata;
                        r.EtichettaSchermata = situazione.EtichettaSchermata;
                        if (!string.IsNullOrWhiteSpace(situazione.Testo))
                        {
                            r.Dettagli.Add(situazione.Testo);
                        }
                        foreach (string riga in situazione.Dettagli)
                        {
                            r.Dettagli.Add(riga);
                        }
                        return r;
                    }
                    return situazione;
                }
            }

            // Fallback for every other intent. A weak reading (under 0.55) that proposes nothing
            // and has no measured Fatto is marked not understood, so Ascolta can retry it as a
            // follow-up.
            Reazione sullArea = RispondiSuArea(c, c.Intento);
            if (c.Fiducia < 0.55 && sullArea.Skill.Length == 0 && sullArea.Fatto.Length == 0)
            {
                sullArea.NonHoCapito = true;
            }
            return sullArea;
        }

        /// <summary>
        /// Areas where a multi-step plan may be proposed instead of a single fix.
        /// </summary>
        private static bool ESintomo(string intento)
        {
            return intento == "lentezza" || intento == "cosa-fare" || intento == "blocchi" || intento == "salute";
        }

        /// <summary>
        /// Areas where heavy processor use at this moment is the answer.
        /// </summary>
        private static bool ConsumoVivoRilevante(string area)
        {
            return area == "lentezza" || area == "velocizza";
        }

        /// <summary>
        /// A bare "cosa faccio?" about the current topic. It does not apply to topics such as
        /// salute or riparazioni, to social topics, or right after the other causes were spoken.
        /// </summary>
        private Reazione CosaFaccioSullArgomento(string frase)
        {
            string n = Testo.Normalizza(frase);
            if (Array.IndexOf(CosaFaccioSecchi, n) < 0) return null;
            string argomento = Memoria.Argomento;
            if (argomento.Length == 0 || Array.IndexOf(AreeCheNonSonoUnArgomento, argomento) >= 0 || Intenti.ESociale(argomento)) return null;
            if (Memoria.AltreDetteAVoce) return null;
            // The topic's description is classified to get a realistic Comprensione, and its
            // intent is then forced to the topic.
            Comprensione c = MotoreIntenti.Capisci(Voce.Descrizione(argomento));
            c.Intento = argomento;
            return RispondiSuArea(c, argomento);
        }

        /// <summary>
        /// A bare "quali?" about the topic. It gives way only when a list is alive and the other
        /// causes were just spoken, in which case the list reference takes it.
        /// </summary>
        private Reazione QualiSullArgomento(string frase)
        {
            string n = Testo.Normalizza(frase);
            if (Array.IndexOf(QualiSecchi, n) < 0) return null;
            string argomento = Memoria.Argomento;
            if (argomento.Length == 0 || Array.IndexOf(AreeCheNonSonoUnArgomento, argomento) >= 0 || Intenti.ESociale(argomento)) return null;
            if (Memoria.ElencoVivo && Memoria.AltreDetteAVoce) return null;
            Comprensione c = MotoreIntenti.Capisci(Voce.Descrizione(argomento));
            c.Intento = argomento;
            return RispondiSuArea(c, argomento);
        }

        /// <summary>
        /// Answers on an area. Heavy live processor use by another program comes first, then the
        /// slowness answer, then the measured diagnosis with its first cause's fix proposed.
        /// Symptom areas with two or more fixable causes get a plan instead.
        /// </summary>
        private Reazione RispondiSuArea(Comprensione c, string area)
        {
            // Se a consumare è questo stesso programma, il consumo vivo non è la risposta.
            bool consumaBraleTra = Stato != null && Stato.Testo("consumi.cpu-top-nome").StartsWith("BraleTra", StringComparison.OrdinalIgnoreCase);

            // Example: lentezza with consumi.cpu-top at 40 and the top process not this app gives
            // the "something is using it" situation, plus what that process is and whether it can
            // be closed.
            if (ConsumoVivoRilevante(area) && Stato != null && !consumaBraleTra && Stato.Misurato("consumi.cpu-top") && Stato.Valore("consumi.cpu-top", 0d) >= SogliaCpuViva)
            {
                Reazione consuma = MotoreSituazioni.Rispondi("qualcosa-consuma", Stato, Backup, _registro, "");
                if (consuma != null && consuma.Fatto.Length > 0)
                {
                    consuma.Intento = area;
                    string processo = Stato.Testo("consumi.cpu-top-nome");
                    if (processo.Length > 0)
                    {
                        string cosE = ConoscenzaTecnica.CosEProcesso(processo);
                        if (cosE.Length > 0)
                        {
                            consuma.Dettagli.Add(processo + " " + cosE);
                        }
                        consuma.Dettagli.Add(ConoscenzaTecnica.SicurezzaChiusura(processo));
                    }
                    Memoria.Chiudi(false);
                    return consuma;
                }
            }

            Reazione dottore = RispostaDelDottoreDellaLentezza(c, area);
            if (dottore != null) return dottore;

            // "cosa-fare" asks the diagnosis with an empty area, which covers all areas.
            Diagnosi diagnosi = MotoreDiagnosi.Valuta(Stato, area == "cosa-fare" ? "" : area);
            Reazione r = Voce.DallaDiagnosi(c, diagnosi, Stato);
            r.Intento = area;

            Causa prima = diagnosi.Prima;
            string chiave = prima != null ? prima.Skill : "";
            // Each exit returns the plain diagnosis: no fix for the first cause, fix refused in
            // this conversation, the profile forbids re-proposing as of _oggi, or the skill is
            // unknown.
            if (chiave.Length == 0) return r;
            if (Memoria.GiaRifiutata(chiave)) return r;
            if (!Profilo.PossoRiproporre(chiave, _oggi)) return r;
            ISkill skill = _registro.Trova(chiave);
            if (skill == null) return r;

            if (ESintomo(area))
            {
                // A cause joins the plan only if its fix passes the same three checks as the first
                // one.
                List<Causa> proponibili = new List<Causa>();
                foreach (Causa causa in diagnosi.Piano)
                {
                    if (!Memoria.GiaRifiutata(causa.Skill) && Profilo.PossoRiproporre(causa.Skill, _oggi) && _registro.Trova(causa.Skill) != null)
                    {
                        proponibili.Add(causa);
                    }
                }
                if (proponibili.Count > 1)
                {
                    List<string> piano = new List<string>();
                    foreach (Causa causa in proponibili)
                    {
                        piano.Add(causa.Skill);
                    }
                    // The plan is remembered under the first skill's name, so a following "sì"
                    // starts all of it.
                    Memoria.ProponiPiano(piano.ToArray(), skill.Nome);
                    if (EUnOrdineDiSistemare(c.Normalizzato))
                    {
                        Reazione avvio = Voce.AvvioPiano(piano.ToArray(), _registro, Stato);
                        avvio.Intento = area;
                        return avvio;
                    }
                    return Voce.ProponiPiano(proponibili, r);
                }
            }

            Memoria.Proponi(skill.Chiave, skill.Nome, "");
            Reazione proposta = Voce.Proponi(skill, r, Stato);
            // Immediate start only when Voce.Proponi actually attached a skill. The body then
            // begins with the name of the first fix.
            if (EUnOrdineDiSistemare(c.Normalizzato) && proposta.Skill.Length > 0)
            {
                proposta.AvviaSubito = true;
                proposta.Testo = Loc.T("Prima riparazione: \"{0}\". ", "First fix: \"{0}\". ", skill.Nome) + proposta.Testo;
            }
            return proposta;
        }

        /// <summary>
        /// The whole trimmed message must be one of OrdiniDiSistemare, so "sistema" counts but
        /// "sistema le impostazioni" does not.
        /// </summary>
        private static bool EUnOrdineDiSistemare(string normalizzato)
        {
            string n = (normalizzato ?? "").Trim();
            foreach (string o in OrdiniDiSistemare)
                if (string.Equals(n, o, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// A change request needs a backup word and a redo/change word, for example "cambia il
        /// backup".
        /// </summary>
        private static bool ChiedeDiCambiareIlBackup(string frase)
        {
            string n = Testo.Normalizza(frase);
            return (n.Contains("backup", StringComparison.Ordinal) || n.Contains("copia di sicurezza", StringComparison.Ordinal) || n.Contains("copie di sicurezza", StringComparison.Ordinal)) && VuoleRifarlo(frase);
        }

        /// <summary>
        /// Counts the last 20 logged actions. An empty log says no action was done. Otherwise it
        /// points to "cosa hai fatto", with the count worded through Loc.N.
        /// </summary>
        private string RigaDelRegistro()
        {
            List<VoceRegistro> voci = _azioni.Leggi(20);
            if (voci.Count == 0)
            {
                return Loc.T("Non sono stato io: nel mio registro non risulta nessuna azione su questo computer.", "It wasn't me: my record shows no action on this computer.");
            }
            return Loc.T("Quello che ho fatto è nel registro ({0}): si legge scrivendo \"cosa hai fatto\". Se lì non c'è nessuna cancellazione, non sono stato io.", "What I did is in the record ({0}): you can read it by writing \"what have you done\". If there's no deletion there, it wasn't me.", Loc.N(voci.Count, "1 azione", "{0} azioni", "1 action", "{0} actions"));
        }

        /// <summary>
        /// Substring stems, so "cambiar" covers "cambiare" and "modific" covers "modificare" and
        /// "modifica".
        /// </summary>
        private static bool VuoleRifarlo(string frase)
        {
            string n = Testo.Normalizza(frase);
            foreach (string p in new[] { "cambia", "cambiar", "modific", "rifai", "rifar", "da capo", "di nuovo", "un altro", "diversa", "diverso", "sposta" })
            {
                if (n.Contains(p, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Screen opening. The first matching formula is kept. A recognised screen opens. A Windows
        /// tool name starts the repairs skill with the message as its phrase.
        /// </summary>
        private Reazione ProvaApertura(string frase)
        {
            string n = Testo.Normalizza(frase);
            if (n.Length == 0) return null;

            string formula = "";
            foreach (string v in VerbiChePortano)
            {
                if (n.Contains(v, StringComparison.Ordinal))
                {
                    formula = v;
                    break;
                }
            }
            if (formula.Length == 0) return null;

            VoceSchermata schermata = MappaApp.Riconosci(n);
            if (schermata != null)
            {
                Memoria.Chiudi(false);
                return Voce.Apertura(schermata, ModalitaEsperto);
            }

            if (RiconosceUnoStrumentoDiWindows(n))
            {
                ISkill riparazioni = _registro.Trova("riparazioni");
                if (riparazioni != null)
                {
                    Memoria.Chiudi(false);
                    Reazione r = Voce.Avvio(riparazioni, Stato, false, n);
                    r.PianoFrasi.Add(n);
                    return r;
                }
            }

            // "Where is" formulas with no recognisable destination return null, so later
            // recognisers can answer. Other formulas, such as "apri" with an unknown target, get
            // the list of screens.
            if (SoloConUnaDestinazione(formula)) return null;
            return DoveTiPorto();
        }

        private static bool SoloConUnaDestinazione(string formula)
        {
            // Matched on the formula found, not on the message.
            return formula.StartsWith("dove", StringComparison.Ordinal) || formula.StartsWith("dov e", StringComparison.Ordinal) || formula.StartsWith("mandami", StringComparison.Ordinal) || formula.StartsWith("come ci", StringComparison.Ordinal) || formula.StartsWith("come arrivo", StringComparison.Ordinal) || formula.StartsWith("in che", StringComparison.Ordinal);
        }

        /// <summary>
        /// Lists every screen except the one keyed "assistente", with name and location, and asks
        /// which one is wanted.
        /// </summary>
        private static Reazione DoveTiPorto()
        {
            Reazione r = new Reazione { Intento = "apri", Fiducia = 0.8, Icona = "Map24", Testo = Loc.T("Dove ti porto? Le schermate di BraleTra sono queste: scrivi il nome di quella che ti serve.", "Where to? These are the BraleTra screens: write the name of the one you need.") };
            foreach (VoceSchermata v in MappaApp.Schermate)
            {
                if (v.Chiave != "assistente")
                {
                    r.Dettagli.Add(v.NomeLoc + " · " + v.DoveLoc);
                }
            }
            return r;
        }

        /// <summary>
        /// A measure the map recognises starts the "misure" skill. The phrase is remembered,
        /// because the judgement and same-on-another recognisers work from it.
        /// </summary>
        private Reazione ProvaDomandaMisura(string frase)
        {
            string n = Testo.Normalizza(frase);
            if (n.Length == 0) return null;
            if (MappaMisure.Riconosci(n) == null) return null;
            ISkill misure = _registro.Trova("misure");
            if (misure == null) return null;
            Memoria.Chiudi(false);
            Reazione r = Voce.Avvio(misure, Stato, ParlaDelCestino(Testo.Normalizza(frase)), Testo.Normalizza(frase));
            r.Testo = Loc.T("Guardo la situazione in questo momento…", "Looking at the situation right now…");
            r.Icona = "Gauge24";
            r.EtichettaSchermata = "";
            r.PianoFrasi.Add(n);
            Memoria.RicordaMisura(n);
            return r;
        }

        /// <summary>
        /// A list request for an area that has a listing skill: it must not be an order or negated,
        /// needs confidence of at least 0.55, and needs a list word.
        /// </summary>
        private Reazione ProvaDomandaDiElenco(string frase)
        {
            string n = Testo.Normalizza(frase);
            if (n.Length == 0) return null;
            Comprensione c = MotoreIntenti.Capisci(frase);
            if (c.Tipo == TipoFrase.Ordine || c.Negata) return null;
            if (c.Fiducia < 0.55) return null;

            string chiave = "";
            foreach (var (area, skill) in AreeCheElencano)
            {
                if (c.Intento == area)
                {
                    chiave = skill;
                    break;
                }
            }
            if (chiave.Length == 0) return null;

            // Padding with spaces makes list words match as whole words: " list " is not found
            // inside " lista ".
            string conSpazi = " " + n + " ";
            bool chiedeElenco = false;
            foreach (string p in ChiedonoUnElenco)
            {
                if (conSpazi.Contains(" " + p + " ", StringComparison.Ordinal))
                {
                    chiedeElenco = true;
                    break;
                }
            }
            if (!chiedeElenco) return null;

            ISkill elenco = _registro.Trova(chiave);
            if (elenco == null) return null;

            Memoria.Chiudi(false);
            Reazione r = Voce.Avvio(elenco, Stato, false, "");
            r.Intento = c.Intento;
            r.Fiducia = c.Fiducia;
            r.PianoFrasi.Add(n);
            // The starting text follows the listing skill: installed programs, largest files, or
            // duplicates for "doppioni".
            r.Testo = chiave == "disinstalla"
                ? Loc.T("Leggo l'elenco dei programmi installati…", "Reading the list of installed programs…")
                : chiave == "file-grandi"
                    ? Loc.T("Cerco i file più grandi sul disco…", "Looking for the largest files on the drive…")
                    : Loc.T("Cerco i file doppi…", "Looking for duplicate files…");
            return r;
        }

        /// <summary>
        /// Exact match after one leading "e ", for questions about the item picked from the last
        /// list.
        /// </summary>
        private static bool ChiedeDellaVoceIndicata(string testoNormalizzato)
        {
            string n = (testoNormalizzato ?? "").Trim();
            if (n.StartsWith("e ", StringComparison.Ordinal)) n = n.Substring(2).Trim();
            foreach (string d in DomandeSullaVoceIndicata)
                if (string.Equals(n, d, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// The fix-oriented subset of those questions, which gets the "how to fix this item" answer
        /// instead of the item's description.
        /// </summary>
        private static bool ChiedeComeSiRisolve(string testoNormalizzato)
        {
            string n = (testoNormalizzato ?? "").Trim();
            if (n.StartsWith("e ", StringComparison.Ordinal)) n = n.Substring(2).Trim();
            foreach (string d in ChiedonoComeSiRisolve)
                if (string.Equals(n, d, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// "a cosa serve?" about the screen mentioned last. It is skipped while a subject is alive,
        /// because then RimettiIlSeguito joins the subject's name instead.
        /// </summary>
        private Reazione ProvaDomandaSullaSchermataDiPrima(string frase)
        {
            if (Memoria == null || !Memoria.SchermataViva) return null;
            if (Memoria.SoggettoVivo) return null;

            string n = Testo.Normalizza(frase).Trim();
            if (n.StartsWith("e ", StringComparison.Ordinal)) n = n.Substring(2).Trim();
            else if (n.StartsWith("and ", StringComparison.Ordinal)) n = n.Substring(4).Trim();

            bool chiede = false;
            foreach (string d in DomandeSullaSchermataDiPrima)
            {
                if (string.Equals(n, d, StringComparison.Ordinal))
                {
                    chiede = true;
                    break;
                }
            }
            if (!chiede) return null;

            string chiave = Memoria.SchermataDiPrima;
            VoceSchermata voce = MappaApp.Trova(chiave);
            if (voce == null) return null;

            string cosE = "";
            // The first explanation tied to that screen with a non-blank CosaE gives the body.
            // Without one, the body only names the screen.
            foreach (Spiegazione s in Spiegazioni.Tutte)
            {
                if (string.Equals(s.Schermata, chiave, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(s.CosaE))
                {
                    cosE = s.CosaE;
                    break;
                }
            }

            Reazione r = new Reazione
            {
                Intento = "cosa-sai",
                Fiducia = 0.85,
                Icona = voce.Icona.Length > 0 ? voce.Icona : "Info24",
                Schermata = chiave,
                EtichettaSchermata = Loc.T("Apri {0}", "Open {0}", voce.NomeLoc)
            };
            r.Testo = cosE.Length > 0 ? cosE : Loc.T("È la schermata \"{0}\".", "It's the \"{0}\" screen.", voce.NomeLoc);
            r.Dettagli.Add(Loc.T("La trovi in: {0}.", "You'll find it in: {0}.", voce.DoveLoc));
            return r;
        }

        /// <summary>
        /// Exact short "do it" words that ask for the picked list item to be fixed, not described.
        /// </summary>
        private static bool VuoleCheSiFaccia(string testoNormalizzato)
        {
            string n = (testoNormalizzato ?? "").Trim();
            return n == "fallo" || n == "falla" || n == "fai" || n == "do it" || n == "fix it";
        }

        /// <summary>
        /// References to the last list. The normalized text is tried, then the English knowledge
        /// form. A question about the item already picked is also accepted when there is one.
        /// </summary>
        private Reazione ProvaRimandoAllElenco(string frase)
        {
            if (Memoria == null || !Memoria.ElencoVivo) return null;
            string n = Testo.Normalizza(frase);
            if (n.Length == 0) return null;

            Rimando rimando = RimandiAllElenco.Riconosci(n);
            if (rimando.Tipo == TipoRimando.Nessuno)
            {
                rimando = RimandiAllElenco.Riconosci(TraduzioneInglese.PerLaConoscenza(frase));
            }
            if (rimando.Tipo == TipoRimando.Nessuno && (Memoria.VoceIndicata == null || !ChiedeDellaVoceIndicata(n)))
            {
                return null;
            }

            List<VoceElencata> elenco = Memoria.UltimoElenco;

            if (rimando.Tipo == TipoRimando.Nessuno && Memoria.VoceIndicata != null && ChiedeDellaVoceIndicata(n))
            {
                if (ChiedeComeSiRisolve(n))
                {
                    return Voce.ComeSiRisolveQuestaVoce(Memoria.VoceIndicata, Memoria.PosizioneIndicata);
                }
                return Voce.UnaVoceDellElenco(Memoria.VoceIndicata, Memoria.PosizioneIndicata, elenco.Count, VuoleCheSiFaccia(n));
            }

            if (rimando.Tipo == TipoRimando.TuttoLElenco)
            {
                Reazione tutto = Voce.LElencoDiPrima(elenco);
                // The list is stored again after each reference, so it stays alive for the next
                // one.
                Memoria.RicordaElenco(elenco, Memoria.FraseDellElenco);
                return tutto;
            }

            // A negative position means "the last one". Example: a list of 3 and "il quinto" gives
            // position 4, which is out of range, so the reply says number 5 is not there and lists
            // the three items.
            int quale = rimando.Quale < 0 ? elenco.Count - 1 : rimando.Quale;
            if (quale < 0 || quale >= elenco.Count)
            {
                Reazione fuori = new Reazione { Intento = "cosa-fare", Fiducia = 0.8, Icona = "Info24" };
                fuori.Testo = elenco.Count == 1
                    ? Loc.T("Ne avevo trovata una sola, quindi il numero {0} non c'è.", "I had only found one, so number {0} isn't there.", rimando.Quale + 1)
                    : Loc.T("Le cose che avevo trovato erano {0}, quindi il numero {1} non c'è.", "I had found {0} things, so number {1} isn't there.", elenco.Count, rimando.Quale + 1);
                for (int i = 0; i < elenco.Count; i++)
                {
                    fuori.Dettagli.Add((i + 1).ToString() + ". " + elenco[i].Titolo);
                }
                Memoria.RicordaElenco(elenco, Memoria.FraseDellElenco);
                return fuori;
            }

            Reazione r = Voce.UnaVoceDellElenco(elenco[quale], quale, elenco.Count, rimando.VuoleCheSiFaccia);
            Memoria.RicordaElenco(elenco, Memoria.FraseDellElenco);
            // The picked item is remembered so a following "cosa vuol dire?" or "come lo risolvo?"
            // refers to it.
            Memoria.RicordaVoceIndicata(elenco[quale], quale);
            return r;
        }

        private Reazione ProvaDomandaSulRagionamento(string frase)
        {
            string n = Testo.Normalizza(frase);
            if (n.Length == 0) return null;
            DomandaSulRagionamento domanda = ComeLoSo.Riconosci(n);
            if (domanda == null) return null;
            // "In parole povere" repeats the last answer and fact in short. Otherwise the reply
            // explains how the topic was measured, answering doubt when the user questions the
            // result.
            if (domanda.VuoleLaVersioneCorta)
            {
                return Voce.InParolePovere(Memoria.UltimaRisposta, Memoria.UltimoFatto);
            }
            return Voce.ComeFaccioASaperlo(Stato, Memoria.Argomento, domanda.MetteInDubbio, Memoria.UltimoFatto);
        }

        private Reazione ProvaDomandaSulPassato(string frase)
        {
            string n = Testo.Normalizza(frase);
            if (n.Length == 0) return null;
            DomandaSulPassato domanda = IlPassato.Riconosci(n);
            if (domanda == null) return null;
            Memoria.Chiudi(false);
            return Voce.ComEraPrima(Stato, domanda);
        }

        /// <summary>
        /// Judgement on the last measure ("e tanto?", "is that bad"). It needs a live measure, a
        /// message that is not itself a measure and a judgement phrase as whole words, and it
        /// reruns the remembered measure phrase.
        /// </summary>
        private Reazione ProvaGiudizioSullaMisura(string frase)
        {
            if (!Memoria.MisuraViva) return null;
            string n = Testo.Normalizza(frase);
            if (n.Length == 0) return null;
            if (MappaMisure.Riconosci(n) != null) return null;

            string conSpazi = " " + n + " ";
            bool chiedeGiudizio = false;
            foreach (string g in ChiedonoUnGiudizio)
            {
                if (conSpazi.Contains(" " + g + " ", StringComparison.Ordinal))
                {
                    chiedeGiudizio = true;
                    break;
                }
            }
            if (!chiedeGiudizio) return null;

            ISkill misure = _registro.Trova("misure");
            if (misure == null) return null;

            string fraseDellaMisura = Memoria.FraseDellaMisura;
            // A stored phrase that no longer maps to a measure gives no answer here.
            if (MappaMisure.Riconosci(fraseDellaMisura) == null) return null;

            Memoria.Chiudi(false);
            Reazione r = Voce.Avvio(misure, Stato, ParlaDelCestino(Testo.Normalizza(frase)), Testo.Normalizza(frase));
            r.Testo = "";
            r.Icona = "Gauge24";
            r.EtichettaSchermata = "";
            r.PianoFrasi.Add(fraseDellaMisura);
            r.Dettagli.Insert(0, Loc.T("Rispondo sulla stessa cosa di prima, \"", "Answering about the same thing as before, \"") + fraseDellaMisura + Loc.T("\": se intendevi altro, scrivilo.", "\": if you meant something else, write it."));
            Memoria.RicordaMisura(fraseDellaMisura);
            return r;
        }

        /// <summary>
        /// Says which program the answer is about, but only when the name came from the thread and
        /// not from the message.
        /// </summary>
        private static Reazione DiChiSiParla(Reazione r, LetturaNome lettura)
        {
            if (r == null || lettura == null || !lettura.DalDiscorso) return r;
            string visibile = Momento.NomiNoti.Visibile(lettura.Nome);
            if (visibile.Length > 0)
            {
                r.Dettagli.Insert(0, Loc.T("Parlo di ", "I'm talking about ") + visibile + Loc.T(", quello di cui dicevamo: se intendevi un altro programma, scrivi il suo nome.", ", the one we were talking about: if you meant another program, write its name."));
            }
            return r;
        }

        /// <summary>
        /// Comparison questions start the "confronto" skill on the message.
        /// </summary>
        private Reazione ProvaDomandaConfronto(string frase)
        {
            string n = Testo.Normalizza(frase);
            if (n.Length == 0) return null;
            if (!DomandeDiConfronto.ChiedeIlParagone(n)) return null;
            ISkill confronto = _registro.Trova("confronto");
            if (confronto == null) return null;
            Memoria.Chiudi(false);
            Reazione r = Voce.Avvio(confronto, Stato, ParlaDelCestino(Testo.Normalizza(frase)), Testo.Normalizza(frase));
            r.Testo = Loc.T("Confronto i tuoi valori con quelli di riferimento…", "Comparing your values with the reference values…");
            r.Icona = "DataHistogram24";
            r.EtichettaSchermata = "";
            r.PianoFrasi.Add(n);
            return r;
        }

        /// <summary>
        /// Driver questions start the driver skill. The text depends on whether the official page
        /// or the driver dates are asked for.
        /// </summary>
        private Reazione ProvaDomandaDriver(string frase)
        {
            string n = Testo.Normalizza(frase);
            if (n.Length == 0) return null;
            if (!DomandeSuiDriver.ParlaDiDriver(n)) return null;
            ISkill driver = _registro.Trova("driver");
            if (driver == null) return null;
            bool chiedeLaPagina = DomandeSuiDriver.ChiedeLaPagina(n);
            Memoria.Chiudi(false);
            Reazione r = Voce.Avvio(driver, Stato, ParlaDelCestino(Testo.Normalizza(frase)), Testo.Normalizza(frase));
            r.Testo = chiedeLaPagina
                ? Loc.T("Cerco la pagina ufficiale giusta per questo computer…", "Looking for the right official page for this computer…")
                : Loc.T("Guardo di che giorno sono i driver di questo computer…", "Looking at the date of this computer's drivers…");
            r.Icona = "DeveloperBoard24";
            r.EtichettaSchermata = "";
            r.PianoFrasi.Add(n);
            return r;
        }

        /// <summary>
        /// Hardware questions. After a non-state question, "e la ram" is tried again as "che la
        /// ram" (at most three words after the conjunction).
        /// </summary>
        private Reazione ProvaDomandaHardware(string frase)
        {
            string n = Testo.Normalizza(frase);
            if (n.Length == 0) return null;

            VoceHardware voce = MappaHardware.Riconosci(n);
            // After a question about the current state, "e la ram" is left to the measure
            // recognisers and not turned into a hardware question.
            bool primaSulloStato = Memoria != null && Memoria.DomandaViva && ParlaDelloStato(Testo.Normalizza(Memoria.DomandaPrecedente));

            // «e la ram?» dopo una domanda sull'hardware: si riprova come «che la ram».
            if (voce == null && Memoria != null && Memoria.DomandaViva && !primaSulloStato)
            {
                string resto = n.Trim();
                if (resto.StartsWith("e ", StringComparison.Ordinal)) resto = resto.Substring(2).Trim();
                else if (resto.StartsWith("and ", StringComparison.Ordinal)) resto = resto.Substring(4).Trim();
                else resto = "";

                if (resto.Length > 0 && Testo.Parole(resto).Length <= 3)
                {
                    voce = MappaHardware.Riconosci("che " + resto);
                    if (voce != null)
                    {
                        n = "che " + resto;
                    }
                }
            }
            if (voce == null) return null;

            Comprensione c = MotoreIntenti.Capisci(frase);
            // A confident reading (0.42 or more) of a fault area, such as temperatura or
            // disco-salute, is left to the fault answers.
            if (c.Fiducia >= 0.42 && EUnGuasto(c.Intento)) return null;

            ISkill hardware = _registro.Trova("hardware");
            if (hardware == null) return null;

            Memoria.Chiudi(false);
            Reazione r = Voce.Avvio(hardware, Stato, ParlaDelCestino(Testo.Normalizza(frase)), Testo.Normalizza(frase));
            r.Testo = Loc.T("Guardo com'è fatto questo computer…", "Looking at what this computer is made of…");
            r.Icona = "DeveloperBoard24";
            r.EtichettaSchermata = Loc.T("Apri Hardware", "Open Hardware");
            r.PianoFrasi.Add(n);
            return r;
        }

        /// <summary>
        /// Area from a named part when the message was off scope. Off-topic messages, other
        /// subjects and messages without a computer word give "". A part with no specific area, or
        /// no part at all, falls back to "salute" when a word refers to the whole machine.
        /// </summary>
        private static string IntentoDalSoggetto(Comprensione c)
        {
            if (c.FuoriTema) return "";
            if (NominaUnAltroArgomento(c)) return "";
            if (!ParlaDiQuestoComputer(c)) return "";
            if (c.Entita == null || c.Entita.Count == 0) return DalComputerInGenerale(c);
            foreach (var (entita, intento) in Lessico.SoggettoQuandoNonSiCapisce)
            {
                if (c.Entita.Contains(entita)) return intento;
            }
            return DalComputerInGenerale(c);
        }

        /// <summary>
        /// Word-prefix match against the whole-machine words. Any hit gives "salute".
        /// </summary>
        private static string DalComputerInGenerale(Comprensione c)
        {
            foreach (string p in Testo.Parole(c.Normalizzato ?? ""))
            {
                foreach (string m in Lessico.LaMacchinaIntera)
                {
                    if (p.StartsWith(m, StringComparison.Ordinal)) return "salute";
                }
            }
            return "";
        }

        /// <summary>
        /// Words of two letters or fewer must match exactly. Longer ones match as prefixes: "pc"
        /// must stand alone, while "computer" also matches "computers".
        /// </summary>
        private static bool ParlaDiQuestoComputer(Comprensione c)
        {
            foreach (string p in Testo.Parole(c.Normalizzato ?? ""))
            {
                foreach (string g in Lessico.ParoleDelComputer)
                {
                    if (g.Length <= 2)
                    {
                        if (string.Equals(p, g, StringComparison.Ordinal)) return true;
                    }
                    else if (p.StartsWith(g, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Prefix match of every word against the unrelated-subject words.
        /// </summary>
        private static bool NominaUnAltroArgomento(Comprensione c)
        {
            foreach (string p in Testo.Parole(c.Normalizzato ?? ""))
            {
                foreach (string g in Lessico.ArgomentiEstranei)
                {
                    if (p.StartsWith(g, StringComparison.Ordinal)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Repair key contained in the message, allowed by intent. Everyday troubles need a
        /// non-order. A blue screen counts with a sudden restart. Explicit repair intents use the
        /// repair id except "sfc". Devices, hardware, temperature, freezes, errors, slowness,
        /// uninstall and startup each accept only their own keys. Everything else gives "".
        /// </summary>
        internal static string GuaioDelDottoreNellaFrase(Comprensione c)
        {
            if (c == null) return "";
            string n = c.Normalizzato ?? "";
            string guaio = SkillRiparazioni.GuaioDelDottore(n);

            if (SkillRiparazioni.GuaioDiTuttiIGiorni(n).Length > 0 && c.Tipo != TipoFrase.Ordine) return guaio;
            if (string.Equals(guaio, "schermata-blu", StringComparison.Ordinal) && SkillRiparazioni.RiavvioImprovviso(n)) return guaio;

            if (c.Intento == "riparazioni" && c.Tipo != TipoFrase.Ordine)
            {
                string id = SkillRiparazioni.IdDallaFrase(n);
                return id != "sfc" ? id : "";
            }

            if (c.Intento == "periferiche" || c.Intento == "hardware")
            {
                if (guaio == "usb" || guaio == "bluetooth" || guaio == "video") return guaio;
                if (string.Equals(SkillRiparazioni.IdDallaFrase(n), "audio", StringComparison.Ordinal)) return "audio";
                return "";
            }

            if (c.Intento == "temperatura")
            {
                return LamentaIlCaldo(n) ? "temperatura" : "";
            }

            if (c.Intento == "blocchi" || c.Intento == "errori" || c.Intento == "lentezza" || c.Intento == "disinstalla")
            {
                if (guaio == "programmi") return guaio;
                if (guaio == "schermata-blu" && SkillRiparazioni.RiavvioImprovviso(n)) return guaio;
                return "";
            }

            if (string.Equals(c.Intento, "avvio", StringComparison.Ordinal) && string.Equals(guaio, "programmi", StringComparison.Ordinal))
            {
                // For startup, the programs key counts only if the text names programs or apps. "
                // app " needs spaces around it, so a sentence-final "app" does not match.
                if (n.Contains("programm", StringComparison.Ordinal) || n.Contains(" app ", StringComparison.Ordinal)) return guaio;
            }
            return "";
        }

        /// <summary>
        /// Substring match of heat words, including stems such as "surriscald".
        /// </summary>
        internal static bool LamentaIlCaldo(string normalizzato)
        {
            string n = normalizzato ?? "";
            foreach (string p in ParoleDelCaldo)
                if (n.Contains(p, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Fault areas a hardware question must give way to when read with enough confidence.
        /// </summary>
        private static bool EUnGuasto(string intento)
        {
            return intento == "disco-salute" || intento == "temperatura" || intento == "blocchi" || intento == "sicurezza" || intento == "spazio" || intento == "periferiche" || intento == "riparazioni";
        }

        /// <summary>
        /// "Why did you warn me?" is answered on the first active alert through RispondiSuArea.
        /// With no active alert, a "nothing active" reply is given.
        /// </summary>
        private Reazione ProvaDomandaSugliAvvisi(string frase)
        {
            string n = Testo.Normalizza(frase);
            if (n.Length == 0) return null;
            if (!DomandeSugliAvvisi.ChiedeConto(n)) return null;

            Memoria.Chiudi(false);
            if (Stato == null || Stato.AvvisiAttivi == null || Stato.AvvisiAttivi.Count == 0)
            {
                return Voce.NessunAvvisoAttivo();
            }

            string area = Stato.AvvisiAttivi[0];
            Comprensione c = new Comprensione { Intento = area, Fiducia = 0.9, Normalizzato = n };
            Reazione r = RispondiSuArea(c, area);
            r.Icona = "Alert24";
            r.Testo = Loc.T("Ti ho avvisato perché ho notato questo. ", "I warned you because I noticed this. ") + r.Testo;

            // When the alert has its own catalog cure, the answer's skill is cleared first,
            // because OffriLaCuraDelCatalogo refuses answers that already carry one. It is put
            // back if the cure cannot be offered.
            if (Stato.CureDegliAvvisi != null && Stato.CureDegliAvvisi.TryGetValue(area, out string cura))
            {
                string skill = r.Skill;
                string etichetta = r.EtichettaSkill;
                string fraseSkill = r.FraseSkill;
                r.Skill = "";
                r.EtichettaSkill = "";
                r.FraseSkill = "";
                if (!OffriLaCuraDelCatalogo(r, cura))
                {
                    r.Skill = skill;
                    r.EtichettaSkill = etichetta;
                    r.FraseSkill = fraseSkill;
                }
            }
            return r;
        }

        /// <summary>
        /// Lists active alerts that have a description. With no alerts, or none described, it
        /// returns null and later recognisers answer.
        /// </summary>
        private Reazione ProvaQualiAvvisiSuonano(string frase)
        {
            string n = Testo.Normalizza(frase);
            if (n.Length == 0) return null;
            if (!DomandeSugliAvvisi.ChiedeQualiSuonano(n)) return null;
            if (Stato == null || Stato.AvvisiAttivi == null || Stato.AvvisiAttivi.Count == 0) return null;

            Memoria.Chiudi(false);
            List<string> descrizioni = new List<string>();
            foreach (string area in Stato.AvvisiAttivi)
            {
                string d = Voce.Descrizione(area);
                if (d.Length > 0) descrizioni.Add(d);
            }
            if (descrizioni.Count == 0) return null;

            string testo = descrizioni.Count == 1
                ? Loc.T("In questo momento ho un avviso acceso, e riguarda ", "Right now I have one alert on, and it concerns ") + descrizioni[0] + "."
                : Loc.T("In questo momento ho ", "Right now I have ") + descrizioni.Count.ToString() + Loc.T(" avvisi accesi: ", " alerts on: ") + string.Join(", ", descrizioni) + ".";

            return new Reazione
            {
                Intento = "stato-impostazioni",
                Fiducia = 0.9,
                Icona = "Alert24",
                Testo = testo + Loc.T(" Gli interruttori degli avvisi sono in Impostazioni.", " The alert switches are in Settings."),
                Schermata = "impostazioni",
                EtichettaSchermata = Voce.ApriLaSchermata("impostazioni")
            };
        }

        /// <summary>
        /// Questions about how a setting is now start the settings-state skill.
        /// </summary>
        private Reazione ProvaDomandaImpostazioni(string frase)
        {
            string n = Testo.Normalizza(frase);
            if (n.Length == 0) return null;
            if (!MappaImpostazioni.ChiedeLoStato(n)) return null;
            ISkill skill = _registro.Trova("stato-impostazioni");
            if (skill == null) return null;
            Memoria.Chiudi(false);
            Reazione r = Voce.Avvio(skill, Stato, ParlaDelCestino(Testo.Normalizza(frase)), Testo.Normalizza(frase));
            r.Testo = Loc.T("Guardo come è impostato adesso su questo computer…", "Looking at how it is set on this computer right now…");
            r.Icona = "Settings24";
            r.EtichettaSchermata = Loc.T("Apri le Impostazioni", "Open Settings");
            r.PianoFrasi.Add(n);
            return r;
        }

        /// <summary>
        /// A setting change needs a recognised setting and a value, either the chosen option or an
        /// on/off direction. Requests to remove something from startup are left for the startup
        /// answers.
        /// </summary>
        private Reazione ProvaImpostazione(string frase)
        {
            string n = Testo.Normalizza(frase);
            if (n.Length == 0) return null;
            if (MotoreIntenti.ERichiestaDiToglierDallAvvio(frase)) return null;
            VoceImpostazione voce = MappaImpostazioni.Riconosci(n);
            if (voce == null) return null;
            string valore = voce.Tipo == TipoImpostazione.Scelta ? MappaImpostazioni.ValoreChiesto(voce, n) : MappaImpostazioni.Direzione(n);
            if (valore.Length == 0) return null;
            ISkill skill = _registro.Trova("impostazioni");
            if (skill == null) return null;
            Memoria.Chiudi(false);
            Reazione r = Voce.Avvio(skill, Stato, ParlaDelCestino(Testo.Normalizza(frase)), Testo.Normalizza(frase));
            r.Testo = "";
            r.Icona = "Settings24";
            r.PianoFrasi.Add(n);
            return r;
        }

        /// <summary>
        /// Chains of two or three actions ("pulisci e poi controlla ..."). Pieces are read in
        /// order: measures map to "misure", and orders map to their intent's skill.
        /// </summary>
        private Reazione ProvaCatena(string frase)
        {
            string n = Testo.Normalizza(frase);
            if (n.Length == 0) return null;
            List<string> pezzi = Spezza(n);
            if (pezzi.Count < 2) return null;

            List<string> chiavi = new List<string>();
            List<string> frasi = new List<string>();
            string nonCapito = "";
            bool unOrdine = false;

            foreach (string pezzo in pezzi)
            {
                ISkill skill = MappaMisure.Riconosci(pezzo) != null ? _registro.Trova("misure") : null;
                if (skill == null)
                {
                    Comprensione c = MotoreIntenti.Capisci(pezzo);
                    bool eOrdine = c.Tipo == TipoFrase.Ordine && !c.Negata;
                    // A short piece after an order, such as a bare noun group, inherits the
                    // order's verb when IlVerboSiEreditaDalPezzoPrima allows it.
                    if (!eOrdine && unOrdine && IlVerboSiEreditaDalPezzoPrima(pezzo, c))
                    {
                        eOrdine = true;
                    }
                    skill = eOrdine ? _registro.PerIntento(c.Intento) : null;
                    if (skill != null)
                    {
                        unOrdine = true;
                    }
                }
                // The first piece that is not understood ends the chain. It is reported only when
                // at least one step came before it.
                if (skill == null)
                {
                    if (chiavi.Count > 0)
                    {
                        nonCapito = pezzo;
                    }
                    break;
                }
                // Two identical keys in a row merge into one step.
                if (chiavi.Count == 0 || chiavi[chiavi.Count - 1] != skill.Chiave)
                {
                    chiavi.Add(skill.Chiave);
                    frasi.Add(pezzo);
                    if (chiavi.Count == PassiMassimi) break;
                }
            }

            // At least two steps and at least one real order are needed. A run made only of
            // measures is not started here.
            if (chiavi.Count < 2) return null;
            if (!unOrdine) return null;

            Memoria.Chiudi(false);
            Reazione r = Voce.AvvioCatena(chiavi, _registro);
            r.PianoFrasi = frasi;
            if (nonCapito.Length > 0)
            {
                r.Dettagli.Add(Loc.T("L'ultima parte (\"", "The last part (\"") + nonCapito + Loc.T("\") non l'ho capita come richiesta, quindi non la eseguo: per quella, scrivi un messaggio a parte.", "\") I didn't understand as a request, so I'm not doing it: for that one, write a separate message."));
            }
            return r;
        }

        /// <summary>
        /// Several questions in one message. It splits on "?", on commas, on safe conjunctions and
        /// on "e", and keeps pieces of 10 or more characters that are neither off scope nor social.
        /// </summary>
        private Reazione ProvaPiuDomande(string frase)
        {
            string n = Testo.Normalizza(frase);
            if (n.Length == 0) return null;
            if (ParoleDelComputer.ELUnaDomandaIntera(n)) return null;

            List<string> domande = new List<string>();
            foreach (string perPunto in (frase ?? "").Split('?'))
            {
                foreach (string perVirgola in SpezzaSullaVirgola(perPunto))
                {
                    foreach (string pezzo in SpezzaSulleCongiunzioni(perVirgola))
                    {
                        string d = (pezzo ?? "").Trim();
                        if (d.Length < 10) continue;
                        Comprensione c = MotoreIntenti.Capisci(d);
                        if (c.Intento != "fuori-ambito" && !Intenti.ESociale(c.Intento))
                        {
                            domande.Add(d);
                        }
                    }
                }
            }
            if (domande.Count < 2) return null;

            // Se sono tutte misure, le prende la catena delle misure.
            bool tutteMisure = true;
            foreach (string d in domande)
            {
                if (MappaMisure.Riconosci(Testo.Normalizza(d)) == null)
                {
                    tutteMisure = false;
                    break;
                }
            }
            // When every piece is a measure, this recogniser steps aside.
            if (tutteMisure) return null;

            int richieste = 0;
            foreach (string d in domande)
            {
                if (HaLaFacciaDiUnaRichiesta(d) && MotoreIntenti.Capisci(d).Fiducia >= 0.55)
                {
                    richieste++;
                }
            }

            List<string> aree = new List<string>();
            foreach (string d in domande)
            {
                Comprensione c = MotoreIntenti.Capisci(d);
                if (c.Intento != "fuori-ambito" && !aree.Contains(c.Intento))
                {
                    aree.Add(c.Intento);
                }
            }
            // The pieces must cover two different areas, or it is treated as one question.
            if (aree.Count < 2) return null;

            // With fewer than two clear requests (at 0.55 or more), only the first is answered and
            // the rest are parked as buttons.
            if (richieste < 2) return LaPrimaEParcheggioLeAltre(domande);

            List<ParteRisposta> parti = new List<ParteRisposta>();
            List<string> giaDette = new List<string>();
            Reazione primaRisposta = null;
            foreach (string d in domande)
            {
                if (parti.Count >= DomandeRicordate) break;
                // Each piece goes through the whole Ascolta pipeline, so Memoria changes once per
                // piece and ends on the last one answered.
                Reazione r = Ascolta(d, _oggi);
                if (r == null) continue;
                // A skill started immediately with an empty body takes its label as text, so it is
                // not dropped for being empty.
                if (r.Testo.Length == 0 && r.AvviaSubito && !string.IsNullOrEmpty(r.EtichettaSkill))
                {
                    r.Testo = r.EtichettaSkill;
                }
                if (r.Testo.Length == 0) continue;
                if (primaRisposta == null)
                {
                    primaRisposta = r;
                }
                // Two pieces that give the same text and plan phrases produce one part only.
                string impronta = r.Testo + (r.PianoFrasi.Count > 0 ? "|" + string.Join("|", r.PianoFrasi) : "");
                if (!giaDette.Contains(impronta))
                {
                    giaDette.Add(impronta);
                    parti.Add(new ParteRisposta
                    {
                        Richiesta = d.Trim(),
                        Testo = r.Testo,
                        Fatto = r.Fatto,
                        Dettagli = new List<string>(r.Dettagli),
                        Icona = r.Icona,
                        Skill = r.Skill,
                        EtichettaSkill = r.EtichettaSkill,
                        Schermata = r.Schermata,
                        EtichettaSchermata = r.EtichettaSchermata
                    });
                }
            }
            // Fewer than two distinct parts gives the first answer alone, or null when no piece
            // gave text.
            if (parti.Count < 2) return primaRisposta;
            return Voce.PiuRisposte(parti, domande, DomandeRicordate);
        }

        /// <summary>
        /// Answers the first question in full and keeps up to three others as buttons above the
        /// input box, with "?" added back.
        /// </summary>
        private Reazione LaPrimaEParcheggioLeAltre(List<string> domande)
        {
            Reazione r = Ascolta(domande[0], _oggi);
            if (r == null) return null;

            List<string> rimaste = new List<string>();
            for (int i = 1; i < domande.Count && rimaste.Count < DomandeRicordate; i++)
            {
                // After an answer on errors, pieces such as "e grave" or "cosa faccio" are treated
                // as already answered and are not parked.
                if (!GiaRispostaSugliErrori(r, domande[i]))
                {
                    rimaste.Add(domande[i]);
                }
            }
            if (rimaste.Count == 0) return r;

            List<string> tra = new List<string>();
            foreach (string d in rimaste)
            {
                tra.Add("\"" + d.TrimEnd() + "\"");
                r.DomandeRimaste.Add(d.TrimEnd() + "?");
            }
            r.Dettagli.Add(rimaste.Count == 1
                ? Loc.T("Mi hai chiesto anche {0}: è nel pulsante sopra la casella dove scrivi.", "You also asked {0}: it's in the button above the box where you type.", tra[0])
                : Loc.T("Mi hai chiesto anche altre {0} cose, {1}: sono nei pulsanti sopra la casella dove scrivi.", "You also asked {0} more things, {1}: they're in the buttons above the box where you type.", rimaste.Count, string.Join(Loc.T(" e ", " and "), tra)));
            return r;
        }

        /// <summary>
        /// Whole-phrase match with spaces around, and only after an "errori" answer.
        /// </summary>
        private static bool GiaRispostaSugliErrori(Reazione risposta, string pezzo)
        {
            if (risposta == null || risposta.Intento != "errori") return false;
            string n = " " + Testo.Normalizza(pezzo) + " ";
            foreach (string d in GiaDetteDagliErrori)
            {
                if (n.Contains(" " + Testo.Normalizza(d) + " ", StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// The text must contain "cestino" and one of the size phrases.
        /// </summary>
        private static bool ChiedeQuantoPesaIlCestino(string t)
        {
            if (string.IsNullOrEmpty(t)) return false;
            if (!t.Contains("cestino", StringComparison.Ordinal)) return false;
            foreach (string p in new[] { "quanto pesa", "quanto occupa", "quanto c e nel", "quanto ce nel", "quanto spazio", "quanti gb", "quanti mb", "quanto e pieno", "quanto ha dentro", "quanto tiene", "peso del cestino", "dimensione del cestino", "quanto grande" })
            {
                if (t.Contains(p, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Splits on commas only if no piece of 10 or more characters looks like something other
        /// than a request. Otherwise the text stays whole, so "il disco, che e pieno, va piano" is
        /// not cut up.
        /// </summary>
        private static List<string> SpezzaSullaVirgola(string pezzo)
        {
            string[] parti = (pezzo ?? "").Split(',');
            if (parti.Length < 2) return new List<string> { pezzo ?? "" };
            foreach (string p in parti)
            {
                string t = p.Trim();
                if (t.Length >= 10 && !HaLaFacciaDiUnaRichiesta(t))
                {
                    return new List<string> { pezzo ?? "" };
                }
            }
            return new List<string>(parti);
        }

        /// <summary>
        /// True for at most four words that start with a single-word determiner and do not look
        /// like a request, for example "la ram".
        /// </summary>
        private static bool ESoloUnGruppoNominale(string pezzo)
        {
            string n = Testo.Normalizza(pezzo);
            if (n.Length == 0) return false;
            string[] parole = Testo.Parole(n);
            if (parole.Length == 0 || parole.Length > 4) return false;
            bool conDeterminante = false;
            foreach (string d in Determinanti)
            {
                if (string.Equals(parole[0], d, StringComparison.Ordinal))
                {
                    conDeterminante = true;
                    break;
                }
            }
            if (!conDeterminante) return false;
            return !HaLaFacciaDiUnaRichiesta(pezzo);
        }

        /// <summary>
        /// An order, or any question word or request phrase found as a substring of the normalized
        /// text.
        /// </summary>
        private static bool HaLaFacciaDiUnaRichiesta(string pezzo)
        {
            if (MotoreIntenti.Capisci(pezzo).Tipo == TipoFrase.Ordine) return true;
            string n = Testo.Normalizza(pezzo);
            foreach (string p in new[] { "quanto", "quanti", "quante", "quanta", "come mai", "come faccio", "come si", "che cosa", "cosa fare", "cosa posso", "cosa devo", "cosa parte", "cosa chiudo", "cosa succede", "cosa e cambiato", "cosa mi consigli", "cosa conviene", "perche", "quando", "dove", "quale", "quali", "conviene", "devo", "posso", "si puo", "mi dici", "dimmi", "fammi", "e meglio" })
            {
                if (n.Contains(p, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Splits on each safe conjunction in list order, without case sensitivity. A match at the
        /// very start, or one with nothing after it, is not split. Each result is then split on "e"
        /// by SpezzaSullaEChiedendoConferma.
        /// </summary>
        private static List<string> SpezzaSulleCongiunzioni(string pezzo)
        {
            List<string> pezzi = new List<string> { pezzo ?? "" };
            foreach (string congiunzione in CongiunzioniSicure)
            {
                List<string> nuovi = new List<string>();
                foreach (string p in pezzi)
                {
                    string resto = p;
                    int i;
                    while ((i = resto.IndexOf(congiunzione, StringComparison.OrdinalIgnoreCase)) > 0 && i + congiunzione.Length < resto.Length)
                    {
                        nuovi.Add(resto.Substring(0, i));
                        resto = resto.Substring(i + congiunzione.Length);
                    }
                    nuovi.Add(resto);
                }
                pezzi = nuovi;
            }

            List<string> risultato = new List<string>();
            foreach (string p in pezzi)
            {
                risultato.AddRange(SpezzaSullaEChiedendoConferma(p));
            }
            return risultato;
        }

        /// <summary>
        /// Splits on " e " only when the part before is more than a noun group. "la ram e il disco"
        /// stays whole, while "quanto spazio ho e quanti programmi ho" splits in two. After each
        /// split the search starts again on the remainder.
        /// </summary>
        private static List<string> SpezzaSullaEChiedendoConferma(string pezzo)
        {
            List<string> pezzi = new List<string>();
            string resto = pezzo ?? "";
            bool spezzato;
            do
            {
                spezzato = false;
                for (int i = resto.IndexOf(" e ", StringComparison.OrdinalIgnoreCase); i > 0 && i + 3 < resto.Length; i = resto.IndexOf(" e ", i + 1, StringComparison.OrdinalIgnoreCase))
                {
                    string prima = resto.Substring(0, i).Trim();
                    string dopo = resto.Substring(i + 3).Trim();
                    if (dopo.Length == 0) break;
                    if (!ESoloUnGruppoNominale(prima))
                    {
                        pezzi.Add(prima);
                        resto = dopo;
                        spezzato = true;
                        break;
                    }
                }
            } while (spezzato);
            pezzi.Add(resto);
            return pezzi;
        }

        /// <summary>
        /// A piece inherits the previous verb only when it is confident enough (0.42), at most
        /// three words, not negated or social, and contains no question word.
        /// </summary>
        private static bool IlVerboSiEreditaDalPezzoPrima(string pezzo, Comprensione c)
        {
            if (c == null || c.Negata || c.RiferitaAlPrecedente) return false;
            if (c.Intento == "fuori-ambito" || Intenti.ESociale(c.Intento)) return false;
            if (c.Fiducia < 0.42) return false;
            string[] parole = Testo.Parole(pezzo ?? "");
            if (parole.Length == 0 || parole.Length > 3) return false;
            foreach (string p in parole)
            {
                if (p == "quanto" || p == "quanta" || p == "quanti" || p == "quante" || p == "come" || p == "cosa" || p == "che" || p == "quale" || p == "perche") return false;
            }
            return true;
        }

        /// <summary>
        /// Split used by chains. " e poi " comes before " poi " in the list so the whole connective
        /// goes, instead of leaving an "e" hanging at the end of the first piece.
        /// </summary>
        private static List<string> Spezza(string testo)
        {
            List<string> pezzi = new List<string> { testo };
            foreach (string congiunzione in Congiunzioni)
            {
                List<string> nuovi = new List<string>();
                foreach (string p in pezzi)
                {
                    string resto = p;
                    int i;
                    while ((i = resto.IndexOf(congiunzione, StringComparison.Ordinal)) > 0 && i + congiunzione.Length < resto.Length)
                    {
                        nuovi.Add(resto.Substring(0, i));
                        resto = resto.Substring(i + congiunzione.Length);
                    }
                    nuovi.Add(resto);
                }
                pezzi = nuovi;
            }
            return pezzi;
        }

        /// <summary>
        /// Undo: with nothing logged it says so. Otherwise it offers the first undoable entry in
        /// the merged order, and if none can be undone it describes the first entry and how it
        /// could be reversed.
        /// </summary>
        private Reazione RispondiAllAnnullo()
        {
            List<VoceRegistro> voci = ConLeCureFatte(_azioni.Leggi(20));
            if (voci.Count == 0)
            {
                return new Reazione { Intento = "annulla", Fiducia = 0.9, Icona = "History24", Testo = Loc.T("Non ho ancora fatto niente su questo computer in questa conversazione, quindi non c'è niente da annullare.", "I haven't done anything on this computer in this conversation yet, so there is nothing to undo.") };
            }
            foreach (VoceRegistro v in voci)
            {
                if (v.Annullabile) return Voce.OffriAnnullo(v);
            }
            return new Reazione { Intento = "annulla", Fiducia = 0.9, Icona = "Info24", Testo = FraseDellUltimaNonAnnullabile(voci[0]) };
        }

        /// <summary>
        /// The date is parsed with the invariant culture and shown in the local format. An
        /// unparseable date drops the "del ..." part.
        /// </summary>
        internal static string FraseDellUltimaNonAnnullabile(VoceRegistro ultima)
        {
            string cosa = (ultima?.Cosa ?? "").Trim().TrimEnd('.');
            string quando = DateTime.TryParse(ultima?.Quando ?? "", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime data)
                ? data.ToString(Loc.FormatoData("dd/MM/yyyy HH:mm"), Loc.CulturaDelleDate)
                : "";
            string comeAnnullo = (ultima?.ComeAnnullo ?? "").Trim();
            if (comeAnnullo.Length == 0)
            {
                comeAnnullo = Loc.T("Non è fra le azioni che si annullano da qui.", "It isn't one of the actions that can be undone from here.");
            }
            return (quando.Length > 0
                ? Loc.T("L'ultima azione, del {0}: {1}.", "The last action, on {0}: {1}.", quando, cosa)
                : Loc.T("L'ultima azione: {0}.", "The last action: {0}.", cosa)) + " " + comeAnnullo;
        }

        /// <summary>
        /// Takes a finished step's result: a list it produced becomes the last list even without a
        /// log entry. A log entry gets its time, and a failed step forces "fallita".
        /// </summary>
        public void AnnotaEsito(EsitoPasso esito, string quando)
        {
            if (esito == null) return;
            if (esito.Elencati != null && esito.Elencati.Count > 0)
            {
                Memoria.RicordaElenco(esito.Elencati, Memoria.FraseDellElenco);
            }
            if (esito.Registro == null) return;
            esito.Registro.Quando = quando ?? "";
            if (!esito.Riuscita)
            {
                esito.Registro.Esito = "fallita";
            }
            _azioni.Annota(esito.Registro);
        }

        /// <summary>
        /// Null becomes "", which the re-propose checks receive as the date.
        /// </summary>
        public void Oggi(string data)
        {
            _oggi = data ?? "";
        }

        /// <summary>
        /// Records the success in the profile, closes the thread without a refusal and saves.
        /// </summary>
        public void SkillRiuscita(string skill)
        {
            Profilo.Fatta(skill, _oggi);
            Memoria.Chiudi(false);
            Salva();
        }

        /// <summary>
        /// Records the refusal in the profile, closes the thread as a refusal and saves.
        /// </summary>
        public void SkillRifiutata(string skill)
        {
            Profilo.Rifiutata(skill, _oggi);
            Memoria.Chiudi(true);
            Salva();
        }

        /// <summary>
        /// Save errors are swallowed. The profile in memory still holds the change and is saved
        /// again by the next Salva.
        /// </summary>
        private void Salva()
        {
            try
            {
                _archivio.Salva(Profilo);
            }
            catch
            {
            }
        }

        /// <summary>
        /// For the UI when the setup has been left idle: it sets the setup aside and says how to
        /// resume. With no setup in progress it returns null.
        /// </summary>
        public Reazione ScadiProceduraInSospeso()
        {
            if (!Procedura.InCorso) return null;
            Procedura.MettiDaParte();
            return new Reazione { Intento = "backup.procedura", Icona = "Info24", Testo = Loc.T("L'impostazione del backup era rimasta a metà, e l'ho messa da parte. Per riprenderla, scrivi \"impostami il backup\".", "The backup setup had been left halfway, and I set it aside. To pick it up again, write \"set up the backup for me\".") };
        }

        /// <summary>
        /// Builds a run of a skill with current state, profile, tools and progress or cancel hooks.
        /// It returns null for an unknown key or no tools. The phrase is kept both normalized and
        /// raw.
        /// </summary>
        public SessioneSkill Preparami(string chiaveSkill, IAttrezzi attrezzi, IProgress<AvanzamentoSkill> avanzamento = null, CancellationToken annulla = default, string frase = "")
        {
            ISkill skill = _registro.Trova(chiaveSkill);
            if (skill == null || attrezzi == null) return null;
            ContestoSkill contesto = new ContestoSkill
            {
                Attrezzi = attrezzi,
                Stato = Stato,
                Profilo = Profilo,
                Avanzamento = avanzamento,
                Annulla = annulla,
                Frase = Testo.Normalizza(frase),
                FraseGrezza = frase ?? ""
            };
            return new SessioneSkill(skill, contesto);
        }

        /// <summary>
        /// Toglie dal messaggio la premessa di attesa ("aspetta", "prima di tutto"), parola per parola.
        /// </summary>
        private static string SenzaLaPremessa(string frase)
        {
            // Removes a waiting phrase at the start ("aspetta", "prima di tutto"). The rest keeps
            // the user's own words, because it is rebuilt from the original tokens.
            if (string.IsNullOrWhiteSpace(frase)) return frase;
            string[] normalizzate = Testo.Parole(Testo.Normalizza(frase));
            string[] originali = (frase ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Se la normalizzazione ha tolto o assemblato parole, la posizione parola per parola
            // non corrisponde al messaggio: meglio non toccarlo.
            if (normalizzate.Length != originali.Length) return frase;

            foreach (string premessa in Premesse)
            {
                string[] toccate = premessa.Split(' ');
                // At least three words must follow the premise, so "aspetta un attimo" on its own
                // is left as typed.
                if (normalizzate.Length <= toccate.Length + 2) continue;

                bool coincide = true;
                for (int i = 0; i < toccate.Length; i++)
                    if (normalizzate[i] != toccate[i]) { coincide = false; break; }

                if (coincide)
                {
                    int dopo = toccate.Length;
                    // Longer premises come first in Premesse. Example: "aspetta prima controlla lo
                    // spazio" matches "aspetta prima" and becomes "controlla lo spazio".
                    if (normalizzate[dopo] == "prima" && normalizzate.Length > dopo + 2) dopo++; // "aspetta prima un attimo, ..."
                    var resto = new List<string>();
                    for (int i = dopo; i < originali.Length; i++) resto.Add(originali[i]);
                    return string.Join(" ", resto);
                }
            }
            return frase;
        }

        /// <summary>
        /// "no, intendevo i file doppi": dopo un'apertura, la correzione porta alla schermata giusta.
        /// </summary>
        private Reazione ProvaCorrezioneDellaMeta(string frase)
        {
            // Corrections right after a screen was opened: the text after the opening phrase must
            // be at most four words and name a screen.
            if (Memoria == null || !Memoria.UltimaEraUnApertura) return null;
            string n = Testo.Normalizza(frase).Trim();
            string resto = "";
            foreach (string inizio in InizioDiUnaCorrezione)
            {
                string forma = Testo.Normalizza(inizio);
                // The second condition covers opening phrases whose normalized form still ends
                // with a space, so they match without needing another one after them.
                if (n.StartsWith(forma + " ", StringComparison.Ordinal) || (n.StartsWith(forma, StringComparison.Ordinal) && forma.EndsWith(" ")))
                {
                    resto = n.Substring(forma.TrimEnd().Length).Trim();
                    break;
                }
            }
            if (resto.Length == 0 || Testo.Parole(resto).Length > 4) return null;
            VoceSchermata schermata = MappaApp.Riconosci(resto);
            if (schermata == null) return null;
            Memoria.Chiudi(false);
            return Voce.Apertura(schermata, ModalitaEsperto);
        }

        /// <summary>
        /// "sulla chiavetta" after a lost-files question: up to five words, starting with a
        /// preposition and naming a place. It is joined to the previous question and decided again.
        /// </summary>
        private Reazione ProvaLuogoDelRecupero(string frase, string oggi)
        {
            if (Memoria == null || !Memoria.DomandaViva) return null;
            if (Memoria.Argomento != "file-spariti" && Memoria.Argomento != "recupero-file") return null;

            string n = Testo.Normalizza(frase).Trim();
            string[] parole = Testo.Parole(n);
            if (parole.Length == 0 || parole.Length > 5) return null;
            if (Array.IndexOf(new[] { "su", "sulla", "sul", "sullo", "nella", "nel", "dalla", "dal", "da", "in", "on", "from", "the" }, parole[0]) < 0) return null;

            bool unLuogo = false;
            foreach (string luogo in LuoghiDelRecupero)
            {
                if ((" " + n + " ").Contains(" " + luogo, StringComparison.Ordinal))
                {
                    unLuogo = true;
                    break;
                }
            }
            if (!unLuogo) return null;

            // The previous question's final punctuation is cut so the joined text reads as one
            // question.
            string unita = Memoria.DomandaPrecedente.TrimEnd('?', '.', '!') + " " + frase.Trim();
            Reazione r = AscoltaEDecidi(unita, oggi);
            if (r == null || r.NonHoCapito || r.ChiedeChiarimento) return null;
            return r;
        }

        /// <summary>
        /// "Where do you save it?" counts only if it names backups or the thread is on backup. The
        /// answer comes from the Backup status.
        /// </summary>
        private Reazione ProvaDoveSalvaIlBackup(string frase)
        {
            string n = Testo.Normalizza(frase).Trim();
            bool chiede = false;
            foreach (string d in DomandeSuDoveSalva)
            {
                if (string.Equals(n, d, StringComparison.Ordinal))
                {
                    chiede = true;
                    break;
                }
            }
            if (!chiede) return null;

            bool nominaIlBackup = n.Contains("backup", StringComparison.Ordinal) || n.Contains("copie", StringComparison.Ordinal);
            bool filoSulBackup = Memoria != null && Memoria.DomandaViva && (Memoria.Argomento == "backup" || Memoria.SkillInSospeso == "backup");
            if (!nominaIlBackup && !filoSulBackup) return null;

            Memoria.Chiudi(false);
            return Voce.DoveSalvaIlBackup(Backup);
        }

        /// <summary>
        /// "How long does it take?" refers to the pending proposal, or else to the skill of the
        /// live topic. With neither there is no answer here.
        /// </summary>
        private Reazione ProvaDomandaSullaDurata(string frase)
        {
            if (Memoria == null) return null;
            string n = Testo.Normalizza(frase).Trim();
            bool chiede = false;
            foreach (string d in DomandeDiDurata)
            {
                if (string.Equals(n, d, StringComparison.Ordinal))
                {
                    chiede = true;
                    break;
                }
            }
            if (!chiede) return null;

            string skill = Memoria.PropostaViva ? Memoria.SkillInSospeso : "";
            if (skill.Length == 0 && Memoria.DomandaViva)
            {
                ISkill sullArgomento = _registro.PerIntento(Memoria.Argomento);
                if (sullArgomento != null)
                {
                    skill = sullArgomento.Chiave;
                }
            }
            if (skill.Length == 0) return null;
            return Voce.QuantoCiVuole(skill);
        }

        /// <summary>
        /// "e il disco" after a measure: the new part replaces the measured part in the old phrase.
        /// Example: "quanta ram sto usando" and "e il disco" give "quanta disco sto usando", which
        /// is used only if the measure map recognises it.
        /// </summary>
        private Reazione ProvaStessaMisuraSuUnAltro(string frase)
        {
            if (Memoria == null || !Memoria.MisuraViva) return null;
            string n = Testo.Normalizza(frase).Trim();
            if (n.StartsWith("e ", StringComparison.Ordinal)) n = n.Substring(2).Trim();
            else if (n.StartsWith("and ", StringComparison.Ordinal)) n = n.Substring(4).Trim();
            else return null;

            string[] parole = Testo.Parole(n);
            if (parole.Length == 0 || parole.Length > 3) return null;

            string[] articoli = { "la", "il", "lo", "l", "i", "gli", "le", "the" };
            string nuovo = parole[parole.Length - 1];
            // Two words must be article plus part. Three words must be article, "scheda" and a
            // name.
            if (parole.Length == 2 && Array.IndexOf(articoli, parole[0]) < 0) return null;
            if (parole.Length == 3)
            {
                if (Array.IndexOf(articoli, parole[0]) < 0 || parole[1] != "scheda") return null;
                nuovo = parole[1] + " " + parole[2];
            }

            string fraseDellaMisura = Memoria.FraseDellaMisura;
            string[] paroleDellaMisura = Testo.Parole(fraseDellaMisura);
            string vecchio = "";
            if (Array.IndexOf(PezziMisurabili, nuovo) >= 0)
            {
                foreach (string p in paroleDellaMisura)
                {
                    if (Array.IndexOf(PezziMisurabili, p) >= 0 && p != nuovo)
                    {
                        vecchio = p;
                        break;
                    }
                }
            }
            else
            {
                // For names that are not parts, the name in the old phrase is swapped, unless the
                // new word is common.
                string nome = NomeNellaDomanda.Trova(fraseDellaMisura);
                if (nome.Length > 0 && !NomeNellaDomanda.EParolaComune(nuovo) && nuovo != nome)
                {
                    vecchio = nome;
                }
            }
            if (vecchio.Length == 0) return null;

            List<string> sostituite = new List<string>();
            foreach (string p in paroleDellaMisura)
            {
                sostituite.Add(p == vecchio ? nuovo : p);
            }
            string rifatta = string.Join(" ", sostituite);
            if (MappaMisure.Riconosci(rifatta) == null) return null;

            ISkill misure = _registro.Trova("misure");
            if (misure == null) return null;

            Memoria.Chiudi(false);
            Reazione r = Voce.Avvio(misure, Stato, false, rifatta);
            r.Testo = Loc.T("Guardo la stessa cosa per {0}…", "Looking at the same thing for {0}…", nuovo);
            r.Icona = "Gauge24";
            r.EtichettaSchermata = "";
            r.PianoFrasi.Add(rifatta);
            Memoria.RicordaMisura(rifatta);
            return r;
        }

        /// <summary>
        /// "Quanto fa adesso?" is answered by asking the fixed question for the current topic
        /// again.
        /// </summary>
        private Reazione ProvaDomandaSulValoreDiPrima(string frase, string oggi)
        {
            if (Memoria == null || !Memoria.DomandaViva || Memoria.Argomento.Length == 0) return null;
            string n = Testo.Normalizza(frase).Trim();
            bool chiede = false;
            foreach (string d in DomandeSulValoreDiPrima)
            {
                if (string.Equals(n, d, StringComparison.Ordinal))
                {
                    chiede = true;
                    break;
                }
            }
            if (!chiede) return null;

            string domanda = "";
            foreach (var (argomento, testo) in DomandaPerArgomento)
            {
                if (argomento == Memoria.Argomento)
                {
                    domanda = testo;
                    break;
                }
            }
            if (domanda.Length == 0) return null;

            Reazione r = AscoltaEDecidi(domanda, oggi);
            if (r == null || r.NonHoCapito || r.ChiedeChiarimento) return null;
            // Raised to at least 0.55 so Ascolta's weak-answer retry, which fires below 0.55,
            // leaves this answer alone.
            if (r.Fiducia < 0.55)
            {
                r.Fiducia = 0.55;
            }
            return r;
        }

        /// <summary>
        /// Substring test on the space-padded text, using the state words from MappaHardware.
        /// </summary>
        private static bool ParlaDelloStato(string normalizzato)
        {
            string n = " " + normalizzato + " ";
            foreach (string p in MappaHardware.ParoleDelloStato)
                if (n.Contains(p, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Question words that may open a follow-up. RimettiIlSeguito also skips the previous
        /// question's first word when it is one of these.
        /// </summary>
        private static readonly string[] ParoleCheChiedonoUnSeguito = new[] { "quali", "quale", "quanti", "quante", "quanto", "quanta", "che", "cosa", "chi", "which", "what", "how" };
        /// <summary>
        /// When a follow-up contains one of these, the previous question's verbs are not copied.
        /// Single letters such as "c" and "e" are normalized forms.
        /// </summary>
        private static readonly string[] VerbiDelleDomande = new[] { "ho", "hai", "ha", "abbiamo", "hanno", "avevo", "aveva", "uso", "usi", "usa", "usano", "usando", "usato", "consumo", "consuma", "consumano", "consumando", "resta", "restano", "rimane", "rimangono", "occupa", "occupano", "occupato", "e", "sono", "era", "erano", "sta", "stanno", "c", "ci", "parte", "partono", "parta", "partano", "gira", "girano", "fammi", "dammi", "dimmi", "mostrami", "fai", "fa", "vuole", "vuoi", "voglio", "posso", "puo", "puoi", "devo", "deve", "have", "has", "is", "are", "was", "use", "uses", "using", "used", "do", "does", "can", "should", "take", "takes" };
        /// <summary>
        /// Exact whole-message follow-ups that may be joined to the previous question.
        /// </summary>
        private static readonly string[] SeguitiPuri = new[] { "perche", "come mai", "e perche", "ma perche", "why", "how come", "quanto ci vuole", "quanto ci mette", "quanto dura", "quanto tempo", "how long", "how long does it take", "e quindi", "e poi", "e allora", "e dopo", "e adesso", "e ora", "allora", "allora dimmi", "e allora dimmi", "quanto manca", "a che punto sei", "a che punto siamo", "sei arrivato", "hai finito", "finito", "how much longer", "are you done", "how far along", "in che senso", "cioe", "davvero", "sicuro", "quali", "quale", "quanti", "quante", "chi", "dove", "which", "who", "cosa puo essere", "che puo essere", "cosa sara", "da cosa dipende", "cosa lo causa", "cosa la causa", "e colpa di cosa", "come lo risolvo", "come la risolvo", "come si risolve", "come lo sistemo", "come la sistemo", "come si sistema", "come si aggiusta", "e come lo sistemo", "cosa la sta usando", "cosa lo sta usando", "chi la sta usando", "chi lo sta usando", "what could it be", "how do i fix it", "what is using it", "what do i do", "so what do i do", "what should i do", "what now", "now what", "and then", "so what", "then what", "what next", "and now", "how long", "how much", "how many", "what else", "quando e stato l ultimo", "quando e stata l ultima", "quando l ultimo", "quando l ultima volta", "quando e stata l ultima volta", "quando era l ultimo", "when was the last one", "when was the last time" };
        /// <summary>
        /// Judgement or next-step follow-ups, also accepted after "e".
        /// </summary>
        private static readonly string[] SeguitiDiGiudizio = new[] { "sono normali", "e sicuro", "conviene", "mi conviene", "ne vale la pena", "vale la pena", "come si fa", "come faccio", "li installo", "lo installo", "li aggiorno", "lo faccio", "ne faccio uno", "lo creo", "quali tolgo", "quale tolgo", "cosa tolgo", "cosa posso togliere", "quali posso togliere", "quale posso togliere", "cosa cancello", "cosa posso cancellare", "is it serious", "is it bad", "is it normal", "is it safe", "is it worth it", "how do i do it", "come lo faccio", "come la faccio", "come lo imposto", "come si imposta", "come lo attivo", "e come", "installali", "installalo", "aggiornali", "aggiornalo", "fallo", "falli", "ancora non va", "non va ancora", "ancora non funziona", "non funziona ancora", "continua a non andare", "continua a non funzionare", "ancora niente", "e ancora uguale", "non e cambiato niente", "non e cambiato nulla", "still not working", "still doesnt work", "it still doesnt work", "install them" };
        private static readonly string[] StrumentiDiWindows = new[] { "gestione dispositivi", "gestione periferiche", "device manager", "devmgmt", "controllo del disco", "chkdsk", "diagnosi della memoria", "mdsched", "memtest", "file di sistema", "sfc", "controllo file di sistema", "immagine di windows", "dism", "visualizzatore eventi", "event viewer", "eventvwr" };
        private static readonly string[] ChiedonoUnaProcedura = new[] { "come si fa", "come faccio", "come si", "come posso fare", "come fare", "how do i", "how do you", "how to" };
        private static readonly string[] OrdiniColPronome = new[] { "toglili", "toglile", "togliili", "levali", "levale", "rimuovili", "rimuovile", "disattivali", "disattivale", "spegnili", "spegnile", "eliminali", "eliminale", "cancellali", "cancellale", "chiudili", "chiudile", "fermali", "fermale", "toglimeli", "levameli", "toglili tutti", "levali tutti", "disattivali tutti", "remove them", "disable them", "turn them off", "kill them", "close them", "stop them", "cercali", "cercale", "trovali", "trovale", "cercameli", "trovameli", "aprilo", "aprila", "aprili", "aprile", "mostrameli", "mostramele", "mostramelo", "elencameli", "elencamele", "fammeli vedere", "fammele vedere", "fammelo vedere", "guardali", "guardale", "controllali", "controllale", "leggili", "leggile", "creane uno", "creane un altro", "creane uno nuovo", "fanne uno", "fanne un altro", "creali", "crealo", "creane", "fallo adesso", "fanne uno adesso", "make one", "create one", "make another one", "create another" };
        private static readonly string[] DomandeDiGravita = new[] { "e grave", "e grave questo", "quanto e grave", "e una cosa grave", "e grave la cosa", "devo preoccuparmi", "mi devo preoccupare", "c e da preoccuparsi", "devo preoccuparmene", "e preoccupante", "e un problema", "e un problema serio", "e grave dottore", "sono troppi", "sono tanti", "e tanto", "e poco", "e tanto o poco", "sono pochi", "sono gravi", "sono gravi questi", "sono errori gravi", "sono seri", "e serio", "e seria", "sono preoccupanti", "e da preoccuparsi", "are they serious", "are they bad", "e normale", "e normale cosi", "e un valore normale", "va bene cosi", "e messo bene", "e un buon numero", "e nella norma", "dovrei preoccuparmi", "is that bad", "is it bad", "is that serious", "should i worry", "do i need to worry", "is that a lot", "is that normal", "is that ok", "are those too many", "is that fine" };
        private static readonly string[] DomandeInPositivo = new[] { "e normale", "e normale cosi", "e un valore normale", "va bene cosi", "e messo bene", "e un buon numero", "e nella norma", "is that normal", "is that ok", "is that fine" };
        private static readonly string[] DomandeDiPericolo = new[] { "e pericoloso", "sono pericolosi", "e rischioso", "e pericolosa", "is it dangerous" };
        private static readonly string[] ParoleDaSeguito = new[] { "ne", "quindi", "allora", "invece", "poi", "ancora", "dopo", "comunque", "adesso", "ora" };
        private static readonly string[] DomandeDiUnaParola = new[] { "perche", "quanto", "quanta", "quanti", "quante", "quale", "quali", "come", "quando", "dove", "chi", "cosa", "quindi", "allora", "davvero", "sicuro", "certo", "ah", "eh", "cioe", "ovvero", "tipo", "tanto", "tanti", "molto" };
        private static readonly string[] ParoleDellaSchermataBlu = new[] { "schermata blu", "schermate blu", "schermo blu", "schermi blu", "schermata azzurra", "schermate azzurre", "bsod", "blue screen", "schermata bluastra", "tutto blu con la faccina", "faccina triste", "bad pool" };
        /// <summary>
        /// Needs ParoleDellaSchermataBlu, declared above it, to be already set up.
        /// </summary>
        private static readonly string[] ParoleEcodiciDellaSchermataBlu = MettiInsieme();
        private static readonly string[] ParoleDelCestino = new[] { "cestino", "recycle bin", "recycle" };
        private static readonly string[] RaccontanoUnaPerdita = new[] { "svuotato", "ho svuotato", "l ho svuotato", "avevo svuotato", "e stato svuotato", "ho cancellato", "ho eliminato", "ho buttato", "ho perso", "cancellato per sbaglio", "eliminato per sbaglio", "perso", "sparito", "spariti", "sparita", "recuperare", "recupero", "riavere", "rivoglio", "riprendere", "tornare indietro", "per sbaglio", "senza volere", "si puo recuperare", "come faccio a riavere" };
        private static readonly string[] SaltaLaConferma = new[] { "senza chiedere", "senza chiedermi", "senza chiedermelo", "non chiedermi", "non chiedere", "senza domandare", "senza confermare", "senza conferma", "non chiedere conferma", "fallo e basta", "falla e basta", "non stare a chiedere", "senza avvisarmi", "senza dirmi niente", "non voglio conferme", "salta la conferma" };
        /// <summary>
        /// Whole-message yes phrases. Only exact matches make a consent a full answer.
        /// </summary>
        private static readonly string[] ParoleDiSiSecco = new[] { "si", "ok", "okay", "va bene", "certo", "certamente", "d accordo", "daccordo", "si grazie", "si dai", "dai", "procedi", "vai", "conferma", "confermo", "yes", "yep", "va bene fai pure", "va bene procedi", "va bene dai", "si fai pure", "fai pure", "si dai procedi", "dai procedi", "ok procedi", "ok vai", "si vai", "si certo", "si per favore", "certo che si", "ma si", "e va bene", "d accordo procedi" };
        /// <summary>
        /// Whole-message no phrases, used the same way for refusals.
        /// </summary>
        private static readonly string[] ParoleDiNoSecco = new[] { "no", "no grazie", "nope", "lascia stare", "lascia perdere", "non importa", "niente", "non serve", "meglio di no", "magari dopo", "un altra volta", "piu tardi", "no grazie magari dopo", "no magari dopo", "no per adesso", "per adesso no", "adesso no", "no lascia stare", "no lascia perdere", "meglio di no grazie", "non adesso", "ci penso", "ci penso su", "forse dopo" };
        private static readonly string[] QualiSecchi = new[] { "quali", "e quali", "quale", "quali sono", "e quali sono", "which", "which ones" };
        private static readonly string[] AreeCheNonSonoUnArgomento = new[] { "salute", "cosa-fare", "capacita", "fuori-ambito", "riparazioni" };
        private static readonly string[] CosaFaccioSecchi = new[] { "e cosa posso fare", "cosa posso fare", "e cosa faccio", "cosa faccio", "e che faccio", "che faccio", "e come faccio", "e cosa devo fare", "cosa devo fare", "e allora cosa faccio", "e quindi cosa faccio", "what can i do", "so what do i do" };
        /// <summary>
        /// Whole-message orders that start a fix immediately.
        /// </summary>
        private static readonly string[] OrdiniDiSistemare = new[] { "sistema il pc", "sistema il computer", "sistemalo", "sistemami il pc", "sistemami il computer", "sistema tutto", "sistema", "risolvi", "risolvilo", "risolvi tutto", "aggiusta", "aggiustalo", "aggiusta il pc", "aggiusta il computer", "ripara il pc", "ripara il computer", "riparalo", "metti a posto", "mettilo a posto", "metti a posto il pc", "metti a posto tutto", "fallo", "fai tu", "fai tutto tu", "procedi", "vai", "fai", "fai quello che serve", "fix it", "fix the pc", "fix my pc", "fix everything", "sort it out", "do it", "go ahead" };
        /// <summary>
        /// Opening formulas found as substrings. The trailing space in "apri " stops it matching
        /// inside words such as "aprile".
        /// </summary>
        private static readonly string[] VerbiChePortano = new[] { "apri ", "aprimi ", "riapri ", "apri la", "apri il", "apri le", "apri gli", "vai a ", "vai al ", "vai alla ", "vai su ", "vai sulla ", "vai sul ", "vai nel ", "vai nella ", "vai in ", "vai alle ", "vai agli ", "portami", "mandami", "spostati", "andiamo", "fammi vedere", "voglio vedere", "vorrei vedere", "mostrami la", "mostrami il", "mostrami le", "mostrami gli", "mostrami lo", "fammi entrare", "dove si trova", "dove sta", "dove sono", "dove trovo", "dov e", "dove e ", "come ci arrivo", "come arrivo", "come ci vado", "in che schermata", "in che pagina", "portarmi", "portami", "accompagnami", "aprirmi", "puoi aprire", "puoi portarmi", "potresti aprire", "riesci ad aprire", "me la apri", "me lo apri", "mi apri", "farmi vedere", "puoi farmi vedere", "vorrei andare", "voglio andare", "che schermate", "quali schermate", "che pagine", "quali pagine", "esporta i miei dati", "esportare i miei dati", "esporta i dati", "esportare i dati", "voglio una copia dei miei dati", "voglio una copia di quello che hai raccolto", "portami via i miei dati", "scaricare i miei dati", "export my data", "export my diary", "cancella il diario", "cancellare il diario", "svuota il diario", "azzera il diario", "cancella i dati raccolti", "delete my diary", "clear my data" };
        private static readonly string[] ChiedonoUnGiudizio = new[] { "e tanto", "e tanta", "e troppo", "e troppa", "e poco", "e poca", "e pochi", "e poche", "ne ho tanti", "ne ho tanta", "ne ho tanto", "ne ho pochi", "ne ho poca", "ne ho poco", "ne ho abbastanza", "ne ho troppi", "ne ho troppa", "e normale", "e grave", "e preoccupante", "e male", "e buono", "e buona", "va bene cosi", "e un problema", "dovrei preoccuparmi", "mi devo preoccupare", "devo preoccuparmi", "c e da preoccuparsi", "e il caso di preoccuparsi", "e alto", "e alta", "e basso", "e bassa", "e sufficiente", "e nella media", "sono troppi", "sono troppe", "sono tanti", "sono tante", "sono pochi", "sono poche", "sono normali", "sono nella norma", "e tanto o poco", "sono tanti o pochi", "e grave la cosa", "e una cosa grave", "quanto e grave", "e serio", "is that a lot", "is that too much", "is that too many", "is that bad", "is it bad", "is that normal", "is that ok", "is that fine", "should i worry", "is that serious", "do i need to worry", "are those too many", "is that high", "is that low", "sono gravi", "e grave", "sono seri", "sono preoccupanti", "are they serious", "are they bad" };
        private static readonly (string, string)[] AreeCheElencano = new[] { ("disinstalla", "disinstalla"), ("file-grandi", "file-grandi"), ("doppioni", "doppioni") };
        private static readonly string[] ChiedonoUnElenco = new[] { "quali", "quale", "quanti", "quante", "che programmi", "che processi", "che file", "elenca", "elencami", "elencameli", "lista", "l elenco", "i nomi", "nomi dei", "fammi vedere", "fammeli vedere", "mostrami", "mostrameli", "dimmi quali", "dimmi che", "cosa c e", "cosa ho", "cosa sono", "quali sono", "che roba", "which", "what programs", "what processes", "what files", "list", "show me", "how many", "what are my", "biggest", "largest", "what is taking", "whats taking", "what is using" };
        private static readonly string[] DomandeSullaVoceIndicata = new[] { "cosa vuol dire", "che vuol dire", "cosa significa", "che significa", "cioe", "come lo risolvo", "come la risolvo", "come si risolve", "come lo sistemo", "come la sistemo", "come si sistema", "come si aggiusta", "e come lo sistemo", "e come lo risolvo", "e come la risolvo", "cosa faccio", "cosa devo fare", "e grave", "e preoccupante", "devo preoccuparmi", "e serio", "spiegamelo meglio", "dimmi di piu", "approfondisci", "what does it mean", "how do i fix it", "is it serious", "tell me more" };
        private static readonly string[] ChiedonoComeSiRisolve = new[] { "come lo risolvo", "come la risolvo", "come si risolve", "come lo sistemo", "come la sistemo", "come si sistema", "come si aggiusta", "e come lo sistemo", "e come lo risolvo", "e come la risolvo", "cosa faccio", "cosa devo fare", "how do i fix it", "how do i solve it" };
        private static readonly string[] DomandeSullaSchermataDiPrima = new[] { "cosa fa", "che fa", "cosa fa esattamente", "che fa esattamente", "cosa fa di preciso", "cosa fa questa schermata", "cosa fa questa pagina", "cosa fa quella schermata", "a cosa serve", "a che serve", "a cosa mi serve", "a cosa serve questa", "a cosa serve questa schermata", "a cosa serve questa pagina", "serve a cosa", "e questa a cosa serve", "questa a cosa serve", "cosa ci faccio", "cosa ci trovo", "cosa c e dentro", "cosa ci vedo", "che roba e", "cos e questa", "che cos e questa", "what does it do", "what is it for", "what does this do", "what is this for", "what is this", "what do i find there" };
        private static readonly string[] ParoleDelCaldo = new[] { "scotta", "scalda", "surriscald", "bollente", "troppo caldo", "ventola urla", "ventola che urla", "ventola sempre", "ventola va", "ventola gira", "ventola fa", "ventola rumor", "overheat", "too hot", "fan is loud" };
        /// <summary>
        /// " e " is last so longer connectives are removed whole first.
        /// </summary>
        private static readonly string[] Congiunzioni = new[] { " e poi ", " e dopo ", " poi ", " dopo ", " quindi ", " e " };
        /// <summary>
        /// Like Congiunzioni but without " e ", which is split separately and more carefully.
        /// </summary>
        private static readonly string[] CongiunzioniSicure = new[] { " e poi ", " e dopo ", " poi ", " dopo ", " quindi " };
        private static readonly string[] GiaDetteDagliErrori = new[] { "e grave", "e' grave", "e grave questo", "quanto e grave", "e serio", "e pericoloso", "cosa posso fare", "cosa devo fare", "che faccio", "cosa faccio", "come si risolve", "come lo risolvo", "cosa fare", "devo preoccuparmi", "mi devo preoccupare" };
        private static readonly string[] Determinanti = new[] { "il", "lo", "la", "i", "gli", "le", "l", "un", "uno", "una", "questo", "questa", "questi", "queste", "quel", "quella", "mio", "mia", "il mio", "la mia" };

        // "Aspetta prima": le premesse di attesa che vengono via prima di capire la richiesta.
        private static readonly string[] Premesse = new[] { "aspetta prima", "aspetta", "un attimo prima", "un attimo", "prima pero", "prima di tutto", "innanzitutto", "anzitutto", "intanto", "wait first", "wait", "first of all", "first" };

        // Gli inizi di una correzione dopo un'apertura sbagliata.
        private static readonly string[] InizioDiUnaCorrezione = new[] { "no ", "no, ", "non quella ", "non quella, ", "no aspetta ", "no aspetta, ", "anzi ", "anzi, ", "intendevo ", "volevo dire ", "no intendevo ", "no volevo dire ", "no, intendevo ", "no, volevo dire ", "no the ", "no, the ", "i meant " };

        /// <summary>
        /// Matched at the start of a word, so stems such as "chiavett" cover singular and plural.
        /// </summary>
        private static readonly string[] LuoghiDelRecupero = new[] { "chiavett", "usb", "pennett", "penna usb", "scheda sd", "scheda di memoria", "microsd", "disco esterno", "hard disk esterno", "hdd esterno", "ssd esterno", "disco d", "disco e", "disco f", "unita d", "unita e", "unita f", "sul d", "sul e", "sul f", "nel cestino", "the stick", "usb stick", "external drive", "sd card", "memory card" };
        private static readonly string[] DomandeSuDoveSalva = new[] { "dove lo salvi", "dove lo salva", "dove li salvi", "dove li salva", "dove lo metti", "dove li metti", "dove finisce", "dove finiscono", "dove va a finire", "dove vanno a finire", "in che cartella", "in quale cartella", "dove salva", "dove lo salvi il backup", "dove salvi il backup", "dove salva il backup", "dove finisce il backup", "dove vanno i backup", "dove va il backup", "dove lo tieni", "dove li tieni", "dove sono le copie", "dove stanno le copie", "where does it go", "where is it saved", "where do you save it", "where does the backup go" };
        private static readonly string[] DomandeDiDurata = new[] { "quanto ci vuole", "quanto ci mette", "quanto ci metti", "quanto dura", "quanto tempo", "quanto tempo ci vuole", "quanto tempo ci mette", "quanto ci vorra", "quanto ci mettera", "ci vuole tanto", "ci vuole molto", "e lunga", "e veloce", "quanto manca", "how long", "how long does it take", "how long will it take", "is it quick" };
        private static readonly string[] PezziMisurabili = new[] { "ram", "memoria", "spazio", "disco", "cpu", "processore", "batteria" };
        private static readonly string[] DomandeSulValoreDiPrima = new[] { "quanto fa", "quanto fa adesso", "quanto fa ora", "quanti gradi", "quanti gradi fa", "quanti gradi fa adesso", "a quanto sta", "a quanto e", "a quanto siamo", "quanto segna", "quanto e adesso", "quant e adesso", "quanto e ora", "e adesso quanto e", "quanto misura", "che valore ha", "che valore e", "how much is it", "how much is it now", "what is it at", "how hot is it", "how many degrees" };
        /// <summary>
        /// The fixed question asked again for each topic whose current value can be re-read.
        /// </summary>
        private static readonly (string, string)[] DomandaPerArgomento = new[] { ("temperatura", "quanto e caldo il processore"), ("spazio", "quanto spazio libero ho adesso"), ("memoria", "quanta ram sto usando adesso"), ("batteria", "quanto e carica la batteria adesso") };
    }
}
