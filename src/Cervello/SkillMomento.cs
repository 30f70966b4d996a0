/*
 * Watches the computer for a window of seconds and names what is slowing it down at that moment.
 * The skill has a single green step, Guarda, which turns the user's sentence into a duration and
 * runs the observation through the context's tools. It then reads a verdict from the observed
 * window and stores the window and the verdict on the context under the two public keys. It also
 * passes both to the tools and turns the verdict into the step's outcome. SecondiDallaFrase and
 * PrimoNumero handle durations such as "30 secondi" or "tre minuti" given in digits or in words.
 */
namespace BraleTra.Cervello;

/// <summary>
/// Il computer che rallenta adesso: guardo per qualche secondo i numeri che salgono e scendono
/// e dico chi li sta mangiando.
/// </summary>
public sealed class SkillMomento : ISkill
{
    /// <summary>Un minuto.</summary>
    public const int SecondiStandard = 60;

    public const string ChiaveFinestra = "momento.finestra";
    public const string ChiaveVerdetto = "momento.verdetto";

    /// <summary>
    /// Default window, used only when the sentence gives no usable duration; the constructor keeps
    /// it between 5 and 300 seconds.
    /// </summary>
    private readonly int _secondi;

    public SkillMomento() : this(SecondiStandard) { }

    /// <summary>
    /// La durata in secondi, con un limite sotto (5) e uno sopra (300).
    /// </summary>
    public SkillMomento(int secondi)
    {
        // Clamp example: 2 becomes 5, 600 becomes 300, and 60 stays 60.
        _secondi = Math.Max(5, Math.Min(300, secondi));
    }

    public string Chiave => "momento";

    public string Nome => Helpers.Loc.T("Cosa sta succedendo adesso", "What is happening right now");

    public string Descrizione =>
        Helpers.Loc.T("Guardo il computer per un minuto e trovo il programma che lo sta rallentando in questo momento.",
            "I watch the computer for a minute and find the program holding it back at this moment.");

    public string Icona => "Pulse24";

    public string Schermata => "";

    public string[] IntentiChiamanti => new[] { "lento-adesso" };

    public string Proposta(StatoPc stato) =>
        Helpers.Loc.T("Se sta rallentando proprio adesso, posso guardarlo per un minuto e trovare il programma che lo frena.",
            "If it's slowing down right now, I can watch it for a minute and find the program holding it back.");

    public List<PassoSkill> Passi(ContestoSkill contesto) =>
        new()
        {
            new PassoSkill
            {
                Chiave = "momento.osserva",
                Etichetta = Helpers.Loc.T("Guardo cosa sta succedendo", "Watching what is happening"),
                Avanzamento = Helpers.Loc.T("Sto guardando cosa sta succedendo sul computer…", "Watching what is happening on the computer…"),
                Livello = LivelloPasso.Verde,
                Esegui = Guarda,
            },
        };

    /// <summary>
    /// Checks the tools, observes, reads the verdict, stores it, and only then builds the outcome,
    /// so anything reading the context keys later finds both the window and the verdict.
    /// </summary>
    private EsitoPasso Guarda(ContestoSkill c)
    {
        if (c is null || c.Attrezzi is null)
        {
            return EsitoPasso.Fallito("attrezzi mancanti",
                Helpers.Loc.T("Non riesco a guardare il computer in questo momento.", "I can't watch the computer right now."));
        }

        // A duration spoken by the user takes the place of the constructor's default, but it is
        // kept in the stricter 20–300 second range of Limita.
        var secondi = SecondiDallaFrase(c.Frase, _secondi);

        Cervello.Momento.FinestraOsservata fin;
        try
        {
            // Each text the observation reports is passed on to Dico, with -1 as the second
            // argument.
            var parlo = new System.Progress<string>(t => c.Dico(t, -1));
            fin = c.Attrezzi.OsservaIlMomento(secondi, parlo, c.Annulla);
        }
        catch (Exception ex)
        {
            // The exception message becomes the technical reason, and the user gets a plain retry
            // message instead.
            return EsitoPasso.Fallito(ex.Message,
                Helpers.Loc.T("Non sono riuscito a guardare cosa stava succedendo. Riprova fra un momento.",
                    "I wasn't able to watch what was happening. Try again in a moment."));
        }

        if (fin is null)
        {
            return EsitoPasso.Fallito("finestra nulla",
                Helpers.Loc.T("Non sono riuscito a raccogliere nessuna misura.", "I wasn't able to collect any readings."));
        }

        var verdetto = Cervello.Momento.MotoreMomento.Leggi(fin);

        // The keys are public constants so that code outside this class can read what was
        // observed.
        c.Scrivi(SkillMomento.ChiaveFinestra, fin);
        c.Scrivi(SkillMomento.ChiaveVerdetto, verdetto);
        c.Attrezzi.RicordaIlMomento(verdetto, fin);

        return Racconta(verdetto, fin);
    }

