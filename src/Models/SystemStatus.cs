using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using BraleTra.Services;

namespace BraleTra.Models;

/// <summary>
/// Instantaneous hardware snapshot: CPU, RAM and disks.
/// </summary>
public class SystemSnapshot
{
    public CpuInfo Cpu { get; set; } = new();
    public RamInfo Ram { get; set; } = new();
    public List<DiskInfo> Disks { get; set; } = new();
    /// <summary>
    /// Local time of construction, not of the readings; set it explicitly if the snapshot is filled
    /// later.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
}

/// Un core della CPU: notifica i cambi di carico e frequenza e dei testi che ne derivano.
public class CpuCore : ObservableObject
{
    public int Index { get; set; }

    private float _load;
    public float Load
    {
        get => _load;
        // LoadReadable derives from Load, so its change is raised only when Load really changes.
        set { if (SetProperty(ref _load, value)) OnPropertyChanged(nameof(LoadReadable)); }
    }

    private float? _clockMhz;
    public float? ClockMhz
    {
        get => _clockMhz;
        set { if (SetProperty(ref _clockMhz, value)) OnPropertyChanged(nameof(ClockReadable)); }
    }

    public string Label => "Core " + Index;
    /// <summary>
    /// Rounded to a whole number with the current culture, e.g. 37.6 gives "38%".
    /// </summary>
    public string LoadReadable => Load.ToString("0") + "%";
    /// <summary>
    /// Converts MHz to GHz: 3450 MHz gives "3.45 GHz" (culture decides the separator); no reading
    /// gives "-".
    /// </summary>
    public string ClockReadable => !ClockMhz.HasValue ? "-" : (ClockMhz.Value / 1000f).ToString("0.00") + " GHz";
}

public class CpuInfo
{
    /// <summary>
    /// Default name shown until a reading replaces it.
    /// </summary>
    public string Name { get; set; } = "Sconosciuta";
    public int CoreCount { get; set; }
    public int ThreadCount { get; set; }
    public float? UsagePercent { get; set; }
    public float? TemperatureCelsius { get; set; }
    public float? ClockMhz { get; set; }
    public List<CpuCore> Cores { get; set; } = new();
}

public class RamInfo
{
    public double TotalGb { get; set; }
    public double UsedGb { get; set; }
    public double AvailableGb => TotalGb - UsedGb;
    /// <summary>
    /// Zero total memory gives 0% instead of a division by zero.
    /// </summary>
    public float UsagePercent => TotalGb > 0 ? (float)(UsedGb / TotalGb * 100) : 0;
}

public class DiskInfo
{
    public string Name { get; set; } = "Disco";
    public string Model { get; set; } = "Sconosciuto";
    public string Type { get; set; } = "Sconosciuto";

    /// <summary>
    /// Stesso valore di <see cref="Name"/>.
    /// </summary>
    public string Letter => Name;

    /// <summary>
    /// Numero del disco fisico corrispondente; -1 se non noto.
    /// </summary>
    public int NumeroDiscoFisico { get; set; } = -1;

    public double TotalGb { get; set; }
    public double UsedGb { get; set; }
    /// <summary>
    /// Derived, not read: it follows Total and Used even if these become inconsistent, and can then
    /// be negative.
    /// </summary>
    public double FreeGb => TotalGb - UsedGb;
    public float UsagePercent => TotalGb > 0 ? (float)(UsedGb / TotalGb * 100) : 0;
    /// <summary>
    /// Same value as UsagePercent, widened to double.
    /// </summary>
    public double UsedPercent => UsagePercent;
    public string SizeText => TestiVitali.NumeroGb(UsedGb) + " / " + TestiVitali.Gb(TotalGb);

    public float? TemperatureCelsius { get; set; }
    public DiskHealth Health { get; set; }

    /// Fonte da cui è stata letta Health.
    public string FonteSalute { get; set; } = "windows";
    public string MotivoSalute { get; set; } = "";

    /// Salute del disco secondo Windows, indipendente dalla fonte di Health.
    public DiskHealth SaluteWindows { get; set; }

    /// <summary>
    /// Health, FonteSalute and SaluteWindows may disagree; these texts describe Health and its
    /// source, not Windows' view.
    /// </summary>
    public string OrigineSalute => SaluteDischi.Origine(FonteSalute);
    public string HealthStatus => SaluteDischi.Parola(Health);

    /// Ore di accensione del disco, se note.
    public long? PowerOnHours { get; set; }
    public string TempText
        => TemperatureCelsius.HasValue ? TemperatureCelsius.Value.ToString("0") + "°C" : "n/d";
}
