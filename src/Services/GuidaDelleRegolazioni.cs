/*
 * Builds the two-step guide for choosing and then applying system tweaks. Each condition and
 * message calls the state function afresh on every use, so the steps follow the live state.
 * MessaggioScegli and MessaggioApplica choose among their texts using the Lette, DaApplicare and
 * StaLavorando flags of that state. MessaggioFine is the fixed closing message.
 */
using System;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    // GuidaDelleRegolazioni — la guida di Tutte le impostazioni, a 2 passi: scegliere le
    // regolazioni, poi applicare.
    //
    // Chiave dei passi: scegliere le regolazioni → applicare le scelte. Identificatori
    // interni, non si leggono.
    public static class GuidaDelleRegolazioni
    {
        /// <summary>
        /// Both constants are the identifiers of the two PassoDiGuida entries in Crea, in this
        /// order.
        /// </summary>
        public const string Scegli = "scegli";
        public const string Applica = "applica";

        /// <summary>
        /// Throws on a null state function before the lambdas capture it.
        /// </summary>
        public static MotoreDelCoach Crea(Func<StatoDelleRegolazioniPerIlCoach> stato)
        {
            if (stato == null)
            {
                throw new ArgumentNullException(nameof(stato));
            }

            // The choice step is met when at least one tweak is ticked, or when work is running
            // after the reading is done, so an apply that has already started counts as past the
            // choice. The apply step needs Applicate true and StaLavorando false: with Applicate
            // true but StaLavorando still true, it is not yet met.
            return new MotoreDelCoach(new System.Collections.Generic.List<PassoDiGuida>
            {
                new PassoDiGuida(Scegli,
                    () => stato().Scelte > 0 || (stato().StaLavorando && stato().Lette),
                    () => MessaggioScegli(stato()),
                    finale: false),
                new PassoDiGuida(Applica,
                    () => stato().Applicate && !stato().StaLavorando,
                    () => MessaggioApplica(stato()),
                    finale: true)
            }, () => MessaggioFine(), null);
        }

        private static MessaggioDelCoach MessaggioScegli(StatoDelleRegolazioniPerIlCoach s)
        {
            // Checks the reading first, so until Lette is true neither DaApplicare nor the tick
            // count affects the text. With Lette true and DaApplicare 0, the text says there is
            // nothing to choose, although the step condition still needs a tick or running work
            // before it is met.
            string cosa = !s.Lette
                ? Loc.T("BraleTra sta leggendo come è regolato Windows: basta aspettare.", "BraleTra is reading how Windows is set: just wait.")
                : s.DaApplicare == 0
                    ? Loc.T("Le regolazioni sono già tutte applicate: non c'è niente da scegliere. Puoi uscire dalla guida.", "The tweaks are already all applied: there is nothing to choose. You can leave the guide.")
                    : Loc.T("Nell'elenco evidenziato metti la spunta sulle regolazioni che vuoi. Ogni riga dice cosa cambia; la colonna “Stato” dice se è già applicata.", "In the highlighted list tick the tweaks you want. Each row says what changes; the “Status” column says whether it is already applied.");

            // Same order of checks as cosa, so the instruction and the reason always match.
            string perche = !s.Lette ? Loc.T("La lettura non è ancora finita.", "The reading hasn't finished yet.")
                : s.DaApplicare == 0 ? Loc.T("Non ci sono regolazioni da applicare.", "There are no tweaks to apply.")
                : Loc.T("Nessuna regolazione ha la spunta.", "No tweak is ticked.");

            return new MessaggioDelCoach(
                "",
                Loc.T("Scegli le regolazioni", "Choose the tweaks"),
                cosa,
                Loc.T("Ogni regolazione si toglie quando si vuole, una alla volta o tutte con “Ripristina tutto”.", "Each tweak can be removed whenever you want, one at a time or all with “Restore all”."),
                perche, Loc.N(s.Scelte, "1 regolazione scelta", "{0} regolazioni scelte", "1 tweak chosen", "{0} tweaks chosen"));
        }

        /// <summary>
        /// StaLavorando selects both the instruction and the reason, so while tweaks are being
        /// applied the message only asks the user to wait.
        /// </summary>
        private static MessaggioDelCoach MessaggioApplica(StatoDelleRegolazioniPerIlCoach s)
        {
            return new MessaggioDelCoach(
                "",
                Loc.T("Applica", "Apply"),
                s.StaLavorando
                    ? Loc.T("BraleTra sta applicando le regolazioni: aspetta che finisca.", "BraleTra is applying the tweaks: wait for it to finish.")
                    : Loc.T("Premi “Applica le selezionate” nella barra evidenziata in fondo: BraleTra mostra l'elenco e chiede conferma.", "Press “Apply selected” in the highlighted bar at the bottom: BraleTra shows the list and asks for confirmation."),
                Loc.T("Prima di cambiare, BraleTra si segna com'era: così si può tornare indietro.", "Before changing, BraleTra notes how it was: that way you can go back."),
                s.StaLavorando ? Loc.T("L'applicazione non è ancora finita.", "Applying hasn't finished yet.")
                : Loc.T("Le regolazioni scelte non sono ancora applicate: manca “Applica le selezionate”.", "The chosen tweaks aren't applied yet: “Apply selected” is missing."),
                Loc.T("regolazioni applicate", "tweaks applied"));
        }

        /// <summary>
        /// Fixed texts that read no state; the last three arguments are empty.
        /// </summary>
        private static MessaggioDelCoach MessaggioFine()
        {
            return new MessaggioDelCoach(
                "",
                Loc.T("Regolazioni applicate", "Tweaks applied"),
                Loc.T("Fatto: nell'elenco le regolazioni applicate hanno lo stato “OK”. Per toglierne una c'è “Annulla” sulla sua riga; per toglierle tutte, “Ripristina tutto”.", "Done: in the list the applied tweaks have the “OK” status. To remove one there is “Undo” on its row; to remove them all, “Restore all”."),
                "", "", "");
        }
    }
}
