using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Schermata blu armata: i numeri d'errore che Windows scrive nel diario a
/// ogni caduta, il tasto premuto allo spegnimento, i minidump lasciati sul
/// disco e, riletti dal file, il codice e il driver che hanno provocato la
/// caduta. Una schermata blu senza memoria di quel che è successo non si
/// diagnostica: si perde e ricapita.
/// </summary>
public sealed class MondoSchermataBluVero : IMondoSchermataBlu
{
    /// <summary>La cartella dove Windows lascia i minidump.</summary>
    public string CartellaMinidump { get; set; } = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "Minidump");

    /// <summary>
    /// Returns one entry per crash, newest first; an empty list means nothing was found in the last
    /// giorni days, not that reading failed.
    /// </summary>
    public List<SchermataBlu> Schermate(int giorni)
    {
        var lista = new List<SchermataBlu>();

        // ---- 1. BugCheck: i numeri d'errore ---------------------------
        string filtroG = "TimeCreated[timediff(@SystemTime) <= " + EventiPerIDottori.Ms(giorni) + "]";
        EventiPerIDottori.Leggi("System",
            "*[System[EventID=1001 and " + filtroG + "]]", 100, e =>
            {
                // Event 1001 in System is shared by several providers; only these three describe a
                // crash, so every other provider's 1001 is dropped.
                string prov = (e.ProviderName ?? "").ToLowerInvariant();
                if (!prov.Contains("bugcheck") && !prov.Contains("systemerrorreporting")
                    && !prov.Contains("savedump")) return;
                string desc = "";
                // Some events have no message template on this machine and throw here; the raw
                // properties below are the fallback.
                try { desc = e.FormatDescription() ?? ""; } catch { }
                // Senza un codice nel testo descritto, lo si cerca nelle
                // proprietà grezze dell'evento.
                if (desc.Length == 0 || !Regex.IsMatch(desc, "0x[0-9A-Fa-f]{8}"))
                {
                    try
                    {
                        // The joined raw values are searched with the same two patterns, so a code
                        // or a .dmp path stored in any property is still found.
                        desc = string.Join(" ", (e.Properties
                            ?? new List<EventProperty>()).Select(p => p.Value?.ToString() ?? ""));
                    }
                    catch { }
                }
                // Only the first 8-digit hex value is taken, e.g. "0x0000009F"; without one,
                // Codice stays empty and may be filled from the minidump later.
                Match m = Regex.Match(desc, "0x[0-9A-Fa-f]{8}");
                Match fm = Regex.Match(desc, @"[A-Za-z]:\\[^\s]*\.dmp", RegexOptions.IgnoreCase);
                lista.Add(new SchermataBlu
                {
                    Quando = e.TimeCreated ?? System.DateTime.MinValue,
                    Codice = m.Success ? m.Value : "",
                    Fonte = "bugcheck",
                    File = fm.Success ? fm.Value : "",
                });
            });

        // ---- 2. Spegnimento brusco (41): cosa ha schiacciato ----------
        EventiPerIDottori.Leggi("System",
            "*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41 and "
            + filtroG + "]]", 100, e =>
            {
                // Property 0 of Kernel-Power 41 holds the bugcheck code; empty or "0" means power
                // was lost without a blue screen.
                string es = EventiPerIDottori.Proprieta(e, 0);
                System.DateTime quando = e.TimeCreated ?? System.DateTime.MinValue;
                bool senzaCodice = es.Length == 0 || es == "0";
                // Una caduta già letta dal 1001 non si conta due volte.
                if (!senzaCodice && lista.Any(x => x.Fonte == "bugcheck"
                        && System.Math.Abs((x.Quando - quando).TotalMinutes) < 10))
                    return;

                // Il tasto letto da Properties[6], e guardato: un indice
                // sballato non deve diventare "spegnimento dal pulsante" ma
                // restare ignoto.
                bool? premuto = null;
                try
                {
                    string tasto = EventiPerIDottori.Proprieta(e, 6);
                    // A non-numeric value at index 6 leaves premuto null, so an unexpected
                    // property layout reads as unknown rather than as a button press.
                    if (tasto.Length > 0 && ulong.TryParse(tasto, out ulong n))
                        premuto = n != 0;
                }
                catch { }
                // A shutdown with no code is kept as its own entry, and section 3 skips it when
                // reading minidumps.
                if (senzaCodice)
                {
                    lista.Add(new SchermataBlu
                    {
                        Quando = quando,
                        Codice = "",
                        Fonte = "spegnimento",
                        TastoPremuto = premuto,
                    });
                    return;
                }
                // A decimal code becomes eight hex digits, e.g. 159 gives "0x0000009F", matching
                // the format taken from event 1001.
                if (long.TryParse(es, out long bc))
                    lista.Add(new SchermataBlu
                    {
                        Quando = quando,
                        Codice = "0x" + bc.ToString("X8"),
                        Fonte = "bugcheck",
                    });
            });

        // ---- 3. Minidump sul disco non già legati a un evento ---------
        try
        {
            if (Directory.Exists(CartellaMinidump))
                foreach (string f in Directory.GetFiles(CartellaMinidump, "*.dmp"))
                {
                    // Minidumps have no event time here, so the last write time stands in for the
                    // crash time.
                    System.DateTime d = File.GetLastWriteTime(f);
                    if ((System.DateTime.Now - d).TotalDays > giorni) continue;
                    // The ten-minute window is the same one used by the 41 check and
                    // FileDaProvare, so a dump already tied to any event is not counted again.
                    if (lista.Any(x => System.Math.Abs((x.Quando - d).TotalMinutes) < 10)) continue;
                    lista.Add(new SchermataBlu { Quando = d, Fonte = "dump", File = f });
                }
        }
        catch (System.Exception ex) { Log.Warn("dottore-bsod", "minidump: " + ex.Message); }
        // This step runs after all three sources are merged, so dumps found only on disk also get
        // a code and a driver.
        try
        {
            // Una lettura sola della cartella, prima del ciclo.
            var dumps = (Directory.Exists(CartellaMinidump) ? Directory.GetFiles(CartellaMinidump, "*.dmp") : System.Array.Empty<string>())
                .Select(x => (x, t: File.GetLastWriteTime(x))).ToList();
            foreach (var sb in lista.Where(x => x.Fonte != "spegnimento"))
            {
                // Un evento 1001 può citare un .dmp che Windows NON ha
                // scritto davvero (accade): se quel file non c'è, resta a
                // cercare un minidump vero accanto all'istante dell'evento.
                foreach (string f in FileDaProvare(sb.File, sb.File.Length > 0 && File.Exists(sb.File), dumps, sb.Quando))
                {
                    // A null result means the file could not be parsed, and the next candidate is
                    // tried.
                    DumpLetto d = LetturaMinidump.LeggiFile(f);
                    if (d == null) continue;
                    sb.File = f;
                    sb.Driver = LetturaMinidump.Colpevole(d);
                    // A code already taken from an event is kept; the dump's code only fills an
                    // empty one.
                    if (sb.Codice.Length == 0) sb.Codice = "0x" + d.Codice.ToString("X8");
                    break;
                }
                // If no candidate parsed, the nearest dump in time is still linked as a file, with
                // no driver.
                if (sb.File.Length == 0)
                    sb.File = dumps.Where(x => System.Math.Abs((x.t - sb.Quando).TotalMinutes) < 10)
                                   .Select(x => x.x).FirstOrDefault() ?? "";
            }
        }
        catch (System.Exception ex) { Log.Warn("dottore-bsod", "driver dal minidump: " + ex.Message); }

        // The sort comes last because every source appends in its own order.
        return lista.OrderByDescending(x => x.Quando).ToList();
    }

    /// <summary>Quali file provare, e in che ordine: quello nominato dall'evento,
    /// se esiste, poi i minidump che cadono entro dieci minuti, prima i più
    /// vicini.</summary>
    public static List<string> FileDaProvare(string fileEvento, bool esiste,
        System.Collections.Generic.IEnumerable<(string f, System.DateTime t)> minidump,
        System.DateTime quando)
    {
        // The file named by the event comes first only when the caller confirmed it exists; a
        // stale path is skipped.
        var provare = new List<string>();
        if (esiste && !string.IsNullOrEmpty(fileEvento)) provare.Add(fileEvento);
        // Files are ordered by distance in time, e.g. dumps 2 and 7 minutes away are tried in that
        // order, and duplicates are compared without regard to case.
        foreach (var x in minidump
                     .Where(x => System.Math.Abs((x.t - quando).TotalMinutes) < 10)
                     .OrderBy(x => System.Math.Abs((x.t - quando).TotalMinutes)))
            if (!provare.Contains(x.f, System.StringComparer.OrdinalIgnoreCase))
                provare.Add(x.f);
        return provare;
    }

    private readonly IMondoDriverPrecedente _precedente = new MondoDriverPrecedenteVero();
    public List<DispositivoDelDriver> Dispositivi(string driver) =>
        DispositiviDelDriverVeri.Dispositivi(driver, _precedente);

    public bool? DiMicrosoft(string driver) =>
        DispositiviDelDriverVeri.DiMicrosoft(driver);

    /// <summary>
    /// Counts only fatal (1) and error (2) WHEA events, up to 500; corrected errors at lower levels
    /// are not counted.
    /// </summary>
    public int ErroriHardware(int giorni)
    {
        // WHEA non manda una schermata blu quando corregge; la risposta a
        // "è la RAM?" passa da qui o non passa.
        int n = 0;
        EventiPerIDottori.Leggi("System",
            "*[System[Provider[@Name='Microsoft-Windows-WHEA-Logger'] and "
            + "(Level=1 or Level=2) and TimeCreated[timediff(@SystemTime) <= "
            + EventiPerIDottori.Ms(giorni) + "]]]", 500, _ => n++);
        return n;
    }

    /// <summary>
    /// Null means no memory test result was ever logged; only the newest 1201/1202 result is read,
    /// and 1202 means errors.
    /// </summary>
    public bool? MemoriaConErrori()
    {
        bool? esito = null;
        EventiPerIDottori.Leggi("System",
            "*[System[Provider[@Name='Microsoft-Windows-MemoryDiagnostics-Results'] "
            + "and (EventID=1201 or EventID=1202)]]", 1, e => esito = e.Id == 1202);
        return esito;
    }
}
