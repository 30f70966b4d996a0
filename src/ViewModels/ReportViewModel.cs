using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BraleTra.Helpers;
using BraleTra.Models;
using BraleTra.Services;
using BraleTra.Services.Recupero;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;

namespace BraleTra.ViewModels;

public class ReportViewModel : ObservableObject
{
    private readonly ReportService _reportService;
    private readonly HardwareMonitorService _monitor;
    private readonly HtmlToPdfService _pdf;
    private readonly DashboardCacheService _cache;
    // Per le pillole dei rapporti salvati: avvio e spazio libero dal Diario, il modello
    // del disco dallo storico SMART, la CPU e la pulizia dalla cache della dashboard.
    private readonly DiarioService _diario;
    private readonly SmartHistoryService _smart;
    private readonly RiepilogoFamigliaService? _famiglia;

    public Avanzamento Avanzamento { get; }

    public ReportViewModel(
        ReportService reportService,
        HardwareMonitorService monitor,
        HtmlToPdfService pdf,
        DashboardCacheService cache,
        DiarioService diario,
        SmartHistoryService smart,
        RiepilogoFamigliaService? famiglia = null)
    {
        // Ties the shared progress indicator to IsBusy and StatusText by name, so those two
        // properties must keep raising change notifications for it to follow the report's
        // progress.
        Avanzamento = AvanzamentoDaStato.Segui(
            this, nameof(IsBusy), nameof(StatusText),
            Loc.T("Preparazione del report", "Preparing the report"));
        _reportService = reportService;
        _monitor = monitor;
        _pdf = pdf;
        _cache = cache;
        _diario = diario;
        _smart = smart;
        _famiglia = famiglia;
        Ordine = new OrdineElenco("report", [
            ColonnaOrdine.Di<VoceReport>("nome", "Nome", "Name", r => r.Nome, false),
            ColonnaOrdine.Di<VoceReport>("tipo", "Tipo", "Type", r => r.TipoText, false),
            // Quando si è generato: il più recente per primo, il più logico.
            ColonnaOrdine.Di<VoceReport>("creato", "Creato", "Created", r => r.Quando,
                true),
            ColonnaOrdine.Di<VoceReport>("dimensione", "Dimensione", "Size", r => r.Bytes,
                true)], "creato",
            r => (r as VoceReport)?.Nome, true);
        // Prima di caricare: un archivio già pronto in memoria si ordina subito, senza battito.
        Ordine.Applica(Archivio);
        // Fire-and-forget from the constructor: CaricaMemoriaAsync catches everything itself, so
        // an unreadable folder can't fault the view model's creation.
        CaricaMemoriaAsync();
    }

    /// <summary>I report più recenti della cartella, al massimo quattro.</summary>
    public ObservableCollection<VoceReport> Archivio { get; } = [];

    public OrdineElenco Ordine { get; }

    private bool _hasArchivio;
    public bool HasArchivio
    {
        get => _hasArchivio;
        private set => SetProperty(ref _hasArchivio, value);
    }

    // Tutti i report della cartella, non solo i quattro mostrati.
    private string _archivioTotaleText = "";
    public string ArchivioTotaleText
    {
        get => _archivioTotaleText;
        private set => SetProperty(ref _archivioTotaleText, value);
    }

    public bool ArchivioVuoto => Archivio.Count == 0;

    private string _archivioAltriText = "";
    public string ArchivioAltriText
    {
        get => _archivioAltriText;
        private set => SetProperty(ref _archivioAltriText, value);
    }

    private string _giorniDaUltimoText = "";
    /// <summary>“ultimo report: 2 giorni fa”: quanto è aggiornata la fotografia del computer.</summary>
    public string GiorniDaUltimoText
    {
        get => _giorniDaUltimoText;
        private set => SetProperty(ref _giorniDaUltimoText, value);
    }

    private string _hardwareTileText = "";
    /// <summary>Il nome della CPU per la pillola del rapporto salvato.
    /// Vuoto quando la cache non c'è: allora non si scrive niente.</summary>
    public string HardwareTileText
    {
        get => _hardwareTileText;
        private set => SetProperty(ref _hardwareTileText, value);
    }

