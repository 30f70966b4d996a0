using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace BraleTra.Helpers;

/// <summary>
/// Riapre BraleTra come amministratore: Windows chiede il permesso, e se la copia con i permessi
/// parte questa si chiude.
/// </summary>
public static class RiavvioConPermessi
{
    /// <summary>
    /// Vero se la copia con i permessi sta partendo; falso se si è risposto No alla richiesta di
    /// Windows o se il computer non lo permette.
    /// </summary>
    public static bool Riavvia()
    {
        string exe = EseguibileCorrente.Reale;
        if (string.IsNullOrEmpty(exe)) exe = Environment.ProcessPath ?? "";
        if (exe.Length == 0) return false;
        try
        {
            var avvio = new ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory,
            };
            foreach (var a in Environment.GetCommandLineArgs().Skip(1)) avvio.ArgumentList.Add(a);
            if (Process.Start(avvio) == null) return false;
        }
        catch (Win32Exception ex)
        {
            // 1223: the person answered No.
            Services.Log.Info("permessi", "riapertura come amministratore non avvenuta: " + ex.NativeErrorCode);
            return false;
        }
        catch (Exception ex)
        {
            Services.Log.Warn("permessi", "riapertura come amministratore: " + ex.Message);
            return false;
        }
        var app = System.Windows.Application.Current;
        app?.Dispatcher.BeginInvoke(new Action(() => app.Shutdown()));
        return true;
    }
}
