namespace BraleTra.Services;

/// <summary>Un file o una cartella di un lotto, con il suo peso.</summary>
public sealed class VoceDelLotto
{
    public bool Cartella { get; init; }
    /// <summary>
    /// The weight of the item, as distinct from the bytes of its files.
    /// </summary>
    public long Peso { get; init; }
    public long ByteDeiFile { get; init; }
    public string Nome { get; init; } = "";
    public string Percorso { get; init; } = "";
}
