namespace BraleTra.Cervello;

/// <summary>
/// Un aggiornamento sull'avanzamento di uno skill; <see cref="Percento"/> negativo se non si sa.
/// </summary>
public sealed class AvanzamentoSkill
{
    public string Testo { get; set; } = "";
    /// <summary>
    /// -1 means progress is unknown. Any negative value is read the same way.
    /// </summary>
    public double Percento { get; set; } = -1d;

    public AvanzamentoSkill(string testo, double percento = -1d)
    {
        // Null text becomes empty, so consumers never see null through this constructor.
        Testo = testo ?? "";
        Percento = percento;
    }
}
