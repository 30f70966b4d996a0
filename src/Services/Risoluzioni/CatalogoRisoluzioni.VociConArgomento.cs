/*
 * Builds the argument-specific fixes: rolling a device back to its previous driver, updating one
 * program through winget, and acting on a Windows service by starting it, restoring its default
 * start type, restarting it, or starting it with its dependencies. It also reads back the result
 * of an integrity repair. Each builder returns null when the fix no longer applies; otherwise it
 * returns a Risoluzione with localized texts, an execute delegate and a Rilettura delegate. Local
 * variables captured by both delegates are the only link between a run and its read-back, so
 * Rilettura must be called after the execute delegate of the same instance.
 */
using System.Linq;
using BraleTra.Helpers;
using BraleTra.Models;

namespace BraleTra.Services.Risoluzioni
{
    public sealed partial class CatalogoRisoluzioni
    {
        // ---- Il caso in cui i driver ci sono ------------------------------------------------------

        /// <summary>
        /// Torna al driver di prima di un dispositivo. Il driver di prima è già nel computer:
        /// niente da scaricare.
        /// </summary>
        private Risoluzione? PerDispositivo(string id)
        {
            // Formats the current and previous driver dates the same way, so the two versions
            // named in the confirmation can be compared.
            static string data(PacchettoDriver p) => p.Data.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate);

            // Only the device name is needed here; the second element of the tuple is discarded.
            var (nomeDisposit, _) = CausaRadiceLettore.Dispositivo(id);
            // A null result means there is no previous driver to go back to, so no fix is offered.
            var r0 = _dottoreDriver.RitornoPer(id, nomeDisposit);
            if (r0 is null) return null;
            return new Risoluzione
            {
                Chiave = "errori.torna-driver:" + id, Reversibile = true, Modo = ModoRisoluzione.Esegue, MinutiMassimi = 3,
                PuntoDiRipristino = true, SicuraInAutomatico = false,
                Etichetta = Loc.T("Ripara", "Repair"),
                Titolo = Loc.T("Ritorno al driver di prima", "Going back to the previous driver"),
                Domanda = Loc.T("Rimettere il driver di prima di {0}?", "Put back the previous driver of {0}?", r0.Nome),
                Pulsante = Loc.T("Torna al driver di prima", "Go back to the previous driver"),
                Conferma = Loc.T("Prima viene creato un punto di ripristino. Poi {0} torna dal driver {1} del {2} al {3} del {4}, che è già nel computer: niente da scaricare. Il driver di adesso resta nel computer, e da “Cosa è cambiato” si rimette. Lo schermo può spegnersi un attimo se è la scheda video. Un paio di minuti.",
                                 "First a restore point is created. Then {0} goes from driver {1} ({2}) back to {3} ({4}), which is already on the computer: nothing to download. The current driver stays on the computer, and it can be put back from “What changed”. The screen may go dark for a moment if it's the graphics card. A couple of minutes.",
                                 r0.Nome, r0.Attuale.Versione, data(r0.Attuale), r0.Precedente.Versione, data(r0.Precedente)),
                EseguiLungo = av =>
                {
                    // Ricontrollato alla conferma: tra la scelta del pulsante e qui il driver
                    // può essere cambiato.
                    var adesso = _dottoreDriver.RitornoPer(id, nomeDisposit);
                    // Checked again at confirmation time. The rollback runs only if one is still
                    // available and its previous version matches the one shown in the text. For
                    // example, if the text showed 1.2 but the previous version is now 1.1, the
                    // delegate returns false. Because of short-circuiting, TornaAlPrecedente is
                    // never called in that case.
                    return adesso is not null
                        && adesso.Precedente.Versione == r0.Precedente.Versione
                        && _dottoreDriver.TornaAlPrecedente(adesso, av).Riuscita;
                },
                Rilettura = riuscita => RilettaDalDottore(riuscita, _dottoreDriver.UltimaRiparazione,
                                                          Loc.T("Il driver non è cambiato.", "The driver didn't change."))
            };
        }

