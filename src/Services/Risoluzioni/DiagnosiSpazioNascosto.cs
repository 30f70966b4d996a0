namespace BraleTra.Services.Risoluzioni;

/// <summary>Lo spazio che Windows occupa senza farsi vedere, come lo misura il dottore dello spazio nascosto.</summary>
public sealed class FattiSpazioNascosto
{
    public double WindowsOldGb { get; set; }
    public double FileInstallazioneGb { get; set; }
    public double DumpGb { get; set; }
}

public sealed class DiagnosiSpazioNascosto : DiagnosiGuaio
{
    public FattiSpazioNascosto Fatti { get; set; } = new FattiSpazioNascosto();
}
