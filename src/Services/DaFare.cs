using BraleTra.Views;

namespace BraleTra.Services;

/// <summary>
/// Dalle voci segnalate alle schede di "Da fare": le raggruppa per area, le mette in ordine e le porta nella
/// pagina giusta.
/// </summary>
public static class DaFare
{
    /// <summary>
    /// The trailing space means only the whole word «Windows» followed by more text matches.
    /// </summary>
    private const string Windows = "Windows ";

    /// <summary>
    /// The number of readings shown by RigaDiLettura.
    /// </summary>
    public const int Letture = 6;

    /// <summary>I dati che servono a scrivere le schede del backup e degli aggiornamenti.</summary>
    public sealed class Dettagli
    {
        public StatoDelBackup? Backup;

        /// <summary>Aggiornamenti di Windows ancora in attesa; −1 quando il conto non c'è.</summary>
        public int Aggiornamenti = -1;

        public DateTime Adesso = DateTime.Now;
    }

    /// <summary>
    /// Dalle voci segnalate, le schede di "Da fare": una per fonte, nell'ordine delle aree, una sola sui guai anche
    /// se ce n'erano di più, ognuna col perché della sua area.
    /// </summary>
    public static List<SchedaDaFare> Schede(IReadOnlyList<(CosaDaGuardare Voce, object? Origine)> voci, Dettagli? dettagli = null)
    {
        // Without details, the backup state is unknown, the update count is −1 and the time is
        // now.
        dettagli ??= new Dettagli();
        var schede = new List<SchedaDaFare>();
        var guai = new List<CosaDaGuardare>();
        var postoDeiGuai = -1;
        foreach (var (cosa, origine) in voci ?? Array.Empty<(CosaDaGuardare, object?)>())
        {
            if (cosa.Fonte == "guai")
            {
                // This remembers where the first issue appeared, so the single issues card is
                // inserted at that position. The ordering below then moves it to the end anyway,
                // since only issues get position 5.
                if (postoDeiGuai < 0) postoDeiGuai = schede.Count;
                guai.Add(cosa);
            }
            else
            {
                var scheda = Scheda(cosa, origine, dettagli);
                schede.Add(ConIlPassoDopo(scheda, cosa));
            }
        }
        // All issues become exactly one card, however many there were. With no issues, no card is
        // added.
        if (guai.Count > 0) schede.Insert(postoDeiGuai, SchedaDeiGuai(guai));

        // OrderBy is stable, so cards that share a position keep the order in which their items
        // arrived.
        return schede
            .OrderBy(s => Posto(s.Chiave))
            .Select(s => s with { Perche = PercheConta(s.Chiave) })
            .ToList();
    }

    /// <summary>Una frase breve sul perché quell'area conta per Windows. Accetta anche una chiave in
    /// <c>"&lt;fonte&gt;:&lt;area&gt;"</c> e ridà una stringa vuota se l'area non è tra le conosciute.
    /// </summary>
    public static string PercheConta(string? chiave)
    {
        var area = chiave ?? "";
        var due = area.IndexOf(':');
        // Only the part after the first colon is used as the area. A key with no colon is used
        // whole.
        if (due >= 0) area = area[(due + 1)..];
        return area switch
        {
            "backup" or "copie" => BraleTra.Helpers.Loc.T("Una copia serve quando il disco si rompe o un file viene cancellato per errore.", "A copy is what saves you when the drive fails or a file is deleted by mistake."),
            "punti" => BraleTra.Helpers.Loc.T("Un punto di ripristino riporta Windows a com'era prima di un problema.", "A restore point takes Windows back to how it was before a problem."),
            "protezione" => BraleTra.Helpers.Loc.T("Senza antivirus un file infetto non viene fermato.", "Without antivirus an infected file isn't stopped."),
            "aggiornamenti" => BraleTra.Helpers.Loc.T("Gli aggiornamenti chiudono falle di sicurezza e correggono difetti di Windows.", "Updates close security holes and fix Windows defects."),
            "spazio" => BraleTra.Helpers.Loc.T("Con poco spazio Windows rallenta e fatica a installare gli aggiornamenti.", "With little space Windows slows down and struggles to install updates."),
            "pulizia" => BraleTra.Helpers.Loc.T("Toglierli libera spazio sul disco.", "Removing them frees up disk space."),
            "disco" => BraleTra.Helpers.Loc.T("Un disco usurato può smettere di funzionare: conviene avere una copia dei file.", "A worn drive can stop working: it's wise to have a copy of your files."),
            "memoria" => BraleTra.Helpers.Loc.T("Con la memoria quasi piena i programmi rallentano.", "When memory is nearly full, programs slow down."),
            "avvio" => BraleTra.Helpers.Loc.T("Meno programmi partono con Windows, prima il computer è pronto.", "The fewer programs start with Windows, the sooner the computer is ready."),
            "temperatura" => BraleTra.Helpers.Loc.T("Il calore alto rallenta il processore e alla lunga consuma i componenti.", "High heat slows the processor and wears components over time."),
            "errori" => BraleTra.Helpers.Loc.T("Tanti errori possono indicare un programma o un driver che non funziona bene.", "Many errors can point to a program or driver that isn't working well."),
            "sicurezza" => BraleTra.Helpers.Loc.T("Sono le regolazioni che tengono protetto il computer.", "These are the settings that keep the computer protected."),
            "manutenzione" => BraleTra.Helpers.Loc.T("Sono i piccoli lavori che tengono Windows in ordine.", "These are the small jobs that keep Windows tidy."),
            _ => "",
        };
    }

