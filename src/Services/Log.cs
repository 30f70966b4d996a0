using System;
using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Il registro del programma: una riga per fatto, con l'ora, il livello e l'area, nel file del
/// giorno dentro la cartella dei registri. Chi scrive sta spesso già dentro un catch: il registro
/// non lancia mai, e se il file non si può scrivere la riga si perde.
/// </summary>
public static class Log
{
    private static readonly object Chiave = new();

    public static void Info(string area, string messaggio) => Scrivi("INFO", area, messaggio);

    public static void Warn(string area, string messaggio) => Scrivi("WARN", area, messaggio);

    public static void Error(string area, string messaggio) => Scrivi("ERROR", area, messaggio);

    public static void Error(string area, Exception ex) => Scrivi("ERROR", area, ex.ToString());

    private static void Scrivi(string livello, string area, string messaggio)
    {
        try
        {
            var adesso = DateTime.Now;
            var file = Path.Combine(PortablePaths.GetLogsFolder(), $"BraleTra-{adesso:yyyy-MM-dd}.log");
            lock (Chiave)
                File.AppendAllText(file, $"{adesso:HH:mm:ss.fff} {livello} [{area}] {messaggio}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
