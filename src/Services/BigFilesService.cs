/*
 * Finds the largest files under a folder and groups of byte-identical duplicates, then offers
 * checks to run on a found group before any of its copies are trashed. Scan takes entries either
 * from a disk index (DallIndice) or from a lazy folder walk, and keeps a bounded list of the
 * biggest files. It filters duplicate candidates by size and by excluded locations, drops files
 * with more than one name, then splits same-size groups first by a head-and-tail SHA-256 and then
 * by a full-content SHA-256. FiltraCancellabili, FileAncoraComeAllaRicerca and
 * RicontrollaLaCopiaCheResta work on a DuplicateGroup from Scan to decide which requested paths
 * may still go. The delegate properties and the static switch let the sources of temporary
 * folders, installed-program folders and the index be replaced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using BraleTra.Helpers;
using BraleTra.Services.Indice;

namespace BraleTra.Services;

public sealed class BigFilesService
{
    /// <summary>
    /// 100 × 1024 = 102400 bytes. Smaller files are never duplicate candidates, but they still
    /// compete for the largest-files list.
    /// </summary>
    public const long SogliaDoppioniPredefinita = 100L * 1024;

    // Quanti gruppi di doppioni mostrare al massimo.
    public const int MaxGruppiMostrati = 200;

    /// <summary>
    /// ImprontaParziale hashes this many bytes from the head of a file and, for long files, the
    /// same amount from the tail.
    /// </summary>
    private const int TestaCodaBytes = 64 * 1024;

    // Il passo di AGGIORNAMENTO del conteggio dei file: ogni quanti file
    // percorsi.
    private const int PassoAvanzamento = 2000;

    /// <summary>
    /// Together with Offline, these attribute bits make SoloOnline true, so the file is skipped
    /// during listing and confirmation.
    /// </summary>
    private const FileAttributes RichiamoAllApertura = (FileAttributes)0x40000;
    private const FileAttributes RichiamoAllaLettura = (FileAttributes)0x400000;

    /// <summary>
    /// The lambda reads the static TemporaneeDiSerie on each call, so reassigning that static later
    /// still affects existing instances.
    /// </summary>
    internal Func<IEnumerable<string>> CartelleTemporanee { get; set; } = () => TemporaneeDiSerie();

    /// <summary>
    /// By default this returns the raw InstallLocation values from the registry;
    /// CartelleDeiProgrammiValide normalises and filters them.
    /// </summary>
    internal Func<IEnumerable<string>> ProgrammiInstallati { get; set; } = CartelleDichiarateNelRegistro;

    /// <summary>
    /// When false, DallIndice returns null and Scan always walks the folders.
    /// </summary>
    internal static bool UsaIndiceDelDisco = true;

    internal static Func<IEnumerable<string>> TemporaneeDiSerie { get; set; } = CartelleTemporaneeVere;

    /// <summary>
    /// Mail store extensions, matched case-insensitively by DiPosta; files with these extensions
    /// are never duplicate candidates.
    /// </summary>
    private static readonly HashSet<string> EstensioniPosta = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pst", ".ost", ".nst", ".olm", ".msf", ".mbox", ".mbx", ".dbx", ".edb",
    };

    /// <summary>
    /// Computed once when the type is first used, as the parent of the ApplicationData folder, or
    /// "" when it cannot be read. With "", DiUnProgramma(file) is false for every file.
    /// </summary>
    private static readonly string CartellaAppData = TrovaAppData();

    /// <summary>
    /// Mutable on purpose: Conferma overwrites Size and LastWrite with what is on disk now.
    /// </summary>
    private sealed class Voce
    {
        public long Size;
        public DateTime LastWrite;
        public string Path = "";
    }

    /// <summary>
    /// Matches the output structure of GetFileInformationByHandle. Pack = 4 places the 64-bit time
    /// fields right after the 4-byte attributes, as that structure requires.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct InfoFile
    {
        public uint Attributi;
        public long Creato;
        public long Letto;
        public long Scritto;
        public uint NumeroVolume;
        public uint DimensioneAlta;
        public uint DimensioneBassa;
        /// <summary>
        /// The file's link count; it is the only field NumeroDiNomi reads.
        /// </summary>
        public uint NumeroDiNomi;
        public uint IndiceAlto;
        public uint IndiceBasso;
    }

    /// <summary>
    /// Returns false on failure, which NumeroDiNomi turns into 2.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(
        SafeFileHandle h, out InfoFile info);

    /// <param name="escludiCartelleDiProgrammazione">Togli dalla ricerca
    /// dei doppioni le cartelle di programmazione. È su per impostazione.</param>
    public BigFilesResult Scan(string root, long minDuplicateBytes = SogliaDoppioniPredefinita,
                               int largestCount = 20, CancellationToken ct = default,
                               IProgress<ScanProgress>? progress = null,
                               bool escludiCartelleDiProgrammazione = true)
    {
        var result = new BigFilesResult();
        // A blank or missing root yields an empty result with zero counts.
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            return result;
        // Clamps both values to at least 1, so a zero or negative argument still keeps one largest
        // file and a positive size threshold.
        if (largestCount < 1) largestCount = 1;
        if (minDuplicateBytes < 1) minDuplicateBytes = 1;

        // Una sola passata, ma i nomi da tenere sono due: i file più grandi
        // non dipendono dalla soglia, i candidati doppioni sì.
        var big = new List<Voce>();
        // Collects files at or above the threshold that pass every exclusion; only these are ever
        // hashed.
        var candidati = new List<Voce>();
        var filesScanned = 0;

        // A null result means the index is disabled or could not be read. visti is the index's
        // count of all files it went over, which can exceed the entries returned.
        var dallIndice = DallIndice(root, minDuplicateBytes, largestCount, ct, out int visti);
        // Both folder lists are built once per scan, before the loop, and are reused for every
        // file.
        var programmi = CartelleDeiProgrammi();
        var temporanee = LeCartelleTemporanee();

        // PercorriLeCartelle is lazy, so files are read from disk as the loop advances and
        // cancellation is checked inside it.
        foreach (var file in dallIndice ?? PercorriLeCartelle(root, ct))
        {
            var path = file.Path;
            var pesa = file.Size;
            filesScanned++;
            // Reports every 2000 entries; the group counters are 0 because content comparison has
            // not started.
            if (filesScanned % PassoAvanzamento == 0 && progress is not null)
                progress.Report(new ScanProgress(filesScanned, 0, 0));
            big.Add(file);
            // Bounds memory: once the list exceeds four times largestCount, it is sorted and cut
            // back to largestCount. With largestCount 20, it is trimmed at 81 entries down to 20,
            // then again after 61 more additions.
            if (big.Count > largestCount * 4) big = InOrdine(big).Take(largestCount).ToList();
            // The size test comes after adding to big, so small files can still rank among the
            // largest.
            if (pesa < minDuplicateBytes) continue;
            if (SafetyGuard.IsProtectedFile(path)) continue;
            if (escludiCartelleDiProgrammazione && CartelleDiProgrammazione.Contiene(path)) continue;
            // Excludes files under the AppData parent but outside temp, mail stores, files inside
            // installed-program folders and files inside temporary folders.
            if (DiUnProgramma(path) || DiPosta(path) ||
                StaInUnProgrammaInstallato(path, programmi) || Temporaneo(path, temporanee))
                continue;
            candidati.Add(file);
        }

        // Index entries can be stale, so they are re-read from disk before being trusted.
        if (dallIndice is not null)
        {
            // The index returns only files above its threshold, so its own count of files seen is
            // used when it is higher.
            filesScanned = Math.Max(filesScanned, visti);
            progress?.Report(new ScanProgress(filesScanned, 0, 0));
            // Keeps up to three times largestCount in order, so entries that fail Conferma can be
            // replaced by the next ones. Conferma also refreshes their sizes and times.
            big = InOrdine(big).Take(largestCount * 3).Where(Conferma).ToList();
            // Sizes held by a single candidate are dropped first, so Conferma touches only
            // possible pairs. ToList forces the grouping to finish before confirming. Confirmation
            // can change sizes, which is why the regrouping below runs again.
            candidati = candidati
                .GroupBy(v => v.Size)
                .Where(g => g.Count() >= 2)
                .SelectMany(g => g)
                .ToList()
                .Where(Conferma)
                .ToList();
        }

        result.FilesScanned = filesScanned;
        // Final order is size descending, then path, trimmed to largestCount.
        result.Largest = InOrdine(big).Take(largestCount)
            .Select(v => new BigFileItem { FullPath = v.Path, SizeBytes = v.Size, LastWrite = v.LastWrite })
            .ToList();

        // Each size group loses files that NumeroDiNomi reports with more than one name, or fails
        // to read (2). A group is kept only if two files remain. For example, three 5 MB files
        // where one has two names leave a group of two.
        var pariDimensione = candidati
            .GroupBy(v => v.Size)
            .Where(g => g.Count() >= 2)
            .Select(g => g.Where(v => NumeroDiNomi(v.Path) <= 1).ToList())
            .Where(g => g.Count >= 2)
            .ToList();

        var gruppi = new List<DuplicateGroup>();
        var fatti = 0;
        var nonLetti = 0;

        // Counts failed reads: a null fingerprint increments nonLetti and RaggruppaPerImpronta
        // then leaves that file out.
        string? Conta(string? impronta)
        {
            if (impronta is null) nonLetti++;
            return impronta;
        }

        // Times only the content comparison, for the log line.
        var sw = Stopwatch.StartNew();
        foreach (var stessaDimensione in pariDimensione)
        {
            // Cancellation is checked once per size group here, and again inside each hash.
            ct.ThrowIfCancellationRequested();
            fatti++;
            progress?.Report(new ScanProgress(filesScanned, fatti, pariDimensione.Count));
            // Two stages: the partial fingerprint splits each size group, and only subgroups with
            // at least two matching files are read in full. Each full-hash match of two or more
            // becomes one group.
            foreach (var parziale in RaggruppaPerImpronta(stessaDimensione, v => Conta(ImprontaParziale(v.Path, ct))))
            {
                foreach (var completa in RaggruppaPerImpronta(parziale.Value, v => Conta(ImprontaCompleta(v.Path, ct))))
                {
                    // Componi fixes the file order. The full hash is stored so that
                    // RicontrollaLaCopiaCheResta can compare the copies left behind against it
                    // later.
                    var gruppo = Componi(completa.Value);
                    gruppo.Impronta = completa.Key;
                    gruppi.Add(gruppo);
                }
            }
        }

        Log.Info("doppioni", string.Create(CultureInfo.InvariantCulture,
            $"'{root}': {candidati.Count} candidati, {pariDimensione.Count} gruppi di pari dimensione, {gruppi.Count} gruppi identici, {nonLetti} letture non riuscite, contenuti confrontati in {sw.ElapsedMilliseconds} ms"));

        // GroupsFound and WastedBytesTotal cover every group found, while Groups keeps only the
        // 200 with the most wasted bytes.
        result.GroupsFound = gruppi.Count;
        result.WastedBytesTotal = gruppi.Sum(g => g.WastedBytes);
        result.Groups = gruppi.OrderByDescending(g => g.WastedBytes).Take(MaxGruppiMostrati).ToList();
        return result;
    }

    /// <summary>
    /// Ties on size are broken by case-insensitive path, so the order is the same on every run.
    /// </summary>
    private static IOrderedEnumerable<Voce> InOrdine(IEnumerable<Voce> voci)
        => voci.OrderByDescending(v => v.Size).ThenBy(v => v.Path, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Walks the tree through DirectorySize.EnumerateFilesSafe, passing SaltaCartella. Files
    /// flagged by SoloOnline are skipped, as are files whose information cannot be read.
    /// </summary>
    private static IEnumerable<Voce> PercorriLeCartelle(string root, CancellationToken ct)
    {
        foreach (var path in DirectorySize.EnumerateFilesSafe(root, ct, SaltaCartella))
        {
            long size;
            DateTime lastWrite;
            try
            {
                var info = new FileInfo(path);
                if (SoloOnline(info.Attributes)) continue;
                size = info.Length;
                lastWrite = info.LastWriteTime;
            }
            catch { continue; }
            yield return new Voce { Path = path, Size = size, LastWrite = lastWrite };
        }
    }

    private static List<Voce>? DallIndice(string root, long minDuplicateBytes, int largestCount,
                                          CancellationToken ct, out int visti)
    {
        visti = 0;
        // Returning null makes Scan fall back to walking the folders.
        if (!UsaIndiceDelDisco) return null;

        var sw = Stopwatch.StartNew();
        // The index threshold is capped at 1 MiB. A 100 KiB threshold stays 100 KiB, while a 10
        // MiB threshold becomes 1 MiB, so files between 1 and 10 MiB still reach the largest-files
        // list. Files below this cap never do.
        var soglia = Math.Min(minDuplicateBytes, 1024L * 1024);
        var letti = IndiceDeiDischi.File(root, soglia, SaltaCartella, ct);
        // If too few files come back to fill the largest list, the index is queried again with
        // threshold 0.
        if (letti.HasValue && letti.Value.Item1.Count < largestCount && soglia > 0)
            letti = IndiceDeiDischi.File(root, 0, SaltaCartella, ct);
        // A null result means the index could not answer; Scan then walks the folders.
        if (!letti.HasValue) return null;

        // Item2 is how many files the index went over, not how many it returned.
        visti = letti.Value.Item2;
        var voci = new List<Voce>(letti.Value.Item1.Count);
        foreach (var f in letti.Value.Item1)
        {
            // Entries without HaCollegamento are taken from the index as they are, with the UTC
            // time converted to local time to match FileInfo.LastWriteTime. Entries with
            // HaCollegamento get their size and time from disk, and are dropped if missing,
            // flagged by SoloOnline, or unreadable.
            if (!f.HaCollegamento)
            {
                voci.Add(new Voce { Path = f.Percorso, Size = f.Lunghezza, LastWrite = f.ModificatoUtc.ToLocalTime() });
                continue;
            }
            try
            {
                var info = new FileInfo(f.Percorso);
                if (!info.Exists || SoloOnline(info.Attributes)) continue;
                voci.Add(new Voce { Path = f.Percorso, Size = info.Length, LastWrite = info.LastWriteTime });
            }
            catch { }
        }

        Log.Info("space", string.Create(CultureInfo.InvariantCulture,
            $"File grandi e doppioni: '{root}' letta dall'indice in {sw.ElapsedMilliseconds} ms ({visti} file, {voci.Count} sopra la soglia)"));
        return voci;
    }

    /// <summary>
    /// Re-reads the file and updates the entry in place. It returns false when the file is missing,
    /// flagged by SoloOnline, or unreadable, which removes the entry from the caller's list.
    /// </summary>
    private static bool Conferma(Voce v)
    {
        try
        {
            var info = new FileInfo(v.Path);
            if (!info.Exists || SoloOnline(info.Attributes)) return false;
            v.Size = info.Length;
            v.LastWrite = info.LastWriteTime;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns the requested paths that belong to the group and are not protected, once each
    /// (ignoring case), in request order. If every file in the group would go, the group's first
    /// file (the one Componi sorted first) is kept back. For example, asking for all three files of
    /// a group returns two. Null inputs return an empty list.
    /// </summary>
    public static IReadOnlyList<string> FiltraCancellabili(
        DuplicateGroup group, IEnumerable<string> richiesti)
    {
        var fuori = new List<string>();
        if (group is null || richiesti is null) return fuori;
        var nel = new HashSet<string>(group.Files.Select(f => f.FullPath), StringComparer.OrdinalIgnoreCase);
        foreach (var p in richiesti)
        {
            if (string.IsNullOrWhiteSpace(p) || !nel.Contains(p)) continue;
            if (SafetyGuard.IsProtectedFile(p)) continue;
            if (fuori.Contains(p, StringComparer.OrdinalIgnoreCase)) continue;
            fuori.Add(p);
        }
        // The list holds only distinct group members, so reaching the group's size means every
        // copy was requested. The Count > 0 test avoids indexing an empty group.
        if (fuori.Count >= group.Files.Count && group.Files.Count > 0)
        {
            var tenere = group.Files[0].FullPath;
            fuori.RemoveAll(p => string.Equals(p, tenere, StringComparison.OrdinalIgnoreCase));
        }
        return fuori;
    }

    /// <summary>
    /// Before trashing, checks that at least one file being kept still has the group's size and
    /// full hash. If so, daCestinare is returned unchanged. Otherwise fermato is set and nothing is
    /// returned, so the whole group is left alone. An empty daCestinare returns empty with fermato
    /// false. A group without Impronta always stops.
    /// </summary>
    public static IReadOnlyList<string> RicontrollaLaCopiaCheResta(
        DuplicateGroup group,
        IReadOnlyList<string> daCestinare,
        Func<string, long> dimensione,
        Func<string, string?> impronta,
        out bool fermato)
    {
        fermato = false;
        if (group is null || daCestinare is null || daCestinare.Count == 0)
            return Array.Empty<string>();

        var gestito = new HashSet<string>(daCestinare, StringComparer.OrdinalIgnoreCase);
        var rimane = false;
        if (!string.IsNullOrEmpty(group.Impronta))
        {
            foreach (var f in group.Files)
            {
                // Only the copies that stay are checked; the ones being trashed cannot vouch for
                // the group.
                if (gestito.Contains(f.FullPath)) continue;
                long lunghezza = -1;
                // A throwing delegate counts as length -1, which never equals the group size.
                try { lunghezza = dimensione(f.FullPath); }
                catch { }
                // Size is compared first, so the costly full hash runs only on files of matching
                // length.
                if (lunghezza != group.SizeBytes) continue;
                string? adesso = null;
                // A failed hash stays null and does not match.
                try { adesso = impronta(f.FullPath); }
                catch { }
                if (string.Equals(adesso, group.Impronta, StringComparison.Ordinal))
                {
                    rimane = true;
                    break;
                }
            }
        }
        if (rimane) return daCestinare;

        // Nessuna copia che resta è identica: il gruppo si lascia stare.
        fermato = true;
        Log.Warn("doppioni", "gruppo lasciato stare: nessuna copia che resta e' ancora identica (" +
                             (group.Files.Count > 0 ? group.Files[0].Name : "") + ")");
        return Array.Empty<string>();
    }

    /// <summary>
    /// Keeps a path only if its current size equals the group size and, when the scan recorded a
    /// time, its modification time is within 2 seconds of that time. Every other path is counted in
    /// cambiati. With 10:00:00 recorded, 10:00:01.5 is kept and 10:00:03 is counted. A throwing
    /// delegate counts as changed.
    /// </summary>
    public static IReadOnlyList<string> FileAncoraComeAllaRicerca(
        DuplicateGroup group,
        IReadOnlyList<string> daCestinare,
        Func<string, long> dimensione,
        Func<string, DateTime?> dataModifica,
        out int cambiati)
    {
        cambiati = 0;
        var restanti = new List<string>();
        if (group is null || daCestinare is null) return restanti;

        foreach (var p in daCestinare)
        {
            var expected = group.Files.FirstOrDefault(x => string.Equals(x.FullPath, p, StringComparison.OrdinalIgnoreCase));
            long lunghezza = -1;
            try { lunghezza = dimensione(p); }
            catch { }
            var tenereFile = lunghezza == group.SizeBytes;
            // A path missing from the group, or with the default recorded time, is checked on size
            // only.
            if (tenereFile && expected is not null && expected.LastWrite != default)
            {
                DateTime? ultimaScrittura = null;
                try { ultimaScrittura = dataModifica(p); }
                catch { }
                tenereFile = ultimaScrittura.HasValue &&
                             Math.Abs((ultimaScrittura.Value - expected.LastWrite).TotalSeconds) <= 2;
            }
            if (tenereFile) restanti.Add(p);
            else cambiati++;
        }
        if (cambiati > 0)
            Log.Warn("doppioni", $"{cambiati} file da cestinare cambiati dopo la ricerca: lasciati stare");
        return restanti;
    }

    /// <summary>
    /// Local time, the same kind the scan stores in LastWrite; null when the file does not exist.
    /// </summary>
    public static DateTime? DataModificaAdesso(string path)
        => File.Exists(path) ? File.GetLastWriteTime(path) : null;

    /// <summary>
    /// -1 for a missing file, which never equals a group's size.
    /// </summary>
    public static long DimensioneAdesso(string path)
        => File.Exists(path) ? new FileInfo(path).Length : -1;

    /// <summary>
    /// The same full hash as the scan, without the length prefix of the partial fingerprint, so it
    /// compares directly with DuplicateGroup.Impronta.
    /// </summary>
    public static string? ImprontaAdesso(string path)
        => ImprontaCompleta(path, CancellationToken.None);

    /// <summary>
    /// True when any of the three attribute bits is set.
    /// </summary>
    internal static bool SoloOnline(FileAttributes a)
        => (a & FileAttributes.Offline) != 0 ||
           (a & RichiamoAllApertura) != 0 ||
           (a & RichiamoAllaLettura) != 0;

    /// <summary>
    /// Uses the AppData parent computed once at type load and the current temp path.
    /// </summary>
    internal static bool DiUnProgramma(string file)
        => DiUnProgramma(file, CartellaAppData, Path.GetTempPath());

    /// <summary>
    /// Normalises each folder with a trailing separator and drops unusable entries. Drive roots are
    /// also dropped, because a root such as "C:\" would prefix every file on the drive and exclude
    /// it all. Any failure is logged and yields no temporary folders.
    /// </summary>
    private IReadOnlyList<string> LeCartelleTemporanee()
    {
        try
        {
            var cartelle = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in CartelleTemporanee() ?? Enumerable.Empty<string>())
            {
                var cartella = ConIlSeparatore(t);
                if (cartella is null) continue;
                var radice = Path.GetPathRoot(cartella);
                if (!string.IsNullOrEmpty(radice) && cartella.Length > radice.Length)
                    cartelle.Add(cartella);
            }
            return cartelle.ToList();
        }
        catch (Exception ex)
        {
            Log.Warn("doppioni", "cartelle temporanee non lette: " + ex.Message);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Gathers the system temp path, Item1 of CleanupService.CartelleDellaPulizia, and TEMP/TMP
    /// from both the process and machine environments, with variables expanded. Each source is
    /// guarded separately, so one failure does not lose the others. Duplicates are removed later by
    /// the set in LeCartelleTemporanee.
    /// </summary>
    internal static IEnumerable<string> CartelleTemporaneeVere()
    {
        var cartelle = new List<string>();
        try { cartelle.Add(Path.GetTempPath()); }
        catch { }
        try { cartelle.Add(CleanupService.CartelleDellaPulizia().Item1); }
        catch { }
        foreach (var nome in new[] { "TEMP", "TMP" })
        {
            foreach (var target in new[] { EnvironmentVariableTarget.Process, EnvironmentVariableTarget.Machine })
            {
                try
                {
                    var valore = Environment.GetEnvironmentVariable(nome, target);
                    if (!string.IsNullOrWhiteSpace(valore))
                        cartelle.Add(Environment.ExpandEnvironmentVariables(valore));
                }
                catch { }
            }
        }
        return cartelle.Where(t => !string.IsNullOrWhiteSpace(t));
    }

    /// <summary>
    /// The same prefix test as for installed programs, applied to the temporary folders.
    /// </summary>
    internal static bool Temporaneo(string file, IReadOnlyList<string> cartelleTemporanee)
        => StaInUnProgrammaInstallato(file, cartelleTemporanee);

    private IReadOnlyList<string> CartelleDeiProgrammi()
    {
        try
        {
            // A throwing delegate or validation is logged and treated as no installed-program
            // folders.
            return CartelleDeiProgrammiValide(ProgrammiInstallati(), CartelleDellUtente());
        }
        catch (Exception ex)
        {
            Log.Warn("doppioni", "cartelle dei programmi installati non lette: " + ex.Message);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Normalises each declared folder and drops drive roots. It also drops any declared folder
    /// that contains a user folder: if an installer declared "D:\Data\" and Documents lived in
    /// "D:\Data\Documents\", excluding it would hide the user's documents. A declared folder inside
    /// a user folder is kept.
    /// </summary>
    internal static IReadOnlyList<string> CartelleDeiProgrammiValide(
        IEnumerable<string> dichiarate, IEnumerable<string> cartelleDellUtente)
    {
        var utente = new List<string>();
        foreach (var u in cartelleDellUtente ?? Enumerable.Empty<string>())
        {
            var cartella = ConIlSeparatore(u);
            if (cartella is not null) utente.Add(cartella);
        }

        var valide = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in dichiarate ?? Enumerable.Empty<string>())
        {
            var cartella = ConIlSeparatore(d);
            if (cartella is null) continue;
            var radice = Path.GetPathRoot(cartella);
            if (string.IsNullOrEmpty(radice) || cartella.Length <= radice.Length) continue;
            if (utente.Any(u => u.StartsWith(cartella, StringComparison.OrdinalIgnoreCase))) continue;
            valide.Add(cartella);
        }
        return valide.ToList();
    }

    /// <summary>
    /// Trims spaces and quotes, rejects relative paths, and ends the result with exactly one
    /// separator. This makes prefix tests respect folder boundaries: "C:\Prog\" does not match
    /// "C:\Program Files\x". It returns null on any failure.
    /// </summary>
    private static string? ConIlSeparatore(string cartella)
    {
        if (string.IsNullOrWhiteSpace(cartella)) return null;
        try
        {
            var pulita = cartella.Trim().Trim('"');
            if (!Path.IsPathFullyQualified(pulita)) return null;
            var piena = Path.TrimEndingDirectorySeparator(Path.GetFullPath(pulita));
            return piena.EndsWith(Path.DirectorySeparatorChar) ? piena : piena + Path.DirectorySeparatorChar;
        }
        catch { return null; }
    }

    /// <summary>
    /// Plain case-insensitive prefix test; this relies on every folder already ending in a
    /// separator, as ConIlSeparatore ensures.
    /// </summary>
    internal static bool StaInUnProgrammaInstallato(string file, IReadOnlyList<string> cartelleDeiProgrammi)
    {
        if (cartelleDeiProgrammi is null || cartelleDeiProgrammi.Count == 0 || string.IsNullOrEmpty(file))
            return false;
        foreach (var cartella in cartelleDeiProgrammi)
        {
            if (file.StartsWith(cartella, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Personal and shared user folders; any that are empty or fail to resolve are skipped.
    /// </summary>
    private static IEnumerable<string> CartelleDellUtente()
    {
        foreach (var speciale in new[]
                 {
                     Environment.SpecialFolder.UserProfile,
                     Environment.SpecialFolder.MyDocuments,
                     Environment.SpecialFolder.DesktopDirectory,
                     Environment.SpecialFolder.MyPictures,
                     Environment.SpecialFolder.MyVideos,
                     Environment.SpecialFolder.MyMusic,
                     Environment.SpecialFolder.CommonDocuments,
                     Environment.SpecialFolder.CommonDesktopDirectory,
                 })
        {
            var cartella = "";
            try { cartella = Environment.GetFolderPath(speciale); }
            catch { }
            if (!string.IsNullOrEmpty(cartella))
                yield return cartella;
        }
    }

    /// <summary>
    /// Reads InstallLocation from every Uninstall subkey in the 64-bit and 32-bit machine views and
    /// in the current user's view. Each hive and each subkey is guarded on its own, so one
    /// unreadable key loses only itself.
    /// </summary>
    private static IEnumerable<string> CartelleDichiarateNelRegistro()
    {
        var cartelle = new List<string>();
        foreach (var (hive, view) in new[]
                 {
                     (RegistryHive.LocalMachine, RegistryView.Registry64),
                     (RegistryHive.LocalMachine, RegistryView.Registry32),
                     (RegistryHive.CurrentUser, RegistryView.Default),
                 })
        {
            try
            {
                using var radice = RegistryKey.OpenBaseKey(hive, view);
                using var disinstalla = radice.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (disinstalla is null) continue;
                foreach (var nome in disinstalla.GetSubKeyNames())
                {
                    try
                    {
                        using var voce = disinstalla.OpenSubKey(nome);
                        if (voce?.GetValue("InstallLocation") is string posizione &&
                            !string.IsNullOrWhiteSpace(posizione))
                            cartelle.Add(posizione);
                    }
                    catch { }
                }
            }
            catch { }
        }
        return cartelle;
    }

    /// <summary>
    /// True when the file lies under appData but not under temp. An empty temp makes everything
    /// under appData count, an empty file or appData gives false, and a path error gives true. For
    /// a file in AppData\Local\Temp, with temp set to that folder, the result is false.
    /// </summary>
    internal static bool DiUnProgramma(string file, string appData, string temp)
    {
        if (string.IsNullOrEmpty(file) || string.IsNullOrEmpty(appData)) return false;
        try
        {
            var pieno = Path.GetFullPath(file);
            var dati = Path.TrimEndingDirectorySeparator(Path.GetFullPath(appData)) + Path.DirectorySeparatorChar;
            if (!pieno.StartsWith(dati, StringComparison.OrdinalIgnoreCase)) return false;
            if (string.IsNullOrEmpty(temp)) return true;
            var tmp = Path.TrimEndingDirectorySeparator(Path.GetFullPath(temp)) + Path.DirectorySeparatorChar;
            return !pieno.StartsWith(tmp, StringComparison.OrdinalIgnoreCase);
        }
        catch { return true; }
    }

    /// <summary>
    /// An extension that cannot be read counts as mail, so the file is excluded.
    /// </summary>
    internal static bool DiPosta(string file)
    {
        string estensione;
        try { estensione = Path.GetExtension(file); }
        catch { return true; }
        return EstensioniPosta.Contains(estensione);
    }

    /// <summary>
    /// The parent of the roaming ApplicationData folder, so both the roaming and local data folders
    /// fall under it.
    /// </summary>
    private static string TrovaAppData()
    {
        try
        {
            return Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))) ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Opens the file with all sharing allowed and returns its link count. Any failure returns 2,
    /// which Scan treats as more than one name, so the file is left out of duplicates.
    /// </summary>
    internal static int NumeroDiNomi(string path)
    {
        try
        {
            using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, FileOptions.None, 0);
            return GetFileInformationByHandle(handle, out var info) ? (int)info.NumeroDiNomi : 2;
        }
        catch { return 2; }
    }

    /// <summary>
    /// Skips the recycle bin, System Volume Information, other users' profiles and the Windows
    /// folder itself (exact match only). Any error also skips the folder.
    /// </summary>
    private static bool SaltaCartella(string dir)
    {
        try
        {
            var nome = Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar));
            if (string.Equals(nome, "$Recycle.Bin", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(nome, "System Volume Information", StringComparison.OrdinalIgnoreCase)) return true;
            if (ProfiloDiUnAltro(dir)) return true;
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!string.IsNullOrEmpty(windows))
            {
                var cartella = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
                windows = Path.TrimEndingDirectorySeparator(Path.GetFullPath(windows));
                if (string.Equals(cartella, windows, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        catch { return true; }
        return false;
    }

    private static bool ProfiloDiUnAltro(string dir)
    {
        try
        {
            var mio = Path.TrimEndingDirectorySeparator(Path.GetFullPath(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))).ToLowerInvariant();
            if (mio.Length < 4) return false;
            var padre = Path.GetDirectoryName(mio);
            if (string.IsNullOrEmpty(padre)) return false;
            var profili = Path.TrimEndingDirectorySeparator(Path.GetFullPath(padre)).ToLowerInvariant();
            var cartella = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)).ToLowerInvariant();
            if (!cartella.StartsWith(profili + Path.DirectorySeparatorChar, StringComparison.Ordinal)) return false;
            if (cartella == mio || cartella.StartsWith(mio + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                return false;
            return true;
        }
        catch { return true; }
    }

    /// <summary>
    /// Computes each entry's key once, in list order. Null keys are skipped, and only keys shared
    /// by at least two entries are yielded. Fewer than two entries yield nothing and compute no
    /// key.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, List<Voce>>> RaggruppaPerImpronta(
        List<Voce> voci, Func<Voce, string?> impronta)
    {
        if (voci.Count < 2) yield break;

        var gruppi = new Dictionary<string, List<Voce>>(StringComparer.Ordinal);
        foreach (var v in voci)
        {
            var chiave = impronta(v);
            if (chiave is null) continue;
            if (!gruppi.TryGetValue(chiave, out var lista))
                gruppi[chiave] = lista = new List<Voce>();
            lista.Add(v);
        }
        foreach (var g in gruppi)
        {
            if (g.Value.Count >= 2)
                yield return g;
        }
    }

    /// <summary>
    /// The fingerprint is the file length followed by a SHA-256 of the first min(64 KiB, length)
    /// bytes, plus the last 64 KiB when the file exceeds 128 KiB. A 100 KiB file has only its first
    /// 64 KiB hashed, so the full hash decides for the rest. Cancellation propagates; any other
    /// error returns null.
    /// </summary>
    private static string? ImprontaParziale(string path, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            var lunghezza = fs.Length;
            using var sha = SHA256.Create();
            var buffer = new byte[TestaCodaBytes];
            // The cast is within range because the count never exceeds 64 KiB.
            var letti = LeggiEsatto(fs, buffer, (int)Math.Min(TestaCodaBytes, lunghezza));
            sha.TransformBlock(buffer, 0, letti, null, 0);
            if (lunghezza > 2L * TestaCodaBytes)
            {
                fs.Seek(-TestaCodaBytes, SeekOrigin.End);
                letti = LeggiEsatto(fs, buffer, TestaCodaBytes);
                sha.TransformBlock(buffer, 0, letti, null, 0);
            }
            sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return lunghezza + ":" + Convert.ToHexString(sha.Hash!);
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// Hashes the whole file in 1 MiB reads while holding what LavoriPesanti.Prendi returns, and
    /// calls Cedi every 64 blocks, about every 64 MiB. The result is bare hex with no length
    /// prefix. Cancellation propagates; any other error returns null.
    /// </summary>
    private static string? ImprontaCompleta(string path, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 1024 * 1024);
            using var sha = SHA256.Create();
            var buffer = new byte[1024 * 1024];
            var blocchi = 0;
            using var posto = LavoriPesanti.Prendi(ct);
            int letti;
            while ((letti = fs.Read(buffer, 0, buffer.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                sha.TransformBlock(buffer, 0, letti, null, 0);
                if (++blocchi % 64 == 0)
                    LavoriPesanti.Cedi(ct);
            }
            sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return Convert.ToHexString(sha.Hash!);
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// Loops because Read can return fewer bytes than asked. It stops at end of stream and returns
    /// how many bytes were actually read.
    /// </summary>
    private static int LeggiEsatto(FileStream fs, byte[] buffer, int quanti)
    {
        var totale = 0;
        while (totale < quanti)
        {
            var letti = fs.Read(buffer, totale, quanti - totale);
            if (letti <= 0) break;
            totale += letti;
        }
        return totale;
    }

    /// <summary>
    /// Files are ordered by shortest path, then oldest write, then path. The first one is the copy
    /// FiltraCancellabili keeps back when every file is requested. The size comes from the first
    /// entry, since all entries share it.
    /// </summary>
    private static DuplicateGroup Componi(List<Voce> identici)
    {
        var gruppo = new DuplicateGroup { SizeBytes = identici[0].Size };
        foreach (var v in identici
                     .OrderBy(v => v.Path.Length)
                     .ThenBy(v => v.LastWrite)
                     .ThenBy(v => v.Path, StringComparer.OrdinalIgnoreCase))
        {
            gruppo.Files.Add(new DuplicateFile { FullPath = v.Path, LastWrite = v.LastWrite });
        }
        return gruppo;
    }
}
