using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// La stampa vera: le stampanti e i loro lavori da WMI (Win32_Printer, Win32_PrintJob, le porte
/// TCP/IP), il ping della stampante di rete, la cartella della coda di stampa.
/// </summary>
public sealed class MondoStampaVero : IMondoStampa
{
    // Gli stati di Win32_Printer.PrinterState e di Win32_PrintJob.StatusMask che servono qui.
    private const int StampantePausa = 0x1, StampanteOffline = 0x80;
    private const int LavoroPausa = 0x1, LavoroErrore = 0x2, LavoroOffline = 0x20, LavoroSenzaCarta = 0x40,
                      LavoroBloccato = 0x200, LavoroServeQualcuno = 0x400;

    /// <summary>Le porte e i driver delle stampanti che non stampano su carta.</summary>
    private static readonly string[] Virtuali = { "PDF", "XPS", "OneNote", "Fax", "PORTPROMPT:", "FILE:", "nul:" };

    public static string CartellaCoda =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spool", "PRINTERS");

    public List<StampanteLetta> Stampanti()
    {
        var porte = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            WmiATempo.Leggi("SELECT Name, HostAddress FROM Win32_TCPIPPrinterPort", o =>
            {
                if (o["Name"]?.ToString() is { Length: > 0 } n) porte[n] = o["HostAddress"]?.ToString() ?? "";
            });
        }
        catch (Exception ex) { Log.Warn("mondo-stampa", "porte: " + ex.Message); }

        var lista = new List<StampanteLetta>();
        WmiATempo.Leggi("SELECT Name, PortName, DriverName, Default, WorkOffline, PrinterState FROM Win32_Printer", o =>
        {
            var porta = o["PortName"]?.ToString() ?? "";
            var driver = o["DriverName"]?.ToString() ?? "";
            int stato = 0;
            try { stato = Convert.ToInt32(o["PrinterState"] ?? 0); } catch { }
            lista.Add(new StampanteLetta
            {
                Nome = o["Name"]?.ToString() ?? "?",
                Indirizzo = porte.TryGetValue(porta, out var ip) ? ip : "",
                Predefinita = o["Default"] is true,
                TenutaOffline = o["WorkOffline"] is true,
                InPausa = (stato & StampantePausa) != 0,
                Presente = (stato & StampanteOffline) == 0,
                Virtuale = Virtuali.Any(v => porta.StartsWith(v, StringComparison.OrdinalIgnoreCase) || driver.Contains(v, StringComparison.OrdinalIgnoreCase)),
            });
        });

        try
        {
            WmiATempo.Leggi("SELECT Name, StatusMask, TimeSubmitted FROM Win32_PrintJob", o =>
            {
                // Il nome di un lavoro è "stampante, numero".
                var nome = o["Name"]?.ToString() ?? "";
                int virgola = nome.LastIndexOf(',');
                var p = lista.FirstOrDefault(x => string.Equals(x.Nome, virgola > 0 ? nome[..virgola] : nome, StringComparison.OrdinalIgnoreCase));
                if (p is null) return;
                int s = 0;
                try { s = Convert.ToInt32(o["StatusMask"] ?? 0); } catch { }
                p.Lavori++;
                if ((s & LavoroPausa) != 0) p.LavoriInPausa++;
                if ((s & (LavoroErrore | LavoroBloccato)) != 0) p.LavoriInErrore++;
                else if ((s & (LavoroOffline | LavoroSenzaCarta | LavoroServeQualcuno)) != 0) p.LavoriCheAspettano++;
                try
                {
                    if (o["TimeSubmitted"]?.ToString() is { Length: > 0 } t)
                    {
                        int minuti = (int)(DateTime.Now - ManagementDateTimeConverter.ToDateTime(t)).TotalMinutes;
                        if (minuti > p.LavoroPiuVecchioMinuti) p.LavoroPiuVecchioMinuti = minuti;
                    }
                }
                catch { }
            });
        }
        catch (Exception ex) { Log.Warn("mondo-stampa", "lavori: " + ex.Message); }
        return lista;
    }

    /// <summary>Due prove di un secondo e mezzo: basta che una risponda.</summary>
    public bool Ping(string indirizzo)
    {
        using var ping = new Ping();
        for (int i = 0; i < 2; i++)
        {
            try { if (ping.Send(indirizzo, 1500).Status == IPStatus.Success) return true; }
            catch { }
        }
        return false;
    }

    public List<string> FileDellaCoda()
        => Directory.Exists(CartellaCoda) ? Directory.GetFiles(CartellaCoda).ToList() : new List<string>();

    public bool ImpostaPausa(string stampante, bool inPausa)
        => ConLaStampante(stampante, p => Convert.ToInt32(p.InvokeMethod(inPausa ? "Pause" : "Resume", null) ?? -1) == 0);

    public bool ImpostaOffline(string stampante, bool offline)
        => ConLaStampante(stampante, p => { p["WorkOffline"] = offline; p.Put(); return true; });

    /// <summary>Da chiamare con la Coda di stampa ferma: i file si spostano, non si cancellano.</summary>
    public int MettiDaParteLaCoda(string cartella) => MessaDaParte.Sposta(FileDellaCoda(), CartellaCoda, cartella);

    public int RimettiLaCoda(string cartella) => MessaDaParte.Rimetti(cartella, CartellaCoda);

    public void Aspetta(int millisecondi) => Thread.Sleep(millisecondi);

    private static bool ConLaStampante(string nome, Func<ManagementObject, bool> fai)
    {
        try
        {
            var wql = (nome ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
            using var cerca = new ManagementObjectSearcher("SELECT * FROM Win32_Printer WHERE Name = '" + wql + "'");
            foreach (ManagementObject p in cerca.Get())
                using (p)
                    return fai(p);
            return false;
        }
        catch (Exception ex)
        {
            Log.Warn("mondo-stampa", nome + ": " + ex.Message);
            return false;
        }
    }
}
