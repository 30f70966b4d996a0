/*
 * Turns a plain-language complaint into one repair and runs it in two steps. Passi returns a green
 * step, Scegli, and a yellow step, Esegui, which asks for confirmation. Scegli picks an id with
 * IdDallaFrase and its chain of phrase matchers. It then either tells the doctor's diagnosis,
 * proposes restarting a stopped service behind the area, or describes the area repair from Scheda,
 * and it leaves that choice in the step context. Esegui reads the choice back in a fixed priority:
 * doctor cure first, then service, then area repair. For this reason Scegli must run first.
 */
using BraleTra.Helpers;
using BraleTra.Models;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Skill delle riparazioni: controlla le aree del computer, ti dice dove sta il guasto in
    /// parole semplici e, se vuoi, lo ripara sul serio.
    ///
    /// Per i guai che il dottore conosce si legge prima la DIAGNOSI: cosa vedo, la causa più
    /// probabile con i segnali in mano, e solo allora si propone la cura.
    /// </summary>
    public sealed class SkillRiparazioni : ISkill
    {
        /// <summary>
        /// Context keys shared by the two steps. Scegli writes the chosen id, ScegliColDottore
        /// writes the cure key and the doctor flag, and Passi stores the yellow step under
        /// ChiavePassoGiallo so the diagnosis can retitle it. Esegui reads ChiaveId and
        /// ChiaveCuraDelDottore back and falls back to "sfc" and "" when they were never written.
        /// </summary>
        private const string ChiaveId = "riparazioni.id";
        private const string ChiaveDottore = "riparazioni.dottore";
        private const string ChiaveCuraDelDottore = "riparazioni.cura-del-dottore";
        private const string ChiavePassoGiallo = "riparazioni.passo-giallo";

        /// <summary>Il prefisso della frase "guaio del dottore NOME". FrasePerIlDottore lo mette,
        /// IdDallaFrase lo riconosce e lo toglie.</summary>
        private const string PrefissoDelDottore = "guaio del dottore ";
        /// <summary>
        /// The name of the stopped service and whether it is disabled. Scegli writes both and
        /// Esegui reads them; an empty name makes Esegui skip the service path and go on to the
        /// area repair.
        /// </summary>
        private const string ChiaveServizio = "riparazioni.servizio";
        private const string ChiaveServizioDisattivato = "riparazioni.servizio-disattivato";

        /// <summary>
        /// The same key appears as the Skill of every log entry this class builds, and as the
        /// screen and the only calling intent below.
        /// </summary>
        public string Chiave => "riparazioni";

        public string Nome => Loc.T("Riparazioni", "Repairs");

        public string Descrizione => Loc.T(
            "Controllo le aree principali del computer (rete, audio, stampa, Windows Update, " +
            "USB, Bluetooth, video, temperature, programmi, avvio, lentezza e altre) e ti " +
            "propongo come sistemare i problemi che trovo.",
            "I check the main areas of the computer (network, audio, printing, Windows Update, " +
            "USB, Bluetooth, graphics, temperatures, programs, startup, slowness and more) and " +
            "suggest how to fix the problems I find.");

        public string Icona => "Wrench24";

        public string Schermata => "riparazioni";

        public string[] IntentiChiamanti => new[] { "riparazioni" };

        /// <summary>
        /// The question does not depend on the state: stato is not read.
        /// </summary>
        public string Proposta(StatoPc stato) =>
            Loc.T(
                "Provo a ripararlo? Prima si vede esattamente cosa cambia.",
                "Should I try to repair it? First you see exactly what changes.");

        /// <summary>
        /// Builds the two steps in the order they run. The yellow step is created first, so one
        /// instance can be both stored in the context and placed second in the list. When contesto
        /// is null nothing is stored, ScegliColDottore finds no step to retitle, and the generic
        /// "Ripara" labels stay.
        /// </summary>
        public List<PassoSkill> Passi(ContestoSkill? contesto)
        {
            // The generic yellow step. Its labels and confirmation points describe an area repair,
            // and ScegliColDottore overwrites them when a doctor cure is chosen. Esegui is bound
            // as a method group, so it runs on this skill instance and reads the keys Scegli
            // wrote.
            var esegui = new PassoSkill
            {
                Chiave = "riparazioni.esegui",
                Etichetta = Loc.T("Riparo", "Repairing"),
                Avanzamento = Loc.T("Riparazione in corso…", "Repair in progress…"),
                Livello = LivelloPasso.Giallo,
                Conferma = Loc.T("Eseguire la riparazione di Windows?", "Run the Windows repair?"),
                Comando = Loc.T("Ripara", "Repair"),
                PuntiConferma = new List<string>
                {
                    Loc.T(
                        "Sono comandi di manutenzione di Windows: possono durare minuti e in alcuni" +
                        " casi chiedono un riavvio.",
                        "These are Windows maintenance commands: they can take minutes and in some" +
                        " cases ask for a restart."),
                    Loc.T(
                        "Non toccano documenti, foto e programmi sul disco. Solo lo svuotamento della" +
                        " coda di stampa cancella i documenti in attesa di stampa, che andranno" +
                        " rimandati in stampa.",
                        "They don't touch documents, photos or programs on the drive. Only clearing" +
                        " the print queue deletes the documents waiting to print, which will need to" +
                        " be sent again."),
                },
                Esegui = Esegui,
            };

            // Stores the instance itself. ScegliColDottore reads it back under this key and
            // changes Etichetta, Avanzamento, Conferma, PuntiConferma and Reversibile in place.
            // That is how the cure's own title reaches the step that runs afterwards.
            contesto?.Scrivi(ChiavePassoGiallo, esegui);

            return new List<PassoSkill>
            {
                new()
                {
                    // Green step: it only reads and decides. It has to run before the yellow one
                    // because Esegui depends on every key it writes.
                    Chiave = "riparazioni.scegli",
                    Etichetta = Loc.T("Individuo cosa riparare", "Working out what to repair"),
                    Avanzamento = Loc.T("Sto guardando cosa serve…", "Looking at what is needed…"),
                    Livello = LivelloPasso.Verde,
                    Esegui = Scegli,
                },
                esegui,
            };
        }

        /// <summary>Id, titolo, cosa fa, se richiede i permessi di amministratore e se chiede un
        /// riavvio, per ogni area.</summary>
        private static (string Id, string Titolo, string Cosa, bool RichiedePermessi, bool RichiedeRiavvio)
            Scheda(string id) =>
            id switch
            {
                "rete" => (id,
                    Loc.T("il ripristino della rete", "the network reset"),
                    Loc.T(
                        "Svuoto la memoria temporanea degli indirizzi dei siti e ripristino la " +
                        "configurazione di rete di Windows. La connessione cade per qualche secondo " +
                        "e torna da sola.",
                        "I clear the temporary memory of website addresses and reset the Windows network configuration. The connection drops for a few seconds and comes back on its own."),
                    true, false),
                "audio" => (id,
                    Loc.T("il riavvio del servizio audio", "the audio service restart"),
                    Loc.T(
                        "Riavvio il servizio audio di Windows: è la riparazione per l'audio che sparisce" +
                        " senza motivo. Un attimo di silenzio e torna.",
                        "I restart the Windows audio service: it's the fix for sound that disappears for no reason. A moment of silence and it comes back."),
                    true, false),
                "stampanti" => (id,
                    Loc.T("lo svuotamento della coda di stampa", "clearing the print queue"),
                    Loc.T(
                        "Fermo il servizio di stampa, elimino i lavori bloccati nella coda e lo riavvio. " +
                        "I documenti in coda andranno ristampati.",
                        "I stop the print service, delete the jobs stuck in the queue and restart it. Documents in the queue will need reprinting."),
                    true, false),
                "windows-update" => (id,
                    Loc.T("il ripristino di Windows Update", "the Windows Update reset"),
                    Loc.T(
                        "Fermo i servizi degli aggiornamenti, svuoto la loro cache e li riavvio: è la " +
                        "riparazione standard per gli aggiornamenti che restano bloccati.",
                        "I stop the update services, clear their cache and start them again: it's the standard fix for updates that get stuck."),
                    true, false),
                "dism" => (id,
                    Loc.T("la riparazione dell'immagine di Windows", "the Windows image repair"),
                    Loc.T(
                        "Controllo e riparo l'archivio da cui Windows si ripara: è il passo che si fa " +
                        "quando anche la riparazione dei file trova problemi. Può metterci da 10 a 20 minuti.",
                        "I check and repair the store Windows repairs itself from: it's the step you take when even the file repair runs into problems. It can take 10 to 20 minutes."),
                    true, false),
                "memoria" => (id,
                    Loc.T("la prova della memoria", "the memory test"),
                    Loc.T(
                        "Apro la Diagnosi memoria di Windows: è lei a chiedere se controllare adesso, " +
                        "riavviando, o alla prossima accensione. Il controllo dura una decina di minuti " +
                        "e non tocca nessun file.",
                        "I open the Windows Memory Diagnostic: it's the one that asks whether to check now, restarting, or at the next boot. The check takes about ten minutes and touches no files."),
                    true, true),
                // Non lo faccio io: apro Gestione dispositivi, dove Windows aggiorna il driver o
                // lo riporta alla versione di prima.
                "dispositivi" => (id,
                    Loc.T("l'apertura di Gestione dispositivi", "opening Device Manager"),
                    Loc.T(
                        "Apro Gestione dispositivi di Windows: è lì che un driver si aggiorna o si " +
                        "riporta alla versione di prima. Il driver non lo cambio io: Windows lo fa " +
                        "meglio, e con la strada per tornare indietro già pronta.",
                        "I open Windows Device Manager: that's where a driver is updated or rolled back to the previous version. I don't change the driver myself: Windows does that better, and with the way back already prepared."),
                    false, false),
                // Il controllo del disco si programma per il prossimo riavvio: a sistema acceso
                // il disco non si verifica per intero.
                "chkdsk" => (id,
                    Loc.T("il controllo del disco", "the disk check"),
                    Loc.T(
                        "Programmo il controllo del disco C: al prossimo riavvio: a sistema acceso il " +
                        "disco non si può controllare per intero. Partirà quando riavvii tu.",
                        "I schedule the check of drive C: for the next restart: while the system is running the disk can't be checked in full. It will start when you restart."),
                    true, true),
                _ => ("sfc", Loc.T("il controllo dei file di sistema", "the system file check"),
                    Loc.T(
                        "Controllo i file di Windows uno per uno e sostituisco quelli rovinati con le " +
                        "copie buone. È il primo passo di ogni riparazione seria. Può metterci da 5 a 15 minuti.",
                        "I check the Windows files one by one and replace the damaged ones with good copies. It's the first step of any serious repair. It can take 5 to 15 minutes."),
                    true, false),
            };

        /// <summary>La frase "guaio del dottore NOME" che IdDallaFrase riconosce come il guaio
        /// con quella chiave.</summary>
        public static string FrasePerIlDottore(string chiaveDottore) =>
            PrefissoDelDottore + (chiaveDottore ?? "").Trim().Replace('-', ' ');

        /// <summary>Indovina la riparazione dalla richiesta in parole semplici ("la rete non va",
        /// "l'audio sparisce", "il computer è lento").</summary>
        public static string IdDallaFrase(string fraseNormalizzata)
        {
            // Tests run in a fixed order and the first match wins: the doctor prefix, the re-read
            // request, GuaioDelDottore, whole-computer slowness, the areas, and finally the typo
            // match, which falls back to "sfc". The patterns are written lowercase, without
            // accents and with apostrophes as spaces ("l ora", "won t"), so the phrase must
            // already be in that form. Null becomes empty, passes every test and ends as "sfc".
            var t = fraseNormalizzata ?? "";

            // La frase costruita da FrasePerIlDottore porta direttamente la chiave del guaio.
            if (t.StartsWith(PrefissoDelDottore, StringComparison.Ordinal))
            {
                // Worked example: FrasePerIlDottore("schermata-blu") gives "guaio del dottore
                // schermata blu". Removing the prefix and turning spaces back into hyphens gives
                // "schermata-blu" again. The key is returned only if ChiaviRiparazione.EDelDottore
                // accepts it; otherwise the phrase falls through to the ordinary matching below.
                // The prefix test is ordinal, so it matches only the exact lowercase prefix.
                var chiaveDelGuaio = t.Substring(PrefissoDelDottore.Length).Trim().Replace(' ', '-');
                if (ChiaviRiparazione.EDelDottore(chiaveDelGuaio))
                    return chiaveDelGuaio;
            }

            // La rilettura ("ricontrolla la rete", "leggilo di nuovo"): si riparte dal NOME del
            // guaio che compare nella frase (nomi più lunghi prima, così "i driver" e non "driver").
            if (t.Contains("ricontroll") || t.Contains("check again") || t.Contains("read it back"))
            {
                // The key whose name matched and that name's length. A later key replaces it only
                // with a strictly longer name, so on equal length the first key in DelDottore
                // order keeps it.
                var da = "";
                var lungoDi = 0;
                foreach (var chiave in ChiaviRiparazione.DelDottore)
                {
                    // Each name comes from NomeDelGuaio and passes through Testo.Normalizza before
                    // the search, so it is compared in the same form as the phrase. Names shorter
                    // than four characters never count, and neither do names absent from the
                    // phrase.
                    var nome = Testo.Normalizza(NomeDelGuaio(chiave));
                    if (nome.Length >= 4 && nome.Length > lungoDi && t.Contains(nome))
                    {
                        da = chiave;
                        lungoDi = nome.Length;
                    }
                }
                // If no name is found, the re-read request is not answered here. The phrase
                // continues through the matching below like any other phrase that says
                // "ricontrolla".
                if (da.Length > 0)
                    return da;
            }

            // I guai che il dottore sa diagnosticare vengono prima delle aree.
            var guaio = GuaioDelDottore(t);
            // An empty string means no doctor trouble was named. Any other value is a doctor key,
            // and returning it here keeps the broader area words below from claiming the phrase.
            if (guaio.Length > 0)
                return guaio;

            // Checked after the doctor troubles, so a more specific wording has already been
            // taken. Example: "il pc e lento all avvio" contains "pc e lento", but GuaioDelDottore
            // has already returned "avvio-lento" through "lento all avvio".
            if (LamentaLaLentezza(t))
                return "lentezza";

            // The area tests follow in this order and the first hit wins. Example: "la stampante
            // non si connette alla rete" matches none of the doctor troubles. It contains "rete",
            // so it returns "rete", because the network test comes before the printing one.
            if (t.Contains("rete") || t.Contains("internet") || t.Contains("wifi") ||
                t.Contains("wi fi") || t.Contains("connession") || t.Contains("connette a internet") ||
                t.Contains("connette alla rete") || t.Contains("connette al wi") ||
                t.Contains("dns") || t.Contains("winsock") || t.Contains("i siti") ||
                t.Contains("le pagine") || t.Contains("siti non si aprono") ||
                t.Contains("pagine non si aprono") || t.Contains("network") ||
                t.Contains("websites") || t.Contains("web pages"))
            {
                return "rete";
            }
            if (t.Contains("audio") || t.Contains("suono") || t.Contains("sente") ||
                t.Contains("volume") || t.Contains("cuffie") || t.Contains("altoparlant") ||
                t.Contains("sound") || t.Contains("casse") || t.Contains("non sento") ||
                t.Contains("non si sente") || t.Contains("headphone") || t.Contains("speaker"))
            {
                return "audio";
            }
            // "stampa" is a substring test, so it also covers "stampante" and "stampare".
            if (t.Contains("stampa") || t.Contains("printer"))
                return "stampanti";
            // "aggiornament" covers both aggiornamento and aggiornamenti. Phrases about the Store
            // not updating never reach this line, because GuaioDiTuttiIGiorni has already returned
            // "store" for them.
            if (t.Contains("aggiornament") || t.Contains("update"))
                return "windows-update";
            // The image repair is picked only when the phrase names DISM or says "immagine"; the
            // typo roots below never lead to it.
            if (t.Contains("dism") || t.Contains("immagine"))
                return "dism";
            if (t.Contains("chkdsk") || t.Contains("controllo del disco") ||
                t.Contains("controlla il disco"))
            {
                // Only the explicit command or these two wordings pick the disk check. Complaints
                // about a failing drive were already sent to the "disco" doctor by
                // GuaioDeiDottoriNuovi.
                return "chkdsk";
            }
            // "ram" is matched only as a whole word, so words that merely contain those letters
            // ("programma") do not select the memory test. This test sits near the end, after the
            // more specific areas.
            if (t.Contains("memoria") || (" " + t + " ").Contains(" ram ") || t.Contains("memtest") ||
                t.Contains("mdsched"))
            {
                return "memoria";
            }
            // Driver words reach this line only if no doctor trouble claimed them first. "driver
            // video" already returned "video" and "driver vecchi" already returned "driver".
            if (t.Contains("gestione dispositivi") || t.Contains("driver") ||
                t.Contains("device manager") || t.Contains("devmgmt"))
            {
                return "dispositivi";
            }
            // Una parola storpiata ("windws update", "stampant") somiglia a una radice di
            // un'area; altrimenti il controllo dei file di sistema.
            return AreaDaUnRefuso(t);
        }

        /// <summary>L'area a cui somiglia una parola qualsiasi della frase, "sfc" se nessuna.
        /// Di proposito si prendono solo parole di cinque lettere o più: con le corte un
        /// confronto approssimato cambierebbe per sbaglio frasi qualsiasi.</summary>
        private static string AreaDaUnRefuso(string t)
        {
            // Words are taken in phrase order and, for each word, the roots in array order; the
            // first pair that Distanza.SomigliaAllaRadice accepts decides the area. Only spaces
            // separate the words. The returned areas include "bluetooth" and "usb", which Scheda
            // does not list, so Scheda gives them its default description.
            foreach (var parola in t.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (parola.Length < 5) continue;
                foreach (var (radice, area) in RadiciDelleAree)
                {
                    if (Distanza.SomigliaAllaRadice(parola, radice))
                        return area;
                }
            }
            // No word resembled a root, which includes the empty phrase, so the system file check
            // is the default.
            return "sfc";
        }

        /// <summary>Le radici delle aree, per riconoscere le parole storpiate.</summary>
        private static readonly (string Radice, string Area)[] RadiciDelleAree =
          [
            ("stampant", "stampanti"),
            ("internet", "rete"),
            ("connession", "rete"),
            ("altoparlant", "audio"),
            ("aggiornament", "windows-update"),
            ("bluetooth", "bluetooth"),
            ("chiavett", "usb"),
          ];

        /// <summary>"Perché è così lento?", "è lentissimo", "va piano", "è diventato lento":
        /// la frase del guaio LENTEZZA, di tutto il computer e non di una cosa sola.</summary>
        public static bool LamentaLaLentezza(string t)
        {
            // Null counts as no complaint. Only whole-computer phrasings are listed. "internet va
            // lento" also contains "va lento", but it never reaches this test from IdDallaFrase,
            // because GuaioDelDottore has already returned "rete-lenta" through
            // LamentaLaReteLenta.
            t = t ?? "";
            return t.Contains("perche e lento") || t.Contains("perche e cosi lento") || t.Contains("pc e lento") ||
                   t.Contains("computer e lento") || t.Contains("e lentissimo") || t.Contains("va piano") ||
                   t.Contains("va lento") || t.Contains("e diventato lento") ||
                   t.Contains("piu lento di prima") || t.Contains("chi lo rallenta") ||
                   t.Contains("cosa lo rallenta") || t.Contains("cosa rallenta") ||
                   t.Contains("chi rallenta") || t.Contains("why is it slow") || t.Contains("pc is slow") ||
                   t.Contains("computer is slow") || t.Contains("so slow") || t.Contains("what slows") ||
                   t.Contains("slower than before");
        }

        /// <summary>"Si riavvia da solo", "si spegne all'improvviso", in inglese "it restarts by
        /// itself". Se il computer riparte o si spegne da solo, quasi sempre c'è di mezzo un
        /// crash di Windows, e si tratta come le schermate blu. Le frasi sui programmi e sul
        /// caldo non contano.</summary>
        internal static bool RiavvioImprovviso(string t)
        {
            t = t ?? "";
            // Any mention of programs or apps vetoes a match, so "il programma si riavvia da solo"
            // is left to later tests. The leading space in " app" means only a word beginning with
            // "app" vetoes it.
            if (t.Contains("programm", StringComparison.Ordinal) || t.Contains(" app", StringComparison.Ordinal))
                return false;
            // Il caldo e la ventola sono il guaio delle temperature.
            if (t.Contains("scald", StringComparison.Ordinal) || t.Contains("caldo", StringComparison.Ordinal) ||
                t.Contains("ventola", StringComparison.Ordinal))
            {
                // Example: "si spegne all improvviso quando si scalda" returns false here because
                // of "scald". GuaioDelDottore later files it under "temperatura" through "scalda".
                return false;
            }
            // The phrase must contain one of these fixed sayings. The array is built on each call,
            // and Any stops at the first saying it finds.
            return new[] { "si riavvia da solo", "si riavvia da sola", "si riavvia all improvviso",
                           "si spegne all improvviso", "si riavvia di colpo", "si spegne di colpo",
                           "riavvii improvvisi", "si e riavviato da solo", "si e spento da solo",
                           "restarts by itself", "restarts on its own", "reboots by itself",
                           "keeps restarting" }.Any(t.Contains);
        }

        /// <summary>I guai di tutti i giorni: menu Start, Esplora file, ricerca, Store, posta,
        /// OneDrive, sicurezza, certificati, schermi, microfono, profilo, sospensione, spazio e
        /// ora. Vengono prima delle aree perché le loro frasi contengono spesso le stesse parole.</summary>
        public static string GuaioDiTuttiIGiorni(string t)
        {
            // Null counts as no trouble. The groups are tested top to bottom and the first match
            // wins, so their order decides overlapping phrases; "" means none matched.
            t = t ?? "";
            // Esplora file, menu Start, barra delle applicazioni e miniature.
            if (t.Contains("menu start") || t.Contains("il menu start") || t.Contains("tasto start") ||
                t.Contains("pulsante start") || t.Contains("start menu") || t.Contains("barra delle applicazioni") ||
                t.Contains("barra applicazioni") || t.Contains("la barra in basso") || t.Contains("taskbar") ||
                t.Contains("esplora file") || t.Contains("esplora risorse") || t.Contains("explorer.exe") ||
                t.Contains("file explorer") || t.Contains("le cartelle si aprono") || t.Contains("cartelle lente") ||
                t.Contains("icone bianche") || t.Contains("icone sono bianche") || t.Contains("le icone sono sbagliate") ||
                t.Contains("le miniature") || t.Contains("anteprime delle foto") || t.Contains("il desktop non risponde") ||
                t.Contains("desktop bloccato") ||
                t.Contains("thumbnails"))
                return "esplora";
            // La ricerca di Windows.
            if (t.Contains("ricerca di windows") || t.Contains("la ricerca non") || t.Contains("ricerca non funziona") ||
                t.Contains("ricerca non trova") || t.Contains("non trova i file") || t.Contains("casella di ricerca") ||
                t.Contains("indice della ricerca") || t.Contains("indicizzazione") || t.Contains("windows search") ||
                t.Contains("search does not") || t.Contains("search doesn t") || t.Contains("search box"))
                return "ricerca";
            // Prima di Windows Update: "lo Store non si aggiorna" contiene "aggiorna".
            if (t.Contains("microsoft store") || t.Contains("lo store") || t.Contains("dello store") ||
                t.Contains("windows store") || t.Contains("app dello store") || t.Contains("le app non si aggiornano") ||
                t.Contains("app non si aggiornano") || t.Contains("app non si installano") ||
                t.Contains("le app non si installano") || t.Contains("the store") ||
                t.Contains("apps won t update") || t.Contains("apps do not update"))
                return "store";
            // Any mention of Outlook is enough, whatever the complaint is.
            if (t.Contains("outlook"))
                return "outlook";
            if (t.Contains("onedrive") || t.Contains("one drive"))
                return "onedrive";
            // Cifratura, avvio protetto e fine del supporto di Windows.
            if (t.Contains("bitlocker") || t.Contains("chiave di ripristino") || t.Contains("chiave di recupero") ||
                t.Contains("avvio protetto") || t.Contains("secure boot") || t.Contains("windows e al sicuro") ||
                t.Contains("windows e sicuro") || t.Contains("fine del supporto") || t.Contains("fine supporto") ||
                t.Contains("supporto di windows") || t.Contains("riceve ancora aggiornamenti") ||
                t.Contains("riceve ancora le patch") || t.Contains("aggiornamenti estesi") ||
                t.Contains(" esu") || t.Contains("recovery key") || t.Contains("end of support") ||
                t.Contains("is my windows safe") || t.Contains("extended security updates"))
                return "sicurezza-windows";
            // Personal certificates are told apart from browser certificate errors by the wording.
            // "certificato in scadenza" returns "certificati" here, while "certificato scaduto"
            // falls to the next group and returns "connessione".
            if (t.Contains("certificato personale") || t.Contains("certificati personali") ||
                t.Contains("i miei certificati") || t.Contains("certificato della vpn") ||
                t.Contains("certificato in scadenza") || t.Contains("certificati in scadenza") ||
                t.Contains("certificato sta per scadere") || t.Contains("personal certificate") ||
                t.Contains("personal certificates") || t.Contains("my certificates") ||
                t.Contains("certificate expiring") || t.Contains("certificates expiring"))
                return "certificati";
            // Il browser che non si fida del sito: "connessione non privata", certificato non valido.
            if (t.Contains("connessione non privata") || t.Contains("non e privata") ||
                t.Contains("connessione non e sicura") || t.Contains("connessione non sicura") ||
                t.Contains("sito non e sicuro") || t.Contains("sito non sicuro") ||
                t.Contains("certificato non valido") || t.Contains("certificato non e valido") ||
                t.Contains("certificato scaduto") || t.Contains("err cert") ||
                t.Contains("net err cert") || t.Contains("not private") ||
                t.Contains("connection is not private") || t.Contains("certificate error") ||
                t.Contains("certificate is not valid"))
                return "connessione";
            // Il secondo schermo che non viene rilevato.
            if (t.Contains("secondo monitor") || t.Contains("secondo schermo") ||
                t.Contains("doppio schermo") || t.Contains("due schermi") ||
                t.Contains("due monitor") || t.Contains("non vede il monitor") ||
                t.Contains("monitor non viene rilevato") || t.Contains("monitor non rilevato") ||
                t.Contains("schermo esterno") || t.Contains("second monitor") ||
                t.Contains("second screen") || t.Contains("external monitor") ||
                t.Contains("dual monitor"))
                return "schermi";
            // Il microfono e la webcam.
            if (t.Contains("microfono") || t.Contains("webcam") || t.Contains("telecamera") ||
                t.Contains("fotocamera") || t.Contains("non mi sentono") || t.Contains("non mi vedono") ||
                t.Contains("microphone") || t.Contains("my camera") || t.Contains("the camera"))
                return "microfono-webcam";
            // "profilo" da solo non lo uso: è anche il profilo Wi-Fi e quello dell'audio.
            if (t.Contains("profilo temporaneo") || t.Contains("profilo utente") ||
                t.Contains("caricare il profilo") || t.Contains("caricato un profilo") ||
                t.Contains("temporary profile") || t.Contains("user profile"))
                return "profilo";
            // La sospensione: il computer che si sveglia da solo o non si addormenta.
            if (t.Contains("sospension") || t.Contains("si sveglia da sol") ||
                t.Contains("si accende da sol") || t.Contains("si riaccende da sol") ||
                t.Contains("non si addormenta") ||
                t.Contains("standby") || t.Contains("wakes up") || t.Contains("won t sleep") ||
                t.Contains("wont sleep") || t.Contains("turns on by itself"))
                return "sospensione";
            // Lo spazio occupato dai file nascosti di Windows.
            if (t.Contains("spazio nascosto") || t.Contains("winsxs") || t.Contains("hiberfil") ||
                t.Contains("pagefile") || t.Contains("windows.old") ||
                t.Contains("ibernazione") || t.Contains("file di paging") ||
                t.Contains("dove e finito lo spazio") ||
                t.Contains("hidden space") || t.Contains("hibernation file"))
                return "spazio-nascosto";
            // "ora" da sola è anche un avverbio: si cercano solo frasi intere.
            if (t.Contains("orologio") || t.Contains("l ora e sbagliata") || t.Contains("ora sbagliata") ||
                t.Contains("ora e sbagliata") || t.Contains("data sbagliata") ||
                t.Contains("la data e sbagliata") || t.Contains("l ora del pc") ||
                t.Contains("l ora del computer") || t.Contains("ora e data") ||
                t.Contains("data e ora") ||
                t.Contains("sincronizza l ora") || t.Contains("orario sbagliato") ||
                t.Contains("l orario") || t.Contains("the clock") ||
                t.Contains("wrong time") || t.Contains("time is wrong") || t.Contains("date is wrong"))
                return "ora";
            // None of the everyday troubles matched, and GuaioDelDottore goes on with its own
            // checks.
            return "";
        }

        /// <summary>Altri guai del dottore: disco che si ammala, servizi di Windows disattivati,
        /// driver vecchi o con errore, la memoria che non basta, il Wi-Fi che cade e la rete
        /// lenta.</summary>
        public static string GuaioDeiDottoriNuovi(string t)
        {
            // Null counts as no trouble; groups are tested in order and the first match wins.
            // Phrases with "file di paging" or "pagefile" reach the memory group only when this
            // method is called directly. Through GuaioDelDottore, GuaioDiTuttiIGiorni runs first
            // and returns "spazio-nascosto" for them.
            t = t ?? "";
            // "Disco" da solo non si usa: compare in troppe altre frasi.
            if (t.Contains("disco sta per romper") || t.Contains("disco si sta romp") ||
                t.Contains("disco sta moren") || t.Contains("disco morente") ||
                t.Contains("disco rotto") || t.Contains("disco guasto") ||
                t.Contains("disco che muore") || (t.Contains("sta morendo") && t.Contains("disco")) ||
                t.Contains("disco fa rumore") || t.Contains("disco ticchett") ||
                t.Contains("hard disk rotto") ||
                t.Contains("smart del disco") || t.Contains("salute del disco") ||
                t.Contains("salute dei dischi") || t.Contains("settori danneggiat") ||
                t.Contains("settori rialloc") || t.Contains("drive is dying") ||
                t.Contains("drive is failing") || t.Contains("failing disk") ||
                t.Contains("disk health") || t.Contains("bad sectors"))
                return "disco";
            // Services are recognized only through these stems ("disattivat", "spent") or "servizi
            // essenziali". A phrase that merely names a service does not select this doctor.
            if (t.Contains("servizi disattivat") || t.Contains("servizio disattivat") ||
                t.Contains("servizi di windows disattivat") || t.Contains("servizi spenti") ||
                t.Contains("servizio spento") || t.Contains("servizi essenziali") ||
                t.Contains("disabled service") || t.Contains("services disabled") ||
                t.Contains("essential services"))
                return "servizi";
            // The error-code case needs both "codice di errore" and a device word, so an error
            // code on its own does not select the driver doctor.
            if (t.Contains("punto esclamativo giallo") || t.Contains("triangolo giallo") ||
                t.Contains("punti esclamativi gialli") || t.Contains("driver vecchi") ||
                t.Contains("driver vecchio") || t.Contains("driver datat") ||
                t.Contains("driver da aggiornare") ||
                (t.Contains("codice di errore") && t.Contains("dispositiv")) ||
                t.Contains("periferica con errore") || t.Contains("periferiche con errore") ||
                t.Contains("yellow exclamation") || t.Contains("old drivers") ||
                t.Contains("outdated driver") || t.Contains("device error code"))
                return "driver";
            // These are multi-word sayings. Because GuaioDelDottore runs before the whole-word
            // "ram" test in IdDallaFrase, "poca ram" picks this memory doctor ("ram") rather than
            // the memory test ("memoria").
            if (t.Contains("memoria non basta") || t.Contains("memoria non mi basta") ||
                t.Contains("poca memoria") || t.Contains("poca ram") ||
                t.Contains("serve piu ram") || t.Contains("serve piu memoria") ||
                t.Contains("memoria insufficiente") || t.Contains("ram insufficiente") ||
                t.Contains("finisce la memoria") || t.Contains("memoria sempre piena") ||
                t.Contains("ram sempre piena") || t.Contains("file di scambio") ||
                t.Contains("file di paging") || t.Contains("pagefile") ||
                t.Contains("not enough ram") || t.Contains("not enough memory") ||
                t.Contains("out of memory") || t.Contains("low memory"))
                return "ram";
            // Il Wi-Fi che cade o ha il segnale debole.
            if (t.Contains("wifi cade") || t.Contains("il wifi cade") ||
                t.Contains("wifi si disconnette") || t.Contains("wifi va e viene") ||
                t.Contains("wifi debole") || t.Contains("segnale debole") ||
                t.Contains("segnale del wifi") || t.Contains("poca tacca") ||
                t.Contains("wifi lento") || t.Contains("wi fi cade") || t.Contains("wi fi debole") ||
                t.Contains("wifi keeps dropping") || t.Contains("wi fi keeps dropping") ||
                t.Contains("wifi drops") || t.Contains("weak signal") || t.Contains("wifi is slow"))
                return "wifi";
            // La rete che va piano ma funziona.
            if (LamentaLaReteLenta(t))
                return "rete-lenta";
            // None of the newer doctors matched, and GuaioDelDottore continues with video, USB,
            // Bluetooth, heat and programs.
            return "";
        }

        /// <summary>"Internet va piano", "la navigazione è lentissima", "il download ci mette
        /// una vita": la frase del guaio RETE-LENTA, solo se la rete comunque funziona.</summary>
        public static bool LamentaLaReteLenta(string t)
        {
            // Three conditions must all hold: a network word, a slowness word, and no sign that
            // the network is down. Example: "internet va piano" returns true. "internet non va ed
            // e lento" returns false because of "non va", so IdDallaFrase later returns "rete" for
            // it.
            t = t ?? "";
            if (!(t.Contains("internet") || t.Contains("rete") || t.Contains("connession") ||
                  t.Contains("navigazion") || t.Contains("navigo") || t.Contains("i siti") ||
                  t.Contains("le pagine") || t.Contains("download") || t.Contains("scaricare") ||
                  t.Contains("wifi") || t.Contains("wi fi") ||
                  t.Contains("network") || t.Contains("connection") || t.Contains("websites") ||
                  t.Contains("web pages")))
                return false;
            // "lent" covers lento, lenta and lentissima, while "ci mett" and "una vita" cover
            // things that take too long. In the final test, any mention of the battery ("batteri")
            // also returns false. A battery complaint that names the Wi-Fi and slowness is
            // therefore not taken as a slow network.
            if (!(t.Contains("lent") || t.Contains("va piano") || t.Contains("vanno piano") ||
                  t.Contains("ci mett") || t.Contains("una vita") || t.Contains("a rilento") ||
                  t.Contains("slow")))
                return false;
            // Il suo contrario: la rete che non c'è proprio è un altro discorso.
            return !(t.Contains("non va") || t.Contains("non funziona") || t.Contains("non si apr") ||
                     t.Contains("non si conn") || t.Contains("non si colleg") ||
                     t.Contains("non naviga") || t.Contains("non c e") ||
                     t.Contains("doesnt work") || t.Contains("not working") || t.Contains("batteri"));
        }

        /// <summary>Il guaio del dottore dalla frase normalizzata: "schermata blu", "al 100%",
        /// "la batteria finisce in fretta". "" se la frase non ne nomina nessuno.</summary>
        public static string GuaioDelDottore(string t)
        {
            // The order of the checks decides overlapping phrases; the first match wins and ""
            // means none. Example: "la batteria si scalda" returns "batteria" before the heat
            // group is reached. "il programma e al 100" returns "processo" before the crash group,
            // since RiavvioImprovviso rejects phrases that mention programs.
            t = t ?? "";
            // I guai di tutti i giorni vengono per primi.
            var diTuttiIGiorni = GuaioDiTuttiIGiorni(t);
            if (diTuttiIGiorni.Length > 0)
                return diTuttiIGiorni;
            if (t.Contains("schermata blu") || t.Contains("schermate blu") || t.Contains("bsod") ||
                t.Contains("blue screen") || t.Contains("bluescreen"))
                return "schermata-blu";
            // Spegnimenti e riavvii improvvisi: di solito è un crash, si trattano come le
            // schermate blu.
            if (RiavvioImprovviso(t))
                return "schermata-blu";
            if (t.Contains("al 100") || t.Contains("100 per cento") || t.Contains("100%") ||
                t.Contains("processo ingordo") || t.Contains("programma ingordo") ||
                t.Contains("disco al massimo") || t.Contains("processore al massimo") ||
                t.Contains("cpu al massimo") ||
                t.Contains("at 100") || t.Contains("disk usage") || t.Contains("cpu usage"))
                return "processo";
            // Any mention of the battery lands here. This happens after the crash and 100% checks
            // but before startup, the newer doctors and heat.
            if (t.Contains("batteria") || t.Contains("battery"))
                return "batteria";
            // Windows che ci mette tanto ad accendersi.
            if (t.Contains("ci mette una vita ad accendersi") || t.Contains("lento ad accendersi") ||
                t.Contains("lento all avvio") || t.Contains("avvio lento") || t.Contains("l avvio e lento") ||
                t.Contains("tanto ad accendersi") || t.Contains("parte lento") ||
                t.Contains("si accende lento") || t.Contains("slow to boot") ||
                t.Contains("slow boot") || t.Contains("takes forever to start"))
                return "avvio-lento";
            // Things that start on their own. "si accende da sol" was already taken by the sleep
            // group in GuaioDiTuttiIGiorni, so a computer that turns itself on goes to
            // "sospensione", not here.
            if (t.Contains("parte da solo") || t.Contains("partono da sole") || t.Contains("parte da sola") ||
                t.Contains("cosa parte con windows") || t.Contains("cosa parte all accensione") ||
                t.Contains("attivita pianificate") || t.Contains("attivita pianificata") ||
                t.Contains("task pianificati") || t.Contains("utilita di pianificazione") ||
                t.Contains("starts by itself") || t.Contains("start by themselves") ||
                t.Contains("what starts with windows") || t.Contains("scheduled task") ||
                t.Contains("task scheduler"))
                return "avvio-sospetto";
            // The newer doctors are asked here, after the startup checks and before video, so
            // their specific phrases ("driver vecchi", "disco rotto") win over the generic device
            // and heat words below.
            var nuovo = GuaioDeiDottoriNuovi(t);
            if (nuovo.Length > 0)
                return nuovo;
            if (t.Contains("schermo nero") || t.Contains("schermo e nero") ||
                t.Contains("black screen") || t.Contains("driver video") ||
                t.Contains("scheda video") || t.Contains("driver grafic") ||
                t.Contains("scheda grafic") || t.Contains("graphics driver") ||
                t.Contains("graphics card") || t.Contains("lo schermo si spegne") ||
                t.Contains("schermo diventa nero"))
            {
                return "video";
            }
            // "non riconosciut" and "not recognized" select USB even without naming a port,
            // because this test runs before Bluetooth and heat.
            if (t.Contains("usb") || t.Contains("chiavett") || t.Contains("pennett") ||
                t.Contains("non riconosciut") || t.Contains("not recognized") ||
                t.Contains("not recognised"))
            {
                return "usb";
            }
            // "blutut" also accepts Bluetooth written as it sounds.
            if (t.Contains("bluetooth") || t.Contains("blutut") || t.Contains("blue tooth"))
                return "bluetooth";
            // Heat and fan phrases that RiavvioImprovviso turned down end up here. For example, a
            // computer that restarts and mentions the fan is filed under "temperatura".
            if (t.Contains("scotta") || t.Contains("scalda") || t.Contains("surriscald") ||
                t.Contains("bollente") || t.Contains("ventola") || t.Contains("troppo caldo") ||
                t.Contains("overheat") || t.Contains("too hot") || t.Contains("fan is loud") ||
                t.Contains("fan noise") || t.Contains("temperatur"))
            {
                return "temperatura";
            }
            // The last group covers crashes and programs that won't open. "sparisce" counts only
            // together with "programma".
            if (t.Contains("si chiude da sol") || t.Contains("si chiudono da sol") ||
                t.Contains("mi si chiude") || t.Contains("si e chiuso da sol") ||
                t.Contains("crasha") || t.Contains("va in crash") || t.Contains("non si apre") ||
                t.Contains("non parte piu") ||
                t.Contains("keeps crashing") || t.Contains("keeps closing") ||
                t.Contains("closes on its own") || t.Contains("wont open") ||
                t.Contains("won t open") || t.Contains("si chiude all improvviso") ||
                (t.Contains("sparisce") && t.Contains("programma")))
                return "programmi";
            return "";
        }

        /// <summary>I servizi di Windows che stanno dietro un'area: la coda di stampa non si
        /// sistema se il servizio della stampa è fermo.</summary>
        public static string[] ServiziDietro(string id) => id switch
        {
            "stampanti" => new[] { "Spooler" },
            "audio" => new[] { "Audiosrv", "AudioEndpointBuilder" },
            "rete" => new[] { "Dhcp", "Dnscache" },
            _ => Array.Empty<string>(),
        };

        /// <summary>Il primo servizio dietro l'area che è fermo davvero; null se è tutto in
        /// piedi o non si legge.</summary>
        public static ServizioFermo? ServizioFermoDietro(string id, MisureAdesso? misure)
        {
            // With no readings, or a count of non-running services of zero or less, there is
            // nothing to look for. Otherwise each service behind the area is looked up by name,
            // case-insensitively. The entry's own state is not inspected here: a name match is
            // returned as it stands.
            if (misure is null || misure.ServiziNonInEsecuzione <= 0) return null;
            // Services are tried in the order ServiziDietro lists them. Example: for "audio", if
            // both Audiosrv and AudioEndpointBuilder appear in the readings, Audiosrv is returned.
            foreach (var chiave in ServiziDietro(id))
            {
                foreach (var s in misure.Servizi)
                {
                    if (s is not null &&
                        string.Equals(s.Chiave, chiave, StringComparison.OrdinalIgnoreCase))
                    {
                        return s;
                    }
                }
            }
            // Also the result for areas with no services behind them, such as "sfc", where the
            // loop has nothing to try.
            return null;
        }

        private EsitoPasso Scegli(ContestoSkill c)
        {
            // The id is stored before any branch, so Esegui knows the area even when this step
            // stops early.
            var id = IdDallaFrase(c.Frase);
            c.Scrivi(ChiaveId, id);

            // Per i guai del dottore, se la diagnosi si legge, si passa da lei.
            var daDottore = ChiaviRiparazione.EDelDottore(id);
            // A doctor trouble goes through the diagnosis when one can be prepared. If
            // DiagnosiDottore throws, the exception is swallowed and the trouble continues on the
            // ordinary area path below. There, Scheda falls back to the system file check for ids
            // it does not list.
            if (daDottore)
            {
                DiagnosiDelDottore? diagnosiPreparata = null;
                try { diagnosiPreparata = c.Attrezzi.DiagnosiDottore(id); } catch { }
                if (diagnosiPreparata is not null)
                    return ScegliColDottore(c, id, diagnosiPreparata);
            }

            // Only the title, the description and the two flags are needed; the returned Id is
            // discarded.
            var (_, titolo, cosa, permessi, riavvio) = Scheda(id);

            // Se l'area dipende da un servizio di Windows fermo, si propone prima di farlo
            // ripartire: con il servizio spento la riparazione non serve a niente.
            if (ServiziDietro(id).Length > 0)
            {
                MisureAdesso? misure = null;
                // A failed read leaves misure null. ServizioFermoDietro treats that as nothing
                // stopped, so the repair is proposed as if the services were running.
                try { misure = c.Attrezzi.LeggiMisure(Misure.Servizi); } catch { }
                var fermo = ServizioFermoDietro(id, misure);
                if (fermo is not null)
                {
                    // Both keys are written before the permission check. Once they are set, Esegui
                    // restarts or re-enables this service instead of running the area repair.
                    c.Scrivi(ChiaveServizio, fermo.Chiave);
                    c.Scrivi(ChiaveServizioDisattivato, fermo.Disattivato);
                    // Only areas that need administrator rights stop here. This stop sets FermaQui
                    // and ServePermesso, like the plain area check further down.
                    if (permessi && c.Attrezzi.ServonoPermessiDiAmministratore())
                    {
                        return new EsitoPasso
                        {
                            Riuscita = false,
                            ServePermesso = true,
                            FermaQui = true,
                            Racconto = Loc.T(
                                "Il servizio {0} è {1}: per farlo ripartire servono i permessi di amministratore, " +
                                "e adesso BraleTra non li ha. Scrivi \"riavvia come amministratore\" per riaprirlo " +
                                "con i permessi, poi richiedi questa operazione.",
                                "The service {0} is {1}: starting it again needs administrator permissions, and" +
                                " BraleTra doesn't have them right now. Type \"restart as administrator\" to" +
                                " reopen it with them, then ask again.",
                                fermo.Nome, fermo.Disattivato
                                    ? Loc.T("disattivato", "disabled")
                                    : Loc.T("fermo", "stopped")),
                        };
                    }
                    // The service proposal takes the place of the area description. FermaQui is
                    // not set, and the yellow step that follows acts on the service.
                    return new EsitoPasso
                    {
                        Riuscita = true,
                        Racconto = (fermo.Disattivato
                            ? Loc.T("Il servizio {0} è disattivato: non può partire nemmeno quando serve ({1}). " +
                                    "Lo riattiverei con l'impostazione predefinita, e il valore di prima resta scritto " +
                                    "in “Cosa è cambiato”, da dove si annulla.",
                                    "The service {0} is disabled: it can't start even when needed ({1})." +
                                    " I would re-enable it as it is by default, and the previous value stays" +
                                    " written in What changed, from where it can be undone.",
                                    fermo.Nome, fermo.CosaServe)
                            : Loc.T("Il servizio {0} è fermo ({1}). Con l'impostazione predefinita parte da solo: " +
                                    "lo farei ripartire, prima di qualsiasi altra cosa.",
                                    "The service {0} is stopped ({1}). By default it starts on its own: I would" +
                                    " start it again, before anything else.",
                                    fermo.Nome, fermo.CosaServe)),
                        Fatto = Loc.T("servizio fermo trovato: {0}", "stopped service found: {0}", fermo.Nome),
                    };
                }
            }

            // The plain area path. Example: "dispositivi" has RichiedePermessi false and never
            // stops here, while "rete" run without administrator rights stops with the permission
            // message.
            if (permessi && c.Attrezzi.ServonoPermessiDiAmministratore())
            {
                return new EsitoPasso
                {
                    Riuscita = false,
                    ServePermesso = true,
                    FermaQui = true,
                    Racconto = Loc.T(
                        "Per {0} servono i permessi di amministratore, e adesso BraleTra non li ha. " +
                        "Scrivi \"riavvia come amministratore\" per riaprirlo con i permessi, poi richiedi la riparazione.",
                        "For {0} administrator permissions are needed, and BraleTra doesn't have them" +
                        " right now. Type \"restart as administrator\" to reopen it with them, then ask" +
                        " for the repair again.", titolo),
                };
            }

            var esito = new EsitoPasso
            {
                Riuscita = true,
                Racconto = Loc.T("Quello che farei: {0}. {1}", "What I would do: {0}. {1}", titolo, cosa),
                Fatto = Loc.T("riparazione scelta: {0}", "repair chosen: {0}", titolo),
            };
            // Only "memoria" and "chkdsk" set the restart flag in Scheda, and for them a note is
            // added to the details.
            if (riavvio)
                esito.Dettagli.Add(Loc.T(
                    "Serve un riavvio: il controllo parte alla prossima accensione.",
                    "A restart is needed: the check runs at the next boot."));
            return esito;
        }

        /// <summary>Il nome del guaio come lo chiami tu, per le frasi del dottore, tradotto come
        /// il resto della voce.</summary>
        public static string NomeDelGuaio(string id) => id switch
        {
            "rete" => Loc.T("la rete", "the network"),
            "audio" => Loc.T("l'audio", "the audio"),
            "stampanti" => Loc.T("la stampa", "printing"),
            "windows-update" => Loc.T("Windows Update", "Windows Update"),
            "usb" => Loc.T("le porte USB", "the USB ports"),
            "bluetooth" => Loc.T("il Bluetooth", "Bluetooth"),
            "video" => Loc.T("la scheda video", "the graphics card"),
            "temperatura" => Loc.T("le temperature", "the temperatures"),
            "programmi" => Loc.T("i programmi che si chiudono da soli", "programs that crash"),
            "schermata-blu" => Loc.T("le schermate blu", "the blue screens"),
            "esplora" => Loc.T("Esplora file, il menu Start e la barra", "File Explorer, the Start menu and the taskbar"),
            "ricerca" => Loc.T("la ricerca di Windows", "Windows Search"),
            "store" => Loc.T("lo Store", "the Store"),
            "ora" => Loc.T("l'ora e la data", "the time and date"),
            "avvio-lento" => Loc.T("l'avvio di Windows", "the Windows startup"),
            "sospensione" => Loc.T("la sospensione", "sleep"),
            "profilo" => Loc.T("il profilo utente", "the user profile"),
            "spazio-nascosto" => Loc.T("lo spazio occupato dai file nascosti di Windows", "the space taken by hidden Windows files"),
            "microfono-webcam" => Loc.T("microfono e webcam", "microphone and webcam"),
            "connessione" => Loc.T("la connessione sicura", "the secure connection"),
            "processo" => Loc.T("il programma che consuma troppe risorse", "the resource-hungry program"),
            "batteria" => Loc.T("la batteria", "the battery"),
            "schermi" => Loc.T("gli schermi", "the screens"),
            "lentezza" => Loc.T("la lentezza", "the slowness"),
            "disco" => Loc.T("la salute dei dischi", "the drives' health"),
            "servizi" => Loc.T("i servizi essenziali di Windows", "the essential Windows services"),
            "driver" => Loc.T("i driver e le periferiche", "drivers and devices"),
            "ram" => Loc.T("la memoria", "the memory"),
            "wifi" => Loc.T("il Wi-Fi", "the Wi-Fi"),
            "rete-lenta" => Loc.T("la rete lenta", "the slow network"),
            "avvio-sospetto" => Loc.T("cosa parte da solo", "what starts by itself"),
            "certificati" => Loc.T("i certificati personali", "the personal certificates"),
            "sicurezza-windows" => Loc.T("la cifratura e l'avvio protetto", "encryption and Secure Boot"),
            "outlook" => Loc.T("Outlook", "Outlook"),
            "onedrive" => Loc.T("OneDrive", "OneDrive"),
            _ => id,
        };

        /// <summary>Racconta la diagnosi del dottore; per una cura eseguibile prepara il passo
        /// giallo con il suo titolo al posto di quello provvisorio ("Ripara"). Il giallo resta:
        /// è l'autorizzazione.</summary>
        private EsitoPasso ScegliColDottore(ContestoSkill c, string id, DiagnosiDelDottore d)
        {
            c.Scrivi(ChiaveDottore, true);

            // Without a reading nothing is proposed: the step stops, marked as having nothing to
            // do, and no cure key is written.
            if (!d.Letta)
            {
                return new EsitoPasso
                {
                    Riuscita = true,
                    FermaQui = true,
                    NienteDaFare = true,
                    Racconto = Loc.T(
                        "Per {0} non sono riuscito a leggere niente di preciso da questo computer, e " +
                        "senza una misura non propongo riparazioni. La pagina Riparazioni riprova la lettura.",
                        "For {0} I couldn't read anything precise from this computer, and without a" +
                        " reading I don't suggest fixes. The Repairs page tries the reading again.",
                        NomeDelGuaio(id)),
                };
            }

            // The doctor's explanation becomes the story. Its signals are copied into a new list,
            // so later changes to the details do not touch d.Segnali.
            var esito = new EsitoPasso
            {
                Riuscita = true,
                Racconto = d.Spiegazione,
                Dettagli = new List<string>(d.Segnali),
            };

            // La causa più probabile è fuori dal computer: nessuna riparazione si propone a vuoto.
            if (d.CausaFuori)
            {
                // A cause outside the computer stops here with only the explanation and signals;
                // no cure key is written.
                esito.FermaQui = true;
                esito.NienteDaFare = true;
                return esito;
            }

            // No cure key: the step stops. APosto chooses the closing sentence, either "nothing to
            // repair" or a pointer to the manual steps already explained.
            if (d.CuraChiave.Length == 0)
            {
                esito.FermaQui = true;
                esito.NienteDaFare = true;
                if (d.APosto)
                    esito.Racconto += " " + Loc.T(
                        "Non vedo niente da riparare da qui.",
                        "I see nothing to repair from here.");
                else
                    esito.Racconto += " " + Loc.T(
                        "Qui non c'è una riparazione sicura che io possa fare da solo: segui le indicazioni scritte sopra.",
                        "There's no safe fix I can carry out on my own here: follow the steps written above.");
                return esito;
            }

            // Esegui legge la cura da questa chiave.
            c.Scrivi(ChiaveCuraDelDottore, d.CuraChiave);

            // Reads back the PassoSkill that Passi stored. null! is only the default for a missing
            // entry, and the pattern skips the retitling when nothing was stored. Example:
            // CuraTitolo "Controllo del disco" and CuraConferma "Dura pochi minuti." give the
            // confirmation "Controllo del disco: Dura pochi minuti. Procedere?" and the progress
            // text "Controllo del disco…". The yellow level stays.
            if (c.Leggi<PassoSkill>(ChiavePassoGiallo, null!) is { } giallo)
            {
                giallo.Etichetta = d.CuraTitolo;
                giallo.Avanzamento = d.CuraTitolo + "…";
                giallo.Conferma = d.CuraTitolo + ": " + d.CuraConferma + " " + Loc.T("Procedere?", "Go ahead?");
                giallo.PuntiConferma = new List<string> { d.CuraConferma };
                giallo.Reversibile = d.CuraAnnullabile;
            }

            // When nothing is wrong, the cure is offered as optional and its title is quoted as
            // is. Otherwise MinuscolaIniziale lowers the title so it reads inside the sentence.
            esito.Racconto += " " + (d.APosto
                ? Loc.T("Non vedo un guasto. Se vuoi, si può fare lo stesso “{0}”: è un'operazione " +
                        "leggera, e dopo il risultato si ricontrolla.",
                        "I see no fault. If you want, “{0}” can be done anyway: it's a light operation," +
                        " and the result is checked afterwards.", d.CuraTitolo)
                : Loc.T("Quello che farei: {0}.", "What I would do: {0}.",
                        MinuscolaIniziale(d.CuraTitolo)));
            // A disabled service is mentioned after the proposal, because the other repairs need
            // it running.
            if (d.ServeRiattivare)
                esito.Racconto += " " + Loc.T(
                    "Prima di tutto va riattivato il servizio disattivato: senza, nessuna riparazione serve.",
                    "First of all the disabled service must be re-enabled: without that, no repair helps.");
            esito.Fatto = Loc.T("riparazione scelta: {0}", "fix chosen: {0}", d.CuraTitolo);
            return esito;
        }

        /// <summary>La prima lettera in minuscolo: CuraTitolo ha la maiuscola perché in
        /// Riparazioni è un titolo, ma qui sta in mezzo a una frase ("Quello che farei: il
        /// controllo del disco").</summary>
        private static string MinuscolaIniziale(string t)
        {
            // Null or empty gives "". Example: "Controllo del disco" becomes "controllo del
            // disco". ToLowerInvariant keeps the result the same whatever the machine's culture.
            if (string.IsNullOrEmpty(t)) return "";
            var iniziale = char.ToLowerInvariant(t[0]);
            return iniziale + t.Substring(1);
        }

        /// <summary>La cura del dottore: la esegue, ne registra l'annullamento e, se non riesce,
        /// propone la cura successiva della catena.</summary>
        private EsitoPasso EseguiConIlDottore(ContestoSkill c, string id, string chiave)
        {
            // Runs the cure key written by ScegliColDottore. The Ultimo* values of c.Attrezzi are
            // read right after EseguiRisoluzione and describe that run.
            c.Dico(Loc.T("Riparo {0}…", "Repairing {0}…", NomeDelGuaio(id)), -1);

            var fatta = c.Attrezzi.EseguiRisoluzione(chiave);
            // A missing outcome text becomes "", which the wording below treats as no message.
            var esito = c.Attrezzi.UltimoEsitoRiparazione ?? "";
            // On failure, the message uses the reported outcome when there is one, and a generic
            // sentence otherwise.
            if (!fatta)
            {
                var fallita = EsitoPasso.Fallito(
                    "riparazione " + chiave + " non riuscita",
                    esito.Length > 0 ? Loc.T("Non è andata: {0}", "It didn't work: {0}", esito) : Loc.T("Non ha funzionato, e il controllo successivo non indica il motivo. Il problema non risulta risolto.", "It didn't work, and the follow-up check doesn't say why. The problem isn't marked as fixed."));
                // The next cure of the chain is proposed. rete.proxy-togli, rete.hosts-pulisci,
                // rete.dns-automatico and rete.indirizzo-automatico lead to rete.ripristina, and
                // from there to rete.profondo. windows-update.ripristina leads to .profondo and
                // then .strumento, and integrita.sfc leads to .ripara and then .procedura. The
                // last key of each chain maps to "", so nothing more is proposed.
                fallita.CuraProposta = CuraDopoIlFallimento(chiave);
                return fallita;
            }

            var voceId = c.Attrezzi.UltimaVoceCuraId ?? "";
            // The cure counts as undoable when the run produced an undo entry id, or when Attrezzi
            // says this cure can be undone. DatiAnnullo then carries the entry id if there is one,
            // else the cure key, under the "cura.annulla" undo key.
            var annullabile = voceId.Length > 0 || c.Attrezzi.UltimaCuraAnnullabile(chiave);

            // Le cure che aprono soltanto qualcosa non si verificano da sole: si dice come
            // ricontrollare.
            var soloAperta = c.Attrezzi.UltimoEsitoSoloAperta;
            // There are four wordings. No outcome and only opened asks for a re-check; no outcome
            // otherwise means verified. An outcome already starting with "Fatto" or "Done" is kept
            // as is, avoiding "Fatto: Fatto…". Any other outcome gets the prefix, so "DNS
            // svuotato" becomes "Fatto: DNS svuotato".
            var fatto = esito.Length == 0
                ? (soloAperta
                    ? Loc.T("Ho aperto quello che serviva, ma da qui non si verifica com'è andata: quando hai finito, scrivi “ricontrolla {0}”.", "I opened what was needed, but from here I can't check how it went: when you're done, type “check {0} again”.", NomeDelGuaio(id))
                    : Loc.T("Fatto: riparazione eseguita e verificata.", "Done: repair carried out and verified."))
                : (esito.StartsWith("Fatto", StringComparison.OrdinalIgnoreCase)
                    || esito.StartsWith("Done", StringComparison.OrdinalIgnoreCase)
                    ? esito
                    : Loc.T("Fatto: {0}", "Done: {0}", esito));
            // When the cure only opened something but still reported an outcome, the re-check hint
            // is appended. The phrase it suggests contains "ricontroll" or "check again", which
            // IdDallaFrase treats as a re-read of that trouble.
            if (soloAperta && esito.Length > 0)
            {
                fatto += " " + Loc.T("Questa non si verifica da sola: quando hai finito, scrivi “ricontrolla {0}”.", "This one doesn't verify itself: when you're done, type “check {0} again”.", NomeDelGuaio(id));
            }
            var risultato = new EsitoPasso
            {
                Riuscita = true,
                Racconto = fatto,
                Fatto = esito,
                Registro = new VoceRegistro
                {
                    Skill = "riparazioni",
                    Cosa = Loc.T("Riparazione: {0}", "Repair: {0}", NomeDelGuaio(id)),
                    Fatto = esito,
                    ComeAnnullo = annullabile
                        ? Loc.T("Si può annullare: rimetto quello che la riparazione ha cambiato (è la stessa voce di “Cosa è cambiato”).", "This can be undone: I put back what the repair changed (it's the same entry as in “What changed”).")
                        : Loc.T("Non c'è niente da annullare: la riparazione ha solo riavviato un servizio e controllato il risultato, senza cambiare impostazioni.", "There's nothing to undo: the repair only restarted a service and checked the result, without changing settings."),
                    ChiaveAnnullo = annullabile ? "cura.annulla" : "",
                    DatiAnnullo = annullabile ? (voceId.Length > 0 ? voceId : chiave) : "",
                },
            };
            // Se la cura chiede un riavvio, lo si propone subito.
            if (c.Attrezzi.UltimoEsitoServeRiavvio)
                risultato.CuraProposta = "sistema.riavvia";
            return risultato;
        }

        /// <summary>La cura da proporre quando quella eseguita non è bastata; "" se nella catena
        /// non ce n'è un'altra.</summary>
        internal static string CuraDopoIlFallimento(string chiaveFallita) => chiaveFallita switch
        {
            "rete.ripristina" => "rete.profondo",
            "rete.proxy-togli" or "rete.hosts-pulisci" or "rete.dns-automatico" or "rete.indirizzo-automatico"
                => "rete.ripristina",
            "windows-update.ripristina" => "windows-update.profondo",
            "windows-update.profondo" => "windows-update.strumento",
            "integrita.ripara" => "integrita.procedura",
            "integrita.sfc" => "integrita.ripara",
            _ => "",
        };

        /// <summary>Il passo giallo: la cura del dottore, il servizio da far ripartire o la
        /// riparazione dell'area scelta.</summary>
        private EsitoPasso Esegui(ContestoSkill c)
        {
            // Step two. The id defaults to "sfc" if Scegli never stored one. Priority: a doctor
            // cure key wins, then a stored service, then the area repair from Scheda.
            var id = c.Leggi<string>(ChiaveId, "sfc");
            var curaDelDottore = c.Leggi<string>(ChiaveCuraDelDottore, "");
            if (curaDelDottore.Length > 0)
                return EseguiConIlDottore(c, id, curaDelDottore);

            var (_, titolo, _, _, riavvio) = Scheda(id);

            var servizio = c.Leggi<string>(ChiaveServizio, "");
            if (!string.IsNullOrEmpty(servizio))
            {
                var disattivato = c.Leggi<bool>(ChiaveServizioDisattivato, false);
                // A disabled service is re-enabled, while a merely stopped one is started.
                // ChiaviRisoluzione.Servizio builds the key from the action and the service name,
                // and the key runs through the same EseguiRisoluzione used for doctor cures.
                var chiave = ChiaviRisoluzione.Servizio(disattivato ? "servizio.riattiva" : "servizio.avvia", servizio);
                c.Dico(Loc.T("Faccio ripartire il servizio…", "Starting the service again…"), -1);
                var ripartito = c.Attrezzi.EseguiRisoluzione(chiave);
                var esitoServizio = c.Attrezzi.UltimoEsitoRiparazione ?? "";
                // Failure reports the outcome text when present; on this path no further cure is
                // proposed.
                if (!ripartito)
                {
                    return EsitoPasso.Fallito(
                        "servizio " + servizio + " non ripartito",
                        esitoServizio.Length > 0
                            ? Loc.T("Non è andata: {0}", "It didn't work: {0}", esitoServizio)
                            : Loc.T("Non è andata: il servizio non è ripartito.", "It didn't work: the service didn't start again."));
                }
                // Only re-enabling changes a startup setting, so only that case points to Undo in
                // "Cosa è cambiato".
                return new EsitoPasso
                {
                    Riuscita = true,
                    Racconto = Loc.T("Fatto: {0}", "Done: {0}", esitoServizio),
                    Fatto = esitoServizio,
                    Registro = new VoceRegistro
                    {
                        Skill = "riparazioni",
                        Cosa = Loc.T("Servizio fatto ripartire: {0}", "Service started again: {0}", servizio),
                        Fatto = esitoServizio,
                        ComeAnnullo = disattivato
                            ? Loc.T("In “Cosa è cambiato” c'è Annulla: rimette il tipo di avvio di prima.", "In “What changed” there's Undo: it puts the previous startup type back.")
                            : Loc.T("Non c'è niente da annullare: era fermo, adesso funziona come da impostazione predefinita.", "There's nothing to undo: it was stopped, now it runs as it does by default."),
                    },
                };
            }

            c.Dico(Loc.T("In corso: {0}…", "In progress: {0}…", titolo), -1);
            // The area repair goes through EseguiRiparazione with the area id, unlike the
            // key-based EseguiRisoluzione above.
            var riuscita = c.Attrezzi.EseguiRiparazione(id);
            var esito = c.Attrezzi.UltimoEsitoRiparazione ?? "";
            if (!riuscita)
            {
                return EsitoPasso.Fallito(
                    "riparazione " + id + " fallita",
                    esito.Length > 0
                        ? Loc.T("Non è andata: {0}", "It didn't work: {0}", esito)
                        : Loc.T("Non è andata: {0} non ha funzionato. Il motivo resta scritto nel registro di diagnosi (Impostazioni, scheda “Questo computer”), e puoi riprovare dalla pagina Riparazioni.",
                                "It didn't work: {0} didn't succeed. The reason stays written in the diagnostic log (Settings, “This computer” tab), and you can try again from the Repairs page.",
                                titolo));
            }

            // Without an outcome text, areas with the restart flag say the check is scheduled and
            // the others say done. Fatto appends a scheduled or done suffix to the title. Only
            // "chkdsk" gets undo instructions: chkntfs /x C:, which excludes the drive from the
            // boot-time check.
            return new EsitoPasso
            {
                Riuscita = true,
                Racconto = esito.Length > 0
                    ? Loc.T("Fatto: {0}", "Done: {0}", esito)
                    : riavvio
                        ? Loc.T("Fatto: il controllo è programmato. Parte da solo al prossimo riavvio, prima che Windows si carichi: vedrai una schermata di testo, è normale.",
                                "Done: the check is scheduled. It starts by itself at the next restart, before Windows loads: you'll see a text screen, that is normal.")
                        : Loc.T("Fatto: operazione completata ({0}).", "Done: operation completed ({0}).", titolo),
                Fatto = titolo + (riavvio
                    ? Loc.T(": programmato al riavvio", ": scheduled for the restart")
                    : Loc.T(": fatto", ": done")),
                Registro = new VoceRegistro
                {
                    Skill = "riparazioni",
                    Cosa = Loc.T("Riparazione: {0}", "Repair: {0}", titolo),
                    Fatto = riavvio
                        ? Loc.T("programmata al prossimo riavvio", "scheduled for the next restart")
                        : Loc.T("completata", "completed"),
                    ComeAnnullo = id == "chkdsk"
                        ? Loc.T("Se non vuoi più il controllo al riavvio: apri il Prompt dei comandi come amministratore e scrivi: chkntfs /x C:",
                                "If you no longer want the check at restart: open the Command Prompt as administrator and type: chkntfs /x C:")
                        : Loc.T("Non c'è niente da annullare: le riparazioni rimettono a posto, non cambiano le tue impostazioni.",
                                "There's nothing to undo: repairs put things back, they don't change your settings."),
                },
            };
        }
    }
}
