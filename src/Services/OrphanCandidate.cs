namespace BraleTra.Services;

/// <summary>Una cosa rimasta sul disco o nel registro di un programma che non c'è più.</summary>
public sealed class OrphanCandidate
{
    public string Path { get; set; } = "";
    /// <summary>"Folder", "RegistryKey", o il tipo del residuo (Avvio, Attivita, Servizio, Collegamento).</summary>
    public string Type { get; set; } = "";
    public string DetectionReason { get; set; } = "";
    /// <summary>Il programma (o i programmi, separati da ", ") di cui è il residuo.</summary>
    public string RelatedProgram { get; set; } = "";
    public DateTime? UninstallDate { get; set; }
    public long SizeBytes { get; set; }
    /// <summary>Quanto è sicuro che sia un residuo, da 0 a 100.</summary>
    public int Confidence { get; set; }
    /// <summary>Il residuo trovato: la rimozione passa da lui.</summary>
    public UninstallLeftover? Residuo { get; set; }
}
