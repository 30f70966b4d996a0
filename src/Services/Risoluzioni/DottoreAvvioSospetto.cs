using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>Una voce avviata da Utilità di pianificazione: cosa succede, e da dove.</summary>
public sealed class AttivitaPianificata
{
    public string Nome { get; set; } = "";
    public string Autore { get; set; } = "";
    public string Comando { get; set; } = "";
    /// <summary>Scatta all'accensione del computer.</summary>
    public bool AllAccensione { get; set; }
    /// <summary>L'ha messa Windows stesso ("\Microsoft\..."): normale averne, e non si dice niente.</summary>
    public bool DiWindows { get; set; }
    /// <summary>Parte da una cartella temporanea o dei download.</summary>
    public bool DaCartellaDiPassaggio { get; set; }
}

/// <summary>
/// Quello che si legge in giro: ciò che parte da solo e le attività pianificate all'accensione.
/// </summary>
public sealed class FattiAvvioSospetto
{
    public bool Letti { get; set; } = true;
    public SegnaliOra? Segnali { get; set; }
    public List<AttivitaPianificata>? Attivita { get; set; }
}

public sealed class DiagnosiAvvioSospetto : DiagnosiGuaio
{
    public FattiAvvioSospetto Fatti { get; set; } = new FattiAvvioSospetto();
    /// <summary>Almeno una delle voci segnalate si può spegnere dalla pagina dell'avvio.</summary>
    public bool SiSpegneInAvvio { get; set; }
    /// <summary>Ci sono attività all'accensione non di Windows, quindi si mostra l'invito a controllarle nell'Utilità di pianificazione.</summary>
    public bool ServeUtilitaDiPianificazione { get; set; }
}

/// <summary>Il mondo che non legge niente: la diagnosi dice che non si è potuto leggere.</summary>
public sealed class MondoAvvioSospettoVuoto : IMondoAvvioSospetto
{
    public FattiAvvioSospetto Leggi() => new FattiAvvioSospetto { Letti = false };
}

public sealed class DottoreAvvioSospetto
{
    private readonly IMondoAvvioSospetto _mondo;

    /// <summary>Quante attività da cartelle di passaggio si elencano al massimo.</summary>
    public const int QuanteSiElencano = 3;
    // Qui il codice del segnale del proxy, che in Fatti.Segnali.Segnali compare insieme agli altri.
    public const string SegnaleDelProxy = "proxy";

    public DottoreAvvioSospetto(IMondoAvvioSospetto mondo)
        => _mondo = mondo;

    public DiagnosiAvvioSospetto Rileva()
    {
        FattiAvvioSospetto fatti;
        try
        {
            // A null answer from the reader is treated like a failed read, so Valuta always gets
            // facts and the diagnosis says the reading failed rather than that everything is fine.
            fatti = _mondo.Leggi() ?? new FattiAvvioSospetto { Letti = false };
        }
        catch (Exception ex)
        {
            // Any exception from the reader is logged and turned into an unread diagnosis; Rileva
            // never throws on a failed read.
            Log.Warn("dottore-avvio-sospetto", "lettura non riuscita: " + ex.Message);
            fatti = new FattiAvvioSospetto { Letti = false };
        }
        return Valuta(fatti);
    }

