using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using BraleTra.Helpers;
using Path = System.IO.Path;

namespace BraleTra.Services;

public class BrowserCleanupCategory
{
    public string BrowserName { get; set; } = "";
    public string CategoryName { get; set; } = "";
    public string Description { get; set; } = "";
    public long SizeBytes { get; set; }
    public bool IsSelected { get; set; }
    public List<string> Files { get; set; } = new();

    public string SizeReadable => CleanupService.FormatBytes(SizeBytes);
    /// <summary>Solo le cache (si ricreano da sole).</summary>
    public bool ESoloCache { get; set; }

    /// <summary>Categoria dei cookie: la pulizia passa per una via propria, che tiene i siti scelti.</summary>
    public bool SonoCookie { get; set; }
}

/// <summary>
/// Outcome of a browser cleanup. Inherits total accounting from
/// <see cref="CleanupResult"/>; adds the list of browsers that were skipped because
/// they were still running.
/// </summary>
public sealed class BrowserCleanupResult : CleanupResult
{
    /// <summary>Browsers skipped because they were running. Alias for
    /// <see cref="CleanupResult.ProgrammiAperti"/>.</summary>
    public List<string> SkippedBrowsers => ProgrammiAperti;
    /// <summary>True when at least one browser was skipped because it was running.</summary>
    public bool HasSkippedBrowsers => SkippedBrowsers.Count > 0;
}

/// <summary>
/// Svuota cache, cronologia e cookie dei browser Chromium e le cache, i moduli e i cookie
/// di Firefox. Un browser aperto non si pulisce.
/// </summary>
public sealed class BrowserCleanupService
{
    /// <summary>Il nome del processo di ogni browser (senza estensione) e i suoi nomi brevi.</summary>
    internal static readonly (string Processo, string[] Nomi)[] ProcessiDeiBrowser = new[]
    {
        ("chrome",  new[] { "Chrome" }),
        ("msedge",  new[] { "Edge" }),
        ("firefox", new[] { "Firefox" }),
        ("brave",   new[] { "Brave" }),
        ("vivaldi",  new[] { "Vivaldi" }),
        ("opera",    new[] { "Opera", "Opera GX" }),
    };

    /// <summary>I nomi brevi dei browser che corrispondono a un nome di processo.</summary>
    internal static string[] NomiBrowserDelProcesso(string processName)
    {
        // The match is exact and case-sensitive, so callers pass names through
        // ProgrammiAperti.Normale first. An unknown process gives an empty array. "opera" gives
        // both Opera and Opera GX.
        return ProcessiDeiBrowser.Where(p => p.Processo == processName).SelectMany(p => p.Nomi).ToArray();
    }

    /// <summary>I nomi di processo di un browser dato col suo nome breve.</summary>
    internal static List<string> ProcessiDelBrowser(string nomeBreve)
    {
        // The short name is matched ignoring case. An unknown name gives an empty list.
        return ProcessiDeiBrowser.Where(p => p.Nomi.Contains(nomeBreve, StringComparer.OrdinalIgnoreCase))
                                 .Select(p => p.Processo).ToList();
    }

    /// <summary>I nomi brevi dei browser che sono fra i processi dati, ciascuno una volta sola.</summary>
    internal static List<string> BrowserAperti(IEnumerable<string> processi)
    {
        var aperti = new List<string>();
        // A null sequence counts as no processes. Names are kept in first-seen order, and each
        // appears once even if several processes map to it.
        foreach (string processo in processi ?? Enumerable.Empty<string>())
        {
            foreach (string nome in NomiBrowserDelProcesso(ProgrammiAperti.Normale(processo)))
                if (!aperti.Contains(nome)) aperti.Add(nome);
        }
        return aperti;
    }

    public List<string> GetRunningBrowsers()
    {
        // A replacement delegate that returns null is treated as no processes running.
        return BrowserAperti(ProcessiInEsecuzione() ?? new HashSet<string>());
    }

    /// <summary>
    /// Quali processi girano: di norma <see cref="ProgrammiAperti.Leggi"/>. Sostituibile dalle prove.
    /// </summary>
    public Func<HashSet<string>> ProcessiInEsecuzione { get; set; } = ProgrammiAperti.Leggi;

