using System;
using System.IO;

namespace BraleTra.Helpers;

/// <summary>
/// L'identificativo anonimo di questa installazione: casuale, creato una volta e tenuto nella
/// cartella dei dati, non legato a nessuna persona né al computer.
/// </summary>
public static class InstallId
{
    internal const string NomeFile = "install-id.txt";
    private static readonly object Chiave = new();
    private static string? _id;

    public static string Get()
    {
        lock (Chiave)
        {
            return _id ??= LeggiOCrea(Path.Combine(PortablePaths.DataDir, NomeFile));
        }
    }

    /// <summary>Quello scritto nel file, se è ben fatto; altrimenti uno nuovo, scritto al suo posto.</summary>
    internal static string LeggiOCrea(string file)
    {
        try
        {
            if (File.Exists(file))
            {
                var letto = File.ReadAllText(file).Trim();
                if (Guid.TryParseExact(letto, "N", out _)) return letto;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        var nuovo = Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            AtomicFile.WriteAllText(file, nuovo);
        }
        catch (Exception ex) { Services.Log.Warn("dati", "identificativo dell'installazione non salvato: " + ex.Message); }
        return nuovo;
    }
}
