using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

/// <summary>
/// Il nucleo della pagina Riparazioni: i servizi che la leggono, lo stato della lettura, le righe di
/// stampanti, rete, audio e Windows Update, e il quadro delle tessere diviso in famiglie.
/// </summary>
public partial class DiagnosticViewModel
{
    private readonly DiagnosticService _service;
    private readonly ControlloSistemaService? _controlli;
    private readonly INavigationService? _navigazione;
    private readonly CatalogoRisoluzioni? _catalogo;
    private readonly MotoreRisoluzioni? _motore;
    private readonly RiparazioneDiEmergenza? _emergenza;
    private readonly CoordinatoreEmergenza? _coordinatore;

    /// <summary>Gli aggiornamenti che winget ha segnalato, tenuti finché non se ne installa uno.</summary>
    private List<UpdateItem>? _aggiornamentiWinget;
    private bool _lettureIncomplete;
    private Task? _letturaInCorso;
    private bool _misurandoLaVelocita;
    private bool _svuotandoLaCoda;
    /// <summary>Un Ricontrolla chiesto mentre una lettura girava: parte appena la lettura finisce.</summary>
    private bool _ricontrolloInAttesa;
    private long _controlliPartiti;
    private VoceCura? _wuUltimaVoce;
    private bool _ultimaCuraRiuscita;
    private bool _isBusy;
    private bool _statoLetto;
    private bool _printersOk = true;
    private bool _networkOk = true;
    private bool _audioServiceOk = true;
    private bool _wuServiceOk = true;
    private DiagnosiWindowsUpdate? _wuDiagnosi;