        /// <summary>Un aggiornamento di winget. Non si annulla da BraleTra.</summary>
        private Risoluzione? PerProgramma(string id)
        {
            // Looks up today's list with a case-insensitive id match. A null list gives null
            // through ?. and so also ends in no fix.
            var u = UpdateService.ElencoDiOggi(System.DateTime.Now)?.FirstOrDefault(x => string.Equals(x.Id, id, System.StringComparison.OrdinalIgnoreCase));
            if (u is null) return null; // non c'è più niente da aggiornare
            // Falls back to the winget id when the package has no display name.
            var nome = u.Name.Length > 0 ? u.Name : u.Id;
            // Raccolti dentro l'esecuzione, letti dalla rilettura.
            var esito = "";
            // These three are written by EseguiLungo and read by Rilettura. They keep their empty
            // or false values if the run never happened.
            var verificata = false;
            var perWindows = "";
            return new Risoluzione
            {
                Chiave = "programma.aggiorna:" + u.Id, Modo = ModoRisoluzione.Esegue, MinutiMassimi = 30,
                SicuraInAutomatico = false, NonSiAnnulla = true,
                Etichetta = Loc.T("Aggiorna", "Update"),
                Titolo = Loc.T("Aggiornamento di {0}", "Update of {0}", nome),
                Domanda = Loc.T("Aggiornare {0}?", "Update {0}?", nome),
                Pulsante = Loc.T("Aggiorna {0}", "Update {0}", nome),
                Durata = Loc.T("di solito pochi minuti", "usually a few minutes"),
                Conferma = Loc.T("BraleTra chiede a winget, lo strumento di Windows per i programmi, di installare la versione nuova di {0}: dalla {1} alla {2}. Se {0} è aperto, chiudilo prima. Dopo, BraleTra rilegge l'elenco degli aggiornamenti e dice se è andata. La versione di prima non si rimette da BraleTra: servirebbe il sito del produttore.",
                                 "BraleTra asks winget, the Windows tool for programs, to install the new version of {0}: from {1} to {2}. If {0} is open, close it first. Afterwards BraleTra reads the update list again and says whether it worked. The previous version can't be put back from BraleTra: it would take the developer's website.", nome, u.CurrentVersion, u.AvailableVersion),
                EseguiLungo = av =>
                {
                    // Uses a fresh UpdateService for the run. GetAwaiter().GetResult() blocks, so
                    // the whole update and the re-read happen synchronously on the caller's
                    // thread.
                    var w = new UpdateService();
                    // A null outcome becomes an empty string, so MotivoLeggibile and the failure
                    // text always get a value.
                    esito = w.UpdateOneAsync(u.Id, av).GetAwaiter().GetResult() ?? "";
                    // Reads the list again after the install, together with winget's raw output,
                    // which PiuProposta uses to spot a failure.
                    var (dopo, grezzo) = w.GetAvailableUpdatesConGrezzoAsync().GetAwaiter().GetResult();

                    // A non-empty string means Windows reports an installed version for this id.
                    // That version is shown to the user.
                    perWindows = w.ConfermatoDaWindows(u.Id);
                    // The delegate returns this verification, not winget's own outcome. Windows
                    // confirmation wins; otherwise the re-read list must show the update has moved
                    // on.
                    verificata = perWindows.Length > 0 || PiuProposta(grezzo, dopo, u);
                    return verificata;
                },
                Rilettura = riuscita => new EsitoRisoluzione
                {
                    Stato = riuscita && verificata ? StatoEsito.Risolto : StatoEsito.Rifiutato,
                    Testo = riuscita && verificata
                        ? (perWindows.Length > 0
                            ? Loc.T("{0} aggiornato: Windows riporta la versione {1}.", "{0} updated: Windows reports version {1}.", nome, perWindows)
                            : Loc.T("{0} aggiornato: riletto l'elenco, winget non propone più la versione {1}.", "{0} updated: the list was read again, winget no longer offers version {1}.", nome, u.AvailableVersion))
                        : Loc.T("{0} non risulta aggiornato. {1}", "{0} doesn't look updated. {1}", nome, UpdateService.MotivoLeggibile(esito)).Trim()
                }
            };
        }

        /// <summary>
        /// L'elenco è andato avanti: winget non ha risposto con un fallimento, e sparita la voce
        /// di questo programma, o quella che resta parte da un'altra versione.
        /// </summary>
        internal static bool PiuProposta(string grezzo, System.Collections.Generic.IEnumerable<UpdateItem> dopo, UpdateItem u) =>
            !UpdateService.SembraUnFallimento(grezzo)
            && !(dopo ?? System.Linq.Enumerable.Empty<UpdateItem>())
                .Any(x => string.Equals(x.Id, u.Id, System.StringComparison.OrdinalIgnoreCase)
                          && string.Equals(x.CurrentVersion, u.CurrentVersion, System.StringComparison.Ordinal));

