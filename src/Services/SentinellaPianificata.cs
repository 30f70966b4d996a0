/*
 * Manages the Windows scheduled task that launches the executable with Sentinella.Argomento every
 * six hours. Imposta either removes the task or builds its XML with XmlAttivita. It then writes
 * that XML as UTF-16 with a byte order mark to a temporary file in a protected folder, registers
 * it through schtasks /Create /XML /F, and deletes the file whatever the outcome. XmlInstallato
 * and VaRifatta let a caller read the installed definition and check whether its execution limit
 * differs from LimiteDelGiro. Schtasks and PercorsoExe are settable delegates, so the process
 * launch and the executable lookup can be replaced.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Xml;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// L'attività pianificata «BraleTra - Sentinella»: la crea, la toglie e dice se va rifatta. Gira ogni
/// sei ore per l'utente collegato, con i diritti più alti disponibili e senza password salvata
/// (<c>InteractiveToken</c>).
/// </summary>
public static class SentinellaPianificata
{
    /// <summary>
    /// This is the base name. Imposta asks AttivitaDellUtente.Nome for the name to register, and
    /// that result, not this constant, goes into both the URI and /TN.
    /// </summary>
    public const string NomeAttivita = "BraleTra - Sentinella";
    /// <summary>
    /// An ISO 8601 duration of six hours, written verbatim into Repetition/Interval. The hour count
    /// in Descrizione comes from AvvisiService.Periodo instead, which is a separate value.
    /// </summary>
    public const string Periodo = "PT6H";

    /// <summary>
    /// The (int) cast drops any fraction of an hour, so 6.5 hours would read as 6.
    /// </summary>
    public static string Descrizione => Loc.T(
        "La Sentinella di BraleTra fa un controllo ogni {0} ore, senza aprire nessuna finestra: guarda lo spazio, i dischi, i servizi importanti, l'avvio e la salute, e avvisa solo se c'è qualcosa da dire. Se BraleTra è già aperto non fa niente, perché i controlli li fa l'app. Si spegne dalle Impostazioni di BraleTra, scheda “Cosa fa da solo”.",
        "The BraleTra Sentinel runs a check every {0} hours without opening any window: it looks at disk space, drives, key services, startup, and health, and alerts you only when there's something to report. If BraleTra is already open, it does nothing, because the app runs the checks. You can turn it off in BraleTra Settings, on the “What it does on its own” tab.",
        (int)AvvisiService.Periodo.TotalHours);

    /// <summary>
    /// L'XML che crea l'attività. Lo si scrive in UTF-16, come «schtasks /query /xml» scrive il suo.
    /// </summary>
    public static string XmlAttivita(string exe, string utente, DateTime inizioLocale)
        => XmlAttivita(exe, utente, inizioLocale, NomeAttivita);

    /// <summary>
    /// L'XML di un'attività con il nome dato.
    /// </summary>
    public static string XmlAttivita(string exe, string utente, DateTime inizioLocale, string nome)
    {
        string u = Esc(utente);
        var sb = new StringBuilder();
        // The declared encoding has to match the bytes on disk; Imposta writes the file with
        // UnicodeEncoding little-endian plus a BOM to agree with this line.
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n");
        sb.Append("<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n");
        sb.Append("  <RegistrationInfo>\r\n");
        sb.Append("    <Author>Paolo Verdi</Author>\r\n");
        sb.Append("    <Description>").Append(Esc(Descrizione)).Append("</Description>\r\n");
        // The leading backslash places the task in the scheduler's root folder, and the name is
        // escaped like every other inserted value.
        sb.Append("    <URI>\\").Append(Esc(nome)).Append("</URI>\r\n");
        sb.Append("  </RegistrationInfo>\r\n");
        sb.Append("  <Triggers>\r\n");
        sb.Append("    <TimeTrigger>\r\n");
        sb.Append("      <Repetition>\r\n");
        // No Duration element is written, so nothing bounds the repetition.
        sb.Append("        <Interval>").Append(Periodo).Append("</Interval>\r\n");
        sb.Append("        <StopAtDurationEnd>false</StopAtDurationEnd>\r\n");
        sb.Append("      </Repetition>\r\n");
        // Written without a time zone offset, so the scheduler reads it as local time. Imposta
        // passes now plus five minutes, so a call at 14:00:00 gives a time of 14:05:00.
        sb.Append("      <StartBoundary>").Append(inizioLocale.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)).Append("</StartBoundary>\r\n");
        sb.Append("      <Enabled>true</Enabled>\r\n");
        sb.Append("    </TimeTrigger>\r\n");
        sb.Append("  </Triggers>\r\n");
        sb.Append("  <Principals>\r\n");
        sb.Append("    <Principal id=\"Author\">\r\n");
        sb.Append("      <UserId>").Append(u).Append("</UserId>\r\n");
        // Runs with the logged-on user's token, so no password is stored. HighestAvailable
        // elevates only if that user is able to.
        sb.Append("      <LogonType>InteractiveToken</LogonType>\r\n");
        sb.Append("      <RunLevel>HighestAvailable</RunLevel>\r\n");
        sb.Append("    </Principal>\r\n");
        sb.Append("  </Principals>\r\n");
        sb.Append("  <Settings>\r\n");
        sb.Append("    <AllowStartOnDemand>true</AllowStartOnDemand>\r\n");
        // If a trigger fires while a previous run is still going, no second instance starts.
        sb.Append("    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\r\n");
        sb.Append("    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\r\n");
        sb.Append("    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\r\n");
        sb.Append("    <AllowHardTerminate>true</AllowHardTerminate>\r\n");
        sb.Append("    <StartWhenAvailable>true</StartWhenAvailable>\r\n");
        sb.Append("    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>\r\n");
        sb.Append("    <WakeToRun>false</WakeToRun>\r\n");
        sb.Append("    <Enabled>true</Enabled>\r\n");
        sb.Append("    <Hidden>false</Hidden>\r\n");
        sb.Append("    <IdleSettings>\r\n");
        sb.Append("      <StopOnIdleEnd>false</StopOnIdleEnd>\r\n");
        sb.Append("      <RestartOnIdle>false</RestartOnIdle>\r\n");
        sb.Append("    </IdleSettings>\r\n");
        // LimiteDelGiro of 70 minutes serializes as PT1H10M, which is the value VaRifatta later
        // compares against.
        sb.Append("    <ExecutionTimeLimit>").Append(LimiteXml).Append("</ExecutionTimeLimit>\r\n");
        sb.Append("    <Priority>7</Priority>\r\n");
        sb.Append("    <RunOnlyIfIdle>false</RunOnlyIfIdle>\r\n");
        sb.Append("  </Settings>\r\n");
        sb.Append("  <Actions Context=\"Author\">\r\n");
        sb.Append("    <Exec>\r\n");
        sb.Append("      <Command>").Append(Esc(exe)).Append("</Command>\r\n");
        // Not escaped because the constant holds no XML-special characters.
        sb.Append("      <Arguments>").Append(Sentinella.Argomento).Append("</Arguments>\r\n");
        sb.Append("    </Exec>\r\n");
        sb.Append("  </Actions>\r\n");
        sb.Append("</Task>\r\n");
        return sb.ToString();
    }

    private static string Esc(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Ampersands are replaced first, so the entities added afterwards aren't escaped again;
        // "A&B<" becomes "A&amp;B&lt;". Null or empty input yields "".
        return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
    }

    internal static readonly TimeSpan LimiteDelGiro = Sentinella.AttesaDelSilenzio + Sentinella.AttesaClicNotifica + TimeSpan.FromMinutes(5);

    private static string LimiteXml => XmlConvert.ToString(LimiteDelGiro);

    public static bool VaRifatta(string? xmlInstallato)
    {
        if (string.IsNullOrWhiteSpace(xmlInstallato)) return false;
        try
        {
            var doc = new XmlDocument();
            doc.LoadXml(xmlInstallato);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("t", "http://schemas.microsoft.com/windows/2004/02/mit/task");
            string? attuale = doc.SelectSingleNode("/t:Task/t:Settings/t:ExecutionTimeLimit", ns)?.InnerText;
            if (attuale == null) return false;
            // The comparison uses TimeSpan values rather than strings, so an installed PT70M
            // counts as equal to PT1H10M and does not trigger a rewrite.
            TimeSpan trovato = XmlConvert.ToTimeSpan(attuale);
            return trovato != LimiteDelGiro;
        }
        catch
        {
            // A missing element or an unparsable definition always answers false, so an unreadable
            // task is never rewritten on this basis.
            return false;
        }
    }

    /// <summary>
    /// La definizione su Windows, così com'è. Vuoto se non c'è o è illeggibile.
    /// </summary>
    public static string XmlInstallato()
    {
        try
        {
            AttivitaDellUtente.NomeMio(NomeAttivita, out bool domina, out string xml, Schtasks);
            // Returns the XML only when the out flag comes back true; otherwise it returns "", the
            // same as when the call throws.
            return domina ? xml : "";
        }
        catch
        {
            return "";
        }
    }

    public static bool Esiste()
    {
        try
        {
            return AttivitaDellUtente.EsisteLaMia(NomeAttivita, Schtasks);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Crea l'attività, o la toglie. Se c'è già la riscrive (/F).
    /// </summary>
    public static bool Imposta(bool accesa)
    {
        try
        {
            if (!accesa)
            {
                AttivitaDellUtente.TogliLaMia(NomeAttivita, Schtasks);
                // Switching off reports success unless TogliLaMia throws, and a throw ends in the
                // outer catch with false.
                return true;
            }
            string? exe = PercorsoExe();
            if (string.IsNullOrEmpty(exe)) return false;
            // L'XML passa da un file nella cartella protetta, cancellato subito dopo.
            string percorso = CartellaSicura.FileDiAppoggio("braletra-sentinella-", ".xml");
            if (percorso.Length == 0)
            {
                Log.Info("sentinella", "cartella protetta non disponibile: attivita' non creata.");
                return false;
            }
            try
            {
                string nome = AttivitaDellUtente.Nome(NomeAttivita, Schtasks);
                // The start time is five minutes ahead. The encoding matches the UTF-16
                // declaration written by XmlAttivita.
                File.WriteAllText(percorso, XmlAttivita(exe, UtenteCorrente(), DateTime.Now.AddMinutes(5), nome), new UnicodeEncoding(bigEndian: false, byteOrderMark: true));
                // /F replaces an existing task with the same name, and the call gets 8000 ms to
                // finish.
                ProcessResult r = Schtasks(new[] { "/Create", "/TN", nome, "/XML", percorso, "/F" }, 8000);
                if (!r.Ok) Log.Info("sentinella", "attivita' non creata: " + (r.StdErr + " " + r.StdOut).Trim());
                return r.Ok;
            }
            finally
            {
                // Runs whether schtasks succeeds, fails or throws, so the temporary XML never
                // stays behind.
                try
                {
                    if (File.Exists(percorso)) File.Delete(percorso);
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            Log.Info("sentinella", "attivita' non impostata: " + ex.Message);
            return false;
        }
    }

    // L'utente collegato, scritto come DOMINIO\utente.
    private static string UtenteCorrente()
    {
        try
        {
            return WindowsIdentity.GetCurrent().Name;
        }
        catch
        {
            return Environment.UserDomainName + "\\" + Environment.UserName;
        }
    }

    /// <summary>
    /// Il comando che esegue schtasks; sostituibile.
    /// </summary>
    public static Func<string[], int, ProcessResult> Schtasks { get; set; } =
        (args, ms) => ProcessRunner.Run("schtasks.exe", args, ms, false, null);
    /// <summary>Il percorso dell'eseguibile in uso; vuoto se non si trova.</summary>
    public static Func<string> PercorsoExe { get; set; } = () =>
    {
        // Any failure returns "", which Imposta treats as "no executable" and answers false.
        try { return EseguibileCorrente.Reale; }
        catch { return ""; }
    };
}
