using System;
using System.Collections.Generic;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.ViewModels
{
    /// <summary>
    /// Un servizio che è stato fatto ripartire dopo, con il testo del pulsante per rimetterlo com'era.
    /// </summary>
    public sealed class ServizioFattoPartireDopo
    {
        public string Id { get; set; } = "";
        public string Nome { get; set; } = "";
        /// <summary>
        /// This is worked out on every read from Nome, so it follows later changes to Nome and to
        /// the language.
        /// </summary>
        public string NomePulsante => Loc.T("Rimetti com’era: {0}", "Put back as it was: {0}", Nome);
    }

    /// <summary>
    /// Il risultato della lettura dell'ultimo avvio reale del PC.
    /// </summary>
    public sealed class LetturaAvvioReale
    {
        /// <summary>
        /// These may be null, unlike the lists below, which start out empty.
        /// </summary>
        public List<AccensioneLetta>? Accensioni { get; set; }
        public List<VoceRitardoAvvio>? Ritardi { get; set; }
        public FotoAccensione? Foto { get; set; }
        /// <summary>
        /// -1 se non lo sappiamo.
        /// </summary>
        public double MillisecondiSchedaMadre { get; set; } = -1;
        public List<FotoAccensione> TutteLeFoto { get; set; } = new();
        public DateTime? Accesa { get; set; }
        public List<string> ServiziRitardati { get; set; } = new();
        public List<RimedioFatto> Rimedi { get; set; } = new();
    }
}
