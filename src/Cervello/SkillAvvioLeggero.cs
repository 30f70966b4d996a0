using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Cervello;

/// <summary>
/// Toglie dall'avvio i programmi che non servono subito, con la stessa cura della pagina
/// Avvio e processi ("avvio.alleggerisci"): conferma, esecuzione, verifica e annullo.
/// Non disinstalla niente.
/// </summary>
public sealed class SkillAvvioLeggero : ISkill
{
    /// <summary>La cura del catalogo che fa il lavoro.</summary>
    public const string Cura = "avvio.alleggerisci";

    public string Chiave => "avvio-leggero";
    public string Nome => Loc.T("Alleggerisci l'avvio", "Lighten startup");
    public string Descrizione => Loc.T("Tolgo dall'avvio i programmi che non servono subito: restano installati, partono quando li apri tu.",
                                       "I take the programs that aren't needed right away out of startup: they stay installed, they start when you open them.");
    public string Icona => "Rocket24";
    public string Schermata => "avvio";
    public string[] IntentiChiamanti => new[] { Intenti.Avvio };

    public string Proposta(StatoPc stato)
    {
        // The count is said only when it was measured.
        if (stato != null && stato.Misurato("avvio.programmi"))
            return Loc.N((int)stato.Valore("avvio.programmi", 0),
                "Parte 1 programma con Windows. Tolgo dall'avvio quello che non serve subito?",
                "Partono {0} programmi con Windows. Tolgo dall'avvio quelli che non servono subito?",
                "1 program starts with Windows. Shall I take it out of startup if it isn't needed right away?",
                "{0} programs start with Windows. Shall I take the ones that aren't needed right away out of startup?");
        return Loc.T("Tolgo dall'avvio i programmi che non servono subito?", "Shall I take the programs that aren't needed right away out of startup?");
    }

    public List<PassoSkill> Passi(ContestoSkill contesto) => SkillCura.PassiDi(Cura, contesto);
}
