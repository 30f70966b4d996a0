using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

public class UninstallerViewModel : ObservableObject
{
    private readonly UninstallerService _service;
    private bool _isBusy;
    private InstalledProgram? _selectedProgram;
    private bool _hasLeftovers;
    private string _statusText = Loc.T("Caricamento programmi installati…", "Loading installed programs…");
    private string _leftoversTitle = "";
    private string _filterText = "";
    private List<InstalledProgram> _allPrograms = new();
    private AsyncRelayCommand? loadProgramsCommand;
    private AsyncRelayCommand? uninstallCommand;
    private AsyncRelayCommand? removeLeftoversCommand;

    public ObservableCollection<InstalledProgram> Programs { get; } = new();
    private string _riepilogoElenco = "";

    public ObservableCollection<UninstallLeftover> Leftovers { get; } = new();

    public Avanzamento Avanzamento { get; } = new();

    /// <summary>Il formato dell'etichetta che toglie un elemento.</summary>
    public static string FormatoTogli => Loc.T("{0}: togli", "{0}: remove");

    /// <summary>La forma comune della tabella dei programmi installati.</summary>
    public OrdineElenco Ordine => _ordineComune ??= NuovoOrdine();

    /// <summary>Le colonne per cui si può ordinare l'elenco, con quella predefinita.</summary>
    internal static OrdineElenco NuovoOrdine(bool salva = true) => new(
        schermata: "disinstallazione",
        colonne:
        [
            ColonnaOrdine.Di<InstalledProgram>("nome", "Programma", "Program", p => p.Name),
            ColonnaOrdine.Di<InstalledProgram>("produttore", "Produttore", "Publisher", p => p.Publisher),
            ColonnaOrdine.Di<InstalledProgram>("data", "Installato il", "Installed on",
                p => InstalledProgram.DataDiInstallazione(p.InstallDate), partePerDecrescente: true),
            ColonnaOrdine.Di<InstalledProgram>("dimensione", "Dimensione", "Size",
                p => p.EstimatedSize > 0 ? p.EstimatedSize : null, partePerDecrescente: true),
        ],
        predefinita: "nome",
        spareggio: o => (o as InstalledProgram)?.Name,
        salva: salva);
    private OrdineElenco? _ordineComune;

    private string _ordinePer => Ordine.Colonna;
    private bool _ordineDiscendente => Ordine.Discendente;
    /// <summary>La colonna e il verso, come il XAML si aspetta di leggerli — così il resto del file non cambia.</summary>
    public string OrdinePer => _ordinePer;
    public bool OrdineDiscendente => _ordineDiscendente;
    public string FrecciaNome => Freccia("nome");
    public string FrecciaProduttore => Freccia("produttore");
    public string FrecciaDimensione => Freccia("dimensione");
    public string FrecciaData => Freccia("data");

    private string Freccia(string colonna)
        => !string.Equals(_ordinePer, colonna, StringComparison.Ordinal) ? "" : (_ordineDiscendente ? "▼" : "▲");

    private RelayCommand<string>? ordinaPerCommand;
    /// <summary>Apre o capovolge una colonna, dall'intestazione cliccata.</summary>
    public IRelayCommand<string> OrdinaPerCommand => ordinaPerCommand ??= new(OrdinaPer);

    private void OrdinaPer(string? colonna)
    {
        if (string.IsNullOrWhiteSpace(colonna))
            return;
        Ordine.OrdinaPer(colonna);
        OnPropertyChanged(nameof(OrdinePer));
        OnPropertyChanged(nameof(OrdineDiscendente));
        OnPropertyChanged(nameof(FrecciaNome));
        OnPropertyChanged(nameof(FrecciaProduttore));
        OnPropertyChanged(nameof(FrecciaDimensione));
        OnPropertyChanged(nameof(FrecciaData));
        // The current visible rows are re-sorted without being filtered again; the section and the
        // filter stay as they are.
        RiempiElenco(Programs.ToList());
    }

    /// <summary>Una lista messa nell'ordine scelto.</summary>
    internal List<InstalledProgram> Ordina(List<InstalledProgram>? righe)
        => righe is null ? new List<InstalledProgram>() : Ordine.Ordina(righe);

    private void RiempiElenco(List<InstalledProgram> righe)
    {
        // Allinea can change the selection while the rows are rearranged, so it is saved first and
        // put back only if that object is still in the list.
        var scelto = SelectedProgram;

        // Riallinea il contenuto invece di riordinare riga per riga, così la riga
        // selezionata resta quella giusta.
        ElencoAllineato.Allinea(Programs, Ordina(righe));

        // Il programma aperto resta aperto, se è ancora nell'elenco.
        if (scelto is not null && Programs.Contains(scelto))
            SelectedProgram = scelto;

        AggiornaRiepilogo();
        OnPropertyChanged(nameof(ElencoVuoto));
        OnPropertyChanged(nameof(SpiegazioneVuoto));
    }

    /// <summary>Quanto occupa di tutto quello che si vede, in una riga: <i>“231 su 240 programmi · 4,2 GB in tutto”</i>.</summary>
    public string RiepilogoElenco
    {
        get => _riepilogoElenco;
        private set => SetProperty(ref _riepilogoElenco, value);
    }

