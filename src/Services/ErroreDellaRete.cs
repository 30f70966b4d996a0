using System.Net.Sockets;

namespace BraleTra.Services;

/// <summary>
/// Riconosce le eccezioni che sono solo tentativi di rete non riusciti
/// (SocketException senza altro sotto), non guasti del codice.
/// </summary>
public static class ErroreDellaRete
{
    /// <summary>True se l'eccezione è solo della situazione della rete, non del codice.</summary>
    public static bool SoloTentativiDellaRete(Exception? ex)
    {
        // Any failure while inspecting yields false, so a doubtful exception is never hidden as
        // network noise.
        try
        {
            if (ex == null) return false;
            // An empty aggregate is not counted as a network attempt; one non-network leaf makes
            // the whole false.
            if (ex is AggregateException agg)
            {
                // Contano solo le foglie: tutte devono essere tentativi di rete.
                var foglie = agg.Flatten().InnerExceptions;
                if (foglie.Count == 0) return false;
                foreach (var f in foglie) if (!SoloTentativiDellaRete(f)) return false;
                return true;
            }
            // SocketException nuda, senza eccezione sotto e senza righe di questa
            // app nello stack.
            return ex is SocketException && ex.InnerException == null && !HaRigheNostre(ex);
        }
        catch { return false; }
    }

    /// <summary>True se nello stack c'è una riga di questa app: allora non è un
    /// semplice tentativo di rete.</summary>
    private static bool HaRigheNostre(Exception e) =>
        (e.StackTrace ?? "").Contains("BraleTra.", StringComparison.Ordinal);
}
