using Microsoft.Win32;

namespace BraleTra.Services;

/// <summary>
/// L'identificativo del computer che Windows scrive all'installazione (MachineGuid): lo stesso per
/// ogni programma e ogni utente, finché Windows non si reinstalla.
/// </summary>
public static class DeviceId
{
    /// <summary>L'identificativo, o null se non si legge.</summary>
    public static string? Corrente()
    {
        try
        {
            using var radice = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = radice.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var v = (k?.GetValue("MachineGuid") as string)?.Trim();
            return string.IsNullOrEmpty(v) ? null : v;
        }
        catch { return null; }
    }
}
