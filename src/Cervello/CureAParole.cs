/*
 * Maps a normalized sentence either to one named remedy or to a doctor that should receive the
 * request, using an ordered table of rows. Each row holds groups of substrings. Riconosci pads the
 * sentence with spaces and returns early on empty input or on a question about meaning. It then
 * returns the first row in which every group has at least one substring present. Remedy rows are
 * skipped when Rifiuta or VersoContrario fire, while doctor rows ignore both checks. Distanza, in
 * the same file, gives a capped edit distance and a root test for words typed with a slip.
 */
using System;
using System.Collections.Generic;

namespace BraleTra.Cervello;

/// <summary>
/// Riconosce nelle parole una cura precisa, o il dottore a cui passare la richiesta.
/// Ogni riga della tabella è fatta di gruppi di alternative: la riga vince quando ogni
/// gruppo ha almeno una parola nella frase, e vince la prima nell'ordine della tabella.
/// Le domande sul significato non aprono nessuna cura; un rifiuto o un verso contrario
/// a quello della cura la lasciano fuori.
/// </summary>
public static class CureAParole
{
    /// <summary>
    /// C builds a remedy row and D builds a doctor row, and each leaves the other field as an empty
    /// string. That empty string is how Riconosci and CureNominate tell the two kinds of row apart.
    /// </summary>
    private static Riga C(string cura, params string[][] gruppi) => new() { Cura = cura, Gruppi = gruppi };
    private static Riga D(string dottore, params string[][] gruppi) => new() { Dottore = dottore, Gruppi = gruppi };
    /// <summary>
    /// O only gathers its arguments into an array, so each row reads as a list of groups. Passing
    /// an existing string[] such as Togli hands over that same array, as params does whenever an
    /// array argument is given.
    /// </summary>
    private static string[] O(params string[] alternative) => alternative;

    /// <summary>
    /// Returns a new array holding a's items followed by b's, and leaves a unchanged. The table
    /// uses it to extend the shared Togli list with extra verbs for a single row.
    /// </summary>
    private static string[] Concatena(string[] a, params string[] b)
    {
        var c = new string[a.Length + b.Length];
        a.CopyTo(c, 0);
        b.CopyTo(c, a.Length);
        return c;
    }

    /// <summary>
    /// These are stems matched as substrings, so disattiv or elimin match any ending. The entry
    /// leva carries a trailing space, so it needs a space after it and misses longer words that
    /// begin with leva. For that reason levami is listed on its own.
    /// </summary>
    private static readonly string[] Togli =
    {
        "togli", "toglie", "disattiv", "spegn", "spengo", "rimuov", "elimin", "leva ", "levami",
        "disabilit", "turn off", "disable", "remove"
    };
    private static readonly string[] Accendi =
    {
        "accend", "attiv", "riaccend", "abilit", "turn on", "enable"
    };

