namespace BraleTra.Services;

/// <summary>Un disco fisico come lo descrive Windows: indice, modello, tipo, collegamento e capienza.</summary>
public sealed class DiscoFisico
{
    /// <summary>Il numero di \\.\PhysicalDriveN; -1 se non noto.</summary>
    public int Indice { get; set; } = -1;
    public string Modello { get; set; } = "";
    /// <summary>SSD, HDD o quello che dice Windows.</summary>
    public string Tipo { get; set; } = "";
    public string Interfaccia { get; set; } = "";
    public string Seriale { get; set; } = "";
    public long Byte { get; set; }
    /// <summary>Le lettere delle sue unità, come "C:, D:".</summary>
    public string Lettere { get; set; } = "";
}
