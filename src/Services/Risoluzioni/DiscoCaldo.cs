namespace BraleTra.Services.Risoluzioni;

/// <summary>Il disco più caldo rispetto alle soglie del suo genere.</summary>
public sealed class DiscoCaldo
{
    /// <summary>-1 se non si legge (o se nessun disco è stato scelto).</summary>
    public double Gradi { get; set; } = -1;
    public string Nome { get; set; } = "";
    /// <summary>Il genere del disco (a piatti, SSD, NVMe), da cui dipendono le soglie.</summary>
    public string Genere { get; set; } = "";
    /// <summary>Il disco stesso avvisa che è troppo caldo.</summary>
    public bool AvvisoDelDisco { get; set; }
}

/// <summary>Un processo che tiene occupato il processore, e quindi scalda.</summary>
public sealed class ProcessoCaldo
{
    public int Pid { get; set; }
    public string Nome { get; set; } = "";
    public string NomeLeggibile { get; set; } = "";
    public double CpuPercento { get; set; }
}
