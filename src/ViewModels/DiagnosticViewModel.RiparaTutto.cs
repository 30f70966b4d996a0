/*
 * Drives "Repair all" and the counters around it. Problems are built from the doctors' measures
 * plus the current checks and handed to the emergency coordinator. The flow waits for any reading
 * in progress, reads the checks if there are none, repairs, then re-reads everything and shows the
 * final moment. Busy state, status text and progress are shared with the other parts of the view
 * model, which is why every path clears IsBusy and finishes progress. It also covers undoing
 * repairs, re-enabling Windows Update and carrying failed outcomes across a re-read.
 */
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

public partial class DiagnosticViewModel
{
    /// <summary>
    /// Only new rows that have a resolution are considered. Each one takes the outcome text of the
    /// first old row with the same Area and Titolo whose outcome is non-empty and not successful.
    /// This keeps a failed attempt visible after a re-read, while successful outcomes are not
    /// carried over.
    /// </summary>
    internal static void PortaGliEsiti(System.Collections.Generic.IEnumerable<VoceControllo> vecchie,
        System.Collections.Generic.IEnumerable<VoceControllo> nuove)
    {
        foreach (var n in nuove)
        {
            if (n.Risoluzione.Length == 0) continue;
            var c = System.Linq.Enumerable.FirstOrDefault(vecchie,
                x => x.Area == n.Area && x.Titolo == n.Titolo
                     && x.EsitoCura.Length > 0 && !x.Riuscita);
            if (c != null) n.EsitoCura = c.EsitoCura;
        }
    }

    /// <summary>
    /// The verified flag decides Riuscita, and PortaGliEsiti later uses it to choose which outcomes
    /// survive a re-read.
    /// </summary>
    internal static void EsitoNellaRiga(VoceControllo v, EsitoRisoluzione esito)
    {
        v.Riuscita = esito.Verificata;
        v.EsitoCura = esito.Testo;
    }

    public IAsyncRelayCommand RiparaTuttoCommand =>
        _riparaTuttoCommand ??= new AsyncRelayCommand(RiparaTuttoAsync);

    /// <summary>
    /// Both the emergency view and the checks must exist; RiparaTuttoAttivo also requires that no
    /// emergency is running.
    /// </summary>
    public bool RiparaTuttoPossibile => _emergenza != null && _controlli != null;

    // Il pulsante resta premibile anche col sistema a posto: il comando aspetta
    // la lettura in corso, o legge da sé i controlli se non ce ne sono, e
    // risponde col resoconto vero.

    public bool RiparaTuttoAttivo => RiparaTuttoPossibile && !Emergenza.InCorso;

    /// <summary>
    /// Reads the same badge as the repairs hub. It returns the number as text, for example "3", and
    /// an empty string when the badge is off or shows zero.
    /// </summary>
    public string ContatoreGuai
    {
        get
        {
            var badge = SaluteCorrente.BadgeDellaVoce("RiparazioniHubPage", null);
            return badge.Acceso && badge.Numero > 0 ? badge.Numero.ToString() : "";
        }
    }

    /// <summary>
    /// Maps the badge type to a display level: "problema" becomes "sistema", "numero" becomes
    /// "guarda", and any other type gives an empty string.
    /// </summary>
    public string LivelloContatoreGuai => SaluteCorrente.BadgeDellaVoce("RiparazioniHubPage", null).Tipo switch
    {
        "problema" => "sistema",
        "numero" => "guarda",
        _ => ""
    };

    /// <summary>
    /// Counts only the views marked NelConto; zero returns an empty string so no count is shown.
    /// </summary>
    internal static string ContatoreDelleAree(IReadOnlyList<GuaioVista> viste)
    {
        var quante = viste.Count(v => v.NelConto);
        return quante > 0 ? quante.ToString() : "";
    }

