using System;

namespace BraleTra.Services;

/// <summary>Chi fa vedere un avviso alla persona; vero se l'ha mostrato.</summary>
public interface INotificatoreAvvisi
{
    bool Mostra(AvvisoDaMostrare avviso, Action? quandoCliccato);
}
