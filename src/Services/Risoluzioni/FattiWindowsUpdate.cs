namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Tutto quello che si sa di Windows Update, raccolto in un solo sguardo.
/// </summary>
public sealed class FattiWindowsUpdate
{
    /// <summary>Il codice d'errore 0x800F0922 di Windows Update.</summary>
    public const string Codice0922 = "0x800F0922";

    // ----------------- Fallimenti e riavvii -----------------

    /// <summary>
    /// Se un aggiornamento è riuscito, e quando.
    /// </summary>
    public bool UltimoRiuscito { get; set; }
    /// <summary>
    /// Only meaningful when UltimoRiuscito is true. Otherwise it keeps the DateTime default, which
    /// is not a real date.
    /// </summary>
    public DateTime UltimoRiuscitoIl { get; set; }

    /// <summary>
    /// Un riavvio di Windows è in attesa: vero, falso o non letto.
    /// </summary>
    public bool? RiavvioInAttesa { get; set; }

    /// <summary>
    /// Il riavvio in attesa viene da Windows Update o dai componenti di servizio.
    /// </summary>
    public bool RiavvioDiWindowsUpdate { get; set; }
    /// <summary>
    /// Both flags can be true at once, and both can stay false even when RiavvioInAttesa is true.
    /// </summary>
    public bool RiavvioDiComponenti { get; set; }

    /// <summary>Da quanti giorni si aspetta il riavvio.</summary>
    public int AspettanoIlRiavvio { get; set; }

    /// <summary>
    /// La causa del CBS, e quando la cache è stata messa da parte l'ultima volta.
    /// </summary>
    public CausaDaiComponenti CausaCbs { get; set; }
    /// <summary>
    /// Null means the cache has never been set aside, or the date is not known.
    /// </summary>
    public DateTime? UltimaCacheMessaDaParte { get; set; }

    /// <summary>Fino a quando Windows Update è in pausa.</summary>
    public DateTime? PausaFinoAl { get; set; }

    /// <summary>Gli aggiornamenti si cercano solo su un server interno.</summary>
    public bool SoloServerInterno { get; set; }

    /// <summary>Il computer è in un dominio.</summary>
    public bool? InDominio { get; set; }

    /// <summary>Se i criteri di ricerca degli aggiornamenti sono stati letti.</summary>
    public bool? CriteriLetti { get; set; }

    /// <summary>Lo scarico e l'installazione automatica sono stati spenti.</summary>
    public bool AutomaticiSpenti { get; set; }

    /// <summary>La ricerca periodica degli aggiornamenti è stata tolta.</summary>
    public bool RicercaTolta { get; set; }

    /// <summary>Giorni di rinvio degli aggiornamenti di qualità.</summary>
    public int RinvioQualitaGiorni { get; set; }

    /// <summary>Giorni di rinvio di quelli di funzionalità.</summary>
    public int RinvioFunzionalitaGiorni { get; set; }

    /// <summary>La connessione è «a consumo», e se si scarica lo stesso. AttesaVoluta è vero
    /// se c'è un rinvio o se la connessione a consumo ferma lo scarico.</summary>
    public bool? ConnessioneAConsumo { get; set; }
    public bool ScaricaAncheAConsumo { get; set; }
    /// <summary>
    /// True when a deferral is set on either kind of update, or when the connection is metered and
    /// downloading on metered is off. A null ConnessioneAConsumo counts as not metered, so an
    /// unread value never makes the wait look intended.
    /// </summary>
    public bool AttesaVoluta => (RinvioQualitaGiorni > 0 || RinvioFunzionalitaGiorni > 0) || (ConnessioneAConsumo == true && !ScaricaAncheAConsumo);

    /// <summary>I criteri di ricerca scritti nei registri, per programma e server.</summary>
    public List<(string Programma, string Server)> CriteriLocali { get; set; }

    /// <summary>Le cause accertate dei fallimenti 0x800F0922.</summary>
    public Causa0922 Cause0922 { get; set; }

    /// <summary>Lo 0x800F0922 è l'ultimo codice fallito o quello di un fallimento aperto.</summary>
    public bool Fallisce0922 => string.Equals(UltimoCodiceFallito, Codice0922, StringComparison.OrdinalIgnoreCase)
                             || Aperti.Any(a => string.Equals(a.Codice, Codice0922, StringComparison.OrdinalIgnoreCase));

