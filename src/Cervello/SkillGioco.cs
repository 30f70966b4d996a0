/*
 * Switches the gaming profile on or off in two steps that share data through the context. Passi
 * reads the request's direction once, only to word the second step. Guarda reads the current
 * state, decides whether to turn the profile on or off, stores that choice and the prior state
 * under two keys, and stops early when nothing would change. Applica reads those keys back, calls
 * ModalitaGioco, reads the state again to verify the change, and records a log entry with an undo
 * key when the profile was turned on. If the keys were never written, Applica falls back to false,
 * which means restoring.
 */
using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Cervello;

/// <summary>
/// «Profilo Gioco ON/OFF»: il piano energetico alle massime prestazioni e la Modalità gioco di Windows accesa, con il
/// ripristino dello stato di prima.
/// </summary>
/// <remarks>
/// Due passi: il primo legge e si segna lo stato attuale senza toccare niente; il secondo, dopo la conferma, attiva il
/// profilo o rimette le cose com'erano e verifica il risultato.
/// </remarks>
public sealed class SkillGioco : ISkill
{
    public string Chiave => "gioco";
    public string Nome => Loc.T("Profilo Gioco", "Gaming Profile");
    public string Descrizione => Loc.T("Imposto il computer per le massime prestazioni nei giochi, e quando hai finito rimetto tutto com'era.", "I set the computer up for gaming performance and restore everything when you're done.");
    public string Icona => "Games24";
    public string Schermata => "prest";

    /// <summary>
    /// Lists "gioco", the same text as Chiave.
    /// </summary>
    public string[] IntentiChiamanti => new[] { "gioco" };

    /// <summary>
    /// The state is ignored, and the proposal always describes turning the profile on, even when
    /// the request is to turn it off.
    /// </summary>
    public string Proposta(StatoPc stato) =>
        Loc.T("Posso attivarlo: passo il computer a Prestazioni elevate, accendo la Modalità gioco di Windows e mi segno com'era, per rimetterlo dopo.",
              "I can turn it on: I switch the computer to High performance, turn on Windows Game Mode and note down how it was, to put it back afterwards.");

    // Il primo passo non tocca niente: mostra com'è adesso.
    public List<PassoSkill> Passi(ContestoSkill contesto)
    {
        // Only "off" counts here: any other direction, including none, words the second step as
        // turning on. This affects labels only, because Guarda decides again from the real state.
        bool spegnere = MappaImpostazioni.Direzione(contesto != null ? contesto.Frase : "") == "off";

        return new List<PassoSkill>
        {
            new PassoSkill
            {
                // A read-only first step: green level and no Conferma, so it runs without asking.
                Chiave        = "gioco.guarda",
                Etichetta     = Loc.T("Guardo lo stato attuale", "Checking the current state"),
                Avanzamento   = Loc.T("Sto leggendo il piano energetico e la Modalità gioco di Windows…",
                                      "Reading the power plan and Windows Game Mode…"),
                Livello       = LivelloPasso.Verde,
                Esegui        = Guarda
            },

            // Lo stesso passo, a seconda della richiesta: attiva il profilo o rimette com'era.
            new PassoSkill
            {
                Chiave        = "gioco.applica",
                Etichetta     = spegnere ? Loc.T("Rimetto tutto com'era", "Putting everything back") : Loc.T("Attivo il Profilo Gioco", "Turning on the Gaming Profile"),
                Avanzamento   = spegnere ? Loc.T("Sto rimettendo le cose com'erano…", "Putting things back as they were…") : Loc.T("Sto attivando il Profilo Gioco…", "Turning on the Gaming Profile…"),
                Livello       = LivelloPasso.Giallo,
                Conferma      = Loc.T("Cambiare il piano energetico e la Modalità gioco di Windows?", "Change the power plan and Windows Game Mode?"),
                Comando       = spegnere ? Loc.T("Rimetti com'era", "Put it back") : Loc.T("Attiva il Profilo Gioco", "Turn on the Gaming Profile"),
                PuntiConferma = new List<string>
                {
                    Loc.T("Mi segno com'è adesso: con \"disattiva il profilo gioco\" rimetto esattamente questo.",
                          "I note down how it is now: with \"turn off the gaming profile\" I put back exactly this."),
                    Loc.T("Consuma di più: su un portatile la batteria dura meno.",
                          "It uses more power: on a laptop the battery lasts less.")
                },
                Esegui        = Applica
            }
        };
    }

