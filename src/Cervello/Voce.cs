using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Cervello;

/// <summary>
/// La voce che parla: prende uno <see cref="Causa"/>, piu' il <see cref="StatoPc"/>, e ne fa una
/// <see cref="Reazione"/> scritta bene. Ogni parola di questa classe e' scritta per essere detta
/// ad alta voce: frasi corte e semplici.
///
/// <para>Non inventa fatti: li prende dalla <see cref="Diagnosi"/>, dalle <see cref="Spiegazioni"/>
/// e dallo <see cref="StatoPc"/>.</para>
/// </summary>
public static partial class Voce
{
    // Il separatore tra quello che si e' letto per davvero: mezzo punto in mezzo.
    private const string SeparatoreDelFatto = "  ·  ";

    /// <summary>
    /// La frase che chiede perche' il computer e' lento.
    /// </summary>
    public const string FraseDelDottoreDellaLentezza = "perche e lento";

    /// <summary>
    /// Quello che resta dopo la riga del punteggio: quante cose ci sono ancora, e fino a dove il
    /// punteggio puo' arrivare finche' ci sono. Una riga sola.
    ///
    /// <para>Le cose da sistemare e quelle da controllare si contano a parte quando ci sono tutte e
    /// due. Se il punteggio e' gia' al tetto si dice che resta fermo, altrimenti che non puo' superarlo.</para>
    /// </summary>
    public static string CodaDelPunteggio(int punteggio, int quante, int rossi, int tetto)
    {
        if (quante <= 0) return "";

        // Yellow is whatever is not red, floored at 0, so a red count larger than the total never
        // produces a negative yellow count.
        int gialli = Math.Max(0, quante - rossi);
        // The two kinds are counted separately only when both are present. Otherwise one phrase
        // covers the whole count, e.g. 3 items with 3 red reads "3 cose da sistemare".
        string quanti = rossi > 0 && gialli > 0
            ? Loc.T("{0} e {1}", "{0} and {1}",
                ParoleDegliStati.ConteggioDaSistemare(rossi), ParoleDegliStati.ConteggioDaControllare(gialli))
            : rossi > 0
                ? Loc.N(rossi, "1 cosa da sistemare", "{0} cose da sistemare",
                    "1 thing needs fixing", "{0} things need fixing")
                : ParoleDegliStati.CoseDaControllare(gialli);

        // The total (not the red count) picks singular or plural, so one open item reads "Resta"
        // and several read "Restano".
        string frase = ". " + Loc.N(quante, "Resta {1}", "Restano {1}",
            "Still open: {1}", "Still open: {1}", quanti);
        // At or above the ceiling the score is said to stay put. Below it, the ceiling is said to
        // be the maximum, e.g. score 70 with ceiling 80 reads "non può superare 80".
        bool alTetto = punteggio >= tetto;
        frase += alTetto
            ? Loc.N(quante, ": finché c'è, il punteggio resta fermo a {1}", ": finché ci sono, il punteggio resta fermo a {1}",
                ": until it's dealt with, the score stays at {1}", ": until they're dealt with, the score stays at {1}", tetto)
            : Loc.N(quante, ": finché c'è, il punteggio non può superare {1}", ": finché ci sono, il punteggio non può superare {1}",
                ": until it's dealt with, the score can't go above {1}", ": until they're dealt with, the score can't go above {1}", tetto);
        return frase;
    }

    /// <summary>
    /// La frase che dice che BraleTra non ha letto il contatore di un disco che <b>aveva da leggere</b>.
    /// Sta qui, non nelle Regole: e' scritta in prima persona.
    /// </summary>
    internal static string FraseDelDiscoNonLetto(Comprensione c, StatoPc stato, Causa prima)
    {
        // Solo quando chi chiede parla proprio della salute del disco.
        if (c == null || c.Intento != "disco-salute" || !string.IsNullOrEmpty(c.PercheDalContesto)) return null;
        // Nothing is said when the SMART signal was actually measured: the sentence exists only
        // for a drive that should have been read and wasn't.
        if (stato == null || stato.Misurato("smart.segnalazioni")) return null;
        // Se gia' la prima causa dice senza ambiguita' che il disco ha problemi, non serve ricordare.
        if (prima != null && (prima.Regola ?? "").StartsWith("disco", StringComparison.Ordinal)) return null;
        return Loc.T(
            "I contatori interni di questo disco non si leggono (capita con i dischi virtuali, i RAID e alcuni driver): lo stato che dà Windows è in Hardware e dischi.",
            "This drive's internal counters can't be read (it happens with virtual drives, RAID and some drivers): the status Windows reports is in Hardware and disks.");
    }

    // ------------------------------------------------------------------ //

