using System;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Una situazione che l'assistente sa riconoscere dallo stato del PC: la sua chiave, la causa
    /// da spiegare, la schermata e l'abilità che se ne occupano, e come la si legge e la si
    /// conferma dalle misure.
    /// </summary>
    public sealed class Situazione
    {
        public string Chiave { get; init; } = "";
        public string Causa { get; init; } = "";
        public string Schermata { get; init; } = "";
        public string Skill { get; init; } = "";

        /// <summary>Se la misura che serve è stata presa; senza, vale presa ogni volta che c'è uno stato.</summary>
        public Func<StatoPc, bool>? Letto { get; init; }

        /// <summary>Se lo stato conferma la situazione; senza, non la conferma mai.</summary>
        public Func<StatoPc, bool>? Verifica { get; init; }

        /// <summary>La misura da dire, quando la situazione è confermata.</summary>
        public Func<StatoPc, string>? Misura { get; init; }

        /// <summary>Che cosa dire quando la misura c'è ma non conferma.</summary>
        public string SeNonConfermata { get; init; } = "";

        /// <summary>Su che cosa agisce l'abilità (per esempio il programma da chiudere).</summary>
        public Func<StatoPc, string>? Bersaglio { get; init; }

        /// <summary>L'etichetta del pulsante dell'abilità, quando c'è un bersaglio.</summary>
        public Func<StatoPc, string>? EtichettaAzione { get; init; }
    }
}