    /// <summary>
    /// Order settles ties, because Riconosci returns the first row that matches. A narrower row
    /// must therefore come before a broader one that shares its words. For example, "cambia il dns
    /// in automatico" fits both dns.piu-veloce (through cambia) and rete.dns-automatico, but the
    /// automatic row comes first and wins. The sentence is padded with spaces, so alternatives with
    /// edge spaces, such as " ip " or " ram", act as word edges at the start and end too.
    /// </summary>
    private static readonly Riga[] Tabella =
    {
        // Per famiglia: le forme diverse della stessa richiesta stanno insieme, una per gruppo.
        C("rete.dns-automatico", O("dns"), O("automatic", "del router", "predefinit", "di default")),
        C("dns.piu-veloce", O("dns"), O("veloc", "rapid", "cloudflare", "google", "cambia", "migliore", "lent")),
        C("rete.dns-svuota", O("dns"), O("svuot", "flush", "cache", "pulisc", "azzer", "memoria")),
        C("rete.dns-svuota", O("memoria dei nomi")),
        C("rete.indirizzo-automatico", O("indirizzo ip", "indirizzo", " ip "), O("automatic", "dhcp")),
        C("rete.indirizzo-automatico", O("dhcp")),
        C("rete.proxy-togli", O("proxy"), Concatena(Togli, "blocc", "impedisc")),
        C("rete.hosts-pulisci", O("file hosts", "hosts")),
        C("rete.profondo", O("reset di rete", "reset della rete", "resetta la rete", "reimposta la rete", "winsock", "netsh", "network reset")),
        C("rete.profondo", O("rete"), O("da capo", "profond", "a fondo", "di fabbrica", "impostazioni iniziali")),
        C("rete.rendi-privata", O("rete"), O("privat", "pubblic")),
        D("wifi", O("wifi", "wi fi", "wireless"), O("si stacca", "si scollega", "si disconnett", "cade", "salta", "va e viene", "risparmio")),
        C("antivirus.aggiorna-definizioni", O("definizion", "firme dell antivirus", "firme antivirus")),
        C("antivirus.aggiorna-definizioni", O("antivirus", "defender"), O("aggiorn", "vecchi", "scadut")),
        C("antivirus.scansiona", O("scansion", "scansiona", "scan "), O("defender", "antivirus di windows")),
        C("antivirus.apri", O("apri", "aprimi", "open"), O("antivirus", "defender")),
        C("sicurezza.apri", O("apri", "aprimi", "open"), O("sicurezza di windows", "windows security")),
        C("firewall.predefinito", O("firewall"), O("predefinit", "di fabbrica", "di serie", "regole", "reset", "resetta", "azzer", "ripristin", "come prima")),
        C("firewall.riaccendi", O("firewall"), O("spento", "spenta", "disattivat", "riaccend", "accendi", "attiva ", "abilita ", "turn on", "enable")),
        C("remoto.chiudi", O("desktop remoto", "accesso remoto", "remote desktop", "rdp"), Concatena(Togli, "chiud", "blocca")),
        C("smb1.spegni", O("smb1", "smb 1", "smbv1")),
        C("password.togli-chiaro", O("password"), O("in chiaro", "salvata nel registro", "scritta nel registro")),
        C("password.opzioni", O("opzioni di accesso", "sign in options")),
        C("browser.togli-imposte", O("gestito dalla tua organizzazione", "gestito dall organizzazione", "gestito da un organizzazione", "managed by your organization")),
        C("browser.togli-imposte", O("browser", "chrome", "edge", "firefox"), O("impost", "criteri"), O(Togli)),
        C("sicurezza.bitlocker-salva", O("bitlocker"), O("chiave", "salva", "codice di ripristino")),
        C("sistema.avvio-rapido-spegni", O("avvio rapido", "avvio veloce", "fast startup", "fast boot")),
        C("spazio.ibernazione", O("ibernazion", "iberna", "hiberfil", "hibernat")),
        // Il ripristino automatico all'avvio è un guasto in sé, non un sintomo.
        C("avvio.windows-ripara", O("ripara l avvio", "riparare l avvio", "riparazione dell avvio", "riparazione avvio", "startup repair")),
        C("avvio.windows-ripara", O("avvio di windows", " boot", "bcd", "menu di avvio", "gestore di avvio", "bootloader"), O("ripar", "aggiust", "rotto", "danneggiat", "fix")),
        C("avvio.windows-ripara", O("riparazione automatica", "ripristino all avvio", "modalita provvisoria"), O("loop", "ciclo", "sempre", "ogni volta", "continua", "non esce", "bloccat")),
        C("sospensione.rete-non-sveglia", O("rete", "scheda di rete", "wake on lan", "network"), O("svegli", "wake", "dalla sospensione")),
        C("sospensione.timer", O("timer"), O("riattivazion", "svegli", "wake")),
        C("energia.rapporto", O("rapporto", "report", "powercfg"), O("energi", "energy", "consum")),
        C("energia.rapporto", O("cosa consuma", "chi consuma", "consuma tanto", "consuma troppo", "consumo"), O("batteri", "energi", "corrente")),
        C("batteria.rapporto", O("batteri", "battery"), O("rapporto", "report")),
        C("sistema.riavvio-annulla", O("annulla il riavvio", "annulla riavvio", "ferma il riavvio", "blocca il riavvio", "annulla lo spegnimento", "cancel the restart")),
        // "Riavvia il computer" è diverso da "riavvia Esplora": va capito prima della riga di Esplora.
        C("sistema.riavvia", O("riavvia il computer", "riavvia il pc", "riavvia windows", "riavviami il", "restart the computer", "restart my computer", "restart windows")),
        C("disco.controllo", O("disco"), O("senza riavv", "sola lettura", "solo lettura")),
        C("disco.controllo", O("controlla", "verifica", "guarda"), O("errori del disco", "errori sul disco", "il disco ha errori", "disco ha degli errori")),
        C("disco.verifica", O("ripar", "corregg", "sistema il", "sistema gli", "sistemare", "sistemami"), O("errori del disco", "errori sul disco", "il disco")),
        C("dischi.trim-accendi", O(" trim")),
        C("dischi.ottimizzazione-accendi", O("ottimizzazione"), O("automatic", "pianificat", "programmat"), O("disc")),
        C("dischi.ottimizza", O("deframment", "defrag")),
        C("dischi.ottimizza", O("ottimizza"), O("disco", "dischi")),
        D("disco", O("disco", "hard disk", "ssd"), O("muor", "muoi", "sta morendo", "si rompe", "si sta rompendo", "cede", "rotto"), O("salva", "copia", "metti al sicuro", "recupera")),
        C("memoria.diagnosi", O("apri", "aprimi", "open"), O("diagnosi memoria", "diagnosi della memoria", "diagnostica della memoria", "diagnostica memoria", "memory diagnostic")),
        C("memoria.test-al-riavvio", O("test", "testa", "prova", "controlla", "verifica"), O(" ram", "memoria"), O("riavvio", "riavvi", "prossima accensione")),
        C("memoria.test-al-riavvio", O("test della ram", "test della memoria", "testa la ram", "testa la memoria", "prova della ram", "prova della memoria", "ram difettos", "memoria difettos", "mdsched")),
        C("spazio.componenti", O("winsxs", "archivio dei componenti", "component store")),
        // Precede la famiglia video/driver: una perdita di memoria va capita come tale.
        D("ram", O("memory leak", "perdita di memoria", "perde memoria", "mangia la memoria", "mangia memoria", "mangia la ram", "mangia ram", "mangia tutta la memoria")),
        D("ram", O("memoria", " ram"), O("cresce", "aumenta sempre", "sale sempre", "sempre di piu", "non si libera mai")),
        C("video.reset", O("reset", "resetta", "reinizializz", "riavvia"), O("driver grafico", "driver video", "scheda video", "scheda grafica")),
        C("video.reset", O("win ctrl shift b", "ctrl shift win b", "win ctrl maiusc b")),
        C("video.reset", O("schermo", "immagine", "monitor"), O("righe", "artefatt", "quadretti", "pixel strani", "glitch")),
        D("video", O("driver video", "driver grafico", "driver della scheda video", "scheda video", "scheda grafica"), O("si blocca", "si e bloccato", "crash", "si riavvia", "smette", "ha smesso", "si e ripreso")),
        D("driver", O("driver"), O("di prima", "precedente", "tornare indietro", "torna indietro", "rollback", "vecchio driver", "versione prima")),
        D("driver", O("driver"), O("non va piu", "non funziona piu", "e peggiorato", "da quando"), O("aggiorn")),
        // "manca" vale solo insieme a "driver".
        D("driver", O("driver"), O("manca", "mancano", "mancante", "senza driver", "reinstall", "windows update", "non trovato", "sconosciut")),
        // Il driver mancante senza la parola "driver": la voce di Gestione dispositivi.
        D("driver", O("dispositivo sconosciuto", "dispositivi sconosciuti", "periferica sconosciuta", "codice 28", "punto esclamativo giallo")),
        // Caratteri storti o illeggibili, anche senza la parola "carattere".
        C("caratteri.cache", O("caratter", "font", "scritte"), O("stran", "sballat", "rotti", "quadratini", "illeggibil", "sbagliat", "cache", "ricostru", "si vedono male", "storti")),
        C("schermi.impostazioni", O("risoluzione dello schermo", "risoluzione schermo", "impostazioni dello schermo", "impostazioni schermo", "scala dello schermo", "display settings")),
        C("esplora.cache", O("miniatur", "thumbnail", "cache delle icone", "cache icone")),
        C("esplora.riavvia", O("riavvia", "restart"), O("esplora", "explorer")),
        C("ricerca.ricostruisci", O("indice", "indicizz"), O("ricerca", "ricostru", "rifai", "search")),
        C("store.ripara", O("wsreset", "cache dello store", "cache store")),
        C("store.riregistra", O("registr", "reinstall"), O("store")),
        C("store.riregistra", O("app dello store", "app di windows", "app dello microsoft store"), O("non partono", "non si aprono", "si chiudono subito", "non si avviano")),
        C("ora.sincronizza", O("sincronizz", "sync"), O("l ora", "dell ora", "data e ora", "orologio", "clock", "orario")),
        C("ora.impostazioni", O("impostazioni"), O("data e ora", "di data", "dell ora", "fuso orario")),
        C("stampa.impostazioni", O("stampante predefinita", "stampante di default", "stampanti e scanner", "stampante sbagliata", "default printer")),
        C("stampa.riprendi", O("stampante", "stampa"), O("in pausa", "sospesa", "offline", "non in linea")),
        C("stampa.svuota-coda", O("coda di stampa", "coda della stampante", "print queue"), O("svuot", "bloccat", "ferma", "pulisc", "cancella", "incastrat")),
        C("aggiornamenti.cronologia", O("cronologia"), O("aggiornament", "update")),
        // Chi cerca l'aggiornamento colpevole, o vuole disinstallarlo, va alla cronologia.
        C("aggiornamenti.cronologia", O("quale aggiornamento", "che aggiornamento", "l aggiornamento che"), O("rotto", "rovinat", "guastat", "causat", "problem", "bloccat", "errori")),
        C("aggiornamenti.cronologia", O("disinstalla l aggiornamento", "disinstalla un aggiornamento", "disinstalla l ultimo aggiornamento", "togli l aggiornamento", "togli un aggiornamento", "togli l ultimo aggiornamento", "rimuovi l aggiornamento", "rimuovi un aggiornamento", "rimuovi l ultimo aggiornamento")),
        C("windows-update.efi", O(" efi ", "partizione efi", "partizione di sistema"), O("pien", "spazio", "fallisc", "errore", "update", "aggiorn")),
        C("windows-update.profondo", O("windows update", "aggiornamenti di windows", "aggiornamenti"), O("profond", "a fondo", "da capo", "softwaredistribution", "catroot", "azzer")),
        C("windows-update.strumento", O("strumento", "risoluzione dei problemi", "risoluzione problemi", "troubleshooter"), O("windows update", "aggiornamenti")),
        C("windows-update.sblocca", O("aggiornamenti", "windows update"), O("in pausa", "sospesi", "criterio", "criteri", "bloccati dall azienda", "bloccati da un")),
        C("windows-update.riattiva", O("windows update"), O("disattivat", "spento", "disabilitat", "riattiva", "accendi", "riaccendi")),
        C("windows-update.impostazioni", O("apri", "aprimi"), O("impostazioni di windows update", "impostazioni degli aggiornamenti")),
        D("windows-update", O("windows update", "aggiornamenti di windows"), O("non scarica", "non si scaricano", "fallisc", "errore", "bloccat", "non si installa", "si blocca", "non va")),
        // La forma corta: "windows update" con un verbo di riparazione.
        D("windows-update", O("windows update"), O("ripar", "sistema", "aggiusta", "fix")),
        C("integrita.procedura", O("procedura completa", "riparazione completa", "ripara tutto windows", "ripara windows a fondo", "ripara windows da capo")),
        C("integrita.ripara", O("dism", "immagine di windows", "ripara i file di windows", "ripara i file di sistema", "ripara windows")),
        C("integrita.sfc", O("sfc", "scannow", "controlla i file di sistema", "controlla i file di windows", "verifica i file di sistema", "verifica i file di windows")),
        D("processo", O("chiudi", "ferma", "termina", "blocca", "sospendi"), O("programma che consuma", "processo che consuma", "programma che rallenta", "processo che rallenta", "programma che occupa", "che consuma di piu", "che pesa di piu")),
        D("lentezza", O("lent", "rallent"), O("risparmio energ", "piano energetico", "modalita risparmio")),
        D("avvio-lento", O("macchine virtuali", "macchina virtuale", "hyper v"), O("avvio", "accension", "partono", "parte con")),
        D("servizi", O("servizio di windows", "servizi di windows", "un servizio", "servizi essenziali"), O("fermo", "fermi", "spento", "spenti", "disattivat", "non parte", "non partono", "bloccat")),
        D("outlook", O("outlook"), O("si chiude", "crash", "lent", "non si apre", "non parte", "si pianta")),
        C("prestazioni.rapporto", O("report", "rapporto"), O("prestazion", "performance")),
        C("prestazioni.strumento", O("monitoraggio risorse", "monitor risorse", "resource monitor", "perfmon")),
    };

