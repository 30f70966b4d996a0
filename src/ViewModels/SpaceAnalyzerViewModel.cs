using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Indice;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

public partial class SpaceAnalyzerViewModel : ObservableObject
{
    readonly SpaceAnalyzerService _service;
    public ObservableCollection<RigaSpazio> Righe { get; } = new();

    /// <summary>Com'è ordinato l'elenco delle cartelle (l'intestatura in cima). Tenuto vivo:
    /// ogni riga che arriva, ritardataria o no, entra nel punto giusto.</summary>
    public OrdineElenco Ordine { get; }

    private IReadOnlyList<(double Peso, string Colore)> _partiDelDisco = Array.Empty<(double, string)>();

    /// <summary>Le porzioni dell'anello: il peso e il colore di ciascuna.</summary>
    public IReadOnlyList<(double Peso, string Colore)> PartiDelDisco
    {
        get => _partiDelDisco;
        private set => SetProperty(ref _partiDelDisco, value);
    }

    private IReadOnlyList<VoceDellAnello> _legendaDelDisco = Array.Empty<VoceDellAnello>();

    /// <summary>Le porzioni dell'anello, ciascuna con il suo nome e quanto pesa: quello che
    /// legge l'occhio lo legge anche la voce che lo sente.</summary>
    public IReadOnlyList<VoceDellAnello> LegendaDelDisco
    {
        get => _legendaDelDisco;
        private set => SetProperty(ref _legendaDelDisco, value);
    }

    /// <summary>Una porzione dell'anello con il suo nome e quanto pesa. Record: “cos’è” e
    /// “quanto” viaggiano insieme, e non c’è ordine in cui possano stare sfasati.</summary>
    public sealed record VoceDellAnello(string Nome, string Testo, Brush Colore);

    private string _centroDelDisco = "";

    /// <summary>Al centro <b>niente</b>: la somma delle porzioni è un'approssimazione di
    /// quello che si apre, e un numero lì si legge come misurato. Il numero che si misura
    /// resta sotto, nell'intestazione.</summary>
    public string CentroDelDisco
    {
        get => _centroDelDisco;
        private set => SetProperty(ref _centroDelDisco, value);
    }

    /// <summary>Se l'anello c'è: servono almeno due porzioni.</summary>
    public bool HaAnelloDelDisco => LegendaDelDisco.Count >= 2;

    /// <summary>Una frase con il nome dell'anello e le voci della legenda. Tradotta qui — un'
    /// <c>AutomationProperties.Name</c> fissa nello XAML resterebbe in italiano anche con
    /// Windows inglese.</summary>
    public string NomeAnelloDelDisco => Loc.T("Cosa occupa: {0}", "What takes up space: {0}",
        string.Join(", ", LegendaDelDisco.Select(v => v.Nome + " " + v.Testo)));

    /// <summary>Le voci dell'anello dal peso e dal nome delle righe: le quattro più pesanti,
    /// ciascuna col suo colore, e tutto il resto in una porzione a sé, “Il resto”.</summary>
    internal static List<(string Testo, long Byte, string Codice)> VociDellAnello(
        IEnumerable<(string Nome, long? Byte)>? righe)
    {
        // Rows with a null or non-positive size are dropped before ranking, so an empty input
        // gives no slices, and the "rest" slice appears only if something remains past the first
        // four.
        var tutte = (righe ?? Enumerable.Empty<(string Nome, long? Byte)>())
            .Where(r => r.Byte > 0).Select(r => (r.Nome, Byte: r.Byte!.Value))
            .OrderByDescending(r => r.Byte).ToList();
        var voci = new List<(string, long, string)>();
        for (int i = 0; i < Math.Min(VociNellAnello, tutte.Count); i++)
            voci.Add((tutte[i].Nome, tutte[i].Byte, ColoriDiCategoria[i]));
        long resto = tutte.Skip(VociNellAnello).Sum(r => r.Byte);
        if (resto > 0) voci.Add((Loc.T("Il resto", "The rest"), resto, ColoreDelResto));
        return voci;
    }

    internal static List<string?> ColoriDelleRighe(IReadOnlyList<long?>? byteDelleRighe)
    {
        // This starts with one null per row, so a row with no size or a size of zero stays
        // uncoloured. A null input gives an empty list.
        var colori = new List<string?>(new string[byteDelleRighe?.Count ?? 0]);
        if (byteDelleRighe == null) return colori;
        // Indexes are ranked by size rather than the rows being sorted, so each colour goes back
        // to the row's own position. The four largest get the category colours and every other row
        // gets the "rest" colour, the same split VociDellAnello uses.
        var daColorare = Enumerable.Range(0, byteDelleRighe.Count)
            .Where(i => byteDelleRighe[i] > 0).OrderByDescending(i => byteDelleRighe[i]!.Value).ToList();
        for (int pos = 0; pos < daColorare.Count; pos++)
            colori[daColorare[pos]] = pos < VociNellAnello ? ColoriDiCategoria[pos] : ColoreDelResto;
        return colori;
    }

    /// <summary>Ricalcola i colori delle righe, le porzioni dell'anello e la sua legenda.</summary>
    private void AggiornaLAnello()
    {
        // Occupato, the on-disk size, wins over Byte when it is known, so the row colours and the
        // ring slices use the same number and line up with each other.
        var colori = ColoriDelleRighe(Righe.Select(r => r.Occupato ?? r.Byte).ToList());
        for (int i = 0; i < Righe.Count; i++)
            Righe[i].ColoreNellAnello = colori[i] == null
                ? null : Application.Current?.TryFindResource(colori[i]) as Brush;
        var voci = VociDellAnello(Righe.Select(r => (r.Nome, (long?)(r.Occupato ?? r.Byte))));
        PartiDelDisco = voci.Select(v => ((double)v.Byte, v.Codice)).ToList();
        LegendaDelDisco = voci.Select(v => new VoceDellAnello(v.Testo, CleanupService.FormatBytes(v.Byte),
            Application.Current?.TryFindResource(v.Codice) as Brush
                ?? System.Windows.Media.Brushes.Gray)).ToList();
        // Un anello non si legge se ci metti il numero dentro: la somma delle fette è
        // un'approssimazione di quello che si apre. L’intestazione la dice comunque, per
        // nome e per numero.
        CentroDelDisco = "";
        OnPropertyChanged(nameof(HaAnelloDelDisco));
        OnPropertyChanged(nameof(NomeAnelloDelDisco));
    }

    /// <summary>Annulla la lettura: il pulsante “Annulla” in fondo all’elenco. La lettura
    /// vera si ferma nel service, cartella per cartella.</summary>
    public IRelayCommand CancelCommand => cancelCommand ??= new RelayCommand(() =>
    {
        try { _cts?.Cancel(); } catch { }
    });

    /// <summary>Per la guida in testa all’elenco: né risultato né lettura = “premi
    /// Analizza”; la prima analisi in corso ha la sua frase di attesa al posto suo.</summary>
    public bool ElencoVuoto => Righe.Count == 0 && !IsBusy;
    public bool PrimaAnalisiInCorso => Righe.Count == 0 && IsBusy;
    /// <summary>Perché la striscia «Adesso puoi liberare» non sta insieme alla
    /// guida.</summary>
    public bool HaRighe => Righe.Count > 0;

