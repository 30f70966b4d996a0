using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;

namespace BraleTra.Services
{
    /// <summary>
    /// Racconta l'hardware del PC al cliente, con parole sue.
    ///
    /// Ogni voce ha un nome in italiano chiaro, e i byte diventano GB.
    ///
    /// Prima si carica tutto in una struttura, e da lì si costruisce la
    /// schermata a blocchi. Così le viste costruite sulla stessa lettura
    /// non possono discordare.
    /// </summary>
    public sealed class HardwareInfoService
    {
        public LetturaHardware Leggi()
        {
            var l = new LetturaHardware { Quando = DateTime.Now };
            var qualcosa = false;

            // --- La scatola: chi ha fatto il computer, e la scheda madre che ci sta dentro.
            Query("SELECT Manufacturer, Model FROM Win32_ComputerSystem", obj =>
            {
                l.ComputerProduttore = Pulito(obj["Manufacturer"]);
                l.ComputerModello = Pulito(obj["Model"]);
                qualcosa = true;
            });

            Query("SELECT Manufacturer, Product FROM Win32_BaseBoard", obj =>
            {
                l.SchedaMadreProduttore = Pulito(obj["Manufacturer"]);
                l.SchedaMadreModello = Pulito(obj["Product"]);
                qualcosa = true;
            });

            Query("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS", obj =>
            {
                l.BiosProduttore = Pulito(obj["Manufacturer"]);
                l.BiosVersione = Pulito(obj["SMBIOSBIOSVersion"]);
                l.BiosData = DataCim(Pulito(obj["ReleaseDate"]));
                qualcosa = true;
            });

            // --- Il processore: si tiene il primo che ha un nome.
            Query("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, L2CacheSize, L3CacheSize, Manufacturer, Status FROM Win32_Processor", obj =>
            {
                // Only the first processor that yields a name is stored. On a multi-socket machine
                // the other sockets are ignored, and cores and threads are per socket, not totals.
                if (l.Processore.Nome.Length > 0) return; // il primo che c'è

                l.Processore.Nome = Pulito(obj["Name"]);
                l.Processore.Produttore = Pulito(obj["Manufacturer"]);
                l.Processore.Core = Intero(obj["NumberOfCores"]);
                l.Processore.Thread = Intero(obj["NumberOfLogicalProcessors"]);
                l.Processore.MhzMassimi = Intero(obj["MaxClockSpeed"]);
                if (obj["L2CacheSize"] is uint l2) l.Processore.L2Kb = l2;
                if (obj["L3CacheSize"] is uint l3) l.Processore.L3Kb = l3;

                var stato = Pulito(obj["Status"]);
                // A missing Status leaves Funziona at its default. Any non-empty value other than
                // "OK", compared case-insensitively, marks the processor as not working.
                if (stato.Length > 0) l.Processore.Funziona = string.Equals(stato, "OK", StringComparison.OrdinalIgnoreCase);
                qualcosa = true;
            });

            // --- Gli slot della scheda madre e i banchi di memoria che ci stanno.
            Query("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray", obj =>
            {
                // Win32_PhysicalMemoryArray can return several arrays, so their slot counts are
                // summed. A missing value (-1 from Intero) adds 0 instead of lowering the total.
                l.SlotTotali += Math.Max(0, Intero(obj["MemoryDevices"]));
            });

            Query("SELECT Capacity, Speed, Manufacturer, DeviceLocator, ConfiguredClockSpeed, SMBIOSMemoryType, MemoryType FROM Win32_PhysicalMemory", obj =>
            {
                var banco = new BancoLetto
                {
                    Posto = Pulito(obj["DeviceLocator"]),
                    Produttore = Pulito(obj["Manufacturer"]),
                };

                // Capacity is in bytes, and dividing by 1024 three times gives GiB: 8589934592
                // bytes gives 8.0. If the conversion fails, Gb stays at its default and the bank
                // is still listed.
                try { banco.Gb = Convert.ToDouble(obj["Capacity"]) / 1024 / 1024 / 1024; } catch { }

                try
                {
                    // La velocità «attuale» del banco: quella che il processore sta usando per davvero.
                    var mhz = obj["ConfiguredClockSpeed"] ?? obj["Speed"];
                    if (mhz != null) banco.Mhz = Convert.ToDouble(mhz);
                }
                catch { }

                try { banco.TipoSmbios = Convert.ToInt32(obj["SMBIOSMemoryType"] ?? 0); } catch { }
                try { banco.TipoVecchio = Convert.ToInt32(obj["MemoryType"] ?? 0); } catch { }

                l.Banchi.Add(banco);
                qualcosa = true;
            });

            // --- La scheda video, da WMI.
            Query("SELECT Name, AdapterCompatibility, AdapterRAM, DriverVersion, DriverDate, ConfigManagerErrorCode FROM Win32_VideoController", obj =>
            {
                var video = new VideoLetto
                {
                    Nome = Pulito(obj["Name"]),
                    Produttore = Pulito(obj["AdapterCompatibility"]),
                    DriverVersione = Pulito(obj["DriverVersion"]),
                };
                // An adapter with no name is skipped entirely, and it does not count toward Letta.
                if (video.Nome.Length == 0) return;

                video.DriverData = DataCim(Pulito(obj["DriverDate"]));
                video.CodiceProblema = Intero(obj["ConfigManagerErrorCode"]);

                // L'AdapterRAM di WMI è un campo a 32 BIT: la memoria si chiede prima
                // a GpuMemory, e AdapterRAM resta solo di riserva.
                try
                {
                    var bytes = Helpers.GpuMemory.GetVramBytes(video.Nome);
                    // A result of 0 or less from GpuMemory falls back to the 32-bit AdapterRAM,
                    // which tops out just under 4 GB. Negative values are clamped to 0, so the GPU
                    // section then shows no memory line.
                    if (bytes <= 0)
                    {
                        try { bytes = Convert.ToInt64(obj["AdapterRAM"]); } catch { }
                    }
                    video.MemoriaByte = Math.Max(0, bytes);
                }
                catch { }

                l.Video.Add(video);
                qualcosa = true;
            });

            // --- La rete, con lo stato, il MAC e la velocità del collegamento.
            //     Se è CABLATA o SENZA FILI non lo dice WMI: il tipo si prende
            //     per indirizzo MAC da TipiDiRete().
            var tipiDiRete = TipiDiRete();

            Query("SELECT Name, MACAddress, Speed, NetConnectionStatus FROM Win32_NetworkAdapter WHERE PhysicalAdapter = True AND NetEnabled = True", obj =>
            {
                var rete = new ReteLetta
                {
                    Nome = Pulito(obj["Name"]),
                    Mac = Pulito(obj["MACAddress"]),
                };
                if (rete.Nome.Length == 0) return;

                try { rete.BitAlSecondo = Convert.ToInt64(obj["Speed"]); } catch { }

                var stato = Intero(obj["NetConnectionStatus"]);
                // Intero gives -1 when the status is missing, and Collegata is left untouched in
                // that case. Among the known values, only 2 means connected.
                if (stato >= 0) rete.Collegata = stato == 2;

                // Both sides keep only hex digits, so "00-1A-2B-3C-4D-5E" from WMI matches
                // "001A2B3C4D5E" from .NET. An adapter with no matching MAC keeps SenzaFili at its
                // default.
                if (tipiDiRete.TryGetValue(SoloCifre(rete.Mac), out var senzaFilo))
                    rete.SenzaFili = senzaFilo;

                l.Rete.Add(rete);
                qualcosa = true;
            });

            // --- I dischi fisici, con il modello e le lettere che ci stanno sopra.
            l.Dischi = GetPhysicalDisks();
            // Letta is true if at least one source returned data. A machine where every WMI query
            // fails but Windows info is read still reports Letta as false.
            if (l.Dischi.Count > 0) qualcosa = true;

            // --- La versione del sistema operativo
            l.WindowsNome = VersioneWindows.Nome ?? "";
            l.WindowsVersione = VersioneWindows.VersioneCommerciale ?? "";
            l.WindowsBuild = VersioneWindows.BuildTesto ?? "";

            l.Letta = qualcosa;
            return l;
        }

