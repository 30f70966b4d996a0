namespace BraleTra.Services;

/// <summary>Un indizio che sul computer c'è un programma di backup: da dove viene, se è attivo,
/// e cosa lo ha fatto riconoscere.</summary>
public sealed class IndizioDiBackup
{
    public Tipo Origine;
    public bool Attivo;
    public string Nome = "";
    public string Percorso = "";
    public string Editore = "";
    /// <summary>
    /// Filled by whoever builds the clue; what it holds depends on Origine.
    /// </summary>
    public string Riferimento = "";

    /// <summary>
    /// The kind of source where the backup software was seen.
    /// </summary>
    public enum Tipo
    {
        Servizio,
        Processo,
        Attivita,
        Programma,
    }
}
