/*
 * Turns an English question into Italian text using only the two fixed tables held in memory, so
 * that the Italian matching that follows can handle it. Applica first asks DomandaIntera whether
 * the whole question equals a known expression and, if so, returns only its Italian. Otherwise it
 * keeps the text and appends the Italian of each expression found as whole words, then of each
 * single word found in the word map. When the sentence looks English, through a mapped word or a
 * signal word, it also appends renderings for words that are one letter short of a map key or have
 * two adjacent letters swapped. PerLaConoscenza runs Testo.Normalizza first, and Applica expects
 * input already in that form.
 */
namespace BraleTra.Cervello;

using System;
using System.Collections.Generic;

// Capisce l'inglese, senza il modello. Nessun traduttore esterno, nulla fuori
// dalla macchina: la domanda viene riscritta in italiano e passa per la stessa
// strada che già serviva alle richieste scritte in italiano.
internal static class TraduzioneInglese
{
    // Le espressioni inglesi, ciascuna con la sua resa in italiano.
    private static readonly (string Inglese, string Italiano)[] Espressioni =
    {
        ("the internet is not working", "internet non va"),
        ("the printer will not print", "non riesco a stampare"),
        ("there is no sound", "non si sente l audio"),
        ("windows will not update", "windows non si aggiorna"),
        ("the start menu will not open", "il menu start non si apre"),
        ("the usb stick is not recognized", "la chiavetta usb non viene vista"),
        ("the usb stick is not recognised", "la chiavetta usb non viene vista"),
        ("the wi-fi keeps dropping", "il wi fi cade di continuo"),
        ("windows search finds nothing", "la ricerca di windows non trova niente"),
        ("the clock is wrong", "l orologio del pc è sbagliato"),
        ("bluetooth will not connect", "il bluetooth non si collega"),
        ("the microsoft store does not work", "il microsoft store non funziona"),
        ("i keep getting the blue screen", "mi esce la schermata blu"),
        ("why is it slow", "perché è lento"),
        ("is the pc worse than it was", "il pc va peggio di prima"),
        ("what should i do now", "cosa dovrei fare adesso"),
        ("am i in good shape", "sono messo bene"),
        ("what has changed since a month ago", "cosa è cambiato rispetto a un mese fa"),
        ("can i free up space", "posso liberare spazio"),
        ("what is taking up all this space", "cosa occupa tutto questo spazio"),
        ("can i do a cleanup", "posso fare pulizia"),
        ("the pc takes forever to start up", "il pc ci mette una vita ad accendersi"),
        ("what starts with windows", "cosa parte insieme a windows"),
        ("how do i make the pc faster", "come rendo il pc più veloce"),
        ("is the memory always full", "la memoria è sempre piena"),
        ("how is my pc doing", "come sta il mio pc"),
        ("is the drive about to fail", "il disco sta per rompersi"),
        ("is the pc running too hot", "il pc scalda troppo"),
        ("how much power is it drawing", "quanta corrente sta consumando"),
        ("what is using the memory right now", "cosa sta usando la memoria adesso"),
        ("are the drivers up to date", "i driver sono aggiornati"),
        ("are there any windows errors", "ci sono errori di windows"),
        ("are there devices with problems", "ci sono periferiche con problemi"),
        ("is the connection secure", "la connessione e sicura"),
        ("do i have a temporary profile", "ho un profilo temporaneo"),
        ("does sleep work", "la sospensione funziona"),
        ("what has been done", "cosa e stato fatto"),
        ("are there any devices with problems", "ci sono periferiche con problemi"),
        ("how do i make a backup", "come faccio un backup"),
        ("set up the backup for me", "impostami il backup"),
        ("create a restore point", "crea un punto di ripristino"),
        ("are there any updates to install", "ci sono aggiornamenti da fare"),
        ("how do i uninstall a program", "come disinstallo un programma"),
        ("is the pc protected", "il pc è protetto"),
        ("how do i make the battery last longer", "come faccio durare di più la batteria"),
        ("what parts are inside it", "che componenti ho dentro"),
        ("what do you know about this computer", "cosa sai di questo computer"),
        ("generate the report", "genera il report"),
        ("what can you do", "cosa sai fare"),
        ("what is slowing down the startup", "cosa rallenta l'accensione"),
        ("what do you know about", "cosa sai di questo computer"),
        ("do you know about my", "cosa sai di questo computer"),
        ("tell me about this computer", "cosa sai di questo computer"),
        ("the specs", "che componenti"),
        ("specs of this computer", "che componenti ho dentro"),
        ("system specs", "che componenti ho dentro"),
        ("what is inside", "che componenti ho dentro"),
        ("what parts", "che componenti"),
        ("is my computer protected", "il computer è protetto"),
        ("is my pc protected", "il pc è protetto"),
        ("am i protected", "sono protetto"),
        ("is the antivirus on", "l'antivirus è acceso"),
        ("undo what you just did", "annulla l'ultima cosa che hai fatto"),
        ("undo the last thing", "annulla l'ultima cosa che hai fatto"),
        ("undo that", "annulla"),
        ("can you undo", "puoi annullare"),
        ("what have you done", "cosa hai fatto"),
        ("what did you do", "cosa hai fatto"),
        ("what have you changed", "cosa hai fatto"),
        ("what has changed", "cosa è cambiato"),
        ("what changed recently", "cosa è cambiato di recente"),
        ("has anything changed", "è cambiato qualcosa"),
        ("what is using my cpu", "cosa sta usando la cpu"),
        ("what is using the cpu", "cosa sta usando la cpu"),
        ("whats using my cpu", "cosa sta usando la cpu"),
        ("what is using my memory", "cosa sta usando la memoria"),
        ("what is using the memory", "cosa sta usando la memoria"),
        ("whats using my memory", "cosa sta usando la memoria"),
        ("what is using my disk", "cosa sta usando il disco"),
        ("what is eating my cpu", "cosa sta usando la cpu"),
        ("what is using my", "cosa sta usando la"),
        ("what is using the", "cosa sta usando la"),
        ("whats using my", "cosa sta usando la"),
        ("what is running", "cosa sta girando"),
        ("whats running", "cosa sta girando"),
        ("what is running right now", "cosa sta girando adesso"),
        ("right now", "adesso"),
        ("is slowing me down", "mi sta rallentando"),
        ("is slowing down my", "mi sta rallentando il"),
        ("which program", "quale programma"),
        ("what program", "quale programma"),
        ("drive is full", "il disco è pieno"),
        ("disk is full", "il disco è pieno"),
        ("drive is almost full", "il disco è quasi pieno"),
        ("disk is almost full", "il disco è quasi pieno"),
        ("accidentally deleted", "cancellato per sbaglio"),
        ("deleted by mistake", "cancellato per sbaglio"),
        ("by mistake", "per sbaglio"),
        ("biggest files", "file più grandi"),
        ("largest files", "file più grandi"),
        ("take up the most space", "occupano più spazio"),
        ("duplicate files", "file doppi"),
        ("repair windows", "ripara windows"),
        ("fix windows", "ripara windows"),
        ("check the system", "controlla il sistema"),
        ("run a system check", "controlla il sistema"),
        ("are my drivers old", "i driver sono vecchi"),
        ("drivers are old", "i driver sono vecchi"),
        ("outdated drivers", "driver vecchi"),
        ("how much does it cost", "quanto costa"),
        ("how much is it", "quanto costa"),
        ("is it free", "è gratis"),
        ("licence expired", "licenza scaduta"),
        ("license expired", "licenza scaduta"),
        ("my licence", "la mia licenza"),
        ("my license", "la mia licenza"),
        ("do you collect my data", "raccogli i miei dati"),
        ("do you send my data", "mandi fuori i miei dati"),
        ("what data do you collect", "quali dati raccogli"),
        ("suspicious email", "mail sospetta"),
        ("phishing email", "mail sospetta"),
        ("strong password", "password sicura"),
        ("secure password", "password sicura"),
        ("stole my account", "mi hanno rubato l'account"),
        ("hacked my account", "mi hanno rubato l'account"),
        ("someone stole my", "mi hanno rubato"),
        ("what is a", "cos'è un"),
        ("what is an", "cos'è un"),
        ("what is the", "cos'è il"),
        ("what is", "cos'è"),
        ("what are", "cosa sono"),
        ("what does", "cosa vuol dire"),
        ("mean", "vuol dire"),
        ("temporary files", "i file temporanei"),
        ("explain", "spiegami"),
        ("how do i", "come faccio a"),
        ("how can i", "come faccio a"),
        ("how do you", "come si fa a"),
        ("take a screenshot", "uno screenshot"),
        ("screenshot", "screenshot"),
        ("zip a folder", "comprimere una cartella"),
        ("compress a folder", "comprimere una cartella"),
        ("change the wallpaper", "cambiare lo sfondo"),
        ("change my wallpaper", "cambiare lo sfondo"),
        ("connect a second monitor", "collegare un secondo monitor"),
        ("second monitor", "secondo monitor"),
        ("close a frozen program", "chiudere un programma bloccato"),
        ("frozen program", "programma bloccato"),
        ("program is not responding", "programma bloccato"),
        ("power plan", "piano energetico"),
        ("should i", "conviene"),
        ("is it worth", "conviene"),
        ("disable superfetch", "disattivare superfetch"),
        ("clean the registry", "pulire il registro"),
        ("registry cleaner", "pulire il registro"),
        ("more ram make it faster", "se metto più ram va più veloce"),
        ("upgrade to windows 11", "passare a windows 11"),
        ("move to windows 11", "passare a windows 11"),
        ("taskbar disappeared", "è sparita la barra delle applicazioni"),
        ("taskbar is gone", "è sparita la barra delle applicazioni"),
        ("start menu is gone", "è sparito il menu start"),
        ("icons disappeared", "sono sparite le icone"),
        ("screen is upside down", "lo schermo è tutto girato"),
        ("screen is rotated", "lo schermo è tutto girato"),
        ("wont turn on", "non si accende"),
        ("will not turn on", "non si accende"),
        ("does not turn on", "non si accende"),
        ("the weather", "il meteo"),
        ("weather tomorrow", "che tempo fa domani"),
        ("how hot should the cpu be", "quanto deve stare calda la cpu"),
        ("how hot should my cpu be", "quanto deve stare calda la cpu"),
        ("how hot should the processor be", "quanto deve stare calda la cpu"),
        ("how much ram do i need", "quanta ram serve oggi"),
        ("how much memory do i need", "quanta ram serve oggi"),
        ("how much ram is enough", "quanta ram serve oggi"),
        ("thank you", "grazie"),
        ("thanks a lot", "grazie mille"),
        ("many thanks", "grazie mille"),
        ("help me", "aiutami"),
        ("can you help me", "puoi aiutarmi"),
        ("i need help", "aiutami"),
        ("close chrome", "chiudi chrome"),
        ("close the browser", "chiudi il browser"),
        ("kill the process", "chiudi il processo"),
        ("close", "chiudi"),
        ("how much memory is chrome using", "quanta memoria sta usando chrome"),
        ("how much memory is using", "quanta memoria sta usando"),
        ("how much cpu is using", "quanta cpu sta usando"),
        ("making noise", "fa rumore"),
        ("is making a noise", "fa rumore"),
        ("is noisy", "fa rumore"),
        ("how old is this pc", "quanti anni ha questo pc"),
        ("how old is my computer", "quanti anni ha questo computer"),
        ("how old is this computer", "quanti anni ha questo computer"),
        ("is it worth repairing", "conviene ripararlo"),
        ("is it worth fixing", "conviene ripararlo"),
        ("worth repairing", "conviene ripararlo"),
        ("a strange page keeps opening", "mi si apre una pagina strana"),
        ("strange page", "pagina strana"),
        ("pages keep opening", "si aprono pagine da sole"),
        ("popups keep appearing", "mi escono pubblicita dal nulla"),
        ("restarts by itself", "si riavvia da solo"),
        ("restarts on its own", "si riavvia da solo"),
        ("reboots by itself", "si riavvia da solo"),
        ("keeps restarting", "si riavvia da solo"),
        ("turns off by itself", "si spegne da solo"),
        ("shuts off by itself", "si spegne da solo"),
        ("what starts by itself", "cosa parte da solo"),
        ("starts by itself", "parte da solo"),
        ("start by themselves", "partono da soli"),
        ("starts on its own", "parte da solo"),
        ("stop programs from starting", "togli dall avvio i programmi"),
        ("stop programs from running at startup", "togli dall avvio i programmi"),
        ("stop apps from starting", "togli dall avvio i programmi"),
        ("fans never stop", "le ventole girano sempre"),
        ("fan never stops", "la ventola gira sempre"),
        ("fans are always on", "le ventole girano sempre"),
        ("fan is always on", "la ventola gira sempre"),
        ("freezes when i open", "si blocca quando apro"),
        ("when i open many tabs", "quando apro tante schede"),
        ("many tabs open", "tante schede aperte"),
        ("too many tabs", "tante schede aperte"),
        ("any errors", "errori"),
        ("errors in windows", "errori di windows"),
        ("windows errors", "errori di windows"),
        ("error log", "registro errori"),
        ("back up my", "fai il backup dei miei"),
        ("back up the", "fai il backup dei"),
        ("wont start", "non parte"),
        ("won t start", "non parte"),
        ("will not start", "non parte"),
        ("does not start", "non parte"),
        ("doesn t start", "non parte"),
        ("keeps freezing", "si blocca"),
        ("keeps crashing", "si blocca"),
        ("shuts down by itself", "si spegne da solo"),
        ("shut down", "spegni"),
        ("speed up", "velocizza"),
        ("speeds up", "velocizza"),
        ("clean up", "pulisci"),
        ("free up", "libera"),
        ("start up", "avvio"),
        ("blue screen", "schermata blu"),
        ("hard drive", "disco"),
        ("hard disk", "disco"),
        ("solid state", "disco"),
        ("slowed down", "rallentato"),
        ("slowing down", "rallenta"),
        ("running slow", "lento"),
        ("too slow", "lento"),
        ("out of space", "poco spazio"),
        ("low on space", "poco spazio"),
        ("running out of space", "poco spazio"),
        ("free space", "spazio libero"),
        ("how much", "quanto"),
        ("do i have", "ho"),
        ("do you have", "hai"),
        ("how much ram do i have", "quanta ram ho"),
        ("how much memory do i have", "quanta memoria ho"),
        ("how many programs", "quanti programmi"),
        ("how many processes", "quanti processi"),
        ("deleted files", "file cancellati"),
        ("deleted file", "file cancellato"),
        ("startup programs", "programmi all'avvio"),
        ("start with windows", "parte con windows"),
        ("with windows", "con windows"),
        ("up to date", "aggiornato"),
        ("what changed", "cosa è cambiato"),
        ("slower than before", "più lento di prima"),
        ("faster", "più veloce"),
        ("is my pc safe", "il pc è sicuro"),
        ("is it safe", "è sicuro"),
        ("i lost some files", "ho perso dei file"),
        ("i lost my files", "ho perso i miei file"),
        ("i lost a file", "ho perso un file"),
        ("ive lost some files", "ho perso dei file"),
        ("my files are gone", "sono spariti dei file"),
        ("i cant find my files", "non trovo i miei file"),
        ("recover deleted files", "recupera i file cancellati"),
        ("recover my deleted files", "recupera i file cancellati"),
        ("recover my files", "recupera i miei file"),
        ("restore deleted files", "recupera i file cancellati"),
        ("undelete files", "recupera i file cancellati"),
        ("get my files back", "recupera i miei file"),
        ("do it", "fallo"),
        ("just do it", "fallo"),
        ("go ahead", "vai"),
        ("go for it", "vai"),
        ("yes please", "sì grazie"),
        ("please do", "fallo"),
        ("do that", "fallo"),
        ("which ones", "quali"),
        ("which one", "quale"),
        ("what can i do", "cosa posso fare"),
        ("what should i do about it", "cosa posso fare"),
        ("how do i fix it", "come lo sistemo"),
        ("how do i fix that", "come lo sistemo"),
        ("what did you find", "cosa hai trovato"),
        ("what have you found", "cosa hai trovato"),
        ("tell me more", "spiegamelo meglio"),
        ("explain that", "spiegamelo meglio"),
        ("say more", "spiegamelo meglio"),
        ("remove them", "toglili"),
        ("disable them", "disattivali"),
        ("turn them off", "spegnili"),
        ("find them", "cercali"),
        ("look for them", "cercali"),
        ("show them", "mostrameli"),
        ("open it", "aprilo"),
        ("what could it be", "cosa può essere"),
        ("what is using it", "cosa la sta usando"),
        ("since when", "da quando"),
        ("how long does it take", "quanto ci vuole"),
        ("how much does it free", "quanto libera")
    };

