/*
 * Reads the state of the current user's profile for a diagnostic. A SID is chosen from the session
 * user, falling back to the process's own identity, and it keys both the ProfileList registry
 * lookup and the entry read by ProfileListVero. Recent User Profiles Service errors come from the
 * Application event log. Desktop and Documents item counts come from the file system. Unknown
 * values are mostly reported as -1 or null.
 */
using System.IO;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

public sealed class MondoProfiloVero : IMondoProfilo
{
    private const string ChiaveProfili =
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

    /// <summary>
    /// A blank or whitespace session SID falls back to ours: ("", x) returns x, while ("a", x)
    /// returns "a".
    /// </summary>
    public static string SidDaControllare(string sidDellaSessione, string sidNostro) =>
        string.IsNullOrWhiteSpace(sidDellaSessione) ? sidNostro : sidDellaSessione;

    private static string Sid()
    {
        string propri = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? "";
        return SidDaControllare(UtenteDellaSessione.SidDellaSessione(), propri);
    }

    public (string Utente, string Cartella) ProfiloCorrente() =>
        (UtenteDellaSessione.NomeBreve(), UtenteDellaSessione.CartellaProfilo());

    public (bool Presente, int Stato) VoceDelRegistro()
    {
        string sid = Sid();
        // An empty SID means neither source produced one, so nothing can be looked up.
        if (sid.Length == 0) return (false, -1);

        using var elenco = Registry.LocalMachine.OpenSubKey(ChiaveProfili);
        if (elenco == null) return (false, -1);

        // Presente reports a "<sid>.bak" sibling key, matched case-insensitively, not the main
        // entry itself.
        bool bakPresente = elenco.GetSubKeyNames()
            .Any(n => n.Equals(sid + ".bak", StringComparison.OrdinalIgnoreCase));

        int stato = -1;
        // State stays -1 when the entry is missing or its value is not a DWORD.
        using (var voce = elenco.OpenSubKey(sid))
            if (voce?.GetValue("State") is int s) stato = s;

        return (bakPresente, stato);
    }

    public (int Conta, DateTime? Ultimo) Errori(int giorni)
    {
        var (conta, ultimo, _) = ErroriConLeDate(giorni);
        return (conta, ultimo);
    }

    public (int Conta, DateTime? Ultimo, List<DateTime> Date) ErroriConLeDate(int giorni)
    {
        int n = 0;
        DateTime? ultimo = null;
        var date = new List<DateTime>();

        // Restricts events to those created within the given number of days, converted to
        // milliseconds.
        string tempo = $"TimeCreated[timediff(@SystemTime) <= {EventiPerIDottori.Ms(giorni)}]";

        string xml =
            "*[System[Provider[@Name='Microsoft-Windows-User Profiles Service'] and " +
            "(EventID=1500 or EventID=1508 or EventID=1509 or EventID=1511 or EventID=1515) and " +
            $"{tempo}]]";

        try
        {
            EventiPerIDottori.Leggi("Application", xml, 100, e =>
            {
                // Every event counts, but only timestamped ones feed the date list and the latest
                // time.
                n++;
                if (e.TimeCreated.HasValue) date.Add(e.TimeCreated.Value);
                if (e.TimeCreated is { } t && (ultimo == null || t > ultimo)) ultimo = t;
            });
        }
        catch (Exception ex)
        {
            // A failed read is only logged; the counts gathered so far are still returned.
            Log.Warn("dottore-profilo", "eventi: " + ex.Message);
        }

        return (n, ultimo, date);
    }

    public double CartellaGb(string cartella) => -1;

    public bool EsportaProfileList(string file)
    {
        var esito = ProcessRunner.Run("reg.exe",
            ["export", @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList", file, "/y"],
            30_000);
        // Success needs both a good reg.exe run and the exported file actually existing.
        return esito.Ok && System.IO.File.Exists(file);
    }

    public StatoProfileList? LeggiVoci()
    {
        string sid = Sid();
        return sid.Length == 0 ? null : new ProfileListVero().Leggi(sid);
    }

    public (int Desktop, int Documents) ContaElementi(string cartella) =>
        (Conta(Path.Combine(cartella, "Desktop")),
         Conta(Path.Combine(cartella, "Documents")));

    internal static int Conta(string d)
    {
        try
        {
            // Hidden and system entries are skipped; a missing folder or an access error gives -1,
            // so 0 means truly empty.
            return Directory.Exists(d)
                ? new DirectoryInfo(d).EnumerateFileSystemInfos()
                      .Count(n => (n.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                : -1;
        }
        catch { return -1; }
    }
}
