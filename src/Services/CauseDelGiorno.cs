/*
 * Finds, for Windows errors that repeat, a recent driver or Windows Update change that may have
 * caused them, and keeps the result on disk for about a day. CausaRadiceLettore reads the Event
 * Log and the device registry: Cambiamenti collects changes, Storia collects when one error key
 * occurred, and ApplicaAiGruppi feeds both to CausaRadice.Trova and writes the cause into each
 * repeated group. CauseDelGiorno runs that chain through Calcola on a background task, keeps only
 * causes with a remedy, and saves them as JSON at FileCorrente. Callers read them back with Leggi,
 * check DaRifare or ValidaIl, and drop already cured ones with SenzaQuelleGiaCurate.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using BraleTra.Helpers;
using BraleTra.Services.Recupero;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services;

/// <summary>Quando e perché un driver ha iniziato a dare problemi.</summary>
public static class CausaRadiceLettore
{
    const string RegistroDispositivi = "Microsoft-Windows-Kernel-PnP/Configuration";

    /// <summary>I cambiamenti di driver e Windows degli ultimi giorni, dal più vecchio.</summary>
    public static IReadOnlyList<Cambiamento> Cambiamenti(int giorni = 30)
    {
        var esiti = new List<Cambiamento>();
        // The XPath timediff filter works in milliseconds: 30 days gives 2,592,000,000.
        long milli = (long)TimeSpan.FromDays(giorni).TotalMilliseconds;

        // Leggi reads newest first, so when the 2000 cap is reached, the oldest events in the
        // window are the ones left out.
        foreach (var r in Leggi(RegistroDispositivi,
            $"*[System[EventID=400 and TimeCreated[timediff(@SystemTime) <= {milli}]]]", 2000))
        {
            // Each record owns a native handle, so it is disposed here even when the loop
            // continues.
            using (r)
            {
                string id = Dato(r, 0);
                bool fine = CausaRadice.Vero(Dato(r, 6));
                bool installazione = CausaRadice.Vero(Dato(r, 11));
                // Without a device id there is no registry key to name the device, so the event is
                // skipped.
                if (id.Length == 0) continue;
                // Fine senza Installation: è di riavvio in riavvio, non un cambiamento.
                if (fine && !installazione) continue;
                var (nome, svc) = Dispositivo(id);
                var c = CausaRadice.DaDriver(r.TimeCreated ?? DateTime.MinValue,
                    id, fine, installazione, nome, svc);
                // DaDriver may return null, and such an event adds nothing.
                if (c != null) esiti.Add(c);
            }
        }
        foreach (var r in Leggi("System",
            $"*[System[Provider[@Name='Microsoft-Windows-WindowsUpdateClient'] and EventID=19 and TimeCreated[timediff(@SystemTime) <= {milli}]]]", 500))
        {
            using (r)
            {
                var c = CausaRadice.DaAggiornamento(r.TimeCreated ?? DateTime.MinValue, Dato(r, 0));
                if (c != null) esiti.Add(c);
            }
        }
        // Both queries return newest first and are merged, so the list is re-sorted by time to
        // become oldest first.
        return esiti.OrderBy(c => c.Quando).ToList();
    }

    /// <summary>Quando l'errore si è ripetuto negli ultimi giorni, e da quando il registro
    /// ha memoria (non prima dell'inizio del periodo).</summary>
    public static (List<DateTime> quando, DateTime primoDelRegistro)
        Storia(string registro, string sorgente, int eventId, string chiave, int giorni = 30)
    {
        var quando = new List<DateTime>();
        DateTime da = DateTime.Now.AddDays(-giorni);
        long milli = (long)TimeSpan.FromDays(giorni).TotalMilliseconds;
        // The provider name goes inside a quoted XPath literal, so apostrophes are escaped to keep
        // the query well formed.
        string xpath = $"*[System[Provider[@Name='{sorgente.Replace("'", "&apos;", StringComparison.Ordinal)}'] and EventID={eventId} and TimeCreated[timediff(@SystemTime) <= {milli}]]]";
        foreach (var r in Leggi(registro, xpath, 1000))
            using (r)
            {
                // A SystemEvent is built only so that ErroriQuadro.ChiaveDi computes the same key
                // used for the groups; records with another key are dropped.
                var ev = new SystemEvent
                {
                    Source = r.ProviderName ?? "", EventId = r.Id, LogName = registro
                };
                // Reading the properties can throw; the event is then keyed from whatever fields
                // were set.
                try { ev.Proprieta = r.Properties.Select(p => Convert.ToString(p.Value, CultureInfo.InvariantCulture) ?? "").ToList(); }
                catch { }
                try { ev.Message = r.FormatDescription() ?? ""; }
                catch { /* Event Log cancellati: il messaggio resta dalle proprietà */ }
                if (!string.Equals(ErroriQuadro.ChiaveDi(ev), chiave, StringComparison.OrdinalIgnoreCase)) continue;
                if (r.TimeCreated.HasValue) quando.Add(r.TimeCreated.Value);
            }
        DateTime primo = PrimoDelRegistro(registro);
        // The start of the history is the later of the log's oldest record and the window start.
        // With a 30-day window and an oldest record from 10 days ago, the result is 10 days ago.
        // If the log cannot be read, MaxValue is returned.
        return (quando, primo > da ? primo : da);
    }

    /// <summary>
    /// Writes a cause into each group whose error repeated, and returns how many groups got one.
    /// The last four parameters let callers replace the Event Log reads, the clock and the
    /// notification.
    /// </summary>
    public static int ApplicaAiGruppi(
        IList<GruppoErrori> gruppi, IEnumerable<SystemEvent> eventi,
        Func<Cambiamento, string> rimedioPer,
        Func<IReadOnlyList<Cambiamento>>? leggiCambiamenti = null,
        Func<SystemEvent, string, (List<DateTime> quando, DateTime primoDelRegistro)>? leggiStoria = null,
        DateTime? adesso = null, Action<GruppoErrori, CausaTrovata>? trovata = null)
    {
        // A single occurrence gives no repetition to set against a change, so only groups seen at
        // least twice are considered.
        var sotto = (gruppi ?? []).Where(g => g != null && g.Volte >= 2).ToList();
        if (sotto.Count == 0) return 0;
        var tutti = (eventi ?? []).Where(e => e != null).ToList();
        // Changes are read only once groups exist, which avoids the Event Log query when there is
        // nothing to explain.
        var cambiamenti = (leggiCambiamenti ?? (() => Cambiamenti())).Invoke();
        if (cambiamenti.Count == 0) return 0;  // senza cambiamenti non c'è causa da cercare
        int trovate = 0;
        foreach (var g in sotto)
        {
            // The first event with the group's key supplies the log, source and id for the history
            // query.
            var ev = tutti.FirstOrDefault(e =>
                string.Equals(ErroriQuadro.ChiaveDi(e), g.Chiave, StringComparison.OrdinalIgnoreCase));
            // Without a log name Storia has no log to query.
            if (ev == null || string.IsNullOrWhiteSpace(ev.LogName)) continue;
            var (quando, primo) = leggiStoria != null
                ? leggiStoria(ev, g.Chiave)
                : Storia(ev.LogName, ev.Source, ev.EventId, g.Chiave);
            var c = CausaRadice.Trova(ev.Source, ev.EventId, ev.Message, quando, primo, cambiamenti,
                rimedioPer, adesso ?? DateTime.Now);
            if (c == null) continue;
            // The cause is put in front of any reason already present, separated by a space.
            g.Reason = c.Causa + (string.IsNullOrWhiteSpace(g.Reason) ? "" : " " + g.Reason);
            g.CosaFare = c.CosaFare;
            g.Risoluzione = c.Rimedio;
            trovate++;
            trovata?.Invoke(g, c);
            Log.Info("causa-radice", $"{g.Chiave}: {c.Cambiamento.Tipo} {c.Cambiamento.Nome} del {c.Cambiamento.Quando.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture)} -> {c.Rimedio}");
        }
        return trovate;
    }

    /// <summary>
    /// Without ReverseDirection the reader starts at the oldest record, so the first event read
    /// marks how far back the log goes.
    /// </summary>
    static DateTime PrimoDelRegistro(string registro)
    {
        try
        {
            using var r = new EventLogReader(new EventLogQuery(registro, PathType.LogName, "*"));
            using var e = r.ReadEvent();
            return e?.TimeCreated ?? DateTime.MaxValue;
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException or InvalidOperationException)
        {
            // MaxValue means no history is known; Storia then returns it as the start.
            return DateTime.MaxValue;
        }
    }

    /// <summary>Nome leggibile di un dispositivo dall'id PCI\... nel registro.</summary>
    public static (string nome, string servizio) Dispositivo(string id)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@$"SYSTEM\CurrentControlSet\Enum\{id}");
            if (k == null) return ("", "");
            string nome = k.GetValue("FriendlyName") as string ?? "";
            // DeviceDesc is used only when FriendlyName is missing or empty.
            if (nome.Length == 0)  // "PCI\VEN_...;Nome;x;y": il nome è l'ultimo tratto
            {
                string desc = k.GetValue("DeviceDesc") as string ?? "";
                int i = desc.LastIndexOf(';');
                // When the text has no ';', the whole description is kept.
                nome = i >= 0 ? desc[(i + 1)..] : desc;
            }
            return (nome.Trim(), (k.GetValue("Service") as string ?? "").Trim());
        }
        // Non concesso o non presente: senza nome il rimedio per quell'id non c'è
        // comunque, non è un'informazione che si perde per scelta.
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException
            or IOException or ArgumentException) { return ("", ""); }
    }

    /// <summary>
    /// Returns the i-th event property as invariant text, or "" when the index is out of range or
    /// reading fails.
    /// </summary>
    static string Dato(EventRecord r, int i)
    {
        try { return r.Properties.Count <= i ? "" : Convert.ToString(r.Properties[i].Value, CultureInfo.InvariantCulture) ?? ""; }
        catch (Exception ex) when (ex is EventLogException or InvalidOperationException) { return ""; }
    }

    /// <summary>Al più <paramref name="tetto"/> eventi del registro, dal più recente.</summary>
    static IEnumerable<EventRecord> Leggi(string registro, string xpath, int tetto)
    {
        // The method is an iterator, so this reader is created only when enumeration starts; if
        // opening fails, the reason is logged and the sequence is empty.
        EventLogReader? lettore = null;
        try { lettore = new EventLogReader(new EventLogQuery(registro, PathType.LogName, xpath) { ReverseDirection = true }); }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException or InvalidOperationException)
        {
            Log.Info("causa-radice", $"registro {registro} non letto: {ex.GetType().Name}");
        }
        if (lettore == null) yield break;
        // The reader is disposed when enumeration ends or the caller's foreach stops early. The
        // yielded records remain the caller's to dispose.
        using (lettore)
            for (int n = 0; n < tetto; n++)
            {
                EventRecord? r;
                try { r = lettore.ReadEvent(); }
                catch (Exception ex) when (ex is EventLogException or InvalidOperationException) { yield break; }
                if (r == null) yield break;
                yield return r;
            }
    }
}

