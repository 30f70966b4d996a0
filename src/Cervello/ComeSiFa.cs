/*
 * Answers "how do I…" questions about everyday Windows tasks from a static catalogue of entries.
 * Each entry holds an identifier, the keyword phrases that trigger it, a main answer and a list of
 * extra tips, and every text is given to Loc.T as an Italian and English pair. A caller hands
 * Riconosci a sentence in the same normalized form as the phrase lists. Riconosci first asks
 * ChiedeLaStrada whether the sentence is phrased as a request for a procedure, and only then scans
 * every entry for the longest keyword the sentence contains. The class keeps no mutable state: the
 * formula array is read-only and Voci builds a new array on every read.
 */
using System;
using BraleTra.Helpers;

namespace BraleTra.Cervello;

/// <summary>
/// La mappa dei gesti del computer — le domande del tipo «come si fa…».
/// Ogni voce ha le parole che la riconoscono, la via principale e qualche
/// consiglio in più.
/// </summary>
internal static class ComeSiFa
{
    /// <summary>
    /// Le formule per le quali una frase <i>chiede la via</i>: «come faccio a mandare un file grande».
    /// </summary>
    private static readonly string[] FormuleDiProcedura =
    {
        "come si fa", "come faccio", "come si", "come posso fare", "in che modo",
        "dove si trova", "dove sta", "dove lo trovo", "dove la trovo",
        "come devo fare", "mi spieghi come", "spiegami come",
        "qual e il modo", "si puo fare", "come si puo",
        "come metto", "come mando", "come porto", "come copio", "come sposto",
        "come trasferisco", "come collego", "come attacco", "come apro", "come scrivo",
        "come cambio", "come tolgo", "come installo", "come stampo", "come cerco",
        "come trovo", "come salvo", "come chiudo", "come blocco", "come aggiungo",
        "come imposto", "come abbino",
        "vedere il pc dal telefono", "vedere il computer dal telefono",
        "controllare il pc dal telefono", "vedere il pc dal cellulare",
        "vedere il computer dal cellulare"
    };

