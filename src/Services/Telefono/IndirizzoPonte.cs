namespace BraleTra.Services.Telefono
{
    /// <summary>
    /// L'indirizzo del ponte tra il telefono e il computer.
    /// </summary>
    public static class IndirizzoPonte
    {
        /// <summary>L'indirizzo di serie del ponte.</summary>
        public const string DiSerie = "https://ponte.example/";

        /// <summary>L'indirizzo in uso.</summary>
        public static string Base => DiSerie;

        /// <summary>
        /// L'indirizzo che il telefono apre per abbinarsi: il codice senza trattini e,
        /// se c'è, l'impronta del PC (&amp;h=).
        /// </summary>
        public static string IndirizzoAbbinamento(string codice, string improntaPc = "")
            => Base + "#c=" + (codice ?? "").Replace("-", "")
               + (string.IsNullOrEmpty(improntaPc) ? "" : "&h=" + improntaPc);
    }
}
