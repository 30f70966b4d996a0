using System.Management;
using System.Text.RegularExpressions;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services;

/// <summary>La manutenzione dei dischi letta e cambiata su Windows: fsutil per il TRIM, l'attività ScheduledDefrag, defrag.</summary>
public sealed class MondoDischiVero : IMondoDischi
{
    private const string Attivita = @"\Microsoft\Windows\Defrag\ScheduledDefrag";

    /// <summary>I fatti di adesso, per i controlli della manutenzione.</summary>
    public FattiDischi Leggi()
    {
        var f = new FattiDischi();
        try { f.TrimAcceso = TrimAcceso(); } catch { }
        try { f.OttimizzazioneAccesa = OttimizzazioneAccesa(); } catch { }
        try
        {
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            scope.Connect();
            using var q = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT MediaType FROM MSFT_PhysicalDisk"));
            using var r = q.Get();
            foreach (ManagementBaseObject o in r)
                using (o)
                {
                    var tipo = Convert.ToInt32(o["MediaType"] ?? 0);
                    if (tipo == 4) f.HaSsd = true;
                    if (tipo == 3) f.HaMeccanici = true;
                }
        }
        catch { }
        return f;
    }

    public bool? TrimAcceso()
    {
        var r = ProcessRunner.Run("fsutil", new[] { "behavior", "query", "DisableDeleteNotify" }, 15000);
        if (!r.Ok) return null;
        var m = Regex.Match(r.StdOut, @"DisableDeleteNotify\s*=\s*(\d)");
        return m.Success ? m.Groups[1].Value == "0" : null;
    }

    public bool ImpostaTrim(bool acceso)
        => ProcessRunner.Run("fsutil", new[] { "behavior", "set", "DisableDeleteNotify", acceso ? "0" : "1" }, 15000).Ok;

    public bool? OttimizzazioneAccesa()
    {
        var r = ProcessRunner.Run("schtasks", new[] { "/query", "/tn", Attivita, "/fo", "csv", "/nh" }, 15000);
        if (!r.Ok) return null;
        return !r.StdOut.Contains("Disabled", StringComparison.OrdinalIgnoreCase)
               && !r.StdOut.Contains("Disabilitat", StringComparison.OrdinalIgnoreCase);
    }

    public bool ImpostaOttimizzazione(bool accesa)
        => ProcessRunner.Run("schtasks", new[] { "/change", "/tn", Attivita, accesa ? "/enable" : "/disable" }, 15000).Ok;

    public EsitoComando Ottimizza(Action<string> avanzamento)
    {
        var disco = (System.IO.Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\").TrimEnd('\\');
        var r = ProcessRunner.RunReadingLines("defrag", new[] { disco, "/O", "/U" },
            riga => { if (!string.IsNullOrWhiteSpace(riga)) avanzamento?.Invoke(riga.Trim()); }, 2 * 60 * 60_000);
        return new EsitoComando { Avviato = !r.StartFailed, Codice = r.ExitCode, AncoraAlLavoro = r.TimedOut, Uscita = r.StdOut + r.StdErr };
    }
}
