using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// La parte del disco dentro al dottore dello spazio nascosto: l’archivio dei componenti
/// analizzato con DISM e i file e le cartelle di sistema che occupano spazio senza farsi vedere.
/// </summary>
public sealed partial class MondoSpazioNascostoVero : IMondoSpazioNascosto
{
    // Per quante ore un’analisi dei componenti resta buona.
    public const int OreDiValidita = 72;

    // Una sola versione in volo e in cache; accesso sempre con lock(_lucchetto).
    private static readonly object _lucchetto = new();
    /// <summary>
    /// Null means no valid measure; it is returned to callers while an analysis runs in the
    /// background.
    /// </summary>
    private static (double Recuperabile, double Provvisorio, bool Raccomandato)? _ultima;
    private static DateTime _quando = DateTime.MinValue;
    private static Task? _inCorso;

    // Misura e tentativi si tengono anche su disco, così sopravvivono all’uscita dal programma.
    private static bool _lettaDalDisco;
    /// <summary>
    /// Persisted with the last failure time so the back-off in SiRiprova holds across restarts.
    /// </summary>
    private static int _fallimenti;
    private static DateTime _ultimoFallimento = DateTime.MinValue;

    // Le misure già prese, così una nuova passata salta le cartelle non cambiate.
    private static readonly Dictionary<string, (DateTime Creata, DateTime Scritta, DateTime Misurata, long Bytes)>
        _misureRicordate = new(StringComparer.OrdinalIgnoreCase);

    // Nella cartella dei dati, non in Temp: la pulizia del sistema svuota Temp, e cancellava la
    // misura - il riquadro tornava a vuoto al giro dopo.
    public static string FileDellaMisura => Path.Combine(PortablePaths.DataDir, "dism-componenti.txt");

    /// <summary>
    /// Never waits for DISM: returns the cached result (possibly null) and at most starts one
    /// background analysis.
    /// </summary>
    public (double Recuperabile, double Provvisorio, bool Raccomandato)? AnalizzaComponenti()
    {
        lock (_lucchetto)
        {
            // Prima di tutto: i risultati di prima di questo avvio, se ci sono.
            if (!_lettaDalDisco) { _lettaDalDisco = true; LeggiMisuraDalDisco(); LeggiTentativiDalDisco(); }

            // Con quello già in mano niente DISM - l’analisi dei componenti su un disco
            // lento è l’operazione più pesante del programma.
            if (_ultima != null && (DateTime.Now - _quando).TotalHours < OreDiValidita) return _ultima;

            // Dopo un’analisi fallita si aspetta un po’ prima di riprovare.
            if (!SiRiprova(_fallimenti, _ultimoFallimento, DateTime.Now)) return _ultima;

            // Only one DISM run at a time; a call during a run just returns the current cache.
            if (_inCorso == null || _inCorso.IsCompleted)
                _inCorso = Task.Run(() =>
                {
                    // Il tetto dipende dal tipo di disco: su un disco meccanico DISM ci mette molto di più.
                    var cosa = LeggiDaDism(TettoDismSecondi(DiscoDiSistemaMeccanicoLetto()) * 1000);
                    lock (_lucchetto)
                    {
                        // A failure also updates _ultima to null and _quando, so the stale success
                        // is dropped.
                        _ultima = cosa;
                        _quando = DateTime.Now;
                        if (cosa != null)
                        {
                            ScriviMisuraSuDisco(cosa.Value, _quando);
                            // Riuscito: si riazzera il conto dei fallimenti.
                            _fallimenti = 0;
                            _ultimoFallimento = DateTime.MinValue;
                        }
                        else
                        {
                            _fallimenti++;
                            _ultimoFallimento = DateTime.Now;
                        }
                        // Il conto dei fallimenti sopravvive all’uscita dal programma: un
                        // programma lanciato più volte conta tutti i tentativi.
                        ScriviTentativiSuDisco();
                    }
                });
            return _ultima;
        }
    }

    // Il conto dei fallimenti dell’analisi, tenuto su disco.
    public static string FileDeiTentativi => Path.Combine(PortablePaths.DataDir, "dism-componenti-tentativi.txt");

    // Con quale passo si tenta ancora dopo quanti tentativi falliti.
    internal static TimeSpan AttesaDopoFallimenti(int fallimenti) => fallimenti switch
    {
        <= 0 => TimeSpan.Zero,
        1 => TimeSpan.FromHours(6),                 // uno fallito: riprova fra qualche ora
        2 => TimeSpan.FromHours(24),                // due falliti di fila: riprova domani
        _ => TimeSpan.FromHours(OreDiValidita),
    };

