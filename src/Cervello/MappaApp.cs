/*
 * Describes the app's screens and finds which one a normalized sentence talks about. Each
 * VoceSchermata holds a key, an Italian label, a place in the window, stem words and an icon.
 * MappaApp keeps the fixed Schermate list, plus an English table En keyed by the same screen keys.
 * Riconosci walks every screen and tests its stems and both labels with
 * ContieneParolaCheIniziaCon, keeping the longest match. NomeLoc and DoveLoc pass the Italian text
 * and the English from En to Loc.T, and fall back to the Italian when the key has no English
 * entry.
 */
using System;
using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Cervello;

/// <summary>
/// Una schermata dell'app: che cosa apre, e le parole con cui te la riconosco.
/// Le parole sono una RADICE: "process" prende "processi", "process attiv",
/// "processi in esecuzione".
/// Stanno qui e non in Frasi.cs perche sono i dati DI UNA SCHERMATA, non
/// parole del cervello: quando si aggiungera una pagina si tocca un solo file.
///
/// Schermata, non Modalita: "modalita" e l'insieme di cose che so RISPONDERE,
/// guardare, consigliare, annotare; "schermata" e la pagina che apro. Sono cose
/// diverse, ognuna con la SUA etichetta.
/// </summary>
public sealed class VoceSchermata
{
    /// <summary>True se la schermata e solo per chi usa la modalita esperto.</summary>
    public bool SoloEsperto;
    /// <summary>
    /// Identifies the screen for Trova and is also the key into the English table, compared
    /// ordinally, so a difference in case or spelling makes the screen unfindable and leaves it
    /// untranslated.
    /// </summary>
    public string Chiave = "";
    /// <summary>L'etichetta che dico a voce e quella della scheda.
    /// Uguale alla targhetta del menu.</summary>
    public string Nome = "";
    /// <summary>Dove sta nella finestra: un clic in meno da indovinare.
    /// Poche parole, separate da virgola, fatte per essere lette. La tengo qui e non nella
    /// pagina, come il Nome: ho gia il posto dove si riconoscono le schermate.</summary>
    public string Dove = "";
    /// <summary>
    /// Riconosci compares these exactly as written, without running them through Testo.Normalizza
    /// as it does for the labels, so they have to be in the same lowercase, accent-free form as the
    /// normalized sentence or they never match.
    /// </summary>
    public string[] Parole = Array.Empty<string>();
    /// <summary>Icona del simbolo dell'app, per la scheda nel menu della chat. PascalCase.</summary>
    public string Icona = "Document24";

    /// <summary>
    /// A null word list becomes an empty array, so the loops in Riconosci can run over Parole
    /// without checking for null.
    /// </summary>
    public VoceSchermata(string chiave, string nome, string dove, string[] parole, string icona = "Document24", bool soloEsperto = false)
    {
        Chiave = chiave; Nome = nome; Dove = dove; Parole = parole ?? Array.Empty<string>(); Icona = icona;
        SoloEsperto = soloEsperto;
    }

    /// <summary>Il nome nella lingua dell'interfaccia.</summary>
    public string NomeLoc => Loc.T(Nome, MappaApp.NomeEnDi(Chiave, Nome));

    /// <summary>Il posto nella finestra, nella lingua dell'interfaccia.</summary>
    public string DoveLoc => Loc.T(Dove, MappaApp.DoveEnDi(Chiave, Dove));
}

/// <summary>
/// Static lookup over the screen list: by key with Trova, by sentence with Riconosci, and
/// Italian-to-English fallback for labels and places.
/// </summary>
internal static class MappaApp
{
    /// <summary>
    /// Linear scan in list order; if two screens shared a key, the earlier one would always be
    /// returned.
    /// </summary>
    public static VoceSchermata Trova(string chiave)
    {
        // A null or empty key returns null straight away, so an empty key never matches anything.
        if (string.IsNullOrEmpty(chiave)) return null;
        foreach (var v in Schermate)
            if (string.Equals(v.Chiave, chiave, StringComparison.Ordinal)) return v;
        return null;
    }

