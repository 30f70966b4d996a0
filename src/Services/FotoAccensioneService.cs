using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.Json;
using BraleTra.Helpers;
using Microsoft.Win32;

namespace BraleTra.Services;

/// <summary>
/// Le foto delle accensioni: poco dopo che il computer si è acceso, quali processi partiti con lui
/// hanno usato processore e disco, e per quali servizi lavoravano. Una foto si scatta solo nei
/// primi minuti dopo l'accensione, una per accensione; le ultime restano in un file della cartella
/// dei dati, per confrontare un'accensione con l'altra.
/// </summary>
public static class FotoAccensioneService
{
    /// <summary>Oltre questo tempo dall'accensione la foto non dice più com'è andata l'accensione.</summary>
    public static readonly TimeSpan FinestraMassima = TimeSpan.FromMinutes(10);
    private const int FotoTenute = 12;
    private static readonly object Serratura = new();

    private static string Percorso => Path.Combine(PortablePaths.DataDir, "foto-accensione.json");

    /// <summary>Quando si è acceso il computer (questa sessione di Windows).</summary>
    public static DateTime IstanteAccensione() => DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <summary>
    /// Quanto ha lavorato la scheda madre (il firmware) prima di passare a Windows, come Windows lo
    /// scrive (FwPOSTTime); -1 se non si sa.
    /// </summary>
    public static double MillisecondiDellaSchedaMadre()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Power");
            return k?.GetValue("FwPOSTTime") is int ms && ms > 0 ? ms : -1;
        }
        catch { return -1; }
    }

    /// <summary>Le foto tenute, dalla più vecchia; scatta prima quella di questa accensione, se è ancora il momento.</summary>
    public static List<FotoAccensione> Leggi()
    {
        lock (Serratura)
        {
            var foto = Carica();
            var accesa = IstanteAccensione();
            if (DateTime.Now - accesa <= FinestraMassima && !foto.Any(f => Math.Abs((f.Accesa - accesa).TotalSeconds) < 60))
            {
                try
                {
                    foto.Add(Scatta(accesa));
                    foto = foto.OrderBy(f => f.Accesa).TakeLast(FotoTenute).ToList();
                    Directory.CreateDirectory(PortablePaths.DataDir);
                    File.WriteAllText(Percorso, JsonSerializer.Serialize(foto));
                }
                catch (Exception ex) { Log.Warn("accensione", "foto dell'accensione non scattata: " + ex.Message); }
            }
            return foto;
        }
    }

    private static List<FotoAccensione> Carica()
    {
        try
        {
            if (!File.Exists(Percorso)) return new();
            return (JsonSerializer.Deserialize<List<FotoAccensione>>(File.ReadAllText(Percorso)) ?? new())
                .Where(f => f != null).OrderBy(f => f.Accesa).ToList();
        }
        catch { return new(); }
    }

    /// <summary>I processi di adesso (tutti partiti dopo l'accensione, entro la finestra), con il processore e i megabyte letti.</summary>
    private static FotoAccensione Scatta(DateTime accesa)
    {
        var adesso = DateTime.Now;
        var foto = new FotoAccensione { Accesa = accesa, FinestraSecondi = Math.Round((adesso - accesa).TotalSeconds, 1) };
        var servizi = ServiziPerProcesso();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try
                {
                    if (p.Id <= 4) continue;
                    var percorso = p.MainModule?.FileName ?? "";
                    if (percorso.Length == 0) continue;
                    double mb = GetProcessIoCounters(p.Handle, out var c) ? c.ByteLetti / 1048576.0 : 0;
                    foto.Processi.Add(new ProcessoAllAccensione
                    {
                        Percorso = percorso,
                        SecondiProcessore = Math.Round(p.TotalProcessorTime.TotalSeconds, 2),
                        MbLetti = Math.Round(mb, 1),
                        Servizi = servizi.TryGetValue(p.Id, out var s) ? s : new(),
                    });
                }
                catch { /* un processo protetto o già finito non entra nella foto */ }
            }
        }
        return foto;
    }

    private static Dictionary<int, List<string>> ServiziPerProcesso()
    {
        var d = new Dictionary<int, List<string>>();
        try
        {
            using var cerca = new ManagementObjectSearcher("SELECT Name, ProcessId FROM Win32_Service WHERE ProcessId <> 0");
            foreach (ManagementBaseObject o in cerca.Get())
                using (o)
                {
                    var pid = Convert.ToInt32(o["ProcessId"]);
                    if (!d.TryGetValue(pid, out var l)) d[pid] = l = new();
                    l.Add(Convert.ToString(o["Name"]) ?? "");
                }
        }
        catch { }
        return d;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ContatoriIo
    {
        public ulong Letture, Scritture, Altre;
        public ulong ByteLetti, ByteScritti, ByteAltri;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessIoCounters(IntPtr processo, out ContatoriIo contatori);
}
