/*
 * Data holders for video diagnosis: each graphics adapter's identity, driver details and error
 * code, the facts gathered about all adapters with counters and dates, and a diagnosis carrying
 * those facts plus a driver site string.
 */
using BraleTra.Helpers;
using BraleTra.Models;

namespace BraleTra.Services.Risoluzioni;

public sealed class SchedaVideo
{
    public string Nome { get; set; } = "";
    public string Id { get; set; } = "";
    public string Produttore { get; set; } = "";
    public string VersioneDriver { get; set; } = "";
    public DateTime? DataDriver { get; set; }
    public int CodiceErrore { get; set; }

    /// <summary>Driver di riserva: Windows ne tiene uno per saper disegnare
    /// uno schermo, ma è il segno di un driver video andato via.</summary>
    public bool DriverDiScorta
        => DriverDiBase
           || Nome.Contains("Basic Display", StringComparison.OrdinalIgnoreCase)
           || Nome.Contains("Schermo di base", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// When set, DriverDiScorta is true whatever the name.
    /// </summary>
    public bool DriverDiBase { get; set; }
}

public sealed class FattiVideo
{
    public bool Letti { get; set; } = true;
    public List<SchedaVideo> Schede { get; set; } = new();
    public int RipristiniDriver { get; set; } = -1;
    public DateTime? UltimoRipristino { get; set; }
    public DateTime? AggiornamentoRecente { get; set; }
    /// <summary>
    /// Defaults to the clock at construction time.
    /// </summary>
    public DateTime Oggi { get; set; } = DateTime.Now;
}

public sealed class DiagnosiVideo : DiagnosiGuaio
{
    public FattiVideo Fatti { get; set; } = new();
    public string SitoDriver { get; set; } = "";
}
