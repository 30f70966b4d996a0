/*
 * Holds the details of one network adapter and turns its state into the address text shown to the
 * user.
 */
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    public class NetworkInfo
    {
        public string Name { get; set; } = "";
        public string Status { get; set; } = "";
        public string IpAddress { get; set; } = "";
        public bool IsConnected { get; set; }

        public static string TestoIndirizzo(bool su, bool? abilitata, string? ipv4)
        {
            // Only an explicit false for abilitata gives "disabled"; null counts as simply not
            // connected.
            if (!su)
                return abilitata == false
                    ? Loc.T("disattivata", "disabled")
                    : Loc.T("scollegata", "not connected");
            if (string.IsNullOrWhiteSpace(ipv4) || EIndirizzoDiRiserva(ipv4))
                return Loc.T("nessun indirizzo dalla rete", "no address from the network");
            return ipv4;
        }

        /// <summary>
        /// Addresses starting with 169.254. are self-assigned link-local ones, so they are shown as
        /// no address from the network.
        /// </summary>
        public static bool EIndirizzoDiRiserva(string? ipv4)
            => ipv4?.StartsWith("169.254.", System.StringComparison.Ordinal) == true;
    }
}