    /// <summary>Le procedure che il computer sa raccontare passo passo.</summary>
    public static VoceProcedura[] Voci => new[]
    {
        new VoceProcedura("screenshot",
            new[] { "screenshot", "schermata", "foto allo schermo", "catturare lo schermo", "fotografare lo schermo", "stampa schermo" },
            Loc.T("Il modo comodo è MAIUSC + tasto Windows + S: lo schermo si scurisce e puoi tirare un riquadro attorno alla parte che ti interessa. L'immagine finisce negli appunti, pronta da incollare con CTRL + V.",
                  "The handy way is SHIFT + Windows key + S: the screen dims and you can drag a box around the part you want. The picture ends up in the clipboard, ready to paste with CTRL + V."),
            new[]
            {
                Loc.T("Se la vuoi come file invece che negli appunti: tasto Windows + STAMP. Te la salva da sola in Immagini → Screenshot.",
                      "If you want it as a file instead of in the clipboard: Windows key + PRINT SCREEN. It saves it for you in Pictures > Screenshots."),
                Loc.T("Il vecchio tasto STAMP da solo copia tutto lo schermo negli appunti, senza salvare niente: va poi incollato da qualche parte.",
                      "The old PRINT SCREEN key on its own copies the whole screen to the clipboard, saving nothing: it then has to be pasted somewhere.")
            }),
        new VoceProcedura("sfondo",
            new[] { "sfondo", "immagine di sfondo", "wallpaper", "sfondo del desktop" },
            Loc.T("Tasto destro su un punto vuoto del desktop → Personalizza → Sfondo. Da lì scegli un'immagine tua, un colore, o una presentazione che cambia da sola.",
                  "Right-click on an empty spot of the desktop > Personalize > Background. From there you choose a picture of yours, a color, or a slideshow that changes on its own."),
            new[]
            {
                Loc.T("Scorciatoia: se hai già la foto aperta in Esplora file, tasto destro sul file → \"Imposta come sfondo del desktop\".",
                      "Shortcut: if you already have the photo open in File Explorer, right-click on the file > \"Set as desktop background\".")
            }),
        new VoceProcedura("stampante",
            new[] { "installa una stampante", "installare una stampante", "aggiungere una stampante", "collegare la stampante", "collegare una stampante", "installo la stampante", "aggiungo una stampante", "aggiungo la stampante", "stampante nuova", "nuova stampante", "collego la stampante" },
            Loc.T("Impostazioni → Bluetooth e dispositivi → Stampanti e scanner → Aggiungi dispositivo. Su Windows 10 il percorso è Impostazioni → Dispositivi → Stampanti e scanner → Aggiungi una stampante.",
                  "Settings > Bluetooth and devices > Printers and scanners > Add device. On Windows 10 the path is Settings > Devices > Printers and scanners > Add a printer."),
            new[]
            {
                Loc.T("Se è una stampante Wi-Fi, deve essere accesa e sulla tua stessa rete: è lì che si blocca quasi sempre. Se non compare, sotto l'elenco c'è \"La stampante desiderata non è nell'elenco\", che permette di cercarla per indirizzo.",
                      "If it's a Wi-Fi printer, it has to be on and on the same network as you: that's where it gets stuck almost every time. If it doesn't appear, under the list there's \"The printer that I want isn't listed\", which lets you look for it by address."),
                Loc.T("Se è attaccata col cavo USB, di solito basta collegarla e accenderla: Windows scarica il driver da solo. Il disco del produttore non serve quasi mai.",
                      "If it's attached with a USB cable, usually plugging it in and turning it on is enough: Windows downloads the driver by itself. The manufacturer's disc is hardly ever needed.")
            }),
        new VoceProcedura("zip",
            new[] { "zippa", "zippare", "comprimere una cartella", "comprime una cartella", "comprimo una cartella", "comprimere dei file", "comprimere una cartella", "fare uno zip", "creare uno zip", "file zip", "archivio zip" },
            Loc.T("Tasto destro sulla cartella (o sui file selezionati) → Comprimi in file ZIP. Su Windows 10 la voce è: Invia a → Cartella compressa.",
                  "Right-click on the folder (or on the selected files) > Compress to ZIP file. On Windows 10 the entry is: Send to > Compressed (zipped) folder."),
            new[]
            {
                Loc.T("Ti crea un file .zip accanto all'originale: l'originale resta dov'è.",
                      "It creates a .zip file next to the original: the original stays where it was."),
                Loc.T("Per aprirne uno: tasto destro → Estrai tutto. Aprire uno zip con un doppio clic fa vedere il contenuto, ma alcuni programmi non funzionano finché non lo estrai davvero.",
                      "To open one: right-click > Extract All. Opening a zip with a double click shows the contents, but some programs don't work until it's really extracted.")
            }),
        new VoceProcedura("password-windows",
            new[] { "cambia la password di windows", "cambiare la password di windows", "cambio la password di windows", "cambiare la password del computer", "password di accesso al computer" },
            Loc.T("Impostazioni → Account → Opzioni di accesso → Password → Cambia.",
                  "Settings > Accounts > Sign-in options > Password > Change."),
            new[]
            {
                Loc.T("Se entri in Windows con un account Microsoft (un indirizzo email), quella password non è del computer: è dell'account, e si cambia dal sito di Microsoft. Windows te lo dice quando ci provi.",
                      "If you sign in to Windows with a Microsoft account (an email), that password isn't the computer's: it's the account's, and it's changed from the Microsoft site. Windows tells you so when you try."),
                Loc.T("Il PIN è un'altra cosa ancora e vale solo su questo computer: si cambia dalla stessa pagina, alla voce PIN.",
                      "The PIN is another thing again and works only on this computer: it's changed from the same page, under PIN.")
            }),
        new VoceProcedura("file-nascosti",
            new[] { "file nascosti", "vedere i file nascosti", "mostrare i file nascosti", "cartelle nascoste" },
            Loc.T("In Esplora file: Visualizza → Mostra → Elementi nascosti. Su Windows 10 è la scheda Visualizza, con la casella \"Elementi nascosti\".",
                  "In File Explorer: View > Show > Hidden items. On Windows 10 it's the View tab, with the \"Hidden items\" box."),
            new[]
            {
                Loc.T("Sono nascosti perché quasi sempre sono file di sistema: guardali pure, ma toccali solo se sai cosa sono.",
                      "They're hidden because they're almost always system files: look at them if you like, but touch them only if you know what they are."),
                Loc.T("Nello stesso menu c'è \"Estensioni nomi file\": tienila accesa. È il modo più semplice per accorgersi che \"fattura.pdf\" in realtà è \"fattura.pdf.exe\".",
                      "In the same menu there's \"File name extensions\": keep it on. It's the simplest way of noticing that \"invoice.pdf\" is really \"invoice.pdf.exe\".")
            }),
        new VoceProcedura("estensioni-file",
            new[] { "estensioni dei file", "estensione dei file", "vedere le estensioni", "mostrare le estensioni" },
            Loc.T("In Esplora file: Visualizza → Mostra → Estensioni nomi file (su Windows 10, scheda Visualizza → casella \"Estensioni nomi file\").",
                  "In File Explorer: View > Show > File name extensions (on Windows 10, View tab > \"File name extensions\" box)."),
            new[]
            {
                Loc.T("È una delle poche impostazioni che consiglio a tutti di accendere: con le estensioni visibili ti accorgi subito se un allegato che sembra un PDF è in realtà un programma.",
                      "It's one of the few settings I recommend everybody turns on: with the extensions visible you notice at once whether an attachment that looks like a PDF is really a program.")
            }),
        new VoceProcedura("browser-predefinito",
            new[] { "browser predefinito", "browser di default", "cambiare browser predefinito", "app predefinite" },
            Loc.T("Impostazioni → App → App predefinite. Cerca il browser che vuoi usare, aprilo, e premi \"Imposta come predefinito\" in alto.",
                  "Settings > Apps > Default apps. Look for the browser you want to use, open it, and press \"Set default\" at the top."),
            new[]
            {
                Loc.T("Su Windows 11 quel pulsante sistema tutti i tipi di file in un colpo solo. Se resta qualcosa a Edge, nella stessa pagina si possono cambiare i singoli tipi (.pdf, .html).",
                      "On Windows 11 that button sorts out every file type in one go. If something is left with Edge, on the same page the individual types (.pdf, .html) can be changed.")
            }),
        new VoceProcedura("secondo-monitor",
            new[] { "secondo monitor", "secondo schermo", "collegare un monitor", "due monitor", "monitor esterno", "attaccare la tv al pc", "collega il pc alla tv", "collegare il pc alla tv", "pc alla tv", "computer alla tv", "vedere il pc sulla tv" },
            Loc.T("Collega il cavo, poi premi tasto Windows + P: si apre il pannello con Duplica, Estendi e Solo secondo schermo. \"Estendi\" allarga il desktop su entrambi gli schermi.",
                  "Plug the cable in, then press Windows key + P: the panel opens with Duplicate, Extend and Second screen only. \"Extend\" spreads your desktop across both screens."),
            new[]
            {
                Loc.T("Per decidere quale sta a sinistra e quale a destra: Impostazioni → Sistema → Schermo, e si trascinano i due rettangoli nell'ordine giusto.",
                      "To decide which one is on the left and which on the right: Settings > System > Display, and you drag the two rectangles into the right order."),
                Loc.T("Se il secondo schermo non compare per niente, prima di tutto prova un cavo diverso: è la causa più comune, molto più di driver e impostazioni.",
                      "If the second screen doesn't appear at all, before anything else try a different cable: it's the most common cause, far more than drivers and settings.")
            }),
        new VoceProcedura("blocca-pc",
            new[] { "bloccare il pc", "bloccare il computer", "blocco il pc quando mi alzo", "bloccare lo schermo" },
            Loc.T("Tasto Windows + L. Blocca subito, senza chiudere niente: quando torni ritrovi tutto aperto com'era, ma serve la password per rientrare.",
                  "Windows key + L. It locks right away, without closing anything: when you come back you find it all open as it was, but the password is needed to get back in."),
            new[]
            {
                Loc.T("Se vuoi che si blocchi da solo dopo qualche minuto: Impostazioni → Account → Opzioni di accesso → \"Se sei stato assente, quando Windows deve richiedere l'accesso\".",
                      "If you want it to lock on its own after a few minutes: Settings > Accounts > Sign-in options > \"If you've been away, when should Windows require you to sign in again\".")
            }),
        new VoceProcedura("trova-file",
            new[] { "trovare un file", "trovo un file", "cercare un file", "ritrovare un file", "dove ho salvato", "non ricordo dove ho salvato" },
            Loc.T("Apri Esplora file, vai su \"Questo PC\" e usa la casella di ricerca in alto a destra: cerca in tutto quello che c'è sotto.",
                  "Open File Explorer, go to \"This PC\" and use the search box at the top right: it looks through everything underneath."),
            new[]
            {
                Loc.T("Il trucco che funziona quasi sempre: apri la cartella Documenti (o Desktop), poi ordina per \"Data modifica\" cliccando sull'intestazione della colonna. Il file che cerchi è quasi sempre fra i primi.",
                      "The trick that works almost every time: open the Documents folder (or the Desktop), then sort by \"Date modified\" by clicking on the column heading. The file you're after is almost always among the first."),
                Loc.T("Se sai una parola che c'è anche nel contenuto del documento e non nel nome, la ricerca di Esplora file la trova lo stesso: cerca anche nel contenuto dei file di testo e di Office.",
                      "If you know a word that's in the text of the document and not in its name, the File Explorer search finds it all the same: it also looks inside text files and Office files."),
                Loc.T("Se invece il file l'hai cancellato, scrivi \"recupera i file cancellati\".",
                      "If you deleted the file, write \"recover deleted files\".")
            }),
        new VoceProcedura("cambia-utente",
            new[] { "cambiare utente", "cambio utente", "cambia l utente", "cambia utente", "cambiare account del computer", "passare a un altro utente" },
            Loc.T("Menu Start → clic sulla tua icona in basso a sinistra → scegli l'altro utente. Oppure CTRL + ALT + CANC → Cambia utente.",
                  "Start menu > click on your icon at the bottom left > choose the other user. Or CTRL + ALT + DEL > Switch user."),
            new[]
            {
                Loc.T("Cambiare utente non chiude i programmi dell'altro: restano aperti in sottofondo e continuano a occupare memoria. Se il computer è lento con due utenti collegati, spesso è per questo.",
                      "Switching user doesn't close the other one's programs: they stay open in the background and keep taking up memory. If the computer is slow with two users signed in, often that's why.")
            }),
        new VoceProcedura("stampa-pagina",
            new[] { "stampare una pagina web", "stampare una pagina", "stampare un sito", "stampa una pagina web", "stampa una pagina", "stampa un sito", "stampo una pagina" },
            Loc.T("CTRL + P dentro il browser. Si apre l'anteprima, e da lì si sceglie la stampante o \"Salva come PDF\".",
                  "CTRL + P inside the browser. The preview opens, and from there you choose the printer or \"Save as PDF\"."),
            new[]
            {
                Loc.T("Se la pagina esce piena di pubblicità e menu, quasi tutti i browser hanno un'opzione tipo \"Solo testo\" o \"Modalità lettura\" prima di stampare.",
                      "If the page comes out full of adverts and menus, almost every browser has an option like \"Text only\" or \"Reading mode\" before printing."),
                Loc.T("\"Salva come PDF\" nella stessa finestra è il modo più semplice di conservare una pagina: resta leggibile anche quando il sito cambia.",
                      "\"Save as PDF\" in the same window is the simplest way of keeping a page: it stays readable even when the site changes.")
            }),
        new VoceProcedura("torna-indietro-windows",
            new[] { "tornare alla versione precedente", "torna alla versione precedente", "versione precedente di windows", "tornare indietro con windows", "disinstallare un aggiornamento di windows", "togliere un aggiornamento", "disinstallo un aggiornamento" },
            Loc.T("Impostazioni → Sistema → Ripristino → \"Torna indietro\". Funziona solo entro pochi giorni dall'aggiornamento (di solito dieci): dopo, quel pulsante è spento e Windows ha già cancellato la copia vecchia.",
                  "Settings > System > Recovery > \"Go back\". It works only within a few days of the upgrade (usually ten): after that, the button is off and Windows has already deleted the old copy."),
            new[]
            {
                Loc.T("Per togliere un singolo aggiornamento invece che tutta la versione: Impostazioni → Windows Update → Cronologia aggiornamenti → Disinstalla aggiornamenti.",
                      "To remove a single update rather than the whole version: Settings > Windows Update > Update history > Uninstall updates."),
                Loc.T("Un aggiornamento tolto torna a proporsi. Se dava un problema vero, per vedere gli errori di quel periodo chiedi \"quali errori ci sono?\".",
                      "A removed update will be offered again. If it caused a real problem, ask \"what errors are there?\" to see the errors from that period.")
            }),
        new VoceProcedura("chiudere-bloccato",
            new[] { "chiudere un programma bloccato", "chiude un programma bloccato", "chiudo un programma bloccato", "chiudere un programma che non risponde", "chiude un programma che non risponde", "programma non risponde", "forzare la chiusura", "come chiudo un programma" },
            Loc.T("Prima prova ALT + F4 con la finestra selezionata: è la chiusura educata, e se il programma si riprende ti chiede pure di salvare.",
                  "First try ALT + F4 with the window selected: it's the polite close, and if the program comes round it even asks you to save."),
            new[]
            {
                Loc.T("Se non risponde proprio: CTRL + MAIUSC + ESC apre Gestione attività, poi selezioni il programma nell'elenco e premi \"Termina attività\". Quello che non era salvato si perde.",
                      "If it really doesn't answer: CTRL + SHIFT + ESC opens Task Manager, then you select the program in the list and press \"End task\". Anything not saved is lost."),
                Loc.T("Prima di forzare, dagli un minuto: capita spesso che un programma che \"non risponde\" stia solo aspettando un file lento da leggere e poi si riprenda da solo.",
                      "Before forcing it, give it a minute: it often happens that a program \"not responding\" is only waiting for a slow file to be read and then recovers on its own.")
            }),
        new VoceProcedura("gestione-attivita",
            new[] { "aprire gestione attivita", "aprire il task manager", "aprire la gestione attivita" },
            Loc.T("CTRL + MAIUSC + ESC: si apre subito. Oppure tasto destro sulla barra delle applicazioni → Gestione attività.",
                  "CTRL + SHIFT + ESC: it opens right away. Or right-click on the taskbar > Task Manager."),
            new[]
            {
                Loc.T("Se un nome nell'elenco non ti dice niente, chiedi \"cos'è\" e il nome: la risposta dice cosa fa e se si può chiudere.",
                      "If a name in the list means nothing to you, ask \"what is\" and the name: the answer says what it does and whether it can be closed.")
            }),
        new VoceProcedura("chiavetta",
            new[] { "togliere la chiavetta", "rimozione sicura", "espellere la chiavetta", "staccare la chiavetta", "espellere il disco esterno" },
            Loc.T("Clic sull'icona della freccetta nella barra delle applicazioni, in basso a destra → icona della chiavetta con la spunta → \"Espelli\". Aspetta il messaggio prima di sfilarla.",
                  "Click on the little arrow icon on the taskbar, at the bottom right > the USB drive icon with the check mark > \"Eject\". Wait for the message before pulling it out."),
            new[]
            {
                Loc.T("Serve: Windows può avere ancora dei dati da scrivere, e sfilarla in quel momento è il modo classico per ritrovarsi file danneggiati.",
                      "It's needed: Windows may still have data to write, and pulling it out at that moment is the classic way of ending up with damaged files."),
                Loc.T("Se dice che è occupata, quasi sempre c'è una finestra di Esplora file aperta su quella chiavetta, o un programma con un file aperto da lì.",
                      "If it says it's busy, almost always there's a File Explorer window open on that drive, or a program with a file open from there.")
            }),
        new VoceProcedura("data-ora",
            new[] { "cambiare la data", "cambiare l ora", "l ora e sbagliata", "orologio sbagliato", "fuso orario" },
            Loc.T("Impostazioni → Ora e lingua → Data e ora. Di solito basta lasciare acceso \"Imposta ora automaticamente\" e controllare che il fuso orario sia quello giusto.",
                  "Settings > Time and language > Date and time. Usually it's enough to leave \"Set time automatically\" on and check that the time zone is the right one."),
            new[]
            {
                Loc.T("Un orologio sbagliato non è un dettaglio: fa fallire i siti in https (che sembrano \"non sicuri\") e gli aggiornamenti di Windows.",
                      "A wrong clock isn't a detail: it makes https sites fail (they look \"not secure\") and the Windows updates too."),
                Loc.T("Se l'ora torna sbagliata a ogni accensione, di solito è la batteria tampone della scheda madre: costa pochi euro e la cambia un tecnico in cinque minuti.",
                      "If the time goes wrong again at every startup, usually it's the motherboard's backup battery: it costs a few euros and a technician changes it in five minutes.")
            }),
        new VoceProcedura("telefono-braletra",
            new[] { "collego il telefono", "collegare il telefono", "collego il cellulare", "collegare il cellulare", "abbino il telefono", "abbinare il telefono", "abbinare un telefono", "collegare un telefono", "vedere il pc dal telefono", "vedere il computer dal telefono", "controllare il pc dal telefono", "vedere il pc dal cellulare", "vedere il computer dal cellulare", "braletra sul telefono" },
            Loc.T("Si fa da Impostazioni → Telefono, ed è spento finché non lo accendi tu. Tre passi: nell'app BraleTra sul telefono scrivi il codice di questo computer; qui premi “Abbina un telefono” e inquadri il QR col telefono; poi confermi su questo computer.",
                  "It's done from Settings → Phone, and it stays off until you turn it on. Three steps: in the BraleTra app on the phone type this computer's code; here press “Pair a phone” and scan the QR with the phone; then confirm on this computer."),
            new[]
            {
                Loc.T("Il QR vale 10 minuti. Sul telefono arriva solo un riassunto cifrato (punteggio, aree da controllare, spazio, ultimo backup), che si apre solo sui telefoni abbinati.",
                      "The QR lasts 10 minutes. The phone only gets an encrypted summary (score, areas to check, space, last backup), which opens only on paired phones."),
                Loc.T("La prima volta il codice si prepara col server di BraleTra: serve internet.",
                      "The first time the code is prepared with the BraleTra server: internet is needed.")
            }),
        new VoceProcedura("foto-dal-telefono",
            new[] { "foto dal telefono", "foto del telefono", "foto del cellulare", "scaricare le foto dal telefono", "passare le foto dal telefono", "mettere le foto dal telefono", "trasferire le foto dal telefono", "foto dal cellulare", "porto le foto" },
            Loc.T("Col cavo è il modo più semplice, e non serve internet. Collega il telefono al computer, tocca l'avviso che compare sul telefono e scegli \"Trasferimento file\" (su iPhone basta sbloccarlo e premere \"Autorizza\"). Poi apri Esplora file: il telefono compare fra i dispositivi, e le foto stanno nella cartella DCIM.",
                  "A cable is the simplest way, and it needs no internet. Plug the phone into the computer, tap the notice that appears on the phone and choose \"File transfer\" (on an iPhone, just unlock it and tap \"Allow\"). Then open File Explorer: the phone appears among the devices, and the photos are in the DCIM folder."),
            new[]
            {
                Loc.T("È il punto in cui si inceppano quasi tutti: senza \"Trasferimento file\" sul telefono, il computer vede il telefono ma non le cartelle. Sembra rotto, e non lo è.",
                      "This is where almost everybody gets stuck: without \"File transfer\" on the phone, the computer sees the phone but not the folders. It looks broken, and it isn't."),
                Loc.T("Senza cavo: se hai già Google Foto, OneDrive o iCloud sul telefono, le foto sono già online e le riprendi da lì. Su Windows 11 c'è anche l'app \"Collegamento al telefono\", che le mostra senza collegare niente.",
                      "Without a cable: if you already have Google Photos, OneDrive or iCloud on the phone, the photos are already online and you take them back from there. On Windows 11 there is also the \"Phone Link\" app, which shows them with no cable at all."),
                Loc.T("Una volta copiate, controlla che si aprano anche dal computer prima di cancellarle dal telefono.",
                      "Once they're copied, check that they also open from the computer before deleting them from the phone.")
            }),
        new VoceProcedura("file-grande-per-mail",
            new[] { "file grande per mail", "mandare un file grande", "inviare un file grande", "allegato troppo grande", "mando un file pesante", "file troppo pesante per mail" },
            Loc.T("Per email di solito non si riesce a inviarlo: quasi tutte le caselle si fermano fra i 20 e i 25 MB, allegato compreso. La soluzione più affidabile è mandare un link invece del file: carichi il file su OneDrive o Google Drive, premi \"Condividi\" e incolli il link nella email.",
                  "By email it usually won't go through: almost every mailbox stops between 20 and 25 MB, attachment included. The most reliable option is to send a link instead of the file: upload the file to OneDrive or Google Drive, press \"Share\" and paste the link into the email."),
            new[]
            {
                Loc.T("Se non vuoi account e servizi: WeTransfer permette di mandare file grossi generando un link che scade da solo dopo qualche giorno.",
                      "If you don't want accounts and services: WeTransfer lets you send big files by generating a link that expires on its own after a few days."),
                Loc.T("Comprimere in ZIP aiuta poco con foto e video (sono già compressi): serve davvero solo con documenti e cartelle piene di file piccoli.",
                      "Compressing to ZIP helps little with photos and videos (they're compressed already): it really only helps with documents and folders full of small files.")
            }),
        new VoceProcedura("masterizzare",
            new[] { "masterizzare", "masterizzo", "scrivere un cd", "scrivere un dvd", "fare un cd", "copiare su dvd" },
            Loc.T("Metti il disco vuoto nel lettore: Windows chiede se vuoi usarlo come una chiavetta (si aggiungono file quando vuoi) o come un lettore CD/DVD (si chiude alla fine, e si legge sulla maggior parte dei lettori). Poi trascini dentro i file e premi \"Termina masterizzazione\".",
                  "Put the blank disc in the drive: Windows asks whether you want to use it like a USB drive (files are added whenever you like) or like a CD/DVD player (it's closed at the end, and it reads on most players). Then you drag the files in and press \"Finish burning\"."),
            new[]
            {
                Loc.T("Prima di tutto: molti computer degli ultimi anni il lettore non ce l'hanno proprio. Se non vedi nessuna unità in Esplora file, è quello, e serve un masterizzatore esterno USB.",
                      "First of all: many recent computers simply don't have a disc drive. If you see none in File Explorer, that's why, and you need an external USB burner."),
                Loc.T("Per masterizzare una ISO (per esempio Windows) c'è la voce apposta: tasto destro sul file .iso → \"Masterizza immagine disco\".",
                      "To burn an ISO (Windows, for instance) there's the entry for it: right-click on the .iso file > \"Burn disc image\".")
            }),
        new VoceProcedura("condividi-schermo",
            new[] { "far vedere lo schermo in videochiamata", "condividere lo schermo", "condivido lo schermo", "mostrare lo schermo in riunione", "far vedere lo schermo agli altri" },
            Loc.T("Il pulsante sta dentro il programma della videochiamata, non in Windows: in Teams, Zoom e Meet è \"Condividi\" (di solito un quadrato con una freccia), nella barra dei comandi in basso.",
                  "The button is inside the video call program, not in Windows: in Teams, Zoom and Meet it's \"Share\" (usually a square with an arrow), in the command bar at the bottom."),
            new[]
            {
                Loc.T("Condividi solo una finestra, non tutto lo schermo: così le notifiche della posta e quello che hai aperto di là non finiscono davanti a tutti.",
                      "Share only one window, not the whole screen: that way the email notifications and whatever you have open next door don't end up in front of everybody."),
                Loc.T("Se condividi un video con l'audio, quasi tutti i programmi hanno una casella \"Condividi anche l'audio\": senza quella, gli altri vedono le immagini mute.",
                      "If you share a video with sound, almost every program has a \"Share audio too\" box: without that, the others see silent pictures.")
            }),
        new VoceProcedura("emoji",
            new[] { "scrivere le emoji", "scrivono le emoji", "scrivo le emoji", "mettere le emoji", "tastiera delle emoji", "emoji", "faccine" },
            Loc.T("Tasto Windows + punto (.): si apre il pannello delle emoji, e funziona in qualsiasi programma dove stai scrivendo.",
                  "Windows key + period (.): the emoji panel opens, and it works in any program you are typing in."),
            new[]
            {
                Loc.T("Nello stesso pannello ci sono anche i simboli e la cronologia degli appunti (tasto Windows + V), che tiene le ultime cose copiate.",
                      "In the same panel there are also the symbols and the clipboard history (Windows key + V), which keeps the last things copied.")
            }),
        new VoceProcedura("rinominare",
            new[] { "rinominare un file", "cambiare nome a un file", "rinomino un file" },
            Loc.T("Selezionalo e premi F2. Oppure tasto destro → Rinomina (su Windows 11 è l'icona con la matita, in cima al menu).",
                  "Select it and press F2. Or right-click > Rename (on Windows 11 it's the pencil icon, at the top of the menu)."),
            new[]
            {
                Loc.T("Se hai le estensioni visibili, attenzione a non cancellare il \".pdf\" o il \".docx\" finale: senza estensione Windows non sa più con cosa aprirlo.",
                      "If you have the extensions visible, be careful not to delete the final \".pdf\" or \".docx\": without an extension Windows no longer knows what to open it with.")
            })
    };

