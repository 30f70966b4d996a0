namespace BraleTra.Services;

/// <summary>Che cosa parte con Windows oltre ai programmi d'avvio: un'attività pianificata, un servizio, una vecchia riga «load».</summary>
public enum TipoAltroAvvio
{
    Attivita,
    Servizio,
    VecchioLoad,
}
