using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using BraleTra.Services;

namespace BraleTra.Helpers;

/// <summary>
/// Tre date su ogni lettura lenta — quando è partita, quando è finita, quanti
/// millisecondi ha impiegato. Va nel registro, non sullo schermo.
/// </summary>
internal static class TempiDelleLetture
{
    public const string Area = "letture-stato";

    // Qui serve solo l'ora: come si leggono tre tempi messi uno dopo l'altro.
    private const string OraDelRegistro = "HH:mm:ss.fff";

    // Da quando gira il programma. Letto una volta sola: è il riferimento per
    // dire quando qualcosa è comparso.
    private static readonly DateTime _avvioDelProgramma = LeggiAvvio();

    private static DateTime LeggiAvvio()
    {
        // If the process start time cannot be read, the load time of this class stands in, so
        // elapsed-since-start figures start near zero instead of failing the type initializer.
        try { using var processo = Process.GetCurrentProcess(); return processo.StartTime; }
        catch { return DateTime.Now; }
    }

    /// <summary>Esegue la lettura e scrive la durata, e se è andata male anche perché.</summary>
    public static T Misura<T>(string nome, Func<T> leggi)
    {
        // Wall-clock time goes in the log line; the Stopwatch gives the duration, so a clock
        // change during the read cannot skew the milliseconds.
        var inizio = DateTime.Now;
        Scrivi(RigaDiInizio(nome, inizio));
        var orologio = Stopwatch.StartNew();
        try
        {
            var tornato = leggi();
            Scrivi(RigaDiFine(nome, inizio, DateTime.Now, orologio.ElapsedMilliseconds, null));
            return tornato;
        }
        catch (Exception ex)
        {
            // Anche l'errore, col tempo impiegato fin lì.
            Scrivi(RigaDiFine(nome, inizio, DateTime.Now, orologio.ElapsedMilliseconds, ex.Message));
            // Rethrows with the original stack trace; the caller sees the same exception as
            // without the measurement.
            throw;
        }
    }

    /// <summary>
    /// Scrive che un'attesa è partita e, quando l'esito arriva, quanto è
    /// durata. Per le letture che partono senza attendere: la pagina resta
    /// viva e il risultato arriva quando arriva.
    /// </summary>
    public static Action Comincia(string nome)
    {
        var inizio = DateTime.Now;
        Scrivi(RigaDiInizio(nome, inizio));
        var orologio = Stopwatch.StartNew();
        // Solo la prima chiamata scrive la fine.
        int finita = 0;
        // The returned callback may be called more than once or from several threads; the exchange
        // lets only the first call write the end line.
        return () =>
        {
            if (Interlocked.Exchange(ref finita, 1) == 0)
                Scrivi(RigaDiFine(nome, inizio, DateTime.Now, orologio.ElapsedMilliseconds, null));
        };
    }

    /// <summary>Scrive che l'attesa ha superato il tetto: il resto si mostra, il valore arriva dopo.</summary>
    public static void OltreIlTetto(string nome, TimeSpan tetto)
    {
        // The cap is truncated to whole seconds, so a cap of 2.9 s is logged as 2 s.
        Scrivi($"{nome} | oltre il tetto di {((int)tetto.TotalSeconds).ToString(CultureInfo.InvariantCulture)} s: " +
               "si mostra il resto, si riempie quando arriva");
    }

    /// <summary>
    /// Quanto tempo è passato, all'istante dato, dalla comparsa della finestra
    /// e dall'avvio del programma.
    /// </summary>
    public static string TempoAMuro(DateTime adesso)
    {
        var comparsa = DopoIlPrimoFotogramma.QuandoVisto;
        // Before the first frame is seen there is no reference point, so the text says so rather
        // than printing a number.
        string avanti = comparsa != null ? Ms(adesso - comparsa.Value) + " ms dalla comparsa della finestra, " : "finestra non ancora comparsa, ";
        return $"({avanti}{Ms(adesso - _avvioDelProgramma)} ms dall'avvio del programma)";
    }

    internal static string RigaDiInizio(string nome, DateTime inizio)
        => $"{nome} | inizio {Ora(inizio)}";

    internal static string RigaDiFine(string nome, DateTime inizio, DateTime fine, long ms, string? errore)
        => $"{nome} | inizio {Ora(inizio)} | fine {Ora(fine)} | {ms.ToString(CultureInfo.InvariantCulture)} ms"
           + (string.IsNullOrEmpty(errore) ? "" : $" | errore: {errore}");

    private static string Ora(DateTime d) => d.ToString(OraDelRegistro, CultureInfo.InvariantCulture);
    /// <summary>
    /// Negative spans are clamped to 0, for example when the window time comes after the given
    /// instant.
    /// </summary>
    private static string Ms(TimeSpan t) => ((long)Math.Max(0, t.TotalMilliseconds)).ToString(CultureInfo.InvariantCulture);

    private static void Scrivi(string riga)
    {
        // A failing log write is swallowed so that it never turns a good read into an error.
        try { Log.Info(Area, riga); } catch { /* il registro non deve mai disfare una lettura */ }
    }
}
