namespace BraleTra.Services.Risoluzioni;

/// <summary>Una volta in cui il computer è uscito dalla sospensione, e per cosa.</summary>
public sealed class Risveglio
{
    public DateTime Quando { get; set; }
    /// <summary>Quello che Windows scrive come causa; "" se non lo dice.</summary>
    public string Sorgente { get; set; } = "";
}

/// <summary>Quello che si legge della sospensione.</summary>
public sealed class FattiSospensione
{
    public bool Letti { get; set; } = true;
    public List<string> TimerArmati { get; set; } = new();
    public int? TimerCorrente { get; set; }
    public int? TimerBatteria { get; set; }
    public List<string> Richieste { get; set; } = new();
    public List<Risveglio> Risvegli { get; set; } = new();
    public List<string> DispositiviCheSvegliano { get; set; } = new();
    public List<string> SchedeDiRete { get; set; } = new();

    /// <summary>I timer possono svegliare il computer, a corrente o a batteria.</summary>
    public bool TimerAccesi => TimerCorrente is > 0 || TimerBatteria is > 0;
    public Risveglio? UltimoRisveglio => Risvegli.FirstOrDefault();
}

public sealed class DiagnosiSospensione : DiagnosiGuaio
{
    public FattiSospensione Fatti { get; set; } = new();
    /// <summary>La scheda di rete che ha svegliato il computer l'ultima volta e che può ancora farlo; "" se nessuna.</summary>
    public string SchedaCheSveglia { get; set; } = "";
}
