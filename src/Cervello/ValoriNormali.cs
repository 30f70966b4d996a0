/*
 * Answers "is this normal?" questions about a computer's measurements from a fixed table. Voci
 * builds the table: each entry has an identifier, a label, a word list, three explanation texts
 * and a final key. FormuleDelMetro holds the phrasings that mark a sentence as a question about
 * normal values. Riconosci works in two passes. First it requires one of those phrasings somewhere
 * in the normalized sentence. Then it scans every entry's words and keeps the entry owning the
 * longest word that appears as a whole word. Nothing is kept between calls.
 */
using System;
using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>
    /// I VALORI NORMALI: le domande del tipo "è normale?", "quanta ne serve?",
    /// "come faccio a capire se...". Per ogni misura: quanto è normale, quando
    /// preoccuparsi, e come ci si accorge del problema.
    /// </summary>
    internal static class ValoriNormali
    {
        /// <summary>
        /// Each read builds a new array with new entries, so no caller can change what another
        /// caller sees. Entry order is part of the behaviour: when two entries share keywords of
        /// the same length, Riconosci keeps the earlier one. Reordering entries can therefore
        /// change the answer for sentences such as one that only says "disco" or "ssd".
        /// </summary>
        public static VoceValoreNormale[] Voci
        {
            // The last argument of each entry is a key in the same dotted form as the keys
            // LivelloDelloSpazio reads from StatoPc, for example spazio.gb-liberi. Seven entries
            // carry such a key; the other eight pass an empty string.
            get
            {
                // Each text comes as an Italian and an English version passed to Loc.T. Where a
                // text holds {0} or {1}, the numbers after the pair are its values. ram-quanta
                // passes 75 and 90. disco-spazio passes 20 and 10, matching the percentages at
                // which LivelloDelloSpazio.Di moves from "ok" to "da-guardare" and from
                // "da-guardare" to "da-sistemare", so changing one side alone makes the
                // explanation disagree with the verdict. Keywords are lower case, and multi-word
                // ones such as "disco sia al 100" match only with single spaces, because Riconosci
                // compares ordinally.
                return new[]
                {
                    new VoceValoreNormale(
                        "cpu-temperatura",
                        Loc.T("la temperatura del processore", "the processor temperature"),
                        new[] { "cpu", "processore", "temperatura" },
                        Loc.T("A riposo un processore sta di solito fra i trenta e i cinquanta gradi; sotto carico arriva tranquillamente fra i settanta e gli ottantacinque senza che ci sia niente di rotto. I portatili stanno più in alto dei fissi, ed è normale: hanno meno spazio per smaltire il calore.", "Idle, a processor usually sits between thirty and fifty degrees; under load it comfortably reaches seventy to eighty-five with nothing broken about it. Laptops sit higher than desktops, and that's normal: they have less room to get rid of the heat."),
                        Loc.T("Dai novantacinque gradi: lì il processore rallenta da solo per non danneggiarsi, ed è il momento in cui il computer sembra improvvisamente lento.", "From ninety-five degrees: there the processor slows itself down so as not to damage itself, and that's the moment the computer suddenly feels slow."),
                        Loc.T("Il computer va benissimo per qualche minuto e poi rallenta di colpo, con le ventole al massimo. Se succede sempre dopo lo stesso tempo, è quasi certamente calore.", "The computer runs beautifully for a few minutes and then slows down all at once, with the fans flat out. If it always happens after the same amount of time, it's almost certainly heat."),
                        "temperatura.cpu"),

                    new VoceValoreNormale(
                        "cpu-uso",
                        Loc.T("l'uso del processore", "the processor usage"),
                        new[] { "cpu", "processore", "uso della cpu", "utilizzo" },
                        Loc.T("A riposo un computer sano sta sotto il 10-15%. Durante un lavoro vero (video, compilazione, giochi) sta al 100% ed è giusto così: vuol dire che sta lavorando.", "At rest a healthy computer stays below 10-15%. During real work (video, compiling, games) it sits at 100% and that's right: it means it's working."),
                        Loc.T("Quando resta alto per molti minuti senza che tu stia facendo niente. Il numero da solo non dice nulla: conta se c'è un lavoro a giustificarlo.", "When it stays high for many minutes without you doing anything. The number on its own says nothing: what counts is whether there's work to justify it."),
                        Loc.T("Le ventole vanno forte a computer fermo, e tutto risponde con un ritardo. Il primo passo è sempre vedere chi sta consumando, non quanto.", "The fans run hard with the computer idle, and everything answers with a delay. The first step is always to see what is using it up, not how much."),
                        "consumi.cpu-top"),

                    new VoceValoreNormale(
                        "ram-quanta",
                        Loc.T("la memoria RAM", "the RAM memory"),
                        new[] { "ram", "memoria" },
                        Loc.T("Oggi otto GB sono il minimo per lavorare senza pensarci, sedici GB la misura comoda, trentadue GB servono per video, macchine virtuali o tante schede aperte insieme. Con meno di otto GB Windows se la cava, ma si appoggia al disco e si sente.", "Today eight GB is the minimum to work without thinking about it, sixteen GB the comfortable amount, thirty-two GB is needed for video, virtual machines or many tabs open at once. With less than eight GB Windows manages, but it leans on the drive and you feel it."),
                        Loc.T("Non è una questione di quanta ne hai, ma di quanta ne resta libera mentre lavori: dal {0}% di memoria occupata il computer comincia a rallentare, dal {1}% usa molto il disco.", "It isn't a question of how much you have, but of how much stays free while you work: from {0}% in use the computer starts to slow down, from {1}% it relies heavily on the drive.", 75, 90),
                        Loc.T("Passare da un programma all'altro diventa lento anche se ogni programma da solo va bene, e il disco lavora di continuo. È il sintomo più riconoscibile di tutti.", "Moving from one program to another becomes slow even though each program on its own runs fine, and the drive works non-stop. It's the most recognizable symptom of them all."),
                        "ram.percento"),

                    new VoceValoreNormale(
                        "disco-uso",
                        Loc.T("il lavoro del disco", "the drive activity"),
                        new[] { "disco al 100", "disco e al 100", "disco sia al 100", "disco sempre al 100",
                                "disco va al 100", "disco al massimo", "uso del disco",
                                "utilizzo del disco", "disk usage", "disk at 100" },
                        Loc.T("Per qualche minuto sì: dopo l'accensione, durante un aggiornamento o una copia grande il disco lavora al 100% ed è giusto. Non dice niente sullo spazio: dice quanto è occupato a leggere e scrivere.", "For a few minutes, yes: after start-up, during an update or a big copy the drive works at 100% and that's right. It says nothing about space: it says how busy it is reading and writing."),
                        Loc.T("Quando resta al 100% per molti minuti a computer fermo. Succede soprattutto coi dischi meccanici e quando la memoria è piena e Windows si appoggia al disco.", "When it stays at 100% for many minutes with the computer idle. It happens mostly with mechanical drives and when the memory is full and Windows leans on the drive."),
                        Loc.T("Tutto si apre a scatti e la lucina del disco (se c'è) resta accesa. Il primo passo è vedere chi lo sta usando.", "Everything opens in jerks and the drive light (if there is one) stays on. The first step is to see what is using it."),
                        "consumi.disco-top"),

                    new VoceValoreNormale(
                        "disco-spazio",
                        Loc.T("lo spazio sul disco", "the space on the drive"),
                        new[] { "disco", "spazio", "hard disk", "ssd" },
                        Loc.T("Conviene tenere libero almeno il {0}% del disco: sotto, il disco si sta riempiendo, e un SSD perde lo spazio di manovra che gli serve per lavorare alla sua velocità.", "Keep at least {0}% of the drive free: below that the drive is filling up, and an SSD loses the spare room it needs to work at full speed.", 20),
                        Loc.T("Sotto il {0}% libero. Molto sotto, Windows fatica anche ad aggiornarsi.", "Below {0}% free. Well below, Windows even struggles to update itself.", 10),
                        Loc.T("Tutto rallenta insieme, e gli aggiornamenti falliscono. È uno dei pochi casi in cui una causa sola spiega davvero tutti i sintomi.", "Everything slows down together, and the updates fail. It's one of the few cases where a single cause really does explain all the symptoms."),
                        "spazio.gb-liberi"),

                    new VoceValoreNormale(
                        "disco-salute",
                        Loc.T("la salute del disco", "the health of the drive"),
                        new[] { "disco", "hard disk", "ssd", "hdd", "smart" },
                        Loc.T("In un disco sano i contatori interni che segnano le zone rovinate restano a zero, e ci restano per anni.", "In a healthy drive the internal counters that record damaged areas stay at zero, and stay there for years."),
                        Loc.T("Quando quei contatori cominciano a salire, anche di poco. Non è il numero a contare, è il fatto che si muova.", "When those counters start to climb, even a little. It isn't the number that counts, it's the fact that it moves."),
                        Loc.T("Rumori nuovi su un disco meccanico, blocchi di qualche secondo mentre si apre un file, cartelle che si aprono con ritardo. Su un SSD spesso non c'è nessun sintomo fino alla fine: per questo i contatori si guardano prima.", "New noises on a mechanical drive, freezes of a few seconds while a file opens, folders that open with a delay. On an SSD there's often no symptom at all until the end: that is why the counters are looked at beforehand."),
                        ""),

                    new VoceValoreNormale(
                        "ssd-hdd",
                        Loc.T("la differenza fra SSD e disco meccanico", "the difference between SSD and mechanical drive"),
                        new[] { "ssd", "hdd", "hard disk", "disco meccanico", "disco fisso" },
                        Loc.T("Un SSD non ha parti in movimento: apre i file in pochi millesimi di secondo; un disco meccanico ci mette molte volte di più. È la differenza che si sente di più fra tutte, molto più della differenza fra due processori.", "An SSD has no moving parts: it opens files in a few thousandths of a second; a mechanical drive takes many times longer. It's the difference you feel most of all, far more than the difference between two processors."),
                        Loc.T("Non c'è una soglia: se Windows è ancora su un disco meccanico, quello è il collo di bottiglia del computer, punto.", "There's no threshold: if Windows is still on a mechanical drive, that is the bottleneck of the computer, period."),
                        Loc.T("L'accensione dura minuti invece di secondi, e il disco lavora senza sosta durante l'avvio.", "Startup takes minutes instead of seconds, and the drive works non-stop during startup."),
                        ""),

                    new VoceValoreNormale(
                        "nvme",
                        Loc.T("gli SSD NVMe", "NVMe SSDs"),
                        new[] { "nvme", "m2", "m 2" },
                        Loc.T("È un SSD collegato direttamente alla scheda madre invece che col cavo dei dischi: più veloce di un SSD normale, e scalda di più.", "It's an SSD connected straight to the motherboard instead of with the drive cable: faster than a normal SSD, and it runs hotter."),
                        Loc.T("Sopra i settanta gradi certi modelli si rallentano da soli per proteggersi. È la stessa logica del processore.", "Above seventy degrees certain models slow themselves down to protect themselves. It is the same logic as the processor."),
                        Loc.T("Copie di file grandi che partono velocissime e poi crollano a metà: è il segno tipico del rallentamento per calore.", "Copies of big files that start very fast and then collapse halfway: it's the typical sign of slowing down because of heat."),
                        ""),

                    new VoceValoreNormale(
                        "gpu-temperatura",
                        Loc.T("la temperatura della scheda video", "the graphics card temperature"),
                        new[] { "scheda video", "gpu", "grafica", "temperatura della gpu", "temperatura gpu",
                                "temperatura della mia gpu" },
                        Loc.T("Sotto carico una scheda video sta normalmente fra i sessantacinque e gli ottantacinque gradi. È fatta per stare lì.", "Under load a graphics card normally sits between sixty-five and eighty-five degrees. It's built to be there."),
                        Loc.T("Sopra i novanta gradi in modo continuo, o quando i giochi cominciano a scattare dopo qualche minuto.", "Above ninety degrees continuously, or when games start stuttering after a few minutes."),
                        Loc.T("L'immagine scatta, o lo schermo diventa nero per un attimo e torna: quel secondo di nero è Windows che riavvia il driver video.", "The picture stutters, or the screen goes black for a moment and comes back: that second of black is Windows restarting the graphics driver."),
                        ""),

                    new VoceValoreNormale(
                        "ventola",
                        Loc.T("le ventole", "the fans"),
                        new[] { "ventola", "ventole", "rumore", "ventilatore" },
                        Loc.T("Una ventola che accelera sotto sforzo e rallenta a riposo sta facendo esattamente il suo lavoro. Il rumore che cambia è normale; quello costante e alto no.", "A fan that speeds up under strain and slows down at rest is doing exactly its job. Noise that changes is normal; noise that's constant and loud isn't."),
                        Loc.T("Quando restano al massimo a computer fermo, o quando compare un rumore nuovo: raschiamento, ronzio, un fischio che prima non c'era.", "When they stay flat out with the computer idle, or when a new noise appears: scraping, humming, a whistle that wasn't there before."),
                        Loc.T("Ventole sempre al massimo con il computer che non fa niente: quasi sempre è polvere accumulata, o un programma che lavora in sottofondo. Guardare chi consuma è il primo passo, la polvere il secondo.", "Fans always flat out with the computer doing nothing: almost always it's built-up dust, or a program working in the background. Looking at what is using the computer is the first step, the dust the second."),
                        ""),

                    new VoceValoreNormale(
                        "alimentatore",
                        Loc.T("l'alimentatore", "the power supply"),
                        new[] { "alimentatore", "alimentazione", "psu" },
                        Loc.T("Un alimentatore fa il suo lavoro in silenzio e non si nota mai. Non ha un valore da guardare: si giudica dai sintomi.", "A power supply does its job quietly and is never noticed. It has no value to look at: it's judged by the symptoms."),
                        Loc.T("Quando il computer si spegne di colpo sotto sforzo (non si blocca: si spegne proprio) o si riavvia senza schermata blu.", "When the computer shuts off all at once under strain (it doesn't freeze: it really shuts off) or restarts without a blue screen."),
                        Loc.T("Spegnimenti secchi sotto carico, riavvii senza messaggi, e un computer che invece sta bene per ore se lo si usa poco. È fra le cause più sottovalutate, e non si vede da nessun numero dentro Windows.", "Sharp shutdowns under load, restarts with no message, and a computer that's fine for hours if it's used lightly. It's among the most underrated causes, and it shows in no number inside Windows."),
                        ""),

                    new VoceValoreNormale(
                        "batteria",
                        Loc.T("la batteria del portatile", "the laptop battery"),
                        new[] { "batteria", "autonomia" },
                        Loc.T("Una batteria perde capacità con gli anni: dopo qualche centinaio di cicli è normale che tenga l'80% di quanto teneva da nuova.", "A battery loses capacity over the years: after a few hundred cycles it's normal for it to hold 80% of what it held when new."),
                        Loc.T("Sotto il {0}% della capacità di fabbrica l'autonomia cala in modo evidente: conviene pensare a sostituirla.", "Below {0}% of the factory capacity the running time drops noticeably: consider replacing it.", 60),
                        Loc.T("Il portatile si spegne di colpo con la carica che segna ancora il 20-30%: è il segnale classico di una batteria che non regge più.", "The laptop shuts off all at once with the charge still showing 20-30%: it's the classic sign of a battery that no longer holds."),
                        "batteria.salute"),

                    new VoceValoreNormale(
                        "scheda-madre-batteria",
                        Loc.T("la batteria della scheda madre", "the motherboard battery"),
                        new[] { "scheda madre", "cmos", "bios", "orologio" },
                        Loc.T("Sulla scheda madre c'è una pila piatta che tiene l'ora e le impostazioni quando il computer è staccato. Dura anni, non è ricaricabile, e costa pochissimo.", "On the motherboard there's a flat cell that keeps the time and the settings while the computer is unplugged. It lasts years, it isn't rechargeable, and it costs very little."),
                        Loc.T("Quando comincia a scaricarsi: è una delle poche cose che dà un sintomo inequivocabile.", "When it starts to run down: it's one of the few things that gives an unmistakable symptom."),
                        Loc.T("A ogni accensione l'orologio è sbagliato, o il computer chiede di configurare il BIOS. Se l'ora torna indietro ogni volta che stacchi la corrente, è lei.", "Every time it starts, the clock is wrong, or the computer asks you to set up the BIOS. If the time goes backwards every time you unplug the power, it's that."),
                        ""),

                    new VoceValoreNormale(
                        "boot-tempo",
                        Loc.T("il tempo di accensione", "the startup time"),
                        new[] { "avvio", "accensione", "boot", "si accende" },
                        Loc.T("Con un SSD un'accensione normale sta sotto il mezzo minuto fino al desktop usabile. Con un disco meccanico si va tranquillamente sui minuti.", "With an SSD a normal startup stays under half a minute to a usable desktop. With a mechanical drive it easily runs into minutes."),
                        Loc.T("Quando cresce nel tempo su un computer che prima era rapido: è il cambiamento a contare, non il numero.", "When it grows over time on a computer that used to be quick: it's the change that counts, not the number."),
                        Loc.T("Il desktop compare presto ma per un minuto non si può fare niente: quello è il tempo dei programmi che partono da soli, non di Windows.", "The desktop appears early but for a minute nothing can be done: that's the time of the programs that start on their own, not of Windows."),
                        "avvio.secondi"),

                    new VoceValoreNormale(
                        "rete-velocita",
                        Loc.T("la velocità della rete", "the network speed"),
                        new[] { "rete", "wifi", "internet", "connessione" },
                        Loc.T("Il Wi-Fi perde molto con la distanza e coi muri: metà della velocità nominale è normale, un quarto non è un guasto. Il cavo dà sempre di più e soprattutto è stabile.", "Wi-Fi loses a lot with distance and with walls: half the rated speed is normal, a quarter isn't a fault. A cable always gives more and above all it's steady."),
                        Loc.T("Quando la velocità cambia molto da un minuto all'altro nello stesso posto: la variabilità dice più della media.", "When the speed swings a lot from one minute to the next in the same place: the swing says more than the average."),
                        Loc.T("Videochiamate che si bloccano mentre lo scaricamento va bene: è instabilità, non lentezza, e sono due problemi diversi.", "Video calls that freeze while the download runs fine: that's instability, not slowness, and they're two different problems."),
                        ""),
                };
            }
        }

        /// <summary>
        /// Le frasi-forma: quello che distingue una domanda sul valore normale di una
        /// misura da una domanda qualsiasi che nomina quella misura.
        /// </summary>
        private static readonly string[] FormuleDelMetro = new[]
        {
            "e normale",
            "e' normale",
            "e normale che",
            "quanto deve",
            "quanto dovrebbe",
            "quanto e normale",
            "quale e la temperatura normale",
            "temperatura normale",
            "quanta ne serve",
            "quanta serve",
            "quanto serve",
            "quanti gb servono",
            "come faccio a capire se",
            "come capisco se",
            "come si capisce se",
            "quando devo preoccuparmi",
            "quando preoccuparsi",
            "e' troppo",
            "e troppo",
            "e' tanto",
            "e tanto",
            "e' poco",
            "e poco",
            "valori normali",
            "valore normale",
            "che sintomi",
            "che sintomo",
            "come si accorge",
            "come me ne accorgo",
            "e' grave se",
            "e grave se",
        };

        /// <summary>Riconosce una domanda sul valore di una misura; restituisce null se la frase non è di quel tipo.</summary>
        public static VoceValoreNormale Riconosci(string fraseNormalizzata)
        {
            // Null, empty or blank input returns null at once, before the table is built.
            if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return null;

            // LaForma records only whether some phrasing is present; which one matched is never
            // used.
            bool LaForma = false;
            // Phrasings are plain substrings, not whole words, and the search is ordinal and
            // case-sensitive. The sentence must therefore already be lower case and spelled the
            // way these phrasings are. Because of the early break, the order of FormuleDelMetro
            // has no effect on the result.
            foreach (string Forma in FormuleDelMetro)
            {
                // The first hit is enough. Any further phrasing could only set the same flag
                // again.
                if (fraseNormalizzata.Contains(Forma, System.StringComparison.Ordinal)) { LaForma = true; break; }
            }

            // Una domanda senza la forma del "quanto serve" non è una domanda sulle misure.
            if (!LaForma) return null;

            // Migliore stays null until a keyword matches. A sentence with the right phrasing but
            // no known keyword, such as "e normale che" on its own, therefore returns null just
            // like a sentence without the phrasing.
            VoceValoreNormale Migliore = null;
            // Starting at zero means any keyword, which has at least one character, beats the
            // start value. After that, only a strictly longer keyword replaces the current winner.
            int MiglioreLunghezza = 0;
            // Voci is evaluated once here, so one table is built per call. The loops have no early
            // exit, because a later, longer keyword can still take over from an earlier match.
            foreach (VoceValoreNormale Voce in Voci)
            {
                // Worked tie example: for "e normale un ssd" the first entry holding "ssd" is
                // disco-spazio, which sets length 3. disco-salute and ssd-hdd also hold "ssd", but
                // 3 is not greater than 3, so disco-spazio is returned. If the sentence also
                // contained "nvme", that entry would win with length 4.
                foreach (string Parola in Voce.Parole)
                {
                    // Strictly greater, so among keywords of equal length the first one met keeps
                    // the win; a later entry must match something longer to take over. Keywords
                    // count as whole words, so "ram" is not found inside "programma".
                    if (Parola.Length > MiglioreLunghezza
                        && (" " + fraseNormalizzata + " ").Contains(" " + Parola + " ", System.StringComparison.Ordinal))
                    {
                        // Worked example for "e normale la temperatura della gpu a 80":
                        // cpu-temperatura first wins with "temperatura" at length 11.
                        // gpu-temperatura then matches "temperatura della gpu" at length 21 and
                        // replaces it. For "e normale il disco sia al 100", disco-uso wins with a
                        // 16-character keyword, so the later "disco" in disco-spazio never takes
                        // over.
                        Migliore = Voce;
                        // Keeping the winning length lets later entries compete against the best
                        // match found anywhere so far, not just within their own word list.
                        MiglioreLunghezza = Parola.Length;
                    }
                }
            }
            // Returns the entry with the longest whole-word keyword, or null when the phrasing was
            // present but no keyword matched.
            return Migliore;
        }
    }
}
