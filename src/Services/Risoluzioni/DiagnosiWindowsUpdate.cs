namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// La diagnosi di Windows Update.
/// </summary>
public sealed class DiagnosiWindowsUpdate : DiagnosiGuaio
{
    /// <summary>
    /// Starts as an empty set of facts, with every -1 "unknown" default, so Fatti is never null.
    /// </summary>
    public FattiWindowsUpdate Fatti { get; set; } = new();
    public bool ServeSpazio { get; set; }

    /// <summary>Una causa che nessun codice d'errore dice, e il testo con cui
    /// descriverla.</summary>
    public bool CausaSilenziosa { get; set; }
    /// <summary>
    /// Holds the text for CausaSilenziosa. It stays empty while that flag is false.
    /// </summary>
    public string CausaDaDire { get; set; } = "";
}

/// <summary>
/// Quello che la riparazione ha fatto, e quello che non è riuscita a fare.
/// </summary>
public sealed class EsitoRiparazioneWindowsUpdate
{
    public bool Riuscita { get; set; }
    /// <summary>
    /// The names of services that did not restart. Riuscita is set on its own and does not depend
    /// on this list.
    /// </summary>
    public List<string> NonRipartiti { get; set; } = [];
    public string Testo { get; set; } = "";

    /// <summary>La voce di cura legata a questa riparazione.</summary>
    public VoceCura? Voce { get; set; }

    /// <summary>La cartella degli scarichi di Windows Update è stata messa da parte.</summary>
    public bool CartellaMessaDaParte { get; set; }

    /// <summary>La cartella catroot2 è stata messa da parte.</summary>
    public bool Catroot2MessaDaParte { get; set; }

    /// <summary>La ricerca degli aggiornamenti fatta dopo la riparazione.</summary>
    public EsitoRicercaWu? Ricerca { get; set; }
}