    /// La frase chiede che cosa sia una cosa, o un parere, e non di farla.
    public static bool ChiedeIlSignificato(string t)
    {
        // Padding lets patterns with edge spaces match the first and last word. The patterns have
        // no apostrophes or accents (cos e, e meglio), so they only fit text already written that
        // way. The StartsWith patterns count only at the very start. For example, "quanto spazio
        // ho" returns true through quant, while "mi serve spazio" does not hit the serve pattern.
        var s = " " + t + " ";
        return s.StartsWith(" cos e ", StringComparison.Ordinal) || s.StartsWith(" cosa e ", StringComparison.Ordinal)
            || s.Contains(" che cos e ") || s.Contains(" che cosa e ")
            || s.Contains(" a cosa serve") || s.Contains(" cosa vuol dire")
            || s.Contains(" cosa significa") || s.Contains(" cosa fa ")
            || s.Contains(" what is ") || s.Contains(" what does ")
            || s.Contains(" differenza ") || s.StartsWith(" serve ", StringComparison.Ordinal)
            || s.StartsWith(" ci sono ", StringComparison.Ordinal) || s.StartsWith(" quant", StringComparison.Ordinal)
            || s.Contains(" conviene ") || s.Contains(" e meglio ")
            || s.Contains(" ho fatto bene") || s.Contains(" ho fatto male")
            || s.Contains(" ho sbagliato");
    }

