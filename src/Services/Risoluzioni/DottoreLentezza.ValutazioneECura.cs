/*
 * Works out why Windows starts slowly and offers two reversible repairs. Rileva gathers facts
 * through LeggiFatti, where each reading from the IMondoLentezza world is guarded on its own, and
 * hands them to the static Valuta. Valuta turns Windows' boot-delay records into ranked culprits
 * through Colpevoli, finds the day boot times rose through GiornoDelPeggioramento, and builds
 * signals, a severity and a recommended cure. Ripara sets the main startup program aside, and
 * RimettiPiano resets the power plan. Both write a VoceCura to the cure registry whose Ripristino
 * key matches an undo handler registered in the constructor, and both end in Finisci.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using BraleTra.Cervello;
using BraleTra.Helpers;
using BraleTra.Cervello.Momento;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>
    /// Dottore Lentezza: il computer non parte in fretta, e Windows che cosa ha misurato?
    ///
    /// Consulta il REGISTRO dell’avvio lento: i secondi per ciascun programma,
    /// driver o servizio, la sua data e gli episodi. E poi il diario di BraleTra:
    /// “da venerdì è l’accensione che rallenta”.
    ///
    /// Le regole:
    /// — un sospetto non è una certezza: un episodio solo non basta per indicare
    ///   qualcuno, salvo che pesi molto e sia recente. Un secondo episodio sì;
    /// — il programma che rallenta si può mettere da parte (l’autorun viene
    ///   rimosso, programma intatto, “Cosa è cambiato” lo rimette), il piano
    ///   energetico si rimette. Un driver resta una segnalazione: BraleTra non
    ///   cambia i driver, e Gestione dispositivi li aggiorna o li riporta indietro.
    /// </summary>
    public sealed class DottoreLentezza
    {
        /// <summary>
        /// Log category used for every warning written by this class.
        /// </summary>
        const string Area = "dottore-lentezza";

        /// <summary>Il ripristino del programma messo da parte.</summary>
        public const string RipristinoProgrammi = "lentezza-programmi";

        /// <summary>
        /// Window in days passed to the world's delay reading; the same number is shown in the
        /// texts about the log.
        /// </summary>
        public const int GiorniGuardati = 30;
        /// <summary>
        /// A culprit group whose rounded average stays below this many seconds is dropped in
        /// Colpevoli, whatever its episode count.
        /// </summary>
        public const double SecondiMinimi = 3;
        /// <summary>
        /// Number of records with the same phase and name that makes a culprit "Certo"; with fewer,
        /// only the single-episode rule can keep it.
        /// </summary>
        public const int EpisodiMinimi = 2;
        /// <summary>Un episodio solo basta per nominare il programma quando pesa almeno tanto.</summary>
        public const double SecondiPerUnEpisodioSolo = 15;
        /// <summary>Un episodio solo è nominabile, come “capitato di recente”, entro questa settimana: oltre è ricordo.</summary>
        public const int GiorniPerUnEpisodioSolo = 7;
        /// <summary>Da questa media (con due episodi) si segnala un programma, se l'accensione è lenta o il peggioramento è dimostrato.</summary>
        public const double SecondiChePesano = 8;
        /// <summary>Da questa media (certa) la segnalazione sta in «In difficoltà» da sola.</summary>
        public const double SecondiCheFannoMale = 20;
        /// <summary>Oltre un minuto l'accensione si guarda.</summary>
        public const double BootDaGuardare = 60;
        /// <summary>Oltre due minuti l'accensione è già in difficoltà.</summary>
        public const double BootInDifficolta = 120;
        /// <summary>Il peggioramento conta quando la mediana dei giorni dopo è questa volta quella dei giorni prima e di almeno questi secondi più.</summary>
        public const double PeggioramentoFrazione = 1.4;
        /// <summary>
        /// Both growth tests must pass together: with a baseline of 30 s, a day needs at least 42 s
        /// (30 × 1.4) and 40 s (30 + 10), so 42 s. Secondi and Numero also use this value as the
        /// point where one decimal is dropped.
        /// </summary>
        public const double PeggioramentoSecondi = 10;
        /// <summary>
        /// Size of the first window of days checked after a candidate day, and the fewest days that
        /// must remain from the candidate to the end of the diary.
        /// </summary>
        public const int PuntiMinimiPerIlPeggioramento = 3;

        /// <summary>Memoria stretta: occupata almeno a questa percentuale, su 8 gigabyte o meno.</summary>
        public const double RamPercentoStretta = 90;
        /// <summary>
        /// Memory is only flagged when use is at or above the percentage and the machine has more
        /// than 0 and at most this many gigabytes, so 92% of 16 GB raises nothing.
        /// </summary>
        public const double RamGbPochi = 8;

        /// <summary>
        /// Every reading and every change to the system goes through this; each call in this class
        /// is wrapped so that a throwing implementation degrades to a default.
        /// </summary>
        readonly IMondoLentezza _mondo;
        /// <summary>
        /// May be null: registry calls use ?. so repairs still run, but then no "What changed"
        /// entry and no undo exist.
        /// </summary>
        readonly RegistroCure _registro;

        /// <summary>
        /// Repair marks share the Storico with observations and are told apart only by this prefix,
        /// which LeggiFatti uses to split the two lists.
        /// </summary>
        const string SegnoRiparazione = "riparazione:";

        /// <summary>
        /// The undo handlers are keyed by the same strings that Ripara and RimettiPiano store in
        /// VoceCura.Ripristino; if those strings diverge, "What changed" finds no handler for the
        /// entry.
        /// </summary>
        public DottoreLentezza(IMondoLentezza mondo, CuraServizi cure, RegistroCure registro)
        {
            _mondo = mondo;
            _registro = registro;
            cure.Annullatori[RipristinoProgrammi] = Annulla;
            // Il piano va annullato da qui, da Cosa è cambiato.
            cure.Annullatori["lentezza-piano"] = AnnullaPiano;
        }

        /// <summary>
        /// Set only by Finisci, so it holds the last result returned by either Ripara or
        /// RimettiPiano, including results of repairs that were not started.
        /// </summary>
        public EsitoRiparazioneGuaio UltimaRiparazione { get; private set; }

        /// <summary>
        /// LeggiFatti guards each source itself, so this catch only sees failures outside those
        /// guards; then the facts are marked unread and Valuta stops at its first check with the
        /// "couldn't be read" explanation.
        /// </summary>
        public DiagnosiLentezza Rileva()
        {
            FattiLentezza fatti;
            try { fatti = LeggiFatti(); }
            catch (Exception e)
            {
                Log.Warn(Area, "lettura non riuscita: " + e.Message);
                fatti = new FattiLentezza { Letti = false };
            }
            return Valuta(fatti);
        }

        /// <summary>
        /// Every source is read in its own try, so one failing reading leaves only its own field at
        /// the FattiLentezza default and the others are still filled.
        /// </summary>
        public FattiLentezza LeggiFatti()
        {
            var f = new FattiLentezza();
            try { f.Oggi = _mondo.Oggi(); } catch { }
            // A missing or failing "today" falls back to the local date in yyyy-MM-dd, the only
            // format the Data helper parses.
            if (string.IsNullOrEmpty(f.Oggi))
                f.Oggi = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            try
            {
                var ritardi = _mondo.Ritardi(GiorniGuardati);
                // RegistroLetto is true whenever a list comes back, even an empty one; null or an
                // exception makes it false, which empties Colpevoli and adds the
                // "registro-non-letto" signal.
                f.RegistroLetto = ritardi != null;
                f.Ritardi = ritardi ?? new List<VoceRitardoAvvio>();
            }
            catch { f.RegistroLetto = false; }
            try { f.Diario = _mondo.Diario() ?? new List<GiornoDiLentezza>(); } catch { }
            try { f.ProgrammiAvvio = _mondo.ProgrammiAllAvvio() ?? new List<ProgrammaAllAvvio>(); } catch { }
            try { (f.BootTipicoSecondi, f.UltimoBootSecondi) = _mondo.SecondiDiAccensione(); } catch { }
            try { (f.RamPercento, f.RamTotaleGb) = _mondo.Memoria(); } catch { }
            try { f.DiscoMeccanico = _mondo.DiscoDiSistemaMeccanico(); } catch { }
            try { f.SpazioPercentoLibero = _mondo.SpazioPercentoLibero(); } catch { }
            try { f.Piano = _mondo.Piano(); } catch (Exception e) { Log.Warn(Area, "piano: " + e.Message); }
            // Must follow the plan reading above, because the current plan choice is derived from
            // f.Piano.
            try { f.SceltaPiano = LentoAdesso.SceltaDiAdesso(f.Piano); } catch { }
            try { f.Antivirus = _mondo.Antivirus(); } catch { }
            try { f.ImpegnataPercento = _mondo.Impegnata(); } catch { }
            try { f.PagingAutomatico = _mondo.PagingAutomatico(); } catch { }
            try
            {
                // Without a Storico both Visti and RiparatoAlle stay empty or null, and Valuta
                // then offers no cure based on a recent observation.
                var visti = Storico?.Elenco() ?? new List<VistoAdesso>();
                // Le riparazioni stanno nello stesso storico, segnate a parte.
                f.Visti = visti.Where(v => !v.Chiave.StartsWith(SegnoRiparazione, StringComparison.Ordinal)).ToList();
                // Only the newest repair mark matters: Valuta ignores any observation made at or
                // before it. With no marks this is null.
                f.RiparatoAlle = visti.Where(v => v.Chiave.StartsWith(SegnoRiparazione, StringComparison.Ordinal))
                    .Select(v => (DateTime?)v.Quando).OrderByDescending(x => x).FirstOrDefault();
            }
            catch { }
            // Taken after all readings; Valuta measures its 20-minute window for recent
            // observations back from this instant.
            f.Adesso = DateTime.Now;
            try { f.UltimaAccensione = _mondo.UltimaAccensione(); } catch { }
            try { f.MacchineVirtualiAccese = _mondo.MacchineVirtualiAccese(); } catch { }
            return f;
        }

        public StoricoLentoAdesso Storico { get; set; }

        /// <summary>
        /// Calls the observer, treats a null window as an empty one, turns it into a VistoAdesso
        /// stamped now, and stores it when a Storico is set; the stored entry comes back to Valuta
        /// through LeggiFatti's Visti.
        /// </summary>
        public VistoAdesso GuardaAdesso(Func<FinestraOsservata> osserva)
        {
            var finestra = osserva() ?? new FinestraOsservata();
            var visto = StoricoLentoAdesso.Da(MotoreMomento.Leggi(finestra), finestra, DateTime.Now);
            Storico?.Registra(visto);
            return visto;
        }

        /// <summary>
        /// After this mark, LeggiFatti's RiparatoAlle moves forward, so Valuta stops offering the
        /// cure drawn from any observation made before the repair.
        /// </summary>
        public void SegnaRiparazione(string chiave)
        {
            Storico?.Registra(new VistoAdesso { Quando = DateTime.Now, Chiave = SegnoRiparazione + chiave });
        }

        /// <summary>Rimette il piano energetico che frena il processore a corrente, con l'annullo.</summary>
        public EsitoRiparazioneGuaio RimettiPiano(Action<string> avanzamento = null)
        {
            // Progress callback failures are swallowed so that a broken progress display cannot
            // abort a half-done change.
            void Passo(string q) { try { avanzamento?.Invoke(q); } catch { } }

            var esito = new EsitoRiparazioneGuaio();
            Passo(Loc.T("Lettura del piano energetico…", "Reading the power plan…"));
            PianoEnergetico prima = null;
            try { prima = _mondo.Piano(); } catch (Exception e) { Log.Warn(Area, e.Message); }
            // The undo needs the previous plan and cap, so an unreadable plan stops the repair
            // before anything is written.
            if (prima == null || !prima.Letto)
            {
                esito.NonAvviata = true;
                esito.Testo = Loc.T("Riparazione non avviata: il piano energetico non si è potuto leggere, e senza i valori di prima non si cambia niente.", "Repair not started: the power plan couldn't be read, and without the previous values nothing is changed.");
                return Finisci(esito);
            }
            // When the plan already leaves the processor uncapped on mains power, this returns
            // success without writing and without a registry entry, so there is nothing to undo.
            if (!prima.FrenaACorrente)
            {
                esito.Riuscita = true;
                esito.Testo = Loc.T("Il piano energetico lascia già il processore al 100% a corrente: niente da cambiare.", "The power plan already lets the processor run at 100% plugged in: nothing to change.");
                return Finisci(esito);
            }
            string piano = prima.Piano;
            // On a power-saver plan the target becomes the fixed identifier below, but only if
            // BilanciatoPresente says it exists; otherwise the current plan is kept and only its
            // cap is raised.
            if (prima.Risparmio)
            {
                // Da qui non se ne installa uno nuovo: senza Bilanciato non si tocca niente.
                if (!prima.BilanciatoPresente)
                {
                    esito.NonAvviata = true;
                    esito.Testo = Loc.T("Riparazione non avviata: il piano Bilanciato non c'è su questo computer, e niente è stato toccato. Un altro piano si sceglie da Opzioni risparmio energia.", "Repair not started: the Balanced plan isn't on this computer, and nothing was touched. Another plan can be chosen from Power Options.");
                    return Finisci(esito);
                }
                piano = "381b4222-f694-41f0-9685-ff5bb260df2e";
            }
            // Il tetto del processore si rilegge dal piano che resterà attivo, e si porta
            // a 100 soltanto se è più basso.
            int? max = null;
            // The cap is read from the plan that will stay active: the current plan reuses the
            // already read value, another plan is asked for through ProcMaxCaDi. A failure leaves
            // it null.
            try { max = piano == prima.Piano ? prima.ProcMaxCa : _mondo.ProcMaxCaDi(piano); } catch { }
            // Only a known cap below 100 is raised: 80 becomes a request for 100; a cap of 100 or
            // an unknown cap gives null, and maxPrima is then saved empty.
            int? lasciareMax = max.HasValue && max.Value < 100 ? 100 : (int?)null;
            Passo(Loc.T("Il piano energetico viene rimesso…", "Setting the power plan back…"));
            bool detto = false;
            // The plan identifier is passed twice here; AnnullaPiano uses the same call with the
            // previous plan first and this repair's plan second.
            try { detto = _mondo.ImpostaPiano(piano, piano, lasciareMax); } catch (Exception e) { Log.Warn(Area, e.Message); }
            var dopo = default(PianoEnergetico);
            try { dopo = _mondo.Piano(); } catch { }
            // Success needs all three: the write reported true, the reread shows the target plan
            // (compared ignoring case), and that plan no longer throttles on mains power.
            bool visto = dopo != null && dopo.Letto && string.Equals(dopo.Piano, piano, StringComparison.OrdinalIgnoreCase);
            esito.Riuscita = detto && visto && dopo != null && !dopo.FrenaACorrente;
            // An entry is written when the write was reported or the new plan is visible, so a
            // partly applied change can still be undone; the entry's Riuscita copies the verified
            // result.
            if (detto || visto)
                try
                {
                    esito.Voce = _registro?.Registra(new VoceCura
                    {
                        Chiave = "lentezza.piano",
                        // Come per il programma: la voce dice di che cosa si tratta e perché.
                        Cosa = prima.Risparmio
                            // Dal piano risparmio energia si passa a Bilanciato.
                            ? Loc.T("Lentezza: piano energetico da Risparmio energia a Bilanciato", "Slowness: power plan from Power saver to Balanced")
                            : Loc.T("Lentezza: processore dal {0}% al 100% a corrente", "Slowness: processor from {0}% to 100% plugged in", prima.ProcMaxCa ?? 0),
                        Ripristino = "lentezza-piano",
                        Dati = new Dictionary<string, string>
                        {
                            ["pianoPrima"] = prima.Piano,
                            ["pianoNuovo"] = piano,
                            // Il tetto di prima si salva solo se è stato riscritto.
                            ["maxPrima"] = lasciareMax.HasValue && max.HasValue ? max.Value.ToString(CultureInfo.InvariantCulture) : "",
                        },
                        Riuscita = esito.Riuscita,
                    });
                }
                catch (Exception e) { Log.Warn(Area, "registro: " + e.Message); }
            // Se il piano non torna come deve, il testo dice che cosa si è riletto.
            esito.Testo = esito.Riuscita
                ? Loc.T("Riletto: piano Bilanciato attivo e processore al 100% a corrente. La batteria resta com'era. Un nuovo “Guarda adesso” confronta i numeri con quelli di prima.", "Checked again: Balanced plan active and processor at 100% plugged in. Battery stays as it was. A new “Look now” compares the numbers with the ones before.")
                : Loc.T("Il piano energetico non è tornato come doveva (rilettura: {0}).", "The power plan didn't go back as it should (checked again: {0}).", dopo == null || !dopo.Letto ? Loc.T("non letto", "not read") : dopo.Piano);
            // A failed repair on the same plan with a readable cap replaces the generic text with
            // the percentage that stayed, such as "stays at 80%".
            if (!esito.Riuscita && !prima.Risparmio && dopo != null && dopo.Letto && dopo.ProcMaxCa is int restaMax)
                esito.Testo = Loc.T("Il processore resta al {0}% a corrente: il piano non ha accettato il valore (può essere bloccato dall'organizzazione).", "The processor stays at {0}% plugged in: the plan didn't accept the value (it may be locked by the organization).", restaMax);
            // The undo hint appears only when a registry entry exists, and the entry keeps the
            // final text as its outcome.
            if (esito.Voce != null)
            {
                esito.Testo += " " + Loc.T("Da “Cosa è cambiato” si rimette com'era.", "It can be put back from “What changed”.");
                esito.Voce.Esito = esito.Testo;
            }
            return Finisci(esito);
        }

        /// <summary>Il piano sulla carta c'è ancora, e lo è anche il tetto del processore che la riparazione ha scritto.</summary>
        public static bool? PianoAncoraComeLaCura(PianoEnergetico adesso, string pianoNuovo, bool tettoScritto, int? tettoAdesso)
        {
            // Three results: null when the current plan cannot be read, false when another plan is
            // active, true when the plan matches. If a cap was written, it also needs a readable
            // cap of exactly 100, so a cap reread as 90 gives false and an unread one gives null.
            if (adesso == null || !adesso.Letto || string.IsNullOrEmpty(adesso.Piano))
                return null;
            if (!string.Equals(adesso.Piano, pianoNuovo, StringComparison.OrdinalIgnoreCase))
                return false; // si è cambiato piano a mano, dopo: non si rimette nulla di nascosto
            if (!tettoScritto)
                return true;
            if (tettoAdesso == null)
                return null;
            return tettoAdesso == 100; // chi lo ha scritto: nessun altro valore si accetta da un “annulla”
        }

        /// <summary>Annulla di Cosa è cambiato: riscrive il piano e il tetto di prima, solo se nessuno li ha cambiati dopo.</summary>
        public EsitoCura AnnullaPiano(VoceCura voce)
        {
            // Only entries written by RimettiPiano with a saved previous plan are accepted;
            // anything else is refused without touching the system.
            if (voce == null || voce.Ripristino != "lentezza-piano"
                || !voce.Dati.TryGetValue("pianoPrima", out var pianoPrima) || string.IsNullOrEmpty(pianoPrima))
                return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
            string pianoNuovo = voce.Dati.TryGetValue("pianoNuovo", out var pn) ? pn ?? "" : "";
            // An empty or non-numeric "maxPrima" gives null, so the cap is neither checked before
            // nor verified after the undo.
            int? maxPrima = voce.Dati.TryGetValue("maxPrima", out var mp) && int.TryParse(mp, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var m) ? m : (int?)null;
            if (pianoNuovo.Length == 0)
                return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Annullo non fatto: mancano i valori salvati dalla riparazione, e senza quelli non si cambia niente.", "Undo not done: the values saved by the repair are missing, and without them nothing is changed.") };
            // Prima di riscrivere si guarda se il piano è ancora come la riparazione
            // l'aveva lasciato, tetto del processore compreso: se qualcuno ci ha messo le
            // mani dopo, le sue scelte restano.
            PianoEnergetico adesso = null;
            try { adesso = _mondo.Piano(); } catch (Exception e) { Log.Warn(Area, e.Message); }
            // The cap is reread from the repair's plan only when the repair wrote one; otherwise
            // it stays null and PianoAncoraComeLaCura does not ask for it.
            int? tettoGiaScritto = null; try { tettoGiaScritto = maxPrima.HasValue ? _mondo.ProcMaxCaDi(pianoNuovo) : null; } catch { }
            bool? ancoraCome = PianoAncoraComeLaCura(adesso, pianoNuovo, maxPrima.HasValue, tettoGiaScritto);
            // Only a definite true proceeds: an unreadable state (null) and a later change by
            // someone else (false) both refuse, each with its own text.
            if (ancoraCome != true)
                return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = ancoraCome == null
                    ? Loc.T("Annullo non fatto: il piano energetico non si è potuto rileggere, e senza saperlo non si cambia niente.", "Undo not done: the power plan couldn't be read again, and without knowing it nothing is changed.")
                    : Loc.T("Annullo non fatto: il piano energetico è stato cambiato dopo la riparazione, e resta com'è.", "Undo not done: the power plan was changed after the repair, and it stays as it is.") };
            bool detto = false;
            try { detto = _mondo.ImpostaPiano(pianoPrima, pianoNuovo, maxPrima); } catch (Exception e) { Log.Warn(Area, e.Message); }
            var dopo = default(PianoEnergetico);
            try { dopo = _mondo.Piano(); } catch { }
            int? tetto = null; try { tetto = maxPrima.HasValue ? _mondo.ProcMaxCaDi(pianoNuovo) : null; } catch { }
            // The undo counts as done only when the write was reported, the reread shows the
            // previous plan, and, when a cap was saved, the repair plan's cap is back to that
            // value.
            bool riuscita = detto && dopo != null && dopo.Letto && string.Equals(dopo.Piano, pianoPrima, StringComparison.OrdinalIgnoreCase)
                && (!maxPrima.HasValue || tetto == maxPrima);
            // Di nuovo un cambiamento deciso dall'utente: il prossimo “Guarda adesso”
            // non lo riapre dicendo che non ha più il processore al 100%.
            if (riuscita)
                try { Eccezioni.Correnti.MettiScelta("energia.piano", LentoAdesso.ImprontaDelPiano(dopo), Loc.T("Piano energetico di prima, rimesso con Annulla", "Previous power plan, put back with Undo"), DateTime.Now); }
                catch (Exception e) { Log.Warn(Area, "scelta non segnata: " + e.Message); }
            // A failed undo returns Rifiutata unset, unlike the refusals above, and does not
            // record the plan as the user's choice.
            return new EsitoCura
            {
                Riuscita = riuscita,
                Testo = riuscita ? Loc.T("Piano energetico rimesso com'era (riletto).", "Power plan put back as it was (checked again).") : Loc.T("Il piano energetico non è tornato del tutto com'era.", "The power plan didn't fully go back as it was."),
            };
        }

        /// <summary>Si può mettere il programma da parte da qui: colpevole sicuro, realmente all'avvio, e non è un componente di sistema, di sicurezza o hardware.</summary>
        public static bool SiPuoRisolvere(ColpevoleLentezza c)
        {
            // Order matters: virtualization is accepted before NonSiTocca is checked, although
            // Colpevoli marks such culprits NonSiTocca. Programs depend on SiPuoMettereDaParte,
            // drivers and devices are accepted, and services and any other type are not.
            if (c == null) return false;
            if (c.Tipo == "virtualizzazione") return true;
            if (c.NonSiTocca) return false;
            if (c.Tipo == "programma") return c.SiPuoMettereDaParte;
            return c.Tipo == "driver" || c.Tipo == "dispositivo"; // Windows li aggiorna o li riporta indietro
        }

        // ======================================================================
        // Diagnosi
        // ======================================================================

        public static DiagnosiLentezza Valuta(FattiLentezza f)
        {
            // Works only on the facts it is given, so the same facts can be evaluated again
            // without reading the system. The unread case returns with no culprits, signals or
            // cure.
            var d = new DiagnosiLentezza { Fatti = f, Letta = f.Letti };
            if (!f.Letti)
            {
                d.Spiegazione = Loc.T("La lentezza non si è potuta leggere.", "Slowness couldn't be read.");
                return d;
            }
            // The typical boot time is preferred; only when it is not positive is the last boot
            // used. Both at zero leave boot 0, which Riassumi treats as unmeasured.
            double boot = f.BootTipicoSecondi > 0 ? f.BootTipicoSecondi : f.UltimoBootSecondi;
            var (peggiorato, bootPrima, bootDopo) = GiornoDelPeggioramento(f.Diario);
            d.PeggioratoDal = peggiorato;
            d.BootPrimaSecondi = bootPrima;
            d.BootDopoSecondi = bootDopo;
            d.Colpevoli = Colpevoli(f);
            var segnali = d.Segnali;
            // Read after Colpevoli is stored, since the main culprit comes from that list.
            var c = d.Principale;

            if (!f.RegistroLetto)
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "registro-non-letto", Gravita = GravitaGuaio.Nessuna,
                    Titolo = Loc.T("Il registro delle prestazioni di Windows non si è potuto leggere", "The Windows performance log couldn't be read"),
                    Dettaglio = Loc.T("È lì che Windows scrive chi rallenta l'accensione, con nome e secondi. Serve BraleTra avviato come amministratore; su alcuni computer quel registro è disattivato. Senza questi dati nessun programma viene indicato come causa.", "That's where Windows writes what slows the boot, with name and seconds. BraleTra must run as administrator to read it; on some computers that log is turned off. Without this data no program is pointed to as the cause."),
                });

            if (c != null)
            {
                bool pesa = c.SecondiMedi >= SecondiChePesano;
                bool faMale = c.SecondiMedi >= SecondiCheFannoMale;
                bool bootLento = boot >= BootDaGuardare;
                bool peggiorata = peggiorato.Length > 0;
                GravitaGuaio gravita;
                // && binds tighter than ||. A certain 9 s culprit with a 70 s boot is
                // InDifficolta; the same culprit with a 40 s boot and no worsening is DaGuardare.
                // An uncertain 16 s culprit is DaGuardare, and an uncertain 10 s one is Nessuna.
                if (c.Certo && (faMale || pesa && (bootLento || peggiorata)))
                    gravita = GravitaGuaio.InDifficolta;
                else if (c.Certo && pesa || !c.Certo && c.SecondiMedi >= SecondiPerUnEpisodioSolo)
                    gravita = GravitaGuaio.DaGuardare;
                else
                    gravita = GravitaGuaio.Nessuna;
                // Spegnimento, ripresa e macchine virtuali non mettono in difficoltà da soli.
                if (c.Fase != "avvio" && gravita == GravitaGuaio.InDifficolta) gravita = GravitaGuaio.DaGuardare;
                // Culprits outside startup and virtual machines are capped at DaGuardare, even
                // when they weigh over 20 s.
                if (c.Tipo == "virtualizzazione" && gravita == GravitaGuaio.InDifficolta) gravita = GravitaGuaio.DaGuardare;

                // A culprit that no longer runs gets an informational signal with no severity,
                // whatever its seconds.
                string nonPiu = NonPiuAttiva(c, f);
                if (nonPiu != null)
                    segnali.Add(new SegnaleGuaio
                    {
                        Codice = "colpevole-" + c.Fase, Gravita = GravitaGuaio.Nessuna, Titolo = nonPiu,
                        Dettaglio = Loc.N(GiorniGuardati,
                            "Nell'ultimo giorno Windows l'ha segnalato fra chi rallentava l'accensione, ma adesso non c'è più: non è un problema di oggi.",
                            "Negli ultimi {0} giorni Windows l'ha segnalato fra chi rallentava l'accensione, ma adesso non c'è più: non è un problema di oggi.",
                            "In the last day Windows reported it among those slowing the boot, but it's gone now: it isn't a problem today.",
                            "In the last {0} days Windows reported it among those slowing the boot, but it's gone now: it isn't a problem today."),
                    });
                else
                    segnali.Add(new SegnaleGuaio
                    {
                        Codice = "colpevole-" + c.Fase,
                        Gravita = SiPuoRisolvere(c) ? gravita : GravitaGuaio.Nessuna,
                        RisoltoDa = SiPuoRisolvere(c) ? "" : "nessuna",
                        Titolo = TitoloColpevole(c), Dettaglio = DettaglioColpevole(c),
                        Scelta = c.SempreAllAvvio ? Loc.T("resta all'avvio per scelta (Avvio e processi, “Lascia sempre all’avvio”)", "it stays at startup by choice (Startup and processes, “Always keep at startup”)") : "",
                    });
            }

            // Il primo colpevole di un'altra fase, se pesa.
            var altro = d.Colpevoli.FirstOrDefault(x => c == null || !string.Equals(x.Fase, c.Fase, StringComparison.OrdinalIgnoreCase));
            // Only the first culprit of another phase is considered, and only from 8 s on; it can
            // reach DaGuardare at most and never becomes the recommended cure.
            if (altro != null && altro.SecondiMedi >= SecondiChePesano)
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "colpevole-" + altro.Fase,
                    Gravita = SiPuoRisolvere(altro) ? GravitaGuaio.DaGuardare : GravitaGuaio.Nessuna,
                    RisoltoDa = SiPuoRisolvere(altro) ? "" : "nessuna",
                    Titolo = TitoloColpevole(altro), Dettaglio = DettaglioColpevole(altro),
                });

            // "Nobody named" is only claimed when the log was read; an unread log already has its
            // own signal.
            if (c == null && f.RegistroLetto)
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "nessun-colpevole", Gravita = GravitaGuaio.Nessuna,
                    Titolo = Loc.T("Windows non nomina nessuno che rallenti l'accensione", "Windows names nobody slowing the boot"),
                    Dettaglio = Loc.T("Negli ultimi {0} giorni il registro delle prestazioni non ha registrato programmi, driver o servizi che aggiungano secondi all'accensione.", "In the last {0} days the performance log recorded no program, driver or service adding seconds to the boot.", GiorniGuardati),
                });

            // The worsening adds severity only when no certain culprit exists; with one, the date
            // is informational because the culprit signal carries the weight.
            if (peggiorato.Length > 0)
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "accensione-peggiorata",
                    Gravita = c != null && c.Certo ? GravitaGuaio.Nessuna : GravitaGuaio.DaGuardare,
                    Titolo = Loc.T("L'accensione è più lenta dal {0}: da circa {1} a {2}", "Boot is slower since {0}: from about {1} to {2}", DataBreve(peggiorato), AvvioStorico.FormattaDurata(bootPrima), AvvioStorico.FormattaDurata(bootDopo)),
                    Dettaglio = Loc.T("Letto dal diario di BraleTra (valori medi, non un giorno solo). Un peggioramento con una data è un indizio: quel giorno qualcosa è cambiato.", "Read from BraleTra's history (medians, not a single day). A worsening with a date is a trace: something changed that day."),
                });

            // Rounded for the title: 91.6% shows as 92%.
            if (f.RamPercento >= RamPercentoStretta && f.RamTotaleGb > 0 && f.RamTotaleGb <= RamGbPochi)
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "memoria-stretta", Gravita = GravitaGuaio.DaGuardare,
                    Titolo = Loc.T("La memoria è al {0}% su {1} in tutto", "Memory is {0}% full ({1} total)", (int)Math.Round(f.RamPercento), TestiVitali.Gb(f.RamTotaleGb, null)),
                    Dettaglio = Loc.T("Quando la memoria è piena Windows usa la memoria di riserva sul disco (file di paging), e tutto rallenta. Chiudere i programmi che non servono aiuta subito; aggiungere memoria è l'intervento che migliora di più.", "When memory is full Windows uses the backup memory on disk (paging file), and everything slows down. Closing programs not in use helps at once; adding memory is the change that helps the most."),
                });

            // A mechanical disk raises severity only when boot takes at least a minute; otherwise
            // it is reported without weight.
            if (f.DiscoMeccanico)
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "disco-meccanico",
                    Gravita = boot >= BootDaGuardare ? GravitaGuaio.DaGuardare : GravitaGuaio.Nessuna,
                    Titolo = Loc.T("Windows sta su un disco meccanico", "Windows is on a mechanical drive"),
                    Dettaglio = Loc.T("È una delle cause più comuni di un computer lento, e nessun programma la ripara: sostituire il disco meccanico con un SSD (disco a stato solido) è l'intervento che migliora di più la velocità.", "It's one of the most common causes of a slow computer, and no program repairs it: replacing the mechanical drive with an SSD (solid-state drive) is the change that improves speed the most."),
                });

            // The signals about the current moment are added before the overall severity is taken,
            // so they count in it.
            LentoAdesso.Segnali(f, d);
            d.Gravita = DiagnosiGuaio.Peggiore(segnali);

            // A cure from the culprit needs a certain, still active culprit and an overall
            // severity above Nessuna: a program that can be set aside gets the set-aside repair,
            // and a driver or device gets Device Manager.
            if (c != null && c.Certo && NonPiuAttiva(c, f) == null && c.Tipo == "programma" && c.SiPuoMettereDaParte && !c.NonSiTocca && d.Gravita != GravitaGuaio.Nessuna)
            {
                d.CuraConsigliata = "lentezza.metti-da-parte";
                d.EtichettaCura = Loc.T("Metti da parte {0}", "Set {0} aside", c.Nome);
            }
            else if (c != null && c.Certo && NonPiuAttiva(c, f) == null && (c.Tipo == "driver" || c.Tipo == "dispositivo") && d.Gravita != GravitaGuaio.Nessuna)
            {
                d.CuraConsigliata = "dispositivi.apri";
                d.EtichettaCura = Loc.T("Apri Gestione dispositivi", "Open Device Manager");
            }

            // Ciò che si è visto negli ultimi venti minuti, se non è già stato riparato dopo.
            var visto = f.Visti?.Where(x => x != null && x.Quando <= f.Adesso && x.Quando >= f.Adesso.AddMinutes(-20))
                .OrderBy(x => x.Quando).LastOrDefault();
            // An observation at or before the last repair mark is treated as already handled, so
            // it offers no cure.
            bool giaRiparato = visto != null && f.RiparatoAlle.HasValue && visto.Quando <= f.RiparatoAlle.Value;
            string cura = "", etichetta = "";
            // The flag is true only when automatic paging is known to be off; an unknown value
            // (null) counts as not off.
            if (visto != null && !giaRiparato)
                (cura, etichetta) = LentoAdesso.CuraPer(visto, f.PagingAutomatico == false);
            // A cure from a recent observation replaces one chosen from the culprit.
            if (cura.Length > 0)
            {
                d.CuraConsigliata = cura;
                d.EtichettaCura = etichetta;
            }
            else if (string.IsNullOrEmpty(d.CuraConsigliata) && d.Ha("piano-energetico") && f.Piano != null
                     && f.Piano.SuBatteria != true && f.SceltaPiano.Length == 0)
            {
                d.CuraConsigliata = "lentezza.piano";
                d.EtichettaCura = Loc.T("Rimetti il piano energetico", "Set the power plan back");
            }

            // The summary must come first, because Spiega starts its text from it.
            d.Riassunto = Riassumi(d, boot);
            d.Spiegazione = Spiega(d, boot);
            // A loaded observation prefixes the explanation with what is happening now, with its
            // trailing full stop removed so only one remains.
            if (visto != null && visto.Carico && visto.Titolo.Length > 0)
                d.Spiegazione = Loc.T("Adesso: {0}.", "Now: {0}.", LentoAdesso.TitoloPerLaScheda(visto).TrimEnd('.')) + " " + d.Spiegazione;
            else if (d.Ha("piano-energetico") && d.CuraConsigliata == "lentezza.piano")
                d.Spiegazione += " " + Loc.T("Il piano energetico frena il processore anche a corrente: la riparazione lo rimette, con l'annullo.", "The power plan holds the processor back even plugged in: the repair sets it back, with undo.");
            return d;
        }

        /// <summary>
        /// Chi rallenta l'accensione, secondo il registro di Windows. Separato da
        /// <see cref="Valuta"/>: chi riordina l'elenco deve farlo qui, e Valuta
        /// prende il primo come principale.
        /// </summary>
        public static List<ColpevoleLentezza> Colpevoli(FattiLentezza f)
        {
            var elenco = new List<ColpevoleLentezza>();
            // An unread log gives no culprits at all, even if records are present, so nothing is
            // blamed on partial data.
            if (f == null || !f.RegistroLetto || f.Ritardi == null) return elenco;
            var oggi = Data(f.Oggi);

            var gruppi = new Dictionary<string, List<VoceRitardoAvvio>>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in f.Ritardi)
            {
                if (v == null || string.IsNullOrWhiteSpace(v.Nome)) continue;
                // Records under 1 s or over 600 s are left out before grouping, so they affect
                // neither averages nor episode counts.
                if (v.Secondi < 1 || v.Secondi > 600) continue;  // un battito diagnostico non è una lentezza
                // The key joins phase and trimmed name and ignores case, so "App" at startup and
                // "app" at startup merge, while the same name at resume forms a separate culprit.
                var chiave = (v.Fase ?? "avvio") + "|" + v.Nome.Trim();
                if (!gruppi.TryGetValue(chiave, out var lista)) gruppi[chiave] = lista = new List<VoceRitardoAvvio>();
                lista.Add(v);
            }

            foreach (var lista in gruppi.Values)
            {
                // The first record of the group supplies name, type, phase and the "don't touch"
                // flag for the whole group.
                var prima = lista[0];
                // Rounded to one decimal: records of 4.26 s and 5.1 s average 4.68 and become 4.7.
                double medi = Math.Round(lista.Average(x => x.Secondi), 1);
                if (medi < SecondiMinimi) continue;

                // Records with no date are left out of the dates; with no dates at all, first and
                // last dates stay empty.
                var date = lista.Where(x => x.Quando != DateTime.MinValue).Select(x => x.Quando.Date).ToList();
                string piu = date.Count > 0 ? date.Min().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
                string ultima = date.Count > 0 ? date.Max().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
                // Day counts are rounded and kept at 0 or more; when today or the dates are
                // unknown they are 0, which passes the seven-day test for a single episode.
                int giorniPrima = piu.Length > 0 && oggi != DateTime.MinValue ? Math.Max(0, (int)Math.Round((oggi - Data(piu)).TotalDays)) : 0;
                int giorniUltima = ultima.Length > 0 && oggi != DateTime.MinValue ? Math.Max(0, (int)Math.Round((oggi - Data(ultima)).TotalDays)) : 0;

                // Due episodi bastano. Uno solo conta se è capitato di recente e pesa
                // almeno tanto; uno del mese scorso, no.
                bool ripetuto = lista.Count >= EpisodiMinimi;
                // A single 20 s episode from three days ago is kept as uncertain; the same from
                // ten days ago, or a single 12 s episode, is dropped.
                bool capitoAppena = !ripetuto && medi >= SecondiPerUnEpisodioSolo && giorniUltima <= GiorniPerUnEpisodioSolo;
                if (!ripetuto && !capitoAppena) continue;

                var c = new ColpevoleLentezza
                {
                    Nome = prima.Nome.Trim(), Tipo = prima.Tipo, Fase = prima.Fase ?? "avvio",
                    SecondiMedi = medi, Episodi = lista.Count,
                    PrimaVolta = piu, UltimaVolta = ultima, GiorniDaPrima = giorniPrima,
                    // “non toccare” di Esperto conta anche per chi rallenta: segnalato, non si disabilita né si mette da parte.
                    NonSiTocca = prima.NonSiTocca || ProgrammiDaNonToccare.Vale(prima.Nome), Certo = ripetuto,
                };
                // Virtualization overrides the type and can never be set aside, whatever its
                // record said.
                if (EVirtualizzazione(c.Nome)) { c.Tipo = "virtualizzazione"; c.NonSiTocca = true; c.SiPuoMettereDaParte = false; }
                // A program that appears only as disabled startup entries is dropped; one with no
                // matching entry at all is kept, but it cannot be set aside.
                if (c.Tipo == "programma")
                {
                    // Conta se è un programma che parte con Windows: se c'è solo spento,
                    // non parte più e non si indica.
                    if (f.ProgrammiAvvio != null && f.ProgrammiAvvio.Any(x => !x.Attivo && (NomiCombaciano(x.Nome, c.Nome) || NomiCombaciano(IdentitaDelComando(x.Comando), c.Nome)))
                        && !f.ProgrammiAvvio.Any(x => x.Attivo && (NomiCombaciano(x.Nome, c.Nome) || NomiCombaciano(IdentitaDelComando(x.Comando), c.Nome))))
                        continue;
                    // The first active entry matching by name or by command identity decides
                    // whether the program is protected, a system entry or free to set aside.
                    var mio = f.ProgrammiAvvio?.FirstOrDefault(x => x.Attivo && (NomiCombaciano(x.Nome, c.Nome) || NomiCombaciano(IdentitaDelComando(x.Comando), c.Nome)));
                    c.SempreAllAvvio = mio != null && mio.Protetto; // quella scelta: dirlo subito, non respingere il clic
                    // Solo una voce dell'utente si disattiva: 'ripara' non deve offrire una cosa che sa già di non poter fare.
                    c.SiPuoMettereDaParte = mio != null && !mio.DiSistema && !mio.Protetto;
                    if (mio != null && (mio.DiSistema || mio.Protetto)) c.NonSiTocca = true;
                }
                // Il diario di BraleTra lo nomina: il giorno in cui è comparso.
                c.EntratoIl = EntratoIl(f.Diario, c.Nome, c.Tipo);
                elenco.Add(c);
            }

            // Sorted by phase first (startup, then resume, then the rest), then certain before
            // uncertain, then seconds × episodes, largest first: a certain 6 s × 5 = 30 comes
            // before a certain 10 s × 2 = 20.
            elenco.Sort((a, b) =>
            {
                // All'avvio si risponde prima di ciò che si aggiunge agli altri tempi, anche quando pesa di più.
                int fa = OrdineFase(a.Fase).CompareTo(OrdineFase(b.Fase));
                if (fa != 0) return fa;
                if (a.Certo != b.Certo) return a.Certo ? -1 : 1;
                return (b.SecondiMedi * b.Episodi).CompareTo(a.SecondiMedi * a.Episodi);
            });
            return elenco;
        }

        /// <summary>
        /// Shutdown and any unknown phase share the last place.
        /// </summary>
        static int OrdineFase(string fase) => fase == "avvio" ? 0 : fase == "ripresa" ? 1 : 2;

        /// <summary>
        /// Giorno in cui i tempi di accensione del diario sono cresciuti e restati alti: da una singola giornata diversa non si calcola.
        /// </summary>
        public static (string giorno, double prima, double dopo) GiornoDelPeggioramento(List<GiornoDiLentezza> diario)
        {
            // Keeps days with a date and a positive boot time; ordinal order on yyyy-MM-dd strings
            // is date order.
            var storico = (diario ?? new List<GiornoDiLentezza>()).Where(g => g != null && !string.IsNullOrEmpty(g.Data) && g.BootSecondi > 0)
                .OrderBy(g => g.Data, StringComparer.Ordinal).ToList();
            // With fewer than six usable days no worsening is reported.
            if (storico.Count < 6) return ("", -1, -1);

            // Un giorno isolato non conta: servono anche i giorni dopo.
            int n = Math.Max(3, storico.Count / 3);
            double prima = Mediana(storico.Take(n).Select(p => p.BootSecondi));
            if (prima <= 0) return ("", -1, -1);
            // Candidates start right after the baseline, and the loop stops when fewer than three
            // days remain from the candidate.
            for (int i = n; i + PuntiMinimiPerIlPeggioramento <= storico.Count; i++)
            {
                double quel = storico[i].BootSecondi;
                // Three tests against the same threshold: the candidate day, the median of the
                // three days from it, and the median of all days from it. Baseline 30 s sets the
                // threshold at 42 s; the days 45, 50, 48, 44 pass and the date of the 45 s day is
                // returned.
                if (quel < prima * PeggioramentoFrazione || quel < prima + PeggioramentoSecondi) continue;
                double dopo1 = Mediana(storico.Skip(i).Take(PuntiMinimiPerIlPeggioramento).Select(p => p.BootSecondi));
                if (dopo1 < prima * PeggioramentoFrazione || dopo1 < prima + PeggioramentoSecondi) continue;
                double dopo2 = Mediana(storico.Skip(i).Select(p => p.BootSecondi));
                if (dopo2 < prima * PeggioramentoFrazione || dopo2 < prima + PeggioramentoSecondi) continue;
                // Baseline and later median are rounded to whole seconds; "no worsening" is always
                // the empty date with -1 values.
                return (storico[i].Data, Math.Round(prima), Math.Round(dopo2));
            }
            return ("", -1, -1);
        }

        /// <summary>
        /// Returns the first diary day, in date order, whose list of new services (for a service)
        /// or new programs (for any other type) has a matching name, or an empty string.
        /// </summary>
        static string EntratoIl(List<GiornoDiLentezza> diario, string nome, string tipo)
        {
            if (diario == null) return "";
            foreach (var g in diario.Where(g => g != null).OrderBy(g => g.Data, StringComparer.Ordinal))
            {
                var lista = tipo == "servizio" ? g.ServiziNuovi : g.ProgrammiNuovi;
                if (lista != null && lista.Any(n => NomiCombaciano(n, nome))) return g.Data;
            }
            return "";
        }

        /// <summary>Se il colpevole nel registro non gira più, restarne a discutere significherebbe litigare con la data.</summary>
        public static string NonPiuAttiva(ColpevoleLentezza c, FattiLentezza f)
        {
            // A virtual machine counts as stopped only when it is known to be off; null keeps it
            // active.
            if (c.Tipo == "virtualizzazione" && f.MacchineVirtualiAccese == false) return Loc.T("La macchina virtuale ora è spenta: non rallenta più", "The virtual machine is now off: it no longer slows things down");
            // A startup culprit last seen on a day before the day of the last boot did not slow
            // that boot; the length-10 check makes sure it is a yyyy-MM-dd string before comparing
            // ordinally.
            if (f.UltimaAccensione.HasValue && c.Fase == "avvio" && c.UltimaVolta.Length == 10 && string.CompareOrdinal(c.UltimaVolta, f.UltimaAccensione.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) < 0)
                return Loc.T("{0} non ha rallentato l'ultima accensione", "{0} didn't slow the last boot", c.Nome);
            return null;
        }

        /// <summary>Le macchine virtuali al momento del controllo: si guarda il nome del processo, non il nome della voce.</summary>
        public static bool MacchinaVirtualeAccesa()
        {
            // Returns at the first process name found, disposing every Process object that lookup
            // returned.
            string[] nomi = { "vmmem", "vmmemWSL", "vmwp", "VBoxHeadless", "VirtualBoxVM", "vmware-vmx" };
            foreach (var nome in nomi)
            {
                var proc = Process.GetProcessesByName(nome);
                bool c = proc.Length > 0;
                foreach (var p in proc) p.Dispose();
                if (c) return true;
            }
            return false;
        }

        /// <summary>
        /// Il nome appartiene alla virtualizzazione (Hyper-V, WSL, VirtualBox, VMware): si guarda il nome del processo, non quello della voce.
        /// </summary>
        public static bool EVirtualizzazione(string nome)
        {
            // Compared in lower case, by prefix for process names and by phrase for display names,
            // so "VmmemWSL" and "Hyper-V Virtual Machine Management" both match.
            string n = (nome ?? "").Trim().ToLowerInvariant();
            if (n.Length == 0) return false;
            string[] prefissi = { "vmmem", "vmwp", "vmcompute", "vmms", "wslservice", "wslhost",
                "vboxheadless", "vboxsvc", "vmware-vmx", "vmware-hostd", "hvsievaluator" };
            foreach (var p in prefissi) if (n.StartsWith(p, StringComparison.Ordinal)) return true;
            return n.Contains("virtual machine") || n.Contains("hyper-v") || n.Contains("macchina virtuale");
        }

        /// <summary>'"C:\...\OneDriveSetup.exe" /thfirstsetup' → 'OneDriveSetup': il risultato da solo si combina col nome del programma.</summary>
        internal static string IdentitaDelComando(string comando)
        {
            if (string.IsNullOrWhiteSpace(comando)) return "";
            // Only quotes at the ends are removed, then everything from the first ".exe" is cut,
            // so trailing arguments go too; a command without ".exe" keeps its arguments.
            string c = comando.Trim().Trim('"');
            int esiste = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (esiste > 0) c = c.Substring(0, esiste);
            // Forward slashes are turned into backslashes so that the file name is found on both
            // kinds of path.
            c = Path.GetFileName(c.Replace('/', '\\'));
            // Il nome del programma finisce prima del primo '_':
            // “DellOptimizer_Wdiyr0l” è DellOptimizer, non due nomi.
            int trattino = c.IndexOf('_');
            if (trattino > 0) c = c.Substring(0, trattino);
            return c;
        }

        /// <summary>“OneDriveSetup” è lo stesso programma di “OneDrive”: un nome contiene l'altro.</summary>
        public static bool NomiCombaciano(string a, string b)
        {
            // Both names are normalized first; an empty result on either side never matches.
            string x = Norma(a), y = Norma(b);
            if (x.Length == 0 || y.Length == 0) return false;
            if (x == y) return true;
            // Containment needs four characters on both sides: "onedrive" matches "onedrivesetup",
            // while "abc" and "abcd" only match if equal.
            if (x.Length >= 4 && y.Length >= 4 && (x.Contains(y) || y.Contains(x))) return true;
            return false;
        }
        static string Norma(string n)
        {
            // Lower-cases, removes one ".exe", ".sys" or ".dll" ending and keeps only letters and
            // digits: "One Drive.exe" becomes "onedrive".
            if (string.IsNullOrWhiteSpace(n)) return "";
            string s = n.Trim().ToLowerInvariant();
            if (s.EndsWith(".exe", StringComparison.Ordinal) || s.EndsWith(".sys", StringComparison.Ordinal) || s.EndsWith(".dll", StringComparison.Ordinal))
                s = s.Substring(0, s.Length - 4);
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char ch in s) if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            return sb.ToString();
        }

        // ======================================================================
        // Titolo e dettaglio del colpevole
        // ======================================================================

        static string TitoloColpevole(ColpevoleLentezza c)
        {
            // Uncertain culprits are titled with their single date; certain ones with how often
            // they happen, according to their phase.
            string cosa = NomeTipo(c.Tipo);
            string quando = c.Fase == "avvio" ? Loc.T("a ogni accensione", "at every boot")
                          : c.Fase == "spegnimento" ? Loc.T("a ogni spegnimento", "at every shutdown")
                          : Loc.T("a ogni ripresa dalla sospensione", "at every resume from sleep");
            if (!c.Certo)
                return Loc.T("{0} {1} ha aggiunto {2} una volta, il {3}", "{0} {1} added {2} once, on {3}", Maiuscola(cosa), c.Nome, Secondi(c.SecondiMedi), DataBreve(c.UltimaVolta));
            return Loc.T("{0} {1} aggiunge {2} {3}", "{0} {1} adds {2} {3}", Maiuscola(cosa), c.Nome, Secondi(c.SecondiMedi), quando);
        }

        /// <summary>Un secondo al singolare, gli altri al plurale; il numero lo scrive ContoAccensione.Secondi.</summary>
        static string Secondi(double v)
        {
            // Under 10 s the value is rounded to one decimal, otherwise to whole seconds; it is
            // singular only when that rounding gives exactly 1, so both 0.96 and 1.04 read "1
            // second".
            if (Math.Round(v, v < PeggioramentoSecondi ? 1 : 0) == 1) return Loc.T("1 secondo", "1 second");
            return Loc.T("{0} secondi", "{0} seconds", ContoAccensione.Secondi(v));
        }

        static string DettaglioColpevole(ColpevoleLentezza c)
        {
            var righe = new List<string>();
            // The first sentence depends on certainty; the second explanation is chosen in a fixed
            // order: virtualization, protected, program that can be set aside, other program,
            // driver or device, and everything else treated as a service.
            righe.Add(c.Certo
                ? Loc.T("Misurato da Windows su {0} episodi, dal {1}.", "Measured by Windows over {0} episodes, since {1}.", c.Episodi, DataBreve(c.PrimaVolta))
                : Loc.T("È successo una volta sola: resta sotto osservazione.", "It happened only once: it's being monitored, not blamed."));
            if (c.EntratoIl.Length > 0)
                righe.Add(Loc.T("Compare per la prima volta nel diario il {0}.", "It first appears in the history on {0}.", DataBreve(c.EntratoIl)));
            if (c.Tipo == "virtualizzazione")
                righe.Add(Loc.T("Sono le macchine virtuali (Hyper-V, WSL o simili) che partono con Windows: non un programma da togliere. Se all'accensione non servono, l'avvio automatico si regola dentro Hyper-V o WSL, non da qui.", "It's the virtual machines (Hyper-V, WSL or similar) starting with Windows: not a program to remove. If they aren't needed at boot, the automatic start is set inside Hyper-V or WSL, not from here."));
            else if (c.NonSiTocca)
                righe.Add(Loc.T("Protegge il computer o ne fa parte: BraleTra lo segnala ma non lo modifica.", "It protects the computer or is part of it: BraleTra reports it but doesn't change it."));
            else if (c.Tipo == "programma" && c.SiPuoMettereDaParte)
                righe.Add(Loc.T("Parte con Windows: si può mettere da parte soltanto questo programma (non viene disinstallato, si riapre a mano), e da “Cosa è cambiato” torna.", "It starts with Windows: you can set aside this program alone (it isn't uninstalled, you can open it yourself), and from “What changed” it comes back."));
            else if (c.Tipo == "programma")
                righe.Add(Loc.T("Non è fra i programmi che partono con Windows adesso: se è stato tolto, il rallentamento sparirà dalle prossime accensioni.", "It isn't among the programs starting with Windows now: if it was removed, its effect will disappear from the next boots."));
            else if (c.Tipo == "driver" || c.Tipo == "dispositivo")
                righe.Add(Loc.T("Da Gestione dispositivi si aggiorna il driver o si torna alla versione precedente: BraleTra non cambia i driver, Windows lo fa e permette di tornare indietro.", "From Device Manager you can update the driver or roll it back: BraleTra doesn't change drivers, Windows does it and lets you go back."));
            else
                righe.Add(Loc.T("È un servizio: se appartiene a un programma, si regola dal programma; se è di Windows, non si tocca.", "It's a service: if it belongs to a program, it's set from that program; if it's part of Windows, it isn't touched."));
            return string.Join(" ", righe);
        }

        // ======================================================================
        // Frasi
        // ======================================================================

        static string Riassumi(DiagnosiLentezza d, double boot)
        {
            var c = d.Principale;
            if (c != null && c.Certo)
            {
                // The worsening date is used as the opening only when it falls within a week of
                // the culprit's first record; otherwise the diary day when it first appeared, and
                // otherwise no date and a capitalized sentence.
                string quando = d.PeggioratoDal.Length > 0 && Vicini(d.PeggioratoDal, c.PrimaVolta)
                    ? Loc.T("Più lento dal {0}: ", "Slower since {0}: ", DataBreve(d.PeggioratoDal))
                    : c.EntratoIl.Length > 0 ? Loc.T("Dal {0}: ", "Since {0}: ", DataBreve(c.EntratoIl)) : "";
                string quando2 = c.Fase == "avvio" ? Loc.T("a ogni accensione", "at every boot")
                               : c.Fase == "spegnimento" ? Loc.T("a ogni spegnimento", "at every shutdown")
                               : Loc.T("a ogni ripresa", "at every resume");
                string perche = Loc.T("è {0} {1}, che aggiunge {2} {3} (misurato da Windows su {4} episodi).", "it's {0} {1}, adding {2} {3} (measured by Windows over {4} episodes).", NomeTipoConArticolo(c.Tipo), c.Nome, Secondi(c.SecondiMedi), quando2, c.Episodi);
                return quando.Length > 0 ? quando + perche : Maiuscola(perche);
            }
            // The cases are checked in order: certain culprit, dated worsening, single suspect,
            // unread log, unmeasured boot, and finally the boot time alone.
            if (d.PeggioratoDal.Length > 0)
                return Loc.T("Più lento dal {0} (da circa {1} a {2} per accendersi), ma Windows non indica con certezza una causa.", "Slower since {0} (from about {1} to {2} to boot), but Windows doesn't point to a certain cause.", DataBreve(d.PeggioratoDal), AvvioStorico.FormattaDurata(d.BootPrimaSecondi), AvvioStorico.FormattaDurata(d.BootDopoSecondi));
            if (c != null)
                return Loc.T("Un sospetto, non una certezza: {0} {1} ha aggiunto {2} una volta, il {3}. Se si ripete, verrà segnalato.", "A suspect, not a certainty: {0} {1} added {2} once, on {3}. If it happens again, it will be reported.", NomeTipoConArticolo(c.Tipo), c.Nome, Secondi(c.SecondiMedi), DataBreve(c.UltimaVolta));
            if (!d.Fatti.RegistroLetto)
                return Loc.T("Non è possibile dire cosa rallenta l'accensione: il registro delle prestazioni di Windows non si è potuto leggere.", "It isn't possible to say what slows the boot: the Windows performance log couldn't be read.");
            if (boot <= 0)
                return Loc.T("Windows non nomina nessuno che rallenti l'accensione.", "Windows names nobody slowing the boot.");
            return Loc.T("Windows non nomina nessuno che rallenti l'accensione, e l'accensione è di circa {0}.", "Windows names nobody slowing the boot, and the boot takes about {0}.", AvvioStorico.FormattaDurata(boot));
        }

        static string Spiega(DiagnosiLentezza d, double boot)
        {
            var righe = new List<string>{ d.Riassunto };
            // With no severity, a certain culprit still gets a line saying why it does not count:
            // either it cannot be handled from here, or it weighs too little.
            if (d.Gravita == GravitaGuaio.Nessuna)
            {
                if (d.Principale != null && d.Principale.Certo && !SiPuoRisolvere(d.Principale))
                    righe.Add(d.Principale.NonSiTocca ? Loc.T("Protegge il computer o ne fa parte: BraleTra lo segnala ma non lo modifica, e non conta come problema. Se rallenta troppo, si regola dal programma stesso.", "It protects the computer or is part of it: BraleTra reports it but doesn't change it, and it doesn't count as a problem. If it slows things down too much, you can adjust it from the program itself.") : Loc.T("Da qui non si toglie né si ritarda (non è fra i programmi che partono con Windows): è solo un'informazione, e non conta come problema.", "It can't be removed or delayed from here (it isn't among the programs starting with Windows): it's information only, and it doesn't count as a problem."));
                else if (d.Principale != null && d.Principale.Certo)
                    righe.Add(Loc.T("Non è un problema: l'accensione resta sotto il minuto e non è peggiorata. Viene indicato solo per completezza.", "It isn't a problem: the boot stays under a minute and hasn't worsened. It's shown only for completeness."));
                return string.Join(" ", righe);
            }
            // The added line follows the recommended cure, then the kind of culprit; memory advice
            // is added independently of the others.
            if (d.CuraConsigliata == "lentezza.metti-da-parte")
                righe.Add(Loc.T("La riparazione mette da parte soltanto {0} (non lo disinstalla, si riapre a mano): da “Cosa è cambiato” torna con un clic.", "The fix sets only {0} aside (it doesn't uninstall it, you can open it yourself): from “What changed” it comes back with one click.", d.Principale.Nome));
            else if (d.CuraConsigliata == "dispositivi.apri")
                righe.Add(Loc.T("BraleTra non cambia i driver: da Gestione dispositivi si aggiorna o si torna alla versione precedente.", "BraleTra doesn't change drivers: from Device Manager you can update it or roll it back to the previous version."));
            else if (d.Principale != null && d.Principale.Tipo == "virtualizzazione")
                righe.Add(Loc.T("Non è un programma da togliere: sono le macchine virtuali che partono con Windows. Se non servono subito, il loro avvio automatico si regola da Hyper-V o da WSL.", "It isn't a program to remove: it's the virtual machines starting with Windows. If they aren't needed right away, their automatic start is set from Hyper-V or WSL."));
            else if (d.Principale != null && d.Principale.NonSiTocca)
                righe.Add(Loc.T("Protegge il computer o ne fa parte: BraleTra lo segnala ma non lo modifica. Se rallenta troppo, si regola dal programma stesso.", "It protects the computer or is part of it: BraleTra reports it but doesn't change it. If it slows things down too much, you can adjust it from the program itself."));
            if (d.Ha("memoria-stretta")) righe.Add(Loc.T("Con poca memoria libera tutto rallenta: chiudere quello che non serve aiuta subito.", "With little free memory everything slows down: closing what isn't needed helps at once."));
            return string.Join(" ", righe);
        }

        /// <summary>
        /// True only when both dates parse and are at most seven days apart, in either direction.
        /// </summary>
        static bool Vicini(string a, string b)
        {
            var da = Data(a); var db = Data(b);
            if (da == DateTime.MinValue || db == DateTime.MinValue) return false;
            return Math.Abs((da - db).TotalDays) <= 7;
        }

        public static string NomeTipo(string tipo) => tipo == "driver" ? Loc.T("il driver", "the driver") : tipo == "servizio" ? Loc.T("il servizio", "the service") : tipo == "dispositivo" ? Loc.T("il dispositivo", "the device") : tipo == "virtualizzazione" ? Loc.T("la memoria delle macchine virtuali", "the memory of the virtual machines") : Loc.T("il programma", "the program");
        static string NomeTipoConArticolo(string tipo) => NomeTipo(tipo);
        static string Maiuscola(string s) => string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1);

        public static string DataBreve(string yyyyMMdd)
        {
            var d = Data(yyyyMMdd);
            // An unparsable string is returned as it came, so empty stays empty.
            return d != DateTime.MinValue ? d.ToString(Loc.FormatoData("dd/MM"), Loc.CulturaDelleDate) : yyyyMMdd;
        }

        /// <summary>
        /// Failure gives DateTime.MinValue, which every caller checks before doing date arithmetic.
        /// </summary>
        static DateTime Data(string yyyyMMdd) => DateTime.TryParseExact(yyyyMMdd ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MinValue;
        /// <summary>
        /// Same rule as Secondi: one decimal under 10, none from 10 on.
        /// </summary>
        static string Numero(double v) => Loc.Numero(v, v < PeggioramentoSecondi ? 1 : 0);
        static double Mediana(IEnumerable<double> valori)
        {
            // Values that are not positive are ignored; an empty set gives -1, and an even count
            // averages the two middle values: 30, 40, 50, 60 gives 45.
            var l = valori.Where(x => x > 0).OrderBy(x => x).ToList();
            if (l.Count == 0) return -1;
            int m = l.Count / 2;
            return l.Count % 2 == 1 ? l[m] : (l[m - 1] + l[m]) / 2.0;
        }

        // ======================================================================
        // Le cure: il programma all'avvio messo da parte riaverlo con un clic
        // ======================================================================

        /// <summary>Il colpevole si mette da parte: è la riparazione che fa davvero qualcosa qui — i driver e i servizi non si toccano.</summary>
        public EsitoRiparazioneGuaio Ripara(Action<string> avanzamento = null)
        {
            void Passo(string t) { try { avanzamento?.Invoke(t); } catch { } }
            var esito = new EsitoRiparazioneGuaio();

            // The facts are read again here instead of reusing an earlier diagnosis, so only the
            // main culprit as it is now can be set aside.
            var d = Rileva();
            var c = d.Principale;
            var daMetterDaParte = c != null && c.Certo && c.Tipo == "programma" && c.SiPuoMettereDaParte && !c.NonSiTocca
                ? new[] { c }
                : Array.Empty<ColpevoleLentezza>();
            // Returns as not started when the main culprit is not a certain, active user program
            // that can be set aside.
            if (daMetterDaParte.Length == 0)
            {
                esito.Riuscita = false;
                esito.NonAvviata = true;
                esito.Testo = Loc.T("Nessun programma dell'utente da mettere da parte: a rallentare è un componente di sistema, un driver o un programma che non parte più con Windows. Niente è stato toccato.", "No user program to set aside: what slows things down is a system component, a driver or a program that no longer starts with Windows. Nothing was touched.");
                return Finisci(esito);
            }

            var fatti = new List<string>();
            var messe = new List<ProgrammaAllAvvio>();
            foreach (var voce in daMetterDaParte)
            {
                // La voce di avvio si cerca per nome e per comando.
                var noi = d.Fatti.ProgrammiAvvio.FirstOrDefault(x => x.Attivo && !x.DiSistema
                    && (NomiCombaciano(x.Nome, voce.Nome) || NomiCombaciano(IdentitaDelComando(x.Comando), voce.Nome)))
                    ?? new ProgrammaAllAvvio { Nome = voce.Nome };
                string nome = noi.Nome ?? voce.Nome;
                Passo(Loc.T("Messa da parte di {0}…", "Setting {0} aside…", nome));
                bool ok = false; string motivo = "";
                // A failure, whether reported or thrown, is kept as a reason and listed among the
                // failed steps; it does not stop the loop.
                try { ok = _mondo.Disattiva(noi.Chi, out motivo); } catch (Exception e) { motivo = MessaggioDiErrore.Motivo(Area, "voce di avvio messa da parte", e); }
                if (ok) { fatti.Add(nome); messe.Add(noi); }
                else esito.PassiNonRiusciti.Add(Loc.T("{0} non messo da parte ({1})", "{0} not set aside ({1})", nome, motivo));
            }
            // A registry entry is written only when something was actually set aside, and its data
            // lists exactly those entries, which Annulla later reads back.
            if (fatti.Count > 0)
            {
                esito.PassiFatti.Add(Loc.T("messo da parte: {0}", "set aside: {0}", string.Join(", ", fatti)));
                try { esito.Voce = _registro?.Registra(new VoceCura
                {
                    Chiave = "lentezza.metti-da-parte",
                    Cosa = Loc.T("Lentezza: messo da parte {0} (non disinstallato), perché rallentava l'accensione", "Slowness: set {0} aside (not uninstalled), because it slowed the boot", string.Join(", ", fatti)),
                    Ripristino = RipristinoProgrammi, Dati = VociMesseDaParte.Dati(messe), Riuscita = true,
                }); } catch (Exception e) { Log.Warn(Area, "registro: " + e.Message); }
            }

            Passo(Loc.T("Nuova lettura dell'avvio…", "Reading the startup again…"));
            // The second reading checks only active entries whose name matches; success needs at
            // least one set aside, a readable second reading and no such entry still active.
            var dopo = Rileva();
            bool ancora = fatti.Any(n => dopo.Fatti.ProgrammiAvvio.Any(x => x.Attivo && NomiCombaciano(x.Nome, n)));
            // Riuscita significa che alla rilettura non parte più con Windows.
            esito.Riuscita = fatti.Count > 0 && dopo.Letta && !ancora;

            var righe = new List<string>();
            if (esito.PassiFatti.Count > 0) righe.Add(Loc.T("Fatto: {0}.", "Done: {0}.", ElencoDiFrasi.Unisci(esito.PassiFatti)));
            if (esito.PassiNonRiusciti.Count > 0) righe.Add(Loc.T("Non riuscito: {0}.", "Failed: {0}.", ElencoDiFrasi.Unisci(esito.PassiNonRiusciti)));
            righe.Add(dopo.Letta
                ? ancora ? Loc.T("Riletto: risulta ancora fra i programmi che partono con Windows.", "Checked again: it still shows among the programs starting with Windows.") : Loc.T("Riletto: non parte più con Windows. I secondi in meno si vedranno dalla prossima accensione.", "Checked again: it no longer starts with Windows. The seconds saved will show from the next boot.")
                : Loc.T("La rilettura non è riuscita: l'esito non si può confermare.", "Re-checking failed: the result can't be confirmed."));
            if (esito.Voce != null) righe.Add(Loc.T("Si rimette da “Cosa è cambiato”.", "You can put it back from “What changed”."));
            esito.Testo = string.Join(" ", righe);
            // The registry entry keeps the same final text shown to the user.
            if (esito.Voce != null) esito.Voce.Esito = esito.Testo;
            return Finisci(esito);
        }

        /// <summary>Ridà il programma all'avvio.</summary>
        public EsitoCura Annulla(VoceCura voce)
        {
            // Only entries written by Ripara that are still undoable are accepted.
            if (voce == null || !voce.Annullabile || voce.Ripristino != RipristinoProgrammi)
                return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };

            var (nomi, chiavi) = VociMesseDaParte.Leggi(voce);
            int ok = 0; var falliti = new List<string>(); var perse = new List<int>();
            // Each saved entry is reactivated on its own; a failure records the name, its reason
            // and its index, and the loop carries on.
            for (int i = 0, n = chiavi.Length; i < n; i++)
            {
                bool giusto = false; string motivo = "";
                try { giusto = _mondo.Riattiva(chiavi[i], out motivo); } catch (Exception e) { motivo = MessaggioDiErrore.Motivo(Area, "voce di avvio rimessa", e); }
                if (giusto) ok++;
                else { falliti.Add(nomi[i] + (motivo.Length > 0 ? " (" + motivo + ")" : "")); perse.Add(i); }
            }

            // Everything must come back, and at least one entry must exist, before the registry
            // marks the cure as undone.
            bool tutti = ok == chiavi.Length && chiavi.Length > 0;
            if (tutti) _registro?.SegnaAnnullata(voce.Id);
            return new EsitoCura
            {
                Riuscita = tutti,
                DatiRimasti = tutti || perse.Count == 0 ? null : VociMesseDaParte.Restano(voce, nomi, chiavi, perse),
                Testo = tutti ? Loc.T("{0} torna a partire con Windows, com'era prima.", "{0} starts with Windows again, as before.", string.Join(", ", nomi))
                        : Loc.T("Programmi rimessi: {0} su {1}; non rimessi: {2}.", "Programs put back: {0} of {1}; not put back: {2}.", ok, nomi.Length, string.Join(", ", falliti)),
            };
        }

        /// <summary>
        /// Every exit of both repairs goes through here, so UltimaRiparazione always holds the
        /// result just returned.
        /// </summary>
        private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
        {
            UltimaRiparazione = e;
            if (!e.Riuscita) Log.Warn(Area, e.Testo);  // “non riuscita” in chiaro nel diario tecnico
            return e;
        }
    }
}
