/*
 * Keeps the backup program that the person chose in a JSON file in the data folder, and judges
 * whether that program protects the data right now. Indica and Togli write or delete the file
 * under a shared lock, then Avvisa calls BackupDiAltriProgrammi.Dimentica and raises Cambiato.
 * CandidatiDelComputer builds the list to choose from, out of the clues found by
 * BackupDiAltriProgrammi. VerificaOra reads Attuale, gathers facts through LeggiIFatti and passes
 * them to Giudica, which depends only on the facts and the time it is given.
 */
using System.IO;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Il programma di backup indicato a mano da chi usa il computer, in <c>programma-di-backup.json</c>
/// nella cartella dati: vale come backup finché risulta attivo (<see cref="VerificaOra"/>).
/// </summary>
public static class BackupIndicato
{
    /// <summary>
    /// Serialises reading, writing and deleting of the file among the threads of this process.
    /// </summary>
    private static readonly object _chiave = new();

    /// <summary>Il programma indicato è cambiato (indicato o tolto).</summary>
    public static event Action? Cambiato;

    private static string FilePath => Path.Combine(PortablePaths.DataDir, "programma-di-backup.json");

    /// <summary>Il programma indicato; null se nessuno.</summary>
    public static ProgrammaIndicato? Attuale
    {
        get
        {
            lock (_chiave)
            {
                try
                {
                    // A missing, unreadable or malformed file gives null, the same answer as when
                    // no program was indicated.
                    return File.Exists(FilePath) ? JsonSerializer.Deserialize<ProgrammaIndicato>(File.ReadAllText(FilePath)) : null;
                }
                catch { return null; }
            }
        }
    }

