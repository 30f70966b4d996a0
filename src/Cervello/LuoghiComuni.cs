/*
 * Holds a fixed table of everyday computer topics and finds which one a user's sentence is about.
 * Each topic has an identifier, a list of trigger phrases and one or more answer paragraphs, each
 * given in Italian and English through Loc.T. Riconosci walks the table in its written order and
 * returns the first entry with a phrase found inside the already normalized sentence, or null when
 * none matches. The table is an expression-bodied property, so every read builds a new array and
 * calls Loc.T again. The texts therefore reflect whatever Loc returns at the moment of the read.
 */
using BraleTra.Helpers;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Cervello;

/// <summary>
/// Il punto di vista dell'esperienza pratica, sulle poche cose su cui un
/// consiglio sbagliato costa caro.
/// </summary>
internal static class LuoghiComuni
{
    // Le stesse date del motore e della finestra, da lì.
    private static string FineEsuIt => DottoreSicurezzaWindows.FineEsuWindows10.ToString(Loc.FormatoData("d MMMM yyyy"), Loc.CulturaDelleDate);
    /// <summary>
    /// Both date strings format the same DottoreSicurezzaWindows.FineEsuWindows10 value with
    /// Loc.CulturaDelleDate. They differ only in the pattern handed to Loc.FormatoData: day before
    /// month for the Italian text, and month before day with a comma for the English one. In .NET
    /// patterns MMMM is the full month name, d the day without a leading zero and yyyy the
    /// four-digit year. Being properties, they are recomputed on each read. The windows-11 entry
    /// passes both as arguments, so both are formatted every time that entry is built.
    /// </summary>
    private static string FineEsuEn => DottoreSicurezzaWindows.FineEsuWindows10.ToString(Loc.FormatoData("MMMM d, yyyy"), Loc.CulturaDelleDate);