    /// <summary>
    /// Elenca le categorie di dati dei browser, con la grandezza. La misura si ferma
    /// all'annullamento.
    /// </summary>
    public List<BrowserCleanupCategory> BuildCategories(CancellationToken ct = default)
    {
        var categories = new List<BrowserCleanupCategory>();

        var (_, localAppData, roamingAppData) = CleanupService.CartelleDellaPulizia();

        if (localAppData.Length > 0)
            categories.AddRange(BuildChromiumCategories(localAppData));

        if (localAppData.Length > 0 && roamingAppData.Length > 0)
            categories.AddRange(BuildFirefoxCategories(localAppData, roamingAppData));
        // Sizes are measured only after every category is built. Cancelling throws
        // OperationCanceledException partway, leaving some sizes unset.
        Misura(categories, ct);
        return categories;
    }

    /// <summary>
    /// Misura la grandezza di ogni categoria.
    /// </summary>
    internal void Misura(List<BrowserCleanupCategory> categories, CancellationToken ct = default)
    {
        foreach (var category in categories)
        {
            // Cancellation is checked before each category, and again inside directory
            // measurement.
            ct.ThrowIfCancellationRequested();
            category.SizeBytes = MeasureFiles(category.Files, ct);
        }
    }

    /// <summary>Pulisce le categorie selezionate il cui browser non gira; i cookie tengono i siti scelti dall'utente.</summary>
    public BrowserCleanupResult Clean(IEnumerable<BrowserCleanupCategory> categories, Action<string, int>? passo = null,
        BraleTra.Helpers.CampioneLavoro? campione = null)
    {
        var result = new BrowserCleanupResult();
        // Running browsers are read once, before the loop. A browser opened during the cleanup is
        // not noticed.
        var runningBrowsers = GetRunningBrowsers();

        foreach (var category in categories)
        {
            if (!category.IsSelected) continue;

            // A running browser makes the whole category skipped. All its paths count as skipped,
            // and progress still advances by that number so the bar reaches the end.
            if (runningBrowsers.Contains(category.BrowserName, StringComparer.OrdinalIgnoreCase))
            {
                // The browser name is added and warned about once, even when it owns many
                // categories.
                if (!result.SkippedBrowsers.Contains(category.BrowserName, StringComparer.OrdinalIgnoreCase))
                {
                    result.SkippedBrowsers.Add(category.BrowserName);
                    Log.Warn("BrowserCleanup", $"{category.BrowserName} e' in esecuzione: pulizia rifiutata (i file sono bloccati e la cancellazione sarebbe parziale).");
                }
                result.FilesSkipped += category.Files.Count;
                passo?.Invoke(category.BrowserName, category.Files.Count);
                continue;
            }

            passo?.Invoke(category.BrowserName + " - " + category.CategoryName, 0);
            // Cookie con siti da tenere: si cancellano dentro l'archivio, tranne quelli
            // dei siti che l'utente ha scelto in "Siti da cui non uscire".
            var tenuti = category.SonoCookie ? SceltePulizia.Correnti.SitiDaTenere : null;
            // The in-archive route is used only for cookie categories when at least one site is
            // kept. Otherwise cookie files are deleted whole, like any other category.
            if (tenuti is { Count: > 0 })
            {
                string? archivio = ArchivioDeiCookie(category);
                // If no archive file exists, this gives 0, and nothing is counted as deleted or
                // skipped. A negative value means the archive could not be opened.
                int rimasti = archivio == null ? 0 : CookieDelBrowser.CancellaTranne(archivio, tenuti);
                if (rimasti < 0)
                {
                    result.FilesSkipped++;
                    Log.Warn("BrowserCleanup", $"{category.BrowserName}: cookie non puliti, archivio non apribile; niente toccato.");
                }
                else if (rimasti > 0)
                    result.FilesDeleted++;
                passo?.Invoke(null, category.Files.Count);
                continue;
            }
            // Created per category, so the progress of one category is flushed before the next
            // starts.
            var avanz = new BraleTra.Helpers.AvanzamentoLimitato(passo);

            // Quanti file e quanti byte, cancellando su più thread.
            long liberati = 0;
            int eliminati = 0, saltati = 0;
            // The body runs in parallel, so the counters are only touched through Interlocked.
            Parallel.ForEach(category.Files, BraleTra.Helpers.CancellazioneVeloce.Opzioni(), file =>
            {
                try
                {
                    campione?.Su(file);
                    var fi = new FileInfo(file);
                    if (fi.Exists)
                    {
                        // The length is read before deleting, because after that it cannot be
                        // measured.
                        long prima = fi.Length;
                        // La cartella verificata: se porta altrove con un collegamento, il file si salta.
                        string radice = BraleTra.Helpers.CancellaDentro
                            .RadiceVerificata(fi.DirectoryName ?? "");
                        // An empty root means the verification failed. Throwing sends the path to
                        // the catch below, so it counts as skipped instead of deleted.
                        if (radice.Length == 0)
                            throw new IOException("la cartella porta altrove con un collegamento: " + file);
                        BraleTra.Helpers.CancellaDentro.File(file, radice);
                        Interlocked.Add(ref liberati, prima);
                        Interlocked.Increment(ref eliminati);
                        campione?.Fatti(1L, prima);
                    }
                    else if (Directory.Exists(file))
                    {
                        // Prima la grandezza, poi la cancellazione.
                        long sizeBefore = BraleTra.Helpers.DirectorySize.Bytes(file);
                        string radice = BraleTra.Helpers.CancellaDentro.RadiceVerificata(file);
                        // With an empty root or a failed delete, the folder counts as skipped and
                        // adds no bytes.
                        if (radice.Length > 0 && BraleTra.Helpers.SafetyGuard.TryDeleteDirectory(file))
                        {
                            Interlocked.Add(ref liberati, sizeBefore);
                            Interlocked.Increment(ref eliminati);
                        }
                        else Interlocked.Increment(ref saltati);
                    }
                }
                catch (Exception ex)   // file in uso o non eliminabile: saltato
                {
                    PerchePocheVolte.Segna("BrowserCleanup", "file non eliminato", ex);
                    Interlocked.Increment(ref saltati);
                }
                // Progress advances once per path, including paths that were missing or skipped.
                avanz.Aggiungi();
            });
            // Sends any progress still held back after the parallel loop ends.
            avanz.Svuota();
            result.BytesFreed += liberati;
            result.FilesDeleted += eliminati;
            result.FilesSkipped += saltati;
        }

        // Un passo cancellato non va pesato di nuovo alla pulizia successiva della stessa strada.
        InventarioPulizia.Dimentica();
        return result;
    }