    // Le chiavi con cui il primo passo passa al secondo la scelta e lo stato di prima.
    private const string ChiaveVoglio = "gioco.voglio-attiva";
    /// <summary>
    /// Guarda writes both keys and Applica reads them. If the two sides use different strings,
    /// Applica silently gets its defaults instead: turn off, with no prior state.
    /// </summary>
    private const string ChiavePrima = "gioco.stato-prima";

    private static EsitoPasso Guarda(ContestoSkill c)
    {
        // A null state fails here before anything is written to the context.
        StatoGioco? stato = c.Attrezzi.LeggiStatoGioco();
        if (stato == null)
        {
            return EsitoPasso.Fallito("stato gioco non letto",
                Loc.T("Non sono riuscito a leggere lo stato attuale del computer, quindi non tocco niente.", "I wasn't able to read the computer's current state, so I'm touching nothing."));
        }

        string dir = MappaImpostazioni.Direzione(c.Frase);
        // An explicit "off" always means turn off, and an explicit "on" always means turn on. Any
        // other direction toggles the current state: with no direction, stato.Attiva true gives
        // attiva false (restore), and Attiva false gives attiva true.
        bool attiva = dir != "off" && (dir == "on" || !stato.Attiva);

        // The choice and the prior state are stored even when the check below ends the run.
        c.Scrivi(ChiaveVoglio, attiva);
        c.Scrivi(ChiavePrima, stato);

        // The Fatto line is built once and used by both returns below. It shows the plan name and
        // whether Game Mode is on.
        var fatto = Loc.T("piano attivo: {0}", "active plan: {0}", stato.PianoEnergetico) + "  ·  "
                    + Loc.T("Modalità gioco di Windows: {0}", "Windows Game Mode: {0}", stato.GameModeDiWindows ? Loc.T("acceso", "on") : Loc.T("spento", "off"));

        // The wanted state can equal the current one only for an explicit direction, since a
        // toggle always differs. In that case the run stops with NienteDaFare, and the text
        // depends on whether the profile is on.
        if (attiva == stato.Attiva)
        {
            // È già come si chiede: niente da fare.
            return new EsitoPasso
            {
                Riuscita = true, NienteDaFare = true, FermaQui = true,
                Racconto = stato.Attiva
                    ? Loc.T("Il Profilo Gioco è già attivo. Quando hai finito, scrivi \"disattiva il profilo gioco\" per rimettere tutto com'era.", "The Gaming Profile is already on. When you're done, type \"turn off the gaming profile\" to put everything back.")
                    : Loc.T("Il Profilo Gioco non è attivo, quindi non c'è niente da rimettere a posto.", "The Gaming Profile isn't on, so there's nothing to put back."),
                Fatto = fatto
            };
        }

        // This return has no FermaQui, unlike the one above. The text describes the change the
        // confirmed second step is about to make, quoting the current plan when turning on.
        return new EsitoPasso
        {
            Riuscita = true,
            Racconto = attiva
                ? Loc.T("Adesso il computer è su \"{0}\". Il Profilo Gioco passa a Prestazioni elevate e accende la Modalità gioco di Windows: più reattivo nei giochi, ma consuma di più.", "Right now the computer is on \"{0}\". The Gaming Profile switches to High performance and turns on Windows Game Mode: more responsive in games, but it uses more power.", stato.PianoEnergetico)
                : Loc.T("Rimetto il piano energetico e la Modalità gioco di Windows esattamente com'erano prima di attivarlo: non un valore predefinito, proprio i tuoi.", "I put the power plan and Windows Game Mode back exactly as they were before turning it on: not some default, yours."),
            Fatto = fatto
        };
    }

