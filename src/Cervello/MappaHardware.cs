using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Cervello;

/// <summary>
/// Un pezzo del computer di cui posso dire qualcosa: produttore, modello, RAM...
/// Stanno qui e non in SorgiDati: la risposta la da SorgiDati, ma e un Cervello
/// brutto finche' le parole con cui riconosco "che scheda madre ho" stanno 200
/// righe piu giu', in mezzo al codice del PC.
/// </summary>
public sealed class VoceHardware
{
    /// <summary>Il nome del pezzo, parlato: "la scheda video", "il processore".</summary>
    public string NomeLoc => Loc.T(Nome, NomeEn);

    /// <summary>
    /// The key Trova looks up, compared exactly.
    /// </summary>
    public string Chiave = "";
    public string Nome = "";
    /// <summary>
    /// Used by NomeLoc when the interface is in English.
    /// </summary>
    public string NomeEn = "";          // il nome in inglese
    /// <summary>La chiave con cui la prendo da dentro il riassunto ("che pc ho").</summary>
    public string Sezione = "";

    /// <summary>Le righe "Produzione:" di questo pezzo, falle dire alla chat.</summary>
    public string[] Etichette = Array.Empty<string>();

    /// <summary>Parole per riconoscere il pezzo.</summary>
    public string[] Parole = Array.Empty<string>();

    /// <summary>Che dico se del pezzo so un valore solo ("la memoria e pari a 12 Gb").</summary>
    public string Principale = "";

    /// <summary>True se la chiave non e una sezione del riassunto ma il riassunto
    /// in blocco: "che pc ho" e' tutto il PC, non un pezzo.</summary>
    public bool ELUnRiassunto;

    /// <summary>
    /// Null etichette, parole or principale become empty values, so callers never meet null.
    /// </summary>
    public VoceHardware(string chiave, string nome, string nomeEn, string sezione, string[] etichette,
                       string[] parole, string principale = "", bool eUnRiassunto = false)
    {
        Chiave = chiave; Nome = nome; NomeEn = nomeEn; Sezione = sezione;
        Etichette = etichette ?? Array.Empty<string>();
        Parole = parole ?? Array.Empty<string>();
        Principale = principale ?? ""; ELUnRiassunto = eUnRiassunto;
    }
}

internal static class MappaHardware
{
    /// <summary>
    /// Che cos'ha in dotazione. Qualunque sia la cosa: scheda madre, processore,
    /// memoria, o tutto insieme i dati del PC. Da non confondere con le FUNZIONI
    /// (hardware, Stato dei dischi): queste sono le loro informazioni.
    /// Ordine: prima si scarta quello che non e' una domanda sul pezzo, poi vince
    /// la parola piu lunga.
    /// </summary>
    public static VoceHardware Riconosci(string fraseNormalizzata)
    {
        // The filters below run in order, and each one that fires ends recognition with null.
        // Their order decides which reading a mixed phrase gets.
        if (string.IsNullOrEmpty(fraseNormalizzata)) return null;

        // "aprimi la scheda video" non e' una domanda sul pezzo, e' la funzione
        // Hardware: la apro io e via, non porto via il discorso.
        foreach (var f in FormuleDiNavigazione)
            if (fraseNormalizzata.Contains(f, StringComparison.Ordinal)) return null;

        // "quanta ram ho di libera" e "quanta memoria e piena" non vogliono le
        // informazioni del pezzo, vogliono lo stato: le prendono ?come va la RAM
        // e ?cosa gira.
        foreach (var s in ParoleDelloStato)
            if ((" " + fraseNormalizzata + " ").Contains(s, StringComparison.Ordinal)) return null;

        // Parole della destinazione o dello stato popolare: ?dove posso togliere
        // cianfrusaglie non e' "quanto posso togliere", e' il discorso di Libera
        // spazio. Meglio non riconoscere che portare via il discorso per sbaglio.
        foreach (var p in ParoleDelloScarto)
            if (fraseNormalizzata.Contains(p, StringComparison.Ordinal)) return null;

        // "che pc ho" vuole tutti i pezzi: e' il riassunto, non UN pezzo. Del
        // riassunto lo dice ?cosa so di questo computer da sola.
        foreach (var r in RiassuntoDellaMacchina)
            if (fraseNormalizzata.Contains(r, StringComparison.Ordinal)) return Trova("riassunto");

        // Reached only after the whole-PC check. Without one of the question phrases a part name
        // inside ordinary text is not taken as a question.
        bool domanda = false;
        foreach (var v in FormuleDiDomanda)
            if (fraseNormalizzata.Contains(v, StringComparison.Ordinal)) { domanda = true; break; }
        if (!domanda) return null;

        // La parola piu lunga vince: "scheda video" e non, per strada, "scheda
        // madre" o "uscheda": la radice si accetta dall'inizio di una parola sola.
        VoceHardware migliore = null; int lunghezza = 0;
        // Same rule as MappaApp.Riconosci: the longest root that starts a word wins, and on equal
        // length the part listed first in Pezzi wins. "che processore" outranks "processore", and
        // the riassunto entry has no words, so it is only ever returned through
        // Trova("riassunto").
        foreach (var v in Pezzi)
            foreach (var r in v.Parole)
                if (r.Length > lunghezza && MappaApp.ContieneParolaCheIniziaCon(fraseNormalizzata, r))
                { migliore = v; lunghezza = r.Length; }
        // Null when the phrase asks something but names no known part.
        return migliore;
    }

    /// <summary>
    /// Exact, case-sensitive match on Chiave. Null for an empty key or an unknown one.
    /// </summary>
    public static VoceHardware Trova(string chiave)
    {
        if (string.IsNullOrEmpty(chiave)) return null;
        foreach (var v in Pezzi)
            if (string.Equals(v.Chiave, chiave, StringComparison.Ordinal)) return v;
        return null;
    }

