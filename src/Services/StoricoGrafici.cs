using System.Diagnostics;
using System.Globalization;

namespace BraleTra.Services;

/// <summary>
/// Le serie degli ultimi giorni per i grafici dell'andamento: il Voto, lo spazio libero dei
/// dischi, i backup riusciti o falliti, gli errori di sistema, il tempo di avvio, la memoria
/// e la temperatura massima.
///
/// La lettura si tiene per <see cref="Durata"/>: leggere tutto il diario ogni volta che la
/// vista torna visibile sarebbe uno spreco.
/// </summary>
public sealed class StoricoGrafici
{
    /// <summary>Serie a scorrimento: 30 giorni finiti.</summary>
    public const int GiorniDiSerie = 30;

    /// <summary>Quanti punti servono almeno per un grafico.</summary>
    public const int MinimoPerIlGrafico = 3;

    /// <summary>L'ultima lettura, tenuta per <see cref="Durata"/>.</summary>
    private static StoricoGrafici? _ultimo;
    /// <summary>
    /// The moment of the cached reading, compared with the caller's time rather than the clock, so
    /// a time that goes backwards forces a new read.
    /// </summary>
    private static DateTime _letto;
    public static readonly TimeSpan Durata = TimeSpan.FromMinutes(10);
    private static readonly object _lock = new();

    /// <summary>Il primo giorno delle serie.</summary>
    public DateTime Dal { get; init; }

    /// <summary>Quanti giorni coprono le serie (30).</summary>
    public int Giorni { get; init; } = GiorniDiSerie;

    /// <summary>
    /// One slot per day starting at Dal; null where that day has no valid score.
    /// </summary>
    public double?[] Punteggio { get; init; } = Array.Empty<double?>();
    /// <summary>
    /// Each disk pairs its letter and daily free GB with the last positive TotalGb seen for that
    /// letter, or -1 if none was seen.
    /// </summary>
    public List<(string Lettera, double?[] GbLiberi, double ScaricoGbAlGiorno)> Dischi { get; init; } = new();

    /// <see langword="true"/>/<see langword="false"/>/<see langword="null"/> = backup riuscito/fallito/n.d.
    public bool?[] BackupOk { get; init; } = Array.Empty<bool?>();
    /// <summary>
    /// Null before the first day errors were counted, so a missing count is not shown as zero.
    /// </summary>
    public double?[] ErroriGiorno { get; init; } = Array.Empty<double?>();
    public double?[] AvvioS { get; init; } = Array.Empty<double?>();
    public double?[] RamPct { get; init; } = Array.Empty<double?>();
    public double?[] TempMax { get; init; } = Array.Empty<double?>();

    /// <summary>Una serie per nome: "voto", o "libero_gb" del disco di Windows; vuota se non c'è.</summary>
    public double?[] Valori(string serie) => serie switch
    {
        "voto" => Punteggio,
        "libero_gb" => DiscoDiWindows()?.GbLiberi ?? Array.Empty<double?>(),
        _ => Array.Empty<double?>(),
    };

    /// <summary>"totale_gb": la grandezza del disco di Windows; NaN se non si sa.</summary>
    public double Capacita(string serie)
        => serie == "totale_gb" && DiscoDiWindows() is { ScaricoGbAlGiorno: > 0 } d ? d.ScaricoGbAlGiorno : double.NaN;

    private (string Lettera, double?[] GbLiberi, double ScaricoGbAlGiorno)? DiscoDiWindows()
        => Dischi.Where(d => d.Lettera == NormaLettera(BraleTra.Helpers.DiscoDiWindows.Lettera)).Select(d => ((string, double?[], double)?)d).FirstOrDefault();

    /// <summary>Quanti punti con un valore ci sono in una serie.</summary>
    public static int ConDato<T>(IEnumerable<T?>? serie) where T : struct =>
        (serie ?? Enumerable.Empty<T?>()).Count(v => v != null);

    // ----- calcolo senza nessun accesso al disco, cosi' e' coperto dai test -----

    /// <summary>
    /// Il giorno di una data scritta «aaaa-MM-gg», se lo è davvero.
    /// </summary>
    internal static DateTime? Giorno(string data)
    {
        // Time-of-day is dropped, and null, empty or badly formatted text gives null, so every
        // later step can assume a whole day.
        return DateTime.TryParseExact(data ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                      DateTimeStyles.None, out var g) ? g.Date : (DateTime?)null;
    }

