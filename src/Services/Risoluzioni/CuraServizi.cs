using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Le cure dei servizi di Windows: avviarli, riavviarli, riportarli al tipo di avvio di Windows,
/// fermarli il tempo di un lavoro. Ogni esito si rilegge dopo; quello che cambia un'impostazione
/// finisce nel <see cref="RegistroCure"/> col valore di prima, e <see cref="Annulla"/> lo rimette.
/// Le altre cure che sanno annullarsi si iscrivono in <see cref="Annullatori"/>: l'Annulla passa
/// sempre da qui.
/// </summary>
public sealed class CuraServizi
{
    /// <summary>Quanto si aspetta che un servizio si fermi o parta.</summary>
    private const int Secondi = 30;

    /// <summary>Un servizio riavviato che si ferma di nuovo entro questo tempo non si riavvia una seconda volta.</summary>
    private static readonly TimeSpan DiNuovoFermo = TimeSpan.FromMinutes(10);

    private readonly IServiziDiWindows _windows;

    public CuraServizi(IServiziDiWindows windows, RegistroCure? registro = null)
    {
        _windows = windows;
        Registro = registro;
    }

    /// <summary>Il registro in cui finiscono le cure; null se nessuno lo ha dato.</summary>
    public RegistroCure? Registro { get; }

    /// <summary>Chi sa annullare le voci con questo <see cref="VoceCura.Ripristino"/>.</summary>
    public Dictionary<string, Func<VoceCura, EsitoCura>> Annullatori { get; } = new(StringComparer.Ordinal);

    /// <summary>Chi sa rimettere al loro posto le <see cref="VoceCura.Cartelle"/> messe da parte.</summary>
    public Func<VoceCura, EsitoCura>? AnnullaCartelle { get; set; }

    /// <summary>I servizi di sicurezza e del nucleo di Windows: BraleTra non li ferma, non li avvia e non ne cambia l'avvio.</summary>
    private static readonly HashSet<string> ListaNera = new(StringComparer.OrdinalIgnoreCase)
    {
        "WinDefend", "WdNisSvc", "Sense", "SecurityHealthService", "wscsvc", "mpssvc", "BFE",
        "CryptSvc", "SamSs", "EventLog", "RpcSs", "RpcEptMapper", "DcomLaunch", "LSM", "PlugPlay",
        "Power", "ProfSvc", "gpsvc", "Schedule", "Winmgmt", "BrokerInfrastructure", "SystemEventsBroker",
        "CoreMessagingRegistrar", "KeyIso", "VaultSvc", "AppIDSvc", "EFS", "TrustedInstaller",
    };

    /// <summary>I servizi che si possono riportare al tipo di avvio previsto da Windows, con quel tipo.</summary>
    public static readonly IReadOnlyDictionary<string, TipoAvvio> ListaBianca =
        new Dictionary<string, TipoAvvio>(StringComparer.OrdinalIgnoreCase)
        {
            ["wuauserv"] = TipoAvvio.Manuale,
            ["bits"] = TipoAvvio.Manuale,
            ["msiserver"] = TipoAvvio.Manuale,
            ["UsoSvc"] = TipoAvvio.Automatico,
            ["Spooler"] = TipoAvvio.Automatico,
            ["Audiosrv"] = TipoAvvio.Automatico,
            ["AudioEndpointBuilder"] = TipoAvvio.Automatico,
            ["Dhcp"] = TipoAvvio.Automatico,
            ["Dnscache"] = TipoAvvio.Automatico,
            ["NlaSvc"] = TipoAvvio.Automatico,
            ["WlanSvc"] = TipoAvvio.Automatico,
            ["LanmanWorkstation"] = TipoAvvio.Automatico,
            ["bthserv"] = TipoAvvio.Manuale,
            ["BTAGService"] = TipoAvvio.Manuale,
            ["WSearch"] = TipoAvvio.Automatico,
            ["FontCache"] = TipoAvvio.Automatico,
            ["Themes"] = TipoAvvio.Automatico,
            ["W32Time"] = TipoAvvio.Manuale,
            ["SysMain"] = TipoAvvio.Automatico,
            ["stisvc"] = TipoAvvio.Manuale,
            ["InstallService"] = TipoAvvio.Manuale,
        };

    /// <summary>Un servizio che BraleTra non tocca. Uno che non c'è non è in lista.</summary>
    public static bool InListaNera(InfoServizio s) => s is { Esiste: true } && ListaNera.Contains(s.Nome);

    public static bool InListaBianca(string nome) => !string.IsNullOrEmpty(nome) && ListaBianca.ContainsKey(nome);

