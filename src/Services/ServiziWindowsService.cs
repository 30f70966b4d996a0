using System.ServiceProcess;

namespace BraleTra.Services;

/// <summary>I servizi di Windows installati, per confrontarli da un giro all'altro.</summary>
public sealed class ServiziWindowsService
{
    /// <summary>Il nome di ogni servizio col suo nome da mostrare; vuoto se Windows non risponde.</summary>
    public Dictionary<string, string> LeggiServizi()
    {
        var servizi = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var s in ServiceController.GetServices())
            {
                using (s)
                {
                    try { servizi[s.ServiceName] = s.DisplayName; } catch { }
                }
            }
        }
        catch (Exception ex) { Log.Warn("servizi", "elenco dei servizi non letto: " + ex.Message); }
        return servizi;
    }
}
