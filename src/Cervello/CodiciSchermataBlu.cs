/*
 * Keeps a fixed table of Windows stop codes and offers three lookups over it. Each entry holds a
 * short key, the symbolic name, the hexadecimal number, a few lowercase search phrases and three
 * texts, each given in Italian and English to Loc.T. Riconosci scans an already normalized
 * sentence for the phrases of every entry and keeps the match that starts earliest. PerNumero
 * matches a typed number against the whole stored number, and TutteLeForme collects every phrase
 * once. All three read the table through Voci, so no state is shared or kept between calls.
 */
using System.Collections.Generic;
using BraleTra.Helpers;

#nullable enable

namespace BraleTra.Cervello
{
    /// <summary>
    /// A static class with no fields. The lookups depend only on their argument and on the table
    /// that Voci builds, so calls can come in any order and none of them needs to run first.
    /// </summary>
    internal static class CodiciSchermataBlu
    {
        /// <summary>
        /// An expression-bodied property, so every read builds a new array of new entries and calls
        /// Loc.T for each text again. Callers get a fresh copy that they can change without
        /// affecting later reads, but reading Voci inside a loop repeats the whole construction
        /// each time. Array order matters: in Riconosci, two matches at the same position with the
        /// same length are decided in favour of the entry that comes first, and in PerNumero the
        /// first entry with an equal number wins. The phrases must stay lowercase and the numbers
        /// must stay in the full 0x plus eight digits form, because both lookups compare whole
        /// strings ordinally.
        /// </summary>
        public static VoceStopCode[] Voci => new[]
        {
            new VoceStopCode("memory-management", "MEMORY_MANAGEMENT", "0x0000001A", new[] { "memory management", "memory_management" },
                Loc.T("Windows si è accorto che la gestione della memoria non tornava più: qualcosa ha scritto dove non doveva, e ha preferito fermarsi che andare avanti con dati sbagliati.", "Windows noticed that the memory housekeeping no longer added up: something wrote where it shouldn't have, and it preferred to stop rather than carry on with wrong data."),
                Loc.T("la memoria RAM, quando questo codice torna spesso; un driver, quando capita una volta sola. È uno dei codici che punta davvero alla RAM più che agli altri.", "the memory (RAM), when this code comes back often; a driver, when it happens just once. It's one of the codes that really does point at the RAM more than the others."),
                Loc.T("Se si ripete, fai provare la memoria dallo strumento che Windows ha già dentro: si chiama Diagnosi memoria Windows, controlla da solo al riavvio e non tocca i file.", "If it repeats, have the memory tested with the tool built into Windows: it's called Windows Memory Diagnostic, it runs on its own at restart and doesn't touch any files.")),
            new VoceStopCode("irql-not-less-or-equal", "IRQL_NOT_LESS_OR_EQUAL", "0x0000000A", new[] { "irql not less", "irql_not_less", "irql not less or equal" },
                Loc.T("Un componente software che lavora nel cuore di Windows ha chiesto un dato che in quel momento non poteva chiedere. Windows si è fermato invece di rischiare.", "A piece of software working in the heart of Windows asked for a piece of data it was not allowed to ask for at that moment. Windows stopped rather than take the risk."),
                Loc.T("quasi sempre un driver. È il codice classico dopo aver installato una periferica nuova o aggiornato il driver della scheda video.", "almost always a driver. It's the classic code after installing a new device or updating the graphics driver."),
                Loc.T("Ripensa a cosa è stato installato o collegato di recente. Se c'è un driver aggiornato pochi giorni prima, tornare alla versione precedente è la prima cosa da provare.", "Think back to what was installed or plugged in recently. If there's a driver updated a few days before, going back to the previous version is the first thing to try.")),
            new VoceStopCode("driver-irql", "DRIVER_IRQL_NOT_LESS_OR_EQUAL", "0x000000D1", new[] { "driver irql", "driver_irql" },
                Loc.T("È lo stesso inciampo di IRQL_NOT_LESS_OR_EQUAL, con una cosa in più: Windows sa già che a farlo è stato un driver.", "It's the same stumble as IRQL_NOT_LESS_OR_EQUAL, with one thing more: Windows already knows it was a driver that did it."),
                Loc.T("il driver nominato sulla schermata, se ce n'è uno scritto sotto il codice. La scheda di rete e la scheda video sono le più frequenti.", "the driver named on the screen, if one is written under the code. The network card and the graphics card are the most frequent."),
                Loc.T("Se sulla schermata c'è un nome di file accanto al codice, quello è il punto da cui ripartire: è il driver da aggiornare o da riportare alla versione precedente.", "If there's a file name next to the code on the screen, that is where to start: it's the driver to update or to roll back.")),
            new VoceStopCode("page-fault", "PAGE_FAULT_IN_NONPAGED_AREA", "0x00000050", new[] { "page fault in nonpaged", "page_fault_in_nonpaged" },
                Loc.T("Windows è andato a cercare un dato in memoria e non l'ha trovato dove doveva essere.", "Windows went looking for a piece of data in memory and didn't find it where it should have been."),
                Loc.T("la memoria RAM o un driver, come per MEMORY_MANAGEMENT.", "the memory (RAM) or a driver, as with MEMORY_MANAGEMENT."),
                Loc.T("Se capita più volte, la prova della memoria con lo strumento di Windows è il passo che costa meno e dice di più.", "If it happens more than once, testing the memory with the Windows tool is the step that costs least and says most.")),
            new VoceStopCode("system-service-exception", "SYSTEM_SERVICE_EXCEPTION", "0x0000003B", new[] { "system service exception", "system_service_exception" },
                Loc.T("Un servizio interno di Windows ha incontrato un errore mentre passava dal programma al cuore del sistema.", "An internal Windows service ran into an error while crossing from the program to the heart of the system."),
                Loc.T("un driver, spesso quello della scheda video; a volte un programma che si installa in profondità, come certi antivirus o strumenti di registrazione dello schermo.", "a driver, often the graphics card one; sometimes a program that installs itself deep down, like certain antivirus software or screen recording tools."),
                Loc.T("Guarda se è stato installato di recente un programma che lavora in profondità (antivirus, VPN, strumenti di registrazione). Sono i primi da sospettare.", "Look at whether a program that works deep down has been installed recently (antivirus, VPN, recording tools). They're the first to suspect.")),
            new VoceStopCode("kernel-security-check", "KERNEL_SECURITY_CHECK_FAILURE", "0x00000139", new[] { "kernel security check", "kernel_security_check" },
                Loc.T("Un controllo di sicurezza interno di Windows ha dato un risultato anomalo: una struttura di dati era stata danneggiata, e Windows si è fermato prima che facesse danni.", "An internal Windows safety check gave an unexpected result: a data structure had been damaged, and Windows stopped before it could do harm."),
                Loc.T("un driver vecchio o incompatibile. Anche la memoria, se il codice si ripete.", "an old or incompatible driver. The memory too, if the code repeats."),
                Loc.T("È il codice che si vede spesso dopo un aggiornamento importante di Windows con driver non aggiornati: controllare la data dei driver è il primo passo utile.", "It's the code often seen after a major Windows update with out-of-date drivers: checking the date of the drivers is the first useful step.")),
            new VoceStopCode("critical-process-died", "CRITICAL_PROCESS_DIED", "0x000000EF", new[] { "critical process died", "critical_process_died" },
                Loc.T("Un processo senza il quale Windows non può stare in piedi si è chiuso di colpo. Windows non può continuare senza, e si ferma.", "A process Windows needs in order to run closed suddenly. Windows can't carry on without it, and it stops."),
                Loc.T("file di sistema danneggiati, o un driver che ha portato giù il processo con sé. Capita anche dopo uno spegnimento brusco.", "damaged system files, or a driver that brought the process down with it. It also happens after an abrupt shutdown."),
                Loc.T("Se si ripete, il controllo dei file di sistema di Windows (SFC) è la soluzione prevista da Microsoft, e non tocca i tuoi documenti.", "If it repeats, the Windows system file check (SFC) is the fix Microsoft recommends, and it doesn't touch your documents.")),
            new VoceStopCode("dpc-watchdog", "DPC_WATCHDOG_VIOLATION", "0x00000133", new[] { "dpc watchdog", "dpc_watchdog" },
                Loc.T("Un driver si è preso troppo tempo per un'operazione che doveva essere rapidissima, e il cronometro interno di Windows lo ha fermato.", "A driver took too long over an operation that was supposed to be very quick, and the internal Windows stopwatch stopped it."),
                Loc.T("il driver del disco (in particolare quello SSD), oppure un driver vecchio rimasto da una versione precedente di Windows.", "the drive driver (the SSD one in particular), or an old driver left over from a previous version of Windows."),
                Loc.T("È uno dei codici più legati al disco: se il computer è stato aggiornato da un Windows vecchio, il driver del disco è il primo da controllare.", "It's one of the codes most tied to the drive: if the computer was upgraded from an old Windows, the drive driver is the first to look at.")),
            new VoceStopCode("video-tdr", "VIDEO_TDR_FAILURE", "0x00000116", new[] { "video tdr", "video_tdr" },
                Loc.T("La scheda video ha smesso di rispondere e Windows non è riuscito a farla ripartire.", "The graphics card stopped answering and Windows couldn't get it going again."),
                Loc.T("il driver della scheda video quasi sempre; la scheda stessa, se si surriscalda o se il problema torna anche a computer fermo.", "the graphics card driver almost always; the card itself if it overheats or if the problem comes back even with the computer idle."),
                Loc.T("Aggiornare il driver video è il primo passo. Se succede solo sotto sforzo (giochi, video), guarda anche le temperature e la polvere nelle ventole.", "Updating the graphics driver is the first step. If it only happens under strain (games, video), check the temperatures and the dust in the fans too.")),
            new VoceStopCode("whea-uncorrectable", "WHEA_UNCORRECTABLE_ERROR", "0x00000124", new[] { "whea uncorrectable", "whea_uncorrectable" },
                Loc.T("L'hardware stesso ha segnalato un errore che non si poteva correggere. Non è il software: è un componente del computer che ha risposto male.", "The hardware itself reported an error that couldn't be corrected. It isn't the software: it's a component of the computer that answered badly."),
                Loc.T("processore, memoria o alimentazione. È il codice che punta più degli altri a un problema fisico, e va preso sul serio.", "processor, memory or power supply. It's the code that points at a physical problem more than the others, and it's to be taken seriously."),
                Loc.T("Se si ripete, è uno dei pochi casi in cui conviene far vedere il computer: le cause tipiche (surriscaldamento, alimentazione, overclock, cioè frequenze oltre i valori di fabbrica) si guardano di persona.", "If it repeats, it's one of the few cases where it is worth having the computer looked at: the typical causes (overheating, power supply, overclocking) are checked in person.")),
            new VoceStopCode("clock-watchdog", "CLOCK_WATCHDOG_TIMEOUT", "0x00000101", new[] { "clock watchdog", "clock_watchdog" },
                Loc.T("Uno dei nuclei del processore non ha risposto agli altri nel tempo previsto.", "One of the processor cores didn't answer the others within the expected time."),
                Loc.T("il processore o l'alimentazione. Come WHEA, guarda più all'hardware che al software.", "the processor or the power supply. Like WHEA, it looks more at the hardware than the software."),
                Loc.T("Se il computer è in overclock (frequenze oltre i valori di fabbrica), riportarlo ai valori standard è la prima verifica. Altrimenti vale il consiglio di WHEA: è da controllare di persona.", "If the computer is overclocked, putting it back to standard values is the first check. Otherwise the WHEA advice holds: it's one to look at in person.")),
            new VoceStopCode("kernel-data-inpage", "KERNEL_DATA_INPAGE_ERROR", "0x0000007A", new[] { "kernel data inpage", "kernel_data_inpage" },
                Loc.T("Windows ha chiesto al disco dei dati della memoria che vi aveva messo da parte, e il disco non glieli ha dati.", "Windows asked the drive for memory data it had set aside there, and the drive didn't return it."),
                Loc.T("il disco, il suo cavo, o il file di paging (memoria virtuale). È fra i codici che puntano al disco più che a qualunque altra cosa.", "the drive, its cable, or the paging file (virtual memory). It's among the codes that point at the drive more than at anything else."),
                Loc.T("Guarda subito la salute del disco. Se il disco dà segnali di guasto, il backup dei dati viene prima di qualunque riparazione.", "Check the drive's health right away. If the drive shows signs of failing, backing up the data comes before any repair.")),
            new VoceStopCode("inaccessible-boot-device", "INACCESSIBLE_BOOT_DEVICE", "0x0000007B", new[] { "inaccessible boot device", "inaccessible_boot_device" },
                Loc.T("All'accensione Windows non ha trovato il disco da cui deve partire, o non è riuscito a leggerlo nel modo che si aspettava.", "At startup Windows didn't find the drive it has to start from, or couldn't read it the way it expected."),
                Loc.T("un driver del disco cambiato, un'impostazione del disco modificata nel BIOS, o il disco stesso. Si vede spesso dopo un aggiornamento o un cambio di hardware.", "a changed drive driver, a drive setting altered in the BIOS, or the drive itself. It is often seen after an update or a hardware change."),
                Loc.T("Se è comparso subito dopo un aggiornamento, la soluzione prevista da Windows è tornare indietro dall'ambiente di ripristino. Non è una cosa da tentare a caso: se i dati sul disco contano, meglio farsi aiutare.", "If it appeared right after an update, the fix Windows recommends is to go back from the recovery environment. It isn't something to attempt at random: if the data on the drive matters, better to get help.")),
            new VoceStopCode("unexpected-store-exception", "UNEXPECTED_STORE_EXCEPTION", "0x00000154", new[] { "unexpected store exception", "unexpected_store_exception" },
                Loc.T("La parte di Windows che tiene in ordine la memoria ha trovato qualcosa che non tornava.", "The part of Windows that keeps memory in order found something inconsistent."),
                Loc.T("il disco o la memoria; a volte un antivirus di terze parti che lavora in profondità.", "the drive or the memory; sometimes a third-party antivirus working deep down."),
                Loc.T("Se torna spesso, guarda prima la salute del disco, poi la memoria.", "If it comes back often, check the drive's health first, then the memory.")),
            new VoceStopCode("bad-pool-caller", "BAD_POOL_CALLER", "0x000000C2", new[] { "bad pool caller", "bad_pool_caller" },
                Loc.T("Un driver ha chiesto o restituito memoria in un modo che Windows non accetta.", "A driver asked for or gave back memory in a way Windows doesn't accept."),
                Loc.T("un driver, quasi sempre; più raramente la memoria.", "a driver, almost always; more rarely the memory."),
                Loc.T("Vale la stessa regola degli altri codici da driver: guarda cosa è stato installato o aggiornato poco prima della prima schermata.", "The same rule as the other driver codes holds: look at what was installed or updated just before the first blue screen.")),
            new VoceStopCode("bad-pool-header", "BAD_POOL_HEADER", "0x00000019", new[] { "bad pool header", "bad_pool_header" },
                Loc.T("Windows ha trovato danneggiata l'etichetta con cui tiene il conto di un blocco di memoria.", "Windows found that the label it uses to track a block of memory was damaged."),
                Loc.T("un driver; a volte un antivirus di terze parti.", "a driver; sometimes a third-party antivirus."),
                Loc.T("Se è comparso dopo l'installazione di un programma che lavora in profondità, quello è il primo sospettato.", "If it appeared after installing a program that works deep down, that is the first suspect.")),
            new VoceStopCode("ntfs-file-system", "NTFS_FILE_SYSTEM", "0x00000024", new[] { "ntfs file system", "ntfs_file_system" },
                Loc.T("Il sistema con cui Windows organizza i file sul disco ha trovato qualcosa fuori posto.", "The file system, which organizes files on the drive, found something out of place."),
                Loc.T("il disco o il modo in cui è stato spento il computer l'ultima volta.", "the drive or the way the computer was turned off last time."),
                Loc.T("Il controllo del disco di Windows (chkdsk) è la soluzione prevista: prima, però, fai una copia dei file che contano.", "The Windows drive check (chkdsk) is the recommended fix: first, though, make a copy of the files that matter.")),
            new VoceStopCode("system-thread-exception", "SYSTEM_THREAD_EXCEPTION_NOT_HANDLED", "0x0000007E", new[] { "system thread exception", "system_thread_exception" },
                Loc.T("Una parte interna di Windows ha incontrato un errore che nessuno ha gestito.", "An internal part of Windows ran into an error nobody handled."),
                Loc.T("un driver. Sulla schermata, sotto il codice, spesso c'è il nome del file colpevole.", "a driver. On the screen, under the code, there's often the name of the guilty file."),
                Loc.T("Se c'è un nome di file scritto sotto il codice, quello dice a quale dispositivo appartiene il driver da aggiornare.", "If there's a file name written under the code, it tells you which device the driver to update belongs to.")),
            new VoceStopCode("kmode-exception", "KMODE_EXCEPTION_NOT_HANDLED", "0x0000001E", new[] { "kmode exception", "kmode_exception" },
                Loc.T("Un errore nel cuore di Windows non è stato gestito da nessuno, e il sistema si è fermato.", "An error in the heart of Windows was handled by nobody, and the system stopped."),
                Loc.T("un driver; più raramente la memoria.", "a driver; more rarely the memory."),
                Loc.T("Come per gli altri codici da driver: la data dei driver e le installazioni recenti sono il punto di partenza.", "As with the other driver codes: the date of the drivers and the recent installations are the starting point.")),
            new VoceStopCode("unexpected-kernel-mode-trap", "UNEXPECTED_KERNEL_MODE_TRAP", "0x0000007F", new[] { "unexpected kernel mode trap", "unexpected_kernel_mode_trap" },
                Loc.T("Il processore ha segnalato una condizione che Windows non si aspettava di dover gestire.", "The processor reported a condition Windows didn't expect to have to handle."),
                Loc.T("la memoria o l'hardware; a volte un driver.", "the memory or the hardware; sometimes a driver."),
                Loc.T("Se il computer è in overclock (frequenze oltre i valori di fabbrica), riportarlo ai valori standard è la prima verifica; altrimenti vale la prova della memoria.", "If the computer is overclocked, putting it back to standard values is the first check; otherwise the memory test is worth doing.")),
            new VoceStopCode("thread-stuck-in-device-driver", "THREAD_STUCK_IN_DEVICE_DRIVER", "0x000000EA", new[] { "thread stuck in device driver", "thread_stuck_in_device_driver" },
                Loc.T("Un driver è rimasto bloccato dentro un'operazione e non ne è più uscito.", "A driver got stuck inside an operation and never came out of it."),
                Loc.T("quasi sempre il driver della scheda video.", "almost always the graphics card driver."),
                Loc.T("Aggiornare il driver video è il primo passo; se succede solo sotto sforzo, guarda anche temperature e ventole.", "Updating the graphics driver is the first step; if it only happens under strain, look at the temperatures and the fans as well.")),
            new VoceStopCode("driver-power-state", "DRIVER_POWER_STATE_FAILURE", "0x0000009F", new[] { "driver power state", "driver_power_state" },
                Loc.T("Un driver non ha risposto mentre il computer entrava o usciva dalla sospensione.", "A driver didn't answer while the computer was going into or coming out of sleep."),
                Loc.T("un driver, spesso quello della rete, della scheda video o del lettore di schede.", "a driver, often the network one, the graphics card one or the card reader one."),
                Loc.T("È il codice tipico di chi vede la schermata blu solo chiudendo o riaprendo il portatile: i driver di rete e video sono i primi da aggiornare.", "It's the typical code of somebody who sees the blue screen only when closing or reopening the laptop: the network and graphics drivers are the first to update.")),
            new VoceStopCode("machine-check-exception", "MACHINE_CHECK_EXCEPTION", "0x0000009C", new[] { "machine check exception", "machine_check_exception" },
                Loc.T("Il processore ha segnalato direttamente un errore hardware.", "The processor directly reported a hardware error."),
                Loc.T("processore, alimentazione o surriscaldamento. Come WHEA, guarda al fisico.", "processor, power supply or overheating. Like WHEA, it looks at the physical side."),
                Loc.T("Se si ripete, è da controllare di persona: le cause tipiche non si sistemano dal software.", "If it repeats, it's one to look at in person: the typical causes aren't sorted out from software.")),
            new VoceStopCode("attempted-write-readonly", "ATTEMPTED_WRITE_TO_READONLY_MEMORY", "0x000000BE", new[] { "attempted write to readonly", "attempted_write_to_readonly" },
                Loc.T("Qualcosa ha provato a scrivere in una zona di memoria che era di sola lettura.", "Something tried to write in an area of memory that was read only."),
                Loc.T("un driver, quasi sempre installato o aggiornato di recente.", "a driver, almost always installed or updated recently."),
                Loc.T("Riporta alla versione precedente l'ultimo driver installato: è il primo sospettato.", "Roll back the last driver installed: it's suspect number one.")),
            new VoceStopCode("registry-error", "REGISTRY_ERROR", "0x00000051", new[] { "registry error", "registry_error" },
                Loc.T("Windows ha trovato un problema leggendo o scrivendo il registro, l'archivio delle sue impostazioni.", "Windows ran into a problem reading or writing the registry, the store of its settings."),
                Loc.T("il disco, o un file del registro danneggiato da uno spegnimento brusco.", "the drive, or a registry file damaged by an abrupt shutdown."),
                Loc.T("Guarda la salute del disco. Se il disco sta bene, un punto di ripristino precedente riporta il registro a com'era.", "Look at the drive health. If the drive is fine, an earlier restore point puts the registry back as it was.")),
            new VoceStopCode("driver-overran-stack", "DRIVER_OVERRAN_STACK_BUFFER", "0x000000F7", new[] { "driver overran stack", "driver_overran_stack" },
                Loc.T("Un driver ha scritto oltre lo spazio che aveva a disposizione, e Windows lo ha fermato.", "A driver wrote beyond the space it had available, and Windows stopped it."),
                Loc.T("un driver difettoso o incompatibile con questa versione di Windows.", "a faulty driver, or one incompatible with this version of Windows."),
                Loc.T("È fra i codici che puntano al driver senza ambiguità: guarda le installazioni recenti e la data dei driver.", "It's among the codes that point at the driver with no ambiguity: look at the recent installations and the date of the drivers.")),
        };