    /// <summary>Vuota quando non ci sono programmi: l'elenco lo dice a sufficienza.</summary>
    internal static string FraseRiepilogo(int visibili, int totaleSezione, int conDimensione, long byteTotali)
    {
        if (visibili == 0)
            return "";

        // The singular is used only when the section itself holds at most one row. For example, 1
        // row visible out of 3 reads as "1 of 3 programs".
        var programma = visibili == 1 && totaleSezione <= 1
            ? Loc.T("programma", "program")
            : Loc.T("programmi", "programs");

        var base_ = visibili < totaleSezione
            ? Loc.T("{0} su {1} {2}", "{0} of {1} {2}", visibili, totaleSezione, programma)
            : visibili + " " + programma;

        if (conDimensione == 0)
            return base_ + " · " + Loc.T("nessuno dice quanto occupa", "none reports its size");

        var cifra = CleanupService.FormatBytes(byteTotali);

        // Se un programma sì e un altro no, la cifra vale solo per i primi: va detto.
        return conDimensione == visibili
            ? base_ + " · " + Loc.T("{0} in tutto", "{0} in total", cifra)
            : base_ + " · " + Loc.N(conDimensione,
                "{1} in tutto (1 programma indica quanto occupa)",
                "{1} in tutto ({0} programmi indicano quanto occupano)",
                "{1} in total (1 program reports its size)",
                "{1} in total ({0} programs report their size)",
                cifra);
    }

    /// <summary>
    /// Quante righe si vedono e quanto occupano, rispetto al totale della sezione aperta.
    /// </summary>
    private void AggiornaRiepilogo()
    {
        long byteTotali = 0;
        int conDimensione = 0;
        foreach (var riga in Programs)
            if (riga.EstimatedSize > 0) { byteTotali += riga.EstimatedSize; conDimensione++; }

        RiepilogoElenco = FraseRiepilogo(Programs.Count, ContoDellaSezione(Sezione), conDimensione, byteTotali);
    }

