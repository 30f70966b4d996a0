using System.IO;
using Microsoft.Win32;

namespace BraleTra.Services;

/// <summary>
/// Accesso di lettura alle fonti dell'avvio: registro, compiti di avvio delle app dello Store e file su disco.
/// </summary>
public interface IFontiAvvio
{
    /// <summary>I valori di una chiave: nome e contenuto come testo.</summary>
    IReadOnlyList<(string Nome, string Dove)> ValoriDellaChiave(RegistryHive hive, string percorso);

    /// <summary>Un valore singolo della chiave, o null se manca.</summary>
    object? Valore(RegistryHive hive, string percorso, string nome);

    /// <summary>
    /// I compiti di avvio delle app dello Store, con app, compito e i valori «State» e
    /// «UserEnabledStartupOnce» così come li scrive Windows.
    /// </summary>
    IReadOnlyList<(string RegistroDiAppartenenza, string Compito, object? Stato, object? AbilitatoAlPrimoAvvio)> CompitiDelloStore();

    /// <summary>Il percorso che il compito indica esiste davvero?</summary>
    bool FileEsiste(string percorso);
}

/// <summary>
/// Reads only, never opens a key for writing; every failure is logged or swallowed, so callers get
/// an empty list or null rather than an exception.
/// </summary>
public sealed class FontiAvvioVere : IFontiAvvio
{
    private const string CompitiStorePath = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData";

    /// <summary>
    /// Any hive other than CurrentUser, including Users or ClassesRoot, falls back to LocalMachine.
    /// </summary>
    private static RegistryKey? Radice(RegistryHive hive) => hive == RegistryHive.CurrentUser ? Registry.CurrentUser : Registry.LocalMachine;

    public IReadOnlyList<(string Nome, string Dove)> ValoriDellaChiave(RegistryHive hive, string percorso)
    {
        var voci = new List<(string Nome, string Dove)>();
        try
        {
            using var chiave = Radice(hive)?.OpenSubKey(percorso, writable: false);
            // A missing key is an ordinary empty result, not an error.
            if (chiave == null) return voci;
            foreach (var nome in chiave.GetValueNames())
            {
                // One unreadable value is skipped so the rest of the key still lists; a null value
                // becomes an empty string.
                try { voci.Add((nome, chiave.GetValue(nome)?.ToString() ?? "")); }
                catch { }
            }
        }
        catch (Exception ex) { Log.Warn("Startup", $"lettura '{percorso}' non riuscita: {ex.Message}"); }
        return voci;
    }

    public object? Valore(RegistryHive hive, string percorso, string nome)
    {
        try
        {
            using var chiave = Radice(hive)?.OpenSubKey(percorso, writable: false);
            return chiave?.GetValue(nome);
        }
        catch (Exception ex) { Log.Warn("Startup", $"lettura '{percorso}\\{nome}' non riuscita: {ex.Message}"); return null; }
    }

    public IReadOnlyList<(string RegistroDiAppartenenza, string Compito, object? Stato, object? AbilitatoAlPrimoAvvio)> CompitiDelloStore()
    {
        var compiti = new List<(string, string, object?, object?)>();
        try
        {
            // Store startup tasks are read only from the current user's hive, whatever hive the
            // other sources use.
            using var radice = Registry.CurrentUser.OpenSubKey(CompitiStorePath, writable: false);
            if (radice == null) return compiti;
            foreach (var appartenenza in radice.GetSubKeyNames())
            {
                try
                {
                    // A failure inside one app is caught per app, so the other apps' tasks are
                    // still returned.
                    using var appartenente = radice.OpenSubKey(appartenenza, writable: false);
                    if (appartenente == null) continue;
                    foreach (var taskId in appartenente.GetSubKeyNames())
                    {
                        using var task = appartenente.OpenSubKey(taskId, writable: false);
                        // If the subkey disappears between listing and opening, task is null,
                        // stato is null and the entry is skipped.
                        var stato = task?.GetValue("State");
                        // Le chiavi senza «State» non sono un compito.
                        if (stato != null) compiti.Add((appartenenza, taskId, stato, task?.GetValue("UserEnabledStartupOnce")));
                    }
                }
                catch (Exception ex) { Log.Warn("Startup", $"compito dello Store non leggibile ({appartenenza}): {ex.Message}"); }
            }
        }
        catch (Exception ex) { Log.Warn("Startup", $"lettura compiti dello Store non riuscita: {ex.Message}"); }
        return compiti;
    }

    public bool FileEsiste(string percorso)
    {
        // Any exception answers true, so an entry whose path cannot be checked is never reported
        // as missing.
        try { return File.Exists(percorso); }
        catch { return true; }
    }
}
