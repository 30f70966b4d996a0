namespace BraleTra.Services;

/// <summary>
/// Un lavoro lungo che sta andando (pulizia, backup, riparazione): chi l'ha avviato, a che punto è
/// e se si può fermare. Lo tiene <see cref="LavoriInCorso"/>.
/// </summary>
public sealed class LavoroInCorso
{
    /// <summary>Il tipo di lavoro: "pulizia", "backup", "riparazione"…; uno per tipo alla volta.</summary>
    public string Id { get; init; } = "";
    /// <summary>Il riferimento di questa corsa: il telefono lo usa per chiedere di fermarla.</summary>
    public string Rif { get; init; } = "";
    public string Titolo { get; init; } = "";
    /// <summary>La pagina dell'app che lo mostra.</summary>
    public string Pagina { get; init; } = "";
    /// <summary>Da dove è partito: "app", "telefono", "vassoio", "orario".</summary>
    public string Origine { get; init; } = "";
    public DateTime Iniziato { get; init; }
    /// <summary>-1 finché il lavoro non dice a che punto è.</summary>
    public int Percento { get; internal set; } = -1;
    public string Frase { get; internal set; } = "";
    /// <summary>Vero da quando qualcuno ha chiesto di fermarlo.</summary>
    public bool Annullato { get; internal set; }

    internal Action? Fermata { get; init; }
    /// <summary>Si può fermare: ha una fermata e nessuno l'ha ancora chiesta.</summary>
    public bool Annullabile => Fermata != null && !Annullato;
}

/// <summary>La fine di un lavoro: quale, se è riuscito e la frase che lo chiude.</summary>
public sealed class FineLavoro
{
    public LavoroInCorso Lavoro { get; init; } = null!;
    public bool Riuscito { get; init; }
    public string Frase { get; init; } = "";
}
