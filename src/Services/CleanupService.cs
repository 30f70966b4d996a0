using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BraleTra.Helpers;
using BraleTra.Services.Traguardi;

namespace BraleTra.Services;

/// <summary>
/// Cleanup advisor per Windows: trova le voci da pulire, le misura e cancella quelle scelte.
/// </summary>
public sealed class CleanupService
{
    // Cache del browser e dei tanti programmi recenti (Discord, VS Code, Slack, Teams, Spotify, WebView2)
    // che stanno tutte in sentieri con questo nome dentro la propria cartella.
    public CleanupService() { }
    internal static readonly string[] NomiDiCache = new[]
    {
        "Cache", "Code Cache", "GPUCache", "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache",
        System.IO.Path.Combine("Service Worker", "CacheStorage"), System.IO.Path.Combine("Service Worker", "ScriptCache"),
        "ShaderCache", "GrShaderCache", "GraphiteDawnCache", "GPUPersistentCache",
        "BrowserMetrics", "DeferredBrowserMetrics",
    };

    public const string AzioneOttimizzazioneRecapito = "OttimizzazioneRecapito";

    // I browser Chromium. Si va a leggere in che profili stanno (Local State), perche' la cache sta nella
    // cartella del profilo e non sempre in quella del browser.
    internal static readonly (string nome, string[] sottocartelle)[] BrowserChromium =
    {
        ("Google Chrome",    new[] { "Google", "Chrome", "User Data" }),
        ("Microsoft Edge",   new[] { "Microsoft", "Edge", "User Data" }),
        ("Brave",            new[] { "BraveSoftware", "Brave-Browser", "User Data" }),
        ("Vivaldi",          new[] { "Vivaldi", "User Data" }),
        ("Opera",            new[] { "Opera Software", "Opera Stable" }),
        ("Opera GX",         new[] { "Opera Software", "Opera GX Stable" }),
    };

    // La cache di Firefox sta dentro ogni profilo, in una sua sottocartella.
    internal static readonly string[] NomiDiCacheFirefox =
    {
        "cache2", "startupCache", "thumbnails", "OfflineCache", "jumpListCache", "shader-cache",
    };

    // Con la pulizia prudente, materiale temporaneo piu' nuovo di cosi' non si toglie:
    // e' quasi certamente di un programma ancora aperto.
    internal static readonly TimeSpan EtaMinimaNelTemp = TimeSpan.FromHours(24);

    // Le fermate dei lavori di pulizia avviati con IniziaLaPulizia, per rif del lavoro.
    private static readonly Dictionary<string, System.Threading.CancellationTokenSource> _fermate = new(StringComparer.Ordinal);
    // Quale pulizia sta facendo il lavoro a cui ti sei messo. AsyncLocal = lo stato segue il
    // lavoro anche se torna su un altro thread, e non riguarda nessun altro.
    private static readonly System.Threading.AsyncLocal<string?> _lavoroDiChiChiama = new();
    // Il turno della zona di sicurezza di ogni lavoro, preso alla partenza e lasciato alla fine (IniziaLaPulizia/FinisciLaPulizia).
    private static readonly Dictionary<string, ZonaDiSicurezza.Turno?> _turniDeiLavori = new(StringComparer.Ordinal);

    /// <summary>
    /// La fonte delle eccezioni. Se non si imposta si usano quelle correnti.
    /// </summary>
    public Eccezioni? FonteEccezioni { get; set; }

    // ============================================================
    //  DISCOVERY DELLE CATEGORIE DI PULIZIA
    // ============================================================

    internal static (string temporaneiUtente, string locale, string dati) CartelleDellaPulizia()
    {
        // Le cartelle di chi ha fatto il login, non di chi esegue questo processo: se non si leggono
        // le variabili della sessione si usano quelle del processo.
        System.Collections.Generic.IReadOnlyDictionary<string, string?>? amb = null;
        // If reading the session variables throws, the result is null and the process's own
        // folders are used.
        try { amb = UtenteDellaSessione.VariabiliDellaSessione(); } catch { }
        if (amb == null)
        {
            // In this branch the process's own TEMP and folders are taken as they are, without the
            // absolute-path check used for another user's folders.
            return (Path.GetTempPath(),
                UtenteDellaSessione.Cartella("Local AppData", Environment.SpecialFolder.LocalApplicationData),
                UtenteDellaSessione.Cartella("AppData", Environment.SpecialFolder.ApplicationData));
        }
        string locale = "", roaming = "";
        try { locale = UtenteDellaSessione.Cartella("Local AppData", Environment.SpecialFolder.LocalApplicationData); } catch { }
        try { roaming = UtenteDellaSessione.Cartella("AppData", Environment.SpecialFolder.ApplicationData); } catch { }
        // For another session, both TEMP and Local AppData pass through Assoluto. A missing or
        // relative value becomes "", and the matching categories are then not offered.
        var (temporanei, locPulita) = CartelleDaAltroUtente(amb, locale);
        return (temporanei, locPulita, Assoluto(roaming));
    }

    // Solo percorsi assoluti e senza variabili d'ambiente da espandere: un percorso non assoluto
    // non e' una destinazione sicura.
    internal static string Assoluto(string? percorso)
    {
        // Values still containing '%' are unexpanded variables such as "%USERPROFILE%\Temp". They
        // count as unusable rather than being treated as relative paths.
        if (string.IsNullOrWhiteSpace(percorso) || percorso.Contains('%')) return "";
        // IsPathFullyQualified rejects "C:Temp" and "\Temp", which depend on the current drive or
        // folder.
        try { return Path.IsPathFullyQualified(percorso) ? percorso.Trim() : ""; }
        catch { return ""; }
    }

    internal static (string temporanei, string locale) CartelleDaAltroUtente(
            System.Collections.Generic.IReadOnlyDictionary<string, string?> variabili, string? locale)
    {
        // La cartella temporanea della sessione: TEMP, e se manca TMP. Vale solo se e' un percorso assoluto.
        string temporanei = "";
        foreach (string nome in new[] { "TEMP", "TMP" })
        {
            // Variable names match without regard to case, as they do on Windows. TEMP is
            // preferred and TMP is used only when TEMP gives no absolute path.
            foreach (var coppia in variabili ?? new System.Collections.Generic.Dictionary<string, string?>())
            {
                if (string.Equals(coppia.Key, nome, StringComparison.OrdinalIgnoreCase))
                {
                    temporanei = Assoluto(coppia.Value);
                    break;
                }
            }
            if (temporanei.Length > 0) break;
        }
        return (temporanei, Assoluto(locale));
    }

