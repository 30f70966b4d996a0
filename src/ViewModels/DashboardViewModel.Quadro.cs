using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Threading;
using BraleTra.Helpers;
using BraleTra.Models;
using BraleTra.Services;
namespace BraleTra.ViewModels
{
    public partial class DashboardViewModel
    {
        public void AvviaIlPercorsoDelPunteggio()
        {
            // A null path means there is nothing to recover, so any current path stays as it is.
            var percorso = PercorsoDaFare.AvviaPerIlPunteggio(SchedeDaFare, _vociDelPunteggio, SaluteCorrente.Cose);
            if (percorso == null) return;
            _percorso = percorso;
            RipartiIlConto();
            NotificaIlPercorso();
            ApriIlPassoCorrente();
        }

        /// <summary>Il punteggio che si può ancora recuperare subito e, nel percorso del punteggio, i punti che restano
        /// da recuperare.</summary>
        private void AggiornaMiglioraIlPunteggio()
        {
            PuntiRecuperabili = PercorsoDaFare.PuntiDaRecuperare(SchedeDaFare, _vociDelPunteggio, SaluteCorrente.Cose);
            // Only a path started for the score tracks the remaining points.
            if (_percorso != null && _percorso.PerIlPunteggio)
            {
                _percorso.AggiornaIPunti(_vociDelPunteggio, SaluteCorrente.Cose);
                NotificaIlPercorso();
            }
        }

        /// <summary>Apre il passo corrente del percorso e lo segna aperto.
        /// Se non c'è un passo aperto non fa nulla.</summary>
        public void ApriIlPassoCorrente()
        {
            var passo = _percorso?.Corrente;
            if (passo == null) return;
            _percorso.SegnaAperto();
            NotificaIlPercorso();
            ApriIlPasso?.Invoke(passo);
        }

        /// <summary>Salta il passo corrente.</summary>
        public void SaltaIlPasso()
        {
            _percorso?.Salta();
            NotificaIlPercorso();
        }

        /// <summary>Esce dal percorso.</summary>
        public void EsciDalPercorso()
        {
            // Dropping the path makes every path property read as empty on the next notification.
            _percorso = null;
            NotificaIlPercorso();
        }

        /// <summary>Il bottone «Ho fatto» del passo corrente. Vuoto fuori dal giro, senza passo corrente o con una
        /// rimisura in corso. Se il passo è già confermato si va avanti; altrimenti si segnano le cose del passo,
        /// si rimisura e, se il passo è ancora quello corrente e non è stato confermato, lo si dà per non confermato.</summary>
        public async Task HoFattoAsync()
        {
            var passo = _percorso?.Corrente;
            // PercorsoRimisura stays true until the finally below, so a second press during a
            // remeasure does nothing.
            if (passo == null || PercorsoRimisura) return;
            // An already confirmed step just advances, with no new marking and no remeasure.
            if (ChiudiIlPassoConfermato()) return;
            SegnaIlPassoFatto(passo, DateTime.Now);
            PercorsoRimisura = true;
            try
            {
                await RimisuraPerIlPassoAsync(passo.Chiave);
            }
            catch (Exception ex) { Services.Log.Warn("dashboard", "misura del percorso non riuscita: " + ex.Message); }
            finally { PercorsoRimisura = false; }
            // The await lets the user exit, skip or advance while the remeasure runs. The step is
            // marked unconfirmed only if the path still exists, this same step object is still
            // current, and the fresh readings did not confirm it. ChiudiIlPassoConfermato advances
            // when they did.
            if (_percorso != null && ReferenceEquals(passo, _percorso.Corrente) && !ChiudiIlPassoConfermato())
                _percorso.NonConfermato();
            NotificaIlPercorso();
        }

        /// <summary>Se il passo corrente è confermato passa al successivo. Falso se non c'è un percorso o il passo
        /// non è confermato.</summary>
        internal bool ChiudiIlPassoConfermato()
        {
            if (_percorso == null || !_percorso.Confermato) return false;
            _percorso.Avanti();
            NotificaIlPercorso();
            return true;
        }

