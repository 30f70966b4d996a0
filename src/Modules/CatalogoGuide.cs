/*
 * A fixed catalog of bilingual troubleshooting guides, held in one static array, with read-only
 * lookups over it. Each entry pairs Italian and English text (title, cause, steps as
 * Italian/English tuples, and when the guide does not help). It also either lists destination page
 * keys or names an action to launch together with its label, duration and technical notes. Trova
 * finds one entry by exact key, Del filters entries by group in array order, and GruppiUsati keeps
 * only the enum groups that Del finds something for. TitoloGruppo supplies the group headings, and
 * its default arm covers Sicurezza and any value it does not list. The array is the only shared
 * state, and the methods can be called in any order.
 */
using System.Collections.Generic;

namespace BraleTra.Modules;

/// <summary>
/// I lavori principali e i problemi più comuni, spiegati in italiano e
/// in inglese semplice: cosa succede, perché, e cosa fare.
/// </summary>
public static class CatalogoGuide
{
    /// <summary>
    /// Tutte le guide, raggruppate per gruppo nell'ordine in cui vengono
    /// mostrate. Ogni guida porta a una pagina dell'app oppure avvia
    /// direttamente uno strumento di Windows.
    /// </summary>
    public static readonly Guida[] Tutte =
    [
        new()
        {
            // Entries sit in contiguous runs per group: four Lentezza, six ErroriEBlocchi, four
            // FileEProgrammi, three Periferiche, two CaloreEBatteria, two Sicurezza, 21 in all.
            // Del and GruppiUsati therefore show them in exactly this order. All 21 Chiave values
            // here are distinct, and that matters because Trova returns the first match, so a
            // repeated key would hide the later entry. Four entries set Esegue together with
            // EtichettaAzione, Durata and DettagliTecnici instead of Destinazioni: windows-errori,
            // controllo-non-basta, disco-rotto and sospetto-virus. The other entries set
            // Destinazioni only. Avviso appears on only some entries.
            Chiave = "pc-lento",
            Gruppo = GruppoGuida.Lentezza,
            Icona = "TopSpeed24",
            TitoloIt = "Il computer è lento",
            TitoloEn = "The computer is slow",
            PercheIt = "La lentezza quasi mai ha una causa sola. Si "
                + "sommano i programmi che partono all'accensione, il "
                + "disco quasi pieno e le impostazioni di Windows pensate "
                + "per fare bella figura invece che per andare veloci. "
                + "Ognuna di queste cose toglie poco; tutte insieme si "
                + "sentono.",
            PercheEn = "Slowness almost never has a single cause. What "
                + "adds up is the programs that start at power-on, a "
                + "nearly full disk, and Windows settings meant to look "
                + "good rather than to be fast. Each one costs little; "
                + "together they are noticeable.",
            Passi =
            [
                ("Pensa a quando è cominciato. Se il rallentamento è "
                    + "cominciato in un giorno preciso, la causa è quasi "
                    + "sempre qualcosa installato o aggiornato quel giorno: "
                    + "parti da lì.",
                 "Think about when it started. If the slowdown started on "
                    + "a specific day, the cause is almost always something "
                    + "installed or updated that day: start there."),

                ("Alleggerisci l'accensione, che è la causa più frequente "
                    + "e la più facile da correggere. C'è una guida "
                    + "apposta.",
                 "Lighten the startup: it's the most common cause and the "
                    + "easiest to fix. There's a guide for it."),

                ("Applica le impostazioni di sistema che alleggeriscono "
                    + "Windows: effetti visivi, trasparenze, piano "
                    + "energetico. Si annullano quando vuoi.",
                 "Apply the system settings that lighten the load on "
                    + "Windows: visual effects, transparency, power plan. "
                    + "You can undo them whenever you want."),

                ("Se dopo tutto questo il computer resta lento allo stesso "
                    + "modo, il problema non è nel software: di solito è un "
                    + "disco meccanico vecchio o poca memoria.",
                 "If after all this the computer is just as slow, the "
                    + "problem is not in the software: usually it is an old "
                    + "mechanical disk or too little memory.")
            ],
            QuandoNonServeIt = "Se il computer è lento soltanto dentro un "
                + "programma preciso e in tutto il resto va bene, la causa "
                + "è quel programma: qui non si risolve.",
            QuandoNonServeEn = "If the computer is slow only inside one "
                + "specific program and fine everywhere else, that program "
                + "is the cause: this will not solve it.",
            Destinazioni = ["ottimizza"],
            Parole = "lento lentissimo rallentato va piano non risponde "
                + "impallato prestazioni velocizzare"
        },
        new()
        {
            Chiave = "disco-pieno",
            Gruppo = GruppoGuida.Lentezza,
            Icona = "Broom24",
            TitoloIt = "Non c'è più spazio sul disco",
            TitoloEn = "The disk is full",
            PercheIt = "Windows ha bisogno di spazio libero anche solo "
                + "per funzionare: usa il disco come memoria di scorta e "
                + "come magazzino degli aggiornamenti. Sotto il dieci per "
                + "cento libero il computer rallenta, e più giù cominciano "
                + "gli errori veri: programmi che non si aprono, "
                + "aggiornamenti che non si installano, documenti che non "
                + "si salvano.",
            PercheEn = "Windows needs free space just to work: it uses the "
                + "disk as spare memory and as a storage area for updates. "
                + "Below ten percent free the computer slows down, and "
                + "further down the real errors begin: programs that will "
                + "not open, updates that will not install, documents that "
                + "will not save.",
            Passi =
            [
                ("Prima libera quello che si può togliere senza rischi: "
                    + "file temporanei, cache dei programmi, resti degli "
                    + "aggiornamenti già installati. Sono i gigabyte che "
                    + "tornano subito e non costano niente.",
                 "First free up what can be removed safely: temporary "
                    + "files, program caches, leftovers of updates already "
                    + "installed. Those are the gigabytes that come back "
                    + "immediately and cost nothing."),

                ("Poi guarda cosa occupa davvero il resto: quasi sempre "
                    + "sono poche cartelle grandi, non mille file piccoli.",
                 "Then look at what is really taking up the rest: it is "
                    + "almost always a few large folders, not a thousand "
                    + "small files."),

                ("Svuota il Cestino per ultimo, e dopo aver guardato cosa "
                    + "c'è dentro: è l'unico posto da cui i file tornano "
                    + "indietro con un clic.",
                 "The Recycle Bin comes last, after checking what's in it: "
                    + "it's the only place files come back from with one "
                    + "click."),

                ("Se lo spazio finisce di nuovo dopo pochi giorni non è un "
                    + "problema di pulizia: c'è qualcosa che scrive in "
                    + "continuazione, oppure il disco è piccolo per come "
                    + "viene usato.",
                 "If the space runs out again after a few days it is not a "
                    + "cleaning problem: something is writing continuously, "
                    + "or the disk is small for the way it is used.")
            ],
            QuandoNonServeIt = "Se a essere pieno è un secondo disco usato "
                + "come archivio, Windows non ne risente: lì lo spazio "
                + "libero conta solo quando devi salvarci altri file.",
            QuandoNonServeEn = "If the full disk is a second one used as an "
                + "archive, Windows is not affected: there, free space only "
                + "matters when you need to save more files to it.",
            Destinazioni = ["spazio-pulizia"],
            Parole = "spazio disco pieno esaurito gigabyte liberi memoria "
                + "piena non si salva pulizia"
        },
        new()
        {
            Chiave = "accensione-lenta",
            Gruppo = GruppoGuida.Lentezza,
            Icona = "Power24",
            TitoloIt = "Ci mette molto ad accendersi",
            TitoloEn = "It takes a long time to start up",
            PercheIt = "All'accensione Windows carica sé stesso in pochi "
                + "secondi. Il resto del tempo se ne va nei programmi che "
                + "si sono messi in coda per partire da soli: "
                + "aggiornatori, sincronizzazioni con il cloud, assistenti "
                + "dei produttori. Ognuno chiede il suo turno, e il "
                + "computer sembra pronto molto prima di esserlo davvero.",
            PercheEn = "At power-on Windows loads itself in a few seconds. "
                + "The rest of the time goes to the programs queued up to "
                + "start on their own: updaters, cloud sync tools, "
                + "manufacturer helpers. Each one waits its turn, and the "
                + "computer looks ready long before it is.",
            Passi =
            [
                ("Guarda l'elenco di cosa parte da solo, con quanto pesa "
                    + "ciascuno: la sorpresa è di solito il numero, non i "
                    + "nomi.",
                 "Look at the list of what starts on its own and how much "
                    + "each one costs: the surprise is usually the number, "
                    + "not the names."),

                ("Disattiva quello che non serve subito. Disattivare non è "
                    + "disinstallare: il programma resta installato e lo "
                    + "apri quando serve.",
                 "Turn off what is not needed right away. Turning it off is "
                    + "not uninstalling: the program stays installed and "
                    + "you open it when you need it."),

                ("Nel dubbio, lascialo com'è. Antivirus, driver audio e "
                    + "programmi del produttore del computer: meglio non "
                    + "toccarli.",
                 "When in doubt, leave it. Antivirus, audio drivers and the "
                    + "computer manufacturer's own programs are better left "
                    + "alone."),

                ("Riaccendi e misura di nuovo: la differenza si vede dalla "
                    + "seconda accensione in poi, non dalla prima.",
                 "Restart and measure again: the difference shows from the "
                    + "second startup on, not the first.")
            ],
            QuandoNonServeIt = "Se il computer è lento anche molto dopo "
                + "essersi acceso, l'avvio non è la causa: il problema è "
                + "generale e va guardato con la guida sulla lentezza.",
            QuandoNonServeEn = "If the computer is still slow long after "
                + "it has started, startup is not the cause: the problem "
                + "is general and belongs to the guide on slowness.",
            Destinazioni = ["avvio", "riparazioni"],
            Parole = "accensione lenta avvio boot ci mette minuti tarda a "
                + "partire accende piano"
        },
        new()
        {
            Chiave = "foto-video-occupano",
            Gruppo = GruppoGuida.Lentezza,
            Icona = "Image24",
            TitoloIt = "Foto e video occupano tutto",
            TitoloEn = "Photos and videos are taking up everything",
            PercheIt = "Una foto fatta col telefono pesa fra i tre e i "
                + "dieci megabyte, un video girato con lo stesso telefono "
                + "anche un gigabyte al minuto. Non serve accumularne molte "
                + "per riempire un disco, e quasi sempre il grosso sta in "
                + "poche cartelle: quella delle immagini, quella dei "
                + "download, e le copie fatte per sicurezza che nessuno ha "
                + "più riaperto.",
            PercheEn = "A photo taken with a phone takes up between three "
                + "and ten megabytes, a video shot with the same phone can "
                + "be a gigabyte a minute. It does not take many to fill a "
                + "disk, and the bulk is almost always in a few folders: "
                + "the pictures one, the downloads one, and the copies made "
                + "just in case that nobody ever opened again.",
            Passi =
            [
                ("Guarda come è diviso il disco. Prima di cancellare "
                    + "qualcosa, scopri dove sono finiti i gigabyte: la "
                    + "cartella colpevole quasi mai è quella che si "
                    + "sospetta.",
                 "Look at how the disk is divided. Before deleting anything "
                    + "it pays to know where the gigabytes went: the guilty "
                    + "folder is almost never the one suspected."),

                ("Parti dai file più grandi. Dieci video da un gigabyte "
                    + "liberano più spazio di diecimila documenti, e sono "
                    + "dieci decisioni invece di diecimila.",
                 "Start with the largest files. Ten one-gigabyte videos "
                    + "free more space than ten thousand documents, and "
                    + "they are ten decisions instead of ten thousand."),

                ("Poi i doppioni: le foto scaricate due volte, le cartelle "
                    + "copiate per sicurezza. Il confronto è sul contenuto "
                    + "e non sul nome, e le coppie vengono mostrate senza "
                    + "cancellare niente.",
                 "Then the duplicates: photos downloaded twice, folders "
                    + "copied just in case. The comparison is on content "
                    + "and not on name, and the pairs are shown without "
                    + "deleting anything."),

                ("Quello che si vuole tenere ma non serve tutti i giorni va "
                    + "spostato su un disco esterno, non cancellato. Lo "
                    + "spazio che torna è lo stesso.",
                 "What is worth keeping but not needed every day should be "
                    + "moved to an external disk, not deleted. The space "
                    + "recovered is the same.")
            ],
            QuandoNonServeIt = "Se lo spazio manca su un disco dove non ci "
                + "sono né foto né video, questa guida non c'entra: segui "
                + "quella sullo spazio in generale.",
            QuandoNonServeEn = "If the space is missing on a disk holding "
                + "neither photos nor videos, this guide does not apply: "
                + "follow the one on disk space in general.",
            Destinazioni = ["spazio-disco"],
            Parole = "foto video occupano spazio immagini filmati cartelle "
                + "grandi doppioni duplicati gigabyte"
        },
        new()
        {
            Chiave = "windows-errori",
            Gruppo = GruppoGuida.ErroriEBlocchi,
            Icona = "Wrench24",
            TitoloIt = "Windows dà errori strani o si comporta male",
            TitoloEn = "Windows gives odd errors or misbehaves",
            PercheIt = "Windows è fatto di migliaia di file di sistema. Se "
                + "qualcuno si danneggia, per uno spegnimento brusco o per "
                + "un aggiornamento finito male, il computer continua ad "
                + "accendersi ma qualcosa smette di funzionare: una "
                + "finestra che non si apre, un errore che torna sempre "
                + "nello stesso punto, un'impostazione che non si lascia "
                + "cambiare.",
            PercheEn = "Windows is made of thousands of system files. If "
                + "one gets damaged, from an abrupt shutdown or an update "
                + "gone wrong, the computer still starts but something "
                + "stops working: a window that will not open, an error "
                + "that comes back at the same point every time, a setting "
                + "that refuses to change.",
            Passi =
            [
                ("Guarda se l'errore capita sempre nello stesso momento. "
                    + "Se succede solo aprendo un programma, il problema è "
                    + "quel programma e non Windows.",
                 "Check whether the error always happens at the same "
                    + "moment. If it only happens when opening one program, "
                    + "that program is the problem, not Windows."),

                ("Fai il controllo dei file di Windows, che è il rimedio "
                    + "più sicuro: confronta i file di sistema con "
                    + "l'originale di Microsoft e rimette a posto quelli "
                    + "diversi. Non tocca documenti, foto e programmi "
                    + "installati.",
                 "Run the Windows file check, the safest remedy: it "
                    + "compares the system files with Microsoft's "
                    + "originals and puts back the ones that differ. It "
                    + "doesn't touch documents, photos or installed "
                    + "programs."),

                ("Lascialo finire. Alla fine dice se ha trovato danni e "
                    + "se è riuscito a ripararli.",
                 "Let it finish. At the end it says whether it found "
                    + "damage and whether it managed to repair it."),

                ("Se dichiara danni che non è riuscito a riparare, il "
                    + "passo dopo è il ripristino dei componenti: c'è una "
                    + "guida apposta.",
                 "If it reports damage it could not repair, the next step "
                    + "is the component restore: there is a guide for it.")
            ],
            QuandoNonServeIt = "Se il computer è soltanto lento, senza "
                + "errori, questo controllo non cambia niente: la lentezza "
                + "ha altre cause.",
            QuandoNonServeEn = "If the computer is merely slow, with no "
                + "errors, this check changes nothing: slowness has other "
                + "causes.",
            Esegue = AzioneGuida.ControlloFileWindows,
            EtichettaAzioneIt = "Controlla i file di Windows",
            EtichettaAzioneEn = "Check the Windows files",
            DurataIt = "Dai 5 ai 15 minuti. Il computer resta utilizzabile "
                + "mentre lavora.",
            DurataEn = "From 5 to 15 minutes. The computer stays usable "
                + "while it runs.",
            PuntoDiRipristino = true,
            DettagliTecniciIt = "Strumento ufficiale di Microsoft: il "
                + "controllo dei file di sistema. BraleTra non ci mette "
                + "niente di suo, lo avvia così com'è, e l'avanzamento si "
                + "vede per intero nella finestra che si apre.",
            DettagliTecniciEn = "Official Microsoft tool: the system file "
                + "check. BraleTra adds nothing of its own, it runs the "
                + "tool exactly as it is, and the full progress is visible "
                + "in the window that opens.",
            Parole = "errore errori strani windows non funziona finestra "
                + "non si apre impostazione bloccata sfc riparare windows"
        },
        new()
        {
            Chiave = "controllo-non-basta",
            Gruppo = GruppoGuida.ErroriEBlocchi,
            Icona = "WindowWrench24",
            TitoloIt = "Il controllo dei file non è bastato",
            TitoloEn = "The file check was not enough",
            PercheIt = "Il controllo dei file ripara confrontando con una "
                + "copia di riferimento tenuta sul computer. Se quella "
                + "copia è a sua volta danneggiata, il controllo trova i "
                + "danni ma non ha con cosa ripararli, e lo dice. Il "
                + "ripristino dei componenti rifà la copia di riferimento "
                + "scaricando da Microsoft i pezzi che mancano.",
            PercheEn = "The file check repairs by comparing against a "
                + "reference copy kept on the computer. If that copy is "
                + "damaged too, the check finds the damage but has nothing "
                + "to repair it with, and says so. The component restore "
                + "rebuilds the reference copy by downloading the missing "
                + "parts from Microsoft.",
            Passi =
            [
                ("Serve una connessione a internet, perché i pezzi "
                    + "mancanti vengono scaricati da Microsoft.",
                 "An internet connection is needed, because the missing "
                    + "parts are downloaded from Microsoft."),

                ("Chiudi i programmi aperti e non spegnere il computer "
                    + "mentre lavora.",
                 "Close open programs and don't shut the computer down "
                    + "while it works."),

                ("Al termine rifai il controllo dei file: adesso ha con "
                    + "cosa riparare, ed è quello il giro che chiude il "
                    + "lavoro.",
                 "When it is done, run the file check again: now it has "
                    + "something to repair with, and that is the pass that "
                    + "finishes the job."),

                ("Se anche dopo questo giro gli errori restano identici, "
                    + "il problema non è nei file di Windows: guarda il "
                    + "disco.",
                 "If the errors are identical even after this pass, the "
                    + "problem is not in the Windows files: look at the "
                    + "disk.")
            ],
            QuandoNonServeIt = "Se il controllo dei file non è mai stato "
                + "fatto, parti da quello: è più rapido e nella maggior "
                + "parte dei casi basta.",
            QuandoNonServeEn = "If the file check has never been run, "
                + "start there: it is quicker and in most cases it is "
                + "enough.",
            Esegue = AzioneGuida.RipristinoComponenti,
            EtichettaAzioneIt = "Ripristina i componenti",
            EtichettaAzioneEn = "Restore the components",
            DurataIt = "Dai 10 ai 30 minuti, a seconda della connessione. "
                + "Il computer resta utilizzabile.",
            DurataEn = "From 10 to 30 minutes, depending on the connection. "
                + "The computer stays usable.",
            PuntoDiRipristino = true,
            DettagliTecniciIt = "Strumento ufficiale di Microsoft: il "
                + "ripristino dell'archivio dei componenti di Windows.",
            DettagliTecniciEn = "Official Microsoft tool: the restore of "
                + "the Windows component store.",
            Parole = "danni non riparati controllo fallito componenti "
                + "windows danneggiato dism riparazione profonda"
        },
        new()
        {
            Chiave = "disco-rotto",
            Gruppo = GruppoGuida.ErroriEBlocchi,
            Icona = "Storage24",
            TitoloIt = "Il disco sembra rotto",
            TitoloEn = "The disk seems broken",
            AvvisoIt = "Se sul disco ci sono dati importanti e non ne esiste "
                + "una copia, la copia va fatta prima di qualsiasi "
                + "controllo. Un disco che sta cedendo può peggiorare "
                + "proprio mentre lo si verifica.",
            AvvisoEn = "If the disk holds important data and no copy of it "
                + "exists, make the copy before any check. A failing disk "
                + "can get worse during the very check meant to help it.",
            PercheIt = "Un disco che comincia a cedere si annuncia quasi "
                + "sempre allo stesso modo: file che non si aprono più, il "
                + "computer che si blocca per qualche secondo senza "
                + "motivo, cartelle che spariscono, rumori nuovi nei dischi "
                + "meccanici. La verifica controlla che l'elenco dei file "
                + "e le zone in cui sono scritti siano coerenti, e mette da "
                + "parte le zone che non rispondono più.",
            PercheEn = "A disk starting to fail almost always announces "
                + "itself the same way: files that no longer open, the "
                + "computer freezing for a few seconds for no reason, "
                + "folders that vanish, new noises on mechanical disks. "
                + "The check verifies that the file list and the areas "
                + "they are written in agree, and sets aside the areas "
                + "that no longer respond.",
            Passi =
            [
                ("Prima la copia dei dati che contano. È l'unico passo "
                    + "che non si può recuperare se si salta.",
                 "First, copy the data that matters. It's the only step "
                    + "that can't be made up for if skipped."),

                ("Poi guarda lo stato di salute che il disco dichiara di "
                    + "sé, in “Hardware e dischi”, scheda “Salute dei "
                    + "dischi”. Se i contatori sono già fuori norma il "
                    + "disco va sostituito, non riparato.",
                 "Then look at the health the disk reports about itself, "
                    + "in “Hardware and disks”, “Disk health” tab. If the "
                    + "counters are already out of range the disk needs "
                    + "replacing, not repairing."),

                ("La verifica sul disco dove è installato Windows non può "
                    + "partire subito: viene messa in coda e parte al "
                    + "riavvio successivo.",
                 "The check on the disk Windows is installed on cannot "
                    + "start immediately: it is queued and runs at the "
                    + "next restart."),

                ("Durante la verifica il computer non è utilizzabile e "
                    + "non va spento. Su un disco grande, o già "
                    + "danneggiato, può volerci qualche ora.",
                 "During the check the computer can't be used and must "
                    + "not be turned off. On a large or already damaged "
                    + "disk it can take a few hours.")
            ],
            QuandoNonServeIt = "Se il disco è recente e non dà nessun "
                + "segno di problemi, la verifica non serve: è un "
                + "controllo lungo che si fa quando c'è un sospetto, non "
                + "per abitudine.",
            QuandoNonServeEn = "If the disk is recent and shows no sign of "
                + "trouble, the check is pointless: it is a long check to "
                + "run on suspicion, not out of habit.",
            Esegue = AzioneGuida.VerificaDisco,
            EtichettaAzioneIt = "Verifica il disco",
            EtichettaAzioneEn = "Check the disk",
            DurataIt = "Sul disco dove è installato Windows parte al "
                + "prossimo riavvio e può durare diverse ore, durante le "
                + "quali il computer non è utilizzabile.",
            DurataEn = "On the disk Windows is installed on it starts at "
                + "the next restart and can last several hours, during "
                + "which the computer is unusable.",
            PuntoDiRipristino = true,
            DettagliTecniciIt = "Strumento ufficiale di Microsoft: il "
                + "controllo del disco, eseguito sul disco C con la "
                + "riparazione degli errori trovati.",
            DettagliTecniciEn = "Official Microsoft tool: the disk check, "
                + "run on drive C with repair of the errors it finds.",
            Parole = "disco rotto guasto danneggiato file non si aprono "
                + "si blocca pianta rumore ticchettio chkdsk settori"
        },
        new()
        {
            Chiave = "si-blocca",
            Gruppo = GruppoGuida.ErroriEBlocchi,
            Icona = "Warning24",
            TitoloIt = "Si blocca o si chiude da solo",
            TitoloEn = "It freezes or closes by itself",
            PercheIt = "Quando un programma sparisce senza dire niente, o "
                + "il computer si riavvia da solo, Windows scrive comunque "
                + "cosa è successo nel registro eventi: l'ora esatta, il "
                + "programma coinvolto e il tipo di errore. È l'unica "
                + "traccia che resta, e dice quasi sempre se il problema è "
                + "un programma solo o qualcosa di più profondo.",
            PercheEn = "When a program disappears without a word, or the "
                + "computer restarts on its own, Windows writes down what "
                + "happened anyway: the exact time, the program involved "
                + "and the kind of error. It is the only trace left, and "
                + "it almost always tells whether the problem is one "
                + "program or something deeper.",
            Passi =
            [
                ("Guarda gli errori registrati e l'ora in cui sono "
                    + "capitati. Un errore isolato di mesi fa non conta: "
                    + "quello che conta è cosa si ripete.",
                 "Look at the recorded errors and the time they happened. "
                    + "An isolated error from months ago does not count: "
                    + "what counts is what repeats."),

                ("Se torna sempre lo stesso nome di programma, il problema "
                    + "è quel programma: aggiornalo o toglilo, senza "
                    + "toccare Windows.",
                 "If the same program name keeps coming back, that program "
                    + "is the problem: update it or remove it, rather than "
                    + "touching Windows."),

                ("Se il computer si riavvia da solo con la schermata blu, "
                    + "o se gli errori riguardano parti diverse ogni volta, "
                    + "la causa è probabilmente nell'hardware: memoria, "
                    + "disco o alimentazione.",
                 "If the computer restarts on its own with a blue screen, "
                    + "or the errors involve different parts each time, "
                    + "the cause is probably in the hardware: memory, disk "
                    + "or power supply."),

                ("Se i blocchi sono cominciati dopo un aggiornamento, c'è "
                    + "una guida apposta per tornare indietro.",
                 "If the freezes started after an update, there is a guide "
                    + "for going back.")
            ],
            QuandoNonServeIt = "Se a chiudersi è sempre e solo lo stesso "
                + "programma appena installato, il registro eventi dirà "
                + "quello che si sa già: reinstallalo, o cercane una "
                + "versione più recente.",
            QuandoNonServeEn = "If the only thing closing is one "
                + "just-installed program, the event log will say what is "
                + "already known: reinstall it, or look for a newer "
                + "version.",
            Destinazioni = ["log"],
            Parole = "si blocca si chiude da solo crash schermata blu bsod "
                + "si riavvia impallato freeze piantato"
        },
        new()
        {
            Chiave = "aggiornamenti-fermi",
            Gruppo = GruppoGuida.ErroriEBlocchi,
            Icona = "ArrowDownload24",
            TitoloIt = "Gli aggiornamenti non si installano",
            TitoloEn = "Updates will not install",
            PercheIt = "Windows scarica gli aggiornamenti in un magazzino "
                + "sul disco e li installa da lì. Se un file di quel "
                + "magazzino arriva rotto, o se lo spazio finisce a metà "
                + "scaricamento, il tentativo fallisce e riparte identico "
                + "la volta dopo: lo stesso file rotto, lo stesso errore. "
                + "Da soli quei tentativi non si sbloccano mai.",
            PercheEn = "Windows downloads updates into a download folder "
                + "on the disk and installs them from there. If a file in "
                + "that folder arrives broken, or the space runs out "
                + "mid-download, the attempt fails and starts again "
                + "identical next time: the same broken file, the same "
                + "error. Left alone, those attempts never unblock "
                + "themselves.",
            Passi =
            [
                ("Controlla lo spazio libero: sotto qualche gigabyte gli "
                    + "aggiornamenti grandi non entrano, e il messaggio "
                    + "d'errore non lo dice.",
                 "Check the free space: below a few gigabytes the large "
                    + "updates do not fit, and the error message does not "
                    + "say so."),

                ("Svuota il magazzino degli aggiornamenti e riavvia i "
                    + "servizi che se ne occupano. È l'operazione che "
                    + "risolve la maggior parte dei casi, e non tocca "
                    + "niente di installato.",
                 "Empty the update download folder and restart the "
                    + "services that handle it. It's the step that solves "
                    + "most cases, and it touches nothing that's "
                    + "installed."),

                ("Riprova l'aggiornamento dalle impostazioni di Windows: "
                    + "il magazzino si riempie di nuovo, questa volta da "
                    + "zero.",
                 "Try the update again from the Windows settings: the "
                    + "folder fills up again, this time from scratch."),

                ("Se lo stesso aggiornamento fallisce ancora, cerca il suo "
                    + "numero: certi aggiornamenti hanno problemi noti e si "
                    + "installano a mano.",
                 "If the same update still fails, look up its number: some "
                    + "updates have known problems and can be installed by "
                    + "hand.")
            ],
            QuandoNonServeIt = "Se Windows dichiara il computer aggiornato "
                + "e non propone niente, non c'è niente da sbloccare: può "
                + "semplicemente non esserci nulla di nuovo per questa "
                + "versione.",
            QuandoNonServeEn = "If Windows declares the computer up to "
                + "date and offers nothing, there is nothing to unblock: "
                + "there may simply be nothing new for this version.",
            Destinazioni = ["riparazioni"],
            Parole = "aggiornamenti non si installano windows update "
                + "bloccato errore aggiornamento fallito riparte sempre"
        },
        new()
        {
            Chiave = "dopo-aggiornamento-peggio",
            Gruppo = GruppoGuida.ErroriEBlocchi,
            Icona = "History24",
            TitoloIt = "Dopo un aggiornamento va peggio",
            TitoloEn = "It got worse after an update",
            PercheIt = "Un aggiornamento cambia file di sistema e driver "
                + "tutti insieme. Quasi sempre non si nota niente; ogni "
                + "tanto un driver nuovo va peggio del vecchio su un "
                + "computer preciso, e da quel giorno qualcosa smette di "
                + "funzionare come prima. La cosa utile da sapere è che il "
                + "computer tiene traccia di cosa è cambiato, e quando.",
            PercheEn = "An update changes system files and drivers all at "
                + "once. Most of the time nothing is noticeable; every so "
                + "often a new driver behaves worse than the old one on "
                + "one particular computer, and from that day something "
                + "stops working as it did. The useful thing to know is "
                + "that the computer keeps track of what changed, and "
                + "when.",
            Passi =
            [
                ("Guarda cosa è cambiato negli ultimi giorni e confrontalo "
                    + "con il giorno in cui il problema è comparso. Se le "
                    + "due date coincidono, la causa è lì.",
                 "Look at what changed in the last few days and compare it "
                    + "with the day the problem appeared. If the two dates "
                    + "match, that is the cause."),

                ("Se il colpevole è un driver, spesso basta rimettere la "
                    + "versione precedente di quello, senza toccare il "
                    + "resto.",
                 "If a driver is to blame, putting back its previous "
                    + "version is often enough, without touching anything "
                    + "else."),

                ("Se il problema è comparso con un aggiornamento di "
                    + "Windows, torna a un punto di ripristino precedente a "
                    + "quella data. I documenti restano: tornano indietro "
                    + "impostazioni e programmi.",
                 "If the problem came with a Windows update, go back to a "
                    + "restore point from before that date. Documents stay: "
                    + "settings and programs are what go back."),

                ("Dopo essere tornato indietro, rimanda quell'aggiornamento "
                    + "di qualche settimana invece di disattivare gli "
                    + "aggiornamenti: quasi sempre esce una correzione.",
                 "After going back, postpone that update by a few weeks "
                    + "rather than disabling updates: a fix almost always "
                    + "follows.")
            ],
            QuandoNonServeIt = "Se il problema c'era anche prima "
                + "dell'aggiornamento, tornare indietro non lo risolve e "
                + "fa perdere le correzioni di sicurezza già installate.",
            QuandoNonServeEn = "If the problem was there before the update "
                + "too, going back does not solve it and gives up security "
                + "fixes already installed.",
            Destinazioni = ["salute-cambiato", "ripristino"],
            Parole = "dopo aggiornamento peggio prima andava meglio driver "
                + "nuovo tornare indietro punto di ripristino"
        },
        new()
        {
            Chiave = "file-cancellati",
            Gruppo = GruppoGuida.FileEProgrammi,
            Icona = "ArrowUndo24",
            TitoloIt = "File cancellati per sbaglio",
            TitoloEn = "Files deleted by mistake",
            AvvisoIt = "Più si continua a usare il computer, meno resta da "
                + "recuperare. Smetti di aprire programmi e cerca subito.",
            AvvisoEn = "The more the computer keeps being used, the less is "
                + "left to recover. Stop opening programs and search now.",
            PercheIt = "Cancellare un file non lo distrugge: toglie il suo "
                + "nome dall'elenco e dichiara libero lo spazio che "
                + "occupava. Il contenuto resta dov'era finché qualcos'altro "
                + "non ci scrive sopra, e da quel momento non c'è più modo "
                + "di riprenderlo. Ogni programma aperto, ogni pagina di "
                + "internet, ogni aggiornamento scrive qualcosa.",
            PercheEn = "Deleting a file does not destroy it: it removes "
                + "its name from the list and declares the space it used "
                + "as free. The content stays where it was until something "
                + "else writes over it, and from that moment there is no "
                + "way to get it back. Every program opened, every web "
                + "page, every update writes something.",
            Passi =
            [
                ("Guarda nel Cestino, che è dove i file cancellati "
                    + "finiscono quasi sempre. È immediato e risolve la "
                    + "maggior parte dei casi veri.",
                 "Look in the Recycle Bin, where deleted files almost "
                    + "always end up. It is instant and solves most real "
                    + "cases."),

                ("Se il Cestino è stato svuotato cerca sul disco: BraleTra "
                    + "legge la tabella dei file e ritrova quelli che "
                    + "risultano cancellati ma non ancora sovrascritti.",
                 "If the Recycle Bin has been emptied, search the disk: "
                    + "BraleTra reads the file table and finds the ones "
                    + "marked as deleted but not yet overwritten."),

                ("Salva i file ritrovati su un disco diverso da quello da "
                    + "cui li recuperi. Scrivere sullo stesso disco può "
                    + "cancellare proprio quello che si sta cercando.",
                 "Save the recovered files to a different disk from the "
                    + "one they come from. Writing to the same disk can "
                    + "erase the very thing being searched for."),

                ("Se i file erano su una chiavetta o su una scheda di "
                    + "memoria, toglila e ricollegala solo quando sei "
                    + "pronto a cercare: ogni collegamento scrive qualcosa.",
                 "If the files were on a USB drive or a memory card, "
                    + "unplug it and plug it back in only when ready to "
                    + "search: every connection writes something.")
            ],
            QuandoNonServeIt = "Se il file non è stato cancellato ma solo "
                + "spostato, o se una cartella sincronizzata con il cloud "
                + "è stata svuotata da un altro dispositivo, la ricerca "
                + "sul disco non serve: il file va cercato nel cloud o "
                + "nella cronologia di quel servizio.",
            QuandoNonServeEn = "If the file was not deleted but only "
                + "moved, or if a cloud-synced folder was emptied from "
                + "another device, searching the disk is pointless: look "
                + "in the cloud or in that service's history.",
            Destinazioni = ["recupero-file"],
            Parole = "cancellato per sbaglio eliminato file spariti foto "
                + "perse Cestino svuotato recuperare documenti persi"
        },
        new()
        {
            Chiave = "programma-non-si-disinstalla",
            Gruppo = GruppoGuida.FileEProgrammi,
            Icona = "Delete24",
            TitoloIt = "Un programma non si disinstalla",
            TitoloEn = "A program will not uninstall",
            PercheIt = "La disinstallazione non la esegue Windows: la "
                + "esegue un programma fornito da chi ha scritto il "
                + "software. Se quel programma è stato cancellato, o si è "
                + "danneggiato, Windows non ha più modo di togliere il "
                + "software e continua a elencarlo. Restano anche le "
                + "cartelle e le voci del Registro di sistema che a quel "
                + "punto non rimuove più nessuno.",
            PercheEn = "Windows does not perform the uninstall: a program "
                + "supplied by whoever wrote the software does. If that "
                + "program has been deleted or damaged, Windows has no way "
                + "left to remove the software and keeps listing it. The "
                + "folders and registry entries stay behind too, with "
                + "nobody left to remove them.",
            Passi =
            [
                ("Prova la disinstallazione normale: se parte, è la "
                    + "strada più pulita e va lasciata finire.",
                 "Try the normal uninstall: if it starts, it's the "
                    + "cleanest way and should be allowed to finish."),

                ("Se non parte o si ferma con un errore, togli il "
                    + "programma forzando la rimozione della sua voce e "
                    + "delle sue cartelle.",
                 "If it does not start or stops with an error, the program "
                    + "has to be removed by forcing the removal of its "
                    + "entry and its folders."),

                ("Dopo, cerca gli avanzi: cartelle rimaste e voci del "
                    + "Registro di sistema senza padrone. Sono quelli che "
                    + "fanno ricomparire il programma negli elenchi.",
                 "Afterwards, look for the leftovers: orphaned folders and "
                    + "registry entries. Those are what make the program "
                    + "reappear in the lists."),

                ("Se il programma era stato tolto tempo fa e gli avanzi "
                    + "sono rimasti, la ricerca degli avanzi vecchi sta in "
                    + "Disinstallazione, linguetta “Residui”: guarda "
                    + "indietro di novanta giorni, non solo alla "
                    + "disinstallazione appena fatta.",
                 "If the program was removed a while ago and the leftovers "
                    + "stayed, the search for old leftovers is in Uninstall "
                    + "programs, “Leftovers” tab: it looks back ninety "
                    + "days, not just at the uninstall just done."),

                ("Prima di forzare qualsiasi cosa, crea un punto di "
                    + "ripristino: togliere una voce sbagliata si annulla "
                    + "solo così.",
                 "Before forcing anything, create a restore point: "
                    + "removing the wrong entry can only be undone that "
                    + "way.")
            ],
            QuandoNonServeIt = "Se il programma è arrivato insieme al "
                + "computer ed è del produttore, prima di toglierlo scopri "
                + "cosa fa: certi gestiscono la tastiera, la webcam o la "
                + "garanzia.",
            QuandoNonServeEn = "If the program came with the computer from "
                + "its manufacturer, find out what it does before removing "
                + "it: some handle the keyboard, the webcam or the "
                + "warranty.",
            Destinazioni = ["disinstalla", "residui"],
            Parole = "non si disinstalla disinstallazione fallita programma "
                + "resta nell elenco rimuovere forzare avanzi residui"
        },
        new()
        {
            Chiave = "programmi-si-aprono-da-soli",
            Gruppo = GruppoGuida.FileEProgrammi,
            Icona = "Apps24",
            TitoloIt = "Si aprono programmi che nessuno ha aperto",
            TitoloEn = "Programs open that nobody opened",
            PercheIt = "Molti programmi, installandosi, si mettono "
                + "nell'elenco delle cose che Windows fa partire da sole "
                + "a ogni accensione. Quasi sempre è scritto in una "
                + "casella già spuntata durante l'installazione, che "
                + "nessuno legge. Da quel momento quel programma si apre "
                + "per conto suo, e sembra che il computer faccia di testa "
                + "sua.",
            PercheEn = "Many programs, as they install, add themselves to "
                + "the list of things Windows starts on its own at every "
                + "startup. It almost always comes from a pre-checked box "
                + "during installation that nobody reads. From then on "
                + "that program opens by itself, and the computer looks "
                + "like it has a mind of its own.",
            Passi =
            [
                ("Guarda l'elenco di cosa parte da solo: quasi sempre il "
                    + "programma che si apre è lì dentro, col suo nome.",
                 "Look at the list of what starts on its own: the program "
                    + "that opens is almost always in there, under its own "
                    + "name."),

                ("Disattivalo. Disattivare non è disinstallare: il "
                    + "programma resta installato e lo apri quando serve.",
                 "Turn it off. Turning it off is not uninstalling: the "
                    + "program stays installed and you open it when you "
                    + "need it."),

                ("Se il nome non è riconoscibile, lascialo com'è e "
                    + "cercalo prima: certi nomi strani sono componenti "
                    + "del produttore del computer.",
                 "If you don't recognize the name, leave it alone and look "
                    + "it up first: some odd names are components from the "
                    + "computer manufacturer."),

                ("Se invece a comparire sono finestre di pubblicità, "
                    + "l'elenco dell'avvio spesso non c'entra: la causa è "
                    + "un'estensione del browser, e c'è la guida sui "
                    + "sospetti di virus.",
                 "If what appears is advertising windows, the startup list "
                    + "often has nothing to do with it: the cause is a "
                    + "browser extension, and there is a guide on virus "
                    + "suspicions.")
            ],
            QuandoNonServeIt = "Se a riaprirsi sono le finestre che erano "
                + "aperte allo spegnimento, non è un programma indesiderato: "
                + "è un'impostazione di Windows che riapre le applicazioni "
                + "all'accesso.",
            QuandoNonServeEn = "If what reopens are the windows that were "
                + "open at shutdown, it is not an unwanted program: it is "
                + "a Windows setting that reopens applications at sign-in.",
            Destinazioni = ["avvio"],
            Parole = "si aprono da soli programmi che partono finestre che "
                + "compaiono pubblicita popup avvio automatico"
        },
        new()
        {
            Chiave = "dare-via-il-computer",
            Gruppo = GruppoGuida.FileEProgrammi,
            Icona = "LockClosed24",
            TitoloIt = "Devo vendere o regalare il computer",
            TitoloEn = "Selling or giving away the computer",
            AvvisoIt = "BraleTra cancella le proprie tracce, non i dati "
                + "personali. Documenti, foto e account di Windows "
                + "restano dove sono: per quelli serve la reimpostazione "
                + "di Windows, che si fa dalle impostazioni di sistema.",
            AvvisoEn = "BraleTra erases its own traces, not personal data. "
                + "Documents, photos and Windows accounts stay where they "
                + "are: those need a Windows reset, done from the system "
                + "settings.",
            PercheIt = "BraleTra tiene un diario locale del computer su "
                + "cui gira: misure, punteggi, cosa è cambiato nel tempo. "
                + "Serve a capire come sta il computer, e non esce mai da "
                + "lì. Se però il computer cambia proprietario, quel "
                + "diario racconta abitudini che non lo riguardano.",
            PercheEn = "BraleTra keeps a local history of the computer it "
                + "runs on: measurements, scores, what changed over time. "
                + "It serves to understand how the computer is doing, and "
                + "it never leaves the machine. If the computer changes "
                + "owner, though, that history reveals habits the new "
                + "owner has no need to know about.",
            Passi =
            [
                ("Se un telefono è collegato a questo computer, spegni il "
                    + "collegamento: Impostazioni di BraleTra, scheda "
                    + "Telefono, e conferma con “Spegni e cancella”. Il "
                    + "server cancella subito quello che ha di questo "
                    + "computer.",
                 "If a phone is connected to this computer, turn the "
                    + "connection off: BraleTra Settings, Phone tab, and "
                    + "confirm with “Turn off and delete”. The server "
                    + "deletes what it has about this computer right away."),

                ("Disinstalla BraleTra con il pulsante “Disinstalla "
                    + "BraleTra” delle Impostazioni di BraleTra e, alla "
                    + "domanda “Cancellare anche i dati di BraleTra?”, "
                    + "scegli “Cancella anche i dati”. È così che se ne va "
                    + "il diario, insieme al resto.",
                 "Uninstall BraleTra with the “Uninstall BraleTra” button "
                    + "in the BraleTra Settings and, when asked “Also "
                    + "delete the BraleTra data?”, choose “Delete the "
                    + "data too”. That's how the history goes away, along "
                    + "with the rest."),

                ("Per i dati personali il modo è uno solo: la "
                    + "reimpostazione di Windows con la rimozione dei "
                    + "file. Prima fai una copia di quello che vuoi "
                    + "tenere.",
                 "For personal data there is only one way: a Windows "
                    + "reset that removes the files. Make a copy of what "
                    + "is worth keeping first.")
            ],
            QuandoNonServeIt = "Se il computer resta in casa e cambia "
                + "soltanto chi lo usa, azzerare il diario fa perdere lo "
                + "storico senza guadagnare niente: basta un account di "
                + "Windows separato.",
            QuandoNonServeEn = "If the computer stays in the house and "
                + "only the person using it changes, deleting the history "
                + "throws it away for nothing: a separate Windows account "
                + "is enough.",
            Destinazioni = ["impostazioni"],
            Parole = "dare via vendere il computer regalare azzerare "
                + "diario cancellare i dati cambio proprietario "
                + "reimpostare windows"
        },
        new()
        {
            Chiave = "internet-non-va",
            Gruppo = GruppoGuida.Periferiche,
            Icona = "Globe24",
            TitoloIt = "Non si apre nessun sito",
            TitoloEn = "No website will open",
            PercheIt = "Fra il computer e un sito ci sono tre pezzi che "
                + "possono rompersi per conto loro: il collegamento vero "
                + "e proprio, la rubrica che trasforma il nome del sito "
                + "nel suo indirizzo, e le impostazioni di rete di "
                + "Windows. Quando il collegamento risulta attivo ma non "
                + "si apre niente, il guasto è quasi sempre in uno degli "
                + "ultimi due.",
            PercheEn = "Between the computer and a website there are three "
                + "pieces that can break on their own: the connection "
                + "itself, the address book that turns a site name into "
                + "its address, and the Windows network settings. When the "
                + "connection looks active but nothing opens, the fault is "
                + "almost always in one of the last two.",
            Passi =
            [
                ("Prova da un altro dispositivo sulla stessa rete. Se non "
                    + "va nemmeno lì, il problema è del collegamento o del "
                    + "modem, e sul computer non c'è niente da sistemare.",
                 "Try from another device on the same network. If it does "
                    + "not work there either, the problem is the "
                    + "connection or the modem, and there is nothing to fix "
                    + "on the computer."),

                ("Se sugli altri dispositivi funziona, riavvia il "
                    + "collegamento e ripulisci la rubrica degli indirizzi: "
                    + "sono le due cose che risolvono la maggior parte dei "
                    + "casi.",
                 "If it works on the other devices, restart the connection "
                    + "and clear the address book: those two things solve "
                    + "most cases."),

                ("Se ancora non va, rimetti a posto le impostazioni di rete "
                    + "di Windows. Le reti Wi-Fi salvate vanno reinserite "
                    + "dopo: tieni sottomano la password.",
                 "If it still does not work, reset the Windows network "
                    + "settings. Saved wireless networks have to be entered "
                    + "again afterwards, so keep the password at hand."),

                ("Dopo il ripristino serve un riavvio, altrimenti le "
                    + "impostazioni nuove non valgono davvero.",
                 "After the reset a restart is needed, otherwise the new "
                    + "settings do not really take effect.")
            ],
            QuandoNonServeIt = "Se non si aprono solo alcuni siti e gli "
                + "altri funzionano, la rete sta bene: la causa è quel "
                + "sito, un blocco impostato da qualcuno, oppure "
                + "un'estensione del browser.",
            QuandoNonServeEn = "If only some sites fail to open and the "
                + "others work, the network is fine: the cause is that "
                + "site, a block someone set up, or a browser extension.",
            Destinazioni = ["riparazioni"],
            Parole = "internet non va rete wifi non naviga siti non si "
                + "aprono dns connessione assente senza internet"
        },
        new()
        {
            Chiave = "stampante-non-stampa",
            Gruppo = GruppoGuida.Periferiche,
            Icona = "Print24",
            TitoloIt = "La stampante non stampa",
            TitoloEn = "The printer will not print",
            PercheIt = "Quando si stampa, il documento non va alla stampante: "
                + "va in una coda gestita da Windows, che la svuota un "
                + "lavoro alla volta. Se un lavoro si inceppa, la coda si "
                + "ferma e tutto quello che arriva dopo resta fermo dietro "
                + "di lui. La stampante sembra rotta, e in realtà non ha "
                + "mai ricevuto niente.",
            PercheEn = "When something is printed, the document does not go "
                + "to the printer: it goes into a queue managed by "
                + "Windows, which empties it one job at a time. If a job "
                + "jams, the queue stops and everything arriving after it "
                + "waits behind. The printer looks broken, and in fact it "
                + "never received anything.",
            Passi =
            [
                ("Controlla che la stampante sia accesa, collegata e senza "
                    + "errori suoi: carta, inchiostro, sportello aperto.",
                 "Check that the printer is on, connected and free of its "
                    + "own errors: paper, ink, open cover."),

                ("Svuota la coda di stampa e riavvia il servizio che la "
                    + "gestisce. È l'operazione che sblocca quasi tutti i "
                    + "casi, e non fa perdere niente: i documenti si "
                    + "rimandano.",
                 "Empty the print queue and restart the service that "
                    + "manages it. It's the step that unblocks nearly every "
                    + "case, and nothing is lost: the documents can be sent "
                    + "again."),

                ("Riprova con una pagina di prova prima del documento vero: "
                    + "così si capisce se il problema era la coda o quel "
                    + "documento.",
                 "Try a test page before the real document: that shows "
                    + "whether the problem was the queue or that document."),

                ("Se la stampante risulta scollegata pur essendo accesa, il "
                    + "problema è il collegamento o il driver: c'è la guida "
                    + "sulle periferiche.",
                 "If the printer shows as disconnected while being on, the "
                    + "problem is the connection or the driver: there is a "
                    + "guide on devices.")
            ],
            QuandoNonServeIt = "Se la stampa esce ma viene male, sbiadita o "
                + "a righe, la coda non c'entra: sono inchiostro, toner o "
                + "testine, e si risolve sulla stampante.",
            QuandoNonServeEn = "If pages do come out but look bad, faded or "
                + "streaked, the queue is not involved: it is ink, toner "
                + "or print heads, and it is solved on the printer.",
            Destinazioni = ["riparazioni"],
            Parole = "stampante non stampa coda di stampa spooler stampa "
                + "bloccata lavori in coda non esce niente"
        },
        new()
        {
            Chiave = "periferica-non-funziona",
            Gruppo = GruppoGuida.Periferiche,
            Icona = "UsbPlug24",
            TitoloIt = "Una periferica non funziona",
            TitoloEn = "A device is not working",
            PercheIt = "Ogni pezzo collegato al computer ha bisogno di un "
                + "programma che gli faccia da interprete, il driver. "
                + "Windows tiene un codice di stato per ognuno: quando una "
                + "periferica smette di funzionare, lì resta scritto "
                + "perché. Quasi sempre è il driver che si è rotto o è "
                + "rimasto indietro, non il pezzo.",
            PercheEn = "Every piece connected to the computer needs a "
                + "program to act as its interpreter: the driver. Windows "
                + "keeps a status code for each one, and when a device "
                + "stops working the reason is written there. It is almost "
                + "always the driver that broke or fell behind, not the "
                + "hardware.",
            Passi =
            [
                ("Scollega e ricollega, se possibile su una porta diversa. "
                    + "Sembra banale ed è il caso più frequente di tutti.",
                 "Unplug it and plug it back in, on a different port if "
                    + "possible. It sounds trivial, but it's the most "
                    + "common case."),

                ("Guarda se ci sono aggiornamenti di driver in attesa: "
                    + "quelli delle periferiche arrivano spesso come "
                    + "aggiornamenti facoltativi, che Windows non installa "
                    + "da solo.",
                 "Check whether any driver updates are waiting: device "
                    + "drivers often arrive as optional updates, which "
                    + "Windows does not install on its own."),

                ("Se la periferica ha smesso di funzionare da un giorno "
                    + "preciso, rimetti il driver precedente invece di "
                    + "cercarne uno nuovo.",
                 "If the device stopped working on a specific day, put back "
                    + "the previous driver rather than hunting for a new "
                    + "one."),

                ("Per stampanti e rete ci sono guide dedicate; per "
                    + "l'audio c'è la scheda Audio in Riparazioni.",
                 "Printers and network have their own guides; for audio "
                    + "there is the Audio card in Repairs.")
            ],
            QuandoNonServeIt = "Se la periferica non risulta collegata su "
                + "nessun computer, il driver non c'entra: sono il cavo, "
                + "l'alimentazione o il pezzo stesso.",
            QuandoNonServeEn = "If the device is not detected on any "
                + "computer, the driver is not involved: it's the cable, "
                + "the power or the hardware itself.",
            Destinazioni = ["riparazioni", "updates"],
            Parole = "periferica non funziona driver webcam microfono audio "
                + "non si sente tastiera mouse usb non riconosciuta"
        },
        new()
        {
            Chiave = "batteria-dura-poco",
            Gruppo = GruppoGuida.CaloreEBatteria,
            Icona = "BatteryCharge24",
            TitoloIt = "La batteria dura poco",
            TitoloEn = "The battery runs down quickly",
            PercheIt = "Due cose diverse si presentano allo stesso modo. La "
                + "prima è il consumo: schermo luminoso, programmi che "
                + "lavorano in sottofondo, impostazioni tarate sulla "
                + "potenza invece che sulla durata. La seconda è l'usura: "
                + "dopo qualche centinaio di ricariche una batteria tiene "
                + "meno carica di quando era nuova, e nessuna impostazione "
                + "la fa tornare indietro.",
            PercheEn = "Two different things look the same. The first is "
                + "consumption: a bright screen, programs working in the "
                + "background, settings tuned for power instead of "
                + "endurance. The second is wear: after a few hundred "
                + "charges a battery holds less than when it was new, and "
                + "no setting brings that back.",
            Passi =
            [
                ("Guarda quanta carica tiene oggi rispetto a quando era "
                    + "nuova: la scheda Batteria delle Riparazioni lo "
                    + "dice. Sotto l'ottanta per cento si sente, sotto il "
                    + "sessanta è consumata e il resto della guida serve a "
                    + "poco.",
                 "Look at how much charge it holds today compared with when "
                    + "it was new: the Battery card in Repairs says so. "
                    + "Below eighty percent it shows, below sixty it is "
                    + "worn and the rest of this guide will not help much."),

                ("Se l'usura è bassa passa al consumo: piano energetico "
                    + "verso il risparmio, luminosità più bassa, effetti "
                    + "visivi ridotti.",
                 "If wear is low, move on to consumption: power plan "
                    + "towards saving, lower brightness, reduced visual "
                    + "effects."),

                ("Poi guarda cosa lavora in sottofondo: sincronizzazioni, "
                    + "aggiornatori, programmi rimasti aperti. Sono i "
                    + "consumi che non si vedono.",
                 "Then look at what works in the background: sync tools, "
                    + "updaters, programs left open. Those are the drains "
                    + "nobody sees."),

                ("Se la batteria è consumata davvero, l'unica cosa che la "
                    + "fa tornare come prima è sostituirla.",
                 "If the battery really is worn, the only thing that "
                    + "brings it back is replacing it.")
            ],
            QuandoNonServeIt = "Su un computer fisso non c'è nessuna "
                + "batteria da far durare: le stesse impostazioni servono "
                + "semmai a consumare meno corrente, che è un'altra cosa.",
            QuandoNonServeEn = "On a desktop there is no battery to make "
                + "last: the same settings serve at most to draw less "
                + "power, and that's a different matter.",
            Destinazioni = ["riparazioni", "prest"],
            Parole = "batteria dura poco si scarica subito autonomia "
                + "portatile alimentazione risparmio energia usura"
        },
        new()
        {
            Chiave = "pc-scalda",
            Gruppo = GruppoGuida.CaloreEBatteria,
            Icona = "Temperature24",
            TitoloIt = "Il computer scalda e la ventola gira forte",
            TitoloEn = "The computer runs hot and the fan spins up",
            AvvisoIt = "Questa guida misura e spiega, non risolve. Pulire "
                + "una ventola o rifare la pasta termica sono lavori che si "
                + "fanno con le mani: nessun programma li fa.",
            AvvisoEn = "This guide measures and explains, it does not fix. "
                + "Cleaning a fan or redoing thermal paste are jobs done by "
                + "hand: no program does them.",
            PercheIt = "La ventola gira forte quando qualcosa dentro sta "
                + "scaldando, ed è il suo mestiere. Il calore ha due "
                + "cause: un programma che lavora al massimo, oppure il "
                + "raffreddamento che non riesce più a portare via il "
                + "calore perché le prese d'aria sono piene di polvere. "
                + "La prima si vede dai numeri, la seconda si sente al "
                + "tatto.",
            PercheEn = "The fan spins up when something inside is heating, "
                + "and that is its job. Heat has two causes: a program "
                + "working flat out, or cooling that can no longer carry "
                + "the heat away because the air vents are full of dust. "
                + "The first shows in the numbers, the second is felt by "
                + "hand.",
            Passi =
            [
                ("Guarda le temperature e cosa sta lavorando nello stesso "
                    + "momento. Se la ventola gira forte mentre un "
                    + "programma è al massimo, il computer sta facendo il "
                    + "suo lavoro.",
                 "Look at the temperatures and at what is working at the "
                    + "same moment. If the fan runs while a program is at "
                    + "full tilt, the computer is doing its job."),

                ("Se la ventola gira forte anche a computer fermo, guarda "
                    + "cosa è attivo in sottofondo: è lì che si trovano gli "
                    + "aggiornatori e le sincronizzazioni.",
                 "If the fan runs even with the computer idle, look at "
                    + "what is going on in the background: that is where "
                    + "updaters and sync tools hide."),

                ("Se le temperature restano alte anche senza niente in "
                    + "esecuzione, il raffreddamento non ce la fa: prese "
                    + "d'aria da liberare, polvere da togliere, computer "
                    + "da non tenere su coperte o divani.",
                 "If temperatures stay high with nothing running, the "
                    + "cooling cannot keep up: clear the vents, remove the "
                    + "dust, and keep the computer off blankets and sofas."),

                ("Un computer che si spegne da solo quando scalda non va "
                    + "usato così: si sta proteggendo, e ogni volta il "
                    + "rischio aumenta.",
                 "A computer that turns itself off when hot shouldn't be "
                    + "used like that: it's protecting itself, and the "
                    + "risk grows every time.")
            ],
            QuandoNonServeIt = "Se la ventola gira forte soltanto durante "
                + "i giochi o l'esportazione di un video, non c'è niente "
                + "da correggere: è proprio il momento in cui deve farlo.",
            QuandoNonServeEn = "If the fan only runs during games or while "
                + "exporting a video, there is nothing to correct: that is "
                + "exactly when it should run.",
            Destinazioni = ["riparazioni", "stato"],
            Parole = "scalda caldo ventola rumore ventole temperature "
                + "gradi surriscaldamento si spegne da solo"
        },
        new()
        {
            Chiave = "paura-perdere-foto",
            Gruppo = GruppoGuida.Sicurezza,
            Icona = "DocumentSave24",
            TitoloIt = "Paura di perdere le foto",
            TitoloEn = "Worried about losing your photos",
            AvvisoIt = "Una copia sola non è un backup. Se le foto stanno "
                + "soltanto sul computer, un disco che cede le porta via "
                + "tutte insieme.",
            AvvisoEn = "A single copy is not a backup. If the photos are "
                + "only on the computer, a failing disk takes them all at "
                + "once.",
            PercheIt = "I dischi non avvisano prima di rompersi, e i furti "
                + "e gli allagamenti nemmeno. La regola che usano i tecnici "
                + "è semplice: tre copie in tutto, su due supporti diversi, "
                + "di cui una lontana da casa. Non serve comprare niente di "
                + "complicato: bastano un disco esterno e un servizio "
                + "cloud.",
            PercheEn = "Disks give no warning before they fail, and neither "
                + "do thefts and floods. The rule technicians use is "
                + "simple: three copies in all, on two different kinds of "
                + "storage, one of them away from home. Nothing "
                + "complicated needs buying: an external disk and an "
                + "online service are enough.",
            Passi =
            [
                ("Decidi cosa conta davvero. Quasi sempre sono foto, "
                    + "documenti e qualche cartella di lavoro: non serve "
                    + "copiare tutto il computer.",
                 "Decide what really matters. It is almost always photos, "
                    + "documents and a few work folders: there is no need "
                    + "to copy the whole computer."),

                ("Imposta una copia automatica su un disco esterno. Una "
                    + "copia che va fatta a mano non si fa mai.",
                 "Set up an automatic copy to an external disk. A copy "
                    + "that has to be made by hand never gets made."),

                ("Tieni una seconda copia fuori casa, in rete o su un disco "
                    + "lasciato altrove: serve per furto, incendio e "
                    + "allagamento, non per il disco che si rompe.",
                 "Keep a second copy away from home, online or on a disk "
                    + "left elsewhere: it is for theft, fire and flood, not "
                    + "for the disk that fails."),

                ("Ogni tanto prova a riaprire un file dalla copia. Un "
                    + "backup mai provato potrebbe non funzionare quando "
                    + "serve.",
                 "Every so often, try reopening a file from the copy. A "
                    + "backup that has never been tested may not work when "
                    + "you need it.")
            ],
            QuandoNonServeIt = "Se le foto sono già sincronizzate con un "
                + "servizio cloud e la sincronizzazione funziona, una "
                + "copia c'è già: manca semmai la seconda. Controlla però "
                + "che la cartella non si svuoti da sola quando si cancella "
                + "da un altro dispositivo.",
            QuandoNonServeEn = "If the photos are already synced with an "
                + "online service and the sync works, one copy exists: "
                + "what is missing is the second. Do check, though, that "
                + "the folder does not empty itself when something is "
                + "deleted from another device.",
            Destinazioni = ["backup"],
            Parole = "paura di perdere le foto backup copia di sicurezza "
                + "salvare documenti disco esterno proteggere ricordi"
        },
        new()
        {
            Chiave = "sospetto-virus",
            Gruppo = GruppoGuida.Sicurezza,
            Icona = "ShieldError24",
            TitoloIt = "Forse c'è un virus",
            TitoloEn = "Suspected virus",
            AvvisoIt = "BraleTra non è un antivirus e non fa finta di "
                + "esserlo. Questa guida serve a capire se il sospetto è "
                + "fondato, e porta dove il controllo si fa davvero.",
            AvvisoEn = "BraleTra is not an antivirus and does not pretend to "
                + "be one. This guide is here to tell whether the suspicion "
                + "is founded, and it leads to where the check is really "
                + "done.",
            PercheIt = "Quasi tutti i segni che fanno pensare a un virus "
                + "hanno cause più banali. Le pubblicità che si aprono da "
                + "sole arrivano quasi sempre da un'estensione del browser "
                + "installata insieme a qualcos'altro; un computer "
                + "improvvisamente lentissimo, il più delle volte, ha "
                + "soltanto il disco pieno o troppi programmi "
                + "all'accensione.",
            PercheEn = "Nearly every sign that suggests a virus has a more "
                + "ordinary cause. Ads that open by themselves almost "
                + "always come from a browser extension installed alongside "
                + "something else; a suddenly very slow computer, most of "
                + "the time, simply has a full disk or too many programs "
                + "at startup.",
            Passi =
            [
                ("I segni che valgono un sospetto vero: richieste di "
                    + "denaro per riavere i propri file, documenti che non "
                    + "si aprono più e hanno un'estensione mai vista, la "
                    + "pagina iniziale del browser che torna cambiata anche "
                    + "dopo averla rimessa a posto, la protezione di "
                    + "Windows spenta senza che nessuno l'abbia spenta.",
                 "The signs worth a real suspicion: demands for money to "
                    + "get your own files back, documents that no longer "
                    + "open and carry an extension never seen before, a "
                    + "browser home page that comes back changed even "
                    + "after being set right, Windows protection turned off "
                    + "when nobody turned it off."),

                ("I segni che di solito non sono un virus: il computer "
                    + "lento, la ventola che gira forte, un programma che "
                    + "si chiude da solo. Per questi ci sono le altre "
                    + "guide.",
                 "The signs that usually are not a virus: a slow computer, "
                    + "a fan running hard, a program closing on its own. "
                    + "The other guides cover those."),

                ("Il controllo si fa con Sicurezza di Windows, che è "
                    + "compresa in Windows e si aggiorna insieme a "
                    + "Windows. Va scelta l'analisi completa, non quella "
                    + "rapida.",
                 "The check is done with Windows Security, which comes "
                    + "with Windows and is updated along with it. Choose "
                    + "the full scan, not the quick one."),

                ("Se il controllo trova qualcosa e non riesce a toglierlo, "
                    + "o se sono comparse richieste di denaro, il computer "
                    + "va spento e portato da un tecnico: da quel punto in "
                    + "poi ogni tentativo fatto da soli può peggiorare la "
                    + "situazione.",
                 "If the scan finds something and cannot remove it, or if "
                    + "demands for money have appeared, turn the computer "
                    + "off and take it to a technician: from that point on, "
                    + "every attempt made alone can make things worse.")
            ],
            QuandoNonServeIt = "Se il computer funziona normalmente e il "
                + "sospetto nasce solo da un messaggio visto su una pagina "
                + "di internet, quel messaggio è la pubblicità stessa: non "
                + "c'è niente da controllare e non va premuto niente.",
            QuandoNonServeEn = "If the computer works normally and the "
                + "suspicion comes only from a message seen on a web page, "
                + "that message is the ad itself: there is nothing to check "
                + "and nothing to click.",
            Esegue = AzioneGuida.SicurezzaWindows,
            EtichettaAzioneIt = "Apri Sicurezza di Windows",
            EtichettaAzioneEn = "Open Windows Security",
            DurataIt = "L'apertura è immediata. L'analisi completa, una "
                + "volta avviata da lì, può durare un'ora o più.",
            DurataEn = "It opens immediately. The full scan, once started "
                + "from there, can take an hour or more.",
            DettagliTecniciIt = "Apre Sicurezza di Windows, il programma "
                + "di protezione compreso in Windows. BraleTra non "
                + "analizza i file e non rimuove minacce: quel lavoro è di "
                + "un antivirus.",
            DettagliTecniciEn = "Opens Windows Security, the protection "
                + "program included with Windows. BraleTra does not scan "
                + "files and does not remove threats: that is an antivirus's "
                + "job.",
            Parole = "virus malware infetto trojan ransomware pubblicita "
                + "popup riscatto antivirus sicurezza minaccia"
        }
    ];

