/*
 * Builds the three-step coach for the cleanup page: analyze the disk, choose items, clean. Crea
 * gives MotoreDelCoach a list of steps whose tests read StatoDellaPuliziaPerIlCoach through the
 * supplied function each time they run. As in the updates guide, a running job (StaPulendo)
 * satisfies the first two tests and holds back the last. The last step is met only by
 * PuliziaFinita once nothing is running. The choose and clean texts show QuantoScelto, and the
 * choose text branches on CeDaPulire, a field separate from the HaScelte flag the test uses.
 */
using System;
using System.Collections.Generic;

using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// La guida passo-passo della pagina Pulizia.
///
/// <para>Il <see cref="MotoreDelCoach"/> resta la macchina generica: qui ci sono solo i
/// passi, le condizioni su <see cref="StatoDellaPuliziaPerIlCoach"/> e i testi.</para>
///
/// <para>Tre passi e basta: analizzare, scegliere, pulire.</para>
/// </summary>
public static class GuidaDellaPulizia
{
    /// <summary>
    /// Step names, passed as the first argument of each PassoDiGuida and readable from outside the
    /// class.
    /// </summary>
    public const string Analizza = "analizza";
    public const string Scegli = "scegli";
    public const string Pulisci = "pulisci";

    /// <summary>
    /// Crea never calls the reader itself; the lambdas do, every time the engine evaluates them.
    /// </summary>
    public static MotoreDelCoach Crea(Func<StatoDellaPuliziaPerIlCoach> stato)
    {
        // A null reader is rejected here rather than failing inside a lambda on first use.
        ArgumentNullException.ThrowIfNull(stato);
        // Analizza needs Analizzato or a cleanup running. Scegli needs HaScelte or a cleanup
        // running. Pulisci needs PuliziaFinita with nothing running, so a cleanup in progress
        // leaves only this step open. MessaggioAnalizza takes no state and goes in as a method
        // group. Only Pulisci sets evidenziataRichiestaFinale.
        return new MotoreDelCoach(new List<PassoDiGuida>
        {
            new(Analizza, () => stato().Analizzato || stato().StaPulendo,
                MessaggioAnalizza),

            new(Scegli, () => stato().HaScelte || stato().StaPulendo,
                () => MessaggioScegli(stato())),

            new(Pulisci, () => stato().PuliziaFinita && !stato().StaPulendo,
                () => MessaggioPulisci(stato()), evidenziataRichiestaFinale: true),
        }, MessaggioFine);
    }

    // ---- I testi ----

    private static MessaggioDelCoach MessaggioAnalizza() => new(
        Riga1: "",
        Riga2: Loc.T("L'analisi", "The analysis"),
        Riga3: Loc.T(
            "BraleTra sta guardando cosa si può togliere dal disco: parte da solo, basta aspettare. Il risultato compare nella fascia evidenziata.",
            "BraleTra is looking at what can be removed from the disk: it starts by itself, just wait. The result appears in the highlighted band."),
        Riga4: Loc.T(
            "L'analisi legge soltanto: non cancella niente.",
            "The analysis only reads: it deletes nothing."),
        DaFareDopo: Loc.T(
            "L'analisi non è ancora finita.",
            "The analysis hasn't finished yet."),
        TestoDiStato: Loc.T("analisi finita", "analysis finished"));

    /// <summary>
    /// Riga3 and DaFareDopo depend on CeDaPulire, not on the HaScelte flag the step tests. With
    /// nothing to clean, the text suggests leaving the guide. QuantoScelto is inserted as {0} into
    /// the status phrase through Loc.T.
    /// </summary>
    private static MessaggioDelCoach MessaggioScegli(StatoDellaPuliziaPerIlCoach s) => new(
        Riga1: "",
        Riga2: Loc.T("Scegli cosa pulire", "Choose what to clean"),
        Riga3: s.CeDaPulire
            ? Loc.T(
                "Nell'elenco evidenziato metti la spunta sulle voci da togliere. “Consigliate”, sopra l'elenco, sceglie quelle sicure; la freccia a destra di una riga mostra cosa c'è dentro.",
                "In the highlighted list tick the items to remove. “Recommended”, above the list, picks the safe ones; the arrow at the right of a row shows what is inside.")
            : Loc.T(
                "Su questo disco l'analisi non ha trovato niente da pulire: non c'è una voce da scegliere. Puoi uscire dalla guida.",
                "On this disk the analysis found nothing to clean: there is no item to choose. You can leave the guide."),
        Riga4: Loc.T(
            "Si pulisce solo quello che ha la spunta. Le scelte restano, anche per la pulizia periodica.",
            "Only ticked items are cleaned. The choices stay, also for the periodic cleanup."),
        DaFareDopo: s.CeDaPulire
            ? Loc.T("Nessuna voce ha la spunta.", "No item is ticked.")
            : Loc.T("Non c'è niente da pulire su questo disco.", "There is nothing to clean on this disk."),
        TestoDiStato: Loc.T("voci scelte: {0}", "items chosen: {0}", s.QuantoScelto));

    /// <summary>
    /// While StaPulendo is set, the text says to wait and mentions the stop command. Otherwise it
    /// points to "Pulisci selezionati" and inserts QuantoScelto as the amount to free.
    /// </summary>
    private static MessaggioDelCoach MessaggioPulisci(StatoDellaPuliziaPerIlCoach s) => new(
        Riga1: "",
        Riga2: Loc.T("Pulisci", "Clean"),
        Riga3: s.StaPulendo
            ? Loc.T(
                "La pulizia sta lavorando: aspetta che finisca. In cima c'è “Ferma la pulizia” se serve interromperla.",
                "The cleanup is running: wait for it to finish. “Stop cleanup” is at the top if you need to interrupt it.")
            : Loc.T(
                "Premi “Pulisci selezionati” nella barra evidenziata in fondo: la pulizia parte subito. Da liberare: {0}.",
                "Press “Clean selected” in the highlighted bar at the bottom: the cleanup starts right away. To free: {0}.", s.QuantoScelto),
        Riga4: Loc.T(
            "I file tolti restano qualche giorno nella zona di sicurezza, da cui si possono riprendere; i temporanei che Windows tiene nel suo spazio riservato si cancellano subito.",
            "Removed files stay a few days in the safety area, from which they can be taken back; the temporary files Windows keeps in its reserved space are deleted right away."),
        DaFareDopo: s.StaPulendo
            ? Loc.T("La pulizia non è ancora finita.", "The cleanup hasn't finished yet.")
            : Loc.T("La pulizia non è ancora partita: manca “Pulisci selezionati”.", "The cleanup hasn't started: “Clean selected” is missing."),
        TestoDiStato: Loc.T("pulizia finita", "cleanup finished"));

    /// <summary>
    /// The closing message takes no state; its empty Riga4, DaFareDopo and TestoDiStato match the
    /// other guides.
    /// </summary>
    private static MessaggioDelCoach MessaggioFine() => new(
        Riga1: "",
        Riga2: Loc.T("Pulizia finita", "Cleanup finished"),
        Riga3: Loc.T(
            "Fatto: la fascia in cima alla pagina dice com'è il disco adesso. Quanto è stato liberato lo dice l'avviso in basso a destra.",
            "Done: the band at the top of the page says how the disk is now. How much was freed is in the notice at the bottom right."),
        Riga4: "",
        DaFareDopo: "",
        TestoDiStato: "");
}
