using System;
using System.Collections.Generic;
using BraleTra.Helpers;
using BraleTra.Models;
using BraleTra.Services;

namespace BraleTra.Services;

/// <summary>
/// PagineProduttori — quando un dispositivo ha bisogno di un driver, dove lo mandiamo a scaricare?
///
/// Per la scheda video si indica la pagina di chi ha fatto il chip. Per il resto si indica la pagina di
/// supporto ufficiale del produttore del computer, se è dichiarato davvero e lo conosciamo.
/// Senza un indirizzo sicuro non se ne inventa uno: si dice soltanto cosa cercare.
/// </summary>
public static class PagineProduttori
{
    private sealed class Voce(string Nome, string Url, params string[] Parole)
    {
        public string Nome { get; } = Nome;
        public string Url { get; } = Url;
        /// <summary>In minuscolo; confrontate con un testo fatto dalla descrizione del dispositivo e dal produttore che sta nel driver.</summary>
        public string[] Parole { get; } = Parole;
    }

    // Scheda video — dove sta chi ha fatto il chip.
    private static readonly Voce[] SchedeVideo =
    [
        new("NVIDIA", "https://www.nvidia.com/it-it/drivers/",                  "nvidia", "geforce", "quadro", "rtx", "gtx"),
        new("AMD",    "https://www.amd.com/en/support/download/drivers.html",   "amd", "radeon", "ati "),
        new("Intel",  "https://www.intel.com/content/www/us/en/download-center/home.html", "intel"),
    ];

    // Computer "di marca" e schede madri — la pagina di supporto ufficiale.
    private static readonly Voce[] Computer =
    [
        new("Gigabyte",       "https://www.gigabyte.com/Support",                                    "gigabyte", "giga-byte"),
        new("ASUS",           "https://www.asus.com/it/support/",                                    "asus", "asustek"),
        new("MSI",            "https://it.msi.com/support",                                          "msi", "micro-star"),
        new("ASRock",         "https://www.asrock.com/support/index.asp",                            "asrock"),
        new("Dell",           "https://www.dell.com/support/home/it-it",                             "dell", "alienware"),
        new("HP",             "https://support.hp.com/it-it/drivers",                                "hp", "hewlett", "compaq"),
        new("Lenovo",         "https://support.lenovo.com/it/it",                                    "lenovo", "thinkpad", "thinkcentre"),
        new("Acer",           "https://www.acer.com/it-it/support",                                  "acer", "predator"),
        new("Samsung",        "https://www.samsung.com/it/support/",                                 "samsung"),
        new("Microsoft Surface", "https://support.microsoft.com/it-it/surface/scaricare-i-driver-e-il-firmware-per-surface-09bb2e09-2a4b-cb69-0951-078a7739e120", "surface"),
        new("Fujitsu",        "https://support.ts.fujitsu.com",                                      "fujitsu"),
        new("Razer",          "https://mysupport.razer.com",                                         "razer"),
        new("Huawei",         "https://consumer.huawei.com/it/support/",                             "huawei"),
    ];

    /// <summary>Frasi con cui certe schede scrivono "nessuno": non indicano nessun produttore.</summary>
    private static readonly string[] FrasiDiRiempimento =
    [
        "system manufacturer", "to be filled", "o.e.m.", "default string", "not applicable",
        "not specified", "chassis manufacture", "no enclosure",
    ];

    /// <summary>Parole che dicono che il produttore NON c'è, confrontate con l'intero nome.</summary>
    private static readonly string[] ParoleVuote = ["oem", "none", "unknown", "standard", "empty", "n/a", "na", "-", ".", "?"];

