/*
 * Builds the three-step coach for the uninstall page: choose a program, uninstall it, then deal
 * with what it left behind. The choose test looks at the chosen name, and the leftovers test needs
 * zero leftovers with no work running. The uninstall step cannot rely on a flag; it compares the
 * installed-program count with a reference held in a PuntoDiPartenza<int>. The engine receives
 * that object's Azzera as its reset action. Every lambda reads the state anew through the supplied
 * function, so texts such as the chosen program's name stay current.
 */
using System;
using System.Collections.Generic;

using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// La guida passo-passo della pagina disinstallazione.
///
/// <para>Il <see cref="MotoreDelCoach"/> resta la macchina generica: qui ci sono solo i
/// passi, le condizioni su <see cref="StatoDellaDisinstallazionePerIlCoach"/> e i testi.</para>
///
/// <para>Tre passi e basta: scegliere il programma, disinstallarlo, guardare i residui.</para>
/// </summary>
public static class GuidaDellaDisinstallazione
{
    /// <summary>
    /// Step names, passed as the first argument of each PassoDiGuida and readable from outside the
    /// class.
    /// </summary>
    public const string Scegli = "scegli";
    public const string Disinstalla = "disinstalla";
    public const string Residui = "residui";

    /// <summary>
    /// Crea never calls the reader itself; each test and text calls it when evaluated, sometimes
    /// twice in one test.
    /// </summary>
    public static MotoreDelCoach Crea(Func<StatoDellaDisinstallazionePerIlCoach> stato)
    {
        // A null reader is rejected here rather than failing inside a lambda on first use.
        ArgumentNullException.ThrowIfNull(stato);
        // A che punto era il conteggio l'ultima volta che la guida lo ha letto: si azzera
        // a ogni ripartenza del motore.
        PuntoDiPartenza<int> cErano = new();
        // Scegli is met by any non-empty Scelto. Disinstalla passes Cambiato the readiness flag
        // Letto && !StaLavorando with Installati, then compares Installati with cErano.Valore; the
        // comparison runs only when Cambiato is true, and with a Valore of 40 and Installati 39 it
        // gives 39 < 40. Residui is met at zero leftovers with nothing running, so Residui 2 keeps
        // it open. Only Disinstalla sets evidenziataRichiestaFinale.
        return new MotoreDelCoach(new List<PassoDiGuida>
        {
            new(Scegli, () => stato().Scelto.Length > 0,
                () => MessaggioScegli(stato())),

            new(Disinstalla, () => Sceso(cErano, stato()),
                () => MessaggioDisinstalla(stato()), evidenziataRichiestaFinale: true),

            new(Residui, () => stato().Residui == 0 && !stato().StaLavorando,
                () => MessaggioResidui(stato())),
        }, MessaggioFine, cErano.Azzera);
    }

    /// <summary>
    /// Vero quando, a lettura finita e senza lavoro in corso, il conteggio dei programmi
    /// installati è sceso sotto quello di riferimento.
    /// </summary>
    private static bool Sceso(PuntoDiPartenza<int> cErano, StatoDellaDisinstallazionePerIlCoach s)
        => cErano.Cambiato(s.Letto && !s.StaLavorando, s.Installati) && s.Installati < cErano.Valore;

    // ---- I testi ----

    private static MessaggioDelCoach MessaggioScegli(StatoDellaDisinstallazionePerIlCoach s) => new(
        Riga1: "",
        Riga2: Loc.T("Scegli il programma", "Choose the program"),
        Riga3: Loc.T(
            "Nell'elenco evidenziato scegli con un clic il programma da togliere. La casella di ricerca sopra l'elenco lo trova per nome; le colonne si ordinano con un clic sull'intestazione.",
            "In the highlighted list click the program to remove. The search box above the list finds it by name; columns sort with a click on the header."),
        Riga4: Loc.T(
            "Si disinstalla un programma alla volta: quello scelto.",
            "One program is uninstalled at a time: the chosen one."),
        DaFareDopo: Loc.T("Nell'elenco non è scelto nessun programma.", "No program is chosen in the list."),
        TestoDiStato: Loc.T("programma scelto: {0}", "program chosen: {0}", s.Scelto));

