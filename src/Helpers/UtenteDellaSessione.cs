using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BraleTra.Helpers;

/// <summary>
/// La persona al computer: l'account della sessione in cui gira BraleTra, che può non essere
/// quello con cui BraleTra lavora (aperto come amministratore con un altro account). Le sue
/// cartelle, le sue variabili e il suo ramo del registro si leggono da qui, non dal processo.
/// </summary>
public static class UtenteDellaSessione
{
    private const int WtsUserName = 5, WtsDomainName = 7;
    private const string ProfileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\";

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(nint server, int sessione, int classe, out nint dati, out int lunghezza);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memoria);

    private static readonly object Chiave = new();
    private static (string Sid, string Nome, string Dominio)? _sessione;
    private static bool _diversoDetto;
    private static string _ricordatoEmail = "", _ricordatoNome = "";

    /// <summary>Quando si viene a sapere che BraleTra lavora con un account diverso. Può arrivare da
    /// qualunque filo.</summary>
    public static event Action? DiversoSaputo;

    /// <summary>Il SID dell'account della sessione; vuoto se non si legge.</summary>
    public static string SidDellaSessione() => Sessione().Sid;

    /// <summary>Il nome breve dell'account della sessione (senza dominio).</summary>
    public static string NomeBreve()
    {
        var nome = Sessione().Nome;
        return nome.Length > 0 ? nome : Environment.UserName;
    }

    /// <summary>
    /// Se BraleTra lavora con un account diverso da quello della sessione, con i due nomi:
    /// <paramref name="io"/> quello del processo, <paramref name="chi"/> quello della persona.
    /// </summary>
    public static bool Diverso(out string io, out string chi)
    {
        io = ""; chi = "";
        string sidMio;
        try
        {
            using var identita = WindowsIdentity.GetCurrent();
            sidMio = identita.User?.Value ?? "";
            io = identita.Name;
        }
        catch { return false; }
        var s = Sessione();
        if (s.Sid.Length == 0 || sidMio.Length == 0 || string.Equals(s.Sid, sidMio, StringComparison.OrdinalIgnoreCase))
            return false;
        chi = s.Dominio.Length > 0 ? s.Dominio + "\\" + s.Nome : s.Nome;
        bool primaVolta;
        lock (Chiave)
        {
            primaVolta = !_diversoDetto;
            _diversoDetto = true;
            _ricordatoEmail = EmailDi(io);
            _ricordatoNome = NomeSenzaDominio(io);
        }
        if (primaVolta) DiversoSaputo?.Invoke();
        return true;
    }

    /// <summary>
    /// L'account diverso con cui BraleTra lavora, come lo si è saputo l'ultima volta: la sua email
    /// (vuota se non è un account Microsoft) e il suo nome.
    /// </summary>
    public static bool DiversoRicordato(out string email, out string nome)
    {
        lock (Chiave)
        {
            email = _ricordatoEmail;
            nome = _ricordatoNome;
            return _diversoDetto;
        }
    }

    /// <summary>La frase della fascia che avvisa dell'altro account.</summary>
    public static string FraseAltroAccount(string email, string nome, string cosa)
    {
        string chi = string.IsNullOrWhiteSpace(email) ? nome : nome + " (" + email + ")";
        return Loc.T("BraleTra sta lavorando con l'account {0}, non con il tuo: {1} va in quell'account.",
            "BraleTra is running as the account {0}, not yours: {1} goes to that account.", chi, cosa);
    }

    /// <summary>Il ramo del registro dell'utente della sessione (HKEY_CURRENT_USER se è lo stesso).</summary>
    public static RegistryKey RamoUtente()
    {
        if (Diverso(out _, out _))
        {
            try
            {
                var ramo = Registry.Users.OpenSubKey(Sessione().Sid);
                if (ramo != null) return ramo;
            }
            catch { }
        }
        return Registry.CurrentUser;
    }

    /// <summary>
    /// Le variabili d'ambiente dell'utente della sessione, quando è un altro account; null quando è
    /// lo stesso del processo, che ha già le sue.
    /// </summary>
    public static IReadOnlyDictionary<string, string?>? VariabiliDellaSessione()
    {
        if (!Diverso(out _, out _)) return null;
        var sid = Sessione().Sid;
        var v = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry e in Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Machine))
            v[(string)e.Key] = e.Value as string;
        using (var profilo = Registry.LocalMachine.OpenSubKey(ProfileList + sid))
        {
            var cartella = Environment.ExpandEnvironmentVariables(profilo?.GetValue("ProfileImagePath") as string ?? "");
            if (cartella.Length > 0)
            {
                v["USERPROFILE"] = cartella;
                v["HOMEDRIVE"] = cartella.Length >= 2 ? cartella[..2] : "";
                v["HOMEPATH"] = cartella.Length > 2 ? cartella[2..] : "";
                v["APPDATA"] = System.IO.Path.Combine(cartella, "AppData", "Roaming");
                v["LOCALAPPDATA"] = System.IO.Path.Combine(cartella, "AppData", "Local");
            }
        }
        v["USERNAME"] = Sessione().Nome;
        v["USERDOMAIN"] = Sessione().Dominio;
        // The user's own variables, then the volatile ones Windows writes at logon.
        foreach (var ramo in new[] { "Environment", "Volatile Environment" })
        {
            using var k = Registry.Users.OpenSubKey(sid + "\\" + ramo);
            if (k == null) continue;
            foreach (var nome in k.GetValueNames())
                v[nome] = k.GetValue(nome, "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        }
        foreach (var nome in new List<string>(v.Keys))
            v[nome] = EspandiCon(v[nome] ?? "", v);
        return v;
    }

    /// <summary>Il valore di una variabile d'ambiente dell'utente della sessione; vuoto se non c'è.</summary>
    public static string Variabile(string nome)
    {
        var v = VariabiliDellaSessione();
        if (v == null) return Environment.GetEnvironmentVariable(nome) ?? "";
        return v.TryGetValue(nome, out var valore) ? valore ?? "" : "";
    }

    /// <summary>Espande le variabili %X% con quelle dell'utente della sessione.</summary>
    public static string Espandi(string testo) => EspandiCon(testo, VariabiliDellaSessione());

    /// <summary>
    /// Espande le variabili %X% con quelle date; senza, con quelle del processo. Una variabile
    /// sconosciuta resta com'è.
    /// </summary>
    public static string EspandiCon(string testo, IReadOnlyDictionary<string, string?>? variabili)
    {
        if (string.IsNullOrEmpty(testo)) return testo ?? "";
        if (variabili == null) return Environment.ExpandEnvironmentVariables(testo);
        return Regex.Replace(testo, "%([^%]+)%", m =>
            variabili.TryGetValue(m.Groups[1].Value, out var v) && v != null ? v : m.Value);
    }

    /// <summary>
    /// Una cartella dell'utente della sessione dal suo nome in «User Shell Folders» (per esempio
    /// «Local AppData»); per lo stesso utente, o se non si legge, quella del processo.
    /// </summary>
    public static string Cartella(string nomeNelRegistro, Environment.SpecialFolder riserva)
    {
        var variabili = VariabiliDellaSessione();
        if (variabili != null)
        {
            try
            {
                using var k = Registry.Users.OpenSubKey(Sessione().Sid +
                    @"\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders");
                var valore = k?.GetValue(nomeNelRegistro, "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                if (!string.IsNullOrWhiteSpace(valore)) return EspandiCon(valore, variabili);
            }
            catch { }
        }
        return Environment.GetFolderPath(riserva);
    }

    /// <summary>La cartella del profilo dell'utente della sessione.</summary>
    public static string CartellaProfilo()
    {
        var profilo = Variabile("USERPROFILE");
        return profilo.Length > 0 ? profilo : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    /// <summary>L'email d'un account Microsoft («MicrosoftAccount\nome@posta»), altrimenti vuota.</summary>
    internal static string EmailDi(string account)
    {
        var nome = NomeSenzaDominio(account);
        return nome.Contains('@') ? nome : "";
    }

    internal static string NomeSenzaDominio(string account)
    {
        int i = (account ?? "").LastIndexOf('\\');
        return i >= 0 ? account![(i + 1)..] : account ?? "";
    }

    /// <summary>L'account della sessione di questo processo, letto una volta.</summary>
    private static (string Sid, string Nome, string Dominio) Sessione()
    {
        string errore = "";
        (string, string, string) letta = ("", "", "");
        lock (Chiave)
        {
            if (_sessione is { } s) return s;
            try
            {
                int id = Process.GetCurrentProcess().SessionId;
                string nome = Info(id, WtsUserName), dominio = Info(id, WtsDomainName);
                if (nome.Length > 0)
                    letta = (new NTAccount(dominio, nome).Translate(typeof(SecurityIdentifier)).Value, nome, dominio);
            }
            catch (Exception e) { errore = e.Message; }
            _sessione = letta;
        }
        // Logged outside the lock and after the answer is kept: the log may ask for folders that
        // come from here.
        if (errore.Length > 0) Services.Log.Warn("sessione", "utente della sessione non letto: " + errore);
        return letta;
    }

    private static string Info(int sessione, int classe)
    {
        if (!WTSQuerySessionInformation(0, sessione, classe, out var dati, out _) || dati == 0) return "";
        try { return Marshal.PtrToStringUni(dati) ?? ""; }
        finally { WTSFreeMemory(dati); }
    }
}
