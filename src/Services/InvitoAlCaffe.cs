/*
 * Decides whether to show the coffee invitation on Ko-fi after a cure, and supplies its title,
 * sentence, explanation and button text in Italian or English through Loc.T. DaMostrare uses only
 * its arguments, so the caller passes in the current time and the time of the last invitation.
 */
using System;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    // La riga dopo la cura: l'invito a offrire un caffè su Ko-fi.
    public static class InvitoAlCaffe
    {
        public const double SecondiVisibili = 15.0;
        public const int GiorniFraDueInviti = 60;

        // Solo dopo una cura riuscita, senza problemi aperti, e non piu' spesso di ogni 60 giorni.
        public static bool DaMostrare(
            bool acceso,
            bool riuscitaVerificata,
            bool annullo,
            bool problemiAperti,
            bool silenzio,
            DateTime? ultimaVolta,
            DateTime adesso,
            bool donazioniAttive,
            bool invitoDellaCura)
        {
            // Any single off switch rules the invitation out, whatever the outcome of the cure.
            if (!acceso || !donazioniAttive || !invitoDellaCura) return false;
            if (!riuscitaVerificata || annullo) return false;
            if (problemiAperti || silenzio) return false;
            // The gap is counted in fractional days: 59.5 days after the last invitation gives
            // false, 60 gives true, and a last time in the future gives false.
            if (ultimaVolta.HasValue) return (adesso - ultimaVolta.Value).TotalDays >= GiorniFraDueInviti;
            // Never shown before, so it can be shown now.
            return true;
        }

        public static string Titolo => Loc.T("BraleTra ti ha aiutato?", "Did BraleTra help you?");
        /// <summary>
        /// The sentence is followed by ComeFunziona after a space, so the text in either language
        /// explains what opening the page leads to.
        /// </summary>
        public static string Frase  =>
            Loc.T("Se vuoi, offrimi un caffè.", "If you like, buy me a coffee.") + " " + ComeFunziona;
        public static string ComeFunziona =>
            Loc.T("Si apre la pagina di BraleTra su Ko-fi (in inglese): scegli quanti caffè offrire, puoi lasciare un messaggio e paghi senza registrarti.",
                  "The BraleTra page on Ko-fi opens: choose how many coffees to give, you can leave a message and pay without signing up.");
        public static string Azione => Loc.T("Offri un caffè", "Buy a coffee");

        public static readonly TimeSpan AttesaDopoLaCura = TimeSpan.FromSeconds(20);
    }
}
