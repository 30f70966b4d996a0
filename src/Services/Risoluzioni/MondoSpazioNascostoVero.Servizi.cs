using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

public sealed partial class MondoSpazioNascostoVero
{
    /// <summary>ibernazione (GB) e stato dell’ibernazione.</summary>
    public (double Ibernazione, bool? Abilitata) Ibernazione()
    {
        bool? abilitata = null;
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Power");
            // Null when the value is missing or unreadable; the file size is reported
            // independently.
            if (k?.GetValue("HibernateEnabled") is int v) abilitata = v != 0;
        }
        catch { }
        return (GbDelFile(Path.Combine(RadiceDiSistema, "hiberfil.sys")), abilitata);
    }

    /// <remarks>
    /// Il pagefile non sta per forza sulla radice del sistema: il numero è la somma su tutti
    /// i dischi fissi, altrimenti -1 - mai zero al posto del non sapere.
    /// </remarks>
    public double PagingGb()
    {
        double gb = 0;
        bool letto = false;
        try
        {
            foreach (var d in System.IO.DriveInfo.GetDrives()
                         .Where(x => x.DriveType == DriveType.Fixed && x.IsReady))
            {
                double g = GbDelFile(Path.Combine(d.RootDirectory.FullName, "pagefile.sys"));
                // Drives without a readable pagefile are skipped rather than counted as zero.
                if (g < 0) continue;
                gb += g;
                letto = true;
            }
        }
        catch { }
        return letto ? gb : -1;
    }

    /// <summary>$WINDOWS.~BT + $WINDOWS.~WS in radice: i resti di un aggiornamento.</summary>
    public double FileInstallazioneGb()
    {
        try
        {
            long tot = 0;
            foreach (string nome in new[] { "$Windows.~BT", "$Windows.~WS" })
            {
                string d = Path.Combine(RadiceDiSistema, nome);
                // A missing folder adds nothing, so the result is 0 rather than -1 when neither
                // exists.
                if (Directory.Exists(d)) tot += BytesRicordati(d);
            }
            return tot / (1024.0 * 1024 * 1024);
        }
        catch { return -1; }
    }

    /// <remarks>
    /// MEMORY.DMP più la cartella LiveKernelReports.
    /// </remarks>
    public double DumpGb()
    {
        try
        {
            string cartella = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string dmp = Path.Combine(cartella, "MEMORY.DMP");
            // A missing dump counts as 0 bytes.
            long tot = File.Exists(dmp) ? new FileInfo(dmp).Length : 0;
            string live = Path.Combine(cartella, "LiveKernelReports");
            if (Directory.Exists(live)) tot += BytesRicordati(live);
            return tot / (1024.0 * 1024 * 1024);
        }
        catch { return -1; }
    }

    /// <summary>La cartella della versione precedente di Windows.</summary>
    public double WindowsOldGb()
    {
        string cartella = Path.Combine(RadiceDiSistema, "Windows.old");
        // Absent Windows.old is 0 GB, while WindowsOldGiorni reports -1 for the same case.
        try { return Directory.Exists(cartella) ? BytesRicordati(cartella) / (1024.0 * 1024 * 1024) : 0; }
        catch { return -1; }
    }

    /// <summary>
    /// Una misura vale solo se la cartella non è stata ritoccata da quando è stata presa
    /// e se non è più vecchia di tre giorni.
    /// </summary>
    internal static bool RicordoValido(DateTime creataOra, DateTime scrittaOra,
        DateTime creataAllora, DateTime scrittaAllora, DateTime misurataIl, DateTime adesso)
    {
        if (creataOra != creataAllora || scrittaOra != scrittaAllora) return false;
        // A measure dated in the future (clock moved back) is rejected, not trusted forever.
        return misurataIl <= adesso && (adesso - misurataIl).TotalHours < 72;
    }

    private static long BytesRicordati(string cartella)
    {
        var info = new DirectoryInfo(cartella);
        var creata = info.CreationTimeUtc;
        var scritta = info.LastWriteTimeUtc;
        var oggi = DateTime.UtcNow;
        // The lock is not held during the folder walk, so two callers may measure the same folder
        // at once; the last write wins.
        lock (_misureRicordate)
            if (_misureRicordate.TryGetValue(cartella, out var ricordo) &&
                RicordoValido(creata, scritta, ricordo.Creata, ricordo.Scritta, ricordo.Misurata, oggi))
                return ricordo.Bytes;

        // Stamps are taken before the walk, so changes during it invalidate the entry on the next
        // pass.
        long bytes = DirectorySize.Bytes(cartella);
        lock (_misureRicordate)
            _misureRicordate[cartella] = (creata, scritta, oggi, bytes);
        return bytes;
    }

    public int GiorniPerTornareIndietro()
    {
        // Il conto sta su SYSTEM\Setup, letto dalla vista a 64 bit del registro.
        try
        {
            using var nativo = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var k = nativo.OpenSubKey(@"SYSTEM\Setup");
            // -1 when the value is missing or not a DWORD.
            return k?.GetValue("UninstallWindow") is int g ? g : -1;
        }
        catch { return -1; }
    }

    public int WindowsOldGiorni()
    {
        string cartella = Path.Combine(RadiceDiSistema, "Windows.old");
        try
        {
            if (!Directory.Exists(cartella)) return -1;
            // Dalla data di creazione della cartella.
            var quando = Directory.GetCreationTime(cartella);
            // Clamped to 0 so a creation time ahead of the clock doesn't give negative days.
            return Math.Max(0, (int)Math.Floor((DateTime.Now - quando).TotalDays));
        }
        catch { return -1; }
    }

    public (double Liberi, double Totale) DiscoDiSistema()
    {
        var d = SpazioDisco.Leggi(RadiceDiSistema);
        return d != null ? (d.LiberiGb, d.TotaleGb) : (-1, -1);
    }

    public EsitoComando PulisciComponenti(Action<string> avanzamento)
    {
        try
        {
            // Il limite è di 30 minuti; sforato, il processo viene lasciato finire.
            var esito = ProcessRunner.Run("dism.exe",
                ["/Online", "/Cleanup-Image", "/StartComponentCleanup"], 30 * 60 * 1000,
                false, null, true);
            // After any cleanup attempt the old analysis is discarded in memory and on disk; the
            // -1 written here makes LeggiMisuraDalDisco ignore the file.
            lock (_lucchetto)
            {
                _ultima = null;
                _quando = DateTime.MinValue;
                ScriviMisuraSuDisco((-1, -1, false), DateTime.MinValue);
            }
            return new EsitoComando
            {
                Codice = esito.TimedOut ? -1 : esito.ExitCode,
                Uscita = (esito.StdOut + " " + esito.StdErr).Trim(),
                Avviato = !esito.StartFailed,
                // Sforato il limite, la pulizia può essere ancora al lavoro.
                AncoraAlLavoro = esito.TimedOut && esito.LasciatoFinire,
            };
        }
        catch (Exception ex)
        {
            return new EsitoComando { Codice = -1, Uscita = ex.Message, Avviato = false };
        }
    }
}