    /// <summary>
    /// Ordinal substring test that returns true at the first entry found in t, and false for an
    /// empty list. Any padding of t is the caller's job.
    /// </summary>
    private static bool Contiene(string t, string[] parole)
    {
        foreach (var parola in parole)
            if (t.Contains(parola, StringComparison.Ordinal)) return true;
        return false;
    }

    /// La frase dice di non fare qualcosa.
    internal static bool Rifiuta(string fraseNormalizzata)
        => Contiene(" " + (fraseNormalizzata ?? "").Trim() + " ", Rifiuti);

    /// La frase chiede il verso opposto a quello della cura: accendere ciò che la cura
    /// spegne, o spegnere ciò che la cura accende.
    internal static bool VersoContrario(string cura, string fraseNormalizzata)
    {
        // A direction counts only when the sentence contains orders of exactly one kind. With both
        // kinds, or with neither, the result is false and the remedy stays eligible.
        var s = " " + (fraseNormalizzata ?? "").Trim() + " ";
        bool spegni = Contiene(s, OrdinaDiSpegnere);
        bool accendi = Contiene(s, OrdinaDiAccendere);
        if (spegni == accendi) return false;
        // A remedy in neither set, such as rete.dns-svuota, is never opposite. Example: "spegni il
        // trim" sets spegni only, and dischi.trim-accendi is in Accendono, so the result is true
        // and Riconosci skips that row. "accendi il trim" gives false instead.
        bool curaSpegne = Spengono.Contains(cura);
        bool curaAccende = Accendono.Contains(cura);
        return (accendi && curaSpegne) || (spegni && curaAccende);
    }

