/*
 * Holds one structured list entry made of six text fields, built either directly or by copying the
 * matching fields of a Causa.
 */
namespace BraleTra.Cervello
{
    /// <summary>Una voce di lista strutturata.</summary>
    public sealed class VoceElencata
    {
        public string Titolo { get; set; } = "";
        public string Spiegazione { get; set; } = "";
        public string CosaFare { get; set; } = "";
        public string Fatto { get; set; } = "";
        /// <summary>Skill associata alla voce</summary>
        public string Skill { get; set; } = "";
        /// <summary>Schermata da aprire per farlo</summary>
        public string Schermata { get; set; } = "";

        public VoceElencata() { }

        /// <summary>
        /// Only the title is required; every null argument becomes an empty string, so the
        /// properties start non-null whichever constructor is used.
        /// </summary>
        public VoceElencata(
            string titolo,
            string spiegazione = "",
            string skill = "",
            string schermata = "",
            string fatto = "",
            string cosaFare = "")
        {
            Titolo = titolo ?? "";
            Spiegazione = spiegazione ?? "";
            Skill = skill ?? "";
            Schermata = schermata ?? "";
            Fatto = fatto ?? "";
            CosaFare = cosaFare ?? "";
        }

        /// <summary>
        /// Returns null for a null Causa; otherwise Perche fills Spiegazione and the other fields
        /// copy across by name, without the empty-string substitution the constructor applies.
        /// </summary>
        public static VoceElencata DaCausa(Causa c)
            => c == null ? null : new VoceElencata
            {
                Titolo = c.Titolo,
                Spiegazione = c.Perche,
                CosaFare = c.CosaFare,
                Fatto = c.Fatto,
                Skill = c.Skill,
                Schermata = c.Schermata,
            };
    }
}
