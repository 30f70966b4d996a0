namespace BraleTra.Services;

/// <summary>Esito di un comando: codice di uscita, output e come è finito.</summary>
public sealed class ProcessResult
{
    public int ExitCode;
    public bool TimedOut;
    public bool StartFailed;
    public bool Annullato;
    public bool LasciatoFinire;
    /// <summary>
    /// Ok requires exit code 0 and neither a time-out nor a failed start; Annullato and
    /// LasciatoFinire do not affect it.
    /// </summary>
    public bool Ok => !TimedOut && !StartFailed && ExitCode == 0;
    public string StdOut = "";
    public string StdErr = "";
}
