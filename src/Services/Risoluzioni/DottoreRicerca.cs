/*
 * Diagnoses the Windows Search service and its index, then restarts the service, rebuilds the
 * index, or undoes a rebuild. Rileva reads the facts through LeggiFatti, wrapping each read in its
 * own try so that a failing source only leaves its fields at their defaults. It then hands them to
 * the pure Valuta, which builds the signals, the overall severity, the recommended cure and the
 * explanation. Ripara and Ricostruisci both diagnose first and stop early through
 * RifiutaSeNonSiPuo; they act through CuraServizi, wait three seconds, diagnose again, describe
 * the outcome with Racconta and pass the result to Finisci. The constructor registers Annulla
 * under RipristinoIndice, so undoing a logged rebuild comes back to this instance.
 */
using System;
using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>
    /// Il Dottore della ricerca di Windows: si rifiuta se non si può toccare, capisce da
    /// se stesso come sta messa, sistema e racconta — solo ciò che ha toccato e davvero riuscito.
    /// </summary>
    public sealed class DottoreRicerca
    {
        /// <summary>
        /// Name of the Windows service that every read, restart and undo targets; it also goes into
        /// signal codes and the shutdown lookup in the cure log.
        /// </summary>
        public const string Servizio = "WSearch";
        /// <summary>
        /// Undo key: stored in VoceCura.Ripristino when a rebuild is logged, and Annulla refuses
        /// any entry whose key differs.
        /// </summary>
        public const string RipristinoIndice = "ricerca-indice";
        /// <summary>
        /// An index that has not been written for days is reported as stale only after the machine
        /// has been on for at least an hour.
        /// </summary>
        public static readonly TimeSpan AccesoMinimoPerIndiceFermo = TimeSpan.FromHours(1);
        /// <summary>
        /// A stopped service counts as serious only after five minutes of uptime; before that
        /// Windows may simply not have started it yet.
        /// </summary>
        public static readonly TimeSpan AccesoMinimoPerServizioFermo = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Window of days for counting event-log errors, also shown in the titles and the OK
        /// sentence.
        /// </summary>
        public const int GiorniGuardati = 14;
        /// <summary>
        /// An index whose last write is more than this many days old, with the service running,
        /// gives the "indice-fermo" signal.
        /// </summary>
        public const int GiorniIndiceFermo = 7;

        /// <summary>
        /// Set by Finisci at the end of every Ripara and Ricostruisci, including refusals.
        /// </summary>
        public EsitoRiparazioneGuaio UltimaRiparazione { get; private set; }

        private readonly IServiziDiWindows _windows;
        private readonly IMondoRicerca _mondo;
        /// <summary>
        /// Performs the actual service start, restart and stop-work-restart sequences; its results
        /// supply the step texts.
        /// </summary>
        private readonly CuraServizi _cure;
        /// <summary>
        /// May be null: every use goes through ?. or a null check, and without it no rebuild is
        /// logged, so nothing can be undone.
        /// </summary>
        private readonly RegistroCure _registro;
        /// <summary>
        /// Root under which each rebuild creates its own timestamped folder for the old index
        /// files.
        /// </summary>
        private readonly string _cartellaRipristini;

        /// <summary>Da quanto tempo è acceso il computer; di serie dal contatore di sistema. Il dottore
        /// lo usa per capire se un servizio fermo è davvero un guaio o se Windows deve ancora farlo
        /// partire.</summary>
        public Func<TimeSpan> Acceso { get; set; } = () => TimeSpan.FromMilliseconds(Environment.TickCount64);

        /// <summary>
        /// Uses the application's "ripristini" data folder as the root for set-aside indexes.
        /// </summary>
        public DottoreRicerca(IServiziDiWindows windows, IMondoRicerca mondo, CuraServizi cure,
            RegistroCure registro)
            : this(windows, mondo, cure, registro, CureDati.Percorso("ripristini")) { }

        /// <summary>Con la cartella dei ripristini data dall'esterno.</summary>
        public DottoreRicerca(IServiziDiWindows windows, IMondoRicerca mondo, CuraServizi cure,
            RegistroCure registro, string cartellaRipristini)
        {
            // The dependencies are stored as given, with no null checks.
            _windows = windows;
            _mondo = mondo;
            _cure = cure;
            _registro = registro;
            _cartellaRipristini = cartellaRipristini;
            // Hooks Annulla into the cure registry so that an undo request for an entry whose
            // Ripristino is "ricerca-indice" reaches this object.
            cure.Annullatori[RipristinoIndice] = Annulla;
        }

        // ============================================================
        // Diagnosi
        // ============================================================

        /// <summary>Mai un'eccezione su chi chiama: se non si riesce a leggere, la diagnosi lo dice.</summary>
        public DiagnosiRicerca Rileva()
        {
            // Any exception from LeggiFatti produces facts with Letti false, so Valuta returns at
            // once with only the "couldn't read" explanation.
            FattiRicerca f;
            try { f = LeggiFatti(); }
            catch (Exception ex) { Log.Warn("dottore-ricerca", "lettura non riuscita: " + ex.Message); f = new FattiRicerca { Letti = false }; }
            var d = Valuta(f);
            // The service history is added after Valuta, even when the read failed.
            StoriaDeiServizi.Arricchisci(d, _windows);
            return d;
        }

        /// <summary>
        /// Fills a FattiRicerca field by field. Each failed read leaves its field at the default,
        /// and the diagnosis treats a default as "unknown", not as a fault.
        /// </summary>
        public FattiRicerca LeggiFatti()
        {
            var f = new FattiRicerca();
            // If the service can't be read it is treated as absent, so Valuta reports
            // "servizio-assente" with no severity and both repairs answer "nothing to repair".
            try { f.Servizio = _windows.Leggi(Servizio); }
            catch { f.Servizio = new InfoServizio { Nome = Servizio, Esiste = false }; }

            try
            {
                // The index triple is presence, size in bytes and last write time.
                var (presente, size, scritto) = _mondo.Indice();
                f.IndicePresente = presente;
                // Divides twice by 1024: 52,428,800 bytes gives 50 MB.
                f.IndiceMb = size / 1024 / 1024;
                f.IndiceScritto = scritto;
                // Set last, so IndiceLetto is true only if the whole block succeeded; the
                // "indice-assente" check depends on it.
                f.IndiceLetto = true;
            }
            catch { }

            try
            {
                // Takes the latest of either search cure, but only if it is at most 14 days old;
                // older cures leave CuraAlle null.
                var alle = UltimeCure.Quando("ricerca.ripara", "ricerca.ricostruisci");
                if (alle.HasValue && alle.Value >= DateTime.Now.AddDays(-14)) f.CuraAlle = alle;
            }
            catch { }

            try
            {
                // CuraAlle is the lower bound for counting errors, so errors from before a recent
                // repair are ignored; with no recent repair, MinValue counts the whole window.
                var (errori, ultimoErrore, date) = _mondo.ErroriConLeDate(GiorniGuardati,
                    f.CuraAlle ?? DateTime.MinValue);
                f.Errori = errori;
                f.UltimoErrore = ultimoErrore;
                // Never left null, so Valuta can read f.Date.Count without a check.
                f.Date = date ?? new List<DateTime>();
            }
            catch { }

            // The setup flag read here is what Ricostruisci saves and Annulla restores.
            try { f.SetupCompletato = _mondo.SetupCompletato(); } catch { }
            try { f.Acceso = Acceso(); } catch { }
            try
            {
                // DateTime.Now minus uptime is the boot time. With two hours of uptime at 15:00,
                // only a stop by BraleTra since 13:00 counts, so a pause from before the last
                // restart is ignored.
                if (_registro != null && f.Acceso.HasValue)
                    f.FermatoDaBraleTraIl = _registro.FermatoDaBraleTra(Servizio, DateTime.Now - f.Acceso.Value)?.Quando;
            }
            catch { }
            // Letti is never cleared here; only an exception escaping to Rileva marks the facts as
            // unread.
            return f;
        }

        /// <summary>Valuta pura: testabile senza leggere Windows.</summary>
        public static DiagnosiRicerca Valuta(FattiRicerca f)
        {
            // Stateless: all inputs come from f and DateTime.Now, and Letta simply copies f.Letti.
            // A stopped service not paused by BraleTra gets no severity if uptime is under five
            // minutes or startup is Manual; for example, stopped at 3 minutes of uptime it reads
            // as normal.
            var d = new DiagnosiRicerca { Fatti = f, Letta = f.Letti };
            if (!f.Letti)
            {
                // With unread facts there are no signals and no cure, and Spiega is never called.
                d.Spiegazione = BraleTra.Helpers.Loc.T("Lo stato della Ricerca di Windows non si è potuto leggere.", "The state of Windows Search couldn't be read.");
                return d;
            }

            // ----- servizio disattivato/fermo -----
            if (!f.Servizio.Esiste)
            {
                // A missing service is informational only; the index checks below all require
                // Esiste, so none of them fire either.
                d.Segnali.Add(new SegnaleGuaio
                {
                    Codice = "servizio-assente", Gravita = GravitaGuaio.Nessuna,
                    Titolo = BraleTra.Helpers.Loc.T("Il servizio Windows Search non c'è su questo computer", "The Windows Search service isn't on this computer"),
                    Dettaglio = BraleTra.Helpers.Loc.T("Succede su certe versioni ridotte di Windows: la ricerca funziona senza indice, più lenta. Niente da riparare.", "It happens on some stripped-down Windows editions: search works without an index, slower. Nothing to repair."),
                });
            }
            else if (f.Servizio.Avvio == TipoAvvio.Disabilitato)
            {
                // RisoltoDa "riattiva" points to a different action than the repairs, which refuse
                // while the service is disabled.
                d.Segnali.Add(new SegnaleGuaio
                {
                    Codice = $"servizio-disattivato:{Servizio}", Gravita = GravitaGuaio.InDifficolta,
                    Titolo = BraleTra.Helpers.Loc.T("Il servizio Windows Search è disattivato", "The Windows Search service is disabled"),
                    Dettaglio = BraleTra.Helpers.Loc.T("È il motore della ricerca nel menu Start e in Esplora file. Se è disattivato, la casella di ricerca resta vuota o trova solo i nomi. Lo spengono certi “ottimizzatori”: prima si riattiva, poi si ripara.", "It's the engine behind the search in the Start menu and in File Explorer. When it's disabled, the search box stays empty or finds names only. Some “optimizers” turn it off: first re-enable it, then repair."),
                    RisoltoDa = "riattiva",
                });
                // This flag blocks any recommended cure below and makes RifiutaSeNonSiPuo refuse
                // both repairs.
                d.ServeRiattivare = true;
                d.ServizioDaRiattivare = Servizio;
            }
            else if (f.Servizio.Stato == StatoServizio.Fermo)
            {
                // BraleTra ha fermato lui l'indicizzazione: è in pausa voluta, non un guaio.
                if (f.FermatoDaBraleTraIl.HasValue)
                    d.Segnali.Add(new SegnaleGuaio
                    {
                        Codice = $"servizio-fermato-da-braletra:{Servizio}", Gravita = GravitaGuaio.Nessuna,
                        Titolo = BraleTra.Helpers.Loc.T("Windows Search è fermo: l'ha fermato BraleTra alle {0:HH:mm}", "Windows Search is stopped: BraleTra stopped it at {0:HH:mm}", f.FermatoDaBraleTraIl.Value),
                        Dettaglio = BraleTra.Helpers.Loc.T("L'indicizzazione stava occupando il computer e la riparazione l'ha messa in pausa. Riparte da sola al prossimo avvio di Windows, o subito da “Cosa è cambiato”. Nel frattempo la ricerca trova i file, ma più lentamente.", "Indexing was hogging the computer and the repair paused it. It restarts on its own at the next Windows start, or right away from “What changed”. Meanwhile search finds files, but more slowly."),
                    });
                else
                d.Segnali.Add(new SegnaleGuaio
                {
                    Codice = $"servizio-fermo:{Servizio}",
                    Gravita = f.Acceso is { } accesoCon && accesoCon < AccesoMinimoPerServizioFermo
                              || f.Servizio.Avvio == TipoAvvio.Manuale
                        ? GravitaGuaio.Nessuna : GravitaGuaio.InDifficolta,
                    Titolo = BraleTra.Helpers.Loc.T("Il servizio Windows Search è fermo", "The Windows Search service is stopped"),
                    Dettaglio = f.Acceso is { } acceso && acceso < AccesoMinimoPerServizioFermo
                        ? BraleTra.Helpers.Loc.T("Il computer è acceso da pochi minuti: Windows lo fa partire con un po' di ritardo, di serie.", "The computer has been on for a few minutes: Windows starts it with a little delay, by default.")
                        : f.Servizio.Avvio == TipoAvvio.Manuale
                            ? BraleTra.Helpers.Loc.T("È impostato su Manuale: parte quando serve. La ricerca funziona, a volte più lenta la prima volta.", "It's set to Manual: it starts when needed. Search works, sometimes slower the first time.")
                            : BraleTra.Helpers.Loc.T("Normalmente è sempre in esecuzione. Se è fermo, la ricerca non trova niente o è molto lenta. La riparazione lo fa ripartire.", "Normally it always runs. When it's stopped, search finds nothing or is very slow. The repair starts it again."),
                    RisoltoDa = "ripara|ricerca.ripara",
                });
            }

            // ----- l'indice che dà errori -----
            if (f.Servizio.Esiste && f.Errori > 0)
            {
                // Only errors after CuraAlle are counted. The signal is InDifficolta when
                // GiorniDiversi.Insiste judges the error dates to persist, and DaGuardare
                // otherwise.
                d.Segnali.Add(new SegnaleGuaio
                {
                    Codice = "indice-in-errore",
                    Gravita = GiorniDiversi.Insiste(f.Date) ? GravitaGuaio.InDifficolta : GravitaGuaio.DaGuardare,
                    Titolo = f.Errori == 1
                        ? BraleTra.Helpers.Loc.T("Un errore del motore di ricerca negli ultimi {0} giorni", "One search engine error in the last {0} days", GiorniGuardati)
                        : BraleTra.Helpers.Loc.T("{0} errori del motore di ricerca negli ultimi {1} giorni", "{0} search engine errors in the last {1} days", f.Errori, GiorniGuardati),
                    Dettaglio = (f.UltimoErrore != null ? BraleTra.Helpers.Loc.T("L'ultimo il {0:dd/MM} alle {0:HH:mm}. ", "The last one was on {0:dd/MM} at {0:HH:mm}. ", f.UltimoErrore.Value) : "")
                                + BraleTra.Helpers.Loc.T("Sono gli errori che Windows Search scrive nel Registro eventi quando l'indice è danneggiato o non riesce a leggere qualcosa. Se si ripetono, l'indice va ricostruito.", "They are the errors Windows Search writes in the Event Log when the index is damaged or can't read something. If they keep happening, the index needs rebuilding."),
                    RisoltoDa = "ricerca.ricostruisci|ricerca.ripara|ripara",
                });
            }
            else if (f.Servizio.Esiste && f.CuraAlle is { } dopo)
            {
                // Reached only when no error follows a repair from the last 14 days; it records
                // the clean result with no severity.
                d.Segnali.Add(new SegnaleGuaio
                {
                    Codice = "dopo-la-cura", Gravita = GravitaGuaio.Nessuna,
                    Titolo = BraleTra.Helpers.Loc.T("Nessun errore del motore di ricerca dopo la riparazione del {0}", "No search engine error after the repair of {0}", f.CuraAlle.Value.ToString(BraleTra.Helpers.Loc.FormatoData("dd/MM HH:mm"), BraleTra.Helpers.Loc.CulturaDelleDate)),
                    Dettaglio = BraleTra.Helpers.Loc.T("Contano solo gli errori venuti dopo la riparazione: quelli di prima sono stati affrontati.", "Only errors after the repair count: the earlier ones have been dealt with."),
                    RisoltoDa = "nessuna",
                });
            }

            // ----- l'indice: assente, o fermo -----
            if (f.Servizio.Esiste && f.Servizio.Avvio != TipoAvvio.Disabilitato
                && f.IndiceLetto && !f.IndicePresente)
            {
                // Requires IndiceLetto, so a failed index read never turns into "index absent".
                d.Segnali.Add(new SegnaleGuaio
                {
                    Codice = "indice-assente", Gravita = GravitaGuaio.DaGuardare,
                    Titolo = BraleTra.Helpers.Loc.T("L'indice della ricerca non c'è ancora", "The search index isn't there yet"),
                    Dettaglio = BraleTra.Helpers.Loc.T("Windows lo costruisce da solo, in sottofondo, la prima volta o dopo una ricostruzione: finché non c'è, la ricerca trova solo i nomi dei file.", "Windows builds it on its own, in the background, the first time or after a rebuild: until it's there, search finds file names only."),
                    RisoltoDa = "nessuna",
                });
            }
            else if (f.Servizio.Esiste && f.Servizio.Stato == StatoServizio.InEsecuzione
                && f.IndicePresente && f.IndiceScritto != null
                // Il servizio gira appena riavviato o nell'ora di accensione Windows non ha ancora finito
                // di avviarsi: l'indice è fermo da prima, non è un guasto.
                && (DateTime.Now - f.IndiceScritto.Value).TotalDays > GiorniIndiceFermo
                && f.Acceso is { } accesoIndice && accesoIndice >= AccesoMinimoPerIndiceFermo)
            {
                // Example: written 7.5 days ago with two hours of uptime, it passes the "> 7"
                // check and the title shows 7 days because of the int cast. Written ten days ago
                // with 30 minutes of uptime, or with unknown uptime, it gives no signal.
                d.Segnali.Add(new SegnaleGuaio
                {
                    Codice = "indice-fermo", Gravita = GravitaGuaio.DaGuardare,
                    Titolo = BraleTra.Helpers.Loc.T("L'indice non viene aggiornato da {0} giorni", "The index hasn't been updated for {0} days", (int)(DateTime.Now - f.IndiceScritto.Value).TotalDays),
                    Dettaglio = BraleTra.Helpers.Loc.T("Il servizio gira ma l'indice sul disco non cambia: i file nuovi non si trovano. Il riavvio del servizio di solito lo rimette in moto.", "The service runs but the index on the drive doesn't change: new files aren't found. Restarting the service usually gets it going again."),
                    RisoltoDa = "ricerca.ripara|ripara",
                });
            }

            // Overall severity comes from DiagnosiGuaio.Peggiore over all the collected signals.
            d.Gravita = DiagnosiGuaio.Peggiore(d.Segnali);
            // No cure is recommended while the service is disabled or missing, which keeps the
            // button from offering a repair that would be refused.
            if (!d.ServeRiattivare && f.Servizio.Esiste)
            {
                // A rebuild is chosen when errors fall on enough distinct days. Without dates it
                // falls back to a count: 3 undated errors choose a rebuild, while 2 fall through
                // to the restart check.
                if (d.Ha("indice-in-errore") && (f.Date.Count > 0 ? GiorniDiversi.Conta(f.Date) >= GiorniDiversi.PerRipetuto : f.Errori >= 3))
                {
                    d.CuraConsigliata = "ricerca.ricostruisci";
                    d.EtichettaCura = BraleTra.Helpers.Loc.T("Ricostruisci l'indice", "Rebuild the index");
                }
                else if (d.InDifficolta || d.Ha("indice-fermo"))
                {
                    // A restart covers any InDifficolta diagnosis, such as an automatic service
                    // found stopped, and a stale index, even though the latter is only DaGuardare.
                    d.CuraConsigliata = "ricerca.ripara";
                    d.EtichettaCura = BraleTra.Helpers.Loc.T("Riavvia la ricerca", "Restart search");
                }
            }

            // The explanation is built last because it reads the severity and the chosen cure.
            d.Spiegazione = Spiega(d);
            return d;
        }

        /// <summary>
        /// Builds the user-facing summary from the finished diagnosis; the first matching case
        /// wins.
        /// </summary>
        private static string Spiega(DiagnosiRicerca d)
        {
            var f = d.Fatti;
            // With no severity the reply is one sentence, chosen in order: missing service, pause
            // by BraleTra, no known index write time, and finally the full OK line with the size
            // and date.
            if (d.Gravita == GravitaGuaio.Nessuna)
            {
                var prosa = !f.Servizio.Esiste
                    ? BraleTra.Helpers.Loc.T("Su questo computer non c'è il servizio Windows Search: la ricerca funziona senza indice, più lenta. Niente da controllare.", "This computer has no Windows Search service: search works without an index, slower. Nothing to check.")
                    : f.Servizio.Stato == StatoServizio.Fermo && f.FermatoDaBraleTraIl.HasValue
                        ? BraleTra.Helpers.Loc.T("La ricerca è in pausa: BraleTra ha fermato l'indicizzazione alle {0:HH:mm} perché occupava il computer. Riparte da sola al prossimo avvio di Windows, o subito da “Cosa è cambiato”.", "Search is paused: BraleTra stopped indexing at {0:HH:mm} because it was hogging the computer. It restarts on its own at the next Windows start, or right away from “What changed”.", f.FermatoDaBraleTraIl.Value)
                    : f.IndiceScritto is null
                        ? BraleTra.Helpers.Loc.T("La ricerca è OK: servizio in esecuzione, nessun errore negli ultimi {0} giorni.", "Search is OK: service running, no error in the last {0} days.", GiorniGuardati)
                        : BraleTra.Helpers.Loc.T("La ricerca è OK: servizio in esecuzione, indice di {0} MB aggiornato il {1:dd/MM} alle {1:HH:mm}, nessun errore negli ultimi {2} giorni.", "Search is OK: service running, index of {0} MB updated on {1:dd/MM} at {1:HH:mm}, no error in the last {2} days.", f.IndiceMb, f.IndiceScritto.Value, GiorniGuardati);
                return prosa;
            }
            // Otherwise it opens with a lead sentence based on InDifficolta and adds at most one
            // sentence: re-enable first, or describe the recommended cure.
            var p = new List<string> { d.InDifficolta ? BraleTra.Helpers.Loc.T("La ricerca di Windows è da sistemare.", "Windows Search needs fixing.") : BraleTra.Helpers.Loc.T("La ricerca funziona, ma c'è qualcosa da controllare.", "Search works, but there is something to check.") };
            if (d.ServeRiattivare)
                p.Add(BraleTra.Helpers.Loc.T("Prima di tutto va riattivato il servizio disattivato: finché non può partire, nessuna riparazione serve.", "First of all the disabled service must be re-enabled: as long as it can't start, no repair helps."));
            else if (d.CuraConsigliata == "ricerca.ricostruisci")
                p.Add(BraleTra.Helpers.Loc.T("La ricostruzione mette da parte l'indice vecchio con la data (non lo cancella) e dice a Windows di rifarlo: dura da minuti a ore, in sottofondo, e nel frattempo la ricerca trova solo i nomi. Da “Cosa è cambiato” si può ripristinare l'indice di prima.", "The rebuild sets the old index aside with the date (it doesn't delete it) and tells Windows to make it again: it takes minutes to hours, in the background, and meanwhile search finds names only. From “What changed” the previous index can be restored."));
            else if (d.CuraConsigliata == "ricerca.ripara")
                p.Add(BraleTra.Helpers.Loc.T("La riparazione riavvia il servizio Windows Search: pochi secondi, l'indice resta com'è.", "The repair restarts the Windows Search service: a few seconds, the index stays as it is."));
            // When there is no cure and no need to re-enable, only the lead sentence is returned.
            return string.Join(" ", p);
        }

        // ============================================================
        // Riparazioni
        // ============================================================

        public EsitoRiparazioneGuaio Ripara(Action<string> avanzamento = null)
        {
            // Exceptions from the progress callback are swallowed, so a failing display can't
            // abort a repair halfway.
            void Passo(string t) { try { avanzamento?.Invoke(t); } catch { } }
            var e = new EsitoRiparazioneGuaio();
            // A fresh diagnosis decides both whether to proceed and how to act.
            var prima = Rileva();
            if (RifiutaSeNonSiPuo(prima, e)) return Finisci(e);

            Passo(BraleTra.Helpers.Loc.T("Riavvio del servizio Windows Search…", "Restarting the Windows Search service…"));
            // A stopped service is only started; a running one is stopped and started again, with
            // no work in between.
            var cura = prima.Fatti.Servizio.Stato == StatoServizio.Fermo
                ? _cure.Avvia(Servizio)
                : _cure.FermaLavoraRiavvia(Servizio, null);
            // The trailing period is trimmed because Racconta joins the steps into a sentence that
            // ends with its own period.
            Segna(e, cura.Riuscita, cura.Testo.TrimEnd('.'));

            // Waits three seconds so the service has time to settle before the second reading.
            _mondo.Aspetta(3000);
            Passo(BraleTra.Helpers.Loc.T("Nuova lettura della ricerca…", "Reading search again…"));
            var dopo = Rileva();
            // Success needs the cure, a readable second diagnosis and a running service; a cure
            // that reports success while the service stays stopped still fails.
            e.Riuscita = cura.Riuscita && dopo.Letta && dopo.Fatti.Servizio.Stato == StatoServizio.InEsecuzione;
            // A restart leaves nothing to undo, so the closing sentence says the index was not
            // touched.
            e.Testo = Racconta(e, dopo, annullabile: false);
            return Finisci(e);
        }

        /// <summary>
        /// Moves the index files aside while the service is stopped, resets the setup flag so
        /// Windows rebuilds the index, logs an undoable entry and checks the result.
        /// </summary>
        public EsitoRiparazioneGuaio Ricostruisci(Action<string> avanzamento = null)
        {
            void Passo(string t) { try { avanzamento?.Invoke(t); } catch { } }
            var e = new EsitoRiparazioneGuaio();
            var prima = Rileva();
            if (RifiutaSeNonSiPuo(prima, e)) return Finisci(e);

            // Each run gets its own folder stamped to the second (yyyyMMdd-HHmmss), so runs in
            // different seconds never mix files.
            var cartella = System.IO.Path.Combine(_cartellaRipristini, "ricerca-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            int spostati = 0;
            // The flag value before the rebuild, kept for the undo; when it is unknown, 1 is
            // stored later.
            int? bandierinaPrima = prima.Fatti.SetupCompletato;
            bool bandierina = false;
            // The captured locals below are written inside the callback and read once
            // FermaLavoraRiavvia returns.
            Passo(BraleTra.Helpers.Loc.T("Arresto di Windows Search, spostamento dell'indice e richiesta di ricostruzione…", "Stopping Windows Search, setting the index aside and asking for a rebuild…"));
            // L'indice si sposta fra l'arresto e il riavvio del servizio, non mentre gira.
            var cura = _cure.FermaLavoraRiavvia(Servizio, () =>
            {
                try
                {
                    // Runs between the stop and the restart. If the move succeeds but setting the
                    // flag fails, spostati keeps its count while the step is reported as failed.
                    spostati = _mondo.MettiDaParteLIndice(cartella);
                    bandierina = _mondo.ImpostaSetupCompletato(0);
                    // The callback returns whether the rebuild request was set, and that result
                    // goes to FermaLavoraRiavvia.
                    return bandierina;
                }
                catch (Exception ex) { Log.Warn("dottore-ricerca", "ricostruzione: " + ex.Message); return false; }
            });
            // The stop/restart outcome is recorded on its own, separately from the file move and
            // the flag.
            Segna(e, cura.Riuscita, cura.Testo.TrimEnd('.'));
            // Moved files are listed only when there are any; the count picks the singular or
            // plural wording, and the folder goes into the text.
            if (spostati > 0) e.PassiFatti.Add(BraleTra.Helpers.Loc.N(spostati, "indice messo da parte in {1} (1 file)", "indice messo da parte in {1} ({0} file)", "index set aside in {1} (1 file)", "index set aside in {1} ({0} files)", cartella));
            // The flag step becomes either a done step or a failed one, so the final text shows
            // which part failed.
            Segna(e, bandierina, bandierina
                ? BraleTra.Helpers.Loc.T("ricostruzione dell'indice chiesta a Windows", "index rebuild requested from Windows")
                : BraleTra.Helpers.Loc.T("non si è potuto chiedere la ricostruzione", "the rebuild couldn't be requested"));

            // Il ripristino si registra solo se la ricostruzione è stata chiesta davvero: altrimenti
            // non c'è niente da annullare e neanche da ricordare.
            if (bandierina)
                try
                {
                    // The entry stores the folder, the count and the previous flag that Annulla
                    // needs. With no registry Voce stays null and the rebuild is reported as not
                    // undoable.
                    e.Voce = _registro?.Registra(new VoceCura
                    {
                        Chiave = "ricerca.ricostruisci",
                        Cosa = BraleTra.Helpers.Loc.N(spostati, "Ricerca di Windows: indice messo da parte (1 file, non cancellato) e ricostruzione chiesta", "Ricerca di Windows: indice messo da parte ({0} file, non cancellati) e ricostruzione chiesta", "Windows Search: index set aside (1 file, not deleted) and rebuild requested", "Windows Search: index set aside ({0} files, not deleted) and rebuild requested"),
                        Ripristino = RipristinoIndice,
                        Dati = new Dictionary<string, string>
                        {
                            ["cartella"] = cartella, ["quanti"] = spostati.ToString(),
                            ["bandierina"] = (bandierinaPrima ?? 1).ToString(),
                        },
                        Riuscita = true,
                    });
                }
                catch (Exception ex) { Log.Warn("dottore-ricerca", "registro: " + ex.Message); }

            // Same three-second pause as in Ripara before the second diagnosis.
            _mondo.Aspetta(3000);
            Passo(BraleTra.Helpers.Loc.T("Nuova lettura della ricerca…", "Reading search again…"));
            var dopo = Rileva();
            // Unlike Ripara, success also requires the rebuild request to have been set.
            e.Riuscita = cura.Riuscita && bandierina && dopo.Letta && dopo.Fatti.Servizio.Stato == StatoServizio.InEsecuzione;
            // The "can be restored" wording appears only when an entry was actually logged.
            e.Testo = Racconta(e, dopo, annullabile: e.Voce != null);
            // The logged entry's Esito is filled in afterwards with the final text, which only
            // exists once the second diagnosis is done.
            if (e.Voce != null) e.Voce.Esito = e.Testo;
            return Finisci(e);
        }

        /// <summary>
        /// Returns true when the repair must not run, filling esito with the reason; the checks are
        /// applied in order.
        /// </summary>
        private bool RifiutaSeNonSiPuo(DiagnosiRicerca prima, EsitoRiparazioneGuaio esito)
        {
            var s = prima.Fatti.Servizio;
            if (!s.Esiste)
            {
                // A missing service is reported as success, not as NonAvviata, because there is
                // nothing to repair.
                esito.Riuscita = true;
                esito.Testo = BraleTra.Helpers.Loc.T("Il servizio Windows Search non c'è su questo computer: niente da riparare.", "The Windows Search service isn't on this computer: nothing to repair.");
                return true;
            }
            // The blacklist check comes before the disabled check, so a blacklisted service gets
            // that message even when it is disabled.
            if (CuraServizi.InListaNera(s))
            {
                esito.NonAvviata = true;
                esito.Testo = BraleTra.Helpers.Loc.T("Riparazione non avviata: Windows Search è fra i servizi che BraleTra non tocca.", "Repair not started: Windows Search is among the services BraleTra doesn't touch.");
                return true;
            }
            // Uses the diagnosis flag set only for a disabled service, matching the "riattiva"
            // signal.
            if (prima.ServeRiattivare)
            {
                esito.NonAvviata = true;
                esito.Testo = BraleTra.Helpers.Loc.T("Riparazione non avviata: il servizio Windows Search è disattivato e non ripartirebbe. Prima va riattivato (pulsante “Riattiva”).", "Repair not started: the Windows Search service is disabled and wouldn't start again. It must be re-enabled first (“Re-enable” button).");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the final text: done steps, failed steps, the result of the second reading, then
        /// whether the change can be undone.
        /// </summary>
        public static string Racconta(EsitoRiparazioneGuaio e, DiagnosiRicerca dopo, bool annullabile)
        {
            var p = new List<string>();
            // The steps are joined into one phrase by ElencoDiFrasi.Unisci, which is why Segna's
            // texts carry no trailing period.
            if (e.PassiFatti.Count > 0) p.Add(BraleTra.Helpers.Loc.T("Fatto: {0}.", "Done: {0}.", BraleTra.Helpers.ElencoDiFrasi.Unisci(e.PassiFatti)));
            if (e.PassiNonRiusciti.Count > 0) p.Add(BraleTra.Helpers.Loc.T("Non riuscito: {0}.", "Failed: {0}.", BraleTra.Helpers.ElencoDiFrasi.Unisci(e.PassiNonRiusciti)));
            // When the second reading failed, nothing is said about the service state.
            if (!dopo.Letta) p.Add(BraleTra.Helpers.Loc.T("La rilettura non è riuscita: l'esito non si può confermare.", "Re-checking failed: the result can't be confirmed."));
            else if (dopo.Fatti.Servizio.Stato == StatoServizio.InEsecuzione)
                p.Add(annullabile
                    ? BraleTra.Helpers.Loc.T("Riletto: servizio in esecuzione; Windows sta ricostruendo l'indice in sottofondo (da minuti a ore), nel frattempo la ricerca trova solo i nomi.", "Checked again: service running; Windows is rebuilding the index in the background (minutes to hours), meanwhile search finds names only.")
                    : BraleTra.Helpers.Loc.T("Riletto: servizio in esecuzione.", "Checked again: service running."));
            else p.Add(BraleTra.Helpers.Loc.T("Riletto: il servizio non risulta in esecuzione.", "Checked again: the service doesn't appear to be running."));
            // The closing sentence depends only on annullabile, not on whether the steps
            // succeeded.
            p.Add(annullabile
                ? BraleTra.Helpers.Loc.T("Da “Cosa è cambiato” si può ripristinare l'indice di prima.", "From “What changed” the previous index can be restored.")
                : BraleTra.Helpers.Loc.T("Niente da annullare: l'indice non è stato toccato.", "Nothing to undo: the index wasn't touched."));
            return string.Join(" ", p);
        }

        // ============================================================
        // Annullamento
        // ============================================================

        public EsitoCura Annulla(VoceCura voce)
        {
            // Rejects null entries, entries that can't be undone and entries from other cures,
            // marking the result Rifiutata so it is distinct from a failed attempt.
            if (voce == null || !voce.Annullabile || voce.Ripristino != RipristinoIndice)
                return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = BraleTra.Helpers.Loc.T("Niente da annullare.", "Nothing to undo.") };
            // A missing "cartella" key becomes an empty string, which the existence check below
            // turns into "nothing to restore".
            var cartella = voce.Dati.TryGetValue("cartella", out var c) ? c : "";
            // A missing or unparsable flag falls back to 1, the same default the rebuild stores
            // when the original value was unknown.
            var bandierina = voce.Dati.TryGetValue("bandierina", out var b) && int.TryParse(b, out var n) ? n : 1;
            // The folder is checked before touching the service, so a deleted folder never stops
            // Windows Search.
            if (cartella.Length == 0 || !System.IO.Directory.Exists(cartella))
                return new EsitoCura { Riuscita = false, Testo = BraleTra.Helpers.Loc.T("La cartella con l'indice messo da parte non c'è più: niente da ripristinare.", "The folder with the index set aside is no longer there: nothing to restore.") };

            // Both locals are written inside the callback that runs while the service is stopped.
            int rimessi = 0;
            bool ok = false;
            var cura = _cure.FermaLavoraRiavvia(Servizio, () =>
            {
                try
                {
                    rimessi = _mondo.RimettiLIndice(cartella);
                    // Success requires the flag to be restored and at least one file to be moved
                    // back; zero files counts as failure even if the flag was set.
                    ok = _mondo.ImpostaSetupCompletato(bandierina) && rimessi > 0;
                    return ok;
                }
                catch (Exception ex) { Log.Warn("dottore-ricerca", "rimetti indice: " + ex.Message); return false; }
            });
            // The work result is combined with the stop/restart outcome, so a service that fails
            // to restart fails the undo.
            ok = ok && cura.Riuscita;
            // The entry is marked as undone only on full success; otherwise it is left as it was.
            if (ok) _registro?.SegnaAnnullata(voce.Id);
            return new EsitoCura
            {
                Riuscita = ok,
                Testo = ok
                    ? BraleTra.Helpers.Loc.T("Indice di prima ripristinato ({0} file); {1}", "Previous index restored ({0} files); {1}", rimessi, cura.Testo)
                    : BraleTra.Helpers.Loc.T("Indice non ripristinato del tutto (ripristinati {0} file di quelli messi da parte). {1}", "Index not fully restored ({0} of the files set aside were restored). {1}", rimessi, cura.Testo),
            };
        }

        /// <summary>
        /// Records a step as done or failed according to ok.
        /// </summary>
        private static void Segna(EsitoRiparazioneGuaio e, bool ok, string cosa)
        {
            if (ok) e.PassiFatti.Add(cosa); else e.PassiNonRiusciti.Add(cosa);
        }

        /// <summary>
        /// The single exit point of both repairs: it stores the result in UltimaRiparazione and
        /// logs a warning whenever Riuscita is false.
        /// </summary>
        private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
        {
            UltimaRiparazione = e;
            if (!e.Riuscita) Log.Warn("dottore-ricerca", e.Testo);
            return e;
        }
    }

}