    /// <summary>Costruisce le categorie dei browser Chromium: le cache condivise e, per ogni profilo, cache, cronologia e cookie.</summary>
    internal List<BrowserCleanupCategory> BuildChromiumCategories(string localAppData)
    {
        var categories = new List<BrowserCleanupCategory>();
        if (string.IsNullOrWhiteSpace(localAppData))
            return categories;

        foreach (var (nomeLungo, chunks) in CleanupService.BrowserChromium)
        {
            // The pieces in chunks are joined into one relative path under LocalAppData.
            string radice = Path.Combine(localAppData, Path.Combine(chunks));
            if (!Directory.Exists(radice)) continue;

            string nomeBreve = NomeBreve(nomeLungo);

            // Cache condivise: una sola riga per browser
            string[] cachePresenti = CachePresenti(radice);
            // The shared caches form a single category per browser, separate from the per-profile
            // caches.
            if (cachePresenti.Length > 0)
                categories.Add(MakeCategory(nomeBreve, Loc.T("Cache (generale)", "Cache (general)"),
                    Loc.T("Cache condivise da tutti i profili di questo browser. Si ricreano da sole.", "Caches shared by all the profiles of this browser. They are rebuilt automatically."),
                    true, cachePresenti));

            foreach (string profilo in GetProfileDirs(radice))
            {
                string nomeProfilo = Path.GetFileName(profilo);
                string[] caches = CachePresenti(profilo);
                if (caches.Length > 0)
                    categories.Add(MakeCategory(nomeBreve, Loc.T("Cache ({0})", "Cache ({0})", nomeProfilo),
                        Loc.T("File di cache della navigazione, che il browser ricrea da solo.", "Browsing cache files, which the browser rebuilds on its own."),
                        true, caches));

                // Cronologia: il database insieme al suo journal.
                string[] storia = EsistentiTraQuesti(
                    Path.Combine(profilo, "History"),
                    Path.Combine(profilo, "History-journal"));
                if (storia.Length > 0)
                    categories.Add(MakeCategory(nomeBreve, Loc.T("Cronologia ({0})", "History ({0})", nomeProfilo),
                        Loc.T("L'elenco dei siti visitati e dei file scaricati (i file restano dove sono). Cancellandolo, il browser non suggerisce più gli indirizzi già visitati.", "The list of visited sites and downloaded files (the files stay where they are). Once it's deleted, the browser no longer suggests addresses you've visited."),
                        false, storia));

                // Cookie del browser: di default non selezionati, perché cancellandoli
                // l'utente esce dai siti in cui è loggato.
                string[] cookie = EsistentiTraQuesti(FileDeiCookie(profilo));
                // Both the new and the old cookie locations are listed, and only the ones that
                // exist are kept.
                if (cookie.Length > 0)
                    categories.Add(Cookie(MakeCategory(nomeBreve, Loc.T("Cookie ({0})", "Cookies ({0})", nomeProfilo),
                        Loc.T("Cancellandoli esci dai siti, tranne quelli scelti in “Siti da cui non uscire”. All'inizio non è selezionato.", "Deleting them signs you out of sites, except those chosen in “Sites to stay signed in to”. Not selected at first."),
                        false, cookie)));
            }
        }
        return categories;
    }

