using System.Diagnostics;
using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// One Windows log event as shown in the error list, with labels derived from its raw fields.
/// </summary>
public class SystemEvent
{
    public DateTime Time { get; set; }
    /// <summary>
    /// The raw level text, which decides both Severity and LivelloDaMostrare.
    /// </summary>
    public string Level { get; set; } = "";

    /// <summary>
    /// «critical» per gli eventi critici, «warning» per tutti gli altri: una chiave interna,
    /// sempre in inglese.
    /// </summary>
    public string Severity => Level.Contains("Critic", StringComparison.OrdinalIgnoreCase)
        ? "critical"
        : "warning";

    /// <summary>Livello tradotto solo in interfaccia; il valore grezzo resta in <see cref="Level"/>.</summary>
    public string LivelloDaMostrare => string.Equals(Level, "Critico", StringComparison.OrdinalIgnoreCase)
        ? Loc.T("Critico", "Critical")
        : Loc.T("Errore", "Error");
    public string Source { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>
    /// Together with Source, decides whether a program name or a service name can be read from the
    /// data.
    /// </summary>
    public int EventId { get; set; }
    public string EventoText => Loc.T("Evento {0}", "Event {0}", EventId);
    public string LogName { get; set; } = "";     // "Application" o "System"

    /// <summary>Quante volte lo stesso evento e' stato segnalato.</summary>
    public int Ripetute { get; set; } = 1;

    /// <summary>
    /// I dati dell'evento, nell'ordine in cui Windows li scrive.
    /// </summary>
    public List<string> Proprieta { get; set; } = new();

    /// <summary>
    /// Quanto pesa questo errore: «attenzione», «verifica»/«verificare» o «info».
    /// </summary>
    public string Assessment { get; set; } = "verifica";
    /// <summary>
    /// Starts as the "to check" label, matching the default Assessment "verifica".
    /// </summary>
    public string AssessmentLabel { get; set; } = ParoleDegliStati.DaControllare;
    public string AssessmentReason { get; set; } = "";

    /// <summary>
    /// An Assessment value not in this list maps to "ok".
    /// </summary>
    public string Livello => Assessment switch
    {
        "attenzione"                  => "da-sistemare",
        "verifica" or "verificare"    => "da-guardare",
        "info"                        => "informazione",
        _                             => "ok"
    };

    /// <summary>
    /// Uses the culture and format chosen for dates in the interface, not the thread culture.
    /// </summary>
    public string TimeReadable => Time.ToString(Loc.FormatoData("dd/MM HH:mm"), Loc.CulturaDelleDate);

    public string NomeLeggibile => NomiDegliErrori.Nome(Source);

    public override string ToString() => $"{NomeLeggibile}, {AssessmentLabel}, {TimeReadable}";

    /// <summary>
    /// Il programma a cui è dovuto l'errore, dai dati dell'evento 1000 («Application Error»)
    /// o 1002 («Application Hang»): il nome del file e, se il file c'e', la sua descrizione.
    /// Calcolato una volta sola.
    /// </summary>
    public string Programma => _programma ??= NomeDelProgramma(Source, EventId, Proprieta, DescrizioneDelFile);
    /// <summary>
    /// Null means not yet computed. An empty result is stored as "", so it is not computed again.
    /// </summary>
    private string? _programma;

    /// <summary>
    /// La frase che accompagna l'errore: il programma che si è chiuso o non rispondeva,
    /// il servizio caduto, o altrimenti la motivazione della valutazione.
    /// </summary>
    public string Spiegazione
    {
        get
        {
            // Program crashes and hangs come first. Only when there is no program name is a
            // service looked for.
            if (Programma.Length != 0)
                return EventId == 1002
                    ? Loc.T("{0} non rispondeva e Windows l'ha chiuso", "{0} stopped responding and Windows closed it", Programma)
                    : Loc.T("{0} si è chiuso da solo", "{0} closed on its own", Programma);

            var servizio = ServizioCaduto(Source, EventId, Proprieta);
            // Falls back to the assessment reason when the event is not a known service failure.
            return servizio?.Length > 0 ? servizio : AssessmentReason;
        }
    }
    /// <summary>Il programma di un <i>errore</i>, dai dati dell'evento — o vuoto.</summary>
    /// <remarks>La lettura della descrizione del file è un <i>parametro</i>, cosi' il calcolo
    /// si prova senza toccare il file system.</remarks>
    internal static string NomeDelProgramma(string sorgente, int evento, IReadOnlyList<string> dati,
                                            Func<string, string>? descrizione)
    {
        // Both the event number and the source name must match. The same number from another
        // source does not count.
        bool erroreApplicazione = evento == 1000
                                  && string.Equals(sorgente, "Application Error", StringComparison.OrdinalIgnoreCase);
        bool processoNonRisponde = evento == 1002
                                  && string.Equals(sorgente, "Application Hang", StringComparison.OrdinalIgnoreCase);
        if (!erroreApplicazione && !processoNonRisponde)
            return "";
        // An event with no data has no name to show.
        if (dati == null || dati.Count == 0)
            return "";

        // Il primo dato è il nome del programma; un dato successivo ne porta il percorso completo.
        string programma = (dati[0] ?? "").Trim();
        if (programma.Length == 0)
            return "";
        // Empty unless a matching path is found and its description is read without error.
        string descrizione2 = "";
        foreach (var dato in dati)
        {
            var percorso = (dato ?? "").Trim();
            // Only absolute paths of at least four characters are treated as a path. Shorter or
            // relative values are skipped.
            if (percorso.Length < 4 || !System.IO.Path.IsPathRooted(percorso))
                continue;
            var file = System.IO.Path.GetFileName(percorso);
            // The path must belong to the named program: its file name must be a prefix of the
            // first value, ignoring case.
            if (!programma.StartsWith(file, StringComparison.OrdinalIgnoreCase))
                continue;
            // The file name from the path replaces the first value, so the name is taken from the
            // path.
            programma = file;
            try
            {
                descrizione2 = ((descrizione != null ? descrizione(percorso) : null) ?? "").Trim();
            }
            catch
            {
                // Any failure from the reader leaves only the name.
                descrizione2 = ""; // senza accesso al file: resta il nome
            }
            // Only the first matching path is used.
            break;
        }

        // A description equal to the name would repeat it, so the name alone is returned.
        if (descrizione2.Length == 0 || string.Equals(descrizione2, programma, StringComparison.OrdinalIgnoreCase))
            return programma;
        // For example, "Editor (editor.exe)".
        return $"{descrizione2} ({programma})";
    }

    /// <summary>
    /// Il servizio che si è chiuso da solo o non è partito, dai dati dell'evento
    /// 7031/7034/7000 del «Service Control Manager» — o vuoto per ogni altro evento.
    /// Il primo dato è il nome del servizio.
    /// </summary>
    internal static string ServizioCaduto(string sorgente, int evento, IReadOnlyList<string> dati)
    {
        // The source is matched ignoring case. With no data, no service name can be shown.
        if (!string.Equals(sorgente, "Service Control Manager", StringComparison.OrdinalIgnoreCase) || dati == null || dati.Count == 0)
            return "";
        var servizio = (dati[0] ?? "").Trim();
        if (servizio.Length == 0)
            return "";

        // Both event numbers describe a service that stopped by itself, so they share one
        // sentence.
        if (evento is 7031 or 7034)
            return Loc.T("Il servizio “{0}” si è chiuso da solo", "The “{0}” service closed on its own", servizio);
        if (evento == 7000)
            return Loc.T("Il servizio “{0}” non è partito", "The “{0}” service didn't start", servizio);
        // Any other Service Control Manager event gives no sentence.
        return "";
    }

    /// <summary>
    /// La descrizione scritta nelle informazioni di versione del file, o vuota se il file
    /// non c'e'.
    /// </summary>
    private static string DescrizioneDelFile(string percorso) =>
        File.Exists(percorso) ? FileVersionInfo.GetVersionInfo(percorso).FileDescription ?? "" : "";
}
