/*
 * Detects whether another backup program is active on this computer and, when one is, names it and
 * records when it last succeeded. Clues come from services, processes, scheduled tasks and
 * uninstall registry entries, or from the Lettore hook. Decidi ranks those clues and picks one.
 * Cerca wraps that choice in a ten-minute cache guarded by a single lock, and falls back to a
 * backup the user indicated by hand. It then fills in the last success from the diary or the Task
 * Scheduler. A call from the window's dispatcher thread never reads: it starts a background search
 * and answers from the cache.
 */
using System.IO;
namespace BraleTra.Services;

using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using BraleTra.Helpers;
using System.IO;

public static class BackupDiAltriProgrammi
{
    /// <summary>
    /// Label given to the Windows backup task in LeggiDalComputer; DiWindowsOBraleTra tests it
    /// before its Microsoft rules, so that entry is not excluded.
    /// </summary>
    private const string BackupDiWindows = "Backup di Windows";

    /// <summary>
    /// When set, it replaces LeggiDalComputer as the source of clues. Cerca then skips the diary
    /// and the Task Scheduler, and takes the last success and the destination from the two hooks
    /// below.
    /// </summary>
    internal static Func<List<IndizioDiBackup>> Lettore;


    /// <summary>
    /// Result of the last completed search. It counts only when _quando is not MinValue, because
    /// null also means "nothing found".
    /// </summary>
    private static AltroBackup _ultimo;

    /// <summary>
    /// Set by LeggiDalComputer when a source fails. Cerca resets it and reads it on the same thread
    /// that runs the reader, so the thread-static flag matches that one read.
    /// </summary>
    [ThreadStatic]
    private static bool _incompleta;

    /// <summary>
    /// UTC time of the last completed search. MinValue means no search has completed yet, and
    /// Cerca, UltimoLetto and Dimentica all rely on that sentinel.
    /// </summary>
    private static DateTime _quando = DateTime.MinValue;

    /// <summary>
    /// Guards every cache field below. It is held only briefly and never while the computer is
    /// being read.
    /// </summary>
    private static readonly object _porta = new();
    private static readonly TimeSpan Validita = TimeSpan.FromMinutes(10);
    /// <summary>
    /// True while a background search started from the dispatcher thread is still running, so that
    /// a second one is not queued.
    /// </summary>
    private static bool _inRicerca;
    /// <summary>
    /// Records that a dispatcher-thread call answered without reading. The first real result then
    /// counts for invalidation even though _quando is still MinValue.
    /// </summary>
    private static bool _rispostoSenzaLeggere;
    /// <summary>
    /// Starts true, so nothing is reported as incomplete before any read has happened.
    /// </summary>
    private static bool _completa = true;

    /// <summary>
    /// Why the hand-indicated backup does not protect. It is filled only when no program was
    /// detected.
    /// </summary>
    private static string _motivoIndicato = "";
    /// <summary>
    /// Test hook that maps a task reference to its last success, used instead of the Task
    /// Scheduler.
    /// </summary>
    internal static Func<string, DateTime?> UltimaRiuscitaPerProve;
    /// <summary>
    /// Test hook that maps a program name to its destination, used instead of the diary.
    /// </summary>
    internal static Func<string, string> DestinazionePerProve;

    //------------------------------------------------------------------ scelta

