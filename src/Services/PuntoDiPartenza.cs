namespace BraleTra.Services;

/// <summary>
/// Il valore di partenza di una lettura: la prima lettura lo fissa, le successive dicono se e cambiato
/// rispetto a quello.
/// </summary>
public sealed class PuntoDiPartenza<T>
{
    bool _noto;
    T? _valore;

    public void Azzera()
    {
        _noto = false;
        _valore = default;
    }

    /// <summary>
    /// A read that failed neither sets the baseline nor counts as a change.
    /// </summary>
    public bool Cambiato(bool letto, T adesso)
    {
        if (!letto) return false;
        // The first good read only fixes the baseline, so it never reports a change.
        if (!_noto) { _noto = true; _valore = adesso; return false; }
        return !EqualityComparer<T>.Default.Equals(_valore, adesso);
    }

    /// <summary>Il valore fissato dalla prima lettura.</summary>
    public T? Valore => _valore;

    public bool Noto => _noto;
}
