namespace BraleTra.Services.Risoluzioni;

public sealed class DiagnosiWifi : DiagnosiGuaio
{
    public FattiWifi Fatti { get; set; } = new();
    /// <summary>Le volte in cui il Wi-Fi si è staccato da solo negli ultimi giorni, dalla più recente.</summary>
    public List<CadutaWifi> Cadute { get; set; } = new();
}
