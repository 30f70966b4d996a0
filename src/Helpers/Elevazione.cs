using System.Security.Principal;

namespace BraleTra.Helpers;

/// <summary>L'elevazione (UAC): dice se c'è già, non la chiede.</summary>
public static class Elevazione
{
    /// <summary>
    /// Vero se il processo gira con privilegi di amministratore.
    /// </summary>
    public static bool Attiva()
    {
        // If the identity cannot be read, the process is taken as not elevated.
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }
}
