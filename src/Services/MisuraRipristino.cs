namespace BraleTra.Services;

/// <summary>
/// Quel che si sa dei punti di ripristino su questo computer: criteri, protezione del disco di
/// Windows, servizio delle copie shadow, punti, spazio riservato. Null dove non si è potuto leggere.
/// </summary>
public sealed class MisuraRipristino
{
    /// <summary>Il disco di Windows, come "C:".</summary>
    public string Disco { get; set; } = "C:";
    /// <summary>Un criterio ha spento i punti di ripristino.</summary>
    public bool? Criterio { get; set; }
    /// <summary>Il computer è gestito da un'organizzazione.</summary>
    public bool? PcGestito { get; set; }
    public RestorePointService.StatoProtezione Protezione { get; set; } = RestorePointService.StatoProtezione.NonSiSa;
    public List<string> DischiProtetti { get; set; } = new();
    /// <summary>Il servizio Copia shadow del volume è disattivato.</summary>
    public bool? ServizioDisattivato { get; set; }
    public bool LetturaRiuscita { get; set; }
    public int Punti { get; set; }
    public DateTime? Ultimo { get; set; }
    public ulong RiservatoUsato { get; set; }
    public ulong RiservatoMassimo { get; set; }
    /// <summary>Lo spazio libero sul disco, in byte.</summary>
    public ulong? Libero { get; set; }
}
