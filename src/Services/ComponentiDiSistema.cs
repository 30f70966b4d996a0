using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Riconosce i componenti di Windows e i servizi, che non sono programmi dell'utente e quindi non
/// vanno proposti per la pulizia. Un componente di Windows sta nella cartella di Windows ed e'
/// di TrustedInstaller o firmato da Microsoft.
/// </summary>
public static class ComponentiDiSistema
{
    /// <summary>Il SID del servizio TrustedInstaller, il proprietario dei file installati da Windows.</summary>
    private const string SidTrustedInstaller = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

    /// <summary>Il motivo per cui una voce e' un componente di Windows, o vuoto se non lo e'. Le app dello Store non lo sono mai.</summary>
    public static string Motivo(string nome, string percorso, bool appDelloStore = false)
    {
        if (appDelloStore) return "";
        // Only the program path is taken from the command text; any error counts as not a Windows
        // component.
        try { return EPezzoDiWindows(StartupItem.PercorsoDelProgramma(percorso ?? "")) ? Loc.T("Componente di Windows: si trova nella cartella di Windows ed è stato installato da Windows", "Windows component: it is in the Windows folder and was installed by Windows") : ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Il motivo per cui un processo non e' da fermare, o vuoto. Un processo della sessione 0 e'
    /// un servizio; gli altri contano come componenti di Windows con la stessa regola dei programmi.
    /// </summary>
    public static string MotivoProcesso(int sessione, string percorso)
    {
        // Session 0 alone is enough to treat a process as a service, without looking at its path.
        if (sessione == 0) return Loc.T("Servizio: gira fuori dalla tua sessione, per Windows o per un programma", "Service: it runs outside your session, for Windows or for a program");
        try { return EPezzoDiWindows(percorso ?? "") ? Loc.T("Componente di Windows: si trova nella cartella di Windows ed è stato installato da Windows", "Windows component: it is in the Windows folder and was installed by Windows") : ""; } catch { return ""; }
    }

    /// <summary>
    /// A file must meet both rules: it must be under the Windows folder and pass FirmaMicrosoft,
    /// which checks the owner first and then the signature.
    /// </summary>
    private static bool EPezzoDiWindows(string file) => file.Length > 0 && StaInWindows(file) && FirmaMicrosoft(file);

    /// <summary>
    /// Se un percorso sta nella cartella di Windows.
    /// </summary>
    public static bool StaInWindows(string percorso)
    {
        if (string.IsNullOrWhiteSpace(percorso)) { return false; }
        string windows;
        try { windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows); } catch { return false; }
        if (string.IsNullOrEmpty(windows)) { return false; }
        // The trailing separator stops a sibling folder like C:\WindowsApps from matching
        // C:\Windows.
        var radice = windows.TrimEnd('\\') + "\\";
        string file;
        // GetFullPath resolves ".." segments, so a path that only looks like it is under Windows,
        // such as C:\Windows\..\x, does not pass.
        try { file = System.IO.Path.GetFullPath(percorso.Trim()); } catch { return false; }
        return file.StartsWith(radice, StringComparison.OrdinalIgnoreCase);
    }

    private static bool DiWindowsDalFile(string file)
    {
        try
        {
            if (!System.IO.File.Exists(file)) { return false; }
            // Se il proprietario e' TrustedInstaller basta: il file l'ha messo li' Windows.
            if (ProprietarioTrustedInstaller(file)) { return true; }
            // Altrimenti decide la firma: deve essere di Microsoft Corporation.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
            // A file that is unsigned or whose signature cannot be read throws and ends up as
            // false.
            return cert.Subject.IndexOf("O=Microsoft Corporation", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch { return false; }
    }

    /// <summary>Se il proprietario del file è `TrustedInstaller`.</summary>
    internal static bool ProprietarioTrustedInstaller(string file)
    {
        try
        {
            var owner = new System.IO.FileInfo(file).GetAccessControl(System.Security.AccessControl.AccessControlSections.Owner).GetOwner(typeof(System.Security.Principal.SecurityIdentifier));
            return owner != null && string.Equals(owner.Value, SidTrustedInstaller, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Il controllo del proprietario e della firma di un file; sostituibile nei test.
    /// </summary>
    public static Func<string, bool> FirmaMicrosoft = DiWindowsDalFile;
}
