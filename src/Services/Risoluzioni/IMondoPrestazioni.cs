namespace BraleTra.Services.Risoluzioni;

/// <summary>Le prestazioni del computer adesso, e il rapporto di Windows.</summary>
public interface IMondoPrestazioni
{
    IstantaneaPrestazioni Istantanea();
    EsitoApriRapporto ApriRapportoWindows();
}
