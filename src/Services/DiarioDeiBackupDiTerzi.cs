using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BraleTra.Services;

/// <summary>
/// Legge dal registro eventi lo storico dei backup di programmi di terzi (Veeam,
/// Backup di Windows): l'ultima copia riuscita, l'ultimo tentativo e, per Veeam,
/// la cartella di destinazione ricavata dai log del job.
/// </summary>
public static class DiarioDeiBackupDiTerzi
{
    /// <summary>
    /// Each source lists event ids in three groups: Fine ids count as success or failure by event
    /// level, Riusciti ids are always successes, NonRiusciti ids are always failures.
    /// </summary>
    public sealed record Fonte(
        string Marchio,
        string Registro,
        int[] Fine,
        int[] Riusciti,
        int[] NonRiusciti);

    /// <summary>
    /// Marchio must be lowercase, since FontePer matches it against a lowercased program name;
    /// Destinazione also compares it literally with "veeam".
    /// </summary>
    public static readonly Fonte[] Fonti =
    [
        new("veeam", "Veeam Agent",
            [190], [10010], [191]),
        new("backup di windows", "Microsoft-Windows-Backup",
            [], [4], [5, 8, 9, 19, 517, 521, 527, 561])
    ];

    private static readonly Regex VeeamFile = new(
        @"Saving summary to backup file \[(?<f>[^\]]+)\]",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// La fonte il cui marchio compare nel nome del programma, se c'è.
    /// </summary>
    public static Fonte? FontePer(string nomeProgramma)
    {
        string n = (nomeProgramma ?? "").ToLowerInvariant();
        // The first source in array order wins when several brands appear in the name.
        return Fonti.FirstOrDefault(f => n.Contains(f.Marchio));
    }

    /// <summary>
    /// Quel che il giornale racconta della fonte: l'ultima copia riuscita (e se è
    /// finita con avvisi) e l'ultimo tentativo, qualunque fosse l'esito.
    /// </summary>
    public static EsitoLetto Esito(IEnumerable<Evento> eventi, Fonte f)
    {
        var r = new EsitoLetto();
        if (eventi is null || f is null) return r;

        Evento? migliorRiuscita = null, migliorTentativo = null;
        foreach (var e in eventi)
        {
            bool fine = f.Fine.Contains(e.Id);
            // Levels 1 and 2 are Critical and Error; any other level on a Fine id, including
            // Warning (3), counts as a success.
            bool riuscita = (fine && e.Livello != 1 && e.Livello != 2) || f.Riusciti.Contains(e.Id);
            bool fallita = (fine && (e.Livello == 1 || e.Livello == 2)) || f.NonRiusciti.Contains(e.Id);
            if (!riuscita && !fallita) continue;

            // On equal timestamps a Fine event replaces a plain Riusciti event, so a warning level
            // on the end event can still set ConAvvisi.
            if (riuscita && (migliorRiuscita is null || e.Quando > migliorRiuscita.Value.Quando
                || e.Quando == migliorRiuscita.Value.Quando && fine))
                migliorRiuscita = e;

            // The >= lets a later event with the same timestamp take over, so with newest-first
            // input the oldest of the ties is kept.
            if (migliorTentativo is null || e.Quando >= migliorTentativo.Value.Quando)
                migliorTentativo = e;
        }

        if (migliorRiuscita is { } rr)
        {
            r.UltimaRiuscita = rr.Quando;
            // Only Fine events carry warnings; an event from Riusciti alone never sets ConAvvisi.
            r.ConAvvisi = f.Fine.Contains(rr.Id) && rr.Livello == 3;
        }
        if (migliorTentativo is { } tt)
        {
            r.UltimoTentativo = tt.Quando;
            r.UltimoNonRiuscito = f.Fine.Contains(tt.Id)
                && (tt.Livello == 1 || tt.Livello == 2)
                || f.NonRiusciti.Contains(tt.Id);
        }
        return r;
    }

    public readonly record struct Evento(int Id, int Livello, DateTime Quando);
    public sealed class EsitoLetto
    {
        public DateTime? UltimaRiuscita, UltimoTentativo;
        public bool UltimoNonRiuscito, ConAvvisi;
    }

    /// <summary>
    /// Gli ultimi <paramref name="quanti"/> eventi della fonte nel suo registro,
    /// dal più recente.
    /// </summary>
    public static List<Evento> Leggi(Fonte f, int quanti = 300)
    {
        var eventi = new List<Evento>();
        // A null source gives an empty list, just as a missing log does.
        if (f is null) return eventi;

        try
        {
            // The XPath filter ORs every distinct id, e.g. "EventID=190 or EventID=10010 or
            // EventID=191" for Veeam; Windows Backup has no Fine ids, so only its other two lists
            // feed it.
            string filtro = string.Join(" or ",
                f.Fine.Concat(f.Riusciti).Concat(f.NonRiusciti).Distinct().Select(i => "EventID=" + i));
            var q = new EventLogQuery(f.Registro, PathType.LogName, "*[System[(" + filtro + ")]]")
            {
                ReverseDirection = true    // dal più recente
            };
            using var r = new EventLogReader(q);
            for (int i = 0; i < quanti; i++)
            {
                using var e = r.ReadEvent();
                if (e is null) break;
                // Events with no timestamp are skipped and do not count towards quanti, and a
                // missing level is read as 4 (Information), which is a success on Fine ids.
                if (e.TimeCreated.HasValue)
                    eventi.Add(new Evento(e.Id, e.Level ?? 4, e.TimeCreated.Value));
            }
        }
        catch (EventLogNotFoundException) { /* registro assente */ }
        catch (Exception ex) { Log.Warn("copie", $"diario di {f.Marchio}: {ex.Message}"); }
        return eventi;
    }

    /// <summary>
    /// La cartella in cui Veeam salva la copia, letta dal log di job più recente.
    /// Vuota per le altre fonti o se non si trova.
    /// </summary>
    public static string Destinazione(Fonte f)
    {
        // Only Veeam writes the job logs read here; the other sources always get "".
        if (f is null || f.Marchio != "veeam") return "";

        try
        {
            string? directory = null;
            // La cartella dei log dal registro; se manca, quella predefinita.
            using (var chiave = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Veeam\Veeam Endpoint Backup"))
                directory = chiave?.GetValue("LogDirectory") as string;
            if (string.IsNullOrWhiteSpace(directory))
                directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                         "Veeam", "Endpoint");
            if (!Directory.Exists(directory)) return "";

            var radice = new DirectoryInfo(directory);
            // Only the top folder and its direct subfolders are searched; a subfolder that can't
            // be read adds nothing instead of stopping the search.
            var coda = radice.EnumerateFiles("Job.*.Backup.log", SearchOption.TopDirectoryOnly)
                .Concat(radice.EnumerateDirectories().SelectMany(d =>
                {
                    try { return d.EnumerateFiles("Job.*.Backup.log", SearchOption.TopDirectoryOnly).ToList(); }
                    catch { return new List<FileInfo>(); }
                }))
                .OrderByDescending(x => x.LastWriteTimeUtc)
                .FirstOrDefault();
            if (coda is null) return "";

            // Only the last 512 KiB of the newest log is read, because the wanted line is taken
            // from its final occurrence.
            return DestinazioneVeeam(Coda(coda.FullName, 512 * 1024));
        }
        catch (Exception ex)
        {
            Log.Warn("copie", $"destinazione di Veeam: {ex.Message}");
            return "";
        }
    }

    /// <summary>
    /// La cartella del file nominato dall'ultima voce <c>Saving summary to
    /// backup file [...]</c> del testo dato.
    /// </summary>
    public static string DestinazioneVeeam(string testoDelRegistro)
    {
        var tanti = VeeamFile.Matches(testoDelRegistro ?? "");
        if (tanti.Count == 0) return "";
        // The last match wins, so the newest summary line in the tail decides the folder.
        string file = tanti[^1].Groups["f"].Value.Trim();
        // GetDirectoryName can throw on a malformed path; that case and a root-only path both give
        // "".
        try { return Path.GetDirectoryName(file) ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Gli ultimi <paramref name="byteDaLeggere"/> byte del file, letti lasciandolo
    /// aperto a chi ci scrive.
    /// </summary>
    private static string Coda(string percorso, int byteDaLeggere)
    {
        using var fs = new FileStream(percorso, FileMode.Open, FileAccess.Read,
                                      FileShare.ReadWrite | FileShare.Delete);
        // For a file shorter than byteDaLeggere the whole file is read.
        long inizio = Math.Max(0, fs.Length - byteDaLeggere);
        fs.Seek(inizio, SeekOrigin.Begin);
        var buffer = new byte[fs.Length - inizio];
        int letti = 0;
        while (letti < buffer.Length)
        {
            int r = fs.Read(buffer, letti, buffer.Length - letti);
            if (r <= 0) break;
            letti += r;
        }
        // The cut may fall in the middle of a multi-byte UTF-8 sequence, and those bytes decode as
        // replacement characters.
        return Encoding.UTF8.GetString(buffer, 0, letti);
    }
}
