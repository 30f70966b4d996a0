/*
 * Builds the two-step coach for the startup page: pick a program that starts with Windows, then
 * remove it from startup. The first test is a flag from the state. The second is judged from a
 * drop in the number of startup programs: Crea keeps a PuntoDiPartenza<int> that the Togli test
 * and the reset action handed to MotoreDelCoach both capture. Because that object is created
 * inside Crea, each engine it returns has its own reference value. The texts switch on whether the
 * reading has finished, whether work is in progress and whether any program starts at all.
 */
using System;
using System.Collections.Generic;

using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// La guida passo-passo della pagina Avvio.
///
/// <para>Il <see cref="MotoreDelCoach"/> resta la macchina generica: qui ci sono solo i
/// passi, le condizioni su <see cref="StatoDellAvvioPerIlCoach"/> e i testi.</para>
///
/// <para>Due passi: scegliere il programma e levarlo dall'avvio.</para>
/// </summary>
public static class GuidaDellAvvio
{
    /// <summary>
    /// Step names, passed as the first argument of each PassoDiGuida and readable from outside the
    /// class.
    /// </summary>
    public const string Scegli = "scegli";
    public const string Togli = "togli";

    /// <summary>
    /// Crea never calls the reader itself; the tests and texts call it each time they are
    /// evaluated.
    /// </summary>
    public static MotoreDelCoach Crea(Func<StatoDellAvvioPerIlCoach> stato)
    {
        // A null reader is rejected here rather than failing inside a lambda on first use.
        ArgumentNullException.ThrowIfNull(stato);
        // A che punto era il conteggio dei programmi che partono all'accensione l'ultima
        // volta che la guida lo ha letto: si azzera a ogni ripartenza del motore.
        PuntoDiPartenza<int> partivano = new();
        // partivano.Azzera is the third argument, after the closing message. Sceso passes Cambiato
        // the readiness flag Letto && !StaLavorando together with Partono. Because &&
        // short-circuits, Partono is compared with Valore only when Cambiato returns true; with a
        // Valore of 5 and Partono 4, that comparison gives 4 < 5. Only Togli sets
        // evidenziataRichiestaFinale.
        return new MotoreDelCoach(new List<PassoDiGuida>
        {
            new(Scegli, () => stato().SceltoUnoCheParte,
                () => MessaggioScegli(stato())),

            new(Togli, () => Sceso(partivano, stato()),
                () => MessaggioTogli(stato()), evidenziataRichiestaFinale: true),
        }, MessaggioFine, partivano.Azzera);
    }

    /// <summary>
    /// Vero quando, a lettura finita e senza lavoro in corso, il conteggio dei programmi
    /// che partono all'accensione è sceso sotto quello di riferimento.
    /// </summary>
    private static bool Sceso(PuntoDiPartenza<int> partivano, StatoDellAvvioPerIlCoach s)
        => partivano.Cambiato(s.Letto && !s.StaLavorando, s.Partono) && s.Partono < partivano.Valore;

    // ---- I testi ----

    private static MessaggioDelCoach MessaggioScegli(StatoDellAvvioPerIlCoach s) => new(
        Riga1: "",
        Riga2: Loc.T("Scegli chi pesa", "Choose what weighs"),
        Riga3: !s.Letto
            ? Loc.T(
                "BraleTra sta leggendo cosa parte con Windows: un momento.",
                "BraleTra is reading what starts with Windows: one moment.")
            : s.Partono == 0
                ? Loc.T(
                    "Con Windows non parte nessun programma: non c'è niente da togliere. Puoi uscire dalla guida.",
                    "No program starts with Windows: there is nothing to remove. You can leave the guide.")
                : Loc.T(
                    "Nell'elenco evidenziato ci sono i programmi che partono con Windows. La colonna “Ritardo all’accensione” dice quanto pesa ognuno: scegli con un clic uno che non ti serve appena acceso il computer.",
                    "The highlighted list shows the programs that start with Windows. The “Startup delay” column says how much each one weighs: click one you don't need as soon as the computer is on."),
        Riga4: Loc.T(
            "Togliere dall'avvio non disinstalla: il programma resta e si apre quando lo lanci tu.",
            "Removing from startup doesn't uninstall: the program stays and opens when you launch it."),
        DaFareDopo: !s.Letto
            ? Loc.T("La lettura non è ancora finita.", "The reading hasn't finished yet.")
            : s.Partono == 0
                ? Loc.T("Non c'è nessun programma che parte con Windows.", "There is no program that starts with Windows.")
                : Loc.T("Nell'elenco non è scelto un programma che parte con Windows.", "No program that starts with Windows is chosen in the list."),
        TestoDiStato: Loc.T("programma scelto", "program chosen"));

    /// <summary>
    /// Riga3 switches only on StaLavorando; DaFareDopo is fixed and says the program still starts
    /// with Windows, which is what Sceso waits to see change.
    /// </summary>
    private static MessaggioDelCoach MessaggioTogli(StatoDellAvvioPerIlCoach s) => new(
        Riga1: "",
        Riga2: Loc.T("Togli dall'avvio", "Remove from startup"),
        Riga3: s.StaLavorando
            ? Loc.T("BraleTra sta togliendo il programma dall'avvio: un momento.", "BraleTra is removing the program from startup: one moment.")
            : Loc.T(
                "Premi “Togli dall’avvio” nella barra evidenziata in fondo: BraleTra chiede conferma. Il programma finisce nel riquadro “Tolti da BraleTra”: da lì si rimette quando vuoi.",
                "Press “Remove from startup” in the highlighted bar at the bottom: BraleTra asks for confirmation. The program goes to the “Removed by BraleTra” box: from there you can put it back whenever you want."),
        Riga4: Loc.T(
            "Meno programmi all'accensione, prima il computer è pronto.",
            "Fewer programs at startup, the sooner the computer is ready."),
        DaFareDopo: Loc.T(
            "Il programma parte ancora con Windows: manca “Togli dall’avvio”.",
            "The program still starts with Windows: “Remove from startup” is missing."),
        TestoDiStato: Loc.T("programma tolto dall'avvio", "program removed from startup"));

    /// <summary>
    /// The closing message takes no state; its empty Riga4, DaFareDopo and TestoDiStato match the
    /// other guides.
    /// </summary>
    private static MessaggioDelCoach MessaggioFine() => new(
        Riga1: "",
        Riga2: Loc.T("Tolto dall'avvio", "Removed from startup"),
        Riga3: Loc.T(
            "Fatto: dalla prossima accensione quel programma non parte più da solo. Per toglierne un altro basta chiedere di nuovo la guida, o farlo da te nello stesso modo.",
            "Done: from the next startup that program no longer starts by itself. To remove another one, ask for the guide again, or do it yourself the same way."),
        Riga4: "",
        DaFareDopo: "",
        TestoDiStato: "");
}
