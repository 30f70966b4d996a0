/*
 * Records one extra backup's details and last outcome, and flags it when its last success is too
 * old per Soglie, or when it never succeeded and its last attempt failed.
 */
using System;
using System.Linq;

namespace BraleTra.Services
{
    public sealed class AltroBackup
    {
        public string Nome = "";
        public string Come = "";
        public string Attivita = "";
        public string Destinazione = "";
        public DateTime? UltimaRiuscita;
        public bool UltimoNonRiuscito;
        public DateTime? UltimoTentativo;

        public bool Vecchia(DateTime adesso)
        {
            if (UltimaRiuscita == null) return false;
            // Counts whole calendar days, ignoring time of day; a success dated after adesso
            // counts as 0 days.
            return Soglie.BackupVecchio(Math.Max(0, (int)(adesso.Date - UltimaRiuscita.Value.Date).TotalDays));
        }

        public bool NonProtegge(DateTime adesso)
            => Vecchia(adesso) || (UltimaRiuscita == null && UltimoTentativo != null && UltimoNonRiuscito);
    }
}
