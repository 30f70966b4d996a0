namespace BraleTra.Services;

/// <summary>Com'è finito un passo del percorso: ancora da fare, fatto, o saltato da chi lo segue.</summary>
public enum EsitoDelPasso
{
    DaFare,
    Fatto,
    Saltato,
}