        /// <summary>Segna ogni cosa della fonte di questo passo il cui gradino nelle azioni fatte non supera
        /// il gradino del passo all'inizio.</summary>
        internal static void SegnaIlPassoFatto(PassoDelPercorso passo, DateTime adesso,
            AzioniFatte? dove = null, IEnumerable<Services.CosaDaGuardare>? cose = null)
        {
            if (passo == null) return;
            // By default, the current actions and the current health items are used. A null list
            // of items counts as empty.
            dove ??= AzioniFatte.Correnti;
            foreach (var c in cose ?? SaluteCorrente.Cose ?? Array.Empty<Services.CosaDaGuardare>())
            {
                if (c == null || c.Fonte != passo.Chiave) continue;
                // Things whose step among the actions done is already past the step the path
                // started from are left alone. A thing with no record counts as step 0, so it is
                // always marked when GradinoAllInizio is 0 or more.
                if ((dove.Di(c.Chiave)?.Gradino ?? 0) > passo.GradinoAllInizio) continue;
                dove.SegnaIlPassoMostrato(c, adesso);
            }
        }

        /// <summary>La rimisura di un passo: ricalcola il punteggio e le extras, poi per «protezione» il firewall,
        /// per «aggiornamenti» il conteggio di Windows Update, per un pezzo del meccanico i consigli.</summary>
        private async Task RimisuraPerIlPassoAsync(string chiave)
        {
            await RicalcolaIlPunteggioAsync();
            await RefreshDashboardExtrasAsync();
            if (chiave == "protezione")
            {
                var info = await Task.Run(() => _sysInfo.GetSystemInfo());
                // A firewall read that throws is passed on as null, and the rest of the system
                // info is still applied.
                var firewall = await Task.Run(() => { try { return ProtezioneDiBase.LeggiFirewall(true); } catch { return null; } });
                ApplySystemInfo(info, firewall);
            }
            else if (chiave == "aggiornamenti")
            {
                // A failed count is published as -1, but the tile is redrawn only for a real
                // count.
                var pendenti = await Task.Run(() => { try { return _sysInfo.CountPendingUpdates(); } catch { return -1; } });
                MisureDelGiorno.PubblicaAggiornamenti(pendenti);
                if (pendenti >= 0) MostraAggiornamenti(pendenti);
            }
            else if (chiave.StartsWith("meccanico:", StringComparison.Ordinal))
            {
                AggiornaConsigli(true);
            }
            // The grade and the status line are refreshed after any step, including one with an
            // unknown key.
            AggiornaIlGiudizio();
            AggiornaLaRigaDiStato();
        }

        /// <summary>Aggiorna il percorso con le schede da fare e le fonti delle cose nascoste.</summary>
        private void AggiornaIlPercorso(IEnumerable<SchedaDaFare> schede)
        {
            if (_percorso == null) return;
            _percorso.Aggiorna(schede, SaluteCorrente.Nascoste.Select(c => c.Fonte));
            NotificaIlPercorso();
        }

        /// <summary>Avvisa i bottoni del percorso che il passo è cambiato.</summary>
        private void NotificaIlPercorso()
        {
            // The path's properties are all raised together, so the buttons never see a mixed
            // state.
            foreach (var nome in _paroleDelPercorso) OnPropertyChanged(nome);
        }

        /// <summary>Il conto è arrivato quando tutte le parti che leggono hanno risposto o è passata l'attesa massima del conto.</summary>
        internal bool ContoCompleto =>
            (_extrasLetti && _aggiornamentiLetti && _consigliLetti && _guaiPronti && (_protezioneFinita || _protezioneOltreIlTetto))
            || DateTime.Now - _viewModelCreatedAt >= AttesaMassimaDelConto;

        /// <summary>Segna le parti che hanno letto.</summary>
        internal void SegnaLetto(bool extras = false, bool aggiornamenti = false, bool consigli = false, bool guai = false)
        {
            if (extras) _extrasLetti = true;
            if (aggiornamenti) _aggiornamentiLetti = true;
            if (consigli) _consigliLetti = true;
            if (guai) _guaiPronti = true;
        }

        /// <summary>Si pubblica il punteggio se il conto è completo o se ci sono già avvisi contati in questa sessione (-1: nessuno).</summary>
        internal static bool SiPubblicaIlPunteggio(bool contoCompleto, int avvisiGiaContati) =>
            contoCompleto || avvisiGiaContati >= 0;

