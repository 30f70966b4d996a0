namespace BraleTra.Cervello;

/// <summary>
/// Uno skill: un'attività completa, non una singola azione.
/// </summary>
public interface ISkill
{
    /// <summary>
    /// CureDalCatalogo.SkillEquivalente returns values such as "pulizia" and "backup", and
    /// SchermataDeiModi compares Reazione.Skill against action names in the same form.
    /// </summary>
    string Chiave { get; }
    string Nome { get; }
    string Descrizione { get; }
    string Icona { get; }
    string Schermata { get; }
    string[] IntentiChiamanti { get; }

    /// <summary>
    /// Il testo mostrato prima di iniziare.
    /// </summary>
    string Proposta(StatoPc stato);

    /// <summary>
    /// I passi da eseguire, nell'ordine giusto.
    /// </summary>
    List<PassoSkill> Passi(ContestoSkill contesto);

    /// <summary>
    /// Perché non si può eseguire ciò che si propone, o stringa vuota se si può.
    /// Chi non definisce nulla non ha un motivo.
    /// </summary>
    string PercheNonSiPuo() => "";
}
