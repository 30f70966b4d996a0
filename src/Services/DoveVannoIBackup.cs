using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using BraleTra.Helpers;
using static BraleTra.Helpers.Loc;

namespace BraleTra.Services;

/// <summary>
/// «Dove vanno i miei backup?»: dove vanno i file e l'immagine completa del
/// PC, quanto occupano, e se l'immagine sta riempiendo il disco.
/// </summary>
public static class DoveVannoIBackup
{
    /// <summary>
    /// Sotto questa soglia l'immagine è troppo piccola per parlarne.
    /// </summary>
    public const long MinimoPerParlarne = 5L * 1024 * 1024 * 1024; // 5 GiB

    /// <summary>
    /// L'immagine che occupa almeno metà del disco è troppo.
    /// </summary>
    public const double QuotaTroppo = 0.50;

    /// <summary>
    /// Quota di disco libero sotto la quale un'immagine che ne occupa almeno
    /// un quarto lo sta riempiendo.
    /// </summary>
    public static double LiberoPoco => 0.10;

    /// <summary>
    /// Used together with LiberoPoco: an image of at least 25% of the disk, with under 10% free,
    /// counts as filling it.
    /// </summary>
    public const double QuotaRiempie = 0.25;

    /// <summary>
    /// Riempie is checked before Troppo, so a large image on a nearly full disk gets the stronger
    /// verdict. Example: 300 GiB of images on a 1000 GiB disk with 50 GiB free gives quota 0.30 ≥
    /// 0.25 and 5% free &lt; 10%, so the result is Riempie even though it is under half.
    /// </summary>
    public static SpazioImmagini Valuta(long byteImmagini, long totale, long libero)
    {
        // Images under 5 GiB are ignored, and an unknown or zero size is treated as fine. This
        // also keeps the division below away from zero.
        if (byteImmagini < MinimoPerParlarne || totale <= 0) return SpazioImmagini.Bene;
        var quota = (double)byteImmagini / totale;
        // A negative libero means the free space wasn't read, so only the 50% rule can apply.
        if (libero >= 0 && (double)libero / totale < LiberoPoco && quota >= QuotaRiempie)
            return SpazioImmagini.Riempie;
        if (quota >= QuotaTroppo) return SpazioImmagini.Troppo;
        return SpazioImmagini.Bene;
    }

    /// <summary>
    /// La lettera di disco di un percorso, «D:», o «» se la destinazione è in
    /// rete o non è un percorso.
    /// </summary>
    public static string Disco(string? percorso)
    {
        var p = (percorso ?? "").Trim();
        // Anything shorter than two characters, or with no "X:" at the start (a UNC path such as
        // \\server, or a relative path), has no drive letter.
        if (p.Length < 2 || p[1] != ':' || !char.IsLetter(p[0])) return "";
        return char.ToUpperInvariant(p[0]) + ":";
    }

