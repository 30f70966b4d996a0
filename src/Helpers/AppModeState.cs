namespace BraleTra.Helpers;

/// <summary>
/// Il modo dell'app, base o esperto, come lo tengono le impostazioni: il menu e «Tutte le
/// funzioni» mostrano le voci da esperto solo in modo esperto.
/// </summary>
public static class AppModeState
{
    /// <summary>Esperto se il modo scelto non è «base», come lo legge l'assistente.</summary>
    public static bool IsExpert => !string.Equals(AppSettings.Current.Mode, "base", StringComparison.Ordinal);
}
