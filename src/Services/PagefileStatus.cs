namespace BraleTra.Services;

/// <summary>Come è impostato il file di paging (la "memoria di riserva") e cosa se ne consiglia.</summary>
public sealed class PagefileStatus
{
    /// <summary>Windows gestisce da solo il file di paging. Falso anche quando non si è letto: vedi <see cref="Letto"/>.</summary>
    public bool IsAutomaticManaged { get; set; }

    /// <summary>Windows ha detto davvero se la gestione è automatica.</summary>
    public bool Letto { get; set; }

    /// <summary>Automatico o no, oppure null se non si è letto.</summary>
    public bool? AutomaticoSeLetto => Letto ? IsAutomaticManaged : null;

    /// <summary>I file di paging, uno per riga, con la loro dimensione.</summary>
    public List<string> Files { get; } = new();

    public string Description { get; set; } = "";
    public string Recommendation { get; set; } = "";
}
