using System.Diagnostics;
using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services;

public static class ProcessRunner
{
    /// <summary>Quanto si aspetta un programma quando chi lo chiama non dice altro: un minuto.</summary>
    public const int TempoMassimoDiSerie = 60_000;

    /// <summary>
    /// Filo grafico osservato: riceve il nome di ogni programma esterno
    /// aspettato sul filo grafico. Finché è nullo non costa nulla.
    /// </summary>
    internal static Action<string>? OsservatoreFiloGrafico;

    /// <summary>
    /// Una chiamata che nomini solo il file, senza il percorso, va risolta
    /// nella cartella di sistema reale.
    /// </summary>
    public static string ResolveSystemExe(string exe)
    {
        try
        {
            // Empty or blank input comes back unchanged, so the caller's own start attempt decides
            // the error.
            if (string.IsNullOrWhiteSpace(exe)) return exe;
            // Anything with a separator or drive colon is already a path and is used exactly as
            // given; only a bare file name is looked up in the system folder.
            if (exe.Contains('\\') || exe.Contains('/') || exe.Contains(':')) return exe;   // già percorso

            // A name without an extension gets ".exe", so "sfc" and "sfc.exe" resolve the same
            // way.
            var file = Path.HasExtension(exe) ? exe : (exe + ".exe");
            // winget never falls back to a search by bare name: it always goes through
            // RisolviWinget, even when that finds nothing.
            if (string.Equals(file, "winget.exe", StringComparison.OrdinalIgnoreCase))
                // winget = solo questa versione: niente installazioni gemelle
                return RisolviWinget();
            var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            if (string.IsNullOrEmpty(system)) return exe;
            var candidato = Path.Combine(system, file);
            // If the system folder has no such file, the bare name is returned and the normal
            // search of the start call applies.
            return File.Exists(candidato) ? candidato : exe;
        }
        catch
        {
            return exe;   // niente eccezioni in questo helper
        }
    }

    /// <summary>
    /// winget non si chiama "a secco": si cerca la versione più recente tra
    /// quelle installate, neutre o della stessa architettura del sistema. Se
    /// non c'è, torna un percorso che non esiste: l'avvio fallisce senza
    /// errore bloccante.
    /// </summary>
    internal static string RisolviWinget()
    {
        var cartella = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps");
        string? migliore = null;
        Version? miglioreVersione = null;
        try
        {
            // Only package folders of the App Installer are considered; an unreadable WindowsApps
            // folder ends in the catch below with no candidate.
            foreach (var dir in Directory.EnumerateDirectories(cartella, "Microsoft.DesktopAppInstaller_*_8wekyb3d8bbwe"))
            {
                // Microsoft.DesktopAppInstaller_<versione>_<architettura>_…_8wekyb3d8bbwe
                var parti = Path.GetFileName(dir).Split('_');
                // Folder names with fewer than three parts or a version that does not parse are
                // skipped rather than guessed.
                if (parti.Length < 3 || !Version.TryParse(parti[1], out var v)) continue;
                var arch = parti[2];
                // "neutral" or the OS architecture name (for example "X64") counts as a match; a
                // folder for another architecture is never picked even if newer.
                var giusta = arch.Equals("neutral", StringComparison.OrdinalIgnoreCase)
                          || arch.Equals(System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
                                         StringComparison.OrdinalIgnoreCase);
                var exe = Path.Combine(dir, "winget.exe");
                // Highest version wins: with 1.9.0 and 1.10.2 both present, Version compares
                // numerically and 1.10.2 is chosen.
                if (giusta && File.Exists(exe) && (miglioreVersione is null || v > miglioreVersione))
                {
                    miglioreVersione = v;
                    migliore = exe;
                }
            }
        }
        catch { }
        // The fallback path is meant not to exist, so the start fails through the normal error
        // result instead of running an unexpected copy.
        return migliore ?? Path.Combine(cartella, "winget-non-installato", "winget.exe");
    }

