/*
 * Finds first-level subfolders of the temporary-file folders whose files add up to at least 512
 * MiB, and prepares the chosen ones for deletion. Leggi passes the roots to Trova, which reads
 * every file with its size and date, groups the files by top-level folder, and keeps the heavy
 * groups. For old groups it then probes whether any file is open, and it sorts the result by size.
 * The UI sets Scelta on the rows. Togli turns the chosen rows into cleanup categories through Voci
 * and hands them to CleanupService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Una cartella grande trovata direttamente dentro una cartella dei temporanei.</summary>
public sealed class GrandeNeiTemporanei : ObservableObject
{
    /// <summary>
    /// Backing field for Scelta; the setter never stores true while InUso is set.
    /// </summary>
    private bool _scelta;

    public long Byte { get; init; }
    public int File { get; init; }
    public DateTime UltimaUtc { get; init; }
    public int Giorni { get; set; }
    /// <summary>
    /// Probed only for folders old enough to propose, so a folder touched less than 7 days ago
    /// always keeps InUso false.
    /// </summary>
    public bool InUso { get; set; }
    public bool Proposta { get; set; }

    public bool Selezionabile => !InUso;

    /// <summary>Una cartella in uso non si può scegliere.</summary>
    public bool Scelta
    {
        get => _scelta;
        // Storing value && !InUso means that checking an in-use folder stores false. SetProperty
        // raises a change notification only when the stored value actually changes.
        set => SetProperty(ref _scelta, value && !InUso, nameof(Scelta));
    }

    public string ByteTesto => CleanupService.FormatBytes(Byte, null);

    /// <summary>
    /// The in-use text puts the root in {0}. In the age texts the count is {0} and the root is {1};
    /// for example, Giorni 12 gives "… last touched 12 days ago", with the root in front.
    /// </summary>
    public string Sotto =>
        InUso
            ? Loc.T("{0} · in uso da un programma aperto: resta",
                    "{0} · in use by an open program: it stays", Radice)
            : Loc.N(Giorni,
                    "{1} · toccata l'ultima volta 1 giorno fa",
                    "{1} · toccata l'ultima volta {0} giorni fa",
                    "{1} · last touched 1 day ago",
                    "{1} · last touched {0} days ago", Radice);

    public string Percorso { get; init; } = "";
    public string Nome { get; init; } = "";
    public string Radice { get; init; } = "";
}

/// <summary>
/// Cerca, nelle cartelle dei temporanei, le sottocartelle di primo livello che pesano
/// almeno <see cref="SogliaByte"/>. Quelle non toccate da almeno
/// <see cref="GiorniPerProporre"/> giorni e non in uso vengono proposte per la pulizia.
/// </summary>
public sealed class GrandiNeiTemporanei
{
    /// <summary>
    /// 512 × 1024 × 1024 = 536,870,912 bytes.
    /// </summary>
    public const long SogliaByte = 512L * 1024 * 1024;
    public const int GiorniPerProporre = 7;
    /// <summary>
    /// At most this many files per folder are opened to check whether they are in use.
    /// </summary>
    internal const int FileDaProvare = 5000;

    private readonly CleanupService _pulizia;
    /// <summary>
    /// Supplies the roots to scan; the internal constructor lets a caller replace RadiciVere.
    /// </summary>
    private readonly Func<IEnumerable<string>> _radici;

    public GrandiNeiTemporanei(CleanupService pulizia) : this(pulizia, RadiciVere) { }

    internal GrandiNeiTemporanei(CleanupService pulizia, Func<IEnumerable<string>> radici)
    {
        _pulizia = pulizia;
        _radici = radici;
    }

    /// <summary>
    /// The two roots can point to the same folder; Trova removes such duplicates.
    /// </summary>
    public static IEnumerable<string> RadiciVere()
    {
        yield return Path.GetTempPath();
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
    }

    public List<GrandeNeiTemporanei> Leggi() => Trova(_radici(), DateTime.UtcNow);

    internal static List<GrandeNeiTemporanei> Trova(IEnumerable<string> radici, DateTime oraUtc) =>
        Trova(radici, oraUtc, SogliaByte);

    internal static List<GrandeNeiTemporanei> Trova(IEnumerable<string> radici, DateTime oraUtc, long sogliaByte)
    {
        var trovate = new List<GrandeNeiTemporanei>();
        // Normalized roots already scanned, compared case-insensitively, so that a root listed
        // twice is read only once.
        var viste = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var r in radici ?? Enumerable.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(r) || !Directory.Exists(r)) continue;

            // Turns the root into its full path ending in exactly one separator, for example
            // "C:\Temp\\" becomes "C:\Temp\". PrimoLivello depends on this for its StartsWith and
            // Substring cuts.
            var radice = Path.GetFullPath(r).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!viste.Add(radice)) continue;

            List<(string, long, DateTime)> file;
            try
            {
                // Reads the whole tree into memory, with no cancellation.
                file = DirectorySize.EnumerateFilesConDimensioneEData(radice, default(CancellationToken), null).ToList();
            }
            catch (Exception ex)
            {
                // A root that fails to read is logged and skipped; the other roots are still
                // scanned.
                Log.Warn("temporanei", "lettura di " + radice + ": " + ex.Message);
                continue;
            }

            foreach (var gruppo in file.GroupBy(f => PrimoLivello(radice, f.Item1), StringComparer.OrdinalIgnoreCase))
            {
                // Files lying directly in the root have an empty key and never form a group.
                if (gruppo.Key.Length == 0) continue;

                var byteTotali = gruppo.Sum(f => f.Item2);
                if (byteTotali < sogliaByte) continue;

                var ultima = gruppo.Max(f => f.Item3);
                // Whole days since the newest file, truncated: 7.9 days gives 7, which is enough
                // to propose. A timestamp in the future is clamped to 0.
                var giorni = Math.Max(0, (int)(oraUtc - ultima).TotalDays);
                var proponibile = giorni >= GiorniPerProporre;
                // The && skips the costly open-file probe for folders that are too recent to
                // propose anyway.
                var inUso = proponibile && QualcunoInUso(gruppo.Select(f => f.Item1));

                trovate.Add(new GrandeNeiTemporanei
                {
                    Percorso = Path.Combine(radice, gruppo.Key),
                    Nome = gruppo.Key,
                    Radice = radice.TrimEnd(Path.DirectorySeparatorChar),
                    Byte = byteTotali,
                    File = gruppo.Count(),
                    UltimaUtc = ultima,
                    Giorni = giorni,
                    InUso = inUso,
                    Proposta = proponibile && !inUso,
                });
            }
        }

        // Largest folders first.
        trovate.Sort((a, b) => b.Byte.CompareTo(a.Byte));
        return trovate;
    }

    /// <summary>Il nome della cartella di primo livello sotto <paramref name="radice"/>;
    /// vuoto per i file che stanno direttamente nella radice.</summary>
    private static string PrimoLivello(string radice, string file)
    {
        if (!file.StartsWith(radice, StringComparison.OrdinalIgnoreCase)) return "";
        var resto = file.Substring(radice.Length);
        var sep = resto.IndexOf(Path.DirectorySeparatorChar);
        // Root "C:\T\" and file "C:\T\abc\x.tmp" give "abc". A file directly in the root has no
        // separator in the remainder, so IndexOf returns -1 and the result is "".
        return sep > 0 ? resto.Substring(0, sep) : "";
    }

    private static bool QualcunoInUso(IEnumerable<string> files)
    {
        // Files past the first FileDaProvare are not probed.
        foreach (var file in files.Take(FileDaProvare))
        {
            int esito;
            try
            {
                esito = CancellaDentro.ProvaApertura(file, true);
            }
            catch
            {
                // A probe that throws counts as in use, so the folder is kept.
                return true;
            }

            switch (esito)
            {
                // Results 0, 2 and 3 let the scan move on; any other result marks the whole folder
                // as in use.
                case 0:
                case 2:
                case 3:
                    break;
                default:
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// InUso is checked again here because it can still be set after Scelta was set to true. Each
    /// surviving row becomes a single-path category that is already selected, in the "Sistema"
    /// group.
    /// </summary>
    internal static List<CleanupCategory> Voci(IEnumerable<GrandeNeiTemporanei> scelte) =>
        (scelte ?? Enumerable.Empty<GrandeNeiTemporanei>())
            .Where(g => g is not null && g.Scelta && !g.InUso && !string.IsNullOrWhiteSpace(g.Percorso))
            .Select(g => new CleanupCategory
            {
                Name = g.Nome,
                Description = g.Percorso,
                Paths = { g.Percorso },
                IsSelected = true,
                CartellaDiLavoroDeiProgrammi = true,
                Group = "Sistema",
            })
            .ToList();

    public CleanupResult Togli(IEnumerable<GrandeNeiTemporanei> scelte)
    {
        var voci = Voci(scelte);
        // With nothing chosen, an empty result is returned and CleanupService is never called.
        if (voci.Count == 0) return new CleanupResult();

        var esito = _pulizia.Clean(voci, null, null, false);
        Log.Info("temporanei", "tolte " + voci.Count + " cartelle grandi: " + esito.FilesDeleted + " file, "
            + esito.BytesFreed + " byte, messi da parte " + esito.BytesMessiDaParte);
        return esito;
    }
}
