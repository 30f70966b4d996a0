/*
 * Builds the three-step coach for the updates page: check, choose, update. Crea wraps a
 * caller-supplied state reader in a MotoreDelCoach. Each step gets a name, a boolean test and a
 * message builder, and a closing message comes last. Every lambda calls the reader again instead
 * of keeping a snapshot, so each test and each text reflects the page at the moment it runs.
 * StaAggiornando appears in all three tests: while an update runs, the first two are met and the
 * third is not. Only after it ends can Aggiornati satisfy the last step.
 */
using System;
using System.Collections.Generic;

using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// La guida passo-passo della pagina Aggiornamenti.
///
/// <para>Il <see cref="MotoreDelCoach"/> resta la macchina generica: qui ci sono solo i
/// passi, le condizioni su <see cref="StatoDegliAggiornamentiPerIlCoach"/> e i testi.</para>
///
/// <para>Tre passi e basta. Il primo vede la scoperta dei programmi da aggiornare, il
/// secondo la scelta, il terzo l'aggiornamento.</para>
/// </summary>
public static class GuidaDegliAggiornamenti
{
    /// <summary>
    /// Step names, passed as the first argument of each PassoDiGuida and readable from outside the
    /// class.
    /// </summary>
    public const string Controlla = "controlla";
    public const string Scegli = "scegli";
    public const string Aggiorna = "aggiorna";

    /// <summary>
    /// The reader is only captured here, not called. It is invoked whenever the engine evaluates a
    /// test or builds a text, and one evaluation can call it twice, as in stato().Controllato ||
    /// stato().StaAggiornando.
    /// </summary>
    public static MotoreDelCoach Crea(Func<StatoDegliAggiornamentiPerIlCoach> stato)
    {
        // A null reader is rejected now; otherwise it would only fail later, when a lambda first
        // called it.
        ArgumentNullException.ThrowIfNull(stato);
        // Tests in order: Controlla needs Controllato or an update running. Scegli needs at least
        // one chosen program or an update running; Scelti 0 with no update gives false. Aggiorna
        // needs Aggiornati with no update running. Only Aggiorna sets evidenziataRichiestaFinale.
        // MessaggioFine needs no state, so it is passed as a method group. The check text switches
        // on RicercaNonRiuscita and counts Trovati in its status line.
        return new MotoreDelCoach(new List<PassoDiGuida>
        {
            new(Controlla, () => stato().Controllato || stato().StaAggiornando,
                () => MessaggioControlla(stato())),

            new(Scegli, () => stato().Scelti > 0 || stato().StaAggiornando,
                () => MessaggioScegli(stato())),

            new(Aggiorna, () => stato().Aggiornati && !stato().StaAggiornando,
                () => MessaggioAggiorna(stato()), evidenziataRichiestaFinale: true),
        }, MessaggioFine);
    }

    // ---- I testi ----

    private static MessaggioDelCoach MessaggioControlla(StatoDegliAggiornamentiPerIlCoach s) => new(
        Riga1: "",
        Riga2: Loc.T("Il controllo", "The check"),
        Riga3: s.RicercaNonRiuscita
            ? Loc.T(
                "La ricerca dei programmi da aggiornare non è riuscita. Premi “Ricontrolla”, il pulsante evidenziato in alto a destra.",
                "The search for programs to update didn't succeed. Press “Re-check”, the highlighted button at the top right.")
            : Loc.T(
                "BraleTra sta cercando i programmi con una versione nuova: parte da solo, basta aspettare. Per rifarlo c'è “Ricontrolla”, il pulsante evidenziato.",
                "BraleTra is looking for programs with a new version: it starts by itself, just wait. To do it again there is “Re-check”, the highlighted button."),
        Riga4: Loc.T(
            "Il controllo legge soltanto: non installa niente.",
            "The check only reads: it installs nothing."),
        DaFareDopo: s.RicercaNonRiuscita
            ? Loc.T("La ricerca non è riuscita: manca un controllo andato a buon fine.", "The search didn't succeed: a successful check is still needed.")
            : Loc.T("Il controllo non è ancora finito.", "The check hasn't finished yet."),
        TestoDiStato: Loc.N(s.Trovati,
            "controllo finito: 1 programma da aggiornare",
            "controllo finito: {0} programmi da aggiornare",
            "check finished: 1 program to update",
            "check finished: {0} programs to update"));

