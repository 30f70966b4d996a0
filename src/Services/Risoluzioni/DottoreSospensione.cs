/*
 * Works out why a computer wakes from sleep or stays awake, and offers two repairs that can be
 * undone. Rileva calls LeggiFatti, which reads each source through IMondoSospensione, then hands
 * the facts to the static Valuta, which turns them into signals, an overall severity and at most
 * one recommended cure. Ripara and NonFarSvegliareDallaRete change a setting, read it back to
 * confirm, and record a VoceCura holding what Annulla needs to restore it. Annulla is registered
 * in the constructor under both restore keys, and every repair result passes through Finisci,
 * which keeps the latest one.
 */
using System.Globalization;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il dottore della sospensione: i timer di riattivazione armati, chi tiene sveglio il computer
/// adesso, cosa lo ha svegliato le ultime volte, i dispositivi che possono accenderlo. Se sono i
/// timer li spegne nel piano attivo; se è la scheda di rete le toglie il permesso di svegliarlo.
/// Entrambe si annullano da «Cosa è cambiato». Un programma o un altro dispositivo lo nomina.
/// </summary>
public sealed class DottoreSospensione
{
    /// <summary>
    /// Written into VoceCura.Ripristino and used as keys in cure.Annullatori; Annulla branches on
    /// these exact strings, so changing one stops entries already recorded from being undone.
    /// </summary>
    public const string RipristinoTimer = "sospensione-timer";
    public const string RipristinoRete = "sospensione-rete";
    /// <summary>
    /// How many days of wake history are requested from _mondo; the same number fills the {1}
    /// placeholder in titles and in the "OK" explanation.
    /// </summary>
    public const int GiorniGuardati = 7;

    private readonly IMondoSospensione _mondo;
    /// <summary>
    /// May be null; every Registra and SegnaAnnullata call goes through ?., so with no registry
    /// nothing is recorded and Voce stays null.
    /// </summary>
    private readonly RegistroCure? _registro;

    public DottoreSospensione(IMondoSospensione mondo, CuraServizi cure, RegistroCure? registro)
    {
        _mondo = mondo;
        // A registry passed in explicitly takes precedence over the one carried by cure.
        _registro = registro ?? cure.Registro;
        // Both keys point to the same Annulla, which tells the two cases apart by voce.Ripristino;
        // assigning by index replaces any handler already stored under the key.
        cure.Annullatori[RipristinoTimer] = Annulla;
        cure.Annullatori[RipristinoRete] = Annulla;
    }

    /// <summary>
    /// Set only by Finisci, so it stays null until a repair runs; Annulla does not touch it.
    /// </summary>
    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    // — lettura —

    public DiagnosiSospensione Rileva()
    {
        FattiSospensione f;
        // LeggiFatti already catches each source's errors; this catch covers anything else and
        // falls back to unread facts, so Valuta returns only the "couldn't be read" explanation.
        try { f = LeggiFatti(); }
        catch (Exception ex)
        {
            Log.Warn("dottore-sospensione", "lettura non riuscita: " + ex.Message);
            f = new FattiSospensione { Letti = false };
        }
        return Valuta(f);
    }

    public FattiSospensione LeggiFatti()
    {
        // Letti starts false and turns true as soon as any single source reads, so one working
        // source is enough for a diagnosis; a failing source leaves its field untouched.
        var f = new FattiSospensione { Letti = false };
        // Null lists are replaced with empty ones, so Valuta can count and filter them without
        // null checks.
        try { f.TimerArmati = _mondo.TimerArmati() ?? new(); f.Letti = true; } catch { }
        try { (f.TimerCorrente, f.TimerBatteria) = _mondo.TimerConsentiti(); f.Letti = true; } catch { }
        try { f.Richieste = _mondo.RichiesteAttive() ?? new(); f.Letti = true; } catch { }
        try { f.Risvegli = _mondo.Risvegli(GiorniGuardati) ?? new(); f.Letti = true; } catch { }
        try { f.DispositiviCheSvegliano = _mondo.DispositiviCheSvegliano() ?? new(); f.Letti = true; } catch { }
        try { f.SchedeDiRete = _mondo.SchedeDiRete() ?? new(); f.Letti = true; } catch { }
        return f;
    }

