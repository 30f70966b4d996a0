/*
 * Handles two diagnostic-page jobs: repairing a faulty program from its row, and re-reading
 * diagnostic tiles after a cure or on request. Repair plans off the UI thread, asks for
 * confirmation through the ChiediDiRiparare delegate or else through _motore, runs the plan, and
 * on success raises a "programmi" remeasure. Cure keys go into _cureInCoda, a list guarded by its
 * own lock, and SvuotaLaCodaDelleCure drains it in batches while IsBusy is false. TesserePerCure
 * turns a batch into tile keys, and an empty result means a full reload. A batch that finds the
 * view busy is put back at the front of the queue.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LibreHardwareMonitor.Hardware;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BraleTra.Helpers;
using BraleTra.Models;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

public partial class DiagnosticViewModel : ObservableObject
{
    /// <summary>
    /// Built on first access and kept in _riparaOReinstallaCommand, so every get returns the same
    /// command instance.
    /// </summary>
    public IAsyncRelayCommand<ProgrammaVista> RiparaOReinstallaCommand =>
        _riparaOReinstallaCommand ??= new AsyncRelayCommand<ProgrammaVista>(RiparaIlProgrammaAsync);

    /// <summary>Applica «Riparazione» sulla voce di Programs and Features di un
    /// programma difettoso — solo con conferma. Se non c'è una strada per
    /// ripararlo lo dice, e propone di cercarlo fra i programmi da
    /// disinstallare.</summary>
    internal async Task RiparaIlProgrammaAsync(ProgrammaVista? riga)
    {
        // StaCercando blocks a second repair on the same row while one is running. It is reset in
        // the finally block, so a failed run does not leave the row locked.
        if (riga is null || riga.StaCercando) return;
        riga.StaCercando = true;
        // Clears the uninstaller suggestion from a previous run, so the link only appears when
        // this run sets it again.
        riga.DaCercareInDisinstallazione = "";
        try
        {
            riga.EsitoAggiornamento = Loc.T("Ricerca del programma a cui appartiene…", "Looking for the program it belongs to…");
            // Lookup and planning run on a worker thread. ConfigureAwait(true) resumes on the
            // captured context, so the row properties below are set there.
            var piano = await Task.Run(() => RiparazioneDelProgramma.Pianifica(RiparazioneDelProgramma.Trova(ProgrammiInstallati(), riga.Percorso, riga.Prodotto, riga.Programma), null)).ConfigureAwait(true);
            // With no route (not installed, or no tool), the row only explains why. The program
            // name is offered for the uninstaller only when a program was found and it is not a
            // Store app, and that non-empty name is what lets ApriInDisinstallazioneCommand act.
            if (piano.Strada is RiparazioneDelProgramma.Strada.NonInstallato or RiparazioneDelProgramma.Strada.SenzaStrumento) { riga.EsitoAggiornamento = RiparazioneDelProgramma.FraseSenzaStrada(piano, riga.Titolo, riga.Produttore); if (piano.Programma is { EAppStore: false }) riga.DaCercareInDisinstallazione = piano.Programma.Name; return; }
            // Only the WindowsInstaller route counts as the msiexec case. Every other route that
            // reaches this line gets the "open the developer's tool" wording and button.
            bool msiexec = piano.Strada == RiparazioneDelProgramma.Strada.WindowsInstaller;
            // Il testo di conferma per l'utente: nessuna parola tecnica del MSI
            // (reinstallazione, installatore, MsiExec).
            var testo = msiexec ? Loc.T("BraleTra chiede a Windows di riparare {0}: Windows ricontrolla i suoi file, le sue impostazioni e i suoi collegamenti e rimette quelli che mancano. I tuoi dati non vengono toccati. Se {0} è aperto, chiudilo prima.", "BraleTra asks Windows to repair {0}: Windows checks its files, settings and shortcuts again and puts back the missing ones. Your data isn't touched. If {0} is open, close it first.", piano.Nome) : Loc.T("BraleTra apre lo strumento di {0}, quello del suo produttore: lì si sceglie “Ripara”. BraleTra lo apre soltanto; da lì in poi decidi tu.", "BraleTra opens the tool of {0}, the one from its developer: there you choose “Repair”. BraleTra only opens it; from there on you decide.", piano.Nome);
            var titoloDomanda = Loc.T("Riparazione di {0}", "Repair of {0}", piano.Nome);
            var pulsante = msiexec ? Loc.T("Ripara {0}", "Repair {0}", piano.Nome) : Loc.T("Apri lo strumento", "Open the tool");
            // The delegate wins when it is set. With no delegate and no _motore, chiesta is false
            // and the run ends as a cancel, so nothing runs without an explicit yes.
            bool chiesta = ChiediDiRiparare is not null
                ? ChiediDiRiparare(titoloDomanda, testo, pulsante)
                : _motore is not null && _motore.Conferma(titoloDomanda, testo, pulsante);
            if (!chiesta) { riga.EsitoAggiornamento = Loc.T("Annullato: non è stato toccato niente.", "Canceled: nothing was touched."); return; }
            riga.EsitoAggiornamento = msiexec ? Loc.T("Riparazione di {0} in corso…", "Repairing {0}…", piano.Nome) : Loc.T("Apertura dello strumento di {0}…", "Opening the tool of {0}…", piano.Nome);
            // Execution also runs off the UI thread, and its text replaces the progress message on
            // the row.
            var esito = await Task.Run(() => RiparazioneDelProgramma.Esegui(piano, riga.Produttore)).ConfigureAwait(true);
            riga.EsitoAggiornamento = esito.Testo;
            // Riuscita is a nullable bool. GetValueOrDefault treats null the same as false, so
            // only a confirmed success triggers the remeasure.
            if (esito.Riuscita.GetValueOrDefault())
                CureEventi.Rimisura("programmi");
        }
        catch (Exception ex) { riga.EsitoAggiornamento = MessaggioDiErrore.PerLUtente("diagnostica", "la riparazione del programma", ex); }
        finally { riga.StaCercando = false; }
    }

    /// <summary>Apre l'Uninstaller con il filtro sul programma segnalato — così
    /// si decide da lì, che sa tutto di disinstallazione e avanzi.</summary>
    public IRelayCommand<ProgrammaVista> ApriInDisinstallazioneCommand =>
        _apriInDisinstallazioneCommand ??= new RelayCommand<ProgrammaVista>(riga =>
        {
            // An empty string means no suggestion was set by the last repair attempt, so the
            // command does nothing.
            if (riga is null || riga.DaCercareInDisinstallazione.Length == 0) return;
            // The filter is stored before Navigate is called. If _navigazione is null, the filter
            // is still stored but no page change happens.
            AncoraDiNavigazione.Filtro = riga.DaCercareInDisinstallazione;
            _navigazione?.Navigate(typeof(Views.UninstallerPage));
        });

    /// <summary>Rilegge una sola tessera, indicata dalla sua chiave. Falso se
    /// la chiave non è nota o se un altro controllo è in corso.</summary>
    public async Task<bool> RileggiUnaAreaAsync(string chiave)
    {
        // Returns false without touching anything when there is no catalog or a full check is in
        // progress. This method does not set IsBusy itself.
        if (_catalogo is null || IsBusy) return false;
        if (LetturaDellaTessera(chiave) is not { } lettura) return false;
        // If LeggiGuaio throws, the finally still clears InControllo, but the exception reaches
        // the caller and the pill and board refresh below is skipped.
        lettura.Tessera.InControllo = true;
        try
        {
            await Task.Run(() => LeggiGuaio(lettura.Tessera, lettura.Rileva, lettura.Area));
        }
        finally
        {
            lettura.Tessera.InControllo = false;
        }
        // Refreshed after the flag is cleared, so the summaries see the new reading and a tile no
        // longer under check.
        AggiornaPastiglie();
        AggiornaQuadro();
        return true;
    }

    /// <summary>
    /// Windows Update counterpart of RileggiUnaAreaAsync. Unlike the single-tile version, a failure
    /// is logged and reported as false instead of propagating.
    /// </summary>
    public async Task<bool> RileggiWindowsUpdateAsync()
    {
        if (_catalogo is null || IsBusy) return false;
        WindowsUpdate.InControllo = true;
        try
        {
            await Task.Run(() => LeggiWindowsUpdateBlocco());
        }
        catch (Exception ex)
        {
            Log.Warn("diagnostica", "rilettura di Windows Update: " + ex.Message);
            return false;
        }
        finally
        {
            WindowsUpdate.InControllo = false;
        }
        AggiornaPastiglie();
        AggiornaQuadro();
        return true;
    }

    /// <summary>La tessera, il suo dottore e il nome dell'area per una chiave;
    /// null per una chiave sconosciuta.</summary>
    private (GuaioVista Tessera, Func<DiagnosiGuaio?> Rileva, string Area)? LetturaDellaTessera(string chiave) => chiave switch
    {
        "rete" => (Rete, () => _catalogo?.DottoreRete.Rileva(), "rete"),
        "connessione" => (Connessione, () => _catalogo?.DottoreConnessione.Rileva(), "connessione"),
        "usb" => (Usb, () => _catalogo?.DottoreUsb.Rileva(), "usb"),
        "bluetooth" => (Bluetooth, () => _catalogo?.DottoreBluetooth.Rileva(), "bluetooth"),
        "microfono-webcam" => (MicrofonoWebcam, () => _catalogo?.DottoreMicrofonoWebcam.Rileva(), "microfono/webcam"),
        "audio" => (Audio, () => _catalogo?.DottoreAudio.Rileva(), "audio"),
        "stampa" => (Stampa, () => _catalogo?.DottoreStampa.Rileva(), "stampa"),
        "store" => (Store, () => _catalogo?.DottoreStore.Rileva(), "store"),
        "programmi" => (Programmi, () => _catalogo?.DottoreApp.Rileva(), "programmi"),
        "schermata-blu" => (SchermataBlu, () => _catalogo?.DottoreSchermataBlu.Rileva(), "schermata blu"),
        "processo" => (Processo, () => _catalogo?.DottoreProcesso.Rileva(), "processo"),
        "profilo" => (Profilo, () => _catalogo?.DottoreProfilo.Rileva(), "profilo"),
        "spazio-nascosto" => (SpazioNascosto, () => _catalogo?.DottoreSpazioNascosto.Rileva(), "spazio nascosto"),
        "esplora" => (Esplora, () => _catalogo?.DottoreEsplora.Rileva(), "esplora"),
        "ricerca" => (Ricerca, () => _catalogo?.DottoreRicerca.Rileva(), "ricerca"),
        "ora" => (Ora, () => _catalogo?.DottoreOra.Rileva(), "ora"),
        "outlook" => (Outlook, () => _catalogo?.DottoreOutlook.Rileva(), "outlook"),
        "onedrive" => (OneDrive, () => _catalogo?.DottoreOneDrive.Rileva(), "onedrive"),
        "avvio-lento" => (AvvioLento, () => _catalogo?.DottoreAvvioLento.Rileva(), "avvio"),
        "lentezza" => (Lentezza, () => _catalogo?.DottoreLentezza.Rileva(), "lentezza"),
        "sospensione" => (Sospensione, () => _catalogo?.DottoreSospensione.Rileva(), "sospensione"),
        "batteria" => (Batteria, () => _catalogo?.DottoreBatteria.Rileva(), "batteria"),
        "video" => (Video, () => _catalogo?.DottoreVideo.Rileva(), "video"),
        "schermi" => (Schermi, () => _catalogo?.DottoreSchermi.Rileva(), "schermi"),
        "disco" => (Disco, () => _catalogo?.DottoreDisco.Rileva(), "disco"),
        "servizi" => (Servizi, () => _catalogo?.DottoreServizi.Rileva(), "servizi"),
        "driver" => (Driver, () => _catalogo?.DottoreDriver.Rileva(), "driver"),
        "ram" => (Memoria, () => _catalogo?.DottoreMemoria.Rileva(), "ram"),
        "wifi" => (Wifi, () => _catalogo?.DottoreWifi.Rileva(), "wifi"),
        "avvio-sospetto" => (AvvioSospetto, () => _catalogo?.DottoreAvvioSospetto.Rileva(), "avvio sospetto"),
        "certificati" => (Certificati, () => _catalogo?.DottoreCertificati.Rileva(), "certificati"),
        "sicurezza-windows" => (SicurezzaWindows, () => _catalogo?.DottoreSicurezzaWindows.Rileva(), "sicurezza windows"),
        "temperatura" => (Temperatura, () => _catalogo?.DottoreTemperatura.Rileva(), "temperatura"),
        _ => null,
    };

    /// <summary>
    /// Read under the same lock that guards every change to the queue, so the count is never taken
    /// halfway through an InsertRange or Clear.
    /// </summary>
    internal int CureInCoda
    {
        get
        {
            lock (_cureInCoda)
            {
                return _cureInCoda.Count;
            }
        }
    }

    /// <summary>Mette in coda la cura appena fatta e, se nessun controllo è in
    /// corso, rilegge subito le tessere che la riguardano.</summary>
    public async Task RileggiDopoCuraAsync(string? chiaveCura)
    {
        // Without a catalog the cure is not even queued.
        if (_catalogo is null) return;
        lock (_cureInCoda)
        {
            // A null key is stored as an empty string so the entry is kept. Which tiles it maps to
            // is decided by TesserePerCura.
            _cureInCoda.Add(chiaveCura ?? "");
        }
        // While a check runs, the key just stays queued for a later drain instead of starting a
        // second reading.
        if (IsBusy) return;
        await SvuotaLaCodaDelleCure();
    }

    /// <summary>
    /// Cheap early exit. The real guard against two drainers is the re-check of _svuotandoLaCoda
    /// inside SvuotaLaCodaDelleCure.
    /// </summary>
    private void AvviaLoSvuotamentoDellaCoda()
    {
        lock (_cureInCoda)
        {
            if (_cureInCoda.Count == 0 || _svuotandoLaCoda) return;
        }
        var dispatcher = Application.Current?.Dispatcher;
        // From a non-UI thread, the drain is posted to the dispatcher so IsBusy and tile
        // properties change on the UI thread. With no Application.Current, it runs directly on the
        // calling thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(() => _ = SvuotaLaCodaDelleCure()));
            return;
        }
        _ = SvuotaLaCodaDelleCure();
    }

    private async Task SvuotaLaCodaDelleCure()
    {
        lock (_cureInCoda)
        {
            // The flag, set under the lock, lets only one drain run at a time; a concurrent caller
            // returns at once.
            if (_svuotandoLaCoda) return;
            _svuotandoLaCoda = true;
        }
        try
        {
            // Loops because cures can arrive during the await. It stops when the queue is empty or
            // something else has set IsBusy.
            while (!IsBusy)
            {
                string[] chiavi;
                lock (_cureInCoda)
                {
                    if (_cureInCoda.Count == 0) return;
                    // Snapshot and clear happen in one locked step, so keys added during the
                    // reading go to the next round instead of being lost or read twice.
                    chiavi = _cureInCoda.ToArray();
                    _cureInCoda.Clear();
                }
                await RileggiLeTessereAsync(chiavi);
            }
        }
        finally
        {
            // Reset in finally, so an exception from a reading cannot leave the queue blocked for
            // good.
            lock (_cureInCoda)
            {
                _svuotandoLaCoda = false;
            }
        }
    }

    /// <summary>Le tessere da rileggere per un gruppo di cure, senza doppioni.
    /// Vuota se anche una sola cura non ha tessere: allora si rilegge tutto.</summary>
    internal static IReadOnlyList<string> TesserePerCure(IReadOnlyList<string> chiavi)
    {
        // Keeps first-seen order without duplicates. Example: a→[rete,usb] and b→[usb,wifi] give
        // [rete,usb,wifi]. If b→[] the result is empty even though a had tiles, which forces a
        // full reload.
        var tessere = new List<string>();
        foreach (var chiave in chiavi)
        {
            var perCura = TesserePerCura(chiave);
            if (perCura.Count == 0) return Array.Empty<string>();
            foreach (var tessera in perCura)
            {
                if (!tessere.Contains(tessera)) tessere.Add(tessera);
            }
        }
        return tessere;
    }

    private async Task RileggiLeTessereAsync(IReadOnlyList<string> chiaviCura)
    {
        if (_catalogo is null) return;
        // A batch taken while the view is busy goes back to the front, ahead of newer keys, so it
        // is not dropped.
        if (IsBusy)
        {
            lock (_cureInCoda)
            {
                _cureInCoda.InsertRange(0, chiaviCura);
            }
            return;
        }
        var tessere = TesserePerCure(chiaviCura);
        // An empty list means at least one cure has no known tiles, so everything is reloaded.
        // Failures in the follow-up controls are only logged.
        if (tessere.Count == 0)
        {
            await LoadAsync(false, false);
            if (_controlli is not null && Controlli.Count > 0)
            {
                try
                {
                    await LeggiControlliAsync();
                }
                catch (Exception ex)
                {
                    Log.Warn("diagnostica", "controlli dopo una cura senza scheda: " + ex.Message);
                }
            }
            return;
        }

        var letture = new List<(GuaioVista Tessera, Func<DiagnosiGuaio?> Rileva, string Area)>();
        bool windowsUpdate = false;
        foreach (var tessera in tessere)
        {
            // "windows-update" is not in LetturaDellaTessera's map, so it has its own flag.
            // Unknown tile keys are skipped silently.
            if (tessera == "windows-update")
            {
                windowsUpdate = true;
                WindowsUpdate.InControllo = true;
            }
            else if (LetturaDellaTessera(tessera) is { } trovata)
            {
                trovata.Tessera.InControllo = true;
                letture.Add(trovata);
            }
        }
        // Flags are set and summaries refreshed before IsBusy, so the page already shows which
        // tiles are being checked.
        AggiornaPastiglie();
        AggiornaQuadro();
        IsBusy = true;
        StatusText = Loc.T("Controllo in corso dopo la riparazione…", "Checking after the repair…");
        // Total steps = tiles plus one for Windows Update; 3 tiles with Windows Update gives 4,
        // matching the UnoFatto calls below.
        Avanzamento.Inizia(StatusText, letture.Count + (windowsUpdate ? 1 : 0));
        try
        {
            var lettura = Task.Run(() =>
            {
                foreach (var l in letture)
                {
                    LeggiGuaio(l.Tessera, l.Rileva, l.Area);
                    Avanzamento.UnoFatto(null);
                }
                // Conta with Tetto is called only when Windows Update is being re-read and at
                // least one cure belongs to the windows-update family, and always before the block
                // read.
                if (windowsUpdate && chiaviCura.Any(c => AggiornamentoDopoCura.FamigliaDi(c) == "windows-update"))
                    ConteggioWindowsUpdate.Conta(ConteggioWindowsUpdate.Tetto);
                if (windowsUpdate)
                {
                    LeggiWindowsUpdateBlocco();
                    Avanzamento.UnoFatto(null);
                }
            });
            // On timeout the reading task is not awaited and the method returns early. The finally
            // block still clears the flags, progress and IsBusy.
            if (!await LavoroLasciato.EntroAsync(lettura, TempoDelleLetture, "rilettura dopo la cura"))
            {
                DiLaLetturaScaduta();
                return;
            }
            // Awaiting the finished task rethrows any exception from the worker, so the catch
            // below turns it into the status message.
            await lettura;
            if (_controlli is not null && Controlli.Count > 0)
            {
                try
                {
                    await LeggiControlliAsync();
                }
                catch (Exception ex)
                {
                    Log.Warn("diagnostica", "controlli dopo la cura: " + ex.Message);
                }
            }
            StatusText = Loc.T("Stato aggiornato dopo la riparazione.", "Status updated after the repair.");
            DiLeLettureScadute();
        }
        catch (Exception ex)
        {
            StatusText = MessaggioDiErrore.PerLUtente("diagnostica", "il ricontrollo dopo la riparazione", ex);
        }
        finally
        {
            // Clears every flag this run set. WindowsUpdate is cleared unconditionally, and IsBusy
            // goes false before the final refresh, so the summaries reflect an idle page.
            foreach (var l in letture)
                l.Tessera.InControllo = false;
            WindowsUpdate.InControllo = false;
            Avanzamento.Finisci();
            IsBusy = false;
            AggiornaPastiglie();
            AggiornaQuadro();
        }
    }
}
