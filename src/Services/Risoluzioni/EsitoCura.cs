using System.Collections.Generic;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// L'esito di una cura fatta su un servizio o del suo annullamento, letto dopo averla fatta.
/// </summary>
public sealed class EsitoCura
{
    public bool Riuscita { get; set; }
    public string Testo { get; set; } = "";

    /// <summary>La cura o l'annullo non è partito: la voce non era di chi l'ha ricevuta, o non c'era niente da fare.</summary>
    public bool Rifiutata { get; set; }

    /// <summary>Annullo a metà: i dati che restano da ridare, da tenere nella voce per riprovare. Null se non ne restano.</summary>
    public Dictionary<string, string>? DatiRimasti { get; set; }
}