    private string _dischiTileText = "";
    /// <summary>Il pezzo di stato dischi/spazio per la pillola del rapporto salvato. Vuoto
    /// quando la misura non c'è: nella cartella l'etichetta non resta senza cifra.</summary>
    public string DischiTileText
    {
        get => _dischiTileText;
        private set => SetProperty(ref _dischiTileText, value);
    }

    private string _avvioTileText = "";
    /// <summary>Il pezzo “6 programmi all'avvio” per la pillola del rapporto salvato.</summary>
    public string AvvioTileText
    {
        get => _avvioTileText;
        private set => SetProperty(ref _avvioTileText, value);
    }

    private string _puliziaTileText = "";
    /// <summary>“4,4 GB da pulire” per la pillola del rapporto salvato
    /// — l'ultimo riscontro del PC salvato nella cache.</summary>
    public string PuliziaTileText
    {
        get => _puliziaTileText;
        private set
        {
            if (SetProperty(ref _puliziaTileText, value))
            {
                // La cifra c'è: via il “ancora da analizzare” (vedi PuliziaDaAnalizzare).
                OnPropertyChanged(nameof(PuliziaDaAnalizzare));
            }
        }
    }

    /// <summary>La pillola dice che il report non conosce ancora il potenziale di pulizia.</summary>
    public bool PuliziaDaAnalizzare => PuliziaTileText.Length == 0;

    private string _misuraNota = "";
    /// <summary>“Numeri come nello Stato del computer, misurati alle 9:42”: a quale lettura
    /// reale appartengono le pillole dell'archivio. Vuota quando non ci sono pillole.</summary>
    public string MisuraNota
    {
        get => _misuraNota;
        private set
        {
            if (SetProperty(ref _misuraNota, value))
            {
                OnPropertyChanged(nameof(HaMisuraNota));
            }
        }
    }

    public bool HaMisuraNota => _misuraNota.Length > 0;

    /// <summary>La pillola dello spazio da pulire: vuota se non c'è niente da recuperare.</summary>
    public static string PuliziaTile(long recuperabileByte)
    {
        return recuperabileByte <= 0
            ? ""
            : Loc.T("{0} da pulire", "{0} to clean", CleanupService.FormatBytes(recuperabileByte, null));
    }

    /// <summary>I report delle ultime settimane, settimana per settimana: dice se il computer
    /// viene seguito sul serio.</summary>
    public ObservableCollection<SettimanaReport> Settimane { get; } = [];

    private bool _hasSettimane;
    public bool HasSettimane
    {
        get => _hasSettimane;
        private set => SetProperty(ref _hasSettimane, value);
    }

    private string _settimaneNota = "";
    /// <summary>La frase che dà titolo alla serie delle settimane, già scelta.</summary>
    public string SettimaneNota
    {
        get => _settimaneNota;
        private set => SetProperty(ref _settimaneNota, value);
    }

