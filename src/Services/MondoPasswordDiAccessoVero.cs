using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

using Microsoft.Win32;

namespace BraleTra.Services;

/// <summary>
/// Il mondo reale di <see cref="IMondoPasswordDiAccesso"/>: il registro, i permessi, i profili. Solo qui,
/// così <see cref="PasswordDiAccesso"/> resta puro e testabile.
/// </summary>
public sealed class MondoPasswordDiAccessoVero : IMondoPasswordDiAccesso
{
    /// <summary>
    /// Winlogon is read from HKLM, so writing back needs administrator rights; without them
    /// OpenSubKey with writable throws and the removal reports false.
    /// </summary>
    private const string Winlogon = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";

    // Il filtro per gli account normali e, di USER_INFO_1, il privilegio e i bit di stato.
    private const int FiltroAccountNormale = 0x0002;
    private const int PrivilegioAmministratore = 2;
    private const uint DisattivatoFlag = 0x0002;
    private const uint PasswordNonRichiestaFlag = 0x0020;

    // netapi32, la stessa interfaccia che usano net.exe e la console Utenti e gruppi.
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserEnum(string? server, int level, int filter,
        out nint buf, int prefmaxlen, out int letti, out int totali, ref int resume);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserGetInfo(string? server, string nome, int level, out nint buf);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(nint buf);

    // USER_INFO_1 così com'è nell'SDK.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct USER_INFO_1
    {
        public string? usri1_name;
        public string? usri1_password;
        public uint usri1_password_age;     // secondi da quand'è stata impostata la password
        public uint usri1_priv;
        public string? usri1_home_dir;
        public string? usri1_comment;
        public uint usri1_flags;
        public string? usri1_script_path;
    }

    // USER_INFO_24: usri24_internet_identity è TRUE per un account Microsoft e FALSE per uno locale.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct USER_INFO_24
    {
        [MarshalAs(UnmanagedType.Bool)] public bool usri24_internet_identity;
        public uint usri24_flags;
        public string? usri24_internet_provider_name;
        public string? usri24_internet_principal_name;
        public nint usri24_user_sid;
    }

    /// <summary>
    /// Each group of facts is read in its own try, so one failure leaves the others usable; a
    /// failed part becomes AccessoLetto false or a null field instead of an exception.
    /// </summary>
    public FattiPasswordDiAccesso Leggi()
    {
        FattiPasswordDiAccesso fatti = new();
        try
        {
            using RegistryKey? w = Registry.LocalMachine.OpenSubKey(Winlogon);
            // An empty DefaultPassword string counts as no password, so only a non-empty value is
            // reported as plain text.
            fatti.PasswordInChiaro = w?.GetValue("DefaultPassword") is string p && p.Length > 0;
            // AutoAdminLogon counts as on only for the exact string "1" after trimming; a missing
            // value or another type reads as off.
            fatti.AccessoAutomatico = (w?.GetValue("AutoAdminLogon") as string ?? "").Trim() == "1";
            fatti.UtenteAutomatico = (w?.GetValue("DefaultUserName") as string ?? "").Trim();
        }
        catch (Exception ex) { Log.Warn("password", "accesso automatico non letto: " + ex.Message); fatti.AccessoLetto = false; }

        try { fatti.Amministratori = LeggiAmministratori(); }
        catch (Exception ex) { Log.Warn("password", "account non letti: " + ex.Message); fatti.Amministratori = null; }

        try { fatti.PcGestito = PcGestito.Valuta(PcGestito.Leggi()); }
        catch { fatti.PcGestito = null; }

        return fatti;
    }

