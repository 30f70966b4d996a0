using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

public class RestorePointViewModel : ObservableObject
{
    private readonly RestorePointService _service;
    private readonly DiarioService _diario;
    private string _statusText = "";
    /// <summary>
    /// The proposed name carries today's date. Because the page may stay open across midnight,
    /// CreatePointAsync refreshes it through NomeAlMomento just before creating.
    /// </summary>
    private string _newDescription = NomeProposto(DateTime.Now);
    private bool _isRestoreEnabled = true;

    /// <summary>Nome proposto per il punto, con la data del giorno</summary>
    internal static string NomeProposto(DateTime quando)
        => Loc.T("Pre-intervento - {0:dd.MM.yyyy}", "Pre-maintenance - {0:dd.MM.yyyy}", quando);

    /// <summary>Se il nome è ancora quello proposto lo si riporta a oggi; un nome scritto a mano resta com'è</summary>
    internal static string NomeAlMomento(string attuale, DateTime adesso)
    {
        // The name counts as still proposed only if it matches the proposed pattern in either
        // language, optionally with a trailing time. "Pre-maintenance - 03.02.2025 14:30" becomes
        // today's proposed name, but "Pre-maintenance - before driver" is kept. Null comes back as
        // an empty string.
        if (Regex.IsMatch((attuale ?? "").Trim(), @"^(Pre-intervento|Pre-maintenance) - \d{2}\.\d{2}\.\d{4}( \d{2}:\d{2})?$"))
            return NomeProposto(adesso);
        return attuale ?? "";
    }

    public ObservableCollection<RestorePoint> Points { get; } = new();

    /// <summary>La barra delle quattordici giornate, letta dal diario di questo computer</summary>
    public ObservableCollection<Services.BarraPunti> Serie { get; } = new();

    private bool _hasSerie;
    public bool HasSerie { get => _hasSerie; private set => SetProperty(ref _hasSerie, value); }

    private string _caloText = "";

    public string CaloText { get => _caloText; private set => SetProperty(ref _caloText, value); }

    /// <summary>“l’ultimo è di …”: è l’unica cosa che serve oltre il fatto che i punti ci siano</summary>
    private string _ultimoPuntoText = "";
    public string UltimoPuntoText { get => _ultimoPuntoText; private set => SetProperty(ref _ultimoPuntoText, value); }

    /// <summary>
    /// Messaggio di avanzamento durante le attese lunghe: la creazione di un punto può stare 30-60 secondi.
    /// </summary>
    public Avanzamento Avanzamento { get; } = new();

    /// <summary>
    /// La lista dei punti non si riesce a leggere: da lì non si può concludere
    /// che non ce ne siano.
    /// </summary>
    private bool _listaNonLeggibile;
    /// <summary>
    /// ContoAffidabile depends on this flag, so it has to be raised here too. Otherwise the binding
    /// keeps showing the old count after the list becomes unreadable.
    /// </summary>
    public bool ListaNonLeggibile { get => _listaNonLeggibile; private set { if (SetProperty(ref _listaNonLeggibile, value)) OnPropertyChanged(nameof(ContoAffidabile)); } }

    /// <summary>Il conto si può raccontare solo se i punti non sono disattivati e la lista si legge</summary>
    public bool ContoAffidabile => IsRestoreEnabled && !ListaNonLeggibile;

    /// <summary>L’elenco non esce per mancanza di permessi — e allora il pannello lo dice invece di restare in silenzio</summary>
    private bool _servonoIPermessi;
    public bool ServonoIPermessi { get => _servonoIPermessi; private set => SetProperty(ref _servonoIPermessi, value); }

    private bool _protezioneSpenta;

    /// <summary>La Protezione sistema risulta spenta: "Crea un punto" chiede prima di accenderla</summary>
    public bool ProtezioneSpenta
    {
        get => _protezioneSpenta;
        // SiPuoCreareUnPunto is raised here even though its value reads only IsBusy.
        private set { if (SetProperty(ref _protezioneSpenta, value)) OnPropertyChanged(nameof(SiPuoCreareUnPunto)); }
    }

    /// <summary>
    /// This depends only on IsBusy. Whether protection is off is handled separately:
    /// CreaDallaSchedaVuotaCommand asks for confirmation first instead of refusing.
    /// </summary>
    public bool SiPuoCreareUnPunto => !IsBusy;

    /// <summary>Lo stato dei punti come lo leggono le Risoluzioni, con il testo della fascia quando spiega un blocco</summary>
    public StatoDelRipristinoPerIlCoach StatoPerIlCoach =>
        new(IsRestoreEnabled,
            StatoFascia is "nonleggibile" or "criterio" or "gestito" ? TestoFascia ?? "" : "",
            ConfermaAttivazione, _creandoIlPunto, _puntoCreato);

    /// <summary>
    /// Accendere la Protezione sistema è un passo a parte: un clic per chiedere, un clic per rispondere.
    /// </summary>
    private bool _confermaAttivazione;
    /// <summary>
    /// FasciaConCrea hides "Create a point" while the confirmation is open, so it has to be
    /// re-raised whenever this changes.
    /// </summary>
    public bool ConfermaAttivazione { get => _confermaAttivazione; private set { if (SetProperty(ref _confermaAttivazione, value)) OnPropertyChanged(nameof(FasciaConCrea)); } }
    private IRelayCommand? _chiediAttivazioneCommand;
    public IRelayCommand ChiediAttivazioneCommand => _chiediAttivazioneCommand ??= new RelayCommand(() => ConfermaAttivazione = true);
    private IRelayCommand? _annullaAttivazioneCommand;
    public IRelayCommand AnnullaAttivazioneCommand => _annullaAttivazioneCommand ??= new RelayCommand(() => ConfermaAttivazione = false);

