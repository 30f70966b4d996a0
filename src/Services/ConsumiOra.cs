namespace BraleTra.Services;

/// <summary>
/// I processi che consumano di più in un giro, per processore, disco e memoria. Al primo giro il
/// ritmo non si sa ancora (serve una misura prima): allora <see cref="RitmiValidi"/> è falso e
/// processore e disco valgono zero.
/// </summary>
public sealed class ConsumiOra
{
    public DateTime Quando { get; set; } = DateTime.Now;
    public bool RitmiValidi { get; set; }
    public List<VoceConsumo> PerCpu { get; set; } = new();
    public List<VoceConsumo> PerDisco { get; set; } = new();
    public List<VoceConsumo> PerRam { get; set; } = new();
}
