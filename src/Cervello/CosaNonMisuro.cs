using System;
using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Le domande su cose che questo programma non misura, con la risposta giusta invece di un muro muto.
    ///
    /// Quello che serve oltre al no è l'altra metà: cosa dell'argomento posso dire, e un altro passo da fare, quando ce n'è uno.
    ///
    /// È una tabella perché sono domande note in anticipo e poco variabili, e un catalogo dà lo stesso trattamento a chiunque
    /// le faccia.
    /// </summary>
    public sealed class VoceNonMisurata
    {
        /// <summary>Per il test, così ogni frase ha la sua chiave e si vede quale perde la parola da usare.</summary>
        public string Chiave = "";

        /// <summary>Le parole della persona, già normalizzate: minuscole, senza accenti, spazi singoli.</summary>
        public string[] Parole = new string[0];

        /// <summary>La prima frase: la cosa non te la so dire, e dico il perché.</summary>
        public string NonCeLHo = "";

        /// <summary>
        /// La seconda: cosa di quell'argomento sì, che succede quasi sempre. Senza una la risposta resta un no nudo.
        ///
        /// Niente formule del tipo "tienilo d'occhio" o "meglio non usarlo finché non lo diagnostichi": sono istruzioni sopra
        /// qualcosa che non vediamo.
        /// </summary>
        public string Invece = "";

        /// <summary>
        /// Facoltativo: dove si può vedere il valore, in Windows o con un programma che lo legge.
        /// </summary>
        public string DoveSiGuarda = "";

        /// <summary>
        /// Arguments may be null. They are turned into empty values so the reply parts never need a
        /// null check.
        /// </summary>
        public VoceNonMisurata(string chiave, string[] parole, string nonCeLHo, string invece = "", string doveSiGuarda = "")
        {
            Chiave = chiave;
            // An empty word list makes the entry unreachable, because Contiene finds nothing in
            // it.
            Parole = parole ?? new string[0];
            NonCeLHo = nonCeLHo ?? "";
            // An empty Invece, as for TPM and Secure Boot, means the reply goes straight from the
            // "no" to where to look.
            Invece = invece ?? "";
            DoveSiGuarda = doveSiGuarda ?? "";
        }
    }

    /// <summary>
    /// All texts are fixed sentences chosen in the current language when the table is built,
    /// through Loc.T.
    /// </summary>
    internal static class CosaNonMisuro
    {
        /// <summary>
        /// Se la frase è la domanda su un valore non misurato: la voce, altrimenti null.
        ///
        /// Entra nel tavolo solo se c'è una formula da "che cosa è / quanto / è attivato". Le parole messe in elenco sono
        /// spesso le stesse che vengono scritte quando la domanda è un'altra, e senza quel filtro la risposta arriverebbe
        /// fuori tempo.
        /// </summary>
        public static VoceNonMisurata Riconosci(string fraseNormalizzata)
        {
            // Null, empty or blank text is never recognised.
            if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return null;
            // The question gate comes first. Without one of the formulas, even an exact word from
            // the table, such as "uptime" alone, gives null.
            if (!Contiene(fraseNormalizzata, FormuleDiDomanda)) return null;

            // The first entry in table order wins. "formattat" and "formattaz" would also fit
            // here, but only the filesystem entry lists them.
            foreach (VoceNonMisurata v in Voci)
            {
                // Matching is plain substring matching with no word boundary. "watt" or "tpm" is
                // found inside any longer word that contains it.
                if (Contiene(fraseNormalizzata, v.Parole)) return v;
            }

            return null;
        }

        /// <summary>
        /// This is shared by the gate and the entry words, so both follow the same substring rule.
        /// </summary>
        private static bool Contiene(string frase, string[] pezzi)
        {
            // The first piece found is enough. The result does not depend on how many pieces
            // appear.
            foreach (string p in pezzi)
            {
                // Empty pieces are skipped. Otherwise an empty string would be found in every
                // sentence and match everything.
                if (!string.IsNullOrEmpty(p) && frase.Contains(p, StringComparison.Ordinal)) return true;
            }
            // False means no piece appears anywhere in the sentence.
            return false;
        }

        /// <summary>
        /// Le formule che fanno di una frase una domanda: senza almeno una di queste la tabella non si guarda.
        /// </summary>
        private static readonly string[] FormuleDiDomanda =
        {
            "quanto", "quanta", "quanti", "quante", "che ", "quale", "qual e", "come", "dimmi", "mi dici",
            "sai dirmi", "mi sai dire", "e attiv", "e acceso", "e abilitat", "c e", "ce l ho", "ho io",
            "sapere", "verificare", "controllare", "e in ", "lavora in", "e formattat", "risulta"
        };

        /// <summary>
        /// Le parole sono quelle di chi non usa il termine tecnico: "da quanto e acceso" è la domanda vera, mentre "uptime"
        /// da solo non lo scrive quasi nessuno.
        /// </summary>
        public static readonly VoceNonMisurata[] Voci =
        {
            new VoceNonMisurata(
                "da-quanto-acceso",
                new[] { "da quanto e acceso", "da quanto tempo e acceso", "da quanto e accesa", "da quanto sta acceso", "quanto tempo e acceso", "da quanti giorni e acceso", "how long has it been on", "uptime" },
                Loc.T("Da quanto è acceso adesso, da qui non te lo so leggere.", "How long it has been on right now is something I can't read from here."),
                Loc.T("So dirti invece quanto tempo impiega ad accendersi, che è la misura che conta se l'avvio è lento.", "What I can tell you is how long it takes to start up, which is the measurement that matters if booting is slow."),
                Loc.T("Il tempo di accensione lo trovi in Stato del computer, uno dei riquadri in alto.", "You'll find the startup time in Computer status, one of the boxes at the top.")),

            new VoceNonMisurata(
                "frammentazione",
                new[] { "frammentat", "frammentazion", "deframment", "defrag" },
                Loc.T("La frammentazione del disco non la misuro, quindi non ho una percentuale da darti.", "I don't measure drive fragmentation, so I have no percentage to give you."),
                Loc.T("Del disco so dire quanto spazio libero resta e se la sua autodiagnosi segnala qualcosa. Se il disco è un SSD, deframmentare non serve e non conviene: Windows lo tiene in ordine da solo con un'altra operazione, il TRIM.", "About the drive I can tell you how much free space is left and whether its self-diagnostics flag anything. If the drive is an SSD, defragmenting is pointless and not a good idea: Windows keeps it in order by itself with a different operation, TRIM."),
                Loc.T("Windows la mostra da solo: cerca \"Deframmenta e ottimizza unità\" nel menu Start.", "Windows shows it itself: look for \"Defragment and Optimize Drives\" in the Start menu.")),

            new VoceNonMisurata(
                "usura-ssd",
                new[] { "usura dell ssd", "usura dello ssd", "usura del disco", "percentuale di usura", "quanto e usurato", "wear leveling", "vita residua del disco", "quanto dura ancora il disco", "salute in percentuale" },
                Loc.T("La percentuale di usura non te la so dare come numero: non tutti i dischi la espongono, e su quelli che la espongono il significato cambia da marca a marca.", "I can't give you the wear percentage as a number: not every drive reports it, and on the ones that do the meaning changes from brand to brand."),
                Loc.T("L'attributo però lo leggo, insieme ai settori riallocati (le zone rovinate già sostituite), per dire se il disco sta dando segnali di guasto. Se li dà, la prima cosa da fare è il backup dei file.", "I do read the attribute, though, along with the reallocated sectors (damaged areas already swapped out), to tell whether the drive is showing signs of failing. If it is, the first thing to do is back up your files."),
                Loc.T("Per il valore grezzo serve un programma che legge l'autodiagnosi dei dischi (SMART), tipo CrystalDiskInfo.", "For the raw value you need a program that reads the drive's self-diagnostics (SMART), such as CrystalDiskInfo.")),

            new VoceNonMisurata(
                "voltaggio",
                new[] { "voltaggio", "vcore", "quanti volt", "tensione della cpu", "tensione del processore" },
                Loc.T("Il voltaggio del processore non lo leggo.", "I don't read the processor voltage."),
                Loc.T("Del processore ti so dire il modello, i core e la frequenza massima, e ti so dire i gradi quando il sensore risponde: se il sospetto è che scaldi o si rallenti da solo, è la temperatura che risponde, non i volt.", "About the processor I can tell you the model, the cores and the top frequency, and I can give you the degrees when the sensor answers: if the suspicion is that it runs hot or throttles itself, the temperature is what answers that, not the volts."),
                Loc.T("I volt li mostrano i programmi di monitoraggio hardware, tipo HWiNFO.", "Volts are shown by hardware monitoring programs, something like HWiNFO.")),

            new VoceNonMisurata(
                "filesystem",
                new[] { "filesystem", "file system", "ntfs o", "e ntfs", "formattat", "formattaz", "che formato ha il disco", "exfat", "fat32" },
                Loc.T("Il tipo di formattazione del disco non lo leggo.", "I don't read what the drive is formatted as."),
                Loc.T("Del disco ti so dire il modello, la capacità, l'interfaccia e se è a stato solido o meccanico.", "About the drive I can tell you the model, the capacity, the interface and whether it is solid state or mechanical."),
                Loc.T("Windows lo scrive nelle proprietà dell'unità: tasto destro sul disco in Esplora file, poi Proprietà.", "Windows writes it in the drive properties: right-click the drive in File Explorer, then Properties.")),

            new VoceNonMisurata(
                "cicli-batteria",
                new[] { "cicli di ricarica", "cicli di carica", "quanti cicli", "numero di cicli" },
                Loc.T("Il numero di cicli di ricarica non lo leggo: molti portatili non lo dichiarano affatto, e dove lo fanno il conteggio non è confrontabile fra una marca e l'altra.", "I don't read the number of charge cycles: plenty of laptops don't report it at all, and where they do the count can't be compared between one make and another."),
                Loc.T("Della batteria misuro la cosa che si sente davvero: quanta capacità ha perso rispetto a quando era nuova. È quello che spiega l'autonomia che cala.", "What I measure about the battery is the thing you actually notice: how much capacity it has lost compared with when it was new. That's what explains the runtime dropping."),
                Loc.T("Il rapporto completo lo fa Windows: dal Prompt dei comandi, \"powercfg /batteryreport\".", "Windows makes the full report: from the Command Prompt, \"powercfg /batteryreport\".")),

            new VoceNonMisurata(
                "dual-channel",
                new[] { "dual channel", "doppio canale", "in dual", "single channel" },
                Loc.T("Se la memoria lavora in doppio canale non te lo so dire: dipende da come i banchi sono accoppiati sulla scheda madre, e quel dato non lo leggo.", "Whether the memory is running in dual channel I can't tell you: it depends on how the sticks are paired on the motherboard, and I don't read that."),
                Loc.T("Della memoria ti so dire quanta ne hai in tutto, quanti banchi ci sono e in quali slot, con la frequenza di ognuno: da lì si capisce parecchio, perché due banchi uguali su slot alternati sono quasi sempre in doppio canale.", "About the memory I can tell you how much you have in total, how many sticks there are and in which slots, with the frequency of each: that tells you a fair amount, because two matching sticks in alternate slots are almost always in dual channel.")),

            new VoceNonMisurata(
                "tpm",
                new[] { "tpm", "chip di sicurezza", "modulo di sicurezza" },
                Loc.T("Del TPM non ti so dire niente: è un chip della scheda madre, e non è una cosa che io leggo.", "I can tell you nothing about the TPM: it's a motherboard chip, and not something I read."),
                "",
                Loc.T("Windows lo mostra: cerca \"Sicurezza di Windows\" e apri Sicurezza del dispositivo, oppure scrivi \"tpm.msc\" nel menu Start.", "Windows shows it: look for \"Windows Security\" and open Device security, or type \"tpm.msc\" in the Start menu.")),

            new VoceNonMisurata(
                "secure-boot",
                new[] { "secure boot", "avvio protetto", "avvio sicuro" },
                Loc.T("Se l'Avvio protetto è attivo non te lo so dire: è un'impostazione del BIOS, e non è una cosa che io leggo.", "Whether Secure Boot is on I can't tell you: it's a BIOS setting, and not something I read."),
                "",
                Loc.T("Windows lo scrive: cerca \"Informazioni di sistema\" nel menu Start, e guarda la riga \"Stato avvio protetto\".", "Windows writes it down: look for \"System Information\" in the Start menu, and check the \"Secure Boot State\" line.")),

            new VoceNonMisurata(
                "ore-disco",
                new[] { "ore di accensione", "ore di funzionamento", "quante ore ha il disco", "ore di vita del disco", "power on hours" },
                Loc.T("Le ore di accensione del disco non te le mostro come numero.", "I don't show you the drive's power-on hours as a number."),
                Loc.T("Gli attributi di autodiagnosi li leggo, e li uso per la domanda che sta dietro: se questo disco sta dando segnali di guasto. L'età da sola non dice granché: un disco di otto anni sano è meglio di uno di due che rialloca settori.", "I do read the self-diagnostic attributes, and I use them for the question underneath: whether this drive is showing signs of failing. Age on its own says very little. A healthy eight-year-old drive beats a two-year-old one that is reallocating sectors."),
                Loc.T("Il valore grezzo lo mostra un programma che legge l'autodiagnosi dei dischi (SMART), tipo CrystalDiskInfo.", "The raw value is shown by a program that reads the drive's self-diagnostics (SMART), such as CrystalDiskInfo.")),

            new VoceNonMisurata(
                "consumo-watt",
                new[] { "watt", "quanto consuma di corrente", "consumo elettrico", "consumo in watt", "quanta corrente", "quanto mi costa di corrente", "assorbimento" },
                Loc.T("Il consumo elettrico in watt non lo misuro.", "I don't measure power draw in watts."),
                Loc.T("Sui portatili leggo la salute della batteria e quanto le resta, e so dirti su quale piano energetico sta lavorando Windows: quello sì cambia il consumo, ed è la leva su cui posso agire davvero.", "On laptops I read the battery health and how much is left in it, and I can tell you which power plan Windows is running on: that one does change consumption, and it's the lever I can actually pull."),
                Loc.T("Il consumo istantaneo lo espone qualche sensore della scheda madre, e lo leggono i programmi dedicati ai sensori. La misura più precisa si fa con un misuratore da presa, che costa poco.", "Instantaneous draw is exposed by some motherboard sensors, and the programs dedicated to sensors read it. The most accurate measurement is taken with a plug-in power meter, which costs very little.")),
        };
    }
}
