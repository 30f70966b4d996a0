namespace BraleTra.Services;

/// <summary>Le risposte che compongono il verdetto.</summary>
public sealed class FattiSmb1
{
    /// <summary>
    /// In the nullable members, null means "could not be read", not zero. A null PcGestito blocks
    /// any proposal, while null usage counts as no usage seen.
    /// </summary>
    public StatoSmb1 Stato { get; set; }
    /// <summary>Quante volte, negli ultimi 90 giorni, Windows ha registrato un uso di SMB 1.0.</summary>
    public int? Usi { get; set; }
    /// <summary>Il computer è gestito da un'organizzazione: se sì, non si propone nulla.</summary>
    public bool? PcGestito { get; set; }
    /// <summary>Il server accetta davvero connessioni SMB 1.0 da fuori.</summary>
    public bool? ServerAcceso { get; set; }
    /// <summary>Collegamenti che questo pc ha aperto adesso con SMB 1.0.</summary>
    public int? CollegamentiInUscita { get; set; }
}