    // ----------------- Servizi -----------------

    /// <summary>I servizi di Windows Update, con avvio e stato reali (per nome, senza badare alle maiuscole).</summary>
    public Dictionary<string, InfoServizio> Servizi { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    // ----------------- Registro -----------------

    /// <summary>La versione installata di Windows.</summary>
    public string VersioneInstallata { get; set; } = "";

    /// <summary>Il nome del prodotto («Windows 11 Pro»).</summary>
    public string Prodotto { get; set; } = "";

    /// <summary>La versione scritta nel Registro.</summary>
    public string VersioneRegistro { get; set; } = "";

    /// <summary>L'edizione di Windows.</summary>
    public string Edizione { get; set; } = "";

    /// <summary>Il tipo di prodotto («WorkStation» o «ServerNT»).</summary>
    public string TipoProdotto { get; set; } = "";

    // ----------------- Gli aggiornamenti in attesa -----------------

    /// <summary>Aggiornamenti in attesa d'installazione; -1 se non si è potuto guardare.</summary>
    public int AggiornamentiInAttesa { get; set; } = -1;

    // ----------------- Gli eventi -----------------

    /// <summary>Errori nel registro eventi di Windows Update; -1 se non si è potuto
    /// leggere.</summary>
    public int ErroriEventi { get; set; } = -1;

    /// <summary>L'ultimo codice d'errore nel registro eventi.</summary>
    public string UltimoCodiceEvento { get; set; } = "";

    // ----------------- I fallimenti -----------------

    /// <summary>Aggiornamenti falliti; -1 se non si è potuto accertare.</summary>
    public int AggiornamentiFalliti { get; set; } = -1;

    /// <summary>I loro titoli.</summary>
    public List<string> TitoliFalliti { get; set; } = [];

    /// <summary>L'ultimo codice d'errore visto.</summary>
    public string UltimoCodiceFallito { get; set; } = "";

    // ----------------- Le riparazioni datate -----------------

    /// <summary>La data dell'ultima volta che si è provato qualcosa su Windows Update -
    /// vuoto se mai, o se non si sa.</summary>
    public string CureFerme { get; set; } = "";

    // ----------------- Lo spazio -----------------

    /// <summary>Spazio che occupa la cache degli scarichi e quella di catroot2; -1 se non
    /// la si è potuta misurare.</summary>
    public double CacheDownloadGb { get; set; } = -1;
    /// <summary>
    /// Also -1 when it could not be measured. Adding it to CacheDownloadGb without checking would
    /// turn two unknowns into -2 GB.
    /// </summary>
    public double Catroot2Gb { get; set; } = -1;

    /// <summary>Spazio libero e totale sul disco; -1 se non si sa.</summary>
    public double DiscoLiberiGb { get; set; } = -1;
    /// <summary>
    /// The -1 sentinel means unknown, so check it before comparing or dividing. A ratio of -1/-1
    /// would read as a full disk rather than an unmeasured one.
    /// </summary>
    public double DiscoTotaleGb { get; set; } = -1;

    // ----------------- I fallimenti aperti -----------------

    /// <summary>I fallimenti aperti, uno per aggiornamento.</summary>
    public List<FallimentoAperto> Aperti { get; set; } = [];

    /// <summary>
    /// Starts empty, like Aperti, so callers can enumerate it without a null check.
    /// </summary>
    public List<GuaioNotoQui> GuaiNoti { get; set; } = [];

    // ----------------- Dove guardare e quando -----------------

    /// <summary>Il momento di riferimento per contare i giorni dei fallimenti.</summary>
    public DateTime Adesso { get; set; } = DateTime.Now;

    /// <summary>Il server aziendale degli aggiornamenti, se impostato.</summary>
    public string ServerAziendale { get; set; } = "";

    /// <summary>La versione a cui gli aggiornamenti di funzionalità sono bloccati.</summary>
    public string VersioneBloccata { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a new instance claims its data was read until a collector sets this to
    /// false.
    /// </summary>
    public bool Letti { get; set; } = true;

}
