/*
 * Collects, at one moment, whether the user's files have a copy: the program's own backup, Windows
 * File History read from the registry, OneDrive holding Documents or Desktop, and another backup
 * program as last reported by BackupDiAltriProgrammi. Each reader catches its own failures and
 * returns NonLetta, which keeps "couldn't read" apart from "no copy". Voce then turns the
 * FattiCopie from Leggi into one check line, or into null when the answer is unknown.
 */
using BraleTra.Helpers;
using Microsoft.Win32;

namespace BraleTra.Services;

/// <summary>
/// Se i file dell'utente hanno una copia da qualche parte: il backup di BraleTra, la Cronologia file di
/// Windows, OneDrive (le cartelle Documenti e Desktop sincronizzate) o un altro programma di backup.
/// </summary>
public static class CopiaDeiFile
{
    /// <summary>I fatti sulle copie, letti adesso.</summary>
    public static FattiCopie Leggi(BackupService? backup)
    {
        // Adesso is taken once and passed to every reader, so all day counts here and later in
        // Voce are measured from the same instant.
        var f = new FattiCopie { Adesso = DateTime.Now };
        f.BraleTra = StradaBraleTra(backup, f.Adesso);
        f.Cronologia = Cronologia(f.Adesso);
        f.OneDrive = OneDrive();
        try
        {
            // The other program counts only when it has a non-blank name; its last success may
            // still be null, and then it adds no date in Voce.
            if (BackupDiAltriProgrammi.UltimoLetto is { } altro && !string.IsNullOrWhiteSpace(altro.Nome))
            {
                f.AltroProgramma = altro.Nome;
                f.AltroUltima = altro.UltimaRiuscita;
            }
            // An incomplete read of the other programs, or any exception here, sets AltriNonLetti,
            // which stops Voce from declaring that no copy exists.
            f.AltriNonLetti = !BackupDiAltriProgrammi.UltimaLetturaCompleta;
            f.MotivoIndicato = BackupDiAltriProgrammi.MotivoIndicato ?? "";
        }
        catch { f.AltriNonLetti = true; }
        return f;
    }

    /// <summary>
    /// Presente needs a last successful run. NonImpostata means no target path. Ferma means a
    /// target is set but the automatic backup is off. An exception from Load or Stato gives
    /// NonLetta, not Assente.
    /// </summary>
    private static StradaDiCopia StradaBraleTra(BackupService? backup, DateTime adesso)
    {
        // A missing backup service is treated as unread rather than as absent.
        if (backup == null) return new StradaDiCopia { Stato = StatoStrada.NonLetta };
        try
        {
            var c = backup.Load();
            var s = backup.Stato();
            return new StradaDiCopia
            {
                Stato = s.UltimoRiuscito.HasValue ? StatoStrada.Presente : StatoStrada.Assente,
                Ultima = s.UltimoRiuscito,
                Vecchia = s.UltimoRiuscito is { } u && Soglie.BackupVecchio(Math.Max(0, (int)(adesso.Date - u.Date).TotalDays)),
                NonImpostata = string.IsNullOrWhiteSpace(c.TargetPath),
                Ferma = !string.IsNullOrWhiteSpace(c.TargetPath) && !s.AutomaticoAcceso,
            };
        }
        catch { return new StradaDiCopia { Stato = StatoStrada.NonLetta }; }
    }