        /// <summary>
        /// famiglia picks one of four actions. Any value other than the three named strings falls
        /// through to the dependency branch.
        /// </summary>
        private Risoluzione? PerServizio(string famiglia, string nome)
        {
            var info = _servizi.Leggi(nome);
            // A service that doesn't exist or is blacklisted never gets a fix.
            if (!info.Esiste || CuraServizi.InListaNera(info)) return null;
            // Re-enabling is offered only for whitelisted services, so the ListaBianca lookup in
            // that branch finds an entry.
            if (famiglia == "servizio.riattiva" && !CuraServizi.InListaBianca(info.Nome)) return null;
            var w = CuraServizi.NomeDaMostrare(info);
            var voce = ServiziCheDevonoGirare.Trova(info.Nome);
            // Empty when the service has no known purpose, so the confirmation then shows only its
            // name.
            var aCosa = voce is null ? "" : " (" + voce.CosaServe + ")";
            var chiave = ChiaviRisoluzione.Servizio(famiglia, info.Nome);
            // Set by Esegui and read by Rilettura. If Esegui never ran, it stays null and the
            // read-back reports Rifiutato with empty text.
            EsitoCura? ultimo = null;
            // Only re-enabling is marked reversible, because its previous start type is recorded.
            // Every branch then fills in the texts and Esegui.
            var r = new Risoluzione
            {
                Chiave = chiave, Modo = ModoRisoluzione.Esegue, MinutiMassimi = 1,
                Reversibile = famiglia == "servizio.riattiva",
                Rilettura = riuscita => new EsitoRisoluzione { Stato = riuscita && ultimo is { Rifiutata: false } ? StatoEsito.Risolto : StatoEsito.Rifiutato, Testo = ultimo?.Testo ?? "" }
            };
            if (famiglia == "servizio.avvia")
            {
                r.Etichetta = Loc.T("Ripara", "Repair");
                r.Titolo = Loc.T("Avvio di {0}", "Starting {0}", w);
                r.Domanda = Loc.T("Avviare {0}?", "Start {0}?", w);
                r.Pulsante = Loc.T("Avvia il servizio", "Start the service");
                r.Conferma = Loc.T("Il servizio {0}{1} viene avviato, prima i servizi da cui dipende. Nessuna impostazione cambia: se non parte, viene indicato il perché. Pochi secondi.", "The service {0}{1} is started, its dependencies first. No setting changes: if it doesn't start, the reason is given. A few seconds.", w, aCosa);
                // Starting a service changes no setting, so it may run automatically, but only for
                // whitelisted services.
                r.SicuraInAutomatico = CuraServizi.InListaBianca(info.Nome);
                r.Esegui = () => { ultimo = _servizi.Avvia(info.Nome); return ultimo.Riuscita; };
            }
            else if (famiglia == "servizio.riattiva")
            {
                // The Windows default start type for this service. When it is Automatico, the
                // confirmation also says the service will be started.
                var automatico = CuraServizi.ListaBianca[info.Nome];
                r.Etichetta = Loc.T("Riattiva", "Re-enable");
                r.Titolo = Loc.T("Riattivazione di {0}", "Re-enabling {0}", w);
                r.Domanda = Loc.T("Riattivare {0}?", "Re-enable {0}?", w);
                r.Pulsante = Loc.T("Riattiva il servizio", "Re-enable the service");
                r.Conferma = Loc.T("Il tipo di avvio di {0}{1} torna su {2}, come previsto da Windows{3}. Il valore di prima resta scritto in “Cosa è cambiato”: si annulla da lì.",
                                   "The start type of {0}{1} goes back to {2}, the Windows default{3}. The previous value is recorded in “What changed”: you can undo it from there.",
                                   w, aCosa, CuraServizi.InParole(automatico), automatico == TipoAvvio.Automatico ? Loc.T(", e il servizio viene avviato", ", and the service is started") : "");
                r.SicuraInAutomatico = false; // cambia un'impostazione
                r.Esegui = () => { ultimo = _servizi.Riattiva(info.Nome); return ultimo.Riuscita; };
            }
            else if (famiglia == "servizio.riavvia")
            {
                r.Etichetta = Loc.T("Ripara", "Repair");
                r.Titolo = Loc.T("Riavvio di {0}", "Restarting {0}", w);
                r.Domanda = Loc.T("Riavviare {0}?", "Restart {0}?", w);
                r.Pulsante = Loc.T("Riavvia il servizio", "Restart the service");
                r.Conferma = Loc.T("Il servizio {0}{1} viene fermato e riavviato: quello che sta facendo si interrompe per qualche secondo. Nessuna impostazione cambia. Se si ferma di nuovo entro dieci minuti, BraleTra non lo riavvia una seconda volta e indica il programma a cui appartiene.",
                                   "The service {0}{1} is stopped and restarted: whatever it is doing pauses for a few seconds. No setting changes. If it stops again within ten minutes, BraleTra doesn't restart it a second time and names the program it belongs to.", w, aCosa);
                r.SicuraInAutomatico = false;
                r.Esegui = () => { ultimo = _servizi.Riavvia(info.Nome); return ultimo.Riuscita; };
            }
            else
            {
                // Each dependency is looked up again to get its display name. A null dependency
                // list gives an empty string, and the parentheses are left out of the
                // confirmation.
                var dip = string.Join(", ", (info.Dipendenze ?? new System.Collections.Generic.List<string>()).Select(d => CuraServizi.NomeDaMostrare(_servizi.Leggi(d))));
                r.Etichetta = Loc.T("Ripara", "Repair");
                r.Titolo = Loc.T("Avvio di {0} con le sue dipendenze", "Starting {0} and its dependencies", w);
                r.Domanda = Loc.T("Avviare {0} con le sue dipendenze?", "Start {0} with its dependencies?", w);
                r.Pulsante = Loc.T("Avvia i servizi", "Start the services");
                r.Conferma = Loc.T("Prima partono i servizi da cui {0} dipende{1}; se uno di loro è disattivato viene riattivato, e il valore di prima resta scritto in “Cosa è cambiato”. Poi parte {0}. Pochi secondi.",
                                   "First the services {0} depends on start{1}; if one of them is disabled it is re-enabled, and the previous value is recorded in “What changed”. Then {0} starts. A few seconds.",
                                   w, dip.Length > 0 ? " (" + dip + ")" : "");
                // Like a plain start, this runs automatically only for whitelisted services, even
                // though disabled dependencies may be re-enabled.
                r.SicuraInAutomatico = CuraServizi.InListaBianca(info.Nome);
                r.Esegui = () => { ultimo = _servizi.RiparaDipendenza(info.Nome); return ultimo.Riuscita; };
            }
            return r;
        }

