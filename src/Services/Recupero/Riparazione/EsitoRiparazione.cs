namespace BraleTra.Services.Recupero.Riparazione
{
    /// <summary>
    /// Il risultato di un tentativo di riparazione.
    /// </summary>
    public sealed class EsitoRiparazione
    {
        /// <summary>True se il file è integro al termine dell'operazione.</summary>
        public bool Riuscita { get; set; }

        /// <summary>
        /// True se il file era già integro e quindi non c'è stato nulla da riparare.
        /// </summary>
        public bool GiaIntegro { get; set; }

        /// <summary>Dove è stata salvata la copia riparata; vuoto se non riuscita.</summary>
        public string PercorsoRiparato { get; set; } = "";

        /// <summary>Che cosa non era a posto nel file.</summary>
        public string Diagnosi { get; set; } = "";

        /// <summary>
        /// Cosa è successo nel tentativo, oppure la ragione per cui non è stato
        /// possibile tentarlo.
        /// </summary>
        public string Esito { get; set; } = "";
    }
}
