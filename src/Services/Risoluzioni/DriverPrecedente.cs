/*
 * Finds, for each faulty device, an older driver package from the same provider to roll back to,
 * and can install it. Trova walks the faulty entries and asks an IMondoDriverPrecedente for the
 * installed package and the compatible list. It hands both to the pure Scegli filter, then skips
 * devices whose driver is shared with other devices. MondoDriverPrecedenteVero answers through
 * setupapi.dll, newdev.dll, the Class registry key and WMI, and each call opens and destroys its
 * own device info set via ConDispositivo. MondoDriverPrecedenteVuoto answers nothing, so no
 * rollback is ever found with it.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// One driver package, filled either from the compatible list or from the device's Class registry
/// key. Versione defaults to 0.0 and Data to DateTime.MinValue when the source lacks them.
/// </summary>
public sealed class PacchettoDriver
{
    public string Inf { get; set; } = "";
    public Version Versione { get; set; } = new(0, 0);
    public string Fornitore { get; set; } = "";
    public string Descrizione { get; set; } = "";
    public DateTime Data { get; set; }
    public string IdCorrispondente { get; set; } = "";      // l'ID con cui il .inf ha riconosciuto la periferica
    public List<string> IdAdatti { get; set; } = new();     // Hardware ID + Compatible ID del pacchetto
    /// <summary>
    /// Shows the version, then the date in brackets, using the pattern and culture that Loc
    /// supplies.
    /// </summary>
    public override string ToString() => Versione + " (" + Data.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate) + ")";
}

/// <summary>
/// One rollback proposal built by Trova: Id, name and code are copied from the faulty entry, next
/// to the installed package and the older one that Scegli picked.
/// </summary>
public sealed class RitornoDriver
{
    public string Id { get; set; } = "";
    public string Nome { get; set; } = "";
    public int Codice { get; set; }
    public PacchettoDriver Attuale { get; set; } = new();
    public PacchettoDriver Precedente { get; set; } = new();
}

/// <summary>
/// Cio' che la scelta del precedente chiede al sistema: e' questa riga a separare il programma
/// dalle API di Windows, quindi di li' in poi si prova per finta.
/// </summary>
public interface IMondoDriverPrecedente
{
    /// <summary>
    /// Null means the installed package can't be read; Trova then skips the device.
    /// </summary>
    PacchettoDriver? Attuale(string id);
    /// <summary>
    /// May be empty; Scegli also treats a null list as empty.
    /// </summary>
    List<PacchettoDriver> Compatibili(string id);
    /// <summary>
    /// 0 means installed; any other value is a failure code, and serveRiavvio tells whether Windows
    /// asks for a reboot.
    /// </summary>
    int Installa(string id, PacchettoDriver p, out bool serveRiavvio);
    /// <summary>
    /// The device's current problem code, or -1 when it can't be read.
    /// </summary>
    int Codice(string id);

    /// <summary>In quante periferiche del sistema c'e' questo driver: se piu' d'una, il ritorno si salta.</summary>
    int? QuantiConLoStessoDriver(string id) => null;

    /// <summary>
    /// Il driver migliore per la periferica, cosi' come lo decide Windows: e' il metro col quale
    /// si guarda se un driver installato a mano e' piu' vecchio di cio' che servirebbe.
    /// </summary>
    PacchettoDriver? Migliore(string id) => null;

    /// <summary>Gli ID di hardware (e compatibilita') della periferica.</summary>
    List<string> IdHardware(string id) => new();
}

/// <summary>La scelta del pacchetto precedente, dello stesso fornitore, per le periferiche guaste.</summary>
public static class DriverPrecedente
{
    /// <summary>
    /// A package passes only if all of these hold. It comes from the same provider, ignoring case.
    /// It lists the ID the installed driver matched on, or that ID is unknown. It isn't the same
    /// inf at the same version. It is older: either a lower version, or the same version with an
    /// earlier date. The highest version wins, ties broken by the later date. Example: installed
    /// 2.0; candidates 1.5, 1.9 and another inf at 2.0 dated earlier. The other 2.0 wins.
    /// </summary>
    public static PacchettoDriver? Scegli(PacchettoDriver? attuale, IEnumerable<PacchettoDriver>? compatibili)
    {
        // Without a provider there is nothing to match on, so no rollback is proposed.
        if (attuale == null || attuale.Fornitore.Length == 0) return null;
        return (compatibili ?? Enumerable.Empty<PacchettoDriver>())
            .Where(p => p.Fornitore.Equals(attuale.Fornitore, StringComparison.OrdinalIgnoreCase))
            .Where(p => attuale.IdCorrispondente.Length == 0
                        || p.IdAdatti.Any(x => x.Equals(attuale.IdCorrispondente, StringComparison.OrdinalIgnoreCase)))
            .Where(p => !p.Inf.Equals(attuale.Inf, StringComparison.OrdinalIgnoreCase) || p.Versione != attuale.Versione)
            .Where(p => p.Versione < attuale.Versione || (p.Versione == attuale.Versione && p.Data < attuale.Data))
            .OrderByDescending(p => p.Versione)
            .ThenByDescending(p => p.Data)
            .FirstOrDefault();
    }

    /// <summary>
    /// Entries that are null, lack an Id or aren't faulty are skipped. An exception for one device
    /// is logged under its name and drops only that device. The result may be empty but is never
    /// null.
    /// </summary>
    public static List<RitornoDriver> Trova(IMondoDriverPrecedente mondo, IEnumerable<VocePeriferica>? guaste)
    {
        var res = new List<RitornoDriver>();
        foreach (var v in guaste ?? Enumerable.Empty<VocePeriferica>())
        {
            if (v == null || v.Id.Length == 0 || !v.Guasto) continue;
            try
            {
                var attuale = mondo.Attuale(v.Id);
                // Scegli already returns null for a null attuale, so the check below covers both
                // cases.
                var precedente = Scegli(attuale, mondo.Compatibili(v.Id));
                // The shared-driver count is asked only once a candidate exists. A null count,
                // meaning unknown, doesn't stop the rollback.
                if (attuale == null || precedente == null) continue;
                // lo stesso driver e' anche su altre periferiche: si lascia stare
                if (mondo.QuantiConLoStessoDriver(v.Id) is int n && n > 1) continue;
                res.Add(new RitornoDriver { Id = v.Id, Nome = v.Nome, Codice = v.Codice, Attuale = attuale, Precedente = precedente });
            }
            catch (Exception ex) { Log.Warn("driver-precedente", v.Nome + ": " + ex.Message); }
        }
        return res;
    }
}

/// <summary>Un mondo che non sa nulla: niente andra' fatto. Senza hardware non c'e' verifica.</summary>
public sealed class MondoDriverPrecedenteVuoto : IMondoDriverPrecedente
{
    /// <summary>
    /// With no installed package, Scegli returns null and Trova always yields an empty list.
    /// </summary>
    public PacchettoDriver? Attuale(string id) => null;
    public List<PacchettoDriver> Compatibili(string id) => new();
    /// <summary>
    /// Install always fails with -1 and no reboot.
    /// </summary>
    public int Installa(string id, PacchettoDriver p, out bool serveRiavvio) { serveRiavvio = false; return -1; }
    public int Codice(string id) => -1;
}

/// <summary>
/// L'unico punto del programma che parla col sistema dei driver (setupapi.dll e newdev.dll).
/// Tutto il resto, che e' la logica di scelta, non tocca mai una di queste chiamate: e' li'
/// dentro che puo' fare male, quindi e' scritto a mano e tenuto in un solo posto.
/// </summary>
public sealed class MondoDriverPrecedenteVero : IMondoDriverPrecedente
{
    // ---- setupapi.dll -------------------------------------------------------------
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern IntPtr SetupDiCreateDeviceInfoList(IntPtr classGuid, IntPtr hwnd);
    /// <summary>
    /// The INVALID_HANDLE_VALUE that SetupDiCreateDeviceInfoList returns on failure.
    /// </summary>
    private static readonly IntPtr NonValido = new(-1);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiOpenDeviceInfoW(IntPtr set, string id, IntPtr hwnd, uint flags, ref SP_DEVINFO_DATA dev);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiBuildDriverInfoList(IntPtr set, ref SP_DEVINFO_DATA dev, int type);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiEnumDriverInfoW(IntPtr set, ref SP_DEVINFO_DATA dev, int type, int index, ref SP_DRVINFO_DATA drv);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDriverInfoDetailW(IntPtr set, ref SP_DEVINFO_DATA dev, ref SP_DRVINFO_DATA drv, IntPtr detail, int size, out int required);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr set, ref SP_DEVINFO_DATA dev, int prop, out int type, byte[]? buf, int size, out int required);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiSelectBestCompatDrv(IntPtr set, ref SP_DEVINFO_DATA dev);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetSelectedDriverW(IntPtr set, ref SP_DEVINFO_DATA dev, ref SP_DRVINFO_DATA drv);

    // ---- newdev.dll ---------------------------------------------------------------
    [DllImport("newdev.dll", SetLastError = true)]
    private static extern bool DiInstallDevice(IntPtr hwnd, IntPtr set, ref SP_DEVINFO_DATA dev, ref SP_DRVINFO_DATA drv, uint flags, out bool needReboot);

    private const int SPDIT_COMPATDRIVER = 2;   // l'elenco da cui si sceglie: non quelli gia' installati
    /// <summary>
    /// Device property holding the driver's key name under the Class key, read by Attuale.
    /// </summary>
    private const int SPDRP_DRIVER = 9;

    /// <summary>
    /// cbSize must be set to the marshalled size before SetupDiOpenDeviceInfoW, as ConDispositivo
    /// does.
    /// </summary>
    private struct SP_DEVINFO_DATA
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    /// <summary>
    /// The 256-character Unicode fields suit the W calls. cbSize must be set before each enum or
    /// get call. DriverVersion packs four 16-bit parts, which VersioneDa splits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SP_DRVINFO_DATA
    {
        public uint cbSize;
        public uint DriverType;
        public UIntPtr Reserved;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Description;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string MfgName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string ProviderName;
        public System.Runtime.InteropServices.ComTypes.FILETIME DriverDate;
        public ulong DriverVersion;
    }

    /// <summary>
    /// Creates an empty device info set, opens the device by instance ID into it, runs lavoro and
    /// always destroys the set in finally, even when lavoro throws. A failure to create or open
    /// returns seNo, so every public method gets its fallback here. The set and device data are
    /// valid only inside lavoro.
    /// </summary>
    private static T ConDispositivo<T>(string id, Func<IntPtr, SP_DEVINFO_DATA, T> lavoro, T seNo)
    {
        var set = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        if (set == NonValido) return seNo;
        try
        {
            var dev = new SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>() };
            if (!SetupDiOpenDeviceInfoW(set, id, IntPtr.Zero, 0, ref dev)) return seNo;
            return lavoro(set, dev);
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
    }

    /// <summary>
    /// The four 16-bit fields run high to low: 0x000A000000010005 becomes 10.0.1.5.
    /// </summary>
    private static Version VersioneDa(ulong v)
        => new((int)(v >> 48), (int)((v >> 32) & 0xFFFF), (int)((v >> 16) & 0xFFFF), (int)(v & 0xFFFF));

    /// <summary>
    /// The low half is cast to uint so its top bit isn't sign-extended over the high half. Zero,
    /// negative or out-of-range values give MinValue; otherwise the UTC day is kept and the time
    /// dropped.
    /// </summary>
    private static DateTime DataDa(System.Runtime.InteropServices.ComTypes.FILETIME ft)
    {
        long v = ((long)ft.dwHighDateTime << 32) | (uint)ft.dwLowDateTime;
        if (v <= 0) return DateTime.MinValue;
        try { return DateTime.FromFileTimeUtc(v).Date; } catch { return DateTime.MinValue; }
    }

    /// <summary>Il nome del .inf del pacchetto e, su x64, gli ID che il pacchetto dichiara.</summary>
    private static (string inf, List<string> ids) InfDi(IntPtr set, SP_DEVINFO_DATA dev, SP_DRVINFO_DATA drv)
    {
        var ids = new List<string>();
        // SP_DRVINFO_DETAIL_DATA: intestazione di 24/32 byte a seconda di x64, poi SectionName (256 wchar)
        // e InfFileName. Dimensione sufficiente:
        const int cb = 16 * 1024;
        // Unmanaged memory holds the variable-length detail data, up to cb bytes, and is freed in
        // finally.
        var buf = Marshal.AllocHGlobal(cb);
        try
        {
            // The fixed-part size written as cbSize depends on process bitness, like the header
            // size.
            Marshal.WriteInt32(buf, IntPtr.Size == 8 ? 1584 : 1570);
            // On failure the package keeps an empty inf name and no IDs.
            if (!SetupDiGetDriverInfoDetailW(set, ref dev, ref drv, buf, cb, out int needed))
                return ("", ids);
            // InfFileName starts after the header plus SectionName's 256 wide characters, which
            // take 512 bytes.
            int offInf = (IntPtr.Size == 8 ? 32 : 24) + 512;
            string inf = Marshal.PtrToStringUni(buf + offInf) ?? "";
            // HardwareID/CompatIDsList stanno piu' avanti e sono stringhe separate da 0:
            // su x64 si leggono fino a "needed".
            if (IntPtr.Size == 8 && needed > 1576 && needed <= cb)
            {
                var tutto = Marshal.PtrToStringUni(buf + 1576, (needed - 1576) / 2) ?? "";
                ids.AddRange(tutto.Split('\0').Select(x => x.Trim()).Where(x => x.Length > 0));
            }
            // Only the file name is kept, so comparisons ignore the folder.
            return (Path.GetFileName(inf), ids);
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    /// <summary>
    /// Builds the compatible-driver list for the device, then enumerates it by index until the call
    /// fails, up to 200 entries. Each entry keeps the raw SP_DRVINFO_DATA next to the parsed
    /// package, because Installa and Migliore must hand that struct back to setupapi within the
    /// same set.
    /// </summary>
    private static List<(SP_DRVINFO_DATA drv, PacchettoDriver p)> Elenco(IntPtr set, SP_DEVINFO_DATA dev)
    {
        var res = new List<(SP_DRVINFO_DATA, PacchettoDriver)>();
        if (!SetupDiBuildDriverInfoList(set, ref dev, SPDIT_COMPATDRIVER)) return res;
        for (int i = 0; i < 200; i++)
        {
            var d = new SP_DRVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SP_DRVINFO_DATA>() };
            if (!SetupDiEnumDriverInfoW(set, ref dev, SPDIT_COMPATDRIVER, i, ref d)) break;
            var (inf, ids) = InfDi(set, dev, d);
            var p = new PacchettoDriver
            {
                Inf = inf,
                IdAdatti = ids,
                Versione = VersioneDa(d.DriverVersion),
                Data = DataDa(d.DriverDate),
                Fornitore = (d.ProviderName ?? "").Trim(),
                Descrizione = (d.Description ?? "").Trim(),
            };
            res.Add((d, p));
        }
        return res;
    }

    /// <summary>
    /// The raw structs are dropped, since they belong to a set that is destroyed once
    /// ConDispositivo returns.
    /// </summary>
    public List<PacchettoDriver> Compatibili(string id) => ConDispositivo(id, (set, dev) => Elenco(set, dev).Select(x => x.p).ToList(), new List<PacchettoDriver>());

    /// <summary>
    /// The device gives only the name of its driver key; the package facts come from that key under
    /// Control\Class. Any missing step gives null.
    /// </summary>
    public PacchettoDriver? Attuale(string id) => ConDispositivo(id, (set, dev) =>
    {
        // SPDRP_DRIVER: la sottochiave sotto Control\Class, come stringa
        SetupDiGetDeviceRegistryPropertyW(set, ref dev, SPDRP_DRIVER, out _, null, 0, out int sz);
        // The first call, with no buffer, only learns the size; 0 means the device has no driver
        // key, so there is no package.
        if (sz <= 0) return null;
        var bytes = new byte[sz];
        if (!SetupDiGetDeviceRegistryPropertyW(set, ref dev, SPDRP_DRIVER, out _, bytes, bytes.Length, out _)) return null;
        // The value is UTF-16, so the trailing terminators are trimmed before the name is joined
        // into the path.
        string chiave = System.Text.Encoding.Unicode.GetString(bytes).TrimEnd('\0');
        using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\" + chiave);
        if (k is null) return null;
        var p = new PacchettoDriver
        {
            Inf = k.GetValue("InfPath") as string ?? "",
            Fornitore = (k.GetValue("ProviderName") as string ?? "").Trim(),
            Descrizione = (k.GetValue("DriverDesc") as string ?? "").Trim(),
            IdCorrispondente = (k.GetValue("MatchingDeviceId") as string ?? "").Trim(),
        };
        // An unparsable version leaves 0.0. No four-part version from the compatible list is lower
        // than or equal to 0.0, so Scegli then finds nothing.
        if (Version.TryParse(k.GetValue("DriverVersion") as string ?? "", out var v)) p.Versione = v;
        // DriverDate is split on dashes as month-day-year. Any other shape, or an impossible day,
        // leaves Data at MinValue.
        var d = (k.GetValue("DriverDate") as string ?? "").Split('-');
        if (d.Length == 3 && int.TryParse(d[0], out int m) && int.TryParse(d[1], out int g) && int.TryParse(d[2], out int a))
            try { p.Data = new DateTime(a, m, g); } catch { /* data del registro fuori luogo: resta MinValue */ }
        return p;
    }, null);

    /// <summary>Il driver migliore per questa periferica: quello che Windows userebbe, dopo avere visto tutti i pacchetti del suo archivio.</summary>
    public PacchettoDriver? Migliore(string id) => ConDispositivo(id, (set, dev) =>
    {
        // SetupDiSelectBestCompatDrv picks from the list already built in this set, so Elenco must
        // run first. With no candidates there is nothing to pick.
        var visti = Elenco(set, dev);
        if (visti.Count == 0) return null;
        if (!SetupDiSelectBestCompatDrv(set, ref dev)) return null;
        var scelto = new SP_DRVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SP_DRVINFO_DATA>() };
        if (!SetupDiGetSelectedDriverW(set, ref dev, ref scelto)) return null;
        // Gia' visto: si usa quello (esiste, nell'elenco)
        var (inf, _) = InfDi(set, dev, scelto);
        // The selected driver is mapped back to a parsed package by inf name and version; null if
        // none matches.
        return visti.Select(x => x.p).FirstOrDefault(p => p.Inf.Equals(inf, StringComparison.OrdinalIgnoreCase)
                                                          && p.Versione == VersioneDa(scelto.DriverVersion));
    }, null);

    /// <summary>Gli ID di hardware (e compatibilita') della periferica.</summary>
    public List<string> IdHardware(string id) => ConDispositivo(id, (set, dev) =>
    {
        // Reads HardwareID, then CompatibleIDs, each NUL-separated UTF-16 text. A missing property
        // is skipped, so the list may hold both, one or neither, in that order.
        var ids = new List<string>();
        foreach (var prop in new[] { 1 /* HardwareID */, 2 /* CompatibleIDs */ })
        {
            // The call without a buffer only learns the size.
            SetupDiGetDeviceRegistryPropertyW(set, ref dev, prop, out _, null, 0, out int sz);
            if (sz <= 0) continue;
            var bytes = new byte[sz];
            if (!SetupDiGetDeviceRegistryPropertyW(set, ref dev, prop, out _, bytes, bytes.Length, out _)) continue;
            ids.AddRange(System.Text.Encoding.Unicode.GetString(bytes).Split('\0').Select(x => x.Trim()).Where(x => x.Length > 0));
        }
        return ids;
    }, new List<string>());

    /// <summary>
    /// Rebuilds the compatible list in a fresh set, finds the entry with scelto's inf and version,
    /// and installs that raw struct. Returns 0 on success. A failed install gives the Win32 error,
    /// or -1 if none is set. A package no longer listed gives 2, and a device that can't be opened
    /// gives -1.
    /// </summary>
    public int Installa(string id, PacchettoDriver scelto, out bool serveRiavvio)
    {
        // The lambda can't assign the out parameter, so it sets this local, which is copied out
        // afterwards.
        bool riavvio = false;
        int r = ConDispositivo(id, (set, dev) =>
        {
            foreach (var (drv, p) in Elenco(set, dev))
            {
                if (!p.Inf.Equals(scelto.Inf, StringComparison.OrdinalIgnoreCase) || p.Versione != scelto.Versione) continue;
                // The foreach variable can't be passed by ref, so a local copy is passed instead.
                var d = drv;
                if (DiInstallDevice(IntPtr.Zero, set, ref dev, ref d, 0, out bool reb))
                { riavvio = reb; return 0; }
                // Read right after the failing call, before another P/Invoke can overwrite the
                // last error.
                int er = Marshal.GetLastWin32Error();
                return er != 0 ? er : -1;
            }
            return 2;   // non piu' nell'elenco
        }, -1);
        serveRiavvio = riavvio;
        return r;
    }

    /// <summary>
    /// Counts WMI signed-driver entries whose InfName equals the installed inf. Trova uses the
    /// count to see whether rolling back would touch other devices too; null means unknown.
    /// </summary>
    public int? QuantiConLoStessoDriver(string id)
    {
        try
        {
            string minf = Attuale(id)?.Inf ?? "";
            // The name is spliced into the WQL text, so names with a quote or backslash are
            // refused rather than escaped.
            if (minf.Length == 0 || minf.IndexOfAny(new[] { '\'', '\\' }) >= 0) return null;
            using var s = new System.Management.ManagementObjectSearcher("SELECT DeviceID FROM Win32_PnPSignedDriver WHERE InfName = '" + minf + "'");
            int n = 0;
            // Each object is disposed as soon as it is counted.
            foreach (System.Management.ManagementObject o in s.Get())
            using (o) n++;
            return n;
        }
        catch (Exception ex) { Log.Warn("driver-precedente", "stesso driver: " + ex.Message); return null; }
    }

    /// <summary>
    /// Gives the ConfigManagerErrorCode of the first matching device, or 0 when WMI returns null
    /// for it. No match or a failed query gives -1. For WQL, backslashes are doubled and quotes are
    /// backslash-escaped.
    /// </summary>
    public int Codice(string id)
    {
        try
        {
            using var s = new System.Management.ManagementObjectSearcher(
                "SELECT ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPDeviceID = '" + id.Replace("\\", "\\\\").Replace("'", "\\'") + "'");
            foreach (System.Management.ManagementObject o in s.Get())
            using (o) return Convert.ToInt32(o["ConfigManagerErrorCode"] ?? 0);
        }
        catch (Exception ex) { Log.Warn("driver-precedente", "codice: " + ex.Message); }
        return -1;
    }
}

