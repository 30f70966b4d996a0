using System.Text.RegularExpressions;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>Un problema che Analizza ha visto: per arrivare alla riparazione da mandare in automatico.
/// Il titolo serve solo a dire all'utente cosa escludiamo e perché.</summary>
public sealed class ProblemaRilevato
{
    public string Titolo { get; set; } = "";
    public string Risoluzione { get; set; } = "";
}

/// <summary>Una voce del piano: quello che si farà davvero, nell'ordine in cui girerà.</summary>
public sealed class PassoDiEmergenza
{
    public string Titolo { get; set; } = "";
    public Risoluzione Risoluzione { get; set; } = new Risoluzione();
}

/// <summary>Un problema che "Ripara tutto" NON mette nel piano. L'utente lo vede e sa
/// perché e qual è la strada alternativa.</summary>
public sealed class ProblemaEscluso
{
    public string Titolo { get; set; } = "";
    /// <summary>La spiegazione da mostrare: cosa c'è di diverso e perché non va in automatico.</summary>
    public string Perche { get; set; } = "";
    /// <summary>Il pulsante da usare dalla finestra di Risolvi, se la Risoluzione ne ha uno solo.</summary>
    public string Tasto { get; set; } = "";
}

/// <summary>Il piano di "Ripara tutto", preparato e non ancora eseguito: serve a far leggere
/// all'utente COSA succederà prima di dargli il via, e dice se ne vale la pena.</summary>
public sealed class PianoDiEmergenza
{
    public List<PassoDiEmergenza> Passi { get; } = new();
    public List<ProblemaEscluso> DaFareAMano { get; } = new();

    /// <summary>Quando non c'è niente da fare in automatico il pulsante "Ripara tutto"
    /// non deve partire a vuoto: si spiega e basta.</summary>
    public bool CeQualcosaDaFare => Passi.Count > 0;

    /// <summary>Vero quando almeno un passo vuole il punto di ripristino.</summary>
    public bool VuoleIlPuntoDiRipristino => Passi.Any(p => p.Risoluzione.PuntoDiRipristino);

    /// <summary>La somma dei tempi massimi dei passi: la durata del lavoro, in minuti.</summary>
    public int MinutiMassimi => Passi.Sum(p => p.Risoluzione.MinutiMassimi);

    /// <summary>La durata in parole, pronta da stampare.</summary>
    public string DurataInParole => MinutiMassimi > 0
        ? Loc.N(MinutiMassimi,
            "fino a 1 minuto",
            "fino a {0} minuti",
            "up to 1 minute",
            "up to {0} minutes")
        : Loc.T("pochi secondi", "a few seconds");
}

/// <summary>Una riga del resoconto finale: cosa è stato fatto e com'è andata DAVVERO
/// (riletta dopo la riparazione, non la faccia della riparazione).</summary>
public sealed class VoceResoconto
{
    public string Titolo { get; set; } = "";
    public string Chiave { get; set; } = "";
    public StatoEsito Stato { get; set; } = StatoEsito.NonRiuscita;
    public string Testo { get; set; } = "";

    /// <summary>Vero quando l'autoverifica non ha potuto leggere l'esito: ci si affida alla
    /// faccia della riparazione e si SEGNA, non si fa finta che sia certo.</summary>
    public bool EsitoNonLeggibile { get; set; }

    /// <summary>Le righe di registro annullabili di questa riparazione: di norma una.</summary>
    public List<VoceCura> VociRegistro { get; } = new();
    public bool Annullabile => VociRegistro.Any(v => v.Annullabile);

    public bool Riuscita => Stato == StatoEsito.Riuscita;
}

/// <summary>Il resoconto di "Ripara tutto": cosa è stato fatto, cosa non si è potuto fare,
/// e cosa è rimasto fuori perché va fatto a mano.</summary>
public sealed class ResocontoEmergenza
{
    public List<VoceResoconto> Voci { get; } = new();
    public List<ProblemaEscluso> DaFareAMano { get; } = new();
    public bool PuntoCreato { get; set; }
    public bool Annullato { get; set; }

