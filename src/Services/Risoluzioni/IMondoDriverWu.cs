namespace BraleTra.Services.Risoluzioni;

/// <summary>I driver che Windows Update offre: cercarli e installarne uno.</summary>
public interface IMondoDriverWu
{
    RicercaDriverWu Cerca(TimeSpan tetto);
    /// <summary>Installa l'aggiornamento; il codice dell'esito (0 riuscito, negativo se non è partito).</summary>
    int Installa(string updateId, TimeSpan tetto, Action<string>? passo, out bool serveRiavvio);
}
