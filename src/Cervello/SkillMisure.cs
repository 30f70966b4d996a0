/*
 * Answers an open question about the computer's current state. It works out which readings the
 * sentence asks for, reads them all in one call and turns each into an answer. The single step
 * Leggi recognises readings through MappaMisure and falls back to disk space, memory and
 * temperature when none is named. It keeps at most three, ORs their sensor flags and asks the
 * context's tools once for a MisureAdesso snapshot. Una then routes each reading key to its own
 * builder, which works only from that snapshot, and Insieme merges several results. Builders share
 * Detto to create results and ConLaCatena to append meaning and advice lines without repeats.
 */
namespace BraleTra.Cervello;

/// <summary>
/// Risponde a una domanda aperta su cosa stia succedendo in questo momento
/// sul computer: qual e' la temperatura, chi sta consumando, quanto spazio
/// resta. Legge tutto da zero, una volta, in un unico giro.
/// </summary>
public sealed class SkillMisure : ISkill
{
    /// <summary>
    /// Al massimo tre misure per risposta: oltre, il resoconto diventa un elenco.
    /// </summary>
    private const int MisureMassime = 3;

    /// <summary>
    /// Caps on how many rows the startup list and the error list show; longer lists end with an
    /// "and N more" line, e.g. 15 startup programs show 12 rows plus "… and 3 more".
    /// </summary>
    private const int ElencoAvvioMassimo = 12;
    private const int ElencoErroriMassimo = 6;

    // I tre valori guardati quando la domanda non ne nomina nessuno.
    private static readonly string[] GiroBreve = { "spazio", "memoria", "temperatura" };

    public string Chiave => "misure";
    public string Nome => BraleTra.Helpers.Loc.T("Misure in tempo reale", "Live readings");
    public string Descrizione => BraleTra.Helpers.Loc.T("Leggo dal computer, in questo momento, il dato che mi chiedi.", "I read the figure you ask for off the computer, right now.");
    public string Icona => "Gauge24";
    /// <summary>
    /// Schermata is empty and IntentiChiamanti is an empty array, so this skill names no screen of
    /// its own and no calling intents.
    /// </summary>
    public string Schermata => "";

    public string[] IntentiChiamanti => System.Array.Empty<string>();

    /// <summary>
    /// The offer text is the same whatever the state: the StatoPc argument is never read.
    /// </summary>
    public string Proposta(StatoPc stato)
    {
        return BraleTra.Helpers.Loc.T("Posso leggere i valori di adesso: temperatura, consumi, spazio.", "I can read the values right now: temperature, usage, space.");
    }

    public List<PassoSkill> Passi(ContestoSkill contesto)
    {
        // Exactly one step, marked Verde, whose Esegui delegate is Leggi; all the work of the
        // skill happens in that single call.
        return new List<PassoSkill>
        {
            new()
            {
                Chiave = "misure.leggi",
                Etichetta = BraleTra.Helpers.Loc.T("Leggo il valore adesso", "Reading the value now"),
                Avanzamento = BraleTra.Helpers.Loc.T("Sto leggendo il valore in questo momento…", "Reading the value right now…"),
                Livello = LivelloPasso.Verde,
                Esegui = Leggi
            }
        };
    }

    // --- Il passo ---------------------------------------------------------

    private static EsitoPasso Leggi(ContestoSkill c)
    {
        // Without tools nothing can be read, so the step fails and stops. The same failure is
        // returned below when the reading throws or yields null.
        if (c.Attrezzi is null) return NonSonoRiuscito();

        // A null sentence is read as empty, which recognises no readings and so leads into the
        // short tour.
        var voci = MappaMisure.RiconosciTutte(c.Frase ?? "");
        // Kept because it changes how the answer is assembled at the end. A short tour always goes
        // through Insieme, so the introductory sentence is added even if only one reading produced
        // a result.
        bool giroBreve = voci.Count == 0;
        // Each GiroBreve key is looked up in Misurabili and its first match is added in GiroBreve
        // order. A key missing from Misurabili is simply skipped, so the tour can hold fewer than
        // three readings.
        if (giroBreve)
        {
            // Nessuna misura riconosciuta: non ci si arrende, si guardano i
            // tre valori che contano: il posto, la memoria e la temperatura.
            foreach (var chiaveGiro in GiroBreve)
                foreach (var v in MappaMisure.Misurabili)
                    if (v.Chiave == chiaveGiro) { voci.Add(v); break; }
        }
        // Keeps the first three in recognition order. For example, a sentence naming four readings
        // keeps only the first three returned by RiconosciTutte, and the fourth is never read.
        if (voci.Count > MisureMassime) voci = voci.GetRange(0, MisureMassime);

        // Starts from Nessuna and ORs in each kept reading's sensor flag, so one LeggiMisure call
        // fetches everything the kept readings need. Two readings sharing a sensor (such as
        // consumi and cpu) ask for it only once.
        Misure sensori = Misure.Nessuna;
        foreach (var v in voci) sensori |= v.Sensore;

        MisureAdesso? m;
        // Any exception from the reading is swallowed and treated like a null snapshot, so the
        // user gets the "couldn't read" answer instead of an error.
        try { m = c.Attrezzi.LeggiMisure(sensori); }
        catch { m = null; }
        if (m is null) return NonSonoRiuscito();

        var esiti = new List<EsitoPasso>();
        foreach (var v in voci)
        {
            // Every kept reading is built from the same snapshot. Keys Una doesn't know return
            // null and are dropped. The sentence is passed along for readings that look for a name
            // in it.
            var e = Una(v.Chiave, m, c.Frase);
            if (e is not null) esiti.Add(e);
        }

        // If no key produced a result the user is asked to rephrase. A single result from named
        // readings is returned as is. Anything else, including any short tour, is merged by
        // Insieme.
        if (esiti.Count == 0) return NonHoCapito();
        if (esiti.Count == 1 && !giroBreve) return esiti[0];
        return Insieme(esiti, giroBreve);
    }

    /// <summary>
    /// Maps a reading key to its builder. "consumi" and "cpu" share the same builder, and internet
    /// speed ignores the snapshot and measures on its own. An unknown key gives null, which Leggi
    /// drops.
    /// </summary>
    private static EsitoPasso? Una(string chiave, MisureAdesso m, string frase)
    {
        switch (chiave)
        {
            case "temperatura": return Temperatura(m);
            case "consumi": return Consumi(m);
            case "cpu": return Consumi(m);
            case "memoria": return Memoria(m);
            case "spazio": return Spazio(m);
            case "batteria": return Batteria(m);
            case "velocita-internet": return VelocitaInternet();
            case "avvio-elenco": return ProgrammiAvvio(m, frase);
            case "sospetti": return Sospetti(m);
            case "periferiche": return Periferiche(m, frase);
            case "attivazione": return Attivazione(m);
            case "crash": return Crash(m, frase);
            case "accensione": return Accensione(m);
            case "errori-elenco": return ErroriDiWindowsElenco(m);
            case "servizi": return Servizi(m);
            default: return null;
        }
    }