/// <summary>Le cause già trovate una volta sola, per non rileggere le Event Log a ogni
/// apertura del quadro: cambiano al più una volta al giorno.</summary>
public sealed class CauseDelGiorno
{
    /// <summary>Per quanti giorni le cause salvate restano valide.</summary>
    public const int GiorniDiValidita = 2;

    /// <summary>
    /// Causes whose remedy was found, as saved to and read from the JSON file.
    /// </summary>
    public IList<CausaDelGiorno> Cause { get; set; } = [];
    /// <summary>
    /// When the causes were computed; DaRifare, ValidaIl and SenzaQuelleGiaCurate all compare
    /// against it.
    /// </summary>
    public DateTime Quando { get; set; }

    /// <summary>
    /// 1 while a background computation runs in this process, otherwise 0; changed only through
    /// Interlocked.
    /// </summary>
    static int _inCorso;

    /// <summary>Si rifà se non c'è o se è di un giorno precedente.</summary>
    public static bool DaRifare(CauseDelGiorno? ultimo, DateTime adesso)
        => ultimo == null || ultimo.Quando.Date < adesso.Date;

    /// <summary>Ci sono cause, non sono datate nel futuro e non sono scadute.</summary>
    public bool ValidaIl(DateTime adesso)
        => Cause != null && Cause.Count > 0 && Quando <= adesso.AddMinutes(5)
           && adesso - Quando <= TimeSpan.FromDays(GiorniDiValidita);

