using System.Collections.Generic;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Quello che una risposta ha deciso di consegnare a chi guarda il monitor: quale schermata aprire, che cosa precompilarci dentro, e quali campi lasciare vuoti da riempire.
    /// </summary>
    public sealed class Consegna
    {
        /// <summary>
        /// Schermata and Perche do not count: a delivery with only a screen or a reason and no
        /// fields reports nothing to deliver.
        /// </summary>
        public bool HaQualcosa => Campi.Count > 0 || DaCompletare.Count > 0;

        public string Schermata { get; set; } = "";
        public Dictionary<string, string> Campi { get; } = new Dictionary<string, string>();
        public List<string> DaCompletare { get; } = new List<string>();
        public string Perche { get; set; } = "";

        /// <summary>Scrive un valore già pronto in un campo.</summary>
        public Consegna Metti(string campo, string valore)
        {
            // Null or empty names and values are ignored, so an unmeasured value never overwrites
            // a field; writing the same field twice keeps the last value.
            if (!string.IsNullOrEmpty(campo) && !string.IsNullOrEmpty(valore)) Campi[campo] = valore;
            return this;
        }

        /// <summary>Segnala un campo da mostrare vuoto perché l'utente lo riempia, invece di riempirlo con un valore sbagliato.</summary>
        public Consegna Accendi(string campo)
        {
            // Duplicates are dropped, so each field appears once, in the order it was first asked
            // for; the list search is linear, which stays cheap for a handful of fields.
            if (!string.IsNullOrEmpty(campo) && !DaCompletare.Contains(campo)) DaCompletare.Add(campo);
            return this;
        }
    }
}
