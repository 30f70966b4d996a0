using System;

namespace BraleTra.Helpers
{
    /// <summary>
    ///   Segna un metodo o una proprietà che agisce senza chiedere conferma
    ///   e ne annota il perché per chi legge il codice.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false)]
    public sealed class SenzaDomandaAttribute : Attribute
    {
        /// <summary>Perché una chiamata del genere non chiede conferma:
        /// è un elenco chiuso, così il compilatore segnala una causa
        /// nuova o sbagliata invece di accettare un testo libero.</summary>
        public enum Perche
        {
            /// <summary>Scambio di un interruttore sì/no.</summary>
            Interruttore,
            /// <summary>Il chiamante ha già annullato l'operazione lui.</summary>
            Annullo,
            /// <summary>Il chiamante ha già chiesto conferma lui e propaga
            /// il risultato: la seconda sarebbe la stessa domanda detta due volte.</summary>
            ChiestoDaChiChiama,
            /// <summary>La domanda è già nella pagina, fatta prima di
            /// chiamare: la seconda sarebbe la stessa domanda ripetuta.</summary>
            DomandaNellaPagina,
            /// <summary>Modifica del modulo: il campo cambiato è davanti
            /// agli occhi, la conferma non aggiunge nulla.</summary>
            Modulo,
            /// <summary>Un'azione programmata.</summary>
            Programmato,
            /// <summary>Scelta tra serie selezionate: è un gesto voluto.</summary>
            SceltaDiSerie,
            /// <summary>Scelta con le spunte: chi ha segnato ha già deciso.</summary>
            SceltaConLeSpunte,
        }

        /// <summary>Il motivo e, facoltativa, la parte del programma.</summary>
        public SenzaDomandaAttribute(Perche motivo, string chi = "")
        {
            // Chi defaults to an empty string, never null, when omitted.
            Motivo = motivo;
            Chi = chi;
        }

        /// <summary>Il perché, dall'elenco sopra.</summary>
        public Perche Motivo { get; }
        /// <summary>La pagina o la parte del programma (testo libero,
        /// opzionale: il motivo deve bastare a capire chi è stato).</summary>
        public string Chi { get; }
    }
}
