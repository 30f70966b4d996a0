#nullable enable

namespace BraleTra.Cervello
{
    // Una procedura: la chiave, le parole che la richiamano, la risposta e
    // i passi da seguire.
    public sealed class VoceProcedura
    {
        public string Chiave = "";
        public string[] Parole = new string[0];
        public string Risposta = "";
        public string[] Passi = new string[0];

        /// <summary>
        /// A null parole, risposta or passi becomes an empty array or empty string, so readers
        /// never see null in those fields.
        /// </summary>
        public VoceProcedura(string chiave, string[]? parole, string? risposta, string[]? passi)
        {
            Chiave = chiave;
            Parole = parole ?? new string[0];
            Risposta = risposta ?? "";
            Passi = passi ?? new string[0];
        }
    }
}
