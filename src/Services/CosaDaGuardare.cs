namespace BraleTra.Services;

/// <summary>
/// Una voce da guardare: che cosa è, se va sistemata, la frase che la spiega e da dove viene.
/// </summary>
public sealed record CosaDaGuardare(string Voce, bool DaSistemare, string Frase, string Fonte,
    string? Breve = null, string? Id = null, string? Variante = null)
{
    /// <summary>L'identificativo se c'è, altrimenti la fonte.</summary>
    public string Chiave => !string.IsNullOrEmpty(Id) ? Id : Fonte;

    public PassoSuccessivo PassoDopo { get; init; }

    public bool Informazione { get; init; }

    public int GradinoFatto { get; init; }
}
