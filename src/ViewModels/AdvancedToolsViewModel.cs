/*
 * Backs the advanced-tools page: a free-space wipe, a registry backup over a chosen scope, and a
 * search for leftovers of uninstalled programs with removal of the ones the user ticks. All the
 * work is delegated to AdvancedToolsService. The async operations share IsBusy as a gate: each
 * checks it, sets it, starts Avanzamento, and in its finally block finishes Avanzamento, clears
 * IsBusy and empties CosaStoFacendo. The scan fills OrphanCandidates with wrappers whose
 * IsSelected changes call AggiornaScelti, which refreshes the selected count, the selected bytes
 * and the summary phrase. A removal saves its outcome with a timestamp, and a scan that ends
 * within a minute repeats that outcome through EsitoDopoLaRicerca.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

/// <summary>
/// Advanced Tools: powerful operations a user may want but that do not fit
/// the regular cleaning list (wiping disk free space, full registry backup,
/// orphan-app leftover search and removal). Each operation runs in the
/// background and reports progress through StatusText.
/// </summary>
public partial class AdvancedToolsViewModel : ObservableObject
{
    /// <summary>
    /// Single source for drives, the wipe, the registry backup, the orphan scan and removal, and
    /// opening the backup folder.
    /// </summary>
    private readonly AdvancedToolsService _service;

    public ObservableCollection<string> AvailableDrives { get; } = new();
    public ObservableCollection<OrphanCandidateVm> OrphanCandidates { get; } = new();
    public Avanzamento Avanzamento { get; } = new();

    private bool _isBusy;
    private string _statusText = "";
    /// <summary>
    /// Stays "C:" only when the service reports no drives; otherwise the constructor replaces it
    /// with the first drive reported.
    /// </summary>
    private string _selectedDrive = "C:";
    private string _backupStatus = "";
    private string _orphanSummary = "";
    private string _scanLog = "";
    /// <summary>
    /// Raw size of all current candidates; OrphanTotalReadable formats it, but this setter does not
    /// raise that property, so callers raise it themselves.
    /// </summary>
    private long _orphanTotalBytes;
    private int _installedProgramsCount;
    private int _uninstalledHistoryCount;
    private bool _hasResults;
    /// <summary>
    /// Set when the last scan or removal threw; it keeps ResiduiPuliti false, so the "nothing left"
    /// state never shows under an error.
    /// </summary>
    private bool _ricercaFallita;
    /// <summary>
    /// Outcome text of the last removal and the time it happened, which EsitoDopoLaRicerca uses to
    /// decide whether to repeat it.
    /// </summary>
    private string _esitoDellAzione = "";
    private DateTime _esitoDellAzioneAlle;

    /// <summary>
    /// Backing fields for commands that are built lazily with ??=, so each command property returns
    /// the same instance on every read.
    /// </summary>
    private RelayCommand _wipeFreeSpaceCommand;
    private AsyncRelayCommand _backupRegistryCommand;
    private RelayCommand _openBackupFolderCommand;
    private AsyncRelayCommand _scanOrphansCommand;
    private AsyncRelayCommand _removeSelectedCommand;
    private RelayCommand _selectAllCommand;
    private RelayCommand _deselectAllCommand;
    private RelayCommand _selectHighConfidenceOnlyCommand;

    /// <summary>
    /// Shared by both parts of this class and by the after-cure hook, so only one operation runs on
    /// the page at a time.
    /// </summary>
    public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }

    /// <summary>La scritta della barra: basta assegnarla, la barra si aggiorna da sé.</summary>
    public string StatusText
    {
        get => _statusText;
        set
        {
            // The text is forwarded to Avanzamento only when it actually changes; assigning the
            // same text twice does not push it again.
            if (SetProperty(ref _statusText, value)) Avanzamento.SoloTesto(value);
        }
    }
    public string SelectedDrive { get => _selectedDrive; set => SetProperty(ref _selectedDrive, value); }

    public IRelayCommand WipeFreeSpaceCommand => _wipeFreeSpaceCommand ??= new RelayCommand(WipeFreeSpace);
    public IAsyncRelayCommand BackupRegistryCommand => _backupRegistryCommand ??= new AsyncRelayCommand(BackupRegistryAsync);
    public IRelayCommand OpenBackupFolderCommand => _openBackupFolderCommand ??= new RelayCommand(OpenBackupFolder);
    public IAsyncRelayCommand ScanOrphansCommand => _scanOrphansCommand ??= new AsyncRelayCommand(ScanOrphansAsync);
    public IAsyncRelayCommand RemoveSelectedCommand => _removeSelectedCommand ??= new AsyncRelayCommand(RemoveSelectedAsync);
    public IRelayCommand SelectAllCommand => _selectAllCommand ??= new RelayCommand(SelectAll);
    public IRelayCommand DeselectAllCommand => _deselectAllCommand ??= new RelayCommand(DeselectAll);
    public IRelayCommand SelectHighConfidenceOnlyCommand => _selectHighConfidenceOnlyCommand ??= new RelayCommand(SelectHighConfidenceOnly);

    /// <summary>La frase mostrata quando si chiede qualcosa mentre la pagina lavora.</summary>
    internal static string FraseOccupata =>
        Loc.T("BraleTra sta ancora lavorando su questa pagina. Riprova fra un momento.",
              "BraleTra is still working on this page: try again in a moment.");

    /// <summary>Cosa copiare del registro: tre scelte.</summary>
    public string[] PerimetriCopia { get; } = new[]
    {
        Loc.T("Impostazioni dei programmi (consigliato, 1-2 minuti)",
              "Program settings (recommended, 1-2 minutes)"),
        Loc.T("Anche le impostazioni dell'utente collegato",
              "The signed-in user's settings too"),
        Loc.T("Tutto il registro (grande, può durare diversi minuti)",
              "The whole registry (large, can take several minutes)")
    };

    /// <summary>L'indice della scelta in <see cref="PerimetriCopia"/>.</summary>
    public int PerimetroCopiaScelto
    {
        get => _perimetroCopiaScelto;
        // NotaPerimetroCopia is derived from this index, so it is raised together with it. The
        // index is cast directly to PerimetroCopiaRegistro, which means a position in
        // PerimetriCopia is read as an enum value.
        set { if (SetProperty(ref _perimetroCopiaScelto, value)) OnPropertyChanged(nameof(NotaPerimetroCopia)); }
    }
    private int _perimetroCopiaScelto;

    /// <summary>La spiegazione, in breve, del perimetro scelto.</summary>
    public string NotaPerimetroCopia => NotaDelPerimetro((PerimetroCopiaRegistro)PerimetroCopiaScelto);

    /// <summary>
    /// Every value other than AncheLeMieImpostazioni and Tutto, including an out-of-range cast,
    /// falls through to the one-file note.
    /// </summary>
    internal static string NotaDelPerimetro(PerimetroCopiaRegistro p) => p switch
    {
        PerimetroCopiaRegistro.AncheLeMieImpostazioni =>
            Loc.T("Due file: le impostazioni dei programmi per tutto il computer e quelle dell'utente collegato. Si rimettono con un doppio clic, uno per volta.",
                  "Two files: the program settings for the whole computer and those of the signed-in user. Put back with a double-click, one at a time."),
        PerimetroCopiaRegistro.Tutto =>
            Loc.T("Tutto quello che Windows lascia esportare: il registro del computer e quello dell'utente, interi (due file, anche centinaia di MB). Attenzione: rimetterlo con un doppio clic riscrive solo le chiavi che Windows lascia toccare; per tornare indietro davvero conviene anche un punto di ripristino (Backup e ripristino).",
                  "Everything Windows lets you export: the computer's and the user's registry, in full (two files, even hundreds of MB). Note: putting it back with a double-click rewrites only the keys Windows lets you touch; to really go back, also create a restore point (Backup and restore)."),
        _ =>
            Loc.T("Un file: la parte del registro dove i programmi scrivono le loro impostazioni per tutto il computer. Si rimette con un doppio clic.",
                  "One file: the part of the registry where programs write their settings for the whole computer. Put back with a double-click."),
    };

    /// <summary>L'esito della pagina "Residui" ("Trovato 1 residuo, 62.6 KB in
    /// tutto." oppure "Nessun residuo trovato: non c'è niente da togliere."):
    /// quello di pulizia in fondo alla pagina è <see cref="EsitoCancellazione"/>,
    /// un'altra cosa.</summary>
    public string EsitoResidui
    {
        get => _esitoResidui;
        // Private setter; ResiduiPuliti reads this text, so it is raised whenever the text
        // changes.
        private set { if (SetProperty(ref _esitoResidui, value)) OnPropertyChanged(nameof(ResiduiPuliti)); }
    }
    private string _esitoResidui = "";

    /// <summary>"Niente residui di programmi disinstallati" solo quando l'ultima
    /// ricerca li ha contati e non c'è niente da mostrare: non sotto un errore.</summary>
    public bool ResiduiPuliti => !HasResults && _esitoResidui.Length > 0 && !_ricercaFallita;

    public long OrphanTotalBytes { get => _orphanTotalBytes; set => SetProperty(ref _orphanTotalBytes, value); }
    /// <summary>
    /// Computed on each read, with no backing field; it is raised by hand in ScanOrphansCoreAsync
    /// and in AggiornaScelti.
    /// </summary>
    public string OrphanTotalReadable => FormatBytes(OrphanTotalBytes);

    public int InstalledProgramsCount { get => _installedProgramsCount; set => SetProperty(ref _installedProgramsCount, value); }
    public int UninstalledHistoryCount { get => _uninstalledHistoryCount; set => SetProperty(ref _uninstalledHistoryCount, value); }
    /// <summary>
    /// ResiduiPuliti also depends on HasResults, so it is raised here too.
    /// </summary>
    public bool HasResults { get => _hasResults; set { if (SetProperty(ref _hasResults, value)) OnPropertyChanged(nameof(ResiduiPuliti)); } }

    /// <summary>L'ordinamento dell'elenco dei residui.</summary>
    public OrdineElenco OrdineResidui => _ordineResidui ??= CreaOrdineResidui();
    private OrdineElenco _ordineResidui;

    /// <summary>
    /// Runs on the first read of OrdineResidui and is sorted by size by default. The type column
    /// maps folders to 0 and registry entries to 1, so ascending order lists folders first. The
    /// last argument gives the title used for each row.
    /// </summary>
    private OrdineElenco CreaOrdineResidui()
    {
        var ordine = new OrdineElenco("residui", new ColonnaOrdine[]
        {
            ColonnaOrdine.Di<OrphanCandidateVm>("dimensione", "Dimensione", "Size", c => c.Model.SizeBytes, true),
            ColonnaOrdine.Di<OrphanCandidateVm>("nome", "Nome", "Name", c => c.Titolo, false),
            ColonnaOrdine.Di<OrphanCandidateVm>("programma", "Programma", "Program", c => c.Model.RelatedProgram, false),
            ColonnaOrdine.Di<OrphanCandidateVm>("data", "Data di rimozione", "Removal date", c => c.Model.UninstallDate, true),
            ColonnaOrdine.Di<OrphanCandidateVm>("tipo", "Tipo (cartelle, poi registro)", "Type (folders, then registry)", c => !c.ECartella ? 1 : 0, false),
        }, "dimensione", o => (o as OrphanCandidateVm)?.Titolo, true);
        // Bound to this collection instance. Scans and removals Clear, Add and Remove on it and
        // never replace it, so the ordering stays attached.
        ordine.Applica(OrphanCandidates);
        return ordine;
    }

    /// <summary>Solo l'ESITO della cancellazione dello spazio libero, accanto ai suoi
    /// bottoni.</summary>
    public string EsitoCancellazione
    {
        get => _esitoCancellazione;
        private set => SetProperty(ref _esitoCancellazione, value);
    }
    private string _esitoCancellazione = "";

    /// <summary>Quello che la pagina sta facendo in questo momento, su una riga
    /// che la barra mostra mentre il cerchio gira.</summary>
    public string CosaStoFacendo
    {
        get => _cosaStoFacendo;
        private set => SetProperty(ref _cosaStoFacendo, value);
    }
    private string _cosaStoFacendo = "";

    public string BackupStatus { get => _backupStatus; set => SetProperty(ref _backupStatus, value); }
    public string OrphanSummary { get => _orphanSummary; set => SetProperty(ref _orphanSummary, value); }
    public string ScanLog { get => _scanLog; set => SetProperty(ref _scanLog, value); }

    public AdvancedToolsViewModel(AdvancedToolsService service)
    {
        // The lazy fields from the other part stay null when only this constructor runs; callers
        // there check for this.
        _service = service;

        foreach (var d in _service.GetAvailableDrives()) AvailableDrives.Add(d);
        // The first drive in the service's order becomes the default selection.
        if (AvailableDrives.Count > 0) SelectedDrive = AvailableDrives[0];
    }

    /// <summary>
    /// Runs synchronously on the calling thread and does not touch IsBusy. The confirmation must be
    /// accepted before the service is called, and the result only tells whether the start
    /// succeeded.
    /// </summary>
    private void WipeFreeSpace()
    {
        if (!DangerGate.Confirm(
                Loc.T("Cancellare lo spazio libero di {0}?", "Wipe the free space of {0}?", SelectedDrive),
                Loc.T("Viene sovrascritto tutto lo spazio libero dell'unità {0}, così i file già cancellati non si possono più recuperare.\n\nNon tocca i file attuali, ma può durare diverse ore e consuma molto i dischi SSD (ne accorcia la vita).",
                      "All free space on drive {0} is overwritten, so already-deleted files can no longer be recovered.\n\nIt doesn't touch your current files, but it can take hours and heavily wears SSDs (shortening their life).", SelectedDrive),
                annullabile: false,
                testoSi: Loc.T("Cancella lo spazio libero", "Wipe the free space")))
        {
            // A cancellation writes to both the outcome next to the wipe buttons and the status
            // bar.
            EsitoCancellazione = StatusText = Loc.T("Operazione annullata.", "Operation canceled.");
            return;
        }

        // The drive is read at call time, so whatever is selected when the user confirms is the
        // drive that gets wiped.
        var success = _service.WipeFreeSpace(SelectedDrive);
        // L'esito della cancellazione sta da solo, qui sotto: niente messaggio
        // ripetuto sotto, né sopra, in fondo alla pagina.
        EsitoCancellazione = StatusText = success
            ? Loc.T("Cancellazione avviata su {0}. La finestra nera che si è aperta è di Windows e deve restare aperta: può durare ore.", "Erase started on {0}. The black window that opened is from Windows and must stay open: it can take hours.", SelectedDrive)
            : Loc.T("Avvio non riuscito.", "Start failed.");
    }

    /// <summary>
    /// When the page is busy this returns with no toast, unlike the scan and removal commands.
    /// </summary>
    private async Task BackupRegistryAsync()
    {
        CosaStoFacendo = Loc.T("Copia del registro di sistema in corso…", "System registry copy in progress…");
        if (IsBusy) return;
        IsBusy = true;
        Avanzamento.Inizia(CosaStoFacendo);

        // Read once before the background run, so changing the choice during the copy does not
        // affect the copy already running.
        var perimetro = (PerimetroCopiaRegistro)PerimetroCopiaScelto;
        // Con "tutto il registro" l'esportazione vale un bel po' di secondi: l'attesa va dichiarata.
        BackupStatus = perimetro == PerimetroCopiaRegistro.Tutto
            ? Loc.T("Copia di tutto il registro in corso… (può durare diversi minuti)", "Whole-registry copy in progress… (it can take several minutes)")
            : Loc.T("Copia in corso… (può durare 1-2 minuti)", "Copy in progress… (it can take 1-2 minutes)");
        try
        {
            // Runs on the thread pool. The result carries Success, Files, BackupPath, SizeBytes
            // and ErrorMessage.
            var result = await Task.Run(() => _service.BackupRegistry(perimetro));
            if (result.Success)
            {
                // With more than one file, such as the two files described for
                // AncheLeMieImpostazioni or Tutto, the message names the folder of BackupPath. A
                // single file is named by its full path.
                BackupStatus = result.Files.Count > 1
                    ? Loc.T("Copia completata: {0} file in {1} ({2})", "Copy completed: {0} files in {1} ({2})", result.Files.Count, Path.GetDirectoryName(result.BackupPath), FormatBytes(result.SizeBytes))
                    : Loc.T("Copia completata: {0} ({1})", "Copy completed: {0} ({1})", result.BackupPath, FormatBytes(result.SizeBytes));
                // Senza la spiegazione che rende usabile il file, una copia
                // riuscita restava muta e parecchi credevano fosse inutile.
                StatusText = Loc.T("Copia pronta. Per rimettere le impostazioni com’erano: doppio clic sul file.", "Copy ready. To put the settings back as they were: double-click the file.");
            }
            else
            {
                // On a reported failure only BackupStatus changes; StatusText keeps its previous
                // text.
                BackupStatus = Loc.T("Copia non riuscita: ", "Copy failed: ") + result.ErrorMessage;
            }
        }
        catch (Exception ex)
        {
            Log.Error("registro", ex);
            // A thrown exception is logged, and a user message built from it replaces the status.
            BackupStatus = MessaggioDiErrore.PerLUtente("strumenti", "copia di sicurezza del registro", ex);
        }
        finally
        {
            // Runs on success, failure and exception alike, so the gate is always released.
            Avanzamento.Finisci();
            IsBusy = false;
            CosaStoFacendo = "";
        }
    }

    private void OpenBackupFolder()
    {
        _service.OpenBackupFolder();
    }

    /// <summary>
    /// Shows a toast when the page is busy. It clears the failure flag before the run, so a retry
    /// after an error can show the clean state again.
    /// </summary>
    private async Task ScanOrphansAsync()
    {
        CosaStoFacendo = Loc.T("Ricerca dei residui dei programmi disinstallati…", "Looking for leftovers of uninstalled programs…");
        // Una ricerca che parte mentre ne sta girando un'altra la dice, non la
        // ignora.
        if (IsBusy)
        {
            Toast.Show(AdvancedToolsViewModel.FraseOccupata, ToastKind.Info);
            return;
        }
        _ricercaFallita = false;
        IsBusy = true;
        Avanzamento.Inizia(CosaStoFacendo);
        // The try/finally lives here and the error handling lives in the core method, so the gate
        // is released even if that handling throws.
        try { await ScanOrphansCoreAsync(); }
        finally
        {
            Avanzamento.Finisci();
            IsBusy = false;
            CosaStoFacendo = "";
        }
    }

    /// <summary>
    /// Clears the previous results first, so the list is empty while the search runs. HasResults is
    /// set to false right away.
    /// </summary>
    private async Task ScanOrphansCoreAsync()
    {
        // Measures the scan so that a very short one can be stretched to a minimum visible time.
        var corsa = Stopwatch.StartNew();
        EsitoResidui = "";
        OrphanSummary = Loc.T("Ricerca dei residui in corso…", "Looking for leftovers…");
        ScanLog = Loc.T("Analisi della cronologia delle disinstallazioni…", "Analyzing uninstall history…");
        OrphanCandidates.Clear();
        HasResults = false;
        try
        {
            var result = await Task.Run(() => _service.ScanOrphans());
            InstalledProgramsCount = result.InstalledProgramsAnalyzed;
            UninstalledHistoryCount = result.UninstalledHistoryFound;
            ScanLog = result.ScanReport;

            foreach (var c in result.Candidates)
            {
                var vm = new OrphanCandidateVm(c);
                // Each wrapper's checkbox refreshes the selection totals. Old wrappers are dropped
                // by Clear on the next scan.
                vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(OrphanCandidateVm.IsSelected)) AggiornaScelti(); };
                OrphanCandidates.Add(vm);
            }

            OrphanTotalBytes = result.TotalBytes;
            OnPropertyChanged(nameof(OrphanTotalReadable));
            // Refreshes the count, the selected bytes and the phrase for the candidates the
            // service returned already selected.
            AggiornaScelti();

            // Se la ricerca è stata breve si tiene il cerchio un istante in più,
            // così ci si accorge che la schermata è stata aggiornata.
            var rimanente = 600 - (int)corsa.ElapsedMilliseconds;
            // Example: a scan taking 250 ms waits another 350 ms. A scan taking 700 ms gives a
            // negative remainder and no wait.
            if (rimanente > 0) await Task.Delay(rimanente);

            SegnaCercatiAdesso();
            // Set after the delay, so the results panel changes state at the same moment as the
            // timestamp.
            HasResults = OrphanCandidates.Count > 0;

            var totale = OrphanTotalReadable;
            // A removal done less than a minute ago is repeated in front of this count.
            EsitoResidui = EsitoDopoLaRicerca(_esitoDellAzione, _esitoDellAzioneAlle,
                DateTime.Now, OrphanCandidates.Count, totale);
            // Loc.N picks the singular or plural sentence by UninstalledHistoryCount.
            var piccola = Loc.N(UninstalledHistoryCount,
                "Guardato 1 programma tolto negli ultimi 90 giorni, confrontato con quelli ancora installati.",
                "Guardati {0} programmi tolti negli ultimi 90 giorni, confrontati con quelli ancora installati.",
                "Checked 1 program removed in the last 90 days, compared with the ones still installed.",
                "Checked {0} programs removed in the last 90 days, compared with the ones still installed.");
            // With no candidates, only the history sentence is shown. With candidates but nothing
            // ticked, it adds that the user chooses by hand; otherwise it says the likeliest ones
            // are already ticked.
            OrphanSummary = OrphanCandidates.Count == 0
                ? piccola
                : SelectedCount == 0
                    ? piccola + " " + Loc.T("Niente è spuntato: si sceglie a mano.", "Nothing is selected: you choose by hand.")
                    : piccola + " " + Loc.T("Sono già spuntati i residui più probabili.", "The most likely leftovers are already selected.");
        }
        catch (Exception ex)
        {
            Log.Error("residui", ex);
            OrphanSummary = MessaggioDiErrore.PerLUtente("strumenti", "ricerca dei residui", ex);
            // Set before EsitoResidui, so the setter's recomputation of ResiduiPuliti already sees
            // the failure.
            _ricercaFallita = true;
            EsitoResidui = Loc.T("La ricerca non è riuscita. Il dettaglio è qui sopra.",
                "The search didn't succeed. The details are above.");
            // Raised again because EsitoResidui may already hold this exact text, in which case
            // its setter raises nothing.
            OnPropertyChanged(nameof(ResiduiPuliti));
        }
    }

    /// <summary>
    /// The busy check comes first, then an empty selection is rejected before the confirmation
    /// dialog is shown.
    /// </summary>
    private async Task RemoveSelectedAsync()
    {
        CosaStoFacendo = Loc.T("Rimozione delle voci scelte…", "Removing the selected entries…");
        if (IsBusy) { Toast.Show(AdvancedToolsViewModel.FraseOccupata, ToastKind.Info); return; }
        // Snapshot of the ticked wrappers; the background loop works on this list, not on the live
        // collection.
        var selected = OrphanCandidates.Where(c => c.IsSelected).ToList();
        if (selected.Count == 0)
        {
            StatusText = Loc.T("Nessun residuo scelto: spunta quelli da togliere.", "No leftovers chosen: select the ones to remove.");
            Toast.Show(StatusText, ToastKind.Info);
            return;
        }

        // The confirmation text is built from the number of selected items.
        if (!DangerGate.Confirm(
                Loc.T("Rimuovere i residui scelti?", "Remove the chosen leftovers?"),
                QuarantenaResidui.FraseDiConferma(selected.Count),
                annullabile: true,
                testoSi: Loc.T("Rimuovi i residui", "Remove the leftovers")))
        {
            StatusText = Loc.T("Operazione annullata.", "Operation canceled.");
            return;
        }

        IsBusy = true;
        Avanzamento.Inizia(CosaStoFacendo);
        StatusText = Loc.T("Rimozione dei residui scelti…", "Removing the chosen leftovers…");
        try
        {
            var ok = 0;
            var ko = 0;
            // Solo quanto è andato davvero a buon fine.
            long liberati = 0;
            var messi = new List<OrphanCandidateVm>();
            // The loop runs off the UI thread, and the counters it fills are read only after the
            // await. An item counts as done only when RemoveOrphan returns true.
            await Task.Run(() =>
            {
                foreach (var vm in selected)
                {
                    if (_service.RemoveOrphan(vm.Model))
                    {
                        ok++;
                        liberati += vm.Model.SizeBytes;
                        messi.Add(vm);
                    }
                    else ko++;
                }
            });

            // In quarantena, non cancellati sul serio.
            StatusText = QuarantenaResidui.FraseDeiResidui(ok + ko, ok, liberati);

            // Back on the calling thread, only the items that succeeded leave the list; failed
            // ones stay visible and remain ticked.
            foreach (var vm in messi) OrphanCandidates.Remove(vm);

            // Recomputed from what remains. Example: candidates of 10, 20 and 30 KB, with the 20
            // KB one removed, leave 40 KB.
            OrphanTotalBytes = OrphanCandidates.Sum(c => c.Model.SizeBytes);
            HasResults = OrphanCandidates.Count > 0;

            // The same text goes to the page outcome and to the stored last outcome with its time,
            // for the next scan to repeat.
            EsitoResidui = StatusText;
            _esitoDellAzione = StatusText;
            _esitoDellAzioneAlle = DateTime.Now;
            AggiornaScelti();

            // Qualcosa è stato tolto: si fa rimisurare quel che dipende dalle
            // disinstallazioni.
            if (ok > 0) CureEventi.Rimisura("disinstalla");
        }
        catch (Exception ex)
        {
            Log.Error("residui", ex);
            // Marks the failure, so the "no leftovers" state stays hidden under the error message.
            _ricercaFallita = true;
            EsitoResidui = StatusText = MessaggioDiErrore.PerLUtente("strumenti", "rimozione dei residui", ex);
            OnPropertyChanged(nameof(ResiduiPuliti));
        }
        finally
        {
            Avanzamento.Finisci();
            IsBusy = false;
            CosaStoFacendo = "";
        }
    }

    /// <summary>
    /// La frase dell'esito della pagina "Residui". Un esito di una rimozione
    /// arrivato da meno di un minuto viene ripetuto davanti al conto della
    /// nuova ricerca.
    /// </summary>
    internal static string EsitoDopoLaRicerca(string esitoDellAzione, DateTime azioneAlle,
                                              DateTime adesso, int trovati, string totale)
    {
        // Base sentence: a fixed phrase for zero, otherwise a singular or plural count followed by
        // the formatted total.
        var piccola = trovati == 0
            ? Loc.T("Nessun residuo trovato: non c'è niente da togliere.", "No leftovers found: there is nothing to remove.")
            : Loc.N(trovati,
                "Trovato 1 residuo, {1} in tutto.",
                "Trovati {0} residui, {1} in tutto.",
                "Found 1 leftover, {1} in all.",
                "Found {0} leftovers, {1} in all.", totale);

        // Recent means non-blank text, a current time not earlier than the action, and less than
        // 60 s elapsed. Example: removal at 10:00:00 and scan at 10:00:45 counts as recent; a scan
        // at exactly 10:01:00 does not.
        var recente = !string.IsNullOrWhiteSpace(esitoDellAzione)
                      && adesso >= azioneAlle && (adesso - azioneAlle).TotalSeconds < 60;
        if (!recente) return piccola;

        // After a recent removal, zero found becomes "no other leftovers remain" instead of the
        // plain "nothing found".
        return esitoDellAzione.Trim() + " " + (trovati == 0
            ? Loc.T("Non restano altri residui.", "No other leftovers remain.")
            : piccola);
    }

    private void SelectAll()
    {
        // Each assignment that changes IsSelected already fires the handler; the final call also
        // covers an empty list or no change at all.
        foreach (var c in OrphanCandidates) c.IsSelected = true;
        AggiornaScelti();
    }

    private void DeselectAll()
    {
        foreach (var c in OrphanCandidates) c.IsSelected = false;
        AggiornaScelti();
    }

    private void SelectHighConfidenceOnly()
    {
        // Ticks exactly the candidates whose Confidence is 80 or more and unticks all others.
        foreach (var c in OrphanCandidates) c.IsSelected = c.Model.Confidence >= 80;
        AggiornaScelti();
    }

    /// <summary>
    /// Every property raised here is computed from the collection, so it has to be raised by hand
    /// when the selection changes.
    /// </summary>
    private void AggiornaScelti()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(ByteScelti));
        OnPropertyChanged(nameof(FraseDaLiberare));
        OnPropertyChanged(nameof(OrphanTotalReadable));
    }

    private static string FormatBytes(long bytes) => CleanupService.FormatBytes(bytes, "-");

    // Lo spazio dice la somma dei residui spuntati, non quella di tutti quanti.
    public long ByteScelti => OrphanCandidates.Where(c => c.IsSelected).Sum(c => c.Model.SizeBytes);

    /// <summary>Una frase sola per dire cosa toccherà la scelta.</summary>
    public string FraseDaLiberare =>
        FraseSpazio(SelectedCount, ByteScelti, OrphanCandidates.Count, OrphanTotalBytes);

    /// <summary>
    /// Returns an empty string when nothing was found. Example: 2 of 5 ticked, 40 KB of 100 KB,
    /// gives "Selected 2 of 5", 40 KB freed, 100 KB in all.
    /// </summary>
    internal static string FraseSpazio(int scelti, long byteScelti,
        int trovati, long byteTrovati)
    {
        if (trovati == 0) return "";
        return scelti == 0
            ? Loc.T("Niente spuntato: in tutto {0}. Ogni residuo va in quarantena e si rimette da “Cosa è cambiato”.",
                "Nothing selected: {0} in all. Each leftover goes into quarantine and can be put back from “What changed”.",
                CleanupService.FormatBytes(byteTrovati, null))
            : Loc.T("Spuntati {0} di {1}: si liberano {2} (in tutto {3}). Ogni residuo va in quarantena e si rimette da “Cosa è cambiato”.",
                "Selected {0} of {1}: {2} is freed ({3} in all). Each leftover goes into quarantine and can be put back from “What changed”.",
                scelti, trovati, CleanupService.FormatBytes(byteScelti, null), CleanupService.FormatBytes(byteTrovati, null));
    }

    /// <summary>
    /// Counted on each read, so it always matches the current checkboxes.
    /// </summary>
    public int SelectedCount => OrphanCandidates.Count(c => c.IsSelected);
}
