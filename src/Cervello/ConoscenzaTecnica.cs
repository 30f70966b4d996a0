/*
 * Holds fixed, user-facing explanations and advice about running processes and system readings,
 * with each text handed to Loc.T as an Italian version followed by an English one. Process texts
 * come by two routes. CosEProcesso and SicurezzaChiusura switch on the family key that
 * NomiNoti.Famiglia returns for a name, while CosEQuestoNomePreciso matches the name produced by
 * NomiNoti.Normalizza against an ordered chain of substrings. Reading texts come from
 * ConsiglioSicuro and CosaVuolDire, which take a measure key and a value and return an empty
 * string while the value is inside its normal band. The class keeps no state besides two threshold
 * constants, and the remaining methods return fixed advice.
 */
using System;
using BraleTra.Cervello.Momento;
using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Quello che qualunque tecnico sa senza guardare lo schermo: il significato
    /// dei processi che si incontrano ovunque, le misure sensate per quel problema,
    /// e cosa NON fare mai. E' conoscenza statica, uguale per tutti.
    /// </summary>
    internal static class ConoscenzaTecnica
    {
        /// <summary>
        /// Memory use, in percent, at or above which both ConsiglioSicuro and CosaVuolDire produce
        /// a "memoria" text. CosaVuolDire also prints this value in its message, so changing it
        /// moves the trigger and the number the user reads together. Example: 89.9 returns empty
        /// from both methods, while 90 already returns text.
        /// </summary>
        public const double SogliaMemoriaAlta = 90;
        /// <summary>
        /// Processor temperature at or above which the throttling texts are chosen, in the
        /// "temperatura" branch of ConsiglioSicuro and in RagionamentoTemperatura.
        /// RagionamentoTemperatura also quotes it, through N, as the limit in its 85-degree
        /// message. The bands built on the literals 80 and 85 only keep their order while this
        /// value stays the highest of the three.
        /// </summary>
        public const double SogliaThrottling = 95;

        /// <summary>
        /// Formats a reading for the texts. Values under 10 keep one decimal and larger ones are
        /// rounded to a whole number, then written with Loc.CulturaDeiNumeri. Math.Round uses its
        /// default rule, which sends exact halves to the even neighbour. So 87.6 gives "88", 94.5
        /// gives "94" and 95 gives "95". Negative values are always under 10, so they keep a
        /// decimal.
        /// </summary>
        private static string N(double v) => Math.Round(v, v < 10 ? 1 : 0).ToString(Loc.CulturaDeiNumeri);

        // ------------- Cosa e' un processo -------------

        public static string CosEProcesso(string nome)
        {
            // Looks up the description by family rather than by exact name, so every name that
            // NomiNoti.Famiglia places in one family shares one text. A string switch compares
            // ordinally and case-sensitively. The labels must therefore equal the keys that method
            // returns character for character, or the name silently falls to the empty default.
            switch (NomiNoti.Famiglia(nome))
            {
                // Each text begins with a verb ("è" / "is"), so it reads as the end of a sentence
                // whose subject is the process; a new case should keep that shape in both
                // languages.
                case "browser":
                    return Loc.T(
                        "è un browser: tiene ogni scheda e ogni estensione in un processo suo, quindi con tante schede aperte è quasi sempre lui il primo per memoria. Non è un guasto.",
                        "is a browser: it keeps every tab and every extension in a process of its own, so with many tabs open it's nearly always the first for memory. It isn't a fault.");
                // The antivirus is described here as doing normal work, and SicurezzaChiusura
                // tells the user not to close it; the two switches give two halves of one piece of
                // advice and should agree whenever either text changes.
                case "antivirus":
                    return Loc.T(
                        "è l'antivirus. Quando sale di colpo di solito sta facendo il suo controllo periodico o sta esaminando qualcosa che hai appena aperto: è il suo lavoro, non un difetto.",
                        "is the antivirus. When it shoots up it's usually doing its periodic check or examining something you have just opened: that's its job, not a defect.");
                // Described as temporary and self-ending; SicurezzaChiusura groups this family
                // with indexing under "let it finish", which relies on that same premise.
                case "aggiornamento-windows":
                    return Loc.T(
                        "è Windows che sta installando o preparando degli aggiornamenti in sottofondo. Dura un po' e poi si calma da solo.",
                        "is Windows installing or preparing updates in the background. It lasts a while and then settles down on its own.");
                case "indicizzazione":
                    return Loc.T(
                        "è la ricerca di Windows che sta indicizzando i file per trovarli più in fretta. Lavora forte dopo che sono stati aggiunti molti file, poi finisce.",
                        "is the Windows search indexing the files to find them faster. It works hard after many files have been added, then it finishes.");
                // Explains disk and network activity with no user action; SicurezzaChiusura pairs
                // it with the note that closing only pauses the sync.
                case "sincronizzazione-cloud":
                    return Loc.T(
                        "è una sincronizzazione col cloud: mentre carica o scarica tiene occupati disco e rete anche se tu non stai facendo niente.",
                        "is a cloud sync: while it uploads or downloads it keeps the drive and network busy even if you are doing nothing.");
                case "negozio-giochi":
                    return Loc.T(
                        "è un negozio di giochi: in sottofondo può scaricare o aggiornare giochi da decine di GB, ed è spesso scambiato per un disco che si sta guastando.",
                        "is a game store: in the background it can download or update games of tens of GB, and it's often mistaken for a drive that's failing.");
                case "aggiornatore-di-terzi":
                    return Loc.T(
                        "è l'aggiornatore automatico di un programma installato: piccolo e frequente, tiene quel programma aggiornato.",
                        "is the automatic updater of an installed program: small and frequent, it keeps that program up to date.");
                // Matched in SicurezzaChiusura by a "don't interrupt" answer, so both texts treat
                // a running backup as work in progress that must not be cut short.
                case "backup":
                    return Loc.T(
                        "è un backup in corso: non va interrotto, sta proteggendo i tuoi dati.",
                        "is a backup in progress: don't interrupt it, it's protecting your data.");
                // Almost the same wording appears for the "memcompression" match in
                // CosEQuestoNomePreciso, so the family route and the exact-name route explain this
                // component the same way; edit both together.
                case "compressione-memoria":
                    return Loc.T(
                        "non è un programma: è Windows che comprime la memoria per non finire sul disco. Se lavora, è il segnale che la memoria è stretta.",
                        "isn't a program: it is Windows compressing the memory so as not to end up on the drive. If it's working, it's the sign that the memory is tight.");
                case "comunicazione":
                    return Loc.T(
                        "è un programma di videochiamate o chat: durante una riunione il processore alto è normale.",
                        "is a video call or chat program: during a meeting a high processor reading is normal.");
                // Paired with the "better not to touch it" answer in SicurezzaChiusura; both texts
                // rest on the process possibly being the link to an IT department.
                case "gestione-remota":
                    return Loc.T(
                        "è un programma di assistenza remota, spesso il collegamento con l'ufficio IT: meglio non toccarlo.",
                        "is a remote assistance program, often the link with the IT department: better not to touch it.");
                case "lavoro-pesante":
                    return Loc.T(
                        "sta facendo un lavoro pesante vero (elaborazione, compilazione, macchina virtuale): il computer non è rotto, sta lavorando.",
                        "is doing real heavy work (processing, compiling, a virtual machine): the computer is not broken, it's working.");
                // The text stresses that the user did not open it; SicurezzaChiusura adds the
                // concrete cost of closing it, devices vanishing until a restart.
                case "driver-di-periferica":
                    return Loc.T(
                        "è il software che fa funzionare una periferica del computer (audio, video, touchpad, stampante): non è un programma che hai aperto tu, parte con Windows e resta acceso.",
                        "is the software that makes a device of the computer work (sound, graphics, touchpad, printer): it isn't a program you opened, it starts with Windows and stays on.");

                // Describes a database as serving another program; the closing advice for this
                // family warns that stopping it can lose data being written, which follows from
                // this role.
                case "database":
                    return Loc.T(
                        "è un database: non si usa da solo, è il magazzino dati di un altro programma, un gestionale, un'app installata. Se lavora, è perché quel programma gli sta chiedendo qualcosa.",
                        "is a database: it isn't used on its own, it's the data store of another program, a management system, an installed app. If it's working, it's because that program is asking it for something.");
                // The description covers both a company VPN and a personal one because only the
                // family key is known here, not who installed it; SicurezzaChiusura splits its
                // answer the same way.
                case "vpn":
                    return Loc.T(
                        "è una VPN: fa passare il collegamento a internet dentro un tunnel protetto. Se è quella dell'azienda, è anche il modo con cui raggiungi i programmi del lavoro.",
                        "is a VPN: it puts the internet connection through a protected tunnel. If it's the company one, it is also how you reach the work programs.");
                case "ufficio":
                    return Loc.T(
                        "è un programma da ufficio (documenti, fogli di calcolo, posta, PDF): se sta lavorando, quasi sempre è perché lo stai usando tu.",
                        "is an office program (documents, spreadsheets, mail, PDF): if it's working, almost always it's because you're using it.");
                case "intrattenimento":
                    return Loc.T(
                        "è un lettore di musica o video: mentre riproduce qualcosa usa un po' di processore e di rete, ed è normale.",
                        "is a music or video player: while it plays something it uses a bit of processor and network, and that's normal.");
                case "strumento-di-sistema":
                    return Loc.T(
                        "è uno strumento di misura, diagnosi o pulizia del computer: lo si apre per guardare come sta il computer. Non è una parte di Windows e non è un guasto.",
                        "is a tool for measuring, diagnosing or cleaning the computer: you open it to look at how the computer is doing. It isn't part of Windows and it isn't a fault.");
                // Says the process is neither a virus nor user-installed; the matching closing
                // text points to the privacy settings instead of stopping the process, because it
                // starts again on its own.
                case "telemetria":
                    return Loc.T(
                        "è la raccolta dei dati diagnostici: manda a chi ha fatto il sistema informazioni su come sta andando il computer. Non è un virus, e non è un programma che hai installato tu.",
                        "is the collection of diagnostic data: it sends the makers of the system information on how the computer is doing. It isn't a virus, and it isn't a program you installed.");
                // Wording close to the anti-cheat name matches in CosEQuestoNomePreciso, which add
                // that the game will not start without it; keep the two in step.
                case "protezione-giochi":
                    return Loc.T(
                        "è il sistema anti-cheat di un gioco: parte con Windows e controlla che il gioco non venga manomesso. È arrivato insieme al gioco, non da solo.",
                        "is a game's anti-cheat system: it starts with Windows and checks that the game isn't tampered with. It arrived together with the game, not on its own.");
                case "gestore-password":
                    return Loc.T(
                        "è un gestore di password: tiene la cassaforte delle tue password e le inserisce al posto tuo quando entri da qualche parte.",
                        "is a password manager: it keeps your passwords in an encrypted vault and fills them in for you when you sign in somewhere.");
                case "manutenzione-windows":
                    return Loc.T(
                        "è Windows che sistema i suoi componenti (funzionalità, lingue, controlli). Non è un aggiornamento: lavora per conto suo e finisce da solo.",
                        "is Windows tidying up its components (features, languages, checks). It isn't an update: it works on its own and finishes by itself.");
                // Two families share one text through stacked labels. C# lets a label fall into
                // the next one only when it has no statements of its own, so nothing may be put
                // between them without a return.
                case "pezzo-di-windows":
                case "manutenzione-disco":
                    return Loc.T(
                        "è un componente di Windows, del tutto normale: fa parte del sistema e non va chiuso.",
                        "is a Windows component, entirely normal: it's part of the system and must not be closed.");
                // An unknown family yields an empty string rather than null, so callers can test
                // Length, as CosEProcessoONota does, without a null check.
                default:
                    return "";
            }
        }

        // ------------- Quando non si riconosce ---------------

        public static string CosEProcessoONota(string nome)
        {
            // Uses the family text when there is one and falls back to a cautious generic note
            // otherwise, so a name outside every family still gets an answer.
            var conoscenza = CosEProcesso(nome);
            // Length greater than zero is the test for a known family, since the default branch of
            // CosEProcesso returns "" rather than null.
            if (conoscenza.Length > 0) return conoscenza;

            // The generic note neither calls the process harmless nor suggests closing it, which
            // keeps it in line with the unknown-name message at the end of SicurezzaChiusura.
            return Loc.T(
                "non lo riconosco nel dettaglio: può essere un componente del sistema o un programma installato, non è di per sé un segno di virus. Nel dubbio non conviene chiuderlo alla cieca.",
                "I don't recognize it in detail: it may be a system component or an installed program, it isn't in itself a sign of a virus. When in doubt, don't close it blindly.");
        }

        // ------------- Le misure che valgono per ogni computer -------------

        public static string SicurezzaChiusura(string nome)
        {
            // Same family lookup as CosEProcesso, answering instead whether closing the process is
            // advisable. The 24 families handled here are exactly the 24 handled there, checked
            // one by one. So every family with a description also has closing advice. Adding a
            // family to only one switch would pair a specific text with a generic one.
            switch (NomiNoti.Famiglia(nome))
            {
                // Three user-facing families share one "safe to close" answer via stacked labels;
                // the only loss the text names is unsaved work inside the program.
                case "browser":
                case "comunicazione":
                case "negozio-giochi":
                    return Loc.T(
                        "Chiuderlo è sicuro: è un tuo programma, non tocca il sistema. Perdi solo quello che non hai salvato al suo interno.",
                        "Closing it is safe: it's a program of yours, it doesn't touch the system. You lose only what you haven't saved inside it.");
                // Closing is called safe but not free: the text states the side effect, files stop
                // uploading until the program is opened again.
                case "sincronizzazione-cloud":
                    return Loc.T(
                        "Puoi chiuderlo senza rischi, ma così metti in pausa la sincronizzazione: i file nuovi non salgono sul cloud finché non lo riapri.",
                        "You can close it without risk, but that pauses the sync: new files don't go up to the cloud until you open it again.");
                // Safe only technically; the text makes the loss depend on whether the user
                // started the job, which this code cannot check.
                case "lavoro-pesante":
                    return Loc.T(
                        "Chiuderlo è tecnicamente sicuro, ma sta facendo un lavoro: se sei tu ad averlo avviato, perderesti quello che sta elaborando.",
                        "Closing it is technically safe, but it's doing a job: if you're the one who started it, you would lose what it is processing.");
                // One of the "don't close" answers; it tells the user to wait, consistent with
                // CosEProcesso describing the activity as the antivirus doing its job.
                case "antivirus":
                    return Loc.T(
                        "Non chiuderlo: sta facendo il suo controllo, e senza antivirus resteresti scoperto. Aspetta che finisca.",
                        "Don't close it: it's doing its check, and without an antivirus you'd be left exposed. Wait for it to finish.");
                case "backup":
                    return Loc.T("Non interromperlo: è un backup in corso.",
                        "Don't interrupt it: it's a backup in progress.");
                case "gestione-remota":
                    return Loc.T("Meglio non toccarlo: è il collegamento per l'assistenza remota.",
                        "Better not to touch it: it's the link for remote assistance.");
                // Gives the cost of closing, devices lost until restart, and the lack of any gain,
                // rather than only forbidding it.
                case "driver-di-periferica":
                    return Loc.T(
                        "Non chiuderlo: è il driver di una periferica. Chiuderlo può far sparire l'audio, la stampante o il touchpad finché non riavvii, e non guadagni niente in cambio.",
                        "Don't close it: it's a device driver. Closing it can make the sound, the printer or the touchpad disappear until you restart, and you gain nothing in exchange.");
                case "database":
                    return Loc.T(
                        "Non chiuderlo: il programma che ci lavora sopra smetterebbe di funzionare, e se qualcuno sta scrivendo dei dati in quel momento è il modo più rapido per perderli.",
                        "Don't close it: the program working on top of it would stop working, and if somebody is writing data at that moment it's the quickest way to lose it.");
                // The family key cannot tell a company VPN from a personal one, so the text gives
                // both answers in a single message.
                case "vpn":
                    return Loc.T(
                        "Se è la VPN dell'azienda non toccarla: ti taglieresti fuori dai programmi del lavoro, e riattivarla di solito richiede chi gestisce i computer. Se è una VPN tua, puoi chiuderla: perdi solo la protezione del tunnel.",
                        "If it's the company VPN don't touch it: you would cut yourself off from the work programs, and turning it back on usually needs whoever manages the computers. If it is a VPN of yours, you can close it: you only lose the protection of the tunnel.");
                // Safe to close, with the one condition that unsaved writing is lost; the same
                // pattern as the browser answer but with the save step spelled out.
                case "ufficio":
                    return Loc.T(
                        "Chiuderlo è sicuro, ma salva prima quello che stai scrivendo: quello che non è salvato si perde.",
                        "Closing it is safe, but save what you are writing first: what isn't saved is lost.");
                case "intrattenimento":
                    return Loc.T("Chiuderlo è sicuro: si ferma solo la riproduzione.",
                        "Closing it is safe: only the playback stops.");
                // Safe unless a cleanup or test is running, which mirrors the description calling
                // it a tool the user opens on purpose.
                case "strumento-di-sistema":
                    return Loc.T(
                        "Chiuderlo è sicuro, a meno che non stia facendo una pulizia o una prova in corso: in quel caso conviene lasciarlo finire.",
                        "Closing it is safe, unless it's running a cleanup or a test: in that case it is better to let it finish.");
                // Advises against closing without forbidding it, because the process restarts by
                // itself; the lasting remedy is pointed at Windows privacy settings.
                case "telemetria":
                    return Loc.T(
                        "Non serve chiuderlo, e riparte da solo: se non lo vuoi, la soluzione giusta è ridurre i dati diagnostici dalle impostazioni di privacy di Windows, non fermare il processo.",
                        "There's no need to close it, and it starts again by itself: if you don't want it, the right way is to reduce the diagnostic data in the Windows privacy settings, not to stop the process.");
                // Closing is allowed, but the text links it to the game failing to start, which
                // matches the CosEProcesso note that it arrived with the game.
                case "protezione-giochi":
                    return Loc.T(
                        "Puoi chiuderlo, ma il gioco che lo usa non partirà finché non riparte anche lui: di solito serve riavviare il computer.",
                        "You can close it, but the game that uses it won't start until it starts again too, which usually means restarting the computer.");
                case "gestore-password":
                    return Loc.T(
                        "Chiuderlo è sicuro: alla riapertura ti richiederà la password principale.",
                        "Closing it is safe: when you open it again it will ask you for the main password.");
                // Every Windows-internal family is grouped under one "don't close" text, including
                // compressione-memoria, which CosEProcesso describes on its own.
                case "compressione-memoria":
                case "manutenzione-windows":
                case "pezzo-di-windows":
                case "manutenzione-disco":
                    return Loc.T(
                        "Non chiuderlo: è una parte di Windows, e chiuderlo può far cadere il sistema senza farti guadagnare niente.",
                        "Don't close it: it's part of Windows, and closing it can bring the system down without gaining you anything.");
                // Indexing and Windows Update get "let it finish" rather than "don't close",
                // because closing them is described as only delaying the work, not as harmful.
                case "indicizzazione":
                case "aggiornamento-windows":
                    return Loc.T(
                        "Lascialo finire: è un lavoro temporaneo di Windows e si calma da solo. Chiuderlo lo fa solo ripartire dopo.",
                        "Let it finish: it's a temporary Windows job and it settles down on its own. Closing it only makes it start again afterwards.");
                // The updater may be closed for now; the text warns that it will come back,
                // matching its description as small and frequent.
                case "aggiornatore-di-terzi":
                    return Loc.T(
                        "Puoi chiuderlo per adesso, ma è quello che tiene aggiornato un programma: tornerà da solo.",
                        "You can close it for now, but it's what keeps a program up to date: it will come back on its own.");
            }

            // Reached only when no case matched, since the switch has no default and every case
            // returns. The message splits the advice on whether the user opened the program, the
            // one fact this code cannot check.
            var nomePericoloso = Loc.T(
                "Questo non lo riconosco: se è un programma che hai aperto tu e non ti serve adesso, chiuderlo è sicuro; se non sai cos'è, non chiuderlo, potrebbe essere del sistema.",
                "This one I don't recognize: if it's a program you opened and you don't need it now, closing it is safe; if you don't know what it is, don't close it, it might belong to the system.");

            return nomePericoloso;
        }

        // ------------- Cos'è, nel caso preciso -------------

        public static string CosEQuestoNomePreciso(string nome)
        {
            // Works from the normalized name instead of the family and gives a text specific to
            // one known executable or Windows component. The tests below are substring checks run
            // from top to bottom, and the first hit returns. When a name contains more than one
            // key, the order decides which text it gets. A new key that contains an existing
            // shorter key must be placed above it.
            var solo = NomiNoti.Normalizza(nome);
            // An empty normalized name returns "" at once instead of walking the whole chain to
            // reach the same empty result at the end.
            if (solo.Length == 0) return "";

            // === Servizi e sottosistemi di Windows, spiegati in prosa. ===

            if (solo.Contains("svchost"))
                return Loc.T(
                    "è il contenitore dei servizi di Windows. Non è un programma: è la scatola dentro cui Windows fa girare i suoi servizi, e per questo in elenco ne trovi anche venti tutti con lo stesso nome. È normale.",
                    "is the container of the Windows services. It isn't a program: it is the box Windows runs its services inside, and that's why you find twenty of them in the list all with the same name. That's normal.");

            // String.Contains with a string argument is ordinal and case-sensitive, so every key
            // here is written in lower case and matches only if the normalized name uses the same
            // case.
            if (solo.Contains("runtimebroker"))
                return Loc.T(
                    "è il vigile dei permessi delle app di Windows: controlla che un'app che chiede la fotocamera, la posizione o i file abbia davvero il diritto di averli. Ce n'è uno per ogni app aperta, e sparisce quando la chiudi.",
                    "is the traffic warden of the Windows app permissions: it checks that an app asking for the camera, the location or the files really has the right to have them. There's one for every open app, and it disappears when you close it.");

            // A three-letter key also matches any longer name containing those letters, so a name
            // lands here unless an earlier test in the chain already claimed it.
            if (solo.Contains("dwm"))
                return Loc.T(
                    "è quello che disegna le finestre: bordi, ombre, trasparenze, animazioni. Se lo fermi, Windows resta senza interfaccia. Usa la scheda video, quindi un po' di lavoro suo è normale.",
                    "is what draws the windows: borders, shadows, transparencies, animations. If you stop it, Windows is left with no interface. It uses the graphics card, so some work from it is normal.");

            if (solo.Contains("csrss"))
                return Loc.T(
                    "è uno dei processi di cui Windows ha bisogno per funzionare: gestisce le finestre di comando e l'avvio delle applicazioni. Non si chiude, e non è un virus: ce l'hanno tutti.",
                    "is one of the processes Windows needs in order to run: it handles the command windows and the launching of applications. It isn't closed, and it isn't a virus: everybody has it.");

            // The text includes what closing does, because no family answer from SicurezzaChiusura
            // is given on this route.
            if (solo.Contains("explorer"))
                return Loc.T(
                    "è la scrivania di Windows: la barra delle applicazioni, il menu Start e le finestre delle cartelle sono lui. Chiuderlo fa sparire tutto quanto finché non riparte.",
                    "is the Windows desktop: the taskbar, the Start menu and the folder windows are it. Closing it makes all of that disappear until it starts again.");

            if (solo.Contains("wmiprvse"))
                return Loc.T(
                    "è il modo con cui Windows si fa interrogare sul proprio stato: quando un programma chiede \"quanta memoria c'è\" o \"che disco è\", risponde lui. Lavora a scatti e poi si calma.",
                    "is how Windows lets itself be asked about its own state: when a program asks \"how much memory is there\" or \"what drive is this\", it's the one that answers. It works in bursts and then settles.");

            // Two spellings are accepted, one joined and one with a space; the spaced key can only
            // match if the normalized name keeps its spaces.
            if (solo.Contains("memcompression") || solo.Contains("memory compression"))
                return Loc.T(
                    "non è un programma: è Windows che comprime la memoria per non finire a scrivere sul disco. Se si vede lavorare, sta dicendo che la memoria è stretta.",
                    "isn't a program: it is Windows compressing the memory so as not to end up writing to the drive. If you see it working, it's saying the memory is tight.");

            // The text attributes the activity to drivers running inside the kernel, so the user
            // is pointed away from the kernel itself and toward drivers.
            if (solo.Contains("ntoskrnl"))
                return Loc.T(
                    "è il cuore di Windows in persona. Quello che gli si vede fare non è quasi mai suo: è il lavoro dei driver, che girano dentro di lui.",
                    "is the heart of Windows itself. What you see it doing is hardly ever its own: it is the work of the drivers, which run inside it.");

            // The second key is a multi-word display name, again in lower case; either form yields
            // the Defender text, close in wording to the antivirus family text.
            if (solo.Contains("msmpeng") || solo.Contains("antimalware service"))
                return Loc.T(
                    "è il motore di scansione di Microsoft Defender, l'antivirus incluso in Windows. Quando sale di colpo sta esaminando qualcosa che hai appena aperto, o sta facendo il controllo periodico: è il suo lavoro.",
                    "is the scanning engine of Microsoft Defender, the antivirus included in Windows. When it shoots up it's examining something you have just opened, or doing the periodic check: that's its job.");

            if (solo.Contains("wsappx"))
                return Loc.T(
                    "è l'installazione e l'aggiornamento delle app del Microsoft Store. Lavora quando lo Store sta facendo qualcosa, poi si spegne da solo.",
                    "is the installing and updating of the Microsoft Store apps. It works when the Store is doing something, then it shuts itself off.");

            // Two keys for the error reporting components; the text frames the process as a
            // consequence of a crash, not its cause.
            if (solo.Contains("werfault") || solo.Contains("wermgr"))
                return Loc.T(
                    "è la segnalazione errori di Windows: compare quando un programma si è appena bloccato o chiuso per errore. Non è la causa del problema, è chi lo annota.",
                    "is the Windows error reporting: it appears when a program has just crashed. It is not the cause of the problem, it's what makes a note of it.");

            if (solo.Contains("sysmain") || solo.Contains("superfetch"))
                return Loc.T(
                    "è quello che tiene pronti in memoria i programmi che apri più spesso, per farli partire prima. Su disco meccanico aiuta parecchio; su SSD si nota molto meno.",
                    "is what keeps the programs you open most often ready in memory, so they start sooner. On a mechanical drive it helps a lot; on an SSD it's far less noticeable.");

            if (solo.Contains("lsass"))
                return Loc.T(
                    "è il custode delle credenziali di Windows: password, accessi, criteri di sicurezza. Se lo si ferma, il computer si riavvia da solo.",
                    "is the keeper of the Windows credentials: passwords, sign-ins, security policies. If it's stopped, the computer restarts on its own.");

            if (solo.Contains("spoolsv") || solo.Contains("spoolss"))
                return Loc.T(
                    "è la coda di stampa di Windows. Se una stampa resta incastrata è quasi sempre lui: si riavvia il servizio e la coda riparte.",
                    "is the Windows print queue. If a print job gets stuck it's almost always this: the service is restarted and the queue moves again.");

            // Three keys lead to the same search text, which repeats the indicizzazione family
            // wording almost word for word; a change to one should be made in the other.
            if (solo.Contains("searchindexer") || solo.Contains("searchapp") || solo.Contains("searchhost"))
                return Loc.T(
                    "è la ricerca di Windows che sta schedando i file per ritrovarli in fretta. Lavora forte dopo che sono stati aggiunti molti file, poi finisce da sola.",
                    "is the Windows search cataloging the files to find them quickly. It works hard after many files have been added, then it finishes on its own.");

            if (solo.Contains("audiodg"))
                return Loc.T(
                    "è la parte di Windows che elabora l'audio: volumi, effetti, missaggio. Se un effetto audio è attivo può consumare più del previsto.",
                    "is the part of Windows that processes the sound: volumes, effects, mixing. If a sound effect is on it can use more than you would expect.");

            // Memory shown for these names is framed as assigned to a virtual machine, so a large
            // figure is explained rather than treated as a leak.
            if (solo.Contains("vmmem") || solo.Contains("wslservice"))
                return Loc.T(
                    "non è un programma tuo: è la memoria assegnata a una macchina virtuale o a Linux dentro Windows. Il numero che vedi è quello che quella macchina si è presa, non uno spreco.",
                    "isn't a program of yours: it's the memory assigned to a virtual machine or to Linux inside Windows. The number you see is what that machine has taken, not waste.");

            // The 95% in this text is fixed wording, not a reading: this method takes only a name
            // and never sees a value.
            if (solo.Contains("idle"))
                return Loc.T(
                    "non è un programma e non consuma niente: è il conto del tempo in cui il processore non sta facendo nulla. Se segna 95% vuol dire che il computer è libero al 95%, cioè l'esatto contrario di quello che sembra.",
                    "isn't a program and uses nothing: it's the count of the time the processor isn't doing anything. If it shows 95% it means the computer is 95% free, which is the exact opposite of what it looks like.");

            // Points a persistent high value toward drivers or devices, because there is no
            // program to close behind this entry.
            if (solo.Contains("interrupts"))
                return Loc.T(
                    "non è un programma: è il tempo che il processore passa a rispondere all'hardware. Quando resta alto a lungo, di solito dietro c'è un driver o una periferica che si comporta male, non un programma da chiudere.",
                    "isn't a program: it is the time the processor spends answering the hardware. When it stays high for long, usually behind it there's a driver or a device behaving badly, not a program to close.");

            if (solo.Contains("ctfmon"))
                return Loc.T(
                    "è la parte di Windows che si occupa di come scrivi: lingue della tastiera, tastiera su schermo, dettatura. Sta sempre acceso ed è normalissimo.",
                    "is the part of Windows that deals with how you type: keyboard languages, on-screen keyboard, dictation. It's always on and it's perfectly normal.");

            if (solo.Contains("taskhostw") || solo.Contains("taskhost"))
                return Loc.T(
                    "è il contenitore delle attività pianificate di Windows: ospita le operazioni pianificate che non hanno una finestra propria. Lavora a scatti e poi torna quieto.",
                    "is the container of the Windows scheduled tasks: it hosts the scheduled jobs that have no window of their own. It works in bursts and then goes quiet again.");

            if (solo.Contains("dllhost"))
                return Loc.T(
                    "è l'ospite dei componenti di Windows che non hanno una finestra: è lui, per esempio, a generare le miniature delle foto e dei video in una cartella.",
                    "is the host of the Windows components that have no window: it's the one, for instance, that makes the thumbnails of the photos and videos in a folder.");

            if (solo.Contains("conhost"))
                return Loc.T(
                    "è la finestra nera dei programmi a riga di comando: se ne apre una per ogni comando in esecuzione, e sparisce quando il comando finisce.",
                    "is the black window of the command line programs: one opens for every command running, and it disappears when the command finishes.");

            if (solo.Contains("rundll32"))
                return Loc.T(
                    "non è un programma a sé: è Windows che esegue una funzione contenuta in una libreria. Quello che sta facendo dipende da chi lo ha chiamato, ed è un modo di lavorare normale.",
                    "isn't a program in itself: it's Windows running a function held in a library. What it's doing depends on who called it, and it's a normal way of working.");

            if (solo.Contains("sihost"))
                return Loc.T(
                    "è l'infrastruttura della scrivania: menu Start, notifiche, trasparenze. Parte con Windows e non si chiude.",
                    "is the desktop infrastructure: Start menu, notifications, transparencies. It starts with Windows and shouldn't be closed.");

            if (solo.Contains("fontdrvhost"))
                return Loc.T(
                    "è la parte di Windows che disegna i caratteri per conto dei programmi. Ce n'è quasi sempre più di uno, ed è normale.",
                    "is the part of Windows that draws the type for the programs. There's nearly always more than one, and that's normal.");

            // The warning about stopping halfway is the reason this text does more than describe:
            // an interrupted install leaves the program half installed.
            if (solo.Contains("msiexec"))
                return Loc.T(
                    "è l'installatore di Windows: sta installando, aggiornando o disinstallando un programma. Se lo fermi a metà, quel programma resta installato male.",
                    "is the Windows installer: it's installing, updating or uninstalling a program. If you stop it halfway, that program is left badly installed.");

            if (solo.Contains("applicationframehost"))
                return Loc.T(
                    "è la cornice delle app del Microsoft Store: mette il bordo e i pulsanti della finestra attorno all'app vera, che è un altro processo.",
                    "is the frame of the Microsoft Store apps: it puts the border and the window buttons round the real app, which is another process.");

            if (solo.Contains("smartscreen"))
                return Loc.T(
                    "è il controllo di reputazione di Windows: quando scarichi o apri un programma nuovo, guarda se è conosciuto e affidabile. Lavora un attimo e si ferma.",
                    "is the Windows reputation check: when you download or open a new program, it looks at whether it's known and trustworthy. It works for a moment and stops.");

            if (solo.Contains("backgroundtaskhost"))
                return Loc.T(
                    "ospita i lavori che le app fanno in sottofondo (aggiornare un riquadro, controllare la posta). Nasce e muore in continuazione, ed è normale.",
                    "hosts the jobs the apps do in the background (updating a tile, checking the mail). It is born and dies continually, and that's normal.");

            if (solo.Contains("textinputhost"))
                return Loc.T(
                    "è la tastiera su schermo e il pannello delle emoji. Se non li usi resta fermo, e non si toglie.",
                    "is the on-screen keyboard and the emoji panel. If you don't use them it sits still, and it isn't removed.");

            // Two keys share one text; the short key also matches any name that contains it, in
            // the order set by the chain.
            if (solo.Contains("mscorsvw") || solo.Contains("ngen"))
                return Loc.T(
                    "è l'ottimizzazione dei programmi scritti in .NET: dopo un aggiornamento li riprepara per farli partire più in fretta. Lavora intensamente per qualche minuto e poi finisce da solo.",
                    "is the optimization of the programs written in .NET: after an update it prepares them again so they start faster. It works hard for a few minutes and then finishes on its own.");

            if (solo.Contains("presentationfontcache"))
                return Loc.T(
                    "è la memoria dei caratteri usata dai programmi Windows moderni: li tiene pronti così le finestre si disegnano prima.",
                    "is the type cache used by the modern Windows programs: it keeps them ready so the windows draw sooner.");

            if (solo.Contains("compattelrunner"))
                return Loc.T(
                    "è il controllo di compatibilità in vista dei prossimi aggiornamenti di Windows: guarda cosa hai installato. È famoso per far girare il disco a lungo, e finisce da solo.",
                    "is the compatibility check ahead of the coming Windows updates: it looks at what you have installed. It's famous for keeping the drive spinning for a long time, and it finishes on its own.");

            // The text speaks to the alarming sound of the name directly, since that is what would
            // make a user want to close it.
            if (solo.Contains("unsecapp"))
                return Loc.T(
                    "è il canale di risposta che Windows usa quando un programma gli chiede qualcosa sullo stato del sistema. Il nome spaventa, ma non vuol dire \"non sicuro\".",
                    "is the reply channel Windows uses when a program asks it something about the state of the system. The name sounds alarming, but it doesn't mean \"unsafe\".");

            if (solo.Contains("dashost"))
                return Loc.T(
                    "è la parte di Windows che tiene il collegamento con i dispositivi abbinati senza fili, il Bluetooth per primo.",
                    "is the part of Windows that keeps the link with the wirelessly paired devices, Bluetooth first of all.");

            // The text explains why several entries appear with no browser open, which is the
            // usual confusion for this component.
            if (solo.Contains("msedgewebview2") || solo.Contains("webview2"))
                return Loc.T(
                    "non è il browser: è il motore di Edge usato all'interno di altre app (Teams, Office, molte app moderne). Per questo ne trovi diversi in elenco anche se non hai aperto nessun browser.",
                    "isn't the browser: it's the Edge engine used inside other apps (Teams, Office, many modern apps). That's why you find several in the list even if you have opened no browser.");

            if (solo.Contains("consent"))
                return Loc.T(
                    "è la finestra di Windows che chiede il permesso di amministratore, quella che oscura lo schermo. Compare quando un programma sta per cambiare qualcosa di importante.",
                    "is the Windows window that asks for administrator permission, the one that dims the screen. It appears when a program is about to change something important.");

            if (solo.Contains("mrt"))
                return Loc.T(
                    "è lo strumento di rimozione malware che Microsoft manda con gli aggiornamenti mensili: fa un giro di controllo una volta e poi sparisce fino al mese dopo.",
                    "is the malware removal tool Microsoft sends with the monthly updates: it does one round of checking and then disappears until the following month.");

            if (solo.Contains("winsat"))
                return Loc.T(
                    "è la prova di prestazioni di Windows: misura processore, disco e grafica dopo un'installazione o un aggiornamento importante. Dura poco e non torna spesso.",
                    "is the Windows performance test: it measures processor, drive and graphics after an installation or an important update. It's short and it doesn't come back often.");

            if (solo.Contains("gpupdate"))
                return Loc.T(
                    "sta aggiornando le regole aziendali del computer (i criteri di gruppo). Si vede sui computer di un'azienda, ed è il segno che c'è un ufficio IT che li gestisce.",
                    "is updating the company rules of the computer (the group policies). It's seen on the computers of a company, and it's the sign that there's an IT department managing them.");

            // The text hands removal to the IT department, so it gives no closing advice of its
            // own.
            if (solo.Contains("ccmexec"))
                return Loc.T(
                    "è l'agente con cui l'azienda gestisce i computer: installa programmi e aggiornamenti da remoto. Toglierlo è un problema del reparto IT, non tuo.",
                    "is the agent a company manages the computers with: it installs programs and updates remotely. Removing it is the IT department's business, not yours.");

            if (solo.Contains("scardsvr"))
                return Loc.T(
                    "è il servizio delle smart card: serve alla firma digitale, alla tessera sanitaria e ai lettori aziendali. Sta fermo finché non infili una tessera.",
                    "is the smart card service: it's used for digital signatures, health cards and company card readers. It sits still until you put a card in.");

            // Product-specific wording next to the general database family text in CosEProcesso;
            // here the high memory use is explained as intended.
            if (solo.Contains("sqlservr"))
                return Loc.T(
                    "è Microsoft SQL Server: il magazzino dati di un gestionale o di un programma installato. Occupa memoria di proposito, per tenere i dati pronti, e non è uno spreco.",
                    "is Microsoft SQL Server: the data store of a management system or of an installed program. It takes memory on purpose, to keep the data ready, and it isn't waste.");

            // Three keys for anti-cheat components share one text, which adds to the
            // protezione-giochi family wording that the game will not start without it.
            if (solo.Contains("easyanticheat") || solo.Contains("battleye") || solo.Contains("vgc"))
                return Loc.T(
                    "è il sistema anti-cheat di un gioco: parte con Windows e controlla che il gioco non venga manomesso. È arrivato insieme al gioco, e senza di lui quel gioco non parte.",
                    "is a game's anti-cheat system: it starts with Windows and checks that the game isn't tampered with. It arrived together with the game, and without it that game doesn't start.");

            if (solo.Contains("mstsc"))
                return Loc.T(
                    "è la Connessione Desktop remoto di Windows: serve a comandare un altro computer, spesso quello dell'ufficio.",
                    "is the Windows Remote Desktop Connection: it's used to work another computer, often the one at the office.");

            if (solo.Contains("taskmgr"))
                return Loc.T(
                    "è Gestione attività, la finestra con l'elenco dei programmi in esecuzione. Anche lei consuma un pochino, ed è normale.",
                    "is Task Manager, the window that lists the running programs. It uses a little too, and that's normal.");

            // No key matched: "" is returned, as in the default of CosEProcesso, so a caller can
            // tell a specific hit from a miss by Length and fall back to the family text.
            return "";
        }

        // ------------- Le misure: cosa fare e cosa vogliono dire -------------

        public static string ConsiglioSicuro(string misura, double valore)
        {
            // Gives practical advice for one reading, or "" while the value sits inside its normal
            // band or the key is unknown. Each branch uses its own threshold: spazio under 20,
            // memoria from SogliaMemoriaAlta, temperatura from 80, batteria strictly between 0 and
            // 70, consumi from 25 and accensione from 5. Keys are compared exactly, so any other
            // spelling hits the default.
            switch (misura)
            {
                // For free space a low value is the bad case, so the test runs the other way from
                // memoria: 20 or more returns empty, while 19.9 returns the cleanup advice.
                case "spazio":
                    if (valore >= 20) return "";
                    return Loc.T(
                        "Le tre cose che liberano di più senza rischi, in quest'ordine: svuotare il Cestino, togliere i file temporanei e guardare la cartella Download, dove di solito si accumulano i file che non servono più. Per i temporanei scrivi \"fai pulizia\": prima vedi quanto spazio si libera. Il Cestino lo svuoti tu, dopo averlo controllato.",
                        "The three things that free the most without risk, in this order: emptying the Recycle Bin, removing the temporary files and looking at the Downloads folder, where the files you no longer need usually pile up. For the temporary files, type \"clean up\": first you see how much space it frees. You empty the Recycle Bin yourself, after checking it.");
                case "memoria":
                    // Reuses ConsiglioMemoriaAlta, so this branch and a direct call give the same
                    // text; exactly 90 already counts as high.
                    if (valore < SogliaMemoriaAlta) return "";
                    return ConsiglioMemoriaAlta();
                case "temperatura":
                    if (valore < 80) return "";
                    // Three bands: under 80 nothing, from 80 to under 95 a wait-and-watch note,
                    // and 95 or more the cleaning steps. For example, 88 gives the note and 96
                    // gives the steps. The test is written as a negation, so NaN, which fails
                    // every comparison, passes the under-80 check and ends in the note.
                    if (!(valore >= SogliaThrottling))
                        return Loc.T(
                            "Per ora non c'è niente da fare. Se sale ancora, controlla per prima cosa che le prese d'aria siano libere.",
                            "Nothing to do for now. If it climbs further, first check that the air vents are clear.");
                    return Loc.T(
                        "Cosa fare, in ordine di fatica: controlla che le prese d'aria non siano ostruite (sul portatile stanno sotto e ai lati, e su un letto o un divano si tappano), poi guarda se c'è polvere nelle griglie. Se scotta anche da fermo e il computer ha qualche anno, è il momento di farlo pulire dentro.",
                        "What to do, in order of effort: check that the air vents aren't blocked (on a laptop they're underneath and at the sides, and on a bed or a sofa they get covered), then look for dust in the grilles. If it's hot to the touch even when idle and the computer is a few years old, it's time to have it cleaned inside.");
                case "batteria":
                    // Zero and negative values return empty just like healthy ones, so only a
                    // positive value below 70 yields the replacement advice. Example: 55 returns
                    // the text, and 70 returns empty.
                    if (valore <= 0 || valore >= 70) return "";
                    return Loc.T(
                        "Non si ripara e non conviene provarci: una batteria consumata si sostituisce o si accetta. Nel frattempo si allunga un po' l'autonomia abbassando la luminosità dello schermo, che è il componente che consuma di più.",
                        "It can't be repaired and it isn't worth trying: a worn battery is either replaced or accepted. In the meantime the running time is stretched a little by lowering the screen brightness, which is the part that uses the most.");
                case "consumi":
                    // Same 25 threshold as the consumi branch of CosaVuolDire, whose text quotes
                    // 25% literally; the two numbers need to move together.
                    if (valore < 25) return "";
                    return Loc.T(
                        "Prima di chiudere, guarda di quale programma si tratta: se è tuo e non ti serve adesso, chiuderlo è sicuro; se è l'antivirus o un aggiornamento, lascialo finire, perché chiuso riparte da capo e perde il lavoro già fatto.",
                        "Before closing anything, check which program it is: if it's yours and you don't need it now, closing it is safe; if it's the antivirus or an update, let it finish, because if closed it starts over and loses the work already done.");
                case "accensione":
                    // Same 5-second threshold as CosaVuolDire, so the advice and the explanation
                    // for startup delay always appear together.
                    if (valore < 5) return "";
                    return Loc.T(
                        "Togliere un programma dall'avvio non lo disinstalla: resta installato e parte solo quando lo apri tu. È la modifica più facile da annullare che ci sia, ed è il motivo per cui è la prima da provare.",
                        "Taking a program out of startup doesn't uninstall it: it stays installed and starts only when you open it. It's the easiest change to undo there is, and that is why it's the first to try.");
                default:
                    return "";
            }
        }

        /// <summary>
        /// Explains what a reading means, on the same keys as ConsiglioSicuro. The bands do not all
        /// coincide. Batteria is explained below 80 but advised on only below 70, so 75 gets an
        /// explanation and no advice. Temperatura is advised on from 80 but explained only from 85,
        /// so 82 gets advice and no explanation.
        /// </summary>
        public static string CosaVuolDire(string misura, double valore)
        {
            switch (misura)
            {
                case "spazio":
                    if (valore >= 20) return "";
                    // Two texts below 20: from 5 up to 20 a warning, and under 5 the errors text.
                    // The numbers fed into the texts are the fixed 10 and 5, not the value, so a
                    // reading of 12 is told about the 10% mark. Because the test is a negation,
                    // NaN also takes the warning.
                    if (!(valore < 5))
                        return Loc.T(
                            "Lo spazio libero si sta riducendo: sotto il {0}% Windows resta senza margine per i file temporanei e per la memoria virtuale, e rallenta tutto, non solo quello che stai facendo in quel momento.",
                            "Free space is running low: below {0}% Windows is left with no room for temporary files and virtual memory, and everything slows down, not just what you are doing at that moment.",
                            10d);
                    return Loc.T(
                        "Sotto il {0}% di spazio libero Windows non ha più margine nemmeno per i suoi file di lavoro: è la soglia in cui cominciano gli errori veri, non solo la lentezza.",
                        "Below {0}% free space Windows has no room left even for its own working files: it's the threshold where the real errors begin, not just the slowness.",
                        5d);
                case "memoria":
                    if (valore < SogliaMemoriaAlta) return "";
                    // SogliaMemoriaAlta is passed as the value for {0}, so the percentage printed
                    // always equals the trigger checked just above.
                    return Loc.T(
                        "Con la memoria oltre il {0}% Windows comincia a spostare sul disco quello che non ci sta più: il disco è molte volte più lento della memoria, ed è lì che nasce la sensazione di computer rallentato.",
                        "With memory past {0}% Windows starts moving onto the drive what no longer fits: the drive is many times slower than the memory, and that's where the feeling of a sluggish computer comes from.",
                        SogliaMemoriaAlta);
                case "temperatura":
                    // Delegates to RagionamentoTemperatura only from 85 upward. From here that
                    // method returns either the hot-but-within-limits text, for 85 to under 95, or
                    // the throttling text, for 95 and up.
                    if (valore >= 85) return RagionamentoTemperatura(valore);
                    return "";
                case "batteria":
                    // The battery threshold here is 80, ten points above the one ConsiglioSicuro
                    // uses, so explanation and advice start at different values.
                    if (valore <= 0 || valore >= 80) return "";
                    return Loc.T(
                        "Una batteria che ha perso una parte della sua capacità non si è rotta: si è consumata, ed è normale dopo qualche anno. Quello che si sente è l'autonomia, non la velocità: il computer va uguale.",
                        "A battery that has lost part of its capacity isn't broken: it has worn down, and that's normal after a few years. What you feel is the running time, not the speed: the computer runs just the same.");
                case "consumi":
                    if (valore < 25) return "";
                    // The 25% in this text is written into the string, not taken from the
                    // threshold above it.
                    return Loc.T(
                        "Un programma sopra il 25% di processore è abbastanza da farsi sentire, ma non è di per sé un guasto: dipende tutto da quale programma è e da cosa sta facendo.",
                        "A program above 25% of the processor is enough to be felt, but it is not in itself a fault: it all depends on which program it is and what it is doing.");
                case "accensione":
                    if (valore < 5) return "";
                    return Loc.T(
                        "Questi secondi li misura Windows a ogni accensione e li scrive nel suo registro: sono il tempo che quel programma aggiunge prima che il computer sia pronto.",
                        "Windows measures these seconds at every startup and writes them in its log: they're the time that program adds before the computer is ready.");
                default:
                    return "";
            }
        }

        /// <summary>
        /// Fixed advice for high memory with no parameters; ConsiglioSicuro returns it for memoria
        /// readings at or above SogliaMemoriaAlta.
        /// </summary>
        public static string ConsiglioMemoriaAlta()
        {
            return Loc.T(
                "Le due cose che aiutano davvero: chiudere qualche programma pesante (i browser con molte schede per primi) o, se ti capita spesso, aggiungere un banco di RAM.",
                "The two things that really help: closing a few heavy programs (the browsers with many tabs first) or, if it happens to you often, adding a memory module.");
        }

        /// <summary>
        /// Turns a processor temperature in degrees into an explanation, taking the first band that
        /// fits from the top: 95 or more throttling, 85 or more hot but within limits, anything
        /// else normal. Example: 96.3 gives the throttling text with "96", 87.6 gives the hot text
        /// with "88" and the limit "95", and 60 gives the normal text with "60".
        /// </summary>
        public static string RagionamentoTemperatura(double cpuGradi)
        {
            // Zero or below returns empty before any band is tried, so 0 is never reported as a
            // normal temperature. NaN passes this check, fails both band tests and reaches the
            // normal text.
            if (cpuGradi <= 0) return "";

            if (cpuGradi >= SogliaThrottling)
                return Loc.T(
                    "A {0} gradi il processore è nella zona in cui si rallenta da solo per proteggersi (throttling termico): il caldo si trasforma in lentezza. Di solito è aria che non circola, ventole piene di polvere, prese d'aria coperte, il portatile su un letto o un divano. Da fare in sicurezza: tienilo su un piano rigido, libera le prese d'aria e, se sai aprirlo, soffia via la polvere dalle ventole. Il cambio della pasta termica aiuta ma è un lavoro da tecnico.",
                    "At {0} degrees the processor is in the zone where it slows itself down to protect itself (thermal throttling): the heat turns into slowness. Usually it's air that doesn't circulate, fans full of dust, covered air vents, the laptop on a bed or a sofa. Safe to do: keep it on a hard surface, clear the air vents and, if you know how to open it, blow the dust out of the fans. Changing the thermal paste helps but it's a job for a technician.",
                    N(cpuGradi));

            // Only reached from 85 up to under 95. The limit in {1} is SogliaThrottling formatted
            // through N, so the message follows the constant if it changes.
            if (cpuGradi >= 85)
                return Loc.T(
                    "A {0} gradi è caldo ma ancora dentro i limiti: sotto sforzo un processore ci arriva. Diventa un problema solo se resta lassù a lungo o supera i {1} gradi, dove comincia a rallentarsi da solo.",
                    "At {0} degrees it's hot but still within limits: under strain a processor gets there. It becomes a problem only if it stays up there for long or goes past {1} degrees, where it starts slowing itself down.",
                    N(cpuGradi), N(SogliaThrottling));

            // Any value above 0 and under 85 reaches this branch; CosaVuolDire never passes such
            // values here, so only other callers get this text.
            return Loc.T(
                "A {0} gradi la temperatura è nella norma: non è il caldo a frenare il computer.",
                "At {0} degrees the temperature is normal: heat isn't what's slowing the computer down.",
                N(cpuGradi));
        }

        /// <summary>
        /// Fixed startup advice naming the kinds of programs that can leave startup without risk
        /// and those that should stay. It opens with the same point as the accensione text of
        /// ConsiglioSicuro and then adds the two lists.
        /// </summary>
        public static string ConsiglioAvvio()
        {
            return Loc.T(
                "Togliere un programma dall'avvio non lo disinstalla: resta lì e si apre quando lo apri tu, solo non parte più da solo all'accensione. Si tolgono senza rischi gli aggiornatori (Adobe, Java), i negozi di giochi (Steam, Epic), le chat (Teams, Discord) e i lettori musicali (Spotify): li riapri quando servono. Vanno lasciati l'antivirus, l'audio, il touchpad, la grafica, la VPN del lavoro e le sincronizzazioni dei file (OneDrive, Google Drive, Dropbox): se non partono, i tuoi file smettono di salvarsi senza che te ne accorgi.",
                "Taking a program out of startup doesn't uninstall it: it stays installed and it opens when you open it, it just no longer starts by itself when the computer comes on. The ones removed without risk are the updaters (Adobe, Java), the game stores (Steam, Epic), the chats (Teams, Discord) and the music players (Spotify): you open them again when you need them. The ones to leave are the antivirus, the sound, the touchpad, the graphics, the work VPN and the file syncs (OneDrive, Google Drive, Dropbox): if they don't start, your files stop being saved without you noticing.");
        }

        /// <summary>
        /// Fixed text listing the usual causes of a freeze or sudden restart, and how the spread of
        /// episodes points either to one program or to drivers, temperatures and the drive. It
        /// takes no input, so any evidence from the machine has to be shown by the caller next to
        /// it.
        /// </summary>
        public static string FontiComuniBlocchi()
        {
            return Loc.T(
                "Un blocco o un riavvio improvviso lascia quasi sempre una traccia, e le cause tipiche sono poche: un driver che va in errore (spessissimo la scheda video), la memoria RAM difettosa, il surriscaldamento che fa spegnere il computer per protezione, un disco con settori danneggiati, o un singolo programma che si chiude per un proprio errore. Se gli episodi si concentrano su un solo programma, è quasi sempre quello; se sono sparsi, si guardano driver, temperature e disco.",
                "A freeze or a sudden restart almost always leaves a trace, and the typical causes are few: a driver going wrong (very often the graphics card), faulty RAM, overheating that turns the computer off for protection, a drive with damaged sectors, or a single program crashing because of its own error. If the episodes gather on one single program, it is almost always that one; if they're scattered, you look at drivers, temperatures and drive.");
        }

        /// <summary>
        /// Cosa c'e' di tipico nel registro di Windows e cosa no. Serve perche' un
        /// numero a tre cifre fa sembrare grave anche quello che non lo e'.
        /// </summary>
        public static string FontiComuniErrori()
        {
            // Takes no input, so the count of errors it warns about is never seen here; the text
            // only explains how such a count should be read.
            return Loc.T(
                "Nel registro di Windows finisce di tutto, e la gran parte non conta niente: molti errori si ripetono a ogni avvio da anni senza dare fastidio. Quelli che pesano davvero sono pochi: le chiusure improvvise di un programma (Application Error), gli spegnimenti non puliti (Kernel-Power 41, che di solito è mancanza di corrente o surriscaldamento), e gli errori di disco o di file system, che vanno guardati subito. Il numero da solo spaventa e non dice molto: conta quali si ripetono.",
                "Everything ends up in the Windows log, and most of it counts for nothing: many errors have repeated at every startup for years without causing trouble. The ones that really matter are few: the sudden closures of a program (Application Error), the unclean shutdowns (Kernel-Power 41, which is usually loss of power or overheating), and the drive or file system errors, which are to be looked at right away. The number on its own is frightening and says little: what counts is which ones repeat.");
        }

        /// <summary>
        /// Il consiglio sul backup: cambiano i supporti, il cloud o un disco
        /// esterno, ma la regola resta.
        /// </summary>
        public static string ConsiglioBackup()
        {
            // The text separates backups from restore points by what each restores, files versus
            // Windows, which is why both appear in one message.
            return Loc.T(
                "La regola che usano i tecnici è la 3-2-1: tre copie dei dati, su due supporti diversi, di cui una in un posto lontano (un disco esterno che stacchi, o il cloud). Il backup protegge i tuoi file; è una cosa diversa dai punti di ripristino, che rimettono a posto Windows ma non i tuoi documenti. Se devi partire da zero, la cosa più importante da salvare sono i file personali.",
                "The rule technicians use is 3-2-1: three copies of the data, on two different media, one of them somewhere far away (an external drive you unplug, or the cloud). The backup protects your files; it's a different thing from the restore points, which put Windows back in order but not your documents. If you have to start from scratch, the most important thing to save is the personal files.");
        }

        /// <summary>
        /// Fixed advice on updates in three parts: keep security updates, take drivers from the
        /// maker, and treat a BIOS update as the single risky case.
        /// </summary>
        public static string ConsiglioAggiornamenti()
        {
            return Loc.T(
                "Gli aggiornamenti di sicurezza di Windows conviene tenerli sempre installati: correggono le falle di sicurezza. I driver, invece, si prendono dal sito di chi ha fatto il computer o il componente, non da programmi che promettono di aggiornarli tutti insieme. Un aggiornamento del BIOS si fa solo se serve davvero e senza togliere la corrente: è l'unico che, se non va a buon fine, è un problema serio.",
                "The Windows security updates are worth keeping installed at all times: they fix the security flaws. The drivers, on the other hand, are taken from the site of whoever made the computer or the part, not from programs promising to update them all together. A BIOS update is done only if it's really needed and without cutting the power: it's the one that, if it goes wrong, is a serious problem.");
        }

        /// <summary>
        /// Fixed, ordered security advice; it ends on backup as the last safety net, the same
        /// subject ConsiglioBackup expands on.
        /// </summary>
        public static string ConsiglioSicurezza()
        {
            return Loc.T(
                "In ordine: tieni Windows aggiornato e l'antivirus acceso (Microsoft Defender va benissimo; non tenere due antivirus insieme, perché entrano in conflitto e rallentano il computer). Diffida dei siti che chiedono di mandarti notifiche e dei programmi che partono da soli senza una firma: sono la via più comune per pubblicità e dirottamenti del browser. E il backup resta la rete di sicurezza per il caso peggiore.",
                "In order: keep Windows updated and the antivirus on (Microsoft Defender does the job perfectly well; don't keep two antivirus programs together, because they conflict and slow the computer down). Be wary of sites that ask to send you notifications and of programs that start on their own with no signature: they're the most common way in for advertising and browser hijacking. And the backup stays the safety net for the worst case.");
        }
    }
}