    // Chi ha chiesto il programma esterno: il metodo di BraleTra che è arrivato
    // fin qui, senza contare questo modulo. La pila, da ProcessRunner in su.
    private static string ChiHaChiamato()
    {
        var gia = new List<string>();
        foreach (var fr in new StackTrace(false).GetFrames())
        {
            var m = fr.GetMethod();
            var tipo = m?.DeclaringType;
            // Frames of this class are skipped so the report names the caller, not Run or
            // SulFiloGrafico.
            if (tipo is null || tipo == typeof(ProcessRunner)) continue;
            if (tipo.Namespace?.StartsWith("BraleTra", StringComparison.Ordinal) != true) continue;
            gia.Add(tipo.Name + "." + m!.Name);
            // At most four frames are kept, joined as "A.b < C.d", innermost first.
            if (gia.Count == 4) break;
        }
        return gia.Count == 0 ? "?" : string.Join(" < ", gia);
    }

    // Segna (una volta sola per programma) che qualcosa di visibile è stato
    // congelato in attesa di un programma esterno.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _giaSegnalati =
        new(StringComparer.OrdinalIgnoreCase);

    private static void SulFiloGrafico(string exe)
    {
        // l'osservatore del filo grafico riceve ogni programma aspettato;
        // il diario lo scrive una volta sola per programma.
        try { OsservatoreFiloGrafico?.Invoke(exe); } catch { }

        // TryAdd makes the log entry once per program name, case-insensitively; a null name is
        // stored under the empty key.
        if (!_giaSegnalati.TryAdd(exe ?? "", true)) return;
        Log.Warn("filo grafico", "programma esterno aspettato sul filo grafico: " + exe
            + " (chiamato da " + ChiHaChiamato() + ")");
    }

