using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// I programmi che partono con Windows: le chiavi Run del registro (anche quelle dei criteri), le
/// cartelle Esecuzione automatica e i compiti d'avvio delle app dello Store. Legge attraverso
/// <see cref="IFontiAvvio"/>; toglie e rimette scrivendo dove scrive Windows, e tiene in
/// "avvio-tolti.json" quello che ha tolto, per poterlo rimettere.
/// </summary>
public sealed class StartupService
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Run32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    private const string RunCriterio = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run";
    private const string Approvato = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    private const string CompitiStore = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData";

    // Windows' values for a Store startup task: 0 off, 1 turned off by the user, 2 on, 3 off by
    // policy, 4 on by policy.
    private const int CompitoSpento = 1, CompitoAcceso = 2, CompitoAccesoDaCriterio = 4;

    private static readonly string[] Eseguibili = { ".exe", ".com", ".bat", ".cmd", ".lnk", ".vbs", ".js", ".ps1", ".scr", ".msc", ".cpl", ".dll" };

    private readonly IFontiAvvio _fonti;
    private readonly Func<string> _fileDeiTolti;
    private readonly object _serratura = new();

    public StartupService() : this(null, null) { }

    public StartupService(IFontiAvvio? fonti, string? fileDeiTolti = null)
    {
        _fonti = fonti ?? new FontiAvvioVere();
        _fileDeiTolti = fileDeiTolti != null ? () => fileDeiTolti : () => Path.Combine(PortablePaths.DataDir, "avvio-tolti.json");
    }

    /// <summary>Una voce tolta da BraleTra: com'era scritta, quando e in che modo.</summary>
    private sealed class Tolta
    {
        public string Name { get; set; } = "";
        public string Command { get; set; } = "";
        public StartupLocation Location { get; set; }
        public DateTime TolteIl { get; set; }
        /// <summary>"valore": il valore è stato tolto dalla chiave; "spenta": è rimasta scritta ma spenta, come fa Gestione attività.</summary>
        public string Modo { get; set; } = "";
    }

    /// <summary>Il programma di un comando: il percorso tra virgolette, oppure la parte fino al primo file eseguibile.</summary>
    public static string ProgrammaDelComando(string comando)
    {
        var c = Environment.ExpandEnvironmentVariables((comando ?? "").Trim());
        if (c.Length == 0) return "";
        if (c[0] == '"')
        {
            int chiusa = c.IndexOf('"', 1);
            return (chiusa > 1 ? c.Substring(1, chiusa - 1) : c.Trim('"')).Trim();
        }
        // Without quotes a path may hold spaces: the shortest prefix that ends with a known
        // extension is the program, for example "C:\Program Files\A\a.exe /min".
        int migliore = -1;
        foreach (var est in Eseguibili)
        {
            for (int i = c.IndexOf(est, StringComparison.OrdinalIgnoreCase); i > 0; i = c.IndexOf(est, i + 1, StringComparison.OrdinalIgnoreCase))
            {
                int fine = i + est.Length;
                if (fine != c.Length && c[fine] != ' ' && c[fine] != ',') continue;
                if (migliore < 0 || fine < migliore) migliore = fine;
                break;
            }
        }
        if (migliore > 0) return c.Substring(0, migliore);
        int spazio = c.IndexOf(' ');
        return spazio > 0 ? c.Substring(0, spazio) : c;
    }

    /// <summary>Tutte le voci, accese e spente; quelle che BraleTra aveva tolto e sono tornate portano la data.</summary>
    public List<StartupItem> TutteLeVoci()
    {
        var voci = new List<StartupItem>();
        LeggiChiave(voci, RegistryHive.CurrentUser, Run, StartupLocation.CurrentUserRun, "Run");
        LeggiChiave(voci, RegistryHive.LocalMachine, Run, StartupLocation.LocalMachineRun, "Run");
        LeggiChiave(voci, RegistryHive.LocalMachine, Run32, StartupLocation.LocalMachineRunX86, "Run32");
        LeggiChiave(voci, RegistryHive.CurrentUser, RunCriterio, StartupLocation.CurrentUserPolicyRun, null);
        LeggiChiave(voci, RegistryHive.LocalMachine, RunCriterio, StartupLocation.LocalMachinePolicyRun, null);
        LeggiCartella(voci, Environment.SpecialFolder.Startup, RegistryHive.CurrentUser, StartupLocation.CurrentUserStartupFolder);
        LeggiCartella(voci, Environment.SpecialFolder.CommonStartup, RegistryHive.LocalMachine, StartupLocation.CommonStartupFolder);
        foreach (var (app, compito, stato, _) in _fonti.CompitiDelloStore())
        {
            int s = stato is int n ? n : int.TryParse(stato?.ToString(), out var m) ? m : 0;
            voci.Add(new StartupItem
            {
                Name = compito,
                Command = app,
                Location = StartupLocation.StoreStartupTask,
                Attivo = s == CompitoAcceso || s == CompitoAccesoDaCriterio,
            });
        }
        // An entry BraleTra removed that is written again has put itself back.
        foreach (var t in LeggiTolte())
        {
            var v = voci.FirstOrDefault(x => Stessa(x, t.Location, t.Name));
            if (v == null) continue;
            v.TolteIl = t.TolteIl;
            v.RimessoDaSolo = v.Attivo;
        }
        return voci;
    }

    /// <summary>Le voci che partono davvero con Windows.</summary>
    public List<StartupItem> GetStartupItems() => TutteLeVoci().Where(v => v.Attivo).ToList();

    /// <summary>Quanti programmi partono con Windows (un programma con più voci conta una volta).</summary>
    public int QuantiPartonoConWindows() => ProgrammiDellAvvio.QuantiPartono(TutteLeVoci());

    /// <summary>Quanti programmi partono e si potrebbero togliere: non di sistema, non tenuti apposta.</summary>
    public int QuantiDaAlleggerire()
    {
        var voci = TutteLeVoci();
        var eccezioni = Eccezioni.Correnti;
        foreach (var v in voci)
        {
            v.RiconosciSistema();
            v.Protetto = eccezioni.SempreAllAvvio(v);
        }
        return ProgrammiDellAvvio.QuantiDaAlleggerire(voci);
    }

    /// <summary>Quello che BraleTra ha tolto e non è tornato da solo: lo si può rimettere.</summary>
    public List<StartupItem> GetDisabledItems()
    {
        var adesso = TutteLeVoci();
        var tolte = new List<StartupItem>();
        foreach (var t in LeggiTolte())
        {
            var viva = adesso.FirstOrDefault(x => Stessa(x, t.Location, t.Name));
            // Back on by itself: it is in the main list, not here.
            if (viva != null && viva.Attivo) continue;
            // Turned off in place but no longer written: the program is gone.
            if (viva == null && t.Modo != "valore") continue;
            tolte.Add(new StartupItem
            {
                Name = t.Name,
                Command = viva?.Command ?? t.Command,
                Location = t.Location,
                Attivo = false,
                TolteIl = t.TolteIl,
                Orfana = viva?.Orfana ?? Orfana(t.Command, t.Location),
            });
        }
        return tolte;
    }

    /// <summary>
    /// Toglie la voce dall'avvio. La prima volta il valore si toglie dalla chiave (e si tiene qui
    /// per rimetterlo); una voce che si era rimessa da sola, o una della cartella, si spegne al
    /// suo posto come fa Gestione attività.
    /// </summary>
    public bool DisableStartupItem(StartupItem voce, out string messaggio)
    {
        messaggio = "";
        if (voce == null) return false;
        if (voce.Location == StartupLocation.StoreStartupTask) return SpegniCompitoDelloStore(voce, out messaggio);
        try
        {
            bool giaTolta = LeggiTolte().Any(t => Stessa(voce, t.Location, t.Name));
            string modo;
            if (voce.RimessoDaSolo || giaTolta || !ValoreNelRegistro(voce.Location, out var hive, out var chiave))
            {
                if (!ScriviApprovato(voce, acceso: false, out messaggio)) return false;
                modo = "spenta";
            }
            else
            {
                using (var k = Radice(hive).OpenSubKey(chiave, writable: true))
                {
                    if (k == null || k.GetValue(voce.Name) == null)
                    {
                        messaggio = Loc.T("{0} non è più nell'elenco dell'avvio.", "{0} is no longer in the startup list.", voce.NomeVisibile);
                        return false;
                    }
                    k.DeleteValue(voce.Name, throwOnMissingValue: false);
                }
                modo = "valore";
            }
            Segna(new Tolta { Name = voce.Name, Command = voce.Command, Location = voce.Location, TolteIl = DateTime.Now, Modo = modo });
            messaggio = Loc.T("{0} tolto dall’avvio: non partirà più con Windows dal prossimo accesso. Lo trovi in “Tolti da BraleTra”.", "{0} removed from startup: it won't start with Windows from your next sign-in. You find it under “Removed by BraleTra”.", voce.NomeVisibile);
            Log.Info("Startup", $"tolta dall'avvio ({modo}): {voce.Location} {voce.Name}");
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            messaggio = Loc.T("Per togliere {0} servono i permessi di amministratore.", "Removing {0} needs administrator rights.", voce.NomeVisibile);
            return false;
        }
        catch (Exception ex)
        {
            Log.Warn("Startup", $"togliere {voce.Name}: {ex.Message}");
            messaggio = Loc.T("{0} non è stato tolto: {1}", "{0} wasn't removed: {1}", voce.NomeVisibile, ex.Message);
            return false;
        }
    }

    /// <summary>Spegne il compito d'avvio di un'app dello Store, come l'interruttore di Impostazioni → App → Avvio.</summary>
    public bool SpegniCompitoDelloStore(StartupItem voce, out string messaggio)
    {
        if (!ScriviCompito(voce, CompitoSpento, out messaggio)) return false;
        Segna(new Tolta { Name = voce.Name, Command = voce.Command, Location = voce.Location, TolteIl = DateTime.Now, Modo = "spenta" });
        return true;
    }

    /// <summary>Rimette all'avvio una voce tolta o spenta.</summary>
    public bool RestoreStartupItem(StartupItem voce, out string messaggio)
    {
        messaggio = "";
        if (voce == null) return false;
        try
        {
            var tolta = LeggiTolte().FirstOrDefault(t => Stessa(voce, t.Location, t.Name));
            bool fatto;
            if (voce.Location == StartupLocation.StoreStartupTask)
                fatto = ScriviCompito(voce, CompitoAcceso, out messaggio);
            else if (tolta?.Modo == "valore" && ValoreNelRegistro(voce.Location, out var hive, out var chiave))
            {
                using var k = Radice(hive).CreateSubKey(chiave, writable: true);
                // The entry written again is the one BraleTra removed, not one the program may
                // have written since.
                if (k.GetValue(voce.Name) == null) k.SetValue(voce.Name, tolta.Command, RegistryValueKind.String);
                fatto = true;
            }
            else fatto = ScriviApprovato(voce, acceso: true, out messaggio);
            if (fatto) Dimentica(voce.Location, voce.Name);
            return fatto;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            messaggio = Loc.T("Per rimettere {0} servono i permessi di amministratore.", "Putting {0} back needs administrator rights.", voce.NomeVisibile);
            return false;
        }
        catch (Exception ex)
        {
            Log.Warn("Startup", $"rimettere {voce.Name}: {ex.Message}");
            messaggio = Loc.T("{0} non è stato rimesso: {1}", "{0} wasn't put back: {1}", voce.NomeVisibile, ex.Message);
            return false;
        }
    }

    private void LeggiChiave(List<StartupItem> voci, RegistryHive hive, string chiave, StartupLocation dove, string? approvato)
    {
        foreach (var (nome, comando) in _fonti.ValoriDellaChiave(hive, chiave))
        {
            if (string.IsNullOrWhiteSpace(nome) || string.IsNullOrWhiteSpace(comando)) continue;
            voci.Add(new StartupItem
            {
                Name = nome,
                Command = comando,
                Location = dove,
                Attivo = approvato == null || Acceso(_fonti.Valore(hive, Approvato + approvato, nome)),
                Orfana = Orfana(comando, dove),
            });
        }
    }

    private void LeggiCartella(List<StartupItem> voci, Environment.SpecialFolder cartella, RegistryHive hive, StartupLocation dove)
    {
        string percorso;
        try { percorso = Environment.GetFolderPath(cartella); } catch { return; }
        if (string.IsNullOrEmpty(percorso) || !Directory.Exists(percorso)) return;
        IEnumerable<string> file;
        try { file = Directory.EnumerateFiles(percorso).ToList(); }
        catch (Exception ex) { Log.Warn("Startup", $"lettura '{percorso}' non riuscita: {ex.Message}"); return; }
        foreach (var f in file)
        {
            var nome = Path.GetFileName(f);
            if (string.Equals(nome, "desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
            voci.Add(new StartupItem
            {
                Name = Path.GetFileNameWithoutExtension(f),
                Command = f,
                Location = dove,
                Attivo = Acceso(_fonti.Valore(hive, Approvato + "StartupFolder", nome)),
            });
        }
    }

    /// <summary>StartupApproved: il primo byte pari vuol dire acceso; senza valore la voce è accesa.</summary>
    internal static bool Acceso(object? valore) => valore is not byte[] b || b.Length == 0 || (b[0] & 1) == 0;

    private bool Orfana(string comando, StartupLocation dove)
    {
        if (dove is StartupLocation.StoreStartupTask or StartupLocation.CurrentUserStartupFolder or StartupLocation.CommonStartupFolder) return false;
        var programma = ProgrammaDelComando(comando);
        // Only a full path is judged: a bare name is found through PATH, a network path may not answer.
        if (programma.Length < 4 || programma.StartsWith(@"\\", StringComparison.Ordinal)) return false;
        try { if (!Path.IsPathRooted(programma) || string.IsNullOrEmpty(Path.GetDirectoryName(programma))) return false; }
        catch { return false; }
        return !_fonti.FileEsiste(programma);
    }

    private static bool Stessa(StartupItem v, StartupLocation dove, string nome)
        => v.Location == dove && string.Equals(v.Name, nome, StringComparison.OrdinalIgnoreCase);

    private static RegistryKey Radice(RegistryHive hive) => hive == RegistryHive.CurrentUser ? Registry.CurrentUser : Registry.LocalMachine;

    private static bool ValoreNelRegistro(StartupLocation dove, out RegistryHive hive, out string chiave)
    {
        (hive, chiave) = dove switch
        {
            StartupLocation.CurrentUserRun => (RegistryHive.CurrentUser, Run),
            StartupLocation.LocalMachineRun => (RegistryHive.LocalMachine, Run),
            StartupLocation.LocalMachineRunX86 => (RegistryHive.LocalMachine, Run32),
            StartupLocation.CurrentUserPolicyRun => (RegistryHive.CurrentUser, RunCriterio),
            StartupLocation.LocalMachinePolicyRun => (RegistryHive.LocalMachine, RunCriterio),
            _ => (RegistryHive.CurrentUser, ""),
        };
        return chiave.Length > 0;
    }

    /// <summary>Accende o spegne la voce in StartupApproved, dove la spegne Gestione attività.</summary>
    private static bool ScriviApprovato(StartupItem voce, bool acceso, out string messaggio)
    {
        messaggio = "";
        var (hive, sotto, nome) = voce.Location switch
        {
            StartupLocation.CurrentUserRun => (RegistryHive.CurrentUser, "Run", voce.Name),
            StartupLocation.LocalMachineRun => (RegistryHive.LocalMachine, "Run", voce.Name),
            StartupLocation.LocalMachineRunX86 => (RegistryHive.LocalMachine, "Run32", voce.Name),
            StartupLocation.CurrentUserStartupFolder => (RegistryHive.CurrentUser, "StartupFolder", Path.GetFileName(voce.Command)),
            StartupLocation.CommonStartupFolder => (RegistryHive.LocalMachine, "StartupFolder", Path.GetFileName(voce.Command)),
            _ => (RegistryHive.CurrentUser, "", ""),
        };
        if (sotto.Length == 0)
        {
            // Policy entries have no switch: they are set by whoever manages the computer.
            messaggio = Loc.T("{0} parte per un criterio di Windows: si cambia dai criteri, non da qui.", "{0} starts because of a Windows policy: it is changed in the policies, not here.", voce.NomeVisibile);
            return false;
        }
        // Twelve bytes: the state, then the time it was turned off (zero when on).
        var dati = new byte[12];
        dati[0] = acceso ? (byte)2 : (byte)3;
        if (!acceso) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(dati, 4);
        using var k = Radice(hive).CreateSubKey(Approvato + sotto, writable: true);
        k.SetValue(nome, dati, RegistryValueKind.Binary);
        return true;
    }

    private static bool ScriviCompito(StartupItem voce, int stato, out string messaggio)
    {
        messaggio = "";
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(CompitiStore + "\\" + voce.Command + "\\" + voce.Name, writable: true);
            if (k == null)
            {
                messaggio = Loc.T("L’app non ha più il suo compito d’avvio.", "The app no longer has its startup task.");
                return false;
            }
            k.SetValue("State", stato, RegistryValueKind.DWord);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("Startup", $"compito dello Store {voce.Command}\\{voce.Name}: {ex.Message}");
            messaggio = ex.Message;
            return false;
        }
    }

    private List<Tolta> LeggiTolte()
    {
        lock (_serratura)
        {
            try
            {
                var file = _fileDeiTolti();
                if (!File.Exists(file)) return new List<Tolta>();
                return (JsonSerializer.Deserialize<List<Tolta>>(File.ReadAllText(file)) ?? new List<Tolta>())
                    .Where(t => t != null && t.Name.Length > 0).ToList();
            }
            catch (Exception ex)
            {
                Log.Warn("Startup", "elenco dei tolti non leggibile: " + ex.Message);
                return new List<Tolta>();
            }
        }
    }

    private void Scrivi(List<Tolta> tolte)
    {
        lock (_serratura)
            AtomicFile.WriteAllText(_fileDeiTolti(), JsonSerializer.Serialize(tolte, new JsonSerializerOptions { WriteIndented = true }));
    }

    private void Segna(Tolta nuova)
    {
        lock (_serratura)
        {
            var tolte = LeggiTolte();
            var prima = tolte.FirstOrDefault(t => t.Location == nuova.Location && string.Equals(t.Name, nuova.Name, StringComparison.OrdinalIgnoreCase));
            // Turned off again after coming back: the command removed the first time is kept.
            if (prima != null) { prima.TolteIl = nuova.TolteIl; prima.Modo = nuova.Modo; }
            else tolte.Add(nuova);
            Scrivi(tolte);
        }
    }

    private void Dimentica(StartupLocation dove, string nome)
    {
        lock (_serratura)
        {
            var tolte = LeggiTolte();
            if (tolte.RemoveAll(t => t.Location == dove && string.Equals(t.Name, nome, StringComparison.OrdinalIgnoreCase)) > 0) Scrivi(tolte);
        }
    }
}