    /// <summary>La nota sul punto di ripristino creato, da dire nel resoconto accanto al punto.</summary>
    public string NotaPunto { get; set; } = "";

    public int Riuscite => Voci.Count(v => v.Riuscita);
    public int NonRiuscite => Voci.Count(v => !v.Riuscita && !v.EsitoNonLeggibile);
    public int NonLeggibili => Voci.Count(v => v.EsitoNonLeggibile);
    public bool HaAnnullabili => Voci.Any(v => v.Annullabile);

    /// <summary>La riga grossa del resoconto: quante riparazioni, e come sono andate.</summary>
    public string Riepilogo
    {
        get
        {
            if (Annullato) return Loc.T("Annullato: non è stato toccato niente.",
                "Canceled: nothing was touched.");
            if (Voci.Count == 0)
                return Loc.T("Niente da fare in automatico: quello che resta va fatto a mano, con la guida di BraleTra.",
                    "Nothing to do automatically: what's left must be done by hand, with BraleTra guiding you.");
            var parti = new List<string>
            {
                Riuscite == 1
                    ? Loc.T("1 riuscita", "1 succeeded")
                    : Loc.T("{0} riuscite", "{0} succeeded", Riuscite),
            };
            if (NonRiuscite > 0)
                parti.Add(NonRiuscite == 1
                    ? Loc.T("1 non riuscita", "1 failed")
                    : Loc.T("{0} non riuscite", "{0} failed", NonRiuscite));
            if (NonLeggibili > 0)
                parti.Add(NonLeggibili == 1
                    ? Loc.T("1 con esito non leggibile", "1 with unreadable result")
                    : Loc.T("{0} con esito non leggibile", "{0} with unreadable result", NonLeggibili));
            return (Voci.Count == 1
                    ? Loc.T("1 riparazione: ", "1 repair: ")
                    : Loc.T("{0} riparazioni: ", "{0} repairs: ", Voci.Count))
                + string.Join(", ", parti) + ".";
        }
    }
}

/// <summary>Esegue il piano di "Ripara tutto": un punto di ripristino, poi le riparazioni
/// automatiche in sequenza, ciascuna con la sua verifica.</summary>
public sealed class RiparazioneDiEmergenza
{
    private readonly CatalogoRisoluzioni _catalogo;
    private readonly MotoreRisoluzioni _motore;
    private readonly RegistroCure _registro;
    private readonly CuraServizi? _servizi;

    public RiparazioneDiEmergenza(CatalogoRisoluzioni catalogo, MotoreRisoluzioni motore,
        RegistroCure registro, CuraServizi? servizi = null)
    {
        _catalogo = catalogo;
        _motore = motore;
        _registro = registro;
        _servizi = servizi;
    }