        // ---- Il riavvio: si programma, e si sa che è andato -------------------

        /// <summary>Il riavvio di questa sessione è già programmato?</summary>
        public bool RiavvioProgrammato => _riavvioProgrammato;

        /// <summary>
        /// Combines the last recorded integrity repair with a quick check of the current state,
        /// read from Windows.
        /// </summary>
        private EsitoRisoluzione RilettaIntegrita(bool ok)
        {
            // May be null if no repair has been recorded. In that case the pattern check below
            // fails and the result is Rifiutato.
            var e = _ultimaIntegrita;
            // Lo stato di adesso, riletto da Windows.
            var corrente = _integrita.VerificaRapida();
            // Any state other than the three listed adds no text.
            var perWindows = corrente.Stato switch
            {
                StatoIntegrita.NessunDannoAnnotato => Loc.T("Windows non segnala più danni ai suoi componenti.", "Windows no longer reports damage to its components."),
                StatoIntegrita.DannoRiparabile => Loc.T("Windows segnala ancora un danno riparabile.", "Windows still reports repairable damage."),
                StatoIntegrita.DannoNonRiparabile => Loc.T("Windows segnala un danno che lo strumento di riparazione da solo non ripara: serve il supporto di installazione.", "Windows reports damage that the repair tool alone can't repair: installation media is needed."),
                _ => ""
            };
            // Needs the caller's ok, a recorded repair that succeeded with a readable outcome, and
            // no damage still reported now. For example, if ok is true and the repair succeeded
            // but Windows now reports DannoRiparabile, the result is Rifiutato. States other than
            // the two damage states do not block success.
            var riuscita = ok && e is { Riuscita: true, EsitoNonLeggibile: false }
                           && corrente.Stato != StatoIntegrita.DannoRiparabile
                           && corrente.Stato != StatoIntegrita.DannoNonRiparabile;
            // Trim removes the joining space when either part is empty. ServeRiavvio is false when
            // no repair was recorded.
            return new EsitoRisoluzione
            {
                Stato = riuscita ? StatoEsito.Risolto : StatoEsito.Rifiutato,
                Testo = ((e?.TestoConPassi ?? "") + " " + perWindows).Trim(),
                ServeRiavvio = e?.ServeRiavvio ?? false
            };
        }
    }
}