    private bool _haOccupato;
    public bool HaOccupato
    {
        get => _haOccupato;
        private set => SetProperty(ref _haOccupato, value);
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (!SetProperty(ref _isBusy, value)) return;
            LetturaAttiva = value;
            NotificaElenco();
        }
    }

    /// <summary>Vero mentre lo strumento lavora. Letto dagli altri strumenti: le istanze
    /// non sono globali.</summary>
    public static bool LetturaAttiva { get; private set; }

    /// <summary>“Analizza” resta attivo ma non rilancia mentre un’altra analisi gira:
    /// prima Grandi e Spazio potevano partire insieme e mettersi a leggere i medesimi file
    /// due volte.</summary>
    public bool SiPuoAnalizzare => !IsBusy && !Grandi.IsBusy;
    public BigFilesViewModel Grandi { get; }

    private void NotificaElenco()
    {
        OnPropertyChanged(nameof(ElencoVuoto));
        OnPropertyChanged(nameof(PrimaAnalisiInCorso));
        OnPropertyChanged(nameof(HaRighe));
        OnPropertyChanged(nameof(SiPuoAnalizzare));
        AggiornaLeScelte();
    }

    private string _currentPath = "";

    public string CurrentPath 
    {
        get => _currentPath;
        set
        {
            if (SetProperty(ref _currentPath, value))
                OnPropertyChanged(nameof(DoveSiamo));
        }
    }

    /// <summary>La cartella attuale, per l’intestazione dell’elenco: la etichetta col
    /// nome del disco soltanto quando la cartella attuale è proprio la sua radice; se no
    /// il percorso com’è (“C:\Users”, o “Tutti i dischi” quando si sta ancora scegliendo
    /// il disco).</summary>
    public string DoveSiamo
    {
        get
        {
            string? conNome = !_sonoITuttiIDischi && !string.IsNullOrEmpty(_currentPath) && _eLaRadice
                ? new NomeDiscoConverter().Convert(_currentPath, typeof(string), null!, CultureInfo.CurrentCulture)?.ToString()
                : null;
            return _sonoITuttiIDischi ? Loc.T("Tutti i dischi", "All drives")
                : string.IsNullOrEmpty(_currentPath) ? ""
                : conNome ?? _currentPath;
        }
    }

    /// <summary>Se la cartella attuale è la radice del suo disco.</summary>
    bool _eLaRadice;

    private string _statusText = "";
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    private string _selectedDrive = "";
    /// <summary>Il disco scelto dal triangolo di PulsanteAnalizza qui davanti: si analizza
    /// soltanto quello.</summary>
    public string SelectedDrive
    {
        get => _selectedDrive;
        set { if (SetProperty(ref _selectedDrive, value)) OnPropertyChanged(nameof(DiscoDaAnalizzare)); }
    }

    /// <summary>Quale disco analizza «Analizza».</summary>
    public string DiscoDaAnalizzare => FraseDelDisco(SelectedDrive, DiscoScelto.ETutti(SelectedDrive));

    /// <summary>La frase del disco che si analizza: «Tutti i dischi» o «Disco X».</summary>
    public static string FraseDelDisco(string? scelta, bool tutti)
        => tutti ? Loc.T("Tutti i dischi", "All drives")
            : (scelta ?? "").Trim().TrimEnd('\\') is { Length: > 0 } lettera ? Loc.T("Disco {0}", "Drive {0}", lettera)
            : "";

    private bool _canGoUp;
    public bool CanGoUp { get => _canGoUp; set => SetProperty(ref _canGoUp, value); }

    AsyncRelayCommand? analyzeCommand;
    AsyncRelayCommand<RigaSpazio>? openItemCommand;
    AsyncRelayCommand? goUpCommand;
    RelayCommand? cancelCommand;
    AsyncRelayCommand<RigaSpazio>? svuotaCommand;
    AsyncRelayCommand<RigaSpazio>? eliminaCommand;
    RelayCommand? togliLaSelezioneCommand;
    AsyncRelayCommand? eliminaScelteCommand;

    System.Threading.CancellationTokenSource? _cts;
    CartelleNote? _note;
    long _totaleDisco;
    long _usatoDisco;
    bool _svuotaDopoLaLettura;
    bool _inLettura;

    public IAsyncRelayCommand AnalyzeCommand => analyzeCommand ??= new AsyncRelayCommand(AnalyzeAsync);
    public IAsyncRelayCommand<RigaSpazio> OpenItemCommand => openItemCommand ??= new AsyncRelayCommand<RigaSpazio>(OpenItemAsync);
    public IAsyncRelayCommand GoUpCommand => goUpCommand ??= new AsyncRelayCommand(GoUpAsync);
    public IAsyncRelayCommand<RigaSpazio> SvuotaCommand => svuotaCommand ??= new AsyncRelayCommand<RigaSpazio>(SvuotaAsync);

    /// <summary>L’avanzamento del lavoro, per la barra in fondo; in lettura è indeterminata.</summary>
    public Avanzamento Avanzamento { get; } = new Avanzamento();

    public ObservableCollection<EsitoDelLotto> EsitiDelLotto { get; } = new();

    private string _erroreDelLotto = "";

    public SpaceAnalyzerViewModel(SpaceAnalyzerService service, BigFilesViewModel grandi)
    {
        Ordine = new OrdineElenco("spazio-cartelle", new ColonnaOrdine[]
        {
            ColonnaOrdine.Di<RigaSpazio>("cartella", "Cartella", "Folder", x => x.Nome, false),
            ColonnaOrdine.Di<RigaSpazio>("quota", "Quanto pesa", "Relative size", x => x.Peso, true),
            ColonnaOrdine.Di<RigaSpazio>("dimensione", "Spazio occupato", "Space used", x => x.Peso, true),
        }, "dimensione", o => (o as RigaSpazio)?.Nome, true);
        Ordine.Applica(Righe);
        _service = service;
        Grandi = grandi;
        Grandi.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(BigFilesViewModel.IsBusy))
                OnPropertyChanged(nameof(SiPuoAnalizzare));
        };
        SelectedDrive = DiscoScelto.Corrente;
        DiscoScelto.Ascolta(this, vm => vm.CambiaDisco());
    }

    async Task AnalyzeAsync()
    {
        if (DiscoScelto.ETutti(SelectedDrive)) MostraIDischi();
        else if (!string.IsNullOrEmpty(SelectedDrive)) await AnalyzePathAsync(SelectedDrive);
    }

    /// <summary>Se lo strumento è a vista: solo allora il cambio di disco fa ripartire la
    /// lettura da solo.</summary>
    public bool AVista { get; set; }

    /// <summary>Se il disco scelto non è quello su cui lo strumento ha lavorato per ultimo.
    /// Si guarda al disco e non alla radice: altrimenti, restando su “D:\”, la scelta di un
    /// altro disco non si sarebbe mai vista.</summary>
    bool _discoCambiato;

    /// <summary>Il disco scelto davanti è cambiato: si svuota l’elenco e, se lo strumento
    /// è a vista, si riparte sul disco nuovo.</summary>
    void CambiaDisco()
    {
        SelectedDrive = DiscoScelto.Corrente;
        // The flag stays set until a restart actually happens, so a change made while the tool is
        // out of view is picked up by AllArrivoAsync.
        _discoCambiato = true;
        // Cartelle, schede e il disco in alto non possono viaggiare ognuno con la propria
        // sorgente: una lettura in corso si ferma e si svuota alla fine.
        if (IsBusy) { _svuotaDopoLaLettura = true; if (_inLettura) { try { _cts?.Cancel(); } catch { } } }
        else { Svuota(); RipartiPerIlDiscoScelto(); }
    }

    void RipartiPerIlDiscoScelto()
    {
        if (!SiAnalizzaDaSolo(AVista, _discoCambiato, IsBusy, SelectedDrive)) return;
        // The flag is cleared only after the guard passes; if the tool isn't in view or is busy,
        // the change is still pending.
        _discoCambiato = false;
        _ = AnalizzaDaSoloAsync();
    }

    /// <summary>Vero quando, dopo il cambio del disco dall’alto, il disco va ripreso: solo
    /// a vista, se il disco è davvero diverso da quello in mano e niente gira già, e soltanto
    /// se un disco c’è.</summary>
    internal static bool SiAnalizzaDaSolo(bool aVista, bool discoCambiato, bool occupato, string? disco)
        => aVista && discoCambiato && !occupato && !string.IsNullOrEmpty(disco);

    async Task AnalizzaDaSoloAsync()
    {
        try { await AnalyzeAsync(); }
        catch (Exception ex) { Log.Warn("spazio", "analisi dopo il cambio di disco non riuscita: " + ex.Message); }
    }

    /// <summary>Torna alla scelta dei dischi svuotando quello che si era letto: la
    /// radice, l’elenco e l’intestazione con quel percorso.</summary>
    void Svuota()
    {
        _svuotaDopoLaLettura = false;
        _sonoITuttiIDischi = false;
        EsitoElimina = "";
        Righe.Clear();
        CurrentPath = "";
        OnPropertyChanged(nameof(DoveSiamo));
        CanGoUp = false;
        StatusText = "";
        HaOccupato = false;
        NotificaElenco();
        AggiornaLAnello();
    }

    /// <summary>Le radici dei dischi mostrate una scelta prima: “Tutti i dischi” le
    /// sommava in un unico totale invece di farle vedere.</summary>
    bool _sonoITuttiIDischi;

    /// <summary>Le righe dell’elenco di «Tutti i dischi»: una riga per lettera, con lo
    /// spazio usato su quel disco.</summary>
    internal static List<RigaSpazio> RigheDeiDischi(IEnumerable<SceltaDisco> dischi)
        => dischi.Where(v => !v.ETutti).Select(v => new RigaSpazio
        {
            FullPath = v.Chiave, IsFolder = true, Nome = v.Nome, Descrizione = v.Riga,
            IlVerdetto = Verdetto.Normale,
            Byte = Math.Max(0L, v.Lettura.TotaleByte - v.Lettura.LiberiByte),
        }).ToList();

    void MostraIDischi()
    {
        // The drives list is never built while a read is filling the rows.
        if (IsBusy) return;
        List<SceltaDisco> letti = DiscoScelto.ElencoAdesso().Where(v => !v.ETutti).ToList();
        Righe.Clear();
        _sonoITuttiIDischi = true;
        _eLaRadice = false;
        _totaleDisco = letti.Sum(v => v.Lettura.TotaleByte);
        // Used space is capacity minus free space, floored at 0 in case a drive reports
        // inconsistent numbers.
        _usatoDisco = letti.Sum(v => Math.Max(0L, v.Lettura.TotaleByte - v.Lettura.LiberiByte));
        foreach (var riga in RigheDeiDischi(letti)) Righe.Add(riga);
        CurrentPath = "";
        OnPropertyChanged(nameof(DoveSiamo));
        CanGoUp = false;
        HaOccupato = false;
        Ordina();
        NotificaElenco();
        AggiornaLAnello();
        StatusText = Loc.T("Doppio clic su un disco per vedere cosa lo occupa.",
                           "Double-click a drive to see what takes it up.");
    }

    async Task OpenItemAsync(RigaSpazio? riga)
    {
        if (riga is null || IsBusy) return;
        EsitoElimina = "";

        if (riga.IsFolder) { await AnalyzePathAsync(riga.FullPath); return; }

        // Un file non ha niente da aprire dentro: si apre la cartella che lo contiene,
        // e quando va spostato da lì c'è il tasto Elimina sulla sua riga.
        string dove = "";
        try { dove = Path.GetDirectoryName(riga.FullPath) ?? ""; } catch { }
        if (dove.Length == 0) { StatusText = Loc.T("La cartella di questo file non si è potuta trovare.", "The folder of this file couldn't be found."); return; }
        var esito = Apri.Cartella(dove, false);
        StatusText = esito.Length == 0 ? Loc.T("Aperta la cartella che contiene “{0}”.", "Opened the folder containing “{0}”.", riga.Nome) : esito;
    }

    /// <summary>Svuota la cartella dei file temporanei che la macchina sa da sola
    /// ricostruire, o il Cestino. È lo stesso <c>Clean</c> dello strumento dedicato, non
    /// una copia dei suoi percorsi.</summary>
    async Task SvuotaAsync(RigaSpazio? riga)
    {
        if (riga is null || IsBusy || !riga.PuoSvuotare) return;
        bool cestino = NomiDelDisco.EIlCestino(riga.FullPath);
        if (!DangerGate.Confirm(
            cestino ? Loc.T("Svuotare il Cestino?", "Empty the Recycle Bin?")
                    : Loc.T("Svuotare “{0}”?", "Empty “{0}”?", riga.Nome),
            cestino
                ? Loc.T("Si svuota il Cestino: i file che contiene vengono eliminati. I file sul computer non si toccano.", "The Recycle Bin is emptied: the files in it are deleted. The files on the computer aren't touched.")
                : Loc.T("Si tolgono i file temporanei dentro “{0}”: Windows e i programmi li rifanno da soli. I tuoi file non si toccano.", "The temporary files inside “{0}” are removed: Windows and the programs rebuild them. Your files aren't touched.", riga.Nome),
            annullabile: true, testoSi: Loc.T("Svuota", "Empty"))) return;

        IsBusy = true;
        Avanzamento.Inizia(cestino ? Loc.T("Svuotamento del Cestino in corso…", "Emptying the Recycle Bin…")
                                  : Loc.T("Pulizia dei file temporanei in corso…", "Cleaning temporary files…"), 0);
        string esito;
        try
        {
            var pulizia = App.Services?.GetService(typeof(CleanupService)) as CleanupService;
            // Returning here still runs the finally block, so the progress bar and IsBusy are
            // reset.
            if (pulizia is null) { StatusText = Loc.T("Pulizia non disponibile.", "Cleanup not available."); return; }
            var r = await Task.Run(() => cestino
                ? pulizia.SvuotaIlCestino()
                : pulizia.Clean(new[] { new CleanupCategory { Name = riga.Nome, Paths = new List<string> { riga.FullPath } } }));
            // When a clean is already in progress elsewhere, nothing was freed, so there is
            // nothing to measure again.
            esito = r.GiaInCorso ? CleanupService.FraseGiaInCorso : CleanupService.FraseDellaFine(r);
            if (!r.GiaInCorso && (r.BytesFreed > 0 || r.FilesDeleted > 0))
                CureEventi.Rimisura("spazio");
        }
        catch (Exception ex) { esito = MessaggioDiErrore.PerLUtente("spazio", "svuota", ex); }
        finally { Avanzamento.Finisci(); IsBusy = false; }
        // Solo la riga toccata: la lettura della cartella esposta non va ripetuta per
        // intero a ogni svuotamento.
        await AggiornaDopoLEliminazioneAsync(new[] { riga.FullPath });
        StatusText = esito;
    }

    public IAsyncRelayCommand<RigaSpazio> EliminaCommand => eliminaCommand ??= new AsyncRelayCommand<RigaSpazio>(EliminaAsync);

    /// <summary>La domanda di «Elimina» qui sotto, come dati: il dialogo di sicurezza
    /// resta fuori.</summary>
    internal static (string Titolo, string Messaggio, string Nota) DomandaElimina(
        string nome, string percorso, bool cartella, long bytes, bool dentroAppData)
    {
        string peso = CleanupService.FormatBytes(Math.Max(0L, bytes));
        string titolo = Loc.T("Spostare “{0}” nel Cestino?", "Move “{0}” to the Recycle Bin?", nome);
        string messaggio = (cartella
                ? Loc.T("La cartella e tutto quello che contiene: {0}.", "The folder and everything in it: {0}.", peso)
                : Loc.T("Il file: {0}.", "The file: {0}.", peso))
            + "\n" + percorso
            + "\n\n" + Loc.T("Va nel Cestino di Windows: finché non lo svuoti si recupera da lì. Lo spazio ({0}) si libera quando svuoti il Cestino.", "It goes to the Windows Recycle Bin: until you empty it, it can be recovered from there. The space ({0}) is freed when you empty the Recycle Bin.", peso);
        string attenzione = dentroAppData
            ? Loc.T("Sta fra i dati dei programmi (AppData): il programma che la usa può perdere impostazioni o dati. Eliminala solo se sai di chi è.", "It's among the programs' data (AppData): the program that uses it may lose settings or data. Delete it only if you know whose it is.")
            : "";
        return (titolo, messaggio, attenzione);
    }

    internal static string FraseDopoElimina(SafetyGuard.EsitoCestino esito, string nome, long bytes)
    {
        return esito switch
        {
            SafetyGuard.EsitoCestino.Spostata =>
                Loc.T("“{0}” spostata nel Cestino ({1}). Si recupera dal Cestino di Windows; lo spazio si libera quando lo svuoti.", "“{0}” moved to the Recycle Bin ({1}). It can be recovered from the Windows Recycle Bin; the space is freed when you empty it.", nome, CleanupService.FormatBytes(Math.Max(0L, bytes))),
            SafetyGuard.EsitoCestino.NonCiSta =>
                Loc.T("“{0}” non si sposta nel Cestino: non ci sta (è più grande dello spazio del Cestino, oppure su quel disco il Cestino non c’è). Windows la cancellerebbe per sempre, quindi non è stata toccata.", "“{0}” can't go to the Recycle Bin: it doesn't fit (it's bigger than the Recycle Bin, or that disk has no Recycle Bin). Windows would delete it for good, so it was left alone.", nome),
            SafetyGuard.EsitoCestino.Protetta =>
                Loc.T("“{0}” è una cartella di sistema o di base: da qui non si elimina.", "“{0}” is a system or base folder: it can't be deleted from here.", nome),
            SafetyGuard.EsitoCestino.EliminataPerSempre =>
                Loc.T("“{0}” è stata eliminata per sempre ({1}): Windows non l’ha messa nel Cestino, quindi da lì non si recupera. Lo spazio è già libero.", "“{0}” was deleted for good ({1}): Windows didn't put it in the Recycle Bin, so it can't be recovered from there. The space is already free.", nome, CleanupService.FormatBytes(Math.Max(0L, bytes))),
            _ => Loc.T("“{0}” non si è spostata. Di solito un file lì dentro è aperto in un programma, oppure manca il permesso: chiudi il programma e riprova.", "“{0}” wasn't moved. Usually a file in it is open in a program, or permission is missing: close the program and try again.", nome),
        };
    }

    /// <summary>L’esito degli spostamenti nel Cestino. Quando si svuota, si svuotano anche
    /// gli esiti del lotto (<see cref="EsitiDelLotto"/>).</summary>
    public string EsitoElimina
    {
        get => _esitoElimina;
        // Only clearing the message also clears the per-item batch results; setting a new message
        // leaves them in place.
        private set { if (SetProperty(ref _esitoElimina, value) && string.IsNullOrEmpty(value)) SvuotaGliEsitiDelLotto(); }
    }

    async Task EliminaAsync(RigaSpazio? riga)
    {
        if (riga is null || IsBusy || !riga.PuoEliminare) return;
        EsitoElimina = "";

        // Se non ci sta nel Cestino Windows lo cancellerebbe per sempre: si chiede
        // l’eliminazione definitiva a parte.
        if (SafetyGuard.CiStaNelCestino(riga.FullPath, riga.Byte ?? 0L, out var perche)
            == SafetyGuard.PostoNelCestino.NonCiSta)
        {
            await EliminaPerSempreAsync(riga, riga.Peso ?? riga.Byte ?? 0L);
            return;
        }

        var (titolo, messaggio, attenzione) = DomandaElimina(riga.Nome, riga.FullPath, riga.IsFolder,
            riga.Peso ?? riga.Byte ?? 0L, SafetyGuard.DentroAppData(riga.FullPath));
        if (!DangerGate.Confirm(titolo, messaggio, annullabile: true,
            testoSi: Loc.T("Sposta nel Cestino", "Move to Recycle Bin"), avvertenza: attenzione, icona: Wpf.Ui.Controls.SymbolRegular.Delete24)) return;

        IsBusy = true;
        Avanzamento.Inizia(Loc.T("Spostamento nel Cestino in corso…", "Moving to the Recycle Bin…"), 0);
        string esito;
        try
        {
            // The Recycle Bin move runs on its own STA thread rather than a pool thread; see
            // SuUnFiloSta.
            var stato = await SuUnFiloSta(() => SafetyGuard.TrySpostaNelCestino(riga.FullPath, riga.IsFolder, riga.Byte ?? 0L));
            esito = FraseDopoElimina(stato, riga.Nome, riga.Peso ?? riga.Byte ?? 0L);
            if (stato == SafetyGuard.EsitoCestino.Spostata || stato == SafetyGuard.EsitoCestino.EliminataPerSempre)
                CureEventi.Rimisura("spazio");
        }
        catch (Exception ex) { esito = MessaggioDiErrore.PerLUtente("spazio", "lo spostamento nel Cestino", ex); }
        finally { Avanzamento.Finisci(); IsBusy = false; }
        await AggiornaDopoLEliminazioneAsync(new[] { riga.FullPath });
        EsitoElimina = esito;
    }

    /// <summary>Come <see cref="DomandaElimina"/>, senza il Cestino: qui l’attenzione è che il
    /// Cestino non esiste o non basta, e che da lì non si torna indietro.</summary>
    internal static (string Titolo, string Messaggio, string Nota) DomandaEliminaPerSempre(
        string nome, string percorso, bool cartella, long bytes, bool dentroAppData)
    {
        string peso = CleanupService.FormatBytes(Math.Max(0L, bytes));
        string titolo = Loc.T("Eliminare “{0}” per sempre?", "Delete “{0}” permanently?", nome);
        string messaggio = (cartella
                ? Loc.T("La cartella e tutto quello che contiene: {0}.", "The folder and everything in it: {0}.", peso)
                : Loc.T("Il file: {0}.", "The file: {0}.", peso))
            + "\n" + percorso
            + "\n\n" + Loc.T("È troppo grande per il Cestino di questo disco (oppure su questo disco il Cestino non c’è): Windows non la terrebbe da parte.", "It's too big for this disk's Recycle Bin (or this disk has no Recycle Bin): Windows wouldn't keep it aside.");
        string attenzione = Loc.T("Non va nel Cestino e non si torna indietro: dopo non si recupera più. Lo spazio ({0}) si libera subito.", "It does not go to the Recycle Bin and cannot be undone: it can't be recovered afterwards. The space ({0}) becomes available right away.", peso)
            + (dentroAppData ? " " + Loc.T("Sta fra i dati dei programmi (AppData): il programma che la usa può perdere impostazioni o dati.", "It's among the programs' data (AppData): the program that uses it may lose settings or data.") : "");
        return (titolo, messaggio, attenzione);
    }

    internal static string FraseDopoEliminaPerSempre(SafetyGuard.EsitoDefinitivo esito, string nome, long bytes)
    {
        return esito switch
        {
            SafetyGuard.EsitoDefinitivo.Eliminata =>
                Loc.T("“{0}” eliminata per sempre ({1}). Lo spazio è già disponibile: non è passata dal Cestino.", "“{0}” deleted permanently ({1}). The space is already available: it didn't go through the Recycle Bin.", nome, CleanupService.FormatBytes(Math.Max(0L, bytes))),
            SafetyGuard.EsitoDefinitivo.Protetta =>
                Loc.T("“{0}” è una cartella di sistema o di base: da qui non si elimina.", "“{0}” is a system or base folder: it can't be deleted from here.", nome),
            _ =>
                Loc.T("“{0}” non si è eliminata del tutto: di solito un file lì dentro è aperto in un programma, oppure manca il permesso. Quello che si poteva togliere è stato eliminato per sempre; il resto è ancora lì.", "“{0}” wasn't fully deleted: usually a file in it is open in a program, or permission is missing. What could be removed was deleted permanently; the rest is still there.", nome),
        };
    }

    private string _esitoElimina = "";

    async Task EliminaPerSempreAsync(RigaSpazio riga, long bytes)
    {
        var (titolo, messaggio, attenzione) = DomandaEliminaPerSempre(riga.Nome,
            riga.FullPath, riga.IsFolder, bytes, SafetyGuard.DentroAppData(riga.FullPath));
        if (!DangerGate.Confirm(titolo, messaggio, annullabile: false,
            testoSi: Loc.T("Elimina per sempre", "Delete permanently"), pericolo: true, avvertenza: attenzione, icona: Wpf.Ui.Controls.SymbolRegular.Delete24)) return;

        IsBusy = true;
        Avanzamento.Inizia(Loc.T("Eliminazione in corso…", "Deleting…"), 0);
        string esito;
        try
        {
            var stato = await Task.Run(() => SafetyGuard.TryEliminaPerSempre(riga.FullPath, riga.IsFolder));
            esito = FraseDopoEliminaPerSempre(stato, riga.Nome, bytes);
            // Any result except Protetta may have removed something, since a partial failure still
            // deletes part of the content, so the size is measured again.
            if (stato != SafetyGuard.EsitoDefinitivo.Protetta) CureEventi.Rimisura("spazio");
        }
        catch (Exception ex) { esito = MessaggioDiErrore.PerLUtente("spazio", "l’eliminazione", ex); }
        finally { Avanzamento.Finisci(); IsBusy = false; }
        await AggiornaDopoLEliminazioneAsync(new[] { riga.FullPath });
        EsitoElimina = esito;
    }

    /// <summary>Dopo l'eliminazione non si rilegge tutta la cartella esposta: basta
    /// rimisurare le voci toccate — quelle eliminate si tolgono e i totali dell'anello si
    /// ricalcolano. Rileggere tutto resta riservato a «Tutti i dischi» e agli elenchi
    /// lunghi.</summary>
    /// <param name="toccate">Le voci che sono state toccate.</param>
    internal async Task AggiornaDopoLEliminazioneAsync(IEnumerable<string> toccate)
    {
        // Paths are trimmed of trailing backslashes and compared case-insensitively, so "C:\x\"
        // and "c:\X" match the same row.
        var percorsi = new HashSet<string>(toccate.Select(p => p.TrimEnd('\\')), StringComparer.OrdinalIgnoreCase);
        // A drive change that arrived while this work ran clears the list and restarts here.
        if (_svuotaDopoLaLettura) { Svuota(); RipartiPerIlDiscoScelto(); return; }
        if (percorsi.Count == 0) return;
        var cronometro = Stopwatch.StartNew();

        try
        {
            // Su Tutti i dischi e sugli elenchi lunghi la rilettura resta: il totale va rifatto.
            IndiceDeiDischi.EAppenaCambiata(CurrentPath);
            // Re-measuring single rows can't fix the list of drives or long lists, so those are
            // read again in full. The early return means the partial update below is skipped.
            if (_sonoITuttiIDischi || Righe.Count >= 50) { await AnalyzePathAsync(CurrentPath); return; }
            var righe = Righe.Where(r => percorsi.Contains(r.FullPath.TrimEnd('\\'))).ToList();
            var lette = await Task.Run(() => righe.Select(r =>
            {
                bool esiste = true; long? misura = null;
                try
                {
                    // A row whose path no longer exists is removed. If checking throws, esiste
                    // stays true and misura stays null, so the row is kept with its old size
                    // rather than dropped.
                    esiste = r.IsFolder ? Directory.Exists(r.FullPath) : File.Exists(r.FullPath);
                    if (esiste) misura = r.IsFolder
                        ? DirectorySize.Measure(r.FullPath).bytes
                        : new FileInfo(r.FullPath).Length;
                }
                catch { }
                return (r, esiste, misura);
            }).ToList()).ConfigureAwait(true);
            foreach (var (r, esiste, misura) in lette)
            {
                // After a refresh no row remains selected, even if it still exists.
                r.Scelta = false;   // la scelta non sopravvive a una rilettura
                if (!esiste) Righe.Remove(r);
                else if (misura is { } b) { r.Occupato = null; r.Byte = b; }
            }
            var lettura = SpazioDisco.Leggi(Path.GetPathRoot(CurrentPath) ?? CurrentPath);
            if (lettura is not null) { _totaleDisco = lettura.TotaleByte; _usatoDisco = Math.Max(0L, lettura.TotaleByte - lettura.LiberiByte); }
            Ordina();
            NotificaElenco();
            AggiornaLAnello();
            int voci = Righe.Count;
            long byteMostrati = Righe.Sum(r => r.Byte ?? 0);
            // The on-disk total is reported only if at least one row still knows it; otherwise the
            // sentence leaves it out instead of showing 0.
            long? occupati = Righe.Any(r => r.Occupato.HasValue) ? Righe.Sum(r => r.Occupato ?? r.Byte ?? 0) : null;
            StatusText = ConLOra(FraseDelleVociMostrate(voci, byteMostrati, occupati), DateTime.Now);
        }
        catch (Exception ex) { Log.Warn("spazio", "elenco non aggiornato dopo l'eliminazione: " + ex.Message); }
        finally { Log.Info("spazio", "elenco aggiornato dopo l'eliminazione in " + cronometro.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ms"); }
    }

    /// <summary>La riga del risultato, con l’ora di quando è stato letto, in fondo. Vuota
    /// resta vuota — un risultato non c’è e l’ora sarebbe una bugia.</summary>
    internal static string ConLOra(string frase, DateTime quando)
        => string.IsNullOrEmpty(frase) ? frase
            : frase + " " + Loc.T("Letto alle {0}.", "Read at {0}.", Loc.Orario(quando.Hour, quando.Minute));

    /// <summary>La lettura parte da sola quando si arriva allo strumento con un disco già
    /// scelto e pronto nell’indice; un disco già letto non si rilegge.</summary>
    public async Task AllArrivoAsync()
    {
        // La scelta del disco cambiata mentre lo strumento non era a vista la riprende per intero.
        if (_discoCambiato)
        {
            RipartiPerIlDiscoScelto();
            return;
        }
        // An already shown list, a running read, the drives view, or no single chosen drive all
        // keep the automatic read from starting.
        if (IsBusy || Righe.Count > 0 || _sonoITuttiIDischi || string.IsNullOrEmpty(SelectedDrive) || DiscoScelto.ETutti(SelectedDrive)) return;
        if (!IndiceDeiDischi.EPronto(SelectedDrive)) return;
        try { await AnalyzePathAsync(SelectedDrive); }
        catch (Exception ex) { Log.Warn("spazio", "analisi all'arrivo non riuscita: " + ex.Message); }
    }

    /// <summary>Per il messaggio sotto l'elenco: quanto pesano le voci mostrate e, se c’è,
    /// quanto occupano davvero sul disco. Niente voci (cartella vuota o non accessibile)
    /// ha la sua frase.</summary>
    internal static string FraseDelleVociMostrate(int voci, long bytes, long? occupati)
        => voci == 0 ? Loc.T("Cartella vuota o non accessibile.", "Folder empty or not accessible.")
            : occupati is not null
                ? Loc.T("{0} nelle voci mostrate, che sul disco occupano {1}. Doppio clic su una cartella per entrarci.", "{0} in the items shown, taking up {1} on disk. Double-click a folder to open it.", CleanupService.FormatBytes(bytes), CleanupService.FormatBytes(occupati.Value))
                : Loc.T("{0} nelle voci mostrate. Doppio clic su una cartella per entrarci.", "{0} in the items shown. Double-click a folder to open it.", CleanupService.FormatBytes(bytes));

    /// <summary>Esegue il lavoro su un thread STA a parte.</summary>
    static System.Threading.Tasks.Task<T> SuUnFiloSta<T>(Func<T> lavoro)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running on the worker thread
        // when SetResult is called, so that thread can finish and the continuation goes back
        // through the caller's context.
        var fine = new System.Threading.Tasks.TaskCompletionSource<T>(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        var filo = new System.Threading.Thread(() =>
        {
            // Any exception is handed over to the task, so the caller's catch sees it; otherwise
            // it would go unobserved on a bare thread and end the process.
            try { fine.SetResult(lavoro()); } catch (Exception ex) { fine.SetException(ex); }
        })
        { IsBackground = true, Name = "sposta-nel-cestino" };
        filo.SetApartmentState(System.Threading.ApartmentState.STA);
        filo.Start();
        return fine.Task;
    }

    async Task GoUpAsync()
    {
        try
        {
            // Dalla radice di un disco scelto da «Tutti i dischi» si torna all’elenco dei
            // dischi per sceglierne un altro.
            if (_eLaRadice && DiscoScelto.ETutti(SelectedDrive)) { MostraIDischi(); return; }
            var parent = Directory.GetParent(CurrentPath.TrimEnd('\\'));
            if (parent is not null) await AnalyzePathAsync(parent.FullName);
        }
        catch { }
    }

    /// <summary>La frase dell’avanzamento: sul disco intero quanto si è letto dello spazio
    /// usato, in una cartella solo quanto si è letto.</summary>
    internal static string FraseAvanzamento(long letti, long usatoDelDisco, int file)
    {
        string voci = file.ToString("N0", CultureInfo.CurrentCulture);
        // A used total of 0 means a folder read; in that case the sentence leaves out "of total".
        return usatoDelDisco > 0
            ? Loc.T("Lettura del disco in corso: {0} letti di {1} · {2} file", "Reading the disk: {0} read of {1} · {2} files", CleanupService.FormatBytes(letti), CleanupService.FormatBytes(usatoDelDisco), voci)
            : Loc.T("Lettura della cartella in corso: {0} letti · {1} file", "Reading the folder: {0} read · {1} files", CleanupService.FormatBytes(letti), voci);
    }

    async Task AnalyzePathAsync(string path)
    {
        string scelto = path;
        if (IsBusy) return;

        IsBusy = true;
        _inLettura = true;
        StatusText = "";
        _sonoITuttiIDischi = false;
        HaOccupato = false;
        if (_note == null)
        {
            // The known-folder notes are loaded once, off the UI thread, and kept for later reads.
            var caricato = await Task.Run(CartelleNote.DiQuestoComputer);
            _note = caricato;
        }
        // Root detection compares paths without trailing backslashes, so "D:" and "D:\" both count
        // as the root.
        _eLaRadice = string.Equals(Path.GetPathRoot(scelto)?.TrimEnd('\\'), scelto.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        _totaleDisco = 0;
        _usatoDisco = 0;
        var lettura = SpazioDisco.Leggi(Path.GetPathRoot(scelto) ?? scelto);
        if (lettura is not null) { _totaleDisco = lettura.TotaleByte; _usatoDisco = Math.Max(0L, lettura.TotaleByte - lettura.LiberiByte); }
        Righe.Clear(); NotificaElenco();
        CurrentPath = scelto;
        CanGoUp = false;
        // Senza il totale del disco non si sa quanto è avanti la lettura: niente percentuale.
        Avanzamento.Inizia(FraseAvanzamento(0, _eLaRadice ? _usatoDisco : 0, 0), _eLaRadice && _usatoDisco > 0 ? 1000 : 0);
        _cts = new System.Threading.CancellationTokenSource();
        var ct = _cts.Token;
        var progresso = new Progress<StatoDellaLettura>(MostraLettura);

        try
        {
            // The same token is passed to Task.Run, so a cancel before the work starts also ends
            // in OperationCanceledException.
            var voci = await Task.Run(() => _service.Analyze(scelto, ct, s => ((IProgress<StatoDellaLettura>)progresso).Report(s)), ct);
            MostraFinale(voci);
            CanGoUp = PuoSalire(_eLaRadice, SelectedDrive, scelto);
            Grandi.ProponiCartella(scelto);
            long byteMostrati = voci.Sum(v => v.SizeBytes);
            long? occupati = voci.Any(v => v.OccupatoBytes.HasValue)
                ? voci.Sum(v => v.OccupatoBytes ?? 0)
                : null;
            StatusText = ConLOra(FraseDelleVociMostrate(voci.Count, byteMostrati, occupati), DateTime.Now);
            HaOccupato = occupati.HasValue;
        }
        catch (OperationCanceledException)
        {
            StatusText = Loc.T("Lettura annullata: le cartelle ancora in attesa non sono state misurate.",
                "Reading canceled: the folders still waiting weren't measured.");
            // Una lettura annullata non lascia la scheda morta: si può scegliere un altro
            // disco davanti o risalire.
            CanGoUp = PuoSalire(_eLaRadice, SelectedDrive, scelto);
        }
        catch (Exception ex)
        {
            StatusText = MessaggioDiErrore.PerLUtente("spazio", "errore", ex);
        }
        finally 
        { 
            // The source is disposed and cleared here, so a later Cancel call in CancelCommand or
            // CambiaDisco finds null instead of a disposed source.
            _cts.Dispose();
            _cts = null;
            _inLettura = false;
            Avanzamento.Finisci(); 
            IsBusy = false;
            FineLettura(); 
        }
    }

    /// <summary>A lettura conclusa nessuna riga è più «in lettura» e l’anello si
    /// ricalcola; se nel frattempo è cambiato il disco, l’elenco si svuota e si riparte.</summary>
    void FineLettura()
    {
        foreach (var r in Righe)
            r.InLettura = false;
        AggiornaLAnello();
        // This completes the deferred clear requested by CambiaDisco. The flag is reset before
        // Svuota runs, and Svuota resets it as well, so the restart happens only once.
        if (_svuotaDopoLaLettura) { _svuotaDopoLaLettura = false; Svuota(); RipartiPerIlDiscoScelto(); }
    }

    internal static bool PuoSalire(bool eLaRadice, string? discoScelto, string percorso)
    {
        // At a root, going up only makes sense when "All drives" is chosen, leading back to the
        // list of drives.
        if (eLaRadice) return DiscoScelto.ETutti(discoScelto);
        try { return Directory.GetParent(percorso.TrimEnd('\\')) is not null; }
        catch { return false; }
    }

    RigaSpazio NuovaRiga(string percorso, string nomeVero, bool cartella, FileAttributes attributi)
    {
        var (mostrato, nota) = NomiDelDisco.Descrivi(percorso, nomeVero,
            cartella ? NomiDelDisco.NomeDiWindows(percorso) : "",
            cartella, attributi, _note ?? new CartelleNote());
        return new RigaSpazio
        {
            FullPath = percorso, IsFolder = cartella, Nome = mostrato, Descrizione = nota,
            IlVerdetto = VerdettoSpazio.Classifica(percorso, cartella, attributi),
            MotivoNonSiElimina = SafetyGuard.PercheNonSiElimina(percorso, cartella),
            SceltaCambiata = AggiornaLeScelte,
        };
    }

    void MostraLettura(StatoDellaLettura s)
    {
        // Quel che arriva dopo la fine della lettura non torna a mostrarsi.
        if (!IsBusy) return;
        // The dictionary is rebuilt from the rows on every report, so a path that arrives again
        // updates its existing row instead of being added twice. Paths are compared
        // case-insensitively, as on Windows.
        var per_percorso = Righe.ToDictionary(r => r.FullPath, StringComparer.OrdinalIgnoreCase);
        foreach (var v in s.Voci)
        {
            if (!per_percorso.TryGetValue(v.FullPath, out var riga))
            {
                riga = NuovaRiga(v.FullPath, v.Name, v.IsFolder, v.Attributi);
                per_percorso[v.FullPath] = riga;
                Righe.Add(riga);
            }
            riga.Byte = v.SizeBytes;
            riga.Occupato = v.OccupatoBytes;
            riga.InLettura = v.InLettura;
            riga.NonLetta = v.NonLeggibile;
            riga.ByteFinora = v.ByteFinora;
        }
        // Le voci il cui spazio su disco è stato letto diventano colorabili nell'anello già
        // durante la lettura, non solo alla fine.
        if (s.Voci.Any(v => v.OccupatoBytes.HasValue)) HaOccupato = true;
        Ordina();
        NotificaElenco();
        if (_eLaRadice && _usatoDisco > 0)
            Avanzamento.Fatti((int)Math.Min(1000L, s.ByteLetti * 1000L / Math.Max(1L, _usatoDisco)),
                FraseAvanzamento(s.ByteLetti, _usatoDisco, s.FileLetti));
        else
            Avanzamento.Passo(FraseAvanzamento(s.ByteLetti, 0, s.FileLetti));
    }

    void MostraFinale(List<SpaceItem> voci)
    {
        // The existing rows are reused by path, so the objects bound to the view (and any
        // selection on them) carry over into the final list. Only paths that are missing from the
        // final result disappear.
        var per_percorso = Righe.ToDictionary(r => r.FullPath, StringComparer.OrdinalIgnoreCase);
        Righe.Clear();
        foreach (var v in voci)
        {
            var riga = per_percorso.TryGetValue(v.FullPath, out var esistente)
                ? esistente : NuovaRiga(v.FullPath, v.Name, v.IsFolder, v.Attributi);
            // An unreadable item gets a null size rather than 0, so InOrdine puts it at the bottom
            // and it stays out of the ring.
            riga.Byte = v.NonLeggibile ? null : v.SizeBytes;
            riga.Occupato = v.OccupatoBytes;
            riga.NonLetta = v.NonLeggibile;
            riga.InLettura = false;
            Righe.Add(riga);
        }
        Ordina();
        NotificaElenco();
    }

    /// <summary>Prima le misurate, poi quelle in lettura, quelle in attesa e in fondo le
    /// non leggibili; dentro ciascun gruppo dalla più pesante, a pari peso in ordine
    /// alfabetico.</summary>
    internal static List<RigaSpazio> InOrdine(IEnumerable<RigaSpazio> righe)
        => righe
        .OrderBy(r => r.Misurata ? 0 : r.InLettura ? 1 : r.NonLetta ? 3 : 2)
        .ThenByDescending(r => r.Peso ?? 0)
        .ThenBy(r => r.Nome, StringComparer.CurrentCultureIgnoreCase)
        .ToList();

    /// <summary>Rimette l’elenco in ordine e ricalcola le barre di ogni riga.</summary>
    void Ordina()
    {
        // InOrdine works on a copy, so the loop below moves each row into place in Righe with Move
        // instead of rebuilding the collection: rows keep their identity, and bound state such as
        // selection and the in-reading flag survives every reorder.
        var ordinate = InOrdine(Righe);
        // The bars are scaled to the heaviest measured row, with a floor of 1 so an empty or
        // all-zero list never divides by zero. Example: rows of 400 MB and 100 MB give Quota 100
        // and 25.
        long piu_grande = Math.Max(1, ordinate.Where(r => r.Misurata).Select(r => r.Peso!.Value).DefaultIfEmpty(0).Max());
        for (int i = 0; i < ordinate.Count; i++)
        {
            var r = ordinate[i];
            int da = Righe.IndexOf(r);
            if (da != i) Righe.Move(da, i);
            r.Quota = r.Misurata ? r.Peso!.Value * 100.0 / piu_grande : 0;
            // Quanto vale sul disco intero, e non solo tra queste voci: la barra serve a
            // sapere QUALE cosa far sparire per liberare spazio.
            r.DelDisco = r.Misurata && _totaleDisco > 0 ? r.Peso!.Value * 100.0 / _totaleDisco : -1;
        }
        Ordine?.Riordina();
    }

    public bool HaEsitiDelLotto => EsitiDelLotto.Count > 0;

    // Le righe scelte, una sola volta: la somma, il conteggio, la scelta delle cancellabili.
    IEnumerable<RigaSpazio> RigheScelte => Righe.Where(r => r.Scelta && r.PuoEliminare);

    /// <summary>Quante voci sono state segnate.</summary>
    public int NumeroScelte => RigheScelte.Count();
    public bool HaScelte => NumeroScelte > 0;
    public bool SiPuoScegliere => Righe.Any(r => r.PuoEliminare);

    /// <summary>La casella della barra delle colonne, in tre stati come in un gestore di
    /// file: niente, alcune, tutte-le-cancellabili.</summary>
    public bool? TutteScelte
    {
        // Only rows that can be deleted count toward the total, so a selected row that can't be
        // deleted doesn't stop the box from showing all.
        get => StatoDiTutte(Righe.Count(r => r.PuoEliminare), NumeroScelte);
        set { if (value is { } accendi) ScegliTutte(accendi); }
    }

    void ScegliTutte(bool accendi)
    {
        // While busy the change is refused, and raising the property again puts the bound checkbox
        // back to the real state.
        if (IsBusy) { OnPropertyChanged(nameof(TutteScelte)); return; }
        // Rows that are already selected but can't be deleted are included, so turning the box off
        // clears them as well.
        foreach (var r in Righe.Where(x => x.PuoEliminare || x.Scelta).ToList())
            r.Scelta = accendi;
        AggiornaLeScelte();
    }

    /// <summary>Null se e solo se alcune sono segnate e altre no: la casella sta di mezzo.
    /// Senza cancellabili niente è segnabile, e la casella resta spenta.</summary>
    internal static bool? StatoDiTutte(int sceglibili, int scelte)
        => scelte <= 0 || sceglibili <= 0 ? false : (scelte < sceglibili ? null : true);

    /// <summary>Quante ne sono segnate, e quanto pesano.</summary>
    public string FraseDelleScelte => FraseDelleScelteDi(NumeroScelte,
        RigheScelte.Sum(r => r.Peso ?? r.Byte ?? 0));

    internal static string FraseDelleScelteDi(int quante, long peso)
        => quante <= 0 ? ""
            : (quante == 1 ? Loc.T("1 voce scelta", "1 item chosen") : Loc.T("{0} voci scelte", "{0} items chosen", quante)) + " · " + CleanupService.FormatBytes(Math.Max(0L, peso));

    void AggiornaLeScelte()
    {
        OnPropertyChanged(nameof(NumeroScelte));
        OnPropertyChanged(nameof(HaScelte));
        OnPropertyChanged(nameof(SiPuoScegliere));
        OnPropertyChanged(nameof(TutteScelte));
        OnPropertyChanged(nameof(FraseDelleScelte));
        eliminaScelteCommand?.NotifyCanExecuteChanged();
    }

    private void SvuotaGliEsitiDelLotto()
    {
        if (EsitiDelLotto.Count == 0) return;
        EsitiDelLotto.Clear();
        OnPropertyChanged(nameof(HaEsitiDelLotto));
    }

    /// <summary>Toglie la selezione da tutte le righe.</summary>
    public IRelayCommand TogliLaSelezioneCommand => togliLaSelezioneCommand ??= new RelayCommand(() =>
    {
        foreach (var r in Righe.Where(x => x.Scelta).ToList()) r.Scelta = false;
        AggiornaLeScelte();
    });

    /// <summary>«Elimina» in fondo alle caselle: le voci segnate, tutte insieme. Un secondo
    /// gesto è d’obbligo: spuntare non è un ordine, e il totale dice *quanto* si sposta.</summary>
    public IAsyncRelayCommand EliminaScelteCommand => eliminaScelteCommand ??= new AsyncRelayCommand(EliminaScelteAsync,
        () => HaScelte && !IsBusy);

    async Task EliminaScelteAsync()
    {
        if (IsBusy) return;
        var tutto = RigheScelte.Select(r => new VoceDelLotto  // RigheScelte, una sola volta
        {
            Nome = r.Nome, Percorso = r.FullPath, Cartella = r.IsFolder,
            Peso = r.Peso ?? r.Byte ?? 0, ByteDeiFile = r.Byte ?? 0,
        }).ToList();
        if (tutto.Count == 0) return;

        EsitoElimina = "";
        SvuotaGliEsitiDelLotto();
        // The plan separates protected items from the rest, and items that fit in the Recycle Bin
        // from those that would be deleted for good. When every chosen item is protected, the
        // batch stops before any dialog is shown.
        var piano = LottoDaEliminare.Prepara(tutto, v => SafetyGuard.PercheNonSiElimina(v.Percorso, v.Cartella) != MotivoProtezione.Nessuno,
            v => SafetyGuard.CiStaNelCestino(v.Percorso, v.ByteDeiFile, out _) != SafetyGuard.PostoNelCestino.NonCiSta);
        if (piano.DaEliminare == 0)
        {
            EsitoElimina = Loc.T("Le voci scelte sono cartelle di sistema o di base: da qui non si eliminano.", "The chosen items are system or base folders: they can't be deleted from here.");
            return;
        }

        var (titolo, messaggio, attenzione) = LottoDaEliminare.Domanda(piano);
        // A plan that includes permanent deletions asks for a plain confirmation with the
        // destructive sound; a Recycle-Bin-only plan asks for a typed confirmation instead.
        if (!(piano.ChiedeLaParola
            ? DangerGate.Confirm(titolo, messaggio, annullabile: false, testoSi: Loc.T("Elimina", "Delete"), pericolo: true, avvertenza: attenzione, icona: Wpf.Ui.Controls.SymbolRegular.Delete24)
            : DangerGate.Confirm(titolo, messaggio, annullabile: true, testoSi: Loc.T("Sposta nel Cestino", "Move to Recycle Bin"), avvertenza: attenzione, icona: Wpf.Ui.Controls.SymbolRegular.Delete24))) return;

        var esiti = await EseguiIlLottoAsync(piano);
        // An empty result list means the batch threw before returning; the error message kept by
        // EseguiIlLottoAsync stands in for the summary.
        var riepilogo = esiti.Count == 0 ? _erroreDelLotto : LottoDaEliminare.Riepilogo(esiti);
        // Failed items are measured again too, because a failure can still have removed part of a
        // folder. The batch results are added only after this refresh, because it clears the
        // selection.
        await AggiornaDopoLEliminazioneAsync(esiti.Where(e => e.Esito is EsitoVoceDelLotto.SpostataNelCestino or EsitoVoceDelLotto.Cestinata or EsitoVoceDelLotto.EliminataPerSempre or EsitoVoceDelLotto.NonRiuscita).Select(e => e.Voce.Percorso)).ConfigureAwait(true);
        EsitoElimina = riepilogo;
        foreach (var e in esiti) EsitiDelLotto.Add(e);
        OnPropertyChanged(nameof(HaEsitiDelLotto));
        AggiornaLeScelte();
    }

    internal static readonly string[] ColoriDiCategoria = { "BluGrafico", "AreaViola", "AreaTeal", "AreaMagenta" };
    internal const string ColoreDelResto = "NdPunto";
    public const int VociNellAnello = 4;

    /// <summary>Quante voci si spostano nel Cestino insieme: metà dei processori, da una a
    /// tre.</summary>
    internal static int VociInsiemeNelCestino => Math.Clamp(Environment.ProcessorCount / 2, 1, 3);

    async Task<IReadOnlyList<EsitoDelLotto>> EseguiIlLottoAsync(PianoDelLotto piano)
    {
        IsBusy = true;
        eliminaScelteCommand?.NotifyCanExecuteChanged();
        Avanzamento.Inizia(FraseDelPasso(0, piano.DaEliminare, ""), piano.DaEliminare);
        _cts = new System.Threading.CancellationTokenSource();
        var ferma = _cts.Token;
        IReadOnlyList<EsitoDelLotto> esiti = Array.Empty<EsitoDelLotto>();
        _erroreDelLotto = "";
        var cronometro = Stopwatch.StartNew();
        var inizio = DateTime.UtcNow;
        // This is written by the worker's progress callback and read when the throttled bar fires;
        // it only holds the latest count for display.
        int ultimeFatte = 0;
        // L’avanzamento per oggetto e la frase dell’elemento.
        var barra = new AvanzamentoLimitato(
            (nome, _) => Avanzamento.Fatti(ultimeFatte, FraseDelPasso(ultimeFatte, piano.DaEliminare, nome ?? "")), 100);
        try
        {
            esiti = await Task.Run(() => LottoDaEliminare.Esegui(piano,
                    v => SafetyGuard.TrySpostaNelCestino(v.Percorso, v.Cartella, v.ByteDeiFile),
                    v => SafetyGuard.TryEliminaPerSempre(v.Percorso, v.Cartella),
                    (fatte, totale, v) => { ultimeFatte = fatte; barra.Aggiungi(v?.Nome ?? "", 1); }, 
                    ferma, VociInsiemeNelCestino, sposta =>
                        SafetyGuard.FiniteNelCestino(sposta.Select(x => x.Percorso), inizio)), ferma).ConfigureAwait(true);
            // Una voce eliminata davvero cambia lo spazio: si fa rimisurare.
            if (esiti.Any(e => e.Esito is EsitoVoceDelLotto.SpostataNelCestino or EsitoVoceDelLotto.Cestinata or EsitoVoceDelLotto.EliminataPerSempre))
                CureEventi.Rimisura("spazio");
        }
        catch (Exception ex) { _erroreDelLotto = MessaggioDiErrore.PerLUtente("spazio", "l’eliminazione", ex); }
        finally
        {
            try { _cts?.Dispose(); } catch { }
            _cts = null;
            Avanzamento.Finisci();
            IsBusy = false;
            Log.Info("spazio", "lotto: " + piano.DaEliminare.ToString(CultureInfo.InvariantCulture)
                + " voci in " + cronometro.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms");
        }
        return esiti;
    }

    internal static string FraseDelPasso(int fatte, int totale, string nome)
    {
        string frase = Loc.T("Eliminazione in corso: {0} di {1}",
                 "Deleting: {0} of {1}", Math.Min(totale, fatte + (!string.IsNullOrEmpty(nome) ? 1 : 0)), totale);
        return !string.IsNullOrEmpty(nome) ? frase + " · " + nome : frase;
    }
}