    /// <summary>
    /// Le cose in attesa che stanno su una scheda: quelle la cui fonte è la chiave della scheda.
    /// </summary>
    public static List<CosaDaGuardare> CoseDellaScheda(SchedaDaFare? scheda, IEnumerable<CosaDaGuardare> cose)
    {
        if (scheda is null) return new List<CosaDaGuardare>();
        // Null items are skipped. Only exact, case-sensitive matches between an item's source and
        // the card key are kept.
        return (cose ?? Array.Empty<CosaDaGuardare>()).Where(c => c is not null && c.Fonte == scheda.Chiave).ToList();
    }

    /// <summary>
    /// Mette da parte le cose in attesa di una scheda: rimandate se la scheda o la cosa è da sistemare, ignorate
    /// altrimenti. Con una sola cosa (e non sui guai) si usa il titolo della scheda, altrimenti la frase di ogni cosa.
    /// Ridà quante cose ha messo da parte.
    /// </summary>
    public static int MettiDaParte(SchedaDaFare? scheda, IEnumerable<CosaDaGuardare> cose, CoseIgnorate? dove, DateTime adesso)
    {
        // With no card or no place to file into, nothing is set aside and the call returns 0.
        if (scheda is null || dove is null) return 0;
        var tenute = CoseDellaScheda(scheda, cose);
        foreach (var cosa in tenute)
        {
            // A single item that is not an issue is filed under the card's title, because the card
            // describes exactly that item. Otherwise each item keeps its own sentence, starting
            // with a capital letter.
            var titolo = tenute.Count == 1 && scheda.Chiave != "guai" ? scheda.Titolo : Maiuscola(cosa.Frase);
            // If either the card or the item needs fixing, the item is postponed rather than
            // ignored.
            if (scheda.DaSistemare || cosa.DaSistemare) dove.Rimanda(cosa, titolo, adesso);
            else dove.Ignora(cosa, titolo, adesso);
        }
        return tenute.Count;
    }

    /// <summary>
    /// Il posto di una scheda nell'elenco: backup, punti di ripristino, protezione, aggiornamenti, poi il resto,
    /// e i guai in fondo.
    /// </summary>
    internal static int Posto(string chiave) => chiave switch
    {
        "backup" => 0,
        "punti" => 1,
        "protezione" => 2,
        "aggiornamenti" => 3,
        "guai" => 5,
        _ => 4,
    };

    /// <summary>La scheda di una voce: secondo la sua fonte oppure, per le altre fonti, secondo da dove arriva.</summary>
    private static SchedaDaFare Scheda(CosaDaGuardare cosa, object? origine, Dettagli d) => cosa.Fonte switch
    {
        "backup" when TestiDelBackup(d.Backup, d.Adesso) is var (titolo, perche, azione, manca, pezzo) =>
            new SchedaDaFare("backup", titolo, perche, azione, cosa.Voce, typeof(BackupPage), "AreaTeal", "CloudArrowUp24", cosa.DaSistemare, 1, manca, pezzo),
        "punti" when StatoDelRipristino.UltimoVerdetto is { DaSegnalare: true, Stato: not "zero" } v =>
            new SchedaDaFare("punti", v.TitoloBreve, v.Perche, v.Azione, cosa.Voce, typeof(RestorePointPage), "AreaViola", "History24", cosa.DaSistemare, 1, BraleTra.Helpers.Loc.T("manca un punto di ripristino", "a restore point is missing"), BraleTra.Helpers.Loc.T("un punto di ripristino", "a restore point")),
        "punti" => new SchedaDaFare("punti", BraleTra.Helpers.Loc.T("Nessun punto di ripristino", "No restore point"), BraleTra.Helpers.Loc.T("Se qualcosa non va, non c'è un punto di ripristino a cui tornare.", "If something goes wrong, there's no restore point to go back to."), BraleTra.Helpers.Loc.T("Crea un punto di ripristino", "Create a restore point"), cosa.Voce, typeof(RestorePointPage), "AreaViola", "History24", cosa.DaSistemare, 1, BraleTra.Helpers.Loc.T("manca un punto di ripristino", "a restore point is missing"), BraleTra.Helpers.Loc.T("un punto di ripristino", "a restore point")),
        "aggiornamenti" => new SchedaDaFare("aggiornamenti",
            d.Aggiornamenti > 0
                ? (d.Aggiornamenti == 1 ? BraleTra.Helpers.Loc.T("1 aggiornamento di Windows", "1 Windows update") : BraleTra.Helpers.Loc.T("{0}\u00A0aggiornamenti di Windows", "{0}\u00A0Windows updates", d.Aggiornamenti))
                : BraleTra.Helpers.Loc.T("Aggiornamenti di Windows", "Windows updates"),
            BraleTra.Helpers.Loc.T("Aspettano di essere installati.", "Waiting to be installed."), BraleTra.Helpers.Loc.T("Vai agli aggiornamenti", "Go to updates"),
            cosa.Voce, typeof(UpdatesPage), "AreaBlu", "ArrowDownload24", cosa.DaSistemare, 1,
            d.Aggiornamenti > 1 ? BraleTra.Helpers.Loc.T("Windows ha {0}\u00A0aggiornamenti da installare", "Windows has {0}\u00A0updates to install", d.Aggiornamenti) : d.Aggiornamenti == 1 ? BraleTra.Helpers.Loc.T("Windows ha un aggiornamento da installare", "Windows has an update to install") : BraleTra.Helpers.Loc.T("Windows ha degli aggiornamenti da installare", "Windows has updates to install")),
        "protezione" => new SchedaDaFare("protezione", BraleTra.Helpers.Loc.T("L'antivirus è spento", "Antivirus is off"), BraleTra.Helpers.Loc.T("Nessun antivirus attivo su questo computer.", "No active antivirus on this computer."), BraleTra.Helpers.Loc.T("Apri Sicurezza di Windows", "Open Windows Security"), cosa.Voce, null, "AreaMagenta", "ShieldError24", true, 1, BraleTra.Helpers.Loc.T("l'antivirus è spento", "antivirus is off")),
        _ => origine switch
        {
            HealthTip tip when DellArea(tip.Area) is var (titoloArea, azioneArea, paginaArea, fondoArea, iconaArea) =>
                new SchedaDaFare(cosa.Fonte, titoloArea ?? PrimaFrase(tip.Text), tip.Text, azioneArea, cosa.Voce, paginaArea, fondoArea, iconaArea, cosa.DaSistemare, 1, PezzoDellArea(tip.Area)),
            SchedaDiagnosi diagnosi when DellArea(diagnosi.Area) is var (_, azioneDiagnosi, paginaDiagnosi, fondoDiagnosi, iconaDiagnosi) =>
                new SchedaDaFare(cosa.Fonte, diagnosi.Titolo, PrimaFrase(diagnosi.Testo), string.IsNullOrWhiteSpace(diagnosi.AzioneLabel) ? azioneDiagnosi : diagnosi.AzioneLabel, cosa.Voce,
                    diagnosi.AzionePage ?? paginaDiagnosi, fondoDiagnosi, string.IsNullOrWhiteSpace(diagnosi.Icona) ? iconaDiagnosi : diagnosi.Icona, cosa.DaSistemare),
            _ => new SchedaDaFare(cosa.Fonte, Maiuscola(cosa.Frase), "", BraleTra.Helpers.Loc.T("Apri", "Open"), cosa.Voce, null, "AreaArdesia", "Info24", cosa.DaSistemare),
        },
    };