    /// <summary>
    /// Part keys in the order of Pezzi, riassunto last.
    /// </summary>
    public static IEnumerable<string> Chiavi()
    {
        foreach (var v in Pezzi) yield return v.Chiave;
    }

    /// <summary>I pezzi che so riconoscere, e in fondo il riassunto di tutto il PC.</summary>
    public static readonly VoceHardware[] Pezzi =
    {
        new VoceHardware("scheda-madre", "la scheda madre", "motherboard", "scheda-madre",
            new[] { "produttore", "modello", "bios-versione", "bios-data" },
            new[] { "scheda madre", "schede madri", "motherboard", "mainboard", "mobo", "bios" }),

        new VoceHardware("scheda-video", "la scheda video", "graphics card", "scheda-video",
            Array.Empty<string>(),
            new[] { "scheda video", "schede video", "scheda grafica", "gpu", "video card", "grafica" }),

        new VoceHardware("cpu", "il processore", "processor", "cpu",
            new[] { "modello", "produttore", "core-fisici", "core-logici", "frequenza-max" },
            new[] { "processore", "cpu", "che processore" }),

        // Le parole della memoria: "ram", "memoria", "memorie" e i "banchi".
        new VoceHardware("ram", "la memoria RAM", "memory (RAM)", "ram",
            Array.Empty<string>(),
            new[] { "ram", "memoria", "memorie", "banchi" },
            principale: "totale-installato"),

        new VoceHardware("dischi", "i dischi", "drives", "dischi",
            Array.Empty<string>(),
            new[] { "disco", "dischi", "hard disk", "ssd", "unita" },
            principale: "modello"),

        new VoceHardware("rete", "le schede di rete", "network adapters", "rete",
            Array.Empty<string>(),
            new[] { "scheda di rete", "schede di rete", "wifi", "ethernet", "adattatore di rete" }),

        new VoceHardware("windows", "il sistema operativo", "operating system", "windows",
            Array.Empty<string>(),
            new[] { "sistema operativo", "che windows", "quale windows", "versione di windows",
                    "build di windows" }),

        // Tutto il PC, non un pezzo: "che pc ho" non va per forza alla scheda madre.
        // E' l'unica voce che e' un riassunto, ed e' la stessa che con la sua sezione
        // risponde a "che hardware ho"/"che pc e questo": una riga sola.
        new VoceHardware("riassunto", "questo computer", "this computer", "", Array.Empty<string>(),
            Array.Empty<string>(), eUnRiassunto: true)
    };

    // Le robe da sapere davvero del computer: come si chiama, di che cosa e' fatto.
    // Sono le frasi che chiedono tutto il PC e non un pezzo solo.
    private static readonly string[] RiassuntoDellaMacchina = new[]
    {
        "che pc ho", "che pc e questo", "che pc sto usando", "che pc e",
        "che computer ho", "che computer e questo", "che computer sto usando",
        "quale pc ho", "quale computer ho", "che macchina ho",
        "che portatile ho", "che notebook ho",
        "che hardware ho", "che pezzi ho", "che pezzi monto",
        "com e fatto questo pc", "com e fatto il pc", "com e fatto questo computer",
        "come e fatto questo pc", "come e fatto il pc",
        "che caratteristiche ha", "le caratteristiche del pc", "caratteristiche di questo pc",
        "specifiche del pc", "scheda tecnica del pc",
        "dimmi le caratteristiche", "dimmi com e fatto", "cosa monta questo pc",
        "cosa monta il pc", "che roba monta"
    };

    // Le parole dello stato: chi le usa chiede come va il pezzo adesso, non
    // com'e' fatto. Molte si cercano come parola intera, con lo spazio davanti,
    // per non prenderle dentro un'altra parola.
    internal static readonly string[] ParoleDelloStato = new[]
    {
        " pien", " vuot", " liber", " occupat", " usa ", " usano ", " usat", " usand", " consum",
        " lent", " caric", " impegnat", " satur", " esaur", "che faccio", "cosa faccio", "come faccio",
        " sempre ", " adesso", " in questo momento", " al 100",
        "che fare"
    };

    // "che cosa e' l'hardware?" e "aprimi la scheda video" SONO la funzione
    // Hardware, e e' la funzione a dover rispondere, non il pezzo.
    private static readonly string[] FormuleDiNavigazione = new[]
    {
        "apri", "aprimi", "portami", "vai a", "vai al", "vai alla", "vai su", "vai nella", "mandami",
        "schermata", "pagina"
    };

    // "dove posso togliere cianfrusaglie" e' il discorso di Libera spazio: la
    // scheda video c'e, ma la domanda non e' sulle schede video.
    private static readonly string[] ParoleDelloScarto = new[]
    {
        "inutil", "spazzatura", "temporane", "da buttare", "da pulire",
        "robaccia", "cianfrusagl", "roba vecchia", "di scarto", "schifezze"
    };

    // Quello che chiedo quando parlo di una cosa: e' una domanda, senza questo
    // e un "scheda madre" dentro un paragrafo non sarebbe per forza una domanda.
    private static readonly string[] FormuleDiDomanda = new[]
    {
        "che ", "quale ", "qual e", "quanta", "quanto", "quanti", "quante", "dimmi", "mi dici",
        "sai dirmi", "com e fatto", "come e fatto", "che tipo", "ho io", "ce l ho", "monto", "monta",
        // "monitor" e "modello" bastano da sole a farne una domanda.
        "monitor", "modello"
    };
}
