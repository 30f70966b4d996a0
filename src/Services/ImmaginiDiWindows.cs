using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;

namespace BraleTra.Services;

/// <summary>
/// Lo stato dell'immagine di sistema su questo computer: quando l'ultima è riuscita, su che disco, e se
/// l'ultimo tentativo degli ultimi trenta giorni non è andato a buon fine.
/// <para>
/// Si legge dal computer: dalle cartelle che Windows ha scritto sotto <c>WindowsImageBackup</c> con il
/// nome del computer, dal registro eventi di Windows Backup e dall'ultimo esito salvato nella
/// configurazione.
/// </para>
/// <para>
/// I codici dei falliti sono quelli di <see cref="DiarioDeiBackupDiTerzi.Fonti"/> per Windows Backup.
/// È una lettura, non un aggiustamento.
/// </para>
/// </summary>
public static class ImmaginiDiWindows
{
    /// <summary>Codici del registro che valgono «l'immagine è mancata», presi dalla stessa tabella di
    /// tutti gli altri programmi di backup.</summary>
    private static readonly int[] Falliti = DiarioDeiBackupDiTerzi.Fonti
        .First(f => string.Equals(f.Registro, "Microsoft-Windows-Backup", StringComparison.Ordinal))
        .NonRiusciti;

    /// <summary>
    /// Failures older than this many days are dropped before the most recent one is chosen, so an
    /// old failure never shows as current.
    /// </summary>
    public const int GiorniDelFallito = 30;

    private static readonly object _lock = new();
    /// <summary>
    /// Cached result with the local time it was read; a failed read is cached as null too, so a
    /// broken read is retried only after two minutes.
    /// </summary>
    private static (DateTime Quando, ImmagineDiWindows Stato)? _letta;

