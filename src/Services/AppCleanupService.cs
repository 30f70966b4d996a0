/*
 * Gives each program in the table a cache category and empties the selected ones. BuildCategories
 * turns each program's cache folders into full paths under the Local and Roaming folders from
 * CleanupService.CartelleDellaPulizia, keeps the folders that exist, and adds up their file sizes
 * and counts. Clean takes those categories, skips any that are unselected or whose program has a
 * running process, and deletes files only inside a verified root. Its results go into a
 * CleanupResult. The FileCount set by BuildCategories is what Clean counts as skipped for an open
 * program, so the categories should come from BuildCategories.
 */
using System.IO;
using System.Linq;
using System.Threading;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Le cache dei programmi più comuni (chat, musica, giochi, strumenti di lavoro): cartelle che il
/// programma rifà da solo. Un programma aperto non si pulisce.
/// </summary>
public sealed class AppCleanupService
{
    /// <summary>
    /// Ogni programma: il nome, i suoi processi, le cartelle di cache relative a Roaming ("R:") o a
    /// Local ("L:") e se parte spuntato.
    /// </summary>
    private static readonly (string Nome, string[] Processi, string[] Cartelle, bool Spuntato)[] Programmi =
    {
        ("Microsoft Teams", new[] { "ms-teams", "teams" }, new[] { @"R:Microsoft\Teams\Cache", @"R:Microsoft\Teams\GPUCache", @"R:Microsoft\Teams\Code Cache", @"L:Packages\MSTeams_8wekyb3d8bbwe\LocalCache\Microsoft\MSTeams\EBWebView\Default\Cache" }, true),
        ("Discord", new[] { "discord" }, new[] { @"R:discord\Cache", @"R:discord\Code Cache", @"R:discord\GPUCache" }, true),
        ("Slack", new[] { "slack" }, new[] { @"R:Slack\Cache", @"R:Slack\Code Cache", @"R:Slack\GPUCache", @"R:Slack\Service Worker\CacheStorage" }, true),
        ("Spotify", new[] { "spotify" }, new[] { @"L:Spotify\Data", @"L:Spotify\Browser\Cache" }, true),
        ("Zoom", new[] { "zoom" }, new[] { @"R:Zoom\data\WebviewCache" }, true),
        ("Steam", new[] { "steam", "steamwebhelper" }, new[] { @"L:Steam\htmlcache" }, true),
        ("Visual Studio Code", new[] { "code" }, new[] { @"R:Code\Cache", @"R:Code\CachedData", @"R:Code\Code Cache", @"R:Code\GPUCache" }, true),
        ("WhatsApp", new[] { "whatsapp" }, new[] { @"L:Packages\5319275A.WhatsAppDesktop_cv1g1gvanyjgm\LocalCache\EBWebView\Default\Cache" }, true),
        ("Adobe", new[] { "acrobat", "acrord32", "photoshop" }, new[] { @"R:Adobe\Common\Media Cache Files", @"R:Adobe\Common\Media Cache" }, false),
        ("NVIDIA", new[] { "nvcontainer" }, new[] { @"L:NVIDIA\DXCache", @"L:NVIDIA\GLCache" }, false),
    };

