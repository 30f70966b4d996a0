using System.Diagnostics;

namespace BraleTra.Services;

/// <summary>
/// Chi consuma il computer: il processore, il disco e la memoria di ogni processo. Il ritmo (per
/// cento di processore, KB al secondo) è la differenza fra due fotografie: quella di questo giro
/// e quella del giro prima, o una presa apposta pochi istanti prima.
/// </summary>
public sealed class ConsumiService
{
    private readonly object _serratura = new();
    private Dictionary<int, Campione>? _prima;
    private DateTime _primaQuando;
    private readonly Dictionary<(int, string), string> _nomi = new();

    private readonly record struct Campione(string Nome, TimeSpan Cpu, ulong Io, long Ram);

    /// <summary>I primi <paramref name="quanti"/> per ciascuna misura, col ritmo dal giro precedente.</summary>
    public ConsumiOra LeggiTop(int quanti)
    {
        lock (_serratura)
        {
            var adesso = Fotografia();
            var quando = DateTime.UtcNow;
            var ora = Confronta(_prima, _primaQuando, adesso, quando, quanti);
            _prima = adesso;
            _primaQuando = quando;
            return ora;
        }
    }

    /// <summary>Come <see cref="LeggiTop"/>, ma misura il ritmo adesso, su <paramref name="millisecondi"/>.</summary>
    public ConsumiOra LeggiRitmo(int quanti, int millisecondi)
    {
        var prima = Fotografia();
        var primaQuando = DateTime.UtcNow;
        Thread.Sleep(Math.Max(1, millisecondi));
        lock (_serratura)
        {
            var adesso = Fotografia();
            var quando = DateTime.UtcNow;
            _prima = adesso;
            _primaQuando = quando;
            return Confronta(prima, primaQuando, adesso, quando, quanti);
        }
    }

    private ConsumiOra Confronta(Dictionary<int, Campione>? prima, DateTime primaQuando,
        Dictionary<int, Campione> adesso, DateTime quando, int quanti)
    {
        double secondi = (quando - primaQuando).TotalSeconds;
        bool validi = prima != null && secondi > 0.05;
        var voci = new List<VoceConsumo>();
        foreach (var (pid, c) in adesso)
        {
            var v = new VoceConsumo { Pid = pid, Nome = c.Nome, RamMb = c.Ram / 1024.0 / 1024.0 };
            // Un pid riusato da un altro processo non si confronta.
            if (validi && prima!.TryGetValue(pid, out var p) && p.Nome == c.Nome)
            {
                v.CpuPercento = Math.Clamp((c.Cpu - p.Cpu).TotalSeconds / secondi / Environment.ProcessorCount * 100, 0, 100);
                v.DiscoKbAlSecondo = c.Io >= p.Io ? (c.Io - p.Io) / 1024.0 / secondi : 0;
            }
            voci.Add(v);
        }
        quanti = Math.Max(1, quanti);
        var ora = new ConsumiOra
        {
            RitmiValidi = validi,
            PerCpu = voci.Where(v => v.CpuPercento > 0).OrderByDescending(v => v.CpuPercento).Take(quanti).ToList(),
            PerDisco = voci.Where(v => v.DiscoKbAlSecondo > 0).OrderByDescending(v => v.DiscoKbAlSecondo).Take(quanti).ToList(),
            PerRam = voci.OrderByDescending(v => v.RamMb).Take(quanti).ToList(),
        };
        foreach (var v in ora.PerCpu.Concat(ora.PerDisco).Concat(ora.PerRam).Distinct())
            v.NomeLeggibile = NomeLeggibile(v.Pid, v.Nome);
        return ora;
    }

    /// <summary>Ogni processo che si lascia leggere: tempo di processore, byte letti e scritti, memoria.</summary>
    private static Dictionary<int, Campione> Fotografia()
    {
        var fuori = new Dictionary<int, Campione>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                if (p.Id == 0) continue;
                try
                {
                    // Un processo che non si apre resta a zero.
                    ulong io = OperatingSystem.IsWindows() ? ProcessService.ByteDiIo(p.Id) : 0;
                    fuori[p.Id] = new Campione(p.ProcessName, p.TotalProcessorTime, io, p.WorkingSet64);
                }
                catch { /* processo chiuso o protetto */ }
            }
        }
        return fuori;
    }

    private string NomeLeggibile(int pid, string nome)
    {
        if (_nomi.TryGetValue((pid, nome), out var noto)) return noto;
        string descrizione = "", prodotto = "";
        try
        {
            using var p = Process.GetProcessById(pid);
            (descrizione, prodotto) = NomiLeggibili.DalFile(p.MainModule?.FileName);
        }
        catch { }
        var leggibile = NomiLeggibili.NomeDaMostrare(nome, descrizione, prodotto, nome);
        if (_nomi.Count > 2000) _nomi.Clear();
        _nomi[(pid, nome)] = leggibile;
        return leggibile;
    }
}
