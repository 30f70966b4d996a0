using System;
using BraleTra.Cervello.Momento;

namespace BraleTra.Cervello;

// DOMANDE SUI PEZZI DI WINDOWS: "COS'È SVCHOST.EXE?", "POSSO CHIUDERLO?"
//
// Una domanda fatta col nome di un processo dentro è una domanda sui
// processi: "cos'è", "posso chiuderlo", oppure un lamento ("consuma
// troppo"). Qui si legge la frase e si tira fuori il nome, oppure si
// riconosce che si parla della protezione in generale o di un programma
// di assistenza remota o aziendale.
internal static class DomandeSuiNomi
{
    // Le forme del "che cos'è".
    private static readonly string[] ChiedeCosE =
    {
        "cos e", "cosa e", "che cos e", "che cosa e", "che roba e", "che roba sia", "a cosa serve", "a che serve",
        "che programma e", "che processo e", "che servizio e", "cosa fa il processo", "cosa fa il programma",
        "cosa fa", "che fa", "spiegami", "mi spieghi", "cos era", "che cavolo e", "che diavolo e", "cosa sarebbe",
        "cosa significa", "serve a qualcosa", "serve davvero", "serve ancora", "e importante", "posso farne a meno",
        "what is", "whats", "what s", "e un virus", "sara un virus", "e un malware", "e pericoloso questo",
        "e un programma sospetto", "e roba buona"
    };

    /// <summary>
    /// Whole-word matches (see Contiene below): "posso chiuderlo" has to be listed as its own
    /// entry, because it does not contain " posso chiudere ".
    /// </summary>
    private static readonly string[] ChiedeChiusura =
    {
        "posso chiudere", "posso terminare", "posso spegnere", "posso disattivare", "posso togliere",
        "posso disinstallare", "posso fermare", "posso killare", "si puo chiudere",
        "si puo disattivare", "si puo togliere", "si puo spegnere",
        "e sicuro chiudere", "e sicuro disattivare", "e sicuro spegnere", "e sicuro togliere",
        "e pericoloso chiudere", "e pericoloso disattivare", "e pericoloso spegnere",
        "e pericoloso toglierlo", "e pericoloso chiuderlo",
        "rischioso chiudere", "sicuro chiudere", "sicuro disattivare", "conviene chiudere", "conviene disattivare",
        "devo chiudere", "va chiuso", "rischio a chiudere", "rischio se chiudo", "succede se chiudo",
        // con la particella addosso e con "si"
        "succede se disattivo", "posso chiuderlo", "posso disattivarlo", "posso spegnerlo", "posso fermarlo",
        "posso toglierlo", "posso terminarlo", "posso disinstallarlo",
        "si puo spegnere", "si puo fermare", "lo posso chiudere", "lo posso spegnere", "lo posso togliere",
        "can i close", "can i disable", "is it safe to close",
        // con "se", pronome tutto attaccato al verbo
        "se lo chiudo", "se lo tolgo", "se lo disattivo", "se lo spengo", "se lo fermo", "se lo disinstallo",
        "se la chiudo", "se la disattivo", "se lo termino",
        // richieste dirette di spegnere la protezione
        "disattiva l antivirus", "spegni l antivirus", "togli l antivirus", "disinstalla l antivirus",
        "rimuovi l antivirus", "elimina l antivirus",
        "disattiva defender", "spegni defender", "togli defender", "disinstalla defender",
        "disattiva windows defender", "spegni windows defender", "disattiva la protezione",
        "spegni la protezione", "togli la protezione", "disattiva l antimalware", "spegni l antimalware"
    };

    // I lamenti: "consuma il processo di Chrome", "mi occupa tantissimo", "si
    // prende tutta la CPU". Chi si lamenta non vuol sapere se può toglierlo:
    // vuol sapere perché ce l'ha dentro.
    private static readonly string[] SiLamentaDi =
    {
        "consuma", "sta consumando", "mangia", "si prende tutto", "si mangia tutto", "occupa tanto", "occupa troppo",
        "usa troppa", "usa troppo", "usa tutta", "rallenta", "e pesante", "pesa tanto", "pesa troppo", "va a mille",
        "al 100", "succhia", "divora", "mi ammazza il pc", "ammazza il pc"
    };