    /// <summary>
    /// Chiede una procedura questa frase? Basta che una delle formule ci sia dentro.
    /// </summary>
    public static bool ChiedeLaStrada(string fraseNormalizzata)
    {
        // A null, empty or whitespace-only sentence is rejected before the loop. This also keeps
        // null away from the Contains call below, where calling an instance method on a null
        // string would throw. Riconosci runs the same test before it calls this method, so blank
        // input gives false here and null there without any formula being tried.
        if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return false;
        // Formulas are matched as plain substrings with ordinal comparison, so there is no case
        // folding, no accent handling and no word boundary. The formula and keyword lists are
        // written in lowercase, without accents and with apostrophes turned into spaces ("qual e
        // il modo", "cambia l utente"). A raw "Come si fa" or "qual è il modo" therefore misses
        // unless the caller has already brought the sentence into that form. Because matching is
        // by substring, "come si" already matches everything "come si fa" or "come si puo" would,
        // and it also matches inside "come sistemo". Array order changes only how soon the loop
        // stops, never the result.
        foreach (var f in FormuleDiProcedura)
            if (fraseNormalizzata.Contains(f, StringComparison.Ordinal)) return true;
        // Reached only when no formula occurs anywhere in the sentence. For instance, "mandare un
        // file grande" on its own returns false even though it is a keyword of an entry, because
        // it contains no formula, and Riconosci then answers null for it. Some formulas are whole
        // requests rather than openers, such as "vedere il pc dal telefono", so that sentence
        // passes with no "come" or "dove" in it.
        return false;
    }