        /// <summary>Il punteggio da salvare nella fotografia: quello pubblicato in questa sessione se c'è, altrimenti quello dell'anello.</summary>
        internal static double PunteggioDaSalvare(double anello, bool cePubblicatoDiQuestaSessione, int pubblicato) =>
            cePubblicatoDiQuestaSessione && pubblicato >= 0 ? pubblicato : anello;

        /// <summary>Toglie dalle mancanti una parte che ha risposto.</summary>
        private void ParteArrivata(string nome)
        {
            _partiScadute.Remove(nome);
        }

        /// <summary>Il giro si è preso tutto: le parti hanno risposto, nessuna è scaduta e il punteggio non è parziale.</summary>
        internal bool TutteLeLettureArrivate =>
            _extrasLetti && _aggiornamentiLetti && _consigliLetti && _guaiPronti &&
            (_protezioneFinita || _protezioneOltreIlTetto) &&
            _partiScadute.Count == 0 &&
            !_punteggioParziale;

        /// <summary>Segna una parte scaduta, una parte arrivata o se il punteggio è parziale.</summary>
        internal void SegnaPerLeProve(string? parteScaduta = null, string? parteArrivata = null, bool? punteggioParziale = null)
        {
            if (parteScaduta != null) _partiScadute.Add(parteScaduta);
            if (parteArrivata != null) ParteArrivata(parteArrivata);
            if (punteggioParziale != null) _punteggioParziale = punteggioParziale.Value;
        }

        /// <summary>Un quadro parziale non si pubblica se alzerebbe il punteggio, toglierebbe cose o farebbe sparire il rosso già visto.</summary>
        internal static bool IlQuadroSiPubblica(bool parziale, int punteggioNuovo, int coseNuove, bool? rossaNuova, int punteggioDiPrima, int coseDiPrima, bool rossaDiPrima)
        {
            if (!parziale) return true;
            // A Punteggio below zero means nothing has been published yet, so even a partial
            // picture goes out.
            if (punteggioDiPrima < 0) return true;          // la prima volta: quello che c'è è quello che ci sarà
            // A partial picture may lower the score but never raise it. A missing reading can only
            // hide problems.
            if (punteggioNuovo > punteggioDiPrima) return false;
            // A count of -1 means unknown on either side, so the "fewer things" check applies only
            // when both counts are real.
            if (coseNuove >= 0 && coseDiPrima >= 0 && coseNuove < coseDiPrima) return false;
            if (rossaDiPrima && rossaNuova == false) return false;  // visto non si butta
            return true;
        }

        /// <summary>Fino a quando il quadro si trattiene senza pubblicarsi.</summary>
        internal static bool IlQuadroSiTrattieneAncora(DateTime trattenutoDal, DateTime adesso) =>
            adesso - trattenutoDal < AttesaMassimaDellaLetturaMancante;

        /// <summary>Una parte conta del voto se ha risposto e non è scaduta.</summary>
        internal static bool ParteLettaDavvero(bool segnata, bool scaduta) => segnata && !scaduta;

        /// <summary>
        /// A negative last score means no score has been computed yet.
        /// </summary>
        internal bool PunteggioCalcolato => _ultimoPunteggio >= 0;

        /// <summary>Rifà il quadro quando l'attesa della lettura mancante è scaduta.</summary>
        private void RipubblicaAllaScadenza()
        {
            var filo = System.Windows.Application.Current?.Dispatcher;
            if (filo == null) return;
            // The extra second makes sure that, when PubblicaIlQuadro runs again,
            // IlQuadroSiTrattieneAncora (a strict <) already reports the wait as over. So the
            // republish cannot be held a second time.
            Task.Delay(AttesaMassimaDellaLetturaMancante + TimeSpan.FromSeconds(1))
                .ContinueWith(_ => filo.InvokeAsync(PubblicaIlQuadro), TaskScheduler.Default);
        }

        /// <summary>
        /// Unknown parts are shown as they are. A null part becomes "".
        /// </summary>
        private static string NomeDellaParte(string parte) => parte switch
        {
            "aggiornamenti di Windows" => Loc.T("aggiornamenti di Windows", "Windows updates"),
            "protezione" => Loc.T("protezione", "protection"),
            "controlli di Problemi e soluzioni" => Loc.T("controlli di Problemi e soluzioni", "Problems and solutions checks"),
            "diario del computer" => Loc.T("diario del computer", "computer history"),
            _ => parte ?? ""
        };

