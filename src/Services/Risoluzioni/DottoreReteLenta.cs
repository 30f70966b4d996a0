/*
 * Diagnoses a slow connection by gathering measured facts and turning them into signals, one
 * bottleneck and an explanation. Rileva starts the DNS and Wi-Fi readings on background tasks and
 * reads the ping and adapter facts from the injected source in the meantime. It then merges the
 * three readings and a recent speed test into one FattiReteLenta and hands it to Valuta. Valuta
 * needs no network: it computes the ping statistics, then runs the checks in a fixed order
 * (driver, link, router or beyond, DNS, busy line), each appending to the shared signal list and
 * the ordered bottleneck list. The first bottleneck recorded wins, a repair is picked from the
 * signals, and Spiega builds the text last from everything already set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni
{
    // Chi frena internet, misurando davvero: router e internet con PING veri,
    // i nomi dei siti, il Wi-Fi, il cavo, le schede di rete e il traffico sul
    // computer.
    //
    // Il collo di bottiglia, nell'ordine in cui lo si guarda: il driver della
    // scheda, il collegamento (cavo o Wi-Fi), il router, internet dopo il
    // router, la risoluzione dei nomi, poi il computer stesso che ha già la
    // linea occupata. Chi viene dopo non scavalca chi viene prima.
    public sealed class DottoreReteLenta
    {
        // Soglie di senso comune, non legge: percentili di un campione piccolo
        // non parlano, decide lo stesso ordine di fatto + soglie ragionevoli.
        public const int RouterCavoMs = 10;        // oltre, il LAN locale rallenta già
        public const int RouterWifiMs = 30;        // col Wi-Fi 20-30 ms sono normali
        /// <summary>
        /// Works together with PerseMinime in PerdeDavvero, and both must hold. With 10 pings and 1
        /// lost, the rate is 10% but a single loss is not enough. With 20 pings and 2 lost, both
        /// hold. With 30 pings and 2 lost, the rounded rate is 7%, so no loss is reported.
        /// </summary>
        public const int PersePercentoMax = 10;    // oltre, sono pacchetti persi da contare
        public const int PerseMinime = 2;          // almeno due pacchetti persi
        /// <summary>
        /// Serves two checks: the extra median time the internet adds past the router, and the
        /// current DNS median in Dns. In both, the value must be strictly greater than this to
        /// count.
        /// </summary>
        public const int OltreMs = 100;            // dopo il router, lenta del tutto
        /// <summary>
        /// In Mbit/s, compared with TrafficoArrivoMbps in LineaOccupata. There, a recent speed test
        /// also raises the bar to 30% of the measured download.
        /// </summary>
        public const double TrafficoNotevole = 5;  // sotto, il computer è praticamente solo

        /// <summary>
        /// Source of the ping series and adapter facts, read synchronously in Rileva. An exception
        /// or a null result turns into facts marked as not read.
        /// </summary>
        private readonly IMondoReteLenta _mondo;
        /// <summary>
        /// The Wi-Fi reader and the DNS reader may both be null. Rileva calls them with the
        /// null-conditional operator and then simply gets no Wi-Fi or DNS facts.
        /// </summary>
        private readonly Func<FattiWifi> _wifi;
        private readonly IMondoDns _dns;

        public DottoreReteLenta(IMondoReteLenta mondo, Func<FattiWifi> wifi, IMondoDns dns)
        {
            _mondo = mondo; _wifi = wifi; _dns = dns;
        }

        public DiagnosiReteLenta Rileva()
        {
            // Il DNS si legge in parallelo alle prove.
            var dnsTask = Task.Run(() => { try { return _dns?.Leggi(); } catch (Exception x) { Log.Warn("rete-lenta", "dns: " + x.Message); return null; } });

            // Il Wi-Fi in parallelo alle prove: serve l'intensità reale del
            // segnale, e la scansione dell'adattatore può costare quanto un ping.
            var wifiTask = Task.Run(() => { try { return _wifi?.Invoke(); } catch (Exception x) { Log.Warn("rete-lenta", "wifi: " + x.Message); return null; } });

            // Read after both tasks have started, so the blocking measurement overlaps with them.
            // A null result or an exception yields facts with Letti false, which Valuta turns into
            // the can't-measure answer.
            FattiReteLenta f;
            try { f = _mondo.Leggi() ?? new FattiReteLenta { Letti = false }; }
            catch (Exception x) { Log.Warn("rete-lenta", "lettura: " + x.Message); f = new FattiReteLenta { Letti = false }; }

            // A null DNS result keeps whatever DNS facts the main reading already carried. The
            // empty catch stops a failed task from ending the diagnosis.
            try { f.Dns = dnsTask.GetAwaiter().GetResult() ?? f.Dns; } catch { }
            try
            {
                var w = wifiTask.GetAwaiter().GetResult();
                // Wi-Fi facts are attached only when the main reading says the connection is Wi-Fi
                // and the scan read a connected adapter. Otherwise RouterWifi and Collegamento
                // work with whatever Wi-Fi facts were already there, or none.
                if (f.SuWifi && w != null && w.Letti && w.Connesso) f.Wifi = w;
            }
            catch { }

            // La velocità misurata con “Misura la velocità”: se c'è una misura
            // recente è già un dato di fatto, e serve a classificare il traffico
            // e il collegamento.
            if (f.ScaricaMbps is null)
                try { f.ScaricaMbps = VelocitaRete.Recente(null)?.ScaricaMbps; } catch { }

            return Valuta(f);
        }

        // Misura da un elenco di tempi — un null è un pacchetto andato a vuoto.
        public static StatPing Statistica(IEnumerable<int?> serie)
        {
            // A null or empty series returns the StatPing as constructed, with no packet counted.
            var p = new StatPing();
            var seq = (serie ?? Enumerable.Empty<int?>()).ToList();
            if (seq.Count == 0) return p;
            p.Inviati = seq.Count;
            // Nulls are the lost packets, so the losses are the difference between the packets
            // sent and the times that arrived.
            var ok = seq.Where(x => x.HasValue).Select(x => x!.Value).ToList();
            p.Arrivati = ok.Count;
            p.Perse = p.Inviati - p.Arrivati;
            // Rounded to a whole percentage: 1 lost out of 3 gives 33.
            p.PersePercento = (int)Math.Round(100.0 * p.Perse / p.Inviati);
            // When nothing arrived, the median and the oscillation are left unset.
            if (ok.Count == 0) return p;
            var ordinati = ok.OrderBy(x => x).ToList();
            // Median of the sorted times. With an even count, the two middle values are averaged
            // with integer division, so 10 and 13 give 11.
            p.Mediana = ordinati.Count % 2 == 1
                ? ordinati[ordinati.Count / 2]
                : (ordinati[ordinati.Count / 2 - 1] + ordinati[ordinati.Count / 2]) / 2;
            // Oscillation is the mean absolute difference between consecutive arrived times, in
            // their original order, after the nulls are dropped. For 10, null, 30, 20 the
            // differences are 20 and 10, giving 15. The same series has 1 loss out of 4 (25%) and
            // a median of 20.
            if (ok.Count >= 2)
            {
                double s = 0;
                for (int i = 1; i < ok.Count; i++) s += Math.Abs(ok[i] - ok[i - 1]);
                p.Oscillazione = (int)Math.Round(s / (ok.Count - 1));
            }
            return p;
        }

        // A campione corto, per dire che c'è una perdita vera non basta un
        // pacchetto solo: ne servono almeno due e almeno il dieci per cento.
        private static bool PerdeDavvero(StatPing s)
            => s.Misurata && s.Perse >= PerseMinime && s.PersePercento >= PersePercentoMax;

        // Tutta la logica sui numeri, isolata per essere testata senza rete.
        public static DiagnosiReteLenta Valuta(FattiReteLenta f)
        {
            // A null input is replaced by unread facts, and f is rebound to that same object so
            // the rest works on what the diagnosis stores.
            var d = new DiagnosiReteLenta { Fatti = f ?? new FattiReteLenta { Letti = false } };
            f = d.Fatti;
            d.Letta = f.Letti;
            if (!d.Letta)
            {
                d.Spiegazione = Loc.T("La rete non si è potuta misurare.", "The network couldn't be measured.");
                return d;
            }

            // Both statistics are filled before any check, because Strada, Spiega and the final
            // can't-measure test read them from d.
            d.Router = Statistica(f.Router);
            d.Internet = Statistica(f.Internet);

            var colli = new List<string>();          // ordine di lettura, per il collo di bottiglia

            // Each check appends its bottleneck name at most once, so the order of these calls is
            // the priority. A driver fault outranks a slow link, which outranks the router, and so
            // on down to the busy line.
            Driver(f, d, colli);
            Aggiungi(d, colli, Collegamento(f), "collegamento");
            Strada(f, d, colli);
            Aggiungi(d, colli, Dns(f.Dns), "dns");
            Aggiungi(d, colli, LineaOccupata(f), "linea-occupata");

            // An empty string means no check found anything.
            d.Collo = colli.Count > 0 ? colli[0] : "";
            // Il driver in uso vale anche coi numeri in mano: una scheda lenta
            // spesso non svela niente nel ping e si capisce solo dalla scheda.
            if ((string.Equals(d.Collo, "collegamento", StringComparison.Ordinal) || string.Equals(d.Collo, "router", StringComparison.Ordinal)) && DriverInUso(f) is { } guaio)
                d.Segnali.Add(guaio);

            // Runs before the can't-measure exit and before the severity is set, and keeps a
            // repair that RouterWifi already chose.
            ScegliLaCura(d);

            // With neither ping set measured and no signal at all there is nothing to blame. The
            // answer then points to the network-fault check, and the severity and usual
            // explanation are skipped.
            if (!d.Router.Misurata && !d.Internet.Misurata && d.Segnali.Count == 0)
            {
                d.NonPresente = true;
                d.Spiegazione = Loc.T("Non ho potuto misurare: né il router né internet hanno risposto alle prove. Se le pagine non si aprono proprio, scrivimi “internet non va”: è un guasto, non una lentezza, e lo guarda il controllo della rete.", "I couldn't measure: neither the router nor the internet answered the tests. If pages don't open at all, write “internet doesn't work”: that's a fault, not slowness, and the network check looks at it.");
                return d;
            }

            // Severity comes from all the signals collected, including the informational
            // driver-version one.
            d.Gravita = DiagnosiGuaio.Peggiore(d.Segnali);
            d.Spiegazione = Spiega(d);
            return d;
        }

        /// <summary>
        /// Null signals are ignored. Every signal is kept, but a bottleneck name is listed only on
        /// its first appearance, so two faulty cards give two driver signals and a single driver
        /// entry.
        /// </summary>
        private static void Aggiungi(DiagnosiReteLenta d, List<string> colli, SegnaleGuaio s, string collo)
        {
            if (s is null) return;
            d.Segnali.Add(s);
            if (!colli.Contains(collo, StringComparer.Ordinal)) colli.Add(collo);
        }

        private static void Driver(FattiReteLenta f, DiagnosiReteLenta d, List<string> colli)
        {
            // Cards with code 0 or 22 are skipped. Every other card adds its own signal and sets
            // the Device Manager flag, which Spiega names as the remedy when no dotted repair was
            // chosen.
            foreach (var scheda in f.SchedeConProblemi.Where(x => x.Codice != 0 && x.Codice != 22))
            {
                Aggiungi(d, colli, new SegnaleGuaio
                {
                    Codice = "driver-scheda",
                    Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Loc.T("Il driver di {0} segnala un problema (codice {1})", "The {0} driver reports a problem (code {1})", scheda.Nome, scheda.Codice),
                    Dettaglio = Loc.T("Windows non fa lavorare bene questa scheda di rete. In Gestione dispositivi si vede il motivo, e dal driver si può reinstallare quello giusto o tornare a quello di prima.", "Windows can't run this network card properly. Device Manager shows why, and from the driver you can reinstall the right one or roll back to the previous one."),
                    RisoltoDa = "dispositivi",
                }, "driver");
                d.ServeGestioneDispositivi = true;
            }
        }

        // Router e internet: se il router risponde lento o perde pacchetti,
        // il collo di bottiglia è lì e la strada dopo non si guarda. Altrimenti
        // conta il tempo che internet aggiunge oltre il router.
        private static void Strada(FattiReteLenta f, DiagnosiReteLenta d, List<string> colli)
        {
            // The router threshold is 30 ms on Wi-Fi and 10 ms on cable. A missing median counts
            // as 0, so only real loss can trigger the check then. For example, a 25 ms median is
            // fine on Wi-Fi but a bottleneck on cable.
            if (d.Router.Misurata && ((d.Router.Mediana ?? 0) > (f.SuWifi ? RouterWifiMs : RouterCavoMs) || PerdeDavvero(d.Router)))
            {
                bool perde = PerdeDavvero(d.Router);
                Aggiungi(d, colli, f.SuWifi ? RouterWifi(f, d.Router, perde, d) : RouterCavo(d.Router, perde), "router");
                // Returning here leaves the stretch past the router unchecked, because the
                // internet time already includes the slow router hop.
                return;
            }
            // Quanto impiega la linea in più dopo il router.
            int? tratto = d.Internet.Misurata ? d.Internet.Mediana - (d.Router.Mediana ?? 0) : null;
            // The router median, or 0 when the router wasn't measured, is subtracted from the
            // internet median. Router 4 ms and internet 120 ms give 116, which is above 100. A
            // null difference compares false, leaving only loss to trigger the check.
            if (d.Internet.Misurata && (tratto > OltreMs || PerdeDavvero(d.Internet)))
            {
                bool perde = PerdeDavvero(d.Internet);
                // Whether the router was measured is passed on, so Oltre can say the stretch is
                // unknown when the router ignored the pings.
                Aggiungi(d, colli, Oltre(f, d.Internet, perde, d.Router.Misurata), "oltre-il-router");
            }
        }

        private static SegnaleGuaio LineaOccupata(FattiReteLenta f)
        {
            // Needs at least 5 Mbit/s arriving and, when a speed test exists, at least 30% of its
            // download. With 50 Mbit/s measured, 12 Mbit/s of traffic is below the 15 needed,
            // while 20 qualifies.
            if (!(f.TrafficoArrivoMbps >= TrafficoNotevole &&
                  (f.ScaricaMbps is null || f.TrafficoArrivoMbps >= 0.3 * f.ScaricaMbps.Value))) return null;
            return new SegnaleGuaio
            {
                Codice = "linea-occupata",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("Questo computer sta già ricevendo {0} Mbit/s adesso", "This computer is already receiving {0} Mbit/s right now", (int)Math.Round(f.TrafficoArrivoMbps)),
                Dettaglio = Loc.T("Qualcosa sul computer sta scaricando mentre navighi (aggiornamenti, OneDrive, un gioco, un video): la linea si divide. In Gestione attività, linguetta Processi, la colonna Rete dice chi è.", "Something on the computer is downloading while you browse (updates, OneDrive, a game, a video): the line is shared. In Task Manager, Processes tab, the Network column shows who it is."),
                RisoltoDa = "nessuna",
            };
        }

        // La versione del driver in uso, quando il collo di bottiglia è il
        // collegamento o il router.
        private static SegnaleGuaio DriverInUso(FattiReteLenta f)
        {
            // Without a version string there is nothing to show. The signal has severity Nessuna
            // and no repair, so it informs without changing the cure; the date is added to the
            // title only when known.
            if (f.DriverVersione.Length == 0) return null;
            return new SegnaleGuaio
            {
                Codice = "driver-in-uso",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = f.DriverData is { } d
                    ? Loc.T("Driver della scheda {0}: versione {1} del {2}", "{0} card driver: version {1} from {2}", f.Scheda, f.DriverVersione, d.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate))
                    : Loc.T("Driver della scheda {0}: versione {1}", "{0} card driver: version {1}", f.Scheda, f.DriverVersione),
                Dettaglio = Loc.T("Se la lentezza è cominciata subito dopo un aggiornamento del driver, in Gestione dispositivi si può tornare a quello di prima.", "If the slowness started right after a driver update, Device Manager can roll back to the previous one."),
                RisoltoDa = "nessuna",
            };
        }

        // La riparazione è una sola alla volta: se non è già stata scelta,
        // vince il primo segnale che ne ha una — il driver, quando c'è, non si
        // tocca mai da qui.
        private static void ScegliLaCura(DiagnosiReteLenta d)
        {
            // RouterWifi may already have set the cure directly, and that choice is kept.
            if (d.CuraConsigliata.Length > 0) return;
            // Only repair codes containing a dot qualify. Among the codes set in this class, these
            // are the power-saving and DNS ones, while dispositivi and nessuna never qualify. The
            // signal list follows check order, so a Wi-Fi router signal beats a DNS one.
            var q = d.Segnali.FirstOrDefault(x => (x.RisoltoDa ?? "").Contains('.', StringComparison.Ordinal));
            if (q is null) return;
            d.CuraConsigliata = q.RisoltoDa;
            // Any dotted code other than the power-saving one gets the DNS label.
            d.EtichettaCura = string.Equals(q.RisoltoDa, "wifi.risparmio", StringComparison.Ordinal)
                ? Loc.T("Togli il risparmio energia", "Remove power saving")
                : Loc.T("Usa il DNS più veloce", "Use the faster DNS");
        }

        // Il tetto di velocità che viene dal cavo o dal Wi-Fi: un cavo
        // agganciato a 10 Mbit/s, o un collegamento che la linea misurata
        // riempie già.
        private static SegnaleGuaio Collegamento(FattiReteLenta f)
        {
            // The cable branch runs only when not on Wi-Fi and a positive link speed is known.
            if (!f.SuWifi && f.CollegamentoMbps > 0)
            {
                bool daCavo = f.CollegamentoMbps <= 10;
                // Two cases trigger it: a link negotiated at 10 Mbit/s or less, or a link of at
                // most 100 Mbit/s that the speed test fills to at least 80%. A 100 Mbit/s link
                // with 85 measured hits the second case, while a 1000 Mbit/s link never does.
                bool pienaPerQuesto = f.CollegamentoMbps <= 100 && f.ScaricaMbps is { } rieempie
                                      && rieempie >= 0.8 * f.CollegamentoMbps;
                if (!daCavo && !pienaPerQuesto) return null;
                var s = new SegnaleGuaio
                {
                    Codice = "collegamento-lento",
                    Gravita = GravitaGuaio.DaGuardare,
                    Titolo = Loc.T("Il cavo di rete è agganciato a {0} Mbit/s", "The network cable is linked at {0} Mbit/s", f.CollegamentoMbps),
                    Dettaglio = (!daCavo
                        ? Loc.T("La linea riempie tutto il collegamento (misurati {0} Mbit/s): il tetto è il cavo o la presa, non internet. ", "The line fills the whole link ({0} Mbit/s measured): the ceiling is the cable or socket, not the internet. ", Math.Round(f.ScaricaMbps!.Value))
                        : Loc.T("A 10 Mbit/s si aggancia quasi sempre un cavo rovinato o una presa con un filo che non tocca. ", "A link at 10 Mbit/s almost always means a damaged cable or a socket with a wire not touching. "))
                    + Loc.T("Prova un altro cavo (categoria 5e o 6) e un'altra presa del router: se il collegamento sale a 1000 Mbit/s, era quello.", "Try another cable (category 5e or 6) and another router socket: if the link rises to 1000 Mbit/s, that was it."),
                    RisoltoDa = "nessuna",
                    FuoriDalComputer = Loc.T("il cavo di rete o la presa tengono basso il collegamento: si cambiano con le mani", "the network cable or socket keeps the link low: they're swapped by hand"),
                };
                return s;
            }
            var w = f.Wifi;
            // On Wi-Fi the signal fires when the measured download reaches 45% of the link rate: a
            // 144 Mbit/s link with 70 measured passes the 64.8 threshold. Without a recent speed
            // test, no Wi-Fi link signal is possible.
            if (f.SuWifi && w is not null && w.VelocitaMbps > 0 &&
                (f.ScaricaMbps is { } a && a >= 0.45 * w.VelocitaMbps))
                return new SegnaleGuaio
                {
                    Codice = "collegamento-lento",
                    Gravita = GravitaGuaio.DaGuardare,
                    Titolo = Loc.T("Il Wi-Fi è agganciato a {0} Mbit/s e la linea lo riempie", "The Wi-Fi is linked at {0} Mbit/s and the line fills it", w.VelocitaMbps),
                    Dettaglio = Loc.T("Misurati {0} Mbit/s: sul Wi-Fi ne passano di solito metà di quelli del collegamento, quindi il tetto è il Wi-Fi, non internet. Più vicino al router, sulla banda a 5 GHz o col cavo, va più forte.", "{0} Mbit/s measured: Wi-Fi usually carries about half of its link rate, so the ceiling is the Wi-Fi, not the internet. Closer to the router, on the 5 GHz band or with a cable, it goes faster.", Math.Round(a)),
                    RisoltoDa = "nessuna",
                    FuoriDalComputer = Loc.T("il collegamento Wi-Fi è il tetto della velocità: dipende da distanza e banda", "the Wi-Fi link is the speed ceiling: it depends on distance and band"),
                };

            return null;
        }

        // Tempi medi leggibili, con le perse: un ping medio da solo dice
        // rapido e salta il fatto che su dieci pacchetti ne sono tornati otto,
        // proprio il guasto che fa più tribolare.
        private static string Tempi(StatPing p) => p.Perse > 0
            ? Loc.T("{0}, {1} pacchetti persi su {2}", "{0}, {1} of {2} packets lost", Ms(p.Mediana), p.Perse, p.Inviati)
            : Loc.T("{0}, nessun pacchetto perso", "{0}, no packets lost", Ms(p.Mediana));

        /// <summary>
        /// Values below 1, such as 0, read as under 1 ms; the others are shown as they are.
        /// </summary>
        private static string Ms(int? ms) => ms is < 1 ? Loc.T("meno di 1 ms", "under 1 ms") : Loc.T("{0} ms", "{0} ms", ms);

        private static SegnaleGuaio RouterWifi(FattiReteLenta f, StatPing p, bool perde, DiagnosiReteLenta d)
        {
            // Wi-Fi facts may be absent, so every read from them is null-guarded.
            var w = f.Wifi;
            var en = w?.Energia;
            // Power saving counts only when the energy settings were actually read, and then
            // either setting is enough.
            bool risparmio = en != null && en.Letta && (en.SpegnimentoConsentito || en.PianoRisparmia);
            // A percentage from 0 to 49 is weak. A negative percentage counts as neither weak nor
            // shown in the text.
            bool debole = w is { SegnalePercento: >= 0 and < 50 };
            var s = new SegnaleGuaio
            {
                Codice = "router-wifi",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = perde
                    ? Loc.T("Il Wi-Fi perde pacchetti verso il router ({0})", "Wi-Fi loses packets to the router ({0})", Tempi(p))
                    : Loc.T("Il Wi-Fi risponde piano verso il router ({0})", "Wi-Fi answers slowly to the router ({0})", Tempi(p)),
            };
            string perche = w is { SegnalePercento: >= 0 } ? Loc.T("Segnale al {0}%. ", "Signal at {0}%. ", w.SegnalePercento) : "";
            // Power saving takes precedence over a weak signal because it is the only case with a
            // repair. The cure is written straight into the diagnosis, and ScegliLaCura then keeps
            // it.
            if (risparmio)
            {
                s.Dettaglio = perche + Loc.T("Fra il computer e il router dovrebbero bastare pochi millisecondi. Il risparmio energia della scheda Wi-Fi è acceso: la scheda si addormenta fra un pacchetto e l'altro, e ogni sito aspetta che si svegli. La riparazione lo toglie; da “Cosa è cambiato” si rimette com'era.", "Between the computer and the router a few milliseconds should do. The Wi-Fi card's power saving is on: the card dozes between packets, and every site waits for it to wake up. The repair removes it; from “What changed” it can be put back.");
                s.RisoltoDa = "wifi.risparmio";
                d.CuraConsigliata = "wifi.risparmio";
                d.EtichettaCura = Loc.T("Togli il risparmio energia", "Remove power saving");
            }
            else
            {
                s.RisoltoDa = "nessuna";
                if (debole)
                {
                    s.Dettaglio = perche + Loc.T("Con un segnale così il Wi-Fi rimanda i pacchetti più volte, e tutto il resto aspetta: è questo che rallenta, non internet. Avvicinati al router, mettilo in alto e lontano da muri spessi, o usa un ripetitore o il cavo.", "With a signal like this Wi-Fi resends packets several times, and everything else waits: that's what slows things down, not the internet. Move closer to the router, place it high and away from thick walls, or use a repeater or a cable.");
                    s.FuoriDalComputer = Loc.T("il segnale Wi-Fi è debole ({0}%): dipende da distanza e muri", "the Wi-Fi signal is weak ({0}%): it depends on distance and walls", w.SegnalePercento);
                }
                else
                {
                    s.Dettaglio = perche + Loc.T("Il segnale è buono, quindi a disturbare sono di solito le altre reti sullo stesso canale o il router stesso. Spegni il router 30 secondi e riaccendilo; se il router offre i 5 GHz, collegati a quella rete.", "The signal is good, so the trouble is usually other networks on the same channel or the router itself. Turn the router off for 30 seconds and back on; if the router offers 5 GHz, connect to that network.");
                    s.FuoriDalComputer = Loc.T("il collegamento Wi-Fi col router è disturbato: si sistema dal router", "the Wi-Fi link to the router is disturbed: it's fixed from the router");
                }
            }
            return s;
        }

        /// <summary>
        /// Same title choice as the Wi-Fi case, but without a repair: only advice to act by hand.
        /// </summary>
        private static SegnaleGuaio RouterCavo(StatPing p, bool perde) => new()
        {
            Codice = "router-cavo",
            Gravita = GravitaGuaio.DaGuardare,
            Titolo = perde
                ? Loc.T("Col cavo si perdono pacchetti verso il router ({0})", "Over the cable packets are lost to the router ({0})", Tempi(p))
                : Loc.T("Col cavo il router risponde piano ({0})", "Over the cable the router answers slowly ({0})", Tempi(p)),
            Dettaglio = Loc.T("Col cavo il router risponde in 1-2 ms. Prova un altro cavo e un'altra presa; se resta così, spegni il router 30 secondi e riaccendilo: può essere sovraccarico.", "Over a cable the router answers in 1-2 ms. Try another cable and another socket; if it stays like this, turn the router off for 30 seconds and back on: it may be overloaded."),
            RisoltoDa = "nessuna",
            FuoriDalComputer = Loc.T("il cavo o il router rallentano: si sistemano con le mani", "the cable or the router slow things down: they're fixed by hand"),
        };

        // Il ritardo dopo il router: la VPN, la linea del gestore, oppure —
        // se il router non risponde alle prove — un tratto che non si sa dire.
        private static SegnaleGuaio Oltre(FattiReteLenta f, StatPing p, bool perde, bool routerMisurato = true)
        {
            // The unknown-stretch wording is used only when the router wasn't measured and no VPN
            // is on. With a VPN, the VPN explanation applies even without router times.
            if (!routerMisurato && !f.Vpn)
                return new SegnaleGuaio
                {
                    Codice = "oltre-il-router",
                    Gravita = GravitaGuaio.DaGuardare,
                    Titolo = perde
                        ? Loc.T("Verso internet si perdono pacchetti ({0})", "On the way to the internet packets are lost ({0})", Tempi(p))
                        : Loc.T("Internet risponde piano ({0})", "The internet answers slowly ({0})", Tempi(p)),
                    Dettaglio = Loc.T("Il router non risponde alle prove (molti le ignorano apposta), quindi non si può dire se il tempo si perde fra il computer e il router oppure dopo. Prova vicino al router o col cavo: se migliora era il tratto di casa, se resta uguale è la linea.", "The router doesn't answer the tests (many ignore them on purpose), so it can't be told whether time is lost between the computer and the router or past it. Try near the router or with a cable: if it improves it was the home stretch, if it stays the same it's the line."),
                    RisoltoDa = "nessuna",
                    FuoriDalComputer = Loc.T("il ritardo nasce fra il computer e internet, ma il router non risponde alle prove e non si sa in quale tratto", "the delay starts between the computer and the internet, but the router doesn't answer the tests and the stretch can't be told"),
                };
            var s = new SegnaleGuaio
            {
                Codice = "oltre-il-router",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = perde
                    ? Loc.T("Dopo il router si perdono pacchetti ({0})", "Past the router packets are lost ({0})", Tempi(p))
                    : Loc.T("Dopo il router internet risponde piano ({0})", "Past the router the internet answers slowly ({0})", Tempi(p)),
                RisoltoDa = "nessuna",
            };
            // With a VPN the cause goes in Scelta rather than FuoriDalComputer. Without one, the
            // provider's line is blamed.
            if (f.Vpn)
            {
                s.Titolo += Loc.T(", attraverso la VPN", ", through the VPN");
                s.Dettaglio = Loc.T("Il traffico passa dalla VPN, che lo porta lontano prima di uscire su internet: il ritardo è lì. Staccando la VPN, se il lavoro lo permette, torna quello della tua linea.", "Traffic goes through the VPN, which carries it far away before it reaches the internet: that's where the delay is. Disconnecting the VPN, if your work allows it, brings back your line's own speed.");
                s.Scelta = Loc.T("la VPN collegata allunga la strada di proposito", "the connected VPN lengthens the route on purpose");
            }
            else
            {
                s.Dettaglio = Loc.T("Il computer e il router si parlano bene: il tempo si perde sulla linea del gestore. Spegni il router 30 secondi e riaccendilo; se resta così, chiama il gestore e dagli questi numeri.", "The computer and the router talk fine: time is lost on the provider's line. Turn the router off for 30 seconds and back on; if it stays like this, call the provider and give them these numbers.");
                s.FuoriDalComputer = Loc.T("il ritardo nasce dopo il router, sulla linea del gestore", "the delay starts past the router, on the provider's line");
            }
            return s;
        }

        // Se il problema è il DNS, il segnale viaggia con la mossa già decisa
        // da DnsLento, misurata durante la diagnosi.
        private static SegnaleGuaio Dns(FattiDns f)
        {
            // No signal unless the current DNS median exists, is steady and exceeds 100 ms. A
            // steady 140 ms qualifies, while an oscillating reading is ignored at any value.
            if (f?.Attuale?.Mediana is not { } a || f.Attuale.Oscilla || a <= OltreMs) return null;
            // When DnsLento has a proposal, its first item gives the server name and the second
            // supplies the median quoted in the text. The signal then gets the dotted DNS repair
            // that ScegliLaCura can pick.
            var proposta = DnsLento.Proposta(f);
            var s = new SegnaleGuaio
            {
                Codice = "dns-lento",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("Il computer ci mette {0} ms a trovare la strada verso ogni sito", "The computer takes {0} ms to find the way to each site", a),
            };
            if (proposta is { } p)
            {
                s.Dettaglio = Loc.T("È il DNS, chiesto prima di aprire ogni sito. Con {0} ci metterebbe {1} ms (misurato adesso). Chi risponde al DNS vede i nomi dei siti che apri: è anche una scelta di privacy. Da “Cosa è cambiato” si rimette com'era.", "It's the DNS, asked before each site opens. With {0} it would take {1} ms (measured now). Whoever answers the DNS sees the names of the sites you open: it's also a privacy choice. From “What changed” it can be put back.", DnsLento.NomeDi(p.Item1), p.Item2.Mediana);
                s.RisoltoDa = "dns.piu-veloce";
            }
            else
            {
                // Without a proposal, the reason from DnsLento is used, or a generic sentence when
                // that reason is empty.
                string motivo = DnsLento.Motivo(f);
                s.Dettaglio = Loc.T("È il DNS, chiesto prima di aprire ogni sito.", "It's the DNS, asked before each site opens.") + " "
                    + (motivo.Length > 0 ? motivo : Loc.T("Nessuno dei DNS provati adesso è molto più veloce.", "None of the DNS tried now is much faster."));
                s.RisoltoDa = "nessuna";
            }
            return s;
        }

        private static string Spiega(DiagnosiReteLenta d)
        {
            var f = d.Fatti;
            string numeri = Numeri(d);
            // Reaching here with no bottleneck means there are no signals. The earlier exit for
            // missing measurements then guarantees the router was measured, so this text can say
            // the router answers well.
            if (string.IsNullOrEmpty(d.Collo) && !d.Internet.Misurata)
                return Loc.T("Il tratto fino al router risponde bene ({0}), ma internet non ha risposto a nessuna delle prove: oltre il router non ho potuto misurare. Alcune reti bloccano queste prove; se invece le pagine non si aprono proprio è un guasto, non una lentezza: scrivimi “internet non va”." , "The stretch up to the router answers fine ({0}), but the internet didn't answer any of the tests: past the router I couldn't measure. Some networks block these tests; if pages don't open at all it's a fault, not slowness: write “internet doesn't work”." , numeri);
            if (string.IsNullOrEmpty(d.Collo))
                return Loc.T("Dal computer a internet la strada è libera: {0}. Se un sito va piano lo stesso, la lentezza è di quel sito o della linea nelle ore di punta; “Misura la velocità” dice quanto arriva davvero.", "From the computer to the internet the road is clear: {0}. If a site is still slow, the slowness is that site's or the line's at peak hours; “Measure speed” tells how much really arrives.", numeri);

            // Any other bottleneck name, which can only be the busy line, falls to the last arm.
            string tratto = d.Collo switch
            {
                "driver" => Loc.T("il driver della scheda di rete", "the network card driver"),
                "collegamento" => f.SuWifi ? Loc.T("il collegamento Wi-Fi", "the Wi-Fi link") : Loc.T("il cavo di rete", "the network cable"),
                "router" => f.SuWifi ? Loc.T("il Wi-Fi fra computer e router", "the Wi-Fi between computer and router") : Loc.T("il tratto fra computer e router", "the stretch between computer and router"),
                "oltre-il-router" => f.Vpn ? Loc.T("la VPN", "the VPN")
                    : d.Router.Misurata ? Loc.T("la linea dopo il router", "the line past the router")
                    : Loc.T("fra il computer e internet (il router non risponde alle prove: non si sa in quale tratto)", "between the computer and the internet (the router doesn't answer the tests: the stretch can't be told)"),
                "dns" => Loc.T("il DNS, che trova la strada verso i siti", "the DNS, which finds the way to sites"),
                _ => Loc.T("il computer stesso, che sta già usando la linea", "the computer itself, which is already using the line"),
            };

            // Priority of the remedy text: the power-saving repair, then the DNS repair, then
            // Device Manager for faulty drivers, and otherwise advice to act by hand.
            string cura = string.Equals(d.CuraConsigliata, "wifi.risparmio", StringComparison.Ordinal)
                ? Loc.T(" La riparazione c'è: togliere il risparmio energia della scheda Wi-Fi, e si può annullare.", " There's a fix: remove the Wi-Fi card's power saving, and it can be undone.")
                : string.Equals(d.CuraConsigliata, "dns.piu-veloce", StringComparison.Ordinal)
                ? Loc.T(" La riparazione c'è: usare il DNS più veloce misurato adesso, e si può annullare.", " There's a fix: use the faster DNS measured now, and it can be undone.")
                : d.ServeGestioneDispositivi ? Loc.T(" Si sistema da Gestione dispositivi.", " It's fixed from Device Manager.") : Loc.T(" Il rimedio è qui sotto e si fa con le mani: BraleTra da qui non lo può cambiare.", " The remedy is below and is done by hand: BraleTra can't change it from here.");

            // The measured numbers are appended only when at least one was collected.
            return Loc.T("Il collo di bottiglia è {0}.", "The bottleneck is {0}.", tratto) + cura + (numeri.Length > 0 ? " " + Loc.T("Misurato: {0}.", "Measured: {0}.", numeri) : "");
        }

        private static string Numeri(DiagnosiReteLenta d)
        {
            // Router and internet appear only when measured, and DNS only when its current median
            // exists, so the list may be empty.
            var v = new List<string>();
            if (d.Router.Misurata) v.Add(Loc.T("router {0}", "router {0}", Tempi(d.Router)));
            if (d.Internet.Misurata) v.Add(Loc.T("internet {0}", "internet {0}", Tempi(d.Internet)));
            if (d.Fatti.Dns?.Attuale?.Mediana is int dns) v.Add(Loc.T("DNS {0}", "DNS {0}", Ms(dns)));
            return ElencoDiFrasi.Unisci(v);
        }
    }
}