    /// <summary>
    /// Trasforma la <see cref="Diagnosi"/> in una <see cref="Reazione"/>.
    /// </summary>
    public static Reazione DallaDiagnosi(Comprensione c, Diagnosi d, StatoPc stato)
    {
        var r = new Reazione { Intento = c.Intento, Fiducia = c.Fiducia };

        Causa prima = d.Prima;
        // With no leading cause the reply comes from NienteDaSegnalare, so every line below may
        // assume prima is non-null.
        if (prima == null)
            return NienteDaSegnalare(c, d, stato);

        // Una domanda su un'area precisa si apre sulla prima causa di quell'area, se ce n'e' una.
        if (!RiassuntoPertinente(c.Intento) && string.IsNullOrEmpty(c.PercheDalContesto) && c.Tipo != TipoFrase.Sfogo)
        {
            // The area-specific cause replaces the top cause only for area questions that are not
            // venting and not context follow-ups. Summary-type intents keep the overall first
            // cause.
            var suArea = PrimaCausaDiQuestArea(c.Intento, d);
            if (suArea != null) prima = suArea;
        }

        var pezzi = new List<string>();

        if (c.Tipo == TipoFrase.Sfogo)
            pezzi.Add(Loc.T("Non è una tua impressione: c'è davvero qualcosa che non va.", "It's not just you: there really is something wrong."));

        if (c.Fiducia < 0.55 && c.Tipo != TipoFrase.Sfogo)
            pezzi.Add(Loc.T("Ho immaginato che parlassi di questo: se intendevi altro, dimmelo.", "I assumed this is what you meant: if it was something else, tell me."));

        // Il disco che NON so leggere si dice: se no sembrava un «no».
        string frasePiaDisco = FraseDelDiscoNonLetto(c, stato, prima);
        if (frasePiaDisco != null) pezzi.Add(frasePiaDisco);

        bool operazione = EUnOperazione(c, stato);
        string fatto = FattoDiArea(c.Intento, stato);

        bool fiduciaBassa = prima.Fiducia < 0.5;
        bool chiedeIlLavoro = ComeSiFa.ChiedeLaStrada(c.Normalizzato);
        // «Che voto ha» chiede il punteggio; «com'e' lo spazio sul disco» chiede un numero dell'area.
        bool chiedeIlRiassunto = !chiedeIlLavoro && (ChiedeIlPunteggio(c.Normalizzato)
            || (MappaMisure.ChiedeUnNumero(c.Normalizzato) && AreaConNumeroSuo(c.Intento, stato)));
        // «Che cosa lo rallenta», «cosa mi consuma la memoria»: chi lo chiede vuole il nome di quello
        // che lo tiene giu', e nessuna causa di quell'area lo dice gia'.
        bool chiedeIlCulprit = !string.IsNullOrEmpty(fatto)
            && c.Tipo != TipoFrase.Sfogo && string.IsNullOrEmpty(c.PercheDalContesto)
            && AreaConNumeroSuo(c.Intento, stato) && NessunaCausaDiQuestArea(c.Intento, d);
        // Quando il numero dell'area nomina gia' la causa, basta quello.
        bool bastaIlNome = !ChiedeIlPerche(c.Normalizzato) && c.Tipo != TipoFrase.Sfogo
            && string.IsNullOrEmpty(c.PercheDalContesto) && LAreaNominaLaCausa(c.Intento)
            && AreaConNumeroSuo(c.Intento, stato) && !ParlaDiUnAltraArea(c.Intento, prima)
            && !LaCausaSaPiuDelNumero(prima, fatto);
        // Si racconta quello che si e' letto, se c'e' qualcosa da raccontare.
        bool raccontaIlRiscontro = (fiduciaBassa || chiedeIlRiassunto || chiedeIlCulprit || bastaIlNome)
            && !string.IsNullOrEmpty(fatto);
        // Un dato che la causa NON commenta lo si dice davvero.
        bool fattoNonDetto = fatto != prima.Fatto || chiedeIlRiassunto;
        // Chi chiede come si fa riceve la spiegazione dell'area al posto del numero.
        var spiegazione = chiedeIlLavoro ? Spiegazioni.Per(c.Intento) : null;
        int primaDelRiscontro = pezzi.Count;

        // When the user asks how something is done and a definition exists, the explanation
        // replaces the number entirely. The else branch below only runs without one.
        if (raccontaIlRiscontro && c.Tipo != TipoFrase.Sfogo && fattoNonDetto
            && spiegazione != null && !string.IsNullOrEmpty(spiegazione.CosaE))
        {
            pezzi.Add(spiegazione.CosaE);
        }
        else if (raccontaIlRiscontro && c.Tipo != TipoFrase.Sfogo && fattoNonDetto)
        {
            pezzi.Add(FraseDelNumero(c.Intento, stato));
            r.ApreColNumero = true;

            if (!operazione)
            {
                string gia = LetturaDelNumero(c.Intento, stato);
                if (gia.Length > 0) pezzi.Add(gia);
            }
        }

        // This early return answers with the measured number alone, skipping the cause's title and
        // remedy. It requires the reading itself to have been added just above, so the text is never empty.
        if ((operazione || chiedeIlCulprit || bastaIlNome) && raccontaIlRiscontro && pezzi.Count > primaDelRiscontro)
        {
            r.Testo = string.Join(" ", pezzi);
            r.Fatto = fatto;   // "quanto ho di spazio libero": il numero e' il fatto.
            r.Icona = prima.Icona;
            r.Schermata = SchermataGiusta(c.Intento, prima,
                chiedeIlCulprit || (AreaConNumeroSuo(c.Intento, stato) && ParlaDiUnAltraArea(c.Intento, prima)));
            r.EtichettaSchermata = ApriLaSchermata(r.Schermata);
            r.Principale = prima;

            foreach (var altra in d.Cause)
                if (!ReferenceEquals(altra, prima)) r.Altre.Add(altra);
            r.CodaDelleAltre = CodaPerQuesto(r);
            r.Testo += r.CodaDelleAltre;
            r.NonHoGuardato = FraseSuCosaNonHoGuardato(d);
            return r;
        }

        // «Che cosa devo fare» con un rimedio pronto, uno sfogo o una domanda secca non vogliono il
        // perche' della causa: bastano il titolo e il rimedio.
        bool dispoDelLavoro = c.Intento == "cosa-fare" && !ChiedeIlPerche(c.Normalizzato) && prima.Skill.Length > 0;
        bool haLoSfogo = c.Tipo == TipoFrase.Sfogo;
        // Two words or fewer, with no "why" and no context, counts as a terse question and gets
        // just the title and remedy.
        bool domandaSecca = Testo.Parole(c.Normalizzato).Length <= 2 && !ChiedeIlPerche(c.Normalizzato)
            && string.IsNullOrEmpty(c.PercheDalContesto);
        pezzi.Add(operazione || dispoDelLavoro || haLoSfogo || domandaSecca || string.IsNullOrWhiteSpace(prima.Perche)
            ? prima.Titolo + "."
            : prima.Titolo + ". " + prima.Perche);
        pezzi.Add(prima.CosaFare);

        r.Testo = string.Join(" ", pezzi);
        // The area reading is reported as the fact only when it was spoken. Otherwise the cause's
        // own fact stands.
        r.Fatto = raccontaIlRiscontro ? fatto : prima.Fatto;
        r.Icona = prima.Icona;
        r.Schermata = SchermataGiusta(c.Intento, prima, chiedeIlCulprit);
        r.EtichettaSchermata = ApriLaSchermata(r.Schermata);
        r.Principale = prima;

        foreach (var altra in d.Cause)
            if (!ReferenceEquals(altra, prima)) r.Altre.Add(altra);
        r.CodaDelleAltre = CodaPerQuesto(r);
        r.Testo += r.CodaDelleAltre;

        r.NonHoGuardato = FraseSuCosaNonHoGuardato(d);

        return r;
    }

