using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>
    /// Applica le risoluzioni: porte verso una pagina o cure vere, con conferma, punto di
    /// ripristino, tempo massimo e rilettura dell'esito.
    /// </summary>
    public sealed class MotoreRisoluzioni
    {
        /// <summary>Riparazioni che girano adesso, contate anche da fuori la schermata.</summary>
        public static int RiparazioniInCorso;

        /// <summary>Chiede conferma a chi guarda: titolo, testo, testo del pulsante.</summary>
        public Func<string, string, string, bool> Conferma { get; set; }

        /// <summary>Se la conferma di questa cura si può annullare.</summary>
        public static bool SiPuoAnnullare(Risoluzione r) => !r.NonSiAnnulla;

        /// <summary>Se la conferma che si sta per mostrare si può annullare.</summary>
        public bool AnnullabileDiQuesta { get; private set; } = true;

        /// <summary>Crea il punto di ripristino prima di cominciare; dice se è riuscito.</summary>
        public Func<string, bool> PuntoDiRipristino { get; set; } = descrizione => DangerGate.TryCreateRestorePoint(descrizione);

        /// <summary>Se il Punto non c'è, il perché (ultimo motivo di DangerGate).</summary>
        public Func<string> PercheIlPuntoNonCe { get; set; } = () => DangerGate.UltimoMotivoPuntoNonCreato;

        /// <summary>Cosa è successo col Punto, da aggiungere al risultato della riparazione.</summary>
        public Func<string> NotaDelPunto { get; set; } = () => DangerGate.UltimaNotaPunto;

        /// <summary>La <see cref="NotaDelPunto"/> di questa riparazione, letta dopo aver creato il punto.</summary>
        public string UltimaNotaDelPunto { get; private set; } = "";

        /// <summary>Quanto può impiegare una cura: i minuti di <see cref="Risoluzione.MinutiMassimi"/>
        /// più un margine per il lavoro attorno. Oltre, lascia il Riprova.</summary>
        public Func<Risoluzione, TimeSpan> TempoMassimo { get; set; } = TempoMassimoDi;

        /// <summary>Quanto la rilettura può tenerla in sospeso: finita la riparazione, se la
        /// rilettura si blocca, la schermata resterebbe a "lavoro" per sempre.
        /// Oltre vale "non so" senza toccare il verdetto della riparazione.</summary>
        public TimeSpan TempoDellaRilettura { get; set; } = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Limit for creating the restore point. If it runs out, the point counts as not created
        /// and the user is asked whether to go on without it.
        /// </summary>
        public TimeSpan TempoDelPunto { get; set; } = TimeSpan.FromMinutes(5);

        // Cure scadute ma ancora al lavoro: finché non finiscono non si rilanciano.
        private readonly ConcurrentDictionary<string, byte> _ancoraAlLavoro = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        public MotoreRisoluzioni()
        {
            // The dialog reads AnnullabileDiQuesta at the moment it is shown, so ApplicaDentro
            // sets that value just before each confirmation.
            Conferma = (titolo, testo, si) =>
                BraleTra.Helpers.DangerGate.Confirm(titolo, testo, AnnullabileDiQuesta, si,
                    BraleTra.Helpers.Loc.T("Annulla", "Cancel"), false, false, "", "", "", default);
        }

        /// <summary>
        /// Punto di ripristino non riuscito: chiede a chi guarda se procedere lo stesso,
        /// dicendo il perché.
        /// </summary>
        public bool ProcedereSenzaPunto(string titolo)
        {
            string perche;
            // A failure while reading the reason must not stop the question, so it falls back to
            // an empty reason.
            try { perche = PercheIlPuntoNonCe() ?? ""; } catch { perche = ""; }
            var motivo = DangerGate.TestoSenzaPunto(perche);
            return Conferma(titolo, motivo, Loc.T("Ripara senza punto di ripristino", "Repair without a restore point"));
        }

        /// <summary>Il testo del risultato quando la riparazione non parte per mancanza del punto.</summary>
        public string TestoSenzaPunto()
        {
            string perche;
            try { perche = PercheIlPuntoNonCe() ?? ""; } catch { perche = ""; }
            // The reason goes in brackets without its trailing full stop. With no reason, the
            // brackets are left out.
            return Loc.T("il punto di ripristino non è stato creato{0}, quindi la riparazione non è partita. Da Riparazioni si può scegliere di farla anche senza.", "the restore point wasn't created{0}, so the repair didn't start. From Repairs you can choose to run it without one.", perche.Length > 0 ? " (" + perche.TrimEnd('.') + ")" : "");
        }

        /// <summary>Va alla pagina di destinazione delle risoluzioni che sono porte.</summary>
        public Action<Type> Naviga { get; set; }

        public Task<EsitoRisoluzione> Applica(Risoluzione r)=> Applica(r, null);

        public Task<EsitoRisoluzione> Applica(Risoluzione r, Action<string> avanzamento)=> Applica(r, avanzamento, false);

        /// <summary>Come sopra, ma se chi l'ha chiamata ha GIÀ chiesto la conferma non la
        /// chiede due volte.</summary>
        public Task<EsitoRisoluzione> Applica(Risoluzione r, Action<string> avanzamento, bool giaConfermata)=> Applica(r, avanzamento, giaConfermata, giaConfermata);        // già confermata: anche il punto è già stato fatto

        /// <summary>Quanto deve impiegare, se non finisce peggio: il suo, più un margine.</summary>
        public static TimeSpan TempoMassimoDi(Risoluzione r) => TimeSpan.FromMinutes(Math.Max(r?.MinutiMassimi ?? 0, 0) + MinutiDiMargine);
        private const int MinutiDiMargine = 5;

        /// <summary>Una cura che è ancora al lavoro dalla volta di prima non si lancia una seconda volta.</summary>
        public bool AncoraAlLavoro(string chiave) => _ancoraAlLavoro.ContainsKey(chiave ?? "");

        public async Task<EsitoRisoluzione> Applica(Risoluzione r, Action<string> avanzamento, bool giaConfermata, bool puntoGiaFatto)
        {
            // The counter is raised before the work and lowered in finally, so it stays balanced
            // when the work throws.
            Interlocked.Increment(ref RiparazioniInCorso);
            try { return ConParole(r, await ApplicaDentro(r, avanzamento, giaConfermata, puntoGiaFatto)); }
            finally { Interlocked.Decrement(ref RiparazioniInCorso); }
        }

        /// <summary>Un esito senza parole riceve un testo: "fatto" se è riuscita, altrimenti
        /// che non è riuscita e si può riprovare.</summary>
        private static EsitoRisoluzione ConParole(Risoluzione r, EsitoRisoluzione e)
        {
            // An existing text is kept. The states Nessuna and Aperta stay silent, because no
            // repair ran.
            if (e == null || !string.IsNullOrWhiteSpace(e.Testo) || e.Stato is StatoEsito.Nessuna or StatoEsito.Aperta) return e;
            var nome = string.IsNullOrWhiteSpace(r?.Titolo) ? Loc.T("La riparazione", "The repair") : r.Titolo;
            e.Testo = e.Stato == StatoEsito.Riuscita ? Loc.T("{0}: fatto.", "{0}: done.", nome)
                : Loc.T("{0}: non riuscita, e Windows non ha detto il motivo. Si può riprovare.", "{0}: not successful, and Windows didn't say why. You can try again.", nome);
            return e;
        }

        /// <summary>
        /// La cura non è finita nel tempo massimo: lascia il Riprova e, se la cura finisce
        /// dopo, il verdetto arriva comunque agli eventi delle cure.
        /// </summary>
        private EsitoRisoluzione Scaduta(Risoluzione r, Task lavoro, TimeSpan limite)
        {
            var chiave = r.Chiave ?? "";
            // The repair is marked as still running before the continuation is attached, so a fast
            // finish cannot remove the mark before it exists.
            _ancoraAlLavoro[chiave] = 0;
            Log.Warn("risoluzioni", chiave + ": non ha finito entro " + ((int)limite.TotalSeconds).ToString() + " s");
            // The late result is still reported to CureEventi, but it does not change the result
            // already given back to the user.
            lavoro.ContinueWith(_ =>
            {
                _ancoraAlLavoro.TryRemove(chiave, out var _);
                Log.Info("risoluzioni", chiave + ": finita dopo il tempo massimo");
                try { CureEventi.Segnala(chiave, lavoro.IsCompletedSuccessfully && lavoro is Task<bool> fatta && fatta.Result, false); }
                catch (Exception ex) { Log.Warn("risoluzioni", "dopo il tempo massimo: " + ex.Message); }
            }, TaskScheduler.Default);
            // Per ora conta come non riuscita.
            CureEventi.Segnala(chiave, false, false);
            ContiDelGiorno.Riparazione(false);
            // The time is shown in whole minutes, at least 1. For example, 90 seconds gives 2 and
            // 20 seconds gives 1.
            var minuti = Math.Max(1, (int)Math.Round(limite.TotalMinutes));
            return new EsitoRisoluzione
            {
                Stato = StatoEsito.NonRiuscita,
                Testo = Loc.T("{0}: non ha finito entro {1}. Può essere ancora al lavoro, oppure Windows non risponde: BraleTra non resta fermo ad aspettare. Premi Ricontrolla fra qualche minuto per vedere com'è davvero.", "{0}: didn't finish within {1}. It may still be working, or Windows isn't answering: BraleTra doesn't stay stuck waiting. Press Re-check in a few minutes to see how it really is.", r.Titolo, Loc.N(minuti, "un minuto", "{0} minuti", "a minute", "{0} minutes"))
            };
        }

        private async Task<EsitoRisoluzione> ApplicaDentro(Risoluzione r, Action<string> avanzamento,
            bool giaConfermata, bool puntoGiaFatto)
        {
            // A null repair returns no text; ConParole then supplies the generic "not successful"
            // sentence.
            if (r == null) return new EsitoRisoluzione { Stato = StatoEsito.NonRiuscita, Testo = "" };
            try
            {
                if (r.Modo == ModoRisoluzione.Porta)
                {
                    if (r.Destinazione == null || Naviga == null) return new EsitoRisoluzione { Stato = StatoEsito.NonRiuscita, Testo = "" };
                    // The anchor is stored before navigating, so the target page can read it when
                    // it opens.
                    AncoraDiNavigazione.Prossima = r.Ancora;
                    Naviga(r.Destinazione);
                    return new EsitoRisoluzione { Stato = StatoEsito.Aperta, Testo = "" };
                }
                // A repair with no action to run fails before any confirmation or restore point.
                if (!r.HaUnaCura)
                    return new EsitoRisoluzione { Stato = StatoEsito.NonRiuscita, Testo = "" };

                // Le cure che scrivono molto sul disco non partono se le condizioni non lo
                // permettono: CondizioniCureLunghe dice il perché.
                if (r.ScriveMoltoSulDisco)
                {
                    string blocco = "";
                    try { blocco = CondizioniCureLunghe.PercheNo(); }
                    catch (Exception ex) { Log.Warn("risoluzioni", "condizioni: " + ex.Message); }
                    if (blocco.Length > 0)
                        return new EsitoRisoluzione { Stato = StatoEsito.Annullata, Testo = blocco };
                }

                // Quella di prima non è ancora finita: non se ne lancia un'altra in parallelo.
                if (AncoraAlLavoro(r.Chiave))
                    return new EsitoRisoluzione { Stato = StatoEsito.NonRiuscita, Testo = Loc.T("{0} è ancora al lavoro dalla volta di prima: non si lancia una seconda volta. Premi Ricontrolla fra qualche minuto.", "{0} is still working from last time: it isn't started a second time. Press Re-check in a few minutes.", r.Titolo) };

                if (r.ChiedeConferma && !giaConfermata)
                {
                    var testo = r.TestoDellaConferma();
                    // Punto spento per scelta: il testo non promette il punto di ripristino.
                    if (r.PuntoDiRipristino && DangerGate.PuntoSpentoPerScelta)
                        testo = DangerGate.SenzaLaPromessaDelPunto(testo);
                    if (r.PuntoDiRipristino)
                        testo = testo + "\n\n" + DangerGate.FraseDelPuntoPrima(Loc.T("Prima di cominciare viene creato un punto di ripristino, cioè una fotografia del sistema a cui tornare se qualcosa andasse storto.", "Before starting, a restore point is created: a snapshot of the system to go back to if anything goes wrong.") + " " + DangerGate.AvvertenzaProtezione);
                    var domanda = r.Domanda.Length > 0 ? r.Domanda : r.Titolo;
                    string ora = "";
                    try { ora = r.DomandaAdesso?.Invoke() ?? ""; } catch (Exception ex) { Log.Warn("risoluzioni", "domanda: " + ex.Message); }
                    // A question built for the current state of the machine replaces the fixed
                    // one.
                    if (ora.Length > 0) domanda = ora;
                    var si = r.Pulsante.Length > 0 ? r.Pulsante : r.Etichetta.Length > 0 ? r.Etichetta : r.Titolo;
                    // Il testo del pulsante può dipendere da com'è la macchina adesso.
                    try { var p = r.PulsanteAdesso?.Invoke() ?? ""; if (p.Length > 0) si = p; }
                    catch (Exception ex) { Log.Warn("risoluzioni", "pulsante: " + ex.Message); }
                    // This is set again here because an earlier repair may have left a different
                    // value.
                    AnnullabileDiQuesta = SiPuoAnnullare(r);
                    if (!Conferma(domanda, testo, si))
                        return EsitoRisoluzione.Annullata();
                }

                // When the caller already confirmed, it has shown its own progress message.
                if (!giaConfermata) avanzamento?.Invoke(r.Titolo + "…");

                // Il punto di ripristino va creato PRIMA di toccare qualunque cosa, su un thread a
                // parte e con un tempo massimo, così un Windows che non risponde non blocca tutto.
                if (r.PuntoDiRipristino && !puntoGiaFatto)
                {
                    avanzamento?.Invoke(Loc.T("Creazione del punto di ripristino…", "Creating the restore point…"));
                    bool creato = false;
                    try
                    {
                        // The restore point is created on a worker thread, so a Windows call that
                        // hangs is cut off by TempoDelPunto.
                        var punto = Task.Run(() => PuntoDiRipristino(r.Titolo));
                        // The result is awaited only after the task finishes in time. A timeout
                        // leaves creato false.
                        if (await LavoroLasciato.EntroAsync(punto, TempoDelPunto, "punto di ripristino")) creato = await punto;
                        else Log.Warn("risoluzioni", "punto di ripristino: non finito in tempo");
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("risoluzioni", "punto di ripristino: " + ex.Message);
                        creato = false;
                    }
                    // This is set again because the question about going on without a restore
                    // point is also a confirmation.
                    AnnullabileDiQuesta = SiPuoAnnullare(r);
                    // Senza punto si procede solo se chi guarda lo conferma.
                    if (!creato && !ProcedereSenzaPunto(r.Titolo))
                        return new EsitoRisoluzione { Stato = StatoEsito.Annullata, Testo = TestoSenzaPunto() };
                    // The note is read only when the point was created, so a stale note from
                    // DangerGate is never added.
                    try { UltimaNotaDelPunto = creato ? (NotaDelPunto() ?? "") : ""; }
                    catch { UltimaNotaDelPunto = ""; }
                }

                var limite = TempoMassimo(r);

                // Le cure lunghe mostrano i loro passi nei lavori in corso.
                bool mostrata;
                if (r.EseguiLungo != null)
                {
                    var lungo = r.EseguiLungo;
                    // The origin is captured before Inizia, so the running job is tied to the
                    // screen that started it.
                    string origine = LavoriInCorso.OrigineCorrente;
                    LavoriInCorso.Inizia("riparazione", r.Titolo, "RiparazioniPage", origine);
                    Action<string> frase = s => { LavoriInCorso.Avanza("riparazione", null, s); avanzamento?.Invoke(s); };
                    bool finita = false;
                    var lavoro = Task.Run(() => lungo(frase));
                    try
                    {
                        // A timeout returns Scaduta from inside the try, so finally still closes
                        // the job, marked as not finished.
                        if (!await LavoroLasciato.EntroAsync(lavoro, limite, "cura " + r.Chiave)) return Scaduta(r, lavoro, limite);
                        finita = await lavoro;
                    }
                    finally { LavoriInCorso.Finisci("riparazione", finita, finita ? Loc.T("{0}: finita.", "{0}: finished.", r.Titolo) : Loc.T("{0}: non riuscita.", "{0}: not successful.", r.Titolo)); }
                    mostrata = finita;
                }
                else
                {
                    // The repair runs on a worker thread so the time limit applies even when
                    // Esegui blocks.
                    var lavoro = Task.Run(r.Esegui);
                    if (!await LavoroLasciato.EntroAsync(lavoro, limite, "cura " + r.Chiave))
                        return Scaduta(r, lavoro, limite);
                    mostrata = await lavoro;
                }
                // With no re-read step, the repair's own return value is the outcome.
                if (r.Rilettura == null)
                {
                    CureEventi.Segnala(r.Chiave, mostrata, false);
                    ContiDelGiorno.Riparazione(mostrata);
                    return new EsitoRisoluzione { Stato = mostrata ? StatoEsito.Riuscita : StatoEsito.NonRiuscita, Testo = "" };
                }
                var rileggi = r.Rilettura;
                // The re-read receives what the repair itself reported, and it may overrule that.
                var lettura = Task.Run(() => rileggi(mostrata));
                EsitoRisoluzione letta;
                if (await LavoroLasciato.EntroAsync(lettura, TempoDellaRilettura, "rilettura di " + r.Chiave))
                    letta = await lettura;
                else
                    letta = new EsitoRisoluzione
                    {
                        Stato = StatoEsito.NonRiuscita,
                        Testo = Loc.T("{0}: finita, ma com'è andata non si è potuto leggere: Windows non risponde. Premi Ricontrolla fra poco.", "{0}: finished, but how it went couldn't be read: Windows isn't answering. Press Re-check shortly.", r.Titolo)
                    };
                var esito = letta;
                // Riuscita and Stato == Riuscita are passed separately; only the second says the
                // outcome was fully successful.
                CureEventi.Segnala(r.Chiave, esito.Riuscita, false, esito.Stato == StatoEsito.Riuscita, r.InvitoDopo);
                ContiDelGiorno.Riparazione(esito.Riuscita);
                // The note is added only when this run created the point. A point made by the
                // caller is not mentioned.
                if (UltimaNotaDelPunto.Length > 0 && r.PuntoDiRipristino && !puntoGiaFatto)
                    esito.Testo = (esito.Testo ?? "").TrimEnd() + " " + UltimaNotaDelPunto;
                return esito;
            }
            catch (Exception ex)
            {
                // Any exception becomes a "not successful" result with a message for the user, so
                // callers never see it.
                Log.Warn("risoluzioni", r.Chiave + " fallita: " + ex.Message);
                return new EsitoRisoluzione { Stato = StatoEsito.NonRiuscita, Testo = MessaggioDiErrore.PerLUtente("risoluzioni", r.Titolo, ex) };
            }
        }
    }
}
