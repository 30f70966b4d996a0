namespace BraleTra.Services;

/// <summary>
/// Il giudizio sui punti di ripristino (<see cref="StatoDelRipristino.Giudica"/>): lo stato
/// ("ok", "zero", "vecchio", "spenta", "servizio", "nonletto", "criterio", "gestito"), il livello
/// ("ok", "verifica", "nd") e le frasi per chi legge.
/// </summary>
public sealed class VerdettoRipristino
{
    public string Stato { get; set; } = "";
    public string Livello { get; set; } = "";
    public string Titolo { get; set; } = "";
    public string Esito { get; set; } = "";
    public string Perche { get; set; } = "";
    /// <summary>Il pulsante che lo sistema; vuoto se da qui non si sistema.</summary>
    public string Azione { get; set; } = "";
    public bool SiPuoCreare { get; set; }
    public string TitoloBreve { get; set; } = "";
    public string Breve { get; set; } = "";

    /// <summary>C'è qualcosa da far notare: il livello chiede una verifica.</summary>
    public bool DaSegnalare => Livello == "verifica";
}