    /// <summary>Scansiona la cartella dei report e riempie l'archivio e le pillole: la lettura
    /// gira sul thread di lavoro, la collection si tocca solo da quello dell'interfaccia.</summary>
    private async Task CaricaMemoriaAsync()
    {
        try
        {
            // Everything that touches the disk, the cache, the Diario and the SMART history runs
            // inside Task.Run and comes back as one tuple. The properties and collections are only
            // written after the await, back on the calling thread.
            var (memoria, cpu, disco, avvio, pulizia, misura) = await Task.Run(() =>
            {
                var candidati = new List<(string Path, DateTime Scritto, long Bytes)>();
                try
                {
                    // Only files whose name starts with one of the ReportArchivio prefixes count,
                    // compared case-insensitively. Anything else in the folder is ignored.
                    foreach (var percorso in Directory.EnumerateFiles(
                                 PortablePaths.GetReportsFolder(), "*.*")
                                 .Where(p => ReportArchivio.Prefissi.Any(pre =>
                                     Path.GetFileName(p).StartsWith(pre, StringComparison.OrdinalIgnoreCase))))
                    {
                        var estensione = Path.GetExtension(percorso).ToLowerInvariant();
                        // Only PDF and HTML files become entries. The extension is lowercased
                        // first, so ".PDF" is kept too.
                        if (estensione is not (".pdf" or ".html"))
                        {
                            continue;
                        }
                        var info = new FileInfo(percorso);
                        candidati.Add((percorso, info.LastWriteTime, info.Length));
                    }
                }
                catch
                {
                    // Cartella assente o protetta: l'archivio resta vuoto.
                }

                // The order of the list comes from Costruisci. The code below treats element 0 as
                // the newest file.
                var elenco = ReportArchivio.Costruisci(candidati);

                // Le pillole: dalla cache della dashboard, dal Diario e dallo storico SMART.
                var cpuLetta = "";
                var discoLetto = "";
                var avvioLetto = "";
                var puliziaLetta = "";
                DateTime? quando = null; // L'istante della lettura salvata nella cache
                try
                {
                    // The cache timestamp is kept even when no tile can be filled from it.
                    // MisuraNota still shows only if at least one tile has text.
                    var fotografia = _cache.Load();
                    if (fotografia is not null)
                    {
                        quando = fotografia.SavedAt;
                    }
                    if (fotografia is not null && !string.IsNullOrWhiteSpace(fotografia.CpuName))
                    {
                        // Via i marchi (R) e (TM) dal nome della CPU.
                        cpuLetta = fotografia.CpuName.Replace("(R)", "").Replace("(TM)", "")
                            .Replace("  ", " ").Trim();
                    }
                    // Il riscontro di Pulizia e Spazio: l'ultimo spazio da liberare, attendibile
                    // quanto la scansione.
                    if (fotografia is not null && fotografia.RecuperabileByte > 0)
                    {
                        puliziaLetta = PuliziaTile(fotografia.RecuperabileByte);
                    }
                }
                catch
                {
                    // Senza cache niente pillola.
                }

                try
                {
                    var dettaglio = _diario.Load();
                    // The last entry of the Diario list is the one read here. An empty Diario
                    // gives null, and then neither the fallback count nor the disk percentage is
                    // used.
                    var primo = dettaglio.Count > 0 ? dettaglio[^1] : null;

                    // Il conteggio dal vivo; se non riesce, l'ultimo punto del Diario.
                    var quanti = new StartupService().QuantiPartonoConWindows();
                    // A negative live count means counting failed. Only then does the Diario's
                    // saved StartupCount stand in.
                    if (quanti < 0 && primo is not null)
                    {
                        quanti = primo.StartupCount;
                    }
                    // Zero is a valid count and still produces a tile. Only a negative count, with
                    // no usable Diario point to replace it, leaves the tile empty.
                    if (quanti >= 0)
                    {
                        avvioLetto = Loc.N(quanti,
                            "1 programma all'avvio", "{0} programmi all'avvio",
                            "1 startup program", "{0} startup programs");
                    }

                    // Both values must be positive, which also rules out dividing by zero.
                    // Example: 50 GB free of 200 GB gives 25 → "25% free on the Windows drive".
                    if (primo is not null && primo.FreeGb > 0 && primo.TotalGb > 0)
                    {
                        discoLetto = Loc.T("{0}% libero sul disco di Windows",
                            "{0}% free on the Windows drive",
                            (int)Math.Round(primo.FreeGb / primo.TotalGb * 100));
                    }
                }
                catch
                {
                    // Niente pillole.
                }

                try
                {
                    // This runs after the Diario block on purpose: the SMART model is prefixed to
                    // the free-space text already in discoLetto. Example: "Model X, 25% free on
                    // the Windows drive".
                    var salute = _smart.Load();
                    var ultimo = salute.Count > 0 ? salute[^1] : null;
                    if (ultimo is not null && !string.IsNullOrWhiteSpace(ultimo.Model))
                    {
                        // Il modello del disco dall'ultimo punto SMART, davanti allo spazio libero.
                        discoLetto = ultimo.Model + (discoLetto.Length > 0 ? ", " + discoLetto : "");
                    }
                }
                catch
                {
                    // Niente pillola.
                }

                return (elenco, cpuLetta, discoLetto, avvioLetto, puliziaLetta, quando);
            });

            Archivio.Clear();
            // Only the first four entries are shown. The counts below use the full list in
            // memoria.
            foreach (var voce in memoria.Take(4))
            {
                Archivio.Add(voce);
            }
            // This is set to true even when the folder is empty. It says that the scan finished,
            // not that there are reports; ArchivioVuoto and HaVoci carry the emptiness.
            HasArchivio = true;
            // Quattro nella tabella, ma il totale conta tutti i report della cartella.
            ArchivioTotaleText = memoria.Count == 0 ? ""
                : Loc.N(memoria.Count, "1 report generato", "{0} report generati",
                    "1 report generated", "{0} reports generated");
            var cartella = ReportArchivio.CartellaInParole(
                PortablePaths.GetReportsFolder(),
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            // With no files, only the folder is named. Otherwise the text reads "3 files  ·  in
            // the folder …".
            RigaArchivio = memoria.Count == 0
                ? Loc.T("nella cartella {0}", "in the folder {0}", cartella)
                : (memoria.Count == 1 ? Loc.T("1 file", "1 file") : Loc.T("{0} file", "{0} files", memoria.Count))
                  + "  ·  " + Loc.T("nella cartella {0}", "in the folder {0}", cartella);
            // Archivio is changed in place, so these computed properties don't notify on their own
            // and have to be raised here.
            OnPropertyChanged(nameof(ArchivioVuoto));
            OnPropertyChanged(nameof(HaVoci));
            // Receives both the total and the shown count. Example: 7 in the folder and 4 shown
            // leave 3 others.
            ArchivioAltriText = ReportArchivio.AltriText(memoria.Count, Archivio.Count);
            // Quanto è vecchia la fotografia: “il computer da 3 giorni” non è la stessa cosa
            // del report di stamattina.
            if (memoria.Count > 0)
            {
                GiorniDaUltimoText = ReportArchivio.GiorniDaUltimoText(memoria[0].Quando, DateTime.Now);
                // L'ultimo file salvato (memoria[0] = file più recente nella cartella).
                LastPath = memoria[0].Path;
                HasReport = true;
            }

            // I report settimana per settimana, dalla stessa scansione.
            var settimane = ReportSettimane.Serie(memoria.Select(r => r.Quando), DateTime.Now, 6);
            Settimane.Clear();
            // When the series isn't judged worth showing, the sentence and the flag are cleared
            // together, so no title is left over from an earlier load.
            if (ReportSettimane.ValeLaPena(settimane))
            {
                foreach (var s in settimane)
                {
                    Settimane.Add(s);
                }
                SettimaneNota = ReportSettimane.Nota(settimane);
                HasSettimane = true;
            }
            else
            {
                SettimaneNota = "";
                HasSettimane = false;
            }

            HardwareTileText = cpu;
            DischiTileText = disco;
            AvvioTileText = avvio;
            PuliziaTileText = pulizia;
            // The time of the measurement is shown only when there is a cache timestamp and at
            // least one tile has text. The time is formatted with the app's date culture, as
            // HH:mm.
            MisuraNota = misura is not null && (cpu.Length > 0 || pulizia.Length > 0 || disco.Length > 0 || avvio.Length > 0)
                ? Loc.T("Numeri come nello Stato del computer, misurati alle {0}",
                    "Numbers as in Computer status, measured at {0}",
                    misura.Value.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate))
                : "";
        }
        catch
        {
            // L'archivio non è vitale: se la scansione salta, la pagina si apre lo stesso.
        }
    }

