using System;
using System.Collections.Generic;

namespace BraleTra.Services.Risoluzioni;

/// <summary>Una giornata del diario: quanta memoria si è usata, in percentuale.</summary>
public sealed class GiornoDiMemoria
{
    public string Giorno { get; set; } = "";
    /// <summary>-1 se quel giorno non si è letta.</summary>
    public double Percento { get; set; } = -1;
}

/// <summary>Che cosa cresce in un programma che non restituisce: la memoria, gli handle, o tutti e due.</summary>
[Flags]
public enum CosaCresce { Niente = 0, Memoria = 1, Handle = 2 }

/// <summary>
/// Un programma seguito nel tempo che si prende memoria (o handle) e non la restituisce. Si può
/// mandare a riavviarsi solo se <see cref="PercheNo"/> è vuoto: è ancora lui, non è BraleTra né
/// di Windows, è della persona al computer, ha una finestra e si sa da che file riaprirlo.
/// </summary>
public sealed class ProgrammaCheCresce
{
    public int Pid { get; set; }
    public string Nome { get; set; } = "";
    public string Percorso { get; set; } = "";
    /// <summary>Quando è partito, in secondi dal 1970; 0 se non si sa.</summary>
    public long Avvio { get; set; }
    /// <summary>La sessione di Windows; -1 se non si sa.</summary>
    public int Sessione { get; set; } = -1;
    public CosaCresce Cosa { get; set; }
    public double InizioMb { get; set; }
    public double AdessoMb { get; set; }
    /// <summary>Quanti MB prende in più ogni ora, in media.</summary>
    public double MbAllOra { get; set; }
    public long InizioHandle { get; set; }
    public long AdessoHandle { get; set; }
    /// <summary>Per quante ore è stato seguito.</summary>
    public double Ore { get; set; }
    public int Misure { get; set; }

    /// <summary>Il nome come lo si legge nel PC (descrizione del file o nome noto).</summary>
    public string NomeLeggibile { get; set; } = "";
    public string NomeInChiaro => NomeLeggibile.Length > 0 ? NomeLeggibile : Nome;

    /// <summary>Il motivo per non proporre di riavviarlo; vuoto se si può.</summary>
    public string PercheNo { get; set; } = "";
    public bool SiPuoRiavviare { get; set; }
}

/// <summary>La memoria: il diario dei giorni, la memoria di riserva su disco, chi cresce adesso.</summary>
public sealed class FattiMemoria
{
    public bool Letti { get; set; } = true;
    public List<GiornoDiMemoria> Giorni { get; set; } = new();
    /// <summary>La memoria del computer in GB; 0 se non si sa.</summary>
    public double TotaleGb { get; set; }
    /// <summary>Se Windows gestisce da solo il file di paging; null se non letto.</summary>
    public bool? PagingAutomatico { get; set; }
    /// <summary>Quanti file di paging sono impostati; -1 se non letto.</summary>
    public int FilePaging { get; set; } = -1;
    /// <summary>Tutti quelli impostati hanno una grandezza massima.</summary>
    public bool PagingFisso { get; set; }
    /// <summary>Il picco della memoria impegnata rispetto al limite, in percentuale; -1 se non letto.</summary>
    public double PiccoImpegnoPercento { get; set; } = -1;
    public List<ProgrammaCheCresce> CheCrescono { get; set; } = new();
}

public sealed class DiagnosiMemoria : DiagnosiGuaio
{
    public FattiMemoria Fatti { get; set; } = new();
    /// <summary>Il file di paging impostato a mano si sistema in “Regolazioni di Windows”.</summary>
    public bool RimandaAPrestazioni { get; set; }
    /// <summary>Il programma che cresce da riavviare, se c'è.</summary>
    public ProgrammaCheCresce? DaRiavviare { get; set; }
}
