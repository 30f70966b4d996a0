/*
 * Holds a fixed, bilingual catalogue of explanations, one for each number the app shows. Each
 * entry is tagged with the screen it belongs to and a key within that screen. Two lookups read the
 * array in place. One filters it by screen and keeps the array order. The other lists each
 * distinct screen in the order of its first entry. Because entries for one screen are kept next to
 * each other, that order follows the blocks: stato, avvio, spazio-disco, spazio-pulizia,
 * salute-tempo, hardware.
 */
using System.Collections.Generic;
using System.Linq;

namespace BraleTra.Services;

/// <summary>
/// Le voci del glossario di BraleTra: ogni numero che l'app mostra, spiegato in linguaggio
/// comune. Ogni voce dice DOVE si misura, con quale soglia l'app lo colora e perché, così
/// che il "pallino rosso" non sia mai un'etichetta senza spiegazione.
///
/// È un catalogo fermo: nessun conto dipende da lui.
/// </summary>
public static class Glossario
{
    /// <summary>
    /// Heading for the glossary table in Italian; TitoloEn is its English counterpart, and the two
    /// must say the same thing.
    /// </summary>
    public const string TitoloIt = "Cosa vuol dire ogni numero";
    public const string TitoloEn = "What each number means";

    /// <summary>
    /// The position of each entry is its display position: PerSchermata uses Where, which keeps the
    /// array order, so reordering entries here reorders the table on screen. PerSchermata compares
    /// Schermata with ==, which is ordinal and case-sensitive. A null or empty screen name returns
    /// a new empty list, and so does any name not found here. Schermate relies on Distinct, which
    /// keeps the first occurrence, so the first entry of a new Schermata value decides where that
    /// screen appears in the list.
    /// </summary>
    public static readonly VoceGlossario[] Tutte = new[]
    {
        // ---------------------------------------------------------- stato del computer
        new VoceGlossario
        {
            // A misspelled Schermata value does not fail: the entry drops out of its intended
            // screen and appears as an extra screen in Schermate(). The thresholds quoted in the
            // texts below (90, 75 and 50 for the score bands, and the 75/90 and 80/92 percent
            // steps) are literal prose. Nothing in this class reads them from the code that
            // computes the score, so if those limits change, both the Italian and English texts
            // have to be edited by hand.
            Schermata = "stato"
          , Chiave    = "punteggio"
          , TermineIt = "Punteggio di salute"
          , TermineEn = "Score"
          , TestoIt   = "Parte da 100 e scende per ogni cosa misurata che non va: memoria molto carica, processore molto caldo, disco quasi pieno, disco che segnala problemi, file da pulire, troppi programmi all'avvio. Non è un voto confrontabile con altri computer: è la somma di quello che su questo computer si può ancora sistemare. Da 90 in su vale Ottimo, da 75 Buono, da 50 Da migliorare, sotto Scarso."
          , TestoEn   = "It starts at 100 and goes down for every measured problem: memory under pressure, a very hot processor, an almost full disk, a disk reporting problems, files to clean up, too many startup programs. It's not a grade you can compare with other computers: it's the sum of what can still be fixed on this one. 90 and above is Excellent, 75 Good, 50 Needs improvement, below that Poor."
        },
        new VoceGlossario
        {
            Schermata = "stato"
          , Chiave    = "cpu"
          , TermineIt = "Processore"
          , TermineEn = "Processor"
          , TestoIt   = "La percentuale di lavoro del processore nell'istante della lettura. Sale e scende in continuazione: un picco isolato non è un problema, un valore alto fermo lì mentre non si sta facendo niente merita un'occhiata all'elenco dei processi."
          , TestoEn   = "How busy the processor is at the moment of the reading. It goes up and down all the time: a single spike is not a problem, but a high value that stays there while the computer is idle is worth checking in the process list."
        },
        new VoceGlossario
        {
            Schermata = "stato"
          , Chiave    = "temperatura"
          , TermineIt = "Temperatura del processore"
          , TermineEn = "Processor temperature"
          , TestoIt   = "I gradi letti dal sensore del computer, non una stima. Sotto gli 80 gradi un processore caldo è semplicemente un processore che lavora; sopra i 90 rallenta da solo per proteggersi. Non tutti i computer espongono questo sensore: dove manca, il valore non compare, e assente non vuol dire freddo."
          , TestoEn   = "Degrees read from the computer's own sensor, not an estimate. Below 80 degrees a warm processor is simply a working processor; above 90 it slows itself down to stay safe. Not every computer exposes this sensor: where it is missing the value is not shown, and missing does not mean cool."
        },
        new VoceGlossario
        {
            Schermata = "stato"
          , Chiave    = "ram"
          , TermineIt = "Memoria (RAM)"
          , TermineEn = "Memory (RAM)"
          , TestoIt   = "Quanta memoria è occupata rispetto a quella installata. Fino al 75 per cento è normale: la memoria libera non serve a niente, Windows la usa apposta. Dal 75 in su il punteggio di salute comincia a calare, dal 90 cala molto."
          , TestoEn   = "How much memory is in use compared with the memory installed. Up to 75 percent is normal: free memory is wasted memory, and Windows uses it on purpose. From 75 up the score starts to drop, from 90 it drops a lot."
        },
        new VoceGlossario
        {
            Schermata = "stato"
          , Chiave    = "disco"
          , TermineIt = "Disco"
          , TermineEn = "Disk"
          , TestoIt   = "La percentuale già occupata del disco su cui è installato Windows. Dall'80 per cento in su il punteggio cala, dal 92 cala molto: un disco di sistema quasi pieno non rallenta soltanto, impedisce a Windows di lavorare."
          , TestoEn   = "How full the disk holding Windows already is. From 80 percent up the score drops, from 92 it drops a lot: an almost full system disk does not just slow things down, it stops Windows from working properly."
        },
        new VoceGlossario
        {
            Schermata = "stato"
          , Chiave    = "recuperabile"
          , TermineIt = "Spazio recuperabile"
          , TermineEn = "Reclaimable space"
          , TestoIt   = "Quanto si libererebbe con “Libera spazio”: file temporanei, cache dei browser, avanzi degli aggiornamenti. È la somma di tutte le categorie trovate, non di quelle spuntate: il numero che verrà liberato davvero si vede nella scheda “Libera spazio”, dopo aver scelto le voci. Sul punteggio di salute questi file pesano solo quando il disco di Windows è vicino a riempirsi: con tanto spazio libero non tolgono punti."
          , TestoEn   = "How much “Free up space” could free: temporary files, browser caches, update leftovers. It's the sum of every category found, not just the selected ones: the amount actually freed is shown in the “Free up space” tab, once the items have been chosen. On the score these files only count when the Windows disk is close to full: with plenty of free space they cost no points."
        },
        new VoceGlossario
        {
            Schermata = "stato"
          , Chiave    = "acceso-da"
          , TermineIt = "Acceso da"
          , TermineEn = "Up for"
          , TestoIt   = "Da quanto tempo il computer è acceso senza essere mai stato riavviato. Sospensione e ibernazione non azzerano il conto. Il riavvio lo azzera sempre; lo spegnimento solo se in Windows l'avvio rapido è spento."
          , TestoEn   = "How long the computer has been running without a restart. Sleep and hibernation do not reset the count. A restart always resets it; a shutdown only does when Fast Startup is turned off in Windows."
        },
        new VoceGlossario
        {
            Schermata = "stato"
          , Chiave    = "processi"
          , TermineIt = "Processi attivi"
          , TermineEn = "Running processes"
          , TestoIt   = "Quanti programmi e servizi risultano in esecuzione. Un numero alto non è di per sé un problema: Windows ne tiene sempre diverse decine per conto suo, e la maggior parte non consuma niente."
          , TestoEn   = "How many programs and services are running. A high number is not a problem in itself: Windows always keeps several dozen of its own, and most of them use nothing."
        },

        // --------------------------------------------------------------- avvio
        new VoceGlossario
        {
            Schermata = "avvio"
          , Chiave    = "quanti"
          , TermineIt = "Programmi che partono con Windows"
          , TermineEn = "Programs starting with Windows"
          , TestoIt   = "Quanti programmi si avviano da soli all'accensione. Il numero da solo dice poco: dieci programmi leggeri costano meno di uno pesante. Il punteggio di salute guarda i secondi che l'avvio aggiunge davvero all'accensione, misurati da Windows; solo quando quei secondi non si possono leggere ripiega sul numero, e in quel caso pesa meno."
          , TestoEn   = "How many programs start on their own when the computer is turned on. The count alone says little: ten light programs cost less than one heavy one. The score looks at the seconds startup actually adds to boot, as measured by Windows; only when those seconds can't be read does it fall back on the count, and then it counts for less."
        },
        new VoceGlossario
        {
            Schermata = "avvio"
          , Chiave    = "secondi"
          , TermineIt = "Secondi aggiunti all'accensione"
          , TermineEn = "Seconds added to startup"
          , TestoIt   = "Quanti secondi quel programma fa aspettare in più ogni volta che si accende il computer. Il numero lo misura Windows nel suo registro delle prestazioni a ogni accensione: non è una stima di BraleTra. Accanto c'è su quante accensioni è fatta la media, perché una volta sola non è un'abitudine."
          , TestoEn   = "How many extra seconds that program makes you wait every time the computer starts. Windows measures this in its own performance log at every startup: it is not a BraleTra estimate. Next to it you can see how many startups the average is based on, because one single time is not a habit."
        },
        new VoceGlossario
        {
            Schermata = "avvio"
          , Chiave    = "ambito"
          , TermineIt = "Ambito"
          , TermineEn = "Scope"
          , TestoIt   = "Dice se quel programma parte solo per l'utente in uso oppure per tutti gli utenti del computer. Le voci valide per tutti si possono spegnere solo con i permessi di amministratore: per questo il loro interruttore a volte non si tocca."
          , TestoEn   = "Whether that program starts only for the current user or for every user of the computer. Entries that apply to everyone can only be turned off with administrator rights: that is why their toggle is sometimes locked."
        },

        // ------------------------------------------------------- dove va lo spazio
        new VoceGlossario
        {
            Schermata = "spazio-disco"
          , Chiave    = "occupato"
          , TermineIt = "Occupato"
          , TermineEn = "Usage"
          , TestoIt   = "Quanto quella voce pesa sul totale delle voci mostrate in questa cartella, non sul disco intero. Una cartella al 60 per cento dentro una cartella piccola resta una cartella piccola."
          , TestoEn   = "How much space that entry takes up out of the total of the entries shown in this folder, not against the whole disk. A folder at 60 percent inside a small folder is still a small folder."
        },
        new VoceGlossario
        {
            Schermata = "spazio-disco"
          , Chiave    = "dimensione"
          , TermineIt = "Dimensione"
          , TermineEn = "Size"
          , TestoIt   = "Quanto occupa in tutto, sottocartelle comprese. Per una cartella è la somma di tutto quello che contiene, contato fino in fondo."
          , TestoEn   = "How much it takes up in total, subfolders included. For a folder it's the sum of everything inside it, counted all the way down."
        },
        new VoceGlossario
        {
            Schermata = "spazio-disco"
          , Chiave    = "occupa-davvero"
          , TermineIt = "Spazio occupato"
          , TermineEn = "Size on disk"
          , TestoIt   = "Lo spazio occupato sul disco. Spesso è meno della dimensione: Windows comprime alcuni file, e certi file stanno in più cartelle ma sul disco ci sono una volta sola. Con tanti file piccoli può essere un po' di più, perché il disco assegna lo spazio a blocchi. Si vede quando BraleTra legge l'indice del disco (dischi NTFS)."
          , TestoEn   = "The space it actually takes on the disk. It is often less than the size: Windows compresses some files, and some files appear in several folders but are on the disk only once. With many small files it can be a little more, because the disk hands out space in blocks. It shows when BraleTra reads the disk index (NTFS disks)."
        },
        new VoceGlossario
        {
            Schermata = "spazio-disco"
          , Chiave    = "cinquanta"
          , TermineIt = "Perché l'elenco si ferma"
          , TermineEn = "Why the list stops"
          , TestoIt   = "L'elenco mostra le 50 voci più grandi di ogni cartella. Le altre sono quasi sempre piccole: cinquanta righe bastano a capire dove è finito lo spazio."
          , TestoEn   = "The list shows the 50 largest entries in each folder. The rest are almost always small: fifty rows are enough to see where the space went."
        },
        new VoceGlossario
        {
            Schermata = "spazio-disco"
          , Chiave    = "non-leggibili"
          , TermineIt = "Cartelle che non compaiono"
          , TermineEn = "Folders that do not appear"
          , TestoIt   = "Le cartelle che Windows non lascia leggere restano fuori dal conto. Non è un errore e non viene nascosto: finisce nel registro dell'app. Vuol dire che il totale di una cartella di sistema può risultare più basso del vero."
          , TestoEn   = "Folders Windows does not allow reading stay out of the count. It is not an error and it is not hidden: it goes into the app log. It does mean the total of a system folder can come out lower than it really is."
        },

        // --------------------------------------------------------- libera spazio
        new VoceGlossario
        {
            Schermata = "spazio-pulizia"
          , Chiave    = "totale"
          , TermineIt = "Spazio recuperabile"
          , TermineEn = "Reclaimable space"
          , TestoIt   = "La somma di tutte le categorie trovate dall'analisi, spuntate e non spuntate. È il massimo teorico, non la promessa di quello che verrà cancellato."
          , TestoEn   = "The sum of every category found by the scan, selected or not. It's the theoretical maximum, not a promise of what will be deleted."
        },
        new VoceGlossario
        {
            Schermata = "spazio-pulizia"
          , Chiave    = "selezionato"
          , TermineIt = "Selezionato"
          , TermineEn = "Selected"
          , TestoIt   = "Lo spazio delle sole voci spuntate: è questo il numero che verrà liberato davvero. Se è più basso del recuperabile, è perché qualche categoria non è spuntata."
          , TestoEn   = "The space of the selected items only: this is the number that will actually be freed. If it's lower than the reclaimable figure, some category isn't selected."
        },
        new VoceGlossario
        {
            Schermata = "spazio-pulizia"
          , Chiave    = "cestino"
          , TermineIt = "Cestino e Prefetch"
          , TermineEn = "Recycle Bin and Prefetch"
          , TestoIt   = "Ci sono nell'elenco, ma non sono mai spuntati di partenza. Svuotare il Cestino è irreversibile, e i dati di pre-caricamento fanno partire i programmi più in fretta. La scelta spetta a te e non viene mai fatta in automatico."
          , TestoEn   = "They're in the list, but they're never selected to begin with. Emptying the Recycle Bin cannot be undone, and pre-loading data makes programs start faster. The choice is yours, and it is never made automatically."
        },
        new VoceGlossario
        {
            Schermata = "spazio-pulizia"
          , Chiave    = "in-uso"
          , TermineIt = "Elementi saltati"
          , TermineEn = "Skipped items"
          , TestoIt   = "I file aperti o in uso da un programma non si possono cancellare, e non vengono forzati. Vengono contati a parte a fine pulizia: chiudendo il browser e ripetendo, quasi sempre se ne vanno anche quelli."
          , TestoEn   = "Files that are open or in use by a program cannot be deleted, and they are not forced. They are counted separately at the end of the cleanup: closing the browser and running it again usually clears them too."
        },

        // ----------------------------------------------------- andamento nel tempo
        new VoceGlossario
        {
            Schermata = "salute-tempo"
          , Chiave    = "barre"
          , TermineIt = "Una barra, un giorno"
          , TermineEn = "One bar, one day"
          , TestoIt   = "Ogni barra è il punteggio di salute di un giorno in cui l'app è stata aperta. Si registra un solo punto al giorno, aggiornato all'ultimo calcolo di quella giornata. I giorni in cui il computer è rimasto spento non hanno una barra: mancano, invece di essere riempiti con un valore inventato."
          , TestoEn   = "Each bar is the score of a day the app was opened. One point per day is recorded, updated with the last calculation of that day. Days when the computer stayed off have no bar: they are missing rather than filled in with a made-up value."
        },
        new VoceGlossario
        {
            Schermata = "salute-tempo"
          , Chiave    = "colori"
          , TermineIt = "I colori delle barre"
          , TermineEn = "The color of the bars"
          , TestoIt   = "Verde da 75 in su, ambra da 50 a 74, rosso sotto 50. Sono le stesse fasce usate in tutta l'app, così un colore vuol dire sempre la stessa cosa."
          , TestoEn   = "Green from 75 up, amber from 50 to 74, red below 50. They are the same bands used everywhere in the app, so a color always means the same thing."
        },
        new VoceGlossario
        {
            Schermata = "salute-tempo"
          , Chiave    = "quanto-serve"
          , TermineIt = "Giorni registrati"
          , TermineEn = "Days recorded"
          , TestoIt   = "Su quanti giorni è costruito il grafico. Lo storico tiene al massimo 180 giorni: i più vecchi escono per far posto ai nuovi."
          , TestoEn   = "How many days the chart is built on. The history keeps 180 days at most: the oldest ones drop out to make room for new ones."
        },

        // ------------------------------------------------ temperature e batteria
        new VoceGlossario
        {
            Schermata = "hardware"
          , Chiave    = "temperature"
          , TermineIt = "Temperature"
          , TermineEn = "Temperatures"
          , TestoIt   = "I gradi letti dai sensori del computer. Sopra gli 80 controlla ventole e polvere; sopra i 90 il processore si rallenta da solo per non danneggiarsi. Dove il sensore non c'è, il valore non viene mostrato: nessun numero è meglio di un numero inventato."
          , TestoEn   = "Degrees read from the computer's sensors. Above 80, check the fans and dust; above 90 the processor slows itself down to avoid damage. Where the sensor is missing the value is not shown: no number is better than a made-up number."
        },
        new VoceGlossario
        {
            Schermata = "hardware"
          , Chiave    = "batteria-salute"
          , TermineIt = "Salute della batteria"
          , TermineEn = "Battery health"
          , TestoIt   = "Quanta carica tiene adesso la batteria rispetto a quanta ne teneva da nuova, in percentuale. Può superare il 100 su una batteria nuova, e il valore non viene tagliato: è il rapporto vero fra due misure. Se il computer non espone i due valori, la percentuale non compare."
          , TestoEn   = "How much charge the battery holds now compared with when it was new, as a percentage. It can go above 100 on a new battery, and the value isn't capped: it's the real ratio between two measurements. If the computer does not expose both values, the percentage is not shown."
        },
        new VoceGlossario
        {
            Schermata = "hardware"
          , Chiave    = "batteria-cicli"
          , TermineIt = "Cicli di carica"
          , TermineEn = "Charge cycles"
          , TestoIt   = "Quante ricariche complete la batteria dichiara di aver fatto. Moltissime batterie non espongono questo dato: quando manca non viene stimato, semplicemente non c'è."
          , TestoEn   = "How many full recharges the battery reports. A great many batteries do not expose this figure: when it is missing it is not estimated, it is simply absent."
        },
    };

    /// <summary>Le voci di una schermata, nell'ordine in cui vanno mostrate. Se la
    /// schermata non è nel catalogo, lista vuota: la schermata non ha un glossario e la
    /// tavola non si mostra.</summary>
    public static List<VoceGlossario> PerSchermata(string schermata) =>
        string.IsNullOrEmpty(schermata)
            ? new List<VoceGlossario>()
            : Tutte.Where(v => v.Schermata == schermata).ToList();

    /// <summary>Le schermate che hanno almeno una spiegazione, nell'ordine del catalogo.</summary>
    public static List<string> Schermate() =>
        Tutte.Select(v => v.Schermata).Distinct().ToList();
}
