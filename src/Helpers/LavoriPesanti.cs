using System;
using System.Threading;

namespace BraleTra.Helpers;

/// <summary>
/// I lavori pesanti sul disco (misure di cartelle, ricerche di file grandi) non partono tutti
/// insieme: ognuno prende un posto, e quando qualcuno aspetta, chi ha un posto ogni tanto lo cede.
/// </summary>
internal static class LavoriPesanti
{
    /// <summary>Quanti lavori pesanti insieme.</summary>
    internal static readonly int Posti = Math.Max(2, Environment.ProcessorCount / 2);

    private static readonly SemaphoreSlim Semaforo = new(Posti, Posti);
    private static int _inAttesa;

    /// <summary>I posti tenuti dal filo: il posto si cede solo se lo si ha.</summary>
    [ThreadStatic] private static int _tenuti;

    /// <summary>Aspetta un posto; lo lascia chi chiude (Dispose) quel che restituisce.</summary>
    public static IDisposable Prendi(CancellationToken ferma)
    {
        Aspetta(ferma);
        return new Posto();
    }

    /// <summary>Se qualcuno aspetta, cede il posto e se lo riprende quando tocca di nuovo a lui.</summary>
    public static void Cedi(CancellationToken ferma)
    {
        if (_tenuti == 0 || Volatile.Read(ref _inAttesa) == 0) return;
        _tenuti--;
        Semaforo.Release();
        Aspetta(ferma);
    }

    private static void Aspetta(CancellationToken ferma)
    {
        Interlocked.Increment(ref _inAttesa);
        try { Semaforo.Wait(ferma); }
        finally { Interlocked.Decrement(ref _inAttesa); }
        _tenuti++;
    }

    private sealed class Posto : IDisposable
    {
        private int _chiuso;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _chiuso, 1) == 1 || _tenuti == 0) return;
            _tenuti--;
            Semaforo.Release();
        }
    }
}
