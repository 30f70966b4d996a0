using System.Net.Sockets;

namespace BraleTra.Services;

/// <summary>
/// Il segnale comune di spegnimento, per tutta l'app.
/// Comincia cancella il Token; InCorso dice se lo spegnimento
/// e' gia' partito.
/// </summary>
public static class SpegnimentoApp
{
    private static CancellationTokenSource _sorgente = new();

    /// <summary>Il Token che si cancella allo spegnimento; gia' cancellato se la sorgente non c'e' piu'.</summary>
    public static CancellationToken Token
    {
        get
        {
            // After the source is disposed, callers get a token that is already cancelled instead
            // of an exception.
            try { return _sorgente.Token; }
            catch (ObjectDisposedException) { return new CancellationToken(true); }
        }
    }

    /// <summary>True da quando e' partito lo spegnimento del programma.</summary>
    public static bool InCorso
    {
        get
        {
            try { return _sorgente.IsCancellationRequested; }
            catch (ObjectDisposedException) { return true; }
        }
    }

    public static string Motivo { get; private set; } = "";

    /// <summary>
    /// Vera quando lo spegnimento non e' una chiusura del
    /// programma ma la sessione di Windows che finisce.
    /// </summary>
    public static bool SessioneCheFinisce { get; private set; }

    public static void Comincia(string motivo = "chiusura del programma")
    {
        // Only the first reason is kept; later calls still cancel but do not overwrite it.
        try { if (Motivo.Length == 0) Motivo = motivo ?? ""; } catch { }
        try { _sorgente.Cancel(); } catch { }
    }

    /// <summary>
    /// Lo spegnimento e' partito dalla sessione di Windows,
    /// non da una chiusura del programma.
    /// </summary>
    public static void LaSessioneFinisce()
    {
        // The flag is set before cancelling, so code woken by the token already sees a session
        // end.
        SessioneCheFinisce = true;
        Comincia("il computer sta chiudendo la sessione");
    }

    /// <summary>Riporta lo spegnimento allo stato iniziale (solo per le prove).</summary>
    internal static void DimenticaPerLeProve()
    {
        SessioneCheFinisce = false;
        Motivo = "";
        // The old source is replaced, not disposed; tokens handed out earlier stay cancelled.
        try { _sorgente = new CancellationTokenSource(); } catch { }
    }

    /// <summary>
    /// Vero se l'eccezione e' solo la normale interruzione
    /// dovuta alla chiusura: una cancellazione o un'operazione
    /// di socket interrotta.
    /// </summary>
    public static bool EeSoloLaChiusura(Exception? ex)
    {
        try
        {
            if (ex is null) return false;
            if (ex is AggregateException ag)
            {
                var dentro = ag.Flatten().InnerExceptions;
                // An empty aggregate counts as a real failure; otherwise every inner exception
                // must be a shutdown one.
                if (dentro.Count == 0) return false;
                foreach (var i in dentro)
                {
                    if (!EeSoloLaChiusura(i)) return false;
                }
                return true;
            }
            // The whole InnerException chain is walked, so a wrapped cancellation still counts as
            // shutdown.
            for (var e = ex; e is not null; e = e.InnerException)
            {
                switch (e)
                {
                    case OperationCanceledException:
                        // Copre anche TaskCanceledException.
                        return true;
                    case SocketException sx when sx.SocketErrorCode == SocketError.OperationAborted:
                        // Il socket e' stato chiuso durante l'operazione.
                        return true;
                    case SocketException sx2 when sx2.NativeErrorCode == 995:
                        // ERROR_OPERATION_ABORTED come codice nativo.
                        return true;
                }
            }
            return false;
        }
        catch { return false; }
    }
}
