using System;

namespace BraleTra.Helpers;

/// <summary>
/// Se un campo contiene il filtro, senza guardare al maiuscolo e al minuscolo.
///
/// Un filtro vuoto fa corrispondere ogni voce.
/// </summary>
public static class FiltroElenco
{
    public static bool Corrisponde(string? filtro, params string?[] campi)
    {
        // A filter of only spaces counts as empty and matches everything.
        var f = (filtro ?? "").Trim();
        if (f.Length == 0) return true;
        // A null array of fields matches nothing, but only when a filter is set.
        if (campi is null) return false;
        foreach (var campo in campi)
            if (!string.IsNullOrEmpty(campo)
                && campo.Contains(f, StringComparison.CurrentCultureIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// La nota che dice quante voci corrispondono al filtro; vuota senza filtro.
    /// </summary>
    public static string Nota(string? filtro, int quante, int totale)
    {
        var f = (filtro ?? "").Trim();
        if (f.Length == 0)
            return "";
        if (quante == 0)
            return Loc.T("Nessuna voce corrisponde a “{0}”, nemmeno fra i componenti di sistema.", "No entry matches “{0}”, not even among the system components.", f);
        if (quante == 1)
            return Loc.T("1 voce su {1} corrisponde a “{0}” (la ricerca guarda anche nella sezione di sistema).", "1 entry out of {1} matches “{0}” (the search also looks in the system section).", f, totale);
        // In both languages {2} is the match count and {1} is the total.
        return Loc.T("{2} voci su {1} corrispondono a “{0}” (la ricerca guarda anche nella sezione di sistema).", "{2} entries out of {1} match “{0}” (the search also looks in the system section).", f, totale, quante);
    }
}
