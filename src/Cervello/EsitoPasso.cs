/*
 * Describes how one skill step ended, through flags, texts and lists that the step hands back to
 * whoever runs it.
 */
namespace BraleTra.Cervello;

/// <summary>
/// Il risultato di un passo di uno skill.
/// </summary>
public sealed class EsitoPasso
{
    public bool Riuscita { get; set; }
    public bool NienteDaFare { get; set; }
    public bool ServePermesso { get; set; }
    public bool FermaQui { get; set; }
    public VoceRegistro? Registro { get; set; }

    public string Errore { get; set; } = "";
    public string Racconto { get; set; } = "";
    public string Fatto { get; set; } = "";
    public List<string> Dettagli { get; set; } = new();
    public List<string> NonRiuscito { get; set; } = new();
    public List<VoceElencata> Elencati { get; set; } = new();
    public string CuraProposta { get; set; } = "";
    public string CuraPropostaTitolo { get; set; } = "";

    /// <summary>
    /// Builds a failed result and sets FermaQui to true. A null error or narrative becomes an empty
    /// string, so callers never read null from Errore or Racconto.
    /// </summary>
    public static EsitoPasso Fallito(string errore, string racconto) => new()
    {
        Riuscita = false,
        Errore = errore ?? "",
        Racconto = racconto ?? "",
        FermaQui = true,
    };

    /// <summary>
    /// Passes Racconto and Fatto, in that order, to NienteDueVolte.FattoDaMostrare and returns its
    /// result unchanged.
    /// </summary>
    public string FattoDaMostrare() => NienteDueVolte.FattoDaMostrare(Racconto, Fatto);
}