    /// <summary>Le cartelle di <c>WindowsImageBackup/&lt;computer&gt;/</c> si chiamano
    /// <c>Backup aaaa-MM-gg HHmmss</c>, con l'orario in UTC: ne ricava l'ora locale.</summary>
    public static DateTime? DataDallaCartella(string nome)
    {
        var n = (nome ?? "").Trim();
        if (!n.StartsWith("Backup ", StringComparison.OrdinalIgnoreCase)) return null;
        // Skips the seven characters of "Backup " already checked above; the rest must be exactly
        // "yyyy-MM-dd HHmmss", for example "Backup 2024-03-05 141530" gives 14:15:30 UTC turned
        // into local time.
        var testo = n[7..];
        return DateTime.TryParseExact(testo, "yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var quando)
            ? DateTime.SpecifyKind(quando, DateTimeKind.Utc).ToLocalTime()
            : null;
    }

    /// <summary>Se il testo del fallito dice che è finito lo spazio: i codici di Windows o il messaggio,
    /// in italiano o in inglese.</summary>
    public static bool PerSpazio(string testo)
    {
        var m = (testo ?? "").ToLowerInvariant();
        // Matches are on the lowercased text, so hexadecimal codes must be written here in
        // lowercase or digits only; the English and Italian phrases are checked as substrings.
        return m.Contains("80780048") || m.Contains("80070070") || m.Contains("80070027")
            || m.Contains("80780119") || m.Contains("spazio su disco insufficiente")
            || m.Contains("spazio insufficiente") || m.Contains("abbastanza spazio")
            || m.Contains("not enough space") || m.Contains("not enough disk space")
            || m.Contains("insufficient disk space");
    }

    /// <summary>Da che disco viene un evento, guardando i dati separati da <c>;</c>: un pezzo che è una
    /// lettera di unità (<c>D:</c> o <c>D:\</c>) dà quel disco, un percorso di rete (<c>\\server\cartella</c>)
    /// dà il percorso stesso. Se nessun pezzo lo dice, resta vuoto.</summary>
    public static string DiscoNeiDati(string dati)
    {
        foreach (var pezzo in (dati ?? "").Split(';'))
        {
            var p = pezzo.Trim();
            // Accepts "D:" or "D:\" only, returned as uppercase "D:"; a longer path such as
            // "D:\cartella" is not taken as a drive.
            if (p.Length is 2 or 3 && char.IsLetter(p[0]) && p[1] == ':' &&
                (p.Length == 2 || p[2] == '\\')) return p[..2].ToUpperInvariant();
            // Una destinazione di rete si restituisce intera, senza la barra finale.
            if (p.StartsWith(@"\\", StringComparison.Ordinal) && p.Length > 2) return p.TrimEnd('\\');
        }
        return "";
    }

    /// <param name="trovate">Le cartelle su ogni disco, data e disco di ognuna.</param>
    /// <param name="eventi">I falliti dal registro e dall'ultimo esito salvato.</param>
    /// <param name="discoFallito">Il disco da usare quando i dati dell'evento non lo dicono.</param>
    public static ImmagineDiWindows Componi(
        IEnumerable<(DateTime Data, string Disco)> trovate,
        IEnumerable<EventoImmagine> eventi,
        string discoFallito)
    {
        var s = new ImmagineDiWindows();

        // Keeps the latest date and its drive; on equal dates the first one seen wins, because
        // later ones with the same date are skipped.
        foreach (var (data, disco) in trovate ?? [])
        {
            if (s.UltimaRiuscita.HasValue && data <= s.UltimaRiuscita.Value) continue;
            s.UltimaRiuscita = data;
            s.Disco = disco ?? "";
        }

        // Only events whose id is one of the failure codes count; among them the newest wins, and
        // with none the failure fields stay at their defaults.
        var fallito = (eventi ?? [])
            .Where(e => Falliti.Contains(e.Id))
            .OrderByDescending(e => e.Quando)
            .FirstOrDefault();

        if (fallito is not null)
        {
            s.UltimoFallito = fallito.Quando;
            s.FallitoPerSpazio = PerSpazio(fallito.Dati);

            // Il disco si prende dai dati dell'evento; se non lo dicono, quello passato da chi chiama.
            s.DiscoFallito = DiscoNeiDati(fallito.Dati) is { Length: > 0 } quale ? quale : discoFallito ?? "";
        }

        return s;
    }

    /// <summary>Lo stato letto dal computer, tenuto per due minuti. Sotto prova restituisce null, e
    /// anche quando la lettura non riesce.</summary>
    public static ImmagineDiWindows? Leggi(BackupConfig? c)
    {
        // The test replacement takes precedence over the cache and over the automated-test guards.
        if (Lettore is not null) return Lettore();
        if (BackupDiAltriProgrammi.ProvaIsolata || Recupero.AccessoAiDischi.SottoProveAutomatiche) return null;
        lock (_lock)
        {
            // Two-minute cache based on DateTime.Now; Dimentica clears it so the next call reads
            // again.
            if (_letta is { } memo && DateTime.Now - memo.Quando < TimeSpan.FromMinutes(2)) return memo.Stato;
            ImmagineDiWindows? stato = null;
            try { stato = LeggiDalComputer(c); } catch (Exception ex) { Log.Warn("backup", "immagini di Windows non lette: " + ex.Message); }
            _letta = (DateTime.Now, stato);
            return stato;
        }
    }

    /// <summary>Chiamata da chi ha appena fatto qualcosa e vuole la scadenza aggiornata.</summary>
    public static void Dimentica()
    {
        lock (_lock) _letta = null;
    }

    // Sostituisce la lettura dal computer nei test.
    internal static Func<ImmagineDiWindows>? Lettore;

    // ---------------------------------------------------------------------------------------------
    // Letture dal computer
    // ---------------------------------------------------------------------------------------------

    private static ImmagineDiWindows LeggiDalComputer(BackupConfig? c)
    {
        var cartelle = new List<(DateTime Data, string Disco)>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // Only ready local fixed or removable disks are searched; an error on one disk is
                // swallowed so the others are still read.
                if (!d.IsReady || d.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue;
                var area = Path.Combine(d.RootDirectory.FullName, "WindowsImageBackup", Environment.MachineName);
                if (!Directory.Exists(area)) continue;
                // Label like "D:", the same shape DiscoNeiDati returns, so drives from folders and
                // from events can be compared.
                var etichetta = d.RootDirectory.FullName.TrimEnd('\\');
                foreach (var cartella in Directory.EnumerateDirectories(area, "Backup *"))
                {
                    var data = DataDallaCartella(Path.GetFileName(cartella));
                    if (data is { } dd) cartelle.Add((dd, etichetta));
                }
            }
            catch { }
        }

        var dove = c is not null ? BackupService.DestinazioneImmagine(BackupService.DestinazioneDellImmagine(c)) : "";

        // L'ultimo esito salvato conta come una cartella trovata se è riuscito, come un fallito se no.
        // Dei falliti restano solo quelli degli ultimi trenta giorni.
        var eventi = new List<EventoImmagine>();
        if (c is not null)
        {
            if (c.LastImageUtc is { } t)
            {
                var quando = t.ToLocalTime();
                var r = c.LastImageResult ?? "";
                // A successful saved result counts as a found image on the configured destination;
                // a failed one becomes an event with the first failure code so Componi treats it
                // like a log entry.
                if (r.StartsWith("ok", StringComparison.OrdinalIgnoreCase)) cartelle.Add((quando, dove));
                else if (r.StartsWith("fail", StringComparison.OrdinalIgnoreCase)) eventi.Add(new EventoImmagine(Falliti[0], quando, r));
            }
        }

        eventi.AddRange(DalRegistro());
        var limite = DateTime.Now.AddDays(-GiorniDelFallito);
        // The cutoff is applied after the log events are added, so both sources follow the same
        // thirty-day limit.
        eventi.RemoveAll(e => e.Quando < limite);

        // Senza destinazione configurata, il disco del fallito è quello delle cartelle trovate, se è
        // uno solo.
        var discoFallito = dove;
        if (discoFallito.Length == 0)
        {
            var visti = cartelle.Select(t => t.Disco).Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // With folders on two or more different disks no failed disk is guessed.
            if (visti.Count == 1) discoFallito = visti[0];
        }
        return Componi(cartelle, eventi, discoFallito);
    }

