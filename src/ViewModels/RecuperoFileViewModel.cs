using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Recupero;
using BraleTra.Services.Recupero.Anteprima;
using BraleTra.Services.Recupero.Riparazione;

namespace BraleTra.ViewModels;

/// <summary>
/// Recupero file cancellati. Due passi separati, così nessuno scrive per sbaglio dove non deve:
/// prima si <b>scansiona</b> (legge solo), poi si <b>ripristina</b> i file scelti su un
/// <b>altro</b> disco. <b>Mai</b> sul disco che si sta leggendo.
/// La ricerca gira in sottofondo, con avanzamento vero (per settori o per file), e si può
/// interrompere; interrotta, conserva quello che ha trovato finora. I file trovati vengono
/// mostrati mentre la ricerca è ancora in corso, non solo a fine scansione.
/// </summary>
public sealed class RecuperoFileViewModel : ObservableObject, IDisposable
{
    private readonly ServizioRecupero _recupero = new();
    private readonly ServizioRipristino _ripristino = new();
    private readonly ServizioAnteprima _anteprima = new();
    private readonly ServizioRiparazione _riparazione = new();
    private bool _ricercaInCorso;

    private string _radiceDellaRicerca = "";

    private ILettoreVolume? _lettore;
    private CancellationTokenSource? _annulla;

    /// <summary>
    /// Quanti file al massimo si mettono in elenco. Una scansione può trovarne decine di migliaia,
    /// e l'interfaccia non li regge tutti: oltre questa soglia si conta ma non si mostra l'intera lista.
    /// In tal caso l'utente restringe il periodo o la misura.
    /// </summary>
    private const int MassimeRighe = 20000;

    private readonly List<VoceRecupero> _tutte = new();
    private readonly List<VoceRecupero> _ordinate = new();

    private bool _mostraFileDiSistema;
    private SceltaFiltro? _periodo;
    private SceltaFiltro? _misura;
    private SceltaCassetto? _cassetto;
    private string _notaFiltroData = "";
    private int _quantiInteri;
    private int _contoVisibili;
    private int _contoVisibiliInteri;
    private int _contoNascostiDiSistema;
    private long _fermaChiestaAlle;
    private int _quantiPersi;
    private bool _haRiepilogo;
    private string _cartellaDaCercare = "";

    // Perché, in modo veloce, propone di guardare anche in profondità, e dove mettere i file
    // trovati.
    private bool _proponeProfonda;
    private string _perchePropongoAFondo = "";
    private bool _destinazioneDaScegliere;
    private string _problemaDestinazione = "";

    private UnitaRecupero? _unita;
    private VoceRecupero? _selezionata;
    private string _cerca = "";
    private string _cartellaDestinazione = "";
    private string _esitoRecupero = "";
    private string _fileCorrente = "";
    private double _percentuale = -1;
    private bool _inCorso;
    private string _riepilogo = "";
    private string _avviso = "";
    private bool _ricostruisciCartelle;
    private bool _haCercato;
    private bool _soloQuelliCheTornano;
    private OrdineElenco? _ordineFile;
    private bool _haEsito;
    private bool _esitoNegativo;
    private string _cartellaDaAprire = "";

    private RelayCommand? _scegliCartellaDaCercare;
    private RelayCommand? _cercaSuTutto;
    private RelayCommand? _azzeraFiltri;
    private IRelayCommand? _apriCartellaRecuperati;

    private bool _nessunDisco;
    private AnteprimaFile _anteprimaCorrente = new();
    private string _fileDaRiparare = "";
    private string _diagnosiRiparazione = "";
    private string _esitoRiparazione = "";
    private int _esaminatiSenzaEsito;
    private int _quantiEsaminati;
    private int _quantiVuoti;
    private int _giroAnteprima;
    private bool _modoAFondo;
    private bool _soloInteri;
    private bool _sceltaAperta;
    private AsyncRelayCommand? _scansioneRapida;
    private AsyncRelayCommand? _scansioneProfonda;
    private RelayCommand? _interrompi;
    private RelayCommand? _scegliCartella;
    private AsyncRelayCommand? _recupera;
    private RelayCommand? _selezionaTutto;
    private RelayCommand? _selezionaNessuno;
    private AsyncRelayCommand? _aggiornaUnita;
    private RelayCommand? _scegliFileDaRiparare;
    private AsyncRelayCommand? _riparaFile;

    private RelayCommand? _cambia;
    private AsyncRelayCommand? _cercaScelto;

    private bool _inFiltro;

    /// <summary>
    /// Tutto quello che serve per scrivere la conclusione di una ricerca del disco, in linguaggio
    /// semplice, a partire da quello che la scansione ha lasciato.
    /// </summary>
    public StatoDelRecuperoPerIlCoach StatoPerIlCoach => new(
        Unita == null ? "" : Unita.Titolo ?? "",
        InCorso,
        _ricercaInCorso,
        HaCercato,
        _tutte.Count,
        QuantiScelti,
        SiPuoRecuperare,
        ProblemaDestinazione ?? "",
        HaCartellaDaAprire);

    /// <summary>
    /// Dove è partita l'ultima ricerca: la radice del disco letto, fissata quando la scansione è
    /// iniziata. Quando non si è ancora cercato nulla, ripiega sulla radice del disco scelto.
    /// </summary>
    internal string RadiceDiOrigine => _lettore != null && !string.IsNullOrEmpty(_radiceDellaRicerca)
        ? _radiceDellaRicerca
        : Unita == null
            ? ""
            : Unita.Radice ?? "";

    private static string LetteraDi(string radice)
    {
        radice = (radice ?? "").Trim();
        // Only the first character is kept, in upper case, so "d:\" and "D:" both give "D".
        return radice.Length < 1 ? "" : radice.Substring(0, 1).ToUpperInvariant();
    }

    public ObservableCollection<UnitaRecupero> UnitaDisponibili { get; } = new();

    /// <summary>Tutti i file trovati dopo i filtri.</summary>
    public ObservableCollection<VoceRecupero> Voci { get; } = new();

    /// <summary>Gli stessi file mostrati a gruppi.</summary>
    public ObservableCollection<GruppoRisultati> Gruppi { get; } = new();

    // Le scelte dei menu a tendina.
    public ObservableCollection<SceltaFiltro> Periodi { get; } = new();
    public ObservableCollection<SceltaFiltro> Misure { get; } = new();
    public ObservableCollection<SceltaFiltro> Ordini { get; } = new();
    public ObservableCollection<SceltaCassetto> Cassetti { get; } = new();

    public Avanzamento Avanzamento { get; } = new();

    private string _nomeDellaRicerca = "";
    private string _rigaDellaRicerca = "";
    private string _iconaDellaRicerca = "Storage24";

    public RecuperoFileViewModel()
    {
        Unita = null;
        PreparaIFiltri();
        CaricaUnita();
        ProponiDestinazione();
        EsitoRecupero = "";
    }

    public bool HaGruppi => Gruppi.Count > 0;

    public UnitaRecupero? Unita
    {
        get => _unita;
        set
        {
            if (SetProperty(ref _unita, value))
            {
                OnPropertyChanged(nameof(Avvertenza));
                OnPropertyChanged(nameof(HaAvvertenza));
                OnPropertyChanged(nameof(UnitaInParoleSemplici));
                OnPropertyChanged(nameof(HaUnita));
                OnPropertyChanged(nameof(DettagliDelDisco));
                OnPropertyChanged(nameof(TempoAFondo));
                OnPropertyChanged(nameof(TempoVeloce));
                OnPropertyChanged(nameof(SpiegazioneProponiProfonda));
                // Un disco nuovo, e la cartella da guardare non è più di quello: si riparte da lui.
                DimenticaLaCartellaSeEDiUnAltroDisco();
                ProponiDestinazione();
            }
        }
    }

    public string Avvertenza => Unita == null ? "" : Unita.Avvertenza;

    public bool HaAvvertenza => !string.IsNullOrEmpty(Avvertenza);

    public VoceRecupero? Selezionata
    {
        get => _selezionata;
        set
        {
            if (SetProperty(ref _selezionata, value))
            {
                AggiornaAnteprima();
                OnPropertyChanged(nameof(AnteprimaVuota));
                OnPropertyChanged(nameof(MostraSegnoDelTipo));
            }
        }
    }

    public bool InCorso
    {
        get => _inCorso;
        set
        {
            if (SetProperty(ref _inCorso, value))
            {
                OnPropertyChanged(nameof(NonInCorso));
                OnPropertyChanged(nameof(PulsanteRecuperoAcceso));
                OnPropertyChanged(nameof(ConteggioTrovati));
                OnPropertyChanged(nameof(ElencoVuoto));
                OnPropertyChanged(nameof(VuotoPrimaDiCercare));
                OnPropertyChanged(nameof(VuotoDopoAverCercato));
            }
        }
    }

    public bool NonInCorso => !InCorso;

    public bool HaCercato
    {
        get => _haCercato;
        private set
        {
            if (SetProperty(ref _haCercato, value))
            {
                OnPropertyChanged(nameof(NonHaCercato));
                // Prima di cercare si sceglie cosa; a ricerca partita il riquadro si piega
                // su una riga sola perché l'elenco dei file resti visibile senza scorrere.
                OnPropertyChanged(nameof(MostraLaScelta));
                OnPropertyChanged(nameof(MostraRigaCerchiIn));
                OnPropertyChanged(nameof(VuotoPrimaDiCercare));
                OnPropertyChanged(nameof(VuotoDopoAverCercato));
            }
        }
    }

    public bool NonHaCercato => !HaCercato;

    /// <summary>L'unità scelta, con il nome di Windows quando ce l'ha, che vale più della lettera.</summary>
    public string UnitaInParoleSemplici
    {
        get
        {
            if (Unita == null) return Loc.T("nessun disco", "no drive");
            var etichetta = (Unita.Etichetta ?? "").Trim();
            var lettera = (Unita.Lettera ?? "").Trim();
            return etichetta.Length == 0 ? lettera : etichetta + " (" + lettera + ")";
        }
    }

    public bool ProponeProfonda
    {
        get => _proponeProfonda;
        private set
        {
            if (SetProperty(ref _proponeProfonda, value))
            {
                OnPropertyChanged(nameof(SiPuoGuardarePiuAFondo));
            }
        }
    }

    /// <summary>
    /// The "contenuto-azzerato" case explains why a deeper search would not help, so no deep-search
    /// button goes with it.
    /// </summary>
    public bool SiPuoGuardarePiuAFondo => ProponeProfonda && PerchePropongoAFondo != "contenuto-azzerato";

    /// <summary>
    /// Perché propone di provare anche in profondità.
    /// </summary>
    public string PerchePropongoAFondo
    {
        get => _perchePropongoAFondo;
        private set
        {
            if (SetProperty(ref _perchePropongoAFondo, value))
            {
                OnPropertyChanged(nameof(TitoloProponiProfonda));
                OnPropertyChanged(nameof(SpiegazioneProponiProfonda));
            }
        }
    }

    /// <summary>
    /// Il titolo della segnalazione, giusto per il motivo: l'elenco non si legge, oppure c’è ma
    /// i file lì dentro non tornano.
    /// </summary>
    public string TitoloProponiProfonda => PerchePropongoAFondo switch
    {
        "indice-illeggibile" => Loc.T("Impossibile leggere l’elenco dei file di questo disco", "Can't read the list of files on this disk"),
        "niente-che-torna" => Loc.T("Sono stati trovati dei file, ma nessuno è recuperabile", "Some files were found, but none can be recovered"),
        "contenuto-azzerato" => Loc.T("Su questo disco non c’è più niente da riprendere", "There is nothing left to take back on this disk"),
        _ => Loc.T("Qui non è stato trovato niente", "Nothing was found here"),
    };