    // L'inglese entrato dentro una frase italiana, parola per parola. Le chiavi
    // sono già normalizzate (Testo.Normalizza), come ci arrivano.
    private static readonly Dictionary<string, string> Parole = new(StringComparer.Ordinal)
    {
        { "slow", "lento" },
        { "slower", "lento" },
        { "sluggish", "lento" },
        { "laggy", "lento" },
        { "lag", "lento" },
        { "faster", "veloce" },
        { "fast", "veloce" },
        { "speed", "velocita" },
        { "clean", "pulisci" },
        { "cleanup", "pulizia" },
        { "space", "spazio" },
        { "storage", "spazio" },
        { "junk", "spazzatura" },
        { "temp", "temporanei" },
        { "cache", "cache" },
        { "memory", "memoria" },
        { "ram", "ram" },
        { "processes", "processi" },
        { "process", "processo" },
        { "task", "processo" },
        { "tasks", "processi" },
        { "disk", "disco" },
        { "drive", "disco" },
        { "ssd", "ssd" },
        { "hdd", "disco" },
        { "healthy", "salute" },
        { "health", "salute" },
        { "failing", "guasto" },
        { "overheating", "surriscalda" },
        { "overheat", "surriscalda" },
        { "hot", "caldo" },
        { "temperature", "temperatura" },
        { "fan", "ventola" },
        { "loud", "rumoroso" },
        { "noisy", "rumoroso" },
        { "fans", "ventole" },
        { "degrees", "gradi" },
        { "celsius", "gradi" },
        { "freezing", "blocca" },
        { "freeze", "blocca" },
        { "freezes", "blocca" },
        { "crash", "blocca" },
        { "crashes", "blocca" },
        { "crashing", "blocca" },
        { "hangs", "blocca" },
        { "stuck", "bloccato" },
        { "boot", "avvio" },
        { "startup", "avvio" },
        { "booting", "avvio" },
        { "restart", "riavvio" },
        { "restarts", "riavvia" },
        { "restarting", "riavvia" },
        { "reboot", "riavvio" },
        { "reboots", "riavvia" },
        { "shutdown", "spegnimento" },
        { "error", "errore" },
        { "errors", "errori" },
        { "virus", "virus" },
        { "malware", "malware" },
        { "spyware", "spyware" },
        { "safe", "sicuro" },
        { "secure", "sicuro" },
        { "hacked", "violato" },
        { "infected", "infetto" },
        { "popups", "popup" },
        { "protected", "protetto" },
        { "antivirus", "antivirus" },
        { "firewall", "firewall" },
        { "update", "aggiorna" },
        { "updates", "aggiornamenti" },
        { "driver", "driver" },
        { "drivers", "driver" },
        { "outdated", "vecchio" },
        { "uninstall", "disinstalla" },
        { "app", "app" },
        { "apps", "app" },
        { "program", "programma" },
        { "programs", "programmi" },
        { "software", "software" },
        { "recover", "recupera" },
        { "recovery", "recupero" },
        { "deleted", "cancellato" },
        { "restore", "ripristino" },
        { "files", "file" },
        { "file", "file" },
        { "document", "documento" },
        { "documents", "documenti" },
        { "folder", "cartella" },
        { "folders", "cartelle" },
        { "backup", "backup" },
        { "battery", "batteria" },
        { "charge", "carica" },
        { "draining", "scarica" },
        { "processor", "processore" },
        { "cpu", "cpu" },
        { "gpu", "gpu" },
        { "game", "gioco" },
        { "gaming", "gioco" },
        { "games", "giochi" },
        { "printer", "stampante" },
        { "wifi", "wifi" },
        { "internet", "internet" },
        { "network", "rete" },
        { "sound", "audio" },
        { "audio", "audio" },
        { "screen", "schermo" },
        { "tabs", "schede" },
        { "undo", "annulla" },
        { "changed", "cambiato" },
        { "specs", "componenti" },
        { "full", "pieno" },
        { "running", "girando" },
        { "licence", "licenza" },
        { "license", "licenza" },
        { "expired", "scaduta" },
        { "settings", "impostazioni" },
        { "password", "password" },
        { "duplicate", "doppioni" },
        { "duplicates", "doppioni" },
        { "biggest", "grandi" },
        { "largest", "grandi" },
        { "repair", "ripara" },
        { "score", "punteggio" },
        { "rating", "punteggio" },
        { "notification", "notifiche" },
        { "notifications", "notifiche" },
        { "alert", "avvisi" },
        { "alerts", "avvisi" },
        { "warnings", "avvisi" },
        { "broken", "rotto" },
        { "crashed", "blocca" },
        { "ads", "pubblicita" },
        { "thanks", "grazie" },
        { "thx", "grazie" },
        { "help", "aiuto" },
        { "noise", "rumore" },
        { "weather", "meteo" },
        { "recipe", "ricetta" },
        { "cook", "cucinare" },
        { "football", "calcio" },
        { "soccer", "calcio" },
        { "news", "notizie" },
    };