    /// <summary>La guida con quella chiave, o null se non esiste.</summary>
    public static Guida? Trova(string? chiave)
    {
        // Null and empty keys return null at once, without scanning the array, so callers can pass
        // an unset key straight through.
        if (string.IsNullOrEmpty(chiave)) return null;
        // Linear scan in array order. With 21 entries the cost is small, and the first entry whose
        // key matches wins. The comparison is ordinal, so it is case-sensitive and
        // culture-independent: "pc-lento" matches, but "PC-Lento" or a key with trailing spaces
        // does not.
        foreach (var g in Tutte)
            if (string.Equals(g.Chiave, chiave, System.StringComparison.Ordinal))
                return g;
        // Reached when no entry matched, for example a mistyped or differently cased key. Callers
        // must handle the null result, as they do for empty input.
        return null;
    }

    /// <summary>Le guide di un gruppo, nell'ordine in cui stanno qui dentro.</summary>
    public static IEnumerable<Guida> Del(GruppoGuida gruppo)
    {
        // An iterator with deferred execution: nothing is scanned until the caller enumerates the
        // result, and each new enumeration scans the array again. Example:
        // Del(GruppoGuida.Lentezza) yields pc-lento, disco-pieno, accensione-lenta and
        // foto-video-occupano, in that order. A group with no entries yields an empty sequence,
        // not null.
        foreach (var g in Tutte)
            if (g.Gruppo == gruppo) yield return g;
    }

