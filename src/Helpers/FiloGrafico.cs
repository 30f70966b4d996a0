using System.Runtime.CompilerServices;
using System.Windows;

namespace BraleTra.Helpers;

/// <summary>
/// Domanda se si è sul filo della grafica.
/// </summary>
public static class FiloGrafico
{
    // Fuori da Windows la grafica non c'è (e le sue librerie neppure): nessun filo è il suo.
    public static bool SonoQui => OperatingSystem.IsWindows() && SulFiloDellApplicazione();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool SulFiloDellApplicazione()
    {
        var dp = Application.Current?.Dispatcher;
        // False without an Application, for example during shutdown.
        return dp is not null && dp.CheckAccess();
    }
}
