using System.Collections.Generic;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>
    /// Una voce nel resoconto degli interventi: cosa si e' fatto, quando, com'e' andata e cio' che
    /// serve per annullarlo.
    /// </summary>
    public sealed class VoceCura
    {
        public string Id { get; set; } = "";
        public string Chiave { get; set; } = "";
        public string Cosa { get; set; } = "";
        public string Servizio { get; set; } = "";
        public System.DateTime Quando { get; set; }
        /// <summary>
        /// The default value means there is no startup mode to put back.
        /// </summary>
        public TipoAvvio AvvioPrima { get; set; }
        public bool Riuscita { get; set; }
        /// <summary>Le cartelle messe in quarantena, come erano e dove sono: per tornare indietro.</summary>
        public List<CartellaMessaDaParte> Cartelle { get; set; } = new List<CartellaMessaDaParte>();
        /// <summary>
        /// Non-empty text counts as a restore point for Annullabile. Nothing here checks what it
        /// points to.
        /// </summary>
        public string Ripristino { get; set; } = "";
        /// <summary>Si puo' ancora annullare: c'e' un avvio da rimettere, una cartella o un ripristino,
        /// e la voce non e' gia' stata annullata ne' cancellata.</summary>
        public bool Annullabile => (AvvioPrima != default(TipoAvvio) || (Cartelle?.Count ?? 0) > 0 || (Ripristino ?? "").Length > 0) && !Annullata && !Cancellata;
        /// <summary>
        /// Both Cancellata and Annullata exclude the entry from undoing, whatever else it holds.
        /// </summary>
        public bool Cancellata { get; set; }
        public System.DateTime? CancellataIl { get; set; }
        public bool Annullata { get; set; }
        public System.DateTime? AnnullataIl { get; set; }
        /// <summary>
        /// null means the result after the restart is not known yet.
        /// </summary>
        public bool? RiuscitaDopoIlRiavvio { get; set; }
        public string Passo { get; set; } = "";
        public bool NotificatoDopoIlRiavvio { get; set; }
        public string DopoIlRiavvio { get; set; } = "";
        public string EsitoDopoIlRiavvio { get; set; } = "";
        /// <summary>
        /// Starts empty, so callers can add entries without a null check.
        /// </summary>
        public Dictionary<string, string> Dati { get; set; } = new Dictionary<string, string>();
        public string Esito { get; set; } = "";
    }

    /// <summary>Una cartella spostata in quarantena, come era e dove e' adesso.</summary>
    public sealed class CartellaMessaDaParte
    {
        public string Originale { get; set; } = "";
        public string Copia { get; set; } = "";
    }
}
