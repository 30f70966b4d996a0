using System.Windows;
using System.Windows.Threading;

namespace BraleTra.Helpers;

/// <summary>
/// Una chiamata in coda, al massimo: le richieste che arrivano mentre il
/// lavoro aspetta già sul Dispatcher non lo accodano una seconda volta.
/// </summary>
public sealed class UnaVoltaSola
{
    private readonly System.Action _lavoro;
    private readonly DispatcherPriority _priorita;
    /// <summary>
    /// 1 while a call is waiting on the dispatcher, 0 otherwise.
    /// </summary>
    private int _inCoda;

    public UnaVoltaSola(System.Action lavoro, DispatcherPriority priorita = DispatcherPriority.Background)
    {
        _lavoro = lavoro ?? throw new System.ArgumentNullException(nameof(lavoro));
        _priorita = priorita;
    }

    /// <summary>
    /// Su quale Dispatcher si mette in coda; senza, quello dell'applicazione.
    /// </summary>
    internal System.Windows.Threading.Dispatcher? Filo { get; set; }

    public void Chiedi()
    {
        var filo = Filo ?? System.Windows.Application.Current?.Dispatcher;
        // During shutdown, requests are dropped rather than queued on a closing dispatcher.
        if (filo is null || filo.HasShutdownStarted) return;
        // 0 -> 1: non si accoda una seconda volta quello che è già in coda.
        if (System.Threading.Interlocked.Exchange(ref _inCoda, 1) == 1) return;
        try
        {
            filo.BeginInvoke(() =>
            {
                // Cleared before the work runs, so a request made during the work queues one more
                // run instead of being lost.
                System.Threading.Volatile.Write(ref _inCoda, 0);
                _lavoro();
            }, _priorita);
        }
        catch
        {
            // If queueing throws, the flag is reset so that later requests are not blocked
            // forever.
            System.Threading.Volatile.Write(ref _inCoda, 0);
        }
    }
}
