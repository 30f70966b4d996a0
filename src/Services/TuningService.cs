/*
 * Reads and adjusts system settings through WMI queries, the registry and the file system. It
 * reports on paging-file management and can switch it back to automatic. It identifies the
 * motherboard and firmware and derives a support link from them. It also locates or launches the
 * latency monitor tool. Public methods share no state; each read builds a fresh result object and
 * swallows failures, so callers get partly filled or default values instead of an exception.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Tweak di ottimizzazione avanzata dei mod: file di paging,
/// chipset/scheda madre, e provider per LatencyMon (DPC latency).
/// </summary>
public sealed class TuningService
{
    // ─── 1. File di Paging ────────────────────────────────

    public PagefileStatus GetPagefileStatus()
    {
        // The status object is filled step by step, so on an exception the caller still gets
        // whatever was read before the failure plus an explanatory Description.
        var status = new PagefileStatus();
        try
        {
            // Win32_PageFileSetting se il pagefile è impostato manualmente,
            // Win32_ComputerSystem.AutomaticManagedPagefile altrimenti.
            using var cs = new ManagementObjectSearcher(
                "SELECT AutomaticManagedPagefile FROM Win32_ComputerSystem");
            foreach (ManagementObject o in cs.Get())
            {
                // Only the first computer-system instance is read; a missing value counts as not
                // automatic, while Letto records whether the value was present at all.
                status.IsAutomaticManaged = o["AutomaticManagedPagefile"] as bool? ?? false;
                status.Letto = o["AutomaticManagedPagefile"] != null;
                break;
            }

            using var pf = new ManagementObjectSearcher(
                "SELECT Name, InitialSize, MaximumSize FROM Win32_PageFileSetting");
            foreach (ManagementObject o in pf.Get())
            {
                var nome = o["Name"]?.ToString() ?? "?";
                var init = Convert.ToInt32(o["InitialSize"] ?? 0);
                var max  = Convert.ToInt32(o["MaximumSize"] ?? 0);
                // Zero for both sizes means the size of that file is left to the system;
                // otherwise, for example, InitialSize 4096 and MaximumSize 8192 give "min 4096 MB
                // · max 8192 MB" after the file name.
                var dim = init == 0 && max == 0
                    ? Loc.T("gestito da Windows", "managed by Windows")
                    : $"min {init} MB · max {max} MB";
                status.Files.Add($"{nome} ({dim})");
            }
        }
        catch (Exception ex)
        {
            // Returning here means Recommendation is not set, and IsAutomaticManaged keeps
            // whatever was read before the failure.
            status.Description = Loc.T("Impossibile leggere lo stato: ", "Could not read the state: ")
                               + MessaggioDiErrore.Motivo("tuning", "lettura del file di paging", ex) + ".";
            return status;
        }

        // Description and Recommendation depend only on the flag read above, so a missing flag is
        // reported as a manual setup.
        if (status.IsAutomaticManaged)
        {
            status.Description = Loc.T("Il file di scambio è gestito automaticamente da Windows.", "The paging file is managed automatically by Windows.");
            status.Recommendation = Loc.T("È la configurazione consigliata da Microsoft: non c’è niente da cambiare.", "This is the setup Microsoft recommends: nothing to change.");
        }
        else
        {
            status.Description = Loc.T("Il file di scambio è impostato a mano.", "The paging file is set manually.");
            status.Recommendation = Loc.T("Un file di scambio impostato a mano in modo sbagliato causa blocchi, lentezza e il disco sempre occupato. Rimettendo la gestione automatica il problema sparisce.", "A paging file set by hand the wrong way causes freezes, slowness and a constantly busy drive. Putting automatic management back makes the problem go away.");
        }
        return status;
    }

    public bool RestoreAutomaticPagefile()
    {
        try
        {
            const string scope = @"\\.\root\cimv2";
            // Privileges are enabled on the connection because Put below writes a system setting
            // rather than just reading it.
            var conn = new ConnectionOptions { EnablePrivileges = true };
            using var searcher = new ManagementObjectSearcher(
                new ManagementScope(scope, conn),
                new ObjectQuery("SELECT * FROM Win32_ComputerSystem"));
            foreach (ManagementObject cs in searcher.Get())
            {
                cs["AutomaticManagedPagefile"] = true;
                // Put commits the changed property back through WMI; only the first instance is
                // changed, and true is returned right after it.
                cs.Put();
                return true;
            }
        }
        catch (Exception ex) { Log.Warn("tuning", $"impossibile ripristinare la gestione automatica del pagefile: {ex.Message}"); }
        // Reached when the query yields no instance, or when the query or Put throws; in the
        // second case a warning is also logged.
        return false;
    }

    // ─── 2. Chipset / Scheda Madre ────────────────────────

    public ChipsetInfo GetChipsetInfo()
    {
        var info = new ChipsetInfo();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Manufacturer, Product FROM Win32_BaseBoard");
            // Only the first baseboard entry is used; values are trimmed, and missing ones become
            // empty strings, which BuildSupportUrl turns into an empty link.
            foreach (ManagementObject o in searcher.Get())
            {
                info.MotherboardManufacturer = o["Manufacturer"]?.ToString()?.Trim() ?? "";
                info.MotherboardModel        = o["Product"]?.ToString()?.Trim() ?? "";
                break;
            }

            using var searcher2 = new ManagementObjectSearcher(
                "SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
            foreach (ManagementObject o in searcher2.Get())
            {
                info.BiosVersion = o["SMBIOSBIOSVersion"]?.ToString() ?? "";
                var dateRaw = o["ReleaseDate"]?.ToString() ?? "";
                // ReleaseDate is a WMI datetime starting with four year digits, two month digits
                // and two day digits; they are reordered so YYYYMMDD... becomes DD/MM/YYYY, and
                // shorter values leave BiosDate unset.
                if (dateRaw.Length >= 8)
                    info.BiosDate = $"{dateRaw.Substring(6, 2)}/{dateRaw.Substring(4, 2)}/{dateRaw.Substring(0, 4)}";
                break;
            }

            // Build the OEM support URL based on manufacturer
            info.SupportUrl = BuildSupportUrl(info.MotherboardManufacturer, info.MotherboardModel);
        }
        catch (Exception) { }
        // Any failure is swallowed; fields set before it remain and later ones keep their
        // defaults.
        return info;
    }

    private static string BuildSupportUrl(string manufacturer, string model)
    {
        // Without a model there is nothing to search for, so an empty string is returned even when
        // the manufacturer is known.
        if (string.IsNullOrWhiteSpace(model)) return "";
        // Manufacturer matching is a case-insensitive substring test in the order below, so the
        // first contained vendor name wins; some branches embed the escaped model as a search term
        // while others return a fixed page.
        var lower = manufacturer.ToLowerInvariant();
        var escapedModel = Uri.EscapeDataString(model);

        if (lower.Contains("asus"))
            return $"https://www.asus.com/support/search-result?type=Driver&keyword={escapedModel}";
        if (lower.Contains("msi"))
            return $"https://www.msi.com/search/{escapedModel}";
        if (lower.Contains("gigabyte"))
            return $"https://www.gigabyte.com/Search?keyword={escapedModel}";
        if (lower.Contains("asrock"))
            return $"https://www.asrock.com/support/index.asp";
        if (lower.Contains("dell"))
            return $"https://www.dell.com/support/home/it-it";
        if (lower.Contains("hp") || lower.Contains("hewlett"))
            return $"https://support.hp.com";
        if (lower.Contains("lenovo"))
            return $"https://support.lenovo.com";
        if (lower.Contains("acer"))
            return "https://www.acer.com/it-it/support";

        // Generic fallback: search on Google
        var query = Uri.EscapeDataString($"{manufacturer} {model} chipset driver download");
        // Unknown manufacturers fall back to a web search built from manufacturer, model and a
        // driver phrase, escaped together as one query value.
        return $"https://www.google.com/search?q={query}";
    }

    public string OpenSupportSite(string url)
    {
        // The URL is passed on unchanged, including an empty one produced by BuildSupportUrl.
        return Apri.SchermataDiWindows(url);
    }

    // ─── 3. Monitoraggio DPC ──────────────────────────────

    /// <summary>
    /// URL ufficiale da cui scaricare LatencyMon in autonomia.
    /// Il download è sempre volontario, mai forzato.
    /// </summary>
    public const string LatencyMonDownloadUrl = "https://www.resplendence.com/latencymon";

    /// <summary>
    /// Cerca LatencyMon.exe nei percorsi di installazione più comuni.
    /// </summary>
    public string? FindLatencyMon()
    {
        // Fixed install folders are tried first because they need only file-existence checks; the
        // registry scan runs only when none of them exists.
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var candidates = new[]
        {
            Path.Combine(programFiles, "Resplendence", "LatencyMon", "LatMon.exe"),
            Path.Combine(programFilesX86, "Resplendence", "LatencyMon", "LatMon.exe"),
            Path.Combine(programFiles, "LatencyMon", "LatMon.exe"),
        };
        foreach (var c in candidates)
            if (File.Exists(c)) return c;

        // Search in registry
        try
        {
            // Both the native and the 32-bit uninstall views are scanned, since an installer may
            // register under either one.
            foreach (var hive in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                                         @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
            {
                using var key = Registry.LocalMachine.OpenSubKey(hive);
                if (key is null) continue;
                foreach (var sub in key.GetSubKeyNames())
                {
                    using var app = key.OpenSubKey(sub);
                    var name = app?.GetValue("DisplayName") as string ?? "";
                    // Entries match on a case-insensitive substring of their display name; one
                    // without an install location, or without the executable there, is skipped and
                    // the scan continues.
                    if (!name.Contains("LatencyMon", StringComparison.OrdinalIgnoreCase)) continue;
                    var loc = app?.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrEmpty(loc))
                    {
                        var exe = Path.Combine(loc, "LatMon.exe");
                        if (File.Exists(exe)) return exe;
                    }
                }
            }
        }
        catch { }

        // Null means neither route found the executable, which includes the case where reading the
        // registry threw.
        return null;
    }

    /// <summary>
    /// Avvia LatencyMon se trovato. Ritorna false se non installato.
    /// </summary>
    public bool LaunchLatencyMon()
    {
        var exe = FindLatencyMon();
        if (exe is null) return false;
        try
        {
            // Shell execution has the operating system start the program as a normal launch; a
            // start failure returns false, the same result as when nothing was found.
            Process.Start(new ProcessStartInfo { FileName = exe, UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Apre la pagina ufficiale di LatencyMon nel browser.
    /// Restituisce l'URL.
    /// </summary>
    public string OpenLatencyMonDownload()
    {
        // The fixed download page is handed over and its result string returned unchanged.
        return Apri.SchermataDiWindows(LatencyMonDownloadUrl);
    }
}