    public static AltroBackup Decidi(IEnumerable<IndizioDiBackup> indizi, string cartellaWindows = null)
    {
        // A null sequence means there are no clues, so nothing is found.
        if (indizi == null)
        {
            return null;
        }

        // Nulls are dropped. The list keeps the Programma entries because NomeDa and AttivitaDello
        // still search them.
        var tutti = indizi.Where(i => i != null).ToList();
        // Normalised to lower case without a trailing backslash so the prefix test can add one.
        // Example: "C:\Windows\" becomes "c:\windows".
        var win = (cartellaWindows ?? Environment.GetFolderPath(Environment.SpecialFolder.Windows) ?? "")
            .Trim().TrimEnd('\\').ToLowerInvariant();

        IndizioDiBackup trovato = null;
        foreach (var i in tutti)
        {
            // Installed programs are never chosen, because they only supply the name. Inactive
            // entries, entries with no backup wording, and entries belonging to Windows or
            // BraleTra are skipped.
            if (!i.Attivo || i.Origine == IndizioDiBackup.Tipo.Programma || !DiceBackup(i) || DiWindowsOBraleTra(i, win))
            {
                continue;
            }
            // A lower Peso wins: service 0, task 1, process 2. On equal weight, an entry whose
            // name, reference or file name says "backup" replaces one that does not. Otherwise the
            // first entry found stays. Example: a valid service "Foo" beats a valid task "Foo
            // backup" because 0 < 1.
            if (trovato == null || Peso(i.Origine) < Peso(trovato.Origine) ||
                (Peso(i.Origine) == Peso(trovato.Origine) && DiceLaParola(i) && !DiceLaParola(trovato)))
            {
                trovato = i;
            }
        }
        if (trovato == null)
        {
            return null;
        }

        // Attivita is filled even when a service or process is chosen, so Cerca can still ask the
        // Task Scheduler for its last run.
        return new AltroBackup
        {
            Nome = NomeDa(trovato, tutti),
            Come = Come(trovato.Origine),
            Attivita = AttivitaDello(trovato, tutti, win),
        };
    }

    /// <summary>
    /// Gives the scheduled-task reference for the chosen clue. A task returns its own reference.
    /// For any other clue, it takes the first brand key found in the clue's text, or else its first
    /// word, and returns the first active, backup-worded, non-Windows task whose text contains it.
    /// It returns "" when there is no key or no such task.
    /// </summary>
    internal static string AttivitaDello(IndizioDiBackup trovato, List<IndizioDiBackup> tutti, string win)
    {
        if (trovato.Origine == IndizioDiBackup.Tipo.Attivita)
        {
            return trovato.Riferimento ?? "";
        }
        // Il programma senza il backup: "Carbonite Safe Care Service" -> l'attivita' "Carbonite ...".
        var t = (trovato.Nome + " " + Path.GetFileName(trovato.Percorso ?? "") + " " + trovato.Editore).ToLowerInvariant();
        // FirstOrDefault on the tuple array gives a default tuple whose Chiave is null, which is
        // why ?? falls back to the first word.
        var chiave = (Marchi.FirstOrDefault(m => t.Contains(m.Chiave)).Chiave ?? PrimaParola(trovato.Nome)).ToLowerInvariant();
        if (chiave.Length == 0)
        {
            return "";
        }
        return tutti.FirstOrDefault(i => i.Origine == IndizioDiBackup.Tipo.Attivita && i.Attivo && DiceBackup(i) && !DiWindowsOBraleTra(i, win) &&
                (i.Nome + " " + Path.GetFileName(i.Percorso ?? "") + " " + i.Editore).ToLowerInvariant().Contains(chiave))?.Riferimento ?? "";
    }

    /// <summary>
    /// Returns the run time only when the result code is 0. A missing time, a year before 2000, a
    /// missing code or any other code gives null. Example: a run in 2023 with code 0 returns that
    /// time, and the same run with code 1 returns null.
    /// </summary>
    internal static DateTime? UltimaRiuscitaDa(DateTime? ultimaEsecuzione, long? esito)
    {
        // Un valore senza senso non fa bella figura: nessuna ultima riuscita e niente controllo.
        if (ultimaEsecuzione is not { Year: >= 2000 } || esito == null)
        {
            return default;
        }
        // Task Scheduler: l'attivita' non ha ancora girato, o e' in corso - non e' un errore.
        // Per l'ultima riuscita restano com'erano, non si muovono ne' in un senso ne' nell'altro.
        if (Array.IndexOf(EsitiNeutri, (uint)esito.Value) >= 0)
        {
            return default;
        }
        return esito.Value == 0 ? ultimaEsecuzione : default;
    }

