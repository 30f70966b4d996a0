using System.Collections.Generic;
using BraleTra.Services;

namespace BraleTra.Services.Risoluzioni;

/// <summary>Un processo che porta via più di quanto deve — vivo in quel momento.</summary>
public sealed class ProcessoIngordo
{
    public int Pid { get; set; }
    public string Nome { get; set; } = "";
    public string NomeLeggibile { get; set; } = "";
    public double CpuPercento { get; set; }
    public double DiscoKbAlSecondo { get; set; }
    public double RamMb { get; set; }
    public List<string> Servizi { get; set; } = new();
    public bool InPrimoPiano { get; set; }
}

public sealed class FattiProcesso
{
    /// <summary>
    /// Defaults to true; a reader that cannot measure is expected to set it false.
    /// </summary>
    public bool Letti { get; set; } = true;

    /// <summary>
    /// Se la misura rispecchia la macchina così com'è.
    /// </summary>
    public bool MisuraValida { get; set; } = true;

    public List<ProcessoIngordo> Processi { get; set; } = new();

    /// <summary>Minuti di soglia superata e tenuta, per ID.</summary>
    public Dictionary<string, double> MinutiSopraSoglia { get; set; }

    /// <summary>
    /// -1 means the total CPU was not measured; real values are never negative.
    /// </summary>
    public double CpuTotale { get; set; } = -1;
}

public sealed class DiagnosiProcesso : DiagnosiGuaio
{
    public ProcessoIngordo? Colpevole { get; set; }
    public FattiProcesso Fatti { get; set; } = new();

    /// <summary>
    /// Empty when no service needs stopping.
    /// </summary>
    public string ServizioDaCalmare { get; set; } = "";
}

/// <summary>Dove vive il processo ingordo: misure, servizi, processi.</summary>
public interface IMondoProcesso
{
    FattiProcesso Misura();
    bool FermaServizio(string nome, out string messaggio);
    bool AvviaServizio(string nome, out string messaggio);
    bool ChiudiProcesso(int pid, out string messaggio);
    IdentitaProcesso Identita(int pid);
    void Aspetta(int millisecondi);

    /// <summary>
    /// Com'è il servizio; chi non lo legge risponde <c>NonLetto</c>.
    /// </summary>
    StatoServizio StatoDelServizio(string nome) => StatoServizio.NonLetto;
}