    // --- I passi per singola misura --------------------------------------

    private static EsitoPasso Servizi(MisureAdesso m)
    {
        // A negative count marks the services as unreadable, and zero means every watched service
        // runs. Otherwise the count itself, not the length of the Servizi list, chooses singular
        // or plural wording in the headline below.
        if (m.ServiziNonInEsecuzione < 0)
            return Detto(BraleTra.Helpers.Loc.T("Non riesco a leggere lo stato dei servizi di Windows.", "I can't read the state of the Windows services."), "");

        if (m.ServiziNonInEsecuzione == 0)
            return Detto(BraleTra.Helpers.Loc.T("I servizi importanti di Windows (audio, rete, pianificazione, registro eventi e, se c'è una stampante, la coda di stampa) sono tutti in esecuzione.", "The important Windows services (audio, network, scheduler, event log and, if there's a printer, the print queue) are all running."), BraleTra.Helpers.Loc.T("0 servizi fermi", "0 stopped services"));

        var righe = new List<string>();
        // A null list is walked as empty and null entries are skipped, so the headline can report
        // stopped services even when no detail rows come out. Each row tells a disabled service
        // apart from one that is merely stopped.
        foreach (var s in m.Servizi ?? new List<ServizioFermo>())
        {
            if (s is null) continue;
            righe.Add(s.Disattivato
                ? BraleTra.Helpers.Loc.T("{0}: disattivato, non può partire nemmeno quando serve ({1}).", "{0}: disabled, it can't start even when needed ({1}).", new object[] { s.Nome, s.CosaServe })
                : BraleTra.Helpers.Loc.T("{0}: fermo, con l'impostazione predefinita parte da solo ({1}).", "{0}: stopped, by default it starts on its own ({1}).", new object[] { s.Nome, s.CosaServe }));
        }

        var esito = Detto(
            m.ServiziNonInEsecuzione == 1
                ? BraleTra.Helpers.Loc.T("Un servizio importante di Windows non è in esecuzione. In Riparazioni (Controllo completo) ha il suo pulsante: Ripara se è fermo, Riattiva se è disattivato.", "One important Windows service isn't running. In Repairs (Full check) it has its own button: Repair if stopped, Re-enable if disabled.")
                : BraleTra.Helpers.Loc.T("{0} servizi importanti di Windows non sono in esecuzione. In Riparazioni (Controllo completo) ognuno ha il suo pulsante: Ripara se è fermo, Riattiva se è disattivato.", "{0} important Windows services aren't running. In Repairs (Full check) each has its own button: Repair if stopped, Re-enable if disabled.", new object[] { m.ServiziNonInEsecuzione }),
            Numeri.Conta(m.ServiziNonInEsecuzione, BraleTra.Helpers.Loc.T("servizio non in esecuzione", "service not running"), BraleTra.Helpers.Loc.T("servizi non in esecuzione", "services not running")));
        // One row per service is appended, in list order, to the detail list Detto has just
        // created.
        esito.Dettagli.AddRange(righe);
        return esito;
    }

    private static EsitoPasso? CrashDiUnoPreciso(MisureAdesso m, string frase)
    {
        // Looks for a program name in the question. With no name it returns null, and Crash falls
        // back to the general summary.
        string nome = NomeNellaDomanda.Trova(frase ?? "");
        if (nome.Length == 0) return null;

        VoceCrashAdesso? voce = null;
        // The first recorded entry whose name matches the asked name through Combacia is used;
        // later matches are ignored.
        foreach (var v in m.CrashElenco)
            if (NomeNellaDomanda.Combacia(nome, v.Nome)) { voce = v; break; }

        if (voce is not null)
        {
            var righe = new List<string>();
            if (voce.Ultima.Length > 0) righe.Add(BraleTra.Helpers.Loc.T("L'ultima volta: {0}", "Last time: {0}", new object[] { voce.Ultima }));
            // A comma in the versions text is taken to mean several versions, which adds the note
            // that some episodes may concern versions since fixed.
            if (voce.Versioni.Length > 0) righe.Add(BraleTra.Helpers.Loc.T("Versioni coinvolte: {0}{1}", "Versions involved: {0}{1}", new object[] { voce.Versioni, voce.Versioni.Contains(",") ? BraleTra.Helpers.Loc.T(" (più di una: parte di quegli episodi può riguardare versioni già sistemate)", " (more than one: some of those episodes may involve versions already fixed)") : "" }));
            // The period is CrashGiorni, or 30 when that is zero or negative. The day count fills
            // {0}, while {1} and {2} carry the program name and its counted episodes; for example
            // 7 days and 3 episodes use the many-days wording.
            return Detto(
                BraleTra.Helpers.Loc.N(m.CrashGiorni > 0 ? m.CrashGiorni : 30,
                    "Nell'ultimo giorno {1} risulta essersi chiuso da solo o bloccato {2}.",
                    "Negli ultimi {0} giorni {1} risulta essersi chiuso da solo o bloccato {2}.",
                    "In the last day {1} shows as having closed by itself or frozen {2}.",
                    "In the last {0} days {1} shows as having closed by itself or frozen {2}.",
                    new object[] { voce.Nome, Numeri.Conta(voce.Episodi, BraleTra.Helpers.Loc.T("volta", "time"), BraleTra.Helpers.Loc.T("volte", "times")) }),
                voce.Nome + ": " + Numeri.Conta(voce.Episodi, BraleTra.Helpers.Loc.T("volta", "time"), BraleTra.Helpers.Loc.T("volte", "times")), righe);
        }

        // The name is known but no entry matched, so the reply uses the name as extracted from the
        // question rather than a recorded one.
        string racconto = BraleTra.Helpers.Loc.N(m.CrashGiorni > 0 ? m.CrashGiorni : 30,
            "Di {1} non risulta nessun episodio nell'ultimo giorno: né chiusure improvvise né blocchi.",
            "Di {1} non risulta nessun episodio negli ultimi {0} giorni: né chiusure improvvise né blocchi.",
            "For {1} there's no episode on record in the last day: no unexpected closures, no freezes.",
            "For {1} there's no episode on record in the last {0} days: no unexpected closures, no freezes.",
            new object[] { nome });
        var dettagli = new List<string>();
        // When a different program has recorded episodes, the story says the episodes concern that
        // program, and a detail row adds its count and, if known, its last date.
        if (m.CrashProgramma.Length > 0 && m.CrashProgrammaEpisodi > 0)
        {
            racconto += BraleTra.Helpers.Loc.T(" Gli episodi registrati riguardano {0}, non quello che hai chiesto.", " The episodes on record involve {0}, not the one you asked about.", new object[] { m.CrashProgramma });
            dettagli.Add(m.CrashProgramma + ": " + Numeri.Conta(m.CrashProgrammaEpisodi, BraleTra.Helpers.Loc.T("volta", "time"), BraleTra.Helpers.Loc.T("volte", "times")) + (m.CrashProgrammaUltima.Length > 0 ? BraleTra.Helpers.Loc.T(", l'ultima il {0}", ", the last on {0}", new object[] { m.CrashProgrammaUltima }) : ""));
        }
        return Detto(racconto, "", dettagli);
    }

