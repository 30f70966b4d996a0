using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Windows;
using BraleTra.Helpers;

namespace BraleTra.Services;

public sealed class EventLogService
{
    public const int ElencoDellaPagina = 100;
    public const int EventiPerGruppo = 5;
    public const int EventiScorsiMassimi = 20000;

    // Le prove possono fornire gli eventi al posto del registro.
    internal static Func<List<SystemEvent>>? EventiPerLeProve;

    private readonly EventClassifier _classifier = new();

    public List<SystemEvent> GetRecentErrors(int maxDays = 7, int maxEvents = ElencoDellaPagina)
    {
        var results = new List<SystemEvent>();
        // Example: 7 days gives 604800000 ms for the timediff filter.
        long msAge = (long)TimeSpan.FromDays(maxDays).TotalMilliseconds;
        string query = $"*[System[(Level=1 or Level=2) and TimeCreated[timediff(@SystemTime) <= {msAge}]]]";

        // Each log may add up to maxEvents items, so the list can hold twice maxEvents before the
        // final Take.
        ReadLog("System", query, maxEvents, results);
        ReadLog("Application", query, maxEvents, results);

        foreach (var ev in results)
            _classifier.Classify(ev);

        // Order is "attenzione" first, then "verifica", then everything else, newest first within
        // each rank; only then is the list cut to maxEvents.
        return results
            .OrderBy(e => e.Assessment switch { "attenzione" => 0, "verifica" => 1, _ => 2 })
            .ThenByDescending(e => e.Time)
            .Take(maxEvents)
            .ToList();
    }

    private void ReadLog(string logName, string xpath, int maxEvents, List<SystemEvent> results)
    {
        try
        {
            var query = new EventLogQuery(logName, PathType.LogName, xpath)
            {
                ReverseDirection = true
            };

            using var reader = new EventLogReader(query);
            int count = 0;
            int scorsi = 0;
            EventRecord? ev;
            var indiceDelGruppo = new Dictionary<string, SystemEvent>(StringComparer.OrdinalIgnoreCase);
            var gravitaPer = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // The loop stops at the first of three limits: end of log, maxEvents kept, or
            // EventiScorsiMassimi records scanned, so a log full of repeats still ends after 20000
            // reads.
            while ((ev = reader.ReadEvent()) != null && count < maxEvents && scorsi < EventiScorsiMassimi)
            {
                using var rec = ev;
                scorsi++;
                // Records arrive newest first, so the first one older than the error baseline
                // means every later one is older too.
                if (LineaDiBaseErrori.Vecchio(rec.TimeCreated))
                    break;
                string chiave = ChiaveDelGruppo(rec);
                // Each group keeps at most EventiPerGruppo items; further repeats only raise
                // Ripetute on the last kept item of that group and are not added.
                if (gravitaPer.TryGetValue(chiave, out int gia) && gia >= EventiPerGruppo)
                {
                    if (indiceDelGruppo.TryGetValue(chiave, out var gruppo))
                        gruppo.Ripetute++;
                    continue;
                }
                // gia is 0 when the key is new, so the first occurrence stores 1.
                gravitaPer[chiave] = gia + 1;
                try
                {
                    string level = rec.Level == (byte)StandardEventLevel.Critical ? "Critico" : "Errore";
                    string source = rec.ProviderName ?? "Sconosciuto";

                    // Get the message, or build a fallback if null
                    string? rawMessage;
                    try { rawMessage = rec.FormatDescription(); }
                    catch { rawMessage = null; }

                    if (string.IsNullOrWhiteSpace(rawMessage))
                        rawMessage = Loc.T("Evento {0} di {1}", "Event {0} from {1}", rec.Id, source);

                    // Clean up: remove newlines, trim
                    string message = rawMessage
                        .Replace("\r", " ")
                        .Replace("\n", " ")
                        .Trim();

                    // Example: a 450-character message keeps its first 300 characters plus an
                    // ellipsis.
                    if (message.Length > 300) message = message[..300] + "…";

                    var props = new List<string>();
                    try { foreach (var p in rec.Properties) props.Add(Convert.ToString(p?.Value) ?? ""); }
                    catch { }

                    var item = new SystemEvent
                    {
                        Time     = rec.TimeCreated ?? DateTime.MinValue,
                        Level    = level,
                        Source   = source,
                        Message  = message,
                        LogName  = logName,
                        EventId  = rec.Id,
                        Proprieta = props
                    };

                    results.Add(item);
                    indiceDelGruppo[chiave] = item;
                    count++;
                }
                catch
                {
                    // Skip events that can't be parsed
                }
            }
        }
        catch (Exception)
        {
            // Log access denied or not available
        }
    }

