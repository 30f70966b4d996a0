namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Chiama powercfg.exe con un tempo massimo di venti secondi.
/// </summary>
internal static class Powercfg
{
    public static ProcessResult Esegui(params string[] argomenti)
    {
        // Twenty-second limit. The result is returned as it is, failures included.
        return ProcessRunner.Run("powercfg.exe", argomenti, 20_000, redirectStdout: false);
    }

    /// <summary>
    /// L'uscita di powercfg, o stringa vuota se non è andato a buon fine.
    /// </summary>
    public static string Uscita(params string[] argomenti)
    {
        try
        {
            // Esegui leaves the output unread, so the output is asked for here.
            var r = ProcessRunner.Run("powercfg.exe", argomenti, 20_000);
            // Failure and exception both give an empty string, so callers cannot tell no output
            // from a failed run.
            return r.Ok ? r.StdOut : "";
        }
        catch
        {
            return "";
        }
    }
}
