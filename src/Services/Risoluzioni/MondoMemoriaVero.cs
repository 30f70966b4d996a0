using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using BraleTra.Cervello;

namespace BraleTra.Services.Risoluzioni;

public sealed class MondoMemoriaVero : IMondoMemoria
{
    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool GetPerformanceInfo(out InformazioniPrestazioni info, uint dimensione);

    private readonly DiarioService _diario;
    private readonly TuningService _tuning;

    public MondoMemoriaVero(DiarioService diario, TuningService tuning)
    {
        _diario = diario;
        _tuning = tuning;
    }

    /// <summary>
    /// Each source is read on its own, so one failure is logged and leaves only its own fields at
    /// their default values.
    /// </summary>
    public FattiMemoria Leggi()
    {
        var fatti = new FattiMemoria();

        // Il diario: per ogni giorno quanta memoria si è usata (RAM in percentuale).
        try
        {
            foreach (var punto in _diario.Load())
            {
                if (punto == null) continue;
                var percento = punto.RamPercentGiorno;
                // Negative percentages are skipped, so a day with no reading never enters the
                // list.
                if (percento < 0) continue;
                fatti.Giorni.Add(new GiornoDiMemoria
                {
                    Giorno = punto.Date ?? "",
                    Percento = percento
                });
                // The last valid positive total wins, so the machine's RAM is taken from the most
                // recent point that has one.
                if (punto.RamTotalGb > 0) fatti.TotaleGb = punto.RamTotalGb;
            }
        }
        catch (Exception e)
        {
            Log.Warn("dottore-memoria", "diario: " + e.Message);
        }

        // Il file di paging: automatico o fisso.
        try
        {
            fatti.PagingAutomatico = _tuning.GetPagefileStatus()?.AutomaticoSeLetto;
        }
        catch (Exception e)
        {
            Log.Warn("dottore-memoria", "file di scambio: " + e.Message);
        }

        // I file di paging impostati: quanti, e se tutti hanno una dimensione massima.
        try
        {
            var fissi = 0;
            var tuttiGrandi = true;
            using (var ricerca = new ManagementObjectSearcher(
                "SELECT MaximumSize FROM Win32_PageFileSetting"))
            {
                foreach (ManagementObject oggetto in ricerca.Get())
                {
                    using (oggetto)
                    {
                        fissi++;
                        // A setting with no positive maximum size makes the paging file not fully
                        // fixed; a missing value counts as 0.
                        if (Convert.ToInt32(oggetto["MaximumSize"] ?? 0) <= 0) tuttiGrandi = false;
                    }
                }
                fatti.FilePaging = fissi;
                // With no settings at all the paging file is never reported as fixed, even though
                // tuttiGrandi stays true.
                fatti.PagingFisso = fissi > 0 && tuttiGrandi;
            }
        }
        catch (Exception e)
        {
            Log.Warn("dottore-memoria", "file di paging: " + e.Message);
        }

        // Il limite di impegno e il picco toccato, e la memoria fisica della macchina.
        var ramMb = -1.0;
        try
        {
            var prestazioni = new InformazioniPrestazioni
            {
                cb = (uint)Marshal.SizeOf<InformazioniPrestazioni>()
            };
            // The call overwrites prestazioni, but cb must be set beforehand because the API
            // checks the size it is given; the limit must be positive to avoid dividing by zero.
            if (GetPerformanceInfo(out prestazioni, prestazioni.cb)
                && prestazioni.CommitLimit.ToInt64() > 0)
            {
                // Peak as a share of the limit: a peak of 12 GB against a limit of 16 GB gives 75.
                fatti.PiccoImpegnoPercento = prestazioni.CommitPeak.ToInt64() * 100.0
                    / prestazioni.CommitLimit.ToInt64();
            }
            if (prestazioni.PhysicalTotal.ToInt64() > 0 && prestazioni.PageSize.ToInt64() > 0)
            {
                // PhysicalTotal is counted in pages, so multiplying by PageSize gives bytes:
                // 4,194,304 pages of 4096 bytes is 16384 MB.
                ramMb = prestazioni.PhysicalTotal.ToInt64() * (double)prestazioni.PageSize.ToInt64()
                    / 1048576.0;
            }
        }
        catch (Exception e)
        {
            Log.Warn("dottore-memoria", "memoria impegnata: " + e.Message);
        }

        // Il guardone: chi cresce nel tempo, in pezzetti di ore. La parte che conta è già
        // registrata; qui giriamo un passo e poi guardiamo.
        try
        {
            fatti.CheCrescono = ChiCresceAdesso(ramMb);
        }
        catch (Exception e)
        {
            Log.Warn("dottore-memoria", "chi cresce nel tempo: " + e.Message);
        }
        return fatti;
    }

    /// <summary>
    /// Registra un passo, guarda chi cresce, e decide per ognuno se si può mandarlo a riavviarsi.
    /// </summary>
    private static List<ProgrammaCheCresce> ChiCresceAdesso(double ramMb)
    {
        CampionatoreMemoria.UnGiro();
        return Decidi(GiudiceMemoriaNelTempo.Valuta(
            RegistroMemoriaNelTempo.Leggi(), ramMb, DateTime.UtcNow));
    }