    /// <summary>
    /// Normalizza la frase e le aggiunge in coda la resa italiana dell'inglese
    /// che contiene.
    /// </summary>
    public static string PerLaConoscenza(string frase)
    {
        // Testo.Normalizza runs here because Applica and its tables compare ordinally against
        // normalized text, so text that is already normalized can be passed to Applica directly.
        return Applica(Testo.Normalizza(frase));
    }
    /// <summary>
    /// Builds an enriched string rather than a translation. Except for an exact whole-question
    /// match, the normalized input stays in front, and the Italian pieces are appended after it in
    /// the order the stages find them, each distinct string at most once.
    /// </summary>
    public static string Applica(string testoNormalizzato)
    {
        // Null and empty input both come back as an empty string, before any table is scanned.
        if (string.IsNullOrEmpty(testoNormalizzato))
            return testoNormalizzato ?? "";
        // An exact whole-question match wins over everything else: its Italian replaces the input,
        // and no phrase, word or typo pass runs. For example, "how much ram do i have" returns
        // "quanta ram ho" alone. Inside a longer sentence it would add its own Italian plus that
        // of the shorter "how much" and "do i have" entries.
        var intera = DomandaIntera(testoNormalizzato);
        if (intera.Length > 0)
            return intera;
        // Collects the Italian pieces to append. Contains on this list compares whole strings, so
        // a phrase rendering and a single word that appears inside it are both kept.
        var aggiunte = new List<string>();
        // Padding with spaces lets each expression be searched as " expression ", so it matches
        // only on word boundaries, including at the very start or end. For example, "close"
        // matches in "please close it" but not in "closed".
        var trattamento = " " + testoNormalizzato + " ";
        // Every expression is tested, not only the first or the longest, so overlapping entries
        // such as "what is" and "what is the" both add their Italian, in table order.
        foreach (var espressione in Espressioni)
        {
            if (!trattamento.Contains(" " + espressione.Inglese + " ", StringComparison.Ordinal))
                continue;
            // The Italian is normalized like the input, so appended pieces have the same form as
            // the text in front of them. A piece that normalizes to nothing, or repeats an earlier
            // piece, is dropped.
            var pezzo = Testo.Normalizza(espressione.Italiano);
            if (pezzo.Length > 0 && !aggiunte.Contains(pezzo))
                aggiunte.Add(pezzo);
        }
        // Splitting on single spaces, with empty entries removed, gives the words used by both the
        // word map and the typo pass.
        var chiavi = testoNormalizzato.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var haInglese = false;
        foreach (var chiave in chiavi)
        {
            // A word counts only when it is a key that maps to something different. Words such as
            // "cpu", "ram" or "virus" map to themselves, so they add nothing and do not set the
            // flag here.
            if (!Parole.TryGetValue(chiave, out var cosaDiventa) || cosaDiventa == chiave)
                continue;
            // Several English words share one rendering, for example "crash" and "freezes" both
            // give "blocca", and this check keeps that rendering only once.
            if (!aggiunte.Contains(cosaDiventa))
                aggiunte.Add(cosaDiventa);
            // Set even when the rendering was already collected, because the flag records that
            // English was seen, not that something new was added.
            haInglese = true;
        }
        // Expression matches do not set the flag. When no mapped word was found, a single signal
        // word such as "the" or "my" is enough to enable the typo pass below.
        if (!haInglese)
        {
            foreach (var chiave in chiavi)
                if (Array.IndexOf(SegnaliDiInglese, chiave) >= 0)
                {
                    // One signal word is enough, so the scan stops at the first one.
                    haInglese = true;
                    break;
                }
        }
        // Parole inglesi scritte con una lettera mancante o con due lettere scambiate.
        if (haInglese)
            foreach (var chiave in chiavi)
            {
                // Words under three letters are skipped, and so are exact keys, which the word
                // pass already handled, so only unknown words are compared against the map.
                if (chiave.Length < 3 || Parole.ContainsKey(chiave))
                    continue;
                // Scans the whole map for each unknown word and stops at the first entry that
                // fits, in the dictionary's enumeration order. That first fit decides, even if a
                // later key would also fit.
                foreach (var parola in Parole)
                {
                    // Two shapes are accepted. Either the key is exactly one letter longer and the
                    // word is the key with one letter left out, as "memry" for "memory", or the
                    // two have the same length and differ only by one adjacent swap, as "slwo" for
                    // "slow". The length test matters because ELaStessaParolaSenzaUnaLettera does
                    // not check it.
                    if (!(parola.Key.Length == chiave.Length + 1 && ELaStessaParolaSenzaUnaLettera(chiave, parola.Key))
                        && !ELaStessaParolaConDueLettereScambiate(chiave, parola.Key))
                        continue;
                    // Breaking here even when nothing is added keeps the word from reaching a
                    // second match. The value is not added if it equals the word itself or is
                    // already collected.
                    if (parola.Value == chiave || aggiunte.Contains(parola.Value))
                        break;
                    aggiunte.Add(parola.Value);
                    break;
                }
            }
        // With nothing to add, the input is returned unchanged.
        if (aggiunte.Count == 0)
            return testoNormalizzato;
        // Example: "my drive is full" becomes the input, followed by the normalized form of "il
        // disco è pieno" from the expression table, then "disco" and "pieno" from the word map.
        return testoNormalizzato + " " + string.Join(" ", aggiunte);
    }