    public static string InParole(TipoAvvio t) => t switch
    {
        TipoAvvio.Automatico => Loc.T("automatico", "automatic"),
        TipoAvvio.Manuale => Loc.T("manuale", "manual"),
        TipoAvvio.Disabilitato => Loc.T("disattivato", "disabled"),
        _ => Loc.T("non letto", "not read"),
    };

    /// <summary>Il nome che si legge in Servizi di Windows, o quello interno se manca.</summary>
    public static string NomeDaMostrare(InfoServizio s)
        => s == null ? "" : !string.IsNullOrWhiteSpace(s.NomeVisibile) ? s.NomeVisibile : s.Nome;

    public InfoServizio Leggi(string nome) => _windows.Leggi(nome);

    public string NomeInterno(string nomeOVisibile) => _windows.NomeInterno(nomeOVisibile);

    /// <summary>Avvia il servizio, prima quelli da cui dipende. Non cambia nessuna impostazione.</summary>
    public EsitoCura Avvia(string nome)
    {
        var info = _windows.Leggi(nome);
        if (Rifiuta(info) is { } no) return no;
        var w = NomeDaMostrare(info);
        if (info.Stato == StatoServizio.InEsecuzione)
            return new EsitoCura { Riuscita = true, Testo = Loc.T("{0} è già in esecuzione.", "{0} is already running.", w) };
        if (info.Avvio == TipoAvvio.Disabilitato)
            return new EsitoCura { Rifiutata = true, Testo = Loc.T("{0} è disattivato: prima va riattivato.", "{0} is disabled: it must be re-enabled first.", w) };
        foreach (var d in info.Dipendenze ?? new List<string>())
            if (_windows.Leggi(d) is { Esiste: true, Stato: not StatoServizio.InEsecuzione }) _windows.Avvia(d, Secondi);
        return Parti(info, ChiaviRisoluzione.ServizioAvvia, Loc.T("{0} avviato", "{0} started", w));
    }

    /// <summary>
    /// Ferma e riavvia il servizio. Se BraleTra lo aveva già avviato da meno di dieci minuti ed è
    /// di nuovo fermo, non lo riavvia: dice il programma a cui appartiene.
    /// </summary>
    public EsitoCura Riavvia(string nome)
    {
        var info = _windows.Leggi(nome);
        if (Rifiuta(info) is { } no) return no;
        var w = NomeDaMostrare(info);
        var ultimo = Registro?.UltimoAvvioDi(info.Nome);
        if (info.Stato == StatoServizio.Fermo && ultimo is { } u && DateTime.Now - u < DiNuovoFermo)
            return new EsitoCura
            {
                Rifiutata = true,
                Testo = Loc.T("{0} si è fermato di nuovo pochi minuti dopo essere stato avviato: riavviarlo ancora non serve. Il difetto è nel programma del servizio{1}.",
                              "{0} stopped again a few minutes after being started: restarting it again won't help. The fault is in the service's program{1}.",
                              w, info.Eseguibile.Length > 0 ? " (" + info.Eseguibile + ")" : ""),
            };
        int fermo = _windows.Ferma(info.Nome, Secondi);
        if (fermo != 0)
            return new EsitoCura { Testo = Loc.T("{0} non si è fermato: {1}", "{0} didn't stop: {1}", w, CodiciWindows.InParole(fermo)) };
        return Parti(info, ChiaviRisoluzione.ServizioRiavvia, Loc.T("{0} riavviato", "{0} restarted", w));
    }

    /// <summary>
    /// Riporta il tipo di avvio a quello previsto da Windows (<see cref="ListaBianca"/>) e, se è
    /// automatico, avvia il servizio. Il tipo di prima resta nella voce del registro.
    /// </summary>
    public EsitoCura Riattiva(string nome)
    {
        var info = _windows.Leggi(nome);
        if (Rifiuta(info) is { } no) return no;
        if (!ListaBianca.TryGetValue(info.Nome, out var previsto))
            return new EsitoCura { Rifiutata = true, Testo = Loc.T("Per {0} BraleTra non conosce il tipo di avvio previsto da Windows: non lo cambia.", "BraleTra doesn't know the Windows default start type of {0}: it doesn't change it.", NomeDaMostrare(info)) };
        return Riporta(info, previsto, ChiaviRisoluzione.Servizio(ChiaviRisoluzione.ServizioRiattiva, info.Nome), avvia: previsto == TipoAvvio.Automatico);
    }