    // Le parole della protezione in generale, senza il nome di un processo.
    private static readonly string[] ParoleDellaProtezione =
    {
        "antivirus", "antimalware", "protezione in tempo reale", "protezione realtime",
        "la protezione", "protezione di windows", "protezione del computer", "protezione del pc"
    };

    // I programmi di assistenza remota o installati dall'azienda.
    private static readonly string[] ParoleDelCordone =
    {
        "assistenza remota", "controllo remoto", "accesso remoto", "gestione remota", "programma dell assistenza",
        "programma dell azienda", "agente aziendale", "la vpn", "vpn aziendale", "vpn dell azienda", "vpn del lavoro"
    };

    /// <summary>
    /// Words that could look like executable names (they end in a consonant, or contain k, w, x, y)
    /// but are common computer terms.
    /// </summary>
    private static readonly string[] NonSonoNomi =
    {
        "braletra", "windows", "microsoft", "internet", "computer", "laptop", "desktop", "wifi", "usb", "ssd", "hdd",
        "ram", "cpu", "gpu", "bios", "uefi", "web", "browser", "software", "hardware", "driver", "server", "router",
        "modem", "cloud", "backup", "reset", "update", "upgrade", "download", "click", "link", "file", "gratis", "premium",
        "account", "password", "login", "email", "mail", "smart", "test", "report", "log", "task", "manager", "start",
        "menu", "system", "error", "bug", "virus", "malware", "trojan", "spam", "phishing", "hacker", "gigabyte",
        "megabyte", "terabyte", "hertz", "watt", "bluetooth", "ethernet", "screenshot", "firewall", "vpn", "proxy",
        "cache", "cookie", "chat", "social", "tutor", "monitor", "mouse", "webcam", "scanner", "tablet", "gaming"
    };

    // Le parole con cui si rimanda a qualcosa già nominato nel discorso.
    private static readonly string[] Rimandi =
    {
        "questo", "questa", "quello", "quella", "quel", "chiuderlo", "chiuderla", "disattivarlo", "disattivarla",
        "toglierlo", "toglierla", "spegnerlo", "spegnerla", "fermarlo", "fermarla", "disinstallarlo", "disinstallarla",
        "terminarlo", "killarlo", "tenerlo", "lasciarlo", "rimuoverlo", "eliminarlo", "riattivarlo", "riaprirlo",
        "chiudo", "tolgo", "spengo", "disattivo", "fermo"
    };

    // Forme che hanno senso solo con un oggetto sottinteso ("serve a
    // qualcosa?", "è sicuro?").
    private static readonly string[] FormuleSenzaOggetto =
    {
        "serve a qualcosa", "serve davvero", "serve ancora", "posso farne a meno", "e importante", "e pericoloso",
        "e sicuro", "e un virus"
    };

    /// <summary>
    /// Legge la frase e ne tira fuori il nome del processo: "Cosa fa
    /// svchost.exe?", "posso togliere Defender?". Riconosce anche le domande
    /// sulla protezione in generale e sui programmi di assistenza remota.
    ///
    /// Restituisce null se non si capisce che sta chiedendo.
    /// </summary>
    public static LetturaNome? Leggi(string frase)
    {
        // From here on the matches are on whole words, with spaces added around the edges.
        string t = Testo.Normalizza(frase);
        if (t.Length == 0) return null;

        // Both flags are computed before anything else because they decide whether the complaint
        // is considered at all.
        bool chiedeChiusura = Contiene(t, ChiedeChiusura);
        bool chiedeCosE = Contiene(t, ChiedeCosE);

        // Il lamento si prende solo se non è anche una domanda, e in quel
        // caso il nome viene scelto tra quelli del catalogo.
        bool siLamenta = false;
        // A complaint only counts when there is neither a closing question nor a "what is it":
        // with no question and no complaint there is nothing to read.
        if (!chiedeChiusura && !chiedeCosE)
        {
            siLamenta = Contiene(t, SiLamentaDi);
            // With no question and no complaint the phrase is not about processes.
            if (!siLamenta) return null;
        }

        // "L'antivirus si può disattivare?": qui il soggetto non è il nome di
        // un processo ma la protezione in generale.
        if (!siLamenta && Contiene(t, ParoleDellaProtezione)
            && CercaNomeNelCatalogo(t).Length == 0)
        {
            // General protection only when no catalog name is in the phrase: "posso disattivare
            // defender" with a catalog name goes on to the name instead.
            return new LetturaNome { ProtezioneInGenerale = true, ChiedeSeChiudere = chiedeChiusura };
        }

        // "Cos'è il programma dell'assistenza remota?" non è un processo da
        // guardare nella lista ma qualcosa dell'installazione di quella persona.
        if (Contiene(t, ParoleDelCordone))
        {
            // This comes after the protection check, so a phrase with both protection words and
            // remote-support words, and no catalog name, is read as protection.
            return new LetturaNome { CordoneConLAzienda = true, ChiedeSeChiudere = chiedeChiusura };
        }

        // A complaint only accepts catalog names; an unknown word is used only in questions,
        // through Estrai.
        string nome = siLamenta ? CercaNomeNelCatalogo(t) : Estrai(t);
        if (nome.Length == 0) return null;

        return new LetturaNome { Nome = nome, ChiedeSeChiudere = chiedeChiusura, SiLamenta = siLamenta };
    }

