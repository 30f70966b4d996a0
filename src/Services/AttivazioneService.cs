using System.Management;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// L'attivazione di Windows, come la dice il servizio delle licenze di Windows
/// (SoftwareLicensingProduct): attivato, in un periodo di prova, o non attivato.
/// </summary>
public sealed class AttivazioneService
{
    /// <summary>L'identificativo di Windows tra i prodotti del servizio delle licenze.</summary>
    private const string IdDiWindows = "55c92734-d682-4d71-983e-d6ec3f16059f";

    /// <summary>1 se Windows è attivato, 0 se no, -1 se non si legge; con la frase che lo spiega.</summary>
    public (int Attivo, string Spiegazione) Leggi()
    {
        int? stato = null;
        try
        {
            using var cerca = new ManagementObjectSearcher(
                "SELECT LicenseStatus FROM SoftwareLicensingProduct WHERE ApplicationID='" + IdDiWindows + "' AND PartialProductKey IS NOT NULL");
            foreach (ManagementBaseObject o in cerca.Get())
                using (o)
                {
                    int s = Convert.ToInt32(o["LicenseStatus"]);
                    // Con più licenze installate vale quella attiva.
                    if (stato != 1) stato = s;
                }
        }
        catch (Exception ex) { Log.Warn("attivazione", "stato dell'attivazione non letto: " + ex.Message); }
        return Spiega(stato);
    }

    /// <summary>Lo stato della licenza (LicenseStatus) in parole: 1 attivato, 2, 3 e 6 periodi di prova, gli altri non attivato.</summary>
    internal static (int Attivo, string Spiegazione) Spiega(int? licenza) => licenza switch
    {
        null => (-1, ""),
        1 => (1, Loc.T("Windows è attivato: la licenza è a posto.", "Windows is activated: the licence is in order.")),
        2 or 3 or 6 => (0, Loc.T("Windows è in un periodo di prova e non è ancora attivato: si attiva dalle impostazioni di Windows, alla voce Attivazione.",
            "Windows is in a grace period and isn't activated yet: activate it from the Windows settings, under Activation.")),
        _ => (0, Loc.T("Windows non è attivato: alcune impostazioni sono bloccate. Si sistema dalle impostazioni di Windows, alla voce Attivazione.",
            "Windows isn't activated: some settings are locked. You sort it out in the Windows settings, under Activation.")),
    };
}