        /// <summary>La nota del voto quando qualche lettura non ha risposto: nomina le parti in ordine fisso e spiega che il quadro è sulle misure arrivate.</summary>
        internal static string FraseDelleLettureMancate(System.Collections.Generic.IEnumerable<string?> parti)
        {
            // Blank names are dropped and the rest are sorted ordinally after translation, so the
            // order follows the displayed names. With no names the result is "" and no note is
            // shown.
            var nomi = (parti ?? Enumerable.Empty<string?>()).Where(p => !string.IsNullOrWhiteSpace(p)).Select(NomeDellaParte).OrderBy(x => x, StringComparer.Ordinal).ToList();
            if (nomi.Count == 0) return "";
            var elenco = DaFare.Elenco(nomi);
            return nomi.Count == 1
                ? Loc.T("Non letto: {0}. La lettura non ha risposto: il quadro è su quanto misurato.", "Not read: {0}. The reading didn't answer: the picture is based on what was measured.", elenco)
                : Loc.T("Non letto: {0}. Le letture non hanno risposto: il quadro è su quanto misurato.", "Not read: {0}. The readings didn't answer: the picture is based on what was measured.", elenco);
        }

        /// <summary>Le informazioni da sapere, ognuna col suo nome breve.</summary>
        public System.Collections.Generic.IReadOnlyList<string> DaSapere =>
            SaluteCorrente.Informazioni.Select(c => ContoDelleCose.NomeBreve(c) + ": " + (string.IsNullOrWhiteSpace(c.Breve) ? c.Frase : c.Breve)).ToList();

        /// <summary>C'è da sapere qualcosa.</summary>
        public bool CeDaSapere => SaluteCorrente.Informazioni.Count > 0;

        /// <summary>
        /// When there is nothing left to do, the wording depends on whether there are informational
        /// items below.
        /// </summary>
        public string FraseNienteDaFare => CeDaSapere
            ? Loc.T("Quello che si poteva fare da qui è stato fatto. Qui sotto, cosa resta da sapere.", "Everything that could be done from here is done. Below is what's good to know.")
            : Loc.T("Tutto quello che BraleTra misura è OK. Se cambia qualcosa, la Sentinella lo dice.", "Everything BraleTra measures is OK. If something changes, the Sentinel will tell you.");

