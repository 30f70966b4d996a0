namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Chiama pnputil.exe, lo strumento di Windows per i dispositivi (riattivare, disattivare,
/// riavviare, togliere, ricercare), con un tempo massimo di un minuto.
/// </summary>
internal static class Pnputil
{
    public static EsitoComando Esegui(params string[] argomenti)
    {
        try
        {
            var r = ProcessRunner.Run("pnputil.exe", argomenti, 60_000);
            return new EsitoComando
            {
                // 3010 is pnputil's "done, a restart is needed": EsitoComando counts it as done.
                Codice = r.TimedOut ? -1 : r.ExitCode,
                AncoraAlLavoro = r.TimedOut,
                Avviato = !r.StartFailed,
                Uscita = (r.StdOut + " " + r.StdErr).Trim(),
            };
        }
        catch (Exception ex)
        {
            return new EsitoComando { Codice = -1, Avviato = false, Uscita = ex.Message };
        }
    }
}
