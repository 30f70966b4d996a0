/*
 * A plain data holder in which every property is init-only. Strings default to empty and Giorni
 * defaults to an empty array, so an instance built with only some values never returns null for
 * these members.
 */
namespace BraleTra.Services;

// La carta con il numero in evidenza e, se c'è, il grafico dei giorni.
public sealed class CardInEvidenza
{
    public string Chiave { get; init; } = "";
    public string Nome { get; init; } = "";
    public string Icona { get; init; } = "";
    public string Colore { get; init; } = "";
    public string ColoreNome { get; init; } = "";
    public string Numero1 { get; init; } = "";
    public string Unita1 { get; init; } = "";
    public string Numero2 { get; init; } = "";
    public string Unita2 { get; init; } = "";
    public string Valore { get; init; } = "";
    public string Contesto { get; init; } = "";
    public string Periodo { get; init; } = "";
    public bool HaGrafico { get; init; }
    public double Minimo { get; init; }
    /// <summary>
    /// Each entry is nullable, so a position can hold no value. The default is an array with zero
    /// entries rather than null.
    /// </summary>
    public double?[] Giorni { get; init; } = Array.Empty<double?>();
    public string SenzaGrafico { get; init; } = "";
    public string NomeLettore { get; init; } = "";
}
