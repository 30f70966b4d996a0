namespace BraleTra.Services.Risoluzioni;

/// <summary>Quello che “Guarda adesso” ha visto, o il segno di una riparazione, con l'ora.</summary>
public sealed class VistoAdesso
{
    public DateTime Quando { get; set; }
    /// <summary>La chiave della regola che ha riconosciuto la situazione (o il segno della riparazione).</summary>
    public string Chiave { get; set; } = "";
    public string Titolo { get; set; } = "";
    /// <summary>Il programma nominato, se c'è.</summary>
    public string Programma { get; set; } = "";
    /// <summary>Il computer era davvero sotto sforzo mentre si guardava.</summary>
    public bool Carico { get; set; }
}
