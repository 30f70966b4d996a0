namespace BraleTra.Cervello;

/// <summary>
/// La risposta del Cervello a una richiesta: direzione, prosa scelta, e cosa deve succedere in interfaccia.
/// </summary>
public sealed class Reazione
{
    /// <summary>Quanto il Cervello si fida di aver capito (0–1).</summary>
    public double Fiducia { get; set; }

    /// <summary>Forma della risposta a schermo.</summary>
    public Consegna Consegna { get; set; }

    public bool ApriSubito { get; set; }

    public bool AvviaSubito { get; set; }

    /// <summary>Scelte da mostrare, in ordine, se l'utente deve dire quale intendeva.</summary>
    public string[] Scelte { get; set; } = [];

    /// <summary>
    /// A null or empty Scelte means no clarification is needed.
    /// </summary>
    public bool ChiedeChiarimento => Scelte != null && Scelte.Length > 0;

    /// <summary>
    /// The answer prose; SenzaTrattini.Pulisci rewrites it together with Fatto and the lists.
    /// </summary>
    public string Testo { get; set; } = "";

    /// <summary>Titolo breve per il registro.</summary>
    public string Fatto { get; set; } = "";

    public string Intento { get; set; } = "";

    /// <summary>Righe sotto la risposta (elenchi, esiti).</summary>
    public List<string> Dettagli { get; set; } = [];

    /// <summary>
    /// Icon key with a default, so a reaction that never sets one still has an icon.
    /// </summary>
    public string Icona { get; set; } = "Chat24";

    public bool StoriaCorta { get; set; }

    /// <summary>Non abbiamo capito la richiesta.</summary>
    public bool NonHoCapito { get; set; }

    public Causa? Principale { get; set; }
    public string Schermata { get; set; } = "";
    public string EtichettaSchermata { get; set; } = "";
    public string Skill { get; set; } = "";
    public string EtichettaSkill { get; set; } = "";
    public string FraseSkill { get; set; } = "";

    public bool ApreColNumero { get; set; }

    public bool AttivaBackup { get; set; }

    public bool ERisultato { get; set; }

    /// <summary>
    /// The log entry this reaction would undo, or null when there is nothing to undo.
    /// </summary>
    public VoceRegistro? DaAnnullare { get; set; }

    /// <summary>
    /// Further causes besides Principale; their title, reason, what to do and fact are cleaned of
    /// long dashes.
    /// </summary>
    public List<Causa> Altre { get; set; } = [];

    /// <summary>
    /// Per-step parts of a composed answer, each cleaned like the answer itself.
    /// </summary>
    public List<ParteRisposta> Parti { get; set; } = [];

    public string CodaDelleAltre { get; set; } = "";

    public string NonHoGuardato { get; set; } = "";

    public List<ModoProposto> Modi { get; set; } = [];

    public string GuidaNellaPagina { get; set; } = "";

    public List<string> PianoSkill { get; set; } = [];
    public List<string> PianoFrasi { get; set; } = [];

    public List<string> DomandeRimaste { get; set; } = [];
}

/// <summary>
/// La richiesta così come è uscita dalla schermata in questo passaggio.
/// </summary>
public sealed class RichiestaDallaSchermata
{
    public string Dottore { get; set; } = "";
    public string Cura { get; set; } = "";
    public string Fatti { get; set; } = "";
    public string Pagina { get; set; } = "";

    /// <summary>
    /// Only Dottore and Cura count: a request that has only Fatti or Pagina is still empty.
    /// </summary>
    public bool Vuota => string.IsNullOrWhiteSpace(Dottore) && string.IsNullOrWhiteSpace(Cura);
}
