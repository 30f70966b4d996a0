namespace BraleTra.Cervello
{
    /// <summary>
    /// Una voce del catalogo dei valori normali: la grandezza di cui si parla e com'è fatto
    /// un numero "a posto" per lei.
    /// </summary>
    public sealed class VoceValoreNormale
    {
        /// <summary>Chiave della voce.</summary>
        public string Chiave; public string Nome, Normale; public string[] Parole;
        /// <summary>La frase di riconoscimento della voce.</summary>
        public string Segnale;
        /// <summary>Quando il valore normale cambia in base a un dato del momento.</summary>
        public string Quando;
        /// <summary>Cosa succede se il valore è fuori dalla norma, in parole normali.</summary>
        public string Sintomo;
        /// <summary>
        /// Every text argument except chiave is turned from null into an empty string, and a null
        /// parole becomes an empty array. Readers of those fields never meet null, but Chiave keeps
        /// whatever was passed, null included. The segnale argument is optional and defaults to
        /// empty.
        /// </summary>
        public VoceValoreNormale(string chiave, string nome, string[] parole, string normale,
            string quando, string sintomo, string segnale = "")
        { Chiave = chiave; Nome = nome ?? ""; Parole = parole ?? new string[0]; Normale = normale ?? ""; Quando = quando ?? ""; Sintomo = sintomo ?? ""; Segnale = segnale ?? ""; }
    }
}
