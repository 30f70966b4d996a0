using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BraleTra.Services;

public sealed class DiarioPoint
{
    /// <summary>
    /// A shallow copy: the lists and the dictionary stay shared with the original, so changing them
    /// in the copy changes both.
    /// </summary>
    internal DiarioPoint Copia() => (DiarioPoint)MemberwiseClone();

    /// <summary>
    /// Il nome da far vedere per un programma in avvio, se registrato in
    /// <see cref="StartupVisibili"/>; altrimenti il nome stesso.
    /// </summary>
    public string? NomeInAvvio(string? nome) =>
        nome is not null && StartupVisibili is not null
        && StartupVisibili.TryGetValue(nome, out var csv) && !string.IsNullOrWhiteSpace(csv)
            ? csv
            : nome;

    /// <summary>
    /// Every figure starts at -1 to mean "not measured", which keeps it apart from a real zero.
    /// </summary>
    public string Date { get; set; } = "";
    public int HealthScore { get; set; } = -1;
    public double FreeGb { get; set; } = -1;
    public double TotalGb { get; set; } = -1;
    // Nel JSON il campo si chiama "StartupProgrammi".
    [JsonPropertyName("StartupProgrammi")]
    public int StartupCount { get; set; } = -1;
    public List<string> StartupNames { get; set; } = [];
    /// <summary>Il nome com'è firmato nel registro → quello da far vedere.</summary>
    public Dictionary<string, string> StartupVisibili { get; set; } = [];
    public double RamPercent { get; set; } = -1;
    public double RamPercentGiorno { get; set; } = -1;
    public double RamSommaGiorno { get; set; } = -1;
    public int RamCampioniGiorno { get; set; } = -1;
    public string RamUltimoCampione { get; set; } = "";
    public int ProcessCount { get; set; } = -1;
    public int Errors7d { get; set; } = -1;
    public int InstalledCount { get; set; } = -1;
    public List<string> NewPrograms { get; set; } = [];
    public double CpuTemp { get; set; } = -1;
    public double BootSeconds { get; set; } = -1;
    public double BatteryHealthPercent { get; set; } = -1;
    public long BatteryDesignMwh { get; set; } = -1;
    public long BatteryFullMwh { get; set; } = -1;
    public int BatteryCycles { get; set; } = -1;
    public int PendingUpdates { get; set; } = -1;
    public List<VolumeSpazio> Volumi { get; set; } = [];
    public int RestorePoints { get; set; } = -1;
    public string RestorePointLast { get; set; } = "";
    public int ServiceCount { get; set; } = -1;
    public List<string> NewServices { get; set; } = [];
    public double RamFreeGb { get; set; } = -1;
    public double RamTotalGb { get; set; } = -1;
}

/// <summary>Spazio di un volume, per lettera.</summary>
public sealed class VolumeSpazio
{
    public string Lettera { get; set; } = "";
    public double FreeGb { get; set; } = -1;
    public double TotalGb { get; set; } = -1;
    /// <summary>Spazio libero in percentuale, a una cifra decimale; -1 se il totale non è noto.</summary>
    public double PercentFree => TotalGb > 0 ? Math.Round(FreeGb * 100d / TotalGb, 1) : -1;
}
