using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Stato degli errori di Windows conservato su disco: quali programmi
/// marcati urgenti, quali da non mostrare, quali che Hazel sa già sistemare.
///
/// Su disco per una ragione concreta: il coach gira in un processo a parte
/// (Sonde.dll) e non avrebbe altrimenti avuto dove mettere le proprie
/// preferenze sugli errori.
///
/// La chiave è Sorgente|EventId|NomeCheScatta: NomeCheScatta è il pezzo di
/// file il cui nome si vede negli errori (RuntimeBroker.exe, dwm.exe) ed è
/// quello che dà del programma.</summary>
public sealed class StatoErroriService {
    private StatoErroriService.Stato _stato;

    private readonly string _file;

    public const string SegnoProgramma = "|p=";

    /// <summary>
    /// Default file under the portable data directory; a null or empty path given to the
    /// constructor falls back to it.
    /// </summary>
    private static string FilePath =>
        System.IO.Path.Combine(BraleTra.Helpers.PortablePaths.DataDir, "stato-errori.json");

    public StatoErroriService() : this((string)null)
    {
    }

    private readonly object _lock = new object();

    /// <summary>
    /// Tests or other callers can point the service at another file; an empty string counts the
    /// same as null.
    /// </summary>
    public StatoErroriService(string file) { _file = (!string.IsNullOrEmpty(file)) ? file : StatoErroriService.FilePath; }

    /// <summary>Chiave nella forma che il servizio si aspetta: Sorgente|EventId.
    /// Una funzione unica per chi costruisce la voce e chi cerca una chiave,
    /// così il colore non si spegne mai per una virgola in più o in meno.</summary>
    public static string Chiave(string sorgente, int eventId) { return sorgente + "|" + eventId.ToString(); }

    /// <summary>Chiave di una regola: la stessa della segnalazione nata da lei
    /// (Regole.Chiave accorcia il nome del servizio a 40 caratteri), così troviamo
    /// la voce salvata e capiamo da cosa è nata.</summary>
    public static string Chiave(string sorgente, int eventId, string servizio) {
        if (!string.IsNullOrWhiteSpace(servizio)) {
            return StatoErroriService.Chiave(sorgente, eventId) + "|" + servizio.Trim();
        }
        return StatoErroriService.Chiave(sorgente, eventId);
    }