    /// <summary>Una sveglia data da un programma: Windows ne scrive il percorso, non il nome di un dispositivo.</summary>
    public static bool DaUnTimer(Risveglio r)
        => r.Sorgente.Contains(".exe", StringComparison.OrdinalIgnoreCase)
           || r.Sorgente.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase);

    /// <summary>La scheda di rete nominata dalla sveglia, se è una di quelle del computer; "" se no.</summary>
    public static string SchedaDellaSveglia(Risveglio? r, IEnumerable<string> schede)
    {
        // Without this early return an empty source would match every adapter, because any string
        // contains "".
        if (r is null || r.Sorgente.Length == 0) return "";
        // Matches in either direction, so a source "Ethernet" matches an adapter "Ethernet 2" and
        // the reverse; empty adapter names are skipped for the same reason, and the first match in
        // enumeration order wins.
        return schede.FirstOrDefault(s => s.Length > 0
            && (r.Sorgente.Contains(s, StringComparison.OrdinalIgnoreCase) || s.Contains(r.Sorgente, StringComparison.OrdinalIgnoreCase))) ?? "";
    }

    public static DiagnosiSospensione Valuta(FattiSospensione f)
    {
        // When nothing was read, no signals are added and severity and cure keep the values
        // DiagnosiSospensione is built with.
        var d = new DiagnosiSospensione { Fatti = f, Letta = f.Letti };
        if (!f.Letti)
        {
            d.Spiegazione = Loc.T("Lo stato della sospensione non si è potuto leggere.", "The sleep state couldn't be read.");
            return d;
        }

        // — i timer: contano quando hanno svegliato il computer davvero —
        var daTimer = f.Risvegli.Where(DaUnTimer).ToList();
        // The repairable timer signal needs both timers allowed and at least one real timer wake;
        // severity rises to InDifficolta when GiorniDiversi.Insiste is true for the wake times,
        // and Quando shows the first wake in list order.
        if (f.TimerAccesi && daTimer.Count > 0)
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "timer",
                Gravita = GiorniDiversi.Insiste(daTimer.Select(r => r.Quando).ToList()) ? GravitaGuaio.InDifficolta : GravitaGuaio.DaGuardare,
                Titolo = Loc.N(daTimer.Count, "Un timer ha svegliato il computer negli ultimi {1} giorni", "I timer hanno svegliato il computer {0} volte negli ultimi {1} giorni",
                    "A timer woke the computer in the last {1} days", "Timers woke the computer {0} times in the last {1} days", GiorniGuardati),
                Dettaglio = Loc.T("Programmi e attività pianificate possono accendere il computer dalla sospensione a un'ora stabilita{0}. La riparazione spegne «Consenti timer di riattivazione» nel piano attivo; da “Cosa è cambiato” si rimette com'era.",
                                  "Programs and scheduled tasks can turn the computer on from sleep at a set time{0}. The repair turns off “Allow wake timers” in the active plan; from “What changed” it can be put back.",
                                  Elenco(f.TimerArmati.Concat(daTimer.Select(r => r.Sorgente)))),
                Quando = daTimer[0].Quando.ToString(Loc.FormatoData("dd/MM HH:mm"), Loc.CulturaDelleDate),
                RisoltoDa = "sospensione.timer",
            });
        else if (f.TimerAccesi && f.TimerArmati.Count > 0)
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "timer-armati",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.N(f.TimerArmati.Count, "C'è un timer pronto a svegliare il computer{1}", "Ci sono {0} timer pronti a svegliare il computer{1}",
                    "There's a timer ready to wake the computer{1}", "There are {0} timers ready to wake the computer{1}", Elenco(f.TimerArmati)),
                Dettaglio = Loc.T("Negli ultimi giorni non l'hanno svegliato: finché resta così, non è un guaio.", "In recent days they didn't wake it: as long as that holds, it isn't a problem."),
                RisoltoDa = "nessuna",
            });

        // — la scheda di rete —
        var ultimo = f.UltimoRisveglio;
        // The adapter is looked up only against the most recent wake, not the whole history.
        var scheda = SchedaDellaSveglia(ultimo, f.SchedeDiRete);
        // The signal also requires the adapter to still hold the wake permission; only then is
        // SchedaCheSveglia set, which NonFarSvegliareDallaRete relies on to pick its target.
        if (scheda.Length > 0 && f.DispositiviCheSvegliano.Any(x => string.Equals(x, scheda, StringComparison.OrdinalIgnoreCase)))
        {
            d.SchedaCheSveglia = scheda;
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "rete-sveglia",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("L'ultima volta il computer l'ha svegliato la scheda di rete {0}", "Last time the computer was woken by the network adapter {0}", scheda),
                Dettaglio = Loc.T("Basta un pacchetto in rete perché la scheda riaccenda il computer. La riparazione le toglie solo il permesso di farlo (la rete funziona come prima); da “Cosa è cambiato” si rimette.", "One network packet is enough for the adapter to turn the computer back on. The repair only removes its permission to do so (the network works as before); from “What changed” it can be put back."),
                Quando = ultimo!.Quando.ToString(Loc.FormatoData("dd/MM HH:mm"), Loc.CulturaDelleDate),
                RisoltoDa = "sospensione.rete-non-sveglia",
            });
        }
        else if (ultimo is { } u && u.Sorgente.Length > 0 && !DaUnTimer(u))
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "ultima-sveglia",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.T("L'ultima volta il computer l'ha svegliato: {0}", "Last time the computer was woken by: {0}", u.Sorgente),
                Dettaglio = Loc.T("Mouse, tastiera e pulsante di accensione svegliano il computer apposta: è normale.", "Mouse, keyboard and the power button wake the computer on purpose: that's normal."),
                RisoltoDa = "nessuna",
            });

        // — chi lo tiene sveglio adesso —
        if (f.Richieste.Count > 0)
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "richieste",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.N(f.Richieste.Count, "Un programma tiene sveglio il computer: {1}", "{0} programmi tengono sveglio il computer: {1}",
                    "A program is keeping the computer awake: {1}", "{0} programs are keeping the computer awake: {1}", string.Join(", ", f.Richieste.Take(3))),
                Dettaglio = Loc.T("Finché chiedono a Windows di restare sveglio (un video, una chiamata, un download, una stampa) il computer non va in sospensione da solo. Non è un guasto: quando finiscono, la sospensione torna.", "While they ask Windows to stay awake (a video, a call, a download, a print job) the computer doesn't go to sleep on its own. It isn't a fault: when they finish, sleep comes back."),
                RisoltoDa = "nessuna",
                Scelta = Loc.T("un programma lo tiene sveglio apposta", "a program keeps it awake on purpose"),
            });

        // Overall severity comes from the signals alone; the informational ones carry Nessuna.
        d.Gravita = DiagnosiGuaio.Peggiore(d.Segnali);
        // When both causes are present only the timer cure is offered, since a diagnosis holds a
        // single CuraConsigliata.
        if (d.Ha("timer"))
        {
            d.CuraConsigliata = "sospensione.timer";
            d.EtichettaCura = Loc.T("Disattiva i timer", "Turn off the timers");
        }
        else if (d.SchedaCheSveglia.Length > 0)
        {
            d.CuraConsigliata = "sospensione.rete-non-sveglia";
            d.EtichettaCura = Loc.T("Togli il permesso alla scheda di rete", "Remove the network adapter's permission");
        }
        // Three outcomes: no concern names the wake count; a concern with a cure says the cause
        // can be removed; a concern without a cure, such as programs keeping the computer awake,
        // points to the names listed.
        d.Spiegazione = d.Gravita == GravitaGuaio.Nessuna
            ? Loc.N(f.Risvegli.Count, "La sospensione è OK: una riattivazione negli ultimi {1} giorni, nessuna da timer o dalla rete.", "La sospensione è OK: {0} riattivazioni negli ultimi {1} giorni, nessuna da timer o dalla rete.",
                "Sleep is OK: one wake-up in the last {1} days, none from timers or the network.", "Sleep is OK: {0} wake-ups in the last {1} days, none from timers or the network.", GiorniGuardati)
            : d.CuraConsigliata.Length > 0
                ? Loc.T("Il computer esce dalla sospensione da solo. La riparazione toglie la causa trovata, e si annulla da “Cosa è cambiato”.", "The computer comes out of sleep on its own. The repair removes the cause found, and can be undone from “What changed”.")
                : Loc.T("Qualcosa tiene sveglio il computer: è detto qui sotto per nome.", "Something keeps the computer awake: it's named below.");
        return d;
    }

    private static string Elenco(IEnumerable<string> chi)
    {
        // Shortens each name, drops empty ones, removes duplicates regardless of case and keeps
        // the first three.
        var nomi = chi.Select(NomeBreve).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(3).ToList();
        // The leading space lets the result be placed directly after text; with no names the {0}
        // or {1} placeholder simply disappears.
        return nomi.Count == 0 ? "" : " (" + string.Join(", ", nomi) + ")";
    }

    /// <summary>
    /// Di un percorso come lo scrive Windows resta il file, con quello che segue; di un driver
    /// resta il nome, senza l'identificativo del dispositivo fra parentesi.
    /// </summary>
    public static string NomeBreve(string s)
    {
        // Null is treated as an empty string, so the method never throws on it.
        s = (s ?? "").Trim();
        // \Device\ paths and drive-letter paths keep only what follows the last backslash, e.g.
        // "C:\Tools\agent.exe" gives "agent.exe".
        if (s.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase) || (s.Length > 2 && s[1] == ':' && s[2] == '\\'))
            return s[(s.LastIndexOf('\\') + 1)..];
        int p = s.IndexOf(" (", StringComparison.Ordinal);
        // The name is cut at " (" only when a backslash follows it, so "Root Hub (USB\VID_0001)"
        // becomes "Root Hub" while "Mouse (HID)" stays whole; p > 0 leaves a leading " (" alone.
        return p > 0 && s.IndexOf('\\', p) > 0 ? s[..p] : s;
    }

    // — riparazioni —

    /// <summary>Spegne «Consenti timer di riattivazione» nel piano attivo, a corrente e a batteria.</summary>
    public EsitoRiparazioneGuaio Ripara(Action<string>? avanzamento = null)
    {
        // Errors from the progress callback are swallowed so reporting progress can never stop the
        // repair.
        void Passo(string t) { try { avanzamento?.Invoke(t); } catch { } }
        var e = new EsitoRiparazioneGuaio();
        int? ca = null, cc = null;
        try { (ca, cc) = _mondo.TimerConsentiti(); } catch { }
        // Both values unreadable means there is no previous state to record for undo, so nothing
        // is changed.
        if (ca is null && cc is null)
        {
            e.NonAvviata = true;
            e.Testo = Loc.T("Riparazione non avviata: l'impostazione dei timer non si è potuta leggere, e senza il valore di prima non si cambia niente.", "Repair not started: the timer setting couldn't be read, and without the previous value nothing is changed.");
            return Finisci(e);
        }
        // "is not > 0" is true for null, 0 and negatives; e.g. (0, null) counts as already off and
        // returns success without recording anything, while (1, 0) goes ahead.
        if (ca is not > 0 && cc is not > 0)
        {
            e.Riuscita = true;
            e.Testo = Loc.T("I timer di riattivazione sono già disattivati: niente da cambiare.", "Wake timers are already off: nothing to change.");
            return Finisci(e);
        }
        Passo(Loc.T("Disattivazione dei timer di riattivazione…", "Turning off wake timers…"));
        bool detto = false;
        // Turns timers off for both values at once, even if only one was on.
        try { detto = _mondo.ImpostaTimerConsentiti(0, 0); } catch (Exception ex) { Log.Warn("dottore-sospensione", ex.Message); }
        int? caDopo = null, ccDopo = null;
        try { (caDopo, ccDopo) = _mondo.TimerConsentiti(); } catch { }
        // Success needs the write to report true and a fresh read showing neither value above 0; a
        // value that can't be reread counts as off.
        e.Riuscita = detto && caDopo is not > 0 && ccDopo is not > 0;
        // An entry is recorded whenever the write reported true, even if the reread disagrees,
        // with Riuscita false in that case.
        if (detto || e.Riuscita)
            try
            {
                e.Voce = _registro?.Registra(new VoceCura
                {
                    Chiave = "sospensione.timer",
                    Cosa = Loc.T("Sospensione: timer di riattivazione disattivati", "Sleep: wake timers turned off"),
                    Ripristino = RipristinoTimer,
                    Dati = new Dictionary<string, string>
                    {
                        ["corrente"] = (ca ?? 1).ToString(CultureInfo.InvariantCulture),
                        ["batteria"] = (cc ?? 1).ToString(CultureInfo.InvariantCulture),
                    },
                    Riuscita = e.Riuscita,
                });
            }
            catch (Exception ex) { Log.Warn("dottore-sospensione", "registro: " + ex.Message); }
        e.Testo = e.Riuscita
            ? Loc.T("Fatto: timer di riattivazione disattivati (riletto), a corrente e a batteria. Da “Cosa è cambiato” si rimette com'era.", "Done: wake timers turned off (checked again), plugged in and on battery. It can be put back from “What changed”.")
            : Loc.T("I timer di riattivazione non risultano disattivati: il piano non ha accettato il valore (può essere bloccato dall'organizzazione).", "Wake timers don't show as off: the plan didn't accept the value (it may be locked by the organization).");
        // The final text is attached to the entry only after it has been recorded, because the
        // text depends on the outcome.
        if (e.Voce != null) e.Voce.Esito = e.Testo;
        return Finisci(e);
    }

    /// <summary>Toglie alla scheda di rete che ha svegliato il computer il permesso di farlo.</summary>
    public EsitoRiparazioneGuaio NonFarSvegliareDallaRete(Action<string>? avanzamento = null)
    {
        void Passo(string t) { try { avanzamento?.Invoke(t); } catch { } }
        var e = new EsitoRiparazioneGuaio();
        // Runs a fresh diagnosis instead of reusing an earlier one, so the target is the adapter
        // tied to the latest wake that still has the permission.
        var prima = Rileva();
        var scheda = prima.SchedaCheSveglia;
        // With no such adapter the call counts as success and records nothing.
        if (scheda.Length == 0)
        {
            e.Riuscita = true;
            e.Testo = Loc.T("Nessuna scheda di rete ha svegliato il computer l'ultima volta: niente da cambiare.", "No network adapter woke the computer last time: nothing to change.");
            return Finisci(e);
        }
        Passo(Loc.T("Permesso di riattivazione tolto a {0}…", "Removing the wake permission from {0}…", scheda));
        bool detto = false;
        try { detto = _mondo.ImpostaSveglia(scheda, false); } catch (Exception ex) { Log.Warn("dottore-sospensione", ex.Message); }
        // Only a reading that succeeded can confirm the permission is gone.
        List<string>? dopo = null;
        try { dopo = _mondo.DispositiviCheSvegliano(); } catch { }
        e.Riuscita = detto && dopo != null && !dopo.Any(x => string.Equals(x, scheda, StringComparison.OrdinalIgnoreCase));
        // Unlike Ripara, an entry is recorded only after a verified success; its "dispositivo"
        // value is the name Annulla uses to give the permission back.
        if (e.Riuscita)
            try
            {
                e.Voce = _registro?.Registra(new VoceCura
                {
                    Chiave = "sospensione.rete-non-sveglia",
                    Cosa = Loc.T("Sospensione: la scheda di rete {0} non sveglia più il computer", "Sleep: the network adapter {0} no longer wakes the computer", scheda),
                    Ripristino = RipristinoRete,
                    Dati = new Dictionary<string, string> { ["dispositivo"] = scheda },
                    Riuscita = true,
                });
            }
            catch (Exception ex) { Log.Warn("dottore-sospensione", "registro: " + ex.Message); }
        e.Testo = e.Riuscita
            ? Loc.T("Fatto: {0} non può più riattivare il computer (riletto). La rete funziona come prima. Da “Cosa è cambiato” si rimette.", "Done: {0} can no longer wake the computer (checked again). The network works as before. It can be put back from “What changed”.", scheda)
            : Loc.T("Il permesso di {0} non risulta tolto: servono i permessi di amministratore.", "The permission of {0} doesn't show as removed: administrator rights are needed.", scheda);
        if (e.Voce != null) e.Voce.Esito = e.Testo;
        return Finisci(e);
    }

    // — annullo —

    public EsitoCura Annulla(VoceCura voce)
    {
        // A missing entry or one that can't be undone is refused, not reported as a failure.
        if (voce == null || !voce.Annullabile)
            return new EsitoCura { Rifiutata = true, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
        bool ok = false;
        string testo;
        if (voce.Ripristino == RipristinoTimer)
        {
            // A missing or unparsable stored value falls back to 1; e.g. stored "1" and "0"
            // restore (1, 0).
            int ca = voce.Dati.TryGetValue("corrente", out var a) && int.TryParse(a, out var x) ? x : 1;
            int cc = voce.Dati.TryGetValue("batteria", out var b) && int.TryParse(b, out var y) ? y : 1;
            // The write's return value is ignored; whether the undo worked is decided only by the
            // reread on the next lines.
            try { _mondo.ImpostaTimerConsentiti(ca, cc); } catch (Exception ex) { Log.Warn("dottore-sospensione", ex.Message); }
            int? caDopo = null, ccDopo = null;
            try { (caDopo, ccDopo) = _mondo.TimerConsentiti(); } catch { }
            // Both reread values must equal the restored ones exactly; a failed read leaves null
            // and fails the comparison.
            ok = caDopo == ca && ccDopo == cc;
            testo = ok ? Loc.T("I timer di riattivazione sono di nuovo com'erano (riletto).", "Wake timers are back as they were (checked again).")
                       : Loc.T("I timer di riattivazione non sono tornati com'erano.", "Wake timers didn't go back as they were.");
        }
        else if (voce.Ripristino == RipristinoRete)
        {
            var scheda = voce.Dati.TryGetValue("dispositivo", out var s) ? s : "";
            // An entry without an adapter name can't be acted on, so it is refused.
            if (scheda.Length == 0) return new EsitoCura { Rifiutata = true, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
            try { _mondo.ImpostaSveglia(scheda, true); } catch (Exception ex) { Log.Warn("dottore-sospensione", ex.Message); }
            // If the read throws, the list stays empty and the undo is reported as not done.
            List<string> dopo = new();
            try { dopo = _mondo.DispositiviCheSvegliano() ?? new(); } catch { }
            ok = dopo.Any(x => string.Equals(x, scheda, StringComparison.OrdinalIgnoreCase));
            testo = ok ? Loc.T("{0} può di nuovo riattivare il computer, com'era prima.", "{0} can wake the computer again, as before.", scheda)
                       : Loc.T("{0} non ha riavuto il permesso di riattivare il computer.", "{0} didn't get back the permission to wake the computer.", scheda);
        }
        else return new EsitoCura { Rifiutata = true, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
        // The entry is marked undone only when the reread confirmed the restore.
        if (ok) _registro?.SegnaAnnullata(voce.Id);
        return new EsitoCura { Riuscita = ok, Testo = testo };
    }

    /// <summary>
    /// Shared exit for both repairs: stores the result in UltimaRiparazione and logs the text of
    /// any result that is not a success.
    /// </summary>
    private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
    {
        UltimaRiparazione = e;
        if (!e.Riuscita) Log.Warn("dottore-sospensione", e.Testo);
        return e;
    }
}