        /// <summary>Pubblica il quadro: voto, cose da sistemare, nascoste e informazioni. Un quadro parziale che peggiorerebbe
        /// quello di prima si trattiene fino alla scadenza dell'attesa.</summary>
        internal void PubblicaIlQuadro()
        {
            // With no computed score there is nothing to publish, and only the states are
            // refreshed.
            if (_ultimoPunteggio < 0)
            {
                NotificaGliStati();
                return;
            }
            var completo = ContoCompleto;
            if (!SiPubblicaIlPunteggio(completo, SaluteCorrente.Avvisi))
            {
                NotificaGliStati();
                return;
            }
            // Until the count is complete there is no split list. That makes cose, nascoste and
            // controlliRossi null and coseNuove -1, and the published picture keeps only the
            // score.
            var (cose, nascoste) = completo ? ListaDivisa() : (null, null);
            var controlliRossi = cose?.Select(v => v.Item1) is { } rossi ? rossi.ToList() : null;
            var parziale = !TutteLeLettureArrivate;
            bool? rossaNuova = completo ? QualcosaDaSistemareFra((cose, nascoste)) : null;
            var coseNuove = completo ? controlliRossi!.Count : -1;
            // When the count is incomplete, the red flag and the number of things come from what
            // was already published. An Avvisi of -1 (none counted yet) is treated as 0 things.
            var punteggioNuovo = SemaforoStato
                .PunteggioConLeCose(_ultimoPunteggio, rossaNuova ?? SaluteCorrente.DaSistemare, coseNuove >= 0 ? coseNuove : Math.Max(0, SaluteCorrente.Avvisi));
            var aspetta = false;
            if (!IlQuadroSiPubblica(parziale, punteggioNuovo, coseNuove, rossaNuova, SaluteCorrente.Punteggio, SaluteCorrente.Avvisi, SaluteCorrente.DaSistemare))
            {
                // A default _quadroTrattenutoDal means no hold is running. Only the first held
                // picture sets the start time and schedules the republish, so later held pictures
                // do not extend the wait.
                if (_quadroTrattenutoDal == default)
                {
                    _quadroTrattenutoDal = DateTime.Now;
                    RipubblicaAllaScadenza();
                }
                // Once the wait has run out, the partial picture is published anyway and the
                // missing parts are logged.
                aspetta = IlQuadroSiTrattieneAncora(_quadroTrattenutoDal, DateTime.Now);
                if (!aspetta) Services.Log.Warn("dashboard", "quadro parziale pubblicato lo stesso dopo " + (int)AttesaMassimaDellaLetturaMancante.TotalSeconds + " s di attesa: non ha risposto " + (_partiScadute.Count > 0 ? string.Join(", ", _partiScadute) : "una lettura del punteggio"));
            }
            if (aspetta)
            {
                Services.Log.Info("dashboard", "quadro parziale non pubblicato: sarebbe " + punteggioNuovo + " con " + coseNuove + " cose, resta " + SaluteCorrente.Punteggio + " con " + SaluteCorrente.Avvisi + " (manca una lettura: si rifa' quando arriva)");
                var puntoFermo = SaluteCorrente.Punteggio;
                // While a picture is held, the ring is pulled back to the published score. A value
                // computed in the meantime is therefore not shown.
                if (puntoFermo >= 0 && (int)Math.Round(HealthScore) != puntoFermo)
                {
                    HealthScore = puntoFermo;
                    HealthScoreText = puntoFermo.ToString();
                }
                NotificaGliStati();
                return;
            }
            // The hold start is cleared only when every reading has arrived. A partial picture
            // that goes out after the wait keeps it, so a later partial picture is not held again
            // from scratch.
            if (!parziale) _quadroTrattenutoDal = default;
            SaluteCorrente.Pubblica(
                _ultimoPunteggio,
                completo ? coseNuove : -1,
                completo ? rossaNuova : (bool?)null,
                _giudizioSenzaCoda is { Length: > 0 } giudizio ? giudizio : (string?)null,
                cose: controlliRossi!,
                nascoste: completo ? nascoste! : null,
                informazioni: completo ? _informazioni : null);
            var puntoFermo2 = SaluteCorrente.Punteggio;
            if (puntoFermo2 >= 0 && (int)Math.Round(HealthScore) != puntoFermo2)
            {
                HealthScore = puntoFermo2;
                HealthScoreText = puntoFermo2.ToString();
            }
            // The snapshot is saved only for a full picture whose score differs from the last
            // saved one. This avoids a write on every republish.
            if (completo && !parziale && puntoFermo2 >= 0 && puntoFermo2 != _punteggioNellaFotografia)
            {
                _punteggioNellaFotografia = puntoFermo2;
                SaveCurrentStateToCache();
            }
            // Only full pictures count as a shown grade.
            if (completo && !parziale) RegistraIlVotoMostrato(puntoFermo2);
            // Outside a complete count the set is null, not empty. A null area is stored as "".
            _areeConUnaCosa = completo
                ? new System.Collections.Generic.HashSet<string>(controlliRossi!.Select(c => ModelloDelVoto.AreaDellaCosa(c) ?? ""), StringComparer.Ordinal)
                : null;
            OnPropertyChanged(nameof(LivelloSpazio));
            MainDiskArcColor = ColoreDelLivello(LivelloSpazio);
            AggiornaStatoDelPc(cose);
            RifaiIlResocontoDelPunteggio();
            OnPropertyChanged(nameof(DaSapere));
            OnPropertyChanged(nameof(CeDaSapere));
            OnPropertyChanged(nameof(FraseNienteDaFare));
            OnPropertyChanged(nameof(LivelloDelQuadro));
        }

