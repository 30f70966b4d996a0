namespace BraleTra.Services;

/// <summary>Un processo e quello che consuma in un giro di misura.</summary>
public sealed class VoceConsumo
{
    public int Pid { get; set; }
    /// <summary>Il nome del processo, come "chrome".</summary>
    public string Nome { get; set; } = "";
    /// <summary>Il nome che capisce chi usa il computer, come "Google Chrome".</summary>
    public string NomeLeggibile { get; set; } = "";
    /// <summary>La parte di tutto il processore, 0–100.</summary>
    public double CpuPercento { get; set; }
    public double DiscoKbAlSecondo { get; set; }
    public double RamMb { get; set; }
}