    /// <summary>Prepara il piano a partire dai problemi visti da Analizza: un passo per
    /// riparazione AUTOMATICA, senza ripetizioni; i problemi che richiedono una scelta
    /// finiscono nella lista di quello che resta da fare a mano.</summary>
    public PianoDiEmergenza Prepara(IEnumerable<ProblemaRilevato> rilevati)
    {
        var piano = new PianoDiEmergenza();
        // Ordinal comparison: two problems that name the same fix key, even with different titles,
        // become one step; keys differing only in case stay separate.
        var viste = new HashSet<string>(StringComparer.Ordinal);
        var passi = new List<PassoDiEmergenza>();

        // A null sequence or a null item yields an empty plan rather than an exception.
        foreach (var r in rilevati ?? Enumerable.Empty<ProblemaRilevato>())
        {
            if (r == null || string.IsNullOrWhiteSpace(r.Risoluzione)) continue;
            // Duplicates are dropped before the catalog lookup, so a key missing from the catalog
            // is listed only once under things to do by hand, using the first title seen.
            if (!viste.Add(r.Risoluzione)) continue;

            var ris = _catalogo.Trova(r.Risoluzione);
            if (ris == null)
            {
                piano.DaFareAMano.Add(new ProblemaEscluso
                {
                    Titolo = r.Titolo,
                    Perche = Loc.T("non c'è una riparazione che BraleTra possa fare da solo",
                        "there is no fix BraleTra can run on its own"),
                });
                continue;
            }
            // A fix outside "Repair all" goes to the manual list with its button label, so the
            // user knows which button to press in the Risolvi window.
            if (!ris.EntraInRiparaTutto)
            {
                piano.DaFareAMano.Add(new ProblemaEscluso
                {
                    Titolo = r.Titolo,
                    Tasto = ris.Etichetta,
                    Perche = ris.Modo != ModoRisoluzione.Semplice
                        ? Loc.T("apre una schermata: la scelta resta a chi usa il computer",
                            "it opens a screen: the choice is yours")
                        : Loc.T("cambia o ferma qualcosa di chi usa il computer: "
                                + "va avviata a mano, con conferma",
                            "it changes or stops something of yours: "
                                + "start it yourself, with confirmation"),
                });
                continue;
            }
            passi.Add(new PassoDiEmergenza { Titolo = r.Titolo, Risoluzione = ris });
        }

        // servizi prima (i componenti di Windows li possono chiamare), la rete subito
        // dopo, aggiornamento e integrità per ultimi (possono metterci parecchio)
        foreach (var p in passi.OrderBy(p => Ordine(p.Risoluzione)).ThenBy(p => p.Risoluzione.MinutiMassimi))
            piano.Passi.Add(p);

        return piano;
    }

    private static int Ordine(Risoluzione r)
    {
        // Only the prefix of the key decides rank 0, so every key under those two service prefixes
        // runs first, whatever its suffix.
        var (prefisso, _) = Risoluzione.Spezza(r.Chiave);
        if (prefisso == "servizio.avvia" || prefisso == "servizio.dipendenza") return 0;
        if (r.Chiave == "rete.ripristina") return 1;
        if (r.Chiave == "windows-update.ripristina") return 2;
        // Example: a plan with "integrita.sfc", "rete.ripristina" and an unlisted key runs network
        // (1), the unlisted key (5), then integrity (9).
        if (r.Chiave == "integrita.sfc" || r.Chiave == "integrita.ripara") return 9;
        return 5;
    }

    /// <summary>La conferma prima di partire: dice QUANTO ci vuole e CHE il punto di
    /// ripristino si crea.</summary>
    public static string TestoDiConferma(PianoDiEmergenza piano)
    {
        var parti = new List<string>();
        parti.Add(Loc.T("Passi previsti, in quest'ordine:", "Steps, in this order:"));
        var n = 0;
        foreach (var p in piano.Passi)
        {
            n++;
            var tempo = p.Risoluzione.MinutiMassimi > 0
                ? Loc.N(p.Risoluzione.MinutiMassimi, " (fino a 1 minuto)",
                    " (fino a {0} minuti)", " (up to 1 minute)", " (up to {0} minutes)")
                : "";
            // Numbering starts at 1 and follows piano.Passi, which is the same order Esegui uses,
            // so the confirmation lists the steps exactly as they will run.
            parti.Add(n + ". " + p.Risoluzione.Titolo + tempo);
        }
        parti.Add("");
        parti.Add(Loc.T("Durata stimata: {0}. Tutto gira in sottofondo: intanto il computer si può usare.",
            "Estimated duration: {0}. Everything runs in the background: you can keep using the computer.",
            piano.DurataInParole));
        if (piano.VuoleIlPuntoDiRipristino)
            parti.Add(Helpers.DangerGate.FraseDelPuntoPrima(Loc.T(
                    "Prima di cominciare viene creato un punto di ripristino, cioè una fotografia del sistema a cui tornare se qualcosa andasse storto.",
                    "Before starting, a restore point is created: a snapshot of the system to go back to if anything goes wrong.")
                + " " + Helpers.DangerGate.AvvertenzaProtezione));
        parti.Add(Loc.T("Nessun file personale viene toccato. Ogni passo viene riletto alla fine: il resoconto dice "
                + "com'è andata davvero.",
            "No personal file is touched. Every step is checked again at the end: the report "
                + "says how it really went."));
        if (piano.DaFareAMano.Count > 0)
        {
            parti.Add("");
            parti.Add(Loc.T("Restano da fare a mano, una per volta: {0}.",
                "Left to do by hand, one at a time: {0}.",
                Helpers.ElencoDiFrasi.Unisci(piano.DaFareAMano
                    .Select(e => (e.Titolo ?? "").TrimEnd('.', ' ')))));
        }
        return string.Join("\n", parti);
    }