    /// <summary>
    /// Mette una serie su <paramref name="giorni"/> caselle: la prima e' il giorno
    /// <paramref name="dal"/> e ciascuna successiva e' il giorno dopo. <c>default</c> nelle
    /// caselle senza niente. Se due punti cadono nello stesso giorno vince l'ultimo.
    /// </summary>
    internal static T?[] Allinea<T>(DateTime dal, int giorni, IEnumerable<(DateTime Data, T Valore)>? punti) where T : struct
    {
        // Each slot starts as null, so days with no point stay empty instead of becoming zero.
        var grafico = new T?[giorni];
        foreach (var (data, valore) in punti ?? Enumerable.Empty<(DateTime, T)>())
        {
            // Both sides are truncated to the day, so the difference is a whole number: with dal
            // on 2 March, a point on 4 March goes to slot 2.
            int i = (int)(data.Date - dal.Date).TotalDays;
            // Points before dal or after the last day are dropped silently. Later points overwrite
            // earlier ones, so input order decides duplicates.
            if (i >= 0 && i < giorni)
                grafico[i] = valore;
        }
        // The length is always giorni, even when there are no points.
        return grafico;
    }

    /// <summary>
    /// Tutte le serie a partire dai voti, dal diario, dai Traguardi e dagli errori contati
    /// giorno per giorno. Tutto arriva gia' letto: qui non si tocca il disco.
    /// </summary>
    /// <param name="oggi">L'ultimo giorno delle serie.
    /// Separato da <see cref="DateTime.Now"/> perche' il test lo deve fissare.</param>
    /// <param name="erroriPerGiorno">Gli errori del Visualizzatore eventi, giorno per giorno.</param>
    /// <param name="erroriContatiDal">Il primo giorno per cui gli errori sono stati contati.</param>
    public static StoricoGrafici Componi(DateTime oggi,
                                         IEnumerable<HealthPoint>? voti,
                                         IEnumerable<DiarioPoint>? diario,
                                         IEnumerable<BraleTra.Services.Traguardi.GiornoTraguardi>? traguardi,
                                         IReadOnlyDictionary<DateTime, int> erroriPerGiorno,
                                         DateTime? erroriContatiDal,
                                         int giorni = GiorniDiSerie)
    {
        // The window ends on oggi and includes it: with 30 days and oggi on 31 March, dal is 2
        // March.
        var dal = oggi.Date.AddDays(-(giorni - 1));
        var punteggio = Allinea(dal, giorni, (voti ?? Enumerable.Empty<HealthPoint>())
            .Select(p => (Giorno: Giorno(p.Date), p.Score))
            .Where(x => x.Giorno is { } && x.Score is >= 0 and <= 100)
            .Select(x => (x.Giorno!.Value, (double)x.Score)));

        // Points with an unreadable date are dropped here, so the later Giorno(...)!.Value calls
        // cannot fail.
        var eventi = (diario ?? Enumerable.Empty<DiarioPoint>())
            .Where(p => p is not null && Giorno(p.Date) is not null)
            .ToList();
        // Same filter as the diary, for the same reason.
        var traguardiDiario = (traguardi ?? Enumerable.Empty<BraleTra.Services.Traguardi.GiornoTraguardi>())
            .Where(g => g is not null && Giorno(g.Data) is not null)
            .ToList();

        // Una serie per lettera di disco, con le lettere viste nel periodo.
        var dischi = new List<(string Lettera, double?[] GbLiberi, double ScaricoGbAlGiorno)>();
        // Only letters seen from dal onward get a series, so a disk that has been removed does not
        // show up as an empty chart. Letters are normalised first, so "c:\" and "C:" are counted
        // as one disk.
        var lettere = eventi
            .Where(p => Giorno(p.Date)!.Value >= dal)
            .SelectMany(p => p.Volumi ?? new List<VolumeSpazio>()).Where(v => v is not null && !string.IsNullOrWhiteSpace(v.Lettera))
            .Select(v => NormaLettera(v.Lettera)).Distinct().OrderBy(l => l).ToList();
        // The order of the letters is alphabetical, so the charts keep a stable order.
        foreach (var lettera in lettere)
        {
            // Negative free space counts as no reading. Values are rounded to 0.1 GB. Points
            // outside the window are discarded by Allinea.
            var gbSerie = eventi
                .SelectMany(p => (p.Volumi ?? new List<VolumeSpazio>()).Where(v => v is not null && NormaLettera(v.Lettera) == lettera && v.FreeGb >= 0)
                    .Select(v => (Giorno: Giorno(p.Date)!.Value, Libera: Math.Round(v.FreeGb, 1))))
                .ToList();
            // Diary order decides which TotalGb is kept. The whole diary is used, not only the
            // window.
            var totale = eventi
                .SelectMany(p => (p.Volumi ?? new List<VolumeSpazio>()).Where(v => v is not null && NormaLettera(v.Lettera) == lettera && v.TotalGb > 0))
                .Select(v => v.TotalGb).DefaultIfEmpty(-1).Last();
            dischi.Add((lettera, Allinea(dal, giorni, gbSerie), totale));
        }

        // Stays all null when either the counts or the start date are missing.
        var erroriGiorno = new double?[giorni];
        // Without a start date there is no way to tell a day with no errors from a day that was
        // never counted.
        if (erroriPerGiorno is not null && erroriContatiDal is { } conto)
        {
            for (int i = 0; i < giorni; i++)
            {
                var giorno = dal.AddDays(i);
                // Days before counting began stay null. Days after oggi cannot occur within the
                // window, but are guarded anyway.
                if (giorno < conto.Date || giorno > oggi.Date) continue; // non gonfiare il prima con un conto a zero
                // From the start date onward, a day missing from the dictionary means zero errors,
                // not unknown. The dictionary keys must be midnight dates for the lookup to match.
                erroriGiorno[i] = erroriPerGiorno.TryGetValue(giorno, out var n) ? n : 0;
            }
        }

        // The sentinel values are filtered out here: BackupOk below 0 means unknown, and boot
        // time, temperature and RAM values that are zero or negative mean no reading.
        return new StoricoGrafici
        {
            Dal          = dal,
            Giorni       = giorni,
            Punteggio    = punteggio,
            Dischi       = dischi,
            BackupOk     = Allinea(dal, giorni, traguardiDiario
                .Where(g => g.BackupOk >= 0)
                .Select(g => (Giorno: Giorno(g.Data)!.Value, g.BackupOk == 1))),
            ErroriGiorno = erroriGiorno,
            AvvioS       = Allinea(dal, giorni, eventi.Where(p => p.BootSeconds > 0)
                .Select(p => (Giorno: Giorno(p.Date)!.Value, Sec: Math.Round(p.BootSeconds)))),
            RamPct       = Allinea(dal, giorni, eventi.Where(p => p.RamPercentGiorno >= 0)
                .Select(p => (Giorno: Giorno(p.Date)!.Value, Pct: Math.Round(p.RamPercentGiorno)))),
            TempMax      = Allinea(dal, giorni, traguardiDiario.Where(g => g.TempMax > 0)
                .Select(g => (Giorno: Giorno(g.Data)!.Value, Gradi: Math.Round(g.TempMax)))),
        };
    }

