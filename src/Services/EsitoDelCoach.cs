namespace BraleTra.Services;

/// <summary>Che cosa ha visto il coach guardando la pagina: niente di nuovo, un passo compiuto, un passo tornato da fare.</summary>
public enum EsitoDelCoach
{
    Resta,
    Completato,
    TornatoIndietro,
}
