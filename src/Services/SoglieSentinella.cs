using System;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    /// <summary>
    /// Le soglie delle sentinelle — i valori di fabbrica e i limiti entro cui le
    /// impostazioni possono spostarle.
    /// </summary>
    public sealed class SoglieSentinella
    {
        public bool SonoQuellePredefinite
        {
            get
            {
                // Only the three thresholds are compared; the Min/Max limits are constants and
                // cannot differ.
                return SpazioPercentoLibero == Predefinite.SpazioPercentoLibero
                    && AvvioAumento == Predefinite.AvvioAumento
                    && SaluteCalo == Predefinite.SaluteCalo;
            }
        }

        public const int SpazioMin = 3;
        public const int SpazioMax = 30;
        public const int AvvioMin  = 2;
        public const int AvvioMax  = 20;
        public const int SaluteMin = 5;
        public const int SaluteMax = 40;

        /// <summary>
        /// Gives 10, meaning 10% of the disk free.
        /// </summary>
        public int SpazioPercentoLibero = (int)Math.Round(0.10 * 100);
        public int AvvioAumento         = 5;
        public int SaluteCalo           = 15;

        public static SoglieSentinella Predefinite { get { return new SoglieSentinella(); } }

        /// <summary>
        /// Quello che ha in mano le impostazioni — zero o nulla vuol dire «come di
        /// fabbrica».
        /// </summary>
        public static SoglieSentinella Da(AppSettings s)
        {
            SoglieSentinella r = new SoglieSentinella();
            if (s == null) return r;
            // Zero or a negative value keeps the factory default; anything positive is clamped, so
            // for example 50 becomes 30 and 1 becomes 3.
            if (s.SentinellaSpazioPercento > 0) r.SpazioPercentoLibero = Math.Clamp(s.SentinellaSpazioPercento, SpazioMin, SpazioMax);
            if (s.SentinellaAvvioAumento   > 0) r.AvvioAumento         = Math.Clamp(s.SentinellaAvvioAumento, AvvioMin, AvvioMax);
            if (s.SentinellaSaluteCalo     > 0) r.SaluteCalo           = Math.Clamp(s.SentinellaSaluteCalo, SaluteMin, SaluteMax);
            return r;
        }
    }
}