    private static EsitoPasso Accensione(MisureAdesso m)
    {
        var altri = new List<string>();
        // Copied into a fresh list so the rows appended below don't change the snapshot's own
        // list; a null list starts empty.
        if (m.AccensioneAltri is not null) altri.AddRange(m.AccensioneAltri);

        // The total startup time prefixes the story only when positive; otherwise the story starts
        // directly with the heaviest program.
        var durata = m.AccensioneSecondi > 0
            ? BraleTra.Helpers.Loc.T("L'ultima accensione è durata {0}. ", "The last startup took {0}. ", new object[] { BraleTra.Services.AvvioStorico.FormattaDurata(m.AccensioneSecondi) })
            : "";

        // No usable per-program figure. With a known duration the answer gives it and says the
        // breakdown isn't accessible; without one it says the log needs administrator rights or
        // may be off.
        if (m.AccensioneChi.Length == 0 || m.AccensioneChiSecondi <= 0)
        {
            if (durata.Length > 0)
                return Detto(durata + BraleTra.Helpers.Loc.T("Non riesco però a vedere quali programmi rallentano "
                    + "l'accensione: Windows registra questo dettaglio in un registro che da qui "
                    + "non è accessibile.", "I can't see which programs slow down startup, though: Windows records that detail in a log that isn't accessible from here."),
                    BraleTra.Helpers.Loc.T("{0} di accensione", "{0} of startup", new object[] { BraleTra.Services.AvvioStorico.FormattaDurata(m.AccensioneSecondi) }));
            return Detto(BraleTra.Helpers.Loc.T("Il conto dell'accensione non riesco a leggerlo su questo computer: "
                + "i secondi per programma li scrive Windows in un registro che richiede i "
                + "permessi di amministratore, e a volte è proprio spento.", "I can't read the startup breakdown on this computer: Windows writes the per-program seconds in a log that needs administrator permissions, and sometimes it's simply off."), "");
        }

        // {2} becomes the "measured over N startups" clause only when the heaviest program was
        // seen in more than one startup; otherwise the sentence just ends with a full stop.
        string racconto = durata + BraleTra.Helpers.Loc.T("Il più pesante è {0}: ti fa perdere {1} ogni volta che accendi il computer{2}", "The heaviest is {0}: it costs you {1} every time you start the computer{2}", new object[]
        {
            m.AccensioneChi,
            Numeri.Secondi(m.AccensioneChiSecondi),
            m.AccensioneChiEpisodi > 1 ? BraleTra.Helpers.Loc.T(", misurati su {0} accensioni.", ", measured over {0} startups.", new object[] { m.AccensioneChiEpisodi }) : "."
        });
        // Programs flagged as not to be touched get a warning instead of the advice to remove them
        // from startup.
        racconto += m.AccensioneChiNonSiTocca
            ? BraleTra.Helpers.Loc.T(" Questo però non va spento: serve a un componente del computer o alla sua protezione.", " This one shouldn't be turned off, though: it serves a component of the computer or its protection.")
            : BraleTra.Helpers.Loc.T(" Se non ti serve appena acceso puoi toglierlo dall'avvio: resta installato e lo apri quando vuoi tu.", " If you don't need it the moment you turn it on, you can remove it from startup: it stays installed and you open it when you want.");
        // The measured total is mentioned only when it is positive and other programs were
        // measured besides the heaviest one.
        if (m.AccensioneTotale > 0 && altri.Count > 0)
            racconto += BraleTra.Helpers.Loc.T(" In tutto, quelli che ho misurato sommano {0}.", " All together, the ones I measured add up to {0}.", new object[] { Numeri.Secondi(m.AccensioneTotale) });

        // The heaviest program goes last among the details, followed by what ConoscenzaTecnica
        // says about that process.
        altri.Add(m.AccensioneChi + " " + ConoscenzaTecnica.CosEProcessoONota(m.AccensioneChi));

        var esito = Detto(racconto, BraleTra.Helpers.Loc.T("{0}: {1} a ogni accensione", "{0}: {1} at every startup", new object[] { m.AccensioneChi, Numeri.Secondi(m.AccensioneChiSecondi) }), altri);
        // Meaning and advice are keyed on the heaviest program's seconds, not on the total startup
        // time.
        return ConLaCatena("accensione", m.AccensioneChiSecondi, esito);
    }

    /// <summary>
    /// Piu' misure insieme: i racconti uniti in uno, tenendo tutti i dettagli.
    /// </summary>
    private static EsitoPasso Insieme(List<EsitoPasso> esiti, bool giroBreve)
    {
        // Stories are joined with spaces, short facts with a middle-dot separator, and details are
        // concatenated in result order. Empty stories and facts are left out, so the joins contain
        // no empty segments.
        var racconti = new List<string>();
        var fatti = new List<string>();
        var dettagli = new List<string>();
        foreach (var e in esiti)
        {
            if (!string.IsNullOrEmpty(e.Racconto)) racconti.Add(e.Racconto);
            if (!string.IsNullOrEmpty(e.Fatto)) fatti.Add(e.Fatto);
            if (e.Dettagli is not null) dettagli.AddRange(e.Dettagli);
        }

        // Only the short tour gets the opening sentence explaining why three values were read.
        string presenta = giroBreve
            ? BraleTra.Helpers.Loc.T("Non mi hai detto quale valore guardare, quindi ho guardato i tre che contano di più. ", "You didn't say which value to look at, so I looked at the three that matter most. ")
            : "";
        // Riuscita is set to true here because every builder reached through Una returns a
        // successful result from Detto.
        return new EsitoPasso
        {
            Riuscita = true,
            Racconto = presenta + string.Join(" ", racconti),
            Fatto = string.Join("  ·  ", fatti),
            Dettagli = dettagli
        };
    }