    /// <summary>
    /// Se la domanda intera è una delle espressioni inglesi conosciute, ne
    /// restituisce l'italiano; altrimenti una stringa vuota.
    /// </summary>
    public static string DomandaIntera(string testoNormalizzato)
    {
        // Null or empty input gives an empty string, which Applica reads as no match.
        if (string.IsNullOrEmpty(testoNormalizzato))
            return "";
        // Texts listed in DiverseApposte are refused a whole-question match even when they equal
        // an expression, so they fall through to the word-by-word path in Applica.
        foreach (var diverseApposta in DiverseApposte)
            if (string.Equals(testoNormalizzato, diverseApposta, StringComparison.Ordinal))
                return "";
        // The comparison is ordinal and exact, so the text must equal the table entry character
        // for character. When the same English text appears twice in the table, the first entry's
        // Italian is returned.
        foreach (var espressione in Espressioni)
        {
            var inglese = espressione.Inglese;
            var italiano = espressione.Italiano;
            // The Italian is returned as written in the table, without Testo.Normalizza, unlike
            // the pieces that Applica appends.
            if (string.Equals(testoNormalizzato, inglese, StringComparison.Ordinal))
                return italiano;
        }
        // An empty string is the no-match signal, which is why Applica tests its length.
        return "";
    }
    // True se scritta è vera senza una lettera qualsiasi.
    private static bool ELaStessaParolaSenzaUnaLettera(string scritta, string vera)
    {
        // i walks the typed word and j the correct one. saltata records whether the single allowed
        // extra letter of vera has already been stepped over.
        int i = 0;
        int j = 0;
        var saltata = false;
        while (i < scritta.Length && j < vera.Length)
        {
            if (scritta[i] == vera[j])
            {
                i += 1;
                j += 1;
                continue;
            }
            // A second mismatch means more than one letter is missing, so the words differ by more
            // than the allowed edit.
            if (saltata)
                return false;
            saltata = true;
            // Only j moves, treating vera's current letter as the missing one, so scritta's same
            // letter is next compared with the following letter of vera. For "memry" against
            // "memory", the r/o mismatch skips the o, and r then lines up with r.
            j += 1;
        }
        // Success only needs every letter of scritta to be consumed. A missing final letter, as in
        // "memor" for "memory", ends the loop with j one short and still passes. Because lengths
        // are not checked here, a prefix such as "mem" would also pass, which is why Applica
        // requires vera to be exactly one letter longer.
        return i == scritta.Length;
    }
    // True se scritta è vera con due lettere adiacenti scambiate: stessa
    // lunghezza, e tutto il resto uguale.
    private static bool ELaStessaParolaConDueLettereScambiate(string scritta, string vera)
    {
        // Words of unequal length cannot be a swap of each other.
        if (scritta.Length != vera.Length)
            return false;
        // prima holds the index of the first mismatch, and stays -1 until one is found.
        int prima = -1;
        for (int i = 0; i < scritta.Length; i++)
        {
            if (scritta[i] == vera[i])
                continue;
            // The first mismatch is only remembered here; it is judged when the second one
            // arrives.
            if (prima < 0)
            {
                prima = i;

                continue;
            }
            // The second mismatch must sit right after the first, otherwise the two letters are
            // not adjacent.
            if (i != prima + 1)
                return false;
            // The two letters must be crossed. "slwo" against "slow" has w/o at index 2 and o/w at
            // index 3, which passes this test.
            if (scritta[prima] != vera[i] || scritta[i] != vera[prima])
                return false;
            // Everything after the pair must also match, so a third difference rejects the word.
            for (int j = i + 1; j < scritta.Length; j++)
                if (scritta[j] != vera[j])
                    return false;
            return true;
        }
        // Reached when there is no mismatch or only one, as with "slox" against "slow", so
        // identical words do not count as a swap.
        return false;
    }
    /// <summary>
    /// Parole che da sole dicono che la frase è in inglese, anche quando
    /// nessuna sta nella mappa.
    /// </summary>
    private static readonly string[] SegnaliDiInglese =
    {
        "my", "is", "the", "it", "its", "im", "ive", "youre", "thats",
        "do", "does", "did", "doesnt", "dont", "wont", "cant", "isnt", "arent",
        "how", "what", "why", "which", "whats", "hows", "when", "where", "are", "am", "was", "were", "been",
        "please", "pls", "thanks", "thank", "and", "with", "from", "for", "your", "you", "me", "mine",
        "this", "that", "very", "too", "always", "never", "still", "just", "now", "again", "keep", "keeps",
    };
    /// <summary>
    /// Exact texts to keep out of DomandaIntera's whole-question match. As declared it holds no
    /// entries, so no text is excluded.
    /// </summary>
    private static readonly string[] DiverseApposte = new string[0];
}