    /// <summary>
    /// Le voci di pulizia offerte su questo PC, con le eccezioni dell'utente gia' applicate.
    /// </summary>
    public List<CleanupCategory> BuildCategories()
    {
        // The first value is the session's TEMP folder, despite the variable's name. An empty
        // value drops the user-temp category.
        var (localAppData, locCurata, dati) = CartelleDellaPulizia();
        var winTemp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
        var prefetch = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch");

        var categories = new List<CleanupCategory>();

        if (localAppData.Length > 0)
        {
            categories.Add(new CleanupCategory
            {
                Name = Loc.T("File temporanei utente", "User temporary files"),
                Description = Loc.T("Cartella TEMP del profilo utente. Si toglie tutto; restano solo i file che un programma tiene in uso. La pulizia a orario, e quella a mano col disco quasi pieno, non toccano i file delle ultime 24 ore.",
                    "Your profile's TEMP folder. Everything is removed; only files a program keeps in use remain. The scheduled cleanup, and the manual one when the disk is almost full, do not touch the last 24 hours' files."),
                Paths = new List<string> { localAppData },
            CartellaDiLavoroDeiProgrammi = true  // dentro ci sono i file in cui qualcosa sta lavorando adesso
            });
        }

        categories.AddRange(new List<CleanupCategory>
        {
            new CleanupCategory
            {
                Name = Loc.T("File temporanei di Windows", "Windows temporary files"),
                Description = Loc.T("Cartella Temp di sistema. Si toglie tutto; restano solo i file che un programma tiene in uso. La pulizia a orario, e quella a mano col disco quasi pieno, non toccano i file delle ultime 24 ore.",
                    "System Temp folder. Everything is removed; only files a program keeps in use remain. The scheduled cleanup, and the manual one when the disk is almost full, do not touch the last 24 hours' files."),
                Paths = new List<string> { winTemp },
            CartellaDiLavoroDeiProgrammi = true  // dentro ci sono i file in cui qualcosa sta lavorando adesso
            },
        });

        if (locCurata.Length > 0)
        {
            // La cartella di Esplora file con le cache di miniature e icone.
            categories.Add(new CleanupCategory
            {
                Name = Loc.T("Cache di miniature e icone", "Thumbnail and icon cache"),
                Description = Loc.T("Anteprime delle immagini, icone dei programmi e registri di avvio di Esplora file. Windows li rifà quando servono.",
                    "Image previews, program icons and File Explorer startup logs. Windows rebuilds them when needed."),
                Paths = new List<string> { Path.Combine(locCurata, "Microsoft", "Windows", "Explorer") },
                Group = "Altro",
            });
        }

        categories.AddRange(new List<CleanupCategory>
        {
            new CleanupCategory
            {
                Name = Loc.T("Prefetch", "Prefetch"),
                Description = Loc.T("Dati che Windows usa per aprire prima i programmi. Si ricreano da soli.",
                    "Data Windows uses to open programs faster. It's rebuilt automatically."),
                Paths = new List<string> { prefetch },
                IsSelected = false,
            },
            new CleanupCategory
            {
                Name = Loc.T("Cestino", "Recycle Bin"),
                Description = Loc.T("Svuota il Cestino di Windows. Operazione irreversibile.",
                    "Empties the Windows Recycle Bin. This cannot be undone."),
                SpecialAction = "EmptyRecycleBin",
                IsSelected = false,
                Group = "Cestino",
            },
            new CleanupCategory
            {
                Name = Loc.T("Cache aggiornamenti Windows", "Windows Update cache"),
                Description = Loc.T("File scaricati dei vecchi aggiornamenti Windows. Possono pesare diversi GB.",
                    "Downloaded files from old Windows updates. They can take up several GB."),
                Paths = new List<string> { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SoftwareDistribution", "Download") },
                AreaDiWindowsUpdate = true,
            },
        });

        // Se Windows Update sta lavorando, la sua cartella non si tocca: la voce resta, ma non spuntata e col motivo.
        string perCuiResta = "";
        // A failing check counts as no reason, so the Windows Update category stays offered.
        try { perCuiResta = PercheNonToccareWindowsUpdate?.Invoke() ?? ""; } catch { }
        if (perCuiResta.Length > 0)
        {
            foreach (var c in categories.Where(x => x.AreaDiWindowsUpdate))
            {
                c.IsSelected = false;
                c.NonOraPerche = perCuiResta;
                // The reason is appended to the description so the user sees why the item is
                // unchecked.
                c.Description += " " + perCuiResta;
            }
        }

        AggiungiTargetSicuri(categories, locCurata);
        if (locCurata.Length > 0) AddBrowserCaches(categories, locCurata);

        // Solo percorsi assoluti; le voci rimaste senza percorsi e senza azione speciale non si mostrano.
        foreach (var c in categories) c.Paths = (c.Paths ?? new List<string>()).Where(p => Assoluto(p).Length > 0).ToList();
        // Paths are filtered before the empty check, so a category whose paths were all relative
        // or empty disappears. Recycle Bin and Delivery Optimization keep their special action and
        // stay.
        categories.RemoveAll(c => c.Paths.Count == 0 && string.IsNullOrEmpty(c.SpecialAction));

        // La lista delle eccezioni: tutto cio' che l'utente ha scelto di conservare
        // resta fuori dalla pulizia.
        var ecc = FonteEccezioni ?? Eccezioni.Correnti;
        // Exceptions are applied last, to the final list, so they also cover browser and Windows
        // entries added above.
        foreach (var c in categories)
            if (ecc.MaiPulire(c))
            {
                c.IsSelected = false;
                c.MaiPulita = true;
            }
        // La spunta con cui la voce nasce.
        foreach (var c in categories) c.NasceSpuntata = c.IsSelected;
        return categories;
    }

    /// <summary>
    /// Le cartelle che Windows usa da se' e che si rifanno da sole: la cache di condivisione degli
    /// aggiornamenti, i rapporti di errore, i log di manutenzione e le cache della scheda video.
    /// </summary>
    private void AggiungiTargetSicuri(List<CleanupCategory> categories, string localAppData)
    {
        var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var programmi = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        // La cache di condivisione degli aggiornamenti: si offre solo se c'e' e pesa qualcosa.
        var ottimizzazione = new CleanupCategory
        {
            Name = Loc.T("Cache di condivisione aggiornamenti", "Delivery Optimization cache"),
            Description = Loc.T("Parti di aggiornamenti che Windows tiene per condividerle con altri computer. Le svuota Windows stesso; si riscaricano se servono.",
                "Update chunks Windows keeps to share with other computers. Windows itself empties them; they are downloaded again if needed."),
            Paths = PercorsiOttimizzazioneRecapito(windir).Where(p => { try { return Directory.Exists(p); } catch { return false; } }).ToList(),
            SpecialAction = AzioneOttimizzazioneRecapito,
        };
        // Delivery Optimization is offered only if at least one folder exists and measures more
        // than zero bytes. This costs one measurement while the list is built.
        if (ottimizzazione.Paths.Count > 0 && MisuraCartelle(ottimizzazione.Paths).bytes > 0) categories.Add(ottimizzazione);

        // I rapporti di errore: crescono sempre e non servono a nulla, nel profilo e in ProgramData.
        AggiungiSeEsiste(categories, new CleanupCategory
        {
            Name = Loc.T("Rapporti di errore di Windows", "Windows error reports"),
            Description = Loc.T("Rapporti sui programmi che si sono chiusi male. Non servono all'uso quotidiano e non si rigenerano da soli.",
                "Reports about programs that crashed. They are not needed for everyday use and are not recreated."),
            Paths = new List<string>
            {
                Path.Combine(localAppData, "Microsoft", "Windows", "WER", "ReportArchive"),
                Path.Combine(localAppData, "Microsoft", "Windows", "WER", "ReportQueue"),
                Path.Combine(programmi, "Microsoft", "Windows", "WER", "ReportArchive"),
                Path.Combine(programmi, "Microsoft", "Windows", "WER", "ReportQueue"),
                Path.Combine(localAppData, "CrashDumps"),
            },
            Group = "Altro",
        });

        // I log di manutenzione: CBS.log, DISM.log (decine di MB ciascuno), tornano.
        AggiungiSeEsiste(categories, new CleanupCategory
        {
            Name = Loc.T("Log di manutenzione di Windows", "Windows servicing logs"),
            Description = Loc.T("Registri lasciati dai controlli di sistema. Si riscrivono al controllo successivo. All'inizio non è selezionato: quando un aggiornamento fallisce, è lì che si legge il perché.",
                "Logs left by system checks. They are written again at the next check. Not selected at first: when an update fails, that's where the reason is found."),
            Paths = new List<string>
            {
                Path.Combine(windir, "Logs", "CBS"),
                Path.Combine(windir, "Logs", "DISM"),
            },
            IsSelected = false,
            Group = "Altro",
        });

        // Le cache degli shader di DirectX e dei driver video.
        AggiungiSeEsiste(categories, new CleanupCategory
        {
            Name = Loc.T("Cache della scheda video", "Graphics shader cache"),
            Description = Loc.T("Dati precalcolati per giochi e programmi 3D. Si rifanno da soli, ma la prima apertura dopo sarà più lenta.",
                "Pre-computed data for games and 3D programs. It rebuilds itself, but the first launch afterwards will be slower."),
            Paths = new List<string>
            {
                Path.Combine(localAppData, "D3DSCache"),
                Path.Combine(localAppData, "NVIDIA", "DXCache"),
                Path.Combine(localAppData, "NVIDIA", "GLCache"),
                Path.Combine(localAppData, "AMD", "DxCache"),
                Path.Combine(localAppData, "Intel", "ShaderCache"),
            },
            IsSelected = false,
            Group = "Altro",
        });
    }

    /// <summary>
    /// Le cartelle della cache di condivisione degli aggiornamenti (Delivery Optimization).
    /// </summary>
    internal static List<string> PercorsiOttimizzazioneRecapito(string windows) => new()
    {
        Path.Combine(windows ?? "", "ServiceProfiles", "NetworkService", "AppData", "Local", "Microsoft", "Windows", "DeliveryOptimization", "Cache"),
        Path.Combine(windows ?? "", "SoftwareDistribution", "DeliveryOptimization"),
    };

    // Misura di piu' cartelle in un colpo solo: byte e file di tutte insieme. Le cartelle che non esistono
    // o non si leggono non contano.
    internal static (long bytes, int file) MisuraCartelle(System.Collections.Generic.IEnumerable<string>? cartelle)
    {
        long byte_ = 0; int file = 0;
        foreach (var p in cartelle ?? System.Linq.Enumerable.Empty<string>())
        {
            try { if (!Directory.Exists(p)) continue; var m = DirectorySize.Measure(p); byte_ += m.Item1; file += m.Item2; } catch { }
        }
        return (byte_, file);
    }

    // Lo spazio liberato, misurato prima e dopo la pulizia: mai negativo.
    internal static long LiberatiDallaRimisura(long prima, long dopo) => Math.Max(0, prima - dopo);

    private static void AggiungiSeEsiste(List<CleanupCategory> categories, CleanupCategory categoria)
    {
        // Si tengono solo le cartelle che esistono; senza nessuna la voce non si aggiunge.
        var presenti = new List<string>();
        foreach (var p in categoria.Paths)
        {
            // A path is kept only if it is absolute and exists. If none remain, the category is
            // not added at all.
            try { if (Assoluto(p).Length > 0 && Directory.Exists(p)) presenti.Add(p); } catch { }
        }
        if (presenti.Count == 0) return;
        categoria.Paths = presenti;
        categories.Add(categoria);
    }

    // Le cartelle di cache di un browser Chromium: quelle nella cartella dei dati utente e quelle
    // dentro ciascun profilo.
    internal static List<string> CacheDiUnBrowserChromium(string cartellaUtente)
    {
        var trovate = new List<string>();
        if (string.IsNullOrWhiteSpace(cartellaUtente)) return trovate;
        try
        {
            if (!Directory.Exists(cartellaUtente)) return trovate;
            var bases = new List<string> { cartellaUtente };
            // Tutti i profili: le cache stanno nella cartella di ciascuno.
            bases.AddRange(ProfiliChromium(cartellaUtente));
            foreach (var baseDir in bases)
            {
                foreach (var nome in NomiDiCache)
                {
                    var p = Path.Combine(baseDir, nome);
                    try { if (Directory.Exists(p)) trovate.Add(p); } catch { }
                }
            }
        }
        catch { }
        return trovate;
    }

    internal static string ProfiliFirefox(string localAppData) => Path.Combine(localAppData ?? "", "Mozilla", "Firefox", "Profiles");

    // Le cartelle di cache di un profilo Firefox che esistono.
    internal static List<string> CacheDiUnProfiloFirefox(string profiloLocale)
    {
        var trovate = new List<string>();
        foreach (var nome in NomiDiCacheFirefox)
        {
            var p = Path.Combine(profiloLocale ?? "", nome);
            try { if (Directory.Exists(p)) trovate.Add(p); } catch { }
        }
        return trovate;
    }

    // Una voce per ogni browser che ha delle cache: i Chromium e Firefox.
    internal void AddBrowserCaches(List<CleanupCategory> categories, string localAppData)
    {
        foreach (var (nome, sottocartelle) in BrowserChromium)
        {
            var cache = CacheDiUnBrowserChromium(Path.Combine(localAppData, Path.Combine(sottocartelle)));
            if (cache.Count == 0) continue;
            var breve = BrowserCleanupService.NomeBreve(nome);
            categories.Add(new CleanupCategory
            {
                Name = Loc.T("Cache {0}", "{0} cache", nome),
                Programma = breve,
                Processi = BrowserCleanupService.ProcessiDelBrowser(breve),
                Description = Loc.T("File temporanei di navigazione, di tutti i profili. Non tocca password, segnalibri o cronologia.",
                    "Temporary browsing files, from every profile. Does not touch passwords, bookmarks or history."),
                Paths = cache,
                Group = "Browser",
            });
        }

        var profiliFirefox = ProfiliFirefox(localAppData);
        if (!Directory.Exists(profiliFirefox)) return;
        var cacheFirefox = new List<string>();
        try
        {
            // Each profile contributes only the cache folders that exist. An error listing the
            // profiles leaves whatever was collected before it.
            foreach (var profilo in Directory.GetDirectories(profiliFirefox))
                cacheFirefox.AddRange(CacheDiUnProfiloFirefox(profilo));
        }
        catch { }
        if (cacheFirefox.Count > 0)
        {
            categories.Add(new CleanupCategory
            {
                Name = Loc.T("Cache Mozilla Firefox", "Mozilla Firefox cache"),
                Description = Loc.T("Solo la cache dei profili Firefox. Non tocca password, segnalibri o cronologia.",
                    "Only the Firefox profiles' cache. Does not touch passwords, bookmarks or history."),
                Paths = cacheFirefox,
                Group = "Browser",
                Programma = "Firefox",
                Processi = BrowserCleanupService.ProcessiDelBrowser("Firefox"),
            });
        }
    }

    /// <summary>
    /// Misura una voce: quanto si toglierebbe e, per le cartelle di lavoro dei programmi, quanto resta perche' in uso.
    /// Col disco quasi pieno la misura e' quella della pulizia prudente.
    /// </summary>
    public void ScanCategory(CleanupCategory category, CancellationToken ct = default, bool prudente = false, bool primoPiano = false)
    {
        // Foreground scans use a different number of folders measured at once than background
        // scans.
        int insieme = primoPiano ? DirectorySize.CartelleInsiemeInPrimoPiano : DirectorySize.CartelleInsieme;
        if (category.SpecialAction == "EmptyRecycleBin")
        {
            var cestino = GetRecycleBinSize();
            category.SizeBytes = cestino.bytes;
            category.FileCount = cestino.file;
            return;
        }

        long dimensione = 0, inUsoByte = 0;
        int file = 0, inUsoFile = 0;
        // A full disk makes even a manual scan use the prudent measure, so the size shown matches
        // what the cleanup will really remove.
        if (!prudente && SenzaZonaPerDiscoPieno()) prudente = true;
        // The cutoff is in UTC, 24 hours before now. Null means every file counts.
        DateTime? limite = prudente ? DateTime.UtcNow - EtaMinimaNelTemp : null;
        foreach (var p in category.Paths)
        {
            // A missing path adds nothing. Errors other than cancellation leave this path's totals
            // at whatever was added before the error.
            if (!Directory.Exists(p)) continue;
            try
            {
                if (category.CartellaDiLavoroDeiProgrammi)
                {
                    var m = DirectorySize.MisuraDaPulire(p, insieme, limite, ct, primoPiano);
                    dimensione += m.Byte;
                    file += m.File;
                    inUsoByte += m.ByteInUso;
                    inUsoFile += m.FileInUso;
                }
                else
                {
                    var m = DirectorySize.MisuraInParallelo(p, insieme, null, ct, true, primoPiano);
                    dimensione += m.Item1;
                    file += m.Item2;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }
        category.SizeBytes = dimensione;
        category.FileCount = file;
        category.InUsoBytes = inUsoByte;
        category.InUsoCount = inUsoFile;
    }

    // La sottocartella di primo livello (col separatore in fondo) in cui sta un file, o "" se il file sta direttamente nella radice.
    internal static string SottocartellaDiPrimoLivello(string radice, string file)
    {
        // radice is expected to end with the separator. The result also keeps it, so it can be
        // used directly as a prefix for DentroUnaCartellaInUso.
        if (!file.StartsWith(radice, StringComparison.OrdinalIgnoreCase)) return "";
        // With root "C:\T\", "C:\T\a\b.tmp" gives "C:\T\a\". "C:\T\x.tmp" gives "" because no
        // separator follows the root.
        int separatore = file.IndexOf(Path.DirectorySeparatorChar, radice.Length);
        return separatore >= 0 ? file.Substring(0, separatore + 1) : "";
    }

    private static bool CancellaUno(string file, long length, string radiceReale)
    {
        try
        {
            CancellaDentro.File(file, radiceReale);
            return true;
        }
        catch (Exception ex)
        {
            var errore = ex;
            try
            {
                // Un file in sola lettura si sblocca solo se sta davvero sotto la radice verificata.
                var info = new FileInfo(file);
                // The read-only flag is cleared only after confirming that the file's real folder
                // lies under the verified root. A file reached through a link is never unlocked.
                if (info.IsReadOnly && CancellaDentro.StaSotto(CancellaDentro.PercorsoReale(info.DirectoryName ?? ""), radiceReale))
                {
                    info.IsReadOnly = false;
                    CancellaDentro.File(file, radiceReale);
                    return true;
                }
            }
            catch (Exception ex2) { errore = ex2; }
            // Any file that cannot be deleted is only recorded and counted as skipped. Cleanup
            // goes on with the next file.
            PerchePocheVolte.Segna("pulizia", "file non cancellato", errore);
            return false;
        }
    }

    private static bool DentroUnaCartellaInUso(string file, HashSet<string> cartelleInUso)
    {
        foreach (var cartella in cartelleInUso)
            if (file.StartsWith(cartella, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    // Tutti i profili di Chromium nella cartella utente: Default, Guest e qualunque "Profile N",
    // piu' quelli dichiarati in Local State.
    internal static List<string> ProfiliChromium(string cartellaUtente)
    {
        var trovati = new List<string>();
        try
        {
            if (string.IsNullOrEmpty(cartellaUtente) || !Directory.Exists(cartellaUtente)) return trovati;
            // 1) Cartelle note + "Profile N" + "Guest Profile" (caso comune).
            var candidati = new List<string>();
            foreach (var d in Directory.GetDirectories(cartellaUtente))
            {
                var nome = Path.GetFileName(d);
                if (string.Equals(nome, "Default", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(nome, "Guest Profile", StringComparison.OrdinalIgnoreCase)
                    || nome.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase))
                    candidati.Add(nome);
            }
            // 2) Anche i profili che Local State dichiara (info_cache), con qualunque nome.
            try
            {
                var locState = Path.Combine(cartellaUtente, "Local State");
                if (File.Exists(locState))
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(locState));
                    if (doc.RootElement.TryGetProperty("profile", out var prof)
                        && prof.TryGetProperty("info_cache", out var cache)
                        && cache.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        // Every profile name declared in Local State is added, whatever its form.
                        // The checks below reject unusable names.
                        foreach (var p in cache.EnumerateObject()) candidati.Add(p.Name);
                    }
                }
            }
            catch (Exception ex) { PerchePocheVolte.Segna("cleanup", "Local State non letto", ex); }

            foreach (var nome in candidati)
            {
                if (nome.Length == 0 || nome == "." || nome == "..") continue;
                // Names with invalid file-name characters, such as a separator, are skipped, so a
                // Local State entry cannot point outside the user-data folder.
                if (nome.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) continue;
                var full = Path.Combine(cartellaUtente, nome);
                // A folder found both by name and in Local State is added only once.
                if (trovati.Contains(full, StringComparer.OrdinalIgnoreCase)) continue;
                var di = new DirectoryInfo(full);
                // Profile folders that are links are not followed, so no cache outside the
                // browser's folder is collected.
                if (!di.Exists || (di.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                trovati.Add(full);
            }
        }
        catch (Exception ex) { PerchePocheVolte.Segna("cleanup", "profili del browser non letti", ex); }
        return trovati;
    }

    public CleanupResult SvuotaIlCestino()
    {
        var cats = BuildCategories().Where(x => x.SpecialAction == "EmptyRecycleBin").ToList();
        // The bin is selected and measured before Clean, so the before/after comparison in
        // CleanDentro has real "before" figures.
        foreach (var x in cats) { x.IsSelected = true; ScanCategory(x); }
        var r = Clean(cats);
        // Da qui in poi lo spazio libero e' diverso: l'inventario di prima non vale piu'.
        InventarioPulizia.Dimentica();
        return r;
    }

    public CleanupResult PuliziaSicura() => PuliziaSicura(null);

    /// <summary>
    /// La pulizia periodica, con l'avanzamento riportato a chi chiama.
    /// </summary>
    public CleanupResult PuliziaSicura(Action<string, int>? passo) => PuliziaSicura(passo, false);

    /// <summary>
    /// La pulizia periodica con le scelte dell'utente; "prudente" lascia stare i file temporanei recenti.
    /// </summary>
    public CleanupResult PuliziaSicura(Action<string, int>? passo, bool prudente)
    {
        var cats = BuildCategories().ToList();
        // The stored choices for periodic cleanup override the default selection before anything
        // is measured.
        SceltePulizia.Correnti.PerLaPuliziaPeriodica(cats);
        // Il Cestino si misura prima, per sapere quanto se ne e' tolto.
        foreach (var c in cats)
            if (c.IsSelected && c.SpecialAction == "EmptyRecycleBin") ScanCategory(c);
        // Misurata reads Windows' reserve around the whole cleanup to separate the space that went
        // back to the reserve.
        var r = Misurata(() => Clean(cats, passo, null, prudente));
        InventarioPulizia.Dimentica();
        return r;
    }

    /// <summary>
    /// La zona di sicurezza se c'e' (vedi <see cref="ZonaDiSicurezza"/>); altrimenti la cancellazione diretta.
    /// </summary>
    public ZonaDiSicurezza? Zona { get; set; }

    /// <summary>
    /// Il disco e' gia' sceso sotto le soglie per cui conviene la zona di sicurezza (o non si legge):
    /// allora la pulizia si fa prudente.
    /// </summary>
    public bool SenzaZonaPerDiscoPieno()
    {
        // Without a safety zone there is nothing to skip, so cleanup is never forced into prudent
        // mode by this check.
        if (Zona == null) return false;
        try
        {
            // A failed disk reading counts as a full disk, so the cleanup turns prudent.
            var (liberi, totale) = LetturaDisco();
            return !ZonaDiSicurezza.Conviene(liberi, totale);
        }
        catch { return true; }
    }

    public CleanupResult Clean(IEnumerable<CleanupCategory> categories, Action<string, int>? passo = null, CampioneLavoro? campione = null, bool prudente = false)
    {
        var r = new CleanupResult();
        // Nel lavoro in corso: quello di chi chiama (se e' la pulizia) o uno nuovo.
        var esistente = LavoriInCorso.Trova("pulizia");
        // The registered cleanup belongs to this caller only when the AsyncLocal set by
        // IniziaLaPulizia on this logical flow holds the same ref. Another flow seeing the same
        // job does not count.
        bool mio = esistente != null && _lavoroDiChiChiama.Value == esistente.Rif;
        // Quale zona di sicurezza si usa: quella del lavoro a cui ci si e' messi (vedi IniziaLaPulizia), o una propria per chiamata diretta. La pulizia non parte con un'altra in corso.
        ZonaDiSicurezza.Turno? zonaUsata = null;
        if (!mio && Zona != null)
        {
            // The turn is taken without waiting. A null turn means another cleanup holds the zone,
            // so this one reports GiaInCorso and touches nothing.
            zonaUsata = Zona.PrendiIlTurno();   // senza aspettare: se c'e' gia' una pulizia non se ne fa un'altra
            if (zonaUsata == null)
            {
                r.GiaInCorso = true;
                Log.Info("cleanup", "pulizia non partita: ce n'e' gia' un'altra in corso");
                return r;
            }
        }
        try
        {
            // The && binds before the ||, so this joins an existing job either when the caller
            // owns it, or when no safety-zone turn was taken here and a cleanup job is already
            // registered. Otherwise CleanCoiTurni opens and closes its own job.
            return CleanCoiTurni(categories, passo, campione, prudente, r, esistente, mio || zonaUsata == null && esistente != null);
        }
        finally
        {
            // Only a turn taken in this method is released here. A turn taken by IniziaLaPulizia
            // is released in FinisciLaPulizia.
            zonaUsata?.Dispose();
        }
    }

    private CleanupResult CleanCoiTurni(IEnumerable<CleanupCategory> categories, Action<string, int>? passo, CampioneLavoro? campione, bool prudente, CleanupResult result, LavoroInCorso? esistente, bool siAggiunge)
    {
        var cts = new CancellationTokenSource();
        // A cleanup that joins a job already in the job centre neither starts nor finishes that
        // job. Its owner does both.
        bool mio = !siAggiunge;   // se la pulizia e' gia' registrata nel centro lavori, il lavoro e' di chi l'ha avviata: non se ne apre un altro e non lo si chiude qui
        if (mio) LavoriInCorso.Inizia("pulizia", Loc.T("Pulizia", "Cleanup"), "PuliziaPage", LavoriInCorso.OrigineCorrente, cts.Cancel);
        // A joined job takes its stop from the token stored by IniziaLaPulizia. If no entry exists
        // for that ref, the cleanup cannot be stopped from the job centre.
        var arresto = mio ? cts.Token : TokenDellaPulizia(esistente);   // quando il lavoro e' del centro, la sua fermata
        var all = (categories ?? Enumerable.Empty<CleanupCategory>()).ToList();
        // Categories that are unselected or on the user's exceptions are not counted. The minimum
        // of 1 keeps the percentage from dividing by zero when nothing is selected.
        int totali = Math.Max(1, all.Count(c => c.IsSelected && !c.MaiPulita));
        int viste = 0;
        string? ultima = null;
        Action<string, int>? passoDelLavoro = (nome, n) =>
        {
            // The same name is reported many times while its files are deleted, so it counts as a
            // new step only when the name changes.
            if (!string.IsNullOrEmpty(nome) && nome != ultima)
            {
                ultima = nome;
                viste++;
                // Progress is computed for the category just announced, so it counts the ones
                // already finished. With 4 categories the third name gives 100*2/4 = 50. Clamping
                // to 99 leaves 100 for Finisci. A joined job passes null and does not move the
                // owner's percentage.
                LavoriInCorso.Avanza("pulizia", mio ? Math.Clamp(100 * (viste - 1) / totali, 0, 99) : null,
                    Loc.T("Pulizia di: {0}", "Cleaning: {0}", nome));
            }
            passo?.Invoke(nome, n);
        };
        try { return CleanConLaZona(all, passoDelLavoro, campione, result, prudente, arresto); }
        finally
        {
            // The job is closed and the token source disposed only by the owner. This happens in
            // finally, so an exception still closes the job.
            if (mio) { LavoriInCorso.Finisci("pulizia", FiniscaBene(result), FraseDellaFine(result)); cts.Dispose(); }
        }
    }

    /// <summary>Il token da rispettare per un lavoro di pulizia avviato con <see cref="IniziaLaPulizia"/>.</summary>
    private static CancellationToken TokenDellaPulizia(LavoroInCorso? lavoro)
    {
        // The lock is needed because IniziaLaPulizia and FinisciLaPulizia change _fermate from
        // other flows.
        lock (_fermate) return lavoro != null && _fermate.TryGetValue(lavoro.Rif, out var c) ? c.Token : CancellationToken.None;
    }

    /// <summary>
    /// Inizia una pulizia autonoma (una per volta: con un'altra in corso non parte) e la registra
    /// nel centro lavori.
    /// </summary>
    public LavoroInCorso? IniziaLaPulizia(string origine)
    {
        ZonaDiSicurezza.Turno? turno = null;
        if (Zona != null)
        {
            turno = Zona.PrendiIlTurno();   // senza aspettare: se ce n'e' gia' una non se ne fa un'altra
            if (turno == null) { Log.Info("cleanup", "pulizia non partita: ce n'e' gia' un'altra in corso"); return null; }
        }
        var cts = new CancellationTokenSource();
        var lavoro = LavoriInCorso.Inizia("pulizia", Loc.T("Pulizia", "Cleanup"), "PuliziaPage", origine, cts.Cancel);
        // The stop and the turn are registered together under the lock, so FinisciLaPulizia always
        // finds both or neither.
        lock (_fermate)
        {
            _fermate[lavoro.Rif] = cts;
            if (turno != null) _turniDeiLavori[lavoro.Rif] = turno;
        }
        // The job ref is stored in the AsyncLocal so that later Clean calls from this same flow
        // recognise the job as their own and join it.
        _lavoroDiChiChiama.Value = lavoro.Rif;
        return lavoro;
    }

    /// <summary>Chiude la pulizia registrata da <see cref="IniziaLaPulizia"/>: la fermata e il turno si rilasciano qui.</summary>
    public static void FinisciLaPulizia(LavoroInCorso? lavoro, bool riuscito, string? frase)
    {
        if (lavoro == null) return;
        CancellationTokenSource? cts;
        ZonaDiSicurezza.Turno? turno;
        lock (_fermate)
        {
            // Entries are removed under the lock. Disposing happens after it, so the lock is never
            // held while releasing the turn.
            if (_fermate.TryGetValue(lavoro.Rif, out cts)) _fermate.Remove(lavoro.Rif); else cts = null;
            if (_turniDeiLavori.TryGetValue(lavoro.Rif, out turno)) _turniDeiLavori.Remove(lavoro.Rif); else turno = null;
        }
        // The AsyncLocal is cleared only when it points at this job, so a different job set on
        // this flow stays in place.
        if (_lavoroDiChiChiama.Value == lavoro.Rif) _lavoroDiChiChiama.Value = null;
        // The job is closed only if the registered cleanup is still this one, so a newer job with
        // the same name is not finished by mistake.
        if (LavoriInCorso.Trova("pulizia")?.Rif == lavoro.Rif)
            LavoriInCorso.Finisci("pulizia", riuscito, frase);
        cts?.Dispose();
        turno?.Dispose();
    }

    /// <summary>La pulizia e' andata "a buon fine" se e' partita e, quando e' stata fermata, ha comunque tolto qualcosa.</summary>
    internal static bool FiniscaBene(CleanupResult r) => r != null && !r.GiaInCorso && (!r.Fermata || r.BytesFreed > 0 || r.FilesDeleted > 0);

    /// <summary>La frase per quando la pulizia non e' partita perche' un'altra era gia' in corso.</summary>
    public static string FraseGiaInCorso => Loc.T("C'è già una pulizia in corso: questa non è partita e non ha toccato niente. Riprova quando l'altra è finita.",
        "A cleanup is already running: this one did not start and touched nothing. Try again when the other one has finished.");

    /// <summary>
    /// La frase per chi ha chiesto la pulizia: quello che e' stato tolto e poi, quando ce n'e',
    /// quello che e' rimasto.
    /// </summary>
    internal static string FraseDellaFine(CleanupResult? r)
    {
        if (r == null) return Loc.T("La pulizia non è riuscita.", "The cleanup did not succeed.");
        if (r.GiaInCorso) return FraseGiaInCorso;   // non e' partita: non ha toccato niente
        // A run that was not stopped and freed nothing reports either "nothing removed" plus the
        // rest, when files were skipped, or "nothing to remove".
        if (!r.Fermata && r.BytesFreed <= 0 && r.FilesDeleted == 0)
            return r.FilesSkipped > 0
                ? Loc.T("Pulizia completata: niente tolto.", "Cleanup completed: nothing removed.") + FraseDelResto(r)
                : Loc.T("Pulizia completata: non c'era niente da togliere.", "Cleanup completed: there was nothing to remove.");

        var verbo = r.Fermata ? Loc.T("Pulizia fermata", "Cleanup stopped") : Loc.T("Pulizia completata", "Cleanup completed");
        // Space really freed on the disk is preferred. If that is zero, for example when
        // everything went into the zone, the message reports the bytes removed instead.
        string fatto = r.BytesLiberatiDavvero > 0
            ? Loc.T("{0}: liberati {1} sul disco.", "{0}: {1} freed on the disk.", verbo, FormatBytes(r.BytesLiberatiDavvero))
            : Loc.T("{0}: tolti {1} di file inutili.", "{0}: {1} of useless files removed.", verbo, FormatBytes(r.BytesFreed));
        var bloccati = r.Fermata ? " " + Loc.T("Quello che era già pulito resta pulito.", "What was already cleaned stays clean.") : "";
        return fatto + FraseDelResto(r) + bloccati;
    }

    /// <summary>Il pezzo su quello che non e' ancora spazio libero, uguale per quando si e' fermata e quando ha finito tutto.</summary>
    internal static string FraseDelResto(CleanupResult? r, bool conIFileInUso = true)
    {
        if (r == null) return "";
        // Quel che va nella zona di sicurezza e quel che torna nella riserva di Windows non si vedono sul disco:
        // se non li si dice il numero non si spiega da solo.
        var pezzi = new List<string>();
        if (r.BytesMessiDaParte > 0)
            pezzi.Add(Loc.N(3, "{1} nella zona di sicurezza (si liberano fra 1 giorno)", "{1} nella zona di sicurezza (si liberano fra {0} giorni)",
                "{1} in the safety zone (freed in 1 day)", "{1} in the safety zone (freed in {0} days)", FormatBytes(r.BytesMessiDaParte)));
        if (r.BytesTornatiAllaRiserva > 0)
            pezzi.Add(Loc.T("{0} restano a Windows nel suo spazio riservato", "{0} stay with Windows in its reserved space", FormatBytes(r.BytesTornatiAllaRiserva)));
        string quali = "";
        if (pezzi.Count > 0)
        {
            var unisci = string.Join(Loc.T(" e ", " and "), pezzi);
            // When nothing is free yet, the zone and reserve amounts explain why free space did
            // not change.
            quali = r.BytesLiberatiDavvero > 0 ? " " + Loc.T("Altri {0}.", "Another {0}.", unisci)
                                               : " " + Loc.T("Lo spazio libero non cambia: {0}.", "The free space doesn't change: {0}.", unisci);
        }
        // In fondo, i file rimasti perche' in uso.
        return conIFileInUso && r.FilesSkipped > 0
            ? quali + " " + Loc.N(r.FilesSkipped, "1 file in uso resta.", "{0} file in uso restano.", "1 file in use stays.", "{0} files in use stay.")
            : quali;
    }

    /// <summary>
    /// Esegue una pulizia misurando la riserva di Windows prima e dopo: la parte dello spazio tolto che
    /// e' tornata alla riserva si annota a parte, mai oltre quanto le cancellazioni hanno liberato.
    /// </summary>
    public static CleanupResult Misurata(Func<CleanupResult> lavoro)
    {
        var andata = RiservaDiWindows.Adesso();
        var r = lavoro() ?? new CleanupResult();
        // The reserve is re-read only when a first reading exists, the cleanup ran, and something
        // was freed. Otherwise BytesTornatiAllaRiserva stays at its default.
        if (andata.Count > 0 && !r.GiaInCorso && r.BytesFreed > 0)
        {
            long ridati = RiservaDiWindows.TornatiAllaRiserva(andata, RiservaDiWindows.Adesso());
            // Mai piu' di quello che le cancellazioni hanno liberato davvero: il resto sarebbe Windows.
            r.BytesTornatiAllaRiserva = Math.Min(ridati, Math.Max(0, r.BytesFreed - r.BytesMessiDaParte));
        }
        return r;
    }

    private CleanupResult CleanConLaZona(IEnumerable<CleanupCategory> categories, Action<string, int>? passo, CampioneLavoro? campione, CleanupResult result, bool prudente, CancellationToken ct)
    {
        ZonaDiSicurezza.Pulizia? zona = null;
        if (Zona != null)
        {
            var (liberi, totale) = LetturaDisco();
            if (ZonaDiSicurezza.Conviene(liberi, totale))
            {
                // The zone is opened only when the disk still has room for it. Deletions then go
                // through CancellaDentro.ZonaAperta for the whole run.
                zona = Zona.Apri(DateTime.Now);
                CancellaDentro.ZonaAperta = zona;
            }
            else
            {
                // Disco gia' pieno: niente zona di sicurezza, si cancella direttamente e con prudenza.
                result.ZonaSaltataPerDiscoPieno = true;
                // When the disk is already short of space, cleanup deletes directly. Forcing
                // prudent mode spares the last 24 hours of temporary files, because nothing can be
                // recovered from the zone.
                prudente = true;
            }
        }
        try { return CleanDentro(categories, passo, campione, result, prudente, ct); }
        finally
        {
            // The static ZonaAperta is cleared before the zone is closed, so no later deletion can
            // reach a closed zone.
            CancellaDentro.ZonaAperta = null;
            if (zona != null)
            {
                // The set-aside totals are read before Chiudi, while the zone still holds them.
                result.FilesMessiDaParte = zona.Quanti;
                result.BytesMessiDaParte = zona.Byte;
                try { zona.Chiudi(); } catch (Exception ex) { Log.Warn("zona", "chiusura: " + ex.Message); }
            }
        }
    }

    private CleanupResult CleanDentro(IEnumerable<CleanupCategory> categories, Action<string, int>? passo, CampioneLavoro? campione, CleanupResult result, bool prudente, CancellationToken ct = default)
    {
        // L'elenco dei processi si legge alla prima categoria che ne ha bisogno.
        HashSet<string>? processi = null;

        foreach (var category in categories)
        {
            if (ct.IsCancellationRequested) { result.Fermata = true; break; }
            if (!category.IsSelected) continue;
            if (category.MaiPulita) continue;   // l'utente l'ha messa fra le proprie eccezioni: non si tocca, nemmeno se e' spuntata
            // NonOraPerche is set by BuildCategories. A non-empty reason excludes the item even if
            // a stored choice selects it again.
            if (category.NonOraPerche.Length > 0) continue;   // esclusa alla BuildCategories: non la tocca neanche una scelta a mano piu' vecchia

            // Windows Update sta lavorando: la sua cartella non si tocca. Controllato a ogni pulizia, non solo
            // quando si decidono le spunte.
            if (category.AreaDiWindowsUpdate)
            {
                string perCui = "";
                // Windows Update's state is checked again at cleanup time, because it can change
                // between building the list and running the cleanup.
                try { perCui = PercheNonToccareWindowsUpdate?.Invoke() ?? ""; } catch { }
                if (perCui.Length > 0)
                {
                    Log.Info("cleanup", "voce saltata (" + category.Name + "): " + perCui);
                    result.FilesSkipped += category.FileCount;
                    passo?.Invoke(category.Name, category.FileCount);
                    continue;
                }
            }

            if (category.Processi.Count > 0)
            {
                // The process list is read once, at the first category that names processes, and
                // reused for the rest of the run. A null result counts as no process running.
                processi ??= ProcessiInEsecuzione() ?? new HashSet<string>();
                if (ProgrammiAperti.Aperto(category.Processi, processi))
                {
                    // The short program name, when present, is what appears in the result. It is
                    // added only once even if several categories belong to it.
                    var nome = category.Programma.Length > 0 ? category.Programma : category.Name;
                    if (!result.ProgrammiAperti.Contains(nome)) result.ProgrammiAperti.Add(nome);
                    Log.Warn("cleanup", $"{nome} e' aperto: voce saltata ({category.Name})");
                    result.FilesSkipped += category.FileCount;
                    passo?.Invoke(category.Name, category.FileCount);
                    continue;   // il programma aperto si ricorda nel risultato
                }
            }

            // Si annuncia la voce prima di cominciarla.
            if (passo != null) passo(category.Name, 0);

            if (category.SpecialAction == "EmptyRecycleBin")
            {
                // Le misure prima, gia' fatte dalla scansione della voce.
                long bytePrima = category.SizeBytes;
                int filePrima = category.FileCount;
                if (passo != null) passo(category.Name, 0);
                campione?.Su(category.Name);   // lo svuotamento e' un'unica mossa

                bool shell = false;
                try { shell = EmptyRecycleBin(); }
                catch (Exception e) { Log.Warn("cleanup", "cestino: svuotamento interrotto: " + e.Message); }

                // Le misure DOPO: quello che e' ancora li' non si e' tolto.
                long byteDopo = 0; int fileDopo = 0;
                // When EmptyRecycleBin reports the bin empty, the "after" values stay 0, so
                // everything measured before counts as removed. If the re-measure fails, the
                // "before" values are used, so nothing is credited.
                if (!shell)
                {
                    try { var m = GetRecycleBinSize(); byteDopo = m.bytes; fileDopo = m.file; }
                    catch (Exception e) { Log.Warn("cleanup", "cestino: rimisura non riuscita: " + e.Message); byteDopo = bytePrima; fileDopo = filePrima; }
                }
                // Freed amounts come from the before/after difference, never negative. With 10
                // items and 500 bytes before and 3 items and 200 bytes after, this gives 300 bytes
                // freed, 7 removed and 3 counted as skipped.
                var (liberati, tolti, rimastiSporadici) = EsitoDelCestino(bytePrima, filePrima, byteDopo, fileDopo);
                result.BytesFreed += liberati;
                result.FilesDeleted += tolti;
                result.FilesSkipped += rimastiSporadici;
                campione?.Fatti(tolti, liberati);
                if (passo != null) passo(category.Name, filePrima);
            }
            else if (category.SpecialAction == AzioneOttimizzazioneRecapito)
            {
                campione?.Su(category.Name);
                // Cifre reali, misurate prima e dopo il comando.
                var (byte0, file0) = MisuraCartelle(category.Paths);
                bool comando = false;
                try { comando = SvuotaOttimizzazioneRecapito?.Invoke() ?? false; }
                catch (Exception ex) { Log.Warn("cleanup", "ottimizzazione recapito: " + ex.Message); }
                // Quello che e' ancora li' non si e' liberato.
                var (byte1, file1) = MisuraCartelle(category.Paths);
                // Delivery Optimization is emptied by Windows, so the gain is read from the
                // folders: measured before the command and again after it. Files still present
                // afterwards count as skipped.
                long liberati = LiberatiDallaRimisura(byte0, byte1);
                int tolti = Math.Max(0, file0 - file1);
                result.BytesFreed += liberati;
                result.FilesDeleted += tolti;
                result.FilesSkipped += Math.Max(0, file1);
                campione?.Fatti(tolti, liberati);
                // 1048576 bytes is one MiB. Integer division rounds down, so anything under 1 MiB
                // is logged as 0.
                Log.Info("cleanup", "ottimizzazione recapito: comando " + (comando ? "riuscito" : "non riuscito") + ", " + (liberati / 1048576) + " MB liberati (riletto)");
                passo?.Invoke(category.Name, category.FileCount);
            }
            else
            {
                var avanz = new AvanzamentoLimitato(passo, 100);
                var cron = Stopwatch.StartNew();
                long liberati = 0; int tolti = 0; int saltati = 0;
                foreach (var path in category.Paths)
                {
                    // A stop is checked before each path. Files already deleted in earlier paths
                    // stay deleted, and the partial totals are still added to the result below.
                    if (ct.IsCancellationRequested) { result.Fermata = true; break; }
                    if (!Directory.Exists(path)) continue;
                    if (SafetyGuard.IsUnsafeFileCleanupRoot(path)) { Log.Warn("cleanup", "Percorso saltato (radice non sicura per pulizia file): " + path); continue; }
                    // La radice reale della cartella: se non si verifica, o porta altrove con un collegamento, non si tocca.
                    string radiceReale = CancellaDentro.RadiceVerificata(path);
                    if (radiceReale.Length == 0) { Log.Warn("cleanup", "Percorso saltato (non verificabile o porta altrove con un collegamento): " + path); continue; }
                    // Le cartelle temporanee sono cartelle di lavoro dei programmi: lo si sa dalla voce o dalla sonda dei temporanei.
                    bool cartellaDiLavoro = category.CartellaDiLavoroDeiProgrammi || UninstallerService.NeiTemporanei(path, UninstallerService.SondaTemporanee.Invoke());
                    DateTime? limite = prudente ? DateTime.UtcNow - EtaMinimaNelTemp : null;
                    // The listing is taken once before deleting, so files created during the
                    // deletion are left for the next run.
                    var voci = DirectorySize.EnumerateFilesConDimensioneEData(path).ToList();
                    // Le sottocartelle in cui un programma ha ancora file aperti: non si svuotano alla fine.
                    var cartelleInUso = new System.Collections.Concurrent.ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
                    if (cartellaDiLavoro)
                    {
                        // Per sottocartella di primo livello: ogni gruppo e' il lavoro di un programma e si tratta insieme.
                        var radice = path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                        // Groups run in parallel with CancellationToken.None, so a group that has
                        // started always finishes. A stop request is only honoured between paths
                        // and between categories, so no work folder is left half-emptied.
                        Parallel.ForEach(voci.GroupBy(f => SottocartellaDiPrimoLivello(radice, f.Item1), StringComparer.OrdinalIgnoreCase).ToList(), CancellazioneVeloce.Opzioni(CancellationToken.None), gruppo =>
                        {
                            if (gruppo.Key.Length == 0)   // voce diretta nella cartella: una per una
                            {
                                foreach (var (file, length, dataModifica) in gruppo)
                                {
                                    // In prudent mode a file modified after the limit, that is in
                                    // the last 24 hours, is left in place and is not counted as
                                    // skipped.
                                    if (limite != null && dataModifica > limite) continue;
                                    campione?.Su(file);
                                    if (CancellaUno(file, length, radiceReale)) { Interlocked.Add(ref liberati, length); Interlocked.Increment(ref tolti); campione?.Fatti(1, length); }
                                    else Interlocked.Increment(ref saltati);
                                    avanz.Aggiungi(category.Name, 1);
                                }
                                return;
                            }
                            var fileDelGruppo = gruppo.Select(f => (f.Item1, f.Item2, f.Item3)).ToList();
                            // The last file of the group is reported as the current one, because
                            // the whole group is handled by one call.
                            campione?.Su(fileDelGruppo[fileDelGruppo.Count - 1].Item1);
                            var esito = CancellaDentro.CartellaDiLavoro(fileDelGruppo, limite, radiceReale);
                            campione?.Fatti(esito.Tolti, esito.Liberati);
                            // A subfolder where a program still holds files is recorded so that it
                            // is not removed among the empty folders at the end.
                            if (esito.InUso) cartelleInUso[gruppo.Key] = 0;
                            Interlocked.Add(ref liberati, esito.Liberati);
                            Interlocked.Add(ref tolti, esito.Tolti);
                            Interlocked.Add(ref saltati, esito.Saltati);
                            avanz.Aggiungi(category.Name, fileDelGruppo.Count);
                        });
                    }
                    else
                    {
                        Parallel.ForEach(voci, CancellazioneVeloce.Opzioni(CancellationToken.None), f =>
                        {
                            campione?.Su(f.Item1);
                            if (CancellaUno(f.Item1, f.Item2, radiceReale))
                            {
                                Interlocked.Add(ref liberati, f.Item2);
                                Interlocked.Increment(ref tolti);
                                campione?.Fatti(1, f.Item2);
                            }
                            else Interlocked.Increment(ref saltati);
                            avanz.Aggiungi(category.Name, 1);
                        });
                    }
                    // In fondo, a cancellazioni finite: le cartelle rimaste vuote.
                    var daSvuotare = path;
                    // Only work folders pass the in-use set. For other folders every empty
                    // subfolder can go.
                    var inUsoNelPath = cartellaDiLavoro ? new HashSet<string>(cartelleInUso.Keys, StringComparer.OrdinalIgnoreCase) : null;
                    // In work folders, subfolders touched in the last 24 hours are kept even
                    // outside prudent mode, because a program may be about to write into them.
                    DateTime? recenteInCartella = cartellaDiLavoro ? DateTime.UtcNow - EtaMinimaNelTemp : null;
                    TryRemoveEmptyDirectories(daSvuotare, inUsoNelPath, recenteInCartella);
                }
                avanz.Svuota();
                result.BytesFreed += liberati;
                result.FilesDeleted += tolti;
                result.FilesSkipped += saltati;
                Log.Info("cleanup", "categoria " + category.Name + ": " + tolti + " file tolti, " + saltati + " saltati, " + (liberati / (1024L * 1024)) + " MB in " + cron.ElapsedMilliseconds + " ms");
            }
        }

        // Lo spazio tolto per davvero: quello che finisce nella zona di sicurezza non e' ancora libero.
        Traguardi.Traguardi.SpazioLiberato(Math.Max(0, result.BytesFreed - (CancellaDentro.ZonaAperta?.Byte ?? 0)));
        // L'inventario di prima della pulizia non vale piu'.
        InventarioPulizia.Dimentica();
        return result;
    }

    // La misura del Cestino. Se la pulizia gira con un account diverso da quello della sessione, conta il
    // Cestino della sessione, letto dalle sue cartelle; altrimenti la misura di Windows, o quella delle
    // cartelle quando queste hanno piu' voci.
    internal static (long bytes, int file) GetRecycleBinSize()
    {
        // When the cleanup runs under an account other than the session's, only that session
        // user's bin is measured, from its folders.
        var (sidCestino, diSessione) = CestinoDiChi(SidDellaSessioneSicuro(), SidNostro());
        if (diSessione)
            return CestinoDaiFile(sidCestino);

        var (byte_, file) = CestinoDaWindows();
        // Windows' count is trusted unless the folders hold more $R entries than Windows reports.
        if (!ServeLaMisuraDaiFile(file, VociNelCestinoDaiFile()))
            return (byte_, file);

        var daiFile = CestinoDaiFile();
        // The folder measure replaces Windows' only when it actually finds more items.
        if (daiFile.file > file)
        {
            Log.Info("cleanup", "cestino: Windows dice " + file + " elementi, la cartella " + daiFile.file + ": vale la cartella");
            return daiFile;
        }
        return (byte_, file);
    }

    /// <summary>Il Cestino che la pulizia vuota e conta: dell'utente della sessione, se la pulizia gira con un altro account.</summary>
    internal static (string cestino, bool dellaSessione) CestinoDiChi(string? sidDellaSessione, string? sidNostro)
    {
        if (!string.IsNullOrWhiteSpace(sidDellaSessione) && !string.Equals(sidDellaSessione, sidNostro, StringComparison.OrdinalIgnoreCase))
            return (sidDellaSessione, true);
        // With no readable session SID, or one equal to this process's, the process's own bin is
        // used through the Shell.
        return (sidNostro, false);
    }

    // Il SID dell'utente della sessione, o null se non si legge.
    private static string? SidDellaSessioneSicuro()
    {
        try { return UtenteDellaSessione.SidDellaSessione(); } catch { return null; }
    }

    private static string? SidNostro()
    {
        try { return System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value; } catch { return null; }
    }

    // La misura di Windows, disco per disco; se nessun disco risponde, una sola chiamata per tutti.
    private static (long bytes, int file) CestinoDaWindows()
    {
        long byte_ = 0; long file = 0;
        bool visto = false;
        foreach (var radice in RadiciDeiDischiFissi())
        {
            var (ok, b, f) = InterrogaCestino(radice);
            if (!ok) continue;
            visto = true; byte_ += b; file += f;
        }
        // Nessuna radice ha risposto: una sola chiamata per tutti i dischi.
        if (!visto)
        {
            var (ok, b, f) = InterrogaCestino(null);
            // If the single call also fails, the result stays 0 bytes and 0 items.
            if (ok) { byte_ = b; file = f; }
        }
        // Counts above int.MaxValue are capped instead of wrapping to a negative number.
        return (byte_, (int)Math.Min(file, int.MaxValue));
    }

    private static (bool ok, long bytes, long elementi) InterrogaCestino(string? radice)
    {
        try
        {
            // cbSize must hold the struct's marshalled size, or the call fails.
            var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
            if (SHQueryRecycleBin(radice, ref info) == 0)
                return (true, info.i64Size, info.i64NumItems);
        }
        catch (Exception e) { PerchePocheVolte.Segna("pulizia", "cestino non interrogabile", e); }
        return (false, 0, 0);
    }

    // Le radici dei dischi fissi pronti.
    private static IEnumerable<string> RadiciDeiDischiFissi()
    {
        System.IO.DriveInfo[] dischi;
        try { dischi = System.IO.DriveInfo.GetDrives(); }
        catch { yield break; }
        foreach (var d in dischi)
        {
            bool fisso = false;
            try { fisso = d.DriveType == System.IO.DriveType.Fixed && d.IsReady; }
            catch { }
            if (fisso) yield return d.RootDirectory.FullName;
        }
    }

    // Le cartelle si misurano quando hanno piu' voci di quante ne conti Windows.
    internal static bool ServeLaMisuraDaiFile(int elementiPerWindows, int vociNellaCartella)
    {
        return vociNellaCartella > elementiPerWindows;
    }

    // Un collegamento (reparse point) non si segue.
    internal static bool EUnCollegamento(string voce)
    {
        try { return (File.GetAttributes(voce) & FileAttributes.ReparsePoint) != 0; }
        catch { return false; }
    }

    // Cancella in parallelo i file di una cartella profonda, prima di toglierla: senza seguire i collegamenti
    // e saltando quello che non si legge.
    internal static void CancellaIFileInParallelo(string cartella)
    {
        // A link as the starting folder is not entered. Links inside it are skipped by
        // AttributesToSkip.
        if (EUnCollegamento(cartella)) return;
        var opzioni = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            IgnoreInaccessible = true,
        };
        // Parallelism is between 2 and 8. With 4 processors, 4 files are deleted at once.
        Parallel.ForEach(Directory.EnumerateFiles(cartella, "*", opzioni),
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Math.Min(8, Environment.ProcessorCount)) },
            file =>
            {
                try { File.Delete(file); }
                catch { try { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); } catch { } }
            });
    }

    // Le voci nelle cartelle del Cestino ($Recycle.Bin\<sid>) di tutti i dischi fissi.
    // Il sid e le radici dei dischi si passano dall'esterno solo nei test.
    internal static int VociNelCestinoDaiFile(string? sid = null, IEnumerable<string>? radici = null)
    {
        int voci = 0;
        // Without a SID the folder under $Recycle.Bin is unknown, so 0 is returned rather than
        // scanning every user's folders.
        try { if (sid == null) sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value; } catch { }
        if (string.IsNullOrEmpty(sid)) return 0;
        foreach (var radice in radici ?? RadiciDeiDischiFissi())
        {
            try
            {
                string radiceRecycle = Path.Combine(radice, "$Recycle.Bin", sid);
                if (!Directory.Exists(radiceRecycle)) continue;
                // Una voce del Cestino sono due cose: `$R<nome>` il contenuto e `$I<nome>` l'originale
                // e la data. Si contano i `$R`.
                voci += Directory.EnumerateFileSystemEntries(radiceRecycle, "$R*").Count();
            }
            catch { }
        }
        return voci;
    }

    // La misura del Cestino dalle sue cartelle: le voci `$R` e quanto pesano.
    internal static (long bytes, int file) CestinoDaiFile(string? sid = null, IEnumerable<string>? radici = null)
    {
        long byte_ = 0; int file = 0;
        try { if (sid == null) sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value; } catch { }
        if (string.IsNullOrEmpty(sid)) return (0, 0);
        foreach (var radice in radici ?? RadiciDeiDischiFissi())
        {
            string radiceRecycle = Path.Combine(radice, "$Recycle.Bin", sid);
            try
            {
                if (!Directory.Exists(radiceRecycle)) continue;
                foreach (var elemento in Directory.EnumerateFileSystemEntries(radiceRecycle, "$R*"))
                {
                    file++;
                    try
                    {
                        // A $R entry can be a file or a whole deleted folder; a folder is measured
                        // recursively.
                        if (File.Exists(elemento)) byte_ += new FileInfo(elemento).Length;
                        else byte_ += DirectorySize.Measure(elemento).Item1;
                    }
                    catch { }
                }
            }
            catch (Exception e) { PerchePocheVolte.Segna("pulizia", "cartella del cestino non leggibile", e); }
        }
        return (byte_, file);
    }

    // Quanto si e' tolto dal Cestino e quanti file sono rimasti.
    internal static (long bytes, int file, int dariprovare) EsitoDelCestino(long bytePrima, int filePrima, long byteDopo, int fileDopo)
        => (Math.Max(0, bytePrima - Math.Max(0, byteDopo)), Math.Max(0, filePrima - Math.Max(0, fileDopo)), Math.Max(0, fileDopo));

    // Svuota il Cestino direttamente dalle sue cartelle: ogni `$R<nome>` e il suo `$I<nome>`.
    // Restituisce quante voci `$R` sono state tolte.
    internal static int TogliDalCestinoDaiFile(string? sid = null, IEnumerable<string>? radici = null, bool inParallelo = false)
    {
        int tolti = 0;
        try { if (sid == null) sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value; } catch { }
        if (string.IsNullOrEmpty(sid)) return 0;
        foreach (var radice in radici ?? RadiciDeiDischiFissi())
        {
            string radiceRecycle = Path.Combine(radice, "$Recycle.Bin", sid);
            List<string> elementiDellaRadice;
            try
            {
                if (!Directory.Exists(radiceRecycle)) continue;
                elementiDellaRadice = Directory.EnumerateFileSystemEntries(radiceRecycle, "$R*").Concat(Directory.EnumerateFileSystemEntries(radiceRecycle, "$I*")).ToList();
            }
            catch (Exception e) { Log.Warn("cleanup", "cestino: " + radiceRecycle + " non letta: " + e.Message); continue; }
            foreach (var elemento in elementiDellaRadice)
            {
                try
                {
                    if (File.Exists(elemento))
                    {
                        // Attributes are reset first because File.Delete fails on read-only files.
                        File.SetAttributes(elemento, FileAttributes.Normal);   // un file in sola lettura non si cancella
                        File.Delete(elemento);
                    }
                    else if (EUnCollegamento(elemento)) Directory.Delete(elemento, recursive: false); // il collegamento si toglie senza seguirlo
                    else
                    {
                        if (inParallelo) CancellaIFileInParallelo(elemento);
                        Directory.Delete(elemento, recursive: true);
                    }
                    // Only $R entries are counted, so each deleted item counts once although it is
                    // made of two entries.
                    if (Path.GetFileName(elemento).StartsWith("$R", StringComparison.Ordinal)) tolti++;
                }
                catch (Exception e) { Log.Warn("cleanup", "cestino: elemento non tolto: " + e.Message); }
            }
        }
        return tolti;
    }

    // Svuota il Cestino. Quello dell'utente della sessione, se diverso, si svuota dalle cartelle; altrimenti
    // prima le cartelle, poi Shell, e se resta qualcosa un ultimo passaggio. Vero se il Cestino e' vuoto.
    private static bool EmptyRecycleBin()
    {
        var (sidCestino, diSessione) = CestinoDiChi(SidDellaSessioneSicuro(), SidNostro());
        if (diSessione)
        {
            // Another user's bin cannot be emptied through this process's Shell, so it is emptied
            // from its folders. Success means nothing is left when counted again.
            int tolti = TogliDalCestinoDaiFile(sidCestino, inParallelo: true);
            int restanti = CestinoDaiFile(sidCestino).file;
            Log.Info("cleanup", "cestino dell'utente della sessione: " + tolti + " elementi tolti dalle cartelle, ne restano " + restanti);
            return restanti == 0;
        }

        var swTotal = System.Diagnostics.Stopwatch.StartNew();
        // Folders go first, in parallel. The Shell then handles what the folders could not, and
        // Windows' own bookkeeping.
        int tutti = TogliDalCestinoDaiFile(null, inParallelo: true);
        long msFile = swTotal.ElapsedMilliseconds;
        bool shell = EmptyRecycleBinWindows();
        Log.Info("cleanup", "cestino: " + tutti + " elementi tolti dalle cartelle in " + msFile + " ms, Windows in " + (swTotal.ElapsedMilliseconds - msFile) + " ms");
        // A count of zero after the Shell ends the work. Otherwise a sequential folder pass
        // retries the rest.
        int dopoShell = GetRecycleBinSize().file;
        if (dopoShell == 0) return true;
        // Ultimo passaggio per quel che e' rimasto.
        int tolti2 = TogliDalCestinoDaiFile(null, inParallelo: false);
        int rimasti = GetRecycleBinSize().file;
        Log.Info("cleanup", "cestino: Windows " + (shell ? "ha detto fatto" : "non ha svuotato") + ", restavano " + dopoShell + " elementi, tolti " + tolti2 + ", ne restano " + rimasti);
        return rimasti == 0;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    /// <summary>
    /// Pack 8 keeps the two 64-bit fields at the offsets shell32 expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct SHQUERYRBINFO { public int cbSize; public long i64Size; public long i64NumItems; }

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, uint dwFlags);

    private const uint SHERB_NOCONFIRMATION = 0x00000001;
    private const uint SHERB_NOPROGRESSUI = 0x00000002;
    private const uint SHERB_NOSOUND = 0x00000004;

    // Il Cestino di tutti i dischi in un'unica chiamata; se non riesce, disco per disco.
    // E_UNEXPECTED (0x8000FFFF) arriva quando il Cestino e' gia' vuoto: vale come riuscito.
    private static bool EmptyRecycleBinWindows()
    {
        try
        {
            int r = SHEmptyRecycleBin(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND);
            Log.Info("cleanup", "cestino: SHEmptyRecycleBin 0x" + r.ToString("X8"));
            // 0x8000FFFF counts as success, as the comment above explains. Any other code triggers
            // the per-disk attempt.
            if (r == 0 || r == unchecked((int)0x8000FFFF)) return true;
            bool visto = false;
            foreach (var radice in RadiciDeiDischiFissi())
            {
                int rr = SHEmptyRecycleBin(IntPtr.Zero, radice, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND);
                // The per-disk result is true if at least one disk answered with success.
                if (rr == 0 || rr == unchecked((int)0x8000FFFF)) visto = true;
            }
            return visto;
        }
        catch (Exception ex) { Log.Warn("cleanup", "impossibile svuotare il Cestino: " + ex.Message); }
        return false;
    }

    // ---- Elimina ----

    private static void TryRemoveEmptyDirectories(string root, HashSet<string>? cartelleInUso = null, DateTime? limiteUtc = default)
    {
        // Dalle piu' profonde in su. Mai la radice, mai una cartella in uso, mai una cartella piu' recente del limite.
        foreach (var dir in DirectorySize.EnumerateDirectoriesSafe(root, false).OrderByDescending(d => d.Length))
        {
            try
            {
                // A trailing separator is appended before the prefix test, so an in-use "Temp\ab\"
                // does not also protect "Temp\abc".
                if (cartelleInUso != null && DentroUnaCartellaInUso(dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, cartelleInUso))
                    continue;
                if (limiteUtc != null)
                {
                    var di = new DirectoryInfo(dir);
                    // The later of creation and last write is used, so a folder that was just
                    // created and is still empty counts as recent.
                    var piuRecente = di.LastWriteTimeUtc > di.CreationTimeUtc ? di.LastWriteTimeUtc : di.CreationTimeUtc;
                    if (piuRecente > limiteUtc) continue;
                }
                // Only folders with no entries at all are deleted, and Directory.Delete without
                // recursion fails if something appeared in the meantime.
                if (!Directory.EnumerateFileSystemEntries(dir).Any())
                    Directory.Delete(dir);
            }
            catch
            {
                // ignora errori (file in uso, permessi): meglio lasciare la cartella vuota che rischiare disturbi
            }
        }
    }

    // Una dimensione leggibile: byte, KB, GB (da circa 1 MB in su) o TB, nella cultura dell'interfaccia.
    // Con zeroText, lo zero si scrive con quel testo.
    public static string FormatBytes(long bytes, string? zeroText = null)
    {
        // zeroText replaces only exact zero. Negative values are formatted with their sign.
        if (bytes == 0 && zeroText != null) return zeroText;
        var ic = Loc.CulturaDeiNumeri;   // la stessa dell'interfaccia
        long assoluti = Math.Abs(bytes);
        // The GB form starts at 1,024,000 bytes, just under 1 MiB. For example, 1,500,000 bytes is
        // passed as 1,500,000 / 1,073,741,824 ≈ 0.0014 GB.
        if (assoluti >= 1_024_000L && assoluti < 1024L * 1024 * 1024 * 1024)
            return TestiVitali.Gb(bytes / 1_073_741_824.0, ic);
        // From 1 TiB up, one decimal is shown: 1.5 TiB prints as "1.5 TB".
        if (assoluti >= 1024L * 1024 * 1024 * 1024)
            return (bytes / (1024.0 * 1024 * 1024 * 1024)).ToString("0.#", ic) + " TB";
        // Under 1024 bytes the value prints in bytes. English uses the plural form for every value
        // except exactly 1.
        if (assoluti < 1024L) return bytes.ToString("0", ic) + (Loc.English && assoluti != 1 ? " bytes" : " byte");
        // KB rounds halves away from zero: 1536 bytes is 1.5 KB and prints as "2 KB".
        return (Math.Round(bytes / 1024.0, MidpointRounding.AwayFromZero)).ToString("0", ic) + " KB";
    }

    public Func<HashSet<string>> ProcessiInEsecuzione { get; set; } = ProgrammiAperti.Leggi;

    /// <summary>Perche' la cartella di Windows Update non si deve toccare adesso ("" se si puo'). Nei test automatici e' sempre "".</summary>
    public Func<string> PercheNonToccareWindowsUpdate { get; set; } = () =>
        Recupero.AccessoAiDischi.SottoProveAutomatiche ? "" : Risoluzioni.RiavvioInAttesa.PercheNonAdesso(Risoluzioni.RiavvioInAttesa.LeggiSenzaChiedere());

    /// <summary>
    /// Lo svuotamento della cache di condivisione degli aggiornamenti, fatto da Windows stesso
    /// (Delete-DeliveryOptimizationCache -Force). Vero se il comando e' riuscito.
    /// </summary>
    public Func<bool> SvuotaOttimizzazioneRecapito { get; set; } = () =>
    {
        // The command runs in a separate PowerShell process with no profile and no prompts, and
        // with the 120000 limit passed to the runner. A failure returns false and is logged.
        var r = ProcessRunner.Run("powershell.exe", new[] { "-NoProfile", "-NonInteractive", "-Command", "Delete-DeliveryOptimizationCache -Force" }, 120000);
        // StdErr may be null, so it is replaced with "" before trimming.
        if (!r.Ok) Log.Warn("cleanup", "Delete-DeliveryOptimizationCache non riuscito (" + r.ExitCode + "): " + (r.StdErr ?? "").Trim());
        return r.Ok;
    };

    // Lo spazio libero e totale del disco di Windows in GB; (-1, -1) se non si legge.
    public Func<(double liberi, double totale)> LetturaDisco { get; set; } = () =>
    {
        var info = SpazioDisco.DiWindows();
        // (-1, -1) is the unreadable marker. ZonaDiSicurezza.Conviene receives it as it is.
        return info == null ? (-1, -1) : (info.LiberiGb, info.TotaleGb);
    };
}
