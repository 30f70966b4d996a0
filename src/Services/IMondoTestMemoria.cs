namespace BraleTra.Services;

/// <summary>Il test della memoria di Windows: se è prenotato al prossimo riavvio e che cosa ha detto l'ultima volta.</summary>
public interface IMondoTestMemoria
{
    FattiTestMemoria Leggi();

    /// <summary>Prenota il test al prossimo riavvio, o toglie la prenotazione.</summary>
    bool Prenota(bool prenota);
}
