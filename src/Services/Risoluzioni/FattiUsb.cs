using System.Collections.Generic;
using System.Linq;

namespace BraleTra.Services.Risoluzioni;

/// <summary>Un dispositivo USB come lo vede Gestione dispositivi, con il codice del suo problema.</summary>
public sealed class DispositivoUsb
{
    public string Nome { get; set; } = "";
    public string Id { get; set; } = "";
    public int CodiceErrore { get; set; }
    /// <summary>Un controller o un hub: dietro di lui ci sono le porte.</summary>
    public bool Controller { get; set; }
    /// <summary>C'è e ha un problema; uno assente (scollegato) non conta.</summary>
    public bool ConProblemi => CodiceErrore != 0 && !DispositiviAssenti.Assente(CodiceErrore);
}

public sealed class FattiUsb
{
    public bool Letti { get; set; } = true;
    public List<DispositivoUsb> Dispositivi { get; set; } = new();
    /// <summary>La sospensione selettiva USB a corrente e a batteria (1 attiva); null se non letta.</summary>
    public int? SospensioneCorrente { get; set; }
    public int? SospensioneBatteria { get; set; }

    /// <summary>Quelli che ci sono: gli assenti da Gestione dispositivi non contano.</summary>
    public IEnumerable<DispositivoUsb> Presenti => Dispositivi.Where(d => !DispositiviAssenti.Assente(d.CodiceErrore));
    public IEnumerable<DispositivoUsb> Controller => Presenti.Where(d => d.Controller);
    public IEnumerable<DispositivoUsb> ConProblemi => Dispositivi.Where(d => d.ConProblemi);
}

public sealed class DiagnosiUsb : DiagnosiGuaio
{
    public FattiUsb Fatti { get; set; } = new();
}