    /// <summary>
    /// Toglie la voce che porta la password in chiaro e spegne l'accesso automatico che la usava.
    /// </summary>
    public bool TogliLaPasswordInChiaro()
    {
        try
        {
            using RegistryKey? w = Registry.LocalMachine.OpenSubKey(Winlogon, writable: true);
            if (w is null) return false;
            // Senza la password in chiaro l'accesso automatico non serve a niente: si spegne.
            if ((w.GetValue("AutoAdminLogon") as string ?? "").Trim() == "1")
                w.SetValue("AutoAdminLogon", "0", RegistryValueKind.String);
            // The value is deleted only after AutoAdminLogon has been turned off, so automatic
            // sign-in is never left on without its password.
            if (w.GetValue("DefaultPassword") is not null) w.DeleteValue("DefaultPassword", throwOnMissingValue: false);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("password", "scrittura non riuscita: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Gli account normali, attivi, con privilegio di amministratore; quelli Microsoft si distinguono da
    /// quelli locali con <see cref="AccountMicrosoft"/>.
    /// </summary>
    private static List<AccountLocale> LeggiAmministratori()
    {
        List<AccountLocale> qui = new();
        int resume = 0;
        // A prefmaxlen of -1 asks for every entry in one buffer, so a single call is made and
        // resume is never used again.
        int ritornato = NetUserEnum(null, 1, FiltroAccountNormale,
            out nint buf, -1, out int letti, out _, ref resume);
        // On failure no buffer is freed, since the try that frees it starts only after this check.
        if (ritornato != 0) throw new InvalidOperationException("NetUserEnum " + ritornato);
        try
        {
            int dim = Marshal.SizeOf<USER_INFO_1>();
            for (int i = 0; i < letti; i++)
            {
                // Entries sit one after another at intervals of SizeOf; with an 8-byte pointer the
                // struct takes 64 bytes, so entry 2 starts at buf plus 128.
                USER_INFO_1 u = Marshal.PtrToStructure<USER_INFO_1>(buf + i * dim);
                // Disabled accounts and accounts without the administrator privilege are skipped
                // before AccountMicrosoft is called, so netapi32 is asked about each remaining
                // account only.
                if ((u.usri1_flags & DisattivatoFlag) != 0) continue;
                if (u.usri1_priv != PrivilegioAmministratore) continue;
                AccountLocale a = new()
                {
                    Nome = u.usri1_name ?? "",
                    PasswordNonRichiesta = (u.usri1_flags & PasswordNonRichiestaFlag) != 0,
                    AccountMicrosoft = AccountMicrosoft(u.usri1_name),
                };
                // The first-seen time is looked up only for accounts flagged as not needing a
                // password, so the file gets entries only for those.
                if (a.PasswordNonRichiesta)
                    a.PasswordImpostataDopo = PasswordDiAccesso.CambiataDopo(
                        PrimaSegnalazione(a.Nome), u.usri1_password_age, DateTime.Now);
                qui.Add(a);
            }
        }
        finally
        {
            NetApiBufferFree(buf);
        }
        return qui;
    }

    /// <summary>
    /// Da quando BraleTra ha visto per la prima volta questo account senza una password. netapi32 dà solo i
    /// secondi trascorsi dall'impostazione della password, non la data: la prima volta si prende l'ora di
    /// adesso e si annota, le volte dopo si riusa quella annotata.
    /// </summary>
    private static DateTime PrimaSegnalazione(string nome)
    {
        // Under automatic tests the file goes to the temp folder with the process id in its name,
        // so runs never share or overwrite the real record.
        string f = Recupero.AccessoAiDischi.SottoProveAutomatiche
            ? Path.Combine(Path.GetTempPath(), "tf-password-viste-" + Environment.ProcessId + ".json")
            : Risoluzioni.CureDati.Percorso("password-viste.json");
        Dictionary<string, DateTime> viste = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(f))
                viste = JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(f))
                        ?? viste;
        }
        catch { }
        // Deserialization returns a dictionary with the default comparer, so it is copied again to
        // keep lookups case-insensitive.
        viste = new Dictionary<string, DateTime>(viste, StringComparer.OrdinalIgnoreCase);
        if (viste.TryGetValue(nome ?? "", out DateTime gia)) return gia;
        DateTime ora = DateTime.Now;
        viste[nome ?? ""] = ora;
        // A save that fails is only logged; the current time is still returned, so the next run
        // takes a new first time.
        try { Helpers.AtomicFile.WriteAllText(f, JsonSerializer.Serialize(viste)); }
        catch (Exception ex) { Log.Warn("password", "prima segnalazione non salvata: " + ex.Message); }
        return ora;
    }

    /// <summary>
    /// L'account è collegato a un'identità Internet, cioè a un account Microsoft.
    /// </summary>
    private static bool AccountMicrosoft(string? nome)
    {
        // Any failure from NetUserGetInfo, including an unknown name, counts as a local account,
        // and no buffer is freed on that path.
        if (NetUserGetInfo(null, nome!, 24, out nint buf) != 0) return false;
        try { return Marshal.PtrToStructure<USER_INFO_24>(buf).usri24_internet_identity; }
        finally { NetApiBufferFree(buf); }
    }
}
