using System.Collections.Generic;

namespace BraleTra.Cervello;

/// <summary>
/// L'angolo dove si ricorda il filo: su quale ambito si parla da un po',
/// e quale intervento Cervello ha appena proposto — perché a un «sì» o a
/// un «ok» possano voler dire ancora qualcosa.
///
/// Vive per quanto la chat resta aperta (tutta la sessione del programma),
/// non per tutto il tempo: un'aspettativa lasciata lì il giorno prima
/// sarebbe sorprendente, non utile. Per "dimenticala" — o ripartire — la
/// si può azzerare del tutto.
///
/// Oltre alla memoria dell'ultima proposta, qui si ricordano anche le ultime
/// scelte proposte e quali di esse l'operatore ha già rifiutato.
/// </summary>
public sealed class MemoriaConversazione
{
    /// <summary>Quanti turni resta viva un'aspettativa — un po' di margine, non il vecchio sì distratto.</summary>
    public const int TurniDiValidita = 3;

    /// <summary>
    /// Counts NuovoTurno calls since the last Proponi. It only grows while a proposal is pending,
    /// and Proponi and Chiudi set it back to 0.
    /// </summary>
    public int TurniDallaProposta { get; private set; }

    /// <summary>L'ambito del giro in corso.</summary>
    public string Argomento { get; private set; } = "";

    /// <summary>La proposta aperta: cosa farebbe Cervello se arrivasse un «sì».</summary>
    public string SkillInSospeso { get; private set; } = "";

    /// <summary>Come Cervello ha chiamato la proposta aperta.</summary>
    public string EtichettaInSospeso { get; private set; } = "";

    /// <summary>Le scelte del «vuoi A o B?» aperto.</summary>
    public string[] SceltePerChiarire { get; private set; } = new string[0];

    /// <summary>Le proposte che l'operatore ha già lasciato perdere, per non riproporle.</summary>
    private readonly HashSet<string> _rifiutate =
        new(System.StringComparer.Ordinal);

    /// <summary>È ancora aperta una proposta cui poter dire «sì»?</summary>
    public bool PropostaViva => SkillInSospeso.Length > 0 && TurniDallaProposta <= TurniDiValidita;

    /// <summary>È aperto un «vuoi A o B?» cui poter rispondere «la prima» o «la
    /// seconda».</summary>
    public bool AspettoUnChiarimento => SceltePerChiarire.Length > 0;

    /// <summary>L'operatore ha appena parlato: il turno avanza (e l'aspettativa invecchia con lui).</summary>
    public void NuovoTurno(Comprensione c)
    {
        if (c == null) return;
        // Ages only while a proposal is pending, so idle turns cannot build up a count. With
        // TurniDiValidita = 3 the proposal survives three turns (1, 2, 3) and stops being
        // PropostaViva on the fourth.
        if (SkillInSospeso.Length > 0) TurniDallaProposta++; // invecchia — ma aspetta

        // Un botto sociale non cambia argomento né invalida nulla.
        if (c.RiferitaAlPrecedente || Intenti.ESociale(c.Intento)) return;
        // «e HWMonitor?» dopo aver parlato del disco: domanda sullo stesso filo.
        if (c.Intento == "fuori-ambito") return;

        // The first topic (empty Argomento) clears nothing. Only a real switch from one intent to
        // another drops the pending proposal, the choices and the plan.
        if (Argomento.Length > 0 && c.Intento != Argomento)
        {
            // Il filo è cambiato argomento: ciò che si aspettava non c'entra più.
            SkillInSospeso = "";
            EtichettaInSospeso = "";
            // A new empty array, never null, so AspettoUnChiarimento and the index reads stay
            // valid.
            SceltePerChiarire = new string[0];
            PianoProposto = new string[0];
        }
        // Reached only for non-social, in-scope turns that are not a follow-up. The earlier
        // returns leave Argomento as it was.
        Argomento = c.Intento;
    }

    /// <summary>La schermata aperta per ultima.</summary>
    public string SchermataDiPrima { get; private set; } = "";

    public int TurniDallaSchermata { get; private set; }

    /// <summary>
    /// Same window as the other threads: valid while the count is 0..4, gone on the fifth
    /// PassaUnTurno.
    /// </summary>
    public bool SchermataViva => SchermataDiPrima.Length > 0 && TurniDallaSchermata <= TurniDelFilo;