    // ------------------------------------------------------------------ //

    /// <summary>Nessuna Regola ha parlato: o tutto a posto, o non abbastanza che si sa leggere.</summary>
    private static Reazione NienteDaSegnalare(Comprensione c, Diagnosi d, StatoPc stato)
    {
        var r = new Reazione { Intento = c.Intento, Fiducia = c.Fiducia, Icona = "ShieldCheckmark24" };
        var spiegazione = Spiegazioni.Per(c.Intento);

        // Di questo computer non c'e' ancora nessuna misura: non e' un «niente da segnalare», e'
        // l'assenza di dati, e si dice cosi'.
        if (d.SegnaliLetti == 0)
        {
            r.Testo = Loc.T(
                "Di questo computer non ho ancora nessuna misura: salvo una fotografia al giorno, nei giorni in cui apri BraleTra.",
                "I have no measurements of this computer yet: I save one snapshot a day, on the days you open BraleTra.");
            r.StoriaCorta = true;
            r.Icona = "History24";

            string strumento = ChiSaMisurare(c.Intento);
            if (strumento.Length > 0)
            {
                r.Dettagli.Add(Loc.T(
                    "Il diario serve per i confronti nel tempo: com'è andata la settimana, cosa è cambiato in un mese. Il valore di adesso invece posso leggerlo subito, con Controlla adesso.",
                    "The history is for comparisons over time: how the week went, what changed in a month. The current value I can read right away, with Check now."));
                r.Skill = strumento;
                r.EtichettaSkill = Loc.T("Controlla adesso", "Check now");
                string fraseDaMisurare = FraseDaMisurare(c.Intento);
                if (fraseDaMisurare.Length > 0) r.PianoFrasi.Add(fraseDaMisurare);
            }
            else if (spiegazione != null && spiegazione.CosaE.Length > 0)
                r.Dettagli.Add(spiegazione.CosaE);

            if (spiegazione != null)
            {
                r.Schermata = spiegazione.Schermata;
                r.EtichettaSchermata = ApriLaSchermata(spiegazione.Schermata);
            }
            return r;
        }

        var dettagli = new List<string>();

        if (c.Tipo == TipoFrase.Sfogo)
            dettagli.Add(Loc.T("Ho guardato con attenzione.", "I took a careful look."));

        // Chi chiede il punteggio o un numero dell'area lo sente per primo.
        bool chiedeIlNumero = c.Tipo != TipoFrase.Sfogo && !ComeSiFa.ChiedeLaStrada(c.Normalizzato)
            && (ChiedeIlPunteggio(c.Normalizzato)
                || (MappaMisure.ChiedeUnNumero(c.Normalizzato) && AreaConNumeroSuo(c.Intento, stato)));
        if (chiedeIlNumero)
        {
            string numero = FraseDelNumero(c.Intento, stato);
            if (numero.Length > 0)
            {
                dettagli.Add(numero);
                r.ApreColNumero = true;
            }
        }

        // Se il computer NON e' stato letto abbastanza per rispondere, mai trattarlo come un «tutto a
        // posto»: un punteggio inventato o un «niente di male» falso sono la stessa bugia.
        var segnalePrincipale = SegnalePrincipale(c.Intento);
        // An intent with no principal signal counts as read. Otherwise the signal must actually be
        // measured, or the reply is the "can't tell" path.
        bool letta = segnalePrincipale.Length == 0 || (stato != null && stato.Misurato(segnalePrincipale));

        if (!letta)
        {
            // Per la pulizia misurare vuol dire avviarla: all'inizio guarda soltanto, non cancella niente.
            if (c.Intento == "pulizia")
            {
                r.Icona = "Broom24";
                r.Testo = Loc.T(
                    "Lo misuro adesso, senza cancellare niente.",
                    "I'll measure it now, without deleting anything.");
                r.Skill = "pulizia";
                r.EtichettaSkill = Loc.T("Guarda cosa si può liberare", "See what can be freed up");
                // Cleanup is started at once: for this intent measuring and scanning are the same
                // step, and that step deletes nothing.
                r.AvviaSubito = true;
                if (spiegazione != null && !string.IsNullOrEmpty(spiegazione.CosaE)) r.Dettagli.Add(spiegazione.CosaE);
                return r;
            }

            // Un fisso senza batteria non e' una lettura mancata.
            if (string.Equals(c.Intento, "batteria", StringComparison.Ordinal) && MotoreDiagnosi.NonEUnaLetturaMancata(segnalePrincipale, stato))
                dettagli.Add(Loc.T(
                    "Una batteria su questo computer non l'ho trovata: se è un fisso è normale, va solo a corrente.",
                    "I didn't find a battery on this computer: if it's a desktop that's normal, it runs on mains power only."));
            else
                dettagli.Add(Loc.T(
                    "Questo non te lo so dire con certezza: non sono riuscito a misurare {0}.",
                    "I can't tell you this for certain: I wasn't able to measure {0}.",
                    NomeSegnale(segnalePrincipale)));
            r.Icona = "Question24";
            r.StoriaCorta = true;

            var skill = ChiSaMisurare(c.Intento);
            if (skill.Length > 0)
            {
                dettagli.Add(Loc.T("Ma posso controllare adesso.", "But I can check right now."));
                r.Skill = skill;
                r.FraseSkill = FraseDaMisurare(c.Intento);
            }
        }
        else if (spiegazione != null && !string.IsNullOrEmpty(spiegazione.VaBene))
        {
            // Errors with a few entries get a sentence about those few, in place of the generic
            // "all good".
            dettagli.Add(c.Intento == "errori" && QualcheErrore(stato)
                                ? FraseSuPochiErrori(stato)
                                : VaBeneSenzaSmentire(c.Intento, spiegazione.VaBene));
            if (c.Intento == "lentezza" || c.Intento == "velocizza")
            {
                dettagli.Add(Loc.T(
                    "Se è lento proprio adesso, lo guardo per un minuto e trovo quale programma lo sta rallentando.",
                    "If it's slow right now, I watch it for a minute and find which program is holding it back."));
                r.Skill = "momento";
            }
        }
        else if (spiegazione == null)
            dettagli.Add(Loc.T("Ho guardato e non trovo niente che non vada.", "I looked and found nothing wrong."));

        if (spiegazione != null)
        {
            // Se e' una domanda-definizione ("cosa e' ...") prima si spiega e poi si dice
            // come sta il computer: e' l'ordine naturale di chi chiede un concetto.
            if (!string.IsNullOrEmpty(spiegazione.CosaE))
            {
                // A definition question puts the explanation first. An operation adds only its
                // first sentence, and only when nothing else was said.
                if (ChiedeUnaDefinizione(c.Normalizzato))   // «che cos'e'» chiede una definizione, non un esame
                    dettagli.Insert(0, spiegazione.CosaE);
                else if (!EUnOperazione(c, stato))
                    dettagli.Add(spiegazione.CosaE);
                else if (dettagli.Count == 0)
                    dettagli.Add(PrimaFrase(spiegazione.CosaE));
            }

            r.Schermata = spiegazione.Schermata;
            r.EtichettaSchermata = ApriLaSchermata(spiegazione.Schermata);
            if (letta)
                r.Icona = spiegazione.Icona;
        }

        r.Testo = string.Join(" ", dettagli);
        // An unread principal signal leaves the fact empty, so no partial figure is shown beside a
        // "can't tell" reply.
        r.Fatto = letta ? FattoDiArea(c.Intento, stato) : "";
        r.NonHoGuardato = FraseSuCosaNonHoGuardato(d);
        return r;
    }

