/*
 * Builds the five-step file-recovery guide as a MotoreDelCoach, with the steps in this order:
 * disk, search, choice, destination and recovery. Crea takes a function rather than a state
 * object. Every step condition and message builder calls that function again each time it runs, so
 * each one sees the state as it is at that moment. Each Messaggio method turns one state snapshot
 * into a MessaggioDelCoach whose texts depend on that state. MessaggioFine needs no state and is
 * passed separately as the message for after the last step, which is the only one marked finale:
 * true.
 */
using System;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    // GuidaDelRecupero — la guida di Recupero, a 5 passi: scegliere il disco, cercare i file,
    // scegliere i file, dire dove riportarli, recuperare.
    // I nomi dei passi, Disco, Cerca, Scegli, Dove, Recupera, non si leggono.
    public static class GuidaDelRecupero
    {
        /// <summary>
        /// Each constant is the identifier given to one PassoDiGuida in Crea, listed in the same
        /// order as the steps.
        /// </summary>
        public const string Disco = "disco";
        public const string Cerca = "cerca";
        public const string Scegli = "scegli";
        public const string Dove = "dove";
        public const string Recupera = "recupera";

        /// <summary>
        /// Rejects a null state function at once, so the lambdas below can call stato() without
        /// checking it.
        /// </summary>
        public static MotoreDelCoach Crea(Func<StatoDelRecuperoPerIlCoach> stato)
        {
            if (stato == null)
            {
                throw new ArgumentNullException(nameof(stato));
            }

            // In each PassoDiGuida the second argument is the condition read from the state and
            // the third builds that step's message. For example, with HaCercato true,
            // RicercaInCorso false and Trovati 0 the search condition is false, and it is also
            // false while a new search runs even if Trovati is already above zero. The third
            // constructor argument is null here, where GuidaDellEnergia passes cEra.Azzera.
            return new MotoreDelCoach(new System.Collections.Generic.List<PassoDiGuida>
            {
                new PassoDiGuida(Disco,
                    () => stato().Disco.Length > 0,
                    () => MessaggioDisco(stato()),
                    finale: false),
                new PassoDiGuida(Cerca,
                    () => stato().HaCercato && !stato().RicercaInCorso && stato().Trovati > 0,
                    () => MessaggioCerca(stato()),
                    finale: false),
                new PassoDiGuida(Scegli,
                    () => stato().Scelti > 0,
                    () => MessaggioScegli(stato()),
                    finale: false),
                new PassoDiGuida(Dove,
                    () => stato().DestinazionePronta,
                    () => MessaggioDove(stato()),
                    finale: false),
                new PassoDiGuida(Recupera,
                    () => stato().Recuperati && !stato().InCorso,
                    () => MessaggioRecupera(stato()),
                    finale: true)
            }, (Func<MessaggioDelCoach>)(() => MessaggioFine()), null);
        }

        /// <summary>
        /// The drive name read from the state fills the {0} of the short done label; the other
        /// texts are fixed.
        /// </summary>
        private static MessaggioDelCoach MessaggioDisco(StatoDelRecuperoPerIlCoach s)
        {
            return new MessaggioDelCoach(
                "",
                Loc.T("Dove cercare", "Where to search"),
                Loc.T("Nel riquadro evidenziato scegli il disco o la chiavetta dove stava il file. Se non compare, collegalo e premi “Aggiorna l’elenco”.", "In the highlighted box choose the drive or USB drive where the file was. If it isn't listed, plug it in and press “Refresh the list”."),
                Loc.T("Si cerca in un disco alla volta: quello da cui il file è sparito.", "One drive is searched at a time: the one the file disappeared from."),
                Loc.T("Nessun disco è scelto: senza, non c'è dove cercare.", "No drive is chosen: without one there is nowhere to search."),
                Loc.T("disco scelto: {0}", "drive chosen: {0}", s.Disco));
        }

        /// <summary>
        /// Checks RicercaInCorso before HaCercato, so a search that is still running shows the wait
        /// text even when an earlier search already happened. The text naming the drive from
        /// s.Disco appears only when neither flag is set.
        /// </summary>
        private static MessaggioDelCoach MessaggioCerca(StatoDelRecuperoPerIlCoach s)
        {
            string cosa = s.RicercaInCorso ? Loc.T("La ricerca sta lavorando: aspetta che finisca. In cima c'è “Ferma” se serve interromperla.", "The search is running: wait for it to finish. “Stop” is at the top if you need to interrupt it.")
                : s.HaCercato ? Loc.T("La ricerca non ha trovato file. Prova la “Ricerca a fondo” nel riquadro evidenziato: cerca anche i file che hanno perso il nome.", "The search found no files. Try the “Deep search” in the highlighted box: it also looks for files that lost their name.")
                : Loc.T("Si cerca in {0}: se non è il disco giusto, cambialo nel passo 1. Poi premi “Cerca i file persi” nel riquadro evidenziato. La ricerca veloce basta per i file cancellati da poco.", "The search is in {0}: if it isn't the right drive, change it in step 1. Then press “Find lost files” in the highlighted box. The quick search is enough for recently deleted files.", s.Disco);
            // Uses the same order of checks as cosa, so the instruction and the stated reason
            // always describe the same situation.
            string perche = s.RicercaInCorso ? Loc.T("La ricerca non è ancora finita.", "The search hasn't finished yet.")
                : s.HaCercato ? Loc.T("La ricerca non ha trovato niente: manca una ricerca che trovi dei file.", "The search found nothing: a search that finds files is still needed.")
                : Loc.T("La ricerca non è ancora partita: manca “Cerca i file persi”.", "The search hasn't started: “Find lost files” is missing.");
            // The count Trovati goes to Loc.N along with a one-file wording and a many-files
            // wording in each language. The many-files wordings take the count in {0}, so with
            // Trovati 3 the label reads three files found.
            return new MessaggioDelCoach(
                "",
                Loc.T("Cerca i file", "Search for the files"),
                cosa,
                Loc.T("Il disco viene solo letto: la ricerca non modifica e non cancella niente.", "The drive is only read: the search changes and deletes nothing."),
                perche,
                Loc.N(s.Trovati, "ricerca finita: 1 file trovato", "ricerca finita: {0} file trovati", "search finished: 1 file found", "search finished: {0} files found"));
        }

        /// <summary>
        /// Only the count of ticked files, s.Scelti, changes this message; it goes to Loc.N for the
        /// closing label.
        /// </summary>
        private static MessaggioDelCoach MessaggioScegli(StatoDelRecuperoPerIlCoach s)
        {
            return new MessaggioDelCoach(
                "",
                Loc.T("Scegli i file", "Choose the files"),
                Loc.T("Nell'elenco evidenziato metti la spunta sui file da riportare. Con un clic sul nome se ne vede l'anteprima.", "In the highlighted list tick the files to bring back. Clicking a name shows its preview."),
                Loc.T("Tornano solo i file con la spunta. Quelli segnati come non recuperabili non si possono scegliere.", "Only ticked files come back. Those marked as not recoverable can't be chosen."),
                Loc.T("Nessun file ha la spunta.", "No file is ticked."),
                Loc.N(s.Scelti, "1 file scelto", "{0} file scelti", "1 file chosen", "{0} files chosen"));
        }

        /// <summary>
        /// When ProblemaDestinazione holds any non-blank text, that text replaces the generic
        /// missing-folder reason, so a specific problem with the chosen folder is shown as it is. A
        /// null, empty or whitespace value falls back to the generic text.
        /// </summary>
        private static MessaggioDelCoach MessaggioDove(StatoDelRecuperoPerIlCoach s)
        {
            return new MessaggioDelCoach(
                "",
                Loc.T("Dove riportarli", "Where to bring them back"),
                Loc.T("Nel riquadro evidenziato premi “Scegli dove salvarli” e indica una cartella su un altro disco: va benissimo una chiavetta.", "In the highlighted box press “Choose where to save them” and pick a folder on another drive: a USB drive is fine."),
                Loc.T("Salvare sullo stesso disco rischierebbe di coprire proprio i file appena ritrovati.", "Saving on the same drive could cover the very files just found."),
                !string.IsNullOrWhiteSpace(s.ProblemaDestinazione) ? s.ProblemaDestinazione : Loc.T("Manca la cartella dove salvarli, su un disco diverso da quello in cui si cerca.", "The folder to save them is missing, on a drive other than the one being searched."),
                Loc.T("cartella scelta", "folder chosen"));
        }

        /// <summary>
        /// InCorso chooses both the instruction and the reason, matching the step condition, which
        /// is met only once Recuperati is true and InCorso is false.
        /// </summary>
        private static MessaggioDelCoach MessaggioRecupera(StatoDelRecuperoPerIlCoach s)
        {
            return new MessaggioDelCoach(
                "",
                Loc.T("Recupera", "Recover"),
                s.InCorso
                    ? Loc.T("Il recupero sta lavorando: aspetta che finisca.", "The recovery is running: wait for it to finish.")
                    : Loc.T("È tutto pronto. Premi il pulsante blu in fondo al riquadro evidenziato: i file scelti vengono copiati nella cartella indicata.", "Everything is ready. Press the blue button at the bottom of the highlighted box: the chosen files are copied to the folder shown."),
                Loc.T("I file vengono copiati: sul disco di origine non cambia niente.", "The files are copied: nothing changes on the source drive."),
                s.InCorso
                    ? Loc.T("Il recupero non è ancora finito.", "The recovery hasn't finished yet.")
                    : Loc.T("I file non sono ancora stati recuperati: manca il pulsante blu del recupero.", "The files haven't been recovered yet: the blue recovery button is missing."),
                Loc.T("file recuperati", "files recovered"));
        }

        /// <summary>
        /// Takes no state: the title and instruction are fixed and the last three arguments are
        /// left as empty strings.
        /// </summary>
        private static MessaggioDelCoach MessaggioFine()
        {
            return new MessaggioDelCoach(
                "",
                Loc.T("Recupero finito", "Recovery finished"),
                Loc.T("Fatto: l'esito è scritto nel riquadro in fondo alla pagina, e “Apri la cartella” mostra i file tornati. Aprine qualcuno per controllare che sia intero.", "Done: the result is written in the box at the bottom of the page, and “Open the folder” shows the files that came back. Open a few to check they are whole."),
                "", "", "");
        }
    }
}
