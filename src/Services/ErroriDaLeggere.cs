using System;
using System.Linq;
using BraleTra.Cervello;
using BraleTra.Helpers;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services;

/// <summary>
/// Traduce gli errori di questi ultimi giorni in frasi che si possono leggere.
/// Il Visualizzatore eventi di Windows ne dice cose come "Event 41, Kernel-Power" e
/// proprio per chi non sa cosa guardare chiude la pagina e resta com'era. Qui invece
/// si vedono causa, gravità e cosa fare, e ogni voce rimanda alla schermata giusta.
///
/// La traduzione conosce una lista modesta di casi certi (Cervello.ErroriDiWindows);
/// tutto il resto viene raccontato per sorgente e segnalato come "da controllare".
/// </summary>
public sealed class EventoTradotto
{
    public string Chiave { get; set; } = "";

    public string Titolo { get; set; } = "";
    public string CosaVuolDire { get; set; } = "";
    public string Origine { get; set; } = "";          // sorgente + codice: resta a colpo d'occhio

    /// <summary>"Critico" oppure "Errore": come li scrive Windows, da cui si è partiti.</summary>
    public string Gravita { get; set; } = "Errore";

    /// <summary>"attenzione", "verifica" o "innocuo": la lente su quell'errore.</summary>
    public string Giudizio { get; set; } = "verifica";

    /// <summary>L'etichetta del giudizio che legge chi usa il programma.</summary>
    public string EtichettaGiudizio { get; set; } = "";

    public string Evidenza { get; set; } = "";          // "12 volte in 7 giorni" oppure "una volta"
    public string Schermata { get; set; } = "";         // dove andare a guardare, se serve
    public string Azione { get; set; } = "";            // il nome del pulsante
    public string Grezzo { get; set; } = "";            // il messaggio per scritto, alla fine
    public string CosaFare { get; set; } = "";
    public string QuantoEGrave { get; set; } = "";

    /// <summary>Fino a tre anteprime dei messaggi distinti di questo tipo.</summary>
    public System.Collections.Generic.List<string> Dettagli { get; set; } = new();

    public int QuantiDettagli { get; set; }

    public int Ripetizioni { get; set; }
    public DateTime Ultima { get; set; }
    public DateTime Prima { get; set; }

    public bool Critico => string.Equals(Gravita, "Critico", StringComparison.Ordinal);

    /// <summary>Da far vedere per primi: i critici e quelli giudicati da guardare con attenzione.</summary>
    public bool DaGuardarePerPrimo =>
        Critico || string.Equals(Giudizio, "attenzione", StringComparison.Ordinal);
}

/// <summary>
/// Il quadro di una finestra di errori: quanti giorni, quanti eventi letti, i gruppi
/// tradotti e i conti per gravità e giudizio.
/// </summary>
public sealed class RiassuntoEventi
{
    public int Giorni { get; set; } = TraduzioneEventi.GiorniDiSerie;
    public int EventiLetti { get; set; }
    public bool TettoRaggiunto { get; set; }

    /// <summary>La somma delle ripetizioni dei tipi critici.</summary>
    public int Critici => Gruppi.Where(g => g.Critico).Sum(g => g.Ripetizioni);

    /// <summary>La somma delle ripetizioni dei tipi che non sono critici.</summary>
    public int Errori => Gruppi.Where(g => !g.Critico).Sum(g => g.Ripetizioni);
    public int DaGuardare => Gruppi.Count(g => g.Giudizio == "attenzione");
    public int TipiDaGuardarePerPrimi => Gruppi.Count(g => g.DaGuardarePerPrimo);
    public int Innocui => Gruppi.Count(g => g.Giudizio == "innocuo");
    public bool Vuoto => Gruppi.Count == 0;
    public System.Collections.Generic.List<EventoTradotto> Gruppi { get; set; } = new();
}

public static class TraduzioneEventi
{
    /// <summary>La serie del Visualizzatore eventi, quella che si riapre per rileggerla.</summary>
    public const int GiorniDiSerie = 7;

    /// <summary>Il tetto di quella serie: da qui in avanti i numeri si dicono "almeno".</summary>
    public const int TettoDiSerie = 2000;

