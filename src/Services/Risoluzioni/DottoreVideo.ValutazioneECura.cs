/*
 * Diagnoses and repairs the computer's graphics cards. Rileva reads the facts through the
 * IMondoVideo abstraction: the cards, driver freezes in the last GiorniEventi days and the latest
 * Windows update. It hands them to the static Valuta, which turns them into signals, an overall
 * gravity, a suggested cure and an explanation without touching the system. Ripara and
 * ResettaDriverGrafico each call Rileva before acting, run pnputil through the same abstraction,
 * wait, call Rileva again to judge success, and return through Finisci. Only card re-enables are
 * written to RegistroCure, and Annulla, registered in the constructor, is what turns such a card
 * off again.
 */
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il dottore dello schermo ("schermo" nel catalogo). Una scheda video si può spegnere
/// per davvero dalla Gestione dispositivi (voce Disattiva dispositivo): Windows usa
/// allora il driver di base di Windows e tutto va lento/bassa risoluzione. Questo
/// dottore guarda le schede (codice di errore, driver vecchio o di base) e gli aggiornamenti
/// di Windows, riaccende una scheda spenta (pnputil /enable-device) o riavvia il driver di
/// una scheda in errore (pnputil /restart-device: lo schermo diventa nero per un attimo,
/// come col Win+Ctrl+Maiusc+B). Quando il driver del produttore non c'è, non lo inventa:
/// indica i passi (Gestione dispositivi, sito giusto).
/// </summary>
public sealed class DottoreVideo
{
    /// <summary>Chiave del ripristino: rispegne la scheda video che la riparazione ha riacceso.</summary>
    public const string RipristinoScheda = "video-scheda";

    /// <summary>
    /// Window, in days, for counting driver freezes; it is passed to RipristiniDriver and quoted in
    /// titles and in the OK sentence.
    /// </summary>
    public const int GiorniEventi = 30;
    /// <summary>
    /// How many days back UltimoAggiornamentoWindows looks for a Windows update that can be named
    /// as the likely cause.
    /// </summary>
    public const int GiorniAggiornamento = 7;
    /// <summary>
    /// Only quoted in the driver-vecchio message; the age test itself is VerdettoDriver.Vecchio,
    /// which does not receive this value, so changing it alone changes only the text.
    /// </summary>
    public const int AnniDriverVecchio = 3;

    /// <summary>Da quanti blocchi del driver in su il guaio è più grave.</summary>
    public const int RipristiniPerDireGuaio = 3;

    /// <summary>
    /// Every read of the system and every pnputil call goes through this, so Valuta stays free of
    /// side effects and the class can be exercised with a fake world.
    /// </summary>
    private readonly IMondoVideo _mondo;
    /// <summary>
    /// May be null: every use goes through ?., so without a registry the repairs still run but
    /// nothing can be undone later.
    /// </summary>
    private readonly RegistroCure _registro;

    public DottoreVideo(IMondoVideo mondo, CuraServizi cure, RegistroCure registro)
    {
        _mondo = mondo;
        _registro = registro;
        // Indexer assignment, so a later DottoreVideo built on the same CuraServizi replaces this
        // undo handler for the "video-scheda" key instead of throwing.
        cure.Annullatori[RipristinoScheda] = Annulla;
    }

    /// <summary>
    /// Set only by Finisci, so it holds the outcome of the last Ripara or ResettaDriverGrafico,
    /// including their early exits; Annulla does not change it.
    /// </summary>
    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    // ------------------------------------------------------------------
    // Diagnosi
    // ------------------------------------------------------------------

    public DiagnosiVideo Rileva()
    {
        FattiVideo f;
        // Any exception from LeggiFatti becomes a diagnosis with Letti false instead of reaching
        // the caller, including one from reading the card list, which LeggiFatti does not catch.
        try { f = LeggiFatti(); }
        catch (Exception ex) { Log.Warn("dottore-video", "lettura non riuscita: " + ex.Message); f = new FattiVideo { Letti = false }; }
        return Valuta(f);
    }

