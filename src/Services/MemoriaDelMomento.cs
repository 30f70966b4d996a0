using System.Globalization;

namespace BraleTra.Services;

/// <summary>Com'è messa la memoria adesso, in una riga per i rapporti d'errore: niente di personale.</summary>
public static class MemoriaDelMomento
{
    public static string Riga()
    {
        long mia = Environment.WorkingSet >> 20;
        var ram = HardwareMonitorService.LeggiMemoria();
        return ram.TotalGb > 0
            ? string.Format(CultureInfo.InvariantCulture, "memoria: {0:0.0} GB in uso su {1:0.0} ({2:0}%), BraleTra {3} MB",
                ram.UsedGb, ram.TotalGb, ram.UsagePercent, mia)
            : string.Format(CultureInfo.InvariantCulture, "memoria: BraleTra {0} MB", mia);
    }
}
