/*
 * Diagnoses USB controllers and devices, repairs what it can and undoes its own changes. Rileva
 * reads the device list and the selective-suspend settings through IMondoUsb, and the static
 * Valuta turns those facts into signals, a severity and an explanation. Ripara runs that
 * diagnosis, then re-enables disabled devices, restarts or removes and rescans faulty ones, turns
 * selective suspend off, reads everything again and reports. Each reversible change that succeeds
 * is recorded in RegistroCure under one of the two restoration keys. The constructor registers
 * Annulla with CuraServizi for those same keys, and UltimaRiparazione keeps the latest repair
 * outcome.
 */
using BraleTra.Helpers;
using BraleTra.Models;

namespace BraleTra.Services.Risoluzioni;

public sealed class DottoreUsb
{
    /// <summary>
    /// Restoration keys stored on registry entries and matched by Annulla, so changing a value
    /// would leave entries already recorded under the old value refused as "nothing to undo".
    /// </summary>
    public const string RipristinoDispositivo = "usb-dispositivo";
    public const string RipristinoSospensione = "usb-sospensione";
    /// <summary>
    /// Error codes the repair handles by restarting the device and, for non-controllers, by
    /// removing it and rescanning. 43 is listed too, so code-43 devices go through that repair path
    /// even though Valuta gives them their own wording.
    /// </summary>
    public static readonly int[] CodiciDaReinstallare = { 43, 10, 1, 3, 12, 19, 31 };
    /// <summary>
    /// Set by Finisci on every return of Ripara, including the early "nothing to repair" one.
    /// </summary>
    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    private readonly IMondoUsb _mondo;
    private readonly RegistroCure _registro;

    /// <summary>
    /// The undo handlers are registered as a side effect of construction, against the same two keys
    /// that Registra writes into entries.
    /// </summary>
    public DottoreUsb(IMondoUsb mondo, CuraServizi cure, RegistroCure registro)
    {
        _mondo = mondo;
        _registro = registro;
        cure.Annullatori[RipristinoDispositivo] = Annulla;
        cure.Annullatori[RipristinoSospensione] = Annulla;
    }

    /// <summary>
    /// A failed read never escapes: any exception from LeggiFatti becomes facts with Letti false,
    /// which Valuta turns into an unread diagnosis carrying only an explanation.
    /// </summary>
    public DiagnosiUsb Rileva()
    {
        FattiUsb fatti;
        try { fatti = LeggiFatti(); }
        catch (Exception e)
        {
            Log.Warn("dottore-usb", "lettura non riuscita: " + e.Message);
            fatti = new FattiUsb { Letti = false };
        }
        return Valuta(fatti);
    }

    /// <summary>
    /// A failure from the device list propagates to the caller, and Rileva catches it. A failure
    /// reading selective suspend is only logged, which leaves both suspend values unset; that keeps
    /// the suspend signal and the suspend repair step from running.
    /// </summary>
    public FattiUsb LeggiFatti()
    {
        var f = new FattiUsb { Dispositivi = _mondo.Dispositivi() };
        try
        {
            var (corrente, batteria) = _mondo.SospensioneSelettiva();
            f.SospensioneCorrente = corrente;
            f.SospensioneBatteria = batteria;
        }
        catch (Exception e) { Log.Warn("dottore-usb", "sospensione: " + e.Message); }
        return f;
    }