    /// <summary>Gli ultimi venti falliti del registro di Windows Backup, dal più recente. I numeri nei
    /// dati dell'evento si scrivono in esadecimale.</summary>
    private static List<EventoImmagine> DalRegistro()
    {
        var trovati = new List<EventoImmagine>();
        try
        {
            // Builds an XPath filter like "EventID=a or EventID=b" from the same failure codes
            // used in Componi.
            var id = string.Join(" or ", Falliti.Select(i => "EventID=" + i));
            var query = new EventLogQuery("Microsoft-Windows-Backup", PathType.LogName, "*[System[(" + id + ")]]")
            { ReverseDirection = true };
            using var lettore = new EventLogReader(query);
            // ReverseDirection reads newest first, so stopping after twenty keeps the most recent
            // ones; events without a time use up one of the twenty without being added.
            for (int rimasti = 20; rimasti > 0; rimasti--)
            {
                using var ev = lettore.ReadEvent();
                if (ev is null) break;
                if (ev.TimeCreated is not { } quando) continue;
                // Integer values become eight-digit hex such as "0x80780048", the form PerSpazio
                // looks for; parts are joined with ";" so DiscoNeiDati can split them.
                var dati = string.Join(" ; ", ev.Properties.Select(p => p.Value switch
                {
                    int v => "0x" + v.ToString("X8", CultureInfo.InvariantCulture),
                    uint v => "0x" + v.ToString("X8", CultureInfo.InvariantCulture),
                    _ => Convert.ToString(p.Value, CultureInfo.InvariantCulture) ?? "",
                }));
                trovati.Add(new EventoImmagine(ev.Id, quando, dati));
            }
        }
        catch (EventLogNotFoundException) { }
        catch (Exception ex) { Log.Warn("backup", "registro di Windows Backup: " + ex.Message); }
        return trovati;
    }

    public sealed record EventoImmagine(int Id, DateTime Quando, string Dati);
}
