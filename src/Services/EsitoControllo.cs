namespace BraleTra.Services;

/// <summary>Com'è andato l'ultimo controllo della versione nuova.</summary>
public enum EsitoControllo
{
    Riuscito,
    /// <summary>Nessuna connessione, o il server non si raggiunge.</summary>
    NonRaggiunto,
    /// <summary>Il server ha risposto, ma la risposta non si legge.</summary>
    RispostaNonValida,
}
