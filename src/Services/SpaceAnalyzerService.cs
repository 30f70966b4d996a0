/*
 * Lists the direct contents of one folder and sizes each entry. Files take their length straight
 * away, and reparse-point subfolders are skipped. Each remaining subfolder gets its size from the
 * disk index when the index knows it; otherwise it is measured in parallel with
 * DirectorySize.Measure. While this runs, the optional callback receives snapshot copies of the
 * entry list, so the UI can show partial totals and which folder is being read. The result puts
 * readable entries first, sorts by size descending, adds each entry's percentage of the total and
 * keeps at most MassimoVoci entries.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Una voce della cartella mentre la lettura e' in corso.</summary>
public sealed class VoceInLettura
{
    public string FullPath { get; init; } = "";
    public string Name { get; init; } = "";
    public bool IsFolder { get; init; }
    public FileAttributes Attributi { get; init; }
    public long? SizeBytes { get; init; }
    public bool InLettura { get; init; }
    public long ByteFinora { get; init; }
    public bool NonLeggibile { get; init; }
    public long? OccupatoBytes { get; init; }
}

/// <summary>A che punto e' la lettura di una cartella.</summary>
public sealed class StatoDellaLettura
{
    public long ByteLetti { get; init; }
    public int FileLetti { get; init; }
    public IReadOnlyList<VoceInLettura> Voci { get; init; } = Array.Empty<VoceInLettura>();
}

/// <summary>
/// Quanto pesa ogni voce di una cartella: i file subito, le sottocartelle dall'indice del disco
/// quando c'e', altrimenti misurate in parallelo.
/// </summary>
public sealed class SpaceAnalyzerService
{
    public const int MassimoVoci = 50;

    /// <summary>
    /// Switch for the index path: when false, every readable subfolder is measured by hand.
    /// </summary>
    internal static bool UsaIndiceDelDisco = true;

    public List<SpaceItem> Analyze(string folderPath, CancellationToken ct = default)
        => Analyze(folderPath, ct, null);

    public List<SpaceItem> Analyze(string folderPath, CancellationToken ct, Action<StatoDellaLettura>? avanzamento)
    {
        var voci = new List<VoceInLettura>();
        // A missing folder gives an empty list, and the callback is never called.
        if (!Directory.Exists(folderPath)) return new List<SpaceItem>();

        // Le sottocartelle, senza seguire i punti di giunzione.
        var cartelle = new List<DirectoryInfo>();
        // Enumeration failures other than cancellation are logged, and the analysis goes on with
        // whatever was collected before the failure.
        try
        {
            foreach (var dir in new DirectoryInfo(folderPath).EnumerateDirectories())
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // Junctions and other reparse points are left out, so their targets are not
                    // counted as part of this folder. A folder whose attributes cannot be read is
                    // skipped too.
                    if ((dir.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                }
                catch { continue; }
                cartelle.Add(dir);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Log.Warn("space", "Analisi sottocartelle di '" + folderPath + "' non riuscita: " + ex.Message);
        }

        try
        {
            foreach (var file in new DirectoryInfo(folderPath).EnumerateFiles())
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    voci.Add(new VoceInLettura
                    {
                        FullPath = file.FullName, Name = file.Name, IsFolder = false,
                        Attributi = file.Attributes, SizeBytes = file.Length,
                    });
                }
                catch { }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Log.Warn("space", "Lettura file di '" + folderPath + "' non riuscita: " + ex.Message);
        }

        // Folders are appended after the files, so every folder index in voci is higher than every
        // file index.
        foreach (var dir in cartelle)
        {
            var attributi = FileAttributes.None;
            try { attributi = dir.Attributes; } catch { }
            voci.Add(new VoceInLettura { FullPath = dir.FullName, Name = dir.Name, IsFolder = true, Attributi = attributi });
        }

        // At this point only files carry SizeBytes, so these starting totals count the loose files
        // alone.
        long byteLetti = voci.Where(v => v.SizeBytes.HasValue).Sum(v => v.SizeBytes!.Value);
        int fileLetti = voci.Count(v => !v.IsFolder);

        // Racconta a che punto si e'; la voce all'indice dato risulta in lettura.
        void Avvisa(int indice = -1, long byteQui = 0, int fileQui = 0)
        {
            if (avanzamento == null) return;
            // The callback gets a fresh copy of the list, never voci itself. The entry at indice
            // is swapped for an in-progress copy that has no size, only ByteFinora. The parallel
            // loop always calls this inside the lock.
            var copia = new List<VoceInLettura>(voci.Count);
            for (int k = 0; k < voci.Count; k++)
            {
                var voce = voci[k];
                copia.Add(k != indice
                    ? voce
                    : new VoceInLettura
                    {
                        FullPath = voce.FullPath, Name = voce.Name, IsFolder = voce.IsFolder,
                        Attributi = voce.Attributi, InLettura = true, ByteFinora = byteQui,
                    });
            }
            avanzamento(new StatoDellaLettura { Voci = copia, ByteLetti = byteLetti + byteQui, FileLetti = fileLetti + fileQui });
        }

        // First report: files are sized and folders are still pending.
        Avvisa();
        // Shared throttle timestamp for all worker threads. MinValue lets the first progress
        // report through.
        var ultimo = DateTime.MinValue;
        var serratura = new object();

        var daMisurare = Enumerable.Range(0, voci.Count).Where(i => voci[i].IsFolder).ToList();
        Dictionary<string, IndiceDelDisco.Misura>? dallIndice = null;

        if (UsaIndiceDelDisco && daMisurare.Count > 0)
        {
            var cronometro = Stopwatch.StartNew();
            // Gives a size per child name, or null; on null every folder falls through to manual
            // measuring.
            dallIndice = Indice.IndiceDeiDischi.MisuraFigli(folderPath, ct);
            if (dallIndice != null)
                Log.Info("space", "Esplora: '" + folderPath + "' misurata dall'indice in "
                    + cronometro.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms");
        }

        if (dallIndice != null)
        {
            var misure = dallIndice;
            // Le cartelle che l'indice conosce non si misurano piu' a mano.
            daMisurare = daMisurare.Where(i =>
            {
                var voce = voci[i];
                // An unreadable folder is marked NonLeggibile and dropped from the work list, even
                // when the index has a size for it.
                if (!SiLasciaLeggere(voce.FullPath))
                {
                    voci[i] = new VoceInLettura
                    {
                        FullPath = voce.FullPath, Name = voce.Name, IsFolder = true,
                        Attributi = voce.Attributi, NonLeggibile = true,
                    };
                    return false;
                }
                // Names the index does not know stay in the list. For example, with three
                // subfolders of which the index knows two, only one is measured by hand.
                if (!misure.TryGetValue(voce.Name, out var misura)) return true;
                byteLetti += misura.Byte;
                fileLetti += misura.File;
                voci[i] = new VoceInLettura
                {
                    FullPath = voce.FullPath, Name = voce.Name, IsFolder = true, Attributi = voce.Attributi,
                    SizeBytes = misura.Byte, OccupatoBytes = misura.Occupato,
                };
                return false;
            }).ToList();

            // Files keep their own length and take only the allocated size from the index.
            for (int i = 0; i < voci.Count; i++)
            {
                var voce = voci[i];
                if (!voce.IsFolder && misure.TryGetValue(voce.Name, out var misura))
                    voci[i] = new VoceInLettura
                    {
                        FullPath = voce.FullPath, Name = voce.Name, IsFolder = false, Attributi = voce.Attributi,
                        SizeBytes = voce.SizeBytes, OccupatoBytes = misura.Occupato,
                    };
            }
            Avvisa();
        }

        // Parallelism is capped by DirectorySize.CartelleInsieme, and the token stops scheduling
        // new folders.
        var opzioni = new ParallelOptions { MaxDegreeOfParallelism = DirectorySize.CartelleInsieme, CancellationToken = ct };
        try
        {
            Parallel.ForEach(daMisurare, opzioni, i =>
            {
                VoceInLettura voce;
                // Other workers replace entries in voci, which is a plain List, so every read and
                // write goes through the same lock.
                lock (serratura) voce = voci[i];

                if (!SiLasciaLeggere(voce.FullPath))
                {
                    lock (serratura)
                    {
                        voci[i] = new VoceInLettura
                        {
                            FullPath = voce.FullPath, Name = voce.Name, IsFolder = true,
                            Attributi = voce.Attributi, NonLeggibile = true,
                        };
                        Avvisa();
                    }
                    return;
                }

                // Reports this folder as being read before measuring starts.
                lock (serratura) Avvisa(i);

                // If Measure fails for any reason other than cancellation, both stay 0 and the
                // folder is recorded with size 0.
                long byteQui = 0;
                int fileQui = 0;
                try
                {
                    (byteQui, fileQui) = DirectorySize.Measure(voce.FullPath, ct, (b, n) =>
                    {
                        if (avanzamento == null) return;
                        lock (serratura)
                        {
                            // Al massimo un avviso ogni quarto di secondo.
                            if ((DateTime.UtcNow - ultimo).TotalMilliseconds < 250) return;
                            ultimo = DateTime.UtcNow;
                            Avvisa(i, b, n);
                        }
                    });
                }
                catch (OperationCanceledException) { throw; }
                catch { }

                // Adds to the running totals and stores the final size under the lock, then
                // reports the updated state.
                lock (serratura)
                {
                    byteLetti += byteQui;
                    fileLetti += fileQui;
                    voci[i] = new VoceInLettura
                    {
                        FullPath = voce.FullPath, Name = voce.Name, IsFolder = true,
                        Attributi = voce.Attributi, SizeBytes = byteQui,
                    };
                    Avvisa();
                }
            });
        }
        catch (AggregateException ex) when (ex.InnerException is OperationCanceledException annullata)
        {
            // A cancellation thrown inside the loop body arrives wrapped; it is rethrown
            // unwrapped, so callers see the same OperationCanceledException as in the enumeration
            // steps.
            throw annullata;
        }

        // A missing size becomes 0. The allocated size is dropped for unreadable entries. Since
        // false sorts before true, readable entries come first, largest first.
        var elenco = voci
            .Select(v => new SpaceItem
            {
                Name = v.Name,
                FullPath = v.FullPath,
                IsFolder = v.IsFolder,
                Attributi = v.Attributi,
                SizeBytes = v.SizeBytes ?? 0,
                NonLeggibile = v.NonLeggibile,
                OccupatoBytes = v.NonLeggibile ? null : v.OccupatoBytes,
            })
            .OrderBy(x => x.NonLeggibile)
            .ThenByDescending(x => x.SizeBytes)
            .ToList();

        // Percentages are taken over all entries before the cut, so the kept entries may add up to
        // less than 100. For example, sizes 300 and 100 give 75 and 25. A zero total leaves every
        // Percent at 0.
        long totale = elenco.Sum(x => x.SizeBytes);
        if (totale > 0)
        {
            foreach (var item in elenco)
                item.Percent = (double)item.SizeBytes / totale * 100;
        }
        return elenco.Take(MassimoVoci).ToList();
    }

    /// <summary>Si puo' entrare nella cartella? Basta provare a leggerne la prima voce.</summary>
    internal static bool SiLasciaLeggere(string cartella)
    {
        try
        {
            // The result of MoveNext is ignored, so an empty folder counts as readable. Only
            // access, security and IO errors mean unreadable; any other exception reaches the
            // caller.
            using var voci = Directory.EnumerateFileSystemEntries(cartella).GetEnumerator();
            voci.MoveNext();
            return true;
        }
        catch (UnauthorizedAccessException) { return false; }
        catch (System.Security.SecurityException) { return false; }
        catch (IOException) { return false; }
    }
}

/// <summary>Una voce mostrata nell'analisi dello spazio.</summary>
public class SpaceItem
{
    public string Name { get; set; } = "";
    public string FullPath { get; set; } = "";
    public long SizeBytes { get; set; }
    public bool IsFolder { get; set; }
    public FileAttributes Attributi { get; set; }
    public bool NonLeggibile { get; set; }
    public double Percent { get; set; }
    public long? OccupatoBytes { get; set; }
    /// <summary>
    /// Formatted on every read from the current SizeBytes.
    /// </summary>
    public string SizeReadable => CleanupService.FormatBytes(SizeBytes, null);
}