    /// <summary>
    /// Riga3 has three cases: work running, a program chosen with its name in {0}, or no name,
    /// giving the same instruction without it. An empty Scelto falls into the third. DaFareDopo
    /// names two possible causes when the count has not dropped: the uninstall never started or was
    /// canceled.
    /// </summary>
    private static MessaggioDelCoach MessaggioDisinstalla(StatoDellaDisinstallazionePerIlCoach s) => new(
        Riga1: "",
        Riga2: Loc.T("Disinstalla", "Uninstall"),
        Riga3: s.StaLavorando
            ? Loc.T(
                "La disinstallazione sta lavorando. Se si apre la finestra del programma, segui lì i suoi passi fino alla fine.",
                "The uninstall is running. If the program's own window opens, follow its steps there to the end.")
            : s.Scelto.Length > 0
                ? Loc.T(
                    "Hai scelto {0}. Premi il pulsante blu nella barra evidenziata in fondo: BraleTra chiede conferma prima di togliere.",
                    "You chose {0}. Press the blue button in the highlighted bar at the bottom: BraleTra asks for confirmation before removing.", s.Scelto)
                : Loc.T(
                    "Premi il pulsante blu nella barra evidenziata in fondo: BraleTra chiede conferma prima di togliere.",
                    "Press the blue button in the highlighted bar at the bottom: BraleTra asks for confirmation before removing."),
        Riga4: Loc.T(
            "Dopo la disinstallazione BraleTra cerca da solo quello che il programma ha lasciato sul disco.",
            "After the uninstall BraleTra looks by itself for what the program left on the disk."),
        DaFareDopo: s.StaLavorando
            ? Loc.T("La disinstallazione non è ancora finita.", "The uninstall hasn't finished yet.")
            : Loc.T("Il programma è ancora nell'elenco: la disinstallazione non è partita o è stata annullata.", "The program is still in the list: the uninstall didn't start or was canceled."),
        TestoDiStato: Loc.T("programma disinstallato", "program uninstalled"));

    /// <summary>
    /// While work runs, Riga3 says to wait. Otherwise it passes Residui to Loc.N, which takes a
    /// one-leftover form and a {0} form for each language. Since the step's test only passes at
    /// zero, these texts ask the user to remove the leftovers or keep them.
    /// </summary>
    private static MessaggioDelCoach MessaggioResidui(StatoDellaDisinstallazionePerIlCoach s) => new(
        Riga1: "",
        Riga2: Loc.T("I residui", "The leftovers"),
        Riga3: s.StaLavorando
            ? Loc.T(
                "BraleTra sta lavorando sui residui: un momento.",
                "BraleTra is working on the leftovers: one moment.")
            : Loc.N(s.Residui,
                "Il programma ha lasciato 1 residuo: è nel riquadro evidenziato. Metti la spunta se vuoi toglierlo e premi il pulsante rosso, oppure premi “Tieni i residui”.",
                "Il programma ha lasciato {0} residui: sono nel riquadro evidenziato. Metti la spunta su quelli da togliere e premi il pulsante rosso, oppure premi “Tieni i residui”.",
                "The program left 1 leftover: it is in the highlighted box. Tick it if you want to remove it and press the red button, or press “Keep leftovers”.",
                "The program left {0} leftovers: they are in the highlighted box. Tick those to remove and press the red button, or press “Keep leftovers”."),
        Riga4: Loc.T(
            "I residui si trovano per somiglianza di nome: per questo partono senza spunta, e conviene guardarli prima di toglierli.",
            "Leftovers are found by name similarity: that is why they start unticked, and it is worth looking at them before removing."),
        DaFareDopo: Loc.T(
            "I residui aspettano ancora una decisione: toglierli o tenerli.",
            "The leftovers still await a decision: remove them or keep them."),
        TestoDiStato: Loc.T("residui sistemati", "leftovers handled"));

    /// <summary>
    /// The closing message takes no state; its empty Riga4, DaFareDopo and TestoDiStato match the
    /// other guides.
    /// </summary>
    private static MessaggioDelCoach MessaggioFine() => new(
        Riga1: "",
        Riga2: Loc.T("Programma disinstallato", "Program uninstalled"),
        Riga3: Loc.T(
            "Fatto: il programma non è più nell'elenco. L'esito è scritto nella barra in fondo alla pagina.",
            "Done: the program is no longer in the list. The result is written in the bar at the bottom of the page."),
        Riga4: "",
        DaFareDopo: "",
        TestoDiStato: "");
}