    // ------------------------------------------------------------------ //

    /// <summary>L'unica misura che davvero qualifica la risposta: se manca, manca tutto il resto.</summary>
    public static string SegnalePrincipale(string intento) => intento switch
    {
        "spazio" => "spazio.percento-libero",
        "pulizia" => "spazio.recuperabile-byte",
        "memoria" => "ram.percento",
        "avvio" => "avvio.programmi",
        "velocizza" => "avvio.programmi",
        "temperatura" => "temperatura.cpu",
        "disco-salute" => "smart.segnalazioni",
        "errori" => "errori.settimana",
        "blocchi" => "errori.settimana",
        "aggiornamenti" => "aggiornamenti.mancanti",
        "batteria" => "batteria.salute",
        "backup" => "backup.giorni-fa",
        "ripristino" => "ripristino.punti",
        "disinstalla" => "programmi.installati",
        "salute" => "salute.punteggio",
        _ => ""
    };

    /// <summary>Chi si fa dare letture «ora» per questo argomento: lo strumento che le misura, non un riscontro.</summary>
    public static string ChiSaMisurare(string intento) => intento switch
    {
        "lentezza" => "momento",
        "processi" => "momento",
        "velocizza" => "momento",
        "memoria" => "momento",
        "spazio" => "misure",
        "salute" => "misure",
        "temperatura" => "hardware",
        "disco-salute" => "hardware",
        "backup" => "backup",
        "batteria" => "misure",
        "blocchi" => "misure",
        "errori" => "misure",
        _ => ""
    };