    public double ReadLastBootSeconds() => ReadLastBoot(out _);

    // Durata dell'ultimo avvio dall'evento 100 di Diagnostics-Performance, in secondi.
    public double ReadLastBoot(out DateTime? quando)
    {
        quando = null;
        try
        {
            var query = new EventLogQuery("Microsoft-Windows-Diagnostics-Performance/Operational",
                PathType.LogName, "*[System[EventID=100]]")
            {
                ReverseDirection = true
            };
            using var reader = new EventLogReader(query);
            using var recente = reader.ReadEvent();
            if (recente == null) return -1;
            double secondi = EstraiValore(recente.ToXml(), "BootTime");
            if (secondi <= 0) return -1;
            // Se BootTime non ci fosse (o riportasse una misura irragionevole) preferiamo -1 a un
            // numero falso: l'interfaccia lo racconta come "non disponibile" invece di usarlo per la previsione.
            double sec = Math.Round(secondi / 1000.0, 1);
            // BootTime is in milliseconds; 45300 becomes 45.3 s. Values under 1 s or over two
            // hours are treated as unreadable.
            if (sec < 1 || sec > 7200) return -1;
            quando = recente.TimeCreated;
            return sec;
        }
        catch { return -1; }
    }

    public List<AccensioneLetta> LeggiAccensioni(int quante = 30, int giorniIndietro = 60)
    {
        var trovate = new List<AccensioneLetta>();
        // A non-positive giorniIndietro means no age limit.
        DateTime fine = giorniIndietro > 0 ? DateTime.Now.AddDays(-giorniIndietro) : DateTime.MinValue;
        try
        {
            var query = new EventLogQuery("Microsoft-Windows-Diagnostics-Performance/Operational",
                PathType.LogName, "*[System[EventID=100]]")
            {
                ReverseDirection = true
            };
            using var reader = new EventLogReader(query);
            for (int i = 0; i < quante; i++)
            {
                using var rec = reader.ReadEvent();
                if (rec == null) break;
                // Newest first, so the first record before the cutoff ends the scan.
                if (rec.TimeCreated.HasValue && rec.TimeCreated.Value < fine) break;
                string xml = rec.ToXml();
                double secondi = EstraiValore(xml, "BootTime");
                // Skipped records still count toward quante, so fewer than quante boots may be
                // returned.
                if (secondi <= 0) continue;
                double sec = Math.Round(secondi / 1000.0, 1);
                if (sec < 1 || sec > 7200) continue;
                trovate.Add(new AccensioneLetta
                {
                    Quando = rec.TimeCreated ?? DateTime.MinValue,
                    Secondi = sec,
                    Xml = xml
                });
            }
        }
        catch { return null; }
        return trovate;
    }

    // Ogni ritardo SINGOLO raccontato dagli eventi 101, 102 e 103 di Diagnostics-Performance.
    // Se la lettura fallisce si torna un elenco vuoto.
    public List<VoceRitardoAvvio> LeggiRitardiAvvio(int quantiEventi = 60, int giorniIndietro = 30)
        => LeggiRitardi([101, 102, 103],
                        quantiEventi, giorniIndietro) ?? new List<VoceRitardoAvvio>();

    public static double SecondiAvvioSuCuiSiPuoAgire(List<StartupItem> elencoAdesso)
    {
        try { return ContoAccensione.SecondiSuCuiSiPuoAgire(new EventLogService().LeggiRitardiAvvio(60, 30), elencoAdesso); }
        catch { return -1; }
    }

