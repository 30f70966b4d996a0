/*
 * Adds the Windows-repairs half of the page: repair cards whose keys point into a catalog and run
 * through an engine, the system-protection warning, and leftover entries of removed programs. The
 * four-argument constructor chains to the single-argument one and then reads the firewall state on
 * a background task to hide the firewall card. PrimaLetturaAsync runs once, reads the protection
 * and the leftover entries, starts the orphan scan, and then hooks AggiornamentoDopoCura so the
 * page rereads after each cure. AvviaAsync resolves a card to a catalog entry, applies it through
 * the engine with progress sent to Avanzamento, and writes the outcome back onto the card. It
 * shares IsBusy and Avanzamento with the other part.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

/// <summary>
/// La pagina "Riparazioni di Windows": le riparazioni che si avviano da qui,
/// le voci rimaste dei programmi tolti e la protezione di base.
/// </summary>
public partial class AdvancedToolsViewModel
{
    /// <summary>
    /// These stay null when only the single-argument constructor runs; AvviaAsync and the
    /// leftover-entry methods check for that.
    /// </summary>
    private readonly CatalogoRisoluzioni _catalogo;
    private readonly MotoreRisoluzioni _motore;
    private readonly VociRimaste _voci;
    private AsyncRelayCommand<RiparazioneProfonda> _avvia;
    private bool _protezioneSpenta;
    private AsyncRelayCommand<VoceRimasta> _togliVoce;
    /// <summary>
    /// Kept so the after-cure hook is created only once for this instance.
    /// </summary>
    private AggiornamentoDopoCura.Ascoltatore<AdvancedToolsViewModel> _aggancio;
    /// <summary>
    /// Makes PrimaLetturaAsync a one-shot; later reloads go through RileggiAsync.
    /// </summary>
    private bool _lettaUnaVolta;
    /// <summary>
    /// Starts at 1, the middle entry of ChiaviIntegrita.
    /// </summary>
    private int _modoIntegrita = 1;

    /// <summary>
    /// The chained constructor runs first, so the drive list is already filled when these fields
    /// are set.
    /// </summary>
    public AdvancedToolsViewModel(AdvancedToolsService service, CatalogoRisoluzioni catalogo,
                                  MotoreRisoluzioni motore, VociRimaste voci) : this(service)
    {
        _catalogo = catalogo;
        _motore = motore;
        // Fire-and-forget: a failure to read the firewall is only logged as a warning, and the
        // card's visibility then keeps its previous value.
        Task.Run(() =>
        {
            try
            {
                NascondiCioCheGestisconoAltri(ProtezioneDiBase.LeggiFirewall(true));
            }
            catch (Exception ex)
            {
                Log.Warn("manutenzione", "firewall non letto: " + ex.Message);
            }
        });
        // Assigned after the firewall task starts; that task does not use it.
        _voci = voci;
    }

    // Le altre riparazioni, ciascuna con la sua scheda.
    public System.Collections.Generic.IReadOnlyList<RiparazioneProfonda> AltriRimedi { get; } = new RiparazioneProfonda[]
    {
        new("rete.dns-svuota",     "Globe24",
            Loc.T("Memoria dei nomi dei siti", "Site name cache"),
            Loc.T("Un sito non si apre più, o si apre quello sbagliato, mentre gli altri funzionano.",
                  "One site no longer opens, or the wrong one opens, while the others work."),
            Loc.T("Svuota", "Flush")),
        new("store.riregistra",    "Apps24",
            Loc.T("Store di Microsoft che non si apre", "Microsoft Store that won't open"),
            Loc.T("Lo Store non si apre o si chiude subito. Le app installate restano come sono.",
                  "The Store doesn't open or closes right away. Installed apps stay as they are."),
            Loc.T("Registra di nuovo", "Re-register")),
        new("disco.controllo",     "HardDrive20",
            Loc.T("Controllo del disco, in sola lettura", "Drive check, read-only"),
            Loc.T("Dice se Windows trova errori sul suo disco. Non corregge niente e non riavvia.",
                  "Tells whether Windows finds errors on its drive. It fixes nothing and doesn't restart."),
            Loc.T("Controlla", "Check")),
        new("energia.rapporto",    "Flash24",
            Loc.T("Rapporto energia di Windows", "Windows energy report"),
            Loc.T("Il computer non va in sospensione o la batteria dura poco: dice chi lo impedisce. Legge soltanto.",
                  "The computer won't sleep or the battery runs out fast: it says what's responsible. It only reads."),
            Loc.T("Crea il rapporto", "Create the report")),
        new("sistema.avvio-rapido-spegni", "Power24",
            Loc.T("Avvio rapido", "Fast startup"),
            Loc.T("Un difetto resta anche dopo aver spento e riacceso: con l'avvio rapido Windows non si spegne davvero. Si annulla.",
                  "A glitch remains even after turning off and on: with fast startup Windows doesn't really shut down. Can be undone."),
            Loc.T("Spegni", "Turn off")),
        new("spazio.ibernazione",    "Storage24",
            Loc.T("File dell'ibernazione", "Hibernation file"),
            Loc.T("Libera i GB che Windows tiene per l'ibernazione. Sui portatili conviene lasciarla. Si annulla.",
                  "Frees the GB Windows keeps for hibernation. On laptops it's best left on. Can be undone."),
            Loc.T("Spegni", "Turn off")),
        // La voce si vede solo a chi nessun programma di sicurezza ha già messo
        // le mani sul firewall (<see cref="NascondiCioCheGestisconoAltri"/>).
        new("firewall.predefinito",  "Shield24",
            Loc.T("Regole del firewall di Windows", "Windows firewall rules"),
            Loc.T("Un programma non si collega più per una regola sbagliata. Le regole di adesso vengono salvate. Si annulla.",
                  "A program no longer connects because of a wrong rule. The current rules are saved. Can be undone."),
            Loc.T("Riporta alle predefinite", "Back to defaults")),
        new("avvio.windows-ripara", "Wrench24",
            Loc.T("Avvio di Windows", "Windows startup"),
            Loc.T("Windows parte sempre in modalità provvisoria, non si ripara più da solo o manca dal menu di avvio. Prima salva una copia. Si annulla.",
                  "Windows always starts in safe mode, no longer repairs itself or is missing from the boot menu. It saves a copy first. Can be undone."),
            Loc.T("Controlla", "Check")),
    };

    /// <summary>
    /// Le tre integrità, scelte con <see cref="ModoIntegrita"/>: le chiavi sono
    /// quelle del catalogo.
    /// </summary>
    public static readonly string[] ChiaviIntegrita = { "integrita.sfc", "integrita.ripara", "integrita.procedura" };

    /// <summary>
    /// Tutto ciò che il catalogo deve contenere perché questa pagina possa
    /// avviare le sue riparazioni.
    /// </summary>
    public static readonly string[] ChiaviDellaPagina =
        ChiaviIntegrita.Concat(new[]
        {
            "windows-update.ripristina", "rete.profondo", "disco.verifica", "antivirus.scansiona",
            "video.reset", "prestazioni.rapporto", "caratteri.cache",
            "rete.dns-svuota",     "store.riregistra",    "disco.controllo",
            "sistema.avvio-rapido-spegni", "spazio.ibernazione", "firewall.predefinito",
            "energia.rapporto",    "avvio.windows-ripara",
        }).ToArray();

    /// <summary>
    /// Its own key is not used when the card is run: AvviaAsync recognises this instance by
    /// reference and uses the key for the chosen integrity mode instead.
    /// </summary>
    public RiparazioneProfonda FileDiWindows { get; } = new("integrita.ripara");
    public RiparazioneProfonda WindowsUpdate { get; } = new("windows-update.ripristina");
    public RiparazioneProfonda ReteProfonda { get; } = new("rete.profondo");
    public RiparazioneProfonda VerificaDisco { get; } = new("disco.verifica");
    public RiparazioneProfonda ScansioneAntivirus { get; } = new("antivirus.scansiona");
    public RiparazioneProfonda ResetGrafico { get; } = new("video.reset");
    public RiparazioneProfonda ReportPrestazioni { get; } = new("prestazioni.rapporto");
    public RiparazioneProfonda CacheDeiCaratteri { get; } = new("caratteri.cache");
    /// <summary>
    /// Refilled in place rather than replaced, so the ordering built on it stays attached.
    /// </summary>
    public ObservableCollection<VoceRimasta> VociRimasteTrovate { get; } = new();
    private string _esitoVoci = "";

    /// <summary>La scelta fra le tre integrità (0-2), indice di <see cref="ChiaviIntegrita"/>.</summary>
    public int ModoIntegrita
    {
        get => _modoIntegrita;
        set
        {
            // Clamped to the range 0-2: 5 becomes 2 and -1 becomes 0. The three option flags are
            // raised only when the value actually changes.
            if (SetProperty(ref _modoIntegrita, Math.Max(0, Math.Min(2, value))))
            {
                OnPropertyChanged(nameof(IntegritaVeloce));
                OnPropertyChanged(nameof(IntegritaRipara));
                OnPropertyChanged(nameof(IntegritaCompleta));
            }
        }
    }

    /// <summary>
    /// The setters ignore false, so an option being unchecked never changes the mode; only the
    /// option being checked sets it.
    /// </summary>
    public bool IntegritaVeloce { get => _modoIntegrita == 0; set { if (value) ModoIntegrita = 0; } }
    public bool IntegritaRipara { get => _modoIntegrita == 1; set { if (value) ModoIntegrita = 1; } }
    public bool IntegritaCompleta { get => _modoIntegrita == 2; set { if (value) ModoIntegrita = 2; } }

    /// <summary>
    /// L'esito della rimozione di una voce rimasta, accanto alla voce che si è
    /// toccata.
    /// </summary>
    public string EsitoVoci
    {
        get => _esitoVoci;
        // HaEsitoVoci depends on this text, so it is raised whenever the text changes.
        private set { if (SetProperty(ref _esitoVoci, value)) OnPropertyChanged(nameof(HaEsitoVoci)); }
    }
    public bool HaEsitoVoci => _esitoVoci.Length > 0;

    /// <summary>
    /// Nasconde la riparazione del firewall quando un altro programma di
    /// sicurezza lo gestisce.
    /// </summary>
    public void NascondiCioCheGestisconoAltri(FattiFirewall firewall)
    {
        // Only the card keyed "firewall.predefinito" is touched; every other card keeps its
        // visibility.
        bool visibile = !ProtezioneDiBase.GestitoDaUnAltroProgramma(firewall);
        foreach (var riga in AltriRimedi)
        {
            if (riga.Chiave == "firewall.predefinito") riga.Visibile = visibile;
        }
    }

    /// <summary>
    /// Vero quando la protezione del sistema risulta spenta ed è da segnalare.
    /// </summary>
    public bool ProtezioneSpenta
    {
        get => _protezioneSpenta;
        private set => SetProperty(ref _protezioneSpenta, value);
    }

    /// <summary>
    /// Any exception leaves the verdict null, which keeps the warning off.
    /// </summary>
    public async Task LeggiLaProtezioneAsync()
    {
        VerdettoRipristino ripristino;
        try
        {
            ripristino = await Task.Run(() =>
                StatoDelRipristino.Blocco(StatoDelRipristino.MisuraLeggera(), DateTime.Now));
        }
        catch
        {
            ripristino = null;
        }

        // True only when the verdict exists, its state is "spenta" and it is flagged to report.
        ProtezioneSpenta = ripristino is not null
            && ripristino.Stato == "spenta"
            && ripristino.DaSegnalare;
    }

    public async Task LeggiLeVociRimasteAsync()
    {
        // Without the service there is nothing to read, and the list is left as it is.
        if (_voci is null) return;
        var trovate = await Task.Run(() => _voci.Trova());
        // Cleared only after the background search returns, so the old list stays visible during
        // it. An exception from Trova reaches the caller with the list untouched.
        VociRimasteTrovate.Clear();
        foreach (var v in trovate) VociRimasteTrovate.Add(v);
        // Raised by hand because HaVociRimaste is computed from the count.
        OnPropertyChanged(nameof(HaVociRimaste));

    }

    public bool HaVociRimaste => VociRimasteTrovate.Count > 0;

    private OrdineElenco _ordineVociRimaste;
    /// <summary>Per nome o per produttore.</summary>
    public OrdineElenco OrdineVociRimaste =>
        _ordineVociRimaste ??= CreaOrdineVociRimaste();

    /// <summary>
    /// Built on the first read, sorted by name by default, with the name used as the row title.
    /// </summary>
    private OrdineElenco CreaOrdineVociRimaste()
    {
        var ordine = new OrdineElenco("voci-rimaste", new ColonnaOrdine[]
        {
            ColonnaOrdine.Di<VoceRimasta>("nome", "Nome", "Name", x => x.Nome, false),
            ColonnaOrdine.Di<VoceRimasta>("produttore", "Produttore", "Publisher", x => x.Produttore, false),
        }, "nome", o => (o as VoceRimasta)?.Nome, true);
        ordine.Applica(VociRimasteTrovate);
        return ordine;
    }

    /// <summary>Toglie una voce rimasta dopo averlo chiesto all'utente, poi rilegge l'elenco.</summary>
    public IAsyncRelayCommand<VoceRimasta> TogliVoceCommand =>
        _togliVoce ??= new AsyncRelayCommand<VoceRimasta>(async v =>
        {
            // Returns silently on a null entry, a missing service or a busy page, and it does not
            // start Avanzamento.
            if (v is null || _voci is null || IsBusy) return;
            var (titolo, testo) = UninstallerViewModel.FrasiDellaVoceRimasta(v);
            // Nothing happens unless the user confirms the dialog built from the entry's title and
            // text.
            if (!UninstallerViewModel.ChiediVoceRimasta(titolo, testo)) return;
            IsBusy = true;
            try
            {
                var esito = await Task.Run(() => _voci.Togli(v));
                EsitoVoci = esito.Testo;
                // Rereads the list so that it reflects what the service now finds rather than a
                // local removal.
                await LeggiLeVociRimasteAsync();
            }
            catch (Exception ex)
            {
                EsitoVoci = MessaggioDiErrore.PerLUtente("strumenti", "voce rimasta", ex);
            }
            finally
            {
                IsBusy = false;
            }
        });

    /// <summary>
    /// Alla prima apertura: la protezione, le voci rimaste e poi i residui; in
    /// seguito la pagina si rilegge dopo ogni cura.
    /// </summary>
    public async Task PrimaLetturaAsync()
    {
        if (_lettaUnaVolta) return;
        _lettaUnaVolta = true;

        // Protection and leftover entries are read in order, and both finish before the scan
        // starts.
        await LeggiLaProtezioneAsync();
        await LeggiLeVociRimasteAsync();
        // Solo se non sta girando già una ricerca.
        if (!IsBusy) await ScanOrphansCommand.ExecuteAsync(null);

        // Created once. The callback rereads the page and rescans leftovers only when some cure
        // key touches "spazio".
        _aggancio ??= AggiornamentoDopoCura.Aggancia(
            "riparazioni", this,
            vm => vm.IsBusy,
            async (vm, cure) =>
            {
                // I residui si rileggono solo dopo una cura che tocca lo spazio.
                bool ripristino = cure.Any(c => AggiornamentoDopoCura.Tocca(c.Chiave, "spazio"));
                await vm.RileggiAsync(ripristino);
            });
    }

    public async Task RileggiAsync(bool ancheIResidui)
    {
        await LeggiLaProtezioneAsync();
        await LeggiLeVociRimasteAsync();
        // The rescan runs only when asked for and when no other operation holds the gate.
        if (ancheIResidui && !IsBusy) await ScanOrphansCommand.ExecuteAsync(null);
    }

    private string _cercatiAlle = "";
    /// <summary>
    /// Dice quando l'elenco che si sta guardando è stato cercato.
    /// </summary>
    public string CercatiAlle
    {
        get => _cercatiAlle;
        private set => SetProperty(ref _cercatiAlle, value);
    }

    /// <summary>
    /// Records the local time in hour:minute form; it is called by the scan just before the results
    /// appear.
    /// </summary>
    internal void SegnaCercatiAdesso()
    {
        CercatiAlle = Loc.T("Cercati alle {0}", "Searched at {0}",
            DateTime.Now.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate));
    }

    // ----------------------------------------------------------------
    // Le riparazioni della pagina: si fanno da qui.
    // ----------------------------------------------------------------

    public IAsyncRelayCommand<RiparazioneProfonda> AvviaCommand =>
        _avvia ??= new AsyncRelayCommand<RiparazioneProfonda>(AvviaAsync);

    /// <summary>
    /// A null card is ignored, and a busy page shows a toast. A missing service or a key not found
    /// in the catalog writes a negative outcome on the card without running anything.
    /// </summary>
    private async Task AvviaAsync(RiparazioneProfonda r)
    {
        if (r is null) return;
        if (IsBusy) { Toast.Show(FraseOccupata, ToastKind.Info); return; }
        if (_catalogo is null || _motore is null)
        {
            r.Esito = Loc.T("Questa riparazione non è disponibile da qui.",
                            "This repair isn't available from here.");
            r.EsitoNegativo = true;
            return;
        }

        // Per i file di Windows la chiave dipende dall'integrità scelta.
        var chiave = ReferenceEquals(r, FileDiWindows) ? ChiaviIntegrita[_modoIntegrita] : r.Chiave;
        // For FileDiWindows the key comes from _modoIntegrita; for every other card it is the
        // card's own key.
        var cura = _catalogo.Trova(chiave);
        if (cura is null)
        {
            r.Esito = Loc.T("Questa riparazione non è disponibile da qui.",
                            "This repair isn't available from here.");
            r.EsitoNegativo = true;
            return;
        }

        // From here the gate, the card's in-progress flag and the progress bar are held until the
        // finally block.
        IsBusy = true;
        r.InCorso = true;
        r.Esito = "";
        Avanzamento.Inizia(cura.Titolo + "…");
        try
        {
            // Each step text from the engine is forwarded to the progress bar.
            var esito = await _motore.Applica(cura, testo => Avanzamento.Passo(testo));
            // A "nothing" result returns early and still passes through finally. The card shows
            // text only if the engine supplied some, and then marks it negative.
            if (esito.Stato == StatoEsito.Nessuna)
            {
                // Niente da fare: si scrive qualcosa solo se il motore ha un testo.
                if (esito.Testo.Length > 0) { r.Esito = esito.Testo; r.EsitoNegativo = true; }
                return;
            }
            r.Esito = esito.Testo;
            // The card is marked negative whenever the engine reports the cure as not successful.
            r.EsitoNegativo = !esito.Riuscita;
        }
        catch (Exception ex)
        {
            // An exception becomes a user message titled after the cure and is always marked
            // negative.
            r.Esito = MessaggioDiErrore.PerLUtente("strumenti", cura.Titolo, ex);
            r.EsitoNegativo = true;
        }
        finally
        {
            // Releases the progress bar, the card and the gate on every path.
            Avanzamento.Finisci();
            r.InCorso = false;
            IsBusy = false;
        }
    }
}