    /// <summary>La misura da fare adesso, detta a parole.</summary>
    public static string FraseDaMisurare(string intento) => intento switch
    {
        "spazio" => Loc.T("quanto spazio libero resta adesso", "how much free space is left now"),
        "errori" or "blocchi" => Loc.T("quante volte si è bloccato", "how many times it froze"),
        "batteria" => Loc.T("quanta batteria resta adesso", "how much battery is left now"),
        _ => ""
    };

    private static string NomeSegnale(string chiave) => chiave switch
    {
        "spazio.percento-libero" => Loc.T("lo spazio sul disco", "the space on the drive"),
        "spazio.recuperabile-byte" => Loc.T("quanto c'è da pulire", "how much there's to clean up"),
        "ram.percento" => Loc.T("la memoria", "the memory"),
        "avvio.programmi" => Loc.T("cosa parte con Windows", "what starts with Windows"),
        "temperatura.cpu" => Loc.T("la temperatura", "the temperature"),
        "smart.segnalazioni" => Loc.T("lo stato interno dei dischi", "the internal state of the drives"),
        "errori.settimana" => Loc.T("il registro degli errori", "the error log"),
        "aggiornamenti.mancanti" => Loc.T("gli aggiornamenti", "the updates"),
        "batteria.salute" => Loc.T("la batteria", "the battery"),
        "backup.giorni-fa" => Loc.T("il backup", "the backup"),
        "ripristino.punti" => Loc.T("i punti di ripristino", "the restore points"),
        "programmi.installati" => Loc.T("i programmi installati", "the installed programs"),
        "salute.punteggio" => Loc.T("il punteggio di salute", "the score"),
        _ => Loc.T("questo dato", "this reading")
    };

