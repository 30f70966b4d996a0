using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO;
using System.ServiceProcess;
using BraleTra.Helpers;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services
{
    // Printer, network, audio and Windows Update services
    // ServiceController.Start()/Stop() are synchronous and can block
    // for seconds or tens of seconds.
    // SECTION: Servizi - Printer and network diagnostics
    // SECTION: Servizi - Audio service
    // SECTION: Servizi - Windows Update
    public sealed class DiagnosticService
    {
        private readonly CuraServizi _cureDate;
        private CuraServizi _cure;

        public DiagnosticService() : this(null) { }

        // The cure handed in by the caller. Built on first use if nobody handed one in.
        public DiagnosticService(CuraServizi cure)
        {
            _cureDate = cure;
        }

        /// <summary>
        /// The cure is built on first use, so constructing this service never touches the Windows
        /// services. A cure handed to the constructor is kept and used as is. Otherwise the default
        /// one is built once and reused by every later action.
        /// </summary>
        private CuraServizi Cure => _cure
            ?? (_cure = _cureDate ?? new CuraServizi(new ServiziDiWindowsVeri()));

        // The outcome of the last print queue or audio service action
        public string UltimoEsitoServizio { get; private set; } = "";

        // Where Windows keeps the jobs waiting to print
        internal string CartellaSpool { get; set; } = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.System),
            "spool", "PRINTERS");

        // The outcome of the last Windows Update reset, shown on the screen that called it
        public string UltimoEsitoResetWindowsUpdate { get; private set; } = "";

        // ── Printers ──────────────────────────────────────────────

        public List<PrinterInfo> GetPrinters()
        {
            var result = new List<PrinterInfo>();
            try
            {
                // Network printers on a TCP/IP port: index their host addresses by port name
                var ttpPorts = LeggiPorteDiRete();

                using var sw = new ManagementObjectSearcher(
                    "SELECT Name, PrinterStatus, Default, WorkOffline, PortName FROM Win32_Printer");
                foreach (ManagementObject obj in sw.Get())
                {
                    // Each printer is read in its own try, so one printer with an unexpected
                    // property value is skipped instead of emptying the whole list.
                    try
                    {
                        var p = new PrinterInfo
                        {
                            Name = obj["Name"]?.ToString() ?? "?",
                            IsDefault = (bool)(obj["Default"] ?? false),
                            IsOffline = (bool)(obj["WorkOffline"] ?? false),
                            CodiceStato = obj["PrinterStatus"] == null ? 0
                                : Convert.ToInt32(obj["PrinterStatus"]),
                            Status = ParsePrinterStatus(obj["PrinterStatus"]),
                            PortName = obj["PortName"]?.ToString() ?? ""
                        };

                        // Printer with TCP/IP port
                        if (ttpPorts.TryGetValue(p.PortName, out var host)) p.IpAddress = host;
                        else if (System.Net.IPAddress.TryParse(
                            p.PortName.Split('_')[0], out var ip)) p.IpAddress = ip.ToString();

                        p.JobsInQueue = CountPrintJobs(p.Name);
                        result.Add(p);
                    }
                    catch { }
                }
                // OrderByDescending on a bool puts true first, so the default printer heads the
                // list and the rest follow by name.
                result = result.OrderByDescending(p => p.IsDefault).ThenBy(p => p.Name,
                    StringComparer.CurrentCultureIgnoreCase).ToList();
            }
            catch (Exception ex) { Log.Warn("diag", "Lettura stampanti non riuscita: " + ex.Message); }
            return result;
        }

        // All the TCP/IP printer ports and their host addresses.
        // The host address lives in Win32_TCPIPPrinterPort, keyed by the port name.
        private static Dictionary<string, string> LeggiPorteDiRete()
        {
            var porte = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var s = new ManagementObjectSearcher(
                    "SELECT Name, HostAddress FROM Win32_TCPIPPrinterPort");
                foreach (ManagementObject o in s.Get())
                {
                    var nome = o["Name"]?.ToString() ?? "";
                    var host = o["HostAddress"]?.ToString() ?? "";
                    // Ports with no name or no host are left out. Names compare without case, and
                    // a repeated name keeps the last host read.
                    if (nome.Length > 0 && host.Length > 0) porte[nome] = host;
                }
            }
            catch { }
            return porte;
        }

        private static string ParsePrinterStatus(object? statusObj)
        {
            if (statusObj == null) return Loc.T("Stato sconosciuto", "Unknown state");
            var code = Convert.ToInt32(statusObj);
            return code switch
            {
                1 => Loc.T("Altro stato", "Other state"),
                2 => Loc.T("Stato sconosciuto", "Unknown state"),
                3 => Loc.T("Pronta", "Ready"),
                4 => Loc.T("In stampa", "Printing"),
                5 => Loc.T("In riscaldamento", "Warming up"),
                6 => Loc.T("Stampa interrotta", "Printing stopped"),
                7 => Loc.T("Non collegata", "Offline"),
                _ => Loc.T("Stato {0}", "State {0}", code)
            };
        }

        private static int CountPrintJobs(string printerName)
        {
            try
            {
                // Backslashes and single quotes are escaped so the printer name stays inside the
                // WQL string literal. For example, \\srv\HP becomes \\\\srv\\HP. The trailing %
                // makes this a prefix match on the job name, which starts with the printer name.
                var erroriSafe = printerName.Replace("\\", "\\\\").Replace("'", "\\'");
                using var s = new ManagementObjectSearcher(
                    $"SELECT * FROM Win32_PrintJob WHERE Name LIKE '{erroriSafe}%'");
                return s.Get().Count;
            }
            catch { return 0; }
        }

        // Stop the print spooler, empty its queue, start it again.
        public bool ClearPrintQueue()
        {
            // CancellaILavoriInCoda is run by the cure between stopping the spooler and starting
            // it again, while no job file is held open.
            var esito = Cure.FermaLavoraRiavvia("Spooler", CancellaILavoriInCoda);
            UltimoEsitoServizio = esito.Testo;
            if (!esito.Riuscita) Log.Warn("diag", "Coda di stampa: " + esito.Testo);
            return esito.Riuscita;
        }

        // The cancel-everything path, run while the spooler is stopped.
        // Reports whether every job file was removed.
        private bool CancellaILavoriInCoda()
        {
            var tutti = true;
            try
            {
                var cartella = CartellaSpool;
                // A missing spool folder means there are no jobs, and counts as success.
                if (!Directory.Exists(cartella)) return true;
                foreach (var file in Directory.GetFiles(cartella))
                {
                    // A file that cannot be deleted does not stop the loop. The remaining files
                    // are still tried, and the result becomes false.
                    try { File.Delete(file); }
                    catch (Exception ex)
                    {
                        tutti = false;
                        Log.Warn("diag", "Coda di stampa: non riesco a cancellare " + file + ": " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("diag", "Svuotamento coda di stampa non riuscito: " + ex.Message);
                // Failing to list the folder at all counts as failure, even if nothing was
                // deleted.
                return false;
            }
            return tutti;
        }

        public string OpenPrinterPanel()
            => Helpers.Apri.SchermataDiWindows("ms-settings:printers");

        // ── Network ──────────────────────────────────────────────

        public List<NetworkInfo> GetNetworkAdapters()
        {
            var result = new List<NetworkInfo>();
            try
            {
                // Physical adapters the user has switched off are not in
                // NetworkInterface at all, so index them by name and add the
                // ones that are off.
                var schede = SchedeAbilitate();

                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                    var ip = "";
                    try
                    {
                        var addr = nic.GetIPProperties().UnicastAddresses
                            .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                        if (addr != null) ip = addr.Address.ToString();
                    }
                    catch { }

                    var attiva = nic.OperationalStatus == OperationalStatus.Up;
                    // null means the card is not in the WMI list of physical adapters, so its
                    // enabled state is unknown.
                    bool? abilitata = schede.TryGetValue(nic.Name, out var a) ? a : null;

                    // "Connected" is a reachability claim, not the state column:
                    // a card on a leftover reserved address must not read as Connected.
                    result.Add(new NetworkInfo
                    {
                        Name = nic.Name,
                        Status = nic.OperationalStatus.ToString(),
                        IpAddress = NetworkInfo.TestoIndirizzo(attiva, abilitata, ip),
                        IsConnected = attiva && !string.IsNullOrEmpty(ip)
                            && !NetworkInfo.EIndirizzoDiRiserva(ip)
                    });
                }

                // Only cards that are switched off and absent from NetworkInterface are added
                // here. An enabled card missing from that list is not added.
                foreach (var kv in schede)
                    if (!kv.Value && !result.Any(x => x.Name.Equals(kv.Key, StringComparison.OrdinalIgnoreCase)))
                        result.Add(new NetworkInfo
                        {
                            Name = kv.Key, Status = "Down",
                            IpAddress = NetworkInfo.TestoIndirizzo(false, false, ""), IsConnected = false
                        });
            }
            catch (Exception ex) { Log.Warn("diag", "Lettura schede di rete non riuscita: " + ex.Message); }
            return result;
        }

        // Physical adapters and whether they are enabled, by connection name.
        // The runtime's NetworkInterface list leaves out a card the user has
        // switched off, so it is read from WMI to be reported.
        private static Dictionary<string, bool> SchedeAbilitate()
        {
            var schede = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // NetEnabled and ConfigManagerErrorCode are direct properties of
                // Win32_NetworkAdapter.
                using var s = new ManagementObjectSearcher(
                    "SELECT NetConnectionID, NetEnabled, ConfigManagerErrorCode "
                    + "FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE");
                foreach (ManagementObject o in s.Get())
                {
                    var nome = o["NetConnectionID"]?.ToString() ?? "";
                    // Adapters with no connection name cannot be matched to a NetworkInterface by
                    // name, so they are skipped.
                    if (nome.Length == 0) continue;
                    // A card counts as enabled unless SchedaDisattivata says otherwise from its
                    // error code and NetEnabled value.
                    schede[nome] = !MondoReteVero.SchedaDisattivata(o["ConfigManagerErrorCode"], o["NetEnabled"]);
                }
            }
            catch (Exception ex) { Log.Warn("diag", "schede abilitate: " + ex.Message); }
            return schede;
        }

        public bool ResetNetwork()
        {
            try
            {
                // The DNS cache is flushed first, then the lease is released before it is renewed.
                // The timeouts are in milliseconds, with the longest given to /renew. The method
                // returns true whenever no call throws.
                ProcessRunner.Run("ipconfig.exe", new[] { "/flushdns" }, 3000);
                ProcessRunner.Run("ipconfig.exe", new[] { "/release" }, 5000);
                ProcessRunner.Run("ipconfig.exe", new[] { "/renew" }, 10000);
                return true;
            }
            catch (Exception ex) { Log.Error("diag", "Reset rete non riuscito: " + ex.Message); return false; }
        }

        public string OpenNetworkSettings()
            => Helpers.Apri.SchermataDiWindows("ms-settings:network");

        // ── Audio ─────────────────────────────────────────────────

        public AudioInfo GetAudioStatus()
        {
            var info = new AudioInfo();

            // The service state is read outside the device query, so a failing WMI read still
            // reports it.
            info.ServiceRunning = IsServiceRunning("Audiosrv");

            try
            {
                using var s = new ManagementObjectSearcher(
                    "SELECT Name, Status FROM Win32_SoundDevice WHERE Status = 'OK'");
                foreach (ManagementObject o in s.Get())
                {
                    // Only the first device with status OK is reported, and the loop stops there.
                    info.DefaultDevice = o["Name"]?.ToString() ?? "";
                    info.HasAudioDevice = true;
                    break;
                }
            }
            catch (Exception ex) { Log.Warn("diag", "Lettura dispositivo audio non riuscita: " + ex.Message); }

            // The placeholder text is set only when no OK device was found, including when the
            // query failed.
            if (!info.HasAudioDevice) info.DefaultDevice = Loc.T("Nessun dispositivo audio attivo", "No active audio device");

            return info;
        }

        public bool RestartAudioService()
        {
            // Called without a callback: the cure only stops and starts Audiosrv again.
            var esito = Cure.FermaLavoraRiavvia("Audiosrv");
            UltimoEsitoServizio = esito.Testo;
            return esito.Riuscita;
        }

        public string OpenSoundSettings()
            => Helpers.Apri.SchermataDiWindows("ms-settings:sound");

        // ── Windows Update ────────────────────────────────────────

        public WindowsUpdateInfo GetWindowsUpdateStatus()
        {
            var info = new WindowsUpdateInfo
            {
                ServiceRunning = IsServiceRunning("wuauserv"),
                BitsServiceRunning = IsServiceRunning("bits"),
                // Start = 4 is Disabled
                ServizioDisattivato = ServizioDisattivato("wuauserv"),
                BitsDisattivato = ServizioDisattivato("bits")
            };
            info.ServiceStatus = info.ServiceRunning ? Loc.T("In esecuzione", "Running") : Loc.T("Fermo", "Stopped");
            return info;
        }

        // Start = 4 means the service is Disabled
        // and will never be started by Windows again.
        private static bool ServizioDisattivato(string nome)
        {
            try
            {
                using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\" + nome);
                // Only an integer Start value of 4 counts as disabled. A missing key, a missing
                // value or a value of another type reads as not disabled.
                return k?.GetValue("Start") is int start && start == 4; // 4 = Disabled
            }
            catch { return false; }
        }

        public bool ResetWindowsUpdate()
        {
            // The previous outcome is cleared first, so it cannot be shown for this run.
            UltimoEsitoResetWindowsUpdate = "";
            var winDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
            var sd = Path.Combine(winDir, "SoftwareDistribution");
            var sdOld = Path.Combine(winDir, "SoftwareDistribution.old");
            var cr = Path.Combine(winDir, "System32", "catroot2");
            var crOld = Path.Combine(winDir, "System32", "catroot2.old");
            var servizi = new[] { "wuauserv", "bits", "cryptsvc" };
            // The running dependents are read before anything is stopped. Once their parent
            // services stop, they are no longer running and could not be told apart from services
            // that were already off.
            var daARestituire = DipendentiInEsecuzioneDi(servizi);
            var cartelleFatte = RinominaLeCartelleDiWindowsUpdate(
                servizi, sd, sdOld, cr, crOld,
                out var rollbackFallito);

            // Every service is started again, whether or not the reset went
            // through, then the dependents that were running before it.
            var nonRipartiti = new List<string>();
            // Services start in the reverse order of the stops, cryptsvc first, then bits, then
            // wuauserv. This runs even when the folder step failed or stopped early, so a partial
            // stop never leaves them off.
            foreach (var svc in new[] { "cryptsvc", "bits", "wuauserv" })
                if (!StartService(svc)) nonRipartiti.Add(svc);
            foreach (var dip in daARestituire)
                if (!StartService(dip)) nonRipartiti.Add(dip);

            // The result is reported on the screen that called this, not only
            // into the event log.
            UltimoEsitoResetWindowsUpdate = RaccontaResetWindowsUpdate(
                cartelleFatte, nonRipartiti, rollbackFallito);

            // Success needs both parts: the folders set aside and every service, dependents
            // included, running again. Either failure alone returns false.
            var riuscita = cartelleFatte && nonRipartiti.Count == 0;
            if (!riuscita) Log.Warn("diag", "Reset WU: " + UltimoEsitoResetWindowsUpdate);
            return riuscita;
        }

        // The two moves that make up the reset, kept together so a failure in
        // the second one undoes the first. rollbackFallito names the folder
        // that could not be put back, or is empty.
        private static bool RinominaLeCartelleDiWindowsUpdate(string[] servizi,
            string sd, string sdOld, string cr, string crOld, out string rollbackFallito)
        {
            // The out value is set first, so every return path, including the early ones, leaves
            // it empty unless a rollback fails.
            rollbackFallito = "";
            var sdSpostata = false;
            try
            {
                foreach (var svc in servizi)
                    if (!StopService(svc))
                    {
                        // Renaming SoftwareDistribution while Windows Update is
                        // still writing into it is what the stops are there to prevent.
                        Log.Warn("diag", "Reset WU annullato: il servizio '" + svc + "' non si e' fermato.");
                        // Returning here leaves both folders untouched. Services already stopped
                        // are started again by the caller.
                        return false;
                    }

                // A leftover SoftwareDistribution.old from an earlier reset is deleted first,
                // because Directory.Move fails when the destination already exists.
                if (Directory.Exists(sdOld)) Directory.Delete(sdOld, true);
                // sdSpostata is set only after the move succeeds, so a rollback never moves back a
                // folder this run did not move. If SoftwareDistribution does not exist, nothing is
                // moved and the step still counts as done.
                if (Directory.Exists(sd)) { Directory.Move(sd, sdOld); sdSpostata = true; }

                // If catroot2 cannot be renamed, SoftwareDistribution is put
                // back so it is not left renamed while the reset reports failure.
                try
                {
                    if (Directory.Exists(crOld)) Directory.Delete(crOld, true);
                    if (Directory.Exists(cr)) Directory.Move(cr, crOld);
                }
                catch (Exception crEx)
                {
                    Log.Error("diag", "Reset WU: catroot2 non rinominata, annullo il passo precedente: " + crEx.Message);
                    // Only SoftwareDistribution needs putting back, because catroot2 is either
                    // unmoved or the move threw before completing.
                    rollbackFallito = RimettiSoftwareDistribution(sdSpostata, sd, sdOld);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error("diag", "Reset Windows Update non riuscito: " + ex.Message);
                // The outer catch covers failures in the stop loop, the delete and the first move.
                // sdSpostata tells the rollback whether there is anything to undo.
                rollbackFallito = RimettiSoftwareDistribution(sdSpostata, sd, sdOld);
                return false;
            }
        }

        // Puts SoftwareDistribution back where Windows Update expects it, after a
        // failed reset. Returns the folder name if it is not back, else empty.
        private static string RimettiSoftwareDistribution(bool sdSpostata, string sd, string sdOld)
        {
            // Nothing is put back when this run did not move the folder, when the .old copy is
            // gone, or when a new SoftwareDistribution already exists. In that last case the move
            // back would fail on the existing destination.
            if (!sdSpostata || !Directory.Exists(sdOld) || Directory.Exists(sd)) return "";
            try { Directory.Move(sdOld, sd); }
            catch (Exception ex)
            {
                Log.Error("diag", "Reset WU: SoftwareDistribution non e' tornata al suo posto: " + ex.Message);
            }
            // The result comes from checking the disk after the attempt, not from whether the move
            // threw. Empty means the folder is in place.
            return Directory.Exists(sd) ? "" : "SoftwareDistribution";
        }

        // The services that depend on the ones the reset stops and are running
        // now, so they can be brought back after it.
        private static List<string> DipendentiInEsecuzioneDi(string[] servizi)
        {
            // This is a breadth-first walk over dependents, so dependents of dependents are found
            // too. The services being reset are left out of the result, because they are started
            // separately.
            var deFermare = new HashSet<string>(servizi, StringComparer.OrdinalIgnoreCase);
            // ritrovati keeps a service reached through two parents from being listed or visited
            // twice. It also ends the walk on a cycle.
            var ritrovati = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var esecuzione = new List<string>();
            var daVisitare = new Queue<string>(servizi);
            try
            {
                while (daVisitare.Count > 0)
                {
                    using var svc = new ServiceController(daVisitare.Dequeue());
                    foreach (var dip in svc.DependentServices)
                    {
                        // Each ServiceController returned by DependentServices is disposed after
                        // use, including the ones skipped by the continue.
                        using var dipendente = dip;
                        if (deFermare.Contains(dipendente.ServiceName)
                            || !ritrovati.Add(dipendente.ServiceName)) continue;
                        if (dipendente.Status == ServiceControllerStatus.Running)
                            esecuzione.Add(dipendente.ServiceName);
                        // Stopped dependents are still walked, because a service further down may
                        // be running.
                        daVisitare.Enqueue(dipendente.ServiceName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("diag", "Reset WU: dipendenti non letti: " + ex.Message);
            }
            // If reading fails partway, the services found so far are returned and only those are
            // restarted.
            return esecuzione;
        }

        // What the reset achieved, in one line: the folders, then the services.
        internal static string RaccontaResetWindowsUpdate(bool cartelleFatte,
            List<string> nonRipartiti, string rollbackFallito)
        {
            var parti = new List<string>
            {
                cartelleFatte
                    ? Loc.T("Le cartelle degli aggiornamenti sono state messe da parte.", "The update folders were set aside.")
                    : (rollbackFallito.Length > 0
                        ? Loc.T("Le cartelle non sono state messe da parte, e la cartella {0} è rimasta con il nome {0}.old: va rinominata a mano togliendo “.old”.",
                                "The folders were not set aside, and the {0} folder was left named {0}.old: rename it by hand, removing “.old”.",
                                rollbackFallito)
                        : Loc.T("Le cartelle sono state lasciate com'erano.", "The folders were left as they were."))
            };
            // A null list is treated like an empty one, as all services started.
            parti.Add(nonRipartiti == null || nonRipartiti.Count == 0
                ? Loc.T("Tutti i servizi sono ripartiti (verificato).", "All services are running again (checked).")
                : nonRipartiti.Count == 1
                    ? Loc.T("Non è ripartito: {0}. Va avviato a mano o riparte al prossimo riavvio del computer.",
                            "Did not start again: {0}. It must be started by hand or starts again at the next restart of the computer.",
                            nonRipartiti[0])
                    : Loc.T("Non sono ripartiti: {0}. Vanno avviati a mano o ripartono al prossimo riavvio del computer.",
                            "Did not start again: {0}. They must be started by hand or start again at the next restart of the computer.",
                            string.Join(", ", nonRipartiti)));
            return string.Join(" ", parti);
        }

        public string OpenWindowsUpdateSettings()
            => Helpers.Apri.SchermataDiWindows("ms-settings:windowsupdate");

        // Whether a service is running, read through ServiceController
        private static bool IsServiceRunning(string nome)
        {
            try
            {
                using var sc = new ServiceController(nome);
                // An unknown service name makes Status throw, which reads as not running.
                return sc.Status == ServiceControllerStatus.Running;
            }
            catch { return false; }
        }

        // Synchronous: blocks for up to timeoutSec
        private static bool StopService(string nome, int timeoutSec = 15)
        {
            try
            {
                using var sc = new ServiceController(nome);
                // A service that is already stopped counts as stopped without sending Stop.
                if (sc.Status == ServiceControllerStatus.Stopped) return true;
                // Stop is not sent again while a stop is already pending. Waiting on the pending
                // stop is enough.
                if (sc.Status != ServiceControllerStatus.StopPending) sc.Stop();
                // WaitForStatus throws System.ServiceProcess.TimeoutException when the time runs
                // out. The catch turns that into false, after up to 15 seconds by default.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(timeoutSec));
                return sc.Status == ServiceControllerStatus.Stopped;
            }
            catch (Exception ex)
            {
                Log.Warn("diag", "Arresto servizio '" + nome + "' non riuscito: " + ex.Message);
                return false;
            }
        }

        // Synchronous: blocks for up to timeoutSec
        private static bool StartService(string nome, int timeoutSec = 15)
        {
            try
            {
                using var sc = new ServiceController(nome);
                // A service that is already running counts as started without sending Start.
                if (sc.Status == ServiceControllerStatus.Running) return true;
                // Start is not sent again while a start is already pending. The wait covers a
                // start issued elsewhere.
                if (sc.Status != ServiceControllerStatus.StartPending) sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(timeoutSec));
                // The status is read again after the wait rather than assumed from a wait that did
                // not throw.
                return sc.Status == ServiceControllerStatus.Running;
            }
            catch (Exception ex)
            {
                Log.Warn("diag", "Avvio servizio '" + nome + "' non riuscito: " + ex.Message);
                return false;
            }
        }
    }
}
