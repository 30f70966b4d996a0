using System;
using System.Collections.Generic;
using System.Linq;

namespace BraleTra.Services;

/// <summary>
/// I servizi di Windows che con l'avvio automatico devono girare: fermi, audio, rete, stampa o
/// operazioni programmate smettono di funzionare senza spiegazioni. Lista stringente: quelli che
/// Windows ferma da solo quando non servono non ci sono.
/// </summary>
public static class ServiziCheDevonoGirare
{
    public static readonly IReadOnlyList<VoceServizio> Elenco = new[]
    {
        new VoceServizio("AudioEndpointBuilder", "Generatore endpoint audio", "Audio Endpoint Builder",
            "fa vedere a Windows altoparlanti e cuffie", "lets Windows see speakers and headphones"),
        new VoceServizio("Audiosrv", "Audio di Windows", "Windows Audio",
            "senza, il computer non suona", "without it, the computer makes no sound"),
        new VoceServizio("Dhcp", "Client DHCP", "DHCP Client",
            "dà al computer il suo indirizzo nella rete", "gives the computer its address on the network"),
        new VoceServizio("Dnscache", "Client DNS", "DNS Client",
            "trova i siti dal loro nome", "finds websites by their name"),
        new VoceServizio("NlaSvc", "Riconoscimento della rete", "Network Location Awareness",
            "dice a Windows se c'è internet", "tells Windows whether there is internet"),
        new VoceServizio("WlanSvc", "Configurazione automatica WLAN", "WLAN AutoConfig",
            "collega il Wi-Fi", "connects the Wi-Fi"),
        new VoceServizio("LanmanWorkstation", "Workstation", "Workstation",
            "apre le cartelle condivise e i dischi di rete", "opens shared folders and network drives"),
        new VoceServizio("Spooler", "Spooler di stampa", "Print Spooler",
            "manda i documenti alla stampante", "sends documents to the printer", soloConUnaStampante: true),
        new VoceServizio("Schedule", "Utilità di pianificazione", "Task Scheduler",
            "fa partire le operazioni programmate, come i backup", "runs scheduled tasks, such as backups"),
    };

    /// <summary>La voce di un servizio dal suo nome interno, senza badare alle maiuscole; null se non è in elenco.</summary>
    public static VoceServizio? Trova(string? chiave)
        => string.IsNullOrEmpty(chiave) ? null
            : Elenco.FirstOrDefault(v => string.Equals(v.Chiave, chiave, StringComparison.OrdinalIgnoreCase));

    /// <summary>I nomi da leggere dei servizi in elenco, uno per servizio; quelli fuori elenco si saltano.</summary>
    public static List<string> NomiLeggibili(IEnumerable<string>? chiavi)
        => (chiavi ?? Enumerable.Empty<string>()).Select(Trova).OfType<VoceServizio>()
            .Distinct().Select(v => v.Nome).ToList();
}