    /// <summary>Ricorda la schermata aperta e ne azzera i turni.</summary>
    public void RicordaSchermata(string chiave)
    {
        // Blank keys are ignored, so the previous screen and its age stay as they were.
        if (string.IsNullOrWhiteSpace(chiave)) return;
        SchermataDiPrima = chiave;
        TurniDallaSchermata = 0;
    }

    /// <summary>L'uso di prima era un'apertura? Per «guardalo dentro» / «tienilo
    /// d'occhio» nei turni di sguardo.</summary>
    public bool UltimaEraUnApertura { get; private set; }

    /// <summary>Ricorda se l'ultima azione era un'apertura (true) o un'osservazione.</summary>
    public void RicordaApertura(bool aperta) => UltimaEraUnApertura = aperta;

    /// <summary>Il soggetto di cui si parla — un pc, un programma, un disco, un servizio.</summary>
    public string SoggettoNome { get; private set; } = "";
    public int TurniDalSoggetto { get; private set; }

    /// <summary>Il soggetto vale solo finché il filo è fresco.</summary>
    public bool SoggettoVivo => SoggettoNome.Length > 0 && TurniDalSoggetto <= TurniDelFilo;

    /// <summary>Una misura detta in parole — per riprenderla dal rovescio.</summary>
    public string FraseDellaMisura { get; private set; } = "";
    public int TurniDallaMisura { get; private set; }
    public bool MisuraViva => FraseDellaMisura.Length > 0 && TurniDallaMisura <= TurniDelFilo;

    /// <summary>La domanda appena chiesta — «guardalo», «e il processore?» la riprendono.</summary>
    public string DomandaPrecedente { get; private set; } = "";
    public int TurniDallaDomanda { get; private set; }
    public bool DomandaViva => DomandaPrecedente.Length > 0 && TurniDallaDomanda <= TurniDelFilo;

    /// <summary>Ricorda la domanda di questo giro.</summary>
    public void RicordaDomanda(string frase)
    {
        if (string.IsNullOrWhiteSpace(frase)) return;
        DomandaPrecedente = frase;
        TurniDallaDomanda = 0;
    }

    /// <summary>Quanti turni regge il filo del soggetto e della misura prima di svanire.</summary>
    public const int TurniDelFilo = 4;

    /// <summary>L'ultimo elenco detto — «il secondo», «il primo» lo riprendono.</summary>
    public System.Collections.Generic.List<VoceElencata> UltimoElenco { get; private set; } = new();
    public string FraseDellElenco { get; private set; } = "";
    public int TurniDallElenco { get; private set; }

    /// <summary>La voce appena indicata — così «falla apparire / la prima» resta sullo
    /// stesso oggetto senza ridirlo.</summary>
    public VoceElencata VoceIndicata { get; private set; }
    /// <summary>
    /// -1 means no position has been pointed at yet. It is stored as given, with no range check
    /// against UltimoElenco.
    /// </summary>
    public int PosizioneIndicata { get; private set; } = -1;

    /// <summary>Ricorda quale voce di un elenco è appena stata indicata, e in che
    /// posizione, così il turno che segue resta su quella.</summary>
    public void RicordaVoceIndicata(VoceElencata voce, int posizione)
    {
        VoceIndicata = voce;
        PosizioneIndicata = posizione;
    }

    /// <summary>L'elenco è vivo? Entro <see cref="TurniDelFilo"/> turni.
    /// Oltre, cade — «il secondo» d'una domanda vecchia non regge.</summary>
    public bool ElencoVivo => UltimoElenco.Count > 0 && TurniDallElenco <= TurniDelFilo;

    /// <summary>Quell'elenco era fatto di cause, e può essere steso per voce.</summary>
    public bool AltreDetteAVoce { get; set; }

    /// <summary>Ricorda l'ultimo elenco perché «il secondo», «il primo», «ciascuno»
    /// restino sugli stessi oggetti.</summary>
    public void RicordaElenco(System.Collections.Generic.List<VoceElencata> voci, string frase)
    {
        // An empty or null list leaves the previous list and its age alone, so "the second one"
        // still refers to the last real list.
        if (voci == null || voci.Count == 0) return;
        // Stores its own copy, so later edits to the caller's list do not change what "the second
        // one" means.
        UltimoElenco = new System.Collections.Generic.List<VoceElencata>(voci);
        FraseDellElenco = frase ?? "";
        TurniDallElenco = 0;
    }