    private IAsyncRelayCommand? _attivaProtezioneCommand;
    public IAsyncRelayCommand AttivaProtezioneCommand => _attivaProtezioneCommand ??= new AsyncRelayCommand(AttivaProtezioneAsync);

    private RestorePointService.StatoProtezione _statoProtezione;

    /// <summary>La conferma l’ha già data la fascia, con la domanda nella pagina</summary>
    [SenzaDomanda(SenzaDomandaAttribute.Perche.DomandaNellaPagina, "ConfermaAttivazione")]
    private async Task AttivaProtezioneAsync()
    {
        // Re-entry guard: while a load or a creation is running, a second click does nothing.
        if (IsBusy) return;
        // The confirmation is closed before the work starts, so the question doesn't stay on
        // screen during the wait.
        ConfermaAttivazione = false;
        IsBusy = true;
        StatusText = Loc.T("Accensione della Protezione sistema in corso…", "Turning System Protection on…");
        try
        {
            // Turning protection on can take time, so it runs off the UI thread.
            var esito = await Task.Run(() => _service.AttivaProtezione());
            if (esito == RestorePointService.EsitoAttivazione.SenzaPermessi)
            {
                ServonoIPermessi = true;
                StatusText = Loc.T("Per accendere la Protezione sistema servono i permessi di amministratore.", "Turning System Protection on requires administrator rights.");
                return;
            }
            if (esito == RestorePointService.EsitoAttivazione.NonRiuscita)
            {
                var diagnosi = _service.UltimaDiagnosiAttivazione;
                StatusText = string.IsNullOrWhiteSpace(diagnosi)
                    ? Loc.T("La Protezione sistema non si è accesa. Accendila dalla Protezione sistema di Windows, con il collegamento più sotto.", "System Protection didn't turn on. Turn it on from Windows System Protection, with the link further down.")
                    : Loc.T("La Protezione sistema non si è accesa. Windows risponde così: {0}", "System Protection didn't turn on. Windows answers: {0}", diagnosi);
                return;
            }
            if (esito == RestorePointService.EsitoAttivazione.NonRiletta)
            {
                StatusText = Loc.T("Windows ha accettato la richiesta, ma lo stato della Protezione sistema non si è potuto rileggere. Controlla dalla Protezione sistema di Windows, con il collegamento più sotto.", "Windows accepted the request, but the System Protection state couldn't be checked again. Check it in Windows System Protection, with the link further down.");
                return;
            }
            if (esito == RestorePointService.EsitoAttivazione.Riuscita)
            {
                // Only a confirmed success marks protection as active. AccendiECreaCommand reads
                // this field to decide whether to go on and create the point.
                _statoProtezione      = RestorePointService.StatoProtezione.Attiva;
                Toast.Show(Loc.T("Protezione sistema accesa.", "System Protection is on."), ToastKind.Success);
                CureEventi.Rimisura("");
            }
        }
        catch (Exception ex) { StatusText = MessaggioDiErrore.PerLUtente("ripristino", "l'accensione della Protezione sistema", ex); }
        finally { IsBusy = false; }
        // The reload runs after the finally block has reset IsBusy. If it ran earlier,
        // LoadCoreAsync would still find the page busy. It also runs after the early returns are
        // skipped, because they leave the method before reaching it.
        await LoadCoreAsync();
    }

    private bool _protezioneLettaSpenta;
    /// <summary>
    /// La Protezione sistema letta spenta da Windows.
    /// false vuol dire anche «non letta», che non è lo stesso di «accesa».
    /// </summary>
    public bool ProtezioneLettaSpenta { get => _protezioneLettaSpenta; private set => SetProperty(ref _protezioneLettaSpenta, value); }

    private IAsyncRelayCommand? _apriProtezioneCommand;
    public IAsyncRelayCommand ApriProtezioneCommand => _apriProtezioneCommand ??= new AsyncRelayCommand(ApriProtezioneAsync);

    private async Task ApriProtezioneAsync()
    {
        var errore = _service.ApriPannelloProtezione();
        // ApriPannelloProtezione returns an empty string on success and the message to show on
        // failure.
        if (errore.Length > 0) StatusText = errore;
        // This keeps the async signature that AsyncRelayCommand expects; there is nothing to wait
        // for.
        await Task.CompletedTask;
    }

    /// <summary>Quando l’elenco non si legge, quel che sa il diario di questo computer lo si aggiunge</summary>
    private void AggiungiQuelloCheSaIlDiario()
    {
        // The loop keeps the count from the last day in the series that has points. With Punti
        // values 0, 3, 2, 0 the result is 2.
        int detenuti = 0;
        foreach (var giorno in Serie)
            if (giorno is not null && giorno.Punti > 0) detenuti = giorno.Punti;
        // If the history knows of no points, nothing is added, so an unreadable list is never
        // presented as "0 points".
        if (detenuti <= 0) return;
        StatusText += " " + Loc.N(detenuti,
            "Nel diario di questo computer risultava 1 punto: non è sparito.", "Nel diario di questo computer risultavano {0} punti: non sono spariti.",
            "This computer's history recorded 1 point: it isn't gone.", "This computer's history recorded {0} points: they aren't gone.");
    }

    /// <summary>
    /// I permessi non li concede il pannello: riapre BraleTra come amministratore, e se la
    /// riapertura non riesce lo dice.
    /// </summary>
    private IRelayCommand? _riapriComeAdminCommand;
    public IRelayCommand RiapriComeAdminCommand => _riapriComeAdminCommand ??= new RelayCommand(() =>
    {
        // If the relaunch started, the method stops here; the message appears only when the
        // relaunch was not possible.
        if (RiavvioConPermessi.Riavvia()) return;
        StatusText = Loc.T("La riapertura con i permessi non è riuscita. Chiudi BraleTra e riaprilo col tasto destro, “Esegui come amministratore”.", "Reopening with elevated rights didn't work. Close BraleTra and reopen it with right-click, “Run as administrator”.");
    });

