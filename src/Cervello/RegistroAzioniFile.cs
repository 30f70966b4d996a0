/*
 * Keeps the action log as an indented JSON list in the data directory, newest first and capped at
 * MassimoVoci, through a static Helpers.FileInCoda shared by all instances. Writes go through
 * Cambia, and failures are logged and swallowed.
 */
using System.IO;
using System.Text.Json;

namespace BraleTra.Cervello;

public sealed class RegistroAzioniFile : IRegistroAzioni
{
    private const string NomeFile = "cervello-azioni.json";

    public const int MassimoVoci = 200;

    private static readonly JsonSerializerOptions Opzioni = new() { WriteIndented = true };

    private static readonly Helpers.FileInCoda<VoceRegistro> _file = new(
        () => Percorso,
        testo => JsonSerializer.Deserialize<List<VoceRegistro>>(testo),
        voci => JsonSerializer.Serialize(voci, Opzioni),
        "registro delle azioni",
        true,
        stato => { if (stato == Helpers.StatoLettura.MessoDaParte) _storiaPersa = true; });

    private static string Percorso => Path.Combine(Helpers.PortablePaths.DataDir, NomeFile);

    /// <summary>
    /// Static, like _file, whose callback sets it; volatile so that readers on any thread see the
    /// change.
    /// </summary>
    private static volatile bool _storiaPersa;
    public bool StoriaPrecedentePersa => _storiaPersa;

    public void Annota(VoceRegistro voce)
    {
        if (voce == null) return;
        try
        {
            _file.Cambia(voci =>
            {
                voci.Insert(0, voce);
                // Example: with 200 entries, inserting a 201st removes the one at index 200, the
                // oldest.
                if (voci.Count > MassimoVoci) voci.RemoveRange(MassimoVoci, voci.Count - MassimoVoci);
                return voci;
            });
        }
        catch (Exception ex) { Services.Log.Warn("cervello", "registro azioni non scritto: " + ex.Message); }
    }

    public List<VoceRegistro> Leggi(int quante)
    {
        try
        {
            var voci = _file.Leggi().Valore ?? new List<VoceRegistro>();
            // A negative quante makes RemoveRange throw, which the catch turns into an empty list.
            if (voci.Count > quante) voci.RemoveRange(quante, voci.Count - quante);
            return voci;
        }
        catch (Exception ex)
        {
            Services.Log.Warn("cervello", "registro azioni non letto: " + ex.Message);
            return new List<VoceRegistro>();
        }
    }

    public void SegnaAnnullata(VoceRegistro voce)
    {
        if (voce == null) return;
        try
        {
            // Matching uses these copied fields. Only the first, newest entry with equal Quando,
            // Skill and Cosa is marked, and the caller's object is flagged once Cambia returns,
            // even if no entry matched.
            var quando = voce.Quando;
            var skill = voce.Skill;
            var cosa = voce.Cosa;
            _file.Cambia(voci =>
            {
                foreach (var d in voci)
                    if (d.Quando == quando && d.Skill == skill && d.Cosa == cosa) { d.Annullata = true; break; }
                return voci;
            });
            voce.Annullata = true;
        }
        catch (Exception ex) { Services.Log.Warn("cervello", "registro azioni non aggiornato: " + ex.Message); }
    }
}
