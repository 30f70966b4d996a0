/*
 * Gives each SystemEvent a severity code, a label and a localized reason. It tries rules in a
 * fixed order and stops at the first match: the known-errors base looked up by source and id, then
 * critical id and source pairs, then hardware source fragments, then known-noise providers, then
 * transient network sources, and finally a fallback chosen by log name. Source matching after the
 * base lookup is a lowercase substring test. GravitaDi classifies a synthetic event and then lets
 * GiudizioDelleAree adjust it. Conta and NonConta split the resulting codes into those that count
 * as problems and the rest.
 */
using System;
using System.Linq;
using BraleTra.Cervello;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    public sealed class EventClassifier
    {
        /// <summary>
        /// The labels come from ParoleDegliStati and are read on each access.
        /// </summary>
        private static string EtichettaSerio => ParoleDegliStati.DaSistemare;
        private static string EtichettaDaGuardare => ParoleDegliStati.DaControllare;
        private static string EtichettaInnocuo => ParoleDegliStati.NellaNorma;
        private static string EtichettaDaSapere => ParoleDegliStati.DaSapere;

        // La gravità di un evento dato solo per sorgente, codice e registro,
        // con il giudizio delle aree applicato dopo la classificazione.
        public static string GravitaDi(string sorgente, int codice, string registro)
        {
            // Null source or log become empty strings, and the message is empty. Classify
            // lowercases Source and Message, so neither may be null.
            var evento = new SystemEvent { Source = sorgente ?? "", EventId = codice, LogName = registro ?? "", Message = "" };
            new EventClassifier().Classify(evento);
            GiudizioDelleAree.Applica(evento);
            // The result is read after GiudizioDelleAree, so it can differ from the code Classify
            // set.
            return evento.Assessment;
        }

        /// <summary>
        /// This is an exact, case-sensitive match. "attenzione" and "verifica" are the codes
        /// Classify sets, and "verificare" also counts.
        /// </summary>
        public static bool Conta(string gravita) => gravita == "attenzione" || gravita == "verifica" || gravita == "verificare";

        // Vero quando la gravità non è vuota e non conta come problema.
        public static bool NonConta(string gravita) =>
            !Conta(gravita) && gravita != null && gravita != "";

        /// <summary>
        /// Each fragment is tested as a substring of the lowercased source, so a source such as
        /// "DiskDiagnostic" matches "disk".
        /// </summary>
        private static readonly string[] HardwareSignals =
        {
            "disk", "ntfs", "volsnap", "volmgr", "storahci", "stornvme", "iastor", "whea",
            "machine check", "bugcheck", "kernel-power", "memory", "cdrom", "atapi", "fvevol"
        };

        /// <summary>
        /// A row matches only when both the event id and the source fragment match. Several rows
        /// share an id with different fragments. Rows are checked in order, the first match wins,
        /// and every row yields "attenzione".
        /// </summary>
        private static readonly (int Id, string Signal, string ItIt, string En)[] CriticalSignals =
        {
            (41,    "kernel-power", "Spegnimento improvviso del computer: possibile problema di alimentazione, surriscaldamento o hardware instabile.", "Sudden computer shutdown: possible power, overheating or hardware stability problem."),
            (1001,  "wer-systemerror", "Rapporto di arresto anomalo (schermata blu): il sistema si è bloccato.", "Crash report (blue screen): the system crashed."),
            (1001,  "bugcheck",     "Rapporto di arresto anomalo (schermata blu): il sistema si è bloccato.", "Crash report (blue screen): the system crashed."),
            (1001,  "savedump",     "Rapporto di arresto anomalo (schermata blu): il sistema si è bloccato.", "Crash report (blue screen): the system crashed."),
            (6008,  "eventlog",     "Arresto inatteso del sistema: il computer si è spento senza chiudere correttamente.", "Unexpected shutdown: the computer turned off without closing properly."),
            (7,     "disk",         "Errore di blocco difettoso sul disco: possibile settore danneggiato.", "Bad block error on the disk: possible damaged sector."),
            (51,    "disk",         "Errore della memoria virtuale (file di paging) sul disco: possibili problemi al disco o alla memoria.", "Virtual memory (paging file) error on the disk: possible disk or memory problems."),
            (51,    "ntfs",         "Errore della memoria virtuale (file di paging) sul disco: possibili problemi al disco o alla memoria.", "Virtual memory (paging file) error on the disk: possible disk or memory problems."),
            (153,   "disk",         "Errore di lettura o scrittura sul disco: il disco potrebbe iniziare a cedere.", "Read or write error on the disk: the disk may be starting to fail."),
        };

        // Avvertimenti noti che Windows solleva perfettamente innocui (es. DCOM
        // senza diritti di avvio). Spiegati con parole umane, così non
        // inquietano su un errore finto.
        private static readonly (string Provider, string ItIt, string En)[] KnownNoise =
        {
            ("DistributedCOM", "Errore di permessi di un componente di Windows: quasi sempre innocuo, è un falso allarme noto.", "Permission error in a Windows component: almost always harmless, a well-known false alarm."),
            ("DCOM",           "Errore di permessi di un componente di Windows: quasi sempre innocuo, è un falso allarme noto.", "Permission error in a Windows component: almost always harmless, a well-known false alarm."),
        };

        // Problemi di rete passeggeri (DHCP/DNS/ora) che di solito si
        // risolvono da soli.
        private static readonly string[] TransientNetworkSignals =
        {
            "dhcp",
            "dns", "dnsapi", "nettcpactivator", "time-service", "w32time"
        };

        /// <summary>
        /// Requires non-null Source, Message and LogName.
        /// </summary>
        public void Classify(SystemEvent ev)
        {
            var src = ev.Source.ToLowerInvariant();
            var msg = ev.Message.ToLowerInvariant();
            // La base degli errori conosciuti viene prima delle euristiche.
            var voce = ErroriDiWindows.Per(ev.Source, ev.EventId);
            // The property pattern needs a non-null entry with at least one code. An entry with an
            // empty Codici array falls through to the heuristics.
            if (voce is { Codici.Length: > 0 })
            {
                switch (voce.Gravita)
                {
                    case "normale":
                        Set(ev, "innocuo", EtichettaInnocuo, voce.Titolo);
                        return;
                    case "serio":
                        Set(ev, "attenzione", EtichettaSerio, voce.Titolo);
                        return;
                    // Covers any other Gravita value, null included.
                    default:
                        // Senza indicazioni su come risolverlo resta «info»;
                        // con una risoluzione va verificato.
                        if (string.IsNullOrWhiteSpace(voce.Risoluzione))
                            Set(ev, "info", EtichettaDaSapere, voce.Titolo);
                        else
                            Set(ev, "verifica", EtichettaDaGuardare, voce.Titolo);
                        return;
                }
            }


            // This runs before HardwareSignals, so a row such as id 7 from a disk source gets its
            // specific text instead of the generic hardware message.
            foreach (var (id, signal, itIt, en) in CriticalSignals)
            {
                if (ev.EventId == id && src.Contains(signal))
                {
                    Set(ev, "attenzione", EtichettaSerio, Loc.T(itIt, en));
                    return;
                }
            }

            // Any hardware fragment in the source is enough here, whatever the event id.
            foreach (var hw in HardwareSignals)
            {
                if (src.Contains(hw))
                {
                    Set(ev, "attenzione", EtichettaSerio,
                        Loc.T("Possibile problema hardware: conviene controllare disco, memoria e alimentazione.",
                              "Possible hardware problem: check the disk, memory and power supply."));
                    return;
                }
            }

            // Provider names are lowercased before the test because src is already lowercase.
            foreach (var (provider, itIt, en) in KnownNoise)
            {
                if (src.Contains(provider.ToLowerInvariant()))
                {
                    Set(ev, "innocuo", EtichettaInnocuo, Loc.T(itIt, en));
                    return;
                }
            }

            foreach (var net in TransientNetworkSignals)
            {
                if (src.Contains(net))
                {
                    Set(ev, "innocuo", EtichettaInnocuo,
                        Loc.T("Errore di rete temporaneo: di solito si risolve da sé e non indica un guasto.",
                              "Temporary network error: it usually clears on its own and does not indicate a fault."));
                    return;
                }
            }

            // Only the Application log, compared case-insensitively, gets the program-error text.
            // Every other log falls to the system-error text below.
            if (ev.LogName.Equals("Application", StringComparison.OrdinalIgnoreCase))
            {
                Set(ev, "info", EtichettaDaSapere,
                    Loc.T("Errore di un programma, fra quelli che BraleTra non conosce e non sa riparare. Conta solo se nello stesso momento qualcosa ha smesso di funzionare.",
                          "A program error, among those BraleTra doesn't know and can't fix. It only matters if something stopped working at the same moment."));
                return;
            }

            Set(ev, "info", EtichettaDaSapere,
                Loc.T("Errore di sistema fra quelli che BraleTra non conosce e non sa riparare. Conta solo se nello stesso momento qualcosa ha smesso di funzionare.",
                      "A system error among those BraleTra doesn't know and can't fix. It only matters if something stopped working at the same moment."));
        }

        // vero quando il testo contiene la parola come parola intera: il solo `Contains` prende
        // come riscontro una parola che contiene il pezzo.
        private static bool ParolaIntera(string testo, string segnale)
        {
            var da = 0;
            while (true)
            {
                var i = testo.IndexOf(segnale, da, StringComparison.Ordinal);
                if (i < 0) return false;
                var primaNo  = i == 0 || !char.IsLetterOrDigit(testo[i - 1]);
                var dopoIndice = i + segnale.Length;
                var dopoNo = dopoIndice >= testo.Length || !char.IsLetterOrDigit(testo[dopoIndice]);
                if (primaNo && dopoNo) return true;
                da = i + 1;
            }
        }

        private static void Set(SystemEvent ev, string assessment, string label, string reason)
        {
            // All three fields are set together so label and reason always match the code.
            ev.Assessment = assessment;
            ev.AssessmentLabel = label;
            ev.AssessmentReason = reason;
        }
    }
}
