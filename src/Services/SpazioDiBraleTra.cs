using BraleTra.Services.Recupero;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services;

/// <summary>
/// Lo spazio del disco che BraleTra tiene da parte: la zona di
/// sicurezza della pulizia e la quarantena dei residui.
/// </summary>
public static class SpazioDiBraleTra
{
    /// <summary>
    /// Quanto tiene da parte: la zona di sicurezza della pulizia,
    /// che Svuota adesso libera, e la quarantena, che
    /// Svuota la quarantena cancella. I valori negativi valgono zero.
    /// </summary>
    public readonly struct Misura
    {
        public Misura(long zona, long quarantena)
        {
            // Clamping here keeps Totale from ever being below either part, so callers can test
            // Totale > 0 alone.
            Zona = Math.Max(0, zona);
            Quarantena = Math.Max(0, quarantena);
        }

        public long Zona { get; }
        public long Quarantena { get; }
        public long Totale => Zona + Quarantena;
    }

    /// <summary>
    /// Quanto pesano insieme. La misura resta valida per trenta
    /// secondi: in quel tempo si restituisce quella gia' letta.
    /// Se la sonda fallisce, vale zero.
    /// </summary>
    public static Misura Adesso()
    {
        lock (_chiave)
        {
            // The cache check and the store are in separate locks so the probe runs outside the
            // lock; two callers may both probe after expiry, and the later one's result is kept.
            if (_ultima is { } vecchia && (DateTime.Now - vecchia.Quando).TotalSeconds < 30)
                return vecchia.Cifre;
        }

        Misura cifre;
        // Any exception from the probe yields a zero measure instead of reaching the caller, and
        // that zero is cached for thirty seconds like a real reading.
        try { cifre = Sonda(); }
        catch { cifre = new Misura(0, 0); }

        lock (_chiave) _ultima = (DateTime.Now, cifre);
        return cifre;
    }

    public static void Dimentica()
    {
        // Clearing the cache forces the next Adesso call to probe again, even within thirty
        // seconds.
        lock (_chiave) _ultima = null;
    }

    // La sonda: sotto le prove automatiche non misura nulla.
    internal static Func<Misura> Sonda = () =>
        Recupero.AccessoAiDischi.SottoProveAutomatiche ? new Misura(0, 0) : Leggi();

    private static (DateTime Quando, Misura Cifre)? _ultima;
    private static readonly object _chiave = new();

    private static Misura Leggi()
    {
        long zona = 0, quarantena = 0;
        // Each part is read on its own, so a failure in one still leaves the other's size in the
        // result.
        try { zona = ZonaDiSicurezza.DiSerie().ByteInZona(); } catch { }
        try { quarantena = QuarantenaResidui.DiSerie(null).Elenco().Sum(e => e.Byte); } catch { }
        return new Misura(zona, quarantena);
    }

    /// <summary>
    /// La frase che lo racconta per intero, con dove si libera
    /// ciascuna parte; vuota se non c'e' nulla da parte.
    /// </summary>
    public static string Frase(Misura m)
    {
        if (m.Totale <= 0)
            return "";
        var zona = BraleTra.Helpers.Loc.T("{0} nella zona di sicurezza della pulizia (si libera da Spazio su disco con “Svuota adesso”)", "{0} in the cleanup safety zone (freed from Disk space with “Empty now”)", CleanupService.FormatBytes(m.Zona));
        var quar = BraleTra.Helpers.Loc.T("{0} di residui in quarantena (si libera da “Cosa è cambiato” con “Svuota la quarantena”)", "{0} of leftovers in quarantine (freed from “What changed” with “Empty the quarantine”)", CleanupService.FormatBytes(m.Quarantena));
        // When only one part is nonzero only that clause is shown; Totale > 0 above guarantees at
        // least one is.
        var parte = m.Zona > 0 && m.Quarantena > 0
            ? zona + BraleTra.Helpers.Loc.T(" e ", " and ") + quar
            : m.Zona > 0 ? zona : quar;
        return BraleTra.Helpers.Loc.T("BraleTra tiene da parte {0}: {1}.", "BraleTra is keeping {0} aside: {1}.", CleanupService.FormatBytes(m.Totale), parte);
    }

    /// <summary>
    /// La stessa cosa, in poche parole; vuota se non c'e' nulla da parte.
    /// </summary>
    public static string Breve(Misura m) => m.Totale > 0
        ? BraleTra.Helpers.Loc.T("{0} tenuti da parte da BraleTra", "{0} kept aside by BraleTra", CleanupService.FormatBytes(m.Totale))
        : "";
}
