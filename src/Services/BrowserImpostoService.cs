using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Che cosa è stato imposto a un browser.
/// </summary>
public enum CosaImposta { Estensione, Ricerca, PaginaIniziale }

/// <summary>
/// Una cosa imposta a un browser: a quale browser, di che tipo, dove sta scritta
/// e con quale valore.
/// </summary>
public sealed class CriterioBrowser
{
    public string Browser { get; set; } = "";
    public CosaImposta Cosa { get; set; }
    public string Radice { get; set; } = "";
    public string Chiave { get; set; } = "";
    public string Valore { get; set; } = "";
    /// <summary>Il dato così come sta scritto.</summary>
    public string Dato { get; set; } = "";
    /// <summary>Il nome da mostrare.</summary>
    public string Nome { get; set; } = "";
}

/// <summary>
/// Quel che si è letto sulle politiche imposte ai browser.
/// </summary>
public sealed class FattiBrowserImposto
{
    /// <summary>
    /// Se il PC è gestito da un'organizzazione; null quando non si sa.
    /// </summary>
    public bool? PcGestito { get; set; }

    /// <summary>Vero quando la lettura è riuscita.</summary>
    public bool Letti { get; set; } = true;

    public List<CriterioBrowser> Criteri { get; set; } = new();
}

/// <summary>
/// Le regole sulle impostazioni imposte ai browser, decise qui senza leggere il registro.
/// </summary>
public static class BrowserImposto
{
    /// <summary>
    /// Si possono togliere solo se la lettura è riuscita, il PC non è gestito da
    /// un'organizzazione e c'è almeno una cosa imposta.
    /// </summary>
    public static bool SiPuoTogliere(FattiBrowserImposto? f) =>
        f is { Letti: true, PcGestito: false } && f.Criteri.Count > 0;

    /// <summary>
    /// La voce del controllo, con le cose imposte raggruppate per browser e per tipo;
    /// null se la lettura non è riuscita o il PC non risulta non gestito.
    /// </summary>
    public static VoceControllo? Voce(FattiBrowserImposto? f)
    {
        // When the managed state is unknown, no entry is shown at all, not even an "ok" one.
        if (f is not { Letti: true, PcGestito: false }) return null;
        string area = Loc.T("Sicurezza", "Security");
        string titolo = Loc.T("Browser", "Browser");
        if (f.Criteri.Count == 0)
            return new VoceControllo
            {
                Area = area,
                Titolo = titolo,
                Gravita = "ok",
                Esito = Loc.T("Nessuna estensione o ricerca imposta ai browser.", "No extension or search imposed on the browsers."),
                Perche = Loc.T("Le impostazioni dei browser le decidi tu. Letto da Windows.", "You decide the browser settings. Read from Windows.")
            };
        // Settings are grouped by browser and type. Repeated display names within a group are
        // shown once.
        List<string> pezzi = f.Criteri
            .GroupBy(c => (c.Browser, c.Cosa))
            .Select(g => Pezzo(g.Key.Browser, g.Key.Cosa, g.Select(c => c.Nome).Distinct().ToList()))
            .ToList();
        return new VoceControllo
        {
            Area = area,
            Titolo = titolo,
            Gravita = "verifica",
            Esito = f.Criteri.Count == 1
                ? Loc.T("Un programma ha imposto un'impostazione al browser.", "A program imposed a setting on the browser.")
                : Loc.T("Un programma ha imposto {0} impostazioni ai browser.", "A program imposed {0} settings on the browsers.", f.Criteri.Count),
            Perche = ElencoDiFrasi.Unisci(pezzi) + ". " +
                Loc.T("Il browser non lascia cambiarle. Se nessuno l'ha voluto, è il segno tipico dei programmi indesiderati.", "The browser doesn't let you change them. If nobody wanted it, it's a typical sign of unwanted programs."),
            Risoluzione = "browser.togli-imposte"
        };
    }

    /// <summary>Una frase per un browser e un tipo di cosa imposta, con al più tre nomi.</summary>
    static string Pezzo(string browser, CosaImposta cosa, List<string> nomi)
    {
        // For example, with 5 names the text shows the first three plus " and 2 more".
        string elenco = string.Join(", ", nomi.Take(3)) + (nomi.Count > 3 ? Loc.T(" e altre {0}", " and {0} more", nomi.Count - 3) : "");
        return cosa switch
        {
            CosaImposta.Estensione => nomi.Count == 1
                ? Loc.T("{0}: l'estensione {1} è installata d'obbligo", "{0}: the extension {1} is force-installed", browser, elenco)
                : Loc.T("{0}: {1} estensioni installate d'obbligo ({2})", "{0}: {1} force-installed extensions ({2})", browser, nomi.Count, elenco),
            CosaImposta.Ricerca => Loc.T("{0}: la ricerca va su {1}", "{0}: search goes to {1}", browser, elenco),
            _ => Loc.T("{0}: la pagina iniziale è {1}", "{0}: the start page is {1}", browser, elenco),
        };
    }

    /// <summary>Di un indirizzo solo il nome del sito: "https://sito.example/pagina" resta "sito.example". Se non è un indirizzo, torna com'è stato scritto.</summary>
    public static string Sito(string indirizzo)
    {
        string pulito = (indirizzo ?? "").Trim();
        // Relative text, or an address with no host, comes back trimmed but otherwise as written.
        return Uri.TryCreate(pulito, UriKind.Absolute, out var u) && !string.IsNullOrEmpty(u.Host)
            ? u.Host
            : pulito;
    }

    /// <summary>
    /// Il codice dell'estensione in una voce di tipo <c>codice;indirizzo</c>: la parte prima del punto e virgola.
    /// </summary>
    public static string CodiceEstensione(string dato)
    {
        // Null gives "", and text with no semicolon comes back whole, only trimmed.
        return (dato ?? "").Split(';')[0].Trim();
    }
}
