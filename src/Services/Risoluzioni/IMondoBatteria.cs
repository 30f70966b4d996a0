namespace BraleTra.Services.Risoluzioni;

/// <summary>La batteria del computer e il rapporto di Windows su di lei.</summary>
public interface IMondoBatteria
{
    FattiBatteria Leggi();
    bool SalvaRapporto(string file, out string messaggio);
    void Apri(string file);
}
