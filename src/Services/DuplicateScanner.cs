using System.IO;
using System.Security.Cryptography;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Un singolo file nella lista dei candidati, pronto per essere mostrato e cancellato.
/// </summary>
public sealed class BigFileItem
{
    public string FullPath { get; set; } = "";
    public long SizeBytes { get; set; }
    public DateTime LastWrite { get; set; }

    /// <summary>
    /// Perché il file va tenuto; vuoto se si può togliere.
    /// </summary>
    public string PercheNonSiTocca { get; set; } = "";

    public string Name => Path.GetFileName(FullPath);
    public string Folder => Path.GetDirectoryName(FullPath) ?? "";
    public string SizeReadable => CleanupService.FormatBytes(SizeBytes);
    /// <summary>
    /// An unset date shows as empty instead of the minimum date.
    /// </summary>
    public string LastWriteReadable => LastWrite == default ? "" : LastWrite.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate);
    /// <summary>
    /// An empty reason is the only thing that makes the file removable.
    /// </summary>
    public bool SiPuoTogliere => PercheNonSiTocca.Length == 0;
}

/// <summary>
/// Uno dei file di un gruppo di duplicati.
/// </summary>
public sealed class DuplicateFile
{
    public string FullPath { get; set; } = "";
    public DateTime LastWrite { get; set; }

    public string Name => Path.GetFileName(FullPath);
    public string Folder => Path.GetDirectoryName(FullPath) ?? "";
    public string LastWriteReadable => LastWrite == default ? "" : LastWrite.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate);
}

/// <summary>
/// Un gruppo di file con stesso hash. Il primo file è "quello da conservare" — il resto
/// si cancella.
/// </summary>
public sealed class DuplicateGroup
{
    /// <summary>
    /// Order matters: index 0 is the keeper and is excluded from WastedBytes.
    /// </summary>
    public List<DuplicateFile> Files { get; } = new();
    public long SizeBytes { get; set; }
    public string Impronta { get; set; } = "";

    /// <summary>Numero di copie trovate — useful to show "5 copies" as callout.</summary>
    public int CopyCount => Files.Count;

    /// <summary>Spazio recuperabile se si cancellano tutti i duplicati tranne il primo.</summary>
    public long WastedBytes => SizeBytes * Math.Max(0, Files.Count - 1);

    /// <returns>Il primo file nel gruppo (quello da conservare), o null se il gruppo è vuoto.</returns>
    public DuplicateFile? Keeper => Files.Count > 0 ? Files[0] : null;

    public string SizeReadable => CleanupService.FormatBytes(SizeBytes);
    public string WastedReadable => CleanupService.FormatBytes(WastedBytes);
}

/// <summary>
/// Stato corrente dello scan, esposto via IProgress&lt;ScanProgress&gt; per aggiornare il banner nel view.
/// </summary>
public readonly struct ScanProgress
{
    /// <summary>File scoperti finora.</summary>
    public int FilesSeen { get; }

    /// <summary>Gruppi già hashati completamente. 0 = sto solo enumerando.</summary>
    public int GroupsDone { get; }

    /// <summary>Totale gruppi da hashare.</summary>
    public int GroupsTotal { get; }

    public ScanProgress(int filesSeen, int groupsDone, int groupsTotal)
    {
        FilesSeen = filesSeen;
        GroupsDone = groupsDone;
        GroupsTotal = groupsTotal;
    }
}

/// <summary>
/// Risultato dello scan: due liste indipendenti (largest non legate a duplicati).
/// </summary>
public sealed class BigFilesResult
{
    public int FilesScanned { get; set; }
    public int GroupsFound { get; set; }
    public long WastedBytesTotal { get; set; }

    /// <summary>True se il numero di gruppi di duplicati supera quelli in lista — l'utente deve saperlo.</summary>
    public bool GroupsTruncated => GroupsFound > Groups.Count;
    /// <summary>
    /// Summed again on every access; no cached total.
    /// </summary>
    public long LargestBytesTotal => Largest.Sum(f => f.SizeBytes);

    public List<DuplicateGroup> Groups { get; set; } = new();
    public List<BigFileItem> Largest { get; set; } = new();
}
