using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Lo Store vero: il suo pacchetto nella cartella delle app dell'utente, la cache in LocalCache,
/// le installazioni non riuscite dal registro eventi del servizio che distribuisce le app, e
/// wsreset.exe di Windows.
/// </summary>
public sealed class MondoStoreVero : IMondoStore
{
    /// <summary>Il nome della famiglia del pacchetto dello Store, uguale su ogni Windows.</summary>
    public const string Pacchetto = "Microsoft.WindowsStore_8wekyb3d8bbwe";

    private static string CartellaDelPacchetto =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", Pacchetto);

    /// <summary>La cache che wsreset azzera.</summary>
    public static string CartellaCache => Path.Combine(CartellaDelPacchetto, "LocalCache");

    public bool StorePresente() => Directory.Exists(CartellaDelPacchetto);

    public (long Byte, int Voci) Cache()
    {
        var c = new DirectoryInfo(CartellaCache);
        if (!c.Exists) return (0, 0);
        long byte_ = 0;
        foreach (var f in c.EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
        {
            try { byte_ += f.Length; } catch { }
        }
        return (byte_, c.EnumerateFileSystemInfos().Count());
    }

    /// <summary>
    /// Gli errori 401 e 404 di AppXDeployment-Server: un'installazione o un aggiornamento di app
    /// che Windows non ha portato a termine.
    /// </summary>
    public (int Fallite, DateTime? Ultima, List<DateTime> Date) InstallazioniFallite(int giorni, DateTime dal)
    {
        int n = 0; DateTime? ultima = null; var date = new List<DateTime>();
        var q = "*[System[(EventID=401 or EventID=404) and Level=2 and TimeCreated[timediff(@SystemTime) <= "
                + EventiPerIDottori.Ms(giorni) + "]]]";
        EventiPerIDottori.Leggi("Microsoft-Windows-AppXDeploymentServer/Operational", q, 300, e =>
        {
            if (e.TimeCreated is not { } t || t < dal) return;
            n++;
            ultima ??= t;
            date.Add(t);
        });
        return (n, ultima, date);
    }

    /// <summary>Sposta file e cartelle della cache, uno per uno; quanti ne ha spostati.</summary>
    public int MettiDaParteLaCache(string cartella)
    {
        var c = new DirectoryInfo(CartellaCache);
        if (!c.Exists) return 0;
        Directory.CreateDirectory(cartella);
        int spostati = 0;
        foreach (var voce in c.EnumerateFileSystemInfos().ToList())
        {
            try
            {
                var dove = Path.Combine(cartella, voce.Name);
                if (voce is DirectoryInfo d) d.MoveTo(dove); else ((FileInfo)voce).MoveTo(dove);
                spostati++;
            }
            catch (Exception ex) { Log.Warn("mondo-store", voce.Name + ": " + ex.Message); }
        }
        return spostati;
    }

    /// <summary>
    /// Rimette quello messo da parte al posto di quello che lo Store ha rifatto nel frattempo;
    /// la cartella messa da parte, svuotata, si toglie.
    /// </summary>
    public int RimettiLaCache(string cartella)
    {
        var da = new DirectoryInfo(cartella);
        if (!da.Exists) return 0;
        Directory.CreateDirectory(CartellaCache);
        int rimessi = 0;
        foreach (var voce in da.EnumerateFileSystemInfos().ToList())
        {
            try
            {
                var dove = Path.Combine(CartellaCache, voce.Name);
                if (Directory.Exists(dove)) Directory.Delete(dove, true);
                else if (File.Exists(dove)) File.Delete(dove);
                if (voce is DirectoryInfo d) d.MoveTo(dove); else ((FileInfo)voce).MoveTo(dove);
                rimessi++;
            }
            catch (Exception ex) { Log.Warn("mondo-store", voce.Name + ": " + ex.Message); }
        }
        try { if (!da.EnumerateFileSystemInfos().Any()) da.Delete(); } catch { }
        return rimessi;
    }

    /// <summary>wsreset azzera la cache e apre lo Store; due minuti al massimo.</summary>
    public EsitoComando Wsreset()
    {
        try
        {
            var r = ProcessRunner.Run("wsreset.exe", Array.Empty<string>(), 120_000);
            return new EsitoComando
            {
                Codice = r.TimedOut ? -1 : r.ExitCode,
                AncoraAlLavoro = r.TimedOut,
                Avviato = !r.StartFailed,
                Uscita = (r.StdOut + " " + r.StdErr).Trim(),
            };
        }
        catch (Exception ex) { return new EsitoComando { Codice = -1, Avviato = false, Uscita = ex.Message }; }
    }

    public void Aspetta(int millisecondi) => Thread.Sleep(millisecondi);
}
