using System.Windows;

namespace BraleTra.Helpers;

/// <summary>
/// Domanda se si è sul filo della grafica.
/// </summary>
public static class FiloGrafico
{
    public static bool SonoQui
    {
        get
        {
            var dp = Application.Current?.Dispatcher;
            // False without an Application, for example during shutdown.
            return dp is not null && dp.CheckAccess();
        }
    }
}