        /// <summary>A ogni misura del giorno, azione fatta, cosa ignorata o cambio del backup indicato il quadro si rifà subito.</summary>
        internal void AscoltaLeMisureDelGiorno()
        {
            // Subscribing twice would run every recalculation and publish twice per event.
            if (_misureAscoltate) return;
            _misureAscoltate = true;
            // Ignora/riprendi/riporta tutto non passa dalla misura: il resoconto e le cose rosse vanno rifatti a mano.
            CoseIgnorate.Cambiato += () =>
            {
                // Without a dispatcher, an ignore/resume change still republishes, synchronously
                // and without recalculating. The other listeners below just return.
                if (System.Windows.Application.Current?.Dispatcher is not { } filo)
                {
                    PubblicaIlQuadro();
                    return;
                }
                filo.BeginInvoke(new Action(async () => { try { await RicalcolaIlPunteggioAsync(); } catch (Exception ex) { Services.Log.Warn("dashboard", "punteggio dopo ignora/riprendi: " + ex.Message); } PubblicaIlQuadro(); }));
            };
            AzioniFatte.AscoltaLeCure(DiagnosticViewModel.TesserePerCura);
            // Un'azione cambia l'elenco delle cose e il voto: si ricalcola e si pubblica.
            AzioniFatte.Cambiato += () =>
            {
                if (System.Windows.Application.Current?.Dispatcher is not { } filo) return;
                filo.BeginInvoke(new Action(async () =>
                {
                    try { await RicalcolaIlPunteggioAsync(); } catch (Exception ex) { Services.Log.Warn("dashboard", "punteggio dopo un'azione: " + ex.Message); }
                    PubblicaIlQuadro();
                }));
            };
            // Il programma di backup indicato è cambiato: si rileggono le extras e si ricalcola il punteggio.
            Services.BackupIndicato.Cambiato += () =>
            {
                if (System.Windows.Application.Current?.Dispatcher is not { } filoBk) return;
                filoBk.BeginInvoke(new Action(async () => { try { await RefreshDashboardExtrasAsync(); await RicalcolaIlPunteggioAsync(); } catch (Exception ex) { Services.Log.Warn("dashboard", "dopo il programma di backup indicato: " + ex.Message); } PubblicaIlQuadro(); }));
            };
            MisureDelGiorno.Cambiato += () =>
            {
                if (System.Windows.Application.Current?.Dispatcher is not { } filo) return;
                filo.BeginInvoke(new Action(() =>
                {
                    var aggiornamentiAdesso = MisureDelGiorno.Aggiornamenti;
                    // Only a real count that differs from the one on screen redraws the updates
                    // tile. A negative count means unread and is ignored.
                    if (aggiornamentiAdesso >= 0 && aggiornamentiAdesso != _aggiornamentiMostrati)
                        MostraAggiornamenti(aggiornamentiAdesso);
                    // Errori o punti di ripristino cambiati: le tessere si rileggono.
                    var erroriAdesso = MisureDelGiorno.Errori;
                    bool erroriCambiati = erroriAdesso >= 0 && erroriAdesso != _erroriMostrati;
                    bool puntiCambiati = MisureDelGiorno.PuntiDiRipristino >= 0 && MisureDelGiorno.PuntiDiRipristino != _puntiMostrati;
                    // _riletturaInCoda stops a burst of changes from starting overlapping reads of
                    // the tiles. RileggiLeTessereAsync clears it in finally, even when the read
                    // throws.
                    if ((erroriCambiati || puntiCambiati) && !_riletturaInCoda)
                    {
                        _riletturaInCoda = true;
                        RileggiLeTessereAsync();
                    }
                }));
            };
        }

        private async Task RileggiLeTessereAsync()
        {
            try { await RefreshDashboardExtrasAsync(); }
            finally { _riletturaInCoda = false; }
        }

        /// <summary>Le letture senza schermata.</summary>
        public void PreparaIlQuadroSenzaSchermata()
        {
            AscoltaLeMisureDelGiorno();
            // Not awaited. The other readings start at the same time, and the count timer covers
            // any part that never answers.
            _ = RicalcolaIlPunteggioAsync();
            LeggiLeCardSeServe();
            AggiornaConsigli(false);
            AvviaLAttesaDelConto();
        }

