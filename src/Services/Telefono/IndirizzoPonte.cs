namespace BraleTra.Services.Telefono
{
    /// <summary>
    /// L'indirizzo del ponte tra il telefono e il computer.
    /// </summary>
    public static class IndirizzoPonte
    {
        /// <summary>L'indirizzo di serie del ponte.</summary>
        public const string DiSerie = "https://ponte.example/";

        /// <summary>
        /// L'impostazione che sposta il ponte altrove (per esempio sul ponte di prova,
        /// http://127.0.0.1:PORTA/): la variabile d'ambiente BRALETRA_PONTE.
        /// </summary>
        public const string Impostazione = "BRALETRA_PONTE";

        /// <summary>L'indirizzo in uso: quello dell'impostazione se c'è, altrimenti quello di serie.</summary>
        public static string Base
        {
            get
            {
                var v = (Environment.GetEnvironmentVariable(Impostazione) ?? "").Trim();
                if (v.Length == 0) return DiSerie;
                return v.EndsWith('/') ? v : v + "/";
            }
        }

        /// <summary>
        /// L'indirizzo che il telefono apre per abbinarsi: il codice senza trattini e,
        /// se c'è, l'impronta del PC (&amp;h=).
        /// </summary>
        public static string IndirizzoAbbinamento(string codice, string improntaPc = "")
            => Base + "#c=" + (codice ?? "").Replace("-", "")
               + (string.IsNullOrEmpty(improntaPc) ? "" : "&h=" + improntaPc);
    }
}
