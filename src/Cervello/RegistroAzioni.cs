/*
 * Defines one log entry of an action and the store contract for such entries, with an in-memory
 * store that keeps entries newest first and marks undo on the object itself.
 */
using System.Text.Json;

namespace BraleTra.Cervello;

public sealed class VoceRegistro
{
    public string Quando { get; set; } = "";
    public string Skill { get; set; } = "";
    public string Cosa { get; set; } = "";
    public string Fatto { get; set; } = "";
    public string Esito { get; set; } = "riuscita";
    public string ComeAnnullo { get; set; } = "";
    public bool Annullata { get; set; }
    public string ChiaveAnnullo { get; set; } = "";
    public string DatiAnnullo { get; set; } = "";

    /// <summary>
    /// Undo needs a non-empty key and an entry not already undone.
    /// </summary>
    public bool Annullabile => ChiaveAnnullo.Length > 0 && !Annullata;
}

public interface IRegistroAzioni
{
    void Annota(VoceRegistro voce);
    List<VoceRegistro> Leggi(int quante);
    void SegnaAnnullata(VoceRegistro voce);

    bool StoriaPrecedentePersa => false;
}

public sealed class RegistroAzioniMemoria : IRegistroAzioni
{
    private readonly List<VoceRegistro> _voci = new();

    public void Annota(VoceRegistro voce)
    {
        if (voce != null) _voci.Insert(0, voce);
    }

    public List<VoceRegistro> Leggi(int quante)
    {
        var cosa = new List<VoceRegistro>();
        // Returns at most quante entries starting from the newest; zero or a negative count gives
        // an empty list.
        for (int i = 0; i < _voci.Count && i < quante; i++) cosa.Add(_voci[i]);
        return cosa;
    }

    public void SegnaAnnullata(VoceRegistro voce)
    {
        if (voce != null) voce.Annullata = true;
    }
}