    /// <summary>
    /// A bare letter gets a colon: "d" and "d:\" both give "D:". Anything longer, such as a mount
    /// path, is only trimmed and upper-cased.
    /// </summary>
    internal static string NormaLettera(string? l) =>
        (l ?? "").Trim().TrimEnd('\\', '/').ToUpperInvariant() is { Length: 1 } lettera ? lettera + ":" : (l ?? "").Trim().TrimEnd('\\', '/').ToUpperInvariant();

    // ----- la lettura del file una volta sola, per tutte le finestre -----

    /// <summary>
    /// Butta la lettura tenuta: la prossima <see cref="Leggi"/> rilegge tutto.
    /// </summary>
    public static void Dimentica()
    {
        // Only the reading is cleared. The next Leggi reads everything again whatever the time.
        lock (_lock) _ultimo = null;
    }

    /// <summary>
    /// Le serie dei giorni fino ad <paramref name="adesso"/>, lette una sola volta per piu'
    /// grafici e finestre e tenute per <see cref="Durata"/>.
    /// </summary>
    public static StoricoGrafici Leggi(DateTime adesso)
    {
        // The cache is used only if it is under Durata old, the time has not gone backwards, and
        // the last day still equals today, so crossing midnight forces a new reading.
        lock (_lock)
        {
            if (_ultimo != null && adesso - _letto < Durata && adesso >= _letto
                && _ultimo.Dal.AddDays(_ultimo.Giorni - 1) == adesso.Date)
                return _ultimo;
        }

        // Times the whole read for the log line.
        var t = System.Diagnostics.Stopwatch.StartNew();
        // Si legge fuori dal blocco, per non tenerlo durante la lettura dei file.
        List<HealthPoint>? voti = null;
        List<DiarioPoint>? diario = null;
        List<BraleTra.Services.Traguardi.GiornoTraguardi>? traguardi = null;
        // Each source can fail on its own. A failure leaves that list null, and Componi treats
        // null as empty, so the other charts still appear.
        try { voti = new HealthHistoryService().Load(); }
        catch (Exception e) { Log.Warn("grafici", "storico del voto: " + e.Message); }
        try { diario = new DiarioService().Load(); }
        catch (Exception e) { Log.Warn("grafici", "diario: " + e.Message); }
        try { traguardi = BraleTra.Services.Traguardi.Traguardi.Attivo?.Leggi()?.Giorni; }
        catch (Exception e) { Log.Warn("grafici", "traguardi: " + e.Message); }

        // Read after the three sources, outside the lock.
        var (cancellazionePerGiorno, erroriDal) = EventLogService.UltimiErroriPerGiorno;
        // Two threads that miss the cache at the same time both read. The last one to finish wins
        // the cache.
        var grafici = Componi(adesso, voti, diario, traguardi, cancellazionePerGiorno, erroriDal, GiorniDiSerie);
        // The cache time is the caller's adesso, matching the check above.
        lock (_lock) { _ultimo = grafici; _letto = adesso; }
        Log.Info("grafici", $"storico letto in {t.ElapsedMilliseconds} ms (diario {diario?.Count ?? 0} giorni)");
        return grafici;
    }
}
