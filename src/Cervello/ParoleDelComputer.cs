/*
 * Recognizes plain questions about a computer term or mechanism and returns the matching entry
 * from a fixed table. Riconosci and RiconosciMeccanismo both go through Cerca, each with its own
 * list of opening formulas. Cerca normalizes the sentence, lets SenzaLaFormula cut off a leading
 * formula and one following article, then compares what is left with the words of entries of the
 * requested kind. ELaParolaEBasta and ELUnaDomandaIntera reuse these pieces to tell whether the
 * whole sentence is nothing but such a question. No state is kept between calls.
 */
using System;
using BraleTra.Helpers;

namespace BraleTra.Cervello;

/// <summary>
/// Le parole tecniche che la chat spiega in chiaro ("cos'è la RAM?") e i meccanismi del
/// computer ("come funziona la memoria virtuale?"). Una parola si riconosce quando la frase
/// la chiede ("cos'è", "cosa vuol dire", "a cosa serve") o quando è la frase intera.
/// </summary>
internal static class ParoleDelComputer
{
    /// <summary>Le formule che chiedono che cos'è una cosa; la più lunga va per prima.</summary>
    private static readonly string[] FormuleDellaDefinizione =
    {
        "che cosa vuol dire", "cosa vuol dire", "che vuol dire", "che cosa significa", "cosa significa",
        "che cosa e", "che cos e", "cos e", "cosa e", "a cosa serve", "a che serve", "cosa fa", "spiegami",
    };

    /// <summary>Le formule che chiedono come funziona, o perché succede, una cosa.</summary>
    private static readonly string[] FormuleDelMeccanismo =
    {
        "come funziona", "come funzionano", "come mai", "perche", "in che modo",
    };

    /// <summary>Gli articoli che possono stare fra la formula e la parola.</summary>
    private static readonly string[] Articoli = { "il", "lo", "la", "l", "i", "gli", "le", "un", "una", "uno" };

