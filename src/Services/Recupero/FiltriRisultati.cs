using System;
using System.Collections.Generic;

namespace BraleTra.Services.Recupero;

/// <summary>I filtri e gli ordinamenti del pannello risultati, sulla falsariga di Glary.
/// Logica pura: nessuna interfaccia qui dentro, cosi' si puo' collaudare senza schermo.</summary>
public static class FiltriRisultati
{
    // Le chiavi sono interne: ogni descrizione porta con se' la parte italiana e quella inglese.
    public const string PeriodoSempre = "sempre";
    /// <summary>
    /// Keys are compared by exact string match in every switch below, so a changed value must
    /// change everywhere the key is stored or sent.
    /// </summary>
    public const string PeriodoSettimana = "settimana";
    public const string PeriodoMese = "mese";
    public const string PeriodoAnno = "anno";

    /// <summary>I periodi nell'ordine in cui compaiono nella tendina.</summary>
    public static readonly string[] PeriodiInOrdine = { PeriodoSempre, PeriodoSettimana, PeriodoMese, PeriodoAnno };

    /// <summary>
    /// An unknown key yields two empty strings rather than throwing, so the dropdown shows a blank
    /// entry instead of failing.
    /// </summary>
    public static (string it, string en) NomePeriodo(string chiave) => chiave switch
    {
        PeriodoSempre => ("Di qualsiasi data", "Any date"),
        PeriodoSettimana => ("Dell'ultima settimana", "Past week"),
        PeriodoMese => ("Dell'ultimo mese", "Past month"),
        PeriodoAnno => ("Dell'ultimo anno", "Past year"),
        _ => ("", ""),
    };

    /// <summary>Quanti giorni conta ogni periodo. 0 vuol dire "niente limiti".</summary>
    public static int GiorniDelPeriodo(string chiave) => chiave switch
    {
        PeriodoSettimana => 7,
        PeriodoMese => 31,
        PeriodoAnno => 365,
        _ => 0,
    };

    /// <summary>La data buona da confrontare: prima quella di eliminazione, se c'e', poi quella del file.</summary>
    public static DateTime? Quando(FileRecuperabile? file)
        => file == null ? null : file.DataEliminazione ?? file.DataModifica;

    /// <summary>
    /// True when the file has neither a deletion date nor a modification date.
    /// </summary>
    public static bool SenzaData(FileRecuperabile file) => Quando(file) == null;

    /// <summary>Sta nell'intervallo del periodo scelto. Senza data passa solo se il periodo non limita.</summary>
    public static bool DentroIlPeriodo(FileRecuperabile file, string periodo, DateTime adesso)
    {
        // Any key other than week, month or year gives 0 and so never restricts, including null or
        // an unknown value.
        var giorni = GiorniDelPeriodo(periodo);
        if (giorni <= 0) return true;
        var quando = Quando(file);
        // Undated files are excluded once a period limits, so they show only under "any date".
        if (quando == null) return false;
        // A date later than now counts as inside the period, so clock skew or a bad timestamp
        // never hides a file.
        if (quando is { } d && d > adesso) return true;
        // The bound is inclusive: with a week, a file dated exactly 7.0 days before now passes,
        // 7.01 does not.
        return (adesso - quando.Value).TotalDays <= giorni;
    }

    /// <summary>
    /// Null-safe through the property pattern: a null file gives false.
    /// </summary>
    public static bool SoloIlNome(FileRecuperabile file)
        => file is { Stato: StatoRecupero.Sovrascritto };

    public static bool NonSiSaSeTorna(FileRecuperabile file)
        => file is { Stato: StatoRecupero.Sconosciuto };

    /// <summary>
    /// Partial files are grouped with damaged ones here.
    /// </summary>
    public static bool Danneggiato(FileRecuperabile file)
        => file is { Stato: StatoRecupero.Danneggiato or StatoRecupero.Parziale };

    /// <summary>Il criterio unico per cui un file non va elencato tra i risultati.
    /// Usato identico da conteggio, elenco e spunta, cosi' i tre pezzi coincidono.
    /// NON accenna al periodo: ogni chiamante lo aggiunge.</summary>
    public static bool DaNonMostrare(FileRecuperabile file, bool confinatoInUnaCartella = false)
        => SoloIlNome(file) || NonSiSaSeTorna(file) || Vuoto(file);

