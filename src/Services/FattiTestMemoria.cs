using System;
using System.Collections.Generic;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    /// <summary>
    /// I fatti del test della memoria di Windows: l'ultimo test e il suo esito, la
    /// prenotazione, gli ultimi tentativi, i blocchi e gli errori hardware.
    /// </summary>
    public sealed class FattiTestMemoria
    {
        /// <summary>Si è riuscito a leggere qualcosa.</summary>
        public bool Letto { get; set; }

        /// <summary>
        /// Null means not known, distinct from false, for the test date and its outcome.
        /// </summary>
        public DateTime? UltimoTest { get; set; }
        public bool? ConErrori { get; set; }

        public bool? Prenotato { get; set; }
        public DateTime? UltimoTentativo { get; set; }
        public string? UltimoRisultato { get; set; }
        public DateTime? UltimoAvvio { get; set; }

        /// <summary>
        /// Each entry keeps when and a readable sentence; both lists start empty, never null.
        /// </summary>
        public List<(DateTime Quando, string Frase)> Blocchi { get; set; } = new();
        public List<DateTime> ErroriHardware { get; set; } = new();
    }
}