    public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }

    /// <inheritdoc cref="CleanupViewModel.EsitoPulizia"/>
    private string _esitoResidui = "";
    public string EsitoResidui
    {
        get => _esitoResidui;
        set { if (SetProperty(ref _esitoResidui, value)) OnPropertyChanged(nameof(CeUnEsito)); }
    }
    public bool CeUnEsito => _esitoResidui.Length > 0;
    public InstalledProgram? SelectedProgram
    {
        get => _selectedProgram;
        set
        {
            if (SetProperty(ref _selectedProgram, value))
            {
                uninstallCommand?.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(TestoDelComando));
            }
        }
    }

    /// <summary>“Disinstalla” diventa “Togli la voce rimasta” quando il programma non c’è più.</summary>
    public string TestoDelComando => (SelectedProgram?.EVoceRimasta == true)
        ? Loc.T("Togli la voce rimasta", "Remove the leftover entry")
        : Loc.T("Disinstalla", "Uninstall");
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
    public bool HasLeftovers { get => _hasLeftovers; set => SetProperty(ref _hasLeftovers, value); }
    public string LeftoversTitle { get => _leftoversTitle; set => SetProperty(ref _leftoversTitle, value); }

    /// <summary>
    /// Quando sono stati cercati i residui; <c>null</c> finché non si è cercato.
    /// </summary>
    private DateTime? _residuiAlle;

    /// <summary>
    /// La riga che dice <i>quando</i> si è cercato e <i>quanto</i> si è trovato: <i>“disinstallato oggi alle 10:42 · 5 trovati”</i>.
    /// </summary>
    internal static string FraseRigaResidui(DateTime? alle, int trovati, DateTime oggi)
    {
        var trovato = trovati == 1
            ? Loc.T("1 trovato", "1 found")
            : Loc.T("{0} trovati", "{0} found", trovati);
        if (alle is null)
            return trovato;

        // The date is compared with today's date: a search done today shows the time, any other
        // day shows the date.
        var quando = alle.Value.Date == oggi.Date
            ? Loc.T("disinstallato oggi alle\u00A0{0}", "uninstalled today at\u00A0{0}", alle.Value.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate))
            : Loc.T("disinstallato il {0}", "uninstalled on {0}", alle.Value.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate));
        return quando + " · " + trovato;
    }

    /// <summary>
    /// The selected size is added only when there are leftovers, and it adds up only the rows that
    /// are ticked.
    /// </summary>
    public string RigaResidui => FraseRigaResidui(_residuiAlle, Leftovers.Count, DateTime.Now) +
        (Leftovers.Count == 0 ? "" : " · " + Loc.T("{0} scelti", "{0} selected", CleanupService.FormatBytes(Leftovers.Where(l => l.IsSelected).Sum(l => l.SizeBytes))));

    /// <inheritdoc cref="CleanupViewModel.ResiduiScelti"/>
    public int ResiduiScelti => Leftovers.Count(l => l.IsSelected);

    /// <inheritdoc cref="CleanupViewModel.StatoPerIlCoach"/>
    public StatoDellaDisinstallazionePerIlCoach StatoPerIlCoach => new(
        _letti, _allPrograms.Count, SelectedProgram?.Name ?? "", IsBusy,
        HasLeftovers ? Leftovers.Count : 0);

    /// <summary>Il testo del pulsante che rimuove i residui scelti.</summary>
    internal static string FraseRimuovi(int scelti) => scelti switch
    {
        0 => Loc.T("Rimuovi gli scelti", "Remove the chosen ones"),
        1 => Loc.T("Rimuovi l’unico scelto", "Remove the one chosen"),
        _ => Loc.T("Rimuovi i {0} scelti", "Remove the {0} chosen", scelti),
    };

    /// <summary>Come <see cref="CleanupViewModel.TestoRimuovi"/>.</summary>
    public string TestoRimuovi => FraseRimuovi(ResiduiScelti);

    /// <summary>La spunta di un residuo è cambiata: aggiorna i contatori e il pulsante di rimozione.</summary>
    private void NotificaResidui()
    {
        OnPropertyChanged(nameof(ResiduiScelti));
        OnPropertyChanged(nameof(TestoRimuovi));
        OnPropertyChanged(nameof(RigaResidui));
        removeLeftoversCommand?.NotifyCanExecuteChanged();
    }

    private RelayCommand? lasciaStareCommand;

    /// <inheritdoc cref="CleanupViewModel.LasciaStareCommand"/>
    public IRelayCommand LasciaStareCommand => lasciaStareCommand ??= new(() =>
    {
        Leftovers.Clear();
        HasLeftovers = false;
        EsitoResidui = Loc.T("Residui lasciati dove sono: non è stato tolto niente.", "Leftovers left where they are: nothing was removed.");
        NotificaResidui();
    });
    private RelayCommand? selezionaTuttiCommand;

    public IRelayCommand SelezionaTuttiIResiduiCommand => selezionaTuttiCommand ??= new(() => SpuntaTutti(true));

    private RelayCommand? deselezionaTuttiCommand;

    public IRelayCommand DeselezionaTuttiIResiduiCommand => deselezionaTuttiCommand ??= new(() => SpuntaTutti(false));

    /// <summary>Spunta o toglie tutti i residui trovati: <i>“Seleziona tutto”</i> e <i>“Deseleziona tutto”</i>.</summary>
    internal void SpuntaTutti(bool scelto)
    {
        // The list is copied first, because changing IsSelected calls NotificaResidui for each
        // row.
        foreach (var r in Leftovers.ToList())
            r.IsSelected = scelto;
        NotificaResidui();
    }

    public string FilterText
    {
        get => _filterText;
        set
        {
            if (SetProperty(ref _filterText, value))
                OnFilterTextChanged(value);
        }
    }

    public IAsyncRelayCommand LoadProgramsCommand => loadProgramsCommand ??= new(LoadProgramsAsync);
    public IAsyncRelayCommand UninstallCommand => uninstallCommand ??= new(UninstallAsync, () => SelectedProgram is not null);
    public IAsyncRelayCommand RemoveLeftoversCommand => removeLeftoversCommand ??= new(RemoveLeftoversAsync, () => ResiduiScelti > 0);

    /// <summary>La domanda e la spiegazione che si mostrano prima di disinstallare un programma.</summary>
    internal static (string Domanda, string Spiegazione) FrasiDellaConferma(InstalledProgram p)
        => FrasiDellaConferma(p, Array.Empty<string>());

    /// <remarks>
    /// Con <paramref name="aperti"/> (i suoi processi ancora aperti) la spiegazione comincia dicendo di chiuderli prima.
    /// </remarks>
    internal static (string Domanda, string Spiegazione) FrasiDellaConferma(InstalledProgram p, IReadOnlyList<string> aperti)
    {
        var domanda = Loc.T("Disinstallare {0}?", "Uninstall {0}?", p.Name);

        // Con un comando silenzioso nel registro non si apre nessuna finestra.
        var silenzioso = !p.EWebApp && !string.IsNullOrWhiteSpace(p.QuietUninstallCommand);

        var seconda = p.EWebApp
            ? Loc.T("Si apre la finestra di {0}: la web-app si toglie da lì. I suoi dati stanno nel profilo del browser.", "The {0} window opens: the web app is removed from there. Its data lives in the browser profile.", p.Browser)
            : silenzioso
                ? Loc.T("BraleTra rimuove {0} senza aprire finestre.\n\nQuando ha finito, BraleTra cerca le cartelle e le voci che il programma lascia sul disco e le mostra. Si tolgono solo se si vuole, dopo averle viste.", "BraleTra removes {0} without opening any window.\n\nWhen it's done, BraleTra looks for the folders and entries the program leaves on the disk and shows them to you. You remove them only if you want, after seeing them.", p.Name)
                : Loc.T("Si apre il programma di disinstallazione di {0}: segui le sue istruzioni.\n\nQuando ha finito, BraleTra cerca le cartelle e le voci che il programma lascia sul disco e le mostra. Si tolgono solo se si vuole, dopo averle viste.", "The {0} uninstaller opens: follow its instructions.\n\nWhen it's done, BraleTra looks for the folders and entries the program leaves on the disk and shows them to you. You remove them only if you want, after seeing them.", p.Name);

        // Un programma installato solo per l'utente corrente: si dice quale eseguibile verrà avviato.
        if (p.FromCurrentUser && !p.EWebApp)
        {
            // Only the executable is shown. If it can't be parsed, the line is left out.
            var (eseguibile, _) = UninstallerService.ParseUninstallCommand(
                UninstallerService.ComandoDiDisinstallazione(p));
            if (!string.IsNullOrWhiteSpace(eseguibile))
                seconda += "\n\n" +
                           Loc.T("Questo programma è installato solo per il tuo utente. BraleTra avvierà, come il tuo utente, il suo programma di rimozione:\n{0}", "This program is installed only for your user account. BraleTra will run its uninstaller as your user account:\n{0}", eseguibile);
        }

        // The BraleTra notice is put before the main text but after the user-account and
        // restore-point lines, which were already added at the end.
        if (p.UsatoDaBraleTra)
            seconda = ComponentiDiBraleTra.Perche + "\n\n" + seconda;

        if (UninstallerService.ServeIlPunto(p))
            seconda += "\n\n" +
                DangerGate.FraseDelPuntoPrima(Loc.T("Prima viene creato un punto di ripristino di Windows: il programma di rimozione non si annulla, il punto sì.", "First a Windows restore point is created: the uninstaller can't be undone, the restore point can."));

        // The open processes go first, before every other part including the BraleTra notice, so
        // they are read before anything else.
        if (aperti is { Count: > 0 })
            seconda = Loc.T("{0} è aperto adesso ({1}): chiudilo prima, salvando il lavoro se serve, altrimenti il suo programma di rimozione può fermarsi.", "{0} is open right now ({1}): close it first, saving your work if needed, otherwise its uninstaller may stop.", p.Name, string.Join(", ", aperti))
                    + "\n\n" + seconda;

        return (domanda, seconda);
    }

    public UninstallerViewModel(UninstallerService service)
        : this(service, voci: null)
    {
    }

    /// <param name="voci">Il giudice delle voci rimaste; senza, le voci rimaste non si riconoscono.</param>
    public UninstallerViewModel(UninstallerService service, VociRimaste? voci)
    {
        _service = service;
        _voci = voci;
        // This is started without awaiting so the constructor returns at once. LoadProgramsAsync
        // handles its own busy flag, and IsBusy also blocks a second load started while this one
        // runs.
        LoadProgramsAsync();
    }

    /// <summary>
    /// La domanda e la spiegazione prima di togliere una voce rimasta nell'elenco di Windows.
    /// </summary>
    internal static (string Domanda, string Spiegazione) FrasiDellaVoceRimasta(VoceRimasta v)
        => (
            Loc.T("Togliere la voce rimasta di {0}?", "Remove the leftover entry of {0}?", v.Nome),
            Loc.T(
                "Il programma non c’è più sul disco, ma la sua voce è rimasta nell’elenco di Windows. {0}\n\n" +
                "Prima viene fatta una copia della voce; se serve, si rimette da “Cosa è cambiato”. Nessun file viene toccato.", "The program is no longer on the disk, but its entry stayed in the Windows list. {0}\n\nA copy of the entry is made first; if needed, it can be put back from “What changed”. No file is touched.", v.Motivo));

    private async Task MostraIResiduiAsync(InstalledProgram program, string primaFrase)
    {
        Avanzamento.Passo(Loc.T("Ricerca dei residui di “{0}”…", "Looking for leftovers of “{0}”…", program.Name));

        var leftovers = await Task.Run(() => _service.ScanLeftovers(program));
        foreach (var item in leftovers)
        {
            item.SelezioneCambiata = NotificaResidui;
            Leftovers.Add(item);
        }
        // The time of the search is taken when the search ends, not when the uninstall ends.
        _residuiAlle = DateTime.Now;

        NotificaResidui();

        // The leftovers table becomes visible only when something was found. When nothing was
        // found, the sentence gives only the result.
        if (leftovers.Count == 0)
        {
            StatusText = (primaFrase + " " + Loc.T("Nessun residuo trovato.", "No leftovers found.")).Trim();
        }
        else
        {
            LeftoversTitle = Loc.T("Residui di {0}", "Leftovers of {0}", program.Name);
            HasLeftovers = true;
            StatusText = (primaFrase + " " + Loc.T("Qui sotto quello che ha lasciato: si toglie solo ciò che spunti.", "Below is what it left behind: only what you select is removed.")).Trim();
        }
        EsitoResidui = StatusText;
    }

    private readonly VociRimaste? _voci;

    /// <summary>Togliere una voce sola invece di disinstallare: il programma non c’è più, ma il suo nome resta nell’elenco di Windows. <see cref="VociRimaste.Togli"/> fa la copia e la toglie.</summary>
    private async Task TogliVoceRimastaAsync(InstalledProgram program)
    {
        // Rimasta is set in RileggiElencoAsync only when _voci exists. EVoceRimasta is assumed to
        // mean it is not null.
        var v = program.Rimasta!;
        var (domanda, spiegazione) = FrasiDellaVoceRimasta(v);
        if (!ChiediVoceRimasta(domanda, spiegazione))
            return;

        IsBusy = true;
        // The same reset as for an uninstall: the old leftovers must not stay under the new
        // result.
        HasLeftovers = false;
        EsitoResidui = "";
        Leftovers.Clear();
        try
        {
            // _voci can't be null here: UninstallAsync comes here only when _voci is not null.
            var esito = await Task.Run(() => _voci!.Togli(v));
            EsitoResidui = esito.Testo;
            if (esito.Riuscita)
            {
                Toast.Show(Loc.T("Voce rimasta tolta.", "Leftover entry removed."), ToastKind.Success);
                CureEventi.Rimisura("disinstalla");

                // Anche la voce tolta lascia le sue cose: si annota e si cercano i residui.
                StoricoDisinstallazioni.Annota(program);
                await MostraIResiduiAsync(program, esito.Testo);
            }

            await RileggiElencoAsync();
            StatusText = EsitoResidui;
        }
        catch (Exception ex)
        {
            StatusText = MessaggioDiErrore.PerLUtente("programmi", "voce rimasta", ex);
            EsitoResidui = StatusText;
        }
        finally { IsBusy = false; }
    }

    private async Task LoadProgramsAsync()
    {
        if (IsBusy)
            return;

        IsBusy = true;

        try
        {
            await RileggiElencoAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Rilegge l'elenco dei programmi installati e poi, in sottofondo, aggiunge le app dello Store.</summary>
    private async Task RileggiElencoAsync()
    {
        ElencoNonLetto = false;
        // The overlay covers only the very first read. _letti stays false until a read succeeds,
        // so after a failure the next attempt shows the overlay again.
        ElencoInLettura = !_letti;
        StatusText = "";
        // Alla prima lettura basta il velo sopra l'elenco; dopo, la barra di avanzamento.
        if (!ElencoInLettura)
            Avanzamento.Inizia(Loc.T("Lettura programmi installati…", "Reading installed programs…"), 0);

        try
        {
            // The list is read and judged off the UI thread. Each IconSource is touched here so
            // the icons load in the background and not when the list is drawn.
            var programs = await Task.Run(() =>
            {
                var letti = _service.GetInstalledPrograms();
                if (_voci is not null)
                    foreach (var p in letti)
                        p.Rimasta = _voci.Giudica(p);
                // Le icone si caricano qui, fuori dal thread dell'interfaccia.
                foreach (var p in letti)
                    _ = p.IconSource;
                return letti;
            });
            // The Store apps are merged here from ProgrammiDelloStoreInCopia, so the first list
            // already has some. The background pass below replaces them only if the set has
            // changed.
            _allPrograms = UninstallerService.UnisciStore(programs, _service.ProgrammiDelloStoreInCopia());
            _letti = true;
            AvvisaConteggi();
            RiempiElenco(Filtrati().ToList());
            AggiornaRiga();

            // This is not awaited: the registry list shows at once and the Store apps are merged
            // in later. AggiungiLoStoreAsync catches and logs its own errors, so a failure there
            // never reaches this catch.
            AggiungiLoStoreAsync(programs);
        }
        catch (Exception ex)
        {
            StatusText = MessaggioDiErrore.PerLUtente("programmi", "errore", ex);
            // A failed reload keeps the list that was already on screen. The "not read" state
            // applies only when nothing has ever been read.
            ElencoNonLetto = !_letti;
        }
        finally
        {
            ElencoInLettura = false;
            Avanzamento.Finisci();
        }
    }

    /// <remarks>
    /// Legge le app dello Store in sottofondo e rifà l'elenco solo se sono cambiate rispetto a quelle già mostrate.
    /// </remarks>
    private async Task AggiungiLoStoreAsync(List<InstalledProgram> delRegistro)
    {
        List<InstalledProgram> delloStore;
        HashSet<string> daMetterci, gia;
        try
        {
            delloStore = await Task.Run(() =>
            {
                var letti = _service.ProgrammiDelloStore(nelRumoreDiFondo: true);
                foreach (var p in letti)
                    _ = p.IconSource;
                return letti;
            });

            // L'elenco è stato riletto nel frattempo: questo giro è superato.
            var registro = _allPrograms;
            // A newer reload has replaced _allPrograms while the Store apps were being read. It
            // shares no row with the registry list this pass started from, so this pass is stale
            // and stops. An empty registry list can't be checked this way, so it goes on.
            if (registro is null
                || (!registro.Any(p => delRegistro.Contains(p)) && delRegistro.Count > 0))
            {
                return;
            }

            // Both sets key each app by package full name, or by name when there is none, ignoring
            // case. If the Store apps already shown match the ones just read, rebuilding the list
            // would only reset the view.
            daMetterci = new HashSet<string>(
                registro.Where(p => p.EAppStore).Select(p => p.PackageFullName ?? p.Name),
                StringComparer.OrdinalIgnoreCase);
            gia = new HashSet<string>(
                delloStore.Select(p => p.PackageFullName ?? p.Name),
                StringComparer.OrdinalIgnoreCase);
            if (daMetterci.SetEquals(gia))
                return;

            var scelto = SelectedProgram?.Name;
            _allPrograms = UninstallerService.UnisciStore(delRegistro, delloStore);
            AvvisaConteggi();
            RiempiElenco(Filtrati().ToList());

            // Il nome e non l'oggetto: dopo l'unione la riga è un'altra istanza.
            if (scelto is not null)
                SelectedProgram = _allPrograms.FirstOrDefault(p => p.Name == scelto) ?? SelectedProgram;
            AggiornaRiga();
        }
        catch (Exception ex)
        {
            Log.Warn("store", "le app dello Store non sono entrate in elenco: " + ex.Message);
        }
    }

    private async Task UninstallAsync()
    {
        if (SelectedProgram is null || IsBusy)
            return;

        var program = SelectedProgram;

        // Un'app dello Store non si disinstalla, si toglie il pacchetto.
        if (program.EAppStore)
        {
            await TogliAppDelloStoreAsync(program);
            return;
        }

        // Un programma che non c'è più sul disco ma la cui voce è rimasta: si toglie solo la voce.
        if (program.EVoceRimasta && _voci is not null)
        {
            await TogliVoceRimastaAsync(program);
            return;
        }

        // I processi aperti si leggono adesso, subito prima della conferma.
        var aperti = await Task.Run(() => UninstallerService.ProcessiAperti(program));
        var (domanda, spiegazione) = FrasiDellaConferma(program, aperti);
        if (!ChiediConferma(domanda, spiegazione))
        {
            return;
        }

        // The restore point is made only after the user has said yes. If it can't be made, the
        // user is asked again, and saying no at that point uninstalls nothing.
        if (UninstallerService.ServeIlPunto(program))
        {
            // IsBusy is cleared before the second question and set again below. If the user
            // cancels there, nothing is left marked as busy.
            IsBusy = true;
            Avanzamento.Inizia(Loc.T("Punto di ripristino prima di disinstallare “{0}”…", "Restore point before uninstalling “{0}”…", program.Name));
            var fatto = await Task.Run(() => UninstallerService.SondaPunto(
                Loc.T("Prima di disinstallare {0}", "Before uninstalling {0}", program.Name)));
            Avanzamento.Finisci();
            IsBusy = false;

            // Senza punto di ripristino si chiede di nuovo.
            if (!fatto && !ChiediConferma(Loc.T("Disinstallare {0} senza punto di ripristino?", "Uninstall {0} without a restore point?", program.Name),
                DangerGate.TestoSenzaPunto(DangerGate.UltimoMotivoPuntoNonCreato)))
                return;
        }

        IsBusy = true;
        // The leftovers of the previous program are cleared before starting, so they can never be
        // shown as belonging to this one.
        HasLeftovers = false;
        EsitoResidui = "";
        Leftovers.Clear();

        try
        {
            // This rule must stay the same as the one in FrasiDellaConferma, so the status line
            // matches what the confirmation promised.
            var silenzioso = !program.EWebApp
                && !string.IsNullOrWhiteSpace(program.QuietUninstallCommand);
            StatusText = program.EWebApp
                ? Loc.T("{1} chiede conferma nella sua finestra: la web-app “{0}” si toglie da lì.", "{1} asks for confirmation in its own window: the “{0}” web app is removed from there.", program.Name, program.Browser)
                : silenzioso
                    ? Loc.T("Rimozione di “{0}” in corso, senza finestre.", "Removing “{0}” now, without any window.", program.Name)
                    : Loc.T("Avvio della disinstallazione di “{0}”: le istruzioni compaiono nella finestra del disinstallatore.", "Starting the uninstall of “{0}”: the instructions appear in the uninstaller window.", program.Name);
            Avanzamento.Inizia(program.EWebApp
                    ? Loc.T("Rimozione della web-app “{0}”: segui la finestra di {1}.", "Removing the “{0}” web app: follow the {1} window.", program.Name, program.Browser)
                : silenzioso
                    ? Loc.T("Rimozione di “{0}” in corso, senza finestre…", "Removing “{0}” now, without any window…", program.Name)
                    : Loc.T("Disinstallazione di “{0}” in corso: segui la finestra del disinstallatore.", "Uninstalling “{0}”: follow the uninstaller window.", program.Name), 0);

            var esito = await _service.AvviaDisinstallazioneAsync(program);
            // Any result other than Avviata ends the flow here: there is no wait, no leftover
            // search and no reload.
            if (esito != UninstallerService.EsitoDisinstallazione.Avviata)
            {
                StatusText = UninstallerService.SpiegaEsito(esito, program.Name, _service.UltimoCodice, UninstallerService.ProcessiAperti(program));
                EsitoResidui = StatusText;
                return;
            }

            // Senza aspettare, la ricerca dei residui guarderebbe il sistema mentre il
            // programma di rimozione lo sta ancora cambiando. Un tempo stimato non
            // basta: alcuni disinstallatori durano minuti e alcuni non finiscono mai.
            var finito = await _service.AttendiFineDisinstallazioneAsync(program,
                secondi => Avanzamento.Passo(Loc.T("In attesa che la disinstallazione di “{0}” finisca… ({1} s)", "Waiting for “{0}” to finish uninstalling… ({1} s)", program.Name, secondi)), 180);

            if (!finito)
            {
                var rimasti = UninstallerService.ProcessiAperti(program);

                // The specific explanation is used when processes are still open or the exit code
                // is neither null, 0 nor -1. Otherwise the text simply says the program still
                // looks installed or the uninstall was canceled.
                StatusText = rimasti.Count > 0 || _service.UltimoCodice
                    is not (null or 0 or -1)
                    ? UninstallerService.SpiegaEsito(UninstallerService.EsitoDisinstallazione.SembraNonRimosso, program.Name, _service.UltimoCodice, rimasti)
                    : Loc.T("“{0}” risulta ancora installato: la disinstallazione non è arrivata in fondo, oppure è stata annullata. Niente residui da cercare.", "“{0}” still appears to be installed: the uninstall didn't finish, or it was canceled. No leftovers to look for.", program.Name);
                EsitoResidui = StatusText;
                // RileggiElencoAsync clears StatusText, so the message is kept in EsitoResidui and
                // put back after the reload. The same pattern is used after every reload in this
                // file.
                await RileggiElencoAsync();
                StatusText = EsitoResidui;
                return;
            }

            // Una web-app non lascia residui da cercare: i suoi dati stanno nel profilo del browser.
            if (program.EWebApp)
            {
                StatusText = Loc.T("Web-app “{0}” tolta da {1}. Niente residui da cercare: i suoi dati stavano nel profilo del browser.", "“{0}” web app removed by {1}. No leftovers to look for: its data lived in the browser profile.", program.Name, program.Browser);
                EsitoResidui = StatusText;
                Toast.Show(Loc.T("Web-app tolta.", "Web app removed."), ToastKind.Success);
                await RileggiElencoAsync();
                StatusText = EsitoResidui;
                return;
            }

            StoricoDisinstallazioni.Annota(program);
            StatusText = Loc.T("Disinstallazione completata. Ricerca dei file e delle voci di registro rimasti…", "Uninstall completed. Looking for leftover files and registry entries…");
            Toast.Show(Loc.T("Disinstallazione completata.", "Uninstall completed."), ToastKind.Success);

            // Il codice di uscita del programma di rimozione dice se chiede il riavvio.
            var riavvio = UninstallerService.ChiedeIlRiavvio(_service.UltimoCodice);
            await MostraIResiduiAsync(program, Loc.T("“{0}” disinstallato.", "“{0}” uninstalled.", program.Name) + (riavvio
                        ? " " + Loc.T("Per finire, il programma di rimozione chiede di riavviare il computer: alcuni file si tolgono solo al riavvio.", "To finish, the uninstaller asks to restart the computer: some files are removed only at restart.")
                        : ""));

            await RileggiElencoAsync();
            StatusText = EsitoResidui;
        }
        catch (Exception ex)
        {
            StatusText = MessaggioDiErrore.PerLUtente("programmi", "errore", ex);
            EsitoResidui = StatusText;
        }
        finally
        {
            Avanzamento.Finisci();
            IsBusy = false;
        }
    }

    private async Task RemoveLeftoversAsync()
    {
        if (IsBusy || Leftovers.Count == 0)
            return;

        // Gli esiti si confrontano con la tabella com'era prima della rimozione.
        var snapshot = Leftovers.ToList();
        var scelti = snapshot.Count(l => l.IsSelected);
        if (scelti == 0)
            return;

        // The count in the confirmation is the number of selected rows in the snapshot, so it
        // matches exactly what is passed to RemoveLeftovers.
        if (!DangerGate.Confirm(Loc.T("Togliere i residui scelti?", "Remove the chosen leftovers?"), QuarantenaResidui.FraseDiConferma(scelti), annullabile: true, testoSi: Loc.T("Rimuovi i residui", "Remove the leftovers")))
            return;

        IsBusy = true;

        try
        {
            var tolti = new List<UninstallLeftover>();
            var (eliminati, reclamato) = await Task.Run(()
                => _service.RemoveLeftovers(snapshot, tolti));
            StatusText = FraseDeiResidui(scelti, eliminati, reclamato);
            if (eliminati > 0)
            {
                CureEventi.Rimisura("disinstalla");
            }

            EsitoResidui = StatusText;
            // The table is rebuilt from the snapshot, not from what is on screen now.
            var resto = RestanoInTabella(snapshot, tolti);
            Leftovers.Clear();
            foreach (var l in resto)
                Leftovers.Add(l);
            HasLeftovers = Leftovers.Count > 0;
            NotificaResidui();
        }
        catch (Exception ex)
        {
            StatusText = EsitoResidui = MessaggioDiErrore.PerLUtente("programmi", "errore", ex);
        }
        finally { IsBusy = false; }
    }

    /// <summary>Le voci che restano nella tabella dopo <see cref="UninstallerService.RemoveLeftovers"/>: tutte quelle non tolte.</summary>
    internal static List<UninstallLeftover> RestanoInTabella(IEnumerable<UninstallLeftover> elenco,
        ICollection<UninstallLeftover> tolti) => elenco.Where(r => !tolti.Contains(r)).ToList();

    /// <summary>La frase sull'esito della rimozione dei residui; la forma comune sta in <see cref="Risoluzioni.QuarantenaResidui.FraseDeiResidui"/>.</summary>
    internal static string FraseDeiResidui(int scelti, int tolti, long byteMessiDaParte) => QuarantenaResidui.FraseDeiResidui(scelti, tolti, byteMessiDaParte);

    /// <summary>Toglie un'app dello Store per l'utente corrente; un esito sfavorevole riporta il motivo scritto da Windows.</summary>
    private async Task TogliAppDelloStoreAsync(InstalledProgram program)
    {
        if (!DangerGate.Confirm(Loc.T("Togliere l'app dello Store?", "Remove the Store app?"),
            Loc.T("“{0}” verrà tolta per questo utente di Windows. Si potrà reinstallare dal Microsoft Store; i suoi dati salvati dentro l'app andranno persi.", "“{0}” will be removed for this Windows user. It can be installed again from the Microsoft Store; its data saved inside the app will be lost.", program.Name), false,
            testoSi: Loc.T("Togli l'app", "Remove the app"), "", false, true))
        {
            StatusText = Loc.T("Rimozione di “{0}” annullata: non è stato tolto niente.", "Removal of “{0}” was canceled: nothing was removed.", program.Name);
            return;
        }

        IsBusy = true;
        HasLeftovers = false;
        EsitoResidui = "";
        Leftovers.Clear();
        try
        {
            StatusText = Loc.T("Rimozione dell'app dello Store “{0}” in corso…", "Removing the Store app “{0}”…", program.Name);
            Avanzamento.Inizia(StatusText);

            var errore = "";
            var fatto = await Task.Run(() => _service.RimuoviAppDelloStore(program, out errore));
            if (fatto)
            {
                StatusText = Loc.T("App dello Store “{0}” tolta. Niente residui da cercare: Windows toglie il pacchetto intero.", "Store app “{0}” removed. No leftovers to look for: Windows removes the whole package.", program.Name);
                EsitoResidui = StatusText;
                Toast.Show(Loc.T("App dello Store tolta.", "Store app removed."), ToastKind.Success);

                CureEventi.Rimisura("disinstalla");
            }
            else
            {
                StatusText = Loc.T("“{0}” non è stata tolta. Windows dice: {1}. Si può provare da Impostazioni di Windows, App installate.", "“{0}” wasn't removed. Windows says: {1}. It can be tried from Windows Settings, Installed apps.", program.Name, string.IsNullOrWhiteSpace(errore) ? Loc.T("niente", "nothing") : errore);
                EsitoResidui = StatusText;
            }

            await RileggiElencoAsync();
            StatusText = EsitoResidui;
        }
        catch (Exception ex)
        {
            StatusText = MessaggioDiErrore.PerLUtente("programmi", "errore", ex);
            EsitoResidui = StatusText;
        }
        finally
        {
            Avanzamento.Finisci();
            IsBusy = false;
        }
    }

    /// <summary>
    /// Cosa entra in elenco nella <see cref="Sezione"/> aperta: i programmi della sezione e, con un filtro, quelli il cui nome o produttore lo contiene.
    /// </summary>
    private IEnumerable<InstalledProgram> Filtrati()
    {
        // Section first, then the filter. The filter is matched, ignoring case, on the name or on
        // the visible publisher, and a filter of only spaces counts as none.
        IEnumerable<InstalledProgram> perSezione = _allPrograms.Where(p => SezioneDi(p) == Sezione);

        var cerca = FilterText;
        return string.IsNullOrWhiteSpace(cerca)
            ? perSezione
            : perSezione.Where(p => p.Name.Contains(cerca, StringComparison.OrdinalIgnoreCase)
                || p.ProduttoreVisibile.Contains(cerca, StringComparison.OrdinalIgnoreCase));
    }

    public const int SezioneProgrammi = 0, SezioneStore = 1, SezioneDiWindows = 2;
    private int _sezione;

    /// <summary>
    /// La sezione di una riga: le app di Windows in una, quelle dello Store in un'altra e il resto dei programmi nella prima.
    /// </summary>
    internal static int SezioneDi(InstalledProgram p)
        => p.EDiWindows ? SezioneDiWindows : p.EAppStore ? SezioneStore : SezioneProgrammi;

    /// <summary>Quanti programmi stanno nella sezione dei programmi.</summary>
    public int ContoProgrammi => _allPrograms.Count(p => SezioneDi(p) == SezioneProgrammi);
    /// <summary>Quante app stanno nella sezione dello Store.</summary>
    public int ContoStore => _allPrograms.Count(p => SezioneDi(p) == SezioneStore);
    /// <summary>Quanti programmi stanno nella sezione delle app di Windows.</summary>
    public int ContoWindows => _allPrograms.Count(p => SezioneDi(p) == SezioneDiWindows);
    /// <summary>I programmi normali più le app dello Store.</summary>
    public int ContoUtente => ContoProgrammi + ContoStore;

    /// <summary>Vero durante la prima lettura dell'elenco.</summary>
    public bool ElencoInLettura { get => _elencoInLettura; private set { if (SetProperty(ref _elencoInLettura, value)) OnPropertyChanged(nameof(ElencoVuoto)); } }
    /// <summary>Vero quando la lettura non è riuscita e non c'è ancora un elenco.</summary>
    public bool ElencoNonLetto { get => _elencoNonLetto; private set { if (SetProperty(ref _elencoNonLetto, value)) OnPropertyChanged(nameof(ElencoVuoto)); } }
    private bool _elencoInLettura, _elencoNonLetto;
    /// <summary>
    /// The list counts as empty only after a successful read, so the empty message never shows
    /// during the first read or after a failed one.
    /// </summary>
    public bool ElencoVuoto => _letti && Programs.Count == 0;
    private bool _letti;

    /// <summary>
    /// La spiegazione mostrata al posto dell'elenco vuoto.
    /// </summary>
    public string SpiegazioneVuoto => FraseVuoto(Sezione, FilterText);

    /// <summary>
    /// Perché l'elenco è vuoto: per il filtro, oppure perché la sezione aperta non ha programmi.
    /// </summary>
    internal static string FraseVuoto(int sezione, string filtro)
    {
        if (!string.IsNullOrWhiteSpace(filtro))
            return Loc.T("Nessun programma di questa sezione contiene “{0}”. Svuota la ricerca per vederli tutti.", "No program in this section contains “{0}”. Clear the search to see them all.", filtro.Trim());

        return sezione switch
        {
            SezioneStore =>
                Loc.T("Qui compaiono le app dello Store che hai installato tu. Quelle di Microsoft stanno in “Windows e Microsoft”.", "The Store apps you installed appear here. Microsoft's ones are in “Windows and Microsoft”."),
            SezioneDiWindows =>
                Loc.T("Windows non elenca componenti o programmi di Microsoft da togliere.", "Windows lists no components or Microsoft programs to remove."),
            _ =>
                Loc.T("Windows non elenca altri programmi installati: quelli che ci sono stanno nelle altre due sezioni.", "Windows lists no other installed programs: the ones there are sit in the other two sections."),
        };
    }

    /// <summary>
    /// Il numero da mostrare su un pulsante; vuoto prima della prima lettura, per non fingere di sapere quanti sono.
    /// </summary>
    internal static string Contatore(int quanti, bool letti) => letti ? quanti.ToString() : "";

    public string ContatoreProgrammi => Contatore(ContoProgrammi, _letti);
    public string ContatoreStore => Contatore(ContoStore, _letti);
    public string ContatoreWindows => Contatore(ContoWindows, _letti);

    private int ContoDellaSezione(int sezione) => sezione switch
    {
        SezioneStore => ContoStore,
        SezioneDiWindows => ContoWindows,
        _ => ContoProgrammi,
    };

    private void AvvisaConteggi()
    {
        foreach (var nome in new[] { nameof(ContoProgrammi), nameof(ContoStore), nameof(ContoWindows), nameof(ContoUtente), nameof(ContatoreProgrammi), nameof(ContatoreStore), nameof(ContatoreWindows) })
            OnPropertyChanged(nome);
    }

    public int Sezione
    {
        get => _sezione;
        set
        {
            if (!SetProperty(ref _sezione, value))
                return;

            OnPropertyChanged(nameof(SezioneWindows));
            // Il programma aperto non c'è nella sezione nuova.
            SelectedProgram = null;
            RiempiElenco(Filtrati().ToList());
            AggiornaRiga();
        }
    }

    /// <summary>Vero quando è aperta la sezione delle app di Windows.</summary>
    public bool SezioneWindows
    {
        get => _sezione == SezioneDiWindows;
        // Setting this to false always goes to the programs section, even if the Store section was
        // open.
        set => Sezione = value ? SezioneDiWindows : SezioneProgrammi;
    }

    private void AggiornaRiga()
    {
        AggiornaRiepilogo();
        StatusText = Programs.Count > 0
            ? Loc.T("Scegli un programma dall'elenco, poi “Disinstalla”.", "Choose a program from the list, then “Uninstall”.")
            : "";
    }

    private void OnFilterTextChanged(string value)
    {
        RiempiElenco(Filtrati().ToList());
        AggiornaRiga();
    }

    // Sostituibile per i test: chiede conferma prima di disinstallare.
    internal static Func<string, string, bool> ChiediConferma { get; set; } = (domanda, spiegazione) => new Helpers.ConfirmDialog(
        domanda, spiegazione, true,
        testoSi: Loc.T("Disinstalla", "Uninstall"),
        testoNo: Loc.T("Annulla", "Cancel"))
    { Owner = System.Windows.Application.Current?.MainWindow }.ShowDialog() == true;

    /// <summary>Chiede conferma prima di togliere una voce rimasta; sostituibile per i test.</summary>
    internal static Func<string, string, bool> ChiediVoceRimasta { get; set; } = (domanda, spiegazione) => new Helpers.ConfirmDialog(
        domanda, spiegazione, true,
        testoSi: Loc.T("Togli la voce", "Remove the entry"),
        testoNo: Loc.T("Annulla", "Cancel"))
    { Owner = System.Windows.Application.Current?.MainWindow }.ShowDialog() == true;
}