    /// <summary>
    /// La schermata di cui parla la frase: vince la parola piu lunga, tra le
    /// parole della schermata e il suo nome, in italiano e in inglese.
    /// </summary>
    public static VoceSchermata Riconosci(string fraseNormalizzata)
    {
        // There is nothing to recognize in an empty sentence, so it returns null rather than
        // picking a screen.
        if (string.IsNullOrEmpty(fraseNormalizzata)) return null;

        // The comparison is strictly greater-than, so on equal length the screen earlier in
        // Schermate keeps the win. For example, "scheda video" (12 characters) is a stem of both
        // hardware and riparazioni, so hardware wins. Likewise "temperatur" goes to prest over
        // riparazioni.
        VoceSchermata migliore = null; int lunghezza = 0;
        // Every screen is checked, including the expert-only ones; SoloEsperto plays no part in
        // recognition.
        foreach (var v in Schermate)
        {
            // A stem counts only if it is longer than the best match so far, which also stops an
            // empty stem from ever winning.
            foreach (var r in v.Parole)
                if (r.Length > lunghezza && ContieneParolaCheIniziaCon(fraseNormalizzata, r))
                { migliore = v; lunghezza = r.Length; }

            // Both the Italian label and its English counterpart can match. When the key has no
            // English entry, NomeEnDi returns the Italian label, so the same name is simply tested
            // twice.
            foreach (var nome in new[] { v.Nome, NomeEnDi(v.Chiave, v.Nome) })
            {
                // Unlike the stems, labels contain capitals and accents, such as "Velocità" or
                // "Cosa è cambiato", so they are normalized here to be comparable with the
                // sentence. A null label becomes empty and can never win.
                var n = Testo.Normalizza(nome ?? "");
                // A multi-word label such as "Stato del computer" goes through the word-by-word
                // path of ContieneParolaCheIniziaCon, and its full length, 18, is what competes
                // against the stems.
                if (n.Length > lunghezza && ContieneParolaCheIniziaCon(fraseNormalizzata, n))
                { migliore = v; lunghezza = n.Length; }
            }
        }
        // Null when neither a stem nor a label matched.
        return migliore;
    }

    /// <summary>
    /// True se nella frase c'e una parola che comincia con la radice. Una radice
    /// di piu parole vuole ogni sua parola, ciascuna all'inizio di una parola.
    /// </summary>
    internal static bool ContieneParolaCheIniziaCon(string frase, string radice)
    {
        // A root with spaces is split, and each part must start some word in the sentence on its
        // own. Order and adjacency are not checked, so "stato del computer" also matches "il
        // computer e in buono stato del tutto".
        if (radice.IndexOf(' ') >= 0)
        {
            // The parts contain no spaces, so the recursion is only one level deep. Empty parts,
            // which come from doubled spaces, are skipped.
            foreach (var parte in radice.Split(' ', StringSplitOptions.None))
                if (parte.Length != 0 && !ContieneParolaCheIniziaCon(frase, parte)) return false;
            // Every non-empty part was found, so the whole root counts, and its full length is
            // what Riconosci compares.
            return true;
        }

        // Starts from the first character and moves forward through every occurrence, because the
        // first hit may sit inside a word. In "uscheda scheda", "scheda" is found at 1 after 'u'
        // and skipped, then found at 8 after a space, which succeeds.
        int da = 0;
        do
        {
            // Ordinal and case-sensitive. Only the left edge is checked, so the root may end
            // mid-word: "process" matches "processi". An empty root is found at position 0, so it
            // matches any sentence.
            int pos = frase.IndexOf(radice, da, StringComparison.Ordinal);
            if (pos < 0) return false;
            // Only the start of the sentence or a space marks a word start. An apostrophe, hyphen
            // or other character before the hit does not.
            if (pos == 0 || frase[pos - 1] == ' ') return true;
            // Advances by one so the next search can find an overlapping occurrence that starts
            // just after this one.
            da = pos + 1;
        } while (da < frase.Length);
        // The whole sentence has been searched with no occurrence at a word start.
        return false;
    }

    /// <summary>
    /// Keys come out lazily, in Schermate order, which is the order the screens are listed in.
    /// </summary>
    public static IEnumerable<string> Chiavi()
    {
        foreach (var v in Schermate) yield return v.Chiave;
    }

    /// <summary>
    /// A null key is treated as empty, which is not a key in En, so the Italian fallback is
    /// returned.
    /// </summary>
    internal static string NomeEnDi(string chiave, string ripiego)
    {
        if (!En.TryGetValue(chiave ?? "", out var en)) return ripiego;
        // Only the English label is returned here; the place comes from DoveEnDi.
        return en.Nome;
    }

