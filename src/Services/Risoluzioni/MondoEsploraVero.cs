using System.Diagnostics;
using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Esplora file vero: il processo explorer della sessione, i suoi crash (evento 1000) e blocchi
/// (evento 1002) nel registro Applicazione, la cache di miniature e icone nella cartella
/// Explorer dell'utente.
/// </summary>
public sealed class MondoEsploraVero : IMondoEsplora
{
    public static string CartellaCache => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Explorer");

    private static string Eseguibile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");

    /// <summary>Gli explorer di questa sessione: quelli di altri utenti non si toccano.</summary>
    private static List<Process> Processi()
    {
        int sessione = Process.GetCurrentProcess().SessionId;
        return Process.GetProcessesByName("explorer").Where(p =>
        {
            try { return p.SessionId == sessione; } catch { return false; }
        }).ToList();
    }

    public bool InEsecuzione()
    {
        var ps = Processi();
        try { return ps.Count > 0; } finally { ps.ForEach(p => p.Dispose()); }
    }

    public long MemoriaMb()
    {
        var ps = Processi();
        try { return ps.Sum(p => { try { return p.WorkingSet64; } catch { return 0L; } }) / (1024L * 1024L); }
        finally { ps.ForEach(p => p.Dispose()); }
    }

    public (int, int, DateTime?) Guai(int giorni)
    {
        var (crash, blocchi, ultimo, _) = GuaiConLeDate(giorni, DateTime.MinValue);
        return (crash, blocchi, ultimo);
    }

    public (int, int, DateTime?) GuaiDal(int giorni, DateTime dal)
    {
        var (crash, blocchi, ultimo, _) = GuaiConLeDate(giorni, dal);
        return (crash, blocchi, ultimo);
    }

    /// <summary>I crash e i blocchi di explorer.exe, dal momento dato in poi, con le loro date.</summary>
    public (int, int, DateTime?, List<DateTime>) GuaiConLeDate(int giorni, DateTime dal)
    {
        int crash = 0, blocchi = 0; DateTime? ultimo = null; var date = new List<DateTime>();
        var q = "*[System[(EventID=1000 or EventID=1002) and TimeCreated[timediff(@SystemTime) <= " + EventiPerIDottori.Ms(giorni) + "]]]";
        EventiPerIDottori.Leggi("Application", q, 500, e =>
        {
            if (!string.Equals(EventiPerIDottori.Proprieta(e, 0), "explorer.exe", StringComparison.OrdinalIgnoreCase)) return;
            if (e.TimeCreated is not { } t || t < dal) return;
            if (e.Id == 1000) crash++; else blocchi++;
            ultimo ??= t;
            date.Add(t);
        });
        return (crash, blocchi, ultimo, date);
    }

    private static List<string> FileCache()
        => Directory.Exists(CartellaCache)
            ? Directory.GetFiles(CartellaCache, "thumbcache_*.db").Concat(Directory.GetFiles(CartellaCache, "iconcache_*.db")).ToList()
            : new List<string>();

    public (long, int) Cache()
    {
        var (byte_, numero) = MessaDaParte.Misura(FileCache());
        return (byte_, numero);
    }

    public EsitoComando Riavvia()
    {
        bool fermato = Ferma();
        Aspetta(1000);
        bool avviato = Avvia();
        return new EsitoComando { Codice = fermato && avviato ? 0 : 1, Avviato = fermato || avviato };
    }

    /// <summary>Chiude gli explorer della sessione e aspetta che escano.</summary>
    public bool Ferma()
    {
        var ps = Processi();
        try
        {
            foreach (var p in ps)
            {
                try { p.Kill(); p.WaitForExit(5000); }
                catch (Exception ex) { Log.Warn("mondo-esplora", "ferma: " + ex.Message); }
            }
            return ps.All(p => { try { return p.HasExited; } catch { return true; } });
        }
        finally { ps.ForEach(p => p.Dispose()); }
    }

    /// <summary>
    /// Riapre Esplora file, se Windows non l'ha già riaperto da solo, e aspetta che ci sia.
    /// </summary>
    public bool Avvia()
    {
        for (int i = 0; i < 14; i++)
        {
            if (InEsecuzione()) return true;
            if (i == 6)
            {
                try { using var p = Process.Start(new ProcessStartInfo(Eseguibile) { UseShellExecute = true }); }
                catch (Exception ex) { Log.Warn("mondo-esplora", "avvia: " + ex.Message); return false; }
            }
            Aspetta(500);
        }
        return InEsecuzione();
    }

    public int MettiDaParteLaCache(string cartella) => MessaDaParte.Sposta(FileCache(), CartellaCache, cartella);

    public int RimettiLaCache(string cartella) => MessaDaParte.Rimetti(cartella, CartellaCache);

    public void Aspetta(int millisecondi) => Thread.Sleep(millisecondi);
}
