/*
 * Builds the two-step guide for creating a restore point: first turning on System Protection, then
 * creating the point. As in the other guides, each step condition and message calls the state
 * function afresh, so it reads the current state rather than one taken when the engine was built.
 * MessaggioProtezione and MessaggioCrea choose their texts from flags of that state. MessaggioFine
 * is the fixed text passed for after the last step.
 */
using System;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    // GuidaDelRipristino — la guida di Opzioni e privacy › "Il punto di ritorno", a 2 passi:
    // accendere la Protezione sistema, creare un punto.
    public static class GuidaDelRipristino
    {
        // I passi della pagina: accendere la Protezione sistema, poi il pulsante Crea.
        // Identificatori interni, non si leggono.
        public const string Protezione = "protezione";
        /// <summary>
        /// Both constants are the identifiers of the two PassoDiGuida entries in CreaIlMotore, in
        /// the same order.
        /// </summary>
        public const string Crea = "crea";

        /// <summary>
        /// Throws on a null state function before any lambda captures it.
        /// </summary>
        public static MotoreDelCoach CreaIlMotore(Func<StatoDelRipristinoPerIlCoach> stato)
        {
            if (stato == null)
            {
                throw new ArgumentNullException(nameof(stato));
            }

            // The first condition also holds while Creando is true, so step one counts as met
            // during a creation even before ProtezioneAccesa reads true. The second condition
            // needs Creato true and Creando false, so a creation that is still running never
            // completes the last step.
            return new MotoreDelCoach(new System.Collections.Generic.List<PassoDiGuida>
            {
                new PassoDiGuida(Protezione,
                    () => stato().ProtezioneAccesa || stato().Creando,
                    () => MessaggioProtezione(stato()),
                    finale: false),
                new PassoDiGuida(Crea,
                    () => stato().Creato && !stato().Creando,
                    () => MessaggioCrea(stato()),
                    finale: true)
            }, (Func<MessaggioDelCoach>)(() => MessaggioFine()), null);
        }

        private static MessaggioDelCoach MessaggioProtezione(StatoDelRipristinoPerIlCoach s)
        {
            // Any non-blank Impedimento takes priority over the other two cases: it is appended to
            // the instruction through {0} and also shown on its own as the reason.
            bool bloccata = !string.IsNullOrWhiteSpace(s.Impedimento);
            // With no Impedimento, ChiedeConferma selects the text about the confirmation
            // question; otherwise the text explains that protection is off and where to start.
            string cosa = bloccata
                ? Loc.T("Da qui adesso non si può: lo dice la fascia evidenziata. {0}", "From here it isn't possible right now: the highlighted band says why. {0}", s.Impedimento)
                : s.ChiedeConferma
                    ? Loc.T("La pagina chiede se accendere la Protezione sistema: premi “Accendi e crea il punto” nel riquadro evidenziato.", "The page asks whether to turn on System Protection: press “Turn on and create the point” in the highlighted box.")
                    : Loc.T("La Protezione sistema di Windows è spenta: senza, i punti non si possono creare. Premi “Crea un punto” nella fascia evidenziata: BraleTra chiede se accenderla.", "Windows System Protection is off: without it, points can't be created. Press “Create a point” in the highlighted band: BraleTra asks whether to turn it on.");
            return new MessaggioDelCoach(
                "",
                Loc.T("Accendi la Protezione sistema", "Turn on System Protection"),
                cosa,
                Loc.T("È la funzione di Windows che conserva i punti: usa una parte dello spazio del disco.", "It is the Windows feature that keeps the points: it uses part of the drive space."),
                bloccata ? s.Impedimento : Loc.T("La Protezione sistema è ancora spenta.", "System Protection is still off."),
                Loc.T("Protezione sistema accesa", "System Protection on"));
        }

        /// <summary>
        /// Creando selects both the instruction and the reason, so while Windows is working the
        /// message only asks the user to wait.
        /// </summary>
        private static MessaggioDelCoach MessaggioCrea(StatoDelRipristinoPerIlCoach s)
        {
            return new MessaggioDelCoach(
                "",
                Loc.T("Crea il punto", "Create the point"),
                s.Creando
                    ? Loc.T("Windows sta creando il punto: può richiedere 30-60 secondi. Aspetta che finisca.", "Windows is creating the point: it can take 30-60 seconds. Wait for it to finish.")
                    : Loc.T("Premi “Crea un punto” nella fascia evidenziata. Windows impiega circa un minuto.", "Press “Create a point” in the highlighted band. Windows takes about a minute."),
                Loc.T("Un punto salva le impostazioni di Windows e i programmi, non i tuoi file: per quelli c'è il Backup.", "A point saves Windows settings and programs, not your files: for those there is the Backup."),
                s.Creando ? Loc.T("La creazione non è ancora finita.", "The creation hasn't finished yet.")
                : Loc.T("Il punto non è ancora stato creato: manca “Crea un punto”. Se un tentativo non è riuscito, il motivo è scritto sotto la fascia.", "The point hasn't been created yet: “Create a point” is missing. If an attempt didn't succeed, the reason is written below the band."),
                Loc.T("punto creato", "point created"));
        }

        /// <summary>
        /// Fixed texts with the last three arguments empty; it reads no state.
        /// </summary>
        private static MessaggioDelCoach MessaggioFine()
        {
            return new MessaggioDelCoach(
                "",
                Loc.T("Punto di ripristino creato", "Restore point created"),
                Loc.T("Fatto: il punto nuovo è nell'elenco “Punti salvati”. Se un giorno Windows fa i capricci, da lì si torna a oggi.", "Done: the new point is in the “Saved points” list. If Windows misbehaves one day, from there you can go back to today."),
                "", "", "");
        }
    }
}
