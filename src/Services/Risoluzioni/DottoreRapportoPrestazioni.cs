/*
 * Takes a quick snapshot of CPU, memory and system-drive use plus the busiest process, tries to
 * launch the Windows performance report, and turns both outcomes into one readable paragraph.
 * DottoreRapportoPrestazioni talks only to IMondoPrestazioni, so either the WMI-backed
 * implementation or the empty in-memory one can be plugged in. CreaRapporto opens the report
 * first, then reads the snapshot, and hands both to InParole. A failure in either step is logged
 * and replaced by a "not done" default, so a text is still produced. The result is also kept in
 * UltimoRapporto.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Every number starts at -1, meaning "not measured". InParole checks each one for &gt;= 0 (and
/// totals for &gt; 0) before printing it.
/// </summary>
public sealed class IstantaneaPrestazioni
{
    public double CpuPercento { get; set; } = -1;
    public double RamUsataPercento { get; set; } = -1;
    public double RamLiberaGb { get; set; } = -1;
    public double RamTotaleGb { get; set; } = -1;
    public double DiscoLiberiGb { get; set; } = -1;
    public double DiscoTotaliGb { get; set; } = -1;
    public string ProgrammaCpu { get; set; } = "";
    public double ProgrammaCpuPercento { get; set; } = -1;
    /// <summary>
    /// MondoPrestazioniVero sets this to true when at least one of the CPU, memory or disk readings
    /// succeeded. The busiest-program reading alone does not set it.
    /// </summary>
    public bool Letta { get; set; }
}

public sealed class EsitoApriRapporto
{
    public bool Aperto { get; set; }
    /// <summary>Perché non si è aperto: il messaggio dell'errore incontrato nell'avvio di perfmon,
    /// vuoto se non c'è stato errore.</summary>
    public string Motivo { get; set; } = "";
}

public sealed class DottoreRapportoPrestazioni
{
    private readonly IMondoPrestazioni _mondo;

    public DottoreRapportoPrestazioni(IMondoPrestazioni mondo) => _mondo = mondo;

    /// <summary>
    /// Null until CreaRapporto first runs, then replaced on every call.
    /// </summary>
    public EsitoRiparazioneGuaio? UltimoRapporto { get; private set; }

    /// <summary>Le cifre trovate sul computer trasformate in frasi: una riga per cifra che ha un
    /// senso.</summary>
    public static string InParole(IstantaneaPrestazioni s, bool rapportoAperto)
    {
        List<string> righe = new();
        righe.Add(rapportoAperto
            ? Loc.T("È stato aperto il Report prestazioni di Windows: misura il computer per circa un minuto e poi mostra il quadro completo.", "The Windows performance report was opened: it measures the computer for about a minute and then shows the full picture.")
            : Loc.T("Il Report prestazioni di Windows non si è potuto aprire da qui (di solito serve l'autorizzazione di amministratore).", "The Windows performance report couldn't be opened from here (administrator permission is usually needed)."));
        // The property pattern is also false for a null snapshot, so null gets the fallback
        // sentence instead of an exception.
        if (s is { Letta: true })
        {
            List<string> cose = new();
            if (s.CpuPercento >= 0) cose.Add(Loc.T("processore al {0}%", "processor at {0}%", (int)Math.Round(s.CpuPercento)));
            if (s.RamUsataPercento >= 0)
            {
                // The "free of total" detail is added only when both memory sizes are usable.
                // Otherwise only the rounded percentage is shown.
                string quanta = s.RamLiberaGb >= 0 && s.RamTotaleGb > 0
                    ? " (" + Loc.T("{0} liberi su {1}", "{0} free of {1}", TestiVitali.Gb(s.RamLiberaGb), TestiVitali.Gb(s.RamTotaleGb)) + ")"
                    : "";
                cose.Add(Loc.T("memoria al {0}%", "memory at {0}%", (int)Math.Round(s.RamUsataPercento)) + quanta);
            }
            if (s.DiscoLiberiGb >= 0 && s.DiscoTotaliGb > 0)
                cose.Add(Loc.T("disco di sistema {0} liberi su {1}", "system drive {0} free of {1}", TestiVitali.Gb(s.DiscoLiberiGb), TestiVitali.Gb(s.DiscoTotaliGb)));
            // The summary sentence appears only if at least one figure passed its check. With
            // none, the paragraph has just the report sentence.
            if (cose.Count > 0) righe.Add(Loc.T("In breve, adesso: {0}.", "In short, right now: {0}.", ElencoDiFrasi.Unisci(cose)));

            // Programs under 1% are left out. A value of 0.6 would round to 1 but is still
            // skipped, because the check uses the unrounded value.
            if (s.ProgrammaCpu.Length > 0 && s.ProgrammaCpuPercento >= 1)
                righe.Add(Loc.T("Il programma che usa più processore adesso è {0} ({1}%).", "The program using the most processor right now is {0} ({1}%).", s.ProgrammaCpu, (int)Math.Round(s.ProgrammaCpuPercento)));
        }
        else
        {
            righe.Add(Loc.T("Il riassunto rapido delle prestazioni non si è potuto misurare adesso: usa il report di Windows.", "The quick performance summary couldn't be measured now: use the Windows report."));
        }
        // The report sentence always comes first, and the sentences are joined by single spaces.
        return string.Join(" ", righe);
    }

    /// <summary>Fa partire il Report di sistema di Windows e aggiunge in coda l'istantanea del
    /// momento.</summary>
    public EsitoRiparazioneGuaio CreaRapporto(System.Action<string>? avanzamento = null)
    {
        // The progress callback is optional, and an exception from it is swallowed before any real
        // work starts.
        try { avanzamento?.Invoke(Loc.T("Apertura del Report prestazioni di Windows e lettura dei valori di adesso…", "Opening the Windows performance report and reading current values…")); }
        catch { /* un tracciante rotto non deve far fallire il report */ }

        EsitoApriRapporto esito;
        // A null result from the world is treated the same as a report that did not open.
        try { esito = _mondo.ApriRapportoWindows() ?? new EsitoApriRapporto(); }
        catch (Exception e) { Log.Warn("prestazioni", "apertura report: " + e.Message); esito = new EsitoApriRapporto(); }

        IstantaneaPrestazioni s;
        try { s = _mondo.Istantanea() ?? new IstantaneaPrestazioni { Letta = false }; }
        catch (Exception e) { Log.Warn("prestazioni", "istantanea: " + e.Message); s = new IstantaneaPrestazioni { Letta = false }; }

        // Success needs only one of the two parts: an opened report or any measured value. The
        // warning below is logged only when both failed, and the text is built either way.
        EsitoRiparazioneGuaio esitoRiparazione = new() { Riuscita = esito.Aperto || s.Letta, Testo = InParole(s, esito.Aperto) };
        UltimoRapporto = esitoRiparazione;
        if (!esitoRiparazione.Riuscita) Log.Warn("prestazioni", esitoRiparazione.Testo);
        return esitoRiparazione;
    }
}

