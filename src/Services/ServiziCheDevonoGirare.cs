namespace BraleTra.Services;

/// <summary>
/// I servizi di Windows che tengono in piedi audio, rete, stampa e operazioni programmate: con
/// l'avvio automatico devono girare, e fermi o disattivati sono un guasto. Quelli che Windows
/// ferma da solo quando non servono non ci sono.
/// </summary>
public static class ServiziCheDevonoGirare
{
    public static readonly IReadOnlyList<VoceServizio> Elenco = new List<VoceServizio>
    {
        new("Audiosrv", "Audio di Windows", "Windows Audio", "il suono del computer", "the computer's sound"),
        new("AudioEndpointBuilder", "Generatore endpoint audio", "Windows Audio Endpoint Builder", "le casse, le cuffie e i microfoni", "speakers, headphones and microphones"),
        new("Dhcp", "Client DHCP", "DHCP Client", "l'indirizzo di rete del computer", "the computer's network address"),
        new("Dnscache", "Client DNS", "DNS Client", "trovare i siti per nome", "finding websites by name"),
        new("NlaSvc", "Riconoscimento percorso di rete", "Network Location Awareness", "sapere a che rete si è collegati", "knowing which network you're on"),
        new("LanmanWorkstation", "Workstation", "Workstation", "le cartelle condivise e i dischi di rete", "shared folders and network drives"),
        new("Spooler", "Spooler di stampa", "Print Spooler", "stampare", "printing", soloConUnaStampante: true),
        new("Schedule", "Utilità di pianificazione", "Task Scheduler", "le operazioni programmate, backup compresi", "scheduled tasks, backups included"),
        new("EventLog", "Registro eventi di Windows", "Windows Event Log", "il registro di quello che succede nel computer", "the log of what happens on the computer"),
        new("Winmgmt", "Strumentazione gestione Windows", "Windows Management Instrumentation", "le informazioni sul computer che i programmi leggono", "the computer information programs read"),
        new("CryptSvc", "Servizi di crittografia", "Cryptographic Services", "i certificati e gli aggiornamenti", "certificates and updates"),
    };

    /// <summary>La voce del servizio con questo nome interno, senza badare alle maiuscole; null se non c'è.</summary>
    public static VoceServizio? Trova(string chiave)
        => Elenco.FirstOrDefault(v => string.Equals(v.Chiave, chiave?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>I nomi da mostrare dei servizi dati; quelli che l'elenco non conosce restano col nome interno.</summary>
    public static List<string> NomiLeggibili(IEnumerable<string> chiavi)
        => (chiavi ?? Enumerable.Empty<string>()).Select(c => Trova(c)?.Nome ?? c).ToList();
}