    /// <summary>
    /// Example: 2 failures, last one 10 hours ago: 10 &lt; 24, so no retry yet.
    /// </summary>
    internal static bool SiRiprova(int fallimenti, DateTime ultimoFallimento, DateTime adesso) =>
        fallimenti <= 0
        || adesso - ultimoFallimento >= AttesaDopoFallimenti(fallimenti)
        // l’orologio è andato indietro: non blocca in eterno
        || ultimoFallimento > adesso;

    // Quanto può durare l’analisi. Su un disco veloce 180 secondi bastano;
    // su un meccanico la stessa analisi ne vuole una decina di minuti.
    internal static int TettoDismSecondi(bool discoMeccanico) => discoMeccanico ? 10 * 60 : 3 * 60;

    /// <summary>
    /// False on any error or when no disk is reported, so the shorter cap applies by default.
    /// </summary>
    private static bool DiscoDiSistemaMeccanicoLetto()
    {
        try
        {
            using var q = new System.Management.ManagementObjectSearcher(
                @"root\Microsoft\Windows\Storage", "SELECT MediaType FROM MSFT_PhysicalDisk");
            var tipi = q.Get().Cast<System.Management.ManagementObject>()
                .Select(o => Convert.ToInt32(o["MediaType"] ?? 0, System.Globalization.CultureInfo.InvariantCulture))
                .ToList();
            // tipo 3 = HDD
            return tipi.Count > 0 && tipi.All(m => m == 3);
        }
        catch { return false; }
    }

    private static void LeggiTentativiDalDisco()
    {
        try
        {
            if (!File.Exists(FileDeiTentativi)) return;
            var r = File.ReadAllLines(FileDeiTentativi);
            // A malformed file is ignored and the counters stay at zero.
            if (r.Length < 2 || !int.TryParse(r[0], out var n)) return;
            if (!DateTime.TryParse(r[1], System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var quando)) return;
            // A negative count in the file is clamped to 0.
            _fallimenti = Math.Max(0, n);
            _ultimoFallimento = quando;
        }
        catch (Exception ex) { Log.Warn("dottore-spazio-nascosto", "tentativi su disco: " + ex.Message); }
    }

