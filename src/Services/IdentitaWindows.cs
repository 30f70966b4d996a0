using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BraleTra.Services;

/// <summary>
/// Dà al processo un'identità Windows propria (AppUserModelID), così notifiche e
/// collegamenti portano il nome del programma.
/// </summary>
public static class IdentitaWindows
{
    /// <summary>Il nostro identificativo.</summary>
    public const string AppId = "BraleTra.App";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string AppID);

    /// <summary>Da chiamare una volta sola, prima del primo toast.</summary>
    public static void Imposta()
    {
        // This must run before any window or toast appears, otherwise the process keeps the
        // identity Windows derived for it.
        try { SetCurrentProcessExplicitAppUserModelID(AppId); }
        catch (Exception ex) { try { Log.Warn("notifiche", "AppUserModelID non impostato: " + ex.Message); } catch { } }

        // Il nome con cui le notifiche si intestano, registrato per l'utente corrente.
        try
        {
            // Stored under HKCU, so no administrator rights are needed. The key name must match
            // AppId exactly, or toasts show no display name.
            using var chiave = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + AppId);
            chiave?.SetValue("DisplayName", "BraleTra Desktop", RegistryValueKind.String);
        }
        catch (Exception ex) { try { Log.Warn("notifiche", "registrazione notifiche non riuscita: " + ex.Message); } catch { } }
    }
}