    /// <summary>Se la voce ha un passo dopo, la scheda prende la sua frase, la sua azione e la sua pagina; il
    /// gradino fatto della voce va comunque sulla scheda.</summary>
    private static SchedaDaFare ConIlPassoDopo(SchedaDaFare s, CosaDaGuardare? cosa)
    {
        // Without a next step the card keeps its own sentence, action and page, and only takes the
        // step already done, which is 0 when there is no item.
        var passo = cosa?.PassoDopo;
        return passo is null ? s with { Gradino = cosa?.GradinoFatto ?? 0 } : s with { Frase = passo.Frase, Azione = passo.Azione, Pagina = passo.Pagina, Gradino = cosa.GradinoFatto };
    }

    /// <summary>Tutti i guai del computer su una scheda sola, con una voce per guaio.</summary>
    private static SchedaDaFare SchedaDeiGuai(List<CosaDaGuardare> guai)
    {
        var scheda = SchedaDeiGuaiDiSempre(guai) with
        {
            Voci = guai.Select(g => new VoceDiScheda(Maiuscola(string.IsNullOrWhiteSpace(g.Frase) ? ContoDelleCose.NomeBreve(g) : g.Frase), g.DaSistemare)).ToList(),
        };
        // Il passo dopo si prende dal primo guaio, e solo se tutti i guai ne hanno uno.
        var gradino = guai.Sum(g => g.GradinoFatto);
        // Otherwise the card keeps «See the areas». One issue without a next step is enough to
        // fall back for the whole card.
        var passo = guai.All(g => g.PassoDopo is not null) ? guai[0].PassoDopo : null;
        if (passo is null) return scheda with { Gradino = gradino };

        // La frase elenca le aree dei guai davanti al passo dopo.
        var aree = Elenco(guai.Select(g => g.Frase).Where(f => !string.IsNullOrWhiteSpace(f)).ToList());
        return scheda with
        {
            Frase = aree.Length == 0 ? passo.Frase : aree + ": " + Minuscola(passo.Frase),
            Azione = passo.Azione,
            Pagina = passo.Pagina,
            Gradino = gradino,
        };
    }

