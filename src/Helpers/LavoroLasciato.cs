using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using BraleTra.Services;

namespace BraleTra.Helpers;

/// <summary>
/// Un lavoro che si aspetta solo fino a un tetto. Se non finisce in tempo lo si lascia: continua
/// per conto suo, la sua fine (o il suo errore) finisce nel registro, e chi aspettava va avanti.
/// </summary>
public static class LavoroLasciato
{
    /// <summary>Se il lavoro finisce entro il tetto; altrimenti lo lascia e dice false.</summary>
    public static async Task<bool> EntroAsync(Task lavoro, TimeSpan tetto, string cosa)
    {
        if (lavoro == null) return true;
        if (!lavoro.IsCompleted)
        {
            var orologio = Stopwatch.StartNew();
            var attesa = tetto < TimeSpan.Zero ? Timeout.InfiniteTimeSpan : tetto;
            if (await Task.WhenAny(lavoro, Task.Delay(attesa)).ConfigureAwait(false) != lavoro)
            {
                Lascia(lavoro, cosa, orologio);
                return false;
            }
        }
        return true;
    }

    /// <summary>Come <see cref="EntroAsync"/>, aspettando sul filo di chi chiama.</summary>
    public static bool Entro(Task lavoro, TimeSpan tetto, string cosa)
    {
        if (lavoro == null) return true;
        var orologio = Stopwatch.StartNew();
        bool finito;
        try { finito = ((IAsyncResult)lavoro).AsyncWaitHandle.WaitOne(tetto < TimeSpan.Zero ? Timeout.InfiniteTimeSpan : tetto); }
        catch (ObjectDisposedException) { finito = lavoro.IsCompleted; }
        if (!finito) Lascia(lavoro, cosa, orologio);
        return finito;
    }

    public static bool Entro(Task lavoro, int millisecondi, string cosa) =>
        Entro(lavoro, TimeSpan.FromMilliseconds(millisecondi), cosa);

    /// <summary>
    /// Se il lavoro finisce bene entro il tetto, con il suo risultato. Un lavoro finito in errore
    /// dice false, e l'errore va nel registro.
    /// </summary>
    public static bool Entro<T>(Task<T> lavoro, int millisecondi, string cosa, out T risultato)
        => Entro(lavoro, TimeSpan.FromMilliseconds(millisecondi), cosa, out risultato);

    public static bool Entro<T>(Task<T> lavoro, TimeSpan tetto, string cosa, out T risultato)
    {
        risultato = default!;
        if (!Entro((Task)lavoro, tetto, cosa)) return false;
        if (lavoro.Status == TaskStatus.RanToCompletion)
        {
            risultato = lavoro.Result;
            return true;
        }
        Log.Warn("lavori", cosa + ": finito in errore: " + (lavoro.Exception?.GetBaseException().Message ?? "annullato"));
        return false;
    }

    /// <summary>Un lavoro che nessuno aspetta: il suo errore, se c'è, finisce nel registro.</summary>
    public static void Osserva(Task lavoro, string cosa)
    {
        lavoro?.ContinueWith(t =>
        {
            if (t.IsFaulted)
                Log.Warn("lavori", cosa + ": " + t.Exception!.GetBaseException().Message);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    private static void Lascia(Task lavoro, string cosa, Stopwatch orologio)
    {
        Log.Warn("lavori", cosa + ": non finito in " + orologio.ElapsedMilliseconds + " ms, lasciato andare");
        lavoro.ContinueWith(t =>
        {
            // Reading Exception marks it as observed.
            var errore = t.Exception?.GetBaseException().Message;
            Log.Info("lavori", cosa + ": finito da solo dopo " + orologio.ElapsedMilliseconds + " ms"
                + (errore != null ? ", in errore: " + errore : ""));
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
}
