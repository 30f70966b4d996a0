namespace BraleTra.Services;

/// <summary>
/// Le parole con cui si dice se una scelta e' accesa o spenta.
/// </summary>
public static class StatoAccensione
{
    public const string Acceso = "acceso";
    public const string Spento = "spento";
    /// <summary>
    /// Livello returns this empty value for an orphan choice, even when acceso is true, because
    /// orfana is checked first.
    /// </summary>
    public const string Nessuno = "";

    /// <summary>
    /// Restituisce <c>acceso</c> o <c>spento</c>; per una scelta orfana
    /// restituisce la stringa vuota.
    /// </summary>
    public static string Livello(bool acceso, bool orfana) =>
        orfana ? "" : acceso ? Acceso : Spento;

}
