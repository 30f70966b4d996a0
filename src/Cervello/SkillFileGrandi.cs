/*
 * Lists the largest files in the user's folders without touching any of them. The single green
 * step, Analizza, asks the tools for the 10 largest files. A null answer is a failure, and an
 * empty list is a success with nothing to do. Otherwise it adds up the sizes and writes one detail
 * line per file, plus a VoceElencata that points to the spazio-disco screen, where removal takes
 * place.
 */
using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Cerca i file più grandi delle cartelle dell'utente. Servizi puro: guarda soltanto, e il
    /// giro dice che non tocca niente. Toglierli è di Spazio su disco, dove la scelta resta
    /// dell'utente.
    /// </summary>
    public sealed class SkillFileGrandi : ISkill
    {
        public string Chiave => "file-grandi";
        public string Nome => Loc.T("Analisi dello spazio", "Space analysis");
        public string Descrizione => Loc.T("Trovo i file più grandi nelle tue cartelle. Guardo e basta.",
            "I find the largest files in your folders. I only look.");
        public string Icona => "DataPie24";
        public string Schermata => "spazio-disco";

        public string[] IntentiChiamanti { get; } = { "file-grandi" };

        public string Proposta(StatoPc stato)
        {
            return Loc.T("Guardo cosa occupa di più? È solo un'analisi: non cancello niente.",
                "Should I look at what is taking up the most? It's only an analysis: I delete nothing.");
        }

        public List<PassoSkill> Passi(ContestoSkill contesto)
        {
            return new List<PassoSkill>
            {
                new PassoSkill
                {
                    Chiave = "file-grandi.analizza",
                    Etichetta = Loc.T("Cerco i file più grandi", "Looking for the largest files"),
                    Avanzamento = Loc.T("Analisi delle tue cartelle…", "Analyzing your folders…"),
                    Livello = LivelloPasso.Verde,
                    Esegui = Analizza,
                },
            };
        }

        private static EsitoPasso Analizza(ContestoSkill c)
        {
            c.Dico(Loc.T("Analisi delle tue cartelle…", "Analyzing your folders…"), -1);
            // Ten is the number requested. The report always uses file.Count, so a shorter list
            // reads correctly, for example "The 4 largest files".
            var file = c.Attrezzi.FileGrandi(10, c.Annulla);

            // A null result is treated as a failed analysis, while an empty list at the next check
            // is a normal answer.
            if (file == null)
                return EsitoPasso.Fallito("analisi file grandi nulla",
                    Loc.T("Non sono riuscito a completare l'analisi. Puoi provare da Spazio su disco, scheda Esplora il disco.",
                        "I wasn't able to finish the analysis. You can try from Disk space, the Explore the disk tab."));
            // The empty case sets NienteDaFare and explains that the space is spread across many
            // small files.
            if (file.Count == 0)
                return new EsitoPasso
                {
                    Riuscita = true,
                    NienteDaFare = true,
                    Racconto = Loc.T("Nelle tue cartelle non ci sono file particolarmente grossi: lo spazio se ne va in tanti file piccoli, non in pochi file grandi.",
                        "There are no particularly large files in your folders: the space goes on many small files, not on a few large ones."),
                };

            // The total is summed as long so that several multi-gigabyte files cannot overflow.
            // For example, files of 2 GB, 1.5 GB and 0.5 GB add up to 4 GB.
            long totale = 0;
            foreach (var f in file) totale += f.Byte;

            // NienteDaFare is not set here, unlike the empty case, because a list of files is
            // being offered to the user.
            var e = new EsitoPasso
            {
                Riuscita = true,
                Racconto = Loc.T("I {0} file più grandi delle tue cartelle. Sono file tuoi, quindi non tocco niente: quelli che non servono più si tolgono da Spazio su disco, scheda “Esplora il disco”, e finiscono nel Cestino.",
                    "The {0} largest files in your folders. They're your files, so I touch nothing: the ones you no longer need are removed from Disk space, the “Explore the disk” tab, and go to the Recycle Bin.", file.Count),
                Fatto = Loc.T("i {0} file più grandi pesano {1} in tutto",
                    "the {0} largest files take up {1} in total", file.Count, Numeri.Byte(totale)),
            };
            foreach (var f in file)
            {
                // The last-modified text is appended only when it is not empty, and the same rule
                // applies to the Spiegazione of the listed entry just below.
                e.Dettagli.Add("- " + f.Nome + ": " + Numeri.Byte(f.Byte) +
                    (string.IsNullOrEmpty(f.UltimaModifica) ? "" : "  " + Loc.T("(ultima modifica {0})", "(last modified {0})", f.UltimaModifica)));
                // Each file also becomes a listed entry titled with its name and showing its size,
                // which links to the spazio-disco screen.
                e.Elencati.Add(new VoceElencata
                {
                    Titolo = f.Nome,
                    Fatto = Numeri.Byte(f.Byte),
                    Spiegazione = string.IsNullOrEmpty(f.UltimaModifica) ? "" : Loc.T("Ultima modifica: {0}.", "Last modified: {0}.", f.UltimaModifica),
                    Schermata = "spazio-disco",
                });
            }
            return e;
        }
    }
}