public sealed class MondoPrestazioniVuoto : IMondoPrestazioni
{
    /// <summary>
    /// With this world, CreaRapporto always ends with Riuscita false and the two failure sentences.
    /// </summary>
    public IstantaneaPrestazioni Istantanea() => new() { Letta = false };
    // Mondo in memoria: non apre nessun report vero.
    public EsitoApriRapporto ApriRapportoWindows() => new() { Aperto = false };
}

public sealed class MondoPrestazioniVero : IMondoPrestazioni
{
    public EsitoApriRapporto ApriRapportoWindows()
    {
        try
        {
            // Percorso di sistema risolto, non "perfmon.exe" a secco: così funziona anche quando
            // manca dal PATH.
            Process? p = Process.Start(new ProcessStartInfo(ProcessRunner.ResolveSystemExe("perfmon"), "/report") { UseShellExecute = true });
            // Opening counts as successful only when Process.Start returns a process object. Start
            // can return null under shell execution.
            return new EsitoApriRapporto { Aperto = p != null };
        }
        catch (Exception e)
        {
            Log.Warn("prestazioni", "perfmon /report non aperto: " + e.Message);
            return new EsitoApriRapporto { Aperto = false, Motivo = e.Message };
        }
    }

    /// <summary>
    /// Each of the four readings has its own try block. A failure there is logged and leaves that
    /// reading's fields at -1 without stopping the others.
    /// </summary>
    public IstantaneaPrestazioni Istantanea()
    {
        IstantaneaPrestazioni s = new();
        bool qualcosa = false;

        try
        {
            using ManagementObjectSearcher cpu = new("SELECT PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'");
            foreach (ManagementObject o in cpu.Get())
            {
                // Only the first row is used. A null value leaves the CPU reading at -1 and does
                // not count as a success.
                if (o["PercentProcessorTime"] == null) break;
                s.CpuPercento = Clamp(Convert.ToDouble(o["PercentProcessorTime"]), 0, 100);
                qualcosa = true;
                break;
            }
        }
        catch (Exception e) { Log.Warn("prestazioni", "cpu: " + e.Message); }

        try
        {
            using ManagementObjectSearcher mem = new("SELECT FreePhysicalMemory, TotalVisibleMemorySize FROM Win32_OperatingSystem");
            foreach (ManagementObject o in mem.Get())
            {
                // WMI reports these sizes in kilobytes, so dividing twice by 1024 gives GB. For
                // example, a total of 16,777,216 KB and 4,194,304 KB free give 16 GB and 4 GB, and
                // (16,777,216 − 4,194,304) / 16,777,216 × 100 = 75% used.
                double libera = o["FreePhysicalMemory"] != null ? Convert.ToDouble(o["FreePhysicalMemory"]) : -1;  // KB
                double totale = o["TotalVisibleMemorySize"] != null ? Convert.ToDouble(o["TotalVisibleMemorySize"]) : -1; // KB
                if (libera < 0 || totale <= 0) break;
                s.RamLiberaGb = libera / 1024.0 / 1024.0;
                s.RamTotaleGb = totale / 1024.0 / 1024.0;
                s.RamUsataPercento = Clamp((totale - libera) / totale * 100.0, 0, 100);
                qualcosa = true;
                break;
            }
        }
        catch (Exception e) { Log.Warn("prestazioni", "memoria: " + e.Message); }

        try
        {
            // This measures the drive holding the Windows folder, falling back to "C:\" when no
            // root can be derived.
            string root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\";
            DriveInfo d = new(root);
            if (d.IsReady)
            {
                // Free space comes from MisuraSpazio, while the total is DriveInfo's byte count
                // divided by 1024³.
                s.DiscoLiberiGb = MisuraSpazio.Leggi(root).DisponibiliGb;
                s.DiscoTotaliGb = d.TotalSize / 1024.0 / 1024.0 / 1024.0;
                qualcosa = true;
            }
        }
        catch (Exception e) { Log.Warn("prestazioni", "disco: " + e.Message); }

        // IL PROGRAMMA CHE USA PIÙ PROCESSORE ADESSO (come nel task manager). Il contatore del
        // processo somma tutti i core: diviso per il numero di core diventa la percentuale di CPU che
        // quel programma sta usando adesso.
        try
        {
            // Forcing at least one core keeps the division below from ever dividing by zero.
            int core = Math.Max(1, Environment.ProcessorCount);
            double migliore = -1; string nome = "";
            using ManagementObjectSearcher pr = new("SELECT Name, PercentProcessorTime FROM Win32_PerfFormattedData_PerfProc_Process");
            foreach (ManagementObject o in pr.Get())
            {
                string n = (o["Name"]?.ToString() ?? "").Trim();
                // The aggregate row, the idle row and nameless rows are skipped so that only real
                // programs compete.
                if (n.Length == 0 || n.Equals("_Total", StringComparison.OrdinalIgnoreCase) || n.Equals("Idle", StringComparison.OrdinalIgnoreCase)) continue;
                double t = o["PercentProcessorTime"] != null ? Convert.ToDouble(o["PercentProcessorTime"]) : 0;
                // The strict comparison keeps the first process seen when several are tied.
                if (t > migliore) { migliore = t; nome = n; }
            }
            // For example, 8 cores and a raw value of 200 give 200 / 8 = 25%. A maximum of 0
            // leaves both program fields unset.
            if (nome.Length > 0 && migliore > 0) { s.ProgrammaCpu = nome; s.ProgrammaCpuPercento = Clamp(migliore / core, 0, 100); }
        }
        catch (Exception e) { Log.Warn("prestazioni", "programma attivo: " + e.Message); }

        // The busiest-program step never sets qualcosa.
        s.Letta = qualcosa;
        return s;
    }

    /// <summary>
    /// Limits v to the range [min, max], so counter values outside 0–100 cannot reach the text.
    /// </summary>
    private static double Clamp(double v, double min, double max) => v < min ? min : (v > max ? max : v);
}
