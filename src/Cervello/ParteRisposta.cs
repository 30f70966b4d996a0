namespace BraleTra.Cervello;

/// <summary>
/// Un pezzo di una risposta: cosa è stato chiesto, cosa è stato detto e quale skill l'ha fatto.
/// </summary>
public sealed class ParteRisposta
{
    /// <summary>Quello che è stato chiesto o azionato in questo passaggio.</summary>
    public string Richiesta { get; set; } = "";

    /// <summary>Quello che è stato detto, così com'è uscito in chat.</summary>
    public string Testo { get; set; } = "";

    /// <summary>Il fatto breve per il registro.</summary>
    public string Fatto { get; set; } = "";

    /// <summary>I dettagli raccontati sotto la risposta, se ci sono.</summary>
    public List<string> Dettagli { get; set; } = [];

    /// <summary>
    /// Icon key for the part, with the same default as Reazione.Icona.
    /// </summary>
    public string Icona { get; set; } = "Chat24";

    /// <summary>La chiave dello skill che ha fatto il lavoro, e il suo titolo leggibile.</summary>
    public string Skill { get; set; } = "";
    /// <summary>
    /// Readable title for Skill; it goes through SenzaTrattini while the key does not.
    /// </summary>
    public string EtichettaSkill { get; set; } = "";

    /// <summary>La schermata dello skill, se ne ha una, e il suo titolo.</summary>
    public string Schermata { get; set; } = "";
    /// <summary>
    /// Readable title for Schermata; it also goes through SenzaTrattini.
    /// </summary>
    public string EtichettaSchermata { get; set; } = "";
}
