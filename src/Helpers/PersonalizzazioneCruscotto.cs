namespace BraleTra.Helpers;

/// <summary>Il lavoro puro di ordine e chiavi dei blocchi del cruscotto, senza finestre né
/// pennelli e senza impostazioni.</summary>
public static class PersonalizzazioneCruscotto
{
    /// <summary>
    /// Le chiavi di una lista separata da virgole, nell'ordine di scrittura, senza spazi,
    /// senza voci vuote e senza ripetizioni (senza badare a maiuscole).
    /// </summary>
    public static List<string> Chiavi(string? salvato)
    {
        // The first spelling of a key is kept; later ones differing only in case are dropped.
        var visti = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var buoni = new List<string>();
        foreach (var grezza in (salvato ?? "").Split(','))
        {
            var chiave = grezza.Trim();
            if (chiave.Length > 0 && visti.Add(chiave)) buoni.Add(chiave);
        }
        return buoni;
    }

    /// <summary>
    /// Blank keys are dropped, so a round trip through Chiavi gives the same list.
    /// </summary>
    public static string Serializza(IEnumerable<string> chiavi)
        => string.Join(",", chiavi.Where(k => !string.IsNullOrWhiteSpace(k)));

    /// <summary>Le chiavi disponibili, nell'ordine salvato: quelle non salvate in fondo.
    /// Le chiavi salvate che non sono più disponibili si scartano.</summary>
    public static List<string> Ordina(IReadOnlyList<string> disponibili, string? ordineSalvato)
    {
        // Order comes from the saved text, set membership from the available keys; the saved
        // spelling is the one kept.
        var viste = new HashSet<string>(disponibili, StringComparer.OrdinalIgnoreCase);
        var risultato = new List<string>();
        foreach (var chiave in Chiavi(ordineSalvato))
            if (viste.Contains(chiave) && !risultato.Contains(chiave, StringComparer.OrdinalIgnoreCase))
                risultato.Add(chiave);
        // New keys, unknown to the saved order, follow in their available order.
        foreach (var chiave in disponibili)
            if (!risultato.Contains(chiave, StringComparer.OrdinalIgnoreCase))
                risultato.Add(chiave);
        return risultato;
    }

    /// <summary>Scambia con il vicino sopra o sotto e restituisce la lista; ai bordi resta
    /// com'è.</summary>
    public static List<string> Sposta(IReadOnlyList<string> ordine, string chiave, bool su)
    {
        var corrente = ordine.ToList();
        var indice = corrente.FindIndex(k => string.Equals(k, chiave, StringComparison.OrdinalIgnoreCase));
        // An unknown key returns an unchanged copy, never the input itself.
        if (indice < 0) return corrente;

        var altro = su ? indice - 1 : indice + 1;
        if (altro < 0 || altro >= corrente.Count) return corrente;

        (corrente[indice], corrente[altro]) = (corrente[altro], corrente[indice]);
        return corrente;
    }

    /// <summary>Il trascinamento non scambia: mette nella posizione indicata, e il resto si rimette in ordine.</summary>
    public static List<string> SpostaA(IReadOnlyList<string> ordine, string chiave, int nuovoIndice)
    {
        var corrente = ordine.ToList();
        var indice = corrente.FindIndex(k => string.Equals(k, chiave, StringComparison.OrdinalIgnoreCase));
        if (indice < 0) return corrente;

        var voce = corrente[indice];
        corrente.RemoveAt(indice);
        // The index is counted after removal and clamped: negative goes first, too large goes
        // last.
        corrente.Insert(Math.Max(0, Math.Min(nuovoIndice, corrente.Count)), voce);
        return corrente;
    }

    public static bool Nascosta(string? nascosteSalvate, string chiave)
        => Chiavi(nascosteSalvate).Contains(chiave, StringComparer.OrdinalIgnoreCase);

    /// <summary>La lista con la chiave aggiunta o tolta, pulita come la rende <see cref="Chiavi"/>.</summary>
    public static string ConNascosta(string? nascosteSalvate, string chiave, bool nascosta)
    {
        var buone = Chiavi(nascosteSalvate);
        var c = buone.Contains(chiave, StringComparer.OrdinalIgnoreCase);
        // Adding an existing key or removing a missing one still cleans the list.
        if (nascosta && !c) buone.Add(chiave);
        if (!nascosta && c) buone.RemoveAll(k => string.Equals(k, chiave, StringComparison.OrdinalIgnoreCase));
        return Serializza(buone);
    }
}
