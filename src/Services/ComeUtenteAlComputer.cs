using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace BraleTra.Services;

/// <summary>
/// Lancia un programma con l'identita' dell'utente vero, quello che siede davanti al computer,
/// anche mentre BraleTra gira con un'altra identita'.
///
/// Il posto per farlo e' la scrivania dell'utente, cioe' il processo di `explorer.exe` che gira
/// nella sessione: si prende il suo token e con quello si crea il programma, con l'ambiente e il
/// profilo dell'utente. Si usano le funzioni a libreria, non un `tasklist` da analizzare.
/// </summary>
public static class ComeUtenteAlComputer
{
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint TOKEN_QUERY = 0x8;
    private const uint TOKEN_DUPLICATE = 0x2;
    private const uint MAXIMUM_ALLOWED = 0x02000000;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const int STARTF_USESTDHANDLES = 0x100;
    private const int LOGON_WITH_PROFILE = 1;
    private const uint CREATE_NO_WINDOW = 0x08000000;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;

    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint h);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(nint process, uint access, out Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool DuplicateTokenEx(Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token, uint access, nint attributes, int level, int type, out Microsoft.Win32.SafeHandles.SafeAccessTokenHandle nuovo);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessWithTokenW(Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token, int logonFlags, string app, System.Text.StringBuilder cmd, uint flags, nint env, string dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
    [DllImport("userenv.dll", SetLastError = true)] private static extern bool CreateEnvironmentBlock(out nint env, Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token, bool inherit);
    [DllImport("userenv.dll")] private static extern bool DestroyEnvironmentBlock(nint env);

    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CreatePipe(out Microsoft.Win32.SafeHandles.SafeFileHandle read, out Microsoft.Win32.SafeHandles.SafeFileHandle write, ref SECURITY_ATTRIBUTES sa, int size);
    [DllImport("kernel32.dll")] private static extern bool SetHandleInformation(Microsoft.Win32.SafeHandles.SafeFileHandle h, uint mask, uint flags);
    [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(nint h, uint ms);
    [DllImport("kernel32.dll")] private static extern bool GetExitCodeProcess(nint h, out uint code);
    [DllImport("user32.dll")] private static extern nint GetShellWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint w, out int pid);

    /// <summary>
    /// Chi sta usando il computer: il nome, e se e' lo stesso utente con cui gira BraleTra. Se non
    /// lo si trova, il nome e' vuoto e il motivo dice perche'.
    /// </summary>
    public static (string Utente, bool UtenteDiBraleTra, string Motivo) ChiE(int? sessione = null)
    {
        // With no explicit session, the session BraleTra itself runs in is used; the token is
        // released when the method returns.
        using var utente = TokenDellUtente(sessione ?? SessioneAttuale(), out var perche);
        if (utente == null) return ("", false, perche);
        using var identita = new WindowsIdentity(utente.DangerousGetHandle());
        using var noi = WindowsIdentity.GetCurrent();
        // True only when the desktop user's SID equals the SID BraleTra runs under; a null SID
        // never counts as the same user.
        return (identita.Name, identita.User != null && identita.User.Equals(noi.User), "");
    }

    public sealed class Esito
    {
        /// <summary>Non si e' riusciti a prendere l'identita' dell'utente: manca, o non si puo' leggere.</summary>
        public bool NonDisponibile;
        public bool Avviato;
        /// <summary>Il tempo e' finito: il programma e' stato chiuso da BraleTra.</summary>
        public bool TempoScaduto;
        public int Codice;
        public string Uscita = "";
        public string Motivo = "";
        public string Utente = "";
    }

    /// <summary>
    /// Esegue <paramref name="exe"/> con l'identita' dell'utente, aspettandone la fine, per al
    /// massimo <paramref name="tempoMassimoMs"/>, o finche' l'uscita resta muta per
    /// <paramref name="silenzioMs"/> (se maggiore di zero). Passato il tempo, o annullata
    /// l'attesa, il programma viene chiuso insieme ai suoi figli.
    /// </summary>
    public static Esito Esegui(string exe, string[] argomenti, int tempoMassimoMs, Action<string>? riga = null, int? sessione = null, CancellationToken annulla = default, string? ingresso = null, int silenzioMs = 0)
    {
        var esito = new Esito();
        using var utente = TokenDellUtente(sessione ?? SessioneAttuale(), out var perche);
        if (utente == null) { esito.NonDisponibile = true; esito.Motivo = perche; return esito; }

        var blocco = nint.Zero;
        SafeFileHandle? scrivi = null, leggi = null, leggiIn = null, attaccaIn = null;
        PROCESS_INFORMATION info = default;
        try
        {
            using (var id = new WindowsIdentity(utente.DangerousGetHandle())) esito.Utente = id.Name;
            // If the user's environment block cannot be built, the child gets a null environment
            // and the PATH lookup below finds nothing unless exe is a rooted path.
            if (!CreateEnvironmentBlock(out blocco, utente, false)) blocco = nint.Zero;

            // L'eseguibile si cerca con il PATH e le estensioni dell'utente.
            var vars = Variabili(blocco);
            var percorso = Trova(exe, vars);
            if (percorso.Length == 0) { esito.NonDisponibile = true; esito.Motivo = $"\"{exe}\" non si trova nel percorso di ricerca dell'utente"; return esito; }

            var sa = new SECURITY_ATTRIBUTES { nLength = Marshal.SizeOf<SECURITY_ATTRIBUTES>(), bInheritHandle = true };
            // Both pipes are created inheritable so the child can receive its ends; the parent's
            // ends are then made non-inheritable, otherwise the child would hold our end too and
            // the read would never see end of file.
            if (!CreatePipe(out leggi, out scrivi, ref sa, 0)) throw new Win32Exception();
            SetHandleInformation(leggi, 1, 0); // questo lato resta nostro
            if (!CreatePipe(out leggiIn, out attaccaIn, ref sa, 0)) throw new Win32Exception();
            SetHandleInformation(attaccaIn, 1, 0); // anche questo
            // When there is no input to send, the write end is closed before launch, so the
            // child's stdin reaches end of file on its first read instead of waiting forever.
            if (ingresso == null) { attaccaIn.Dispose(); attaccaIn = null; } // senza ingresso il programma legge subito la fine

            var avvio = new STARTUPINFO
            {
                cb = Marshal.SizeOf<STARTUPINFO>(),
                lpDesktop = "winsta0\\default",
                dwFlags = STARTF_USESTDHANDLES,
                hStdInput = leggiIn.DangerousGetHandle(),
                hStdOutput = scrivi.DangerousGetHandle(),
                hStdError = scrivi.DangerousGetHandle(),
            };
            // The program path is also the first token of the command line, quoted by the same
            // rules as the arguments; null arguments become empty quoted strings.
            var comando = Quota(percorso) + string.Concat((argomenti ?? Array.Empty<string>()).Select(a => " " + Quota(a ?? "")));
            // The launch refuses any command line longer than 1024 characters, and Avviato stays
            // false in that case.
            if (comando.Length > 1024) { esito.Motivo = "riga di comando troppo lunga per il lancio come utente (" + comando.Length + " caratteri)"; return esito; }
            // The working directory is the user's profile if it exists, otherwise the system
            // directory, so the child never starts in BraleTra's own folder.
            var cwd = vars.TryGetValue("USERPROFILE", out var casa) && Directory.Exists(casa) ? casa : Environment.SystemDirectory;

            if (!CreateProcessWithTokenW(utente, LOGON_WITH_PROFILE, percorso, new System.Text.StringBuilder(comando), CREATE_NO_WINDOW | CREATE_UNICODE_ENVIRONMENT, blocco, cwd, ref avvio, out info))
            { esito.Motivo = "avvio come utente non riuscito (errore " + Marshal.GetLastWin32Error() + ")"; return esito; }
            esito.Avviato = true;
            // Our copies of the child's ends are closed right after launch; while we still held
            // the write end, the reader thread would never reach end of file.
            scrivi.Dispose(); scrivi = null;
            leggiIn.Dispose(); leggiIn = null;
            if (attaccaIn != null)
            { var h = attaccaIn; attaccaIn = null; var dati = new System.Text.UTF8Encoding(false).GetBytes(ingresso!);
              new Thread(() => { try { using var s = new FileStream(h, FileAccess.Write); s.Write(dati, 0, dati.Length); } catch { } finally { h.Dispose(); } }) { IsBackground = true, Name = "ComeUtente.In" }.Start(); }

            var testo = new StringBuilder();
            var orologio = Stopwatch.StartNew();
            var ultimaRiga = 0L; // ogni riga arrivata azzera il conto del silenzio
            // The last-line timestamp is updated atomically because the reader thread writes it
            // and the waiting loop reads it.
            var rigaContata = new Action<string>(l => { Interlocked.Exchange(ref ultimaRiga, orologio.ElapsedMilliseconds); riga?.Invoke(l); });
            // L'uscita si legge mentre il programma gira: aspettarne la fine senza leggere
            // prima (WaitForSingleObject + ReadToEnd) e' il deadlock classico, il buffer del
            // tubo si riempie e i due aspettano l'uno dell'altro fino alla scadenza.
            var lettore = new Thread(() => LeggiRighe(leggi!, testo, rigaContata))
            { IsBackground = true, Name = "ComeUtente.Out" };
            lettore.Start();

            var pid = info.dwProcessId;
            while (WaitForSingleObject(info.hProcess, 250) != 0) // 0 = il processo ha finito
                if (annulla.IsCancellationRequested || TempoFinito(orologio.ElapsedMilliseconds, orologio.ElapsedMilliseconds - Interlocked.Read(ref ultimaRiga), tempoMassimoMs, silenzioMs))
                {
                    // A cancellation is not reported as a timeout; either way the whole process
                    // tree is killed, and a process that has already gone away is ignored.
                    esito.TempoScaduto = !annulla.IsCancellationRequested;
                    try { using var p = Process.GetProcessById(pid); p.Kill(entireProcessTree: true); } catch { }
                    break;
                }
            // The join is bounded: a grandchild that inherited the pipe and survived could keep it
            // open, and this thread would never return.
            lettore.Join(TimeSpan.FromSeconds(10)); // con il processo chiuso anche la fine del tubo arriva
            // After a timeout the exit code is not read and Codice stays 0.
            if (!esito.TempoScaduto && GetExitCodeProcess(info.hProcess, out var codice)) esito.Codice = (int)codice;
            // The lock is taken because the reader thread may still be appending after a join that
            // timed out.
            lock (testo) esito.Uscita = testo.ToString();
            return esito;
        }
        catch (Exception ex) { esito.Motivo = ex.Message; return esito; }
        finally
        {
            if (info.hProcess != nint.Zero) CloseHandle(info.hProcess);
            if (info.hThread != nint.Zero) CloseHandle(info.hThread);
            scrivi?.Dispose(); leggiIn?.Dispose(); attaccaIn?.Dispose(); leggi?.Dispose();
            if (blocco != nint.Zero) DestroyEnvironmentBlock(blocco);
        }
    }

    /// <summary>Vince chi arriva prima: <paramref name="msInTutto"/> a <paramref name="tempoMassimoMs"/>,
    /// o, se <paramref name="silenzioMs"/> e' maggiore di zero, <paramref name="msDallUltimaRiga"/> a
    /// <paramref name="silenzioMs"/>.</summary>
    public static bool TempoFinito(long msInTutto, long msDallUltimaRiga, int tempoMassimoMs, int silenzioMs)
        => msInTutto >= tempoMassimoMs || (silenzioMs > 0 && msDallUltimaRiga >= silenzioMs);

    public static int SessioneAttuale() => Process.GetCurrentProcess().SessionId;

    /// <summary>
    /// Il token primario del primo utente vero di quella sessione, preso dalla sua scrivania; se
    /// non c'e', null e il motivo.
    /// </summary>
    private static SafeAccessTokenHandle? TokenDellUtente(int sessione, out string motivo)
    {
        motivo = "";
        foreach (var pid in ProcessiDellaShell(sessione))
        {
            // Limited query access is enough to open the token and works even on processes
            // protected against full access.
            var p = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            // The reason is overwritten for each candidate, so after all of them fail only the
            // last failure is reported.
            if (p == nint.Zero) { motivo = "la scrivania dell'utente non si apre (errore " + Marshal.GetLastWin32Error() + ")"; continue; }
            try
            {
                if (!OpenProcessToken(p, TOKEN_QUERY | TOKEN_DUPLICATE, out var t)) { motivo = "l'identita' dell'utente non si legge (errore " + Marshal.GetLastWin32Error() + ")"; continue; }
                using (t)
                {
                    // The token is duplicated as a primary token, because CreateProcessWithTokenW
                    // needs a primary token; the token taken from explorer is only good for
                    // queries.
                    if (!DuplicateTokenEx(t, MAXIMUM_ALLOWED, nint.Zero, SecurityImpersonation, TokenPrimary, out var nuovo))
                    { motivo = "l'identita' dell'utente non si copia (errore " + Marshal.GetLastWin32Error() + ")"; continue; }
                    using var id = new WindowsIdentity(nuovo.DangerousGetHandle());
                    // An explorer running as SYSTEM, LocalService or NetworkService does not count
                    // as a user; the next candidate is tried.
                    if (id.IsSystem || id.User == null || id.User.IsWellKnown(WellKnownSidType.LocalServiceSid) || id.User.IsWellKnown(WellKnownSidType.NetworkServiceSid))
                    { nuovo.Dispose(); motivo = "nella sessione c'e' solo il sistema"; continue; }
                    return nuovo;
                }
            }
            finally { CloseHandle(p); }
        }
        // An empty reason here means no candidate process was found at all.
        if (motivo.Length == 0) motivo = "nessun utente collegato a questa sessione";
        return null;
    }

    private static IEnumerable<int> ProcessiDellaShell(int sessione)
    {
        var visti = new HashSet<int>();
        // The shell window is only checked in BraleTra's own session, because GetShellWindow only
        // sees the desktop of the caller.
        var nostro = sessione == SessioneAttuale();
        if (nostro)
        {
            // Prima la scrivania vera, cioe' il processo della finestra della shell.
            var shell = GetShellWindow();
            // The visti set prevents the shell's process from being tried twice when it also turns
            // up among the processes named explorer.
            if (shell != nint.Zero && GetWindowThreadProcessId(shell, out var da) != 0 && da > 0 && visti.Add(da)) yield return da;
        }
        Process[] tutti;
        try { tutti = Process.GetProcessesByName("explorer"); } catch { yield break; }
        foreach (var p in tutti)
        {
            var role = -1;
            // Reading the session of another process can throw, for example when the process has
            // exited; such processes are skipped.
            try { if (p.SessionId == sessione) role = p.Id; } catch { }
            p.Dispose();
            if (role > 0 && visti.Add(role)) yield return role;
        }
    }

    /// <summary>
    /// Ogni riga dell'uscita, consegnata appena arriva: e' cosi' che il conto del silenzio si
    /// azzera mentre il programma lavora.
    /// </summary>
    private static void LeggiRighe(SafeFileHandle leggi, StringBuilder testo, Action<string>? riga)
    {
        try
        {
            using var s = new FileStream(leggi, FileAccess.Read);
            using var r = new StreamReader(s, new UTF8Encoding(false));
            var pezzo = new StringBuilder();
            int c;
            // Reading one character at a time delivers each line as soon as it arrives, without
            // waiting for a full buffer.
            while ((c = r.Read()) >= 0)
            {
                // Anche '\r' chiude una riga: chi riscrive la stessa riga per mostrare
                // l'avanzamento resterebbe muto con la lettura a righe.
                if (c == '\r' || c == '\n') { if (pezzo.Length > 0) { Consegna(pezzo.ToString(), testo, riga); pezzo.Clear(); } }
                else pezzo.Append((char)c);
            }
            // Text after the last line ending still counts once the pipe closes.
            if (pezzo.Length > 0) Consegna(pezzo.ToString(), testo, riga);
        }
        catch { }
    }

    private static void Consegna(string s, StringBuilder testo, Action<string>? riga)
    {
        // The kept text stops growing at about 200,000 characters; lines are still passed to the
        // callback after that.
        lock (testo) if (testo.Length < 200_000) testo.AppendLine(s);
        if (string.IsNullOrWhiteSpace(s)) return;
        // Exceptions thrown by the caller's callback are swallowed so that they cannot stop the
        // reading.
        try { riga?.Invoke(s); } catch { }
    }

    /// <summary>L'ambiente del programma dell'utente, indicizzato per nome: serve per i suoi percorsi.</summary>
    internal static Dictionary<string, string> Variabili(nint blocco)
    {
        var vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (blocco == nint.Zero) return vars;
        var p = blocco;
        while (true)
        {
            var s = Marshal.PtrToStringUni(p);
            if (string.IsNullOrEmpty(s)) break;
            // Example: for "=C:=C:\\" the search starts at index 1 and finds the '=' at index 3,
            // so the key is "=C:".
            var eg = s.IndexOf('=', 1); // da 1: le variabili nascoste come "=C:" cominciano con '='
            if (eg > 0) vars[s[..eg]] = s[(eg + 1)..];
            // The block is a list of UTF-16 strings, each ending with a null; the step is (length
            // + 1) * 2 bytes, and an empty string marks the end of the block.
            p = nint.Add(p, (s.Length + 1) * 2);
        }
        return vars;
    }

    /// <summary>
    /// Il programma da lanciare, con la strada e le estensioni dell'utente a decidere se c'e'.
    /// </summary>
    internal static string Trova(string exe, IReadOnlyDictionary<string, string>? variabili, Func<string, bool>? esiste = null)
    {
        esiste ??= File.Exists;
        if (string.IsNullOrWhiteSpace(exe)) return "";
        if (Path.IsPathRooted(exe)) return esiste(exe) ? exe : "";
        var path = variabili != null && variabili.TryGetValue("PATH", out var p) ? p : "";
        // Without a PATHEXT from the user, a fixed default list is used; a name that already has
        // an extension is tried only as written.
        var ext = variabili != null && variabili.TryGetValue("PATHEXT", out var x) && x.Length > 0 ? x : ".COM;.EXE;.BAT;.CMD";
        var estensioni = Path.HasExtension(exe) ? new[] { "" } : ext.Split(';', StringSplitOptions.RemoveEmptyEntries);
        foreach (var cartella in path.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var c = cartella.Trim().Trim('"');
            if (c.Contains('%') && variabili != null)
                foreach (var kv in variabili) c = c.Replace("%" + kv.Key + "%", kv.Value, StringComparison.OrdinalIgnoreCase);
            if (c.Contains('%')) continue;
            foreach (var e in estensioni)
            {
                string f;
                // Path.Combine can throw on invalid characters in a PATH entry; such an entry is
                // skipped.
                try { f = Path.Combine(c, exe + e); } catch { continue; }
                if (esiste(f)) return f;
            }
        }
        return "";
    }

    /// <summary>Un argomento della riga di comando, tra virgolette e con le barre raddoppiate dove serve.</summary>
    internal static string Quota(string a)
    {
        // An empty argument is still quoted, so that it survives as "" instead of vanishing from
        // the command line.
        if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
        var sb = new StringBuilder("\"");
        int barre = 0;
        foreach (var c in a)
        {
            if (c == '\\') { barre++; continue; }
            // Backslashes are literal except before a quote: example a\\" becomes a\\\\\" (2*2+1
            // backslashes), then the quote.
            if (c == '"') sb.Append('\\', barre * 2 + 1); else sb.Append('\\', barre);
            barre = 0;
            sb.Append(c);
        }
        // Trailing backslashes are doubled so they do not escape the closing quote: example
        // C:\dir\ becomes "C:\dir\\".
        return sb.Append('\\', barre * 2).Append('"').ToString();
    }

    private struct PROCESS_INFORMATION
    {
        public nint hProcess;
        public nint hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    private struct SECURITY_ATTRIBUTES
    {
        public int nLength;
        public nint lpSecurityDescriptor;
        [MarshalAs(UnmanagedType.Bool)] public bool bInheritHandle;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public nint lpReserved2;
        public nint hStdInput;
        public nint hStdOutput;
        public nint hStdError;
    }
}
