using System.Collections.Concurrent;
using System.Management;
using System.ServiceProcess;
using System.Text.Json;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// I segnali letti per dire se il PC è gestito da un'azienda.
/// </summary>
public sealed class FattiGestione
{
    public bool? InDominio { get; set; }
    public bool? UnitoAEntra { get; set; }
    public bool? IscrittoAGestione { get; set; }

    /// <summary>Il server degli aggiornamenti impostato dai criteri. Vuoto se non c'è.</summary>
    public string ServerAggiornamenti { get; set; } = "";

    /// <summary>Se <see cref="ServerAggiornamenti"/> è davvero letto: senza non si può dire che manchi.</summary>
    public bool ServerLetto { get; set; }
}

/// <summary>
/// Rileva se il PC è gestito da un'azienda: dominio, Entra (Azure AD), iscrizione a un gestore di
/// dispositivi o un server degli aggiornamenti aziendale.
/// </summary>
public static class PcGestito
{
    private static readonly object _serratura = new();
    private static bool? _ricordato;
    private static DateTime _lettoAlle = DateTime.MinValue;

    /// <summary>
    /// Gestito se almeno un segnale lo dice; non gestito solo se tutti i segnali sono stati letti.
    /// <see langword="null"/>: una parte non si è potuta leggere.
    /// </summary>
    public static bool? Valuta(FattiGestione f)
    {
        if (f is null) return null;
        // A single yes is enough, so it is checked before completeness; a missing signal can never
        // override a positive one.
        if (f.InDominio == true || f.UnitoAEntra == true || f.IscrittoAGestione == true
            || ServerAziendaleVero(f.ServerAggiornamenti)) return true;
        // Solo se tutto è stato letto si può dire che il PC non lo è: una parte mancante
        // potrebbe essere proprio quella che dice di sì.
        if (f.InDominio is not null && f.UnitoAEntra is not null
            && f.IscrittoAGestione is not null && f.ServerLetto) return false;
        return null;
    }

