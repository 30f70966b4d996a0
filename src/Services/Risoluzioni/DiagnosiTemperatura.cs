namespace BraleTra.Services.Risoluzioni;

/// <summary>Le temperature lette adesso e chi sta scaldando il processore. -1 dove non c'è un sensore.</summary>
public sealed class FattiTemperatura
{
    public bool Letti { get; set; } = true;
    public double CpuGradi { get; set; } = -1;
    public double GpuGradi { get; set; } = -1;
    public double VentolaGiri { get; set; } = -1;
    public DiscoCaldo Disco { get; set; } = new();
    /// <summary>I programmi che usano più processore; vuota al primo giro di misura.</summary>
    public List<ProcessoCaldo> Processi { get; set; } = new();
    public bool Portatile { get; set; }
}

public sealed class DiagnosiTemperatura : DiagnosiGuaio
{
    public FattiTemperatura Fatti { get; set; } = new();
    /// <summary>Il programma che sta scaldando il processore e che si può chiudere; null se nessuno.</summary>
    public ProcessoCaldo? Colpevole { get; set; }
}
