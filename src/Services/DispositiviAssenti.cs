namespace BraleTra.Services;

/// <summary>
/// Classifica i codici di problema con cui Windows descrive lo stato di un dispositivo.
/// </summary>
public static class DispositiviAssenti
{
    /// <summary>
    /// Codes 45, 21 and 47 count as absent.
    /// </summary>
    public static bool Assente(int codice) => codice is 45 or 21 or 47;

    /// <summary>
    /// Codes 22 and 29 count as off.
    /// </summary>
    public static bool Spento(int codice) => codice is 22 or 29;

    public static bool AspettaIlRiavvio(int codice) => codice == 14;
}