    public bool IsBusy
    {
        get => _isBusy;
        // Every action that reads IsBusy sees the change through SiPuoCreareUnPunto.
        set { if (SetProperty(ref _isBusy, value)) OnPropertyChanged(nameof(SiPuoCreareUnPunto)); }
    }
    private bool _isBusy;

    public string StatusText
    {
        get => _statusText;
        set
        {
            if (!SetProperty(ref _statusText, value)) return;
            // MostraEsito and TestoFascia both read StatusText ("criterio" and "nonleggibile" show
            // it as the band text), so they are re-raised here.
            OnPropertyChanged(nameof(MostraEsito));
            OnPropertyChanged(nameof(TestoFascia));
        }
    }

    /// <summary>Nome del punto da creare, precompilato per poterlo ritrovare subito</summary>
    public string NewDescription
    {
        get => _newDescription;
        set => SetProperty(ref _newDescription, value);
    }

    public bool IsRestoreEnabled
    {
        get => _isRestoreEnabled;
        set { if (SetProperty(ref _isRestoreEnabled, value)) OnPropertyChanged(nameof(ContoAffidabile)); }
    }

    public IAsyncRelayCommand LoadCommand => _loadCommand ??= new AsyncRelayCommand(LoadAsync);
    private IAsyncRelayCommand? _loadCommand;

    public IAsyncRelayCommand CreatePointCommand => _createPointCommand ??= new AsyncRelayCommand(() => CreatePointAsync());
    private IAsyncRelayCommand? _createPointCommand;

    public IRelayCommand OpenWindowsRestoreCommand => _openWindowsRestoreCommand ??= new RelayCommand(OpenWindowsRestore);
    private IRelayCommand? _openWindowsRestoreCommand;

    public IAsyncRelayCommand CancellaConWindowsCommand => _cancellaConWindowsCommand ??= new AsyncRelayCommand(CancellaConWindowsAsync);
    private IAsyncRelayCommand? _cancellaConWindowsCommand;

    /// <summary>
    /// BraleTra non cancella questi punti da sé: apre il pannello di Windows, e la cancellazione si fa da lì.
    /// </summary>
    private async Task CancellaConWindowsAsync()
    {
        if (IsBusy) return;
        var errore = _service.ApriPannelloProtezione();
        // If the panel did not open, any old instruction is cleared so the page doesn't point to a
        // window that isn't there.
        if (errore.Length > 0) { IstruzioneCancellazione = ""; StatusText = errore; return; }
        IstruzioneCancellazione = RestorePointService.IstruzioneCancellazione();
        StatusText = Loc.T("Pannello di Windows aperto: la cancellazione si fa da lì.", "The Windows panel is open: the deletion is done there.");

        // Poi l'elenco si rilegge da solo, dopo che Windows ha avuto tempo di lavorare.
        await Task.Delay(6000);
        // The service's remembered state is cleared first, so the reread doesn't return the points
        // from before the deletion.
        RestorePointService.Dimentica();
        await LoadCoreAsync();
    }

    private string _istruzioneCancellazione = "";
    public string IstruzioneCancellazione { get => _istruzioneCancellazione; private set { if (SetProperty(ref _istruzioneCancellazione, value)) OnPropertyChanged(nameof(HaIstruzioneCancellazione)); } }
    public bool HaIstruzioneCancellazione => _istruzioneCancellazione.Length > 0;

    public IRelayCommand<RestorePoint?> TornaAPuntoCommand => _tornaAPuntoCommand
        ??= new AsyncRelayCommand<RestorePoint?>(TornaAPuntoAsync);
    private AsyncRelayCommand<RestorePoint?>? _tornaAPuntoCommand;

    public OrdineElenco Ordine { get; }

    public RestorePointViewModel(RestorePointService service, DiarioService diario)
    {
        // The list opens sorted by date with the newest first. Later code relies on this:
        // Points[0] is treated as the most recent point.
        Ordine = new OrdineElenco("punti-ripristino", new[]
        {
            ColonnaOrdine.Di<RestorePoint>("descrizione", "Descrizione", "Description", x => x.Description, false),
            ColonnaOrdine.Di<RestorePoint>("creatoda", "Creato da", "Created by", x => x.CreatoDa, false),
            ColonnaOrdine.Di<RestorePoint>("data", "Data", "Date", x => x.CreationTime, true),
        }, "data", o => (o as RestorePoint)?.Description);
        // Sorting is hooked up before any point is loaded.
        Ordine.Applica(Points);
        _service = service;
        _diario = diario;
        // The first load starts without being awaited, so the constructor is not blocked. Any
        // errors are handled inside LoadCoreAsync.
        _ = LoadAsync();

        // Dopo una cura i punti si rileggono
        AggiornamentoDopoCura.Aggancia("punti-di-ripristino", this, vm => vm.IsBusy, (vm, _) => vm.LoadAsync());
    }

    private async Task LoadAsync()
    {
        // Loads do not overlap. A request that arrives while the page is busy is dropped, not
        // queued.
        if (IsBusy) return;
        IsBusy = true;
        Avanzamento.Inizia(Loc.T("Lettura dei punti di ripristino…", "Reading the restore points…"));
        try { await LoadCoreAsync(); }
        finally { Avanzamento.Finisci(); IsBusy = false; }
    }

    /// <summary>
    /// Una serie dice qualcosa solo con almeno due giornate e almeno un punto in una di esse.
    /// </summary>
    private static bool SerieCheDiceQualcosa(List<Services.BarraPunti> serie)
        => serie.Count >= 2 && serie.Any(g => g.Punti > 0);

