namespace BraleTra.Services.Risoluzioni;

/// <summary>Un'ancora di navigazione lasciata da chi apre una pagina.
/// <see cref="Prossima"/> segna dove la pagina deve portarsi; <see cref="Filtro"/> è il
/// testo già scritto nel campo cerca quando la pagina si apre.</summary>
public static class AncoraDiNavigazione
{
    /// <summary>
    /// Both values are shared across the whole app and start as empty strings.
    /// </summary>
    public static string Prossima { get; set; } = "";
    public static string Filtro { get; set; } = "";
}
