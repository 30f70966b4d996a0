/*
 * Turns a disk's daily history into early-warning signals over a 30-day window that ends on a
 * given day. DelDisco keeps the history points whose disk name matches the instance name, ignoring
 * case. It reads a positive threshold for attribute 232 and passes everything to Giudica. Giudica
 * counts the distinct days with unread blocks and with retried operations, then asks Riserva
 * whether the reserve value dropped. At most three signals come out: read errors on one or more
 * days, retries on three or more days, and a falling reserve. Dates are "yyyy-MM-dd" strings, and
 * any that fail to parse are ignored.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// SEGNALI PRECOCI DEL DISCO. Il disco non fallisce all'improvviso: prima il registro di Windows riporta
/// blocchi non letti, operazioni non riuscite o ripetute, e un SSD consuma la sua riserva di scorta.
public static class SegnaliPrecociDisco
{
    public const string CodiceLettura   = "errori-lettura";
    public const string CodiceRitentativi = "ritentativi";
    public const string CodiceRiserva   = "riserva-in-calo";
    /// Giorni osservati, fino a oggi compreso.
    public const int Finestra = 30;
    /// Le operazioni ripetute contano solo se compaiono in almeno tanti giorni diversi della finestra.
    public const int GiorniRitentativi = 3;

    /// Classifica la stabilità del disco negli ultimi 30 giorni. `ErroriLettura` e `Ritentativi`
    /// mancanti valgono 0.
    public static IReadOnlyList<SegnalePrecoce> Giudica(string disco,
        IEnumerable<SmartPoint> storicoDisco, ICollection<string> giorniLettura,
        ICollection<string> giorniRitentativi, int? sogliaRiserva, string oggi)
    {
        var risultati = new List<SegnalePrecoce>();
        // An unparsable oggi yields an empty list, so the caller gets no signals at all.
        if (Data(oggi) is not { } fine) return risultati;
        // If fine is day D, inizio is D-30, and the filters below keep data > inizio && data <=
        // fine. That covers days D-29 through D, exactly 30 days.
        var inizio = fine.AddDays(-Finestra);
        // Points before the window are kept on purpose: Riserva needs them as a baseline. Points
        // after oggi and points with unparsable dates are dropped.
        var lettura = (storicoDisco ?? Enumerable.Empty<SmartPoint>())
            .Where(p => p != null && Data(p.Date) is { } giorno && giorno <= fine).ToList();

        // The set uses ordinal comparison, so a day reported by both the log list and the history
        // counts once.
        var giorniBlocchi = new HashSet<string>(
            (giorniLettura ?? System.Array.Empty<string>()).Where(g => Data(g) is { } data && data > inizio && data <= fine),
            System.StringComparer.Ordinal);
        // Merges history days with ErroriLettura above zero. For example, log days A and B plus
        // history days B and C give a count of 3.
        giorniBlocchi.UnionWith(lettura.Where(p => p.ErroriLettura > 0 && Data(p.Date) is { } data && data > inizio && data <= fine).Select(p => p.Date));
        var giorniLentezza = new HashSet<string>(
            (giorniRitentativi ?? System.Array.Empty<string>()).Where(g => Data(g) is { } data && data > inizio && data <= fine),
            System.StringComparer.Ordinal);
        giorniLentezza.UnionWith(lettura.Where(p => p.Ritentativi > 0 && Data(p.Date) is { } data && data > inizio && data <= fine).Select(p => p.Date));

        // A single day is enough for this signal; Lettura decides its severity from the count.
        if (giorniBlocchi.Count > 0)
            risultati.Add(Lettura(disco, giorniBlocchi.Count));
        // With two retry days nothing is reported; from three days on, a warning is added.
        if (giorniLentezza.Count >= GiorniRitentativi)
            risultati.Add(Ritentativi(disco, giorniLentezza.Count));
        if (Riserva(disco, lettura, sogliaRiserva, inizio) is { } riserva)
            risultati.Add(riserva);

        return risultati;
    }

    public static IReadOnlyList<SegnalePrecoce> DelDisco(SmartDisk d, IEnumerable<SmartPoint> storico, string oggi)
    {
        if (d == null) return new List<SegnalePrecoce>();
        var punti = (storico ?? Enumerable.Empty<SmartPoint>())
            .Where(p => p != null && string.Equals(p.Disk, d.InstanceName, System.StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The threshold is passed only when attribute 232 exists and has a positive Threshold.
        // Otherwise null disables the threshold check in Riserva.
        int? soglia = d.Attributes.TryGetValue(232, out var riserva) && riserva.Threshold > 0 ? riserva.Threshold : null;
        return Giudica(d.Label, punti, Giorni(d.ErroriLetturaPerGiorno),
            Giorni(d.RitentativiPerGiorno), soglia, oggi);
    }

    /// <summary>
    /// Keeps only the days with a positive count; a null dictionary gives an empty list. Keys are
    /// not validated here, because Giudica drops the ones that don't parse.
    /// </summary>
    private static List<string> Giorni(IReadOnlyDictionary<string, int> perGiorno)
        => perGiorno != null
            ? perGiorno.Where(kv => kv.Value > 0).Select(kv => kv.Key).ToList()
            : new List<string>();

    /// Un blocco non riletto è il caso più netto. Un giorno solo resta 'da tenere d'occhio'; ripetuto
    /// in un altro giorno, è già un problema del disco.
    private static SegnalePrecoce Lettura(string disco, int giorni)
    {
        // Two or more days make it critical with confidence 75; one day stays a warning with
        // confidence 50.
        bool diffuso = giorni >= 2;
        return new SegnalePrecoce
        {
            Disco = disco,
            Codice = CodiceLettura,
            Severita = diffuso ? "critical" : "warning",
            Confidenza = diffuso ? 75 : 50,
            Titolo = Loc.T("{0}: Windows non è riuscito a leggere alcuni blocchi del disco", "{0}: Windows couldn't read some blocks of the drive", disco),
            Evidenza = Loc.N(giorni,
                "Il registro di Windows riporta blocchi danneggiati su questo disco in 1 giorno degli ultimi 30.",
                "Il registro di Windows riporta blocchi danneggiati su questo disco in {0} giorni diversi degli ultimi 30.",
                "The Windows log reports bad blocks on this drive on 1 day of the last 30.",
                "The Windows log reports bad blocks on this drive on {0} different days of the last 30.")
                + " " + (diffuso
                    ? Loc.T("Non è un caso isolato: spesso succede prima che i contatori del disco se ne accorgano.", "It isn't an isolated case: it often happens before the drive's counters notice.")
                    : Loc.T("Visto una volta sola: si ricontrolla ogni giorno, e se si ripete in un altro giorno diventa da sistemare.", "Seen only once: it's checked again every day, and if it happens on another day it becomes something to fix.")),
            Azione = diffuso
                ? Loc.T("Conviene copiare subito i dati importanti su un altro supporto: un disco che non rilegge i suoi blocchi può perderli. Prima della copia, niente controlli che riscrivono il disco.", "Copy the important data to another device right away: a drive that can't read its blocks back can lose them. Until the copy is done, no checks that rewrite the drive.")
                : Loc.T("Conviene controllare che i dati importanti abbiano una copia aggiornata.", "Make sure the important data has an up-to-date copy."),
        };
    }

    /// Operazioni non riuscite o ripetute sul disco, in più giorni diversi della finestra.
    private static SegnalePrecoce Ritentativi(string disco, int giorni)
    {
        // Appended after the evidence because retries can also come from a cable, a port or an
        // unplugged external drive, not only from the disk.
        string causa = Loc.T(
            "Succede quando il disco risponde a fatica, ma anche con un cavo o una porta USB che fanno contatto male, o staccando un disco esterno mentre Windows lo usa.",
            "It happens when the drive struggles to answer, but also with a cable or USB port that makes poor contact, or when an external drive is unplugged while Windows is using it.");
        // Always a warning with confidence 40, the lowest of the three signals, whatever the
        // number of days.
        return new SegnalePrecoce
        {
            Disco = disco,
            Codice = CodiceRitentativi,
            Severita = "warning",
            Confidenza = 40,
            Titolo = Loc.T("{0}: Windows ha avuto difficoltà a leggere o scrivere sul disco", "{0}: Windows had trouble reading from or writing to the drive", disco),
            Evidenza = Loc.N(giorni, "Il registro di Windows riporta operazioni non riuscite o ripetute su questo disco in 1 giorno degli ultimi 30.", "Il registro di Windows riporta operazioni non riuscite o ripetute su questo disco in {0} giorni diversi degli ultimi 30.", "The Windows log reports failed or retried operations on this drive on 1 day of the last 30.", "The Windows log reports failed or retried operations on this drive on {0} different days of the last 30.")
                + " " + causa,
            Azione = Loc.T("Conviene controllare il cavo o provare un'altra porta, e intanto verificare che i dati importanti abbiano una copia aggiornata.", "Check the cable or try another port, and meanwhile make sure the important data has an up-to-date copy.")
        };
    }

    /// SSD con riserva di scorta (attributo 232) in calo: l'ultimo valore si confronta con l'ultimo
    /// letto prima della finestra, o altrimenti con il primo dentro la finestra. Se è già alla soglia
    /// del produttore non si segnala qui.
    private static SegnalePrecoce Riserva(string disco, List<SmartPoint> punti, int? soglia, System.DateTime inizio)
    {
        // Ordinal order on "yyyy-MM-dd" strings matches calendar order, and Giudica already
        // removed unparsable dates. Points without a reserve value are skipped.
        var ordinati = punti.Where(p => p.Riserva != null).OrderBy(p => p.Date, System.StringComparer.Ordinal).ToList();
        // A trend needs at least two readings.
        if (ordinati.Count < 2) return null;
        var ultimo = ordinati[^1];
        // Every reading except the latest is a candidate baseline.
        var prima = ordinati.Take(ordinati.Count - 1).ToList();
        // Prefers the last reading on or before inizio, so the whole window is measured. Without
        // one, it falls back to the first reading inside the window.
        var confronto = prima.LastOrDefault(p => Data(p.Date) is { } giorno && giorno <= inizio)
                        ?? prima.FirstOrDefault(p => Data(p.Date) is { } giorno && giorno > inizio);
        // Two points with the same date as the latest give no time span, so no trend is reported.
        if (confronto == null || string.Equals(confronto.Date, ultimo.Date, System.StringComparison.Ordinal)) return null;
        int da = (int)confronto.Riserva!, a = (int)ultimo.Riserva!;
        // Only a strict drop counts: a stable or rising reserve gives null.
        if (a >= da) return null;
        // A reserve already at or below the manufacturer's threshold gives null here.
        if (soglia is { } s && a <= s) return null;
        // Days between the baseline and the latest reading, at least 1. For example, a baseline of
        // 100 taken 35 days before a latest reading of 97 gives "was 100%, today 97%, in 35 days".
        int giorni = System.Math.Max(1, (int)(Data(ultimo.Date)!.Value - Data(confronto.Date)!.Value).TotalDays);
        return new SegnalePrecoce
        {
            Disco = disco,
            Codice = CodiceRiserva,
            Severita = "warning",
            Attributo = 232,
            Confidenza = 55,
            Titolo = Loc.T("{0}: la riserva di scorta dell'SSD sta calando", "{0}: the SSD's spare reserve is going down", disco),
            Evidenza = Loc.N(giorni,
                "Riserva di scorta dichiarata dall'unità: era {1}%, oggi è {2}%, in 1 giorno.",
                "Riserva di scorta dichiarata dall'unità: era {1}%, oggi è {2}%, in {0} giorni.",
                "Spare reserve declared by the drive: it was {1}%, today it's {2}%, in 1 day.",
                "Spare reserve declared by the drive: it was {1}%, today it's {2}%, in {0} days.", da, a)
                + " " + Loc.T("L'SSD usa la scorta al posto delle celle che cedono: se cala, le celle stanno cedendo.", "The SSD uses the spare in place of cells that fail: if it goes down, cells are failing.")
                + (soglia is { } threshold ? " " + Loc.T("La soglia del produttore è {0}%.", "The manufacturer's threshold is {0}%.", threshold) : ""),
            Azione = Loc.T("L'SSD funziona: conviene tenere i backup attivi e ricontrollare. Se scende alla soglia del produttore, va sostituito.", "The SSD works: keep backups running and check again. If it drops to the manufacturer's threshold, it needs replacing."),
        };
    }
    /// <summary>
    /// Exact parse with the invariant culture. A null day is turned into an empty string, which
    /// fails to parse and gives null, like any malformed text.
    /// </summary>
    private static System.DateTime? Data(string giorno)
        => System.DateTime.TryParseExact(giorno ?? "", "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var data) ? data : null;
}
