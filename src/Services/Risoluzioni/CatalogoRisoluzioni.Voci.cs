/*
 * Builds, as a lazy sequence, the catalogue of every remedy the program can offer. Each remedy is
 * a Risoluzione descriptor: a key, a mode, time and undo flags, bilingual texts from Loc.T, and
 * delegates. The delegates are Esegui, or EseguiLungo which takes a parameter av, to do the work,
 * and Rilettura to turn the returned boolean into an EsitoRisoluzione. Esegue entries mostly hand
 * the work to one injected object and reread that same object's last-result property, so a reread
 * is only meaningful after its own run. ApreWindows entries launch a Windows screen, and Porta
 * entries only name a page type to navigate to. State carried from a run to its reread lives
 * either in instance fields or in locals captured by the lambdas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;
using BraleTra.Views;

namespace BraleTra.Services.Risoluzioni
{
    public sealed partial class CatalogoRisoluzioni
    {
        /// <summary>
        /// Iterator method: nothing in the body runs until a caller enumerates it, and each
        /// enumeration starts again from the top. So every pass creates new Risoluzione objects and
        /// new captured locals (rilettaDiWindows, discoNonSano, ultimoSalvataggio). Fields such as
        /// _ultimaIntegrita, _ultimoRiattivaWu, _riavvioPerAggiornamenti and _riavvioProgrammato
        /// belong to the instance and are shared by all passes. The delegates read the injected
        /// objects only when they are invoked, not when the entry is built. Derived caps use an int
        /// cast, which truncates: a search ceiling of 5.5 minutes gives 2 + 5 = 7 for the simple
        /// repair and 4 + 5 = 9 for the deep one.
        /// </summary>
        private IEnumerable<Risoluzione> Costruisci()
        {
            // ----------------------------------------------------------------- VIDEO
            yield return new Risoluzione
            {
                Chiave     = "video.reset",
                Modo       = ModoRisoluzione.Esegue,
                MinutiMassimi      = 1,
                Reversibile        = false,
                SicuraInAutomatico = false,
                InvitoDopo         = false,
                Etichetta  = Loc.T("Reinizializza", "Reinitialize"),
                Titolo     = Loc.T("Reset del driver grafico", "Graphics driver reset"),
                Domanda    = Loc.T("Reinizializzare la scheda video?", "Reinitialize the graphics card?"),
                Pulsante   = Loc.T("Reinizializza", "Reinitialize"),
                Durata     = Loc.T("pochi secondi", "a few seconds"),
                Conferma   = Loc.T(
                    "La scheda video viene reinizializzata, come premendo Win+Ctrl+Maiusc+B: lo schermo diventa nero per un attimo e torna, e può suonare un segnale. I programmi aperti restano aperti e nessuna impostazione viene cambiata. Utile per un disturbo grafico momentaneo (artefatti, un secondo schermo rimasto nero). Pochi secondi.",
                    "The graphics card is reinitialized, as if pressing Win+Ctrl+Shift+B: the screen goes black for a moment and comes back, and a sound may play. Open programs stay open and no setting is changed. Useful for a momentary graphics glitch (artifacts, a second screen gone black). A few seconds."),
                // I driver video non hanno parametri da impostare: si reinizializzano soltanto.
                EseguiLungo= av => _dottoreVideo.ResettaDriverGrafico(av).Riuscita,
                Rilettura  = ok => RilettaDalDottore(ok, _dottoreVideo.UltimaRiparazione,
                               Loc.T("La scheda video non si è potuta reinizializzare.", "The graphics card couldn't be reinitialized.")),
            };

            // ----------------------------------------------------------------- ANTIVIRUS
            yield return new Risoluzione
            {
                Chiave          = "antivirus.scansiona",
                Modo            = ModoRisoluzione.Esegue,
                // Una scansione rapida non supera il quarto d'ora quasi mai; venti minuti coprono
                // anche un computer lento.
                MinutiMassimi   = 20,
                // Avvia solo la scansione: non cambia niente nel computer, e se trova qualcosa lo
                // mette in quarantena da solo, senza chiedere nulla a chi legge.
                Reversibile     = false,
                SicuraInAutomatico = false,
                InvitoDopo      = false,
                Etichetta       = Loc.T("Scansiona", "Scan"),
                Titolo          = Loc.T("Scansione antivirus di Windows", "Windows antivirus scan"),
                Domanda         = Loc.T("Fare una scansione rapida con Microsoft Defender?", "Run a quick scan with Microsoft Defender?"),
                Pulsante        = Loc.T("Avvia la scansione", "Start the scan"),
                Durata          = Loc.T("da uno a venti minuti", "one to twenty minutes"),
                Conferma        = Loc.T(
                    "Microsoft Defender fa una scansione rapida delle aree dove i virus si annidano più spesso. Non cambia nessuna impostazione; se trova qualcosa lo mette in quarantena da solo. Intanto il computer si può usare; può durare da uno a venti minuti.",
                    "Microsoft Defender runs a quick scan of the areas where viruses hide most often. It changes no settings; if it finds something it quarantines it on its own. You can keep using the computer; it can take one to twenty minutes."),
                EseguiLungo     = av => _dottoreAntivirus.ScansionaOra(av).Riuscita,
                Rilettura       = ok => RilettaDalDottore(ok, _dottoreAntivirus.UltimaScansione,
                                       Loc.T("La scansione non si è potuta fare.", "The scan couldn't be run.")),
            };
            // Entry in ApreWindows mode: it sets only texts and Esegui, with no time cap, no undo
            // flags and no long run. Apri.SchermataDiWindows returns a string, and an empty string
            // is counted as opened. Because of ||, the general windowsdefender: address is
            // launched only when the first attempt returned a non-empty string, so there are at
            // most two launches and the first success ends the chain. The reread reports Avviata
            // rather than Riuscita. Every opened screen in this catalogue does the same, except
            // the restart cancellation near the end.
            yield return new Risoluzione
            {
                Chiave         = "antivirus.apri",
                Modo           = ModoRisoluzione.ApreWindows,
                Etichetta      = Loc.T("Apri la Sicurezza di Windows", "Open Windows Security"),
                Titolo         = Loc.T("Sicurezza di Windows", "Windows Security"),
                Domanda        = Loc.T("Aprire la Sicurezza di Windows?", "Open Windows Security?"),
                Pulsante       = Loc.T("Apri", "Open"),
                // Prima la scheda giusta: le "Minacce rilevate". Se Windows non risponde, la
                // finestra madre.
                Esegui         = () => Apri.SchermataDiWindows("windowsdefender://threat").Length == 0
                                    || Apri.SchermataDiWindows("windowsdefender:").Length == 0,
                Rilettura      = ok => new EsitoRisoluzione
                {
                    Stato = ok ? StatoEsito.Avviata : StatoEsito.NonRiuscita,
                    Testo = ok
                        ? Loc.T("Si è aperta la Sicurezza di Windows, alla protezione da virus e minacce.", "Windows Security opened, at virus & threat protection.")
                        : Loc.T("La Sicurezza di Windows non si è aperta. La trovi dal menu Start, cercando “Sicurezza di Windows”.", "Windows Security didn't open. Find it from the Start menu by searching “Windows Security”."),
                },
            };

            // ----------------------------------------------------------------- PRESTAZIONI
            // Un solo pulsante: crea il rapporto dei "valori di adesso" e apre anche il Report
            // prestazioni di Windows, con la misura nel tempo.
            yield return new Risoluzione
            {
                Chiave      = "prestazioni.rapporto",
                Modo        = ModoRisoluzione.Esegue,
                MinutiMassimi      = 2,
                // Un report appena fatto non ingombra: è qualcosa da aprire e chiudere.
                Reversibile        = false,
                SicuraInAutomatico = false,
                InvitoDopo         = false,
                Etichetta   = Loc.T("Crea il report", "Create the report"),
                Titolo      = Loc.T("Report salute e prestazioni", "Health and performance report"),
                Domanda     = Loc.T("Creare il report delle prestazioni?", "Create the performance report?"),
                Pulsante    = Loc.T("Crea il report", "Create the report"),
                Durata      = Loc.T("circa un minuto", "about a minute"),
                Conferma    = Loc.T(
                    "Windows apre il Report prestazioni (perfmon /report), che misura il computer per circa un minuto e mostra il quadro completo; intanto BraleTra mostra un riassunto leggibile dei valori di adesso. Non cambia niente. Può chiedere l'autorizzazione di amministratore.",
                    "Windows opens the Performance Report (perfmon /report), which measures the computer for about a minute and shows the full picture; meanwhile BraleTra shows a readable summary of current values. Nothing is changed. It may ask for administrator permission."),
                EseguiLungo = av => _dottorePrestazioni.CreaRapporto(av).Riuscita,
                Rilettura   = ok => RilettaDalDottore(ok, _dottorePrestazioni.UltimoRapporto,
                                    Loc.T("Il report non si è potuto creare.", "The report couldn't be created.")),
            };
            // Lo strumento di Windows da solo. Legge soltanto: la conferma è aprirlo.
            yield return new Risoluzione
            {
                Chiave         = "prestazioni.strumento",
                Modo           = ModoRisoluzione.ApreWindows,
                Etichetta      = Loc.T("Apri lo strumento di Windows", "Open the Windows tool"),
                Titolo         = Loc.T("Report prestazioni di Windows", "Windows performance report"),
                Domanda        = Loc.T("Aprire il Report prestazioni di Windows?", "Open the Windows performance report?"),
                Pulsante       = Loc.T("Apri lo strumento", "Open the tool"),
                Esegui      = () => _dottorePrestazioni != null
                                    && new MondoPrestazioniVero().ApriRapportoWindows().Aperto,
                Rilettura   = ok => new EsitoRisoluzione
                {
                    Stato = ok ? StatoEsito.Avviata : StatoEsito.NonRiuscita,
                    Testo = ok ? Loc.T("Si è aperto il Report prestazioni di Windows: misura il computer per circa un minuto.", "The Windows performance report opened: it measures the computer for about a minute.")
                               : Loc.T("Il Report prestazioni di Windows non si è aperto: di solito serve l'autorizzazione di amministratore.", "The Windows performance report didn't open: administrator permission is usually needed."),
                },
            };

            // ----------------------------------------------------------------- AGGIORNAMENTI
            // Due strade — la riparazione e lo strumento di Windows — e il rimedio più spinto:
            // la riparazione profonda, che riporta Windows Update allo stato del servizio
            // installato (servizi riavviati, code e identità azzerate, proxy predefinito) dopo
            // aver messo da parte le impostazioni toccate.
            yield return new Risoluzione
            {
                Chiave          = "windows-update.ripristina",
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 2 + (int)BraleTra.Services.Risoluzioni.DottoreWindowsUpdate.TettoDellaRicerca.TotalMinutes,
                SicuraInAutomatico = true,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Riparazione di Windows Update", "Windows Update repair"),
                Domanda         = Loc.T("Riparare Windows Update?", "Repair Windows Update?"),
                Pulsante        = Loc.T("Ripara Windows Update", "Repair Windows Update"),
                Conferma        = Loc.T(
                    "Windows Update e il trasferimento in background vengono fermati; la cache degli aggiornamenti viene messa da parte con la data nel nome, non cancellata (anche la cartella dei cataloghi, se non è in uso); poi i servizi ripartono e BraleTra fa una ricerca di aggiornamenti di prova (non installa niente) per vedere se Windows Update adesso risponde. Nessun file personale viene toccato. Si annulla da “Cosa è cambiato”: le cartelle di prima tornano al loro posto. Da uno a sette minuti.",
                    "Windows Update and the background transfer are stopped; the update cache is set aside with the date in its name, not deleted (the catalog folder too, if it isn't in use); then the services start again and BraleTra runs a test search for updates (it installs nothing) to see whether Windows Update responds now. No personal files are touched. You can undo it from “What changed”: the previous folders go back in place. One to seven minutes."),
                EseguiLungo     = av => _dottoreWu.Ripara(av).Riuscita,
                // La messa da parte tocca la cartella Windows, che sta sul drive di sistema.
                ScriveMoltoSulDisco = true,
                Rilettura       = riuscita =>
                {
                    // Reread for the simple Windows Update repair. It reads
                    // _dottoreWu.UltimaRiparazione when Rilettura is invoked, not when the entry
                    // is built, so it sees whatever the latest call on that object left there.
                    // windows-update.profondo reads the same property. The parameter riuscita is
                    // the value EseguiLungo returned from Ripara(av).Riuscita. The result object
                    // itself may be null, and the next line guards against that before any field
                    // is touched.
                    var esito = _dottoreWu.UltimaRiparazione;
                    // With a null result, the ?. and ?? operators turn testo into an empty string
                    // instead of throwing. Its length is tested at the end to choose between the
                    // repair's own explanation and the fixed failure message.
                    string testo = esito?.Testo ?? "";
                    // "Riparata" soltanto se anche la riparazione dice di aver funzionato, non
                    // solo perché la funzione non ha lanciato.
                    if (riuscita && esito != null && esito.Riuscita)
                        return new EsitoRisoluzione { Stato = StatoEsito.Riuscita, Testo = testo };
                    // Reached when any of the three conditions fails. If riuscita is true but
                    // esito.Riuscita is false and its text is "X", the outcome is NonRiuscita with
                    // "X". If riuscita is false and esito is null, testo is empty, so the fixed
                    // message saying the folders were left as they were is shown. Whenever the
                    // result has at least one character of text, that text always wins over the
                    // fixed message, so a detailed reason coming from the repair reaches the
                    // reader unchanged.
                    return new EsitoRisoluzione { Stato = StatoEsito.NonRiuscita,
                        Testo = testo.Length > 0 ? testo
                            : Loc.T("Riparazione non riuscita: le cartelle sono state lasciate com'erano.", "Repair failed: the folders were left as they were.") };
                }
            };
            // La riparazione profonda: Windows Update riportato come appena installato (servizi
            // riavviati, code e identità azzerate, proxy predefinito), dopo aver messo da parte
            // le impostazioni toccate. Più spinta della precedente: ha la sua scheda.
            yield return new Risoluzione
            {
                Chiave          = "windows-update.profondo",
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 4 + (int)BraleTra.Services.Risoluzioni.DottoreWindowsUpdate.TettoDellaRicerca.TotalMinutes,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Ripristino profondo di Windows Update", "Deep Windows Update reset"),
                Domanda         = Loc.T("Ripristinare Windows Update a fondo?", "Reset Windows Update in depth?"),
                Pulsante        = Loc.T("Ripristina a fondo", "Reset in depth"),
                Conferma        = Loc.T(
                    "Windows Update viene riportato come appena installato: prima viene salvata una copia delle impostazioni che verranno toccate (senza la copia non si procede), poi i servizi degli aggiornamenti vengono fermati, le cartelle e le code degli aggiornamenti vengono messe da parte (non cancellate), l'identità di questo computer presso Windows Update viene azzerata, il proxy di sistema torna all'impostazione predefinita e i servizi ripartono; alla fine una ricerca di aggiornamenti di prova dice se Windows Update adesso risponde. Nessun file personale viene toccato. Tutto si annulla da “Cosa è cambiato”.",
                    "Windows Update is brought back to a freshly installed state: first a copy of the settings that will be touched is saved (without the copy nothing starts), then the update services are stopped, the update folders and queues are set aside (not deleted), this computer's identity with Windows Update is reset, the system proxy goes back to its default and the services start again; at the end a test search for updates tells whether Windows Update responds now. No personal files are touched. You can undo everything from “What changed”."),
                EseguiLungo     = av => _dottoreWu.RiparaProfondo(av).Riuscita,
                // Mette da parte nella cartella Windows, come la riparazione semplice.
                ScriveMoltoSulDisco = true,
                Rilettura       = riuscita =>
                {
                    // Same reading as the simple repair: RiparaProfondo and Ripara are both
                    // followed by a read of _dottoreWu.UltimaRiparazione. Whichever of the two ran
                    // last decides what this reread sees. The deep entry differs from the simple
                    // one in its cap (4 instead of 2 plus the truncated search ceiling) and in not
                    // being marked SicuraInAutomatico. The result object may be null if nothing
                    // has been recorded yet.
                    var esito = _dottoreWu.UltimaRiparazione;
                    // A null result yields an empty testo, which below selects the fixed failure
                    // message. A non-empty testo is passed through as it is, in both the success
                    // and the failure branch.
                    string testo = esito?.Testo ?? "";
                    // La funzione può non aver rifiutato ma Windows Update potrebbe non essere
                    // ripartito, e allora "riparata" sarebbe falso: si legge anche il resto.
                    if (riuscita && esito != null && esito.Riuscita)
                        return new EsitoRisoluzione { Stato = StatoEsito.Riuscita, Testo = testo };
                    // Failure branch for the deep reset. It is reached when riuscita is false,
                    // when there is no result, or when the result itself reports failure. Example:
                    // RiparaProfondo returned true, but the result object says Riuscita false with
                    // the text "service didn't start"; the state is NonRiuscita and that text is
                    // shown. The fixed message about untouched folders appears only when the
                    // result's text is empty or there is no result.
                    return new EsitoRisoluzione { Stato = StatoEsito.NonRiuscita,
                        Testo = testo.Length > 0 ? testo
                            : Loc.T("Riparazione non riuscita: le cartelle sono state lasciate com'erano.", "Repair failed: the folders were left as they were.") };
                }
            };
            // Opens the Windows troubleshooter through a static call on DottoreWindowsUpdate, so
            // it does not use the _dottoreWu instance. The returned string is again read as
            // success when empty. On success, the text is not a fixed Loc.T string:
            // CosaApreLoStrumento() is called at reread time, so it describes what was actually
            // launched. On failure, a fixed text points to the Settings path.
            yield return new Risoluzione
            {
                Chiave         = "windows-update.strumento",
                Modo           = ModoRisoluzione.ApreWindows,
                Etichetta      = Loc.T("Strumento di Windows", "Windows tool"),
                Titolo         = Loc.T("Strumento di risoluzione dei problemi di Windows Update", "Windows Update troubleshooter"),
                Domanda        = Loc.T("Aprire lo strumento di Windows per gli aggiornamenti?", "Open the Windows update troubleshooter?"),
                Pulsante       = Loc.T("Apri lo strumento", "Open the troubleshooter"),
                Esegui         = () => DottoreWindowsUpdate.ApriStrumentoDiWindows().Length == 0,
                Rilettura      = riuscita => new EsitoRisoluzione
                {
                    Stato = riuscita ? StatoEsito.Avviata : StatoEsito.NonRiuscita,
                    Testo = riuscita ? DottoreWindowsUpdate.CosaApreLoStrumento()
                          : Loc.T("Lo strumento di Windows non si è aperto. Si trova in Impostazioni di Windows → Sistema → Risoluzione problemi.", "The Windows tool didn't open. It's in Windows Settings → System → Troubleshoot."),
                },
            };
            // La riattivazione dei servizi degli aggiornamenti disattivati: si lancia e la si
            // rilegge subito.
            yield return new Risoluzione
            {
                Chiave     = "windows-update.riattiva",
                Reversibile = true,
                Modo       = ModoRisoluzione.Esegue,
                SicuraInAutomatico = false,
                Etichetta  = Loc.T("Riattiva", "Re-enable"),
                Titolo     = Loc.T("Riattivazione di Windows Update", "Re-enabling Windows Update"),
                Domanda    = Loc.T("Riattivare Windows Update?", "Re-enable Windows Update?"),
                Pulsante   = Loc.T("Riattiva Windows Update", "Re-enable Windows Update"),
                Conferma   = Loc.T(
                    "I servizi degli aggiornamenti (Windows Update e il trasferimento in background, e il servizio che li organizza se è disattivato) tornano all'impostazione predefinita di Windows: Windows Update su Manuale, parte quando serve; il trasferimento in background su Automatico. I valori di prima restano scritti in “Cosa è cambiato”: si annullano da lì.",
                    "The update services (Windows Update and the background transfer, and the service that orchestrates them if it's disabled) go back to the Windows default: Windows Update on Manual, it starts when needed; the background transfer on Automatic. The previous values are recorded in “What changed”: you can undo them from there."),
                // Il testo dei servizi si tiene a parte: la rilettura lo mostra se non è andata.
                Esegui     = () =>
                {
                    // Re-enables the Windows Update service and keeps its result for both the
                    // combined text and the verdict. The three service calls are separate
                    // statements with no early return, so a failure here does not stop the bits
                    // call on the next line: both are always attempted.
                    var pr = _servizi.Riattiva("wuauserv");
                    // Background transfer service, attempted whatever happened to wuauserv. Its
                    // Testo is joined to the others below, so the reader sees a message for each
                    // service that was touched.
                    var pw = _servizi.Riattiva("bits");
                    // UsoSvc is re-enabled only when Leggi reports its start type as exactly
                    // Disabilitato. In every other case prv stays null, and null is treated as
                    // "nothing needed" in the verdict below. A service already on Manual or
                    // Automatic is therefore left untouched.
                    var prv = _servizi.Leggi("UsoSvc").Avvio == TipoAvvio.Disabilitato
                           ? _servizi.Riattiva("UsoSvc") : null;
                    // Stored in a field because Rilettura is a different delegate and needs this
                    // text when the state read afterwards is not clean. If prv is null, prv?.Testo
                    // is null, and string concatenation treats it as empty. Example: "A" + " " +
                    // "B" + " " + null gives "A B ", and Trim makes it "A B".
                    _ultimoRiattivaWu = (pr.Testo + " " + pw.Testo + " " + prv?.Testo).Trim();
                    // True only when both mandatory calls succeeded and UsoSvc was either skipped
                    // or also succeeded. Example: pr ok, pw ok, prv null gives true; pr ok, pw ok,
                    // prv failed gives false; pr failed gives false whatever the rest.
                    return pr.Riuscita && pw.Riuscita && (prv == null || prv.Riuscita);
                },
                Rilettura  = ok =>
                {
                    // The reread does not trust Esegui alone: it reads the current Windows Update
                    // status again through _diagnostica. A service still marked disabled after the
                    // run makes the outcome a failure.
                    var stWu = _diagnostica.GetWindowsUpdateStatus();
                    // UsoSvc is read again after the run, separately from the read inside Esegui,
                    // so the reread judges the state as it is now.
                    var info = _servizi.Leggi("UsoSvc");
                    // All three must be clear. Neither Windows Update nor BITS may be reported
                    // disabled, and UsoSvc must either not exist on this system or not be
                    // disabled. So a machine without that service still passes.
                    bool tutto = !stWu.ServizioDisattivato && !stWu.BitsDisattivato
                              && (!info.Esiste || info.Avvio != TipoAvvio.Disabilitato);
                    // Stato needs both the run's boolean and the fresh state check. Testo depends
                    // only on the fresh state: when everything reads as enabled the fixed success
                    // sentence is shown, otherwise the joined service messages saved by Esegui.
                    // For example, ok true but BITS still disabled gives NonRiuscita with the
                    // service texts.
                    return new EsitoRisoluzione
                    {
                        Stato = ok && tutto ? StatoEsito.Riuscita : StatoEsito.NonRiuscita,
                        Testo = tutto
                            ? Loc.T("Windows Update riattivato: i suoi servizi partono quando serve.", "Windows Update re-enabled: its services start when needed.")
                            : _ultimoRiattivaWu,
                    };
                },
            };

            // ----------------------------------------------------------------- FILE DI WINDOWS
            yield return new Risoluzione
            {
                Chiave          = "integrita.ripara",
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 135,
                SicuraInAutomatico = true,
                PuntoDiRipristino = true,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Riparazione dei file di Windows", "Windows file repair"),
                Domanda         = Loc.T("Riparare i file di Windows?", "Repair the Windows files?"),
                Pulsante        = Loc.T("Ripara i file", "Repair the files"),
                Conferma        = Loc.T(
                    "Prima lo strumento di riparazione di Windows ripara l'archivio da cui Windows si ripara, poi il controllo dei file di Windows rimette a posto quelli danneggiati. Nessun file personale viene toccato. Tutto avviene in sottofondo: intanto il computer si può usare.",
                    "First the Windows repair tool repairs the store Windows repairs itself from, then the Windows file check puts back the damaged files. No personal files are touched. Everything runs in the background: you can keep using the computer."),
                Durata          = Loc.T("Di solito da 10 a 50 minuti, di più su un disco meccanico. BraleTra aspetta fino a {0} minuti; se ci mette di più non lo interrompe: Windows finisce da solo, e in quel caso l'esito non si legge.",
                                        "Usually 10 to 50 minutes, more on a mechanical drive. BraleTra waits up to {0} minutes; if it takes longer it doesn't interrupt it: Windows finishes on its own, and in that case the result isn't read.", 135),
                EseguiLungo     = av => { _ultimaIntegrita = _integrita.RiparaTutto(av); return _ultimaIntegrita.Riuscita; },
                // Legge tutto l'archivio dei componenti.
                ScriveMoltoSulDisco = true,
                Rilettura       = RilettaIntegrita,
            };
            // La procedura in quattro passi: archivio dei componenti, Windows Update o un supporto
            // di installazione, controllo dei file, riparazione in sospeso.
            yield return new Risoluzione
            {
                Chiave          = "integrita.procedura",
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 250,
                SicuraInAutomatico = false,
                PuntoDiRipristino = true,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Riparazione completa dei file di Windows", "Full Windows file repair"),
                Domanda         = Loc.T("Riparare a fondo i file di Windows?", "Fully repair the Windows files?"),
                Pulsante        = Loc.T("Ripara a fondo", "Repair fully"),
                Conferma        = Loc.T(
                    "Quattro passi, ognuno con l'esito letto: lo strumento di riparazione di Windows controlla l'archivio dei componenti; se è danneggiato lo ripara da Windows Update, e se Windows Update non basta cerca un supporto di installazione della stessa versione (Download, Desktop, chiavette, immagine ISO aperta) e ripara da lì; poi il controllo dei file di Windows indica quali file ha riparato; infine viene indicato se c'è una riparazione in sospeso che aspetta il riavvio. Nessun file personale viene toccato e il computer non si riavvia da solo.",
                    "Four steps, each with its result checked again: the Windows repair tool checks the component store; if it's damaged it repairs it from Windows Update, and if Windows Update isn't enough it looks for installation media of the same version (Downloads, Desktop, USB drives, mounted ISO image) and repairs from there; then the Windows file check lists which files it repaired; finally it says whether a pending repair is waiting for a restart. No personal files are touched and the computer doesn't restart on its own."),
                Durata          = Loc.T("Da 30 minuti a 2 ore, di più su un disco meccanico. BraleTra aspetta fino a {0} minuti e non interrompe niente.",
                                        "From 30 minutes to 2 hours, more on a mechanical drive. BraleTra waits up to {0} minutes and interrupts nothing.", 250),
                EseguiLungo     = av => { _ultimaIntegrita = _integrita.ProceduraCompleta(av); return _ultimaIntegrita.Riuscita; },
                ScriveMoltoSulDisco = true,
                Rilettura       = RilettaIntegrita,
            };
            // Third file-integrity entry. Like integrita.ripara and integrita.procedura, it stores
            // its result in the shared field _ultimaIntegrita before returning, and all three use
            // the same RilettaIntegrita method. So the reread always sees the result of whichever
            // of the three ran last. The 45 passed to the Durata format is a separate literal from
            // MinutiMassimi; the two are kept equal by hand, as 135 and 250 are above.
            yield return new Risoluzione
            {
                Chiave          = "integrita.sfc",
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 45,
                SicuraInAutomatico = true,
                PuntoDiRipristino = true,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Controllo dei file di Windows", "Windows file check"),
                Domanda         = Loc.T("Controllare i file di Windows?", "Check the Windows files?"),
                Pulsante        = Loc.T("Controlla i file", "Check the files"),
                Conferma        = Loc.T(
                    "Il controllo dei file di Windows rimette a posto i file danneggiati, prendendoli dall'archivio interno. Nessun file personale viene toccato. Avviene in sottofondo.",
                    "The Windows file check puts back the damaged files, taking them from the internal store. No personal files are touched. It runs in the background."),
                Durata          = Loc.T("Di solito da 5 a 20 minuti. BraleTra aspetta fino a {0} minuti; se ci mette di più non lo interrompe: Windows finisce da solo, e in quel caso l'esito non si legge.",
                                        "Usually 5 to 20 minutes. BraleTra waits up to {0} minutes; if it takes longer it doesn't interrupt it: Windows finishes on its own, and in that case the result isn't read.", 45),
                EseguiLungo     = av => { _ultimaIntegrita = _integrita.EseguiSfc(av); return _ultimaIntegrita.Riuscita; },
                ScriveMoltoSulDisco = true,
                Rilettura       = RilettaIntegrita,
            };

            // ----------------------------------------------------------------- STAMPA
            // Solo dalla scheda della stampa ferma: la coda è di quella stampante.
            yield return new Risoluzione
            {
                Chiave          = "stampa.svuota-coda",
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                SicuraInAutomatico = false,
                DaRemotoConConferma = true,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Coda di stampa messa da parte", "Print queue set aside"),
                Domanda         = Loc.T("Mettere da parte la coda di stampa?", "Set the print queue aside?"),
                Pulsante        = Loc.T("Metti da parte la coda", "Set the queue aside"),
                Conferma        = Loc.T(
                    "Il servizio Spooler di stampa viene fermato, i documenti rimasti nella coda di stampa vengono messi da parte in una cartella di BraleTra (non cancellati), e il servizio viene riavviato. I documenti da stampare vanno rimandati in stampa dopo; da “Cosa è cambiato” si rimettono in coda com'erano. Pochi secondi.",
                    "The Print Spooler is stopped, the documents left in the queue set aside in a BraleTra folder (not deleted), and the service restarted. Documents to print must be sent again afterwards; from “What changed” they go back in the queue as they were. A few seconds."),
                EseguiLungo     = av => _dottoreStampa.MettiDaParteLaCoda(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreStampa.UltimaRiparazione,
                                  Loc.T("Non riuscito: lo Spooler di stampa non si è fermato o non è ripartito. I documenti non sono stati toccati.", "Failed: the Print Spooler didn't stop or didn't start again. The documents weren't touched.")),
            };
            // Full print repair, one of three print entries (svuota-coda, ripara, riprendi). All
            // three reread _dottoreStampa.UltimaRiparazione, so each reread depends on its own run
            // having been the last call on that object. Like the queue entry, it sets
            // DaRemotoConConferma and is not marked SicuraInAutomatico. Its cap is 2 minutes,
            // where svuota-coda leaves MinutiMassimi unset.
            yield return new Risoluzione
            {
                Chiave          = "stampa.ripara",
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 2,
                SicuraInAutomatico = false,
                DaRemotoConConferma = true,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Riparazione della stampa", "Print repair"),
                Domanda         = Loc.T("Riparare la stampa?", "Repair printing?"),
                Pulsante        = Loc.T("Ripara la stampa", "Repair printing"),
                Conferma        = Loc.T(
                    "Il servizio Spooler di stampa viene fermato e riavviato (con i servizi che dipendono dal servizio); se ci sono documenti bloccati vengono messi da parte in una cartella di BraleTra, non cancellati; se una stampante è tenuta “non in linea” da Windows viene rimessa in linea. BraleTra ricontrolla com'è andata. Tutto si annulla da “Cosa è cambiato”. Pochi secondi.",
                    "The Print Spooler service is stopped and restarted (with the services that depend on it); if there are stuck documents they are set aside in a BraleTra folder, not deleted; if a printer is kept “offline” by Windows it is put back online. BraleTra checks how it went. You can undo everything from “What changed”. A few seconds."),
                EseguiLungo = av => _dottoreStampa.Ripara(av).Riuscita,
                Rilettura   = riuscita => RilettaDalDottore(riuscita, _dottoreStampa.UltimaRiparazione, Loc.T("Riparazione non riuscita: niente è stato toccato.", "Repair failed: nothing was touched.")),
            };
            // Stampante in pausa: riprende a stampare (la coda resta com'è, i documenti partono).
            yield return new Risoluzione
            {
                Chiave          = "stampa.riprendi",
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 1,
                SicuraInAutomatico = false,
                DaRemotoConConferma = true,
                Etichetta       = Loc.T("Riprendi", "Resume"),
                Titolo          = Loc.T("Ripresa della stampante", "Printer resume"),
                Domanda         = Loc.T("Riprendere la stampante in pausa?", "Resume the paused printer?"),
                Pulsante        = Loc.T("Riprendi la stampante", "Resume the printer"),
                Conferma        = Loc.T(
                    "Le stampanti in pausa con documenti che aspettano vengono riprese, e i documenti partono. La coda non viene toccata. BraleTra rilegge lo stato della stampante. Si annulla da “Cosa è cambiato” (la stampante torna in pausa). Pochi secondi.",
                    "Paused printers with documents waiting are resumed, and the documents go out. The queue isn't touched. BraleTra reads the printer state again. You can undo it from “What changed” (the printer goes back to paused). A few seconds."),
                EseguiLungo     = av => _dottoreStampa.Riprendi(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreStampa.UltimaRiparazione, Loc.T("Non riuscito: la stampante risulta ancora in pausa.", "Failed: the printer still shows as paused.")),
            };

            // ----------------------------------------------------------------- AUDIO
            // Sicura in automatico: riavvia i servizi dell'audio e riattiva ciò che è disattivato,
            // annotandolo.
            yield return new Risoluzione
            {
                Chiave          = "audio.ripara",
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 2,
                SicuraInAutomatico = true,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Riparazione dell'audio", "Audio repair"),
                Domanda         = Loc.T("Riparare l'audio?", "Repair the audio?"),
                Pulsante        = Loc.T("Ripara l'audio", "Repair the audio"),
                Conferma        = Loc.T(
                    "I due servizi dell'audio (Generatore endpoint audio Windows e Audio di Windows) vengono fermati e riavviati: il suono si interrompe per qualche secondo. Se una scheda audio è disattivata in Gestione dispositivi, o un'uscita è disattivata nelle Impostazioni, vengono riattivate e resta scritto in “Cosa è cambiato”: si annulla da lì. Un driver mancante o danneggiato non si ripara da qui: viene segnalato. Pochi secondi.",
                    "The two audio services (Windows Audio Endpoint Builder and Windows Audio) are stopped and restarted: sound pauses for a few seconds. If an audio device is disabled in Device Manager, or an output is disabled in the Settings, they are re-enabled and it's recorded in “What changed”: you can undo it from there. A missing or damaged driver isn't fixed from here: it's reported. A few seconds."),
                EseguiLungo     = av => _dottoreAudio.Ripara(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreAudio.UltimaRiparazione,
                                  Loc.T("Riparazione non riuscita: niente è stato toccato.", "Repair failed: nothing was touched.")),
            };

            // ----------------------------------------------------------------- USB
            yield return new Risoluzione
            {
                Chiave          = "usb.ripara",
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 2,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Riparazione delle porte USB", "USB ports repair"),
                Domanda         = Loc.T("Riparare le porte USB?", "Repair the USB ports?"),
                Pulsante        = Loc.T("Ripara le porte USB", "Repair the USB ports"),
                Conferma        = Loc.T(
                    "I dispositivi USB con problemi vengono riavviati; se restano in errore vengono tolti e fatti ricercare a Windows, che li reinstalla da zero (per qualche secondo un mouse o una tastiera USB possono sparire). Un dispositivo disattivato viene riattivato, e se la sospensione selettiva sta creando problemi viene disattivata: tutto resta scritto in “Cosa è cambiato”, e si annulla da lì. Nessun file personale viene toccato. Un driver mancante non si installa da qui: viene segnalato.",
                    "USB devices with problems are restarted; if they stay in error they are removed and Windows is asked to find them again, reinstalling them from scratch (for a few seconds a USB mouse or keyboard may vanish). A disabled device is re-enabled, and if selective suspend is causing problems it is turned off: everything is recorded in “What changed”, and you can undo it from there. No personal files are touched. A missing driver isn't installed from here: it's reported."),
                EseguiLungo     = av => _dottoreUsb.Ripara(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreUsb.UltimaRiparazione,
                                  Loc.T("Riparazione non riuscita: niente è stato toccato.", "Repair failed: nothing was touched.")),
            };

            // ----------------------------------------------------------------- BLUETOOTH
            // Le cuffie, il mouse Bluetooth e le stampanti Bluetooth dipendono da questo servizio:
            // se è fermo o è in errore i dispositivi associati restano visti "spenti".
            yield return new Risoluzione
            {
                Chiave          = "bluetooth.ripara",
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 2,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Riparazione del Bluetooth", "Bluetooth repair"),
                Domanda         = Loc.T("Riparare il Bluetooth?", "Repair Bluetooth?"),
                Pulsante        = Loc.T("Ripara il Bluetooth", "Repair Bluetooth"),
                Conferma        = Loc.T(
                    "Il Servizio di supporto Bluetooth viene fermato e riavviato (mouse e cuffie Bluetooth si staccano per qualche secondo e si riattaccano da soli); l'adattatore, se è disattivato, viene riattivato e resta scritto in “Cosa è cambiato”, da dove si annulla; se è in errore viene riavviato. I dispositivi associati restano associati. La modalità aereo e un driver mancante non si toccano da qui: vengono segnalati.",
                    "The Bluetooth Support Service is stopped and restarted (Bluetooth mouse and headphones drop for a few seconds and reconnect on their own); the adapter, if disabled, is re-enabled and it's recorded in “What changed”, where you can undo it; if in error it is restarted. Paired devices stay paired. Airplane mode and a missing driver aren't touched from here: they are reported."),
                EseguiLungo     = av => _dottoreBluetooth.Ripara(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreBluetooth.UltimaRiparazione,
                                  Loc.T("Riparazione non riuscita: niente è stato toccato.", "Repair failed: nothing was touched.")),
            };

            // ----------------------------------------------------------------- DRIVER VIDEO
            // Solo il riavvio del driver di adesso: il ritorno a un driver precedente ha la sua
            // scheda. Non chiede alcun parametro: un driver video non ha numeri da impostare.
            yield return new Risoluzione
            {
                Chiave          = "video.ripara",
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 1,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Riavvio del driver video", "Graphics driver restart"),
                Domanda         = Loc.T("Riavviare il driver video?", "Restart the graphics driver?"),
                Pulsante        = Loc.T("Riavvia il driver video", "Restart the graphics driver"),
                Conferma        = Loc.T(
                    "Il driver della scheda video viene riavviato (equivale a premere Win+Ctrl+Maiusc+B): lo schermo diventa nero per un secondo e torna, i programmi aperti restano aperti. Se la scheda è disattivata in Gestione dispositivi viene riattivata, e resta scritto in “Cosa è cambiato”: si annulla da lì. Un driver mancante o vecchio non si installa da qui: viene segnalato.",
                    "The graphics card driver is restarted (the same as pressing Win+Ctrl+Shift+B): the screen goes black for a second and comes back, open programs stay open. If the card is disabled in Device Manager it is re-enabled, and it's recorded in “What changed”: you can undo it from there. A missing or old driver isn't installed from here: it's reported."),
                EseguiLungo     = av => _dottoreVideo.Ripara(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreVideo.UltimaRiparazione,
                                  Loc.T("Riavvio non riuscito: niente è stato toccato.", "Restart failed: nothing was touched.")),
            };

            // ----------------------------------------------------------------- TEMPERATURA
            // Chiudere il programma che tiene il processore pieno. Sempre da conferma: chiudendolo,
            // il lavoro non salvato di chi stava usando il computer si perderebbe. La domanda
            // nomina il programma trovato quando si preme.
            yield return new Risoluzione
            {
                Chiave          = "temperatura.chiudi",
                // Il programma chiuso non si riapre da qui.
                NonSiAnnulla       = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 1,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Chiusura del programma che surriscalda il computer", "Closing the program that is overheating the computer"),
                Domanda         = Loc.T("Chiudere il programma che surriscalda il computer?", "Close the program that is overheating the computer?"),
                DomandaAdesso   = () => _dottoreTemperatura.DomandaDiChiusura(),
                Pulsante        = Loc.T("Chiudi il programma", "Close the program"),
                Conferma        = Loc.T(
                    "Il programma che sta usando più processore viene chiuso. Il lavoro non salvato in quel programma si perde, e la chiusura non si annulla: se serviva, riaprilo. Windows e i programmi di sicurezza non si toccano. Poi BraleTra aspetta dieci secondi e ricontrolla le temperature.",
                    "The program using the most processor is closed. Unsaved work in that program is lost, and closing it can't be undone: if it was needed, reopen it. Windows and security programs aren't touched. Then BraleTra waits ten seconds and checks the temperatures again."),
                EseguiLungo     = av => _dottoreTemperatura.Ripara(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreTemperatura.UltimaRiparazione,
                                  Loc.T("Chiusura non riuscita.", "Closing failed.")),
            };

            // ----------------------------------------------------------------- ESPLORA FILE
            // Riavvio di Explorer (barra delle applicazioni, desktop, Start) e ricostruzione
            // della cache delle miniature e delle icone. La seconda ferma Explorer per mettere da
            // parte i file della cache.
            yield return new Risoluzione
            {
                Chiave          = "esplora.riavvia",
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 1,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Riavvio di Esplora file", "File Explorer restart"),
                Domanda         = Loc.T("Riavviare Esplora file?", "Restart File Explorer?"),
                Pulsante        = Loc.T("Riavvia Esplora file", "Restart File Explorer"),
                Conferma        = Loc.T(
                    "Esplora file (il programma che disegna il desktop, la barra delle applicazioni e il menu Start) viene chiuso e riaperto: per un paio di secondi spariscono la barra e le finestre delle cartelle, poi tornano. I programmi aperti restano aperti, nessun file viene toccato, nessuna impostazione cambia: non c'è niente da annullare. Non è un riavvio del computer.",
                    "File Explorer (the program that draws the desktop, the taskbar and the Start menu) is closed and reopened: for a couple of seconds the taskbar and the folder windows vanish, then they come back. Open programs stay open, no file is touched, no setting changes: there is nothing to undo. It isn't a computer restart."),
                EseguiLungo     = av => _dottoreEsplora.Ripara(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreEsplora.UltimaRiparazione,
                                  Loc.T("Riavvio non riuscito: niente è stato toccato.", "Restart failed: nothing was touched.")),
            };
            // Icon and thumbnail cache rebuild, sharing _dottoreEsplora and its UltimaRiparazione
            // with esplora.riavvia above. Unlike that entry, it sets Reversibile to true, matching
            // the confirmation that the previous cache can be put back. Its cap is 2 minutes
            // against 1 for the plain restart, because of the extra step of setting the files
            // aside.
            yield return new Risoluzione
            {
                Chiave          = "esplora.cache",
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 2,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Ricostruzione di miniature e icone", "Thumbnail and icon rebuild"),
                Domanda         = Loc.T("Ricostruire miniature e icone?", "Rebuild thumbnails and icons?"),
                Pulsante        = Loc.T("Ricostruisci", "Rebuild"),
                Conferma        = Loc.T(
                    "Esplora file viene fermato, i file della cache di miniature e icone vengono messi da parte (non cancellati) in una cartella di BraleTra con la data, poi Esplora file riparte e Windows rifà le anteprime man mano che servono: la prima apertura delle cartelle piene di foto è un po' più lenta. Nessun file personale viene toccato. Da “Cosa è cambiato” la cache di prima torna al suo posto.",
                    "File Explorer is stopped, the thumbnail and icon cache files are set aside (not deleted) in a BraleTra folder with the date, then File Explorer restarts and Windows remakes the previews as needed: the first opening of folders full of photos is a bit slower. No personal files are touched. From “What changed” the previous cache goes back in place."),
                EseguiLungo     = av => _dottoreEsplora.RicostruisciCache(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreEsplora.UltimaRiparazione,
                                  Loc.T("Ricostruzione non riuscita: niente è stato toccato.", "Rebuild failed: nothing was touched.")),
            };

            // ----------------------------------------------------------------- RICERCA DI WINDOWS
            // Riparazione di Windows Search (indice e ricerca nel menu Start) e ricostruzione
            // dell'indice. La prima riavvia il servizio: sicura in automatico, nessun file toccato.
            // La ricostruzione mette da parte i file dell'indice, poi chiede a Windows di rifarli e
            // riavvia il servizio: dura da minuti a ore, in sottofondo, ed è annullabile.
            yield return new Risoluzione
            {
                Chiave          = "ricerca.ripara",
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 2,
                SicuraInAutomatico = true,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Riavvio della ricerca di Windows", "Windows Search restart"),
                Domanda         = Loc.T("Riavviare la ricerca di Windows?", "Restart Windows Search?"),
                Pulsante        = Loc.T("Riavvia la ricerca", "Restart the search"),
                Conferma        = Loc.T(
                    "Il servizio Windows Search (il motore della ricerca nel menu Start e in Esplora file) viene fermato e riavviato: pochi secondi, l'indice resta com'è, nessun file viene toccato. Niente da annullare. Se il servizio è disattivato, da qui non viene toccato: prima va riattivato.",
                    "The Windows Search service (the engine behind the search in the Start menu and in File Explorer) is stopped and restarted: a few seconds, the index stays as it is, no files are touched. Nothing to undo. If the service is disabled, it isn't touched from here: re-enable it first."),
                EseguiLungo     = av => _dottoreRicerca.Ripara(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreRicerca.UltimaRiparazione,
                                  Loc.T("Riavvio non riuscito: niente è stato toccato.", "Restart failed: nothing was touched.")),
            };
            // Index rebuild for Windows Search. It shares _dottoreRicerca.UltimaRiparazione with
            // ricerca.ripara. It is marked DaRemotoConConferma and Reversibile, and not
            // SicuraInAutomatico, unlike the plain restart just above. MinutiMassimi is 3, while
            // the confirmation text describes the rebuild itself as running for minutes to hours
            // in the background.
            yield return new Risoluzione
            {
                Chiave          = "ricerca.ricostruisci",
                DaRemotoConConferma = true,
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 3,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Ricostruzione dell'indice della ricerca", "Search index rebuild"),
                Domanda         = Loc.T("Ricostruire l'indice della ricerca?", "Rebuild the search index?"),
                Pulsante        = Loc.T("Ricostruisci l'indice", "Rebuild the index"),
                Conferma        = Loc.T(
                    "Il servizio Windows Search viene fermato, i file dell'indice vengono messi da parte (non cancellati) in una cartella di BraleTra con la data, a Windows viene chiesto di ricostruire l'indice e il servizio riparte. La ricostruzione dura da minuti a ore, in sottofondo: nel frattempo la ricerca trova solo i nomi dei file. Nessun documento viene toccato. Da “Cosa è cambiato” l'indice di prima torna al suo posto.",
                    "The Windows Search service is stopped, the index files are set aside (not deleted) in a BraleTra folder with the date, Windows is asked to rebuild the index and the service restarts. The rebuild takes minutes to hours, in the background: meanwhile search finds file names only. No document is touched. From “What changed” the previous index goes back in place."),
                EseguiLungo     = av => _dottoreRicerca.Ricostruisci(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreRicerca.UltimaRiparazione,
                                  Loc.T("Ricostruzione non riuscita: niente è stato toccato.", "Rebuild failed: nothing was touched.")),
            };

            // ----------------------------------------------------------------- MICROSOFT STORE
            // Riparazione della cache dello Store: la cache viene messa da parte (non cancellata)
            // e parte lo strumento di Microsoft che la azzera e riapre lo Store da solo.
            yield return new Risoluzione
            {
                Chiave          = "store.ripara",
                DaRemotoConConferma = true,
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 3,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Azzeramento della cache dello Store", "Store cache reset"),
                Domanda         = Loc.T("Azzerare la cache dello Store?", "Reset the Store cache?"),
                Pulsante        = Loc.T("Azzera la cache", "Reset the cache"),
                Conferma        = Loc.T(
                    "La cache di Microsoft Store viene messa da parte (non cancellata) in una cartella di BraleTra con la data, poi parte lo strumento di Microsoft che azzera la cache: lo Store si riapre da solo, pulito. Le app installate, gli acquisti e l'account restano come sono. Da “Cosa è cambiato” la cache di prima torna al suo posto. Se il servizio è disattivato, da qui non viene toccato: prima va riattivato.",
                    "The Microsoft Store cache is set aside (not deleted) in a BraleTra folder with the date, then Microsoft's own tool that clears the cache runs: the Store reopens on its own, clean. Installed apps, purchases and the account stay as they are. From “What changed” the previous cache goes back in place. If the service is disabled, it isn't touched from here: re-enable it first."),
                EseguiLungo     = av => _dottoreStore.Ripara(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreStore.UltimaRiparazione,
                                  Loc.T("Riparazione non riuscita: niente è stato toccato.", "Repair failed: nothing was touched.")),
            };

            // ----------------------------------------------------------------- OROLOGIO
            // Data e ora fuori sincronia: il servizio "Ora di Windows" e la sincronizzazione.
            yield return new Risoluzione
            {
                Chiave          = "ora.sincronizza",
                // Se la sincronizzazione era disattivata, la riparazione la riattiva e lo annota.
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 1,
                SicuraInAutomatico = true,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Sincronizzazione dell'ora", "Time synchronization"),
                Domanda         = Loc.T("Sincronizzare l'ora?", "Synchronize the time?"),
                Pulsante        = Loc.T("Sincronizza l'ora", "Synchronize the time"),
                Conferma        = Loc.T(
                    "Se la sincronizzazione automatica è disattivata viene riattivata (server internet), con il valore di prima scritto in “Cosa è cambiato”; il servizio Ora di Windows parte se è fermo; poi l'orologio viene sincronizzato con il server dell'ora. L'ora corretta resta: da “Cosa è cambiato” si rimette solo l'impostazione. Il fuso orario non si tocca. Un computer in un dominio aziendale non si tocca: lo decide il server dell'azienda.",
                    "If automatic synchronization is off it is turned back on (internet server), with the previous value written in “What changed”; the Windows Time service starts if stopped; then the clock is synchronized with the time server. The correct time stays: from “What changed” only the setting is put back. The time zone isn't touched. A computer in a company domain isn't touched: the company server decides."),
                EseguiLungo     = av => _dottoreOra.Ripara(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreOra.UltimaRiparazione,
                                  Loc.T("Sincronizzazione non riuscita: niente è stato toccato.", "Synchronization failed: nothing was touched.")),
            };

            // ----------------------------------------------------------------- AVVIO
            // I programmi dell'utente che si aprono da soli con Windows: messi da parte, non
            // disinstallati né cancellati, e tornano con un clic. Quelli di sistema non si toccano.
            yield return new Risoluzione
            {
                Chiave = "avvio.alleggerisci",
                Reversibile        = true,
                Modo = ModoRisoluzione.Esegue, MinutiMassimi = 1,
                SicuraInAutomatico = false, DaRemotoConConferma = true,
                Etichetta = Loc.T("Ripara", "Repair"),
                Titolo = Loc.T("Alleggerimento dell'avvio", "Lighter startup"),
                Domanda = Loc.T("Alleggerire l'avvio?", "Lighten startup?"),
                Pulsante = Loc.T("Alleggerisci l'avvio", "Lighten startup"),
                Conferma = Loc.T(
                    "I programmi dell'utente che partono con Windows vengono messi da parte (non disinstallati, non cancellati): si aprono a mano quando servono. Quelli di sistema (antivirus, audio, cloud, driver) non si toccano. Resta scritto in “Cosa è cambiato”, da dove tornano tutti a partire da soli con un clic. È la stessa cosa che fa la pagina Avvio e processi.",
                    "User programs that start with Windows are set aside (not uninstalled, not deleted): you can open them yourself when needed. System ones (antivirus, audio, cloud, drivers) aren't touched. It's recorded in “What changed”, where one click makes them all start on their own again. It's the same thing the Startup and processes screen does."),
                EseguiLungo = av => _dottoreAvvioLento.Ripara(av).Riuscita,
                Rilettura = riuscita => RilettaDalDottore(riuscita, _dottoreAvvioLento.UltimaRiparazione,
                    Loc.T("Niente messo da parte: niente è stato toccato.", "Nothing set aside: nothing was touched.")),
            };
            // Le macchine virtuali di Hyper-V che partono da sole con Windows: si tolgono
            // dall'avvio, senza spegnerle adesso.
            yield return new Risoluzione
            {
                Chiave = "avvio.macchine-virtuali", Reversibile = true,
                Modo = ModoRisoluzione.Esegue, MinutiMassimi = 1,
                SicuraInAutomatico = false,
                Etichetta = Loc.T("Ripara", "Repair"),
                Titolo = Loc.T("Macchine virtuali all'avvio", "Virtual machines at startup"),
                Domanda = Loc.T("Non avviare le macchine virtuali con Windows?", "Don't start the virtual machines with Windows?"),
                Pulsante = Loc.T("Non avviarle con Windows", "Don't start them with Windows"),
                Conferma = Loc.T(
                    "Le macchine virtuali di Hyper-V che partono da sole con Windows non partono più da sole: si accendono a mano da Gestione di Hyper-V quando servono. Non si spengono adesso, non si toccano i loro dischi né le altre impostazioni. Resta scritto in “Cosa è cambiato”, da dove tornano com'erano con un clic.",
                    "The Hyper-V virtual machines that start on their own with Windows no longer do: they are turned on by hand from Hyper-V Manager when needed. They aren't shut down now, and their disks and other settings aren't touched. It's recorded in “What changed”, where one click puts them back as they were."),
                EseguiLungo = av => _dottoreAvvioLento.RiparaMacchine(av).Riuscita,
                Rilettura = riuscita => RilettaDalDottore(riuscita, _dottoreAvvioLento.UltimaRiparazione,
                    Loc.T("Nessuna macchina cambiata: niente è stato toccato.", "No machine changed: nothing was touched.")),
            };

            // ----------------------------------------------------------------- LENTEZZA
            // Il programma che Windows indica come causa della lentezza, messo da parte dall'avvio.
            yield return new Risoluzione
            {
                Chiave = "lentezza.metti-da-parte", Reversibile = true, Modo = ModoRisoluzione.Esegue,
                MinutiMassimi = 1,
                SicuraInAutomatico = false,
                Etichetta = Loc.T("Metti da parte", "Set aside"),
                Titolo = Loc.T("Messa da parte del programma che rallenta", "Setting aside the program that slows things down"),
                Domanda = Loc.T("Mettere da parte il programma che rallenta?", "Set aside the program that slows things down?"),
                Pulsante = Loc.T("Metti da parte il programma", "Set the program aside"),
                Conferma = Loc.T(
                    "Il programma che Windows indica come causa viene messo da parte dall'avvio (non disinstallato, non cancellato): si apre a mano quando serve. Soltanto quello: gli altri programmi e quelli di sistema non si toccano. Resta scritto in “Cosa è cambiato”, da dove torna con un clic.",
                    "The program Windows points to as the cause is set aside from startup (not uninstalled, not deleted): you can open it yourself when needed. Only that one: other programs and system ones aren't touched. It's recorded in “What changed”, where one click brings it back."),
                EseguiLungo = av => _dottoreLentezza.Ripara(av).Riuscita,
                Rilettura = riuscita => RilettaDalDottore(riuscita, _dottoreLentezza.UltimaRiparazione,
                    Loc.T("Niente messo da parte: niente è stato toccato.", "Nothing set aside: nothing was touched.")),
            };
            // Il piano energetico fisso in Risparmio energia: il sistema non torna a salire.
            yield return new Risoluzione
            {
                DaRemotoConConferma = true,
                Chiave = "lentezza.piano", Reversibile = true, Modo = ModoRisoluzione.Esegue,
                MinutiMassimi = 1,
                SicuraInAutomatico = false,
                Etichetta = Loc.T("Ripara", "Repair"),
                Titolo = Loc.T("Piano energetico rimesso", "Power plan set back"),
                Domanda = Loc.T("Rimettere il piano energetico?", "Set the power plan back?"),
                Pulsante = Loc.T("Rimetti il piano energetico", "Set the power plan back"),
                Conferma = Loc.T(
                    "Il piano energetico torna Bilanciato e il processore può di nuovo arrivare al 100% quando il computer è attaccato alla corrente. Le impostazioni a batteria non si toccano. A corrente il computer può consumare un po' di più. I valori di prima restano in “Cosa è cambiato”, da dove si rimettono. Pochi secondi.",
                    "The power plan goes back to Balanced and the processor can again reach 100% when the computer is plugged in. Battery settings aren't touched. Plugged in, the computer may use a little more power. The previous values stay in “What changed”, from where they can be put back. A few seconds."),
                EseguiLungo = av => _dottoreLentezza.RimettiPiano(av).Riuscita,
                Rilettura = riuscita => RilettaDalDottore(riuscita, _dottoreLentezza.UltimaRiparazione,
                    Loc.T("Niente è cambiato.", "Nothing changed.")),
            };

            // ----------------------------------------------------------------- SOSPENSIONE
            // I timer di riattivazione: un'impostazione del piano che fa uscire il computer dalla
            // sospensione per attività pianificate e programmi ("Consenti timer di riattivazione"
            // nelle Opzioni risparmio energia).
            yield return new Risoluzione
            {
                Chiave = "sospensione.timer", DaRemotoConConferma = true, Reversibile = true,
                Modo      = ModoRisoluzione.Esegue, MinutiMassimi = 1, SicuraInAutomatico = false,
                Etichetta = Loc.T("Ripara", "Repair"),
                Titolo    = Loc.T("Timer di riattivazione disattivati", "Wake timers turned off"),
                Domanda   = Loc.T("Disattivare i timer di riattivazione?", "Turn off the wake timers?"),
                Pulsante  = Loc.T("Disattiva i timer", "Turn off the timers"),
                Conferma  = Loc.T(
                    "Nel piano di risparmio energia attivo, “Consenti timer di riattivazione” viene messo su Disattivato (a corrente e a batteria): i programmi e le attività pianificate non potranno più accendere il computer da soli. È un'impostazione delle Opzioni risparmio energia di Windows, e i valori di prima restano scritti in “Cosa è cambiato”: da lì si rimette com'era. I dispositivi che svegliano il computer (mouse, tastiera, scheda di rete) non si toccano.",
                    "In the active power plan, “Allow wake timers” is set to Disabled (plugged in and on battery): programs and scheduled tasks will no longer be able to turn the computer on by themselves. It's a Windows Power Options setting, and the previous values are recorded in “What changed”: you can put it back from there. Devices that wake the computer (mouse, keyboard, network adapter) aren't touched."),
                EseguiLungo = av => _dottoreSospensione.Ripara(av).Riuscita,
                Rilettura   = riuscita => RilettaDalDottore(riuscita, _dottoreSospensione.UltimaRiparazione,
                                          Loc.T("Non riuscito: niente è stato toccato.", "Failed: nothing was touched.")),
            };
            // La scheda di rete che ha riattivato il computer l'ultima volta: le si toglie soltanto
            // il permesso di farlo, la casella "Consenti al dispositivo di riattivare il computer"
            // di Gestione dispositivi. La rete continua com'è.
            yield return new Risoluzione
            {
                Chiave = "sospensione.rete-non-sveglia", Reversibile = true,
                Modo      = ModoRisoluzione.Esegue, MinutiMassimi = 1, SicuraInAutomatico = false,
                Etichetta = Loc.T("Ripara", "Repair"),
                Titolo    = Loc.T("Riattivazione dalla rete tolta", "Wake from network removed"),
                Domanda   = Loc.T("Impedire alla scheda di rete di riattivare il computer?", "Stop the network adapter from waking the computer?"),
                Pulsante  = Loc.T("Togli il permesso", "Remove the permission"),
                Conferma  = Loc.T(
                    "Alla scheda di rete che ha riattivato il computer l'ultima volta viene tolto il permesso di riattivarlo: è la casella “Consenti al dispositivo di riattivare il computer” di Gestione dispositivi. La rete continua a funzionare come prima; mouse e tastiera continuano a riattivare il computer. Se il computer viene acceso apposta da un altro dispositivo in rete (Wake on LAN), dopo non si accenderà più così: in quel caso conviene lasciare com'è. La scelta resta scritta in “Cosa è cambiato”: da lì si rimette com'era. Pochi secondi.",
                    "The network adapter that woke the computer last time loses the permission to wake it: it's the “Allow this device to wake the computer” checkbox in Device Manager. The network keeps working as before; mouse and keyboard still wake the computer. If the computer is turned on from another device on the network on purpose (Wake on LAN), it will no longer turn on that way: in that case it's best left as it is. The choice is recorded in “What changed”: you can put it back from there. A few seconds."),
                EseguiLungo = av => _dottoreSospensione.NonFarSvegliareDallaRete(av).Riuscita,
                Rilettura   = riuscita => RilettaDalDottore(riuscita, _dottoreSospensione.UltimaRiparazione,
                                          Loc.T("Non riuscito: niente è stato toccato.", "Failed: nothing was touched.")),
            };

            // ----------------------------------------------------------------- CURE DI WINDOWS
            // Le cure fatte con gli strumenti di Windows, rilette tutte allo stesso modo.
            Func<bool, EsitoRisoluzione> rilettaDiWindows = ok => RilettaDalDottore(ok, _cureDiWindows.Ultima,
                Loc.T("Non riuscito: niente è stato toccato.", "Failed: nothing was touched."));
            // First of six entries served by _cureDiWindows; all of them use the rilettaDiWindows
            // delegate built just above. That lambda reads _cureDiWindows.Ultima when it is
            // called, not when it is created. So each reread reports the latest cure run on that
            // object. Reversibile is false here, matching the text that there is nothing to undo.
            yield return new Risoluzione
            {
                Chiave          = "rete.dns-svuota",
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 1,
                Reversibile        = false,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Svuota", "Flush"),
                Titolo          = Loc.T("Svuotamento della memoria dei nomi dei siti", "Site name cache flush"),
                Domanda         = Loc.T("Svuotare la memoria dei nomi dei siti?", "Flush the site name cache?"),
                Pulsante        = Loc.T("Svuota la memoria", "Flush the cache"),
                Durata          = Loc.T("pochi secondi", "a few seconds"),
                Conferma        = Loc.T(
                    "Serve quando un sito non si apre più, o si apre quello sbagliato, mentre gli altri funzionano. Windows dimentica gli indirizzi dei siti che teneva a memoria (la cache DNS) e li richiede da capo. Nessuna impostazione cambia e la connessione non si interrompe: non c'è niente da annullare. Pochi secondi.",
                    "Useful when one site no longer opens, or the wrong one opens, while the others work. Windows forgets the site addresses it kept in memory (the DNS cache) and asks for them again. No setting changes and the connection isn't interrupted: there is nothing to undo. A few seconds."),
                EseguiLungo     = av => _cureDiWindows.SvuotaIlDns(av).Riuscita,
                Rilettura       = rilettaDiWindows,
            };
            // Fast startup off, through the same _cureDiWindows object and shared reread. Unlike
            // the DNS flush, it is Reversibile, since the confirmation records the previous value
            // in "What changed". The cap is 1 minute, with Durata stating a few seconds.
            yield return new Risoluzione
            {
                Chiave          = "sistema.avvio-rapido-spegni",
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 1,
                Reversibile        = true,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Spegni l'avvio rapido", "Turn off fast startup"),
                Titolo          = Loc.T("Avvio rapido spento", "Fast startup turned off"),
                Domanda         = Loc.T("Spegnere l'avvio rapido di Windows?", "Turn off Windows fast startup?"),
                Pulsante        = Loc.T("Spegni l'avvio rapido", "Turn off fast startup"),
                Durata          = Loc.T("pochi secondi", "a few seconds"),
                Conferma        = Loc.T(
                    "Con l'avvio rapido acceso, “Arresta il sistema” non spegne davvero Windows: lo mette da parte per ripartire prima. Per questo certi difetti (una periferica che non va, un aggiornamento che non finisce) restano finché non si fa “Riavvia”. Spegnendolo, ogni spegnimento è completo; l'accensione può durare qualche secondo in più. È la casella “Attiva avvio rapido” delle Opzioni risparmio energia. Il valore di prima resta scritto in “Cosa è cambiato”: da lì si rimette com'era.",
                    "With fast startup on, “Shut down” doesn't really turn Windows off: it sets it aside to start faster. That's why some glitches (a device not working, an update that won't finish) remain until “Restart”. Turning it off makes every shutdown complete; turning on may take a few seconds longer. It's the “Turn on fast startup” checkbox in Power Options. The previous value is recorded in “What changed”: you can put it back from there."),
                EseguiLungo     = av => _cureDiWindows.SpegniLAvvioRapido(av).Riuscita,
                Rilettura       = rilettaDiWindows,
            };
            // Hibernation off, also through _cureDiWindows and the shared reread. The confirmation
            // notes that this also turns off fast startup, so it overlaps with the previous entry.
            // It is marked Reversibile and not SicuraInAutomatico.
            yield return new Risoluzione
            {
                Chiave          = "spazio.ibernazione",
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 1,
                Reversibile        = true,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Spegni l'ibernazione", "Turn off hibernation"),
                Titolo          = Loc.T("Ibernazione spenta", "Hibernation turned off"),
                Domanda         = Loc.T("Spegnere l'ibernazione e togliere il suo file?", "Turn off hibernation and remove its file?"),
                Pulsante        = Loc.T("Spegni l'ibernazione", "Turn off hibernation"),
                Durata          = Loc.T("pochi secondi", "a few seconds"),
                Conferma        = Loc.T(
                    "Windows tiene sul suo disco un file per l'ibernazione, spesso di diversi GB. Spegnendo l'ibernazione quel file sparisce e lo spazio torna libero. Con lei si spengono anche “Iberna” nel menu di spegnimento e l'avvio rapido. Su un portatile l'ibernazione salva il lavoro quando la batteria finisce: lì conviene lasciarla. Nessun documento viene toccato. La scelta resta scritta in “Cosa è cambiato”: da lì si riaccende. Pochi secondi.",
                    "Windows keeps a hibernation file on its drive, often several GB. Turning hibernation off removes that file and frees the space. With it, “Hibernate” in the power menu and fast startup are turned off too. On a laptop hibernation saves your work when the battery runs out: there it's best left on. No document is touched. The choice is recorded in “What changed”: you can turn it back on from there. A few seconds."),
                EseguiLungo     = av => _cureDiWindows.TogliLIbernazione(av).Riuscita,
                Rilettura       = rilettaDiWindows,
            };
            // Firewall back to default rules, through _cureDiWindows with a 3-minute cap and
            // Reversibile set. It differs from firewall.riaccendi further down, which uses the
            // short Esegui on a separate _firewall object and rereads _firewall.UltimaRiparazione
            // instead of the shared _cureDiWindows delegate.
            yield return new Risoluzione
            {
                Chiave          = "firewall.predefinito",
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 3,
                Reversibile        = true,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Riporta alle regole predefinite", "Set back to default rules"),
                Titolo          = Loc.T("Firewall di Windows alle regole predefinite", "Windows firewall back to default rules"),
                Domanda         = Loc.T("Riportare il firewall di Windows alle regole predefinite?", "Set the Windows firewall back to its default rules?"),
                Pulsante        = Loc.T("Riporta alle regole predefinite", "Set back to default rules"),
                Durata          = Loc.T("meno di un minuto", "less than a minute"),
                Conferma        = Loc.T(
                    "Serve quando un programma o un gioco non si collega più e si sospetta una regola sbagliata del firewall. Prima le regole di adesso vengono salvate in un file; poi Windows riporta il firewall alle sue regole predefinite, e lo riaccende se era spento. Le regole aggiunte dai programmi spariscono: alla prima connessione Windows può chiedere di nuovo il permesso. Se il firewall del computer lo gestisce un altro programma di protezione o chi amministra il computer, conviene non farlo. Senza la copia delle regole non viene toccato niente. Da “Cosa è cambiato” le regole di prima tornano al loro posto.",
                    "Useful when a program or game no longer connects and a wrong firewall rule is suspected. First the current rules are saved to a file; then Windows sets the firewall back to its default rules, and turns it on if it was off. Rules added by programs disappear: at the first connection Windows may ask for permission again. If the computer's firewall is managed by another protection program or by whoever administers the computer, it's best not to. Without the copy of the rules nothing is touched. From “What changed” the previous rules go back in place."),
                EseguiLungo     = av => _cureDiWindows.RiportaIlFirewall(av).Riuscita,
                Rilettura       = rilettaDiWindows,
            };
            // Read-only drive check with a 30-minute cap, matching the one-to-thirty-minute
            // Durata. It sets Reversibile false and InvitoDopo false, and uses the shared
            // _cureDiWindows reread. The repair it refers the reader to is disco.verifica further
            // down, a separate entry with its own drive-health gate.
            yield return new Risoluzione
            {
                Chiave          = "disco.controllo",
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 30,
                Reversibile        = false,
                SicuraInAutomatico = false,
                InvitoDopo         = false,
                Etichetta       = Loc.T("Controlla il disco", "Check the drive"),
                Titolo          = Loc.T("Controllo del disco in sola lettura", "Read-only drive check"),
                Domanda         = Loc.T("Controllare il disco di Windows in sola lettura?", "Check the Windows drive read-only?"),
                Pulsante        = Loc.T("Avvia il controllo", "Start the check"),
                Durata          = Loc.T("da uno a trenta minuti", "one to thirty minutes"),
                Conferma        = Loc.T(
                    "Windows legge la struttura del suo disco e dice se trova errori. È una sola lettura: non corregge niente, non riavvia il computer e nessun file viene toccato. Intanto il computer si può usare, un po' più lento. Se trova qualcosa, la riparazione è “Verifica del disco”, che lavora al riavvio. Da uno a trenta minuti, secondo il disco.",
                    "Windows reads the structure of its drive and reports whether it finds errors. It's read-only: it fixes nothing, doesn't restart the computer and no file is touched. Meanwhile the computer can be used, a bit slower. If it finds something, the repair is “Drive check”, which works at restart. One to thirty minutes, depending on the drive."),
                EseguiLungo     = av => _cureDiWindows.ControllaIlDisco(av).Riuscita,
                Rilettura       = rilettaDiWindows,
            };
            // Energy report through _cureDiWindows, capped at 2 minutes, with Reversibile and
            // InvitoDopo both false. It shares the same reread delegate, so its outcome text comes
            // from _cureDiWindows.Ultima.
            yield return new Risoluzione
            {
                Chiave          = "energia.rapporto",
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 2,
                Reversibile        = false,
                SicuraInAutomatico = false,
                InvitoDopo         = false,
                Etichetta       = Loc.T("Crea il rapporto", "Create the report"),
                Titolo          = Loc.T("Rapporto energia di Windows", "Windows energy report"),
                Domanda         = Loc.T("Creare il rapporto energia di Windows?", "Create the Windows energy report?"),
                Pulsante        = Loc.T("Crea il rapporto", "Create the report"),
                Durata          = Loc.T("circa un minuto", "about a minute"),
                Conferma        = Loc.T(
                    "Serve quando il computer non va in sospensione, si riaccende da solo o la batteria dura poco. Windows osserva il computer per mezzo minuto e scrive un rapporto su cosa impedisce la sospensione e cosa consuma senza motivo; BraleTra lo salva e lo apre nel browser. Legge soltanto: non cambia niente. Meglio lanciarlo senza programmi pesanti aperti. Circa un minuto.",
                    "Useful when the computer won't sleep, wakes on its own or the battery runs out fast. Windows observes the computer for half a minute and writes a report on what prevents sleep and what uses power for no reason; BraleTra saves it and opens it in the browser. It only reads: nothing is changed. Best run without heavy programs open. About a minute."),
                EseguiLungo     = av => _cureDiWindows.RapportoEnergia(av).Riuscita,
                Rilettura       = rilettaDiWindows,
            };
            // Store re-registration, the last entry served by _cureDiWindows and its shared
            // reread. It is separate from store.ripara above, which works on _dottoreStore and is
            // Reversibile; this one sets Reversibile false.
            yield return new Risoluzione
            {
                Chiave          = "store.riregistra",
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 3,
                Reversibile        = false,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Registra di nuovo lo Store", "Re-register the Store"),
                Titolo          = Loc.T("Nuova registrazione dello Store", "Store re-registration"),
                Domanda         = Loc.T("Registrare di nuovo lo Store di Microsoft?", "Re-register the Microsoft Store?"),
                Pulsante        = Loc.T("Registra di nuovo", "Re-register"),
                Durata          = Loc.T("meno di un minuto", "less than a minute"),
                Conferma        = Loc.T(
                    "Serve quando lo Store di Microsoft non si apre o si chiude subito. Windows registra di nuovo lo Store usando i file che ha già: non scarica niente, non toglie niente e le app installate restano come sono. È il rimedio indicato da Microsoft. Non cambia impostazioni: non c'è niente da annullare. Meno di un minuto.",
                    "Useful when the Microsoft Store doesn't open or closes right away. Windows re-registers the Store using the files it already has: nothing is downloaded, nothing is removed and installed apps stay as they are. It's the remedy indicated by Microsoft. No setting changes: there is nothing to undo. Less than a minute."),
                EseguiLungo     = av => _cureDiWindows.RiregistraLoStore(av).Riuscita,
                Rilettura       = rilettaDiWindows,
            };

            // ----------------------------------------------------------------- CARATTERI
            yield return new Risoluzione
            {
                Chiave          = "caratteri.cache",
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 1,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ricostruisci", "Rebuild"),
                Titolo          = Loc.T("Ricostruzione della cache dei caratteri", "Font cache rebuild"),
                Domanda         = Loc.T("Ricostruire la cache dei caratteri?", "Rebuild the font cache?"),
                Pulsante        = Loc.T("Ricostruisci la cache", "Rebuild the cache"),
                Durata          = Loc.T("pochi secondi", "a few seconds"),
                Conferma        = Loc.T(
                    "Serve quando i caratteri appaiono storti, con simboli al posto delle lettere, o mancano nei menu. Il servizio di Windows che tiene la cache dei caratteri viene fermato, i file della cache vengono messi da parte (non cancellati) in una cartella di BraleTra con la data, poi il servizio riparte e Windows rifà la cache man mano. Nessun carattere viene installato o tolto e nessun documento viene toccato. I programmi già aperti vanno chiusi e riaperti per usarla; a volte serve un riavvio del computer. Da “Cosa è cambiato” la cache di prima torna al suo posto. Pochi secondi.",
                    "Useful when fonts look garbled, show symbols instead of letters, or are missing in menus. The Windows service that keeps the font cache is stopped, the cache files are set aside (not deleted) in a BraleTra folder with the date, then the service restarts and Windows rebuilds the cache as needed. No font is installed or removed and no document is touched. Programs already open must be closed and reopened to use it; sometimes a restart of the computer is needed. From “What changed” the previous cache goes back in place. A few seconds."),
                EseguiLungo     = av => _dottoreCaratteri.RicostruisciCache(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreCaratteri.UltimaRiparazione,
                                  Loc.T("Ricostruzione non riuscita: niente è stato toccato.", "Rebuild failed: nothing was touched.")),
            };

            // ----------------------------------------------------------------- AVVIO DI WINDOWS
            // La domanda, il pulsante e la conferma si scrivono su ciò che è stato trovato fuori
            // posto nella configurazione di avvio.
            yield return new Risoluzione
            {
                Chiave          = "avvio.windows-ripara",
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 5,
                Reversibile        = true,
                SicuraInAutomatico = false,
                InvitoDopo         = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Riparazione dell'avvio di Windows", "Windows startup repair"),
                Domanda         = Loc.T("Riparare l'avvio di Windows?", "Repair Windows startup?"),
                DomandaAdesso   = () => _avvioWindows.DomandaPerLaConferma(),
                Pulsante        = Loc.T("Ripara l'avvio", "Repair startup"),
                PulsanteAdesso  = () => _avvioWindows.PulsantePerLaConferma(),
                Durata          = Loc.T("meno di un minuto; fino a qualche minuto se va riacceso l'ambiente di ripristino", "less than a minute; up to a few minutes if the recovery environment must be turned back on"),
                Conferma        = Loc.T(
                    "BraleTra legge la configurazione di avvio di Windows e corregge solo ciò che trova fuori posto: partenza fissa in modalità provvisoria, riparazione automatica o ambiente di ripristino spenti, questo Windows assente dal menu di avvio. Prima salva una copia completa della configurazione; senza quella copia non tocca niente. Da “Cosa è cambiato” si rimettono le scelte cambiate (modalità provvisoria, riparazione automatica, errori ignorati, ambiente di ripristino); un guasto che impediva a Windows di partire, una volta sistemato, non si rimette. La copia salvata resta nel computer.",
                    "BraleTra reads the Windows boot configuration and fixes only what it finds out of place: fixed safe-mode start, automatic repair or recovery environment off, this Windows missing from the boot menu. First it saves a full copy of the configuration; without that copy it touches nothing. From “What changed” the changed choices can be put back (safe mode, automatic repair, ignored errors, recovery environment); a fault that kept Windows from starting, once fixed, is not put back. The saved copy stays on the computer."),
                ConfermaAdesso  = () => _avvioWindows.TestoPerLaConferma(),
                EseguiLungo     = av => _avvioWindows.Ripara(av).Riuscita,
                Rilettura       = ok => RilettaDalDottore(ok, _avvioWindows.Ultima,
                                  Loc.T("Non riuscita: l'avvio non è stato toccato.", "Failed: startup wasn't touched.")),
            };

            // ----------------------------------------------------------------- DEFINIZIONI ANTIVIRUS
            yield return new Risoluzione
            {
                Chiave          = "antivirus.aggiorna-definizioni",
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 5,
                Reversibile        = false,
                SicuraInAutomatico = true,
                Etichetta       = Loc.T("Aggiorna le definizioni", "Update the definitions"),
                Titolo          = Loc.T("Aggiornamento delle definizioni dell'antivirus", "Antivirus definitions update"),
                Domanda         = Loc.T("Aggiornare le definizioni di Microsoft Defender?", "Update Microsoft Defender's definitions?"),
                Pulsante        = Loc.T("Aggiorna adesso", "Update now"),
                Durata          = Loc.T("da pochi secondi a cinque minuti", "a few seconds to five minutes"),
                Conferma        = Loc.T(
                    "A Microsoft Defender viene chiesto di scaricare adesso le definizioni nuove (l'elenco delle minacce che riconosce) dai server di Microsoft: serve la connessione a internet. Non cambia nessuna impostazione e non tocca nessun file. Alla fine BraleTra rilegge di quando sono le definizioni e scrive quello. Da pochi secondi a cinque minuti.",
                    "Microsoft Defender is asked to download the new definitions now (the list of threats it recognizes) from Microsoft's servers: an internet connection is needed. No setting is changed and no file is touched. At the end BraleTra checks how recent the definitions are and reports that. A few seconds to five minutes."),
                EseguiLungo     = av => _dottoreAntivirus.AggiornaDefinizioni(av).Riuscita,
                Rilettura       = ok => RilettaDalDottore(ok, _dottoreAntivirus.UltimoAggiornamento,
                                  Loc.T("Le definizioni non si sono potute aggiornare.", "The definitions couldn't be updated.")),
            };

            // ----------------------------------------------------------------- IMPOSTAZIONI DI WINDOWS
            yield return new Risoluzione
            {
                Chiave = "schermi.impostazioni", Modo = ModoRisoluzione.ApreWindows,
                Etichetta = Loc.T("Apri le impostazioni dello schermo", "Open the display settings"),
                Titolo = Loc.T("Schermo nelle Impostazioni", "Display in Settings"),
                Domanda = Loc.T("Aprire Schermo nelle Impostazioni?", "Open Display in Settings?"),
                Pulsante = Loc.T("Apri le impostazioni", "Open the settings"),
                Esegui = () => Apri.SchermataDiWindows("ms-settings:display").Length == 0,
                Rilettura = riuscita => new EsitoRisoluzione { Stato = riuscita ? StatoEsito.Avviata : StatoEsito.NonRiuscita,
                    Testo = riuscita ? Loc.T("Aperte le impostazioni dello schermo: in “Più schermi” scegli “Estendi” o “Duplica” per accendere il monitor collegato; se non compare, premi “Rileva”.", "The display settings opened: under “Multiple displays” choose “Extend” or “Duplicate” to turn on the connected monitor; if it doesn't show, press “Detect”.") : Loc.T("Le impostazioni dello schermo non si sono aperte. Si trovano nelle Impostazioni di Windows, alla voce Sistema, Schermo; oppure premi Win+P.", "The display settings didn't open. They are in the Windows Settings, under System, Display; or press Win+P.") },
            };
            // Opens the Printers and scanners settings page. Success is read from an empty
            // returned string, as for the other ms-settings addresses. The success text tells the
            // reader how to set the default printer. No state is kept between Esegui and
            // Rilettura: the reread builds its whole result from the boolean alone.
            yield return new Risoluzione
            {
                Chiave = "stampa.impostazioni", Modo = ModoRisoluzione.ApreWindows,
                Etichetta = Loc.T("Scegli la stampante predefinita", "Choose the default printer"),
                Titolo = Loc.T("Stampanti e scanner nelle Impostazioni", "Printers and scanners in Settings"),
                Domanda = Loc.T("Aprire Stampanti e scanner nelle Impostazioni?", "Open Printers and scanners in Settings?"),
                Pulsante = Loc.T("Apri stampanti e scanner", "Open printers and scanners"),
                Esegui = () => Apri.SchermataDiWindows("ms-settings:printers").Length == 0,
                Rilettura = riuscita => new EsitoRisoluzione { Stato = riuscita ? StatoEsito.Avviata : StatoEsito.NonRiuscita,
                    Testo = riuscita ? Loc.T("Aperta la pagina Stampanti e scanner: scegli la stampante che usi di solito e premi “Imposta come predefinita”. Se il pulsante non c'è, spegni prima “Consenti a Windows di gestire la stampante predefinita”.", "The Printers and scanners page opened: pick the printer you usually use and press “Set as default”. If the button isn't there, first turn off “Let Windows manage my default printer”.") : Loc.T("La pagina Stampanti e scanner non si è aperta. Si trova nelle Impostazioni di Windows, alla voce Bluetooth e dispositivi.", "The Printers and scanners page didn't open. It's in the Windows Settings, under Bluetooth and devices.") },
            };

            // ----------------------------------------------------------------- PROFILO
            yield return new Risoluzione
            {
                Chiave          = "profilo.salva-copia",
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 1,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Salva la copia", "Save the copy"),
                Titolo          = Loc.T("Copia della chiave dei profili", "Copy of the profiles key"),
                Domanda         = Loc.T("Copiare la chiave dei profili?", "Copy the profiles key?"),
                Pulsante        = Loc.T("Copia la chiave", "Copy the key"),
                Conferma        = Loc.T(
                    "Viene salvata una copia della chiave del registro di sistema che elenca i profili (ProfileList) in un file nella cartella dei ripristini di BraleTra: il registro viene solo letto, non modificato. Serve come riserva prima di qualunque intervento a mano sul profilo; non cambia niente e non c'è niente da annullare.",
                    "A copy of the registry key that lists the profiles (ProfileList) is saved to a file in the BraleTra restore folder: the registry is only read, not modified. It serves as a backup before any manual intervention on the profile; it changes nothing and there is nothing to undo."),
                EseguiLungo     = av => _dottoreProfilo.SalvaCopia(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreProfilo.UltimaRiparazione,
                                  Loc.T("Copia non salvata: il registro non è stato toccato.", "Copy not saved: the registry wasn't touched.")),
            };

            // ----------------------------------------------------------------- WI-FI
            yield return new Risoluzione
            {
                Chiave          = "wifi.risparmio",
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 1,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Risparmio energia del Wi-Fi tolto", "Wi-Fi power saving removed"),
                Domanda         = Loc.T("Togliere il risparmio energia del Wi-Fi?", "Remove the Wi-Fi power saving?"),
                Pulsante        = Loc.T("Togli il risparmio energia", "Remove power saving"),
                Conferma        = Loc.T(
                    "Windows non potrà più spegnere la scheda Wi-Fi per risparmiare energia (la casella di Gestione dispositivi), e il piano di risparmio energia terrà la scheda wireless a prestazioni massime, a corrente e a batteria. A batteria il portatile può consumare un po' di più. La parte della scheda vale dal prossimo riavvio. I valori di prima restano in “Cosa è cambiato”, da dove si rimettono. Pochi secondi.",
                    "Windows will no longer be able to turn off the Wi-Fi card to save power (the Device Manager box), and the power plan will keep the wireless card at maximum performance, plugged in and on battery. On battery the laptop may use a little more power. The card part applies from the next restart. The previous values stay in “What changed”, from where they can be put back. A few seconds."),
                EseguiLungo     = av => _dottoreWifi.TogliRisparmio(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreWifi.UltimaRiparazione,
                                  Loc.T("Niente è cambiato.", "Nothing changed.")),
            };

            // ----------------------------------------------------------------- DRIVER
            yield return new Risoluzione
            {
                Chiave          = "driver.torna-precedente",
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 3,
                PuntoDiRipristino = true,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Ritorno al driver precedente", "Going back to the previous driver"),
                Domanda         = Loc.T("Rimettere il driver precedente?", "Put the previous driver back?"),
                Pulsante        = Loc.T("Rimetti il driver precedente", "Put the previous driver back"),
                Conferma        = Loc.T(
                    "Prima viene creato un punto di ripristino. Poi il dispositivo che non va torna alla versione precedente dello stesso driver, che è già nel computer: niente da scaricare. Il driver di adesso resta nel computer, e da “Cosa è cambiato” si rimette. Dopo si ricontrolla se il dispositivo funziona. Lo schermo può spegnersi un attimo se è la scheda video. Un paio di minuti.",
                    "First a restore point is created. Then the device that doesn't work goes back to the previous version of the same driver, which is already on the computer: nothing to download. The current driver stays on the computer, and it can be put back from “What changed”. Afterwards the device is checked again. The screen may go dark for a moment if it's the graphics card. A couple of minutes."),
                ConfermaAdesso  = () => _dottoreDriver.ConfermaAdesso(),
                EseguiLungo     = av => _dottoreDriver.TornaAlPrecedente(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreDriver.UltimaRiparazione,
                                  Loc.T("Il driver non è cambiato.", "The driver didn't change.")),
            };
            // Installs the matching driver already on the machine. Like the other driver entries
            // and schermata-blu.torna-driver, it rereads _dottoreDriver.UltimaRiparazione, so the
            // most recent driver operation decides the text. ConfermaAdesso calls
            // ConfermaNelComputer when invoked, so the confirmation can describe the device found
            // at that moment. PuntoDiRipristino is set, as for every driver entry that changes a
            // driver.
            yield return new Risoluzione
            {
                Chiave          = "driver.rimetti-nel-computer",
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 3,
                PuntoDiRipristino = true,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Driver adatto messo", "Suitable driver installed"),
                Domanda         = Loc.T("Mettere il driver adatto, già nel computer?", "Install the suitable driver, already on the computer?"),
                Pulsante        = Loc.T("Metti il driver adatto", "Install the suitable driver"),
                Conferma        = Loc.T(
                    "Prima viene creato un punto di ripristino. Poi il dispositivo che non va riceve il driver adatto che è già nel computer, quello che Windows stesso sceglierebbe: niente da scaricare. Dopo si ricontrolla se il dispositivo funziona.",
                    "First a restore point is created. Then the device that doesn't work gets the suitable driver that is already on the computer, the one Windows itself would choose: nothing to download. Afterwards the device is checked again."),
                ConfermaAdesso  = () => _dottoreDriver.ConfermaNelComputer(),
                EseguiLungo     = av => _dottoreDriver.RimettiNelComputer(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreDriver.UltimaRiparazione,
                                  Loc.T("Il driver non è cambiato.", "The driver didn't change.")),
            };
            // La ricerca non installa niente: dice soltanto cosa ha trovato.
            yield return new Risoluzione
            {
                Chiave          = "driver.cerca-windows-update",
                Reversibile        = false,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 6,
                PuntoDiRipristino = false,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Cerca", "Search"),
                Titolo          = Loc.T("Ricerca di un driver su Windows Update", "Search for a driver on Windows Update"),
                Domanda         = Loc.T("Chiedere a Windows Update un driver per il dispositivo che non va?", "Ask Windows Update for a driver for the device that doesn't work?"),
                Pulsante        = Loc.T("Cerca su Windows Update", "Search Windows Update"),
                Conferma        = Loc.T(
                    "BraleTra chiede a Windows Update se ha un driver scritto per il dispositivo che non va. La ricerca non installa e non cambia niente: dice cosa ha trovato, e si installa solo dopo, se lo scegli. Fino a qualche minuto.",
                    "BraleTra asks Windows Update whether it has a driver written for the device that doesn't work. The search installs and changes nothing: it says what it found, and it's installed only afterwards, if you choose it. Up to a few minutes."),
                EseguiLungo     = av => _dottoreDriver.CercaSuWindowsUpdate(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreDriver.UltimaRiparazione,
                                  Loc.T("La ricerca non è riuscita.", "The search didn't succeed.")),
            };
            // Installs the driver found on Windows Update, with a 25-minute cap against 6 for the
            // search entry above. The search installs nothing and has PuntoDiRipristino false;
            // this entry sets it true and is Reversibile. ConfermaAdesso is computed by
            // ConfermaDaWindowsUpdate each time it is requested.
            yield return new Risoluzione
            {
                Chiave          = "driver.da-windows-update",
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 25,
                PuntoDiRipristino = true,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Driver di Windows Update installato", "Windows Update driver installed"),
                Domanda         = Loc.T("Installare il driver trovato da Windows Update?", "Install the driver found by Windows Update?"),
                Pulsante        = Loc.T("Installa il driver", "Install the driver"),
                Conferma        = Loc.T(
                    "Prima viene creato un punto di ripristino. Poi Windows Update scarica e installa il driver trovato per il dispositivo che non va, e solo quello. Il driver di adesso, se c'è, resta nel computer e da “Cosa è cambiato” si rimette. Dopo si ricontrolla se il dispositivo funziona.",
                    "First a restore point is created. Then Windows Update downloads and installs the driver found for the device that doesn't work, and only that. The current driver, if there is one, stays on the computer and can be put back from “What changed”. Afterwards the device is checked again."),
                ConfermaAdesso  = () => _dottoreDriver.ConfermaDaWindowsUpdate(),
                EseguiLungo     = av => _dottoreDriver.InstallaDaWindowsUpdate(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreDriver.UltimaRiparazione,
                                  Loc.T("Il driver non è cambiato.", "The driver didn't change.")),
            };

            // ----------------------------------------------------------------- OUTLOOK
            yield return new Risoluzione
            {
                Chiave          = "outlook.componente-spento",
                DaRemotoConConferma = true,
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 1,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Componente aggiuntivo di Outlook spento", "Outlook add-in turned off"),
                Domanda         = Loc.T("Spegnere il componente aggiuntivo che fa chiudere Outlook?", "Turn off the add-in that makes Outlook close?"),
                Pulsante        = Loc.T("Spegni il componente aggiuntivo", "Turn off the add-in"),
                Conferma        = Loc.T(
                    "Il componente aggiuntivo indicato dalle chiusure di Outlook viene spento: non viene disinstallato e la posta non si tocca. Outlook deve essere chiuso. Da “Cosa è cambiato” si riaccende. Pochi secondi.",
                    "The add-in pointed to by Outlook's crashes is turned off: it isn't uninstalled and the mail isn't touched. Outlook must be closed. It can be turned back on from “What changed”. A few seconds."),
                EseguiLungo     = av => _dottoreOutlook.SpegniAddIn(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreOutlook.UltimaRiparazione,
                                  Loc.T("Niente è cambiato.", "Nothing changed.")),
            };
            // Mail cache rebuild for Outlook, sharing _dottoreOutlook and its UltimaRiparazione
            // with the add-in entry above. Both are DaRemotoConConferma and Reversibile. The
            // confirmation is computed by the lambda that follows instead of a fixed method call.
            yield return new Risoluzione
            {
                Chiave          = "outlook.cache-rifatta",
                DaRemotoConConferma = true,
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 1,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Cache della posta di Outlook rifatta", "Outlook mail cache rebuilt"),
                Domanda         = Loc.T("Mettere da parte la cache della posta di Outlook?", "Set the Outlook mail cache aside?"),
                Pulsante        = Loc.T("Rifai la cache della posta", "Rebuild the mail cache"),
                Conferma        = Loc.T(
                    "Il file .ost è una copia della casella di posta che sta sul server: viene messo da parte accanto a quello di adesso, con un altro nome, non cancellato. Alla prossima apertura Outlook riscarica la posta dal server (con tanta posta ci vuole un po'). Outlook deve essere chiuso. Da “Cosa è cambiato” si rimette com'era.",
                    "The .ost file is a copy of the mailbox that lives on the server: it's set aside next to the current one, under another name, not deleted. The next time Outlook opens, it downloads the mail again from the server (with a lot of mail it takes a while). Outlook must be closed. It can be put back from “What changed”."),
                // La conferma nomina il file trovato; senza file resta quella scritta sopra.
                ConfermaAdesso  = () =>
                {
                    // Rileva() is called each time the confirmation is requested, with nothing
                    // cached here. So a cache file that appeared or vanished since the last
                    // request is reflected at once.
                    var cache = _dottoreOutlook.Rileva().CacheDaRifare;
                    // A null cache gives an empty string; otherwise the static ConfermaDellaCache
                    // builds the text from the cache object found.
                    return cache == null ? "" : DottoreOutlook.ConfermaDellaCache(cache);
                },
                EseguiLungo     = av => _dottoreOutlook.RifaiCache(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreOutlook.UltimaRiparazione,
                                  Loc.T("Niente è cambiato.", "Nothing changed.")),
            };

            // ----------------------------------------------------------------- ONEDRIVE
            yield return new Risoluzione
            {
                Chiave          = "onedrive.avvia",
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 1,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("OneDrive avviato", "OneDrive started"),
                Domanda         = Loc.T("Avviare OneDrive?", "Start OneDrive?"),
                Pulsante        = Loc.T("Avvia OneDrive", "Start OneDrive"),
                Conferma        = Loc.T(
                    "OneDrive viene aperto come lo apri tu, e riprende a sincronizzare i file. Non c'è niente da annullare: si chiude dall'icona vicino all'orologio.",
                    "OneDrive starts the same way as when you open it yourself, and resumes syncing files. Nothing to undo: you can close it from the icon near the clock."),
                EseguiLungo     = av => _dottoreOneDrive.Avvia(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreOneDrive.UltimaRiparazione,
                                  Loc.T("OneDrive non è partito.", "OneDrive didn't start.")),
            };
            // Removes the OneDrive block and then starts OneDrive. It shares
            // _dottoreOneDrive.UltimaRiparazione with onedrive.avvia, so its reread also reflects
            // the latest call on that object. It is marked DaRemotoConConferma and Reversibile,
            // unlike onedrive.avvia, which has neither.
            yield return new Risoluzione
            {
                Chiave          = "onedrive.sblocca",
                DaRemotoConConferma = true,
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 1,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Blocco di OneDrive tolto", "OneDrive block removed"),
                Domanda         = Loc.T("Togliere il blocco di OneDrive?", "Remove the OneDrive block?"),
                Pulsante        = Loc.T("Togli il blocco", "Remove the block"),
                Conferma        = Loc.T(
                    "Viene tolto il criterio “Impedisci l'utilizzo di OneDrive”, poi OneDrive si avvia. Solo su un computer non di un'organizzazione. Il valore di prima resta in “Cosa è cambiato”, da dove si rimette.",
                    "The “Prevent the usage of OneDrive” policy is removed, then OneDrive starts. Only on a computer not belonging to an organization. The previous value stays in “What changed”, from where it can be put back."),
                EseguiLungo     = av => _dottoreOneDrive.TogliBlocco(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreOneDrive.UltimaRiparazione,
                                  Loc.T("Niente è cambiato.", "Nothing changed.")),
            };

            // ----------------------------------------------------------------- SCHERMATA BLU
            // Il dispositivo indicato dalle schermate blu torna al driver precedente; se non ce
            // n'è uno da indicare, non si tocca niente.
            yield return new Risoluzione
            {
                Chiave          = "schermata-blu.torna-driver",
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 3,
                PuntoDiRipristino = true,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Ritorno al driver precedente", "Going back to the previous driver"),
                Domanda         = Loc.T("Rimettere il driver precedente del dispositivo indicato dalle schermate blu?", "Put back the previous driver of the device named by the blue screens?"),
                Pulsante        = Loc.T("Torna al driver precedente", "Go back to the previous driver"),
                Conferma        = Loc.T(
                    "Prima viene creato un punto di ripristino. Poi il dispositivo indicato dalle schermate blu torna alla versione precedente dello stesso driver, che è già nel computer: niente da scaricare. Il driver di adesso resta nel computer, e da “Cosa è cambiato” si rimette. Da lì in avanti BraleTra conta le schermate blu. Lo schermo può spegnersi un attimo se è la scheda video. Un paio di minuti.",
                    "First a restore point is created. Then the device named by the blue screens goes back to the previous version of the same driver, which is already on the computer: nothing to download. The current driver stays on the computer, and it can be put back from “What changed”. From then on BraleTra counts the blue screens. The screen may go dark for a moment if it's the graphics card. A couple of minutes."),
                EseguiLungo     = av =>
                {
                    // The device to roll back comes from a fresh detection by _dottoreSchermataBlu
                    // at run time, not from the moment the entry was built.
                    var ritorno = _dottoreSchermataBlu.Rileva().Ritorno;
                    // && short-circuits: when Ritorno is null, TornaAlPrecedente is not called and
                    // the run returns false. This uses the overload that takes the detected
                    // device, unlike driver.torna-precedente, which calls TornaAlPrecedente(av).
                    // The reread then reads _dottoreDriver, not _dottoreSchermataBlu.
                    return ritorno != null && _dottoreDriver.TornaAlPrecedente(ritorno, av).Riuscita;
                },
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreDriver.UltimaRiparazione,
                                  Loc.T("Il driver non è cambiato.", "The driver didn't change.")),
            };

            // ----------------------------------------------------------------- PARTIZIONE EFI
            yield return new Risoluzione
            {
                Chiave          = "windows-update.efi",
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 1,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Soluzione di Microsoft per la partizione EFI", "Microsoft's fix for the EFI partition"),
                Domanda         = Loc.T("Applicare la soluzione di Microsoft per la partizione EFI piena?", "Apply Microsoft's fix for the full EFI partition?"),
                Pulsante        = Loc.T("Applica la soluzione", "Apply the fix"),
                Conferma        = Loc.T(
                    "Viene scritta l'impostazione che Microsoft indica per l'errore 0x800f0922 con la partizione EFI piena (EspPaddingPercent a 0). Nessun file della partizione EFI viene toccato. Serve un riavvio, poi Windows Update riprova l'aggiornamento. Il valore di prima resta in “Cosa è cambiato”, da dove si rimette.",
                    "The setting Microsoft gives for error 0x800f0922 with a full EFI partition is written (EspPaddingPercent to 0). No file in the EFI partition is touched. A restart is needed, then Windows Update tries the update again. The previous value stays in “What changed”, from where it can be put back."),
                EseguiLungo     = av => _riparazioneEfi.Applica(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _riparazioneEfi.UltimaRiparazione,
                                  Loc.T("Niente è cambiato.", "Nothing changed.")),
            };

            // ----------------------------------------------------------------- PROFILO TEMPORANEO
            yield return new Risoluzione
            {
                Chiave          = "profilo.ripara",
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 1,
                SicuraInAutomatico = false,
                InvitoDopo         = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Riparazione del profilo", "Profile repair"),
                Domanda         = Loc.T("Riparare il profilo?", "Repair the profile?"),
                Pulsante        = Loc.T("Ripara il profilo", "Repair the profile"),
                Conferma        = Loc.T(
                    "Prima viene salvata una copia della chiave del registro di sistema che elenca i profili (ProfileList). Poi la riparazione viene preparata e si completa al prossimo riavvio, prima dell'accesso: la voce del tuo profilo torna a puntare alla cartella dove stanno i tuoi file, e la voce temporanea viene tolta. Nessuna cartella viene spostata o cancellata. Dopo il riavvio BraleTra controlla che abbia funzionato; da “Cosa è cambiato” si può rimettere com'era.",
                    "First a copy of the registry key that lists the profiles (ProfileList) is saved. Then the repair is prepared and completes at the next restart, before sign-in: your profile entry points again to the folder where your files are, and the temporary entry is removed. No folder is moved or deleted. After the restart BraleTra checks that it worked; it can be put back from “What changed”."),
                EseguiLungo     = av => _dottoreProfilo.Ripara(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreProfilo.UltimaRiparazione,
                                  Loc.T("Riparazione non preparata: il registro non è stato toccato.", "Repair not prepared: the registry wasn't touched.")),
            };

            // ----------------------------------------------------------------- SPAZIO NASCOSTO
            yield return new Risoluzione
            {
                Chiave          = "spazio.componenti",
                NonSiAnnulla       = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 30,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Pulizia dell'archivio dei componenti", "Component store cleanup"),
                Domanda         = Loc.T("Pulire l'archivio dei componenti?", "Clean up the component store?"),
                Pulsante        = Loc.T("Pulisci l'archivio", "Clean up the store"),
                Conferma        = Loc.T(
                    "Parte la pulizia di Microsoft dell'archivio dei componenti di Windows: toglie le versioni vecchie dei file già sostituite dagli aggiornamenti. Lo spazio che si libera può essere meno dei GB mostrati: si tolgono solo le versioni vecchie, non tutto l'archivio (il resto serve a Windows e non si tocca). Non tocca file personali, programmi o impostazioni; non chiede riavvio; può durare da uno a molti minuti. Gli aggiornamenti installati restano disinstallabili. Non si annulla: le versioni vecchie tolte non tornano, ma non servivano più.",
                    "Microsoft's own cleanup of the Windows component store runs: it removes old versions of files already replaced by updates. The space freed can be less than the GB shown: only the old versions are removed, not the whole store (the rest is needed by Windows and isn't touched). It touches no personal files, programs or settings; no restart needed; it can take from one to many minutes. Installed updates can still be uninstalled. It can't be undone: the old versions removed don't come back, but they were no longer needed."),
                Durata          = Loc.T("Può durare parecchi minuti: il computer resta usabile.", "It can take many minutes: the computer stays usable."),
                EseguiLungo     = av => _dottoreSpazioNascosto.Ripara(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreSpazioNascosto.UltimaRiparazione,
                                  Loc.T("Pulizia non riuscita: niente è stato toccato.", "Cleanup failed: nothing was touched.")),
            };

            // ----------------------------------------------------------------- MICROFONO E WEBCAM
            yield return new Risoluzione
            {
                Chiave          = "microfono-webcam.ripara",
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 2,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Riparazione di microfono e webcam", "Microphone and webcam repair"),
                Domanda         = Loc.T("Riparare microfono e webcam?", "Repair the microphone and webcam?"),
                Pulsante        = Loc.T("Ripara microfono e webcam", "Repair microphone and webcam"),
                Conferma        = Loc.T(
                    "La webcam o il microfono in errore vengono riavviati; se sono disattivati in Gestione dispositivi o nel pannello Audio di Windows vengono riattivati, e resta scritto in “Cosa è cambiato”, da dove si disattivano di nuovo. I permessi Privacy di Windows e un driver mancante non si toccano da qui: vengono segnalati. Nessun file viene toccato.",
                    "The webcam or microphone in error is restarted; if disabled in Device Manager or in the Windows Sound panel it is re-enabled, and it's recorded in “What changed”, where you can disable it again. Windows Privacy permissions and a missing driver aren't touched from here: they are reported. No files are touched."),
                EseguiLungo     = av => _dottoreMicrofonoWebcam.Ripara(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreMicrofonoWebcam.UltimaRiparazione,
                                  Loc.T("Riparazione non riuscita: niente è stato toccato.", "Repair failed: nothing was touched.")),
            };

            // ----------------------------------------------------------------- PROCESSI
            // Il servizio che occupa il computer viene solo fermato; il programma invece si chiude,
            // e la chiusura non si annulla.
            yield return new Risoluzione
            {
                Chiave          = "processo.calma",
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 1,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Sospensione del servizio che occupa il computer", "Pausing the service that is slowing the computer"),
                Domanda         = Loc.T("Fermare per ora il servizio che occupa il computer?", "Pause the service that is slowing the computer?"),
                Pulsante        = Loc.T("Ferma il servizio", "Pause the service"),
                Conferma        = Loc.T(
                    "Il servizio di Windows che sta occupando il computer (l'indicizzazione dei file, Windows Search, o la prelettura dei programmi, SysMain) viene fermato, non disattivato: riparte da solo al prossimo avvio di Windows, e prima ancora si fa ripartire da “Cosa è cambiato”. Nessun file viene toccato. Finché è fermo, la ricerca di Windows lavora senza indice (più lenta) o i programmi si aprono senza prelettura.",
                    "The Windows service that is slowing the computer (file indexing, Windows Search, or program prefetching, SysMain) is stopped, not disabled: it restarts on its own at the next Windows boot, and before that you can restart it from “What changed”. No files are touched. While it's stopped, Windows search works without the index (slower) or programs open without prefetching."),
                EseguiLungo     = av => _dottoreProcesso.Calma(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreProcesso.UltimaRiparazione,
                                  Loc.T("Non riuscito: niente è stato toccato.", "Failed: nothing was touched.")),
            };
            yield return new Risoluzione
            {
                Chiave          = "processo.chiudi",
                NonSiAnnulla       = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 1,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                Titolo          = Loc.T("Chiusura del programma che occupa il computer", "Closing the program that is slowing the computer"),
                Domanda         = Loc.T("Chiudere il programma che occupa il computer?", "Close the program that is slowing the computer?"),
                DomandaAdesso   = () => _dottoreProcesso.DomandaDiChiusura(),
                Pulsante        = Loc.T("Chiudi il programma", "Close the program"),
                Conferma        = Loc.T(
                    "Il programma che sta usando più processore o più disco (quello indicato nel riquadro) viene chiuso. Il lavoro non salvato in quel programma si perde, e la chiusura non si annulla: se serviva, riaprilo. Windows, i servizi e i programmi di sicurezza non si toccano mai. Poi BraleTra ricontrolla i consumi.",
                    "The program using the most processor or disk (the one named in the panel) is closed. Unsaved work in that program is lost, and closing it can't be undone: if it was needed, reopen it. Windows, services and security programs are never touched. Then BraleTra checks consumption again."),
                EseguiLungo     = av => _dottoreProcesso.Chiudi(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreProcesso.UltimaRiparazione,
                                  Loc.T("Chiusura non riuscita.", "Closing failed.")),
            };

            // ----------------------------------------------------------------- MEMORIA
            yield return new Risoluzione
            {
                Chiave          = "memoria.riavvia-chi-cresce",
                NonSiAnnulla       = true,
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 2,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Riavvia", "Restart"),
                Titolo          = Loc.T("Riavvio del programma che perde memoria", "Restarting the program that leaks memory"),
                Domanda         = Loc.T("Riavviare il programma che perde memoria?", "Restart the program that leaks memory?"),
                DomandaAdesso   = () => _dottoreMemoria.DomandaDiRiavvio(),
                Pulsante        = Loc.T("Riavvia il programma", "Restart the program"),
                Conferma        = Loc.T(
                    "Il programma indicato nella scheda Memoria riceve la stessa richiesta della X della sua finestra: se hai lavoro non salvato, è lui a chiederti se salvarlo. BraleTra non lo chiude mai a forza: se resta aperto, te lo dice e non tocca altro. Appena si è chiuso, la memoria che aveva preso torna a Windows; poi BraleTra lo riapre (coi tuoi permessi normali) e ti dice quanta memoria usava prima e quanta adesso. Le schede o i documenti aperti non sempre tornano da soli: dipende dal programma. Il riavvio non si annulla. Windows e i programmi di sicurezza non si toccano mai.",
                    "The program named on the Memory card gets the same request as the X on its window: if you have unsaved work, it's the program that asks whether to save it. BraleTra never forces it closed: if it stays open, it tells you and touches nothing else. As soon as it has closed, the memory it had taken goes back to Windows; then BraleTra reopens it (with your normal permissions) and tells you how much memory it used before and how much now. Open tabs or documents don't always come back on their own: it depends on the program. The restart can't be undone. Windows and security programs are never touched."),
                EseguiLungo     = av => _dottoreMemoria.RiavviaChiCresce(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreMemoria.UltimaRiparazione,
                                  Loc.T("Riavvio non riuscito.", "Restart failed.")),
            };

            // ----------------------------------------------------------------- BATTERIA
            yield return new Risoluzione
            {
                Chiave          = "batteria.rapporto",
                Modo            = ModoRisoluzione.Esegue,
                MinutiMassimi   = 2,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Crea il rapporto", "Create the report"),
                Titolo          = Loc.T("Rapporto della batteria di Windows", "Windows battery report"),
                Domanda         = Loc.T("Creare il rapporto della batteria di Windows?", "Create the Windows battery report?"),
                Pulsante        = Loc.T("Crea il rapporto", "Create the report"),
                Conferma        = Loc.T(
                    "Windows scrive il suo rapporto della batteria (capacità originale e di adesso, cicli, storia della capacità, stime di durata) in una pagina nella cartella dei ripristini di BraleTra, e la pagina si apre nel browser. Legge soltanto i dati: non cambia nessuna impostazione e non c'è niente da annullare.",
                    "Windows writes its battery report (original and current capacity, cycles, capacity history, life estimates) to a page in the BraleTra restore folder, and the page opens in the browser. It only reads data: it changes no setting and there is nothing to undo."),
                EseguiLungo     = av => _dottoreBatteria.SalvaRapporto(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreBatteria.UltimaRiparazione,
                                  Loc.T("Rapporto non creato: niente è stato toccato.", "Report not created: nothing was touched.")),
            };

            // ----------------------------------------------------------------- RETE
            yield return new Risoluzione
            {
                Chiave = "rete.profondo", Reversibile = true,
                Modo = ModoRisoluzione.Esegue, MinutiMassimi = 3,
                SicuraInAutomatico = false,
                PuntoDiRipristino = true,
                Etichetta = Loc.T("Ripristino profondo", "Deep reset"),
                Titolo = Loc.T("Ripristino profondo della rete", "Deep network reset"),
                Domanda = Loc.T("Ripristinare la rete a fondo?", "Reset the network in depth?"),
                Pulsante = Loc.T("Ripristina la rete", "Reset the network"),
                Conferma = Loc.T(
                    "Le impostazioni di base della rete di Windows (Winsock e TCP/IP) tornano quelle predefinite. Si usa quando le riparazioni più semplici non bastano. Cambia impostazioni: un indirizzo fisso va reinserito, e i programmi che intervengono sulla rete (VPN, antivirus) potrebbero dover essere reinstallati. Prima di tutto le impostazioni di adesso vengono salvate; rimetterle da “Cosa è cambiato” è un tentativo, non sempre uguale a prima (le impostazioni create dal ripristino restano, e i programmi di rete potrebbero comunque dover essere reinstallati). Serve un riavvio del computer, che BraleTra non fa da solo.",
                    "The basic Windows network settings (Winsock and TCP/IP) go back to their defaults. It's used when simpler fixes aren't enough. It changes settings: a fixed address must be entered again, and programs that act on the network (VPN, antivirus) may need to be reinstalled. First of all the current settings are saved; putting them back from “What changed” is an attempt, not always identical to before (settings created by the reset stay, and network programs may still need to be reinstalled). The computer needs a restart, which BraleTra doesn't do on its own."),
                EseguiLungo = av => _dottoreRete.RipristinoProfondo(av).Riuscita,
                Rilettura   = riuscita => RilettaDalDottore(riuscita, _dottoreRete.UltimaRiparazione,
                                          Loc.T("Ripristino non riuscito: niente è stato toccato.", "Reset failed: nothing was touched.")),
            };
            // Il proxy forzato viene disattivato dopo aver copiato le impostazioni; il suo
            // indirizzo resta scritto, e se era voluto (ufficio, scuola) si rimette con un clic.
            yield return new Risoluzione
            {
                Chiave = "rete.proxy-togli", Reversibile = true,
                Modo = ModoRisoluzione.Esegue, MinutiMassimi = 1,
                SicuraInAutomatico = false,
                Etichetta = Loc.T("Ripara", "Repair"),
                Titolo = Loc.T("Disattivazione del proxy forzato", "Turning off the forced proxy"),
                Domanda = Loc.T("Disattivare il proxy forzato?", "Turn off the forced proxy?"),
                Pulsante = Loc.T("Disattiva il proxy", "Turn off the proxy"),
                Conferma = Loc.T(
                    "Nelle Impostazioni Internet c'è un proxy attivo che impedisce la connessione. Prima le impostazioni vengono copiate nella cassaforte, poi il proxy viene disattivato (il suo indirizzo resta scritto, non viene cancellato). Se il proxy era voluto (ufficio, scuola) si riattiva con un clic da “Cosa è cambiato”.",
                    "In the Internet Settings a proxy is on and prevents the connection. First the settings are backed up, then the proxy is turned off (its address is kept, not deleted). If the proxy was intended (office, school), you can turn it back on with one click from “What changed”."),
                EseguiLungo = av => _dottoreRete.RiparaProxy(av).Riuscita,
                Rilettura   = riuscita => RilettaDalDottore(riuscita, _dottoreRete.UltimaRiparazione,
                                          Loc.T("Proxy non disattivato: niente è stato toccato.", "Proxy not turned off: nothing was touched.")),
            };
            // File hosts: solo le righe che dirottano nomi noti; la copia è la prima cosa da fare,
            // commenti e voci locali restano. Da "Cosa è cambiato" il file torna com'era.
            yield return new Risoluzione
            {
                Chiave = "rete.hosts-pulisci", Reversibile = true,
                Modo = ModoRisoluzione.Esegue, MinutiMassimi = 1,
                SicuraInAutomatico = false,
                Etichetta = Loc.T("Ripara", "Repair"),
                Titolo = Loc.T("Pulizia del file hosts", "Hosts file cleanup"),
                Domanda = Loc.T("Pulire il file hosts?", "Clean up the hosts file?"),
                Pulsante = Loc.T("Pulisci il file", "Clean up the file"),
                Conferma = Loc.T(
                    "Il file hosts di Windows contiene voci che dirottano nomi noti (Microsoft, Google, antivirus, banche). Prima viene fatta una copia del file con la data, accanto all'originale; poi vengono tolte soltanto quelle voci: il resto del file non si tocca. Da “Cosa è cambiato” il file torna com'era.",
                    "The Windows hosts file contains entries that redirect known names (Microsoft, Google, antivirus, banks). First a copy of the file with the date is made, next to the original; then only those entries are removed: the rest of the file isn't touched. From “What changed” the file goes back as it was."),
                EseguiLungo = av => _dottoreRete.RiparaHosts(av).Riuscita,
                Rilettura   = riuscita => RilettaDalDottore(riuscita, _dottoreRete.UltimaRiparazione,
                                          Loc.T("File hosts non toccato.", "Hosts file not touched.")),
            };
            // DNS manuale che non risponde: si passa al DNS del router ("Cosa è cambiato" lo
            // rimette com'era).
            yield return new Risoluzione
            {
                Chiave = "rete.dns-automatico", Reversibile = true,
                Modo = ModoRisoluzione.Esegue, MinutiMassimi = 1,
                SicuraInAutomatico = false,
                Etichetta = Loc.T("Ripara", "Repair"),
                Titolo = Loc.T("DNS del router", "Router's DNS"),
                Domanda = Loc.T("Usare il DNS del router?", "Use the router's DNS?"),
                Pulsante = Loc.T("Usa il DNS del router", "Use the router's DNS"),
                Conferma = Loc.T(
                    "Sulla scheda di rete collegata il DNS è impostato a mano e non risponde. Viene messo il DNS del router (automatico, o scritto come indirizzo del router se la scheda ha l'indirizzo fisso) e svuotata la memoria dei nomi; il DNS di prima resta scritto in “Cosa è cambiato”, da dove si rimette con un clic.",
                    "On the connected network adapter the DNS is set manually and doesn't answer. The router's DNS is set (automatic, or written as the router's address if the adapter has a fixed address) and the name cache is flushed; the previous DNS is recorded in “What changed”, where you can put it back with one click."),
                EseguiLungo = av => _dottoreRete.RiparaDns(av).Riuscita,
                Rilettura   = riuscita => RilettaDalDottore(riuscita, _dottoreRete.UltimaRiparazione,
                                          Loc.T("DNS non cambiato.", "DNS not changed.")),
            };
            // Indirizzo fisso che non arriva al router: lo si chiede al router, e se non arriva
            // torna quello fisso da solo.
            yield return new Risoluzione
            {
                Chiave = "rete.indirizzo-automatico", Reversibile = true,
                Modo = ModoRisoluzione.Esegue, MinutiMassimi = 2,
                SicuraInAutomatico = false,
                Etichetta = Loc.T("Ripara", "Repair"),
                Titolo = Loc.T("Indirizzo automatico", "Automatic address"),
                Domanda = Loc.T("Far dare l'indirizzo dal router?", "Get the address from the router?"),
                Pulsante = Loc.T("Chiedi l'indirizzo al router", "Ask the router for the address"),
                Conferma = Loc.T(
                    "La scheda collegata ha l'indirizzo scritto a mano e non arriva al router. L'indirizzo viene chiesto al router di questa rete, che di solito lo dà da solo. Se entro 45 secondi non arriva, si rimette subito l'indirizzo di prima. L'indirizzo fisso di prima resta in “Cosa è cambiato”, da dove si rimette con un clic. Per qualche secondo la rete si stacca.",
                    "The connected adapter has a hand-set address and doesn't reach the router. The adapter asks this network's router for an address, which it usually gives on its own. If none arrives within 45 seconds, the previous address is put back right away. The previous fixed address stays in “What changed”, where you can put it back with one click. The network drops for a few seconds."),
                EseguiLungo = av => _dottoreRete.RiparaIndirizzo(av).Riuscita,
                Rilettura   = riuscita => RilettaDalDottore(riuscita, _dottoreRete.UltimaRiparazione,
                                          Loc.T("Indirizzo non cambiato.", "Address not changed.")),
            };
            yield return new Risoluzione
            {
                Chiave = "rete.ripristina",
                Reversibile        = true,
                Modo            = ModoRisoluzione.Esegue,
                SicuraInAutomatico = false,
                Etichetta       = Loc.T("Ripara", "Repair"),
                MinutiMassimi   = 2,
                Titolo          = Loc.T("Riparazione della rete", "Network repair"),
                Domanda         = Loc.T("Riparare la rete?", "Repair the network?"),
                Pulsante        = Loc.T("Ripara la rete", "Repair the network"),
                Conferma        = Loc.T(
                    "La connessione si interrompe per qualche secondo: si svuota la memoria dei nomi (DNS), la scheda di rete si spegne e si riaccende (solo quelle fisiche: VPN e schede virtuali non si toccano), si rilascia l'indirizzo e se ne chiede uno nuovo al router, i servizi della rete (Client DHCP, Wi-Fi) ripartono. Se una scheda di rete era disattivata in Windows viene riattivata, e resta scritto in “Cosa è cambiato”. Nessun'altra impostazione cambia. Alla fine BraleTra ricontrolla la connessione passo per passo: scheda di rete, router, DNS, internet.",
                    "The connection drops for a few seconds: the name cache (DNS) is flushed, the network adapter is turned off and on (only physical ones: VPNs and virtual adapters aren't touched), the address is released and a new one requested from the router, the network services (DHCP Client, Wi-Fi) restart. If an adapter was disabled in Windows it is re-enabled, and it's recorded in “What changed”. No other setting changes. At the end BraleTra checks the connection step by step: network adapter, router, DNS, internet."),
                EseguiLungo     = av => _dottoreRete.Ripara(av).Riuscita,
                Rilettura       = riuscita => RilettaDalDottore(riuscita, _dottoreRete.UltimaRiparazione,
                                              Loc.T("Riparazione non riuscita.", "Repair failed.")),
            };

            // ----------------------------------------------------------------- DISCO
            // Verifica del disco di Windows (chkdsk /f). Con il disco di Windows che dà segni di
            // cedimento la verifica non parte: prima va messa al sicuro una copia dei file.
            bool discoNonSano = false;
            // Drive check with repair. It uses the short Esegui with no MinutiMassimi, and sets
            // PuntoDiRipristino and ScriveMoltoSulDisco. Esegui and Rilettura both capture the
            // local discoNonSano declared just above. That variable lives in the iterator's state
            // for this enumeration, so the reread can tell a refusal for drive health apart from
            // any other failure.
            yield return new Risoluzione
            {
                Chiave = "disco.verifica",
                // Solo dalla sua scheda, confermata: chkdsk legge tutto il disco.
                Modo = ModoRisoluzione.Esegue, SicuraInAutomatico = false,
                Etichetta = Loc.T("Ripara", "Repair"),
                Titolo = Loc.T("Verifica del disco di Windows", "Windows drive check"),
                Domanda = Loc.T("Verificare il disco di Windows?", "Check the Windows drive?"),
                Pulsante = Loc.T("Verifica il disco", "Check the drive"),
                Conferma = Loc.T(
                    "Parte il controllo del disco di Windows, che corregge gli errori nella struttura dei file. Sul disco di Windows il controllo viene programmato al prossimo riavvio, e allora può durare da dieci minuti a più di un'ora. Prima di confermare conviene avere una copia dei file importanti: se il disco sta cedendo, un controllo lungo può peggiorarlo.",
                    "The Windows disk check starts and fixes errors in the file system structure. On the Windows drive the check is scheduled for the next restart, and then it can take from ten minutes to over an hour. Before confirming, make a copy of the important files: if the drive is failing, a long check can make it worse."),
                PuntoDiRipristino = true, ScriveMoltoSulDisco = true,
                Esegui = () =>
                {
                    // Reset on each run, so a refusal from an earlier click does not carry over
                    // into this run's reread.
                    discoNonSano = false;
                    // Uses the SystemDrive environment variable, and falls back to "C:" when it is
                    // not set.
                    string discoDiWindows = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
                    // TrimEnd removes any trailing colons and backslashes, so "C:\" and "C:" both
                    // become "C" before the Contains test on the list of unhealthy letters. If
                    // reading drive health throws, the catch leaves the flag false, and the check
                    // is not blocked on that account.
                    try { discoNonSano = SaluteDischi.LettereNonSane().Contains(discoDiWindows.TrimEnd(':', '\\')); } catch {}
                    // && short-circuits: RunChkdsk is never called for a drive flagged as
                    // unhealthy. In the reread, false with discoNonSano true selects the
                    // failing-drive message, and false with it false selects the administrator
                    // message. ServeRiavvio follows success.
                    return !discoNonSano && _riparazioni.RunChkdsk(discoDiWindows);
                },
                Rilettura = riuscita => new EsitoRisoluzione
                {
                    Stato = riuscita ? StatoEsito.Avviata : StatoEsito.NonRiuscita,
                    ServeRiavvio = riuscita,
                    Testo = riuscita
                        ? Loc.T("Verifica avviata nella finestra che si è aperta. Sul disco di Windows chiede se farla al prossimo riavvio: rispondi di sì (la lettera la propone la finestra: S su Windows in italiano, Y in inglese).", "Check started in the window that opened. On the Windows drive it asks whether to run it at the next restart: answer yes (the window shows the letter: Y on English Windows, S on Italian).")
                        : discoNonSano
                            ? Loc.T("La verifica non è partita: il disco di Windows ha segni di cedimento, e un controllo lungo potrebbe peggiorarlo. Prima va messa al sicuro una copia dei file (Backup e ripristino).", "The check didn't start: the Windows drive shows signs of failing, and a long check could make it worse. First make a safe copy of the files (Backup and restore).")
                            : Loc.T("La verifica non è partita: servono i permessi di amministratore.", "The check didn't start: administrator permissions are required."),
                },
            };

            // ----------------------------------------------------------------- BACKUP E SPAZIO
            yield return new Risoluzione
            {
                Chiave = "backup.copia", Modo = ModoRisoluzione.Porta,
                Etichetta = Loc.T("Fai la copia", "Make the copy"), Destinazione = typeof(BackupPage),
            };
            // La copia di salvataggio delle cartelle del backup: i file restano dove sono, si fa
            // solo una copia a parte. Si tiene il resoconto perché la rilettura dica com'è andata.
            EsitoSalvataggio ultimoSalvataggio = null;
            // Rescue copy of the backup folders, capped at 60 minutes. EseguiLungo and Rilettura
            // share the captured local ultimoSalvataggio, which is set during the run and read by
            // CopiaDiSalvataggio.Racconto in the reread. A new enumeration of Costruisci starts
            // with that local at null.
            yield return new Risoluzione
            {
                Chiave = "backup.salvataggio",
                Modo = ModoRisoluzione.Esegue, MinutiMassimi = 60,
                SicuraInAutomatico = false,
                Etichetta = Loc.T("Fai la copia adesso", "Make the copy now"),
                Titolo = Loc.T("Copia di salvataggio dei file", "Rescue copy of the files"),
                Domanda = Loc.T("Fare una copia di salvataggio dei file?", "Make a rescue copy of the files?"),
                Pulsante = Loc.T("Fai la copia", "Make the copy"),
                Conferma = Loc.T(
                    "Le cartelle del backup vengono copiate sulla destinazione del backup, in una cartella a parte (BraleTra-Salvataggio). La copia aggiunge soltanto: non cancella niente, né lì né sul computer, e non cambia le impostazioni del backup. Alla fine BraleTra ricontrolla la copia file per file e indica quanti file ci sono e quali mancano.",
                    "The backup folders are copied to the backup destination, into a separate folder (BraleTra-Salvataggio). The copy only adds: it deletes nothing, neither there nor on the computer, and it doesn't change the backup settings. At the end BraleTra checks the copy file by file and says how many are there and which are missing."),
                Durata = Loc.T("Dura da pochi minuti a un'ora, secondo quanti file ci sono. Intanto il computer si può usare; alla fine compare il resoconto, con i file copiati e quelli che mancano.", "It takes from a few minutes to an hour, depending on how many files there are. You can use the computer meanwhile; at the end the summary appears, with the files copied and those missing."),
                EseguiLungo = av =>
                {
                    // A new BackupService is created on every run; nothing is kept in a field
                    // between runs.
                    var servizio = new BackupService();
                    // The backup configuration is loaded fresh, so changes saved since the last
                    // run are used.
                    var config = servizio.Load();
                    // The drive letters from LettereDelDiscoCheCede() are passed along with the
                    // configuration and av. The whole result is kept for the reread.
                    ultimoSalvataggio = servizio.CopiaDiSalvataggioOra(config, LettereDelDiscoCheCede(), av);
                    // Success is the result's Completa flag, so a partial copy counts as a failure
                    // even if some files were copied.
                    return ultimoSalvataggio.Completa;
                },
                // La rilettura porta quanti file ci sono e quali no.
                Rilettura = riuscita => new EsitoRisoluzione
                {
                    Stato = riuscita ? StatoEsito.Riuscita : StatoEsito.NonRiuscita,
                    Testo = CopiaDiSalvataggio.Racconto(ultimoSalvataggio),
                },
            };
            // Porta entry: it only names the PuliziaPage type as its destination and has no Esegui
            // or Rilettura, like backup.copia just above.
            yield return new Risoluzione
            {
                Chiave = "spazio.pulizia", Modo = ModoRisoluzione.Porta,
                Etichetta = Loc.T("Libera spazio", "Free up space"), Destinazione = typeof(PuliziaPage),
            };

            // ----------------------------------------------------------------- DIAGNOSI MEMORIA
            // La Diagnosi memoria di Windows: chiede da sé se controllare adesso o al prossimo
            // riavvio.
            yield return new Risoluzione
            {
                Chiave = "memoria.diagnosi", Modo = ModoRisoluzione.ApreWindows,
                Etichetta = Loc.T("Prova la memoria", "Test the memory"),
                Esegui = () => Apri.SchermataDiWindows(ProcessRunner.ResolveSystemExe("mdsched.exe")).Length == 0,
                Rilettura = riuscita => new EsitoRisoluzione { Stato = riuscita ? StatoEsito.Avviata : StatoEsito.NonRiuscita,
                    Testo = riuscita ? Loc.T("Aperta la Diagnosi memoria di Windows: chiede se controllare adesso o al prossimo riavvio.", "Windows Memory Diagnostic opened: it asks whether to check now or at the next restart.") : Loc.T("La Diagnosi memoria di Windows non si è aperta.", "Windows Memory Diagnostic didn't open.") },
            };

            // ----------------------------------------------------------------- FIREWALL E RETE PRIVATA
            // La riaccensione del firewall di Windows, annullabile da "Cosa è cambiato".
            yield return new Risoluzione
            {
                Chiave       = "firewall.riaccendi",
                DaRemotoConConferma = true,
                Reversibile     = true,
                Modo         = ModoRisoluzione.Esegue,
                SicuraInAutomatico = false,
                Etichetta    = Loc.T("Riattiva", "Re-enable"),
                Titolo       = Loc.T("Firewall di Windows riacceso", "Windows firewall turned back on"),
                Domanda      = Loc.T("Riaccendere il firewall di Windows?", "Turn the Windows firewall back on?"),
                Pulsante     = Loc.T("Riaccendi il firewall", "Turn the firewall back on"),
                Conferma     = Loc.T(
                    "Il firewall di Windows viene riacceso sulla rete in uso, poi riletto. I programmi che usano internet continuano a funzionare; se uno deve ricevere collegamenti, Windows lo chiede la prima volta. La modifica resta in “Cosa è cambiato”, da dove si rimette com'era. Pochi secondi.",
                    "The Windows firewall is turned back on for the network in use, then checked again. Programs that use the internet keep working; if one needs to receive connections, Windows asks the first time. The change stays in “What changed”, from where it can be put back. A few seconds."),
                Esegui       = () => _firewall.Riaccendi().Riuscita,
                Rilettura    = riuscita => RilettaDalDottore(riuscita, _firewall.UltimaRiparazione,
                               Loc.T("Niente è cambiato.", "Nothing changed.")),
            };
            yield return new Risoluzione
            {
                Chiave = "rete.rendi-privata",
                Reversibile     = true,
                Modo         = ModoRisoluzione.Esegue,
                SicuraInAutomatico = false,
                Etichetta    = Loc.T("Rendi privata", "Make private"),
                Titolo       = Loc.T("Rete di casa resa privata", "Home network made private"),
                Domanda      = Loc.T("È la rete di casa o dell'ufficio?", "Is this your home or office network?"),
                DomandaAdesso = () => { var nome = _reteCasa.NomeDaChiedere(); return nome.Length > 0
                    ? Loc.T("La rete “{0}” è quella di casa o dell'ufficio?", "Is the “{0}” network your home or office network?", nome)
                    : Loc.T("È la rete di casa o dell'ufficio?", "Is this your home or office network?"); },
                Pulsante     = Loc.T("Sì, rendila privata", "Yes, make it private"),
                Conferma     = Loc.T(
                    "Solo se è la rete di casa o dell'ufficio: viene impostata come privata, così stampanti e computer vicini si vedono. In un bar, un albergo o un aeroporto non va fatto: lì la rete deve restare pubblica. La modifica resta in “Cosa è cambiato”, da dove si rimette com'era. Pochi secondi.",
                    "Only if it's your home or office network: it's set as private, so nearby printers and computers can be seen. In a café, a hotel or an airport it shouldn't be done: there the network must stay public. The change stays in “What changed”, from where it can be put back. A few seconds."),
                Esegui       = () => _reteCasa.RendiPrivata().Riuscita,
                Rilettura    = riuscita => RilettaDalDottore(riuscita, _reteCasa.UltimaRiparazione,
                               Loc.T("Niente è cambiato.", "Nothing changed.")),
            };

            // ----------------------------------------------------------------- ACCESSO REMOTO
            // La chiusura dell'accesso remoto (Desktop remoto e Assistenza remota), annullabile
            // da "Cosa è cambiato".
            yield return new Risoluzione
            {
                DaRemotoConConferma = true,
                Chiave       = "remoto.chiudi",
                Reversibile     = true,
                Modo         = ModoRisoluzione.Esegue,
                SicuraInAutomatico = false,
                Etichetta    = Loc.T("Chiudi", "Close"),
                Titolo       = Loc.T("Accesso remoto chiuso", "Remote access closed"),
                Domanda      = Loc.T("Chiudere l'accesso remoto a questo computer?", "Close remote access to this computer?"),
                Pulsante     = Loc.T("Chiudi l'accesso remoto", "Close remote access"),
                Conferma     = Loc.T(
                    "Desktop remoto viene spento (e anche l'Assistenza remota, se accesa), poi riletto: nessuno potrà più collegarsi a questo computer da un altro. Se lo usi tu o un tuo tecnico, non va fatto. Programmi come AnyDesk o TeamViewer non vengono toccati. La modifica resta in “Cosa è cambiato”, da dove si rimette com'era. Pochi secondi.",
                    "Remote Desktop is turned off (and Remote Assistance too, if on), then checked again: no one will be able to connect to this computer from another computer. If you or your technician use it, don't do it. Programs like AnyDesk or TeamViewer aren't touched. The change stays in “What changed”, from where it can be put back. A few seconds."),
                Esegui       = () => _accessoRemoto.Chiudi().Riuscita,
                Rilettura    = riuscita => RilettaDalDottore(riuscita, _accessoRemoto.UltimaRiparazione,
                               Loc.T("Niente è cambiato.", "Nothing changed.")),
            };

            // ----------------------------------------------------------------- SMB 1.0
            yield return new Risoluzione
            {
                Chiave       = "smb1.spegni",
                DaRemotoConConferma = true,
                Reversibile     = true,
                Modo         = ModoRisoluzione.Esegue,
                SicuraInAutomatico = false,
                Etichetta    = Loc.T("Spegni", "Turn off"),
                Titolo       = Loc.T("Vecchio SMB 1.0 spento", "Old SMB 1.0 turned off"),
                Domanda      = Loc.T("Spegnere il vecchio SMB 1.0?", "Turn off the old SMB 1.0?"),
                Pulsante     = Loc.T("Spegni SMB 1.0", "Turn off SMB 1.0"),
                Conferma     = Loc.T(
                    "Windows spegne il vecchio modo di condividere file; le condivisioni normali continuano a funzionare. Un disco di rete o una stampante molto vecchi potrebbero non vedersi più: in quel caso si rimette com'era da “Cosa è cambiato”. Se Windows chiede un riavvio per completare, BraleTra non riavvia da solo e dopo il riavvio ricontrolla. Meno di un minuto.",
                    "Windows turns off the old file sharing method; normal shares keep working. If you have a very old network drive or printer, it might no longer be seen: in that case it can be put back from “What changed”. If Windows asks for a restart to complete it, BraleTra doesn't restart on its own and checks again after the restart. Less than a minute."),
                Esegui       = () => _smb1.Spegni().Riuscita,
                Rilettura    = riuscita => RilettaDalDottore(riuscita, _smb1.UltimaRiparazione, Loc.T("Niente è cambiato.", "Nothing changed.")),
            };

            // ----------------------------------------------------------------- PASSWORD
            // Togliere la password scritta in chiaro e spegnere l'accesso automatico. Conferma
            // perché dopo, al prossimo avvio, Windows chiede la password; non si annulla.
            yield return new Risoluzione
            {
                Chiave = "password.togli-chiaro",
                Modo = ModoRisoluzione.Esegue,
                SicuraInAutomatico = false, NonSiAnnulla = true,
                Etichetta = Loc.T("Togli", "Remove"),
                Titolo    = Loc.T("Password in chiaro tolta", "Plain-text password removed"),
                Domanda   = Loc.T("Togliere la password scritta in chiaro?", "Remove the password written in plain text?"),
                Pulsante  = Loc.T("Togli la password in chiaro", "Remove the plain-text password"),
                Conferma  = Loc.T(
                    "Attenzione: insieme alla password viene spento anche l'accesso automatico. Se il computer entrava da solo senza chiedere niente, da adesso all'accensione Windows chiede la password: assicurati di conoscerla. La password viene cancellata dal registro, poi riletta. Non si annulla: una password in chiaro non va rimessa. La password dell'account non cambia. Pochi secondi.",
                    "Note: together with the password, automatic sign-in is turned off too. If the computer signed in by itself without asking anything, from now on Windows asks for the password at start: make sure you know it. The password is deleted from the registry, then checked again. It can't be undone: a plain-text password shouldn't be put back. The account password doesn't change. A few seconds."),
                Esegui    = () => _passwordInChiaro.Togli().Riuscita,
                Rilettura = riuscita => RilettaDalDottore(riuscita, _passwordInChiaro.UltimaRiparazione, Loc.T("Niente è cambiato.", "Nothing changed.")),
            };
            // L'aggiunta di una password all'account la fa Windows: si portano le Opzioni di
            // accesso, senza rifare l'account a mano.
            yield return new Risoluzione
            {
                Chiave = "password.opzioni",
                Modo = ModoRisoluzione.ApreWindows,
                Etichetta = Loc.T("Apri Opzioni di accesso", "Open Sign-in options"),
                Esegui    = () => Apri.SchermataDiWindows("ms-settings:signinoptions").Length == 0,
                Rilettura = riuscita => new EsitoRisoluzione { Stato = riuscita ? StatoEsito.Avviata : StatoEsito.NonRiuscita,
                    Testo = riuscita ? Loc.T("Aperte le Opzioni di accesso: la password si aggiunge da lì, alla voce Password. Per un altro account serve accedere con quell'account.", "Sign-in options opened: the password is added from there, under Password. For another account you need to sign in with that account.") : Loc.T("Le Opzioni di accesso non si sono aperte. Si trovano nelle Impostazioni di Windows, alla voce Account.", "Sign-in options didn't open. They are in the Windows settings, under Accounts.") },
            };

            // ----------------------------------------------------------------- BROWSER
            // Togliere ciò che un programma ha imposto al browser: estensioni, ricerca predefinita,
            // pagina iniziale. Annullabile da "Cosa è cambiato".
            yield return new Risoluzione
            {
                DaRemotoConConferma = true,
                Chiave = "browser.togli-imposte", Reversibile = true, Modo = ModoRisoluzione.Esegue,
                SicuraInAutomatico = false,
                Etichetta = Loc.T("Togli", "Remove"),
                Titolo    = Loc.T("Impostazioni imposte ai browser tolte", "Settings imposed on the browsers removed"),
                Domanda   = Loc.T("Togliere ciò che è imposto ai browser?", "Remove what is imposed on the browsers?"),
                Pulsante  = Loc.T("Togli le imposizioni", "Remove what is imposed"),
                Conferma  = Loc.T(
                    "Le estensioni, la ricerca e la pagina iniziale imposte vengono tolte dal registro, poi rilette. Dopo, il browser va chiuso e riaperto: da lì si possono cambiare o tenere. Le estensioni installate a mano non vengono toccate. Se le aveva messe un programma in uso, si rimette com'era da “Cosa è cambiato”. Pochi secondi.",
                    "The imposed extensions, search and start page are removed from the registry, then checked again. Then close and reopen the browser: you can change or keep them from there. Extensions you installed yourself aren't touched. If a program you use set them, they can be put back from “What changed”. A few seconds."),
                Esegui    = () => _browserImposto.Togli().Riuscita,
                Rilettura = riuscita => RilettaDalDottore(riuscita, _browserImposto.UltimaRiparazione, Loc.T("Niente è cambiato.", "Nothing changed.")),
            };

            // ----------------------------------------------------------------- I DISCHI
            // TRIM spento: fa invecchiare il disco a stato solido.
            yield return new Risoluzione
            {
                DaRemotoConConferma = true,
                Chiave = "dischi.trim-accendi", Reversibile = true, Modo = ModoRisoluzione.Esegue,
                SicuraInAutomatico = false,
                Etichetta = Loc.T("Riattiva", "Re-enable"),
                Titolo    = Loc.T("TRIM del disco acceso", "Drive TRIM turned on"),
                Domanda   = Loc.T("Riaccendere il TRIM del disco?", "Turn drive TRIM back on?"),
                Pulsante  = Loc.T("Riaccendi il TRIM", "Turn TRIM back on"),
                Conferma  = Loc.T(
                    "Windows torna a dire al disco a stato solido quali spazi sono liberi, così resta veloce nel tempo. Poi viene riletto. Con il TRIM acceso i file cancellati si recuperano meno facilmente. La modifica resta in “Cosa è cambiato”, da dove si rimette com'era. Pochi secondi.",
                    "Windows again tells the solid-state drive which space is free, so it stays fast over time. Then it is checked again. With TRIM on, deleted files are harder to recover. The change stays in “What changed”, from where it can be put back. A few seconds."),
                Esegui    = () => _dischi.AccendiTrim().Riuscita,
                Rilettura = riuscita => RilettaDalDottore(riuscita, _dischi.UltimaRiparazione, Loc.T("Niente è cambiato.", "Nothing changed.")),
            };
            // L'ottimizzazione automatica spenta (come il TRIM).
            yield return new Risoluzione
            {
                DaRemotoConConferma = true,
                Chiave = "dischi.ottimizzazione-accendi", Reversibile = true, Modo = ModoRisoluzione.Esegue,
                SicuraInAutomatico = false,
                Etichetta = Loc.T("Riattiva", "Re-enable"),
                Titolo    = Loc.T("Ottimizzazione automatica dei dischi accesa", "Automatic drive optimization turned on"),
                Domanda   = Loc.T("Riaccendere l'ottimizzazione automatica dei dischi?", "Turn automatic drive optimization back on?"),
                Pulsante  = Loc.T("Riaccendi l'ottimizzazione", "Turn optimization back on"),
                Conferma  = Loc.T(
                    "Windows torna a tenere in ordine i dischi da solo, quando il computer non si usa: i dischi a stato solido non vengono mai deframmentati. Poi viene riletto. La modifica resta in “Cosa è cambiato”, da dove si rimette com'era. Pochi secondi.",
                    "Windows again keeps the drives in order by itself, when the computer is idle: solid-state drives are never defragmented. Then it is checked again. The change stays in “What changed”, from where it can be put back. A few seconds."),
                Esegui    = () => _dischi.AccendiOttimizzazione().Riuscita,
                Rilettura = riuscita => RilettaDalDottore(riuscita, _dischi.UltimaRiparazione, Loc.T("Niente è cambiato.", "Nothing changed.")),
            };
            // L'ottimizzazione la fa Windows, e ci mette parecchio su un disco pieno: il tetto è di
            // sei ore.
            yield return new Risoluzione
            {
                Chiave = "dischi.ottimizza", Modo = ModoRisoluzione.Esegue,
                SicuraInAutomatico = false,
                Etichetta = Loc.T("Ottimizza", "Optimize"),
                Titolo    = Loc.T("Disco ottimizzato", "Drive optimized"),
                Domanda   = Loc.T("Ottimizzare il disco adesso?", "Optimize the drive now?"),
                Pulsante  = Loc.T("Ottimizza il disco", "Optimize the drive"),
                Durata    = Loc.T("da 10 minuti a qualche ora", "from 10 minutes to a few hours"),
                MinutiMassimi = 360,
                Conferma  = Loc.T(
                    "Windows rimette in fila i pezzi dei file sul disco meccanico, poi rifà la misura. Nel frattempo il computer si può usare, solo un po' più lento. Tieni il computer collegato alla corrente. Non c'è niente da rimettere com'era: i file restano gli stessi, solo in ordine. Da 10 minuti a qualche ora.",
                    "Windows puts the pieces of the files back in order on the hard drive, then measures again. Meanwhile the computer can be used, just a bit slower. Keep the computer plugged in. There is nothing to put back: the files stay the same, just in order. From 10 minutes to a few hours."),
                EseguiLungo = av => _dischi.Ottimizza(av).Riuscita,
                Rilettura = riuscita => RilettaDalDottore(riuscita, _dischi.UltimaRiparazione, Loc.T("Niente è cambiato.", "Nothing changed.")),
            };
            // Il test della memoria, prenotato per il prossimo riavvio. Non riavvia da solo; dopo
            // il riavvio l'esito si legge dal sistema.
            yield return new Risoluzione
            {
                Chiave = "memoria.test-al-riavvio", Reversibile = true, Modo = ModoRisoluzione.Esegue,
                SicuraInAutomatico = false,
                Etichetta = Loc.T("Prenota il test", "Schedule the test"),
                Titolo    = Loc.T("Test della memoria prenotato", "Memory test scheduled"),
                Domanda   = Loc.T("Prenotare il test della memoria al prossimo riavvio?", "Schedule the memory test for the next restart?"),
                Pulsante  = Loc.T("Prenota il test", "Schedule the test"),
                Conferma  = Loc.T(
                    "Al prossimo riavvio, prima che parta Windows, si apre il test della memoria di Windows: dura da 10 a 30 minuti, poi Windows parte da solo. Durante il test il computer non si usa. BraleTra non riavvia da solo: il riavvio si fa quando fa comodo. Dopo, BraleTra legge l'esito e lo mostra. Finché il test non parte, da “Cosa è cambiato” si toglie.",
                    "At the next restart, before Windows starts, the Windows memory test opens: it takes 10 to 30 minutes, then Windows starts by itself. During the test the computer can't be used. BraleTra doesn't restart on its own: restart when it suits you. Afterwards BraleTra reads the result and shows it. Until the test starts, it can be removed from “What changed”."),
                Esegui    = () => _testMemoria.Prenota().Riuscita,
                Rilettura = riuscita => RilettaDalDottore(riuscita, _testMemoria.UltimaRiparazione, Loc.T("Niente è cambiato.", "Nothing changed.")),
            };
            // Il DNS più veloce: si cambia solo se quello misurato più veloce lo è ancora.
            yield return new Risoluzione
            {
                Chiave = "dns.piu-veloce", Reversibile = true, Modo = ModoRisoluzione.Esegue,
                SicuraInAutomatico = false,
                Etichetta = Loc.T("Usa il DNS più veloce", "Use the faster DNS"),
                Titolo = Loc.T("DNS più veloce", "Faster DNS"),
                Domanda = Loc.T("Usare il DNS più veloce misurato adesso?", "Use the faster DNS measured now?"),
                DomandaAdesso = () => { var nome = _dns.NomeDaChiedere(); return nome.Length > 0
                    ? Loc.T("Usare {0} per trovare la strada verso i siti?", "Use {0} to find the way to websites?", nome)
                    : Loc.T("Usare il DNS più veloce misurato adesso?", "Use the faster DNS measured now?"); },
                Pulsante = Loc.T("Usa il DNS più veloce", "Use the faster DNS"),
                Conferma = Loc.T(
                    "I tempi vengono misurati di nuovo; se il DNS più veloce lo è ancora, la rete in uso passa a quello, poi si rimisura. Chi risponde al DNS vede i nomi dei siti che apri: è una scelta di privacy, oltre che di velocità. Se il DNS di adesso è un filtro (per esempio per i bambini), non va fatto. La modifica resta in “Cosa è cambiato”, da dove si rimettono i DNS di prima. Pochi secondi.",
                    "The times are measured again; if that DNS is still the fastest, the network in use switches to it, then it's measured again. The DNS provider sees the names of the sites you open: it's a privacy choice, as well as a speed one. If the current DNS is a filter (for children, for example), don't do it. The change stays in “What changed”, from where the previous DNS can be put back. A few seconds."),
                Esegui = () => _dns.Cambia().Riuscita,
                Rilettura = riuscita => RilettaDalDottore(riuscita, _dns.UltimaRiparazione, Loc.T("Niente è cambiato.", "Nothing changed.")),
            };

            // ----------------------------------------------------------------- BITLOCKER
            // La chiave di ripristino del disco cifrato, salvata in un file nella cartella scelta
            // (meglio una chiavetta o un posto fuori da questo computer).
            yield return new Risoluzione
            {
                Chiave = "sicurezza.bitlocker-salva",
                Modo = ModoRisoluzione.Esegue, SicuraInAutomatico = false,
                Etichetta = Loc.T("Salva la chiave", "Save the key"),
                Titolo = Loc.T("Salvataggio della chiave di ripristino di BitLocker", "Saving the BitLocker recovery key"),
                Domanda = Loc.T("Salvare la chiave di ripristino di BitLocker in un file?", "Save the BitLocker recovery key to a file?"),
                Pulsante = Loc.T("Salva la chiave", "Save the key"),
                Conferma = Loc.T(
                    "La chiave di ripristino del disco di Windows (48 cifre) viene scritta in un file di testo nella cartella che scegli, poi riletta. Meglio una chiavetta o un posto fuori da questo computer: sul disco cifrato non servirebbe. La chiave non viene inviata da nessuna parte. Nel sistema non cambia niente.",
                    "The Windows drive recovery key (48 digits) is written to a text file in the folder you choose, then checked again. A USB drive or a place outside this computer is best: on the encrypted drive it wouldn't help. The key isn't sent anywhere. Nothing changes in the system."),
                Esegui = () => _dottoreSicurezzaWindows.SalvaLaChiaveOra(),
                Rilettura = ok => new EsitoRisoluzione { Stato = ok ? StatoEsito.Riuscita : StatoEsito.NonRiuscita,
                    Testo = _dottoreSicurezzaWindows.UltimoSalvataggio?.Testo
                            ?? Loc.T("La chiave non è stata salvata.", "The key wasn't saved.") },
            };
            // I blocchi rimasti nel registro di sistema sugli aggiornamenti: pausa, aggiornamenti
            // automatici spenti, verifica manuale tolta, server aziendale. Si tolgono con un clic
            // solo, annullabile.
            yield return new Risoluzione
            {
                DaRemotoConConferma = true,
                Chiave = "windows-update.sblocca", Reversibile = true,
                Modo = ModoRisoluzione.Esegue, MinutiMassimi = 6, SicuraInAutomatico = false,
                Etichetta = Loc.T("Ripara", "Repair"),
                Titolo  = Loc.T("Ripresa degli aggiornamenti", "Resuming updates"),
                Domanda = Loc.T("Riprendere gli aggiornamenti?", "Resume updates?"),
                Pulsante = Loc.T("Riprendi gli aggiornamenti", "Resume updates"),
                Conferma = Loc.T(
                    "Vengono tolti la pausa degli aggiornamenti e i blocchi rimasti nel registro di sistema (aggiornamenti automatici spenti, ricerca a mano tolta, server aziendale), solo su un computer che non fa parte di un'organizzazione. Prima viene salvata una copia delle impostazioni; dopo si rilegge e si fa una ricerca di aggiornamenti di prova, che non installa niente. Una versione di Windows fermata apposta resta com'è. Da “Cosa è cambiato” si può rimettere com'era. Fino a qualche minuto.",
                    "The update pause and the blocks left in the registry (automatic updates off, manual search removed, company server) are removed, only on a computer that doesn't belong to an organization. First a copy of the settings is saved; afterwards everything is checked again and a test search for updates is run, which installs nothing. A Windows version held on purpose stays as it is. It can be put back from “What changed”. Up to a few minutes."),
                EseguiLungo = av => _dottoreWu.TogliBlocchi(av).Riuscita,
                Rilettura = riuscita => new EsitoRisoluzione
                {
                    Stato = riuscita && (_dottoreWu.UltimaRiparazione?.Riuscita ?? false)
                            ? StatoEsito.Riuscita : StatoEsito.NonRiuscita,
                    Testo = _dottoreWu.UltimaRiparazione?.Testo ?? Loc.T("Niente è cambiato.", "Nothing changed."),
                },
            };
            // Data e ora nelle Impostazioni, per scegliere il fuso e la sincronizzazione a mano.
            yield return new Risoluzione
            {
                Chiave = "ora.impostazioni", Modo = ModoRisoluzione.ApreWindows,
                Etichetta = Loc.T("Apri data e ora", "Open date and time"),
                Titolo = Loc.T("Data e ora nelle Impostazioni", "Date and time in Settings"),
                Domanda = Loc.T("Aprire Data e ora nelle Impostazioni?", "Open Date and time in Settings?"),
                Pulsante = Loc.T("Apri data e ora", "Open date and time"),
                Esegui = () => Apri.SchermataDiWindows("ms-settings:dateandtime").Length == 0,
                Rilettura = riuscita => new EsitoRisoluzione { Stato = riuscita ? StatoEsito.Avviata : StatoEsito.NonRiuscita,
                    Testo = riuscita ? Loc.T("Aperte le impostazioni di data e ora: scegli il fuso giusto (o il fuso automatico) e attiva “Imposta automaticamente l'ora”.", "The date and time settings opened: choose the right time zone (or the automatic one) and turn on “Set the time automatically”.") : Loc.T("Le impostazioni di data e ora non si sono aperte. Si trovano nelle Impostazioni di Windows, alla voce Data e ora.", "The date and time settings didn't open. They are in the Windows Settings, under Date and time.") },
            };
            // La cronologia degli aggiornamenti: da lì si disinstalla un aggiornamento.
            yield return new Risoluzione
            {
                Chiave = "aggiornamenti.cronologia", Modo = ModoRisoluzione.ApreWindows,
                Etichetta = Loc.T("Apri la cronologia", "Open the history"),
                Titolo = Loc.T("Cronologia degli aggiornamenti", "Update history"),
                Domanda = Loc.T("Aprire la cronologia degli aggiornamenti di Windows?", "Open the Windows update history?"),
                Pulsante = Loc.T("Apri la cronologia", "Open the history"),
                Esegui = () => Apri.SchermataDiWindows("ms-settings:windowsupdate-history").Length == 0,
                Rilettura = riuscita => new EsitoRisoluzione { Stato = riuscita ? StatoEsito.Avviata : StatoEsito.NonRiuscita,
                    Testo = riuscita ? Loc.T("Aperta la cronologia degli aggiornamenti: in fondo, “Disinstalla aggiornamenti” elenca quelli che si possono togliere, col loro numero KB. Windows lo ripropone più avanti.", "The update history opened: at the bottom, “Uninstall updates” lists the ones that can be removed, with their KB number. Windows offers it again later.") : Loc.T("La cronologia non si è aperta. Si trova nelle Impostazioni di Windows: Windows Update, Cronologia aggiornamenti.", "The history didn't open. It's in the Windows Settings: Windows Update, Update history.") },
            };
            // La pagina Windows Update, da dove si riprendono gli aggiornamenti e si rileggono i
            // criteri impostati.
            yield return new Risoluzione
            {
                Chiave = "windows-update.impostazioni", Modo = ModoRisoluzione.ApreWindows,
                Etichetta = Loc.T("Apri Windows Update", "Open Windows Update"),
                Titolo = Loc.T("Windows Update nelle Impostazioni", "Windows Update in Settings"),
                Domanda = Loc.T("Aprire Windows Update nelle Impostazioni?", "Open Windows Update in Settings?"),
                Pulsante = Loc.T("Apri Windows Update", "Open Windows Update"),
                Esegui = () => Apri.SchermataDiWindows("ms-settings:windowsupdate").Length == 0,
                Rilettura = riuscita => new EsitoRisoluzione { Stato = riuscita ? StatoEsito.Avviata : StatoEsito.NonRiuscita,
                    Testo = riuscita ? Loc.T("Aperta la pagina Windows Update: una pausa si toglie con “Riprendi gli aggiornamenti”; i criteri impostati si vedono da “Visualizza i criteri di aggiornamento configurati”, se Windows lo mostra.", "The Windows Update page opened: a pause is removed with “Resume updates”; configured policies are shown under “View configured update policies”, if Windows shows it.") : Loc.T("La pagina Windows Update non si è aperta. Si trova nelle Impostazioni di Windows, alla voce Windows Update.", "The Windows Update page didn't open. It's in the Windows Settings, under Windows Update.") },
            };
            // Sicurezza di Windows, per riattivare la protezione.
            yield return new Risoluzione
            {
                Chiave = "sicurezza.apri", Modo = ModoRisoluzione.ApreWindows,
                Etichetta = Loc.T("Apri Sicurezza", "Open Security"),
                Esegui = () => Apri.SchermataDiWindows("windowsdefender:").Length == 0
                           || Apri.SchermataDiWindows("ms-settings:windowsdefender").Length == 0,
                Rilettura = riuscita => new EsitoRisoluzione { Stato = riuscita ? StatoEsito.Avviata : StatoEsito.NonRiuscita,
                    Testo = riuscita ? Loc.T("Aperta Sicurezza di Windows: la protezione si attiva da lì, alla voce Protezione da virus e minacce.", "Windows Security opened: protection is turned on from there, under Virus and threat protection.") : Loc.T("Sicurezza di Windows non si è aperta. Si trova nelle Impostazioni di Windows, alla voce Privacy e sicurezza.", "Windows Security didn't open. It's in the Windows settings, under Privacy and security.") },
            };
            // Restart entry, using the short Esegui with InvitoDopo false and not
            // SicuraInAutomatico. Esegui stores two instance fields. _riavvioPerAggiornamenti is
            // read by Rilettura to set ServeRiavvio, and _riavvioProgrammato is cleared by
            // sistema.riavvio-annulla. Reading pending updates uses ?? false, so an unknown value
            // counts as no updates waiting.
            yield return new Risoluzione
            {
                Chiave = "sistema.riavvia", Modo = ModoRisoluzione.Esegue,
                InvitoDopo = false,
                SicuraInAutomatico = false,
                Etichetta = Loc.T("Riavvia adesso", "Restart now"),
                Titolo = Loc.T("Riavvio del computer", "Computer restart"),
                Domanda = Loc.T("Riavviare il computer?", "Restart the computer?"),
                Pulsante = Loc.T("Riavvia il computer", "Restart the computer"),
                Conferma = Loc.T(
                    "Il computer si riavvia fra 60 secondi: Windows mostra un avviso, e in quel minuto si salva quello che è aperto. I programmi aperti si chiudono. Per ripensarci, in “Cosa è cambiato” c'è “Annulla il riavvio”.",
                    "The computer restarts in 60 seconds: Windows shows a notice, and in that minute you can save your open work. Open programs close. To change your mind, “Cancel the restart” is in “What changed”."),
                Esegui = () =>
                {
                    // Si ricorda se il riavvio serve agli aggiornamenti in sospeso.
                    _riavvioPerAggiornamenti = DopoIlRiavvio.LeggiDavvero()
                        .AggiornamentiAspettanoRiavvio ?? false;
                    // /t 60: il minuto per salvare il lavoro aperto; /c: il messaggio nel
                    // riquadro di Windows. Senza /f, Windows chiede a ogni programma aperto.
                    var r = ProcessRunner.Run("shutdown.exe", new[]
                        { "/r", "/t", "60", "/c",
                          Loc.T("BraleTra: riavvio richiesto. Salva il lavoro aperto.", "BraleTra: restart requested. Save open work.") });
                    // Records the outcome of the shutdown command: a refused command leaves it
                    // false.
                    _riavvioProgrammato = r.Ok;
                    // The same boolean goes to Rilettura. There ServeRiavvio needs both this and
                    // pending updates, so a failed command never asks for a restart.
                    return r.Ok;
                },
                Rilettura = ok => new EsitoRisoluzione
                {
                    ServeRiavvio = ok && _riavvioPerAggiornamenti,
                    Stato = ok ? StatoEsito.Riuscita : StatoEsito.NonRiuscita,
                    Testo = ok ? Loc.T("Riavvio programmato fra 60 secondi. Salva il lavoro aperto.", "Restart scheduled in 60 seconds. Save open work.") : Loc.T("Il riavvio non è stato programmato: Windows non ha accettato il comando.", "The restart wasn't scheduled: Windows didn't accept the command."),
                },
            };
            // Cancels a pending restart. It is declared as ApreWindows, yet it runs a command, and
            // on success it reports Riuscita rather than Avviata.
            yield return new Risoluzione
            {
                Chiave = "sistema.riavvio-annulla", Modo = ModoRisoluzione.ApreWindows,
                SicuraInAutomatico = false,
                Etichetta = Loc.T("Annulla il riavvio", "Cancel the restart"),
                Esegui = () =>
                {
                    // shutdown.exe /a aborts a pending shutdown or restart.
                    var r = ProcessRunner.Run("shutdown.exe", new[] { "/a" });
                    // The flag is cleared only when the abort succeeds; if there was nothing to
                    // cancel or the command was refused, it keeps its previous value.
                    if (r.Ok) _riavvioProgrammato = false;
                    // The failure text covers both the case of no pending restart and a refused
                    // command, since r.Ok alone cannot tell them apart.
                    return r.Ok;
                },
                Rilettura = ok => new EsitoRisoluzione { Stato = ok ? StatoEsito.Riuscita : StatoEsito.NonRiuscita,
                    Testo = ok ? Loc.T("Riavvio annullato.", "Restart canceled.") : Loc.T("Nessun riavvio da annullare, o Windows non ha accettato il comando.", "No restart to cancel, or Windows didn't accept the command.") },
            };
            // Porta entry that points to RiparazioniPage and also sets Ancora to "programmi",
            // naming a place within that page. It has no delegates, so nothing runs or is reread
            // for it.
            yield return new Risoluzione
            {
                Chiave = "programmi.aggiornamenti", Modo = ModoRisoluzione.Porta,
                Etichetta = Loc.T("Vedi quale programma e cosa fare", "See which program and what to do"),
                Destinazione = typeof(RiparazioniPage), Ancora = "programmi",
            };
            // Gestione dispositivi aperto direttamente dalla riga del problema PnP, per i casi in
            // cui un Ripara e un ritorno al driver precedente non bastano.
            yield return new Risoluzione
            {
                Chiave = "dispositivi.apri",
                Modo = ModoRisoluzione.ApreWindows,
                Etichetta = Loc.T("Apri Gestione dispositivi", "Open Device Manager"),
                Esegui = () => Apri.SchermataDiWindows(ProcessRunner.ResolveSystemExe("devmgmt.msc")).Length == 0,
                Rilettura = riuscita => new EsitoRisoluzione { Stato = riuscita ? StatoEsito.Avviata : StatoEsito.NonRiuscita,
                    Testo = riuscita ? Loc.T("Aperta Gestione dispositivi: le periferiche con un problema hanno un segno giallo accanto.", "Device Manager opened: devices with a problem have a yellow mark next to them.") : Loc.T("Gestione dispositivi non si è aperta.", "Device Manager didn't open.") },
            };
        }
    }
}