    /// <summary>La Cronologia file di Windows: fin dove ha protetto i file.</summary>
    private static StradaDiCopia Cronologia(DateTime adesso)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\FileHistory");
            // With no FileHistory key, File History was never set up, so the route is absent and
            // also not configured.
            if (k == null) return new StradaDiCopia { Stato = StatoStrada.Assente, NonImpostata = true };
            // ProtectedUpToTime is used only when it is a positive long, and it is read as a
            // FILETIME converted to local time. Any other value gives a plain Assente without
            // NonImpostata.
            DateTime? ultima = k.GetValue("ProtectedUpToTime") is long ft && ft > 0 ? DateTime.FromFileTime(ft) : null;
            if (ultima == null) return new StradaDiCopia { Stato = StatoStrada.Assente };
            return new StradaDiCopia
            {
                Stato = StatoStrada.Presente, Ultima = ultima,
                Vecchia = Soglie.BackupVecchio(Math.Max(0, (int)(adesso.Date - ultima.Value.Date).TotalDays)),
            };
        }
        catch { return new StradaDiCopia { Stato = StatoStrada.NonLetta }; }
    }

    /// <summary>OneDrive copia di continuo se Documenti o Desktop stanno nella sua cartella.</summary>
    private static StradaDiCopia OneDrive()
    {
        try
        {
            using var conti = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive\Accounts");
            // With no OneDrive Accounts key, OneDrive has no account on this user, so it is
            // reported as not configured.
            if (conti == null) return new StradaDiCopia { Stato = StatoStrada.Assente, NonImpostata = true };
            var documenti = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Each account's UserFolder is compared in turn. The first one that overlaps Documents
            // or Desktop makes the route present and continuous. Accounts with no folder are
            // skipped.
            foreach (var nome in conti.GetSubKeyNames())
            {
                using var conto = conti.OpenSubKey(nome);
                if (conto?.GetValue("UserFolder") is not string cartella || cartella.Length == 0) continue;
                if (BackupService.PathsOverlap(documenti, cartella) || BackupService.PathsOverlap(desktop, cartella))
                    return new StradaDiCopia { Stato = StatoStrada.Presente, Continua = true };
            }
            // Accounts exist but none covers Documents or Desktop, so OneDrive is present on the
            // machine yet copies neither folder.
            return new StradaDiCopia { Stato = StatoStrada.Assente };
        }
        catch { return new StradaDiCopia { Stato = StatoStrada.NonLetta }; }
    }

    /// <summary>
    /// La riga del controllo "copie": a posto se una copia è recente o continua; da sistemare se non ce n'è
    /// nessuna, da guardare se la più recente è vecchia. Null se non si sa.
    /// </summary>
    public static VoceControllo? Voce(FattiCopie? f)
    {
        // No facts means nothing is known, so no check line is produced.
        if (f == null) return null;
        var strade = new[] { f.BraleTra, f.Cronologia, f.OneDrive };
        string area = Loc.T("Copie", "Copies");
        string titolo = Loc.T("Copia dei file", "File copy");
        // A continuous OneDrive copy settles the check as ok before any date is looked at, even if
        // the other routes are old.
        if (f.OneDrive?.Stato == StatoStrada.Presente)
            return new VoceControllo { Area = area, Titolo = titolo, Gravita = "ok",
                Esito = Loc.T("Documenti e Desktop si copiano su OneDrive.", "Documents and Desktop are copied to OneDrive."),
                Perche = Loc.T("La copia è continua: ogni file cambiato va su OneDrive.", "The copy is continuous: every changed file goes to OneDrive.") };

        // Only present routes that have a date count. The other program's last success is added on
        // its own. The newest of all of them decides.
        var ultime = strade.Where(s => s?.Stato == StatoStrada.Presente && s.Ultima.HasValue).Select(s => s!.Ultima!.Value).ToList();
        if (f.AltroUltima is { } a) ultime.Add(a);
        if (ultime.Count == 0)
        {
            // Una strada non letta non dice che la copia manchi.
            if (strade.Any(s => s == null || s.Stato == StatoStrada.NonLetta) || f.AltriNonLetti) return null;
            // Reached only when every route was read and none has a dated copy.
            return new VoceControllo { Area = area, Titolo = titolo, Gravita = "attenzione",
                Esito = Loc.T("Non risulta una copia dei tuoi file.", "No copy of your files found."),
                Perche = Loc.T("Se il disco si rompe o un file si rovina, senza una copia non c'è modo di riaverlo.", "If the drive fails or a file gets damaged, without a copy there's no way to get it back."),
                Azione = Loc.T("Imposta il backup", "Set up the backup"), Risoluzione = "backup.copia" };
        }
        var ultima = ultime.Max();
        // For example, a newest copy three days ago gives giorni = 3, and Soglie.BackupVecchio
        // decides whether that is old.
        int giorni = Math.Max(0, (int)(f.Adesso.Date - ultima.Date).TotalDays);
        // Not old gives ok: 0 days reads "today", and other counts use the singular and plural
        // forms.
        if (!Soglie.BackupVecchio(giorni))
            return new VoceControllo { Area = area, Titolo = titolo, Gravita = "ok",
                Esito = giorni == 0 ? Loc.T("L'ultima copia dei file è di oggi.", "The last copy of the files is from today.")
                    : Loc.N(giorni, "L'ultima copia dei file è di ieri.", "L'ultima copia dei file è di {0} giorni fa.", "The last copy of the files is from yesterday.", "The last copy of the files is {0} days old.") };
        // An old copy is marked "verifica" and offers the same backup.copia resolution as the
        // missing case.
        return new VoceControllo { Area = area, Titolo = titolo, Gravita = "verifica",
            Esito = Loc.N(giorni, "L'ultima copia dei file è di 1 giorno fa.", "L'ultima copia dei file è di {0} giorni fa.", "The last copy of the files is 1 day old.", "The last copy of the files is {0} days old."),
            Perche = Loc.T("Da allora i file nuovi o cambiati non hanno una copia.", "Since then new or changed files have no copy."),
            Azione = Loc.T("Fai la copia", "Make the copy"), Risoluzione = "backup.copia" };
    }
}