    // Restituisce null quando la lettura e' fallita.
    public List<VoceRitardoAvvio> LeggiRitardi(int[] eventi, int quantiEventi = 120, int giorniIndietro = 30)
    {
        var trovate = new List<VoceRitardoAvvio>();
        if (eventi == null || eventi.Length == 0 || quantiEventi <= 0)
            return trovate; // nessun evento chiesto
        DateTime fine = giorniIndietro > 0 ? DateTime.Now.AddDays(-giorniIndietro) : DateTime.MinValue;
        try
        {
            var condizione = string.Join(" or ", eventi.Select(e => "EventID=" + e));
            var query = new EventLogQuery("Microsoft-Windows-Diagnostics-Performance/Operational",
                PathType.LogName, "*[System[(" + condizione + ")]]")
            {
                ReverseDirection = true
            };
            using var reader = new EventLogReader(query);
            int letti = 0;
            while (true)
            {
                using var rec = reader.ReadEvent();
                if (rec == null) break;
                if (rec.TimeCreated.HasValue && rec.TimeCreated.Value < fine) break;
                var voce = ContoAccensione.DaXml(rec.Id, rec.ToXml(), rec.TimeCreated ?? DateTime.MinValue);
                if (voce != null) trovate.Add(voce);
                // Every read record counts toward quantiEventi, including those DaXml turns into
                // null.
                if (++letti >= quantiEventi) break;
            }
        }
        catch { return null; }
        return trovate;
    }

    public static double EstraiValore(string xml, string chiave)
    {
        if (string.IsNullOrEmpty(xml) || string.IsNullOrEmpty(chiave)) return -1;
        // Both quoting styles are tried, since event XML may put the attribute in single or double
        // quotes.
        string pattern = $"Name='{chiave}'>";
        int start = xml.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            pattern = $"Name=\"{chiave}\">";
            start = xml.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
        }
        if (start < 0) return -1;
        int from = start + pattern.Length;
        int end = xml.IndexOf('<', from);
        // An empty value or a missing closing tag gives -1, the same as a missing key.
        if (end <= from) return -1;
        // Invariant culture keeps "45300.5" parsing the same on any system locale.
        return double.TryParse(xml.Substring(from, end - from).Trim(),
            NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : -1;
    }

    // Quanti errori veri, per giorno, sui due log di Windows, fino al tetto di 10.000.
    // Torna -1 se non si legge.
    public const int TettoConteggio = 10000;
    private static readonly object _perGiornoLock = new();
    // Ultimo conto degli errori: per giorno e da quale giorno il conto e' pubblicabile.
    private static IReadOnlyDictionary<DateTime, int>? _perGiorno;
    private static DateTime? _perGiornoDal;
    // Errori critici e gravi della finestra, senza FilterManager e senza il DistributedCOM 10010.
    internal static string XPathErroriDaContare(long maxAgeMs) =>
        "*[System[(Level=1 or Level=2) and TimeCreated[timediff(@SystemTime) <= " + maxAgeMs +
        "] and Provider[@Name!='Microsoft-Windows-FilterManager'] and " +
        "(Provider[@Name!='Microsoft-Windows-DistributedCOM'] or EventID!=10010)]]";

    // Finestra di lettura in millisecondi: il numero di giorni scelto, accorciato alla linea di base
    // se piu' recente.
    internal static long FinestraMs(int maxDays, DateTime? da, DateTime adesso)
    {
        long finestra = (long)TimeSpan.FromDays(maxDays).TotalMilliseconds;
        if (da.HasValue)
            finestra = Math.Min(finestra, Math.Max(0, (long)(adesso - da.Value).TotalMilliseconds));
        return finestra;
    }

    public int ContaErroriRecenti(int maxDays = 7, int tetto = TettoConteggio)
    {
        long msAge = FinestraMs(maxDays, LineaDiBaseErrori.Da, DateTime.Now);
        // Zero window means nothing can be newer than the baseline.
        if (msAge <= 0) return 0;
        string query = XPathErroriDaContare(msAge);
        var perGiorno = new Dictionary<DateTime, int>();
        DateTime ora = DateTime.Now;
        int sistema = ContaIn("System", query, tetto, perGiorno, out DateTime? fermoS);
        int applicazione = ContaIn("Application", query, tetto, perGiorno, out DateTime? fermoA);
        if (sistema < 0 || applicazione < 0)
        {
            // Lettura sbagliata: il dizionario riempito fino a quel punto non rappresenta la settimana
            // e non deve finire pubblicato. Via insieme al suo giorno d'inizio, e il grafico resta fermo.
            PubblicaPerGiorno(null, null);
            return -1;
        }
        PubblicaPerGiorno(perGiorno, PrimoGiornoIntero(ora, msAge, LineaDiBaseErrori.Da, fermoS, fermoA));
        // Each log is capped separately, so the sum can exceed tetto and is cut back here.
        return Math.Min(sistema + applicazione, tetto);
    }