    /// <summary>
    /// Voci is expression-bodied, so every read builds a new array and evaluates its Loc.T texts
    /// again, including once per call of Cerca and ELaParolaEBasta. Entries are tried in array
    /// order and the first match wins. A word may appear in more than one entry, as "ram" does here
    /// and in "memoria-funziona", because EUnMeccanismo keeps definitions and mechanisms apart.
    /// </summary>
    public static VoceParola[] Voci =>
    [
        new("ram", ["ram", "memoria ram"],
            Loc.T("La RAM è la memoria di lavoro: ci stanno i programmi aperti e i file su cui stai lavorando, e si svuota quando spegni.",
                  "RAM is the working memory: it holds the open programs and the files you're working on, and it empties when you turn off."),
            Loc.T("Quando si riempie il computer comincia a usare il disco al suo posto, e lì rallenta davvero.",
                  "When it fills up the computer starts using the drive in its place, and that's when it really slows down.")),
        new("cpu", ["cpu", "processore"],
            Loc.T("Il processore è il pezzo che fa i calcoli: ogni cosa che il computer fa passa da lì.",
                  "The processor is the part that does the calculations: everything the computer does goes through it."),
            Loc.T("Se resta a lungo vicino al 100% qualche programma lo sta tenendo occupato, e tutto il resto aspetta.",
                  "If it stays near 100% for a long time some program is keeping it busy, and everything else waits.")),
        new("ssd", ["ssd", "disco a stato solido"],
            Loc.T("Un SSD è un disco senza parti che girano: legge e scrive molto più in fretta di un disco meccanico.",
                  "An SSD is a drive with no spinning parts: it reads and writes much faster than a mechanical drive."),
            Loc.T("Non va deframmentato: Windows gli manda il TRIM da solo, e basta quello.",
                  "It doesn't need defragmenting: Windows sends it TRIM on its own, and that's all it needs.")),
        new("hdd", ["hdd", "hard disk", "disco meccanico"],
            Loc.T("Un disco meccanico tiene i dati su piatti che girano: è capiente ed economico, ma lento rispetto a un SSD.",
                  "A mechanical drive keeps data on spinning platters: it's roomy and cheap, but slow compared to an SSD."),
            Loc.T("È il pezzo che più spesso rende lento un computer vecchio, e quello che si consuma col tempo.",
                  "It's the part that most often makes an old computer slow, and the one that wears out over time.")),
        new("driver", ["driver"],
            Loc.T("Un driver è il programmino che insegna a Windows a usare un pezzo del computer: la scheda video, la stampante, il Wi-Fi.",
                  "A driver is the small program that teaches Windows how to use a part of the computer: the graphics card, the printer, the Wi-Fi."),
            Loc.T("Quello giusto viene dal sito del produttore del pezzo, non da siti di \"aggiornamento driver\".",
                  "The right one comes from the part maker's website, not from \"driver updater\" sites.")),
        new("cache", ["cache"],
            Loc.T("La cache è una scorta di file che un programma tiene da parte per essere più veloce la volta dopo.",
                  "A cache is a stock of files a program keeps aside to be faster next time."),
            Loc.T("Si può cancellare senza perdere niente: il programma la ricrea da solo, all'inizio un po' più lento.",
                  "It can be deleted without losing anything: the program recreates it on its own, a little slower at first.")),
        new("firewall", ["firewall"],
            Loc.T("Il firewall è il filtro che decide quali collegamenti di rete possono entrare e uscire dal computer.",
                  "The firewall is the filter that decides which network connections may come into and go out of the computer."),
            Loc.T("Quello di Windows basta: va lasciato acceso.", "Windows' own one is enough: leave it on.")),
        new("punto-ripristino", ["punto di ripristino", "punti di ripristino"],
            Loc.T("Un punto di ripristino è una fotografia delle impostazioni di Windows e dei programmi installati, a cui si può tornare.",
                  "A restore point is a snapshot of Windows settings and installed programs that you can go back to."),
            Loc.T("Non salva i tuoi file: per quelli serve il backup.", "It doesn't save your files: for those you need the backup.")),
        new("trim", ["trim"],
            Loc.T("Il TRIM è il modo in cui Windows dice all'SSD quali blocchi non servono più, così resta veloce.",
                  "TRIM is how Windows tells the SSD which blocks aren't needed any more, so it stays fast."),
            ""),
        new("file-di-paging", ["file di paging", "memoria virtuale", "pagefile"],
            Loc.T("La memoria virtuale è un pezzo di disco che Windows usa come memoria quando la RAM finisce.",
                  "Virtual memory is a piece of the drive that Windows uses as memory when RAM runs out."),
            Loc.T("Va lasciata gestire a Windows.", "Leave it to Windows to manage.")),

        new("rallenta-col-tempo", ["rallenta col tempo", "rallenta con il tempo", "diventa lento col tempo", "diventa piu lento col tempo"],
            Loc.T("Col tempo si aggiungono programmi che partono da soli, file che riempiono il disco e servizi che lavorano in sottofondo: nessuno da solo pesa, tutti insieme sì.",
                  "Over time programs that start on their own, files that fill the drive and background services pile up: none of them weighs much alone, together they do."),
            Loc.T("Si recupera togliendo dall'avvio quello che non serve e liberando spazio: non serve reinstallare Windows.",
                  "It's won back by taking what isn't needed out of startup and freeing up space: there's no need to reinstall Windows."), true),
        new("memoria-funziona", ["memoria", "ram"],
            Loc.T("I programmi aperti stanno in memoria; quando non ci stanno più, Windows sposta su disco quelli che usi meno, e riprenderli costa tempo.",
                  "Open programs live in memory; when they no longer fit, Windows moves the ones you use least to the drive, and getting them back takes time."),
            Loc.T("Per questo con tanti programmi aperti il computer sembra piantarsi quando passi dall'uno all'altro.",
                  "That's why with many programs open the computer seems to freeze when you switch from one to another."), true),
    ];

