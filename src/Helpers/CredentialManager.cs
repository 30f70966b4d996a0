using System.Runtime.InteropServices;
using System.Text;
using BraleTra.Services;

namespace BraleTra.Helpers;

/// <summary>
/// Wrapper minimale di Windows Credential Manager (CredWrite) per lasciare la
/// password salvata per il drive rete. Persist=LOCAL_MACHINE: sopravvive al riavvio.
/// </summary>
public static class CredentialManager
{
    private const int CRED_TYPE_DOMAIN_PASSWORD = 2;
    private const int CRED_PERSIST_LOCAL_MACHINE = 2;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public nint CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWriteW(ref CREDENTIAL credential, int flags);

    /// <summary>Salva la password del drive. Ritorna true se il comando è riuscito.</summary>
    public static bool SaveDomainPassword(string target, string user, string password)
    {
        if (string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(user))
            return false;
        nint blob = nint.Zero;
        try
        {
            // A null password is stored as an empty blob; the bytes are UTF-16 with no terminator,
            // as the blob size states.
            byte[] bytes = Encoding.Unicode.GetBytes(password ?? "");
            blob = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var cred = new CREDENTIAL
            {
                Type = CRED_TYPE_DOMAIN_PASSWORD,
                TargetName = target,
                CredentialBlob = blob,
                CredentialBlobSize = bytes.Length,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                UserName = user,
            };
            bool ok = CredWriteW(ref cred, 0);
            if (!ok)
                Log.Warn("Credenziali", $"CredWrite fallita per '{target}' (codice {Marshal.GetLastWin32Error()}).");
            return ok;
        }
        catch (Exception ex)
        {
            Log.Error("Credenziali", ex);
            return false;
        }
        finally
        {
            // The unmanaged blob is freed on every path, including after a failed write or an
            // exception.
            if (blob != nint.Zero) Marshal.FreeHGlobal(blob);
        }
    }

    // ── Collegamento autenticato a una condivisione di rete ──────────────

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NETRESOURCE
    {
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        public string? lpLocalName;
        public string? lpRemoteName;
        public string? lpComment;
        public string? lpProvider;
    }

    private const int RESOURCETYPE_DISK = 1;

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2W(ref NETRESOURCE netResource, string? password, string? username, int flags);

    /// <summary>
    /// Collega una condivisione con l'utente e la password indicati.
    /// Codice di ritorno = WNetAddConnection2W (0 = ok).
    /// </summary>
    public static int ConnettiCondivisione(string condivisione, string? utente, string? password)
    {
        // Code 67 is returned here without calling Windows, so callers handle an empty share name
        // like a bad network name.
        if (string.IsNullOrWhiteSpace(condivisione)) return 67; // ERROR_BAD_NET_NAME
        var nr = new NETRESOURCE { dwType = RESOURCETYPE_DISK, lpRemoteName = condivisione };
        string? u = string.IsNullOrWhiteSpace(utente) ? null : utente.Trim();
        // A password is passed only together with a user; with no user both are null and Windows
        // uses the current credentials.
        string? p = u != null ? (password ?? "") : null;
        int rc;
        try { rc = WNetAddConnection2W(ref nr, p, u, 0); }
        catch (Exception ex) { Log.Warn("Credenziali", "collegamento non aperto: " + ex.Message); return -1; }
        // Se un nome semplice (né '\' né '@') viene rifiutato (1326),
        // riprovo usando il server della condivisione come dominio: SERVER\utente.
        if (rc == 1326 && u != null && UtenteDaQualificare(u))
        {
            string domUtente = ServerDi(condivisione) + "\\" + u;
            try { rc = WNetAddConnection2W(ref nr, p, domUtente, 0); } catch { }
        }
        return rc;
    }

    /// <summary>Nome semplice (senza '\' né '@'): andrà detto con il suo dominio.</summary>
    internal static bool UtenteDaQualificare(string utente) =>
        !string.IsNullOrWhiteSpace(utente) && utente.IndexOf('\\') < 0 && utente.IndexOf('@') < 0;

    /// <summary>Il server di una condivisione in notazione UNC (\\server\cond).</summary>
    internal static string ServerDi(string condivisione)
    {
        // "\\srv\dati" gives "srv"; an empty or null share gives "".
        string[] parti = (condivisione ?? "").TrimStart('\\').Split('\\');
        return parti.Length > 0 ? parti[0] : "";
    }
}
