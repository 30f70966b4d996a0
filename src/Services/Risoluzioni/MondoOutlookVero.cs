/*
 * Reads the live state of an Outlook installation on Windows and changes a few parts of it. Leggi
 * builds one FattiOutlook: it finds OUTLOOK.EXE through the App Paths key and returns early if
 * that file is missing. Otherwise it adds whether Outlook is running, crash and hang events from
 * the Application log, whether a 16.0 profile has an IMAP account, add-ins from three registry
 * roots, and .ost/.pst files from two user folders. Each add-in's Chiave keeps a root label plus a
 * path, which Apri later splits to reopen that key. Each block catches its own failures, so one
 * unreadable source does not stop the others.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il mondo vero di Outlook — Registry, registro eventi, file.
/// </summary>
public sealed class MondoOutlookVero : IMondoOutlook
{
    private const string ChiaveAddIn = @"Software\Microsoft\Office\Outlook\Addins";

    public FattiOutlook Leggi()
    {
        var f = new FattiOutlook();
        string exe = "";
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE");
            // The key's default value holds the executable path, sometimes quoted. The quotes are
            // trimmed so File.Exists can check it. A missing key leaves an empty string.
            exe = (k?.GetValue("") as string ?? "").Trim('"');
        }
        catch { /* letto sopra */ }
        f.Installato = exe.Length > 0 && File.Exists(exe);
        // When Outlook is not installed, every other fact keeps its default value.
        if (!f.Installato) return f;
        f.CartellaOffice = Path.GetDirectoryName(exe) ?? "";
        // A null from OutlookAperto, meaning the process list could not be read, is stored as
        // false, just like a real false.
        f.InEsecuzione = OutlookAperto() == false ? false : true;

        // Dal registro Application: i crash (1000) e i blocchi (1002) di Outlook.
        string giorni = "TimeCreated[timediff(@SystemTime) <= " + EventiPerIDottori.Ms(30) + "]";
        try
        {
            EventiPerIDottori.Leggi("Application",
                $"*[System[Provider[@Name='Application Error'] and EventID=1000 and {giorni}]]",
                300,
                e =>
                {
                    var c = new System.Collections.Generic.List<string>();
                    // The first twelve event properties are passed by position. DaiCampi returns
                    // null for events it does not keep, and those are skipped.
                    for (int i = 0; i < 12; i++) c.Add(EventiPerIDottori.Proprieta(e, i));
                    var ch = ChiusuraOutlook.DaiCampi(c, e.TimeCreated ?? System.DateTime.MinValue);
                    if (ch != null) f.Chiusure.Add(ch);
                });
            // The count is kept in a local and copied only after both queries finish. If either
            // query throws, Blocchi keeps its default.
            int blocchi = 0;
            EventiPerIDottori.Leggi("Application",
                $"*[System[Provider[@Name='Application Hang'] and EventID=1002 and {giorni}]]",
                300,
                e =>
                {
                    if (string.Equals(EventiPerIDottori.Proprieta(e, 0),
                        "OUTLOOK.EXE", StringComparison.OrdinalIgnoreCase)) blocchi++;
                });
            f.Blocchi = blocchi;
        }
        catch (Exception ex)
        {
            Log.Warn("dottore-outlook", "eventi: " + ex.Message);
        }
        f.AccountImap = LeggiAccountImap();

        // The same Addins path is read under the session user's hive, HKLM and the 32-bit HKLM
        // view. The label becomes the prefix of Chiave, which Apri reads. An add-in registered
        // under more than one root is listed once per root.
        foreach (var (baseK, etichetta) in new[]
        {
            (UtenteDellaSessione.RamoUtente(), "HKCU"),
            (Registry.LocalMachine, "HKLM"),
            (RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32), "HKLM32"),
        })
        {
            // An exception here ends only the current root. Add-ins already added from that root
            // stay in the list.
            try
            {
                using var k = baseK.OpenSubKey(ChiaveAddIn);
                if (k is null) continue;
                foreach (var name in k.GetSubKeyNames())
                {
                    using var s = k.OpenSubKey(name);
                    if (s is null) continue;
                    // A LoadBehavior that is missing or is not a DWORD is stored as 0.
                    f.AddIn.Add(new AddInOutlook
                    {
                        ProgId = name,
                        Nome = s.GetValue("FriendlyName") as string ?? name,
                        LoadBehavior = s.GetValue("LoadBehavior") is int i ? i : 0,
                        Chiave = etichetta + @"\" + ChiaveAddIn + @"\" + name,
                        // La chiave dell'add-in non porta la DLL: sta dentro l'albero
                        // CLSID del suo ProgId.
                        Dll = FileDelComponente(name),
                    });
                }
            }
            catch { /* ACL */ }
        }

        // File di dati .ost e .pst.
        string oneDrive = UtenteDellaSessione.Variabile("OneDrive");
        string local = UtenteDellaSessione.Cartella("Local AppData", Environment.SpecialFolder.LocalApplicationData);
        string docs = UtenteDellaSessione.Cartella("Personal", Environment.SpecialFolder.MyDocuments);
        // A folder whose base is unknown becomes an empty string. Directory.Exists returns false
        // for it, so it is skipped.
        foreach (var dir in new[]
        {
            local.Length > 0 ? Path.Combine(local, "Microsoft", "Outlook") : "",
            docs.Length > 0 ? Path.Combine(docs, "Outlook Files") : "",
        })
        {
            try
            {
                if (!Directory.Exists(dir)) continue;
                foreach (var fp in Directory.GetFiles(dir).Where(x =>
                    x.EndsWith(".ost", StringComparison.OrdinalIgnoreCase) ||
                    x.EndsWith(".pst", StringComparison.OrdinalIgnoreCase)))
                {
                    // InOneDrive adds a trailing backslash before the prefix test. Without it, a
                    // file under C:\Users\x\OneDrive2 would match the OneDrive root
                    // C:\Users\x\OneDrive.
                    f.FileDati.Add(new FileDatiOutlook
                    {
                        Percorso = fp,
                        Tipo = Path.GetExtension(fp).TrimStart('.').ToLowerInvariant(),
                        Byte = new FileInfo(fp).Length,
                        InOneDrive = oneDrive.Length > 0 &&
                            fp.StartsWith(oneDrive.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase),
                    });
                }
            }
            catch { /* manca / ACL */ }
        }
        return f;
    }

    /// <summary>
    /// Se nei profili di Outlook 16.0 c'è un account con un server IMAP.
    /// </summary>
    private static bool? LeggiAccountImap()
    {
        try
        {
            using var root = UtenteDellaSessione.RamoUtente()
                .OpenSubKey(@"Software\Microsoft\Office\16.0\Outlook\Profiles");
            if (root is null) return null;
            foreach (var prof in root.GetSubKeyNames())
            {
                // Each profile's fixed subkey is treated as its account container. The first
                // account with an "IMAP Server" value returns true at once.
                using var accounts = root.OpenSubKey(prof + @"\9375CFF0413111d3B88A00104B2A6676");
                if (accounts is null) continue;
                foreach (var a in accounts.GetSubKeyNames())
                {
                    using var k = accounts.OpenSubKey(a);
                    if (k?.GetValue("IMAP Server") != null) return true;
                }
            }
            // False is returned only after every profile and account has been checked without a
            // match.
            return false;
        }
        catch { return null; }
        // `null` resta «non posso dire»: diverso da «non ce n'è».
    }

    /// <summary>
    /// La DLL di un ProgId: CLSID → InprocServer32, prima nella vista a 64 bit e poi in
    /// quella a 32 bit.
    /// </summary>
    private static string FileDelComponente(string progId)
    {
        // The 64-bit view is tried first. The first non-empty file name wins, and an empty string
        // means neither view resolved it.
        foreach (var vista in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            string f = FileDelComponente(progId, vista);
            if (f.Length > 0) return f;
        }
        return "";
    }

    private static string FileDelComponente(string progId, RegistryView vista)
    {
        try
        {
            using var classi = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, vista);
            using var clsidK = classi.OpenSubKey(progId + @"\CLSID");
            string clsid = clsidK?.GetValue("") as string ?? "";
            if (clsid.Length == 0) return "";
            // This is a two-step lookup: ProgId\CLSID gives the class ID, then
            // CLSID\{id}\InprocServer32 gives the server path. If either step is missing, the
            // result is empty.
            using var srv = classi.OpenSubKey(@"CLSID\" + clsid + @"\InprocServer32");
            string dll = srv?.GetValue("") as string ?? "";
            // Un add-in .NET registra lo shim nel COM — uguale per tutti — e l'assembly vero
            // dentro CodeBase.
            if (Path.GetFileName(dll).Equals("mscoree.dll", StringComparison.OrdinalIgnoreCase))
                dll = (srv?.GetValue("CodeBase") as string) ?? dll;
            return Path.GetFileName(dll.Replace("file:///", "").Trim('"'));
        }
        catch { return ""; }
    }

    public bool? OutlookAperto()
    {
        // True if any process is named OUTLOOK. Null if the list cannot be read, so callers can
        // tell "unknown" from "closed".
        try { return Process.GetProcessesByName("OUTLOOK").Length > 0; }
        catch { return null; }
    }

    private static RegistryKey? Apri(AddInOutlook a, bool scrivibile)
    {
        // "HKLM32" is tested before "HKLM" because it also starts with "HKLM". Any other prefix,
        // including "HKCU", opens the session user's hive.
        var baseK = a.Chiave.StartsWith("HKLM32", StringComparison.OrdinalIgnoreCase)
            ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
            : a.Chiave.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase)
                ? Registry.LocalMachine
                : UtenteDellaSessione.RamoUtente();
        // For example, "HKCU\Software\...\Foo" has p = 4, so the subkey opened is
        // "Software\...\Foo". A Chiave with no label before the first backslash gives null.
        int p = a.Chiave.IndexOf('\\');
        return p <= 0 ? null : baseK.OpenSubKey(a.Chiave[(p + 1)..], scrivibile);
    }

    public int? LeggiLoadBehavior(AddInOutlook a)
    {
        try
        {
            using var k = Apri(a, false);
            // Returns null when the key is gone or the value is not a DWORD. This differs from
            // Leggi, which stores 0 in those cases.
            return k?.GetValue("LoadBehavior") is int i ? i : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The value is always written as a DWORD. False means the key could not be opened for writing
    /// or the write threw, and only the write failure is logged.
    /// </summary>
    public bool ImpostaLoadBehavior(AddInOutlook a, int valore)
    {
        try
        {
            using var k = Apri(a, true);
            if (k is null) return false;
            k.SetValue("LoadBehavior", valore, RegistryValueKind.DWord);
            return true;
        }
        catch (Exception ex) { Log.Warn("dottore-outlook", ex.Message); return false; }
    }

    public bool Esiste(string percorso) => File.Exists(percorso);

    /// <summary>
    /// File.Move does not overwrite an existing target. A clash, or any other failure, is logged
    /// and returns false.
    /// </summary>
    public bool Rinomina(string da, string a)
    {
        try { File.Move(da, a); return true; }
        catch (Exception ex) { Log.Warn("dottore-outlook", ex.Message); return false; }
    }

    public double? SpazioLiberoGb(string percorso)
    {
        var l = MisuraSpazio.Leggi(percorso);
        // Null when the measurement failed or the reported free space is negative.
        return l.Misurato && l.DisponibiliGb >= 0 ? l.DisponibiliGb : null;
    }
}