    // Da quale giorno un conto puo' essere pubblicato: un giorno per intero, sempre. Il primo
    // giorno della finestra, scoperto a meta', resta solo nel totale. Una lettura fermata dal tetto
    // e' pubblicabile dal giorno dopo l'errore piu' vecchio letto.
    internal static DateTime PrimoGiornoIntero(DateTime adesso, long finestraMs, DateTime? lineaDiBase,
        DateTime? fermoS, DateTime? fermoA)
    {
        DateTime inizio = adesso.AddMilliseconds(-finestraMs);
        // Example: now 10 Mar 15:00 with a 7-day window starts at 3 Mar 15:00; 3 Mar is partial,
        // so publishing starts on 4 Mar. A baseline inside the window starts on the baseline's own
        // day.
        DateTime limite = lineaDiBase is { } di && di >= inizio ? di.Date : inizio.Date.AddDays(1);
        foreach (DateTime? fermo in new[] { fermoS, fermoA })
        {
            if (fermo is not { } f) continue;
            DateTime da = f.Date;
            // A capped read misses older errors of its oldest day, so that day is dropped as well
            // and the latest such limit wins.
            if (da.AddDays(1) > limite) limite = da.AddDays(1);
        }
        return limite;
    }

    private static void PubblicaPerGiorno(Dictionary<DateTime, int>? perGiorno, DateTime? dal)
    {
        // Dictionary and start day are swapped together under the lock so a reader never sees one
        // without the other.
        lock (_perGiornoLock) { _perGiorno = perGiorno; _perGiornoDal = dal; }
        StoricoGrafici.Dimentica(); // altrimenti il grafico ripropone la curva del conto precedente
    }

    public static (IReadOnlyDictionary<DateTime, int>? PerGiorno, DateTime? Dal) UltimiErroriPerGiorno
    {
        get { lock (_perGiornoLock) return (_perGiorno, _perGiornoDal); }
    }

    public static int ErroriDellaSettimana()
    {
        try { return new EventLogService().ContaErroriRecenti(); } catch { return -1; }
    }

    // Errori degli ultimi 7 giorni da controllare, quante volte e il totale; (-1, -1, 0) se la
    // lettura non riesce.
    public static (int DaControllare, int Volte, int Totale) ErroriDaControllare(
        TimeSpan? freschezza = null, Func<string, string>? nomeInterno = null,
        StatoErroriService? stato = null)
    {
        // The lock also serializes the freshness check, so concurrent callers within the window
        // reuse one result instead of each reading the logs.
        lock (_unaLetturaDaControllare)
        {
            // Una sola lettura alla volta. Se l'ultima lettura e' abbastanza fresca si torna quella.
            var ultimo = ErroriQuadro.UltimiDaControllare;
            // Volte below zero marks a failed earlier count, which is never reused.
            if (ultimo.Volte >= 0 &&
                (DateTime.UtcNow - ultimo.Quando) < (freschezza ?? TimeSpan.FromSeconds(30)))
                return (ultimo.Errori, ultimo.Volte, ultimo.DaSistemare);
            try
            {
                var errori = EventiPerLeProve != null
                    ? EventiPerLeProve()
                    : new EventLogService().GetRecentErrors(7, ElencoDellaPagina);
                if (nomeInterno == null &&
                    App.Services?.GetService(typeof(Risoluzioni.CatalogoRisoluzioni)) is Risoluzioni.CatalogoRisoluzioni catalogo)
                    nomeInterno = catalogo.NomeInternoServizio;
                var conto = ErroriQuadro.DaGuardareDalRegistro(
                    errori, nomeInterno, stato ?? new StatoErroriService());
                ErroriQuadro.PubblicaDaControllare(conto.Gruppi, conto.Volte, conto.DaSistemare);
                return conto;
            }
            catch (Exception ex)
            {
                Log.Warn("errori", "errori da controllare non contati: " + ex.Message);
                return (-1, -1, 0);
            }
        }
    }

    /// <summary>
    /// Field initialized before first use because static initializers run before any static method
    /// call.
    /// </summary>
    private static readonly Lock _unaLetturaDaControllare = new();
    public static int VolteDaControllare() => ErroriDaControllare().Volte;

