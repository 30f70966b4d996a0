/*
 * Creates a Windows restore point as a single step and records it in the log. Passi asks the tools
 * for the state of System Protection before building the step. When the answer is "spenta", the
 * step turns yellow and carries confirmation text; otherwise it is green with empty confirmation
 * fields. Crea checks administrator permissions first, then calls CreaPunto and sorts the result
 * into three outcomes: not attempted, refused or created. Only the created outcome carries a
 * VoceRegistro. PercheNonSiPuo reads the last stored verdict and does not touch the step.
 */
namespace BraleTra.Cervello;

/// <summary>
/// Il punto di ripristino di Windows.
///
/// È un paracadute, non è una riparazione: serve a poter tornare indietro se qualcosa va male. Crearlo non cancella niente.
/// </summary>
public sealed class SkillRipristino : ISkill
{
    public string Chiave => "ripristino";
    public string Nome => Helpers.Loc.T("Punto di ripristino", "Restore point");

    public string Descrizione => Helpers.Loc.T(
        "Salvo lo stato attuale del sistema, per poterci tornare.",
        "I take a snapshot of the system as it is now, so you can come back to it.");

    public string Icona => "History24";

    public string Schermata => "ripristino";
    public string[] IntentiChiamanti => ["ripristino"];

    /// <summary>
    /// Perché il punto di ripristino non si può creare, secondo l'ultimo verdetto; vuoto se si può.
    /// </summary>
    public string PercheNonSiPuo()
    {
        // The system is not queried here. A missing verdict counts as "can create" and returns an
        // empty string.
        var v = Services.StatoDelRipristino.UltimoVerdetto;
        if (v == null || v.SiPuoCreare) return "";
        // Esito and Perche are joined by a space and trimmed, so an empty part leaves no stray
        // space at either end.
        return (v.Esito + " " + v.Perche).Trim();
    }

    public string Proposta(StatoPc stato) => Helpers.Loc.T(
        "Creo un punto di ripristino? È una copia dello stato di oggi, da cui si torna indietro se qualcosa non funziona: non modifica i tuoi file.",
        "Should I create a restore point? It's a copy of today's state you can come back to if something goes wrong: it doesn't change your files.");

    public List<PassoSkill> Passi(ContestoSkill contesto)
    {
        // Interroga l'attrezzo: il colore del passo dipende da come sta la Protezione sistema.
        var protezione = "";
        // A missing context or tools, or any exception, leaves an empty string. That does not
        // count as off, so the step is built green with no confirmation.
        try { protezione = contesto?.Attrezzi?.ProtezioneDelSistema() ?? ""; } catch { protezione = ""; }
        // Only the exact ordinal string "spenta" switches the step to the confirmed form.
        var spenta = protezione == "spenta";

        return
        [
            new PassoSkill
            {
                // When protection is not off, Conferma, Comando and PuntiConferma stay empty and
                // PuntiConferma is an empty list.
                Chiave = "ripristino.crea",
                Etichetta = Helpers.Loc.T("Creo il punto di ripristino", "Creating the restore point"),
                Avanzamento = Helpers.Loc.T("Sto creando il punto di ripristino…", "Creating the restore point…"),
                // Accendere la protezione del disco è l'unica cosa che questo strumento cambia sulla macchina: vale la
                // stessa conferma degli altri passi che toccano il sistema.
                Livello = spenta ? LivelloPasso.Giallo : LivelloPasso.Verde,
                Conferma = spenta
                    ? Helpers.Loc.T("Creare un punto di ripristino?", "Create a restore point?")
                    : "",
                Comando = spenta
                    ? Helpers.Loc.T("Crea il punto di ripristino", "Create the restore point")
                    : "",
                PuntiConferma = spenta ? new List<string>
                {
                    Helpers.Loc.T(
                        "È una copia dello stato di oggi, da cui si torna indietro se qualcosa non funziona. Qui la Protezione sistema è spenta: prima la accendo, ed è l'unica impostazione che cambio. I tuoi file non si toccano.",
                        "It's a copy of today's state, to go back to if something goes wrong. System protection is off here: I turn it on first, and that's the only setting I change. Your files aren't touched.")
                } : [],
                Esegui = Crea
            }
        ];
    }

