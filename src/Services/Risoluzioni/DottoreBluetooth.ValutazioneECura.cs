using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Dottore Bluetooth: Bluetooth che non trova dispositivi o non si collega. Capita che un'"ottimizzazione"
/// disattivi il Servizio di supporto Bluetooth (bthserv), che l'adattatore resti disattivato in Gestione
/// dispositivi o vada in errore, o che sia accesa la modalità aereo.
/// <br/>Il calcolo è puro — <see cref="Valuta"/> guarda solo quello che c'è scritto in <see cref="FattiBluetooth"/> —
/// e quello che si fa è recuperabile: un adattatore disattivato in Gestione dispositivi si riattiva, uno in
/// errore si riavvia (pnputil), il servizio riparte, e i dispositivi associati NON si toccano.
/// </summary>
public sealed class DottoreBluetooth
{
    /// <summary>Codice della voce del registro: il Bluetooth riparato da BraleTra.</summary>
    public const string RipristinoAdattatore = "bluetooth-adattatore";

    private readonly IServiziDiWindows _windows;
    private readonly IMondoBluetooth _mondo;
    private readonly CuraServizi _cure;
    private readonly RegistroCure _registro;

    public DottoreBluetooth(IServiziDiWindows windows, IMondoBluetooth mondo, CuraServizi cure, RegistroCure registro)
    {
        _windows = windows;
        _mondo = mondo;
        _cure = cure;
        _registro = registro;
        // Registers Annulla as the undo handler for the RipristinoAdattatore code, so entries
        // logged with that code in "What changed" are undone by this instance.
        cure.Annullatori[RipristinoAdattatore] = Annulla;
    }

    /// <summary>Quello che è stato fatto l'ultima volta.</summary>
    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    /// <summary>Legge lo stato del Bluetooth e valuta la diagnosi.</summary>
    public DiagnosiBluetooth Rileva()
    {
        FattiBluetooth fatti;
        try
        {
            fatti = LeggiFatti();
        }
        catch (Exception ex)
        {
            Log.Warn("dottore-bluetooth", "lettura non riuscita: " + ex.Message);
            // A failed read still yields a diagnosis instead of an exception. With Letti false,
            // Valuta stops at once and only explains that the state couldn't be read.
            fatti = new FattiBluetooth { Letti = false };
        }
        var diagnosi = Valuta(fatti);
        StoriaDeiServizi.Arricchisci(diagnosi, _windows);
        return diagnosi;
    }

    /// <summary>I servizi che guarda e la lista dei dispositivi Bluetooth.</summary>
    public FattiBluetooth LeggiFatti()
    {
        var fatti = new FattiBluetooth();
        foreach (var nome in ServiziGuardati)
        {
            try
            {
                fatti.Servizi[nome] = _windows.Leggi(nome);
            }
            catch
            {
                // A service that can't be read counts as not existing. For bthserv that means no
                // service signal is raised at all.
                fatti.Servizi[nome] = new InfoServizio { Nome = nome, Esiste = false };
            }
        }
        // This call is outside any try, so a failure here reaches Rileva's catch and marks the
        // whole reading as failed.
        fatti.Dispositivi = _mondo.Dispositivi();
        // If airplane mode can't be read, ModalitaAereo keeps its default. Only an explicit true
        // raises the airplane signal later.
        try { fatti.ModalitaAereo = _mondo.ModalitaAereo(); } catch { }
        return fatti;
    }

