using System.Text.RegularExpressions;
using BraleTra.Cervello;
using BraleTra.Helpers;
using BraleTra.Models;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services;

//Le formule del quadro "Errori di Windows", in un posto solo, così si possono usare e provare
//senza aprire una pagina.
public static class ErroriQuadro
{
    //L'ultimo conto di "da controllare" fatto fin qui. Vive qui e non nella pagina perché le vetrine
    //si montano e si smontano. -1 = non fatto ancora.
    public static (int Errori, int Volte, int DaSistemare, DateTime Quando) UltimiDaControllare
    {
        // Reads under the same lock that PubblicaDaControllare writes under, so the four fields of
        // the tuple are always seen together from one publication, never half old and half new.
        get { using (_daControllareLock.EnterScope()) return _daControllare; }
    }

    //Resta, ogni istante, il conto dell'ultimo lotto letto dal registro.
    public static void PubblicaDaControllare(int errori, int volte, int daSistemare)
    {
        // Only the assignment sits inside the lock; the diary update and the change notification
        // run outside it, so a handler that reads UltimiDaControllare cannot deadlock on this
        // lock.
        using (_daControllareLock.EnterScope())
            _daControllare = (errori, volte, daSistemare, DateTime.UtcNow);

        //Il conto vale quanto la lettura da cui viene: se la lettura non ha ancora finito
        //(volte = -1), il punto del diario aspetta quella successiva.
        if (volte >= 0)
            MisureDelGiorno.PubblicaErrori(volte);

        // A failing subscriber is logged and swallowed: the count is already stored, and one
        // broken view must not make the publisher fail.
        try { AvvisaCambiato?.Invoke(); }
        catch (Exception ex) { Log.Warn("errori", "avviso del conto da controllare: " + ex.Message); }
    }

    //Riporta il conto a "non fatto ancora".
    internal static void DimenticaDaControllare()
    {
        // Back to the same sentinel as the field initializer: -1 errors and -1 times mean "not
        // done yet", zero to fix, and a default timestamp.
        using (_daControllareLock.EnterScope())
            _daControllare = (-1, -1, 0, default);
    }

    //Raggruppa per chiave (fonte, codice, servizio, programma). Tiene i gruppi ripetuti almeno
    //`minimo` volte, quelli seri con una cura e quelli "attenzione", ordinati per frequenza.
    public static List<GruppoErrori> Gruppi(IEnumerable<SystemEvent> eventi, int minimo = RipetizioniMinime, int massimo = GruppiMassimi,
        Func<string, string>? nomeInterno = null)
    {
        var gruppi = (eventi ?? Enumerable.Empty<SystemEvent>())
            .Where(e => e != null && !string.IsNullOrWhiteSpace(e.Source))
            .GroupBy(e => ChiaveDi(e), StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // The first event of the group stands for the whole group: source, code,
                // assessment and the catalogue entry come from it, while Volte sums every event
                // and UltimoEvento takes the latest.
                var e = g.First();
                var voce = ErroriDiWindows.Per(e.Source, e.EventId);
                var servizio = ServizioDallEvento(e);
                // The readable service name is looked up only when the event names a service and a
                // lookup is given; a null from the lookup becomes empty, which later makes
                // argument-bearing fixes stay silent.
                var nomeServizio = servizio.Length > 0 && nomeInterno != null ? (nomeInterno(servizio) ?? "") : "";
                return new GruppoErrori
                {
                    Source = e.Source.Trim(),
                    EventId = e.EventId,
                    Servizio = servizio,
                    Programma = ProgrammaDelGenerico(e),
                    NomeServizio = nomeServizio,
                    Volte = g.Sum(x => x.Ripetute),
                    UltimoEvento = g.Max(x => x.Time),
                    Assessment = e.Assessment,
                    AssessmentLabel = e.AssessmentLabel,
                    Reason = voce != null ? (voce.Perche.Length > 0 ? voce.Significato + " " + voce.Perche : voce.Significato) : e.AssessmentReason,
                    CosaFare = voce != null ? voce.CosaFare : "",
                    Risoluzione = RisoluzionePer(voce, g.Sum(x => x.Ripetute), g.Select(x => x.Message), e.EventId, nomeServizio),
                    SerioConCura = voce != null && voce.Gravita == "serio" && voce.Risoluzione.Length > 0,
                };
            })
            .Where(g => g.Volte >= minimo || g.SerioConCura || ContaAncheUnaVolta(g.Assessment))
            .OrderByDescending(g => g.Volte)
            .ThenBy(g => g.Source, StringComparer.OrdinalIgnoreCase)
            .ToList();