    /// <summary>
    /// Rilegge dal diario le quattordici giornate al conto che c’è — anche quando quel conto è zero.
    /// </summary>
    private async Task AggiornaIlDiarioDiOggi(int quantiPunti)
    {
        // A negative count means the points could not be counted. Zero still rereads the history,
        // because "no points" is real information.
        if (quantiPunti < 0) return;   // il conto non si è potuto leggere
        try
        {
            // ConfigureAwait(true) brings execution back to the UI thread before Serie, an
            // ObservableCollection bound to the view, is modified.
            var punti = await Task.Run(() => Services.RipristinoStorico.SeriePunti(_diario.Load(), 14)).ConfigureAwait(true);
            Serie.Clear();
            foreach (var giorno in punti) Serie.Add(giorno);
            // The bar shows only with at least two days and at least one point. A single day, or
            // fourteen days at zero, tells the user nothing.
            HasSerie = SerieCheDiceQualcosa(punti);
            CaloText = Services.RipristinoStorico.CaloRecente(punti);
        }
        catch { /* il diario si riprova alla prossima lettura; la pagina non si ferma */ }
    }

    public string StatoFascia { get => _statoFascia; private set
    {
        // If the state hasn't changed, nothing is raised.
        if (!SetProperty(ref _statoFascia, value)) return;
        // Le righe che si muovono con lo stato: senza risentirle un pezzo di fascia resta vuoto.
        foreach (var p in new[] { nameof(LivelloFascia), nameof(TitoloFascia), nameof(TestoFascia),
            nameof(FasciaConCrea), nameof(FasciaConPermessi), nameof(MostraVuoto), nameof(MostraElenco),
            nameof(MostraSpiegazione), nameof(MostraEsito), nameof(MostraApriProtezione) })
            OnPropertyChanged(p);
    } }
    /// <summary>
    /// The page starts in "lettura" (reading). LivelloFascia shows it as neutral, and MostraEsito
    /// hides the outcome in this state.
    /// </summary>
    private string _statoFascia = "lettura";

    /// <summary>Il pallino della fascia è tutto qui: verde acceso, arancio di attenzione o neutro.</summary>
    public string LivelloFascia => StatoFascia switch
    {
        "accesa" => "ok",
        "spenta" or "zero" or "servizio" or "vecchio" => "guarda",
        _ => "nd",
    };

    /// <summary>La lettera del disco di sistema, com'è scritta anche nel pannello della protezione</summary>
    public static string DiscoDiWindows
        => (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');

    public string TitoloFascia => StatoFascia switch
    {
        "accesa" or "vecchio" => Loc.T("Protezione sistema accesa su {0}", "System Protection on for {0}", StatoDelRipristino.DischiInParole(_misura)),
        "spenta"              => Loc.T("La Protezione sistema è spenta su {0}", "System Protection is off on {0}", DiscoDiWindows),
        "servizio"            => Loc.T("Il servizio Copia shadow del volume è disattivato", "The Volume Shadow Copy service is disabled"),
        "gestito"             => Loc.T("Punti di ripristino decisi da chi gestisce il computer", "Restore points decided by whoever manages the computer"),
        "zero"                => Loc.T("Nessun punto di ripristino", "No restore points"),
        "nonleggibile"        => Loc.T("L’elenco dei punti non si legge", "The list of points can't be read"),
        "criterio"            => Loc.T("Punti di ripristino disattivati", "Restore points turned off"),
        _                     => Loc.T("Lettura dei punti di ripristino…", "Reading the restore points…"),
    };

    /// <summary>
    /// Il corpo della fascia, scritto per lo stato: la riga con l'ultimo punto e il numero,
    /// e il perché quando qualcosa non va.
    /// </summary>
    private string _testoFascia = "";
    /// <summary>
    /// The strings on the left are states produced by StatoDellaFascia; any value not listed gives
    /// empty text.
    /// </summary>
    public string TestoFascia => StatoFascia switch
    {
        "accesa"       => _testoFascia,
        "vecchio"      => _testoFascia + " " + _verdetto.Perche,
        "servizio"     => _verdetto.Perche,
        "gestito"      => _verdetto.Esito + " " + _verdetto.Perche,
        "spenta"       => Points.Count > 0
            ? _verdetto.Perche
            : Loc.T("Per questo non ci sono punti e non se ne possono creare. Quando la si spegne, Windows cancella anche quelli che c’erano.", "That's why there are no points and none can be created. When it's turned off, Windows also deletes the ones there were."),
        "zero"         => Loc.T("Su questo computer non risulta nessun punto. La causa più frequente è la Protezione sistema spenta.", "There are no restore points on this computer. The most frequent cause is System Protection being off."),
        "criterio" or "nonleggibile" => StatusText,
        _              => "",
    };

    /// <summary>
    /// Quanti punti ci sono e da quanto tempo l'ultimo: entro un giorno con l'ora, altrimenti con la data.
    /// </summary>
    public static string RigaDeiPunti(int quanti, DateTime ultimo, DateTime adesso)
    {
        var eta     = RipristinoStorico.Eta(ultimo, adesso);
        // The gap is measured in calendar days, not hours. A point from 23:50 yesterday, read at
        // 00:10 today, counts as 1 and is shown with its time. One from two calendar days earlier
        // is shown with its date.
        string quando = (int)(adesso.Date - ultimo.Date).TotalDays <= 1
            ? Loc.T("{0} alle {1}", "{0} at {1}", eta, ultimo.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate))
            : Loc.T("del {0}", "from {0}", ultimo.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate));