    /// <summary>
    /// Avvia i servizi da cui questo dipende (riattivando quelli disattivati, col valore di prima nel
    /// registro), poi il servizio.
    /// </summary>
    public EsitoCura RiparaDipendenza(string nome)
    {
        var info = _windows.Leggi(nome);
        if (Rifiuta(info) is { } no) return no;
        var testi = new List<string>();
        foreach (var d in info.Dipendenze ?? new List<string>())
        {
            var dip = _windows.Leggi(d);
            if (!dip.Esiste || dip.Stato == StatoServizio.InEsecuzione) continue;
            if (InListaNera(dip))
                return new EsitoCura { Rifiutata = true, Testo = Loc.T("{0} dipende da {1}, che è fra i servizi che BraleTra non tocca.", "{0} depends on {1}, which is among the services BraleTra doesn't touch.", NomeDaMostrare(info), NomeDaMostrare(dip)) };
            var e = dip.Avvio == TipoAvvio.Disabilitato
                ? Riporta(dip, ListaBianca.TryGetValue(dip.Nome, out var t) ? t : TipoAvvio.Manuale,
                          ChiaviRisoluzione.Servizio(ChiaviRisoluzione.ServizioDipendenza, dip.Nome), avvia: true)
                : Avvia(dip.Nome);
            testi.Add(e.Testo.TrimEnd('.'));
            if (!e.Riuscita) return new EsitoCura { Testo = string.Join("; ", testi) + "." };
        }
        var esito = Avvia(info.Nome);
        testi.Add(esito.Testo.TrimEnd('.'));
        return new EsitoCura { Riuscita = esito.Riuscita, Rifiutata = esito.Rifiutata, Testo = string.Join("; ", testi) + "." };
    }

    /// <summary>
    /// Ferma il servizio, fa il lavoro mentre è fermo, e lo riavvia anche se il lavoro non è riuscito.
    /// Riuscita solo se tutte e tre le cose sono andate e il servizio, riletto, gira.
    /// </summary>
    public EsitoCura FermaLavoraRiavvia(string nome, Func<bool>? lavoro = null)
    {
        var info = _windows.Leggi(nome);
        if (Rifiuta(info) is { } no) return no;
        var w = NomeDaMostrare(info);
        if (info.Avvio == TipoAvvio.Disabilitato)
            return new EsitoCura { Rifiutata = true, Testo = Loc.T("{0} è disattivato e non ripartirebbe: non viene fermato.", "{0} is disabled and wouldn't start again: it isn't stopped.", w) };
        int fermo = _windows.Ferma(info.Nome, Secondi);
        if (fermo != 0)
            return new EsitoCura { Testo = Loc.T("{0} non si è fermato: {1}", "{0} didn't stop: {1}", w, CodiciWindows.InParole(fermo)) };
        bool fatto = true;
        if (lavoro != null)
        {
            try { fatto = lavoro(); }
            catch (Exception ex) { fatto = false; Log.Warn("cure-servizi", w + ": " + ex.Message); }
        }
        var partito = Parti(info, ChiaviRisoluzione.ServizioRiavvia, Loc.T("{0} riavviato", "{0} restarted", w));
        if (fatto) return partito;
        return new EsitoCura { Testo = Loc.T("{0}: il lavoro a servizio fermo non è riuscito. {1}", "{0}: the work with the service stopped didn't succeed. {1}", w, partito.Testo) };
    }

