namespace BraleTra.Services;

/// <summary>Una riga della tabella dei contatori di un disco.</summary>
public sealed class RigaContatore
{
    public string Nome { get; set; } = "";
    /// <summary>L'attributo SMART, come "SMART C2".</summary>
    public string Codice { get; set; } = "";
    public string Significato { get; set; } = "";
    public string ValoreText { get; set; } = "";
    public string AndamentoText { get; set; } = "";
    /// <summary>"ok", "warning", "critical"; "nd" se il disco non lo dà, vuoto se la riga non si giudica.</summary>
    public string Stato { get; set; } = "";
}