    /// <summary>La scheda dei guai: quante aree ci sono, quali da sistemare e quali da controllare, e «Vedi le aree» come azione.</summary>
    private static SchedaDaFare SchedaDeiGuaiDiSempre(List<CosaDaGuardare> guai)
    {
        // One issue that needs fixing is enough to mark the whole card as needing fixing.
        var daSistemare = guai.Any(g => g.DaSistemare);
        var diQuanti = guai.Count == 1 ? BraleTra.Helpers.Loc.T("1 area in Problemi e soluzioni", "1 area in Problems and solutions") : BraleTra.Helpers.Loc.T("{0}\u00A0aree in Problemi e soluzioni", "{0}\u00A0areas in Problems and solutions", guai.Count);
        var aree = Elenco(guai.Select(g => g.Frase).Where(f => !string.IsNullOrWhiteSpace(f)).ToList());
        var sistemarne = Elenco(guai.Where(g => g.DaSistemare).Select(g => g.Frase).Where(f => !string.IsNullOrWhiteSpace(f)).ToList());
        var daControllare = Elenco(guai.Where(g => !g.DaSistemare).Select(g => g.Frase).Where(f => !string.IsNullOrWhiteSpace(f)).ToList());
        // Both labels are used only when some areas need fixing and others need checking.
        // Otherwise the whole list gets a single label. With no sentences at all the text is
        // empty.
        var compagine = aree.Length == 0 ? ""
            : sistemarne.Length > 0 && daControllare.Length > 0
                ? BraleTra.Helpers.Loc.T("{0}: da sistemare. {1}: da controllare.", "{0}: needs fixing. {1}: needs checking.", sistemarne, daControllare)
                : daSistemare ? BraleTra.Helpers.Loc.T("{0}: da sistemare.", "{0}: needs fixing.", aree) : BraleTra.Helpers.Loc.T("{0}: da controllare.", "{0}: needs checking.", aree);
        var daSist = guai.Count(g => g.DaSistemare);
        // The English text takes its counts from arguments 3 and 4, which are built with plural
        // forms. The Italian text uses arguments 0 to 2.
        var titolo = guai.Count == 1 ? (daSistemare ? BraleTra.Helpers.Loc.T("c'è un'area da sistemare in Problemi e soluzioni", "one area needs fixing in Problems and solutions") : BraleTra.Helpers.Loc.T("c'è un'area da controllare in Problemi e soluzioni", "one area needs checking in Problems and solutions"))
            : daSist == 0 ? BraleTra.Helpers.Loc.T("ci sono {0}\u00A0aree da controllare in Problemi e soluzioni", "{0} areas need checking in Problems and solutions", guai.Count)
            : daSist == guai.Count ? BraleTra.Helpers.Loc.T("ci sono {0}\u00A0aree da sistemare in Problemi e soluzioni", "{0} areas need fixing in Problems and solutions", guai.Count)
            : BraleTra.Helpers.Loc.T("ci sono {0}\u00A0aree: {1}\u00A0da sistemare e {2}\u00A0da controllare in Problemi e soluzioni", "{0} areas in Problems and solutions: {3} and {4}", guai.Count, daSist, guai.Count - daSist, BraleTra.Helpers.Loc.N(daSist, "", "", "1 needs fixing", "{0} need fixing"), BraleTra.Helpers.Loc.N(guai.Count - daSist, "", "", "1 needs checking", "{0} need checking"));
        // The number of issues is passed as the card's item count, while other cards pass 1.
        return new SchedaDaFare("guai", diQuanti, compagine, BraleTra.Helpers.Loc.T("Vedi le aree", "See the areas"), "RiparazioniHubPage", typeof(RiparazioniPage), "AreaArancio", "WrenchScrewdriver24", daSistemare, guai.Count, titolo);
    }

    /// <summary>Dove porta un'area: il titolo della scheda, l'azione, la pagina, il fondo e l'icona.</summary>
    internal static (string? Titolo, string Azione, Type? Pagina, string Fondo, string Icona)
        DellArea(string? area) => (area ?? "") switch
        {
            "spazio" => (BraleTra.Helpers.Loc.T("Poco spazio sul disco", "Low disk space"), BraleTra.Helpers.Loc.T("Libera spazio", "Free up space"), typeof(PuliziaPage), "AreaOro", "Storage24"),
            "pulizia" => (BraleTra.Helpers.Loc.T("File inutili da togliere", "Unneeded files to remove"), BraleTra.Helpers.Loc.T("Libera spazio", "Free up space"), typeof(PuliziaPage), "AreaOro", "Broom24"),
            "disco" => (BraleTra.Helpers.Loc.T("Il disco dà segni di usura", "The drive shows signs of wear"), BraleTra.Helpers.Loc.T("Vedi il disco", "See the drive"),
                typeof(PrevisionePage), "AreaViola", "HardDrive20"),
            "memoria" => (BraleTra.Helpers.Loc.T("Memoria abbastanza carica", "Memory is fairly full"), BraleTra.Helpers.Loc.T("Vedi i processi", "See the processes"), typeof(ProcessesPage), "AreaIndaco", "DeveloperBoard24"),
            "avvio" => (BraleTra.Helpers.Loc.T("Accensione lenta", "Slow startup"), BraleTra.Helpers.Loc.T("Alleggerisci l'avvio", "Lighten startup"), typeof(StartupPage), "AreaIndaco", "Power24"),
            "temperatura" => (BraleTra.Helpers.Loc.T("Il processore scalda", "The processor runs hot"), BraleTra.Helpers.Loc.T("Vedi le temperature", "See the temperatures"), typeof(TuningPage), "AreaArancio", "Temperature24"),
            "errori" => (BraleTra.Helpers.Loc.T("Tanti errori di Windows", "Many Windows errors"), BraleTra.Helpers.Loc.T("Vedi gli errori", "See the errors"), typeof(EventLogPage), "AreaMagenta", "ErrorCircle24"),
            "copie" => (BraleTra.Helpers.Loc.T("Non risulta una copia recente dei tuoi file", "No recent copy of your files found"), BraleTra.Helpers.Loc.T("Fai la copia", "Make the copy"), typeof(BackupPage), "AreaBackup", "History24"),
            "sicurezza" => (BraleTra.Helpers.Loc.T("Sicurezza da controllare", "Security needs checking"), BraleTra.Helpers.Loc.T("Vedi il controllo", "See the check"), typeof(DiagnosticPage), "AreaArdesia", "ShieldError24"),
            "manutenzione" => (BraleTra.Helpers.Loc.T("Manutenzione da fare", "Maintenance needed"), BraleTra.Helpers.Loc.T("Vedi il controllo", "See the check"), typeof(DiagnosticPage), "AreaArdesia", "Wrench24"),
            _ => (null, BraleTra.Helpers.Loc.T("Apri", "Open"), null, "AreaArdesia", "Info24"),
        };

