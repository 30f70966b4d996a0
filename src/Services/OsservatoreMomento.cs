using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using BraleTra.Cervello.Momento;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Quanto guardare e che disco ha Windows.</summary>
public sealed class OpzioniOsservazione
{
    public int Secondi { get; set; } = 30;
    public string TipoDiscoSistema { get; set; } = "";
}

/// <summary>
/// Guarda il computer per qualche secondo e ne fa la <see cref="FinestraOsservata"/> su cui
/// lavora <see cref="MotoreMomento"/>: un campione al secondo di ogni processo (processore e
/// memoria), il carico del processore e della memoria, da quanto è acceso. Quel che da qui non
/// si legge (il disco e la rete per processo, la temperatura) resta non misurato.
/// </summary>
public sealed class OsservatoreMomento
{
    private sealed class Traccia
    {
        public string Nome = "";
        public int Istanze;
        public TimeSpan CpuPrima;
        public double MemoriaMbInizio = -1;
        public double MemoriaMbFine;
        public bool SempreInSalita = true;
        public double UltimaMemoria = -1;
        public readonly List<double> Cpu = new();
    }

    public FinestraOsservata Osserva(OpzioniOsservazione opzioni, IProgress<string>? parlo, CancellationToken annulla)
    {
        opzioni ??= new OpzioniOsservazione();
        int secondi = Math.Max(1, opzioni.Secondi);
        int core = Environment.ProcessorCount;
        var f = new FinestraOsservata
        {
            Core = core,
            TipoDiscoSistema = opzioni.TipoDiscoSistema ?? "",
            MinutiDaAccensione = Environment.TickCount64 / 60000d,
            Elevato = Elevato(),
        };

        var inizio = Stopwatch.StartNew();
        var precedente = Leggi(out int nonLeggibili);
        var tracce = new Dictionary<string, Traccia>(StringComparer.OrdinalIgnoreCase);
        var totali = new List<double>();
        var ram = new List<double>();
        var prima = inizio.Elapsed;
        parlo?.Report(Loc.T("Sto guardando cosa lavora sul computer…", "Watching what is working on the computer…"));

        while (inizio.Elapsed.TotalSeconds < secondi)
        {
            if (annulla.WaitHandle.WaitOne(1000)) { f.Interrotta = true; break; }
            var adesso = Leggi(out nonLeggibili);
            double trascorsi = (inizio.Elapsed - prima).TotalMilliseconds;
            prima = inizio.Elapsed;
            if (trascorsi <= 0) continue;

            double totale = 0;
            foreach (var gruppo in adesso.Values.GroupBy(p => p.Nome, StringComparer.OrdinalIgnoreCase))
            {
                double cpu = 0;
                foreach (var p in gruppo)
                    if (precedente.TryGetValue(p.Pid, out var vecchio))
                        cpu += (p.Cpu - vecchio.Cpu).TotalMilliseconds / trascorsi / core * 100;
                cpu = Math.Max(0, cpu);
                totale += cpu;
                double memoria = gruppo.Sum(p => p.MemoriaMb);
                if (!tracce.TryGetValue(gruppo.Key, out var t))
                    tracce[gruppo.Key] = t = new Traccia { Nome = gruppo.Key, MemoriaMbInizio = memoria };
                t.Istanze = Math.Max(t.Istanze, gruppo.Count());
                t.Cpu.Add(cpu);
                if (t.UltimaMemoria >= 0 && memoria < t.UltimaMemoria) t.SempreInSalita = false;
                t.UltimaMemoria = memoria;
                t.MemoriaMbFine = memoria;
            }
            totali.Add(Math.Min(100, totale));
            var info = GC.GetGCMemoryInfo();
            if (info.TotalAvailableMemoryBytes > 0) ram.Add(info.MemoryLoadBytes * 100d / info.TotalAvailableMemoryBytes);
            precedente = adesso;
            f.Campioni++;
            int fatti = (int)inizio.Elapsed.TotalSeconds;
            if (fatti % 10 == 0) parlo?.Report(Loc.T("Guardo da {0} secondi…", "Watching for {0} seconds…", fatti));
        }

        f.SecondiOsservati = inizio.Elapsed.TotalSeconds;
        f.ProcessiNonLeggibili = nonLeggibili;
        if (totali.Count > 0)
        {
            f.CpuTotaleMedia = totali.Average();
            f.CpuTotalePicco = totali.Max();
        }
        if (ram.Count > 0)
        {
            f.RamPercentoMedia = ram.Average();
            f.RamTotaleGb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824d;
            f.RamMisurata = true;
        }
        foreach (var t in tracce.Values)
        {
            f.Processi.Add(new CampioneProcesso
            {
                Nome = t.Nome + ".exe",
                NomeVisibile = NomiNoti.Visibile(t.Nome),
                Istanze = Math.Max(1, t.Istanze),
                CpuPercentoMedio = t.Cpu.Count > 0 ? t.Cpu.Average() : 0,
                CpuPercentoPicco = t.Cpu.Count > 0 ? t.Cpu.Max() : 0,
                CpuPercentoIstanzaPeggiore = t.Cpu.Count > 0 ? t.Cpu.Max() / Math.Max(1, t.Istanze) : 0,
                QuotaCampioniAttivo = t.Cpu.Count > 0 ? t.Cpu.Count(c => c >= 1) / (double)t.Cpu.Count : 0,
                MemoriaMbInizio = Math.Max(0, t.MemoriaMbInizio),
                MemoriaMbFine = t.MemoriaMbFine,
                MemoriaSempreInSalita = t.SempreInSalita && t.Cpu.Count > 1 && t.MemoriaMbFine > t.MemoriaMbInizio,
            });
        }
        return f;
    }

    private readonly record struct Lettura(int Pid, string Nome, TimeSpan Cpu, double MemoriaMb);

    /// <summary>Processore usato e memoria di ogni processo leggibile; quelli protetti si contano e basta.</summary>
    private static Dictionary<int, Lettura> Leggi(out int nonLeggibili)
    {
        nonLeggibili = 0;
        var letti = new Dictionary<int, Lettura>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try { letti[p.Id] = new Lettura(p.Id, p.ProcessName, p.TotalProcessorTime, p.WorkingSet64 / 1048576d); }
                catch { nonLeggibili++; }
            }
        }
        return letti;
    }

    private static bool Elevato()
    {
        try
        {
            using var io = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(io).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }
}
