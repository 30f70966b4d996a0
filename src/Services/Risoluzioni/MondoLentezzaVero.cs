using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il computer vero attorno alla lentezza: i ritardi di avvio, spegnimento e ripresa che Windows
/// annota (Diagnostics-Performance), il diario dei giorni, i programmi dell'avvio e il loro
/// mettere da parte (quelli del mondo dell'avvio lento), la memoria, lo spazio, il piano
/// energetico, gli antivirus e le macchine virtuali accese.
/// </summary>
public sealed class MondoLentezzaVero : IMondoLentezza
{
    private readonly MondoAvvioLentoVero _avvio;
    private readonly DiarioService _diario;
    private readonly EventLogService _eventi;

    public MondoLentezzaVero(MondoAvvioLentoVero avvio, DiarioService diario, EventLogService eventi)
    {
        _avvio = avvio;
        _diario = diario;
        _eventi = eventi;
    }

    /// <summary>Ogni ritardo annotato, di tutte e tre le fasi; null se il registro non si legge.</summary>
    public List<VoceRitardoAvvio> Ritardi(int giorni) => _eventi.LeggiRitardi(ContoAccensione.EventiDiTutteLeFasi(), 300, giorni);

    /// <summary>I giorni del diario, con avvio, memoria e le novità di ciascuno.</summary>
    public List<GiornoDiLentezza> Diario() => _diario.Load().Select(p => new GiornoDiLentezza
    {
        Data = p.Date,
        BootSecondi = p.BootSeconds,
        RamPercento = p.RamPercentGiorno >= 0 ? p.RamPercentGiorno : p.RamPercent,
        ProgrammiNuovi = p.NewPrograms ?? new List<string>(),
        ServiziNuovi = p.NewServices ?? new List<string>(),
    }).ToList();