    private IAsyncRelayCommand? _loadCommand;
    private IAsyncRelayCommand<string>? _ricontrollaTesseraCommand;
    private IAsyncRelayCommand? _misuraVelocitaCommand;
    private IAsyncRelayCommand<ProgrammaVista>? _cercaAggiornamentoCommand;
    private IAsyncRelayCommand<ProgrammaVista>? _aggiornaIlProgrammaCommand;
    private IAsyncRelayCommand<ProgrammaVista>? _riparaOReinstallaCommand;
    private IRelayCommand<ProgrammaVista>? _apriInDisinstallazioneCommand;
    private IRelayCommand<string>? _apriCartellaProfiloCommand;
    private IRelayCommand? _apriOutlookProvvisorioCommand;
    private IRelayCommand? _proiettaCommand;
    private IRelayCommand? _puliziaDiscoWindowsCommand;
    private IRelayCommand? _apriStoreCommand;
    private IRelayCommand? _apriOraCommand;
    private IRelayCommand? _apriIndicizzazioneCommand;
    private IAsyncRelayCommand? _riparaTuttoCommand;
    private IAsyncRelayCommand? _annullaEmergenzaCommand;
    private IAsyncRelayCommand? _riattivaWindowsUpdateCommand;

    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    /// <summary>Una lettura o un lavoro della pagina è in corso. Quando finisce parte il Ricontrolla rimasto in attesa.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (!SetProperty(ref _isBusy, value) || value || !_ricontrolloInAttesa) return;
            _ricontrolloInAttesa = false;
            _ = LoadAsync(chiestoDaUtente: true);
        }
    }

    /// <summary>Ricontrolla: rilegge tutte le aree come chiesto da chi guarda.</summary>
    public IAsyncRelayCommand LoadCommand => _loadCommand ??= new AsyncRelayCommand(() => LoadAsync(chiestoDaUtente: true));

    /// <summary>La prima lettura completa è arrivata.</summary>
    public bool StatoLetto { get => _statoLetto; private set => SetProperty(ref _statoLetto, value); }

    public bool PrintersOk { get => _printersOk; private set => SetProperty(ref _printersOk, value); }
    public string PrinterSummary { get => _printerSummary; private set => SetProperty(ref _printerSummary, value); }
    public bool NetworkOk { get => _networkOk; private set => SetProperty(ref _networkOk, value); }
    public string NetworkSummary { get => _networkSummary; private set => SetProperty(ref _networkSummary, value); }
    public string AudioDevice { get => _audioDevice; private set => SetProperty(ref _audioDevice, value); }
    public bool AudioServiceOk { get => _audioServiceOk; private set => SetProperty(ref _audioServiceOk, value); }
    public string AudioStatus { get => _audioStatus; private set => SetProperty(ref _audioStatus, value); }
    public bool WuServiceOk { get => _wuServiceOk; private set => SetProperty(ref _wuServiceOk, value); }
    public string WuStatus { get => _wuStatus; private set => SetProperty(ref _wuStatus, value); }
    public string WuEsitoRiparazione { get => _wuEsitoRiparazione; private set => SetProperty(ref _wuEsitoRiparazione, value); }

    /// <summary>La diagnosi di Windows Update; la sua tessera la mostra.</summary>
    public DiagnosiWindowsUpdate? WuDiagnosi
    {
        get => _wuDiagnosi;
        private set
        {
            if (!SetProperty(ref _wuDiagnosi, value)) return;
            WindowsUpdate.Imposta(value);
        }
    }

    /// <summary>L'ultima riparazione di Windows Update si può annullare.</summary>
    public bool WuAnnullabile => _wuUltimaVoce is { Annullabile: true } && !IsBusy;

    public string TitoloControlli { get => _titoloControlli; private set => SetProperty(ref _titoloControlli, value); }
    public string RiepilogoControlli { get => _riepilogoControlli; private set => SetProperty(ref _riepilogoControlli, value); }
    public string LivelloControlli { get => _livelloControlli; private set => SetProperty(ref _livelloControlli, value); }
    public bool CiSonoControlli => Controlli.Count > 0;
    /// <summary>Le righe finte si vedono mentre i controlli girano e non è ancora arrivata nessuna riga.</summary>
    public bool MostraScheletriControlli => IsBusy && Controlli.Count == 0;

    /// <summary>La scia di «Ripara tutto»; vuota dove non c'è la riparazione di emergenza.</summary>
    public EmergenzaVista Emergenza => _coordinatore?.Vista ?? _vistaVuota;

    // ------------------------------------------------------------------ il quadro

    /// <summary>Le famiglie del quadro: chiave, nome e le chiavi delle tessere, nell'ordine della pagina.</summary>
    private static readonly (string Chiave, string It, string En, string[] Tessere)[] FamiglieDelQuadro =
    {
        ("rete", "Rete e internet", "Network and internet", new[] { "rete", "connessione", "wifi" }),
        ("dispositivi", "Dispositivi", "Devices", new[] { "audio", "microfono-webcam", "stampa", "usb", "bluetooth", "video", "schermi" }),
        ("windows", "Windows", "Windows", new[] { "windows-update", "sicurezza-windows", "servizi", "store", "esplora", "ricerca", "ora", "profilo", "certificati" }),
        ("programmi", "Programmi", "Programs", new[] { "programmi", "processo", "outlook", "onedrive" }),
        ("avvio", "Avvio e velocità", "Startup and speed", new[] { "avvio-lento", "avvio-sospetto", "lentezza", "sospensione", "batteria", "temperatura" }),
        ("stabilita", "Stabilità e dischi", "Stability and disks", new[] { "schermata-blu", "ram", "driver", "disco", "spazio-nascosto" }),
    };

    private IReadOnlyList<TesseraGuaio>? _quadro;
    private IReadOnlyList<FamigliaVista>? _famiglie;
    private RiassuntoGuai _riassunto = new("", "", "", 0, 0, 0, 0, "sconosciuto", false);

    /// <summary>Tutte le tessere della pagina, una per area, nell'ordine delle famiglie.</summary>
    public IReadOnlyList<TesseraGuaio> Quadro => _quadro ??= Famiglie.SelectMany(f => f.Tessere).ToList();

    public IReadOnlyList<FamigliaVista> Famiglie => _famiglie ??= FamiglieDelQuadro
        .Select(f => new FamigliaVista(Loc.T(f.It, f.En), f.Tessere.Select(NuovaTessera).ToList(), f.Chiave))
        .ToList();

    /// <summary>Il conto del quadro: quante aree stanno bene, quante sono da controllare o da sistemare.</summary>
    public RiassuntoGuai Riassunto { get => _riassunto; private set => SetProperty(ref _riassunto, value); }

    private TesseraGuaio NuovaTessera(string chiave) => chiave switch
    {
        "rete" => new(chiave, Loc.T("Rete e internet", "Network and internet"), Rete),
        "connessione" => new(chiave, Loc.T("Connessione sicura", "Secure connection"), Connessione),
        "wifi" => new(chiave, Loc.T("Wi-Fi", "Wi-Fi"), Wifi),
        "audio" => new(chiave, Loc.T("Audio", "Audio"), Audio),
        "microfono-webcam" => new(chiave, Loc.T("Microfono e webcam", "Microphone and webcam"), MicrofonoWebcam),
        "stampa" => new(chiave, Loc.T("Stampa", "Printing"), Stampa),
        "usb" => new(chiave, Loc.T("Porte USB", "USB ports"), Usb),
        "bluetooth" => new(chiave, Loc.T("Bluetooth", "Bluetooth"), Bluetooth),
        "video" => new(chiave, Loc.T("Scheda video", "Graphics card"), Video),
        "schermi" => new(chiave, Loc.T("Schermi", "Screens"), Schermi),
        "windows-update" => new(chiave, Loc.T("Windows Update", "Windows Update"), WindowsUpdate),
        "sicurezza-windows" => new(chiave, Loc.T("Sicurezza di Windows", "Windows Security"), SicurezzaWindows),
        "servizi" => new(chiave, Loc.T("Servizi essenziali", "Essential services"), Servizi),
        "store" => new(chiave, Loc.T("App dello Store", "Store apps"), Store),
        "esplora" => new(chiave, Loc.T("Esplora file, Start e barra delle applicazioni", "File Explorer, Start, and taskbar"), Esplora),
        "ricerca" => new(chiave, Loc.T("Ricerca di Windows", "Windows Search"), Ricerca),
        "ora" => new(chiave, Loc.T("Ora e data", "Time and date"), Ora),
        "profilo" => new(chiave, Loc.T("Profilo utente", "User profile"), Profilo),
        "certificati" => new(chiave, Loc.T("Certificati personali", "Personal certificates"), Certificati),
        "programmi" => new(chiave, Loc.T("Programmi che si chiudono da soli", "Programs that crash"), Programmi),
        "processo" => new(chiave, Loc.T("Programma che consuma troppo", "Program using too many resources"), Processo),
        "outlook" => new(chiave, Loc.T("Outlook", "Outlook"), Outlook),
        "onedrive" => new(chiave, Loc.T("OneDrive", "OneDrive"), OneDrive),
        "avvio-lento" => new(chiave, Loc.T("Avvio di Windows", "Windows startup"), AvvioLento),
        "avvio-sospetto" => new(chiave, Loc.T("Cosa parte di nascosto", "What starts in hiding"), AvvioSospetto),
        "lentezza" => new(chiave, Loc.T("Perché è lento", "Why it's slow"), Lentezza),
        "sospensione" => new(chiave, Loc.T("Sospensione e riattivazioni", "Sleep and wake-ups"), Sospensione),
        "batteria" => new(chiave, Loc.T("Batteria", "Battery"), Batteria),
        "temperatura" => new(chiave, Loc.T("Temperature", "Temperatures"), Temperatura),
        "schermata-blu" => new(chiave, Loc.T("Schermate blu", "Blue screens"), SchermataBlu),
        "ram" => new(chiave, Loc.T("Memoria (RAM)", "Memory (RAM)"), Memoria),
        "driver" => new(chiave, Loc.T("Driver", "Drivers"), Driver),
        "disco" => new(chiave, Loc.T("Disco", "Disk"), Disco),
        _ => new(chiave, Loc.T("Spazio nascosto", "Hidden space"), SpazioNascosto),
    };

    /// <summary>Ogni lettura di una tessera rifà il conto del quadro, una volta sola per raffica di letture.</summary>
    private void AgganciaIlQuadroAlleLetture()
    {
        var rifai = new UnaVoltaSola(() => { AggiornaPastiglie(); AggiornaQuadro(); }, DispatcherPriority.Background);
        foreach (var t in Quadro)
            t.Vista.PropertyChanged += (_, _) => rifai.Chiedi();
        RifaiIlContoDelleNascoste();
    }

    /// <summary>Le pastiglie dell'hub: il numero di cose da guardare e il suo colore.</summary>
    private void AggiornaPastiglie()
    {
        OnPropertyChanged(nameof(ContatoreGuai));
        OnPropertyChanged(nameof(LivelloContatoreGuai));
    }

    /// <summary>Rifà il conto del quadro e avvisa le famiglie, le cui righe seguono le aree presenti.</summary>
    private void AggiornaQuadro()
    {
        foreach (var f in Famiglie) f.Rinfresca();
        Riassunto = ContaIlQuadro(Quadro.Select(t => t.Vista).ToList());
    }

    /// <summary>Il conto di un quadro: una tessera nel conto è da sistemare o da controllare; una
    /// messa fuori dal conto o che informa soltanto è da sapere; una che non c'è non riguarda.</summary>
    internal static RiassuntoGuai ContaIlQuadro(IReadOnlyList<GuaioVista> viste)
    {
        var lette = viste.Where(v => v.Letta && !v.InControllo).ToList();
        int nonRiguardano = lette.Count(v => v.NonPresente);
        int daSistemare = lette.Count(v => v.NelConto && v.DaSistemare);
        int daGuardare = lette.Count(v => v.NelConto && !v.DaSistemare);
        int daSapere = lette.Count(v => !v.NonPresente && !v.NelConto && (v.DaContare || v.DaSapere));
        int aPosto = lette.Count - nonRiguardano - daSistemare - daGuardare - daSapere;
        bool letto = lette.Count > 0;
        var livello = !letto ? "sconosciuto" : daSistemare > 0 ? "da-sistemare" : daGuardare > 0 ? "da-guardare" : "ok";
        var titolo = !letto ? ParoleDegliStati.NonLetto
            : daSistemare + daGuardare == 0 ? Loc.T("Tutto in ordine", "All in order")
            : Loc.N(daSistemare + daGuardare, "Una cosa da guardare", "{0} cose da guardare", "One thing to look at", "{0} things to look at");
        var sotto = letto ? Loc.N(aPosto, "un'area a posto", "{0} aree a posto", "one area fine", "{0} areas fine") : "";
        var conto = daSistemare + daGuardare > 0 ? (daSistemare + daGuardare).ToString() : "";
        return new RiassuntoGuai(titolo, sotto, conto, aPosto, daGuardare, daSistemare, nonRiguardano, livello, letto, daSapere);
    }

    /// <summary>Le tessere messe da parte o tenute come informazione seguono le scelte salvate.</summary>
    private void RifaiIlContoDelleNascoste()
    {
        var nascoste = SaluteCorrente.Nascoste;
        var informazioni = SaluteCorrente.Informazioni;
        foreach (var t in Quadro)
        {
            var id = "guai:" + t.Chiave;
            t.Vista.Nascosta = nascoste.Any(c => c.Fonte == "guai" && c.Chiave == id);
            t.Vista.Informazione = informazioni.Any(c => c.Fonte == "guai" && c.Chiave == id);
        }
        AggiornaPastiglie();
        AggiornaQuadro();
    }

    /// <summary>Le misure del giorno sono cambiate: gli aggiornamenti in attesa si rivalutano.</summary>
    private void QuandoCambianoLeMisure() => RivalutaGliAggiornamentiPiuTardi();

    public sealed partial class FamigliaVista
    {
        /// <summary>Le tessere della famiglia, anche quelle delle aree che non ci sono.</summary>
        public IReadOnlyList<TesseraGuaio> Tessere { get; }

        /// <summary>Le righe si ricalcolano: un'area può essere comparsa o sparita.</summary>
        internal void Rinfresca() => OnPropertyChanged(nameof(Righe));
    }
}
