using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using BraleTra.Helpers;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services;

/// <summary>
/// I programmi installati, dall'elenco di Windows nel registro e dalle app dello Store: li legge,
/// avvia il loro programma di rimozione, aspetta che finisca, cerca quello che lasciano e lo mette
/// in quarantena (mai giù di secco: da "Cosa è cambiato" si rimette).
/// </summary>
public sealed class UninstallerService
{
    public enum EsitoDisinstallazione
    {
        /// <summary>Il programma di rimozione è partito.</summary>
        Avviata,
        /// <summary>Lo stesso esito, col nome che usa l'assistente.</summary>
        Avviato = Avviata,
        /// <summary>Nel registro non c'è un comando di rimozione.</summary>
        SenzaComando,
        /// <summary>Il comando c'è ma il file non parte (non esiste, o Windows lo rifiuta).</summary>
        NonPartita,
        /// <summary>La richiesta dei permessi è stata annullata.</summary>
        PermessiNegati,
        /// <summary>Il programma di rimozione è finito e il programma risulta ancora installato.</summary>
        SembraNonRimosso,
    }

    private const string Elenco = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string Elenco32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>La quarantena dei residui: la mette il programma all'avvio (ServiceConfig).</summary>
    public static QuarantenaResidui? Quarantena { get; set; }

    /// <summary>Crea il punto di ripristino prima di disinstallare; sostituibile nelle prove.</summary>
    internal static Func<string, bool> SondaPunto { get; set; } = DangerGate.TryCreateRestorePoint;

    /// <summary>Le cartelle temporanee del computer, dove i programmi lavorano.</summary>
    internal static Func<IReadOnlyList<string>> SondaTemporanee { get; set; } = () => new[]
    {
        Path.GetTempPath(),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"),
    };

    /// <summary>Il codice d'uscita dell'ultimo programma di rimozione, se è finito.</summary>
    public int? UltimoCodice { get; private set; }

    private Process? _rimozione;
    private static List<InstalledProgram>? _storeInCopia;
    private static readonly object _serraturaStore = new();

    // ------------------------------------------------------------------ l'elenco

    public List<InstalledProgram> GetInstalledPrograms()
    {
        var programmi = new List<InstalledProgram>();
        LeggiElenco(Registry.LocalMachine, Elenco, false, programmi);
        LeggiElenco(Registry.LocalMachine, Elenco32, false, programmi);
        LeggiElenco(Registry.CurrentUser, Elenco, true, programmi);
        // The same program written in the 64-bit and 32-bit lists counts once.
        return programmi
            .GroupBy(p => (p.Name.ToLowerInvariant(), p.Version.ToLowerInvariant(), p.FromCurrentUser))
            .Select(g => g.First())
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private static void LeggiElenco(RegistryKey radice, string percorso, bool dellUtente, List<InstalledProgram> programmi)
    {
        try
        {
            using var elenco = radice.OpenSubKey(percorso);
            if (elenco == null) return;
            foreach (var nome in elenco.GetSubKeyNames())
            {
                try
                {
                    using var k = elenco.OpenSubKey(nome);
                    var p = k == null ? null : DallaVoce(nome, percorso + "\\" + nome, dellUtente, v => k.GetValue(v));
                    if (p != null) programmi.Add(p);
                }
                catch (Exception ex) { Log.Warn("programmi", $"voce {nome} non leggibile: {ex.Message}"); }
            }
        }
        catch (Exception ex) { Log.Warn("programmi", $"elenco {percorso} non leggibile: {ex.Message}"); }
    }

    /// <summary>
    /// Una voce dell'elenco di Windows come programma, o null se non va mostrata: senza nome, un
    /// componente nascosto, un aggiornamento di un altro programma, o senza modo di toglierla.
    /// </summary>
    internal static InstalledProgram? DallaVoce(string chiave, string sottochiave, bool dellUtente, Func<string, object?> valore)
    {
        string Testo(string v) => (valore(v)?.ToString() ?? "").Trim();
        int Numero(string v) => valore(v) is int n ? n : int.TryParse(Testo(v), out var m) ? m : 0;

        var nome = Testo("DisplayName");
        if (nome.Length == 0 || Numero("SystemComponent") == 1) return null;
        if (Testo("ParentKeyName").Length > 0) return null;
        var rilascio = Testo("ReleaseType");
        if (rilascio is "Update" or "Hotfix" or "Security Update" or "Service Pack") return null;
        bool msi = Numero("WindowsInstaller") == 1;
        var comando = Testo("UninstallString");
        // A Windows Installer entry without a command is removed through its product code.
        if (comando.Length == 0 && msi && Regex.IsMatch(chiave, @"^\{[0-9A-Fa-f-]{36}\}$")) comando = "MsiExec.exe /X" + chiave;
        if (comando.Length == 0) return null;
        var produttore = Testo("Publisher");
        var (browser, webApp) = WebApp(comando);
        return new InstalledProgram
        {
            Name = nome,
            Publisher = produttore,
            Version = Testo("DisplayVersion"),
            InstallDate = Testo("InstallDate"),
            InstallLocation = Testo("InstallLocation").Trim('"'),
            ModifyCommand = Testo("ModifyPath"),
            RegistryKey = sottochiave,
            WindowsInstaller = msi,
            FromCurrentUser = dellUtente,
            EWebApp = webApp,
            Browser = browser,
            EDiWindows = DiMicrosoft(produttore),
            DisplayIcon = Testo("DisplayIcon"),
            UninstallCommand = comando,
            QuietUninstallCommand = Testo("QuietUninstallString"),
            EstimatedSize = Math.Max(0, Numero("EstimatedSize")) * 1024L,
        };
    }

    private static bool DiMicrosoft(string produttore)
        => produttore.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase);