    /// <summary>
    /// Each key is matched as a lower-case substring of the name, file name and publisher text. The
    /// first match in array order wins. Nome is the display name used when no installed program
    /// supplies a better one.
    /// </summary>
    private static readonly (string Chiave, string Nome)[] Marchi =
    {
        ("veeam", "Veeam"), ("acronis", "Acronis"), ("macrium", "Macrium Reflect"),
        ("shadowprotect", "ShadowProtect"), ("backblaze", "Backblaze"), ("carbonite", "Carbonite"),
        ("crashplan", "CrashPlan"), ("duplicati", "Duplicati"), ("cobian", "Cobian Backup"),
        ("aomei", "AOMEI Backupper"), ("easeus", "EaseUS Todo Backup"), ("nakivo", "NAKIVO"),
        ("idrive", "IDrive"), ("iperius", "Iperius Backup"), ("urbackup", "UrBackup"),
        ("bareos", "Bareos"), ("bacula", "Bacula"), ("commvault", "Commvault"),
        ("veritas", "Veritas Backup Exec"), ("arcserve", "Arcserve"), ("datto", "Datto"),
        ("paragon", "Paragon Backup"), ("genie timeline", "Genie Timeline"),
        ("synology active", "Synology Active Backup"), ("netbak", "QNAP NetBak Replicator"),
        ("restic", "restic"), ("kopia", "Kopia"),
    };

    // Niente VSS, niente le caratteristiche di Windows: sono backup, ma non di un'altra marca.
    private static readonly string[] Escluse = { "shadow copy", "vss", "windows backup monitor" };

    /// <summary>
    /// Task Scheduler result codes treated as neither success nor failure, as UltimaRiuscitaDa
    /// explains.
    /// </summary>
    private static readonly uint[] EsitiNeutri = { 267009u, 267011u, 267045u, 267014u, 2147946720u };

    /// <summary>
    /// Uses the same normalisation of the Windows folder as Decidi, for callers that have only a
    /// single clue.
    /// </summary>
    internal static bool DiWindowsOBraleTraPubblica(IndizioDiBackup i, string cartellaWindows = null)
    {
        var win = (cartellaWindows ?? Environment.GetFolderPath(Environment.SpecialFolder.Windows) ?? "")
            .Trim().TrimEnd('\\').ToLowerInvariant();
        return DiWindowsOBraleTra(i, win);
    }

    /// <summary>
    /// True if the text contains "backup" anywhere, or a brand key at the start or after a
    /// character that is not a lower-case letter or digit. The match is case-sensitive, so callers
    /// pass lower-case text. Example: key "abc" matches "x abc" and "abcd" but not "xabc".
    /// </summary>
    internal static bool DiceBackupNelTesto(string t)
    {
        t = t ?? "";
        return t.Contains("backup") ||
               Marchi.Any(m => Regex.IsMatch(t, "(^|[^a-z0-9])" + Regex.Escape(m.Chiave)));
    }

    //------------------------------------------------------------------ chi e' chi

    private static bool DiceBackup(IndizioDiBackup i) =>
        DiceBackupNelTesto((i.Nome + " " + Path.GetFileName(i.Percorso ?? "") + " " + i.Editore).ToLowerInvariant());