    /// <summary>Il nome breve del browser: Chrome invece di Google Chrome, Edge invece di Microsoft Edge; gli altri restano com'è.</summary>
    internal static string NomeBreve(string nomeLungo)
    {
        if (nomeLungo == "Google Chrome") return "Chrome";
        if (nomeLungo == "Microsoft Edge") return "Edge";
        return nomeLungo;
    }

    /// <summary>Le cartelle di cache del motore Chromium che esistono in una radice, secondo l'elenco di <see cref="CleanupService.NomiDiCache"/>.</summary>
    static string[] CachePresenti(string bas)
    {
        var trovate = new List<string>();
        foreach (string nome in CleanupService.NomiDiCache)
        {
            string p = Path.Combine(bas, nome);
            try { if (Directory.Exists(p)) trovate.Add(p); } catch { }
        }
        return trovate.ToArray();
    }

    /// <summary>I percorsi che esistono davvero (file o cartella), gli altri no.</summary>
    static string[] EsistentiTraQuesti(params string[] percorsi)
    {
        var trovati = new List<string>();
        foreach (string p in percorsi)
        {
            try { if (File.Exists(p) || Directory.Exists(p)) trovati.Add(p); } catch { }
        }
        return trovati.ToArray();
    }

    /// <summary>
    /// I browser installati, col nome breve, letti dalle cartelle di
    /// <see cref="CleanupService.CartelleDellaPulizia"/>.
    /// </summary>
    public List<string> BrowserPresenti()
    {
        var (_, localAppData, roamingAppData) = CleanupService.CartelleDellaPulizia();
        return BrowserPresenti(localAppData, roamingAppData);
    }

    /// <summary>I browser di una radice LocalAppData e di una RoamingAppData date (per le prove, senza leggere il PC davvero).</summary>
    internal static List<string> BrowserPresenti(string localAppData, string roamingAppData)
    {
        var presenti = new List<string>();
        try
        {
            foreach (var (nomeLungo, pezzi) in CleanupService.BrowserChromium)
            {
                // A blank LocalAppData skips only the Chromium browsers. Firefox is still checked
                // below.
                if (string.IsNullOrWhiteSpace(localAppData)) continue;
                if (!Directory.Exists(Path.Combine(localAppData, Path.Combine(pezzi)))) continue;
                var nome = NomeBreve(nomeLungo);
                if (!presenti.Contains(nome)) presenti.Add(nome);
            }
            // Firefox is counted as installed only from its Roaming Profiles folder, not from the
            // LocalAppData caches.
            if (Directory.Exists(Path.Combine(roamingAppData ?? "", "Mozilla", "Firefox", "Profiles")))
                presenti.Add("Firefox");
        }
        catch { }
        return presenti;
    }

