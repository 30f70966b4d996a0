namespace BraleTra.Services;

/// <summary>I valori tipici di questo computer, calcolati sui giorni registrati.
/// Un valore non letto vale -1.</summary>
public sealed class LineaDiBase
{
    /// <summary>
    /// Number of recorded days the averages are based on.
    /// </summary>
    public int Giorni { get; set; }

    /// <summary>Servono almeno 5 giorni perché la linea di base abbia senso.</summary>
    public bool Esiste => Giorni >= 5;

    public string DalGiorno { get; set; } = "";
    public string AlGiorno { get; set; } = "";
    /// <summary>
    /// The value -1 marks "not read". Because the check is &gt;= 0, a real reading of 0 still
    /// counts as read.
    /// </summary>
    public double BootSecondi { get; set; } = -1;
    public double RamPercento { get; set; } = -1;
    public double Errori7g { get; set; } = -1;
    public double ProgrammiAvvio { get; set; } = -1;
    public double SpazioLiberoGb { get; set; } = -1;
}

/// <summary>Un valore di adesso messo accanto alla sua linea di base.</summary>
public sealed class ConfrontoConLaBase
{
    /// <summary>
    /// A comparison counts as read only when both the baseline and the current value are
    /// non-negative.
    /// </summary>
    public bool Letto => Base >= 0 && Adesso >= 0;
    public bool Peggiorato { get; set; }
    public string Chiave { get; set; } = "";
    public string Nome { get; set; } = "";
    public double Base { get; set; } = -1;
    public double Adesso { get; set; } = -1;
    public string Unita { get; set; } = "";
    /// <summary>
    /// Defaults to true: a higher current value means worse. Set it to false for figures like free
    /// space, where lower is worse.
    /// </summary>
    public bool AltoEPeggio { get; set; } = true;
}