    /// <summary>
    /// Calcolo puro: si guarda soltanto quello che c'è scritto in <paramref name="f"/> e si
    /// dice com'è il Bluetooth, senza toccare Windows (base per i test). Senza adattatore la
    /// diagnosi non è un guasto: risulta "non presente".
    /// </summary>
    public static DiagnosiBluetooth Valuta(FattiBluetooth f)
    {
        var d = new DiagnosiBluetooth { Fatti = f, Letta = f.Letti };
        if (!f.Letti)
        {
            d.Spiegazione = Loc.T("Lo stato del Bluetooth non si è potuto leggere.", "The Bluetooth state couldn't be read.");
            return d;
        }

        var segnali = d.Segnali;
        // Whether any adapter exists. The stopped-service, audio-gateway and airplane-mode signals
        // are raised only when this is true, because without an adapter they can't be the cause.
        var c = f.Adattatori.Any();

        // --- I servizi che lo mantengono ---
        if (f.Servizi.TryGetValue("bthserv", out var serv) && serv.Esiste)
        {
            // Disabled is checked before stopped and the two exclude each other. A disabled
            // service is also stopped, but re-enabling is the step that has to come first.
            if (serv.Avvio == TipoAvvio.Disabilitato)
            {
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "servizio-disattivato:bthserv",
                    Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Loc.T("Il Servizio di supporto Bluetooth è disattivato", "The Bluetooth Support Service is disabled"),
                    Dettaglio = Loc.T("È il servizio che trova e associa i dispositivi. Se è disattivato non può partire nemmeno quando serve: prima va riattivato, poi riparato. Alcuni programmi di ottimizzazione lo disattivano.", "It's the service that finds and pairs devices. If it's disabled, it can't start even when needed: first re-enable it, then repair. Some optimization programs disable it."),
                    RisoltoDa = "riattiva"
                });
                d.ServeRiattivare = true;
                d.ServizioDaRiattivare = "bthserv";
            }
            else if (serv.Stato == StatoServizio.Fermo && c)
            {
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "servizio-fermo:bthserv",
                    Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Loc.T("Il Servizio di supporto Bluetooth è fermo", "The Bluetooth Support Service is stopped"),
                    Dettaglio = Loc.T("C'è un adattatore ma il servizio che trova e associa i dispositivi non è in esecuzione: i dispositivi non vengono trovati e non si collegano. La riparazione lo fa ripartire.", "There is an adapter but the service that finds and pairs devices isn't running: devices aren't found and don't connect. The repair starts it again."),
                    RisoltoDa = "ripara"
                });
            }
        }

        // --- Il gateway audio Bluetooth (BTAGService), il componente di Windows che fa parlare le cuffie ---
        // Senza questo servizio le cuffie Bluetooth funzionano solo per ascoltare e nelle videochiamate il loro
        // microfono sparisce. Di serie è "Manuale", e alcuni programmi di "ottimizzazione" lo disattivano.
        // Conta solo se c'è un adattatore.
        if (c && f.Servizi.TryGetValue("BTAGService", out var agw) && agw.Esiste && agw.Avvio == TipoAvvio.Disabilitato)
        {
            segnali.Add(new SegnaleGuaio
            {
                Codice = "servizio-disattivato:BTAGService",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("Le cuffie Bluetooth non avranno il microfono in chiamata", "Bluetooth headsets will have no microphone in calls"),
                Dettaglio = Loc.T("Il servizio gateway audio Bluetooth è disattivato: senza, le cuffie funzionano solo per ascoltare e nelle videochiamate il loro microfono non c'è. Di serie è su Manuale. Lo spengono certi programmi di “ottimizzazione”. “Riattiva” lo rimette com'è di serie, e il valore di prima resta in “Cosa è cambiato”.", "The Bluetooth audio gateway service is disabled: without it, headsets only work for listening and in video calls their microphone is missing. By default it is on Manual. Some “optimization” programs turn it off. “Re-enable” puts it back to the default, and the previous value is kept in “What changed”."),
                RisoltoDa = "riattiva"
            });
            // bthserv is evaluated first, so when both services are disabled it is the one named
            // in ServizioDaRiattivare and BTAGService does not overwrite it.
            if (!d.ServeRiattivare) { d.ServeRiattivare = true; d.ServizioDaRiattivare = "BTAGService"; }
        }

        // --- I dispositivi fisici: errore (con codice segnato) o disattivati ---
        foreach (var a in f.Adattatori.Where(x => x.CodiceErrore != 0))
        {
            // Adapters switched off on purpose are told apart from adapters with a driver error.
            // Both come from the same nonzero error code.
            var spento = DispositiviAssenti.Spento(a.CodiceErrore);
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = spento ? "adattatore-disattivato" : "adattatore-con-errore",
                Gravita = GravitaGuaio.InDifficolta,
                Titolo = spento
                    ? Loc.T("L'adattatore {0} è disattivato", "The adapter {0} is disabled", a.Nome)
                    : Loc.T("L'adattatore {0} ha un errore (codice {1})", "The adapter {0} has an error (code {1})", a.Nome, a.CodiceErrore),
                Dettaglio = spento
                    ? Loc.T("È disattivato in Gestione dispositivi. La riparazione lo riattiva; da “Cosa è cambiato” si disattiva di nuovo.", "It's disabled in Device Manager. The repair re-enables it; you can disable it again from “What changed”.")
                    : DottoreAudio.CodiceInParole(a.CodiceErrore),
                RisoltoDa = spento || a.CodiceErrore == 43 || a.CodiceErrore == 10 ? "ripara" : "dispositivi",
                Scelta = spento ? Loc.T("è spento apposta in Gestione dispositivi", "it's turned off on purpose in Device Manager") : ""
            });
            // Codes 43 and 10 are handled by restarting the adapter during repair, so they are
            // sent to "ripara". Any other error code points the user to Device Manager. Keep this
            // condition in step with RisoltoDa above.
            if (!spento && a.CodiceErrore != 43 && a.CodiceErrore != 10)
                d.ServeGestioneDispositivi = true;
        }

        // Airplane mode is only reported, never changed by the repair. RisoltoDa is "nessuna" and
        // ServeImpostazioni sends the user to Settings.
        if (f.ModalitaAereo == true && c)
        {
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "modalita-aereo",
                Gravita = GravitaGuaio.InDifficolta,
                Titolo = Loc.T("La modalità aereo è accesa", "Airplane mode is on"),
                Dettaglio = Loc.T("Spegne tutte le radio, Bluetooth compreso. Si disattiva dalle Impostazioni di Windows (Rete e Internet, Modalità aereo) o dal tasto sulla tastiera: BraleTra non la cambia da solo.", "It turns off all radios, Bluetooth included. It's turned off from the Windows Settings (Network & internet, Airplane mode) or from the keyboard key: BraleTra doesn't change it on its own."),
                RisoltoDa = "nessuna",
                Scelta = Loc.T("la modalità aereo è una scelta di chi usa il computer", "airplane mode is a choice of whoever uses the computer")
            });
            d.ServeImpostazioni = true;
        }

        // With no adapter this signal has severity Nessuna, so it does not make the diagnosis a
        // fault by itself.
        if (!c)
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "nessun-adattatore",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.T("Nessun adattatore Bluetooth", "No Bluetooth adapter"),
                Dettaglio = Loc.T("Questo computer non ha un Bluetooth che Windows veda: normale su un fisso senza chiavetta e su una macchina virtuale. Se c'era e non c'è più, è il driver: controlla in Gestione dispositivi.", "This computer has no Bluetooth that Windows can see: normal on a desktop without a dongle and on a virtual machine. If it was there and is gone, it's the driver: check in Device Manager."),
            });

        d.Gravita = DiagnosiGuaio.Peggiore(segnali);
        // Caso "non presente": nessun adattatore Bluetooth. Non è un guasto.
        if (d.Gravita == GravitaGuaio.Nessuna && !f.Adattatori.Any())
            d.NonPresente = true;
        d.Spiegazione = Spiega(d);
        return d;
    }

    private static string Spiega(DiagnosiBluetooth d)
    {
        var f = d.Fatti;
        // For a healthy state the text depends on the adapter and paired count. For example, 3
        // paired devices choose the plural form with {0}=3 and {1}=the first adapter's name.
        if (d.Gravita == GravitaGuaio.Nessuna)
            return f.Adattatori.Any()
                ? (f.Associati != 0
                    ? Loc.N(f.Associati, "Il Bluetooth è nella norma: adattatore {1} in funzione, servizio pronto, 1 dispositivo associato.",
                        "Il Bluetooth è nella norma: adattatore {1} in funzione, servizio pronto, {0} dispositivi associati.",
                        "Bluetooth is normal: adapter {1} working, service ready, 1 paired device.",
                        "Bluetooth is normal: adapter {1} working, service ready, {0} paired devices.", f.Adattatori.First().Nome)
                    : Loc.T("Il Bluetooth è OK: adattatore {0} in funzione, servizio pronto, nessun dispositivo associato.", "Bluetooth is OK: adapter {0} working, service ready, no paired devices.", f.Adattatori.First().Nome))
                : Loc.T("Nessun adattatore Bluetooth su questo computer: niente da controllare.", "No Bluetooth adapter on this computer: nothing to check.");
        var passi = new List<string> { Loc.T("Il Bluetooth è da sistemare.", "Bluetooth needs fixing.") };
        // Only one next step is given, in priority order: re-enable, then airplane mode, then
        // Device Manager, then the normal repair. This matches the order in which each one blocks
        // the next.
        if (d.ServeRiattivare)
            passi.Add(Loc.T("Prima di tutto va riattivato il servizio disattivato: finché non può partire, nessuna riparazione serve.", "First of all the disabled service must be re-enabled: as long as it can't start, no repair helps."));
        else if (d.ServeImpostazioni)
            passi.Add(Loc.T("Va disattivata la modalità aereo: finché è attiva, nessuna riparazione serve.", "Airplane mode must be turned off: as long as it is on, no repair helps."));
        else if (d.ServeGestioneDispositivi)
            passi.Add(Loc.T("Il problema è nel driver dell'adattatore: BraleTra riavvia il servizio, ma il driver si sistema da Gestione dispositivi.", "The problem is in the adapter's driver: BraleTra restarts the service, but the driver is fixed from Device Manager."));
        else
            passi.Add(Loc.T("La riparazione riavvia il servizio Bluetooth e riattiva o riavvia l'adattatore; tutto si annulla da “Cosa è cambiato”. I dispositivi associati restano associati. Pochi secondi.", "The repair restarts the Bluetooth service and re-enables or restarts the adapter; you can undo everything from “What changed”. Paired devices stay paired. A few seconds."));
        return string.Join(" ", passi);
    }

    /// <summary>
    /// Ripara: con un servizio disattivato non parte (va prima riattivato); altrimenti un adattatore
    /// disattivato in Gestione dispositivi si riattiva, uno in errore si riavvia (pnputil), e bthserv
    /// si riavvia. Poi si rilegge. Mai i dispositivi associati.
    /// </summary>
    public EsitoRiparazioneGuaio Ripara(Action<string>? avanzamento = null)
    {
        // Exceptions from the progress callback are swallowed so that a failing UI update can't
        // interrupt a repair halfway.
        void Passo(string t) { try { avanzamento?.Invoke(t); } catch { } }
        var esito = new EsitoRiparazioneGuaio();
        // The diagnosis is taken before acting. Later steps use its adapter list and error codes,
        // not a fresh read.
        var prima = Rileva();

        // Un servizio che non si può controllare non si tocca.
        var serv = _windows.Leggi("bthserv");
        // The blacklist is checked before anything else, so a service BraleTra must not touch is
        // never stopped or restarted, even when other checks would allow it.
        if (serv.Esiste && CuraServizi.InListaNera(serv))
        {
            esito.NonAvviata = true;
            esito.Testo = Loc.T("Riparazione non avviata: il Servizio di supporto Bluetooth è fra i servizi che BraleTra non tocca.", "Repair not started: the Bluetooth Support Service is among the services BraleTra doesn't touch.");
            return Finisci(esito);
        }

        // Servizio disattivato: ci si ferma qui, senza non riparte nulla.
        if (prima.ServeRiattivare)
        {
            // ServeRiattivare is also set when only BTAGService is disabled, so a disabled audio
            // gateway alone blocks the repair too.
            esito.NonAvviata = true;
            esito.Testo = Loc.T("Riparazione non avviata: il Servizio di supporto Bluetooth è disattivato e non ripartirebbe. Prima va riattivato (tasto “Riattiva”).", "Repair not started: the Bluetooth Support Service is disabled and wouldn't start again. It must be re-enabled first (“Re-enable” button).");
            return Finisci(esito);
        }
        if (!prima.Fatti.Adattatori.Any())
        {
            // No adapter counts as success, not failure, so nothing is logged as a warning in
            // Finisci.
            esito.Riuscita = true;
            esito.Testo = Loc.T("Nessun adattatore Bluetooth: niente da riparare. Se ci dovrebbe essere, controlla in Gestione dispositivi (driver) o nel BIOS.", "No Bluetooth adapter: nothing to repair. If there should be one, look in Device Manager (driver) or in the BIOS.");
            return Finisci(esito);
        }

        // Collects the undoable entries from this repair. Only re-enabled adapters produce one.
        var voci = new List<VoceCura>();

        // --- 1) Gli adattatori spenti si riattivano, quelli andati in errore si riavviano. ---
        foreach (var a in prima.Fatti.Adattatori.Where(x => x.CodiceErrore != 0 && x.Id.Length > 0))
        {
            if (DispositiviAssenti.Spento(a.CodiceErrore))
            {
                Passo(Loc.T("Riattivazione dell'adattatore {0}…", "Re-enabling the adapter {0}…", a.Nome));
                var riattiva = _mondo.Pnputil("/enable-device", a.Id);
                Segna(esito, riattiva.Ok, riattiva.Ok ? Loc.T("adattatore {0} riattivato", "adapter {0} re-enabled", a.Nome)
                    : Loc.T("adattatore {0} non riattivato ({1})", "adapter {0} not re-enabled ({1})", a.Nome, riattiva.Motivo("dottore-bluetooth", "adattatore non riattivato")));
                // Only a successful re-enable is logged, since it is the only change with an
                // opposite action (disable). A restart leaves nothing to undo.
                if (riattiva.Ok)
                    try
                    {
                        // _registro may be null, and Registra may return null. In both cases the
                        // change happens but no undo entry exists. A logging error doesn't fail
                        // the repair.
                        if (_registro?.Registra(new VoceCura
                        {
                            Chiave = "bluetooth.ripara",
                            Cosa = Loc.T("Bluetooth: adattatore {0} riattivato (era disattivato in Gestione dispositivi)", "Bluetooth: adapter {0} re-enabled (it was disabled in Device Manager)", a.Nome),
                            Ripristino = RipristinoAdattatore,
                            Dati = new Dictionary<string, string> { ["id"] = a.Id, ["nome"] = a.Nome },
                            Riuscita = true
                        }) is { } voce)
                            voci.Add(voce);
                    }
                    catch (Exception ex) { Log.Warn("dottore-bluetooth", "registro: " + ex.Message); }
            }
            else
            {
                Passo(Loc.T("Riavvio dell'adattatore {0}…", "Restarting the adapter {0}…", a.Nome));
                // A restart failure is recorded as a failed step but does not stop the loop or the
                // service restart.
                var riavvio = _mondo.Pnputil("/restart-device", a.Id);
                Segna(esito, riavvio.Ok, riavvio.Ok ? Loc.T("adattatore {0} riavviato", "adapter {0} restarted", a.Nome)
                    : Loc.T("adattatore {0} non riavviato ({1})", "adapter {0} not restarted ({1})", a.Nome, riavvio.Motivo("dottore-bluetooth", "adattatore non riavviato")));
            }
        }

        // --- 2) Una pausa lascia il tempo ---
        _mondo.Aspetta(3000);

        // --- 3) Si riavvia il servizio bthserv. ---
        Passo(Loc.T("Riavvio del servizio Bluetooth…", "Restarting the Bluetooth service…"));
        // The service restart runs even if adapter steps failed, since it may still fix things on
        // its own.
        var servizio = _cure.FermaLavoraRiavvia("bthserv", null);
        Segna(esito, servizio.Riuscita, servizio.Testo.TrimEnd('.'));

        // --- 4) Dopo la ripartenza, una pausa. ---
        _mondo.Aspetta(2000);

        // --- 5) Nuova lettura del Bluetooth. ---
        Passo(Loc.T("Nuova lettura del Bluetooth…", "Reading the Bluetooth again…"));
        var dopo = Rileva();
        // Success needs every step to have worked and the new reading to show no fault. A good new
        // reading with a failed step still counts as not successful.
        esito.Riuscita = esito.PassiNonRiusciti.Count == 0 && !dopo.InDifficolta;
        // Only the last entry is exposed as the undo link, but all entries get the final text
        // below.
        esito.Voce = voci.LastOrDefault();
        esito.Testo = Racconta(esito, dopo);
        foreach (var v in voci) v.Esito = esito.Testo;
        return Finisci(esito);
    }

    /// <summary>Il testo di risultato, dai passi e dalla nuova lettura.</summary>
    public static string Racconta(EsitoRiparazioneGuaio e, DiagnosiBluetooth dopo)
    {
        var r = new List<string>();
        if (e.PassiFatti.Count > 0) r.Add(Loc.T("Fatto: {0}.", "Done: {0}.", ElencoDiFrasi.Unisci(e.PassiFatti)));
        if (e.PassiNonRiusciti.Count > 0) r.Add(Loc.T("Non riuscito: {0}.", "Failed: {0}.", ElencoDiFrasi.Unisci(e.PassiNonRiusciti)));
        // APosto is checked before Letta, so a healthy new reading shows its full explanation.
        // Otherwise only the remaining InDifficolta titles are listed.
        if (dopo.APosto) r.Add(Loc.T("Riletto: {0}", "Checked again: {0}", dopo.Spiegazione));
        else if (dopo.Letta)
        {
            var resta = ElencoDiFrasi.Unisci(dopo.Segnali.Where(x => x.Gravita == GravitaGuaio.InDifficolta).Select(x => x.Titolo));
            r.Add(resta.Length > 0 ? Loc.T("Riletto: resta {0}.", "Checked again: {0} remains.", resta) : Loc.T("Riletto: {0}", "Checked again: {0}", dopo.Spiegazione));
        }
        else r.Add(Loc.T("La rilettura non è riuscita: l'esito non si può confermare.", "Re-checking failed: the result can't be confirmed."));
        // The undo hint appears only when an undoable entry was actually logged.
        if (e.Voce is not null) r.Add(Loc.T("Si annulla da “Cosa è cambiato”.", "You can undo it from “What changed”."));
        return string.Join(" ", r);
    }

    private static void Segna(EsitoRiparazioneGuaio e, bool ok, string cosa)
    {
        if (ok) e.PassiFatti.Add(cosa); else e.PassiNonRiusciti.Add(cosa);
    }

    /// <summary>Ridà un adattatore che BraleTra aveva riattivato: lo si disattiva di nuovo. Mai i suoi dispositivi.</summary>
    public EsitoCura Annulla(VoceCura voce)
    {
        // Entries of other codes, or already undone ones, are refused rather than acted on.
        if (voce is null || !voce.Annullabile || voce.Ripristino != RipristinoAdattatore)
            return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
        var id = voce.Dati.TryGetValue("id", out var i) ? i : "";
        // Without a stored name, the Id is used as the display name.
        var nome = voce.Dati.TryGetValue("nome", out var n) ? n : id;
        // Rispegni gets the current error code of the same device, matched by Id ignoring case,
        // along with the disable action and the wait. The entry is marked as undone through
        // _registro when it is present.
        return AnnullaDelDispositivo.Rispegni(nome,
            () => _mondo.Dispositivi().FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase))?.CodiceErrore,
            () => _mondo.Pnputil("/disable-device", id), _mondo.Aspetta,
            () => _registro?.SegnaAnnullata(voce.Id),
            Loc.T("Adattatore {0} di nuovo disattivato, com'era prima.", "Adapter {0} disabled again, as it was before.", nome),
            r => Loc.T("L'adattatore {0} non si è potuto disattivare di nuovo ({1}).", "The adapter {0} couldn't be disabled again ({1}).", nome,
                r.Motivo("dottore-bluetooth", "L'adattatore non si è potuto disattivare di nuovo")));
    }

    private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
    {
        UltimaRiparazione = e;
        // Every result that is not successful is logged, including repairs that never started.
        if (!e.Riuscita) Log.Warn("dottore-bluetooth", e.Testo);
        return e;
    }

    /// <summary>I servizi che il calcolo legge: il Bluetooth e, accanto a lui, il gateway audio per le cuffie.</summary>
    public static readonly string[] ServiziGuardati = ["bthserv", "BTAGService"];
}