    /// <summary>
    /// La spiegazione del motivo, e ciò che si può fare al posto della ricerca veloce.
    /// </summary>
    public string SpiegazioneProponiProfonda => PerchePropongoAFondo switch
    {
        "indice-illeggibile" => Loc.T("Il disco tiene un elenco di tutto quello che c’è sopra, e qui quell’elenco non si legge: può essere stato formattato, o essersi rovinato. La ricerca a fondo cerca i file direttamente fra i dati, senza passare di lì. Su questo disco ci vuole {0}; i file ritrovati così tornano con un nome come “Foto 1” o “Documento 2”.", "The disk keeps a list of everything on it, and here that list can't be read: it may have been formatted, or become damaged. The deep search looks for the files straight in the data, without going through it. On this disk it takes {0}; the files found that way come back with a name like “Photo 1” or “Document 2”.", TempoAFondo),
        "niente-che-torna" => Loc.T("Di quelli trovati è rimasto solo il nome, perché al loro posto il computer ha già scritto altro. La ricerca a fondo arriva dove ogni tanto i file vecchi ci sono ancora. Su questo disco ci vuole {0}.", "Of the ones found only the name is left, because the computer has already written something else in their place. A deep search reaches where older files are sometimes still around. On this disk it takes {0}.", TempoAFondo),
        "contenuto-azzerato" => Loc.T("I nomi dei file ci sono ancora, ma il contenuto no: questo disco lo ha già eliminato in modo definitivo. I dischi moderni (SSD) cancellano i dati poco dopo l’eliminazione, e non c’è programma che possa riportare indietro quello che non c’è più. Il recupero funziona bene sulle chiavette USB, sulle schede di memoria delle macchine fotografiche e sui dischi a piatti: lì il contenuto resta.", "The file names are still there, but the content isn't: this disk has already erased it for good. Modern drives (SSDs) really erase the data shortly after deletion, and no program can bring back what is no longer there. Recovery works well on USB drives, on camera memory cards and on hard disk drives: there the content stays."),
        _ => Loc.T("La ricerca a fondo legge anche lo spazio libero del disco, dove restano i file cancellati da tempo o che hanno perso il nome. Su questo disco ci vuole {0}. Se quei file ti servono, provala.", "A deep search also reads the disk's free space, where files deleted long ago or that lost their name remain. On this disk it takes {0}. If you need those files, try it.", TempoAFondo),
    };

    /// <summary>Vero quando non c'è ancora una cartella dove mettere i file recuperati.</summary>
    public bool DestinazioneDaScegliere
    {
        get => _destinazioneDaScegliere;
        private set
        {
            if (SetProperty(ref _destinazioneDaScegliere, value))
            {
                OnPropertyChanged(nameof(DestinazioneScelta));
                OnPropertyChanged(nameof(SiPuoRecuperare));
                OnPropertyChanged(nameof(PulsanteRecuperoAcceso));
            }
        }
    }

    public bool DestinazioneScelta => !DestinazioneDaScegliere;

    /// <summary>
    /// La cartella dentro al disco letto in cui fermarsi a cercare. Vuota vuol dire “tutto il disco”.
    /// </summary>
    public string CartellaDaCercare
    {
        get => _cartellaDaCercare;
        private set
        {
            if (SetProperty(ref _cartellaDaCercare, value))
            {
                OnPropertyChanged(nameof(CercaSoloInUnaCartella));
                OnPropertyChanged(nameof(CercaSuTuttoIlDisco));
                OnPropertyChanged(nameof(AFondoSenzaCartella));
            }
        }
    }

    public bool CercaSoloInUnaCartella => !string.IsNullOrWhiteSpace(CartellaDaCercare);
    public bool CercaSuTuttoIlDisco => !CercaSoloInUnaCartella;

    public IRelayCommand ScegliCartellaDaCercareCommand => _scegliCartellaDaCercare ??= new RelayCommand(() =>
    {
        try
        {
            var dialogo = new OpenFolderDialog { Title = Loc.T("In quale cartella cercare?", "Which folder to search in?") };
            bool? scelto;
            using (AttivitaInterfaccia.AspettaLaPersona("la scelta di una cartella"))
                scelto = dialogo.ShowDialog();
            if (scelto != true) return;
            CartellaDaCercare = dialogo.FolderName;
            // Se la cartella è in un altro disco da quello scelto, lo si segue: la cartella scelta
            // è la fonte, e il disco deve dire dove si trova.
            AllineaLUnitaAllaCartella();
        }
        catch { }
    });

    public IRelayCommand CercaSuTuttoIlDiscoCommand => _cercaSuTutto ??= new RelayCommand(() => CartellaDaCercare = "");

    /// <summary>
    /// Il filtro da passare alla scansione, o null se non ce n’è.
    /// </summary>
    private FiltroCartella? FiltroDellaCartella()
    {
        if (!CercaSoloInUnaCartella) return null;
        var filtro = new FiltroCartella(CartellaDaCercare);
        return filtro.Attivo ? filtro : null;
    }

    /// <summary>
    /// Si dimentica la cartella da guardare quando non è più di questo disco: si rimanda a tutto
    /// il disco perché è il modo sicuro di ricominciare.
    /// </summary>
    private void DimenticaLaCartellaSeEDiUnAltroDisco()
    {
        if (!CercaSoloInUnaCartella) return;
        try
        {
            var filtro = new FiltroCartella(CartellaDaCercare);
            var lettera = Unita == null ? "" : (Unita.Lettera ?? "").Trim();
            // The folder is forgotten only when both letters are known and differ. A path with no
            // drive letter is kept.
            if (filtro.Unita.Length > 0 && lettera.Length > 0
                && !string.Equals(filtro.Unita, lettera, StringComparison.OrdinalIgnoreCase))
                CartellaDaCercare = "";
        }
        catch { CartellaDaCercare = ""; }
    }

