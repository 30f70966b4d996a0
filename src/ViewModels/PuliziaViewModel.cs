/*
 * Backs the cleanup page by running an analysis that gathers system, app and browser cleanup
 * categories, turning them into checkable rows grouped into five sections, and cleaning the
 * checked rows. AnalyzeAsync and CleanAsync both return at once while IsBusy is set, and
 * CleanAsync runs the analysis core again after cleaning so the rows show what is left. The disk
 * bar, the summary strip and the page states are computed properties, so NotificaStatiVuoti,
 * NotificaFascia, NotificaBarraDisco and RileggiDisco raise them by hand whenever their inputs
 * change. A second part lists the safety zone's past cleanups and files on a background task,
 * drops stale results with round counters, and restores or empties the zone on command.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

/// <summary>
/// Pagina "Pulisci": analisi, voci per sezione (browser / altre app / sistema /
/// cestino), selezione e pulizia.
/// </summary>
public sealed class PuliziaViewModel : ObservableObject
{
    /// <summary>
    /// Services passed to the constructor; _cleanup also exposes the safety zone (Zona) that every
    /// zone command and refresh reads.
    /// </summary>
    private readonly CleanupService _cleanup;
    private readonly AppCleanupService _appCleanup;
    private readonly BrowserCleanupService _browserCleanup;
    private readonly IReviewService _reviews;

    /// <summary>
    /// Category lists from the latest analysis. FillSections builds rows from them, and
    /// OnlySelected matches the rows' Source against these same lists by reference, so they must
    /// stay the instances the rows were built from.
    /// </summary>
    private List<CleanupCategory> _sysCategories = new();
    private List<AppCleanupCategory> _appCategories = new();
    private List<BrowserCleanupCategory> _browserCategories = new();

    /// <summary>
    /// Read at the start of each analysis; FillSections uses them to flag rows whose browser or
    /// program is open.
    /// </summary>
    private HashSet<string> _inEsecuzione = new();
    private List<string> _browserAperti = new();

    private AsyncRelayCommand? analyzeCommand;
    private AsyncRelayCommand? cleanSelectedCommand;
    /// <summary>
    /// Created for each analysis and disposed in its finally, so it is null whenever no analysis
    /// runs; CancelScanCommand cancels it.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// The time shown in the summary line: when the analysis ran, or when a reused measurement was
    /// taken.
    /// </summary>
    private DateTime? _analizzatoAlle;
    /// <summary>
    /// Latest disk reading; null when none could be read, which empties the disk texts and the bar.
    /// </summary>
    private LetturaDisco? _disco;
    /// <summary>
    /// Set when the automatic first analysis starts, so the page never starts it a second time.
    /// </summary>
    private bool _analisiDiIngressoFatta;
    /// <summary>
    /// True only while the entry analysis runs: it lets the inventory reuse a measurement just
    /// taken and keeps AnalyzeAsync from discarding it.
    /// </summary>
    private bool _allIngresso;
    /// <summary>
    /// True after a cleanup that was not stopped; read only by the coach state.
    /// </summary>
    private bool _puliziaFinita;

    /// <summary>
    /// The sections created once by BuildSections; RiordinaVoci reorders them with Move, and
    /// FillSections rebuilds their rows.
    /// </summary>
    public ObservableCollection<PuliziaSezione> Sezioni { get; } = new();

    /// <summary>La striscia sottile con l'avanzamento di ciò che si sta
    /// esaminando o cancellando.</summary>
    public Avanzamento Avanzamento { get; } = new();

    /// <summary>
    /// The disk is read before BuildSections so the first state notifications have a reading. Two
    /// handlers are then hooked to the "spazio" refresh: one reruns the analysis, with a predicate
    /// that is true while busy or before any analysis; the other refreshes the safety zone, with a
    /// predicate that is always false.
    /// </summary>
    public PuliziaViewModel(CleanupService cleanup, AppCleanupService appCleanup,
                            BrowserCleanupService browserCleanup, IReviewService reviews)
    {
        _cleanup = cleanup;
        // Only needs _cleanup, assigned just above; the zone lookup goes through _cleanup?.Zona,
        // so a missing zone yields empty zone texts.
        AggiornaLaZona();
        _appCleanup = appCleanup;
        _browserCleanup = browserCleanup;
        _reviews = reviews;
        LeggiDisco();
        // Every change of the chosen disk rereads the disk and raises everything that depends on
        // it.
        DiscoScelto.Ascolta<PuliziaViewModel>(this, vm => vm.CambiaDisco());
        BuildSections();
        AggiornamentoDopoCura.Aggancia<PuliziaViewModel>("spazio", this,
            vm => vm.IsBusy || !vm.HasScanned,
            (vm, _) => vm.AnalyzeAsync());
        AggiornamentoDopoCura.Aggancia<PuliziaViewModel>("spazio", this,
            _ => false,
            (vm, _) => { vm.AggiornaLaZona(); return Task.CompletedTask; });
    }

    /// <summary>
    /// Builds the five fixed sections with keys Browser, App, Sistema, Cestino and Altro.
    /// AggiungiVoce matches category groups against these keys and falls back to Altro, so that key
    /// must keep existing. Each section gets a title, a description, icon and color resource keys,
    /// a warning (empty for App and Altro) and the sentence shown when it has no rows.
    /// </summary>
    private void BuildSections()
    {
        Aggiungi(new PuliziaSezione("Browser",
            Loc.T("Dati dei browser", "Browser data"),
            Loc.T("Cache, cronologia e cookie dei browser installati.", "Cache, history and cookies of installed browsers."),
            "Globe24", "AppAccent", "AppAccentSoft",
            Loc.T("Con cookie o cronologia si esce dai siti a cui si è collegati.", "Includes cookies or history: you'll be signed out of websites."),
            Loc.T("Nessun browser supportato trovato.", "No supported browser found.")));
        Aggiungi(new PuliziaSezione("App",
            Loc.T("Cache delle app", "App caches"),
            Loc.T("File temporanei delle app installate. Si rifanno da soli.", "Temporary files of installed apps. They are rebuilt on their own."),
            "Apps24", "AppAccent", "AppAccentSoft",
            "",
            Loc.T("Nessuna app supportata con cache da pulire.", "No supported app with cache to clean.")));
        Aggiungi(new PuliziaSezione("Sistema",
            Loc.T("File temporanei di sistema", "System temporary files"),
            Loc.T("Lasciati da Windows e dai programmi. Restano quelli in uso; quelli delle ultime 24 ore solo col disco quasi pieno o nella pulizia a orario.", "Left behind by Windows and programs. Those in use stay; those from the last 24 hours only when the disk is almost full or in the scheduled cleanup."),
            "Broom24", "AppAccent", "AppAccentSoft",
            Loc.T("Include i dati di avvio rapido (prefetch): Windows li ricostruisce, i primi avvii saranno un po' più lenti.", "Includes the fast-launch data (prefetch): Windows rebuilds it, the first launches will be slightly slower."),
            Loc.T("Niente da pulire tra i file di sistema.", "Nothing to clean among system files.")));
        Aggiungi(new PuliziaSezione("Cestino",
            Loc.T("Cestino", "Recycle Bin"),
            Loc.T("I file che hai cancellato. Svuotarlo è irreversibile: non si recuperano più.", "The files you deleted. Emptying it is irreversible: they can't be recovered."),
            "Delete24", "AppRed", "AppRedSoft",
            Loc.T("Il contenuto del Cestino verrà eliminato definitivamente.", "The contents of the Recycle Bin will be permanently deleted."),
            Loc.T("È già vuoto.", "It's already empty.")));
        Aggiungi(new PuliziaSezione("Altro",
            Loc.T("Miniature e cache di Windows", "Windows thumbnails and caches"),
            Loc.T("Anteprime e icone: Windows le rifà quando servono.", "Previews and icons: Windows rebuilds them when needed."),
            "Image24", "AppInk3", "AppCardHi",
            "",
            Loc.T("Niente altro da pulire.", "Nothing else to clean.")));
    }

    /// <summary>
    /// Ties the section to this view model: a check change recomputes the totals, and the section's
    /// own clean action calls CleanSectionAsync, which cleans only that section's checked rows.
    /// </summary>
    private void Aggiungi(PuliziaSezione s)
    {
        s.SelezioneCambiata = RefreshSelectionTotals;
        s.Pulisci = CleanSectionAsync;
        Sezioni.Add(s);
    }

    /// <summary>
    /// True while an analysis or a cleanup runs. The page states and the strip read it, so every
    /// change raises them again.
    /// </summary>
    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        set { if (SetProperty(ref _isBusy, value)) NotificaStatiVuoti(); }
    }

    /// <summary>
    /// All four states need _cePuliziaQui, so none is true on a disk other than Windows'. Before
    /// the first result the page is either analyzing (busy) or has not looked yet (idle); after it,
    /// the row count decides between nothing and something to clean.
    /// </summary>
    public bool StaAnalizzando => _cePuliziaQui && IsBusy && !HasScanned;

    public bool NonHoAncoraGuardato => _cePuliziaQui && !HasScanned && !IsBusy;

    public bool NienteDaPulire => _cePuliziaQui && HasScanned && !IsBusy && Sezioni.Sum(x => x.Voci.Count) == 0;

    /// <summary>
    /// Unlike NienteDaPulire this ignores IsBusy, so it stays true while a cleanup or a reanalysis
    /// runs over an existing result.
    /// </summary>
    public bool CeQualcosaDaPulire => _cePuliziaQui && HasScanned && Sezioni.Sum(x => x.Voci.Count) > 0;

    /// <summary>
    /// These properties are computed and raise nothing themselves, so callers must use this after
    /// changing IsBusy, HasScanned or the disk. It also refreshes the strip and the disk bar.
    /// </summary>
    private void NotificaStatiVuoti()
    {
        OnPropertyChanged(nameof(StaAnalizzando));
        OnPropertyChanged(nameof(NonHoAncoraGuardato));
        OnPropertyChanged(nameof(NienteDaPulire));
        OnPropertyChanged(nameof(CeQualcosaDaPulire));
        NotificaFascia();
    }

    private bool _isAnalyzing;
    public bool IsAnalyzing
    {
        get => _isAnalyzing;
        set => SetProperty(ref _isAnalyzing, value);
    }

    private RelayCommand? cancelScanCommand;
    /// <summary>
    /// With no analysis running _scanCts is null and nothing happens.
    /// </summary>
    public IRelayCommand CancelScanCommand => cancelScanCommand ??= new RelayCommand(() =>
    {
        try { _scanCts?.Cancel(); } catch { /* già fermata: ok */ }
    });

    private bool _hasScanned;
    /// <summary>
    /// Set to true at the end of each successful analysis and never set back to false in this
    /// class, so a later failed or canceled analysis keeps the page in its scanned states.
    /// </summary>
    public bool HasScanned
    {
        get => _hasScanned;
        set
        {
            if (!SetProperty(ref _hasScanned, value)) return;
            NotificaStatiVuoti();
        }
    }

    /// <summary>
    /// Before any analysis FraseRiga returns this text as the whole strip line, which is why a
    /// change also raises RigaFascia.
    /// </summary>
    private string _statusText = Loc.T("Analisi non ancora eseguita.", "No analysis run yet.");
    public string StatusText
    {
        get => _statusText;
        set { if (SetProperty(ref _statusText, value)) OnPropertyChanged(nameof(RigaFascia)); }
    }

    private string _totalReadable = "";
    public string TotalReadable
    {
        get => _totalReadable;
        set { if (SetProperty(ref _totalReadable, value)) NotificaFascia(); }
    }

    private string _discoRiga = "";
    public string DiscoRiga => _discoRiga;

    private double _discoUsatoPercento;
    public double DiscoUsatoPercento => _discoUsatoPercento;

    /// <summary>
    /// Sum of freeable bytes over all rows, recomputed in NotificaBarraDisco; the bar uses it only
    /// on the Windows drive, through DaPulireQui.
    /// </summary>
    private long _daPulireByte;

    /// <summary>
    /// The disk bar is three star-sized columns: used space that stays, the freeable part, and free
    /// space. A tiny minimum keeps the used and free columns from reaching zero width.
    /// </summary>
    public System.Windows.GridLength LarghezzaDiscoUsato =>
        new(Math.Max(FetteOccupato(_discoUsatoPercento, _disco?.TotaleByte ?? 0, DaPulireQui).Usato, 0.0001), GridUnitType.Star);

    /// <summary>
    /// Splits the used percentage into a part that stays and a part cleaning could free, capping
    /// the latter at the used share. Example: 70% used on a 500 GB disk with 50 GB freeable gives
    /// (60, 10); with 400 GB freeable the 80% is capped to 70, giving (0, 70). A zero or negative
    /// total gives no freeable part.
    /// </summary>
    internal static (double Usato, double DaPulire) FetteOccupato(double percentoUsato, long totaleByte, long liberabiliByte)
    {
        double occupato = Math.Max(0, percentoUsato);
        double daPulire = totaleByte > 0
            ? Math.Min(Math.Max(100.0 * Math.Max(0, liberabiliByte) / totaleByte, 0), occupato)
            : 0;
        return (Math.Max(0, occupato - daPulire), daPulire);
    }

    public System.Windows.GridLength LarghezzaDiscoLibero =>
        new(Math.Max(100 - _discoUsatoPercento, 0.0001), GridUnitType.Star);

    public System.Windows.GridLength LarghezzaDiscoDaPulire =>
        new(Math.Max(FetteOccupato(_discoUsatoPercento, _disco?.TotaleByte ?? 0, DaPulireQui).DaPulire, 0), GridUnitType.Star);

    /// <summary>
    /// Needs a disk reading and freeable bytes on this disk, so it is false on other drives and
    /// before the first analysis.
    /// </summary>
    public bool DiscoHaDaPulire => _disco != null && DaPulireQui > 0;

    public string DiscoDaPulireText => Loc.T("{0} trovati", "{0} found", CleanupService.FormatBytes(_daPulireByte));

    /// <summary>
    /// True once LeggiDisco stored a description line; its catch empties the line, which makes this
    /// false.
    /// </summary>
    public bool DiscoLetto => _discoRiga.Length > 0;

    /// <summary>
    /// Freeable bytes only count on the disk where cleaning happens; elsewhere the bar shows no
    /// cleanable slice.
    /// </summary>
    private long DaPulireQui => _cePuliziaQui ? _daPulireByte : 0;

    private string _discoNome = "";
    public string DiscoEtichetta => _discoNome.Length > 0 ? _discoNome : Loc.T("Disco di Windows", "Windows drive");
    /// <summary>
    /// Compares the level string of the reading; with no reading LivelloDisco is "sconosciuto" and
    /// this is false.
    /// </summary>
    public bool DiscoQuasiPieno => LivelloDisco == "da-sistemare";

    private bool _cePuliziaQui = true;                  // file temp, cache, cestino: stanno solo sul disco di Windows
    /// <summary>Sull'altro disco non si pulisce niente: lì la pagina mostra
    /// delle frasi al posto delle voci e della barra.</summary>
    public bool CePuliziaQui => _cePuliziaQui;

    /// <summary>
    /// Before/after result of the last cleanup; cleared when a cleanup starts and set only once the
    /// cleanup and the reanalysis have run.
    /// </summary>
    private EsitoPrimaDopo? _primaDopoEsito;
    public EsitoPrimaDopo? PrimaDopoEsito
    {
        get => _primaDopoEsito;
        private set => SetProperty(ref _primaDopoEsito, value);
    }

    /// <summary>
    /// Free bytes of the chosen disk, or of the Windows disk when none was chosen, or -1 when there
    /// is no reading; CleanAsync takes it before and after cleaning.
    /// </summary>
    private static long SpazioLiberoDiSistema() => LetturaScelta()?.LiberiByte ?? -1;

    /// <summary>
    /// Il disco che si sta guardando, o quello di Windows se non se n'è scelto un altro.
    /// </summary>
    private static LetturaDisco? LetturaScelta() =>
        DiscoScelto.VoceCorrente()?.Lettura ?? SpazioDisco.DiWindows();

    /// <summary>Legge lo spazio sul disco in uso, il suo nome e la riga che lo descrive.</summary>
    private void LeggiDisco()
    {
        // With a null reading _disco becomes null and the method returns, leaving the percentage,
        // the name and the line as they were; any exception clears all four fields. The
        // cleanability flag is taken from DiscoScelto before that check, so it is updated in both
        // cases.
        try
        {
            var scelta = DiscoScelto.VoceCorrente();
            var lettura = scelta?.Lettura ?? SpazioDisco.DiWindows();
            _disco = lettura;
            _cePuliziaQui = DiscoScelto.CePuliziaQui();
            if (lettura == null) return;

            _discoUsatoPercento = lettura.PercentoUsato;
            // The chosen entry's name wins; otherwise the drive root goes through
            // NomeDiscoConverter, and an empty string is the last fallback.
            _discoNome = scelta?.Nome
                ?? new Helpers.NomeDiscoConverter().Convert(lettura.Radice,
                    typeof(string), null, System.Globalization.CultureInfo.CurrentCulture)?.ToString() ?? "";
            _discoRiga = lettura.Testo;
        }
        catch
        {
            _discoRiga = "";
            _discoNome = "";
            _discoUsatoPercento = 0;
            _disco = null;
        }
    }

    /// <summary>Rilegge il disco e avvisa di tutto quello che vi si appoggia.</summary>
    private void RileggiDisco()
    {
        // Every property that reads the disk fields or _cePuliziaQui is computed, so each is
        // raised after the reread. NotificaBarraDisco also recomputes the freeable bytes, and
        // NotificaStatiVuoti updates the states that depend on _cePuliziaQui.
        LeggiDisco();
        OnPropertyChanged(nameof(DiscoRiga));
        OnPropertyChanged(nameof(DiscoEtichetta));
        OnPropertyChanged(nameof(DiscoUsatoPercento));
        OnPropertyChanged(nameof(LarghezzaDiscoLibero));
        OnPropertyChanged(nameof(DiscoQuasiPieno));
        OnPropertyChanged(nameof(DiscoLetto));
        OnPropertyChanged(nameof(DiscoOccupatiText));
        OnPropertyChanged(nameof(DiscoLiberiText));
        OnPropertyChanged(nameof(LivelloDisco));
        OnPropertyChanged(nameof(DiscoDaGuardare));
        OnPropertyChanged(nameof(RigaFascia));
        OnPropertyChanged(nameof(CePuliziaQui));
        OnPropertyChanged(nameof(DiscoHaDaPulire));
        NotificaBarraDisco();
        NotificaStatiVuoti();   // su un altro disco non c'è nulla da pulire
    }

    private void CambiaDisco() => RileggiDisco();

    /// <summary>
    /// Recomputed on every read across all sections; nothing is cached.
    /// </summary>
    private long SelectedBytes()
        => Sezioni.SelectMany(s => s.Voci).Where(v => v.IsSelected).Sum(v => v.BytesLiberabili);

    public string SelectedReadable => CleanupService.FormatBytes(SelectedBytes());

    public bool HasSelection => Sezioni.Any(s => s.Voci.Any(v => v.IsSelected));

    /// <summary>Il titolo che risponde a "quanto spazio si sta per
    /// guadagnare?".</summary>
    internal static string FraseTitolo(bool analizzato, bool occupato,
                                      long totale, long selezionati, string selezionatiLeggibile,
                                      bool qualcosaScelto = false)
    {
        // Cases in order: busy before any result, no analysis yet, nothing to free or nothing
        // checked, otherwise the checked amount. Example: a 5 GB total with checked rows that free
        // 0 bytes and qualcosaScelto true reads "already clean"; the same with qualcosaScelto
        // false reads "nothing selected"; a 0 total reads "disk tidy" whatever is checked.
        if (occupato && !analizzato)
            return Loc.T("Ricerca di cosa si può liberare…", "Looking for what can be freed…");
        if (!analizzato)
            return Loc.T("Analisi non ancora eseguita", "No analysis run yet");
        if (totale <= 0 || selezionati <= 0)
            return totale > 0 && qualcosaScelto ? Loc.T("Le voci scelte sono già pulite", "The chosen items are already clean")
                : totale <= 0 ? Loc.T("Il disco è già in ordine", "The disk is already tidy") : Loc.T("Niente selezionato", "Nothing selected");
        return Loc.T("{0} da liberare", "{0} to free", selezionatiLeggibile);
    }

    internal static string FraseRiga(bool analizzato, long totale, string totaleLeggibile,
                                     string disco, DateTime? alle, string stato,
                                     bool trovatiNellaLegenda = false)
    {
        // Before an analysis the status text is the whole line.
        if (!analizzato) return stato;
        // In Italian a label whose second letter is lowercase gets a lowercase first letter so it
        // reads mid-sentence, e.g. "Disco di Windows" becomes "disco di Windows"; a label such as
        // "C:" keeps its capital.
        var disco2 = disco.Length > 1 && !Loc.English && char.IsLower(disco[1])
            ? char.ToLower(disco[0]) + disco[1..] : disco;
        // Joins the label and the analysis time and drops empty parts, so without a time only the
        // label remains.
        var rimastiLinea = string.Join(", ", new[]
        {
            disco2,
            alle != null
                ? Loc.T("analizzato alle\u00A0{0}", "analyzed at\u00A0{0}",
                        alle.Value.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate))
                : "",
        }.Where(x => x.Length > 0));
        // When the disk legend already shows the found amount, the line gives only the label,
        // without lowering it, and the time, so the total is not said twice.
        if (totale > 0 && trovatiNellaLegenda)
            return string.Join(", ", new[] { disco, alle != null
                ? Loc.T("analizzato alle\u00A0{0}", "analyzed at\u00A0{0}",
                        alle.Value.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate))
                : "" }.Where(x => x.Length > 0));
        if (totale <= 0)
            return Loc.T("Nessun file temporaneo, nessuna cache vecchia, Cestino vuoto", "No temporary files, no old caches, empty Recycle Bin") + (rimastiLinea.Length > 0 ? " · " + rimastiLinea : "");
        return Loc.T("{0} trovati in tutto", "{0} found in all", totaleLeggibile)
               + (rimastiLinea.Length > 0 ? " · " + rimastiLinea : "");
    }

    public string TitoloFascia
    {
        get
        {
            if (!_cePuliziaQui) return Loc.T("Niente da pulire su questo disco", "Nothing to clean on this drive");
            // FraseTitolo receives the checked amount in bytes and in readable form, plus whether
            // anything is checked at all.
            return FraseTitolo(HasScanned, IsBusy, TotalBytes(), SelectedBytes(), SelectedReadable, HasSelection);
        }
    }

    public string RigaFascia
    {
        get
        {
            if (!_cePuliziaQui) return Loc.T("File temporanei, cache e Cestino stanno sul disco di Windows. Per vedere cosa occupa questo disco: Esplora il disco.", "Temporary files, caches and the Recycle Bin are on the Windows drive. To see what takes up this drive: Explore the disk.");
            // The legend case is chosen when the disk was read and its bar shows a freeable slice.
            return FraseRiga(HasScanned, TotalBytes(), TotalReadable, DiscoEtichetta,
                             _analizzatoAlle, StatusText,
                             trovatiNellaLegenda: DiscoLetto && DiscoHaDaPulire);
        }
    }

    public string DiscoOccupatiText =>
        _disco is { } d ? Loc.T("{0} occupati", "{0} used", TestiVitali.Gb(d.UsatiGb)) : "";
    public string DiscoLiberiText => _disco?.Testo ?? "";
    public string LivelloDisco => _disco?.Livello ?? "sconosciuto";
    /// <summary>
    /// Both the warning level and the almost-full level count as worth a look.
    /// </summary>
    public bool DiscoDaGuardare =>
        LivelloDisco == "da-guardare" || LivelloDisco == "da-sistemare";

    /// <summary>Stato della casella di tutte le voci in una volta sola:
    /// indeterminata quando solo alcune sono spuntate.</summary>
    public bool? TutteScelte
    {
        get
        {
            // Counts only rows that "all" may change: hand-only rows are left out, and so are rows
            // that cannot be checked unless they already are. No such rows, or none checked, gives
            // false; all checked gives true; some gives null for the indeterminate box.
            var voci = Sezioni.SelectMany(s => s.Voci).Where(v => !SoloAMano(v) && (v.SiPuoSpuntare || v.IsSelected)).ToList();
            if (voci.Count == 0) return false;
            var quante = voci.Count(v => v.IsSelected);
            if (quante == 0) return false;
            return quante == voci.Count ? true : (bool?)null;
        }
        // A null value is ignored; true or false goes to SpuntaTutte.
        set { if (value != null) SpuntaTutte(value.Value); }
    }

    /// <summary>Le voci scelte che si notano dopo la pulizia, in una frase:
    /// vuota se non ce ne sono.</summary>
    internal static string FraseAvvisoDelicate(IEnumerable<PuliziaVoce> scelte)
    {
        // Only checked rows that are delicate or irreversible count. Up to three are named; with
        // more, the first two are named and the rest counted, e.g. five rows give "A, B and 3
        // more".
        var delicate = scelte.Where(v => v.IsSelected && (v.IsDelicata || v.IsIrreversible)).ToList();
        if (delicate.Count == 0) return "";
        string nomi = delicate.Count <= 3
            ? string.Join(", ", delicate.Select(v => v.Name))
            : string.Join(", ", delicate.Take(2).Select(v => v.Name)) + " " + Loc.T("e altre {0}", "and {0} more", delicate.Count - 2);
        string quali = delicate.Count == 1
            ? Loc.T("Fra le voci scelte c’è {0}.", "Among the chosen items there is {0}.", nomi)
            : Loc.T("Fra le voci scelte ci sono {0}.", "Among the chosen items there are {0}.", nomi);
        // The wording about skipping the Recycle Bin is used as soon as any counted row is
        // irreversible.
        string come = delicate.Any(v => v.IsIrreversible)
            ? Loc.T("Dopo la pulizia si notano, e non passano dal Cestino: la pulizia parte appena si preme “Pulisci selezionati”.", "You'll notice them after the cleanup, and they don't go through the Recycle Bin: cleaning starts as soon as “Clean selected” is pressed.")
            : Loc.T("Dopo la pulizia si notano: la pulizia parte appena si preme “Pulisci selezionati”.", "You'll notice them after the cleanup: cleaning starts as soon as “Clean selected” is pressed.");
        return quali + " " + come;
    }

    public string AvvisoDelicate => FraseAvvisoDelicate(Sezioni.SelectMany(s => s.Voci));

    private void NotificaFascia()
    {
        // These four read the rows and the selection, and none of them raises itself.
        foreach (var nome in new[] { nameof(TitoloFascia), nameof(RigaFascia), nameof(TutteScelte), nameof(AvvisoDelicate) })
            OnPropertyChanged(nome);
        NotificaBarraDisco();
    }

    private string _runningWarning = "";
    public string RunningWarning
    {
        get => _runningWarning;
        set => SetProperty(ref _runningWarning, value);
    }

    public IAsyncRelayCommand AnalyzeCommand => analyzeCommand ??= new AsyncRelayCommand(AnalyzeAsync);

    /// <summary>La prima volta che si apre la pagina l'analisi parte da sola.</summary>
    public void AnalizzaAllIngresso()
    {
        // Runs once per view model at most, and not when results exist or work is running. The
        // flag is set before the task starts, so a second call during the analysis returns at
        // once.
        if (_analisiDiIngressoFatta || HasScanned || IsBusy) return;
        _analisiDiIngressoFatta = true;
        // Not awaited: AnalisiDiIngressoAsync logs its own failures.
        _ = AnalisiDiIngressoAsync();
    }

    private async Task AnalisiDiIngressoAsync()
    {
        // The entry flag covers the whole analysis; finally clears it even after a failure, so
        // later manual analyses measure afresh.
        _allIngresso = true;
        try
        {
            await AnalyzeAsync();
        }
        catch (Exception ex)
        {
            Log.Warn("pulizia", "analisi all'ingresso non riuscita: " + ex.Message);
        }
        finally
        {
            _allIngresso = false;
        }
    }

    public IAsyncRelayCommand CleanSelectedCommand => cleanSelectedCommand ??= new AsyncRelayCommand(CleanSelectedAsync);

    private IRelayCommand? selezionaTuttoCommand;
    public IRelayCommand SelezionaTuttoCommand => selezionaTuttoCommand ??= new RelayCommand(() => SpuntaTutte(true));

    private IRelayCommand? deselezionaTuttoCommand;
    public IRelayCommand DeselezionaTuttoCommand => deselezionaTuttoCommand ??= new RelayCommand(() => SpuntaTutte(false));

    private void SpuntaTutte(bool spuntate)
    {
        // Unchecking reaches every row; checking skips hand-only rows and rows that cannot be
        // checked, so delicate and irreversible rows are never checked in bulk.
        foreach (var s in Sezioni)
            foreach (var v in s.Voci)
                if (!spuntate || (!SoloAMano(v) && v.SiPuoSpuntare))
                    v.IsSelected = spuntate;
    }

    /// <summary>Voci da spuntare a mano: restano fuori da "Tutte".</summary>
    internal static bool SoloAMano(PuliziaVoce v)
        => v.IsIrreversible || v.IsDelicata;

    /// <summary>
    /// "Pulizia completata": solo se la pulizia non è stata fermata e restano
    /// meno di 2 GB liberabili fra le voci consigliate.
    /// </summary>
    internal static bool PuliziaDavveroFatta(bool fermata, long restanoConsigliati) =>
        !fermata && restanoConsigliati < 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// Il punto della zona di sicurezza in una riga sola: dove va quel che si
    /// è pulito, quanti giorni ha per tornare indietro e come si guarda dentro.
    /// </summary>
    internal static string FraseDellaZona(int messiDaParte, long byteMessiDaParte,
                                          bool zonaSaltataPerDiscoPieno, int toltiSenzaZona = 0)
    {
        // Joins the system-zone sentence with the one about app and browser caches deleted
        // outright, putting a space only when both exist. CleanAsync passes zero set-aside files,
        // so after a cleanup only the disk-full sentence and the outright-deletion sentence can
        // appear.
        string aggiunta = toltiSenzaZona > 0
            ? Loc.T("Le cache dei programmi e dei browser sono state cancellate subito: non passano dalla zona di sicurezza e non si annullano.",
                    "The program and browser caches were deleted right away: they don't go through the safety zone and can't be undone.")
            : "";
        string fatta = FraseDellaZonaDiSistema(messiDaParte, byteMessiDaParte, zonaSaltataPerDiscoPieno);
        return fatta.Length > 0 && aggiunta.Length > 0 ? fatta + " " + aggiunta : fatta + aggiunta;
    }

    private static string FraseDellaZonaDiSistema(int messiDaParte, long byteMessiDaParte,
                                                  bool zonaSaltataPerDiscoPieno)
    {
        // Set-aside files take priority over the disk-full case; the count selects the one-file or
        // many-file text, {1} is the formatted size and the day count passed in is 3.
        if (messiDaParte > 0)
            return Loc.N(messiDaParte,
                "1 file è nella zona di sicurezza ({1}): per {2} giorni torna da \u201cCosa è cambiato\u201d; lo spazio sul disco si libera quando la zona si svuota, da sola o con \u201cSvuota adesso\u201d.",
                "{0} file sono nella zona di sicurezza ({1}): per {2} giorni tornano da \u201cCosa è cambiato\u201d; lo spazio sul disco si libera quando la zona si svuota, da sola o con \u201cSvuota adesso\u201d.",
                "1 file is in the safety zone ({1}): for {2} days it can be restored from \u201cWhat changed\u201d; the disk space frees up when the zone is emptied, on its own or with \u201cEmpty now\u201d.",
                "{0} files are in the safety zone ({1}): for {2} days they can be restored from \u201cWhat changed\u201d; the disk space frees up when the zone is emptied, on its own or with \u201cEmpty now\u201d.",
                CleanupService.FormatBytes(byteMessiDaParte), 3);
        if (zonaSaltataPerDiscoPieno)
            return Loc.T("Il disco è quasi pieno: i file sono stati cancellati subito, senza passare dalla zona di sicurezza. Per prudenza i temporanei delle ultime 24 ore sono rimasti.",
                "The disk is almost full: the files were deleted right away, without going through the safety zone. To be safe, the temporary files from the last 24 hours were kept.");
        return "";
    }

    public string ZonaTesto
    {
        get => _zonaTesto;
        private set => SetProperty(ref _zonaTesto, value);
    }
    private string _zonaTesto = "";

    /// <summary>
    /// Derived from the text, so the zone counts as full exactly when MostraLaZona found a positive
    /// byte total.
    /// </summary>
    public bool ZonaPiena => _zonaTesto.Length > 0;

    /// <summary>Il giro che <see cref="AggiornaLaZona"/> sta facendo: se
    /// intanto ne arriva un altro, quello più vecchio resta senza effetto.</summary>
    private int _giroZona;

    public void AggiornaLaZona()
    {
        // Each call takes a new round; a background result is shown only if no later call started
        // in the meantime.
        var giro = Interlocked.Increment(ref _giroZona);
        var zona = _cleanup?.Zona;
        var contesto = SynchronizationContext.Current;
        // Without a zone or a synchronization context the zone is read on the spot and shown at
        // once, and a read failure shows an empty zone.
        if (zona == null || contesto == null)
        {
            var subito = new List<(string Cartella, IndiceDellaZona Indice)>();
            try { if (zona != null) subito = zona.Pulizie(); } catch { }
            MostraLaZona(subito);
            return;
        }
        // Otherwise Pulizie runs on the thread pool and the result is applied through the captured
        // context, keeping the collection updates on the calling UI thread; a failed read becomes
        // an empty list.
        _ = Task.Run(() =>
        {
            try { return zona.Pulizie(); }
            catch { return new List<(string Cartella, IndiceDellaZona Indice)>(); }
        }).ContinueWith(t =>
        {
            if (giro != _giroZona) return;
            MostraLaZona(t.Result);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void MostraLaZona(List<(string Cartella, IndiceDellaZona Indice)> pulizie)
    {
        // Rebuilds the cleanup list from scratch and keeps the total for ZonaContenuto.
        var byteDellaZona = pulizie.Sum(p => p.Indice.Byte);
        _byteDellaZona = byteDellaZona;
        PulizieInZona.Clear();
        var adesso = DateTime.Now;
        foreach (var (cartella, indice) in pulizie)
            PulizieInZona.Add(new PuliziaInZona
            {
                Cartella = cartella,
                Riga = RigaDellaPulizia(indice, adesso),
                Quanti = indice.File.Count,
            });

        // An empty zone closes the file panel; an open panel is reloaded so its files match the
        // new contents.
        if (byteDellaZona <= 0)
            ZonaAperta = false;
        else if (ZonaAperta)
            RicaricaIFileDellaZona();

        ZonaTesto = byteDellaZona > 0
            ? Loc.T("Zona di sicurezza: {0}", "Safety zone: {0}", CleanupService.FormatBytes(byteDellaZona))
            : "";
        OnPropertyChanged(nameof(ZonaPiena));
        OnPropertyChanged(nameof(ZonaContenuto));

        // The stored space measure is forgotten and taken again so the set-aside sentence follows
        // the new zone. The zone bytes come from this list, and only the quarantine figure comes
        // from the measure.
        SpazioDiBraleTra.Dimentica();
        var misura = SpazioDiBraleTra.Adesso();
        TenutoDaParteTesto = SpazioDiBraleTra.Frase(new SpazioDiBraleTra.Misura(byteDellaZona, misura.Quarantena));
    }

    public string TenutoDaParteTesto
    {
        get => _tenutoDaParte;
        private set => SetProperty(ref _tenutoDaParte, value);
    }

    private string _tenutoDaParte = "";

    /// <summary>Svuota la zona di sicurezza in una volta sola, dopo averne
    /// chiesto conferma.</summary>
    private IAsyncRelayCommand? _svuotaZonaCommand;
    public IAsyncRelayCommand SvuotaZonaCommand => _svuotaZonaCommand ??= new AsyncRelayCommand(async () =>
    {
        // Does nothing without a zone or while an analysis or cleanup runs.
        if (_cleanup.Zona == null || IsBusy) return;
        // The dialog shows the zone size by stripping the prefix from ZonaTesto; declining returns
        // without touching the zone.
        if (!DangerGate.Confirm(Loc.T("Svuotare la zona di sicurezza?", "Empty the safety zone?"),
            Loc.T("I file messi da parte dalle ultime pulizie ({0}) vengono eliminati per sempre: non si potranno più riportare indietro. Lo spazio sul disco si libera subito.",
                  "The files set aside by the latest cleanups ({0}) are deleted for good: they can no longer be brought back. The disk space frees up right away.",
                  ZonaTesto.Replace(Loc.T("Zona di sicurezza: ", "Safety zone: "), "")),
            true, Loc.T("Svuota adesso", "Empty now"), Loc.T("Annulla", "Cancel"), false, true))
            return;
        long svuotato;
        // Emptying runs off the UI thread and returns the bytes freed; on failure the status and a
        // toast report it and the zone is read again.
        try { svuotato = await Task.Run(() => _cleanup.Zona.SvuotaTutto()); }
        catch (Exception ex)
        {
            StatusText = Helpers.MessaggioDiErrore.PerLUtente("pulizia", "lo svuotamento della zona di sicurezza", ex);
            Helpers.Toast.Errore(Loc.T("La zona di sicurezza non si è svuotata", "The safety zone wasn't emptied"), ex);
            AggiornaLaZona();
            return;
        }
        StatusText = Loc.T("Zona di sicurezza svuotata: liberati {0}.", "Safety zone emptied: {0} freed.", CleanupService.FormatBytes(svuotato));
        // After success the zone and the disk are reread, and the space measure is refreshed only
        // when something was actually freed.
        AggiornaLaZona();
        RileggiDisco();
        if (svuotato > 0)
            CureEventi.Rimisura("spazio");
    });

    public string ZonaDurataTesto => ZonaDiSicurezza.FraseDellaDurata();

    private bool _zonaAperta;
    public bool ZonaAperta
    {
        get => _zonaAperta;
        set
        {
            // Opening loads the file list; closing empties it and clears the last restore result.
            if (!SetProperty(ref _zonaAperta, value)) return;
            OnPropertyChanged(nameof(TestoApriLaZona));
            if (value) RicaricaIFileDellaZona();
            else { FileDellaZona.Clear(); EsitoZona = ""; }
        }
    }

    public string TestoApriLaZona => ZonaAperta
        ? Loc.T("Chiudi la zona di sicurezza", "Close the safety zone")
        : Loc.T("Apri la zona di sicurezza", "Open the safety zone");

    public string ZonaContenuto
    {
        get
        {
            if (!ZonaPiena) return Loc.T("Adesso è vuota: nessuna pulizia recente ha messo da parte dei file.", "It is empty right now: no recent cleanup has set files aside.");
            // Counts cleanups, not files: {0} is the number of rows in PulizieInZona and {1} the
            // formatted zone size.
            return Loc.N(PulizieInZona.Count,
                "{1} messi da parte da 1 pulizia.",
                "{1} messi da parte da {0} pulizie.",
                "{1} set aside by 1 cleanup.",
                "{1} set aside by {0} cleanups.", ByteDellaZona());
        }
    }

    private string ByteDellaZona() => CleanupService.FormatBytes(_byteDellaZona);
    private long _byteDellaZona;

    private IRelayCommand? _apriLaZonaCommand;
    /// <summary>
    /// Toggles the panel; the ZonaAperta setter loads or clears the files.
    /// </summary>
    public IRelayCommand ApriLaZonaCommand => _apriLaZonaCommand ??= new RelayCommand(() => ZonaAperta = !ZonaAperta);

    public string CercaInZona
    {
        get => _cercaInZona;
        // Null becomes an empty string, and each real change reruns the search, which
        // RicaricaIFileDellaZona only does while the panel is open.
        set { if (SetProperty(ref _cercaInZona, value ?? "")) RicaricaIFileDellaZona(); }
    }

    public string NotaDeiFileDellaZona
    {
        get => _notaDeiFileDellaZona;
        private set => SetProperty(ref _notaDeiFileDellaZona, value);
    }

    /// <summary>Il risultato dell'ultimo riporto dalla zona di sicurezza.</summary>
    public string EsitoZona
    {
        get => _esitoZona;
        private set => SetProperty(ref _esitoZona, value);
    }

    private string _cercaInZona = "";
    private string _notaDeiFileDellaZona = "";
    private string _esitoZona = "";

    /// <summary>Quanti file, al massimo, si mettono in lista.</summary>
    internal const int FileDellaZonaMostrati = 100;

    /// <summary>Per ogni cartella da cui si è pulito: quando e quanto.</summary>
    public ObservableCollection<PuliziaInZona> PulizieInZona { get; } = new();

    public ObservableCollection<FileInZona> FileDellaZona { get; } = new();

    /// <summary>
    /// One row per cleanup still in the zone: Cartella identifies it for RimettiLaPuliziaCommand,
    /// and NomeDelTasto names its button.
    /// </summary>
    public sealed class PuliziaInZona
    {
        public string Cartella { get; set; } = "";
        public string Riga { get; set; } = "";
        public int Quanti { get; set; }
        public string NomeDelTasto => Loc.T("Rimetti al loro posto i file di questa pulizia: {0}", "Put the files of this cleanup back in place: {0}", Riga);
    }

    /// <summary>
    /// One file in the zone: Cartella and NellaZona are what RiportaUno needs to restore it, while
    /// Nome and Dove come from its original path.
    /// </summary>
    public sealed class FileInZona
    {
        public string Cartella { get; set; } = "";
        public string NellaZona { get; set; } = "";
        public string Nome { get; set; } = "";
        public string Dove { get; set; } = "";
        public string Dettaglio { get; set; } = "";
        public string NomeDelTasto => Loc.T("Rimetti {0} al suo posto", "Put {0} back in place", Nome);
    }

    /// <summary>
    /// Round counter for file searches, used the same way as _giroZona.
    /// </summary>
    private int _giroFileZona;

    private void RicaricaIFileDellaZona()
    {
        var zona = _cleanup?.Zona;
        // Searches only while the panel is open.
        if (zona == null || !ZonaAperta) return;
        var giro = Interlocked.Increment(ref _giroFileZona);
        // The filter is captured now, so a late result is shown together with the text that
        // produced it.
        var cercato = CercaInZona;
        var contesto = SynchronizationContext.Current;
        Func<IReadOnlyList<ZonaDiSicurezza.FileTrovato>> leggi = () =>
        {
            // Asks for one file more than the list shows, so NotaDeiFile can tell that the list
            // was cut; a failed search returns no files.
            try { return zona.Cerca(cercato, FileDellaZonaMostrati + 1); }
            catch { return new List<ZonaDiSicurezza.FileTrovato>(); }
        };
        // Without a synchronization context the search runs and is shown immediately.
        if (contesto == null) { MostraIFileDellaZona(leggi(), cercato); return; }
        _ = Task.Run(leggi).ContinueWith(t =>
        {
            // A result from an older search is dropped.
            if (giro != _giroFileZona) return;
            MostraIFileDellaZona(t.Result, cercato);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void MostraIFileDellaZona(IReadOnlyList<ZonaDiSicurezza.FileTrovato> trovati, string cercato)
    {
        FileDellaZona.Clear();
        // The list never exceeds FileDellaZonaMostrati rows, even when the search returned one
        // more.
        foreach (var f in trovati.Take(FileDellaZonaMostrati))
            FileDellaZona.Add(new FileInZona
            {
                Cartella = f.Cartella,
                NellaZona = f.File.NellaZona,
                Nome = Path.GetFileName(f.File.Originale),
                Dove = Path.GetDirectoryName(f.File.Originale) ?? "",
                Dettaglio = CleanupService.FormatBytes(f.File.Byte) + " · " + Loc.T("pulizia del {0}", "cleanup of {0}", f.Quando.ToString(Loc.FormatoData("dd/MM"), Loc.CulturaDelleDate)),
            });
        // The note gets the full found count, which exceeds the limit only when the search reached
        // its extra file.
        NotaDeiFileDellaZona = NotaDeiFile(trovati.Count, cercato);
    }

    /// <summary>Quel che resta da dire sotto al pannello quando non si vede
    /// tutto: o che il filtro non trova nulla, o che i file sono più di quanti
    /// se ne mettono in lista.</summary>
    internal static string NotaDeiFile(int trovati, string cercato)
    {
        // Example: 0 found with the filter "log" gives the no-match note; 0 with a blank filter
        // gives nothing; 101 gives the "first 100 shown" note; between 1 and 100 gives nothing.
        bool haUnFiltro = !string.IsNullOrWhiteSpace(cercato);
        if (trovati == 0)
            return haUnFiltro
                ? Loc.T("Nessun file della zona di sicurezza ha “{0}” nel nome.", "No file in the safety zone has “{0}” in its name.", cercato.Trim())
                : "";
        if (trovati > FileDellaZonaMostrati)
            return Loc.T("Sono mostrati i primi {0}. Per trovarne un altro scrivi un pezzo del suo nome nella casella.", "The first {0} are shown. To find another one, type part of its name in the box.", FileDellaZonaMostrati);
        return "";
    }

    /// <summary>
    /// Quando la pulizia è stata fatta, quanta roba ha messo da parte e
    /// quando quei file si cancellano da soli.
    /// </summary>
    internal static string RigaDellaPulizia(IndiceDellaZona indice, DateTime adesso)
    {
        // Builds "Cleanup of date at time · N files · size · deletion", where the deletion part
        // depends on whether the expiry from ZonaDiSicurezza.Scadenza is already past at adesso.
        var scadenza = ZonaDiSicurezza.Scadenza(indice);
        var quando = indice.Quando.ToString(Loc.FormatoData("dd/MM"), Loc.CulturaDelleDate) + Loc.T(" alle ", " at ")
            + indice.Quando.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate);
        // An expiry already passed means deletion happens on the next start of BraleTra, not at
        // that time.
        var cancellazione = scadenza <= adesso
            ? Loc.T("si elimina da sola alla prossima apertura di BraleTra", "it is deleted on its own the next time BraleTra opens")
            : Loc.T("si elimina da sola dal {0}", "it is deleted on its own from {0}", scadenza.ToString(Loc.FormatoData("dd/MM"), Loc.CulturaDelleDate));
        return Loc.T("Pulizia del {0}", "Cleanup of {0}", quando) + " · "
            + Loc.N(indice.File.Count, "1 file", "{0} file", "1 file", "{0} files")
            + " · " + CleanupService.FormatBytes(indice.Byte) + " · " + cancellazione;
    }

    private IAsyncRelayCommand<FileInZona>? _rimettiIlFileCommand;
    public IAsyncRelayCommand<FileInZona> RimettiIlFileCommand => _rimettiIlFileCommand ??= new AsyncRelayCommand<FileInZona>(async f =>
    {
        // Ignored for a null row, without a zone, or while busy.
        if (f == null || !(_cleanup?.Zona is { } zona) || IsBusy) return;
        EsitoCura b;
        // ConfigureAwait(true) resumes on the calling context, so EsitoZona and the zone refresh
        // run there; an error becomes the result text and the zone is not reread.
        try { b = await Task.Run(() => zona.RiportaUno(f.Cartella, f.NellaZona)).ConfigureAwait(true); }
        catch (Exception ex) { EsitoZona = MessaggioDiErrore.PerLUtente("pulizia", "il ripristino dalla zona di sicurezza", ex); return; }
        EsitoZona = b.Testo;
        AggiornaLaZona();
    });

    private IAsyncRelayCommand<PuliziaInZona>? _rimettiLaPuliziaCommand;
    public IAsyncRelayCommand<PuliziaInZona> RimettiLaPuliziaCommand => _rimettiLaPuliziaCommand ??= new AsyncRelayCommand<PuliziaInZona>(async p =>
    {
        if (p == null || !(_cleanup?.Zona is { } zona) || IsBusy) return;
        // Restoring a whole cleanup asks first; declining returns without any change.
        if (!DangerGate.Confirm(Loc.T("Rimettere al loro posto i file di questa pulizia?", "Put the files of this cleanup back in place?"), p.Riga + "\n\n" + Loc.T("I file tornano nelle cartelle da cui la pulizia li aveva tolti. Dove nel frattempo è nato un file con lo stesso nome, quello nuovo resta e il vecchio rimane nella zona di sicurezza.", "The files go back to the folders the cleanup had removed them from. Where a file with the same name has been created in the meantime, the new one stays and the old one remains in the safety zone."),
            true, Loc.T("Rimetti al loro posto", "Put back in place"), Loc.T("Annulla", "Cancel"), false, false))
            return;
        EsitoCura b;
        // Restores every file of that cleanup off the UI thread; errors become the result text, as
        // for a single file.
        try { b = await Task.Run(() => zona.RiportaTutta(p.Cartella)).ConfigureAwait(true); }
        catch (Exception ex) { EsitoZona = MessaggioDiErrore.PerLUtente("pulizia", "il ripristino dalla zona di sicurezza", ex); return; }
        EsitoZona = b.Testo;
        AggiornaLaZona();
    });

    /// <summary>
    /// Remembers each category's first IsSelected value, keyed by the category object itself, so
    /// the default survives later check changes and goes away together with the object.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, object> _spuntaDiSerie = new();

    private PuliziaVoce VoceConLeScelte(object item, string nome, string descrizione, long byte_,
                                         Func<bool> leggi, Action<bool> scrivi,
                                         bool irreversibile = false, bool inUso = false,
                                         bool? delicata = null)
    {
        // The default is read only once per category instance; later calls for the same object
        // reuse it even after the check was changed.
        var diSerie = (bool)_spuntaDiSerie.GetValue(item, _ => leggi());
        // A saved choice for this category wins over the current check when the two differ.
        if (BraleTra.Services.SceltePulizia.Correnti.Scelta(item) is bool prima && prima != leggi()) scrivi(prima);
        // Writing a check also records it in the saved choices together with the default and
        // raises CiSonoScelte. Unless the caller decides, a row whose default is unchecked counts
        // as delicate.
        var voce = new PuliziaVoce(item, nome, descrizione, byte_, leggi,
                                   v => { scrivi(v); BraleTra.Services.SceltePulizia.Correnti.Ricorda(item, v, diSerie); OnPropertyChanged(nameof(CiSonoScelte)); },
                                   irreversibile,
                                   delicata ?? !diSerie)
        {
            InUso = inUso,
            DiSerie = diSerie,
        };
        return voce;
    }

    /// <summary>Quella delle scelte consigliate si vede solo se c'è da cambiare qualcosa.</summary>
    public bool CiSonoScelte => BraleTra.Services.SceltePulizia.Correnti.CiSonoScelte;

    private RelayCommand? consigliateCommand;

    public IRelayCommand ConsigliateCommand => consigliateCommand ??= new RelayCommand(() =>
    {
        // Resets the saved choices, puts every row back to its default through SetSelectedQuiet,
        // then recomputes the totals once.
        BraleTra.Services.SceltePulizia.Correnti.Consigliate();
        foreach (var s in Sezioni) foreach (var v in s.Voci) v.SetSelectedQuiet(v.DiSerie);
        RefreshSelectionTotals(); OnPropertyChanged(nameof(CiSonoScelte));
    });

    public bool CiSonoCookie => _browserCategories.Any(c => c.SonoCookie);
    public string TestoSitiDaTenere
    {
        get { int n = SceltePulizia.Correnti.SitiDaTenere.Count; return n > 0 ? Loc.T("Siti da cui non uscire ({0})", "Sites to stay signed in to ({0})", n) : Loc.T("Siti da cui non uscire", "Sites to stay signed in to"); }
    }
    /// <summary>I siti con cookie fra le voci, più quelli già salvati anche se
    /// al momento non ci sono.</summary>
    internal List<string> SitiDaScegliere() => BrowserCleanupService.SitiConCookie(_browserCategories)
        .Union(BraleTra.Services.SceltePulizia.Correnti.SitiDaTenere).Distinct(StringComparer.Ordinal).OrderBy(s => s, StringComparer.Ordinal).ToList();
    /// <summary>
    /// Saves the kept sites and raises the button text, which shows how many there are.
    /// </summary>
    internal void SalvaSitiDaTenere(IEnumerable<string> siti) { BraleTra.Services.SceltePulizia.Correnti.ImpostaSitiDaTenere(siti); OnPropertyChanged(nameof(TestoSitiDaTenere)); }

    private void FillSections()
    {
        // Rows are rebuilt from scratch from the three category lists on each call.
        foreach (var s in Sezioni) s.Voci.Clear();

        foreach (var cat in _browserCategories)
        {
            var item = cat;
            // Browser rows are named "browser · category", are in use when that browser was seen
            // open (case-insensitive), and are delicate unless they hold cache only.
            var voce = VoceConLeScelte(item, item.BrowserName + " · " + item.CategoryName,
                item.Description, item.SizeBytes, () => item.IsSelected, v => item.IsSelected = v,
                inUso: _browserAperti.Contains(item.BrowserName, StringComparer.OrdinalIgnoreCase),
                delicata: !item.ESoloCache);
            AggiungiVoce("Browser", voce);
        }

        foreach (var app in _appCategories)
        {
            var item = app;
            // App rows are never delicate; they count as in use when one of their processes was
            // running at analysis time.
            var voce = VoceConLeScelte(item, item.AppName, item.Description, item.SizeBytes,
                () => item.IsSelected, v => item.IsSelected = v,
                inUso: ProgrammiAperti.Aperto(item.Processi, _inEsecuzione), delicata: false);
            AggiungiVoce("App", voce);
        }

        // Le voci del gruppo "Browser" stanno già fra quelle dei browser.
        foreach (var cat in _sysCategories)
        {
            // Recycle Bin rows are the only irreversible ones; every other system row goes to the
            // section whose key equals its group, or to Altro.
            if (cat.Group == "Browser") continue;
            var item = cat;
            var isRecycle = item.SpecialAction == "EmptyRecycleBin";
            var voce = VoceConLeScelte(item, item.Name, item.Description, item.SizeBytes,
                () => item.IsSelected, v => item.IsSelected = v,
                irreversibile: isRecycle,
                inUso: ProgrammiAperti.Aperto(item.Processi, _inEsecuzione), delicata: false);
            AggiungiVoce(item.Group, voce);
        }

        // Sorting comes first so totals and the choice flags are raised over the final rows.
        RiordinaVoci();
        RefreshSelectionTotals();
        OnPropertyChanged(nameof(CiSonoScelte)); OnPropertyChanged(nameof(CiSonoCookie)); OnPropertyChanged(nameof(TestoSitiDaTenere));
    }

    private void AggiungiVoce(string sectionKey, PuliziaVoce voce)
    {
        // An unknown group falls back to Altro, which BuildSections always creates.
        var sezione = Sezioni.FirstOrDefault(x => x.Key == sectionKey)
                      ?? Sezioni.First(x => x.Key == "Altro");
        // A row's check change recomputes the same totals as a section change.
        voce.SelectionChanged = RefreshSelectionTotals;
        sezione.Voci.Add(voce);
    }

    private void RefreshSelectionTotals()
    {
        // Each section's share of the whole freeable total, e.g. 2 GB out of 8 GB gives 0.25; with
        // nothing freeable every share is 0.
        var totale = TotalBytes();
        foreach (var s in Sezioni)
        {
            s.Quota = totale > 0 ? (double)s.TotalBytes / totale : 0;
            s.RefreshTotals();
        }
        OnPropertyChanged(nameof(SelectedReadable));
        OnPropertyChanged(nameof(HasSelection));
        NotificaFascia();
    }

    /// <summary>
    /// Sums freeable bytes over every row, checked or not.
    /// </summary>
    private long TotalBytes() => Sezioni.SelectMany(s => s.Voci).Sum(v => v.BytesLiberabili);

    private void NotificaBarraDisco()
    {
        try
        {
            // ToArray snapshots the collections before summing; if summing still throws, the
            // previous total is kept and the bar is raised anyway.
            long daPulire = 0;
            foreach (var s in Sezioni.ToArray())
                foreach (var v in s.Voci.ToArray())
                    daPulire += v.BytesLiberabili;
            _daPulireByte = daPulire;
        }
        catch { }
        OnPropertyChanged(nameof(LarghezzaDiscoUsato));
        OnPropertyChanged(nameof(LarghezzaDiscoDaPulire));
        OnPropertyChanged(nameof(LarghezzaDiscoLibero));
        OnPropertyChanged(nameof(DiscoHaDaPulire));
        OnPropertyChanged(nameof(DiscoDaPulireText));
    }

    /// <summary>
    /// Example: 3 GB freed with 2 files skipped gives "Freed 3 GB. 2 files in use stay." as
    /// success; nothing freed and nothing skipped says it was already clean; nothing freed with
    /// skipped files gives the in-use sentence as info.
    /// </summary>
    internal static (string Testo, ToastKind Tono) AvvisoDellaPulizia(long liberati, int saltati)
    {
        string restano = saltati > 0
            ? " " + Loc.N(saltati, "1 file in uso resta.", "{0} file in uso restano.", "1 file in use stays.", "{0} files in use stay.")
            : "";
        if (liberati > 0)
            return (Loc.T("Liberati {0}.", "Freed {0}.", CleanupService.FormatBytes(liberati)) + restano, ToastKind.Success);
        if (saltati <= 0)
            return (Loc.T("Niente da liberare: era già pulito.", "Nothing to free: it was already clean."), ToastKind.Info);
        return (Loc.T("Niente liberato:", "Nothing freed:") + restano, ToastKind.Info);
    }

    /// <summary>Rimette le sezioni e le loro righe nell'ordine della colonna scelta.</summary>
    internal void RiordinaVoci()
    {
        // Sections are reordered only when there are at least two.
        if (Sezioni.Count > 1)
        {
            // After the first ordered scan the section order is frozen, so sections don't jump
            // around as totals change; only a new sort column (OrdinaPer) or a changed set of
            // keys recomputes it.
            var calcolate = ConOrdineFermo(OrdinaSezioni(new List<PuliziaSezione>(Sezioni)), _ordineFermo);
            // The order is frozen only once an analysis has finished, so the order used for
            // partial results is not kept.
            if (_ordineFermo == null && HasScanned)
                _ordineFermo = calcolate.Select(c => c.Key).ToList();
            // The computed order is applied only when it holds exactly as many sections as the
            // collection.
            if (calcolate.Count == Sezioni.Count) RimettiInFila(Sezioni, calcolate);
        }
        foreach (var s in Sezioni)
        {
            // Rows are sorted inside each section by the same column, and only when there are at
            // least two.
            if (s?.Voci != null && s.Voci.Count >= 2)
            {
                var righe = OrdinaRighe(new List<PuliziaVoce>(s.Voci));
                if (righe.Count == s.Voci.Count) RimettiInFila(s.Voci, righe);
            }
        }
    }

    /// <summary>Rimette la collezione nell'ordine dell'elenco, e si ferma alla prima
    /// voce che non vi trova. A parità di ordine non la si tocca.</summary>
    internal static void RimettiInFila<T>(System.Collections.ObjectModel.ObservableCollection<T> collezione, List<T> ordine)
    {
        // Walks the target order, moving each item to its index with Move and leaving items
        // already in place. Example: [B, A, C] toward [A, B, C] moves A from 1 to 0, then finds B
        // and C in place. A count mismatch or an item the collection lacks stops the walk.
        if (collezione == null || ordine == null || collezione.Count != ordine.Count) return;
        for (int i = 0; i < ordine.Count; i++)
        {
            var da = collezione.IndexOf(ordine[i]);
            if (da < 0) return;
            if (da != i) collezione.Move(da, i);
        }
    }

    /// <summary>Le sezioni nell'ordine fermato, se tutte vi compaiono;
    /// altrimenti le calcolate.</summary>
    internal static List<PuliziaSezione> ConOrdineFermo(List<PuliziaSezione> calcolate, List<string>? fermo)
    {
        // Any section key missing from the frozen list makes the computed order win; otherwise
        // sections follow their position in the frozen list.
        if (fermo == null) return calcolate;
        if (calcolate.Any(c => !fermo.Contains(c.Key))) return calcolate;   // un elenco è cambiato davvero
        return calcolate.OrderBy(c => fermo.IndexOf(c.Key)).ToList();
    }

    public string OrdinePer => _ordinePer;
    public bool OrdineDiscendente => _ordineDiscendente;

    private List<string>? _ordineFermo;

    /// <summary>
    /// Created on first use under the "libera-spazio" key, with a category column and a size
    /// column, starting from "dimensione".
    /// </summary>
    public OrdineElenco Ordine =>
        _ordineComune ??= new OrdineElenco("libera-spazio",
            new[]
            {
                new ColonnaOrdine("categoria", "Categoria", "Category", _ => null, false),
                new ColonnaOrdine("dimensione", "Dimensione", "Size", _ => null, true),
            },
            "dimensione", null, true);

    private OrdineElenco? _ordineComune;

    private string _ordinePer => Ordine.Colonna;
    private bool _ordineDiscendente => Ordine.Discendente;

    /// <summary>Il freccino della colonna su cui si è ordinati, vuoto sulle altre.</summary>
    public string FrecciaCategoria => Freccia("categoria");
    public string FrecciaDimensione => Freccia("dimensione");
    private string Freccia(string colonna)
    {
        // Only the active column gets an arrow, pointing down when descending.
        if (!string.Equals(_ordinePer, colonna, StringComparison.Ordinal)) return "";
        return _ordineDiscendente ? "▼" : "▲";
    }

    public IRelayCommand<string> OrdinaPerCommand => ordinaPerCommand ??= new RelayCommand<string>(OrdinaPer);
    private void OrdinaPer(string colonna)
    {
        // A blank column name is ignored.
        if (string.IsNullOrWhiteSpace(colonna)) return;
        // Ordine decides the new column and direction; the frozen section order is then dropped so
        // RiordinaVoci recomputes it under the new column.
        Ordine.OrdinaPer(colonna);
        OnPropertyChanged(nameof(OrdinePer));
        OnPropertyChanged(nameof(OrdineDiscendente));
        OnPropertyChanged(nameof(FrecciaCategoria));
        OnPropertyChanged(nameof(FrecciaDimensione));
        _ordineFermo = null;
        RiordinaVoci();
    }
    private RelayCommand<string>? ordinaPerCommand;

    internal List<PuliziaSezione> OrdinaSezioni(List<PuliziaSezione> categorie) =>
        OrdinaSezioni(categorie, _ordinePer, _ordineDiscendente);
    internal static List<PuliziaSezione> OrdinaSezioni(List<PuliziaSezione> categorie,
                                                       string ordinePer, bool discendente)
    {
        if (categorie == null) return new List<PuliziaSezione>();
        // Sections with rows always come first; within each group the chosen column decides, and
        // the title breaks ties. Example: sorting by size descending with Sistema at 3 GB, Browser
        // at 1 GB and an empty Cestino gives Sistema, Browser, Cestino.
        var fatte = categorie.OrderByDescending(s => s.HasVoci);
        var ordinate = ordinePer == "categoria"
            ? (discendente ? fatte.ThenByDescending(s => s.Title, StringComparer.CurrentCultureIgnoreCase)
                           : fatte.ThenBy(s => s.Title, StringComparer.CurrentCultureIgnoreCase))
            : (discendente ? fatte.ThenByDescending(s => s.TotalBytes) : fatte.ThenBy(s => s.TotalBytes));
        return ordinate.ThenBy(s => s.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }
    // Le righe di una sezione: nome o dimensione, e a parità il nome.
    internal List<PuliziaVoce> OrdinaRighe(List<PuliziaVoce> righe) =>
        OrdinaRighe(righe, _ordinePer, _ordineDiscendente);
    internal static List<PuliziaVoce> OrdinaRighe(List<PuliziaVoce> righe,
                                                  string ordinePer, bool discendente)
    {
        if (righe == null) return new List<PuliziaVoce>();
        // Rows sort by name or by SizeBytes, not by freeable bytes, with the name as tie-breaker.
        var ordinate = ordinePer == "categoria"
            ? (discendente ? righe.OrderByDescending(v => v.Name, StringComparer.CurrentCultureIgnoreCase)
                           : righe.OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase))
            : (discendente ? righe.OrderByDescending(v => v.SizeBytes) : righe.OrderBy(v => v.SizeBytes));
        return ordinate.ThenBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private async Task AnalyzeAsync()
    {
        // Refuses to start while busy; the flags are cleared in finally, so a failed analysis does
        // not leave the page locked.
        if (IsBusy) return;
        IsBusy = true;
        IsAnalyzing = true;
        try
        {
            // A manual analysis forgets the stored inventory so it measures afresh; the entry
            // analysis keeps it so it can be reused.
            if (!_allIngresso) InventarioPulizia.Dimentica();
            await AnalyzeCoreAsync();
        }
        finally { IsAnalyzing = false; IsBusy = false; }
    }

    private async Task AnalyzeCoreAsync()
    {
        StatusText = Loc.T("Analisi in corso…", "Analyzing…");
        Avanzamento.Inizia(Loc.T("Ricerca di cosa si può liberare…", "Looking for what can be freed…"), 0);
        try
        {
            // Open browsers are read on the calling thread and running processes on the pool; a
            // failure there leaves an empty set, and no app or system row is then flagged in use.
            var running = _browserCleanup.GetRunningBrowsers();
            _browserAperti = running;
            try
            {
                var vivi = await Task.Run(ProgrammiAperti.Leggi);
                _inEsecuzione = vivi ?? new();
            }
            catch { _inEsecuzione = new(); }
            RunningWarning = running.Count > 0 ? Loc.T("Browser aperti ({0}): chiudili prima di pulire, altrimenti alcuni file resteranno bloccati.", "Browsers running ({0}): close them before cleaning, otherwise some files will stay locked.", string.Join(", ", running)) : "";

            // A new token for each run; finally disposes it and sets the field back to null.
            _scanCts = new CancellationTokenSource();
            var ct = _scanCts.Token;
            var sys = new List<CleanupCategory>();
            var apps = new List<AppCleanupCategory>();
            var browsers = new List<BrowserCleanupCategory>();
            var browserPresenti = new List<string>();
            // Copied into a local that the background lambda reads.
            bool allIngresso = _allIngresso;
            bool riusata = false;
            var misurataAlle = DateTime.Now;
            var pronte = new List<CleanupCategory>();
            bool ridisegnoInCoda = false;
            bool finita = false;
            // Without a running application the dispatcher is null, and ready categories are not
            // drawn before the end.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // The lists are emptied and sections marked not analyzed before measuring, so partial
            // redraws start from nothing.
            _sysCategories = new();
            _appCategories = new();
            _browserCategories = new();
            foreach (var s in Sezioni)
                s.Analizzato = false;

            // Le categorie di sistema pronte si mostrano mentre l'analisi va avanti.
            async void Ridisegna()
            {
                // Waits 400 ms so categories arriving close together are drawn in one pass.
                await Task.Delay(400);
                List<CleanupCategory> copia;
                // The copy and the reset of the pending flag happen under the same lock
                // InviaAlCampo uses, so a category added after this point schedules a new redraw.
                lock (pronte)
                {
                    copia = pronte.ToList();
                    ridisegnoInCoda = false;
                }
                // A redraw that arrives after cancellation or after the full result is dropped, so
                // it cannot overwrite the final lists.
                if (ct.IsCancellationRequested || finita) return;
                _sysCategories = copia;
                FillSections();
                TotalReadable = CleanupService.FormatBytes(TotalBytes());
            }

            void InviaAlCampo(CleanupCategory c)
            {
                // Browser-group categories are skipped, as in FillSections.
                if (c.Group == "Browser" || dispatcher == null) return;
                lock (pronte)
                {
                    pronte.Add(c);
                    // Only the first category after a redraw schedules another one; later ones
                    // just join the pending list.
                    if (ridisegnoInCoda) return;
                    ridisegnoInCoda = true;
                }
                dispatcher.BeginInvoke(new Action(Ridisegna));
            }

            // The inventory runs on the pool with the token; the callbacks report item names, the
            // total and each finished item to Avanzamento, and each ready system category goes to
            // InviaAlCampo.
            await Task.Run(() =>
            {
                var glieluDico = new Action<string>(nome => Avanzamento.Passo(Loc.T("In esame: {0}", "Checking: {0}", nome)));
                var glieLoDico = new Action<int>(quanti => Avanzamento.TotaleNoto(quanti));
                var fattoUno = new Action(() => Avanzamento.UnoFatto(null));
                // The entry analysis may reuse a measurement just taken and reports that through
                // riusata.
                var dati = allIngresso
                    ? InventarioPulizia.MisuraAdessoOPrendiQuellaAppenaFatta(_cleanup, _appCleanup, _browserCleanup, out riusata, ct,
                        glieluDico, glieLoDico, fattoUno, InviaAlCampo, true)
                    : InventarioPulizia.MisuraAdesso(_cleanup, _appCleanup, _browserCleanup, ct,
                        glieluDico, glieLoDico, fattoUno, InviaAlCampo, true);
                // A reused measurement keeps its own time, converted to local time.
                if (riusata && dati.Fotografia != null) misurataAlle = dati.Fotografia.Misurata.ToLocalTime();
                sys = dati.Sistema; apps = dati.Programmi; browsers = dati.Browser;
                try { browserPresenti = _browserCleanup.BrowserPresenti(); } catch { /* elenco ignoto: frasi senza la lista */ }
            }, ct);
            // Set before the final fill, so any redraw still queued returns without effect.
            finita = true;

            _sysCategories = sys; _appCategories = apps; _browserCategories = browsers;
            FillSections();
            // The Browser section's empty sentence is rebuilt from the installed browsers found;
            // if reading them failed, the list passed is empty.
            Sezioni.FirstOrDefault(s => s.Key == "Browser")?.CambiaTestoQuandoVuota(BrowserCleanupService.FraseSezioneVuota(browserPresenti));
            var totale = TotalBytes();
            TotalReadable = CleanupService.FormatBytes(totale);
            // The strip shows the measurement time of a reused result, not the moment it was
            // shown.
            _analizzatoAlle = riusata ? misurataAlle : DateTime.Now;
            RileggiDisco();
            HasScanned = true;
            InventarioPulizia.PubblicaTrovato(TotalBytes());
            foreach (var s in Sezioni)
                s.Analizzato = true;
            StatusText = totale > 0
                ? Loc.T("Le spunte scelgono cosa pulire; “Pulisci selezionati” libera lo spazio.", "The checkboxes choose what to clean; “Clean selected” frees the space.")
                : Loc.T("Niente da liberare.", "Nothing to free.");
        }
        catch (OperationCanceledException)
        {
            // On cancellation HasScanned is left unchanged, and rows drawn by earlier partial
            // redraws stay.
            StatusText = Loc.T("Analisi annullata: “Analizza di nuovo” la fa ripartire.", "Analysis canceled: “Analyze again” starts it over.");
        }
        catch (Exception ex)
        {
            StatusText = Helpers.MessaggioDiErrore.PerLUtente("pulizia", "l'analisi", ex);
        }
        finally
        {
            // Progress ends and the token goes away whatever happened, so CancelScanCommand does
            // nothing afterwards.
            Avanzamento.Finisci();
            _scanCts?.Dispose();
            _scanCts = null;
        }
    }

    /// <summary>
    /// Passes all of the section's rows and its title; CleanAsync keeps only the checked ones.
    /// </summary>
    private Task CleanSectionAsync(PuliziaSezione sezione) =>
        CleanAsync(sezione.Voci.ToList(), sezione.Title);

    private Task CleanSelectedAsync() =>
        CleanAsync(Sezioni.SelectMany(s => s.Voci).ToList(), null);

    /// <summary>
    /// Cleans the checked rows among those given, then reanalyzes and reports. It returns while
    /// busy, and with no checked rows it only sets a message that names the section when a title
    /// was given.
    /// </summary>
    [BraleTra.Helpers.SenzaDomanda(BraleTra.Helpers.SenzaDomandaAttribute.Perche.SceltaConLeSpunte, "")]
    private async Task CleanAsync(List<PuliziaVoce> voci, string? sectionTitle)
    {
        if (IsBusy)
            return;
        var selected = voci.Where(v => v.IsSelected).ToList();
        if (selected.Count == 0)
        {
            StatusText = sectionTitle == null
                ? Loc.T("Nessuna voce scelta: spunta cosa pulire.", "Nothing selected: check what you want to clean.")
                : Loc.T("Nessuna voce selezionata in “{0}”.", "Nothing selected in “{0}”.", sectionTitle);
            return;
        }

        IsBusy = true;
        StatusText = Loc.T("Pulizia in corso…", "Cleaning…");
        LavoroInCorso? lavoro = null;
        PrimaDopoEsito = null;
        try
        {
            // Free space before cleaning, compared with the value after it in PrimaDopoEsito.
            var liberiPrima = SpazioLiberoDiSistema();

            // Maps the checked rows back to the category objects of each kind by reference.
            var sysToClean = OnlySelected(selected, _sysCategories);
            var appsToClean = OnlySelected(selected, _appCategories);
            var browsersToClean = OnlySelected(selected, _browserCategories);
            long freed = 0;
            int deleted = 0, skipped = 0;
            var aperti = new List<string>();
            // Total file count for the progress strip; browser categories count their Files list.
            int quantiFile = sysToClean.Sum(c => c.FileCount)
                           + appsToClean.Sum(c => c.FileCount)
                           + browsersToClean.Sum(c => c.Files.Count);

            Avanzamento.Inizia(Loc.T("Preparazione della pulizia…", "Getting ready to clean…"), quantiFile);
            int contati = 0;
            string nomeCorrente = "";
            var orologio = System.Diagnostics.Stopwatch.StartNew();
            // Starting at -1000 lets the first progress update through at once.
            long ultimoAvviso = -1000;          // cifra e nome: non più spesso di così
            var messiDaParte = 0; var byteMessiDaParte = 0L; var zonaSaltata = false;
            var toltiSenzaZona = 0;   // cache cancellate subito delle app e dei browser

            // Adds the processed files and reports progress; a new item name always reports,
            // otherwise updates come at most every 80 ms. The percentage stays at or below 99
            // until the end, e.g. 450 of 1000 files gives 45.
            void ilFiloDiCleanup(string nome, int quanti)
            {
                contati += quanti;
                var nuovo = !string.IsNullOrEmpty(nome) && nome != nomeCorrente;
                if (nuovo) nomeCorrente = nome;
                if (!nuovo && orologio.ElapsedMilliseconds - ultimoAvviso < 80) return;
                ultimoAvviso = orologio.ElapsedMilliseconds;
                Avanzamento.Fatti(contati, Loc.T("Pulizia di: {0}", "Cleaning: {0}", nomeCorrente));
                LavoriInCorso.Avanza("pulizia",
                    quantiFile > 0 ? Math.Clamp(100 * contati / quantiFile, 0, 99) : null,
                    Loc.T("Pulizia di: {0}", "Cleaning: {0}", nomeCorrente));
            }
            // One sample object shared by Avanzamento and the three cleaners.
            var campione = new CampioneLavoro();
            Avanzamento.Campiona(campione);

            // Registers the cleanup job; null means one is already running, and the page only
            // reports that, with finally still clearing the busy state.
            lavoro = _cleanup.IniziaLaPulizia("app");
            if (lavoro == null)
            {
                StatusText = CleanupService.FraseGiaInCorso;
                Helpers.Toast.Show(StatusText, Helpers.ToastKind.Warning);
                return;
            }

            _puliziaFinita = false;
            StaPulendo = true;
            var fermata = false;

            // Reads Windows' reserve before cleaning, to compare it afterwards.
            var riservaPrima = await Task.Run(RiservaDiWindows.Adesso);
            await Task.Run(() =>
            {
                // System files first, then apps, then browsers; a stop reported by a cleaner or a
                // canceled job skips every kind not yet started.
                if (sysToClean.Count > 0)
                {
                    var r = _cleanup.Clean(sysToClean, ilFiloDiCleanup, campione, false);
                    freed += r.BytesFreed; deleted += r.FilesDeleted; skipped += r.FilesSkipped;
                    // Only system cleaning sets files aside in the zone; app and browser deletions
                    // are counted as removed outright.
                    messiDaParte += r.FilesMessiDaParte; byteMessiDaParte += r.BytesMessiDaParte;
                    zonaSaltata |= r.ZonaSaltataPerDiscoPieno; fermata |= r.Fermata;
                    foreach (var aperto in r.ProgrammiAperti) if (!aperti.Contains(aperto)) aperti.Add(aperto);
                }
                if (appsToClean.Count > 0 && !fermata && !(lavoro?.Annullato ?? false))
                {
                    var r = _appCleanup.Clean(appsToClean, ilFiloDiCleanup, campione);
                    toltiSenzaZona += r.FilesDeleted;
                    freed += r.BytesFreed; deleted += r.FilesDeleted; skipped += r.FilesSkipped;
                    fermata |= r.Fermata;
                    foreach (var aperto in r.ProgrammiAperti) if (!aperti.Contains(aperto)) aperti.Add(aperto);
                }
                if (browsersToClean.Count > 0 && !fermata && !(lavoro?.Annullato ?? false))
                {
                    var r = _browserCleanup.Clean(browsersToClean, ilFiloDiCleanup, campione);
                    toltiSenzaZona += r.FilesDeleted;
                    freed += r.BytesFreed; deleted += r.FilesDeleted; skipped += r.FilesSkipped;
                    fermata |= r.Fermata;
                    foreach (var aperto in r.ProgrammiAperti) if (!aperti.Contains(aperto)) aperti.Add(aperto);
                }
                // A cancel that arrives during the last cleaner still marks the run as stopped.
                fermata |= lavoro?.Annullato ?? false;
            });
            // Only an unstopped run counts as finished for the coach state.
            _puliziaFinita = !fermata;
            StaPulendo = false;

            var tot = new CleanupResult
            {
                BytesFreed = freed,
                FilesDeleted = deleted,
                FilesSkipped = skipped,
                FilesMessiDaParte = messiDaParte,
                BytesMessiDaParte = byteMessiDaParte,
                ZonaSaltataPerDiscoPieno = zonaSaltata,
                Fermata = fermata,
            };
            // Runs only with a reserve reading and something freed; bytes returned to the reserve
            // are capped at what was deleted rather than set aside. Example: 5 GB freed with 2 GB
            // set aside caps the figure at 3 GB.
            if (riservaPrima.Count > 0 && freed > 0)
            {
                var riservaDopo = await Task.Run(RiservaDiWindows.Adesso);
                tot.BytesTornatiAllaRiserva = Math.Min(RiservaDiWindows.TornatiAllaRiserva(riservaPrima, riservaDopo),
                                                       Math.Max(0, freed - byteMessiDaParte));
            }

            // Reanalyzes so the rows show what is left; it calls the core directly because IsBusy
            // is still true and AnalyzeAsync would return at once.
            await AnalyzeCoreAsync();
            var frase = Services.CleanupService.FraseDellaFine(tot);
            var tono = Services.CleanupService.FiniscaBene(tot) ? Helpers.ToastKind.Success : Helpers.ToastKind.Warning;
            // The status gets the end sentence, then the zone and open-program sentences; the
            // toast shows the end sentence only.
            StatusText = frase;
            var zona = FraseDellaZona(0, 0, zonaSaltata, toltiSenzaZona);
            if (zona.Length > 0) StatusText += " " + zona;
            AggiornaLaZona();
            var aperti2 = Services.ProgrammiAperti.Frase(aperti);
            if (aperti2.Length > 0) StatusText += " " + aperti2;
            Helpers.Toast.Show(frase, tono);
            // Closes the job with its real outcome; finally closes it again with the current
            // status.
            Services.CleanupService.FinisciLaPulizia(lavoro, Services.CleanupService.FiniscaBene(tot), frase);
            PrimaDopoEsito = Services.PrimaDopo.DaPulizia(liberiPrima, SpazioLiberoDiSistema(),
                freed, deleted, skipped);
            RileggiDisco();
            // The freeable bytes left among rows checked by default decide whether the area counts
            // as done.
            var nientePiuDaPulire = Sezioni.SelectMany(s => s.Voci).Where(v => v.DiSerie).Sum(v => v.BytesLiberabili);
            if (PuliziaDavveroFatta(fermata, nientePiuDaPulire))
            {
                BraleTra.Services.AzioniFatte.Correnti.Segna("area:spazio", 1, DateTime.Now);
                BraleTra.Services.AzioniFatte.Correnti.Segna("area:pulizia", 1, DateTime.Now);
            }
            // The space measure is refreshed only when something was freed or deleted.
            if (freed > 0 || deleted > 0)
                CureEventi.Rimisura("spazio");

            _reviews.RegisterCleanupCompleted(freed, deleted);
        }
        catch (Exception ex)
        {
            StatusText = Helpers.MessaggioDiErrore.PerLUtente("pulizia", "la pulizia", ex);
            Helpers.Toast.Errore(Loc.T("La pulizia non è riuscita", "The cleanup didn't succeed"), ex);
        }
        finally
        {
            // Always ends progress, clears the busy and cleaning flags and closes the job,
            // including after the early return for a job already running.
            Avanzamento.Finisci();
            IsBusy = false;
            StaPulendo = false;
            Services.CleanupService.FinisciLaPulizia(lavoro, false, StatusText);
        }
    }

    public bool StaPulendo
    {
        get => _staPulendo;
        private set => SetProperty(ref _staPulendo, value);
    }

    /// <summary>
    /// Builds a new snapshot on each read; nothing here raises it as a changed property.
    /// </summary>
    public BraleTra.Services.StatoDellaPuliziaPerIlCoach StatoPerIlCoach
        => new(HasScanned && !IsBusy, CeQualcosaDaPulire, HasSelection, SelectedReadable,
               StaPulendo, _puliziaFinita);

    private IRelayCommand? _ferma;
    /// <summary>Ferma la pulizia appena finisce la voce in corso.</summary>
    public IRelayCommand FermaLaPuliziaCommand => _ferma ??= new RelayCommand(() =>
    {
        // Cancels the "pulizia" job; the message changes only when there was a job to cancel.
        if (LavoriInCorso.Annulla("pulizia"))
            StatusText = Loc.T("La pulizia si ferma appena finisce la voce in corso…", "Stopping as soon as the current item is done…");
    });

    private static List<T> OnlySelected<T>(List<PuliziaVoce> selected, IEnumerable<T> all) where T : class
    {
        // Reference comparison keeps apart categories that compare equal by value; the result
        // follows the order of the category list, not the order of the selection.
        var chosen = new HashSet<object>(selected.Select(v => v.Source), ReferenceEqualityComparer.Instance);
        return all.Where(x => chosen.Contains(x)).ToList();
    }

    private bool _staPulendo;
}