        // The singular has its own sentence; every other count, including zero, uses the plural
        // form.
        return (quanti == 1
            ? Loc.T("1 punto salvato, {0}.", "1 point saved, {0}.", quando)
            : Loc.T("{0} punti salvati, l’ultimo {1}.", "{0} points saved, the latest {1}.", quanti, quando))
            + " " + Loc.T("Se un aggiornamento o un driver creano problemi, Windows può tornare indietro.", "If an update or a driver causes problems, Windows can go back.");
    }

    /// <summary>
    /// «Crea un punto» nella fascia, tranne mentre è aperta la conferma dell'attivazione.
    /// </summary>
    public bool FasciaConCrea          => FasciaConCreaPer(StatoFascia, ConfermaAttivazione);

    /// <summary>La logica di FasciaConCrea, staccata dal computer</summary>
    internal static bool FasciaConCreaPer(string statoFascia, bool confermaAperta)
        => !confermaAperta && statoFascia is "accesa" or "vecchio" or "spenta" or "servizio" or "zero";
    /// <summary>
    /// The "reopen as administrator" button appears only when the list is unreadable for lack of
    /// rights. If the rights are there, a relaunch would not help.
    /// </summary>
    public bool FasciaConPermessi      => StatoFascia == "nonleggibile" && ServonoIPermessi;

    /// <summary>
    /// Se l'elenco ha punti si vede l'elenco; se non ne ha si vede il foglio vuoto con la sua spiegazione.
    /// </summary>
    public bool MostraVuoto => Points.Count == 0 && StatoFascia is "spenta" or "zero" or "servizio";
    /// <summary>
    /// "servizio" and "spenta" also show the list when points exist, because points that are
    /// already saved can still be used.
    /// </summary>
    public bool MostraElenco => Points.Count > 0 && StatoFascia is "accesa" or "vecchio" or "servizio" or "spenta";
    /// <summary>Quando i punti li decide chi gestisce il computer, c'è il bottone per guardarli lo stesso</summary>
    public bool MostraApriProtezione => StatoFascia == "gestito";

    private string _rigaDelloSpazio = "";

    /// <summary>La riga sullo spazio usato dai punti, dalla misura dello stato del ripristino</summary>
    public string RigaDelloSpazio { get => _rigaDelloSpazio; private set => SetProperty(ref _rigaDelloSpazio, value); }

    public string EsitoDelRipristino { get => _esitoDelRipristino; private set { if (SetProperty(ref _esitoDelRipristino, value)) OnPropertyChanged(nameof(HaEsitoDelRipristino)); } }
    public bool HaEsitoDelRipristino => _esitoDelRipristino.Length > 0;
    private string _esitoDelRipristino = "";

    /// <summary>Lo stato della fascia deciso dal verdetto</summary>
    public static string StatoDellaFascia(VerdettoRipristino? v) => v?.Stato switch
    {
        "criterio"  => "criterio",
        "gestito"   => "gestito",
        "nonletto"  => "nonleggibile",
        "spenta"    => "spenta",
        "servizio"  => "servizio",
        "zero"      => "zero",
        "vecchio"   => "vecchio",
        "ok"        => "accesa",
        _           => "lettura",
    };

    /// <summary>La spiegazione accompagna l'elenco o il foglio vuoto.</summary>
    public bool MostraSpiegazione => MostraElenco || MostraVuoto;

    /// <summary>
    /// Ultimo esito di un'azione («Punto di ripristino creato.», errori, avvisi): non si mostra
    /// negli stati in cui la fascia lo riporta già nel suo testo, né durante la lettura.
    /// </summary>
    public bool MostraEsito
    {
        get
        {
            if (string.IsNullOrWhiteSpace(StatusText)) return false;
            var s = StatoFascia;
            // In "nonleggibile" and "criterio", StatusText is already the band text, so it is not
            // repeated. During "lettura" it is hidden.
            return s is not ("nonleggibile" or "criterio" or "lettura");
        }
    }

    /// <summary>
    /// Lo stato della fascia quando il verdetto non è ancora stato letto: distingue i punti disattivati,
    /// l'elenco che non si legge, i punti presenti e la Protezione letta spenta.
    /// </summary>
    public static string StatoDellaFascia(bool abilitato, bool nonLeggibile, int punti, bool lettaSpenta)
    {
        // The order of the checks matters. A policy beats everything else, an unreadable list
        // beats the count, and only with zero points does the protection state separate "spenta"
        // from "zero".
        if (!abilitato) return "criterio";
        if (nonLeggibile) return "nonleggibile";
        if (punti > 0) return "accesa";
        return lettaSpenta ? "spenta" : "zero";
    }

    private VerdettoRipristino _verdetto = new();
    private MisuraRipristino _misura = new();
    private bool _puntoCreato;      // l'ultimo punto chiesto è stato creato
    private bool _creandoIlPunto;   // la creazione di un punto è in corso
    private bool _verdettoLetto;    // il verdetto si è letto almeno una volta
    /// <summary>
    /// MinValue means no outcome is being held, so the first PulisciEsito can clear the message.
    /// </summary>
    private DateTime _esitoTenutoFino = DateTime.MinValue;

    /// <summary>Rifà la fascia da quello che si è letto, dal verdetto se c'è</summary>
    private void AggiornaLaFascia()
    {
        // Once the verdict has been read at least once, it decides the state. The fallback from
        // the page's fields covers only the first load, before Misura answers.
        var stato = _verdettoLetto
            ? StatoDellaFascia(_verdetto)
            : StatoDellaFascia(IsRestoreEnabled, ListaNonLeggibile, Points.Count, ProtezioneLettaSpenta);
        // Points[0] is the newest point because the list is sorted by date in descending order.
        _testoFascia = Points.Count > 0 ? RigaDeiPunti(Points.Count, Points[0].CreationTime, DateTime.Now) : "";
        StatoFascia = stato;
        // These are re-raised even when StatoFascia hasn't changed: the text and the counts can
        // change while the state stays the same.
        foreach (var p in new[] { nameof(TestoFascia), nameof(TitoloFascia), nameof(FasciaConPermessi),
            nameof(MostraEsito), nameof(MostraVuoto), nameof(MostraElenco), nameof(MostraSpiegazione), nameof(LivelloFascia) })
            OnPropertyChanged(p);
    }

    /// <summary>Dal foglio vuoto: con la Protezione spenta prima si chiede di accenderla</summary>
    private IAsyncRelayCommand? _creaDallaSchedaVuota;
    public IAsyncRelayCommand CreaDallaSchedaVuotaCommand => _creaDallaSchedaVuota ??= new AsyncRelayCommand(async () =>
    {
        // With protection off, the command opens the confirmation on the page instead of
        // attempting a creation that Windows would refuse.
        if (ProtezioneSpenta) { ConfermaAttivazione = true; return; }
        await CreatePointAsync();
    });

    public string DomandaAccendiECrea =>
        Loc.T("Per creare il punto va accesa la Protezione sistema su {0}. Accenderla e creare il punto?", "To create the point, System Protection must be turned on for {0}. Turn it on and create the point?", DiscoDiWindows);

    /// <summary>Accende la Protezione e, se si è accesa davvero, crea il punto senza chiedere di nuovo</summary>
    private IAsyncRelayCommand? _accendiECrea;
    public IAsyncRelayCommand AccendiECreaCommand => _accendiECrea ??= new AsyncRelayCommand(async () =>
    {
        await AttivaProtezioneAsync();
        // The point is created only if protection is confirmed on. It passes already confirmed,
        // because the question on the page asked for both actions.
        if (_statoProtezione == RestorePointService.StatoProtezione.Attiva && !ServonoIPermessi)
            await CreatePointAsync(true);
    });

    private async Task LoadCoreAsync()
    {
        // The band is rebuilt in finally even if the read throws, so it never stays stuck on
        // "lettura".
        try { await LeggiIPuntiAsync(); }
        finally { AggiornaLaFascia(); }
    }

    /// <summary>L'esito di un'azione resta visibile per mezzo minuto anche se la lista si rilegge</summary>
    private void TieniLEsito() => _esitoTenutoFino = DateTime.Now.AddSeconds(30);

    private void PulisciEsito()
    {
        // Within thirty seconds of TieniLEsito the message survives rereads. After that, the next
        // load clears it.
        if (DateTime.Now >= _esitoTenutoFino) StatusText = "";
    }

    /// <summary>Legge diario, stato del ripristino ed elenco dei punti, e mette insieme quel che la pagina mostra</summary>
    private async Task LeggiIPuntiAsync()
    {
        // Any old message is cleared first, unless it is still inside its hold window.
        PulisciEsito();
        try
        {
            var serie = await Task.Run(() =>
            {
                // An unreadable history gives an empty series and does not stop reading the
                // points.
                try { return Services.RipristinoStorico.SeriePunti(_diario.Load(), 14); }
                catch { return new List<Services.BarraPunti>(); }
            });
            Serie.Clear();
            foreach (var giorno in serie) Serie.Add(giorno);
            HasSerie = SerieCheDiceQualcosa(serie);
            CaloText = Services.RipristinoStorico.CaloRecente(serie);

            _misura = await Task.Run(() => StatoDelRipristino.Misura());
            // The verdict is worked out on the UI thread from the measurement that was just taken,
            // using the current time.
            _verdetto = StatoDelRipristino.Pubblica(StatoDelRipristino.Giudica(_misura, DateTime.Now));
            // From here on AggiornaLaFascia uses the verdict, even if what follows fails.
            _verdettoLetto = true;
            RigaDelloSpazio = StatoDelRipristino.RigaDelloSpazio(_misura);

            try
            {
                var esito = await Task.Run(() => RipristinoDelSistema.ControllaDopoIlRiavvio());
                EsitoDelRipristino = esito?.Testo ?? "";
            }
            catch { /* l'esito del ripristino si riprova alla prossima lettura */ }

            // A null Criterio counts as "not set by a policy", so points stay enabled.
            IsRestoreEnabled = _misura.Criterio != true;
            if (!IsRestoreEnabled)
            {
                StatusText = Loc.T("Li ha disattivati un criterio di questo computer.", "A policy on this computer turned them off.") + " " + _verdetto.Perche;
                // Under a policy the list is not read at all; the band shows this StatusText.
                return;
            }

            var lettura = await Task.Run(() => _service.LeggiPunti());
            // A failed read is kept apart from an empty list: only a successful read can conclude
            // that there are no points.
            ListaNonLeggibile = !lettura.LetturaRiuscita;
            // Rights are blamed only when the process is not elevated. Otherwise the message shows
            // Windows' own diagnosis.
            ServonoIPermessi = ListaNonLeggibile && !RestorePointService.Elevato();
            if (ListaNonLeggibile)
            {
                // Old points are removed so they don't look current while the list is unreadable.
                Points.Clear();
                UltimoPuntoText = "";
                StatusText = ServonoIPermessi
                    ? Loc.T("Impossibile leggere l’elenco dei punti di ripristino: servono i permessi di amministratore. Non significa che non ce ne siano.", "The list of restore points can't be read: administrator rights are required. It doesn't mean there are none.")
                    : Loc.T("Impossibile leggere l’elenco dei punti di ripristino. Non dipende dai permessi, che ci sono. Windows risponde così: {0}", "The list of restore points can't be read. It doesn't depend on rights, which are available. Windows answers: {0}",
                        string.IsNullOrWhiteSpace(lettura.Diagnosi) ? Loc.T("nessun dettaglio", "no detail") : lettura.Diagnosi);
                AggiungiQuelloCheSaIlDiario();
                return;
            }

            var punti = lettura.Punti;
            var adesso = DateTime.Now;
            foreach (var punto in punti) punto.EtaText = RipristinoStorico.Eta(punto.CreationTime, adesso);
            // The service returns the newest point first, and only that one is marked as most
            // recent.
            if (punti.Count > 0) punti[0].IsPiuRecente = true;
            UltimoPuntoText = punti.Count > 0 ? Loc.T("l’ultimo è di {0}", "the latest is from {0}", punti[0].EtaText) : "";
            Points.Clear();
            foreach (var punto in punti) Points.Add(punto);
            // The history is reread with the real count only after a successful read.
            await AggiornaIlDiarioDiOggi(punti.Count).ConfigureAwait(true);

            // A new read closes any open confirmation; ProtezioneSpenta is recalculated just
            // below.
            ConfermaAttivazione = false;
            _statoProtezione = _misura.Protezione;
            // With no points and a protection state that is not confirmed active, creating a point
            // still asks first. Protection that could not be read is treated as possibly off.
            ProtezioneSpenta = _statoProtezione == RestorePointService.StatoProtezione.Spenta
                || (punti.Count == 0 && _statoProtezione != RestorePointService.StatoProtezione.Attiva);
            // Unlike ProtezioneSpenta, this is true only when Windows actually reported protection
            // as off.
            ProtezioneLettaSpenta = _statoProtezione == RestorePointService.StatoProtezione.Spenta;
            // This runs again at the end, because the reads in between may have taken longer than
            // the hold window.
            PulisciEsito();
        }
        catch (Exception ex) { StatusText = MessaggioDiErrore.PerLUtente("ripristino", "gestione dei punti di ripristino", ex); }
    }

    /// <summary>Quanti dei punti di prima non ci sono più dopo: li ha tolti Windows per fare posto</summary>
    public static string PuntiToltiDaWindows(IEnumerable<int>? prima, IEnumerable<int>? dopo)
    {
        // Points are compared by sequence number. Numbers that were there before but are missing
        // now count as deleted. For example, before {5,6,7} and after {6,7,8} gives 1. Null counts
        // as empty.
        var adesso = new HashSet<int>(dopo ?? Array.Empty<int>());
        int tolti = (prima ?? Array.Empty<int>()).Count(n => !adesso.Contains(n));
        if (tolti == 0) return "";
        return Loc.N(tolti,
            "Per fare posto Windows ha cancellato 1 punto più vecchio.", "Per fare posto Windows ha cancellato {0} punti più vecchi.",
            "To make room Windows deleted 1 older point.", "To make room Windows deleted {0} older points.");
    }

    public static string LimiteDelleVentiquattroOre =>
        Loc.T("Windows di solito crea al massimo un punto ogni 24 ore: per questo punto il limite si toglie e poi si rimette com'era.", "Windows usually creates at most one point every 24 hours: for this point the limit is removed and then put back as it was.");

    private async Task CreatePointAsync(bool giaConfermato = false)
    {
        // If the page is busy, the call is ignored, even if it comes from AccendiECreaCommand.
        if (IsBusy) return;
        if (string.IsNullOrWhiteSpace(NewDescription))
        {
            StatusText = Loc.T("Serve un nome per il punto di ripristino: è quello che lo fa ritrovare fra gli altri.", "The restore point needs a name: it's what makes it recognizable among the others.");
            return;
        }
        // A proposed name from a previous day is brought up to today's date before confirmation,
        // so the dialog shows the name that will actually be saved.
        NewDescription = NomeAlMomento(NewDescription, DateTime.Now);
        if (!giaConfermato && !DangerGate.Confirm(
                Loc.T("Creare il punto di ripristino “{0}”?", "Create the restore point “{0}”?", NewDescription.Trim()),
                Loc.T("Windows salva lo stato del sistema, per poterci tornare se qualcosa non funziona.", "Windows saves the state of the system, so you can go back to it if something doesn't work.")
                    + " " + DangerGate.AvvertenzaProtezione + " " + LimiteDelleVentiquattroOre,
                true, Loc.T("Crea il punto", "Create the point"), ""))
            return;

        _puntoCreato = false;
        _creandoIlPunto = true;
        IsBusy = true;
        StatusText = Loc.T("Creazione del punto “{0}” in corso: può richiedere 30-60 secondi.", "Creating the point “{0}”: it may take 30-60 seconds.", NewDescription);
        Avanzamento.Inizia(StatusText, 0);
        try
        {
            // The name is copied before going to the background thread, so later edits in the UI
            // cannot change the point being created.
            var desc = NewDescription;
            var esito = await Task.Run(() => _service.CreaPunto(desc));
            // The action is counted as soon as an outcome comes back, whatever that outcome is.
            AzioniFatte.Correnti.Segna("punti", 1, DateTime.Now, null);
            if (esito == RestorePointService.EsitoCreazione.SenzaPermessi)
            {
                ServonoIPermessi = true;
                StatusText = Loc.T("Per creare un punto di ripristino servono i permessi di amministratore. BraleTra può riaprirsi con quei permessi: premi “Riapri come amministratore” in alto.", "Creating a restore point requires administrator permissions. BraleTra can reopen with those permissions: press “Reopen as administrator” at the top.");
                return;
            }
            if (esito == RestorePointService.EsitoCreazione.Riuscita)
            {
                NewDescription = NomeProposto(DateTime.Now);
                // The count and sequence numbers are taken before reloading. They are needed both
                // for the retry loop and to count the points Windows has deleted.
                int primaErano = Points.Count;
                var numeriPrima = Points.Select(x => x.SequenceNumber).ToList();
                await LoadCoreAsync();
                // Il punto nuovo può comparire nell'elenco con un po' di ritardo
                for (int giro = 0; giro < 3 && Points.Count <= primaErano; giro++)
                {
                    await Task.Delay(1500);
                    await LoadCoreAsync();
                }
                // This is set after the reloads, so StatoPerIlCoach never reports the creation
                // before the list has caught up.
                _puntoCreato = true;
                StatusText = Loc.T("Punto di ripristino creato.", "Restore point created.");
                if (!string.IsNullOrWhiteSpace(_service.UltimaPreparazione))
                    StatusText += " " + _service.UltimaPreparazione;
                var tolti = PuntiToltiDaWindows(numeriPrima, Points.Select(x => x.SequenceNumber));
                if (tolti.Length > 0) StatusText += " " + tolti;
                // The message is held for thirty seconds, so later reloads don't wipe it right
                // away.
                TieniLEsito();
                CureEventi.Rimisura("");
                Toast.ShowConPagina(Loc.T("Punto di ripristino creato", "Restore point created"),
                    Loc.T("Se qualcosa non funziona, da qui si torna a com'è il computer adesso.", "If something goes wrong, you can go back to how the computer is now."),
                    ToastKind.Success, Loc.T("Vedi i punti", "See the points"), typeof(Views.RestorePointPage));
                return;
            }

            var diagnosi = _service.UltimaDiagnosiCreazione;
            // After a failed creation, the protection state is read again: protection that is off
            // gives a more useful explanation than Windows' error code.
            _statoProtezione = RestorePointService.ProtezioneSuiDischi();
            if (_statoProtezione == RestorePointService.StatoProtezione.Spenta)
            {
                ProtezioneSpenta = true;
                ProtezioneLettaSpenta = true;
                StatusText = Loc.T("Il punto non si è potuto creare perché la Protezione sistema è spenta: senza, Windows non tiene nessun punto. “Crea un punto” la riaccende, dopo avertelo chiesto.", "The point couldn't be created because System Protection is off: without it, Windows keeps no points. “Create a point” turns it back on, after asking you.");
                TieniLEsito();
                return;
            }
            StatusText = string.IsNullOrWhiteSpace(diagnosi)
                ? Loc.T("Punto non creato: Windows lo ha rifiutato anche dopo i tentativi di sistemare la Protezione sistema. Il codice esatto è nel registro di BraleTra (Impostazioni → Cartelle BraleTra).", "Point not created: Windows refused it even after the attempts to fix System Protection. The exact code is in the BraleTra log (Settings → BraleTra folders).")
                : Loc.T("Punto non creato. {0}", "Point not created. {0}", diagnosi);
            TieniLEsito();
        }
        catch (Exception ex) { StatusText = MessaggioDiErrore.PerLUtente("ripristino", "gestione dei punti di ripristino", ex); }
        finally
        {
            Avanzamento.Finisci();
            // The creation flag is cleared in finally, even on an exception or an early return.
            _creandoIlPunto = false;
            IsBusy = false;
        }
    }

    private string _istruzioneRipristino = "";
    public string IstruzioneRipristino { get => _istruzioneRipristino; private set { SetProperty(ref _istruzioneRipristino, value); OnPropertyChanged(nameof(HaIstruzioneRipristino)); } }
    public bool HaIstruzioneRipristino => !string.IsNullOrWhiteSpace(IstruzioneRipristino);

    private async Task TornaAPuntoAsync(RestorePoint? punto)
    {
        if (punto == null || IsBusy)
            return;
        // I programmi installati servono al foglio che chiede conferma
        List<InstalledProgram>? programmi = null;
        IsBusy = true;
        Avanzamento.Inizia(Loc.T("Lettura dei programmi installati…", "Reading the installed programs…"), 0);
        try
        {
            programmi = await Task.Run(() => LeggiProgrammi()).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log.Warn("ripristino", $"programmi per la conferma non letti: {ex.Message}");
        }
        finally { Avanzamento.Finisci(); IsBusy = false; }

        // When there is a warning about BraleTra, the third argument of Confirm becomes false.
        // This is the same flag that CreatePointAsync passes as true.
        bool testoAvviso = RestorePointService.AvvisoSuBraleTra(punto, RestorePointService.DataDiQuestaInstallazione()).Length > 0;
        if (!DangerGate.Confirm(
            Loc.T("Tornare a questo punto?", "Go back to this point?"),
            RestorePointService.TestoConferma(punto, RestorePointService.DataDiQuestaInstallazione(), programmi),
            !testoAvviso, Loc.T("Torna a questo punto", "Go back to this point"), Loc.T("Annulla", "Cancel"))) return;

        // I programmi installati si annotano prima che il ripristino scenda sopra il sistema.
        if (programmi != null) RipristinoDelSistema.Annota(punto, programmi);

        if (_service.ApriRipristinoSuPunto(punto))
        {
            IstruzioneRipristino = RestorePointService.IstruzioneScelta(punto);
            // Il controllo dopo il ripristino si fa da solo, alla lettura successiva
            // (ControllaDopoIlRiavvio).
            StatusText = Loc.T("Ripristino di Windows aperto: scegli il punto indicato qui sotto.", "Windows restore opened: pick the point shown below.");
        }
        else
        {
            IstruzioneRipristino = "";
            StatusText = Loc.T("Il Ripristino di Windows non si è aperto. Aprilo a mano: tasto Windows, scrivi “Crea un punto di ripristino”, poi “Ripristino configurazione di sistema”.", "Windows System Restore didn't open. Open it by hand: press the Windows key, type “Create a restore point”, then “System Restore”.");
        }
    }

    private void OpenWindowsRestore()
    {
        _service.OpenWindowsRestoreUI();
        StatusText = Loc.T("Aperto lo strumento di ripristino di Windows: le istruzioni sono nella sua finestra.", "The Windows restore tool is open: the instructions are in its window.");
    }

    /// <summary>
    /// This can be set from inside the assembly, so the program read can be replaced without going
    /// through UninstallerService.
    /// </summary>
    internal static Func<List<InstalledProgram>> LeggiProgrammi { get; set; }
        = () => new UninstallerService().GetInstalledPrograms();
}
