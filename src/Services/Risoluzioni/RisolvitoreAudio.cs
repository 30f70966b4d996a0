using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;


namespace BraleTra.Services.Risoluzioni;


public sealed class DiagnosiAudio : DiagnosiGuaio
{
    public FattiAudio Fatti { get; set; } = new FattiAudio();
}

public sealed class FattiAudio
{
    /// <summary>
    /// The read flags start true, so a fresh instance counts as fully read until set otherwise.
    /// </summary>
    public bool Letti { get; set; } = true;
    /// <summary>
    /// Service names match ignoring case, so differently cased names find the same entry.
    /// </summary>
    public Dictionary<string, InfoServizio> Servizi { get; set; } =
        new Dictionary<string, InfoServizio>(StringComparer.OrdinalIgnoreCase);
    public List<SchedaAudio> Schede { get; set; } = new List<SchedaAudio>();
    public bool SchedeLette { get; set; } = true;
    public List<UscitaAudio> Uscite { get; set; } = new List<UscitaAudio>();
    public bool UsciteLette { get; set; } = true;
    public List<GuaioNotoQui> GuaiNoti { get; set; } = new List<GuaioNotoQui>();
}

public sealed class SchedaAudio
{
    public string Nome { get; set; } = "";
    public string Id { get; set; } = "";
    public int CodiceErrore { get; set; }
}

public sealed class UscitaAudio
{
    public string Nome { get; set; } = "";
    public string Id { get; set; } = "";
    public int Stato { get; set; }
    /// <summary>Il bit di stato, senza i bit di categoria.</summary>
    public int StatoVero => StatoDellUscita(Stato);
    /// <summary>Attiva: il bit di stato è 0x1.</summary>
    public bool Attiva => StatoVero == 0x1;
    /// <summary>Disattivata: il bit di stato è 0x2.</summary>
    public bool Disattivata => StatoVero == 0x2;
    /// <summary>Scollegata: il bit di stato è 0x8.</summary>
    public bool Scollegata => StatoVero == 0x8;
    /// <summary>Non presente: il bit di stato è 0x4.</summary>
    public bool NonPresente => StatoVero == 0x4;

    /// <summary>
    /// Only the low four bits carry the state; e.g. 0x10000001 gives 1, so Attiva holds even with
    /// higher bits set.
    /// </summary>
    public static int StatoDellUscita(int deviceState) => deviceState & 0x0F;

    /// <summary>
    /// Keeps every bit above the low four and replaces only the state nibble; e.g.
    /// ConStato(0x10000002, 1) gives 0x10000001. Bits of nuovo above 0x0F are dropped.
    /// </summary>
    public static int ConStato(int deviceState, int nuovo) =>
        (deviceState & unchecked((int)0xFFFFFFF0)) | (nuovo & 0x0F);

}
