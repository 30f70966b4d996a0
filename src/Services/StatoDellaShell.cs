namespace BraleTra.Services;

/// <summary>
/// Una spia dell'interfaccia: nome, cifra con unita', nota,
/// livello e la parola che lo dice. Con InLettura la lettura
/// e' ancora in corso e si mostra solo la parola.
/// </summary>
public sealed record SpiaDelloStato(string Chiave, string Nome, string Cifra, string Unita, string Nota, string Livello, string Parola, string Icona, bool InLettura)
{
    public string Valore => Cifra + Unita;
    /// <summary>
    /// While reading, the value and note are left out so screen readers do not announce a stale or
    /// empty figure.
    /// </summary>
    public string NomeLettore => InLettura
        ? Nome + ": " + Parola
        : Nome + ": " + Valore + (Nota.Length > 0 ? " " + Nota : "") + ", " + Parola;
}

/// <summary>
/// Tutto quello che serve alle spie, raccolto in un colpo solo.
/// </summary>
public sealed class IngressiDelleSpie
{
    /// <summary>
    /// Set to null! so it must always be supplied by the initializer; reading it otherwise gives
    /// null.
    /// </summary>
    public QuadroAccensione Accensione { get; init; } = null!;
    public bool AggiornamentiAPosto { get; init; }
    public string Pulizia { get; init; } = "";
    /// <summary>
    /// Conto degli aggiornamenti in attesa; negativo se non ancora letto.
    /// </summary>
    public int Aggiornamenti { get; init; } = -1;
    public bool BackupLetto { get; init; }
    public StatoDelBackup? Backup { get; init; }
    public string BackupTesto { get; init; } = "";
    public string BackupNota { get; init; } = "";
    /// <summary>
    /// Il punteggio; negativo se non ancora letto.
    /// </summary>
    public int Punti { get; init; } = -1;
    /// <summary>
    /// Il conto degli errori; negativo se non ancora letto.
    /// </summary>
    public int Errori { get; init; } = -1;
    /// <summary>
    /// Defaults to true, so inputs built without this value show errors as needing a check.
    /// </summary>
    public bool ErroriDaControllare { get; init; } = true;
    /// <summary>
    /// Il verdetto sul ripristino, se c'e'.
    /// </summary>
    public VerdettoRipristino? Ripristino { get; init; } = null;
    public string LivelloErrori { get; init; } = "sconosciuto";
    /// <summary>
    /// Taken when the object is created, so all lights built from one instance share the same
    /// moment.
    /// </summary>
    public DateTime Adesso { get; init; } = DateTime.Now;
    /// <summary>
    /// Vera finche' la fase di lettura del disco non e' chiusa.
    /// </summary>
    public bool FaseDiLettura { get; init; } = true;
    /// <summary>
    /// Le letture del disco in corso (vuoto se non ce ne sono).
    /// </summary>
    public IReadOnlyCollection<string> LettureInCorso { get; init; } = Array.Empty<string>();
}
