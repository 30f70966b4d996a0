using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Text.RegularExpressions;
using BraleTra.Helpers;
using BraleTra.Services.Recupero;

namespace BraleTra.Services;

/// <summary>
/// Conta dal registro di sistema di Windows gli errori del disco (blocco
/// danneggiato, id 7) e i tentativi ripetuti di lettura (id 51 e 153), per disco
/// e per giorno, e li aggiunge ai dischi letti con SMART.
/// </summary>
public static class ErroriDiscoDiWindows
{
    /// <summary>
    /// Captures N from "\HarddiskN\"; the one-second timeout bounds matching on long event text.
    /// </summary>
    private static readonly Regex NomeDelDisco = new(@"\\Harddisk(?<n>\d+)\\",
        RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    /// <summary>Quanto indietro guardare, in giorni.</summary>
    public const int Giorni = 30;

    /// <summary>
    /// Caps the events read, so a flooded log cannot make the scan unbounded.
    /// </summary>
    private const int Tetto = 3000;

    public const int IdBloccoDanneggiato = 7;

    public static readonly int[] IdRitentativi = { 51, 153 };

    private static readonly IReadOnlyDictionary<string, int> Vuoto =
        new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>Il numero del disco nel nome "\Harddisk1\": -1 se non si legge.</summary>
    public static int IndiceDelDisco(string? dati)
    {
        try
        {
            var m = NomeDelDisco.Match(dati ?? "");
            // NumberStyles.None accepts digits only; a match that still overflows int gives -1.
            return m.Success && int.TryParse(m.Groups["n"].Value, NumberStyles.None,
                CultureInfo.InvariantCulture, out int n) ? n : -1;
        }
        catch (RegexMatchTimeoutException) { return -1; }
    }

    /// <summary>Tentativi di lettura e blocchi danneggiati per disco, per giorno.</summary>
    public static IReadOnlyDictionary<int, PerDisco> Conta(IEnumerable<Evento>? eventi)
    {
        var perDisco = new Dictionary<int, PerDisco>();
        foreach (var (quando, id, dati) in eventi ?? Enumerable.Empty<Evento>())
        {
            int disco = IndiceDelDisco(dati);
            bool danneggiato = id == IdBloccoDanneggiato;
            // Events without a readable disk number or with another id are not counted.
            if (disco < 0 || (!danneggiato && !IdRitentativi.Contains(id))) continue;
            if (!perDisco.TryGetValue(disco, out var c)) perDisco[disco] = c = new PerDisco();
            // Days are keyed as "yyyy-MM-dd" from the event time as the reader returns it.
            c.Conta(danneggiato, quando.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        return perDisco;
    }

    public static void Aggiungi(IReadOnlyList<SmartDisk>? dischi)
    {
        if (dischi == null || dischi.Count == 0) return;
        // Sotto le prove automatiche il registro di Windows non si legge.
        if (AccessoAiDischi.SottoProveAutomatiche) return;
        var letti = Leggi();
        // null = registro non pervenuto: si mostrano le cifre dell'ultimo giro
        // riuscito invece di azzerarle e far sparire la spia appena serve.
        if (letti == null) return;
        var perDisco = Conta(letti);
        // Disks with no events get the shared empty dictionary, clearing any earlier counts.
        foreach (var d in dischi.Where(x => x != null && x.Indice >= 0))
        {
            perDisco.TryGetValue(d.Indice, out var c);
            d.ErroriLetturaPerGiorno = c?.Lettura ?? Vuoto;
            d.RitentativiPerGiorno = c?.Ritentativi ?? Vuoto;
        }
    }

    private static IReadOnlyList<Evento>? Leggi()
    {
        // Solo gli eventi degli ultimi giorni: il filtro su timediff lo fa il
        // registro stesso, il tetto sotto resta solo come limite. null quando il
        // registro non si legge, per non azzerare le spie dell'ultimo giro.
        try
        {
            // 30 days is 2,592,000,000 ms, more than int holds, hence long.
            long fondo = (long)TimeSpan.FromDays(Giorni).TotalMilliseconds;
            string interrogazione = "*[System[Provider[@Name='disk'] and " +
                "(EventID=" + IdBloccoDanneggiato + " or EventID=" +
                string.Join(" or EventID=", IdRitentativi) + ") and " +
                "TimeCreated[timediff(@SystemTime) <= " +
                fondo.ToString(CultureInfo.InvariantCulture) + "]]]";
            var q = new EventLogQuery("System", PathType.LogName, interrogazione);
            // Dal più nuovo: se il tetto viene raggiunto restano gli eventi
            // recenti, quelli che contano.
            q.ReverseDirection = true;
            var lista = new List<Evento>();
            using var letti = new EventLogReader(q);
            // Stops at Tetto even if more events match; since reading is newest first, the oldest
            // are dropped.
            for (var e = letti.ReadEvent(); e != null && lista.Count < Tetto; e = letti.ReadEvent())
            {
                using (e)
                {
                    string dati = string.Join(" ", (e.Properties ?? new List<EventProperty>())
                        .Select(p => Convert.ToString(p?.Value, CultureInfo.InvariantCulture) ?? ""));
                    // Events without a creation time are skipped.
                    if (e.TimeCreated is { } quando) lista.Add(new Evento(quando, e.Id, dati));
                }
            }
            return lista;
        }
        catch (Exception ex)
        {
            Log.Warn("dischi", "errori del disco nel registro di Windows non letti: " + ex.Message);
            return null;
        }
    }

    public readonly record struct Evento(DateTime Quando, int Id, string Dati);

    public sealed class PerDisco
    {
        private readonly Dictionary<string, int> _lettura = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _ritentativi = new(StringComparer.Ordinal);
        public IReadOnlyDictionary<string, int> Lettura => _lettura;
        public IReadOnlyDictionary<string, int> Ritentativi => _ritentativi;

        internal void Conta(bool lettura, string giorno)
        {
            var d = lettura ? _lettura : _ritentativi;
            d[giorno] = d.GetValueOrDefault(giorno) + 1;
        }
    }
}
