/*
 * Builds the four-step coach for the backup page: what to save, where, when, and saving. Crea
 * hands MotoreDelCoach a list of steps. Each step is a name, a boolean test on StatoPerIlCoach
 * read afresh through the supplied function, and a message builder. The step texts take their
 * status phrases from PassiDelBackup.TestoCosa, TestoDove and TestoQuando. The closing summary
 * calls the same three with the same fields, so the recap and the per-step status lines share one
 * wording. No step here sets evidenziataRichiestaFinale, and unlike the other guides the closing
 * message reads the state.
 */
using System;
using System.Collections.Generic;

using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// La guida passo-passo della pagina Backup.
///
/// <para>Il <see cref="MotoreDelCoach"/> resta la macchina generica: qui ci sono solo i
/// passi, le condizioni su <see cref="StatoPerIlCoach"/> e i testi.</para>
///
/// <para>I quattro passi seguono l'ordine in cui si compila una scheda di backup in questa
/// pagina: cosa salvare, dove, quando, salva.</para>
/// </summary>
public static class GuidaDelBackup
{
    /// <summary>
    /// Step names, passed as the first argument of each PassoDiGuida and readable from outside the
    /// class.
    /// </summary>
    public const string Cosa = "cosa";
    public const string Dove = "dove";
    public const string Quando = "quando";
    public const string Salva = "salva";

    /// <summary>
    /// Each test reads the state again through the function. Cosa needs at least one folder. Dove
    /// takes DoveFatto as given. Quando needs the automatic switch on and a valid time, so
    /// Automatico true with OrarioValido false leaves it unmet. Salva needs nothing left unsaved
    /// and QuandoFatto true.
    /// </summary>
    public static MotoreDelCoach Crea(Func<StatoPerIlCoach> stato)
    {
        // A null reader is rejected here rather than failing inside a lambda on first use.
        ArgumentNullException.ThrowIfNull(stato);
        // MessaggioSalva takes no state, so it goes in as a method group. The closing message is a
        // lambda because MessaggioFine needs the current state for its summary of folders, time
        // and destination.
        return new MotoreDelCoach(new List<PassoDiGuida>
        {
            new(Cosa, () => stato().Cartelle > 0,
                () => MessaggioCosa(stato())),

            new(Dove, () => stato().DoveFatto,
                () => MessaggioDove(stato())),

            new(Quando, () => stato().Automatico && stato().OrarioValido,
                () => MessaggioQuando(stato())),

            new(Salva, () => !stato().DaSalvare && stato().QuandoFatto,
                MessaggioSalva),
        }, () => MessaggioFine(stato()));
    }

    // ---- I testi ----

    private static MessaggioDelCoach MessaggioCosa(StatoPerIlCoach s) => new(
        Riga1: "",
        Riga2: Loc.T("Cosa salvare", "What to back up"),
        Riga3: Loc.T(
            "Premi “Aggiungi cartella” nel riquadro evidenziato e scegli le cartelle che non puoi perdere: documenti, foto, lavoro.",
            "Press “Add folder” in the highlighted box and choose the folders you can't lose: documents, photos, work."),
        Riga4: Loc.T(
            "Il backup copia solo le cartelle di questo elenco.",
            "The backup copies only the folders in this list."),
        DaFareDopo: Loc.T(
            "Manca almeno una cartella: finché l'elenco è vuoto il backup non copia niente.",
            "At least one folder is missing: while the list is empty the backup copies nothing."),
        TestoDiStato: PassiDelBackup.TestoCosa(s.Cartelle));