    /// <summary>
    /// La frase della sezione dei browser quando non c'è nulla da pulire: i browser
    /// trovati, o l'avviso che non ce n'è nessuno supportato.
    /// </summary>
    public static string FraseSezioneVuota(IReadOnlyList<string>? presenti)
    {
        if (presenti is not { Count: > 0 })
            return Loc.T("Nessun browser supportato trovato.", "No supported browser found.");
        return Loc.T("{0}: già pulito.", "{0}: already clean.", string.Join(", ", presenti));
    }

    /// <summary>Costruisce le categorie di Firefox: per ogni profilo cache, moduli e cookie.</summary>
    internal List<BrowserCleanupCategory> BuildFirefoxCategories(string localAppData, string roamingAppData)
    {
        var categories = new List<BrowserCleanupCategory>();

        string profilesDir = Path.Combine(roamingAppData ?? "", "Mozilla", "Firefox", "Profiles");
        // I profili sotto LocalAppData, dove stanno le cache
        string mozillaCache = CleanupService.ProfiliFirefox(localAppData);

        // I nomi dei profili che esistono, sotto Roaming e/o sotto LocalAppData.
        var profileDirs = new List<string>();
        // Profile folder names from both roots are merged, ignoring case, so a profile that exists
        // in only one root is still listed.
        foreach (string dir in new[] { profilesDir, mozillaCache })
        {
            try
            {
                if (!Directory.Exists(dir)) continue;
                foreach (string d in Directory.GetDirectories(dir))
                    if (!profileDirs.Contains(Path.GetFileName(d), StringComparer.OrdinalIgnoreCase))
                        profileDirs.Add(Path.GetFileName(d));
            }
            catch { }
        }

        foreach (string profName in profileDirs)
        {
            // The Roaming path is built even for profiles that exist only under LocalAppData. That
            // case is handled after the cache category.
            string profileDir = Path.Combine(profilesDir, profName);

            // Nome breve del profilo per il titolo: "abc.default-release" -> "default-release"
            string profShort = profName;
            // Names longer than 25 characters keep only the text after the first dot. With no dot,
            // IndexOf gives -1, so the start is 0 and the whole name stays.
            if (profShort.Length > 25) profShort = profShort.Substring(profShort.IndexOf('.') + 1);

            var caches = CleanupService.CacheDiUnProfiloFirefox(Path.Combine(mozillaCache, profName));

            if (caches.Count > 0)
                categories.Add(MakeCategory("Firefox", Loc.T("Cache ({0})", "Cache ({0})", profShort),
                    Loc.T("Cache della navigazione.", "Browsing cache."), true, caches.ToArray()));

            // A cache-only profile still gets its cache category, but no forms or cookie
            // categories.
            if (!Directory.Exists(profileDir)) continue;   // gli altri archivi stanno in Roaming

            // history/bookmarks/passwords intentionally NOT included
            categories.Add(MakeCategory("Firefox", Loc.T("Compilazione automatica dei moduli ({0})", "Form autofill ({0})", profShort),
                Loc.T("Dati salvati per riempire i moduli (nomi, indirizzi, testi digitati). Cronologia, segnalibri e password restano intatti.", "Data saved to fill in forms (names, addresses, typed text). History, bookmarks and passwords are left untouched."),
                false, new[] { Path.Combine(profileDir, "formhistory.sqlite") }));

            categories.Add(Cookie(MakeCategory("Firefox", Loc.T("Cookie ({0})", "Cookies ({0})", profShort),
                Loc.T("Cancellandoli esci dai siti, tranne quelli scelti in “Siti da cui non uscire”. All'inizio non è selezionato.", "Deleting them signs you out of sites, except those chosen in “Sites to stay signed in to”. Not selected at first."),
                false, new[] {
                    Path.Combine(profileDir, "cookies.sqlite"),
                    Path.Combine(profileDir, "cookies.sqlite-shm"),
                    Path.Combine(profileDir, "cookies.sqlite-wal")})));
        }

        return categories;
    }

