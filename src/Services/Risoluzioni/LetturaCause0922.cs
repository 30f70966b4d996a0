using System;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace BraleTra.Services.Risoluzioni;

/// <summary>La partizione EFI è piena?</summary>
public sealed class Causa0922
{
    /// <summary>Con 10 MB liberi o meno la partizione EFI si considera piena.</summary>
    public const double EspPiena = 10.0;

    public bool Letta { get; set; }

    /// <summary>MB liberi nella partizione EFI, dal provider MSFT_Volume; -1 se non si è potuto leggere.</summary>
    public double EspLiberoMb { get; set; } = -1;
    public bool CbsLetto { get; set; }
    public bool CbsSpazioEsp { get; set; }

    /// <summary>‘TaskScheduler 146’ recente sull’attività SecureBootEncodeUEFI.</summary>
    public bool AttivitaRovinata { get; set; }

    /// <summary>Se lo spazio si è misurato, libero ≤ 10 MB; altrimenti CBS.log ha detto «Insufficient free space» / errore 0x70.</summary>
    public bool EspStretta => EspLiberoMb >= 0 ? EspLiberoMb <= EspPiena : CbsSpazioEsp;
}

/// <summary>
/// Each of the three probes in Leggi has its own try. One failing keeps the others' results and
/// leaves its own field at the default (-1 or false).
/// </summary>
public static class LetturaCause0922
{
    public const string GuidEsp = "{c12a7328-f81f-11d2-ba4b-00a0c93ec93b}";
    public const string AttivitaSecureBoot = @"\Microsoft\Windows\PI\SecureBootEncodeUEFI";

    public static Causa0922 Leggi()
    {
        // Letta is true even when every probe failed. EspLiberoMb and CbsLetto tell what was
        // actually read.
        var c = new Causa0922 { Letta = true };

        try { c.EspLiberoMb = EspLiberoMb(); }
        catch (Exception ex) { Log.Warn("wu-0922", $"efi: {ex.Message}"); }

        try
        {
            var testo = CodaDelFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Logs", "CBS", "CBS.log"), CausaDaiComponenti.CodaDaLeggere);
            // This separates a missing or empty log from one that just lacks the full-partition
            // messages.
            c.CbsLetto = testo.Length > 0;
            c.CbsSpazioEsp = CbsDiceEfiPiena(testo);
        }
        catch (Exception ex) { Log.Warn("wu-0922", $"cbs: {ex.Message}"); }

        try
        {
            // At most 50 events with ID 146 inside the Ms(60) window are read. Any event whose
            // first property mentions SecureBootEncodeUEFI sets the flag.
            EventiPerIDottori.Leggi("Microsoft-Windows-TaskScheduler/Operational",
                $"*[System[EventID=146 and TimeCreated[timediff(@SystemTime) <= {EventiPerIDottori.Ms(60)}]]]", 50, e =>
                {
                    if (EventiPerIDottori.Proprieta(e, 0).IndexOf("SecureBootEncodeUEFI", StringComparison.OrdinalIgnoreCase) >= 0)
                        c.AttivitaRovinata = true;
                });
        }
        catch (Exception ex) { Log.Warn("wu-0922", $"attivita': {ex.Message}"); }

        return c;
    }

    /// <summary>«Insufficient free space» o l’errore 0x70 dei file di avvio in CBS.log.</summary>
    public static bool CbsDiceEfiPiena(string testo)
        => !string.IsNullOrEmpty(testo)
           && (testo.IndexOf("SpaceCheck: Insufficient free space", StringComparison.OrdinalIgnoreCase) >= 0
               || testo.IndexOf("ServicingBootFiles failed.Error = 0x70", StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>
    /// MB liberi nella partizione EFI, da MSFT_Partition e MSFT_Volume; -1 se non la si trova.
    /// </summary>
    public static double EspLiberoMb()
    {
        using var campioniParte = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT AccessPaths, GptType FROM MSFT_Partition");
        foreach (ManagementObject parte in campioniParte.Get())
        {
            // Partitions with a different or null GptType are skipped.
            if (!string.Equals(parte["GptType"]?.ToString(), GuidEsp, StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var cammino in parte["AccessPaths"] as string[] ?? System.Array.Empty<string>())
            {
                // Only volume GUID paths can equal MSFT_Volume.Path, so drive-letter and other
                // paths are skipped.
                if (!cammino.StartsWith(@"\\?\Volume", StringComparison.OrdinalIgnoreCase)) continue;
                // The volume query runs again for each matching access path, and the first Path
                // match returns.
                using var campioniVol = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT Path, SizeRemaining FROM MSFT_Volume");
                foreach (ManagementObject v in campioniVol.Get())
                    if (string.Equals(v["Path"]?.ToString(), cammino, StringComparison.OrdinalIgnoreCase))
                        return System.Math.Round(System.Convert.ToUInt64(v["SizeRemaining"]) / 1048576.0, 1);
            }
        }
        // With -1, EspStretta falls back to CbsSpazioEsp.
        return -1; // non trovata
    }

    /// <summary>
    /// Gli ultimi <paramref name="massimo"/> byte di un file di log, letti senza bloccarlo; "" se il file non c’è.
    /// </summary>
    internal static string CodaDelFile(string file, long massimo)
    {
        if (!File.Exists(file)) return "";
        // ReadWrite | Delete sharing lets the read proceed while the log is still open for
        // writing.
        using var f = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // A file no larger than massimo is read whole. Otherwise the seek can land mid-line or
        // mid-character, so the first line may be garbled.
        var da = System.Math.Max(0, f.Length - massimo);
        f.Seek(da, SeekOrigin.Begin);
        // A byte-order mark is only seen when reading starts at offset 0.
        using var r = new StreamReader(f, Encoding.UTF8, true);
        return r.ReadToEnd();
    }
}