    /// <summary>Il fatto misurato dell'area che si e' chiesta, a pezzi separati da <see cref="SeparatoreDelFatto"/>.</summary>
    /// <remarks>
    /// Per la salute e' il punteggio; per la pulizia quanto c'e' da togliere via; per lo spazio la
    /// percentuale libera; per memoria, temperatura e disco il valore. Se quella misura non c'e'
    /// si ricade sul riassunto, ma solo per le domande a cui il riassunto e' pertinente.
    /// </remarks>
    public static string FattoDiArea(string intento, StatoPc s)
    {
        if (s == null) return "";

        switch (intento)
        {
            case "pulizia":
                // When there is no recoverable-bytes reading, cleanup falls back to the space
                // figures rather than returning nothing.
                if (!s.Misurato("spazio.recuperabile-byte")) goto case "spazio";
                var ricavabile = Loc.T("si possono liberare {0}", "{0} can be freed up", Numeri.Byte(s.Valore("spazio.recuperabile-byte")));
                if (s.Misurato("spazio.gb-liberi"))
                    ricavabile += SeparatoreDelFatto + Loc.T("adesso liberi {0}", "{0} free right now", Numeri.Gb(s.Valore("spazio.gb-liberi")));
                return ricavabile;

            case "spazio":
                // The free percentage is required for this case. The free and total GB are
                // optional extras, and without them the text becomes "il 23% libero".
                if (!s.Misurato("spazio.percento-libero")) break;
                // Liberi rispetto a quanto il disco tiene in tutto, e - se misurata - la quota dei dati scarto.
                string quantiLiberi = s.Misurato("spazio.gb-liberi")
                    ? Loc.T("{0} liberi", "{0} free", Numeri.Gb(s.Valore("spazio.gb-liberi")))
                    : "";
                if (quantiLiberi.Length > 0 && s.Misurato("spazio.gb-totali"))
                    quantiLiberi += Loc.T(" su {0}", " of {0}", Numeri.Gb(s.Valore("spazio.gb-totali")));
                string pc = Numeri.Percento(s.Valore("spazio.percento-libero"));
                // With GB known this gives e.g. "40 GB liberi su 256 GB (16%)". Without GB only
                // the percentage is said.
                quantiLiberi = quantiLiberi.Length > 0 ? quantiLiberi + " (" + pc + ")" : Loc.T("il {0} libero", "{0} free", pc);
                if (s.Misurato("spazio.recuperabile-byte"))
                    quantiLiberi += SeparatoreDelFatto + Loc.T("{0} di file di scarto", "{0} of junk files", Numeri.Byte(s.Valore("spazio.recuperabile-byte")));
                // Quanto spazio occupa BraleTra stesso, se c'e' qualcosa da dire.
                var segnoSpazio = BraleTra.Services.SpazioDiBraleTra.Breve(BraleTra.Services.SpazioDiBraleTra.Adesso());
                // The app's own footprint is appended only when its short form is non-empty, so no
                // empty separator segment is ever added.
                if (segnoSpazio.Length > 0) quantiLiberi += SeparatoreDelFatto + segnoSpazio;
                return quantiLiberi;

            case "memoria":
                if (s.Misurato("ram.percento"))
                    return Loc.T("memoria in uso al {0}", "memory in use at {0}", Numeri.Percento(s.Valore("ram.percento")));
                break;

            case "avvio":
            case "velocizza":
                if (s.Misurato("avvio.programmi"))
                {
                    string parteConWindows = Numeri.Conta(s.Valore("avvio.programmi"),
                        Loc.T("programma parte insieme a Windows", "program starts with Windows"),
                        Loc.T("programmi partono insieme a Windows", "programs start with Windows"));
                    if (s.Misurato("avvio.secondi"))
                        parteConWindows += SeparatoreDelFatto + Loc.T("l'ultima accensione ha preso {0}", "the last startup took {0}", BraleTra.Services.AvvioStorico.FormattaDurata(s.Valore("avvio.secondi")));
                    return parteConWindows;
                }
                break;

            case "temperatura":
                if (s.Misurato("temperatura.cpu"))
                    return Loc.T("processore a {0}", "processor at {0}", Numeri.Gradi(s.Valore("temperatura.cpu")));
                break;

            case "disco-salute":
                if (s.Misurato("smart.segnalazioni"))
                    return Numeri.Conta(s.Valore("smart.segnalazioni"),
                        Loc.T("segnalazione nei contatori interni dei dischi", "warning in the drives' internal counters"),
                        Loc.T("segnalazioni nei contatori interni dei dischi", "warnings in the drives' internal counters"));
                break;

            case "blocchi":
            case "errori":
                if (s.Misurato("errori.settimana"))
                    return TestiVitali.FraseErroriInSetteGiorni((int)Math.Round(s.Valore("errori.settimana")), s.Valore("errori.settimana") >= 10000);
                break;

            case "aggiornamenti":
                if (s.Misurato("aggiornamenti.mancanti"))
                    return Numeri.Conta(s.Valore("aggiornamenti.mancanti"), TestiVitali.EtichettaAggiornamentiWindows(1), TestiVitali.EtichettaAggiornamentiWindows(2));
                break;

            case "batteria":
                if (s.Misurato("batteria.salute"))
                    return Loc.T(
                        "la batteria tiene {0} di quando era nuova",
                        "the battery holds {0} of what it did when new",
                        Loc.English ? Numeri.Percento(s.Valore("batteria.salute")) : ArticoloIl(Numeri.Percento(s.Valore("batteria.salute"))));
                break;

            case "backup":
                if (s.Misurato("backup.giorni-fa"))
                {
                    double giorni = s.Valore("backup.giorni-fa");
                    // A negative day count stands for "never backed up". Zero means today, and
                    // anything else is spoken as an elapsed duration.
                    if (giorni < 0) return Loc.T("nessun backup risulta mai eseguito", "no backup has ever been run");
                    if (giorni == 0) return Loc.T("ultimo backup: oggi", "last backup: today");
                    return Loc.T("ultimo backup {0} fa", "last backup {0} ago", Numeri.Giorni(giorni));
                }
                break;

            case "ripristino":
                if (s.Misurato("ripristino.punti"))
                    return Numeri.Conta(s.Valore("ripristino.punti"),
                        Loc.T("punto di ripristino presente", "restore point available"),
                        Loc.T("punti di ripristino presenti", "restore points available"));
                break;

            case "disinstalla":
                if (s.Misurato("programmi.installati"))
                    return Numeri.Conta(s.Valore("programmi.installati"),
                        Loc.T("programma installato in tutto, componenti di Windows compresi", "program installed in all, Windows components included"),
                        Loc.T("programmi installati in tutto, componenti di Windows compresi", "programs installed in all, Windows components included"));
                break;

            case "salute":
                if (s.Misurato("salute.punteggio"))
                {
                    var conLeCose = Loc.T("punteggio di {0} su 100", "score of {0} out of 100", Numeri.Intero(s.Valore("salute.punteggio")));
                    if (s.Misurato("salute.da-guardare") && s.Valore("salute.da-guardare") > 0)
                    {
                        // Truncated to int. Only counts above zero reach here, so CodaDelPunteggio
                        // never sees a zero count from this path.
                        var quante = (int)s.Valore("salute.da-guardare");
                        var corrente = BraleTra.Services.SaluteCorrente.DaSistemare;
                        // Il tetto: fin dove il punteggio puo' arrivare finche' restano queste cose.
                        var tetto = BraleTra.Services.SemaforoStato.PunteggioConLeCose(100, corrente, quante);
                        // Quante di queste sono da sistemare; le altre stanno nel conto di quelle da controllare.
                        int rossiAdesso = corrente
                            ? Math.Clamp((BraleTra.Services.SaluteCorrente.Cose ?? Array.Empty<BraleTra.Services.CosaDaGuardare>()).Count(c => c.DaSistemare), 1, quante)
                            : 0;
                        conLeCose += CodaDelPunteggio((int)s.Valore("salute.punteggio"), quante, rossiAdesso, tetto);
                    }
                    if (s.Misurato("salute.ignorate"))
                        conLeCose += BraleTra.Services.SaluteCorrente.CodaDelleIgnorate((int)s.Valore("salute.ignorate"));
                    return conLeCose;
                }
                break;

            case "processi":
                if (s.Misurato("processi.attivi"))
                {
                    var processi = Numeri.Conta(s.Valore("processi.attivi"),
                        Loc.T("processo attivo adesso", "process running right now"),
                        Loc.T("processi attivi adesso", "processes running right now"));
                    if (s.Misurato("consumi.ram-top") && s.Testo("consumi.ram-top").Length > 0)
                    {
                        // L'ultima virgola dell'elenco diventa «con», perche' suoni bene detto ad alta voce.
                        var elenco = s.Testo("consumi.ram-top");
                        // The index is checked as greater than 0, so a separator at the very start
                        // is left alone. With "A, B, C" only the last ", " is replaced, giving "A,
                        // B, con C".
                        var c = elenco.LastIndexOf(", ", StringComparison.Ordinal);
                        elenco = c > 0 ? elenco.Substring(0, c) + Loc.T(", con ", ", using ") + elenco.Substring(c + 2) : elenco;
                        processi += SeparatoreDelFatto + Loc.T("il più pesante è {0}", "the heaviest is {0}", elenco);
                    }
                    return processi;
                }
                break;

            case "file-grandi":
                if (s.Misurato("spazio.cartella-top") && s.Testo("spazio.cartella-top").Length > 0)
                    return Loc.T("cartella più pesante: {0}", "heaviest folder: {0}", s.Testo("spazio.cartella-top"));
                break;

            case "riavvia-admin":
                // Che BraleTra sia admin e' il fatto che risponde.
                if (s.Misurato("sistema.amministratore"))
                    return s.Valore("sistema.amministratore") >= 1
                        ? Loc.T("BraleTra è in esecuzione con i permessi di amministratore", "BraleTra is running with administrator permissions")
                        : Loc.T("BraleTra è in esecuzione senza i permessi di amministratore", "BraleTra is running without administrator permissions");
                break;
        }

        // Chi chiede "com'e' il mio computer" e non ha una misura sua non deve restare senza
        // il numero che il computer ha saputo dare.
        if (!RiassuntoPertinente(intento)) return "";   // sennò la risposta veniva il primo numero trovato
        return FattoRiassunto(s);
    }