    /// <summary>
    /// Each as cast yields null when a doctor has no diagnosis yet or one of another type.
    /// </summary>
    internal MisureControllo MisureDeiDottori() => new()
    {
        WindowsUpdate = WindowsUpdate.Diagnosi as DiagnosiWindowsUpdate,
        Rete = Rete.Diagnosi as DiagnosiRete,
        Audio = Audio.Diagnosi as DiagnosiAudio,
        Stampa = Stampa.Diagnosi as DiagnosiStampa,
        Usb = Usb.Diagnosi as DiagnosiUsb,
        Bluetooth = Bluetooth.Diagnosi as DiagnosiBluetooth,
        Video = Video.Diagnosi as DiagnosiVideo,
        Temperatura = Temperatura.Diagnosi as DiagnosiTemperatura,
        App = Programmi.Diagnosi as DiagnosiApp,
        SchermataBlu = SchermataBlu.Diagnosi as DiagnosiSchermataBlu,
        Esplora = Esplora.Diagnosi as DiagnosiEsplora,
        Ricerca = Ricerca.Diagnosi as DiagnosiRicerca,
        Store = Store.Diagnosi as DiagnosiStore,
        Ora = Ora.Diagnosi as DiagnosiOra,
        AvvioLento = AvvioLento.Diagnosi as DiagnosiAvvioLento,
        Sospensione = Sospensione.Diagnosi as DiagnosiSospensione,
        Profilo = Profilo.Diagnosi as DiagnosiProfilo,
        SpazioNascosto = SpazioNascosto.Diagnosi as DiagnosiSpazioNascosto,
        MicrofonoWebcam = MicrofonoWebcam.Diagnosi as DiagnosiMicrofonoWebcam,
        Connessione = Connessione.Diagnosi as DiagnosiConnessione,
        Processo = Processo.Diagnosi as DiagnosiProcesso,
        Batteria = Batteria.Diagnosi as DiagnosiBatteria,
        Schermi = Schermi.Diagnosi as DiagnosiSchermi,
        Lentezza = Lentezza.Diagnosi as DiagnosiLentezza,
        Servizi = Servizi.Diagnosi as DiagnosiServizi
    };

    private void RinfrescaIlResto()
    {
        // Skipped while busy, because RiparaTuttoAsync calls it again after clearing IsBusy.
        if (_coordinatore == null || IsBusy) return;
        _coordinatore.RinfrescaIlResto(ProblemiPerRiparaTutto(),
            ContoDelleCose.ContaLaVoce("RiparazioniHubPage", SaluteCorrente.Cose,
                SaluteCorrente.Nascoste, SaluteCorrente.Informazioni));
    }

    internal List<ProblemaRilevato> ProblemiPerRiparaTutto() =>
        CoordinatoreEmergenza.DaiControlli(
            ControlloQuadro.RigheDeiDottori(MisureDeiDottori()).Concat(Controlli));