        /// <summary>
        /// Per ogni scheda di rete, il tipo: CABLATA o SENZA FILI (802.11).
        /// Dalla .NET (NetworkInterfaceType), per indirizzo MAC.
        /// </summary>
        private static Dictionary<string, bool> TipiDiRete()
        {
            var tipi = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces with no physical address, such as loopback, produce an empty
                    // string and are skipped. An empty key would otherwise match every adapter
                    // whose MAC is blank.
                    var mac = SoloCifre(nic.GetPhysicalAddress()?.ToString());
                    if (mac.Length == 0) continue;

                    // If several interfaces share one MAC, the last one listed decides whether it
                    // is wireless.
                    tipi[mac] = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
                }
            }
            catch
            {
            }

            return tipi;
        }

        /// <summary>Tiene le sole cifre esadecimali: l'indirizzo MAC si confronta così.</summary>
        private static string SoloCifre(string mac)
        {
            // Uri.IsHexDigit accepts 0-9, a-f and A-F. Case is not normalised here; the dictionary
            // comparer handles that.
            return new string((mac ?? "").Where(Uri.IsHexDigit).ToArray());
        }

        /// <summary>
        /// WMI racconta le date con «20190412000000.000000+120»: anno, mese,
        /// giorno, ora, minuto, secondo e poi il fuso. Qui resta la sola data.
        /// </summary>
        private static DateTime? DataCim(string cim)
        {
            // Only the first eight characters (yyyyMMdd) are parsed, so time and time zone are
            // dropped. Example: "20190412000000.000000+120" becomes 12 April 2019. A value that is
            // too short or not a real date yields null.
            if (cim == null || cim.Length < 8) return null;
            return DateTime.TryParseExact(cim.Substring(0, 8), "yyyyMMdd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var data)
                ? data
                : null;
        }

        /// <summary>
        /// Tutte le sezioni della schermata, costruite da un'unica lettura.
        /// </summary>
        public List<HardwareSection> GetAllInfo() => Sezioni(Leggi());

        /// <summary>
        /// Le sezioni di una lettura già fatta: tutte e sette da una sola lettura, così WMI si
        /// interroga una volta e le sezioni non si contraddicono.
        /// </summary>
        public static List<HardwareSection> Sezioni(LetturaHardware letta)
        {
            return new List<HardwareSection>
            {
                GetSystemInfo(letta),
                GetCpuInfo(letta),
                GetMotherboardInfo(letta),
                GetMemoryInfo(letta),
                GetGpuInfo(letta),
                GetDisksInfoSection(letta),
                GetNetworkInfo(letta),
            };
        }

        /// <summary>Il processore: nome, quanti core, quanto corre, quanta cache.</summary>
        private static HardwareSection GetCpuInfo(LetturaHardware l)
        {
            var sezione = new HardwareSection
            {
                Chiave = "cpu",
                Title = Helpers.Loc.T("Processore (CPU)", "Processor (CPU)"),
                Icon = "DeveloperBoard20"
            };

            var p = l.Processore;
            if (p.Nome.Length == 0) return sezione;

            sezione.Subtitle = p.Nome;
            sezione.Details.Add(new HardwareDetail { Chiave = "produttore", Label = Helpers.Loc.T("Produttore", "Manufacturer"), Value = Nd(p.Produttore) });
            sezione.Details.Add(new HardwareDetail { Chiave = "core-fisici", Label = Helpers.Loc.T("Core fisici", "Physical cores"), Value = p.Core > 0 ? p.Core.ToString() : "n/d" });
            sezione.Details.Add(new HardwareDetail { Chiave = "core-logici", Label = Helpers.Loc.T("Core logici (thread)", "Logical cores (threads)"), Value = p.Thread > 0 ? p.Thread.ToString() : "n/d" });
            if (p.MhzMassimi > 0) sezione.Details.Add(new HardwareDetail { Chiave = "frequenza-max", Label = Helpers.Loc.T("Frequenza max", "Max frequency"), Value = $"{p.MhzMassimi / 1000.0:0.0} GHz" });
            if (p.L2Kb != 0) sezione.Details.Add(new HardwareDetail { Chiave = "cache-l2", Label = Helpers.Loc.T("Cache L2", "L2 cache"), Value = TestiVitali.Cache(p.L2Kb) });
            if (p.L3Kb != 0) sezione.Details.Add(new HardwareDetail { Chiave = "cache-l3", Label = Helpers.Loc.T("Cache L3", "L3 cache"), Value = TestiVitali.Cache(p.L3Kb) });
            return sezione;
        }

        /// <summary>
        /// I dischi fisici — e in più le LETTERE che ci stanno sopra, perché
        /// una lettera può occupare solo una parte del disco.
        /// </summary>
        public List<DiscoFisico> GetPhysicalDisks()
        {
            // Merging assumes Win32_DiskDrive.Index and MSFT_PhysicalDisk.DeviceId carry the same
            // number for the same disk. If they ever differ, one drive shows up as two entries.
            var perIndice = new Dictionary<int, DiscoFisico>();
            var senzaIndice = new List<DiscoFisico>();

            // Un disco può esserci due volte nella lettura — una da Win32_DiskDrive
            // (ha il modello e le lettere) e una da MSFT_PhysicalDisk (sa dire se
            // è un HDD o un SSD) — e allora si FONDONO sotto lo stesso indice,
            // tenendo quello che ciascuno dei due ha: il modello, i byte, il tipo.
            Query("SELECT Index, DeviceID, Model, Size, InterfaceType, MediaType FROM Win32_DiskDrive", obj =>
            {
                var disco = new DiscoFisico
                {
                    Modello = Pulito(obj["Model"]),
                    Interfaccia = Pulito(obj["InterfaceType"]),
                    Tipo = Pulito(obj["MediaType"]),
                    Indice = Intero(obj["Index"]),
                };
                if (obj["Size"] is ulong dimensione && dimensione != 0) disco.Byte = (long)dimensione;
                disco.Lettere = LettereDi(obj);

                Aggiungi(perIndice, senzaIndice, disco);
            });

            // La lettura AUTOREVOLE, dallo spazio WMI dello Storage: dà il tipo del
            // supporto (HDD, SSD, SCM) e il bus.
            Query("SELECT DeviceId, FriendlyName, Size, BusType, MediaType, SerialNumber, UniqueId FROM MSFT_PhysicalDisk", obj =>
            {
                var seriale = Pulito(obj["SerialNumber"]);
                var disco = new DiscoFisico
                {
                    Modello = Pulito(obj["FriendlyName"]),
                    Interfaccia = NomeBus(Intero(obj["BusType"])),
                    Tipo = NomeSupporto(Intero(obj["MediaType"])),
                    Indice = Intero(obj["DeviceId"]),
                    Seriale = seriale.Length > 0 ? seriale : Pulito(obj["UniqueId"]),
                };
                if (obj["Size"] is ulong dimensione && dimensione != 0) disco.Byte = (long)dimensione;

                Aggiungi(perIndice, senzaIndice, disco, autorevole: true);
            }, spazio: "\\\\.\\root\\Microsoft\\Windows\\Storage");

            var lista = new List<DiscoFisico>(perIndice.Values);
            lista.AddRange(senzaIndice);

            // Senza modello e senza dimensione un disco non dice niente: via dalla lista.
            lista.RemoveAll(d => d.Modello.Length == 0 && d.Byte <= 0);

            // Disks are sorted by index, so the "Disk 1", "Disk 2" labels follow system order.
            // Unindexed disks have -1 and sort first. List.Sort is not stable, so ties keep no
            // fixed order.
            lista.Sort((x, y) => x.Indice.CompareTo(y.Indice));
            return lista;
        }

        private static void Aggiungi(Dictionary<int, DiscoFisico> perIndice,
            List<DiscoFisico> senzaIndice, DiscoFisico disco, bool autorevole = false)
        {
            // Intero returns -1 when Index or DeviceId is missing or not numeric. Such disks
            // cannot be matched, so they go to a separate list and are never merged, even when the
            // same disk appears in both queries.
            if (disco.Indice < 0)
            {
                senzaIndice.Add(disco);
                return;
            }

            if (!perIndice.TryGetValue(disco.Indice, out var esistente))
            {
                perIndice[disco.Indice] = disco;
                return;
            }

            // La seconda lettura aggiunge quel che manca alla prima — e un dato già
            // preso non si ritocca, salvo il bus e il tipo della lettura autorevole,
            // che vincono quando non sono vuoti.
            if (esistente.Modello.Length == 0) esistente.Modello = disco.Modello;
            if (esistente.Byte <= 0) esistente.Byte = disco.Byte;
            if (esistente.Lettere.Length == 0) esistente.Lettere = disco.Lettere;
            if (esistente.Seriale.Length == 0) esistente.Seriale = disco.Seriale ?? "";
            // Interfaccia follows the same rule as Tipo: an authoritative non-empty bus name
            // replaces what Win32_DiskDrive reported. An empty name from NomeBus, for an unlisted
            // code, never overwrites.
            var forza = autorevole && disco.Interfaccia.Length > 0;
            if (esistente.Interfaccia.Length == 0 || forza) esistente.Interfaccia = disco.Interfaccia;
            // For Tipo the authoritative reading wins whenever its value is non-empty, even over a
            // Win32_DiskDrive value already stored; every other field keeps the first non-empty
            // value it got. Since Win32_DiskDrive is queried first, MSFT_PhysicalDisk can only
            // fill blanks in the model, size, letters and serial.
            if (esistente.Tipo.Length == 0 || autorevole && disco.Tipo.Length > 0) esistente.Tipo = disco.Tipo;
        }

        /// <summary>
        /// Le lettere di un disco, dalle sue partizioni ai volumi logici.
        /// </summary>
        private static string LettereDi(ManagementObject disco)
        {
            if (disco == null) return "";

            var lettere = new List<string>();
            try
            {
                // Letters are found by walking from the disk to its partitions, then from each
                // partition to its logical disks. A partition with no letter adds nothing, and a
                // failure on one partition skips only that partition.
                foreach (ManagementBaseObject particella in disco.GetRelated("Win32_DiskPartition"))
                {
                    try
                    {
                        if (!(particella is ManagementObject partizione)) continue;

                        foreach (ManagementBaseObject volume in partizione.GetRelated("Win32_LogicalDisk"))
                        {
                            var lettera = Convert.ToString(volume["DeviceID"]) ?? "";
                            // Duplicate letters are skipped. The sorted list is joined as, for
                            // example, "C:, D:".
                            if (lettera.Length > 0 && !lettere.Contains(lettera)) lettere.Add(lettera);
                            volume.Dispose();
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        particella.Dispose();
                    }
                }
            }
            catch
            {
            }

            // Letters are sorted case-insensitively so the order does not depend on the order WMI
            // returns partitions.
            lettere.Sort(StringComparer.OrdinalIgnoreCase);
            return string.Join(", ", lettere);
        }

        /// <summary>
        /// Il BusType della MSFT_PhysicalDisk in parole. Un codice non elencato
        /// resta vuoto.
        /// </summary>
        private static string NomeBus(int codice)
        {
            return codice switch
            {
                1 => "SCSI",
                2 => "ATAPI",
                3 => "ATA",
                4 => "1394",
                5 => "SSA",
                6 => "Fibre Channel",
                7 => "USB",
                8 => "RAID",
                9 => "iSCSI",
                10 => "SAS",
                11 => "SATA",
                12 => "SD",
                13 => "MMC",
                17 => "NVMe",
                _ => "",
            };
        }

        /// <summary>
        /// Il MediaType della MSFT_PhysicalDisk — 0 «Unspecified» e gli altri
        /// codici si lasciano vuoti.
        /// </summary>
        private static string NomeSupporto(int codice)
        {
            return codice switch
            {
                3 => Helpers.Loc.T("Disco meccanico", "Hard disk drive"),
                4 => Helpers.Loc.T("Unità a stato solido", "Solid state drive"),
                5 => Helpers.Loc.T("Memoria SCM", "SCM memory"),
                _ => "",
            };
        }

        private static string Pulito(object valore)
        {
            // «n/d» non è un dato: resta vuoto.
            var testo = valore?.ToString()?.Trim() ?? "";
            // The string "n/d" is what Nd and Str print as a placeholder. Reading it back as empty
            // keeps a placeholder from ever being treated as real data.
            return testo == "n/d" ? "" : testo;
        }

        private static int Intero(object valore)
        {
            try
            {
                // -1 means "missing or not a number"; callers test for >= 0 or > 0 before using
                // the value.
                return valore == null ? -1 : Convert.ToInt32(valore);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>Una sezione sola per tutti i dischi.</summary>
        private static HardwareSection GetDisksInfoSection(LetturaHardware l)
        {
            var sezione = new HardwareSection
            {
                Chiave = "dischi",
                Title = Helpers.Loc.T("Dischi fisici", "Physical drives"),
                Icon = "Storage24"
            };

            var numero = 1;
            foreach (var disco in l.Dischi)
            {
                // Disks are numbered by their position in the sorted list, not by their system
                // index.
                var etichetta = (disco.Lettere.Length > 0
                                     ? Helpers.Loc.T("Disco {0} ({1})", "Drive {0} ({1})", numero, disco.Lettere)
                                     : Helpers.Loc.T("Disco {0}", "Drive {0}", numero)) + " - ";

                sezione.Details.Add(new HardwareDetail { Chiave = "modello", Label = etichetta + Helpers.Loc.T("Modello", "Model"), Value = disco.Modello });

                if (disco.Byte > 0)
                {
                    // Bytes are divided by 1024 three times. From 1000 GB up, the value is shown
                    // in TB as gb/1024. Example: 2000398934016 bytes is about 1863 GB, shown as
                    // "1.8 TB (...)".
                    var gb = disco.Byte / 1024.0 / 1024 / 1024;
                    // Dai 1000 GB in su la capacità si scrive in TB, con i GB tra parentesi.
                    sezione.Details.Add(new HardwareDetail
                    {
                        Chiave = "capacita",
                        Label = etichetta + Helpers.Loc.T("Capacità", "Capacity"),
                        Value = gb >= 1000 ? $"{gb / 1024.0:0.#} TB ({TestiVitali.Gb(gb)})" : TestiVitali.Gb(gb),
                    });
                }

                sezione.Details.Add(new HardwareDetail { Chiave = "interfaccia", Label = etichetta + Helpers.Loc.T("Interfaccia", "Interface"), Value = disco.Interfaccia.Length > 0 ? disco.Interfaccia : "n/d" });

                if (SchedaTecnica.TipoLeggibile(disco.Tipo).Length > 0)
                    sezione.Details.Add(new HardwareDetail { Chiave = "tipo", Label = etichetta + Helpers.Loc.T("Tipo", "Type"), Value = SchedaTecnica.TipoLeggibile(disco.Tipo) });

                numero++;
            }

            if (sezione.Details.Count == 0)
                sezione.Details.Add(new HardwareDetail { Chiave = "nessun-disco", Label = Helpers.Loc.T("Nessun disco rilevato", "No drive detected"), Value = "" });

            return sezione;
        }

        private static HardwareSection GetSystemInfo(LetturaHardware l)
        {
            var sezione = new HardwareSection
            {
                Chiave = "windows",
                Title = Helpers.Loc.T("Sistema operativo", "Operating system"),
                Icon = "Desktop24"
            };

            // Trim keeps a lone manufacturer or a lone model from ending up with a stray space.
            var computer = $"{l.ComputerProduttore} {l.ComputerModello}".Trim();

            // Il COMPUTER solo quando non ripete la scheda madre.
            if (computer.Length > 0 && !SchedaTecnica.ComputerRipeteLaSchedaMadre(l))
                sezione.Details.Add(new HardwareDetail { Chiave = "computer", Label = Helpers.Loc.T("Computer", "Computer"), Value = computer });

            sezione.Subtitle = VersioneWindows.Nome;
            sezione.Details.Add(new HardwareDetail { Chiave = "sistema-operativo", Label = Helpers.Loc.T("Sistema operativo", "Operating system"), Value = VersioneWindows.NomeConVersione });
            sezione.Details.Add(new HardwareDetail
            {
                Chiave = "versione",
                Label = Helpers.Loc.T("Versione", "Version"),
                Value = $"{VersioneWindows.BuildTesto} (build {VersioneWindows.Build})"
            });
            return sezione;
        }

        private static HardwareSection GetMotherboardInfo(LetturaHardware l)
        {
            var sezione = new HardwareSection
            {
                Chiave = "scheda-madre",
                Title = Helpers.Loc.T("Scheda madre e BIOS", "Motherboard and BIOS"),
                Icon = "Board20"
            };

            if (l.SchedaMadreProduttore.Length > 0 || l.SchedaMadreModello.Length > 0)
            {
                sezione.Subtitle = $"{l.SchedaMadreProduttore} {l.SchedaMadreModello}".Trim();
                sezione.Details.Add(new HardwareDetail { Chiave = "produttore", Label = Helpers.Loc.T("Produttore", "Manufacturer"), Value = Nd(l.SchedaMadreProduttore) });
                sezione.Details.Add(new HardwareDetail { Chiave = "modello", Label = Helpers.Loc.T("Modello", "Model"), Value = Nd(l.SchedaMadreModello) });
            }

            if (l.BiosVersione.Length > 0 || l.BiosData.HasValue)
            {
                sezione.Details.Add(new HardwareDetail { Chiave = "bios-versione", Label = "BIOS", Value = Nd(l.BiosVersione) });

                if (l.BiosData.HasValue)
                    sezione.Details.Add(new HardwareDetail { Chiave = "bios-data", Label = Helpers.Loc.T("Data BIOS", "BIOS date"), Value = l.BiosData.Value.ToString(Helpers.Loc.FormatoData("dd/MM/yyyy"), Helpers.Loc.CulturaDelleDate) });
            }

            return sezione;
        }

        private static HardwareSection GetMemoryInfo(LetturaHardware l)
        {
            var sezione = new HardwareSection
            {
                Chiave = "ram",
                Title = Helpers.Loc.T("Memoria RAM", "Memory (RAM)"),
                Icon = "Ram20"
            };

            var slotTotali = l.SlotTotali;

            var banco = 0;
            var piene = 0;
            double gbTotali = 0;

            foreach (var b in l.Banchi)
            {
                banco++;
                var gb = b.Gb;
                gbTotali += gb;
                // 0.0009765625 is 1/1024 GB, which is 1 MB. Banks below that still get a line and
                // still count toward the total, but not as a filled slot.
                if (gb >= 0.0009765625) piene++; // almeno 1 MB

                sezione.Details.Add(new HardwareDetail
                {
                    Chiave = "banco",
                    Label = string.IsNullOrEmpty(b.Posto) ? Helpers.Loc.T("Banco {0}", "Bank {0}", banco) : b.Posto,
                    Value = TestiVitali.BancoDiMemoria(gb, b.Mhz, b.Produttore),
                });
            }

            // In testa alla sezione: quanti slot sono pieni, il totale installato
            // e il tipo di memoria dei banchi.
            sezione.Details.Insert(0, new HardwareDetail
            {
                Chiave = "tipo-memoria",
                Label = Helpers.Loc.T("Tipo di memoria", "Memory type"),
                Value = TestiVitali.TipoMemoriaBanchi(l.Banchi),
            });
            sezione.Details.Insert(0, new HardwareDetail { Chiave = "totale-installato", Label = Helpers.Loc.T("Totale installato", "Total installed"), Value = TestiVitali.TotaleBanchi(gbTotali) });
            sezione.Details.Insert(0, new HardwareDetail { Chiave = "slot-utilizzati", Label = Helpers.Loc.T("Slot utilizzati", "Slots used"), Value = TestiVitali.SlotUtilizzati(piene, slotTotali) });

            return sezione;
        }

        private static HardwareSection GetGpuInfo(LetturaHardware l)
        {
            var sezione = new HardwareSection
            {
                Chiave = "scheda-video",
                Title = Helpers.Loc.T("Scheda video (GPU)", "Graphics card (GPU)"),
                Icon = "Video48"
            };

            foreach (var video in l.Video)
            {
                sezione.Details.Add(new HardwareDetail { Chiave = "modello", Label = Helpers.Loc.T("Modello", "Model"), Value = video.Nome });

                // La memoria della scheda video, quando si conosce.
                if (video.MemoriaByte > 0)
                    sezione.Details.Add(new HardwareDetail { Chiave = "memoria-video", Label = Helpers.Loc.T("Memoria video", "Video memory"), Value = $"{video.MemoriaByte / (1024.0 * 1024 * 1024):0.#} GB" });

                if (video.DriverVersione.Length > 0)
                    sezione.Details.Add(new HardwareDetail { Chiave = "versione-driver", Label = Helpers.Loc.T("Versione driver", "Driver version"), Value = video.DriverVersione });
            }

            return sezione;
        }

        private static HardwareSection GetNetworkInfo(LetturaHardware l)
        {
            var sezione = new HardwareSection
            {
                Chiave = "rete",
                Title = Helpers.Loc.T("Schede di rete", "Network adapters"),
                Icon = "NetworkCheck24"
            };

            foreach (var rete in l.Rete)
            {
                // ApreBlocco marks the first line of each adapter's group of lines.
                sezione.Details.Add(new HardwareDetail { Chiave = "adattatore", Label = Helpers.Loc.T("Adattatore", "Adapter"), Value = rete.Nome, ApreBlocco = true });
                if (rete.Mac.Length > 0)
                    sezione.Details.Add(new HardwareDetail { Chiave = "mac", Label = Helpers.Loc.T("Indirizzo MAC", "MAC address"), Value = rete.Mac });
                if (rete.BitAlSecondo > 0)
                    sezione.Details.Add(new HardwareDetail { Chiave = "velocita", Label = Helpers.Loc.T("Velocità", "Speed"), Value = $"{rete.BitAlSecondo / 1000000} Mbps" });
            }

            if (sezione.Details.Count == 0)
                sezione.Details.Add(new HardwareDetail { Chiave = "stato", Label = Helpers.Loc.T("Stato", "Status"), Value = Helpers.Loc.T("Nessuna scheda di rete attiva", "No active network adapter") });

            return sezione;
        }

        private static string Nd(string? v) => string.IsNullOrWhiteSpace(v) ? "n/d" : v.Trim();

        /// <summary>
        /// Una query WMI, riga per riga: gli errori di una riga o dell'intera
        /// query si ignorano.
        /// </summary>
        private static void Query(string wql, Action<ManagementObject> handler, string spazio = null)
        {
            try
            {
                using var ricerca = spazio == null
                    ? new ManagementObjectSearcher(wql)
                    : new ManagementObjectSearcher(spazio, wql);

                // Each row gets its own try, so one bad row only loses that row. A failure in the
                // query itself, such as a missing class or namespace, leaves the fields at their
                // defaults.
                foreach (ManagementObject obj in ricerca.Get())
                {
                    try
                    {
                        handler(obj);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        private static string Str(object value)
        {
            var testo = value?.ToString()?.Trim();
            return string.IsNullOrEmpty(testo) ? "n/d" : testo;
        }
    }
}