        /// <summary>Lancia il timer del traguardo che aggiorna il giudizio e la riga di stato a scadenza avvenuta.</summary>
        private void AvviaLAttesaDelConto()
        {
            // Only one timer is ever created, so repeated calls do not stack ticks.
            if (_timerDelConto != null) return;
            var residuo = AttesaMassimaDelConto - (DateTime.Now - _viewModelCreatedAt);
            // If the deadline has already passed, the timer still fires once, after one second.
            if (residuo < TimeSpan.FromSeconds(1)) residuo = TimeSpan.FromSeconds(1);
            _timerDelConto = new System.Windows.Threading.DispatcherTimer { Interval = residuo };
            _timerDelConto.Tick += (_, _) =>
            {
                // Stopping on the first tick makes the timer one-shot.
                _timerDelConto?.Stop();
                AggiornaIlGiudizio();
                AggiornaLaRigaDiStato();
            };
            _timerDelConto.Start();
        }

        /// <summary>Il conto è pronto: la prima volta si scrive il tempo impiegato.</summary>
        public bool ContoPronto
        {
            get => _contoPronto;
            private set
            {
                if (SetProperty(ref _contoPronto, value))
                {
                    if (value) TempoDellaPrimaVolta("conto pronto");
                    // The states depend on ContoPronto, so they are refreshed whenever it changes.
                    NotificaGliStati();
                }
            }
        }

        /// <summary>Scrive nel log i tempi di una tappa solo la prima volta che arriva.</summary>
        private void TempoDellaPrimaVolta(string tappa)
        {
            // The lock guards the set, and Add returning false means this stage was already
            // logged. The timing is taken after the check, so only the first arrival is measured.
            lock (_tempiScritti) { if (!_tempiScritti.Add(tappa)) return; }
            var adesso = DateTime.Now;
            Services.Log.Info("tempi-stato", tappa + " a " + (int)(adesso - _viewModelCreatedAt).TotalMilliseconds + " ms");
            Services.Log.Info("letture-stato", tappa + " " + TempiDelleLetture.TempoAMuro(adesso));
        }

        public bool PunteggioNonRiuscito
        {
            get => _punteggioNonRiuscito;
            // A change here alters InMisura and every state derived from it.
            internal set { if (SetProperty(ref _punteggioNonRiuscito, value)) NotificaGliStati(); }
        }

        /// <summary>Il giro delle misure non è ancora arrivato ai numeri.</summary>
        public bool InMisura => !ContoPronto && !PunteggioNonRiuscito;

        public string StatoPunteggio => StatoDelPunteggio(HealthScoreText, PunteggioNonRiuscito, InMisura, SaluteCorrente.DaFotografiaSalvata);

        /// <summary>Il punteggio è letto se ha un numero e, durante la misura, non viene dalla fotografia salvata.</summary>
        internal static string StatoDelPunteggio(string testo, bool nonRiuscito, bool inMisura, bool daFotografiaSalvata) =>
            testo.Length > 0 && testo != "-" && !(inMisura && daFotografiaSalvata) ? "letto"
                : nonRiuscito ? "nonletto" : "lettura";

        /// <summary>
        /// A tile counts as still loading during the overall measurement or while its own key is
        /// still in the reading set.
        /// </summary>
        public string StatoSpazio => StatoDellaTessera(DiskFreeGbText, InMisura, TesseraInLettura("spazio"));
        public string StatoSaluteDisco => StatoDellaTessera(SaluteDiscoValore, InMisura, TesseraInLettura("salute-disco"));
        public string StatoMemoria => StatoDellaTessera(RamUsageText, InMisura, TesseraInLettura("memoria"));
        public string StatoAvvio => StatoDellaTessera(AvvioVitale, InMisura, TesseraInLettura("avvio"));
        public string StatoProtezione => StatoDellaTessera(ProtezioneValore, InMisura, TesseraInLettura("protezione"));

        /// <summary>Se la tessera con questa chiave sta ancora leggendo.</summary>
        internal bool TesseraInLettura(string chiave)
        {
            lock (_tessereInLettura) return _tessereInLettura.Contains(chiave);
        }

        /// <summary>Segna le letture arrivate togliendo i pezzi appena misurati, e avvisa le tessere.</summary>
        internal void FinitaLaLettura(params string[] chiavi)
        {
            var davvero = false;
            // The |= keeps removing every key. Notification happens only if at least one key was
            // actually still being read.
            lock (_tessereInLettura) foreach (var c in chiavi) davvero |= _tessereInLettura.Remove(c);
            if (!davvero) return;
            var filo = System.Windows.Application.Current?.Dispatcher;
            // On the UI thread, or with no application, notify directly. From any other thread,
            // the notification is marshalled to the dispatcher.
            if (filo is null || filo.CheckAccess()) { NotificaGliStati(); return; }
            filo.InvokeAsync(NotificaGliStati);
        }

