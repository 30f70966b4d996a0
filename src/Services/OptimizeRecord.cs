namespace BraleTra.Services;

/// <summary>Una voce dello storico delle regolazioni applicate (vedi OptimizeHistoryService).</summary>
public sealed class OptimizeRecord
{
    public DateTime Date { get; set; }
    public int Applicate { get; set; }
    /// <summary>I nomi delle regolazioni, separati da virgole.</summary>
    public string Nomi { get; set; } = "";
}
