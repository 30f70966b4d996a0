/*
 * Builds, once, the single ordered list of navigation modules from the built-in table plus any
 * descriptor that types in the same assembly supply through ITurboModule. The list is produced
 * while the static property All is initialized, and VisibleFor filters that same list by the
 * expert flag on every call. The final order comes only from group, then Order, then Id, so an
 * entry's position in the built-in table has no effect on where it appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BraleTra.Services;
using BraleTra.ViewModels;
using BraleTra.Views;
using Wpf.Ui.Controls;

namespace BraleTra.Modules;

public static class ModuleCatalog
{
    // Built-in modules.
    private static readonly ModuleDescriptor[] BuiltIn =
    [
        new ModuleDescriptor("dashboard",     "Stato del computer",        "Computer status",      SymbolRegular.DeviceLaptop24,        ModuleGroup.Overview,     5,  typeof(DashboardPage),       typeof(DashboardViewModel)),
        new ModuleDescriptor("riparazioni",   "Riparazioni",               "Repairs",              SymbolRegular.ToolboxHighTone32,     ModuleGroup.Overview,     8,  typeof(RiparazioniHubPage)),
        new ModuleDescriptor("speedup",       "Regolazioni di Windows",    "Windows tweaks",       SymbolRegular.Gauge24,               ModuleGroup.Cleaning,     10, typeof(SpeedUpPage),         expertOnly: true),
        new ModuleDescriptor("tuning",        "Energia",                   "Power",                SymbolRegular.BatteryCharge24,       ModuleGroup.Cleaning,     30, typeof(TuningPage),          expertOnly: true),
        new ModuleDescriptor("startup",       "Avvio e processi",          "Startup and processes",SymbolRegular.AppGeneric24,          ModuleGroup.Cleaning,     20, typeof(AvvioEProcessiPage),  expertOnly: true),
        new ModuleDescriptor("spazio",        "Spazio su disco",           "Disk space",           SymbolRegular.FolderArrowDown24,     ModuleGroup.Space,        10, typeof(SpazioPage)),
        new ModuleDescriptor("uninstaller",   "Disinstallazione",          "Uninstall programs",   SymbolRegular.Delete24,              ModuleGroup.Space,        20, typeof(UninstallerPage),     typeof(UninstallerViewModel), expertOnly: true),
        new ModuleDescriptor("hardware",      "Hardware e dischi",         "Hardware and disks",   SymbolRegular.Flash24,               ModuleGroup.Diagnostics,  20, typeof(HardwareEDischiPage)),
        new ModuleDescriptor("salute-tempo",  "Salute nel tempo",          "Health over time",     SymbolRegular.PulseSquare24,         ModuleGroup.Diagnostics,  30, typeof(SaluteNelTempoPage)),
        new ModuleDescriptor("backup",        "Backup e ripristino",       "Backup and restore",   SymbolRegular.Shield24,              ModuleGroup.Maintenance,  10, typeof(BackupERipristinoPage),  expertOnly: true),
        new ModuleDescriptor("recupero-file", "Recupero file",             "File recovery",        SymbolRegular.DocumentSearch24,      ModuleGroup.Maintenance,  5,  typeof(RecuperoFilePage),       typeof(RecuperoFileViewModel)),
        new ModuleDescriptor("updates",       "Aggiornamenti",             "Updates",              SymbolRegular.ArrowSyncCheckmark24,  ModuleGroup.System,       10, typeof(UpdatesPage),         typeof(UpdatesViewModel)),
        new ModuleDescriptor("report",        "Report",                    "Report",               SymbolRegular.DataTrending24,        ModuleGroup.System,       20, typeof(ReportPage),          typeof(ReportViewModel)),
        new ModuleDescriptor("guide",         "Guide",                     "Guides",               SymbolRegular.BookOpen24,            ModuleGroup.System,       30, typeof(GuidePage),           typeof(GuideViewModel)),
        new ModuleDescriptor("funzioni",      "Tutte le funzioni",         "All features",         SymbolRegular.Apps24,                ModuleGroup.System,       35, typeof(TutteLeFunzioniPage)),
        new ModuleDescriptor("settings",      "Impostazioni",              "Settings",             SymbolRegular.Settings24,            ModuleGroup.System,       40, typeof(SettingsPage),        typeof(SettingsViewModel)),
    ];

    /// <summary>
    /// Static initializers run in text order, so BuiltIn is already filled when Build runs here;
    /// placing All above BuiltIn would hand a null array to the List constructor and fail the type
    /// initialization.
    /// </summary>
    public static IReadOnlyList<ModuleDescriptor> All { get; } = Build();

    private static IReadOnlyList<ModuleDescriptor> Build()
    {
        // Copies the array so discovered descriptors can be appended without touching BuiltIn.
        var list = new List<ModuleDescriptor>(BuiltIn);

        // Discover any additional descriptors in this assembly: every concrete type
        // implementing ITurboModule is instantiated and asked to describe itself.
        foreach (var t in typeof(ModuleCatalog).Assembly.GetTypes())
        {
            // Only types that can be instantiated go on: the interface itself and abstract classes
            // are skipped. A type without a public parameterless constructor still reaches
            // CreateInstance and is then dropped by the catch.
            if (!typeof(ITurboModule).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract)
                continue;

            // Any exception from construction or from Describe drops only that type; the scan
            // continues and the catalog still builds.
            try
            {
                if (Activator.CreateInstance(t) is not ITurboModule m) continue;
                var d = m.Describe();
                // A module can return null to stay out of the catalog. Ids are not checked for
                // duplicates, so a discovered descriptor reusing a built-in Id appears alongside
                // it.
                if (d != null) list.Add(d);
            }
            catch
            {
                // ignore modules that fail to instantiate
            }
        }

        // Example: in Maintenance, recupero-file (order 5) sorts before backup (order 10) even
        // though the table lists it second. Ties on group and order fall back to an ordinal Id
        // comparison, so the result does not depend on the order in which GetTypes returns types.
        return list
            .OrderBy(d => (int)d.Group)
            .ThenBy(d => d.Order)
            .ThenBy(d => d.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Descriptors visible in the given mode: all of them in expert mode, otherwise those not marked expert-only.</summary>
    public static IEnumerable<ModuleDescriptor> VisibleFor(bool expertMode)
        => All.Where(d => expertMode || !d.ExpertOnly);
}
