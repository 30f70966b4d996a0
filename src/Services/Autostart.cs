using BraleTra.Helpers;
using Microsoft.Win32;

namespace BraleTra.Services;

/// <summary>
/// BraleTra all'avvio di Windows: il valore «BraleTra» nella chiave Run dell'utente, con il
/// percorso dell'eseguibile.
/// </summary>
public static class Autostart
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Nome = "BraleTra";

    /// <summary>Vero se il valore c'è e non è vuoto; falso anche se il registro non si legge.</summary>
    public static bool IsEnabled()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(Run, writable: false);
            return k?.GetValue(Nome) is string s && s.Trim().Length > 0;
        }
        catch { return false; }
    }

    /// <summary>Scrive o toglie il valore; un errore lascia le cose come stanno (chi chiama rilegge).</summary>
    public static void Set(bool acceso)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(Run);
            if (acceso)
            {
                var exe = EseguibileCorrente.Aperto;
                if (exe.Length > 0) k.SetValue(Nome, "\"" + exe + "\"");
            }
            else k.DeleteValue(Nome, throwOnMissingValue: false);
        }
        catch (System.Exception ex) { Log.Warn("avvio", "avvio con Windows non cambiato: " + ex.Message); }
    }
}
