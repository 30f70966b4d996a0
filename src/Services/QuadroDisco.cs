namespace BraleTra.Services;

/// <summary>Il quadro dello storico di un disco: i contatori in tabella e le ultime temperature.</summary>
public sealed class QuadroDisco
{
    public string Disk { get; set; } = "";
    public string Modello { get; set; } = "";
    public string Lettere { get; set; } = "";
    public string GiorniStoricoText { get; set; } = "";
    public string OreTotaliText { get; set; } = "";
    public string OreAlGiornoText { get; set; } = "";
    public List<RigaContatore> Righe { get; set; } = new();
    public List<BarraTemperatura> TemperaturaBarre { get; set; } = new();
}
