namespace BraleTra.Services;

/// <summary>La manutenzione dei dischi come la fa Windows: il TRIM degli SSD e l'ottimizzazione pianificata. Null dove non si legge.</summary>
public sealed class FattiDischi
{
    public bool? TrimAcceso { get; set; }
    public bool? OttimizzazioneAccesa { get; set; }
    /// <summary>C'è almeno un disco a stato solido.</summary>
    public bool HaSsd { get; set; }
    /// <summary>C'è almeno un disco meccanico.</summary>
    public bool HaMeccanici { get; set; }
}
