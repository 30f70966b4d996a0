using System;
using System.Threading;
using System.Threading.Tasks;

namespace BraleTra.Helpers;

/// <summary>
/// Una lettura che si condivide: le chiamate vicine nel tempo prendono la stessa lettura
/// invece di farne partire un'altra.
/// </summary>
/// <remarks>
/// <see cref="SeServe"/> legge solo se l'ultima lettura è partita da più della finestra data;
/// <see cref="Nuova"/> vuole una lettura partita dopo la chiamata: se una è in corso, la
/// nuova parte appena quella finisce, e le chiamate che arrivano intanto aspettano la stessa.
/// </remarks>
public sealed class LetturaCondivisa
{
    private readonly Func<Task> _leggi;
    private readonly TimeSpan _finestra;
    private readonly Func<DateTime> _adesso;
    private readonly object _chiave = new();

    /// <summary>L'ultima lettura partita, in corso o finita; null prima della prima.</summary>
    private Task? _ultima;
    private DateTime _partitaAlle;
    /// <summary>La lettura che partirà alla fine di quella in corso.</summary>
    private Task? _inAttesa;

    /// <param name="leggi">La lettura.</param>
    /// <param name="finestra">Per quanto una lettura partita vale ancora per <see cref="SeServe"/>.</param>
    /// <param name="adesso">L'orologio; null per quello del sistema.</param>
    public LetturaCondivisa(Func<Task> leggi, TimeSpan finestra, Func<DateTime>? adesso)
    {
        _leggi = leggi ?? throw new ArgumentNullException(nameof(leggi));
        _finestra = finestra;
        _adesso = adesso ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Legge se serve: la lettura in corso, o quella partita dentro la finestra, valgono già.
    /// </summary>
    public Task SeServe()
    {
        Task<Task> avvio;
        Task lettura;
        lock (_chiave)
        {
            if (_inAttesa != null) return _inAttesa;
            if (_ultima != null && (!_ultima.IsCompleted || _adesso() - _partitaAlle < _finestra))
                return _ultima;
            avvio = Prepara(out lettura);
        }
        avvio.RunSynchronously();
        return lettura;
    }

    /// <summary>
    /// Una lettura partita dopo questa chiamata: subito, oppure alla fine di quella in corso.
    /// </summary>
    public Task Nuova()
    {
        Task<Task> avvio;
        Task lettura;
        lock (_chiave)
        {
            if (_inAttesa != null) return _inAttesa;
            if (_ultima is { IsCompleted: false } inCorso)
            {
                // The queued read runs where the call came from (the UI thread, when there is one).
                var dove = SynchronizationContext.Current != null
                    ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default;
                _inAttesa = inCorso.ContinueWith(_ =>
                {
                    Task<Task> dopo;
                    Task sua;
                    lock (_chiave)
                    {
                        _inAttesa = null;
                        dopo = Prepara(out sua);
                    }
                    dopo.RunSynchronously();
                    return sua;
                }, CancellationToken.None, TaskContinuationOptions.None, dove).Unwrap();
                return _inAttesa;
            }
            avvio = Prepara(out lettura);
        }
        avvio.RunSynchronously();
        return lettura;
    }

    /// <summary>
    /// Prepara una lettura e la segna come l'ultima; parte fuori dal lucchetto, con
    /// RunSynchronously sul filo di chi la chiede.
    /// </summary>
    private Task<Task> Prepara(out Task lettura)
    {
        var avvio = new Task<Task>(() => _leggi());
        lettura = avvio.Unwrap();
        _ultima = lettura;
        _partitaAlle = _adesso();
        return avvio;
    }
}
