/*
 * Exports the Windows Registry to a single backup file as a one-step skill. The step asks the
 * context's tools for the export and turns a missing or unsuccessful result into a failed step. On
 * success it reports the file size and path, and adds a log entry whose undo note explains that
 * only a file was created.
 */
using BraleTra.Helpers;

namespace BraleTra.Cervello;

/// <summary>
/// Copia di sicurezza del Registro di sistema: un solo file, salvato prima di toccare le chiavi.
/// Non tocca nient'altro: non altera niente, non cancella niente.
/// </summary>
public sealed class SkillRegistro : ISkill
{
    public string Chiave => "registro";
    public string Nome => Loc.T("Backup del registro", "Registry backup");
    public string Descrizione => Loc.T("Salvo una copia del Registro di sistema, da tenere prima di toccare le chiavi.",
                                       "I save a copy of the Windows Registry, to keep before touching any keys.");
    public string Icona => "ShieldCheckmark24";
    public string Schermata => "backup";
    public string[] IntentiChiamanti => new[] { "registro" };

    public string Proposta(StatoPc stato) => Loc.T(
        "Posso farne una copia: è un file solo, e non tocca niente.",
        "I can make a copy: it's a single file, and it touches nothing.");

    /// <summary>
    /// A single green step with no confirmation text, whose work is done by Copia.
    /// </summary>
    public List<PassoSkill> Passi(ContestoSkill contesto) =>
    [
        new PassoSkill
        {
            Chiave = "registro.copia",
            Etichetta = Loc.T("Salvo una copia del registro", "Saving a copy of the registry"),
            Avanzamento = Loc.T("Sto esportando il Registro di sistema…", "Exporting the Windows Registry…"),
            Livello = LivelloPasso.Verde,
            Esegui = Copia
        }
    ];

    private static EsitoPasso Copia(ContestoSkill c)
    {
        c.Dico(Loc.T("Esportazione del Registro di sistema…", "Exporting the Windows Registry…"));
        // The tool's result carries success, an error text, the byte size and the path of the
        // written file; a null result is handled the same way as a failure.
        var esito = c.Attrezzi.BackupDelRegistro();

        // The error text is appended after a colon only when it is non-empty, so a null result or
        // an empty error gives the bare sentence.
        if (esito is null || !esito.Riuscita)
            return EsitoPasso.Fallito("backup registro fallito", Loc.T(
                $"Non sono riuscito a salvare la copia del registro{(esito is { Errore.Length: > 0 } ? ": " + esito.Errore : "")}. Non ho toccato niente.",
                $"I wasn't able to save the registry copy{(esito is { Errore.Length: > 0 } ? ": " + esito.Errore : "")}. I touched nothing."));

        // Numeri.Byte formats the size for both the summary and the log entry, and the path
        // becomes the only detail line.
        return new EsitoPasso
        {
            Riuscita = true,
            Racconto = Loc.T(
                "Fatto: la copia del registro è salvata. È un file .reg: se un giorno serve tornare indietro, si apre da Windows e rimette le chiavi com'erano.",
                "Done: the registry copy is saved. It's a .reg file: if one day you need to go back, you open it from Windows and it puts the keys back as they were."),
            Fatto = Numeri.Byte(esito.Byte),
            Dettagli = [esito.Percorso],
            Registro = new VoceRegistro
            {
                Skill = "registro",
                Cosa = Loc.T("Backup del Registro di sistema: {0}", "Windows Registry backup: {0}", Numeri.Byte(esito.Byte)),
                Fatto = esito.Percorso,
                ComeAnnullo = Loc.T(
                    "Non c'è niente da annullare: ha solo creato un file. Se non ti serve più, cancellalo dalla cartella dei backup.",
                    "There's nothing to undo: it only created a file. If you no longer need it, delete it from the backups folder.")
            }
        };
    }
}
