namespace BraleTra.Services
{
    /// <summary>
    /// Per un errore che si ripete: quante volte, la causa trovata, cosa fare e il
    /// rimedio da proporre.
    /// </summary>
    public sealed class CausaDelGiorno
    {
        public string Errore { get; set; } = "";
        public string Chiave { get; set; } = "";
        public int Volte { get; set; }
        public string Causa { get; set; } = "";
        public string CosaFare { get; set; } = "";
        /// <summary>Chiave del rimedio da proporre.</summary>
        public string Rimedio { get; set; } = "";
    }
}
