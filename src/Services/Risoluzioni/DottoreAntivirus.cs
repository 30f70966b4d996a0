/*
 * Works out how well the computer is protected against viruses and acts on what it finds.
 * DottoreAntivirus reads the facts through an IMondoAntivirus and turns them into sentences for
 * the user. On request it runs a signature update or a quick scan, and it keeps the last result of
 * each. MondoAntivirusVero gathers the facts from two WMI namespaces, the Defender status and
 * SecurityCenter2, and drives MpCmdRun.exe taken from the highest-versioned Platform folder. Each
 * call out to the world is wrapped, so a thrown exception or a null result becomes a not-done
 * outcome with a message. An update reads the facts, checks that Defender may act, asks for the
 * update, then reads the facts again to confirm it.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows;
using BraleTra.Models;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>
    /// L'interno della riparazione Antivirus: guarda chi fa l'antivirus, com'è la Sicurezza di Windows,
    /// quanto sono fresche le firme e l'ultima scansione. Aggiorna le firme da sola e, se lo chiedi,
    /// fa la scansione rapida; sui casi che non tocca dice dove andare. Non cancella mai i file di un
    /// probabile virus: quello lo fa Sicurezza di Windows, cosa per cosa.
    /// </summary>
    public sealed class DottoreAntivirus
    {
        /// <summary>
        /// Every fact and action goes through this world, so tests can pass a fake and a machine
        /// with nothing to query can pass MondoAntivirusVuoto.
        /// </summary>
        private readonly IMondoAntivirus _mondo;

        /// <summary>Le firme più vecchie di un giorno sono in ritardo.</summary>
        public const int GiorniFirmeFresche = 1;

        /// <summary>
        /// The world is stored as given. Every call on it sits inside a try, so a null world ends
        /// up as unread facts and not-done outcomes rather than an unhandled exception.
        /// </summary>
        public DottoreAntivirus(IMondoAntivirus mondo) { _mondo = mondo; }

        /// <summary>L'esito dell'ultima scansione, per l'esito della riparazione.</summary>
        public EsitoRiparazioneGuaio? UltimaScansione { get; private set; }

        // ---------------------------------------------------------------------
        // I fatti
        // ---------------------------------------------------------------------

        public FattiAntivirus LeggiFatti()
        {
            try
            {
                FattiAntivirus f = _mondo.Leggi();
                // A null from the world is handled like an exception: fresh facts with Letti
                // false, so callers never get null back.
                if (f is null)
                {
                    f = new FattiAntivirus();
                    f.Letti = false;
                }
                return f;
            }
            catch (Exception ex)
            {
                // Only the message is logged. The caller gets unread facts, for which
                // StatoProtezione returns the could-not-read sentence.
                Log.Warn("antivirus", "lettura non riuscita: " + ex.Message);
                return new FattiAntivirus { Letti = false };
            }
        }

        /// <summary>La frase su com'è protetto il computer.</summary>
        public static string StatoProtezione(FattiAntivirus f)
        {
            // The order of checks matters. Unread facts come first, then any other antivirus wins
            // over every Defender mode, so a passive Defender behind another product is reported
            // by that product's name.
            if (f is null || !f.Letti)
            {
                return Loc.T("Lo stato dell'antivirus non si è potuto leggere.", "The antivirus state couldn't be read.");
            }
            // MondoAntivirusVero.Leggi fills AltroAntivirus only with a non-Defender product whose
            // productState has the 0x1000 bit set.
            if (f.AltroAntivirus.Length > 0)
            {
                return Loc.T("L'antivirus attivo è {0} (non Microsoft Defender).", "The active antivirus is {0} (not Microsoft Defender).", f.AltroAntivirus);
            }

            string firme;
            // A negative age adds no sentence. Since negatives are caught first, the next branch
            // only catches 0. For example, 3 falls to the last branch with the count 3.
            if (f.GiorniFirme < 0) firme = "";
            else if (f.GiorniFirme <= 0) firme = " " + Loc.T("Definizioni aggiornate oggi.", "Definitions updated today.");
            else if (f.GiorniFirme == 1) firme = " " + Loc.T("Definizioni di ieri.", "Definitions from yesterday.");
            else firme = " " + Loc.T("Definizioni di {0} giorni fa.", "Definitions from {0} days ago.", f.GiorniFirme);

            // The signature sentence is appended only for Attivo and Passivo. The Spento and
            // unknown sentences stand alone.
            switch (f.Defender)
            {
                case ModalitaDefender.Attivo:
                    return Loc.T("Microsoft Defender è attivo con la protezione in tempo reale.", "Microsoft Defender is active with real-time protection.") + firme;
                case ModalitaDefender.Passivo:
                    return Loc.T("Microsoft Defender è in secondo piano.", "Microsoft Defender is in the background.") + firme;
                case ModalitaDefender.Spento:
                    return Loc.T("Microsoft Defender è spento.", "Microsoft Defender is off.");
                default:
                    return Loc.T("Lo stato di Microsoft Defender non è noto.", "Microsoft Defender's state is unknown.");
            }
        }

        /// <summary>L'esito di una scansione, in una frase.</summary>
        public static string FraseEsito(FattiAntivirus prima, EsitoScansioneAv e)
        {
            // The protection sentence comes from the facts read before the scan and always leads.
            // A null result returns it alone.
            string stato = StatoProtezione(prima);
            if (e is null)
            {
                return stato;
            }
            // NonFattibile is checked before Completata, so a result flagged both ways reads as
            // not run. An empty Messaggio adds nothing, and the pointer to Windows Security
            // appears only when MandaASicurezza is set.
            if (e.NonFattibile)
            {
                string motivo = e.Messaggio.Length > 0 ? " " + e.Messaggio : "";
                string dove = e.MandaASicurezza ? " " + Loc.T("Apri la Sicurezza di Windows per controllare con l'antivirus attivo.", "Open Windows Security to scan with the active antivirus.") : "";
                return (stato + " " + Loc.T("La scansione con Defender non è stata fatta.", "The Defender scan wasn't run.") + motivo + dove).Trim();
            }
            // Reached for a scan that ran but gave no verdict, such as a time-out in
            // MondoAntivirusVero.
            if (!e.Completata)
            {
                return (stato + " " + Loc.T("La scansione non è arrivata in fondo.", "The scan didn't complete.") + (e.Messaggio.Length > 0 ? " " + e.Messaggio : "")).Trim();
            }
            // MinacceTrovate comes from MpCmdRun exit code 2. The sentence points to the
            // protection history instead of listing the threats.
            string esito = e.MinacceTrovate
                ? Loc.T("Scansione rapida completata: Microsoft Defender ha trovato e gestito delle minacce. I dettagli sono in Sicurezza di Windows, Protezione da virus e minacce, Cronologia protezione.", "Quick scan complete: Microsoft Defender found and handled threats. Details are in Windows Security, Virus & threat protection, Protection history.")
                : Loc.T("Scansione rapida completata: nessuna minaccia trovata.", "Quick scan complete: no threats found.");
            return (stato + " " + esito).Trim();
        }

        /// <summary>
        /// Scansione rapida con Defender. È lenta (minuti) e dà un po' di lavoro al disco: perciò
        /// la fa solo se l'utente l'ha chiesta.
        /// </summary>
        public EsitoRiparazioneGuaio ScansionaOra(Action<string>? avanzamento = null)
        {
            // Facts are read before the scan so that the final sentence describes the protection
            // the scan ran under.
            FattiAntivirus prima = LeggiFatti();
            EsitoScansioneAv esito;
            try
            {
                // A null result becomes a not-doable outcome with its own message, so FraseEsito
                // only sees null when called from elsewhere.
                esito = _mondo.ScansioneRapida(avanzamento) ?? new EsitoScansioneAv { NonFattibile = true, Messaggio = Loc.T("La scansione non ha dato un esito.", "The scan gave no result.") };
            }
            catch (Exception ex)
            {
                Log.Warn("antivirus", "scansione non riuscita: " + ex.Message);
                esito = new EsitoScansioneAv { NonFattibile = true, Messaggio = Loc.T("Si è verificato un errore durante la scansione.", "An error occurred during the scan.") };
            }
            // Success means Completata alone. A completed scan that found threats counts as
            // succeeded, while a scan that was not run or timed out counts as failed and is
            // logged.
            var res = new EsitoRiparazioneGuaio { Riuscita = esito.Completata, Testo = FraseEsito(prima, esito) };
            // Stored so that the repair's outcome can be read later without running another scan
            // that takes minutes.
            UltimaScansione = res;
            if (!res.Riuscita)
            {
                Log.Warn("antivirus", res.Testo);
            }
            return res;
        }

        // ---------------------------------------------------------------------
        // Le definizioni del virus
        // ---------------------------------------------------------------------

        /// <summary>Il risultato dell'ultimo aggiornamento delle definizioni.</summary>
        public EsitoRiparazioneGuaio? UltimoAggiornamento { get; private set; }

        /// <summary>Quant'è vecchia una firma in parole normali ("di ieri", "di 9 giorni fa").</summary>
        public static string EtaDelleFirme(int giorni)
        {
            // 0 and 1 have their own words, and any other non-negative count uses the days-ago
            // phrase with the count. A negative count yields an empty string, which
            // AggiornaDefinizioni tests with Length to drop the whole "before" sentence.
            return giorni switch
            {
                1 => Loc.T("di ieri", "from yesterday"),
                0 => Loc.T("di oggi", "from today"),
                _ => giorni >= 0 ? Loc.T("di {0} giorni fa", "from {0} days ago", giorni) : "",
            };
        }

        /// <summary>
        /// Aggiorna le definizioni (le firme) dell'antivirus di Windows. È di ordine medio: scarica
        /// da internet qualche decina di mega, in genere decine di secondi. Prima dice com'è messa
        /// la protezione, poi chiede l'aggiornamento, poi rilegge le firme per confermare l'esito.
        /// </summary>
        public EsitoRiparazioneGuaio AggiornaDefinizioni(Action<string>? avanzamento = null)
        {
            FattiAntivirus prima = LeggiFatti();
            var esito = new EsitoRiparazioneGuaio();
            // The age before the update is taken now, because the reread afterwards replaces it.
            // An unreadable (negative) age leaves sulleFirme empty.
            string era = EtaDelleFirme(prima.GiorniFirme);
            string sulleFirme = era.Length > 0 ? " " + Loc.T("Prima erano {0}.", "Before, they were {0}.", era) : "";

            // Uses the same gate as a scan. If Defender is off, or its state is unknown while
            // another antivirus is named, it stops here with NonAvviata set and the world's update
            // is never called.
            if (!MondoAntivirusVero.DefenderPuoScansionare(prima))
            {
                // Con un altro antivirus di casa non si mettono le mani sulle sue firme.
                esito.NonAvviata = true;
                esito.Testo = (StatoProtezione(prima) + " " + Loc.T("Le definizioni da qui si aggiornano solo con Microsoft Defender al lavoro: apri la Sicurezza di Windows per aggiornarle dall'antivirus attivo. Niente è stato toccato.", "From here definitions are only updated when Microsoft Defender is working: open Windows Security to update them from the active antivirus. Nothing was touched.")).Trim();
                return FinisciAggiornamento(esito);
            }

            EsitoAggiornamentoFirme fatto;
            try
            {
                // A null result or an exception leaves Fatto false with a message, so both fall
                // into the not-updated branch below.
                fatto = _mondo.AggiornaDefinizioni(avanzamento) ?? new EsitoAggiornamentoFirme { Messaggio = Loc.T("Defender non ha dato un esito.", "Defender gave no result.") };
            }
            catch (Exception ex)
            {
                Log.Warn("antivirus", "aggiornamento definizioni: " + ex.Message);
                fatto = new EsitoAggiornamentoFirme { Messaggio = Loc.T("Si è verificato un errore durante l'aggiornamento.", "An error occurred during the update.") };
            }
            // Fatto false covers a missing tool, a failed start, a time-out, a non-zero exit code,
            // a null result and an exception. NonAvviata copies NonFattibile, so it is set only
            // when the tool could not be run at all.
            if (fatto.NonFattibile || !fatto.Fatto)
            {
                esito.NonAvviata = fatto.NonFattibile;
                string dove = fatto.MandaASicurezza ? " " + Loc.T("Si possono chiedere da Sicurezza di Windows, Protezione da virus e minacce, Aggiornamenti della protezione.", "They can be requested from Windows Security, Virus & threat protection, Protection updates.") : "";
                esito.Testo = (Loc.T("Le definizioni dell'antivirus non sono state aggiornate.", "The antivirus definitions weren't updated.") + (fatto.Messaggio.Length > 0 ? " " + fatto.Messaggio : "") + sulleFirme + dove).Trim();
                return FinisciAggiornamento(esito);
            }

            // Rileggere le firme è la prova che l'aggiornamento è arrivato. Se la lettura non
            // riesce si dice l'esito di Defender e che la conferma non è stata possibile.
            try
            {
                // The progress callback belongs to the caller, and anything it throws is swallowed
                // so it cannot turn an accepted update into a failure.
                avanzamento?.Invoke(Loc.T("Nuova lettura delle definizioni…", "Reading the definitions again…"));
            }
            catch { }
            FattiAntivirus dopo = LeggiFatti();
            // Success needs a successful reread with an age of 0 or 1. Example: 12 days before and
            // 0 after gives Riuscita true, with a text naming today's age followed by the
            // 12-days-ago sentence.
            if (dopo.Letti && dopo.GiorniFirme >= 0 && dopo.GiorniFirme <= 1)
            {
                esito.Riuscita = true;
                esito.Testo = (Loc.T("Definizioni dell'antivirus aggiornate: riletto, adesso sono {0}.", "Antivirus definitions updated: checked again, they are now {0}.", EtaDelleFirme(dopo.GiorniFirme)) + sulleFirme).Trim();
            }
            else if (dopo.Letti && dopo.GiorniFirme > GiorniFirmeFresche)
            {
                // The facts were read, but the age is still above GiorniFirmeFresche, for example
                // 5. Defender's exit code said yes, yet the signatures did not move, so Riuscita
                // stays false and only the current age is named.
                esito.Testo = Loc.T("Defender ha accettato la richiesta, ma riletto le definizioni sono ancora {0}: non risultano aggiornate. Di solito manca la connessione a internet, oppure gli aggiornamenti li distribuisce chi gestisce il computer.", "Defender accepted the request, but checked again the definitions are still {0}: they don't appear updated. Usually the internet connection is missing, or updates are distributed by whoever manages the computer.", EtaDelleFirme(dopo.GiorniFirme));
            }
            else
            {
                // Reached when the reread failed or the age is negative. The result can be
                // confirmed neither way, so Riuscita stays false.
                esito.Testo = (Loc.T("Defender ha accettato la richiesta, ma la rilettura non è riuscita: l'esito non si può confermare.", "Defender accepted the request, but re-checking failed: the result can't be confirmed.") + sulleFirme).Trim();
            }
            return FinisciAggiornamento(esito);
        }

        /// <summary>
        /// Every exit of AggiornaDefinizioni passes through here. UltimoAggiornamento therefore
        /// holds the latest result, and each failure, including one that never started, is logged
        /// once.
        /// </summary>
        private EsitoRiparazioneGuaio FinisciAggiornamento(EsitoRiparazioneGuaio e)
        {
            UltimoAggiornamento = e;
            if (!e.Riuscita)
            {
                Log.Warn("antivirus", e.Testo);
            }
            return e;
        }
    }

    /// <summary>Senza un antivirus da consultare lascia tutto a non letto e non scansiona.</summary>
    public sealed class MondoAntivirusVuoto : IMondoAntivirus
    {
        public FattiAntivirus Leggi()
        {
            // With nothing read, StatoProtezione and FraseEsito produce the could-not-read
            // sentence.
            return new FattiAntivirus { Letti = false };
        }

        public EsitoScansioneAv ScansioneRapida(Action<string>? avanzamento)
        {
            // The empty message adds no reason to FraseEsito's sentence, and MandaASicurezza is
            // left unset.
            return new EsitoScansioneAv { NonFattibile = true, Messaggio = "" };
        }
    }

    /// <summary>Antivirus vero: WMI, Sicurezza di Windows (WSC), Defender e MpCmdRun.</summary>
    public sealed class MondoAntivirusVero : IMondoAntivirus
    {
        /// <summary>Microsoft Defender può fare la scansione: non è spento e, se il suo stato non è noto, non c'è un altro antivirus attivo.</summary>
        public static bool DefenderPuoScansionare(FattiAntivirus f)
        {
            // Case by case: null or Spento gives false, Sconosciuto gives true only when
            // AltroAntivirus is null or blank, and Attivo or Passivo gives true even when another
            // product is named.
            if (f is null || f.Defender == ModalitaDefender.Spento)
            {
                return false;
            }
            if (f.Defender == ModalitaDefender.Sconosciuto)
            {
                return (f.AltroAntivirus ?? "").Trim().Length <= 0;
            }
            return true;
        }

        public FattiAntivirus Leggi()
        {
            var f = new FattiAntivirus();
            // Becomes true when either query yields something usable, and it decides Letti at the
            // end.
            bool letto = false;

            // Defender prima: dice se è attivo, quanto sono fresche le firme e se la protezione in tempo reale è accesa.
            try
            {
                // Only the first row returned is used, because the loop breaks after it.
                using var cerca = new ManagementObjectSearcher(@"\\.\root\Microsoft\Windows\Defender", "SELECT AMRunningMode, RealTimeProtectionEnabled, AntivirusEnabled, AntivirusSignatureAge FROM MSFT_MpComputerStatus");
                foreach (ManagementObject r in cerca.Get())
                {
                    // Any returned row counts as read, even if all its properties are null.
                    letto = true;
                    string mod = (r["AMRunningMode"]?.ToString() ?? "").Trim();
                    bool tempoReale = r["RealTimeProtectionEnabled"] is bool tr && tr;
                    bool ab = r["AntivirusEnabled"] is bool pa && pa;
                    // A missing or non-boolean property counts as false when choosing the mode,
                    // but ProtezioneTempoReale stays null to keep "unknown" apart from "off".
                    f.ProtezioneTempoReale = r["RealTimeProtectionEnabled"] is bool ? tempoReale : (bool?)null;
                    if (r["AntivirusSignatureAge"] != null)
                    {
                        // An age that cannot be converted is ignored, and GiorniFirme keeps its
                        // earlier value.
                        try { f.GiorniFirme = Convert.ToInt32(r["AntivirusSignatureAge"]); } catch { }
                    }
                    // La modalità reale è AMRunningMode ("Normal", "Passive", "EDR Block Mode"…).
                    if (mod.IndexOf("Passive", StringComparison.OrdinalIgnoreCase) >= 0
                        || mod.IndexOf("EDR Block", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        f.Defender = ModalitaDefender.Passivo;   // un altro prodotto in primo piano
                    }
                    else if (mod.Equals("Normal", StringComparison.OrdinalIgnoreCase) || (ab && tempoReale))
                    {
                        // Passive and EDR Block are tested first, so a passive Defender stays
                        // Passivo even when both flags are true. Otherwise "Normal", or the
                        // antivirus and real-time flags both being true, makes it Attivo whatever
                        // the mode text says.
                        f.Defender = ModalitaDefender.Attivo;
                    }
                    else if (mod.Length > 0 && mod.IndexOf("Not running", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Reached only when the mode is not Normal and the two flags are not both
                        // true.
                        f.Defender = ModalitaDefender.Spento;
                    }
                    else
                    {
                        // AMRunningMode assente o inatteso: decide se l'antivirus è abilitato.
                        f.Defender = ab ? ModalitaDefender.Attivo : ModalitaDefender.Spento;
                    }
                    break;
                }
            }
            catch (Exception ex)
            {
                // A failure leaves f.Defender untouched, and the SecurityCenter2 query below still
                // runs.
                Log.Warn("antivirus", "stato Defender: " + ex.Message);
            }

            // L'antivirus che c'è davanti a Defender, se c'è (SecurityCenter2 lo dice da sé).
            try
            {
                using var cerca = new ManagementObjectSearcher(@"\\.\root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct");
                foreach (ManagementObject r in cerca.Get())
                {
                    string nome = (r["displayName"]?.ToString() ?? "").Trim();
                    // Entries with no name and Defender's own entries are skipped by name, so only
                    // another product can fill AltroAntivirus.
                    if (nome.Length == 0 || nome.IndexOf("Defender", StringComparison.OrdinalIgnoreCase) >= 0 || nome.IndexOf("Windows Security", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }
                    int stato = 0;
                    // A productState that cannot be converted stays 0, so that product counts as
                    // not enabled.
                    try { stato = Convert.ToInt32(r["productState"]); } catch { }
                    if ((stato & 0x1000) != 0)      // "ON": il prodotto è abilitato su questo computer.
                    {
                        f.AltroAntivirus = nome;
                        letto = true;
                        // The first enabled product wins, and any later ones are not looked at.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("antivirus", "SecurityCenter2: " + ex.Message);
            }

            // Also true when the Defender query set a mode without the loop marking letto.
            f.Letti = letto || f.Defender != ModalitaDefender.Sconosciuto;
            return f;
        }

        /// <summary>MpCmdRun.exe, nell'ultima versione di piattaforma presente, o "".</summary>
        public static string TrovaMpCmdRun()
        {
            try
            {
                string radice = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows Defender", "Platform");
                if (Directory.Exists(radice))
                {
                    string? trovato = null;
                    Version? miglior = null;
                    foreach (string cartella in Directory.EnumerateDirectories(radice))
                    {
                        string cmd = Path.Combine(cartella, "MpCmdRun.exe");
                        if (!File.Exists(cmd))
                        {
                            continue;
                        }
                        Version.TryParse(Path.GetFileName(cartella), out var v);
                        if (trovato is null || (v is not null && (miglior is null || v > miglior)))
                        {
                            trovato = cmd;
                            miglior = v;
                        }
                    }
                    if (trovato is not null)
                    {
                        return trovato;
                    }
                }
            }
            catch { }
            // Fallback under Program Files. An exception in either lookup simply moves on, and an
            // empty string means the tool was not found.
            try
            {
                string cmd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender", "MpCmdRun.exe");
                if (File.Exists(cmd))
                {
                    return cmd;
                }
            }
            catch { }
            return "";
        }

        /// <summary>Aggiorna le firme con MpCmdRun -SignatureUpdate (di ordine medio: scarica da internet, in genere decine di secondi).</summary>
        public EsitoAggiornamentoFirme AggiornaDefinizioni(Action<string>? avanzamento)
        {
            string cmd = TrovaMpCmdRun();
            // With no tool, the result is marked not doable and pointed to Windows Security, so
            // AggiornaDefinizioni sets NonAvviata.
            if (cmd.Length == 0)
            {
                return new EsitoAggiornamentoFirme { NonFattibile = true, MandaASicurezza = true, Messaggio = Loc.T("Lo strumento di Microsoft Defender non è stato trovato su questo computer.", "Microsoft Defender's tool wasn't found on this computer.") };
            }
            try
            {
                avanzamento?.Invoke(Loc.T("Microsoft Defender sta scaricando le definizioni nuove…", "Microsoft Defender is downloading the new definitions…"));
            }
            catch { }

            // The time limit is 5 × 60 × 1000 = 300,000 ms, matching the five minutes in the
            // time-out message.
            var r = ProcessRunner.Run(cmd, new[] { "-SignatureUpdate" }, timeoutMs: 5 * 60 * 1000);
            // A failed start is the only case here marked NonFattibile. A time-out or a non-zero
            // exit code means the tool ran but did not succeed.
            if (r.StartFailed)
            {
                return new EsitoAggiornamentoFirme { NonFattibile = true, MandaASicurezza = true, Messaggio = Loc.T("L'aggiornamento non è partito (potrebbe servire l'autorizzazione di amministratore).", "The update didn't start (administrator permission may be needed).") };
            }
            if (r.TimedOut)
            {
                return new EsitoAggiornamentoFirme { MandaASicurezza = true, Messaggio = Loc.T("L'aggiornamento ha superato il tempo massimo di cinque minuti.", "The update exceeded the maximum time of five minutes.") };
            }
            // Exit code 0 is only Defender's claim. DottoreAntivirus rereads the signature age
            // before calling it a success.
            if (r.ExitCode == 0)
            {
                return new EsitoAggiornamentoFirme { Fatto = true };
            }
            // Any other exit code is logged together with the trimmed error output, which is
            // treated as empty when null.
            Log.Warn("antivirus", "MpCmdRun -SignatureUpdate codice " + r.ExitCode + ": " + (r.StdErr ?? "").Trim());
            return new EsitoAggiornamentoFirme { MandaASicurezza = true, Messaggio = Loc.T("Defender non è riuscito a scaricarle: di solito manca la connessione a internet.", "Defender couldn't download them: usually the internet connection is missing.") };
        }

        public EsitoScansioneAv ScansioneRapida(Action<string>? avanzamento)
        {
            // Reads fresh facts on its own, apart from the doctor's earlier read, so the decision
            // rests on the state at scan time.
            FattiAntivirus prima = Leggi();
            // Spento is tested before the general gate so that it gets the plain "off" message.
            // DefenderPuoScansionare would refuse it as well.
            if (prima.Defender == ModalitaDefender.Spento)
            {
                return new EsitoScansioneAv { NonFattibile = true, MandaASicurezza = true, Messaggio = Loc.T("Microsoft Defender è spento.", "Microsoft Defender is off.") };
            }
            // With Spento already excluded, this refuses only an unknown Defender state while
            // another antivirus is named.
            if (!DefenderPuoScansionare(prima))
            {
                // C'è un altro antivirus e lo stato di Defender non è noto: non si scansiona
                // dall'assistente, si manda alla Sicurezza di Windows.
                return new EsitoScansioneAv
                {
                    NonFattibile = true,
                    MandaASicurezza = true,
                    Messaggio = Loc.T("Microsoft Defender non risponde e l'antivirus attivo è {0}.", "Microsoft Defender doesn't respond and the active antivirus is {0}.", prima.AltroAntivirus),
                };
            }
            string cmd = TrovaMpCmdRun();
            if (cmd.Length == 0)
            {
                return new EsitoScansioneAv { NonFattibile = true, MandaASicurezza = true, Messaggio = Loc.T("Lo strumento di Microsoft Defender non è stato trovato su questo computer.", "Microsoft Defender's tool wasn't found on this computer.") };
            }
            try
            {
                avanzamento?.Invoke(Loc.T("Scansione rapida con Microsoft Defender in corso…", "Quick scan with Microsoft Defender in progress…"));
            }
            catch { }

            // The time limit is 20 × 60 × 1000 = 1,200,000 ms, four times the limit for the
            // signature update.
            var r = ProcessRunner.Run(cmd, new[] { "-Scan", "-ScanType", "1" }, timeoutMs: 20 * 60 * 1000);
            if (r.StartFailed)
            {
                return new EsitoScansioneAv { NonFattibile = true, MandaASicurezza = true, Messaggio = Loc.T("La scansione non è partita (potrebbe servire l'autorizzazione di amministratore).", "The scan didn't start (administrator permission may be needed).") };
            }
            // Not marked NonFattibile, so FraseEsito uses its did-not-complete sentence instead of
            // the not-run one.
            if (r.TimedOut)
            {
                return new EsitoScansioneAv { Completata = false, Messaggio = Loc.T("La scansione ha superato il tempo massimo.", "The scan exceeded the maximum time.") };
            }
            if (r.ExitCode == 0)
            {
                return new EsitoScansioneAv { Completata = true, MinacceTrovate = false };
            }
            if (r.ExitCode == 2)     // Defender ha trovato minacce.
            {
                return new EsitoScansioneAv { Completata = true, MinacceTrovate = true };
            }
            // Exit codes other than 0 and 2 are logged and reported as not doable, with a pointer
            // to Windows Security.
            Log.Warn("antivirus", "MpCmdRun codice " + r.ExitCode + ": " + (r.StdErr ?? "").Trim());
            return new EsitoScansioneAv { NonFattibile = true, MandaASicurezza = true, Messaggio = Loc.T("Defender ha risposto con un errore durante la scansione.", "Defender answered with an error during the scan.") };
        }
    }
}
