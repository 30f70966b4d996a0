/*
 * Carries ping counts and measures; both timing values are nullable, so they can stay unset.
 */
namespace BraleTra.Services.Risoluzioni;

public sealed class StatPing
{
    public int? Mediana { get; set; }
    public int PersePercento { get; set; }
    public int Perse { get; set; }
    public int Arrivati { get; set; }
    public int Inviati { get; set; }
    public int? Oscillazione { get; set; }
    /// <summary>
    /// True once any reply arrived.
    /// </summary>
    public bool Misurata => Arrivati > 0;
}