    /// <summary>
    /// Se la cartella scelta è in un altro disco, si passa a quello e la cartella resta la fonte.
    /// </summary>
    private void AllineaLUnitaAllaCartella()
    {
        try
        {
            var filtro = new FiltroCartella(CartellaDaCercare);
            // A folder with no drive letter cannot be matched to a drive, so the selected drive
            // stays as it is.
            if (filtro.Unita.Length == 0) return;
            foreach (var unita in UnitaDisponibili)
            {
                if (string.Equals((unita.Lettera ?? "").Trim(), filtro.Unita, StringComparison.OrdinalIgnoreCase))
                {
                    // Setting Unita runs its setter: destination proposal, and a folder check that
                    // passes because the letters now match.
                    Unita = unita;
                    return;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Un disco da proporre perché ci finiscano i file: diverso da quello in cui si cerca, e
    /// diverso da quello da cui sono cancellati — che è proprio la regola di sicurezza, non un
    /// accorgimento. Il primo pronto e con spazio libero. Se non ce n’è, si lascia la scelta aperta:
    /// è meglio un obbligo che proporre un percorso che poi la scansione rifiuta.
    /// </summary>
    private void ProponiDestinazione()
    {
        try
        {
            var unitaCorrente = Unita == null ? "" : (Unita.Lettera ?? "").Trim();
            var radiceOrigine = RadiceDiOrigine;
            var lettereOrigine = LetteraDi(radiceOrigine);
            foreach (var unita in UnitaDisponibili)
            {
                if (unita == null || !unita.Pronta) continue;
                var lettera = (unita.Lettera ?? "").Trim();
                // Drives without a letter cannot be named as a destination, so they are skipped.
                if (lettera.Length == 0) continue;
                // The drive being searched is never proposed as the destination.
                if (string.Equals(lettera, unitaCorrente, StringComparison.OrdinalIgnoreCase)) continue;
                // The drive of the last search is excluded too, since it can differ from the one
                // selected now.
                if (lettereOrigine.Length > 0
                    && string.Equals(LetteraDi(lettera), lettereOrigine, StringComparison.OrdinalIgnoreCase)) continue;
                // Con meno di mezzo Gigabyte liberi un recupero non ci sta: meglio non proporlo che
                // farlo fallire sul più bello.
                if (unita.ByteLiberi < 512L * 1024 * 1024) continue;
                // Without a known root the letter plus a backslash is used, for example "E:"
                // becomes "E:\".
                var radice = (unita.Radice ?? lettera + "\\").Trim();
                CartellaDestinazione = Path.Combine(radice, Loc.T("BraleTra - File recuperati", "BraleTra - Recovered files"));
                ControllaLaDestinazione();
                return;
            }
        }
        catch { }

        // Reached both when no drive qualifies and after an exception. The destination is left
        // empty, which forces a choice.
        CartellaDestinazione = "";
        ControllaLaDestinazione();
    }

    private void ControllaLaDestinazione()
    {
        var destinazione = (CartellaDestinazione ?? "").Trim();
        if (destinazione.Length == 0)
        {
            // An empty destination is not a problem to report, only a choice still to make, so
            // ProblemaDestinazione is cleared.
            DestinazioneDaScegliere = true;
            ProblemaDestinazione = "";
            return;
        }
        DestinazioneDaScegliere = false;
        try
        {
            // La stessa verifica dello scrivere, fatta già qui: meglio dire “non va” subito, e
            // senza toccare il disco, che dopo una ricerca e al momento di salvare.
            var verifica = RegoleDiSicurezza.VerificaDestinazione(RadiceDiOrigine, destinazione, 0);
            ProblemaDestinazione = verifica.Consentito ? "" : verifica.Spiegazione;
        }
        catch (Exception ex)
        {
            ProblemaDestinazione = MessaggioDiErrore.PerLUtente("recupero", "controllo della cartella di destinazione", ex);
        }
    }

    /// <summary>Perché non si può mettere qui: non un altro disco, o non c’è spazio. Vuoto se va bene.</summary>
    public string ProblemaDestinazione
    {
        get => _problemaDestinazione;
        private set
        {
            if (SetProperty(ref _problemaDestinazione, value))
            {
                OnPropertyChanged(nameof(HaProblemaDestinazione));
                OnPropertyChanged(nameof(SiPuoRecuperare));
                OnPropertyChanged(nameof(PulsanteRecuperoAcceso));
            }
        }
    }

    public bool HaProblemaDestinazione => !string.IsNullOrEmpty(ProblemaDestinazione);

    public bool SiPuoRecuperare => !DestinazioneDaScegliere && !HaProblemaDestinazione;

    public bool PulsanteRecuperoAcceso => NonInCorso && SiPuoRecuperare;
    public bool ElencoVuoto => Voci.Count == 0 && !InCorso;
    public bool VuotoPrimaDiCercare => ElencoVuoto && !HaCercato;
    public bool VuotoDopoAverCercato => ElencoVuoto && HaCercato;
    public bool AnteprimaVuota => Selezionata == null;

    public bool RicostruisciCartelle
    {
        get => _ricostruisciCartelle;
        set => SetProperty(ref _ricostruisciCartelle, value);
    }

    public bool MostraFileDiSistema
    {
        get => _mostraFileDiSistema;
        set
        {
            if (SetProperty(ref _mostraFileDiSistema, value)) Filtra();
        }
    }

    public bool SoloQuelliCheTornano
    {
        get => _soloQuelliCheTornano;
        set
        {
            if (SetProperty(ref _soloQuelliCheTornano, value)) Filtra();
        }
    }

    public SceltaFiltro? PeriodoScelto
    {
        get => _periodo;
        set
        {
            if (SetProperty(ref _periodo, value)) Filtra();
        }
    }

    public SceltaFiltro? MisuraScelta
    {
        get => _misura;
        set
        {
            if (SetProperty(ref _misura, value)) Filtra();
        }
    }

    /// <summary>
    /// L'ordine dei file trovati: le colonne dell'elenco e il menu a tendina sono la stessa scelta.
    /// </summary>
    public OrdineElenco OrdineFile => _ordineFile ??= CreaOrdineFile();

    private OrdineElenco CreaOrdineFile()
    {
        var colonne = new List<ColonnaOrdine>();
        foreach (var chiave in FiltriRisultati.OrdiniInOrdine)
        {
            var (nome, notaPerChiSente) = FiltriRisultati.NomeOrdine(chiave);
            // These three keys are numeric and take a different natural direction in the list.
            var numerica = chiave == "data" || chiave == "eliminazione" || chiave == "dimensione";
            // The value selector returns null: sorting is done here with
            // FiltriRisultati.Confronta, not through the columns.
            colonne.Add(new ColonnaOrdine(chiave, nome, notaPerChiSente, _ => null, numerica));
        }
        var ordine = new OrdineElenco("recupero-file", colonne, predefinita: "recuperabilita");
        ordine.Cambiato += (_, __) => DopoCambioOrdine();
        return ordine;
    }

    /// <summary>
    /// L'ordine scelto nei filtri, per il menu a tendina. Legge e scrive la stessa scelta delle colonne.
    /// </summary>
    public SceltaFiltro? OrdineScelto
    {
        get => Trova(Ordini, OrdineFile.Colonna);
        // Choosing the column already in use does nothing; OrdinaPer on the same key could reverse
        // the direction.
        set { if (value != null && value.Chiave != OrdineFile.Colonna) OrdineFile.OrdinaPer(value.Chiave); }
    }

    /// <summary>
    /// True when the current direction differs from the column's natural one, which is descending
    /// for dates and sizes.
    /// </summary>
    public bool OrdineAllIndietro => OrdineFile.Discendente != OrdineFile.SceltaCorrente.PartePerDecrescente;
    public IRelayCommand<string> OrdinaPerCommand => OrdineFile.OrdinaPerCommand;

    private void DopoCambioOrdine()
    {
        OnPropertyChanged(nameof(OrdineScelto));
        OnPropertyChanged(nameof(OrdineAllIndietro));
        RiordinaTutto();
        Filtra();
        AvvisaLeFrecce();
    }

    /// <summary>La freccia della colonna per cui si ordina; vuota su tutte le altre.</summary>
    private string Freccia(string chiave) => OrdineFile[chiave];
    public string FrecciaNome => Freccia("nome");
    public string FrecciaDimensione => Freccia("dimensione");
    public string FrecciaData => Freccia("data");
    public string FrecciaStato => Freccia("recuperabilita");

    private void AvvisaLeFrecce()
    {
        OnPropertyChanged(nameof(FrecciaNome));
        OnPropertyChanged(nameof(FrecciaDimensione));
        OnPropertyChanged(nameof(FrecciaData));
        OnPropertyChanged(nameof(FrecciaStato));
    }

    /// <summary>
    /// Quanti file sono stati trovati danneggiati o solo in parte.
    /// </summary>
    public int QuantiDanneggiati =>
        ContaNellElenco(StatoRecupero.Danneggiato) + ContaNellElenco(StatoRecupero.Parziale);
    public bool CiSonoDanneggiati => QuantiDanneggiati > 0;

    /// <summary>Quello che va nella sezione dei danneggiati: a parole, anche con uno solo.</summary>
    public string EtichettaDanneggiati
    {
        get
        {
            int n = QuantiDanneggiati;
            return n == 1
                ? Loc.T("1 file trovato è danneggiato: si vede in elenco, ma non si può recuperare perché non si aprirebbe.", "1 file found is damaged: it's listed, but can't be recovered because it wouldn't open.")
                : Loc.T("{0} file trovati sono danneggiati: si vedono in elenco, ma non si possono recuperare perché non si aprirebbero.", "{0} files found are damaged: they are listed, but can't be recovered because they wouldn't open.", n);
        }
    }

    /// <summary>
    /// Il cassetto scelto: filtra per tipo, nulla di più.
    /// </summary>
    public SceltaCassetto? CassettoScelto
    {
        get => _cassetto;
        set
        {
            if (SetProperty(ref _cassetto, value)) Filtra();
        }
    }

    /// <summary>
    /// Perché, con il filtro della data, dei file restano fuori: i file senza data non vengono
    /// nascosti senza avviso.
    /// </summary>
    public string NotaFiltroData
    {
        get => _notaFiltroData;
        private set { if (SetProperty(ref _notaFiltroData, value)) OnPropertyChanged(nameof(HaNotaFiltroData)); }
    }

    public bool HaNotaFiltroData => !string.IsNullOrEmpty(NotaFiltroData);
    public bool HaFiltriAccesi => Chiave(_periodo) != "sempre"
                                  || Chiave(_misura) != "qualsiasi"
                                  || _cassetto != null
                                  || !string.IsNullOrWhiteSpace(Cerca);

    public IRelayCommand AzzeraFiltriCommand => _azzeraFiltri ??= new RelayCommand(() =>
    {
        _periodo = Trova(Periodi, "sempre");
        _misura = Trova(Misure, "qualsiasi");
        _cassetto = null;
        _cerca = "";
        OnPropertyChanged(nameof(PeriodoScelto));
        OnPropertyChanged(nameof(MisuraScelta));
        OnPropertyChanged(nameof(CassettoScelto));
        OnPropertyChanged(nameof(Cerca));
        Filtra();
    });

    /// <summary>
    /// Riempie i menu a tendina dei filtri. Le chiavi e le parole stanno in FiltriRisultati:
    /// qui si traduce soltanto ciò che era già scritto.
    /// </summary>
    private void PreparaIFiltri()
    {
        foreach (var chiave in FiltriRisultati.PeriodiInOrdine)
        {
            var (nome, nomeRidotto) = FiltriRisultati.NomePeriodo(chiave);
            Periodi.Add(new SceltaFiltro(chiave, Loc.T(nome, nomeRidotto)));
        }
        foreach (var chiave in FiltriRisultati.MisureInOrdine)
        {
            var (nome, nomeRidotto) = FiltriRisultati.NomeMisura(chiave);
            Misure.Add(new SceltaFiltro(chiave, Loc.T(nome, nomeRidotto)));
        }
        foreach (var chiave in FiltriRisultati.OrdiniInOrdine)
        {
            var (nome, nomeRidotto) = FiltriRisultati.NomeOrdine(chiave);
            Ordini.Add(new SceltaFiltro(chiave, Loc.T(nome, nomeRidotto)));
        }
        _periodo = Trova(Periodi, "sempre");
        _misura = Trova(Misure, "qualsiasi");
    }

    private static SceltaFiltro? Trova(ObservableCollection<SceltaFiltro> dove, string chiave)
    {
        foreach (var voce in dove)
            if (voce.Chiave == chiave) return voce;
        // An unknown key falls back to the first choice. A filter is therefore never left null
        // while choices exist.
        return dove.Count > 0 ? dove[0] : null;
    }

    private static string Chiave(SceltaFiltro? voce) => voce?.Chiave ?? "";

    public string Cerca
    {
        get => _cerca;
        set { if (SetProperty(ref _cerca, value)) Filtra(); }
    }

    public string CartellaDestinazione { get => _cartellaDestinazione; set { if (SetProperty(ref _cartellaDestinazione, value)) { OnPropertyChanged(nameof(RigaDelRecupero)); OnPropertyChanged(nameof(RigaDiscoDestinazione)); } } }
    public string EsitoRecupero { get => _esitoRecupero; set => SetProperty(ref _esitoRecupero, value); }
    public string FileCorrente { get => _fileCorrente; set => SetProperty(ref _fileCorrente, value); }
    public double Percentuale
    {
        get => _percentuale;
        set { if (SetProperty(ref _percentuale, value)) { OnPropertyChanged(nameof(SiSaAChePuntoSiamo)); OnPropertyChanged(nameof(AChePuntoSiamo)); } }
    }
    public bool SiSaAChePuntoSiamo => Percentuale >= 0;
    public string AChePuntoSiamo => Percentuale < 0
        ? ""
        : ((int)Percentuale).ToString(CultureInfo.CurrentCulture) + "%";

    public string Riepilogo
    {
        get => _riepilogo;
        set { if (SetProperty(ref _riepilogo, value)) OnPropertyChanged(nameof(RigaInCorso)); }
    }

    public string Avviso { get => _avviso; set { if (SetProperty(ref _avviso, value)) OnPropertyChanged(nameof(HaAvviso)); } }
    public bool HaAvviso => !string.IsNullOrEmpty(Avviso);
    /// <summary>
    /// True quando c’è un esito del recupero da mostrare (riuscito o no).
    /// </summary>
    public bool HaEsito
    {
        get => _haEsito;
        private set => SetProperty(ref _haEsito, value);
    }

    /// <summary>
    /// Vero quando il recupero non ha riportato indietro neanche un file.
    /// </summary>
    public bool EsitoNegativo
    {
        get => _esitoNegativo;
        private set => SetProperty(ref _esitoNegativo, value);
    }

    /// <summary>
    /// La cartella con i file appena recuperati, se c’è.
    /// </summary>
    public string CartellaDaAprire
    {
        get => _cartellaDaAprire;
        private set
        {
            if (SetProperty(ref _cartellaDaAprire, value)) OnPropertyChanged(nameof(HaCartellaDaAprire));
        }
    }

    public bool HaCartellaDaAprire => !string.IsNullOrEmpty(CartellaDaAprire);
    public IRelayCommand ApriCartellaRecuperatiCommand => _apriCartellaRecuperati ??= new RelayCommand(() =>
    {
        if (string.IsNullOrEmpty(CartellaDaAprire)) return;
        var messaggio = Apri.Cartella(CartellaDaAprire);
        if (messaggio.Length > 0) Avviso = messaggio;
    });

    /// <summary>
    /// True quando non c’è neanche un disco.
    /// </summary>
    public bool NessunDisco { get => _nessunDisco; private set => SetProperty(ref _nessunDisco, value); }

    public AnteprimaFile AnteprimaCorrente
    {
        get => _anteprimaCorrente;
        set
        {
            if (SetProperty(ref _anteprimaCorrente, value))
            {
                OnPropertyChanged(nameof(AnteprimaImmagine));
                OnPropertyChanged(nameof(AnteprimaTesto));
                OnPropertyChanged(nameof(AnteprimaMessaggio));
                OnPropertyChanged(nameof(MostraImmagine));
                OnPropertyChanged(nameof(MostraTesto));
                OnPropertyChanged(nameof(MostraMessaggio));
                OnPropertyChanged(nameof(MostraSegnoDelTipo));
            }
        }
    }

    public byte[]? AnteprimaImmagine => AnteprimaCorrente.Immagine;
    public string AnteprimaTesto => AnteprimaCorrente.Testo;
    public string AnteprimaMessaggio => AnteprimaCorrente.Messaggio;
    public bool MostraImmagine => AnteprimaCorrente.Tipo == TipoAnteprima.Immagine;
    public bool MostraTesto => AnteprimaCorrente.Tipo == TipoAnteprima.Testo;
    public bool MostraMessaggio => !string.IsNullOrEmpty(AnteprimaCorrente.Messaggio);

    /// <summary>
    /// Il segno del tipo, grande, dove non c'è un'immagine né un testo da mostrare.
    /// </summary>
    public bool MostraSegnoDelTipo
        => Selezionata != null && !MostraImmagine && !MostraTesto && Selezionata.SiPuoRecuperare;

    public string FileDaRiparare { get => _fileDaRiparare; set => SetProperty(ref _fileDaRiparare, value); }
    public string DiagnosiRiparazione { get => _diagnosiRiparazione; set => SetProperty(ref _diagnosiRiparazione, value); }
    public string EsitoRiparazione { get => _esitoRiparazione; set => SetProperty(ref _esitoRiparazione, value); }

    public IAsyncRelayCommand ScansioneRapidaCommand => _scansioneRapida ??= new AsyncRelayCommand(() => Scansiona(false));
    public IAsyncRelayCommand ScansioneProfondaCommand => _scansioneProfonda ??= new AsyncRelayCommand(() => Scansiona(true));
    public IRelayCommand InterrompiCommand => _interrompi ??= new RelayCommand(() =>
    {
        _fermaChiestaAlle = Stopwatch.GetTimestamp();
        try { _annulla?.Cancel(); } catch { }
    });

    public IRelayCommand AggiornaUnitaCommand => _aggiornaUnita ??= new AsyncRelayCommand(CaricaUnitaInSottofondo);
    public IRelayCommand SelezionaTuttoCommand => _selezionaTutto ??= new RelayCommand(() => Spunta(true));
    public IRelayCommand SelezionaNessunoCommand => _selezionaNessuno ??= new RelayCommand(() => Spunta(false));

    public IRelayCommand ScegliCartellaCommand => _scegliCartella ??= new RelayCommand(() =>
    {
        try
        {
            var dialogo = new OpenFolderDialog
            {
                Title = Loc.T("Dove salvare i file recuperati? (su un altro disco)", "Where to save the recovered files? (on another disk)"),
            };
            bool? scelto;
            using (AttivitaInterfaccia.AspettaLaPersona("la scelta di una cartella"))
                scelto = dialogo.ShowDialog();
            if (scelto != true) return;
            CartellaDestinazione = dialogo.FolderName;
            ControllaLaDestinazione();
        }
        catch { }
    });

    public IAsyncRelayCommand RecuperaCommand => _recupera ??= new AsyncRelayCommand(Recupera);

    public IRelayCommand ScegliFileDaRiparareCommand => _scegliFileDaRiparare ??= new RelayCommand(() =>
    {
        try
        {
            var dialogo = new OpenFileDialog
            {
                Title = Loc.T("Quale file riparare?", "Which file to repair?"),
                Filter = Loc.T("File riparabili|*.zip;*.docx;*.xlsx;*.pptx;*.jpg;*.jpeg;*.txt;*.log;*.csv;*.xml;*.json|Tutti i file|*.*", "Repairable files|*.zip;*.docx;*.xlsx;*.pptx;*.jpg;*.jpeg;*.txt;*.log;*.csv;*.xml;*.json|All files|*.*"),
            };
            bool? scelto;
            using (AttivitaInterfaccia.AspettaLaPersona("la scelta di una cartella"))
                scelto = dialogo.ShowDialog();
            if (scelto != true) return;
            FileDaRiparare = dialogo.FileName;
            EsitoRiparazione = "";
            DiagnosiRiparazione = _riparazione.Analizza(FileDaRiparare).Diagnosi;
        }
        catch { }
    });

    public IAsyncRelayCommand RiparaFileCommand => _riparaFile ??= new AsyncRelayCommand(Ripara);

    /// <summary>
    /// Rilegge i dischi senza ricominciare la schermata da capo. Tiene il disco già scelto quando
    /// c’è ancora: è quello su cui si pensava di lavorare.
    /// </summary>
    internal void RicaricaDa(IList<UnitaRecupero> elenco)
    {
        var letteraScelta = Unita == null ? "" : (Unita.Lettera ?? "").Trim();

        UnitaDisponibili.Clear();
        if (elenco != null) foreach (var unita in elenco) UnitaDisponibili.Add(unita);

        UnitaRecupero? daTenere = null;
        if (letteraScelta.Length > 0)
        {
            foreach (var unita in UnitaDisponibili)
            {
                if (string.Equals((unita.Lettera ?? "").Trim(), letteraScelta, StringComparison.OrdinalIgnoreCase))
                { daTenere = unita; break; }
            }
        }

        // The previously selected drive is kept if it is still connected. Otherwise the first one,
        // or none.
        if (daTenere != null) Unita = daTenere;
        else Unita = UnitaDisponibili.Count > 0 ? UnitaDisponibili[0] : null;

        NessunDisco = UnitaDisponibili.Count == 0;
    }

    private void CaricaUnita()
    {
        try { RicaricaDa(Volumi.Elenco()); }
        catch (Exception ex) { Avviso = MessaggioDiErrore.PerLUtente("recupero", "lettura dei dischi collegati", ex); }
        // Reproposed only when no usable destination remains, so a folder the person chose is not
        // replaced.
        if (!SiPuoRecuperare) ProponiDestinazione();
    }

    /// <summary>
    /// Rilegge i dischi collegati fuori dal thread dell'interfaccia.
    /// </summary>
    private async Task CaricaUnitaInSottofondo()
    {
        IList<UnitaRecupero> elenco;
        try { elenco = await Task.Run(Volumi.Elenco); }
        catch (Exception ex)
        {
            Avviso = MessaggioDiErrore.PerLUtente("recupero", "lettura dei dischi collegati", ex);
            if (!SiPuoRecuperare) ProponiDestinazione();
            return;
        }
        RicaricaDa(elenco);
        if (!SiPuoRecuperare) ProponiDestinazione();
    }

    private async Task Scansiona(bool profonda)
    {
        // A second start is ignored while a search, recovery or repair is running, since they
        // share the reader and the cancellation source.
        if (InCorso) return;
        if (Unita == null)
        {
            Avviso = Loc.T("Scegli prima il disco o la chiavetta in cui cercare.", "First choose the disk or USB drive to search in.");
            return;
        }

        HaEsito = false;
        PreparaLaRicerca(profonda);
        _ricercaInCorso = true;
        InCorso = true;
        HaCercato = true;
        HaRiepilogo = false;
        ProponeProfonda = false;
        Avviso = "";
        Riepilogo = "";
        Percentuale = -1;
        _tutte.Clear();
        _ordinate.Clear();
        Voci.Clear();
        _contoVisibili = 0;
        _contoVisibiliInteri = 0;
        _contoNascostiDiSistema = 0;
        _fermaChiestaAlle = 0;
        Selezionata = null;
        EsitoRecupero = "";
        // The reader from the previous search is released before a new one is made; each search
        // reads through its own reader.
        ChiudiLettore();
        // Each search gets a new cancellation source, so a stop requested earlier does not cancel
        // this one.
        RinnovaIlFermaTutto();
        // The token is taken now, so the background work keeps this search's token even if the
        // source is replaced later.
        var token = _annulla!.Token;
        // The root is copied for the background lambda, which must not read Unita from another
        // thread.
        var radice = Unita.Radice;
        // La ricerca a fondo guarda tutto il disco.
        if (profonda && CercaSoloInUnaCartella) CartellaDaCercare = "";
        var filtro = FiltroDellaCartella();

        var arrivati = new TrovatiAPacchetti(this);

        // Avanzamento starts undetermined. Progress switches it to a percentage only once the scan
        // reports one.
        Avanzamento.Inizia(profonda ? Loc.T("Ricerca a fondo in corso: ci vorranno delle ore.", "Deep search in progress: this will take hours.") : Loc.T("Ricerca in corso…", "Searching…"));

        var progresso = new Progress<AvanzamentoScansione>(a =>
        {
            FileCorrente = a.Fase;
            Percentuale = a.Percentuale;
            Riepilogo = Loc.T("Esaminati finora: {0}", "Examined so far: {0}", a.Trovati);
            var dettaglio = string.IsNullOrWhiteSpace(a.Fase) ? Riepilogo : a.Fase + "  ·  " + Riepilogo;
            // Finché non si sa a che punto è la scansione si mostra solo il passo; poi la percentuale.
            if (a.Percentuale >= 0)
            {
                // The bar counts in percentage points: the total is 100 and each report sets the
                // points reached.
                Avanzamento.TotaleNoto(100);
                Avanzamento.Fatti((int)a.Percentuale, dettaglio);
            }
            else
            {
                Avanzamento.Passo(dettaglio);
            }
        });

        try
        {
            // La lettura gira su un thread fuori dall’interfaccia, e su un lettore proprio.
            var risultato = await Task.Run(() =>
            {
                var lettore = new LettoreDispositivo(radice);
                // The reader and its root are stored so that previews and recovery can read from
                // the same device after the search.
                _lettore = lettore;
                _radiceDellaRicerca = radice;
                return profonda
                    ? _recupero.ScansioneProfonda(lettore, radice, progresso, token, arrivati)
                    : _recupero.ScansioneRapida(lettore, radice, progresso, token, arrivati, filtro);
            }, token);

            // Si versano i file ancora in coda prima di aggiornare il conto e riordinare.
            await arrivati.VersaTuttoAsync();
            Filtra();

            Avviso = risultato.Avviso;

            // Un disco che azzera i file cancellati: lo si dice per quello che è, non come un
            // errore del programma.
            if (PercheProfonda.IlDiscoHaButtatoViaTutto(risultato) && risultato.Recuperabili + risultato.Parziali > 0)
            {
                // The first number is the non-empty files met (all found minus empty ones); the
                // second is how many of those were already zeroed.
                var spiegazione = Loc.T("Su questo disco i file cancellati vengono azzerati dal sistema poco dopo: di {0} incontrati, il contenuto è già sparito per {1}. In elenco ci sono quelli rimasti; degli altri resta solo il nome.", "On this drive deleted files are zeroed by the system shortly after: of {0} encountered, the content is already gone for {1}. The ones listed here are the few that survived; of the others only the name remains.", risultato.File.Count - risultato.Vuoti, risultato.Azzerati);
                Avviso = string.IsNullOrEmpty(Avviso) ? spiegazione : Avviso + " " + spiegazione;
            }

            // QuantiInteri is counted over every file found, including those the filters hide.
            QuantiInteri = ContaNellElenco(StatoRecupero.Recuperabile);
            QuantiPersi = risultato.Sovrascritti;
            _quantiVuoti = risultato.Vuoti;
            QuantiEsaminati = risultato.File.Count;
            HaRiepilogo = true;
            // After a deep search there is nothing deeper to propose, so the reason is always
            // empty.
            PerchePropongoAFondo = profonda ? "" : PercheProfonda.Decidi(risultato, _tutte.Count);
            // Raised explicitly because PerchePropongoAFondo can change without ProponeProfonda
            // changing, and SiPuoGuardarePiuAFondo depends on both.
            OnPropertyChanged(nameof(SiPuoGuardarePiuAFondo));
            ProponeProfonda = PerchePropongoAFondo.Length > 0;
        }
        catch (OperationCanceledException)
        {
            // The time of the stop request was taken by InterrompiCommand. Zero means the
            // cancellation did not come from that button, and then no timing is logged.
            var chiesta = _fermaChiestaAlle;
            if (chiesta != 0)
                Log.Info("recupero", $"ricerca fermata {(long)Stopwatch.GetElapsedTime(chiesta).TotalMilliseconds} ms dopo la richiesta; file trovati fin li': {_tutte.Count}");
            // I file trovati prima dell’interruzione restano: si mostrano e volendolo si recuperano.
            Filtra();
            Avviso = FraseRicercaInterrotta(_contoVisibili);
        }
        catch (UnauthorizedAccessException)
        {
            Avviso = Loc.T("Mancano i permessi per leggere questo disco: riapri BraleTra come amministratore.", "There aren't enough permissions to read this disk: to really look inside it, reopen BraleTra as administrator.");
        }
        catch (Exception ex)
        {
            Avviso = MessaggioDiErrore.PerLUtente("recupero", "ricerca dei file", ex);
        }
        finally
        {
            // Se l'ordinamento in sottofondo non riesce, si rifà sul thread.
            try { await RiordinaTuttoInSottofondoAsync().ConfigureAwait(true); } catch { RiordinaTutto(); }
            Avanzamento.Finisci();
            _ricercaInCorso = false;
            InCorso = false;
            Percentuale = -1;
            FileCorrente = "";
            // Filtering again after the sort, with InCorso already false, refreshes the counts
            // that show "finora" only while the search runs.
            Filtra();
        }
    }

    private async Task Recupera()
    {
        if (InCorso) return;

        // Only files in the shown list are taken. Ticked files hidden by the filters are left out
        // of the recovery.
        var scelti = new List<FileRecuperabile>();
        foreach (var voce in Voci)
            if (voce.Scelto) scelti.Add(voce.File);

        if (scelti.Count == 0)
        {
            Avviso = Loc.T("Nessun file scelto: spunta quelli da riportare indietro.", "No file chosen: select the ones to bring back.");
            return;
        }

        // Only emptiness is checked here; the same-drive rule is enforced by the recovery itself,
        // which throws RegolaDiSicurezzaException.
        if (string.IsNullOrWhiteSpace(CartellaDestinazione))
        {
            Avviso = Loc.T("Serve una cartella dove salvarli, su un disco diverso da quello in cui si cerca.", "A folder to save them is needed, on a disk other than the one being searched.");
            return;
        }

        InCorso = true;
        Avviso = "";
        HaEsito = false;
        CartellaDaAprire = "";
        var radice = RadiceDiOrigine;
        var destinazione = CartellaDestinazione;
        var ricostruisci = RicostruisciCartelle;
        TitoloInCorso = Loc.T("Recupero in corso", "Recovery in progress");

        Avanzamento.Inizia(Loc.T("Recupero in corso…", "Recovery in progress…"));

        // Il lavoro gira su un thread fuori dall'interfaccia: l'avanzamento torna nel thread principale.
        var progresso = new Progress<AvanzamentoRipristino>(a =>
        {
            FileCorrente = a.FileCorrente;
            Percentuale = a.Percentuale;
            Riepilogo = Loc.T("Fatti {0} su {1}", "Done {0} of {1}", a.Fatti, a.Totali);
            Avanzamento.TotaleNoto(100);
            // Negative values are clamped to 0, so the bar is never given a negative count.
            Avanzamento.Fatti((int)Math.Max(0, a.Percentuale), a.FileCorrente + "  ·  " + Riepilogo);
        });

        try
        {
            // A new source so that a cancellation left over from the search does not stop the
            // recovery at once.
            RinnovaIlFermaTutto();
            var token = _annulla!.Token;
            // Recovery reads through the reader kept from the last search. The root of that search
            // is passed, not the drive selected now.
            var esito = await Task.Run(() => _ripristino.Ripristina(
                _lettore!, radice, scelti, destinazione,
                new OpzioniRipristino { RicostruisciCartelle = ricostruisci },
                progresso, token), token);

            EsitoRecupero = Loc.T("Fatto. {0}, {1}, {2}.", "Done. {0}, {1}, {2}.",
                Loc.N(esito.Riusciti, "1 file è tornato intero", "{0} file sono tornati interi", "1 file came back whole", "{0} files came back whole"),
                Loc.N(esito.Parziali, "1 è uscito incompleto e non si aprirà", "{0} sono usciti incompleti e non si apriranno", "1 came out incomplete and won't open", "{0} came out incomplete and won't open"),
                Loc.N(esito.Falliti + esito.Saltati, "1 non recuperabile", "{0} non recuperabili", "1 couldn't be recovered", "{0} couldn't be recovered"));
            // Un recupero riuscito tutto: una frase sola, più semplice.
            if (esito.Riusciti > 0 && esito.Parziali + esito.Falliti + esito.Saltati == 0)
            {
                EsitoRecupero = Loc.N(esito.Riusciti, "Fatto: 1 file salvato, intero. Si apre come prima.", "Fatto: {0} file salvati, tutti interi. Si aprono come prima.", "Done: 1 file saved, whole. It opens as before.", "Done: {0} files saved, all whole. They open as before.");
            }
            Riepilogo = Loc.T("Si trovano qui: {0}", "They are here: {0}", esito.CartellaDestinazione);

            // Disco scollegato a metà: si dice quello che è, e non si punta a una cartella vuota.
            var interrotto = !string.IsNullOrEmpty(esito.Avviso);
            // A non-empty Avviso in the result means the drive disconnected during recovery.
            if (interrotto)
            {
                Avviso = esito.Avviso;
                EsitoRecupero = esito.Riusciti > 0
                    ? Loc.N(esito.Riusciti,
                        "Recupero interrotto: il disco si è scollegato. Prima era tornato 1 file, intero.",
                        "Recupero interrotto: il disco si è scollegato. Prima erano tornati {0} file, interi.",
                        "Recovery stopped: the drive was disconnected. Before that 1 file came back, whole.",
                        "Recovery stopped: the drive was disconnected. Before that {0} files came back, whole.")
                    : Loc.T("Recupero interrotto: il disco si è scollegato prima che tornasse un file.", "Recovery stopped: the drive was disconnected before any file came back.");
            }
            if (interrotto && esito.Riusciti == 0) Riepilogo = "";
            // After a disconnection with nothing saved, no folder is offered to open, since it
            // would be empty.
            CartellaDaAprire = interrotto && esito.Riusciti == 0 ? "" : esito.CartellaDestinazione ?? "";
            // A recovery counts as negative whenever no file came back whole, even if some came
            // back partial.
            EsitoNegativo = esito.Riusciti == 0;

            // La schermata con l'esito può essere già lontana: lo si dice anche con una notifica.
            Toast.Show(
                interrotto
                    ? Loc.T("Recupero interrotto: il disco si è scollegato.", "Recovery stopped: the drive was disconnected.")
                    : esito.Riusciti > 0
                        ? Loc.N(esito.Riusciti,
                            "Recupero completato: 1 file tornato intero.",
                            "Recupero completato: {0} file tornati interi.",
                            "Recovery completed: 1 file came back whole.",
                            "Recovery completed: {0} files came back whole.")
                        : Loc.T("Recupero finito: nessun file è tornato intero.", "Recovery finished: no file came back whole."),
                esito.Riusciti > 0 && !interrotto ? ToastKind.Successo : ToastKind.Avviso);
        }
        catch (RegolaDiSicurezzaException rifiutato)
        {
            // Una richiesta non valida la rifiuta la regola di sicurezza: l'avviso è il motivo.
            EsitoRecupero = Loc.T("Nessun file recuperato.", "No file recovered.");
            Riepilogo = "";
            EsitoNegativo = true;
            Avviso = rifiutato.Message;
        }
        catch (RecuperoInterrottoException interruzione)
        {
            EsitoRecupero = string.IsNullOrWhiteSpace(interruzione.Esito?.Avviso) ? Loc.T("Recupero interrotto.", "Recovery stopped.") : interruzione.Esito!.Avviso;
            // Niente "fatto 0 su N" e niente cartella da aprire: non c'è nulla di valido da mostrare.
            Riepilogo = "";
            EsitoNegativo = true;
        }
        catch (OperationCanceledException)
        {
            EsitoRecupero = Loc.T("Recupero interrotto.", "Recovery stopped.");
            Riepilogo = "";
            EsitoNegativo = true;
        }
        catch (Exception ex)
        {
            EsitoRecupero = Loc.T("Il recupero non è riuscito.", "The recovery didn't work.");
            Riepilogo = "";
            EsitoNegativo = true;
            Avviso = MessaggioDiErrore.PerLUtente("recupero", "ripristino dei file scelti", ex);
        }
        finally
        {
            Avanzamento.Finisci();
            InCorso = false;
            Percentuale = -1;
            FileCorrente = "";
            // HaEsito is set in finally, so an outcome is shown whether recovery succeeded, was
            // refused or failed.
            HaEsito = true;
        }
    }

    /// <summary>
    /// Ripara il file scelto; la copia riparata va nella cartella di destinazione, o accanto al
    /// file se non ce n'è una.
    /// </summary>
    private async Task Ripara()
    {
        if (string.IsNullOrWhiteSpace(FileDaRiparare))
        {
            EsitoRiparazione = Loc.T("Scegli prima il file da riparare.", "First choose the file to repair.");
            return;
        }

        InCorso = true;
        var file = FileDaRiparare;
        try
        {
            // Without a destination folder, the repaired copy goes into the folder of the damaged
            // file.
            var cartella = string.IsNullOrWhiteSpace(CartellaDestinazione) ? Path.GetDirectoryName(file) : CartellaDestinazione;
            var esito = await Task.Run(() => _riparazione.Ripara(file, cartella));
            DiagnosiRiparazione = esito.Diagnosi;
            EsitoRiparazione = esito.Esito;
        }
        catch (Exception ex)
        {
            EsitoRiparazione = MessaggioDiErrore.PerLUtente("recupero", "riparazione di un file", ex);
        }
        finally
        {
            InCorso = false;
        }
    }

    /// <summary>Riordina tutti i file trovati sul thread corrente. Se l'ordinamento non riesce, restano nell'ordine in cui sono stati trovati.</summary>
    private void RiordinaTutto()
    {
        _ordinate.Clear();
        _ordinate.AddRange(_tutte);
        var ordine = OrdineFile.Colonna;
        // With no column chosen, _ordinate keeps the arrival order, already copied above.
        if (ordine.Length == 0) return;
        try
        {
            var girato = OrdineAllIndietro;
            _ordinate.Sort((a, b) => FiltriRisultati.Confronta(a.File, b.File, ordine, girato));
        }
        catch
        {
            // Un disco da cui non si riesce a leggere i file (scollegato a metà) non deve rompere l'ordinamento:
            // si lasciano i file come sono stati trovati, senza ordine.
            _ordinate.Clear();
            _ordinate.AddRange(_tutte);
        }
    }

    /// <summary>
    /// Con molti file l'ordinamento si fa su una copia in sottofondo; se non riesce, o se l'elenco
    /// è cambiato nel frattempo, si torna a <see cref="RiordinaTutto"/>.
    /// </summary>
    internal const int RigheDaOrdinareInSottofondo = 5000;

    private async Task RiordinaTuttoInSottofondoAsync()
    {
        var ordine = OrdineFile.Colonna;
        // Below 5,000 files, or with no column chosen, sorting in place is quick enough. Only
        // larger lists go to a background copy.
        if (ordine.Length == 0 || _tutte.Count < RigheDaOrdinareInSottofondo)
        {
            RiordinaTutto();
            return;
        }
        var girato = OrdineAllIndietro;
        // The background sort works on a copy. _tutte can keep growing on the interface thread
        // while the copy is sorted.
        var copia = new List<VoceRecupero>(_tutte);
        var quante = copia.Count;
        var fatto = await Task.Run(() =>
        {
            try
            {
                copia.Sort((a, b) => FiltriRisultati.Confronta(a.File, b.File, ordine, girato));
                return true;
            }
            catch { return false; }
        }).ConfigureAwait(true);
        // If the list grew during the sort, the sorted copy lacks the new files and is thrown
        // away; sorting is redone in place instead. A failed comparison also ends up here.
        if (!fatto || _tutte.Count != quante)
        {
            RiordinaTutto();
            return;
        }
        _ordinate.Clear();
        _ordinate.AddRange(copia);
    }

    /// <summary>
    /// Ri-filtra l'elenco. Evita la ricorsione.
    /// </summary>
    private void Filtra()
    {
        // GiroDeiFiltri changes properties whose setters call Filtra again. This flag turns those
        // nested calls into no-ops instead of nested passes over the list.
        if (_inFiltro) return;
        _inFiltro = true;
        try { GiroDeiFiltri(); }
        finally { _inFiltro = false; }
    }

    private void GiroDeiFiltri()
    {
        Voci.Clear();
        // The sorted copy is used only when it holds exactly the same files. Otherwise (files
        // added since the last sort) arrival order is shown, so no file is missing from the list.
        var origine = _ordinate.Count == _tutte.Count ? _ordinate : _tutte;
        var adesso = DateTime.Now;
        var periodo = Chiave(_periodo);
        var cassetto = _cassetto?.Chiave ?? "";
        var senzaData = 0;
        var quantiPerCassetto = new Dictionary<string, int>(StringComparer.Ordinal);
        var dentroIFiltri = 0;
        var interiPassati = 0;
        var nascosti = 0;
        foreach (var voce in origine)
        {
            // Here confinatoInUnaCartella is false, while the same check on arrival uses true; the
            // two passes do not apply the same rule.
            if (FiltriRisultati.DaNonMostrare(voce.File, confinatoInUnaCartella: false)) continue;
            // System files are counted as hidden before the other filters, so the count reports
            // every one the switch is hiding, even those other filters would also exclude.
            if (!MostraFileDiSistema && voce.DiSistema) nascosti++;
            // The date is skipped here and checked just below. That way files with no date can be
            // counted separately for the note instead of vanishing silently.
            if (!PassaIFiltriDiBase(voce, adesso, saltaLaData: true)) continue;
            // Files without a date are counted only when a period is active; with "sempre" they
            // simply pass.
            if (periodo != "sempre" && FiltriRisultati.SenzaData(voce.File)) { senzaData++; continue; }
            if (!FiltriRisultati.DentroIlPeriodo(voce.File, periodo, adesso)) continue;
            dentroIFiltri++;
            if (voce.SiPuoRecuperare) interiPassati++;
            // Drawer counts are taken before the drawer filter. Each drawer therefore shows how
            // many files it would hold if chosen, not just the ones of the open drawer.
            var cat = voce.Categoria;
            quantiPerCassetto.TryGetValue(cat, out var prima);
            quantiPerCassetto[cat] = prima + 1;
            if (cassetto.Length > 0 && cat != cassetto) continue;
            // Counting goes on past MassimeRighe, but the list stops growing there. The totals
            // stay true even when only 20,000 rows are shown.
            if (Voci.Count < MassimeRighe) Voci.Add(voce);
        }
        AggiornaNotaFiltroData(senzaData);
        _contoVisibili = dentroIFiltri;
        _contoVisibiliInteri = interiPassati;
        _contoNascostiDiSistema = nascosti;

        // Se il cassetto scelto non c'è più, il giro si rifà da capo senza di esso.
        if (RifaiCassetti(quantiPerCassetto))
        {
            GiroDeiFiltri();
            return;
        }
        OnPropertyChanged(nameof(Voci));
        OnPropertyChanged(nameof(HaFiltriAccesi));
        OnPropertyChanged(nameof(SpiegazioneNienteDaRecuperare));
        OnPropertyChanged(nameof(ConteggioTrovati));
        OnPropertyChanged(nameof(TestoDelPulsante));
        OnPropertyChanged(nameof(RigaDeiScelti));
        OnPropertyChanged(nameof(QuantiScelti));
        OnPropertyChanged(nameof(RigaDelRecupero));
        RifaiGruppi();
    }

    private void AggiornaNotaFiltroData(int quanti)
    {
        NotaFiltroData = quanti <= 0
            ? ""
            : Loc.T("Di {0} file non si sa la data, quindi con questo filtro restano fuori. La data non è scritta dentro al file: la teneva il computer in un elenco a parte, e quell’elenco qui non c’è più.", "For {0} files the date is unknown, so this filter leaves them out. The date isn't written inside the file: the computer kept it in a separate list, and that list is no longer here.", quanti);
    }

    /// <summary>
    /// The one-line count is notified even when the value did not change; that only costs a
    /// redundant refresh.
    /// </summary>
    public int QuantiInteri { get => _quantiInteri; private set { SetProperty(ref _quantiInteri, value); OnPropertyChanged(nameof(ContoInUnaRiga)); } }
    public int QuantiPersi { get => _quantiPersi; private set { SetProperty(ref _quantiPersi, value); OnPropertyChanged(nameof(ContoInUnaRiga)); } }

    public string ConteggioTrovati
    {
        get
        {
            if (_tutte.Count == 0) return "";
            var visibili = _contoVisibili;
            var interi = _contoVisibiliInteri;

            // Visible files that would not come back whole, for example 50 visible with 42 whole
            // gives 8.
            var incagliati = visibili - interi;

            var nascostiDiSistema = _contoNascostiDiSistema <= 0
                ? ""
                : " · " + (_contoNascostiDiSistema == 1
                    ? Loc.T("1 file di sistema nascosto", "1 system file hidden")
                    : Loc.T("{0} file di sistema nascosti", "{0} system files hidden", Numero(_contoNascostiDiSistema)));

            // While searching, the visible total is prefixed with "finora" because it is still
            // growing.
            var visibiliFinora = InCorso ? Loc.T("{0} finora", "{0} so far", Numero(visibili)) : Numero(visibili);
            var parteInteri = interi == 1
                ? Loc.T("1 recuperabile", "1 recoverable")
                : Loc.T("{0} recuperabili", "{0} recoverable", Numero(interi));
            var prefissoInCorso = InCorso ? visibiliFinora + " · " : "";

            if (incagliati <= 0) return prefissoInCorso + parteInteri + nascostiDiSistema;
            var parteIncagliati = incagliati == 1
                ? Loc.T("1 non si aprirebbe", "1 wouldn't open")
                : Loc.T("{0} non si aprirebbero", "{0} wouldn't open", Numero(incagliati));
            return prefissoInCorso + parteInteri + " · " + parteIncagliati + nascostiDiSistema;
        }
    }

    public string RigaDelRecupero
    {
        get
        {
            var quanti = QuantiScelti;
            if (quanti == 0) return "";
            var destinazione = CartellaDestinazione;
            return string.IsNullOrEmpty(destinazione)
                ? (quanti == 1 ? Loc.T("1 file scelto.", "1 file chosen.") : Loc.T("{0} file scelti.", "{0} files chosen.", Numero(quanti)))
                : (quanti == 1 ? Loc.T("1 file scelto · verrà salvato in {0}", "1 file chosen · it will be saved in {0}", destinazione) : Loc.T("{0} file scelti · verranno salvati in {1}", "{0} files chosen · they will be saved in {1}", Numero(quanti), destinazione));
        }
    }

    /// <summary>
    /// Counts only the shown rows. RigaDeiScelti instead counts every ticked file, hidden ones
    /// included.
    /// </summary>
    public int QuantiScelti => ContaScelti(Voci);

    internal static int ContaScelti(IEnumerable<VoceRecupero> elenco)
    {
        var conto = 0;
        foreach (var voce in elenco) if (voce.Scelto) conto++;
        return conto;
    }

    /// <summary>Quando la ricerca viene fermata: quanti file restano, in parole.</summary>
    internal static string FraseRicercaInterrotta(int inElenco) =>
        Loc.N(inElenco, "Ricerca interrotta: il file già trovato resta qui.", "Ricerca interrotta: i {0} file già trovati restano qui.", "Search stopped: the file already found stays here.", "Search stopped: the {0} files already found stay here.");

    public bool HaRiepilogo { get => _haRiepilogo; private set => SetProperty(ref _haRiepilogo, value); }

    /// <summary>
    /// Il conto dei file che tornano interi, su una sola riga.
    /// </summary>
    public string ContoInUnaRiga => ConteggioBuono();

    private string ConteggioBuono() => QuantiInteri switch
    {
        1 => Loc.T("Un file torna indietro com’era.", "One file comes back the way it was."),
        > 0 => Loc.T("{0} file tornano indietro come erano.", "{0} files come back the way they were.", Numero(QuantiInteri)),
        _ => "",
    };

    private void QuandoLaVoceCambia(object? mittente, PropertyChangedEventArgs? e)
    {
        // Si rifanno i conti solo quando cambia la scelta di un file.
        if (e == null || e.PropertyName != nameof(VoceRecupero.Scelto)) return;
        OnPropertyChanged(nameof(QuantiScelti));
        OnPropertyChanged(nameof(RigaDelRecupero));
        OnPropertyChanged(nameof(TestoDelPulsante));
        OnPropertyChanged(nameof(RigaDeiScelti));
    }

    private int ContaNellElenco(StatoRecupero stato)
    {
        var n = 0;
        foreach (var voce in _tutte)
            if (voce.File.Stato == stato) n++;
        return n;
    }

    /// <summary>
    /// Tutti i file che la scansione ha esaminato, anche quelli che non compaiono nell'elenco.
    /// </summary>
    public int QuantiEsaminati { get => _quantiEsaminati; private set { if (SetProperty(ref _quantiEsaminati, value)) OnPropertyChanged(nameof(RigaEsaminati)); } }

    public string RigaEsaminati
    {
        get
        {
            // Counts every file found, ignoring the filters. Examined files beyond these were
            // dropped before reaching the list.
            var mostrati = QuantiInteri + QuantiDanneggiati;
            return QuantiEsaminati <= mostrati
                ? ""
                : FraseDegliEsaminati(QuantiEsaminati, mostrati, _quantiVuoti);
        }
    }

    /// <summary>
    /// La frase dei file esaminati, con la spiegazione di quelli che non sono in elenco.
    /// </summary>
    internal static string FraseDegliEsaminati(int esaminati, int mostrati, int vuoti)
    {
        if (esaminati <= mostrati) return "";
        if (vuoti <= 0)
            return Loc.T("Esaminati {0} file in tutto: quelli che non compaiono non hanno più il contenuto, o non si è potuto stabilire se tornerebbero indietro.", "Examined {0} files in all: the ones not listed have no content left, or it couldn't be established whether they would come back.", Numero(esaminati));
        var spiegazioneVuoti = vuoti == 1
            ? Loc.T("1 è nascosto perché vuoto (0 byte): non ha niente da recuperare.", "1 is hidden because it is empty (0 bytes): there is nothing to recover.")
            : Loc.T("{0} sono nascosti perché vuoti (0 byte): non hanno niente da recuperare.", "{0} are hidden because they are empty (0 bytes): there is nothing to recover.", Numero(vuoti));
        var testo = Loc.T("Esaminati {0} file in tutto.", "Examined {0} files in all.", Numero(esaminati)) + " " + spiegazioneVuoti;
        // Files neither shown nor empty. For example 100 examined, 60 shown and 30 empty leaves 10
        // for this extra sentence.
        if (esaminati - mostrati - vuoti > 0)
            testo += " " + Loc.T("Gli altri che non compaiono non hanno più il contenuto, o non si è potuto stabilire se tornerebbero indietro.", "The others not listed have no content left, or it couldn't be established whether they would come back.");
        return testo;
    }

    private static string Numero(int quanti) => quanti.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Rifà i cassetti a partire dai conti per cassetto del giro in corso.
    /// Restituisce vero se la scelta fatta non è tra le nuove, e il giro va fatto da capo.
    /// </summary>
    private bool RifaiCassetti(Dictionary<string, int> quantiPerCassetto)
    {
        var sceltaFatta = _cassetto?.Chiave ?? "";
        var tutti = 0;
        foreach (var n in quantiPerCassetto.Values) tutti += n;

        Cassetti.Clear();
        // The "Tutto" entry has an empty key, the same value meaning "no drawer" in the filters,
        // and its count is the sum of all drawers.
        Cassetti.Add(new SceltaCassetto("", Loc.T("Tutto", "Everything"), CategorieRisultati.IconaTutto(), tutti));
        foreach (var chiave in CategorieRisultati.InOrdine)
        {
            if (!quantiPerCassetto.TryGetValue(chiave, out var quanti) || quanti == 0) continue;
            var (nome, nomeRidotto) = CategorieRisultati.Nome(chiave);
            Cassetti.Add(new SceltaCassetto(chiave, Loc.T(nome, nomeRidotto), CategorieRisultati.Icona(chiave), quanti));
        }

        SceltaCassetto? scelta = null;
        if (sceltaFatta.Length > 0)
            foreach (var c in Cassetti)
                if (c.Chiave == sceltaFatta) { scelta = c; break; }

        // A chosen drawer that now has zero files counts as lost, because empty drawers are not
        // added to Cassetti.
        var persa = sceltaFatta.Length > 0 && scelta == null;

        // Si sostituisce senza passare dal setter, che farebbe un giro da capo (GiroDeiFiltri richiama questo metodo).
        _cassetto = scelta;
        OnPropertyChanged(nameof(CassettoScelto));
        return persa;
    }

    /// <summary>
    /// Avvisa di tutti i conti insieme.
    /// </summary>
    private void AvvisaIConti()
    {
        OnPropertyChanged(nameof(QuantiDanneggiati));
        OnPropertyChanged(nameof(CiSonoDanneggiati));
        OnPropertyChanged(nameof(EtichettaDanneggiati));
        OnPropertyChanged(nameof(ConteggioTrovati));
        OnPropertyChanged(nameof(ElencoVuoto));
        OnPropertyChanged(nameof(VuotoPrimaDiCercare));
        OnPropertyChanged(nameof(VuotoDopoAverCercato));
    }

    /// <summary>
    /// Ogni file trovato si mette in elenco appena arriva, senza aspettare la fine della ricerca.
    /// </summary>
    private void RigaAppenaTrovata(FileRecuperabile file) => AggiungiTrovato(file, true);

    /// <param name="avvisa">True per avvisare subito dei conti; false quando arrivano a pacchetti e l'avviso si dà una volta sola.</param>
    private void AggiungiTrovato(FileRecuperabile file, bool avvisa)
    {
        // Files excluded on arrival are never added to _tutte. They only raise a counter, so they
        // cannot reappear when the filters change.
        if (FiltriRisultati.DaNonMostrare(file, confinatoInUnaCartella: true)) { _esaminatiSenzaEsito++; return; }
        var voce = new VoceRecupero(file);
        voce.PropertyChanged += QuandoLaVoceCambia;
        _tutte.Add(voce);

        var adesso = DateTime.Now;
        // The visible counts are updated per file here, with the date included. GiroDeiFiltri
        // recalculates them from scratch after each full pass.
        if (PassaIFiltriDiBase(voce, adesso, saltaLaData: false))
        {
            _contoVisibili++;
            if (voce.SiPuoRecuperare) _contoVisibiliInteri++;
        }

        // PassaIlFiltro also enforces MassimeRighe, so streaming arrivals respect the same row cap
        // as a full pass.
        if (PassaIlFiltro(voce))
        {
            Voci.Add(voce);
            // A single file is placed in its group directly. Rebuilding every group for each
            // arrival would cost time proportional to the list, again for every file.
            MettiSubitoNelSuoCassetto(voce);
        }
        if (avvisa) AvvisaIConti();
    }

    /// <summary>
    /// Mette un file nel cassetto giusto di Gruppi nel momento in cui arriva, invece di ricomporre
    /// tutto (<see cref="RifaiGruppi"/>) per ogni file. Un cassetto nuovo si inserisce al suo posto
    /// nell'ordine delle categorie.
    /// </summary>
    private void MettiSubitoNelSuoCassetto(VoceRecupero voce)
    {
        var chiave = voce.Gruppo;

        GruppoRisultati? gruppo = null;
        foreach (var g in Gruppi)
            if (string.Equals(g.Chiave, chiave, StringComparison.Ordinal)) { gruppo = g; break; }

        if (gruppo == null)
        {
            gruppo = new GruppoRisultati(chiave);

            var posto = Gruppi.Count;
            var postoDelNuovo = PostoDelCassetto(chiave);
            for (int i = 0; i < Gruppi.Count; i++)
            {
                // The new group goes before the first one that comes later in the category order.
                // Groups keep the order of CategorieRisultati.InOrdine whatever order files arrive
                // in.
                if (PostoDelCassetto(Gruppi[i].Chiave) > postoDelNuovo) { posto = i; break; }
            }
            Gruppi.Insert(posto, gruppo);
            OnPropertyChanged(nameof(HaGruppi));
        }

        gruppo.Voci.Add(voce);
        gruppo.Aggiorna();
        AggiornaIContiDeiCassetti();
    }

    private static int PostoDelCassetto(string chiave)
    {
        for (int i = 0; i < CategorieRisultati.InOrdine.Length; i++)
            if (string.Equals(CategorieRisultati.InOrdine[i], chiave, StringComparison.Ordinal)) return i;
        // A key missing from the category order gets int.MaxValue, so such groups always end up
        // after the known ones.
        return int.MaxValue;
    }

    private void AggiornaIContiDeiCassetti()
    {
        var quantiPerCassetto = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var gruppo in Gruppi)
            quantiPerCassetto[gruppo.Chiave] = gruppo.Voci.Count;
        // Drawer counts are rebuilt from the group sizes. These are the shown files, which can
        // differ from the counts of a full filtering pass.
        RifaiCassetti(quantiPerCassetto);
    }

    /// <summary>
    /// Ricompone tutti i gruppi dall'elenco. Tiene aperti i cassetti che lo erano.
    /// </summary>
    private void RifaiGruppi()
    {
        var apertura = new Dictionary<string, bool>(StringComparer.Ordinal);
        // The open or closed state of each group is remembered by key, so refiltering does not
        // collapse what the person had opened.
        foreach (var g in Gruppi) apertura[g.Chiave] = g.Aperto;

        var perCassetto = new Dictionary<string, List<VoceRecupero>>(StringComparer.Ordinal);
        foreach (var voce in Voci)
        {
            var chiave = voce.Gruppo;
            if (!perCassetto.TryGetValue(chiave, out var lista))
            {
                lista = new List<VoceRecupero>();
                perCassetto[chiave] = lista;
            }
            lista.Add(voce);
        }

        Gruppi.Clear();
        // "non-si-aprono" is not in the category order but is appended last, so that group, when
        // present, is always at the bottom.
        var ordine = new List<string>(CategorieRisultati.InOrdine) { "non-si-aprono" };
        foreach (var chiave in ordine)
        {
            if (perCassetto.TryGetValue(chiave, out var lista) && lista.Count > 0)
            {
                var g = new GruppoRisultati(chiave);
                if (apertura.TryGetValue(chiave, out var era)) g.Aperto = era;
                foreach (var voce in lista) g.Voci.Add(voce);
                g.Aggiorna();
                Gruppi.Add(g);
            }
        }
        OnPropertyChanged(nameof(Gruppi));
        OnPropertyChanged(nameof(HaGruppi));
    }

    /// <summary>
    /// Decide se un file va in elenco: gli stessi filtri di Filtra, per un file solo.
    /// </summary>
    private bool PassaIlFiltro(VoceRecupero voce)
    {
        if (Voci.Count >= MassimeRighe) return false;
        if (!PassaIFiltriDiBase(voce, DateTime.Now, false)) return false;
        var cassetto = _cassetto?.Chiave ?? "";
        return cassetto.Length == 0 || voce.Categoria == cassetto;
    }

    /// <summary>
    /// I filtri comuni; il cassetto scelto si decide a parte.
    /// </summary>
    private bool PassaIFiltriDiBase(VoceRecupero voce, DateTime adesso, bool saltaLaData, bool saltaLoStato = false)
    {
        // Scegliendo il cassetto dei file di sistema li si deve vedere anche quando il filtro
        // comune li nasconde: è una scelta fatta apposta.
        var cassettoDiSistema = _cassetto?.Chiave == "sistema";
        // Picking the system drawer shows system files even with the switch off.
        if (!MostraFileDiSistema && !cassettoDiSistema && voce.DiSistema) return false;
        if (SoloQuelliCheTornano && !voce.SiPuoRecuperare) return false;
        // Set for the quick search (see PreparaLaRicerca): only files that come back whole pass,
        // regardless of SoloQuelliCheTornano.
        if (_soloInteri && !voce.SiPuoRecuperare) return false;
        if (!FiltriRisultati.DentroLaMisura(voce.File, Chiave(_misura))) return false;
        if (!saltaLaData && !FiltriRisultati.DentroIlPeriodo(voce.File, Chiave(_periodo), adesso)) return false;

        var cerca = (Cerca ?? "").Trim();
        if (cerca.Length == 0) return true;
        // The search text matches name or path, ignoring case and leading or trailing spaces.
        return voce.Nome.IndexOf(cerca, StringComparison.OrdinalIgnoreCase) >= 0
            || voce.Percorso.IndexOf(cerca, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void Spunta(bool scelto)
    {
        // “Scegli tutti” spunta i file recuperabili in elenco; “nessuno” toglie la spunta a tutti,
        // anche a quelli nascosti dai filtri.
        foreach (var voce in Voci)
            voce.Scelto = scelto && voce.SiPuoRecuperare;
        // Clearing also goes through _tutte, so files hidden by filters do not stay ticked and
        // reappear later.
        if (!scelto)
            foreach (var voce in _tutte)
                voce.Scelto = false;
    }

    /// <summary>
    /// Prepara l'anteprima del file scelto in sottofondo.
    /// </summary>
    private async void AggiornaAnteprima()
    {
        // Each request gets a number. A preview that finishes after a newer request started is
        // dropped at the check further down, so a slow file never overwrites the preview of the
        // one chosen after it.
        var giro = ++_giroAnteprima;
        var scelta = Selezionata;

        if (scelta == null)
        {
            // With nothing selected a guidance message replaces the preview; the request number
            // has still advanced, so older pending previews are dropped.
            AnteprimaCorrente = new AnteprimaFile { Messaggio = Loc.T("Scegli un file per l’anteprima.", "Choose a file for a preview.") };
            return;
        }

        // Mentre si sta cercando non si apre l'anteprima.
        if (InCorso)
        {
            AnteprimaCorrente = new AnteprimaFile { Messaggio = Loc.T("Ricerca in corso. A ricerca finita, scegli di nuovo il file per vederne l'anteprima.", "Search in progress. Once it's finished, choose the file again to see its preview.") };
            return;
        }

        AnteprimaCorrente = new AnteprimaFile { Messaggio = Loc.T("Apertura in corso…", "Opening…") };
        var file = scelta.File;
        // The reader is captured now: ChiudiLettore may set the field to null while the preview
        // runs in the background.
        var lettore = _lettore;

        AnteprimaFile trovata;
        try
        {
            // Continuing on the interface thread is required, because AnteprimaCorrente raises
            // property changes bound to the view.
            trovata = await Task.Run(() => _anteprima.Genera(file, lettore)).ConfigureAwait(true);
        }
        catch
        {
            trovata = new AnteprimaFile { Messaggio = Loc.T("Non è possibile mostrare questo file.", "This file can't be shown.") };
        }

        // Se nel frattempo si e' scelto un altro file, questa anteprima e' superata:
        // non la si mostra sopra a quella giusta.
        if (giro != _giroAnteprima) return;
        AnteprimaCorrente = trovata;
    }

    private void ChiudiLettore()
    {
        var vecchio = _lettore;
        _lettore = null;
        _radiceDellaRicerca = "";
        if (vecchio == null) return;

        // Si chiude fuori dal thread dell'interfaccia.
        _ = Task.Run(() =>
        {
            try { vecchio.Dispose(); } catch { }
        });
    }

    /// <summary>
    /// Sostituisce la sorgente di annullamento con una nuova e libera la vecchia.
    /// </summary>
    private void RinnovaIlFermaTutto()
    {
        var vecchio = _annulla;
        _annulla = new CancellationTokenSource();
        // The new source is installed before the old one is disposed, so _annulla never points to
        // a disposed source.
        try { vecchio?.Dispose(); } catch { }
    }

    public void Dispose()
    {
        // Cancelling first makes a running search stop before its source is disposed.
        try { _annulla?.Cancel(); } catch { }
        try { _annulla?.Dispose(); } catch { }
        _annulla = null;
        ChiudiLettore();
    }

    /// <summary>
    /// Il modo scelto: veloce o a fondo.
    /// </summary>
    public bool ModoAFondo
    {
        get => _modoAFondo;
        set
        {
            if (!SetProperty(ref _modoAFondo, value)) return;
            OnPropertyChanged(nameof(ModoVeloce));
            OnPropertyChanged(nameof(FraseDelModo));
            OnPropertyChanged(nameof(AFondoSenzaCartella));
        }
    }

    /// <summary>
    /// Setting ModoVeloce to false does nothing; only ModoAFondo switches to the deep search.
    /// </summary>
    public bool ModoVeloce { get => !_modoAFondo; set { if (value) ModoAFondo = false; } }

    /// <summary>Il pulsante “Cerca”: parte nel modo scelto.</summary>
    public IAsyncRelayCommand CercaCommand => _cercaScelto ??= new AsyncRelayCommand(() => Scansiona(ModoAFondo));

    public string FraseDelModo => ModoAFondo
        ? Loc.T("Fa la ricerca veloce e poi legge tutto lo spazio libero del disco. La fermi quando vuoi: quello che è già stato trovato resta.", "It does the quick search and then reads all the free space on the disk. You can stop it whenever you want: what has already been found stays.")
        : Loc.T("Parte dal Cestino, poi il disco. La fermi quando vuoi: quello che è già stato trovato resta.", "It starts from the Recycle Bin, then the disk. You can stop it whenever you want: what has already been found stays.");

    /// <summary>Il tempo della ricerca a fondo; una frase generica quando non lo si sa stimare.</summary>
    public string TempoAFondo
    {
        get
        {
            var stimato = StimaTempo.AFondo(Unita);
            return stimato.Length != 0 ? stimato : Loc.T("da qualche minuto a qualche ora", "from a few minutes to a few hours");
        }
    }

    /// <summary>Il tempo della ricerca veloce.</summary>
    public string TempoVeloce
    {
        get
        {
            var secondi = StimaTempo.SecondiVeloce(Unita);
            // Under a minute a generic phrase is used instead of a precise estimate.
            return secondi < 60 ? Loc.T("di solito meno di un minuto", "usually less than a minute") : StimaTempo.InParole(secondi);
        }
    }

    /// <summary>
    /// Vero quando è scelta la ricerca a fondo ma anche una cartella: la ricerca a fondo guarda tutto il disco.
    /// </summary>
    public bool AFondoSenzaCartella => ModoAFondo && CercaSoloInUnaCartella;

    public bool HaUnita => Unita != null;

    /// <summary>
    /// Lettera, file system e dimensione del disco scelto.
    /// </summary>
    public string DettagliDelDisco
    {
        get
        {
            if (Unita == null) return "";
            var tracce = string.IsNullOrWhiteSpace(Unita.Filesystem) ? Loc.T("non letto", "not read") : Unita.Filesystem;
            var testo = Loc.T("Unità {0} · file system {1}", "Drive {0} · file system {1}", Unita.Lettera, tracce);
            if (Unita.ByteTotali > 0) testo += " · " + RegoleDiSicurezza.Misura(Unita.ByteTotali);
            if (!Unita.Pronta) testo += " · " + Loc.T("Windows non riesce a leggerla", "Windows can't read it");
            return testo;
        }
    }

    /// <summary>La scelta del disco e del modo, finché non si è cercato o quando la si riapre.</summary>
    public bool MostraLaScelta => !HaCercato || _sceltaAperta;

    /// <summary>
    /// La riga con il disco della ricerca, al posto della scelta, dopo che si è cercato.
    /// </summary>
    public bool MostraRigaCerchiIn => HaCercato && !_sceltaAperta;

    public IRelayCommand CambiaCommand => _cambia ??= new RelayCommand(() =>
    {
        _sceltaAperta = true;
        OnPropertyChanged(nameof(MostraLaScelta));
        OnPropertyChanged(nameof(MostraRigaCerchiIn));
    });

    /// <summary>Nome e dettagli della ricerca corrente.</summary>
    public string NomeDellaRicerca => _nomeDellaRicerca;
    public string RigaCerchiIn => _rigaDellaRicerca;
    public string IconaDellaRicerca => _iconaDellaRicerca;

    private void PreparaLaRicerca(bool profonda)
    {
        // The quick search lists only files that come back whole. The deep search also lists
        // damaged and partial ones.
        _soloInteri = !profonda;

        _nomeDellaRicerca = UnitaInParoleSemplici;
        _iconaDellaRicerca = Unita != null ? Unita.Icona : "Storage24";
        var dettagli = "";
        if (Unita != null)
        {
            dettagli = " · " + Unita.TipoInParole.ToLowerInvariant();
            if (Unita.ByteTotali > 0) dettagli += " " + Loc.T("da {0}", "of {0}", RegoleDiSicurezza.Misura(Unita.ByteTotali));
        }
        dettagli += " · " + (profonda ? Loc.T("ricerca a fondo", "deep search") : Loc.T("ricerca veloce", "quick search"));
        if (!profonda && CercaSoloInUnaCartella) dettagli += " · " + Loc.T("solo in {0}", "only in {0}", CartellaDaCercare);
        _rigaDellaRicerca = dettagli;
        // A new search closes the reopened choice, so the one-line summary comes back.
        _sceltaAperta = false;

        TitoloInCorso = profonda
            ? Loc.T("Ricerca a fondo in corso", "Deep search in progress")
            : Loc.T("Ricerca veloce in corso", "Quick search in progress");

        OnPropertyChanged(nameof(NomeDellaRicerca));
        OnPropertyChanged(nameof(RigaCerchiIn));
        OnPropertyChanged(nameof(IconaDellaRicerca));
        OnPropertyChanged(nameof(MostraLaScelta));
        OnPropertyChanged(nameof(MostraRigaCerchiIn));
    }

    /// <summary>Il titolo del lavoro in corso.</summary>
    public string TitoloInCorso { get => _titoloInCorso; private set => SetProperty(ref _titoloInCorso, value); }
    private string _titoloInCorso = "";

    /// <summary>Il riepilogo da mettere accanto al titolo del lavoro in corso.</summary>
    public string RigaInCorso => !string.IsNullOrWhiteSpace(Riepilogo) ? " · " + Riepilogo : "";

    /// <summary>Il disco su cui finiranno i file recuperati, con il suo nome quando lo si conosce.</summary>
    public string RigaDiscoDestinazione
    {
        get
        {
            var destinazione = (CartellaDestinazione ?? "").Trim();
            // Shorter than two characters there is no drive root to read, such as "D:".
            if (destinazione.Length < 2) return "";
            string radice;
            // The trailing backslash is removed so that "D:\" compares equal to a drive letter
            // such as "D:".
            try { radice = (Path.GetPathRoot(destinazione) ?? "").TrimEnd('\\'); }
            catch { return ""; }
            if (radice.Length == 0) return "";
            foreach (var unita in UnitaDisponibili)
            {
                if (string.Equals((unita.Lettera ?? "").Trim(), radice, StringComparison.OrdinalIgnoreCase))
                    return "· " + Loc.T("su {0}", "on {0}", unita.Titolo);
            }
            return "· " + Loc.T("su {0}", "on {0}", radice);
        }
    }

    /// <summary>Quanti file sono scelti e quanto pesano in tutto.</summary>
    public string RigaDeiScelti
    {
        get
        {
            var quanti = 0;
            long totale = 0;
            foreach (var voce in _tutte)
            {
                if (voce.Scelto)
                {
                    quanti++;
                    // A negative size is counted as zero, so the total weight never decreases.
                    totale += Math.Max(0L, voce.File.Dimensione);
                }
            }
            // Before any search there is nothing to say; after one, an empty choice gets a
            // reminder.
            if (quanti == 0 && _tutte.Count == 0) return "";
            if (quanti == 0) return Loc.T("Nessun file scelto: spunta quelli da riportare indietro.", "No file chosen: select the ones to bring back.");
            return (quanti == 1 ? Loc.T("1 file scelto", "1 file chosen") : Loc.T("{0} file scelti", "{0} files chosen", Numero(quanti)))
                + " · " + RegoleDiSicurezza.Misura(totale);
        }
    }

    /// <summary>Il testo del pulsante che recupera, secondo quanti file sono scelti.</summary>
    public string TestoDelPulsante
    {
        get
        {
            var quanti = QuantiScelti;
            if (quanti == 1) return Loc.T("Riporta indietro il file", "Bring the file back");
            if (quanti > 1) return Loc.T("Riporta indietro i {0} file", "Bring the {0} files back", Numero(quanti));
            return Loc.T("Riporta indietro i file scelti", "Bring the chosen files back");
        }
    }

    /// <summary>Perché l'elenco è vuoto dopo una ricerca.</summary>
    public string SpiegazioneNienteDaRecuperare
    {
        get
        {
            // With files found, any active filter or hidden system files are named as the likely
            // cause before saying nothing is recoverable.
            if (_tutte.Count > 0 && (HaFiltriAccesi || SoloQuelliCheTornano || !MostraFileDiSistema))
                return Loc.T("Nessuno dei file trovati corrisponde ai filtri scelti. Premi “Mostrali tutti” o cambia i filtri qui sopra.", "None of the files found match the chosen filters. Press “Show them all” or change the filters above.");
            if (_tutte.Count > 0)
                return Loc.T("La ricerca è finita: i file trovati non si possono recuperare.", "The search is complete: the files found can't be recovered.");
            return Loc.T("La ricerca è finita e non ha trovato file cancellati da riportare indietro. Per controllare una chiavetta o una scheda di memoria, premi “Cambia” e sceglila.", "The search is complete and found no deleted files to bring back. To check a USB drive or a memory card, press “Change” and choose it.");
        }
    }

    /// <summary>
    /// Perché, in modo veloce, propone di guardare anche in profondità.
    /// </summary>
    public static class PercheProfonda
    {
        public const string NienteDiNiente = "niente";
        public const string NienteCheTorna = "niente-che-torna";
        public const string IndiceIlleggibile = "indice-illeggibile";
        public const string ContenutoAzzerato = "contenuto-azzerato";

        /// <summary>
        /// <c>""</c> se la scansione veloce è bastata per questo disco; altrimenti il motivo.
        /// <paramref name="quanteRighe"/> sono i file messi in elenco.
        /// </summary>
        public static string Decidi(RisultatoScansione? risultato, int quanteRighe)
        {
            // With no result at all there is nothing to judge, so nothing is proposed.
            if (risultato == null) return "";
            // L'elenco dei file del disco non si è potuto leggere.
            if (!risultato.FilesystemLetto) return IndiceIlleggibile;
            // Qualcosa torna indietro: non serve proporre altro.
            if (risultato.Recuperabili + risultato.Parziali > 0) return "";
            // Il disco ha già azzerato il contenuto dei file cancellati.
            if (IlDiscoHaButtatoViaTutto(risultato)) return ContenutoAzzerato;
            // Files reached the list but none comes back, which is a different message from
            // finding nothing at all.
            if (quanteRighe != 0) return NienteCheTorna;
            return NienteDiNiente;
        }

        /// <summary>
        /// Vero quando almeno 10 file, e almeno il 90 percento di quelli non vuoti, hanno il
        /// contenuto già azzerato.
        /// </summary>
        internal static bool IlDiscoHaButtatoViaTutto(RisultatoScansione risultato)
        {
            // Below 10 zeroed files the sample is too small to blame the disk, so a few wiped
            // files never trigger the explanation.
            if (risultato.Azzerati < 10) return false;
            var nonVuoti = risultato.File.Count - risultato.Vuoti;
            // If every file is empty (0 bytes) there is nothing non-empty to measure, and the
            // ratio must not be computed against zero.
            if (nonVuoti <= 0) return false;
            // Integer form of "at least 90 percent", with no rounding. With 20 files of which 2
            // are empty, nonVuoti is 18. Then 17 zeroed gives 170 ≥ 162 (true) and 16 zeroed gives
            // 160 < 162 (false).
            return risultato.Azzerati * 10 >= nonVuoti * 9;
        }
    }

    /// <summary>
    /// Raccoglie i file trovati dalla scansione e li versa nell'elenco a pacchetti, sul thread
    /// dell'interfaccia, senza bloccarla.
    /// </summary>
    private sealed class TrovatiAPacchetti : IProgress<FileRecuperabile>
    {
        internal const int MassimoPerColpo = 400;
        internal const int MinimoPerColpo = 64;
        internal const int MillisecondiPerColpo = 30;

        private readonly RecuperoFileViewModel _vm;
        private readonly UnaVoltaSola _versa;
        private readonly ConcurrentQueue<FileRecuperabile> _coda = new();

        public TrovatiAPacchetti(RecuperoFileViewModel vm)
        {
            _vm = vm;
            // Background priority lets input and rendering go first, so a flood of found files
            // never freezes the window.
            _versa = new UnaVoltaSola(Versa, DispatcherPriority.Background);
        }

        public void Report(FileRecuperabile value)
        {
            _coda.Enqueue(value);
            _versa.Chiedi();
        }

        /// <summary>
        /// Versa un pacchetto: al massimo <see cref="MassimoPerColpo"/> file, e dopo i primi
        /// <see cref="MinimoPerColpo"/> si ferma se è passato troppo tempo.
        /// </summary>
        public void Versa()
        {
            var versati = 0;
            var ilGiroIniziato = Stopwatch.StartNew();
            // A batch stops at the first of three limits: 400 files, an empty queue, or 30 ms once
            // at least 64 files are in. With slow insertion, a batch ends after 64 files plus
            // whatever fits in 30 ms, so the interface keeps responding while progress is still
            // made.
            while (versati < MassimoPerColpo
                   && !(versati >= MinimoPerColpo
                        && ilGiroIniziato.ElapsedMilliseconds >= MillisecondiPerColpo)
                   && _coda.TryDequeue(out var arrivato))
            {
                _vm.AggiungiTrovato(arrivato, false);
                versati++;
            }

            // Counts are announced once per batch rather than once per file; AggiungiTrovato is
            // called with avvisa = false for that reason.
            if (versati > 0) _vm.AvvisaIConti();
            // Whatever the batch left behind asks for another turn, so the queue drains over
            // several dispatcher passes instead of one long block.
            if (!_coda.IsEmpty) _versa.Chiedi();
        }

        /// <summary>
        /// Versa tutto quello che resta in coda, lasciando respirare l'interfaccia tra un pacchetto e l'altro.
        /// </summary>
        public async Task VersaTuttoAsync()
        {
            while (!_coda.IsEmpty)
            {
                Versa();
                // Between batches control goes back to the dispatcher, so the final drain also
                // leaves the window responsive.
                if (!_coda.IsEmpty) await Dispatcher.Yield(DispatcherPriority.Background);
            }
        }
    }
}