    private static EsitoPasso Temperatura(MisureAdesso m)
    {
        // A value of zero or below means there is no readable sensor. The graphics card and fan
        // rows appear only when their values are positive.
        if (m.TemperaturaCpu <= 0)
            return Detto(BraleTra.Helpers.Loc.T("Questo computer non ha un sensore di temperatura leggibile: non riesco a misurare la temperatura.", "This computer has no readable temperature sensor: I can't measure the temperature."), "");

        var righe = new List<string>();
        if (m.TemperaturaGpu > 0) righe.Add(BraleTra.Helpers.Loc.T("Scheda video: {0} gradi", "Graphics card: {0} degrees", new object[] { Num(m.TemperaturaGpu) }));
        if (m.VentolaGiri > 0) righe.Add(BraleTra.Helpers.Loc.T("Ventola più veloce: {0} giri al minuto", "Fastest fan: {0} rpm", new object[] { Num(m.VentolaGiri) }));
        // At 85 degrees or more a reasoning line is added, but only if ConoscenzaTecnica returns a
        // non-empty one for that value.
        if (m.TemperaturaCpu >= 85)
        {
            string ragionamento = ConoscenzaTecnica.RagionamentoTemperatura(m.TemperaturaCpu);
            if (ragionamento.Length > 0) righe.Add(ragionamento);
        }

        // The story is the explanation already carried by the snapshot. This method only adds the
        // short fact and the rows before the meaning and advice chain.
        return ConLaCatena("temperatura", m.TemperaturaCpu, Detto(m.TemperaturaSpiegazione, BraleTra.Helpers.Loc.T("processore a {0} gradi", "processor at {0} degrees", new object[] { Num(m.TemperaturaCpu) }), righe));
    }

    private static EsitoPasso ErroriDiWindowsElenco(MisureAdesso m)
    {
        // A negative count means the event log couldn't be read.
        if (m.ErroriQuanti < 0)
            return Detto(BraleTra.Helpers.Loc.T("Non sono riuscito a leggere il Registro eventi di Windows.", "I wasn't able to read the Windows event log."), "");

        // No errors, or no list to show. A seven-day period reuses the shared seven-day phrase
        // from TestiVitali, and any other period gets its own one-day or many-days wording.
        if (m.ErroriQuanti == 0 || m.ErroriElenco is null || m.ErroriElenco.Count == 0)
        {
            if (m.ErroriGiorni == 7)
                return Detto(BraleTra.Services.TestiVitali.FraseErroriInSetteGiorni(0, false) + BraleTra.Helpers.Loc.T(": il registro è tranquillo.", ": the log is quiet."), BraleTra.Helpers.Loc.T("nessun errore", "no errors"));
            return Detto(BraleTra.Helpers.Loc.N(m.ErroriGiorni,
                "Nell'ultimo giorno Windows non ha registrato nessun errore: il registro è tranquillo.",
                "Negli ultimi {0} giorni Windows non ha registrato nessun errore: il registro è tranquillo.",
                "In the last day Windows logged no errors: the log is quiet.",
                "In the last {0} days Windows logged no errors: the log is quiet."), BraleTra.Helpers.Loc.T("nessun errore", "no errors"));
        }

        // totali counts kinds of error in the list, while ErroriQuanti counts occurrences. For
        // example, 40 occurrences of 10 kinds show 6 rows plus "… and 4 more kinds".
        int totali = m.ErroriElenco.Count;
        int mostrati = Math.Min(totali, ElencoErroriMassimo);

        var righe = new List<string>();
        for (int i = 0; i < mostrati; i++)
        {
            var v = m.ErroriElenco[i];
            string riga = $"  • {v.Fonte} {v.Codice}";
            if (v.Volte > 1) riga += ", " + BraleTra.Helpers.Loc.T("{0} volte", "{0} times", new object[] { v.Volte });
            if (v.Significato.Length > 0) riga += $": {v.Significato}";
            righe.Add(riga);
        }
        if (totali > mostrati) righe.Add("  " + BraleTra.Helpers.Loc.N(totali - mostrati, "… e un altro tipo.", "… e altri {0} tipi.", "… and 1 more kind.", "… and {0} more kinds."));
        // When ErroriNellElenco is a valid count smaller than the total, the list came from only
        // the most recent errors and the note says so. Otherwise, when there are fewer kinds than
        // occurrences, the note says the errors repeat.
        if (m.ErroriNellElenco >= 0 && m.ErroriNellElenco < m.ErroriQuanti)
        {
            righe.Add(totali == 1
                ? BraleTra.Helpers.Loc.T("Sono {0} in tutto; fra i {1} più recenti è sempre lo stesso errore che si ripete, non tanti guasti diversi.", "They're {0} in all; among the {1} most recent it's always the same error repeating, not many different faults.", new object[] { m.ErroriQuanti, m.ErroriNellElenco })
                : BraleTra.Helpers.Loc.T("Sono {0} in tutto; fra i {1} più recenti i tipi sono {2}: errori che si ripetono, non tanti guasti diversi.", "They're {0} in all; among the {1} most recent there are {2} kinds: errors that repeat, not many different faults.", new object[] { m.ErroriQuanti, m.ErroriNellElenco, totali }));
        }
        else if (totali < m.ErroriQuanti)
        {
            righe.Add(totali == 1
                ? BraleTra.Helpers.Loc.T("Sono {0} in tutto, ma è sempre lo stesso errore che si ripete, non {0} guasti diversi.", "They're {0} in all, but it's always the same error repeating, not {0} different faults.", new object[] { m.ErroriQuanti })
                : BraleTra.Helpers.Loc.T("Sono {0} in tutto, ma di {1} tipi soli: errori che si ripetono, non {0} guasti diversi.", "They're {0} in all, but of only {1} kinds: errors that repeat, not {0} different faults.", new object[] { m.ErroriQuanti, totali }));
        }

        // Up to 15 occurrences, the story adds that they're few. A negative ErroriDaGuardare
        // leaves out the "to check" part.
        string innocuo = m.ErroriQuanti <= 15
            ? BraleTra.Helpers.Loc.T(" Sono pochi, e per lo più errori innocui che si ripetono per conto loro.", " That's not many, and mostly harmless errors that repeat on their own.")
            : "";
        string daGuardare = m.ErroriDaGuardare >= 0
            ? BraleTra.Helpers.Loc.T(" Da controllare: {0}.", " To check: {0}.", new object[] { BraleTra.Services.ErroriQuadro.ErroriEVolte(m.ErroriDaGuardare, m.VolteDaGuardare) })
            : "";
        // {1} is the count text, {2} the "few" remark and {3} the "to check" part, so the check
        // note comes before the reassurance in the sentence.
        var racconto = BraleTra.Helpers.Loc.N(m.ErroriGiorni,
            "Nell'ultimo giorno Windows ha registrato {1}.{3}{2} Questi sono quelli che tornano più spesso:",
            "Negli ultimi {0} giorni Windows ha registrato {1}.{3}{2} Questi sono quelli che tornano più spesso:",
            "In the last day Windows logged {1}.{3}{2} These are the ones coming back most often:",
            "In the last {0} days Windows logged {1}.{3}{2} These are the ones coming back most often:",
            new object[]
            {
                m.ErroriQuanti == 1 ? BraleTra.Helpers.Loc.T("un errore", "one error") : BraleTra.Helpers.Loc.T("errori {0} volte", "errors {0} times", new object[] { Numeri.Intero(m.ErroriQuanti) }),
                innocuo,
                daGuardare
            });

        // The same shown errors again, this time as structured items tied to the "log" screen,
        // each with its meaning, what to do and, when repeated, how often in the period.
        var elencati = new List<VoceElencata>();
        for (int i = 0; i < mostrati; i++)
        {
            var v = m.ErroriElenco[i];
            elencati.Add(new VoceElencata
            {
                Titolo = $"{v.Fonte} {v.Codice}" + (v.Volte > 1 ? ", " + BraleTra.Helpers.Loc.T("{0} volte", "{0} times", new object[] { v.Volte }) : ""),
                Spiegazione = v.Significato,
                CosaFare = v.CosaFare,
                Fatto = v.Volte > 1 ? BraleTra.Helpers.Loc.T("{0} volte in {1} giorni", "{0} times in {1} days", new object[] { v.Volte, m.ErroriGiorni }) : "",
                Schermata = "log"
            });
        }

        var esito = Detto(
            racconto,
            BraleTra.Helpers.Loc.T("{0} in {1}", "{0} in {1}", new object[]
            {
                Numeri.Conta(m.ErroriQuanti, BraleTra.Helpers.Loc.T("volta", "time"), BraleTra.Helpers.Loc.T("volte", "times")),
                Numeri.Conta(m.ErroriGiorni, BraleTra.Helpers.Loc.T("giorno", "day"), BraleTra.Helpers.Loc.T("giorni", "days"))
            }),
            righe,
            elencati);

        // The first shown error with a non-empty resolution supplies the proposed cure. Errors
        // beyond the shown rows are never considered.
        for (int i = 0; i < mostrati; i++)
            if (m.ErroriElenco[i].Risoluzione.Length != 0)
            {
                esito.CuraProposta = m.ErroriElenco[i].Risoluzione;
                break;
            }
        return esito;
    }

