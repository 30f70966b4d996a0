namespace BraleTra.Services;

/// <summary>Chi fa vedere un avviso della Sentinella all'utente.</summary>
public interface INotificatoreAvvisi
{
    /// <summary>Mostra l'avviso; vero se è stato mostrato davvero. Il clic porta dove dice l'avviso.</summary>
    bool Mostra(AvvisoDaMostrare avviso, Action? quandoCliccato);
}