/// <summary>
/// A property bag: numeric fields start at -1, texts empty, lists empty, optional facts null, and
/// Letti true.
/// </summary>
public sealed class FattiReteLenta
{
    public bool SuWifi { get; set; }
    public bool Vpn { get; set; }
    public string Scheda { get; set; } = "";
    public long CollegamentoMbps { get; set; } = -1;
    public string Gateway { get; set; } = "";
    public IList<int?> Router { get; set; } = new List<int?>();
    public IList<int?> Internet { get; set; } = new List<int?>();
    public double TrafficoArrivoMbps { get; set; } = -1;
    public IList<SchedaConProblema> SchedeConProblemi { get; set; } = new List<SchedaConProblema>();
    public string DriverVersione { get; set; } = "";
    public double? ScaricaMbps { get; set; }
    public DateTime? DriverData { get; set; }
    public FattiWifi? Wifi { get; set; }
    public FattiDns? Dns { get; set; }
    public bool Letti { get; set; } = true;
}

public sealed class BuildColpita
{
    /// <summary>
    /// Maps to the JSON keys build, daUbr and aUbr.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("build")] public int Build { get; set; }

    /// <summary>La prima revisione colpita della build; AUbr, se positivo, e' la prima che non lo e' piu'.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("daUbr")] public int DaUbr { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("aUbr")] public int AUbr { get; set; }

    /// <summary>
    /// A half-open range on the revision. With Build 19045, DaUbr 100 and AUbr 200, revisions 100
    /// to 199 match and 200 doesn't. An AUbr of 0 or less leaves the range open-ended.
    /// </summary>
    public bool Contiene(int build, int ubr)
        => build == Build && ubr >= DaUbr && (AUbr <= 0 || ubr < AUbr);
}
