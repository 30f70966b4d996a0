using System;
using System.Management;

namespace BraleTra.Services;

/// <summary>
/// Dice se il disco del sistema è a piatti o a stato solido (SSD). Ci serve per tarare
/// una lettura: tante operazioni in attesa su un disco a piatti sono normali, sullo SSD
/// quasi mai. A Windows questa informazione c'è già, va solo letta.
/// </summary>
/// <remarks>
/// Non è una finezza: se non si sa il tipo, si adotta la soglia più prudente, quella
/// dell'SSD, e su un disco a piatti si dà l'allarme per un carico che è assolutamente
/// normale. Meglio dire "non lo so" e lasciare perdere.
/// </remarks>
public static class TipoDisco
{
    public const string Meccanico = "meccanico";
    public const string StatoSolido = "ssd";

    private static string? _cache;

    /// <summary>"meccanico", "ssd" o "" se non si riesce a dirlo.</summary>
    public static string DelDiscoDiSistema()
    {
        // The first answer is kept for the life of the process, including "" when the read failed;
        // only Dimentica makes it read again.
        if (_cache != null) return _cache;
        _cache = Leggi();
        return _cache;
    }

    /// <summary>Fa rileggere il tipo alla prossima richiesta.</summary>
    public static void Dimentica() => _cache = null;

    private static string Leggi()
    {
        try
        {
            var ambito = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            var q = new ObjectQuery("SELECT MediaType, DeviceId FROM MSFT_PhysicalDisk");

            // Il numero del disco che ospita l'unità di sistema, cercato partizione per
            // partizione. Se non lo si trova vale il disco 0, oppure il primo con un tipo noto.
            string numero = NumeroDelDiscoDi(ambito, (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd(':', '\\'));

            using var ricerca = new ManagementObjectSearcher(ambito, q);
            using var trovati = ricerca.Get();

            string fallback = "";

            // The disks are not disposed one by one; a disk with an unknown media type is skipped
            // entirely, even if it is the system disk.
            foreach (ManagementObject d in trovati)
            {
                string t = Traduci(d["MediaType"]);
                if (t.Length == 0) continue;

                string dispositivo = Convert.ToString(d["DeviceId"]) ?? "";
                // With a known disk number only that disk counts; without one, disk "0" is taken
                // as the system disk.
                if (numero.Length > 0 ? dispositivo == numero : dispositivo == "0")
                    return t;

                // Keeps the first disk with a known type, so an unmatched system disk still gets
                // an answer, possibly from another drive.
                if (fallback.Length == 0) fallback = t;
            }
            return fallback;
        }
        catch
        {
            // Any failure (missing namespace, access denied) means "don't know", and the caller
            // falls back to staying quiet.
            return "";
        }
    }

    /// <summary>Il DeviceId del disco dove sta l'installazione di Windows, cercandolo lettera per lettera.</summary>
    private static string NumeroDelDiscoDi(ManagementScope ambito, string lettera)
    {
        try
        {
            if (lettera.Length != 1) return "";

            using var partizioni = new ManagementObjectSearcher(ambito,
                new ObjectQuery("SELECT DiskNumber, DriveLetter FROM MSFT_Partition"));

            foreach (ManagementObject p in partizioni.Get())
            {
                using (p)
                {
                    object? raw = p["DriveLetter"];
                    // DriveLetter can arrive as char, ushort or int depending on the provider;
                    // anything else, including null, never matches.
                    char l = raw switch
                    {
                        char c => c,
                        ushort u => (char)u,
                        int i => (char)i,
                        _ => '\0'
                    };
                    // Comparison ignores case, so "c" and "C" are the same drive.
                    if (char.ToUpperInvariant(l) != char.ToUpperInvariant(lettera[0])) continue;
                    // The first partition with that letter wins; "" if DiskNumber is null.
                    return Convert.ToString(p["DiskNumber"]) ?? "";
                }
            }
        }
        catch
        {
            // Se le partizioni non si leggono, si resta senza numero.
        }
        return "";
    }

    private static string Traduci(object? valore)
    {
        try
        {
            if (valore == null) return "";
            // Non-numeric values throw and end up as "".
            int n = Convert.ToInt32(valore);
            if (n == 3) return Meccanico;    // SPDATA_MEDIA_HDD
            if (n == 4) return StatoSolido;  // SPDATA_MEDIA_SSD
            // Il resto: non si sa.
        }
        catch { }
        return "";
    }
}

/// <summary>Il tipo di un'unità a partire dal bus, dal supporto e dalla velocità di rotazione.</summary>
internal static class TipoUnita
{
    public const int BusNvme = 17;
    public const int BusSata = 11;
    public const int SupportoMeccanico = 3;
    public const int SupportoStatoSolido = 4;

    /// <summary>
    /// Order matters: the NVMe bus wins over the media type, and the media type wins over the
    /// spindle speed. Speed 0 means no rotation, so solid state; -1 (the default) means not
    /// reported.
    /// </summary>
    public static string Decidi(int mediaType, int busType, int spindleSpeed = -1)
    {
        if (busType == BusNvme) return "NVMe";
        if (mediaType == SupportoMeccanico) return "HDD";
        if (mediaType == SupportoStatoSolido) return "SSD";
        if (spindleSpeed == 0) return "SSD";
        if (spindleSpeed > 0) return "HDD";
        return "Sconosciuto";
    }
}
