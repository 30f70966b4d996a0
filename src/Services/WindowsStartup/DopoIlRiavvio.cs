using System.Collections.Generic;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>
    /// Quello che si sa dopo il riavvio, letto tutto prima in un solo posto: le letture di
    /// sistema (riavvio, esito dell'avvio, bandiere in attesa) e le riparazioni stanno
    /// qui, così il controllo e la cura dopo il riavvio possono farsi in prova.
    /// </summary>
    public sealed class LettureDopoIlRiavvio
    {
        public System.DateTime UltimoAvvio { get; set; }
        /// <summary>
        /// Set when the object is built, not at read time, so a test can fix "now" when it compares
        /// it with UltimoAvvio.
        /// </summary>
        public System.DateTime Adesso { get; set; } = System.DateTime.Now;

        /// <summary>Il controllo del disco è in coda.</summary>
        public bool? ControlloDelDiscoInAttesa { get; set; }
        /// <summary>Quando è stato fatto, se Windows ha registrato l'evento.</summary>
        public System.DateTime? ControlloDelDiscoFattoIl { get; set; }
        /// <summary>Il sistema ha suggerito il controllo del disco.</summary>
        public bool? DiscoDaControllare { get; set; }
        /// <summary>La riparazione dei file del sistema è in coda per il prossimo riavvio.</summary>
        public bool? RiparazioneFileInSospeso { get; set; }
        /// <summary>Windows aspetta il riavvio per installare gli aggiornamenti.</summary>
        public bool? AggiornamentiAspettanoRiavvio { get; set; }

        public string ControlloDelDiscoResoconto { get; set; } = "";

        /// <summary>Gli aggiornamenti di Windows installati.</summary>
        public System.Collections.Generic.List<VoceStoricoWu> StoricoAggiornamenti { get; set; }

        /// <summary>
        /// Supplied from outside, so the check and the fix after restart can run in a test without
        /// touching the system.
        /// </summary>
        public System.Func<string, DiagnosiGuaio> Diagnosi { get; set; }
        public System.Func<string, EsitoDopoIlRiavvio> Lavoro { get; set; }
    }

    /// <summary>Il risultato della riparazione di questo passo: l'avvio migliorato lo dice il chiamante.</summary>
    public sealed class EsitoDopoIlRiavvio
    {
        public string Testo { get; set; } = "";
        /// <summary>
        /// Null when the outcome could not be determined, as opposed to false for a failure.
        /// </summary>
        public bool? Riuscita { get; set; }
    }
}