    /// <summary>
    /// A pure function of the facts. Branch order per device matters: a disabled device is reported
    /// as disabled whatever its code, and code 43 gets its own wording before the generic
    /// reinstall-code branch.
    /// </summary>
    public static DiagnosiUsb Valuta(FattiUsb f)
    {
        var d = new DiagnosiUsb { Fatti = f, Letta = f.Letti };
        if (!f.Letti)
        {
            d.Spiegazione = Loc.T("Lo stato delle porte USB non si è potuto leggere.", "The state of the USB ports couldn't be read.");
            return d;
        }

        var segnali = d.Segnali;
        foreach (var dev in f.ConProblemi)
        {
            // Spento is tested first, so a disabled device never lands in the reinstall or driver
            // branches.
            if (DispositiviAssenti.Spento(dev.CodiceErrore))
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "dispositivo-disattivato",
                    Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Loc.T("{0} è disattivato", "{0} is disabled", dev.Nome),
                    Dettaglio = Loc.T(
                        "È spento in Gestione dispositivi, non scollegato. La riparazione lo riaccende; da “Cosa è cambiato” si può rispegnere.",
                        "It's turned off in Device Manager, not unplugged. The repair turns it back on; it can be turned off again from “What changed”."),
                    RisoltoDa = "ripara",
                    Scelta = Loc.T("è spento apposta in Gestione dispositivi", "it's turned off on purpose in Device Manager"),
                });
            else if (dev.CodiceErrore == 43)
                segnali.Add(new SegnaleGuaio
                {
                    Codice = dev.Controller ? "controller-con-errore" : "dispositivo-non-riconosciuto",
                    Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Loc.T("{0}: non riconosciuto (codice 43)", "{0}: not recognized (code 43)", dev.Nome),
                    Dettaglio = Loc.T(
                        "È il “Dispositivo USB non riconosciuto” di Windows: la porta non è riuscita a leggere chi c'è attaccato. Spesso è il cavo, la porta o il dispositivo; a volte un errore temporaneo di Windows. La riparazione riavvia il dispositivo e, se non basta, lo toglie e lo fa ricercare. Se resta, prova un'altra porta o un altro cavo.",
                        "It's Windows' “USB device not recognized”: the port couldn't read what is plugged in. Often the cable, the port or the device; sometimes a temporary Windows error. The repair restarts the device and, if that isn't enough, removes it and lets Windows find it again. If it stays, try another port or another cable."),
                    RisoltoDa = "ripara",
                });
            else if (Array.IndexOf(CodiciDaReinstallare, dev.CodiceErrore) >= 0)
                segnali.Add(new SegnaleGuaio
                {
                    Codice = dev.Controller ? "controller-con-errore" : "dispositivo-con-errore",
                    Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Loc.T("{0}: non parte (codice {1})", "{0}: doesn't start (code {1})", dev.Nome, dev.CodiceErrore),
                    Dettaglio = dev.Controller
                        ? Loc.T("È un controller o un hub: se non si avvia, smettono di funzionare tutte le porte collegate. La riparazione lo riavvia e, se serve, lo reinstalla.", "It's a controller or a hub: if it doesn't start, all the ports connected to it stop working. The repair restarts it and, if needed, reinstalls it.")
                        : Loc.T("Il dispositivo c'è ma il driver non lo fa partire. La riparazione lo riavvia e, se serve, lo toglie e lo fa reinstallare a Windows.", "The device is there but the driver doesn't start it. The repair restarts it and, if needed, removes it and lets Windows reinstall it."),
                    RisoltoDa = "ripara",
                });
            else
            {
                // Codes in no list: if Windows is waiting for a restart nothing is to be done
                // ("nessuna"); otherwise the fix is manual in Device Manager ("dispositivi").
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "dispositivo-senza-driver",
                    Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Loc.T("{0}: errore del driver (codice {1})", "{0}: driver error (code {1})", dev.Nome, dev.CodiceErrore),
                    Dettaglio = DispositiviAssenti.AspettaIlRiavvio(dev.CodiceErrore)
                        ? Loc.T("Windows ha cambiato il dispositivo e lo fa ripartire al prossimo riavvio del computer.", "Windows changed the device and starts it again at the next restart of the computer.")
                        : DottoreAudio.CodiceInParole(dev.CodiceErrore),
                    RisoltoDa = DispositiviAssenti.AspettaIlRiavvio(dev.CodiceErrore) ? "nessuna" : "dispositivi",
                });
                // This flag lets Spiega recommend Device Manager instead of the automated repair.
                if (!DispositiviAssenti.AspettaIlRiavvio(dev.CodiceErrore))
                    d.ServeGestioneDispositivi = true;
            }
        }

        // With no controller, severity is Tranquillo when the device list is also empty and
        // DaGuardare when devices exist but none is a controller. Otherwise the suspend signal
        // appears only alongside a device with a reinstall code, and only when the current (not
        // battery) setting reads exactly 1; any other value, or an unread one, adds nothing.
        if (!f.Controller.Any())
        {
            var nessunUsb = !f.Dispositivi.Any();
            segnali.Add(new SegnaleGuaio
            {
                Codice = "nessun-controller",
                Gravita = nessunUsb ? GravitaGuaio.Tranquillo : GravitaGuaio.DaGuardare,
                Titolo = Loc.T("Nessun controller USB", "No USB controller"),
                Dettaglio = Loc.T(
                    "Windows non vede nessun controller USB. Su una macchina virtuale è normale; su un computer vero probabilmente manca il driver del chipset: controlla in Gestione dispositivi.",
                    "Windows sees no USB controller. On a virtual machine that is OK; on a real computer the chipset driver is probably missing: check in Device Manager."),
                RisoltoDa = "nessuna",
            });
        }
        else if (f.ConProblemi.Any(x => Array.IndexOf(CodiciDaReinstallare, x.CodiceErrore) >= 0)
                 && f.SospensioneCorrente == 1)
            segnali.Add(new SegnaleGuaio
            {
                Codice = "sospensione-selettiva",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("La sospensione selettiva USB è attiva", "USB selective suspend is on"),
                Dettaglio = Loc.T(
                    "Windows spegne le porte USB che non usa per risparmiare energia: di solito va bene, ma con dispositivi che spariscono e riappaiono è la prima cosa da spegnere. La riparazione la spegne; si può ripristinare da “Cosa è cambiato”.",
                    "Windows powers down USB ports it isn't using to save energy: usually fine, but with devices that vanish and come back it's the first thing to turn off. The repair turns it off; it can be restored from “What changed”."),
                RisoltoDa = "ripara",
            });

        // NonPresente marks a calm diagnosis with an empty device list, which is the case where
        // the only signal is the calm no-controller one.
        d.Gravita = DiagnosiGuaio.Peggiore(segnali);
        if (d.Gravita == GravitaGuaio.Tranquillo && !f.Dispositivi.Any())
            d.NonPresente = true;
        d.Spiegazione = Spiega(d);
        return d;
    }

    /// <summary>
    /// For a Tranquillo severity, the text counts present non-controller devices and falls back to
    /// the controller count when none is connected. For example, 2 controllers and 0 devices gives
    /// the "{0} controllers" sentence, while 3 devices gives "{0} devices connected".
    /// </summary>
    private static string Spiega(DiagnosiUsb d)
    {
        var f = d.Fatti;
        if (d.Gravita == GravitaGuaio.Tranquillo)
        {
            if (!f.Dispositivi.Any())
                return Loc.T("Nessuna porta USB che Windows veda su questo computer: niente da controllare.", "No USB port that Windows can see on this computer: nothing to check.");
            var collegati = f.Presenti.Count(x => !x.Controller);
            return collegati == 0
                ? Loc.N(f.Controller.Count(), "Le porte USB sono nella norma: 1 controller, nessun dispositivo collegato con problemi.",
                    "Le porte USB sono nella norma: {0} controller, nessun dispositivo collegato con problemi.",
                    "The USB ports are normal: 1 controller, no connected device with problems.",
                    "The USB ports are normal: {0} controllers, no connected device with problems.")
                : Loc.N(collegati, "Le porte USB sono nella norma: 1 dispositivo collegato, senza problemi.",
                    "Le porte USB sono nella norma: {0} dispositivi collegati, nessuno con problemi.",
                    "The USB ports are normal: 1 device connected, with no problems.",
                    "The USB ports are normal: {0} devices connected, none with problems.");
        }

        // Otherwise the first sentence depends on InDifficolta, and the second on which kind of
        // InDifficolta signals are present.
        var pezzi = new List<string>
        {
            d.InDifficolta
                ? Loc.T("C'è un dispositivo USB da sistemare.", "A USB device needs fixing.")
                : Loc.T("Le porte USB funzionano per quanto si legge, ma c'è qualcosa da controllare.", "The USB ports work as far as can be read, but there is something to check."),
        };
        // Device Manager advice is given only when every InDifficolta signal is
        // dispositivo-senza-driver; a single disabled or code-43 device among them switches the
        // text to the automated repair.
        if (d.ServeGestioneDispositivi && d.Segnali.Where(x => x.Gravita == GravitaGuaio.InDifficolta).All(x => x.Codice == "dispositivo-senza-driver"))
            pezzi.Add(Loc.T("Il problema è nel driver: si sistema da Gestione dispositivi (aggiorna o reinstalla il driver dal sito del produttore).", "The problem is in the driver: it's fixed from Device Manager (update or reinstall the driver from the manufacturer's site)."));
        else if (d.InDifficolta)
            pezzi.Add(Loc.T("La riparazione esegue alcuni passi semplici: riavvia il dispositivo, e se non basta lo toglie e lo fa ricercare a Windows, che lo reinstalla da zero. Nessun file personale viene toccato. Se dopo resta in errore, è il cavo, la porta o il dispositivo.", "The repair runs a few simple steps: restarts the device, and if that isn't enough removes it and lets Windows find it again, reinstalling it from scratch. No personal file is touched. If it stays in error afterwards, it's the cable, the port or the device."));
        else
            pezzi.Add(Loc.T("Non serve riparare adesso.", "No need to repair now."));
        return string.Join(" ", pezzi);
    }

    /// <summary>
    /// Steps run in a fixed order: re-enable disabled devices, restart and possibly remove each
    /// reinstall-code device, turn off selective suspend, then read again. All the loops take their
    /// devices from the single diagnosis made at the start.
    /// </summary>
    public EsitoRiparazioneGuaio Ripara(Action<string>? avanzamento = null)
    {
        // Exceptions from the progress callback are swallowed, so a failing progress update cannot
        // interrupt a repair halfway.
        void Avanti(string t) { try { avanzamento?.Invoke(t); } catch { } }

        var e = new EsitoRiparazioneGuaio();
        var prima = Rileva();
        var voci = new List<VoceCura>();

        // The suspend signal needs a problem device, so an empty problem list means no step below
        // would run.
        if (!prima.Fatti.ConProblemi.Any())
        {
            e.Riuscita = true;
            e.Testo = Loc.T("Nessun dispositivo USB con problemi: niente da riparare. Se un dispositivo non compare per niente, Windows non lo vede nemmeno come errore: prova un'altra porta o un altro cavo.", "No USB device with problems: nothing to repair. If a device doesn't show up at all, Windows doesn't even see it as an error: try another port or another cable.");
            return Finisci(e);
        }

        // Disabled devices are re-enabled even when other faults are present alongside them.

        // prima le riaccensioni: uno spento non può essere un "cavo", né è "driver rotto"
        foreach (var dev in prima.Fatti.ConProblemi.Where(x =>
                     DispositiviAssenti.Spento(x.CodiceErrore) && x.Id.Length > 0))
        {
            Avanti(Loc.T("Riaccensione di {0}…", "Turning {0} back on…", dev.Nome));
            // Devices with an empty Id are filtered out, since pnputil addresses devices by
            // instance id.
            var r = _mondo.Pnputil("/enable-device", dev.Id);
            if (r.ServeRiavvio) e.ServeRiavvio = true;
            Segna(e, r.Ok, r.Ok
                ? Loc.T("{0} riacceso", "{0} turned back on", dev.Nome)
                : Loc.T("{0} non riacceso ({1})", "{0} not turned back on ({1})", dev.Nome, r.Motivo("dottore-usb", "non riacceso")));
            // Only a successful enable is recorded, so Annulla never tries to disable a device
            // this step failed to turn on.
            if (r.Ok)
                Registra(voci, Loc.T("USB: {0} riacceso (era disattivato in Gestione dispositivi)", "USB: {0} turned back on (it was disabled in Device Manager)", dev.Nome),
                    RipristinoDispositivo, new() { ["id"] = dev.Id, ["nome"] = dev.Nome });
        }

        foreach (var dev in prima.Fatti.ConProblemi.Where(x => Array.IndexOf(CodiciDaReinstallare, x.CodiceErrore) >= 0 && x.Id.Length > 0).ToList())
        {
            Avanti(Loc.T("Riavvio di {0}…", "Restarting {0}…", dev.Nome));
            var rip = _mondo.Pnputil("/restart-device", dev.Id);
            // The 3-second wait gives the device time to come back before the list is read again.
            // A device that has vanished from the list counts as no longer in error here.
            _mondo.Aspetta(3000);
            var ancora = _mondo.Dispositivi().Any(x => x.Id == dev.Id && x.ConProblemi);
            if (rip.Ok && !ancora)
            {
                e.PassiFatti.Add(Loc.T("{0} riavviato, ora nella norma", "{0} restarted, now normal", dev.Nome));
                continue;
            }

            // Controllers skip removal: a failed restart is recorded as a failed step, and
            // ServeRiavvio is set.
            if (dev.Controller)
            {
                Segna(e, false, Loc.T("{0} riavviato ma ancora in errore (un controller non si reinstalla da qui: serve un riavvio del computer)", "{0} restarted but still in error (a controller isn't reinstalled from here: the computer needs a restart)", dev.Nome));
                e.ServeRiavvio = true;
                continue;
            }

            Avanti(Loc.T("Rimozione di {0} e nuova ricerca da parte di Windows…", "Removing {0} and letting Windows find it again…", dev.Nome));
            // Removal and rescan both run even if removal fails. Their two failure reasons are
            // joined with a space and trimmed into one message.
            var rim = _mondo.Pnputil("/remove-device", dev.Id);
            var scan = _mondo.Pnputil("/scan-devices");
            // Five seconds for Windows to detect the device again before it is looked up by Id,
            // ignoring case.
            _mondo.Aspetta(5000);
            if (!rim.Ok || !scan.Ok)
            {
                Segna(e, false, Loc.T("{0} non si è potuto reinstallare ({1})", "{0} couldn't be reinstalled ({1})", dev.Nome, (rim.Motivo("dottore-usb", "non si è potuto reinstallare") + " " + scan.Motivo("dottore-usb", "non si è potuto reinstallare")).Trim()));
                continue;
            }
            var dopo = _mondo.Dispositivi().FirstOrDefault(x => string.Equals(x.Id, dev.Id, StringComparison.OrdinalIgnoreCase));
            // Success needs the device back with code 0. A missing device means detection has not
            // finished; a device present with a code means the reinstall did not help. Both of
            // those cases ask for a computer restart.
            if (dopo is { CodiceErrore: 0 })
                e.PassiFatti.Add(Loc.T("{0} tolto, ricercato e di nuovo presente", "{0} removed, detected again and present", dev.Nome));
            else
            {
                Segna(e, false, dopo is null
                    ? Loc.T("{0} tolto ma non ancora ricomparso: lo completa un riavvio del computer", "{0} removed but not back yet: a restart of the computer completes it", dev.Nome)
                    : Loc.T("{0} ricomparso ma ancora in errore (codice {1})", "{0} back but still in error (code {1})", dev.Nome, dopo.CodiceErrore));
                e.ServeRiavvio = true;
            }
        }

        // Runs only if the first diagnosis carried the suspend signal and the current value was
        // read. The battery value falls back to the current one: with current 1 and battery
        // unread, batteria "1" is stored, so undo restores both to 1. Both settings are set to 0
        // together.
        if (prima.Ha("sospensione-selettiva") && prima.Fatti.SospensioneCorrente is int corr)
        {
            Avanti(Loc.T("Spegnimento della sospensione selettiva USB…", "Turning USB selective suspend off…"));
            var batt = prima.Fatti.SospensioneBatteria ?? corr;
            var ok = _mondo.ImpostaSospensione(0, 0);
            Segna(e, ok, ok ? Loc.T("sospensione selettiva spenta", "selective suspend turned off") : Loc.T("sospensione selettiva non spenta", "selective suspend not turned off"));
            if (ok)
                Registra(voci, Loc.T("USB: sospensione selettiva spenta (era attiva)", "USB: selective suspend turned off (it was on)"),
                    RipristinoSospensione, new() { ["corrente"] = corr.ToString(), ["batteria"] = batt.ToString() });
        }

        Avanti(Loc.T("Nuova lettura delle porte USB…", "Reading the USB ports again…"));
        // The re-read decides success: no failed steps and no InDifficolta signal. A device still
        // showing a reinstall code also asks for a restart, even if no step failed.
        var dopo2 = Rileva();
        e.Riuscita = e.PassiNonRiusciti.Count == 0 && !dopo2.InDifficolta;
        if (dopo2.InDifficolta && dopo2.Fatti.ConProblemi.Any(x => Array.IndexOf(CodiciDaReinstallare, x.CodiceErrore) >= 0))
            e.ServeRiavvio = true;

        // Voce is the last recorded entry, and every entry gets the final text as its Esito, so
        // each change carries the whole outcome.
        e.Voce = voci.LastOrDefault();
        e.Testo = Racconta(e, dopo2);
        foreach (var v in voci) v.Esito = e.Testo;
        return Finisci(e);
    }

    /// <summary>
    /// Sentences follow a fixed order: done steps, failed steps, the re-read result, restart
    /// advice, then the undo hint.
    /// </summary>
    public static string Racconta(EsitoRiparazioneGuaio e, DiagnosiUsb dopo)
    {
        var pezzi = new List<string>();
        if (e.PassiFatti.Count > 0) pezzi.Add(Loc.T("Fatto: {0}.", "Done: {0}.", ElencoDiFrasi.Unisci(e.PassiFatti)));
        if (e.PassiNonRiusciti.Count > 0) pezzi.Add(Loc.T("Non riuscito: {0}.", "Failed: {0}.", ElencoDiFrasi.Unisci(e.PassiNonRiusciti)));

        // When the re-read was read but is not APosto, the text names the InDifficolta titles.
        // With none, only lighter signals are left, and it falls back to the diagnosis text.
        if (dopo.APosto)
            pezzi.Add(Loc.T("Riletto: {0}", "Checked again: {0}", dopo.Spiegazione));
        else if (dopo.Letta)
        {
            var ancora = ElencoDiFrasi.Unisci(dopo.Segnali.Where(x => x.Gravita == GravitaGuaio.InDifficolta).Select(x => x.Titolo));
            pezzi.Add(ancora.Length > 0
                ? Loc.T("Riletto: resta {0}. Se dopo un riavvio del computer resta ancora, è il cavo, la porta o il dispositivo: prova a cambiarlo.", "Checked again: {0} remains. If it still remains after a restart of the computer, it's the cable, the port or the device: try a different one.", ancora)
                : Loc.T("Riletto: {0}", "Checked again: {0}", dopo.Spiegazione));
        }
        else
            pezzi.Add(Loc.T("La rilettura non è riuscita: l'esito non si può confermare.", "Re-checking failed: the result can't be confirmed."));

        if (e.ServeRiavvio)
            pezzi.Add(Loc.T("Un riavvio del computer completa la reinstallazione: BraleTra non lo fa da solo.", "A restart of the computer completes the reinstallation: BraleTra doesn't do it on its own."));
        // The undo hint appears only when at least one change was recorded.
        if (e.Voce is not null)
            pezzi.Add(Loc.T("Da “Cosa è cambiato” si può annullare.", "It can be undone from “What changed”."));
        return string.Join(" ", pezzi);
    }

    /// <summary>
    /// A missing registry or a failing registration is logged and skipped, so bookkeeping problems
    /// do not fail the repair step. Only entries the registry returns are kept for Voce and Esito.
    /// </summary>
    private void Registra(List<VoceCura> voci, string cosa, string ripristino, Dictionary<string, string> dati)
    {
        try
        {
            var v = _registro?.Registra(new VoceCura
            {
                Chiave = "usb.ripara",
                Cosa = cosa,
                Ripristino = ripristino,
                Dati = dati,
                Riuscita = true,
            });
            if (v is not null) voci.Add(v);
        }
        catch (Exception e) { Log.Warn("dottore-usb", "registro: " + e.Message); }
    }

    private static void Segna(EsitoRiparazioneGuaio e, bool ok, string cosa)
    {
        if (ok) e.PassiFatti.Add(cosa);
        else e.PassiNonRiusciti.Add(cosa);
    }

    /// <summary>
    /// Handles both restoration keys. Entries that are null, not Annullabile, or carry an unknown
    /// key are refused without touching the system.
    /// </summary>
    public EsitoCura Annulla(VoceCura voce)
    {
        if (voce is null || !voce.Annullabile)
            return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };

        if (voce.Ripristino == RipristinoDispositivo)
        {
            // A missing id falls back to empty and a missing name to the id, so the messages still
            // name something.
            var id = voce.Dati.TryGetValue("id", out var i) ? i : "";
            var nome = voce.Dati.TryGetValue("nome", out var n) ? n : id;
            // The turn-off-again sequence lives in AnnullaDelDispositivo.Rispegni. This call
            // passes it how to read the device's current code, how to disable it, how to wait, how
            // to mark the entry undone, and both result texts.
            return AnnullaDelDispositivo.Rispegni(nome,
                () => _mondo.Dispositivi().FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase))?.CodiceErrore,
                () => _mondo.Pnputil("/disable-device", id),
                _mondo.Aspetta,
                () => _registro?.SegnaAnnullata(voce.Id),
                Loc.T("{0} rispento, com'era prima.", "{0} turned off again, as it was before.", nome),
                r => Loc.T("{0} non si è potuto rispegnere ({1}).", "{0} couldn't be turned off again ({1}).", nome, r.Motivo("dottore-usb", "non si è potuto rispegnere")));
        }

        if (voce.Ripristino == RipristinoSospensione)
        {
            // Missing or unparsable values default to current 1, with battery equal to current.
            // For example, Dati with corrente "0" and no batteria restores (0, 0).
            var corrente = int.TryParse(voce.Dati.TryGetValue("corrente", out var c) ? c : "", out var cv) ? cv : 1;
            var batteria = int.TryParse(voce.Dati.TryGetValue("batteria", out var b) ? b : "", out var bv) ? bv : corrente;
            var ok = _mondo.ImpostaSospensione(corrente, batteria);
            // The entry is marked undone only if the setting was applied, so a failed undo leaves
            // the entry as it was.
            if (ok) _registro?.SegnaAnnullata(voce.Id);
            return new EsitoCura
            {
                Riuscita = ok,
                Testo = ok
                    ? Loc.T("Sospensione selettiva USB ripristinata com'era prima.", "USB selective suspend restored as it was before.")
                    : Loc.T("La sospensione selettiva USB non si è potuta ripristinare.", "USB selective suspend couldn't be restored."),
            };
        }

        return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
    }

    /// <summary>
    /// The single exit for Ripara: it stores the outcome in UltimaRiparazione and logs the text of
    /// any unsuccessful repair.
    /// </summary>
    private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
    {
        UltimaRiparazione = e;
        if (!e.Riuscita) Log.Warn("dottore-usb", e.Testo);
        return e;
    }
}