    /// <summary>Titolo di un gruppo, in italiano e in inglese.</summary>
    public static (string It, string En) TitoloGruppo(GruppoGuida gruppo) => gruppo switch
    {
        GruppoGuida.Lentezza => ("Va piano o manca spazio",
            "Slow, or out of space"),
        GruppoGuida.ErroriEBlocchi => ("Errori e blocchi",
            "Errors and freezes"),
        GruppoGuida.FileEProgrammi => ("File e programmi",
            "Files and programs"),
        GruppoGuida.Periferiche => ("Rete, stampante e periferiche",
            "Network, printer and devices"),
        GruppoGuida.CaloreEBatteria => ("Calore e batteria",
            "Heat and battery"),
        _ => ("Sicurezza e dati", "Security and data")
    };

    /// <summary>
    /// Gruppi che in questo catalogo hanno almeno una guida, nell'ordine
    /// in cui compaiono nell'enum.
    /// </summary>
    public static IEnumerable<GruppoGuida> GruppiUsati()
    {
        // Enum.GetValues returns the values sorted by their underlying numbers. That matches
        // declaration order only when the numbers rise with it. For each group, the inner loop
        // asks Del for its first entry, yields the group once, and breaks. So a group with many
        // guides appears once, and a group with none is skipped. Each probe scans only up to the
        // first match: Lentezza stops at index 0, while Sicurezza scans to index 19. Every group
        // named in TitoloGruppo has at least one entry in this catalog.
        foreach (GruppoGuida g in System.Enum.GetValues(typeof(GruppoGuida)))
            foreach (var _ in Del(g)) { yield return g; break; }
    }
}
