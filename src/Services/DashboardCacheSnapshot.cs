namespace BraleTra.Services;

/// <summary>Quello che la Dashboard ha mostrato l'ultima volta, per ripartire subito all'avvio dopo.</summary>
public sealed class DashboardCacheSnapshot
{
    public sealed class CachedDisk
    {
        public string Name { get; set; } = "";
        public string Model { get; set; } = "";
        public string Type { get; set; } = "";
        public double TotalGb { get; set; }
        public double UsedGb { get; set; }
    }

    /// <summary>Quando è stata salvata (ora locale).</summary>
    public DateTime SavedAt { get; set; }

    public string CpuName { get; set; } = "";
    public string CpuCores { get; set; } = "";
    public string CpuCoreThread { get; set; } = "";
    public string GpuName { get; set; } = "";
    public string WinVersion { get; set; } = "";
    public string RamDetailText { get; set; } = "";
    public string SystemSummary { get; set; } = "";
    public string PowerType { get; set; } = "";
    public double HealthScore { get; set; }
    /// <summary>Lo spazio che la pulizia liberava, in byte.</summary>
    public long RecuperabileByte { get; set; }
    public List<CachedDisk> Disks { get; set; } = new();
}