    /// <summary>Annulla tutto quello che il resoconto di "Ripara tutto" ha cambiato, riga per
    /// riga annullabile, con la stessa strada dell'Annulla singolo (<c>CuraServizi</c>).</summary>
    public List<string> AnnullaTutto(ResocontoEmergenza resoconto)
    {
        var esiti = new List<string>();
        // Without CuraServizi nothing is undone and the list comes back empty; an empty result
        // does not prove there was nothing to undo.
        if (resoconto == null || _servizi == null) return esiti;
        foreach (var voce in resoconto.Voci)
            foreach (var riga in voce.VociRegistro.Where(v => v.Annullabile).ToList())
            {
                var e = _servizi.Annulla(riga);
                esiti.Add(e.Testo);
            }
        return esiti;
    }

    /// <summary>Esegue il piano: conferma, punto di ripristino, riparazioni. Va
    /// chiamato su thread UI. <paramref name="avanzamento"/> aggiorna la riga di stato;
    /// <paramref name="passoFinito"/> avvisa a ogni riparazione conclusa, nel suo stato VERO.</summary>
    public async Task<ResocontoEmergenza> Esegui(PianoDiEmergenza piano,
        Action<string>? avanzamento = null, Action<VoceResoconto>? passoFinito = null,
        string? testoSi = null)
    {
        var resoconto = new ResocontoEmergenza();
        resoconto.DaFareAMano.AddRange(piano.DaFareAMano);
        // The manual list is copied before this return, so even an empty plan reports what is left
        // to do by hand.
        if (!piano.CeQualcosaDaFare) return resoconto;

        var titolo = Loc.T("Ripara tutto", "Repair all");
        if (!_motore.Conferma(titolo, TestoDiConferma(piano), testoSi ?? Loc.T("Ripara ora", "Repair now")))
        {
            resoconto.Annullato = true;
            return resoconto;
        }

        // il punto di ripristino PRIMA del primo ritocco: è la rete se qualcosa non torna
        if (piano.VuoleIlPuntoDiRipristino)
        {
            avanzamento?.Invoke(Loc.T("Creazione del punto di ripristino…", "Creating the restore point…"));
            try
            {
                // The restore point runs on the thread pool so the UI thread stays free; an
                // exception is logged and leaves PuntoCreato false, which leads to the question
                // below.
                resoconto.PuntoCreato = await Task.Run(() => _motore.PuntoDiRipristino(titolo));
            }
            catch (Exception ex)
            {
                Log.Warn("emergenza", "punto di ripristino: " + ex.Message);
            }
            // un guasto della nota si scarta: non cambia l'esito del punto
            if (resoconto.PuntoCreato)
            {
                // NotaDelPunto returning null is turned into an empty string, and an exception is
                // swallowed here.
                try { resoconto.NotaPunto = _motore.NotaDelPunto() ?? ""; }
                catch { }
            }
            // The user is asked about going on without a restore point only when creating it
            // failed; refusing returns before any step has been applied.
            if (!resoconto.PuntoCreato && !_motore.ProcedereSenzaPunto(titolo))
            {
                // senza punto l'utente non vuole procedere: non si tocca niente
                resoconto.Annullato = true;
                resoconto.Voci.Clear();
                return resoconto;
            }
        }

        var passoDoc = 0;
        foreach (var passo in piano.Passi)
        {
            passoDoc++;
            avanzamento?.Invoke(Loc.T("{0} di {1}: {2}…", "{0} of {1}: {2}…",
                passoDoc, piano.Passi.Count, passo.Risoluzione.Titolo));
            // Each step gets a unique name so that VociDelPasso later collects only the registry
            // lines written while this step was running.
            var nomePasso = "emergenza:" + Guid.NewGuid().ToString("N");
            _registro.PassoInCorso = nomePasso;
            EsitoRisoluzione esito;
            // The plan was confirmed, and its restore point made, once for all the steps; the
            // engine still reads the result again after each fix. An exception does not stop the
            // loop: the step is recorded as failed and the next one runs.
            try { esito = await _motore.Applica(passo.Risoluzione, avanzamento, giaConfermata: true); }
            catch (Exception ex)
            {
                esito = new EsitoRisoluzione
                {
                    Stato = StatoEsito.NonRiuscita,
                    Testo = MessaggioDiErrore.PerLUtente("emergenza", passo.Risoluzione.Titolo, ex),
                };
            }
            var voce = new VoceResoconto
            {
                Titolo = passo.Risoluzione.Titolo,
                Chiave = passo.Risoluzione.Chiave,
                Stato = esito.Stato == StatoEsito.Aperta ? StatoEsito.Riuscita : esito.Stato,
                Testo = esito.Testo,
                // esito non leggibile: nel resoconto si SEGNA che non c'è una lettura vera
                EsitoNonLeggibile = esito.Stato != StatoEsito.Riuscita
                    && ELeggibileAMeta(esito.Testo),
            };
            var (prefisso, _) = Risoluzione.Spezza(passo.Risoluzione.Chiave);
            // I servizi del PC lasciano già la propria riga annullabile in "servizi" (Prima/Dopo,
            // CuraServizi): un'altra in "flusso" per lo stesso ritocco raddoppierebbe il registro.
            if (!prefisso.StartsWith("servizio.", StringComparison.Ordinal))
            {
                // registro del flusso
                try
                {
                    _registro.Registra(new VoceCura
                    {
                        Chiave = passo.Risoluzione.Chiave,
                        Cosa = Loc.T("Ripara ora: {0}", "Repair now: {0}", passo.Risoluzione.Titolo),
                        Esito = esito.Testo,
                        Riuscita = voce.Riuscita,
                    });
                }
                catch (Exception ex) { Log.Warn("emergenza", "registro: " + ex.Message); }
            }
            // PassoInCorso is cleared before the lines are read back, so later writes are not
            // attached to this step. The clear is not reached if the registry call at 319 throws.
            _registro.PassoInCorso = "";
            foreach (var v in VociDelPasso(nomePasso)) voce.VociRegistro.Add(v);
            resoconto.Voci.Add(voce);
            passoFinito?.Invoke(voce);
        }
        return resoconto;
    }

    /// <summary>Vero quando il testo dell'esito dice che non si è potuto leggere: l'esito è
    /// quello della riparazione, non verificato. In italiano e in inglese (la riparazione
    /// risponde in inglese con una Windows inglese).</summary>
    internal static bool ELeggibileAMeta(string? testo)
    {
        // The text is matched in lower case, so the patterns below must be written in lower case.
        // A null text matches nothing.
        var t = (testo ?? "").ToLowerInvariant();
        return Regex.IsMatch(t, @"non si (è|sono) potut[oaie] leggere")
            || t.Contains("non leggibile") || t.Contains("non si dice")
            || Regex.IsMatch(t, @"(could not|couldn't|cannot|can't|can not) be read")
            || t.Contains("unreadable") || t.Contains("is not said") || t.Contains("isn't said");
    }

    private List<VoceCura> VociDelPasso(string nomePasso)
    {
        // A registry read that fails gives an empty list: the step simply shows as not undoable
        // and the run goes on.
        try { return _registro.VociDelPasso(nomePasso); }
        catch { return new List<VoceCura>(); }
    }
}
