/*
 * Puts this computer's readings next to general reference values and only reports the result,
 * changing nothing. Passi returns one green step. Its Confronta asks RiferimentiTipici for a
 * report built from the context's state. Without data it stops the run with a message; otherwise
 * it lists each entry's sentence, then the report's note, and Conteggio turns the report's counts
 * into a one-line summary.
 */
using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Cervello;

/// <summary>
/// "Confronta con i valori di riferimento": mette le misure di <em>questo</em> computer accanto ai valori di
/// riferimento generali, da <c>RiferimentiTipici</c>.
/// </summary>
/// <remarks>
/// Solo informazione: non tocca niente.
/// </remarks>
public sealed class SkillConfronto : ISkill
{
    public string Chiave => "confronto";
    public string Nome => Loc.T("Confronto con i riferimenti", "Comparison with references");
    public string Descrizione => Loc.T("Le misure di questo computer accanto a valori di riferimento generali: dove si colloca il tuo computer.",
                                       "This computer's readings next to general reference values: how your computer compares.");
    public string Icona => "DataHistogram24";

    /// <summary>
    /// An empty Schermata: no screen is tied to this skill.
    /// </summary>
    public string Schermata => "";
    public string[] IntentiChiamanti => new string[0];

    public string Proposta(StatoPc stato) =>
        Loc.T("Posso confrontare il tuo computer con valori di riferimento generali.",
              "I can compare your computer with general reference values.");

    public List<PassoSkill> Passi(ContestoSkill contesto) =>
        new List<PassoSkill>
        {
            new PassoSkill
            {
                // Green level and no Conferma: the step only reads, so nothing needs to be
                // confirmed before it runs.
                Chiave       = "confronto.leggi",
                Etichetta    = Loc.T("Confronto con i valori di riferimento", "Comparison with reference values"),
                Avanzamento  = Loc.T("Metto le tue misure accanto ai valori di riferimento…", "Putting your readings next to the reference values…"),
                Livello      = LivelloPasso.Verde,
                Esegui       = Confronta
            }
        };

    /// <summary>Mette le misure di questo computer accanto ai valori di riferimento.</summary>
    private static EsitoPasso Confronta(ContestoSkill c)
    {
        // c?.Stato passes null when the context itself is null, and the report then says through
        // HaDati whether a comparison is possible.
        ConfrontoTipicoReport report = RiferimentiTipici.Confronta(c?.Stato);
        if (!report.HaDati)
        {
            // Riuscita false together with FermaQui ends the run here. No Fatto is set, and the
            // message says that readings are still being collected.
            return new EsitoPasso
            {
                Riuscita = false, FermaQui = true,
                Racconto = Loc.T("Non ho ancora abbastanza misure di questo computer per un confronto: le raccolgo mentre usi BraleTra.",
                                 "I don't have enough readings of this computer for a comparison yet: I collect them while you use BraleTra.")
            };
        }

        // Tutte le voci, seguite dalla nota del confronto.
        var dettagli = new List<string>();
        // The order is kept for display: every entry's sentence first, in report order, and the
        // note last.
        foreach (VoceTipico voce in report.Voci)
            dettagli.Add(voce.Frase);
        dettagli.Add(report.Nota);

        // The report's title becomes the main text, and Conteggio's summary becomes the short
        // Fatto line.
        return new EsitoPasso
        {
            Riuscita = true,
            Racconto = report.Titolo,
            Fatto = Conteggio(report),
            Dettagli = dettagli
        };
    }

    /// <summary>"5 misure confrontate: 4 meglio del riferimento, 1 nella norma".</summary>
    private static string Conteggio(ConfrontoTipicoReport r)
    {
        // Counts of zero are left out, so only categories that occur are named. For example,
        // QuanteMeglio 4, QuanteInLinea 1, QuanteSotto 0 and five entries give "5 readings
        // compared: 4 better than the reference, 1 normal". The total comes from Voci.Count, not
        // from adding the three counts. When all three counts are zero, the text ends right after
        // the colon.
        var parti = new List<string>();
        if (r.QuanteMeglio > 0) parti.Add(Loc.T("{0} meglio del riferimento", "{0} better than the reference", r.QuanteMeglio));
        if (r.QuanteInLinea > 0) parti.Add(Loc.T("{0} nella norma", "{0} normal", r.QuanteInLinea));
        if (r.QuanteSotto > 0) parti.Add(Loc.T("{0} sotto", "{0} below", r.QuanteSotto));
        return Numeri.Conta(r.Voci.Count, Loc.T("misura confrontata", "reading compared"), Loc.T("misure confrontate", "readings compared"))
               + ": " + string.Join(", ", parti);
    }
}