    /// <summary>Le sedi dei cookie di un profilo Chromium: quella nuova (Network\Cookies) e quella vecchia, ciascuna col suo journal.</summary>
    internal static string[] FileDeiCookie(string profileDir) => new[]
    {
        Path.Combine(profileDir, "Network", "Cookies"),
        Path.Combine(profileDir, "Network", "Cookies-journal"),
        Path.Combine(profileDir, "Cookies"),
        Path.Combine(profileDir, "Cookies-journal")
    };

    static IEnumerable<string> GetProfileDirs(string root)
    {
        // Same profile guard used by the Chromium cleanup (Default/Profile N/Guest Profile/System Profile)
        return CleanupService.ProfiliChromium(root);
    }

    /// <summary>Segna la categoria come cookie (vedi <see cref="BrowserCleanupCategory.SonoCookie"/>).</summary>
    static BrowserCleanupCategory Cookie(BrowserCleanupCategory c)
    {
        c.SonoCookie = true;
        return c;
    }

    /// <summary>Il file dei cookie fra i File della categoria, quello da aprire: il <c>Cookies</c> di Chromium (il posto nuovo Network\Cookies viene prima del vecchio)
    /// o il <c>cookies.sqlite</c> di Firefox; i journal non sono archivi da aprire.</summary>
    internal static string? ArchivioDeiCookie(BrowserCleanupCategory? c)
    {
        if (c == null) return null;
        // The first match in the order of Files wins. That is why Chromium's Network\Cookies,
        // listed first, is preferred over the old Cookies.
        return c.Files.FirstOrDefault(f => File.Exists(f)
            && (Path.GetFileName(f).Equals("Cookies", StringComparison.OrdinalIgnoreCase)
             || Path.GetFileName(f).Equals("cookies.sqlite", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>I siti che hanno cookie negli archivi delle categorie di cookie date, senza doppioni e in ordine.
    /// Vedi <see cref="CookieDelBrowser.Siti"/>.
    /// </summary>
    public static List<string> SitiConCookie(IEnumerable<BrowserCleanupCategory>? voci) =>
        (voci ?? Enumerable.Empty<BrowserCleanupCategory>())
            .Where(v => v.SonoCookie)
            .Select(ArchivioDeiCookie)
            .Where(a => a != null)
            .SelectMany(a => CookieDelBrowser.Siti(a!) ?? new List<string>())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(s => s, StringComparer.Ordinal)
            .ToList();

    /// <summary>Crea una categoria di Browser Cleanup senza dover scrivere ogni volta i cinque parametri: browser, categoria, descrizione, se parte selezionata, e la lista dei percorsi: eventuali file e cartelle.</summary>
    private static BrowserCleanupCategory MakeCategory(string browser, string cat, string descr, bool selected, params string[] files)
    {
        return new BrowserCleanupCategory
        {
            BrowserName = browser,
            CategoryName = cat,
            Description = descr,
            IsSelected = selected,
            ESoloCache = cat.StartsWith("Cache", StringComparison.Ordinal),
            Files = files.ToList()
        };
    }

    private static long MeasureFiles(List<string> files, CancellationToken ct = default)
    {
        long size = 0;
        foreach (var path in files)
        {
            try
            {
                // Paths are measured as files first, then as folders. Any other error on one path
                // is ignored, and that path adds 0.
                if (File.Exists(path)) size += new FileInfo(path).Length;
                else if (Directory.Exists(path)) size += BraleTra.Helpers.DirectorySize.Bytes(path, ct);
            }
            catch (OperationCanceledException) { throw; }   // annullamento: esce dalla misura
            catch { }
        }
        return size;
    }
}
