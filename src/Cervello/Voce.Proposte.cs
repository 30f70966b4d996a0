/*
 * Builds the reply objects and sentences that the assistant shows before and after acting: a
 * proposal naming the cure, a repair offer chosen from the user's phrase, a numbered multi-step
 * plan, the list of logged actions and the offer and outcome of an undo. Every visible sentence
 * goes through Loc.T with an Italian and an English version, and `{0}`/`{1}` placeholders are
 * filled from the arguments. ProponiPiano edits a reply that the caller already built; the other
 * methods create a new Reazione or string. CosaHoFatto and OffriAnnullo both put a VoceRegistro
 * into DaAnnullare, and RaccontaAnnullo reports what happened to such an entry afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;
using BraleTra.ViewModels;

namespace BraleTra.Cervello
{
    /// <summary>
    /// La formulazione della proposta di cura, in un posto solo per tutto quello che BraleTra dice prima di toccare qualcosa.
    /// Dice sempre due cose, sempre in quest'ordine: di quale cura si parla (col nome esatto, definito dal titolo della cura),
    /// e che la conferma viene prima. Mai "solo la conferma" senza il nome: un pulsante senza nome e' un pulsante
    /// di cosa non si sa.
    /// </summary>
    public static partial class Voce
    {
        /// <summary>
        /// Produces the sentence that names a cure and says confirmation comes first. The cure's
        /// title is preferred and the catalog key is only a fallback, so the sentence still names
        /// something when the title is missing. Example: title null and key "sistema.riavvia" gives
        /// the restart wording with “sistema.riavvia” inside the quotes; title "  Pulizia  " with
        /// any other key gives the generic wording with “Pulizia”.
        /// </summary>
        public static string PropostaDiCura(string titoloDellaCura, string chiaveCatalogo)
        {
            // The `?? ""` keeps Trim from throwing on a null title, and trimming makes a
            // whitespace-only title count as empty.
            var titolo = (titoloDellaCura ?? "").Trim();
            // Only an empty title falls back to the key, and a null key becomes "", so the
            // placeholder is never null; it can still be empty when both inputs are empty or null.
            if (titolo.Length == 0) titolo = chiaveCatalogo ?? "";
            // Exact, case-sensitive comparison: only this one key gets the restart sentence, which
            // stresses that the restart is scheduled and does not start by itself.
            if (chiaveCatalogo == "sistema.riavvia")
                return Loc.T("Per completare il lavoro serve un riavvio. Non parte da solo: si programma con “{0}”, con la conferma prima.", "A restart completes the work. It doesn't start on its own: it's scheduled with “{0}”, with the confirmation first.", titolo);
            // Every other key, including null, gets the generic sentence, which also says the
            // outcome is checked again afterwards.
            return Loc.T("Si risolve con “{0}”, con la conferma prima; l'esito si rilegge dopo.", "It's fixed with “{0}”, with the confirmation first; the outcome is read again afterwards.", titolo);
        }

        /// <summary>
        /// Chooses the explanation of what will be examined from the area id that
        /// SkillRiparazioni.IdDallaFrase reads from the normalized phrase. It then wraps that
        /// explanation in a reply tied to the repair skill passed in. The `riparazioni` argument is
        /// read for its Icona, Chiave, Nome and Schermata, so it must not be null. The phrase
        /// itself may be null, because FraseSkill turns null into "". Fiducia is the same fixed
        /// 0.80 for every area.
        /// </summary>
        public static Reazione ProponiRiparazione(string fraseNormalizzata, ISkill riparazioni)
        {
            // Every branch of the switch, including default, assigns `cosa`, so the variable is
            // always set before the reply is built.
            string cosa;
            // String cases are matched exactly. Any id that is not listed, and a null id, ends up
            // in the default branch.
            switch (SkillRiparazioni.IdDallaFrase(fraseNormalizzata))
            {
                case "rete": cosa = Loc.T("Posso guardare io la rete come farebbe un tecnico: la scheda, il router, i nomi (DNS), internet. Poi la riparazione: i passi leggeri e reversibili, cache DNS compresa; il ripristino profondo solo se serve, e solo col tuo sì.", "I can look at the network the way a technician would: the adapter, the router, the names (DNS), the internet. Then the fix: the light, reversible steps; the deep reset only if needed, and only with your yes."); break;
                case "audio": cosa = Loc.T("Posso guardare io l'audio: i due servizi, la scheda, le uscite. Se è il driver, si dice. Parto solo col tuo sì, e da “Cosa è cambiato” si annulla.", "I can look at the audio: the two services, the device, the outputs. If it's the driver, that's said. I start only with your yes, and it can be undone from “What changed”."); break;
                case "stampanti": cosa = Loc.T("Posso guardare io la stampa: la coda, le stampanti, i documenti fermi. I documenti bloccati li metto da parte, non li cancello, e da “Cosa è cambiato” tornano.", "I can look at printing: the queue, the printers, the stuck documents. Stuck documents are set aside, not deleted, and they come back from “What changed”."); break;
                case "windows-update": cosa = Loc.T("Posso guardare io Windows Update: i servizi, lo storico, gli errori, la cache, lo spazio. La cache si mette da parte con la data, non la cancello, e da “Cosa è cambiato” si annulla.", "I can look at Windows Update: the services, the history, the errors, the cache, the space. The cache is set aside with the date, not deleted, and it can be undone from “What changed”."); break;
                case "usb": cosa = Loc.T("Posso guardare io le porte USB: i dispositivi con problemi, i controller, la sospensione selettiva. Se c'è una riparazione sicura te la propongo; se è il cavo o la porta te lo dico.", "I can look at the USB ports: devices with problems, the controllers, selective suspend. If there's a safe fix I propose it; if it's the cable or the port I say so."); break;
                case "bluetooth": cosa = Loc.T("Posso guardare io il Bluetooth: il servizio, l'adattatore, la modalità aereo. Se c'è una riparazione sicura te la propongo (i dispositivi associati restano associati).", "I can look at Bluetooth: the service, the adapter, airplane mode. If there's a safe fix I propose it (paired devices stay paired)."); break;
                case "video": cosa = Loc.T("Posso guardare io la scheda video: il driver, i suoi blocchi, se Windows sta usando il driver di base di Windows. Se serve riavvio il driver; se serve quello del produttore, lo segnalo e apro il sito giusto. Uno schermo nero fisso non lo posso vedere: leggo le tracce.", "I can look at the graphics card: the driver, its freezes, whether Windows is using the basic Windows driver. If needed I restart the driver; if the manufacturer's one is needed I say so and open the right site. A screen that stays black I can't see: I read the traces."); break;
                case "temperatura": cosa = Loc.T("Posso guardare io le temperature e chi sta scaldando il computer. Se è un programma, lo segnalo e posso chiuderlo col tuo sì; se è polvere o raffreddamento, quello non lo riparo io.", "I can look at the temperatures and at what is heating the computer. If it's a program, I flag it and I can close it with your yes; if it's dust or cooling, that I don't repair."); break;
                case "programmi": cosa = Loc.T("Posso guardare io nel Registro eventi di Windows quali programmi si sono chiusi da soli e in quale file si è verificato l'errore: è quello che indica la causa. Se è un file di Windows o il driver video c'è una riparazione; se è il programma, indico cosa fare.", "I can look in the Windows event log at which programs closed on their own and in which file the error occurred: that's what points to the cause. If it's a Windows file or the graphics driver there's a fix; if it's the program, I point out what to do."); break;
                // Only the blue-screen area has two wordings. SkillRiparazioni.RiavvioImprovviso,
                // checked on the same phrase, picks the one about sudden restarts without a blue
                // screen; otherwise the text explains stop codes and the driver named in the crash
                // file.
                case "schermata-blu": cosa = SkillRiparazioni.RiavvioImprovviso(fraseNormalizzata)
                        ? Loc.T("Posso guardare io le tracce dei riavvii improvvisi: gli spegnimenti senza preavviso e le schermate blu che Windows ha annotato. Se è un driver che ha la versione precedente nel computer la rimetto, con un punto di ripristino e l'annullo; se è corrente o hardware, lo dico.", "I can look at the traces of sudden restarts: the shutdowns without warning and the blue screens Windows noted. If it's a driver with its previous version on the computer I put it back, with a restore point and undo; if it's power or hardware, I say so.")
                        : Loc.T("Posso guardare io le tracce delle schermate blu su questo computer: il codice di arresto tradotto nella causa probabile, il nome del driver letto dal file che Windows scrive a ogni schermata blu, gli spegnimenti improvvisi, gli errori hardware. Se il driver ha la versione precedente nel computer la rimetto, con un punto di ripristino e l'annullo; se è hardware, lo segnalo.", "I can look at the traces of blue screens on this computer: the stop code turned into the probable cause, the driver name read from the file Windows writes at every blue screen, sudden shutdowns, hardware errors. If the driver has its previous version on the computer I put it back, with a restore point and undo; if it's hardware I say so."); break;
                case "esplora": cosa = Loc.T("Posso guardare io Esplora file, che è quello che disegna il desktop, la barra e il menu Start: se gira, quanto pesa, quante volte si è bloccato, quanto pesa la cache delle miniature. Se serve lo riavvio (i programmi aperti restano aperti) o metto da parte la cache, e da “Cosa è cambiato” torna.", "I can look at File Explorer, the one that draws the desktop, the taskbar and the Start menu: whether it runs, how much memory it uses, how often it froze, how big the thumbnail cache is. If needed I restart it (open programs stay open) or set the cache aside, and it comes back from “What changed”."); break;
                case "ricerca": cosa = Loc.T("Posso guardare io la ricerca di Windows: il servizio, l'indice sul disco, gli errori del motore. Se serve riavvio il servizio; se l'indice è rovinato lo metto da parte e chiedo a Windows di rifarlo (dura un po', in sottofondo), e da “Cosa è cambiato” torna quello di prima.", "I can look at Windows Search: the service, the index on the drive, the engine errors. If needed I restart the service; if the index is damaged I set it aside and ask Windows to rebuild it (it takes a while, in the background), and the previous one comes back from “What changed”."); break;
                case "store": cosa = Loc.T("Posso guardare io lo Store: i servizi che lo fanno andare, le installazioni fallite, la cache. Se serve metto da parte la cache e lancio wsreset, lo strumento di Microsoft: le app e gli acquisti restano, e da “Cosa è cambiato” la cache torna.", "I can look at the Store: the services behind it, the failed installs, the cache. If needed I set the cache aside and run wsreset, Microsoft's own tool: apps and purchases stay, and the cache comes back from “What changed”."); break;
                case "ora": cosa = Loc.T("Posso guardare io l'orologio: chiedo l'ora a un server e misuro di quanto sbaglia, controllo che la sincronizzazione automatica e il servizio dell'ora ci siano, e vedo se l'orologio riparte indietro a ogni accensione (la pila della scheda madre) o se sbaglia di ore esatte (il fuso orario). Se serve riaccendo la sincronizzazione e correggo l'ora, anche quando Windows da solo non lo fa; il fuso orario e un computer in un dominio aziendale non li tocco.", "I can look at the clock: I ask a server for the time and measure how far off it is, check that automatic synchronization and the time service are there, and see whether the clock starts from the past at every startup (the motherboard battery) or is off by whole hours (the time zone). If needed I turn synchronization back on and set the time, even when Windows alone doesn't; the time zone and a computer in a company domain I don't touch."); break;
                case "avvio-lento": cosa = Loc.T("Posso guardare io l'avvio: quanto ci mette (dal Registro eventi di Windows, non a occhio) e quali programmi partono con Windows, col costo di ognuno. Se serve li metto da parte (non li disinstallo, quelli di sistema non li tocco) e da “Cosa è cambiato” tornano.", "I can look at the startup: how long it takes (from the Windows event log, not by eye) and which programs start with Windows, with the cost of each. If needed I set them aside (I don't uninstall them, system ones I don't touch) and they come back from “What changed”."); break;
                case "sospensione": cosa = Loc.T("Posso guardare io la sospensione: i timer di riattivazione armati, chi sta tenendo sveglio il computer adesso, cosa lo ha svegliato l'ultima volta, i dispositivi che possono accenderlo. Se sono i timer li spengo, e puoi annullare da “Cosa è cambiato”; se è un dispositivo o un programma te lo dico per nome.", "I can look at sleep: the armed wake timers, what is keeping the computer awake now, what woke it last time, the devices that can turn it on. If it's the timers I turn them off, and you can undo it from “What changed”; if it's a device or a program I name it."); break;
                case "profilo": cosa = Loc.T("Posso guardare io il profilo: se Windows ha caricato quello temporaneo, se nel Registro di sistema c'è la voce messa da parte, gli errori del servizio profili, e dove stanno davvero i tuoi file. Se la situazione è chiara lo riparo: salvo prima una copia delle voci, la riparazione si completa al riavvio e dopo controllo che abbia funzionato; da “Cosa è cambiato” si rimette com'era. Se non è chiara te lo dico e ti guido: i documenti non si perdono.", "I can look at the profile: whether Windows loaded the temporary one, whether the registry holds the entry set aside, the profile service errors, and where your files really are. If the situation is clear I repair it: I first save a copy of the entries, the repair completes at the restart and afterwards I check it worked; it can be put back from “What changed”. If it isn't clear I say so and guide you: documents aren't lost."); break;
                case "spazio-nascosto": cosa = Loc.T("Posso guardare io lo spazio che non si vede nelle cartelle: l'archivio dei componenti di Windows, l'ibernazione, il file di paging, Windows.old, con i GB veri. L'unica cosa che faccio da solo è la pulizia di Microsoft dell'archivio; il resto te lo spiego e scegli tu.", "I can look at the space you don't see in folders: the Windows component store, hibernation, the paging file, Windows.old, with the real GB. The only thing I do on my own is Microsoft's own store cleanup; the rest I explain and you choose."); break;
                case "microfono-webcam": cosa = Loc.T("Posso guardare io microfono e webcam: il dispositivo, il permesso Privacy di Windows, il driver. Se è il dispositivo lo riavvio o lo riaccendo, e puoi annullare da “Cosa è cambiato”; se è il permesso ti apro la pagina giusta, non lo cambio io; se è il driver te lo dico.", "I can look at microphone and webcam: the device, the Windows Privacy permission, the driver. If it's the device I restart it or turn it back on, and you can undo it from “What changed”; if it's the permission I open the right page, I don't change it; if it's the driver I say so."); break;
                case "connessione": cosa = Loc.T("Posso guardare io la connessione sicura: provo davvero un sito con la verifica di Windows e leggo il motivo (orologio sbagliato, certificato scaduto, un antivirus o un proxy che si mette in mezzo). Se è l'orologio lo correggo; i certificati non li tocco, te lo dico.", "I can look at the secure connection: I really try a site with the Windows check and read the reason (wrong clock, expired certificate, an antivirus or a proxy in the middle). If it's the clock I put it right; certificates I don't touch, I say so."); break;
                case "processo": cosa = Loc.T("Posso guardare io chi sta occupando il computer adesso, misurato in un secondo e mezzo e detto per nome (anche dentro svchost). Se è l'indicizzazione o la prelettura di Windows le metto in pausa, e puoi annullare da “Cosa è cambiato”; se è un programma lo chiudo solo dopo conferma; se è Windows o l'antivirus te lo dico e non lo tocco.", "I can look at who is hogging the computer right now, measured over a second and a half and named (even inside svchost). If it's Windows indexing or prefetching I pause them, and you can undo it from “What changed”; if it's a program I close it only after confirmation; if it's Windows or the antivirus I say so and don't touch it."); break;
                case "batteria": cosa = Loc.T("Posso guardare io la batteria: la salute vera (capacità di adesso contro quella originale), i cicli, chi la sta consumando. Qui non riparo niente, apposta: l'usura è fisica. Salvo e apro il rapporto della batteria di Windows, che dice tutto.", "I can look at the battery: the real health (current capacity against the original one), cycles, what is draining it. Here I repair nothing, on purpose: wear is physical. I save and open the Windows battery report, which says it all."); break;
                case "schermi": cosa = Loc.T("Posso guardare io gli schermi: quali Windows sta usando e quali vede collegati senza usarli (il caso classico del secondo monitor), e se la scheda video ha un errore. La disposizione degli schermi non la cambio da solo: apro Proietta e le Impostazioni schermo; se è il driver, lo riavvio, e puoi annullare da “Cosa è cambiato”.", "I can look at the screens: which ones Windows is using and which it sees connected without using them (the classic second monitor case), and whether the graphics card has an error. The screen arrangement I don't change on my own: I open Project and Display settings; if it's the driver, I restart it, and you can undo it from “What changed”."); break;
                case "driver": cosa = Loc.T("Posso guardare io i dispositivi con un codice di errore attivo (il punto esclamativo giallo di Gestione dispositivi) e le date dei driver di video, rete e chipset. Driver nuovi non ne scarico e non ne installo: uno sbagliato rompe molto più in fretta di quanto uno vecchio rallenti. Se un dispositivo non va e nel computer c'è ancora il driver che usava prima, lo rimetto, con un punto di ripristino e l'annullo. Per il resto apro Gestione dispositivi e, quando la conosco con certezza, la pagina ufficiale del produttore.", "I can look at the devices with an active error code (the yellow exclamation mark in Device Manager) and at the driver dates for graphics, network and chipset. New drivers I don't download or install: a wrong one breaks much faster than an old one slows down. If a device doesn't work and the driver it used before is still on the computer, I put it back, with a restore point and the undo. Otherwise I open Device Manager and, when I know it for certain, the manufacturer's official page."); break;
                case "ram": cosa = Loc.T("Posso dirti se la memoria basta per come usi questo computer: non quanta se ne usa adesso (quello lo trovi nello Stato del computer), ma quante giornate è stata al limite, contate sul diario. Non “libero la RAM”: butterebbe via le cache che Windows ha riempito apposta, e andrebbe peggio. E il file di paging non lo tocco da qui: si sistema in Velocizza.", "I can tell you whether memory is enough for the way you use this computer: not how much is in use right now (that is in Computer status), but how many days it was at its limit, counted from the history. I don't “free the RAM”: it would throw away the caches Windows filled on purpose, and things would get worse. And the paging file I don't touch from here: it's set in Windows tweaks."); break;
                case "avvio-sospetto": cosa = Loc.T("Posso guardare io cosa parte da solo su questo computer: i programmi dell’avvio con qualcosa di insolito addosso, e le attività pianificate che partono all’accensione e non sono di Windows. Sono fatti, non accuse: non sono un antivirus, non dico se una cosa è dannosa e non tolgo niente. Cosa parte con Windows si regola in Avvio e processi, dove si mette da parte e si rimette. Le attività pianificate non le tocco: apro l’Utilità di pianificazione e la scelta resta a te.", "I can look at what starts by itself on this computer: the startup programs with something unusual about them, and the scheduled tasks that start at boot and aren't Windows ones. These are facts, not accusations: I'm not an antivirus, I don't say whether something is harmful and I remove nothing. What starts with Windows is managed in Startup and processes, where things are put aside and restored. Scheduled tasks I don't touch: I open Task Scheduler and the choice stays yours."); break;
                case "sicurezza-windows": cosa = Loc.T("Posso guardare io tre cose che quasi nessuno sa di dover guardare: se il disco è cifrato con BitLocker e dove sta la chiave di ripristino (senza, un giorno i file possono non aprirsi più), se i certificati dell'avvio protetto sono quelli nuovi del 2023, e fino a quando la tua versione di Windows riceve le correzioni di sicurezza. Non cambio niente nel sistema: la chiave, se vuoi, la salvo in un file nella cartella che scegli tu, e non la mando da nessuna parte.", "I can look at three things almost nobody knows they should check: whether the drive is encrypted with BitLocker and where its recovery key is (without it, one day the files may no longer open), whether the Secure Boot certificates are the new 2023 ones, and until when your Windows version gets security fixes. I change nothing in the system: the key, if you want, I save to a file in the folder you choose, and I send it nowhere."); break;
                case "outlook": cosa = Loc.T("Posso guardare io Outlook classico: quante volte si è chiuso da solo e in quale file cade, i componenti aggiuntivi, i file della posta e quanto pesano. Se cade in un componente aggiuntivo lo spengo (non lo disinstallo). Se cade sempre dentro Outlook e la casella è Exchange o Microsoft 365, posso mettere da parte la cache della posta: non la cancello, ma Outlook riscarica tutta la casella dal server e la copia vecchia occupa spazio finché non la togli. Con un account IMAP non la tocco. Da “Cosa è cambiato” si torna indietro. Con Outlook chiuso.", "I can look at classic Outlook: how many times it closed by itself and in which file it fails, the add-ins, the mail files and how big they are. If it fails in an add-in I turn it off (I don't uninstall it). If it always fails inside Outlook and the mailbox is Exchange or Microsoft 365, I can set the mail cache aside: I don't delete it, but Outlook downloads the whole mailbox again from the server and the old copy takes space until you remove it. With an IMAP account I don't touch it. You can go back from “What changed”. With Outlook closed."); break;
                case "onedrive": cosa = Loc.T("Posso guardare io OneDrive: se è acceso o bloccato da un'impostazione, dove stanno adesso Desktop e Documenti e quanti file ci sono (anche nella cartella di prima), e i file in conflitto col nome del computer. Se è chiuso lo avvio, se è bloccato da un “ottimizzatore” tolgo il blocco con l'annullo. I file non li sposto io e non scelgo quale copia tenere: ti dico dove sono.", "I can look at OneDrive: whether it's on or blocked by a setting, where Desktop and Documents are now and how many files are there (also in the previous folder), and the files in conflict with the computer name. If it's closed I start it, if it's blocked by an “optimizer” I remove the block with undo. I don't move files and I don't choose which copy to keep: I tell you where they are."); break;
                case "certificati": cosa = Loc.T("Posso guardare io i certificati personali installati qui (quello della VPN, quello della posta firmata, quello di un portale) e dirti se uno sta per scadere o è già scaduto. Non ne installo, non ne tolgo e non ne rinnovo nessuno: il rinnovo lo dà chi l’ha rilasciato. Gli archivi di sistema non li guardo nemmeno: lì i certificati scaduti ci sono su qualunque Windows, ce li mette Microsoft e non danno fastidio a nessuno.", "I can look at the personal certificates installed here (the VPN one, the signed-mail one, a portal one) and tell you whether one is about to expire or has already expired. I install none, remove none and renew none: the renewal comes from whoever issued it. I don't even look at the system stores: expired certificates are there on any Windows, Microsoft puts them there and they bother nobody."); break;
                case "rete-lenta": cosa = Loc.T("Posso misurare io dove si perde il tempo: dal computer al router, dal router a internet, e quanto ci mette il DNS a trovare i siti. Guardo anche la scheda di rete, il suo collegamento e il suo driver. Indico un punto solo, il primo che rallenta. Se la riparazione c'è (il risparmio energia del Wi-Fi, un DNS più veloce misurato adesso) la faccio io, e si annulla da “Cosa è cambiato”. Se il punto è il cavo, il segnale o la linea del gestore, il rimedio si fa con le mani: lo spiego passo per passo.", "I can measure where the time goes: from the computer to the router, from the router to the internet, and how long the DNS takes to find sites. I also check the network card, its link and its driver. I point to one spot only, the first one that slows things down. If there's a fix (Wi-Fi power saving, a faster DNS measured now) I do it, and it can be undone from “What changed”. If the spot is the cable, the signal or the provider's line, the remedy is done by hand: I explain it step by step."); break;
                case "wifi": cosa = Loc.T("Posso guardare io lo stato del Wi-Fi: segnale, banda, standard e quante volte si è staccato negli ultimi giorni, con l'ora e il motivo. Se la causa è il risparmio energia della scheda lo tolgo io, e puoi annullare da “Cosa è cambiato”; un segnale debole invece non lo ripara nessuna impostazione, è distanza e muri. C'è anche il rapporto Wi-Fi di Windows, che è una lettura.", "I can look at the state of the Wi-Fi: signal, band, standard and how many times it dropped in recent days, with the time and the reason. If the cause is the card's power saving I remove it, and you can undo it from “What changed”; a weak signal instead isn't repaired by any setting, it's distance and walls. There's also the Windows Wi-Fi report, which is a read."); break;
                case "servizi": cosa = Loc.T("Posso guardare io i servizi di Windows che devono restare accesi e di cui non parla nessun'altra scheda: l'Utilità di pianificazione e il Registro eventi. Se uno è disattivato non riparte più da solo, nemmeno al riavvio: gli rimetto l'avvio predefinito, e il valore di prima resta in “Cosa è cambiato”. I servizi di sicurezza e quelli del nucleo non li tocco.", "I can look at the Windows services that must stay on and that no other card talks about: the Task Scheduler and the Event Log. If one is disabled it won't start again on its own, not even after a restart: I put its startup back as it comes by default, and the previous value stays in “What changed”. Security and core services I don't touch."); break;
                case "disco": cosa = Loc.T("Posso guardare io i dischi nel tempo: BraleTra ne registra una fotografia al giorno, e il confronto dice se i contatori di danno stanno salendo o sono fermi. Un disco che cede non lo riparo, apposta: non si ripara via software. L'unica cosa utile è copiare subito altrove i dati importanti.", "I can look at the drives over time: BraleTra records one snapshot a day, and the comparison says whether the damage counters are rising or holding. A failing drive I don't repair, on purpose: it can't be repaired by software. The only useful thing is to copy the important data elsewhere right away."); break;
                // The disk check is only proposed for the next restart, because the text itself
                // says a full check can't run while the system is on.
                case "chkdsk": cosa = Loc.T("Posso programmare il controllo del disco al prossimo riavvio: a sistema acceso il disco non si può controllare per intero.", "I can schedule the disk check for the next restart: while the system is running the disk can't be checked in full."); break;
                case "dism": cosa = Loc.T("Posso far girare la riparazione dell'immagine di Windows: è il passo che si fa quando anche la riparazione dei file trova problemi. Ci mette 10-20 minuti.", "I can run the Windows image repair: it's the step you take when even the file repair runs into trouble. It takes 10-20 minutes."); break;
                // Unlike most areas, this one and the memory one only open a Windows tool; the
                // text says the driver change is left to Windows.
                case "dispositivi": cosa = Loc.T("Posso aprirti Gestione dispositivi di Windows: è lì che un driver si aggiorna o si riporta alla versione di prima. Il driver non lo cambio io: è un'operazione che Windows fa meglio.", "I can open Windows Device Manager for you: that's where a driver is updated or rolled back to the previous version. I don't change the driver myself: Windows does that better."); break;
                case "memoria": cosa = Loc.T("Posso aprirti la Diagnostica memoria Windows: è quella che chiede se controllare adesso riavviando, o alla prossima accensione. Il controllo dura una decina di minuti e non tocca nessun file.", "I can open the Windows Memory Diagnostic for you: it's the one that asks whether to check now by restarting, or at the next boot. The check takes about ten minutes and touches no files."); break;
                // The fallback for unrecognised or missing ids is the system file check, described
                // as the first step of any serious repair.
                default: cosa = Loc.T("Posso far girare il controllo dei file di sistema: controlla i file di Windows uno per uno e sostituisce quelli rovinati. È il primo passo di ogni riparazione seria, e ci mette 5-15 minuti.", "I can run the system file check: it checks the Windows files one by one and replaces the damaged ones. It's the first step of any serious repair, and it takes 5-15 minutes."); break;
            }
            // The reply ties the chosen text to the repair skill, so the button runs that skill on
            // the same phrase. The confirmation question is appended to every explanation, and its
            // leading space separates it from the previous sentence. EtichettaSchermata comes from
            // ApriLaSchermata applied to the same Schermata, so the screen field and its label
            // stay in step.
            return new Reazione
            {
                Intento = "riparazioni",
                Fiducia = 0.80,
                Icona = riparazioni.Icona,
                Testo = cosa + Loc.T(" Niente cambia senza conferma. Avviare il controllo?", " Nothing changes without confirmation. Start the check?"),
                Skill = riparazioni.Chiave,
                EtichettaSkill = riparazioni.Nome,
                FraseSkill = fraseNormalizzata ?? "",
                Schermata = riparazioni.Schermata,
                EtichettaSchermata = ApriLaSchermata(riparazioni.Schermata),
            };
        }

        /// <summary>
        /// Starts a plan of skills by handing AvvioCatena a new List built from the array.
        /// AvvioCatena therefore works on its own list and not on the caller's array. A null array
        /// makes the List constructor throw ArgumentNullException, and the order of the skills is
        /// kept as given.
        /// </summary>
        public static Reazione AvvioPiano(string[] skills, RegistroSkill registro, StatoPc stato)
        {
            return AvvioCatena(new System.Collections.Generic.List<string>(skills), registro);
        }

        /// <summary>
        /// Rewrites an existing reply so that it proposes `passi` as an ordered plan, and returns
        /// that same object. It is not a copy. The caller must pass at least one step, because
        /// passi[0] is read at the end. The reply's Altre and Dettagli lists must exist, because
        /// they are enumerated and appended to.
        /// </summary>
        public static Reazione ProponiPiano(List<Causa> passi, Reazione risposta)
        {
            // Drops from the alternative causes those already in the plan, matched either as the
            // same object or by equal Titolo. Example: Altre = [A, B, C], passi = [B, C2] where C2
            // is a different object titled like C; then altre = [A].
            var altre = risposta.Altre
                .Where(c => !passi.Any(p => ReferenceEquals(p, c) || p.Titolo == c.Titolo))
                .ToList();

            // The leftover alternatives go through EAncheQuesto and RifaiLaCoda before any plan
            // line is added, so the plan lines below are appended after whatever that call leaves
            // in the reply.
            RifaiLaCoda(risposta, EAncheQuesto(altre));

            // A fresh list replaces any earlier PianoSkill, so a previous plan on this reply is
            // discarded. Index i here matches the line numbered i+1 in Dettagli.
            risposta.PianoSkill = new List<string>();
            // The heading says "in order of impact", but the steps are listed exactly in the order
            // received; this method does not sort them.
            risposta.Dettagli.Add(Loc.T("Il piano, in ordine di impatto:", "The plan, in order of impact:"));
            for (int i = 0; i < passi.Count; i++)
            {
                risposta.PianoSkill.Add(passi[i].Skill);
                // Numbering is 1-based and has the form "n. Title - Fact". Three steps give "1.
                // …", "2. …" and "3. …", in the order of `passi`.
                risposta.Dettagli.Add($"{i + 1}. {passi[i].Titolo} - {passi[i].Fatto}");
            }

            // Appended with +=, so the existing Testo is kept and the promise to stop before any
            // deleting step is added after it, with a leading space.
            risposta.Testo += Loc.T(" Se mi dici di sì, faccio i passi del piano uno alla volta e mi fermo a chiederti conferma prima di ogni passo che cancella qualcosa.", " If you say yes, I take the steps of the plan one at a time and I stop to ask you before every step that deletes anything.");
            // The main action is the first step's skill, labelled "do it all, in order"; the rest
            // of the plan travels in PianoSkill. On an empty `passi` this line throws
            // ArgumentOutOfRangeException.
            risposta.Skill = passi[0].Skill;
            risposta.EtichettaSkill = Loc.T("Fai tutto, in ordine", "Do it all, in order");
            return risposta;
        }

        /// <summary>
        /// La risposta a "cosa hai fatto?": le voci del registro, dalla piu' recente, ognuna con scritto come si annulla.
        /// </summary>
        public static Reazione CosaHoFatto(List<VoceRegistro> voci, bool storiaPrecedentePersa = false)
        {
            // Fiducia 0.9 and the history icon are set here, so all three exits of the method
            // share them.
            var risposta = new Reazione { Intento = "cosa-hai-fatto", Fiducia = 0.9, Icona = "History24" };
            // A null list and an empty list are treated the same way.
            bool nessunaVoce = voci == null || voci.Count == 0;
            // The damaged-log message takes priority over the plain "nothing done yet" message,
            // and it appears only when there are no entries. If entries exist,
            // storiaPrecedentePersa is ignored.
            if (nessunaVoce && storiaPrecedentePersa)
            {
                risposta.Testo = Loc.T("Il registro di quello che avevo fatto prima si era rovinato e non si legge più: l'ho messo da parte, non l'ho cancellato. Da adesso annoto di nuovo ogni cosa che faccio, con scritto come si annulla.", "The log of what I had done before got damaged and can no longer be read: I set it aside, I didn't delete it. From now on I note down again everything I do, with how to undo it.");
                return risposta;
            }
            // Reached only when the log is empty and was not lost. The reply has text but no
            // Dettagli lines and no DaAnnullare.
            if (nessunaVoce)
            {
                risposta.Testo = Loc.T("Su questo computer non ho ancora eseguito niente: ho solo guardato e risposto. Quando faccio qualcosa (una pulizia, una modifica all'avvio), la segno qui, con scritto come si annulla.", "On this computer I haven't carried anything out yet: I have only looked and answered. When I do something (a cleanup, a change to the startup), I note it down here, with how to undo it written next to it.");
                return risposta;
            }

            risposta.Testo = voci.Count == 1
                ? Loc.T("Ho fatto una cosa, con accanto come si annulla.", "I did one thing, with how to undo it next to it.")
                : Loc.T("Le ultime {0} cose che ho fatto, dalla più recente. Per ognuna c'è scritto come si annulla, o che non si può.", "The last {0} things I did, most recent first. Each one says how to undo it, or that it can't be undone.", voci.Count);

            foreach (var voce in voci)
            {
                // An empty or null Quando leaves out the time and its two trailing spaces. So
                // Quando "" and Cosa "X" give "- X", and Quando "T" gives "- T  X".
                var riga = "- " + (string.IsNullOrEmpty(voce.Quando) ? "" : voce.Quando + "  ") + voce.Cosa;
                // Esito is compared with the exact strings "fallita" and "parziale", so they add
                // at most one of the two tags, and any other value adds none.
                if (voce.Esito == "fallita") riga += "  [" + Loc.T("non riuscita", "failed") + "]";
                else if (voce.Esito == "parziale") riga += "  [" + Loc.T("in parte", "partly") + "]";
                // The undone tag is checked separately, so one line can carry both a failure or
                // partial tag and an undone tag.
                if (voce.Annullata) riga += "  [" + Loc.T("annullata", "undone") + "]";
                risposta.Dettagli.Add(riga);
                // Each entry adds two lines, the second indented by three spaces with its undo
                // instructions. N entries therefore give 2N detail lines.
                risposta.Dettagli.Add("   " + voce.ComeAnnullo);
            }

            // The first entry marked Annullabile in list order becomes the undo target. With the
            // newest entry first, that is the most recent undoable action. When no entry
            // qualifies, DaAnnullare keeps whatever value it has by default.
            var primaAnnullabile = voci.FirstOrDefault(v => v.Annullabile);
            if (primaAnnullabile != null) risposta.DaAnnullare = primaAnnullabile;
            return risposta;
        }

        /// <summary>
        /// Builds the offer to undo one logged entry: Cosa, Quando and ComeAnnullo fill the three
        /// placeholders, and the entry is put in DaAnnullare for the caller to act on. The entry
        /// must not be null, because its properties are read.
        /// </summary>
        public static Reazione OffriAnnullo(VoceRegistro voce)
        {
            return new Reazione
            {
                Intento = "annulla",
                Fiducia = 0.9,
                Icona = "ArrowUndo24",
                Testo = Loc.T("Posso annullare questa: {0} ({1}). {2}", "I can undo this one: {0} ({1}). {2}", voce.Cosa, voce.Quando, voce.ComeAnnullo),
                DaAnnullare = voce,
            };
        }

        /// <summary>
        /// Tells the outcome of an undo attempt; ERisultato and the icon follow `riuscito`. Fiducia
        /// is not set here.
        /// </summary>
        public static Reazione RaccontaAnnullo(VoceRegistro voce, bool riuscito, string dettaglio)
        {
            var testo = riuscito
                ? Loc.T("Fatto: ho annullato \"{0}\". È tutto com'era prima.", "Done: I undid \"{0}\". Everything is as it was before.", voce.Cosa)
                : Loc.T("Non sono riuscito ad annullare \"{0}\"{1}", "I wasn't able to undo \"{0}\"{1}", voce.Cosa, string.IsNullOrWhiteSpace(dettaglio) ? "." : ": " + dettaglio);
            return new Reazione
            {
                Intento = "annulla",
                Icona = riuscito ? "CheckmarkCircle24" : "Warning24",
                Testo = testo,
                ERisultato = riuscito,
            };
        }

        public static string TestoConferma(EsitoPasso misura)
        {
            var fatto = misura != null && !string.IsNullOrWhiteSpace(misura.Fatto) ? misura.Fatto : "";
            return Loc.T("Sto per cancellare davvero questi file{0}.", "I'm about to really delete these files{0}.", fatto.Length > 0 ? " (" + fatto + ")" : "");
        }
    }

}