    /// <summary>
    /// Raggruppa gli errori per sorgente, codice, gravità e programma, conta le ripetizioni
    /// e tiene fino a tre anteprime di messaggio per tipo. Gli errori dei programmi
    /// riconosciuti come strumenti di sviluppo restano fuori.
    /// </summary>
    public static RiassuntoEventi Riassumi(System.Collections.Generic.List<SystemEvent> eventi,
        int giorni, int eventiLetti, bool tettoRaggiunto)
    {
        var r = new RiassuntoEventi
        {
            Giorni = giorni < 1 ? GiorniDiSerie : giorni,
            EventiLetti = eventiLetti,
            TettoRaggiunto = tettoRaggiunto
        };
        // With no events the summary still carries the window and the counts read, but no groups.
        if (eventi == null || eventi.Count == 0) return r;

        var gruppi = new System.Collections.Generic.Dictionary<string, EventoTradotto>(StringComparer.OrdinalIgnoreCase);

        // Per ogni gruppo, i messaggi distinti visti, ognuno sotto una chiave accorciata.
        // Sono al massimo poche righe di testo per voce: memoria trascurabile.
        var testi = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var ev in eventi)
        {
            if (ev == null) continue;

            // Gli errori dei programmi riconosciuti come strumenti di sviluppo non si contano.
            string cheProgrammaE = ErroriQuadro.ProgrammaDelGenerico(ev);
            // Only events whose program is recognised can be excluded; an empty program name is
            // always counted.
            if (cheProgrammaE.Length > 0 && DottoreApp.EStrumentoDiSviluppo(cheProgrammaE)) continue;

            // The level and the program are part of the key, so the same source and code at
            // different severities, or from two programs, are separate entries. The match ignores
            // case.
            string chiave = ev.Source + "|" + ev.EventId.ToString() + "|" + ev.Level + "|" + cheProgrammaE;
            if (!gruppi.TryGetValue(chiave, out var g))
            {
                g = Traduci(ev);
                g.Chiave = chiave;
                g.Prima = ev.Time; g.Ultima = ev.Time;
                gruppi[chiave] = g;
                testi[chiave] = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            // An event already collapsed upstream counts its Ripetute; zero or negative still
            // counts as one occurrence.
            g.Ripetizioni += Math.Max(1, ev.Ripetute);
            if (ev.Time > g.Ultima) g.Ultima = ev.Time;
            if (ev.Time < g.Prima) g.Prima = ev.Time;

            // L'anteprima del messaggio, accorciata: si tiene una volta per testo distinto.
            string testo = Accorcia(ev.Message);
            if (testo.Length > 0)
            {
                // Si confronta sui primi 70 caratteri: lo stesso messaggio con un pezzettino
                // che cambia in coda non conta come diverso.
                string chiaveCorta = testo.Length <= 70 ? testo : testo[..70];
                // The first text seen for a short key stays; later texts are dropped.
                if (!testi[chiave].ContainsKey(chiaveCorta)) testi[chiave][chiaveCorta] = testo;
            }
        }

        foreach (var g in gruppi.Values)
        {
            // Done after the loop because the sentence depends on the final count.
            g.Evidenza = Evidenza(g, r.Giorni, r.TettoRaggiunto);

            // Quanti messaggi distinti, e i primi tre come dettagli.
            var testiUsciti = testi[g.Chiave];
            g.QuantiDettagli = testiUsciti.Count;
            if (testiUsciti.Count > 0)
            {
                int preso = 0;
                // Insertion order of the dictionary, so the details are the first three distinct
                // texts in the order the events arrived.
                foreach (var t in testiUsciti.Values)
                {
                    g.Dettagli.Add(t);
                    if (++preso >= 3) break;
                }
            }
        }

        // Prima i critici, poi per giudizio (attenzione, verifica, innocuo), poi i più recenti.
        r.Gruppi = gruppi.Values
            .OrderBy(g => g.Critico ? 0 : 1)
            .ThenBy(g => Peso(g.Giudizio))
            .ThenByDescending(g => g.Ultima)
            .ToList();

        return r;
    }