        //Al massimo `massimo` gruppi, più quelli seri con una cura.
        gruppi = gruppi.Where((g, i) => i < massimo || g.SerioConCura).ToList();

        //Due gruppi con lo stesso nome leggibile si distinguono dal codice.
        foreach (var doppioni in gruppi.GroupBy(g => g.NomeLeggibile, StringComparer.Ordinal).Where(x => x.Count() > 1))
            foreach (var g in doppioni)
                g.Distinzione = " · " + Loc.T("codice {0}", "code {0}", g.EventId);

        //La barra del gruppo più frequente è lunga BarraMassima, le altre in proporzione, mai sotto 6 pixel.
        var massimoVolte = gruppi.Count > 0 ? gruppi.Max(g => g.Volte) : 0;
        // Bars are relative to the most frequent group, e.g. with 40 at the top and BarraMassima
        // 140, a group of 10 gets 35 px and a group of 1 gets 3.5 raised to the 6 px floor. With
        // no groups, or a top count of zero, every bar is 0.
        foreach (var g in gruppi)
            g.BarraPixel = massimoVolte <= 0 ? 0 : Math.Max(6, (double)g.Volte / massimoVolte * BarraMassima);

        // Groups are returned already filtered, capped and ordered by count, then by source, with
        // Distinzione and BarraPixel filled in.
        return gruppi;
    }

    /// <summary>
    /// Picks the fix key for a group: empty when the entry has no fix or the group happened fewer
    /// than RisoluzioneDaVolte times. Event 7001 always uses the dependency family in place of the
    /// entry's own.
    /// </summary>
    public static string RisoluzionePer(VoceErrore? voce, int volte, IEnumerable<string> messaggi, int eventId = 0, string nomeServizio = "")
    {
        if (voce == null || voce.Risoluzione.Length == 0) return "";
        if (volte < voce.RisoluzioneDaVolte) return "";
        //Le famiglie con argomento vogliono il nome del servizio nella chiave.
        if (Array.IndexOf(CatalogoRisoluzioni.FamiglieConArgomento, voce.Risoluzione) >= 0)
            //Senza il nome del servizio non c'è nulla per cui risolvere: meglio tacere che una voce con le {0} non compilate.
            return string.IsNullOrWhiteSpace(nomeServizio) ? ""
                : ChiaviRisoluzione.Servizio(eventId == 7001
                    ? "servizio.dipendenza" : voce.Risoluzione, nomeServizio);

        // Only the blue-screen entry looks inside the messages; every other entry keeps its fixed
        // fix.
        if (voce.Chiave != "schermata-blu") return voce.Risoluzione;

        // The first message whose stop code maps to a family with a cure wins; if none does, the
        // generic blue-screen fix is kept.
        foreach (var messaggio in messaggi ?? Enumerable.Empty<string>())
        {
            var cura = CuraPerLoStopCode(messaggio);
            if (cura.Length > 0) return cura;
        }
        return voce.Risoluzione;
    }

    //Un gruppo "attenzione" si mostra anche se è capitato una volta sola.
    public static bool ContaAncheUnaVolta(string gravita) => gravita == "attenzione";

    //I gruppi della pagina degli errori: prima il peso delle aree, poi gli eventi isolati, poi i gruppi.
    public static IList<GruppoErrori> GruppiDellaPagina(
        IReadOnlyCollection<SystemEvent>? errori, Func<string, string>? nomeInterno = null)
    {
        //Decide il peso di ogni evento una volta sola qui, non in ogni vista che lo legge.
        foreach (var e in errori ?? Array.Empty<SystemEvent>()) GiudizioDelleAree.Applica(e);
        // Must run before Gruppi: it can turn single "verifica" events into "info", which changes
        // which groups pass the filter.
        UnaVoltaSola(errori);
        return Gruppi(errori, RipetizioniMinime, GruppiMassimi, nomeInterno);
    }

    //Un evento "verifica" capitato meno di `minimo` volte scende a "info": sotto quella soglia
    //non è successo "spesso".
    public static void UnaVoltaSola(IEnumerable<SystemEvent>? eventi, int minimo = 2)
    {
        // The events are materialized once because they are both counted and modified; the
        // assessment changes are made on the caller's own objects.
        var v = (eventi ?? Enumerable.Empty<SystemEvent>()).Where(e => e != null).ToList();
        // An event with Ripetute of zero or less still counts as one occurrence here, whereas
        // Gruppi sums Ripetute as it is.
        var volte = v.GroupBy(e => ChiaveDi(e), StringComparer.OrdinalIgnoreCase)
                     .ToDictionary(g => g.Key, g => g.Sum(e => Math.Max(1, e.Ripetute)), StringComparer.OrdinalIgnoreCase);

        foreach (var e in v)
        {
            if (e.Assessment != "verifica") continue;
            // The key is always present, since the dictionary was built with the same key function
            // over the same list.
            if (volte[ChiaveDi(e)] >= minimo) continue;

            //Mai se la voce lo dice serio e sa curarlo.
            var voce = ErroriDiWindows.Per(e.Source, e.EventId);
            if (voce != null && voce.Gravita == "serio" && voce.Risoluzione.Length > 0) continue;

            e.Assessment = "info";
            e.AssessmentLabel = ParoleDegliStati.DaSapere;
            e.AssessmentReason = Loc.T("Capitato una volta sola negli ultimi 7 giorni: conta se si ripete.", "Happened only once in the last 7 days: it matters if it happens again.")
                + (string.IsNullOrWhiteSpace(e.AssessmentReason) ? "" : " " + e.AssessmentReason);
        }
    }

    //La stessa chiave dello stato degli errori (ignorati e sistemati).
    public static string ChiaveDi(SystemEvent e)
        => e == null ? "" : StatoErroriService.Chiave((e.Source ?? "").Trim(), e.EventId, ServizioDallEvento(e), ProgrammaDelGenerico(e));

    //Il programma nominato nel messaggio dei "generici" (.NET Runtime, Application Error,
    //Windows Error Reporting): il primo nome che finisce in ".exe", in minuscolo.
    public static string ProgrammaDelGenerico(SystemEvent? e)
    {
        if (e == null) return "";
        var source = e.Source.Trim();
        if (!source.Equals(".NET Runtime", StringComparison.OrdinalIgnoreCase)
            && !source.Equals("Application Error", StringComparison.OrdinalIgnoreCase)
            && !source.Equals("Windows Error Reporting", StringComparison.OrdinalIgnoreCase))
            return "";
        // Takes the first run of word characters, spaces, dots or hyphens that ends in ".exe", so
        // a leading phrase may be swallowed and then lowercased. The result is part of the
        // grouping key.
        var m = Regex.Match(e.Message ?? "", @"[\w .\-]+\.exe", RegexOptions.IgnoreCase);
        return m.Success ? m.Value.Trim().ToLowerInvariant() : "";
    }

    //Il servizio o il programma nominato nelle proprietà dell'evento, per raggruppare e trovare il
    //nome leggibile. Le fonti si riconoscono in inglese e in italiano; il posto si sceglie per codice
    //evento, non per parola.
    public static string ServizioDallEvento(SystemEvent? e)
    {
        if (e == null || e.Proprieta == null || e.Proprieta.Count == 0) return "";
        var fonte = (e.Source ?? "").ToLowerInvariant();
        // A crash with code 1000 or a hang with code 1002, from an English or Italian source name.
        // The match is a substring test on the lowercased source.
        var generico = ((fonte.Contains("application error") || fonte.Contains("errore applicazione")) && e.EventId == 1000)
                      || ((fonte.Contains("application hang") || fonte.Contains("blocco applicazione")) && e.EventId == 1002);
        if (!generico && !fonte.Contains("service control manager") && !fonte.Contains("gestione controllo servizi")) return "";

        // For service-manager events 7009 and 7011 the name sits in the second property; for every
        // other code, and for generic crashes, it sits in the first.
        var pos = generico || (e.EventId != 7009 && e.EventId != 7011) ? 0 : 1;
        if (e.Proprieta.Count <= pos) return "";
        var nome = (e.Proprieta[pos] ?? "").Trim();
        //Nei generici la prima posizione può portarsi dietro altro testo: si tiene il nome del programma
        if (generico && (nome.Contains(':') || nome.Contains(',') || nome.Contains(' ') || nome.Length > 80))
        {
            var m = NomeExe.Match(nome);
            nome = m.Success ? m.Groups[1].Value.Trim() : "";
        }
        // Empty names, names over 80 characters and all-digit values are rejected so they never
        // become a grouping key.
        if (nome.Length > 80 || nome.Length == 0 || nome.All(char.IsDigit)) return "";
        return nome;
    }

    /// <summary>
    /// Takes the first eight-digit hex code in the message; the family comes from
    /// DottoreSchermataBlu and only some families map to a fix.
    /// </summary>
    public static string CuraPerLoStopCode(string? messaggio)
    {
        if (string.IsNullOrEmpty(messaggio)) return "";
        var m = NumeroStopCode.Match(messaggio);
        return m.Success ? CuraPerLaFamiglia(DottoreSchermataBlu.CausaDalCodice(m.Value)) : "";
    }

    //Le sole famiglie di schermata blu che hanno una cura: il resto non ne ha.
    public static string CuraPerLaFamiglia(string? famiglia) => famiglia switch
    {
        "memoria" => "memoria.diagnosi",
        "disco" => "disco.verifica",
        "video" or "driver" => "dispositivi.apri",
        _ => ""
    };

    //Una riga sull'andamento degli errori negli ultimi giorni del diario.
    public static string NotaDiario(IEnumerable<DiarioPoint> punti, int cap = 10000, int finestraGiorni = 7)
    {
        // With no error baseline set, daGiorno is empty and every valid day is kept.
        var daGiorno = LineaDiBaseErrori.Da?.ToString("yyyy-MM-dd") ?? "";
        var storia = (punti ?? Enumerable.Empty<DiarioPoint>())
                     .Where(p => p != null && p.Errors7d >= 0 && !string.IsNullOrEmpty(p.Date))
                     //I giorni fino alla linea di base degli errori, compresa, non contano.
                     .Where(p => daGiorno.Length == 0 || string.CompareOrdinal(p.Date, daGiorno) > 0)
                     .OrderBy(p => p.Date, StringComparer.Ordinal).ToList();
        // Only the most recent finestraGiorni days are kept, e.g. 10 days with a window of 7 keeps
        // the last 7.
        if (storia.Count > finestraGiorni) storia = storia.Skip(storia.Count - finestraGiorni).ToList();
        if (storia.Count == 0) return "";
        if (storia.Count == 1) return Loc.T("Prima registrazione: {0} negli ultimi 7 giorni.", "First record: {0} in the last 7 days.", Conteggio(storia[0].Errors7d, cap));

        //Ogni giorno si misura col proprio tetto: tutti al tetto vuol dire sempre pieni.
        if (storia.All(p => p.Errors7d >= TettoDelGiorno(p.Date, cap)))
            return Loc.T("Da {1} giorni sempre {0}+: non è un picco isolato di oggi.", "{0}+ every day for {1} days: not just a spike today.",
                TettoDelGiorno(storia[storia.Count - 1].Date, cap), storia.Count);

        // When several days tie, the first in date order is taken, so its own daily cap is the one
        // used for display.
        var min = storia.OrderBy(p => p.Errors7d).First();
        var max = storia.OrderByDescending(p => p.Errors7d).First();
        var piuPochi = min.Errors7d;
        var piuTanti = max.Errors7d;
        // Differing extremes print a range; equal extremes mean every day had the same count.
        if (piuPochi != piuTanti)
            return Loc.T("Negli ultimi {0} giorni: da {1} a {2}.", "Over the last {0} days: from {1} to {2}.", storia.Count,
                Conteggio(piuPochi, TettoDelGiorno(min.Date, cap)), Conteggio(piuTanti, TettoDelGiorno(max.Date, cap)));
        return Loc.T("Stabili: {0} per {1} giorni.", "Stable: {0} for {1} days.", Conteggio(piuPochi, TettoDelGiorno(min.Date, cap)), storia.Count);
    }

    //Il lavoro in sospeso: gruppi "da sistemare" e "da guardare" non ancora fatti.
    public static (int Gruppi, int Volte, int DaSistemare) DaGuardare(IEnumerable<GruppoErrori> gruppi,
        Func<GruppoErrori, bool> fatto)
    {
        var da = (gruppi ?? Enumerable.Empty<GruppoErrori>())
            .Where(g => g != null && !fatto(g) && (g.Livello == "da-sistemare" || g.Livello == "da-guardare"))
            .ToList();
        return (da.Count, da.Sum(g => Math.Max(1, g.Volte)), da.Count(g => g.Livello == "da-sistemare"));
    }

    //Fatto: ignorato, oppure sistemato e non ricaduto dopo.
    public static Func<GruppoErrori, bool> FattoSecondo(StatoErroriService stato) =>
        g =>
        {
            if (stato == null) return false;
            if (stato.EIgnorato(g.Chiave)) return true;
            var sistemato = stato.SistematoDi(g.Chiave);
            return sistemato != null && !StatoErroriService.ERicaduta(sistemato, g.UltimoEvento);
        };

    public static (int Gruppi, int Volte, int DaSistemare) DaGuardareDalRegistro(
        IEnumerable<SystemEvent> eventi, Func<string, string> nomeInterno, StatoErroriService stato)
    {
        var v = (eventi ?? Enumerable.Empty<SystemEvent>()).Where(e => e != null).ToList();
        foreach (var e in v) GiudizioDelleAree.Applica(e);   //peso dell'area prima di classificare
        UnaVoltaSola(v);
        return DaGuardare(Gruppi(v, nomeInterno: nomeInterno), FattoSecondo(stato));
    }

    //Il conto del cartellino "Errori di Windows". Se gli errori sono zero, lo dice a parole.
    public static string ErroriEVolte(int errori, int volte) =>
        errori <= 0 ? Loc.T("nessun errore da controllare", "no errors to check")
                    : Loc.N(errori, "1 errore", "{0} errori", "1 error", "{0} errors") + ", " + Loc.N(volte, "1 volta", "{0} volte", "1 time", "{0} times");

    /// <summary>
    /// Status line after a read: zero in total wins over the other counts, then fix and check are
    /// combined as available.
    /// </summary>
    public static string RigaDiStato(int totale, int daSistemare, int daGuardare)
    {
        if (totale <= 0) return Loc.T("Nessun errore negli ultimi 7 giorni.", "No errors in the last 7 days.");
        var sistemare = daSistemare == 1 ? Loc.T("una cosa da sistemare", "one thing that needs fixing") : Loc.T("{0} cose da sistemare", "{0} things that need fixing", daSistemare);
        var controllare = daGuardare == 1 ? ParoleDegliStati.ConteggioDaControllare(1) : ParoleDegliStati.ConteggioDaControllare(daGuardare);
        if (daSistemare > 0 && daGuardare > 0) return Loc.T("Lettura finita: {0}, {1}.", "Read complete: {0}, {1}.", sistemare, controllare);
        if (daSistemare > 0) return Loc.T("Lettura finita: {0}.", "Read complete: {0}.", sistemare);
        if (daGuardare > 0) return Loc.T("Lettura finita: niente da sistemare, {0}.", "Read complete: nothing to fix, {0}.", controllare);
        return Loc.T("Lettura finita: niente che richieda attenzione.", "Read complete: nothing needs attention.");
    }

    /// <summary>
    /// Counts at or over the cap are shown as the cap with a plus, e.g. 10000 becomes "10000+".
    /// </summary>
    public static string Conteggio(int valore, int cap = 10000) => valore >= cap ? cap + "+" : valore.ToString();

    //Prima del 2026-08-27 il tetto dei conti era 100; da quel giorno vale il tetto di oggi.
    public const int TettoStorico = 100;
    /// <summary>
    /// Days dated before this one were counted with TettoStorico, so their values are compared
    /// against 100, not against today's cap.
    /// </summary>
    static readonly DateTime GiornoDelTettoNuovo = new(2026, 8, 27);

    /// <summary>
    /// A date that does not parse as yyyy-MM-dd gets today's cap.
    /// </summary>
    public static int TettoDelGiorno(string data, int tettoDiOggi)
        => DateTime.TryParseExact(data, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.None, out var d) && d < GiornoDelTettoNuovo
            ? TettoStorico : tettoDiOggi;

    //Una riga per le riparazioni: prima le chiusure di servizi, poi gli eventi "da sistemare", poi il resto.
    public static string DiagnosiRiparazione(IEnumerable<SystemEvent>? eventi)
    {
        // A null list gives an empty line, but an empty list gives the "no errors" sentence.
        if (eventi == null) return "";
        var ev = eventi.Where(e => e != null).ToList();
        if (ev.Count == 0)
            return Loc.T("Negli ultimi 7 giorni il registro eventi di Windows non ha errori: nessun segnale che richieda una riparazione adesso.", "In the last 7 days the Windows event log has no errors: no signal calling for a repair right now.");
        // Service terminations take priority over "attenzione" events, which take priority over
        // the plain count; only one sentence is ever returned.
        int servizi = ev.Count(e => e.Source != null && e.Source.IndexOf("Service Control Manager", StringComparison.OrdinalIgnoreCase) >= 0);
        int attenzione = ev.Count(e => e.Assessment == "attenzione");
        if (servizi > 0)
            return Loc.N(servizi, "Negli ultimi 7 giorni: 1 chiusura imprevista di un servizio nel registro eventi di Windows. Un controllo dei file di sistema (SFC) può essere utile; per il dettaglio vedi Riparazioni, scheda Errori di Windows.", "Negli ultimi 7 giorni: {1} chiusure impreviste di servizi nel registro eventi di Windows. Un controllo dei file di sistema (SFC) può essere utile; per il dettaglio vedi Riparazioni, scheda Errori di Windows.",
                "In the last 7 days: 1 unexpected service termination in the Windows event log. A system file check (SFC) may help; for details see Repairs, Windows errors tab.", "In the last 7 days: {1} unexpected service terminations in the Windows event log. A system file check (SFC) may help; for details see Repairs, Windows errors tab.", Conteggio(servizi));
        if (attenzione > 0)
            return Loc.N(attenzione, "Negli ultimi 7 giorni: 1 evento del registro eventi che BraleTra considera “Da sistemare”. Conviene guardarlo in Riparazioni, scheda Errori di Windows, prima di riparare alla cieca.", "Negli ultimi 7 giorni: {0} eventi del registro eventi che BraleTra considera “Da sistemare”. Conviene guardarli in Riparazioni, scheda Errori di Windows, prima di riparare alla cieca.",
                "In the last 7 days: 1 event in the event log that BraleTra rates as “Needs fixing”. Worth checking in Repairs, Windows errors tab, before repairing blindly.", "In the last 7 days: {0} events in the event log that BraleTra rates as “Needs fixing”. Worth checking in Repairs, Windows errors tab, before repairing blindly.");
        return Loc.N(ev.Count, "Negli ultimi 7 giorni: 1 evento nel registro eventi, non grave. Questi strumenti servono quando qualcosa non va: nessun segnale li richiede adesso.", "Negli ultimi 7 giorni: {1} eventi nel registro eventi, nessuno grave. Questi strumenti servono quando qualcosa non va: nessun segnale li richiede adesso.",
            "In the last 7 days: 1 event in the event log, not serious. These tools are for when something is wrong: no signal calls for them right now.", "In the last 7 days: {1} events in the event log, none serious. These tools are for when something is wrong: no signal calls for them right now.", Conteggio(ev.Count));
    }

    /// <summary>
    /// The initial value matches DimenticaDaControllare; it is read and written only under
    /// _daControllareLock.
    /// </summary>
    static (int Errori, int Volte, int DaSistemare, DateTime Quando) _daControllare = (-1, -1, 0, default);
    static readonly Lock _daControllareLock = new();

    //Avvisa chi mostra il conto da controllare che è cambiato.
    internal static Action? AvvisaCambiato;

    /// <summary>
    /// These match the defaults of Gruppi (minimo 2, massimo 5).
    /// </summary>
    public const int RipetizioniMinime = 2;
    public const int GruppiMassimi = 5;
    public const double BarraMassima = 140;

    /// <summary>
    /// The negative lookahead stops the match at ".exe" when no letter or digit follows, so ".exec"
    /// or ".exe2" do not count.
    /// </summary>
    static readonly Regex NomeExe = new(@"([A-Za-z0-9_\-\.\(\)]+\.exe)(?![A-Za-z0-9])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex NumeroStopCode = new(@"0x[0-9A-Fa-f]{8}", RegexOptions.Compiled);
}
