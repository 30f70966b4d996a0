/*
 * Produces the computer report as a chat skill with a single green step and tells the user where
 * the file was saved. Passi returns that one step; when the step runs, Crea posts a progress line
 * through the context and asks the context's tools to build the report. An empty path becomes a
 * failed outcome with a retry hint pointing to the Report page. A non-empty path becomes a success
 * showing the file name, with the full path as a detail line.
 */
using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Cervello;

/// <summary>
/// Prepara il report del computer, lo stesso della pagina Report, e dice dove l'ha salvato.
/// Passo Verde: scrive un file nuovo e non tocca niente.
/// </summary>
public sealed class SkillReport : ISkill
{
    public string Chiave => "report";
    public string Nome => Loc.T("Prepara il report", "Prepare the report");
    public string Descrizione => Loc.T("Metto in un documento com'è fatto questo computer e come sta.",
                                       "I put into a document how this computer is made and how it's doing.");
    public string Icona => "DataTrending24";
    public string Schermata => "report";
    public string[] IntentiChiamanti => new[] { Intenti.Report };

    public string Proposta(StatoPc stato) =>
        Loc.T("Preparo il report di questo computer?", "Shall I prepare this computer's report?");

    public List<PassoSkill> Passi(ContestoSkill contesto) => new()
    {
        new PassoSkill
        {
            Chiave = "report.crea",
            Etichetta = Loc.T("Preparo il report", "Preparing the report"),
            Avanzamento = Loc.T("Sto preparando il report…", "Preparing the report…"),
            Livello = LivelloPasso.Verde,
            Esegui = Crea,
        },
    };

    private static EsitoPasso Crea(ContestoSkill c)
    {
        c.Dico(Loc.T("Sto raccogliendo i dati del computer…", "Collecting the computer's data…"));
        // A missing Attrezzi object and a null result both collapse to "", so the single length
        // check below covers both cases: no tools available, and no report written.
        string percorso = c.Attrezzi?.CreaReport() ?? "";
        if (percorso.Length == 0)
            return EsitoPasso.Fallito("report non creato",
                Loc.T("Non sono riuscito a preparare il report. Si riprova dalla pagina Report.",
                      "I wasn't able to prepare the report. It can be retried from the Report page."));
        return new EsitoPasso
        {
            Riuscita = true,
            Racconto = Loc.T("Fatto: il report è pronto. L'ho salvato qui:", "Done: the report is ready. I saved it here:"),
            Fatto = System.IO.Path.GetFileName(percorso),
            Dettagli = new List<string> { percorso },
        };
    }
}