    /// <summary>Calcola le cause in background dopo un'attesa, a priorità bassa.
    /// Un solo conto alla volta: due finestre non devono farlo due volte.</summary>
    public static void CalcolaOggiInSottofondo(Func<EventLogService?> eventi,
        Func<CatalogoRisoluzioni?> catalogo, TimeSpan attesa)
    {
        // Under automated tests no background Event Log work is started.
        if (AccessoAiDischi.SottoProveAutomatiche) return;
        if (!DaRifare(Leggi(FileCorrente), DateTime.Now)) return;
        // Exchange sets the flag and returns the old value in one step, so a second caller that
        // sees 1 leaves without starting a task.
        if (Interlocked.Exchange(ref _inCorso, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            var prima = Thread.CurrentThread.Priority;
            try
            {
                await Task.Delay(attesa).ConfigureAwait(false);
                // Checked again after the wait, since a saved file for today may have appeared in
                // the meantime.
                if (!DaRifare(Leggi(FileCorrente), DateTime.Now)) return;
                var log = eventi?.Invoke();
                var cat = catalogo?.Invoke();
                if (log == null || cat == null) return;
                // L'Event Log e il registro chiedono al sistema: a priorità bassa il
                // calcolo lascia il passo al resto dell'applicazione.
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The remedy key is kept only if the catalogue has an entry for it; an empty
                // string makes Calcola drop that cause.
                var d = Calcola(log.GetRecentErrors(7, 100), rimedioPer: c =>
                {
                    string chiave = CausaRadice.ChiaveDelRimedio(c);
                    return cat.Trova(chiave) == null ? "" : chiave;
                }, leggiCambiamenti: null, leggiStoria: null, adesso: DateTime.Now, nomeInterno: cat.NomeInternoServizio);
                d.Salva(FileCorrente);
                Log.Info("causa-radice", $"cause del giorno: {d.Cause.Count} in {sw.ElapsedMilliseconds} ms");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Log.Warn("causa-radice", $"cause del giorno non calcolate: {ex.GetType().Name}");
            }
            finally
            {
                // The thread is a pool thread, so the priority captured at the start is put back,
                // and the flag is cleared so a later call can run.
                Thread.CurrentThread.Priority = prima;
                Interlocked.Exchange(ref _inCorso, 0);
            }
        });
    }