    /// <summary>
    /// Only a non-folder with size zero or less that is neither overwritten nor of unknown state;
    /// folders are never empty by this test.
    /// </summary>
    public static bool Vuoto(FileRecuperabile file)
        => file != null && !file.Cartella && file.Dimensione <= 0 && !SoloIlNome(file) && !NonSiSaSeTorna(file);

    /// <summary>Recuperabile perche' e' segnato cosi', ma senza nulla da cui leggere i dati.</summary>
    public static bool SenzaDoveLeggere(FileRecuperabile file)
    {
        // Folders and zero-size files have nothing to read by design, so they are not reported
        // here.
        if (file == null || file.Cartella || file.Dimensione <= 0) return false;
        if (file.Stato != StatoRecupero.Recuperabile) return false; // il resto lo dicono gia' i filtri
        // Resident content, a source file or any present run with length above zero each count as
        // somewhere to read from.
        if (file.ContenutoResidente is { Length: > 0 }) return false;
        if (!string.IsNullOrEmpty(file.FileSorgente)) return false;
        if (file.Tratti != null)
            foreach (var t in file.Tratti)
                if (!t.Mancante && t.Lunghezza > 0) return false;
        // Reached also when Tratti is null or every run is missing or empty.
        return true;
    }

    // Le chiavi restano le stesse: alla tendina mostrano una descrizione, non il nome tecnico,
    // che per uno non sa nulla non dice niente.
    public static readonly string[] MisureInOrdine = { MisuraQualsiasi, MisuraPiccoli, MisuraMedi, MisuraGrandi };

    /// <summary>
    /// Sizes in the labels match the 1024-based thresholds below, so "1 MB" means 1,048,576 bytes.
    /// </summary>
    public static (string it, string en) NomeMisura(string chiave) => chiave switch
    {
        MisuraQualsiasi => ("Di qualsiasi dimensione", "Any size"),
        MisuraPiccoli => ("Piccoli (meno di 1 MB)", "Small (under 1 MB)"),
        MisuraMedi => ("Medi (da 1 a 10 MB)", "Medium (1 to 10 MB)"),
        MisuraGrandi => ("Grandi (più di 10 MB)", "Large (over 10 MB)"),
        _ => ("", ""),
    };

    // Le soglie sono in base 1024.
    private const long UnMega = 1024L * 1024;
    /// <summary>
    /// 10 * 1,048,576 = 10,485,760 bytes.
    /// </summary>
    private const long DieciMega = 10 * UnMega;

    public const string MisuraQualsiasi = "qualsiasi";
    public const string MisuraPiccoli = "piccoli";
    public const string MisuraMedi = "medi";
    public const string MisuraGrandi = "grandi";

    public static bool DentroLaMisura(FileRecuperabile file, string misura)
    {
        // A null file, an empty key or "qualsiasi" always passes; an unknown key also passes
        // through the default arm.
        if (file == null || misura == MisuraQualsiasi || string.IsNullOrEmpty(misura)) return true;
        long d = file.Dimensione;
        // Ranges are half-open so each size lands in exactly one bucket: exactly 1,048,576 bytes
        // is medium, not small.
        return misura switch
        {
            MisuraPiccoli => d < UnMega,
            MisuraMedi => d >= UnMega && d < DieciMega,
            MisuraGrandi => d >= DieciMega,
            _ => true,
        };
    }

    /// <summary>
    /// The array order is the dropdown order, independent of the order of the constants below.
    /// </summary>
    public static readonly string[] OrdiniInOrdine =
        { OrdineRecuperabilita, OrdineData, OrdineEliminazione, OrdineDimensione, OrdineNome };

    public static (string it, string en) NomeOrdine(string chiave) => chiave switch
    {
        OrdineRecuperabilita => ("Prima quelli recuperabili", "Recoverable first"),
        OrdineData => ("Prima i più recenti", "Most recent first"),
        OrdineDimensione => ("Prima i più grandi", "Largest first"),
        OrdineNome => ("In ordine di nome", "By name"),
        OrdineEliminazione => ("Prima quelli cancellati da poco", "Most recently deleted first"),
        _ => ("", ""),
    };

    public const string OrdineRecuperabilita = "recuperabilita";
    public const string OrdineData = "data";
    public const string OrdineDimensione = "dimensione";
    public const string OrdineNome = "nome";
    public const string OrdineEliminazione = "eliminazione";

