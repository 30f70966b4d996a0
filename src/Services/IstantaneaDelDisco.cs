using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;

namespace BraleTra.Services
{
    // Copiare i file aperti da un'istantanea del disco (VSS).
    //
    // L'intera operazione vive su un thread a parte tenuto in MTA:
    // le interfacce dell'istantanea non funzionano in STA.
    public static partial class IstantaneaDelDisco
    {
        public static int UltimiAttributi { get; private set; }
        public static string UltimoMotivo { get; private set; } = "";

        public static int CopiaIFileAperti(string origine, string destinazione, IReadOnlyCollection<string> file)
        {
            // Null or empty input returns 0 without starting a thread.
            if (file == null || file.Count == 0) return 0;
            int copiati = 0;
            // MTA, non STA — le interfacce dell'istantanea lo richiedono.
            var filo = new Thread(() => copiati = CopiaSulFilo(origine, destinazione, file))
            {
                IsBackground = true,
                Name = "BraleTra copia shadow",
            };
            filo.SetApartmentState(ApartmentState.MTA);
            filo.Start();
            // The caller blocks until the copy finishes; the result is read only after Join, so
            // there is no race on copiati.
            filo.Join();
            return copiati;
        }

        static int CopiaSulFilo(string origine, string destinazione, IReadOnlyCollection<string> file)
        {
            string lettera = Path.GetPathRoot(Path.GetFullPath(origine)) ?? "";
            // UNC paths and mount points give other roots and are refused.
            if (lettera.Length != 3 || lettera[1] != ':' || !char.IsAsciiLetter(lettera[0])) return 0;   // solo dischi con lettera
            // When the storage check fails, nothing is snapshotted and 0 files are returned.
            if (!SpazioPerLeCopie(lettera)) return 0;                 // Windows toglierebbe le copie di prima

            IntPtr componenti = IntPtr.Zero;
            bool coInizializzato = false, istantaneaConfermata = false;
            int copiati = 0;
            try
            {
                int apertura = CoInitializeEx(IntPtr.Zero, 0);        // COINIT_MULTITHREADED
                // Only a successful initialisation is balanced with CoUninitialize; a failure code
                // such as a mode change must not be.
                coInizializzato = apertura == 0 || apertura == 1;     // ok, oppure gia' aperto qui altrove

                string radiceShadow = Crea(lettera, out componenti);
                if (radiceShadow.Length == 0) return 0;
                istantaneaConfermata = true;

                string base_ = origine.TrimEnd('\\');
                foreach (string vero in file)
                {
                    try
                    {
                        // Files outside the source folder are skipped; the separator avoids
                        // matching a sibling such as "Data2" for "Data".
                        if (!vero.StartsWith(base_ + "\\", StringComparison.OrdinalIgnoreCase)) continue;
                        // The drive root, e.g. "C:\\", is cut off, so "C:\\Data\\a.txt" maps to
                        // the shadow root plus "\\Data\\a.txt".
                        string fotografia = radiceShadow + "\\" + vero.Substring(lettera.Length);
                        string doveAndra = Path.Combine(destinazione, vero.Substring(base_.Length + 1));
                        Directory.CreateDirectory(Path.GetDirectoryName(doveAndra)!);
                        File.Copy(fotografia, doveAndra, overwrite: true);
                        // The copy keeps the source timestamp, so later comparisons by date see it
                        // as unchanged.
                        File.SetLastWriteTimeUtc(doveAndra, File.GetLastWriteTimeUtc(fotografia));
                        copiati++;
                    }
                    catch (Exception ex)
                    {
                        // La copia di un singolo file non ferma l'intera operazione:
                        // si annota e si va avanti.
                        Annota($"istantanea: {Path.GetFileName(vero)} non copiato: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Senza istantanea non si copia niente da qui.
                Annota($"istantanea del disco non riuscita: {ex.Message}");
            }
            finally
            {
                // Runs even after a failure, so a created snapshot is not left behind.
                Rilascia(componenti, istantaneaConfermata);
                if (coInizializzato) CoUninitialize();
            }
            return copiati;
        }

        // Nello spazio delle copie deve restare almeno 1 GB libero.
        internal const ulong MargineCopie = 1UL << 30;
        internal static bool SpazioBasta(ulong usato, ulong massimo) =>
            usato == 0 || (massimo > usato && massimo - usato >= MargineCopie);

        // Lo spazio delle copie shadow è uno per disco: riempirlo farebbe togliere a Windows
        // i punti di ripristino piu' vecchi.
        static bool SpazioPerLeCopie(string radice)
        {
            try
            {
                string volume = "";
                using (var trova = new ManagementObjectSearcher(@"\\.\root\cimv2",
                    $"SELECT DeviceID FROM Win32_Volume WHERE DriveLetter = '{radice.Substring(0, 2)}'"))
                    foreach (ManagementObject o in trova.Get())
                        volume = o["DeviceID"] as string ?? "";
                int graffa = volume.IndexOf('{');
                // Keeps only the "{...}" part of the volume ID, so it matches the volume name
                // reported by Win32_ShadowStorage.
                string guid = graffa >= 0 ? volume.Substring(graffa).TrimEnd('\\') : "";

                ulong usato = 0, massimo = 0;
                using (var store = new ManagementObjectSearcher(@"\\.\root\cimv2",
                    "SELECT Volume, UsedSpace, MaxSpace FROM Win32_ShadowStorage"))
                    foreach (ManagementObject o in store.Get())
                    {
                        // Without a volume identifier no storage is summed, and zero used space
                        // lets the check pass.
                        if (guid.Length == 0) continue;
                        if ((o["Volume"] as string ?? "").Contains(guid, StringComparison.OrdinalIgnoreCase))
                        {
                            usato += Convert.ToUInt64(o["UsedSpace"]);
                            massimo += Convert.ToUInt64(o["MaxSpace"]);
                        }
                    }

                if (SpazioBasta(usato, massimo)) return true;
                Annota("istantanea del disco non chiesta: lo spazio delle copie shadow e' quasi pieno "
                    + $"({usato >> 20} MB di {massimo >> 20} MB) e Windows toglierebbe i punti di ripristino piu' vecchi");
                return false;
            }
            catch (Exception ex)
            {
                // When the storage cannot be read, the snapshot is refused rather than risking
                // restore points.
                Annota($"istantanea del disco non chiesta: spazio delle copie non letto ({ex.Message})");
                return false;
            }
        }

        static void Annota(string motivo)
        {
            UltimoMotivo = motivo;
            Log.Info("backup", motivo);
        }

        // --- VSS, solo quello che serve ---
        // IVssBackupComponents nasce da questa esportazione di vssapi.dll.
        [DllImport("vssapi.dll", ExactSpelling = true)]
        private static extern int CreateVssBackupComponentsInternal(out IntPtr componenti);
        [DllImport("ole32.dll", ExactSpelling = true)]
        private static extern int CoInitializeEx(IntPtr riservato, int modo);
        [DllImport("ole32.dll", ExactSpelling = true)]
        private static extern void CoUninitialize();

        // L'ordine delle slot è quello di vsbackup.h: i metodi si invocano per indice
        // attraverso la tabella dell'interfaccia.
        const int Release = 2;
        const int InitializeForBackup = 5, SetBackupState = 6, GatherWriterMetadata = 9;
        const int PrepareForBackup = 14, AbortBackup = 15, BackupComplete = 27;
        const int SetContext = 35, StartSnapshotSet = 36, AddToSnapshotSet = 37,
                  DoSnapshotSet = 38, GetSnapshotProperties = 42;
        const int AsyncWait = 4, AsyncQueryStatus = 5;

        const int ContestoBackup = 0, CopiaDiBackup = 5;             // VSS_CTX_BACKUP, VSS_BT_COPY
        const int Persistente = 0x1, SenzaRilascioAutomatico = 0x8;   // VSS_VOLSNAP_ATTR_PERSISTENT, _NO_AUTO_RELEASE
    }
}
