/*
 * Reads free and total space for a drive root through a replaceable probe and wraps it in a
 * timestamped LetturaDisco. When the root is the Windows drive, the reading is also published as
 * three app metrics. Tutti repeats this for every fixed drive and drops drives that cannot be
 * read. Failures never throw; they give null or an empty list.
 */
using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Lo spazio di un disco, letto in un momento preciso.</summary>
public sealed class LetturaDisco
{
    /// <summary>
    /// Binary gigabyte: for example, 536870912 bytes gives 0.5.
    /// </summary>
    internal const double Giga = 1024d * 1024 * 1024;

    public string Radice { get; init; } = "";
    public string Lettera => Radice.TrimEnd('\\', '/');
    public long LiberiByte { get; init; }
    public long TotaleByte { get; init; }
    public DateTime Quando { get; init; }

    public double LiberiGb => LiberiByte / Giga;
    public double TotaleGb => TotaleByte / Giga;
    /// <summary>
    /// Clamped so a free value above the total never gives a negative used size.
    /// </summary>
    public double UsatiGb => Math.Max(0L, TotaleByte - LiberiByte) / Giga;

    /// <summary>
    /// -1 marks an unknown total. For example, 50 free of 200 gives 25 free and 75 used.
    /// </summary>
    public double PercentoLibero => TotaleByte <= 0 ? -1 : LiberiByte * 100d / TotaleByte;
    public double PercentoUsato => TotaleByte <= 0 ? -1 : 100 - PercentoLibero;

    public string Livello => Soglie.LivelloDisco(LiberiGb, TotaleGb);

    public string Testo => Loc.T("{0} liberi su {1}", "{0} free of {1}",
        TestiVitali.Gb(LiberiGb, null), TestiVitali.Gb(TotaleGb, null));
}

/// <summary>
/// Lo spazio dei dischi, misurato in un posto solo. La lettura del disco di Windows si
/// pubblica anche fra le misure dell'app.
/// </summary>
public static class SpazioDisco
{
    /// <summary>
    /// Internal delegates, so the space probe and the drive list can be swapped without touching
    /// Leggi and Tutti.
    /// </summary>
    internal static Func<string, (bool Pronto, long Liberi, long Totale)> Sonda = SondaVera;
    internal static Func<IEnumerable<string>> DischiFissi = DischiFissiVeri;

    private static (bool Pronto, long Liberi, long Totale) SondaVera(string radice)
    {
        var disco = new DriveInfo(radice);
        if (!disco.IsReady) return (false, 0, 0);
        // AvailableFreeSpace is the space available to the current user, which takes disk quotas
        // into account.
        return (true, disco.AvailableFreeSpace, disco.TotalSize);
    }

    private static IEnumerable<string> DischiFissiVeri()
    {
        var radici = new List<string>();
        foreach (var disco in DriveInfo.GetDrives())
        {
            try
            {
                // A drive whose type cannot be read is skipped alone; the rest of the list is
                // kept.
                if (disco.DriveType == DriveType.Fixed) radici.Add(disco.Name);
            }
            catch { }
        }
        return radici;
    }

    public static LetturaDisco? Leggi(string radice)
    {
        if (string.IsNullOrWhiteSpace(radice)) return null;
        try
        {
            // Reduces any path to its root, for example a folder on C: becomes the root of C:. A
            // null root falls back to the input as given.
            var root = Path.GetPathRoot(radice) ?? radice;
            var (pronto, liberi, totale) = Sonda(root);
            // A drive that is not ready, has no size or reports negative free space counts as
            // unreadable.
            if (!pronto || totale <= 0 || liberi < 0) return null;

            var lettura = new LetturaDisco { Radice = root, LiberiByte = liberi, TotaleByte = totale, Quando = DateTime.Now };
            // Trailing separators are trimmed and case is ignored, so the root matches the plain
            // drive letter of the Windows disk.
            if (string.Equals(root.TrimEnd('\\', '/'), DiscoDiWindows.Lettera, StringComparison.OrdinalIgnoreCase))
                Pubblica(lettura);
            return lettura;
        }
        catch { return null; }
    }

    public static LetturaDisco? DiWindows() => Leggi(DiscoDiWindows.Radice);

    public static List<LetturaDisco> Tutti()
    {
        var letture = new List<LetturaDisco>();
        IEnumerable<string> radici;
        // If the drive list itself fails, the result is empty instead of an exception.
        try { radici = DischiFissi(); }
        catch { return letture; }

        foreach (var radice in radici)
        {
            var lettura = Leggi(radice);
            if (lettura != null) letture.Add(lettura);
        }
        return letture;
    }

    private static void Pubblica(LetturaDisco l)
    {
        // Free space, total size and free percentage are published under separate keys. Only the
        // free-space entries carry the level.
        RegistroMisure.Pubblica("spazio.gb-liberi", l.LiberiGb, "disco", l.Livello, l.Testo, null, null);
        RegistroMisure.Pubblica("spazio.gb-totali", l.TotaleGb, "disco", null, null, null, null);
        RegistroMisure.Pubblica("spazio.percento-libero", l.PercentoLibero, "disco", l.Livello, null, null, null);
    }
}
