/*
 * Turns off the backup's automatic start as one yellow step that asks for confirmation first.
 * Passi builds that step and hands it Spegni, which reads the backup state through the context's
 * tools and stops with a no-op result when that state is known and already not automatic.
 * Otherwise it announces progress, asks the tools to remove the schedule, and turns a false answer
 * into a failed result. The success text tells the user that existing copies and the setup remain.
 */
using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Cervello;

/// <summary>
/// “Spegni il backup automatico”: toglie la pianificazione che fa partire il backup da solo.
/// </summary>
/// <remarks>
/// Chiede conferma, poi toglie la pianificazione e lo dice. Le copie già fatte e la configurazione restano.
/// </remarks>
public sealed class SkillBackupAutomatico : ISkill
{
    /// <summary>
    /// Unlike Nome and Descrizione, the key is a fixed literal that does not go through Loc.T, so
    /// it is the same in both languages.
    /// </summary>
    public string Chiave => "backup-automatico-off";
    public string Nome => Loc.T("Spegni il backup automatico", "Turn off the automatic backup");
    public string Descrizione => Loc.T("Tolgo la partenza automatica del backup. Le copie già fatte restano.",
                                       "I stop the backup from starting on its own. The copies already made stay where they are.");
    public string Icona => "CloudDismiss24";

    /// <summary>
    /// Ties the skill to the "backup" screen. The empty IntentiChiamanti array means the skill
    /// lists no intents of its own.
    /// </summary>
    public string Schermata => "backup";
    public string[] IntentiChiamanti => new string[0];

    /// <summary>
    /// The state argument is ignored, so the same question is offered whatever the backup is doing.
    /// </summary>
    public string Proposta(StatoPc stato) => Loc.T("Spengo il backup automatico?", "Should I turn off the automatic backup?");

    /// <summary>
    /// Builds a single step. Livello Giallo, together with Conferma, Comando and the three
    /// PuntiConferma, makes up the confirmation the user sees before Spegni runs.
    /// </summary>
    public List<PassoSkill> Passi(ContestoSkill contesto) => new()
    {
        new PassoSkill
        {
            Chiave        = "backup.automatico.spegni",
            Etichetta     = Loc.T("Spengo il backup automatico", "Turning off the automatic backup"),
            Avanzamento   = Loc.T("Sto togliendo la partenza automatica…", "Removing the automatic start…"),
            Livello       = LivelloPasso.Giallo,
            Conferma      = Loc.T("Spegnere il backup automatico?", "Turn off the automatic backup?"),
            Comando       = Loc.T("Spegni il backup automatico", "Turn off the automatic backup"),
            PuntiConferma = new List<string>
            {
                Loc.T("Le copie già fatte restano dove sono: non cancello niente.",
                      "The copies already made stay where they are: I delete nothing."),
                Loc.T("Da qui in poi il backup non parte più da solo: se lo vuoi, lo avvii tu.",
                      "From here on the backup won't start by itself: if you want one, you start it yourself."),
                Loc.T("Si riaccende quando vuoi, è un interruttore.", "It goes back on whenever you want, it's a switch.")
            },
            Esegui = Spegni
        }
    };

    private static EsitoPasso Spegni(ContestoSkill c)
    {
        // The state can be null when it cannot be read. The check below then does not match, and
        // the code goes on to try the removal anyway.
        StatoBackup? stato = c.Attrezzi.LeggiStatoBackup();

        // Già spento: niente da togliere.
        if (stato is { Automatico: false })
        {
            // Reached only for a non-null state with Automatico false, because the property
            // pattern rejects null, so reading stato.Configurato below cannot hit null.
            // NienteDaFare marks the run as a no-op, and the second sentence changes depending on
            // whether a setup exists.
            return new EsitoPasso
            {
                Riuscita = true, NienteDaFare = true,
                Racconto = Loc.T(
                    "Il backup automatico era già spento: non c'era niente da togliere. ",
                    "The automatic backup was already off: there was nothing to remove. ")
                    + (stato.Configurato
                        ? Loc.T("La configurazione c'è ancora, quindi puoi lanciare una copia quando vuoi.",
                                "The setup is still there, so you can start a copy whenever you want.")
                        : Loc.T("Su questo computer il backup non è nemmeno configurato.",
                                "On this computer the backup isn't even set up.")),
                Fatto = Loc.T("backup automatico: già spento", "automatic backup: already off")
            };
        }

        // Sent through the context before the removal call, so the user sees what is happening
        // while it runs.
        c.Dico(Loc.T("Sto togliendo la partenza automatica…", "Removing the automatic start…"));

        // A false return means the schedule is still in place. The failure text gives
        // administrator permissions only as a probable cause and names the Backup page as the
        // manual route.
        if (!c.Attrezzi.SpegniBackupAutomatico())
        {
            return EsitoPasso.Fallito("pianificazione non rimossa",
                Loc.T("Non sono riuscito a togliere la pianificazione del backup: probabilmente servono i permessi di amministratore. Il backup automatico è ancora attivo: si toglie a mano dalla pagina Backup.",
                      "I wasn't able to remove the backup schedule: administrator permissions are probably needed. The automatic backup is still on: you can remove it by hand from the Backup page."));
        }

        // The success result carries two Dettagli: how to start a copy right now, and a reminder
        // that new files stay out of every copy while automatic backup is off.
        return new EsitoPasso
        {
            Riuscita = true,
            Racconto = Loc.T("Backup automatico disattivato: le copie non partono più da sole. Non ho cancellato niente: le copie già fatte e la configurazione restano. Si riaccende con l'interruttore nella pagina Backup.",
                             "Automatic backup turned off: copies no longer start by themselves. I didn't delete anything: the copies already made and the setup stay. It goes back on with the switch on the Backup page."),
            Fatto = Loc.T("backup automatico disattivato", "automatic backup turned off"),
            Dettagli = new List<string>
            {
                Loc.T("Se ti serve una copia adesso, la puoi avviare dalla pagina Backup.",
                      "If you need a copy now, you can start one from the Backup page."),
                Loc.T("Finché resta spento, i file nuovi che crei non finiscono in nessuna copia.",
                      "While it stays off, the new files you create don't end up in any copy.")
            }
        };
    }
}
