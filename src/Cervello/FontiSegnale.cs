/*
 * Defines the two origin labels a measurement can carry in its Fonte, history or live sensor, and
 * turns one into a short phrase for the reader. Any other value, including an empty origin, gives
 * an empty phrase.
 */
using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>Da dove viene una misura.</summary>
    public static class FontiSegnale
    {
        public const string Diario = "diario";
        public const string Sensore = "sensore";

        /// <summary>Come si dice la fonte a chi legge.</summary>
        public static string ComeSiDice(string fonte)
        {
            switch (fonte)
            {
                case Diario:
                    return Loc.T("dal diario di questo computer", "from this computer's history");
                case Sensore:
                    return Loc.T("letto adesso dai sensori", "read just now from the sensors");
                default:
                    return "";
            }
        }
    }
}
