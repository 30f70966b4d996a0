/*
 * Wraps a synchronous read so that callers wait for it at most a fixed limit. Leggi reuses the
 * read already running, or starts one on the thread pool, and returns its value directly if it
 * finishes in time. If it misses the limit, a single continuation per read stores the value when
 * it lands and calls back. The next Leggi then takes that stored value instead of reading again.
 * All shared fields are guarded by _chiave, and a read running past the hard deadline is replaced
 * rather than waited on.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BraleTra.Helpers;

/// <summary>
/// Lettura con un tetto di attesa. Una lettura lenta non si ferma: continua
/// in fondo, e il valore, quando arriva, lo restituisce la chiamata
/// successiva. Una lettura appesa oltre la scadenza dura viene lasciata e ne
/// parte un'altra.
/// </summary>
internal sealed class LetturaConTetto<T>
{
    private readonly string _nome;
    private readonly Func<T> _leggi;
    private readonly TimeSpan _tetto, _scadenzaDura;
    private readonly Lock _chiave = new();

    private Task<T>? _inCorso;
    private bool _ritardoAgganciato;
    private bool _haArrivata;
    private T? _arrivata;
    private long _partitaAi;
    /// <summary>
    /// _giaUsata remembers the last read whose value a caller already received directly.
    /// _arrivataDa is the read that produced the stored value. Together they keep one result from
    /// being delivered twice.
    /// </summary>
    private Task<T>? _giaUsata, _arrivataDa;

    public LetturaConTetto(string nome, Func<T> leggi, TimeSpan tetto,
                           TimeSpan? scadenzaDura = null)
    {
        _nome = nome;
        _leggi = leggi ?? throw new ArgumentNullException(nameof(leggi));
        _tetto = tetto;
        // Without an explicit hard deadline, one is derived from the limit by
        // LetturaConTettoRegole.
        _scadenzaDura = scadenzaDura ?? LetturaConTettoRegole.ScadenzaDura(tetto);
    }

    public string Nome => _nome;
    public bool InCorso { get { lock (_chiave) return _inCorso is { IsCompleted: false }; } }

    public async Task<(bool Arrivata, T? Valore)> Leggi(Action? quandoArriva)
    {
        if (PrendiQuellaArrivata(out var v)) return (true, v);
        var t = InCorsoOppureNuova();
        if (await LavoroLasciato.EntroAsync(t, _tetto,
                "lettura dello Stato: " + _nome).ConfigureAwait(false))
        {
            // Dimentica runs before the result is returned. A continuation attached by an earlier
            // timed-out call on this same task therefore cannot store the value again, and a value
            // it already stored is dropped.
            Dimentica(t);
            // A faulted or cancelled read counts as not arrived and gives the default value.
            return t.Status == TaskStatus.RanToCompletion ? (true, t.Result) : (false, default);
        }
        TempiDelleLetture.OltreIlTetto(_nome, _tetto);
        // Non arrivata in tempo: si aggancia una sola continuazione per
        // lettura e non si aspetta oltre; il risultato resta da parte e lo
        // prende la lettura successiva.
        if (DaAgganciare())
            t.ContinueWith(r =>
            {
                // Only the callback of the first caller that timed out on this read is attached.
                // Later callers' quandoArriva is not used, and exceptions the callback throws are
                // swallowed.
                if (Arrivata(r))
                    try { quandoArriva?.Invoke(); } catch { }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        return (false, default);
    }

    private bool PrendiQuellaArrivata(out T? valore)
    {
        lock (_chiave)
        {
            valore = _arrivata;
            if (!_haArrivata) return false;
            _haArrivata = false; _arrivata = default; _arrivataDa = null;
            return true;
        }
    }
    private Task<T> InCorsoOppureNuova()
    {
        lock (_chiave)
        {
            bool DaAbbandonare() => LetturaConTettoRegole.DaAbbandonare(
                TimeSpan.FromMilliseconds(Environment.TickCount64 - _partitaAi),
                _scadenzaDura);
            // A stuck read is not cancelled, only dropped. The milliseconds elapsed since
            // _partitaAi are handed to DaAbbandonare together with the hard deadline.
            var vecchia = _inCorso is { IsCompleted: false } && DaAbbandonare();
            if (vecchia)
                Services.Log.Warn("letture-stato",
                    _nome + ": lettura appesa da oltre " +
                    (int)_scadenzaDura.TotalSeconds + " s, lasciata; se ne avvia un'altra");
            if (_inCorso is not { IsCompleted: false } || vecchia)
            {
                _inCorso = Task.Run(() => TempiDelleLetture.Misura(_nome, _leggi));
                _partitaAi = Environment.TickCount64;
                // A new read needs its own continuation, so the hook flag is cleared here.
                _ritardoAgganciato = false;
            }
            return _inCorso;
        }
    }
    private bool DaAgganciare()
    {
        lock (_chiave)
        {
            if (_ritardoAgganciato) return false;
            _ritardoAgganciato = true;
            return true;
        }
    }
    private void Dimentica(Task<T> t)
    {
        lock (_chiave)
        {
            if (ReferenceEquals(_inCorso, t)) _inCorso = null;
            _giaUsata = t;
            if (_haArrivata && ReferenceEquals(_arrivataDa, t))
            {
                _haArrivata = false; _arrivata = default; _arrivataDa = null;
            }
        }
    }
    private bool Arrivata(Task<T> t)
    {
        lock (_chiave)
        {
            // _inCorso is cleared only when it still holds this task, so a replacement read
            // started in the meantime is not forgotten.
            if (ReferenceEquals(_inCorso, t)) _inCorso = null;
            if (t.Status != TaskStatus.RanToCompletion || ReferenceEquals(_giaUsata, t))
                return false;
            _arrivata = t.Result; _arrivataDa = t; _haArrivata = true;
            return true;
        }
    }
}