    /// <summary>
    /// Il pezzo di frase di un'area, con la minuscola davanti, da mettere in un elenco.
    /// </summary>
    internal static string? PezzoDellArea(string? area) => (area ?? "") switch
    {
        "spazio" => BraleTra.Helpers.Loc.T("c'è poco spazio sul disco", "disk space is low"),
        "pulizia" => BraleTra.Helpers.Loc.T("ci sono file inutili da togliere", "there are unneeded files to remove"),
        "disco" => BraleTra.Helpers.Loc.T("il disco dà segni di usura", "the drive shows signs of wear"),
        "memoria" => BraleTra.Helpers.Loc.T("la memoria è abbastanza carica", "memory is fairly full"),
        "avvio" => BraleTra.Helpers.Loc.T("l'accensione è lenta", "startup is slow"),
        "temperatura" => BraleTra.Helpers.Loc.T("il processore scalda", "the processor runs hot"),
        "errori" => BraleTra.Helpers.Loc.T("Windows registra tanti errori", "Windows is logging many errors"),
        "copie" => BraleTra.Helpers.Loc.T("i tuoi file non hanno una copia recente", "your files have no recent copy"),
        "sicurezza" => BraleTra.Helpers.Loc.T("la sicurezza ha qualcosa da controllare", "security needs checking"),
        "manutenzione" => BraleTra.Helpers.Loc.T("c'è della manutenzione da fare", "there's maintenance to do"),
        _ => null,
    };

