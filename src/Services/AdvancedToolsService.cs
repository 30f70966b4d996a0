using System.Diagnostics;
using System.IO;
using BraleTra.Helpers;
using BraleTra.Tweaks;

namespace BraleTra.Services;

public sealed class AdvancedToolsService
{
    /// <summary>
    /// Returns true as soon as the elevated console is launched, not when cipher finishes. Refusing
    /// the elevation prompt throws, so it ends up in the catch and returns false.
    /// </summary>
    public bool WipeFreeSpace(string drive)
    {
        try
        {
            // An empty drive falls back to C:, so the caller can pass nothing and still get the
            // system drive.
            if (string.IsNullOrEmpty(drive))
                drive = "C:";

            // Validate drive format - only allow drive letters with colon
            if (!System.Text.RegularExpressions.Regex.IsMatch(drive, @"^[A-Za-z]:$"))
            {
                // The drive goes straight into the cmd command line, so anything other than one
                // letter and a colon is refused before it can add extra commands or switches.
                Log.Warn("strumenti", "lettera di disco non valida per la pulizia dello spazio libero: " + drive);
                return false;
            }

            // Open elevated cmd to run cipher
            // We pass /K to keep the console open to view output
            var arg = $"/K cipher /w:{drive}\\";
            // UseShellExecute must be true for the "runas" verb to trigger elevation; with it
            // false the verb is ignored.
            var psi = new ProcessStartInfo
            {
                FileName = ProcessRunner.ResolveSystemExe("cmd.exe"),
                Arguments = arg,
                UseShellExecute = true,
                Verb = "runas"
            };
            Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("strumenti", "impossibile avviare la pulizia dello spazio libero (cipher) su " + drive + ": " + ex.Message);
            return false;
        }
    }