    /// <summary>
    /// La procedura della frase: quella della più lunga delle parole trovate.
    /// </summary>
    public static VoceProcedura? Riconosci(string fraseNormalizzata)
    {
        // Null or blank input ends here with null, which is the same result as "no procedure
        // recognized". A caller cannot tell an empty sentence from an unrecognized one by the
        // return value alone.
        if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return null;
        // Short alias for the sentence. The steps below only read it and never change it.
        string f = fraseNormalizzata;
        // The procedural gate comes before any keyword search. A sentence that mentions a topic
        // without asking how, such as "ho fatto uno screenshot", returns null even though
        // "screenshot" is a keyword. A sentence like "come faccio uno screenshot" goes on to the
        // scan because it contains "come faccio". Passing the gate does not promise a result:
        // "come si fa una torta" contains "come si fa" but no keyword of any entry, and it ends
        // with null at the final return.
        if (!ChiedeLaStrada(f)) return null;

        // Best entry found so far. It stays null when no keyword of any entry occurs in the
        // sentence, and in that case null is what the method returns.
        VoceProcedura? scelta = null;
        // Length in characters of the keyword that made scelta the current choice. Starting at
        // zero lets the first matching keyword win, and later only a strictly longer match can
        // replace it.
        int miglioreAncora = 0;
        // Every keyword of every entry is tried with no early exit, because the longest match can
        // sit anywhere in the catalogue. Voci is read once here, and each read builds a new array
        // with all its entries, so one call scans one fresh copy. The scan goes in entry order and
        // then keyword order inside each entry; that order matters only on ties. Example: "come
        // faccio a zippare i file nascosti" matches "zippa" (5) and "zippare" (7) of the zip entry
        // and "file nascosti" (13) of the file-nascosti entry, so file-nascosti is returned.
        foreach (var v in Voci)
            foreach (var parola in v.Parole)
                if (f.Contains(parola, StringComparison.Ordinal) && parola.Length > miglioreAncora)
                {
                    // Reached only for a keyword that is in the sentence and strictly longer than
                    // the best so far. With equal lengths the earlier keyword keeps its place, so
                    // ties go to the entry listed first in Voci. A keyword repeated in one entry
                    // or across two can never change the choice. Example: in "come faccio a
                    // mandare un file grande" the only keyword present is "mandare un file grande"
                    // (22 characters), so file-grande-per-mail is chosen.
                    scelta = v;
                    // Recording the length stops later, shorter keywords from displacing this
                    // entry. Example: "come faccio a vedere il pc dal telefono" sets 25 for
                    // "vedere il pc dal telefono" in telefono-braletra. Any match of 25 characters
                    // or fewer found after it leaves that choice in place.
                    miglioreAncora = parola.Length;
                }
        // Returns either the entry that owns the longest keyword contained in the sentence, or
        // null when the gate failed or nothing matched. The entry returned is an object from the
        // array built during this call, and the method keeps no reference to it afterwards.
        return scelta;
    }
}
