using System.Collections.Generic;
namespace BraleTra.Cervello;
internal static class ComponentiDiSfondo
{
    private static HashSet<string> _immaginiServizi;
    private static readonly object _serraturaServizi = new();
    private static readonly string[] Frammenti = ["nvdisplay", "nvcontainer", "nvsphelper", "nvbackend", "nvidia web helper", "nvtelemetry", "radeonsoftware", "amddvr", "atieclxx", "atiesrxx", "igfxem", "igfxext", "igfxhk", "svchost", "dwm.exe", "explorer.exe", "runtimebroker", "sihost", "taskhostw", "ctfmon", "dllhost", "wmiprvse", "searchapp", "searchui", "searchhost", "shellexperiencehost", "startmenuexperiencehost", "textinputhost", "applicationframehost", "backgroundtaskhost", "systemsettings", "lsass", "csrss", "wininit", "winlogon", "fontdrvhost", "conhost", "smartscreen", "securityhealth", "usoclient", "wuauclt", "mousocoreworker", "tiworker", "trustedinstaller", "audiodg", "spoolsv", "sppsvc", "wsappx", "updater", "update.exe", "googleupdate", "edgeupdate", "gupdate", "crashhandler", "crashpad", "werfault", "wermgr"];

    /// <summary>
    /// Se il componente di una riga del profilo operativo si può toccare: il nome non è vuoto
    /// e non è un componente di sfondo.
    /// </summary>
    public static bool Azionabile(string nome) => !string.IsNullOrWhiteSpace(nome) && !EDiSfondo(nome);

    /// <summary>
    /// Come <see cref="Azionabile(string)"/>, ma tiene conto anche del percorso dell'immagine.
    /// </summary>
    public static bool Azionabile(string nome, string percorso) => !string.IsNullOrWhiteSpace(nome) && !EDiSfondo(nome, percorso);

    /// <summary>
    /// La composizione del profilo operativo, dove il componente ha anche il percorso: l'immagine sotto la
    /// cartella di Windows o usata da un servizio registrato è di sistema. Nome senza percorso, o percorso non
    /// risolvibile, ricadono sul nome.
    /// </summary>
    public static bool EDiSfondo(string nome, string percorso)
    {
        if (string.IsNullOrWhiteSpace(nome))
        {
            return true;
        }
        // A probe with no Windows folder and no service list returns null exactly when the path
        // cannot be resolved, so the registry read is skipped for bare names.
        if (DiSfondoDalPercorso(percorso, "", null) == null)
        {
            return EDiSfondo(nome);
        }
        bool? eDiSistema = DiSfondoDalPercorso(percorso, CartellaDiWindows(), ImmaginiDeiServizi());
        if (eDiSistema == null)
        {
            return EDiSfondo(nome);
        }
        // With a resolvable path the name fragments no longer apply: a file outside Windows that
        // no service uses counts as background only when it is on the protected list.
        return eDiSistema.Value || ProgrammiDaNonToccare.Vale(nome);
    }