    public List<string> GetAvailableDrives()
    {
        var list = new List<string>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                // Removable, network and not-ready drives are left out. "C:\" becomes "C:", the
                // form WipeFreeSpace accepts.
                if (d.DriveType == DriveType.Fixed && d.IsReady)
                    list.Add(d.Name.TrimEnd('\\'));
            }
        }
        catch { }
        return list;
    }

    public OrphanScanResult ScanOrphans()
    {
        var result = new OrphanScanResult();
        var lines = new List<string> { Loc.T("[{0:HH:mm:ss}] Avvio scansione…", "[{0:HH:mm:ss}] Starting scan…", DateTime.Now) };

        try
        {
            // Get currently installed programs
            var uninstallerService = new UninstallerService();
            var installedPrograms = uninstallerService.GetInstalledPrograms();
            result.InstalledProgramsAnalyzed = installedPrograms.Count;
            lines.Add(
                result.InstalledProgramsAnalyzed == 1
                    ? Loc.T("[{0:HH:mm:ss}] 1 programma installato rilevato", "[{0:HH:mm:ss}] 1 installed program detected", DateTime.Now)
                    : Loc.T("[{0:HH:mm:ss}] {1} programmi installati rilevati", "[{0:HH:mm:ss}] {1} installed programs detected", DateTime.Now, result.InstalledProgramsAnalyzed));

            // Get recently uninstalled programs from event logs and program history
            var uninstalledHistory = GetRecentlyUninstalledPrograms();
            result.UninstalledHistoryFound = uninstalledHistory.Count;
            lines.Add(Loc.T("[{0:HH:mm:ss}] {1} disinstallazioni recenti trovate", "[{0:HH:mm:ss}] {1} recent uninstalls found", DateTime.Now, uninstalledHistory.Count));

            // For each uninstalled program, scan for remaining files
            foreach (var uninstalled in uninstalledHistory)
            {
                // Skip if this is a risky/system program
                if (!uninstalled.DalloStorico && IsRiskyProgramName(uninstalled.Name))
                    continue;

                // MSI registra la disinstallazione anche quando si passa a una versione
                // nuova: quello che conta è se il programma c'è ancora da qualche parte.
                if (AncoraInstallatoInUnAltraVersione(uninstalled.Name, installedPrograms))
                {
                    lines.Add(Loc.T("  = {0}: c'è ancora, in un'altra versione (aggiornamento): niente residui", "  = {0}: still there, in another version (update): no leftovers", uninstalled.Name));
                    continue;
                }

                // Scan for leftovers of this uninstalled program
                List<UninstallLeftover> leftovers;
                try
                {
                    // Only the history gives publisher, folder and icon. Event log entries reach
                    // the leftover scan with just the name.
                    leftovers = uninstallerService.ScanLeftovers(new InstalledProgram
                    {
                        Name = uninstalled.Name,
                        Publisher = uninstalled.Publisher,
                        InstallLocation = uninstalled.Cartella,
                        DisplayIcon = uninstalled.Icona
                    });
                }
                catch (Exception ex)
                {
                    lines.Add(Loc.T("[ERRORE] ", "[ERROR] ") + uninstalled.Name + ": " + Helpers.MessaggioDiErrore.Motivo("orfani", "ricerca dei residui di " + uninstalled.Name, ex));
                    // A failure on one program is reported and the scan moves on to the next one.
                    continue;
                }

                foreach (var leftover in leftovers)
                {
                    // Check if already added as candidate
                    var existing = result.Candidates.FirstOrDefault(c =>
                        string.Equals(c.Path, leftover.Path, StringComparison.OrdinalIgnoreCase));

                    if (existing != null)
                    {
                        // Add to related program if not already there
                        var related = (existing.RelatedProgram ?? "").Split(new[] { ", " }, StringSplitOptions.None);
                        if (!related.Contains(uninstalled.Name, StringComparer.OrdinalIgnoreCase))
                        {
                            existing.RelatedProgram = existing.RelatedProgram + ", " + uninstalled.Name;
                        }
                    }
                    else
                    {
                        result.Candidates.Add(new OrphanCandidate
                        {
                            Path = leftover.Path,
                            Type = leftover.Type == "Cartella" ? "Folder" : (leftover.ERegistro ? "RegistryKey" : leftover.Type),
                            DetectionReason = leftover.Motivo,
                            RelatedProgram = uninstalled.Name,
                            UninstallDate = uninstalled.UninstallDate,
                            SizeBytes = leftover.SizeBytes,
                            Confidence = leftover.Affidabilita,
                            // Il pacchetto intero viaggia: la rimozione passa da
                            // UninstallerService.
                            Residuo = leftover
                        });
                        lines.Add(Loc.T("  + {0} (residuo di {1})", "  + {0} (leftover of {1})", leftover.Path, uninstalled.Name));
                    }
                }
            }

            // Una cartella dentro un'altra cartella candidata non fa una riga a sé:
            // i suoi programmi vengono nominati nella riga della cartella che la contiene.
            result.Candidates = SenzaAnnidate(result.Candidates);
            result.Candidates = result.Candidates
                .OrderByDescending(c => c.Confidence)
                .ThenByDescending(c => c.SizeBytes)
                .ToList();
            // After collapsing, each remaining folder's SizeBytes is assumed to include its
            // children already.
            result.TotalBytes = result.Candidates.Sum(c => c.SizeBytes);

            lines.Add(Loc.T("[{0:HH:mm:ss}] {1} candidati orfani trovati", "[{0:HH:mm:ss}] {1} orphan candidates found", DateTime.Now, result.Candidates.Count));
        }
        catch (Exception ex)
        {
            lines.Add(Loc.T("[ERRORE] ", "[ERROR] ") + Helpers.MessaggioDiErrore.Motivo("orfani", "ricerca degli orfani", ex));
        }

        // The report is built even after a failure, so the lines logged before the error still
        // reach the caller.
        result.ScanReport = string.Join(Environment.NewLine, lines);
        return result;
    }

    public bool RemoveOrphan(OrphanCandidate candidate)
    {
        // Passa da UninstallerService.
        if (candidate?.Residuo == null) return false;
        try
        {
            // RemoveLeftovers works on the selected entries, so the flag is set here. Success
            // means at least one item was removed.
            candidate.Residuo.IsSelected = true;
            return new UninstallerService().RemoveLeftovers(new[] { candidate.Residuo }, null).Item1 > 0;
        }
        catch (Exception ex)
        {
            Log.Warn("strumenti", "impossibile rimuovere il residuo " + candidate.Path + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Il nome del programma, letto dal messaggio che il motore MSI mette nella
    /// riga di registro della disinstallazione.
    /// "Product: MSI Afterburner 4.4.3 -- Removal completed successfully." →
    /// "MSI Afterburner 4.4.3".
    /// </summary>
    internal static string NomeDalMessaggioMsi(string testo)
    {
        // The lazy group stops at the first " -- ". "Product: A -- B -- Removal…" gives "A". Text
        // without the prefix is returned whole, trimmed.
        var s = (testo ?? "").Trim();
        var m = System.Text.RegularExpressions.Regex.Match(s,
            @"^(?:Product|Prodotto)\s*:\s*(.+?)\s+--\s", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.Trim() : s;
    }

    private class UninstalledProgram
    {
        public string Name { get; set; } = "";
        public string NormalizedName { get; set; } = "";
        public string Publisher { get; set; } = "";
        public DateTime UninstallDate { get; set; }
        public string Cartella { get; set; } = "";
        public string Icona { get; set; } = "";
        public bool DalloStorico { get; set; }
    }

    private static List<UninstalledProgram> GetRecentlyUninstalledPrograms()
    {
        var results = new List<UninstalledProgram>();

        try
        {
            // Query Windows Event Log for recent uninstalls (last 90 days)
            var query = "*[System[Provider[@Name='MsiInstaller'] and (EventID=1034 or EventID=11724) and TimeCreated[timediff(@SystemTime) <= 7776000000]]]";

            using (var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(new System.Diagnostics.Eventing.Reader.EventLogQuery("Application", System.Diagnostics.Eventing.Reader.PathType.LogName, query)))
            {
                int count = 0;
                System.Diagnostics.Eventing.Reader.EventRecord? eventRecord;
                // At most 500 events are read, newest or oldest depending on the reader's order,
                // to bound the time spent on large logs.
                while ((eventRecord = reader.ReadEvent()) != null && count < 500)
                {
                    count++;
                    try
                    {
                        var props = eventRecord.Properties;
                        if (props.Count >= 1)
                        {
                            // Il motore MSI scrive il nome dentro il messaggio di registro:
                            // "Product: MSI Afterburner 4.4.3 -- Removal completed successfully."
                            var nome = NomeDalMessaggioMsi(props[0].Value?.ToString() ?? "");

                            // Skip risky/system programs
                            if (!string.IsNullOrWhiteSpace(nome) && nome.Length >= 3 && !IsRiskyProgramName(nome))
                            {
                                results.Add(new UninstalledProgram
                                {
                                    Name = nome,
                                    NormalizedName = NormalizeName(nome),
                                    UninstallDate = eventRecord.TimeCreated ?? DateTime.Now
                                });
                            }
                        }
                    }
                    catch { }
                    eventRecord.Dispose();
                }
            }
        }
        catch (Exception)
        {
            // Event log query might fail, continue without this method
        }

        // Add programs from uninstaller history (go back further)
        try
        {
            var tolti = StoricoDisinstallazioni.Recenti();
            foreach (var s in tolti)
            {
                if (string.IsNullOrWhiteSpace(s.Nome)) continue;
                // A history entry replaces any event-log entry with the same normalized name, so
                // its richer data (folder, publisher, icon) wins.
                results.RemoveAll(u => u.NormalizedName == NormalizeName(s.Nome));
                results.Add(new UninstalledProgram
                {
                    Name = s.Nome,
                    Publisher = s.Produttore,
                    NormalizedName = NormalizeName(s.Nome),
                    UninstallDate = s.Quando,
                    Cartella = s.Cartella,
                    Icona = s.Icona,
                    DalloStorico = true
                });
            }
        }
        catch { }

        // If duplicates remain, for example the same program twice in the history, only the most
        // recent uninstall is kept.
        return results.GroupBy(u => u.NormalizedName)
            .Select(g => g.OrderByDescending(u => u.UninstallDate).First())
            .ToList();
    }

    /// <summary>
    /// Dice se un programma che risulta disinstallato c'è ancora, magari in un'altra
    /// versione. Se sì, quella disinstallazione era un aggiornamento e non lascia residui.
    /// </summary>
    internal static bool AncoraInstallatoInUnAltraVersione(string nomeTolto, IEnumerable<InstalledProgram> installati)
    {
        // I numeri non contano: "MSI Afterburner 4.4.3" e "MSI Afterburner 4.5.0" sono
        // lo stesso programma.
        string SenzaCifre(string nome) => new string(AffidabilitaResidui.Normalizza(nome ?? "").Where(c => !char.IsDigit(c)).ToArray());
        // "MSI Afterburner 4.4.3" becomes "msiafterburner", as does 4.5.0, so a version upgrade
        // matches.
        var tolto = SenzaCifre(nomeTolto);
        // Returning true skips the program. With a short name, leaving possible leftovers is
        // preferred to deleting someone else's files.
        if (tolto.Length < 3) return true; // nome troppo corto per fidarsi: tieni il piú cauto

        foreach (var i in installati ?? Enumerable.Empty<InstalledProgram>())
        {
            var presente = SenzaCifre(i?.Name);
            if (presente.Length < 3) continue;
            // The prefix match works in both directions: "foo" matches an installed "foopro", and
            // "foopro" matches an installed "foo".
            if (presente.StartsWith(tolto, StringComparison.Ordinal) || tolto.StartsWith(presente, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// This applies the same letters-and-digits, lowercase rule as AffidabilitaResidui.Normalizza.
    /// Keys built here must match keys built there.
    /// </summary>
    private static string NormalizeName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        // Keep only letters and digits, convert to lowercase
        var sb = new System.Text.StringBuilder();
        foreach (char c in name.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c))
                sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Una cartella dentro un'altra cartella mostrata è la stessa storia: non fa
    /// una riga a parte. Quella del padre nomina i programmi rimasti nella riga.
    /// </summary>
    internal static List<OrphanCandidate> SenzaAnnidate(List<OrphanCandidate> tutti)
    {
        // Solo le cartelle possono coprirne un'altra: una chiave di registro
        // resta sempre una riga a parte.
        bool Cartella(OrphanCandidate c) => c.Residuo != null ? c.Residuo.ECartella : c.Type == "Folder";
        // The list of folders is taken once. Parents are looked up in it, so a folder that gets
        // absorbed can still absorb deeper ones.
        var cartelle = tutti.Where(Cartella).ToList();
        var tenuti = new List<OrphanCandidate>();
        foreach (var c in tutti)
        {
            // Adding a backslash keeps "C:\App" from covering "C:\App2". The shortest match is the
            // outermost folder, so everything collapses into the top row.
            var padre = !Cartella(c) ? null : cartelle
                .Where(p => !ReferenceEquals(p, c)
                    && c.Path.StartsWith(p.Path.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.Path.Length)
                .FirstOrDefault();
            if (padre == null) tenuti.Add(c);
            else
            {
                // Names from the absorbed row are merged into the parent without duplicates. The
                // parent object is changed in place.
                foreach (var r in (c.RelatedProgram ?? "").Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries))
                    if (!(padre.RelatedProgram ?? "").Split(new[] { ", " }, StringSplitOptions.None).Contains(r, StringComparer.OrdinalIgnoreCase))
                        padre.RelatedProgram = string.IsNullOrEmpty(padre.RelatedProgram) ? r : padre.RelatedProgram + ", " + r;
            }
        }
        return tenuti;
    }

    private static bool IsRiskyProgramName(string name)
    {
        // An empty name counts as risky, so it is never searched.
        if (string.IsNullOrEmpty(name)) return true;

        var lower = name.ToLowerInvariant();

        // Skip system programs and component software
        var riskyPatterns = new[]
        {
            "microsoft", "windows", "directx", ".net", "dotnet", "visual c++", "vcredist",
            "vc redist", "redistributable", "framework", "intel", "nvidia", "amd ", "realtek",
            "broadcom", "qualcomm", "driver", "chipset", "lan ", "wifi ", "wireless", "bluetooth",
            "audio", "graphics", "display", "video", "security update", "kb ", "update for", "hotfix",
            "service pack", "msxml", "msvcr", "msvcp", "powershell", "openssh", "git for windows",
            "visual studio", "vscode", "python", "node.js", "nodejs", "jdk", "jre", "java",
            "hyper-v", "vmware", "virtualbox", "office", "outlook", "onedrive", "skype", "teams",
            "edge ", "internet explorer", "lenovo", "dell ", "hp ", "asus ", "acer ", "antivirus",
            "defender", "firewall"
        };

        foreach (var pattern in riskyPatterns)
        {
            // A plain substring match is used, so the trailing spaces in "amd ", "hp " and others
            // keep them from matching inside longer words.
            if (lower.Contains(pattern))
                return true;
        }

        return false;
    }

    /// <summary>
    /// In portable mode the folder sits next to the logs folder, one level up from it.
    /// </summary>
    private static string RegistryBackupFolder
        => PortablePaths.IsPortable
            ? Path.Combine(PortablePaths.GetLogsFolder(), "..", "Backup_Registro")
            : PortablePaths.CartellaDaGuardare("Backup_Registro");

    /// <summary>Backup del registro. Senza argomenti: solo le impostazioni dei
    /// programmi.</summary>
    public RegistryBackupResult BackupRegistry()
        => BackupRegistry(PerimetroCopiaRegistro.ImpostazioniDeiProgrammi);

    /// <summary>I rami che entrano nel backup per il perimetro scelto: solo le
    /// impostazioni dei programmi, anche quelle dell'utente, oppure tutto.</summary>
    public static string[] RamiDelPerimetro(PerimetroCopiaRegistro perimetro)
        => perimetro switch
        {
            PerimetroCopiaRegistro.AncheLeMieImpostazioni => new[] { "HKLM\\SOFTWARE", "HKCU" },
            PerimetroCopiaRegistro.Tutto                  => new[] { "HKLM", "HKCU" },
            _                                             => new[] { "HKLM\\SOFTWARE" },
        };

    /// <summary>Il nome del file per un ramo all'istante del backup.</summary>
    public static string NomeFileDelRamo(string ramo, string timestamp)
        => "registro_backup_" + timestamp + "_" + ramo.Replace("\\", "_") + ".reg";

    /// <summary>Tempo concesso a ogni ramo: 15 minuti per la copia di tutto il
    /// registro, 2 minuti per le altre. Allo scadere il backup si interrompe.</summary>
    public static int MillisecondiMassimi(PerimetroCopiaRegistro perimetro)
        => perimetro == PerimetroCopiaRegistro.Tutto ? 15 * 60_000 : 2 * 60_000;

    public RegistryBackupResult BackupRegistry(PerimetroCopiaRegistro perimetro)
    {
        var result = new RegistryBackupResult { Perimetro = perimetro };
        try
        {
            var backupFolder = RegistryBackupFolder;
            Directory.CreateDirectory(backupFolder);

            // One timestamp is shared by every root, so the files of one backup can be grouped by
            // name.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

            // Un ramo alla volta, con un tempo massimo per ciascuno: se uno
            // non riesce il backup smette e segnala l'errore.
            foreach (var ramo in RamiDelPerimetro(perimetro))
            {
                var backupFile = Path.Combine(backupFolder, NomeFileDelRamo(ramo, timestamp));
                // Each root gets its own time limit. With Tutto, two roots can take up to 30
                // minutes in total.
                var res = ProcessRunner.Run("reg.exe", new[] { "export", ramo, backupFile, "/y" },
                    MillisecondiMassimi(perimetro));

                if (res.StartFailed)
                {
                    result.ErrorMessage = Loc.T("Impossibile avviare reg.exe", "Unable to start reg.exe");
                    Log.Warn("strumenti", "backup registro: " + ProcessRunner.Describe(res));
                    // Every early return leaves Success false, even if files from earlier roots
                    // were already written and listed in Files.
                    return result;
                }
                if (res.TimedOut)
                {
                    result.ErrorMessage = Loc.T("Il backup del registro ha superato il tempo massimo ed è stato interrotto.", "The registry backup exceeded the time limit and was stopped.");
                    Log.Warn("strumenti", "backup registro: tempo massimo superato (" + ramo + ").");
                    return result;
                }

                if (res.ExitCode == 0 && File.Exists(backupFile))
                {
                    result.Files.Add(backupFile);
                    // BackupPath keeps the first file written; the full set is in Files.
                    if (result.BackupPath.Length == 0) result.BackupPath = backupFile; // per compatibilità
                    result.SizeBytes += new FileInfo(backupFile).Length;
                    Log.Info("strumenti", "backup registro (" + ramo + ") creato in " + backupFile);
                }
                else
                {
                    result.ErrorMessage = string.IsNullOrWhiteSpace(res.StdErr)
                        ? Loc.T("Backup non riuscito (codice ", "Backup failed (code ") + res.ExitCode + ")"
                        : res.StdErr.Trim();
                    Log.Warn("strumenti", "backup registro (" + ramo + ") non riuscito: " + ProcessRunner.Describe(res));
                    return result;
                }
            }

            // Success requires at least one file. Reaching this point means every root was
            // exported.
            result.Success = result.Files.Count > 0;
        }
        catch (Exception ex)
        {
            result.ErrorMessage = ex.Message;
            Log.Warn("strumenti", "backup registro non riuscito: " + ex.Message);
        }

        return result;
    }

    /// <summary>Apre Esplora risorse sulla cartella dei backup del registro.</summary>
    public void OpenBackupFolder()
        => Apri.CartellaEDillo(RegistryBackupFolder, true);
}
