namespace BraleTra.Services;

/// <summary>Una sezione della scheda dell'hardware: processore, memoria, dischi… con le sue righe.</summary>
public sealed class HardwareSection
{
    public string Chiave { get; set; } = "";
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    /// <summary>Il nome dell'icona (un SymbolRegular), come "Storage24".</summary>
    public string Icon { get; set; } = "";
    public List<HardwareDetail> Details { get; set; } = new();
}