    private static EsitoPasso Applica(ContestoSkill c)
    {
        // Defaults apply when Guarda did not write the keys: false means restore, and a null prior
        // state drops the "(before: …)" part of the log text.
        bool attiva = c.Leggi<bool>(ChiaveVoglio, false);
        StatoGioco? prima = c.Leggi<StatoGioco?>(ChiavePrima, null);

        c.Dico(attiva ? Loc.T("Sto attivando il Profilo Gioco…", "Turning on the Gaming Profile…") : Loc.T("Sto rimettendo le cose com'erano…", "Putting things back as they were…"));

        // ModalitaGioco receives only the direction. The prior state read above is used here only
        // for the log text.
        if (!c.Attrezzi.ModalitaGioco(attiva))
        {
            return EsitoPasso.Fallito("modalita gioco non applicata",
                attiva
                    ? Loc.T("Non sono riuscito ad attivarlo, e non ho toccato niente: senza salvare com'è adesso non lascio il computer su Prestazioni elevate senza un modo di uscirne.", "I wasn't able to turn it on, and I touched nothing: without saving how it is now I won't leave the computer on High performance with no way out.")
                    : Loc.T("Non sono riuscito a rimettere le cose com'erano. Si fa dalla pagina Energia, con l'interruttore del Profilo Gioco.", "I wasn't able to put things back as they were. You can do it from the Power page, with the Gaming Profile switch."));
        }

        // The call's success alone is not taken as proof. The state is read again, and the change
        // counts as verified only if that state is non-null and its Attiva matches the request. A
        // mismatch still returns Riuscita true, with a message saying the change was not seen.
        StatoGioco? dopo = c.Attrezzi.LeggiStatoGioco();
        bool verificato = dopo != null && dopo.Attiva == attiva;
        // The dopo! below cannot be null, because verificato requires dopo != null.
        string messaggio = verificato
            ? (attiva
                ? Loc.T("Fatto: Profilo Gioco attivo, piano \"{0}\" e Modalità gioco di Windows accesa, verificati. Per tornare com'era, scrivi \"disattiva il profilo gioco\".", "Done: the Gaming Profile is on, plan \"{0}\" and Windows Game Mode on, verified. To go back, type \"turn off the gaming profile\".", dopo!.PianoEnergetico)
                : Loc.T("Fatto: ho rimesso tutto com'era. Piano \"{0}\".", "Done: I put everything back as it was. Plan \"{0}\".", dopo!.PianoEnergetico))
            : Loc.T("Il comando è stato eseguito, ma il controllo successivo non mostra il cambiamento.", "The command was run, but the follow-up check doesn't show the change.");

        // Fatto is left empty when the second read failed. Only turning on gets an undo key,
        // "gioco.spegni". A restore records no undo key, because it was itself the undo.
        var risultato = new EsitoPasso
        {
            Riuscita = true,
            Racconto = messaggio,
            Fatto = dopo != null ? Loc.T("piano attivo adesso: {0}", "active plan now: {0}", dopo.PianoEnergetico) : "",
            Registro = new VoceRegistro
            {
                Skill   = "gioco",
                Cosa    = attiva ? Loc.T("Profilo Gioco attivato{0}", "Gaming Profile turned on{0}", prima != null ? Loc.T(" (prima: {0})", " (before: {0})", prima.PianoEnergetico) : "")
                                 : Loc.T("Profilo Gioco disattivato, stato precedente ripristinato", "Gaming Profile turned off, previous state restored"),
                Fatto   = dopo?.PianoEnergetico ?? "",
                ComeAnnullo = attiva
                    ? Loc.T("Si può annullare: lo spengo e rimetto il piano e la Modalità gioco di Windows che avevi prima.", "It can be undone: I turn it off and put back the plan and Windows Game Mode you had before.")
                    : Loc.T("Questa operazione era già il ripristino: le impostazioni sono tornate com'erano prima del Profilo Gioco.", "This was already the undo: settings are back to how they were before the Gaming Profile."),
                ChiaveAnnullo   = attiva ? "gioco.spegni" : "",
                DatiAnnullo     = ""
            }
        };
        return risultato;
    }
}
