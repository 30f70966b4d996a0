/*
 * Reads the Recycle Bin through the context's tools in one green step, without restoring or
 * deleting anything. Depending on the result, it reports a failure that stops the flow, an empty
 * bin, or a count of files. In that last case it lists their first names, how many more there are
 * and the most recent one. Each listed name points the user to the File recovery screen, where
 * restoring actually happens.
 */
namespace BraleTra.Cervello;

/// <summary>
/// Il Cestino: guardo cosa c'è dentro, senza toccare nulla, e dico quanti file ci sono,
/// con i loro nomi. Per rimetterli al loro posto si passa dalla pagina Recupero file.
/// </summary>
public sealed class SkillRecuperoFile : ISkill
{
    public string Chiave => "recupero-file";

    public string Nome => Helpers.Loc.T("Recupero file", "File recovery");

    public string Descrizione =>
        Helpers.Loc.T("Guardo nel Cestino cosa si può ancora riportare indietro.", "I look in the Recycle Bin for what can still be brought back.");

    public string Icona => "ArrowUndo24";

    public string Schermata => "recupero-file";

    public string[] IntentiChiamanti => new[] { "file-spariti" };

    public string Proposta(StatoPc stato) =>
        Helpers.Loc.T("Guardo subito cosa c'è ancora nel Cestino? Leggo e basta, senza toccare niente.",
            "Should I look at what's still in the Recycle Bin? I only read, without touching anything.");

    public List<PassoSkill> Passi(ContestoSkill contesto) =>
        new()
        {
            new PassoSkill
            {
                Chiave = "recupero.cestino",
                Etichetta = Helpers.Loc.T("Guardo nel Cestino", "Looking in the Recycle Bin"),
                Avanzamento = Helpers.Loc.T("Sto guardando cosa c'è nel Cestino…", "Looking at what is in the Recycle Bin…"),
                Livello = LivelloPasso.Verde,
                Esegui = GuardaNelCestino,
            },
        };

    /// <summary>
    /// The flow has three results: failure, empty bin, or a list of files.
    /// </summary>
    private static EsitoPasso GuardaNelCestino(ContestoSkill c)
    {
        if (c is null || c.Attrezzi is null)
        {
            return EsitoPasso.Fallito("attrezzi mancanti",
                Helpers.Loc.T("Non sono riuscito a guardare nel Cestino.", "I wasn't able to look in the Recycle Bin."));
        }

        RilevazioneCestino? r = c.Attrezzi.GuardaNelCestino(c.Annulla);

        // A failed read is not reported through Fallito. It returns an unsuccessful outcome with
        // FermaQui set and a message pointing to deeper search on the File recovery page.
        if (r is null || !r.Riuscita)
        {
            return new EsitoPasso
            {
                Riuscita = false,
                Racconto = Helpers.Loc.T("Non sono riuscito a guardare nel Cestino, quindi non so cosa c'è. Dalla pagina Recupero file si cerca anche più a fondo.",
                    "I wasn't able to look in the Recycle Bin, so I don't know what's in there. The File recovery page can also search deeper."),
                FermaQui = true,
            };
        }

        // An empty bin still succeeds; it only marks that there is nothing to do and suggests
        // searching the drive.
        if (r.Quanti == 0)
        {
            return new EsitoPasso
            {
                Riuscita = true,
                NienteDaFare = true,
                Racconto = Helpers.Loc.T("Il Cestino è vuoto, ma si può ancora cercare sul disco da Recupero file.",
                    "The Recycle Bin is empty, but you can still search the drive from File recovery."),
                Fatto = Helpers.Loc.T("Cestino vuoto", "Recycle Bin empty"),
            };
        }

        var dettagli = new List<string>();
        // Only the names the tools returned are listed, as indented bullets.
        foreach (var n in r.PrimiNomi) dettagli.Add("  • " + n);
        // For example, with 12 files and 5 names, this adds "… and 7 more."
        if (r.Quanti > r.PrimiNomi.Count)
        {
            dettagli.Add("  " + Helpers.Loc.N(r.Quanti - r.PrimiNomi.Count, "… e un altro.", "… e altri {0}.",
                "… and 1 more.", "… and {0} more."));
        }

        // An empty most-recent name is simply left out.
        if (r.PiuRecente.Length > 0)
        {
            dettagli.Add(Helpers.Loc.T("Il più recente è \"{0}\".", "The most recent one is \"{0}\".", r.PiuRecente));
        }

        dettagli.Add(Helpers.Loc.T("Per rimetterli al loro posto apri Recupero file: lì li vedi in anteprima e scegli dove salvarli, così non si rischia di coprire l'originale.",
            "To put them back, open File recovery: there you can preview them and choose where to save them, so there's no risk of overwriting the original."));

        // The story switches between the singular and plural sentence on the exact file count.
        string racconto = r.Quanti == 1
            ? Helpers.Loc.T("Nel Cestino c'è un file, e si può riportare indietro:", "There's one file in the Recycle Bin, and it can be brought back:")
            : Helpers.Loc.T("Nel Cestino ci sono {0} file, e si possono riportare indietro:", "There are {0} files in the Recycle Bin, and they can be brought back:", r.Quanti);

        // Ogni voce elencata porta alla scheda «Recupero file».
        var elencati = new List<VoceElencata>();
        // Only the listed names get a link, and each opens the File recovery screen rather than a
        // single file.
        foreach (var n in r.PrimiNomi) elencati.Add(new VoceElencata { Titolo = n, Schermata = "recupero-file" });

        return new EsitoPasso
        {
            Riuscita = true,
            Racconto = racconto,
            Fatto = r.Quanti == 1
                ? Helpers.Loc.T("1 file nel Cestino", "1 file in the Recycle Bin")
                : Helpers.Loc.T("{0} file nel Cestino", "{0} files in the Recycle Bin", r.Quanti),
            Dettagli = dettagli,
            Elencati = elencati,
        };
    }
}
