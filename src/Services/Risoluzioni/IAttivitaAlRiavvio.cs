namespace BraleTra.Services.Risoluzioni;

/// <summary>Il lavoro che BraleTra fa al prossimo riavvio, prima dell'accesso: programmarlo e toglierlo.</summary>
public interface IAttivitaAlRiavvio
{
    /// <summary>Programma il lavoro con questo id; se non si è potuto, il motivo.</summary>
    bool Programma(string id, out string motivo);
    /// <summary>Toglie il lavoro programmato con questo id.</summary>
    void Togli(string id);
}