    /// <summary>
    /// The three texts are computed apart before the record is assembled, because Riga3 and
    /// DaFareDopo each choose among several cases.
    /// </summary>
    private static MessaggioDelCoach MessaggioDove(StatoPerIlCoach s)
    {
        // With a suggested drive, DiscoSuggerito fills the {0} slot of Loc.T; a null or empty
        // suggestion falls back to the generic instructions about typing a path or pressing
        // Browse.
        string suggerimento = string.IsNullOrEmpty(s.DiscoSuggerito)
            ? Loc.T(
                "Scrivi nella casella evidenziata dove mettere le copie, oppure premi “Sfoglia”. Va bene un disco esterno o una cartella di rete.",
                "Type where to put the copies in the highlighted box, or press “Browse”. An external drive or a network folder is fine.")
            : Loc.T(
                "C'è un disco collegato che va bene: premi “Un disco collegato” e nella casella compare {0}. Oppure scrivi tu un altro posto.",
                "A connected drive is suitable: press “A connected drive” and {0} appears in the box. Or type another place.", s.DiscoSuggerito);

        // This reminder is the same in every case.
        string promemoria = Loc.T(
            "Meglio un disco diverso da quello dei tuoi file: se si guasta, non si perdono insieme.",
            "Better a drive other than the one with your files: if it fails, they aren't lost together.");

        // Checked in priority order. A non-blank ProblemaDestinazione wins and is shown as given,
        // without going through Loc.T. Next, a blank Destinazione gets the empty-box note. Any
        // other destination gets the incomplete-path hint. For example, an empty problem and
        // Destinazione "E:" yield the hint showing E:\Backup.
        string daFareDopo = !string.IsNullOrWhiteSpace(s.ProblemaDestinazione)
            ? s.ProblemaDestinazione
            : string.IsNullOrWhiteSpace(s.Destinazione)
                ? Loc.T("La casella “Dove salvare” è ancora vuota.", "The “Where to save” box is still empty.")
                : Loc.T(
                    "Il percorso scritto non è completo: serve per esempio E:\\Backup oppure \\\\NAS\\backup.",
                    "The path isn't complete: for example E:\\Backup or \\\\NAS\\backup is needed.");

        // TestoDove receives both the path and DoveFatto, the same pair the closing summary
        // passes.
        return new(
            Riga1: "",
            Riga2: Loc.T("Dove salvare", "Where to save"),
            Riga3: suggerimento,
            Riga4: promemoria,
            DaFareDopo: daFareDopo,
            TestoDiStato: PassiDelBackup.TestoDove(s.Destinazione, s.DoveFatto));
    }

    /// <summary>
    /// DaFareDopo checks OrarioValido first: with the switch off and a bad time, the note about the
    /// time is shown instead of the one about the switch. Orario fills {0} in Riga3 whether it is
    /// valid or not.
    /// </summary>
    private static MessaggioDelCoach MessaggioQuando(StatoPerIlCoach s) => new(
        Riga1: "",
        Riga2: Loc.T("Quando", "When"),
        Riga3: Loc.T(
            "Accendi l'interruttore “Backup automatico” nel riquadro evidenziato. L'ora proposta è {0}: si cambia nella riga sotto.",
            "Turn on the “Automatic backup” switch in the highlighted box. The suggested time is {0}: change it in the row below.", s.Orario),
        Riga4: Loc.T(
            "Con l'automatico acceso la copia si aggiorna da sola ogni giorno, senza doverci pensare.",
            "With automatic on, the copy updates itself every day, with nothing to remember."),
        DaFareDopo: !s.OrarioValido
            ? Loc.T("L'ora scritta non è valida: serve un orario come 12:00.", "The time isn't valid: a time like 12:00 is needed.")
            : Loc.T("L'interruttore “Backup automatico” è ancora spento.", "The “Automatic backup” switch is still off."),
        TestoDiStato: PassiDelBackup.TestoQuando(s.Automatico, s.Orario));

    /// <summary>
    /// Takes no state: these texts are the same whatever has been chosen on the page.
    /// </summary>
    private static MessaggioDelCoach MessaggioSalva() => new(
        Riga1: "",
        Riga2: Loc.T("Salva impostazioni", "Save settings"),
        Riga3: Loc.T(
            "È tutto scelto. Premi “Salva impostazioni”, qui sotto: da quel momento il backup parte da solo all'ora scelta.",
            "Everything is chosen. Press “Save settings”, just below: from then on the backup runs by itself at the chosen time."),
        Riga4: Loc.T(
            "Finché non si salva, le scelte restano solo sullo schermo.",
            "Until saved, the choices stay on the screen only."),
        DaFareDopo: Loc.T(
            "Le impostazioni non sono ancora salvate: manca “Salva impostazioni”.",
            "The settings aren't saved yet: “Save settings” is missing."),
        TestoDiStato: Loc.T("impostazioni salvate", "settings saved"));

    /// <summary>
    /// Il riepilogo dell'ultima schermata: cosa si salva, quando e dove.
    /// </summary>
    private static MessaggioDelCoach MessaggioFine(StatoPerIlCoach s) => new(
        Riga1: "",
        Riga2: Loc.T("Il backup è impostato", "The backup is set up"),
        Riga3: Loc.T(
            "Fatto: {0}, {1}, su {2}. Per fare subito la prima copia c'è “Esegui il backup adesso”, in alto.",
            "Done: {0}, {1}, to {2}. To make the first copy right away there is “Back up now”, at the top.",
            PassiDelBackup.TestoCosa(s.Cartelle),
            PassiDelBackup.TestoQuando(s.Automatico, s.Orario),
            PassiDelBackup.TestoDove(s.Destinazione, s.DoveFatto)),
        Riga4: "",
        DaFareDopo: "",
        TestoDiStato: "");
}
