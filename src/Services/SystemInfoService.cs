/*
 * Gathers a snapshot of the local Windows machine (boot time, antivirus, BitLocker, critical
 * services, printers, USB devices, GPU, RAM, network, TPM and Secure Boot) through WMI queries,
 * .NET network and process APIs, the registry and one user32 call. Each public method builds a
 * fresh result object and returns it, and each probe is wrapped in its own try/catch, so a failed
 * query leaves that field at its class default ("-", -1, false or null) instead of aborting the
 * whole read. The class holds no shared state. Inside GetSystemInfo, the printer count must be
 * read before the critical-service check, and the SecurityCenter2 result must be read before the
 * Defender fallback. The internal static helpers (AntivirusDa, FirmeVecchieDa,
 * DefenderInSecondoPiano, FirewallDa, ENome) are pure functions of their inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Win32;
using BraleTra.Helpers;

#pragma warning disable CA1416
namespace BraleTra.Services
{
    /// <summary>Legge lo "stato computer" (riavvio, antivirus, BitLocker, servizi, stampanti, monitor).
    ///          Ogni sottoquery è in try/catch: se WMI non risponde il campo resta al valore predefinito,
    ///          senza mai mostrare dati inventati.</summary>
    public sealed class SystemInfoService
    {
        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);

        /// <summary>Lo stato della batteria: presente, percentuale e se sta caricando.
        /// Senza batteria (desktop) restituisce <c>HasBattery=false</c>.</summary>
        public BatteryInfo GetBatteryInfo()
        {
            // Starts with HasBattery=false, PercentRemaining=0 and Status="-", which is exactly
            // what a desktop without a Win32_Battery row gets back.
            var info = new BatteryInfo();
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT EstimatedChargeRemaining, BatteryStatus FROM Win32_Battery");
                // Only the first battery row is used, because the loop breaks after it; a second
                // battery is ignored.
                foreach (ManagementObject obj in searcher.Get())
                {
                    info.HasBattery = true;
                    // The value is assigned only when WMI returns it as a ushort, so a missing or
                    // differently typed value leaves the percentage at 0.
                    if (obj["EstimatedChargeRemaining"] is ushort perc) info.PercentRemaining = perc;
                    if (obj["BatteryStatus"] is ushort status)
                    {
                        // 2 = alimentazione di rete; 6, 7, 8, 9 = in carica. Gli altri = a batteria.
                        info.IsCharging = status is 2 or 6 or 7 or 8 or 9;
                        // Codes outside 1–5 map to "-" even when IsCharging is true; for example
                        // status 6 gives IsCharging=true and Status="-".
                        info.Status = status switch
                        {
                            1 => Loc.T("In scarica", "Discharging"),
                            2 => Loc.T("In carica (rete elettrica)", "Charging (plugged in)"),
                            3 => Loc.T("Carica completa", "Fully charged"),
                            4 => Loc.T("Bassa", "Low"),
                            5 => Loc.T("Critica", "Critical"),
                            _ => "-"
                        };
                    }
                    break;
                }
            }
            catch { }
            return info;
        }

        public SystemInfo GetSystemInfo()
        {
            // The defaults of SystemInfo remain for every probe below that throws, so a partial
            // result is normal.
            var info = new SystemInfo();
            info.PendingUpdates = MisureDelGiorno.Aggiornamenti; // -1 se non è stata ricavata

            info.WindowsVersion = VersioneWindows.NomeConVersione;
            info.WindowsBuild = VersioneWindows.BuildTesto;

            // Ultimo riavvio: WMI può sbagliare formato sotto carico, quindi in try.
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem");
                // LastBootUpTime is a DMTF datetime string, and ManagementDateTimeConverter turns
                // it into a local DateTime; only the first OS row is read.
                foreach (ManagementObject obj in searcher.Get())
                {
                    var boot = obj["LastBootUpTime"]?.ToString();
                    if (!string.IsNullOrEmpty(boot))
                        info.LastBoot = ManagementDateTimeConverter.ToDateTime(boot);
                    break;
                }
            }
            catch { }

            // Stays null when the SecurityCenter2 query throws, which the helpers below read as
            // "unknown". An empty list instead means the query ran but no product was registered.
            List<(string Name, uint STate)>? avDa = null;
            try
            {
                using var searcher = new ManagementObjectSearcher(@"\\.\root\SecurityCenter2", "SELECT * FROM AntiVirusProduct");
                var lista = new List<(string, uint)>();
                foreach (ManagementObject obj in searcher.Get())
                    lista.Add((obj["displayName"]?.ToString() ?? "", Convert.ToUInt32(obj["productState"] ?? 0)));
                avDa = lista; // solo se la query è andata a buon fine
            }
            catch { }

            var (avStato, avNome) = AntivirusDa(avDa); // null = non è stato possibile leggerlo (niente falso rosso)
            info.AntivirusFirmeVecchie = FirmeVecchieDa(avDa); // true = database firme fuori aggiornamento

            // Se l'antivirus risulta non attivo ma Microsoft Defender è in modalità passiva/EDR Block,
            // è un altro prodotto di sicurezza a proteggere il PC.
            if (avStato == false)
            {
                // This runs only when the status is definitely false, not when it is null. A
                // product that was found but not flagged active can be upgraded here if Defender
                // reports a background mode.
                try
                {
                    using var searcher = new ManagementObjectSearcher(@"\\.\root\Microsoft\Windows\Defender", "SELECT AMRunningMode FROM MSFT_MpComputerStatus");
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        using (obj)
                        {
                            // Every returned status object is checked, and any one in passive or
                            // EDR Block mode switches the result to active with a generic name.
                            if (DefenderInSecondoPiano(Convert.ToString(obj["AMRunningMode"])))
                            {
                                avStato = true;
                                avNome = Loc.T("un altro prodotto di sicurezza (Microsoft Defender è in secondo piano)",
                                               "another security product (Microsoft Defender is in the background)");
                            }
                        }
                    }
                }
                catch { }
            }

            info.AntivirusStato = avStato;
            info.AntivirusActive = avStato == true; // solo se l'AV è stato verificato
            info.AntivirusName = avNome;

            // BitLocker settings
            try
            {
                // ProtectionStatus: 0=Off, 1=On, 2=Unknown
                using var searcher = new ManagementObjectSearcher(@"\\.\root\cimv2\Security\MicrosoftVolumeEncryption", "SELECT * FROM Win32_EncryptableVolume WHERE DriveLetter='C:'");
                // Only the first C: volume row is read. If no row comes back or the namespace is
                // not accessible, BitLockerActive stays false and BitLockerStatus stays "-".
                foreach (ManagementObject obj in searcher.Get())
                {
                    // A null ProtectionStatus is treated as 0, so it shows as Off rather than
                    // Unknown.
                    var prot = Convert.ToUInt32(obj["ProtectionStatus"] ?? 0);
                    info.BitLockerActive = prot == 1;
                    info.BitLockerStatus = prot switch
                    {
                        0 => Loc.T("Spento", "Off"),
                        1 => Loc.T("Attivo (C:)", "On (C:)"),
                        2 => Loc.T("Sconosciuto", "Unknown"),
                        _ => Loc.T("Sconosciuto", "Unknown")
                    };
                    break;
                }
            }
            catch { }

            // Total running services
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Service WHERE State='Running'");
                // Count runs the query and counts the running services; an exception leaves
                // ActiveServices at 0.
                info.ActiveServices = searcher.Get().Count;
            }
            catch { }

            // Installed printers (per la lista stringente di servizi critici)
            try
            {
                // This has to be set before the critical-service block, because that block decides
                // from this count whether printer-only services can count as a problem.
                using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Printer");
                info.InstalledPrinters = searcher.Get().Count;
            }
            catch { }

            // Servizi critici fermi/disabilitati. Lista stringente (ServiziCheDevonoGirare): avvio
            // automatico + fermo = problema (Spooler solo se c'è una stampante); avvio Disabilitato = da ripristinare.
            try
            {
                var fermi = new List<string>();          // fermi ma con avvio automatico (normale, da riavviare)
                var disabilitati = new List<string>();   // avvio Disabilitato (da ripristinare)
                // If the printer query failed, the count is 0, so entries marked
                // SoloConUnaStampante are skipped as if no printer existed.
                bool haStampante = info.InstalledPrinters > 0;
                foreach (var svc in ServiziCheDevonoGirare.Elenco)
                {
                    if (svc.SoloConUnaStampante && !haStampante) continue; // nessuna stampante → non può essere un problema
                    // Doubles backslashes and backslash-escapes single quotes so the service key
                    // can sit inside the quoted WQL string literal without breaking the query.
                    string chiaveWql = svc.Chiave.Replace("\\", "\\\\").Replace("'", "\\'");
                    // One WMI query is issued per listed service; a key that matches no service
                    // yields no rows and is silently not reported.
                    using var searcher = new ManagementObjectSearcher($"SELECT Name, State, StartMode FROM Win32_Service WHERE Name='{chiaveWql}'");
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        var state = obj["State"]?.ToString() ?? "";
                        var start = obj["StartMode"]?.ToString() ?? "";
                        // A Disabled start mode wins over the running state. A service that is
                        // stopped with a Manual start mode lands in neither list.
                        if (string.Equals(start, "Disabled", StringComparison.OrdinalIgnoreCase))
                            disabilitati.Add(svc.Chiave);
                        else if (string.Equals(state, "Stopped", StringComparison.OrdinalIgnoreCase)
                                 && string.Equals(start, "Auto", StringComparison.OrdinalIgnoreCase))
                            fermi.Add(svc.Chiave);
                    }
                }
                // The stopped count is taken from the names that NomiLeggibili returns for the
                // stopped keys, not from the raw key list. Any exception in this block leaves all
                // four lists empty.
                info.StoppedCriticalServiceNames = ServiziCheDevonoGirare.NomiLeggibili(fermi);
                info.StoppedCriticalServices = info.StoppedCriticalServiceNames.Count; // fermi + avvio auto
                info.StoppedCriticalServiceKeys = fermi;
                info.DisabledCriticalServiceKeys = disabilitati;
            }
            catch { }

            // Monitor
            info.Monitors = GetMonitorCount();

            // Audio device
            try
            {
                // Only the first sound device is reported; a null Name becomes "-".
                using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_SoundDevice");
                foreach (ManagementObject obj in searcher.Get())
                {
                    info.AudioDevice = obj["Name"]?.ToString() ?? "-";
                    break;
                }
            }
            catch { }



            return info;
        }

        /// <summary>
        /// Never returns less than 1. A zero or negative metric, or a failure in the native call,
        /// yields 1 so callers always see at least one display.
        /// </summary>
        private static int GetMonitorCount()
        {
            try
            {
                // SM_CMONITORS = 80
                int count = GetSystemMetrics(80);
                return count > 0 ? count : 1;
            }
            catch { return 1; }
        }

        /// <summary>Stampanti installate. Esclude virtuali (PDF, Fax, XPS, OneNote).</summary>
        public List<PrinterDevice> GetPrinters()
        {
            // An empty list is returned when the query fails, so "no printers" and "could not
            // read" look the same to the caller.
            var lista = new List<PrinterDevice>();
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name, PortName, Default, PrinterStatus, Network, ShareName FROM Win32_Printer");
                // The result collection and each printer object are disposed through using, which
                // releases the WMI objects as the loop goes.
                using var results = searcher.Get();
                foreach (ManagementObject obj in results)
                {
                    using (obj)
                    {
                        var name = obj["Name"]?.ToString() ?? "";
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        // Salta stampanti virtuali più comuni
                        if (IsVirtualPrinter(name)) continue;

                        var port = obj["PortName"]?.ToString() ?? "";
                        bool isNetwork = false;
                        // The casts sit in their own try blocks so that a non-bool value only
                        // loses that flag (kept false) instead of skipping the printer.
                        try { isNetwork = (bool)(obj["Network"] ?? false); } catch { }
                        bool isDefault = false;
                        try { isDefault = (bool)(obj["Default"] ?? false); } catch { }

                        string conn, icon;
                        // The checks run in order and the first match wins. USB/DOT4 ports come
                        // before network, so a port named "COM3" on a printer whose Network flag
                        // is true is labelled Network, not Local port.
                        if (port.StartsWith("USB", StringComparison.OrdinalIgnoreCase) || port.StartsWith("DOT4", StringComparison.OrdinalIgnoreCase))
                        { conn = "USB"; icon = "UsbPlug24"; }
                        else if (port.StartsWith("WSD", StringComparison.OrdinalIgnoreCase) || port.StartsWith("IP_", StringComparison.OrdinalIgnoreCase) || port.Contains(@"\\") || port.StartsWith("http", StringComparison.OrdinalIgnoreCase) || isNetwork)
                        { conn = Loc.T("Rete", "Network"); icon = "Globe24"; }
                        else if (port.StartsWith("BTH", StringComparison.OrdinalIgnoreCase) || port.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase))
                        { conn = "Bluetooth"; icon = "BluetoothConnected24"; }
                        else if (port.StartsWith("LPT", StringComparison.OrdinalIgnoreCase) || port.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                        { conn = Loc.T("Porta locale", "Local port"); icon = "PlugConnected24"; }
                        else { conn = Loc.T("Sconosciuta", "Unknown"); icon = "DocumentPrint24"; }

                        // Status is left unset here, so it keeps its empty default.
                        lista.Add(new PrinterDevice { Name = name, ConnectionType = conn, Icon = icon, IsDefault = isDefault });
                    }
                }
            }
            catch { }
            return lista;
        }

        private static bool IsVirtualPrinter(string name)
        {
            // A case-insensitive substring test, so any name that merely contains "pdf", "fax" and
            // so on is excluded, for example "Office Fax Room 2".
            var n = name.ToLowerInvariant();
            return n.Contains("onenote") || n.Contains("pdf") || n.Contains("xps") || n.Contains("fax") ||
                   n.Contains("microsoft print") || n.Contains("print to file");
        }

        /// <summary>Dispositivi rilevati dal PC (tastiera, mouse, audio, dischi USB e altre periferiche USB),
        ///          al massimo 10.</summary>
        public List<UsbDevice> GetUsbDevices()
        {
            // Order of insertion matters. The final Take(10) keeps the first ten entries, so
            // keyboards, mice and sound devices fill the list before USB disks and other PnP
            // devices.
            var devices = new List<UsbDevice>();
            try
            {
                // 1. Periferiche dedicate PER PRIME: sono le piu' rappresentative.
                QueryByClass(devices, "Win32_Keyboard", Loc.T("Tastiera", "Keyboard"), "DesktopKeyboard24", category: "Input");
                QueryByClass(devices, "Win32_PointingDevice", "Mouse", "CursorHover24", category: "Input");
                QueryByClass(devices, "Win32_SoundDevice", "Audio", "Speaker224", category: "AudioVideo");

                // 1b. Dischi USB con capacita' -- al posto delle decine di "USB Mass Storage Device".
                QueryStorageUsb(devices);

                // 2. Tutto il resto dell'USB rilevato da Windows (filtrato dai generici di sistema).
                using var searcher = new ManagementObjectSearcher(
                    @"SELECT Name, PNPClass, Description, Manufacturer FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB%'");
                // Each PnP entry is rejected if it has no name, counts as generic, is a printer
                // (those are covered by GetPrinters), or shares a name (case-insensitive) with an
                // entry already added.
                foreach (ManagementObject obj in searcher.Get())
                {
                    var name = obj["Name"]?.ToString() ?? "";
                    var cls = obj["PNPClass"]?.ToString() ?? "";
                    var mfg = obj["Manufacturer"]?.ToString() ?? "";

                    if (string.IsNullOrWhiteSpace(name)) continue;
                    if (IsGenericUsbDevice(name, cls, mfg)) continue;
                    if (cls == "Printer") continue;
                    if (devices.Any(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) continue;

                    string italianType = TranslateUsbClass(cls);
                    string icon = IconForClass(cls);
                    string category = CategoryForClass(cls);

                    devices.Add(new UsbDevice { Name = name, DeviceClass = italianType, Icon = icon, Category = category });
                }
            }
            catch { }
            // Exceptions in the PnP pass still return whatever the earlier class queries added,
            // cut to ten.
            return devices.Take(10).ToList();
        }

        private static void QueryByClass(List<UsbDevice> devices, string wmiClass, string italianLabel, string icon, string category = "Altro")
        {
            try
            {
                // The class name goes straight into the WQL text, and callers pass fixed class
                // names. A failure in one class only skips that class, because each call has its
                // own try.
                using var searcher = new ManagementObjectSearcher($"SELECT Name FROM {wmiClass}");
                foreach (ManagementObject obj in searcher.Get())
                {
                    var name = obj["Name"]?.ToString() ?? "";
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // The name-based duplicate check makes the first source to report a device
                    // win; later sources with the same name are dropped.
                    if (devices.Any(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) continue;
                    devices.Add(new UsbDevice { Name = name, DeviceClass = italianLabel, Icon = icon, Category = category });
                }
            }
            catch { }
        }

        /// <summary>Dischi USB (esterni) con la capacita'. Al posto delle decine di voci generiche
        ///          "USB Mass Storage Device".</summary>
        private static void QueryStorageUsb(List<UsbDevice> devices)
        {
            try
            {
                // Lists disk drives whose InterfaceType is USB, so the Win32_PnPEntity pass later
                // filters out the generic "USB Mass Storage" entries for the same hardware.
                using var searcher = new ManagementObjectSearcher("SELECT Model, Size, InterfaceType FROM Win32_DiskDrive WHERE InterfaceType='USB'");
                foreach (ManagementObject obj in searcher.Get())
                {
                    var name = obj["Model"]?.ToString()?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    if (devices.Any(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) continue;
                    string mis = "";
                    // The size suffix is added only when Size is a positive ulong; otherwise the
                    // bare model name is used.
                    if (obj["Size"] is ulong sz && sz > 0)
                    {
                        double gb = sz / 1073741824.0;
                        // Sizes of 1000 GiB or more switch to TB. For example 2,000,398,934,016
                        // bytes is about 1863 GiB, which is at least 1000, so it shows as "(1.8
                        // TB)"; smaller disks are formatted by TestiVitali.Gb.
                        mis = gb >= 1000 ? $" ({gb / 1024.0:0.#} TB)" : $" ({TestiVitali.Gb(gb, null)})";
                    }
                    devices.Add(new UsbDevice { Name = name + mis, DeviceClass = Loc.T("Disco USB", "USB disk"), Icon = "UsbStick24", Category = "Storage" });
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true for entries to hide: an empty, "USB" or "USBDevice" class, HID devices with
        /// no real vendor, and hubs, composite devices and mass-storage entries identified by name.
        /// </summary>
        private static bool IsGenericUsbDevice(string name, string cls, string mfg)
        {
            // Filtro raffinato per evitare proprio i dispositivi Microsoft/sistema
            if (cls == "USB" || cls == "USBDevice" || string.IsNullOrEmpty(cls))
                return true;
            // For HIDClass the decision rests only on the manufacturer, so a HID device from a
            // vendor that does not match these substrings is kept even if its name matches the
            // later checks.
            if (cls == "HIDClass")
                return string.IsNullOrWhiteSpace(mfg) || mfg.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) || mfg.Contains("Standard", StringComparison.OrdinalIgnoreCase) || mfg.Contains("(Standardsystemgeräte)", StringComparison.OrdinalIgnoreCase);
            if (name.Contains("Root Hub", StringComparison.OrdinalIgnoreCase))
                return true;
            if (name.Contains("Generic USB Hub", StringComparison.OrdinalIgnoreCase))
                return true;
            if (name.Contains("Composite Device", StringComparison.OrdinalIgnoreCase))
                return true;
            if (name.Contains("USB Mass Storage", StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        /// <summary>
        /// Turns a PNPClass into the label shown to the user; classes not listed pass through
        /// unchanged, for example "SmartCardReader" stays as it is.
        /// </summary>
        private static string TranslateUsbClass(string cls)
        {
            return cls switch
            {
                "Mouse" => "Mouse",
                "Keyboard" => Loc.T("Tastiera", "Keyboard"),
                // "Disco USB" invece di un generico "USB", così la pill aggiunge info (capacità).
                "DiskDrive" or "USBSTOR" => Loc.T("Disco USB", "USB disk"),
                "MEDIA" or "AudioEndpoint" => "Audio",
                "Image" or "Camera" => "Camera",
                "HIDClass" => Loc.T("Periferica HID", "HID device"),
                "Net" => Loc.T("Adattatore di rete", "Network adapter"),
                "Bluetooth" => "Bluetooth",
                "WPD" => Loc.T("Dispositivo portatile", "Portable device"),
                "Modem" => "Modem",
                "" => "USB",
                _ => cls
            };
        }

        /// <summary>
        /// Icon keys line up with the classes in TranslateUsbClass, except HIDClass, Modem and
        /// unknown classes, which fall to the generic plug icon.
        /// </summary>
        private static string IconForClass(string cls)
        {
            return cls switch
            {
                "Mouse" => "CursorHover24",
                "Keyboard" => "DesktopKeyboard24",
                "DiskDrive" or "USBSTOR" => "UsbStick24",
                "MEDIA" or "AudioEndpoint" => "Speaker224",
                "Image" or "Camera" => "CameraDome24",
                "Bluetooth" => "BluetoothConnected24",
                "Net" => "Wifi124",
                "WPD" => "PhoneDesktop24",
                _ => "PlugConnected24"
            };
        }

        /// <summary>Categoria del dispositivo per classe Windows (PNPClass).
        ///          <para>
        ///          "MEDIA" e "Image" sono le classi Windows per audio/video (webcam, casse, microfoni).
        ///          </para></summary>
        private static string CategoryForClass(string cls) => cls switch
        {
            "Mouse" or "HIDClass" or "Keyboard" => "Input",
            "DiskDrive" or "USBSTOR" or "WPD" => "Storage",
            "MEDIA" or "Image" or "AudioEndpoint" or "Camera" => "AudioVideo",
            _ => "Altro" // nessuna classe nota → "Altro"
        };

        public GpuInfo GetGpuInfo()
        {
            // Only the first controller whose name does not contain "Microsoft Basic" is used,
            // since the loop breaks after filling it. With no such controller, every field stays
            // "-".
            var gpu = new GpuInfo();
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name, AdapterRAM, DriverVersion, DriverDate FROM Win32_VideoController");
                foreach (ManagementObject obj in searcher.Get())
                {
                    var name = obj["Name"]?.ToString() ?? "";
                    // Skip Microsoft Basic Display Adapter and similar
                    if (name.Contains("Microsoft Basic", StringComparison.OrdinalIgnoreCase)) continue;

                    gpu.Name = name;
                    // AdapterRAM di WMI e' fermo a 4 GB su schede > 4 GB (overflow DWORD): si chiede prima
                    // il valore vero e si usa AdapterRAM solo come fallback.
                    long ramBytes = GpuMemory.GetVramBytes(name);
                    // GpuMemory.GetVramBytes is tried first, and the WMI AdapterRAM value, a uint,
                    // is used only when that returns zero or less.
                    if (ramBytes <= 0)
                    {
                        if (obj["AdapterRAM"] is uint uram && uram > 0) ramBytes = uram;
                    }
                    if (ramBytes > 0)
                    {
                        double gb = ramBytes / (1024.0 * 1024 * 1024);
                        // One GiB and above shows in GB with one decimal, smaller sizes in whole
                        // MB. For example 536,870,912 bytes is 0.5 GiB, so it shows as "512 MB".
                        gpu.VRAM = gb >= 1.0 ? $"{gb:0.#} GB" : $"{ramBytes / (1024.0 * 1024):0} MB";
                    }
                    gpu.DriverVersion = obj["DriverVersion"]?.ToString() ?? "-";
                    try
                    {
                        var dd = obj["DriverDate"]?.ToString() ?? "";
                        // Strings shorter than 8 characters are skipped and keep "-". A string
                        // that fails DMTF conversion also sets "-" through the inner catch,
                        // without aborting the GPU read.
                        if (!string.IsNullOrEmpty(dd) && dd.Length >= 8)
                            gpu.DriverDate = ManagementDateTimeConverter.ToDateTime(dd)
                                .ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate);
                    }
                    catch { gpu.DriverDate = "-"; }
                    break;
                }
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"GPU: {ex.Message}"); }
            return gpu;
        }

        /// <summary>Tutte le schede di rete attive (esclusi loopback/tunnel) con IP, gateway, DNS e
        ///          velocita' di collegamento. Via .NET, niente WMI.</summary>
        public List<SchedaDiRete> CatalogoDiRete()
        {
            // Whole-list try: an exception on any adapter ends the scan, and the adapters
            // collected so far are returned.
            var schede = new List<SchedaDiRete>();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only adapters that are up and are not loopback or tunnel are listed.
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    IPInterfaceProperties props = ni.GetIPProperties();
                    // Only the first IPv4 unicast address is kept, and adapters with IPv6 only are
                    // skipped entirely.
                    UnicastIPAddressInformation? ipUni = props.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
                    if (ipUni == null) continue;
                    GatewayIPAddressInformation? gw = props.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                    IPAddress? dns = props.DnsAddresses.FirstOrDefault(d => d.AddressFamily == AddressFamily.InterNetwork);
                    // A missing IPv4 gateway or DNS server becomes an empty string, not "-";
                    // GetNetworkInfo relies on that to keep its own defaults.
                    schede.Add(new SchedaDiRete
                    {
                        Nome = ni.Name ?? "",
                        Descrizione = ni.Description ?? "",
                        Tipo = TipoLeggibile(ni.NetworkInterfaceType),
                        Ip = ipUni.Address.ToString(),
                        Gateway = gw?.Address.ToString() ?? "",
                        Dns = dns?.ToString() ?? "",
                        Velocita = VelocitaLeggibile(ni.Speed),
                        Virtuale = SchedeDiRete.EVirtuale(ni.Name, ni.Description)
                    });
                }
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Rete (catalogo): {ex.Message}"); }
            return schede;
        }

        /// <summary>Sunto della rete principale per la card di connessione, scelta da
        ///          <see cref="SchedeDiRete.Principale"/>. Se non c'e' rete valida, `Connected=false`
        ///          e i campi restano ai default.</summary>
        public NetworkInfo GetNetworkInfo()
        {
            var network = new NetworkInfo();
            try
            {
                // Which adapter counts as principal is decided by SchedeDiRete.Principale over the
                // full catalogue; null means no usable adapter, and Connected stays false.
                var principale = SchedeDiRete.Principale(CatalogoDiRete());
                if (principale == null) return network;
                network.Connected = true;
                network.Type = principale.Tipo;
                // Empty values do not overwrite the "-" defaults, so an adapter with no gateway
                // still shows Gateway "-".
                if (!string.IsNullOrEmpty(principale.Ip)) network.LocalIP = principale.Ip;
                if (!string.IsNullOrEmpty(principale.Gateway)) network.Gateway = principale.Gateway;
                if (!string.IsNullOrEmpty(principale.Dns)) network.Dns = principale.Dns;
                if (!string.IsNullOrEmpty(principale.Velocita)) network.LinkSpeed = principale.Velocita;
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Network: {ex.Message}"); }
            return network;
        }

        /// <summary>
        /// Types without a case use the enum name, for example NetworkInterfaceType.Ppp gives
        /// "Ppp".
        /// </summary>
        private static string TipoLeggibile(NetworkInterfaceType tipo) => tipo switch
        {
            NetworkInterfaceType.Ethernet => "Ethernet",
            NetworkInterfaceType.GigabitEthernet => "Ethernet 1G",
            NetworkInterfaceType.Wireless80211 => "Wi-Fi",
            _ => tipo.ToString()
        };
        /// <summary>"300 Mbps" / "1 Gbps" da bit al secondo, "" se sconosciuta.</summary>
        private static string VelocitaLeggibile(long bitAlSecondo)
        {
            // Zero or negative speed means unknown and gives an empty string.
            if (bitAlSecondo <= 0) return "";
            double mbps = bitAlSecondo / 1_000_000.0;
            // Decimal units, not binary. For example 300,000,000 gives "300 Mbps", 1,000,000,000
            // gives "1 Gbps" and 2,500,000,000 gives "2.5 Gbps".
            return mbps >= 1000 ? $"{mbps / 1000:0.#} Gbps" : $"{mbps:0} Mbps";
        }

        /// <summary>I primi <paramref name="topN"/> processi ordinati per RAM. Se <paramref name="withCpu"/>: aggiunge CPU% (campionamento 400 ms). Mai WMI.</summary>
        public List<ProcessConsumo> GetTopProcesses(int topN = 3, bool withCpu = false)
        {
            var list = new List<ProcessConsumo>();
            try
            {
                // Only processes with a working set over 50,000,000 bytes are considered, and
                // processes whose working set cannot be read are dropped. Both the ranking and the
                // per-name totals therefore ignore smaller instances.
                var raw = Process.GetProcesses()
                    .Where(p => { try { return p.WorkingSet64 > 50_000_000; } catch { return false; } })
                    .ToList();

                Dictionary<int, double>? cpuByPid = null;
                if (withCpu)
                {
                    // The first CPU-time sample. Processes that deny access to TotalProcessorTime
                    // get no entry, so their CPU share counts as 0.
                    var prima = new Dictionary<int, TimeSpan>();
                    foreach (var p in raw)
                    {
                        try { prima[p.Id] = p.TotalProcessorTime; }
                        catch { }
                    }

                    // The 400 ms sleep blocks the calling thread. The Stopwatch measures the real
                    // interval so the percentage uses the actual elapsed time, and falls back to
                    // 400 if it reads zero.
                    var sw = Stopwatch.StartNew();
                    System.Threading.Thread.Sleep(400);
                    double msCampione = sw.Elapsed.TotalMilliseconds;
                    if (msCampione <= 0) msCampione = 400;
                    // Dividing by the core count puts the result on a 0–100 scale for the whole
                    // machine rather than per core.
                    int nCore = Environment.ProcessorCount;

                    cpuByPid = new Dictionary<int, double>();
                    foreach (var p in raw)
                    {
                        try
                        {
                            if (prima.TryGetValue(p.Id, out var p0))
                            {
                                // Refresh is needed because Process caches its values; without it
                                // the second reading would equal the first and every delta would
                                // be 0.
                                p.Refresh();
                                double delta = (p.TotalProcessorTime - p0).TotalMilliseconds;
                                // Worked example: 200 ms of CPU time during a 400 ms window on 8
                                // cores gives 200 / (400 × 8) × 100 = 6.25%. Each process is
                                // clamped to 0–100, but the group total below is a plain sum.
                                cpuByPid[p.Id] = Math.Clamp(delta / (msCampione * nCore) * 100.0, 0, 100);
                            }
                        }
                        catch { }
                    }
                }

                // Instances with the same ProcessName are merged. Memory and CPU are summed per
                // name, the names are ranked by memory, and only the first topN are kept.
                list = raw
                    .GroupBy(p => p.ProcessName) // processi "figli" che hanno lo stesso nome (es. Edge)
                    .Select(g => new ProcessConsumo
                    {
                        Name = g.Key,
                        MemoryMB = g.Sum(p => { try { return p.WorkingSet64 / 1024.0 / 1024.0; } catch { return 0.0; } }),
                        InstancesCount = g.Count(),
                        CpuPercent = cpuByPid == null ? 0 : g.Sum(p => cpuByPid.TryGetValue(p.Id, out var c) ? c : 0)
                    })
                    .OrderByDescending(p => p.MemoryMB)
                    .Take(topN)
                    .ToList();

                // Disposes every Process object kept in raw after the results have been computed
                // from them.
                foreach (var p in raw)
                {
                    try { p.Dispose(); } catch { }
                }
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"TopProcesses: {ex.Message}"); }
            return list;
        }

        /// <summary>Vero SOLO se il produttore è un nome leggibile: esclude i codici interamente
        /// esadecimali e i finti "Unknown"/"-"/"Undefined".
        /// <para>Condizioni: almeno 3 caratteri, niente "-"/"Unknown"/"Undefined"/"To Be Filled By O.E.M.",
        /// NON interamente esadecimale (neanche col prefisso 0x), e con una vocale.</para></summary>
        internal static bool ENome(string? produttore)
        {
            // Worked cases: "ABC123" is entirely hex and returns false, "XYZ" has no vowel and
            // returns false, and "Kingston" passes every check and returns true.
            string testo = (produttore ?? "").Trim();
            if (testo.Length < 3) return false;
            if (testo == "-") return false;
            if (testo.Equals("Unknown", StringComparison.OrdinalIgnoreCase)) return false;
            if (testo.Equals("Undefined", StringComparison.OrdinalIgnoreCase)) return false;
            if (testo.Equals("To Be Filled By O.E.M.", StringComparison.OrdinalIgnoreCase)) return false;

            // TUTTA esadecimale (con 0x opzionale): non è un fabbricante.
            string senzaPrefisso = testo.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? testo.Substring(2) : testo;
            // The hex flag starts true only for a non-empty remainder, and any non-hex character
            // clears it.
            bool tuttoEsadecimale = senzaPrefisso.Length > 0;
            foreach (char c in senzaPrefisso)
            {
                // Uri.IsHexDigit accepts 0–9, a–f and A–F.
                if (!Uri.IsHexDigit(c)) { tuttoEsadecimale = false; break; }
            }
            if (tuttoEsadecimale) return false;

            // Una parola con nome contiene una vocale (Lenovo ✓, Dell ✓, f11 ✗, G51 ✗).
            string minuscolo = testo.ToLowerInvariant();
            // Only the five ASCII vowels count; "y" and accented letters do not.
            foreach (char c in minuscolo)
                if (c == 'a' || c == 'e' || c == 'i' || c == 'o' || c == 'u') return true;

            return false;
        }

        public RamModuleInfo GetRamInfo()
        {
            var ram = new RamModuleInfo();
            try
            {
                // SlotsTotal comes from the first memory array only; a missing value gives 0.
                using (var removed = new ManagementObjectSearcher("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray"))
                {
                    foreach (ManagementObject obj in removed.Get())
                    {
                        ram.SlotsTotal = Convert.ToInt32(obj["MemoryDevices"] ?? 0);
                        break;
                    }
                }
                using var searcher = new ManagementObjectSearcher("SELECT Capacity, Speed, SMBIOSMemoryType, MemoryType, Manufacturer FROM Win32_PhysicalMemory");
                long total = 0;
                int count = 0, speed = 0;
                string mfg = "";
                // Regola: scansiono le righe finché prendo un tipo utile (no solo la prima riga).
                int tipoSmb = 0, tipoObs = 0;
                foreach (ManagementObject obj in searcher.Get())
                {
                    // Each memory module adds to the count and capacity total, while the speed
                    // kept is the highest seen across modules.
                    count++;
                    if (obj["Capacity"] is ulong cap) total += (long)cap;
                    if (obj["Speed"] is uint spd && (int)spd > speed) speed = (int)spd;
                    // The manufacturer is taken from the first module that reports a non-empty
                    // one, and later modules do not replace it.
                    if (string.IsNullOrEmpty(mfg)) mfg = obj["Manufacturer"]?.ToString()?.Trim() ?? "";
                    // The check uses the type pair stored so far. While TestiVitali.TipoMemoriaRam
                    // returns an empty name for it, each row overwrites the pair, and once the
                    // pair maps to a name, later rows leave it unchanged.
                    if (TestiVitali.TipoMemoriaRam(tipoSmb, tipoObs).Length == 0)
                    {
                        tipoSmb = Convert.ToInt32(obj["SMBIOSMemoryType"] ?? 0);
                        tipoObs = Convert.ToInt32(obj["MemoryType"] ?? 0);
                    }
                }
                ram.SlotsUsed = count;
                ram.SpeedMHz = speed;
                // Bytes to GiB. For example two modules of 8,589,934,592 bytes give 17,179,869,184
                // bytes, which is 16.0.
                ram.TotalGB = total / 1024.0 / 1024 / 1024;
                // A manufacturer that fails ENome becomes an empty string, not "-", so the "-"
                // default survives only when the whole read throws.
                ram.Manufacturer = ENome(mfg) ? mfg : "";
                string tipo = TestiVitali.TipoMemoriaRam(tipoSmb, tipoObs);
                ram.Type = tipo.Length > 0 ? tipo : "-";
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"RAM: {ex.Message}"); }
            return ram;
        }

        public SecurityHardware GetSecurityHardware()
        {
            // The "Letto" flags separate a real reading from an unknown one, so false in
            // TpmPresente or AvvioProtettoAttivo means something only when the matching flag is
            // true.
            var sec = new SecurityHardware();
            try
            {
                using (var searcher = new ManagementObjectSearcher(@"\\.\root\CIMV2\Security\MicrosoftTpm", "SELECT SpecVersion, IsEnabled_InitialValue, IsActivated_InitialValue FROM Win32_Tpm"))
                {
                    // Only the first TPM row is read.
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        sec.TpmLetto = true; // interrogato, quindi il risultato è una lettura REALE
                        sec.TpmPresente = true;
                        string spec = (Convert.ToString(mo["SpecVersion"]) ?? "").Trim();
                        int virgola = spec.IndexOf(',');
                        // Keeps the text before the first comma. For example "2.0, 0, 1.16"
                        // becomes "2.0", and a value with no comma is kept whole.
                        sec.TpmVersione = virgola > 0 ? spec.Substring(0, virgola).Trim() : spec;
                        bool abilitato = Convert.ToBoolean(mo["IsEnabled_InitialValue"] ?? false);
                        bool attivato = Convert.ToBoolean(mo["IsActivated_InitialValue"] ?? false);
                        // Active only when both the enabled and the activated initial values are
                        // true.
                        sec.TpmAttivo = (abilitato && attivato);
                        mo.Dispose();
                        break;
                    }
                    // A query that succeeded with no rows still counts as read, so "no TPM" is
                    // reported as fact rather than unknown.
                    if (!sec.TpmPresente) sec.TpmLetto = true; // interrogato e assente → "nessuno" è reale
                }
            }
            catch
            {
                // Any failure, including not being able to open the TPM namespace, resets the
                // flag, so a partial read is not shown as real.
                sec.TpmLetto = false; // query fallita/timeout: stato non noto
            }
            try
            {
                // A missing key, or a value that is not a DWORD int, leaves both Secure Boot flags
                // false, meaning unknown.
                using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
                if (key != null)
                {
                    var valoreSecureBoot = key.GetValue("UEFISecureBootEnabled");
                    if (valoreSecureBoot is int v)
                    {
                        sec.AvvioProtettoLetto = true; // chiave letta: "spento" è una lettura reale
                        sec.AvvioProtettoAttivo = (v == 1);
                    }
                }
            }
            catch { }

            return sec;
        }

        public int CountPendingUpdates()
        {
            // Returns -1 whenever the count did not finish or did not succeed, so -1 means
            // unknown, never zero updates.
            var esito = ConteggioWindowsUpdate.Conta(ConteggioWindowsUpdate.Tetto);
            if (!esito.Finita || !esito.Riuscita) return -1;
            return esito.Disponibili;
        }

        /// <summary>
        /// Plain result object filled by GetSystemInfo; "-", -1 and null defaults mark values that
        /// were not read.
        /// </summary>
        public class SystemInfo
        {
            public DateTime? LastBoot { get; set; }
            public bool AntivirusActive { get; set; }
            public bool? AntivirusStato { get; set; } // null = non leggibile
            public bool? AntivirusFirmeVecchie { get; set; } // null = non leggibile
            public string WindowsVersion { get; set; } = "Windows";
            public string WindowsBuild { get; set; } = "-";
            public string AntivirusName { get; set; } = "-";
            public bool BitLockerActive { get; set; }
            public string BitLockerStatus { get; set; } = "-";
            public int ActiveServices { get; set; }
            public int StoppedCriticalServices { get; set; }
            public List<string> StoppedCriticalServiceNames { get; set; } = new();
            public List<string> StoppedCriticalServiceKeys { get; set; } = new(); // chiavi: per mostrare il CONSIGLIO di ogni servizio
            public List<string> DisabledCriticalServiceKeys { get; set; } = new(); // servizi in avvio "Disabilitato" → avviso aggiuntivo per ripristinarli
            public int InstalledPrinters { get; set; }
            public int Monitors { get; set; }
            /// <summary>
            /// -1 marks "not obtained" and is kept unless MisureDelGiorno supplies a count.
            /// </summary>
            public int PendingUpdates { get; set; } = -1;
            public string AudioDevice { get; set; } = "-";
        }

        /// <summary>
        /// Filled by GetNetworkInfo; every string keeps "-" when no principal adapter exists or a
        /// value is empty.
        /// </summary>
        public class NetworkInfo
        {
            public bool Connected { get; set; }
            public string Type { get; set; } = "-";
            public string LocalIP { get; set; } = "-";
            public string Gateway { get; set; } = "-";
            public string Dns { get; set; } = "-";
            public string LinkSpeed { get; set; } = "-";
        }

        /// <summary>
        /// TemperatureC and UsagePercent are not set by GetGpuInfo, so they stay at -1 from that
        /// method.
        /// </summary>
        public class GpuInfo
        {
            public string Name { get; set; } = "-";
            public string VRAM { get; set; } = "-";
            public string DriverVersion { get; set; } = "-";
            public string DriverDate { get; set; } = "-";
            public double TemperatureC { get; set; } = -1;
            public double UsagePercent { get; set; } = -1;
        }

        public class RamModuleInfo
        {
            public int SlotsUsed { get; set; }
            public int SlotsTotal { get; set; }
            public int SpeedMHz { get; set; }
            public double TotalGB { get; set; }
            public string Type { get; set; } = "-";
            public string Manufacturer { get; set; } = "-";
        }

        /// <summary>
        /// The emoji default Icon is replaced by a named icon key on every entry this service
        /// creates.
        /// </summary>
        public class UsbDevice
        {
            public string Name { get; set; } = "";
            public string DeviceClass { get; set; } = "";
            public string Icon { get; set; } = "🔌";
            public string Category { get; set; } = "Altro";
        }

        /// <summary>
        /// ConnectionType and Icon are set on every printer from GetPrinters, which leaves Status
        /// empty.
        /// </summary>
        public class PrinterDevice
        {
            public string Name { get; set; } = "";
            public string ConnectionType { get; set; } = ""; // USB, Rete, Bluetooth, Porta locale, Sconosciuta
            public string Icon { get; set; } = "🖨️";
            public string Status { get; set; } = "";
            public bool IsDefault { get; set; }
        }

        /// <summary>
        /// Built per process name by GetTopProcesses; MemoryMB and CpuPercent are sums over that
        /// name's instances above the memory threshold.
        /// </summary>
        public class ProcessConsumo
        {
            public string Name { get; set; } = "";
            public int InstancesCount { get; set; } = 1;         // Es: "5 processi di Edge"
            public double MemoryMB { get; set; }
            public double CpuPercent { get; set; }            // Cumulativo.
        }

        /// <summary>Stato batteria: presente?, percentuale, in ricarica? Per laptop/portabili.</summary>
        public class BatteryInfo
        {
            public bool HasBattery { get; set; }
            public int PercentRemaining { get; set; }   // 0..100
            public bool IsCharging { get; set; }
            public string Status { get; set; } = "-";   // Es: "In carica", "In scarica", "Carica completa"
        }

        /// <summary>TPM e Avvio protetto: i flag "Letto" dicono se lo stato è stato davvero letto.</summary>
        public class SecurityHardware
        {
            /// <summary>
            /// True when the TPM query ran, whether or not it found a TPM; false after a failed
            /// query.
            /// </summary>
            public bool TpmLetto { get; set; }
            public bool TpmPresente { get; set; }
            public bool TpmAttivo { get; set; }
            /// <summary>
            /// True only when the Secure Boot registry value was read as an int.
            /// </summary>
            public bool AvvioProtettoLetto { get; set; }
            public bool AvvioProtettoAttivo { get; set; }
            public string TpmVersione { get; set; } = "";
        }

        /// <summary>
        /// The class has no fields to set up, so methods can be called on any instance in any
        /// order.
        /// </summary>
        public SystemInfoService() { }

        /// <summary>Diagnosi dell'antivirus dagli ESITI dell'interrogazione di SecurityCenter2 (elenco dei
        /// prodotti + stato, oppure null se la query non è andata a buon fine). null in output = non so.
        /// Firma pura → testabile.</summary>
        internal static (bool? Stato, string Nome) AntivirusDa(IEnumerable<(string Name, uint Stato)>? prodotti)
        {
            // A null list means the query failed, and the result is unknown with name "-" rather
            // than a false "inactive".
            if (prodotti == null) return (null, "-");
            string? primoNome = null;
            string? attivo = null;
            bool trovato = false;
            // Products with blank names are skipped. The first named product is remembered as a
            // fallback, and the first named product with bit 4096 set is the active one.
            foreach (var (nome, stato) in prodotti)
            {
                if (string.IsNullOrWhiteSpace(nome)) continue;
                primoNome ??= nome;
                if ((stato & 4096u) != 0)
                {
                    trovato = true;
                    attivo ??= nome;
                }
            }
            // A list with no named product also gives null, so an empty SecurityCenter2 answer
            // does not raise a red flag.
            if (primoNome == null) return (null, "-"); // nessun prodotto registrato: senza conferma, non "non attivo"
            // Worked example: [("", 4096), ("A", 0), ("B", 4096)] gives (true, "B"), while [("A",
            // 0)] alone gives (false, "A").
            return (trovato, attivo ?? primoNome);
        }

        /// <summary>True = firme antivirus FUORI aggiornamento per il primo prodotto attivo con un nome.
        /// null = non sappiamo.</summary>
        internal static bool? FirmeVecchieDa(IEnumerable<(string Name, uint Stato)>? prodotti)
        {
            // Null input means the product query failed, so the answer is unknown.
            if (prodotti == null) return null;
            foreach (var (nome, stato) in prodotti)
            {
                // Looks only at the first product with a name and bit 4096 set, and bit 16 on that
                // product decides the answer. For example [("", 4112), ("A", 4096)] returns false
                // from A.
                if (string.IsNullOrWhiteSpace(nome) || (stato & 4096u) == 0) continue;
                return (stato & 16u) != 0;
            }
            // With no named active product there is nothing to judge, so the result is null.
            return null;
        }

        /// <summary>True se Defender in background, per non dirlo antivirus attivo quando non lo è.
        /// Value in background = passivo, EDR Block e EDR Block (Audit Mode): qualcos'altro comanda.</summary>
        internal static bool DefenderInSecondoPiano(string? modo)
        {
            // A case-insensitive substring test on the trimmed mode. For example "Passive Mode"
            // and "EDR Block Mode" return true, while "Normal" or null return false.
            var m = (modo ?? "").Trim();
            return m.IndexOf("Passive", StringComparison.OrdinalIgnoreCase) >= 0
                || m.IndexOf("EDR Block", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Stato del firewall dai profili esposti dal Security Center. Nessun profilo esposto
        /// (firewall di terze parti che non replica lo stato a Windows) → ricade sulla lettura del registro.
        /// ritorno: <c>true</c> = attivo (tutti i profili accesi), <c>false</c> = spento esplicitamente
        /// (HostFirewall=0), <c>null</c> = non leggibile.</summary>
        internal static bool? FirewallDa(IReadOnlyList<bool> profiliAttivi, IReadOnlyList<(bool RegistroStabile, int? HostFirewall)> registro)
        {
            // Any exposed profile decides the answer alone. For example [true, false] returns
            // false, and the registry is read only when no profile is exposed.
            if (profiliAttivi is { Count: > 0 }) return profiliAttivi.All(x => x);
            bool leggibile = false;
            // A null registry list counts as empty, and entries not marked stable are ignored.
            foreach (var (registroStabile, host) in registro ?? new List<(bool, int?)>())
            {
                if (!registroStabile) continue;
                leggibile = true;
                // The first stable entry with HostFirewall exactly 0 returns false at once; a null
                // HostFirewall counts as readable but not off.
                if (host == 0) return false;
            }
            // True if at least one stable entry was seen and none was 0, null if none was stable.
            // For example [(false, 0), (true, 1)] gives true.
            return leggibile ? true : null;
        }
    }
}
#pragma warning restore CA1416
