using System.IO;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// La ricerca vera: i file dell'indice di Windows Search nella cartella dei dati comuni, gli
/// errori del motore nel registro Applicazione, e la «lavagna» SetupCompletedSuccessfully che,
/// messa a 0, fa ricostruire l'indice al riavvio del servizio.
/// </summary>
public sealed class MondoRicercaVero : IMondoRicerca
{
    private const string ChiaveRicerca = @"SOFTWARE\Microsoft\Windows Search";
    private const string Lavagna = "SetupCompletedSuccessfully";

    public static string CartellaIndice => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Search", "Data", "Applications", "Windows");

    /// <summary>L'indice è Windows.edb, o Windows.db sulle versioni più nuove: i byte e l'ultima scrittura.</summary>
    public (bool Presente, long Mb, DateTime? Scritto) Indice()
    {
        var file = new[] { "Windows.edb", "Windows.db" }.Select(n => new FileInfo(Path.Combine(CartellaIndice, n))).Where(f => f.Exists).ToList();
        if (file.Count == 0) return (false, 0, null);
        return (true, file.Sum(f => f.Length), file.Max(f => f.LastWriteTime));
    }

    public (int Errori, DateTime? Ultimo) Errori(int giorni)
    {
        var (n, u, _) = ErroriConLeDate(giorni, DateTime.MinValue);
        return (n, u);
    }

    public (int Errori, DateTime? Ultimo) ErroriDal(int giorni, DateTime dal)
    {
        var (n, u, _) = ErroriConLeDate(giorni, dal);
        return (n, u);
    }

    /// <summary>Gli errori scritti da Windows Search (livello errore) dal momento dato in poi.</summary>
    public (int Errori, DateTime? Ultimo, List<DateTime> Date) ErroriConLeDate(int giorni, DateTime dal)
    {
        int n = 0; DateTime? ultimo = null; var date = new List<DateTime>();
        var q = "*[System[Provider[@Name='Microsoft-Windows-Search'] and Level=2 and TimeCreated[timediff(@SystemTime) <= " + EventiPerIDottori.Ms(giorni) + "]]]";
        EventiPerIDottori.Leggi("Application", q, 300, e =>
        {
            if (e.TimeCreated is not { } t || t < dal) return;
            n++;
            ultimo ??= t;
            date.Add(t);
        });
        return (n, ultimo, date);
    }

    public int? SetupCompletato()
    {
        using var k = Registry.LocalMachine.OpenSubKey(ChiaveRicerca);
        return k?.GetValue(Lavagna) is int v ? v : null;
    }

    public bool ImpostaSetupCompletato(int valore)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(ChiaveRicerca, writable: true);
            if (k is null) return false;
            k.SetValue(Lavagna, valore, RegistryValueKind.DWord);
            return k.GetValue(Lavagna) is int letto && letto == valore;
        }
        catch (Exception ex)
        {
            Log.Warn("mondo-ricerca", "lavagna: " + ex.Message);
            return false;
        }
    }

    /// <summary>Da chiamare a servizio fermo: i file dell'indice si spostano, non si cancellano.</summary>
    public int MettiDaParteLIndice(string cartella)
        => Directory.Exists(CartellaIndice) ? MessaDaParte.Sposta(Directory.GetFiles(CartellaIndice).ToList(), CartellaIndice, cartella) : 0;

    public int RimettiLIndice(string cartella) => MessaDaParte.Rimetti(cartella, CartellaIndice);

    public void Aspetta(int millisecondi) => Thread.Sleep(millisecondi);
}
