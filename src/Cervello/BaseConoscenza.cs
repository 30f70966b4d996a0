/*
 * Holds the fixed catalogue of diagnostic rules that turn measured readings into advice, and finds
 * a rule by its key. Each rule names the readings it needs in Servono. Its Forza lambda reads them
 * from the object passed as s and maps them through hand-set thresholds to a strength, where 0
 * means the rule does not apply. Its Fatto lambda renders the measured numbers as a sentence, next
 * to fixed bilingual texts, a skill, a screen, an icon and the keys of related rules. Regole
 * builds a fresh array on every read, and Trova reads it once per lookup.
 */
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Cervello;

/// <summary>
/// The catalogue has no state of its own: every table entry is rebuilt on demand by the Regole
/// getter.
/// </summary>
internal static class BaseConoscenza
{
    /// <summary>
    /// This is an expression-bodied property, so every read allocates a new array with new rule
    /// objects. It also runs each Loc.T call for Titolo, Perche and CosaFare again. A caller that
    /// edits the returned array or one of its rules changes only its own copy, and the next read
    /// gets the original table. There are 28 entries, and every Chiave is distinct. Each name
    /// listed in a Rinforzi array is the key of another entry in this same table. Every Forza here
    /// returns either 0 or a value from 0.35 to 1.0.
    /// </summary>
    public static RegolaConoscenza[] Regole => new[]
    {
        new RegolaConoscenza
        {
            // Every entry sets Severita to either "attenzione" or "osserva", and Impatto to a
            // value from 30 to 100. Aree lists the topics the rule belongs to, and Servono lists
            // the reading names its lambdas use. Perche passes 10 as the extra Loc.T argument that
            // fills {0} in both wordings. Rinforzi names the two other space rules tied to this
            // one.
            Chiave = "spazio.critico", Severita = "attenzione", Impatto = 95,
            Aree = ["lentezza", "spazio", "pulizia", "cosa-fare", "salute", "avvio", "blocchi"],
            Servono = ["spazio.percento-libero"],
            Forza = s =>
            {
                // The call passes 100 as the second argument to Valore. The free percentage read
                // here never decides on its own whether the rule fires. It only picks the strength
                // inside the "da-sistemare" level.
                double libero = s.Valore("spazio.percento-libero", 100);
                // The level string comes from LivelloDelloSpazio.Di, which gets the whole object s
                // rather than the single reading. So the thresholds for being low on space live
                // there, not in this rule.
                string l = LivelloDelloSpazio.Di(s);
                // The level is checked against two exact strings, and any other level gives 0. For
                // example, "da-sistemare" with 3% free gives 1.0, "da-sistemare" with 7% free
                // gives 0.85, and "da-guardare" gives 0.6 whatever the percentage.
                return l == "da-sistemare" ? (libero < 5 ? 1.0 : 0.85)
                     : l == "da-guardare" ? 0.6 : 0;
            },
            Fatto = s => Loc.T("{0} liberi su {1} ({2})", "{0} free out of {1} ({2})", Numeri.Gb(s.Valore("spazio.gb-liberi")), Numeri.Gb(s.Valore("spazio.gb-totali")), Numeri.Percento(s.Valore("spazio.percento-libero"))),
            Titolo = Loc.T("Il disco ha poco spazio", "The drive is low on space"),
            Perche = Loc.T(
                "Quando lo spazio libero scende sotto il {0}%, Windows non ha più margine per i file temporanei e per la memoria virtuale: rallenta tutto, non solo quello che stai facendo. È il motivo più frequente di un computer che \"è diventato lento\" senza che sia cambiato niente.",
                "When free space drops below {0}%, Windows has no room left for temporary files and virtual memory: everything slows down, not just what you are doing. It's the most common reason for a computer that \"has become slow\" with nothing having changed.", 10),
            CosaFare = Loc.T(
                "Liberare spazio è la cosa che dà il risultato più grosso col minimo rischio: si tolgono file che il computer ricrea da solo.",
                "Freeing space gives the biggest result for the smallest risk: the files removed are ones the computer creates again by itself."),
            Skill = "pulizia", Schermata = "spazio-pulizia", Icona = "Storage24",
            Rinforzi = ["spazio.calo", "spazio.recuperabile"]
        },

        new RegolaConoscenza
        {
            Chiave = "spazio.calo", Severita = "osserva", Impatto = 70,
            Aree = ["spazio", "lentezza", "cambiato", "cosa-fare"],
            Servono = ["spazio.giorni-alla-fine"],
            Forza = s =>
            {
                // The reading is the projected number of days until the drive is full, with 9999
                // as the second argument to Valore. A value of 9999 lands past every threshold
                // below, so it scores 0.
                double g = s.Valore("spazio.giorni-alla-fine", 9999);
                // Fewer days means a stronger rule, checked from the tightest band outward. For
                // example, 20 days gives 0.95, 60 days gives 0.7, 150 days gives 0.45, and 200
                // days gives 0.
                return g <= 30 ? 0.95 : g <= 90 ? 0.7 : g <= 180 ? 0.45 : 0;
            },
            Fatto = s => Loc.T("di questo passo lo spazio finisce fra {0}", "at this rate the space runs out in {0}", Numeri.Giorni(s.Valore("spazio.giorni-alla-fine"))),
            Titolo = Loc.T("Lo spazio si sta consumando", "Free space keeps shrinking"),
            Perche = Loc.T(
                "Giorno dopo giorno lo spazio libero cala a ritmo costante. Non è un guasto: qualcosa si accumula, e dopo una pulizia torna, finché non si trova cosa riempie il disco.",
                "Day after day the free space drops at a steady rate. It isn't a fault: something is building up, and it comes back after a cleanup until you find what's filling the drive."),
            CosaFare = Loc.T(
                "Prima una pulizia per recuperare margine, poi un'occhiata a cosa occupa il disco: di solito sono video, backup vecchi e cartelle di download dimenticate.",
                "First a cleanup to get some room back, then a look at what takes up the drive: usually it is videos, old backups and forgotten download folders."),
            Skill = "pulizia", Schermata = "spazio-disco", Icona = "ArrowTrendingDown24",
            Rinforzi = ["spazio.critico"]
        },

        new RegolaConoscenza
        {
            Chiave = "spazio.recuperabile", Severita = "osserva", Impatto = 60,
            Aree = ["spazio", "pulizia", "lentezza", "cosa-fare"],
            Servono = ["spazio.recuperabile-byte"],
            Forza = s =>
            {
                // The reading is in bytes, and three divisions by 1024 turn it into binary
                // gigabytes. For example, 5,368,709,120 bytes becomes 5.0.
                double gb = s.Valore("spazio.recuperabile-byte") / 1024 / 1024 / 1024;
                // The bands are checked from largest to smallest. For example, 5 GB gives 0.75,
                // 1.5 GB gives 0.55, 0.5 GB gives 0.4, and anything under 0.3 GB gives 0. Fatto
                // shows the raw byte count through Numeri.Byte, not this rounded gigabyte figure.
                return gb >= 10 ? 0.95 : gb >= 3 ? 0.75 : gb >= 1 ? 0.55 : gb >= 0.3 ? 0.4 : 0;
            },
            Fatto = s => Loc.T("{0} di file di scarto misurati adesso", "{0} of waste files measured just now", Numeri.Byte(s.Valore("spazio.recuperabile-byte"))),
            Titolo = Loc.T("Ci sono file da eliminare", "There are files you can remove"),
            Perche = Loc.T(
                "File temporanei, cache dei browser e avanzi degli aggiornamenti di Windows: si accumulano da soli e non servono più a nessuno. Il computer li ricrea quando gli servono.",
                "Temporary files, browser caches and Windows update leftovers: they pile up on their own and are of no use to anybody anymore. The computer creates them again when it needs them."),
            CosaFare = Loc.T("Una pulizia. Prima ti mostro cosa verrà eliminato, categoria per categoria.", "A cleanup. First I'll show you what will be removed, category by category."),
            Skill = "pulizia", Schermata = "spazio-pulizia", Icona = "Broom24",
            Rinforzi = ["spazio.critico"]
        },

        new RegolaConoscenza
        {
            Chiave = "cestino.pieno", Severita = "osserva", Impatto = 40,
            Aree = ["spazio", "pulizia"],
            Servono = ["cestino.byte"],
            Forza = s =>
            {
                // Same conversion from bytes to binary gigabytes as the reclaimable-space rule,
                // here applied to the Recycle Bin size.
                double gb = s.Valore("cestino.byte") / 1024 / 1024 / 1024;
                // Only two bands apply here. For example, 6 GB gives 0.8, 2 GB gives 0.55, and 0.9
                // GB gives 0. An empty Skill on this entry means no skill is named for it.
                return gb >= 5 ? 0.8 : gb >= 1 ? 0.55 : 0;
            },
            Fatto = s => Loc.T("nel Cestino ci sono {0}", "there are {0} in the Recycle Bin", Numeri.Byte(s.Valore("cestino.byte"))),
            Titolo = Loc.T("Il Cestino è pieno", "The Recycle Bin is full"),
            Perche = Loc.T(
                "Quello che finisce nel Cestino occupa spazio esattamente come prima: il Cestino non è un altro posto, è una cartella.",
                "What ends up in the Recycle Bin takes up space exactly as it did before: the Recycle Bin is not another place, it's a folder."),
            CosaFare = Loc.T(
                "Svuotarlo libera subito quello spazio, ma non si torna indietro: guarda cosa c'è dentro e decidi tu.",
                "Emptying it frees that space right away, but it can't be undone: look at what's inside and decide for yourself."),
            Skill = "", Schermata = "spazio-pulizia", Icona = "Delete24"
        },

        new RegolaConoscenza
        {
            Chiave = "avvio.troppi", Severita = "attenzione", Impatto = 80,
            Aree = ["avvio", "lentezza", "velocizza", "cosa-fare"],
            Servono = ["avvio.programmi"],
            Forza = s =>
            {
                // This is the count of programs that launch with Windows, held as a double. Fatto
                // rounds the same value to an int to choose between the singular and plural
                // wording.
                double n = s.Valore("avvio.programmi");
                // For example, 22 programs give 0.95, 15 give 0.75, 10 give 0.5, and 9 give 0.
                return n >= 20 ? 0.95 : n >= 14 ? 0.75 : n >= 10 ? 0.5 : 0;
            },
            Fatto = s => Loc.N((int)Math.Round(s.Valore("avvio.programmi")),
                "1 programma parte insieme a Windows", "{1} programmi partono insieme a Windows",
                "1 program starts with Windows", "{1} programs start with Windows", Numeri.Intero(s.Valore("avvio.programmi"))),
            Titolo = Loc.T("Troppi programmi partono all'accensione", "Too many programs start with Windows"),
            Perche = Loc.T(
                "Ogni programma che parte da solo si prende disco e memoria proprio nei primi minuti, quando aspetti di poter lavorare. Non sono programmi cattivi: si sono aggiunti uno alla volta, senza che nessuno lo decidesse.",
                "Every program that starts on its own takes drive and memory in exactly the first few minutes, while you're waiting to get to work. They aren't bad programs: they were added one at a time, without anybody deciding it."),
            CosaFare = Loc.T(
                "Si toglie dall'avvio quello che non serve subito. Non si disinstalla niente: il programma resta, semplicemente parte quando lo apri tu.",
                "What isn't needed right away is taken out of startup. Nothing is uninstalled: the program stays, it simply starts when you open it."),
            Skill = "avvio-leggero", Schermata = "avvio", Icona = "Rocket24",
            Rinforzi = ["avvio.cresciuti", "avvio.lento"]
        },

        new RegolaConoscenza
        {
            Chiave = "avvio.cresciuti", Severita = "osserva", Impatto = 60,
            Aree = ["avvio", "lentezza", "cambiato"],
            Servono = ["avvio.programmi"],
            Forza = s =>
            {
                // This rule reads the same avvio.programmi reading as the previous one, through
                // Leggi rather than Valore. It takes its VariazioneMese member, the monthly change
                // in the count, so it scores growth rather than the current total.
                double d = s.Leggi("avvio.programmi").VariazioneMese;
                // For example, an increase of 6 gives 0.9, 4 gives 0.7, 2 gives 0.45, and 1 gives
                // 0. A drop in the count is below every threshold and also gives 0.
                return d >= 5 ? 0.9 : d >= 3 ? 0.7 : d >= 2 ? 0.45 : 0;
            },
            Fatto = s => Loc.T("sono {0} in più rispetto a un mese fa", "that's {0} more than a month ago", Numeri.Intero(s.Leggi("avvio.programmi").VariazioneMese)),
            Titolo = Loc.T("Ci sono nuovi programmi all'avvio", "New programs have been added to startup"),
            Perche = Loc.T(
                "Nell'ultimo mese si sono aggiunti programmi che partono da soli. Succede quasi sempre installando altro: molti programmi si mettono in avvio senza chiederlo. In un giorno non si nota, dopo un mese si sente.",
                "Over the last month, programs that start on their own have been added. It almost always happens when installing other things: many programs add themselves to startup without asking. You don't notice it in a day, but you feel it after a month."),
            CosaFare = Loc.T(
                "Guarda cosa si è aggiunto e togli dall'avvio quello che non ti serve appena accendi.",
                "Look at what's been added and take out of startup whatever you don't need right after turning the computer on."),
            Skill = "avvio-leggero", Schermata = "avvio", Icona = "ArrowTrendingLines24",
            Rinforzi = ["programmi.nuovo"]
        },

        new RegolaConoscenza
        {
            Chiave = "avvio.lento", Severita = "osserva", Impatto = 70,
            Aree = ["avvio", "lentezza"],
            Servono = ["avvio.secondi"],
            Forza = s =>
            {
                // The reading is the duration of the last startup in seconds. Fatto formats the
                // same value through AvvioStorico.FormattaDurata.
                double a = s.Valore("avvio.secondi");
                // For example, 130 seconds gives 0.95, 90 gives 0.75, 50 gives 0.45, and 40 gives
                // 0.
                return a >= 120 ? 0.95 : a >= 75 ? 0.75 : a >= 45 ? 0.45 : 0;
            },
            Fatto = s => Loc.T("l'ultima accensione ha impiegato {0}", "the last startup took {0}", AvvioStorico.FormattaDurata(s.Valore("avvio.secondi"))),
            Titolo = Loc.T("L'accensione è lunga", "Startup takes a long time"),
            Perche = Loc.T(
                "Windows misura da solo quanto ci mette a diventare utilizzabile. Su un computer in ordine si sta sotto il minuto; oltre, quasi sempre la causa è la coda di programmi che partono insieme, non il computer in sé.",
                "Windows measures by itself how long it takes to become usable. On a computer in good order it stays under a minute; beyond that, almost always the cause is the queue of programs starting together, not the computer itself."),
            CosaFare = Loc.T(
                "Alleggerire l'avvio è la soluzione: si guadagnano secondi veri, tutte le mattine.",
                "Lightening startup is the fix: you gain real seconds, every morning."),
            Skill = "avvio-leggero", Schermata = "avvio", Icona = "Power24",
            Rinforzi = ["avvio.troppi", "disco.meccanico"]
        },

        new RegolaConoscenza
        {
            Chiave = "ram.satura", Severita = "attenzione", Impatto = 85,
            Aree = ["memoria", "lentezza", "velocizza", "cosa-fare"],
            Servono = ["ram.percento"],
            Forza = s =>
            {
                // The reading is memory use as a percentage. The ram.poca entry further down reads
                // this same value and combines it with the installed total.
                double p = s.Valore("ram.percento");
                // Only the top of the range counts. For example, 96 gives 0.95, 92 gives 0.75, and
                // 89 gives 0. Sustained high use on a machine with little memory is scored
                // separately by ram.poca.
                return p >= 95 ? 0.95 : p >= 90 ? 0.75 : 0;
            },
            Fatto = s => Loc.T("memoria in uso al {0}", "memory in use at {0}", Numeri.Percento(s.Valore("ram.percento"))),
            Titolo = Loc.T("La memoria è al limite", "The memory is at its limit"),
            Perche = Loc.T(
                "Quando la memoria si riempie, Windows comincia a spostare sul disco quello che non ci sta più: il disco è molto più lento della memoria, e da lì nascono gli scatti e le finestre che ci mettono un attimo a rispondere.",
                "When the memory fills up, Windows starts moving onto the drive what no longer fits: the drive is far slower than the memory, and that's where the stutters and the windows that take a moment to answer come from."),
            CosaFare = Loc.T(
                "Adesso chiudi quello che non serve, a partire dalle schede del browser, che consumano di più. Se succede tutti i giorni, a questo computer serve più memoria.",
                "For now, close what you don't need, starting with the browser tabs, which use the most. If it happens every day, this computer needs more memory."),
            Skill = "processi", Schermata = "prest", Icona = "DeveloperBoard24",
            Rinforzi = ["processi.tanti"]
        },

        new RegolaConoscenza
        {
            Chiave = "processi.tanti", Severita = "osserva", Impatto = 35,
            Aree = ["lentezza", "memoria"],
            Servono = ["processi.attivi"],
            Forza = s => s.Valore("processi.attivi") >= 320 ? 0.7 : s.Valore("processi.attivi") >= 250 ? 0.45 : 0,
            Fatto = s => Loc.N((int)Math.Round(s.Valore("processi.attivi")),
                "1 processo attivo in questo momento", "{1} processi attivi in questo momento",
                "1 process running right now", "{1} processes running right now", Numeri.Intero(s.Valore("processi.attivi"))),
            Titolo = Loc.T("Ci sono molti programmi in esecuzione", "There's a lot running"),
            Perche = Loc.T(
                "Molti sono di Windows, ed è normale. Oltre una certa soglia, però, vuol dire che ci sono parecchi programmi accesi insieme, e si fanno sentire.",
                "Many belong to Windows, and that's normal. Past a certain point, though, it means a good many programs are on at the same time, and they add up."),
            CosaFare = Loc.T(
                "Un'occhiata a cosa sta girando: quasi sempre saltano fuori due o tre programmi aperti da giorni che nessuno usa.",
                "A look at what is running: almost always two or three programs open for days that nobody uses turn up."),
            Skill = "", Schermata = "prest", Icona = "Apps24"
        },

        new RegolaConoscenza
        {
            Chiave = "temperatura.alta", Severita = "attenzione", Impatto = 75,
            Aree = ["temperatura", "lentezza", "blocchi", "cosa-fare"],
            Servono = ["temperatura.cpu"],
            Forza = s =>
            {
                // The reading is the processor temperature in degrees. Fatto formats it through
                // Numeri.Gradi.
                double t = s.Valore("temperatura.cpu");
                // For example, 97 gives 0.95, 90 gives 0.7, and 84 gives 0. The 95 passed to
                // Perche below fills {0} in the explanation and matches the top threshold here.
                return t >= 95 ? 0.95 : t >= 85 ? 0.7 : 0;
            },
            Fatto = s => Loc.T("processore a {0}", "processor at {0}", Numeri.Gradi(s.Valore("temperatura.cpu"))),
            Titolo = Loc.T("Il processore scalda parecchio", "The processor is running quite hot"),
            Perche = Loc.T(
                "Dai {0} gradi in su il processore rallenta da solo per non danneggiarsi. È una protezione, non un guasto, ma chi la subisce vede solo un computer che va piano proprio quando serve. Spesso la causa è banale: polvere nelle ventole, o il portatile appoggiato su una superficie che chiude le prese d'aria.",
                "From {0} degrees up the processor slows itself down so as not to damage itself. It is a protection, not a fault, but the person using it only sees a computer going slowly exactly when it's needed. The cause is often simple: dust in the fans, or the laptop resting on a surface that blocks the air vents.", 95),
            CosaFare = Loc.T(
                "Prima le cose semplici: sollevare il portatile, liberare le prese d'aria e, se ha qualche anno, far pulire le ventole. Se dopo resta alta, fallo vedere a un tecnico.",
                "The simple things first: lift the laptop, clear the air vents and, if it's a few years old, have the fans cleaned. If it stays high after that, have a technician look at it."),
            Skill = "", Schermata = "prest", Icona = "Temperature24"
        },

        new RegolaConoscenza
        {
            Chiave = "disco.smart", Severita = "attenzione", Impatto = 100,
            Aree = ["disco-salute", "cosa-fare", "salute", "blocchi", "backup"],
            Servono = ["smart.segnalazioni"],
            Forza = s => s.Valore("smart.segnalazioni") > 0 ? 1.0 : 0,
            Fatto = s => Loc.N((int)Math.Round(s.Valore("smart.segnalazioni")),
                "1 segnalazione nei contatori interni del disco", "{1} segnalazioni nei contatori interni del disco",
                "1 warning in the drive's internal counters", "{1} warnings in the drive's internal counters", Numeri.Intero(s.Valore("smart.segnalazioni"))),
            Titolo = Loc.T("Il disco mostra segni di usura", "The drive is showing warning signs"),
            Perche = Loc.T(
                "I contatori interni del disco (quelli che il disco tiene da solo sulla propria salute) mostrano i segnali che di solito arrivano prima di un guasto. Non vuol dire che si romperà domani: vuol dire che il backup dei file importanti va fatto adesso, non fra sei mesi.",
                "The drive's internal counters (the ones the drive keeps by itself about its own health) show the signs that usually come before a failure. It doesn't mean it will break tomorrow: it means the backup of the important files should happen now, not in six months."),
            CosaFare = Loc.T(
                "Un backup, adesso. È quello che, il giorno del guasto, fa la differenza fra un fastidio e un disastro.",
                "A backup, now. It's what, on the day of the failure, makes the difference between a nuisance and a disaster."),
            Skill = "backup", Schermata = "salute-previsione", Icona = "Storage24"
        },

        new RegolaConoscenza
        {
            Chiave = "disco.meccanico", Severita = "osserva", Impatto = 65,
            Aree = ["lentezza", "avvio", "disco-salute", "velocizza"],
            Servono = ["disco.meccanico"],
            Forza = s => s.Valore("disco.meccanico") > 0 ? 0.85 : 0,
            Fatto = s => Loc.T("il disco di sistema è un disco meccanico, non un SSD", "the system drive is a mechanical drive, not an SSD"),
            Titolo = Loc.T("Il disco è di quelli vecchi, meccanici", "The drive is one of the old mechanical ones"),
            Perche = Loc.T(
                "Windows sta su un disco a piatti rotanti. Il disco non ha guasti e non c'è niente da riparare: solo che quella tecnologia, per come lavora Windows oggi, è il collo di bottiglia di tutto il computer. È il motivo per cui l'accensione è lunga e per cui i programmi ci mettono ad aprirsi anche quando il resto è in ordine.",
                "Windows is on a drive with spinning platters. The drive has no faults and there is nothing to repair: it's just that this technology, for the way Windows works today, is the bottleneck of the whole computer. It's why startup takes a long time and why the programs take a while to open even when everything else is in order."),
            CosaFare = Loc.T(
                "Nessuna ottimizzazione recupera questa differenza. Sostituirlo con un SSD è l'unica cosa che conta e, anche su un computer vecchio, è la spesa che rende di più.",
                "No optimization wins this difference back. Replacing it with an SSD is the only thing that really helps and, even on an older computer, it's the upgrade that pays back most."),
            Skill = "", Schermata = "hardware", Icona = "Storage24"
        },

        new RegolaConoscenza
        {
            Chiave = "errori.molti", Severita = "osserva", Impatto = 45,
            Aree = ["errori", "blocchi", "cosa-fare"],
            Servono = ["errori.settimana"],
            Forza = s =>
            {
                // The reading is a count of errors over seven days. Fatto passes the rounded count
                // to TestiVitali, together with a flag that is true once the count reaches 10000.
                double n = s.Valore("errori.settimana");
                // For example, 90 errors give 0.8, 50 give 0.55, 25 give 0.35, and 19 give 0.
                return n >= 80 ? 0.8 : n >= 40 ? 0.55 : n >= 20 ? 0.35 : 0;
            },
            Fatto = s => TestiVitali.FraseErroriInSetteGiorni((int)Math.Round(s.Valore("errori.settimana")), s.Valore("errori.settimana") >= 10000),
            Titolo = Loc.T("Windows registra parecchi errori", "Windows is recording quite a few errors"),
            Perche = Loc.T(
                "Un registro affollato non vuol dire computer rotto: Windows ci scrive qualsiasi cosa non vada come previsto, e moltissimi errori sono innocui e si ripetono all'infinito. Conta se ce n'è uno serio che torna sempre uguale: quello di solito ha un nome e una causa.",
                "A crowded log doesn't mean a broken computer: Windows writes into it anything that doesn't go as planned, and a great many errors are harmless and repeat endlessly. What matters is a serious one that keeps coming back the same: that one usually has a name and a cause."),
            CosaFare = Loc.T(
                "In Errori di Windows ognuno è spiegato, con quanto è grave.",
                "In Windows errors each one is explained in plain words, with how serious it is."),
            Skill = "", Schermata = "log", Icona = "Warning24"
        },

        new RegolaConoscenza
        {
            Chiave = "aggiornamenti.fermi", Severita = "attenzione", Impatto = 70,
            Aree = ["aggiornamenti", "sicurezza", "cosa-fare", "salute"],
            Servono = ["aggiornamenti.mancanti"],
            Forza = s =>
            {
                // The reading is the number of pending Windows updates. Fatto builds its label
                // through Numeri.Conta, with the singular and plural labels that TestiVitali
                // returns for 1 and 2.
                double n = s.Valore("aggiornamenti.mancanti");
                // Even one pending update fires the rule. For example, 1 gives 0.5, 3 gives 0.7,
                // and 6 gives 0.9.
                return n >= 5 ? 0.9 : n >= 2 ? 0.7 : n >= 1 ? 0.5 : 0;
            },
            Fatto = s => Numeri.Conta(s.Valore("aggiornamenti.mancanti"),
                TestiVitali.EtichettaAggiornamentiWindows(1), TestiVitali.EtichettaAggiornamentiWindows(2)),
            Titolo = Loc.T("Windows va aggiornato", "Windows needs updating"),
            Perche = Loc.T(
                "Gli aggiornamenti di Windows non aggiungono quasi mai niente di visibile: correggono falle di sicurezza. È la manutenzione più noiosa e più utile che esista, ed è una delle protezioni più efficaci contro le minacce in circolazione.",
                "Windows updates almost never add anything visible: they fix security flaws. It's the most boring and most useful maintenance there is, and one of the most effective protections against the threats going around."),
            CosaFare = Loc.T("Installali e riavvia quando ti è comodo.", "Install them and restart when it suits you."),
            Skill = "aggiorna", Schermata = "updates", Icona = "ArrowSync24"
        },

        new RegolaConoscenza
        {
            Chiave = "backup.mai", Severita = "attenzione", Impatto = 90,
            Aree = ["backup", "cosa-fare", "disco-salute", "salute"],
            Servono = ["backup.giorni-fa"],
            Forza = s =>
            {
                // The reading is the number of days since the last backup, and -1 is passed as the
                // second argument to Valore. A negative value is read as no backup at all. Fatto
                // below applies the same negative test, so the sentence and the strength agree.
                double g = s.Valore("backup.giorni-fa", -1);
                // The negative case is tested first, so a backup that never happened gets the
                // maximum 1.0. Otherwise, for example, 120 days gives 0.85, 30 days gives 0.6, and
                // 10 days gives 0.
                return g < 0 ? 1.0 : g >= 90 ? 0.85 : g >= 14 ? 0.6 : 0;
            },
            Fatto = s => s.Valore("backup.giorni-fa", -1) < 0
                ? Loc.T("nessun backup risulta mai eseguito su questo computer", "no backup has ever been run on this computer")
                : Loc.T("ultimo backup {0} fa", "last backup {0} ago", Numeri.Giorni(s.Valore("backup.giorni-fa"))),
            Titolo = Loc.T("La copia dei tuoi file manca o è vecchia", "Your files' copy is missing or old"),
            Perche = Loc.T(
                "Pulizie e regolazioni rendono il computer più veloce o più ordinato; la copia è l'unica cosa che, il giorno in cui qualcosa si rompe, ti ridà foto e documenti. E quel giorno non si annuncia.",
                "Everything else makes the computer faster or tidier; the copy is the only thing that, on the day something breaks, gives you back your photos and documents. And that day doesn't announce itself."),
            CosaFare = Loc.T(
                "Basta un disco esterno o una cartella di rete: si imposta una volta e poi parte da solo.",
                "An external drive or a network folder is enough: it's set up once and then it runs by itself."),
            Skill = "backup", Schermata = "backup", Icona = "CloudArrowUp24",
            Rinforzi = ["disco.smart"]
        },

        new RegolaConoscenza
        {
            Chiave = "ripristino.assente", Severita = "osserva", Impatto = 55,
            Aree = ["ripristino", "cosa-fare", "backup"],
            Servono = ["ripristino.punti"],
            Forza = s => s.Valore("ripristino.punti", 1) <= 0 ? 0.85 : 0,
            Fatto = _ => Loc.T("nessun punto di ripristino presente sul sistema", "no restore point present on the system"),
            Titolo = Loc.T("Manca il punto di ripristino", "The restore point is missing"),
            Perche = Loc.T(
                "Un punto di ripristino salva com'è il sistema adesso. Se un aggiornamento o un programma causa un problema, Windows può tornare a quello stato. Non protegge i tuoi file (quello lo fa il backup), ma protegge il computer dal restare inutilizzabile.",
                "A restore point saves how the system is now. If an update or a program causes a problem, Windows can go back to that state. It doesn't protect your files (the backup does that), but it protects the computer from being left unusable."),
            CosaFare = Loc.T(
                "Crearne uno richiede circa un minuto e non modifica i tuoi file. Servono i permessi di amministratore.",
                "It takes about a minute and doesn't touch your files. Administrator permissions are needed."),
            Skill = "ripristino", Schermata = "ripristino", Icona = "History24"
        },

        new RegolaConoscenza
        {
            Chiave = "batteria.consumata", Severita = "osserva", Impatto = 60,
            Aree = ["batteria", "cosa-fare", "salute"],
            Servono = ["batteria.salute"],
            Forza = s =>
            {
                // The local is named s2 because C# forbids a local that reuses the name of the
                // enclosing lambda parameter s. The value is battery capacity as a percentage of
                // the original, with 100 as the second argument to Valore. A reading of 100 scores
                // 0.
                double s2 = s.Valore("batteria.salute", 100);
                // The comparisons are strict. For example, 55 gives 0.95, 70 gives 0.5, and
                // exactly 80 gives 0.
                return s2 < 60 ? 0.95 : s2 < 80 ? 0.5 : 0;
            },
            Fatto = s => Loc.T("la batteria ha il {0} della capacità originale", "the battery holds {0} of its original capacity", Numeri.Percento(s.Valore("batteria.salute"))),
            Titolo = Loc.T("La batteria si è consumata", "The battery has worn down"),
            Perche = Loc.T(
                "Le batterie perdono capacità con gli anni e con le ricariche: è normale, non è un guasto. Quello che si nota è che l'autonomia cala e che il computer si spegne prima di quanto dice la percentuale.",
                "Batteries lose capacity over the years and with every recharge: it's normal, it isn't a fault. What you notice is that battery life gets shorter and that the computer shuts off sooner than the percentage says."),
            CosaFare = Loc.T(
                "Via software la capacità persa non si recupera: se l'autonomia ti serve, l'unica soluzione è sostituirla.",
                "Lost capacity can't be recovered with software: if you need the running time, the only fix is to replace it."),
            Skill = "", Schermata = "prest", Icona = "Battery524"
        },

        new RegolaConoscenza
        {
            Chiave = "salute.calo", Severita = "osserva", Impatto = 50,
            Aree = ["cambiato", "salute", "lentezza"],
            Servono = ["salute.variazione-mese"],
            Forza = s =>
            {
                // This reading is a signed change, and only negative values matter. Fatto uses
                // Math.Abs, so the sentence can say how many points were lost.
                double d = s.Valore("salute.variazione-mese");
                // The checks run from the deepest drop upward. For example, -15 gives 0.9, -8
                // gives 0.65, -3 gives 0.4, and -2 or any rise gives 0.
                return d <= -12 ? 0.9 : d <= -6 ? 0.65 : d <= -3 ? 0.4 : 0;
            },
            Fatto = s => Loc.N((int)Math.Round(Math.Abs(s.Valore("salute.variazione-mese"))),
                "punteggio sceso di 1 punto rispetto a un mese fa", "punteggio sceso di {1} punti rispetto a un mese fa",
                "score down by 1 point compared with a month ago", "score down by {1} points compared with a month ago",
                Numeri.Intero(Math.Abs(s.Valore("salute.variazione-mese")))),
            Titolo = Loc.T("Il punteggio è calato nel mese", "The score has fallen over the month"),
            Perche = Loc.T(
                "Il punteggio, calcolato sempre allo stesso modo, è più basso di un mese fa: qualcosa è peggiorato, e di solito è una cosa sola a tirare giù il resto.",
                "The score, always worked out the same way, is lower than a month ago: something has got worse, and usually it's one single thing pulling the rest down."),
            CosaFare = Loc.T(
                "Guarda il confronto voce per voce: si vede subito quale ha perso punti.",
                "Look at the comparison entry by entry: you can see at once which one lost points."),
            Skill = "", Schermata = "salute-cambiato", Icona = "ArrowTrendingDown24"
        },

        new RegolaConoscenza
        {
            Chiave = "programmi.nuovo", Severita = "osserva", Impatto = 40,
            Aree = ["lentezza", "cambiato", "disinstalla"],
            Servono = ["programmi.nuovi"],
            Forza = s => s.Valore("programmi.nuovi") >= 3 ? 0.7 : s.Valore("programmi.nuovi") >= 1 ? 0.5 : 0,
            Fatto = s => Loc.N((int)Math.Round(s.Valore("programmi.nuovi")),
                "1 programma comparso di recente", "{1} programmi comparsi di recente",
                "1 program appeared recently", "{1} programs appeared recently", Numeri.Intero(s.Valore("programmi.nuovi"))),
            Titolo = Loc.T("Sono comparsi programmi nuovi", "New programs have appeared"),
            Perche = Loc.T(
                "Nel periodo in cui le cose sono peggiorate si sono installati dei programmi. Non è una colpa e non è una prova: è una coincidenza da controllare, perché molti programmi se ne portano dietro altri che partono da soli.",
                "In the period when things got worse, programs were installed. It isn't a fault and it isn't proof: it's a coincidence worth checking, because many programs bring along others that start on their own."),
            CosaFare = Loc.T(
                "Se non ti servono, toglierli è la soluzione più pulita: si libera spazio e si alleggerisce l'avvio in un colpo solo.",
                "If you don't need them, removing them is the cleanest option: it frees space and lightens startup in one go."),
            Skill = "", Schermata = "disinstalla", Icona = "AppsAddIn24",
            Rinforzi = ["avvio.cresciuti"]
        },

        new RegolaConoscenza
        {
            Chiave = "programmi.tanti", Severita = "osserva", Impatto = 30,
            Aree = ["disinstalla", "spazio"],
            Servono = ["programmi.installati"],
            Forza = s => s.Valore("programmi.installati") >= 180 ? 0.6 : s.Valore("programmi.installati") >= 120 ? 0.4 : 0,
            Fatto = s => Loc.N((int)Math.Round(s.Valore("programmi.installati")), "1 programma installato", "{1} programmi installati",
                "1 program installed", "{1} programs installed", Numeri.Intero(s.Valore("programmi.installati"))),
            Titolo = Loc.T("Ci sono parecchi programmi installati", "There are quite a few programs installed"),
            Perche = Loc.T(
                "Non fa male di per sé: un programma che non apri non consuma niente. Occupa però spazio, e su numeri così è quasi certo che ce ne siano di dimenticati da anni.",
                "It does no harm in itself: a program you don't open uses nothing. It does take up space, though, and at numbers like these it's almost certain some have been forgotten for years."),
            CosaFare = Loc.T(
                "Sono in ordine alfabetico, con accanto quanto occupano: quelli grossi che non apri da anni saltano all'occhio da soli.",
                "They're in alphabetical order, with how much they take up beside them: the big ones you haven't opened in years stand out on their own."),
            Skill = "", Schermata = "disinstalla", Icona = "Delete24"
        },

        new RegolaConoscenza
        {
            Chiave = "crash.ripetuti", Severita = "attenzione", Impatto = 70,
            Aree = ["blocchi", "errori", "cosa-fare", "salute", "lentezza"],
            Servono = ["crash.programma-top"],
            Forza = s =>
            {
                // The crash.programma-top key supplies two readings. Valore gives the crash count
                // of the most frequent program, scored here. Testo gives the ready-made sentence
                // that Fatto returns unchanged.
                double n = s.Valore("crash.programma-top");
                // For example, 6 crashes give 0.9, 4 give 0.75, 2 give 0.5, and a single crash
                // gives 0.
                return n >= 5 ? 0.9 : n >= 3 ? 0.75 : n >= 2 ? 0.5 : 0;
            },
            Fatto = s => s.Testo("crash.programma-top"),
            Titolo = Loc.T("C'è un programma che si chiude da solo", "There's a program closing on its own"),
            Perche = Loc.T(
                "Windows se lo segna ogni volta, e su questo computer è sempre lo stesso programma. Quando succede spesso, di mezzo c'è un difetto di quel programma, oppure un suo componente non aggiornato.",
                "Windows makes a note every time, and on this computer it's always the same program. When it happens often, behind it there's a fault in that program, or one of its components is out of date."),
            CosaFare = Loc.T(
                "Il primo tentativo è aggiornarlo o reinstallarlo: spesso basta questo. Se ti servono la data e l'ora esatte di ogni volta, sono in “Errori di Windows”.",
                "The first attempt is to update it or reinstall it: often that's enough. If you need the exact date and time of each occasion, they're in “Windows errors”."),
            Skill = "", Schermata = "log", Icona = "Warning24",
            Rinforzi = ["errori.molti"]
        },

        new RegolaConoscenza
        {
            Chiave = "servizi.fermi", Severita = "attenzione", Impatto = 80,
            Aree = ["errori", "cosa-fare", "salute", "hardware"],
            Servono = ["servizi.fermi"],
            Forza = s => s.Valore("servizi.fermi") >= 1 ? 0.85 : 0,
            Fatto = s =>
            {
                // This Fatto joins a number and a text that are both read under the key
                // servizi.fermi. The same count is what Forza tests against 1.
                double n = s.Valore("servizi.fermi");
                // The text holds the names of the stopped services. When it is empty, only the
                // counted phrase is returned.
                string nomi = s.Testo("servizi.fermi");
                // Numeri.Conta gets the count plus singular and plural labels, each built through
                // Loc.T. The choice between the two labels stays inside Numeri.Conta.
                string conta = Numeri.Conta(n, Loc.T("servizio importante di Windows non in esecuzione", "important Windows service not running"),
                                                Loc.T("servizi importanti di Windows non in esecuzione", "important Windows services not running"));
                // The names are appended after a colon only when there are any. This avoids a
                // sentence that ends in a dangling ": ".
                return nomi.Length > 0 ? conta + ": " + nomi : conta;
            },
            Titolo = Loc.T("Un servizio di Windows che dovrebbe girare è fermo", "A Windows service that should be running is stopped"),
            Perche = Loc.T(
                "Sono le parti di Windows che fanno funzionare audio, rete, stampa e operazioni pianificate: se uno si ferma, la funzione che gestisce smette di funzionare senza spiegazioni. Normalmente partono da soli; se uno è fermo, o si è chiuso per un suo difetto, o qualcuno lo ha spento.",
                "They're the parts of Windows that run audio, network, printing and scheduled tasks: if one stops, the feature it handles stops working with no explanation. Normally they start on their own; if one is stopped, either it closed because of its own fault, or somebody turned it off."),
            CosaFare = Loc.T(
                "Fallo ripartire: in Riparazioni, scheda Controllo completo, ogni servizio fermo ha il suo “Ripara” e, se è disattivato, c'è “Riattiva”, con il valore di prima in “Cosa è cambiato”.",
                "Start it again: in Repairs, Full check tab, every stopped service has its “Repair” button and, if it's disabled, there's “Re-enable”, with the previous value in “What changed”."),
            Skill = "riparazioni", Schermata = "salute-controllo", Icona = "Wrench24"
        },

        new RegolaConoscenza
        {
            Chiave = "periferiche.guaste", Severita = "attenzione", Impatto = 65,
            Aree = ["hardware", "cosa-fare", "salute", "errori"],
            Servono = ["periferiche.guaste"],
            Forza = s =>
            {
                // The reading is the count of devices with problems, under the same key as the
                // names used in Fatto.
                double n = s.Valore("periferiche.guaste");
                // For example, 1 device gives 0.65, and 2 or more give 0.8.
                return n >= 2 ? 0.8 : n >= 1 ? 0.65 : 0;
            },
            Fatto = s =>
            {
                // This builds the same count-plus-names sentence as the stopped-services rule,
                // from the number and the text under periferiche.guaste.
                double n = s.Valore("periferiche.guaste");
                // When no device names are available, the text is empty and only the count is
                // shown.
                string nomi = s.Testo("periferiche.guaste");
                // The singular and plural labels go to Numeri.Conta, which builds the counted
                // phrase from n.
                string conta = Numeri.Conta(n, Loc.T("dispositivo con problemi", "device with problems"),
                                               Loc.T("dispositivi con problemi", "devices with problems"));
                // As with the services, the colon and the names are added only when the name text
                // is not empty.
                return nomi.Length > 0 ? conta + ": " + nomi : conta;
            },
            Titolo = Loc.T("Un dispositivo non sta funzionando", "A device isn't working"),
            Perche = Loc.T(
                "Windows segna con un punto esclamativo i dispositivi che non funzionano correttamente: di solito è un driver che manca o che si è danneggiato con un aggiornamento. È la causa più comune di una stampante che sparisce, dell'audio che non si sente o del Wi-Fi che non c'è più.",
                "Windows marks with an exclamation mark the devices that aren't working properly: usually it's a driver that's missing or that was damaged by an update. It's the most common cause of a printer disappearing, of no sound or of Wi-Fi no longer being there."),
            CosaFare = Loc.T(
                "In Riparazioni, scheda Controllo completo, vedi qual è e cosa gli manca. Spesso basta reinstallare il driver di quel dispositivo, e non si tocca nient'altro.",
                "In Repairs, Full check tab, you see which one it is and what it is missing. Often reinstalling that device's driver is enough, and nothing else is touched."),
            Skill = "", Schermata = "salute-controllo", Icona = "PlugDisconnected24"
        },

        new RegolaConoscenza
        {
            Chiave = "ram.poca", Severita = "osserva", Impatto = 75,
            Aree = ["memoria", "lentezza", "cosa-fare", "velocizza"],
            Servono = ["ram.totale-gb", "ram.percento"],
            Forza = s =>
            {
                // This rule needs two readings: installed memory in GB and the percentage
                // currently in use. Both are listed in Servono.
                double gb = s.Valore("ram.totale-gb"), p = s.Valore("ram.percento");
                // A total of zero or less would otherwise satisfy gb <= 4. That would fire the
                // strongest band for a machine whose memory size was never measured, so it returns
                // 0 first.
                if (gb <= 0) return 0;
                // Less memory tolerates less use. For example, 4 GB at 80% gives 0.85, 8 GB at 90%
                // gives 0.6, 4 GB at 70% gives 0, and 16 GB gives 0 at any use.
                return gb <= 4 && p >= 75 ? 0.85 : gb <= 8 && p >= 88 ? 0.6 : 0;
            },
            Fatto = s => Loc.T("{0} di memoria a disposizione di Windows, occupata al {1}", "{0} of memory available to Windows, {1} in use",
                TestiVitali.Gb(s.Valore("ram.totale-gb")), Numeri.Percento(s.Valore("ram.percento"))),
            Titolo = Loc.T("La memoria è poca per come usi questo computer", "There isn't enough memory for the way you use this computer"),
            Perche = Loc.T(
                "Non si è riempita oggi: ce n'è poca in partenza, e con quella che c'è il computer resta sempre al limite. Quando finisce, Windows comincia a spostare i dati sul disco, ed è lì che nascono gli scatti e le attese.",
                "It didn't fill up today: there's little of it to start with, and with what there is the computer stays at its limit all the time. When it runs out, Windows starts putting things down on the drive, and that's where the stutters and the waiting come from."),
            CosaFare = Loc.T(
                "Non posso sistemare io la memoria che manca: chiudere programmi dà sollievo per un po', ma la soluzione vera è aggiungere memoria. Su molti computer è il componente che costa meno e si sente di più.",
                "I can't fix this one: closing programs gives relief for a while, but the real answer is to add memory. On many computers it's the part that costs least and makes the biggest difference."),
            Skill = "", Schermata = "hardware", Icona = "DeveloperBoard24",
            Rinforzi = ["ram.satura"]
        },

        new RegolaConoscenza
        {
            Chiave = "cartella.grossa", Severita = "osserva", Impatto = 50,
            Aree = ["spazio", "pulizia", "cosa-fare"],
            Servono = ["spazio.cartella-top"],
            Forza = s =>
            {
                // The numeric value of spazio.cartella-top is compared against gigabyte-sized
                // bands. Fatto returns the text stored under the same key as it is.
                double gb = s.Valore("spazio.cartella-top");
                // For example, 120 gives 0.75, 50 gives 0.55, 20 gives 0.35, and 14 gives 0.
                return gb >= 100 ? 0.75 : gb >= 40 ? 0.55 : gb >= 15 ? 0.35 : 0;
            },
            Fatto = s => s.Testo("spazio.cartella-top"),
            Titolo = Loc.T("C'è una cartella che si prende gran parte del disco", "There's one folder taking most of the drive"),
            Perche = Loc.T(
                "Quando il disco si riempie, la causa quasi mai sono mille file sparsi, ma una cartella sola cresciuta senza che nessuno la guardasse. Vederla per nome è l'unico modo di decidere se quei file servono ancora.",
                "When the drive fills up, the cause is hardly ever a thousand scattered files, but one single folder that has grown with nobody looking at it. Seeing it by name is the only way to decide whether those files are still needed."),
            CosaFare = Loc.T(
                "Guarda cosa c'è dentro prima di toccare qualcosa: decidi tu cosa tenere.",
                "Look at what's inside before touching anything: you decide what to keep."),
            Skill = "", Schermata = "spazio-disco", Icona = "FolderOpen24",
            Rinforzi = ["spazio.critico", "spazio.calo"]
        },

        new RegolaConoscenza
        {
            Chiave = "avvio.senza-firma", Severita = "osserva", Impatto = 45,
            Aree = ["avvio", "sicurezza", "cosa-fare", "lentezza"],
            Servono = ["sospetti.avvio-senza-firma"],
            Forza = s => s.Valore("sospetti.avvio-senza-firma") >= 3 ? 0.6 : s.Valore("sospetti.avvio-senza-firma") >= 1 ? 0.4 : 0,
            Fatto = s =>
            {
                // The count comes from sospetti.avvio-senza-firma, the one reading in Servono.
                double n = s.Valore("sospetti.avvio-senza-firma");
                // The names come from a second key, sospetti.avvio-nome, which is not listed in
                // Servono. An empty result just drops the "among them" part.
                string nomi = s.Testo("sospetti.avvio-nome");
                // The counted phrase uses the singular or plural label through Numeri.Conta,
                // exactly as the services and devices rules do.
                string conta = Numeri.Conta(n, Loc.T("programma senza firma all'avvio", "unsigned program at startup"),
                                               Loc.T("programmi senza firma all'avvio", "unsigned programs at startup"));
                // Unlike those rules, the names are joined through a Loc.T template with "among
                // them", which suggests the names may cover only some of the counted programs.
                return nomi.Length > 0 ? Loc.T("{0}, fra cui {1}", "{0}, among them {1}", conta, nomi) : conta;
            },
            Titolo = Loc.T("All'avvio parte qualcosa che non dice chi l'ha scritto", "Something starts up that doesn't say who wrote it"),
            Perche = Loc.T(
                "Non vuol dire che sia un virus: tanti programmi piccoli e onesti non sono firmati, perché la firma costa. Vuol dire solo che Windows non sa dire da chi arriva.",
                "It doesn't mean it's a virus: plenty of small, honest programs aren't signed, because a signature costs money. It only means Windows can't tell who made it."),
            CosaFare = Loc.T(
                "Guardalo: se lo riconosci, va bene così. Se non sai cos'è, toglierlo dall'avvio non lo disinstalla e si rimette con un clic.",
                "Take a look at it: if you recognize it, it's fine as it is. If you don't know what it is, taking it out of startup doesn't uninstall it and it goes back with one click."),
            Skill = "", Schermata = "avvio", Icona = "ShieldQuestion24"
        },

        new RegolaConoscenza
        {
            Chiave = "avvio.colpevole", Severita = "osserva", Impatto = 75,
            Aree = ["avvio", "lentezza", "velocizza"],
            Servono = ["avvio.ritardo-secondi", "avvio.ritardo-nome"],
            Forza = s =>
            {
                // The seconds and the program name are read separately, and both keys are listed
                // in Servono. Fatto shows the name first, then the seconds formatted by
                // Numeri.Secondi.
                double r = s.Valore("avvio.ritardo-secondi");
                // For example, 12 seconds gives 0.9, 7 gives 0.7, 4 gives 0.5, and 2 gives 0.
                return r >= 10 ? 0.9 : r >= 6 ? 0.7 : r >= 3 ? 0.5 : 0;
            },
            Fatto = s => Loc.T("{0}: {1} a ogni accensione", "{0}: {1} at every startup", s.Testo("avvio.ritardo-nome"), Numeri.Secondi(s.Valore("avvio.ritardo-secondi"))),
            Titolo = Loc.T("Chi rallenta l'accensione", "What slows down startup"),
            Perche = Loc.T(
                "Windows misura da solo, a ogni accensione, quanto ti fa aspettare ciascun programma che parte da sé. Gestione attività indica solo \"impatto alto\", un'indicazione generica; i secondi invece si capiscono subito.",
                "Windows measures by itself, at every startup, how long each program that starts on its own keeps you waiting. Task Manager only says \"high impact\", which is vague; the seconds, on the other hand, are clear right away."),
            CosaFare = Loc.T(
                "Se non ti serve appena acceso, toglilo dall'avvio: resta installato e lo apri quando vuoi tu. Si rimette com'era con un clic.",
                "If you don't need it the moment you turn it on, take it out of startup: it stays installed and you open it when you like. It goes back as it was with one click."),
            Skill = "avvio-leggero", Schermata = "avvio", Icona = "Timer24",
            Rinforzi = ["avvio.lento", "avvio.troppi"]
        },

        new RegolaConoscenza
        {
            Chiave = "notifiche.troppe", Severita = "osserva", Impatto = 40,
            Aree = ["sicurezza", "cosa-fare", "salute"],
            Servono = ["sospetti.notifiche"],
            Forza = s => s.Valore("sospetti.notifiche") >= 6 ? 0.65 : s.Valore("sospetti.notifiche") >= 3 ? 0.45 : 0,
            Fatto = s => Numeri.Conta(s.Valore("sospetti.notifiche"),
                Loc.T("sito può mandarti notifiche", "site can send you notifications"), Loc.T("siti possono mandarti notifiche", "sites can send you notifications")),
            Titolo = Loc.T("Alcuni siti hanno il permesso di mandarti notifiche", "Some sites have permission to send you notifications"),
            Perche = Loc.T(
                "Sono le finestrelle che compaiono in basso a destra anche col browser chiuso, e spesso sembrano notifiche di Windows senza esserlo. Il permesso gliel'ha dato qualcuno cliccando \"Consenti\" su un sito, magari per sbaglio: è il modo più comune con cui la pubblicità finisce sul desktop di un computer sano.",
                "They're the little windows that appear at the bottom right even with the browser closed, and they often look like Windows notifications but aren't. Somebody gave them permission by clicking \"Allow\" on a site, perhaps by mistake: it's the most common way advertising ends up on the desktop of a healthy computer."),
            CosaFare = Loc.T(
                "Si tolgono dalle impostazioni del browser, sito per sito, e non si perde niente. Non c'è nessun programma da disinstallare.",
                "You remove them in the browser settings, one site at a time, and nothing is lost. There's no program to uninstall."),
            Skill = "", Schermata = "salute-controllo", Icona = "Alert24"
        }
    };

    /// <summary>
    /// Each call reads Regole, which rebuilds the whole table, and then Array.Find scans it in
    /// order. It returns the first entry whose key matches ordinally and case-sensitively, or null
    /// when none does. Because the keys are distinct, at most one entry can match.
    /// </summary>
    public static RegolaConoscenza? Trova(string chiave)
        => Array.Find(Regole, r => r.Chiave == chiave);
}