    public FattiVideo LeggiFatti()
    {
        // Letti keeps the FattiVideo default here; only Rileva sets it to false, when this method
        // throws.
        var f = new FattiVideo { Schede = _mondo.Schede() };
        // A failing event read is logged and leaves the freeze count and last freeze at their
        // defaults, so the card checks still happen.
        try { (f.RipristiniDriver, f.UltimoRipristino) = _mondo.RipristiniDriver(GiorniEventi); }
        catch (Exception ex) { Log.Warn("dottore-video", "eventi: " + ex.Message); }
        // A failing update lookup is swallowed silently; AggiornamentoRecente then stays unset and
        // the update sentences are left out of the messages.
        try { f.AggiornamentoRecente = _mondo.UltimoAggiornamentoWindows(GiorniAggiornamento); }
        catch { }
        return f;
    }

    /// <summary>La scheda che fa lo schermo: un driver di scorta non lo fa.</summary>
    public static SchedaVideo? SchedaPrincipale(IEnumerable<SchedaVideo> schede)
    {
        // A null list and null entries both collapse to an empty list, so the method returns null
        // rather than throwing.
        var lista = schede?.Where(x => x != null).ToList() ?? [];
        // Prefers the first card on a manufacturer driver and falls back to the first card at all:
        // with [A on the fallback driver, B on its own driver] it picks B; with only A it picks A.
        return lista.FirstOrDefault(x => !x.DriverDiScorta) ?? lista.FirstOrDefault();
    }