    /// <summary>
    /// Pura per le prove: i due mondi finiscono nella stessa risposta, perché per chi legge la domanda non è
    /// cambiata — cosa c'è davvero ad avviarsi, e da dove.
    /// </summary>
    public static DiagnosiAvvioSospetto Valuta(FattiAvvioSospetto f)
    {
        // Letta is true only when f is non-null and Letti is true; a null f becomes an empty
        // FattiAvvioSospetto so the code below can use d.Fatti without null checks.
        var d = new DiagnosiAvvioSospetto { Fatti = f ?? new FattiAvvioSospetto(), Letta = f is { Letti: true } };
        f = d.Fatti;
        if (!d.Letta)
        {
            d.Spiegazione = Loc.T("L'avvio e le attività pianificate non si sono potuti leggere.",
                "Startup and scheduled tasks couldn't be read.");
            return d;
        }
        // Segnali and Attivita are read separately: null means that reading gave no answer, while
        // an empty list means it answered with nothing.
        var visto = f.Segnali != null;
        var pianificate = f.Attivita != null;
        // With neither reading answering there is nothing measured, so the result is "not present"
        // with no severity instead of a clean bill.
        if (!visto && !pianificate)
        {
            d.NonPresente = true;
            d.Gravita = GravitaGuaio.Nessuna;
            d.Spiegazione = Loc.T("Né l'avvio né le attività pianificate hanno risposto: non c'è niente di misurato da controllare.",
                "Neither startup nor scheduled tasks answered: there is nothing measured to check.");
            return d;
        }
        var segnali = d.Segnali;
        if (visto)
        {
            // The proxy signal is left out here and also when working out SiSpegneInAvvio, so it
            // never shows up in this diagnosis; null entries are skipped.
            foreach (var s in f.Segnali!.Segnali.Where(x => x != null && !string.Equals(x.Codice, SegnaleDelProxy, StringComparison.Ordinal)))
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "avvio:" + (s.Codice.Length > 0 ? s.Codice : Chiave(s.Titolo)),
                    Gravita = s.Codice is "notifiche-siti" or "senza-firma" or "file-mancante"
                        ? GravitaGuaio.Nessuna : GravitaGuaio.DaGuardare,
                    RisoltoDa = s.SiSpegneInAvvio ? "propria" : "nessuna",
                    Titolo = s.Titolo,
                    Dettaglio = s.Dettaglio + " " + s.Perche,
                    Quando = QuandoComparso(s.SulDiscoDal, DateTime.Now),
                    VoceDaCercare = s.Voce,
                });
        }
        // Un'attività all'accensione e fuori dalle cartelle di passaggio non si segnala, anche se Windows non l'ha
        // messa lui: ce n'è un mucchio messo dai programmi più comuni, e non è un male.
        var altre = pianificate
            ? f.Attivita!.Where(a => a != null && a.AllAccensione && !a.DiWindows).ToList()
            : new List<AttivitaPianificata>();
        // Only entries from temporary or download folders get their own signal, at most
        // QuanteSiElencano (3) of them; any beyond that are counted in altre but never listed.
        foreach (var a in altre.Where(x => x.DaCartellaDiPassaggio).Take(DottoreAvvioSospetto.QuanteSiElencano))
        {
            // The task is matched to the scheduled-task startup entry of its name, ignoring case; with no match,
            // Quando and VoceDaCercare stay empty and it can't be turned off from the startup
            // page.
            var via = visto
                ? f.Segnali!.AltriAvvii.FirstOrDefault(v => v != null && v.Tipo == TipoAltroAvvio.Attivita
                    && string.Equals(v.Id, a.Nome, StringComparison.OrdinalIgnoreCase))
                : null;
            // An entry with a PercheProtetto reason gets "nessuna", because a protected entry
            // isn't turned off from here.
            segnali.Add(new SegnaleGuaio
            {
                Quando = via is null ? "" : QuandoComparso(SegnaliSospettiService.SulDiscoDal(via!.Programma), DateTime.Now),
                VoceDaCercare = via?.Nome ?? "",
                Codice = "attivita-passaggio:" + Chiave(a.Nome),
                Gravita = GravitaGuaio.DaGuardare,
                RisoltoDa = via != null && string.IsNullOrEmpty(via.PercheProtetto) ? "propria" : "nessuna",
                Titolo = Loc.T("Attività pianificata che parte da una cartella temporanea", "Scheduled task starting from a temporary folder"),
                Dettaglio = Loc.T("“{0}” parte all'accensione da {1}. ", "“{0}” starts at boot from {1}. ", a.Nome, Cartella(a.Comando))
                    + Loc.T("I programmi installati stanno in Programmi, non nelle cartelle temporanee o nei download: partire da lì è insolito, e va controllata. Non vuol dire che sia dannosa: alcuni programmi di installazione e di aggiornamento fanno così. BraleTra non tocca le attività pianificate: fra queste ce ne sono di Windows, degli aggiornamenti e dell'antivirus.",
                        "Installed programs live in Program Files, not in temporary folders or downloads: starting from there is unusual, so it needs checking. It doesn't mean it is harmful: some installers and updaters do this. BraleTra doesn't touch scheduled tasks: among them there are Windows, update and antivirus ones."),
            });
        }
        // All other non-Windows boot tasks become a single informational signal with no severity,
        // so they never raise the overall severity.
        var nonPassaggio = altre.Count(a => !a.DaCartellaDiPassaggio);
        if (nonPassaggio > 0)
        {
            segnali.Add(new SegnaleGuaio
            {
                Codice = "attivita-altre",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.N(nonPassaggio,
                    "Un'attività pianificata parte all'accensione",
                    "{0} attività pianificate partono all'accensione",
                    "One scheduled task starts at boot",
                    "{0} scheduled tasks start at boot"),
                Dettaglio = Loc.T("Non sono di Windows: le crea chi installa qualcosa (aggiornatori, sincronizzazioni, utilità). È normale averne: compaiono qui solo perché un programma tolto dall'avvio può usarle per ripartire. L'elenco completo, con cosa fa ognuna, sta nell'Utilità di pianificazione.",
                    "They aren't Windows ones: they are created by whatever gets installed (updaters, sync tools, utilities). Having some is OK: they appear here only because a program removed from startup can use them to start again. The full list, with what each one does, is in Task Scheduler."),
            });
        }
        // Any non-Windows boot task, from a temporary folder or not, brings up the hint to open
        // Task Scheduler.
        d.ServeUtilitaDiPianificazione = altre.Count > 0;
        // The conditions match the RisoltoDa choices above: unprotected temporary-folder tasks,
        // plus turnable-off signals other than the proxy and "notifiche-siti".
        d.SiSpegneInAvvio = visto && f.Segnali!.Segnali.Any(x => x != null && x.SiSpegneInAvvio && !string.Equals(x.Codice, DottoreAvvioSospetto.SegnaleDelProxy, StringComparison.Ordinal) && x.Codice != "notifiche-siti")
            || (visto && altre.Where(x => x.DaCartellaDiPassaggio)
                .Any(a => f.Segnali!.AltriAvvii.Any(v => v?.Tipo == TipoAltroAvvio.Attivita
                    && string.Equals(v.Id, a.Nome, StringComparison.OrdinalIgnoreCase)
                    && string.IsNullOrEmpty(v.PercheProtetto)))); // protetta: non si spegne da sola
        d.Gravita = DiagnosiGuaio.Peggiore(segnali);
        // Spiega also gets whether each reading answered, so a partial reading is never described
        // as a full all-clear.
        d.Spiegazione = Spiega(d, visto, pianificate, altre.Count);
        return d;
    }

    /// <summary>Da quando la voce è sul disco, con quanto tempo fa se è recente.</summary>
    public static string QuandoComparso(DateTime? quando, DateTime oggi)
    {
        // A null date gives an empty string, and callers show no date at all.
        if (quando is not { } q) return "";
        // Only calendar days are compared, so yesterday at 23:59 counts as 1 day ago no matter the
        // hour; a future date gives a negative count and falls through to the date-only wording.
        var d = (oggi.Date - q.Date).Days;
        var quanto = d == 0 ? Loc.T("oggi", "today")
            : d == 1 ? Loc.T("ieri", "yesterday")
            : d is > 1 and <= 30 ? Loc.T("{0} giorni fa", "{0} days ago", d)
            : "";
        return quanto.Length > 0
            ? Loc.T("Sul disco dal giorno {0} ({1})", "On disk since {0} ({1})", q.ToString("d", Loc.CulturaDeiNumeri), quanto)
            : Loc.T("Sul disco dal giorno {0}", "On disk since {0}", q.ToString("d", Loc.CulturaDeiNumeri));
    }

    private static string Cartella(string comando)
    {
        // Surrounding quotes are stripped so a quoted command path still yields its folder, for
        // example "\"C:\\Temp\\a.exe\"" gives "C:\\Temp".
        var pulita = (comando ?? "").Trim().Trim('"');
        try
        {
            // GetDirectoryName can throw on odd characters; if it fails or returns nothing, the
            // cleaned command is shown as it is.
            var cartella = Path.GetDirectoryName(pulita) ?? "";
            return cartella.Length > 0 ? cartella : pulita;
        }
        catch { return pulita; }
    }

    /// <summary>
    /// Builds a key from lowercase letters and digits only, cut to 24 characters; different names
    /// can end up with the same key.
    /// </summary>
    private static string Chiave(string testo)
        => new(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(
            System.Linq.Enumerable.Where((testo ?? "").ToLowerInvariant(), char.IsLetterOrDigit), 24)));

    private static string Spiega(DiagnosiAvvioSospetto d, bool segnaliLetti, bool attivitaLette, int attivita)
    {
        // Any signal that needs checking takes priority over the partial-reading and all-clear
        // messages below.
        if (d.DaGuardare)
            return Loc.T("C'è qualcosa da controllare fra ciò che parte da solo. Sono fatti misurati, non giudizi: BraleTra non è un antivirus, non dice se una cosa è dannosa e non toglie niente. Cosa parte con Windows si regola in “Avvio e processi”, dove si mette da parte e si annulla in qualunque momento.",
                "There is something to check among what starts on its own. These are measured facts, not verdicts: BraleTra isn't an antivirus, it doesn't say whether something is harmful and it removes nothing. What starts with Windows is managed in “Startup and processes”, where you can set it aside and undo it whenever you want.");
        if (!segnaliLetti || !attivitaLette)
            return Loc.T("Niente da segnalare fra ciò che si è potuto leggere. Una delle due letture non è riuscita, quindi non si può dire di più.",
                "Nothing to report among what could be read. One of the two readings failed, so nothing more can be said.");
        if (attivita <= 0)
            return Loc.T("Niente di insolito fra ciò che parte da solo, e nessuna attività pianificata che non sia di Windows.",
                "Nothing unusual among what starts on its own, and no scheduled task other than Windows ones.");
        return Loc.N(attivita,
            "Niente di insolito fra ciò che parte da solo. L'unica attività pianificata non di Windows parte da dove ci si aspetta.",
            "Niente di insolito fra ciò che parte da solo. Le {0} attività pianificate non di Windows partono da dove ci si aspetta.",
            "Nothing unusual among what starts on its own. The only non-Windows scheduled task starts from where one would expect.",
            "Nothing unusual among what starts on its own. The {0} non-Windows scheduled tasks start from where one would expect.");
    }
}