    static EsitoPasso Crea(ContestoSkill c)
    {
        // Senza privilegi il punto non si crea: si chiede di riaprire come amministratore.
        if (c.Attrezzi.ServonoPermessiDiAmministratore())
        {
            // FermaQui stops at this step and ServePermesso flags the missing rights. The step
            // returns before any progress line or creation attempt.
            return new EsitoPasso
            {
                Riuscita = false,
                ServePermesso = true,
                FermaQui = true,
                Racconto = Helpers.Loc.T(
                "Servono i permessi di amministratore, e adesso BraleTra non li ha. Scrivi \"riavvia come amministratore\" per riaprirlo con i permessi, poi richiedi questa operazione.",
                "Administrator permissions are needed, and BraleTra doesn't have them right now. Type \"restart as administrator\" to reopen it with them, then ask again.")
            };
        }

        // The progress line is said only once the permission check has passed.
        c.Dico(Helpers.Loc.T("Sto creando il punto di ripristino…", "Creating the restore point…"), -1);
        var esito = c.Attrezzi.CreaPunto("BraleTra");
        // NonTentato is checked before the general failure, so a point that was not even attempted
        // gets its own reason and no hint to retry. Perche is appended after a space only when it
        // is non-empty.
        if (!esito.Creato && esito.NonTentato)
        {
            return EsitoPasso.Fallito("non permesso da un criterio",
                Helpers.Loc.T("Da qui il punto di ripristino non si può creare.", "The restore point can't be created from here.") + (esito.Perche.Length > 0 ? " " + esito.Perche : ""));
        }
        if (!esito.Creato)
        {
            // A refusal adds a pointer to the restore points page, where the user can see the
            // protection status and try again.
            return EsitoPasso.Fallito("creazione rifiutata dal sistema",
                Helpers.Loc.T("Non sono riuscito a creare il punto di ripristino.", "I wasn't able to create the restore point.") + (esito.Perche.Length > 0 ? " " + esito.Perche : "") +
                " " + Helpers.Loc.T("In Punti di ripristino vedi lo stato della Protezione sistema e puoi riprovare.", "In Restore points you can see the System Protection status and try again."));
        }

        // On success, Preparazione is appended after a space when non-empty. The log entry's
        // ComeAnnullo explains how to delete the point rather than undo it, and warns that the
        // deletion removes every restore point.
        return new EsitoPasso
        {
            Riuscita = true,
            Racconto = Helpers.Loc.T(
                "Fatto: il punto di ripristino c'è. Se qualcosa andasse storto nei prossimi giorni, Windows può riportare il sistema a com'è adesso.",
                "Done: the restore point is there. If something goes wrong in the next few days, Windows can put the system back the way it is now.")
                + (esito.Preparazione.Length > 0 ? " " + esito.Preparazione : ""),
            Fatto = Helpers.Loc.T("punto di ripristino creato", "restore point created"),
            Registro = new VoceRegistro
            {
                Skill = "ripristino",
                Cosa = Helpers.Loc.T("Creato un punto di ripristino del sistema", "Created a system restore point"),
                ComeAnnullo = Helpers.Loc.T(
                    "Non modifica i tuoi file, quindi non c'è bisogno di annullarlo. Se vuoi eliminarlo: Proprietà del sistema, scheda Protezione sistema, Configura, Elimina (cancella tutti i punti di ripristino).",
                    "It doesn't change your files, so there's no need to undo it. If you want it gone: System Properties, System Protection tab, Configure, Delete (it deletes all restore points).")
            }
        };
    }
}