    private async Task RiparaTuttoAsync()
    {
        if (_coordinatore == null || Emergenza.InCorso) return;

        if (IsBusy)
        {
            StatusText = Loc.T("Ripara tutto parte appena finisce la lettura in corso…",
                "Repair all starts as soon as the current reading ends…");
            // Polls at most 1200 times every 250 ms, about five minutes, then gives up silently if
            // the reading is still running.
            for (var giro = 0; giro < 1200 && IsBusy; giro++)
                await Task.Delay(250);
            if (IsBusy) return;
        }

        // An error while reading is shown to the user, but the repair still proceeds with whatever
        // problems can be built.
        if (Controlli.Count == 0)
        {
            IsBusy = true;
            StatusText = Loc.T("Lettura dei controlli in corso…", "Reading the checks…");
            Avanzamento.Inizia(StatusText, 0);
            try
            {
                await LeggiControlliAsync();
            }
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

        // The starting score is passed as -1 when there is none yet, and the returned round is
        // later handed to MostraAsync.
        var giroDelFinale = Emergenza.Finale.Comincia(
            SaluteCorrente.CeUnPunteggio ? SaluteCorrente.Punteggio : -1);
        var resoconto = await RiparaOraConIlFinaleAsync(_coordinatore);
        // A missing or canceled report hides the finale and skips the re-read entirely.
        if (resoconto == null || resoconto.Annullato)
        {
            Emergenza.Finale.Nascondi(Emergenza.Voci);
            return;
        }

        // A reading may have started during the repair; after the same five-minute wait the method
        // takes over IsBusy regardless.
        for (var giro = 0; giro < 1200 && IsBusy; giro++)
            await Task.Delay(250).ConfigureAwait(true);

        IsBusy = true;
        StatusText = Loc.T("Controllo in corso dopo la riparazione…", "Checking after the repair…");
        Avanzamento.Inizia(StatusText, 0);
        try
        {
            // The two re-reads are independent: a failure in one is only logged and does not stop
            // the other.
            try
            {
                await LoadCoreAsync();
            }
            catch (Exception ex)
            {
                Log.Warn("emergenza", "rilettura dopo Ripara tutto: " + ex.Message);
            }
            try
            {
                await LeggiControlliAsync();
            }
            catch (Exception ex)
            {
                Log.Warn("emergenza", "rilettura controlli: " + ex.Message);
            }
        }
        finally
        {
            Avanzamento.Finisci();
            IsBusy = false;
            // The report summary replaces any status text left by the re-reads, and
            // RinfrescaIlResto runs only after IsBusy is false so that its busy check lets it
            // through.
            StatusText = resoconto.Riepilogo;
            RinfrescaIlResto();
        }

        // The final moment is not awaited; its task is handed to LavoroLasciato.Osserva with a
        // label, and MostraAsync takes the re-measure and the current score as callbacks.
        LavoroLasciato.Osserva(
            Emergenza.Finale.MostraAsync(giroDelFinale, Emergenza.Voci, MisuraDopoLaRicontrollataAsync,
                () => SaluteCorrente.Punteggio, Task.Delay, Movimento.Attive),
            "momento finale di Ripara tutto");
    }

    /// <summary>
    /// On any exception the finale started by the caller is hidden before rethrowing, so it does
    /// not stay on screen.
    /// </summary>
    private async Task<ResocontoEmergenza?> RiparaOraConIlFinaleAsync(CoordinatoreEmergenza coordinatore)
    {
        try
        {
            return await coordinatore.RiparaOra(ProblemiPerRiparaTutto(),
                riga => StatusText = riga,
                Loc.T("Ripara tutto", "Repair all")).ConfigureAwait(true);
        }
        catch
        {
            Emergenza.Finale.Nascondi(Emergenza.Voci);
            throw;
        }
    }

    private static async Task<bool> MisuraDopoLaRicontrollataAsync()
    {
        // Se il cruscotto sta già misurando si lascia finire quella misura,
        // poi se ne prende una nuova.
        var cruscotto = App.Services?.GetService(typeof(DashboardViewModel)) as DashboardViewModel;
        if (cruscotto is { StaMisurando: true })
            await SaluteCorrente.RimisuraAdesso(FinaleRiparaTutto.AttesaMisura).ConfigureAwait(true);
        // Only the result of this last measurement is returned.
        return await SaluteCorrente.RimisuraAdesso(FinaleRiparaTutto.AttesaMisura).ConfigureAwait(true);
    }

    /// <summary>
    /// The checks are re-read only when at least one repair was actually undone; otherwise the view
    /// is left as is.
    /// </summary>
    public IAsyncRelayCommand AnnullaEmergenzaCommand =>
        _annullaEmergenzaCommand ??= new AsyncRelayCommand(async () =>
        {
            if (_coordinatore == null) return;
            var annullate = await _coordinatore.AnnullaTutto();
            if (annullate.Count > 0)
            {
                Emergenza.Finale.Nascondi(Emergenza.Voci);
                try
                {
                    await LeggiControlliAsync();
                }
                catch
                {
                    // La rilettura è solo un aggiornamento: se non riesce resta il quadro di prima.
                }
            }
        });

    public IAsyncRelayCommand RiattivaWindowsUpdateCommand =>
        _riattivaWindowsUpdateCommand ??= new AsyncRelayCommand(RiattivaWindowsUpdateAsync);

    private async Task RiattivaWindowsUpdateAsync()
    {
        // Does nothing when an action cannot run now or the catalog or engine is missing; a
        // resolution absent from the catalog is reported through DiCheNonCe.
        if (NonSiPuoAdesso() || _catalogo == null || _motore == null) return;

        var risoluzione = _catalogo.Trova("windows-update.riattiva");
        if (risoluzione == null)
        {
            DiCheNonCe("windows-update.riattiva");
            return;
        }

        IsBusy = true;
        try
        {
            var esito = await _motore.Applica(risoluzione, testo => Avanzamento.Passo(testo));
            // On cancellation the status falls back to a fixed message when the engine gave no
            // text, and the top banner appears only when there is text.
            if (esito.Stato == StatoEsito.Annullata)
            {
                StatusText = esito.Testo.Length > 0
                    ? esito.Testo
                    : Loc.T("Annullato: non è stato toccato niente.", "Canceled: nothing was touched.");
                if (esito.Testo.Length > 0)
                    MostraEsitoInCima(risoluzione.Titolo ?? "", false, esito.Testo);
                return;
            }

            StatusText = esito.Testo;
            WuEsitoRiparazione = esito.Testo;
            MostraEsitoInCima(risoluzione.Titolo ?? "", esito.Verificata, esito.Testo);
            // After a completed run, the outcome goes to the status, to WuEsitoRiparazione and to
            // the top banner, and the resolution key is then queued.
            MettiInCoda(risoluzione.Chiave);
        }
        catch (Exception ex)
        {
            StatusText = MessaggioDiErrore.PerLUtente("diagnostica", "la riattivazione di Windows Update", ex);
            // Errors show the user-facing message in the banner, marked as not verified.
            MostraEsitoInCima(risoluzione.Titolo ?? "", false, StatusText);
        }
        finally
        {
            // Runs on every path, the cancellation return included, so progress and IsBusy never
            // stay set.
            Avanzamento.Finisci();
            IsBusy = false;
        }
    }

    private void OpenWindowsUpdate()
    {
        var errore = _service.OpenWindowsUpdateSettings();
        // ApertaODetta picks the status from the error returned by the service and the success
        // text.
        StatusText = ApertaODetta(errore, Loc.T("Aperto Windows Update.", "Opened Windows Update."));
    }
}