    /// <summary>Il peso di una condizione nell'elenco: piu' basso vince, i recuperabili stanno in cima.</summary>
    private static int PesoRecuperabilita(FileRecuperabile file)
        => file.Stato switch
        {
            StatoRecupero.Recuperabile => 0,
            StatoRecupero.Sconosciuto => 2,
            _ => 3,
        };

    /// <summary>Piu' basso vince. Integro prima perche' e' quello che serve; troncato dopo.</summary>
    private static int PesoIntegrita(FileRecuperabile file) => file.Integrita switch
    {
        IntegritaFile.Integro => 0,
        IntegritaFile.NonVerificata => 1,
        IntegritaFile.Troncato => 2,
        _ => 3,
    };

    /// <summary>Il confronto vero tra due righe, secondo l'ordinamento scelto.</summary>
    public static int Confronta(FileRecuperabile a, FileRecuperabile b, string ordine)
        => Confronta(a, b, ordine, false);

    /// <summary>girato: i confronti si ribaltano.</summary>
    public static int Confronta(FileRecuperabile a, FileRecuperabile b, string ordine, bool girato)
    {
        // A null on either side compares equal, leaving its position to the sort.
        if (a == null || b == null) return 0;
        // dir flips only the main criterion; the name tie-break and the placement of undated files
        // keep their direction.
        var dir = girato ? -1 : 1;
        switch (ordine)
        {
            case OrdineData:
                {
                    var qa = Quando(a);
                    var qb = Quando(b);
                    if (qa == null && qb == null) return PerNome(a, b);
                    // Undated files always sink to the bottom, whether or not the order is
                    // reversed.
                    if (qa == null) return 1;
                    if (qb == null) return -1;
                    // b is compared to a so the newest comes first when dir is 1.
                    var c = dir * qb.Value.CompareTo(qa.Value);
                    return c != 0 ? c : PerNome(a, b);
                }
            case OrdineDimensione:
                {
                    // Largest first: b before a.
                    var c = dir * b.Dimensione.CompareTo(a.Dimensione);
                    return c != 0 ? c : PerNome(a, b);
                }
            case OrdineNome:
                return dir * PerNome(a, b);
            case OrdineEliminazione:
                {
                    var da = a.DataEliminazione;
                    var db = b.DataEliminazione;
                    if (da == null && db == null) return PerNome(a, b);
                    // Only the deletion date counts here; a file with just a modification date
                    // still sinks as undated.
                    if (da == null) return 1;
                    if (db == null) return -1;
                    var c = dir * db.Value.CompareTo(da.Value);
                    return c != 0 ? c : PerNome(a, b);
                }
            // Any unknown key, null included, sorts by recoverability.
            default: // recuperabilita
                {
                    // Lower weight first: recoverable 0, unknown 2, every other state 3.
                    var c = dir * PesoRecuperabilita(a).CompareTo(PesoRecuperabilita(b));
                    if (c != 0) return c;
                    c = dir * PesoIntegrita(a).CompareTo(PesoIntegrita(b));
                    if (c != 0) return c;
                    // A parita' di tutto, il piu' grande in cima: e' il criterio che gia' usava la griglia.
                    var g = b.Dimensione.CompareTo(a.Dimensione);
                    // The size tie-break ignores dir, so equal weights stay largest first even
                    // when reversed.
                    return g != 0 ? g : PerNome(a, b);
                }
        }
    }

    /// <summary>
    /// Null names compare as empty; culture-aware and case-insensitive, so the result can differ
    /// between user cultures.
    /// </summary>
    private static int PerNome(FileRecuperabile a, FileRecuperabile b)
        => string.Compare(a.Nome ?? "", b.Nome ?? "", StringComparison.CurrentCultureIgnoreCase);

    /// <summary>Il comparatore intero, per chi ordina una copia a parte.</summary>
    public static IComparer<FileRecuperabile> Confronto(string ordine) => new ConfrontoRisultati(ordine);

    /// <summary>
    /// Always uses the non-reversed order.
    /// </summary>
    private sealed class ConfrontoRisultati : IComparer<FileRecuperabile>
    {
        private readonly string _ordine;
        public ConfrontoRisultati(string ordine) => _ordine = ordine;
        public int Compare(FileRecuperabile a, FileRecuperabile b) => Confronta(a, b, _ordine);
    }
}