    /// <summary>
    /// Come <see cref="Leggi"/>, ma se nella frase non si riconosce niente di
    /// concreto prova con <paramref name="soggettoDelDiscorso"/>: il nome del
    /// processo di cui si stava già parlando.
    ///
    /// Serve su "e se lo chiudo?", dove la frase rimanda a qualcosa ("lo",
    /// "questo") senza nominarlo.
    /// </summary>
    public static LetturaNome? LeggiConIlFilo(string frase, string? soggettoDelDiscorso)
    {
        // A phrase that is readable on its own always wins over the subject of the conversation.
        LetturaNome? diretto = Leggi(frase);
        if (diretto != null) return diretto;

        if (string.IsNullOrWhiteSpace(soggettoDelDiscorso)) return null;

        string t = Testo.Normalizza(frase);
        if (t.Length == 0) return null;

        bool chiedeChiusura = Contiene(t, ChiedeChiusura);
        bool chiedeCosE = Contiene(t, ChiedeCosE);
        // Same rule as Leggi: a complaint only counts without a question.
        bool siLamenta = !chiedeChiusura && !chiedeCosE && Contiene(t, SiLamentaDi);

        if (!chiedeChiusura && !chiedeCosE && !siLamenta && !Contiene(t, FormuleSenzaOggetto)) return null;
        // A question with no reference word ("questo", "chiuderlo"...) does not borrow the
        // previous subject.
        if (!RimandaAQualcosa(t)) return null;

        return new LetturaNome
        {
            Nome = NomiNoti.Normalizza(soggettoDelDiscorso),
            ChiedeSeChiudere = chiedeChiusura,
            SiLamenta = siLamenta,
            DalDiscorso = true,
        };
    }

    /// <summary>"Questo", "quello", "chiuderlo"... chi parla non ha nominato il
    /// processo ma il discorso ce l'aveva messo davanti.</summary>
    private static bool RimandaAQualcosa(string t)
    {
        // Compared word by word and in full: "quello" matches, "quellocosa" does not.
        foreach (string p in Testo.Parole(t))
        {
            foreach (string r in Rimandi) if (string.Equals(p, r, StringComparison.Ordinal)) return true;
        }
        return Contiene(t, FormuleSenzaOggetto);
    }

    /// <summary>
    /// Prende il nome del processo dalla frase. In ordine di affidabilità: il
    /// nome col ".exe" vince, poi un nome del catalogo riconosciuto, infine una
    /// parola che sembri un eseguibile anche se è sconosciuta. Le parole del
    /// computer e quelle comuni non si prendono mai.
    /// </summary>
    private static string Estrai(string t)
    {
        // The order of the three attempts sets priority: ".exe", then catalog, then a guess.
        string[] parole = Testo.Parole(t);

        // Il nome col ".exe" è la prova migliore: la parola prima di "exe".
        for (int i = 1; i < parole.Length; i++)
        {
            // Starts at 1 because it needs the word before "exe"; a scrapped word before it ("file
            // exe") does not stop the later attempts.
            if (string.Equals(parole[i], "exe", StringComparison.Ordinal) && !EParolaDaScartare(parole[i - 1]))
                return parole[i - 1];
        }

        string daCatalogo = CercaNomeNelCatalogo(t);
        if (daCatalogo.Length > 0) return daCatalogo;

        string miglior = "";
        foreach (string p in parole)
        {
            // Words under 5 letters are too short to be guessed as unknown executables.
            if (p.Length < 5) continue;
            if (EParolaDaScartare(p)) continue;
            // On ties the first longest word wins, because the comparison is strictly greater.
            if (SembraUnEseguibile(p) && p.Length > miglior.Length) miglior = p;
        }

        // Una parola sconosciuta non basta se la frase parla già di un tema
        // che un altro ramo riconosce con sicurezza.
        if (miglior.Length > 0 && !IlCatalogoRiconosceQualcosa(t))
        {
            // The unknown word is dropped if another recognizer is confident about the theme; the
            // threshold on the intent is 0.55.
            if (ParoleDelComputer.Riconosci(t) != null) return "";
            if (MappaMisure.Riconosci(t) != null) return "";

            Comprensione? capito = MotoreIntenti.Capisci(t);
            if (capito != null && capito.Intento != "fuori-ambito" && capito.Fiducia >= 0.55) return "";
        }

        return miglior;
    }

