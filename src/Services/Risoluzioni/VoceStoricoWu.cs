namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Una voce dello storico locale degli aggiornamenti.
/// </summary>
public sealed class VoceStoricoWu
{
    /// <summary>
    /// Esito and HResult are kept as raw integers. No mapping to meanings happens here.
    /// </summary>
    public int Esito { get; set; }
    public int HResult { get; set; }
    public DateTime Quando { get; set; }
    public string Titolo { get; set; } = "";

    /// <summary>L'identificativo dell'aggiornamento.</summary>
    public string IdAggiornamento { get; set; } = "";
}

/// <summary>
/// Un aggiornamento che Windows Update ha provato a installare senza riuscirci.
/// </summary>
public sealed class FallimentoAperto
{
    /// <summary>
    /// Nome shows the KB when it is not empty. Otherwise it shows the title, and a title over 70
    /// characters is cut to 67 plus an ellipsis, 68 in all.
    /// </summary>
    public string Titolo { get; set; } = "";
    public string Kb { get; set; } = "";
    public string Codice { get; set; } = "";
    /// <summary>
    /// Tentativi and UltimoTentativo are set from outside. Nothing here keeps them consistent with
    /// DalGiorno.
    /// </summary>
    public int Tentativi { get; set; }
    public DateTime DalGiorno { get; set; }
    public DateTime UltimoTentativo { get; set; }

    /// <summary>
    /// Counts whole calendar days, because the time of day is dropped. For example, 23:50 on the
    /// 1st to 00:10 on the 3rd gives 2. A DalGiorno later than adesso gives 0 instead of a negative
    /// count.
    /// </summary>
    public int Giorni(DateTime adesso)
        => Math.Max(0, (int)(adesso.Date - DalGiorno.Date).TotalDays);

    /// <summary>Il nome da mostrare: il KB, o il titolo accorciato.</summary>
    public string Nome => Kb.Length > 0 ? Kb : (Titolo.Length > 70 ? Titolo[..67] + "…" : Titolo);
}

/// <summary>
/// L'esito di una ricerca degli aggiornamenti.
/// </summary>
public sealed class EsitoRicercaWu
{
    /// <summary>
    /// A search can be Finita but not Riuscita. Codice then carries the error code, and Disponibili
    /// is meaningful only when it succeeded.
    /// </summary>
    public bool Finita { get; set; }
    public bool Riuscita { get; set; }
    public int Disponibili { get; set; }
    public string Codice { get; set; } = "";
}
