namespace BraleTra.Services;

/// <summary>Una osservazione sull'andamento: l'area, come sta, il fatto e cosa conviene fare.</summary>
public sealed class OsservazioneProfonda
{
    public string Area { get; set; } = "";
    /// <summary>ok | attenzione | urgente</summary>
    public string Severita { get; set; } = "ok";
    public string Titolo { get; set; } = "";
    public string Fatto { get; set; } = "";
    public string Azione { get; set; } = "";
}

public sealed class ProfonditaReport
{
    /// <summary>Quanti giorni di diario ci sono dietro.</summary>
    public int GiorniDiario { get; set; }

    public List<OsservazioneProfonda> Osservazioni { get; set; } = new();

    public AndamentoSmartReport Smart { get; set; } = new();

    public BatteryWearService.Andamento Batteria { get; set; } = new();

    /// <summary>
    /// Any observation whose severity is not exactly "ok" counts as something to report.
    /// </summary>
    public bool QualcosaDaSegnalare => Osservazioni.Any(o => o.Severita != "ok");
}
