namespace BraleTra.Services;

/// <summary>Com'è andata l'attivazione del backup chiesta dall'assistente (<see cref="IAttivatoreBackup"/>).</summary>
public sealed class EsitoBackup
{
    public bool DestinazioneOk { get; set; }
    /// <summary>La destinazione è una cartella di rete che chiede utente e password.</summary>
    public bool ServonoCredenziali { get; set; }
    public string ProblemaDestinazione { get; set; } = "";
    public bool ConfigurazioneSalvata { get; set; }
    /// <summary>L'attività pianificata di Windows è registrata.</summary>
    public bool AttivitaCreata { get; set; }
    /// <summary>Tutto fatto: il backup parte da solo.</summary>
    public bool Attivo => DestinazioneOk && ConfigurazioneSalvata && AttivitaCreata;
}
