namespace BraleTra.Services;

/// <summary>
/// Un notificatore che nel <see cref="Silenzio"/> non mostra niente: l'avviso si trattiene e chi
/// lo ha dato viene avvisato, per ridirlo quando il silenzio finisce.
/// </summary>
public sealed class NotificatoreSilenzioso : INotificatoreAvvisi
{
    private readonly Action<AvvisoDaMostrare> _trattenuto;

    public NotificatoreSilenzioso(INotificatoreAvvisi dentro, Action<AvvisoDaMostrare> trattenuto)
    {
        Dentro = dentro;
        _trattenuto = trattenuto;
    }

    /// <summary>Il notificatore vero, che mostra fuori dal silenzio.</summary>
    public INotificatoreAvvisi Dentro { get; }

    public bool Mostra(AvvisoDaMostrare avviso, Action? quandoCliccato)
    {
        if (avviso == null) return false;
        if (Silenzio.Adesso)
        {
            try { _trattenuto?.Invoke(avviso); } catch { }
            return false;
        }
        return Dentro.Mostra(avviso, quandoCliccato);
    }
}