    /// <summary>
    /// <c>null</c> senza percorso risolvibile. <c>true</c> perché l'immagine sta sotto la cartella di Windows
    /// o perché un servizio installato la usa come eseguibile. Un percorso risolvibile fuori da quei luoghi
    /// fa <c>false</c>.
    /// </summary>
    public static bool? DiSfondoDalPercorso(string percorso, string cartellaWindows, ICollection<string> immaginiServizi)
    {
        string p = Normalizza(percorso);
        // A bare file name such as "dwm.exe" has no backslash and no root, so it yields null and
        // the caller falls back to the name.
        if (p.Length == 0 || !System.IO.Path.IsPathRooted(p) || p.IndexOf('\\') < 0)
        {
            return null;
        }
        string win = Normalizza(cartellaWindows).TrimEnd('\\');
        // The trailing backslash keeps a sibling folder like "C:\Windows2\a.exe" from matching
        // "C:\Windows".
        if (win.Length > 0 && p.StartsWith(win + '\\', System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Service paths are normalized by the same rules as the probe, and the set ignores case,
        // so the match is exact.
        if (immaginiServizi != null && immaginiServizi.Contains(p))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Il percorso dell'eseguibile dentro l'ImagePath di un servizio: gli argomenti dopo gli apici
    /// o dopo <c>.exe</c> cadono, e i prefissi <c>\SystemRoot</c>, <c>\??\</c>, <c>system32\</c> e le
    /// variabili <c>%SystemRoot%</c> e <c>%windir%</c> si risolvono sulla cartella di Windows.
    /// </summary>
    public static string PercorsoDellImmagine(string imagePath, string cartellaWindows)
    {
        string p = (imagePath ?? "").Trim();
        if (p.Length == 0)
        {
            return "";
        }
        if (p.StartsWith('"'))
        {
            int chiusura = p.IndexOf('"', 1);
            // An opening quote with no closing one, or an empty pair, just has its quotes
            // stripped.
            p = chiusura > 1 ? p.Substring(1, chiusura - 1) : p.Trim('"');
        }
        else
        {
            // Without quotes, everything after the first ".exe" is taken as arguments, so
            // "C:\a\svc.exe -k x" becomes "C:\a\svc.exe"; an ImagePath with no ".exe", such as a
            // driver's ".sys", yields "".
            int fine = p.IndexOf(".exe", System.StringComparison.OrdinalIgnoreCase);
            if (fine < 0)
            {
                return "";
            }
            p = p.Substring(0, fine + 4);
        }
        if (!p.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }
        string win = (cartellaWindows ?? "").TrimEnd('\\');
        if (p.StartsWith(@"\SystemRoot\", System.StringComparison.OrdinalIgnoreCase))
        {
            // "\SystemRoot\System32\a.exe" becomes "C:\Windows\System32\a.exe" when the Windows
            // folder is "C:\Windows".
            p = win + p.Substring(@"\SystemRoot".Length);
        }
        else if (p.StartsWith(@"\??\", System.StringComparison.Ordinal))
        {
            p = p.Substring(4);
        }
        else if (p.StartsWith(@"system32\", System.StringComparison.OrdinalIgnoreCase))
        {
            // A relative "system32\a.exe" is rooted under the Windows folder.
            p = win + '\\' + p;
        }
        // These two variables are replaced with the given folder before the general expansion, so
        // the result follows the folder passed in rather than the process environment.
        p = p.Replace("%SystemRoot%", win, System.StringComparison.OrdinalIgnoreCase)
             .Replace("%windir%", win, System.StringComparison.OrdinalIgnoreCase);
        try
        {
            p = System.Environment.ExpandEnvironmentVariables(p);
        }
        catch
        {
        }
        return Normalizza(p);
    }

    private static string Normalizza(string percorso)
    {
        string p = (percorso ?? "").Trim().Trim('"').Replace('/', '\\');
        // The "\\?\" long-path prefix is dropped so the prefix comparison against the Windows
        // folder can still match.
        return p.StartsWith(@"\\?\", System.StringComparison.Ordinal) ? p.Substring(4) : p;
    }

    private static string CartellaDiWindows()
    {
        try
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
        }
        catch
        {
            // An empty result disables the Windows-folder check instead of failing.
            return "";
        }
    }

    /// <summary>
    /// L'elenco delle immagini dei servizi registrati, letto una volta sola e tenuto in cache,
    /// anche quando resta vuoto.
    /// </summary>
    private static ICollection<string> ImmaginiDeiServizi()
    {
        // The lock makes concurrent first callers scan the registry only once.
        lock (_serraturaServizi)
        {
            if (_immaginiServizi != null)
            {
                return _immaginiServizi;
            }
            HashSet<string> immagini = new(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                string win = CartellaDiWindows();
                using Microsoft.Win32.RegistryKey radice = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
                if (radice != null)
                {
                    foreach (string nome in radice.GetSubKeyNames())
                    {
                        // A service key that cannot be read is skipped so that the others still
                        // count.
                        try
                        {
                            using Microsoft.Win32.RegistryKey servizio = radice.OpenSubKey(nome);
                            if (servizio?.GetValue("ImagePath", null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) is string imagePath)
                            {
                                string immagine = PercorsoDellImmagine(imagePath, win);
                                if (immagine.Length > 0)
                                {
                                    immagini.Add(immagine);
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
            // The set is cached even when the scan fails and it stays empty, so the registry is
            // never retried in this process.
            _immaginiServizi = immagini;
            return immagini;
        }
    }

    /// <summary>
    /// Vero se il nome è vuoto, contiene un frammento di sfondo o è tra i programmi da non toccare.
    /// </summary>
    public static bool EDiSfondo(string nome)
    {
        if (string.IsNullOrWhiteSpace(nome))
        {
            return true;
        }
        // The fragments are lowercase, so matching is case-insensitive and works anywhere in the
        // name; "svchost" matches "svchost.exe" and any longer name that contains it.
        string n = nome.ToLowerInvariant();
        foreach (string f in Frammenti)
        {
            if (n.Contains(f))
            {
                return true;
            }
        }
        return ProgrammiDaNonToccare.Vale(nome);
    }
}
