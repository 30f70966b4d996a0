using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Services;
using BraleTra.Helpers;

namespace BraleTra.ViewModels;

public partial class DiagnosticViewModel : ObservableObject
{
    private string _statusText = Loc.T("Caricamento diagnostica…", "Loading diagnostics…");
    private string _printerSummary = "";
    private string _networkSummary = "";
    private string _audioStatus = "";
    private string _audioDevice = "";
    private string _wuStatus = "";

    public ObservableCollection<PrinterInfo> Printers { get; } = new();
    public ObservableCollection<NetworkInfo> NetworkAdapters { get; } = new();
    public ObservableCollection<VoceControllo> Controlli { get; } = new();
    private string _riepilogoControlli = "";
    private string _titoloControlli = "";
    private string _livelloControlli = "sconosciuto";

    /// <summary>Le righe che fanno da finta riga quando il controllo non gira e non si sa ancora dire come sia andato.</summary>
    public int[] RigheScheletro { get; } = { 1, 2, 3 };

    /// <summary>Cosa sta facendo il registro e quanto manca, per chi tiene d’occhio la lettura.</summary>
    public Avanzamento Avanzamento { get; } = new Avanzamento();

    /// <summary>La risposta del programma quando ha dovuto riparare lui Windows Update da sé.</summary>
    private string _wuEsitoRiparazione = "";

    // Tutti i cardini della diagnostica, ciascuno con la sua risposta e il suo bottone.
    public GuaioVista Rete { get; } = new GuaioVista();
    public GuaioVista Audio { get; } = new GuaioVista();
    public GuaioVista Stampa { get; } = new GuaioVista();
    public GuaioVista Usb { get; } = new GuaioVista();
    public GuaioVista Bluetooth { get; } = new GuaioVista();
    public GuaioVista Video { get; } = new GuaioVista();
    public GuaioVista Temperatura { get; } = new GuaioVista();
    public GuaioVista Programmi { get; } = new GuaioVista();
    public GuaioVista SchermataBlu { get; } = new GuaioVista();
    public GuaioVista Esplora { get; } = new GuaioVista();
    public GuaioVista Ricerca { get; } = new GuaioVista();
    public GuaioVista Store { get; } = new GuaioVista();
    public GuaioVista Ora { get; } = new GuaioVista();
    public GuaioVista AvvioLento { get; } = new GuaioVista();
    public GuaioVista Sospensione { get; } = new GuaioVista();
    public GuaioVista Profilo { get; } = new GuaioVista();
    public GuaioVista SpazioNascosto { get; } = new GuaioVista();
    public GuaioVista MicrofonoWebcam { get; } = new GuaioVista();
    public GuaioVista Lentezza { get; } = new GuaioVista();
    public GuaioVista Connessione { get; } = new GuaioVista();
    public GuaioVista Processo { get; } = new GuaioVista();
    public GuaioVista Batteria { get; } = new GuaioVista();
    public GuaioVista Schermi { get; } = new GuaioVista();
    public GuaioVista Disco { get; } = new GuaioVista();
    public GuaioVista Servizi { get; } = new GuaioVista();
    public GuaioVista Driver { get; } = new GuaioVista();
    public GuaioVista Memoria { get; } = new GuaioVista();
    public GuaioVista Wifi { get; } = new GuaioVista();
    public GuaioVista Outlook { get; } = new GuaioVista();
    public GuaioVista OneDrive { get; } = new GuaioVista();
    public GuaioVista AvvioSospetto { get; } = new GuaioVista();
    public GuaioVista Certificati { get; } = new GuaioVista();
    public GuaioVista SicurezzaWindows { get; } = new GuaioVista();
    public GuaioVista WindowsUpdate { get; } = new GuaioVista();

    /// <summary>Il testo della velocità mentre una misura è in corso.</summary>
    private string _velocitaInCorso = "";

    /// <summary>Quali programmi installati cadono, con che gravità e perché.</summary>
    public ObservableCollection<ProgrammaVista> ProgrammiCheCadono { get; } = new();

    /// <summary>Come saranno contati i segnali del Registro di Windows che un gruppo lascia indietro.</summary>
    public ObservableCollection<SegnaleVista> SegnaliProgrammi { get; } = new();

