namespace BraleTra.Helpers;

/// <summary>
/// L'<b>indietro</b> delle schermate, come quello di una scheda di browser: torno
/// alla schermata dove stavo poco fa, una per una. Tiene una lista limitata di passi.
/// </summary>
public sealed class CronologiaNavigazione
{
    /// <summary>Quanti passi indietro conservo; il più vecchio si perde.</summary>
    public const int PassiMassimi = 30;

    private readonly List<Type> _passi = new();

    /// <summary>Dove sto ora.</summary>
    public Type? Corrente { get; private set; }

    /// <summary>C'è un passo indietro?</summary>
    public bool PuoTornare => _passi.Count > 0;

    /// <summary>Quanti passi indietro ho (per la scritta sul bottone).</summary>
    public int Quanti => _passi.Count;

    /// <summary>
    /// Vado su un'altra schermata: ricordo quella dove stavo.
    /// <b>Idempotente: stare già sulla stessa schermata non conta</b> —
    /// il refresh della stessa schermata non deve gonfiare la storia con duplicati.
    /// </summary>
    public bool Vado(Type schermata)
    {
        // Returns true only when the screen really changed, so callers can skip work on a refresh.
        if (schermata == null) return false;
        if (Corrente == schermata) return false; // refresh della stessa schermata
        if (Corrente != null)
        {
            _passi.Add(Corrente);
            // Past 30 steps the oldest is dropped, so the list never holds more than PassiMassimi
            // entries.
            if (_passi.Count > PassiMassimi) _passi.RemoveAt(0);
        }
        Corrente = schermata;
        return true;
    }

    /// <summary>
    /// Torno alla schermata di prima e la rendo quella corrente.
    /// Se non ci sono passi non faccio nulla e ritorno null.
    /// </summary>
    public Type? Torna()
    {
        if (_passi.Count == 0) return null;
        Type previa = _passi[^1];
        // The screen left behind is not kept: there is no forward step.
        _passi.RemoveAt(_passi.Count - 1);
        Corrente = previa;
        return previa;
    }

    /// <summary>
    /// Dimentico i passi <i>a ritroso</i> (ma tengo <see cref="Corrente"/> = dove sto ora).
    /// </summary>
    public void DimenticaIPassi() => _passi.Clear();

    /// <summary>Dimentico tutto, anche la schermata corrente.</summary>
    public void Dimentica()
    {
        _passi.Clear();
        Corrente = null;
    }
}