    /// <summary>
    /// La frase pronta da dire con un numero misurato, costruita dai pezzi che
    /// <see cref="FattoDiArea"/> sa mettere in fila: il primo diventa soggetto, gli altri si
    /// uniscono con la virgola e l'ultimo con «e».
    /// </summary>
    public static string FraseDelNumero(string intento, StatoPc s)
    {
        string area = FattoDiArea(intento, s);
        if (string.IsNullOrWhiteSpace(area)) return "";

        // Splits on the same separator FattoDiArea joins with, so each measured piece becomes one
        // clause. A non-empty area always leaves at least one piece, so pezzi[0] is safe.
        string[] pezzi = area.Split(new[] { SeparatoreDelFatto }, StringSplitOptions.RemoveEmptyEntries);
        string primo = pezzi[0];
        string resto = "";
        // For three pieces A, B, C the rest reads "B and C"; for four, A, B, C, D it reads "B, C
        // and D". The first piece never enters the rest, because it becomes the subject.
        for (int i = 1; i < pezzi.Length; i++)
        {
            if (i == 1) resto = pezzi[i];
            else if (i == pezzi.Length - 1) resto += Loc.T(" e ", " and ") + pezzi[i];
            else resto += ", " + pezzi[i];
        }
        // With three or more pieces the rest already carries its own "and", so it attaches with a
        // plain comma instead of the bridge word, which would otherwise say "and" twice.
        bool piuPezzi = pezzi.Length > 2;

        // Un numero che dice 0 non si presenta come se fosse il dato: si dice che non c'e' niente.
        if (primo.StartsWith("0 ", StringComparison.Ordinal))
            switch (intento)
            {
                case "disco-salute":
                    return Loc.T("I contatori interni dei dischi non segnalano niente.", "The drives' internal counters aren't reporting anything.");
                case "errori":
                case "blocchi":
                    return TestiVitali.FraseErroriInSetteGiorni(0, false) + ".";
                case "aggiornamenti":
                    return TestiVitali.AggiornamentiWindows(0) + ".";
            }

        string pre = "";
        string ponte = Loc.T(", e ", ", and ");
        // Dove l'area ha un numero suo, la frase gli mette davanti il soggetto giusto.
        if (AreaConNumeroSuo(intento, s))
        {
            switch (intento)
            {
                case "spazio":
                    pre = Loc.T("Sul disco hai ", "On the drive you have ");
                    // For space the second piece is the junk-file size, so the bridge names it as
                    // something counted rather than joining it with a bare "and".
                    ponte = Loc.T(", e ho contato ", ", and I counted ");
                    break;
                case "pulizia":
                    pre = Loc.T("Da qui ", "From here ");
                    ponte = ": ";
                    break;
                case "salute":
                    pre = Loc.T("Questo computer ha un ", "This computer has a "); break;
                case "memoria":
                    pre = Loc.T("Hai la ", "You have "); break;
                case "aggiornamenti":
                case "ripristino":
                case "processi":
                case "disco-salute":
                    // UnoSolo only looks for a leading "1 ", so "1 process" takes the singular
                    // verb. "10 processes" and "0 ..." take the plural.
                    pre = UnoSolo(primo) ? Loc.T("C'è ", "There is ") : Loc.T("Ci sono ", "There are "); break;
                case "disinstalla":
                    pre = UnoSolo(primo)
                        ? Loc.T("Su questo computer c'è ", "On this computer there is ")
                        : Loc.T("Su questo computer ci sono ", "On this computer there are ");
                    break;
            }
        }

        string frase = pre.Length > 0 ? pre + primo : Maiuscola(primo);
        if (resto.Length > 0) frase += (piuPezzi ? ", " : ponte) + resto;
        // Trims any trailing period or space first, so a piece that already ends in a period does
        // not leave "..".
        return frase.TrimEnd('.', ' ') + ".";
    }

    private static bool UnoSolo(string pezzo) =>
        pezzo != null && pezzo.StartsWith("1 ", StringComparison.Ordinal);

    /// <summary>«il 76%», ma «l'80%» e «l'11%».</summary>
    private static string ArticoloIl(string numero)
    {
        if (string.IsNullOrEmpty(numero)) return "";
        // The elided article goes before any number that starts with 8 (8%, 80%, 85%) or with 11
        // (11%), matching Italian pronunciation. 1% and 18% still take "il". This is used only in
        // Italian, because the English branch skips it.
        return (numero.StartsWith("8", StringComparison.Ordinal) || numero.StartsWith("11", StringComparison.Ordinal) ? "l'" : "il ") + numero;
    }
}