    /// <summary>Toglie le cause il cui rimedio è stato applicato dopo il calcolo.</summary>
    public CauseDelGiorno SenzaQuelleGiaCurate(IEnumerable<(string rimedio, DateTime quando)> cureFatte)
    {
        // Changes the causes in place and returns this object so calls can be chained.
        if (cureFatte == null || Cause == null || Cause.Count == 0) return this;
        // Only cures applied after the computation count, since earlier ones were already in
        // effect when the causes were found.
        var dopo = cureFatte.Where(v => !string.IsNullOrWhiteSpace(v.rimedio) && v.quando > Quando).ToList();
        if (dopo.Count == 0) return this;
        // A cause whose Rimedio is equal, case-sensitively, to the remedy of such a cure is
        // removed. A cure named "X" applied an hour after Quando removes every cause whose Rimedio
        // is "X".
        Cause = Cause.Where(c => !dopo.Any(v => string.Equals(v.rimedio, c.Rimedio, StringComparison.Ordinal))).ToList();
        return this;
    }

    /// <summary>Il file delle cause: sotto prove automatiche in una cartella temporanea
    /// propria del processo.</summary>
    public static string FileCorrente => Path.Combine(
        AccessoAiDischi.SottoProveAutomatiche
            ? Path.Combine(Path.GetTempPath(), "tf-cause-del-giorno-" + Environment.ProcessId)
            : PortablePaths.DataDir,
        "cause-degli-errori.json");