    internal static string DoveEnDi(string chiave, string ripiego)
    {
        // Same lookup as NomeEnDi, so a screen missing from En falls back to Italian for both its
        // label and its place.
        if (!En.TryGetValue(chiave ?? "", out var en)) return ripiego;
        return en.Dove;
    }

    public static IEnumerable<string> ChiaviTradotte()
    {
        // Enumerates the keys of the English table, which can be compared with Chiavi() to see
        // which screens have an English entry.
        foreach (var k in En.Keys) yield return k;
    }

    /// <summary>
    /// Le schermate, nell'ordine che voglio nel menu della chat: l'Assistente
    /// in cima, poi le altre pagine.
    /// Le parole sono una RADICE ("process" le prende tutte, "process attiv",
    /// "processi in esecuzione"), e in piu qualche
    /// frase intera: raccoglierle qui invece che in Frasi.cs e il senso di toccare
    /// un solo file quando si aggiunge una pagina.
    /// </summary>
    public static readonly VoceSchermata[] Schermate =
    {
        new VoceSchermata("assistente", "Assistente", "Menu, in cima",
            new[] { "assistent", "chat", "parlare con te" }, "Chat24"),

        new VoceSchermata("stato", "Stato del computer", "Menu, in cima",
            new[] { "stato del computer", "stato del pc", "cruscott", "dashboard", "panoramic", "riepilog" }, "Gauge24"),

        new VoceSchermata("hardware", "Hardware", "Hardware e dischi, scheda Hardware",
            new[] { "hardware", "component", "scheda madre", "scheda video", "processor", "bios",
                    "specifich", "caratteristich" }, "DeveloperBoard24"),

        new VoceSchermata("salute-previsione", "Salute dei dischi", "Hardware e dischi, scheda Salute dei dischi",
            new[] { "salute disch", "smart", "previsione guast", "usura disc" }, "Storage24"),

        new VoceSchermata("log", "Errori di Windows", "Riparazioni, scheda Errori di Windows",
            new[] { "errori di windows", "log error", "registro event", "event", "schermata blu",
                    "bsod", "errori", "errore", "log" }, "Warning24"),

        new VoceSchermata("funzioni", "Tutte le funzioni", "Sistema",
            new[] { "tutte le funzion", "elenco delle funzion", "indice", "mappa dell app",
                    "che schermate", "quali schermate", "che pagine", "quali pagine",
                    "elenco delle schermate", "elenco delle pagine", "quante schermate",
                    "what screens", "which screens", "what pages" }, "AppsList24"),

        new VoceSchermata("guide", "Guide", "Sistema",
            new[] { "guid", "come si fa", "cosa devo fare", "ripar", "sfc", "dism", "chkdsk",
                    "correggi window", "aiuto passo passo" }, "BookOpen24"),

        new VoceSchermata("spazio-pulizia", "Libera spazio", "Spazio su disco, scheda Libera spazio",
            new[] { "pulizia", "pulire", "liberare spazio", "temporane", "cache" }, "Broom24"),

        new VoceSchermata("spazio-disco", "Esplora il disco", "Spazio su disco, scheda Esplora il disco",
            new[] { "spazio disco", "cosa occupa", "file grand", "doppion", "duplicat",
                    "cartelle grand", "file doppi", "file uguali", "file ripetut", "copie identiche",
                    "copie uguali", "file in copia", "roba doppia", "double files", "same files",
                    "avanzi dei programmi", "avanzi", "residu", "rimasugli", "roba rimasta",
                    "dove sono finiti i giga", "come e diviso il disco", "ripartizione del disco" }, "DataPie24"),

        new VoceSchermata("velocizza", "Regolazioni di Windows", "Velocità e Windows",
            new[] { "velocizzare", "velocizza", "ottimizza", "ottimizzazione", "scansione intelligent",
                    "un clic", "file di paging", "memoria virtual", "memoria di riserva" }, "Rocket24", true),

        new VoceSchermata("privacy", "Privacy", "Regolazioni di Windows, scheda Privacy",
            new[] { "privacy di windows", "copilot", "pubblicita in start", "telemetri",
                    "dati di diagnostica", "id annunci", "widget" }, "ShieldCheckmark24", true),

        new VoceSchermata("avvio", "Avvio", "Avvio e processi, scheda Avvio",
            new[] { "alleggerire l avvio", "avvio e process", "avvio", "accension",
                    "programmi che parton", "all accension" }, "Power24", true),

        new VoceSchermata("processi", "Processi", "Avvio e processi, scheda Processi",
            new[] { "process", "task manager", "attivita in cors", "cosa gira" }, "Apps24", true),

        new VoceSchermata("prest", "Energia", "Velocità e Windows",
            new[] { "energia", "piano energetic", "modalita gioco", "profilo gioco", "gioco", "giochi",
                    "gaming", "fps", "servizi", "effetti visiv", "batteri", "risparmio energetic",
                    "temperatur", "ventol", "gradi" }, "Flash24", true),

        new VoceSchermata("riparazioni", "Riparazioni", "Riparazioni, scheda Problemi e soluzioni",
            new[] { "riparazion", "dottore", "cure", "problemi e soluzioni", "stampant", "rete", "audio",
                    "windows update", "usb", "bluetooth", "scheda video", "temperatur", "schermata blu",
                    "schermate blu", "esplora file", "menu start", "barra delle applicazioni",
                    "ricerca di windows", "microsoft store", "orologio", "microfono", "webcam",
                    "profilo utente", "sospensione", "avvio lento", "spazio nascosto",
                    "connessione non privata", "certificato", "secondo monitor", "batteria",
                    "disco al 100" }, "WrenchScrewdriver24"),

        new VoceSchermata("salute-controllo", "Controllo completo", "Riparazioni, scheda Controllo completo",
            new[] { "controllo del sistema", "controllo e salute", "salute", "diagnosi", "diagnostic",
                    "verifica del sistem" }, "Stethoscope24"),

        new VoceSchermata("salute-cambiato", "Cosa è cambiato", "Salute nel tempo, scheda Cosa è cambiato",
            new[] { "cosa e cambiat", "confront", "peggiorat", "prima andava" }, "History24"),

        new VoceSchermata("salute-tempo", "Andamento", "Salute nel tempo, scheda Andamento",
            new[] { "salute nel temp", "andamento della salut", "grafico del punteggi", "storico della salut",
                    "storico", "andamento", "nel temp", "come va nel temp", "come sta andando nel temp",
                    "negli ultimi giorni", "nelle ultime settimane", "diario", "il diario del computer",
                    "diario del pc", "cosa hai registrato", "cosa hai raccolto" }, "DataTrending24"),

        new VoceSchermata("recupero-file", "Recupero file", "Protezione",
            new[] { "recupero file", "recuperare file", "recupero dat", "file cancellat", "file eliminat",
                    "ho cancellat", "cestino svuotat", "chiavetta formattat", "scheda sd", "foto pers",
                    "file danneggiat", "riparazione file", "undelete" }, "ArrowUndo24"),

        new VoceSchermata("backup", "Backup", "Backup e ripristino, scheda Backup",
            new[] { "proteggere i dat", "backup e ripristin", "backup", "copia dei file",
                    "salvataggio dei file" }, "Shield24", true),

        new VoceSchermata("ripristino", "Punti di ripristino", "Backup e ripristino, scheda Punti di ripristino",
            new[] { "ripristin", "punto di ripristin", "tornare indietr" }, "ArrowUndo24", true),

        new VoceSchermata("disinstalla", "Disinstallazione", "Spazio",
            new[] { "togliere programm", "disinstall", "rimuovere programm", "programmi installat" },
            "Delete24", true),

        new VoceSchermata("utilita", "Riparazioni profonde", "Riparazioni, scheda Riparazioni profonde",
            new[] { "pulire in profondit", "pulizia profonda", "a fondo", "utilita", "strumenti avanzat",
                    "comandi di window", "dns", "winsock", "chkdsk", "riparazioni profond",
                    "manutenzione avanzat" }, "Toolbox24", true),

        new VoceSchermata("residui", "Residui", "Disinstallazione, scheda Residui",
            new[] { "residui dei programm", "avanzi dei programm", "voci rimaste", "programmi gia tolt" },
            "Delete24", true),

        new VoceSchermata("updates", "Aggiornamenti", "Sistema",
            new[] { "aggiornare il pc", "aggiornament", "driver", "windows update" }, "ArrowDownload24"),

        new VoceSchermata("report", "Report", "Sistema",
            new[] { "report", "documento", "pdf", "scheda del pc" }, "Document24"),

        new VoceSchermata("impostazioni", "Impostazioni", "Sistema",
            new[] { "impostazion", "opzion", "configurazion", "preferenz", "settaggi",
                    "controllo automatic", "controllo salute automatic", "pulizia periodic",
                    "pulizia automatic", "pulizia pianificat",
                    "cancella il diario", "cancellare il diario", "svuota il diario", "azzera il diario",
                    "cancella i dati raccolti", "cancella lo storico",
                    "esporta i miei dati", "esportare i dati", "esporta i dati", "portare via i miei dati",
                    "scaricare i miei dati", "export my data", "una copia di quello che hai raccolto",
                    "copia dei miei dati", "copia di quello che hai raccolto", "quello che hai raccolto su di me",
                    "fallo ogni settimana", "fallo ogni mese", "fallo ogni giorno", "fallo tutte le settimane",
                    "falla ogni settimana", "ripetilo ogni",
                    "fallo da solo ogni", "fallo automaticamente", "fai da solo ogni",
                    "programmalo", "programmala", "mettilo in automatico", "mettila in automatico",
                    "do it every week", "do it automatically", "schedule it" }, "Settings24"),

        new VoceSchermata("recensione", "Sostieni BraleTra", "Sistema",
            new[] { "recension", "stelle", "lasciare un giudizi", "opinion", "lasciare una recension",
                    "scrivere una recension", "voglio recensir", "dare un voto all app", "dire cosa ne penso",
                    "feedback", "leave a review", "write a review", "rate the app" }, "Star24"),
    };

