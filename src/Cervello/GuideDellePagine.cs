namespace BraleTra.Cervello;

/// <summary>
/// Le guide delle pagine: per ogni pagina che ne ha una, l'assistente può fare da sé
/// oppure portare l'utente sulla pagina e guidarlo passo passo.
/// </summary>
public static class GuideDellePagine
{
    /// <summary>
    /// Guida sets this intent on every page except backup, whose reaction carries
    /// ModiDelBackup.IntentoGuida instead.
    /// </summary>
    public const string IntentoGuida = "guida.pagina";

    /// <summary>Schermata dell'intento → chiave tipo pagina del chiamante.</summary>
    private static readonly (string Schermata, string TipoPagina)[] Voci =
    [
        ("backup", "BackupPage"),
        ("recupero-file", "RecuperoFilePage"),
        ("spazio-pulizia", "PuliziaPage"),
        ("updates", "UpdatesPage"),
        ("velocizza", "SpeedUpPage"),
        ("ripristino", "RestorePointPage"),
        ("avvio", "StartupPage"),
        ("prest", "TuningPage"),
        ("disinstalla", "UninstallerPage"),
    ];

    /// <summary>
    /// Le formule di richiesta della guida, già normalizzate come il resto della frase
    /// (senza accenti, minuscolo, spazi singoli) così il controllo è un <c>Contains</c> e basta.
    /// Le più lunghe stanno prima, perché <see cref="SenzaLeFormule"/> le tolga intere.
    /// </summary>
    private static readonly string[] Formule =
    [
        "portami li e guidami",
        "portami la e guidami",
        "guidami passo passo",
        "guidami tu",
        "guidami",
        "guidarmi",
        "mi guidi",
        "accompagnami",
        "passo per passo",
        "passo passo",
        "un passo alla volta",
        "take me there and guide me",
        "guide me",
        "walk me through",
        "step by step",
    ];

    /// <summary>Le pagine che hanno la guida.</summary>
    public static IEnumerable<(string Schermata, string TipoPagina)> Tutte() => Voci;

    public static bool HaLaGuida(string schermata)
    {
        // Ordinal, case-sensitive match on the screen key, so "Backup" gets no guide. Null or
        // unknown keys give false.
        foreach (var (s, _) in Voci)
            if (string.Equals(s, schermata, StringComparison.Ordinal)) return true;
        return false;
    }

    public static string SchermataDellaPagina(string pagina)
    {
        // The first pair with a matching page type wins. An unknown or null page gives an empty
        // string, which HaLaGuida then rejects.
        foreach (var (s, p) in Voci)
            if (string.Equals(p, pagina, StringComparison.Ordinal)) return s;
        return "";
    }

