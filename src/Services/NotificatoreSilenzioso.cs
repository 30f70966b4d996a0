using System;

namespace BraleTra.Services;

/// <summary>
/// Avvolge un notificatore: durante il <see cref="Silenzio"/> l'avviso non si mostra, si
/// segnala come trattenuto e si riprova quando il silenzio è passato.
/// </summary>
public sealed class NotificatoreSilenzioso : INotificatoreAvvisi
{
    private readonly Action<AvvisoDaMostrare> _trattenuto;

    public NotificatoreSilenzioso(INotificatoreAvvisi dentro, Action<AvvisoDaMostrare> trattenuto)
    {
        Dentro = dentro;
        _trattenuto = trattenuto;
    }

    /// <summary>Il notificatore avvolto.</summary>
    public INotificatoreAvvisi Dentro { get; }

    public bool Mostra(AvvisoDaMostrare avviso, Action? quandoCliccato)
    {
        if (Silenzio.Adesso)
        {
            _trattenuto?.Invoke(avviso);
            return false;
        }
        return Dentro.Mostra(avviso, quandoCliccato);
    }
}
