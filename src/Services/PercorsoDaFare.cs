using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Il percorso assistito («fammi vedere passo passo»): un passo per ogni scheda rimasta
/// in Da fare, uno alla volta.
///
/// Un passo si segna fatto solo quando la misura nuova lo conferma. Se la scheda non
/// c'è più, oppure è salita di gradino, il passo risulta fatto: quello aperto resta
/// confermato finché si preme «Fatto», gli altri si segnano da soli. Se la misura lo
/// vede ancora, il passo si può saltare.
/// </summary>
public sealed class PercorsoDaFare
{
    private readonly List<PassoDelPercorso> _passi;
    private IReadOnlyCollection<CosaDaGuardare>? _cose;
    private const string PrefissoPunteggio = "punteggio:";
    private List<VoceSalute> _voci = new();

    private PercorsoDaFare(List<PassoDelPercorso> passi) { _passi = passi; }

    public IReadOnlyList<PassoDelPercorso> Passi => _passi;

    /// <summary>
    /// The current step is the first one still to do, so a skipped or done step never comes back as
    /// current; order in the list is the order of the path.
    /// </summary>
    public PassoDelPercorso? Corrente => _passi.FirstOrDefault(p => p.Esito == EsitoDelPasso.DaFare);

    /// <summary>
    /// One-based position within the whole list, counting done and skipped steps before it; 0 once
    /// the path is finished.
    /// </summary>
    public int NumeroCorrente => Corrente is null ? 0 : _passi.IndexOf(Corrente) + 1;

    public bool Aperto { get; private set; }

    public int Totale  => _passi.Count;
    public int Fatte   => _passi.Count(p => p.Esito == EsitoDelPasso.Fatto);
    public int Saltate => _passi.Count(p => p.Esito == EsitoDelPasso.Saltato);
    public bool Finito => Corrente is null;

    /// <summary>
    /// Prepara il percorso a partire dalle schede di cui tratta: un passo per scheda,
    /// nell'ordine delle schede, col gradino che ciascuna ha all'inizio. Lista vuota,
    /// nessun percorso.
    /// </summary>
    public static PercorsoDaFare? Avvia(IEnumerable<SchedaDaFare> schede)
    {
        // A null list counts as empty. Quante is kept at least 1, so a card reporting 0 or a
        // negative count still shows as one thing to fix.
        var passi = (schede ?? Array.Empty<SchedaDaFare>()).Select(s => new PassoDelPercorso
        {
            Chiave = s.Chiave,
            Titolo = s.Titolo,
            Frase  = s.Frase ?? "",
            Azione = s.Azione,
            Pagina = s.Pagina,
            Quante = Math.Max(1, s.Quante),
            GradinoAllInizio = s.Gradino
        }).ToList();

        // No cards means no path at all, so callers get null rather than a path that is finished
        // from the start.
        return passi.Count > 0 ? new PercorsoDaFare(passi) : null;
    }

    /// <summary>True per il percorso creato da <see cref="AvviaPerIlPunteggio"/>, i cui passi portano un punteggio.</summary>
    public bool PerIlPunteggio { get; private init; }

    /// <summary>
    /// Quanti punti restituiscono, insieme, i passi non ancora fatti; 0 fuori dal
    /// percorso del punteggio.
    /// </summary>
    public int PuntiRecuperabili => !PerIlPunteggio
        ? 0
        : ModelloDelVoto.Guadagno(_voci, _cose,
            _passi.Where(p => p.Esito != EsitoDelPasso.Fatto)
                  .Select(p => AreaDellaScheda(p.Chiave))
                  .Where(a => a is not null)!);