    /// <summary>
    /// Names here must equal the table's Cura strings exactly, under ordinal comparison, or
    /// VersoContrario will not see the remedy's direction.
    /// </summary>
    private static readonly HashSet<string> Spengono = new(StringComparer.Ordinal)
    {
        "sistema.avvio-rapido-spegni", "spazio.ibernazione",
        "sospensione.rete-non-sveglia", "sospensione.timer",
        "smb1.spegni", "remoto.chiudi", "rete.proxy-togli",
    };
    private static readonly HashSet<string> Accendono = new(StringComparer.Ordinal)
    {
        "firewall.riaccendi", "windows-update.riattiva",
        "dischi.trim-accendi", "dischi.ottimizzazione-accendi",
    };

    /// <summary>
    /// These are whole words padded on both sides, unlike the stems in Togli. So "spegnimento" is
    /// not read as an order to switch off.
    /// </summary>
    private static readonly string[] OrdinaDiSpegnere =
    {
        " disattiva ", " disattivare ", " disattivami ", " disabilita ", " disabilitare ",
        " spegni ", " spegnere ", " spegnimi ", " togli ", " togliere ", " toglimi ",
        " rimuovi ", " rimuovere ", " turn off ", " disable ", " switch off ",
    };
    private static readonly string[] OrdinaDiAccendere =
    {
        " attiva ", " attivare ", " attivami ", " riattiva ", " riattivare ",
        " abilita ", " abilitare ", " riabilita ", " accendi ", " accendere ",
        " accendimi ", " riaccendi ", " riaccendere ", " turn on ", " enable ",
        " switch on ",
    };
    /// <summary>
    /// Any one of these, anywhere in the padded sentence, blocks every remedy row in Riconosci.
    /// Doctor rows are not affected.
    /// </summary>
    private static readonly string[] Rifiuti =
    {
        " non voglio ", " non vorrei ", " non fare ", " non farlo ", " non farmi ",
        " non devi ", " non toccare ", " non mi serve ", " non serve ", " lascia stare ",
        " lascia perdere ", " evita di ", " senza fare ", " non riavviare ",
        " non spegnere ", " non togliere ", " non disattivare ", " non attivare ",
        " non accendere ", " don t ", " do not ", " i don t want ", " never ",
    };