    private static EsitoPasso Consumi(MisureAdesso m)
    {
        // Fails only when both the CPU top and the memory top are unreadable.
        if (m.CpuTopPercento < 0 && m.RamTopMb < 0)
            return Detto(BraleTra.Helpers.Loc.T("Non sono riuscito a leggere chi sta consumando in questo momento.", "I wasn't able to read what is using the machine right now."), "");

        var righe = new List<string>();
        if (m.RamTopMb >= 0 && m.RamTopNome.Length > 0)
            righe.Add(BraleTra.Helpers.Loc.T("Più memoria: {0}, {1}", "Most memory: {0}, {1}", new object[] { m.RamTopNome, Mb(m.RamTopMb) }));

        // The disk rate arrives in KB and is shown as MB per second by dividing by 1024, e.g. 5120
        // KB gives 5.
        if (m.DiscoTopKb > 0 && m.DiscoTopNome.Length > 0)
            righe.Add(BraleTra.Helpers.Loc.T("Più disco: {0}, {1} MB al secondo", "Most disk: {0}, {1} MB per second", new object[] { m.DiscoTopNome, Num(m.DiscoTopKb / 1024) }));

        // Without a valid processor reading, the answer keeps the memory and disk rows already
        // built and says only the processor is missing.
        if (m.CpuTopPercento < 0 || m.CpuTopNome.Length == 0)
            return Detto(BraleTra.Helpers.Loc.T("Del processore non ho una misura valida in questo momento; della memoria sì.", "For the processor I have no valid reading right now; for the memory I do."), "", righe);

        // Under 15% the story says nothing is slowing the computer; at 15% or more it says the
        // load is noticeable.
        string racconto = BraleTra.Helpers.Loc.T("In questo momento il programma che usa più processore è {0}, al {1}%.{2}", "Right now the program using the most processor is {0}, at {1}%.{2}", new object[]
        {
            m.CpuTopNome,
            Num(m.CpuTopPercento),
            m.CpuTopPercento < 15
                ? BraleTra.Helpers.Loc.T(" È poco: nessun programma sta rallentando il computer.", " That's low: no program is slowing the computer down.")
                : BraleTra.Helpers.Loc.T(" È abbastanza da farsi sentire sul resto.", " That's enough to be felt by everything else.")
        });
        // With more than one entry, the ranked CPU list goes at the top of the rows, before the
        // memory and disk rows.
        if (m.CpuElenco is not null && m.CpuElenco.Count > 1)
        {
            var piu = new List<string> { BraleTra.Helpers.Loc.T("Chi usa più processore adesso:", "What is using the most processor now:") };
            foreach (var (nome, percento) in m.CpuElenco)
                piu.Add("  • " + nome + ", " + Num(percento) + "%");
            righe.InsertRange(0, piu);
        }

        // Two closing rows about the top process: what it is, and whether it is safe to close.
        righe.Add(m.CpuTopNome + " " + ConoscenzaTecnica.CosEProcessoONota(m.CpuTopNome));
        righe.Add(ConoscenzaTecnica.SicurezzaChiusura(m.CpuTopNome));

        var esito = Detto(racconto, BraleTra.Helpers.Loc.T("{0} al {1}% del processore", "{0} at {1}% of the processor", new object[] { m.CpuTopNome, Num(m.CpuTopPercento) }), righe);
        // Meaning and advice depend on the top program's CPU percentage.
        return ConLaCatena("consumi", m.CpuTopPercento, esito);
    }

    private static EsitoPasso Memoria(MisureAdesso m)
    {
        var head = new List<string>();
        if (m.RamTopMb >= 0 && m.RamTopNome.Length > 0)
            head.Add(BraleTra.Helpers.Loc.T("Ne sta usando di più {0}, con {1}", "Using the most is {0}, with {1}", new object[] { m.RamTopNome, Mb(m.RamTopMb) }));

        // Free or total memory is unreadable. The answer falls back to the top memory user if
        // known, and fails otherwise. The total must be positive because it is the divisor below.
        if (m.RamLiberaGb < 0 || m.RamTotaleGb <= 0)
        {
            if (m.RamTopMb < 0 || m.RamTopNome.Length == 0)
                return Detto(BraleTra.Helpers.Loc.T("Non sono riuscito a leggere l'uso della memoria in questo momento.", "I wasn't able to read the memory usage right now."), "");
            return Detto(BraleTra.Helpers.Loc.T("Non riesco a leggere quanta memoria resta libera. Chi ne usa di più adesso: {0}, con {1}.", "I can't read how much memory is left free. Using the most right now: {0}, with {1}.", new object[] { m.RamTopNome, Mb(m.RamTopMb) }), m.RamTopNome + ", " + Mb(m.RamTopMb));
        }

        // Used share of memory. For example, 16 GB total with 4 GB free gives 75%, which falls in
        // the "fair amount" branch; 90% or more also adds the high-memory advice row.
        double usoRam = (m.RamTotaleGb - m.RamLiberaGb) / m.RamTotaleGb * 100;
        string racconto = BraleTra.Helpers.Loc.T("Della memoria restano liberi {0} su {1}: ne stai usando il {2}%.{3}", "{0} of memory free out of {1}: you're using {2}% of it.{3}", new object[]
        {
            BraleTra.Services.TestiVitali.Gb(m.RamLiberaGb),
            BraleTra.Services.TestiVitali.Gb(m.RamTotaleGb),
            Num(usoRam),
            usoRam >= 90
                ? BraleTra.Helpers.Loc.T(" È tanta: con la memoria quasi piena Windows comincia a usare il disco al suo posto, ed è lì che tutto rallenta.", " That's a lot: with memory nearly full Windows starts using the disk in its place, and that's where everything slows down.")
                : usoRam >= 75
                    ? BraleTra.Helpers.Loc.T(" È parecchia, ma non è un guasto: la memoria è fatta per essere usata.", " That's a fair amount, but it isn't a fault: memory is there to be used.")
                    : BraleTra.Helpers.Loc.T(" C'è margine.", " There's room to spare.")
        });

        if (usoRam >= 90)
            head.Add(ConoscenzaTecnica.ConsiglioMemoriaAlta());

        return ConLaCatena("memoria", usoRam, Detto(racconto, BraleTra.Helpers.Loc.T("{0} liberi su {1}", "{0} free out of {1}", new object[] { BraleTra.Services.TestiVitali.Gb(m.RamLiberaGb), BraleTra.Services.TestiVitali.Gb(m.RamTotaleGb) }), head));
    }

