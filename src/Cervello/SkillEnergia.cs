using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Cervello;

/// <summary>
/// Rimette il piano energetico su Bilanciato, con la cura del catalogo "lentezza.piano": i
/// valori di prima restano in "Cosa è cambiato", da dove si rimettono.
/// </summary>
public sealed class SkillEnergia : ISkill
{
    /// <summary>La cura del catalogo che fa il lavoro.</summary>
    public const string Cura = "lentezza.piano";

    public string Chiave => "energia";
    public string Nome => Loc.T("Rimetti il piano energetico", "Set the power plan back");
    public string Descrizione => Loc.T("Rimetto il piano energetico su Bilanciato, così il processore torna a dare il massimo a corrente.",
                                       "I set the power plan back to Balanced, so the processor can give its best again when plugged in.");
    public string Icona => "BatteryCharge24";
    public string Schermata => "prest";
    // Nessun gancio: si propone dalle cause che trovano il piano energetico al risparmio.
    public string[] IntentiChiamanti => new string[0];

    public string Proposta(StatoPc stato) =>
        Loc.T("Rimetto il piano energetico su Bilanciato? Le impostazioni a batteria non le tocco.",
              "Shall I set the power plan back to Balanced? I don't touch the battery settings.");

    public List<PassoSkill> Passi(ContestoSkill contesto) => SkillCura.PassiDi(Cura, contesto);
}
