using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Il firewall vero: si legge come lo legge il controllo della protezione, e si accende o si
/// spegne per profilo con netsh advfirewall.
/// </summary>
public sealed class MondoFirewallVero : IMondoFirewall
{
    public FattiFirewall Leggi() => ProtezioneDiBase.LeggiFirewall(true);

    public bool Imposta(int profili, bool acceso)
    {
        bool ok = true, fatto = false;
        foreach (var (maschera, nome) in new[] { (ProtezioneDiBase.ProfiloDominio, "domainprofile"), (ProtezioneDiBase.ProfiloPrivato, "privateprofile"), (ProtezioneDiBase.ProfiloPubblico, "publicprofile") })
        {
            if ((profili & maschera) == 0) continue;
            var r = ProcessRunner.Run("netsh.exe", new[] { "advfirewall", "set", nome, "state", acceso ? "on" : "off" }, 30_000);
            if (!r.Ok) Log.Warn("mondo-firewall", nome + ": " + ProcessRunner.Describe(r));
            ok &= r.Ok;
            fatto = true;
        }
        return ok && fatto;
    }
}
