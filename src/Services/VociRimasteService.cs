using System.Diagnostics;
using System.IO;
using Wpf.Ui.Controls;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Le voci di &quot;Programmi e funzionalità&quot; del cui programma non c&#39;è più
/// traccia: il disinstallatore scritto là non esiste più.
/// </summary>
public sealed class VoceRimasta
{
    /// <summary>Il simbolo di ripiego per la voce, scelto dal nome.</summary>
    public SymbolRegular SimboloDiRipiego => IconaDiRipiego.Simbolo(Nome);

    /// <summary>Vero per la voce del proprio utente, falso per quella di macchina.</summary>
    public bool DellUtente { get; set; }

    /// <summary>La chiave nello stesso formato che usa il backup.</summary>
    public string ChiaveCompleta => (DellUtente ? "HKCU\\" : "HKLM\\") + Sottochiave;

    /// <summary>Il motivo mostrato nell&#39;anteprima.</summary>
    public string Motivo => Loc.T("Il suo programma di rimozione non c’è più: {0}", "Its uninstaller is no longer there: {0}", Disinstallatore);

    public string Nome { get; set; } = "";
    public string Produttore { get; set; } = "";
    public string Sottochiave { get; set; } = "";
    public string Disinstallatore { get; set; } = "";
}

/// <summary>
/// Il mondo vero dietro le voci rimaste: programmi installati, file e
/// cartelle, e il Registro, con esportazione e importazione tramite reg.exe.
/// </summary>
public sealed class MondoVociRimasteVero : IMondoVociRimaste
{
        /// <summary>
        /// Reading the registry goes through the installed programs service; this class only
        /// checks, exports, deletes and imports.
        /// </summary>
        public List<InstalledProgram> Programmi() => new UninstallerService().GetInstalledPrograms();
        public bool FileEsiste(string percorso) => percorso != null && File.Exists(percorso);
        public bool CartellaEsiste(string percorso) => percorso != null && Directory.Exists(percorso);

        /// <summary>
        /// The export counts as done only if reg.exe exits with code 0 and leaves a non-empty file,
        /// so a deletion never follows an empty backup.
        /// </summary>
        public bool Esporta(string chiaveCompleta, string file)
        {
            // The folder is created first because reg export does not create missing directories.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            return Reg("export", chiaveCompleta, file, "/y") && File.Exists(file) &&
                   new FileInfo(file).Length > 0;
        }

        /// <summary>
        /// Removal is left to the guard, which receives the hive and the subkey separately.
        /// </summary>
        public bool Togli(bool dellUtente, string sottochiave) =>
            SafetyGuard.TryDeleteVoceElencoProgrammi(dellUtente ? Registry.CurrentUser : Registry.LocalMachine, sottochiave);

        public bool Importa(string file) => File.Exists(file) && Reg("import", file);

        /// <summary>
        /// Any error while opening the key counts as "not present".
        /// </summary>
        public bool VoceEsiste(bool dellUtente, string sottochiave)
        {
            try
            {
                using var chiave = (dellUtente ? Registry.CurrentUser : Registry.LocalMachine).OpenSubKey(sottochiave);
                return chiave != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Each argument is passed on its own through ArgumentList, so keys and paths with spaces
        /// need no manual quoting.
        /// </summary>
        private static bool Reg(params string[] argomenti)
        {
            try
            {
                var start = new ProcessStartInfo(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "reg.exe"))
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                foreach (var argomento in argomenti) start.ArgumentList.Add(argomento);
                using var process = Process.Start(start);
                if (process == null) return false;
                // After 30 seconds the process is killed and the call fails; an error while
                // killing is ignored.
                if (!process.WaitForExit(30000)) { try { process.Kill(); } catch { } return false; }
                return process.ExitCode == 0;
            }
            catch (Exception ex) { Log.Warn("voci-rimaste", "reg " + string.Join(" ", argomenti) + ": " + ex.Message); return false; }
        }
}

/// <summary>
/// Una voce del punteggio di salute, con i punti tolti e il massimo.
/// </summary>
public sealed class VoceSalute
{
    public string Area { get; set; } = "";
    public string Nome { get; set; } = "";
    public int PuntiTolti { get; set; }
    public int PuntiMax { get; set; }
    /// <summary>Punti tenuti, con il minimo a zero.</summary>
    public int PuntiTenuti => Math.Max(0, PuntiMax - PuntiTolti);
    /// <summary>
    /// A maximum of zero or less counts as 100% so no division by zero happens.
    /// </summary>
    public double Percentuale => PuntiMax <= 0 ? 100 : PuntiTenuti * 100.0 / PuntiMax;
    public bool Misurata { get; set; } = true;
    public bool Esclusa { get; set; }
    public bool Informazione { get; set; }
    public string Dettaglio { get; set; } = "";
    public string Gravita { get; set; } = "";
}
