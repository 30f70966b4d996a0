namespace BraleTra.Cervello
{
    /// <summary>Una misura: il valore, da dove viene e come è cambiata nel mese.</summary>
    public sealed class Segnale
    {
        /// <summary>
        /// The key is the same string used in StatoPc; values mean nothing unless Misurato is true.
        /// </summary>
        public string Chiave { get; set; } = "";
        public double Valore { get; set; }
        public bool Misurato { get; set; }
        public string Testo { get; set; } = "";
        public string Tendenza { get; set; } = "";
        public double VariazioneMese { get; set; }
        public string Fonte { get; set; } = "";

        /// <summary>Una chiave senza numero.</summary>
        public static Segnale NonMisurato(string chiave)
            => new Segnale { Chiave = chiave, Misurato = false };
    }
}