    /// <summary>
    /// Decide per ognuno se si può mandarlo a riavviarsi: si scrive il motivo di non farlo,
    /// o si lascia vuoto quel motivo. «È ancora lui» vuol dire la stessa partenza, non solo
    /// lo stesso pid, che Windows riusa; solo allora si guarda se ha una finestra.
    /// </summary>
    public static List<ProgrammaCheCresce> Decidi(List<ProgrammaCheCresce> crescono)
    {
        // -1 turns off the session check in PercheNonSiRiavvia when the current session cannot be
        // read.
        var sessioneMia = -1;
        try { sessioneMia = ComeUtenteAlComputer.SessioneAttuale(); } catch { }
        var miPid = Environment.ProcessId;
        foreach (var p in crescono)
        {
            // Se lei non c'è più al suo numero è stata riaperta: non è più lei.
            var eAncoraLui = false;
            var haFinestra = false;
            try
            {
                var identita = IdentitaProcesso.Leggi(p.Pid);
                // The process start time is compared as well as the pid, so a reused pid is not
                // taken for the same program.
                eAncoraLui = DottoreMemoria.EAncoraLui(p, identita, FotografiaDeiProcessi.AvvioDi(p.Pid));
                // The window is looked up only when it is still the same process, so a reused pid
                // cannot lend its window.
                if (eAncoraLui)
                {
                    using (var dentro = Process.GetProcessById(p.Pid))
                        haFinestra = dentro.MainWindowHandle != IntPtr.Zero;
                }
            }
            catch { /* non c'è più */ }
            // Come si chiama nel PC, come fa nell'elenco dei processi.
            try
            {
                string descrizione = p.Percorso.Length > 0 && File.Exists(p.Percorso)
                    ? (FileVersionInfo.GetVersionInfo(p.Percorso).FileDescription ?? "").Trim()
                    : "";
                // The file's description is preferred; without one the known-names lookup supplies
                // the name, and on any error the raw name is used.
                p.NomeLeggibile = descrizione.Length > 0 ? descrizione : BraleTra.Cervello.Momento.NomiNoti.Visibile(p.Nome);
            }
            catch { p.NomeLeggibile = p.Nome; }

            var listaNera = DottoreProcesso.InListaNera(new ProcessoIngordo
            {
                Pid = p.Pid, Nome = p.Nome, NomeLeggibile = p.NomeLeggibile
            });

            p.PercheNo = PercheNonSiRiavvia(p, eAncoraLui, haFinestra, listaNera, sessioneMia,
                p.Pid == miPid);
            // Empty PercheNo is the only way to be offered a restart.
            p.SiPuoRiavviare = p.PercheNo.Length == 0;

            Log.Info("memoria-tempo", p.Nome + " cresce (" + p.Cosa + ", "
                + p.InizioMb.ToString("0", CultureInfo.InvariantCulture) + " -> "
                + p.AdessoMb.ToString("0", CultureInfo.InvariantCulture) + " MB, "
                + p.InizioHandle + " -> " + p.AdessoHandle + " handle, "
                + p.Ore.ToString("0.0", CultureInfo.InvariantCulture) + " ore)"
                + (p.SiPuoRiavviare ? "" : ", non si propone: " + p.PercheNo));
        }
        return crescono;
    }

    /// <summary>
    /// Il motivo, in parole per la persona, per non proporre di riavviarlo.
    /// Vuoto vuol dire che si può mandare a riavviarsi.
    /// </summary>
    public static string PercheNonSiRiavvia(ProgrammaCheCresce p, bool vivoEStesso,
        bool haFinestra, bool inListaNera, int sessioneMia, bool eBraleTra)
    {
        // Checks run in order and the first one that fails is the reason shown, so a closed
        // program is reported before the other reasons.
        if (!vivoEStesso) return "non è più aperto, o è stato riaperto";
        if (eBraleTra) return "è BraleTra stesso";
        if (inListaNera) return "fa parte di Windows o della sicurezza";
        // Compared only when both sessions are known; a negative value on either side lets the
        // program pass.
        if (sessioneMia >= 0 && p.Sessione >= 0 && p.Sessione != sessioneMia)
            return "non è della persona al computer (altra sessione o servizio)";
        if (!haFinestra) return "non ha una finestra a cui chiedere di chiudersi";
        if (string.IsNullOrEmpty(p.Percorso)) return "non si sa da che file riaprirlo";
        return "";
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct InformazioniPrestazioni
    {
        public uint cb;
        public nint CommitTotal;
        public nint CommitLimit;
        public nint CommitPeak;
        public nint PhysicalTotal;
        public nint PhysicalAvailable;
        public nint SystemCache;
        public nint KernelTotal;
        public nint KernelPaged;
        public nint KernelNonpaged;
        public nint PageSize;
        public uint HandleCount;
        public uint ProcessCount;
        public uint ThreadCount;
    }
}