        // Cerca un codice nella frase, sulla forma già normalizzata. Vince la
        // forma che compare per prima nella frase.
        public static VoceStopCode? Riconosci(string fraseNormalizzata)
        {
            // Null, empty or whitespace-only input ends the search at once, before the table is
            // built, and gives no match.
            if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return null;

            // Stays null unless some phrase occurs in the sentence, so a sentence that mentions no
            // known code returns null.
            VoceStopCode? trovato = null;
            // Starts at int.MaxValue so that the first phrase found, at any position, is always
            // earlier and replaces this value.
            int migliorPosizione = int.MaxValue;
            // Used only to break ties at the same position. Starting at zero means any real phrase
            // is longer than this value.
            int miglioreLunghezza = 0;

            // The foreach reads Voci once, so the table is built a single time per call. Every
            // phrase of every entry is tried, and the search does not stop at the first hit,
            // because a later entry can start earlier in the sentence.
            foreach (var voce in Voci)
            {
                // One entry can have several phrases that overlap, such as "irql not less" and
                // "irql not less or equal". Each phrase is checked on its own, and the position
                // and length rules below decide which one counts.
                foreach (var forma in voce.Forme)
                {
                    // Ordinal comparison is case-sensitive and ignores culture, which is why the
                    // sentence must already be lowercase like the phrases. IndexOf gives only the
                    // first occurrence of each phrase. For "driver irql not less or equal",
                    // "driver irql" is found at 0 and "irql not less" at 7.
                    int pos = fraseNormalizzata.IndexOf(forma, System.StringComparison.Ordinal);
                    // A phrase that is not in the sentence does not change the current best match.
                    if (pos < 0) continue;
                    // A parità di posizione batte la forma più lunga.
                    if (pos < migliorPosizione || (pos == migliorPosizione && forma.Length > miglioreLunghezza))
                    {
                        // The earlier start wins. In the example above, the driver-irql entry at
                        // position 0 beats IRQL_NOT_LESS_OR_EQUAL at position 7, so the more
                        // specific code is chosen. At the same position, only a strictly longer
                        // phrase replaces the current match, so with equal position and length the
                        // entry listed first in Voci keeps its place.
                        trovato = voce;
                        // Saved so that later phrases must start before this point, or at it with
                        // a longer text, to replace the match.
                        migliorPosizione = pos;
                        // Saved for the tie rule. With "irql not less or equal" as the sentence,
                        // both phrases of that entry start at 0, the 13-character one comes first,
                        // and the 22-character one replaces it because it is longer.
                        miglioreLunghezza = forma.Length;
                    }
                }
            }
            // Returns the entry of the earliest and, on a tie, longest phrase, or null when no
            // phrase matched. Only the entry is returned: the caller does not learn where in the
            // sentence it was found.
            return trovato;
        }

