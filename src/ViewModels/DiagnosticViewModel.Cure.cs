/*
 * Runs the diagnostic page's repair-side commands: opening Windows screens, applying catalogue
 * repairs through an engine, undoing them, and keeping the latest outcome pinned at the top of the
 * card. A repair command checks that the page is free, looks up a key in `_catalogo`, and asks for
 * confirmation if the repair requires it. It then runs `_motore.Applica` with progress sent to
 * `Avanzamento`, and writes the result to `StatusText`, the card, the pinned banner and
 * `_cureInCoda`. `IsBusy` is the page-wide single-operation flag, and every `Avanzamento.Inizia`
 * is paired with `Finisci` in a `finally`. Undo works from the `VoceCura` remembered after a
 * repair and waits only a bounded time.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;
using BraleTra.Views;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace BraleTra.ViewModels;

public partial class DiagnosticViewModel
{
    [RelayCommand]
    private void UtilitaPianificazione()
    {
        // `SchermataDiWindows` returns a reason string. `ApertaODetta` treats an empty string as
        // "opened" and shows the success text; otherwise the reason replaces that text and is
        // pinned as a failure.
        var motivo = Apri.SchermataDiWindows(BraleTra.Services.ProcessRunner.ResolveSystemExe("taskschd.msc"));
        StatusText = ApertaODetta(motivo, Loc.T(
            "Aperta l’Utilità di pianificazione: le attività stanno nelle cartelle a sinistra. BraleTra non ne tocca nessuna.",
            "Task Scheduler opened: the tasks are in the folders on the left. BraleTra touches none of them."));
    }

    [RelayCommand]
    private void GestioneCertificati()
    {
        var motivo = Apri.SchermataDiWindows(BraleTra.Services.ProcessRunner.ResolveSystemExe("certmgr.msc"));
        StatusText = ApertaODetta(motivo, Loc.T(
            "Aperta la gestione dei certificati: quelli personali stanno in “Personale → Certificati”. Il rinnovo lo dà chi li ha rilasciati.",
            "Certificate manager opened: the personal ones are under “Personal → Certificates”. The renewal comes from whoever issued them."));
    }

    [RelayCommand]
    private async Task RapportoWifiAsync()
    {
        // Unlike the repairs, this returns silently when the catalogue is missing or the page is
        // busy, with no toast.
        if (_catalogo is null || IsBusy) return;
        IsBusy = true;
        Avanzamento.Inizia(Loc.T("Rapporto del Wi-Fi", "Wi-Fi report"));
        try
        {
            // The report runs on the thread pool so the page stays responsive, and each progress
            // line is forwarded to `Avanzamento`.
            var lavoro = Task.Run(() => _catalogo.DottoreWifi.SalvaRapporto(t => Avanzamento.Passo(t)));
            // If the report is not done within `TempoDelleLetture`, the method stops waiting and
            // reports the timeout. The `return` still runs the `finally`, so `IsBusy` is cleared.
            if (!await LavoroLasciato.EntroAsync(lavoro, TempoDelleLetture, "rapporto del Wi-Fi")) { DiLaLetturaScaduta(); return; }
            // Awaiting the finished task yields its result or rethrows its exception into the
            // catch below.
            var es = await lavoro;
            Wifi.Esito = es.Testo;
            StatusText = es.Testo;
            MostraEsitoInCima(Loc.T("Rapporto del Wi-Fi", "Wi-Fi report"), es.Riuscita, es.Testo);
        }
        catch (Exception ex)
        {
            StatusText = MessaggioDiErrore.PerLUtente("wifi", "il rapporto del Wi-Fi", ex);
            MostraEsitoInCima(Loc.T("Rapporto del Wi-Fi", "Wi-Fi report"), false, StatusText);
        }
        finally { Avanzamento.Finisci(); IsBusy = false; }
    }

    [RelayCommand]
    private void VediAndamentoDisco() => _navigazione?.Navigate(typeof(PrevisionePage));

    [RelayCommand]
    private void VediErrori() => _navigazione?.Navigate(typeof(EventLogPage));

    [RelayCommand]
    private void ImpostazioniApp()
    {
        var motivo = Apri.SchermataDiWindows("ms-settings:appsfeatures");
        StatusText = ApertaODetta(motivo, Loc.T(
            "Aperte le Impostazioni delle app di Windows.", "Opened the Windows app settings."));
    }

    [RelayCommand]
    private void SitoDriver()
    {
        // A site is available only when `Diagnosi` is a `DiagnosiVideo`. A null or any other type
        // gives an empty string and the fallback message.
        var occorrenza = (Video.Diagnosi as DiagnosiVideo)?.SitoDriver ?? "";
        if (occorrenza.Length == 0)
        {
            StatusText = Loc.T(
                "Produttore della scheda video non riconosciuto: cerca il driver sul sito del produttore del computer.",
                "Graphics card manufacturer not recognized: look for the driver on the computer manufacturer's site.");
            return;
        }
        // The manufacturer address goes through the same opener as the Windows screens, so a
        // failure to open is reported the same way.
        var motivo = Apri.SchermataDiWindows(occorrenza);
        StatusText = ApertaODetta(motivo, Loc.T(
            "Aperto il sito del produttore: da lì si scarica il driver per la scheda.",
            "Opened the manufacturer's site: the driver for your card can be downloaded from there."));
    }

    [RelayCommand]
    private void ApriBluetooth()
    {
        var motivo = Apri.SchermataDiWindows("ms-settings:bluetooth");
        StatusText = ApertaODetta(motivo, Loc.T(
            "Aperte le impostazioni Bluetooth di Windows.", "Opened the Windows Bluetooth settings."));
    }

    [RelayCommand]
    private Task ReteProfondoAsync() => ApplicaGuaioAsync("rete.profondo", Rete, () => _catalogo?.DottoreRete.UltimaRiparazione?.Voce);

    [RelayCommand]
    private Task RiattivaGuaioAsync(GuaioVista? v)
    {
        // A null row parameter does nothing.
        if (v is null) return Task.CompletedTask;
        // The repair key is built from the card's service name. Passing a null-returning
        // `voceDopo` makes `ApplicaGuaioAsync` fall back to searching the registry by key and
        // time.
        return v.ServizioDaRiattivare.Length != 0
            ? ApplicaGuaioAsync(ChiaviRisoluzione.Servizio("servizio.riattiva", v.ServizioDaRiattivare), v, () => null)
            : DiloETorna(Loc.T("Non si sa quale servizio riattivare: “Ricontrolla” rilegge la scheda.",
                               "It isn't known which service to re-enable: “Re-check” reads the card again."));
    }

    // Gestione dispositivi: dove gli adattatori e i driver non in regola si vedono a occhio, e dove li si toglie.
    [RelayCommand]
    private void GestioneDispositivi()
    {
        var motivo = Apri.SchermataDiWindows(BraleTra.Services.ProcessRunner.ResolveSystemExe("devmgmt.msc"));
        StatusText = ApertaODetta(motivo, Loc.T("Aperta Gestione dispositivi.", "Opened Device Manager."));
    }

    // ---- Perché si è mosso, in cima alla scheda: la riga si volta in fretta, qui resta ----

    // SEMPRE il riassunto dell'ULTIMO intervento.
    public string UltimoEsitoCura
    {
        get => _ultimoEsitoCura;
        private set
        {
            // `SetProperty` returns false when the value is unchanged, so the dependent visibility
            // properties are re-notified only on a real change.
            if (SetProperty(ref _ultimoEsitoCura, value))
            { OnPropertyChanged(nameof(HaUltimoEsitoCura));
              OnPropertyChanged(nameof(EsitoCuraRiuscitoVisibile));
              OnPropertyChanged(nameof(EsitoCuraNonRiuscitoVisibile)); }
        }
    }
    /// <summary>
    /// An empty summary hides both banners. With text "x" and `UltimaCuraRiuscita` false, only
    /// `EsitoCuraNonRiuscitoVisibile` is true.
    /// </summary>
    public bool HaUltimoEsitoCura => UltimoEsitoCura.Length > 0;
    public bool EsitoCuraRiuscitoVisibile => HaUltimoEsitoCura && UltimaCuraRiuscita;
    public bool EsitoCuraNonRiuscitoVisibile => HaUltimoEsitoCura && !UltimaCuraRiuscita;
    public bool UltimaCuraRiuscita { get => _ultimaCuraRiuscita;
        // The success flag affects only the two visibility properties, not `HaUltimoEsitoCura`, so
        // only those are re-notified.
        private set { if (SetProperty(ref _ultimaCuraRiuscita, value))
            { OnPropertyChanged(nameof(EsitoCuraRiuscitoVisibile));
              OnPropertyChanged(nameof(EsitoCuraNonRiuscitoVisibile)); } } }
    public string UltimaSchedaCurata { get => _ultimaSchedaCurata; private set => SetProperty(ref _ultimaSchedaCurata, value); }

    private void MostraEsitoInCima(string titolo, bool riuscita, string testo)
    {
        // Nulls become empty strings, because `HaUltimoEsitoCura` reads `UltimoEsitoCura.Length`.
        UltimaSchedaCurata = titolo ?? "";
        UltimaCuraRiuscita = riuscita;
        UltimoEsitoCura = testo ?? "";
    }

    // Quando Windows non apre niente non c'è niente da guardare: il motivo resta in cima.
    private string ApertaODetta(string motivo, string aperta)
    {
        // An empty reason means Windows opened the screen; any other reason is both pinned as a
        // failure and returned for the status line.
        if (motivo.Length == 0) return aperta;
        MostraEsitoInCima(Loc.T("Non si è aperta", "It didn't open"), false, motivo);
        return motivo;
    }

    private void MettiInCoda(string chiave)
    { lock (_cureInCoda) { _cureInCoda.Add(chiave ?? ""); } }

    // L'annullamento può aspettare un servizio che non risponde: non può tenere ferma la pagina per un
    // tempo che dipende da tutto.
    private async Task<EsitoCura> AnnullaEntroIlTempoAsync(VoceCura voce)
    {
        // Callers check `_catalogo` for null before calling, which is what the null-forgiving
        // operator relies on.
        var lavoro = Task.Run(() => _catalogo!.Annulla(voce));
        // If the undo finishes in time, its result is returned, or its exception propagates to the
        // caller's catch. Otherwise a failed `EsitoCura` is returned and the undo task is not
        // waited for any further.
        if (await LavoroLasciato.EntroAsync(lavoro, TempoDelleLetture, "annullamento di " + voce.Chiave)) return await lavoro;
        return new EsitoCura { Riuscita = false, Testo = Loc.T(
            "L'annullamento non ha finito in tempo: può essere ancora al lavoro, oppure Windows non risponde. Premi Ricontrolla fra qualche minuto.",
            "The undo didn't finish in time: it may still be working, or Windows isn't answering. Press Re-check in a few minutes.") };
    }

    // La cura: stessa procedura di sempre (conferma, avanzamento, riepilogo), e in più il riassunto in cima.
    private async Task ApplicaGuaioAsync(string chiave, GuaioVista vista, Func<VoceCura?> voceDopo)
    {
        // `NonSiPuoAdesso` tells the user about a missing catalogue, a missing engine or a busy
        // page. The direct null tests after it narrow the two fields for the code below.
        if (NonSiPuoAdesso() || _catalogo is null || _motore is null) return;
        var r = _catalogo.Trova(chiave);
        if (r is null) { DiCheNonCe(chiave); return; }
        if (r.ChiedeConferma)
        {
            // The confirmation text is built on the thread pool. If there is no `Pulsante`, the
            // button label falls back to the title. A refusal returns before `IsBusy` is set, so
            // there is nothing to clean up.
            var testo = await Task.Run(r.TestoDellaConferma);
            if (!_motore.Conferma(r.Titolo, testo, r.Pulsante.Length > 0 ? r.Pulsante : r.Titolo)) { StatusText = Loc.T("Annullato: non è stato toccato niente.", "Canceled: nothing was touched."); return; }
        }

        IsBusy = true;
        Avanzamento.Inizia(r.Titolo);
        StatusText = r.Titolo + "…";
        // The start time is taken before the repair so that `VoceScrittaDopo` can recognise an
        // entry the repair writes.
        var inizio = DateTime.Now;
        try
        {
            var es = await _motore.Applica(r, t => Avanzamento.Passo(t), true, false);
            // On cancellation, the card's result, its last entry and the queue are left untouched.
            // The banner is set only when the engine supplied a text.
            if (es.Stato == StatoEsito.Annullata) { StatusText = es.Testo.Length > 0 ? es.Testo : Loc.T("Annullato: non è stato toccato niente.", "Canceled: nothing was touched."); if (es.Testo.Length > 0) MostraEsitoInCima(r.Titolo, false, es.Testo); return; }
            StatusText = es.Testo;
            vista.Esito = es.Testo;
            // `voceDopo` is tried first and the time-based registry search second. The resulting
            // entry is what `AnnullaGuaioAsync` later undoes.
            vista.UltimaVoce = voceDopo() ?? VoceScrittaDopo(chiave, inizio);
            // Only the `Lentezza` card instance, and only on `Riuscita`, reports the repair to the
            // slowness doctor; `ReferenceEquals` compares identity.
            if (ReferenceEquals(vista, Lentezza) && es.Stato == StatoEsito.Riuscita)
                _catalogo.DottoreLentezza.SegnaRiparazione(chiave);
            // Any state other than `Riuscita` is shown with the non-success banner.
            MostraEsitoInCima(r.Titolo, es.Stato == StatoEsito.Riuscita, es.Testo);
            // Every outcome that was not cancelled is queued, failures included.
            MettiInCoda(chiave);
        }
        catch (Exception ex) { StatusText = MessaggioDiErrore.PerLUtente("diagnostica", "la riparazione", ex); MostraEsitoInCima(r.Titolo, false, StatusText); }
        finally { Avanzamento.Finisci(); IsBusy = false; }
    }

    private bool NonSiPuoAdesso()
    {
        // A missing catalogue or engine sets the status and shows a warning toast. A busy page
        // shows only an info toast and leaves `StatusText` as it was.
        if (_catalogo is null || _motore is null)
        {
            StatusText = Loc.T("Le riparazioni non sono disponibili in questo momento.",
                               "Repairs aren't available right now.");
            Toast.Show(StatusText, ToastKind.Warning);
            return true;
        }
        if (IsBusy)
        {
            Toast.Show(Loc.T("BraleTra sta già lavorando su questa pagina. Riprova fra un momento.",
                             "BraleTra is already working on this page: try again in a moment."), ToastKind.Info);
            return true;
        }
        return false;
    }

    private void DiCheNonCe(string chiave)
    {
        Log.Warn("diagnostica", "cura non trovata nel catalogo: " + chiave);
        StatusText = Loc.T("Questa riparazione non è disponibile su questo computer.",
                           "This repair isn't available on this computer.");
        Toast.Show(StatusText, ToastKind.Warning);
    }

    // La voce del Registro che questa cura ha scritto poco fa, se c'è.
    private VoceCura? VoceScrittaDopo(string chiave, DateTime dopo)
    {
        try
        {
            // Keeps entries whose key matches ignoring case and whose `Quando` is no more than one
            // second before the start, then takes the newest. For example, a start at 10:00:05.400
            // accepts entries from 10:00:04.400 on. A null catalogue or registry yields null, and
            // a read error is logged and also yields null.
            return _catalogo?.Registro?.Elenco()
                       .Where(v => string.Equals(v.Chiave, chiave, StringComparison.OrdinalIgnoreCase) && v.Quando >= dopo.AddSeconds(-1))
                       .OrderByDescending(v => v.Quando).FirstOrDefault();
        }
        catch (Exception ex) { Log.Warn("diagnostica", "voce della cura non letta: " + ex.Message); return null; }
    }

    /// <summary>
    /// Returns a completed task so the message branch fits a `Task`-returning command expression.
    /// </summary>
    private Task DiloETorna(string frase)
    {
        StatusText = frase;
        Toast.Show(frase, ToastKind.Info);
        return Task.CompletedTask;
    }

    // Quello che una riparazione lascia: la modifica parte da ciò che c'è, l'annullamento torna com'era
    [RelayCommand]
    private async Task AnnullaGuaioAsync(GuaioVista? vista)
    {
        var voce = vista?.UltimaVoce;
        // The undo is offered only for a remembered entry marked `Annullabile`, and only while
        // nothing else is running; otherwise the method does nothing and tells the user nothing.
        if (vista is null || voce is null || !voce.Annullabile || _catalogo is null || IsBusy) return;
        // `voce.Cosa` is inserted at `{0}`, so the dialog names what will be restored.
        if (!DangerGate.Confirm(Loc.T("Annullare la riparazione?", "Undo the repair?"),
                Loc.T("Quello che la riparazione ha cambiato torna com'era: {0}. Pochi secondi.",
                      "What the repair changed goes back as it was: {0}. A few seconds.", voce.Cosa),
                true, Loc.T("Rimetti com'era", "Put it back"), Loc.T("Lascia com'è", "Leave it")))
            return;

        IsBusy = true;
        Avanzamento.Inizia(Loc.T("BraleTra annulla la riparazione…", "Undoing the repair…"));
        try
        {
            // Timed undo: a hung service ends as a failed result instead of keeping the page busy
            // indefinitely.
            var es = await AnnullaEntroIlTempoAsync(voce);
            StatusText = es.Testo;
            vista.Esito = es.Testo;
            MostraEsitoInCima(Loc.T("Annullamento", "Undo"), es.Riuscita, es.Testo);
            // The entry's own key is queued, not a key passed in by the caller.
            MettiInCoda(voce.Chiave);
        }
        catch (Exception ex)
        {
            StatusText = MessaggioDiErrore.PerLUtente("diagnostica", "l'annullamento", ex);
            MostraEsitoInCima(Loc.T("Annullamento", "Undo"), false, StatusText);
        }
        finally
        {
            Avanzamento.Finisci();
            IsBusy = false;
            vista.UltimaVoce = vista.UltimaVoce;
        }
    }

    [RelayCommand]
    private void OpenPrinterPanel()
    {
        // The service returns a reason string, handled exactly like `Apri`'s: empty means the
        // panel opened.
        var motivo = _service.OpenPrinterPanel();
        StatusText = ApertaODetta(motivo, Loc.T(
            "Aperte le impostazioni delle stampanti di Windows.", "Opened the Windows printer settings."));
    }

    [RelayCommand]
    private Task ResetNetworkAsync() => ApplicaGuaioAsync("rete.ripristina", Rete, () => _catalogo?.DottoreRete.UltimaRiparazione?.Voce);

    [RelayCommand]
    private void OpenNetworkSettings()
    {
        var motivo = _service.OpenNetworkSettings();
        StatusText = ApertaODetta(motivo, Loc.T(
            "Aperte le impostazioni di rete di Windows.", "Opened the Windows network settings."));
    }

    [RelayCommand]
    private Task RestartAudioAsync() => ApplicaGuaioAsync("audio.ripara", Audio, () => _catalogo?.DottoreAudio.UltimaRiparazione?.Voce);

    [RelayCommand]
    private void OpenSoundSettings()
    {
        var motivo = _service.OpenSoundSettings();
        StatusText = ApertaODetta(motivo, Loc.T(
            "Aperte le impostazioni dell'audio di Windows.", "Opened the Windows sound settings."));
    }

    [RelayCommand]
    private Task ResetWindowsUpdateAsync() => ResetWindowsUpdateAsync("windows-update.ripristina");

    [RelayCommand]
    private Task ResetProfondoWindowsUpdateAsync() => ResetWindowsUpdateAsync("windows-update.profondo");

    /// <summary>
    /// Mirrors `ApplicaGuaioAsync`, except the outcome goes to `WuEsitoRiparazione` and
    /// `_wuUltimaVoce` instead of a card. The `finally` re-notifies `WuAnnullabile` on every exit,
    /// cancellation included.
    /// </summary>
    private async Task ResetWindowsUpdateAsync(string chiave)
    {
        if (NonSiPuoAdesso() || _catalogo is null || _motore is null) return;
        var r = _catalogo.Trova(chiave);
        if (r is null) { DiCheNonCe(chiave); return; }
        if (r.ChiedeConferma)
        {
            var testo = await Task.Run(r.TestoDellaConferma);
            if (!_motore.Conferma(r.Titolo, testo, r.Pulsante.Length > 0 ? r.Pulsante : r.Titolo)) { StatusText = Loc.T("Annullato: non è stato toccato niente.", "Canceled: nothing was touched."); return; }
        }

        IsBusy = true;
        Avanzamento.Inizia(r.Titolo);
        StatusText = r.Titolo + "…";
        try
        {
            var es = await _motore.Applica(r, t => Avanzamento.Passo(t), true, false);
            if (es.Stato == StatoEsito.Annullata) { StatusText = es.Testo.Length > 0 ? es.Testo : Loc.T("Annullato: non è stato toccato niente.", "Canceled: nothing was touched."); if (es.Testo.Length > 0) MostraEsitoInCima(r.Titolo, false, es.Testo); return; }
            StatusText = es.Testo;
            WuEsitoRiparazione = es.Testo;
            // The undoable entry comes only from the Windows Update doctor's last repair; if it is
            // null, `AnnullaWindowsUpdateAsync` does nothing.
            _wuUltimaVoce = _catalogo.DottoreWindowsUpdate.UltimaRiparazione?.Voce;
            // The banner shows success based on `Verificata`, not on `Stato` being `Riuscita`.
            MostraEsitoInCima(r.Titolo, es.Verificata, es.Testo);
            MettiInCoda(chiave);
        }
        catch (Exception ex) { StatusText = MessaggioDiErrore.PerLUtente("diagnostica", "la riparazione", ex); MostraEsitoInCima(r.Titolo, false, StatusText); }
        finally { Avanzamento.Finisci(); IsBusy = false; OnPropertyChanged(nameof(WuAnnullabile)); }
    }

    [RelayCommand]
    private async Task StrumentoWindowsUpdateAsync()
    {
        // This command asks no confirmation, never sets `IsBusy` and starts no progress; it calls
        // the engine with its default arguments.
        if (NonSiPuoAdesso() || _catalogo is null || _motore is null) return;
        var r = _catalogo.Trova("windows-update.strumento");
        if (r is null) { DiCheNonCe("windows-update.strumento"); return; }
        try
        {
            var es = await _motore.Applica(r);
            StatusText = es.Testo;
            // An empty text leaves the pinned banner as it was.
            if (es.Testo.Length > 0) MostraEsitoInCima(r.Titolo, es.Verificata, es.Testo);
        }
        catch (Exception ex)
        {
            StatusText = MessaggioDiErrore.PerLUtente("diagnostica", "lo strumento di Windows Update", ex);
            MostraEsitoInCima(r.Titolo, false, StatusText);
        }
    }

    [RelayCommand]
    private async Task AnnullaWindowsUpdateAsync()
    {
        var voce = _wuUltimaVoce;
        if (voce is null || !voce.Annullabile || _catalogo is null || IsBusy) return;
        // A `Ripristino` of "windows-update-profondo" selects the longer description, which also
        // mentions restoring the saved settings.
        bool profondo = voce.Ripristino == "windows-update-profondo";
        var testo = profondo
            ? Loc.T("Le cartelle messe da parte tornano al loro posto (la cache ricostruita nel frattempo viene tolta: è nuova, senza niente di personale); le impostazioni di Windows salvate prima della riparazione vengono rimesse com'erano. I servizi vengono fermati e riavviati. Pochi secondi.",
                    "The folders set aside go back in place (the cache rebuilt in the meantime is removed: it's fresh, with nothing personal); the Windows settings saved before the repair are put back as they were. The services are stopped and restarted. A few seconds.")
            : Loc.T("Le cartelle messe da parte tornano al loro posto; la cache che Windows ha ricostruito nel frattempo viene tolta (è una cache nuova, senza niente di personale). I servizi vengono fermati e riavviati. Pochi secondi.",
                    "The folders set aside go back in place; the cache Windows rebuilt in the meantime is removed (it's a fresh cache, with nothing personal). The services are stopped and restarted. A few seconds.");
        if (!DangerGate.Confirm(Loc.T("Annullare la riparazione di Windows Update?", "Undo the Windows Update repair?"),
                testo, true, Loc.T("Rimetti com'era", "Put it back"), Loc.T("Lascia com'è", "Leave it")))
            return;

        IsBusy = true;
        Avanzamento.Inizia(Loc.T("BraleTra annulla la riparazione di Windows Update…", "Undoing the Windows Update repair…"));
        try
        {
            var es = await AnnullaEntroIlTempoAsync(voce);
            StatusText = es.Testo;
            // The undo result replaces the repair text in `WuEsitoRiparazione`, and the `finally`
            // below refreshes `WuAnnullabile`.
            WuEsitoRiparazione = es.Testo;
            MostraEsitoInCima(Loc.T("Annullamento", "Undo"), es.Riuscita, es.Testo);
            MettiInCoda(voce.Chiave);
        }
        catch (Exception ex)
        {
            StatusText = MessaggioDiErrore.PerLUtente("diagnostica", "l'annullamento di Windows Update", ex);
            MostraEsitoInCima(Loc.T("Annullamento", "Undo"), false, StatusText);
        }
        finally { Avanzamento.Finisci(); IsBusy = false; OnPropertyChanged(nameof(WuAnnullabile)); }
    }

    [RelayCommand]
    private void LiberaSpazio() => _navigazione?.Navigate(typeof(PuliziaPage));

    [RelayCommand]
    private async Task RisolviControlloAsync(VoceControllo? v)
    {
        // Rows are guarded by their own `InLavorazione` flag and `IsBusy` is not checked, so a row
        // can start while page-wide work is running. A second click on the same row is ignored.
        if (v is null || _catalogo is null || _motore is null || v.InLavorazione) return;
        var r = _catalogo.Trova(v.Risoluzione);
        // An unknown key returns silently here, without the log entry and toast that `DiCheNonCe`
        // gives.
        if (r is null) return;
        v.InLavorazione = true;
        try
        {
            // Progress goes to the shared `Avanzamento`, even though no `Inizia` is called for row
            // work.
            var es = await _motore.Applica(r, riga => Avanzamento.Passo(riga));
            if (es.Stato == StatoEsito.Annullata)
            {
                StatusText = es.Testo.Length > 0 ? es.Testo : Loc.T("Annullato: non è stato toccato niente.", "Canceled: nothing was touched.");
                // On cancellation, the row shows the result only when the engine gave a text.
                if (es.Testo.Length > 0) EsitoNellaRiga(v, es);
                return;
            }
            EsitoNellaRiga(v, es);
            StatusText = es.Testo;
        }
        catch (Exception ex)
        {
            StatusText = MessaggioDiErrore.PerLUtente("diagnostica", "la riparazione", ex);
            // Exceptions are pinned at the top of the page, while normal results are shown in the
            // row.
            MostraEsitoInCima(r.Titolo, false, StatusText);
        }
        finally
        {
            v.InLavorazione = false;
            // `Finisci` is skipped while a page-wide operation is running, so that operation's
            // progress stays open.
            if (!IsBusy) Avanzamento.Finisci();
        }
    }
}
