/*
 * Backs up chosen folders to a disk or network share, runs a Windows system image through wbadmin,
 * and keeps its settings, outcomes and run history as JSON files in the data folder. A file run
 * goes through these steps in order. RunFileBackupNow takes the one-run lock with Prendi.
 * CopiaLeCartelle lists every source with Elenca and copies changed files through a partial file
 * in CopiaUnaCartella. Concludi turns the counts into an outcome. The finally block then merges
 * that outcome into freshly loaded settings (SalvaLEsito), appends the run to the history
 * (Registra) and releases the lock (Rilascia). State shared by every instance in the process is
 * static: the _inCorso flag and the _serratura lock file stop two runs at once, and the _file lock
 * serializes access to the JSON files. The same lock and copy helpers also serve the additive
 * copy, the system image and the sample check of the copy.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BraleTra.Cervello;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Il backup dei file e l'immagine di sistema.
/// <para>
/// Le cartelle scelte si copiano sotto <see cref="PcBackupRoot"/>, una cartella per ciascuna
/// (<see cref="BackupConfig.NomiNellaCopia"/>); la prima volta tutto, poi solo i file cambiati. Con
/// le versioni accese, un file che la copia sovrascrive o toglie va prima in
/// <c>_versioni\&lt;stampo&gt;</c>, e ogni backup lascia in <c>_giorni\&lt;stampo&gt;.txt</c>
/// l'elenco dei file com'erano: da lì si rimette una data (<see cref="RipristinoPerData"/>).
/// </para>
/// <para>
/// Impostazioni ed esiti stanno in <c>backup.json</c>, le corse in <c>backup-storico.json</c>,
/// nella cartella dati. Il backup automatico è un'attività pianificata di Windows che apre
/// BraleTra con <see cref="ArgomentoOrario"/>.
/// </para>
/// </summary>
public sealed class BackupService
{
    /// <summary>L'argomento con cui l'attività pianificata apre BraleTra per il backup.</summary>
    public const string ArgomentoOrario = "--backup";
    /// <summary>
    /// Base name of the scheduled task; AttivitaDellUtente.Nome turns it into the name given to
    /// schtasks, and the same base is used to look the task up and remove it.
    /// </summary>
    public const string NomeAttivita = "BraleTra Backup";
    /// <summary>La cartella che BraleTra crea nella destinazione.</summary>
    public const string CartellaNellaDestinazione = "BraleTra-Backup";
    /// <summary>
    /// Reserved inside the computer's backup folder, so NomiDelleCartelle never gives a source
    /// folder this name.
    /// </summary>
    public const string CartellaVersioni = "_versioni";
    /// <summary>
    /// Reserved like CartellaVersioni; it holds one listing file per backup, named after the run's
    /// stamp.
    /// </summary>
    public const string CartellaGiorni = "_giorni";
    /// <summary>Come finisce il nome di un file mentre lo si copia: se la copia si ferma, lo si toglie.</summary>
    public const string Parziale = ".braletra-parziale";
    /// <summary>Dopo quanti giorni la copia si ricontrolla a campione anche senza un backup nuovo.</summary>
    public const int GiorniFraIRicontrolli = 7;
    /// <summary>
    /// Registra trims the history to this many runs, dropping the oldest first.
    /// </summary>
    private const int CorseTenute = 200;

    /// <summary>Le impostazioni o l'esito sono cambiati per mano di qualcun altro (vassoio, telefono, orario, assistente).</summary>
    public static event EventHandler? ImpostazioniCambiateDaFuori;

    /// <summary>
    /// 0 or 1, shared by every instance in the process; Prendi sets it atomically and Rilascia
    /// clears it, so two runs in one process can't overlap.
    /// </summary>
    private static int _inCorso;
    /// <summary>
    /// The lock file held open with FileShare.None for a whole run; while it is open another
    /// process can't open it, and because it is opened with DeleteOnClose, disposing it also
    /// removes it.
    /// </summary>
    private static FileStream? _serratura;
    /// <summary>
    /// Serializes reads and writes of backup.json and backup-storico.json among threads; it is
    /// static, so separate instances writing the same files also wait for each other.
    /// </summary>
    private static readonly object _file = new();
    private static readonly JsonSerializerOptions Scrittura = new() { WriteIndented = true };

    /// <summary>
    /// Evaluated again each time a path is built, so the data folder is never cached.
    /// </summary>
    private readonly Func<string> _cartellaDati;
    /// <summary>
    /// The cancellation source of the file run in progress, and null outside one; Ferma cancels
    /// through it.
    /// </summary>
    private CancellationTokenSource? _ferma;

    public BackupService() : this(() => PortablePaths.DataDir) { }

    /// <summary>Un backup che tiene impostazioni e storico in un'altra cartella dati.</summary>
    internal BackupService(Func<string> cartellaDati) => _cartellaDati = cartellaDati;

    private string FileConfig => Path.Combine(_cartellaDati(), "backup.json");
    private string FileStorico => Path.Combine(_cartellaDati(), "backup-storico.json");
    /// <summary>
    /// Prendi creates this file and keeps it open until Rilascia disposes it.
    /// </summary>
    private string FileSerratura => Path.Combine(_cartellaDati(), "backup-in-corso.lock");

    // --- l'esito dell'ultima corsa, per chi l'ha chiesta --------------------------------------

    public bool UltimoFermato { get; private set; }
    /// <summary>I file rimasti a metà quando la copia si è fermata, tolti dalla copia.</summary>
    public int ParzialiTolti { get; private set; }
    /// <summary>
    /// Set only by GiaInCorso, when a run was refused because another held the lock.
    /// </summary>
    public bool UltimoNonPartitoPercheInCorso { get; private set; }
    /// <summary>
    /// The error text of the last failed run; FraseDellEsito returns it whenever it is not empty
    /// and the run did not succeed.
    /// </summary>
    public string LastRunErrorDetail { get; private set; } = "";
    /// <summary>Una nota sulla corsa riuscita; con <see cref="UltimoEsitoConAvvisi"/> è un avviso.</summary>
    public string? LastRunNote { get; private set; }
    /// <summary>
    /// True when the run succeeded but with warnings; then LastRunNote holds the warnings instead
    /// of a plain note.
    /// </summary>
    public bool UltimoEsitoConAvvisi { get; private set; }
    /// <summary>
    /// Files skipped because another program had them open, from the last file run.
    /// </summary>
    public int SaltatiInUsoUltimo { get; private set; }
    /// <summary>
    /// The text that ends an image run, also used as its history note and as its final job message.
    /// </summary>
    public string UltimaSpiegazioneImmagine { get; private set; } = "";
    /// <summary>
    /// Files actually copied by the last run; FraseDellEsito uses zero to say the copy was already
    /// up to date.
    /// </summary>
    private int _copiatiUltimo;

    /// <summary>Una corsa del backup, come la ricorda lo storico.</summary>
    public sealed class Corsa
    {
        /// <summary>
        /// Both times are UTC, taken when the run starts and in its finally block.
        /// </summary>
        public DateTime InizioUtc { get; set; }
        public DateTime FineUtc { get; set; }
        /// <summary>"app", "vassoio", "telefono", "orario", "assistente".</summary>
        public string Origine { get; set; } = "";
        /// <summary>"file", "immagine" o "salvataggio".</summary>
        public string Tipo { get; set; } = "file";
        /// <summary>"ok", "warn", "fail" o "fermato".</summary>
        public string Esito { get; set; } = "";
        /// <summary>
        /// Copiati and Byte count only files fully copied, Errori is the number of error lines
        /// collected, and all stay zero for runs that never reached the copy.
        /// </summary>
        public int Copiati { get; set; }
        public long Byte { get; set; }
        public int SaltatiInUso { get; set; }
        public int Errori { get; set; }
        public string Nota { get; set; } = "";
    }

    // --- impostazioni -------------------------------------------------------------------------

    /// <summary>Le impostazioni salvate; quelle di partenza se non ce ne sono o non si leggono.</summary>
    public BackupConfig Load()
    {
        // Taken so a read never sees a half-written file while Salva or Registra writes under the
        // same lock.
        lock (_file)
        {
            // A missing file, unreadable JSON or any other failure ends in the default settings,
            // with a warning logged when reading failed.
            try
            {
                var path = FileConfig;
                if (File.Exists(path))
                {
                    // Deserialize yields null when the file holds the JSON literal null; that case
                    // also falls through to the defaults.
                    var c = JsonSerializer.Deserialize<BackupConfig>(File.ReadAllText(path));
                    if (c != null) return Pulito(c);
                }
            }
            catch (Exception e) { Log.Warn("backup", "impostazioni non lette: " + e.Message); }
            return new BackupConfig();
        }
    }

    /// <summary>
    /// Makes a loaded config safe to use: null strings become empty, blank folder entries are
    /// dropped, and the name map is rebuilt with a case-insensitive comparer, since the
    /// deserializer creates it with the default ordinal comparer.
    /// </summary>
    private static BackupConfig Pulito(BackupConfig c)
    {
        c.TargetPath ??= "";
        c.Username ??= "";
        c.ProtectedPassword ??= "";
        c.ImageTargetPath ??= "";
        c.LastResult ??= "";
        c.LastImageResult ??= "";
        c.UltimaVerifica ??= "";
        // For example [@"D:\Foto", " ", null] becomes [@"D:\Foto"]; trimming and removing
        // duplicates is left to GetFolders.
        c.Folders = (c.Folders ?? new List<string>()).Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
        c.NomiNellaCopia = new Dictionary<string, string>(c.NomiNellaCopia ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        return c;
    }

    /// <summary>
    /// Runs Salva on the thread pool; the IOException Salva throws when the write fails comes back
    /// through the returned task.
    /// </summary>
    public Task SalvaAsync(BackupConfig c) => Task.Run(() => Salva(c, daFuori: false));

    /// <summary>Scrive le impostazioni; da quando c'è una destinazione con delle cartelle il backup è "impostato".</summary>
    private void Salva(BackupConfig c, bool daFuori)
    {
        // A null config is ignored without writing anything.
        if (c == null) return;
        // Configured means a non-blank destination and at least one folder entry.
        bool impostato = !string.IsNullOrWhiteSpace(c.TargetPath) && c.Folders.Count > 0;
        // The time is set only the first time it becomes configured and kept afterwards; losing
        // the configuration clears it, so the next configuration starts a new time.
        if (impostato) c.ConfiguratoDaUtc ??= DateTime.UtcNow;
        else c.ConfiguratoDaUtc = null;
        lock (_file)
        {
            // Creates the data folder first, since the atomic write needs its parent directory.
            Directory.CreateDirectory(_cartellaDati());
            // AtomicFile reports failure with false, and this becomes an IOException carrying a
            // message the user can read.
            if (!AtomicFile.WriteAllText(FileConfig, JsonSerializer.Serialize(c, Scrittura)))
                throw new IOException(Loc.T("Le impostazioni del backup non si sono potute salvare.", "The backup settings couldn't be saved."));
        }
        // Listeners hear only about changes made away from the page; the page's own saves pass
        // false.
        if (daFuori) ImpostazioniCambiateDaFuori?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Solo l'esito della corsa va su disco: le impostazioni salvate nel frattempo restano.</summary>
    private void SalvaLEsito(BackupConfig corsa, bool daFuori)
    {
        // Reloads from disk and copies only the outcome fields, so any settings saved while the
        // run was going are kept rather than overwritten with the run's older copy.
        var c = Load();
        c.LastRunUtc = corsa.LastRunUtc;
        c.LastResult = corsa.LastResult;
        c.UltimoRiuscitoUtc = corsa.UltimoRiuscitoUtc;
        c.SaltatiInUso = corsa.SaltatiInUso;
        c.LastImageUtc = corsa.LastImageUtc;
        c.LastImageResult = corsa.LastImageResult;
        // Names are merged one key at a time: names given during this run are added and existing
        // entries on disk stay.
        foreach (var (k, v) in corsa.NomiNellaCopia) c.NomiNellaCopia[k] = v;
        // A failed save is only logged, so the finally blocks that call this still go on to write
        // the history and release the lock.
        try { Salva(c, daFuori); } catch (Exception e) { Log.Warn("backup", "esito non salvato: " + e.Message); }
    }

    /// <summary>
    /// Trims entries, drops blank ones and removes duplicates case-insensitively, keeping the
    /// first; for example [@"D:\Foto", @"d:\foto ", ""] gives [@"D:\Foto"].
    /// </summary>
    public IEnumerable<string> GetFolders(BackupConfig c)
        => (c?.Folders ?? new List<string>()).Where(f => !string.IsNullOrWhiteSpace(f))
            .Select(f => f.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Le cartelle in una riga: i nomi delle prime, e quante altre.</summary>
    public string FoldersSummary(BackupConfig c)
    {
        // Each folder shows as its last path segment after trailing separators are trimmed; when
        // that segment is empty, as for a drive root, the whole path is shown.
        var nomi = GetFolders(c).Select(f => Path.GetFileName(f.TrimEnd('\\', '/')) is { Length: > 0 } n ? n : f).ToList();
        if (nomi.Count == 0) return Loc.T("Nessuna cartella scelta.", "No folder chosen.");
        var prime = string.Join(", ", nomi.Take(3));
        // With five folders A to E this gives "A, B, C and 2 more" (or its Italian form); with
        // three or fewer it lists them all.
        return nomi.Count <= 3 ? prime : Loc.T("{0} e altre {1}", "{0} and {1} more", prime, nomi.Count - 3);
    }

    /// <summary>La cartella di questo computer nella destinazione.</summary>
    public string PcBackupRoot(BackupConfig c)
        => Path.Combine((c?.TargetPath ?? "").Trim(), CartellaNellaDestinazione, NomeDelComputer());

    /// <summary>
    /// Replaces every character not allowed in a file name with '_', so the machine name can be
    /// used as a folder name.
    /// </summary>
    private static string NomeDelComputer()
        => string.Concat(Environment.MachineName.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));

    /// <summary>Il nome nella copia di ogni cartella d'origine, dato una volta e poi tenuto.</summary>
    internal static Dictionary<string, string> NomiDelleCartelle(BackupConfig c, IEnumerable<string> cartelle)
    {
        // Starts from a case-insensitive copy of the saved map, so a folder keeps the name it was
        // given in earlier runs.
        var nomi = new Dictionary<string, string>(c.NomiNellaCopia ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        // Names already in use plus the two reserved folders; no new name may match any of them.
        var usati = new HashSet<string>(nomi.Values, StringComparer.OrdinalIgnoreCase) { CartellaVersioni, CartellaGiorni };
        foreach (var cartella in cartelle)
        {
            // A folder already in the map keeps its name unchanged.
            if (nomi.ContainsKey(cartella)) continue;
            var baseNome = Path.GetFileName(cartella.TrimEnd('\\', '/'));
            // A drive root has no last segment, so it becomes "Disco E" or "Drive E" from its
            // letter.
            if (string.IsNullOrEmpty(baseNome)) baseNome = Loc.T("Disco {0}", "Drive {0}", CopiaDiSalvataggio.LetteraDi(cartella).TrimEnd(':'));
            var nome = baseNome;
            // Adds a counter until the name is free: @"C:\A\Foto" then @"D:\B\Foto" become "Foto"
            // and "Foto (2)"; a source folder called _versioni becomes "_versioni (2)".
            for (int n = 2; usati.Contains(nome); n++) nome = baseNome + " (" + n + ")";
            nomi[cartella] = nome;
            usati.Add(nome);
        }
        // The map is written back into the config, so whoever saves the config afterwards keeps
        // the names; entries for folders no longer chosen stay in it.
        c.NomiNellaCopia = nomi;
        return nomi;
    }

    /// <summary>Il nome nella copia e la cartella d'origine, per rimettere i file al loro posto.</summary>
    public IReadOnlyDictionary<string, string> OriginiDellaCopia(BackupConfig c)
    {
        // Inverts the whole map, including entries kept from folders no longer chosen, and writes
        // any newly given names into c as a side effect.
        var fuori = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (origine, nome) in NomiDelleCartelle(c, GetFolders(c)))
            fuori[nome] = origine;
        return fuori;
    }

    public bool OpenBackupFolder(BackupConfig c)
    {
        var dove = PcBackupRoot(c);
        // A network destination is connected first, so that Directory.Exists can reach it.
        if (CopiaDiSalvataggio.EDiRete(dove)) CollegaAlNas(c, c.TargetPath);
        // True only when the folder exists and Apri.Cartella returns an empty string.
        return Directory.Exists(dove) && Apri.Cartella(dove).Length == 0;
    }

    // --- la destinazione ------------------------------------------------------------------------

    /// <summary>Perché la destinazione non va bene come percorso; vuoto se va bene.</summary>
    public static string ValidateTargetPath(string? dove)
    {
        // A blank path counts as valid here; CheckTarget and the copy report a missing destination
        // themselves.
        var d = (dove ?? "").Trim();
        if (d.Length == 0) return "";
        // Besides the characters .NET reports as invalid in a path, the wildcard, quote,
        // angle-bracket and pipe characters are always refused.
        if (d.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || d.IndexOfAny(new[] { '*', '?', '"', '<', '>', '|' }) >= 0)
            return Loc.T("Il percorso contiene caratteri che Windows non accetta.", "The path contains characters Windows doesn't accept.");
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Rejects a local path that is inside, or contains, the Windows folder, for example
        // @"C:\Windows\Copie"; network paths skip this check.
        if (windows.Length > 0 && PathsOverlap(d, windows) && !CopiaDiSalvataggio.EDiRete(d))
            return Loc.T("La cartella di Windows non è un posto per le copie: scegli un disco esterno o una cartella di rete.",
                         "The Windows folder is no place for copies: choose an external drive or a network folder.");
        return "";
    }

    /// <summary>Se una cartella sta dentro l'altra (o sono la stessa).</summary>
    public static bool PathsOverlap(string? a, string? b)
    {
        string Norma(string? p)
        {
            // Unifies separators and trailing backslashes and makes local rooted paths absolute,
            // so ".." segments are resolved before the paths are compared.
            var s = (p ?? "").Trim().Replace('/', '\\').TrimEnd('\\');
            // If GetFullPath fails, the path is compared as typed.
            try { if (!CopiaDiSalvataggio.EDiRete(s) && Path.IsPathRooted(s)) s = Path.GetFullPath(s).Replace('/', '\\').TrimEnd('\\'); } catch { }
            // The trailing backslash keeps @"C:\Dati2" from being taken as inside @"C:\Dati":
            // @"C:\Dati2\" does not start with @"C:\Dati\".
            return s + "\\";
        }
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        var x = Norma(a); var y = Norma(b);
        // Containment is checked in both directions and ignoring case, so equal paths also
        // overlap.
        return x.StartsWith(y, StringComparison.OrdinalIgnoreCase) || y.StartsWith(x, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Un'unità di rete collegata a una lettera.</summary>
    public static bool EUnDiscoDiRete(string? dove)
    {
        var lettera = CopiaDiSalvataggio.LetteraDi(dove);
        // Without a drive letter the path can't be a mapped drive.
        if (lettera.Length == 0) return false;
        // Asks DriveInfo about the root of the letter; any failure, such as an unknown letter,
        // counts as not a network drive.
        try { return new DriveInfo(lettera + "\\").DriveType == DriveType.Network; } catch { return false; }
    }

    /// <summary>Se la lettera è quella del disco di Windows.</summary>
    public static bool SulDiscoDiSistema(string? lettera, string? discoDiSistema)
    {
        var l = CopiaDiSalvataggio.LetteraDi(lettera);
        // Matches only when both sides give the same non-empty letter, ignoring case.
        return l.Length > 0 && string.Equals(l, CopiaDiSalvataggio.LetteraDi(discoDiSistema), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Dove va l'immagine: quella scelta, se no il disco (o la cartella di rete) della copia dei file.</summary>
    public static string DestinazioneDellImmagine(BackupConfig c)
    {
        var scelta = (c?.ImageTargetPath ?? "").Trim();
        // The separately chosen image destination wins; only when it is blank does the file
        // destination's disk or share take its place.
        if (scelta.Length > 0) return DestinazioneImmagine(scelta);
        return DestinazioneImmagine(c?.TargetPath);
    }

    /// <summary>
    /// La destinazione nella forma di Windows Backup: una lettera (<c>E:</c>) su un disco, la
    /// cartella di rete (<c>\\server\share</c>) in rete.
    /// </summary>
    public static string DestinazioneImmagine(string? dove)
    {
        var d = (dove ?? "").Trim();
        if (d.Length == 0) return "";
        // A share stays as written, without trailing backslashes; a local path is cut down to its
        // letter, and a path with no letter is returned as it is.
        if (CopiaDiSalvataggio.EDiRete(d)) return d.TrimEnd('\\');
        var lettera = CopiaDiSalvataggio.LetteraDi(d);
        return lettera.Length > 0 ? lettera : d;
    }

    /// <summary>Perché l'immagine non può partire verso la sua destinazione; vuoto se può.</summary>
    public static string PercheLImmagineNonParte(BackupConfig c)
    {
        // Checks run in a fixed order (destination, system drive, administrator rights, drive
        // ready), and only the first failing reason is returned.
        var dove = DestinazioneDellImmagine(c);
        if (dove.Length == 0) return Loc.T("Manca la destinazione: scegli dove salvare il backup.", "No destination: choose where to save the backup.");
        // The root of the Windows folder's drive, for example @"C:\"; it is compared by letter
        // only.
        var sistema = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "";
        if (SulDiscoDiSistema(dove, sistema))
            return Loc.T("L'immagine di Windows non può andare sul disco di Windows stesso: scegli un altro disco.", "The Windows image can't go on the Windows drive itself: choose another drive.");
        if (!Elevazione.Attiva())
            return Loc.T("L'immagine di sistema richiede i permessi di amministratore.", "The system image requires administrator rights.");
        if (!CopiaDiSalvataggio.EDiRete(dove))
        {
            // Here dove is a letter such as "E:", so DriveInfo looks at "E:\"; a drive that isn't
            // ready, or one DriveInfo rejects, is reported as not connected.
            try { if (!new DriveInfo(dove + "\\").IsReady) return Loc.T("Il disco {0} non è collegato.", "Drive {0} isn't connected.", dove); }
            catch { return Loc.T("Il disco {0} non è collegato.", "Drive {0} isn't connected.", dove); }
        }
        return "";
    }

    /// <summary>Se la destinazione si raggiunge e vi si può scrivere; se no, perché.</summary>
    public (bool ok, string detail) CheckTarget(BackupConfig c)
    {
        // Checks run in order (missing, malformed, network connection, then a real write), and the
        // first failing check gives the reason.
        var dove = (c?.TargetPath ?? "").Trim();
        if (dove.Length == 0) return (false, Loc.T("Manca la destinazione: scegli dove salvare il backup.", "No destination: choose where to save the backup."));
        var sbagliato = ValidateTargetPath(dove);
        if (sbagliato.Length > 0) return (false, sbagliato);
        if (CopiaDiSalvataggio.EDiRete(dove) && !CollegaAlNas(c!, dove)) return (false, _ultimoErroreRete);
        try
        {
            // Creating the destination here means a successful check may leave the destination
            // folder behind, even though no backup has run.
            Directory.CreateDirectory(dove);
            // A uniquely named probe file is written and deleted to prove the destination accepts
            // writes; any failure is turned into words by Motivo.
            var prova = Path.Combine(dove, ".braletra-prova-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(prova, "BraleTra");
            File.Delete(prova);
            return (true, "");
        }
        catch (Exception e) { return (false, Motivo(e, dove)); }
    }

    /// <summary>
    /// Filled by CollegaAlNas when it fails and read by the caller right after; it belongs to the
    /// instance, so the next call overwrites it.
    /// </summary>
    private string _ultimoErroreRete = "";

    /// <summary>Collega la cartella di rete con l'utente e la password del backup; vero se si raggiunge.</summary>
    public bool CollegaAlNas(BackupConfig c, string dove)
    {
        _ultimoErroreRete = "";
        // Reduces the path to \\server\share, since that is what net use connects.
        var condivisione = Condivisione(dove);
        if (condivisione.Length == 0) return false;
        // A share that is already reachable, for example through an existing session, counts as
        // connected without using any credentials.
        try { if (Directory.Exists(condivisione)) return true; } catch { }
        if (string.IsNullOrWhiteSpace(c?.Username))
        {
            _ultimoErroreRete = ErroriDelBackup.ReteNonCollegata(condivisione);
            return false;
        }
        // Null means the saved password could not be decrypted; an empty string means none was
        // saved and is passed on as it is.
        var password = Password(c);
        if (password == null) { _ultimoErroreRete = ErroriDelBackup.CredenzialiDaRiscrivere(); return false; }
        // Connects the share for this session only, with the saved user and password and a
        // 30-second time limit.
        var r = ProcessRunner.Run("net", new[] { "use", condivisione, password, "/user:" + c.Username, "/persistent:no" }, 30000);
        if (r.Ok) return true;
        // Takes the first standalone number of two to five digits in the combined output as the
        // code, for example 1326 from a line containing "1326"; without a match the code is 0.
        var m = Regex.Match(r.StdErr + r.StdOut, @"\b(\d{2,5})\b");
        _ultimoErroreRete = ErroriDelBackup.CollegamentoNonRiuscito(condivisione, m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0);
        return false;
    }

    /// <summary><c>\\server\share</c> da un percorso di rete più lungo.</summary>
    private static string Condivisione(string dove)
    {
        // @"\\srv\dati\backup\pc" gives @"\\srv\dati"; a path with fewer than two segments, such
        // as @"\\srv", gives "".
        var parti = (dove ?? "").Trim().TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return parti.Length >= 2 ? @"\\" + parti[0] + @"\" + parti[1] : "";
    }

    /// <summary>La password cifrata per l'utente di Windows.</summary>
    public string ProtectPassword(string password)
    {
        // The protection used below exists only on Windows, so other platforms get an exception
        // instead of a stored value.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // CurrentUser scope ties the encrypted bytes to this Windows user, so only that user can
        // decrypt them later; the Base64 text is what goes into ProtectedPassword.
        var dati = System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(password ?? ""), null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(dati);
    }

    /// <summary>La password in chiaro; null se non si decifra (salvata da un altro utente).</summary>
    private static string? Password(BackupConfig c)
    {
        // No stored password gives an empty password rather than null.
        if (string.IsNullOrEmpty(c.ProtectedPassword)) return "";
        try
        {
            // Off Windows the password can't be decrypted, so this is treated the same as a
            // password saved by another user.
            if (!OperatingSystem.IsWindows()) return null;
            var dati = System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(c.ProtectedPassword), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(dati);
        }
        catch { return null; }
    }

    // --- la pianificazione ------------------------------------------------------------------------

    /// <summary>Se l'attività pianificata del backup di questo utente è registrata in Windows.</summary>
    public bool IsScheduled() => AttivitaDellUtente.EsisteLaMia(NomeAttivita);

    /// <summary>
    /// Registra (o toglie, se il backup automatico è spento) l'attività pianificata: ogni giorno
    /// all'ora scelta, e appena possibile se a quell'ora il computer era spento.
    /// </summary>
    public bool ApplicaLaPianificazione(BackupConfig c)
    {
        bool fatto;
        // The task is registered only when automatic backup is on and a destination is set;
        // otherwise any existing task is removed.
        if (c.Enabled && !string.IsNullOrWhiteSpace(c.TargetPath))
        {
            // A unique temporary file keeps two registrations from writing the same file.
            var xml = Path.Combine(Path.GetTempPath(), "braletra-backup-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                // Written as UTF-16 to match the encoding declared in the XML header; if the
                // process path is unknown, "BraleTra.exe" is used in its place.
                File.WriteAllText(xml, AttivitaXml(c, Environment.ProcessPath ?? "BraleTra.exe"), Encoding.Unicode);
                // /f replaces a task of the same name, and success is read from the process
                // outcome.
                fatto = ProcessRunner.Run("schtasks", new[] { "/create", "/tn", AttivitaDellUtente.Nome(NomeAttivita), "/xml", xml, "/f" }, 30000).Ok;
            }
            catch (Exception e) { Log.Warn("backup", "attività pianificata non registrata: " + e.Message); fatto = false; }
            finally { try { File.Delete(xml); } catch { } }
            c.ScheduledKnown = fatto;
            // The start of automatic backup is recorded only the first time it is registered, and
            // kept on later registrations.
            if (fatto) c.AutomaticoDaUtc ??= DateTime.UtcNow;
        }
        else
        {
            AttivitaDellUtente.TogliLaMia(NomeAttivita);
            // After removal, success means the task is gone; ScheduledKnown then becomes false, or
            // null when the task still seems to exist.
            fatto = !IsScheduled();
            c.ScheduledKnown = fatto ? false : null;
            c.AutomaticoDaUtc = null;
        }
        // The config is saved in every case, with its schedule fields; a failed save is only
        // logged, and the registration result is still returned.
        try { Salva(c, daFuori: false); } catch (Exception e) { Log.Warn("backup", "pianificazione non salvata: " + e.Message); }
        return fatto;
    }

    /// <summary>La definizione dell'attività: ogni giorno all'ora scelta, recuperata se persa.</summary>
    internal static string AttivitaXml(BackupConfig c, string exe)
    {
        // Starts today at the chosen local time, with out-of-range values clamped: Hour 25 and
        // Minute -5 give 23:00.
        var inizio = DateTime.Today.AddHours(Math.Clamp(c.Hour, 0, 23)).AddMinutes(Math.Clamp(c.Minute, 0, 59));
        // Escapes characters such as & and < in the executable path, so the XML stays well-formed.
        string X(string s) => System.Security.SecurityElement.Escape(s) ?? "";
        // The task runs daily and starts later if the time was missed, and battery power neither
        // stops nor blocks it; it has a 12-hour limit, and no second copy of the task starts while
        // one is running.
        return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n"
            + "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\n"
            + "  <Triggers><CalendarTrigger><StartBoundary>" + inizio.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)
            + "</StartBoundary><Enabled>true</Enabled><ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay></CalendarTrigger></Triggers>\n"
            + "  <Settings><StartWhenAvailable>true</StartWhenAvailable><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>"
            + "<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><ExecutionTimeLimit>PT12H</ExecutionTimeLimit>"
            + "<MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy></Settings>\n"
            + "  <Actions><Exec><Command>" + X(exe) + "</Command><Arguments>" + ArgomentoOrario + "</Arguments></Exec></Actions>\n"
            + "</Task>\n";
    }

    /// <summary>Il backup al collegamento del disco, detto in una frase; vuoto se è spento.</summary>
    public string ApplicaIlDisco(BackupConfig c)
    {
        // Only builds a sentence; nothing is registered here, and the method returns "" when the
        // option is off.
        if (!c.PartiQuandoSiCollega) return "";
        // Only a destination with a drive letter qualifies; for a network destination or none at
        // all, the sentence explains this.
        var lettera = CopiaDiSalvataggio.LetteraDi(c.TargetPath);
        if (lettera.Length == 0)
            return Loc.T("Il backup al collegamento del disco vale solo per un disco esterno.", "The backup on connecting the drive only applies to an external drive.");
        return Loc.T("Quando si collega il disco {0}, il backup parte da solo.", "When drive {0} is connected, the backup starts by itself.", lettera);
    }

    /// <summary>Spegne il backup automatico; vero se l'attività non c'è più.</summary>
    public bool SpegniAutomatico()
    {
        // Works on the settings from disk, because the caller is outside the settings page;
        // ApplicaLaPianificazione also saves them, and the event then tells the page.
        var c = Load();
        c.Enabled = false;
        bool fatto = ApplicaLaPianificazione(c);
        ImpostazioniCambiateDaFuori?.Invoke(this, EventArgs.Empty);
        return fatto;
    }

    // --- una corsa alla volta ---------------------------------------------------------------------

    /// <summary>Se un backup è in corso, in questo BraleTra o in un altro.</summary>
    public static bool BackupInCorso()
    {
        // A run in this process is seen through the flag, with no file access.
        if (Volatile.Read(ref _inCorso) != 0) return true;
        try
        {
            // The lock file is looked for under PortablePaths.DataDir.
            var path = Path.Combine(PortablePaths.DataDir, "backup-in-corso.lock");
            if (!File.Exists(path)) return false;
            // Opening with FileShare.None fails with IOException while another process holds the
            // file from Prendi, and that counts as a run in progress; if the open succeeds, the
            // file was left behind and is closed at once.
            using var f = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException) { return true; }
        catch { return false; }
    }

    private bool Prendi()
    {
        // The check for other processes comes first, then the flag is set atomically; if another
        // thread set it in between, CompareExchange returns 1 and this call gives up.
        if (BackupInCorso() || Interlocked.CompareExchange(ref _inCorso, 1, 0) != 0) return false;
        try
        {
            Directory.CreateDirectory(_cartellaDati());
            // DeleteOnClose makes Rilascia's Dispose remove the file, so a finished run leaves no
            // lock file behind.
            _serratura = new FileStream(FileSerratura, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException) { Volatile.Write(ref _inCorso, 0); return false; }
        catch { /* senza serratura si va avanti: vale quella di questo processo */ }
        return true;
    }

    private static void Rilascia()
    {
        // Closing the stream also deletes the file.
        try { _serratura?.Dispose(); } catch { }
        _serratura = null;
        // The flag is cleared last, after the file is closed.
        Volatile.Write(ref _inCorso, 0);
    }

    /// <summary>Ferma la copia in corso: i file già copiati restano, quello a metà si toglie.</summary>
    public void Ferma()
    {
        // Cancels the run's source when one is set; a source already disposed at the end of a run
        // is ignored.
        try { _ferma?.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Clears the outcome properties at the start of every run, so after it they describe only that
    /// run.
    /// </summary>
    private void Azzera()
    {
        UltimoFermato = false; ParzialiTolti = 0; UltimoNonPartitoPercheInCorso = false;
        LastRunErrorDetail = ""; LastRunNote = null; UltimoEsitoConAvvisi = false; SaltatiInUsoUltimo = 0; _copiatiUltimo = 0;
    }

    private string GiaInCorso()
    {
        // Marks the refusal and returns the same message, so callers can use it directly as their
        // reason.
        UltimoNonPartitoPercheInCorso = true;
        LastRunErrorDetail = Loc.T("C'è già un backup in corso: questo non parte, per non copiare due volte gli stessi file.",
                                   "A backup is already running: this one doesn't start, so the same files aren't copied twice.");
        return LastRunErrorDetail;
    }

    // --- il backup dei file -----------------------------------------------------------------------

    /// <summary>
    /// Copia adesso le cartelle scelte nella destinazione e ne scrive l'esito e lo storico. Falso se non
    /// è riuscito, se è stato fermato (<see cref="UltimoFermato"/>) o se un altro era già in corso
    /// (<see cref="UltimoNonPartitoPercheInCorso"/>).
    /// </summary>
    public bool RunFileBackupNow(BackupConfig cfg, IProgress<int>? progress, Action<string>? passo,
        CampioneLavoro? campione = null, string origine = "app")
    {
        // Cleared before trying the lock, so a refused run shows only the refusal and not the
        // previous run's outcome.
        Azzera();
        if (!Prendi()) { GiaInCorso(); return false; }
        var corsa = new Corsa { InizioUtc = DateTime.UtcNow, Origine = origine ?? "app", Tipo = "file" };
        // The source is disposed when the method ends; _ferma is cleared in the finally block
        // first, and Ferma ignores a source that is already disposed.
        using var ferma = new CancellationTokenSource();
        _ferma = ferma;
        // Registers the job with its cancel callback, so the job can also be stopped from outside
        // this page.
        LavoriInCorso.Inizia("backup", Loc.T("Backup dei file", "File backup"), "BackupPage", corsa.Origine, ferma.Cancel);
        bool ok = false;
        string frase = "";
        try
        {
            // Each step message goes both to the caller and to the running-jobs list.
            void Passo(string s) { passo?.Invoke(s); LavoriInCorso.Avanza("backup", null, s); }
            // Progress<int> runs its handler on the synchronization context current when it was
            // created, or on the thread pool when there is none.
            var avanzamento = new Progress<int>(p => { progress?.Report(p); LavoriInCorso.Avanza("backup", p, null); });
            // Problems that are expected come back inside Conto.Problema; only unexpected failures
            // throw and land in the catch below.
            var conto = CopiaLeCartelle(cfg, avanzamento, Passo, campione, ferma.Token);
            ok = Concludi(cfg, conto, corsa);
            // The image is added only after a successful scheduled run with IncludeSystemImage
            // set, and only when ImmagineDovuta says one is due. It runs under the lock this run
            // already holds. Its result goes only into the image fields of cfg, not into ok.
            if (ok && cfg.IncludeSystemImage && corsa.Origine == "orario" && ImmagineDovuta(cfg, DateTime.UtcNow))
            {
                Passo(Loc.T("Immagine di sistema…", "System image…"));
                FaiLImmagine(cfg, null, null);
            }
            frase = FraseDellEsito(ok);
        }
        catch (Exception e)
        {
            // An unexpected failure is recorded as a failed run, both in cfg and in the history
            // entry.
            Log.Warn("backup", "backup non riuscito: " + e);
            LastRunErrorDetail = MessaggioDiErrore.PerLUtente("backup", "copia di sicurezza", e);
            cfg.LastRunUtc = DateTime.UtcNow;
            cfg.LastResult = "fail|" + LastRunErrorDetail;
            corsa.Esito = "fail";
            corsa.Nota = LastRunErrorDetail;
            frase = LastRunErrorDetail;
        }
        finally
        {
            _ferma = null;
            corsa.FineUtc = DateTime.UtcNow;
            // A stopped run leaves the saved outcome as it was, so the last real result stays
            // visible; runs not started from the app raise the change event.
            if (!UltimoFermato) SalvaLEsito(cfg, daFuori: corsa.Origine != "app");
            // Every run is written to the history, stopped ones included with the result
            // "fermato".
            Registra(corsa);
            LavoriInCorso.Finisci("backup", ok, frase);
            // The lock is released only after the outcome and history are written, so a new run
            // can't start before them.
            Rilascia();
            ImmaginiDiWindows.Dimentica();
        }
        return ok;
    }

    /// <summary>Quel che è successo in una copia.</summary>
    internal sealed class Conto
    {
        /// <summary>
        /// Not empty when the run could not get as far as copying; Concludi turns it into a
        /// failure.
        /// </summary>
        public string Problema = "";
        /// <summary>
        /// File counts every file reached; Uguali counts those already up to date, Tolti those
        /// removed from the copy, and Parziali the partial files deleted after a stop.
        /// </summary>
        public int File, Copiati, Uguali, SaltatiInUso, Parziali, Tolti, CartelleMancanti;
        /// <summary>
        /// Byte sums files fully copied, ByteTotali the sizes of all listed files, and ByteFatti
        /// the bytes counted for progress, which include skipped and unchanged files.
        /// </summary>
        public long Byte, ByteTotali, ByteFatti;
        public bool Fermato;
        public List<string> Errori = new();
        public List<string> Vuote = new();
        public List<string> Mancanti = new();
        /// <summary>
        /// The run's stamp names both its versions folder and its day file.
        /// </summary>
        public string Stampo = "";
    }

    private sealed record Voce(string Cartella, string Relativo, long Byte, long Ticks);

    private Conto CopiaLeCartelle(BackupConfig cfg, IProgress<int> progress, Action<string> passo,
        CampioneLavoro? campione, CancellationToken ct)
    {
        // The stamp uses local time in yyyy-MM-dd_HHmmss form, so ordinal string order equals time
        // order, which TieniIGiorni relies on.
        var conto = new Conto { Stampo = DateTime.Now.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture) };
        var dove = (cfg.TargetPath ?? "").Trim();
        var cartelle = GetFolders(cfg).ToList();
        if (dove.Length == 0) { conto.Problema = Loc.T("Manca la destinazione: scegli dove salvare il backup.", "No destination: choose where to save the backup."); return conto; }
        if (cartelle.Count == 0) { conto.Problema = Loc.T("Nessuna cartella da salvare.", "No folder to save."); return conto; }
        // A network destination must connect before anything is written to it; on failure the
        // reason comes from CollegaAlNas.
        if (CopiaDiSalvataggio.EDiRete(dove) && !CollegaAlNas(cfg, dove)) { conto.Problema = _ultimoErroreRete; return conto; }

        var radice = PcBackupRoot(cfg);
        try { Directory.CreateDirectory(radice); }
        catch (Exception e) { conto.Problema = Motivo(e, dove); return conto; }

        // Names given here end up in cfg, and SalvaLEsito merges them into the saved settings.
        var nomi = NomiDelleCartelle(cfg, cartelle);
        passo(Loc.T("Conto dei file da salvare…", "Counting the files to save…"));
        // Every folder is listed before any copying starts, so ByteTotali is complete and
        // percentages are correct from the first file on.
        var elenchi = new List<(string Origine, string Nome, List<(string Relativo, FileInfo Info)> File)>();
        foreach (var origine in cartelle)
        {
            // A source folder that no longer exists is not an error: it is counted and later
            // reported as a warning.
            if (!Directory.Exists(origine)) { conto.CartelleMancanti++; conto.Mancanti.Add(origine); continue; }
            var file = Elenca(origine, conto);
            // An empty source is remembered by its name in the copy, for the note on a successful
            // run.
            if (file.Count == 0) conto.Vuote.Add(nomi[origine]);
            conto.ByteTotali += file.Sum(f => f.Info.Length);
            elenchi.Add((origine, nomi[origine], file));
        }
        // If every chosen folder is missing, the run fails without touching the copy.
        if (elenchi.Count == 0) { conto.Problema = Loc.T("Nessuna delle cartelle da salvare c'è più.", "None of the folders to save exists any more."); return conto; }

        // With versions on, replaced or removed files go under _versioni\<stamp>; files no longer
        // in a source are removed from the copy only when IncrementalOnly is off.
        var opzioni = new Opzioni(cfg.KeepVersions ? Path.Combine(radice, CartellaVersioni, conto.Stampo) : null, !cfg.IncrementalOnly);
        foreach (var (origine, nome, file) in elenchi)
        {
            // A stop takes effect between folders here, and between files inside CopiaUnaCartella.
            if (ct.IsCancellationRequested) break;
            passo(Loc.T("Copia di “{0}”…", "Copying “{0}”…", nome));
            CopiaUnaCartella(file, Path.Combine(radice, nome), nome, opzioni, conto, progress, campione, ct);
        }
        conto.Fermato = ct.IsCancellationRequested;
        // The day file and the pruning of old days happen only after a run that finished without
        // being stopped, and only with versions on.
        if (!conto.Fermato && cfg.KeepVersions)
        {
            passo(Loc.T("Annoto il giorno del backup…", "Noting the backup day…"));
            ScriviIlGiorno(radice, conto.Stampo, elenchi.Select(e => (e.Nome, Path.Combine(radice, e.Nome))));
            // At least one day is always kept, even if VersionsToKeep is zero or negative.
            TieniIGiorni(radice, Math.Max(1, cfg.VersionsToKeep));
        }
        // Compresses the copy with compact on a local disk only, allowing it up to 30 minutes; its
        // result does not change the outcome of the backup.
        if (!conto.Fermato && cfg.Comprimi && OperatingSystem.IsWindows() && !CopiaDiSalvataggio.EDiRete(radice))
            ProcessRunner.Run("compact", new[] { "/c", "/s:" + radice, "/i", "/q" }, 30 * 60_000);
        return conto;
    }

    /// <summary>Come si copia: dove mettere le versioni di prima (null: non si tengono) e se togliere dalla copia quel che non c'è più.</summary>
    private sealed record Opzioni(string? Versioni, bool Rispecchia);

    /// <summary>I file di una cartella, senza quelli di sistema, collegati o non presenti in locale.</summary>
    private static List<(string Relativo, FileInfo Info)> Elenca(string origine, Conto conto)
    {
        var fuori = new List<(string, FileInfo)>();
        // Relative paths are cut from this trimmed root: with source @"D:\Foto\", the file
        // @"D:\Foto\a\b.jpg" becomes @"a\b.jpg".
        var radice = origine.TrimEnd('\\', '/');
        // An explicit stack walks the tree depth-first without recursion.
        var pila = new Stack<string>();
        pila.Push(origine);
        while (pila.Count > 0)
        {
            var cartella = pila.Pop();
            string[] file, sotto;
            // A folder that can't be read adds an error line and the walk goes on with the rest.
            try { file = Directory.GetFiles(cartella); sotto = Directory.GetDirectories(cartella); }
            catch (Exception e) { conto.Errori.Add(Riga(e, cartella)); continue; }
            foreach (var f in file)
            {
                try
                {
                    var fi = new FileInfo(f);
                    // System files, links (reparse points) and files that are not present locally
                    // are left out of the copy.
                    if ((fi.Attributes & (FileAttributes.System | FileAttributes.ReparsePoint | FileAttributes.Offline)) != 0) continue;
                    fuori.Add((f[radice.Length..].TrimStart('\\', '/'), fi));
                }
                catch { }
            }
            foreach (var d in sotto)
            {
                // Linked folders are not entered, so a link that points back up the tree can't
                // cause endless loops; a folder whose attributes can't be read is skipped.
                try { if ((new DirectoryInfo(d).Attributes & FileAttributes.ReparsePoint) != 0) continue; } catch { continue; }
                pila.Push(d);
            }
        }
        return fuori;
    }

    private static void CopiaUnaCartella(List<(string Relativo, FileInfo Info)> file, string copia, string nome,
        Opzioni o, Conto conto, IProgress<int>? progress, CampioneLavoro? campione, CancellationToken ct)
    {
        try { Directory.CreateDirectory(copia); }
        catch (Exception e) { conto.Errori.Add(Riga(e, copia)); return; }
        // Relative paths seen in the source, used to decide what the mirror step may remove from
        // the copy.
        var presenti = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (relativo, info) in file)
        {
            // A stop returns before the mirror step, so nothing is removed from the copy after a
            // stop.
            if (ct.IsCancellationRequested) return;
            // A file is recorded as present before it is copied, so a file that fails to copy is
            // still not removed from the copy as gone.
            presenti.Add(relativo);
            conto.File++;
            var dest = Path.Combine(copia, relativo);
            campione?.Su(info.FullName);
            try
            {
                var d = new FileInfo(dest);
                // A file counts as unchanged when the size matches and the write times differ by 2
                // seconds or less, so copies on file systems that round times to 2 seconds, such
                // as FAT, still match.
                if (d.Exists && d.Length == info.Length && Math.Abs((d.LastWriteTimeUtc - info.LastWriteTimeUtc).TotalSeconds) <= 2)
                {
                    conto.Uguali++;
                    // Unchanged bytes still advance the progress, so the percentage reaches the
                    // total.
                    Avanza(conto, info.Length, progress);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // The data is written to dest plus Parziale, so an interrupted copy never replaces
                // the existing copy of the file.
                var parziale = dest + Parziale;
                try
                {
                    CopiaIlFile(info, parziale, conto, progress, ct);
                }
                catch (OperationCanceledException)
                {
                    // On a stop, the partial file is deleted and counted, and the rest of this
                    // folder is left.
                    TogliParziale(parziale, conto);
                    return;
                }
                catch { TogliParziale(parziale, conto, contalo: false); throw; }
                // The copy gets the source's write time, so the next run finds it unchanged.
                File.SetLastWriteTimeUtc(parziale, info.LastWriteTimeUtc);
                // The old copy is moved to the versions, or deleted when versions are off, before
                // the new one takes its place.
                if (d.Exists) MettiDaParte(dest, Path.Combine(nome, relativo), o.Versioni);
                // The destination is free at this point, so the plain move completes the
                // replacement.
                File.Move(parziale, dest);
                conto.Copiati++;
                conto.Byte += info.Length;
                campione?.Fatti(1, info.Length);
            }
            catch (IOException e) when (InUso(e)) { conto.SaltatiInUso++; Avanza(conto, info.Length, progress); }
            catch (Exception e) { conto.Errori.Add(Riga(e, info.FullName)); Avanza(conto, info.Length, progress); }
        }
        // Quel che non c'è più nell'origine: resta nella copia, o va via (con la sua versione di prima).
        if (!o.Rispecchia || ct.IsCancellationRequested) return;
        // Takes a full list first, since the loop moves or deletes files inside the tree it walks.
        foreach (var f in Directory.EnumerateFiles(copia, "*", SearchOption.AllDirectories).ToList())
        {
            // Builds the relative path in the same form used for presenti.
            var rel = f[copia.TrimEnd('\\', '/').Length..].TrimStart('\\', '/');
            // Files still in the source and leftover partial files are skipped here.
            if (presenti.Contains(rel) || f.EndsWith(Parziale, StringComparison.OrdinalIgnoreCase)) continue;
            // A file gone from the source goes to the versions, or is deleted when versions are
            // off; the folders that held it are left in place.
            try { MettiDaParte(f, Path.Combine(nome, rel), o.Versioni); conto.Tolti++; }
            catch (Exception e) { conto.Errori.Add(Riga(e, f)); }
        }
    }

    private static void CopiaIlFile(FileInfo origine, string dest, Conto conto, IProgress<int>? progress, CancellationToken ct)
    {
        // The source is opened letting other programs keep writing to it or delete it, so files
        // open elsewhere can often still be read; reads use a 1 MiB buffer, in sequential order.
        using var da = new FileStream(origine.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20, FileOptions.SequentialScan);
        // FileMode.Create truncates a partial file left over from an earlier attempt.
        using var a = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        var buf = new byte[1 << 20];
        int n;
        while ((n = da.Read(buf, 0, buf.Length)) > 0)
        {
            // The stop is checked after every block of up to 1 MiB; the OperationCanceledException
            // thrown is handled in CopiaUnaCartella.
            ct.ThrowIfCancellationRequested();
            a.Write(buf, 0, n);
            Avanza(conto, n, progress);
        }
    }

    private static void Avanza(Conto conto, long quanti, IProgress<int>? progress)
    {
        // Progress is reported only when the whole-number percentage changes, not after every
        // block.
        int prima = Percento(conto);
        conto.ByteFatti += quanti;
        int dopo = Percento(conto);
        if (dopo != prima) progress?.Report(dopo);
    }

    /// <summary>
    /// ByteFatti 150 of ByteTotali 1000 gives 15; a zero total gives 0, and the result never goes
    /// above 100.
    /// </summary>
    private static int Percento(Conto c) => c.ByteTotali <= 0 ? 0 : (int)Math.Min(100, c.ByteFatti * 100 / c.ByteTotali);

    private static void TogliParziale(string parziale, Conto conto, bool contalo = true)
    {
        // Only deletions after a stop are counted (contalo true); a failure to delete is ignored.
        try { if (File.Exists(parziale)) { File.Delete(parziale); if (contalo) conto.Parziali++; } } catch { }
    }

    /// <summary>Sposta il file della copia fra le versioni di prima; senza versioni lo cancella.</summary>
    private static void MettiDaParte(string file, string relativo, string? versioni)
    {
        // Without versions the file is simply deleted.
        if (versioni == null) { File.Delete(file); return; }
        // The relative path starts with the folder's name in the copy, as in
        // _versioni\<stamp>\Foto\a\b.jpg.
        var dove = Path.Combine(versioni, relativo);
        Directory.CreateDirectory(Path.GetDirectoryName(dove)!);
        // Overwrite is true, so a file moved aside twice within the same run keeps its latest
        // state.
        File.Move(file, dove, true);
    }

    /// <summary>
    /// The low 16 bits of HResult hold the Windows error code; 32 and 33 are the sharing and lock
    /// violations.
    /// </summary>
    private static bool InUso(IOException e) => (e.HResult & 0xFFFF) is 32 or 33;

    /// <summary>Una riga d'errore come quelle di robocopy, col codice di Windows tra parentesi.</summary>
    private static string Riga(Exception e, string dove)
    {
        // Known exception types get a fixed code, and any other exception gets the low 16 bits of
        // its HResult.
        int codice = e is UnauthorizedAccessException ? 5
            : e is DirectoryNotFoundException ? 3
            : e is FileNotFoundException ? 2
            : e is PathTooLongException ? 206
            : e.HResult & 0xFFFF;
        // For example, an UnauthorizedAccessException on @"D:\x" gives "ERRORE 5 (0x00000005)
        // D:\x".
        return "ERRORE " + codice + " (0x" + codice.ToString("X8", CultureInfo.InvariantCulture) + ") " + dove;
    }

    private static string Motivo(Exception e, string dove)
    {
        // When ErroriDelBackup finds no plain-words form for the line, a generic sentence with the
        // exception message is used.
        var parole = ErroriDelBackup.InParoleComuni(Riga(e, dove));
        return parole.Length > 0 ? parole : Loc.T("La destinazione {0} non si può usare: {1}", "The destination {0} can't be used: {1}", dove, e.Message);
    }

    /// <summary>Scrive l'esito della corsa nelle impostazioni e in questa istanza; vero se è riuscita.</summary>
    private bool Concludi(BackupConfig cfg, Conto conto, Corsa corsa)
    {
        // Counts go into the history entry even for stopped or failed runs.
        corsa.Copiati = conto.Copiati;
        corsa.Byte = conto.Byte;
        corsa.SaltatiInUso = conto.SaltatiInUso;
        corsa.Errori = conto.Errori.Count;
        SaltatiInUsoUltimo = conto.SaltatiInUso;
        ParzialiTolti = conto.Parziali;
        _copiatiUltimo = conto.Copiati;
        // A stopped run changes nothing in cfg and returns false.
        if (conto.Fermato)
        {
            UltimoFermato = true;
            corsa.Esito = "fermato";
            return false;
        }
        // Every run that was not stopped sets LastRunUtc, whether it succeeded or failed.
        var adesso = DateTime.UtcNow;
        cfg.LastRunUtc = adesso;
        if (conto.Problema.Length > 0)
        {
            LastRunErrorDetail = conto.Problema;
            cfg.LastResult = "fail|" + conto.Problema;
            corsa.Esito = "fail";
            corsa.Nota = conto.Problema;
            return false;
        }
        var avvisi = new List<string>();
        // Only the first error line is turned into plain words, after the number of files or
        // folders that failed.
        if (conto.Errori.Count > 0)
        {
            var parole = ErroriDelBackup.InParoleComuni(conto.Errori[0]);
            avvisi.Add(Loc.N(conto.Errori.Count, "1 file o cartella non copiato", "{0} file o cartelle non copiati",
                "1 file or folder not copied", "{0} files or folders not copied") + (parole.Length > 0 ? ": " + parole : "."));
        }
        foreach (var m in conto.Mancanti)
            avvisi.Add(Loc.T("La cartella “{0}” non c'è più: è stata spostata o sta su un disco scollegato.", "The folder “{0}” is no longer there: it was moved or is on a disconnected drive.", m));
        // The run fails only when there were errors, nothing was copied or already up to date, and
        // at least one file was reached: 3 files with 3 errors fail; 3 files with 2 errors and 1
        // unchanged give a warning.
        bool tuttoFallito = conto.Errori.Count > 0 && conto.Copiati == 0 && conto.Uguali == 0 && conto.File > 0;
        cfg.SaltatiInUso = conto.SaltatiInUso;
        if (tuttoFallito)
        {
            LastRunErrorDetail = string.Join(" ", avvisi);
            cfg.LastResult = "fail|" + LastRunErrorDetail;
            corsa.Esito = "fail";
            corsa.Nota = LastRunErrorDetail;
            return false;
        }
        // The last success time moves forward for both plain and warning outcomes.
        cfg.UltimoRiuscitoUtc = adesso;
        if (avvisi.Count > 0)
        {
            UltimoEsitoConAvvisi = true;
            LastRunNote = string.Join(" ", avvisi);
            cfg.LastResult = "warn|" + LastRunNote;
            corsa.Esito = "warn";
        }
        else
        {
            // The note about empty folders appears only when there are no warnings.
            if (conto.Vuote.Count > 0)
                LastRunNote = Loc.N(conto.Vuote.Count, "La cartella “{1}” non aveva niente da copiare.", "Le cartelle {1} non avevano niente da copiare.",
                    "The folder “{1}” had nothing to copy.", "The folders {1} had nothing to copy.", string.Join(", ", conto.Vuote));
            // LastResult always has the form kind|text, with kind ok, warn or fail;
            // StatoPerLAssistente reads the text after the first '|'.
            cfg.LastResult = "ok|" + (LastRunNote ?? "");
            corsa.Esito = "ok";
        }
        corsa.Nota = LastRunNote ?? "";
        return true;
    }

    /// <summary>La frase da mostrare alla fine di una corsa.</summary>
    public string FraseDellEsito(bool ok)
    {
        // A refusal or a known error wins; next comes a stop, then a generic failure that points
        // to the page.
        if (UltimoNonPartitoPercheInCorso || (!ok && LastRunErrorDetail.Length > 0)) return LastRunErrorDetail;
        if (UltimoFermato) return Loc.T("Backup fermato.", "Backup stopped.");
        if (!ok) return Loc.T("Backup non riuscito: il motivo è nella pagina Backup e ripristino.", "Backup failed: the reason is on the Backup and restore page.");
        // 0 copied reads as already up to date, and 1 or more gives the count; any note, such as a
        // warning, is added after it.
        var frase = _copiatiUltimo == 0
            ? Loc.T("Backup completato: la copia era già aggiornata.", "Backup completed: the copy was already up to date.")
            : Loc.N(_copiatiUltimo, "Backup completato: 1 file copiato.", "Backup completato: {0} file copiati.",
                "Backup completed: 1 file copied.", "Backup completed: {0} files copied.");
        return LastRunNote is { Length: > 0 } nota ? frase + " " + nota : frase;
    }

    // --- i giorni del ripristino per data -------------------------------------------------------

    /// <summary>L'elenco dei file della copia com'è dopo questo backup: una riga per file.</summary>
    private static void ScriviIlGiorno(string radice, string stampo, IEnumerable<(string Nome, string Copia)> cartelle)
    {
        // Lists every file in the whole copy, not only the ones copied by this run, so the day
        // file describes the full state after this backup; a failure is only logged.
        try
        {
            var righe = new List<string>();
            foreach (var (nome, copia) in cartelle)
            {
                if (!Directory.Exists(copia)) continue;
                foreach (var f in Directory.EnumerateFiles(copia, "*", SearchOption.AllDirectories))
                {
                    // Leftover partial files are not part of the state and are left out.
                    if (f.EndsWith(Parziale, StringComparison.OrdinalIgnoreCase)) continue;
                    var fi = new FileInfo(f);
                    righe.Add(RipristinoPerData.RigaDelGiorno(nome, f[copia.TrimEnd('\\', '/').Length..].TrimStart('\\', '/'), fi.Length, fi.LastWriteTimeUtc.Ticks));
                }
            }
            var giorni = Path.Combine(radice, CartellaGiorni);
            Directory.CreateDirectory(giorni);
            // Named <stamp>.txt; RipristinoPerData reads the days back from these names.
            File.WriteAllLines(Path.Combine(giorni, stampo + ".txt"), righe, Encoding.UTF8);
        }
        catch (Exception e) { Log.Warn("backup", "giorno del backup non annotato: " + e.Message); }
    }

    /// <summary>
    /// Tiene gli ultimi <paramref name="quanti"/> giorni: le versioni messe da parte fino al più vecchio
    /// dei giorni tenuti non servono più a rimettere nessuno di essi.
    /// </summary>
    internal static void TieniIGiorni(string radice, int quanti)
    {
        try
        {
            // The stamps are treated oldest first: the last quanti of them are the days kept.
            var giorni = RipristinoPerData.Stampi(radice);
            if (giorni.Count <= quanti) return;
            // With 5 days and quanti 3, the last 3 are kept and the files of the first 2 are
            // deleted.
            var tenuti = giorni.Skip(giorni.Count - quanti).ToList();
            foreach (var vecchio in giorni.Take(giorni.Count - quanti))
                File.Delete(Path.Combine(radice, CartellaGiorni, vecchio + ".txt"));
            var versioni = Path.Combine(radice, CartellaVersioni);
            if (!Directory.Exists(versioni)) return;
            // A versions folder stamped S holds what run S replaced, that is, states from before
            // S; those at or before the oldest kept day are not needed for any kept day and are
            // deleted.
            foreach (var d in Directory.GetDirectories(versioni))
                if (string.CompareOrdinal(Path.GetFileName(d), tenuti[0]) <= 0) Directory.Delete(d, true);
        }
        catch (Exception e) { Log.Warn("backup", "versioni vecchie non tolte: " + e.Message); }
    }

    // --- lo storico -------------------------------------------------------------------------------

    /// <summary>Le corse del backup, dalla più vecchia.</summary>
    public List<Corsa> Storico()
    {
        lock (_file)
        {
            try
            {
                var path = FileStorico;
                // A missing or unreadable history file gives an empty list.
                return File.Exists(path) ? JsonSerializer.Deserialize<List<Corsa>>(File.ReadAllText(path)) ?? new() : new();
            }
            catch { return new List<Corsa>(); }
        }
    }

    /// <summary>
    /// Reads the history, appends the run, trims it and writes it back atomically; a failure is
    /// only logged and the run's outcome is not affected.
    /// </summary>
    private void Registra(Corsa corsa)
    {
        try
        {
            var elenco = Storico();
            elenco.Add(corsa);
            // With 201 entries, the oldest one is dropped.
            if (elenco.Count > CorseTenute) elenco = elenco.Skip(elenco.Count - CorseTenute).ToList();
            lock (_file) AtomicFile.WriteAllText(FileStorico, JsonSerializer.Serialize(elenco, Scrittura));
        }
        catch (Exception e) { Log.Warn("backup", "storico non scritto: " + e.Message); }
    }

    // --- la copia di salvataggio ------------------------------------------------------------------

    /// <summary>
    /// Copia le cartelle del backup nella destinazione, in <see cref="CopiaDiSalvataggio.Cartella"/>: aggiunge
    /// soltanto, poi ricontrolla file per file che cosa c'è davvero.
    /// </summary>
    public EsitoSalvataggio CopiaDiSalvataggioOra(BackupConfig cfg, ISet<string>? lettereDelDiscoCheCede, Action<string>? avanzamento)
    {
        var e = new EsitoSalvataggio();
        var dove = (cfg?.TargetPath ?? "").Trim();
        // Refuses when nothing is configured or when the destination is on the disk being
        // replaced, whose letters the caller passes in.
        var giudizio = CopiaDiSalvataggio.Giudica(dove, lettereDelDiscoCheCede, null);
        if (giudizio is GiudizioDestinazione.NonConfigurata or GiudizioDestinazione.SulDiscoCheCede)
        {
            e.Motivo = CopiaDiSalvataggio.Frase(giudizio, dove);
            return e;
        }
        // Only folders that exist now are copied.
        var cartelle = GetFolders(cfg!).Where(Directory.Exists).ToList();
        if (cartelle.Count == 0) { e.Motivo = Loc.T("Nessuna delle cartelle del backup si trova.", "None of the backup folders can be found."); return e; }
        // The lock is taken only after the cheap checks, so a refusal there needs no lock.
        if (!Prendi()) { e.Motivo = GiaInCorso(); return e; }
        var corsa = new Corsa { InizioUtc = DateTime.UtcNow, Origine = LavoriInCorso.OrigineCorrente, Tipo = "salvataggio" };
        try
        {
            // Returning from inside the try still releases the lock; Partita is still false here,
            // so no history entry is written.
            if (CopiaDiSalvataggio.EDiRete(dove) && !CollegaAlNas(cfg!, dove)) { e.Motivo = _ultimoErroreRete; return e; }
            // Kept under a separate folder per computer in the destination, apart from the normal
            // backup copy.
            var radice = Path.Combine(dove, CopiaDiSalvataggio.Cartella, NomeDelComputer());
            try { Directory.CreateDirectory(radice); }
            catch (Exception x) { e.Motivo = Motivo(x, dove); return e; }
            // From here on the run counts as started and is written to the history.
            e.Partita = true;
            e.Dove = CopiaDiSalvataggio.DoveInBreve(dove);
            var nomi = NomiDelleCartelle(cfg!, cartelle);
            var conto = new Conto();
            // No versions and no mirroring: files are only added or updated, and nothing is
            // removed from this copy.
            var opzioni = new Opzioni(null, false);
            foreach (var origine in cartelle)
            {
                avanzamento?.Invoke(Loc.T("Copia di “{0}”…", "Copying “{0}”…", nomi[origine]));
                var file = Elenca(origine, conto);
                conto.ByteTotali += file.Sum(f => f.Info.Length);
                // CancellationToken.None means Ferma can't stop this copy, and no percentage
                // progress is reported.
                CopiaUnaCartella(file, Path.Combine(radice, nomi[origine]), nomi[origine], opzioni, conto, null, null, CancellationToken.None);
            }
            avanzamento?.Invoke(Loc.T("Ricontrollo della copia file per file…", "Checking the copy file by file…"));
            // Compares every source with its copy, file by file, and fills the result e that
            // decides Completa.
            foreach (var origine in cartelle) CopiaDiSalvataggio.Confronta(origine, Path.Combine(radice, nomi[origine]), e);
            corsa.Copiati = conto.Copiati;
            corsa.Byte = conto.Byte;
            // A copy that is not complete is recorded as a warning rather than a failure.
            corsa.Esito = e.Completa ? "ok" : "warn";
            CopiaDiSalvataggio.Ricorda(e, DateTime.UtcNow);
            return e;
        }
        finally
        {
            corsa.FineUtc = DateTime.UtcNow;
            if (e.Partita) Registra(corsa);
            Rilascia();
        }
    }

    // --- l'immagine di sistema --------------------------------------------------------------------

    private static bool ImmagineDovuta(BackupConfig c, DateTime adessoUtc)
        => c.LastImageUtc is not { } ultima || !c.LastImageResult.StartsWith("ok", StringComparison.OrdinalIgnoreCase)
           || (adessoUtc - ultima).TotalDays >= Math.Max(1, c.GiorniImmagine) - 0.5;

    /// <summary>Fa adesso l'immagine di sistema con Windows Backup (wbadmin).</summary>
    public bool RunSystemImageNow(BackupConfig cfg, IProgress<int>? progress, IProgress<string>? racconto)
    {
        Azzera();
        UltimaSpiegazioneImmagine = "";
        // A refusal explains itself through UltimaSpiegazioneImmagine.
        if (!Prendi()) { UltimaSpiegazioneImmagine = GiaInCorso(); return false; }
        var corsa = new Corsa { InizioUtc = DateTime.UtcNow, Origine = LavoriInCorso.OrigineCorrente, Tipo = "immagine" };
        // No cancel callback is given, so the image can't be stopped from the running-jobs list.
        LavoriInCorso.Inizia("backup", Loc.T("Immagine di sistema", "System image"), "BackupPage", corsa.Origine);
        bool ok = false;
        // If FaiLImmagine throws, the finally block still saves, records and releases, and the
        // exception then propagates.
        try { ok = FaiLImmagine(cfg, progress, racconto); corsa.Esito = ok ? "ok" : "fail"; corsa.Nota = UltimaSpiegazioneImmagine; }
        finally
        {
            corsa.FineUtc = DateTime.UtcNow;
            // Saves only the outcome fields, including the image ones FaiLImmagine set on cfg.
            SalvaLEsito(cfg, daFuori: false);
            Registra(corsa);
            LavoriInCorso.Finisci("backup", ok, UltimaSpiegazioneImmagine);
            Rilascia();
            ImmaginiDiWindows.Dimentica();
        }
        return ok;
    }

    private bool FaiLImmagine(BackupConfig cfg, IProgress<int>? progress, IProgress<string>? racconto)
    {
        var perche = PercheLImmagineNonParte(cfg);
        // The attempt time is set even when the image can't start, and such a result starts with
        // fail, so ImmagineDovuta keeps it due.
        cfg.LastImageUtc = DateTime.UtcNow;
        if (perche.Length > 0)
        {
            UltimaSpiegazioneImmagine = perche;
            cfg.LastImageResult = "fail|" + perche;
            return false;
        }
        var dove = DestinazioneDellImmagine(cfg);
        // The Windows drive without its backslash, for example "C:"; "C:\" is assumed when no root
        // is found.
        var disco = (Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\").TrimEnd('\\');
        // Backs up the Windows drive and every volume needed to start Windows, without asking
        // questions.
        var argomenti = new List<string> { "start", "backup", "-backupTarget:" + dove, "-include:" + disco, "-allCritical", "-quiet" };
        // Credentials are added only for a network destination that has a user and a password that
        // decrypts to something non-empty.
        if (CopiaDiSalvataggio.EDiRete(dove) && !string.IsNullOrWhiteSpace(cfg.Username) && Password(cfg) is { Length: > 0 } pw)
        {
            argomenti.Add("-user:" + cfg.Username);
            argomenti.Add("-password:" + pw);
        }
        // Keeps the last 20 non-blank lines, used to explain a failure.
        var ultime = new List<string>();
        var r = ProcessRunner.RunReadingLinesFinoAlSilenzio("wbadmin", argomenti.ToArray(), riga =>
        {
            if (string.IsNullOrWhiteSpace(riga)) return;
            ultime.Add(riga.Trim());
            if (ultime.Count > 20) ultime.RemoveAt(0);
            racconto?.Report(riga.Trim());
            // Lines that contain a percentage update the caller's progress and the running-jobs
            // list.
            int p = ExtractPercent(riga);
            if (p >= 0) { progress?.Report(p); LavoriInCorso.Avanza("backup", p, null); }
        }, 60 * 60_000, 12 * 60 * 60_000);
        cfg.LastImageUtc = DateTime.UtcNow;
        if (r.Ok)
        {
            cfg.LastImageResult = "ok|";
            UltimaSpiegazioneImmagine = Loc.T("Immagine di sistema completata.", "System image completed.");
            return true;
        }
        if (r.TimedOut)
        {
            // When the wait ends by timeout, Windows may still be working, so the result is only a
            // warning.
            UltimaSpiegazioneImmagine = Loc.T("Windows sta ancora facendo l'immagine: il suo esito si vede al prossimo controllo.", "Windows is still making the image: its result shows at the next check.");
            cfg.LastImageResult = "warn|" + UltimaSpiegazioneImmagine;
            return false;
        }
        var testo = string.Join(" ", ultime);
        // Lack of space gets its own sentence; otherwise the last line from wbadmin is used, or
        // the exit code when there was no output.
        UltimaSpiegazioneImmagine = ImmaginiDiWindows.PerSpazio(testo)
            ? Loc.T("Sulla destinazione non c'è abbastanza spazio per l'immagine di sistema.", "There isn't enough space on the destination for the system image.")
            : Loc.T("Windows Backup non ha fatto l'immagine: {0}", "Windows Backup didn't make the image: {0}", ultime.LastOrDefault() ?? ("codice " + r.ExitCode));
        cfg.LastImageResult = "fail|" + UltimaSpiegazioneImmagine;
        return false;
    }

    /// <summary>La percentuale scritta in una riga (come "copiato (45%)" o "[== 45.0% ==]"); -1 se non c'è.</summary>
    public static int ExtractPercent(string? riga)
    {
        // Takes the last percentage in the line: "[== 45.0% ==]" gives 45, "copiato (45%) poi 60%"
        // gives 60, and "150%" gives -1.
        var m = Regex.Matches(riga ?? "", @"(\d{1,3})(?:[.,]\d+)?\s*%");
        if (m.Count == 0) return -1;
        var n = int.Parse(m[^1].Groups[1].Value, CultureInfo.InvariantCulture);
        return n <= 100 ? n : -1;
    }

    // --- il ricontrollo della copia ---------------------------------------------------------------

    /// <summary>
    /// Ricontrolla a campione la copia dopo un backup nuovo, o se l'ultimo ricontrollo è vecchio; l'esito resta
    /// nelle impostazioni (<see cref="BackupConfig.UltimaVerifica"/>).
    /// </summary>
    public void VerificaSeServe()
    {
        var c = Load();
        // Nothing is checked before a first success, without a destination, or while a run holds
        // the lock.
        if (c.UltimoRiuscitoUtc is not { } riuscito || string.IsNullOrWhiteSpace(c.TargetPath) || BackupInCorso()) return;
        // Skips the check when it is newer than the last success and less than
        // GiorniFraIRicontrolli days old; a new success or an older check runs it again.
        if (c.UltimaVerificaUtc is { } fatta && fatta >= riuscito && (DateTime.UtcNow - fatta).TotalDays < GiorniFraIRicontrolli) return;
        var radice = PcBackupRoot(c);
        // Pairs each source folder with its folder in the copy, including entries kept for folders
        // no longer chosen; any name given here is saved along with the result below.
        var coppie = NomiDelleCartelle(c, GetFolders(c)).Select(kv => (kv.Key, Path.Combine(radice, kv.Value)));
        // Checks a random sample of FileNelCampione files, judging them against the current local
        // time.
        var esito = VerificaDelBackup.Campione(coppie, DateTime.Now, VerificaDelBackup.FileNelCampione, new Random());
        // The result is kept encoded in the settings, with its time, so the next call can decide
        // whether a new check is needed.
        c.UltimaVerifica = esito.Codifica();
        c.UltimaVerificaUtc = DateTime.UtcNow;
        try { Salva(c, daFuori: false); } catch (Exception e) { Log.Warn("backup", "ricontrollo non salvato: " + e.Message); }
    }

    // --- lo stato -----------------------------------------------------------------------------------

    /// <summary>Lo stato del backup adesso: di BraleTra, dell'immagine di Windows e degli altri programmi.</summary>
    public StatoDelBackup Stato()
    {
        var c = Load();
        var adesso = DateTime.Now;
        bool stessoDisco = false;
        // Each outside source is read in its own try, so one failing piece leaves the rest of the
        // status intact.
        try { stessoDisco = CopiaDiSalvataggio.CopiaSulloStessoDisco(c.TargetPath, c.Folders); } catch { }
        ImmagineDiWindows? immagine = null;
        try { immagine = ImmaginiDiWindows.Leggi(c); } catch { }
        AltroBackup? altro = null;
        string motivo = "";
        try { altro = BackupDiAltriProgrammi.UltimoLetto; motivo = BackupDiAltriProgrammi.MotivoIndicato ?? ""; } catch { }
        string indicato = "";
        try { indicato = BackupIndicato.Attuale?.Nome ?? ""; } catch { }
        // The history is read again here and passed in with everything else.
        return StatoDelBackup.Componi(c, Storico(), immagine, altro, motivo, indicato, stessoDisco, adesso);
    }

    /// <summary>Lo stato del backup per l'assistente, con lo stesso giudizio della pagina.</summary>
    public StatoBackup StatoPerLAssistente()
    {
        var c = Load();
        var s = Stato();
        var adesso = DateTime.Now;
        // The same reckoning used for the summary, so the assistant and the page give the same
        // verdict.
        var (presente, inDifetto, frase) = ContoDelleCose.PezzoDelBackup(s, adesso);
        // A backup never successful since configuration gets its own sentence; otherwise a
        // failure's cause is the text after the first '|' in LastResult, for example the message
        // in "fail|message".
        string causa = s.MaiRiuscitoDaConfigurato(adesso) ? ContoDelleCose.FraseMaiRiuscito(s, adesso)
            : s.Esito == "fail" && c.LastResult.IndexOf('|') is int i and >= 0 ? c.LastResult[(i + 1)..] : "";
        // Read again here to mention another backup program only when it doesn't already protect
        // the computer.
        var altro = BackupDiAltriProgrammi.UltimoLetto;
        return new StatoBackup
        {
            Configurato = !string.IsNullOrWhiteSpace(c.TargetPath) && c.Folders.Count > 0,
            Automatico = s.AutomaticoAcceso,
            GiorniDallUltimo = s.UltimoBackupQualsiasi.HasValue ? s.GiorniDallUltimoRiuscito(adesso) : -1,
            Destinazione = c.TargetPath,
            DoveVaLaCopia = string.IsNullOrWhiteSpace(c.TargetPath) ? GiudizioDestinazione.NonConfigurata
                : s.CopiaSulloStessoDisco ? GiudizioDestinazione.SulloStessoDiscoDeiFile
                : CopiaDiSalvataggio.GiudicaAdesso(c.TargetPath, c.Folders),
            ProtettoDa = s.ProtettoAltrove ? s.ProtettoDa : "",
            FraseProtezione = s.ProtettoAltrove ? s.FraseProtezione(adesso) : "",
            BraleTraInDifetto = s.BraleTraInDifetto(adesso),
            MotivoIndicato = s.MotivoIndicato ?? "",
            AncheAltro = altro != null && !s.ProtettoAltrove && !string.IsNullOrWhiteSpace(altro.Nome)
                ? Loc.T("Sul computer c'è anche {0}.", "{0} is also on the computer.", altro.Nome) : "",
            Causa = causa,
            DalConto = true,
            FallitoNelConto = inDifetto,
            DaGuardareNelConto = presente,
            FraseDelConto = frase,
        };
    }
}
