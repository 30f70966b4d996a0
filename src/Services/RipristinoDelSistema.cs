using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Racconta com'è andato un ripristino della configurazione di sistema.
/// Prima del ripristino annota il punto scelto, i programmi installati e il
/// limite di Windows di un punto ogni 24 ore. Alla riapertura dopo il riavvio
/// confronta i programmi di adesso con quelli annotati, legge l'esito
/// dell'ultimo ripristino da Windows e rimette il limite com'era.
/// </summary>
public static class RipristinoDelSistema
{
    /// <summary>Il tipo dei punti di ripristino creati da Windows per annullare un ripristino: "6".</summary>
    public const string TipoRipristino = "6";

    /// <summary>Giorni oltre cui un'annotazione senza riavvio si lascia cadere.</summary>
    public const int GiorniDiAttesa = 3;

    /// <summary>Quanti nomi si scrivono tutti nella frase; oltre, se ne scrivono cinque e il resto è un numero.</summary>
    public const int NomiMassimi = 6;

    /// <summary>
    /// Dai programmi installati, esclusi quelli di Windows e quelli senza nome o senza
    /// data di installazione, i nomi di quelli installati dopo il giorno del punto e di
    /// quelli installati lo stesso giorno, ciascuno in ordine alfabetico.
    /// </summary>
    public static (List<string> dopo, List<string> durante) ProgrammiDopo(System.DateTime dataDelPunto,
        IEnumerable<InstalledProgram> programmi)
    {
        var dopo = new List<string>();
        var durante = new List<string>();
        // A null sequence is treated as empty, and null entries are skipped further down.
        foreach (var p in programmi ?? Array.Empty<InstalledProgram>())
        {
            if (p == null || string.IsNullOrWhiteSpace(p.Name) || p.EDiWindows) continue;
            var entra = InstalledProgram.DataDiInstallazione(p.InstallDate);
            if (entra == null) continue;
            // Only dates are compared, and the time of day is ignored. For example, with a point
            // made 10/03 at 15:00, a program installed 10/03 at 09:00 goes in "durante", even
            // though it came before the point.
            if (entra.Value.Date > dataDelPunto.Date)
            {
                // The duplicate check is exact and case-sensitive, so two entries differing only
                // in case both appear.
                if (!dopo.Contains(p.Name)) dopo.Add(p.Name);
            }
            else if (entra.Value.Date == dataDelPunto.Date)
            {
                if (!durante.Contains(p.Name)) durante.Add(p.Name);
            }
            // installati prima del punto, il ripristino non li tocca
        }
        dopo.Sort(StringComparer.CurrentCultureIgnoreCase);
        durante.Sort(StringComparer.CurrentCultureIgnoreCase);
        return (dopo, durante);
    }

    /// <summary>Fino a sei nomi tutti di fila; oltre, cinque nomi e il resto un numero.</summary>
    public static string Nomi(List<string> nomi)
    {
        // Up to NomiMassimi names, that is six, are all written out.
        if (nomi.Count <= NomiMassimi) return StatoDelRipristino.ConLaE(nomi);
        // Seven or more names show five and a count. For example, 9 names give five names and "and
        // 4 more".
        int altri = nomi.Count - 5;
        return string.Join(", ", nomi.Take(5))
            + " " + Loc.N(altri, "e un altro", "e altri {0}", "and one more", "and {0} more");
    }

