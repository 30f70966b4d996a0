/*
 * Stores one configuration per automation id in a JSON file and turns it into a Windows scheduled
 * task through schtasks.exe, using per-user task naming so another copy's task with the same name
 * is not taken or removed. When the tool is started with --auto and an id, RunHeadless runs either
 * the health check or the safe cleanup without a window. It collects report rows in a shared
 * field, writes an HTML report, and writes the last run, result and report path back into the
 * configuration. Each read and each write of the file is taken under one static lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// One entry of the configuration dictionary, keyed by id; the defaults mean weekly on Sunday at
/// 03:00 and disabled.
/// </summary>
public sealed class AutomationConfig
{
    public bool Enabled { get; set; }
    public string Frequency { get; set; } = "weekly";
    public string Day { get; set; } = "SUN";
    public int Hour { get; set; } = 3;
    public int Minute { get; set; }
    /// <summary>
    /// Filled in by RunHeadless: LastRun is local time as "yyyy-MM-dd HH:mm", and LastReport is the
    /// saved report path, or empty if writing the report failed.
    /// </summary>
    public string LastRun { get; set; } = "";
    public string LastResult { get; set; } = "";
    public string LastReport { get; set; } = "";
}

/// <summary>
/// Due lavoretti che BraleTra fa da solo a orario: il controllo della salute e la pulizia sicura.
/// Le pianificazioni si creano con schtasks.exe e lanciano lo strumento con --auto e l'id.
/// </summary>
public sealed class AutomationService
{
    /// <summary>
    /// These ids are the JSON keys, the argument after --auto, and the only values IdValidi
    /// accepts.
    /// </summary>
    public const string HealthId = "health";
    public const string CleanupId = "cleanup";

    private readonly HardwareMonitorService _hw;
    private readonly CleanupService _cleanup;
    private readonly StartupService _startup;
    private readonly HealthScoreService _health;
    private readonly DiarioService _diario;
    private readonly HealthHistoryService _storicoSalute;

    /// Le righe del rapporto della corsa in atto.
    private List<(string Prop, string Valore)> _righeDelRapporto = new();

    /// <summary>
    /// _diario may be null; ReportSaluteAdesso checks it before each use.
    /// </summary>
    public AutomationService(HardwareMonitorService hw, CleanupService cleanup, StartupService startup,
        HealthScoreService health, HealthHistoryService storicoSalute, DiarioService diario)
    {
        _hw = hw;
        _cleanup = cleanup;
        _startup = startup;
        _health = health;
        _storicoSalute = storicoSalute;
        _diario = diario;
    }

    /// La configurazione sta nella cartella dati dello strumento.
    private static string ConfigPath => Path.Combine(PortablePaths.DataDir, "automations.json");

    /// Nomi base delle attivita' pianificate.
    private static string TaskName(string id) => id switch
    {
        HealthId => "BraleTra - Controllo salute",
        CleanupId => "BraleTra - Pulizia automatica",
        _ => "BraleTra - " + id
    };

    /// <summary>
    /// Returns a fresh dictionary on each call: a missing file, invalid JSON, a read error or a
    /// null result all give an empty dictionary, never null. Edits to the returned objects are not
    /// kept until Save.
    /// </summary>
    public Dictionary<string, AutomationConfig> LoadAll()
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(ConfigPath))
                    return JsonSerializer.Deserialize<Dictionary<string, AutomationConfig>>(File.ReadAllText(ConfigPath)) ?? new();
            }
            catch { }
            return new();
        }
    }

    /// <summary>
    /// An unknown id gets a new default configuration, which is not stored.
    /// </summary>
    public AutomationConfig Get(string id)
        => LoadAll().TryGetValue(id, out var c) ? c : new AutomationConfig();

    /// <summary>
    /// Writes to a .tmp file first and then moves it over the real file with overwrite, so a failed
    /// write leaves the previous file in place; failures are only logged.
    /// </summary>
    private void SaveAll(Dictionary<string, AutomationConfig> all)
    {
        lock (_lock)
        {
            try
            {
                var json = JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true });
                var tmp = ConfigPath + ".tmp";
                File.WriteAllText(tmp, json);
                File.Move(tmp, ConfigPath, true);
            }
            catch (Exception e) { Log.Warn("auto", "Salvataggio automazioni non riuscito: " + e.Message); }
        }
    }

    /// <summary>
    /// Reloads the whole file and replaces just this id's entry, so the other automation's settings
    /// survive.
    /// </summary>
    public void Save(string id, AutomationConfig c)
    {
        var all = LoadAll();
        all[id] = c;
        SaveAll(all);
    }

    /// Salva e pianifica. Torna se la pianificazione e' riuscita; se l'automazione e' spenta
    /// toglie la pianificazione e torna sempre true.
    public bool Apply(string id, AutomationConfig c)
    {
        // The settings are saved before scheduling, so they persist even if schtasks fails.
        Save(id, c);
        if (!c.Enabled)
        {
            // Turning an automation off removes its task and reports success whatever the removal
            // did.
            Unschedule(id);
            return true;
        }
        return Schedule(id, c);
    }

    /// Dove sta lo strumento.
    private static string ExePath => EseguibileCorrente.Reale;

    /// Crea o sostituisce l'attivita' pianificata di questo utente.
    private bool Schedule(string id, AutomationConfig c)
    {
        try
        {
            // Ids other than health and cleanup are rejected before any task is created.
            if (!IdValidi.Contains(id))
            {
                Log.Warn("auto", "id automazione non riconosciuto: " + id);
                return false;
            }
            var exe = ExePath;
            // Without a known executable path there is nothing for the task to launch.
            if (string.IsNullOrEmpty(exe)) return false;

            // Only "daily", in any letter case, means daily; every other value is treated as
            // weekly.
            var daily = string.Equals(c.Frequency, "daily", StringComparison.OrdinalIgnoreCase);
            // The day is checked case-insensitively and then uppercased, for example "mon" becomes
            // "MON"; an unknown or null day falls back to "SUN".
            var day = GiorniValidi.Contains(c.Day) ? c.Day.ToUpperInvariant() : "SUN";
            // Out-of-range times are pulled into range: Hour 25 becomes 23 and Minute -5 becomes
            // 0.
            var h = Math.Clamp(c.Hour, 0, 23);
            var m = Math.Clamp(c.Minute, 0, 59);

            // The task name comes from AttivitaDellUtente.Nome, which returns the per-user
            // "(name)" variant when the base name belongs to someone else or a personal task
            // already exists. /ST for hour 3, minute 5 is "03:05", and /F replaces an existing
            // task of that name.
            var args = new List<string>
            {
                "/Create", "/TN", AttivitaDellUtente.Nome(TaskName(id), null),
                "/TR", "\"" + exe + "\" --auto " + id,
                "/ST", $"{h:00}:{m:00}",
                "/RL", "HIGHEST",
                "/F",
            };
            // Weekly schedules also need /D with the day; daily ones take no day.
            if (daily) { args.Add("/SC"); args.Add("DAILY"); }
            else { args.Add("/SC"); args.Add("WEEKLY"); args.Add("/D"); args.Add(day); }

            // The result is simply whether schtasks reported success.
            return RunSchtasks(args);
        }
        catch (Exception e)
        {
            // Any exception while building or running the command is logged and reported as
            // failure.
            Log.Warn("auto", "pianificazione fallita: " + e.Message);
            return false;
        }
    }

    /// Toglie solo l'attivita' di questo utente, non quella di un'altra copia con lo stesso nome.
    private void Unschedule(string id)
    {
        // Unknown ids are ignored, so no task outside the two known names can be deleted here.
        if (!IdValidi.Contains(id)) return;
        // Deletes the base-named task only when its principal matches the current user, and the
        // per-user task whenever it exists.
        AttivitaDellUtente.TogliLaMia(TaskName(id), null);
    }

    /// Se esiste l'attivita' di questo utente, non quella di un'altra copia con lo stesso nome.
    public bool IsScheduled(string id)
    {
        // Unknown ids are never reported as scheduled.
        if (!IdValidi.Contains(id)) return false;
        return AttivitaDellUtente.EsisteLaMia(TaskName(id), null);
    }

    private static bool RunSchtasks(IReadOnlyList<string> args)
    {
        // Calls ProcessRunner directly with an 8-second timeout, not through the
        // AttivitaDellUtente.Schtasks hook.
        var r = ProcessRunner.Run("schtasks.exe", args.ToArray(), 8000);
        // A timeout is logged separately; the return value still comes only from Ok.
        if (r.TimedOut) Log.Warn("auto", "schtasks non ha risposto entro il tempo previsto");
        return r.Ok;
    }

    /// Esegue senza finestra il lavoretto indicato, ne scrive il rapporto e ne salva l'esito.
    public string RunHeadless(string id)
    {
        string esito;
        // A new list is placed in the shared field before the job runs, so RunHealth and
        // RunCleanup add to the same list that goes into the report.
        var righe = new List<(string, string)>();
        _righeDelRapporto = righe;
        // Local time of the start, used for both the report header and LastRun.
        var quando = DateTime.Now;

        try
        {
            // An unknown id returns a localized message instead of throwing; exceptions from the
            // job become an "Error: ..." result.
            esito = id switch
            {
                HealthId => RunHealth(),
                CleanupId => RunCleanup(),
                _ => Loc.T("Automazione sconosciuta.", "Unknown automation.")
            };
        }
        catch (Exception e) { esito = Loc.T("Errore: ", "Error: ") + MessaggioDiErrore.Motivo("auto", "operazione a orario", e) + "."; }

        // Il rapporto si scrive anche quando l'operazione non e' riuscita.
        var percorsoRapporto = "";
        // The report is written even when the job failed; the path stays empty if saving throws.
        try { percorsoRapporto = ReportService.Salva("automazione-" + id, HtmlRapporto(TitoloDi(id), quando, esito, righe)); }
        catch (Exception e) { Log.Warn("auto", "rapporto non scritto: " + e.Message); }

        // Ultima corsa, esito e rapporto restano nella configurazione.
        try
        {
            // The configuration is read again at this point so the latest saved settings are
            // updated, not a copy from before the run.
            var cfg = Get(id);
            cfg.LastRun = quando.ToString("yyyy-MM-dd HH:mm");
            cfg.LastResult = esito;
            cfg.LastReport = percorsoRapporto;
            Save(id, cfg);
        }
        catch { }

        // The result is logged and also returned to the caller.
        Log.Info("auto", id + ": " + esito);
        return esito;
    }

    /// Il punteggio della salute di adesso.
    public int PunteggioSaluteAdesso() => ReportSaluteAdesso().Score;

    /// Il referto intero, per chi ha bisogno di piu' del numero.
    public HealthReport ReportSaluteAdesso()
    {
        var snapshot = _hw.GetSnapshot();
        // Only the system temporary bytes from a cleanup inventory snapshot feed the score.
        var cacheBytes = InventarioPulizia.Fotografia(_cleanup, null, null, default).ByteTemporaneiDiSistema;
        var avvii = _startup.GetStartupItems();
        var troppiStessoAvvio = _startup.QuantiPartonoConWindows();

        // La memoria di adesso si registra nel diario del giorno; senza dati nel diario
        // vale quella di adesso.
        if (_diario is not null)
        {
            // Today's memory is recorded only when the snapshot has RAM with TotalGb above 0;
            // recording errors are ignored.
            if (snapshot?.Ram is { TotalGb: > 0 } mem)
                try { _diario.RegistraMemoriaDelGiorno(mem.UsagePercent); } catch { }
        }
        // -1 means no diary value. It then falls back to current usage, and stays -1 when RAM is
        // unknown too.
        var memoriaDiOggi = _diario?.MemoriaDiOggi() ?? -1d;
        if (memoriaDiOggi < 0 && snapshot?.Ram is { TotalGb: > 0 } memFallback)
            memoriaDiOggi = memFallback.UsagePercent;

        // The score is computed from the hardware snapshot, cleanup, startup, event log, history
        // and settings inputs gathered here.
        return _health.Calculate(
            snapshot,
            cacheBytes,
            troppiStessoAvvio,
            EventLogService.VolteDaControllare(),
            memoriaDiOggi,
            EventLogService.SecondiAvvioSuCuiSiPuoAgire(avvii),
            Helpers.AppSettings.Current.AreeSaluteEscluse,
            null,
            LettureNuove.Correnti(null),
            AvvioStorico.SecondiPerIlGiudizio(_diario?.Load(), DateTime.Now),
            // Quelli che partivano leggeri e adesso no: il referto li dice, il punteggio no,
            // perche' sono programmi regolari, non danni.
            _startup.QuantiDaAlleggerire());
    }

    /// <summary>
    /// Unknown ids use the id itself as the title; a null id gives an empty title.
    /// </summary>
    public static string TitoloDi(string id) => id switch
    {
        HealthId => Loc.T("Controllo automatico", "Automatic check"),
        CleanupId => Loc.T("Pulizia periodica", "Periodic cleanup"),
        _ => id ?? ""
    };

    /// Il rapporto in una pagina HTML semplice, leggibile in qualsiasi browser.
    public static string HtmlRapporto(string titolo, DateTime quando, string esito,
        IEnumerable<(string Prop, string Valore)>? righe)
    {
        // Every dynamic text goes through HTML encoding, with null treated as empty.
        string H(string s) => WebUtility.HtmlEncode(s ?? "");

        var s = new StringBuilder();
        s.Append("<!DOCTYPE html><html lang=\"it\"><head><meta charset=\"utf-8\">");
        s.Append("<title>BraleTra - ").Append(H(titolo)).Append("</title>");
        s.Append("<style>body{font-family:Segoe UI,Arial,sans-serif;max-width:720px;margin:32px auto;padding:0 16px;color:#1b1b1b}");
        s.Append("h1{font-size:22px}p.quando{color:#555}table{border-collapse:collapse;width:100%}td{padding:6px 8px;border-bottom:1px solid #ddd}td:first-child{color:#555;width:40%}");
        s.Append(".esito{padding:12px 14px;border-radius:8px;background:#eef6ee;margin:16px 0}</style></head><body>");
        s.Append("<h1>BraleTra: ").Append(H(titolo)).Append("</h1>");
        // Date and time use the localized formats and the culture chosen by Loc.
        s.Append("<p class=\"quando\">").Append(H(Loc.T("Eseguito il {0} alle {1}", "Run on {0} at {1}",
            quando.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate), quando.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate)))).Append("</p>");
        s.Append("<div class=\"esito\">").Append(H(esito)).Append("</div>");
        // RunHeadless always passes a list, so an empty list still produces an empty table.
        if (righe is not null)
        {
            s.Append("<table>");
            foreach (var (prop, valore) in righe)
                s.Append("<tr><td>").Append(H(prop)).Append("</td><td>").Append(H(valore)).Append("</td></tr>");
            s.Append("</table>");
        }
        s.Append("<p class=\"quando\">").Append(H(Loc.T("Questo rapporto resta solo su questo computer.",
            "This report stays only on this computer."))).Append("</p></body></html>");
        return s.ToString();
    }

    private string RunHealth()
    {
        // Reads the list that RunHeadless set just before the call.
        var tr = _righeDelRapporto;
        var report = ReportSaluteAdesso();
        // The displayed score, not the raw report.Score, is what goes into the history and the
        // report.
        var voto = ModelloDelVoto.Mostrato(report.Score, SaluteCorrente.Cose);
        _storicoSalute.Record(voto);
        tr.Add((Loc.T("Punteggio", "Score"), voto + "/100 " + ModelloDelVoto.Giudizio(voto, report.Rating)));
        // One row per item: excluded, not measured, or the points removed plus the detail;
        // PuntiTolti 5 with detail "x" gives "-5 x", and 0 gives just "x".
        foreach (var voce in report.Voci ?? new List<VoceSalute>())
            tr.Add((voce.Nome, voce.Esclusa ? Loc.T("esclusa dal punteggio", "excluded from the score")
                : !voce.Misurata ? Loc.T("non misurata", "not measured")
                : (voce.PuntiTolti > 0 ? "-" + voce.PuntiTolti + " " : "") + voce.Dettaglio));
        return Loc.T("Punteggio salute {0}/100 registrato.", "Score {0}/100 recorded.", voto);
    }

    private string RunCleanup()
    {
        var tr = _righeDelRapporto;
        // Solo la pulizia sicura.
        var r = _cleanup.PuliziaSicura(null, true);
        // If a cleanup is already running, the report gets one row and the job stops there.
        if (r.GiaInCorso)
        {
            tr.Add((Loc.T("Esito", "Result"), CleanupService.FraseGiaInCorso));
            return CleanupService.FraseGiaInCorso;
        }
        // Empty when no open programs were reported; both later uses check the length.
        var frase = ProgrammiAperti.Frase(r.ProgrammiAperti);
        tr.Add((Loc.T("Liberati", "Freed"), CleanupService.FormatBytes(r.BytesLiberatiDavvero)));
        tr.Add((Loc.T("File tolti", "Files removed"), r.FilesDeleted.ToString()));
        tr.Add((Loc.T("Saltati perché in uso", "Skipped because in use"), r.FilesSkipped.ToString()));
        // Loc.N picks the singular or plural text from FilesMessiDaParte and also fills in the
        // formatted bytes and the 3 days.
        if (r.ZonaUsata)
            tr.Add((Loc.T("Nella zona di sicurezza", "In the safety zone"), Loc.N(r.FilesMessiDaParte,
                "1 file ({1}), per {2} giorni; da Pulizia si svuota subito",
                "{0} file ({1}), per {2} giorni; da Pulizia si svuota subito",
                "1 file ({1}), for {2} days; from Cleanup you can empty it now",
                "{0} files ({1}), for {2} days; from Cleanup you can empty it now",
                CleanupService.FormatBytes(r.BytesMessiDaParte), 3)));
        if (r.ZonaSaltataPerDiscoPieno)
            tr.Add((Loc.T("Zona di sicurezza", "Safety zone"),
                Loc.T("non usata: disco quasi pieno, file cancellati subito", "not used: disk almost full, files deleted right away")));
        if (frase.Length > 0) tr.Add((Loc.T("Programmi aperti", "Open programs"), frase));
        // Space is measured again only when something was actually freed or deleted.
        if (r.BytesFreed > 0 || r.FilesDeleted > 0)
            BraleTra.Services.Risoluzioni.CureEventi.Rimisura("spazio"); // lo spazio liberato si rimisura subito
        // The end sentence, followed by the open-programs sentence when there is one.
        return CleanupService.FraseDellaFine(r) + (frase.Length > 0 ? " " + frase : "");
    }

    /// <summary>
    /// Day names are matched without regard to letter case.
    /// </summary>
    private static readonly HashSet<string> GiorniValidi = new(StringComparer.OrdinalIgnoreCase)
        { "MON", "TUE", "WED", "THU", "FRI", "SAT", "SUN" };

    /// Solo per i nostri due.
    private static readonly HashSet<string> IdValidi = new(StringComparer.Ordinal)
        { HealthId, CleanupId };

    /// <summary>
    /// Static, so every instance shares one lock around the single configuration file.
    /// </summary>
    private static readonly object _lock = new();
}