    public static CauseDelGiorno? Leggi(string file)
    {
        // A missing file, a read error or invalid JSON all return null, which DaRifare treats as
        // needing a new computation.
        try { return File.Exists(file) ? JsonSerializer.Deserialize<CauseDelGiorno>(File.ReadAllText(file)) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public void Salva(string file)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var tmp = file + ".tmp";
            // Writing to a side file and then moving it over the target means a reader sees either
            // the old file or the new one, never a half-written one.
            File.WriteAllText(tmp, JsonSerializer.Serialize(this));
            File.Move(tmp, file, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed save is only logged, so the causes are computed again on the next call.
            Log.Warn("causa-radice", $"cause del giorno non salvate: {ex.Message}");
        }
    }

    /// <summary>Raggruppa gli errori, cerca per ogni gruppo il cambiamento che l'ha
    /// preceduto e tiene le cause che hanno un rimedio.</summary>
    public static CauseDelGiorno Calcola(
        IEnumerable<SystemEvent> errori, Func<Cambiamento, string> rimedioPer,
        Func<IReadOnlyList<Cambiamento>>? leggiCambiamenti,
        Func<SystemEvent, string, (List<DateTime> quando, DateTime primoDelRegistro)>? leggiStoria,
        DateTime adesso, Func<string, string>? nomeInterno = null)
    {
        // Quando is the given time rather than the clock, so the validity checks follow the
        // caller's time.
        var esito = new CauseDelGiorno { Quando = adesso };
        var lista = (errori ?? []).ToList();
        // The errors are grouped the same way as on the page, so the saved keys match the groups
        // shown there.
        var gruppi = ErroriQuadro.GruppiDellaPagina(lista, nomeInterno);
        CausaRadiceLettore.ApplicaAiGruppi(gruppi, lista, rimedioPer,
            leggiCambiamenti, leggiStoria, adesso, (g, c) =>
        {
            // A cause without a remedy is still written into its group, but it is not saved.
            if (string.IsNullOrWhiteSpace(c.Rimedio)) return;
            esito.Cause.Add(new CausaDelGiorno
            {
                Errore = g.NomeLeggibile, Chiave = g.Chiave, Volte = g.Volte,
                Causa = c.Causa, CosaFare = c.CosaFare, Rimedio = c.Rimedio
            });
        });
        return esito;
    }
}

/// <summary>
/// One saved cause: the group's readable name, key and count together with the text found for it.
/// </summary>
public sealed class CausaDelGiorno
{
    public string Errore { get; set; } = "";
    /// <summary>
    /// The group key, compared without regard to case when events are matched.
    /// </summary>
    public string Chiave { get; set; } = "";
    public int Volte { get; set; }
    public string Causa { get; set; } = "";
    public string CosaFare { get; set; } = "";
    /// <summary>La voce del catalogo da offrire.</summary>
    public string Rimedio { get; set; } = "";
}