/// <summary>
/// I caratteri di Windows per il dottore caratteri, su una cartella: i file della cache (*.dat)
/// si misurano, si mettono da parte in un'altra cartella e si rimettono.
/// </summary>
public sealed class MondoCaratteriSuCartella : IMondoCaratteri
{
    private readonly string _cartella;

    public MondoCaratteriSuCartella(string cartella)
    {
        _cartella = cartella;
    }

    /// <summary>
    /// La cartella in cui Windows tiene la cache dei caratteri.
    /// </summary>
    public static string CartellaDiWindows => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        "ServiceProfiles", "LocalService", "AppData", "Local", "FontCache");

    private IEnumerable<string> File_()
    {
        try
        {
            // Only *.dat files directly in the folder are considered, not subfolders. A missing
            // folder gives an empty list.
            return Directory.Exists(_cartella) ? Directory.GetFiles(_cartella, "*.dat", SearchOption.TopDirectoryOnly) : Array.Empty<string>();
        }
        catch (Exception ex)
        {
            Log.Warn("dottore-caratteri", "elenco: " + ex.Message);
            return Array.Empty<string>();
        }
    }

    public (int Numero, long Byte) Cache()
    {
        try
        {
            if (!Directory.Exists(_cartella))
                return (0, 0);
            // Misura returns size first, then count. The tuple is swapped to match the (Numero,
            // Byte) order of the result.
            var (dimensione, numero) = MessaDaParte.Misura(File_());
            return (numero, dimensione);
        }
        catch
        {
            // -1 tells a measuring failure apart from a missing or empty folder, which returns 0
            // files.
            return (-1, 0);
        }
    }

    public int MettiDaParte(string cartella)
    {
        // The file list is materialized before moving, so the enumeration doesn't run while files
        // are leaving the folder.
        return MessaDaParte.Sposta(File_().ToList(), _cartella, cartella);
    }

    public int Rimetti(string cartella)
    {
        return MessaDaParte.Rimetti(cartella, _cartella);
    }
}
