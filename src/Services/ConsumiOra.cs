using System.Collections.Generic;

namespace BraleTra.Services;

/// <summary>
/// I processi che consumano di più in un giro di misura, per processore, disco e memoria.
/// Il ritmo (CPU e disco al secondo) si sa solo dal secondo giro in poi.
/// </summary>
public sealed class ConsumiOra
{
    public List<VoceConsumo> PerCpu { get; set; } = new();
    public List<VoceConsumo> PerDisco { get; set; } = new();
    public List<VoceConsumo> PerRam { get; set; } = new();
    /// <summary>Falso al primo giro: CPU e disco non hanno ancora un ritmo da confrontare.</summary>
    public bool RitmiValidi { get; set; }
}
