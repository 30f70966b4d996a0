using BraleTra.Models;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il dottore dell'audio: controlla se Windows è muto, spiega con parole semplici cosa
/// c'è che non va e lo sistema a comando, senza toccare altro.
///
/// <para>
/// I guai dell'audio sono di due tipi: un servizio di Windows che non gira
/// (audiosrv, AudioEndpointBuilder) oppure una scheda o un'uscita disattivata in
/// Impostazioni audio o in Gestione dispositivi. Per questo qui si controllano entrambe
/// le cose, servizi di Windows e dispositivi audio, e gli esiti si spiegano con le parole
/// di tutti i giorni.
/// </para>
///
/// <para>
/// La riparazione riattiva schede e uscite spente e riavvia i due servizi dell'audio;
/// quello che ha riattivato si annulla da «Cosa è cambiato».
/// </para>
/// </summary>
public sealed class DottoreAudio
{
    /// <summary>Chiave, nel registro, per la riattivazione della scheda.</summary>
    public const string RipristinoDispositivo = "audio-dispositivo";
    /// <summary>Chiave, nel registro, per la rimessa in marcia delle uscite disattivate.</summary>
    public const string RipristinoUscite = "audio-uscite";

    /// <summary>I servizi senza i quali Windows non suona: l'endpoint, il motore.</summary>
    public static readonly string[] ServiziGuardati =
    {
        "AudioEndpointBuilder",
        "Audiosrv",
    };

    private readonly IServiziDiWindows _windows;
    private readonly IMondoAudio _mondo;
    private readonly CuraServizi _cure;
    private readonly RegistroCure? _registro;

    public DottoreAudio(IServiziDiWindows windows, IMondoAudio mondo, CuraServizi cure,
        RegistroCure? registro)
    {
        _windows = windows;
        _mondo = mondo;
        _cure = cure;
        _registro = registro;

        // Le riattivazioni di schede e uscite le annulla il dottore in persona.
        cure.Annullatori[RipristinoDispositivo] = Annulla;
        cure.Annullatori[RipristinoUscite] = Annulla;
    }

    /// <summary>L'ultima riparazione eseguita, con i passi; null se non ce ne sono state.</summary>
    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    // — lettura —

    /// <summary>Guarda a che punto è l'audio e spiega. Mai lancia: se qualcosa non si legge lo dice.</summary>
    public DiagnosiAudio Rileva()
    {
        FattiAudio fatti;
        try
        {
            fatti = LeggiFatti();
        }
        catch (Exception ex)
        {
            Log.Warn("dottore-audio", "lettura non riuscita: " + ex.Message);
            // Letti = false makes Valuta stop at once with the "couldn't read" explanation. The
            // service history is still added to the diagnosis afterwards.
            fatti = new FattiAudio { Letti = false };
        }
        var r = Valuta(fatti);
        StoriaDeiServizi.Arricchisci(r, _windows);
        return r;
    }

    /// <summary>
    /// Legge i pezzi che servono: i servizi, le schede, le uscite, i guai noti. Pezzo per
    /// pezzo: un pezzo che non si legge non blocca gli altri.
    /// </summary>
    public FattiAudio LeggiFatti()
    {
        var f = new FattiAudio();

        foreach (var nome in ServiziGuardati)
        {
            try
            {
                f.Servizi[nome] = _windows.Leggi(nome);
            }
            catch
            {
                // Un servizio che non si legge: risulta «non esiste».
                f.Servizi[nome] = new InfoServizio { Nome = nome, Esiste = false };
            }
        }

        try
        {
            f.Schede = _mondo.Schede();
        }
        catch (Exception ex)
        {
            Log.Warn("dottore-audio", "schede: " + ex.Message);
            f.SchedeLette = false;
        }

        try
        {
            f.Uscite = _mondo.Uscite();
        }
        catch (Exception ex)
        {
            Log.Warn("dottore-audio", "uscite: " + ex.Message);
            f.UsciteLette = false;
        }

        // I guai noti degli aggiornamenti che riguardano le schede audio.
        try
        {
            // On failure GuaiNoti keeps whatever FattiAudio starts with, and no flag is set,
            // unlike the cards and outputs.
            f.GuaiNoti = _mondo.GuaiNoti();
        }
        catch (Exception ex)
        {
            Log.Warn("dottore-audio", "guai noti: " + ex.Message);
        }

        return f;
    }

