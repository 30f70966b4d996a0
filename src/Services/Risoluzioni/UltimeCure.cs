using System.IO;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Quando ogni cura ha cambiato davvero qualcosa l'ultima volta, per chiave: un posto solo,
/// su disco, così i dottori contano i guai solo da dopo la cura. Un annullo riuscito la toglie.
/// </summary>
public static class UltimeCure
{
    private static readonly object _serratura = new();

    /// <summary>Il file; i test lo puntano altrove.</summary>
    internal static Func<string> File_ = () => CureDati.Percorso("ultime-cure.json");

    public static void Segna(string chiave, DateTime quando)
    {
        if (string.IsNullOrEmpty(chiave)) return;
        lock (_serratura) { var d = Leggi(); d[chiave] = quando; Scrivi(d); }
    }

    public static void Togli(string chiave)
    {
        if (string.IsNullOrEmpty(chiave)) return;
        lock (_serratura) { var d = Leggi(); if (d.Remove(chiave)) Scrivi(d); }
    }

    /// <summary>La più recente fra le cure con queste chiavi; null se nessuna.</summary>
    public static DateTime? Quando(params string[] chiavi)
    {
        lock (_serratura)
        {
            var d = Leggi();
            return (chiavi ?? Array.Empty<string>()).Where(d.ContainsKey).Select(k => (DateTime?)d[k]).Max();
        }
    }

    private static Dictionary<string, DateTime> Leggi()
    {
        try
        {
            var f = File_();
            return File.Exists(f) ? JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(f)) ?? new() : new();
        }
        catch (Exception ex) { Log.Warn("ultime-cure", "non lette: " + ex.Message); return new(); }
    }

    private static void Scrivi(Dictionary<string, DateTime> d)
    {
        try
        {
            var f = File_();
            Directory.CreateDirectory(Path.GetDirectoryName(f) ?? ".");
            File.WriteAllText(f, JsonSerializer.Serialize(d));
        }
        catch (Exception ex) { Log.Warn("ultime-cure", "non scritte: " + ex.Message); }
    }
}
