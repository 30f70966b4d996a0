namespace BraleTra.Services;

using System.IO;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using BraleTra.Helpers;

/// <summary>
/// Apre un'immagine .vhdx come se fosse un disco, così Windows sa leggere dentro.
///
/// Lo facciamo tramite le API di Windows (virtdisk.dll): il file si apre e si collega in sola
/// lettura, senza lettera di unità se non la si chiede. <see cref="Dispose"/> toglie le lettere
/// date e scollega il disco.
/// </summary>
public sealed class ImmagineAperta : IDisposable
{
    SafeFileHandle? _disco;

    // ── Interop con le API di Windows ──────────────────────────────────────────────

    // Le contengono tutte virtdisk.dll e kernel32.dll.

    const uint ATTACH_VIRTUAL_DISK_FLAG_READ_ONLY = 1;
    /// <summary>
    /// Without this flag Windows would mount the volumes under new drive letters automatically.
    /// </summary>
    const uint ATTACH_VIRTUAL_DISK_FLAG_NO_DRIVE_LETTER = 2;
    const uint DETACH_VIRTUAL_DISK_FLAG_NONE = 0;

    /// <summary>
    /// Field order and sizes must match the native struct exactly; the layout is passed as-is by
    /// ref.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct VirtualStorageType
    {
        public uint DeviceId;
        public Guid VendorId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct OpenParameters2
    {
        public int Version;
        /// <summary>
        /// Zero means the disk is really opened, not just queried for information.
        /// </summary>
        public int GetInfoOnly;          // 0: apre davvero
        public int ReadOnly;
        public Guid ResiliencyGuid;      // Zero: niente resilienza
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AttachParameters
    {
        /// <summary>
        /// Version 1 of the attach parameters holds only the Reserved field.
        /// </summary>
        public int Version;              // 1: niente Reserved
        public uint Reserved;
    }

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern int OpenVirtualDisk(
        ref VirtualStorageType tipo, string percorso, uint accesso, uint flag,
        ref OpenParameters2 parametri, out SafeFileHandle handle);

    [DllImport("virtdisk.dll")]
    private static extern int AttachVirtualDisk(
        SafeFileHandle handle, IntPtr sicurezza, uint flag, uint flagFornitore,
        ref AttachParameters parametri, IntPtr overlapped);

    [DllImport("virtdisk.dll")]
    private static extern int DetachVirtualDisk(SafeFileHandle handle, uint flag, uint flagFornitore);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetVolumeMountPoint(string puntoDiMontaggio, string nomeDelVolume);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool DeleteVolumeMountPoint(string puntoDiMontaggio);

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern int GetVirtualDiskPhysicalPath(SafeFileHandle handle, ref int dimensione, StringBuilder percorso);

    public List<string> Volumi { get; } = [];

    /// <summary>
    /// Il volume dell'immagine che contiene Windows, o stringa vuota.
    /// </summary>
    public string VolumeDiWindows { get; private set; } = "";

    public string Vhdx { get; private set; } = "";

    readonly List<string> _lettereDate = [];

    ImmagineAperta() { }

    /// <summary>
    /// Il .vhdx più grande della cartella di backup più recente lì sotto, o <c>null</c>.
    /// </summary>
    public static string? UltimoVhdx(string destinazione)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(destinazione)) return null;

            // Trailing separators are trimmed first, so a destination of "E:\" or "E:" both give
            // "E:\WindowsImageBackup".
            string radice = Path.Combine(destinazione.TrimEnd('\\', '/')
                                         + Path.DirectorySeparatorChar, "WindowsImageBackup");
            if (!Directory.Exists(radice)) return null;

            // Prima il PC che ha sulla destinazione (la propria cartella, col suo nome), e soltanto in mancanza di quella tutte le altre: su un filo di rete
            // condiviso fra più PC potrebbe esserci un'immagine che non è la nostra.
            string nostra = Path.Combine(radice, Environment.MachineName);
            IEnumerable<string> macchine = Directory.Exists(nostra)
                ? [nostra]
                : Directory.EnumerateDirectories(radice);

            // Backup folders are sorted newest first by last-write time. A machine folder that
            // cannot be listed adds nothing instead of aborting the search.
            foreach (string cartella in macchine.SelectMany(d =>
            {
                try { return Directory.EnumerateDirectories(d, "Backup *"); }
                catch { return []; }
            }).OrderByDescending(Directory.GetLastWriteTimeUtc).ToList())
            {
                // Within a backup folder the largest .vhdx is chosen. A backup folder with no
                // .vhdx is skipped for the next older one.
                var v = new DirectoryInfo(cartella).EnumerateFiles("*.vhdx")
                                                   .OrderByDescending(f => f.Length).FirstOrDefault();
                if (v is not null) return v.FullName;
            }
            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Restituisce un oggetto <see cref="ImmagineAperta"/> aperto e montato, o <c>null</c> se l'apertura non è riuscita (la ragione del
    /// fallimento finisce in <paramref name="perche"/>). Il chiamante deve chiamare <see cref="Dispose"/> quando ha finito (l'oggetto è
    /// <see cref="IDisposable"/>; di norma lo si usa con <c>using</c>).
    /// </summary>
    public static ImmagineAperta? Apri(string vhdx, bool conLettera, out string perche)
    {
        perche = "";
        var img = new ImmagineAperta { Vhdx = vhdx };

        // Un disco virtuale VHDX (VIRTUAL_STORAGE_TYPE_DEVICE_VHDX).
        var tipo = new VirtualStorageType { DeviceId = 3, VendorId = new Guid("EC984AEC-A0F9-47e9-901F-71415A66345B") };
        // The disk is opened read-only from the start, not just attached read-only.
        var apri = new OpenParameters2 { Version = 2, ReadOnly = 1 };
        // Access mask and flags are 0 because version 2 parameters require it.
        int esito = OpenVirtualDisk(ref tipo, vhdx, 0, 0, ref apri, out img._disco);
        if (esito != 0)
        {
            perche = Loc.T("Windows non riesce ad aprire il file dell'immagine (errore {0}).", "Windows cannot open the image file (error {0}).", esito);
            // Dispose copes with a null or invalid handle, so a half-opened object can always be
            // cleaned up here.
            img.Dispose();
            return null;
        }

        // Niente scrittura anche per i programmi che hanno l'accesso in scrittura sull'immagine.
        var attacco = new AttachParameters { Version = 1 };
        uint attFlags = ATTACH_VIRTUAL_DISK_FLAG_READ_ONLY
                      | (conLettera ? 0u : ATTACH_VIRTUAL_DISK_FLAG_NO_DRIVE_LETTER);
        // A custom security descriptor is only used when drive letters are assigned. If it cannot
        // be built, the disk is attached with the default one.
        byte[]? descrittore = conLettera ? DescrittoreSoloLettura() : null;

        // The descriptor buffer is pinned only for the duration of the native call, so the GC
        // cannot move it while the pointer is in use.
        GCHandle fissato = descrittore is null ? default : GCHandle.Alloc(descrittore, GCHandleType.Pinned);
        try
        {
            esito = AttachVirtualDisk(img._disco,
                                      descrittore is null ? IntPtr.Zero : fissato.AddrOfPinnedObject(),
                                      attFlags, 0, ref attacco, IntPtr.Zero);
        }
        finally
        {
            if (descrittore is not null) fissato.Free();
        }

        if (esito != 0)
        {
            perche = Loc.T("Windows non riesce ad aprire l'immagine come disco (errore {0}).", "Windows cannot open the image as a drive (error {0}).", esito);
            img.Dispose();
            return null;
        }

        int numero = NumeroDelDisco(img._disco);
        // Volumes can appear some time after the attach. This polls up to 40 × 250 ms, about 10 s,
        // and stops as soon as one is found.
        for (int tent = 0; tent < 40 && img.Volumi.Count == 0; tent++)
        {
            img.LeggiVolumi(numero, conLettera);
            if (img.Volumi.Count == 0) Thread.Sleep(250);
        }

        if (conLettera) img.DaiLeLettere();

        // Windows is identified by the presence of its SYSTEM registry hive. If no volume has one,
        // the result is "".
        img.VolumeDiWindows = img.Volumi.FirstOrDefault(v =>
            File.Exists(Path.Combine(v, "Windows", "System32", "config", "SYSTEM"))) ?? "";

        return img;
    }

    /// <summary>
    /// "" se i controlli sull'immagine vanno avanti, altrimenti il motivo in piano.
    ///
    /// Apre l'immagine in sola lettura e legge per intero il registro di Windows al suo interno.
    /// </summary>
    public static string Controlla(string vhdx, out long byteLetti)
    {
        byteLetti = 0;
        if (string.IsNullOrWhiteSpace(vhdx) || !File.Exists(vhdx))
            return Loc.T("Sulla destinazione non c'è il file dell'immagine.", "The image file is not on the destination.");

        // This opens with no drive letter: the check reads through the \\?\Volume path and leaves
        // no letters behind.
        using var img = Apri(vhdx, conLettera: false, out string perche);
        if (img is null) return perche;
        if (img.VolumeDiWindows.Length == 0)
            return Loc.T("L'immagine si apre, ma dentro non si trova Windows.", "The image opens, but Windows cannot be found inside it.");

        try
        {
            // Reads in 1 MiB chunks. Reading the whole hive proves the data inside the image can
            // actually be read, not just that the file exists.
            byte[] buf = new byte[1 << 20];
            using var f = new FileStream(Path.Combine(img.VolumeDiWindows, "Windows", "System32", "config", "SYSTEM"),
                                         FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            int letti;
            while ((letti = f.Read(buf, 0, buf.Length)) > 0) byteLetti += letti;
            return byteLetti > 0
                ? ""
                : Loc.T("L'immagine si apre, ma il registro di Windows al suo interno è vuoto.", "The image opens, but the Windows registry inside it is empty.");
        }
        catch (Exception ex)
        {
            return Loc.T("L'immagine si apre, ma un file di Windows al suo interno non si legge: {0}", "The image opens, but a Windows file inside it cannot be read: {0}", MessaggioDiErrore.Motivo("immagine", "lettura del registro dentro l'immagine", ex));
        }
    }

    /// <summary>
    /// Dà a ciascuno dei volumi trovati senza lettera una lettera libera, dalla D in poi.
    /// </summary>
    void DaiLeLettere()
    {
        var occupate = new HashSet<char>(OccupateOra());
        for (int i = 0; i < Volumi.Count; i++)
        {
            // Only GUID volume paths lack a letter; volumes that already have a letter are left
            // alone.
            if (!Volumi[i].StartsWith(@"\\?\", StringComparison.Ordinal)) continue;

            var libera = LetteraLibera(occupate);
            if (libera is null) break;

            string puntoDiMontaggio = libera.Value + @":\";
            // SetVolumeMountPoint requires a trailing backslash on the volume name.
            if (SetVolumeMountPoint(puntoDiMontaggio, Volumi[i].EndsWith('\\') ? Volumi[i] : Volumi[i] + @"\"))
            {
                occupate.Add(libera.Value);
                // The letter is recorded as soon as the mount succeeds, so Dispose removes it even
                // if the new path is not yet reachable.
                _lettereDate.Add(puntoDiMontaggio);
                // The path is only switched to the letter once the letter actually resolves;
                // otherwise the GUID path is kept.
                if (Directory.Exists(puntoDiMontaggio))
                    Volumi[i] = puntoDiMontaggio;
            }
        }
    }

    /// <summary>
    /// Il SDDL del descrittore di sicurezza con cui si attacca l'immagine: tutto a SISTEMA e
    /// Amministratori, lettura ed esecuzione all'utente.
    /// </summary>
    public static string SddlSoloLettura(string sidUtente)
        => "O:BAG:BAD:"                      // proprietario e gruppo: Amministratori; poi la DACL
         + "(A;;GA;;;SY)"                    // SISTEMA: tutto
         + "(A;;GA;;;BA)"                    // Amministratori: tutto
         + $"(A;;GRGX;;;{sidUtente})";       // solo l'utente: lettura ed esecuzione

    /// <summary>Il descrittore costruito da <see cref="SddlSoloLettura"/>, o <c>null</c> se non riusciamo a ricavarlo (il chiamante ripiega sull'apertura normale).</summary>
    static byte[]? DescrittoreSoloLettura()
    {
        try
        {
            // If there is no user SID, null is returned and the caller falls back to the normal
            // attach.
            string? sid = WindowsIdentity.GetCurrent().User?.Value;
            if (string.IsNullOrEmpty(sid)) return null;
            var rsd = new RawSecurityDescriptor(SddlSoloLettura(sid));
            byte[] bytes = new byte[rsd.BinaryLength];
            rsd.GetBinaryForm(bytes, 0);
            return bytes;
        }
        catch { return null; }
    }

    /// <summary>
    /// Letters A–C are never handed out. Returns null when D–Z are all taken. Comparison ignores
    /// case.
    /// </summary>
    public static char? LetteraLibera(IEnumerable<char> occupate)
    {
        var occ = new HashSet<char>(occupate.Select(char.ToUpperInvariant));
        for (char c = 'D'; c <= 'Z'; c++)
            if (!occ.Contains(c)) return c;
        return null;
    }

    /// <summary>
    /// Le lettere già occupate, da `GetLogicalDrives`: nessun processo esterno.
    /// </summary>
    static IEnumerable<char> OccupateOra()
    {
        var lettere = new List<char>();
        try
        {
            lettere.AddRange(Environment.GetLogicalDrives().Where(d => d.Length > 0).Select(d => char.ToUpperInvariant(d[0])));
        }
        catch { }
        // Anche quelle di rete ricordate nel profilo.
        try
        {
            // Persistent network mappings may not be connected right now, so GetLogicalDrives
            // would miss them. Reusing their letter would clash when they reconnect.
            using var chiave = Registry.CurrentUser.OpenSubKey(@"Network");
            if (chiave is not null)
                lettere.AddRange(chiave.GetSubKeyNames().Where(n => n.Length == 1).Select(n => char.ToUpperInvariant(n[0])));
        }
        catch { }
        return lettere;
    }

    /// <summary>
    /// Il numero del disco fisico a cui Windows ha collegato l'immagine (<c>\\.\PhysicalDriveN</c>),
    /// o -1: è il DiskNumber che MSFT_Partition si aspetta.
    /// </summary>
    static int NumeroDelDisco(SafeFileHandle h)
    {
        // The size is in bytes: 520 = 260 UTF-16 characters, which matches the StringBuilder
        // capacity.
        int dimensione = 520;
        var sb = new StringBuilder(260);
        if (GetVirtualDiskPhysicalPath(h, ref dimensione, sb) != 0) return -1;
        string percorso = sb.ToString();
        int i = percorso.Length;
        while (i > 0 && char.IsDigit(percorso[i - 1])) i--;
        return int.TryParse(percorso[i..], out int n) ? n : -1;
    }

    void LeggiVolumi(int numero, bool conLettera)
    {
        Volumi.Clear();
        if (numero < 0) return;
        try
        {
            using var q = new System.Management.ManagementObjectSearcher(
                "root\\Microsoft\\Windows\\Storage",
                $"SELECT AccessPaths FROM MSFT_Partition WHERE DiskNumber = {numero}");
            foreach (System.Management.ManagementObject p in q.Get())
            {
                string[]? percorsi = p["AccessPaths"] as string[];
                if (percorsi is null || percorsi.Length == 0) continue;

                string? lettera = percorsi.FirstOrDefault(v => v.Length == 3 && v[1] == ':');
                string? volume = percorsi.FirstOrDefault(v => v.StartsWith(@"\\?\Volume", StringComparison.OrdinalIgnoreCase));
                // With letters requested the drive letter is preferred; without them the GUID path
                // is preferred, so the result does not depend on letters that may not exist.
                string? voce = conLettera ? (lettera ?? volume) : (volume ?? lettera);
                if (voce is not null && Directory.Exists(voce)) Volumi.Add(voce);
            }
        }
        catch { }
    }

    public void Dispose()
    {
        // Letters are removed before the detach, while the volumes still exist.
        foreach (string punto in _lettereDate)
        {
            try { DeleteVolumeMountPoint(punto); } catch { }
        }
        _lettereDate.Clear();

        try
        {
            if (_disco is not null && !_disco.IsInvalid)
                DetachVirtualDisk(_disco, DETACH_VIRTUAL_DISK_FLAG_NONE, 0);
        }
        catch { }

        // The handle is disposed and set to null, so calling Dispose a second time does nothing.
        _disco?.Dispose();
        _disco = null;
    }
}

/// <summary>
/// Le immagini di Windows sulla destinazione: l'ultima riuscita e su quale disco, l'ultimo
/// tentativo fallito e se è fallito per mancanza di spazio.
/// </summary>
public sealed class ImmagineDiWindows
{
    public DateTime? UltimaRiuscita { get; set; }
    public DateTime? UltimoFallito { get; set; }
    public bool FallitoPerSpazio { get; set; }
    public string Disco { get; set; } = "";
    public string DiscoFallito { get; set; } = "";

    public bool CeQualcosa => UltimaRiuscita.HasValue || UltimoFallito.HasValue;
    /// <summary>
    /// True only if the latest failure is more recent than the latest success, or if there has
    /// never been a success.
    /// </summary>
    public bool UltimaNonRiuscita => UltimoFallito.HasValue && (!UltimaRiuscita.HasValue || UltimoFallito.Value > UltimaRiuscita.Value);

    public string FraseBreve()
    {
        if (!UltimaRiuscita.HasValue) return "";
        string quando = UltimaRiuscita.Value.ToString(Loc.FormatoData("dd/MM"), Loc.CulturaDelleDate);
        return Disco.Length > 0
            ? Loc.T("Immagine di Windows del {0} su {1}", "Windows image from {0} on {1}", quando, Disco)
            : Loc.T("Immagine di Windows del {0}", "Windows image from {0}", quando);
    }

    public string NotaFallita()
    {
        if (!UltimaNonRiuscita) return "";
        var quando = UltimoFallito!.Value;
        string laData = Loc.T("del {0} alle {1}", "on {0} at {1}", quando.ToString(Loc.FormatoData("dd/MM"), Loc.CulturaDelleDate), quando.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate));
        if (!FallitoPerSpazio) return Loc.T("L'ultima immagine di Windows, {0}, non è riuscita.", "The last Windows image, {0}, did not succeed.", laData);
        return DiscoFallito.Length > 0
            ? Loc.T("L'ultima immagine di Windows, {0}, non è riuscita: spazio insufficiente su {1}.", "The last Windows image, {0}, did not succeed: not enough space on {1}.", laData, DiscoFallito)
            : Loc.T("L'ultima immagine di Windows, {0}, non è riuscita: spazio insufficiente sulla destinazione.", "The last Windows image, {0}, did not succeed: not enough space on the destination.", laData);
    }
}