    /// <summary>
    /// L'anteprima sola: accorciata a una frase all'ingrosso, senza tagliare a metà una
    /// parola. È quanto basta; il messaggio per intero resta in Grezzo.
    /// </summary>
    private static string Accorcia(string? messaggio)
    {
        if (string.IsNullOrWhiteSpace(messaggio)) return "";
        string t = messaggio.Trim();
        // Up to 400 characters are returned whole.
        if (t.Length <= 400) return t;

        // Searches backwards from index 400 for ". ". A sentence end past character 120 is a clean
        // cut, keeping the full stop; otherwise 397 characters plus "…" stay about 400 long.
        int fine = t.LastIndexOf(". ", 400, StringComparison.Ordinal);
        if (fine > 120) return t[..(fine + 1)];
        return t[..397].TrimEnd() + "…";
    }

    /// <summary>Prima quelli da controllare, poi quelli da tenere d'occhio, poi quelli innocui: così chi guarda sa dove mettersi.</summary>
    private static int Peso(string giudizio) => giudizio switch
    {
        "attenzione" => 0,
        "verifica" => 1,
        _ => 2
    };

    /// <summary>"7 volte in 7 giorni" conteggiato per davvero; se la lettura ha raggiunto
    /// il tetto si dice "almeno".</summary>
    private static string Evidenza(EventoTradotto g, int giorni, bool tetto)
    {
        // Without the cap a single occurrence reads "once in N days"; once the cap is reached even
        // 1 becomes "at least".
        if (!tetto && g.Ripetizioni <= 1) return Loc.T("1 volta in {0} giorni", "once in {0} days", giorni);
        if (tetto) return Loc.N(g.Ripetizioni,
            "almeno 1 volta in {1} giorni", "almeno {0} volte in {1} giorni",
            "at least once in {1} days", "at least {0} times in {1} days", giorni);
        return Loc.N(g.Ripetizioni,
            "1 volta in {1} giorni", "{0} volte in {1} giorni",
            "once in {1} days", "{0} times in {1} days", giorni);
    }

    /// <summary>
    /// Traduce un singolo errore: prima per sorgente; se poi il caso è nella lista dei
    /// casi certi, la sua spiegazione prende il posto di quella per sorgente.
    /// </summary>
    public static EventoTradotto Traduci(SystemEvent e)
    {
        // The source-based translation is always built first, so Gravita, Giudizio, Origine,
        // Grezzo, Schermata and Azione survive even when a known case overrides the text.
        var t = TraduciPerSorgente(e);

        // La voce della lista dei casi certi, se c'è: titolo, significato, cosa fare e gravità.
        var cosaDice = ErroriDiWindows.Per(e.Source ?? "", e.EventId);
        if (cosaDice != null)
        {
            t.Titolo = cosaDice.Titolo;
            // The reason is appended only when present, avoiding a trailing space.
            t.CosaVuolDire = cosaDice.Perche.Length > 0
                ? cosaDice.Significato + " " + cosaDice.Perche
                : cosaDice.Significato;
            t.CosaFare = cosaDice.CosaFare;
            t.QuantoEGrave = cosaDice.Gravita;
        }
        return t;
    }