    /// <summary>
    /// Se la frase, già normalizzata, contiene una delle formule di richiesta della guida.
    /// </summary>
    public static bool ChiedeLaGuida(string fraseNormalizzata)
    {
        // An empty or null phrase never counts as asking for the guide.
        if (string.IsNullOrEmpty(fraseNormalizzata)) return false;
        foreach (string formula in Formule)
            if (fraseNormalizzata.Contains(formula, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// La frase senza le formule. È questa, non quella intera, che si manda a riconoscere.
    /// </summary>
    public static string SenzaLeFormule(string fraseNormalizzata)
    {
        string f = fraseNormalizzata ?? "";
        // Longer formulas come first so they are removed whole. If "guidami" went first, "portami
        // li e guidami backup" would leave "portami li e backup" instead of "backup".
        foreach (string formula in Formule)
            f = f.Replace(formula, " ", StringComparison.Ordinal);
        // Removing formulas leaves runs of spaces, and this collapses them. For example "  backup
        // " becomes "backup".
        return string.Join(" ", f.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// La pagina a cui guidare, o stringa vuota se non si guida nulla.
    ///
    /// La pagina nominata nella frase prevale; se la frase non ne nomina una, vale la pagina
    /// da cui si è fatta la domanda.
    /// </summary>
    public static string DoveGuidare(string fraseNormalizzata, string paginaDellaDomanda)
    {
        // The guide is chosen only when the phrase asks for it explicitly.
        if (!ChiedeLaGuida(fraseNormalizzata)) return "";
        // Recognition runs on the phrase without its formulas, so words such as "guidami" cannot
        // steer it.
        string daFrase = MappaApp.Riconosci(SenzaLeFormule(fraseNormalizzata))?.Chiave ?? "";
        string s = daFrase.Length > 0 ? daFrase : SchermataDellaPagina(paginaDellaDomanda);
        // The screen from the phrase and the one from the page are both dropped if they have no
        // guide.
        return HaLaGuida(s) ? s : "";
    }

    /// <summary>La reazione che avvia la guida sulla schermata indicata.</summary>
    public static Reazione Guida(string schermata, bool giaSullaPagina)
    {
        // Backup has its own guide reaction with a different intent and fixed text.
        if (string.Equals(schermata, "backup", StringComparison.Ordinal))
            return ModiDelBackup.Guida(giaSullaPagina);

        VoceSchermata? voce = MappaApp.Trova(schermata);
        // Without a map entry, the raw screen key is shown as the page name.
        string nome = voce?.NomeLoc ?? schermata;
        return new Reazione
        {
            Intento = IntentoGuida,
            Fiducia = 0.9,
            Icona   = "ArrowRight24",
            Testo   = giaSullaPagina
                ? BraleTra.Helpers.Loc.T("Ti guido qui nella pagina: il riquadro giusto ha l'alone blu. Quando un passo è fatto vado avanti da solo.", "I'll guide you here on the page: the right box has the blue glow. When a step is done I move on by myself.")
                : BraleTra.Helpers.Loc.T("Ti porto sulla pagina {0} e ti guido lì: il riquadro giusto ha l'alone blu. Quando un passo è fatto vado avanti da solo.", "I'm taking you to the {0} page and guiding you there: the right box has the blue glow. When a step is done I move on by myself.", nome),
            Schermata = giaSullaPagina ? "" : schermata,
            ApriSubito = !giaSullaPagina,
            GuidaNellaPagina = schermata,
        };
    }

    /// <summary>
    /// La frase con cui offrire la guida dopo una reazione, o stringa vuota se non c'è da offrirla.
    /// </summary>
    public static string FraseDellOfferta(Reazione r)
    {
        // No offer when the reaction already opens a page, already offers modes or already guides.
        if (r == null || r.ApriSubito || r.Modi.Count > 0 || r.GuidaNellaPagina.Length > 0) return "";
        if (!HaLaGuida(r.Schermata)) return "";
        // When the two-mode question will be asked, that question replaces this separate offer.
        if (SchermataDeiModi(r).Length > 0) return "";
        VoceSchermata? voce = MappaApp.Trova(r.Schermata);
        return voce != null ? ModiDelBackup.FraseGuidami + ": " + voce.NomeLoc : "";
    }

    public static string EtichettaDellOfferta(Reazione r, string paginaDellaDomanda)
        => TitoloDellaGuida(r != null && GiaSullaPagina(r.Schermata, paginaDellaDomanda));

    /// <summary>
    /// Azione del catalogo → schermata a cui si guida.
    /// </summary>
    private static readonly (string Azione, string Schermata)[] AzioniDellePagine =
    {
        ("recupero-file", "recupero-file"),
        ("pulizia",       "spazio-pulizia"),
        ("aggiorna",      "updates"),
        ("velocizza",     "velocizza"),
        ("ripristino",    "ripristino"),
        ("avvio-leggero", "avvio"),
        ("energia",       "prest"),
        ("disinstalla",   "disinstalla"),
    };

    public static IEnumerable<(string Azione, string Schermata)> Azioni() => AzioniDellePagine;

    /// <summary>
    /// La pagina di cui si propone l'attività, se la proposta è di un solo skill e quella
    /// pagina ha la guida; altrimenti stringa vuota.
    /// </summary>
    public static string SchermataDeiModi(Reazione r)
    {
        // Modes are offered only for a single-skill plan that has nothing to undo.
        if (r == null || string.IsNullOrEmpty(r.Skill) || r.PianoSkill.Count > 1
            || r.DaAnnullare != null) return "";
        if (r.Modi.Count > 0 || r.GuidaNellaPagina.Length > 0) return "";
        foreach (var (azione, schermata) in AzioniDellePagine)
            if (string.Equals(azione, r.Skill, StringComparison.Ordinal))
                return HaLaGuida(schermata) ? schermata : "";
        return "";
    }

    /// <summary>Se prima di avviare va chiesto tra «fallo tu» e «guidami».</summary>
    public static bool VaChiestoPrima(Reazione r) => r != null && r.AvviaSubito && SchermataDeiModi(r).Length > 0;

    public static string DomandaDeiModi(Reazione r) => DomandaDeiModi(r, "");

    /// <summary>
    /// La domanda cambia a seconda che l'utente sia già sulla pagina proposta o altrove.
    /// </summary>
    public static string DomandaDeiModi(Reazione r, string paginaDellaDomanda)
    {
        string s = SchermataDeiModi(r);
        VoceSchermata? voce = MappaApp.Trova(s);
        if (voce == null) return "";
        // Asked from another page, the question names the page it would lead to.
        if (!GiaSullaPagina(s, paginaDellaDomanda))
            return BraleTra.Helpers.Loc.T("Posso farlo io da qui, oppure ti accompagno sulla pagina {0} e lo fai tu. Come preferisci?", "I can do it from here, or I can take you to the {0} page and you do it. Which do you prefer?", voce.NomeLoc);
        return BraleTra.Helpers.Loc.T("Posso farlo io, oppure ti guido qui nella pagina e lo fai tu. Come preferisci?", "I can do it, or I can guide you here on the page and you do it. Which do you prefer?");
    }

    public static bool GiaSullaPagina(string schermata, string paginaDellaDomanda)
        => !string.IsNullOrEmpty(schermata)
           && string.Equals(schermata, SchermataDellaPagina(paginaDellaDomanda ?? ""), StringComparison.Ordinal);

    public static string TitoloDellaGuida(bool giaSullaPagina)
        => giaSullaPagina ? BraleTra.Helpers.Loc.T("Guidami qui", "Guide me here") : BraleTra.Helpers.Loc.T("Portami lì e guidami", "Take me there and guide me");

    public static string TestoDellaGuida(string nomePagina, bool giaSullaPagina)
        => giaSullaPagina
            ? BraleTra.Helpers.Loc.T("Ti guido qui, passo passo: ti indico il passo giusto, uno alla volta. I gesti li fai tu: io ti dico dove e perché, e vado avanti quando il passo è fatto.", "I guide you here, step by step: I point to the right step, one at a time. You do the clicks: I say where and why, and move on when the step is done.")
            : BraleTra.Helpers.Loc.T("Ti porto sulla pagina {0} e ti indico il passo giusto, uno alla volta. I gesti li fai tu: io ti dico dove e perché, e vado avanti quando il passo è fatto.", "I take you to the {0} page and point to the right step, one at a time. You do the clicks: I say where and why, and move on when the step is done.", nomePagina);

    /// <summary>
    /// I due modi di una proposta: «fallo tu per me» e la guida sulla pagina.
    /// </summary>
    public static IReadOnlyList<ModoProposto> ModiPer(Reazione r, string azione)
        => ModiPer(r, azione, "");

    public static IReadOnlyList<ModoProposto> ModiPer(Reazione r, string azione, string paginaDellaDomanda)
    {
        var modi = new List<ModoProposto>();
        // An empty list means there are no modes, for example when the skill has no guided page.
        string s = SchermataDeiModi(r);
        VoceSchermata? pagina = MappaApp.Trova(s);
        if (pagina == null) return modi;
        // With no action text, the page name says what will be done.
        string cosa = string.IsNullOrWhiteSpace(azione) ? pagina.NomeLoc : azione.Trim();

        // The do-it mode goes first and the guide second. ModiDelBackup.Scelta maps "the first"
        // and "the second" in the same order.
        modi.Add(new ModoProposto
        {
            Titolo = BraleTra.Helpers.Loc.T("Fallo tu per me", "Do it for me"),
            Testo  = BraleTra.Helpers.Loc.T("Resto qui e lo faccio io: {0}. Ti dico cosa ho fatto appena finito.", "I stay here and do it myself: {0}. I tell you what I did as soon as it's finished.", cosa),
            Piede  = BraleTra.Helpers.Loc.T("Dove serve una conferma, te la chiedo prima", "Where a confirmation is needed, I ask first"),
            Frase  = ModiDelBackup.FraseFalloTu,
            Icona  = "Chat24",
            InEvidenza = true,
            Esegue = true,
        });
        modi.Add(new ModoProposto
        {
            Titolo = TitoloDellaGuida(GiaSullaPagina(s, paginaDellaDomanda)),
            Testo  = TestoDellaGuida(pagina.NomeLoc, GiaSullaPagina(s, paginaDellaDomanda)),
            Piede  = BraleTra.Helpers.Loc.T("Si esce quando si vuole", "Leave whenever you want"),
            Frase  = ModiDelBackup.FraseGuidami + ": " + pagina.NomeLoc,
            Icona  = "ArrowRight24",
        });
        return modi;
    }
}
