using System.Diagnostics;

namespace BraleTra.Services.Risoluzioni;

/// <summary>Un processo fotografato in un istante: chi è, da che file, da quando, quanto pesa.</summary>
public sealed class ProcessoFotografato
{
    public int Pid { get; set; }
    public string Nome { get; set; } = "";
    public string Percorso { get; set; } = "";
    /// <summary>Quando è partito, in secondi dal 1970; 0 se non si legge.</summary>
    public long Avvio { get; set; }
    public int Sessione { get; set; } = -1;
    /// <summary>La memoria privata in MB.</summary>
    public double Mb { get; set; }
    public long Handle { get; set; }
}

/// <summary>Le letture dei processi di questo computer che servono a seguirli nel tempo.</summary>
public static class FotografiaDeiProcessi
{
    /// <summary>Tutti i processi che si lasciano leggere, adesso.</summary>
    public static List<ProcessoFotografato> Scatta()
    {
        var foto = new List<ProcessoFotografato>();
        foreach (var p in Process.GetProcesses())
            using (p)
            {
                try
                {
                    var f = new ProcessoFotografato { Pid = p.Id, Nome = p.ProcessName, Mb = p.PrivateMemorySize64 / 1048576.0, Handle = p.HandleCount, Sessione = p.SessionId };
                    LeggiAvvioEPercorso(f);
                    foto.Add(f);
                }
                catch { /* uscito nel frattempo o protetto */ }
            }
        return foto;
    }

    /// <summary>Quando è partito il processo, in secondi dal 1970; 0 se non si legge.</summary>
    public static long AvvioDi(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return Secondi(p.StartTime); }
        catch { return 0; }
    }

    /// <summary>La memoria privata del processo in MB; -1 se non si legge.</summary>
    public static double MbDi(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return p.PrivateMemorySize64 / 1048576.0; }
        catch { return -1; }
    }

    /// <summary>Completa la foto con l'avvio e il file del programma, se si leggono.</summary>
    public static void LeggiAvvioEPercorso(ProcessoFotografato f)
    {
        try
        {
            using var p = Process.GetProcessById(f.Pid);
            try { f.Avvio = Secondi(p.StartTime); } catch { }
            try { f.Percorso = p.MainModule?.FileName ?? ""; } catch { }
        }
        catch { }
    }

    private static long Secondi(DateTime locale) => new DateTimeOffset(locale).ToUnixTimeSeconds();
}