    /// <summary>Nome e posto in inglese, per chiave di schermata.</summary>
    private static readonly Dictionary<string, (string Nome, string Dove)> En =
        new Dictionary<string, (string Nome, string Dove)>(StringComparer.Ordinal)
        {
            // Each key here must match a Chiave in Schermate exactly. A screen left out of this
            // table shows its Italian label and place in every language, and an entry whose key
            // matches no screen is never used.
            ["assistente"] = ("Assistant", "Menu, at the top"),
            ["stato"] = ("Computer status", "Menu, at the top"),
            ["hardware"] = ("Hardware", "Hardware and disks, Hardware tab"),
            ["salute-previsione"] = ("Disk health", "Hardware and disks, Disk health tab"),
            ["log"] = ("Windows errors", "Repairs, Windows errors tab"),
            ["funzioni"] = ("All features", "System"),
            ["guide"] = ("Guides", "System"),
            ["spazio-pulizia"] = ("Free up space", "Disk space, Free up space tab"),
            ["spazio-disco"] = ("Explore the disk", "Disk space, Explore the disk tab"),
            ["velocizza"] = ("Windows tweaks", "Speed"),
            ["privacy"] = ("Privacy", "Windows tweaks, Privacy tab"),
            ["avvio"] = ("Startup", "Startup and processes, Startup tab"),
            ["processi"] = ("Processes", "Startup and processes, Processes tab"),
            ["prest"] = ("Power", "Speed"),
            ["riparazioni"] = ("Repairs", "Repairs, Problems and solutions tab"),
            ["salute-controllo"] = ("Full check", "Repairs, Full check tab"),
            ["salute-cambiato"] = ("What changed", "Health over time, What changed tab"),
            ["salute-tempo"] = ("Trend", "Health over time, Trend tab"),
            ["recupero-file"] = ("File recovery", "Protection"),
            ["backup"] = ("Backup", "Backup and restore, Backup tab"),
            ["ripristino"] = ("Restore points", "Backup and restore, Restore points tab"),
            ["disinstalla"] = ("Uninstall programs", "Disk space"),
            ["utilita"] = ("Deep repairs", "Repairs, Deep repairs tab"),
            ["residui"] = ("Leftovers", "Uninstall programs, Leftovers tab"),
            ["updates"] = ("Updates", "System"),
            ["report"] = ("Report", "System"),
            ["impostazioni"] = ("Settings", "System"),
            ["recensione"] = ("Support BraleTra", "System"),
        };
}
