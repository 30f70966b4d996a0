using System.Diagnostics;
using System.IO;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Chi usa un file di driver su questo computer: i servizi di sistema che lo caricano e i
/// dispositivi di quei servizi, con il pacchetto installato e quello precedente.
/// </summary>
public static class DispositiviDelDriverVeri
{
    public static List<DispositivoDelDriver> Dispositivi(string driver, IMondoDriverPrecedente precedente)
    {
        var lista = new List<DispositivoDelDriver>();
        if (string.IsNullOrWhiteSpace(driver)) return lista;
        string file = Path.GetFileName(driver.Trim());
        var servizi = new List<string>();
        WmiATempo.Leggi("SELECT Name, PathName FROM Win32_SystemDriver", o =>
        {
            if (string.Equals(Path.GetFileName(o["PathName"]?.ToString() ?? ""), file, StringComparison.OrdinalIgnoreCase))
                servizi.Add(o["Name"]?.ToString() ?? "");
        });
        foreach (var servizio in servizi.Where(s => s.Length > 0))
            WmiATempo.Leggi(@"root\cimv2", "SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE Service = '" + servizio.Replace("'", "\\'") + "'", WmiATempo.TettoDispositivi, o =>
                lista.Add(new DispositivoDelDriver { Id = o["PNPDeviceID"]?.ToString() ?? "", Nome = o["Name"]?.ToString() ?? "", Driver = file }));
        foreach (var d in lista.Where(d => d.Id.Length > 0))
        {
            try
            {
                d.Attuale = precedente.Attuale(d.Id);
                d.Precedente = DriverPrecedente.Scegli(d.Attuale, precedente.Compatibili(d.Id));
            }
            catch (Exception ex) { Log.Warn("dottore-bsod", d.Nome + ": " + ex.Message); }
        }
        return lista;
    }

    /// <summary>Se il file del driver (nella cartella dei driver di Windows) è di Microsoft; null se non c'è.</summary>
    public static bool? DiMicrosoft(string driver)
    {
        try
        {
            string percorso = Path.Combine(Environment.SystemDirectory, "drivers", Path.GetFileName(driver ?? ""));
            if (!File.Exists(percorso)) return null;
            return (FileVersionInfo.GetVersionInfo(percorso).CompanyName ?? "").Contains("Microsoft", StringComparison.OrdinalIgnoreCase);
        }
        catch { return null; }
    }
}
