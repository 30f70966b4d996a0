using System;

namespace BraleTra.Services;

/// <summary>
/// Una scheda della diagnosi: una voce dei referti, già tradotta in testo aperto.
///
/// I campi sono tutti testo già tradotto, perché viene mostrato così com'è. Sono
/// modificabili, così il chiamante può sistemare titolo e testo e lasciare il resto.
/// </summary>
public sealed class SchedaDiagnosi
{
    /// <summary>
    /// Severita is compared against these constants, so any new value must use the same lowercase
    /// strings.
    /// </summary>
    public const string Ok          = "ok";
    public const string Osserva     = "osserva";
    public const string Attenzione  = "attenzione";

    /// <summary>Come stanno andando le cose: ok | osserva | attenzione.</summary>
    public string Severita { get; set; } = Ok;

    /// <summary>Il nome dell'area, come lo vede chi l'ha chiesta: «Lentezza del PC».</summary>
    public string Area { get; set; } = "";

    /// <summary>Quel che succede, in italiano e aperto: «Questa settimana il PC si è riavviato 9 volte».</summary>
    public string Titolo { get; set; } = "";

    /// <summary>La causa e il rimedio, senza giri.</summary>
    public string Testo { get; set; } = "";

    /// <summary>La conta di BraleTra su questa voce, già letta: «84 sospesi bloccati con la forza».</summary>
    public string Fatto { get; set; } = "";

    /// <summary>La pagina dove mettere mano, e il testo del pulsante che ci porta.</summary>
    public System.Type?     AzionePage    { get; set; }
    public string           AzioneLabel   { get; set; } = "";

    /// <summary>L'icona dell'area.</summary>
    public string Icona { get; set; } = "Heart24";

    /// <summary>
    /// La voce è una buona notizia.
    /// </summary>
    public bool EBuonaNotizia { get; set; }

    /// <summary>
    /// La voce non porta a nessuna azione.
    /// </summary>
    public bool SenzaAzione { get; set; }
}
