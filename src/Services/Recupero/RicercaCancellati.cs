using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using BraleTra.Helpers;

namespace BraleTra.Services.Recupero
{
    /// <summary>
    /// Elenco delle unità che si possono analizzare.
    /// </summary>
    public sealed class UnitaRecupero
    {
        /// <summary>
        /// Lettera come mostrata ("E:").
        /// </summary>
        public string Lettera { get; set; } = "";
        public string Radice { get; set; } = "";
        public string Etichetta { get; set; } = "";
        public string Filesystem { get; set; } = "";
        public long ByteTotali { get; set; }
        public long ByteLiberi { get; set; }
        public bool Pronta { get; set; }

        /// <summary>
        /// Di che tipo è il disco. Serve a chiarire subito a chi guarda cosa può aspettarsi.
        /// </summary>
        public TipoSupporto Supporto { get; set; }

        /// <summary>
        /// True quando il disco è a stato solido e il recupero può trovare ben poco, perché
        /// il sistema cancella i file davvero poco dopo essendosi accorto che erano da buttare
        /// via. Quest'aspettativa sbagliata è quella da correggere in partenza.
        /// </summary>
        public bool RischioTrim { get; set; }

        /// <summary>
        /// La stessa cosa, detta a chi legge: lettera, etichetta, file system e dimensione.
        /// </summary>
        public string Descrizione
        {
            get
            {
                // The label is added only when present: "E:" or "E: Photos".
                string testa = Lettera + (string.IsNullOrEmpty(Etichetta) ? "" : " " + Etichetta);
                string coda = string.IsNullOrEmpty(Filesystem) ? "" : Filesystem;
                // The size is shown only when known; with no file system and no size, only the
                // label part is shown.
                if (ByteTotali > 0)
                    coda += (coda.Length > 0 ? ", " : "") + RegoleDiSicurezza.Misura(ByteTotali);
                return coda.Length > 0 ? testa + " (" + coda + ")" : testa;
            }
        }

        /// <summary>
        /// Il dispositivo come lo si chiama a mano: l'etichetta se c'è, altrimenti com'è
        /// fatto, e in ogni caso dov'è. È l'intestazione di ogni schermata, così in
        /// qualunque punto si sia si sa già subito quale chiavetta o quale disco è.
        /// </summary>
        public string Titolo
        {
            get
            {
                if (!string.IsNullOrEmpty(Etichetta)) return Etichetta + " (" + Lettera + ")";
                return TipoInParole + " (" + Lettera + ")";
            }
        }

        /// <summary>
        /// Che cos'è questo supporto, in parole, così come va detto a chi lo usa e non
        /// a chi controlla il codice.
        /// </summary>
        public string TipoInParole
        {
            get
            {
                switch (Supporto)
                {
                    case TipoSupporto.Rimovibile: return Loc.T("Chiavetta o disco esterno", "USB flash drive or external drive");
                    case TipoSupporto.StatoSolido: return Loc.T("Disco a stato solido", "Solid state drive");
                    case TipoSupporto.Meccanico: return Loc.T("Disco meccanico", "Mechanical drive");
                    default: return Loc.T("Disco", "Drive");
                }
            }
        }

        /// <summary>
        /// Il simbolo da mettere accanto, perché una lettera da sola a chi non lo
        /// sa dice poco.
        /// </summary>
        public string Icona
        {
            get
            {
                // These are icon resource names and must match the names used by the view.
                if (Supporto == TipoSupporto.Rimovibile) return "UsbPlug24";
                return "Storage24";
            }
        }