    /// <summary>
    /// Il nome che una scheda ha lasciato dice di chi è il computer, oppure no.
    /// </summary>
    public static bool ProduttoreUtile(string nome)
    {
        // Null becomes empty and case is folded, so the checks below see one form; anything
        // shorter than two characters after trimming is treated as no maker.
        var t = (nome ?? "").Trim().ToLowerInvariant();
        if (t.Length < 2) return false;
        foreach (var vuota in ParoleVuote)
            if (t == vuota) return false;
        foreach (var frase in FrasiDiRiempimento)
            if (t.Contains(frase, StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>
    /// Dove mandare a scaricare il driver di questo dispositivo.
    /// `produttoreDriver` è il produttore scritto nel pacchetto del driver.
    /// </summary>
    public static PaginaProduttore Per(string? componente, string? dispositivo, string? produttoreDriver,
                                       string? produttorePc, string? modelloPc)
    {
        var gruppo = (componente ?? "").Trim();
        // Device description and driver maker are joined with a space, so a keyword can match in
        // either; the space also stops the end of one fusing with the start of the other.
        var cosa   = ((dispositivo ?? "") + " " + (produttoreDriver ?? "")).ToLowerInvariant();

        // ── Scheda video: la pagina di chi ha fatto il chip invece del costruttore di questo computer. ──
        if (gruppo == "video")
        {
            // Only for the "video" group; if no chip maker matches, flow falls through to the
            // computer maker lookup below.
            var v = Trova(SchedeVideo, cosa);
            if (v != null)
                return new PaginaProduttore
                {
                    Nome       = v.Nome,
                    Url        = v.Url,
                    DoveCercare = $"Pagina driver ufficiale di {v.Nome}" +
                                  (string.IsNullOrWhiteSpace(dispositivo) ? "" : $": cerca {dispositivo.Trim()}") + ".",
                };
        }

        var produttore = (produttorePc ?? "").Trim();
        var modello    = (modelloPc ?? "").Trim();
        // Computed once because it decides both the lookup and the wording of the fallback.
        var utile      = ProduttoreUtile(produttore);

        if (utile)
        {
            // The declared maker is matched against the Computer table, so "ASUSTeK Computer Inc."
            // hits ASUS through "asus".
            var pc = Trova(Computer, produttore.ToLowerInvariant());
            if (pc != null)
                return new PaginaProduttore
                {
                    Nome        = pc.Nome,
                    Url         = pc.Url,
                    DoveCercare = $"Pagina supporto ufficiale di {pc.Nome}" +
                                  (modello.Length > 0 ? $": cerca il modello {modello}" : "") + ".",
                };
        }

        // Nessun indirizzo sicuro: si dice soltanto cosa cercare.
        var ricerca = utile
            ? (produttore + (modello.Length > 0 ? " " + modello : "") + " driver").Trim()
            : ((dispositivo ?? "").Trim() + " driver").Trim();
        // Url stays empty here: no address is ever produced outside the two tables.
        return new PaginaProduttore
        {
            Nome = utile ? produttore : "",
            Url  = "",
            DoveCercare = ricerca.Length > 7
                ? $"Non ho un indirizzo sicuro per questo produttore, e non me lo invento: parti dal sito ufficiale del produttore e cerca \"{ricerca}\"."
                : "Non riesco a capire di chi sia questo computer, quindi non so indicarti un sito: il driver si scarica dal sito di chi ha fatto il computer o la scheda madre.",
        };
    }

    /// <summary>L'indirizzo è uno di quelli di queste tabelle?</summary>
    public static bool Nostra(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        // Exact ordinal comparison: a URL differing only in case or a trailing slash is not
        // recognised.
        foreach (var v in SchedeVideo) if (string.Equals(v.Url, url, StringComparison.Ordinal)) return true;
        foreach (var c in Computer)    if (string.Equals(c.Url, url, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>Ogni indirizzo delle tabelle, prima le schede video e poi i computer.</summary>
    public static IEnumerable<string> TuttiGliIndirizzi
    {
        get
        {
            // Order is fixed: video-card addresses first, then computer addresses, each in table
            // order.
            foreach (var v in SchedeVideo) yield return v.Url;
            foreach (var c in Computer)    yield return c.Url;
        }
    }

    private static Voce? Trova(Voce[] tabella, string testo)
    {
        // Blank text never matches, even though every table has keywords.
        if (string.IsNullOrWhiteSpace(testo)) return null;
        // First matching entry in table order wins, so earlier entries take priority when a text
        // holds keywords of two makers.
        foreach (var voce in tabella)
            foreach (var parola in voce.Parole)
                if (parola.Length <= 2 ? ParolaIntera(testo, parola) : testo.Contains(parola, StringComparison.Ordinal))
                    return voce;
        return null;
    }

    private static bool ParolaIntera(string testo, string parola)
    {
        var da = 0;
        while (true)
        {
            var i = testo.IndexOf(parola, da, StringComparison.Ordinal);
            if (i < 0) return false;
            // A match counts only if bounded by non-alphanumerics or the ends of the text.
            var prima = i == 0 || !char.IsLetterOrDigit(testo[i - 1]);
            var dopo  = i + parola.Length >= testo.Length || !char.IsLetterOrDigit(testo[i + parola.Length]);
            if (prima && dopo) return true;
            // Retry one character further on, so a later standalone occurrence is still found
            // after an embedded one.
            da = i + 1;
        }
    }
}

/// <summary>Parole con cui compaiono gli stati: da qui vanno tutti i conteggi e i riepiloghi della finestra Diagnostica.</summary>
public static class ParoleDegliStati
{
    public static string NellaNorma    => Loc.T("OK", "OK");
    public static string DaControllare => Loc.T("Da controllare", "Needs checking");
    public static string DaSistemare   => Loc.T("Da sistemare", "Needs fixing");
    public static string NonLetto      => Loc.T("Non letto", "Not read");
    public static string DaSapere      => Loc.T("Da sapere", "Good to know");

    /// <summary>"da controllare", minuscolo — per le frasi.</summary>
    public static string DaControllareInFrase => Loc.T("da controllare", "to check");

    /// <summary>
    /// Any unknown level, including empty, maps to "Not read".
    /// </summary>
    public static string Parola(string livello) => livello switch
    {
        "ok"            => NellaNorma,
        "da-guardare"   => DaControllare,
        "da-sistemare"  => DaSistemare,
        "informazione"  => DaSapere,
        _               => NonLetto,
    };

    public static string ConteggioDaControllare(int n) => Loc.N(n, "{0} da controllare", "{0} da controllare", "{0} needs checking", "{0} need checking");
    public static string ConteggioDaSapere(int n) => Loc.N(n, "{0} da sapere", "{0} da sapere", "{0} good to know", "{0} good to know");

    /// <summary>
    /// Il riepilogo di un gruppo, per esempio "1 da sistemare, 2 da controllare".
    /// Se tutto è a posto dice solo «OK», oppure «N OK, M da sapere» quando c'è qualcosa da sapere.
    /// </summary>
    public static string RiepilogoDelGruppo(int aPosto, int daSapere, int daGuardare, int daSistemare)
    {
        // All counters at zero means nothing has been read yet, not that all is well.
        if (aPosto + daSapere + daGuardare + daSistemare == 0) return Loc.T("in lettura", "reading");

        var r = new List<string>();
        // Order is fixed: things to fix, then to check, then to know.
        if (daSistemare > 0) r.Add(ConteggioDaSistemare(daSistemare));
        if (daGuardare  > 0) r.Add(ConteggioDaControllare(daGuardare));

        if (r.Count == 0)                                              // tutto a posto
            return daSapere == 0 ? Loc.T("OK", "OK") : $"{Loc.T("{0} OK", "{0} OK", aPosto)}, {ConteggioDaSapere(daSapere)}";

        if (daSapere > 0) r.Add(ConteggioDaSapere(daSapere));
        return string.Join(", ", r);
    }

    public static string ParolaInFrase(string livello)
    {
        var p = Parola(livello);
        // "OK" keeps its capitals in a sentence; every other word is lowered.
        return p == "OK" ? p : p.ToLowerInvariant();
    }
    /// <summary>"N da sistemare", al singolare o al plurale secondo il numero.</summary>
    public static string ConteggioDaSistemare(int n) => Loc.N(n, "{0} da sistemare", "{0} da sistemare", "{0} needs fixing", "{0} need fixing");

    /// <summary>"1 cosa da controllare" oppure "N cose da controllare".</summary>
    public static string CoseDaControllare(int n) =>
        n == 1 ? Loc.T("1 cosa da controllare", "1 needs checking") : Loc.T("{0} cose da controllare", "{0} need checking", n);

    /// <summary>La frase breve delle pastiglie, per esempio «1 da sistemare, 2 da controllare».</summary>
    public static string RiepilogoDelConto(int daSistemare, int daControllare)
        => daSistemare > 0 && daControllare > 0
               ? ConteggioDaSistemare(daSistemare) + ", " + ConteggioDaControllare(daControllare)
               : daSistemare > 0 ? ConteggioDaSistemare(daSistemare) : PastigliaDelConto(daControllare);

    /// <summary>
    /// A negative count yields an empty string, so the pill can be hidden.
    /// </summary>
    public static string PastigliaDelConto(int quante)
        => quante  < 0 ? "" : quante == 0 ? Loc.T("Niente da controllare", "Nothing needs checking") : CoseDaControllare(quante);

    /// <summary>
    /// The total includes the items to fix; e.g. total 5 with 2 to fix gives "2 da sistemare, 3 da
    /// controllare".
    /// </summary>
    public static string PastigliaDelConto(int totale, int daSistemare)
        => totale <= 0 ? PastigliaDelConto(totale) : RiepilogoDelConto(daSistemare, totale - daSistemare);

    public static string AreeDaControllare(int n) =>
        n == 1 ? Loc.T("1 area da controllare", "1 area needs checking") : Loc.T("{0} aree da controllare", "{0} areas need checking", n);
}
