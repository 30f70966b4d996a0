/*
 * Produces a cleaned, length-limited form of this computer's name for licence use, returning an
 * empty string on any failure.
 */
using System;
using System.Text;

namespace BraleTra.Services
{
    public static class NomeDelComputer
    {
        public const int Massimo = 40;

        public static string PerLaLicenza()
        {
            try { return Pulisci(Environment.MachineName); }
            catch { return ""; }
        }

        public static string Pulisci(string? s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder();
            string tagliato = s.Trim();
            for (int i = 0; i < tagliato.Length; i++)
            {
                char c = tagliato[i];
                // The limit is checked before adding, so at most Massimo characters are kept; for
                // example "  PC#01  " becomes "PC01".
                if (sb.Length >= Massimo) break;
                if (char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '.' || c == '_')
                    sb.Append(c);
            }
            // The final trim removes spaces left at the edges once the cut is made.
            return sb.ToString().Trim();
        }
    }
}