    /// <summary>
    /// Un server degli aggiornamenti che punta a un'altra macchina, non a questa stessa.
    /// </summary>
    public static bool ServerAziendaleVero(string? server)
    {
        string s = (server ?? "").Trim();
        if (s.Length == 0) return false;
        string host = s;
        int scheme = host.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) host = host[(scheme + 3)..];
        host = host.Split('/')[0];
        // For a bracketed IPv6 host, "[::1]:8530" becomes "::1", which is then rejected as this
        // machine; an unclosed bracket gives an empty host.
        if (host.StartsWith('['))
            host = host.Substring(1, Math.Max(0, host.IndexOf(']') - 1));
        else if (host.Contains(':')) host = host[..host.IndexOf(':')];
        host = host.Trim().ToLowerInvariant();
        return host.Length > 0
            && host != "localhost" && host != "0.0.0.0" && host != "::1"
            && !host.StartsWith("127.", StringComparison.Ordinal);
    }

    /// <summary>
    /// Un'iscrizione è vera solo se ha un fornitore e questo non è Local, Deploy o Cloud Authority.
    /// </summary>
    public static bool IscrizioneVera(string? providerId)
    {
        string p = (providerId ?? "").Trim();
        if (p.Length == 0) return false;
        // The comparison ignores case and surrounding spaces, so "local authority " is still not a
        // real enrollment.
        return !p.Equals("Local Authority", StringComparison.OrdinalIgnoreCase)
            && !p.Equals("Deploy Authority", StringComparison.OrdinalIgnoreCase)
            && !p.Equals("Cloud Authority", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Legge i segnali: dominio, Entra, iscrizione e server degli aggiornamenti.</summary>
    public static FattiGestione Leggi()
    {
        FattiGestione f = new();
        try
        {
            using ManagementObjectSearcher s = new("SELECT PartOfDomain FROM Win32_ComputerSystem");
            // Only the first instance is read; a PartOfDomain that is not a bool leaves InDominio
            // null, and so unknown.
            foreach (ManagementObject o in s.Get())
            {
                using (o)
                    f.InDominio = o["PartOfDomain"] is bool b ? b : null;
                break;
            }
        }
        catch (Exception ex) { Log.Warn("pc-gestito", "dominio: " + ex.Message); }
        try
        {
            using RegistryKey? k = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo");
            // A missing key means "not joined", which is a reading that worked, not an unknown.
            f.UnitoAEntra = k is not null && k.SubKeyCount > 0;
        }
        catch (Exception ex) { Log.Warn("pc-gestito", "entra: " + ex.Message); }
        try
        {
            bool trovato = false;
            using RegistryKey? enr = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Enrollments");
            if (enr is not null)
                foreach (string sub in enr.GetSubKeyNames())
                {
                    // Contano solo le sottochiavi che hanno il nome di un GUID.
                    if (!Guid.TryParse(sub, out _)) continue;
                    using RegistryKey? k = enr.OpenSubKey(sub);
                    if (IscrizioneVera(k?.GetValue("ProviderID") as string))
                    {
                        trovato = true;
                        break;
                    }
                }
            // Set only if the whole scan finished; an exception leaves it null so Valuta cannot
            // answer "not managed".
            f.IscrittoAGestione = trovato;
        }
        catch (Exception ex) { Log.Warn("pc-gestito", "iscrizione: " + ex.Message); }
        try
        {
            using RegistryKey? wu = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate");
            f.ServerAggiornamenti = wu?.GetValue("WUServer") as string ?? "";
            // A missing key or value still counts as read with an empty server; only an exception
            // leaves ServerLetto false.
            f.ServerLetto = true;
        }
        catch (Exception ex) { Log.Warn("pc-gestito", "server degli aggiornamenti: " + ex.Message); }
        return f;
    }

    /// <summary>
    /// Il dato letto adesso. <see langword="null"/>: non si è potuto dire.
    /// </summary>
    public static bool? Adesso()
    {
        try { return Valuta(Leggi()); }
        catch (Exception ex) { Log.Warn("pc-gestito", ex.Message); return null; }
    }

    /// <summary>
    /// Il dato letto da meno di dieci minuti; se è più vecchio si rilegge.
    /// </summary>
    public static bool? Ricordato()
    {
        lock (_serratura)
        {
            // The lock is released while reading, so two callers with an expired cache may both
            // read; the later write wins. A null result is cached for ten minutes as well.
            if (DateTime.UtcNow - _lettoAlle < TimeSpan.FromMinutes(10)) return _ricordato;
        }
        // At start _lettoAlle is MinValue, so the first call always reads.
        bool? letto = Adesso();
        lock (_serratura) { _ricordato = letto; _lettoAlle = DateTime.UtcNow; }
        return letto;
    }
}

/// <summary>
/// Scrive nel log la stessa anomalia solo le prime volte, perché un errore che si ripete non riempia il disco.
/// </summary>
public static class PerchePocheVolte
{
    public const int QuanteVolte = 3;
    private static readonly ConcurrentDictionary<string, int> _quante = new(StringComparer.Ordinal);

    /// <summary>Segna l'anomalia; nel log finiscono solo le prime <see cref="QuanteVolte"/>.</summary>
    public static void Segna(string area, string motivo, Exception? ex)
    {
        try
        {
            string c = area + "/" + motivo;
            // The count keeps growing after the limit, but only the first three calls write; the
            // third one adds the note that it stops here.
            int n = _quante.AddOrUpdate(c, 1, (_, n) => n + 1);
            // Oltre la soglia non si scrive più.
            if (n > QuanteVolte) return;
            string quanto = n == QuanteVolte ? "  (da qui in poi non lo ripeto)" : "";
            Log.Warn(area ?? "",
                $"{motivo}: {(ex is not null ? ex.GetType().Name + " - " + ex.Message : "senza dettaglio")}{quanto}");
        }
        catch { /* il log non abbatte mai il chiamante */ }
    }

    /// <summary>
    /// Clearing the counts lets every anomaly be written three times again.
    /// </summary>
    internal static void Dimentica() => _quante.Clear();
}