    /// <param name="lasciaFinire">Se il programma non finisce entro il tempo
    /// massimo: false = abbattilo (con gli eventuali processi-figlio);
    /// true = staccati e lascia che finisca da solo, poi raccoglilo.</param>
    /// <param name="outputEncoding">Codifica dell'output (es. OEM per cmd in italiano).</param>
    /// <param name="redirectStdout">false: l'output non serve e non si legge (StdOut resta vuoto);
    /// gli errori si leggono comunque.</param>
    public static ProcessResult Run(string exe, string[] args, int timeoutMs = TempoMassimoDiSerie, bool elevate = false,
                                    System.Text.Encoding? outputEncoding = null, bool lasciaFinire = false,
                                    bool redirectStdout = true)
    {
        // Filo grafico osservato: se siamo sul filo grafico, lo segnaliamo.
        if (FiloGrafico.SonoQui) SulFiloGrafico(exe);

        var result = new ProcessResult();
        Process? osservato = null;
        var dimenticatoVivo = false;
        try
        {
            // Arguments go through ArgumentList, so each one is quoted on its own; null arguments
            // become empty strings rather than being dropped.
            var psi = new ProcessStartInfo(ResolveSystemExe(exe));
            if (args != null)
                foreach (var a in args) psi.ArgumentList.Add(a ?? "");
            // Elevated starts need the shell, and with the shell no stream can be redirected, so
            // output and encoding apply only to the non-elevated branch.
            if (elevate)
            {
                psi.UseShellExecute = true;
                psi.Verb = "runas";
            }
            else
            {
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = redirectStdout;
                psi.RedirectStandardError = true;
                if (outputEncoding != null)
                {
                    if (redirectStdout) psi.StandardOutputEncoding = outputEncoding;
                    psi.StandardErrorEncoding = outputEncoding;
                }
            }

            // Process.Start can return null without throwing; that is reported as a start failure.
            var p = Process.Start(psi);
            // Kept outside the try so the finally block can dispose it on every path except the
            // detached one.
            osservato = p;
            if (p == null)
            {
                result.StartFailed = true;
                return result;
            }

            if (elevate)
            {
                // Con l'elevazione l'output non si può leggere: solo l'esito.
                if (!p.WaitForExit(timeoutMs))
                {
                    // On an elevated timeout the process is left running; only TimedOut is
                    // reported and no exit code is read.
                    result.TimedOut = true;
                    return result;
                }
                result.ExitCode = p.ExitCode;
                return result;
            }

            // Both streams are drained concurrently before waiting: reading them one after the
            // other can deadlock once a full pipe blocks the child.
            var readOut = redirectStdout ? p.StandardOutput.ReadToEndAsync() : Task.FromResult("");
            var readErr = p.StandardError.ReadToEndAsync();

            if (!p.WaitForExit(timeoutMs))
            {
                result.TimedOut = true;
                if (lasciaFinire)
                {
                    // Non si uccide: raccoglierà quando ha finito, da solo.
                    result.LasciatoFinire = true;
                    // Marks that the background task now owns the process, so the finally block
                    // must not dispose it.
                    dimenticatoVivo = true;
                    var vivo = p;
                    _ = Task.Run(() =>
                    {
                        // Waits with no limit; the task ends only when the program ends.
                        try { vivo.WaitForExit(); } catch { }   // senza tempo fermo
                        try { Task.WaitAll(new[] { readOut, readErr }, 5000); } catch { }
                        try { vivo.Dispose(); } catch { }       // ora si può buttare via
                    });
                    return result;
                }
                // Killing the whole tree stops helpers the program spawned; the short wait then
                // collects whatever output was already written.
                try { p.Kill(entireProcessTree: true); } catch { }
                try { Task.WaitAll(new[] { readOut, readErr }, 2000); } catch { }
                result.StdOut = SafeResult(readOut);
                result.StdErr = SafeResult(readErr);
                return result;
            }

            // Exit alone does not guarantee the readers have hit end of stream, so they get up to
            // five seconds more.
            try { Task.WaitAll(new[] { readOut, readErr }, 5000); } catch { }
            result.StdOut = SafeResult(readOut);
            result.StdErr = SafeResult(readErr);
            result.ExitCode = p.ExitCode;
            return result;
        }
        catch (Exception ex)
        {
            // Any exception, including a missing file or a refused elevation, is folded into
            // StartFailed with its message in StdErr.
            result.StartFailed = true;
            result.StdErr = ex.Message;
            return result;
        }
        finally
        {
            if (!dimenticatoVivo) try { osservato?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Come RunReadingLines, ma con un "muto" che riparte a ogni riga: il
    /// tempo è di SILENZIO, non di durata. Se il silenzio scade, l'esito vale
    /// come tempo massimo superato.
    /// </summary>
    public static ProcessResult RunReadingLinesFinoAlSilenzio(string exe, string[] args,
        Action<string>? onLine, int silenzioMs, int massimoMs,
        System.Text.Encoding? outputEncoding = null)
    {
        // Il muto si riarma a ogni riga: scade solo dopo silenzioMs senza output.
        using var muto = new CancellationTokenSource();
        // The first arm covers a program that prints nothing at all.
        muto.CancelAfter(silenzioMs);
        var r = RunReadingLines(exe, args, linea =>
        {
            // The token can be disposed by the time a late line arrives after the run returned;
            // that case is ignored.
            try { muto.CancelAfter(silenzioMs); }
            catch (ObjectDisposedException) { }   // l'uscita è già arrivata
            onLine?.Invoke(linea);
        }, massimoMs, outputEncoding, muto.Token);
        // Silence is reported as TimedOut, so Annullato from this method never reaches the caller;
        // a real cancel cannot be told apart here.
        if (r.Annullato)
        {
            // scaduto il silenzio = un tempo massimo superato
            r.Annullato = false;
            r.TimedOut = true;
        }
        return r;
    }

    /// <summary>
    /// Run con output letto RIGA PER RIGA via eventi (BeginOutputReadLine), così non
    /// si blocca mai: usato dalla pulizia profonda per non far congelare la finestra.
    /// Il polling permette anche di ANNULLARE (interrompe il processo).
    /// </summary>
    public static ProcessResult RunReadingLines(string exe, string[] args,
                                                Action<string>? onLine, int timeoutMs,
                                                System.Text.Encoding? outputEncoding = null,
                                                System.Threading.CancellationToken annulla = default)
    {
        var result = new ProcessResult();
        var errBuffer = new System.Text.StringBuilder();
        try
        {
            var psi = new ProcessStartInfo(ResolveSystemExe(exe))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            if (outputEncoding != null)
            {
                psi.StandardOutputEncoding = outputEncoding;
                psi.StandardErrorEncoding = outputEncoding;
            }
            if (args != null)
                foreach (var a in args) psi.ArgumentList.Add(a ?? "");

            using var p = Process.Start(psi);
            if (p == null) { result.StartFailed = true; return result; }

            // Exceptions from the caller's callback are swallowed so they cannot stop the event
            // reader.
            p.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) { try { onLine?.Invoke(e.Data!); } catch { } } };
            // Standard error is capped at about 8000 characters; later lines are dropped, not
            // truncated mid-line.
            p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) { lock (errBuffer) { if (errBuffer.Length < 8000) errBuffer.AppendLine(e.Data); } } };

            p.BeginOutputReadLine();
            p.BeginErrorReadLine();

            var sw = Stopwatch.StartNew();
            // With a cancellable token the wait is cut into 250 ms slices so a cancel is seen
            // within about a quarter second; without one there is a single wait of the full
            // timeout.
            while (!p.WaitForExit(annulla.CanBeCanceled ? 250 : timeoutMs))   // polling per l'annullamento
            {
                // On cancel the tree is killed and given up to five seconds to exit before the
                // partial stderr is returned.
                if (annulla.IsCancellationRequested) { result.Annullato = true; try { p.Kill(entireProcessTree: true); } catch { } try { p.WaitForExit(5000); } catch { } lock (errBuffer) result.StdErr = errBuffer.ToString(); return result; }
                // Without a token, a failed single wait means the full timeout has elapsed; with a
                // token, the stopwatch decides.
                if (!annulla.CanBeCanceled || sw.ElapsedMilliseconds >= timeoutMs) { result.TimedOut = true; try { p.Kill(entireProcessTree: true); } catch { } lock (errBuffer) result.StdErr = errBuffer.ToString(); return result; }
            }
            // WaitForExit(int) non aspetta fino all'ultima riga degli eventi:
            // WaitForExit() senza tempo sì.
            try { LavoroLasciato.Entro(Task.Run(() => { try { p.WaitForExit(); } catch { } }), TimeSpan.FromSeconds(10), "fine di un programma esterno"); } catch { }
            lock (errBuffer) result.StdErr = errBuffer.ToString();
            // Reached only after a normal exit, so ExitCode is available.
            result.ExitCode = p.ExitCode;
            return result;
        }
        catch (Exception ex)
        {
            result.StartFailed = true;
            result.StdErr = ex.Message;
            return result;
        }
    }

    public static string Describe(ProcessResult r)
    {
        // Checks run in order of weight: a failed start hides timeout and exit code.
        if (r == null) return "esito sconosciuto";
        if (r.StartFailed) return "avvio non riuscito: " + r.StdErr;
        if (r.TimedOut) return "tempo massimo superato (comando interrotto)";
        return $"codice {r.ExitCode}" + (string.IsNullOrWhiteSpace(r.StdErr) ? "" : " - " + r.StdErr.Trim());
    }

    private static string SafeResult(Task<string> t)
    {
        // A reader still running or faulted gives an empty string instead of blocking or throwing.
        try { return t.IsCompletedSuccessfully ? (t.Result ?? "") : ""; }
        catch { return ""; }
    }
}