    /// <summary>
    /// Vero se l'immagine completa va su un disco locale diverso da quello
    /// dei file.
    /// </summary>
    public static bool SuUnAltroDiscoLocale(string? destinazioneFile, string? destinazioneImmagine)
    {
        // An image on the network gives an empty drive, so it never counts as "another local
        // disk". A file destination with no drive compares as different from any local one.
        var disco = Disco(destinazioneImmagine);
        return disco.Length > 0
            && !string.Equals(disco, Disco(destinazioneFile), System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Vero se su un disco locale Windows tiene le versioni vecchie senza un
    /// tetto: nessun limite, o un limite non inferiore al disco intero.
    /// </summary>
    public static bool CresconoSenzaTetto(MisuraImmagini? m)
        => m is not null
           && !m.InRete
           && m.TettoVersioni >= 0
           && (m.TettoVersioni == long.MaxValue
               || (m.TotaleDisco > 0 && m.TettoVersioni >= m.TotaleDisco));

    /// <summary>
    /// Una riga per i file: dove vanno e quanto occupano già, se misurati.
    /// </summary>
    public static string RigaFile(string? destinazione, long byteFile)
    {
        var d = (destinazione ?? "").Trim();
        if (d.Length == 0) return T("I file: nessuna destinazione scelta.", "Files: no destination chosen.");
        // A negative byteFile means it was not measured, so the size is left out instead of
        // showing a negative number.
        if (byteFile >= 0)
            return T("I file vanno in {0}: occupano {1}.", "Files go to {0}: they take {1}.", d, CleanupService.FormatBytes(byteFile));
        return T("I file vanno in {0}.", "Files go to {0}.", d);
    }

    /// <summary>
    /// Ogni quanti giorni, detto a parole.
    /// </summary>
    public static string OgniQuanto(int giorni)
        => giorni > 1 ? T("ogni {0} giorni", "every {0} days", giorni) : T("ogni giorno", "every day");

    /// <summary>
    /// Una riga per l'immagine completa del PC: dove va, quanto occupa, e se è
    /// accesa.
    /// </summary>
    /// <param name="giorni">Ogni quanti giorni Windows la rifà: 0 se non si sa,
    /// e in quel caso la riga non lo nomina.</param>
    public static string RigaImmagine(bool attiva, string? destinazione, MisuraImmagini? m, int giorni = 0)
    {
        var d = (destinazione ?? "").Trim();
        bool haImmagine = m is not null && m.ByteImmagini > 0;
        // The line reports "not turned on" only when it is off and there is also no image on disk.
        // An image that is off but was already made is still described below.
        if (!attiva && !haImmagine)
            return T("L'immagine completa del PC: non attiva.", "Full PC image: not turned on.");
        if (d.Length == 0)
            return T("L'immagine completa del PC: nessuna destinazione.", "Full PC image: no destination.");
        // On a local disk Windows writes into the WindowsImageBackup folder under the root, so the
        // full folder is shown. On the network the destination itself is shown.
        var cartella = m is not null && !m.InRete ? Path.Combine(d + "\\", "WindowsImageBackup") : d;
        var iniziale = attiva
            ? T("L'immagine completa del PC va in {0}", "The full PC image goes to {0}", cartella)
            : T("L'immagine completa del PC fatta finora è in {0}", "The full PC image made so far is in {0}", cartella);
        // Only an active image is redone, so the interval is left out when it is off or unknown
        // (giorni 0).
        var quota = attiva && giorni > 0 ? " " + T("Rifatta {0}.", "Redone {0}.", OgniQuanto(giorni)) : "";
        // A negative ByteImmagini means the size wasn't read, so the line ends without a size.
        if (m is null || m.ByteImmagini < 0) return iniziale + "." + quota;
        // Il numero delle versioni si dice solo se ce n'è più di una.
        var versioni = m.Versioni?.Count ?? 0;
        var versioniDetto = versioni > 1 ? T(" ({0} versioni)", " ({0} versions)", versioni) : "";
        return iniziale + T(": occupa {0}{1}.", ": it takes {0}{1}.", CleanupService.FormatBytes(m.ByteImmagini), versioniDetto) + quota;
    }

    /// <summary>
    /// L'avviso quando l'immagine completa va su un disco locale diverso da
    /// quello dei file. Vuoto se non è così.
    /// </summary>
    public static string AvvisoAltroDisco(string? destinazioneFile, string? destinazioneImmagine)
    {
        if (!SuUnAltroDiscoLocale(destinazioneFile, destinazioneImmagine)) return "";
        var disco = Disco(destinazioneImmagine);
        // A file destination on the network has no drive letter, so it gets a wording of its own
        // instead of naming a file drive.
        if ((destinazioneFile ?? "").Trim().StartsWith(@"\\", StringComparison.Ordinal))
            return T("Attenzione: i file vanno in rete, ma l'immagine completa va sul disco {0} di questo computer.", "Note: files go to the network, but the full image goes to drive {0} of this computer.", disco);
        return T("Attenzione: l'immagine completa non va dove vanno i file: va sul disco {0} di questo computer.", "Note: the full image doesn't go where the files go: it goes to drive {0} of this computer.", disco);
    }

    /// <summary>
    /// La domanda prima di accendere l'immagine completa del PC: se si può
    /// accendere, il titolo, cosa succederà e l'eventuale avviso di spazio.
    /// </summary>
    public static (bool Vale, string Titolo, string Frasi, string Attenzione) DomandaPerAccendere(
        string? destinazione, string? discoDiSistema, long byteStimati, long libero, long totale,
        int giorni = 7)
    {
        var d = (destinazione ?? "").Trim();
        if (d.Length == 0)
            return (false, T("Manca dove salvare l'immagine", "No place to save the image"),
                           T("Scegli prima dove salvare il backup, o un disco per l'immagine: poi la puoi accendere.", "First choose where to save the backup, or a drive for the image: then you can turn it on."), "");
        // This check comes before any text about space: a destination on the system disk is
        // refused no matter how much is free.
        if (BackupService.SulDiscoDiSistema(d, discoDiSistema))
            return (false, T("L'immagine non può stare sul disco di Windows", "The image can't go on the Windows drive"),
                           T("Windows rifiuta di salvarla sul disco che sta copiando. Scegli un altro disco per l'immagine: poi la puoi accendere.", "Windows refuses to save it on the drive it is copying. Choose another drive for the image: then you can turn it on."), "");

        bool rete = d.StartsWith(@"\\", StringComparison.Ordinal);
        string dove = rete ? d : Disco(d);
        string ogni = OgniQuanto(giorni);
        // ogni is never empty here, because OgniQuanto always returns text, so ogni[0] is always
        // safe. Its first letter is capitalised because it opens the sentence.
        string prime = T("{0}, al primo backup automatico utile, Windows rifarà la copia completa del computer in {1}, al posto della precedente: ne vedrai una sola, con la data dell'ultima. I file seguono il backup di sempre.",
                         "{0}, at the next automatic backup, Windows will redo the full copy of the computer in {1}, replacing the previous one: you will see only one, with the date of the latest. Files follow the usual backup.",
                         char.ToUpperInvariant(ogni[0]) + ogni[1..], d);
        string quante = byteStimati > 0
            ? T("Occuperà circa {0}, quanto è occupato oggi il disco di Windows", "It will take about {0}, as much as the Windows drive holds today", CleanupService.FormatBytes(byteStimati))
            : T("Occuperà quanto è occupato il disco di Windows", "It will take as much as the Windows drive holds");
        prime += " " + quante + (rete ? "." : T(", più alcune versioni vecchie che Windows tiene nascoste sullo stesso disco.", ", plus some old versions Windows keeps hidden on the same drive."));
        if (rete) prime += " " + T("In rete Windows la rifà ogni volta intera.", "Over the network Windows redoes all of it every time.");
        else if (libero >= 0) prime += " " + T("Sul disco {0} sono liberi {1}.", "Drive {0} has {1} free.", dove, CleanupService.FormatBytes(libero));

        string attenzione = "";
        // A warning needs a local disk, a free-space figure that was read, and an estimate. On the
        // network, or without those numbers, nothing is warned.
        if (!rete && libero >= 0 && byteStimati > 0)
        {
            // First the case where the image can't fit at all, then the case where it fits but
            // leaves less than 10% of the disk. Example: 100 GiB free, 80 GiB estimated, 500 GiB
            // disk: 20 < 50, so the warning shows 20 GiB left free.
            if (byteStimati > libero)
                attenzione = T("Sul disco {0} l'immagine non ci sta: non riuscirà finché non liberi spazio.", "The image doesn't fit on drive {0}: it will fail until you free up space.", dove);
            else if (totale > 0 && libero - byteStimati < totale * LiberoPoco)
                attenzione = T("L'immagine riempirebbe quasi del tutto il disco {0}: resterebbero liberi {1}.", "The image would almost fill drive {0}: {1} would be left free.", dove, CleanupService.FormatBytes(libero - byteStimati));
        }
        return (true, T("Accendere l'immagine di sistema?", "Turn on the system image?"), prime, attenzione);
    }

    /// <summary>
    /// L'avviso quando l'immagine occupa troppo del disco o lo sta riempiendo.
    /// Vuoto sotto soglia.
    /// </summary>
    public static string AvvisoSpazio(MisuraImmagini? m)
    {
        if (m is null) return "";
        var v = Valuta(m.ByteImmagini, m.TotaleDisco, m.LiberoDisco);
        if (v == SpazioImmagini.Bene) return "";
        var dove = m.InRete ? m.Destinazione : Disco(m.Destinazione);
        // TotaleDisco is greater than zero here, because Valuta returns Bene when it isn't. So the
        // percentage never divides by zero. Example: 300 GiB on 1000 GiB gives 30.
        int quota = (int)System.Math.Round(100.0 * m.ByteImmagini / m.TotaleDisco);
        var x = T("L'immagine di sistema, con le sue versioni, occupa {0} sul disco {1}, il {2}% del disco.", "The system image, with its versions, takes {0} on drive {1}, {2}% of the drive.", CleanupService.FormatBytes(m.ByteImmagini), dove, quota);
        // The free space is named only for Riempie and only when it was read; Troppo alone doesn't
        // mention it.
        var impacci = v == SpazioImmagini.Riempie && m.LiberoDisco >= 0
            ? " " + T("Restano liberi solo {0}: con così poco spazio la prossima immagine può non riuscire.", "Only {0} is left free: with so little space the next image may fail.", CleanupService.FormatBytes(m.LiberoDisco))
            : "";
        // Il limite delle versioni vecchie si dice solo su un disco locale
        // dove è stato letto.
        var canerano = m.InRete || m.TettoVersioni < 0 ? "" : CresconoSenzaTetto(m)
            ? " " + T("Su questo disco Windows tiene le versioni vecchie senza un limite.", "On this drive Windows keeps old versions without a limit.")
            : " " + T("Oltre all'ultima immagine, Windows tiene le versioni vecchie fino a {0} su questo disco.", "Besides the latest image, Windows keeps old versions up to {0} on this drive.", CleanupService.FormatBytes(m.TettoVersioni));
        return x + impacci + canerano + " " + T("Puoi scegliere quante versioni tenere, o mandare l'immagine altrove.", "You can choose how many versions to keep, or send the image somewhere else.");
    }

    // -------------------------------------------------------------------
    // Le versioni dell'immagine
    // -------------------------------------------------------------------

    /// <summary>
    /// Quante versioni di un elenco vanno tolte per lasciarne le ultime <paramref
    /// name="tieni"/>. Con meno versioni di quelle da tenere, o con «tienine 1»
    /// su un'unica, non si toglie niente.
    /// </summary>
    public static int DaTogliere(int versioni, int tieni) => System.Math.Max(0, versioni - System.Math.Max(1, tieni));

    /// <summary>
    /// La domanda prima di toglierle, in tre campi a parte perché la finestra
    /// li mette al suo posto.
    /// </summary>
    public static (string Titolo, string Detto, string Peso) Domanda(string disco, System.Collections.Generic.IReadOnlyList<VersioneImmagine>? versioni, int tieni)
    {
        int toglierne = DaTogliere(versioni?.Count ?? 0, tieni);
        // If versioni is null the counts are 0 and 0.
        int tenute = (versioni?.Count ?? 0) - toglierne;
        var titolo = N(toglierne, "Togliere 1 immagine di sistema vecchia da {1}?", "Togliere {0} immagini di sistema vecchie da {1}?", "Remove 1 old system image from {1}?", "Remove {0} old system images from {1}?", disco);
        // The list runs oldest to newest, so index toglierne is the oldest one left. It is null
        // when nothing is left or there are no versions.
        var piuVecchia = versioni is not null && toglierne < versioni.Count ? versioni[toglierne] : null;
        var primaData = piuVecchia?.Quando is DateTime quando
            ? " " + T("La più vecchia che resta è del {0}.", "The oldest one left is from {0}.", quando.ToString(Loc.FormatoData("dd/MM/yyyy HH:mm"), Loc.CulturaDelleDate))
            : "";
        var detto = N(tenute, "Resta solo la più recente.", "Restano le {0} più recenti.", "Only the most recent one is kept.", "The {0} most recent ones are kept.") + primaData + " " + T("I tuoi file e il backup dei file non vengono toccati.", "Your files and the file backup are not touched.");
        var peso = T("Le immagini tolte non si possono recuperare: da quelle date non si potrà più rimettere il PC com'era.", "Removed images can't be recovered: you will no longer be able to put the PC back as it was on those dates.");
        return (titolo, detto, peso);
    }

    /// <summary>
    /// Le versioni dell'immagine lette dall'uscita di `wbadmin get versions`,
    /// dalla più vecchia alla più recente.
    /// </summary>
    public static IReadOnlyList<VersioneImmagine> VersioniDaWbadmin(string uscita)
    {
        var trovate = new List<VersioneImmagine>();
        var viste = new HashSet<string>(StringComparer.Ordinal);
        // Repeated identifiers in the output count once. The first one seen is the one kept.
        foreach (Match mt in _identificatore.Matches(uscita ?? ""))
        {
            if (!viste.Add(mt.Value)) continue;
            int pezzoUno = int.Parse(mt.Groups["a"].Value, CultureInfo.InvariantCulture);
            int pezzoDue = int.Parse(mt.Groups["b"].Value, CultureInfo.InvariantCulture);
            int anno = int.Parse(mt.Groups["anno"].Value, CultureInfo.InvariantCulture);
            int ora = int.Parse(mt.Groups["ora"].Value, CultureInfo.InvariantCulture);
            int min = int.Parse(mt.Groups["min"].Value, CultureInfo.InvariantCulture);
            // Mese per primo, salvo che la data parli da sé (`US`).
            (int mese, int giorno) = pezzoUno <= 12 ? (pezzoUno, pezzoDue) : (pezzoDue, pezzoUno);
            DateTime? quando = null;
            // The text is treated as UTC and turned into local time. An impossible date, such as
            // month 14 or 31/02, leaves Quando null instead of throwing.
            try { quando = new DateTime(anno, mese, giorno, ora, min, 0, DateTimeKind.Utc).ToLocalTime(); }
            catch (System.ArgumentOutOfRangeException) { }
            trovate.Add(new VersioneImmagine(mt.Value, quando));
        }
        // Versions with no date sort as MinValue, so they come first as the oldest.
        return trovate.OrderBy(v => v.Quando ?? System.DateTime.MinValue).ToList();
    }

    /// <summary>
    /// Quanto pesa una cartella, -1 se non c'è o non si legge.
    /// </summary>
    public static long MisuraIFile(string cartellaDelPc, CancellationToken ct)
    {
        try
        {
            // Cancellation, access or I/O errors while summing return -1, like a missing folder.
            // So -1 never tells "missing" from "unreadable".
            return string.IsNullOrWhiteSpace(cartellaDelPc) || !Directory.Exists(cartellaDelPc)
                ? -1
                : DirectorySize.Bytes(cartellaDelPc, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            return -1;
        }
    }

    public static MisuraImmagini MisuraLeImmagini(string destinazione, CancellationToken ct, bool conVersioni = true)
    {
        var m = new MisuraImmagini { Destinazione = destinazione ?? "", InRete = (destinazione ?? "").StartsWith(@"\\", StringComparison.Ordinal) };
        // An empty destination returns a measure with only the defaults, and no reading is
        // attempted.
        if (m.Destinazione.Length == 0) return m;
        try
        {
            var cartella = Path.Combine(m.Destinazione + "\\", "WindowsImageBackup");
            // A missing WindowsImageBackup folder counts as 0 bytes and an unreadable one as -1.
            // Versions are read only for a positive size.
            m.ByteCartella = Directory.Exists(cartella) ? DirectorySize.Bytes(cartella, ct) : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            m.ByteCartella = -1;
        }
        var spazio = MisuraSpazio.Leggi(m.Destinazione + "\\");
        if (spazio.Misurato)
        {
            // A total that is zero or unknown leaves TotaleDisco at its default, so Valuta treats
            // it as unknown.
            if (spazio.TotaleGb > 0) m.TotaleDisco = (long)(spazio.TotaleGb * 1024d * 1024 * 1024);
            m.LiberoDisco = (long)(spazio.UsabiliGb * 1024d * 1024 * 1024);
        }
        // Shadow copies are read only on local volumes, which are looked up by drive letter.
        if (!m.InRete) LeggiLeCopieShadow(m);
        if (conVersioni && m.ByteCartella > 0) m.Versioni = LeggiLeVersioni(m.Destinazione);
        return m;
    }

    /// <summary>
    /// Quanto pesano le copie shadow salvate sul disco dell'immagine, e il loro
    /// tetto, letti da `Win32_ShadowStorage`.
    /// </summary>
    private static void LeggiLeCopieShadow(MisuraImmagini m)
    {
        try
        {
            var guid = "";
            using (var st1 = new System.Management.ManagementObjectSearcher(
                       "root\\cimv2",
                       "SELECT DeviceID FROM Win32_Volume WHERE DriveLetter = '" + Disco(m.Destinazione) + "'"))
                foreach (System.Management.ManagementObject o in st1.Get())
                    using (o) guid = GuidDelVolume(o["DeviceID"] as string);
            // With no volume found, ByteVersioniDiPrima and TettoVersioni are not set.
            if (guid.Length == 0) return;
            long usata = 0;       // somma di UsedSpace di tutte le copie salvate su questo volume
            long tetto = -1;      // MaxSpace delle copie del volume stesso
            using (var st2 = new System.Management.ManagementObjectSearcher(
                       "root\\cimv2",
                       "SELECT Volume, DiffVolume, UsedSpace, MaxSpace FROM Win32_ShadowStorage"))
                foreach (System.Management.ManagementObject o in st2.Get())
                    using (o)
                    {
                        // Only storage whose DiffVolume is this volume is counted. That includes
                        // the copies of other volumes saved here.
                        var diff = GuidDelVolume(o["DiffVolume"] as string);
                        if (string.Equals(diff, guid, System.StringComparison.OrdinalIgnoreCase))
                        {
                            // The unsigned values are clamped to long.MaxValue so the conversion
                            // to long doesn't overflow.
                            usata += (long)System.Math.Min((ulong)long.MaxValue, System.Convert.ToUInt64(o["UsedSpace"], CultureInfo.InvariantCulture));
                            var sorgente = GuidDelVolume(o["Volume"] as string);
                            // The limit is taken only from this volume's own copies. A value of
                            // long.MaxValue or more is stored as long.MaxValue, which
                            // CresconoSenzaTetto reads as "no limit".
                            if (string.Equals(sorgente, guid, System.StringComparison.OrdinalIgnoreCase))
                            {
                                var max = System.Convert.ToUInt64(o["MaxSpace"], CultureInfo.InvariantCulture);
                                tetto = max >= (ulong)long.MaxValue ? long.MaxValue : (long)max;
                            }
                        }
                    }
            m.ByteVersioniDiPrima = usata;
            m.TettoVersioni = tetto;
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or UnauthorizedAccessException
            or System.Runtime.InteropServices.COMException or InvalidCastException
            or FormatException or OverflowException)
        {
            // WMI or conversion errors are only logged, leaving the earlier values in the measure.
            Log.Warn("backup", "copie shadow del disco dell'immagine non lette: " + ex.Message);
        }
    }

    /// <summary>
    /// Il GUID del volume (<c>Volume{...}</c>) contenuto in un testo come
    /// «<c>\\?\Volume{…}\</c>», «» se non c'è.
    /// </summary>
    internal static string GuidDelVolume(string? testo)
    {
        try
        {
            // The one-second limit stops a long text from blocking; a timeout gives "" just as no
            // match does.
            var m = System.Text.RegularExpressions.Regex.Match(
                testo ?? "", @"Volume\{[0-9a-fA-F\-]+\}",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                System.TimeSpan.FromSeconds(1));
            return m.Success ? m.Value : "";
        }
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { return ""; }
    }

    private static IReadOnlyList<VersioneImmagine>? LeggiLeVersioni(string destinazione)
    {
        var res = ProcessRunner.Run("wbadmin.exe", new[]
        {
            "get", "versions", "-backupTarget:" + destinazione,
        }, timeoutMs: 60000);
        // When wbadmin fails, Versioni is null rather than empty, so the caller can tell "not
        // read" from "no versions".
        if (!res.Ok)
        {
            Log.Info("backup", "versioni dell'immagine non lette: " + ProcessRunner.Describe(res));
            return null;
        }
        try { return VersioniDaWbadmin(res.StdOut); }
        catch (RegexMatchTimeoutException)
        {
            Log.Info("backup", "versioni dell'immagine non lette: tempo massimo della lettura");
            return null;
        }
    }

    /// <summary>
    /// Lascia soltanto le ultime <paramref name="tieni"/> immagini della
    /// destinazione con `wbadmin delete backup -keepVersions`. Restituisce «»
    /// se è riuscito, altrimenti il dettaglio dell'errore.
    /// </summary>
    public static string TieniLeUltime(string destinazione, int tieni)
    {
        // Never less than 1, matching DaTogliere, so the command can't be asked to keep zero
        // versions.
        var n = System.Math.Max(1, tieni);
        // The limit is thirty minutes, because deleting images can take a long time.
        var res = ProcessRunner.Run("wbadmin.exe", new[]
        {
            "delete", "backup",
            "-keepVersions:" + n.ToString(CultureInfo.InvariantCulture),
            "-backupTarget:" + destinazione,
            "-quiet",
        }, timeoutMs: 30 * 60 * 1000);
        Log.Info("backup", "immagini vecchie: tenute le ultime " + n + " su "
            + destinazione + " -> " + ProcessRunner.Describe(res));
        if (res.Ok) return "";
        var dettaglio = (res.StdOut + " " + res.StdErr).Trim();
        // The text wbadmin printed is preferred; the process description is used only when it
        // printed nothing.
        return dettaglio.Length > 0 ? dettaglio : ProcessRunner.Describe(res);
    }

    /// <summary>
    /// Matches dates like "4/5/2024-9:30" or "4/5/2024-9.30". The whole match is used as the
    /// version identifier.
    /// </summary>
    private static readonly Regex _identificatore = new(
        @"\b(?<a>\d{1,2})/(?<b>\d{1,2})/(?<anno>\d{4})-(?<ora>\d{1,2})[:.](?<min>\d{2})\b",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant,
        System.TimeSpan.FromSeconds(1));
}