        /// <summary>
        /// Quanta parte del disco è già occupata da altri file. I liberi sono
        /// posti dove un file cancellato sta ancora lì in attesa di essere
        /// sovrascritto: su un disco molto pieno non c'è quasi nulla da
        /// recuperare, anche se il recupero può comunque avere successo.
        /// </summary>
        public double PercentualeOccupata
        {
            get
            {
                // With unknown size the usage is 0, not a division by zero.
                if (ByteTotali <= 0) return 0;
                long occupati = ByteTotali - ByteLiberi;
                // Free space reported above the total would give a negative amount, so it is
                // clamped to 0; the result always stays between 0 and 100. For example, 500 GB
                // total with 100 GB free gives 80.
                if (occupati < 0) occupati = 0;
                double pct = occupati * 100.0 / ByteTotali;
                return pct > 100 ? 100 : pct;
            }
        }
        /// <summary>True se la dimensione dell'unità è nota.</summary>
        public bool SpazioNoto => ByteTotali > 0;
        // Spazi non separabili, così la misura non va a capo a metà.
        public string SpazioInScheda => ByteTotali <= 0 ? "" :
            Loc.T("{0} liberi su {1}", "{0} free of {1}",
                RegoleDiSicurezza.Misura(ByteLiberi).Replace(' ', '\u00A0'),
                RegoleDiSicurezza.Misura(ByteTotali).Replace(' ', '\u00A0'));
        public string SpazioLibero => ByteTotali <= 0 ? "" : Loc.T("{0} liberi", "{0} free", RegoleDiSicurezza.Misura(ByteLiberi));
        public string RigaScheda
        {
            get
            {
                string r = TipoInParole;
                if (ByteTotali > 0) r += " · " + RegoleDiSicurezza.Misura(ByteTotali) + " · " + SpazioLibero;
                return r;
            }
        }
        public string Dettaglio
        {
            get
            {
                string d = TipoInParole;
                if (ByteTotali > 0) d += ", " + Loc.T("{0} liberi su {1}", "{0} free of {1}", RegoleDiSicurezza.Misura(ByteLiberi), RegoleDiSicurezza.Misura(ByteTotali));
                return d;
            }
        }

        public string Avvertenza { get; set; } = "";
    }

    /// <summary>
    /// Le unità che si possono davvero analizzare.
    /// </summary>
    public static class Volumi
    {
        /// <summary>
        /// Il tipo fisico dei supporti non lo offre l'elencazione dei volumi, e chiederlo
        /// richiede tempo. Lo si chiede nello sfondo appena si apre la pagina del recupero,
        /// così quando si elencano le unità c'è già. Si ricorda l'istante della domanda,
        /// perché il risultato si usa solo se è abbastanza fresco.
        /// </summary>
        private static Task<Dictionary<string, TipoSupporto>> _supportiInArrivo;
        /// <summary>
        /// The time of the request, in UTC, used to judge how fresh the answer is.
        /// </summary>
        private static DateTime _supportiChiestiAlle;
        /// <summary>
        /// Guards the pending request and its time together, so a reader never sees one without the
        /// other.
        /// </summary>
        private static readonly object _chiaveSupporti = new object();
        /// <summary>
        /// An answer older than this, or with a negative age, is not used.
        /// </summary>
        internal static readonly TimeSpan FreschezzaSupporti = TimeSpan.FromMinutes(30);

        public static System.Collections.Generic.IList<UnitaRecupero> Elenco()
        {
            var unita = new System.Collections.Generic.List<UnitaRecupero>();
            // Sotto le prove automatiche non si elencano i dischi veri.
            if (AccessoAiDischi.SottoProveAutomatiche) return unita;
            DriveInfo[] dischi;
            try { dischi = DriveInfo.GetDrives(); }
            catch { return unita; }

            // Asked before the loop so the pending answer is taken once for all drives.
            var supportiPerLettera = Supporti(dischi);

            foreach (var d in dischi)
            {
                // One drive failing, for example one removed during the listing, drops only that
                // drive and not the whole list.
                try
                {
                    if (d.DriveType == DriveType.Network) continue;
                    if (d.DriveType == DriveType.CDRom) continue;
                    if (d.DriveType == DriveType.NoRootDirectory) continue;

                    // "E:\" becomes "E:", the form the map keys use.
                    string lettera = (d.Name ?? "").TrimEnd('\\');
                    var u = new UnitaRecupero
                    {
                        Lettera = lettera,
                        Radice = d.RootDirectory != null ? d.RootDirectory.FullName : d.Name,
                        Pronta = d.IsReady
                    };
                    // Size and label are read only for ready drives; reading them on one that is
                    // not ready throws.
                    if (d.IsReady)
                    {
                        // Etichetta e file system sono info a parte: possono mancare anche
                        // su un'unità montata (es. un formato raro), le dimensioni no.
                        try
                        {
                            u.Etichetta = d.VolumeLabel ?? "";
                            u.Filesystem = d.DriveFormat ?? "";
                            u.ByteTotali = d.TotalSize;
                            u.ByteLiberi = d.AvailableFreeSpace;
                        }
                        catch { }
                    }

                    // Un disco di cui Windows non legge il file system si mostra come RAW.
                    if (string.IsNullOrEmpty(u.Filesystem)) u.Filesystem = "RAW";

                    // Lo stato vero viene dal disco fisico, non dal nome dell'unità.
                    TipoSupporto supporto = TipoSupporto.Sconosciuto;
                    // Removable drives are never looked up in the map: the drive type alone
                    // decides.
                    if (d.DriveType == DriveType.Removable) supporto = TipoSupporto.Rimovibile;
                    else supportiPerLettera.TryGetValue(lettera.ToUpperInvariant(), out supporto);
                    u.Supporto = supporto;

                    // The flag is passed separately, so an unready removable drive still gets the
                    // unreadable-file-system message, because readiness is checked first.
                    ScriviAvvertenza(u, rimovibile: d.DriveType == DriveType.Removable);

                    unita.Add(u);
                }
                catch { }
            }
            return unita;
        }

