using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>
    /// La rete lenta non è una sola causa. Qui si misurano i tratti che degradano quel che
    /// si digita: se l'aggancio radio del Wi-Fi è debole, se il router al primo salto
    /// risponde bene, e se il risolutore dei nomi di dominio usato da Windows è
    /// raggiungibile.
    /// </summary>
    public sealed class DiagnosiReteLenta : DiagnosiGuaio
    {
        /// <summary>
        /// Initialised to empty objects, so the report can read them even when a measurement did
        /// not run.
        /// </summary>
        public FattiReteLenta Fatti { get; set; } = new();

        /// <summary>Il tratto responsabile, vuoto se nessuno è cattivo.</summary>
        public string Collo { get; set; } = "";

        /// <summary>Le misure di ping grezze, per poterle rileggere nel rapporto.</summary>
        public StatPing Router { get; set; } = new();
        public StatPing Internet { get; set; } = new();

        /// <summary>
        /// Going back to startup is never suggested for a slow network.
        /// </summary>
        public override bool VediAvvioHaSenso => false;
    }
}