    private static EsitoPasso Spazio(MisureAdesso m)
    {
        // The total must be positive because it is the divisor below. Negative free space marks an
        // unreadable disk.
        if (m.SpazioGbLiberi < 0 || m.SpazioGbTotali <= 0)
            return Detto(BraleTra.Helpers.Loc.T("Non sono riuscito a leggere lo spazio del disco.", "I wasn't able to read the disk space."), "");

        // Free percentage, e.g. 50 GB free out of 200 gives 25. The level from Soglie, not this
        // percentage, chooses the sentence.
        double libero = m.SpazioGbLiberi / m.SpazioGbTotali * 100;
        var righe = new List<string>();
        // When not every folder was counted in time, the heaviest-folder row says it is the
        // heaviest among those counted.
        if (m.CartellaPiuPesanteGb >= 0 && m.CartellaPiuPesante.Length > 0)
            righe.Add((m.CartelleTutteContate ? BraleTra.Helpers.Loc.T("La tua cartella più pesante: ", "Your heaviest folder: ") : BraleTra.Helpers.Loc.T("Fra le cartelle che ho fatto in tempo a contare, la più pesante: ", "Of the folders I had time to count, the heaviest: ")) + m.CartellaPiuPesante + ", " + BraleTra.Services.TestiVitali.Gb(m.CartellaPiuPesanteGb));

        string livello = BraleTra.Services.Soglie.LivelloDisco(m.SpazioGbLiberi, m.SpazioGbTotali);
        string racconto = BraleTra.Helpers.Loc.T("Sul disco di Windows restano {0} liberi su {1}, cioè il {2}%.{3}", "On the Windows disk there are {0} free out of {1}, that is {2}%.{3}", new object[]
        {
            BraleTra.Services.TestiVitali.Gb(m.SpazioGbLiberi),
            BraleTra.Services.TestiVitali.Gb(m.SpazioGbTotali),
            Num(libero),
            livello == "da-sistemare"
                ? BraleTra.Helpers.Loc.T(" È poco: il disco è quasi pieno, e Windows comincia a faticare.", " That's not much: the drive is almost full, and Windows starts to struggle.")
                : livello == "da-guardare"
                    ? BraleTra.Helpers.Loc.T(" Si sta riempiendo: conviene tenerlo d'occhio.", " It's filling up: worth keeping an eye on.")
                    : BraleTra.Helpers.Loc.T(" È una situazione tranquilla.", " That's a comfortable situation.")
        });

        // At the "ok" level the chain gets 100 instead of the real percentage, so
        // ConoscenzaTecnica sees the same value for every disk judged ok. Other levels pass the
        // actual free percentage.
        return ConLaCatena("spazio", livello == "ok" ? 100 : libero, Detto(racconto, BraleTra.Helpers.Loc.T("{0} liberi ({1}%)", "{0} free ({1}%)", new object[] { BraleTra.Services.TestiVitali.Gb(m.SpazioGbLiberi), Num(libero) }), righe));
    }

    private static EsitoPasso VelocitaInternet()
    {
        // Se c'è una misura recente la leggo, altrimenti ne faccio una adesso.
        var misura = BraleTra.Services.VelocitaRete.Recente();
        // With no recent measurement one is taken now, and GetResult blocks this step until it
        // finishes.
        misura ??= BraleTra.Services.VelocitaRete.MisuraAsync().GetAwaiter().GetResult();

        return Detto(BraleTra.Services.VelocitaRete.Frase(misura), "");
    }

    private static EsitoPasso Batteria(MisureAdesso m)
    {
        // Without a battery, or without an explanation text, the answer skips the meaning and
        // advice chain. A negative health value leaves the short fact empty.
        if (!m.BatteriaPresente)
            return Detto(BraleTra.Helpers.Loc.T("Su questo computer non risulta una batteria.", "This computer doesn't show a battery."), "");

        if (m.BatteriaSpiegazione.Length > 0)
            return ConLaCatena("batteria", m.BatteriaSalute, Detto(m.BatteriaSpiegazione, m.BatteriaSalute >= 0 ? BraleTra.Helpers.Loc.T("batteria al {0}% della capacità originale", "battery at {0}% of its original capacity", new object[] { Num(m.BatteriaSalute) }) : ""));

        return Detto(BraleTra.Helpers.Loc.T("La batteria c'è, ma i suoi dati di usura questo computer non li dichiara.", "There's a battery, but this computer doesn't report its wear figures."), "");
    }

    /// <summary>
    /// True quando la frase parla di processi.
    /// </summary>
    private static bool LaFraseDiceProcessi(string frase)
        => !string.IsNullOrEmpty(frase) && frase.Contains("process", StringComparison.OrdinalIgnoreCase);