    /// <summary>
    /// Riga3 and DaFareDopo branch on Trovati: with 0 found, the text says there is nothing to
    /// choose, while the step's test still waits for Scelti &gt; 0 or a running update. The status
    /// line passes Scelti to Loc.N; for example, 3 selects the "{0} programmi scelti" form filled
    /// with 3.
    /// </summary>
    private static MessaggioDelCoach MessaggioScegli(StatoDegliAggiornamentiPerIlCoach s) => new(
        Riga1: "",
        Riga2: Loc.T("Scegli i programmi", "Choose the programs"),
        Riga3: s.Trovati > 0
            ? Loc.T(
                "Nell'elenco evidenziato metti la spunta sui programmi da aggiornare. “Sceglili tutti”, sopra l'elenco, li sceglie tutti insieme.",
                "In the highlighted list tick the programs to update. “Choose all”, above the list, picks them all at once.")
            : Loc.T(
                "I programmi sono già tutti aggiornati: non c'è niente da scegliere. Puoi uscire dalla guida.",
                "The programs are already all up to date: there is nothing to choose. You can leave the guide."),
        Riga4: Loc.T(
            "Si aggiornano solo i programmi con la spunta.",
            "Only ticked programs are updated."),
        DaFareDopo: s.Trovati > 0
            ? Loc.T("Nessun programma ha la spunta.", "No program is ticked.")
            : Loc.T("Non ci sono programmi da aggiornare.", "There are no programs to update."),
        TestoDiStato: Loc.N(s.Scelti,
            "1 programma scelto", "{0} programmi scelti",
            "1 program chosen", "{0} programs chosen"));

    /// <summary>
    /// Riga3 and DaFareDopo depend on StaAggiornando: during an update they say to wait, otherwise
    /// they point to the blue button above the list. TestoDiStato is a fixed phrase matching what
    /// the step's test checks, Aggiornati with no update running.
    /// </summary>
    private static MessaggioDelCoach MessaggioAggiorna(StatoDegliAggiornamentiPerIlCoach s) => new(
        Riga1: "",
        Riga2: Loc.T("Aggiorna", "Update"),
        Riga3: s.StaAggiornando
            ? Loc.T(
                "L'aggiornamento sta lavorando: un programma alla volta. Aspetta che finisca.",
                "The update is running: one program at a time. Wait for it to finish.")
            : Loc.T(
                "Premi il pulsante blu evidenziato, sopra l'elenco: BraleTra chiede conferma e poi aggiorna i programmi scelti, uno alla volta.",
                "Press the highlighted blue button, above the list: BraleTra asks for confirmation and then updates the chosen programs, one at a time."),
        Riga4: Loc.T(
            "Un programma aperto può chiedere di essere chiuso: conviene salvare il lavoro prima.",
            "An open program may ask to be closed: better save your work first."),
        DaFareDopo: s.StaAggiornando
            ? Loc.T("L'aggiornamento non è ancora finito.", "The update hasn't finished yet.")
            : Loc.T("L'aggiornamento non è ancora partito: manca il pulsante blu sopra l'elenco.", "The update hasn't started: the blue button above the list is missing."),
        TestoDiStato: Loc.T("aggiornamento finito", "update finished"));

    /// <summary>
    /// The closing message is built without the state; Riga4, DaFareDopo and TestoDiStato are empty
    /// strings, as in the closing messages of the other guides.
    /// </summary>
    private static MessaggioDelCoach MessaggioFine() => new(
        Riga1: "",
        Riga2: Loc.T("Aggiornamento finito", "Update finished"),
        Riga3: Loc.T(
            "Fatto: l'esito di ogni programma è scritto nell'elenco. Se uno non è riuscito, la sua riga dice perché.",
            "Done: the result of each program is written in the list. If one didn't succeed, its row says why."),
        Riga4: "",
        DaFareDopo: "",
        TestoDiStato: "");
}
