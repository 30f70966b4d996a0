/*
 * Builds the chat's ready-made replies as Reazione objects: greetings, refusals and stops,
 * clarifying questions, skill launches and proposals, and fixed answers on privacy, backup and the
 * app itself. It also holds the helpers that other parts of Voce use to assemble answers. Each
 * public method creates a new Reazione and fills Intento, Icona, Fiducia and Testo, adding where
 * needed Fatto (the short measured fact), Dettagli lines, a Schermata with its button label, or a
 * Skill with AvviaSubito. Values from StatoPc are read only after Misurato confirms the signal, so
 * a missing measurement changes the wording instead of showing a zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Cervello;

/// <summary>
/// Le battute della chat: il saluto, l'avvio di uno skill, le domande di chiarimento, i no e
/// gli stop, le risposte su BraleTra, sul backup e sulla privacy, e i pezzi con cui le altre
/// parti di <see cref="Voce"/> mettono insieme una risposta (la coda delle altre cause, la
/// schermata giusta, le maiuscole).
/// </summary>
public static partial class Voce
{
    // ------------------------------------------------------------------ il saluto e le battute

    /// <summary>
    /// La battuta di apertura: chi arriva la prima volta sente cosa so fare, chi torna sente
    /// come sta il computer, se c'è un punteggio da dire.
    /// </summary>
    public static Reazione Saluto(StatoPc stato, ProfiloUtente profilo)
    {
        var r = new Reazione { Intento = Intenti.Saluto, Icona = "HandWave24", Fiducia = 1 };
        // A null profile counts as a first visit, and so do 0 or 1 conversations. The short
        // "welcome back" text is used only from the second conversation on.
        bool primaVolta = profilo == null || profilo.Conversazioni <= 1;
        r.Testo = primaVolta
            ? Loc.T("Ciao, sono l'assistente di BraleTra. Chiedimi del computer con parole tue: guardo quello che misura e ti rispondo, e se c'è qualcosa da fare te lo propongo prima di farlo.",
                    "Hi, I'm the BraleTra assistant. Ask me about the computer in your own words: I look at what it measures and answer, and if there's something to do I propose it before doing it.")
            : Loc.T("Bentornato. Dimmi pure.", "Welcome back. Go ahead.");
        // The health fact is attached for both kinds of visitor when one exists. Only a returning
        // user also gets the sentence about the number appended to the greeting, so a newcomer
        // hears the presentation without a score read aloud.
        string fatto = FattoDiArea(Intenti.Salute, stato);
        if (fatto.Length > 0)
        {
            r.Fatto = fatto;
            if (!primaVolta) r.Testo += " " + FraseDelNumero(Intenti.Salute, stato);
        }
        return r;
    }

    public static Reazione RispostaAlSaluto() => new()
    {
        Intento = Intenti.Saluto, Icona = "HandWave24", Fiducia = 1,
        Testo = Loc.T("Ciao! Cosa vuoi sapere del computer?", "Hi! What would you like to know about the computer?"),
    };

    public static Reazione Ringraziamento() => new()
    {
        Intento = Intenti.Ringraziamento, Icona = "Heart24", Fiducia = 1,
        Testo = Loc.T("Di niente. Se ti serve altro, sono qui.", "You're welcome. If you need anything else, I'm here."),
    };

    /// <summary>Un sì quando non c'era niente in sospeso.</summary>
    public static Reazione SiSenzaNiente() => new()
    {
        Intento = Intenti.Consenso, Icona = "Chat24", Fiducia = 0.9,
        Testo = Loc.T("Va bene. Al momento non ho niente in sospeso: dimmi cosa vuoi fare.", "All right. I have nothing pending right now: tell me what you'd like to do."),
    };

    /// <summary>Un no a una proposta, o una richiesta detta al negativo: non si fa niente.</summary>
    public static Reazione OrdineNegato() => new()
    {
        Intento = Intenti.Rifiuto, Icona = "Chat24", Fiducia = 0.9,
        Testo = Loc.T("D'accordo, non faccio niente.", "All right, I won't do anything."),
    };

    public static Reazione Fermato() => new()
    {
        Intento = Intenti.Stop, Icona = "Pause24", Fiducia = 1,
        Testo = Loc.T("Mi fermo. Quello che era già fatto resta com'è; se vuoi riprendere, chiedimelo di nuovo.",
                      "I'm stopping. Whatever was already done stays as it is; if you want to pick it up again, just ask."),
    };

    /// <summary>Il no a un chiarimento a una sola proposta: avevo capito male.</summary>
    public static Reazione HoCapitoMale() => new()
    {
        Intento = Intenti.Rifiuto, Icona = "QuestionCircle24", Fiducia = 0.9,
        Testo = Loc.T("Allora ho capito male. Me lo dici con altre parole?", "Then I misunderstood. Can you put it another way?"),
    };

    /// <summary>«È grave?» senza un argomento in corso.</summary>
    public static Reazione GraveDiCosa() => new()
    {
        Intento = Intenti.CosaFare, Icona = "QuestionCircle24", Fiducia = 0.8,
        Testo = Loc.T("Grave che cosa? Dimmi di cosa parli e ti dico quanto pesa.", "Serious what? Tell me what you mean and I'll tell you how much it matters."),
    };

    /// <summary>Quello che esce dal mio campo: lo dico, e dico di cosa invece mi occupo.</summary>
    public static Reazione FuoriAmbito(string frase)
    {
        var r = new Reazione
        {
            Intento = Intenti.FuoriAmbito, Icona = "QuestionCircle24", Fiducia = 0,
            Testo = Loc.T("Su questo non ti so aiutare: mi occupo di questo computer, di come sta e di cosa gli si può fare.",
                          "I can't help with that: I take care of this computer, how it's doing and what can be done to it."),
        };
        // Up to three suggested questions are added as dash-prefixed lines, or fewer if the
        // suggestions list is shorter, so the refusal also shows what can be asked instead.
        foreach (var d in DomandeSuggerite().Take(3)) r.Dettagli.Add("- " + d);
        return r;
    }

    /// <summary>La frase ha indicato fra le scelte una che non c'era («il terzo» fra due).</summary>
    public static Reazione OrdinaleFuoriDalleScelte(string[] scelte)
    {
        // A null list counts as zero choices. It becomes an empty Scelte array, and the loop below
        // adds no lines.
        int quante = scelte?.Length ?? 0;
        var r = new Reazione
        {
            Intento = Intenti.CosaFare, Icona = "QuestionCircle24", Fiducia = 0.8,
            Scelte = scelte ?? Array.Empty<string>(),
            Testo = Loc.N(quante, "Ti avevo proposto una cosa sola:", "Ti avevo proposto {0} cose:", "I only offered you one thing:", "I offered you {0} things:"),
        };
        // Choices are numbered from 1, described, capitalised and stripped of their final period.
        // With two offers the user sees "1. …" and "2. …", which explains why "il terzo" pointed
        // at nothing. The null-forgiving operator holds because quante is 0 whenever scelte is
        // null.
        for (int i = 0; i < quante; i++) r.Dettagli.Add(i + 1 + ". " + ConLaMaiuscola(Descrizione(scelte![i])).TrimEnd('.'));
        return r;
    }

    // ------------------------------------------------------------------ i chiarimenti

    /// <summary>Fra due letture vicine: chiedo quale.</summary>
    public static Reazione Chiarimento(Comprensione c) => new()
    {
        Intento = c.Intento, Icona = "QuestionCircle24", Fiducia = c.Fiducia,
        Scelte = new[] { c.Intento, c.Alternativa },
        Testo = Loc.T("Parli di {0} o di {1}?", "Do you mean {0} or {1}?", Descrizione(c.Intento), Descrizione(c.Alternativa)),
    };

    /// <summary>Una sola lettura, ma incerta: chiedo se è quella.</summary>
    public static Reazione ChiedoConferma(Comprensione c) => new()
    {
        Intento = c.Intento, Icona = "QuestionCircle24", Fiducia = c.Fiducia,
        Scelte = new[] { c.Intento },
        Testo = Loc.T("Parli di {0}? Dimmi sì o no.", "Do you mean {0}? Tell me yes or no.", Descrizione(c.Intento)),
    };

    /// <summary>La riga che dice da quale cosa nominata ho capito l'argomento.</summary>
    public static string MiSonoBasatoSulSoggetto(List<string> entita)
    {
        // Named entities are joined with commas, for example "disco, OneDrive". A null or empty
        // list switches to the sentence that admits the topic was guessed.
        string cosa = entita != null && entita.Count > 0 ? string.Join(", ", entita) : "";
        return cosa.Length > 0
            ? Loc.T("Ho capito che parli di: {0}. Se intendevi altro, dimmelo.", "I understood you're talking about: {0}. If you meant something else, tell me.", cosa)
            : Loc.T("Ho tirato a indovinare l'argomento: se intendevi altro, dimmelo.", "I guessed the topic: if you meant something else, tell me.");
    }

    // ------------------------------------------------------------------ gli skill

    /// <summary>
    /// Un ordine: lo skill parte subito. I passi verdi vanno da soli; prima di quelli che
    /// cambiano qualcosa lo skill si ferma e chiede.
    /// </summary>
    public static Reazione Avvio(ISkill skill, StatoPc stato, bool parlaDelCestino, string frase)
    {
        // The intent comes from the skill's first calling intent, or from its key when it has
        // none. SkillEnergia, whose list is empty, therefore gets the intent "energia". The reply
        // starts ready to launch, and the check below may turn that off.
        var r = new Reazione
        {
            Intento = skill.IntentiChiamanti.Length > 0 ? skill.IntentiChiamanti[0] : skill.Chiave,
            Icona = skill.Icona, Fiducia = 0.9,
            Testo = skill.Descrizione,
            Skill = skill.Chiave,
            EtichettaSkill = skill.Nome,
            FraseSkill = frase ?? "",
            Schermata = skill.Schermata,
            EtichettaSchermata = ApriLaSchermata(skill.Schermata),
            AvviaSubito = true,
        };
        // A non-empty reason means the skill can't run on this computer. The reply keeps its
        // intent, icon and screen button, but loses the skill and its label so nothing can start
        // it, and the reason replaces the description.
        string perche = skill.PercheNonSiPuo();
        if (perche.Length > 0)
        {
            // Uno skill che qui non si può fare non parte: si dice il motivo.
            r.AvviaSubito = false;
            r.Skill = "";
            r.EtichettaSkill = "";
            r.Testo = perche;
            return r;
        }
        // La pulizia non svuota il Cestino: chi l'ha nominato lo sa prima.
        if (parlaDelCestino && skill.Chiave == "pulizia")
            r.Dettagli.Add(Loc.T("Il Cestino non lo svuoto: una volta svuotato non si torna indietro, e quella decisione resta tua.",
                                 "I don't empty the Recycle Bin: once emptied there's no going back, and that decision stays yours."));
        return r;
    }

    /// <summary>Lo skill che risolve la causa trovata, proposto sotto la risposta: parte solo col sì.</summary>
    public static Reazione Proponi(ISkill skill, Reazione r, StatoPc stato)
    {
        // A null reply is replaced by an empty one, so the caller always gets an object back to
        // keep filling.
        r ??= new Reazione();
        // When the skill is missing or can't run here, the reply is returned untouched: no skill
        // button and no proposal line are added.
        if (skill == null || skill.PercheNonSiPuo().Length > 0) return r;
        r.Skill = skill.Chiave;
        r.EtichettaSkill = skill.Nome;
        // The wording comes from the skill itself. SkillAvvioLeggero, for instance, includes the
        // startup count only when it was measured. An empty proposal adds no line.
        string proposta = skill.Proposta(stato);
        if (proposta.Length > 0) r.Dettagli.Add(proposta);
        return r;
    }

    /// <summary>Più skill in fila, dall'ordine di chi scrive: partono uno dopo l'altro.</summary>
    public static Reazione AvvioCatena(List<string> skills, RegistroSkill registro)
    {
        // Each key is turned into the skill's display name through the registry. An unknown key,
        // or a missing registry, shows the raw key instead, so the list length always matches the
        // plan.
        var nomi = new List<string>();
        foreach (var chiave in skills ?? new List<string>())
            nomi.Add(registro?.Trova(chiave)?.Nome ?? chiave);
        // PianoSkill is a new list built from the keys, so later changes to the caller's list
        // don't alter the plan. Skill holds the first key, which starts the chain. AvviaSubito is
        // true only when there is at least one key.
        var r = new Reazione
        {
            Intento = Intenti.CosaFare, Icona = "TaskListLtr24", Fiducia = 0.9,
            Testo = Loc.N(nomi.Count, "Faccio una cosa:", "Faccio {0} cose, una dopo l'altra:", "I'll do one thing:", "I'll do {0} things, one after the other:"),
            PianoSkill = new List<string>(skills ?? new List<string>()),
            Skill = skills != null && skills.Count > 0 ? skills[0] : "",
            EtichettaSkill = Loc.T("Fai tutto, in ordine", "Do it all, in order"),
            AvviaSubito = skills != null && skills.Count > 0,
        };
        // Skills are listed 1-based in the user's order, for example "1. Pulizia", "2. Aggiorna",
        // matching the order in which they will run.
        for (int i = 0; i < nomi.Count; i++) r.Dettagli.Add(i + 1 + ". " + nomi[i]);
        // The promise to stop before each changing step is always appended after the list, even
        // when the list is empty.
        r.Dettagli.Add(Loc.T("Prima di ogni passo che cambia qualcosa mi fermo e ti chiedo.", "Before every step that changes something I stop and ask you."));
        return r;
    }

    /// <summary>Il computer rallenta adesso: lo guardo mentre succede.</summary>
    public static Reazione GuardoAdesso(ISkill adesso, string fraseNormalizzata) => new()
    {
        Intento = Intenti.LentoAdesso, Icona = adesso.Icona, Fiducia = 0.9,
        Testo = Loc.T("Lo guardo adesso, mentre succede: in mezzo minuto vedo chi si sta prendendo il computer. Non chiudo niente.",
                      "I'll watch it now, while it's happening: in half a minute I see what is taking the computer over. I close nothing."),
        Skill = adesso.Chiave,
        EtichettaSkill = adesso.Nome,
        FraseSkill = fraseNormalizzata ?? "",
        AvviaSubito = true,
    };

    /// <summary>Quanto dura uno skill, detto prima che parta.</summary>
    public static Reazione QuantoCiVuole(string skill)
    {
        // Maps a skill key to how long it usually takes. "riparazioni" and "cura" share one
        // answer, as do "file-grandi" and "doppioni". Any other key, null included since it only
        // matches the discard, gets "a few seconds".
        string quanto = skill switch
        {
            "momento" => Loc.T("Mezzo minuto: guardo il computer mentre lavora.", "Half a minute: I watch the computer while it works."),
            "pulizia" => Loc.T("Da qualche secondo a un paio di minuti, secondo quanti file ci sono da togliere.", "From a few seconds to a couple of minutes, depending on how many files there are to remove."),
            "riparazioni" or "cura" => Loc.T("Dipende dalla riparazione: prima di partire ti dico quanto dura la sua.", "It depends on the fix: before starting I tell you how long it takes."),
            "aggiorna" => Loc.T("Qualche minuto per ogni programma da aggiornare.", "A few minutes for every program to update."),
            "backup" => Loc.T("La prima copia è la più lunga; le successive copiano solo quello che è cambiato.", "The first copy is the longest; the next ones copy only what has changed."),
            "file-grandi" or "doppioni" => Loc.T("Da qualche secondo a qualche minuto, secondo quanti file hai.", "From a few seconds to a few minutes, depending on how many files you have."),
            _ => Loc.T("Pochi secondi.", "A few seconds."),
        };
        // Confidence 0.85 marks this as a fixed answer rather than something measured.
        return new Reazione { Intento = Intenti.CosaFare, Icona = "Timer24", Fiducia = 0.85, Testo = quanto };
    }

    // ------------------------------------------------------------------ le aperture

    /// <summary>La frase nomina una schermata: ci si va. Chi non è esperto ci viene portato subito.</summary>
    public static Reazione Apertura(VoceSchermata schermata, bool esperto)
    {
        var r = new Reazione { Intento = Intenti.Apri, Icona = schermata.Icona, Fiducia = 0.85 };
        // When the screen has a location text, the answer says where it is found ("{0} sta in
        // {1}"). Otherwise it simply presents the screen by name.
        r.Testo = schermata.DoveLoc.Length > 0
            ? Loc.T("{0} sta in {1}.", "{0} is under {1}.", schermata.NomeLoc, schermata.DoveLoc)
            : Loc.T("Ecco {0}.", "Here is {0}.", schermata.NomeLoc);
        r.Schermata = schermata.Chiave;
        r.EtichettaSchermata = ApriLaSchermata(schermata.Chiave);
        // A non-expert is taken straight to the screen. An expert gets only the button and can
        // open the screen when they choose.
        r.ApriSubito = !esperto;
        return r;
    }

    /// <summary>Il testo del pulsante che apre una schermata; "" se la schermata non c'è.</summary>
    public static string ApriLaSchermata(string chiave)
    {
        // A null or empty key returns "" without a lookup. An unknown key also returns "". Callers
        // can therefore test Length to decide whether to show an open button at all.
        if (string.IsNullOrEmpty(chiave)) return "";
        var s = MappaApp.Trova(chiave);
        return s == null ? "" : Loc.T("Apri {0}", "Open {0}", s.NomeLoc);
    }

    // ------------------------------------------------------------------ le risposte fisse

    /// <summary>Cosa so fare: gli skill, in una riga l'uno.</summary>
    public static Reazione Capacita(StatoPc stato, RegistroSkill registro)
    {
        var r = new Reazione
        {
            Intento = Intenti.Capacita, Icona = "Sparkle24", Fiducia = 0.9,
            Testo = Loc.T("Guardo come sta questo computer e ti spiego quello che misuro. Quando c'è qualcosa da fare posso farlo io, sempre dopo averti chiesto:",
                          "I look at how this computer is doing and explain what I measure. When there's something to do I can do it myself, always after asking you:"),
        };
        // Only skills with at least one calling intent are listed. Hook-less skills such as
        // SkillEnergia are proposed only from diagnosed causes and stay out of this list. A null
        // registry lists no skills.
        foreach (var s in registro?.Tutte ?? Enumerable.Empty<ISkill>())
            if (s.IntentiChiamanti.Length > 0) r.Dettagli.Add("- " + s.Nome);
        // The line about what is never done is always added last, after the skill lines.
        r.Dettagli.Add(Loc.T("Non installo driver, non tolgo virus e non tocco i tuoi documenti.", "I don't install drivers, I don't remove viruses and I don't touch your documents."));
        return r;
    }

    /// <summary>Quali controlli ho fatto: le misure che ho in mano, per nome.</summary>
    public static Reazione ControlliFatti(StatoPc stato)
    {
        var r = new Reazione { Intento = Intenti.ControlliFatti, Icona = "TaskListLtr24", Fiducia = 0.9 };
        var fatti = new List<string>();
        var mancati = new List<string>();
        // Each of these twelve signals is sorted into measured or not measured with Misurato. A
        // null state puts all twelve in the not-measured list.
        foreach (var segnale in new[] { "salute.punteggio", "spazio.percento-libero", "spazio.recuperabile-byte", "ram.percento", "avvio.programmi",
                                        "temperatura.cpu", "smart.segnalazioni", "errori.settimana", "aggiornamenti.mancanti", "backup.giorni-fa",
                                        "ripristino.punti", "programmi.installati" })
            (stato != null && stato.Misurato(segnale) ? fatti : mancati).Add(NomeSegnale(segnale));
        // With nothing measured, the text is a single sentence and no list of names follows.
        r.Testo = fatti.Count == 0
            ? Loc.T("Non ho ancora misurato niente su questo computer.", "I haven't measured anything on this computer yet.")
            : Loc.T("Ho guardato: {0}.", "I looked at: {0}.", string.Join(", ", fatti));
        // The not-measured list is shown only when something was measured. A computer with no
        // readings at all therefore doesn't get all twelve names reported as failures.
        if (mancati.Count > 0 && fatti.Count > 0)
            r.Dettagli.Add(Loc.T("Non sono riuscito a misurare: {0}.", "I wasn't able to measure: {0}.", string.Join(", ", mancati)));
        // The fact line summarises score, free disk space and memory, whichever are measured. It
        // is "" for a null state or when none of the three is measured.
        r.Fatto = FattoRiassunto(stato);
        return r;
    }

    public static Reazione Privacy() => new()
    {
        Intento = Intenti.Privacy, Icona = "LockClosed24", Fiducia = 0.9,
        Testo = Loc.T("Quello che misuro resta su questo computer: il diario e le domande che mi fai non li riceve nessuno.",
                      "What I measure stays on this computer: the history and the questions you ask me aren't received by anyone."),
        Dettagli =
        {
            Loc.T("Le statistiche anonime di utilizzo sono un interruttore delle Impostazioni: se le spegni non esce niente.",
                  "Anonymous usage statistics are a switch in Settings: if you turn them off, nothing goes out."),
        },
        Schermata = "impostazioni",
        EtichettaSchermata = ApriLaSchermata("impostazioni"),
    };

    public static Reazione PrivacyWindows() => new()
    {
        Intento = Intenti.PrivacyWindows, Icona = "LockClosed24", Fiducia = 0.9,
        Testo = Loc.T("Quello che Windows manda a Microsoft si regola in Impostazioni di Windows, Privacy e sicurezza: lì ci sono i dati di diagnostica, la pubblicità personalizzata e i permessi di ogni app.",
                      "What Windows sends to Microsoft is set in Windows Settings, Privacy & security: there you find diagnostic data, personalised ads and each app's permissions."),
        Dettagli =
        {
            Loc.T("Spegnere la pubblicità personalizzata e i suggerimenti non rompe niente; i dati di diagnostica obbligatori invece non si spengono.",
                  "Turning off personalised ads and suggestions breaks nothing; the required diagnostic data, though, can't be turned off."),
        },
    };

    public static Reazione Sicurezza(StatoPc stato, string fraseNormalizzata)
    {
        var r = new Reazione
        {
            Intento = Intenti.Sicurezza, Icona = "Shield24", Fiducia = 0.85,
            Testo = Loc.T("Per la sicurezza contano due cose: la protezione di Windows accesa e Windows aggiornato. Non sono un antivirus: non cerco virus e non ne tolgo.",
                          "For security two things matter: Windows protection switched on and Windows up to date. I'm not an antivirus: I don't look for viruses and I don't remove them."),
        };
        // An updates fact exists only when the area has measured data. In that case the sentence
        // about the number goes into the details and the fact into Fatto; otherwise only the
        // general security text is shown.
        string aggiornamenti = FattoDiArea(Intenti.Aggiornamenti, stato);
        if (aggiornamenti.Length > 0)
        {
            r.Dettagli.Add(FraseDelNumero(Intenti.Aggiornamenti, stato));
            r.Fatto = aggiornamenti;
        }
        return r;
    }

    /// <summary>Un piccolo guasto di Windows riconosciuto: cos'è e cosa provare, in ordine.</summary>
    public static Reazione SintomoDiWindows(VoceSintomoWindows sintomo)
    {
        var r = new Reazione { Intento = Intenti.SintomoWindows, Icona = "Wrench24", Fiducia = 0.85 };
        // A null symptom returns a reply that has only its intent, icon and confidence set.
        if (sintomo == null) return r;
        r.Testo = sintomo.CosaE;
        // The steps are copied in the table's order, which is the order in which they should be
        // tried.
        foreach (var passo in sintomo.CosaFare) r.Dettagli.Add(passo);
        return r;
    }

    /// <summary>Una cosa che non misuro: lo dico, con cosa invece so, e dove si guarda.</summary>
    public static Reazione NonLoMisuro(VoceNonMisurata voce)
    {
        var r = new Reazione { Intento = Intenti.NonLoMisuro, Icona = "Info24", Fiducia = 0.85 };
        if (voce == null) return r;
        // The two halves are joined with a space and then trimmed, so an empty half leaves no
        // stray space at either end.
        r.Testo = (voce.NonCeLHo + " " + voce.Invece).Trim();
        if (voce.DoveSiGuarda.Length > 0) r.Dettagli.Add(voce.DoveSiGuarda);
        return r;
    }

    /// <summary>Quanto è normale un valore, e quello di questo computer se l'ho misurato.</summary>
    public static Reazione QuestoValoreNormale(VoceValoreNormale voce, StatoPc stato)
    {
        var r = new Reazione { Intento = Intenti.Capacita, Icona = "Info24", Fiducia = 0.85 };
        if (voce == null) return r;
        r.Testo = voce.Normale;
        // Both labelled lines lowercase the start of their text, unless it is an acronym or a
        // known name, so it reads on naturally after the "Quando preoccuparsi:" or "Come si vede:"
        // prefix.
        if (voce.Quando.Length > 0) r.Dettagli.Add(Loc.T("Quando preoccuparsi: {0}", "When to worry: {0}", MinuscolaSePuoi(voce.Quando)));
        if (voce.Sintomo.Length > 0) r.Dettagli.Add(Loc.T("Come si vede: {0}", "How it shows: {0}", MinuscolaSePuoi(voce.Sintomo)));
        // This computer's value is added only when the entry names a signal, the signal is
        // measured, and RiferimentiTipici has a row for it. That sentence is inserted at position
        // 0, so it comes before the worry and symptom lines.
        if (stato != null && voce.Segnale.Length > 0 && stato.Misurato(voce.Segnale))
        {
            var rif = RiferimentiTipici.Tabella.FirstOrDefault(t => t.Segnale == voce.Segnale);
            string tuo = rif != null ? RiferimentiTipici.Componi(rif, stato.Valore(voce.Segnale)).Frase : "";
            if (tuo.Length > 0) r.Dettagli.Insert(0, tuo);
        }
        return r;
    }

    /// <summary>Il conto fatto dalla calcolatrice.</summary>
    public static Reazione EccoIlConto(RisultatoCalcolo conto)
    {
        var r = new Reazione { Intento = Intenti.Calcolo, Icona = "Calculator24", Fiducia = 0.95 };
        if (conto == null) return r;
        r.Testo = conto.Detto;
        // A NaN result still shows the spoken answer in Detto, but no number goes into Fatto.
        if (!double.IsNaN(conto.Valore)) r.Fatto = conto.Letto;
        if (conto.Nota.Length > 0) r.Dettagli.Add(conto.Nota);
        return r;
    }

    /// <summary>Un avviso acceso che non c'è: lo dico invece di inventarne uno.</summary>
    public static Reazione NessunAvvisoAttivo() => new()
    {
        Intento = Intenti.Salute, Icona = "ShieldCheckmark24", Fiducia = 0.9,
        Testo = Loc.T("In questo momento non c'è nessun avviso acceso.", "There's no active alert right now."),
    };

    /// <summary>Quanto pesa il Cestino, se l'ho misurato.</summary>
    public static Reazione IlPesoDelCestino(StatoPc stato)
    {
        var r = new Reazione { Intento = Intenti.Spazio, Icona = "Delete24", Fiducia = 0.9 };
        // With a null state or an unmeasured bin, the reply points to the recupero-file screen,
        // where deleted files can be looked at.
        if (stato == null || !stato.Misurato("cestino.byte"))
        {
            r.Testo = Loc.T("Quanto pesa il Cestino non l'ho ancora misurato.", "I haven't measured how big the Recycle Bin is yet.");
            r.Schermata = "recupero-file";
            r.EtichettaSchermata = ApriLaSchermata(r.Schermata);
            return r;
        }
        // The size is formatted once for the fact and again for the sentence; both use the same
        // measured value.
        r.Fatto = Loc.T("nel Cestino: {0}", "in the Recycle Bin: {0}", Numeri.Byte(stato.Valore("cestino.byte")));
        r.Testo = Loc.T("Nel Cestino ci sono {0}. Non lo svuoto io: quello che c'è dentro si recupera ancora, dopo no.",
                        "The Recycle Bin holds {0}. I don't empty it: what's inside can still be recovered, afterwards it can't.",
                        Numeri.Byte(stato.Valore("cestino.byte")));
        return r;
    }

    /// <summary>Se la frase chiede di BraleTra stesso: come sta, quanto occupa, che versione è.</summary>
    public static bool ChiedeDiBraleTra(string fraseNormalizzata)
    {
        string n = fraseNormalizzata ?? "";
        // The phrase must name the app and also ask one of the listed questions. "quanto pesa
        // braletra" qualifies, while "braletra" on its own does not. Matching is ordinal on
        // normalised text, which is why "e aggiornato" has no accent.
        if (!n.Contains("braletra", StringComparison.Ordinal)) return false;
        foreach (var f in new[] { "quanto occupa", "quanto pesa", "che versione", "quale versione", "funziona bene", "e aggiornato", "sei aggiornato", "come stai", "come sta" })
            if (n.Contains(f, StringComparison.Ordinal)) return true;
        return false;
    }

    public static Reazione StatoDiBraleTra()
    {
        var r = new Reazione { Intento = Intenti.Capacita, Icona = "Info24", Fiducia = 0.9 };
        // The running assembly's version is printed with its first three components. A null
        // version prints as an empty string.
        var versione = typeof(Voce).Assembly.GetName().Version;
        r.Testo = Loc.T("BraleTra {0} è in esecuzione.", "BraleTra {0} is running.", versione?.ToString(3) ?? "");
        // The app's own disk use, in short form, becomes a capitalised detail line. An empty
        // result adds nothing.
        string spazio = SpazioDiBraleTra.Breve(SpazioDiBraleTra.Adesso());
        if (spazio.Length > 0) r.Dettagli.Add(ConLaMaiuscola(spazio));
        return r;
    }

    /// <summary>Spegnere l'antivirus: non si fa per guadagnare velocità.</summary>
    public static Reazione SpegnereLaProtezione(bool chiedeSeChiudere) => new()
    {
        Intento = Intenti.Sicurezza, Icona = "Shield24", Fiducia = 0.9,
        Testo = chiedeSeChiudere
            ? Loc.T("No, quello non lo chiudere: è la protezione del computer. Chiuderlo non lo rende più veloce in modo che si senta, e lo lascia scoperto.",
                    "No, don't close that one: it's the computer's protection. Closing it doesn't make it noticeably faster, and it leaves it unprotected.")
            : Loc.T("La protezione va lasciata accesa: spegnerla fa guadagnare poco e lascia il computer scoperto.",
                    "Leave the protection on: turning it off gains little and leaves the computer unprotected."),
    };

    /// <summary>Un programma che collega il computer all'azienda: non si chiude.</summary>
    public static Reazione CordoneConLAzienda() => new()
    {
        Intento = Intenti.Processi, Icona = "Building24", Fiducia = 0.9,
        Testo = Loc.T("Quello è il programma con cui l'azienda gestisce questo computer: non lo chiudere e non lo togliere, chiedi a chi si occupa dei computer in azienda.",
                      "That's the program your company uses to manage this computer: don't close it or remove it, ask whoever looks after the computers at work."),
    };

    /// <summary>Qualcuno si lamenta di un programma: lo posso guardare mentre lavora.</summary>
    public static Reazione LamentelaSuUnNome(string nome) => new()
    {
        Intento = Intenti.LentoAdesso, Icona = "Gauge24", Fiducia = 0.85,
        Testo = Loc.T("Se {0} ti rallenta, lo vedo guardando il computer mentre lo usi: in mezzo minuto ti dico quanto si prende.",
                      "If {0} is slowing you down, I can see it by watching the computer while you use it: in half a minute I tell you how much it takes.",
                      Momento.NomiNoti.Visibile(nome ?? "")),
    };

    /// <summary>Il verdetto del dottore della lentezza, com'è nello stato del computer.</summary>
    public static Reazione PercheELento(StatoPc stato)
    {
        var r = new Reazione { Intento = Intenti.Lentezza, Icona = "Gauge24", Fiducia = 0.9 };
        // The stored verdict is used as the main text when present. Otherwise a generic sentence
        // stands in, so the reply never comes out empty.
        string riassunto = stato?.Testo("lentezza.verdetto") ?? "";
        r.Testo = riassunto.Length > 0
            ? ConLaMaiuscola(riassunto)
            : Loc.T("Ho trovato cosa lo rallenta.", "I found what is slowing it down.");
        // A culprit is named only when its signal is measured and its text is non-empty.
        if (stato != null && stato.Misurato("lentezza.colpevole-nome") && stato.Testo("lentezza.colpevole-nome").Length > 0)
        {
            string chi = stato.Testo("lentezza.colpevole-nome");
            // The time is added only when measured, giving the form "name: time". Without it, the
            // fact is just the name.
            string quanto = stato.Misurato("lentezza.secondi") ? Numeri.Secondi(stato.Valore("lentezza.secondi")) : "";
            r.Fatto = quanto.Length > 0 ? chi + ": " + quanto : chi;
            // The numeric value stored under the culprit-name signal works as certainty. Below 1,
            // the name is only the most likely suspect, and a caveat line says so.
            if (stato.Valore("lentezza.colpevole-nome") < 1)
                r.Dettagli.Add(Loc.T("Su {0} non ho la certezza: è il sospettato più probabile.", "About {0} I'm not certain: it's the most likely suspect.", chi));
        }
        return r;
    }

    /// <summary>«È grave?» sull'argomento in corso: la prima causa di quell'area decide.</summary>
    public static Reazione QuantoEGrave(StatoPc stato, string argomento, bool inPositivo)
    {
        var r = new Reazione { Intento = argomento ?? "", Icona = "Info24", Fiducia = 0.85 };
        // A null state is replaced by an empty StatoPc, so the diagnosis always runs and an empty
        // state simply yields no causes.
        var d = MotoreDiagnosi.Valuta(stato ?? new StatoPc(), argomento ?? "");
        // The first cause belonging to the current topic's area is preferred. Failing that, the
        // diagnosis's first cause of any area is used, so "è grave?" about the disk can still
        // report something found elsewhere.
        var causa = PrimaCausaDiQuestArea(argomento ?? "", d) ?? d.Prima;
        string fatto = FattoDiArea(argomento ?? "", stato);
        // With no cause, the answer is reassuring. inPositivo flips the yes or no: "è nella
        // norma?" gets "Sì", while "è grave?" gets "No".
        if (causa == null)
        {
            r.Icona = "ShieldCheckmark24";
            r.Testo = inPositivo
                ? Loc.T("Sì, è nella norma: non vedo niente che non vada.", "Yes, it's within the norm: I see nothing wrong.")
                : Loc.T("No, non è grave: non vedo niente che non vada.", "No, it isn't serious: I see nothing wrong.");
        }
        else if (causa.Severita == "attenzione")
        {
            // Severity "attenzione" answers on the worrying side: "Sì, conta" to "è grave?" and
            // "No, non del tutto" to a question asked in positive form. The cause's title and what
            // to do follow.
            r.Icona = "Warning24";
            r.Testo = (inPositivo ? Loc.T("No, non del tutto. ", "No, not quite. ") : Loc.T("Sì, conta. ", "Yes, it matters. "))
                      + causa.Titolo + ". " + causa.CosaFare;
            r.Principale = causa;
        }
        else
        {
            // Any other severity is treated as milder. The title is lowercased, unless it is an
            // acronym or name, so it reads on after the colon.
            r.Testo = (inPositivo ? Loc.T("Quasi: ", "Almost: ") : Loc.T("Non è grave, ma vale la pena guardarlo: ", "It isn't serious, but it's worth a look: "))
                      + MinuscolaSePuoi(causa.Titolo) + ". " + causa.CosaFare;
            r.Principale = causa;
        }
        // The area fact is assigned on every branch, including the reassuring one, so the number
        // is shown alongside the verdict.
        r.Fatto = fatto;
        return r;
    }

    /// <summary>«Dimmelo in parole povere»: la risposta di prima, ridotta alla prima frase e al numero.</summary>
    public static Reazione InParolePovere(string ultimaRisposta, string ultimoFatto)
    {
        var r = new Reazione { Intento = Intenti.Capacita, Icona = "Chat24", Fiducia = 0.85 };
        // The previous answer is cut at its first ". ". For example, "Disco quasi pieno. Libera
        // spazio." becomes "Disco quasi pieno.".
        string prima = PrimaFrase(ultimaRisposta ?? "");
        r.Testo = prima.Length > 0
            ? Loc.T("In breve: {0}", "In short: {0}", prima)
            : Loc.T("Non ho ancora detto niente da riassumere.", "I haven't said anything to sum up yet.");
        // The earlier fact is carried over only when it has text, so the short version keeps its
        // number.
        if (!string.IsNullOrWhiteSpace(ultimoFatto)) r.Fatto = ultimoFatto;
        return r;
    }

    /// <summary>«Com'era prima?»: il confronto col diario, della misura chiesta o di tutte.</summary>
    public static Reazione ComEraPrima(StatoPc stato, DomandaSulPassato domanda)
    {
        var r = new Reazione { Intento = Intenti.Cambiato, Icona = "History24", Fiducia = 0.85 };
        // Each tuple links a current signal, the signal holding the earlier value, and the label
        // shown to the user.
        var coppie = new (string Adesso, string Prima, string Nome)[]
        {
            ("salute.punteggio", "salute.punteggio-prima", Loc.T("punteggio di salute", "score")),
            ("spazio.percento-libero", "spazio.percento-libero-prima", Loc.T("spazio libero (%)", "free space (%)")),
            ("avvio.programmi", "avvio.programmi-prima", Loc.T("programmi all'avvio", "startup programs")),
            ("errori.settimana", "errori.settimana-prima", Loc.T("errori in una settimana", "errors in a week")),
            ("temperatura.cpu", "temperatura.cpu-prima", Loc.T("temperatura del processore", "processor temperature")),
            ("batteria.salute", "batteria.salute-prima", Loc.T("salute della batteria (%)", "battery health (%)")),
            ("programmi.installati", "programmi.installati-prima", Loc.T("programmi installati", "installed programs")),
        };
        string misura = domanda?.Misura ?? "";
        foreach (var (adesso, prima, nome) in coppie)
        {
            // When a specific measure was asked, a pair is kept only if its signal key starts with
            // that text or its label contains it, ignoring case. "spazio" keeps just free space.
            // An empty measure keeps every pair.
            if (misura.Length > 0 && !adesso.StartsWith(misura, StringComparison.Ordinal) && !nome.Contains(misura, StringComparison.OrdinalIgnoreCase)) continue;
            // Both the current value and the earlier one must be measured; otherwise the pair is
            // skipped without any line.
            if (stato == null || !stato.Misurato(adesso) || !stato.Misurato(prima)) continue;
            // A line reads like "- Programmi all'avvio: 12 → 9". ConLaMaiuscola may add a final
            // period after labels such as "(%)", and TrimEnd removes it so the colon follows the
            // label directly.
            r.Dettagli.Add("- " + ConLaMaiuscola(nome).TrimEnd('.') + ": " + Numeri.Intero(stato.Valore(prima)) + " → " + Numeri.Intero(stato.Valore(adesso)));
        }
        // The number of days between the two snapshots is used when measured. With 0, the header
        // refers to "the first snapshot in the history" instead.
        int giorni = stato != null && stato.Misurato("confronto.giorni") ? (int)stato.Valore("confronto.giorni") : 0;
        r.Testo = r.Dettagli.Count == 0
            ? Loc.T("Per confrontare con prima mi servono più giorni di diario: salvo una fotografia al giorno, nei giorni in cui apri BraleTra.",
                    "To compare with before I need more days of history: I save one snapshot a day, on the days you open BraleTra.")
            : giorni > 0
                ? Loc.T("Rispetto a {0} fa:", "Compared to {0} ago:", Numeri.Giorni(giorni))
                : Loc.T("Rispetto alla prima fotografia del diario:", "Compared to the first snapshot in the history:");
        // StoriaCorta is set exactly when no pair could be compared, which is the case the text
        // explains as too little history.
        r.StoriaCorta = r.Dettagli.Count == 0;
        return r;
    }

    /// <summary>Più domande in un messaggio: una parte per domanda, e quelle rimaste come pulsanti.</summary>
    public static Reazione PiuRisposte(List<ParteRisposta> parti, List<string> domande, int massime)
    {
        var r = new Reazione { Intento = Intenti.CosaFare, Icona = "Chat24", Fiducia = 0.85 };
        // A null list becomes empty, so the count in the header is 0 rather than an error.
        r.Parti = parti ?? new List<ParteRisposta>();
        r.Testo = Loc.N(r.Parti.Count, "Ti rispondo su una cosa:", "Ti rispondo su {0} cose, una alla volta:", "Here's the answer on one thing:", "Here are the answers on {0} things, one at a time:");
        // Each question is trimmed. It is skipped if some part already answers that exact text,
        // and it is not added once DomandeRimaste reaches massime. With massime 2 and five
        // unanswered questions, the first two become buttons.
        foreach (var d in domande ?? new List<string>())
            if (!r.Parti.Any(p => p.Richiesta == d.Trim()) && r.DomandeRimaste.Count < massime) r.DomandeRimaste.Add(d.Trim());
        return r;
    }

    // ------------------------------------------------------------------ il backup

    public static Reazione StatoDelBackup(StatoBackup backup)
    {
        var r = new Reazione { Intento = Intenti.Backup, Icona = "Shield24", Fiducia = 0.9, Schermata = "backup" };
        r.EtichettaSchermata = ApriLaSchermata(r.Schermata);
        // A null status means it couldn't be read. The reply still carries the backup screen
        // button.
        if (backup == null)
        {
            r.Testo = Loc.T("Non sono riuscito a leggere lo stato del backup.", "I wasn't able to read the backup status.");
            return r;
        }
        // An unconfigured backup gets a warning icon and offers the backup skill directly, so the
        // user can set it up from the reply.
        if (!backup.Configurato)
        {
            r.Icona = "Warning24";
            r.Testo = Loc.T("Il backup non è configurato: i tuoi file hanno una copia sola, quella che sta su questo computer.",
                            "The backup isn't set up: your files have one copy only, the one on this computer.");
            r.Fatto = Loc.T("backup: non configurato", "backup: not set up");
            r.Skill = "backup";
            r.EtichettaSkill = Loc.T("Imposta il backup", "Set up the backup");
            return r;
        }
        // GiorniDallUltimo below 0 means no backup has ever run, 0 means today, and any other
        // value is said as a number of days. The same fact is then reused inside the main text.
        r.Fatto = backup.GiorniDallUltimo < 0
            ? Loc.T("nessun backup risulta mai eseguito", "no backup has ever been run")
            : backup.GiorniDallUltimo == 0
                ? Loc.T("ultimo backup: oggi", "last backup: today")
                : Loc.T("ultimo backup {0} fa", "last backup {0} ago", Numeri.Giorni(backup.GiorniDallUltimo));
        r.Testo = Loc.T("Il backup è impostato: {0}.", "The backup is set up: {0}.", r.Fatto)
                  + (backup.Automatico ? Loc.T(" Va da solo.", " It runs on its own.") : Loc.T(" Il backup automatico è spento.", " The automatic backup is off."));
        // The destination line appears only when a destination is written down.
        if (!string.IsNullOrWhiteSpace(backup.Destinazione))
            r.Dettagli.Add(Loc.T("Destinazione: {0}", "Destination: {0}", backup.Destinazione));
        return r;
    }

    /// <summary>Chi chiede di impostare un backup che c'è già: si dice com'è e come si rifà.</summary>
    public static Reazione BackupGiaConfigurato(StatoBackup backup)
    {
        // The full status reply is reused, and then its skill is cleared in every case, so the
        // reply offers no one-click setup. The "rifai il backup" hint points to the explicit way
        // to start over.
        var r = StatoDelBackup(backup);
        r.Skill = "";
        r.EtichettaSkill = "";
        r.Dettagli.Add(Loc.T("Per impostarlo di nuovo da capo, scrivi \"rifai il backup\".", "To set it up again from scratch, write \"redo the backup\"."));
        return r;
    }

    /// <summary>Dove finiscono le copie.</summary>
    public static Reazione DoveSalvaIlBackup(StatoBackup backup)
    {
        var r = new Reazione { Intento = Intenti.Backup, Icona = "Folder24", Fiducia = 0.9, Schermata = "backup" };
        r.EtichettaSchermata = ApriLaSchermata(r.Schermata);
        // The destination is named only when the backup is configured and the destination is
        // non-blank. Every other case says it is still to be chosen.
        r.Testo = backup == null || !backup.Configurato || string.IsNullOrWhiteSpace(backup.Destinazione)
            ? Loc.T("Il backup non ha ancora una destinazione: si sceglie quando lo imposti.", "The backup has no destination yet: you choose it when you set it up.")
            : Loc.T("Le copie vanno in {0}.", "The copies go to {0}.", backup.Destinazione);
        return r;
    }

    // ------------------------------------------------------------------ i pezzi delle risposte

    /// <summary>«Va tutto bene», senza smentire chi dice di vedere un problema: non compare nelle misure, non che non c'è.</summary>
    internal static string VaBeneSenzaSmentire(string area, string vaBene)
    {
        string frase = (vaBene ?? "").Trim();
        // These areas are ones where the user is reporting something they felt, such as slowness,
        // freezes or heat. For them, a clean reading must not sound like a denial.
        bool lamento = area is "lentezza" or "velocizza" or "blocchi" or "temperatura" or "memoria" or "avvio" or "lento-adesso" or "momento";
        if (!lamento) return frase;
        // The separating space is added only when there is a sentence before it, so an empty input
        // yields just the added sentence.
        return frase + (frase.Length > 0 ? " " : "") + Loc.T("Non vuol dire che non l'hai visto: vuol dire che nelle misure che ho non compare.",
                                                             "It doesn't mean you didn't see it: it means it doesn't show up in the readings I have.");
    }

    /// <summary>Le aree per cui il riassunto del computer è una risposta, non un numero qualunque.</summary>
    private static bool RiassuntoPertinente(string intento) =>
        intento is "salute" or "cosa-fare" or "cambiato" or "lentezza" or "velocizza" or "controlli-fatti" or "report";

    /// <summary>Il riassunto: punteggio, spazio libero e memoria, quelli misurati.</summary>
    private static string FattoRiassunto(StatoPc s)
    {
        // A null state has no summary. Each of the three pieces is included only when measured.
        if (s == null) return "";
        var pezzi = new List<string>();
        if (s.Misurato("salute.punteggio"))
            pezzi.Add(Loc.T("punteggio di {0} su 100", "score of {0} out of 100", Numeri.Intero(s.Valore("salute.punteggio"))));
        if (s.Misurato("spazio.percento-libero"))
            pezzi.Add(Loc.T("disco libero al {0}", "drive {0} free", Numeri.Percento(s.Valore("spazio.percento-libero"))));
        if (s.Misurato("ram.percento"))
            pezzi.Add(Loc.T("memoria in uso al {0}", "memory in use at {0}", Numeri.Percento(s.Valore("ram.percento"))));
        // Pieces are joined with SeparatoreDelFatto. An empty list gives "", which callers treat
        // as "no fact".
        return string.Join(SeparatoreDelFatto, pezzi);
    }

    /// <summary>Vero se l'area ha un numero suo, già misurato.</summary>
    private static bool AreaConNumeroSuo(string intento, StatoPc stato)
    {
        if (stato == null) return false;
        // "processi" and "file-grandi" have their own signals, the running processes and the
        // largest folder. Every other area uses its main signal, and an area without one counts as
        // having no number.
        string segnale = intento switch
        {
            "processi" => "processi.attivi",
            "file-grandi" => "spazio.cartella-top",
            _ => SegnalePrincipale(intento),
        };
        return segnale.Length > 0 && stato.Misurato(segnale);
    }

    /// <summary>Le aree il cui numero nomina già la causa: il processo più pesante, la cartella più grossa.</summary>
    private static bool LAreaNominaLaCausa(string intento) => intento is "processi" or "file-grandi";

    /// <summary>Vero se la causa porta un dato che il numero dell'area non dice.</summary>
    private static bool LaCausaSaPiuDelNumero(Causa prima, string fatto) =>
        prima != null && !string.IsNullOrWhiteSpace(prima.Fatto)
        && (fatto ?? "").IndexOf(prima.Fatto, StringComparison.OrdinalIgnoreCase) < 0;

    private static bool DiQuestArea(Causa causa, string intento)
    {
        // A cause belongs to an area when the knowledge-base rule it came from lists that area in
        // Aree. A null cause looks up "" and, when no rule is found, belongs to no area.
        var regola = BaseConoscenza.Trova(causa?.Regola ?? "");
        return regola != null && Array.IndexOf(regola.Aree, intento) >= 0;
    }

    /// <summary>La prima causa che appartiene all'area chiesta, o null.</summary>
    private static Causa PrimaCausaDiQuestArea(string intento, Diagnosi d)
    {
        // Causes are scanned in the diagnosis's own order, so the first one matching the area is
        // returned. A null diagnosis yields null.
        foreach (var causa in d?.Cause ?? new List<Causa>())
            if (DiQuestArea(causa, intento)) return causa;
        return null;
    }

    private static bool NessunaCausaDiQuestArea(string intento, Diagnosi d) => PrimaCausaDiQuestArea(intento, d) == null;

    /// <summary>
    /// A null cause never counts as speaking about another area.
    /// </summary>
    private static bool ParlaDiUnAltraArea(string intento, Causa prima) => prima != null && !DiQuestArea(prima, intento);

    /// <summary>La schermata dell'area chiesta, oppure quella della causa.</summary>
    private static string SchermataGiusta(string intento, Causa prima, bool dellArea)
    {
        // Both candidates are read: the area's screen from its explanation, and the cause's own
        // screen.
        string area = Spiegazioni.Per(intento)?.Schermata ?? "";
        string causa = prima?.Schermata ?? "";
        // dellArea decides which one is preferred; the other serves as fallback. When both are
        // empty, the result is "".
        if (dellArea) return area.Length > 0 ? area : causa;
        return causa.Length > 0 ? causa : area;
    }

    /// <summary>La coda con le altre cause, quelle che il testo non nomina già; "" se non ce ne sono.</summary>
    internal static string CodaPerQuesto(Reazione r)
    {
        var altre = new List<Causa>();
        // Causes with a blank title are skipped, and so are those whose title already appears in
        // the text, compared ignoring case, so no cause is mentioned twice.
        foreach (var c in r?.Altre ?? new List<Causa>())
            if (!string.IsNullOrWhiteSpace(c.Titolo) && (r!.Testo ?? "").IndexOf(c.Titolo, StringComparison.OrdinalIgnoreCase) < 0) altre.Add(c);
        return EAncheQuesto(altre);
    }

    /// <summary>«C'è anche: …», dalle cause date.</summary>
    private static string EAncheQuesto(List<Causa> altre)
    {
        if (altre == null || altre.Count == 0) return "";
        // Titles lose their final period and their capital letter, unless acronyms or names, so
        // they can sit inside one sentence.
        var titoli = altre.Select(c => MinuscolaSePuoi(c.Titolo.TrimEnd('.'))).ToList();
        // {0} is the count and {1} the titles joined with "; ". The leading space lets the result
        // be appended directly to the text.
        return " " + Loc.N(titoli.Count, "C'è anche un'altra cosa: {1}.", "Ci sono anche altre {0} cose: {1}.",
                                          "There's one more thing too: {1}.", "There are {0} more things too: {1}.",
                           string.Join("; ", titoli));
    }

    /// <summary>Sostituisce la coda delle altre cause in fondo al testo.</summary>
    internal static void RifaiLaCoda(Reazione r, string coda)
    {
        if (r == null) return;
        string testo = r.Testo ?? "";
        // The old tail is cut only if the text still ends with it. Calling this twice with the
        // same tail therefore leaves a single copy; if the text was changed after the tail was
        // added, the old tail stays in place.
        if (r.CodaDelleAltre.Length > 0 && testo.EndsWith(r.CodaDelleAltre, StringComparison.Ordinal))
            testo = testo[..^r.CodaDelleAltre.Length];
        r.CodaDelleAltre = coda ?? "";
        // The tail is stored again, so the next call knows exactly what to cut.
        r.Testo = testo + r.CodaDelleAltre;
    }

    /// <summary>Quello che non ho potuto guardare, in una frase; "" se ho guardato tutto.</summary>
    private static string FraseSuCosaNonHoGuardato(Diagnosi d)
    {
        // A null diagnosis, or one that looked at everything, yields no sentence.
        if (d == null || d.NonHoPotutoGuardare.Count == 0) return "";
        return Loc.T("Non ho potuto guardare: {0}.", "I couldn't look at: {0}.", string.Join(", ", d.NonHoPotutoGuardare));
    }

    /// <summary>Come si legge il numero dell'area rispetto al suo riferimento; "" se non ce n'è uno.</summary>
    private static string LetturaDelNumero(string intento, StatoPc stato)
    {
        string segnale = SegnalePrincipale(intento);
        if (stato == null || segnale.Length == 0 || !stato.Misurato(segnale)) return "";
        var rif = RiferimentiTipici.Tabella.FirstOrDefault(t => t.Segnale == segnale);
        // Reference values marked as laptop-only are skipped on desktops, and so is a signal
        // without a reference row.
        if (rif == null || (rif.SoloPortatili && !stato.Portatile)) return "";
        return RiferimentiTipici.Componi(rif, stato.Valore(segnale))?.Frase ?? "";
    }

    /// <summary>Una domanda che chiede di fare, non di sapere: un ordine o «quanto posso liberare».</summary>
    private static bool EUnOperazione(Comprensione c, StatoPc stato)
    {
        if (c == null) return false;
        // An explicit order is always an operation. Otherwise, asking how much can be freed also
        // counts, detected through the lexicon's phrases.
        if (c.Tipo == TipoFrase.Ordine) return true;
        foreach (var f in Lessico.ChiedonoIlRecuperabile)
            if ((c.Normalizzato ?? "").Contains(f, StringComparison.Ordinal)) return true;
        return false;
    }

    private static bool ChiedeIlPerche(string n)
    {
        n ??= "";
        // A plain substring check on the normalised phrase, so "perche" matches anywhere in the
        // sentence, in Italian or English.
        foreach (var f in new[] { "perche", "come mai", "per quale motivo", "why", "how come" })
            if (n.Contains(f, StringComparison.Ordinal)) return true;
        return false;
    }

    private static bool ChiedeIlPunteggio(string n)
    {
        n ??= "";
        // Same substring check, for questions about the score or grade.
        foreach (var f in new[] { "punteggio", "che voto", "quanto voto", "il voto", "score", "che punti" })
            if (n.Contains(f, StringComparison.Ordinal)) return true;
        return false;
    }

    private static bool ChiedeUnaDefinizione(string n)
    {
        n = (n ?? "").Trim();
        // The phrase must start with one of these openings followed by a space. "cos e la ram"
        // matches, but "cos e" alone and "ma cos e la ram" do not.
        foreach (var f in new[] { "cos e", "che cos e", "che cosa e", "cosa e", "cosa vuol dire", "che vuol dire", "cosa significa", "a cosa serve", "what is", "what does" })
            if (n.StartsWith(f + " ", StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>Vero se Windows ha annotato qualche errore nell'ultima settimana.</summary>
    private static bool QualcheErrore(StatoPc stato) =>
        stato != null && stato.Misurato("errori.settimana") && stato.Valore("errori.settimana") > 0;

    /// <summary>
    /// The state must not be null; the count is read without checking Misurato, so this suits cases
    /// where QualcheErrore already held. The count is rounded to the nearest whole number before
    /// the sentence is built.
    /// </summary>
    private static string FraseSuPochiErrori(StatoPc stato) =>
        TestiVitali.FraseErroriInSetteGiorni((int)Math.Round(stato.Valore("errori.settimana")), false)
        + Loc.T(": pochi, e ogni Windows ne annota qualcuno. Nessuno di questi si ripete abbastanza da dire che qualcosa non va.",
                ": a few, and every Windows logs some. None of them repeats often enough to say something is wrong.");

    /// <summary>Quante cose conta lo Stato del computer; "" se non ne conta nessuna.</summary>
    private static string ContoDelloStato()
    {
        var cose = SaluteCorrente.Cose;
        // A null or empty list of status items means there is nothing to count.
        if (cose == null || cose.Count == 0) return "";
        // Items marked DaSistemare count as needing a fix, and all the others as needing a check.
        // With 2 and 3, both counts are joined with "e".
        int rossi = cose.Count(c => c.DaSistemare);
        int gialli = cose.Count - rossi;
        if (rossi > 0 && gialli > 0)
            return Loc.T("{0} e {1}", "{0} and {1}", ParoleDegliStati.ConteggioDaSistemare(rossi), ParoleDegliStati.ConteggioDaControllare(gialli));
        // When only one kind is present, only that count is said.
        return rossi > 0
            ? Loc.N(rossi, "1 cosa da sistemare", "{0} cose da sistemare", "1 thing needs fixing", "{0} things need fixing")
            : ParoleDegliStati.CoseDaControllare(gialli);
    }

    /// <summary>
    /// Singular or plural snapshot count, in the current language.
    /// </summary>
    private static string Fotografie(int n) =>
        Loc.N(n, "1 fotografia", "{0} fotografie", "1 snapshot", "{0} snapshots");

    /// <summary>La prima frase di un testo, col suo punto.</summary>
    private static string PrimaFrase(string testo)
    {
        testo = (testo ?? "").Trim();
        // punto > 0 excludes a text that starts with ". ". Without any ". ", the whole trimmed
        // text is returned as one sentence.
        int punto = testo.IndexOf(". ", StringComparison.Ordinal);
        return punto > 0 ? testo[..(punto + 1)] : testo;
    }

    /// <summary>L'iniziale maiuscola.</summary>
    private static string Maiuscola(string s) =>
        string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>L'iniziale maiuscola e il punto in fondo, per una frase che si aggiunge a un'altra.</summary>
    private static string ConLaMaiuscola(string s)
    {
        s = Maiuscola((s ?? "").Trim());
        // A period is added unless the text already ends in . ! ? or :. For example, "ram piena"
        // becomes "Ram piena.", and an empty string stays empty.
        return s.Length == 0 || ".!?:".IndexOf(s[^1]) >= 0 ? s : s + ".";
    }

    /// <summary>L'iniziale minuscola, tranne per le sigle e i nomi (la seconda lettera maiuscola o l'iniziale di un nome noto).</summary>
    private static string MinuscolaSePuoi(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // An uppercase second letter marks an acronym, as in "SSD quasi pieno", which is kept as
        // is.
        if (s.Length > 1 && char.IsUpper(s[1])) return s;
        // Texts starting with one of these names keep their capital, so "Esplora file si è chiuso"
        // stays intact.
        foreach (var nome in new[] { "Windows", "BraleTra", "Microsoft", "Esplora", "OneDrive", "Outlook" })
            if (s.StartsWith(nome, StringComparison.Ordinal)) return s;
        // Every other text has only its first letter lowered; for example, "Disco pieno" becomes
        // "disco pieno".
        return char.ToLowerInvariant(s[0]) + s[1..];
    }
}