    /// <summary>
    /// Sola funzione su dati: segnali, titolo, cura. Le schede assenti di Windows si
    /// riconoscono da sé (<see cref="DispositiviAssenti"/>) e non entrano nella
    /// valutazione.
    /// </summary>
    public static DiagnosiAudio Valuta(FattiAudio f)
    {
        var r = new DiagnosiAudio { Fatti = f, Letta = f.Letti };

        // If the overall read fails, the diagnosis returns with only the explanation set. It has
        // no signals, so its severity stays at the default.
        if (!f.Letti)
        {
            r.Spiegazione = Loc.T("Lo stato dell'audio non si è potuto leggere.", "The audio state couldn't be read.");
            return r;
        }

        var segnali = r.Segnali;
        // Cards that Windows reports as absent are dropped here, before every check below. A
        // machine whose only cards are absent therefore counts as having no card at all.
        var schede = f.Schede.Where(x => !DispositiviAssenti.Assente(x.CodiceErrore)).ToList();

        // — i servizi: è il motore, e se non gira non c'è scheda che tenga —
        foreach (var nome in ServiziGuardati)
        {
            if (!f.Servizi.TryGetValue(nome, out var s) || !s.Esiste) continue;

            if (s.Avvio == TipoAvvio.Disabilitato)
            {
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "servizio-disattivato:" + nome,
                    Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Loc.T("{0} è disattivato", "{0} is disabled", NomeUmano(nome)),
                    Dettaglio = CosaFa(nome) + " " + Loc.T("Se è disattivato non può partire nemmeno quando serve: prima va riattivato, poi riparato.", "Disabled, it can't start even when needed: first re-enable it, then repair."),
                    RisoltoDa = "riattiva",
                });

                // Only the first disabled service in ServiziGuardati order is named as the one to
                // re-enable, so AudioEndpointBuilder wins over Audiosrv when both are disabled.
                // Every disabled service still gets its own signal.
                if (!r.ServeRiattivare)
                {
                    r.ServeRiattivare = true;
                    r.ServizioDaRiattivare = nome;
                }
            }
            else if (s.Stato == StatoServizio.Fermo)
            {
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "servizio-fermo:" + nome,
                    Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Loc.T("{0} è fermo", "{0} is stopped", NomeUmano(nome)),
                    Dettaglio = CosaFa(nome) + " " + Loc.T("La riparazione lo fa ripartire.", "The repair starts it again."),
                    RisoltoDa = "ripara",
                });
            }
        }

        // — schede: codice di errore di Windows, o disattivazione in Gestione dispositivi —
        foreach (var sch in schede.Where(x => x.CodiceErrore != 0))
        {
            // Una scheda che non parte per un problema noto di un aggiornamento: il
            // racconto è quello del guaio noto, e la cura è Windows Update.
            var noto = f.GuaiNoti.FirstOrDefault(q => !q.Incerto && q.Dispositivi.Any(n =>
                string.Equals(n, sch.Nome, StringComparison.OrdinalIgnoreCase)));
            // A known-issue match takes the card's signal and overrides the recommended cure. When
            // several cards match, the last one's Windows Update cure is the one that remains.
            if (noto is not null)
            {
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "guaio-noto:" + noto.Guaio.Id,
                    Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Loc.T("{0} non parte (codice {1}): è un problema noto dell'aggiornamento {2}", "{0} doesn't start (code {1}): it's a known issue of update {2}", sch.Nome, sch.CodiceErrore, noto.Guaio.Kb),
                    Dettaglio = GuaiNotiDiMicrosoft.Racconto(noto),
                    RisoltoDa = "windows-update.impostazioni",
                });
                r.CuraConsigliata = "windows-update.impostazioni";
                r.EtichettaCura = Loc.T("Apri Windows Update", "Open Windows Update");
                continue;
            }

            // Se un'altra uscita è attiva, la scheda spenta lo è apposta: lo si dice e
            // la si lascia stare.
            bool disattivata = DispositiviAssenti.Spento(sch.CodiceErrore);
            // A disabled card is treated as off on purpose only if the outputs were read and at
            // least one is active. If the outputs could not be read, the card is reported as
            // needing repair.
            bool sento = f.UsciteLette && f.Uscite.Any(u => u.Attiva);
            segnali.Add(new SegnaleGuaio
            {
                Codice = disattivata ? "scheda-disattivata" : "scheda-con-errore",
                Gravita = GravitaGuaio.InDifficolta,
                Titolo = disattivata
                    ? Loc.T("La scheda audio {0} è disattivata", "The audio device {0} is disabled", sch.Nome)
                    : Loc.T("La scheda audio {0} ha un errore (codice {1})", "The audio device {0} has an error (code {1})", sch.Nome, sch.CodiceErrore),
                Dettaglio = disattivata
                    ? sento ? Loc.T("È spenta in Gestione dispositivi; l'audio funziona da un'altra uscita.", "It's turned off in Device Manager; audio works from another output.")
                            : Loc.T("È disattivata in Gestione dispositivi, e nessun'altra uscita è attiva. La riparazione la riattiva; da “Cosa è cambiato” si disattiva di nuovo.", "It's disabled in Device Manager, and no other output is active. The repair re-enables it; you can disable it again from “What changed”.")
                    : CodiceInParole(sch.CodiceErrore),
                RisoltoDa = disattivata ? "ripara" : "dispositivi",
                Scelta = disattivata && sento ? Loc.T("è spenta apposta e l'audio funziona da un'altra uscita", "it's turned off on purpose and audio works from another output") : "",
            });
            // Only real error codes send the user to Device Manager. A card that is merely
            // disabled is left to the repair, which can re-enable it.
            if (!disattivata) r.ServeGestioneDispositivi = true;
        }

        // — nessuna scheda: su un computer è il driver; su una virtuale è di casa —
        if (schede.Count == 0 && f.SchedeLette)
        {
            // With neither cards nor outputs, the signal has severity Nessuna, which is treated as
            // a virtual machine without audio. Outputs without a card only call for a look.
            bool anche_uscite = f.Uscite.Count == 0;
            segnali.Add(new SegnaleGuaio
            {
                Codice = "nessuna-scheda",
                Gravita = anche_uscite ? GravitaGuaio.Nessuna : GravitaGuaio.DaGuardare,
                Titolo = Loc.T("Nessuna scheda audio", "No audio device"),
                Dettaglio = Loc.T("Windows non vede nessuna scheda audio. Su una macchina virtuale è normale; su un computer vero vuol dire driver non installato o scheda disattivata nel BIOS.", "Windows sees no audio device. On a virtual machine that is OK; on a real computer it means the driver isn't installed or the device is disabled in the BIOS."),
                RisoltoDa = "nessuna",
            });
        }
        // — uscite: disattivate o non collegate —
        else if (f.UsciteLette)
        {
            // The output checks run only when no output is active, and they run in this order: a
            // disabled output, then unplugged ones, then none at all. Only the first case that
            // matches adds a signal.
            if (!f.Uscite.Any(u => u.Attiva))
            {
                var disattivata = f.Uscite.FirstOrDefault(u => u.Disattivata);
                if (disattivata is not null)
                {
                    segnali.Add(new SegnaleGuaio
                    {
                        Codice = "uscita-disattivata",
                        Gravita = GravitaGuaio.InDifficolta,
                        Titolo = Loc.T("L'uscita {0} è disattivata", "The output {0} is disabled", disattivata.Nome),
                        Dettaglio = Loc.T("Nelle Impostazioni audio è stata disattivata, e non c'è nessun'altra uscita attiva: per questo non si sente niente. La riparazione la riattiva; da “Cosa è cambiato” si rimette com'era.", "It was disabled in the Sound settings, and no other output is active: that's why nothing is heard. The repair re-enables it; you can put it back from “What changed”."),
                        RisoltoDa = "ripara",
                    });
                }
                // Scollegata non è un guasto da riparare: non c'è niente di inserito. Lo si
                // dice, e non si propone nessuna cura.
                else if (f.Uscite.Any(u => u.Scollegata))
                {
                    segnali.Add(new SegnaleGuaio
                    {
                        Codice = "uscite-scollegate",
                        Gravita = GravitaGuaio.DaGuardare,
                        Titolo = Loc.T("Nessuna uscita collegata", "No output plugged in"),
                        Dettaglio = Loc.T("Le uscite ci sono ma risultano scollegate: cuffie o altoparlanti non inseriti, o lo schermo HDMI senza casse. Non è un guasto: va collegato qualcosa.", "The outputs are there but show as unplugged: headphones or speakers not inserted, or an HDMI screen without speakers. Not a fault: something needs plugging in."),
                        RisoltoDa = "nessuna",
                    });
                }
                // Nessuna uscita, e nessuna scheda con errore visibile: la scheda c'è ma
                // Windows non le ha ancora dato un'uscita.
                else if (f.Uscite.Count == 0 && !schede.Any(x => x.CodiceErrore != 0))
                {
                    segnali.Add(new SegnaleGuaio
                    {
                        Codice = "nessuna-uscita",
                        Gravita = GravitaGuaio.DaGuardare,
                        Titolo = Loc.T("Nessuna uscita audio", "No audio output"),
                        Dettaglio = Loc.T("La scheda c'è ma Windows non le ha ancora dato un'uscita: capita quando il servizio è appena ripartito o il driver è incompleto. La riparazione riavvia i servizi e ricontrolla.", "The device is there but Windows hasn't given it an output yet: it happens when the service has just restarted or the driver is incomplete. The repair restarts the services and checks again."),
                        RisoltoDa = "ripara",
                    });
                }
            }
        }

        r.Gravita = DiagnosiGuaio.Peggiore(segnali);

        // Tutto a posto nel vuoto: nessuna scheda e nessuna uscita, e tutto letto.
        if (r.Gravita == GravitaGuaio.Nessuna && schede.Count == 0 && f.Uscite.Count == 0
            && f.SchedeLette && f.UsciteLette)
        {
            r.NonPresente = true;
        }

        r.Spiegazione = Spiega(r);
        return r;
    }

    /// <summary>Una frase sola: la cosa più importante. Il resto sono i segnali sotto.</summary>
    private static string Spiega(DiagnosiAudio d)
    {
        var f = d.Fatti;

        if (d.Gravita == GravitaGuaio.Nessuna)
        {
            if (f.SchedeLette && f.UsciteLette)
            {
                // Absent cards are left out of this count too, so this text matches the
                // NonPresente rule in Valuta.
                var schede = f.Schede.Count(x => !DispositiviAssenti.Assente(x.CodiceErrore));
                if (schede == 0 && f.Uscite.Count == 0)
                    return Loc.T("Nessuna scheda audio su questo computer: niente da controllare.", "No audio device on this computer: nothing to check.");
            }
            // Severity can be Nessuna even when the outputs were not read. In that case attive is
            // 0 and the message falls through to the plural form with "0 active outputs".
            int attive = f.Uscite.Count(u => u.Attiva);
            return attive == 1
                ? Loc.T("L'audio è OK: servizi in esecuzione, un'uscita attiva ({0}).", "Audio is OK: services running, one active output ({0}).", f.Uscite.First(u => u.Attiva).Nome)
                : Loc.T("L'audio è OK: servizi in esecuzione, {0} uscite attive.", "Audio is OK: services running, {0} active outputs.", attive);
        }

        var pezzi = new List<string>();
        pezzi.Add(d.InDifficolta ? Loc.T("L'audio è da sistemare.", "Audio needs fixing.") : Loc.T("L'audio funziona per quanto si legge, ma c'è qualcosa da controllare.", "Audio works as far as can be read, but there is something to check."));

        if (d.ServeRiattivare)
            pezzi.Add(Loc.T("Prima di tutto va riattivato il servizio disattivato: finché non può partire, nessuna riparazione serve.", "First of all the disabled service must be re-enabled: as long as it can't start, no repair helps."));
        else if (d.ServeGestioneDispositivi)
            pezzi.Add(Loc.T("Il problema è nel driver: BraleTra riavvia i servizi, ma un driver mancante o che non parte si sistema da Gestione dispositivi (aggiorna o reinstalla il driver dal sito del produttore).", "The problem is in the driver: BraleTra restarts the services, but a missing or non-starting driver is fixed from Device Manager (update or reinstall the driver from the manufacturer's site)."));
        else if (d.InDifficolta)
            pezzi.Add(Loc.T("La riparazione riavvia i due servizi dell'audio e riattiva ciò che è disattivato; tutto si annulla da “Cosa è cambiato”. Pochi secondi.", "The repair restarts the two audio services and re-enables what is disabled; you can undo everything from “What changed”. A few seconds."));
        else
            pezzi.Add(Loc.T("Non serve riparare adesso.", "No need to repair now."));

        return string.Join(" ", pezzi);
    }

    // — le parole giuste per l'utente —

    /// <summary>Il nome dei due servizi nelle parole di tutti i giorni; il resto tal quale.</summary>
    public static string NomeUmano(string servizio) => servizio.ToLowerInvariant() switch
    {
        "audiosrv" => Loc.T("Audio di Windows", "Windows Audio"),
        "audioendpointbuilder" => Loc.T("Generatore endpoint audio Windows", "Windows Audio Endpoint Builder"),
        _ => servizio,
    };

    private static string CosaFa(string servizio) => servizio.ToLowerInvariant() switch
    {
        "audiosrv" => Loc.T("È il servizio che fa suonare tutto.", "It's the service that makes everything play."),
        "audioendpointbuilder" => Loc.T("È il servizio che tiene l'elenco delle uscite (altoparlanti, cuffie): senza, Audio di Windows non parte.", "It's what keeps the list of outputs (speakers, headphones): without it, Windows Audio doesn't start."),
        _ => "",
    };

    /// <summary>Il codice di Gestione dispositivi con le parole, senza numeri da decifrare.</summary>
    public static string CodiceInParole(int codice) => codice switch
    {
        1 => Loc.T("Il dispositivo non è configurato: il driver non è stato installato bene. Da Gestione dispositivi: aggiorna driver.", "The device isn't configured: the driver wasn't installed properly. From Device Manager: update driver."),
        10 => Loc.T("Il dispositivo non parte: di solito è il driver sbagliato o danneggiato. Da Gestione dispositivi: disinstalla il dispositivo e riavvia, Windows lo reinstalla.", "The device can't start: usually the wrong or a damaged driver. From Device Manager: uninstall the device and restart, Windows reinstalls it."),
        28 => Loc.T("Non c'è il driver. Scaricalo dal sito del produttore del computer o della scheda madre.", "The driver is missing. Get it from the manufacturer of the computer or motherboard."),
        31 => Loc.T("Il driver non si carica. Da Gestione dispositivi: aggiorna o reinstalla il driver.", "The driver doesn't load. From Device Manager: update or reinstall the driver."),
        43 => Loc.T("Windows l'ha fermato perché ha segnalato problemi: spesso è il driver, a volte l'hardware. Da Gestione dispositivi: reinstalla il driver; se torna, è la scheda.", "Windows stopped it because it reported problems: often the driver, sometimes the hardware. From Device Manager: reinstall the driver; if it comes back, it's the device."),
        45 => Loc.T("Il dispositivo non è collegato adesso.", "The device isn't connected right now."),
        _ => Loc.T("Codice {0} di Gestione dispositivi: il driver ha un problema. Da lì si aggiorna o si reinstalla.", "Device Manager code {0}: the driver has a problem. From there you can update or reinstall it.", codice)
    };

    // — cura —

    /// <summary>
    /// Fa suonare Windows: riabilita la scheda e le uscite spente, riavvia i due servizi,
    /// rilegge. <paramref name="avanzamento"/> riceve la frase del passo a passo.
    /// </summary>
    public EsitoRiparazioneGuaio Ripara(Action<string>? avanzamento = null)
    {
        var e = new EsitoRiparazioneGuaio();
        // Progress messages are best effort. An exception thrown by the caller's callback is
        // swallowed, so a broken UI handler can never stop a repair halfway through.
        void dici(string t) { try { avanzamento?.Invoke(t); } catch { } }

        var prima = Rileva();

        // Un servizio fra quelli che non si toccano ferma la riparazione prima di iniziare.
        foreach (var nome in ServiziGuardati)
        {
            // Each service is read again here instead of reusing the diagnosis, so the list of
            // services that must not be touched is checked against the current state before
            // anything changes.
            var s = _windows.Leggi(nome);
            if (!s.Esiste || !CuraServizi.InListaNera(s)) continue;
            e.NonAvviata = true;
            e.Testo = Loc.T("Riparazione non avviata: {0} è fra i servizi che BraleTra non tocca.", "Repair not started: {0} is among the services BraleTra doesn't touch.", NomeUmano(nome));
            return Finisci(e);
        }

        // Un servizio disattivato non riparte finché non lo si riattiva.
        if (prima.ServeRiattivare)
        {
            e.NonAvviata = true;
            e.Testo = Loc.T("Riparazione non avviata: {0} è disattivato e non ripartirebbe. Prima va riattivato (tasto “Riattiva”).", "Repair not started: {0} is disabled and wouldn't start again. It must be re-enabled first (“Re-enable” button).", NomeUmano(prima.ServizioDaRiattivare));
            return Finisci(e);
        }

        var registrate = new List<VoceCura>();

        // Se qualcosa suona già, le schede spente si lasciano stare: sono spente apposta.
        bool qualcosaSuona = prima.Fatti.UsciteLette && prima.Fatti.Uscite.Any(u => u.Attiva);
        // qualcosaSuona sits inside the filter, so when any output is already active no card is
        // re-enabled at all. Cards with an empty Id are skipped because the undo finds the card
        // again only by its id.
        foreach (var sch in prima.Fatti.Schede.Where(x =>
            DispositiviAssenti.Spento(x.CodiceErrore) && x.Id.Length > 0 && !qualcosaSuona))
        {
            dici(Loc.T("Riattivazione della scheda audio {0}…", "Re-enabling the audio device {0}…", sch.Nome));
            var esito = _mondo.AbilitaDispositivo(sch.Id, true);
            Segna(e, esito.Ok, esito.Ok ? Loc.T("scheda {0} riattivata", "device {0} re-enabled", sch.Nome)
                : Loc.T("scheda {0} non riattivata ({1})", "device {0} not re-enabled ({1})", sch.Nome, esito.Motivo("dottore-audio", "scheda non riattivata")));
            if (esito.Ok) Registra(registrate, "audio.ripara", Loc.T("Audio: scheda {0} riattivata (era disattivata in Gestione dispositivi)", "Audio: device {0} re-enabled (it was disabled in Device Manager)", sch.Nome),
                RipristinoDispositivo, new Dictionary<string, string> { ["id"] = sch.Id, ["nome"] = sch.Nome });
        }

        if (prima.Ha("uscita-disattivata"))
        {
            var tolte = new Dictionary<string, string>(); // id → stato di partenza
            var nomi = new List<string>();
            foreach (var u in prima.Fatti.Uscite.Where(x => x.Disattivata))
            {
                dici(Loc.T("Riattivazione dell'uscita {0}…", "Re-enabling the output {0}…", u.Nome));
                bool ok = _mondo.ImpostaStatoUscita(u.Id, UscitaAudio.ConStato(u.Stato, 1));
                Segna(e, ok, ok ? Loc.T("uscita {0} riattivata", "output {0} re-enabled", u.Nome) : Loc.T("uscita {0} non riattivata", "output {0} not re-enabled", u.Nome));
                // The starting state is saved as text, because the registry entry data is a
                // string-to-string map. UsciteDaRimettere parses it back with int.TryParse, and an
                // entry that fails to parse is silently left out of the undo.
                if (ok) { tolte[u.Id] = u.Stato.ToString(); nomi.Add(u.Nome); }
            }
            if (tolte.Count > 0)
                Registra(registrate, "audio.ripara", Loc.T("Audio: uscita riattivata ({0})", "Audio: output re-enabled ({0})", string.Join(", ", nomi)), RipristinoUscite, tolte);
        }

        // — i servizi: prima l'endpoint, poi, se serve, il motore —

        dici(Loc.T("Riavvio dei servizi dell'audio…", "Restarting the audio services…"));
        // The endpoint service is handled first because Windows Audio depends on it. Restarting
        // the endpoint can bring Audiosrv down with it, which is why Audiosrv is read again
        // afterwards.
        var endpoint = _cure.FermaLavoraRiavvia("AudioEndpointBuilder");
        Segna(e, endpoint.Riuscita, endpoint.Testo.TrimEnd('.'));

        // Audiosrv si avvia a parte solo se dopo il riavvio dell'endpoint non è in esecuzione.
        var dopoEndpoint = _windows.Leggi("Audiosrv");
        if (dopoEndpoint.Esiste && dopoEndpoint.Stato != StatoServizio.InEsecuzione)
        {
            var ausiliario = _cure.Avvia("Audiosrv");
            Segna(e, ausiliario.Riuscita, ausiliario.Testo.TrimEnd('.'));
        }

        // This pause of 2500 ms gives the services and outputs time to come back before the second
        // reading. Without it, the reading could still see outputs that are missing or inactive.
        _mondo.Aspetta(2500);

        dici(Loc.T("Nuova lettura dell'audio…", "Reading the audio again…"));
        var dopo = Rileva();

        // A repair counts as successful only if the new reading shows no trouble and no single
        // step failed. Steps that succeed while trouble remains still count as failure.
        e.Riuscita = !dopo.InDifficolta && e.PassiNonRiusciti.Count == 0;
        // Only the last entry is shown as the repair's entry, and its presence alone decides
        // whether the undo hint is added to the message.
        e.Voce = registrate.LastOrDefault();
        e.Testo = Racconta(e, dopo);
        // Every registry entry from this run gets the same final text, because they belong to one
        // repair.
        foreach (var v in registrate) v.Esito = e.Testo;

        return Finisci(e);
    }

    private void Registra(List<VoceCura> voci, string chiave, string cosa, string ripristino, Dictionary<string, string> dati)
    {
        try
        {
            // With no registry, nothing is recorded and the change cannot be undone. A failure to
            // record is only logged, so it never fails a repair that already happened.
            var v = _registro?.Registra(new VoceCura
            {
                Chiave = chiave, Cosa = cosa, Ripristino = ripristino, Dati = dati, Riuscita = true,
            });
            if (v is not null) voci.Add(v);
        }
        catch (Exception ex) { Log.Warn("dottore-audio", "registro: " + ex.Message); }
    }

    private static void Segna(EsitoRiparazioneGuaio e, bool ok, string cosa)
    {
        if (ok) e.PassiFatti.Add(cosa);
        else e.PassiNonRiusciti.Add(cosa);
    }

    /// <summary>Quello che si legge in finestra e va incollato: cosa è stato fatto e come va adesso.</summary>
    public static string Racconta(EsitoRiparazioneGuaio e, DiagnosiAudio dopo)
    {
        var pezzi = new List<string>();
        if (e.PassiFatti.Count > 0) pezzi.Add(Loc.T("Fatto: {0}.", "Done: {0}.", ElencoDiFrasi.Unisci(e.PassiFatti)));
        if (e.PassiNonRiusciti.Count > 0) pezzi.Add(Loc.T("Non riuscito: {0}.", "Failed: {0}.", ElencoDiFrasi.Unisci(e.PassiNonRiusciti)));

        if (dopo.APosto)
            pezzi.Add(Loc.T("Riletto: {0}", "Checked again: {0}", dopo.Spiegazione));
        else if (dopo.Letta)
        {
            var cosa_resta = ElencoDiFrasi.Unisci(dopo.Segnali
                .Where(s => s.Gravita == GravitaGuaio.InDifficolta).Select(s => s.Titolo));
            pezzi.Add(cosa_resta.Length > 0
                ? Loc.T("Riletto: resta {0}. Se è il driver, controlla in Gestione dispositivi.", "Checked again: {0} remains. If it's the driver, check in Device Manager.", cosa_resta)
                : Loc.T("Riletto: {0}", "Checked again: {0}", dopo.Spiegazione));
        }
        else pezzi.Add(Loc.T("La rilettura non è riuscita: l'esito non si può confermare.", "Re-checking failed: the result can't be confirmed."));

        if (e.Voce is not null) pezzi.Add(Loc.T("Si annulla da “Cosa è cambiato”.", "You can undo it from “What changed”."));
        return string.Join(" ", pezzi);
    }

    /// <summary>
    /// Quali uscite rimettere, tra quelle che la riparazione ha riattivato: <paramref name="salvate"/>
    /// è id → stato di partenza, <paramref name="adesso"/> è come stanno al momento del clic.
    /// Si rimette solo quella ancora attiva: un'uscita che non è più attiva, o sparita,
    /// non si tocca.
    /// </summary>
    public static Dictionary<string, int> UsciteDaRimettere(
        IReadOnlyDictionary<string, string> salvate, IEnumerable<UscitaAudio> adesso)
    {
        var dove = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Null inputs are treated as empty, so the result is an empty map and nothing is touched.
        var tutte = (adesso ?? System.Linq.Enumerable.Empty<UscitaAudio>()).ToList();
        foreach (var kv in salvate ?? new Dictionary<string, string>())
        {
            if (!int.TryParse(kv.Value, out int stato)) continue;
            var u = tutte.FirstOrDefault(x => string.Equals(x.Id, kv.Key, StringComparison.OrdinalIgnoreCase));
            // An output is put back only if it is still active. Lookups ignore case, and the same
            // applies to the id keys in the result.
            if (u is not null && u.Attiva) dove[kv.Key] = stato;
        }
        return dove;
    }

    /// <summary>Si annulla da «Cosa è cambiato».</summary>
    public EsitoCura Annulla(VoceCura voce)
    {
        if (voce == null || !voce.Annullabile)
            return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };

        // La scheda si ritrova per il suo id, e si rispegne.
        if (voce.Ripristino == RipristinoDispositivo)
        {
            // If "id" is missing, the id is empty, no card matches, and Rispegni is left to decide
            // what to do. The name falls back to the id only for the message text.
            string id = voce.Dati.TryGetValue("id", out var i) ? i : "";
            string nome = voce.Dati.TryGetValue("nome", out var n) ? n : id;
            return AnnullaDelDispositivo.Rispegni(nome,
                () => _mondo.Schede().FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))?.CodiceErrore,
                () => _mondo.AbilitaDispositivo(id, false),
                _mondo.Aspetta,
                () => _registro?.SegnaAnnullata(voce.Id),
                Loc.T("Scheda audio {0} di nuovo disattivata, com'era prima.", "Audio device {0} disabled again, as it was before.", nome),
                r => Loc.T("La scheda audio {0} non si è potuta disattivare di nuovo ({1}).", "The audio device {0} couldn't be disabled again ({1}).", nome, r.Motivo("dottore-audio", "La scheda audio non si è potuta disattivare di nuovo")));
        }

        if (voce.Ripristino == RipristinoUscite)
        {
            List<UscitaAudio> adesso;
            // If the outputs cannot be read, nothing is changed and the entry stays undoable. That
            // refusal is deliberately reported as Rifiutata.
            try { adesso = _mondo.Uscite(); }
            catch (Exception ex)
            {
                Log.Warn("dottore-audio", "annulla, lettura uscite: " + ex.Message);
                return new EsitoCura
                {
                    Rifiutata = true, Riuscita = false,
                    Testo = Loc.T("Le uscite audio non si sono potute leggere: niente è stato toccato.", "The audio outputs couldn't be read: nothing was touched."),
                };
            }

            // Si rimette com'era prima solo l'uscita che è ancora attiva.
            var dove = UsciteDaRimettere(voce.Dati, adesso);
            // Saved outputs that are no longer active, or no longer present, count as left alone.
            // For example, 3 saved and 1 still active gives inCorso = 2, and that number is only
            // reported in the message.
            int inCorso = voce.Dati.Count - dove.Count;

            int rimesse = 0;
            foreach (var kv in dove)
                if (_mondo.ImpostaStatoUscita(kv.Key, kv.Value)) rimesse++;

            int quanti = 0;
            if (rimesse > 0)
            {
                // The endpoint service is restarted only when at least one output was actually
                // set. The result is then checked by reading the outputs again, not by trusting
                // the set calls. If that reading fails, dopo stays empty and quanti is 0.
                _cure.FermaLavoraRiavvia("AudioEndpointBuilder");
                var dopo = new List<UscitaAudio>();
                try { dopo = _mondo.Uscite(); } catch { }
                // Quante sono tornate com'erano prima davvero: si rilegge.
                quanti = dove.Count(kv => dopo.Any(u =>
                    string.Equals(u.Id, kv.Key, StringComparison.OrdinalIgnoreCase)
                    && u.StatoVero == UscitaAudio.StatoDellUscita(kv.Value)));
            }

            // With nothing to put back, quanti and dove.Count are both 0, so tutte is true and the
            // entry is still marked as undone. If 2 of 3 outputs read back correctly, tutte is
            // false and the entry stays undoable for another try.
            bool tutte = quanti == dove.Count;
            if (tutte) _registro?.SegnaAnnullata(voce.Id);
            string resto = inCorso > 0
                ? " " + Loc.N(inCorso, "1 uscita lasciata com'è adesso (cambiata dopo o non più presente).", "{0} uscite lasciate come sono adesso (cambiate dopo o non più presenti).", "1 output left as it is now (changed later or no longer there).", "{0} outputs left as they are now (changed later or no longer there).")
                : "";
            return new EsitoCura
            {
                Riuscita = tutte,
                Testo = (tutte
                    ? (dove.Count == 0
                        ? Loc.T("Nessuna uscita da rimettere: non è stato toccato niente.", "No output to put back: nothing was touched.")
                        : Loc.N(quanti, "1 uscita rimessa com'era (riletto), servizi audio riavviati.", "{0} uscite rimesse com'erano (riletto), servizi audio riavviati.", "1 output put back as it was (checked again), audio services restarted.", "{0} outputs put back as they were (checked again), audio services restarted."))
                    : Loc.T("Non tutte le uscite sono tornate com'erano ({0} su {1}).", "Not all outputs went back as they were ({0} of {1}).", quanti, dove.Count)) + resto,
            };
        }

        return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
    }

    private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
    {
        UltimaRiparazione = e;
        // Every result that does not count as successful is logged, including repairs that were
        // refused before they started.
        if (!e.Riuscita) Log.Warn("dottore-audio", e.Testo);
        return e;
    }
}