    /// <summary>
    /// Each entry is built as new(identifier, trigger phrases, answer paragraphs). The phrases are
    /// lowercase, without accents, and have a space where an apostrophe would be ("l ho gia fatto",
    /// "come entro nell uefi"), because Riconosci compares them ordinally: a sentence still
    /// carrying capitals or accented letters would not match them. A few phrases are English, so
    /// English input can match too. Where both texts contain {0}, the value passed after them (75,
    /// 20 or the formatted end date) is meant for that slot, so changing it there changes both
    /// languages. Entry order is matching priority.
    /// </summary>
    public static VocePaura[] Voci =>
    [
        new("superfetch",
            [
                "disattivare superfetch", "disattivare sysmain",
                "spegnere superfetch", "superfetch va disattivato",
                "conviene disattivare superfetch",
                "ho letto che bisogna disattivare superfetch",
                "togliere superfetch",
            ],
            Loc.T("Disattivarlo non serve a niente su un disco a stato solido, e su un disco meccanico fa più male che bene: SysMain (il vecchio Superfetch) tiene pronti in memoria i programmi che apri più spesso, così partono prima.",
                  "Turning it off is of no use at all on a solid state drive, and on a mechanical drive it does more harm than good: SysMain (the old Superfetch) keeps the programs you open most often ready in memory, so they start sooner."),
            Loc.T("Da dove viene quel consiglio: su qualche computer con disco meccanico e poca memoria faceva lavorare il disco al 100% per minuti interi, e disattivarlo era davvero la soluzione. Su un computer con SSD quel problema non esiste più.",
                  "Where that advice comes from: on some computers with a mechanical drive and little memory it made the drive work at 100% for minutes on end, and turning it off really was the fix. On a computer with an SSD that problem no longer exists."),
            Loc.T("Se il disco lavora al 100% a computer fermo, per sapere quale programma lo sta usando chiedi \"cosa sta usando il disco?\".",
                  "If the drive works at 100% with the computer idle, ask \"what is using my disk?\" to find out which program it is.")),

        new("servizi",
            [
                "ho disabilitato dei servizi", "ho disattivato dei servizi",
                "ho disabilitato i servizi", "ho disattivato i servizi",
                "ho fatto bene a disattivare", "ho fatto bene a disabilitare",
                "conviene disattivare i servizi", "conviene disabilitare i servizi",
                "serve disattivare i servizi", "quali servizi posso disattivare",
                "quali servizi si possono disattivare",
                "e giusto disattivare i servizi", "meglio disattivare i servizi",
            ],
            Loc.T("Dipende da quali, e quasi sempre si guadagna poco: su Windows di adesso la maggior parte dei servizi parte solo quando serve, e a computer fermo non consuma niente. Quel consiglio gira da vent'anni, e vent'anni fa era vero.",
                  "It depends which ones, and there's almost always little to gain: on today's Windows most services start only when they're needed, and with the computer idle they use nothing. That advice has been going around for twenty years, and twenty years ago it was true."),
            Loc.T("Quello che si rompe non è ovvio, perché i servizi dipendono l'uno dall'altro. I problemi classici sono tre: gli aggiornamenti che non arrivano più, l'audio che sparisce e le stampanti che non si trovano. Se dopo averli spenti qualcosa non va più, comincia da lì.",
                  "What breaks isn't obvious, because the services depend on each other. The classic problems are three: updates that stop arriving, sound that disappears and printers that can't be found. If something stops working after turning them off, start there."),
            Loc.T("Si torna indietro, e senza reinstallare niente: tasto Windows + R, poi services.msc. Il servizio si rimette su Automatico, o su Manuale, che vuol dire che parte solo quando qualcuno glielo chiede.",
                  "You can go back, and without reinstalling anything: Windows key + R, then services.msc. The service is set back to Automatic, or to Manual, which means it starts only when somebody asks it to."),
            Loc.T("Sull'accensione quello che si sente davvero sono i programmi che partono con Windows, non i servizi. Quelli li so guardare e li so alleggerire, e si rimettono con un clic.",
                  "On startup what you really feel is the programs that start with Windows, not the services. Those I can look at and lighten, and they go back with one click.")),

        new("swap",
            [
                "quanto swap devo mettere", "quanta memoria virtuale devo mettere",
                "file di paging", "file di scambio",
                "devo disattivare il file di paging",
                "conviene disattivare la memoria virtuale", "quanto file di paging",
            ],
            Loc.T("Lasciala gestire a Windows: è il consiglio noioso ed è quello giusto. La memoria virtuale (il file di paging) serve quando la memoria vera finisce, e Windows la dimensiona da solo meglio di quanto si riesca a fare a mano.",
                  "Let Windows handle it: it's the boring advice and it's the right one. The virtual memory (the paging file) is there for when the real memory runs out, and Windows sizes it on its own better than anyone manages by hand."),
            Loc.T("Disattivarla è la cosa da non fare: quando la memoria si riempie, i programmi non rallentano, si chiudono da soli, e quello che non hai salvato se ne va.",
                  "Turning it off is the thing not to do: when the memory fills up, the programs don't slow down, they close on their own, and whatever you hadn't saved is gone."),
            Loc.T("Se ci stai pensando è perché il computer rallenta molto quando apri tante cose: quello è un problema di memoria vera, e la soluzione è aggiungere memoria o chiudere qualcosa, non spostare il file di paging. Per vedere chi la usa adesso, chiedi \"cosa sta usando la memoria?\".",
                  "If you're thinking about it, it's because the computer slows to a crawl when you open a lot of things: that's a real memory problem, and the fix is to add memory or close something, not to move the paging file. To see what's using it right now, ask \"what is using my memory?\".")),

        new("bios",
            [
                "come entro nel bios", "come si entra nel bios", "entrare nel bios",
                "aprire il bios", "come accedo al bios",
                "come entro nell uefi",
            ],
            Loc.T("Nel BIOS non ti ci accompagno (è fuori da Windows e da lì non posso vedere né fare niente), ma ci si arriva così. Il tasto cambia da marca a marca, e indovinarlo è il modo di perdere mezz'ora.",
                  "I can't come with you into the BIOS (it's outside Windows and from there I can neither see nor do anything), but I can tell you how to get there. The key changes from make to make, and guessing it is how you lose half an hour."),
            Loc.T("La via sicura, che non dipende dalla marca: Impostazioni → Sistema → Ripristino → Avvio avanzato → Riavvia ora. Al riavvio scegli Risoluzione dei problemi → Opzioni avanzate → Impostazioni firmware UEFI. Ci arrivi senza dover azzeccare nessun tasto al volo.",
                  "The reliable way, which doesn't depend on the brand: Settings > System > Recovery > Advanced startup > Restart now. At the restart choose Troubleshoot > Advanced options > UEFI Firmware Settings. You get there without having to hit any key at the right moment."),
            Loc.T("Se preferisci il tasto: si preme subito dopo l'accensione, ripetutamente. Sui portatili è quasi sempre F2 o CANC, su alcuni F10 o F12, ma la marca decide, e sul tuo modello lo trovi scritto nel manuale.",
                  "If you prefer the key: it's pressed immediately after turning it on, repeatedly. On laptops it's almost always F2 or DEL, on some F10 or F12, but it depends on the brand, and for your model you find it written in the manual."),
            Loc.T("Nel BIOS si cambia poco, e sapendo cosa: da lì si può rendere un computer non avviabile in due clic.",
                  "In the BIOS, change little and only what you understand: from there a computer can be made unbootable in two clicks.")),

        new("piu-ram-piu-veloce",
            [
                "se metto piu ram va piu veloce",
                "conviene aggiungere ram", "mi conviene mettere piu ram",
                "aggiungere memoria serve", "con piu ram va meglio",
                "ho comprato della ram", "ho preso della ram",
            ],
            Loc.T("Dipende, e si può sapere invece di tirare a indovinare: la memoria in più serve solo se quella che hai si riempie davvero. Se non si riempie, aggiungerla non cambia niente: è il componente su cui si spendono più soldi a vuoto.",
                  "It depends, and it can be known instead of guessed: extra memory helps only if the memory you have really does fill up. If it doesn't fill up, adding it changes nothing: it's the part most money is wasted on."),
            Loc.T("Il modo di saperlo: guardare quanta memoria è occupata mentre stai lavorando normalmente, con i tuoi programmi aperti. Se sta stabilmente sopra il {0}%, la memoria in più si sente subito. Se sta al 50%, no.",
                  "The way to know: look at how much memory is in use while you're working normally, with your programs open. If it stays steadily above {0}%, the extra memory shows right away. If it sits at 50%, it doesn't.", 75d),
            Loc.T("Per misurarlo adesso, chiedi \"cosa sta usando la memoria?\": esce quanta ne è occupata e chi la usa.",
                  "To measure it now, ask \"what is using my memory?\": you get how much is in use and what is using it.")),

        new("ho-gia-provato",
            [
                "ho gia pulito", "ho gia fatto", "ho gia provato",
                "l ho gia fatto", "ho fatto tutto quello che mi hai detto",
                "ho fatto quello che mi hai detto", "ho gia riavviato",
                "ho provato a riavviare niente", "ho gia reinstallato",
                "e uguale", "non e cambiato niente", "non cambia niente",
                "va ancora piano", "va ancora lento", "non e servito a niente",
            ],
            Loc.T("Allora la causa è un'altra: se la pulizia o il riavvio non hanno cambiato niente, il collo di bottiglia non era lì, e provare ancora a caso non serve.",
                  "Then the cause is something else: if the cleanup or the restart changed nothing, the bottleneck wasn't there, and more random attempts won't help."),
            Loc.T("Adesso serve guardare il computer proprio mentre va piano. Scrivi \"guarda adesso\": controllo processore, memoria e disco per un minuto e dico quale programma li occupa, col numero.",
                  "Now the computer needs watching right while it's slow. Write \"check right now\": I watch processor, memory and drive for a minute and say which program is taking them over, with the number."),
            Loc.T("Se riesci, mentre guardo rifai la cosa che lo rallenta: apri quel programma, carica quel file. Vederlo succedere vale dieci diagnosi fatte a freddo.",
                  "If you can, while I watch do the thing that slows it down again: open that program, load that file. Seeing it happen is worth ten diagnoses made cold."),
            Loc.T("Se sai da quando è cominciato, chiedi \"cosa è cambiato?\": il diario mostra programmi comparsi, aggiornamenti e spazio che cala.",
                  "If you know when it started, ask \"what changed?\": the history shows programs that appeared, updates and space going down.")),

        new("ssd-nuovo",
            [
                "ho comprato un ssd", "ho preso un ssd",
                "ho comprato un disco nuovo", "ho preso un disco a stato solido",
                "devo montare un ssd",
            ],
            Loc.T("Ottima spesa: fra tutte le cose che si possono cambiare su un computer, il disco a stato solido è quella che si sente di più. Adesso ci sono due possibilità, e non sono uguali.",
                  "A good buy: of all the things that can be changed on a computer, the solid state drive is the one you feel most. Now there are two options, and they aren't the same."),
            Loc.T("Clonare il disco: si copia tutto il disco vecchio sul nuovo, e riparti esattamente com'eri: programmi, impostazioni, file. È la soluzione comoda, e la fanno i programmi che arrivano col disco (o quelli di Macrium e Acronis). Ti porti dietro anche il disordine di anni, però.",
                  "Cloning the drive: the whole old drive is copied onto the new one, and you start again exactly as you were: programs, settings, files. It's the convenient option, and the programs that come with the drive do it (or those from Macrium and Acronis). You carry years of clutter along with you, though."),
            Loc.T("Installare Windows da zero sul disco nuovo: parti pulito e va anche meglio, ma devi rimettere i programmi a mano e recuperare i tuoi file dalla copia. Serve una chiavetta con Windows, e serve sapere le password dei programmi che usi.",
                  "Installing Windows from scratch on the new drive: you start clean and it works even better, but you have to put the programs back by hand and get your files back from the copy. You need a USB drive with Windows, and you need to know the passwords of the programs you use."),
            Loc.T("In tutti e due i casi, prima di toccare qualsiasi cosa: copia dei tuoi file su un disco esterno, e controllata aprendo qualche file dalla copia. È l'unico passo che non si salta.",
                  "In both cases, before touching anything: a copy of your files on an external drive, checked by opening a few files from the copy. It's the one step that's never skipped.")),

        new("riparare-o-cambiare",
            [
                "vale la pena aggiustarlo", "vale la pena ripararlo",
                "conviene ripararlo", "conviene aggiustarlo",
                "meglio comprarne uno nuovo", "ne compro uno nuovo",
                "conviene cambiarlo", "e ora di cambiarlo",
                "il pc e da buttare", "il computer e da buttare",
                "questo pc e da buttare", "questo computer e da buttare",
                "e da buttare questo pc", "e da buttare questo computer",
                "e da buttare il pc", "e da buttare il computer",
                "quanto puo durare ancora questo computer",
                "quanto durera ancora questo computer", "quanti anni puo durare ancora",
            ],
            Loc.T("Non c'è una risposta valida per tutti, ma ci sono quattro numeri che la decidono, e sono tutti misurabili su questo computer: che tipo di disco ha, quanta memoria ha, quanti anni ha il processore, e se il disco dà già segnali di guasto.",
                  "There's no answer that fits everybody, but there are four numbers that decide it, and they're all measurable on this computer: what kind of drive it has, how much memory it has, how old the processor is, and whether the drive is already reporting faults."),
            Loc.T("La regola pratica: se ha ancora un disco meccanico e almeno 8 GB di memoria, con una spesa piccola (un disco a stato solido) torna un computer usabile per altri anni. Se invece il disco dà segnali di guasto o la memoria è 4 GB non espandibili, si buttano via soldi.",
                  "The practical rule: if it still has a mechanical drive and at least 8 GB of memory, for a small outlay (a solid state drive) it goes back to being a computer usable for years more. If instead the drive is reporting faults or the memory is 4 GB and can't be expanded, money is being thrown away."),
            Loc.T("Per vedere quei quattro numeri, chiedi \"com'è fatto questo computer?\" e \"come sta il disco?\": poi decidi con i dati in mano invece che a naso.",
                  "To see those four numbers, ask \"what is this computer made of?\" and \"how is the drive doing?\": then decide with data in hand instead of by feel."),
            Loc.T("Se il computer va piano da mesi, prima di decidere conviene sapere perché. Capita spesso che un computer \"da buttare\" avesse solo il disco pieno e venti programmi all'avvio.",
                  "If the computer has been slow for months, find out why before deciding. It often turns out that a computer \"fit for the trash\" merely had a full drive and twenty programs at startup.")),

        new("windows-11",
            [
                "conviene passare a windows 11", "passare a windows 11",
                "devo aggiornare a windows 11", "conviene windows 11",
                "meglio windows 10 o windows 11", "aggiornare a windows 11",
            ],
            Loc.T("Sì, e non per moda: dal 14 ottobre 2025 Windows 10 non riceve più gli aggiornamenti di sicurezza normali; li riceve ancora, fino al {0}, solo chi aderisce al programma di estensione di Microsoft (ESU). Un computer che resta lì continua a funzionare, ma le falle che si scoprono dopo non vengono più corrette.",
                  "Yes, and not for fashion: since October 14, 2025 Windows 10 no longer gets the regular security updates; only those enrolled in Microsoft's Extended Security Updates (ESU) program still get them, until {0}. A computer that stays there keeps working, but the flaws found after that are no longer fixed.", Loc.T(FineEsuIt, FineEsuEn)),
            Loc.T("Il punto è se il tuo computer può: Windows 11 chiede il TPM 2.0, l'Avvio protetto e un processore abbastanza recente, e molti computer di prima del 2018 non sono compatibili. Lo dice Windows stesso, in Windows Update: se si può fare, l'aggiornamento compare lì.",
                  "The point is whether your computer can: Windows 11 asks for TPM 2.0, Secure Boot and a recent enough processor, and many computers from before 2018 aren't compatible. Windows itself says so, in Windows Update: if it can be done, the upgrade appears there."),
            Loc.T("Se il computer non è compatibile, le possibilità oneste sono due: tenerselo sapendo che è scoperto (e allora almeno un antivirus aggiornato e attenzione a dove si clicca), oppure cambiarlo. I trucchi per installare Windows 11 su hardware non supportato esistono, ma quel computer può restare senza aggiornamenti lo stesso: non è una soluzione, è un rinvio.",
                  "If the computer isn't compatible, the honest options are two: keep it knowing it is exposed (and then at least an updated antivirus and care about where you click), or replace it. The tricks for installing Windows 11 on unsupported hardware exist, but that computer can be left without updates all the same: it isn't a solution, it's a postponement."),
            Loc.T("Prima di aggiornare: una copia dei file su un disco esterno. L'aggiornamento riesce quasi sempre, ed è proprio il \"quasi\" il motivo per cui la copia si fa.",
                  "Before upgrading: a copy of the files on an external drive. The upgrade almost always works, and it's precisely the \"almost\" that the copy is made for.")),

        new("chi-mi-ha-fatto",
            [
                "chi ti ha fatto", "chi ti ha creato", "chi ti ha sviluppato",
                "chi ti ha programmato", "chi ti ha inventato", "chi ti ha costruito",
                "chi ti ha scritto", "chi ti ha realizzato", "chi e il tuo creatore",
                "chi e il tuo autore", "who made you", "who created you",
                "who built you", "who developed you", "who wrote you",
            ],
            Loc.T("Mi ha fatto Mario Rossetti: ha creato BraleTra e ne è il proprietario. Io sono l'assistente di BraleTra: giro qui, sul tuo computer, offline, e rispondo con regole scritte a mano, non con un'intelligenza artificiale.",
                  "Mario Rossetti made me: he created BraleTra and owns it. I'm the BraleTra assistant: I run here, on your computer, offline, and I answer with rules written by hand, not with artificial intelligence."),
            Loc.T("Quindi non invento niente, e quello che mi scrivi non esce da questo computer. Per sapere come ragiono, chiedimi “come funzioni?”.",
                  "So I invent nothing, and what you write to me doesn't leave this computer. To know how I reason, ask me “how do you work?”.")),

        new("come-funziono",
            [
                "usi chatgpt", "sei chatgpt", "usi l intelligenza artificiale",
                "sei fatto con l ia", "come funzioni", "come fai a rispondere",
                "impari da quello che scrivo", "impari da me", "ti alleni sui miei dati",
                "sei un robot", "sei una intelligenza artificiale", "sei un ia",
                "sei un intelligenza artificiale", "sei intelligenza artificiale",
                "che intelligenza artificiale usi", "quale intelligenza artificiale",
                "che ia usi", "quale ia usi", "che ia sei", "usi un ia", "che modello sei", "che modello usi",
                "quale modello sei", "quale modello usi",
                "che modello di ia", "su che modello sei",
                "sei un modello", "chi sei", "chi sei tu", "cosa sei", "cosa sei tu",
                "come ti chiami", "presentati tu", "puoi presentarti",
                "dimmi chi sei", "tu chi sei",
            ],
            Loc.T("Sono l'assistente di BraleTra, un programma italiano per Windows. Giro qui, sul tuo computer, offline: rispondo con regole scritte a mano, non con un'intelligenza artificiale. Quindi non invento niente, e quello che mi scrivi non esce da questo computer.",
                  "I'm the BraleTra assistant, an Italian program for Windows. I run here, on your computer, offline: I answer with rules written by hand, not with artificial intelligence. So I invent nothing, and what you write to me doesn't leave this computer."),
            Loc.T("Dentro non c'è nessun modello di IA: né qui né da scaricare. Quando leggo la tua frase non la mando da nessuna parte e non la passo a nessun servizio esterno: la confronto con le mie tabelle di parole, riconosco di cosa parli e rispondo con quello che ho misurato su questo computer. Se una frase non la capisco te lo dico, invece di inventare una risposta che suona bene.",
                  "Inside there's no AI model: neither here nor to download. When I read your sentence I send it nowhere and I don't pass it to any outside service: I compare it with my tables of words, I recognize what you are talking about and I answer with what I measured on this computer. If I don't understand a sentence I tell you, instead of inventing an answer that sounds good."),
            Loc.T("Non imparo da quello che mi scrivi: nessuna delle mie regole cambia perché tu mi hai detto qualcosa. Le regole le scrive chi fa il programma, e cambiano quando esce una versione nuova. Quello che scrivi qui resta su questo computer.",
                  "I don't learn from what you write to me: none of my rules change because you told me something. The rules are written by the people who make the program, and they change when a new version comes out. What you write here stays on this computer."),
            Loc.T("Chi mi ha fatto: le persone che fanno BraleTra. Da questo computer verso di loro escono il controllo degli aggiornamenti (con un codice casuale dell'installazione), i rapporti d'errore e dei contatori anonimi.",
                  "Who made me: the people who make BraleTra. What goes from this computer to them is the update check (with a random installation code), error reports and anonymous counters.")),

        new("quando-dal-tecnico",
            [
                "portarlo da un tecnico", "portare dal tecnico", "chiamare un tecnico",
                "serve un tecnico", "devo andare da un tecnico",
                "mi conviene chiamare qualcuno",
                "posso farlo da solo o serve qualcuno", "ce la faccio da solo",
            ],
            Loc.T("Il criterio è semplice: dal tecnico si va quando il problema è fisico o quando ci sono dati che non puoi perdere. I problemi di software (lentezza, spazio, programmi, avvio pesante) di solito si risolvono da qui, e buona parte posso sistemarla io.",
                  "The rule is simple: you go to a technician when the problem is physical or when there's data you can't lose. Software problems (slowness, space, programs, heavy startup) can usually be sorted out from here, and I can handle a good part of them myself."),
            Loc.T("Portalo da un tecnico se: il computer non si accende o non arriva a Windows; è caduto o ci è finito sopra del liquido; il disco dà segnali di guasto e dentro ci sono cose importanti; si spegne da solo sotto sforzo (è calore o alimentazione); senti rumori nuovi dal disco o dalle ventole.",
                  "Take it to a technician if: the computer doesn't turn on or doesn't reach Windows; it has been dropped or liquid has been spilled on it; the drive is showing signs of failing and there are important things on it; it shuts off on its own under strain (that is heat or power supply); you hear new noises from the drive or the fans."),
            Loc.T("Non serve un tecnico per: il computer lento, il disco pieno, i programmi che partono da soli, un aggiornamento che non si installa, il browser pieno di pubblicità. Sono cose che di solito si possono controllare e sistemare da qui.",
                  "No technician is needed for: the computer being slow, the drive being full, programs that start on their own, an update that won't install, a browser full of ads. These can usually be checked and sorted out from here."),
            Loc.T("E se ci vai, vai preparato: cosa succede esattamente, da quando, cosa hai già provato. Un tecnico che non deve indovinare lavora meglio e ti costa meno. Se vuoi, il report di BraleTra mette tutto per iscritto in un documento solo.",
                  "And if you do go, go prepared: what happens exactly, since when, what you have already tried. A technician who doesn't have to guess works better and costs you less. If you like, the BraleTra report puts it all in writing in one document."),
            Loc.T("Prima di consegnare il computer, fai sempre una copia dei tuoi file. Non perché il tecnico sia disonesto, ma perché una riparazione può richiedere di rifare Windows, e a quel punto è tardi.",
                  "Before handing over the computer, always make a copy of your files. Not because the technician is dishonest, but because a repair may require reinstalling Windows, and at that point it's too late.")),

        new("backup-ogni-quanto",
            [
                "ogni quanto devo fare il backup", "ogni quanto fare il backup",
                "ogni quanto il backup", "ogni quanto va fatto il backup",
                "ogni quanto si fa il backup", "quanto spesso il backup",
                "quanto spesso devo fare il backup", "quante volte devo fare il backup",
                "ogni quanto fai il backup", "ogni quanto una copia", "ogni quanto la copia",
                "how often should i back up", "how often do i need to back up",
                "how often backup",
            ],
            Loc.T("Dipende da quanto cambia quello che tieni sul computer, e la regola è semplice: ogni giorno se ci si lavora, ogni settimana se ci stanno foto e documenti che cambiano poco. Il backup automatico di BraleTra lo fa da solo ogni giorno, all'ora che scegli.",
                  "It depends on how much of what you keep on the computer changes, and the rule is simple: every day if you work on it, every week if it holds photos and documents that rarely change. The BraleTra automatic backup does it on its own every day, at the time you choose."),
            Loc.T("Dopo la prima volta copia solo quello che è cambiato, quindi un backup al giorno costa poco: la prima copia è l'unica lunga.",
                  "After the first time it only copies what has changed, so a daily backup costs little: the first copy is the only long one."),
            Loc.T("La cosa che conta più della frequenza: ogni tanto riaprire un file dalla copia, per vedere che sia leggibile. Un backup mai verificato non è un backup.",
                  "What counts more than the frequency: every now and then reopen a file from the copy, to see that it's readable. A backup never checked isn't a backup.")),

        new("manutenzione-periodica",
            [
                "cosa devo fare ogni mese", "manutenzione periodica", "che manutenzione serve",
                "ogni quanto devo", "controllare ogni tanto", "da non dimenticare",
                "come lo tengo in ordine", "tenerlo in ordine", "manutenzione del computer",
            ],
            Loc.T("La lista vera è più corta di quella che si legge in giro. Quasi tutto lo guardo io; la cosa che conta di più, no.",
                  "The real list is shorter than the one you read around. I watch most of it myself; the thing that counts most, I don't."),
            Loc.T("Quella che conta di più, e che nessun programma può fare al posto tuo: il backup, e ogni tanto riaprire un file dalla copia per vedere che sia leggibile. Un backup mai verificato non è un backup.",
                  "The one that counts most, and that no program can do in your place: the backup, and every now and then reopening a file from the copy to see that it's readable. A backup never checked isn't a backup."),
            Loc.T("Le altre tre: tenere libero almeno il {0}% del disco, non rimandare gli aggiornamenti di sicurezza, e ogni tanto guardare cosa si è messo a partire da solo all'accensione. BraleTra avvisa quando lo spazio sta per finire e quando più programmi partono da soli.",
                  "The other three: keeping at least {0}% of the drive free, not putting off the security updates, and every now and then looking at what has set itself to start on its own. BraleTra warns you when space is about to run out and when more programs start on their own.", 20d),
            Loc.T("Una volta l'anno, e questa è fisica: la polvere. Le griglie di un portatile si tappano, e un computer che scalda si rallenta da solo. Una bomboletta d'aria compressa costa pochi euro; se il computer ha qualche anno e scotta, una pulizia interna vera la fa un tecnico in mezz'ora.",
                  "Once a year, and this one is physical: the dust. The grilles of a laptop get blocked, and a computer that runs hot slows itself down. A can of compressed air costs a few euros; if the computer is a few years old and is hot to the touch, a real internal clean is done by a technician in half an hour."),
            Loc.T("Quello che non serve fare periodicamente: deframmentare (su SSD è dannoso e su disco meccanico Windows lo fa da solo), pulire il registro, reinstallare Windows \"per rinfrescarlo\".",
                  "What doesn't need doing periodically: defragmenting (on an SSD it's harmful and on a mechanical drive Windows does it on its own), cleaning the registry, reinstalling Windows \"to freshen it up\".")),

        new("quanto-costa-riparare",
            [
                "quanto costa far riparare", "quanto costa riparare un pc",
                "quanto mi costa la riparazione", "quanto prende un tecnico",
                "quanto si paga un tecnico",
            ],
            Loc.T("Sui prezzi non ti so aiutare: cambiano da città a città e da negozio a negozio.",
                  "I can't help with prices: they change from town to town and from shop to shop."),
            Loc.T("Sul conto fanno la differenza tre cose: la manodopera si paga a tempo, quindi un problema descritto bene costa meno di uno da indovinare; i componenti (disco, memoria, batteria) hanno un prezzo che puoi controllare da solo online prima di andare; e il recupero dati da un disco rotto è la voce più cara di tutte, di parecchio.",
                  "Three things make the difference on the bill: labor is paid by time, so a problem described well costs less than one to be guessed at; the parts (drive, memory, battery) have a price you can check yourself online before going; and data recovery from a broken drive is the dearest item of all, by a long way."),
            Loc.T("Fatti fare un preventivo prima, e chiedi se la diagnosi si paga anche quando decidi di non riparare. È la domanda che evita le sorprese.",
                  "Get a quote first, and ask whether the diagnosis is charged even when you decide not to repair. It's the question that avoids surprises."),
            Loc.T("E prima di spendere: se il computer ha ancora un disco meccanico, spesso la spesa che cambia di più le cose non è una riparazione, è un disco a stato solido.",
                  "And before spending: if the computer still has a mechanical drive, often the outlay that changes things most isn't a repair, it's a solid state drive.")),

        // I booster e i pulitori di registro: vale la pena dire cosa fa la
        // differenza e cosa no, perché questi programmi promettono percentuali.
        new("ottimizzatori",
            [
                "serve un programma per ottimizzare", "servono i programmi che ottimizzano",
                "quei programmi che velocizzano", "programma per velocizzare il pc",
                "booster funzionano", "i ram cleaner servono",
                "pulire il registro serve", "devo pulire il registro",
            ],
            Loc.T("I \"pulitori di registro\" e i \"liberatori di memoria\" promettono più di quello che possono dare: sul registro non c'è quasi niente da guadagnare, e liberare la memoria a forza spesso rallenta invece di accelerare, perché svuota proprio quello che Windows teneva pronto.",
                  "The \"registry cleaners\" and the \"memory freers\" promise more than they can give: on the registry there's almost nothing to gain, and freeing the memory by force often slows things down instead of speeding them up, because it empties exactly what Windows was keeping ready."),
            Loc.T("Quello che fa la differenza è molto più noioso: spazio libero sul disco, meno programmi che partono all'accensione, temperature sotto controllo, e un disco in buona salute. Sono le quattro cose che guardo io, e sono misurabili una per una.",
                  "What makes the difference is far more boring: free space on the drive, fewer programs starting when the computer comes on, temperatures under control, and a drive in good health. These are the four things I look at, and they're measurable one by one."),
            Loc.T("Se un programma promette il +300% di velocità, quel numero non l'ha misurato nessuno.",
                  "If a program promises +300% speed, nobody measured that number.")),
    ];

