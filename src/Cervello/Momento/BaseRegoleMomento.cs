/*
 * Holds the thresholds and the ordered list of rules that read one observed time window
 * (FinestraOsservata) and decide what is happening on the machine right now. Each rule in Tutte
 * pairs a key, a tone, the measurements it lists in Richiede, the keys of other rules it lists in
 * Silenzia and a screen name with a Valuta function. Valuta returns Zitto when its conditions
 * fail, or a Si result carrying a number, title, explanation, measured rows, advice and a process
 * name. Valuta reaches processes through NomiNoti family names and the shared helpers at the
 * bottom. Advice to close a program goes through PossoProporreDiChiudere.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Cervello.Momento;

/// <summary>
/// Le regole di «che sta succedendo adesso».
///
/// Qui ci va il mestiere, non il codice. Se c'è un computer lento perché ha
/// due antivirus che si controllano a vicenda, quella è una regola: la puoi
/// leggere, la puoi discutere, la puoi correggere tu. Dentro <c>Momento</c>
/// c'è solo la macchina che le applica.
///
/// <para><b>Che cosa puoi consigliare.</b> Chiudere a caso qualsiasi processo
/// più costoso è il modo più rapido per rompere il computer, quindi il
/// consiglio di chiudere passa sempre da <c>PossoProporreDiChiudere</c>.</para>
/// </summary>
internal static class BaseRegoleMomento
{
    // ---- le soglie, scritte una volta sola ---------------------------------

    /// <summary>Sopra questo, un solo programma si prende gran parte della macchina.</summary>
    public const double CpuDominante = 25.0;

    /// <summary>Sopra questo il computer sta davvero lavorando.</summary>
    public const double CpuMacchinaCarica = 55.0;

    /// <summary>Il disco è davvero al massimo, non «trafficato».</summary>
    public const double DiscoOccupato = 85.0;

    /// <summary>Quota del tempo oltre la quale il lavoro è costante, non un picco.</summary>
    public const double QuotaCostante = 0.6;

    /// <summary>
    /// Memoria davvero esaurita. Sopra questa soglia non è «memoria occupata»
    /// (quello è un fatto normale), è Windows che comincia a tenersi in piedi
    /// da solo.
    /// </summary>
    public const double MemoriaCritica = 92.0;

    /// <summary>Quanti MB mossi sul disco da un solo programma contano come «tanto».</summary>
    public const double DiscoTantoMb = 500.0;

    /// <summary>
    /// Expression-bodied, so the text is built again on every read rather than fixed once. Many
    /// rules start their advice with it and append the rest of the sentence.
    /// </summary>
    public static string NienteDaFare => Loc.T("Non devi fare niente", "You don't have to do anything");

    // ---- le regole --------------------------------------------------------

    public static RegolaMomento[] Tutte => new RegolaMomento[]
    {
        // ----- i lavori del computer, nell'ordine in cui si guardano --------

        // Riaccensione dopo un aggiornamento: riconosciuta dai minuti
        // dall'accensione insieme al lavoro dell'aggiornamento di Windows.
        new RegolaMomento
        {
            // Tutte is also expression-bodied: each read builds a new array with new RegolaMomento
            // objects and new Valuta lambdas. Rules that need the same figures compute them again.
            // Every string in the Silenzia lists of this array is the Chiave of another rule in
            // the same array, so a rename has to be applied in both places.
            Chiave = "riavvio-dopo-aggiornamento",
            Tono = TonoMomento.Normale,
            Richiede = new[] { "processi", "accensione" },
            // Silenzia le regole che leggerebbero lo stesso lavoro in un altro modo.
            Silenzia = new[]
            {
                "windows-aggiornamento", "appena-acceso", "indicizzazione",
                "disco-affollato", "cpu-tanti-piccoli", "aggiornatori-in-fila"
            },
            Schermata = "",
            Valuta = f =>
            {
                // CpuFamiglia and DiscoFamiglia give one figure for all processes of the family,
                // not for a single process. The update family is read twice, for processor and
                // disk.
                var cpu = CpuFamiglia(f, "aggiornamento-windows");
                // The disk figure is compared against 150 below and shown through Mb, so it is
                // treated as a quantity of megabytes.
                var disco = DiscoFamiglia(f, "aggiornamento-windows");

                // Finestra stretta: oltre i primi venti minuti è l'uso normale del computer.
                if (f.MinutiDaAccensione < 0 || f.MinutiDaAccensione > 20) return EsitoRegolaMomento.Zitto;
                // The rule stays quiet only when both figures are low; one is enough to fire.
                // Example: at minute 12, cpu 3 and disk 400 MB gives 3 < 8 but 400 ≥ 150, so it
                // fires. Cpu 9 and disk 100 fires as well.
                if (cpu < 8 && disco < 150) return EsitoRegolaMomento.Zitto;

                // The final empty string is the process-name slot, left blank because the cause is
                // Windows rather than a single program. The advice adds a warning against
                // switching off to the shared opening.
                return EsitoRegolaMomento.Si(91,
                    Loc.T("Windows sta finendo di installare un aggiornamento",
                          "Windows is finishing installing an update"),
                    Loc.T("Hai riacceso il computer da poco e Windows sta completando il lavoro che aveva " +
                          "cominciato prima. In questa fase può sembrare bloccato, ma sta solo terminando. " +
                          "Finisce da solo, di solito in pochi minuti.",
                          "You turned the computer back on a short while ago and Windows is finishing the " +
                          "work it had started before. At this stage it may look stuck, but it's only " +
                          "finishing. It ends on its own, usually in a few minutes."),
                    Dati((Loc.T("Acceso da", "On for"), Min(f.MinutiDaAccensione)),
                         (Loc.T("Uso del processore (aggiornamento)", "Processor use (update)"), Perc(cpu)),
                         (Loc.T("Quanto ha scritto sul disco", "How much it wrote to the drive"), Mb(disco))),
                    NienteDaFare + Loc.T(", basta lasciarlo lavorare. L'unica cosa da evitare è spegnerlo adesso.",
                        ", just let it work. The one thing to avoid is turning it off now."),
                    "");
            }
        },

        // Appena acceso: nei primi cinque minuti è normalissimo che sia lento.
        new RegolaMomento
        {
            Chiave = "appena-acceso",
            Tono = TonoMomento.Normale,
            Richiede = new[] { "accensione" },
            Silenzia = new[]
            {
                "indicizzazione", "aggiornatori-in-fila",
                "disco-affollato", "cpu-tanti-piccoli", "sincronizzazione",
                "memoria-occupata-ma-sta-bene"
            },
            Schermata = "",
            Valuta = f =>
            {
                // Same window rule as above but narrower, five minutes. A negative minute count is
                // rejected alongside the upper limit, so only values from 0 to 5 reach the load
                // check.
                if (f.MinutiDaAccensione < 0 || f.MinutiDaAccensione > 5) return EsitoRegolaMomento.Zitto;
                // Being freshly started is not enough: Carica must also find real load on
                // processor, disk or memory. An idle machine at minute 2 stays quiet.
                if (!Carica(f)) return EsitoRegolaMomento.Zitto;

                // The list starts with the uptime row alone and grows only with measurements that
                // exist. This differs from the Dati helper, which always takes every row it is
                // given.
                var dati = new List<DatoMisurato>
                {
                    new DatoMisurato(Loc.T("Acceso da", "On for"), Min(f.MinutiDaAccensione))
                };
                // Checking CpuMisurata keeps an unmeasured processor from being shown as 0%.
                if (f.CpuMisurata)
                    dati.Add(new DatoMisurato(Loc.T("Quanto sta lavorando il computer", "How hard the computer is working"),
                              Perc(f.CpuTotaleMedia)));
                // The disk row is added under the same rule, guarded by DiscoSistemaMisurato.
                if (f.DiscoSistemaMisurato)
                    dati.Add(new DatoMisurato(Loc.T("Quanto sta lavorando il disco", "How hard the drive is working"),
                              Perc(f.DiscoOccupazionePercento)));

                // The explanation speaks of startup in general and names no process, so the last
                // argument is empty.
                return EsitoRegolaMomento.Si(90,
                    Loc.T("Il computer si è acceso da poco", "The computer has only just been turned on"),
                    Loc.T("È acceso da pochi minuti, e all'accensione parte tutto insieme: i programmi che si " +
                          "avviano da soli, l'antivirus che si sveglia, la ricerca che riprende il suo lavoro. " +
                          "È il momento in cui anche un computer sano va piano.",
                          "It has been on for a few minutes, and at startup everything starts together: the " +
                          "programs that launch themselves, the antivirus waking up, the search picking its " +
                          "work up again. It's the moment when even a healthy computer goes slowly."),
                    dati,
                    NienteDaFare + Loc.T(": dagli qualche minuto. Se fra dieci minuti è ancora così " +
                        "rifai il controllo, perché allora il motivo è un altro.",
                        ": give it a few minutes. If in ten minutes it's still like this run the check " +
                        "again, because then something else is causing it."),
                    "");
            }
        },

        // Aggiornamento di Windows senza che sia appena acceso (quello è il
        // blocco sopra).
        new RegolaMomento
        {
            Chiave = "windows-aggiornamento",
            Tono = TonoMomento.Normale,
            Richiede = new[] { "processi" },
            Silenzia = new[] { "disco-affollato", "cpu-tanti-piccoli", "disco-un-programma" },
            Schermata = "",
            Valuta = f =>
            {
                // Same family and same measures as the reboot rule, but with higher thresholds and
                // no time window.
                var cpu = CpuFamiglia(f, "aggiornamento-windows");
                // The disk figure for the family feeds both the threshold and the row labelled as
                // written data.
                var disco = DiscoFamiglia(f, "aggiornamento-windows");
                // Thresholds 10 and 200 are above the reboot rule's 8 and 150. Example: cpu 9 and
                // disk 180 fires the reboot rule within 20 minutes of startup, but not this one.
                if (cpu < 10 && disco < 200) return EsitoRegolaMomento.Zitto;

                // The number passed here is 85, below the 91 of the reboot variant of the same
                // situation.
                return EsitoRegolaMomento.Si(85,
                    Loc.T("Windows si sta aggiornando",
                          "Windows is updating itself"),
                    Loc.T("Windows sta scaricando o installando i suoi aggiornamenti per conto suo. Lo " +
                          "fa quando crede di non disturbare, ed è per questo che lo trovi lento senza " +
                          "aver fatto niente. Non è un guasto e finisce da solo.",
                          "Windows is downloading or installing its updates of its own accord. It does " +
                          "it when it believes it isn't disturbing anybody, and that's why you find it " +
                          "slow without having done anything. It isn't a fault and it finishes on its own."),
                    Dati((Loc.T("Uso del processore (aggiornamento)", "Processor use (update)"), Perc(cpu)),
                         (Loc.T("Quanto ha scritto sul disco", "How much it wrote to the drive"), Mb(disco))),
                    NienteDaFare + Loc.T(", aspetta che finisca. Se proprio hai fretta puoi metterli in pausa " +
                        "dalle impostazioni di Windows, ma poi ricordati di riaccenderli.",
                        ", wait for it to finish. If you really are in a hurry you can pause them from " +
                        "the Windows settings, but then remember to turn them back on."),
                    "");
            }
        },

        // Ricerca dei file di Windows senza installazione in corso.
        new RegolaMomento
        {
            Chiave = "indicizzazione",
            Tono = TonoMomento.Normale,
            Richiede = new[] { "processi" },
            Silenzia = new[] { "disco-affollato", "cpu-tanti-piccoli", "disco-un-programma" },
            Schermata = "",
            Valuta = f =>
            {
                // Same shape as the update rule, applied to the processes NomiNoti.E accepts for
                // "indicizzazione".
                var cpu = CpuFamiglia(f, "indicizzazione");
                // The disk row below labels this figure as data read, while the update rules label
                // it as data written; the helper is the same.
                var disco = DiscoFamiglia(f, "indicizzazione");
                // Quiet only when both figures are low. Example: cpu 2 and 160 MB on disk fires
                // because 160 ≥ 150.
                if (cpu < 8 && disco < 150) return EsitoRegolaMomento.Zitto;

                // The advice adds that it only matters if it lasts for days, which a single
                // observed window cannot see.
                return EsitoRegolaMomento.Si(66,
                    Loc.T("La ricerca di Windows sta rileggendo i tuoi file",
                          "The Windows search is reading your files again"),
                    Loc.T("Windows tiene un elenco dei tuoi file per ritrovarteli in fretta, e lo rifà " +
                          "quando ne sono cambiati tanti insieme: dopo una copia grossa, dopo un " +
                          "aggiornamento. Fa rumore sul disco per un po' e poi smette.",
                          "Windows keeps a list of your files to find them again quickly, and it remakes it " +
                          "when many of them have changed at once: after a big copy, after an update. It " +
                          "makes a noise on the drive for a while and then it stops."),
                    Dati((Loc.T("Uso del processore (ricerca)", "Processor use (search)"), Perc(cpu)),
                         (Loc.T("Quanto ha letto dal disco", "How much it read from the drive"), Mb(disco))),
                    NienteDaFare + Loc.T(", si sistema da sé. Conta solo se va avanti per giorni.",
                        ", it sorts itself out. Only look into it if it goes on for days."),
                    "");
            }
        },

        // La manutenzione automatica del disco di Windows. Non chiede niente,
        // ma è un momento in cui il computer risponde peggio e ha senso raccontarlo.
        new RegolaMomento
        {
            Chiave = "manutenzione-disco",
            Tono = TonoMomento.Normale,
            Richiede = new[] { "processi" },
            Silenzia = new[] { "disco-affollato", "disco-un-programma" },
            Schermata = "",
            Valuta = f =>
            {
                // Unlike the family rules, this one takes a single process through Prima and reads
                // that process's own averages, not a sum over the family.
                var p = Prima(f, "manutenzione-disco");
                // With no matching process the rule has nothing to describe, so it returns Zitto
                // straight away.
                if (p == null) return EsitoRegolaMomento.Zitto;
                // Both per-process figures must be low to stay quiet. Example: 3% CPU and 250 MB
                // fires, because 250 ≥ 100.
                if (p.CpuPercentoMedio < 5 && p.DiscoMbTotali < 100) return EsitoRegolaMomento.Zitto;

                // The shown values come from that one process, p, which matches what the threshold
                // tested.
                return EsitoRegolaMomento.Si(65,
                    Loc.T("Windows sta facendo la manutenzione del disco",
                          "Windows is doing the drive maintenance"),
                    Loc.T("È il riordino automatico del disco: Windows lo fa da solo, di solito quando " +
                          "il computer è acceso e nessuno lo sta usando. Se hai appena cominciato a " +
                          "usarlo, è capitato proprio durante questa manutenzione.",
                          "It's the automatic tidying of the drive: Windows does it by itself, usually " +
                          "when the computer is on and nobody is using it. If you have only just " +
                          "started using it, you happened to arrive right during this maintenance."),
                    Dati((Loc.T("Uso del processore", "Processor use"), Perc(p.CpuPercentoMedio)),
                         (Loc.T("Quanto ha mosso sul disco", "How much it moved on the drive"), Mb(p.DiscoMbTotali))),
                    NienteDaFare + Loc.T(", lascialo finire. Fermarlo non rompe niente, ma ricomincerebbe da " +
                        "capo un'altra volta.",
                        ", let it finish. Stopping it breaks nothing, but it would start again from scratch " +
                        "another time."),
                    "");
            }
        },

        // ----- gli antivirus -----------------------------------------------

        // Antivirus doppio: qui è la causa, non una scansione di routine.
        new RegolaMomento
        {
            Chiave = "due-antivirus",
            Tono = TonoMomento.DaGuardare,
            Richiede = new[] { "processi" },
            Silenzia = new[] { "antivirus-scansione", "antivirus-controlla-scritture", "cpu-tanti-piccoli" },
            Schermata = "",
            Valuta = f =>
            {
                // The threshold of 3 is applied per brand, after grouping, so several processes of
                // one vendor add up into a single entry. The list is sorted by ordinal string
                // order.
                var attivi = MarcheAttive(f, 3);
                // Fewer than two active brands means no double antivirus. Two processes of the
                // same brand cannot reach two here, because they have already been merged.
                if (attivi.Count < 2) return EsitoRegolaMomento.Zitto;

                // The processor figure shown is for the whole antivirus family, not only for the
                // brands that passed the threshold.
                var cpu = CpuFamiglia(f, "antivirus");
                // The brand names are joined into both the explanation and the data row. The row
                // uses a comma, the sentence uses the localized word for "and".
                return EsitoRegolaMomento.Si(95,
                    Loc.T("Hai due antivirus che lavorano insieme",
                          "You have two antivirus programs working together"),
                    Loc.T("In questo momento stanno lavorando due antivirus di marche diverse: ",
                          "Right now two antivirus programs from different vendors are working: ") +
                    string.Join(Loc.T(" e ", " and "), attivi) +
                    Loc.T(". Finiscono per controllarsi a vicenda, e il computer fa due volte la stessa " +
                          "fatica per la stessa protezione. Non è colpa di nessuno dei due.",
                          ". They end up checking each other, and the computer does the same work twice " +
                          "for the same protection. Neither of them is at fault."),
                    Dati((Loc.T("Antivirus che stanno lavorando", "Antivirus programs at work"),
                          string.Join(", ", attivi)),
                         (Loc.T("Uso del processore in totale", "Total processor use"), Perc(cpu))),
                    Loc.T("La strada giusta è tenerne uno solo, scelto con calma: uno vale l'altro, " +
                          "l'importante è che sia uno. Non disinstallare niente di fretta e non lasciare " +
                          "il computer senza protezione nemmeno per poco.",
                          "The right approach is to keep only one, chosen calmly: one is as good as the " +
                          "other, what matters is that it's one. Don't uninstall anything in a hurry " +
                          "and don't leave the computer without protection even for a short time."),
                    "");
            }
        },

        // L'antivirus lavora perché un altro programma sta scrivendo molto
        // sul disco: il motivo è chi scrive, non lui.
        new RegolaMomento
        {
            Chiave = "antivirus-controlla-scritture",
            Tono = TonoMomento.Normale,
            Richiede = new[] { "processi", "disco-per-processo" },
            Silenzia = new[]
            {
                "antivirus-scansione", "disco-affollato", "disco-un-programma", "cpu-tanti-piccoli"
            },
            Schermata = "",
            Valuta = f =>
            {
                // Antivirus activity is the trigger, and 8 is the lower limit for the whole
                // family.
                var cpuAntivirus = CpuFamiglia(f, "antivirus");
                // Below 8 the antivirus is not busy enough to need explaining, so no process on
                // the disk is examined.
                if (cpuAntivirus < 8) return EsitoRegolaMomento.Zitto;

                // Chi muove più dati sul disco, escluso l'antivirus stesso.
                var causale = f.PerDisco()
                    .FirstOrDefault(p => !NomiNoti.E(p.Nome, "antivirus") && p.DiscoMbTotali >= 300);
                // The writer is the first process, in PerDisco order, that is not antivirus and
                // has moved at least 300 MB. When there is none, this rule stays silent, and the
                // antivirus-scansione rule can still describe the same activity.
                if (causale == null) return EsitoRegolaMomento.Zitto;

                // Takes the first brand of MarcheAttive, which is ordinal alphabetical order, not
                // the busiest one. When no brand reaches 3% a generic "the antivirus" text is used
                // instead.
                var antivirus = MarcheAttive(f, 3).FirstOrDefault() ??
                                Loc.T("L'antivirus", "The antivirus");
                // The visible name is used three times in the text and once in the advice, so it
                // is computed once here.
                string cosa = NomiNoti.Visibile(causale.Nome);

                // Here too the last argument is empty even though a writer was found; the writer
                // appears only in the text and data rows.
                return EsitoRegolaMomento.Si(86,
                    Loc.T("L'antivirus sta controllando un altro programma",
                          "The antivirus is checking another program"),
                    antivirus + Loc.T(" sta lavorando parecchio, ma non è lui il motivo: intanto ",
                        " is working quite hard, but it isn't the reason: meanwhile ") + cosa +
                    Loc.T(" sta scrivendo molti dati sul disco, e l'antivirus li controlla mano a " +
                          "mano che arrivano. Sta facendo il suo mestiere, e quando ",
                          " is writing a lot on the drive, and the antivirus is checking it as it " +
                          "arrives. It is doing its job, and when ") + cosa +
                    Loc.T(" avrà finito si fermerà anche lui.", " has finished it will stop too."),
                    Dati((Loc.T("Uso del processore (antivirus)", "Processor use (antivirus)"),
                          Perc(cpuAntivirus)),
                         (Loc.T("Chi sta scrivendo", "Who is writing"), cosa),
                         (Loc.T("Quanto ha mosso sul disco", "How much it moved on the drive"),
                          Mb(causale.DiscoMbTotali))),
                    Loc.T("Non spegnere l'antivirus: qui non è lui il problema. Se hai fretta, semmai " +
                          "metti in pausa ", "Don't turn the antivirus off: it isn't the problem here. " +
                          "If you're in a hurry, pause ") + cosa + ".",
                    "");
            }
        },

        // Scansione di routine dell'antivirus.
        new RegolaMomento
        {
            Chiave = "antivirus-scansione",
            Tono = TonoMomento.Normale,
            Richiede = new[] { "processi" },
            Silenzia = new[] { "cpu-tanti-piccoli", "disco-affollato" },
            Schermata = "",
            Valuta = f =>
            {
                // L'antivirus che consuma di più; il caso di due marche è di
                // <c>due-antivirus</c>.
                var p = f.PerCpu().FirstOrDefault(x => NomiNoti.E(x.Nome, "antivirus"));
                // The process found is used for its brand and its active quota, while the CPU
                // threshold uses the whole family.
                if (p == null) return EsitoRegolaMomento.Zitto;
                // Example: two antivirus processes at 10% and 7% give 17 for the family, which
                // passes the 15 below even though neither passes on its own.
                double cpu = CpuFamiglia(f, "antivirus");
                // Fifteen is above the 8 used when the antivirus is checking another program's
                // writes.
                if (cpu < 15) return EsitoRegolaMomento.Zitto;
                // Only the process found above is checked for constant work. A short spike below
                // 0.6 of the samples does not count as a routine scan.
                if (p.QuotaCampioniAttivo < QuotaCostante) return EsitoRegolaMomento.Zitto;

                // An empty brand means the name is in the antivirus family without a known vendor.
                string marca = NomiNoti.MarcaAntivirus(p.Nome);
                // The fallback text is the same one used by antivirus-controlla-scritture.
                if (marca.Length == 0) marca = Loc.T("L'antivirus", "The antivirus");

                // The active quota is a fraction, multiplied by 100 for Perc. Example: 0.75 shows
                // as "75%" followed by the text about the time observed.
                return EsitoRegolaMomento.Si(80,
                    Loc.T("L'antivirus sta facendo il suo controllo",
                          "The antivirus is doing its check"),
                    marca + Loc.T(" sta esaminando i file del computer. Non l'hai chiesto tu: lo fa da " +
                                  "solo ogni tanto, quando crede che il computer sia libero. Non vuol dire " +
                                  "che ha trovato qualcosa, è il controllo di routine.",
                                  " is examining the files on the computer. You didn't ask for it: it " +
                                  "does it by itself every now and then, when it thinks the computer is " +
                                  "free. It doesn't mean it has found something, it's the routine check."),
                    Dati((Loc.T("Uso del processore (antivirus)", "Processor use (antivirus)"), Perc(cpu)),
                         (Loc.T("Per quanto tempo ha lavorato", "For how long it worked"),
                          Perc(p.QuotaCampioniAttivo * 100) + Loc.T(" del tempo che ho guardato",
                              " of the time I watched"))),
                    NienteDaFare + Loc.T(", e soprattutto non va spento: finisce da solo, di solito entro " +
                        "un'ora. Se ti capita sempre mentre lavori, l'orario del controllo si può spostare " +
                        "dalle impostazioni dell'antivirus.",
                        ", and above all it must not be turned off: it finishes on its own, usually within " +
                        "an hour. If it always happens while you're working, the time of the check can be " +
                        "moved in the antivirus settings."),
                    "");
            }
        },

        // ----- la memoria ---------------------------------------------------

        // Memoria finita davvero: il contrario di «occupata ma sta bene», che
        // qui viene silenziata.
        new RegolaMomento
        {
            Chiave = "memoria-finita",
            Tono = TonoMomento.DaGuardare,
            Richiede = new[] { "pressione-memoria" },
            Silenzia = new[]
            {
                "browser-tante-schede", "memoria-occupata-ma-sta-bene", "compressione-memoria",
                "cpu-tanti-piccoli", "disco-affollato"
            },
            Schermata = "Processi",
            Valuta = f =>
            {
                // Two independent ways to fire: committed memory at 92 or more on its own.
                bool finita = f.MemoriaImpegnataPercento >= MemoriaCritica;
                // Or 88 or more when memory compression is also using at least 5% CPU. Example:
                // 89% with compression at 6 fires; 89% with compression at 2 does not; 93% fires
                // whatever the compression.
                bool compressaTanto = f.MemoriaImpegnataPercento >= 88 && f.CompressioneMemoriaCpu >= 5;
                // Only when neither condition holds does the rule stay quiet.
                if (!finita && !compressaTanto) return EsitoRegolaMomento.Zitto;

                // The first entry PerMemoria yields is named as the main user; it may be null, and
                // every later use checks for that.
                var chi = f.PerMemoria().FirstOrDefault();
                // Committed memory is always shown; total RAM and the top user are added only when
                // known.
                var dati = new List<DatoMisurato>
                {
                    new DatoMisurato(Loc.T("Memoria davvero occupata", "Memory really in use"), Perc(f.MemoriaImpegnataPercento))
                };
                // A total of zero or less is skipped, so an unknown amount is not shown as 0 GB.
                if (f.RamTotaleGb > 0)
                    dati.Add(new DatoMisurato(Loc.T("Memoria che ha il computer", "Memory the computer has"), Gb(f.RamTotaleGb)));
                // The row joins the visible name with that process's end-of-window memory in
                // parentheses, formatted by Mb.
                if (chi != null)
                    dati.Add(new DatoMisurato(Loc.T("Chi ne usa di più", "Who uses the most"),
                              NomiNoti.Visibile(chi.Nome) + " (" + Mb(chi.MemoriaMbFine) + ")"));

                // Empty when no process was found, so the formatted texts that follow never
                // receive a null.
                string nome = chi == null ? "" : NomiNoti.Visibile(chi.Nome);
                // The sentence about the top user is appended to the explanation only when one
                // exists; otherwise nothing is added.
                string quale = chi == null ? "" : Loc.T(" Adesso quello che ne usa di più è {0}.",
                    " Right now the one using the most is {0}.", nome);

                // The advice is built in up to three parts: the general advice, an optional
                // exception, then the note about needing more memory.
                string consiglio = Loc.T("Chiudi qualche programma che non stai usando: si sblocca subito. ",
                    "Close a few programs you aren't using: it frees up at once. ");
                // When the top user is a program that must not be closed, the advice names it
                // explicitly so the general advice to close programs is not applied to it.
                if (chi != null && !PossoProporreDiChiudere(chi.Nome))
                    consiglio += Loc.T("Invece {0} non chiuderlo: serve al computer. ",
                        "Leave {0} where it is, though: the computer needs it. ", nome);
                // This last part is always appended, after the optional exception.
                consiglio += Loc.T("Se ti capita spesso non è questione di pulizia: a questa macchina serve " +
                                   "più memoria.", "If it happens to you often it isn't a question of " +
                                   "cleaning: this machine needs more memory.");

                // The explanation ends with quale, which may be empty. The screen for this rule is
                // "Processi", set above.
                return EsitoRegolaMomento.Si(93,
                    Loc.T("Al computer è finita la memoria",
                          "The computer has run out of memory"),
                    Loc.T("Non è la memoria che risulta occupata, che è normale sia alta: è finita quella " +
                          "vera. Quando succede, Windows comincia ad appoggiare sul disco quello che non ci " +
                          "sta più, e il disco è molto più lento: ecco perché non rallenta e basta, si " +
                          "inchioda.", "It isn't the memory shown as in use, which is normally high: it's " +
                          "the real memory that has run out. When that happens, Windows starts putting " +
                          "what no longer fits down on the drive, and the drive is far slower: that's why " +
                          "it doesn't just slow down, it seizes up.") + quale,
                    dati, consiglio, "");
            }
        },

        // Browser con troppe schede: quando c'è spiega qualcosa che
        // altrimenti resta senza nome.
        new RegolaMomento
        {
            Chiave = "browser-tante-schede",
            Tono = TonoMomento.Normale,
            Richiede = new[] { "processi" },
            Silenzia = new[] { "memoria-occupata-ma-sta-bene" },
            Schermata = "",
            Valuta = f =>
            {
                // Every process in the browser family is collected, not just the busiest, because
                // memory and instances are summed.
                var browser = f.Processi.Where(p => NomiNoti.E(p.Nome, "browser")).ToList();
                // With no browser the sums below would be zero anyway; returning early makes that
                // explicit.
                if (browser.Count == 0) return EsitoRegolaMomento.Zitto;

                // Memory is taken at the end of the window, MemoriaMbFine, summed over all browser
                // entries.
                double mb = browser.Sum(p => p.MemoriaMbFine);
                // Istanze is summed too. The text presents this count as tabs and extensions open.
                int proc = browser.Sum(p => p.Istanze);
                // Both limits must be reached. Example: two browsers with 2000 and 1500 MB and 6
                // and 5 instances give 3500 MB and 11, so the rule fires; 3500 MB with 8 instances
                // does not.
                if (mb < 3000 || proc < 10) return EsitoRegolaMomento.Zitto;

                // The browser using the most memory supplies the visible name and the final
                // process-name argument.
                var prima = browser.OrderByDescending(p => p.MemoriaMbFine).First();
                // Only that browser's name appears in the text, even when the sums include other
                // browsers.
                string nome = NomiNoti.Visibile(prima.Nome);

                // The total is shown through Mb, so 3500 appears in GB because it is above 1024.
                return EsitoRegolaMomento.Si(70,
                    Loc.T("È il browser, con tante schede aperte",
                          "It's the browser, with many tabs open"),
                    Loc.T("In ", "In ") + nome + Loc.T(" ci sono ", " there are ") + proc +
                    Loc.T(" cose aperte fra schede ed estensioni, e ognuna si tiene la sua fetta di " +
                          "memoria. Non è il computer ad avere poca memoria: sono tante cose aperte " +
                          "insieme, e restano lì finché non le chiudi.",
                          " things open between tabs and extensions, and each one keeps its own slice of " +
                          "memory. It isn't the computer that has little memory: it's a lot of things " +
                          "open together, and it stays there until you close it."),
                    Dati((Loc.T("Memoria presa dal browser", "Memory taken by the browser"), Mb(mb)),
                         (Loc.T("Schede ed estensioni aperte", "Tabs and extensions open"),
                          proc.ToString(CultureInfo.InvariantCulture))),
                    Loc.T("Chiudi le schede che non ti servono più, oppure chiudi e riapri il browser: " +
                          "i preferiti e le pagine aperte non si perdono.",
                          "Close the tabs you no longer need, or close and reopen the browser: the " +
                          "bookmarks and the open pages aren't lost."),
                    prima.Nome);
            }
        },

        // Memoria alta MA stabile: la simmetrica di memoria-finita, e quella
        // che toglie la paura inutile.
        new RegolaMomento
        {
            Chiave = "memoria-occupata-ma-sta-bene",
            Tono = TonoMomento.Normale,
            Richiede = new[] { "memoria", "pressione-memoria" },
            Silenzia = Array.Empty<string>(),
            Schermata = "",
            Valuta = f =>
            {
                // The shown in-use figure must be at least 75; lower values are not worth
                // reassuring about.
                if (f.RamPercentoMedia < 75) return EsitoRegolaMomento.Zitto;
                // Committed memory must stay below 85. Because memoria-finita needs at least 88,
                // the two rules never fire on the same window.
                if (f.MemoriaImpegnataPercento >= DiscoOccupato) return EsitoRegolaMomento.Zitto;
                // Compression at 5% CPU or more is read as real pressure, so reassurance is
                // withheld.
                if (f.CompressioneMemoriaCpu >= 5) return EsitoRegolaMomento.Zitto;

                // Both figures are shown side by side: the one that looks alarming and the
                // committed one that matters.
                return EsitoRegolaMomento.Si(28,
                    Loc.T("La memoria risulta occupata, ma non è finita",
                          "The memory shows as in use, but it hasn't run out"),
                    Loc.T("Vedere la memoria quasi piena fa impressione, e invece qui va bene così: Windows " +
                          "ci tiene dentro le cose che potrebbero servirti, proprio perché la memoria " +
                          "libera non serve a nulla, e le toglie subito quando un programma ne ha bisogno. " +
                          "Spazio ce n'è.",
                          "Seeing the memory nearly full is startling, and yet here it's fine as it is: " +
                          "Windows keeps in it the things that might be useful to you, precisely because " +
                          "free memory is of no use, and it takes them out at once when a program needs " +
                          "it. There's room."),
                    Dati((Loc.T("Memoria che risulta occupata", "Memory shown as in use"),
                          Perc(f.RamPercentoMedia)),
                         (Loc.T("Memoria davvero occupata", "Memory really in use"),
                          Perc(f.MemoriaImpegnataPercento))),
                    NienteDaFare + Loc.T(": è il computer che lavora come deve.",
                        ": it's the computer working as it should."),
                    "");
            }
        },

        // La compressione da sola: non è un nome nostro da spiegare, è un
        // nome che l'utente legge nel Task Manager.
        new RegolaMomento
        {
            Chiave = "compressione-memoria",
            Tono = TonoMomento.DaGuardare,
            Richiede = new[] { "processi" },
            Silenzia = new[] { "cpu-tanti-piccoli" },
            Schermata = "Processi",
            Valuta = f =>
            {
                // Only the CPU of the compression family is measured, with no memory percentage.
                double cpu = CpuFamiglia(f, "compressione-memoria");
                // Example: 9% fires; 7% stays quiet.
                if (cpu < 8) return EsitoRegolaMomento.Zitto;

                // Advice tells the user not to close this entry, which matches
                // PossoProporreDiChiudere refusing the same family.
                return EsitoRegolaMomento.Si(58,
                    Loc.T("Windows sta stringendo la memoria per farla bastare",
                          "Windows is squeezing the memory to make it last"),
                    Loc.T("C'è una voce che consuma e si chiama compressione della memoria. Non è un " +
                          "programma e non è un virus: è Windows che stringe quello che ha in memoria per " +
                          "non doverlo appoggiare sul disco. Vuol dire che la memoria sta diventando " +
                          "stretta.",
                          "There's an entry using resources called memory compression. It isn't a program " +
                          "and it isn't a virus: it's Windows squeezing what it has in memory so as not " +
                          "to have to put it down on the drive. It means the memory is getting tight."),
                    Dati((Loc.T("Uso del processore", "Processor use"), Perc(cpu))),
                    Loc.T("Chiudi qualche programma che non stai usando. Non provare a chiudere quella " +
                          "voce: fa parte di Windows e ripartirebbe subito.",
                          "Close a few programs you aren't using. Don't try to close that entry: it's " +
                          "part of Windows and it would start again at once."),
                    "");
            }
        },

        // Memoria che continua a salire: un programma che per tutto il tempo
        // ne ha presa sempre di più.
        new RegolaMomento
        {
            Chiave = "memoria-che-cresce",
            Tono = TonoMomento.DaGuardare,
            Richiede = new[] { "processi" },
            Silenzia = Array.Empty<string>(),
            Schermata = "Processi",
            Valuta = f =>
            {
                // A process qualifies only if its memory rose steadily and grew by at least 300
                // MB, and the largest growth wins. Example: 420 MB of growth ranks ahead of 310
                // MB.
                var chi = f.Processi
                    .Where(x => x.MemoriaSempreInSalita && x.MemoriaMbCresciuta >= 300)
                    .OrderByDescending(x => x.MemoriaMbCresciuta)
                    .FirstOrDefault();
                // No qualifying process means no growth worth naming.
                if (chi == null) return EsitoRegolaMomento.Zitto;

                // The visible name is reused in the title, text, data and advice.
                string nome = NomiNoti.Visibile(chi.Nome);
                // Start and end memory are shown separately, so the growth can be read as their
                // difference.
                return EsitoRegolaMomento.Si(64,
                    Loc.T("Un programma si sta prendendo sempre più memoria",
                          "One program is taking more and more memory"),
                    nome + Loc.T(" ha continuato a prendersi memoria per tutto il tempo, senza mai " +
                                 "restituirne. In un minuto non riesco a distinguere un difetto del " +
                                 "programma da un programma che sta caricando qualcosa di grosso: da " +
                                 "qui si vedono uguali.",
                                 " has gone on taking memory the whole time, without ever giving any " +
                                 "back. In a minute I can't tell a fault in the program from a program " +
                                 "loading something big: from here they look the same."),
                    Dati((Loc.T("Programma", "Program"), nome),
                         (Loc.T("Memoria all'inizio", "Memory at the start"), Mb(chi.MemoriaMbInizio)),
                         (Loc.T("Memoria alla fine", "Memory at the end"), Mb(chi.MemoriaMbFine))),
                    Loc.T("Prova a chiudere e riaprire ", "Try closing and reopening ") + nome +
                    Loc.T(": se il computer torna normale e succede ogni volta, allora è lui e va " +
                          "aggiornato o cambiato. Fra qualche minuto rifai il controllo per vedere " +
                          "se è cresciuto ancora.",
                          ": if the computer goes back to normal and it happens every time, then " +
                          "it's that program and it needs updating or changing. In a few minutes run " +
                          "the check again to see whether it has grown again."),
                    chi.Nome);
            }
        },

        // Il disco meccanico al massimo: come <c>disco-affollato</c>, ma con
        // un consiglio tutto suo.
        new RegolaMomento
        {
            Chiave = "disco-meccanico-saturo",
            Tono = TonoMomento.DaGuardare,
            Richiede = new[] { "disco-sistema", "tipo-disco" },
            Silenzia = new[] { "disco-affollato", "cpu-tanti-piccoli" },
            Schermata = "",
            Valuta = f =>
            {
                // The text comparison ignores case, so "Meccanico" and "MECCANICO" both count; any
                // other value stays quiet.
                if (!f.TipoDiscoSistema.Equals("meccanico", StringComparison.OrdinalIgnoreCase))
                    return EsitoRegolaMomento.Zitto;
                // The same 85 used by disco-affollato. This rule lists disco-affollato in
                // Silenzia, so the mechanical case can take over the generic one.
                if (f.DiscoOccupazionePercento < DiscoOccupato) return EsitoRegolaMomento.Zitto;

                // The type row is a fixed text and does not show the raw value of
                // TipoDiscoSistema.
                return EsitoRegolaMomento.Si(88,
                    Loc.T("Il disco è al massimo, ed è di quelli vecchi",
                          "The drive is flat out, and it's one of the old ones"),
                    Loc.T("Il disco ha lavorato al massimo per tutto il tempo, e su questo computer è " +
                          "uno di quelli con le parti che girano dentro. È il componente più lento della " +
                          "macchina: quando lavora lui, tutto il resto sta in fila ad aspettare. Non è " +
                          "rotto, è fatto così.",
                          "The drive worked flat out the whole time, and on this computer it's one of " +
                          "those with parts spinning inside. It's the slowest part of the machine: when " +
                          "it works, everything else queues up and waits. It isn't broken, it's made " +
                          "that way."),
                    Dati((Loc.T("Quanto ha lavorato il disco", "How hard the drive worked"),
                          Perc(f.DiscoOccupazionePercento)),
                         (Loc.T("Che disco è", "Which kind of drive"),
                          Loc.T("meccanico, con le parti in movimento", "mechanical, with moving parts"))),
                    Loc.T("Alleggerire quello che parte all'accensione aiuta un po'. Qui però il " +
                          "miglioramento più grande si ottiene sostituendo il disco con uno moderno, " +
                          "senza parti in movimento: nessuna pulizia dà lo stesso risultato. Se invece " +
                          "il dubbio è che il disco stia cedendo, quello in un minuto non si vede: si " +
                          "guarda nella scheda Salute dei dischi, che tiene lo storico.",
                          "Lightening what starts at startup helps a little. Here, though, the biggest " +
                          "improvement comes from replacing the drive with a modern one, with no moving " +
                          "parts: no cleanup gives the same result. If instead the doubt is that the " +
                          "drive is giving way, that can't be seen in a minute: you look in the Disk " +
                          "health tab, which keeps the history."),
                    "");
            }
        },

        // Il disco occupato quasi tutto da un solo programma.
        new RegolaMomento
        {
            Chiave = "disco-un-programma",
            Tono = TonoMomento.Normale,
            Richiede = new[] { "processi", "disco-per-processo" },
            Silenzia = new[] { "disco-affollato" },
            Schermata = "Processi",
            Valuta = f =>
            {
                // The total covers all processes and is the denominator for the share below.
                double totale = f.Processi.Sum(p => p.DiscoMbTotali);
                // With a total of zero there is no share to compute, and the division below is
                // never reached.
                if (totale <= 0) return EsitoRegolaMomento.Zitto;

                // The first entry of PerDisco is the candidate. It must clear both the absolute
                // limit and the share limit.
                var chi = f.PerDisco().FirstOrDefault();
                // At least 500 MB (DiscoTantoMb) for that one process.
                if (chi == null || chi.DiscoMbTotali < DiscoTantoMb) return EsitoRegolaMomento.Zitto;
                // Example: top process 700 MB out of 1000 MB gives 0.7.
                double quota = chi.DiscoMbTotali / totale;
                // 0.7 passes the 0.6 limit (QuotaCostante); 550 MB out of 1000 MB gives 0.55 and
                // stays quiet.
                if (quota < QuotaCostante) return EsitoRegolaMomento.Zitto;
                // Processes in the pezzo-di-windows family are left to other rules or to
                // disco-affollato.
                if (NomiNoti.E(chi.Nome, "pezzo-di-windows")) return EsitoRegolaMomento.Zitto;

                // The visible name appears in the title itself, not only in the text.
                string nome = NomiNoti.Visibile(chi.Nome);
                // The advice branches on PossoProporreDiChiudere. Only programs that may be closed
                // get the suggestion to close or pause them; the share row shows the same quota
                // times 100.
                return EsitoRegolaMomento.Si(62,
                    nome + Loc.T(" sta lavorando molto sul disco",
                                 " is working the drive hard"),
                    Loc.T("Quasi tutto il movimento sul disco viene da lui solo. Finché va avanti, " +
                          "tutto il resto del computer aspetta il suo turno sul disco: è per questo che " +
                          "sembra lento dappertutto.",
                          "Almost all the movement on the drive comes from that one alone. As long as it " +
                          "goes on, all the rest of the computer waits its turn on the drive: that's why " +
                          "it feels slow everywhere."),
                    Dati((Loc.T("Programma", "Program"), nome),
                         (Loc.T("Quanto ha mosso sul disco", "How much it moved on the drive"),
                          Mb(chi.DiscoMbTotali)),
                         (Loc.T("Quanto pesa sul totale", "Its share of the total"),
                          Perc(chi.DiscoMbTotali / totale * 100))),
                    PossoProporreDiChiudere(chi.Nome)
                        ? Loc.T("Se sai cosa sta facendo e puoi aspettare, lascialo finire. " +
                                "Se non ti serve adesso, chiuderlo o metterlo in pausa libera il " +
                                "computer subito.",
                                "If you know what it is doing and you can wait, let it finish. " +
                                "If you don't need it now, closing it or pausing it frees the " +
                                "computer right away.")
                        : NienteDaFare + Loc.T(": lascialo lavorare, è un programma su cui non conviene intervenire.",
                            ": let it work, it's a program not worth interfering with."),
                    chi.Nome);
            }
        },

        // ----- la rete ------------------------------------------------------

        // Sincronizzazione cloud che tiene occupato il disco o il processore:
        // si chiama per il programma, perché l'utente si riconosce lì.
        new RegolaMomento
        {
            Chiave = "sincronizzazione",
            Tono = TonoMomento.Normale,
            Richiede = new[] { "processi" },
            Silenzia = new[] { "disco-affollato", "rete-carica", "disco-un-programma" },
            Schermata = "",
            Valuta = f =>
            {
                // Disk and CPU of the cloud-sync family; either one above its limit is enough.
                double disco = DiscoFamiglia(f, "sincronizzazione-cloud");
                // Ten percent CPU is the same limit the update and backup rules use.
                double cpu = CpuFamiglia(f, "sincronizzazione-cloud");
                // Example: 50 MB and 12% fires on CPU alone.
                if (disco < 200 && cpu < 10) return EsitoRegolaMomento.Zitto;

                // The process named is chosen by disk megabytes plus CPU percent added together.
                // Example: 150 MB and 5% scores 155, ahead of 20 MB and 40% at 60.
                var p = f.Processi
                    .Where(x => NomiNoti.E(x.Nome, "sincronizzazione-cloud"))
                    .OrderByDescending(x => x.DiscoMbTotali + x.CpuPercentoMedio)
                    .First();
                // The name shown comes from the chosen process, while the figures shown are the
                // family totals.
                string nome = NomiNoti.Visibile(p.Nome);

                // Disk and CPU in the data rows are the family figures computed above, not those
                // of p alone.
                return EsitoRegolaMomento.Si(68,
                    nome + Loc.T(" sta sincronizzando i tuoi file",
                                 " is syncing your files"),
                    Loc.T("Sta caricando o scaricando i tuoi file per tenerli uguali alla copia online. " +
                          "Parte da solo dopo che hai aggiunto o spostato file, e quando i file sono " +
                          "tanti dura parecchio. È il suo lavoro, non un guasto.",
                          "It's uploading or downloading your files to keep them the same as the online " +
                          "copy. It starts on its own after you have added or moved things, and when " +
                          "the files are many it lasts quite a while. It's its job, not a fault."),
                    Dati((Loc.T("Programma", "Program"), nome),
                         (Loc.T("Quanto ha mosso sul disco", "How much it moved on the drive"), Mb(disco)),
                         (Loc.T("Uso del processore", "Processor use"), Perc(cpu))),
                    Loc.T("Se ti serve il computer adesso, quasi tutti questi programmi hanno un tasto " +
                          "per mettere in pausa la sincronizzazione, che riprende da sola più tardi. " +
                          "Non disinstallarlo: smetterebbe di salvare i tuoi file.",
                          "If you need the computer now, almost all these programs have a button to " +
                          "pause the sync, which starts again by itself later. Don't uninstall it: it " +
                          "would stop saving your files."),
                    p.Nome);
            }
        },

        // Download dei negozi di giochi.
        new RegolaMomento
        {
            Chiave = "scarica-giochi",
            Tono = TonoMomento.Normale,
            Richiede = new[] { "processi" },
            Silenzia = new[] { "disco-affollato", "rete-carica", "disco-un-programma" },
            Schermata = "",
            Valuta = f =>
            {
                // Only disk counts here; the store's CPU is not considered.
                double disco = DiscoFamiglia(f, "negozio-giochi");
                // Three hundred MB is higher than the 200 used for cloud sync and backup.
                if (disco < 300) return EsitoRegolaMomento.Zitto;

                // The store process that moved the most on disk gives the name.
                var p = f.Processi
                    .Where(x => NomiNoti.E(x.Nome, "negozio-giochi"))
                    .OrderByDescending(x => x.DiscoMbTotali)
                    .First();
                // The visible name is used in the title and in the program row.
                string nome = NomiNoti.Visibile(p.Nome);

                // The data row shows the family total, which may include more than one store
                // process.
                return EsitoRegolaMomento.Si(72,
                    nome + Loc.T(" sta scaricando un gioco",
                                 " is downloading a game"),
                    Loc.T("Gli aggiornamenti dei giochi sono file enormi, e partono da soli appena apri il " +
                          "programma. È il motivo più comune per cui il disco resta al massimo per mezz'ora " +
                          "senza che tu stia facendo niente.",
                          "Game updates are enormous files, and they start on their own as soon as you open " +
                          "the program. It is the most common reason the drive stays flat out for half an " +
                          "hour while you're doing nothing."),
                    Dati((Loc.T("Programma", "Program"), nome),
                         (Loc.T("Quanto ha scaricato sul disco", "How much it downloaded to the drive"), Mb(disco))),
                    Loc.T("Se ti serve il computer puoi mettere in pausa lo scaricamento dal programma " +
                          "stesso, e riprenderlo quando hai finito.",
                          "If you need the computer you can pause the download from the program itself, " +
                          "and start it again when you have finished."),
                    p.Nome);
            }
        },

        // ----- il mestiere vero e proprio: qui nessuno è colpevole -----------

        // Un backup in corso: un lavoro da non interrompere.
        new RegolaMomento
        {
            Chiave = "backup-in-corso",
            Tono = TonoMomento.Normale,
            Richiede = new[] { "processi" },
            Silenzia = new[] { "disco-affollato", "disco-un-programma" },
            Schermata = "Backup",
            Valuta = f =>
            {
                // Same pattern as cloud sync: disk or CPU of the family.
                double disco = DiscoFamiglia(f, "backup");
                // Either measure alone can trigger the rule.
                double cpu = CpuFamiglia(f, "backup");
                // Example: 250 MB with 3% fires because of disk.
                if (disco < 200 && cpu < 10) return EsitoRegolaMomento.Zitto;

                // The named process is the one with the most disk, regardless of CPU.
                var p = f.Processi.Where(x => NomiNoti.E(x.Nome, "backup"))
                    .OrderByDescending(x => x.DiscoMbTotali).First();

                // NomiNoti.Visibile is called twice on the same name, once for the text and once
                // for the row. The screen is "Backup".
                return EsitoRegolaMomento.Si(74,
                    Loc.T("È in corso un backup",
                          "A backup is running"),
                    NomiNoti.Visibile(p.Nome) + Loc.T(" sta copiando i tuoi file per metterli al sicuro. È " +
                        "la cosa più utile che il computer possa fare in sottofondo, ed è anche l'unica che " +
                        "conviene non interrompere.",
                        " is copying your files to get them to safety. It's the most useful thing the " +
                        "computer can do in the background, and it's also the one thing worth not " +
                        "interrupting."),
                    Dati((Loc.T("Programma", "Program"), NomiNoti.Visibile(p.Nome)),
                         (Loc.T("Quanto ha copiato", "How much it has copied"), Mb(disco))),
                    NienteDaFare + Loc.T(", lascialo finire: un backup lasciato a metà è un backup che il giorno " +
                        "del bisogno non c'è. Se capita sempre nell'ora sbagliata, l'orario si può spostare.",
                        ", let it finish: a backup left halfway is a backup that isn't there on the day it is " +
                        "needed. If it always happens at the wrong time, the time can be moved."),
                    p.Nome);
            }
        },

        // Programma che non risponde (Windows segna i processi andati in
        // «Non risponde» anche quando sono solo in attesa di qualcosa):
        // il titolo dice che non sta andando e il consiglio riguarda quello.
        new RegolaMomento
        {
            Chiave = "programma-bloccato",
            Tono = TonoMomento.DaGuardare,
            Richiede = new[] { "processi" },
            Silenzia = new[] { "cpu-tanti-piccoli" },
            Schermata = "Processi",
            Valuta = f =>
            {
                // Among processes flagged NonRisponde, the one using the most CPU is named; one
                // using no CPU can still be chosen if it is the only one.
                var p = f.Processi.Where(x => x.NonRisponde)
                    .OrderByDescending(x => x.CpuPercentoMedio).FirstOrDefault();
                // Without a flagged process the rule stays quiet, whatever the load.
                if (p == null) return EsitoRegolaMomento.Zitto;

                // The visible name starts the title.
                string nome = NomiNoti.Visibile(p.Nome);
                // The second sentence of the text depends on 10% CPU: at 10 or more it says it
                // keeps consuming, below that it says it is waiting. The advice depends on whether
                // it may be closed.
                return EsitoRegolaMomento.Si(82,
                    nome + Loc.T(" non risponde",
                                 " isn't responding"),
                    Loc.T("Windows dice che non risponde più ai comandi. Quando una finestra si blocca " +
                          "così sembra bloccato tutto il computer, e invece è un programma solo. ",
                          "Windows says it no longer answers commands. When a window seizes up like that " +
                          "it looks as though the whole computer is stuck, and instead it's one program. ")
                    + (p.CpuPercentoMedio >= 10
                        ? Loc.T("Intanto continua a consumare.", "Meanwhile it goes on using resources.")
                        : Loc.T("Non sta nemmeno consumando: è fermo ad aspettare qualcosa.",
                            "It isn't even using resources: it's standing still waiting for something.")),
                    Dati((Loc.T("Programma", "Program"), nome),
                         (Loc.T("Come sta", "Status"), Loc.T("non risponde", "not responding")),
                         (Loc.T("Uso del processore", "Processor use"), Perc(p.CpuPercentoMedio))),
                    PossoProporreDiChiudere(p.Nome)
                        ? Loc.T("Aspetta ancora un minuto, capita che si riprendano da soli. " +
                                "Se non succede chiudilo a forza, tenendo conto che quello che non " +
                                "hai salvato lì dentro si perde.",
                                "Wait another minute, they do sometimes recover on their own. " +
                                "If that doesn't happen close it by force, bearing in mind that " +
                                "what you haven't saved inside it is lost.")
                        : Loc.T("Aspetta: su questo programma non conviene intervenire a forza.",
                            "Wait: this program isn't one to force."),
                    p.Nome);
            }
        },

        // Un lavoro pesante riconosciuto per nome che tiene il processore
        // occupato: sapendo già chi è, non c'è niente da chiudere.
        new RegolaMomento
        {
            Chiave = "lavoro-pesante",
            Tono = TonoMomento.Normale,
            Richiede = new[] { "processi" },
            Silenzia = new[] { "cpu-tanti-piccoli", "programma-domina" },
            Schermata = "",
            Valuta = f =>
            {
                // Takes the first busy process of the lavoro-pesante family in PerCpu order, not
                // any family member.
                var p = f.PerCpu().FirstOrDefault(x => NomiNoti.E(x.Nome, "lavoro-pesante"));
                // The limit is CpuDominante, 25. Example: 30% fires and 20% does not.
                if (p == null || p.CpuPercentoMedio < CpuDominante) return EsitoRegolaMomento.Zitto;

                // The visible name feeds both branches of the text below.
                string nome = NomiNoti.Visibile(p.Nome);
                // CosaFa gives a description of the work; an empty string selects the simpler
                // sentence.
                string cosa = NomiNoti.CosaFa(p.Nome);
                // With a description the sentence takes two values, description first then name.
                // Without one, the name opens the sentence.
                string perche = cosa.Length > 0
                    ? Loc.T("C'è in corso un lavoro di {0}, e si sta prendendo gran parte della " +
                            "macchina (è {1}).",
                            "A {0} job is running, and it's taking most of the machine (it's {1}).",
                            cosa, nome)
                    : nome + Loc.T(" si sta prendendo gran parte della macchina.", " is taking most of the machine.");

                // The active-time row multiplies the fraction by 100, as in antivirus-scansione.
                return EsitoRegolaMomento.Si(76,
                    Loc.T("Il computer sta facendo un lavoro pesante",
                          "The computer is doing heavy work"),
                    perche + Loc.T(" Non è un problema: è un lavoro che chiede tutta la potenza, e finché va " +
                        "avanti è normale che il resto risponda meno. Il computer sta facendo quello che gli " +
                        "hai chiesto.",
                        " It isn't a problem: it's work that asks for all the power, and as long as it goes on " +
                        "it's normal for the rest to answer less. The computer is doing what you asked it to."),
                    Dati((Loc.T("Programma", "Program"), nome),
                         (Loc.T("Uso del processore", "Processor use"), Perc(p.CpuPercentoMedio)),
                         (Loc.T("Per quanto tempo ha lavorato", "For how long it worked"),
                          Perc(p.QuotaCampioniAttivo * 100) + Loc.T(" del tempo che ho guardato",
                              " of the time I watched"))),
                    NienteDaFare + Loc.T(": aspetta che finisca.",
                        ": wait for it to finish."),
                    p.Nome);
            }
        },

        // Una videochiamata o una riunione in corso.
        new RegolaMomento
        {
            Chiave = "videochiamata",
            Tono = TonoMomento.Normale,
            Richiede = new[] { "processi" },
            Silenzia = new[] { "cpu-tanti-piccoli" },
            Schermata = "",
            Valuta = f =>
            {
                // The first process of the comunicazione family in PerCpu order is the candidate.
                var p = f.PerCpu().FirstOrDefault(x => NomiNoti.E(x.Nome, "comunicazione"));
                // Fifteen percent is the limit; below it an open call is not considered a load.
                if (p == null || p.CpuPercentoMedio < 15) return EsitoRegolaMomento.Zitto;

                // The name enters the title and the program row.
                string nome = NomiNoti.Visibile(p.Nome);
                // The process name is passed as the last argument, as in the other rules that name
                // a single program.
                return EsitoRegolaMomento.Si(66,
                    nome + Loc.T(" sta tenendo aperta una chiamata",
                                 " is keeping a call open"),
                    Loc.T("Consuma quanto consuma una videochiamata in corso, oppure una riunione rimasta " +
                          "aperta dopo che era finita. Gestire il video costa fatica al computer, ed è " +
                          "normale che sia così.",
                          "It uses as much as a video call in progress does, or a meeting left open after it " +
                          "had ended. Handling video is hard work for the computer, and it's normal for it " +
                          "to be so."),
                    Dati((Loc.T("Programma", "Program"), nome),
                         (Loc.T("Uso del processore", "Processor use"), Perc(p.CpuPercentoMedio))),
                    Loc.T("Se la riunione è finita chiudi del tutto la finestra: capita spessissimo di " +
                          "lasciarla aperta senza accorgersene.",
                          "If the meeting is over close the window completely: it's easy to leave it open " +
                          "without noticing."),
                    p.Nome);
            }
        },

        // Una sola scheda del browser che brucia tutto: il rimedio non è
        // «chiudere il browser», si chiude una pagina.
        new RegolaMomento
        {
            Chiave = "browser-scheda-impazzita",
            Tono = TonoMomento.DaGuardare,
            Richiede = new[] { "processi" },
            Silenzia = new[] { "cpu-tanti-piccoli", "browser-tante-schede" },
            Schermata = "",
            Valuta = f =>
            {
                // All four conditions must hold on the same process: browser family, at least 3
                // instances, a worst instance at 20% or more, and active for at least 0.6 of the
                // samples. The worst instance decides the ranking.
                var p = f.Processi
                    .Where(x => NomiNoti.E(x.Nome, "browser") &&
                                x.Istanze >= 3 && x.CpuPercentoIstanzaPeggiore >= 20 &&
                                x.QuotaCampioniAttivo >= QuotaCostante)
                    .OrderByDescending(x => x.CpuPercentoIstanzaPeggiore)
                    .FirstOrDefault();
                // Quiet when no browser meets all four together, for example a busy browser with
                // only two instances.
                if (p == null) return EsitoRegolaMomento.Zitto;

                // The visible name is inserted into the explanation between two texts.
                string nome = NomiNoti.Visibile(p.Nome);
                // The CPU row shows the worst single instance, not the browser total, and the
                // count shows all instances.
                return EsitoRegolaMomento.Si(78,
                    Loc.T("Una sola pagina del browser sta consumando tutto",
                          "A single browser page is using everything"),
                    Loc.T("Dentro ", "Inside ") + nome + Loc.T(" c'è una pagina sola che si prende quasi tutta " +
                        "la macchina, mentre le altre stanno tranquille. Di solito è una pubblicità che gira " +
                        "a vuoto, un video lasciato aperto o un sito scritto male. Non è il browser a essere " +
                        "pesante: è una pagina.",
                        " there's one single page taking almost the whole machine, while the others sit " +
                        "quietly. Usually it's an advert running to no purpose, a video left open or a badly " +
                        "written site. It isn't the browser that's heavy: it's one page."),
                    Dati(("Browser", nome),
                         (Loc.T("Uso del processore (quella pagina)", "Processor use (that page)"),
                          Perc(p.CpuPercentoIstanzaPeggiore)),
                         (Loc.T("Pagine aperte in tutto", "Pages open in all"),
                          p.Istanze.ToString(CultureInfo.InvariantCulture))),
                    Loc.T("Nel browser c'è un elenco delle schede con quanto consuma ognuna: in Chrome e in " +
                          "Edge si apre premendo insieme i tasti Maiusc ed Esc. Da lì trovi quella che " +
                          "consuma di più e chiudi solo quella.",
                          "In the browser there's a list of the tabs with how much each one uses: in Chrome " +
                          "and in Edge it opens by pressing Shift and Esc together. From there you find the " +
                          "one using the most and close only that."),
                    p.Nome);
            }
        },

        // Un programma sconosciuto che domina il processore.
        new RegolaMomento
        {
            Chiave = "programma-domina",
            Tono = TonoMomento.Normale,
            Richiede = new[] { "processi" },
            Silenzia = new[] { "cpu-tanti-piccoli" },
            Schermata = "Processi",
            Valuta = f =>
            {
                // Takes the first process in PerCpu order with no family filter.
                var p = f.PerCpu().FirstOrDefault();
                // It must average at least 35%, a higher limit than the 25 of lavoro-pesante.
                if (p == null || p.CpuPercentoMedio < 35) return EsitoRegolaMomento.Zitto;
                // Any known family makes it quiet, so only names with no family are described
                // here; known heavy work goes to lavoro-pesante.
                if (NomiNoti.Famiglia(p.Nome).Length > 0) return EsitoRegolaMomento.Zitto;

                // The visible name is used in the title and in the program row.
                string nome = NomiNoti.Visibile(p.Nome);
                // Both the average and the peak are shown. The advice depends on
                // PossoProporreDiChiudere, which can still refuse a name found in
                // ProgrammiDaNonToccare.
                return EsitoRegolaMomento.Si(70,
                    nome + Loc.T(" si sta prendendo il computer",
                                 " is taking the computer over"),
                    Loc.T("È lui il programma che ha consumato di più, e lo ha fatto per quasi tutto il " +
                          "tempo che ho guardato. Il nome però non lo conosco, quindi non posso dirti che " +
                          "cosa stesse facendo: posso dirti solo che era lui.",
                          "It's the program that used the most, and it did so for almost the whole time I " +
                          "watched. I don't know the name, though, so I can't tell you what it was doing: " +
                          "I can only tell you it was that one."),
                    Dati((Loc.T("Programma", "Program"), nome),
                         (Loc.T("Uso del processore", "Processor use"), Perc(p.CpuPercentoMedio)),
                         (Loc.T("Nel momento peggiore", "At the worst moment"), Perc(p.CpuPercentoPicco))),
                    PossoProporreDiChiudere(p.Nome)
                        ? Loc.T("Se lo riconosci e non ti serve adesso, chiuderlo libera il computer. " +
                                "Se non sai cos'è non chiuderlo alla cieca: chiedi \"cos'è\" e il nome.",
                                "If you recognize it and you don't need it now, closing it frees the computer. " +
                                "If you don't know what it is don't close it blindly: ask \"what is\" and " +
                                "the name.")
                        : NienteDaFare + Loc.T(": su questo programma non conviene intervenire.",
                            ": this program isn't one to interfere with."),
                    p.Nome);
            }
        },

        // Più aggiornatori di terze parti insieme: la coda dopo l'accensione.
        new RegolaMomento
        {
            Chiave = "aggiornatori-in-fila",
            Tono = TonoMomento.Normale,
            Richiede = new[] { "processi" },
            Silenzia = Array.Empty<string>(),
            Schermata = "Avvio",
            Valuta = f =>
            {
                // Each updater must use at least 2% on its own to be counted; the list is sorted
                // by CPU descending.
                var in6 = f.Processi
                    .Where(p => NomiNoti.E(p.Nome, "aggiornatore-di-terzi") && p.CpuPercentoMedio >= 2)
                    .OrderByDescending(p => p.CpuPercentoMedio)
                    .ToList();
                // One updater alone is not a queue.
                if (in6.Count < 2) return EsitoRegolaMomento.Zitto;

                // The sum is over the updaters that passed the 2% filter.
                double tutti = in6.Sum(p => p.CpuPercentoMedio);
                // Example: 5, 4 and 3 give 12, which fires; 5 and 4 give 9, which stays quiet
                // despite two processes.
                if (tutti < 12) return EsitoRegolaMomento.Zitto;

                // The count in the text covers every updater found, but only the first three names
                // are listed. The screen is "Avvio".
                return EsitoRegolaMomento.Si(45,
                    Loc.T("Più programmi stanno cercando aggiornamenti insieme",
                          "Several programs are looking for updates at the same time"),
                    Loc.T("Ci sono ", "There are ") + in6.Count + Loc.T(" programmi che controllano i propri " +
                          "aggiornamenti nello stesso momento (", " programs checking their own updates " +
                          "at the same moment (") + string.Join(", ", in6.Take(3).Select(p => NomiNoti.Visibile(p.Nome))) +
                    Loc.T("). Presi uno per uno non pesano niente, tutti insieme si sentono. Capita di " +
                          "solito poco dopo l'accensione, perché partono nello stesso momento.",
                          "). On their own they're negligible, together they add up. It usually happens " +
                          "shortly after startup, because they start at the same moment."),
                    Dati((Loc.T("Quanti sono", "How many there are"), in6.Count.ToString(CultureInfo.InvariantCulture)),
                         (Loc.T("Uso del processore in totale", "Total processor use"), Perc(tutti))),
                    Loc.T("Non vanno spenti: è così che i programmi ricevono le correzioni di sicurezza. " +
                          "Semmai si può alleggerire quello che parte all'accensione, così non si " +
                          "accavallano tutti insieme.",
                          "They must not be turned off: that's how programs receive the security fixes. " +
                          "If anything, you can lighten what starts at startup, so they don't all pile " +
                          "up together."),
                    "");
            }
        },

        // ----- la macchina (caldo, rete) e i casi-cuscinetto -------------------

        // Troppo caldo: il rimedio non è chiudere niente, è il colpevole
        // esterno.
        new RegolaMomento
        {
            Chiave = "troppo-caldo",
            Tono = TonoMomento.DaGuardare,
            Richiede = new[] { "temperatura" },
            Silenzia = Array.Empty<string>(),
            Schermata = "Tuning",
            Valuta = f =>
            {
                // Reads only TemperaturaCpu; 95 or above fires, with no look at which programs are
                // running.
                if (f.TemperaturaCpu < 95) return EsitoRegolaMomento.Zitto;

                // Gradi appears both in the sentence and in the data row.
                return EsitoRegolaMomento.Si(86,
                    Loc.T("Il computer è troppo caldo e si sta frenando da solo",
                          "The computer is too hot and is holding itself back"),
                    Loc.T("Il processore è arrivato a ", "The processor has reached ") + Gradi(f.TemperaturaCpu) +
                    Loc.T(". Oltre una certa temperatura rallenta apposta per non rovinarsi, e da fuori si vede " +
                          "solo un computer diventato lento all'improvviso. Qui non c'è un programma " +
                          "colpevole: c'è del calore che non riesce a uscire.",
                          ". Past a certain temperature it slows down on purpose so as not to ruin itself, and " +
                          "from outside all you see is a computer suddenly gone slow. There's no guilty " +
                          "program here: there's heat that can't get out."),
                    Dati((Loc.T("Temperatura del processore", "Processor temperature"), Gradi(f.TemperaturaCpu))),
                    Loc.T("Controlla che le prese d'aria non siano tappate e che il portatile non sia appoggiato " +
                          "su un letto o su un divano. Se è tutto libero e succede lo stesso, fallo aprire e " +
                          "pulire dalla polvere.",
                          "Check that the air vents aren't blocked and that the laptop isn't resting on a bed " +
                          "or a sofa. If everything is clear and it happens all the same, have it opened and " +
                          "the dust cleaned out."),
                    "");
            }
        },

        // Rete occupata: dice al massimo che da qualche parte sta passando
        // molto, senza puntare il dito.
        new RegolaMomento
        {
            Chiave = "rete-carica",
            Tono = TonoMomento.Normale,
            Richiede = new[] { "rete" },
            Silenzia = Array.Empty<string>(),
            Schermata = "",
            Valuta = f =>
            {
                // Either direction at 200 MB or more is enough. Example: 50 MB down and 250 MB up
                // fires.
                if (f.ReteMbScaricati < 200 && f.ReteMbInviati < 200) return EsitoRegolaMomento.Zitto;

                // The names are picked from the families that commonly move network data; they are
                // not measured network users. Duplicate visible names are removed with ordinal
                // comparison before the limit of three.
                var chi = f.Processi
                    .Where(p => NomiNoti.E(p.Nome, "sincronizzazione-cloud") ||
                                NomiNoti.E(p.Nome, "negozio-giochi") ||
                                NomiNoti.E(p.Nome, "aggiornamento-windows") ||
                                NomiNoti.E(p.Nome, "browser"))
                    .Select(p => NomiNoti.Visibile(p.Nome))
                    .Distinct(StringComparer.Ordinal)
                    .Take(3)
                    .ToList();
                // The closing sentence depends on how many names were found: a fixed sentence for
                // none, singular wording for one, plural wording for two or three. Both named
                // variants join the names with commas.
                string cpu = chi.Count == 0
                    ? Loc.T(" Chi stia scaricando non lo so: questo non lo guardo programma per programma.",
                        " I don't know what is downloading: I don't watch that program by program.")
                    : chi.Count == 1
                        ? Loc.T(" Chi stia scaricando non te lo so dire con certezza, perché questo non lo " +
                                "guardo programma per programma. In questo momento risulta aperto {0}.",
                                " I can't say for sure what is downloading, because I don't watch it program " +
                                "by program. Right now {0} is open.", string.Join(", ", chi))
                        : Loc.T(" Chi stia scaricando non te lo so dire con certezza, perché questo non lo " +
                                "guardo programma per programma. In questo momento risultano aperti {0}.",
                                " I can't say for sure what is downloading, because I don't watch it program " +
                                "by program. Right now {0} are open.", string.Join(", ", chi));

                // Downloaded and uploaded amounts are formatted by Mb, so large totals appear in
                // GB.
                return EsitoRegolaMomento.Si(48,
                    Loc.T("La linea internet è occupata",
                          "The internet line is busy"),
                    Loc.T("Mentre guardavo sono passati molti dati da internet. Quando la linea è presa così, " +
                          "tutto quello che passa dalla rete sembra lento anche se il computer sta benissimo.",
                          "While I was watching a good deal came through from the internet. When the line is " +
                          "taken up like that, everything going through the network seems slow even if the " +
                          "computer is perfectly fine.") + cpu,
                    Dati((Loc.T("Scaricati da internet", "Downloaded"), Mb(f.ReteMbScaricati)),
                         (Loc.T("Inviati a internet", "Uploaded"), Mb(f.ReteMbInviati))),
                    NienteDaFare + Loc.T(" sul computer. Se ti serve la linea adesso, chiudi o metti in " +
                        "pausa quello che sta scaricando.",
                        " on the computer. If you need the line now, close or pause whatever is " +
                        "downloading."),
                    "");
            }
        },

        // Disco saturo senza che ci sia una sola causa: «non ho visibilità
        // per una risposta netta» va detto con le sue parole.
        new RegolaMomento
        {
            Chiave = "disco-affollato",
            Tono = TonoMomento.NonSoDire,
            Richiede = new[] { "disco-sistema" },
            Silenzia = Array.Empty<string>(),
            Schermata = "",
            Valuta = f =>
            {
                // The only condition is the system disk at 85 or more. Any more specific disk rule
                // that fires lists this key in its Silenzia.
                if (f.DiscoOccupazionePercento < DiscoOccupato) return EsitoRegolaMomento.Zitto;

                // Tone NonSoDire: the text admits it cannot name a cause, and the advice is to
                // repeat the check while it happens.
                return EsitoRegolaMomento.Si(40,
                    Loc.T("Era il disco, ma non so dirti di chi era il lavoro",
                          "It was the drive, but I can't tell you whose work it was"),
                    Loc.T("Il disco è rimasto al massimo, ed è lui che stava rallentando tutto. Quello che non riesco a dirti è chi lo stava usando: il lavoro era sparso fra tanti programmi e nessuno spiccava.",
                          "The drive stayed flat out, and it was what was slowing everything down. What I can't tell you is who was using it: the work was spread among many programs and none stood out."),
                    Dati((Loc.T("Quanto ha lavorato il disco", "How hard the drive worked"),
                          Perc(f.DiscoOccupazionePercento))),
                    Loc.T("Se ti capita spesso, rifai il controllo proprio mentre sta succedendo.",
                        "If it happens to you often, run the check again right while it's happening."),
                    "");
            }
        },

        // Computer carico senza un programma che spicchi: non c'è niente da
        // chiudere a caso.
        new RegolaMomento
        {
            Chiave = "cpu-tanti-piccoli",
            Tono = TonoMomento.NonSoDire,
            Richiede = new[] { "cpu", "processi" },
            Silenzia = Array.Empty<string>(),
            Schermata = "Processi",
            Valuta = f =>
            {
                // Mai con un programma forte: quella è un'altra regola.
                if (f.CpuTotaleMedia < 70) return EsitoRegolaMomento.Zitto;
                // The first entry of PerCpu is checked against 20; when it is null the rule still
                // goes on.
                var chi = f.PerCpu().FirstOrDefault();
                // One process at 20% or more means a clear culprit exists, so this fallback stays
                // quiet.
                if (chi != null && chi.CpuPercentoMedio >= 20) return EsitoRegolaMomento.Zitto;
                // Counts every process averaging 3% or more. Example: at 75% total with the top
                // process at 12% and fourteen processes at 3% or more, the text reports fourteen.
                int affollati = f.Processi.Count(p => p.CpuPercentoMedio >= 3);

                // The count reaches the text through string concatenation and the data row through
                // invariant formatting.
                return EsitoRegolaMomento.Si(35,
                    Loc.T("Il computer era carico, ma per tanti programmi insieme",
                          "The computer was loaded, but by many programs together"),
                    Loc.T("Il carico c'era davvero. Solo che nessun programma spiccava: erano in ",
                          "The load really was there. It's just that no program stood out: there were ") +
                    affollati + Loc.T(" a usarne una piccola parte ciascuno. È il caso in cui non c'è un " +
                                      "colpevole da chiudere, e chiuderne uno a caso non cambierebbe niente.",
                                      " of them using a small share each. It's the case where there is no " +
                                      "culprit to close, and closing one at random would change nothing."),
                    Dati((Loc.T("Quanto stava lavorando il computer", "How hard the computer was working"),
                          Perc(f.CpuTotaleMedia)),
                         (Loc.T("Programmi attivi insieme", "Programs active together"),
                          affollati.ToString(CultureInfo.InvariantCulture))),
                    Loc.T("In una situazione così aiuta alleggerire quello che parte all'accensione: è " +
                          "l'unica cosa che riduce il numero di programmi accesi insieme.",
                          "In a situation like this it helps to lighten what starts at startup: it's the " +
                          "only thing that reduces the number of programs on at the same time."),
                    "");
            }
        },
    };

    // ---- gli adattatori comuni ------------------------------------------

    /// <summary>Il computer stava davvero lavorando, o era fermo? Regola unica per tutta la cartella.</summary>
    public static bool Carica(FinestraOsservata f)
    {
        // Each condition is tried only when its measurement exists, so a missing measure never
        // counts as load. The first one met returns true.
        if (f.CpuMisurata && f.CpuTotaleMedia >= CpuMacchinaCarica) return true;
        // The disk limit here is 70, below the 85 of DiscoOccupato. Example: CPU not measured and
        // disk at 72 still counts as load.
        if (f.DiscoSistemaMisurato && f.DiscoOccupazionePercento >= 70) return true;
        // Committed memory at 90 or more counts; this is the committed figure, not
        // RamPercentoMedia.
        if (f.PressioneMemoriaMisurata && f.MemoriaImpegnataPercento >= 90) return true;
        // All three measures low or missing: the machine counts as idle. appena-acceso then stays
        // quiet.
        return false;
    }

    /// <summary>Uso del processore dei programmi di una famiglia.</summary>
    private static double CpuFamiglia(FinestraOsservata f, string famiglia) =>
        f.CpuDi(p => NomiNoti.E(p.Nome, famiglia));

    /// <summary>
    /// Disk counterpart of CpuFamiglia: the figure DiscoDi gives for processes that NomiNoti.E
    /// accepts for the family.
    /// </summary>
    private static double DiscoFamiglia(FinestraOsservata f, string famiglia) =>
        f.DiscoDi(p => NomiNoti.E(p.Nome, famiglia));

    /// <summary>
    /// Returns one process through Trova, possibly null; manutenzione-disco is the rule that uses
    /// it.
    /// </summary>
    private static CampioneProcesso? Prima(FinestraOsservata f, string famiglia) =>
        f.Trova(p => NomiNoti.E(p.Nome, famiglia));

    /// <summary>
    /// I nomi delle marche di antivirus che stanno davvero lavorando,
    /// raggruppati per marca: più processi della stessa marca non devono
    /// fingere «due antivirus».
    /// </summary>
    private static List<string> MarcheAttive(FinestraOsservata f, double sogliaCpu) =>
        f.Processi
            .Where(p => NomiNoti.MarcaAntivirus(p.Nome).Length > 0)
            .GroupBy(p => NomiNoti.MarcaAntivirus(p.Nome), StringComparer.Ordinal)
            .Where(g => g.Sum(p => p.CpuPercentoMedio) >= sogliaCpu)
            .Select(g => g.Key)
            .OrderBy(m => m, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Se ha senso proporre di chiudere questo programma: mai per i pezzi di
    /// Windows, gli antivirus, i backup, le gestioni remote e gli altri
    /// programmi da non toccare.
    /// </summary>
    public static bool PossoProporreDiChiudere(string nome)
    {
        // The family checks come first. Any match refuses, and checking stops at the first match.
        if (NomiNoti.E(nome, "pezzo-di-windows")) return false;
        // The compression entry is refused, matching the advice in compressione-memoria.
        if (NomiNoti.E(nome, "compressione-memoria")) return false;
        // Refused on the same terms as the family check above.
        if (NomiNoti.E(nome, "gestione-remota")) return false;
        // The antivirus family is never proposed for closing.
        if (NomiNoti.E(nome, "antivirus")) return false;
        // Backups are excluded here too, in line with backup-in-corso.
        if (NomiNoti.E(nome, "backup")) return false;
        // Another excluded family, refused in the same way.
        if (NomiNoti.E(nome, "driver-di-periferica")) return false;
        // Another excluded family, refused in the same way.
        if (NomiNoti.E(nome, "database")) return false;
        // Another excluded family, refused in the same way.
        if (NomiNoti.E(nome, "vpn")) return false;
        // Another excluded family, refused in the same way.
        if (NomiNoti.E(nome, "protezione-giochi")) return false;
        // Last of the ten family exclusions.
        if (NomiNoti.E(nome, "telemetria")) return false;
        // The last check uses the visible name, not the raw one, so the list in
        // ProgrammiDaNonToccare must match the names as they appear on screen.
        return !ProgrammiDaNonToccare.Vale(NomiNoti.Visibile(nome));
    }

    /// <summary>
    /// Turns name–value pairs into DatoMisurato in the order given, with no filtering; rules that
    /// need optional rows build their list by hand instead.
    /// </summary>
    private static List<DatoMisurato> Dati(params (string Nome, string Valore)[] righe) =>
        righe.Select(r => new DatoMisurato(r.Nome, r.Valore)).ToList();

    // ---- i pezzi scritti una volta sola -----------------------------------

    private static string Perc(double v) => Math.Round(v, 0).ToString("0", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Amounts are in megabytes; at 1024 or more they are shown in GB.
    /// </summary>
    private static string Mb(double mb)
    {
        // Example: 1536 MB becomes 1.5 passed to Gb, so the formatting comes from TestiVitali.Gb.
        if (mb >= 1024) return Gb(mb / 1024.0);
        // Below 1024 the value is rounded to a whole number with invariant formatting. Example:
        // 800.4 becomes "800 MB". Math.Round rounds halves to the even number, so 2.5 becomes "2"
        // and 3.5 becomes "4"; Perc and Gradi round the same way.
        return Math.Round(mb, 0).ToString("0", CultureInfo.InvariantCulture) + " MB";
    }

    /// <summary>
    /// Unlike Perc, Mb and Gradi, which use the invariant culture, this passes
    /// Loc.CulturaDeiNumeri, so the GB figure can follow the language.
    /// </summary>
    private static string Gb(double gb) => TestiVitali.Gb(gb, Loc.CulturaDeiNumeri);

    /// <summary>
    /// Rounded whole degrees followed by the word for degrees. Example: 95.4 gives "95" plus that
    /// word.
    /// </summary>
    private static string Gradi(double g) => Math.Round(g, 0).ToString("0", CultureInfo.InvariantCulture) + Loc.T(" gradi", " degrees");

    /// <summary>
    /// Uptime text shown by the two startup rules.
    /// </summary>
    private static string Min(double minuti)
    {
        // Anything under 1.5 minutes is described in words instead of as "1", including 0.
        if (minuti < 1.5) return Loc.T("meno di un minuto", "less than a minute");
        // Rounded to whole minutes with invariant formatting before being passed on. Example: 7.6
        // becomes "8".
        return Loc.T("{0} minuti", "{0} minutes", Math.Round(minuti, 0).ToString("0", CultureInfo.InvariantCulture));
    }
}
