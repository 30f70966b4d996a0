using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace BraleTra.Services.Risoluzioni;

public sealed class SchedaReteLetta
{
    public string Nome { get; set; } = "";
    public string Descrizione { get; set; } = "";
    public bool Wifi { get; set; }
    public bool Su { get; set; }
    public bool? Abilitata { get; set; }
    public string Ip { get; set; } = "";
    public string Gateway { get; set; } = "";
    public string Maschera { get; set; } = "";
    public List<string> Dns { get; set; } = new();
    // APIPA = "169.254.x.x": il computer si è assegnato un indirizzo da solo, segno che nessuno gli ha
    // consegnato un indirizzo dalla rete.
    public bool IndirizzoAutomatico => Ip.StartsWith("169.254.", StringComparison.Ordinal);
    public bool Dhcp { get; set; }
    public bool Fisica { get; set; }
    public bool RottaPredefinita { get; set; }
    /// <summary>
    /// A non-virtual adapter always counts as a route to the internet; a virtual one counts only if
    /// it has a gateway or the default route.
    /// </summary>
    public bool VersoInternet => !Virtuale || Gateway.Length > 0 || RottaPredefinita;
    public bool Virtuale { get; set; }
}

/// <summary>I fatti misurati su schede, route, indirizzi e sui livelli che si testano da soli: il
/// router risponde? il nome si risolve? e internet c'è davvero? Da qui in poi la diagnosi decide.</summary>
public sealed class FattiRete
{
    public List<SchedaReteLetta> Schede { get; set; } = new();
    /// <summary>
    /// Starts as true, so a caller that fails to read the adapters has to set it to false itself.
    /// </summary>
    public bool Letti { get; set; } = true;
    public bool WifiPresente => Schede.Any(s => s.Wifi);
    /// <summary>
    /// Only adapters that are up and lead to the internet; those with the default route come first,
    /// then those with a gateway.
    /// </summary>
    public IEnumerable<SchedaReteLetta> Connesse => Schede
        .Where(s => s.Su && s.VersoInternet)
        .OrderByDescending(s => s.RottaPredefinita)
        .ThenByDescending(s => s.Gateway.Length > 0);
    /// <summary>
    /// These three are null while that level has not been tested, which is different from false.
    /// </summary>
    public bool? RouterRisponde { get; set; }
    public bool? DnsRisolve { get; set; }
    public bool? InternetRaggiunto { get; set; }

    public bool? ProxyAttivo { get; set; }

    public System.Nullable<bool> ProxyDaCriterio { get; set; } = false;
    public string ProxyAutomatico { get; set; } = "";
    public string ProxyIndirizzo { get; set; } = "";
    /// <summary>C'è un proxy attivo E punta a questo stesso computer: in quel caso viene verificato se
    /// davvero ascolta, perché spesso il programma è chiuso e resta il puntamento vuoto che blocca tutto.</summary>
    public bool ProxyLocale { get; set; }
    /// <summary>Se qualcuno davvero ascolta su quella porta, null se non si è potuto misurare.</summary>
    public System.Nullable<bool> ProxyLocaleVivo { get; set; }
    /// <summary>Proxy WinHTTP di sistema, usato per esempio da Windows Update.</summary>
    public string? ProxyWinHttp { get; set; }

    /// <summary>Righe vive del file hosts (null se non leggibile).</summary>
    public List<string>? HostsRighe { get; set; }

    /// <summary>Filtri Winsock di terze parti installati.</summary>
    public List<string>? WinsockTerzi { get; set; }

    /// <summary>Server dei nomi scritti a mano, per scheda.</summary>
    public Dictionary<string, List<string>>? DnsManuali { get; set; }

    /// <summary>
    /// Service names are looked up ignoring case.
    /// </summary>
    public Dictionary<string, InfoServizio> Servizi { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public System.Nullable<bool> InternetDiretto { get; set; }
    public System.Nullable<bool> DnsManualeRisponde { get; set; }
    public System.Nullable<bool> DnsDelRouterRisponde { get; set; }
    public System.Nullable<bool> IpPubblicoRisponde { get; set; }
}

public sealed class DiagnosiRete : DiagnosiGuaio
{
    public FattiRete Fatti { get; set; } = new();
    public bool ConsigliaProfondo { get; set; }
}

/// <summary>Le misure del computer sulla rete.</summary>
public interface IMondoRete
{
    List<SchedaReteLetta> Schede();
    bool? Ping(string host);
    bool? RisolveNome(string host);
    bool? Internet();
    EsitoComando Esegui(string exe, string[] argomenti, int millisecondi);
    void Aspetta(int millisecondi);
    (bool? Attivo, string Server) Proxy();
    /// <summary>
    /// Default members let a network world implement only the probes it needs; the defaults report
    /// "not measured" (null) or false.
    /// </summary>
    bool ProxyDaCriterio() => false;
    // Se qualcuno ascolta su questa porta del computer; null se non si è potuto misurare.
    bool? AscoltaInLocale(int porta) => null;
    string ProxyAutomatico() => "";
    // I byte grezzi delle impostazioni WinHTTP, null se non letti.
    byte[]? ImpostazioniWinHttp() => null;
    string? LeggiHosts() => null;    // contenuto come scritto, null se non leggibile
    /// <summary>
    /// By default writing the hosts file does nothing and reports failure.
    /// </summary>
    bool ScriviHosts(string contenuto) => false;
    string PercorsoHosts() => "";

    bool? InternetDiretto() => null;

    // Interroga davvero il server dei nomi indicato.
    bool? DnsRisponde(string server) => null;

    bool? IpPubblico() => null;

    bool SessioneRemota() => false;
}