    /// <summary>La frase prima del ripristino: quali programmi spariranno, perché installati dopo il giorno del punto, e quali potrebbero sparire, perché installati lo stesso giorno.</summary>
    public static string FraseDeiProgrammi(System.DateTime dataDelPunto, IEnumerable<InstalledProgram> programmi)
    {
        var (dopo, durante) = ProgrammiDopo(dataDelPunto, programmi);
        string giorno = dataDelPunto.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate);
        var pezzi = new List<string>();
        if (dopo.Count > 0)
            pezzi.Add(Loc.N(dopo.Count,
                "Sparirà 1 programma installato dopo il {1}: {2}.", "Spariranno {0} programmi installati dopo il {1}: {2}.",
                "1 program installed after {1} will disappear: {2}.", "{0} programs installed after {1} will disappear: {2}.",
                giorno, Nomi(dopo)));
        if (durante.Count > 0)
            pezzi.Add(Loc.N(durante.Count,
                "Installato lo stesso giorno del punto, potrebbe sparire: {2}.", "Installati lo stesso giorno del punto, potrebbero sparire: {2}.",
                "Installed on the same day as the point, it may disappear: {2}.", "Installed on the same day as the point, they may disappear: {2}.",
                giorno, Nomi(durante)));
        // This sentence is used only when no program falls after the point or on its day.
        if (pezzi.Count == 0)
            pezzi.Add(Loc.T("Nessun programma risulta installato dopo il {0}.", "No program shows as installed after {0}.", giorno));
        return string.Join(" ", pezzi);
    }

    /// <summary>Com'è andato il ripristino annotato. Null se il computer non è ripartito dopo l'annotazione o se Windows non ha creato il punto per annullarlo.</summary>
    public static EsitoDelRipristino Esito(
        RipristinoAnnotato? annotazione, System.DateTime avvioDiWindows, int? ultimoEsitoDiWindows,
        IEnumerable<RestorePoint> puntiAdesso, IEnumerable<string> programmiAdesso)
    {
        // A boot time at or before the annotation means the computer has not restarted since the
        // restore was noted. The restore cannot have happened yet, so there is no result.
        if (annotazione == null || avvioDiWindows <= annotazione.Quando) return null;

        var usato = puntiAdesso ?? Array.Empty<RestorePoint>();
        // Look for the point Windows creates to undo a restore, made no earlier than one minute
        // before the annotation. If several match, the earliest is taken. A point made before that
        // is left out, because it belongs to an older restore.
        RestorePoint? punto = usato
            .Where(p => (p.RestorePointType ?? "").Trim() == TipoRipristino && p.CreationTime >= annotazione.Quando.AddMinutes(-1))
            .OrderBy(p => p.CreationTime)
            .FirstOrDefault();
        // With no such point, the reboot is treated as an ordinary restart and not a restore.
        if (punto == null) return null;

        // Names are compared ignoring case, so "App" and "app" count as one program. Duplicates
        // collapse in the sets.
        var adesso = new HashSet<string>(programmiAdesso ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var prima = new HashSet<string>(annotazione.ProgrammiPrima ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        var esito = new EsitoDelRipristino
        {
            Spariti = prima.Where(n => !adesso.Contains(n)).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList(),
            Tornati = adesso.Where(n => !prima.Contains(n)).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList(),
        };
        string qual = Loc.T("“{0}” del {1}",
            "“{0}” from {1}",
            string.IsNullOrWhiteSpace(annotazione.Descrizione) ? Loc.T("senza descrizione", "no description") : annotazione.Descrizione,
            annotazione.DataDelPunto.ToString(Loc.FormatoData("dd/MM/yyyy HH:mm"), Loc.CulturaDelleDate));

        // The value from GetLastRestoreStatus sets the state: 1 is success, 0 is failure and 2 is
        // interrupted. Any other value, or null when it cannot be read, gives "nonsisa".
        if (ultimoEsitoDiWindows == 1)
        {
            esito.Stato = "riuscito";
            esito.Testo = Loc.T("Ripristino riuscito: il computer è tornato al punto {0}.",
                "Restore succeeded: the computer went back to the point {0}.", qual);
            if (esito.Spariti.Count > 0) esito.Testo += " " + Loc.N(esito.Spariti.Count,
                "Non c'è più: {1}.", "Non ci sono più: {1}.",
                "No longer there: {1}.", "No longer there: {1}.", Nomi(esito.Spariti));
            if (esito.Tornati.Count > 0) esito.Testo += " " + Loc.N(esito.Tornati.Count,
                "È tornato: {1}.", "Sono tornati: {1}.",
                "Back again: {1}.", "Back again: {1}.", Nomi(esito.Tornati));
            esito.Testo += " " + Loc.T("I file personali non sono stati toccati. Se qualcosa non va, il punto “{0}” creato da Windows alle {1}, prima di partire, riporta a com'era.",
                "Personal files weren't touched. If something is wrong, the point “{0}” Windows created at {1}, before starting, takes it back to how it was.",
                string.IsNullOrWhiteSpace(punto.Description) ? Loc.T("Per annullare un ripristino", "To undo a restore") : punto.Description.Trim(),
                punto.CreationTime.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate));
        }
        else if (ultimoEsitoDiWindows == 0)
        {
            esito.Stato = "nonriuscito";
            esito.Testo = Loc.T("Il ripristino al punto {0} non è riuscito: Windows ha lasciato il computer com'era prima. Si può riprovare con un altro punto.",
                "The restore to the point {0} didn't succeed: Windows left the computer as it was before. You can try again with another point.", qual);
        }
        else if (ultimoEsitoDiWindows == 2)
        {
            esito.Stato = "interrotto";
            esito.Testo = Loc.T("Il ripristino al punto {0} si è interrotto: Windows ha rimesso il computer com'era prima.",
                "The restore to the point {0} was interrupted: Windows put the computer back as it was before.", qual);
        }
        else
        {
            esito.Stato = "nonsisa";
            esito.Testo = Loc.T("Il ripristino al punto {0} è partito, ma Windows non dice com'è finito.",
                "The restore to the point {0} started, but Windows doesn't say how it ended.", qual);
        }
        return esito;
    }

    /// <summary>L'esito dell'ultimo ripristino controllato dopo un riavvio.</summary>
    public static EsitoDelRipristino? UltimoControllato { get; private set; }

    #region Al gancio, prima del viaggio, al ritorno

    private static readonly object _chiave = new object();
    internal static Func<string> SondaFile { get; set; } = () => Risoluzioni.CureDati.Percorso("ripristino-in-corso.json");
    internal static Func<System.DateTime> SondaAvvio { get; set; } = AvvioDiWindows;
    internal static Func<int?> SondaUltimoEsito { get; set; } = UltimoEsitoDiWindows;
    internal static Func<List<RestorePoint>> SondaPunti { get; set; } = () =>
    { RestorePointService.Dimentica(); return new RestorePointService().LeggiPunti().Punti; };
    internal static Func<List<InstalledProgram>> SondaProgrammi { get; set; } = () => new UninstallerService().GetInstalledPrograms();
    internal static Func<Risoluzioni.RegistroCure> SondaRegistro { get; set; } = () => new Risoluzioni.RegistroCure();
    internal static Func<(bool leggibile, int? periodo)> SondaFreno { get; set; } = RestorePointService.LeggiIlFrenoVero;
    internal static Func<int?, bool> SondaScriviFreno { get; set; } = RestorePointService.ScriviIlFrenoVero;

    /// <summary>
    /// Segna il ripristino appena partito prima che il computer riparta, con il punto,
    /// i programmi installati e il limite delle 24 ore. Silenzioso se non riesce.
    /// </summary>
    public static void Annota(RestorePoint? punto, IEnumerable<InstalledProgram> programmi)
    {
        // Without a point there is nothing to compare against on return, so nothing is noted.
        if (punto == null) return;
        try
        {
            var a = new RipristinoAnnotato
            {
                Quando = System.DateTime.Now,
                Numero = punto.SequenceNumber,
                Descrizione = punto.Description ?? "",
                DataDelPunto = punto.CreationTime,
                ProgrammiPrima = (programmi ?? Array.Empty<InstalledProgram>()).Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name)).Select(p => p.Name)
                    .Distinct().ToList(),
            };
            // Il limite di Windows di un punto ogni 24 ore com'era prima del ripristino,
            // da rimettere al ritorno; se non si legge, al ritorno non si prova a scriverlo.
            try { (a.FrenoLetto, a.Freno) = SondaFreno(); } catch { a.FrenoLetto = false; }
            // The lock keeps the write here from overlapping the read and delete in
            // ControllaDopoIlRiavvio.
            lock (_chiave)
            {
                var file = SondaFile();
                // The data folder may not exist yet. CreateDirectory does nothing when it already
                // does.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
                System.IO.File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(a));
            }
            Log.Info("ripristino", "ripristino annotato: punto " + punto.SequenceNumber + ", " + a.ProgrammiPrima.Count + " programmi");
        }
        catch (System.Exception e) { Log.Warn("ripristino", "ripristino non annotato: " + e.Message); }
    }

    /// <summary>
    /// Alla riapertura: l'esito del ripristino annotato, se il computer è ripartito
    /// dopo l'annotazione. Altrimenti, o se l'annotazione non si legge, l'ultimo esito controllato.
    /// </summary>
    public static EsitoDelRipristino? ControllaDopoIlRiavvio()
    {
        // The whole check runs under the lock, so two openings cannot evaluate or delete the same
        // annotation at once.
        lock (_chiave)
        {
            string file;
            RipristinoAnnotato? a;
            try
            {
                file = SondaFile();
                // If there is no annotation, there is no restore pending. The last result, if any,
                // is returned.
                if (!System.IO.File.Exists(file)) return UltimoControllato;
                a = System.Text.Json.JsonSerializer.Deserialize<RipristinoAnnotato>(System.IO.File.ReadAllText(file));
            }
            catch (System.Exception e) { Log.Warn("ripristino", "annotazione del ripristino non letta: " + e.Message); return UltimoControllato; }
            // A file that deserializes to null is removed, so it is not read again on every
            // opening.
            if (a == null) { TogliFile(file); return UltimoControllato; }
            var avvio = SondaAvvio();
            if (avvio <= a.Quando)
            {
                // The literal 3 here matches GiorniDiAttesa. For example, if the annotation was
                // made Monday at 10:00 and the program opens Thursday at 10:01 with no restart,
                // the annotation is dropped. Before that point it is kept.
                if ((System.DateTime.Now - a.Quando).TotalDays > 3) { TogliFile(file); Log.Info("ripristino", "annotazione lasciata cadere: nessun riavvio"); }
                return UltimoControllato;
            }
            List<RestorePoint> punti;
            // Without the point list, Esito finds no undo point and returns null, so the
            // annotation is removed with no result.
            try { punti = SondaPunti(); } catch { punti = new List<RestorePoint>(); }
            List<string> programmi;
            // If the current program list cannot be read, the earlier list is used instead.
            // Spariti and Tornati then both come out empty, so no programs are wrongly reported as
            // gone.
            try { programmi = SondaProgrammi().Select(p => p.Name).ToList(); } catch { programmi = a.ProgrammiPrima; }
            var esito = Esito(a, avvio, SondaUltimoEsito(), punti, programmi);
            // The file is removed once a reboot has been seen, whether or not a restore is found.
            // A later opening therefore returns only UltimoControllato and never judges the same
            // annotation twice.
            TogliFile(file);
            if (esito == null) { Log.Info("ripristino", "riavvio senza ripristino: annotazione tolta"); return UltimoControllato; }
            // Dopo un ripristino riuscito il limite delle 24 ore torna com'era prima,
            // solo se era stato letto allora e si legge adesso.
            if (esito.Riuscito && a.FrenoLetto)
            {
                bool leggibile = false; int? adesso = null;
                try { (leggibile, adesso) = SondaFreno(); } catch { }
                // The limit is written only when the current value differs from the saved one. Two
                // nulls compare equal, so a limit that was absent and is still absent is left
                // alone.
                if (leggibile && adesso != a.Freno)
                {
                    bool fatto = false;
                    // A write that throws counts the same as one that returns false. The user text
                    // is added only when the write succeeds, and the log marks the other case.
                    try { fatto = SondaScriviFreno(a.Freno); } catch { }
                    if (fatto) esito.Testo += " " + Loc.T("Il limite di Windows di un punto ogni 24 ore, tolto quando il punto è stato creato, è tornato com'era prima del ripristino.",
                        "The Windows limit of one point every 24 hours, removed when the point was created, is back as it was before the restore.");
                    Log.Info("ripristino", "freno delle 24 ore dopo il ripristino: " + (adesso?.ToString() ?? "assente") + " -> " + (a.Freno?.ToString() ?? "assente") + (fatto ? "" : " NON rimesso"));
                }
            }
            // This is set only when a restore was found. A reboot without a restore keeps the
            // previous result.
            UltimoControllato = esito;
            Log.Info("ripristino", "esito del ripristino: " + esito.Stato + ", spariti " + esito.Spariti.Count + ", tornati " + esito.Tornati.Count);
            // l'esito entra nel registro delle cure, come le altre
            try { SondaRegistro()?.Registra(new Risoluzioni.VoceCura { Chiave = "ripristino.sistema", Cosa = Loc.T("Ripristino configurazione di sistema", "System Restore"), Esito = esito.Testo, Riuscita = esito.Riuscito }); }
            catch (System.Exception e) { Log.Warn("ripristino", "esito del ripristino non registrato: " + e.Message); }
            // Failures here are ignored so that the result is still returned.
            try { Risoluzioni.CureEventi.Rimisura("disinstalla"); } catch { }
            return esito;
        }
    }

    private static void TogliFile(string f) { try { System.IO.File.Delete(f); } catch { } }

    private static System.DateTime AvvioDiWindows()
    {
        // Boot time is now minus the uptime. For example, if it is 12:00 and TickCount64 is
        // 7,200,000 ms, boot was at 10:00. MinValue on failure is never after the annotation, so
        // no result comes from it.
        try { return System.DateTime.Now - System.TimeSpan.FromMilliseconds(Environment.TickCount64); }
        catch { return System.DateTime.MinValue; }
    }

    private static int? UltimoEsitoDiWindows()
    {
        try
        {
            using var ns = new System.Management.ManagementClass(new System.Management.ManagementScope(@"\\.\root\default"), new System.Management.ManagementPath("SystemRestore"), null);
            using var r = ns.InvokeMethod("GetLastRestoreStatus", null, null);
            var valore = r?["ReturnValue"];
            return valore == null ? null : Convert.ToInt32(valore);
        }
        catch (System.Exception e) { Log.Info("ripristino", "esito dell'ultimo ripristino non letto: " + e.GetType().Name); return null; }
    }
    #endregion
}
