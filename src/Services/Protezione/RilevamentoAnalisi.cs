namespace BraleTra.Services.Protezione;

/// <summary>I segnali che qualcuno sta analizzando BraleTra mentre gira.</summary>
public sealed class RilevamentoAnalisi
{
    public bool DebuggerAgganciato { get; init; }
}
