using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// «Il PC deve prima riavviarsi»: lo dice il sistema stesso. Prima di una cura che tocca
/// cartelle di Windows si guarda se c'è un riavvio in attesa o un'installazione in corso.
/// </summary>
public static class RiavvioInAttesa
{
    /// <summary>
    /// La lettura dal solo registro, senza chiedere nulla a Windows Update: il riavvio in attesa
    /// per Windows Update, quello per i componenti, e se c'è un'installazione in corso.
    /// Null se non riesce a leggere.
    /// </summary>
    public static (bool riavvioDaWindowsUpdate, bool riavvioDaLiTrustedInstaller, bool installazioneInCorso)? LeggiSenzaChiedere()
    {
        try
        {
            bool soloAutoUpdate = ChiaveEsiste(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            bool dueFaccendeVersioni = ChiaveEsiste(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
            bool installazioneInCorso = InstallazioneInCorso();
            // Valuta returns (Windows Update wait, component wait) in that order. Passing a null
            // API answer makes the registry key decide the first value.
            var (doveServe, perLOrdineDelMotore) = Valuta(null, soloAutoUpdate, dueFaccendeVersioni, installazioneInCorso);
            return (doveServe, perLOrdineDelMotore, installazioneInCorso);
        }
        catch (Exception ex)
        {
            Log.Warn("riavvio-in-attesa", "lettura dal registro non riuscita: " + ex.Message);
            return null;
        }
    }

    private static bool ChiaveEsiste(string percorso)
    {
        // The 64-bit view is forced so that a 32-bit process does not read the redirected
        // WOW6432Node branch and miss the keys.
        using var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var k = hk.OpenSubKey(percorso);
        return k != null;
    }

    /// <summary>
    /// Mette insieme le letture: il primo valore è il riavvio chiesto da Windows Update (la risposta
    /// della sua API se c'è, altrimenti la chiave del registro), il secondo quello dei componenti,
    /// che non conta finché un'installazione è in corso.
    /// </summary>
    public static (bool doveServe, bool perLOrdineDelMotore) Valuta(
        bool? apiWindowsUpdate, bool chiaveWindowsUpdate, bool chiaveComponenti, bool installazioneInCorso)
    {
        bool inAttesa = apiWindowsUpdate ?? chiaveWindowsUpdate;
        // A pending component restart is ignored while TrustedInstaller is running. Example: key
        // present and installer running gives false.
        bool doveServe = chiaveComponenti && !installazioneInCorso;
        return (inAttesa, doveServe);
    }

    /// <summary>Come la lettura dal registro, ma chiedendo anche a Windows Update: null se non si può dire.</summary>
    public static (bool riavvioDaWindowsUpdate, bool riavvioDaLiTrustedInstaller)? Leggi()
    {
        try
        {
            bool soloAutoUpdate = ChiaveEsiste(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            bool dueFaccendeVersioni = ChiaveEsiste(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
            // The installer service is checked only when the component key exists, since without
            // that key its answer cannot change the result.
            bool installazioneInCorso0 = dueFaccendeVersioni && InstallazioneInCorso();
            return Valuta(ChiediAWindowsUpdate(), soloAutoUpdate, dueFaccendeVersioni, installazioneInCorso0);
        }
        catch (Exception ex)
        {
            Log.Warn("riavvio-in-attesa", "lettura non riuscita: " + ex.Message);
            return null;
        }
    }

    /// <summary>Quello che spiega, a chi ha chiesto una cura, perché ora non si può toccare cartelle di Windows.</summary>
    public static string PercheNonAdesso((bool doveServe, bool perLOrdineDelMotore, bool installazioneInCorso)? stato)
    {
        if (stato == null) return "";
        // An install in progress is reported before a pending restart, because it is the more
        // urgent reason to wait.
        if (stato.Value.installazioneInCorso) return Loc.T("Windows sta installando qualcosa in questo momento: toccare adesso le sue cartelle potrebbe rovinare l'installazione. Meglio aspettare che finisca, o riavviare il computer prima.", "Windows is installing something right now: touching its folders now could break the installation. Better wait until it finishes, or restart the computer first.");
        if (stato.Value.doveServe || stato.Value.perLOrdineDelMotore)
            return Loc.T("Windows aspetta un riavvio per finire un'installazione: toccare adesso le sue cartelle potrebbe rovinarla. Prima va riavviato il computer.", "Windows is waiting for a restart to finish an installation: touching its folders now could break it. The computer needs a restart first.");
        return "";
    }

    private static bool? ChiediAWindowsUpdate()
    {
        // Se l'interrogazione di Windows Update non va fatta ora, valgono le sole chiavi del registro.
        if (DottoreWindowsUpdate.InterrogareRiattiva()) return null;
        object? wu = null;
        try
        {
            var tipo = Type.GetTypeFromProgID("Microsoft.Update.SystemInfo");
            if (tipo == null) return null;
            wu = Activator.CreateInstance(tipo);
            object? v = wu?.GetType().InvokeMember("RebootRequired",
                BindingFlags.GetProperty, null, wu, null);
            // Anything that is not a bool counts as "cannot say" and falls back to the registry
            // key.
            return v is bool b ? b : null;
        }
        catch (Exception ex)
        {
            Log.Info("riavvio-in-attesa", "Windows Update non risponde: " + ex.Message);
            return null;
        }
        finally
        {
            // The COM object is released even on failure, so no reference to the Windows Update
            // agent is left behind.
            if (wu != null && Marshal.IsComObject(wu))
                try { Marshal.ReleaseComObject(wu); } catch { }
        }
    }

    private static bool InstallazioneInCorso()
    {
        // Il servizio dell'installatore dei moduli di Windows non fermo vuol dire un'installazione in corso.
        try
        {
            using var sc = new ServiceController("TrustedInstaller");
            // Any state other than Stopped, including StartPending or Paused, counts as an install
            // in progress. A missing service or an access error counts as no install.
            return sc.Status != ServiceControllerStatus.Stopped;
        }
        catch { return false; }
    }
}
