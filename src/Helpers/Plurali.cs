namespace BraleTra.Helpers;

// Il singolare ha la sua stringa: «1 drive», non «1 drives».

internal static class Plurali
{
    /// <summary>
    /// Zero takes the plural form: "0 drives".
    /// </summary>
    internal static string Dischi(int quanti)
        => quanti == 1 ? Loc.T("1 disco", "1 drive")
                       : Loc.T("{0} dischi", "{0} drives", quanti);

    internal static string Giorni(int quanti)
        => quanti == 1 ? Loc.T("1 giorno", "1 day")
                       : Loc.T("{0} giorni", "{0} days", quanti);
}
