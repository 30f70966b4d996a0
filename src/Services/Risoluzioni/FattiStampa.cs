using System;
using System.Collections.Generic;

namespace BraleTra.Services.Risoluzioni;

/// <summary>Una stampante come la vede Windows, con i suoi documenti in coda.</summary>
public sealed class StampanteLetta
{
    public string Nome { get; set; } = "";
    /// <summary>L'indirizzo di rete della porta; vuoto per le stampanti locali.</summary>
    public string Indirizzo { get; set; } = "";
    /// <summary>Se risponde al suo indirizzo; null se non provata.</summary>
    public bool? Raggiungibile { get; set; }
    /// <summary>Collegata e accesa per quanto dice Windows.</summary>
    public bool Presente { get; set; } = true;
    /// <summary>In pausa; null se non si sa.</summary>
    public bool? InPausa { get; set; }
    /// <summary>“Usa stampante offline” acceso.</summary>
    public bool TenutaOffline { get; set; }
    /// <summary>Una stampante che non stampa su carta (PDF, XPS, OneNote…).</summary>
    public bool Virtuale { get; set; }
    public bool Predefinita { get; set; }
    public int Lavori { get; set; }
    public int LavoriInErrore { get; set; }
    public int LavoriInPausa { get; set; }
    /// <summary>I documenti che aspettano la stampante (spenta, senza carta…): non sono bloccati.</summary>
    public int LavoriCheAspettano { get; set; }
    public int LavoroPiuVecchioMinuti { get; set; }
}

/// <summary>Quello che si legge della stampa: la Coda di stampa, le stampanti, i file rimasti nella coda.</summary>
public sealed class FattiStampa
{
    public bool Letti { get; set; } = true;
    public Dictionary<string, InfoServizio> Servizi { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<StampanteLetta> Stampanti { get; set; } = new();
    public int FileInCoda { get; set; }
}

public sealed class DiagnosiStampa : DiagnosiGuaio
{
    public FattiStampa Fatti { get; set; } = new();
}