    /// <summary>Ricorda l'ultimo elenco fatto delle sue cause — «il secondo» di un elenco
    /// di cause è la seconda causa.</summary>
    public void RicordaElencoDaCause(System.Collections.Generic.List<Causa> cause, string frase)
    {
        // Causes that DaCausa turns into null are dropped, so positions count only the usable
        // items. If none survive, RicordaElenco ignores the result.
        if (cause == null || cause.Count == 0) return;
        var voci = new System.Collections.Generic.List<VoceElencata>();
        foreach (var c in cause)
        {
            var v = VoceElencata.DaCausa(c);
            if (v != null) voci.Add(v);
        }
        RicordaElenco(voci, frase);
    }

    /// <summary>Ricorda l'ultima risposta e il suo fatto netto — così «puoi tradurlo»
    /// e «tienilo d'occhio» cadono sullo stesso oggetto della domanda di prima.</summary>
    public string UltimaRisposta { get; private set; } = "";
    public string UltimoFatto { get; private set; } = "";
    public void RicordaLaRisposta(string testo, string fatto)
    {
        UltimaRisposta = testo ?? "";
        UltimoFatto = fatto ?? "";
    }

    /// <summary>Appena l'operatore ha riparlato dopo una risposta: ciascun filo del turno
    /// avanza e, oltre una finestra, cade.</summary>
    public void PassaUnTurno()
    {
        // Each thread ages only once it holds something. A thread that was never set stays at 0
        // and becomes valid from its first Ricorda call.
        if (SoggettoNome.Length > 0) TurniDalSoggetto++;
        if (FraseDellaMisura.Length > 0) TurniDallaMisura++;
        if (DomandaPrecedente.Length > 0) TurniDallaDomanda++;
        if (UltimoElenco.Count > 0) TurniDallElenco++;
        if (SchermataDiPrima.Length > 0) TurniDallaSchermata++;
    }

    /// <summary>Da qui in poi quel soggetto regge il filo dei prossimi turni —
    /// «guardalo», «tienilo d'occhio» lo trovano.</summary>
    public void RicordaSoggetto(string nome)
    {
        if (string.IsNullOrWhiteSpace(nome)) return;
        SoggettoNome = nome;
        TurniDalSoggetto = 0;
    }

    /// <summary>Ricorda una misura come l'ha detta, così il turno successivo può
    /// tradurla al rovescio.</summary>
    public void RicordaMisura(string frase)
    {
        if (string.IsNullOrWhiteSpace(frase)) return;
        FraseDellaMisura = frase;
        TurniDallaMisura = 0;
    }

    /// <summary>La frase con cui Cervello ha fatto la proposta aperta.</summary>
    public string FraseProposta { get; private set; } = "";

    /// <summary>Fissa una skill come proposta aperta («la proposta in sospeso»),
    /// insieme al modo in cui Cervello la nomina.</summary>
    public void Proponi(string skill, string etichetta, string frase = "")
    {
        SkillInSospeso = skill ?? "";
        EtichettaInSospeso = etichetta ?? "";
        FraseProposta = frase ?? "";
        TurniDallaProposta = 0;
        PianoProposto = new string[0]; // una proposta sola, salvo che sia un piano
    }

    /// <summary>Propone un piano di più skill.</summary>
    public void ProponiPiano(string[] skills, string etichetta)
    {
        if (skills == null || skills.Length == 0) return;
        // Proponi empties PianoProposto, so the plan must be assigned after it. Otherwise every
        // plan would be wiped straight away.
        Proponi(skills[0], etichetta); // la prima è la proposta attuale
        // Keeps the caller's array reference. The first skill is both SkillInSospeso and
        // PianoProposto[0].
        PianoProposto = skills;
    }

    /// <summary>Il piano proposto, quando la proposta è fatta di più skill.</summary>
    public string[] PianoProposto { get; private set; } = new string[0];

    /// <summary>Fissa A e B perché l'operatore possa scegliere con «la prima» /
    /// «la seconda» senza ridirle.</summary>
    public void ChiediChiarimento(params string[] intenti)
    {
        // A null params array becomes empty, so no clarification is open.
        SceltePerChiarire = intenti ?? new string[0];
    }