    /// Su una frase normalizzata (<see cref="Forma.NormalizzaPerMatch"/>).
    public static (string Cura, string Dottore) Riconosci(string fraseNormalizzata)
    {
        // Null becomes empty. Trimming and then padding leaves exactly one space at each end,
        // whatever spacing the input had.
        var s = " " + (fraseNormalizzata ?? "").Trim() + " ";
        // An empty sentence and a question about meaning both return two empty strings. That is
        // the same value as finding no row, so the result alone does not tell these cases apart.
        if (s.Trim().Length == 0 || ChiedeIlSignificato(s.Trim())) return ("", "");

        // Computed once before the loop. The stem amministrator covers its endings, and " admin"
        // needs a space before it.
        bool adminNelleParole =
            s.Contains("amministrator", StringComparison.Ordinal)
            || s.Contains(" admin", StringComparison.Ordinal);
        // Refusal does not depend on the row, so it is computed only once.
        bool rifiutata = Rifiuta(s);

        foreach (var riga in Tabella)
        {
            // Only remedy rows are filtered here. A doctor row has an empty Cura, so it can still
            // match a refused sentence or an opposite one. VersoContrario runs per row because its
            // answer depends on the remedy.
            if (riga.Cura.Length > 0 && (rifiutata || VersoContrario(riga.Cura, s))) continue;
            bool tuttiIGruppi = true;
            // A group passes when any one of its alternatives occurs. The row needs every group,
            // and the first group that fails ends the check for that row.
            foreach (var gruppo in riga.Gruppi)
            {
                bool alternativa = false;
                foreach (var parola in gruppo)
                {
                    if (s.Contains(parola, StringComparison.Ordinal)) { alternativa = true; break; }
                }
                if (!alternativa) { tuttiIGruppi = false; break; }
            }
            if (!tuttiIGruppi) continue;
            // Con l'amministratore nelle parole il riavvio del computer non vale.
            if (adminNelleParole && riga.Cura == "sistema.riavvia") continue;
            // Later rows are never examined once a row survives. Example: "riavvia il pc da
            // amministratore" matches sistema.riavvia but is skipped for the admin word. The scan
            // goes on, and since no later row matches, the result is empty.
            return (riga.Cura, riga.Dottore);
        }
        return ("", "");
    }

    /// Quante righe ha la tabella.
    public static int Righe => Tabella.Length;

    /// Le cure nominate nella tabella, una per riga che ne ha una.
    public static IEnumerable<string> CureNominate()
    {
        // Walks the rows in table order and skips doctor rows. A remedy with several rows, such as
        // rete.dns-svuota, is yielded once per row, so the sequence contains repeats.
        foreach (var r in Tabella)
            if (r.Cura.Length > 0) yield return r.Cura;
    }

    /// <summary>
    /// Both names start as empty strings, so Riconosci can return them and test Cura.Length without
    /// null checks. A row with no groups would match every sentence, because the all-groups loop
    /// would never find a failing group.
    /// </summary>
    private sealed class Riga
    {
        public string Cura = "";
        public string Dottore = "";
        public string[][] Gruppi = Array.Empty<string[]>();
    }
}

/// <summary>
/// La distanza fra una parola e una radice, per riconoscere una parola scritta con
/// una svista.
/// </summary>
public static class Distanza
{
    /// Radice sotto la quale la somiglianza non vale.
    public const int RadiceMinima = 5;