    public static void Indica(ProgrammaIndicato programma, DateTime quando)
    {
        if (programma == null) return;
        // The time passed in replaces any Quando already set on the program.
        programma.Quando = quando;
        lock (_chiave) AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(programma));
        // The notice goes out after the lock is released.
        Avvisa();
    }

    public static void Togli()
    {
        // Deleting a file that is not there does not throw. Any other error is logged, and Avvisa
        // still runs.
        lock (_chiave) { try { File.Delete(FilePath); } catch (Exception e) { Log.Warn("copie", "programma indicato non tolto: " + e.Message); } }
        Avvisa();
    }

    private static void Avvisa()
    {
        BackupDiAltriProgrammi.Dimentica();
        // A subscriber that throws does not reach the caller of Indica or Togli.
        try { Cambiato?.Invoke(); } catch { }
    }

    /// <summary>
    /// A null or unknown type is named as an installed program.
    /// </summary>
    public static string NomeDelTipo(string? tipo) => tipo switch
    {
        ProgrammaIndicato.Servizio => Loc.T("servizio", "service"),
        ProgrammaIndicato.Attivita => Loc.T("attività pianificata", "scheduled task"),
        ProgrammaIndicato.Eseguibile => Loc.T("file del programma", "program file"),
        _ => Loc.T("programma installato", "installed program"),
    };

    /// <summary>I programmi del computer fra cui indicarlo: prima quelli che sembrano fare copie.</summary>
    public static List<ProgrammaIndicato> CandidatiDelComputer()
        => BackupDiAltriProgrammi.IndiziDelComputer()
            .Where(i => !string.IsNullOrWhiteSpace(i.Nome))
            .Select(i => (Indizio: i, Programma: new ProgrammaIndicato
            {
                Tipo = i.Origine switch
                {
                    IndizioDiBackup.Tipo.Servizio => ProgrammaIndicato.Servizio,
                    IndizioDiBackup.Tipo.Attivita => ProgrammaIndicato.Attivita,
                    IndizioDiBackup.Tipo.Processo => ProgrammaIndicato.Eseguibile,
                    _ => ProgrammaIndicato.Programma,
                },
                Nome = i.Nome.Trim(),
                Riferimento = i.Riferimento.Length > 0 ? i.Riferimento : i.Percorso,
            }))
            .GroupBy(x => x.Programma.Tipo + "|" + x.Programma.Riferimento, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .OrderBy(x => BackupDiAltriProgrammi.DiceBackupNelTesto(x.Indizio.Nome + " " + x.Indizio.Percorso) ? 0 : 1)
            .ThenBy(x => x.Programma.Nome, StringComparer.CurrentCultureIgnoreCase)
            .Select(x => x.Programma).ToList();

    /// <summary>Se il programma indicato protegge adesso i dati; null se non ne è indicato nessuno.</summary>
    public static EsitoIndicato? VerificaOra()
    {
        var p = Attuale;
        // Judges against local time, to match the local LastWriteTime read from the copies folder.
        return p == null ? null : Giudica(p, LeggiIFatti(p), DateTime.Now);
    }

    /// <summary>
    /// Il giudizio sui fatti letti: un programma che non c'è più o non gira non protegge; con una cartella
    /// delle copie, decide quanto è recente l'ultima copia lì dentro.
    /// </summary>
    public static EsitoIndicato Giudica(ProgrammaIndicato p, FattiDelProgramma f, DateTime adesso)
    {
        // Esiste has three states. Only an explicit false means the program is gone, while null
        // (not known) falls through.
        if (f.Esiste == false)
            return new EsitoIndicato { Verificato = true, Motivo = Loc.T("{0} non risulta più su questo computer.", "{0} is no longer on this computer.", p.Nome) };
        if (f.CartellaLetta)
        {
            if (f.UltimaCopiaNellaCartella is not { } ultima)
                return new EsitoIndicato { Verificato = true, Motivo = Loc.T("Nella cartella delle copie di {0} non c'è nessun file.", "There is no file in {0}'s copies folder.", p.Nome) };
            // Counts calendar days. A copy at 23:50 on day 1, checked at 00:10 on day 3, is 2 days
            // old. Dates in the future give 0.
            int giorni = Math.Max(0, (int)(adesso.Date - ultima.Date).TotalDays);
            return Soglie.BackupVecchio(giorni)
                ? new EsitoIndicato { Verificato = true, Motivo = Loc.T("L'ultima copia di {0} nella sua cartella è di {1} giorni fa.", "{0}'s last copy in its folder is {1} days old.", p.Nome, giorni) }
                : new EsitoIndicato { Verificato = true, Protegge = true };
        }
        // Reached only when the folder could not be read, so a found folder always outranks
        // whether the program is running.
        if (f.Acceso == false)
            return new EsitoIndicato { Verificato = true, Motivo = Loc.T("{0} c'è, ma non risulta acceso.", "{0} is there, but doesn't show as running.", p.Nome) };
        // A program that cannot be checked still counts as protecting, but Verificato is true only
        // when it was seen to exist.
        return new EsitoIndicato { Protegge = true, Verificato = f.Esiste == true };
    }

    private static FattiDelProgramma LeggiIFatti(ProgrammaIndicato p)
    {
        var f = new FattiDelProgramma();
        var rif = p.Riferimento ?? "";
        try
        {
            switch (p.Tipo)
            {
                case ProgrammaIndicato.Servizio:
                    // Off Windows the facts stay unknown, and Giudica treats the program as
                    // protecting without being verified.
                    if (!OperatingSystem.IsWindows()) break;
                    using (var s = new System.ServiceProcess.ServiceController(rif))
                    {
                        // Reading Status throws InvalidOperationException when no service has that
                        // name.
                        try { f.Acceso = s.Status == System.ServiceProcess.ServiceControllerStatus.Running; f.Esiste = true; }
                        catch (InvalidOperationException) { f.Esiste = false; }
                    }
                    break;
                case ProgrammaIndicato.Attivita:
                    // Waits at most 15 seconds. A failed start or a timeout leaves Esiste null
                    // rather than false.
                    var r = ProcessRunner.Run("schtasks", new[] { "/query", "/tn", rif }, 15000);
                    if (!r.StartFailed && !r.TimedOut) f.Esiste = r.ExitCode == 0;
                    // Looks for the disabled state in both the English and the Italian output of
                    // schtasks.
                    if (f.Esiste == true) f.Acceso = !r.StdOut.Contains("Disabled", StringComparison.OrdinalIgnoreCase) && !r.StdOut.Contains("Disabilitat", StringComparison.OrdinalIgnoreCase);
                    break;
                case ProgrammaIndicato.Eseguibile:
                    f.Esiste = File.Exists(rif);
                    break;
                default:
                    // Only a reference that looks like a path is checked. A bare name leaves
                    // Esiste unknown.
                    if (rif.Length > 0 && (rif.Contains('\\') || rif.Contains('/'))) f.Esiste = File.Exists(rif) || Directory.Exists(rif);
                    break;
            }
        }
        catch (Exception e) { Log.Warn("copie", "programma indicato non letto: " + e.Message); }
        // The copies folder is checked for every type, even when the switch above threw.
        if (!string.IsNullOrWhiteSpace(p.Cartella) && Directory.Exists(p.Cartella))
        {
            f.CartellaLetta = true;
            try
            {
                // Looks at no more than the first 20000 files enumerated and takes the newest
                // write time among them. An empty folder gives null.
                f.UltimaCopiaNellaCartella = new DirectoryInfo(p.Cartella)
                    .EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                    .Take(20000).Select(x => (DateTime?)x.LastWriteTime).DefaultIfEmpty(null).Max();
            }
            catch { f.CartellaLetta = false; }
        }
        return f;
    }
}
