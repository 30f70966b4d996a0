using Microsoft.Win32;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Services
{
    /// <summary>
    /// Stato dei servizi di Windows Update.
    /// </summary>
    public class WindowsUpdateInfo
    {
        /// <summary>Windows Update (wuauserv) risponde</summary>
        public bool ServiceRunning { get; set; }

        /// <summary>Stato leggibile di wuauserv</summary>
        public string ServiceStatus { get; set; } = "";

        /// <summary>Trasferimento in background (BITS) risponde</summary>
        public bool BitsServiceRunning { get; set; }

        /// <summary>wuauserv è disattivato</summary>
        public bool ServizioDisattivato { get; set; }

        /// <summary>BITS è disattivato</summary>
        public bool BitsDisattivato { get; set; }
    }
}