    /// <summary>Le web-app dei browser si tolgono con il browser stesso (--uninstall-app-id).</summary>
    private static (string Browser, bool WebApp) WebApp(string comando)
    {
        if (comando.IndexOf("--uninstall-app-id", StringComparison.OrdinalIgnoreCase) < 0) return ("", false);
        var file = Path.GetFileName(ParseUninstallCommand(comando).Eseguibile).ToLowerInvariant();
        return (file switch
        {
            "msedge.exe" or "msedge_proxy.exe" => "Microsoft Edge",
            "brave.exe" or "brave_proxy.exe" => "Brave",
            _ => "Google Chrome",
        }, true);
    }

    /// <summary>
    /// Il file e gli argomenti di una riga di comando: il file tra virgolette, oppure fino al primo
    /// .exe, oppure fino al primo spazio.
    /// </summary>
    public static (string Eseguibile, string Argomenti) ParseUninstallCommand(string? comando)
    {
        var c = Environment.ExpandEnvironmentVariables((comando ?? "").Trim());
        if (c.Length == 0) return ("", "");
        if (c[0] == '"')
        {
            int chiusa = c.IndexOf('"', 1);
            return chiusa < 0 ? (c.Trim('"'), "") : (c.Substring(1, chiusa - 1), c.Substring(chiusa + 1).Trim());
        }
        int exe = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exe > 0 && (exe + 4 == c.Length || c[exe + 4] == ' ')) return (c.Substring(0, exe + 4), c.Substring(exe + 4).Trim());
        int spazio = c.IndexOf(' ');
        return spazio < 0 ? (c, "") : (c.Substring(0, spazio), c.Substring(spazio + 1).Trim());
    }

    /// <summary>Il comando che verrà avviato: quello senza finestre se il programma lo dichiara.</summary>
    public static string ComandoDiDisinstallazione(InstalledProgram p)
        => p == null ? "" : !p.EWebApp && !string.IsNullOrWhiteSpace(p.QuietUninstallCommand) ? p.QuietUninstallCommand : p.UninstallCommand;

    /// <summary>Prima di un programma installato per tutti si crea un punto di ripristino.</summary>
    public static bool ServeIlPunto(InstalledProgram p) => p != null && !p.FromCurrentUser && !p.EWebApp && !p.EAppStore;

    /// <summary>Il percorso è dentro una delle cartelle temporanee?</summary>
    public static bool NeiTemporanei(string percorso, IEnumerable<string>? temporanee)
    {
        if (string.IsNullOrWhiteSpace(percorso) || temporanee == null) return false;
        string p;
        try { p = Path.GetFullPath(percorso).TrimEnd('\\', '/') + Path.DirectorySeparatorChar; } catch { return false; }
        foreach (var t in temporanee)
        {
            if (string.IsNullOrWhiteSpace(t)) continue;
            string r;
            try { r = Path.GetFullPath(t).TrimEnd('\\', '/') + Path.DirectorySeparatorChar; } catch { continue; }
            if (p.StartsWith(r, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    // ------------------------------------------------------------------ le app dello Store

    /// <summary>L'ultimo elenco delle app dello Store letto, per mostrarle subito alla prossima apertura.</summary>
    public List<InstalledProgram> ProgrammiDelloStoreInCopia()
    {
        lock (_serraturaStore)
        {
            if (_storeInCopia == null)
            {
                try
                {
                    var file = FileDelloStore();
                    // The copy is PowerShell's own answer, read the same way as a fresh one.
                    _storeInCopia = File.Exists(file) ? DaPowerShell(File.ReadAllText(file)) : new List<InstalledProgram>();
                }
                catch { _storeInCopia = new List<InstalledProgram>(); }
            }
            return _storeInCopia.ToList();
        }
    }

    private static string FileDelloStore() => Path.Combine(PortablePaths.DataDir, "app-dello-store.json");

    /// <summary>
    /// Le app dello Store installate per questo utente, esclusi i componenti di Windows che non si
    /// tolgono. In sottofondo PowerShell gira a priorità bassa; l'elenco letto resta in copia.
    /// </summary>
    public List<InstalledProgram> ProgrammiDelloStore(bool nelRumoreDiFondo = false)
    {
        const string comando =
            "$ErrorActionPreference='SilentlyContinue'; " +
            "@(Get-AppxPackage | Where-Object { -not $_.IsFramework -and -not $_.NonRemovable -and $_.SignatureKind -ne 'System' } | ForEach-Object { " +
            "$m = Get-AppxPackageManifest $_; $d = [string]$m.Package.Properties.DisplayName; " +
            "if (-not $d -or $d -like 'ms-resource*') { $d = $_.Name }; " +
            "[pscustomobject]@{ Nome=$d; Pacchetto=$_.PackageFullName; Famiglia=$_.PackageFamilyName; Editore=$_.Publisher; Versione=[string]$_.Version; Cartella=$_.InstallLocation } }) | ConvertTo-Json -Compress";
        var r = ProcessRunner.Run("powershell.exe", new[] { "-NoProfile", "-NonInteractive", "-Command", comando }, 120_000,
                                  outputEncoding: System.Text.Encoding.UTF8, lasciaFinire: nelRumoreDiFondo);
        if (!r.Ok) throw new InvalidOperationException(Loc.T("Le app dello Store non si leggono: {0}", "The Store apps can't be read: {0}", ProcessRunner.Describe(r)));
        var app = DaPowerShell(r.StdOut);
        lock (_serraturaStore) _storeInCopia = app.ToList();
        try { AtomicFile.WriteAllText(FileDelloStore(), r.StdOut); } catch { }
        return app;
    }

    /// <summary>L'uscita JSON di PowerShell (un oggetto o un elenco) come programmi dello Store.</summary>
    internal static List<InstalledProgram> DaPowerShell(string json)
    {
        var app = new List<InstalledProgram>();
        if (string.IsNullOrWhiteSpace(json)) return app;
        using var doc = JsonDocument.Parse(json);
        var voci = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().ToList() : new List<JsonElement> { doc.RootElement };
        foreach (var v in voci)
        {
            string T(string n) => v.TryGetProperty(n, out var x) && x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "";
            var editore = Regex.Match(T("Editore"), @"CN=([^,]+)").Groups[1].Value.Trim().Trim('"');
            app.Add(new InstalledProgram
            {
                Name = T("Nome"),
                PackageFullName = T("Pacchetto"),
                Publisher = editore,
                Version = T("Versione"),
                InstallLocation = T("Cartella"),
                EAppStore = true,
                FromCurrentUser = true,
                EDiWindows = DiMicrosoft(editore),
            });
        }
        return app;
    }

    /// <summary>L'elenco del registro con le app dello Store che non ci sono già.</summary>
    public static List<InstalledProgram> UnisciStore(IEnumerable<InstalledProgram> delRegistro, IEnumerable<InstalledProgram> delloStore)
    {
        var tutti = (delRegistro ?? Enumerable.Empty<InstalledProgram>()).Where(p => !p.EAppStore).ToList();
        var nomi = new HashSet<string>(tutti.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
        foreach (var s in (delloStore ?? Enumerable.Empty<InstalledProgram>())
                     .GroupBy(s => string.IsNullOrEmpty(s.PackageFullName) ? s.Name : s.PackageFullName, StringComparer.OrdinalIgnoreCase)
                     .Select(g => g.First()))
            if (!nomi.Contains(s.Name)) tutti.Add(s);
        return tutti.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Toglie il pacchetto dell'app per questo utente; l'errore è quello scritto da Windows.</summary>
    public bool RimuoviAppDelloStore(InstalledProgram p, out string errore)
    {
        errore = "";
        if (p == null || string.IsNullOrWhiteSpace(p.PackageFullName))
        {
            errore = Loc.T("manca il nome del pacchetto", "the package name is missing");
            return false;
        }
        var r = ProcessRunner.Run("powershell.exe", new[] { "-NoProfile", "-NonInteractive", "-Command",
            "$ErrorActionPreference='Stop'; Remove-AppxPackage -Package '" + p.PackageFullName.Replace("'", "''") + "'" }, 180_000);
        if (r.Ok)
        {
            lock (_serraturaStore) _storeInCopia?.RemoveAll(x => string.Equals(x.PackageFullName, p.PackageFullName, StringComparison.OrdinalIgnoreCase));
            return true;
        }
        errore = (r.StdErr ?? "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? ProcessRunner.Describe(r);
        return false;
    }

    // ------------------------------------------------------------------ la rimozione

    /// <summary>I programmi aperti adesso dalla cartella del programma: vanno chiusi prima.</summary>
    public static List<string> ProcessiAperti(InstalledProgram p)
    {
        var cartella = CartellaDelProgramma(p);
        var aperti = new List<string>();
        if (cartella.Length < 4) return aperti;
        try
        {
            foreach (var pr in Process.GetProcesses())
            {
                try
                {
                    var f = pr.MainModule?.FileName;
                    if (!string.IsNullOrEmpty(f) && AffidabilitaResidui.QualcosaGiraDaQui(cartella, new[] { f }))
                        aperti.Add(pr.ProcessName);
                }
                catch { }
                finally { pr.Dispose(); }
            }
        }
        catch { }
        return aperti.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>La cartella del programma: quella che dichiara, o quella del suo programma di rimozione o della sua icona.</summary>
    internal static string CartellaDelProgramma(InstalledProgram? p)
    {
        if (p == null) return "";
        var dichiarata = (p.InstallLocation ?? "").Trim().Trim('"').TrimEnd('\\');
        if (dichiarata.Length > 3) return dichiarata;
        foreach (var file in new[] { ParseUninstallCommand(p.UninstallCommand).Eseguibile, (p.DisplayIcon ?? "").Split(',')[0].Trim('"') })
        {
            if (string.IsNullOrWhiteSpace(file) || Path.GetFileName(file).Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                var c = Path.GetDirectoryName(file) ?? "";
                // The Windows folder and the installers' cache are never a program's folder.
                if (c.Length > 3 && !c.Contains("Installer", StringComparison.OrdinalIgnoreCase) && !ComponentiDiSistema.StaInWindows(file)) return c;
            }
            catch { }
        }
        return "";
    }

    public Task<EsitoDisinstallazione> AvviaDisinstallazioneAsync(InstalledProgram p) => Task.Run(() => Avvia(p));

    private EsitoDisinstallazione Avvia(InstalledProgram p)
    {
        UltimoCodice = null;
        _rimozione = null;
        var (file, argomenti) = ParseUninstallCommand(ComandoDiDisinstallazione(p));
        if (file.Length == 0) return EsitoDisinstallazione.SenzaComando;
        // Windows Installer: /I opens the repair dialog, /X removes.
        if (Path.GetFileName(file).Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase))
            argomenti = Regex.Replace(argomenti, @"(^|\s)/I(\{)", "$1/X$2", RegexOptions.IgnoreCase);
        try
        {
            var psi = new ProcessStartInfo(file, argomenti) { UseShellExecute = true };
            _rimozione = Process.Start(psi);
            Log.Info("programmi", $"disinstallazione avviata: {p.Name} ({file})");
            return EsitoDisinstallazione.Avviata;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return EsitoDisinstallazione.PermessiNegati;
        }
        catch (Exception ex)
        {
            Log.Warn("programmi", $"disinstallazione di {p.Name} non partita: {ex.Message}");
            return EsitoDisinstallazione.NonPartita;
        }
    }

    /// <summary>
    /// Aspetta che il programma sparisca dall'elenco di Windows, al massimo <paramref name="secondiMassimi"/>
    /// secondi, dicendo ogni secondo quanti ne sono passati. Falso se è ancora installato: il
    /// programma di rimozione è finito con un errore, oppure il tempo è finito.
    /// </summary>
    public async Task<bool> AttendiFineDisinstallazioneAsync(InstalledProgram p, Action<int>? ogniSecondo, int secondiMassimi)
    {
        DateTime? finitoAlle = null;
        for (int s = 0; s <= secondiMassimi; s++)
        {
            if (_rimozione != null && finitoAlle == null)
            {
                try
                {
                    if (_rimozione.HasExited) { UltimoCodice = _rimozione.ExitCode; finitoAlle = DateTime.Now; }
                }
                catch { finitoAlle = DateTime.Now; }
            }
            if (!AncoraInstallato(p)) return true;
            // An uninstaller that ended with an error (cancelled, failed) is not waited for; one
            // that ended well may have handed over to a copy of itself, so the wait goes on.
            if (finitoAlle != null && UltimoCodice is not (null or 0 or 3010 or 1641)
                && (DateTime.Now - finitoAlle.Value).TotalSeconds >= 5) return false;
            try { ogniSecondo?.Invoke(s); } catch { }
            await Task.Delay(1000).ConfigureAwait(false);
        }
        return !AncoraInstallato(p);
    }

    private bool AncoraInstallato(InstalledProgram p)
    {
        if (p.EWebApp || !string.IsNullOrEmpty(p.RegistryKey))
        {
            var radice = p.FromCurrentUser ? Registry.CurrentUser : Registry.LocalMachine;
            try { using var k = radice.OpenSubKey(p.RegistryKey); return k != null; } catch { return true; }
        }
        return GetInstalledPrograms().Any(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>3010 e 1641 sono i codici di Windows Installer per "serve il riavvio".</summary>
    public static bool ChiedeIlRiavvio(int? codice) => codice is 3010 or 1641;

    /// <summary>La frase per l'utente su come è andata la rimozione.</summary>
    public static string SpiegaEsito(EsitoDisinstallazione esito, string nome, int? codice, IReadOnlyList<string>? aperti)
    {
        var chiudi = aperti is { Count: > 0 }
            ? " " + Loc.T("È ancora aperto ({0}): chiudilo e riprova.", "It is still open ({0}): close it and try again.", string.Join(", ", aperti))
            : "";
        return esito switch
        {
            EsitoDisinstallazione.Avviata => Loc.T("La disinstallazione di “{0}” è partita.", "The uninstall of “{0}” has started.", nome),
            EsitoDisinstallazione.SenzaComando => Loc.T("“{0}” non dice a Windows come toglierlo: manca il suo programma di rimozione.", "“{0}” doesn't tell Windows how to remove it: its uninstaller is missing.", nome),
            EsitoDisinstallazione.PermessiNegati => Loc.T("La disinstallazione di “{0}” è stata annullata alla richiesta dei permessi: niente è cambiato.", "The uninstall of “{0}” was canceled at the permission request: nothing changed.", nome),
            EsitoDisinstallazione.NonPartita => Loc.T("Il programma di rimozione di “{0}” non è partito: forse il file non c'è più.", "The uninstaller of “{0}” didn't start: maybe its file is gone.", nome) + chiudi,
            _ => codice is 1602 or 1223
                ? Loc.T("La disinstallazione di “{0}” è stata annullata: il programma è ancora installato.", "The uninstall of “{0}” was canceled: the program is still installed.", nome)
                : codice is int c and not 0
                    ? Loc.T("Il programma di rimozione di “{0}” si è fermato con il codice {1}: il programma risulta ancora installato.", "The uninstaller of “{0}” stopped with code {1}: the program still appears to be installed.", nome, c) + chiudi
                    : Loc.T("“{0}” risulta ancora installato.", "“{0}” still appears to be installed.", nome) + chiudi,
        };
    }

    // ------------------------------------------------------------------ i residui

    /// <summary>Mette in quarantena i residui scelti: quanti sono andati e lo spazio delle cartelle.</summary>
    public (int Tolti, long Byte) RemoveLeftovers(IEnumerable<UninstallLeftover> residui, ICollection<UninstallLeftover>? tolti)
    {
        var quarantena = Quarantena ?? QuarantenaResidui.DiSerie(null);
        return quarantena.MettiTutti(residui ?? Enumerable.Empty<UninstallLeftover>(), tolti);
    }

    /// <summary>
    /// Quello che il programma ha lasciato: cartelle col suo nome, chiavi del registro, voci
    /// d'avvio e servizi che partono dalla sua cartella, collegamenti. Le cartelle si tengono solo
    /// se le prove bastano (<see cref="AffidabilitaResidui"/>).
    /// </summary>
    public List<UninstallLeftover> ScanLeftovers(InstalledProgram p)
    {
        var altri = new List<InstalledProgram>();
        try { altri = GetInstalledPrograms().Where(x => !string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase)).ToList(); } catch { }
        var residui = CartelleRimaste(p, RadiciDeiProgrammi(), altri, AffidabilitaResidui.SondaProcessiAccesi());
        var cartella = CartellaDelProgramma(p);
        try { residui.AddRange(ChiaviRimaste(p)); } catch (Exception ex) { Log.Warn("residui", "registro: " + ex.Message); }
        if (cartella.Length > 3)
        {
            try { residui.AddRange(AvviiRimasti(cartella)); } catch (Exception ex) { Log.Warn("residui", "avvio: " + ex.Message); }
            try { residui.AddRange(ServiziRimasti(cartella)); } catch (Exception ex) { Log.Warn("residui", "servizi: " + ex.Message); }
        }
        try { residui.AddRange(CollegamentiRimasti(p)); } catch (Exception ex) { Log.Warn("residui", "collegamenti: " + ex.Message); }
        return residui;
    }

    /// <summary>Le cartelle dove i programmi mettono i loro file e i loro dati.</summary>
    private static IEnumerable<string> RadiciDeiProgrammi() => new[]
    {
        Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
        Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ApplicationData,
        Environment.SpecialFolder.LocalApplicationData,
    }.Select(Environment.GetFolderPath).Where(r => r.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Le cartelle rimaste del programma sotto le radici date: la sua cartella, e in ogni radice le
    /// cartelle col suo nome (anche dentro quella del produttore). Ognuna porta le sue prove e si
    /// tiene solo se il punteggio arriva alla soglia.
    /// </summary>
    internal static List<UninstallLeftover> CartelleRimaste(InstalledProgram p, IEnumerable<string> radici,
        IReadOnlyList<InstalledProgram> altri, IEnumerable<string> processiAccesi)
    {
        var nome = AffidabilitaResidui.Normalizza(InstalledProgram.NomeSenzaVersione(p.Name, p.Version));
        var produttore = AffidabilitaResidui.Normalizza(NomiLeggibili.Marchio(p.Publisher));
        var produttoreIntero = AffidabilitaResidui.Normalizza(p.Publisher);
        var dichiarata = CartellaDelProgramma(p);
        var accesi = processiAccesi?.ToList() ?? new List<string>();
        var candidate = new List<(string Percorso, bool PrimoLivello)>();
        if (dichiarata.Length > 3 && Directory.Exists(dichiarata)) candidate.Add((dichiarata, true));
        foreach (var radice in radici ?? Enumerable.Empty<string>())
        {
            IEnumerable<string> dentro;
            try { dentro = Directory.EnumerateDirectories(radice).ToList(); } catch { continue; }
            foreach (var c in dentro)
            {
                var n = AffidabilitaResidui.Normalizza(Path.GetFileName(c));
                if (AffidabilitaResidui.StessoNome(n, nome)) candidate.Add((c, true));
                // The publisher's folder is never a leftover itself: only the program's folder inside it.
                else if (produttore.Length >= 4 && (n == produttore || AffidabilitaResidui.StessoNome(n, produttoreIntero)))
                {
                    try
                    {
                        foreach (var s in Directory.EnumerateDirectories(c))
                            if (AffidabilitaResidui.StessoNome(AffidabilitaResidui.Normalizza(Path.GetFileName(s)), nome)) candidate.Add((s, false));
                    }
                    catch { }
                }
            }
        }
        var residui = new List<UninstallLeftover>();
        foreach (var (percorso, primo) in candidate.DistinctBy(c => c.Percorso.TrimEnd('\\', '/'), StringComparer.OrdinalIgnoreCase))
        {
            if (SafetyGuard.IsProtectedFolder(percorso, residuo: true)) continue;
            var prove = Prove(percorso, p, nome, produttore, dichiarata, altri, accesi);
            int punti = AffidabilitaResidui.Punteggio(prove);
            if (punti < AffidabilitaResidui.Soglia) continue;
            DateTime? ultimo = null;
            try { ultimo = Directory.GetLastWriteTime(percorso); } catch { }
            residui.Add(new UninstallLeftover
            {
                Path = percorso,
                Type = "Cartella",
                SizeBytes = Dimensione(percorso),
                Motivo = AffidabilitaResidui.Motivo(prove),
                Affidabilita = punti,
                PrimoLivello = primo,
                LastAccess = ultimo,
                // Only folders the evidence is sure about start ticked; user data never does.
                IsSelected = punti >= 80 && !prove.ContieneDatiUtente,
            });
        }
        return residui;
    }

    private static ProveResiduo Prove(string percorso, InstalledProgram p, string nome, string produttore, string dichiarata,
        IReadOnlyList<InstalledProgram> altri, List<string> accesi)
    {
        var n = AffidabilitaResidui.Normalizza(Path.GetFileName(percorso.TrimEnd('\\', '/')));
        var paroleProgramma = Regex.Split(InstalledProgram.NomeSenzaVersione(p.Name, p.Version).ToLowerInvariant(), @"[^\p{L}\p{N}]+").Where(w => w.Length >= 3).ToList();
        var paroleCartella = Regex.Split(Path.GetFileName(percorso.TrimEnd('\\', '/')).ToLowerInvariant(), @"[^\p{L}\p{N}]+").Where(w => w.Length >= 3).ToHashSet();
        var (firma, altro) = AffidabilitaResidui.ChiHaFattoIFileDentro(percorso, p.Publisher ?? "", p.Name ?? "");
        return new ProveResiduo
        {
            Percorso = percorso,
            NomeCombaciaEsatto = n == nome,
            CoperturaAlta = n != nome && AffidabilitaResidui.StessoNome(n, nome),
            ParoleCombacianti = paroleProgramma.Count(paroleCartella.Contains),
            SoloParolaProduttore = n != nome && produttore.Length > 0 && n == produttore,
            CartellaDichiarataDalProgramma = dichiarata.Length > 3 && string.Equals(dichiarata.TrimEnd('\\', '/'), percorso.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase),
            ProduttoreConfermatoDaiFile = firma,
            AltroProduttoreDominante = altro,
            ContieneDatiUtente = AffidabilitaResidui.ContieneDatiUtente(percorso),
            RivendicataDaAltroProgramma = altri.Any(a => Rivendica(a, percorso)),
            InUsoAdesso = AffidabilitaResidui.QualcosaGiraDaQui(percorso, accesi),
        };
    }

    /// <summary>Un programma ancora installato che vive in quella cartella, o dentro di lei, o la contiene.</summary>
    private static bool Rivendica(InstalledProgram altro, string percorso)
    {
        var sua = CartellaDelProgramma(altro);
        if (sua.Length <= 3) return false;
        var a = sua.TrimEnd('\\', '/') + "\\";
        var b = percorso.TrimEnd('\\', '/') + "\\";
        return a.StartsWith(b, StringComparison.OrdinalIgnoreCase) || b.StartsWith(a, StringComparison.OrdinalIgnoreCase);
    }

    private static long Dimensione(string cartella)
    {
        long byteTotali = 0;
        try
        {
            foreach (var f in Directory.EnumerateFiles(cartella, "*", SearchOption.AllDirectories))
                try { byteTotali += new FileInfo(f).Length; } catch { }
        }
        catch { }
        return byteTotali;
    }

    /// <summary>Le chiavi Software\[produttore\]nome del programma, nell'utente e nel computer.</summary>
    private static IEnumerable<UninstallLeftover> ChiaviRimaste(InstalledProgram p)
    {
        var nome = InstalledProgram.NomeSenzaVersione(p.Name, p.Version);
        var produttore = NomiLeggibili.Marchio(p.Publisher);
        var percorsi = new List<(string Radice, RegistryKey Ramo, string Chiave)>();
        foreach (var (radice, ramo) in new[] { ("HKCU", Registry.CurrentUser), ("HKLM", Registry.LocalMachine) })
            foreach (var base_ in new[] { "SOFTWARE", @"SOFTWARE\WOW6432Node" })
            {
                if (produttore.Length > 0) percorsi.Add((radice, ramo, base_ + "\\" + produttore + "\\" + nome));
                percorsi.Add((radice, ramo, base_ + "\\" + nome));
            }
        foreach (var (radice, ramo, chiave) in percorsi.DistinctBy(x => x.Radice + "\\" + x.Chiave, StringComparer.OrdinalIgnoreCase))
        {
            using var k = ramo.OpenSubKey(chiave);
            if (k == null) continue;
            yield return new UninstallLeftover
            {
                Path = radice + "\\" + chiave,
                Type = "Registro",
                Motivo = Loc.T("la chiave porta il nome del programma", "the key carries the program's name"),
                Affidabilita = 70,
            };
        }
    }

    /// <summary>Le voci Run che fanno partire un file dalla cartella del programma.</summary>
    private static IEnumerable<UninstallLeftover> AvviiRimasti(string cartella)
    {
        const string run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        foreach (var (radice, ramo) in new[] { ("HKCU", Registry.CurrentUser), ("HKLM", Registry.LocalMachine) })
        {
            using var k = ramo.OpenSubKey(run);
            if (k == null) continue;
            foreach (var v in k.GetValueNames())
            {
                var programma = StartupService.ProgrammaDelComando(k.GetValue(v)?.ToString() ?? "");
                if (!AffidabilitaResidui.QualcosaGiraDaQui(cartella, new[] { programma })) continue;
                yield return new UninstallLeftover
                {
                    Path = radice + "\\" + run,
                    NomeValore = v,
                    Type = "Avvio",
                    Motivo = Loc.T("fa partire un file dalla cartella del programma", "it starts a file from the program's folder"),
                    Affidabilita = 90,
                    IsSelected = true,
                };
            }
        }
    }

    /// <summary>I servizi il cui file sta nella cartella del programma.</summary>
    private static IEnumerable<UninstallLeftover> ServiziRimasti(string cartella)
    {
        using var servizi = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
        if (servizi == null) yield break;
        foreach (var nome in servizi.GetSubKeyNames())
        {
            string immagine;
            using (var s = servizi.OpenSubKey(nome)) immagine = s?.GetValue("ImagePath")?.ToString() ?? "";
            if (immagine.Length == 0) continue;
            var file = StartupService.ProgrammaDelComando(immagine);
            if (!AffidabilitaResidui.QualcosaGiraDaQui(cartella, new[] { file })) continue;
            yield return new UninstallLeftover
            {
                Path = @"HKLM\SYSTEM\CurrentControlSet\Services\" + nome,
                NomeValore = nome,
                Type = "Servizio",
                Motivo = Loc.T("il suo file sta nella cartella del programma", "its file is in the program's folder"),
                Affidabilita = 90,
            };
        }
    }

    /// <summary>I collegamenti nel menu Start e sul desktop che portano il nome del programma.</summary>
    private static IEnumerable<UninstallLeftover> CollegamentiRimasti(InstalledProgram p)
    {
        var nome = AffidabilitaResidui.Normalizza(InstalledProgram.NomeSenzaVersione(p.Name, p.Version));
        var desktop = new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory }
            .Select(Environment.GetFolderPath).Where(d => d.Length > 0).ToList();
        var start = new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms }
            .Select(Environment.GetFolderPath).Where(d => d.Length > 0).ToList();
        foreach (var dove in desktop.Concat(start))
        {
            List<string> file;
            try { file = Directory.EnumerateFiles(dove, "*.lnk", desktop.Contains(dove) ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories).ToList(); }
            catch { continue; }
            foreach (var f in file)
            {
                var n = AffidabilitaResidui.Normalizza(Path.GetFileNameWithoutExtension(f));
                if (nome.Length < 4 || !AffidabilitaResidui.StessoNome(n, nome)) continue;
                yield return new UninstallLeftover
                {
                    Path = f,
                    NomeValore = Path.GetFileNameWithoutExtension(f),
                    Type = "Collegamento",
                    SulDesktop = desktop.Contains(dove),
                    Motivo = Loc.T("porta il nome del programma", "it carries the program's name"),
                    Affidabilita = 75,
                    IsSelected = true,
                };
            }
        }
    }
}