    public List<ProgrammaAllAvvio> ProgrammiAllAvvio() => _avvio.Programmi();
    public (double, double) SecondiDiAccensione() => _avvio.SecondiDiAccensione();
    public bool DiscoDiSistemaMeccanico() => _avvio.DiscoDiSistemaMeccanico();
    public bool Disattiva(string nome, out string messaggio) => _avvio.Disattiva(nome, out messaggio);
    public bool Riattiva(string nome, out string messaggio) => _avvio.Riattiva(nome, out messaggio);
    public string Oggi() => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public DateTime? UltimaAccensione() => DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);

    [StructLayout(LayoutKind.Sequential)]
    private struct StatoMemoria
    {
        public uint Lunghezza, Carico;
        public ulong FisicaTotale, FisicaLibera, ImpegnoLimite, ImpegnoLibero, VirtualeTotale, VirtualeLibera, EstesaLibera;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref StatoMemoria stato);

    private static StatoMemoria? LeggiMemoria()
    {
        var s = new StatoMemoria { Lunghezza = (uint)Marshal.SizeOf<StatoMemoria>() };
        return GlobalMemoryStatusEx(ref s) ? s : null;
    }

    /// <summary>La memoria in uso (percento) e quella installata (GB); -1 dove non si legge.</summary>
    public (double, double) Memoria()
        => LeggiMemoria() is { } s ? (s.Carico, s.FisicaTotale / (1024.0 * 1024 * 1024)) : (-1, -1);

    /// <summary>La memoria impegnata rispetto al limite (RAM più file di paging), in percento.</summary>
    public double Impegnata()
        => LeggiMemoria() is { ImpegnoLimite: > 0 } s ? (s.ImpegnoLimite - s.ImpegnoLibero) * 100.0 / s.ImpegnoLimite : -1;

    public double SpazioPercentoLibero()
    {
        var radice = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\";
        var d = new DriveInfo(radice);
        return d.IsReady && d.TotalSize > 0 ? d.AvailableFreeSpace * 100.0 / d.TotalSize : -1;
    }

    /// <summary>Le macchine di Hyper-V accese adesso; null se Hyper-V non c'è o non risponde.</summary>
    public bool? MacchineVirtualiAccese()
    {
        try
        {
            using var cerca = new ManagementObjectSearcher(@"root\virtualization\v2",
                "SELECT EnabledState FROM Msvm_ComputerSystem WHERE Caption = 'Virtual Machine'");
            // EnabledState 2 = acceso.
            return cerca.Get().Cast<ManagementObject>().Any(o => { using (o) return Convert.ToInt32(o["EnabledState"] ?? 0) == 2; });
        }
        catch { return null; }
    }

    /// <summary>Il piano attivo, se è Risparmio energia, se c'è Bilanciato, il tetto del processore a corrente.</summary>
    public PianoEnergetico? Piano()
    {
        var attivo = PianoDiWindows.Attivo();
        if (attivo is null) return new PianoEnergetico { Letto = false };
        return new PianoEnergetico
        {
            Letto = true,
            Piano = attivo.Value.ToString(),
            Nome = PianoDiWindows.Nome(attivo.Value) ?? "",
            Risparmio = attivo.Value == PianoDiWindows.RisparmioEnergia,
            BilanciatoPresente = PianoDiWindows.Nome(PianoDiWindows.Bilanciato) != null,
            ProcMaxCa = ProcMaxCaDi(attivo.Value.ToString()),
            SuBatteria = PianoDiWindows.SuBatteria(),
        };
    }

    public int? ProcMaxCaDi(string piano)
        => Guid.TryParse(piano, out var g) ? (int?)PianoDiWindows.Leggi(g, PianoDiWindows.GruppoProcessore, PianoDiWindows.ProcessoreMassimo).Ca : null;

    /// <summary>Scrive il tetto del processore a corrente nel piano del valore (se dato), poi attiva il piano.</summary>
    public bool ImpostaPiano(string pianoDaAttivare, string pianoDelValore, int? procMaxCa)
    {
        if (!Guid.TryParse(pianoDaAttivare, out var attivare)) return false;
        bool ok = true;
        if (procMaxCa is { } max)
        {
            if (!Guid.TryParse(pianoDelValore, out var delValore)) return false;
            ok = PianoDiWindows.Scrivi(delValore, PianoDiWindows.GruppoProcessore, PianoDiWindows.ProcessoreMassimo, (uint)Math.Clamp(max, 0, 100), null);
        }
        return PianoDiWindows.Attiva(attivare) && ok;
    }

    /// <summary>Gli antivirus che Windows conosce (Centro sicurezza); null se non risponde.</summary>
    public List<string>? Antivirus()
    {
        try
        {
            using var cerca = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName FROM AntiVirusProduct");
            return cerca.Get().Cast<ManagementObject>()
                .Select(o => { using (o) return o["displayName"]?.ToString() ?? ""; })
                .Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch { return null; }
    }

    /// <summary>Se Windows decide da solo la grandezza del file di paging; null se non si legge.</summary>
    public bool? PagingAutomatico()
    {
        try
        {
            using var cerca = new ManagementObjectSearcher("SELECT AutomaticManagedPagefile FROM Win32_ComputerSystem");
            foreach (ManagementObject o in cerca.Get())
                using (o)
                    return o["AutomaticManagedPagefile"] is bool b ? b : null;
        }
        catch { }
        return null;
    }
}

/// <summary>Il mondo che non legge niente: il registro non risulta letto, e niente si mette da parte.</summary>
public sealed class MondoLentezzaVuoto : IMondoLentezza
{
    public List<VoceRitardoAvvio> Ritardi(int giorni) => null!;
    public List<GiornoDiLentezza> Diario() => new();
    public List<ProgrammaAllAvvio> ProgrammiAllAvvio() => new();
    public (double, double) SecondiDiAccensione() => (-1, -1);
    public (double, double) Memoria() => (-1, -1);
    public bool DiscoDiSistemaMeccanico() => false;
    public double SpazioPercentoLibero() => -1;
    public string Oggi() => "";
    public bool Disattiva(string nome, out string messaggio) { messaggio = Loc.T("non disponibile", "not available"); return false; }
    public bool Riattiva(string nome, out string messaggio) { messaggio = Loc.T("non disponibile", "not available"); return false; }
}
