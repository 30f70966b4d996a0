/*
 * Plain data holder for a startup reading; its strings start empty, never null.
 */
namespace BraleTra.Services.Risoluzioni;

public sealed class StatoAvvio
{
    public bool Letto { get; set; }
    public bool? AmbienteDiRipristinoAcceso { get; set; }
    public bool ConShellAlternativa { get; set; }
    public bool AmbienteSenzaImmagine { get; set; }
    public string PercheNonLetto { get; set; } = "";
    /// <summary>
    /// Created up front and get-only, so callers fill it.
    /// </summary>
    public IList<DifettoAvvio> Difetti { get; } = new List<DifettoAvvio>();
    public string ValoreProvvisoria { get; set; } = "";
    public string ValoreErrori { get; set; } = "";
}