    /// <summary>
    /// Chiude l'aspettativa. Se stava proponendo una skill e l'operatore l'ha
    /// lasciata perdere (rifiutata), la annota.
    /// </summary>
    public void Chiudi(bool rifiutata = false)
    {
        // A skill is recorded only when a decline happens and something is pending. The refused
        // set survives Chiudi and is emptied only by Dimentica.
        if (rifiutata && SkillInSospeso.Length > 0) _rifiutate.Add(SkillInSospeso);
        SkillInSospeso = "";
        EtichettaInSospeso = "";
        FraseProposta = "";
        // Set back to 0 with the skill emptied. PropostaViva already fails on the empty skill, so
        // no stale count carries over to the next Proponi.
        TurniDallaProposta = 0;
        SceltePerChiarire = new string[0];
        PianoProposto = new string[0];
    }

    /// <summary>
    /// Ricorda l'argomento di cui si parla — ma non se è vuoto, fuori ambito
    /// o solo un botto sociale.
    /// </summary>
    public void RicordaArgomento(string? intento)
    {
        // Matches the filter in NuovoTurno: empty, out-of-scope and social intents never become
        // the topic.
        if (string.IsNullOrEmpty(intento) || intento == "fuori-ambito")
            return;
        // Un saluto o un ringraziamento non porta l'argomento al sociale.
        if (Intenti.ESociale(intento)) return;
        Argomento = intento;
    }

    /// <summary>
    /// Ha rifiutato questa skill quando la proponeva? Così «vai» dopo un
    /// rifiuto non la ripropone.
    /// </summary>
    public bool GiaRifiutata(string skill)
        => !string.IsNullOrEmpty(skill) && _rifiutate.Contains(skill);

    /// <summary>
    /// Cosa vuole dire «sì»? Se l'intento della frase è proprio un assenso e
    /// aspettavamo un consenso, la skill in sospeso; altrimenti nulla — un sì
    /// a vanvera non fa nulla.
    /// </summary>
    public string RisolviConsenso(Comprensione c)
    {
        // Only an explicit "consenso" intent counts, and only inside the validity window. A late
        // or stray yes returns "".
        if (c == null || c.Intento != "consenso") return "";
        if (!PropostaViva) return "";
        // Returned as is even when GiaRifiutata is true. Checking for refusals is left to the
        // caller.
        return SkillInSospeso; // la proposta aperta, comunque si presenti
    }

    /// <summary>
    /// Quale delle scelte del chiarimento aperto ha indicato l'operatore?
    /// Senza una domanda aperta, nessuna.
    /// </summary>
    public string RisolviChiarimento(Comprensione c)
    {
        // An empty string means no choice was picked.
        if (c == null || !AspettoUnChiarimento) return "";

        // Una sola scelta e un «sì» secco: è la conferma di quella.
        if (SceltePerChiarire.Length == 1 && c.Intento == "consenso")
            return SceltePerChiarire[0];

        // An exact intent match wins over the positional words, so naming an option directly beats
        // a "prim"/"second" fragment in the text.
        foreach (var s in SceltePerChiarire) if (c.Intento == s) return s;

        // «la prima» / «la seconda» per posizione.
        var n = c.Normalizzato;
        // Matches by substring on the normalized text, so "prima" and "primo" both pick option 0.
        // This check runs before "second", so a sentence containing both picks the first option.
        if (n.Contains("prim", System.StringComparison.Ordinal) && SceltePerChiarire.Length > 0)
            return SceltePerChiarire[0];
        // Needs at least two options. With only one, "la seconda" resolves to nothing.
        if (n.Contains("second", System.StringComparison.Ordinal) && SceltePerChiarire.Length > 1)
            return SceltePerChiarire[1];

        // Nothing matched: the clarification stays open for the next turn.
        return "";
    }

    /// <summary>Azzera tutto: si riparte da una conversazione nuova.</summary>
    public void Dimentica()
    {
        Argomento = "";
        UltimaRisposta = "";
        UltimoFatto = "";
        SoggettoNome = "";
        TurniDalSoggetto = 0;
        FraseDellaMisura = "";
        TurniDallaMisura = 0;
        DomandaPrecedente = "";
        TurniDallaDomanda = 0;
        UltimoElenco = new System.Collections.Generic.List<VoceElencata>();
        FraseDellElenco = "";
        TurniDallElenco = 0;
        AltreDetteAVoce = false;
        VoceIndicata = null!;
        PosizioneIndicata = -1;
        SchermataDiPrima = "";
        TurniDallaSchermata = 0;
        UltimaEraUnApertura = false;
        // Chiudi runs before the set is cleared, and with rifiutata false, so the reset adds
        // nothing that would then survive.
        Chiudi(rifiutata: false);
        _rifiutate.Clear();
    }
}
