namespace BraleTra.Helpers;

/// <summary>
/// Il tipo di una notifica (<see cref="Toast"/>): sceglie lo stile del riquadro, e se si
/// chiude da sé. L'errore resta finché chi legge non lo toglie.
/// </summary>
public enum ToastKind
{
    Success,
    Info,
    Warning,
    Error,

    // Gli stessi tipi, con i nomi italiani che alcune pagine usano.
    Ok = Success,
    Successo = Success,
    Informazione = Info,
    Avviso = Warning,
}