    /// <summary>
    /// Every change also refreshes PiedeReport, because the footer text depends on IsBusy.
    /// </summary>
    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(PiedeReport));
            }
        }
    }

    private string _statusText = "";
    public string StatusText
    {
        get => _statusText;
        set
        {
            if (SetProperty(ref _statusText, value))
            {
                OnPropertyChanged(nameof(PiedeReport));
            }
        }
    }

    /// <summary>Il piede del riquadro cambia da solo in base allo stato:
    /// prima dice cosa succede, dopo cosa è successo.</summary>
    public string PiedeReport =>
        IsBusy ? Loc.T("Il computer resta utilizzabile.", "The computer stays usable.")
            : StatusText.Length > 0 ? StatusText
            : Loc.T("Circa un minuto. Il PDF si apre da solo.", "About a minute. The PDF opens by itself.");

    private int _passoFatti;
    /// <summary>Quanti passi sono conclusi: 0 raccolta, 1 creazione del rapporto.
    /// La linea sotto la frase cresce su questo numero.</summary>
    public int PassoFatti
    {
        get => _passoFatti;
        private set
        {
            if (SetProperty(ref _passoFatti, value))
            {
                OnPropertyChanged(nameof(PassoText));
            }
        }
    }

    /// <summary>“1 di 2” sopra la barra.</summary>
    public string PassoText => Loc.T("{0} di {1}", "{0} of {1}", System.Math.Min(2, PassoFatti + 1), 2);

    /// <summary>Il computer in questione: la prima riga del rapporto.</summary>
    public string NomeComputer => Environment.MachineName;

    /// <summary>L'account con cui gira il programma.</summary>
    public string NomeUtente => Environment.UserName;

    private string _rigaArchivio = "";
    /// <summary>Sotto l'ultimo report: quanti report ci sono e dove.</summary>
    public string RigaArchivio
    {
        get => _rigaArchivio;
        private set => SetProperty(ref _rigaArchivio, value);
    }

    public bool HaVoci => Archivio.Count > 0;

    private string _messaggioArchivio = "";
    /// <summary>Cosa è successo all'ultima azione fatta su una voce (apri, mostra nella cartella):
    /// qui, accanto all'elenco, e non nella barra di stato col riepilogo stampabile.</summary>
    public string MessaggioArchivio
    {
        get => _messaggioArchivio;
        private set => SetProperty(ref _messaggioArchivio, value);
    }

    private IRelayCommand<VoceReport>? _apriVoce;
    /// <summary>Click sulla voce: la apre come la conosce Windows — PDF nel lettore, HTML nel browser.</summary>
    public IRelayCommand<VoceReport> ApriVoceCommand =>
        _apriVoce ??= new RelayCommand<VoceReport>(v =>
        {
            if (v is not null)
            {
                // The text returned by Apri.File replaces the previous message even when it is
                // empty.
                MessaggioArchivio = Apri.File(v.Path);
            }
        });

    private IRelayCommand<VoceReport>? _mostraVoce;
    /// <summary>Apre la cartella del file: il pulsante col clip della riga.</summary>
    public IRelayCommand<VoceReport> MostraNellaCartellaCommand =>
        _mostraVoce ??= new RelayCommand<VoceReport>(v =>
        {
            if (v is not null)
            {
                // A path with no directory part becomes "" before it is passed on.
                MessaggioArchivio = Apri.Cartella(Path.GetDirectoryName(v.Path) ?? "", false);
            }
        });

    private string _lastPath = "";
    public string LastPath
    {
        get => _lastPath;
        set => SetProperty(ref _lastPath, value);
    }

    private bool _hasReport;
    public bool HasReport
    {
        get => _hasReport;
        set => SetProperty(ref _hasReport, value);
    }

    private IAsyncRelayCommand? generateCommand;
    public IAsyncRelayCommand GenerateCommand =>
        generateCommand ??= new AsyncRelayCommand(GenerateAsync);

    private IRelayCommand? openFolderCommand;
    public IRelayCommand OpenFolderCommand => openFolderCommand ??= new RelayCommand(OpenFolder);

    private async Task GenerateAsync()
    {
        // Niente doppio click: un secondo click genererebbe un report duplicato in parallelo.
        if (IsBusy)
        {
            return;
        }
        // The step counter is reset before IsBusy goes true, so the progress bar never starts from
        // the previous run's step.
        PassoFatti = 0;
        IsBusy = true;
        // HasReport stays false for the whole run, however the previous run ended.
        HasReport = false;
        StatusText = Loc.T("Raccolta dei dati del computer", "Collecting the computer data");

        try
        {
            // 1 di 2: i dati del computer e il report HTML.
            var htmlPath = await Task.Run(() =>
            {
                var snapshot = _monitor.GetSnapshot();
                return _reportService.GenerateAndSave(snapshot);
            });
            // The dashboard is asked to rescore only after the HTML has been saved, because a
            // fresh snapshot was just taken. It is not held up by the PDF step.
            ChiediAlloStatoDelPcDiRimisurare();
            // The PDF takes the same name and folder as the HTML, with only the extension changed.
            var pdfPath = Path.ChangeExtension(htmlPath, ".pdf");

            // 2 di 2: il PDF; se per qualsiasi motivo non riesce, il rapporto resta come pagina.
            var pdf = false;
            try
            {
                PassoFatti = 1;
                StatusText = Loc.T("Creazione del PDF", "Creating the PDF");
                // A false result and an exception are handled the same way: the HTML report stays
                // and is opened in the browser instead.
                pdf = await _pdf.RenderFileToPdfAsync(htmlPath, pdfPath);
            }
            catch
            {
                pdf = false;
            }

            // This is true even without a PDF, because the HTML report exists from this point on.
            HasReport = true;

            // Il rapporto si apre da solo: il PDF nel suo lettore, altrimenti la pagina nel browser.
            if (pdf)
            {
                LastPath = pdfPath;
                StatusText = Loc.T("Report PDF generato: si è aperto automaticamente.",
                    "PDF report generated: it opened automatically.");
                if (!OpenDocument(pdfPath))
                {
                    // Il PDF c'è, Windows però non l'ha aperto: si dice dove trovarlo.
                    StatusText = Loc.T("Il report è pronto ma Windows non l'ha aperto: si trova con “Apri la cartella”.",
                        "The report is ready but Windows didn't open it: find it with “Open the folder”.");
                }
            }
            else
            {
                // LastPath points to whichever file actually exists, so "Open the folder" works in
                // both branches.
                LastPath = htmlPath;
                StatusText = Loc.T("Report generato e aperto nel browser: da lì si stampa o si salva in PDF.",
                    "Report generated and opened in the browser: from there you can print it or save it as a PDF.");
                if (!OpenDocument(htmlPath))
                {
                    StatusText = Loc.T("Il report è pronto ma Windows non l'ha aperto: si trova con “Apri la cartella”.",
                        "The report is ready but Windows didn't open it: find it with “Open the folder”.");
                }
            }
        }
        catch (Exception ex)
        {
            StatusText = MessaggioDiErrore.PerLUtente("report", "creazione del report", ex);
        }
        finally
        {
            IsBusy = false;
            // Il report appena fatto è il primo dell'archivio: la pagina lo mostra subito,
            // senza rientrare e uscire dal menu.
            _ = CaricaMemoriaAsync();
        }
    }

    // =====================================================================
    // Riepilogo per la famiglia: un PDF da consegnare o una mail da mandare.
    // Stesso giro del report: dati dal computer, PDF, apri.
    // =====================================================================

    private string _famigliaStatusText = "";
    /// <summary>Cosa è successo col riepilogo famiglia: raccolta, report salvato,
    /// mail aperta — con cosa fare ancora.</summary>
    public string FamigliaStatusText
    {
        get => _famigliaStatusText;
        set => SetProperty(ref _famigliaStatusText, value);
    }

    private string _famigliaPath = "";
    /// <summary>Il file del riepilogo (PDF se è riuscito, HTML altrimenti) — “Apri il riepilogo”
    /// lo riapre da qui.</summary>
    public string FamigliaPath
    {
        get => _famigliaPath;
        set => SetProperty(ref _famigliaPath, value);
    }

    private bool _hasFamiglia;
    /// <summary>C'è un riepilogo salvato e si può riaprire senza rifare il giro.</summary>
    public bool HasFamiglia
    {
        get => _hasFamiglia;
        set => SetProperty(ref _hasFamiglia, value);
    }

    private bool _famigliaBusy;
    /// <summary>Impegnato col riepilogo: per non farlo partire due volte e non lasciare
    /// girare un secondo PDF in parallelo.</summary>
    public bool FamigliaBusy
    {
        get => _famigliaBusy;
        set => SetProperty(ref _famigliaBusy, value);
    }

    public IAsyncRelayCommand RiepilogoFamigliaCommand =>
        famigliaCommand ??= new AsyncRelayCommand(RiepilogoFamigliaAsync);
    private IAsyncRelayCommand? famigliaCommand;

    public IAsyncRelayCommand ScriviMailCommand => mailCommand ??= new AsyncRelayCommand(ScriviMailAsync);
    private IAsyncRelayCommand? mailCommand;

    public IRelayCommand ApriRiepilogoCommand => apriFamigliaCommand ??= new RelayCommand(ApriRiepilogo);
    private IRelayCommand? apriFamigliaCommand;

    private RiepilogoFamiglia? _ultimoRiepilogo;

    /// <summary>
    /// Una lettura nuova? Allora si chiede allo Stato del computer di ricalcolare
    /// il punteggio, così le sue cifre restano al passo.
    /// </summary>
    private static void ChiediAlloStatoDelPcDiRimisurare()
    {
        // During automated tests the dashboard is never contacted.
        if (AccessoAiDischi.SottoProveAutomatiche)
        {
            return;
        }
        try
        {
            // Il cruscotto registrato nei servizi dell'app.
            if (App.Services?.GetService(typeof(DashboardViewModel)) is DashboardViewModel dashboard)
            {
                // Not awaited: the report carries on while the dashboard recomputes its score.
                _ = dashboard.RicalcolaIlPunteggioAsync();
            }
        }
        catch
        {
            // Fuori dall'app ospitata non c'è niente da rimisurare.
        }
    }

    /// <summary>La lettura del computer e il riepilogo per la famiglia, sul thread
    /// di lavoro: l'interfaccia non si blocca.</summary>
    private async Task<RiepilogoFamiglia?> ComponiRiepilogoAsync()
    {
        // The summary service is optional in the constructor. Without it, both summary commands
        // stop here with a message.
        if (_famiglia is null)
        {
            FamigliaStatusText = Loc.T("Il riepilogo per la famiglia non è disponibile in questa installazione.",
                "The family summary isn't available in this installation.");
            return null;
        }

        FamigliaStatusText = Loc.T("Lettura del computer in corso…", "Reading the computer…");

        var riepilogo = await Task.Run(() =>
        {
            var snapshot = _monitor.GetSnapshot();
            return _famiglia.Misura(snapshot);
        });
        ChiediAlloStatoDelPcDiRimisurare();

        // The summary is kept so that "Write the email" can reuse it without reading the computer
        // again.
        _ultimoRiepilogo = riepilogo;
        return riepilogo;
    }

    /// <summary>
    /// “Crea il riepilogo”: stesso giro del report — HTML, poi il PDF, poi si apre per
    /// stamparlo o salvarlo. “Apri il riepilogo” lo riapre senza rifare né lettura né PDF.
    /// </summary>
    private async Task RiepilogoFamigliaAsync()
    {
        // The check and the set happen before any await, so two quick clicks can't both get
        // through.
        if (FamigliaBusy)
        {
            return;
        }
        FamigliaBusy = true;
        try
        {
            var riepilogo = await ComponiRiepilogoAsync();
            if (riepilogo is null)
            {
                return;
            }

            var htmlPath = await Task.Run(() => RiepilogoFamigliaService.SalvaHtml(riepilogo));
            var pdfPath = Path.ChangeExtension(htmlPath, ".pdf");
            var pdf = false;
            try
            {
                FamigliaStatusText = Loc.T("Creazione del PDF in corso…", "Creating the PDF…");
                pdf = await _pdf.RenderFileToPdfAsync(htmlPath, pdfPath);
            }
            catch
            {
                pdf = false;
            }
            // FamigliaPath always names the file that was actually produced: the PDF if rendering
            // worked, otherwise the HTML.
            FamigliaPath = pdf ? pdfPath : htmlPath;
            HasFamiglia = true;
            var aperto = OpenDocument(FamigliaPath);
            FamigliaStatusText = aperto
                ? Loc.T("Riepilogo pronto e aperto. È salvato nella cartella dei report: si allega a una mail o si stampa.",
                    "Summary ready and open. It's saved in the reports folder: attach it to an email or print it.")
                : Loc.T("Riepilogo pronto, ma Windows non l'ha aperto: si trova con “Apri la cartella”.",
                    "Summary ready, but Windows didn't open it: find it with “Open the folder”.");

            // Senza un report precedente, “Apri la cartella” porta alla cartella del riepilogo.
            if (LastPath.Length == 0)
            {
                LastPath = FamigliaPath;
            }
        }
        catch (Exception ex)
        {
            FamigliaStatusText = MessaggioDiErrore.PerLUtente("report", "creazione del riepilogo", ex);
        }
        finally
        {
            FamigliaBusy = false;
            // Il riepilogo salvato entra nell'archivio e nella riga dell'ultimo report.
            _ = CaricaMemoriaAsync();
        }
    }

    /// <summary>
    /// “Scrivi la mail”: il programma di posta si apre con una bozza che ha il riepilogo
    /// nel testo, pronta da mandare, senza allegato.
    /// </summary>
    private async Task ScriviMailAsync()
    {
        // The same FamigliaBusy flag guards this command, so composing an email can't overlap with
        // creating the summary.
        if (FamigliaBusy)
        {
            return;
        }
        FamigliaBusy = true;
        try
        {
            // Reuses the last summary when there is one. The email may therefore carry an earlier
            // reading, and only the first use triggers a fresh measurement.
            var riepilogo = _ultimoRiepilogo ?? await ComponiRiepilogoAsync();
            if (riepilogo is null)
            {
                return;
            }

            // The mailto address goes through the same opener as the files. A false result means
            // no mail program took it.
            var aperto = OpenDocument(RiepilogoFamigliaService.Mailto(riepilogo));
            FamigliaStatusText = aperto
                ? Loc.T("Si è aperta la bozza della mail con il riepilogo nel testo: manca solo il destinatario. Il PDF, se serve, si allega dalla cartella dei report.",
                    "The email draft opened with the summary in the body: only the recipient is missing. The PDF, if needed, can be attached from the reports folder.")
                : Loc.T("Nessun programma di posta ha risposto. Il riepilogo si può comunque salvare con “Crea il riepilogo” e mandare come allegato.",
                    "No email program answered. The summary can still be saved with “Create the summary” and sent as an attachment.");
        }
        catch (Exception ex)
        {
            FamigliaStatusText = MessaggioDiErrore.PerLUtente("report", "apertura della mail", ex);
        }
        finally
        {
            FamigliaBusy = false;
        }
    }

    private void ApriRiepilogo()
    {
        var messaggio = Apri.File(FamigliaPath);
        // An empty message means the file opened, so the previous summary status is kept.
        if (messaggio.Length > 0)
        {
            FamigliaStatusText = messaggio;
        }
    }

    private void OpenFolder()
    {
        string folder;
        try
        {
            // An empty LastPath gives an empty or null directory, and an invalid path may throw.
            // Either way the result is "", which leads to the "no report yet" message.
            folder = Path.GetDirectoryName(LastPath) ?? "";
        }
        catch
        {
            folder = "";
        }

        if (folder.Length == 0)
        {
            StatusText = Loc.T("Ancora nessun report: creane uno col pulsante qui sopra.",
                "No report yet: create one with the button above.");
            return;
        }

        // An empty message means the folder opened, and the status text is left as it was.
        var messaggio = Apri.Cartella(folder, true);
        if (messaggio.Length > 0)
        {
            StatusText = messaggio;
        }
    }

    /// <summary>Apre il documento e, se Windows non c'è riuscito, lo lascia nel log con
    /// il perché — “Apri il rapporto” che non apre nulla senza traccia è il guasto che non si riproduce mai.</summary>
    private static bool OpenDocument(string path)
    {
        if (ApriDocumento.Apri(path))
        {
            return true;
        }
        // A failed open only writes a warning to the log. The caller chooses what to tell the
        // user.
        Log.Warn("report", $"il rapporto non si e' aperto: '{path}'.");
        return false;
    }
}