    /// <summary>
    /// The checks run in order and the first decisive one wins. Own-name text or path, or a path
    /// inside the Windows folder, excludes the entry. The Windows backup label is then kept. Names
    /// under "Microsoft\" and Microsoft publishers are excluded, and last come the excluded words.
    /// An empty cartellaWindows turns the folder test off.
    /// </summary>
    private static bool DiWindowsOBraleTra(IndizioDiBackup i, string cartellaWindows)
    {
        var nome = (i.Nome ?? "").Trim();
        var testo = (nome + " " + i.Editore).ToLowerInvariant();
        // Surrounding quotes are trimmed so a quoted command path still begins with the folder.
        var percorso = (i.Percorso ?? "").Trim().Trim('"').ToLowerInvariant();

        if (testo.Contains("braletra") || percorso.Contains("braletra"))
        {
            return true;
        }
        // Appending "\" keeps a sibling such as "c:\windowsold\x.exe" from matching "c:\windows".
        if (cartellaWindows.Length > 0 && percorso.StartsWith(cartellaWindows + "\\", StringComparison.Ordinal))
        {
            return true;
        }
        // "Backup di Windows" e' il backup di Windows. Si riconosce da li' e non da dove
        // gira il processo: quell'etichetta l'abbiamo messa noi, e veniva esclusa a se' stessa.
        if (nome == BackupDiWindows)
        {
            return false;
        }
        if (nome.StartsWith(@"Microsoft\", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if ((i.Editore ?? "").IndexOf("microsoft", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }
        return Escluse.Any(e => testo.Contains(e));
    }

    /// <summary>
    /// Any origin other than service or task gets 2. In practice that means processes, because
    /// Decidi drops installed programs first.
    /// </summary>
    private static int Peso(IndizioDiBackup.Tipo t) => t switch
    {
        IndizioDiBackup.Tipo.Servizio => 0,
        IndizioDiBackup.Tipo.Attivita => 1,
        _ => 2,
    };

    private static string Come(IndizioDiBackup.Tipo t) => t switch
    {
        IndizioDiBackup.Tipo.Servizio => Loc.T("servizio attivo", "running service"),
        IndizioDiBackup.Tipo.Attivita => Loc.T("attività pianificata attiva", "active scheduled task"),
        _ => Loc.T("programma in esecuzione", "running program"),
    };

    /// <summary>
    /// Builds the display name. The key is the first brand key in the chosen clue's text, or else
    /// its first word. Among installed programs whose name contains the key and that are not
    /// Windows or own entries, the one sharing the most words with the chosen name wins.
    /// OrderByDescending is stable, so ties keep list order. Without such a program, it falls back
    /// to the brand name, then to the cleaned chosen name.
    /// </summary>
    private static string NomeDa(IndizioDiBackup scelto, List<IndizioDiBackup> tutti)
    {
        var testo = (scelto.Nome + " " + Path.GetFileName(scelto.Percorso ?? "") + " " + scelto.Editore).ToLowerInvariant();
        var marchio = Marchi.FirstOrDefault(m => testo.Contains(m.Chiave));
        // PrimaParola returns "" for a first word shorter than three characters, which skips the
        // installed-program lookup.
        var chiave = marchio.Chiave ?? PrimaParola(scelto.Nome);

        if (!string.IsNullOrEmpty(chiave))
        {
            // Il programma installato e' quello in coda all'elenco: li' c'e' il nome vero.
            // "CROSS BACKUP v45 - build 56751 (32-bit)", non "CROSS".
            var installato = tutti
                .Where(i => i.Origine == IndizioDiBackup.Tipo.Programma &&
                            (i.Nome ?? "").ToLowerInvariant().Contains(chiave.ToLowerInvariant()) &&
                            !DiWindowsOBraleTra(i, ""))
                .OrderByDescending(i => ParoleInComune(i.Nome, scelto.Nome))
                .FirstOrDefault();
            if (installato != null && installato.Nome.Trim().Length > 0)
            {
                return Pulito(installato.Nome);
            }
        }
        if (marchio.Nome != null)
        {
            return marchio.Nome;
        }
        return Pulito(scelto.Nome);
    }

    /// <summary>
    /// Case-insensitive, and it reads Riferimento where DiceBackup reads Editore. Decidi uses it
    /// only to break ties between equal weights.
    /// </summary>
    private static bool DiceLaParola(IndizioDiBackup i) =>
        (i.Nome + " " + i.Riferimento + " " + Path.GetFileName(i.Percorso ?? "")).IndexOf("backup", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Counts the distinct lower-case words of three or more characters that both strings share,
    /// splitting on spaces, hyphens, underscores, dots and parentheses. Example: "Foo Backup
    /// Service" against "foo-backup" shares {foo, backup}, so it returns 2.
    /// </summary>
    internal static int ParoleInComune(string a, string b)
    {
        HashSet<string> Parole(string s) =>
            (s ?? "").ToLowerInvariant().Split(new[] { ' ', '-', '_', '.', '(', ')' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(p => p.Length >= 3).ToHashSet();

        var pa = Parole(a);
        pa.IntersectWith(Parole(b));
        return pa.Count;
    }

    /// <summary>
    /// Reads clues without caching and logs any exception, returning an empty list. It does not
    /// reset _incompleta.
    /// </summary>
    public static List<IndizioDiBackup> IndiziDelComputer()
    {
        try
        {
            return Lettore != null ? Lettore() : LeggiDalComputer();
        }
        catch (Exception ex)
        {
            Log.Warn("copie", "indizi del computer: " + ex.Message);
            return new List<IndizioDiBackup>();
        }
    }

    /// <summary>
    /// Returns the leading run of letters and digits, but only if it has at least three characters.
    /// Example: "  Abc123 Agent" gives "Abc123", and "AB Tool" gives "".
    /// </summary>
    private static string PrimaParola(string s)
    {
        s = (s ?? "").Trim();
        var i = 0;
        while (i < s.Length && char.IsLetterOrDigit(s[i]))
        {
            i++;
        }
        return i >= 3 ? s.Substring(0, i) : "";
    }

    /// <summary>
    /// Strips the suffixes in order, each one only if at least three characters remain. Example:
    /// "Foo Svc" has length 7 against 4 + 2, so it becomes "Foo". "Foo Svc Service" loses both
    /// suffixes.
    /// </summary>
    private static string Pulito(string nome)
    {
        var s = (nome ?? "").Trim();
        foreach (var d in new[] { " Service", " Svc", " Servizio" })
        {
            if (s.EndsWith(d, StringComparison.OrdinalIgnoreCase) && s.Length > d.Length + 2)
            {
                s = s.Substring(0, s.Length - d.Length).TrimEnd();
            }
        }
        return s;
    }

    /// <summary>La cache vive in ProgramData normale; un PC in prova quella cache non la vede.</summary>
    internal static bool ProvaIsolata =>
        !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("BRALETRA_DATA_DIR"));

    //------------------------------------------------------------------ la lettura

    /// <summary>Per il collaudatore: riparti da una lettura vuota.</summary>
    internal static void Dimentica()
    {
        // Does not touch _inRicerca, so a background search already running can still store its
        // result after this reset.
        lock (_porta)
        {
            _ultimo = null;
            _quando = DateTime.MinValue;
            _completa = true;
            _motivoIndicato = "";
            _rispostoSenzaLeggere = false;
        }
    }

    /// <summary>
    /// Read under the lock, because Cerca writes it from whichever thread completes the search.
    /// </summary>
    public static string MotivoIndicato
    {
        get { lock (_porta) { return _motivoIndicato; } }
    }

    public static bool UltimaLetturaCompleta
    {
        get { lock (_porta) { return _completa; } }
    }

    /// <summary>
    /// Checks the cache first, then deals with the dispatcher thread. It reads the clues and
    /// decides, falls back to the hand-indicated backup, and fills in the last success from the
    /// diary or the Task Scheduler. It stores the result under the lock and finally clears
    /// LettureNuove if the program name changed.
    /// </summary>
    public static AltroBackup Cerca()
    {
        lock (_porta)
        {
            // A fresh cache is returned even when its result is null.
            if (_quando != DateTime.MinValue && DateTime.UtcNow - _quando < Validita)
            {
                return _ultimo;
            }
            // Mai conclusioni sincrone sul thread della finestra: potrebbero arrivare senza guardare mai il disco.
            if (Application.Current?.Dispatcher?.CheckAccess() == true)
            {
                // Marked before the background start, so the eventual result is compared against
                // the answer given now.
                _rispostoSenzaLeggere = true;
                if (!_inRicerca)
                {
                    _inRicerca = true;
                    // Runs Cerca again on a pool thread, where CheckAccess is false, so that call
                    // actually reads. The finally block clears the flag even after a failure.
                    Task.Run(() =>
                    {
                        try { Cerca(); }
                        catch (Exception ex) { Log.Warn("copie", "backup di altri programmi: " + ex.Message); }
                        finally { lock (_porta) { _inRicerca = false; } }
                    });
                }
                // Gives the stale cached result, or null if no search has completed yet.
                return _quando != DateTime.MinValue ? _ultimo : null;
            }
        }

        // Everything below runs outside the lock, so slow reads never block the properties. Two
        // non-dispatcher callers can read at the same time, and each stores its own result.
        AltroBackup trovato = null;
        bool complete;
        try
        {
            // Reset before reading. Only LeggiDalComputer sets it, so test reads through Lettore
            // count as complete.
            _incompleta = false;
            trovato = Decidi(Lettore != null ? Lettore() : LeggiDalComputer());
            complete = !_incompleta;
        }
        catch (Exception ex)
        {
            Log.Warn("copie", "backup di altri programmi: " + ex.Message);
            complete = false;
        }

        var motivo = "";
        // The hand-indicated backup is consulted only when no program was detected. If VerificaOra
        // returns null, motivo stays empty.
        if (trovato == null)
        {
            // Se l'utente lo ha indicato a mano, quello e' cio' con cui si confronta.
            var verifica = BackupIndicato.VerificaOra();
            if (verifica != null)
            {
                if (verifica.Protegge)
                {
                    trovato = new AltroBackup { Nome = BackupIndicato.Attuale?.Nome ?? "", Come = Loc.T("indicato a mano", "set by hand") };
                }
                else
                {
                    motivo = verifica.Motivo ?? "";
                }
            }
        }

        // Il diario: e' la fonte giusta per sapere se l'altro backup ha "girato di recente"
        // (serve a tutelare anche chi non ha un SMTP). Le attivita' pianificate non lo hanno quasi mai.
        var fonteDiario = trovato != null && Lettore == null && !ProvaIsolata
            ? DiarioDeiBackupDiTerzi.FontePer(trovato.Nome) : null;
        // The diary is read only for real reads outside an isolated test, and only when FontePer
        // knows a source for the name.
        if (fonteDiario != null)
        {
            var w = Stopwatch.StartNew();
            var esito = DiarioDeiBackupDiTerzi.Esito(DiarioDeiBackupDiTerzi.Leggi(fonteDiario, 300), fonteDiario);
            trovato.UltimaRiuscita = esito.UltimaRiuscita;
            trovato.UltimoTentativo = esito.UltimoTentativo;
            trovato.UltimoNonRiuscito = esito.UltimoNonRiuscito;
            trovato.Destinazione = DiarioDeiBackupDiTerzi.Destinazione(fonteDiario);
            Log.Info("copie", $"diario di {trovato.Nome}: ultima riuscita {esito.UltimaRiuscita:yyyy-MM-dd HH:mm}, ultimo tentativo {esito.UltimoTentativo:yyyy-MM-dd HH:mm}" +
                (esito.UltimoNonRiuscito ? " non riuscito" : "") + (trovato.Destinazione.Length > 0 ? ", destinazione letta" : "") + $" in {w.ElapsedMilliseconds} ms");
        }
        else if (trovato != null && Lettore != null)
        {
            // In prova non si tocca il disco: si legge la destinazione fissata dalla prova.
            trovato.Destinazione = DestinazionePerProve?.Invoke(trovato.Nome) ?? "";
        }

        // The Task Scheduler is asked only when the diary gave no success and there is a task
        // reference to query.
        if (trovato != null && trovato.UltimaRiuscita == null && trovato.Attivita.Length > 0 && Lettore == null && !ProvaIsolata)
        {
            var w = Stopwatch.StartNew();
            var (esecuzione, esito) = UltimaEsecuzione(trovato.Attivita);
            trovato.UltimaRiuscita = UltimaRiuscitaDa(esecuzione, esito);
            Log.Info("copie", $"ultima esecuzione di {trovato.Attivita}: {esecuzione:yyyy-MM-dd HH:mm} esito {esito} in {w.ElapsedMilliseconds} ms");
        }
        else if (trovato != null && Lettore != null)
        {
            // In prova non si interroga il Task Scheduler: si legge quello che la prova ha fissato.
            trovato.UltimaRiuscita = UltimaRiuscitaPerProve?.Invoke(trovato.Attivita);
        }

        bool invalidare;
        lock (_porta)
        {
            // Cambiato l'altro programma, le conclusioni sulle copie dei singoli file non valgono piu'.
            invalidare = (_quando != DateTime.MinValue || _rispostoSenzaLeggere) &&
                         !string.Equals(_ultimo?.Nome ?? "", trovato?.Nome ?? "", StringComparison.Ordinal);
            _ultimo = trovato;
            _quando = DateTime.UtcNow;
            _completa = complete;
            _motivoIndicato = motivo;
            _rispostoSenzaLeggere = false;
        }
        if (invalidare)
        {
            // Called after the lock is released, so LettureNuove never runs while this class holds
            // _porta.
            LettureNuove.Dimentica();
        }

        return trovato;
    }

    /// <summary>L'ultimo esito deciso con certezza. Null se la ricerca non e' ancora arrivata.</summary>
    public static AltroBackup UltimoLetto
    {
        // Null until a search has completed, so the caller can tell "not read yet" from the cached
        // value.
        get { lock (_porta) { return _quando != DateTime.MinValue ? _ultimo : null; } }
    }

    /// <summary>
    /// L'ultima esecuzione del lavoro pianificato e com'e' finita. Il registro non dice se
    /// il backup ha avuto successo - dice quando e con che codice termina il comando -
    /// ma per una copia di processi e' la cosa migliore che ci sia.
    /// </summary>
    private static (DateTime? Esecuzione, long? Esito) UltimaEsecuzione(string percorso)
    {
        // Uses the Task Scheduler COM service through late binding. Any failure returns (null,
        // null), which UltimaRiuscitaDa turns into no last success.
        try
        {
            var tipo = Type.GetTypeFromProgID("Schedule.Service");
            if (tipo == null)
            {
                return default;
            }

            dynamic servizio = Activator.CreateInstance(tipo);
            servizio.Connect();
            // Splits the path into folder and task name. Example: "Foo\Job" becomes "\Foo\Job", so
            // the folder is "\Foo" and the task is "Job". "\Job" has its last backslash at 0, so
            // the root folder "\" is used.
            var nome = percorso.StartsWith("\\", StringComparison.Ordinal) ? percorso : "\\" + percorso;
            var cartella = nome.LastIndexOf('\\');
            var compito = servizio.GetFolder(cartella > 0 ? nome.Substring(0, cartella) : "\\")
                                  .GetTask(nome.Substring(cartella + 1));

            var esecuzione = (DateTime)compito.LastRunTime;
            long esito = Convert.ToInt64(compito.LastTaskResult);
            return (esecuzione, esito);
        }
        catch (Exception ex)
        {
            Log.Warn("copie", "ultima esecuzione dell'attivita': " + ex.Message);
            return default;
        }
    }

    //------------------------------------------------------------------ la lettura del computer

    private static List<IndizioDiBackup> LeggiDalComputer()
    {
        // Each source has its own try. Failures in services, processes or tasks mark the read
        // incomplete, while registry failures are only logged.
        var trovati = new List<IndizioDiBackup>();
        // An isolated test sees no clues at all from the computer.
        if (ProvaIsolata)
        {
            return trovati;
        }

        try
        {
            // Asks WMI for every service with its name, display name, command line, state and
            // start mode.
            using var cerca = new System.Management.ManagementObjectSearcher(
                "SELECT Name, DisplayName, PathName, State, StartMode FROM Win32_Service");
            foreach (System.Management.ManagementObject s in cerca.Get())
            {
                var stato = Convert.ToString(s["State"]) ?? "";
                var avvio = Convert.ToString(s["StartMode"]) ?? "";
                var percorso = EseguibileDa(Convert.ToString(s["PathName"]) ?? "");
                trovati.Add(new IndizioDiBackup
                {
                    Origine = IndizioDiBackup.Tipo.Servizio,
                    Nome = Convert.ToString(s["DisplayName"]) is { Length: > 0 } n ? n : (Convert.ToString(s["Name"]) ?? ""),
                    Riferimento = Convert.ToString(s["Name"]) ?? "",
                    Percorso = percorso,
                    Attivo = string.Equals(stato, "Running", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(avvio, "Auto", StringComparison.OrdinalIgnoreCase),
                });
            }
        }
        catch (Exception ex)
        {
            Log.Warn("copie", "servizi: " + ex.Message);
            _incompleta = true;
        }

        try
        {
            foreach (var p in Process.GetProcesses())
            {
                // Each Process object is disposed after its name is read.
                using (p)
                {
                    // Un installatore inscatolato non e' il backup che gira: e' il pacchetto dentro cui c'e'.
                    trovati.Add(new IndizioDiBackup
                    {
                        Origine = IndizioDiBackup.Tipo.Processo,
                        Nome = p.ProcessName,
                        Attivo = !Installatore(p.ProcessName),
                    });
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("copie", "processi: " + ex.Message);
            _incompleta = true;
        }

        try
        {
            foreach (var a in AltriAvviiService.LeggiAttivitaPianificate() ?? new List<AltriAvviiService.AttivitaLetta>())
            {
                // A task inside the Windows backup folder whose path does not contain "Monitor"
                // gets the Windows backup label. Its empty Percorso keeps it from being excluded
                // as a file inside the Windows folder.
                var monitor = a.Percorso.IndexOf(@"\Microsoft\Windows\WindowsBackup\", StringComparison.OrdinalIgnoreCase) >= 0
                              && a.Percorso.IndexOf("Monitor", StringComparison.OrdinalIgnoreCase) < 0;
                trovati.Add(new IndizioDiBackup
                {
                    Origine = IndizioDiBackup.Tipo.Attivita,
                    Nome = monitor
                        ? BackupDiWindows
                        : a.Percorso.TrimStart('\\'),
                    Riferimento = a.Percorso,
                    Percorso = monitor ? "" : EseguibileDa(a.Exe),
                    Editore = a.Autore ?? "",
                    Attivo = a.Accesa && a.Inneschi is { Count: > 0 },
                });
            }

        }
        catch (Exception ex)
        {
            Log.Warn("copie", "attivita' pianificate: " + ex.Message);
            _incompleta = true;
        }

        // I programmi installati: e' la' che c'e' il nome vero di un programma in prova.
        foreach (var ramo in new[]
        {
            ("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            ("HKLM", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            ("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        })
        {
            try
            {
                // A missing key gives null, which the loop turns into no entries.
                using var ramoAperto = (ramo.Item1 == "HKLM" ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser)
                    .OpenSubKey(ramo.Item2);
                foreach (var nomeDiChiave in ramoAperto?.GetSubKeyNames() ?? Array.Empty<string>())
                {
                    using var chiave = ramoAperto.OpenSubKey(nomeDiChiave);
                    var nome = Convert.ToString(chiave?.GetValue("DisplayName")) ?? "";
                    // Entries without a display name are skipped, because they carry no name to
                    // borrow.
                    if (nome.Length == 0)
                    {
                        continue;
                    }
                    trovati.Add(new IndizioDiBackup
                    {
                        Origine = IndizioDiBackup.Tipo.Programma,
                        Nome = nome,
                        Editore = Convert.ToString(chiave.GetValue("Publisher")) ?? "",
                        Riferimento = nomeDiChiave,
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Warn("copie", "programmi installati: " + ex.Message);
            }
        }

        return trovati;
    }

    /// <summary>
    /// Case-insensitive substring test. Example: "FooSetup" returns true, so that process is marked
    /// inactive.
    /// </summary>
    internal static bool Installatore(string nome)
    {
        var n = (nome ?? "").ToLowerInvariant();
        return n.Contains("setup") || n.Contains("install") || n.Contains("uninst") || n.Contains("updater");
    }

    /// <summary>Da una riga di comando di Servizio o di attivita' pianificata all'eseguibile.</summary>
    internal static string EseguibileDa(string comando)
    {
        // Takes the executable from a command line. A quoted command gives the text inside the
        // first pair of quotes. Otherwise it gives everything up to ".exe", or the whole string
        // when ".exe" is absent or at index 0. Example: "C:\Foo\svc.exe /run" gives
        // "C:\Foo\svc.exe".
        var s = (comando ?? "").Trim();
        if (s.Length == 0)
        {
            return "";
        }
        if (s[0] == '"')
        {
            var fine = s.IndexOf('"', 1);
            return fine > 0 ? s.Substring(1, fine - 1) : s.Trim('"');
        }
        var exe = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe > 0 ? s.Substring(0, exe + 4) : s;
    }
}
