namespace BraleTra.Services;

/// <summary>Com'è finita la richiesta di installare la versione nuova.</summary>
public sealed class EsitoInstallazione
{
    /// <summary>Il Setup è partito e BraleTra si chiude per farlo lavorare.</summary>
    public bool Partita { get; init; }
    public bool Annullato { get; init; }
    /// <summary>Riletto il server, non c'è una versione più nuova di quella installata.</summary>
    public bool GiaAggiornato { get; init; }
    /// <summary>Perché non è partito, detto alla persona; null se non c'è stato un errore.</summary>
    public string? Errore { get; init; }
}