    /// <summary>Chi legge i programmi installati.</summary>
    internal Func<List<InstalledProgram>> ProgrammiInstallati { get; set; } = () => App.Services.GetRequiredService<UninstallerService>().GetInstalledPrograms();

    /// <summary>Le cure del catalogo messe in coda da un altro gruppo (vedi <see cref="BraleTra.Services.Risoluzioni.CureEventi"/>).</summary>
    private readonly List<string> _cureInCoda = new();

    /// <summary>Mette in ordine la lettura di Windows Update rispetto alle altre: vedi <see cref="OrdineDelleLetture"/>.</summary>
    private readonly OrdineDelleLetture _ordineWindowsUpdate = new();

    /// <summary>Mette in ordine la lettura dei controlli di prontezza allo stesso modo.</summary>
    private readonly OrdineDelleLetture _ordineControlli = new();

    /// <summary>
    /// _serraturaRighe, _ultimoEsitoCura and _ultimaSchedaCurata keep the last cure outcome and the
    /// card it applied to.
    /// </summary>
    private readonly object _serraturaRighe = new();
    private string _ultimoEsitoCura = "";
    private string _ultimaSchedaCurata = "";

    public DiagnosticViewModel(DiagnosticService service, ControlloSistemaService? controlli = null, INavigationService? navigazione = null, Services.Risoluzioni.CatalogoRisoluzioni? catalogo = null, Services.Risoluzioni.MotoreRisoluzioni? motore = null, Services.Risoluzioni.RiparazioneDiEmergenza? emergenza = null)
    {
        _service = service;
        _controlli = controlli;
        _navigazione = navigazione;
        _catalogo = catalogo;
        _motore = motore;
        _emergenza = emergenza;
        // The coordinator exists only when an emergency repair service was supplied.
        _coordinatore = emergenza is null ? null : new CoordinatoreEmergenza(emergenza);
        // The "repair all" availability depends on the emergency repair running, so it is raised
        // again whenever InCorso changes.
        Emergenza.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(EmergenzaVista.InCorso)) OnPropertyChanged(nameof(RiparaTuttoAttivo)); };
        AgganciaIlQuadroAlleLetture();

        BraleTra.Services.VelocitaRete.Misurata += () => System.Windows.Application.Current?.Dispatcher?.BeginInvoke(
            new Action(() => OnPropertyChanged(nameof(VelocitaTesto))));

        SaluteCorrente.Cambiato += () =>
        {
            var disp = System.Windows.Application.Current?.Dispatcher;
            // With no dispatcher, or when already on the UI thread, the recount runs straight
            // away; otherwise it is queued on the UI thread.
            if (disp is null || disp.CheckAccess()) { RifaiIlContoDelleNascoste(); return; }
            disp.BeginInvoke(new Action(RifaiIlContoDelleNascoste));
        };

        Programmi.PropertyChanged += (_, e) => { if (e.PropertyName == "Letta" || e.PropertyName == "PuoIgnorare") AggiornaProgrammiCheCadono(); };

        // Le cure partite dall’esterno (dalla notifica del bubble, o da un altro gruppo) si mettono in coda
        // e si ridisegnano da qui quando non c’è una lettura in corso.
        Services.Risoluzioni.CureEventi.Cambiata += chiave =>
        {
            // A null key is queued as an empty string. The lock is needed because the event can
            // fire from any thread, while the queue is emptied on the UI thread and at the end of
            // LoadCoreAsync.
            lock (_cureInCoda) _cureInCoda.Add(chiave ?? "");
            var disp = System.Windows.Application.Current?.Dispatcher;
            if (disp is null) return;
            // The queue is emptied only when no reading is running; a reading in progress clears
            // it itself when it finishes.
            disp.BeginInvoke(new Action(() => { if (!IsBusy) SvuotaLaCodaDelleCure(); }));
        };

        // During automatic tests the daily counts are not followed, so changes to them never
        // trigger a re-evaluation.
        if (!Services.Recupero.AccessoAiDischi.SottoProveAutomatiche)
            MisureDelGiorno.Cambiato += QuandoCambianoLeMisure;

        // The first reading starts without being awaited; errors are caught inside LoadAsync and
        // shown in StatusText.
        LoadAsync();
    }

    /// <summary>Si rimette su il dottore degli aggiornamenti dai numeri e dall’ora che cambia adesso, senza chiedere niente:
    /// è quello che fa parte della normale lettura del pc, non di chi va a chiederla.</summary>
    internal void RivalutaGliAggiornamentiInAttesa()
    {
        var fatti = WuDiagnosi?.Fatti;
        // Only a diagnosis that was actually read is re-evaluated; before the first reading there
        // are no facts to update.
        if (fatti == null || !WuDiagnosi!.Letta) return;

        // Gli aggiornamenti in attesa li sa la conta di MisureDelGiorno.
        var attesa = MisureDelGiorno.Aggiornamenti;
        // A negative count means the daily counts are not known, and an unchanged count needs no
        // new evaluation; both leave the diagnosis as it is.
        if (attesa < 0 || attesa == fatti.AggiornamentiInAttesa) return;

        fatti.AggiornamentiInAttesa = attesa;
        // The catalog's doctor is used when one exists; otherwise the static evaluation gives the
        // same kind of result from the updated facts.
        WuDiagnosi = _catalogo?.DottoreWindowsUpdate?.Rivaluta(fatti) ?? Services.Risoluzioni.DottoreWindowsUpdate.Valuta(fatti);
        WuStatus = WuDiagnosi.Spiegazione;
        AggiornaPastiglie();
        AggiornaQuadro();
    }

    /// <summary>
    /// A silent reload clears the recent readings so that every check reads again, but it does not
    /// clear the previous outcomes and does not count as a user request.
    /// </summary>
    public Task RileggiInSilenzioAsync() => LoadAsync(chiestoDaUtente: false, dimenticaLeLetture: true);

    private async Task LoadAsync(bool chiestoDaUtente = false, bool dimenticaLeLetture = false)
    {
        // Finché una lettura gira, la richiesta non ci si sovrappone più: si prende e si tiene il conto.
        if (IsBusy)
        {
            if (chiestoDaUtente)
            {
                _ricontrolloInAttesa = true;
                StatusText = Loc.T("Il ricontrollo parte appena finisce la lettura in corso…", "Re-checking as soon as the current reading ends…");
            }
            return;
        }
        IsBusy = true;
        if (chiestoDaUtente) DimenticaGliEsiti();
        StatusText = Loc.T("Lettura di stampanti, rete, audio e Windows Update…", "Reading printers, network, audio and Windows Update…");
        Avanzamento.Inizia(StatusText, 0);
        var questaLettura = new TaskCompletionSource<bool>();
        _letturaInCorso = questaLettura.Task;
        try
        {
            // Forgetting the recent readings makes this round's checks read fresh data instead of
            // reusing the previous round's.
            if (chiestoDaUtente || dimenticaLeLetture) Services.Risoluzioni.LettureRecenti.Dimentica();

            _lettureIncomplete = false;

            // Il nucleo del gruppo ha un tempo: chi sta riparando aspetta davanti alla spunta e alla
            // probabilità, e un registro che non risponde non va preso in ostaggio.
            var nucleo = LoadCoreAsync();
            // The core read gets a time budget (TempoDelleLetture): if it runs out, the screen
            // reports the expired reading and stops here, so a registry that never answers can't
            // hold the user waiting; the later steps and the completion notice are skipped, but
            // the finally block still clears IsBusy.
            if (await LavoroLasciato.EntroAsync(nucleo, TempoDelleLetture, "lettura di Riparazioni")) { await nucleo; }
            else { DiLaLetturaScaduta(); return; }

            if (chiestoDaUtente)
            {
                await LeggiControlliAsync();
            }
            // Qui c’è da mettere in chiaro anche quello che non si è letto: ‘tutto a posto’ non si dice a un pc
            // di cui un registro non ha risposto.
            DiLeLettureScadute();
            var fine = _lettureIncomplete
                ? Loc.T("Diagnostica finita: alcune aree non hanno risposto.", "Diagnostics finished: some areas didn't answer.")
                : Loc.T("Diagnostica completata.", "Diagnostics completed.");
            StatusText = fine;

            Toast.FineLavoro(chiestoDaUtente, fine, _lettureIncomplete ? ToastKind.Avviso : ToastKind.Informazione);
        }
        catch (Exception ex)
        {
            // Errori della lettura: li metto a schermo, così la diagnostica che non ha retto il colpo non sembra andata a buon fine
            StatusText = MessaggioDiErrore.PerLUtente("diagnosi", "lettura della diagnosi", ex);
        }
        finally
        {
            // Completing the source before clearing _letturaInCorso lets anyone awaiting the
            // current reading resume even when the reading failed or expired; TrySetResult never
            // throws if it was already completed.
            questaLettura.TrySetResult(true);
            _letturaInCorso = null;
            Avanzamento.Finisci();
            // IsBusy is cleared last, so no new LoadAsync can start while the progress bar and the
            // pending task are still being reset.
            IsBusy = false;
        }
    }

    // Nomi delle stampanti da sistemare, in forma di elenco.
    private static string NomiDelleStampanti(List<PrinterInfo> quali)
    {
        // Blank or null names are dropped; if none is left, only the count is shown, as in "2 with
        // problems".
        var nomi = quali.Select(p => (p.Name ?? "").Trim()).Where(n => n.Length > 0).ToList();
        if (nomi.Count == 0) return Loc.T("{0} con problemi", "{0} with problems", quali.Count);
        // With more than three names the first two are shown and the rest are counted: five names
        // give "A, B and 3 more".
        if (nomi.Count > 3) { var altre = nomi.Count - 2; return Loc.T("{0}, {1} e altre {2}", "{0}, {1} and {2} more", nomi[0], nomi[1], altre); }
        if (nomi.Count == 1) return nomi[0];
        if (nomi.Count == 2) return Loc.T("{0} e {1}", "{0} and {1}", nomi[0], nomi[1]);
        return Loc.T("{0}, {1} e {2}", "{0}, {1} and {2}", nomi[0], nomi[1], nomi[2]);
    }

    /// <summary>Le letture della prima meta', in un UNICO giro: stampanti, rete, audio,
    /// e Windows Update.</summary>
    private async Task LoadCoreAsync()
    {
        var giro = System.Diagnostics.Stopwatch.StartNew();
        await Task.Run(() =>
        {
            var printers = EntroOppure(() => _service.GetPrinters(), new List<PrinterInfo>(), "stampanti");
            System.Windows.Application.Current.Dispatcher.Invoke(() => { Printers.Clear(); foreach (var p in printers) Printers.Add(p); });

            var pDaSistemare = printers.Where(p => p.DaSistemare).ToList();
            int pBadCount = pDaSistemare.Count;
            PrintersOk = pBadCount == 0;
            // I nomi di chi ha problema mettono il tecnico sulla traccia del guasto giusto.
            var pNomi = pBadCount == 0 ? "" : Loc.T(", da sistemare: {0}", ", needs fixing: {0}", NomiDelleStampanti(pDaSistemare));
            PrinterSummary = printers.Count == 0
                ? Loc.T("Nessuna stampante installata.", "No printers installed.")
                : printers.Count == 1
                    ? Loc.T("1 stampante installata{0}.", "1 printer installed{0}.", pNomi)
                    : Loc.T("{0} stampanti installate{1}.", "{0} printers installed{1}.", printers.Count, pNomi);

            var nets = EntroOppure(() => _service.GetNetworkAdapters(), new List<NetworkInfo>(), "schede di rete");
            System.Windows.Application.Current.Dispatcher.Invoke(() => { NetworkAdapters.Clear(); foreach (var n in nets) NetworkAdapters.Add(n); });

            // nDown counts the adapters that are connected, not the ones that are down: the
            // network is OK when at least one is connected.
            int nDown = nets.Where(n => n.IsConnected).Count();
            NetworkOk = nDown > 0;
            // With zero adapters this takes the plural branch, for example "0 network adapters, 0
            // active."
            NetworkSummary = nets.Count == 1
                ? (nDown == 1 ? Loc.T("Una scheda di rete, attiva.", "One network adapter, active.") : Loc.T("Una scheda di rete, non attiva.", "One network adapter, not active."))
                : (nDown == 1 ? Loc.T("{0} schede di rete, una attiva.", "{0} network adapters, one active.", nets.Count) : Loc.T("{0} schede di rete, {1} attive.", "{0} network adapters, {1} active.", nets.Count, nDown));

            var aud = EntroOppure(() => _service.GetAudioStatus(), new AudioInfo(), "audio");
            AudioDevice = aud.DefaultDevice;
            AudioServiceOk = aud.ServiceRunning;
            AudioStatus = aud.ServiceRunning
                ? Loc.T("Servizio Windows Audio in esecuzione.", "Windows Audio service running.")
                : Loc.T("Il servizio Windows Audio è fermo: va riavviato per far tornare l'audio.", "The Windows Audio service is stopped: it needs restarting to bring audio back.");
            var wu = System.Diagnostics.Stopwatch.StartNew();
            var wuTask = Task.Run(() =>
            {
                LeggiWindowsUpdateBlocco();
                // Only readings of 150 ms or more are logged, to keep the log short.
                if (wu.ElapsedMilliseconds >= 150) Log.Info("diagnostica", "controllo windows update: " + wu.ElapsedMilliseconds + " ms");
            });

            // Letture indipendenti l’una dall’altra: si fanno insieme.
            LeggiInParallelo(new List<(GuaioVista guaio, Func<Services.Risoluzioni.DiagnosiGuaio?> rileva, string nome)>
            {
                (Rete, () => _catalogo?.DottoreRete.Rileva(), "rete"),
                (Wifi, () => _catalogo?.DottoreWifi.Rileva(), "wifi"),
                (Connessione, () => _catalogo?.DottoreConnessione.Rileva(), "connessione"),
                (Certificati, () => _catalogo?.DottoreCertificati.Rileva(), "certificati"),
                (Usb, () => _catalogo?.DottoreUsb.Rileva(), "usb"),
                (Bluetooth, () => _catalogo?.DottoreBluetooth.Rileva(), "bluetooth"),
                (MicrofonoWebcam, () => _catalogo?.DottoreMicrofonoWebcam.Rileva(), "microfono/webcam"),
                (Audio, () => _catalogo?.DottoreAudio.Rileva(), "audio"),
                (Stampa, () => _catalogo?.DottoreStampa.Rileva(), "stampa"),
                (SicurezzaWindows, () => _catalogo?.DottoreSicurezzaWindows.Rileva(), "sicurezza windows"),
                (Store, () => _catalogo?.DottoreStore.Rileva(), "store"),
                (Programmi, () => _catalogo?.DottoreApp.Rileva(), "programmi"),
                (SchermataBlu, () => _catalogo?.DottoreSchermataBlu.Rileva(), "schermata blu"),
                (Processo, () => _catalogo?.DottoreProcesso.Rileva(), "processo"),
                (Profilo, () => _catalogo?.DottoreProfilo.Rileva(), "profilo"),
                (SpazioNascosto, () => _catalogo?.DottoreSpazioNascosto.Rileva(), "spazio nascosto"),
                (Servizi, () => _catalogo?.DottoreServizi.Rileva(), "servizi"),
                (Esplora, () => _catalogo?.DottoreEsplora.Rileva(), "esplora"),
                (Ricerca, () => _catalogo?.DottoreRicerca.Rileva(), "ricerca"),
                (Ora, () => _catalogo?.DottoreOra.Rileva(), "ora"),
                (Outlook, () => _catalogo?.DottoreOutlook.Rileva(), "outlook"),
                (OneDrive, () => _catalogo?.DottoreOneDrive.Rileva(), "onedrive"),
                (AvvioLento, () => _catalogo?.DottoreAvvioLento.Rileva(), "avvio"),
                (AvvioSospetto, () => _catalogo?.DottoreAvvioSospetto.Rileva(), "avvio sospetto"),
                (Lentezza, () => _catalogo?.DottoreLentezza.Rileva(), "lentezza"),
                (Sospensione, () => _catalogo?.DottoreSospensione.Rileva(), "sospensione"),
                (Memoria, () => _catalogo?.DottoreMemoria.Rileva(), "ram"),
                (Batteria, () => _catalogo?.DottoreBatteria.Rileva(), "batteria"),
                (Video, () => _catalogo?.DottoreVideo.Rileva(), "video"),
                (Schermi, () => _catalogo?.DottoreSchermi.Rileva(), "schermi"),
                (Disco, () => _catalogo?.DottoreDisco.Rileva(), "disco"),
                (Driver, () => _catalogo?.DottoreDriver.Rileva(), "driver"),
                (Temperatura, () => _catalogo?.DottoreTemperatura.Rileva(), "temperatura"),
            });
            // The Windows Update reading runs alongside the parallel checks and is awaited only
            // after them; its failure is logged and never aborts the other results.
            try { wuTask.Wait(); } catch (Exception ex) { Log.Warn("diagnostica", "windows update: " + ex.GetBaseException().Message); }
        });

        Log.Info("diagnostica", "lettura completa di Riparazioni: " + giro.ElapsedMilliseconds + " ms");
        StatoLetto = true;

        // Lo stato letto qui rende già tutto ciò che dipende dalle cure fatte sopra: quelle partite mentre il gruppo girava
        // non hanno nulla da aggiungere, perché quelle stesse righe ci sono già.
        lock (_cureInCoda) _cureInCoda.Clear();
    }

    private void LeggiWindowsUpdateBlocco()
    {
        // Il segno si prende prima di leggere, insieme al giro in cui si entra: una risposta ritardata
        // di chi ha preso il segno prima vede un giro più nuovo e si butta.
        long segno = OrdineDelleLetture.Nuova();
        long giroLetture = Services.Risoluzioni.LettureRecenti.Giro;
        var wuInfo = _service.GetWindowsUpdateStatus();

        // Condizione reale del sistema aggiornamenti: servizio manuale a riposo non è un sintomo,
        // resta la disattivazione dura (servizio disattivato, o BITS spento) come unica condizione in rosso.
        bool wuOperativo = !wuInfo.ServizioDisattivato && !wuInfo.BitsDisattivato;

        BraleTra.Services.Risoluzioni.DiagnosiWindowsUpdate? diagnosi = null;
        try
        {
            diagnosi = _catalogo?.DottoreWindowsUpdate.Rileva();
        }
        catch (Exception ex) { Log.Warn("diagnostica", "dottore Windows Update: " + ex.Message); }
        // The diagnosis is stored with the round it started in, even when it is then discarded
        // below, so later checks in the same round can reuse it.
        Services.Risoluzioni.LettureRecenti.Ricorda(diagnosi, giroLetture);

        // Se mentre si lavorava è partita un'altra lettura e lei ha finito prima, quella di prima è vecchia:
        // la butto e non la scrivo.
        if (!_ordineWindowsUpdate.SiApplica(segno)) { Log.Info("diagnostica", "lettura di Windows Update partita prima di una piu' nuova: scartata"); return; }

        WuServiceOk = wuOperativo;
        // WuDiagnosi is set on the UI thread, because this method runs inside Task.Run.
        System.Windows.Application.Current.Dispatcher.Invoke(() => { WuDiagnosi = diagnosi; });

        // A read diagnosis wins; otherwise only a disabled service or a disabled BITS counts as a
        // fault, and a manual service that is simply stopped is reported as fine.
        WuStatus = diagnosi is { Letta: true }
            ? diagnosi.Spiegazione
            : WuServiceOk
                ? (wuInfo.ServiceRunning ? Loc.T("Windows Update funziona.", "Windows Update is working.") : Loc.T("Windows Update è OK: il suo servizio parte quando serve e adesso è fermo, come dev'essere.", "Windows Update is OK: its service starts when needed and is idle right now, as it should be."))
                : Loc.T("Windows Update è disattivato e non può partire nemmeno quando serve. “Riattiva” lo rimette com'è di serie; il valore di prima resta in “Cosa è cambiato”.", "Windows Update is disabled and can't start even when needed. “Re-enable” puts it back as it is by default; the previous value stays in “What changed”.");
    }

    /// <summary>Quanto dura un giro della schermata, e quindi quanto si tengono nuove le letture per i controlli successivi.</summary>
    internal static TimeSpan TempoDiUnaLettura
    {
        get => Services.Risoluzioni.LettureRecenti.TempoDiUnaLettura;
        set => Services.Risoluzioni.LettureRecenti.TempoDiUnaLettura = value;
    }

}