    private static EsitoPasso ProgrammiAvvio(MisureAdesso m, string frase = "")
    {
        // An empty list gets the same "couldn't read" answer as a null one.
        if (m.ProgrammiAllAvvio is null || m.ProgrammiAllAvvio.Count == 0)
            return Detto(BraleTra.Helpers.Loc.T("Non sono riuscito a leggere l'elenco dei programmi che partono con Windows.", "I wasn't able to read the list of programs that start with Windows."), "");

        int totali = m.ProgrammiAllAvvio.Count;
        int mostrati = Math.Min(totali, ElencoAvvioMassimo);

        var righe = new List<string> { BraleTra.Helpers.Loc.T("Partono con Windows:", "Starting with Windows:") };
        for (int i = 0; i < mostrati; i++)
            righe.Add("  • " + m.ProgrammiAllAvvio[i]);
        // For example, 15 programs give 12 rows and "… and 3 more", and the story then says only
        // the first 12 are listed here.
        if (totali > mostrati) righe.Add("  " + BraleTra.Helpers.Loc.N(totali - mostrati, "… e un altro.", "… e altri {0}.", "… and 1 more.", "… and {0} more."));

        var racconto = BraleTra.Helpers.Loc.T("All'avvio di Windows partono {0}{1}", "At Windows startup {0} start{1}", new object[]
        {
            Numeri.Conta(totali, BraleTra.Helpers.Loc.T("programma", "program"), BraleTra.Helpers.Loc.T("programmi", "programs")),
            totali > mostrati ? BraleTra.Helpers.Loc.T(": qui i primi {0}.", ": here are the first {0}.", new object[] { mostrati }) : "."
        });
        // General startup advice follows the list rows and the "more" line.
        righe.Add(ConoscenzaTecnica.ConsiglioAvvio());

        var elencati = new List<VoceElencata>();
        for (int i = 0; i < mostrati; i++)
            elencati.Add(new VoceElencata { Titolo = m.ProgrammiAllAvvio[i], Schermata = "avvio" });

        // A sentence containing "process" in any case, including inside longer words such as
        // "processes" or "processi", gets a pointer to the question about running programs.
        if (LaFraseDiceProcessi(frase))
            righe.Add(BraleTra.Helpers.Loc.T("Per i programmi in esecuzione adesso, che sono un'altra cosa, scrivi \"cosa gira adesso?\".", "For the programs running right now, which is a different thing, type \"what's running now?\"."));

        return Detto(racconto, BraleTra.Helpers.Loc.N(totali, "1 programma all'avvio", "{0} programmi all'avvio", "1 program at startup", "{0} programs at startup"), righe, elencati);
    }

    private static EsitoPasso Sospetti(MisureAdesso m)
    {
        // A negative count means unreadable. The notifications and unsigned-program rows each
        // appear only when their own count isn't negative.
        if (m.SegnaliSospetti < 0)
            return Detto(BraleTra.Helpers.Loc.T("Non sono riuscito a leggere i programmi che partono da soli.", "I wasn't able to read the programs that start on their own."), "");
        var righe = new List<string>();
        if (m.SitiConNotifiche >= 0)
            righe.Add(BraleTra.Helpers.Loc.N(m.SitiConNotifiche, "1 sito ha il permesso di mandarti notifiche", "{0} siti hanno il permesso di mandarti notifiche", "1 site has permission to send you notifications", "{0} sites have permission to send you notifications"));
        if (m.AvvioSenzaFirma >= 0)
            righe.Add(BraleTra.Helpers.Loc.N(m.AvvioSenzaFirma, "1 programma che parte da solo non ha una firma digitale valida", "{0} programmi che partono da soli non hanno una firma digitale valida", "1 program that starts on its own has no valid digital signature", "{0} programs that start on their own have no valid digital signature"));
        // The snapshot's explanation is used when present. Otherwise zero signals give "nothing to
        // flag" and any other count is stated. The first signal is the short fact.
        return Detto(m.SospettiSpiegazione.Length > 0 ? m.SospettiSpiegazione
            : m.SegnaliSospetti == 0 ? BraleTra.Helpers.Loc.T("Non c'è niente da segnalare.", "There's nothing to flag.")
            : BraleTra.Helpers.Loc.T("Ho trovato {0}.", "I found {0}.", new object[] { Numeri.Conta(m.SegnaliSospetti, BraleTra.Helpers.Loc.T("cosa da controllare", "thing that needs checking"), BraleTra.Helpers.Loc.T("cose da controllare", "things that need checking")) }),
            m.PrimoSegnale, righe);
    }

    private static EsitoPasso Periferiche(MisureAdesso m, string frase)
    {
        if (m.PerifericheGuaste < 0)
            return Detto(BraleTra.Helpers.Loc.T("Non sono riuscito a farmi dare da Windows l'elenco delle periferiche.", "I wasn't able to get the list of devices out of Windows."), "");

        // With a device name in the question, the answer is a yes or no about that device only.
        string nome = NomeNellaDomanda.Trova(frase ?? "");
        if (nome.Length > 0)
        {
            string trovato = "";
            // Only names in PerifericheElenco are matched, so a name not found there gets the
            // "nothing reported" answer.
            foreach (var nomeTrovato in m.PerifericheElenco)
                if (NomeNellaDomanda.Combacia(nome, nomeTrovato))
                    { trovato = nomeTrovato; break; }
            if (trovato.Length > 0)
                return Detto(BraleTra.Helpers.Loc.T("Sì: Windows segnala {0} in errore. {1}", "Yes: Windows reports {0} as faulty. {1}", new object[] { trovato, m.PerifericaSignificato }), BraleTra.Helpers.Loc.T("{0} in errore", "{0} faulty", new object[] { trovato }));

            string racconto = BraleTra.Helpers.Loc.T("Di {0} Windows non segnala niente: fra le periferiche in errore non c'è.", "About {0} Windows reports nothing: it isn't among the faulty devices.", new object[] { nome });
            var dettagli = new List<string>();
            // If another device is faulty, it is named in the story and listed in the details.
            if (m.PerifericheGuaste > 0 && m.PerifericaGuasta.Length > 0)
            {
                racconto += BraleTra.Helpers.Loc.T(" In errore risulta invece {0}.", " The one showing as faulty is {0} instead.", new object[] { m.PerifericaGuasta });
                dettagli.Add(m.PerifericaGuasta);
            }
            return Detto(racconto, "", dettagli);
        }

        // No name asked: zero faults is stated plainly. Otherwise the answer gives the count and
        // the meaning, with the faulty device and its category in the current language,
        // lowercased, as the short fact.
        if (m.PerifericheGuaste == 0)
            return Detto(BraleTra.Helpers.Loc.T("Windows non segnala nessuna periferica in errore.", "Windows reports no device as faulty."), "");
        return Detto(
            BraleTra.Helpers.Loc.T("Windows segnala {0} in errore. {1}", "Windows reports {0} as faulty. {1}", new object[] { Numeri.Conta(m.PerifericheGuaste, BraleTra.Helpers.Loc.T("periferica", "device"), BraleTra.Helpers.Loc.T("periferiche", "devices")), m.PerifericaSignificato }),
            m.PerifericaGuasta + (m.PerifericaCategoria.Length > 0 ? " (" + BraleTra.Services.PerifericheService.CategoriaNellaLingua(m.PerifericaCategoria).ToLowerInvariant() + ")" : ""));
    }

    private static EsitoPasso Attivazione(MisureAdesso m)
    {
        // A negative value means the state is unknown. 1 means activated, and any other value is
        // reported as not activated.
        if (m.WindowsAttivo < 0)
            return Detto(BraleTra.Helpers.Loc.T("Non riesco a farmi dire da Windows se è attivato.", "I can't get Windows to tell me whether it's activated."), "");
        return Detto(m.AttivazioneSpiegazione, m.WindowsAttivo == 1 ? BraleTra.Helpers.Loc.T("Windows attivato", "Windows activated") : BraleTra.Helpers.Loc.T("Windows non attivato", "Windows not activated"));
    }