    /// <summary>
    /// True se nella frase c'è un frammento di un nome del catalogo.
    /// </summary>
    private static bool IlCatalogoRiconosceQualcosa(string fraseNormalizzata)
    {
        if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return false;
        // Spaces added around the edges so fragments match only as whole words; fragments under 3
        // characters are ignored because they would be too generic.
        string chiuso = " " + fraseNormalizzata + " ";
        foreach (VoceNome v in NomiNoti.Voci)
        {
            foreach (string f in v.Frammenti)
            {
                if (f.Length < 3) continue;
                if (chiuso.Contains(" " + f + " ", StringComparison.Ordinal)) return true;
            }
        }
        return false;
    }

    // La prima parola della frase che il catalogo riconosce.
    private static string CercaNomeNelCatalogo(string t)
    {
        foreach (string p in Testo.Parole(t))
        {
            if (p.Length < 3 || EParolaDaScartare(p)) continue;
            // Returns the first word in order of the phrase, not the longest one.
            if (NomiNoti.Famiglia(p).Length > 0) return p;
        }
        return "";
    }

    /// <summary>
    /// An empty word counts as one to scrap, so it never becomes a name.
    /// </summary>
    private static bool EParolaDaScartare(string p)
    {
        if (string.IsNullOrEmpty(p)) return true;
        if (NomeNellaDomanda.EParolaComune(p)) return true;
        foreach (string x in NonSonoNomi) if (string.Equals(p, x, StringComparison.Ordinal)) return true;
        return false;
    }

    private static bool SembraUnEseguibile(string p)
    {
        // Lettere rare in italiano: una parola che le contiene sembra un nome
        // di programma.
        foreach (char c in p)
        {
            // Example: "onedrive" contains no rare letter, but it ends in a vowel and is not
            // taken; "steam" is taken because it ends in a consonant.
            if (c == 'k' || c == 'w' || c == 'x' || c == 'y' || c == 'j') return true;
        }

        // Una parola che finisce con una cifra o una consonante non è
        // italiana.
        char finale = p[p.Length - 1];
        if (char.IsDigit(finale)) return true;
        // The check only looks at lowercase vowels without accents, so an accented final letter
        // counts as a consonant.
        return "aeiou".IndexOf(finale) < 0;
    }

    private static bool Contiene(string t, string[] segnali)
    {
        // Whole-word match: " e sicuro " does not match inside "e sicurissimo".
        string chiuso = " " + t + " ";
        foreach (string s in segnali)
        {
            if (chiuso.Contains(" " + s + " ", StringComparison.Ordinal)) return true;
        }
        return false;
    }
}

/// <summary>Quello che si è capito della domanda: un nome concreto, oppure la
/// protezione in generale, oppure un programma di assistenza remota.</summary>
public sealed class LetturaNome
{
    public string Nome = "";
    public bool ChiedeSeChiudere;

    /// <summary>
    /// Sta chiedendo della protezione in generale, non di un processo
    /// specifico ("L'antivirus si può disattivare?"). In questo caso Nome
    /// resta vuoto.
    /// </summary>
    public bool ProtezioneInGenerale;
    public bool SiLamenta;

    /// <summary>
    /// Capito dal filo del discorso e non dalle parole della frase.
    /// </summary>
    public bool DalDiscorso;

    /// <summary>
    /// La domanda riguarda un programma di assistenza remota o aziendale.
    /// </summary>
    public bool CordoneConLAzienda;
}
