/*
 * Builds a StatoPc from raw collected data. The history and health lists are first stripped of
 * null or undated entries. Each metric is then taken from the latest history entry that actually
 * measured it, or from medians over a five-day window, both now and thirty days back. History
 * values are written first and live sensor readings last. StatoPc.Metti replaces by key, so a live
 * reading overwrites the history value under the same key (ram.percento, temperatura.cpu,
 * batteria.salute, spazio.*). Several calls into other services are wrapped so that an exception
 * only leaves that metric unmeasured.
 */
using System;
using System.Collections.Generic;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Cervello
{
    public static class RaccoglitoreSegnali
    {
        /// <summary>
        /// Offset in days of the "before" comparison. It is also the number stored under
        /// confronto.giorni.
        /// </summary>
        private const int GiorniDelConfronto = 30;
        /// <summary>
        /// Half-width of every median window. With the reference at day R, entries dated R-5
        /// through R+5 count, so up to eleven calendar days.
        /// </summary>
        private const int FinestraGiorni = 5;
        /// <summary>
        /// Minimum values a past median needs. Mediana lets the current median (offset 0) succeed
        /// with one value, while MedianaSalute always needs two.
        /// </summary>
        private const int MisureMinimePerLato = 2;

        /// <summary>
        /// A null input returns an empty state: nothing measured, zero counts, Portatile false.
        /// </summary>
        public static StatoPc Componi(DatiGrezzi dati)
        {
            var stato = new StatoPc();
            if (dati == null) return stato;

            // Every helper below relies on these cleaned lists having no null entries and no blank
            // Date, so none of them checks again.
            var diario = Puliti(dati.Diario);
            var salute = PulitiSalute(dati.Salute);

            // If either count throws, its property keeps its default of 0.
            try { stato.GiorniOsservati = ConfrontoService.GiorniOsservati(diario, salute); } catch { }
            try { stato.Fotografie      = ConfrontoService.FotografieRaccolte(diario, salute); } catch { }

            // Anchor date for all history medians and for the new-programs count: the date part of
            // the last parseable entry, not today. An old history therefore still gives medians.
            // When no date parses it is null, every history median is NaN, and
            // ProgrammiNuoviRecenti returns -1.
            DateTime? ultima = UltimaData(diario);

            // spazio su disco — dall'ultima fotografia del diario
            var ultimoSpazio = UltimoCon(diario, p => p.FreeGb >= 0 && p.TotalGb > 0);
            // -1 marks "no valid space snapshot"; the check below only passes with free ≥ 0 and
            // total > 0 from the same entry.
            var liberoGb  = ultimoSpazio != null ? ultimoSpazio.FreeGb  : -1;
            var totaleGb  = ultimoSpazio != null ? ultimoSpazio.TotalGb : -1;
            if (liberoGb >= 0 && totaleGb > 0)
            {
                MettiDalDiario(stato, "spazio.gb-liberi",       liberoGb);
                MettiDalDiario(stato, "spazio.gb-totali",       totaleGb);
                MettiDalDiario(stato, "spazio.percento-libero", liberoGb / totaleGb * 100);
            }
            // Negative means not measured; zero is stored as a real reading.
            if (dati.RecuperabiliByte >= 0)
                MettiDalDiario(stato, "spazio.recuperabile-byte", dati.RecuperabiliByte);
            if (dati.CestinoByte >= 0)
                MettiDalDiario(stato, "cestino.byte", dati.CestinoByte);

            // quanto manca a quando il disco è pieno
            try
            {
                var previsione = PrevisioneSpazioService.Calcola(diario);
                // Only a positive estimate is stored; null, zero or a negative estimate leaves
                // spazio.giorni-alla-fine unmeasured.
                if (previsione != null && previsione.GiorniStimati > 0)
                    MettiDalDiario(stato, "spazio.giorni-alla-fine", previsione.GiorniStimati);
            }
            catch { }

            // la memoria e il lavoro del processore — il diario le tiene ogni ora
            var ultimaRam = UltimoCon(diario, p => p.RamPercent >= 0);
            // History value only; MettiLeMisureDiAdesso overwrites it when the sensor gives free
            // and total RAM.
            if (ultimaRam != null) MettiDalDiario(stato, "ram.percento", ultimaRam.RamPercent);
            // Here a count of zero is treated as not measured, unlike the other counts where 0 is
            // a valid reading.
            var ultimiProcessi = UltimoCon(diario, p => p.ProcessCount > 0);
            if (ultimiProcessi != null) MettiDalDiario(stato, "processi.attivi", ultimiProcessi.ProcessCount);
            var ultimoAvvio = UltimoCon(diario, p => p.StartupCount >= 0);
            // A live startup count wins over the history's last one; -1 when neither exists.
            double avvioAdesso = dati.AvvioProgrammiAdesso >= 0 ? dati.AvvioProgrammiAdesso
                               : ultimoAvvio != null ? ultimoAvvio.StartupCount : -1;
            if (avvioAdesso >= 0)
            {
                // Unmeasured entries map to NaN so Mediana skips them. The result is 0 both when
                // nothing changed and when either side lacks data.
                var variazione = Variazione(diario, ultima, p => p.StartupCount >= 0 ? p.StartupCount : double.NaN);
                // The monthly change goes in the variazioneMese slot; text and trend stay empty.
                MettiDalDiario(stato, "avvio.programmi", avvioAdesso, "", "", variazione);
            }
            // quanto mette ad accendersi — l'ultima accensione misurata
            double avvioSecondi = double.NaN;
            try
            {
                // Only a positive duration of the latest measured boot is kept; an exception or
                // missing boot leaves NaN and no key.
                var a = AvvioStorico.Accensione(diario, DateTime.Now);
                if (a.Ultima != null && a.Ultima.Secondi > 0) avvioSecondi = a.Ultima.Secondi;
            }
            catch { }
            if (!double.IsNaN(avvioSecondi))
                MettiDalDiario(stato, "avvio.secondi", avvioSecondi);

            // la temperatura del processore
            double cpuTemp = Mediana(diario, ultima, 0, p => p.CpuTemp > 0 ? p.CpuTemp : double.NaN);
            // Unlike most history metrics, this is the median of entries within five days of the
            // anchor date, needing just one, not the last value. A live temperature later replaces
            // it.
            if (!double.IsNaN(cpuTemp)) MettiDalDiario(stato, "temperatura.cpu", cpuTemp);

            // errori e anello più debole
            var ultimiErrori = UltimoCon(diario, p => p.Errors7d >= 0);
            if (ultimiErrori != null) MettiDalDiario(stato, "errori.settimana", ultimiErrori.Errors7d);
            // These raw values use a negative number for "not read".
            if (dati.SmartSegnalazioni >= 0)   MettiDalDiario(stato, "smart.segnalazioni", dati.SmartSegnalazioni);
            if (dati.DiscoMeccanico >= 0)      MettiDalDiario(stato, "disco.meccanico", dati.DiscoMeccanico);

            // salute del PC — l'ultimo punteggio che il computer ha dato a se stesso
            if (salute.Count > 0)
            {
                // Last by list position, not by parsed date; its Score is stored even if its date
                // fails to parse.
                var ultimaSalute = salute[salute.Count - 1];
                MettiDalDiario(stato, "salute.punteggio", ultimaSalute.Score);
                // Baseline is the median of scores 25 to 35 days before the last health date,
                // needing at least two. Example: latest 70, baseline scores 76, 80, 84 give median
                // 80 and a change of -10.
                var baseSalute = MedianaSalute(salute, UltimaDataSalute(salute), GiorniDelConfronto);
                if (!double.IsNaN(baseSalute))
                    MettiDalDiario(stato, "salute.variazione-mese", ultimaSalute.Score - baseSalute);
            }

            // Aggiornamenti, ripristino, batteria
            var ultimiAggiornamenti = UltimoCon(diario, p => p.PendingUpdates >= 0);
            if (ultimiAggiornamenti != null) MettiDalDiario(stato, "aggiornamenti.mancanti", ultimiAggiornamenti.PendingUpdates);
            var ultimiPunti = UltimoCon(diario, p => p.RestorePoints >= 0);
            if (ultimiPunti != null) MettiDalDiario(stato, "ripristino.punti", ultimiPunti.RestorePoints);
            var ultimaBatteria = UltimoCon(diario, p => p.BatteryHealthPercent >= 0);
            if (ultimaBatteria != null)
            {
                // Any history entry with battery health makes the PC a laptop; nothing here ever
                // sets Portatile back to false.
                stato.Portatile = true;
                MettiDalDiario(stato, "batteria.salute", ultimaBatteria.BatteryHealthPercent);
            }
            // Here -1 itself is stored; only values below -1 are skipped.
            if (dati.BackupGiorniFa >= -1) MettiDalDiario(stato, "backup.giorni-fa", dati.BackupGiorniFa);

            // il diario dice quanti programmi ci sono e quali sono arrivati di recente
            var ultimiInstallati = UltimoCon(diario, p => p.InstalledCount >= 0);
            if (ultimiInstallati != null) MettiDalDiario(stato, "programmi.installati", ultimiInstallati.InstalledCount);

            // Distinct new program names from the last 14 days, or -1 if no entry in that window
            // measured the installed count.
            int nuovi = ProgrammiNuoviRecenti(diario, ultima);
            if (nuovi >= 0) MettiDalDiario(stato, "programmi.nuovi", nuovi);

            // Past values are written before live readings, and the live ones go last so they win
            // on any shared key.
            MettiIlPassato(stato, diario, salute, ultima);
            MettiLeMisureDiAdesso(stato, dati.Misure);
            return stato;
        }

        /// <summary>Un numero che viene dal DIARIO — il computer ci ha guardato davvero.</summary>
        private static void MettiDalDiario(StatoPc stato, string chiave, double valore,
                                           string testo = "", string tendenza = "",
                                           double variazioneMese = 0)
            => stato.Metti(chiave, valore, testo, tendenza, variazioneMese, FontiSegnale.Diario);

        /// <summary>
        /// Un numero che viene DA UN SENSORE letto adesso: è di questo momento.
        /// </summary>
        private static void MettiDalSensore(StatoPc stato, string chiave, double valore,
                                            string testo = "", string tendenza = "",
                                            double variazioneMese = 0)
            => stato.Metti(chiave, valore, testo, tendenza, variazioneMese, FontiSegnale.Sensore);

        /// <summary>
        /// Lo stesso dato su trenta giorni fa: la stessa mediana, con una finestra di cinque
        /// giorni. Se sotto non c'è storico lo si nomina, non lo si inventa.
        /// </summary>
        private static void MettiIlPassato(StatoPc stato, List<DiarioPoint> diario, List<HealthPoint> salute, DateTime? ultima)
        {
            // Becomes true once any "-prima" key is written; only then is confronto.giorni stored,
            // so that key implies at least one past value exists.
            bool cePassato = false;

            // The percentage is computed per entry and then the median taken, not the median of
            // free and total separately.
            double percPrima = Mediana(diario, ultima, GiorniDelConfronto, p =>
                (p.FreeGb >= 0 && p.TotalGb > 0) ? p.FreeGb / p.TotalGb * 100.0 : double.NaN);
            if (!double.IsNaN(percPrima)) { MettiDalDiario(stato, "spazio.percento-libero-prima", percPrima); cePassato = true; }

            // Each past median needs at least two measured entries dated 25 to 35 days before the
            // anchor date.
            double avvioPrima = Mediana(diario, ultima, GiorniDelConfronto, p => p.StartupCount >= 0 ? p.StartupCount : double.NaN);
            if (!double.IsNaN(avvioPrima)) { MettiDalDiario(stato, "avvio.programmi-prima", avvioPrima); cePassato = true; }

            double tempPrima = Mediana(diario, ultima, GiorniDelConfronto, p => p.CpuTemp > 0 ? p.CpuTemp : double.NaN);
            if (!double.IsNaN(tempPrima)) { MettiDalDiario(stato, "temperatura.cpu-prima", tempPrima); cePassato = true; }

            double errPrima = Mediana(diario, ultima, GiorniDelConfronto, p => p.Errors7d >= 0 ? p.Errors7d : double.NaN);
            if (!double.IsNaN(errPrima)) { MettiDalDiario(stato, "errori.settimana-prima", errPrima); cePassato = true; }

            double battPrima = Mediana(diario, ultima, GiorniDelConfronto, p => p.BatteryHealthPercent >= 0 ? p.BatteryHealthPercent : double.NaN);
            if (!double.IsNaN(battPrima)) { MettiDalDiario(stato, "batteria.salute-prima", battPrima); cePassato = true; }

            double progPrima = Mediana(diario, ultima, GiorniDelConfronto, p => p.InstalledCount >= 0 ? p.InstalledCount : double.NaN);
            if (!double.IsNaN(progPrima)) { MettiDalDiario(stato, "programmi.installati-prima", progPrima); cePassato = true; }

            // Health uses its own last date as anchor, independent of the history anchor.
            double salutePrima = MedianaSalute(salute, UltimaDataSalute(salute), GiorniDelConfronto);
            if (!double.IsNaN(salutePrima)) { MettiDalDiario(stato, "salute.punteggio-prima", salutePrima); cePassato = true; }

            if (cePassato) MettiDalDiario(stato, "confronto.giorni", GiorniDelConfronto);
        }

        /// <summary>
        /// Le misure lette adesso dai sensori, non nel diario. Se una manca, manca e basta.
        /// </summary>
        private static void MettiLeMisureDiAdesso(StatoPc stato, MisureAdesso m)
        {
            // A null reading set adds nothing. Each field has its own "missing" rule: mostly
            // negative, but zero or below for temperature, fan, watts, minutes and disk rate.
            if (m == null) return;

            if (m.CpuTopPercento >= 0 && m.CpuTopNome.Length > 0)
            {
                MettiDalSensore(stato, "consumi.cpu-top", m.CpuTopPercento,
                    Loc.T("{0} al {1}% del processore", "{0} at {1}% of the processor", m.CpuTopNome, Arrotonda(m.CpuTopPercento)));
                // This key carries the same percentage as its value, with the bare process name as
                // its text.
                MettiDalSensore(stato, "consumi.cpu-top-nome", m.CpuTopPercento, m.CpuTopNome);
            }
            if (m.RamTopMb >= 0 && m.RamTopNome.Length > 0)
            {
                // Il nome da solo non dice niente: il dizionario dei nomi noti dice cosa fa.
                string a = "";
                // If the known-names lookup throws or finds nothing, the text is just the name and
                // the memory, e.g. "name, 1.5 GB".
                try { a = BraleTra.Cervello.Momento.NomiNoti.CosaFa(m.RamTopNome); } catch { }
                MettiDalSensore(stato, "consumi.ram-top", m.RamTopMb,
                    m.RamTopNome + (a.Length > 0 ? " (" + a + ")" : "") + ", " + Memoria(m.RamTopMb));
            }
            // Value is the used share of RAM, total minus free over total, times 100; it replaces
            // the history ram.percento.
            if (m.RamLiberaGb >= 0 && m.RamTotaleGb > 0)
                MettiDalSensore(stato, "ram.percento",
                    (m.RamTotaleGb - m.RamLiberaGb) / m.RamTotaleGb * 100.0,
                    Loc.T("{0} liberi su {1}", "{0} free of {1}",
                        TestiVitali.Gb(m.RamLiberaGb, null), TestiVitali.Gb(m.RamTotaleGb, null)));
            if (m.RamTotaleGb > 0)
                MettiDalSensore(stato, "ram.totale-gb", m.RamTotaleGb);

            // The value stays in KB; only the text converts to MB per second by dividing by 1024.
            if (m.DiscoTopKb > 0 && m.DiscoTopNome.Length > 0)
                MettiDalSensore(stato, "consumi.disco-top", m.DiscoTopKb,
                    Loc.T("{0}, {1} MB al secondo sul disco", "{0}, {1} MB per second on the drive", m.DiscoTopNome, Arrotonda(m.DiscoTopKb / 1024.0)));

            // The culprit suffix is appended only when a name for it is present.
            if (m.TemperaturaCpu > 0)
                MettiDalSensore(stato, "temperatura.cpu", m.TemperaturaCpu,
                    Loc.T("processore a {0} gradi", "processor at {0} degrees", Arrotonda(m.TemperaturaCpu)) +
                    (m.TemperaturaColpevole.Length > 0 ? Loc.T(", per via di {0}", ", because of {0}", m.TemperaturaColpevole) : ""));
            if (m.VentolaGiri > 0)
                MettiDalSensore(stato, "temperatura.ventola", m.VentolaGiri);

            // A battery seen now marks a laptop; absence never clears an earlier true.
            if (m.BatteriaPresente) stato.Portatile = true;
            if (m.BatteriaSalute >= 0)
                MettiDalSensore(stato, "batteria.salute", m.BatteriaSalute,
                    Loc.T("batteria al {0}% della capacità originale", "battery at {0}% of its original capacity", Arrotonda(m.BatteriaSalute)));
            if (m.BatteriaWatt > 0) MettiDalSensore(stato, "batteria.watt", m.BatteriaWatt);
            if (m.BatteriaMinuti > 0) MettiDalSensore(stato, "batteria.minuti", m.BatteriaMinuti);

            // Written after the history space keys, so these live numbers replace them.
            if (m.SpazioGbLiberi >= 0 && m.SpazioGbTotali > 0)
            {
                MettiDalSensore(stato, "spazio.gb-liberi", m.SpazioGbLiberi);
                MettiDalSensore(stato, "spazio.gb-totali", m.SpazioGbTotali);
                MettiDalSensore(stato, "spazio.percento-libero", m.SpazioGbLiberi / m.SpazioGbTotali * 100.0);
            }
            if (m.CartellaPiuPesanteGb >= 0 && m.CartellaPiuPesante.Length > 0)
                MettiDalSensore(stato, "spazio.cartella-top", m.CartellaPiuPesanteGb,
                    m.CartellaPiuPesante + ", " + Arrotonda(m.CartellaPiuPesanteGb) + " GB");

            // PrimoSegnale becomes the text, with the count as the value.
            if (m.SegnaliSospetti >= 0)
                MettiDalSensore(stato, "sospetti.segnali", m.SegnaliSospetti, m.PrimoSegnale);
            if (m.SitiConNotifiche >= 0)
                MettiDalSensore(stato, "sospetti.notifiche", m.SitiConNotifiche);
            if (m.AvvioSenzaFirma >= 0)
                MettiDalSensore(stato, "sospetti.avvio-senza-firma", m.AvvioSenzaFirma);
            // Stored whenever a name is present, independent of the count check just above.
            if (m.AvvioSospettoNome.Length > 0)
                // Il valore è il numero di programmi senza firma che partono all'avvio.
                MettiDalSensore(stato, "sospetti.avvio-nome", m.AvvioSenzaFirma, m.AvvioSospettoNome);

            if (m.AccensioneChi.Length > 0 && m.AccensioneChiSecondi > 0)
            {
                // Il singolare solo quando il numero arrotondato è proprio uno.
                double d = Math.Round(m.AccensioneChiSecondi, 1);
                // The singular test uses the value rounded to one decimal, matching Arrotonda
                // below 10. Example: 1.04 rounds to 1.0 and takes the singular phrase; 1.06 rounds
                // to 1.1 and takes the plural one. The stored value stays unrounded.
                MettiDalSensore(stato, "avvio.ritardo-secondi", m.AccensioneChiSecondi,
                    d == 1
                        ? Loc.T("{0} ti costa 1 secondo a ogni accensione", "{0} costs you 1 second every time the PC starts", m.AccensioneChi)
                        : Loc.T("{0} ti costa {1} secondi a ogni accensione", "{0} costs you {1} seconds every time the PC starts", m.AccensioneChi, Arrotonda(m.AccensioneChiSecondi)));
                // When this flag is set, the delay is still reported but no name is stored under
                // avvio.ritardo-nome.
                if (!m.AccensioneChiNonSiTocca)
                    MettiDalSensore(stato, "avvio.ritardo-nome", m.AccensioneChiSecondi, m.AccensioneChi);
            }

            // Il verdetto sulla lentezza: gravità, colpevole, e la cura con la sua etichetta.
            if (m.LentezzaLetta)
            {
                // The verdict key is stored whenever the slowness reading exists, with severity as
                // value and the summary as text.
                MettiDalSensore(stato, "lentezza.verdetto", m.LentezzaGravita, m.LentezzaRiassunto);
                if (m.LentezzaColpevole.Length > 0 && m.LentezzaSecondi > 0)
                {
                    // Certainty is encoded as 1 or 0 in the value; culprit, seconds and days are
                    // stored only together.
                    MettiDalSensore(stato, "lentezza.colpevole-nome", m.LentezzaCerto ? 1 : 0, m.LentezzaColpevole);
                    MettiDalSensore(stato, "lentezza.secondi", m.LentezzaSecondi, m.LentezzaTipo);
                    MettiDalSensore(stato, "lentezza.giorni", m.LentezzaGiorni);
                }
                // The cure text goes in Testo and its label in the Tendenza slot, with a fixed
                // value of 1.
                if (m.LentezzaCura.Length > 0)
                    MettiDalSensore(stato, "lentezza.cura", 1, m.LentezzaCura, m.LentezzaEtichettaCura);
            }

            // Le periferiche guaste e i servizi che non stanno girando: il fatto in sé,
            // non la differenza dal passato.
            if (m.PerifericheGuaste >= 0)
                MettiDalSensore(stato, "periferiche.guaste", m.PerifericheGuaste,
                    m.PerifericaGuasta.Length > 0
                        ? m.PerifericaGuasta + (m.PerifericaCategoria.Length > 0 ? " (" + PerifericheService.CategoriaNellaLingua(m.PerifericaCategoria).ToLowerInvariant() + ")" : "")
                        : "");
            if (m.ServiziNonInEsecuzione >= 0)
            {
                var nomi = new List<string>();
                var chiavi = new List<string>();
                // A null list counts as empty; entries with an empty key are skipped, and a
                // missing display name falls back to the key.
                foreach (var s in m.Servizi ?? new List<ServizioFermo>())
                {
                    if (s == null || s.Chiave.Length == 0) continue;
                    nomi.Add(s.Nome.Length > 0 ? s.Nome : s.Chiave);
                    chiavi.Add(s.Chiave);
                }
                // The value is the reported count, which can differ from how many names were
                // listed. The keys key holds the list count and joins keys with a bare comma.
                MettiDalSensore(stato, "servizi.fermi", m.ServiziNonInEsecuzione, string.Join(", ", nomi));
                if (chiavi.Count > 0)
                    MettiDalSensore(stato, "servizi.fermi-chiavi", chiavi.Count, string.Join(",", chiavi));
            }
            // Windows non attivo: lo stato e la sua spiegazione.
            if (m.WindowsAttivo >= 0)
                MettiDalSensore(stato, "windows.attivo", m.WindowsAttivo, m.AttivazioneSpiegazione, "");

            // Il registro dei crash di Windows: il numero totale e il programma che si ripete.
            if (m.CrashTotali >= 0)
                MettiDalSensore(stato, "crash.totali", m.CrashTotali);
            // The day suffix is added only when CrashGiorni is positive.
            if (m.CrashProgrammaEpisodi >= 0 && m.CrashProgramma.Length > 0)
                MettiDalSensore(stato, "crash.programma-top", m.CrashProgrammaEpisodi,
                    m.CrashProgramma + ", " + Loc.N(m.CrashProgrammaEpisodi, "{0} volta", "{0} volte", "once", "{0} times") +
                    (m.CrashGiorni > 0 ? Loc.N(m.CrashGiorni, " nell'ultimo giorno", " negli ultimi {0} giorni", " in the last day", " in the last {0} days") : ""));
        }

        /// <summary>
        /// Below 10 keeps one decimal, otherwise whole numbers, formatted with the shared number
        /// culture. Example: 7.46 gives 7.5 and 42.6 gives 43.
        /// </summary>
        private static string Arrotonda(double v) =>
            Math.Round(v, v < 10 ? 1 : 0).ToString(Loc.CulturaDeiNumeri);

        /// <summary>
        /// From 1024 MB up it switches to GB with one decimal: 1536 gives 1.5 GB, 512.4 gives 512
        /// MB.
        /// </summary>
        private static string Memoria(double mb)
            => mb >= 1024 ? (Math.Round(mb / 1024.0, 1)).ToString(Loc.CulturaDeiNumeri) + " GB"
                          : Math.Round(mb) + " MB";

        /// <summary>
        /// Keeps order and drops only null or blank-date entries; dates that fail to parse stay and
        /// are skipped later by TryParse.
        /// </summary>
        private static List<DiarioPoint> Puliti(List<DiarioPoint> diario)
        {
            var r = new List<DiarioPoint>();
            if (diario == null) return r;
            foreach (var p in diario)
                if (p != null && !string.IsNullOrWhiteSpace(p.Date)) r.Add(p);
            return r;
        }

        private static List<HealthPoint> PulitiSalute(List<HealthPoint> salute)
        {
            var r = new List<HealthPoint>();
            if (salute == null) return r;
            foreach (var p in salute)
                if (p != null && !string.IsNullOrWhiteSpace(p.Date)) r.Add(p);
            return r;
        }

        /// <summary>L'ultima data alla quale il PC ci ha guardato davvero.</summary>
        private static DateTime? UltimaData(List<DiarioPoint> diario)
        {
            // Scans from the end, so the result is the last parseable entry by position, assuming
            // the list runs oldest to newest; the time of day is dropped.
            for (int i = diario.Count - 1; i >= 0; i--)
                if (DateTime.TryParse(diario[i].Date, out var d)) return d.Date;
            return null;
        }

        private static DateTime? UltimaDataSalute(List<HealthPoint> salute)
        {
            for (int i = salute.Count - 1; i >= 0; i--)
                if (DateTime.TryParse(salute[i].Date, out var d)) return d.Date;
            return null;
        }

        /// <summary>L'ultima fotografia in cui quel dato era davvero stato misurato.</summary>
        private static DiarioPoint UltimoCon(List<DiarioPoint> diario, Func<DiarioPoint, bool> valido)
        {
            // The predicate checks one field's sentinel, so different metrics may come from
            // different snapshots.
            for (int i = diario.Count - 1; i >= 0; i--)
                if (valido(diario[i])) return diario[i];
            return null;
        }

        /// <summary>La differenza fra la mediana di adesso e quella di trenta giorni fa.</summary>
        private static double Variazione(List<DiarioPoint> diario, DateTime? ultima, Func<DiarioPoint, double> valore)
        {
            // Current window needs one value, past window two; see Mediana.
            double adesso = Mediana(diario, ultima, 0, valore);
            double prima  = Mediana(diario, ultima, GiorniDelConfronto, valore);
            if (double.IsNaN(adesso) || double.IsNaN(prima)) return 0;
            return adesso - prima;
        }

        /// <summary>
        /// Medians the values of entries within FinestraGiorni of the anchor minus giorniIndietro.
        /// Values returned as NaN are ignored. It returns NaN without an anchor or with too few
        /// values.
        /// </summary>
        private static double Mediana(List<DiarioPoint> diario, DateTime? ultima, int giorniIndietro, Func<DiarioPoint, double> valore)
        {
            if (ultima == null) return double.NaN;
            var riferimento = ultima.Value.AddDays(-giorniIndietro);
            var valori = new List<double>();
            foreach (var p in diario)
            {
                if (!DateTime.TryParse(p.Date, out var d)) continue;
                // Example: with the anchor at day D and 30 days back, entries from D-35 to D-25
                // count.
                if (Math.Abs((d.Date - riferimento).TotalDays) > FinestraGiorni) continue;
                double v = valore(p);
                if (!double.IsNaN(v)) valori.Add(v);
            }
            int minimo = giorniIndietro == 0 ? 1 : MisureMinimePerLato;
            if (valori.Count < minimo) return double.NaN;
            valori.Sort();
            int mid = valori.Count / 2;
            // Even counts average the middle pair: 3, 9, 5, 7 sorts to 3, 5, 7, 9 and gives
            // (5+7)/2 = 6.
            return valori.Count % 2 == 0 ? (valori[mid - 1] + valori[mid]) / 2.0 : valori[mid];
        }

        /// <summary>
        /// Same window as Mediana, but every score counts and two values are always required.
        /// </summary>
        private static double MedianaSalute(List<HealthPoint> salute, DateTime? ultima, int giorniIndietro)
        {
            if (ultima == null) return double.NaN;
            var riferimento = ultima.Value.AddDays(-giorniIndietro);
            var valori = new List<double>();
            foreach (var p in salute)
            {
                if (!DateTime.TryParse(p.Date, out var d)) continue;
                if (Math.Abs((d.Date - riferimento).TotalDays) > FinestraGiorni) continue;
                valori.Add(p.Score);
            }
            if (valori.Count < MisureMinimePerLato) return double.NaN;
            valori.Sort();
            int mid = valori.Count / 2;
            return valori.Count % 2 == 0 ? (valori[mid - 1] + valori[mid]) / 2.0 : valori[mid];
        }

        private static int ProgrammiNuoviRecenti(List<DiarioPoint> diario, DateTime? ultima)
        {
            if (ultima == null) return -1;
            var nomi = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool misurato = false;
            foreach (var p in diario)
            {
                if (!DateTime.TryParse(p.Date, out var d)) continue;
                // Keeps entries up to 14 days before the anchor; an entry dated after it has a
                // negative difference and is kept too.
                if ((ultima.Value - d.Date).TotalDays > 14) continue;
                if (p.InstalledCount >= 0) misurato = true;
                if (p.NewPrograms != null)
                    foreach (var n in p.NewPrograms)
                        if (!string.IsNullOrWhiteSpace(n)) nomi.Add(n.Trim());
            }
            // Names found without any measured installed count in the window still give -1.
            return misurato ? nomi.Count : -1;
        }
    }
}
