/*
 * Holds a fixed catalogue of common Windows event-log errors and matches either a logged event or
 * a user's phrase against it. Each entry carries source names, event codes, four texts given to
 * Loc.T in Italian and English, a severity constant, a key string and a number. Per takes an
 * event's source and code, reduces the source with Semplifica, and prefers entries tied to
 * specific codes over generic ones. Riconosci first decides whether a phrase is an error question
 * at all, then reads a code that follows a signal word, then picks an entry by the longest
 * whole-word source match, falling back to the code alone. Both rebuild and walk the Voci list,
 * whose order breaks ties, and GravitaInParole turns a severity constant into a sentence.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Nothing here writes to any field. The catalogue is rebuilt on each read of Voci, and the
    /// word lists are readonly arrays that only get read, so the public methods keep no state
    /// between calls and can be called in any order.
    /// </summary>
    internal static class ErroriDiWindows
    {
        /// <summary>
        /// Lowest severity. It is stored in entries for errors that also show up on healthy
        /// machines. GravitaInParole compares severities with == (ordinal, case-sensitive), so
        /// entries must use these constants or identical strings.
        /// </summary>
        public const string Normale = "normale";
        /// <summary>
        /// Middle severity, for events where repetition is what matters. GravitaInParole also gives
        /// this wording to any value that is neither Normale nor Serio, so a misspelled or null
        /// severity ends up here too.
        /// </summary>
        public const string DaGuardare = "daguardare";
        /// <summary>
        /// Top severity. In the list below it marks most disk entries, the NTFS structure error,
        /// uncorrected hardware errors, the sudden power loss and the blue screen.
        /// </summary>
        public const string Serio = "serio";

        /// <summary>
        /// Every get builds a brand-new array of new VoceErrore objects and calls Loc.T again for
        /// every text. A single Riconosci call reads it up to four times, and each read yields
        /// different instances. An entry obtained from one read is therefore a different object
        /// from the matching entry of the next read.
        /// </summary>
        public static VoceErrore[] Voci
        {
            // The array is built inside the getter, not cached in a field, so the texts come from
            // Loc.T at each read.
            get
            {
                // Order matters. Per returns the first accepted entry that has codes, and
                // Riconosci keeps the earlier entry when two sources of equal length match. For
                // example, both dcom entries list "dcom", and dcom-10016 wins because it comes
                // first. Sources are written lowercase with single spaces, the same shape
                // Semplifica produces. Entries that share a source, such as the Service Control
                // Manager or "disk" ones, are told apart only by their code lists. An empty code
                // list lets Riconosci match the entry with or without a code.
                return new[]
                {
                    new VoceErrore(
                        "dcom-10016",
                        new[] { "distributedcom", "distributed com", "dcom" }, new[] { 10016 },
                        Loc.T("Un componente di Windows ha chiesto un permesso che non ha",
                              "A Windows component asked for a permission it doesn't have"),
                        Loc.T("Una parte interna di Windows ha provato ad avviarne un'altra e il sistema gli ha detto di no per una questione di permessi. Poi ha proseguito comunque.",
                              "An internal part of Windows tried to start another one and the system said no over a question of permissions. Then it carried on anyway."),
                        Loc.T("È il più famoso falso allarme di Windows: nasce da permessi impostati stretti su componenti di sistema, e Microsoft lo conosce da anni senza considerarlo un problema. Compare da solo, a decine, spesso all'accensione.",
                              "It's the most famous false alarm in Windows: it comes from permissions set tight on system components, and Microsoft has known about it for years without considering it a problem. It appears on its own, by the dozen, often at startup."),
                        Normale,
                        Loc.T("Niente. Non ha nessuna conseguenza, e le guide che spiegano come \"sistemarlo\" toccando i permessi del registro fanno più danni dell'errore.",
                              "Nothing. It has no consequence at all, and the guides explaining how to \"fix\" it by touching the registry permissions do more damage than the error."),
                        "", 1),

                    new VoceErrore(
                        "dcom-generico",
                        new[] { "distributedcom", "distributed com", "dcom" }, new int[0],
                        Loc.T("Un componente di Windows non si è avviato al primo tentativo",
                              "A Windows component didn't start at the first attempt"),
                        Loc.T("Windows ha provato ad avviare un suo componente interno e non c'è riuscito subito.",
                              "Windows tried to start one of its internal components and didn't manage right away."),
                        Loc.T("I componenti DCOM sono parti di Windows che si chiamano fra loro. Quando una non risponde in tempo, o non ha i permessi, resta questa riga: quasi sempre il lavoro va avanti lo stesso in un altro modo.",
                              "The DCOM components are parts of Windows that call each other. When one doesn't answer in time, or has no permission, this line is left: almost always the work goes on all the same another way."),
                        Normale,
                        Loc.T("Niente, a meno che qualcosa abbia davvero smesso di funzionare nello stesso momento.",
                              "Nothing, unless something really did stop working at the same moment."),
                        "", 1),

                    new VoceErrore(
                        "wmi-attivita",
                        new[] { "wmi activity", "wmi", "winmgmt" }, new[] { 10 },
                        Loc.T("Una vecchia richiesta interna non è ripartita",
                              "An old internal request didn't start again"),
                        Loc.T("WMI è il servizio che i programmi usano per chiedere informazioni sul computer (quanto disco, che processore). Una richiesta registrata tempo fa non è potuta ripartire.",
                              "WMI is the service programs use to ask about the computer (how much drive space, which processor). A request registered some time ago couldn't start again."),
                        Loc.T("È un difetto noto di Windows 10 rimasto da un aggiornamento: la richiesta è di un componente che non c'è più, e Windows continua a provarci. Compare all'accensione.",
                              "It's a known Windows 10 defect left over from an update: the request is from a component that's no longer there, and Windows keeps trying. It appears at startup."),
                        Normale,
                        Loc.T("Niente. Non toglie e non rompe nessuna funzione.",
                              "Nothing. It doesn't remove or break any feature."),
                        "", 1),

                    new VoceErrore(
                        "sidebyside",
                        new[] { "sidebyside", "side by side" }, new int[0],
                        Loc.T("Un programma ha chiesto una libreria che non c'è",
                              "A program asked for a library that isn't there"),
                        Loc.T("Un programma, partendo, ha cercato una versione precisa di un componente condiviso di Windows e non l'ha trovata.",
                              "A program, on starting, looked for a precise version of a shared Windows component and didn't find it."),
                        Loc.T("Capita con programmi vecchi, o installati male, che chiedono librerie di anni fa. L'errore lo registra Windows anche quando poi il programma parte lo stesso.",
                              "It happens with old programs, or badly installed ones, that ask for libraries from years ago. Windows records the error even when the program then starts all the same."),
                        Normale,
                        Loc.T("Se il programma funziona, niente. Se invece non parte, va reinstallato: la reinstallazione rimette le librerie che gli servono.",
                              "If the program works, nothing. If instead it doesn't start, it has to be reinstalled: reinstalling puts back the libraries it needs."),
                        "", 1),

                    new VoceErrore(
                        "perflib",
                        new[] { "perflib" }, new int[0],
                        Loc.T("Un contatore di prestazioni non ha risposto",
                              "A performance counter didn't answer"),
                        Loc.T("Windows tiene dei contatori interni (uso del processore, della rete, dei dischi). Uno di questi, di solito installato da un altro programma, non ha risposto.",
                              "Windows keeps internal counters (processor, network and drive usage). One of these, usually installed by another program, didn't answer."),
                        Loc.T("Sono i contatori aggiunti da programmi di terze parti che restano rotti dopo un aggiornamento o una disinstallazione. Non servono al funzionamento del computer.",
                              "They're the counters added by third-party programs that stay broken after an update or an uninstall. They aren't needed for the computer to work."),
                        Normale,
                        Loc.T("Niente. Al massimo qualche programma di monitoraggio mostra un numero in meno.",
                              "Nothing. At most some monitoring program shows one number fewer."),
                        "", 1),

                    new VoceErrore(
                        "kernel-eventtracing",
                        new[] { "kernel eventtracing", "eventtracing" }, new int[0],
                        Loc.T("Una raccolta di dati interni non è partita",
                              "A collection of internal data didn't start"),
                        Loc.T("Windows registra per conto suo delle tracce tecniche, usate per diagnosticare i problemi. Una di queste sessioni non è riuscita a partire.",
                              "Windows records technical traces of its own accord, used to diagnose problems. One of these sessions couldn't start."),
                        Loc.T("Di solito perché quella traccia era già attiva, oppure perché l'ha chiesta un programma che nel frattempo si è chiuso. Non è una funzione di uso quotidiano.",
                              "Usually because that trace was already on, or because it was asked for by a program that has since closed. It isn't a function in everyday use."),
                        Normale,
                        Loc.T("Niente.", "Nothing."),
                        "", 1),

                    new VoceErrore(
                        "esent",
                        new[] { "esent" }, new int[0],
                        Loc.T("Un archivio interno di Windows ha avuto un problema",
                              "An internal Windows store had a problem"),
                        Loc.T("Windows tiene delle piccole banche dati per conto suo: la ricerca, gli aggiornamenti, le statistiche d'uso. Una di queste non si è aperta o scritta come doveva.",
                              "Windows keeps small databases of its own: the search, the updates, the usage statistics. One of these didn't open or write as it should have."),
                        Loc.T("Succede quando il computer viene spento mentre uno di quegli archivi è aperto, o quando un antivirus tiene il file occupato per un istante di troppo.",
                              "It happens when the computer is turned off while one of those stores is open, or when an antivirus holds the file busy for an instant too long."),
                        Normale,
                        Loc.T("Niente: nella grande maggioranza dei casi Windows lo ripara da solo alla prossima accensione.",
                              "Nothing: in the great majority of cases Windows repairs it by itself at the next startup."),
                        "", 1),

                    new VoceErrore(
                        "filtermanager",
                        new[] { "filtermanager", "filter manager", "fltmgr" }, new[] { 3 },
                        Loc.T("Un controllo non si è potuto agganciare a un disco",
                              "A check couldn't hook itself onto a drive"),
                        Loc.T("Windows lascia che antivirus, backup e programmi simili si mettano in mezzo fra i programmi e il disco, per controllare i file che passano. Qui uno non ci è riuscito.",
                              "Windows lets antivirus software, backups and similar programs come between the programs and the drive, to check the files going past. Here one didn't manage it."),
                        Loc.T("Nella grande maggioranza dei casi il volume in questione è una di quelle piccole aree riservate che Windows tiene per sé (l'avvio, il ripristino), dove quel controllo non serve e non è previsto. Microsoft lo classifica come condizione attesa, e compare all'accensione anche su computer appena installati.",
                              "In the great majority of cases the volume in question is one of those small reserved areas Windows keeps for itself (startup, recovery), where that check is neither needed nor expected. Microsoft classes it as an expected condition, and it appears at startup even on freshly installed computers."),
                        Normale,
                        Loc.T("Niente. Diventa una cosa da controllare solo se, insieme a questa riga, l'antivirus o il programma di backup smette davvero di funzionare.",
                              "Nothing. It becomes something to look at only if, along with this line, the antivirus or the backup program really does stop working."),
                        "", 1),

                    new VoceErrore(
                        "dns-1014",
                        new[] { "dns client", "dnsapi", "dns" }, new[] { 1014 },
                        Loc.T("Un indirizzo di internet non è stato tradotto in tempo",
                              "An internet address wasn't translated in time"),
                        Loc.T("Il computer ha chiesto \"dove sta questo sito?\" e non ha ricevuto risposta entro il tempo massimo.",
                              "The computer asked \"where is this site?\" and got no answer within the maximum time."),
                        Loc.T("È il tipico singhiozzo del Wi-Fi o del router che stava dormendo: la richiesta dopo, di solito, va a buon fine.",
                              "It's the typical hiccup of the Wi-Fi or of a router that was asleep: the next request usually goes through."),
                        Normale,
                        Loc.T("Niente, se navighi senza problemi. Se invece capita spesso e in più la navigazione è lenta, controlla il router o cambia i server DNS (quelli che traducono i nomi dei siti).",
                              "Nothing, if you browse without trouble. If instead it happens often and browsing is also slow, check the router or change the DNS servers (the ones that translate site names)."),
                        "rete.ripristina", 3),

                    new VoceErrore(
                        "netlogon",
                        new[] { "netlogon" }, new[] { 5719 },
                        Loc.T("Il computer non ha trovato il server dell'azienda",
                              "The computer didn't find the company server"),
                        Loc.T("All'accensione il computer ha cercato il server che gestisce gli utenti del dominio aziendale e non l'ha trovato.",
                              "At startup the computer looked for the server that manages the users of the company domain and didn't find it."),
                        Loc.T("Quasi sempre è una questione di tempi: la rete non è ancora pronta quando Windows la cerca, e un attimo dopo funziona tutto. Sui portatili accesi fuori dall'ufficio è normale che non lo trovi affatto.",
                              "Almost always it's a question of timing: the network isn't ready yet when Windows looks for it, and a moment later everything works. On laptops turned on away from the office it's normal for it not to find it at all."),
                        Normale,
                        Loc.T("Niente, se poi entri e i programmi dell'ufficio funzionano. Se invece l'accesso fallisce davvero, è una cosa da segnalare a chi gestisce la rete.",
                              "Nothing, if you then sign in and the office programs work. If instead the sign-in really fails, it's a matter for whoever manages the network."),
                        "", 1),

                    new VoceErrore(
                        "group-policy",
                        new[] { "grouppolicy", "group policy", "criteri di gruppo" }, new[] { 1058, 1129 },
                        Loc.T("Le impostazioni aziendali non sono state lette",
                              "The company settings weren't read"),
                        Loc.T("Windows ha provato a leggere le regole che l'azienda impone al computer e non ci è riuscito.",
                              "Windows tried to read the rules the company imposes on the computer and didn't manage it."),
                        Loc.T("Come sopra: all'accensione la rete spesso non è ancora pronta. Windows riprova da solo poco dopo.",
                              "As above: at startup the network is often not ready yet. Windows tries again on its own shortly afterwards."),
                        Normale,
                        Loc.T("Niente sul computer. Se si ripete tutti i giorni, è una segnalazione da girare a chi gestisce la rete.",
                              "Nothing on the computer. If it repeats every day, it's something to pass on to whoever manages the network."),
                        "", 1),

                    new VoceErrore(
                        "schannel",
                        new[] { "schannel" }, new int[0],
                        Loc.T("Un collegamento cifrato si è chiuso male",
                              "An encrypted connection closed badly"),
                        Loc.T("Il computer e un sito (o un server) stavano aprendo un collegamento protetto e la trattativa si è interrotta.",
                              "The computer and a site (or a server) were opening a protected connection and the negotiation broke off."),
                        Loc.T("Succede con siti che usano protocolli vecchi, con antivirus che ispezionano il traffico cifrato, o semplicemente quando la connessione cade a metà.",
                              "It happens with sites using old protocols, with antivirus software inspecting encrypted traffic, or simply when the connection drops halfway."),
                        Normale,
                        Loc.T("Niente, se i siti si aprono. Se un sito preciso non si apre mai, il problema è il certificato di quel sito o l'antivirus che ci si mette in mezzo.",
                              "Nothing, if the sites open. If one particular site never opens, the problem is that site's certificate or the antivirus getting in the middle."),
                        "", 1),

                    new VoceErrore(
                        "orologio",
                        new[] { "w32time", "time service" }, new int[0],
                        Loc.T("L'orologio non si è sincronizzato",
                              "The clock didn't synchronize"),
                        Loc.T("Windows non è riuscito a sincronizzarsi con il server dell'ora esatta.",
                              "Windows couldn't sync with the time server."),
                        Loc.T("Il server non ha risposto, o la porta è bloccata dalla rete. Non è un guasto del computer.",
                              "The server didn't answer, or the port is blocked by the network. It isn't a fault of the computer."),
                        Normale,
                        Loc.T("Niente, se l'ora del computer è giusta. Se invece va indietro da sola, spesso è la batteria tampone della scheda madre da cambiare.",
                              "Nothing, if the computer's time is right. If instead it goes backwards on its own, it is often the motherboard backup battery that needs changing."),
                        "", 1),

                    new VoceErrore(
                        "scm-7031-7034",
                        new[] { "service control manager", "gestione controllo servizi" }, new[] { 7031, 7034 },
                        Loc.T("Un servizio di Windows si è chiuso da solo",
                              "A Windows service closed on its own"),
                        Loc.T("Una parte di Windows che lavora in sottofondo si è interrotta senza che nessuno glielo chiedesse. Il messaggio dice quale.",
                              "A part of Windows working in the background stopped without anybody asking it to. The message says which one."),
                        Loc.T("Un servizio può chiudersi per un suo difetto, o perché un altro componente da cui dipende non c'era. Windows in genere lo fa ripartire subito, e non si nota niente.",
                              "A service can close because of a fault of its own, or because another component it depends on wasn't there. Windows generally starts it again at once, and nothing is noticed."),
                        DaGuardare,
                        Loc.T("Se non si è notato niente, non c'è niente da fare. Conta se è sempre lo stesso servizio e se qualcosa ha davvero smesso di funzionare: in quel caso il nome del servizio, scritto nel messaggio, è la cosa da cercare.",
                              "If nothing was noticed, nothing needs doing. What counts is whether it's always the same service and whether something really did stop working: in that case the name of the service, written in the message, is the thing to look for."),
                        "servizio.riavvia", 1),

                    new VoceErrore(
                        "scm-7023-7024",
                        new[] { "service control manager", "gestione controllo servizi" }, new[] { 7023, 7024 },
                        Loc.T("Un servizio si è fermato segnalando un errore",
                              "A service stopped with an error"),
                        Loc.T("Un servizio ha smesso di funzionare e ha lasciato scritto il motivo.",
                              "A service stopped working and left the reason written down."),
                        Loc.T("Spesso è la conseguenza di un servizio che si era già chiuso da solo poco prima: i due eventi viaggiano in coppia e raccontano lo stesso fatto.",
                              "Often it's the consequence of a service that had already closed on its own shortly before: the two events travel in pairs and tell the same story."),
                        DaGuardare,
                        Loc.T("Controlla se quel servizio serve a un programma in uso. Se appartiene a un programma disinstallato, è solo un residuo.",
                              "Check whether that service is needed by a program in use. If it belongs to an uninstalled program, it is only a leftover."),
                        "servizio.riavvia", 1),

                    new VoceErrore(
                        "scm-7000-7009",
                        new[] { "service control manager", "gestione controllo servizi" }, new[] { 7000, 7001, 7009 },
                        Loc.T("Un servizio non è partito",
                              "A service didn't start"),
                        Loc.T("Un servizio non è riuscito ad avviarsi: o ha dato errore, o ci ha messo più del tempo concesso, o aspettava un altro servizio che non c'era.",
                              "A service couldn't start: either it gave an error, or it took longer than the time allowed, or it was waiting for another service that wasn't there."),
                        Loc.T("All'accensione decine di servizi partono insieme e si aspettano a vicenda: su un computer con disco meccanico, o molto carico, qualcuno arriva fuori tempo massimo. Poi parte lo stesso, più tardi.",
                              "At startup dozens of services start together and wait for each other: on a computer with a mechanical drive, or a heavily loaded one, somebody arrives past the deadline. Then it starts all the same, later."),
                        DaGuardare,
                        Loc.T("Niente se tutto funziona. Se è un servizio che serve (la stampa, un gestionale) avvialo a mano da Servizi di Windows.",
                              "Nothing if everything works. If it's a service you need (printing, a management system) you can start it by hand from Windows Services."),
                        "servizio.avvia", 1),

                    new VoceErrore(
                        "scm-7011",
                        new[] { "service control manager", "gestione controllo servizi" }, new[] { 7011 },
                        Loc.T("Un servizio non ha risposto in tempo",
                              "A service didn't answer in time"),
                        Loc.T("Windows ha chiesto qualcosa a un servizio e non ha ricevuto risposta entro il tempo massimo (di solito 30 secondi).",
                              "Windows asked a service something and got no answer within the maximum time (usually 30 seconds)."),
                        Loc.T("È quasi sempre un sintomo di lentezza, non di un guasto: il disco che non ce la fa, o un servizio bloccato in attesa della rete.",
                              "It's almost always a symptom of slowness, not of a fault: the drive not keeping up, or a service stuck waiting for the network."),
                        DaGuardare,
                        Loc.T("Se capita all'accensione e poi tutto va, niente. Se si ripete su un computer lento, la cosa da controllare è il disco: è lui che fa aspettare tutti gli altri.",
                              "If it happens at startup and then everything works, nothing. If it repeats on a slow computer, the thing to look at is the drive: it's the one keeping everybody else waiting."),
                        "", 1),

                    new VoceErrore(
                        "application-error-1000",
                        new[] { "application error", "errore applicazione" }, new[] { 1000 },
                        Loc.T("Un programma si è chiuso da solo",
                              "A program closed on its own"),
                        Loc.T("Un'applicazione ha fatto qualcosa che non poteva e Windows l'ha chiusa. Il messaggio dice quale programma e quale libreria stava usando.",
                              "An application did something it couldn't and Windows closed it. The message says which program and which library it was using."),
                        Loc.T("È un difetto di quel programma, non del sistema: un dato inatteso, un file danneggiato, o una versione che non va d'accordo con qualcos'altro.",
                              "It's a fault of that program, not of the system: unexpected data, a damaged file, or a version that doesn't get on with something else."),
                        DaGuardare,
                        Loc.T("Se succede sempre con lo stesso programma: aggiornalo e, se non basta, reinstallalo. Se succede spesso e con programmi diversi, fai controllare la memoria: è il sintomo tipico di una RAM difettosa.",
                              "If it always happens with the same program: update it, and if that isn't enough reinstall it. If it happens often and with different programs, have the memory checked: it's the typical symptom of faulty RAM."),
                        "programmi.aggiornamenti", 3),

                    new VoceErrore(
                        "application-hang",
                        new[] { "application hang", "programma bloccato" }, new[] { 1002 },
                        Loc.T("Un programma si è bloccato",
                              "A program froze"),
                        Loc.T("L'applicazione ha smesso di rispondere (la finestra sbiancata, il \"non risponde\" nel titolo) e Windows ha aspettato invano.",
                              "The application stopped answering (the window gone blank, \"not responding\" in the title) and Windows waited in vain."),
                        Loc.T("Succede quando un programma resta in attesa di qualcosa che non arriva: un file su una cartella di rete, un disco lento, un server che non risponde.",
                              "It happens when a program is left waiting for something that doesn't arrive: a file on a network folder, a slow drive, a server that doesn't answer."),
                        DaGuardare,
                        Loc.T("Se capita con file aperti da una cartella di rete, il sospettato è la rete, non il programma. Se capita sempre e comunque, il programma va aggiornato.",
                              "If it happens with files opened from a network folder, the suspect is the network, not the program. If it happens whatever you do, the program needs updating."),
                        "programmi.aggiornamenti", 3),

                    new VoceErrore(
                        "net-runtime",
                        new[] { "net runtime", "netruntime" }, new int[0],
                        Loc.T("Un programma è andato in errore e si è chiuso",
                              "A program went wrong and closed"),
                        Loc.T("Un'applicazione scritta con la piattaforma .NET di Microsoft ha incontrato un errore che nessuno ha gestito, e si è interrotta.",
                              "An application written with Microsoft's .NET platform ran into an error nobody handled, and it stopped."),
                        Loc.T("È l'equivalente del \"si è chiuso da solo\" per quel tipo di programmi. La causa sta nel programma, non in Windows.",
                              "It's the equivalent of \"it closed on its own\" for that kind of program. The cause is in the program, not in Windows."),
                        DaGuardare,
                        Loc.T("Aggiorna il programma. Se è un gestionale aziendale, il messaggio contiene il nome del componente che ha dato errore: è quello da girare a chi lo assiste.",
                              "Update the program. If it's a company management system, the message contains the name of the component that failed: that's what to pass on to whoever supports it."),
                        "", 1),

                    new VoceErrore(
                        "windows-update",
                        new[] { "windowsupdateclient", "windows update", "wuauserv", "usoclient" }, new int[0],
                        Loc.T("Un aggiornamento di Windows non è andato a buon fine",
                              "A Windows update didn't go through"),
                        Loc.T("Il download o l'installazione di un aggiornamento si è interrotta. Il messaggio contiene il numero dell'aggiornamento (comincia per KB) e il codice dell'errore.",
                              "The download or the installation of an update broke off. The message contains the number of the update (it starts with KB) and the error code."),
                        Loc.T("Le cause tipiche sono tre: poco spazio sul disco, la connessione caduta a metà, oppure i file temporanei dell'aggiornamento rimasti danneggiati da un tentativo precedente.",
                              "The typical causes are three: little space on the drive, the connection dropping halfway, or the update's temporary files left damaged by an earlier attempt."),
                        DaGuardare,
                        Loc.T("Riprova: Windows di solito ci riesce al secondo tentativo. Se lo stesso aggiornamento fallisce sempre, il ripristino di Windows Update elimina i file temporanei e lo fa riscaricare da capo: BraleTra può farlo, dopo aver chiesto conferma.",
                              "Try again: Windows usually manages at the second attempt. If the same update always fails, the Windows Update repair deletes the temporary files and makes it download again from scratch: BraleTra can do this for you once you confirm."),
                        "windows-update.ripristina", 1),

                    new VoceErrore(
                        "stampa",
                        new[] { "printservice", "spooler", "print" }, new int[0],
                        Loc.T("La stampa ha dato errore",
                              "The printing gave an error"),
                        Loc.T("Un documento non è arrivato alla stampante.",
                              "A document didn't reach the printer."),
                        Loc.T("Quasi sempre la stampante era spenta, scollegata o irraggiungibile in rete; a volte è la coda di stampa rimasta incastrata su un documento precedente.",
                              "Almost always the printer was off, unplugged or unreachable on the network; sometimes it's the print queue stuck on an earlier document."),
                        DaGuardare,
                        Loc.T("La soluzione è svuotare la coda di stampa e riavviare il servizio: BraleTra può farlo, dopo aver chiesto conferma.",
                              "The fix is to empty the print queue and restart the service: BraleTra can do this for you once you confirm."),
                        "stampa.svuota-coda", 1),

                    new VoceErrore(
                        "disco-7",
                        new[] { "disk", "disco" }, new[] { 7 },
                        Loc.T("Il disco ha trovato un blocco difettoso",
                              "The drive found a bad block"),
                        Loc.T("Windows ha incontrato una zona del disco che non risponde più come dovrebbe.",
                              "Windows came across an area of the drive that no longer answers as it should."),
                        Loc.T("I dischi nascono con dei settori di scorta apposta: quando uno si danneggia, il disco lo sostituisce da solo. Il fatto in sé capita anche a dischi sani, specie se vecchi.",
                              "Drives are born with spare sectors on purpose: when one goes bad, the drive replaces it by itself. The fact in itself happens to healthy drives too, especially old ones."),
                        Serio,
                        Loc.T("Questo è il momento di controllare che i dati importanti abbiano una copia altrove. Poi si guarda l'andamento dei contatori del disco: se il numero sale nel tempo, il disco si sta guastando.",
                              "This is the moment to check that the important data has a copy elsewhere. Then you look at how the drive counters are moving: if the number rises over time, the drive really is giving way."),
                        "backup.copia", 1),

                    new VoceErrore(
                        "disco-51",
                        new[] { "disk", "ntfs" }, new[] { 51 },
                        Loc.T("Un'operazione sul disco non è andata a buon fine",
                              "A drive operation failed"),
                        Loc.T("Windows stava scrivendo o leggendo e l'operazione ha dato errore. Di solito riprova e ci riesce.",
                              "Windows was writing or reading and the operation gave an error. Usually it tries again and succeeds."),
                        Loc.T("Può essere il disco che comincia a guastarsi, ma anche un cavo mal collegato o (sui dischi esterni) la presa USB che ha perso contatto per un istante.",
                              "It can be the drive starting to give way, but also a badly connected cable or, on external drives, the USB port that lost contact for an instant."),
                        Serio,
                        Loc.T("Se è un disco esterno o una chiavetta: cambia cavo e presa, è la causa più comune. Se è il disco interno, controlla i contatori del disco e fai una copia di quello che conta.",
                              "If it's an external drive or a USB drive: change cable and port, it's the most common cause. If it's the internal drive, check the drive counters and make a copy of what matters."),
                        "backup.copia", 1),

                    new VoceErrore(
                        "disco-153-129",
                        new[] { "disk", "storahci", "stornvme" }, new[] { 129, 153 },
                        Loc.T("Il collegamento col disco è stato reimpostato",
                              "The link with the drive was reset"),
                        Loc.T("Il disco non ha risposto in tempo a un comando, e Windows ha dovuto azzerare il collegamento per farlo ripartire.",
                              "The drive didn't answer a command in time, and Windows had to reset the link to get it going again."),
                        Loc.T("Sui dischi interni è il segnale che il disco fa fatica; sui dischi esterni e sulle chiavette è quasi sempre l'alimentazione della presa USB che non basta, o il risparmio energetico che addormenta la porta.",
                              "On internal drives it's the sign that the drive is struggling; on external drives and USB drives it's almost always the power from the USB port not being enough, or the power saving putting the port to sleep."),
                        Serio,
                        Loc.T("Se riguarda il disco interno, è da controllare sul serio: prima il backup dei dati, poi i contatori del disco. Se riguarda un disco esterno, prova un'altra presa (meglio se dietro al computer) e un altro cavo.",
                              "If it concerns the internal drive, it's to be taken seriously: first back up the data, then check the drive counters. If it concerns an external drive, try another port (better if at the back of the computer) and another cable."),
                        "backup.copia", 1),

                    new VoceErrore(
                        "disco-157",
                        new[] { "disk", "disco" }, new[] { 157 },
                        Loc.T("Un disco è stato staccato senza avvisare",
                              "A drive was unplugged without warning"),
                        Loc.T("Windows si è accorto che un disco non c'è più mentre lo stava ancora usando.",
                              "Windows noticed that a drive is no longer there while it was still using it."),
                        Loc.T("È quello che succede sfilando una chiavetta o un disco esterno senza la rimozione sicura, o quando la presa perde contatto da sola.",
                              "That's what happens when a USB drive or an external drive is pulled out without the safe removal, or when the port loses contact on its own."),
                        DaGuardare,
                        Loc.T("Se sei stato tu, niente: al massimo l'ultimo file scritto può essere rimasto a metà. Se invece il disco era fermo lì attaccato, il problema è il cavo o la presa: sostituisci il cavo e cambia presa prima di fidarti di quel disco.",
                              "If it was you, nothing: at most the last file written may have been left halfway. If instead the drive was sitting there plugged in, the problem is the cable or the port: replace the cable and change port before trusting that drive."),
                        "backup.copia", 1),

                    new VoceErrore(
                        "disco-11",
                        new[] { "disk", "atapi", "iastor", "storahci" }, new[] { 11 },
                        Loc.T("Il controller del disco ha segnalato un errore",
                              "The drive controller reported an error"),
                        Loc.T("È la parte che comanda il disco a dire che qualcosa non ha funzionato.",
                              "It's the part that commands the drive saying that something didn't work."),
                        Loc.T("Le cause sono in ordine di frequenza: il cavo dati, il collegamento, e solo per ultimo il disco stesso. Sui dischi esterni, ancora una volta, la presa USB.",
                              "The causes in order of frequency are: the data cable, the connection, and only last the drive itself. On external drives, once again, the USB port."),
                        Serio,
                        Loc.T("Se è il disco interno di un computer fisso, conviene farlo aprire e ricollegare da un tecnico. Intanto, fai il backup dei dati.",
                              "If it's the internal drive of a desktop computer, have a technician open it and reconnect it. In the meantime, back up the data."),
                        "backup.copia", 1),

                    new VoceErrore(
                        "ntfs-55",
                        new[] { "ntfs" }, new[] { 55 },
                        Loc.T("La struttura del disco ha un danno",
                              "The structure of the drive has damage"),
                        Loc.T("Il sistema con cui il disco tiene l'elenco dei file ha una parte incoerente. Non sono i file: è l'indice che dice dove stanno.",
                              "The index the drive uses to track where files are has an inconsistent part. It isn't the files: it's the index saying where they are."),
                        Loc.T("Succede dopo uno spegnimento brusco, oppure quando il disco ha errori di lettura proprio nella zona dell'indice.",
                              "It happens after an abrupt shutdown, or when the drive has read errors right in the area of the index."),
                        Serio,
                        Loc.T("Windows ha un controllo apposta (il vecchio \"chkdsk\") che ripara l'indice, e lo propone lui stesso al riavvio. Prima però va fatto il backup dei dati: se sotto c'è un disco che si sta guastando, un controllo lungo può peggiorare le cose.",
                              "Windows has a check for it (the old \"chkdsk\") that repairs the index, and it offers it itself at the restart. First, though, the data has to be backed up: if underneath there's a failing drive, a long check can make things worse."),
                        "disco.verifica", 1),

                    new VoceErrore(
                        "volsnap",
                        new[] { "volsnap" }, new int[0],
                        Loc.T("Windows ha eliminato alcune copie shadow (usate dai punti di ripristino)",
                              "Windows deleted some shadow copies (used by restore points)"),
                        Loc.T("Le \"copie shadow\" sono le copie che Windows tiene per i punti di ripristino e per le versioni precedenti dei file. Ne ha eliminate alcune.",
                              "The \"shadow copies\" are the copies Windows keeps for the restore points and for the previous versions of files. It has deleted some of them."),
                        Loc.T("Lo fa quando lo spazio riservato è finito: è una scelta di Windows, non un guasto. Su un disco quasi pieno succede spesso.",
                              "It does that when the reserved space has run out: it's a choice of Windows, not a fault. On a nearly full drive it happens often."),
                        DaGuardare,
                        Loc.T("Liberare spazio sul disco lo risolve. Poi controlla che esista ancora un punto di ripristino recente: è proprio quello che si perde.",
                              "Freeing space on the drive solves it. Then check that a recent restore point still exists: that's exactly what gets lost."),
                        "spazio.pulizia", 1),

                    new VoceErrore(
                        "whea-corretto",
                        new[] { "whea", "whea logger" }, new[] { 17, 19, 47 },
                        Loc.T("L'hardware ha segnalato un errore che ha corretto da solo",
                              "The hardware reported an error it corrected by itself"),
                        Loc.T("Un componente del computer (memoria, processore, una scheda collegata) ha sbagliato qualcosa e si è accorto da solo dell'errore, correggendolo.",
                              "A component of the computer (memory, processor, a connected card) got something wrong and noticed the error itself, correcting it."),
                        Loc.T("Questi errori corretti capitano anche su computer perfettamente sani, ogni tanto. Diventano un segnale quando aumentano di numero o si concentrano in poco tempo.",
                              "These corrected errors happen on perfectly healthy computers too, every now and then. They become a signal when they grow in number or gather in a short time."),
                        DaGuardare,
                        Loc.T("Uno ogni tanto non vuol dire niente. Se si ripetono spesso, i primi sospettati sono la memoria e le schede aggiunte: è un controllo da fare con calma, non un'emergenza.",
                              "One every now and then means nothing. If they repeat often, the first suspects are the memory and the added cards: it's a check to be done calmly, not an emergency."),
                        "", 1),

                    new VoceErrore(
                        "whea-grave",
                        new[] { "whea", "whea logger", "machine check" }, new[] { 18, 20 },
                        Loc.T("L'hardware ha segnalato un errore che non ha potuto correggere",
                              "The hardware reported an error it couldn't correct"),
                        Loc.T("Un errore dell'hardware a cui il computer non è riuscito a rimediare. È il tipo di errore che di solito porta con sé una schermata blu.",
                              "A hardware error the computer couldn't put right. It's the kind of error that usually brings a blue screen with it."),
                        Loc.T("Questo non è un capriccio del software: è un componente che ha sbagliato davvero. Memoria, processore, alimentazione, o una scheda che perde il collegamento.",
                              "This isn't a whim of the software: it's a part that really did get something wrong. Memory, processor, power supply, or a card losing its connection."),
                        Serio,
                        Loc.T("Questo va fatto vedere a un tecnico. Prima però: backup dei dati. Se il computer è stato aperto o spostato di recente, controlla che memoria e schede siano ben inserite.",
                              "This one needs a technician. First, though: back up the data. If the computer has been opened or moved recently, check that memory and cards are properly seated."),
                        "", 1),

                    new VoceErrore(
                        "kernel-power-41",
                        new[] { "kernel power", "kernelpower" }, new[] { 41 },
                        Loc.T("Il computer si è spento senza chiudere Windows",
                              "The computer turned off without closing Windows"),
                        Loc.T("Windows non ha fatto in tempo a spegnersi come si deve: l'alimentazione si è interrotta di colpo.",
                              "Windows didn't have time to shut down properly: the power was cut suddenly."),
                        Loc.T("Le cause sono quattro, in ordine: è saltata la corrente o è stato tenuto premuto il tasto di accensione; il computer si è bloccato ed è stato spento a mano; l'alimentatore non ce la fa sotto sforzo; il computer si è spento da solo per troppo calore.",
                              "The causes are four, in order: the power went off or the power button was held down; the computer froze and was turned off by hand; the power supply can't keep up under strain; the computer shut itself off from too much heat."),
                        Serio,
                        Loc.T("Se sei stato tu o è andata via la luce, niente. Se invece si spegne da solo, le cose da controllare sono due: le temperature sotto sforzo e l'alimentatore. Un computer che si spegne da solo quasi mai è un problema di software.",
                              "If it was you or the power went off, nothing. If instead it shuts off on its own, there are two things to look at: the temperatures under strain and the power supply. A computer that shuts itself off is hardly ever a software problem."),
                        "", 1),

                    new VoceErrore(
                        "eventlog-6008",
                        new[] { "eventlog", "registro eventi" }, new[] { 6008 },
                        Loc.T("Windows si è accorto di non essere stato chiuso bene",
                              "Windows noticed it hadn't been closed properly"),
                        Loc.T("All'accensione successiva Windows ha visto che l'ultima volta non era stato spento correttamente.",
                              "At the next startup Windows saw that last time it hadn't been shut down correctly."),
                        Loc.T("È lo stesso fatto dello spegnimento improvviso, visto dall'altra parte: è il computer che se ne accorge dopo, non un secondo problema.",
                              "It's the same fact as the sudden shutdown, seen from the other side: it's the computer noticing afterwards, not a second problem."),
                        DaGuardare,
                        Loc.T("Come per lo spegnimento improvviso: conta solo se nessuno ha spento il computer a mano.",
                              "Same as for the sudden shutdown: it only matters if nobody turned the computer off by hand."),
                        "", 1),

                    new VoceErrore(
                        "schermata-blu",
                        new[] { "bugcheck", "savedump", "wer systemerror" }, new int[0],
                        Loc.T("Windows si è arrestato: schermata blu",
                              "Windows stopped: blue screen"),
                        Loc.T("Il sistema ha incontrato un problema che non poteva ignorare e si è fermato di colpo, salvando un rapporto tecnico.",
                              "The system ran into a problem it couldn't ignore and stopped dead, saving a technical report."),
                        Loc.T("Nella grande maggioranza dei casi la colpa è di un driver (il software che comanda l'hardware) oppure di una memoria che sbaglia. Quasi mai di un programma normale: quelli, al massimo, si chiudono da soli.",
                              "In the great majority of cases the fault lies with a driver (the software that commands the hardware) or with memory making mistakes. Hardly ever with a normal program: those, at most, close on their own."),
                        Serio,
                        Loc.T("Una volta sola può capitare. Se si ripete, la cosa più utile è ricordare cosa si stava facendo, e guardare se è stato installato un driver o una periferica nuova poco prima. Il codice del blocco, scritto nel rapporto, dice a un tecnico dove guardare.",
                              "Once only can happen. If it repeats, the most useful thing is to remember what you were doing, and to look at whether a new driver or device was installed shortly before. The stop code, written in the report, tells a technician where to look."),
                        "dispositivi.apri", 1),

                    new VoceErrore(
                        "volmgr-162",
                        new[] { "volmgr" }, new[] { 161, 162 },
                        Loc.T("Windows non ha potuto salvare il rapporto dell'arresto",
                              "Windows couldn't save the report of the stop"),
                        Loc.T("Dopo una schermata blu Windows prova a scrivere un rapporto tecnico su disco, e questa volta non c'è riuscito.",
                              "After a blue screen Windows tries to write a technical report to the drive, and this time it didn't manage it."),
                        Loc.T("Servono spazio e un file di paging (memoria virtuale) abbastanza grande: se non ci sono, il rapporto non si salva. È un effetto collaterale, non la causa del blocco.",
                              "It needs space and a big enough paging file (virtual memory): if they aren't there, the report isn't saved. It's a side effect, not the cause of the stop."),
                        DaGuardare,
                        Loc.T("Non è questo il problema: il problema è l'arresto che c'è stato prima. Se però capita di continuo, liberare spazio sul disco di sistema lo risolve.",
                              "This isn't the problem: the problem is the stop that came before. If it does happen continually, though, freeing space on the system drive solves it."),
                        "", 1),

                    new VoceErrore(
                        "user-profile",
                        new[] { "user profile", "profilo utente" }, new int[0],
                        Loc.T("Windows ha avuto un problema col profilo utente",
                              "Windows had a problem with the user profile"),
                        Loc.T("Il profilo è la cartella con impostazioni, documenti e desktop di chi entra. Windows non l'ha caricata o salvata come doveva.",
                              "The profile is the folder with the settings, documents and desktop of whoever signs in. Windows didn't load or save it as it should have."),
                        Loc.T("Capita quando il profilo sta su una cartella di rete che non risponde, o dopo uno spegnimento brusco mentre l'utente era ancora dentro.",
                              "It happens when the profile sits on a network folder that doesn't answer, or after an abrupt shutdown while the user was still signed in."),
                        DaGuardare,
                        Loc.T("Se all'accesso ritrovi documenti e impostazioni, è rientrato da solo. Se invece compare un desktop vuoto e nuovo, non metterti a lavorare lì: sei entrato con un profilo temporaneo, e quello che ci scrivi va perso al riavvio.",
                              "If you have signed in and you find your things, it came back on its own. If instead you find an empty new desktop, don't start working there: you have signed in with a temporary profile, and anything you save there is lost at the restart."),
                        "", 1),

                    new VoceErrore(
                        "driver-non-caricato",
                        new[] { "userpnp", "kernel pnp", "driverframework" }, new int[0],
                        Loc.T("Un driver non si è caricato",
                              "A driver didn't load"),
                        Loc.T("Il software che comanda una periferica non è partito.",
                              "The software that commands a device didn't start."),
                        Loc.T("Di solito riguarda periferiche staccate, o driver rimasti installati per dispositivi che non ci sono più. A volte è una periferica scollegata prima che Windows finisse di installarla.",
                              "Usually it concerns unplugged devices, or drivers left installed for devices that are no longer there. Sometimes it's a device unplugged before Windows finished installing it."),
                        DaGuardare,
                        Loc.T("Se tutto quello che serve funziona, non c'è niente da fare. Se una periferica precisa non va, riparti da lì: scollegala, ricollegala e, se serve, reinstalla il driver.",
                              "If everything that's needed works, nothing needs doing. If one particular device doesn't work, start from there: unplug it, plug it back in, and if necessary reinstall its driver."),
                        "dispositivi.apri", 1)
                };
            }
        }

        /// <summary>
        /// Finds the catalogue entry for a logged event, or null. The source is reduced by
        /// Semplifica, so "Microsoft-Windows-DistributedCOM" becomes " microsoft windows
        /// distributedcom ". Each entry is then asked through Copre whether it covers that text and
        /// code. This loop only ranks the answers and does not inspect sources or codes itself.
        /// </summary>
        public static VoceErrore Per(string sorgente, int codice)
        {
            // Semplifica reads sorgente.Length, so a null source would throw there. This check
            // returns null first, and it also spares blank sources a full rebuild of the
            // catalogue.
            if (string.IsNullOrWhiteSpace(sorgente)) return null;

            // The source is reduced once here rather than once per entry, because every Copre call
            // receives the same simplified text.
            string s = Semplifica(sorgente);
            // Holds the first accepted entry whose code list is empty. It is kept aside so that an
            // entry with codes further down the list can still take precedence.
            VoceErrore generica = null;

            foreach (VoceErrore v in Voci)
            {
                // Entries that Copre rejects are skipped. What counts as a match is decided
                // entirely inside Copre.
                if (!v.Copre(s, codice)) continue;

                // una voce con codici precisi batte quella senza
                if (v.Codici.Length > 0) return v;
                // Only the first codeless match is remembered. Among several generic entries
                // accepting the same source, listing order decides.
                if (generica == null) generica = v;
            }

            // Null when no entry accepted the source and code. Otherwise it is the first generic
            // entry, reached only because no coded entry accepted.
            return generica;
        }

        /// <summary>
        /// Decides whether a user's phrase asks about a Windows error, and if so which entry and
        /// code it refers to. It returns null when the phrase is a check/repair order or carries no
        /// error signal. Otherwise it returns a DomandaSuUnErrore whose Voce is null when no single
        /// entry fits, and whose Codice is 0 when no code was read. fraseGrezza is used only for
        /// reading the code; all source and signal matching uses fraseNormalizzata.
        /// </summary>
        public static DomandaSuUnErrore Riconosci(string fraseNormalizzata, string fraseGrezza = null)
        {
            // A blank phrase gives null, the same as "not an error question", and no word list or
            // catalogue is read.
            if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return null;

            // Padding with one space on each side bounds the first and last words like every other
            // word. This lets each Contains check below use " word " and match whole words or
            // phrases only. For example, " dcom " is not found inside " dcomlaunch ".
            string f = " " + fraseNormalizzata + " ";

            // un ordine di controllo o di riparazione non e' una domanda su un errore
            foreach (string c in OrdiniDiControllo)
                if (f.Contains(" " + c + " ", StringComparison.Ordinal)) return null;

            // errori e basta: senza un segnale, lasciamo lavorare altri moduli
            bool parlaDiErrori = false;
            // One whole-word signal is enough, even a short one like "id" or "log". Multi-word
            // signals such as "event id" or "registro eventi" match as phrases. The loop stops at
            // the first hit.
            foreach (string s in SegnaliDiErrore)
                if (f.Contains(" " + s + " ", StringComparison.Ordinal)) { parlaDiErrori = true; break; }
            // Without a signal the method gives up, even if the phrase names a catalogue source.
            // "dcom" alone is not taken as a question here.
            if (!parlaDiErrori) return null;

            // il codice puo' essere detto a voce ("errore 10016") o scritto ("10016")
            int codice = CodiceDopoUnSegnale(string.IsNullOrWhiteSpace(fraseGrezza) ? fraseNormalizzata : PerLeCifre(fraseGrezza));

            // True when the phrase names the Event Viewer, the event log, or the "microsoft
            // windows" prefix that event sources carry. It matters only at the very end, when
            // neither an entry nor a code was found.
            bool c_visualizzatore = f.Contains(" microsoft windows ", StringComparison.Ordinal) || f.Contains(" registro eventi ", StringComparison.Ordinal) || f.Contains(" visualizzatore eventi ", StringComparison.Ordinal);

            // conta la sorgente, non il codice: un codice da solo e' troppo ambiguo
            VoceErrore trovata = null;
            // Length of the longest source matched so far. A longer source is more specific, so
            // "whea logger" (11 characters) beats "whea" (4). For "errore whea logger 17",
            // whea-corretto is met with migliore 4 and then 11. whea-grave is skipped because its
            // codes are 18 and 20.
            int migliore = 0;
            foreach (VoceErrore v in Voci)
            {
                // senza un codice, una voce con codici precisi non vale
                if (codice <= 0 && v.Codici.Length > 0) continue;
                // With a code in hand, a coded entry must list that code. A codeless entry stays
                // in play for any code. So "errore schannel 36887" reaches the schannel entry with
                // Codice 36887. "errore dcom 10016" reaches dcom-10016 because its 4-character
                // "dcom" is met before dcom-generico's equal-length one.
                if (codice > 0 && v.Codici.Length > 0 && !Contiene(v.Codici, codice)) continue;

                foreach (string s in v.Sorgenti)
                {
                    // Strict greater-than means a source of equal length found later does not
                    // replace the current choice. That keeps the earlier entry in listing order.
                    if (f.Contains(" " + s + " ", StringComparison.Ordinal) && s.Length > migliore)
                    {
                        trovata = v;
                        migliore = s.Length;
                    }
                }
            }

            // A source match always wins over the code-only lookup below. The returned Codice is
            // whatever was read, possibly 0.
            if (trovata != null)
                return new DomandaSuUnErrore { Voce = trovata, Codice = codice };

            // senza codice, ma con una sola voce che combacia, si risponde lo stesso
            if (codice <= 0)
            {
                // Reached only when no code was read and no codeless entry matched. Now coded
                // entries count too, because naming their source is still informative. "errore
                // kernel power" finds only kernel-power-41 and answers with it and Codice 0.
                // "errori del disco" finds both disco-7 and disco-157.
                var uniche = new System.Collections.Generic.List<VoceErrore>();
                foreach (VoceErrore v in Voci)
                    foreach (string s in v.Sorgenti)
                        if (f.Contains(" " + s + " ", StringComparison.Ordinal))
                        {
                            if (!uniche.Contains(v)) uniche.Add(v);
                            // One matching source is enough to add an entry. The break moves on to
                            // the next entry, so an entry with several matching sources is not
                            // examined again.
                            break;
                        }

                // Exactly one entry named by its source: answer with it even though the phrase had
                // no code.
                if (uniche.Count == 1)
                    return new DomandaSuUnErrore { Voce = uniche[0], Codice = 0 };

                // Several entries share the named source, as with "disk", "disco" or "service
                // control manager". The answer confirms it is an error question but leaves Voce
                // null rather than guess.
                if (uniche.Count > 1)
                    return new DomandaSuUnErrore { Voce = null, Codice = 0 };
            }

            // No code and no source matched. An Event Viewer or event-log mention still yields a
            // generic error question with null Voce. Anything else returns null, like a phrase
            // with no signal.
            if (codice <= 0)
            {
                // se ha nominato il Visualizzatore eventi, la domanda e' sugli errori anche senza una voce precisa
                return c_visualizzatore ? new DomandaSuUnErrore { Voce = null, Codice = 0 } : null;
            }

            // il codice da solo: lo leggiamo solo se appartiene a una sola voce
            var daCodice = new System.Collections.Generic.List<VoceErrore>();
            // Code read but no source matched, so the code alone decides, and only if exactly one
            // entry lists it. In the catalogue as listed, each code appears in one entry. So
            // "errore 7031" returns scm-7031-7034 and "errore 41" returns kernel-power-41.
            foreach (VoceErrore v in Voci)
                if (Contiene(v.Codici, codice)) daCodice.Add(v);

            // Contiene is false for an empty list, so entries without codes never enter daCodice.
            if (daCodice.Count == 1)
                return new DomandaSuUnErrore { Voce = daCodice[0], Codice = codice };

            // The code belongs to no entry, for example "errore 9999". The answer keeps the code
            // with Voce null instead of returning null, since the phrase did carry an error
            // signal.
            return new DomandaSuUnErrore { Voce = null, Codice = codice };
        }

        /// <summary>
        /// Linear membership test on an entry's code list. The lists hold at most three codes, and
        /// an empty list always gives false.
        /// </summary>
        private static bool Contiene(int[] codici, int codice)
        {
            foreach (int c in codici) if (c == codice) return true;
            return false;
        }

        // tiene solo cifre e lettere (anche quelle accentate), e le une con uno spazio: "errore: 10016" diventa "errore 10016".
        private static string PerLeCifre(string frase)
        {
            // Null or empty input gives an empty string. CodiceDopoUnSegnale then finds no words
            // to read and returns 0.
            if (string.IsNullOrEmpty(frase)) return "";
            // Capacity equals the input length because each input character adds at most one
            // character to the output.
            var sb = new System.Text.StringBuilder(frase.Length);
            // Lowercased with the invariant culture so that "Errore" or "ID" compare equal to the
            // lowercase ParoleDelCodice under ordinal comparison.
            string piccolo = frase.ToLowerInvariant();
            for (int i = 0; i < piccolo.Length; i++)
            {
                char c = piccolo[i];
                // Letters and digits are kept. Any run of other characters becomes one space, and
                // none is added at the start. For example, "ID evento: 10016!" builds "id evento
                // 10016 ".
                if (char.IsLetterOrDigit(c)) sb.Append(c);
                else if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
            }
            // Trim drops the trailing space, giving "id evento 10016". Unlike Semplifica, no
            // padding is added, because the result is only split into words.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Words that may stand one or two places before a code. They are compared ordinally
        /// against lowercased words, so they must stay lowercase. "event" and "id" make "event id
        /// 41" work: at "41", the word just before it is "id".
        /// </summary>
        private static readonly string[] ParoleDelCodice = new[] { "errore", "errori", "codice", "evento", "eventi", "id", "event" };

        // "errore 10016" o "codice errore 1000"; 0 se non ce ne sono.
        private static int CodiceDopoUnSegnale(string frase)
        {
            // Splits on single spaces. Empty strings from doubled spaces are dropped by the length
            // check below. Words are scanned left to right, so the first qualifying number wins:
            // "errore 10016 e errore 7031" gives 10016.
            string[] parole = frase.Split(' ');
            for (int i = 0; i < parole.Length; i++)
            {
                string p = parole[i];
                // Only 1 to 5 characters are considered. The value therefore stays below 100000
                // and the int parse cannot overflow. A six-digit run is ignored even after a
                // signal.
                if (p.Length < 1 || p.Length > 5) continue;

                bool solo = true;
                foreach (char c in p) if (!char.IsDigit(c)) { solo = false; break; }
                // Any word with a letter, such as "kb12345" or "0x1a", is not a code.
                if (!solo) continue;

                // un segnale, se c'e', sta subito prima o due parole prima
                for (int indietro = 1; indietro <= 2; indietro++)
                {
                    // Looks one word back, then two, so "errore 10016" and "errore del 10016" both
                    // read 10016. "codice errore 1000" already matches on "errore" one word back.
                    int j = i - indietro;
                    // A number at the start of the phrase has no word before it. Only the signals
                    // that exist in range are checked.
                    if (j < 0) continue;

                    string quello = parole[j];

                    foreach (string segnale in ParoleDelCodice)
                    {
                        if (!string.Equals(quello, segnale, StringComparison.Ordinal)) continue;

                        int numero;
                        // Zero is rejected, so "errore 0" keeps scanning later words. Leading
                        // zeros parse away, so "errore 041" gives 41.
                        if (int.TryParse(p, out numero) && numero > 0) return numero;
                    }
                }
            }
            // 0 means no code was found. Riconosci treats any value of 0 or less as absent.
            return 0;
        }

        /// <summary>
        /// Italian and English verbs that make the phrase a request to check, scan or repair rather
        /// than a question. Any one of them as a whole word makes Riconosci return null before
        /// signals are examined, so "controlla errori disco" gives null. The noun "controllo" is
        /// not listed, so it does not count.
        /// </summary>
        private static readonly string[] OrdiniDiControllo = new[]
        {
            "controlla", "controllare", "controllami", "verifica", "verificare", "verificami",
            "ripara", "riparare", "riparami", "scansiona", "scansionare", "analizza", "analizzare",
            "check", "scan", "repair"
        };

        /// <summary>
        /// At least one of these must appear, as a whole word or phrase, for Riconosci to go on.
        /// "registro eventi" and "visualizzatore eventi" also feed the Event Viewer flag.
        /// </summary>
        private static readonly string[] SegnaliDiErrore = new[]
        {
            "errore", "errori", "evento", "eventi", "codice", "log errori", "registro eventi",
            "visualizzatore eventi", "event id", "log", "id"
        };

        // minuscolo, solo lettere e cifre, con spazi ai lati cosi' i confronti non si perdono
        private static string Semplifica(string sorgente)
        {
            // Same reduction as PerLeCifre: lowercase, letters and digits kept, runs of anything
            // else collapsed to one space. For example, "Service Control Manager" becomes "service
            // control manager".
            var sb = new StringBuilder(sorgente.Length);
            string piccolo = sorgente.ToLowerInvariant();
            for (int i = 0; i < piccolo.Length; i++)
            {
                char c = piccolo[i];
                if (char.IsLetterOrDigit(c)) sb.Append(c);
                else if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
            }
            // The result is padded with one space on each side, so the first and last words are
            // space-bounded like the others. A source with no letters or digits, such as "---",
            // comes out as two spaces.
            return " " + sb.ToString().Trim() + " ";
        }

        /// <summary>
        /// Turns a severity constant into a one-sentence explanation via Loc.T. The comparisons are
        /// ordinal and case-sensitive.
        /// </summary>
        public static string GravitaInParole(string gravita)
        {
            // Normale: the error also occurs on healthy machines.
            if (gravita == Normale) return Loc.T("Nella norma: succede anche su computer perfettamente sani.", "Normal: it happens on perfectly healthy computers too.");
            // Serio: the error needs a real look.
            if (gravita == Serio) return Loc.T("Da controllare: questo va guardato sul serio.", "Needs checking: this one is to be taken seriously.");
            // Reached by DaGuardare and by any other value, including null, an empty string or
            // "SERIO" in another case. Every unrecognised severity therefore reads as "what counts
            // is whether it repeats".
            return Loc.T("Da solo non vuol dire niente: conta se si ripete.", "On its own it means nothing: what counts is whether it repeats.");
        }
    }
}
