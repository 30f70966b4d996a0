using System.Management;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Le letture WMI dei dottori con un tempo massimo e un tetto di oggetti: dove WMI non risponde,
/// la lettura finisce lì e il giro del dottore continua con quello che ha.
/// </summary>
public static class WmiATempo
{
    /// <summary>Quanti dispositivi si leggono al massimo da una classe che ne può avere tanti.</summary>
    public const int TettoDispositivi = 64;
    public static readonly TimeSpan Tempo = TimeSpan.FromSeconds(10);

    public static bool Leggi(string query, Action<ManagementBaseObject> perOgni)
        => Leggi(@"root\cimv2", query, int.MaxValue, perOgni);

    /// <summary>Passa ogni oggetto della ricerca (al massimo <paramref name="tetto"/>); falso se WMI non ha finito in tempo.</summary>
    public static bool Leggi(string ambito, string query, int tetto, Action<ManagementBaseObject> perOgni)
    {
        var lavoro = Task.Run(() =>
        {
            var opzioni = new System.Management.EnumerationOptions { Timeout = Tempo, ReturnImmediately = true, Rewindable = false };
            using var cerca = new ManagementObjectSearcher(ambito, query, opzioni);
            int letti = 0;
            foreach (ManagementBaseObject o in cerca.Get())
                using (o)
                {
                    if (letti++ >= tetto) break;
                    try { perOgni(o); }
                    catch (Exception ex) { Log.Warn("wmi", query + ": " + ex.Message); }
                }
        });
        if (!LavoroLasciato.Entro(lavoro, Tempo + TimeSpan.FromSeconds(2), "wmi: " + query)) return false;
        if (lavoro.IsFaulted) Log.Warn("wmi", query + ": " + lavoro.Exception?.GetBaseException().Message);
        return !lavoro.IsFaulted;
    }
}
