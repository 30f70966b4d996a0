/*
 * Describes one step of a skill: its level, its flags, its texts, and the delegate that runs it
 * against the shared ContestoSkill and returns an EsitoPasso.
 */
namespace BraleTra.Cervello;

/// <summary>
/// Un passo di uno skill.
/// </summary>
public sealed class PassoSkill
{
    public LivelloPasso Livello { get; set; }
    public bool Reversibile { get; set; }
    public bool Cancella { get; set; }
    /// <summary>
    /// Nullable, so a step may carry no delegate at all; when set, it receives the skill's shared
    /// context.
    /// </summary>
    public Func<ContestoSkill, EsitoPasso>? Esegui { get; set; }

    public string Chiave { get; set; } = "";
    public string Etichetta { get; set; } = "";
    public string Avanzamento { get; set; } = "";
    public string Conferma { get; set; } = "";
    public string Comando { get; set; } = "";
    public string AvvisoCancella { get; set; } = "";
    public List<string> PuntiConferma { get; set; } = new();
}