    // Vero quando il catalogo degli errori di Windows indica l'evento come normale.
    internal static bool NellaNorma(string sorgente, int codice)
    {
        try { return BraleTra.Cervello.ErroriDiWindows.Per(sorgente, codice)?.Gravita == "normale"; }
        catch { return false; }
    }

    // Entra nel numero del badge? Se la classificazione non riesce, decide NellaNorma.
    internal static bool EntraNelConto(string sorgente, int codice, string registro)
    {
        // If classification throws, only events the Windows catalog marks as normal are left out.
        try { return EventClassifier.Conta(EventClassifier.GravitaDi(sorgente, codice, registro)); }
        catch { return !NellaNorma(sorgente, codice); }
    }

    private static int ContaIn(string logName, string xpath, int tetto) =>
        ContaIn(logName, xpath, tetto, null, out _);

    // La gravita' si calcola una sola volta per coppia fornitore/codice. Un errore che conta
    // solo se ripetuto entra nel conto quando il suo gruppo compare almeno due volte.
    private static int ContaIn(string logName, string xpath, int tetto,
        Dictionary<DateTime, int>? perGiorno, out DateTime? fermo)
    {
        fermo = null;
        try
        {
            var query = new EventLogQuery(logName, PathType.LogName, xpath) { ReverseDirection = true };
            using var reader = new EventLogReader(query);
            int n = 0;
            EventRecord? ev;
            var gravitaPer = new Dictionary<(string, int), string>();
            var voci = new List<(string Gruppo, DateTime? Quando, bool Reale)>();
            // tetto limits records kept for counting; records skipped as not counting do not use
            // it up.
            while (voci.Count < tetto && (ev = reader.ReadEvent()) != null)
            {
                bool vecchio = LineaDiBaseErrori.Vecchio(ev.TimeCreated);
                DateTime? quando = ev.TimeCreated;
                var coppia = (ev.ProviderName ?? "", ev.Id);
                if (vecchio) { ev.Dispose(); break; }
                if (!gravitaPer.TryGetValue(coppia, out string? gravita))
                {
                    try { gravita = EventClassifier.GravitaDi(coppia.Item1, coppia.Item2, logName); }
                    catch { gravita = NellaNorma(coppia.Item1, coppia.Item2) ? "innocuo" : "verifica"; }
                    gravitaPer[coppia] = gravita;
                }
                if (!EventClassifier.Conta(gravita))
                {
                    ev.Dispose();
                    continue;
                }
                voci.Add((ChiaveDelGruppo(ev), quando, ErroriQuadro.ContaAncheUnaVolta(gravita)));
                ev.Dispose();
            }
            var perGruppo = voci.GroupBy(v => v.Item1, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.Count(), StringComparer.OrdinalIgnoreCase);
            foreach (var v in voci)
            {
                // An item that counts only when repeated is dropped if its group appeared once
                // among the kept records.
                if (!v.Reale && perGruppo[v.Item1] < 2) continue;
                n++;
                if (perGiorno != null && v.Item2 is { } quando)
                {
                    var giorno = quando.Date;
                    perGiorno[giorno] = perGiorno.TryGetValue(giorno, out int g) ? g + 1 : 1;
                }
            }
            // Fermata dal tetto: il giorno dell'errore piu' vecchio letto.
            if (voci.Count >= tetto && voci.Count > 0 && voci[^1].Quando is { } ultimo)
                fermo = ultimo.Date;
            return n;
        }
        catch { return -1; }
    }

    private static string ChiaveDelGruppo(EventRecord r)
    {
        string dettaglio = "";
        try
        {
            // Primo parametro del messaggio: per i provider con un solo modello il ProviderName e il
            // codice di evento non dicono quale ruolo stia fallendo, quel valore si'.
            if (r.Properties != null && r.Properties.Count > 0)
                dettaglio = Convert.ToString(r.Properties[0]?.Value) ?? "";
        }
        catch { }
        // The detail is cut to 60 characters so long first parameters still group together when
        // they share a prefix.
        if (dettaglio.Length > 60) dettaglio = dettaglio[..60];
        // Grouping key is provider, event id and first parameter; case is ignored by the
        // dictionaries that use it.
        return r.ProviderName + "|" + r.Id + "|" + dettaglio;
    }
}