    /// <summary>I programmi che hanno cache su questo computer, con la loro grandezza.</summary>
    public List<AppCleanupCategory> BuildCategories(CancellationToken ct = default)
    {
        // Only the local and roaming folders are used; if either comes back empty, every path with
        // that prefix is dropped.
        var (_, locale, roaming) = CleanupService.CartelleDellaPulizia();
        var categorie = new List<AppCleanupCategory>();
        foreach (var (nome, processi, cartelle, spuntato) in Programmi)
        {
            ct.ThrowIfCancellationRequested();
            // The first two characters choose the root and are cut off: @"R:discord\Cache" becomes
            // roaming\discord\Cache, and any prefix other than "R:" is read as Local.
            var percorsi = cartelle
                .Select(c => c.StartsWith("R:") ? (roaming.Length > 0 ? Path.Combine(roaming, c[2..]) : "")
                                                 : (locale.Length > 0 ? Path.Combine(locale, c[2..]) : ""))
                .Where(p => p.Length > 0 && Directory.Exists(p))
                .ToList();
            // The category is built even when no folder exists; then IsInstalled is false and the
            // size stays zero.
            var c = new AppCleanupCategory
            {
                AppName = nome,
                Description = Loc.T("File temporanei e cache di {0}: il programma li rifà da solo.", "Temporary files and cache of {0}: the program rebuilds them by itself.", nome),
                Paths = percorsi,
                Processi = processi.ToList(),
                IsInstalled = percorsi.Count > 0,
                IsSelected = spuntato,
            };
            foreach (var p in percorsi)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // A file that can't be read is left out of the totals without stopping the
                    // count; a folder that can't be listed adds only what was read before the
                    // failure.
                    foreach (var f in Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories))
                    {
                        try { c.SizeBytes += new FileInfo(f).Length; c.FileCount++; } catch { }
                    }
                }
                catch { }
            }
            // Each program in the table adds exactly one category, installed or not.
            categorie.Add(c);
        }
        return categorie;
    }

    /// <summary>Svuota le cartelle di cache dei programmi scelti che non sono aperti.</summary>
    public CleanupResult Clean(IEnumerable<AppCleanupCategory> categorie, Action<string, int>? passo = null, CampioneLavoro? campione = null)
    {
        var esito = new CleanupResult();
        // If the running processes can't be read, the code treats every program as closed.
        var aperti = ProgrammiAperti.Leggi() ?? new HashSet<string>();
        foreach (var c in categorie ?? Enumerable.Empty<AppCleanupCategory>())
        {
            if (!c.IsSelected) continue;
            // For an open program, the file count measured earlier is added as skipped, and its
            // name is listed only once.
            if (ProgrammiAperti.Aperto(c.Processi, aperti))
            {
                if (!esito.ProgrammiAperti.Contains(c.AppName)) esito.ProgrammiAperti.Add(c.AppName);
                esito.FilesSkipped += c.FileCount;
                passo?.Invoke(c.AppName, c.FileCount);
                continue;
            }
            // A zero count is reported first, so progress shows which program is being cleaned
            // before any file is deleted.
            passo?.Invoke(c.AppName, 0);
            var avanz = new AvanzamentoLimitato(passo);
            foreach (var cartella in c.Paths)
            {
                // Only a folder that is really where it says is emptied: a link that leads
                // elsewhere is skipped.
                string radice = CancellaDentro.RadiceVerificata(cartella);
                if (radice.Length == 0) continue;
                List<string> file;
                // The file list is built fully before deleting, so removing files doesn't change a
                // listing that is still in progress.
                try { file = Directory.EnumerateFiles(cartella, "*", SearchOption.AllDirectories).ToList(); }
                catch { continue; }
                foreach (var f in file)
                {
                    try
                    {
                        campione?.Su(f);
                        // The size is read before the file is deleted; if CancellaDentro.File
                        // throws, the file counts as skipped and its bytes aren't added.
                        long prima = new FileInfo(f).Length;
                        CancellaDentro.File(f, radice);
                        esito.BytesFreed += prima;
                        esito.FilesDeleted++;
                        campione?.Fatti(1L, prima);
                    }
                    catch (Exception ex)
                    {
                        PerchePocheVolte.Segna("AppCleanup", "file non eliminato", ex);
                        esito.FilesSkipped++;
                    }
                    avanz.Aggiungi();
                }
            }
            // Flushes the progress still held for this program once all its folders are done.
            avanz.Svuota();
        }
        // This runs once, after all categories, however many files were deleted.
        InventarioPulizia.Dimentica();
        return esito;
    }
}
