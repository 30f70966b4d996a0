namespace BraleTra.Helpers;

/// <summary>Biglietti numerati per le letture: si applica solo una lettura non più vecchia
/// dell'ultima applicata.</summary>
public sealed class OrdineDelleLetture
{
    /// <summary>
    /// Shared by all instances, so tickets from different readers are comparable.
    /// </summary>
    private static long _ultimo;
    private long _applicato;
    private readonly object _serratura = new();

    /// <summary>Un biglietto nuovo, sempre più alto dei precedenti.</summary>
    public static long Nuova() => Interlocked.Increment(ref _ultimo);

    /// <summary>Vero se il biglietto non è più vecchio dell'ultimo applicato; lo registra.</summary>
    public bool SiApplica(long biglietto)
    {
        lock (_serratura)
        {
            // An equal ticket still applies: only strictly older readings are refused.
            if (biglietto < _applicato) return false;
            _applicato = biglietto;
            return true;
        }
    }
}