    /// <summary>
    /// L'area di cui una scheda dà notizia: dopo «punteggio:», dopo «meccanico:» se è
    /// un'area nota, oppure «copie» per la scheda «backup». Ogni altra chiave, come
    /// nessuna chiave, non appartiene a un'area.
    /// </summary>
    internal static string? AreaDellaScheda(string? chiave)
    {
        // The "backup" card is the only key mapped to an area without a prefix.
        if (chiave == "backup") return "copie";
        // Ordinal comparison: the prefix must match exactly, with no culture or case folding.
        // Whatever follows "punteggio:" is taken as the area without checking it against the known
        // areas.
        if (chiave is not null && chiave.StartsWith(PrefissoPunteggio, StringComparison.Ordinal))
            return chiave.Substring(PrefissoPunteggio.Length);
        const string prefissoM = "meccanico:";
        if (chiave is not null && chiave.StartsWith(prefissoM, StringComparison.Ordinal))
        {
            var area = chiave.Substring(prefissoM.Length);
            // A "meccanico:" key only counts when its suffix is one of AreeSalute.Tutte; an
            // unknown suffix gives null, as if there were no prefix.
            return Array.IndexOf(AreeSalute.Tutte, area) < 0 ? null : area;
        }
        return null;
    }

    /// <summary>
    /// Quanti punti vale da sola ciascun'area che sta prendendo punti: per ogni voce
    /// misurata, non esclusa e con punti tolti, il guadagno della sua area presa da sola.
    /// </summary>
    private static Dictionary<string, int> PuntiPerArea(IEnumerable<VoceSalute>? voci,
        IReadOnlyCollection<CosaDaGuardare>? cose)
    {
        var lista = (voci ?? Array.Empty<VoceSalute>()).ToList();
        var punti = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var v in lista)
        {
            // Only voices that were measured, not excluded, losing points and naming an area can
            // give an area a value; everything else is left out of the dictionary.
            if (v is null || !v.Misurata || v.Esclusa || v.PuntiTolti <= 0
                || string.IsNullOrEmpty(v.Area)) continue;
            // Each area's value is its gain taken alone, so values of different areas are not
            // additive: two areas together may give a different total than the sum.
            punti[v.Area] = ModelloDelVoto.Guadagno(lista, cose, new[] { v.Area });
        }
        return punti;
    }

    /// <summary>
    /// Il percorso «cosa mi restituisce il computer se le rimetto a posto»: un passo per
    /// ogni scheda di un'area che sta prendendo punti, col punteggio di ciascun passo,
    /// dal punto più alto, così la prima cosa indicata è quella che fa guadagnare di più.
    /// Le schede senza punteggio restano fuori; <paramref name="voci"/> è la fotografia
    /// di adesso.
    /// </summary>
    public static PercorsoDaFare? AvviaPerIlPunteggio(IEnumerable<SchedaDaFare> schede,
        IEnumerable<VoceSalute> voci, IReadOnlyCollection<CosaDaGuardare>? cose = null)
    {
        var punti = PuntiPerArea(voci, cose);
        // Cards whose area has no value get -1 and are dropped, so a card whose area gains exactly
        // 0 still stays in the path. OrderByDescending is stable, so cards with equal points keep
        // their incoming order.
        var passi = (schede ?? Array.Empty<SchedaDaFare>())
            .Select(s => (Scheda: s, Punti: punti.TryGetValue(AreaDellaScheda(s.Chiave) ?? "", out var x) ? x : -1))
            .Where(x => x.Punti >= 0)
            .OrderByDescending(x => x.Punti)
            .Select(x => new PassoDelPercorso
            {
                Chiave = x.Scheda.Chiave,
                Titolo = x.Scheda.Titolo,
                Frase  = x.Scheda.Frase ?? "",
                Azione = x.Scheda.Azione,
                Pagina = x.Scheda.Pagina,
                Quante = Math.Max(1, x.Scheda.Quante),
                GradinoAllInizio = x.Scheda.Gradino,
                Punti  = x.Punti
            })
            .ToList();
        // Null also when no card belongs to an area that is losing points.
        if (passi.Count == 0) return null;

        // The voices are copied into a list here, so later changes to the caller's sequence do not
        // change PuntiRecuperabili.
        var percorso = new PercorsoDaFare(passi)
        {
            PerIlPunteggio = true,
            _voci = (voci ?? Array.Empty<VoceSalute>()).ToList(),
            _cose = cose
        };
        // Il percorso deve lasciare qualcosa: se i suoi passi, presi insieme, non danno
        // alcun guadagno, non si avvia.
        return percorso.PuntiRecuperabili <= 0 ? null : percorso;
    }

    /// <summary>
    /// Il guadagno delle schede date considerate insieme — ogni area una volta sola —,
    /// contando solo le aree che stanno prendendo punti nelle voci attuali.
    /// </summary>
    public static int PuntiDaRecuperare(IEnumerable<SchedaDaFare> schede,
        IEnumerable<VoceSalute> voci, IReadOnlyCollection<CosaDaGuardare>? cose = null)
    {
        // Materialised once because the same list is read twice, by PuntiPerArea and by Guadagno.
        var lista = (voci ?? Array.Empty<VoceSalute>()).ToList();
        var punti = PuntiPerArea(lista, cose);
        var aree = (schede ?? Array.Empty<SchedaDaFare>())
            .Select(s => AreaDellaScheda(s?.Chiave)).Where(a => a is not null && punti.ContainsKey(a)).Distinct()!;
        return ModelloDelVoto.Guadagno(lista, cose, aree!);
    }

    /// <summary>
    /// Riscrive il punteggio dei passi non ancora fatti a partire dalle voci attuali.
    /// Non fa niente negli altri percorsi, i cui passi non hanno un punteggio da tenere.
    /// </summary>
    public void AggiornaIPunti(IEnumerable<VoceSalute> voci, IReadOnlyCollection<CosaDaGuardare>? cose = null)
    {
        // Outside the score path _voci and _cose are never read, so nothing is stored.
        if (!PerIlPunteggio) return;
        _voci = (voci ?? Array.Empty<VoceSalute>()).ToList();
        _cose = cose;
        var punti = PuntiPerArea(_voci, cose);
        foreach (var p in _passi)
        {
            // Un passo già fatto tiene il punteggio che aveva.
            if (p.Esito == EsitoDelPasso.Fatto) continue;
            // Unlike at start-up, an area that no longer has a value gets 0 instead of being
            // removed, so the step stays in the path and its title loses the point count.
            p.Punti = punti.TryGetValue(AreaDellaScheda(p.Chiave) ?? "", out var x) ? x : 0;
        }
    }

    /// <summary>La frase accanto al punteggio: il numero e, se serve ancora, quanto manca a guadagnarlo.</summary>
    public static string FraseDelPunteggio(int punteggio, int ancora) =>
        ancora <= 0 ? Loc.T("Punteggio {0}", "Score {0}", punteggio)
        : ancora == 1 ? Loc.T("Punteggio {0}, ancora +1 punto da recuperare", "Score {0}, 1 more point to recover", punteggio)
        : Loc.T("Punteggio {0}, ancora +{1} punti da recuperare", "Score {0}, {1} more points to recover", punteggio, ancora);

    /// <summary>
    /// I punti in parole: «+1 punto» al singolare e «+N punti» al plurale, nella
    /// lingua corrente.
    /// </summary>
    public static string PuntiInParole(int punti) =>
        punti == 1 ? Loc.T("+1 punto", "+1 point") : Loc.T("+{0} punti", "+{0} points", punti);

    /// <summary>
    /// True se, rimisurando dopo il bottone «Fatto», la scheda del passo compare
    /// ancora. Si azzera quando il passo cambia o viene riaperto.
    /// </summary>
    public bool VistoAncora { get; private set; }

    /// <summary>
    /// True una volta che la misura nuova conferma il passo aperto: solo allora
    /// <see cref="Avanti"/> lo segna fatto, e <see cref="Salta"/> lo conta come fatto.
    /// </summary>
    public bool Confermato { get; private set; }

    /// <summary>
    /// Passa al passo successivo: segna fatto quello aperto solo dopo la conferma
    /// della misura nuova. Senza conferma non fa niente.
    /// </summary>
    public void Avanti()
    {
        var c = Corrente;
        // Without confirmation from a new check, Fatto does nothing: the step neither advances nor
        // changes state.
        if (c is null || !Confermato) return;
        c.Esito = EsitoDelPasso.Fatto;
        Aperto  = false;
        VistoAncora = false;
        Confermato = false;
    }

    /// <summary>
    /// Il passo è stato aperto davvero: da qui il passo appare come «sei qui», e
    /// «Fatto» e «Salta» sono tasti da attivare.
    /// </summary>
    public void SegnaAperto()
    {
        // Opening a step clears the outcome of any earlier check, so an old confirmation never
        // carries over to a reopened step.
        if (Corrente is not null) { Aperto = true; VistoAncora = false; Confermato = false; }
    }

    /// <summary>
    /// La rimisurazione ha di nuovo visto la scheda: si resta sul passo.
    /// </summary>
    public void NonConfermato()
    {
        if (Corrente is not null) VistoAncora = true;
    }

    /// <summary>
    /// Salta il passo e passa al prossimo. Un passo saltato resta nell'elenco con la
    /// sua scheda; se la misura l'aveva già confermato, si segna fatto.
    /// </summary>
    public void Salta()
    {
        var c = Corrente;
        if (c is null) return;
        // Skipping a step already confirmed by the check records it as done, so it is not left in
        // To do.
        c.Esito = Confermato ? EsitoDelPasso.Fatto : EsitoDelPasso.Saltato;
        Aperto  = false;
        VistoAncora = false;
        Confermato = false;
    }

    /// <summary>
    /// Aggiorna il percorso con la fotografia fatta dopo che il passante ha
    /// cambiato qualcosa: un passo la cui scheda non compare più è fatto. Restituisce
    /// true quando il passo corrente cambia; in quel caso il nuovo passo ricomincia
    /// chiuso. Le schede che il percorso non aveva non si aggiungono.
    /// </summary>
    public bool Aggiorna(IEnumerable<SchedaDaFare> schedeDopoLaMisura) => Aggiorna(schedeDopoLaMisura, null);

    public bool Aggiorna(IEnumerable<SchedaDaFare> schedeDopoLaMisura, IEnumerable<string>? messeDaParte)
    {
        // Keys are compared ordinally. A null snapshot counts as empty, so every step not yet done
        // would look gone.
        var ancora = new HashSet<string>((schedeDopoLaMisura ?? Array.Empty<SchedaDaFare>()).Select(s => s.Chiave), StringComparer.Ordinal);
        var parte  = new HashSet<string>(messeDaParte ?? Array.Empty<string>(), StringComparer.Ordinal);
        var lette  = new Dictionary<string, SchedaDaFare>(StringComparer.Ordinal);
        // With duplicate keys the last card read wins.
        foreach (var s in schedeDopoLaMisura ?? Array.Empty<SchedaDaFare>()) lette[s.Chiave] = s;
        foreach (var p in _passi)
        {
            // Text and target are refreshed from the new card, but the starting level is kept so
            // later level rises are still measured against the start. An empty fresh title keeps
            // the old one.
            if (lette.TryGetValue(p.Chiave, out var fresca))
            {
                if (!string.IsNullOrEmpty(fresca.Titolo)) p.Titolo = fresca.Titolo;
                p.Frase  = fresca.Frase  ?? "";
                p.Azione = fresca.Azione;
                p.Pagina = fresca.Pagina;
            }
        }
        // Taken before any change so the return value can tell whether the current step moved.
        var corrente = Corrente;
        // Una scheda sparita che chi ha misurato ha messo da parte — la misura non ha
        // potuto dire se l'area è a posto — esce dal percorso invece di contare come fatta.
        _passi.RemoveAll(p => p.Esito != EsitoDelPasso.Fatto && !ancora.Contains(p.Chiave) && parte.Contains(p.Chiave));
        // Il passo aperto non si segna fatto da solo: la misura nuova lo conferma, e lo
        // porta avanti il bottone Fatto.
        var tocca = Aperto ? Corrente : null;
        // Records whether the open step itself would count as done; it becomes Confermato rather
        // than an outcome.
        bool dopoLaScheda = false;
        foreach (var p in _passi)
        {
            if (p.Esito != EsitoDelPasso.Fatto && !ancora.Contains(p.Chiave))
            {
                if (ReferenceEquals(p, tocca)) dopoLaScheda = true;
                else p.Esito = EsitoDelPasso.Fatto;
            }
        }
        // Una scheda ancora presente ma salita di gradino rispetto all'inizio: il passo
        // da cui era partita è fatto.
        foreach (var p in _passi)
        {
            if (p.Esito != EsitoDelPasso.Fatto && lette.TryGetValue(p.Chiave, out var liberata)
                && liberata.Gradino > p.GradinoAllInizio)
            {
                if (ReferenceEquals(p, tocca)) dopoLaScheda = true;
                else p.Esito = EsitoDelPasso.Fatto;
            }
        }
        // Confermato is rewritten only for an open step still pending, so a check that no longer
        // sees progress clears an earlier confirmation.
        if (tocca is not null && tocca.Esito != EsitoDelPasso.Fatto)
            Confermato = dopoLaScheda;
        // The current step can change even when the open one was untouched, for example when a
        // step before it was removed or marked done.
        bool cambiato = !ReferenceEquals(corrente, Corrente);
        if (cambiato)
        {
            Aperto = false;
            VistoAncora = false;
            Confermato = false;
        }
        return cambiato;
    }

    /// <summary>
    /// Corrente! is safe here because Finito is exactly Corrente being null.
    /// </summary>
    public string Titolo => Finito
        ? Loc.T("Percorso finito", "Path complete")
        : (Aperto ? Loc.T("Adesso: {0}", "Now: {0}", TitoloDelPasso(Corrente!))
                  : Loc.T("Prossimo: {0}", "Next: {0}", TitoloDelPasso(Corrente!)));

    /// <summary>
    /// Il titolo di un passo, col suo punteggio accanto nel percorso del punteggio.
    /// </summary>
    private string TitoloDelPasso(PassoDelPercorso p) =>
        PerIlPunteggio && p.Punti > 0 ? p.Titolo + " (" + PuntiInParole(p.Punti) + ")" : p.Titolo;

    /// <summary>
    /// Cases in priority order: finished, then open and confirmed, then open and still seen, then
    /// open, then not yet opened.
    /// </summary>
    public string Frase            // La nota accanto al titolo, frasi compiute.
        => Finito
            ? (Saltate == 0 ? Loc.T("Tutti i passi del percorso sono completati e sono stati tolti da Da fare.", "All steps are done and have been removed from To do.") : Loc.T(Saltate == 1 ? "1 passo saltato: resta in Da fare." : "{0} passi saltati: restano in Da fare.", Saltate == 1 ? "1 step skipped: it stays in To do." : "{0} steps skipped: they stay in To do.", Saltate))
            : (Aperto && Confermato
                ? Loc.T("Questo passo risulta fatto. Premi “Fatto” per andare avanti.", "This step is done. Press “Done” to move on.")
                : (Aperto && VistoAncora
                ? (string.IsNullOrWhiteSpace(Corrente!.Frase) ? Loc.T("La misura nuova lo vede ancora: se è appena stato fatto può volerci qualche secondo, altrimenti si può saltare.", "The new check still sees it. If you just did it, it may take a few seconds. Otherwise, you can skip it.") : Loc.T("Ancora presente: {0}", "Still there: {0}", Corrente.Frase.TrimEnd('.') + "."))
                : (Aperto ? Loc.T("Quando hai finito, premi “Fatto”: BraleTra rimisura e segna il passo solo se la misura nuova lo conferma.", "When you're done, press “Done”: BraleTra checks again and marks the step only if the new check confirms it.")
                : (Saltate == 0 ? Loc.T("Ogni riparazione si fa nella sua pagina, con la sua conferma.", "Each fix happens on its own page, with its own confirmation.") : Loc.T(Saltate == 1 ? "1 passo saltato finora." : "{0} passi saltati finora.", Saltate == 1 ? "1 step skipped so far." : "{0} steps skipped so far.", Saltate)))));
}