    private static EsitoPasso Crash(MisureAdesso m, string frase)
    {
        // A specific program named in the question takes priority over the general summary.
        var nomePreciso = CrashDiUnoPreciso(m, frase);
        if (nomePreciso is not null) return nomePreciso;

        if (m.CrashTotali < 0)
            return Detto(BraleTra.Helpers.Loc.T("Non riesco a leggere lo storico dei blocchi dal Registro eventi di Windows.", "I can't read the freeze history from the Windows event log."), "");

        // CrashGiorni falls back to 30 here as well, matching the named-program path above.
        if (m.CrashTotali == 0)
            return Detto(BraleTra.Helpers.Loc.N(m.CrashGiorni > 0 ? m.CrashGiorni : 30,
                "Nell'ultimo giorno nessun programma si è chiuso da solo né è rimasto bloccato.",
                "Negli ultimi {0} giorni nessun programma si è chiuso da solo né è rimasto bloccato.",
                "In the last day no program closed by itself or froze.",
                "In the last {0} days no program closed by itself or froze."), "");

        // The short fact names the most troublesome program with its episodes, or just the total
        // count when there is no such program.
        string chi = m.CrashProgramma.Length > 0
            ? m.CrashProgramma + ", " + Numeri.Conta(m.CrashProgrammaEpisodi, BraleTra.Helpers.Loc.T("volta", "time"), BraleTra.Helpers.Loc.T("volte", "times"))
            : Numeri.Conta(m.CrashTotali, BraleTra.Helpers.Loc.T("episodio", "episode"), BraleTra.Helpers.Loc.T("episodi", "episodes"));

        var righe = new List<string>();
        if (m.CrashProgrammaUltima.Length > 0) righe.Add(BraleTra.Helpers.Loc.T("L'ultima volta: {0}", "Last time: {0}", new object[] { m.CrashProgrammaUltima }));
        if (m.CrashProgrammaVersioni.Length > 0) righe.Add(BraleTra.Helpers.Loc.T("Versioni coinvolte: {0}{1}", "Versions involved: {0}{1}", new object[] { m.CrashProgrammaVersioni, m.CrashProgrammaVersioni.Contains(",") ? BraleTra.Helpers.Loc.T(" (più di una: parte di quegli episodi può riguardare versioni già sistemate)", " (more than one: some of those episodes may involve versions already fixed)") : "" }));
        righe.Add(ConoscenzaTecnica.FontiComuniBlocchi());

        return Detto(
            BraleTra.Helpers.Loc.T("{0} {1} fra programmi chiusi da soli e programmi bloccati.{2}", "{0} {1} between programs closing by themselves and programs freezing.{2}", new object[]
            {
                BraleTra.Helpers.Loc.N(m.CrashGiorni > 0 ? m.CrashGiorni : 30, "Nell'ultimo giorno", "Negli ultimi {0} giorni", "In the last day", "In the last {0} days"),
                m.CrashTotali == 1
                    ? BraleTra.Helpers.Loc.T("c'è stato 1 episodio", "there was 1 episode")
                    : BraleTra.Helpers.Loc.T("ci sono stati {0} episodi", "there were {0} episodes", new object[] { m.CrashTotali }),
                m.CrashProgramma.Length > 0 ? BraleTra.Helpers.Loc.T(" Il più problematico è {0}.", " The most troublesome is {0}.", new object[] { m.CrashProgramma }) : ""
            }),
            chi, righe);
    }

    // --- esiti -------------------------------------------------------------

    private static EsitoPasso Detto(string racconto, string fatto, List<string>? righe = null, List<VoceElencata>? elencati = null)
        => new()
        {
            Riuscita = true,
            Racconto = racconto ?? "",
            Fatto = fatto ?? "",
            Dettagli = righe ?? new List<string>(),
            Elencati = elencati ?? new List<VoceElencata>()
        };

    /// <summary>
    /// Aggancia alla misura cosa vuol dire il valore e un consiglio sicuro,
    /// senza ripetere quel che e' gia' scritto nella risposta o nei dettagli.
    /// </summary>
    private static EsitoPasso? ConLaCatena(string misura, double valore, EsitoPasso? esito)
    {
        // A null result passes through unchanged as null.
        if (esito is null) return null;

        // Meaning comes first, then advice. Each is skipped when empty or already contained in the
        // story or any detail, and the advice check also sees the meaning line just added.
        string cosa = ConoscenzaTecnica.CosaVuolDire(misura, valore);
        if (cosa.Length > 0 && !GiaDetto(esito, cosa)) esito.Dettagli.Add(cosa);

        string consiglio = ConoscenzaTecnica.ConsiglioSicuro(misura, valore);
        if (consiglio.Length > 0 && !GiaDetto(esito, consiglio)) esito.Dettagli.Add(consiglio);

        return esito;
    }

    /// <summary>Se la riga è già nella risposta o nei dettagli, non si ripete.</summary>
    private static bool GiaDetto(EsitoPasso e, string riga)
    {
        // Plain ordinal substring test: a longer line that contains the new one counts as already
        // said, while text differing only in case counts as new.
        if (e.Racconto is not null && e.Racconto.Contains(riga, StringComparison.Ordinal)) return true;
        foreach (var d in e.Dettagli) if (d is not null && d.Contains(riga, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Both failures set FermaQui. NonHoCapito asks the user to rephrase and gives examples, and
    /// NonSonoRiuscito says the reading failed.
    /// </summary>
    private static EsitoPasso NonHoCapito()
        => new()
        {
            Riuscita = false,
            FermaQui = true,
            Racconto = BraleTra.Helpers.Loc.T("Non ho capito quale valore ti serve. Prova con \"che temperatura ho?\", \"cosa sta consumando?\" o \"quanto spazio mi resta?\".", "I didn't catch which value you need. Try with \"what temperature am I at?\", \"what is using the machine?\" or \"how much space have I got left?\".")
        };

    private static EsitoPasso NonSonoRiuscito()
        => new() { Riuscita = false, FermaQui = true, Racconto = BraleTra.Helpers.Loc.T("Non sono riuscito a leggere quel valore in questo momento.", "I wasn't able to read that value right now.") };

    private static string Num(double v)
    {
        // Below 10 it keeps one decimal, otherwise none; e.g. 7.46 gives 7.5 and 12.6 gives 13.
        // The culture follows the interface language, so Italian shows 7,5.
        double dv = Math.Round(v, v < 10 ? 1 : 0);
        return dv.ToString(System.Globalization.CultureInfo.GetCultureInfo(BraleTra.Helpers.Loc.English ? "en-US" : "it-IT"));
    }

    /// <summary>
    /// 1024 MB or more switch to GB through Num, e.g. 1536 MB gives 1.5 GB; smaller values are
    /// rounded to whole MB.
    /// </summary>
    private static string Mb(double mb)
        => mb >= 1024
            ? Num(mb / 1024) + " GB"
            : Math.Round(mb).ToString() + " MB";
}