        /// <summary>
        /// Cosa dire sotto all'unità secondo il tipo di supporto, e se c'è il rischio che
        /// il TRIM abbia già azzerato il contenuto dei file cancellati.
        /// </summary>
        internal static void ScriviAvvertenza(UnitaRecupero voce, bool rimovibile)
        {
            // A drive that is not ready gets this text whatever its type, and RischioTrim is left
            // as it was.
            if (!voce.Pronta)
            {
                voce.Avvertenza = Loc.T(
                    "Windows non riesce a leggere il file system di questo disco. La ricerca " +
                    "può trovare lo stesso i file, ma senza il nome e la cartella. Non " +
                    "formattarlo: la formattazione riduce quello che si può recuperare.",
                    "Windows can't read the file system on this drive. The scan can still find " +
                    "files, but without their original names or folders. Don't format the " +
                    "drive: formatting reduces what can be recovered.");
            }
            else if (voce.Supporto == TipoSupporto.Rimovibile || rimovibile)
            {
                voce.RischioTrim = false;
                voce.Avvertenza = "";
            }
            else if (voce.Supporto == TipoSupporto.StatoSolido)
            {
                voce.RischioTrim = true;
                voce.Avvertenza = Loc.T(
                    "Disco a stato solido (SSD): quando cancelli un file, Windows avvisa il " +
                    "disco che quello spazio è libero e il disco ne azzera il contenuto da " +
                    "solo, spesso in pochi minuti (comando TRIM). Vale anche per gli SSD " +
                    "esterni. La ricerca trova i nomi dei file cancellati, ma per molti il " +
                    "contenuto è già vuoto. Su chiavette USB, schede di memoria e dischi a " +
                    "piatti il recupero funziona bene.",
                    "Solid-state drive (SSD). When a file is deleted, Windows tells the drive " +
                    "that the space is free (TRIM command) and the drive clears its " +
                    "contents on its own, often within minutes. This also applies to " +
                    "external SSDs. The scan finds the names of deleted files, but many " +
                    "will have no content left. Recovery works well on USB flash drives, " +
                    "memory cards and hard disk drives.");
            }
            else if (voce.Supporto == TipoSupporto.Meccanico)
            {
                voce.RischioTrim = false;
                voce.Avvertenza = Loc.T(
                    "Disco meccanico: i file cancellati restano recuperabili finché non " +
                    "vengono sovrascritti. Usa il computer il meno possibile finché il " +
                    "recupero non è finito.",
                    "Mechanical hard disk: deleted files stay recoverable until they are " +
                    "overwritten. Keep computer use to a minimum until recovery is complete.");
            }
            else
            {
                // Tipo sconosciuto: si avvisa che potrebbe essere a stato solido.
                voce.RischioTrim = true;
                voce.Avvertenza = Loc.T(
                    "Non si sa se questo disco è a stato solido. Se lo è, il contenuto dei " +
                    "file cancellati può essere già stato azzerato dal disco (comando TRIM): " +
                    "la ricerca trova i nomi, ma non sempre i dati.",
                    "It wasn't possible to determine whether this is a solid-state drive. If it is, the contents of deleted file" +
                    "s may already have been cleared by the drive (TRIM command): names will be found, but not always data.");
            }
        }

        /// <summary>
        /// Chiede in sottofondo il tipo dei supporti, non appena si apre la pagina del
        /// recupero, così quando si elencano le unità la risposta è già pronta.
        /// </summary>
        public static void PreparaInSottofondo()
        {
            if (AccessoAiDischi.SottoProveAutomatiche) return;
            lock (_chiaveSupporti)
            {
                // Only one request at a time: if one is already pending, this call does nothing.
                if (_supportiInArrivo != null) return;
                _supportiChiestiAlle = DateTime.UtcNow;
                // The result is consumed by Supporti, which clears the field, so the next page
                // opening starts a new request.
                _supportiInArrivo = Task.Run(SupportiPerLettera);
            }
        }