    /// <summary>
    /// Builds the outcome from the verdict. A reading judged insufficient makes the step
    /// unsuccessful, and a window observed without elevation marks that permission is needed.
    /// </summary>
    private static EsitoPasso Racconta(Cervello.Momento.VerdettoMomento v, Cervello.Momento.FinestraOsservata f)
    {
        var fatto = Cervello.Momento.MotoreMomento.Fatto(v);

        var dettagli = Cervello.Momento.MotoreMomento.Righe(v);
        // When a fact exists, the first detail line is dropped; with an empty fact every line from
        // Righe is kept.
        if (fatto.Length > 0 && dettagli.Count > 0)
        {
            dettagli.RemoveAt(0);
        }

        var esito = new EsitoPasso
        {
            Riuscita = !v.MisuraInsufficiente,
            Racconto = Testo(v),
            Fatto = fatto,
            Dettagli = dettagli,
        };

        // This is the only verdict key that marks the outcome as having nothing to do.
        if (v.Chiave == "non-era-carico")
        {
            esito.NienteDaFare = true;
        }

        if (!f.Elevato)
        {
            esito.ServePermesso = true;
        }

        return esito;
    }

    /// <summary>
    /// Joins title, sentence, advice and an optional note into one paragraph.
    /// </summary>
    private static string Testo(Cervello.Momento.VerdettoMomento v)
    {
        var righe = new List<string> { v.Titolo + ".", v.Frase };

        if (v.CosaFare.Length > 0)
        {
            righe.Add(v.CosaFare);
        }

        if (v.NonHoPotutoGuardare is not null && v.NonHoPotutoGuardare.Count > 0)
        {
            righe.Add(Helpers.Loc.T("Nota: qui sotto c'è quello che non sono riuscito a guardare.",
                "Note: below is what I wasn't able to look at."));
        }

        // Blank parts such as an empty Frase are skipped, so no double spaces appear.
        return string.Join(" ", righe.Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    // ---- la durata, se mi è stata detta ----------------------------------

    /// <summary>
    /// Un numero con unità («tre minuti», «30 secondi») prevale sul default; la durata
    /// detta si tiene fra 20 secondi e 5 minuti.
    /// </summary>
    public static int SecondiDallaFrase(string frase, int standard)
    {
        if (string.IsNullOrWhiteSpace(frase))
        {
            return standard;
        }

        // Lowercasing lets "Minuti" and "minuti" match the same unit checks.
        var f = frase.ToLowerInvariant();
        var n = PrimoNumero(f);

        // A sentence with no number, or with zero, keeps the default.
        if (n <= 0)
        {
            return standard;
        }

        // Minutes are checked first, so a sentence mentioning both units is read as minutes. For
        // example, "per 2 minuti" gives 2 × 60 = 120.
        if (f.Contains("minut", StringComparison.Ordinal))
        {
            return Limita(n * SecondiStandard);
        }

        // Seconds go through the same clamp, so "10 secondi" becomes 20.
        if (f.Contains("second", StringComparison.Ordinal))
        {
            return Limita(n);
        }

        // A number without a unit, such as "guarda 5 volte", leaves the default in place.
        return standard;
    }

    /// <summary>
    /// Bounds spoken durations to 20–300 seconds; "30 minuti" is 1800 and becomes 300.
    /// </summary>
    private static int Limita(int secondi) => Math.Max(20, Math.Min(300, secondi));

    /// <summary>
    /// Il primo numero scritto in cifre, oppure il primo scritto in parole. «Due minuti»
    /// non ha cifre e va capito comunque.
    /// </summary>
    private static int PrimoNumero(string f)
    {
        // Digits win over words: the first run of digits anywhere in the sentence is parsed. If
        // the run does not fit in an int, the parse fails and the search falls through to number
        // words.
        var i = 0;
        while (i < f.Length && !char.IsDigit(f[i])) i++;

        if (i < f.Length)
        {
            var j = i;
            while (j < f.Length && char.IsDigit(f[j])) j++;
            if (int.TryParse(f[i..j], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var n))
            {
                return n;
            }
        }

        // Number words are matched as whole words; one standing right before the unit wins,
        // otherwise the table order decides ("sei" before "tre" and "due"); "mezzo" counts as
        // 1 minute, not 30 seconds.
        var parole = f.Split(new[] { ' ', ',', '.', ';', ':', '!', '?', '\'', '-', '«', '»' },
            StringSplitOptions.RemoveEmptyEntries);
        // First pass: only a word directly followed by a word starting with "minut" or "second" is
        // checked, so "ho sei finestre, guarda tre minuti" yields 3.
        for (var k = 0; k + 1 < parole.Length; k++)
        {
            if (!parole[k + 1].StartsWith("minut", StringComparison.Ordinal)
                && !parole[k + 1].StartsWith("second", StringComparison.Ordinal))
            {
                continue;
            }

            foreach (var (parola, valore) in NumeriAParole)
            {
                if (parole[k] == parola.Trim())
                {
                    return valore;
                }
            }
        }

        // Second pass: any number word anywhere, taken in table order, so "due o tre" yields 3.
        foreach (var (parola, valore) in NumeriAParole)
        {
            if (Array.IndexOf(parole, parola.Trim()) >= 0)
            {
                return valore;
            }
        }

        // Negative means no number found; the caller then keeps the default.
        return -1;
    }

    /// <summary>
    /// Order matters because the second pass returns the first table entry present. "un " carries a
    /// trailing space, but both lookups trim it before comparing whole words.
    /// </summary>
    private static readonly (string Parola, int Valore)[] NumeriAParole =
    {
        ("dieci", 10), ("nove", 9), ("otto", 8), ("sette", 7), ("sei", 6),
        ("cinque", 5), ("quattro", 4), ("tre", 3), ("due", 2),
        ("mezzo", 1), ("un ", 1), ("uno", 1), ("una", 1),
    };
}
