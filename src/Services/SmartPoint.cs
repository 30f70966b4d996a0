namespace BraleTra.Services;

/// <summary>
/// Una fotografia dei contatori di un disco in un giorno (<c>yyyy-MM-dd</c>): un punto per
/// disco e per giorno nello storico <c>smart-history.json</c>. Un contatore che il disco non
/// dà resta null.
/// </summary>
public sealed class SmartPoint
{
    public string Date { get; set; } = "";
    /// <summary>Il nome di istanza del disco (<see cref="SmartDisk.InstanceName"/>).</summary>
    public string Disk { get; set; } = "";
    public string Model { get; set; } = "";
    /// <summary>Le lettere delle unità del disco quel giorno, come "C:, D:".</summary>
    public string Drives { get; set; } = "";
    public bool? PredictFailure { get; set; }
    public long? Reallocated { get; set; }      // 5
    public long? Pending { get; set; }          // 197
    public long? Uncorrectable { get; set; }    // 187
    public long? Offline { get; set; }          // 198
    public long? Crc { get; set; }              // 199
    public int? PowerOnHours { get; set; }      // 9
    public long? PowerCycles { get; set; }      // 12
    public int? TemperatureC { get; set; }
    /// <summary>La vita residua in percentuale.</summary>
    public int? Wear { get; set; }
    /// <summary>La riserva di blocchi disponibile in percentuale (232, o lo spare NVMe).</summary>
    public int? Riserva { get; set; }
    /// <summary>Blocchi danneggiati registrati da Windows quel giorno.</summary>
    public int? ErroriLettura { get; set; }
    /// <summary>Tentativi di lettura ripetuti registrati da Windows quel giorno.</summary>
    public int? Ritentativi { get; set; }
}