        private static Dictionary<string, TipoSupporto> Supporti(DriveInfo[] dischi)
        {
            Task<Dictionary<string, TipoSupporto>> richiesta;
            DateTime alle;
            lock (_chiaveSupporti)
            {
                richiesta = _supportiInArrivo;
                alle = _supportiChiestiAlle;
                // The pending answer is taken and cleared in one step, so it is used at most once.
                _supportiInArrivo = null;
            }
            // An answer still running or failed is not waited for; the query is run again in the
            // foreground.
            if (richiesta != null && richiesta.Status == TaskStatus.RanToCompletion)
            {
                var fissi = new List<string>();
                foreach (DriveInfo d in dischi)
                {
                    try { if (d.DriveType == DriveType.Fixed) fissi.Add((d.Name ?? "").TrimEnd('\\')); }
                    catch { }
                }
                // The pending answer is used only if it covers every fixed drive present now; a
                // drive added since the request forces a fresh query.
                if (SiUsaLaRispostaPronta(richiesta.Result, fissi, DateTime.UtcNow - alle))
                    return richiesta.Result;
            }
            // Senza una risposta pronta e fresca si chiede adesso.
            return SupportiPerLettera();
        }

        internal static TipoSupporto SupportoDa(int bus, int media)
        {
            // Media type is checked before bus, so a solid-state disk on bus 7 counts as
            // solid-state, not removable.
            if (media == 4) return TipoSupporto.StatoSolido;
            if (bus == 7) return TipoSupporto.Rimovibile;
            if (media == 3) return TipoSupporto.Meccanico;
            return TipoSupporto.Sconosciuto;
        }

        /// <summary>
        /// Se la risposta attesa va bene per elencare tutte le unità fisse, e non solo le prime.
        /// </summary>
        internal static bool SiUsaLaRispostaPronta(System.Collections.Generic.IReadOnlyDictionary<string, TipoSupporto> mappa, System.Collections.Generic.IEnumerable<string> lettereFisse, TimeSpan eta)
        {
            // An empty map means the query failed, so it is never reused.
            if (mappa == null || mappa.Count == 0) return false;
            if (eta < TimeSpan.Zero || eta > FreschezzaSupporti) return false;
            // Letters are made into "E:" form the same way as the map keys. For "E" and "E:"
            // alike, the key looked up is "E:".
            return lettereFisse.All(l => mappa.ContainsKey((l ?? "").Trim().TrimEnd(':') + ":"));
        }

        /// <summary>
        /// Il tipo di supporto di ogni lettera, dal disco fisico su cui poggia la sua
        /// partizione. Se la domanda non riesce la mappa resta vuota.
        /// </summary>
        private static Dictionary<string, TipoSupporto> SupportiPerLettera()
        {
            // The map ignores case; on any failure it comes back empty, and then every fixed drive
            // is Sconosciuto.
            var mappa = new Dictionary<string, TipoSupporto>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var perDisco = new Dictionary<uint, TipoSupporto>();
                var ambito = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
                ambito.Connect();
                using (var cercaDischi = new ManagementObjectSearcher(ambito, new ObjectQuery("SELECT DeviceId, MediaType, BusType FROM MSFT_PhysicalDisk")))
                using (var dischi = cercaDischi.Get())
                {
                    foreach (ManagementBaseObject disco in dischi)
                    {
                        // Disks whose number cannot be read are skipped, since partitions are
                        // matched to disks by that number.
                        if (!uint.TryParse(Convert.ToString(disco["DeviceId"]), out uint numero)) continue;
                        // A missing value counts as 0, which SupportoDa maps to Sconosciuto unless
                        // the other value decides.
                        int media = disco["MediaType"] != null ? Convert.ToInt32(disco["MediaType"]) : 0;
                        int bus = disco["BusType"] != null ? Convert.ToInt32(disco["BusType"]) : 0;
                        perDisco[numero] = SupportoDa(bus, media);
                    }
                }
                using (var cercaPartizioni = new ManagementObjectSearcher(ambito, new ObjectQuery("SELECT DriveLetter, DiskNumber FROM MSFT_Partition")))
                using (var partizioni = cercaPartizioni.Get())
                {
                    foreach (ManagementBaseObject partizione in partizioni)
                    {
                        string lettera = Convert.ToString(partizione["DriveLetter"]);
                        // Partitions with no letter report a NUL character instead of an empty
                        // value, so both are skipped.
                        if (string.IsNullOrWhiteSpace(lettera) || lettera == "\0") continue;
                        if (!uint.TryParse(Convert.ToString(partizione["DiskNumber"]), out uint numero)) continue;
                        // A partition on a disk not in the first query gets no entry.
                        if (perDisco.TryGetValue(numero, out var supporto))
                            mappa[lettera.Trim().TrimEnd(':') + ":"] = supporto;
                    }
                }
            }
            catch { }
            return mappa;
        }
    }
}