        internal static string StatoDellaTessera(string valore, bool inMisura, bool suaLetturaInCorso) =>
            Helpers.StatoDelDato.Di(valore, inMisura || suaLetturaInCorso);

        /// <summary>
        /// The trend is read once it exists. Otherwise it is loading during measurement and unread
        /// afterwards.
        /// </summary>
        public string StatoAndamento => _tendenza != null ? "letto" : InMisura ? "lettura" : "nonletto";

        /// <summary>
        /// LettiAlle being empty means no reading time has been shown yet.
        /// </summary>
        public bool NumeriInLettura => InMisura && LettiAlle.Length == 0;

        /// <summary>Il titolo sopra il numero del punteggio.</summary>
        public string TitoloInCima => TitoloDellaCima(GiudizioGrande, StatoPunteggio, PunteggioNonRiuscito);

        /// <summary>
        /// The grade replaces the measuring title only once the score state is "letto".
        /// </summary>
        internal static string TitoloDellaCima(string giudizio, string statoPunteggio, bool nonRiuscito) =>
            giudizio.Length > 0 && statoPunteggio == "letto" ? giudizio
                : nonRiuscito ? Loc.T("Il punteggio non si è potuto misurare", "The score couldn't be measured")
                : Loc.T("BraleTra sta misurando il tuo computer", "BraleTra is measuring your computer");

        /// <summary>La frase sotto l'anello mentre il conto è vuoto.</summary>
        public string FraseDiAttesa => InMisura
            ? StatoPunteggio == "letto" ? Loc.T("Il punteggio è pronto. Le cose da fare compaiono appena finiscono le ultime letture.", "The score is ready. The to-do items appear as soon as the last readings are done.") :
              Loc.T("Disco, memoria, avvio, protezione, aggiornamenti e backup. Ci vogliono pochi secondi: i numeri compaiono man mano che arrivano.", "Disk, memory, startup, protection, updates, and backup. It takes a few seconds: the numbers appear as they come in.")
            : PunteggioNonRiuscito ? Loc.T("La misura del punteggio non è riuscita. Riprova col tasto accanto all'anello o con Controlla adesso.", "Measuring the score didn't work. Try again with the button next to the ring or with Check now.")
            : "";

        /// <summary>La riga delle letture durante la misura; dopo, testo vuoto.</summary>
        public string RigaDiLettura => InMisura
            ? Services.DaFare.RigaDiLettura(
                StatoPunteggio == "letto" || PunteggioCalcolato && _quadroTrattenutoDal != default,
                _extrasLetti,
                _protezioneFinita,
                ParteLettaDavvero(_aggiornamentiLetti, _partiScadute.Contains("aggiornamenti di Windows")),
                ParteLettaDavvero(_consigliLetti, _partiScadute.Contains("diario del computer")),
                ParteLettaDavvero(_guaiPronti, _partiScadute.Contains("controlli di Problemi e soluzioni")))
            : "";

        /// <summary>Ridisegna il punteggio dai numeri che ha e avvisa gli stati.</summary>
        internal void RinfrescaLoStato()
        {
            MostraIlPunteggioUnico();
            NotificaGliStati();
        }

        /// <summary>Con un punteggio già pubblicato vince quello, altrimenti il calcolato.</summary>
        internal static int PunteggioDaMostrare(int calcolato, int pubblicato) =>
            pubblicato >= 0 ? pubblicato : calcolato;

        /// <summary>Mostra il punteggio pubblicato dalla sessione; se non c'è ancora resta il calcolo.</summary>
        internal void MostraIlPunteggioUnico()
        {
            // A published score wins over the computed one. If both are negative, the display is
            // left untouched.
            var valore = PunteggioDaMostrare((int)Math.Round(HealthScore), SaluteCorrente.Punteggio);
            if (valore < 0) return;
            if ((int)Math.Round(HealthScore) != valore) HealthScore = valore;
            if (HealthScoreText != valore.ToString()) HealthScoreText = valore.ToString();
        }
    }
}