    /// <summary>La parola chiesta, se la frase ne chiede una; null altrimenti.</summary>
    public static VoceParola? Riconosci(string frase) => Cerca(frase, FormuleDellaDefinizione, false);

    /// <summary>Il meccanismo chiesto ("come funziona…", "perché…"); null altrimenti.</summary>
    public static VoceParola? RiconosciMeccanismo(string frase) => Cerca(frase, FormuleDelMeccanismo, true);

    /// <summary>Vero se la frase è soltanto una parola tecnica della tabella, con o senza la formula.</summary>
    public static bool ELaParolaEBasta(string normalizzato)
    {
        // The input is expected to be normalized already, since nothing here normalizes it. Only
        // the definition formulas are stripped, so "cos e un ssd" leaves "ssd".
        string resto = SenzaLaFormula(normalizzato, FormuleDellaDefinizione);
        // Only definition entries count, and only by exact equality with one of their words. So
        // "ssd" and "cos e un ssd" give true, while "ssd lento" gives false because "ssd lento" is
        // not a listed word.
        foreach (var v in Voci)
            if (!v.EUnMeccanismo && Array.IndexOf(v.Parole, resto) >= 0) return true;
        return false;
    }

    /// <summary>Vero se la frase intera è una sola domanda su una parola o un meccanismo.</summary>
    public static bool ELUnaDomandaIntera(string normalizzato) =>
        Riconosci(normalizzato) != null || RiconosciMeccanismo(normalizzato) != null;

    private static VoceParola? Cerca(string frase, string[] formule, bool meccanismo)
    {
        // Null becomes empty, and trimming after normalizing lets a blank sentence stop at the
        // next check.
        string n = Testo.Normalizza(frase ?? "").Trim();
        if (n.Length == 0) return null;
        // Because n is already trimmed and SenzaLaFormula returns its input trimmed, resto equal
        // to n means no formula was found at the start.
        string resto = SenzaLaFormula(n, formule);
        // Una parola da sola vale come domanda; un meccanismo va chiesto con la sua formula.
        if (resto == n && meccanismo) return null;
        foreach (var v in Voci)
        {
            // Entries of the other kind are skipped, so a definition question about "ram" can
            // never return the memory mechanism entry.
            if (v.EUnMeccanismo != meccanismo) continue;
            // Without a formula, the whole remainder must equal a word. With a formula, the word
            // may also appear anywhere inside the remainder as whole words, because padding both
            // sides with spaces blocks partial matches inside longer words. For example, "come
            // funziona la memoria del computer" leaves "memoria del computer". That contains "
            // memoria ", so the "memoria-funziona" entry is returned.
            foreach (var p in v.Parole)
                if (resto == p || (resto != n && (" " + resto + " ").Contains(" " + p + " ", StringComparison.Ordinal)))
                    return v;
        }
        return null;
    }

    /// <summary>La frase senza la formula iniziale e senza l'articolo che la segue.</summary>
    private static string SenzaLaFormula(string n, string[] formule)
    {
        n = (n ?? "").Trim();
        foreach (var f in formule)
        {
            // The formula must be followed by a space. A sentence that is only the formula, or
            // that has it somewhere other than the start, therefore comes back unchanged. Formulas
            // are tried in array order, and the first one that fits is used.
            if (!n.StartsWith(f + " ", StringComparison.Ordinal)) continue;
            string resto = n.Substring(f.Length).Trim();
            int spazio = resto.IndexOf(' ');
            // spazio > 0 means at least two words remain, and only then is a leading article
            // dropped, never more than one. For example, "cos e la ram" becomes "la ram" and then
            // "ram". "cos e la" stays "la" because no further word follows.
            if (spazio > 0 && Array.IndexOf(Articoli, resto[..spazio]) >= 0) resto = resto[(spazio + 1)..];
            return resto;
        }
        // With no formula matched, the trimmed input is returned. Callers use equality with what
        // they passed to tell that nothing was stripped.
        return n;
    }
}
