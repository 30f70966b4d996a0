namespace BraleTra.Services.Risoluzioni;

/// <summary>Quello che si legge dello Store: i suoi servizi, la cache, le installazioni non riuscite.</summary>
public sealed class FattiStore
{
    public bool Letti { get; set; } = true;
    /// <summary>Null se non si è potuto sapere.</summary>
    public bool? StorePresente { get; set; }
    public Dictionary<string, InfoServizio> Servizi { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool CacheLetta { get; set; }
    public long CacheMb { get; set; }
    public int VociCache { get; set; }
    public int Fallite { get; set; }
    public DateTime? UltimaFallita { get; set; }
    public List<DateTime> Date { get; set; } = new();
    /// <summary>L'ultima riparazione dello Store negli ultimi giorni; null se nessuna.</summary>
    public DateTime? CuraAlle { get; set; }
}

public sealed class DiagnosiStore : DiagnosiGuaio
{
    public FattiStore Fatti { get; set; } = new();
}
