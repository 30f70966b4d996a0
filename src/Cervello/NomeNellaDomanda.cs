namespace BraleTra.Cervello;

/// <summary>
/// Il nome di programma che può stare dentro una domanda sui processi.
/// Così «quanti dropbox ci sono?» diventa «dropbox», che poi combacia con «Dropbox.exe»,
/// invece di finire nel libro generico.
/// </summary>
public static class NomeNellaDomanda
{
    /// <summary>
    /// Sotto questa lunghezza non è un nome: «fisso», «acido».
    /// </summary>
    public const int LunghezzaMinima = 5;

    /// <summary>
    /// Le parole normali del parlato, quelle di cui non facciamo un nome. Se una di queste
    /// è la più lunga della frase, non la prendiamo: cerchiamo la più lunga fra le altre.
    /// </summary>
    private static readonly HashSet<string> Vocabolario =
    [
        "quante","quanti","quanto","quanta","quale","quali","come","cosa","chi","dove","perche",
        "quando","sono","stato","stata","stati","state","essere","dimmi","dimmelo","sai",
        "sapresti","puoi","riesci","fammi","vedere","mostrami","controlla","controllare",
        "verifica","verificare","guarda","guardare","cerca","risulta","risultano","esiste",
        "esistono","capita","capitato","succede","successo","volte","volta","giorni","giorno",
        "settimana","settimane","mese","mesi","anno","anni","ultimo","ultima","ultimi","ultime",
        "oggi","ieri","recente","recenti","spesso","sempre","mai","adesso","ora","momento",
        "scorso","scorsa","ultimamente","chiuso","chiusa","chiusi","chiuse","chiude","chiudono","chiudere",
        "chiusure","bloccato","bloccata","bloccati","bloccate","blocca","bloccano","bloccarsi",
        "blocchi","blocco","piantato","piantata","piantati","piantate","pianta","piantano",
        "crash","crashato","crashata","crashati","errore","errori","problema","problemi","solo",
        "sola","soli","sole","improvvis","improvvisamente","improvvise","improvvisi","risponde",
        "rispondeva","rispondono","risposto","funziona","funzionano","funzionato","aperto",
        "aperta","aperti","aperte","parte","partono","partito","partita","partiti","avvia",
        "avviato","avviati","spento","spenta","spenti","spente","riavviato","riavvia",
        "riavviano","riavvii","sparito","sparita","spariti","sparite","rallenta","rallentano",
        "rallentato","lento","lenta","lenti","lente","programma","programmi","applicazione",
        "applicazioni","app","software","processo","processi","computer","pc","sistema","windows",
        "disco","dischi","hard","unita","cartella","cartelle","file","spazio","memoria","ram",
        "processore","cpu","scheda","video","rete","internet","stampante","stampanti",
        "periferica","periferiche","dispositivo","dispositivi","driver","servizio","servizi",
        "accensione","avvio","temperatura","gradi","ventola","ventole","batteria","aggiornamento",
        "aggiornamenti","licenza","backup","registro","storico","diario","punteggio","salute","del","della","dello",
        "delle","degli","dei","nel","nella","sul","sulla","con","per","che","chee","una","uno",
        "gli","gli","questo","questa","questi","queste","mio","mia","miei","mie","tuo","tua","suo",
        "sua","loro","nostro","tutto","tutta","tutti","tutte","qualcosa","niente","nulla","roba",
        "cose","cosa","altro","altra","altri","altre","stesso","stessa","molto","poco","tanto",
        "anche","ancora","gia","invece","pero","quindi","allora","circa","fra","tra","dal","dai","dalle",
        "dalla","negli","nelle","agli","alle","alla","allo",
    ];

    /// <summary>
    /// <c>true</c> se la parola è una delle comuni del parlato: riempitivo, non nome.
    /// </summary>
    public static bool EParolaComune(string parola) =>
        !string.IsNullOrEmpty(parola) && Vocabolario.Contains(parola);

    /// <summary>
    /// Trova nella domanda il nome di programma.
    /// «quanti dropbox ci sono?» → «dropbox».
    /// È la parola più lunga fra quelle non comuni, e deve raggiungere
    /// <see cref="LunghezzaMinima"/>.
    /// </summary>
    public static string Trova(string fraseNormalizzata)
    {
        // Blank or whitespace-only input gives the empty string, which is also the answer whenever
        // no word qualifies.
        if (string.IsNullOrWhiteSpace(fraseNormalizzata)) return "";

        var miglior = "";
        // Because the comparison below is strictly greater, a tie keeps the earliest word. With
        // "quanti dropbox e onedrive", both seven letters, the result is "dropbox".
        foreach (var parola in Testo.Parole(fraseNormalizzata))
        {
            // This check runs before the vocabulary lookup, so words under five letters are
            // dropped without touching the set.
            if (parola.Length < LunghezzaMinima) continue;
            if (EParolaComune(parola)) continue;
            // Una data, o un codice di errore, non è un nome da cercare.
            if (SoloCifre(parola)) continue;
            // The empty start value means any word that passes the filters wins the first time.
            if (parola.Length > miglior.Length) miglior = parola;
        }
        return miglior;
    }

    /// <summary>
    /// Il nome chiesto e la riga avvistata combaciano? Senza maiuscole, e senza
    /// bisogno che il nome sia intero: «dropbox» sta dentro «Dropbox», e anche
    /// «Dropbox.exe».
    /// </summary>
    public static bool Combacia(string nomeChiesto, string nomeVero)
    {
        // If either side is blank, the answer is false, so an empty request never matches every
        // process.
        if (string.IsNullOrWhiteSpace(nomeChiesto) || string.IsNullOrWhiteSpace(nomeVero)) return false;
        var chiesto = nomeChiesto.Trim().ToLowerInvariant();
        // Only the real name goes through normalization. The requested name is assumed to be
        // already normalized, so it is only trimmed and lowercased.
        var vero = Testo.Normalizza(nomeVero);
        // Normalization can leave nothing behind, and an empty name would be contained in any
        // request.
        if (vero.Length == 0) return false;
        // A case-sensitive test is enough here because the value is already lowercased.
        // "dropbox.exe" becomes "dropbox".
        if (vero.EndsWith(".exe", StringComparison.Ordinal)) vero = vero[..^4];
        // Spaces are removed on both sides, so "one drive" matches "OneDrive.exe".
        vero = vero.Replace(" ", "");
        var nome = chiesto.Replace(" ", "");
        // Containment is checked both ways. A request longer than the process name still matches,
        // for example "dropboxupdate" against "Dropbox".
        return vero.Contains(nome) || nome.Contains(vero);
    }

    /// <summary>
    /// This is only reached with words of at least five letters, so the vacuous true on an empty
    /// string never happens.
    /// </summary>
    private static bool SoloCifre(string parola)
    {
        foreach (var c in parola)
            if (!char.IsDigit(c)) return false;
        return true;
    }
}
