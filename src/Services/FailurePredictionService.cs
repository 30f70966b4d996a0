/*
 * Reads the drives' SMART data, adds the readings to a day-by-day history and turns both into
 * failure predictions, each with a confidence, a severity and a suggested action.
 * AnalizzaConDischi reads the drives, records them and loads the history. It then passes
 * everything to Valuta, which has no hardware or file access. Valuta merges today's readings into
 * the history, checks each drive in AnalizzaDisco and ends with Concludi. Concludi puts critical
 * items first and adds a line saying how many days of history back the verdict. Trend and
 * ConfermataInDueGiorni are the shared steps that raise confidence on a rising counter and
 * downgrade an unconfirmed critical verdict.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    // Analizza i dischi di questa sessione e il loro storico, e produce le previsioni di guasto.
    public sealed class FailurePredictionService
    {
        /// <summary>
        /// Source of the drive readings; called once in each AnalizzaConDischi run.
        /// </summary>
        private readonly SmartReadService _smart;
        /// <summary>
        /// History store: it receives this session's readings and returns the saved points used for
        /// trends and confirmation.
        /// </summary>
        private readonly SmartHistoryService _storico;

        /// <summary>
        /// Both services are used only by AnalizzaConDischi; the static analysis methods work
        /// without an instance.
        /// </summary>
        public FailurePredictionService(SmartReadService smart, SmartHistoryService storico)
        {
            _smart = smart;
            _storico = storico;
        }

        /// <summary>
        /// Same analysis as AnalizzaConDischi, discarding the drive list.
        /// </summary>
        public PrevisioneReport Analizza() => AnalizzaConDischi().report;

        // Da usare nella sessione automatica, che ha già letto i dischi per i propri controlli: così non si rifanno le stesse interrogazioni, e il report arriva con l'elenco dei dischi.
        public (PrevisioneReport report, List<SmartDisk> dischi) AnalizzaConDischi()
        {
            // Read goes before Record, and Record before Load, so the loaded history already
            // contains today's readings.
            var dischi = _smart.Read();
            // If recording fails to reach disk, Valuta still merges today's points back in, so the
            // result does not depend on the save.
            _storico.Record(dischi);
            // The report produced here is already sorted and concluded by Valuta.
            var r = Valuta(dischi, _storico.Load());
            // Runs Concludi a second time on the concluded report; the stable ordering keeps the
            // same order and StatoDati is rebuilt from the same fields.
            Concludi(r);
            return (r, dischi);
        }

        // Parte pura, senza interrogazioni hardware né file: gli stessi dati, gli stessi risultati.
        public static PrevisioneReport Valuta(List<SmartDisk> dischi, List<SmartPoint> storico)
        {
            // Starts empty; AnalizzaDisco appends to its Previsioni list and Concludi sorts it at
            // the end.
            var r = new PrevisioneReport();
            // A null drive list behaves as no drives: every count is zero and StatoDati explains
            // the lack of data.
            dischi = dischi ?? new List<SmartDisk>();
            // Le misure di questa sessione entrano nei calcoli anche se registrarle su file non dovesse riuscire (disco pieno, cartella non scrivibile);
            // se invece era appena registrata, la misura di oggi sostituisce quella e non si conta due volte.
            storico = SmartHistoryService.Merge(storico,
                SmartHistoryService.PuntiDiOggi(dischi, DateTime.Now.ToString("yyyy-MM-dd")), 180);
            // Counts null entries in the list too, whereas the loop below and ElencoDischi skip
            // them.
            r.DischiTotali = dischi.Count;
            // Only drives with readable attributes count here; a drive that only answers the
            // pre-failure check does not, and StatoDati relies on this number.
            r.DischiConSmart = dischi.Count(d => d != null && d.HasAttributes);
            // Builds the per-drive rows from the same list, independent of the predictions.
            r.Dischi = ElencoDischi(dischi);
            // Più punteggi sullo stesso giorno contano come un giorno solo.
            r.GiorniStorico = storico.Count == 0 ? 0
                : storico.Select(p => p.Date).Distinct(StringComparer.Ordinal).Count();

            // Each drive sees the whole merged history; AnalizzaDisco filters it by instance name.
            foreach (var d in dischi)
            {
                // Null entries produce no predictions but still count toward DischiTotali.
                if (d == null) continue;
                // Every finding becomes its own entry, so one drive can contribute several
                // predictions.
                AnalizzaDisco(d, storico, r.Previsioni);
            }
            // Sorting must come after every drive has been analysed, since the order spans all
            // drives.
            Concludi(r);
            return r;
        }

        // Da cosa risulta che ciascun disco è sorvegliato, con il testo che lo spiega.
        public static List<RigaDisco> ElencoDischi(List<SmartDisk> dischi)
        {
            // Builds one row per non-null drive, in input order, whether or not the drive has
            // findings.
            var righe = new List<RigaDisco>();
            foreach (var d in dischi ?? new List<SmartDisk>())
            {
                if (d == null) continue;
                // "ok" when the drive exposes counters or at least answers the pre-failure check;
                // "nd" otherwise.
                var stato = (d.HasAttributes || d.SmartDisponibile) ? "ok" : "nd";
                // Text is chosen by priority: counters via NVMe, then via Windows reliability
                // counters, then generic counters; then the pre-failure check only; then nothing
                // available.
                var testo = d.HasAttributes
                    ? d.Nvme != null ? Loc.T("Registro di salute NVMe leggibile: sorvegliato ogni giorno.", "NVMe health log readable: watched every day.")
                        : d.DaContatoreDiWindows ? Loc.T("Contatori di affidabilità di Windows leggibili: sorvegliati ogni giorno.", "Windows reliability counters readable: watched every day.")
                        : Loc.T("Contatori leggibili: sorvegliati ogni giorno.", "Counters readable: watched every day.")
                    : d.SmartDisponibile ? Loc.T("Risponde al controllo di pre-guasto, ma non espone i contatori nel dettaglio.", "It answers the failure-prediction check, but does not expose detailed counters.")
                    : Loc.T("SMART non disponibile: questo disco non espone i contatori di dettaglio, quindi un guasto non si può prevedere. Lo stato generale lo legge Windows, ed è quello che conta nello Stato del computer.", "SMART not available: this drive does not expose its detailed counters, so a failure cannot be predicted. Windows still reads its general condition, and that's what counts in Computer status.");
                // SmartDisponibile in the row is true for any "ok" drive, including those seen
                // only through counters.
                righe.Add(new RigaDisco
                {
                    Nome = d.Label,
                    Collegamento = d.Collegamento ?? "",
                    SmartDisponibile = stato == "ok",
                    Stato = stato,
                    StatoText = testo
                });
            }
            // An empty or null input gives an empty list.
            return righe;
        }

        private static void Concludi(PrevisioneReport report)
        {
            // Order: "critical", then "warning", then any other severity; within the same
            // severity, higher confidence first. OrderBy keeps the input order for full ties.
            report.Previsioni = report.Previsioni
                .OrderBy(p => p.Severita == "critical" ? 0 : p.Severita == "warning" ? 1 : 2)
                .ThenByDescending(p => p.Confidenza)
                .ToList();
            // Computed after sorting so it reads the final prediction list.
            report.StatoDati = StatoDati(report);
        }

        private static void AnalizzaDisco(SmartDisk d, List<SmartPoint> storico, List<Previsione> fuori)
        {
            // Every prediction of this drive uses its label as the component.
            string nome = d.Label;

            // 1) Il verdetto del disco stesso: è già una sentenza, non serve trend.
            if (d.PredictFailure)
                fuori.Add(new Previsione
                {
                    Componente = nome,
                    Titolo = Loc.T("Il disco segnala un guasto imminente", "The drive reports an imminent failure"),
                    Evidenza = d.Nvme != null
                        ? Loc.T("Il controller dell'unità NVMe ha alzato l'avviso critico (codice {0}): riserva esaurita, affidabilità degradata o memoria passata in sola lettura.", "The NVMe drive controller raised its critical warning (code {0}): spare exhausted, reliability degraded or memory switched to read-only.", d.Nvme.AvvisoCritico)
                        : Loc.T("Il disco stesso ha alzato l'avviso SMART di pre-guasto (PredictFailure).", "The drive itself raised the SMART pre-failure warning (PredictFailure)."),
                    Confidenza = 90,
                    Severita = "critical",
                    Azione = Loc.T("Conviene copiare subito i dati importanti su un altro supporto, e programmare la sostituzione del disco.", "The important data should be copied to another device right away, and the drive replacement planned.")
                });

            // I segnali precoci del sistema di valutazione comune.
            foreach (var s in SegnaliPrecociDisco.DelDisco(d, storico, OggiDelloStorico()))
                fuori.Add(new Previsione { Componente = nome, Attributo = s.Attributo,
                    Titolo = s.Titolo, Evidenza = s.Evidenza, Confidenza = s.Confidenza, Severita = s.Severita, Azione = s.Azione });

            // Drives without counters stop here; they can still have produced the pre-failure
            // verdict and the early signals above.
            if (!d.HasAttributes) return;

            // Storico di questo disco.
            var storicoDisco = storico.Where(p => string.Equals(p.Disk, d.InstanceName, StringComparison.OrdinalIgnoreCase)).ToList();

            // 2) Settori in attesa di riallocazione (197): sono già illeggibili, in attesa che il disco li sposti altrove.
            if (d.Raw(197) is { } pending && pending > 0)
            {
                // Trend returns 15 points and a note only when the current count is above the
                // history's reference value.
                var (trendPts, nota) = Trend(storicoDisco, p => p.Pending, pending);
                // Confidence: 65 for 1 to 5 pending sectors, 80 above 5, plus 15 if rising,
                // clamped to 5–95. Example: 3 pending and rising gives 80; 10 pending and rising
                // gives 95.
                fuori.Add(new Previsione
                {
                    Componente = nome, Attributo = 197,
                    Titolo = Loc.T("Settori instabili sul disco", "Unstable sectors on the drive"),
                    Evidenza = Loc.T("SMART attributo 197 (settori instabili in attesa): {0}{1}.", "SMART attribute 197 (current pending sectors): {0}{1}.", pending, nota),
                    Confidenza = Limita((pending > 5 ? 80 : 65) + trendPts),
                    Severita = ConfermataInDueGiorni(GiudizioContatori.Stato(197, pending, trendPts > 0), storicoDisco, p => p.Pending, OggiDelloStorico()),
                    Azione = Loc.T("Conviene copiare i dati nei prossimi giorni e tenere d'occhio il valore: se sale, il disco va sostituito.", "The data should be copied in the next few days and this value watched: if it rises, the drive needs replacing.")
                });
            }

            // 3) Settori riallocati (5): il disco ne tiene ancora di scorta ma il danno è fatto.
            if (d.Raw(5) is { } reallocated && reallocated > 0)
            {
                // Same trend rule as for pending sectors, on the reallocated count.
                var (trendPts, nota) = Trend(storicoDisco, p => p.Reallocated, reallocated);
                // Base confidence by count: 40 for 1–4, 55 for 5–20, 75 above 20. Example: 12
                // rising gives 55 + 15 = 70.
                int baseConf = reallocated > 20 ? 75 : reallocated >= 5 ? 55 : 40;
                // The suggested action depends only on whether the count is rising, not on its
                // size.
                fuori.Add(new Previsione
                {
                    Componente = nome, Attributo = 5,
                    Titolo = Loc.T("Settori riallocati sul disco", "Reallocated sectors on the drive"),
                    Evidenza = Loc.T("SMART attributo 5 (settori riallocati): {0}{1}.", "SMART attribute 5 (reallocated sectors): {0}{1}.", reallocated, nota),
                    Confidenza = Limita(baseConf + trendPts),
                    Severita = ConfermataInDueGiorni(GiudizioContatori.Stato(5, reallocated, trendPts > 0), storicoDisco, p => p.Reallocated, OggiDelloStorico()),
                    Azione = trendPts > 0
                        ? Loc.T("Il numero sta crescendo: conviene programmare la sostituzione del disco e copiare subito i dati.", "The count is growing: the drive replacement should be planned and the data copied right away.")
                        : Loc.T("Programma un backup nei prossimi 30 giorni e ricontrolla il valore ogni tanto.", "Plan a backup within the next 30 days and check this value again from time to time.")
                });
            }

            // 4) Errori non correggibili segnalati (187).
            if (d.Raw(187) is { } uncorr && uncorr > 0)
            {
                // The trend note only appears in the SMART text; the NVMe and Windows texts show
                // the count alone.
                var (trendPts, nota) = Trend(storicoDisco, p => p.Uncorrectable, uncorr);
                // Confidence is 60, or 75 when rising. Plural forms need an int, so the count is
                // capped at int.MaxValue.
                fuori.Add(new Previsione
                {
                    Componente = nome, Attributo = 187,
                    Titolo = Loc.T("Errori di lettura non correggibili", "Uncorrectable read errors"),
                    Evidenza = d.Nvme != null
                        ? Loc.N((int)Math.Min(uncorr, int.MaxValue), "Registro di salute NVMe: 1 errore di integrità dei dati (dati che l'unità non è riuscita a rileggere).", "Registro di salute NVMe: {0} errori di integrità dei dati (dati che l'unità non è riuscita a rileggere).", "NVMe health log: 1 data integrity error (data the drive could not read back).", "NVMe health log: {0} data integrity errors (data the drive could not read back).")
                        : d.DaContatoreDiWindows
                            ? Loc.N((int)Math.Min(uncorr, int.MaxValue), "Contatore di affidabilità di Windows: 1 errore non correggibile in lettura e scrittura.", "Contatore di affidabilità di Windows: {0} errori non correggibili in lettura e scrittura.", "Windows reliability counter: 1 uncorrectable read and write error.", "Windows reliability counter: {0} uncorrectable read and write errors.")
                            : Loc.T("SMART attributo 187 (errori non correggibili segnalati): {0}{1}.", "SMART attribute 187 (reported uncorrectable errors): {0}{1}.", uncorr, nota),
                    Confidenza = Limita(60 + trendPts),
                    Severita = ConfermataInDueGiorni(GiudizioContatori.Stato(187, uncorr, trendPts > 0), storicoDisco, p => p.Uncorrectable, OggiDelloStorico()),
                    Azione = Loc.T("Verifica che i backup siano aggiornati: alcuni dati potrebbero non essere più rileggibili.", "Make sure your backups are up to date: some data may no longer be readable.")
                });
            }

            // 5) Settori non correggibili rilevati in verifica offline (198).
            if (d.Raw(198) is { } offline && offline > 0)
            {
                // The note is dropped here; the trend still raises confidence and feeds the fixed
                // judgement.
                var (trendPts, _) = Trend(storicoDisco, p => p.Offline, offline);
                // Confidence is 65, or 80 when rising, and the text reports the count only.
                fuori.Add(new Previsione
                {
                    Componente = nome, Attributo = 198,
                    Titolo = Loc.T("Settori non leggibili rilevati", "Unreadable sectors detected"),
                    Evidenza = Loc.T("SMART attributo 198 (settori non leggibili in verifica offline): {0}.", "SMART attribute 198 (offline uncorrectable sectors): {0}.", offline),
                    Confidenza = Limita(65 + trendPts),
                    Severita = ConfermataInDueGiorni(GiudizioContatori.Stato(198, offline, trendPts > 0), storicoDisco, p => p.Offline, OggiDelloStorico()),
                    Azione = Loc.T("Conviene copiare i dati e valutare la sostituzione se il valore aumenta.", "The data should be copied, and the drive replacement considered if this value increases.")
                });
            }

            // 6) CRC e transfer error: NON sono un guasto del disco, sono il cavo o la connessione.
            if (d.Raw(199) is { } crc && crc > 0)
            {
                // Il voto lo decide il giudizio fisso, secondo che il contatore sia in aumento o fermo.
                var (trendPts, nota) = Trend(storicoDisco, p => p.Crc, crc);
                // The fixed judgement sees whether the counter is rising, so a stable nonzero
                // count can come back as "ok".
                string stato = GiudizioContatori.Stato(199, crc, trendPts > 0);
                // Only a non-"ok" judgement is reported. Its severity is used as is, without the
                // two-day confirmation applied to the other counters.
                if (stato != "ok")
                {
                    // Confidence stays at 50 whatever the trend, since the cause is the link
                    // rather than the drive.
                    fuori.Add(new Previsione
                    {
                        Componente = nome, Attributo = 199,
                        Titolo = Loc.T("Errori di trasferimento in aumento", "Transfer errors increasing"),
                        Evidenza = Loc.T("SMART attributo 199 (errori di trasferimento): {0}{1}.", "SMART attribute 199 (transfer errors): {0}{1}.", crc, nota),
                        Confidenza = 50,
                        Severita = stato,
                        Azione = Loc.T("Parla del collegamento, non del disco: controlla o sostituisci il cavo dati (o la porta) prima di pensare a un guasto.", "It is about the connection, not the drive: check or replace the data cable (or the port) before assuming a failure.")
                    });
                }
            }

            // 7) Qualunque attributo SMART sotto la soglia del produttore: è lui stesso a considerarlo critico.
            // L'id 190/194 è la fonte stessa della temperatura: là scatta il calibro di temperatura, non questo (altrimenti lo stesso segnale comparirebbe due volte).
            foreach (var a in d.Attributes.Values.Where(a => a.Threshold > 0 && a.Current > 0 && a.Current <= a.Threshold
                                                             && !EAttributoDiTemperatura(a.Id)))
            {
                // Each attribute at or below its threshold gives its own critical entry, with no
                // Attributo set. Example: value 10 with threshold 10 qualifies. Zero values and
                // zero thresholds are skipped.
                fuori.Add(new Previsione
                {
                    Componente = nome,
                    Titolo = Loc.T("Attributo SMART sotto la soglia di sicurezza", "SMART attribute below the safety threshold"),
                    Evidenza = Loc.T("“{0}” (attributo {1}): valore {2}, soglia del produttore {3}.", "“{0}” (attribute {1}): value {2}, manufacturer threshold {3}.", a.Name, a.Id, a.Current, a.Threshold),
                    Confidenza = 80,
                    Severita = "critical",
                    Azione = Loc.T("È il produttore stesso a considerare critico questo valore: copia i dati e sostituisci il disco.", "The manufacturer itself considers this value critical: copy your data and replace the drive.")
                });
            }

            // 8) Vita residua dell'SSD, se esposta.
            var (vita, vitaId) = d.VitaResidua();
            // Nothing is reported when the drive exposes no remaining-life figure or the life
            // judgement is "ok".
            if (vita.HasValue && GiudizioContatori.StatoVita(vita.Value) != "ok")
            {
                // The used percentage comes from the NVMe log when present; for Windows counters
                // it is 100 minus the remaining value. Example: 8% remaining shows 92% used.
                fuori.Add(new Previsione
                {
                    Componente = nome, Attributo = vitaId,
                    Titolo = Loc.T("Memoria dell'SSD verso fine vita", "SSD memory nearing end of life"),
                    Evidenza = d.Nvme != null || d.DaContatoreDiWindows
                        ? Loc.T("Vita consumata dichiarata dall'unità: {0}%, cioè circa il {1}% di vita residua.",
                            "Life used as declared by the drive: {0}%, i.e. about {1}% of life left.",
                            d.Nvme != null ? d.Nvme.PercentualeUsata : 100 - vita.Value, vita.Value)
                        : Loc.T("SMART attributo {1} (vita residua): valore {0} su 100, cioè circa il {0}% di vita residua dichiarata.",
                            "SMART attribute {1} (remaining life): value {0} out of 100, i.e. about {0}% of declared life left.",
                            vita.Value, vitaId),
                    Confidenza = 70,
                    Severita = GiudizioContatori.StatoVita(vita.Value),
                    Azione = Loc.T("L'SSD funziona ancora: conviene pianificarne la sostituzione e tenere i backup attivi.", "The SSD still works: plan its replacement and keep backups running.")
                });
            }
        }

        // Il giorno da cui si confrontano le misure di uno storico.
        private static string OggiDelloStorico() => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Un verdetto critico conta solo se confermato da un prelievo di un giorno precedente con il contatore già sopra zero; altrimenti resta un avviso.
        internal static string ConfermataInDueGiorni(string severita, IEnumerable<SmartPoint> storicoDisco,
                                                     Func<SmartPoint, long?> campo, string oggi)
        {
            // Only critical verdicts need confirmation; any other severity passes through
            // unchanged.
            if (severita != "critical") return severita;
            // A null history counts as empty; a point confirms only with a non-empty date other
            // than today and a field above zero. A null field is not above zero. Example: with
            // only today's points, critical becomes "warning".
            bool stimati = (storicoDisco ?? Enumerable.Empty<SmartPoint>()).Any(p => p != null
                && !string.IsNullOrEmpty(p.Date) && !string.Equals(p.Date, oggi, StringComparison.Ordinal)
                && campo(p) > 0);
            // Confirmation needs a single matching point.
            return stimati ? severita : "warning";
        }

        // Quanti punti di confidenza aggiungere e con che nota per la frase, confrontando il valore attuale con il riferimento dello storico.
        private static (int trendPunti, string nota) Trend(List<SmartPoint> storicoDisco, Func<SmartPoint, long?> campo, long adesso)
        {
            // Points where this field was not recorded are ignored, so older records without it do
            // not count as zero.
            var pts = storicoDisco.Where(p => campo(p) is not null).ToList(); // solo i punti in cui ce l'avevamo registrato
            // Fewer than two recorded points give no trend.
            if (pts.Count < 2) return (0, "");
            // The reference is a value with the date it was taken; no reference means no trend.
            var rif = GiudizioContatori.Riferimento(pts, campo);
            if (rif is null) return (0, "");
            // The trend is measured against this reference value, not against the previous point.
            long prec = rif.Value.Item1;
            // Equal or lower values earn no points, so a counter that stays the same never raises
            // confidence.
            if (adesso <= prec) return (0, "");
            // Il conto "giorni fa" arriva dalla data di quel prelievo.
            int giorni = Math.Max(1, (int)(DateTime.Now.Date - rif.Value.Item2.Date).TotalDays);
            // Example: reference 4 taken 10 days ago, now 7, gives (15, ", increasing: 10 days ago
            // it was 4").
            string nota = giorni > 0
                ? Loc.T(", in aumento: {1} giorni fa erano {0}",
                    ", increasing: {1} days ago it was {0}", prec, giorni)
                : Loc.T(", in aumento: erano {0}", ", increasing: it was {0}", prec);
            // Every rising counter adds the same 15 points, whatever the size of the increase.
            return (15, nota);
        }

        // Una nota sugli errori di trasferimento che si sono fermati; resta "" in tutti gli altri casi.
        public static string NotaErroriTrasferimento(SmartDisk d, List<SmartPoint> storico)
        {
            // Returns "" when the drive is null, has no positive attribute 199, or the history is
            // null.
            if (d?.Raw(199) is not { } crc || crc <= 0 || storico is null) return "";
            // Points are kept for this drive, matched by instance name ignoring case, with a
            // recorded transfer count. Sorting yyyy-MM-dd strings ordinally puts them in date
            // order.
            var punti = storico.Where(p => p is not null && p.Crc is not null
                && string.Equals(p.Disk, d.InstanceName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.Date, StringComparer.Ordinal).ToList();
            // A counter the history judges as rising gets no note; Valuta reports it as a
            // prediction.
            if (punti.Count == 0 || GiudizioContatori.InAumento(punti, p => p.Crc)) return "";
            // The first dated point with errors marks when they appeared; an unparseable date
            // gives "".
            var prima = punti.FirstOrDefault(p => p.Crc is > 0);
            if (prima is null || !DateTime.TryParseExact(prima.Date, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime quando)) return "";
            // Uses today's count, capped to int for the plural forms. Example: "3 transfer errors
            // on dd/MM, none since".
            string quanti = Loc.N((int)Math.Min(crc, int.MaxValue), "1 errore di trasferimento", "{0} errori di trasferimento", "1 transfer error", "{0} transfer errors");
            return Loc.T("{0} il {1:dd/MM}, da allora nessuno", "{0} on {1:dd/MM}, none since", quanti, quando);
        }

        /// <summary>
        /// Keeps every confidence between 5 and 95. Example: 100 becomes 95, 0 becomes 5.
        /// </summary>
        private static int Limita(int v) => Math.Max(5, Math.Min(95, v));

        // Attributi che misurano la temperatura del disco (190 e 194): vivono nella scheda Temperatura.
        public static bool EAttributoDiTemperatura(int id) => id is 190 or 194;

        // Una riga sintetica: su quanti giorni si appoggia: così l'utente vede quanto vale il verdetto.
        private static string StatoDati(PrevisioneReport r)
        {
            // With predictions, the line only states how much history backs them; 7 days is the
            // threshold for a full comparison.
            if (r.HaPrevisioni)
            {
                if (r.GiorniStorico >= 7)
                    return Loc.T("Confronto con {0} giorni di storico raccolti su questo computer.", "Compared against {0} days of history collected on this computer.", r.GiorniStorico);
                return Loc.N(r.GiorniStorico, "Storico ancora in raccolta (1 giorno su {1}): fra qualche giorno si potrà dire anche se questi valori stanno peggiorando.", "Storico ancora in raccolta ({0} giorni su {1}): fra qualche giorno si potrà dire anche se questi valori stanno peggiorando.", "History still being collected (1 of {1} days): in a few days it will also be possible to tell whether these values are getting worse.", "History still being collected ({0} of {1} days): in a few days it will also be possible to tell whether these values are getting worse.", 7);
            }
            // Without predictions and without any drive exposing counters, the line explains why
            // there is no data.
            if (r.DischiConSmart == 0)
            {
                // The missing-rights message appears only when no drives were listed and the
                // process is known not to be elevated.
                if (r.DischiTotali == 0 && !ProcessoElevato())
                    return Loc.T("Nessun dato: senza i permessi di amministratore i contatori SMART non sono leggibili. Non significa che i dischi stiano male: significa che non è stato possibile guardarli.", "No data: without administrator rights the SMART counters cannot be read. It does not mean the drives are unhealthy: it means they could not be looked at.");
                // Here drives were found but none exposes counters; the wording depends on whether
                // there is one drive or several.
                if (r.DischiTotali > 0)
                {
                    if (r.DischiTotali == 1)
                        return Loc.T("Nessun dato: è stato trovato 1 disco, ma non espone i contatori SMART dettagliati (tipico dei dischi NVMe). Si legge solo lo stato generale, non i valori che servono a prevedere un guasto.", "No data: 1 drive was found, but it does not expose detailed SMART counters (typical of NVMe drives). Only the general status can be read, not the values needed to predict a failure.");
                    return Loc.T("Nessun dato: sono stati trovati {0}, ma nessuno espone i contatori SMART dettagliati (tipico dei dischi NVMe). Si legge solo lo stato generale, non i valori che servono a prevedere un guasto.", "No data: {0} were found, but none exposes detailed SMART counters (typical of NVMe drives). Only the general status can be read, not the values needed to predict a failure.", Plurali.Dischi(r.DischiTotali));
                }
                // Reached when no drives were listed but the process is elevated or its role could
                // not be checked.
                return Loc.T("Nessun dato: i dischi di questo computer non espongono i dati SMART a Windows. Capita spesso con i dischi NVMe e con i controller RAID. Senza quei dati non è possibile prevedere un guasto.", "No data: this computer's drives do not expose SMART data to Windows. This is common with NVMe drives and RAID controllers. Without that data a failure cannot be predicted.");
            }
            // Clean counters over at least 7 distinct days are reported as stable.
            if (r.GiorniStorico >= 7)
                return Loc.T("Nessun segnale di guasto: i contatori SMART sono puliti e stabili negli ultimi {0} giorni osservati.", "No failure signals: the SMART counters are clean and stable over the last {0} days observed.", r.GiorniStorico);
            return Loc.T("Nessun segnale di guasto sui contatori SMART. Raccolta dati in corso: servono {0} giorni di osservazione (finora {1}) per cogliere anche i peggioramenti lenti.", "No failure signals in the SMART counters. Data is still being collected: {0} days of observation are needed ({1} so far) to also catch slow degradation.", 7, r.GiorniStorico);
        }

        /// <summary>
        /// Checks whether the current Windows identity is in the built-in Administrators role.
        /// </summary>
        private static bool ProcessoElevato()
        {
            // Any exception while checking counts as elevated, so StatoDati shows the generic
            // no-data message instead of the missing-rights one.
            try
            {
                using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
                return new System.Security.Principal.WindowsPrincipal(id)
                    .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch { return true; } // se non si sa, non si spaventa l'utente
        }
    }
}
