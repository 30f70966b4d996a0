/*
 * Loads the diagnostic checks and provides the page's commands. Entering the page either refreshes
 * only the printer list or starts the first full read of the checks, after waiting for any read
 * already running. The full read runs on the thread pool and holds a ticket. Partial results reach
 * the UI thread at most about every 250 ms, and the final result is applied only if its ticket is
 * still current. Repair commands pass a repair key, the card they affect and a callback for the
 * owning doctor's last repair entry into ApplicaGuaioAsync. The open-a-page commands hand Apri's
 * result to ApertaODetta for StatusText.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Recupero;
using BraleTra.Services.Risoluzioni;
using BraleTra.Views;

namespace BraleTra.ViewModels;

public partial class DiagnosticViewModel : ObservableObject
{
    /// <summary>
    /// Ridisegna l'elenco delle stampanti mentre la scheda resta aperta. Tocca solo
    /// quell'elenco (non riparte i controlli) e non gira durante le sotto-prove.
    /// </summary>
    public async Task RinfrescaStampanti()
    {
        if (AccessoAiDischi.SottoProveAutomatiche)
            return;
        try
        {
            // GetPrinters runs off the UI thread, and the collection is cleared only after it
            // returns. If the read throws, the previous list stays on screen untouched.
            var lette = await Task.Run(() => _service.GetPrinters());
            Printers.Clear();
            foreach (var p in lette)
                Printers.Add(p);
        }
        catch (Exception ex) { Log.Warn("diag", "rilettura stampanti non riuscita: " + ex.Message); }
    }

    /// <summary>
    /// Per la prima volta che si arriva sulla scheda.
    /// </summary>
    public async Task ApriLaPagina()
    {
        // Aveva gia' letto prima: alla ripresa basta rileggere le stampanti.
        if (_controlli == null || Controlli.Count > 0)
        {
            // This path is also taken when _controlli is null, so the page still shows printers
            // without ever starting a check read.
            await RinfrescaStampanti();
            return;
        }
        // Una sola lettura alla volta: si aspetta quella gia' partita.
        Task ultima = _letturaInCorso;
        if (ultima != null)
        {
            // Only the earlier read's completion matters here. Its exception is ignored because
            // that read's own caller reports it.
            try { await ultima; } catch { /* gestita lì */ }
        }

        // Re-tested after the wait because the earlier read may have filled Controlli or set
        // IsBusy meanwhile. Starting again would read the checks twice.
        if (IsBusy || Controlli.Count > 0)
            return;
        if (AccessoAiDischi.SottoProveAutomatiche)
            return;

        // IsBusy and the progress indicator are set before the read and reset in finally, so a
        // failed read still leaves the page usable. In that case the error text replaces the
        // in-progress status.
        IsBusy = true;
        StatusText = Loc.T("Lettura dei controlli in corso…", "Reading the checks…");
        Avanzamento.Inizia(StatusText, 0);
        try { await LeggiControlliAsync(); }
        catch (Exception ex)
        {
            StatusText = MessaggioDiErrore.PerLUtente("diagnosi", "i controlli di sistema", ex);
        }
        finally
        {
            Avanzamento.Finisci();
            IsBusy = false;
        }
    }

    /// <summary>
    /// A new ticket is stored in _controlliPartiti before the work starts. Partial redraws and the
    /// final result of an older read compare against it to recognise they are stale. Misura reports
    /// status lines and partial measurements through two callbacks, and LavoroLasciato.EntroAsync
    /// bounds the whole read by TempoDelleLetture.
    /// </summary>
    private async Task LeggiControlliAsync()
    {
        if (_controlli == null)
            return;
        long mioBiglietto = OrdineDelleLetture.Nuova();
        Interlocked.Exchange(ref _controlliPartiti, mioBiglietto);

        TitoloControlli = Loc.T("Lettura dei controlli in corso…", "Reading the checks…");
        RiepilogoControlli = "";
        LivelloControlli = "sconosciuto";

        // Le righe arrivano una alla volta, mentre le misure sono ancora da fare.
        Dispatcher? filo = Application.Current?.Dispatcher;
        // Shared between the worker callback and the UI redraw under _serraturaRighe.
        // ultimaParziale holds the newest partial and ridisegnoInCoda says a redraw is already
        // scheduled. finita stops late redraws once the final result or the timeout has been
        // handled.
        MisureControllo? ultimaParziale = null;
        bool ridisegnoInCoda = false;
        bool finita = false;
        // Measures the time until the final rows are on screen, which is logged at the end.
        var messoACaption = System.Diagnostics.Stopwatch.StartNew();

        Task<MisureControllo> lettura = Task.Run(() => _controlli.Misura(
            riga => Application.Current?.Dispatcher.BeginInvoke(new Action(() => StatusText = riga)),
            delegate (MisureControllo parziale)
            {
                // Without an application dispatcher, partial results are dropped and only the
                // final result is shown.
                if (filo == null)
                    return;
                lock (_serraturaRighe)
                {
                    ultimaParziale = parziale;
                    // Coalescing: if a redraw is already queued, the new partial only replaces the
                    // stored one and the pending redraw picks it up. For example, ten partials
                    // within 100 ms schedule a single redraw, which shows the tenth.
                    if (ridisegnoInCoda)
                        return;
                    ridisegnoInCoda = true;
                }
                // Un ridisegno ogni quarto di secondo circa: le misure arrivano a raffica.
                filo.BeginInvoke(new Action(async () =>
                {
                    // The delay is awaited, so the UI thread is not blocked. The flag is cleared
                    // only after the wait, so partials arriving during these 250 ms are merged
                    // into this redraw, and the next one schedules a new redraw.
                    await Task.Delay(250);
                    MisureControllo? da;
                    lock (_serraturaRighe)
                    {
                        da = ultimaParziale;
                        ridisegnoInCoda = false;
                    }
                    // Skipped once the read has finished or timed out, or when a newer read has
                    // taken the ticket, so a stale partial never overwrites newer rows.
                    if (finita || da == null ||
                        Interlocked.Read(ref _controlliPartiti) != mioBiglietto)
                        return;
                    MostraLeRighe(ControlloQuadro.Componi(da));
                }));
            }));

        // Se Windows non risponde in tempo non resta appeso "in corso".
        if (!await LavoroLasciato.EntroAsync(lettura, TempoDelleLetture, "Controllo completo"))
        {
            // Setting finita stops queued partial redraws. No cancellation token was passed to
            // Misura, so nothing here stops the worker itself.
            finita = true;
            MisureControllo? arrivato;
            lock (_serraturaRighe)
                arrivato = ultimaParziale;
            // The last partial is still shown if this read is the newest, so the user sees what
            // was measured before the timeout.
            if (arrivato != null && Interlocked.Read(ref _controlliPartiti) == mioBiglietto)
                MostraLeRighe(ControlloQuadro.Componi(arrivato));
            TitoloControlli = Loc.T("Il controllo non ha finito in tempo",
                                     "The check didn't finish in time");
            RiepilogoControlli = Loc.T(
                "Windows non ha risposto a una delle letture. Premi Ricontrolla fra qualche minuto.",
                "Windows didn't answer one of the readings. Press Re-check in a few minutes.");
            LivelloControlli = "da-guardare";
            StatusText = TitoloControlli;
            Log.Warn("diagnostica", "Controllo completo: non finito in tempo");
            // Records that the result is incomplete. The two notifications make bindings re-read
            // CiSonoControlli and MostraScheletriControlli now that the list state has changed.
            _lettureIncomplete = true;
            OnPropertyChanged(nameof(CiSonoControlli));
            OnPropertyChanged(nameof(MostraScheletriControlli));
            return;
        }

        MisureControllo dati = await lettura;
        finita = true;

        // _ordineControlli decides whether this ticket may still be applied. Per the log text, a
        // read that started before a newer one is discarded here without touching the screen.
        if (!_ordineControlli.SiApplica(mioBiglietto))
        {
            Log.Info("diagnostica", "Controllo completo partito prima di uno piu' nuovo: scartato");
            return;
        }

        List<VoceControllo> voci = ControlloQuadro.Componi(dati);
        MostraLeRighe(voci);

        // A null NonLette is treated as empty, so title, summary and level are computed the same
        // way either way.
        string[] nonLette = dati.NonLette ?? Array.Empty<string>();
        TitoloControlli = ControlloQuadro.Titolo(voci, nonLette);
        RiepilogoControlli = ControlloQuadro.Riepilogo(voci, nonLette);
        LivelloControlli = ControlloQuadro.LivelloDelRiepilogo(voci, nonLette);
        // Le letture non riuscite si tengono da parte per dirle dopo.
        lock (_lettureScadute)
        {
            // Each name is added only once, so repeated checks don't duplicate entries. The list
            // is updated under its own lock.
            foreach (string stonatura in nonLette)
                if (!_lettureScadute.Contains(stonatura))
                    _lettureScadute.Add(stonatura);
        }
        Log.Info("diagnostica", "Controllo completo a schermo: " + messoACaption.ElapsedMilliseconds + " ms");
        OnPropertyChanged(nameof(CiSonoControlli));
        OnPropertyChanged(nameof(MostraScheletriControlli));

        // When some readings failed, the status repeats the title computed for them; otherwise it
        // shows a plain completion message.
        StatusText = nonLette.Length > 0
            ? ControlloQuadro.Titolo(voci, nonLette)
            : Loc.T("Controllo completato.", "Check completed.");
        DiLeLettureScadute();
    }

    /// <summary>
    /// Porta a schermo le righe dei controlli, anche mentre le misure sono ancora da fare.
    /// </summary>
    private void MostraLeRighe(List<VoceControllo> voci)
    {
        // Dove la cura non si trova piu' nel catalogo, ne' la cura ne' il titolo
        // del bottone vanno indovinati.
        foreach (VoceControllo voce in voci)
        {
            // Rows without a repair key are skipped. When the catalogue exists but no longer has
            // the key, both label and key are blanked. When _catalogo is null, only the label is
            // blanked and the key is kept.
            if (voce.Risoluzione.Length == 0)
                continue;
            Risoluzione? cura = _catalogo?.Trova(voce.Risoluzione);
            voce.EtichettaRisolvi = cura != null ? cura.Etichetta : "";
            if (cura == null && _catalogo != null)
                voce.Risoluzione = "";
        }
        // PortaGliEsiti is given the current and the new rows before the alignment. Rows are
        // matched on Area and Titolo joined by "|", and StessaRiga decides whether a matched row
        // has changed.
        PortaGliEsiti(Controlli, voci);
        Elenchi.Allinea(Controlli, voci,
            v => v.Area + "|" + v.Titolo, StessaRiga);
    }

    /// <summary>
    /// Compares every displayed field except Area and Titolo, which form the matching key. A row
    /// whose only difference is InLavorazione therefore still counts as changed.
    /// </summary>
    internal static bool StessaRiga(VoceControllo a, VoceControllo b) =>
        a.Esito == b.Esito && a.Perche == b.Perche && a.Gravita == b.Gravita &&
        a.Risoluzione == b.Risoluzione && a.EtichettaRisolvi == b.EtichettaRisolvi &&
        a.Azione == b.Azione && a.Destinazione == b.Destinazione &&
        a.EsitoCura == b.EsitoCura && a.Riuscita == b.Riuscita &&
        a.InLavorazione == b.InLavorazione;

    /// <summary>
    /// Appends the service's last outcome after a space, or returns the sentence unchanged when
    /// that outcome is null or empty. For example, "Done." with "code 5" gives "Done. code 5".
    /// </summary>
    private string ConEsitoLetto(string frase)
    {
        string esito = _service.UltimoEsitoServizio ?? "";
        return esito.Length > 0 ? frase + " " + esito : frase;
    }

    /// <summary>
    /// Uses the same card and the same printer-doctor lookup as RiparaStampa; only the repair key
    /// differs.
    /// </summary>
    private Task ClearPrintQueueAsync() =>
        ApplicaGuaioAsync("stampa.svuota-coda", Stampa,
                          () => _catalogo?.DottoreStampa.UltimaRiparazione?.Voce);

    // ---- riparazioni dei doctor: scheda dedicata ----

    [RelayCommand] private Task RiparaStampa() =>
        ApplicaGuaioAsync("stampa.ripara", Stampa,
                          () => _catalogo?.DottoreStampa.UltimaRiparazione?.Voce);

    /// <summary>
    /// The third argument is a callback, so the doctor's last repair entry is read only when it is
    /// invoked, not when the command starts.
    /// </summary>
    [RelayCommand] private Task RiparaUsb() =>
        ApplicaGuaioAsync("usb.ripara", Usb,
                          () => _catalogo?.DottoreUsb.UltimaRiparazione?.Voce);

    [RelayCommand] private Task RiparaBluetooth() =>
        ApplicaGuaioAsync("bluetooth.ripara", Bluetooth,
                          () => _catalogo?.DottoreBluetooth.UltimaRiparazione?.Voce);


    /// <summary>
    /// Guarda per 30 secondi cosa rallenta il computer adesso e lo scrive nella
    /// scheda Lentezza. Non cura nulla da sé.
    /// </summary>
    [RelayCommand]
    private async Task GuardaAdessoAsync()
    {
        // Refuses to start if another operation holds IsBusy or the catalogue is missing. In that
        // case no status text is set and nothing is queued.
        if (_catalogo == null || IsBusy) return;
        IsBusy = true;
        Avanzamento.Inizia(Loc.T("Controllo di cosa rallenta il computer adesso", "Checking what slows the computer now"), 0);
        StatusText = Loc.T("Controllo di cosa rallenta il computer adesso ({0} secondi)…", "Checking what slows the computer now ({0} seconds)…",
            30);
        try
        {
            // Progress<string> captures the context it is created on, so steps reported from the
            // background observation are posted back to the caller's context.
            var passi = new Progress<string>(t => Avanzamento.Passo(t));
            // The 30-second observation runs on the thread pool. Because it gets
            // CancellationToken.None, it can't be stopped from here.
            VistoAdesso visto = await Task.Run(() => _catalogo.DottoreLentezza.GuardaAdesso(
                () => new OsservatoreMomento().Osserva(
                    new OpzioniOsservazione { Secondi = 30, TipoDiscoSistema = TipoDisco.DelDiscoDiSistema() }, passi,
                    System.Threading.CancellationToken.None)));
            // The observation time is shown as hours and minutes in the culture that Loc provides.
            StatusText = Loc.T("Guardato alle {0}: {1}.", "Looked at {0}: {1}.",
                visto.Quando.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate),
                LentoAdesso.TitoloPerLaScheda(visto));
        }
        catch (Exception ex) { StatusText = MessaggioDiErrore.PerLUtente("diagnostica", "guarda adesso", ex); }
        finally { Avanzamento.Finisci(); IsBusy = false; }
        // Le schede di lentezza e processi si rileggono con quanto appena visto.
        lock (_cureInCoda)
        {
            // Queued after finally, so both cards are re-read even when the observation failed.
            // SvuotaLaCodaDelleCure then processes the queue.
            _cureInCoda.Add("lentezza");
            _cureInCoda.Add("processo");
        }
        await SvuotaLaCodaDelleCure();
    }

    [RelayCommand]
    private Task ApplicaConsigliata(GuaioVista? v)
    {
        // A null card does nothing. A card with an empty recommended key gets an explanatory
        // message instead of a repair.
        if (v == null) return Task.CompletedTask;
        if (v.CuraConsigliata.Length == 0)
            return DiloETorna(Loc.T(
                "Per questa scheda non c’è più una riparazione da fare: “Ricontrolla” la rilegge.",
                "There is no longer a repair to do for this card: “Re-check” reads it again."));
        // VoceDellaCura maps the key to the doctor that owns it. Keys it doesn't list give a null
        // entry.
        return ApplicaGuaioAsync(v.CuraConsigliata, v, () => VoceDellaCura(v.CuraConsigliata));
    }

    /// <summary>La voce dell'ultima riparazione del dottore che fa la cura
    /// indicata; null per le altre chiavi.</summary>
    private BraleTra.Services.Risoluzioni.VoceCura? VoceDellaCura(string chiave) =>
        chiave switch
        {
            "video.ripara" =>
                _catalogo?.DottoreVideo.UltimaRiparazione?.Voce,
            "esplora.riavvia" or "esplora.cache" =>
                _catalogo?.DottoreEsplora.UltimaRiparazione?.Voce,
            "ricerca.ripara" or "ricerca.ricostruisci" =>
                _catalogo?.DottoreRicerca.UltimaRiparazione?.Voce,
            "store.ripara" =>
                _catalogo?.DottoreStore.UltimaRiparazione?.Voce,
            "ora.sincronizza" =>
                _catalogo?.DottoreOra.UltimaRiparazione?.Voce,
            "avvio.alleggerisci" =>
                _catalogo?.DottoreAvvioLento.UltimaRiparazione?.Voce,
            "lentezza.metti-da-parte" =>
                _catalogo?.DottoreLentezza.UltimaRiparazione?.Voce,
            "lentezza.piano" =>
                _catalogo?.DottoreLentezza.UltimaRiparazione?.Voce,
            "schermata-blu.torna-driver" =>
                _catalogo?.DottoreDriver.UltimaRiparazione?.Voce,
            "driver.rimetti-nel-computer" or "driver.da-windows-update" =>
                _catalogo?.DottoreDriver.UltimaRiparazione?.Voce,
            "windows-update.efi" =>
                _catalogo?.RiparazioneEfi.UltimaRiparazione?.Voce,
            "outlook.componente-spento" or "outlook.cache-rifatta" =>
                _catalogo?.DottoreOutlook.UltimaRiparazione?.Voce,
            "onedrive.sblocca" =>
                _catalogo?.DottoreOneDrive.UltimaRiparazione?.Voce,
            "sospensione.timer" =>
                _catalogo?.DottoreSospensione.UltimaRiparazione?.Voce,
            "microfono-webcam.ripara" =>
                _catalogo?.DottoreMicrofonoWebcam.UltimaRiparazione?.Voce,
            "processo.calma" =>
                _catalogo?.DottoreProcesso.UltimaRiparazione?.Voce,
            "rete.hosts-pulisci" or "rete.indirizzo-automatico" or
            "rete.proxy-togli" or "rete.dns-automatico" =>
                _catalogo?.DottoreRete.UltimaRiparazione?.Voce,
            _ => null,
        };

    /// <summary>Salva una copia del profilo.</summary>
    [RelayCommand]
    private Task SalvaCopiaProfilo() =>
        ApplicaGuaioAsync("profilo.salva-copia", Profilo, () => null);

    /// <summary>
    /// The command is created on first access and then reused. Null or empty paths are ignored, and
    /// Apri.Cartella's result goes to ApertaODetta along with the success sentence.
    /// </summary>
    public IRelayCommand<string> ApriCartellaProfiloCommand => _apriCartellaProfiloCommand ??= new RelayCommand<string>(cartella =>
    {
        if (string.IsNullOrEmpty(cartella))
            return;
        string? aperta = Apri.Cartella(cartella, false);
        StatusText = ApertaODetta(aperta,
            Loc.T("Aperta la cartella {0}.", "Opened the folder {0}.", cartella));
    });

    /// <summary>
    /// Outlook col "/safe": parte senza componenti aggiuntivi, si vede se e' un
    /// componente aggiuntivo a bloccare l'apertura.
    /// </summary>
    public IRelayCommand ApriOutlookProvvisorioCommand => _apriOutlookProvvisorioCommand ??= new RelayCommand(() =>
    {
        // Only the boolean from ComeUtente.Avvia decides which of the two messages is shown.
        bool ok = ComeUtente.Avvia("outlook.exe", "/safe", "", "open");
        StatusText = ok
        ? Loc.T("Outlook si apre senza componenti aggiuntivi.", "Outlook opens without add-ins.")
        : Loc.T("Outlook non si è aperto.", "Outlook didn't open.");
    });

    [RelayCommand]
    private void VediAvvio() =>
        _navigazione?.Navigate(typeof(StartupPage));

    [RelayCommand]
    private void ApriImpostazione(string? uri)
    {
        // A null or empty address is ignored and leaves StatusText unchanged.
        if (string.IsNullOrEmpty(uri))
            return;
        string? aperta = Apri.SchermataDiWindows(uri);
        StatusText = ApertaODetta(aperta,
                                  Loc.T("Aperta la pagina di Windows.", "Opened the Windows page."));
    }

    [RelayCommand] private Task RapportoBatteria() =>
        ApplicaGuaioAsync("batteria.rapporto", Batteria, () => null);

    /// <summary>
    /// Apre la barra laterale "Proietta" di Windows (come WIN+P), per scegliere
    /// come usare gli schermi.
    /// </summary>
    public IRelayCommand ProiettaCommand => _proiettaCommand ??= new RelayCommand(() =>
    {
        try
        {
            // Segna is called before launching and NonAperta in the catch, so a failed start also
            // reaches RitornoDaWindows. UseShellExecute lets the shell resolve the program name.
            RitornoDaWindows.Segna();
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("DisplaySwitch.exe") { UseShellExecute = true });
            StatusText = Loc.T("Aperto Proietta di Windows.", "Opened Windows Project.");
        }
        catch (Exception ex)
        {
            RitornoDaWindows.NonAperta();
            StatusText = MessaggioDiErrore.PerLUtente("schermi", "Proietta di Windows", ex);
        }
    });

    /// <summary>Pulizia disco di Windows (cleanmgr.exe).</summary>
    public IRelayCommand PuliziaDiscoWindowsCommand => _puliziaDiscoWindowsCommand ??= new RelayCommand(() =>
    {
        try
        {
            // Same Segna/NonAperta pairing as the Proietta command, here with only its own program
            // name and error wording.
            BraleTra.Services.Risoluzioni.RitornoDaWindows.Segna();
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("cleanmgr.exe") { UseShellExecute = true });
            StatusText = Loc.T("Aperta Pulizia disco di Windows.", "Opened Windows Disk Cleanup.");
        }
        catch (Exception ex)
        {
            BraleTra.Services.Risoluzioni.RitornoDaWindows.NonAperta();
            StatusText = MessaggioDiErrore.PerLUtente("pulizia", "Pulizia disco di Windows", ex);
        }
    });

    // ---- riavvio Esplora risorse ----

    [RelayCommand]
    private Task RiavviaEsplora() => ApplicaGuaioAsync(
        "esplora.riavvia", Esplora, () => VoceDellaCura("esplora.riavvia") ?? null);

    /// <summary>
    /// Shares the card with RiavviaEsplora; VoceDellaCura maps both keys to DottoreEsplora.
    /// </summary>
    [RelayCommand]
    private Task RicostruisciCacheEsplora() => ApplicaGuaioAsync(
        "esplora.cache", Esplora, () => VoceDellaCura("esplora.cache") ?? null);

    // ---- ricerca di Windows ----

    [RelayCommand]
    private Task RiparaRicerca() => ApplicaGuaioAsync(
        "ricerca.ripara", Ricerca, () => VoceDellaCura("ricerca.ripara") ?? null);

    /// <summary>
    /// Shares the card with RiparaRicerca; VoceDellaCura maps both keys to DottoreRicerca.
    /// </summary>
    [RelayCommand]
    private Task RicostruisciIndice() => ApplicaGuaioAsync(
        "ricerca.ricostruisci", Ricerca, () => VoceDellaCura("ricerca.ricostruisci") ?? null);

    // ---- Microsoft Store ----

    [RelayCommand]
    private Task RiparaStore() => ApplicaGuaioAsync(
        "store.ripara", Store, () => VoceDellaCura("store.ripara") ?? null);

    // ---- ora di sistema ----

    [RelayCommand]
    private Task SincronizzaOra() => ApplicaGuaioAsync(
        "ora.sincronizza", Ora, () => VoceDellaCura("ora.sincronizza") ?? null);

    public IRelayCommand ApriStoreCommand => _apriStoreCommand ??= new RelayCommand(() =>
    {
        // The Store opens through its URI scheme, via the same helper used for settings pages.
        string? aperta = Apri.SchermataDiWindows("ms-windows-store://home");
        StatusText = ApertaODetta(aperta,
                                   Loc.T("Aperto Microsoft Store.", "Opened Microsoft Store."));
    });

    public IRelayCommand ApriOraCommand => _apriOraCommand ??= new RelayCommand(() =>
    {
        string? aperta = Apri.SchermataDiWindows("ms-settings:dateandtime");
        StatusText = ApertaODetta(aperta,
                                  Loc.T("Aperte le impostazioni di data e ora di Windows.",
                                        "Opened the Windows date and time settings."));
    });

    public IRelayCommand ApriIndicizzazioneCommand => _apriIndicizzazioneCommand ??= new RelayCommand(() =>
    {
        string? aperta = Apri.SchermataDiWindows("ms-settings:cortana-windowssearch");
        StatusText = ApertaODetta(aperta,
                                  Loc.T("Aperte le impostazioni della ricerca di Windows.",
                                        "Opened the Windows Search settings."));
    });

    /// <summary>
    /// Manda alla voce di Avvio e processi indicata dal segnale. Senza voce non
    /// fa nulla.
    /// </summary>
    [RelayCommand]
    private void VaiAllaVoce(SegnaleVista? s)
    {
        // Signals without an entry are ignored. The static filter is set before navigating so it
        // is already in place when the page is reached.
        if (s == null || !s.HaVoce) return;
        AncoraDiNavigazione.Filtro = s.VoceDaCercare;
        _navigazione?.Navigate(typeof(AvvioEProcessiPage));
    }

    [RelayCommand]
    private void VediProcessi() =>
        _navigazione?.Navigate(typeof(AvvioEProcessiPage));

    [RelayCommand]
    private void VaiAPrestazioni()
    {
        // Tab index 0 is stored before navigating, as with the filter in VaiAllaVoce.
        SpeedUpPage.LinguettaDaAprire = 0;
        _navigazione?.Navigate(typeof(SpeedUpPage));
    }

    // ---- scheda DRIVER ----

    [RelayCommand]
    private void SitoDriverDottore()
    {
        // The pattern both tests the diagnosis type and names it. An empty manufacturer page
        // counts as no page and gives the explanatory message instead.
        if (Driver.Diagnosi is not DiagnosiDriver dr || dr.PaginaProduttore.Length == 0)
        {
            StatusText = Loc.T(
                "Per questi driver non c'è una pagina ufficiale sicura, quindi BraleTra non ne apre nessuna. Cosa cercare è indicato nella scheda.",
                "There is no reliable official page for these drivers, so BraleTra doesn't open one. The card shows what to look for.");
            return;
        }
        // The manufacturer address goes through the same helper used for Windows settings
        // addresses.
        string? aperta = Apri.SchermataDiWindows(dr.PaginaProduttore);
        StatusText = ApertaODetta(aperta, Loc.T(
            "Aperta la pagina del produttore: da lì si scarica il driver. BraleTra apre la pagina, non scarica e non installa.",
            "Opened the manufacturer's page: the driver can be downloaded from there. BraleTra opens the page; it doesn't download or install anything."));
    }
}
