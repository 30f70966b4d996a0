/*
 * Starts programs under the desktop user's identity instead of this process's rights, by three
 * separate routes. Avvia walks COM from the ShellWindows object to the desktop window, its
 * top-level browser, the active shell view and that view's background object, then calls
 * ShellExecute on its Application, so Explorer itself performs the launch. TramiteExplorer only
 * starts explorer.exe with the path as a single argument. AvviaEAspetta builds a Safer normal-user
 * token, lowers it to medium integrity, starts the program with CreateProcessAsUser and blocks
 * until it exits. UtenteDellaScrivania reads the SID of the user who owns the shell window's
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using BraleTra.Services;

namespace BraleTra.Helpers;

/// <summary>
/// Avviare programmi come l'utente della scrivania invece che coi diritti dell'app.
/// <para><see cref="Avvia"/> chiede a Esplora risorse di aprire il file; <see cref="TramiteExplorer"/>
/// passa il percorso a explorer.exe; <see cref="AvviaEAspetta"/> avvia il programma con un
/// gettone ridotto a utente normale e livello d'integrità medio, e ne aspetta la fine.</para>
/// </summary>
public static class ComeUtente
{
    /// <summary>
    /// Service and interface ids used by Avvia with QueryService and GetItemObject; callers copy
    /// them into locals first, because static readonly fields cannot be passed by ref.
    /// </summary>
    private static readonly Guid SidTopLevelBrowser = new("4C96BE40-915C-11CF-99D3-00AA004AE837");
    private static readonly Guid IidShellBrowser = new("000214E2-0000-0000-C000-000000000046");
    private static readonly Guid IidDispatch = new("00020400-0000-0000-C000-000000000046");

    /// <summary>
    /// With InterfaceIsIUnknown the runtime maps the declared methods, in declaration order, to the
    /// vtable slots that follow the three IUnknown ones.
    /// </summary>
    [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IServiceProvider
    {
        /// <summary>
        /// PreserveSig returns the raw HRESULT instead of throwing, so callers compare it with 0.
        /// </summary>
        [PreserveSig]
        int QueryService(ref Guid guidService, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);
    }

    [ComImport, Guid("000214E2-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellBrowser
    {
        /// <summary>
        /// These placeholders only fill vtable slots so that QueryActiveShellView lands in the
        /// right one; removing or reordering them would call a different native method. None of
        /// them is invoked.
        /// </summary>
        void GetWindow(); void ContextSensitiveHelp(); void InsertMenusSB(); void SetMenuSB(); void RemoveMenusSB();
        void SetStatusTextSB(); void EnableModelessSB(); void TranslateAcceleratorSB(); void BrowseObject();
        void GetViewStateStream(); void GetControlWindow(); void SendControlMsg();
        [PreserveSig] int QueryActiveShellView(out IShellView ppshv);
    }

    [ComImport, Guid("000214E3-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellView
    {
        /// <summary>
        /// Same slot padding as above, so that GetItemObject reaches its own slot.
        /// </summary>
        void GetWindow(); void ContextSensitiveHelp(); void TranslateAccelerator(); void EnableModeless();
        void UIActivate(); void Refresh(); void CreateViewWindow(); void DestroyViewWindow();
        void GetCurrentInfo(); void AddPropertySheetPages(); void SaveViewState(); void SelectItem();
        [PreserveSig] int GetItemObject(uint uItem, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
    }

    /// <summary>
    /// Apre un file con Esplora risorse della scrivania: il programma parte come l'utente
    /// che ha la scrivania. Restituisce <c>false</c> se la scrivania non si trova o la
    /// richiesta non riesce.
    /// </summary>
    public static bool Avvia(string file, string argomenti = "", string cartella = "", string verbo = "open")
    {
        // A blank name fails before any COM object exists, so the finally has nothing to release.
        if (string.IsNullOrWhiteSpace(file))
        {
            return false;
        }

        // Each object gathered along the COM chain is kept here so the finally can release all of
        // them, whichever step fails.
        object? finestre = null, scrivania = null, browser = null, vista = null, sfondo = null, applicazione = null;
        try
        {
            // ShellWindows
            Type? tipo = Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39"));
            if (tipo is null)
            {
                return false;
            }

            // A failure to create the ShellWindows instance throws and is logged by the catch.
            finestre = Activator.CreateInstance(tipo);

            // FindWindowSW(ref posizione, ref radice, SWC_DESKTOP, out hwnd, SWFO_NEEDDISPATCH)
            object posizione = 0;
            object? radice = null;
            // Marks arguments 0, 1 and 3 as by-reference, matching ref posizione, ref radice and
            // out hwnd in the signature above; 8 and 1 are the flags named there, and the 0 is the
            // slot that receives the handle.
            var perRiferimento = new ParameterModifier(5);
            perRiferimento[0] = true;
            perRiferimento[1] = true;
            perRiferimento[3] = true;
            object?[] parametri = { posizione, radice, 8, 0, 1 };
            scrivania = tipo.InvokeMember("FindWindowSW", BindingFlags.InvokeMethod, null, finestre, parametri,
                new[] { perRiferimento }, null, null);
            // A null result is the only failure in this chain that is logged; the later checks
            // return false silently.
            if (scrivania is null)
            {
                Log.Warn("come-utente", "scrivania di Esplora risorse non trovata");
                return false;
            }

            // The cast performs a QueryInterface; if the object lacks the interface, the
            // InvalidCastException ends up in the catch.
            var fornitore = (IServiceProvider)scrivania;
            Guid servizio = SidTopLevelBrowser;
            Guid interfaccia = IidShellBrowser;
            if (fornitore.QueryService(ref servizio, ref interfaccia, out object trovato) != 0 || trovato is null)
            {
                return false;
            }

            browser = trovato;
            // Each step checks both the HRESULT and a null result; either one returns false.
            if (((IShellBrowser)browser).QueryActiveShellView(out IShellView vistaAttiva) != 0 || vistaAttiva is null)
            {
                return false;
            }

            vista = vistaAttiva;
            Guid dispatch = IidDispatch;
            if (vistaAttiva.GetItemObject(0u, ref dispatch, out object oggetto) != 0 || oggetto is null)
            {
                return false;
            }

            sfondo = oggetto;
            // A late-bound property read on the background dispatch object reaches its
            // Application, which exposes ShellExecute.
            applicazione = sfondo.GetType().InvokeMember("Application", BindingFlags.GetProperty, null, sfondo, null);
            if (applicazione is null)
            {
                return false;
            }

            // A null argomenti or cartella becomes an empty string, and a null or empty verbo
            // becomes open; the final 1 is passed as the show setting.
            applicazione.GetType().InvokeMember("ShellExecute", BindingFlags.InvokeMethod, null, applicazione,
                new object[] { file, argomenti ?? "", cartella ?? "", string.IsNullOrEmpty(verbo) ? "open" : verbo, 1 });
            // True means Explorer accepted the call, not that the started program ran correctly.
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("come-utente", "apertura tramite Esplora risorse non riuscita: " + ex.Message);
            return false;
        }
        finally
        {
            // Released in the reverse order of acquisition; each release is guarded so that one
            // failure does not skip the others.
            foreach (object? com in new[] { applicazione, sfondo, vista, browser, scrivania, finestre })
            {
                try
                {
                    if (com is not null && Marshal.IsComObject(com))
                    {
                        Marshal.ReleaseComObject(com);
                    }
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>Apre un percorso passandolo a explorer.exe.</summary>
    public static bool TramiteExplorer(string percorso)
    {
        if (string.IsNullOrWhiteSpace(percorso))
        {
            return false;
        }

        try
        {
            // With UseShellExecute false, ArgumentList can be used: the path goes in as one
            // argument, so a path with spaces is quoted rather than split.
            var info = new ProcessStartInfo(ProcessRunner.ResolveSystemExe("explorer.exe"))
            {
                UseShellExecute = false,
            };
            info.ArgumentList.Add(percorso);
            using Process? processo = Process.Start(info);
            // Success only means a Process object came back; the using disposes it without waiting
            // for explorer.exe.
            return processo is not null;
        }
        catch (Exception ex)
        {
            Log.Warn("come-utente", "explorer non riuscito: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Avvia <paramref name="exe"/> con un gettone da utente normale (Safer) a livello
    /// d'integrità medio, aspetta che finisca e ne restituisce il codice d'uscita.
    /// <paramref name="quandoPartito"/> riceve l'id del processo appena partito.
    /// </summary>
    public static Lancio AvviaEAspetta(string exe, string argomenti, out int codiceUscita, Action<int>? quandoPartito = null)
    {
        // The value -1 stays on every path that never reaches GetExitCodeProcess, and also when
        // that call fails.
        codiceUscita = -1;
        // Handles and buffers start at zero so the finally frees only those actually obtained.
        IntPtr safer = IntPtr.Zero, token = IntPtr.Zero, label = IntPtr.Zero, labelSid = IntPtr.Zero;
        PROCESS_INFORMATION pi = default;
        // Logs the reason and returns NonRiuscito, so each failure check fits on one return line.
        Lancio Fallito(string perche) { Log.Warn("come-utente", "avvio senza permessi non riuscito: " + perche); return Lancio.NonRiuscito; }
        try
        {
            // The level is created in user scope; its handle is closed by SaferCloseLevel in the
            // finally.
            const uint SaferScopeIdUser = 2, SaferLevelIdNormalUser = 0x20000, SaferLevelOpen = 1;
            if (!SaferCreateLevel(SaferScopeIdUser, SaferLevelIdNormalUser, SaferLevelOpen, out safer, IntPtr.Zero))
                return Fallito("livello utente normale non creato");
            if (!SaferComputeTokenFromLevel(safer, IntPtr.Zero, out token, 0, IntPtr.Zero))
                return Fallito("gettone ridotto non calcolato");
            // Livello d'integrità medio.
            if (!ConvertStringSidToSid("S-1-16-8192", out labelSid))
                return Fallito("SID del livello medio");
            // The label holds a pointer to labelSid rather than a copy of it, so labelSid must
            // stay allocated until SetTokenInformation has run.
            var etichetta = new TOKEN_MANDATORY_LABEL
            {
                Label = new SID_AND_ATTRIBUTES { Sid = labelSid, Attributes = SeGroupIntegrity },
            };
            // The length is the struct size plus the SID length, and that total is what the token
            // call receives; StructureToPtr writes only the struct into the buffer.
            int length = Marshal.SizeOf(etichetta) + GetLengthSid(labelSid);
            label = Marshal.AllocHGlobal(length);
            Marshal.StructureToPtr(etichetta, label, fDeleteOld: false);
            // The new token is lowered to medium integrity before any process is created with it.
            if (!SetTokenInformation(token, TokenIntegrityLevel, label, length))
                return Fallito("livello medio non impostato");

            // Only exe is quoted, so a path with spaces stays one token, and argomenti is appended
            // unchanged: exe C:\Tools\My App.exe with argomenti /s gives "C:\Tools\My App.exe" /s.
            string cmd = "\"" + exe + "\"" + (string.IsNullOrWhiteSpace(argomenti) ? "" : " " + argomenti);
            // cb must hold the struct size; every other field stays zero or null.
            var lancio = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)) };
            string? directory = null;
            // The working directory is the exe's folder; if GetDirectoryName throws it stays null
            // and the child inherits this process's current directory.
            try { directory = Path.GetDirectoryName(exe); } catch { }

            const uint CreateUnicodeEnvironment = 0x400;
            // A StringBuilder is passed because CreateProcessW may write into the command-line
            // buffer; with a zero environment pointer the child inherits this process's
            // environment.
            if (!CreateProcessAsUser(token, null, new StringBuilder(cmd), IntPtr.Zero, IntPtr.Zero, false,
                CreateUnicodeEnvironment, IntPtr.Zero, directory, ref lancio, out pi))
            {
                // Read at once, before any other call can overwrite the last error.
                int err = Marshal.GetLastWin32Error();
                // ERROR_ELEVATION_REQUIRED: il programma chiede l'elevazione.
                if (err == 740) return Lancio.ServeLElevazione;
                return Fallito("CreateProcessAsUser, errore " + err);
            }

            // The callback receives the id before the wait; its exceptions are swallowed so the
            // wait and the handle cleanup still happen.
            try { quandoPartito?.Invoke(pi.dwProcessId); } catch { }

            // Blocks the calling thread until the process ends, with no timeout.
            WaitForSingleObject(pi.hProcess, 0xFFFFFFFF);
            // unchecked turns codes above int.MaxValue into negatives: 0xFFFFFFFF becomes -1.
            if (GetExitCodeProcess(pi.hProcess, out uint code))
                codiceUscita = unchecked((int)code);
            return Lancio.Partito;
        }
        catch (Exception ex) { return Fallito(ex.Message); }
        finally
        {
            // Freed in reverse order of acquisition: the label buffer came from AllocHGlobal and
            // the SID from ConvertStringSidToSid, hence FreeHGlobal and LocalFree.
            if (pi.hThread != IntPtr.Zero) CloseHandle(pi.hThread);
            if (pi.hProcess != IntPtr.Zero) CloseHandle(pi.hProcess);
            if (label != IntPtr.Zero) Marshal.FreeHGlobal(label);
            if (labelSid != IntPtr.Zero) LocalFree(labelSid);
            if (token != IntPtr.Zero) CloseHandle(token);
            if (safer != IntPtr.Zero) SaferCloseLevel(safer);
        }
    }

    /// <summary>
    /// ServeLElevazione comes only from error 740, NonRiuscito from every other failure, and
    /// Partito only after the wait has finished.
    /// </summary>
    public enum Lancio
    {
        /// <summary>Il processo è partito e ha finito: il codice d'uscita è in <c>codiceUscita</c>.</summary>
        Partito,
        /// <summary>Non partito: il programma chiede l'elevazione.</summary>
        ServeLElevazione,
        /// <summary>Non partito per un altro motivo.</summary>
        NonRiuscito,
    }

    /// <summary>
    /// Il SID dell'utente che possiede la finestra della shell (la scrivania), o <c>null</c>
    /// se non si riesce a leggerlo.
    /// </summary>
    internal static SecurityIdentifier? UtenteDellaScrivania()
    {
        IntPtr processo = IntPtr.Zero, token = IntPtr.Zero;
        try
        {
            // Goes from the shell window to its owning process and then to that process's token;
            // any missing piece returns null.
            IntPtr shell = GetShellWindow();
            if (shell == IntPtr.Zero) return null;
            GetWindowThreadProcessId(shell, out uint pid);
            if (pid == 0) return null;
            processo = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            // The token is opened only for query, which is enough to read its user.
            if (processo == IntPtr.Zero || !OpenProcessToken(processo, TokenQuery, out token)) return null;
            // The identity is disposed right after reading User, and the raw token handle is still
            // closed in the finally.
            using var identita = new WindowsIdentity(token);
            return identita.User;
        }
        catch { return null; }
        finally
        {
            if (token != IntPtr.Zero) CloseHandle(token);
            if (processo != IntPtr.Zero) CloseHandle(processo);
        }
    }

    /// <summary>
    /// Flag values for the token and process calls above, named after what they select.
    /// </summary>
    private const uint SeGroupIntegrity = 0x20;
    private const int TokenIntegrityLevel = 25;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x8;

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SaferCreateLevel(uint scopeId, uint levelId, uint openFlags, out IntPtr levelHandle, IntPtr reserved);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SaferComputeTokenFromLevel(IntPtr levelHandle, IntPtr inAccessToken, out IntPtr outAccessToken, uint flags, IntPtr reserved);
    [DllImport("advapi32.dll")]
    private static extern bool SaferCloseLevel(IntPtr levelHandle);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ConvertStringSidToSid(string sid, out IntPtr psid);

    [DllImport("advapi32.dll")]
    private static extern int GetLengthSid(IntPtr psid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(IntPtr token, int infoClass, IntPtr info, int length);

    /// <summary>
    /// CharSet.Unicode binds the wide entry point, which matches the Unicode STARTUPINFO below.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit,
        uint flags, IntPtr env, string? dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(IntPtr h, uint ms);
    [DllImport("kernel32.dll")]
    private static extern bool GetExitCodeProcess(IntPtr h, out uint code);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr h);

    [DllImport("user32.dll")]
    private static extern IntPtr GetShellWindow();
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    /// <summary>
    /// Filled by CreateProcessAsUser; both handles belong to the caller and are closed in the
    /// finally of AvviaEAspetta.
    /// </summary>
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    private struct SID_AND_ATTRIBUTES
    {
        public IntPtr Sid;
        public uint Attributes;
    }

    /// <summary>
    /// Field order and types must match the native layout, because cb is computed from this
    /// struct's marshaled size.
    /// </summary>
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
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }

    /// <summary>
    /// Only the label header; the SID itself lives outside it and is reached through Label.Sid.
    /// </summary>
    private struct TOKEN_MANDATORY_LABEL
    {
        public SID_AND_ATTRIBUTES Label;
    }
}