    /// <summary>I testi della scheda del backup, secondo il suo stato.</summary>
    internal static (string Titolo, string Perche, string Azione, string Manca, string? Pezzo) TestiDelBackup(StatoDelBackup? s, DateTime adesso)
    {
        // The checks run in order and the first one that matches wins. Data protected elsewhere is
        // checked before never having run, so it takes priority over every case below.
        if (s is not null && s.ProtettoAltrove)
            return (BraleTra.Helpers.Loc.T("Backup di BraleTra fermo", "BraleTra backup not running"), BraleTra.Helpers.Loc.T("I dati risultano protetti da {0}, ma il backup impostato in BraleTra non riesce. Se si usa solo {0}, si toglie dalla pagina Backup.", "Your data shows as protected by {0}, but the backup set up in BraleTra isn't working. If you only use {0}, you can remove it from the Backup page.", s.ProtettoDa!), BraleTra.Helpers.Loc.T("Vedi il backup", "See the backup"), BraleTra.Helpers.Loc.T("il backup di BraleTra non riesce", "the BraleTra backup isn't working"), null);

        // A backup that has never run, has not been set up here and has a reason given shows that
        // reason as its text.
        if (s is not null && s.MaiFatto && !s.ConfiguratoDa.HasValue && !string.IsNullOrWhiteSpace(s.MotivoIndicato))
            return (BraleTra.Helpers.Loc.T("Programma di backup fermo", "Backup program not running"), s.MotivoIndicato, BraleTra.Helpers.Loc.T("Vedi il backup", "See the backup"), BraleTra.Helpers.Loc.T("il programma di backup indicato non risulta attivo", "the selected backup program doesn't appear to be running"), null);

        // The sentence from FraseMaiRiuscito must not be empty, because its first character is
        // read to make it uppercase.
        if (s is not null && s.MaiFatto && s.MaiRiuscitoDaConfigurato(adesso))
        {
            var era = ContoDelleCose.FraseMaiRiuscito(s, adesso);
            return (BraleTra.Helpers.Loc.T("Backup mai riuscito", "Backup never succeeded"), char.ToUpper(era[0]) + era[1..] + ".", BraleTra.Helpers.Loc.T("Vedi il backup", "See the backup"), era, null);
        }

        if (s is not null && s.MaiFatto && s.ConfiguratoDa.HasValue)
            return (BraleTra.Helpers.Loc.T("Backup senza copie", "Backup with no copies"), BraleTra.Helpers.Loc.T("Il backup è impostato ma non ha ancora fatto una copia.", "The backup is set up but hasn't made a copy yet."), BraleTra.Helpers.Loc.T("Vedi il backup", "See the backup"), BraleTra.Helpers.Loc.T("il backup non ha ancora fatto una copia", "the backup hasn't made a copy yet"), null);

        // FraseSoloImmagine is called twice, and both calls must give the same non-empty text.
        if (s is not null && s.SoloImmagine)
            return (BraleTra.Helpers.Loc.T("Nessun backup dei file", "No file backup"), char.ToUpper(s.FraseSoloImmagine()[0]) + s.FraseSoloImmagine()[1..] + ".", BraleTra.Helpers.Loc.T("Imposta il backup", "Set up the backup"), BraleTra.Helpers.Loc.T("manca un backup dei file", "a file backup is missing"), BraleTra.Helpers.Loc.T("un backup dei file", "a file backup"));

        // From here on the state is known and at least one backup has run.
        if (s is null || s.MaiFatto)
            return (BraleTra.Helpers.Loc.T("Nessun backup", "No backup"), BraleTra.Helpers.Loc.T("Non risulta una copia dei tuoi file.", "No copy of your files found."), BraleTra.Helpers.Loc.T("Imposta il backup", "Set up the backup"), BraleTra.Helpers.Loc.T("manca un backup", "a backup is missing"), BraleTra.Helpers.Loc.T("un backup", "a backup"));

        // A failed result is assumed to carry its time. The time is shown in the date format and
        // culture chosen by the localisation helper.
        if (s.Esito == "fail")
            return (BraleTra.Helpers.Loc.T("L'ultimo backup non è riuscito", "The last backup failed"), BraleTra.Helpers.Loc.T("La copia del {0} si è fermata prima della fine.", "The backup from {0} stopped before finishing.", s.Quando!.Value.ToString(BraleTra.Helpers.Loc.FormatoData("dd/MM/yyyy HH:mm"), BraleTra.Helpers.Loc.CulturaDelleDate)), BraleTra.Helpers.Loc.T("Vedi il backup", "See the backup"), BraleTra.Helpers.Loc.T("l'ultimo backup non è riuscito", "the last backup failed"), null);

        if (s.ImmagineNonRiuscita)
            return (BraleTra.Helpers.Loc.T("Immagine di sistema non riuscita", "System image failed"), BraleTra.Helpers.Loc.T("I file sono stati copiati, ma l'immagine completa del sistema non si è fatta.", "The files were copied, but the full system image wasn't created."), BraleTra.Helpers.Loc.T("Vedi il backup", "See the backup"), BraleTra.Helpers.Loc.T("l'ultima immagine di sistema non è riuscita", "the last system image failed"), null);

        if (s.CopiaSulloStessoDisco)
            return (BraleTra.Helpers.Loc.T("Copia sullo stesso disco", "Copy on the same drive"), BraleTra.Helpers.Loc.T("La copia è sullo stesso disco dei file: se quel disco si rompe, si perdono insieme.", "The copy is on the same drive as the files: if that drive fails, both are lost."), BraleTra.Helpers.Loc.T("Scegli un altro disco", "Choose another drive"), BraleTra.Helpers.Loc.T("la copia è sullo stesso disco dei file", "the copy is on the same drive as the files"), null);

        // The remaining case is a backup that worked, and its title, reason and missing-phrase all
        // show how many days old it is, in singular or plural.
        var giorni = s.GiorniDallUltimoRiuscito(adesso);
        return (BraleTra.Helpers.Loc.N(giorni, "Backup di 1\u00A0giorno fa", "Backup di {0}\u00A0giorni fa", "Backup 1\u00A0day ago", "Backup {0}\u00A0days ago"),
            BraleTra.Helpers.Loc.N(giorni, "L'ultima copia riuscita dei tuoi file è di 1\u00A0giorno fa.", "L'ultima copia riuscita dei tuoi file è di {0}\u00A0giorni fa.", "The last successful copy of your files is 1\u00A0day old.", "The last successful copy of your files is {0}\u00A0days old."),
            BraleTra.Helpers.Loc.T("Fai il backup", "Run the backup"), BraleTra.Helpers.Loc.N(giorni, "l'ultimo backup è di 1\u00A0giorno fa", "l'ultimo backup è di {0}\u00A0giorni fa", "the last backup is 1\u00A0day old", "the last backup is {0}\u00A0days old"), null);
    }

    /// <summary>Il testo del pulsante principale secondo i passi: «Inizia da qui» con un passo, «Inizia» con più, vuoto senza.</summary>
    public static string PulsantePrincipale(int passi) => passi >= 1 ? (passi == 1 ? BraleTra.Helpers.Loc.T("Inizia da qui", "Start here") : BraleTra.Helpers.Loc.T("Inizia", "Start")) : "";

    /// <summary>
    /// Come l'altra versione, con le viste come chiavi a gradino zero e le visibili tutte a gradino zero; le chiavi
    /// nuove finiscono tra le viste.
    /// </summary>
    public static (int Fatte, int Totale) AvanzamentoDelConto(ISet<string> viste, IEnumerable<string> visibili, IEnumerable<string> messeDaParte)
    {
        // Every key seen before starts at step 0, and every visible key is passed at step 0 too.
        // In this form a key counts as done only once it is no longer visible.
        var prima = viste.ToDictionary(k => k, _ => 0, StringComparer.Ordinal);
        var risultato = AvanzamentoDelConto(prima, (visibili ?? Array.Empty<string>()).Select(k => (k, 0)), messeDaParte);
        // Keys added by the dictionary version are copied back into the set, so the next call sees
        // them as already seen.
        foreach (var k in prima.Keys) viste.Add(k);
        return risultato;
    }

