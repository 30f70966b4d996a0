namespace BraleTra.Cervello;

/// <summary>
/// La strada che porta dalle attività del catalogo agli skill che sanno come eseguirle.
/// </summary>
public static class CureDalCatalogo
{
    /// <summary>
    /// Lo skill che sa eseguire un'attività, o stringa vuota se non ce n'è uno.
    /// </summary>
    public static string SkillEquivalente(string chiaveCatalogo) => (chiaveCatalogo ?? "").Trim() switch
    {
        "spazio.pulizia"        => "pulizia",
        "backup.copia"          => "backup",
        "programmi.aggiornamenti" => "aggiorna",
        _                       => "",
    };
}
