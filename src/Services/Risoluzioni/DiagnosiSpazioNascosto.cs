namespace BraleTra.Services.Risoluzioni;

/// <summary>Lo spazio che Windows occupa senza farsi vedere, come lo misura il dottore dello spazio nascosto.</summary>
public sealed class FattiSpazioNascosto
{
    public bool Letti { get; set; } = true;
    // I GB di ogni voce; -1 dove non si è potuto misurare.
    public double WindowsOldGb { get; set; }
    public double FileInstallazioneGb { get; set; }
    public double DumpGb { get; set; }
    public double IbernazioneGb { get; set; } = -1;
    public bool? IbernazioneAbilitata { get; set; }
    public double PagingGb { get; set; } = -1;
    /// <summary>I giorni che Windows concede per tornare alla versione di prima; -1 se non letti.</summary>
    public int GiorniPerTornareIndietro { get; set; } = -1;
    /// <summary>Da quanti giorni c'è Windows.old; -1 se non c'è.</summary>
    public int WindowsOldGiorni { get; set; } = -1;
    public double LiberiGb { get; set; } = -1;
    public double TotaleGb { get; set; } = -1;
    /// <summary>Quanto libera la pulizia dell'archivio dei componenti, secondo DISM; null se non ancora misurato.</summary>
    public double? ComponentiGb { get; set; }
    public double ComponentiProvvisoriGb { get; set; }
    public bool PuliziaConsigliata { get; set; }
    public bool AnalisiInCorso { get; set; }
}

public sealed class DiagnosiSpazioNascosto : DiagnosiGuaio
{
    public FattiSpazioNascosto Fatti { get; set; } = new FattiSpazioNascosto();
}