    /// <summary>Quante voci viste sono fatte e quante contano: fatta è una voce sparita o salita oltre il gradino
    /// ricordato in <paramref name="viste"/>; le messe da parte che non sono più visibili non contano. Le chiavi nuove
    /// finiscono in <paramref name="viste"/> col loro gradino.</summary>
    public static (int Fatte, int Totale) AvanzamentoDelConto(IDictionary<string, int> viste, IEnumerable<(string Chiave, int Getto)> visibili, IEnumerable<string> messeDaParte)
    {
        // Per ogni chiave si tiene il gradino più alto del giro.
        var ora = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (chiave, getto) in visibili ?? Array.Empty<(string, int)>())
            ora[chiave] = Math.Max(getto, ora.TryGetValue(chiave, out var e) ? e : 0);

        var parte = new HashSet<string>(messeDaParte ?? Array.Empty<string>());
        // A set-aside key that is still visible counts like any other, so only set-aside keys that
        // have disappeared leave the count.
        parte.ExceptWith(ora.Keys);

        foreach (var kv in ora)
            if (!viste.ContainsKey(kv.Key)) viste[kv.Key] = kv.Value;
        foreach (var k in parte)
            if (!viste.ContainsKey(k)) viste[k] = 0;

        // Done counts remembered keys that are not set aside and are either no longer visible or
        // now on a higher step than the one remembered. The total is every remembered key minus
        // the set-aside ones. Example: viste {a:0, b:1}, visibili (b,2),(c,0), nothing set aside:
        // c is stored at 0, a is done because it is gone, b is done because 2 > 1, c is not, so
        // the result is (2, 3).
        return (viste.Count(kv => !parte.Contains(kv.Key) && (!ora.TryGetValue(kv.Key, out var a) || a > kv.Value)), viste.Count - viste.Keys.Count(parte.Contains));
    }

    /// <summary>«N passi fatti»; stringa vuota quando non c'è niente di fatto o il totale è zero.</summary>
    public static string Avanzamento(int fatte, int totale)
    {
        // Done is never shown as more than the total. Example: 5 done out of 3 reads «3 steps
        // done».
        var di = Math.Min(fatte, totale);
        return totale > 0 && di > 0 ? di == 1 ? BraleTra.Helpers.Loc.T("1 passo fatto", "1 step done") : BraleTra.Helpers.Loc.T("{0} passi fatti", "{0} steps done", di) : "";
    }

    /// <summary>
    /// La frase dello stato intero: prima le aree a posto, poi i pezzi da sistemare.
    /// </summary>
    public static string FraseUmana(IReadOnlyList<SchedaDaFare> schede, IReadOnlyList<string> aPosto)
    {
        schede ??= Array.Empty<SchedaDaFare>();
        aPosto ??= Array.Empty<string>();
        var sani = Elenco(aPosto);
        // With no cards and nothing healthy the sentence is empty.
        if (schede.Count == 0)
            return sani.Length == 0 ? "" : BraleTra.Helpers.Loc.T("Tutto quello che BraleTra misura su questo computer è OK: {0}.", "Everything BraleTra measures on this computer is OK: {0}.", sani);

        var daSistemare = Elenco(PezziDellaFrase(schede));
        // The «is» form is used only when there is exactly one healthy area. The first letters are
        // made uppercase because each part starts a sentence.
        return sani.Length == 0
            ? Maiuscola(daSistemare) + "."
            : (aPosto.Count == 1 ? BraleTra.Helpers.Loc.T("{0} è OK.", "{0} is OK.", Maiuscola(sani)) : BraleTra.Helpers.Loc.T("{0} sono OK.", "{0} are OK.", Maiuscola(sani))) + " " + Maiuscola(daSistemare) + ".";
    }

    /// <summary>
    /// Un pezzo per scheda: i «manca» di più schede uniti in un pezzo solo, e due pezzi di fila che cominciano con
    /// «Windows» uniti da una «e».
    /// </summary>
    internal static List<string> PezziDellaFrase(IReadOnlyList<SchedaDaFare> schede)
    {
        var problemi = schede.Where(s => !string.IsNullOrEmpty(s.Manca)).Select(s => s.Manca!).ToList();
        var pezzi = new List<string>();
        var messi = false;
        foreach (var s in schede)
        {
            if (!string.IsNullOrEmpty(s.Manca))
            {
                // Una sola volta, al posto della prima scheda che ha un «manca».
                if (!messi) { messi = true; pezzi.Add(problemi.Count == 1 ? s.Pezzo! : BraleTra.Helpers.Loc.T("mancano {0}", "{0} are missing", Elenco(problemi))); }
                continue;
            }

            // A card with no piece of its own uses its title, starting lowercase.
            var frase = string.IsNullOrEmpty(s.Pezzo) ? Minuscola(s.Titolo) : s.Pezzo!;
            // Two pieces in a row that start with «Windows » are joined. Example: «Windows has
            // updates to install» and «Windows is logging many errors» become «Windows has updates
            // to install and is logging many errors».
            if (pezzi.Count > 0 && frase.StartsWith(Windows, StringComparison.Ordinal) && pezzi[^1].StartsWith(Windows, StringComparison.Ordinal))
                pezzi[^1] += BraleTra.Helpers.Loc.T(" e ", " and ") + frase[Windows.Length..];
            else pezzi.Add(frase);
        }
        return pezzi;
    }

    /// <summary>
    /// Le aree a posto, meno quelle che compaiono anche tra le aree delle schede aperte.
    /// </summary>
    public static List<string> APostoSenzaContraddizioni(IEnumerable<(string Area, string Sana)> aPosto, IEnumerable<SchedaDaFare> schede)
    {
        // L'area di una scheda è la sua chiave senza la fonte davanti.
        var aree = new HashSet<string>((schede ?? Array.Empty<SchedaDaFare>()).Select(s => s.Chiave.Contains(':') ? s.Chiave[(s.Chiave.IndexOf(':') + 1)..] : s.Chiave));
        // An area counts as healthy only if no open card covers any of the areas it stands for.
        // Example: a «sicurezza» card hides a healthy «protezione».
        return (aPosto ?? Array.Empty<(string, string)>()).Where(m => !AreeDellaParola(m.Area).Any(aree.Contains)).Select(m => m.Sana).ToList();
    }

    /// <summary>Le aree delle schede che contraddicono un'area a posto.</summary>
    internal static IEnumerable<string> AreeDellaParola(string area) => area switch
    {
        "protezione" => new[] { "protezione", "sicurezza" },
        "spazio" => new[] { "spazio", "spazio" },
        "aggiornamenti" => new[] { "aggiornamenti", "windows-update" },
        _ => new[] { area },
    };

    /// <summary>
    /// La riga delle letture che mancano, col conto di quelle fatte; vuota quando ci sono tutte.
    /// </summary>
    public static string RigaDiLettura(bool punteggio, bool spazioEBackup, bool protezione, bool aggiornamenti, bool diario, bool guai)
    {
        var mancano = new List<string>();
        if (!punteggio) mancano.Add(BraleTra.Helpers.Loc.T("punteggio", "score"));
        if (!spazioEBackup) mancano.Add(BraleTra.Helpers.Loc.T("spazio e backup", "disk space and backup"));
        if (!protezione) mancano.Add(BraleTra.Helpers.Loc.T("protezione", "protection"));
        if (!aggiornamenti) mancano.Add(BraleTra.Helpers.Loc.T("aggiornamenti di Windows", "Windows updates"));
        if (!diario) mancano.Add(BraleTra.Helpers.Loc.T("diario del computer", "computer history"));
        if (!guai) mancano.Add(BraleTra.Helpers.Loc.T("controlli di Problemi e soluzioni", "Problems and solutions checks"));
        // When all readings are in, the line is empty so that it can be hidden.
        if (mancano.Count == 0) return "";
        // There are six readings. Example: two missing means «4 of 6 readings».
        var fatti = 6 - mancano.Count;
        // With more than two readings missing, only the first one is named, which keeps the line
        // short.
        if (mancano.Count > 2) mancano = mancano.Take(1).ToList();
        return fatti == 1 ? BraleTra.Helpers.Loc.T("In lettura: {0} · 1 lettura su {1}", "Reading: {0} · 1 of {1} readings", Elenco(mancano), 6) : BraleTra.Helpers.Loc.T("In lettura: {0} · {1} letture su {2}", "Reading: {0} · {1} of {2} readings", Elenco(mancano), fatti, 6);
    }

    /// <summary>Le cose con l'«e» davanti all'ultima: «A, B e C».</summary>
    internal static string Elenco(IReadOnlyList<string>? pezzi)
    {
        // Blank pieces are dropped before joining, so they never leave an empty slot between
        // commas.
        pezzi = (pezzi ?? Array.Empty<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        return pezzi.Count == 0 ? "" : pezzi.Count == 1 ? pezzi[0] : string.Join(", ", pezzi.Take(pezzi.Count - 1)) + BraleTra.Helpers.Loc.T(" e ", " and ") + pezzi[^1];
    }

    internal static string PrimaFrase(string testo)
    {
        testo = (testo ?? "").Trim();
        var fine = testo.IndexOf(". ", StringComparison.Ordinal);
        // The cut happens at the first period followed by a space, and the period is kept. A text
        // with no such break is returned whole, trimmed.
        return fine > 0 ? testo[..(fine + 1)] : testo;
    }

    /// <summary>
    /// Only the first character changes. Null or empty input gives an empty string.
    /// </summary>
    private static string Maiuscola(string s) => string.IsNullOrEmpty(s) ? "" : char.ToUpper(s[0]) + s[1..];

    /// <summary>La prima lettera minuscola, tranne quando la seconda è maiuscola (un acronimo) o la prima parola è
    /// «Windows», «BraleTra» o «Guai».</summary>
    private static string Minuscola(string? s)
    {
        // If the second letter is uppercase the text is treated as an acronym and left as it is.
        // Example: «PC lento» stays the same.
        if (string.IsNullOrEmpty(s) || s.Length < 2 || char.IsUpper(s[1])) return s ?? "";
        var prima = s.Split(' ')[0];
        // These first words are names and always keep their capital letter.
        return prima is "Windows" or "BraleTra" or "Guai" ? s : char.ToLower(s[0]) + s[1..];
    }
}