    /// <summary>Legge i fatti e produce i segnali del guaio, in puro, a priori.</summary>
    public static DiagnosiVideo Valuta(FattiVideo f)
    {
        // True when some other card, compared by reference, has error code 0 and is not on the
        // fallback driver; a disabled card is then treated as switched off on purpose.
        bool AltraFunziona(SchedaVideo v) => f.Schede.Any(x => !ReferenceEquals(x, v) && x.CodiceErrore == 0 && !x.DriverDiScorta);
        var d = new DiagnosiVideo { Fatti = f, Letta = f.Letti };
        // An unread state returns at once with only the explanation: no signals, no gravity and no
        // cure are set.
        if (!f.Letti) { d.Spiegazione = Loc.T("Lo stato della scheda video non si è potuto leggere.", "The state of the graphics card couldn't be read."); return d; }

        var segnali = d.Segnali;
        var principale = SchedaPrincipale(f.Schede);
        // The manufacturer page comes from the main card only; with no cards it stays at the
        // DiagnosiVideo default.
        if (principale != null) d.SitoDriver = SitoDelProduttore(principale);

        // Each card yields at most one signal in this loop: either the disabled-card signal or an
        // error-code signal, never both.
        foreach (var v in f.Schede)
        {
            if (DispositiviAssenti.Spento(v.CodiceErrore))
            {
                // Spenta a mano dalla Gestione dispositivi: Windows usa il driver di base.
                // Se un'altra scheda funziona lo schermo lo tiene quella: la spenta è scelta sua.
                var altra = AltraFunziona(v);
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "scheda-disattivata", Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Loc.T("La scheda video {0} è disattivata", "The graphics card {0} is disabled", v.Nome),
                    Dettaglio = altra
                        ? Loc.T("È spenta in Gestione dispositivi; lo schermo lo tiene un'altra scheda col suo driver.", "It's turned off in Device Manager; another card with its own driver runs the screen.")
                        : Loc.T("È spenta in Gestione dispositivi: Windows usa il driver di base di Windows e va lento. La riparazione la riaccende; da “Cosa è cambiato” si può rispegnere.", "It's turned off in Device Manager: Windows uses the basic Windows display driver and is slow. The repair turns it back on; it can be turned off again from “What changed”."),
                    RisoltoDa = "video.ripara",
                    Scelta = altra ? Loc.T("è spenta apposta e un'altra scheda funziona", "it's turned off on purpose and another card works") : ""
                });
            }
            else if (v.CodiceErrore != 0)
            {
                // Only these two codes count as a driver fault that a restart can address; any
                // other nonzero code becomes driver-senza, whose text comes from
                // DottoreAudio.CodiceInParole and whose RisoltoDa names dispositivi instead of the
                // repair.
                var perDriver = v.CodiceErrore is 43 or 10; // 43 = Windows ha fermato la periferica, 10 = non si avvia
                segnali.Add(new SegnaleGuaio
                {
                    Codice = perDriver ? "driver-in-errore" : "driver-senza",
                    Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Loc.T("Il driver di {0} è in errore (codice {1})", "The driver of {0} is in error (code {1})", v.Nome, v.CodiceErrore),
                    Dettaglio = v.CodiceErrore == 43
                        ? Loc.T("Windows ha fermato la scheda video perché il driver ha segnalato problemi: succede spesso con lo schermo nero o a scatti. La riparazione riavvia il driver; se il codice torna, va reinstallato il driver del produttore.", "Windows stopped the graphics card because the driver reported problems: it often happens with a black or stuttering screen. The repair restarts the driver; if the code comes back, the manufacturer's driver must be reinstalled.")
                        : DottoreAudio.CodiceInParole(v.CodiceErrore),
                    RisoltoDa = perDriver ? "video.ripara" : "dispositivi|propria"
                });
                // Flags that the user must go to Device Manager; codes 43 and 10 do not set it
                // because the repair handles them.
                if (!perDriver) d.ServeGestioneDispositivi = true;
            }
        }
        // Fires only when every card is on the fallback driver; the Count check stops All from
        // being true on an empty list, which the nessuna-scheda signal covers instead.
        if (f.Schede.Count > 0 && f.Schede.All(v => v.DriverDiScorta))
        {
            segnali.Add(new SegnaleGuaio
            {
                Codice = "driver-di-scorta", Gravita = VerdettoDriver.GravitaDiScorta,
                Titolo = Loc.T("Windows sta usando il driver di base di Windows", "Windows is using the basic Windows display driver"),
                Dettaglio = f.AggiornamentoRecente is { } au
                    ? Loc.T("Il driver del produttore non è attivo e Windows usa il driver di base di Windows: schermo a bassa risoluzione, tutto lento, a volte nero. C'è stato un aggiornamento di Windows il {0}: è la causa più frequente. La soluzione è reinstallare il driver del produttore (pulsante “Driver del produttore”).", "The manufacturer's driver isn't active and Windows uses the basic Windows display driver: low resolution, everything slow, sometimes black. There was a Windows update on {0}: the most frequent cause. The fix is reinstalling the manufacturer's driver (“Manufacturer’s driver” button).", au.ToString(Loc.FormatoData("dd/MM"), Loc.CulturaDelleDate))
                    : Loc.T("Il driver del produttore non è attivo e Windows usa il driver di base di Windows: schermo a bassa risoluzione, tutto lento, a volte nero. La soluzione è reinstallare il driver del produttore (pulsante “Driver del produttore”).", "The manufacturer's driver isn't active and Windows uses the basic Windows display driver: low resolution, everything slow, sometimes black. The fix is reinstalling the manufacturer's driver (“Manufacturer’s driver” button)."),
                RisoltoDa = "dispositivi|propria"
            });
            d.ServeGestioneDispositivi = true;
        }
        // Any freeze in the window adds a signal pointing to "propria". The extra "started after
        // the update" sentence needs an update date, a last freeze and that freeze to be later: an
        // update on day 10 and a last freeze on day 12 add it, the reverse does not.
        if (f.RipristiniDriver > 0)
        {
            // With RipristiniPerDireGuaio at 3: one or two freezes give DaGuardare, three or more
            // give InDifficolta; exactly one freeze also switches the title to the singular
            // wording.
            var spesso = f.RipristiniDriver >= RipristiniPerDireGuaio;
            segnali.Add(new SegnaleGuaio
            {
                Codice = "driver-si-blocca", Gravita = spesso ? GravitaGuaio.InDifficolta : GravitaGuaio.DaGuardare,
                Titolo = f.RipristiniDriver == 1
                    ? Loc.T("Il driver video si è bloccato una volta negli ultimi {0} giorni", "The graphics driver froze once in the last {0} days", GiorniEventi)
                    : Loc.T("Il driver video si è bloccato {0} volte negli ultimi {1} giorni", "The graphics driver froze {0} times in the last {1} days", f.RipristiniDriver, GiorniEventi),
                Dettaglio = (f.UltimoRipristino != null ? Loc.T("L'ultima volta il {0}. ", "Last time on {0}. ", f.UltimoRipristino.Value.ToString(Loc.FormatoData("dd/MM HH:mm"), Loc.CulturaDelleDate)) : "")
                    + Loc.T("È lo schermo che diventa nero per un attimo e torna: Windows ha riavviato il driver da solo. Se capita spesso è il driver (da aggiornare o reinstallare) o la scheda che scalda.", "It's the screen going black for a moment and coming back: Windows restarted the driver on its own. If it happens often it's the driver (to update or reinstall) or the card overheating.")
                    + (f.AggiornamentoRecente is { } dopoAu && f.UltimoRipristino is not null && f.UltimoRipristino > dopoAu
                        ? " " + Loc.T("Ha cominciato dopo l'aggiornamento di Windows del {0}.", "It started after the Windows update of {0}.", dopoAu.ToString(Loc.FormatoData("dd/MM"), Loc.CulturaDelleDate))
                        : ""),
                RisoltoDa = "propria"
            });
        }
        // Checked on the main card only and skipped when it is on the fallback driver, which has
        // its own signal; the gravity passed to VerdettoDriver depends on whether any freeze was
        // counted.
        if (principale is not null && VerdettoDriver.Vecchio(principale.DataDriver, f.Oggi) && !principale.DriverDiScorta)
            segnali.Add(new SegnaleGuaio
            {
                Codice = "driver-vecchio", Gravita = VerdettoDriver.GravitaVecchio(f.RipristiniDriver > 0),
                Titolo = Loc.T("Il driver di {0} è del {1}", "The driver of {0} is from {1}", principale.Nome, principale.DataDriver!.Value.ToString(Loc.FormatoData("MM/yyyy"), Loc.CulturaDelleDate)),
                Dettaglio = Loc.T("Più di {0} anni: funziona, ma i driver video nuovi correggono blocchi e schermi neri. Si prende dal sito del produttore, non da Windows Update.", "More than {0} years old: it works, but new graphics drivers fix freezes and black screens. Get it from the manufacturer's site, not from Windows Update.", AnniDriverVecchio)
            });
        // An empty card list is only DaGuardare, since a virtual machine may report none.
        if (f.Schede.Count == 0)
            segnali.Add(new SegnaleGuaio
            {
                Codice = "nessuna-scheda", Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("Nessuna scheda video letta", "No graphics card read"),
                Dettaglio = Loc.T("Windows non riporta schede video: su una macchina virtuale può capitare; su un computer vero probabilmente è un problema di driver: controlla in Gestione dispositivi.", "Windows reports no graphics card: on a virtual machine it can happen; on a real computer it's probably a driver problem: check in Device Manager.")
            });

        // The overall gravity comes from the signals alone; with no signals it is whatever
        // DiagnosiGuaio.Peggiore returns for an empty list.
        d.Gravita = DiagnosiGuaio.Peggiore(segnali);
        if (d.InDifficolta)
        {
            // The repair is offered only for a driver in error or for a disabled card whose Scelta
            // is empty, meaning no other card was found working; a card switched off on purpose,
            // driver-senza and the fallback driver get no cure here.
            if (d.Ha("driver-in-errore") || segnali.Any(x => x.Codice == "scheda-disattivata" && x.Scelta.Length == 0))
            {
                d.CuraConsigliata = "video.ripara";
                d.EtichettaCura = Loc.T("Riavvia il driver video", "Restart the graphics driver");
            }
            // Driver di scorta o assente: nessuna cura qui, si indica il passo (pulsante "Driver del produttore").
        }
        // The explanation is built last because it reads the gravity, the signals and the cure
        // just chosen.
        d.Spiegazione = Spiega(d);
        return d;
    }

    /// <summary>Una frase che descrive la cura davvero adatta al guaio.</summary>
    private static string Spiega(DiagnosiVideo d)
    {
        var f = d.Fatti;
        if (d.Gravita == GravitaGuaio.OK)
        {
            // Reached with at least one card only if Peggiore ranks the nessuna-scheda signal
            // above OK; the sentence describes the first card in the list, not the main one chosen
            // by SchedaPrincipale.
            var v = f.Schede.First();
            return Loc.T("La scheda video è OK: {0}, driver {1}{2}, nessun blocco del driver negli ultimi {3} giorni.", "The graphics card is OK: {0}, driver {1}{2}, no driver freeze in the last {3} days.",
                v.Nome, v.VersioneDriver, v.DataDriver is { } dd ? " " + Loc.T("del", "of") + " " + dd.ToString(Loc.FormatoData("MM/yyyy"), Loc.CulturaDelleDate) : "", GiorniEventi);
        }
        // Built as a verdict line, then one line on what to do, then a closing line, joined with
        // spaces.
        var pezzi = new List<string>
        {
            d.InDifficolta ? Loc.T("La scheda video è da sistemare.", "The graphics card needs fixing.") : Loc.T("La scheda video funziona, ma c'è qualcosa da controllare.", "The graphics card works, but there is something to check.")
        };
        // A missing manufacturer driver takes precedence over the repair sentence, so a diagnosis
        // that has driver-senza and also recommends a restart still tells the user to get the
        // manufacturer driver.
        if (d.Ha("driver-di-scorta") || d.Ha("driver-senza"))
            pezzi.Add(Loc.T("Qui serve il driver del produttore: BraleTra non lo scarica e non lo installa, ma apre il sito giusto e Gestione dispositivi.", "Here the manufacturer's driver is needed: BraleTra doesn't download or install it for you, but opens the right site and Device Manager."));
        else if (d.CuraConsigliata.Length > 0)
            pezzi.Add(Loc.T("La riparazione riavvia il driver video (lo schermo diventa nero un secondo e torna, come con Win+Ctrl+Maiusc+B) e rilegge. Se il problema si ripresenta, la soluzione è il driver del produttore.", "The repair restarts the graphics driver (the screen goes black for a second and comes back, like Win+Ctrl+Shift+B) and checks again. If the problem comes back, the fix is the manufacturer's driver."));
        else
            pezzi.Add(Loc.T("Non serve riparare adesso.", "No need to repair now."));
        // Added to every non-OK explanation, whatever the signals.
        pezzi.Add(Loc.T("BraleTra non può vedere uno schermo che resta nero: qui mostra le tracce che lascia in Windows.", "BraleTra can't see a screen that stays black: here it shows the traces it leaves in Windows."));
        return string.Join(" ", pezzi);
    }

    /// <summary>Pagina del produttore per scegliere il driver; vuota se il produttore non si riconosce.</summary>
    public static string SitoDelProduttore(SchedaVideo v)
    {
        // Name and producer are matched together, lower-cased with the invariant culture so the
        // result does not depend on the machine's language.
        var s = (v.Nome + " " + v.Produttore).ToLowerInvariant();
        // Keyword groups are tested in order and the first match wins, so a string matching two
        // groups gets the earlier page.
        if (s.Contains("nvidia") || s.Contains("geforce") || s.Contains("quadro")) return "https://www.nvidia.com/Download/index.aspx";
        if (s.Contains("amd") || s.Contains("radeon")) return "https://www.amd.com/en/support";
        if (s.Contains("intel")) return "https://www.intel.com/content/www/us/en/download-center/home.html";
        // Empty when no group matches; callers must test for the empty string, not for null.
        return "";
    }

    /// <summary>
    /// Riaccende le schede video spente (se nessun'altra funziona) e riavvia il driver di
    /// quelle in errore (codice 43 o 10) o, se il driver si è bloccato di recente, di quelle
    /// in funzione; poi rilegge.
    /// </summary>
    public EsitoRiparazioneGuaio Ripara(Action<string>? avanzamento = null)
    {
        // Errors thrown by the progress callback are swallowed so a broken progress display cannot
        // stop a repair halfway.
        void Passo(string t) { try { avanzamento?.Invoke(t); } catch { } }
        var e = new EsitoRiparazioneGuaio();
        // The repair acts on a fresh diagnosis rather than on one the caller may already hold, so
        // the card list and codes are current.
        var prima = Rileva();
        var segnati = new List<VoceCura>();
        // Restart targets need a device Id and a manufacturer driver, plus either code 43 or 10,
        // or code 0 while a driver-si-blocca signal exists. Example: card A with code 43 and card
        // B with code 0 after two freezes are both restarted; without freezes B would be left
        // alone.
        var daRiaccendere = prima.Fatti.Schede.Where(v => v.Id.Length > 0 && !v.DriverDiScorta
            && (v.CodiceErrore is 43 or 10 || (v.CodiceErrore == 0 && prima.Ha("driver-si-blocca")))).ToList();
        var unaLavora = prima.Fatti.Schede.Any(x => x.CodiceErrore == 0 && !x.DriverDiScorta);
        // Disabled cards are re-enabled only when no card is both error-free and on a manufacturer
        // driver.
        var daRiabilitare = prima.Fatti.Schede.Where(v => v.Id.Length > 0 && DispositiviAssenti.Spento(v.CodiceErrore) && !unaLavora).ToList();
        // Nothing to do still counts as success; the text separates a missing manufacturer driver,
        // which pnputil cannot supply, from a system with no problem.
        if (daRiaccendere.Count == 0 && daRiabilitare.Count == 0)
        {
            e.Riuscita = true;
            e.Testo = prima.Ha("driver-di-scorta") || prima.Ha("driver-senza")
                ? Loc.T("Niente da riavviare: qui manca il driver del produttore, e quello non si ripara da qui. Usa il pulsante “Driver del produttore”.", "Nothing to restart: the manufacturer's driver is missing here, and that isn't repaired from here. Use the “Manufacturer’s driver” button.")
                : Loc.T("Nessuna scheda video con problemi: niente da riparare.", "No graphics card with problems: nothing to repair.");
            return Finisci(e);
        }
        // Re-enabling runs before the restarts, and each card's step is recorded on its own.
        foreach (var v in daRiabilitare)
        {
            Passo(Loc.T("Riaccensione della scheda video {0}…", "Turning the graphics card {0} back on…", v.Nome));
            var r = _mondo.Pnputil("/enable-device", v.Id);
            Segna(e, r.Ok, r.Ok ? Loc.T("scheda {0} riaccesa", "card {0} turned back on", v.Nome) : Loc.T("scheda {0} non riaccesa ({1})", "card {0} not turned back on ({1})", v.Nome, r.Motivo("dottore-video", "scheda non riaccesa")));
            // A failed re-enable is recorded as a failed step and gets no registry entry, so there
            // is nothing to undo for it.
            if (!r.Ok) continue;
            try
            {
                // The entry stores the device Id and name under "id" and "nome" with the
                // RipristinoScheda key; Annulla reads exactly these to turn the card off again. A
                // registry error is logged and does not fail the repair, but that card then has no
                // undo.
                var voce = _registro?.Registra(new VoceCura { Chiave = "video.ripara", Cosa = Loc.T("Video: scheda {0} riaccesa (era disattivata in Gestione dispositivi)", "Video: card {0} turned back on (it was disabled in Device Manager)", v.Nome), Ripristino = RipristinoScheda, Dati = new() { ["id"] = v.Id, ["nome"] = v.Nome }, Riuscita = true });
                if (voce is not null) segnati.Add(voce);
            }
            catch (Exception ex) { Log.Warn("dottore-video", "registro: " + ex.Message); }
        }
        // Restarts are not written to the registry, so they never show up as something to undo.
        foreach (var v in daRiaccendere)
        {
            Passo(Loc.T("Riavvio del driver di {0} (lo schermo può diventare nero un secondo)…", "Restarting the driver of {0} (the screen may go black for a second)…", v.Nome));
            var r = _mondo.Pnputil("/restart-device", v.Id);
            Segna(e, r.Ok, r.Ok ? Loc.T("driver di {0} riavviato", "driver of {0} restarted", v.Nome) : Loc.T("driver di {0} non riavviato ({1})", "driver of {0} not restarted ({1})", v.Nome, r.Motivo("dottore-video", "driver di non riavviato")));
        }
        // The pause lets the devices settle before the second Rileva judges them;
        // ResettaDriverGrafico uses the same wait.
        _mondo.Aspetta(4000);
        Passo(Loc.T("Nuova lettura della scheda video…", "Reading the graphics card again…"));
        var dopo = Rileva();
        // Any card with a nonzero code after the re-read counts as still failing, whether or not
        // this repair touched it.
        var ancoraMale = dopo.Fatti.Schede.Any(v => v.CodiceErrore != 0);
        // Success needs both conditions: every pnputil step succeeded and no card is left with an
        // error code.
        e.Riuscita = e.PassiNonRiusciti.Count == 0 && !ancoraMale;
        // Only the last registered re-enable is exposed as the outcome's entry, even when several
        // cards were re-enabled.
        e.Voce = segnati.LastOrDefault();
        var righe = new List<string>();
        if (e.PassiFatti.Count > 0) righe.Add(Loc.T("Fatto: {0}.", "Done: {0}.", ElencoDiFrasi.Unisci(e.PassiFatti)));
        if (e.PassiNonRiusciti.Count > 0) righe.Add(Loc.T("Non riuscito: {0}.", "Failed: {0}.", ElencoDiFrasi.Unisci(e.PassiNonRiusciti)));
        righe.Add(ancoraMale ? Loc.T("Riletto: il driver è ancora in errore. Riavviarlo non è bastato: va reinstallato quello del produttore (pulsante “Driver del produttore”), oppure controlla in Gestione dispositivi.", "Checked again: the driver is still in error. Restarting it wasn't enough: the manufacturer's driver must be reinstalled (“Manufacturer’s driver” button), or check it in Device Manager.")
                             : prima.Ha("driver-si-blocca") ? Loc.T("Riletto: driver in funzione. I blocchi passati restano nel Registro eventi di Windows: se ne ricapita uno, la soluzione è il driver del produttore.", "Checked again: driver running. Past freezes stay in the Windows Event Log: if another happens, the fix is the manufacturer's driver.")
                             : Loc.T("Riletto: driver in funzione.", "Checked again: driver running."));
        // The undo hint appears only when a registry entry exists, that is after at least one
        // recorded re-enable.
        if (e.Voce is not null) righe.Add(Loc.T("Da “Cosa è cambiato” si può annullare.", "It can be undone from “What changed”."));
        e.Testo = string.Join(" ", righe);
        // Every entry written in this run gets the same final text as its outcome.
        foreach (var x in segnati) x.Esito = e.Testo;
        return Finisci(e);
    }

    /// <summary>
    /// Reinizializza la scheda video senza riavviare il PC, come il Win+Ctrl+Maiusc+B.
    /// Lo schermo lampeggia un attimo (pnputil /restart-device), i programmi restano aperti.
    /// Tocca tutte le schede col driver del produttore, poi rilegge.
    /// </summary>
    public EsitoRiparazioneGuaio ResettaDriverGrafico(Action<string>? avanzamento = null)
    {
        // Same guard as in Ripara: a failing progress callback is ignored.
        void Passo(string t) { try { avanzamento?.Invoke(t); } catch { } }
        var e = new EsitoRiparazioneGuaio();
        var prima = Rileva();
        // Unlike Ripara, every card with an Id and a manufacturer driver is restarted, whatever
        // its error code or freeze count; disabled cards are not re-enabled here.
        var schede = prima.Fatti.Schede.Where(v => v.Id.Length > 0 && !v.DriverDiScorta).ToList();
        if (schede.Count == 0)
        {
            // An empty target list is reported as a failure here, while Ripara treats nothing to
            // do as success; the text separates the fallback-driver case from a system with no
            // cards.
            e.Riuscita = false;
            e.Testo = prima.Fatti.Schede.Count > 0
                ? Loc.T("Qui c'è solo il driver di base di Windows: non c'è niente del produttore da reinizializzare. Serve il driver del produttore (pulsante “Driver del produttore”).", "Here there is only the basic Windows display driver: there is nothing from the manufacturer to reinitialize. The manufacturer's driver is needed (“Manufacturer’s driver” button).")
                : Loc.T("Nessuna scheda video da reinizializzare.", "No graphics card to reinitialize.");
            return Finisci(e);
        }
        // Each card is restarted independently: a failure is recorded and the loop goes on to the
        // next card.
        foreach (var v in schede)
        {
            Passo(Loc.T("Reinizializzazione della scheda video {0} (lo schermo può diventare nero un secondo)…", "Reinitializing the graphics card {0} (the screen may go black for a second)…", v.Nome));
            var r = _mondo.Pnputil("/restart-device", v.Id);
            Segna(e, r.Ok, r.Ok ? Loc.T("{0} reinizializzata", "{0} reinitialized", v.Nome) : Loc.T("{0} non reinizializzata ({1})", "{0} not reinitialized ({1})", v.Nome, r.Motivo("dottore-video", "scheda non reinizializzata")));
        }
        _mondo.Aspetta(4000);
        Passo(Loc.T("Nuova lettura della scheda video…", "Reading the graphics card again…"));
        // Only the re-read's error codes are used; nothing is registered, so this reset offers no
        // undo.
        var ancoraMale = Rileva().Fatti.Schede.Any(v => v.CodiceErrore != 0);
        e.Riuscita = e.PassiNonRiusciti.Count == 0 && !ancoraMale;
        var righe = new List<string>();
        if (e.PassiFatti.Count > 0) righe.Add(Loc.T("Fatto: {0} (lo schermo ha lampeggiato un attimo).", "Done: {0} (the screen flickered for a moment).", ElencoDiFrasi.Unisci(e.PassiFatti)));
        if (e.PassiNonRiusciti.Count > 0) righe.Add(Loc.T("Non riuscito: {0}.", "Failed: {0}.", ElencoDiFrasi.Unisci(e.PassiNonRiusciti)));
        righe.Add(ancoraMale ? Loc.T("Riletto: il driver è ancora in errore. Reinizializzarlo non è bastato: va reinstallato quello del produttore, oppure controlla in Gestione dispositivi.", "Checked again: the driver is still in error. Reinitializing it wasn't enough: the manufacturer's driver must be reinstalled, or check it in Device Manager.")
                             : Loc.T("I programmi sono rimasti aperti. Se il disturbo grafico resta, la soluzione è aggiornare il driver dal sito del produttore.", "Your programs stayed open. If the graphics glitch remains, the fix is updating the driver from the manufacturer's site."));
        e.Testo = string.Join(" ", righe);
        return Finisci(e);
    }

    /// <summary>
    /// Sorts a step's sentence into done or failed; these two lists drive both Riuscita and the
    /// final text of each repair.
    /// </summary>
    private static void Segna(EsitoRiparazioneGuaio e, bool ok, string cosa)
    { if (ok) e.PassiFatti.Add(cosa); else e.PassiNonRiusciti.Add(cosa); }

    /// <summary>
    /// Undo handler stored in cure.Annullatori by the constructor; it rejects entries meant for
    /// other handlers.
    /// </summary>
    public EsitoCura Annulla(VoceCura voce)
    {
        // Refused when the entry is missing, not undoable, or written for another restore key;
        // Rifiutata separates this case from a failed attempt.
        if (voce is null || !voce.Annullabile || voce.Ripristino != RipristinoScheda)
            return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
        // A missing "id" becomes the empty string; the name falls back to the Id so the messages
        // still name something.
        var id = voce.Dati.TryGetValue("id", out var valoreId) ? valoreId : "";
        var nome = voce.Dati.TryGetValue("nome", out var valoreNome) ? valoreNome : id;
        // The switch-off is delegated to AnnullaDelDispositivo.Rispegni. It gets callbacks to read
        // the card's current error code (looked up by Id ignoring case, null when the card is
        // gone), run pnputil /disable-device, wait, and mark the entry undone in the registry,
        // plus the success and failure texts.
        return AnnullaDelDispositivo.Rispegni(nome,
            () => _mondo.Schede().FirstOrDefault(v => string.Equals(v.Id, id, StringComparison.OrdinalIgnoreCase))?.CodiceErrore,
            () => _mondo.Pnputil("/disable-device", id),
            ms => _mondo.Aspetta(ms),
            () => _registro?.SegnaAnnullata(voce.Id),
            Loc.T("Scheda video {0} rispenta, com'era prima.", "Graphics card {0} turned off again, as it was before.", nome),
            r => Loc.T("La scheda video {0} non si è potuta rispegnere ({1}).", "The graphics card {0} couldn't be turned off again ({1}).", nome, r.Motivo("dottore-video", "La scheda video non si è potuta rispegnere")));
    }

    /// <summary>
    /// Single exit for both repairs: records the outcome as UltimaRiparazione and logs the text of
    /// any failed outcome as a warning.
    /// </summary>
    private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
    {
        UltimaRiparazione = e;
        if (!e.Riuscita) Log.Warn("dottore-video", e.Testo);
        return e;
    }
}