    /// Distanza di Damerau-Levenshtein fra a e b, fermata a <paramref name="tetto"/>:
    /// quando la riga intera supera il tetto il calcolo smette e risponde tetto+1.
    public static int Fra(string a, string b, int tetto)
    {
        // Null strings count as empty.
        a ??= ""; b ??= "";
        if (a == b) return 0;
        if (a.Length == 0) return Math.Min(b.Length, tetto + 1);
        if (b.Length == 0) return Math.Min(a.Length, tetto + 1);
        // The distance is at least the difference in length, so a wider gap is answered without
        // building any rows. For example, a of 3 letters against b of 6 with a cap of 1 returns 2.
        if (Math.Abs(a.Length - b.Length) > tetto) return tetto + 1;

        // Three rows of the table: due is row i-2, needed for swaps; uno is row i-1; nuova is the
        // row being filled. Each needs only b.Length+1 cells.
        var due = new int[b.Length + 1];
        var uno = new int[b.Length + 1];
        var nuova = new int[b.Length + 1];
        // Row 0: reaching b's first j characters from an empty prefix of a costs j insertions.
        for (int j = 0; j <= b.Length; j++) uno[j] = j;

        for (int i = 1; i <= a.Length; i++)
        {
            // Column 0: deleting a's first i characters costs i.
            nuova[0] = i;
            int minimoDellaRiga = nuova[0];
            for (int j = 1; j <= b.Length; j++)
            {
                int costo = a[i - 1] == b[j - 1] ? 0 : 1;
                // The cheapest of an insertion, a deletion, and a match or substitution.
                int d = Math.Min(Math.Min(nuova[j - 1] + 1, uno[j] + 1), uno[j - 1] + costo);
                // Two adjacent characters swapped cost one step, read from two rows back. For
                // example, ciao against caio ends at 1 instead of 2.
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                    d = Math.Min(d, due[j - 2] + 1);
                nuova[j] = d;
                if (d < minimoDellaRiga) minimoDellaRiga = d;
            }
            if (minimoDellaRiga > tetto) return tetto + 1;
            // Rotates the buffers without allocating: the old due becomes the next row to
            // overwrite. After the last row, uno holds the finished row.
            var scambio = due; due = uno; uno = nuova; nuova = scambio;
        }
        int esito = uno[b.Length];
        // A final value above the cap is reported as tetto+1, the same answer the early exits
        // give. Callers therefore only need to compare the result with tetto.
        return esito <= tetto ? esito : tetto + 1;
    }

    /// Parole vere vicine alle radici: sono parole diverse, non svisate.
    private static readonly string[] ParoleVere =
    {
        "salvi", "salva", "salvo", "salvare", "salvato", "salvati", "salvata", "salvate",
        "salvano", "salvarli", "salvarlo", "salvarle", "salvarla", "salvami", "salvalo", "salvali",
        "avviso", "avvisi", "avvisa", "avvisato", "avvisano", "avvisarmi",
    };

    /// La parola è quella radice a meno di un tocco, quando la radice è grande
    /// abbastanza — da otto caratteri in su se ne tollerano due.
    public static bool SomigliaAllaRadice(string parola, string radice)
    {
        if (string.IsNullOrEmpty(parola) || string.IsNullOrEmpty(radice)) return false;
        // Roots shorter than five characters never match.
        if (radice.Length < RadiceMinima) return false;
        // Exact, case-sensitive lookup: a listed word returns false whatever the root.
        if (Array.IndexOf(ParoleVere, parola) >= 0) return false;
        // Una parola più corta della radice di oltre un carattere è un'altra parola.
        if (parola.Length + 1 < radice.Length) return false;
        // The cap is 1 for roots of 5 to 7 characters and 2 from 8 characters up.
        int tetto = radice.Length >= 8 ? 2 : 1;
        // Il confronto è col solo prefisso della parola, lungo al più la radice più uno.
        int len = Math.Min(parola.Length, radice.Length + 1);
        // Example: the root pulisc (6 letters, cap 1) and the word pulisci give len = min(7, 7) =
        // 7. The prefix is then the whole word, Fra returns 1, and the result is true. The word
        // puli fails the length test, 4+1 < 6, before any distance is computed.
        var prefisso = parola[..len];
        return Fra(radice, prefisso, tetto) <= tetto;
    }
}
