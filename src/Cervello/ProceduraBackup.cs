/*
 * Runs a spoken backup setup as a small state machine. Avvia clears the answers and asks for a
 * destination. Each Rispondi then sends the trimmed answer, by Passo, through the destination,
 * folder and time steps to a summary; a step advances only when its answer parses, and otherwise
 * the same question is repeated. Static checks let the caller decide, before Rispondi, whether a
 * sentence starts the procedure, leaves it, belongs to another request or confirms the summary.
 * MettiDaParte and Riprendi park and restore the step through PassoSospeso without losing answers.
 * Configurazione turns the answers into a BackupConfig, and Conferma maps the outcome reported
 * from outside to a message plus a Consegna that pre-fills the Backup page.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Cervello
{
    /// <summary>
    /// La procedura di backup parlata.
    ///
    /// Fatta a passi: <see cref="Avvia"/> apre la domanda sulla destinazione, e
    /// ogni <see cref="Rispondi"/> raccoglie una risposta e pone la successiva.
    ///
    /// L'ultimo passo prepara una frase e una <see cref="Consegna"/>, e basta.
    /// Non scrive la configurazione, non crea l'attività pianificata, non tocca il
    /// disco: l'esito di quel lavoro arriva da fuori a <see cref="Conferma"/>.
    /// </summary>
    public sealed class ProceduraBackup
    {
        /// <summary>
        /// Riga stamps this intent on every Reazione it builds, so every reply from the procedure
        /// carries the same intent and a confidence of 0.9.
        /// </summary>
        public const string IntentoProcedura = "backup.procedura";
        /// <summary>
        /// Used three ways: as a keyword searched in user text, as the intent name skipped in
        /// ParlaDAltro, and as the screen that Accompagna opens.
        /// </summary>
        public const string SchermataBackup = "backup";

        /// <summary>
        /// Empty means no destination has been given yet. PuoRiprendere and Riprendi test Length
        /// &gt; 0 for that.
        /// </summary>
        public string Destinazione { get; private set; } = "";
        /// <summary>
        /// The list instance never changes. Avvia and Annulla clear it in place, and PassoCartelle
        /// appends to it without clearing.
        /// </summary>
        public List<string> Cartelle { get; } = new List<string>();
        /// <summary>
        /// Noon is the default, and Avvia restores it. Before the time step this value is only a
        /// placeholder, which is why Riprendi shows it only at Riepilogo.
        /// </summary>
        public int Ora { get; private set; } = 12;
        public int Minuti { get; private set; }
        /// <summary>
        /// Fermo means idle and Conclusa means done. Every other value is a step waiting for an
        /// answer, which is what InCorso reports.
        /// </summary>
        public PassoBackup Passo { get; private set; } = PassoBackup.Fermo;

        /// <summary>
        /// A UNC path such as \\server\backup gives true, while D:\Backup gives false. This flag
        /// decides every credential hint and whether the user and password fields are flagged.
        /// </summary>
        public bool ERete => Destinazione.StartsWith(@"\\", StringComparison.Ordinal);
        public bool InCorso => Passo != PassoBackup.Fermo && Passo != PassoBackup.Conclusa;

        // -------- Richieste dell'utente --------

        /// <summary>
        /// True quando l'utente chiede di TOGLIERE il backup automatico ("spegni il
        /// backup automatico"). Le domande su come si fa o come funziona restano
        /// domande e non contano.
        /// </summary>
        public static bool ChiedeDiSpegnereLAutomatico(string frase)
        {
            // The sentence must name the backup, must not be a how-to question, and must contain
            // one of the turn-off verbs, in that order.
            var t = Testo.Normalizza(frase);
            if (t.Length == 0) return false;
            var parlaDelBackupAuto =
                t.Contains(SchermataBackup)
                || t.Contains("copia di sicurezza") || t.Contains("copie di sicurezza")
                || t.Contains("salvataggio automatico");
            if (!parlaDelBackupAuto) return false;
            // "Come si spegne il backup?" asks for an explanation, so it is rejected before the
            // verbs are checked.
            if (t.Contains("come si") || t.Contains("come faccio")
                || t.Contains("come funziona")) return false;
            // Each verb must start a word: a space is prepended to both text and verb. "Conferma
            // il backup" holds "ferma" but not " ferma", so it does not count. "Disattivalo" still
            // matches " disattiva".
            foreach (var v in new[]
            {
                "spegni", "spegnere", "spegnilo", "disattiva", "disattivare", "disabilita",
                "disabilitare", "togli", "togliere", "ferma", "fermare", "annulla",
                "sospendi", "smetti", "non deve piu partire", "non parta piu",
                "non voglio piu", "basta backup"
            })
                if ((" " + t).Contains(" " + v, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Returns true when the sentence names the backup and asks to do it. A request to turn the
        /// automatic backup off always wins over this check.
        /// </summary>
        public static bool ChiedeDiImpostare(string frase)
        {
            var t = Testo.Normalizza(frase);
            if (t.Length == 0) return false;
            // The verb list below uses plain Contains, so "disattiva il backup" would match
            // "attiva". This check runs first to reject it.
            if (ChiedeDiSpegnereLAutomatico(frase)) return false;
            // "backup", "copia di sicurezza", "copie di sicurezza": parlarne non basta,
            // serve anche un verbo che chieda di farlo.
            if (!(t.Contains(SchermataBackup) || t.Contains("copia di sicurezza")
                  || t.Contains("copie di sicurezza")))
                return false;
            // "Cos'è il backup automatico?" resta una domanda: spiegare non è fare.
            if (t.Contains("come funziona") || t.Contains("a cosa serve")
                || t.Contains("che cos") || t.Contains("perche"))
                return false;
            // The fragments are matched anywhere in the text, so "impost" covers impostare,
            // impostalo and impostami alike.
            foreach (var v in new[]
            {
                "impost", "configur", "aiutami", "aiutarmi", "guidami", "attiva", "attivar",
                "prepara", "prepararmi", "farmi il backup", "fammi il backup", "creami",
                "programma"
            })
                if (t.Contains(v)) return true;
            return false;
        }

        /// <summary>
        /// Una frase breve che dice solo di che supporto si tratta o chiede come
        /// si fa ("Una chiavetta USB?", "come lo imposto"): ha senso come seguito
        /// di una richiesta di impostare il backup.
        /// </summary>
        public static bool EUnSeguitoDaImpostare(string frase)
        {
            var t = Testo.Normalizza(frase);
            // Only replies of up to six space-separated words count as a follow-up. A longer
            // sentence is treated as a new request.
            if (t.Length == 0 || t.Split(' ').Length > 6) return false;
            // Padding both ends makes each entry match as whole words. "nas" matches "un nas" but
            // not "nasce".
            var cosi = " " + t + " ";
            foreach (var s in SeguitiDaImpostare)
                if (cosi.Contains(" " + s + " ", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Short replies naming a storage medium or asking how to proceed, in Italian and English.
        /// </summary>
        static readonly string[] SeguitiDaImpostare =
        {
            "chiavetta", "pennetta", "penna usb", "disco esterno", "hard disk esterno",
            "disco usb", "disco di rete", "cartella di rete", "nas",
            "come lo faccio", "come si fa", "come faccio", "come lo imposto", "come si imposta",
            "come lo attivo", "impostalo", "attivalo", "fammelo", "fallo tu",
            "on a usb stick", "external drive", "how do i do it", "how do i set it up"
        };

        /// <summary>
        /// Exit phrases. VuoleUscire accepts single words here only in short replies, and
        /// multi-word phrases anywhere.
        /// </summary>
        static readonly string[] ModiDiUscire =
        {
            "lascia stare", "lascia perdere", "lasciamo stare", "annulla", "annullare", "basta",
            "stop", "esci", "usciamo", "esco", "fine", "finiamola", "chiudi", "chiudiamo",
            "niente", "nulla", "no grazie", "non voglio", "non importa", "fa niente", "fa nulla",
            "aspetta", "un attimo", "un momento", "dopo", "piu tardi", "magari dopo",
            "torniamo dopo", "ho cambiato idea", "cambio idea", "indietro", "cancella", "smetti", "smettila", "esci da qui"
        };

        public PassoBackup PassoSospeso { get; private set; } = PassoBackup.Fermo;
        /// <summary>
        /// Resuming needs two things: a parked step that was in progress, and at least one saved
        /// answer. A step parked at Destinazione before any answer gives false.
        /// </summary>
        public bool PuoRiprendere =>
            PassoSospeso != PassoBackup.Fermo && PassoSospeso != PassoBackup.Conclusa
            && (Destinazione.Length > 0 || Cartelle.Count > 0);

        /// <summary>
        /// Torna da dove s'era partiti, senza ricominciare da zero: le risposte gia'
        /// date restano nei campi della procedura. Si usa quando si fa una domanda
        /// a meta', si cambia argomento e si torna indietro.
        /// </summary>
        public Reazione Riprendi()
        {
            // The parked step becomes current again. Clearing PassoSospeso makes PuoRiprendere
            // false until the next MettiDaParte.
            Passo = PassoSospeso;
            PassoSospeso = PassoBackup.Fermo;
            // The reply lists whatever answers are already saved, then ends with the question of
            // the restored step, so the user can answer straight away.
            var r = Riga("ArrowUndo24",
                Loc.T("Riprendiamo da dove eravamo rimasti: le risposte che mi avevi già dato sono salvate.", "Let's pick up where we left off: the answers you had already given me are saved."));
            if (Destinazione.Length > 0) r.Dettagli.Add(Loc.T("Copio in: {0}", "Copying to: {0}", Destinazione));
            if (Cartelle.Count > 0)
                r.Dettagli.Add(Loc.T("Metto al sicuro: {0}", "Keeping safe: {0}", string.Join(", ", Cartelle)));
            // The time is shown only when resuming at the summary, since only then has it been
            // answered.
            if (Passo == PassoBackup.Riepilogo)
                r.Dettagli.Add(Loc.T("Ogni giorno alle {0}", "Every day at {0}", OrarioDaMostrare()));
            r.Dettagli.Add(DomandaDelPasso());
            return r;
        }

        /// <summary>
        /// Gives the question for the current step. Fermo and Conclusa give an empty string.
        /// </summary>
        string DomandaDelPasso() => Passo switch
        {
            PassoBackup.Destinazione => Loc.T("Dove vuoi salvare la copia? Per esempio D:\\Backup, oppure \\\\server\\backup.", "Where do you want the copy saved? For example D:\\Backup, or \\\\server\\backup."),
            PassoBackup.Cartelle => Loc.T("Quali cartelle vuoi mettere al sicuro? Una per riga, o separate da punto e virgola.", "Which folders do you want kept safe? One per line, or separated by semicolons."),
            PassoBackup.Riepilogo => Loc.T("Dimmi \"va bene\" per salvare, oppure \"annulla\" se preferisci di no.", "Say \"go ahead\" to save, or \"stop\" if you'd rather not."),
            PassoBackup.Orario => Loc.T("A che ora vuoi che parta da sola, ogni giorno? Scrivimi un orario, per esempio 13:30.", "What time should it run on its own, every day? Enter a time, for example 1:30 PM."),
            _ => "",
        };

        // -------- Avvio --------

        public Reazione Avvia()
        {
            // Starting always discards earlier answers and any parked step, so a new start never
            // resumes.
            Passo = PassoBackup.Destinazione;
            PassoSospeso = PassoBackup.Fermo;
            Destinazione = ""; Cartelle.Clear();
            Ora = 12; Minuti = 0;
            var r = Riga("CloudArrowUp24",
                Loc.T("Tre domande, poi un riepilogo prima di salvare.", "Three questions, then a summary before saving."));
            r.Dettagli.Add(Loc.T("Prima: dove vuoi salvare la copia? Scrivimi il percorso, per esempio D:\\Backup oppure una cartella di rete come \\\\server\\backup.", "First: where do you want the copy saved? Enter the path, for example D:\\Backup or a network folder like \\\\server\\backup."));
            return r;
        }

        // -------- Risposte --------
        // Restituisce null quando non c'e' un passo in corso.

        /// <summary>
        /// L'utente vuole lasciar perdere: "no", "nah", oppure una delle frasi
        /// d'uscita conosciute.
        /// </summary>
        public static bool VuoleUscire(string testo)
        {
            // Matches are made on the normalized text. An empty text is never an exit.
            var t = Testo.Normalizza(testo);
            if (t.Length == 0) return false;
            // Bare "no" and "nah" count only as the whole reply.
            if (t == "no" || t == "nah") return true;
            var cosi = " " + t + " ";
            // A reply counts as short at three words or fewer. With eight words, as in "voglio
            // mettere fine ai doppioni nella cartella Download", the single word "fine" is
            // skipped, while "lascia stare" would still match in any length.
            var corto = t.Split(' ').Length <= 3;
            foreach (var v in ModiDiUscire)
            {
                // Le parole secche ("stop", "fine", "esco") valgono solo in una
                // risposta corta, perche' stanno dentro a mezza conversazione
                // ("stop al backup"). Le frasi fatte si cercano ovunque.
                if (!corto && !v.Contains(' ')) continue;
                // The padding on both sides means only whole words or phrases match.
                if (!cosi.Contains(" " + v + " ", StringComparison.Ordinal)) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Vuole uscire e non sta parlando d'altro: "lascia stare, voglio sapere
        /// che ora e'" e' un cambio di argomento, non un'uscita.
        /// </summary>
        public static bool EsceDavvero(string testo) =>
            VuoleUscire(testo) && !ParlaDAltro(testo);

        /// <summary>
        /// Una risposta che sembra una domanda o parla d'altro non e' una risposta
        /// al backup: e' un'altra richiesta, e va lasciata al suo posto.
        /// </summary>
        public static bool VaMessaDaParte(string testo) =>
            SembraUnaDomanda(testo) || ParlaDAltro(testo);

        /// <summary>
        /// True only when the intent engine is sure, with confidence of at least 0.7, of an intent
        /// unrelated to the procedure.
        /// </summary>
        public static bool ParlaDAltro(string testo)
        {
            var c = MotoreIntenti.Capisci(testo ?? "");
            // A vague or low-confidence reading is never taken as a change of topic, so the answer
            // stays with the procedure.
            if (!c.Sicura || c.Fiducia < 0.7) return false;
            // Backup, peripherals, restore, out-of-scope and cancel intents fit inside the
            // procedure, so they are not "something else".
            if (string.Equals(c.Intento, SchermataBackup, StringComparison.Ordinal)
                || string.Equals(c.Intento, "periferiche", StringComparison.Ordinal)
                || string.Equals(c.Intento, "ripristino", StringComparison.Ordinal)
                || string.Equals(c.Intento, "fuori-ambito", StringComparison.Ordinal)
                || string.Equals(c.Intento, "annulla", StringComparison.Ordinal)) return false;
            // Social intents, as judged by Intenti.ESociale, also don't count as a change of
            // topic.
            return !Intenti.ESociale(c.Intento);
        }

        /// <summary>
        /// Non è una risposta: è una domanda. Un percorso non si scrive mai con un
        /// punto interrogativo e non comincia con "Che", "Come" o "Quanto".
        /// </summary>
        public static bool SembraUnaDomanda(string testo)
        {
            // A null text is treated as empty, and empty is not a question.
            var t = (testo ?? "").Trim();
            if (t.Length == 0) return false;
            // The path test runs before the question tests, so "C:\cosa nuova?" counts as an
            // answer, not a question.
            if (t.Contains(":\\") || t.StartsWith(@"\\", StringComparison.Ordinal)) return false; // sembra un percorso
            var n = Testo.Normalizza(t);
            // Most prefixes end with a space so they match whole words: "cosa " matches "cosa
            // fai", but "cosa" alone at the end does not.
            foreach (var v in new[] { "come ", "cosa ", "che ", "quanto ", "quanta ", "quando ",
                                      "dove ", "perche", "puoi ", "sai ", "mi dici", "dimmi ",
                                      "fammi vedere", "qual ", "quali " })
                if (n.StartsWith(v, StringComparison.Ordinal)) return true;
            // Otherwise, only a trailing question mark makes the text a question.
            return t.EndsWith("?", StringComparison.Ordinal);
        }

        /// <summary>
        /// Un si' al riepilogo: basta una negazione ("no", "non", "mai") per
        /// non prenderlo come conferma.
        /// </summary>
        public static bool EUnSiAlRiepilogo(string testo)
        {
            // The reply is split into words on the normalized text.
            var n = Testo.Normalizza(testo);
            if (n.Length == 0) return false;
            var parole = n.Split(' ');
            // Negations are checked before approvals, so "si, anzi no" is not a confirmation.
            if (parole.Any(p => p == "non" || p == "no" || p == "niente" || p == "mai" || p == "nah"))
                return false;
            if (parole.Any(p => p == "si" || p == "ok" || p == "conferma" || p == "salva")) return true;
            // "va bene" must appear as a whole phrase.
            return (" " + n + " ").Contains(" va bene ");
        }

        /// <summary>
        /// Mette da parte il passo in corso, senza perdere le risposte gia' date:
        /// <see cref="Riprendi"/> riparte da li'.
        /// </summary>
        public void MettiDaParte()
        {
            // Only a step in progress is parked. A second call while idle keeps the step parked
            // earlier instead of overwriting it with Fermo.
            if (Passo != PassoBackup.Fermo && Passo != PassoBackup.Conclusa)
                PassoSospeso = Passo;
            Passo = PassoBackup.Fermo;
        }

        /// <summary>
        /// Clears the step, the parked step, the destination and the folders. Ora and Minuti stay
        /// as they were until the next Avvia.
        /// </summary>
        public Reazione Annulla()
        {
            Passo = PassoBackup.Fermo;
            PassoSospeso = PassoBackup.Fermo;
            Destinazione = "";
            Cartelle.Clear();
            return Riga("Checkmark24", Loc.T("Non è stato salvato niente.", "Nothing was saved."));
        }

        /// <summary>
        /// Returns null when no step is waiting. A null answer is treated as empty and fails
        /// validation at the current step.
        /// </summary>
        public Reazione? Rispondi(string risposta)
        {
            var r = (risposta ?? "").Trim();
            return Passo switch
            {
                PassoBackup.Destinazione => PassoDestinazione(r),
                PassoBackup.Cartelle => PassoCartelle(r),
                PassoBackup.Orario => PassoOrario(r),
                PassoBackup.Riepilogo => ChiediDiNuovoAlRiepilogo(),
                _ => null,
            };
        }

        /// <summary>
        /// Validates only the form of the path; whether it can be reached is reported later through
        /// Conferma.
        /// </summary>
        Reazione PassoDestinazione(string testo)
        {
            // A path needs at least three characters and either a colon or a leading \\. "D:\"
            // passes, "D:" and "Backup" fail, and on failure the step stays at Destinazione.
            if (testo.Length < 3 || (!testo.Contains(":") && !testo.StartsWith(@"\\", StringComparison.Ordinal)))
                return Ripeti(Loc.T("Non mi sembra un percorso: mi serve qualcosa come D:\\Backup, oppure \\\\server\\backup per una cartella di rete. Riprova.", "That doesn't look like a path: I need something like D:\\Backup, or \\\\server\\backup for a network folder. Try again."));

            Destinazione = testo;
            Passo = PassoBackup.Cartelle;
            var r = Riga("FolderOpen24",
                Loc.T("Segnato. Adesso: quali cartelle vuoi mettere al sicuro?", "Noted. Now: which folders do you want kept safe?"));
            // Fatto holds the short record of what this answer settled.
            r.Fatto = Loc.T("copia in: {0}", "copy to: {0}", Destinazione);
            // The password is not asked for in the chat, so it never appears on screen in the
            // conversation.
            if (ERete)
                r.Dettagli.Add(Loc.T("È una cartella di rete, quindi serviranno utente e password. "
                    + "La password non te la chiedo qui, dove resta a schermo: alla fine si inserisce nella pagina Backup, nel campo protetto che la salva in Gestione credenziali di Windows.", "That's a network folder, so a username and password will be needed. "
                    + "I'm not asking for the password here, where it stays on screen: at the end it goes on the Backup page, in the protected field that saves it in Windows Credential Manager."));
            r.Dettagli.Add(Loc.T("Scrivimele una per riga, o separate da punto e virgola. Se scrivi \"documenti\" prendo la tua cartella Documenti.", "Enter them one per line, or separated by semicolons. If you write \"documents\" I'll take your Documents folder."));
            return r;
        }

        Reazione PassoCartelle(string testo)
        {
            // Commas also split entries, so a path containing a comma is cut into pieces.
            var linee = testo.Split(new[] { ';', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var riga in linee)
            {
                // Espandi turns known folder names into real paths. It returns empty for text that
                // is neither a known name nor a path.
                var p = Espandi(riga.Trim());
                // Duplicates are skipped. The list is not cleared here, so folders accumulate
                // across calls until Avvia or Annulla.
                if (p.Length > 0 && !Cartelle.Contains(p)) Cartelle.Add(p);
            }

            // The step repeats only if nothing valid is collected. "documenti; pippo" keeps
            // Documents and silently drops "pippo".
            if (Cartelle.Count == 0)
                return Ripeti(Loc.T("Non ho capito quali cartelle: scrivimi un percorso come C:\\Users\\…\\Documenti, oppure semplicemente \"documenti\", \"immagini\", \"desktop\".", "I didn't catch which folders: enter a path like C:\\Users\\…\\Documents, or simply \"documents\", \"pictures\", \"desktop\"."));

            Passo = PassoBackup.Orario;
            var r = Riga("Clock24", Loc.T("Ultima cosa: a che ora vuoi che parta da sola, ogni giorno?", "Last thing: what time should it run on its own, every day?"));
            // Numeri.Conta receives the count with the singular and plural labels.
            r.Fatto = Numeri.Conta(Cartelle.Count, Loc.T("cartella da salvare", "folder to save"), Loc.T("cartelle da salvare", "folders to save"));
            r.Dettagli.Add(Loc.T("Scrivimi un orario, per esempio 13:30. Conviene un momento in cui il computer è acceso ma non lo stai usando.", "Enter a time, for example 1:30 PM. A moment when the computer is on but you aren't using it works best."));
            return r;
        }

        Reazione PassoOrario(string testo)
        {
            // A time that cannot be read keeps the step at Orario and repeats the question.
            if (!ProvaOrario(testo, out int h, out int m))
                return Ripeti(Loc.T("Non ho capito l'orario: scrivimelo come 13:30.", "I didn't catch the time: enter it like 1:30 PM."));

            Ora = h; Minuti = m;
            Passo = PassoBackup.Riepilogo;
            var r = Riga("ClipboardTask24",
                Loc.T("Riepilogo: controlla e dimmi se va bene.", "Summary: check it and tell me if it's right."));
            // The three summary lines are reused by Conferma.
            foreach (var riga in RigheRiepilogo()) r.Dettagli.Add(riga);
            // OrarioDaMostrare gives the time in the local display form, not the 24-hour form
            // saved in Consegna.
            r.Fatto = Loc.T("ogni giorno alle {0}", "every day at {0}", OrarioDaMostrare());
            if (ERete)
                r.Testo += Loc.T(" Utente e password vanno poi messi nella pagina Backup, nel campo protetto.", " The username and password then go on the Backup page, in the protected field.");
            return r;
        }

        /// <summary>
        /// Same wording as the Riepilogo question in DomandaDelPasso.
        /// </summary>
        Reazione ChiediDiNuovoAlRiepilogo() =>
            Riga("QuestionCircle24", Loc.T("Dimmi \"va bene\" per salvare, oppure \"annulla\" se preferisci di no.", "Say \"go ahead\" to save, or \"stop\" if you'd rather not."));

        /// <summary>
        /// Destination, folders joined with commas, and the display time, in that order.
        /// </summary>
        public List<string> RigheRiepilogo() => new()
        {
            Loc.T("Copio in: {0}", "Copying to: {0}", Destinazione),
            Loc.T("Metto al sicuro: {0}", "Keeping safe: {0}", string.Join(", ", Cartelle)),
            Loc.T("Ogni giorno alle {0}", "Every day at {0}", OrarioDaMostrare()),
        };

        /// <summary>
        /// Zero-padded 24-hour form: 9:05 gives "09:05". Accompagna puts this form into the
        /// Consegna.
        /// </summary>
        public string Orario() => $"{Ora:00}:{Minuti:00}";

        /// <summary>L'orario com'è usuale nel posto in cui ci si trova, da dire a voce.</summary>
        public string OrarioDaMostrare() => Loc.Orario(Ora, Minuti);

        /// <summary>
        /// Builds the saved settings from the current answers. The folders are copied into a new
        /// list, so later edits to Cartelle don't change the returned config.
        /// </summary>
        public BackupConfig Configurazione() => new BackupConfig
        {
            Enabled = true,
            TargetPath = Destinazione,
            Folders = new List<string>(Cartelle),
            Hour = Ora,
            Minute = Minuti,
            IncrementalOnly = true,
            KeepVersions = true,
        };

        // -------- Conclusione --------

        public Reazione Conferma(EsitoBackup? esito)
        {
            // A null outcome is replaced by a default EsitoBackup.
            esito ??= new EsitoBackup();
            // Only an active backup concludes the procedure. Any other outcome returns to
            // Riepilogo, where Rispondi repeats the summary prompt.
            Passo = esito.Attivo ? PassoBackup.Conclusa : PassoBackup.Riepilogo;

            // The cases are tested in order, and the first that holds decides the reply: missing
            // credentials, unreachable destination, unsaved config, missing scheduled task, then
            // success.
            if (!esito.DestinazioneOk && esito.ServonoCredenziali)
            {
                // E' il caso della rete: senza credenziali la cartella non si raggiunge,
                // quindi si chiedono utente e password.
                var rete = Riga("LockClosed24", Loc.T("È una cartella di rete: senza utente e password Windows non mi lascia vederla, quindi non ho attivato niente. Non è un errore tuo.", "That's a network folder: without a username and password Windows won't let me see it, so I have turned nothing on. It isn't your mistake."));
                rete.Dettagli.Add(Loc.T("Nella pagina Backup trovi già scritto tutto quello che mi hai detto: restano da riempire utente e password, evidenziati.", "On the Backup page everything you told me is already filled in: only the username and password are left, highlighted."));
                foreach (var riga in RigheRiepilogo()) rete.Dettagli.Add(riga);
                rete.Dettagli.Add(Loc.T("La password va lì, nel campo protetto: finisce in Gestione credenziali di Windows, non nella cronologia di questa conversazione.", "The password goes there, in the protected field: it ends up in Windows Credential Manager, not in the history of this conversation."));
                rete.Fatto = Loc.T("manca l'accesso a {0}", "access to {0} is missing", Destinazione);
                Accompagna(rete, credenziali: true);
                return rete;
            }

            if (!esito.DestinazioneOk)
            {
                var orig = Riga("Warning24",
                    Loc.T("Non ho attivato niente: quella destinazione adesso non la raggiungo.", "I turned nothing on: I can't reach that destination right now."));
                // The problem reported from outside is shown when it is present; otherwise a
                // generic hint about drives and network hosts is used.
                orig.Dettagli.Add(string.IsNullOrWhiteSpace(esito.ProblemaDestinazione)
                    ? Loc.T("Controlla che il disco sia collegato, o che sia acceso il computer (o NAS) che contiene la cartella di rete, poi chiedimelo di nuovo.", "Check that the drive is plugged in, or that the computer (or NAS) holding the network folder is turned on, then ask me again.")
                    : esito.ProblemaDestinazione);
                Accompagna(orig, credenziali: false);
                return orig;
            }
            // The destination is reachable, but the configuration was not saved.
            if (!esito.ConfigurazioneSalvata)
            {
                var male = Riga("Warning24",
                    Loc.T("Non sono riuscito a salvare la configurazione, quindi non ho attivato niente. Puoi impostarla dalla pagina Backup, che mostra l'errore per esteso.", "I wasn't able to save the configuration, so I turned nothing on. You can set it up from the Backup page, which shows the error in full."));
                Accompagna(male, credenziali: false);
                return male;
            }
            // The configuration was saved, but no scheduled task was created, so the summary is
            // shown again with the admin hint.
            if (!esito.AttivitaCreata)
            {
                var f = Riga("Warning24",
                    Loc.T("Ho salvato le impostazioni, ma non sono riuscito a creare l'attività pianificata in Windows: quindi il backup non partirà da solo. Di solito servono i permessi di amministratore.", "I saved the settings, but I wasn't able to create the scheduled task in Windows: so the backup won't start on its own. Usually administrator permissions are needed."));
                f.Dettagli.Add(Loc.T("Scrivi \"riavvia come amministratore\" per riaprire BraleTra con i permessi, poi richiedi il backup. Oppure attivalo dalla pagina Backup.", "Type \"restart as administrator\" to reopen BraleTra with the permissions, then ask for the backup again. Or turn it on from the Backup page."));
                foreach (var riga in RigheRiepilogo()) f.Dettagli.Add(riga);
                Accompagna(f, credenziali: false);
                return f;
            }

            var fatto = Riga("CheckmarkCircle24",
                Loc.T("Fatto: il backup è attivo e partirà da solo ogni giorno. L'ho verificato: l'attività pianificata di Windows c'è.", "Done: the backup is on and will run on its own every day. I verified it: the Windows scheduled task is there."));
            foreach (var riga in RigheRiepilogo()) fatto.Dettagli.Add(riga);
            // On success with a network destination, the user is still sent to enter credentials.
            if (ERete)
                fatto.Dettagli.Add(Loc.T("Manca solo l'accesso alla cartella di rete: apri la pagina Backup e inserisci utente e password nel campo protetto. Finiscono in Gestione credenziali di Windows, non in un file.", "All that's missing is access to the network folder: open the Backup page and enter the username and password in the protected field. They end up in Windows Credential Manager, not in a file."));
            // The credential fields are flagged only for network destinations.
            Accompagna(fatto, credenziali: ERete);
            return fatto;
        }

        /// <summary>
        /// Quando la procedura è conclusa, porta alla pagina e alla sezione giuste.
        /// La consegna lascia già scritto il percorso e l'orario.
        /// </summary>
        void Accompagna(Reazione r, bool credenziali)
        {
            // Points the reply at the Backup screen with an open-button label.
            r.Schermata = SchermataBackup;
            r.EtichettaSchermata = Loc.T("Apri Backup", "Open Backup");

            var c = new Consegna
            {
                Schermata = SchermataBackup,
                Perche = credenziali
                    ? Loc.T("L'Assistente ha già compilato il resto: mancano utente e password della cartella di rete.", "The Assistant has already filled in the rest: the network folder's username and password are missing.")
                    : Loc.T("Compilato dall'Assistente con le risposte della conversazione.", "Filled in by the Assistant from the conversation."),
            };
            // The time is passed in 24-hour form through Orario, not the localized display form.
            c.Metti("backup.destinazione", Destinazione);
            c.Metti("backup.orario", Orario());
            // Folders are joined with '|' and left out entirely when there are none.
            if (Cartelle.Count > 0) c.Metti("backup.cartelle", string.Join("|", Cartelle));
            // Both credential fields are flagged through Accendi only when credentials are needed.
            if (credenziali) { c.Accendi("backup.utente"); c.Accendi("backup.password"); }

            r.Consegna = c;
        }

        // -------- Piccoli ferri di bottega --------

        static Reazione Riga(string icona, string testo) => new()
        {
            Intento = IntentoProcedura,
            Fiducia = 0.9,
            Icona = icona,
            Testo = testo,
        };

        /// <summary>
        /// Ripeti leaves Passo unchanged, so the next answer goes to the same step.
        /// </summary>
        Reazione Ripeti(string spiegazione) => Riga("QuestionCircle24", spiegazione);

        /// <summary>"documenti" → la cartella Documenti vera dell'utente, non un testo.</summary>
        static string Espandi(string s)
        {
            if (s.Length == 0) return "";
            // Matching is by prefix on the lowercased text, so "documenti", "Documents" and
            // "documenti miei" all give MyDocuments.
            var minuscolo = s.ToLowerInvariant();
            // Any exception from GetFolderPath is swallowed, and the text then falls through to
            // the plain path check.
            try
            {
                if (minuscolo.StartsWith("document")) return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (minuscolo.StartsWith("immagin") || minuscolo.StartsWith("foto") || minuscolo.StartsWith("picture"))
                    return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                if (minuscolo.StartsWith("desktop") || minuscolo.StartsWith("scrivania"))
                    return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (minuscolo.StartsWith("musica") || minuscolo.StartsWith("music")) return Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                if (minuscolo.StartsWith("video")) return Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            }
            catch { }

            // Un percorso qualsiasi va bene: deve solo essere un percorso.
            return s.Contains(":") || s.StartsWith(@"\\", StringComparison.Ordinal) ? s : "";
        }

        /// <summary>"13:30", "13.30", "1:30 PM", "22"…</summary>
        static bool ProvaOrario(string testo, out int ora, out int minuti)
        {
            // Both outputs start at zero, so a false return leaves them at 0.
            ora = 0; minuti = 0;
            if (string.IsNullOrWhiteSpace(testo)) return false;

            // "1:30 p.m." becomes "1:30 pm" before the suffix test.
            var s = testo.Trim().ToLowerInvariant().Replace("a.m.", "am").Replace("p.m.", "pm");
            int mezzogiorno = 0;
            // The am/pm suffix is removed and remembered: 1 for am, 2 for pm.
            if (s.EndsWith("am", StringComparison.Ordinal)) { mezzogiorno = 1; s = s[..^2]; }
            else if (s.EndsWith("pm", StringComparison.Ordinal)) { mezzogiorno = 2; s = s[..^2]; }

            // Dots and commas act as separators, so "13.30" and "13,30" both become "13:30".
            s = s.Replace('.', ':').Replace(',', ':').Trim();
            var parti = s.Split(':');
            // A bare hour like "22" is accepted, with minutes left at 0.
            if (!int.TryParse(parti[0].Trim(), out ora)) return false;
            // An empty minute part, as in "13:", is allowed. Anything after a second colon is
            // ignored, so "13:30:45" gives 13:30.
            if (parti.Length > 1 && parti[1].Trim().Length > 0 && !int.TryParse(parti[1].Trim(), out minuti)) return false;

            if (mezzogiorno != 0)
            {
                // With a suffix the hour must be 1 to 12. "12 am" gives 0, "12 pm" gives 12, and
                // "1:30 pm" gives 1 % 12 + 12 = 13.
                if (ora < 1 || ora > 12) return false;
                ora = ora % 12 + (mezzogiorno == 2 ? 12 : 0);
            }
            // A final range check rejects "25" and "13:60".
            return ora is >= 0 and <= 23 && minuti is >= 0 and <= 59;
        }
    }
}
