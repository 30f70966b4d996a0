/*
 * Gives startup checks their view of the machine: running commands, file existence and file size
 * are passed on to a MondoComandiVero instance, and the BitLocker protection of a drive is read
 * from WMI.
 */
using System.Management;
using System.Globalization;
using Microsoft.Win32;

namespace BraleTra.Services.Risoluzioni;

public sealed class MondoAvvioVero : IMondoAvvio
{
    private readonly MondoComandiVero _comandi = new();

    public EsitoComando Esegui(string exe, string[] argomenti, int millisecondi)
    {
        return _comandi.Esegui(exe, argomenti, millisecondi);
    }

    public bool FileEsiste(string percorso)
    {
        return _comandi.FileEsiste(percorso);
    }

    public long GrandezzaFile(string percorso)
    {
        return _comandi.GrandezzaFile(percorso);
    }

    /// <summary>
    /// Stato di BitLocker su un disco, da WMI: 1 on, 0 off, null se non si sa.
    /// </summary>
    public int? ProtezioneBitLocker(string disco)
    {
        try
        {
            // Starts at 0, so a drive that appears in no row reads as off rather than unknown.
            int? stato = 0;
            using var cercatore = new ManagementObjectSearcher(
                @"root\cimv2\Security\MicrosoftVolumeEncryption",
                "SELECT DriveLetter, ProtectionStatus FROM Win32_EncryptableVolume");
            foreach (ManagementBaseObject riga in cercatore.Get())
            {
                using (riga)
                {
                    // The comparison ignores case, so "c:" matches "C:"; disco must be given in
                    // the same letter-and-colon form as DriveLetter.
                    if (!string.Equals(riga["DriveLetter"] as string, disco,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Any status other than 1 counts as 0; if several rows match, the last one
                    // wins.
                    stato = Convert.ToInt32(riga["ProtectionStatus"], CultureInfo.InvariantCulture) == 1 ? 1 : 0;
                }
            }
            return stato;
        }
        catch (ManagementException mex) when
            ((uint)mex.ErrorCode == 0x80041010 || (uint)mex.ErrorCode == 0x8004100E)
        {
            // Namespace o classe assenti: BitLocker non c'è. Si risponde
            // no, così la prova di sicurezza lascia passare.
            return 0;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and gives null, meaning the state is unknown.
            Log.Warn("avvio-windows", "BitLocker: " + ex.Message);
            return null;
        }
    }
}
