using System;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Il modo dell'app scelto nelle impostazioni: base o esperto.</summary>
public static class AppModeState
{
    /// <summary>Esperto tranne quando il modo scelto è «base», come lo legge l'assistente.</summary>
    public static bool IsExpert => !string.Equals(AppSettings.Current.Mode, "base", StringComparison.Ordinal);
}