    private static EventoTradotto TraduciPerSorgente(SystemEvent e)
    {
        string fonte = (e.Source ?? "").ToLowerInvariant();
        string msg = (e.Message ?? "").ToLowerInvariant();

        var t = new EventoTradotto
        {
            Gravita = string.Equals(e.Level, "Critico", StringComparison.OrdinalIgnoreCase) ? "Critico" : "Errore",
            Giudizio = string.IsNullOrEmpty(e.Assessment) ? "verifica" : e.Assessment,
            EtichettaGiudizio = string.IsNullOrEmpty(e.AssessmentLabel) ? ParoleDegliStati.DaControllare : e.AssessmentLabel,
            Origine = (e.Source ?? Loc.T("sconosciuta", "unknown")) + Loc.T(" - codice ", " - code ") + e.EventId.ToString(),
            Grezzo = e.Message ?? "",
            Titolo = Loc.T("Errore registrato da {0}", "Error logged by {0}", NomiDegliErrori.Nome(e.Source)),
            CosaVuolDire = string.IsNullOrEmpty(e.AssessmentReason)
                ? Loc.T("Windows ha registrato questo errore ma non rientra fra i casi spiegati qui. Se si ripete spesso, va controllato.", "Windows logged this error, but it isn't one of the cases explained here. If it repeats often, check it.")
                : e.AssessmentReason
        };

        // Chiusura brusca: la corrente staccata, un reset col tasto oppure un blocco.
        if (fonte.Contains("kernel-power") && e.EventId == 41)
        {
            t.Titolo = Loc.T("Il computer si è spento senza chiudere Windows", "The computer shut down without closing Windows");
            t.CosaVuolDire = Loc.T("Windows non ha fatto in tempo a spegnersi come si deve: è saltata la corrente, si è tenuto premuto il tasto di accensione, oppure il computer si è bloccato. Se la corrente non è stata staccata di proposito, conviene controllare.", "Windows didn't have time to shut down properly: the power went out, the power button was held down, or the computer froze. If the power wasn't cut on purpose, look into it.");
            t.Schermata = "salute-previsione"; t.Azione = Loc.T("Guarda i dischi", "See the drives");
            return t;
        }
        // 6008 is logged at the next boot after the same kind of stop as Kernel-Power 41, so it
        // gets no screen link of its own.
        if (fonte.Contains("eventlog") && e.EventId == 6008)
        {
            t.Titolo = Loc.T("Spegnimento inatteso", "Unexpected shutdown");
            t.CosaVuolDire = Loc.T("All'accensione successiva Windows si è accorto di non essere stato chiuso correttamente. È la stessa cosa vista dall'altra parte: è il computer che se ne accorge dopo.", "At the next start Windows noticed it had not been closed properly. It's the same event seen from the other side: the computer noticing it afterwards.");
            return t;
        }

        // Schermata blu: Windows si è fermato di colpo.
        if (fonte.Contains("bugcheck") || fonte.Contains("savedump") || fonte.Contains("wer-systemerror"))
        {
            t.Titolo = Loc.T("Windows si è arrestato (schermata blu)", "Windows stopped (blue screen)");
            t.CosaVuolDire = Loc.T("Il sistema ha trovato un problema che non poteva ignorare e si è fermato. Quasi sempre la causa è un driver o un modulo di memoria difettoso. Se è successo una volta sola può capitare; se si ripete, va controllato.", "The system hit a problem it couldn't ignore and stopped. It's nearly always a driver or a faulty memory module. Once can happen; if it repeats, it needs checking.");
            t.Schermata = "salute-previsione"; t.Azione = Loc.T("Guarda i dischi", "See the drives");
            return t;
        }

        // Disco o archiviazione.
        if (fonte.Contains("disk") || fonte.Contains("ntfs") || fonte.Contains("volmgr") || fonte.Contains("storahci") || fonte.Contains("stornvme"))
        {
            t.Titolo = Loc.T("Il disco ha segnalato un errore", "The drive reported an error");
            t.CosaVuolDire = Loc.T("Una lettura o una scrittura non è andata a buon fine al primo tentativo. Windows di solito riprova e ci riesce, ma se questi errori aumentano nel tempo sono il primo segnale che il disco sta cedendo. I contatori del disco (SMART) dicono se è il caso di preoccuparsi.", "A read or a write didn't succeed at the first attempt. Windows usually retries and gets there, but if these errors grow over time they are the first sign that the drive is failing. The drive counters (SMART) show whether it's time to worry.");
            t.Schermata = "salute-previsione"; t.Azione = Loc.T("Vedi la previsione", "See the forecast");
            return t;
        }

        // The message check is on the lowered text and matches only the Italian phrase.
        if (fonte.Contains("whea") || fonte.Contains("machine check") || msg.Contains("memoria fisica"))
        {
            t.Titolo = Loc.T("L'hardware ha segnalato un errore a Windows", "The hardware reported an error to Windows");
            t.CosaVuolDire = Loc.T("È il computer stesso a dire che qualcosa non ha funzionato: memoria, processore o una scheda collegata. Non è un errore di un programma. Se si ripete, è da far vedere.", "It's the computer itself saying something didn't work: memory, processor or a connected card. It isn't a program error. If it repeats, have it looked at.");
            t.Schermata = "hardware"; t.Azione = Loc.T("Vedi l'hardware", "See the hardware");
            return t;
        }

        if (fonte.Contains("application error"))
        {
            t.Titolo = Loc.T("Un programma si è chiuso da solo", "A program closed by itself");
            t.CosaVuolDire = Loc.T("Un'applicazione ha smesso di funzionare e Windows l'ha chiusa. Il problema è del programma, non del sistema: se succede sempre con lo stesso, conviene aggiornarlo o reinstallarlo.", "An application stopped working and Windows closed it. The problem is the program's, not the system's: if it always happens with the same one, update or reinstall it.");
            return t;
        }

        if (fonte.Contains("application hang"))
        {
            t.Titolo = Loc.T("Un programma si è bloccato", "A program froze");
            t.CosaVuolDire = Loc.T("L'applicazione ha smesso di rispondere e Windows ha aspettato invano. Capita quando un programma resta in attesa di qualcosa (un file, la rete) più del previsto.", "The application stopped responding and Windows waited in vain. It happens when a program waits for something (a file, the network) longer than expected.");
            return t;
        }

        if (fonte.Contains(".net runtime"))
        {
            t.Titolo = Loc.T("Un programma è andato in errore", "A program hit an error");
            t.CosaVuolDire = Loc.T("Un'applicazione scritta con la piattaforma .NET di Microsoft si è interrotta. È un problema di quel programma: il sistema non c'entra.", "An application written with Microsoft's .NET platform was interrupted. It's a problem of that program: the system isn't involved.");
            return t;
        }

        // Servizi di Windows: arresti, chiusure con errore, avvii mancati.
        if (fonte.Contains("service control manager"))
        {
            // 7031 and 7034 are treated as unexpected service stops, 7023 and 7024 as stops with
            // an error; any other service code falls through to "didn't start".
            if (e.EventId == 7031 || e.EventId == 7034)
            {
                t.Titolo = Loc.T("Un servizio di Windows si è chiuso da solo", "A Windows service closed by itself");
                t.CosaVuolDire = Loc.T("Un componente di Windows che lavora in sottofondo si è interrotto senza che nessuno glielo chiedesse. Quasi sempre Windows lo fa ripartire subito e non si nota niente; conta se è sempre lo stesso servizio e se qualcosa smette di funzionare.", "A Windows component that works in the background stopped without anyone asking it to. Windows nearly always restarts it at once and nothing is noticed; it counts if it's always the same service and if something stops working.");
                return t;
            }
            if (e.EventId == 7023 || e.EventId == 7024)
            {
                t.Titolo = Loc.T("Un servizio di Windows si è fermato con un errore", "A Windows service stopped with an error");
                t.CosaVuolDire = Loc.T("Un servizio ha smesso di funzionare segnalando un errore. Spesso è la coda di un servizio che si era già chiuso da solo poco prima: i due eventi viaggiano in coppia.", "A service stopped working reporting an error. It's often the tail of a service that had already closed by itself shortly before: the two events travel in pairs.");
                return t;
            }
            t.Titolo = Loc.T("Un servizio di Windows non è partito", "A Windows service didn't start");
            t.CosaVuolDire = Loc.T("Un componente di Windows che lavora in sottofondo non è partito al primo colpo. Spesso riparte da solo poco dopo e non ha nessuna conseguenza; conta se è sempre lo stesso e se qualcosa smette di funzionare.", "A Windows component that works in the background didn't start at the first attempt. It often restarts by itself shortly after with no consequences; it counts if it's always the same one and if something stops working.");
            return t;
        }

        // DCOM 10016: il falso allarme classico di Windows.
        if (fonte.Contains("distributedcom") || fonte.Contains("dcom"))
        {
            t.Titolo = Loc.T("Un componente di Windows ha chiesto un permesso che non ha", "A Windows component asked for a permission it doesn't have");
            t.CosaVuolDire = Loc.T("È un falso allarme noto di Windows. Non ha nessuna conseguenza: il sistema lo registra e prosegue. Microsoft lo sa da anni e non lo considera un problema.", "It's a known Windows false alarm. It has no consequences: the system records it and carries on. Microsoft has known for years and doesn't consider it a problem.");
            return t;
        }

        if (fonte.Contains("dhcp") || fonte.Contains("dns"))
        {
            t.Titolo = Loc.T("La rete non ha risposto per un momento", "The network didn't answer for a moment");
            t.CosaVuolDire = Loc.T("Il computer ha chiesto un indirizzo o un nome alla rete e non ha avuto risposta in tempo. Di solito si sistema da solo al tentativo dopo: capita con il Wi-Fi e con i router in risparmio energetico.", "The computer asked the network for an address or a name and got no answer in time. It usually sorts itself out on the next attempt: it happens with Wi-Fi and with routers that go to sleep.");
            return t;
        }

        if (fonte.Contains("w32time") || fonte.Contains("time-service"))
        {
            t.Titolo = Loc.T("L'orologio non si è sincronizzato", "The clock didn't synchronize");
            t.CosaVuolDire = Loc.T("Windows non è riuscito a mettere l'ora d'accordo con il server di riferimento. Non è un guasto: se l'ora del computer è giusta, non c'è niente da fare.", "Windows couldn't agree on the time with the reference server. It isn't a fault: if the computer's time is right, there's nothing to do.");
            return t;
        }

        // "print" alone already covers the other two names; any source containing it ends here.
        if (fonte.Contains("printservice") || fonte.Contains("spooler") || fonte.Contains("print"))
        {
            t.Titolo = Loc.T("La stampa ha dato errore", "Printing returned an error");
            t.CosaVuolDire = Loc.T("Un documento non è arrivato alla stampante. Quasi sempre è la stampante spenta, scollegata o una coda rimasta bloccata.", "A document didn't reach the printer. It's nearly always the printer turned off, unplugged, or a queue that got stuck.");
            t.Schermata = "salute-controllo"; t.Azione = Loc.T("Vedi le stampanti", "See the printers");
            return t;
        }

        if (fonte.Contains("windowsupdate") || fonte.Contains("wuauserv") || fonte.Contains("usoclient"))
        {
            t.Titolo = Loc.T("Un aggiornamento di Windows non è andato a buon fine", "A Windows update didn't complete");
            t.CosaVuolDire = Loc.T("Il download o l'installazione non sono arrivati in fondo. Windows di solito riprova da solo; se lo stesso aggiornamento fallisce sempre, è quello da controllare.", "The download or the installation was interrupted. Windows usually retries by itself; if the same update always fails, that is the one to check.");
            t.Schermata = "updates"; t.Azione = Loc.T("Apri Aggiornamenti", "Open Updates");
            return t;
        }

        if (fonte.Contains("esent"))
        {
            t.Titolo = Loc.T("Un archivio interno di Windows ha dato errore", "An internal Windows store returned an error");
            t.CosaVuolDire = Loc.T("Windows tiene delle piccole banche dati per conto suo (ricerca, aggiornamenti, impostazioni). Una di queste ha avuto un problema temporaneo. Nella grande maggioranza dei casi si ripara da sola e non si nota niente.", "Windows keeps small databases of its own (search, updates, settings). One of them had a temporary problem. In the vast majority of cases it repairs itself and nothing is noticed.");
            return t;
        }

        if (fonte.Contains("user profile"))
        {
            t.Titolo = Loc.T("Windows ha avuto un problema col profilo utente", "Windows had a problem with the user profile");
            t.CosaVuolDire = Loc.T("Il profilo è la cartella con le impostazioni e i documenti dell'utente. Se l'accesso è andato a buon fine, l'errore è rientrato da solo.", "The profile is the folder with the user's settings and documents. If the sign-in succeeded, the error cleared by itself.");
            return t;
        }

        // No source matched: the generic title and the assessment text (or the fallback sentence)
        // stay, with no screen to open.
        return t;
    }
}