    /// <summary>
    /// Annulla una voce del registro: la passa a chi l'ha scritta (<see cref="Annullatori"/>), alle
    /// cartelle messe da parte, o rimette il tipo di avvio di prima. Riuscito, la voce risulta
    /// annullata; a metà, tiene solo i dati che restano da ridare.
    /// </summary>
    public EsitoCura Annulla(VoceCura voce)
    {
        if (voce == null || !voce.Annullabile)
            return new EsitoCura { Rifiutata = true, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
        EsitoCura esito;
        try
        {
            if ((voce.Ripristino ?? "").Length > 0)
                esito = Annullatori.TryGetValue(voce.Ripristino!, out var annulla)
                    ? annulla(voce)
                    : new EsitoCura { Rifiutata = true, Testo = Loc.T("Questa modifica non si può annullare da qui.", "This change can't be undone from here.") };
            else if ((voce.Cartelle?.Count ?? 0) > 0)
                esito = AnnullaCartelle?.Invoke(voce)
                    ?? new EsitoCura { Rifiutata = true, Testo = Loc.T("Questa modifica non si può annullare da qui.", "This change can't be undone from here.") };
            else esito = RimettiAvvio(voce);
        }
        catch (Exception ex)
        {
            esito = new EsitoCura { Testo = MessaggioDiErrore.Motivo("cure-servizi", "annullo", ex) };
        }
        esito ??= new EsitoCura();
        if (esito.Riuscita) Registro?.SegnaAnnullata(voce.Id);
        else if (esito.DatiRimasti != null) Registro?.AnnulloNonCompleto(voce.Id, esito.DatiRimasti);
        return esito;
    }

    /// <summary>Un servizio che non c'è o che non si tocca: la cura non parte.</summary>
    private static EsitoCura? Rifiuta(InfoServizio info)
    {
        if (!info.Esiste)
            return new EsitoCura { Rifiutata = true, Testo = Loc.T("Il servizio {0} non c'è su questo computer.", "The service {0} isn't on this computer.", info.Nome) };
        if (InListaNera(info))
            return new EsitoCura { Rifiutata = true, Testo = Loc.T("{0} è fra i servizi che BraleTra non tocca.", "{0} is among the services BraleTra doesn't touch.", NomeDaMostrare(info)) };
        return null;
    }

    /// <summary>Avvia, rilegge e, se gira, lo scrive nel registro (così si sa quando BraleTra lo ha acceso).</summary>
    private EsitoCura Parti(InfoServizio info, string famiglia, string fatto)
    {
        int codice = _windows.Avvia(info.Nome, Secondi);
        bool gira = _windows.Leggi(info.Nome).Stato == StatoServizio.InEsecuzione;
        if (!gira)
            return new EsitoCura { Testo = Loc.T("{0} non è partito: {1}", "{0} didn't start: {1}", NomeDaMostrare(info), codice != 0 ? CodiciWindows.InParole(codice) : Loc.T("riletto, risulta fermo.", "read again, it's stopped.")) };
        Scrivi(new VoceCura { Chiave = ChiaviRisoluzione.Servizio(famiglia, info.Nome), Servizio = info.Nome, Cosa = fatto, Riuscita = true });
        return new EsitoCura { Riuscita = true, Testo = fatto + "." };
    }

    /// <summary>Cambia il tipo di avvio, lo rilegge, scrive il valore di prima nel registro e, se chiesto, avvia.</summary>
    private EsitoCura Riporta(InfoServizio info, TipoAvvio tipo, string chiave, bool avvia)
    {
        var w = NomeDaMostrare(info);
        var prima = info.Avvio;
        if (prima != tipo)
        {
            int codice = _windows.ImpostaAvvio(info.Nome, tipo);
            if (_windows.Leggi(info.Nome).Avvio != tipo)
                return new EsitoCura { Testo = Loc.T("Il tipo di avvio di {0} non è cambiato: {1}", "The start type of {0} didn't change: {1}", w, codice != 0 ? CodiciWindows.InParole(codice) : Loc.T("riletto, è quello di prima.", "read again, it's the same as before.")) };
            Scrivi(new VoceCura
            {
                Chiave = chiave, Servizio = info.Nome, AvvioPrima = prima, Riuscita = true,
                Cosa = Loc.T("{0}: avvio da {1} a {2}", "{0}: startup from {1} to {2}", w, InParole(prima), InParole(tipo)),
            });
        }
        var testo = Loc.T("Il tipo di avvio di {0} è {1}", "The start type of {0} is {1}", w, InParole(tipo));
        if (!avvia) return new EsitoCura { Riuscita = true, Testo = testo + "." };
        var partito = Avvia(info.Nome);
        return new EsitoCura { Riuscita = partito.Riuscita, Testo = testo + "; " + partito.Testo };
    }

    /// <summary>Rimette il tipo di avvio scritto nella voce, e lo rilegge.</summary>
    private EsitoCura RimettiAvvio(VoceCura voce)
    {
        var info = _windows.Leggi(voce.Servizio);
        if (Rifiuta(info) is { } no) return no;
        int codice = _windows.ImpostaAvvio(info.Nome, voce.AvvioPrima);
        bool ok = _windows.Leggi(info.Nome).Avvio == voce.AvvioPrima;
        return new EsitoCura
        {
            Riuscita = ok,
            Testo = ok ? Loc.T("Il tipo di avvio di {0} è di nuovo {1}, com'era prima.", "The start type of {0} is {1} again, as before.", NomeDaMostrare(info), InParole(voce.AvvioPrima))
                       : Loc.T("Il tipo di avvio di {0} non è tornato com'era: {1}", "The start type of {0} didn't go back: {1}", NomeDaMostrare(info), CodiciWindows.InParole(codice)),
        };
    }

    private void Scrivi(VoceCura voce)
    {
        try { Registro?.Registra(voce); }
        catch (Exception ex) { Log.Warn("cure-servizi", "registro: " + ex.Message); }
    }
}