    private static void ScriviTentativiSuDisco()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileDeiTentativi)!);
            // Invariant culture and the round-trip "o" format keep the file readable in any
            // locale.
            File.WriteAllLines(FileDeiTentativi, new[]
            {
                _fallimenti.ToString(System.Globalization.CultureInfo.InvariantCulture),
                _ultimoFallimento.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            });
        }
        catch (Exception ex) { Log.Warn("dottore-spazio-nascosto", "tentativi su disco: " + ex.Message); }
    }

    private static void LeggiMisuraDalDisco()
    {
        try
        {
            if (!File.Exists(FileDellaMisura)) return;
            var r = File.ReadAllLines(FileDellaMisura);
            if (r.Length < 4) return;
            if (!DateTime.TryParse(r[0], System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var quando)) return;
            if (!double.TryParse(r[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var rec)) return;
            if (!double.TryParse(r[2], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var prov)) return;
            bool racc = r[3].Trim() == "1";
            // A negative Recuperabile is the sentinel written after a cleanup; it is treated as no
            // measure.
            if (rec < 0) return;
            _ultima = (rec, prov, racc);
            _quando = quando;
        }
        catch (Exception ex) { Log.Warn("dottore-spazio-nascosto", "misura su disco: " + ex.Message); }
    }

    private static void ScriviMisuraSuDisco((double Recuperabile, double Provvisorio, bool Raccomandato) m,
        DateTime quando)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileDellaMisura)!);
            File.WriteAllLines(FileDellaMisura, new[]
            {
                quando.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                m.Recuperabile.ToString(System.Globalization.CultureInfo.InvariantCulture),
                m.Provvisorio.ToString(System.Globalization.CultureInfo.InvariantCulture),
                m.Raccomandato ? "1" : "0",
            });
        }
        catch (Exception ex)
        {
            Log.Warn("dottore-spazio-nascosto", "misura su disco: " + ex.Message);
        }
    }

    public bool AnalisiInCorso()
    {
        lock (_lucchetto) return _inCorso != null && !_inCorso.IsCompleted;
    }

    /// <summary>
    /// Spazio recuperabile con DISM /AnalyzeComponentStore, il conto che Microsoft fa con i suoi
    /// strumenti. Dà un ordine di grandezza, non il numero esatto, e può pesare: per questo è
    /// protetto e fuori dal percorso critico dell’autopsia.
    /// </summary>
    /// <remarks>
    /// Il tetto lo passa chi chiama, secondo il tipo di disco.
    /// </remarks>
    internal static (double Recuperabile, double Provvisorio, bool Raccomandato)? LeggiDaDism(int tettoMs = 3 * 60 * 1000)
    {
        try
        {
            var esito = ProcessRunner.Run("dism.exe",
                ["/Online", "/Cleanup-Image", "/AnalyzeComponentStore", "/English"],
                tettoMs);
            // A non-zero exit or a timeout gives null, which counts as a failure.
            return esito.Ok ? InterpretaAnalisi(esito.StdOut) : null;
        }
        catch (Exception ex)
        {
            Log.Warn("dottore-spazio-nascosto", "dism: " + ex.Message);
            return null;
        }
    }

    /// <summary>Cerca le cifre nell’uscita di DISM, anche in italiano.</summary>
    internal static (double Recuperabile, double Provvisorio, bool Raccomandato)? InterpretaAnalisi(string uscita)
    {
        // recuperabile starts at -1 and is only accepted when a size line parses, so output
        // without it yields null.
        double recuperabile = -1, provvisorio = 0;
        bool raccomandata = false, trovata = false;

        foreach (var riga in (uscita ?? "").Split('\n'))
        {
            string r = riga.Trim();
            // Splits at the first colon, so labels must not contain one.
            int due = r.IndexOf(':');
            if (due < 0) continue;
            string nome = r[..due].Trim();
            string valore = r[(due + 1)..].Trim();

            bool spazioEffettivo = nome.Contains("Actual Size", StringComparison.OrdinalIgnoreCase)
                                || nome.Contains("effettiv", StringComparison.OrdinalIgnoreCase);
            bool backup = nome.Contains("Backups and Disabled", StringComparison.OrdinalIgnoreCase)
                       || nome.Contains("Backup e funzionalit", StringComparison.OrdinalIgnoreCase);
            bool cacheDati = nome.Contains("Cache and Temporary", StringComparison.OrdinalIgnoreCase)
                          || nome.Contains("Cache e dati temporanei", StringComparison.OrdinalIgnoreCase);
            bool sì = nome.Contains("Cleanup Recommended", StringComparison.OrdinalIgnoreCase)
                   || nome.Contains("consigliat", StringComparison.OrdinalIgnoreCase);

            // Branch order matters: a line matching several labels is taken by the first.
            if (spazioEffettivo)
            {
                double gb = Gb(valore);
                if (gb >= 0) { recuperabile = gb; trovata = true; }
            }
            else if (backup || cacheDati)
            {
                double gb = Gb(valore);
                // Backups and cache lines are summed, e.g. 1.5 GB + 300 MB = 1.79 GB.
                if (gb >= 0) provvisorio += gb;
            }
            else if (sì)
                raccomandata = valore.StartsWith("Y", StringComparison.OrdinalIgnoreCase)
                            || valore.StartsWith("S", StringComparison.OrdinalIgnoreCase);
        }

        return trovata ? (recuperabile, provvisorio, raccomandata) : null;
    }

    private static double Gb(string valore)
    {
        var m = System.Text.RegularExpressions.Regex.Match(
            valore, @"([0-9]+(?:[.,][0-9]+)?)\s*(GB|MB|KB)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!m.Success) return -1;
        // Accepts both decimal separators: "4,25 GB" and "4.25 GB" both give 4.25.
        double n = double.Parse(m.Groups[1].Value.Replace(',', '.'),
            System.Globalization.CultureInfo.InvariantCulture);
        // Units are binary: 512 MB = 0.5 GB; any other match is already GB.
        return m.Groups[2].Value.ToUpperInvariant() switch
        {
            "MB" => n / 1024,
            "KB" => n / (1024.0 * 1024.0),
            _ => n,
        };
    }

    private static string RadiceDiSistema =>
        Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\";

    // La dimensione di un file di sistema può cambiare ad ogni passata (la pagina si gonfia
    // e si sgonfia), quindi si legge la taglia vera ogni volta - sono pochi file.
    private static double GbDelFile(string percorso)
    {
        // -1 when the file is missing or can't be read, so callers can tell it apart from an empty
        // file.
        try { return File.Exists(percorso) ? new System.IO.FileInfo(percorso).Length / (1024.0 * 1024 * 1024) : -1; }
        catch { return -1; }
    }
}
