using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace BraleTra.Services;

public class RegistryBackupResult
{
    public bool Success { get; set; }
    public string BackupPath { get; set; } = "";
    public List<string> Files { get; set; } = new();
    public PerimetroCopiaRegistro Perimetro { get; set; }
    public long SizeBytes { get; set; }
    public string ErrorMessage { get; set; } = "";
}

/// <summary>
/// Comandi di riparazione del sistema.
/// </summary>
public sealed class RepairService
{
    // Il disco si nomina come lettera e due punti, senza barre.
    private static readonly Regex SoloLetteraDisco = new(@"^[A-Za-z]:$", RegexOptions.Compiled);

    public bool RunChkdsk(string drive = "C:")
    {
        // Only a bare letter and colon passes, keeping the argument string built below free of
        // extra switches or paths.
        if (drive == null || !SoloLetteraDisco.IsMatch(drive))
            return false;

        // Se i suoi stessi contatori (SMART) dicono che il disco non è sano, CHKDSK sul disco che cede
        // è l'intervento classico da cui non si torna più indietro: diciamolo e basta.
        if (DiscoCheCede(drive))
        {
            Log.Warn("chkdsk", $"{drive} ha i contatori in Attenzione o Critico: controllo non avviato");
            return false;
        }

        return RunInConsole(SystemExe("chkdsk.exe"), $"{drive} /F", $"CHKDSK - Controllo disco {drive}");
    }

    public bool RunSfc() => RunInConsole(SystemExe("sfc.exe"), "/scannow", "SFC - Controllo dei file di Windows");

    public bool RunDism() => RunInConsole(SystemExe("dism.exe"), "/Online /Cleanup-Image /RestoreHealth", "DISM - Ripristino dei componenti");

    public static bool DiscoCheCede(string drive)
    {
        // The health list holds bare letters, hence "C:" becomes "C".
        try { return SaluteDischi.LettereNonSane().Contains(drive.TrimEnd(':', '\\')); }
        catch { return false; }
    }

    // Percorso completo in System32: un nome senza percorso potrebbe far partire una copia omonima trovata prima.
    private static string SystemExe(string exe) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), exe);

    private bool RunInConsole(string command, string args, string title)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = ProcessRunner.ResolveSystemExe("cmd.exe"),
                Arguments = $"/K \"title {title} && {command} {args} & echo. & echo === Operazione terminata. Questa finestra si puo' chiudere. ===\"",
                UseShellExecute = true,
                CreateNoWindow = false,
                Verb = "runas"
            });
            return true;
        }
        catch { return false; }
    }
}