    /// <summary>
    /// Returns the first entry, in Voci order, that has a phrase occurring as a substring of the
    /// sentence. Nothing is scored or ranked, so a sentence touching two topics gets the earlier
    /// one. Example: "ho gia provato a disattivare superfetch" contains both "disattivare
    /// superfetch" and "ho gia provato". The superfetch entry comes first, so its phrases are
    /// tested first and that entry is returned. Likewise "ogni quanto devo fare il backup" yields
    /// backup-ogni-quanto, which sits before manutenzione-periodica and its shorter "ogni quanto
    /// devo".
    /// </summary>
    public static VocePaura? Riconosci(string fraseNormalizzata)
    {
        // A null, empty or blank sentence returns null at once. Without this check, calling
        // Contains on a null string would throw. A blank one could never match anyway, since every
        // phrase holds letters.
        if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return null;
        // Voci is read once here, so each call builds one fresh array and walks it in written
        // order. Within an entry the phrases are tried in their own order, but that inner order
        // cannot change the result, since any hit returns the same entry. The ordinal comparison
        // is case-sensitive and culture-independent. It works on substrings, not whole words, so a
        // phrase also matches when it is joined to a longer word: "che uguale" contains "e
        // uguale".
        foreach (var c in Voci)
            foreach (var f in c.Parole)
                if (fraseNormalizzata.Contains(f, StringComparison.Ordinal))
                    return c;
        // This is reached only when no phrase of any entry occurs in the sentence. Callers get
        // null, not a default entry, and must handle that case themselves.
        return null;
    }
}
