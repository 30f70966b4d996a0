using System;
using System.Security.Principal;
using System.Text;
using System.Xml.Linq;

namespace BraleTra.Services;

/// <summary>
/// Helpers that keep each user's scheduled tasks apart, so two copies of the tool under different
/// accounts never take over or delete each other's task.
/// </summary>
public static class AttivitaDellUtente
{
    /// <summary>
    /// Swappable so tests can stand in for schtasks.exe; the int is the timeout in milliseconds.
    /// </summary>
    public static Func<string[], int, ProcessResult> Schtasks { get; set; } = (args, ms) =>
        ProcessRunner.Run("schtasks.exe", args, ms);

    /// <summary>
    /// Swappable identity source; Io reads the real Windows account.
    /// </summary>
    public static Func<(string Sid, string NomeCompleto, string Utente)> ChiSono { get; set; } = Io;

    private static (string Sid, string NomeCompleto, string Utente) Io()
    {
        var sid = "";
        // A missing SID is left empty, and every caller then falls back to the domain\name form.
        try { sid = WindowsIdentity.GetCurrent()?.User?.Value ?? ""; } catch { }
        string nome;
        // If the domain cannot be read, only the bare user name is kept.
        try { nome = Environment.UserDomainName + "\\" + Environment.UserName; }
        catch { nome = Environment.UserName ?? ""; }
        return (sid, nome, Environment.UserName ?? "");
    }

    /// <summary>Chi e' l'utente di adesso: il SID se c'e', altrimenti dominio\nome.</summary>
    public static string UtenteCorrente()
    {
        var io = ChiSono();
        return !string.IsNullOrWhiteSpace(io.Sid) ? io.Sid : io.NomeCompleto;
    }

    /// <summary>Il nome dell'attivita' riservato a un utente: i caratteri che schtasks non
    /// accetta diventano trattini, e un nome vuoto diventa "utente".</summary>
    public static string NomePerUtente(string baseNome, string nomeUtente)
    {
        var s = new StringBuilder();
        // Characters schtasks rejects in a task name, plus control characters, become '-', e.g.
        // "a:b" gives "Base (a-b)".
        foreach (var c in (nomeUtente ?? "").Trim())
            s.Append("\\/:*?\"<>|[]".IndexOf(c) >= 0 || char.IsControl(c) ? '-' : c);
        var pulito = s.Length == 0 ? "utente" : s.ToString();
        return baseNome + " (" + pulito + ")";
    }

    /// <summary>
    /// Chi risulta proprietario? Conta lo UserId del Principal del compito: vale se coincide
    /// col SID, con dominio\nome oppure, se non ha dominio, col solo nome dell'utente.</summary>
    public static bool EDellUtente(string xml, string sid, string dominioNome)
    {
        if (string.IsNullOrWhiteSpace(xml)) return false;
        try
        {
            // NUL characters are stripped before parsing because schtasks output can hold them and
            // XDocument.Parse would fail on them.
            var telaio = XDocument.Parse(xml.Replace("\0", "").Trim());
            string persona = null;
            // Only a UserId directly under Principal counts; UserId elements elsewhere, such as
            // inside triggers, are ignored. The first match wins.
            foreach (var sottoelemento in telaio.Descendants())
                if (string.Equals(sottoelemento.Name.LocalName, "UserId", StringComparison.Ordinal) &&
                    string.Equals(sottoelemento.Parent?.Name.LocalName, "Principal", StringComparison.Ordinal))
                { persona = sottoelemento.Value.Trim(); break; }

            // A task with no owner is never treated as ours.
            if (string.IsNullOrEmpty(persona)) return false;
            // A SID match is tried first and is case-insensitive.
            if (!string.IsNullOrEmpty(sid) && string.Equals(persona, sid, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.IsNullOrEmpty(dominioNome)) return false;
            if (string.Equals(persona, dominioNome, StringComparison.OrdinalIgnoreCase)) return true;

            // Se il compito dice il nome senza dominio, basta che sia quello dell'utente.
            var nudo = dominioNome.Substring(dominioNome.LastIndexOf('\\') + 1);
            // A bare name matches only when the task's own UserId has no domain, e.g. "mario"
            // against "PC\mario" matches, but "ALTRO\mario" never does.
            return persona.IndexOf('\\') < 0 && string.Equals(persona, nudo, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; /* XML illeggibile: non inventiamo proprietari. */ }
    }

    /// <summary>
    /// Non basta chiamarsi uguali, bisogna averlo creato questo: una copia portable risponde
    /// allo stesso nome; se esiste solo quello altrui, si usa il nome personale.</summary>
    public static bool UsaIlNomePersonale(bool baseEsiste, bool baseMia, bool personaleEsiste) =>
        personaleEsiste || (baseEsiste && !baseMia);

    /// <summary>
    /// True only when schtasks answers successfully; a timeout, an error or a null result all read
    /// as "no such task".
    /// </summary>
    public static bool Esiste(string nome, out string xml, Func<string[], int, ProcessResult> run = null)
    {
        xml = "";
        try
        {
            var esito = (run ?? Schtasks)(new[] { "/Query", "/TN", nome, "/XML" }, 6000);
            if (esito == null || !esito.Ok) return false;
            xml = (esito.StdOut ?? "").Replace("\0", "");
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Picks the task name this user should use: the shared base name if it is free or already
    /// ours, otherwise the per-user name. xml is filled only for a task that belongs to this user.
    /// </summary>
    public static string NomeMio(string baseNome, out bool esiste, out string xml,
        Func<string[], int, ProcessResult> run = null)
    {
        var io = ChiSono();

        var baseEsiste = Esiste(baseNome, out var xmlBase, run);
        // Ownership is checked only when the base task exists, so no empty XML is parsed.
        var baseMia = baseEsiste && EDellUtente(xmlBase, io.Sid, io.NomeCompleto);
        var miNome = NomePerUtente(baseNome, io.Utente);
        var mioEsiste = Esiste(miNome, out var xmlMio, run);

        // An existing per-user task always wins, even if the base name has since become free, so
        // one user never ends up with two tasks.
        if (UsaIlNomePersonale(baseEsiste, baseMia, mioEsiste))
        {
            esiste = mioEsiste;
            xml = xmlMio;
            return miNome;
        }
        esiste = baseEsiste;
        // A base task owned by someone else hands back no XML.
        xml = baseMia ? xmlBase : "";
        return baseNome;
    }

    public static string Nome(string baseNome, Func<string[], int, ProcessResult> run = null)
        => NomeMio(baseNome, out _, out _, run);
    public static bool EsisteLaMia(string baseNome, Func<string[], int, ProcessResult> run = null)
    {
        NomeMio(baseNome, out var esiste, out _, run);
        return esiste;
    }

    /// <summary>
    /// Deletes the base task only when this user owns it; the per-user task is removed without an
    /// owner check because its name already carries this user.
    /// </summary>
    public static void TogliLaMia(string baseNome, Func<string[], int, ProcessResult> run = null)
    {
        var io = ChiSono();
        try
        {
            var del = run ?? Schtasks;
            if (Esiste(baseNome, out var xml, del) && EDellUtente(xml, io.Sid, io.NomeCompleto))
                del(new[] { "/Delete", "/TN", baseNome, "/F" }, 8000);
            var miNome = NomePerUtente(baseNome, io.Utente);
            if (Esiste(miNome, out _, del)) del(new[] { "/Delete", "/TN", miNome, "/F" }, 8000);
        }
        catch (Exception e) { Log.Info("attivita", "non tolta (" + baseNome + "): " + e.Message); }
    }
}