    /// <summary>Con il programma nel nome la chiave non orfana le voci salvate
    /// senza. Senza programma resta quella di sempre, le voci esistenti non si
    /// perdono. Il programma e' il pezzo di errore che identifica chi sbaglia
    /// (l'exe per 1000/1002, il servizio per la classe servizi). Tutto minuscolo,
    /// stesso modo in ogni punto che legge o scrive una chiave.</summary>
    public static string Chiave(string sorgente, int eventId, string servizio, string programma) {
        // Worked example: ("Application Error", 1000, "", "RuntimeBroker.exe") gives "Application
        // Error|1000|p=runtimebroker.exe", while with no program it stays "Application
        // Error|1000".
        string basso = StatoErroriService.Chiave(sorgente, eventId, servizio);
        string prog = (!string.IsNullOrWhiteSpace(programma)) ? programma.Trim().ToLowerInvariant() : "";
        // A program equal to the service, ignoring case and surrounding spaces, adds nothing, so
        // the key keeps the shorter form and older saved entries still match.
        if (prog.Length == 0 || string.Equals(prog, (servizio ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase)) {
            return basso;
        }
        return basso + StatoErroriService.SegnoProgramma + prog;
    }

    /// <summary>La chiave senza il pezzo del programma, per ripescare le voci
    /// salvate nella forma vecchia.</summary>
    public static string ChiaveSenzaProgramma(string chiave) {
        // Ordinal search for the "|p=" marker. Zero or no match returns an empty string, which
        // callers read as "no older form to try".
        int i = (chiave ?? "").IndexOf(StatoErroriService.SegnoProgramma, System.StringComparison.Ordinal);
        if (i <= 0) return "";
        return chiave.Substring(0, i);
    }

    private static bool Contiene(System.Collections.Generic.List<string> elenco, string chiave) {
        // An exact match comes first; the form without the program is only a fallback, so both old
        // and new entries keep counting.
        if (elenco.Contains(chiave)) return true;
        string vecchia = StatoErroriService.ChiaveSenzaProgramma(chiave);
        if (vecchia.Length == 0) return false;
        return elenco.Contains(vecchia);
    }

    private static void TogliAnche(System.Collections.Generic.List<string> elenco, string chiave) {
        // Removal also drops the older form, otherwise an entry saved before the program was in
        // the key would keep the error flagged.
        elenco.Remove(chiave);
        string v = StatoErroriService.ChiaveSenzaProgramma(chiave);
        if (v.Length > 0) { elenco.Remove(v); }
    }

    /// <summary>
    /// Loads once and caches. Callers already hold _lock, and the lock can be entered again by the
    /// same thread, so nesting it here is allowed.
    /// </summary>
    private StatoErroriService.Stato Corrente() {
        lock (_lock) {
            if (_stato != null) return _stato;
            try {
                _stato = (File.Exists(_file))
                    ? (JsonSerializer.Deserialize<StatoErroriService.Stato>(File.ReadAllText(_file)) ?? new StatoErroriService.Stato())
                    : new StatoErroriService.Stato();
            } catch {
                // File di un'altra versione o corrotto: si riparte da zero, è uno stato d'interfaccia.
                _stato = new StatoErroriService.Stato();
            }
            return _stato;
        }
    }

    private void Salva() {
        try {
            // The write goes through CodaSuDisco. Any exception is swallowed, so a failed save
            // leaves only the in-memory state and the caller is never told.
            CodaSuDisco.ScriviTesto(_file, JsonSerializer.Serialize(Corrente(), StatoErroriService.WriteOptions));
        } catch {
        }
    }

    private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions {
        WriteIndented = true
    };

    public bool EUrgente(string chiave) {
        if (string.IsNullOrEmpty(chiave)) return false;
        lock (_lock) {
            return StatoErroriService.Contiene(Corrente().Urgenti, chiave);
        }
    }

    public bool EIgnorato(string chiave) {
        if (string.IsNullOrEmpty(chiave)) return false;
        lock (_lock) {
            return StatoErroriService.Contiene(Corrente().Ignorati, chiave);
        }
    }

    public void SegnaUrgente(string chiave, bool urgente) {
        if (string.IsNullOrEmpty(chiave)) return;
        lock (_lock) {
            StatoErroriService.Stato stato = Corrente();
            StatoErroriService.TogliAnche(stato.Urgenti, chiave);
            // Marking urgent also takes the key out of Ignorati, so one key is never both urgent
            // and hidden. Unmarking only removes it.
            if (urgente) { stato.Urgenti.Add(chiave); StatoErroriService.TogliAnche(stato.Ignorati, chiave); }
        }
        // Saving happens outside the lock; Salva takes the lock again through Corrente.
        Salva();
    }

    public void Ignora(string chiave) {
        if (string.IsNullOrEmpty(chiave)) return;
        lock (_lock) {
            StatoErroriService.Stato stato = Corrente();
            // Checks for a duplicate before adding, then clears urgency: ignoring wins over an
            // earlier urgent mark.
            if (!stato.Ignorati.Contains(chiave)) stato.Ignorati.Add(chiave);
            StatoErroriService.TogliAnche(stato.Urgenti, chiave);
        }
        Salva();
    }

    public void Ripristina(string chiave) {
        if (string.IsNullOrEmpty(chiave)) return;
        lock (_lock) { StatoErroriService.TogliAnche(Corrente().Ignorati, chiave); }
        Salva();
    }

    public int QuantiIgnorati() { lock (_lock) { return Corrente().Ignorati.Count; } }

    public void SegnaSistemato(string chiave, DateTime ultimoEventoVisto, string esito) {
        if (string.IsNullOrEmpty(chiave)) return;
        lock (_lock) {
            StatoErroriService.Stato stato = Corrente();
            // At most one entry per exact key; marking it again replaces the time, the last event
            // seen and the result.
            stato.Sistemati.RemoveAll(v => v.Chiave == chiave);
            stato.Sistemati.Add(new StatoErroriService.VoceSistemata { Chiave = chiave, Quando = DateTime.Now, UltimoEventoVisto = ultimoEventoVisto, Esito = esito ?? "" });
        }
        Salva();
    }

    /// <summary>Cercata per chiave e, con il programma nel nome, anche per la forma
    /// vecchia: così una sistemazione salvata prima non risorge.</summary>
    public StatoErroriService.VoceSistemata SistematoDi(string chiave) {
        if (string.IsNullOrEmpty(chiave)) return null;
        string vecchia = StatoErroriService.ChiaveSenzaProgramma(chiave);
        lock (_lock) {
            var stato = Corrente();
            // An exact key wins over the older form without the program.
            var trovata = stato.Sistemati.FirstOrDefault(v => v.Chiave == chiave);
            if (trovata != null) return trovata;
            if (vecchia.Length > 0) return stato.Sistemati.FirstOrDefault(v => v.Chiave == vecchia);
            return null;
        }
    }

    /// <summary>Toglie il segno di errore sistemato: l'utente lo ha rimesso in
    /// lista (ha confermato che il problema è risorto) e il pallino stato torna
    /// a contare il prossimo avvio.</summary>
    public void TogliSistemato(string chiave) {
        if (string.IsNullOrEmpty(chiave)) return;
        string vecchia = StatoErroriService.ChiaveSenzaProgramma(chiave);
        // Removes both the exact key and its older form, so a fix saved before the program was in
        // the key does not come back.
        lock (_lock) { Corrente().Sistemati.RemoveAll(v => v.Chiave == chiave || (vecchia.Length > 0 && v.Chiave == vecchia)); }
        Salva();
    }

    public int QuantiSistemati() { lock (_lock) { return Corrente().Sistemati.Count; } }

    /// <summary>Con l'ultimo evento più recente di quello visto quando, il
    /// problema non è sparito: è ricaduto.</summary>
    public static bool ERicaduta(StatoErroriService.VoceSistemata sistemato, DateTime ultimoEventoAdesso) {
        // Strictly later only: an event at exactly the saved time is not a relapse, and a null
        // entry never is.
        return sistemato != null && ultimoEventoAdesso > sistemato.UltimoEventoVisto;
    }

    public sealed class VoceSistemata
    {
        public string Chiave
        {
            get;
            set;
        } = "";

        public DateTime Quando
        {
            get;
            set;
        }

        public DateTime UltimoEventoVisto
        {
            get;
            set;
        }

        public string Esito
        {
            get;
            set;
        } = "";
    }

    private sealed class Stato
	{
		public List<string> Urgenti
		{
			get;
			set;
		} = new List<string>();

		public List<string> Ignorati
		{
			get;
			set;
		} = new List<string>();

		public List<StatoErroriService.VoceSistemata> Sistemati
		{
			get;
			set;
		} = new List<StatoErroriService.VoceSistemata>();
    }
}
