namespace BraleTra.Services;

/// <summary>L'esito della ricerca dei residui di programmi tolti: quanti programmi si sono guardati, i candidati e il resoconto.</summary>
public sealed class OrphanScanResult
{
    public int InstalledProgramsAnalyzed { get; set; }
    public int UninstalledHistoryFound { get; set; }
    public List<OrphanCandidate> Candidates { get; set; } = new();
    public long TotalBytes { get; set; }
    public string ScanReport { get; set; } = "";
}
