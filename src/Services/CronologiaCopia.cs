using System;

namespace BraleTra.Services;

/// <summary>
/// Lo stato di una strada di copia.
/// </summary>
public sealed class StradaDiCopia
{
    public StatoStrada Stato { get; set; }
    public DateTime? Ultima { get; set; }
    public bool Vecchia { get; set; }
    public bool Continua { get; set; }
    public bool NonImpostata { get; set; }
    public bool Ferma { get; set; }
}

/// <summary>I fatti sulle copie raccolti in un solo posto per gli avvisi.</summary>
public sealed class FattiCopie
{
    /// <summary>
    /// Adesso is captured once at construction, so every age check in one set of warnings uses the
    /// same moment.
    /// </summary>
    public DateTime Adesso { get; set; } = DateTime.Now;
    /// <summary>
    /// Each copy path starts as a fresh StradaDiCopia with all flags false and no Ultima, so no
    /// path is ever null.
    /// </summary>
    public StradaDiCopia BraleTra { get; set; } = new();
    public StradaDiCopia Cronologia { get; set; } = new();
    public StradaDiCopia OneDrive { get; set; } = new();

    /// <summary>Il nome dell'altro programma; vuoto altrimenti.</summary>
    public string AltroProgramma { get; set; } = "";

    /// <summary>
    /// AltroUltima pairs with AltroProgramma and may be null when no date is known.
    /// </summary>
    public DateTime? AltroUltima { get; set; }

    public bool AltriNonLetti { get; set; }

    public string MotivoIndicato { get; set; } = "";
}