        // Cerca la voce dal numero del codice, tipo 0x0000009F.
        public static VoceStopCode? PerNumero(string numero)
        {
            // Empty or whitespace-only input returns null before the table is built. Because of
            // this check, a blank argument can never match anything.
            if (string.IsNullOrWhiteSpace(numero)) return null;
            // Entries are checked in table order and the first equal number is returned. The
            // numbers shown are all different, so at most one entry can match.
            foreach (var voce in Voci)
            {
                // The input is trimmed on each pass and compared to the whole stored text,
                // ignoring case. So " 0x0000009f " finds DRIVER_POWER_STATE_FAILURE, but "0x9F" or
                // "9F" finds nothing, because leading zeros and the prefix are not added. An entry
                // whose Numero is empty is never returned.
                if (voce.Numero.Length > 0 && string.Equals(voce.Numero, numero.Trim(), System.StringComparison.OrdinalIgnoreCase))
                    return voce;
            }
            // Reached when no entry's number equals the trimmed input, for example a well-formed
            // code that is not in the table.
            return null;
        }

        /// <summary>
        /// Returns every search phrase of the table in table order, with each distinct text listed
        /// only once.
        /// </summary>
        public static string[] TutteLeForme()
        {
            // A List keeps the order in which phrases are first seen, so the result follows the
            // order of Voci and, within an entry, the order of its phrases.
            var lista = new List<string>();
            // Voci is read once here. Duplicates are found with List.Contains, which uses ordinal,
            // case-sensitive string equality and scans the whole list each time. Cost grows with
            // the square of the number of phrases, which is small for a fixed table like this one.
            foreach (var voce in Voci)
                foreach (var f in voce.Forme)
                    if (!lista.Contains(f)) lista.Add(f);
            // A new array on each call, so callers can change it without affecting the table or
            // any later call.
            return lista.ToArray();
        }
    }
}
