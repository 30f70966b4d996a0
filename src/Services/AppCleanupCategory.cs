namespace BraleTra.Services;

/// <summary>
/// Una categoria di pulizia legata a un'app: percorsi da pulire, processi dell'app e dimensione trovata.
/// </summary>
public class AppCleanupCategory
{
    public string AppName { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// The folders this category cleans for the app.
    /// </summary>
    public List<string> Paths { get; set; } = new();
    /// <summary>I processi legati all'app.</summary>
    public List<string> Processi { get; set; } = new();
    public long SizeBytes { get; set; }
    public int FileCount { get; set; }
    public bool IsSelected { get; set; }
    public bool IsInstalled { get; set; }

    /// <summary>
    /// Recomputed on each read from SizeBytes, so it updates whenever the size changes.
    /// </summary>
    public string SizeReadable => CleanupService.FormatBytes(SizeBytes);
}
