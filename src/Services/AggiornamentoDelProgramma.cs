namespace BraleTra.Services;

/// <summary>
/// Sa se una voce di un elenco di aggiornamenti è <b>lo stesso</b> programma di una voce di avvio.
/// </summary>
public static class AggiornamentoDelProgramma
{
    /// <summary>La voce dell'elenco che corrisponde al prodotto o all'eseguibile, oppure null.
    /// <para>Eguaglianza prima, contenimento di parola intera dopo: «7-Zip 23.01 (x64)» aggiorna «7-Zip».</para></summary>
    public static UpdateItem? Trova(IEnumerable<UpdateItem>? lista, string? prodotto, string? programma)
    {
        // Every exact match across the whole list is tried before any word match, so an exact hit
        // later in the list beats a partial hit earlier.
        if (lista == null) return null;
        var p = (programma ?? "").Trim().ToLowerInvariant();
        // The executable name is compared without its extension, so "7z.exe" is compared as "7z".
        if (p.EndsWith(".exe", StringComparison.Ordinal)) p = p[..^4];
        p = p.Trim();
        var q = (prodotto ?? "").Trim().ToLowerInvariant();

        foreach (var u in lista)
        {
            var nome = (u.Name ?? "").Trim().ToLowerInvariant();
            var id = (u.Id ?? "").Trim().ToLowerInvariant();
            // Azure.CLI → «cli»: la parte dopo l'ultimo punto.
            var famiglia = id.Contains('.') ? id[(id.LastIndexOf('.') + 1)..] : id;
            // Names shorter than three characters are never matched exactly, which keeps very
            // short values from matching.
            if (q.Length >= 3 && (string.Equals(nome, q, StringComparison.Ordinal) || string.Equals(id, q, StringComparison.Ordinal) || string.Equals(famiglia, q, StringComparison.Ordinal))) return u;
            if (p.Length >= 3 && (string.Equals(nome, p, StringComparison.Ordinal) || string.Equals(id, p, StringComparison.Ordinal) || string.Equals(famiglia, p, StringComparison.Ordinal))) return u;
        }
        foreach (var u in lista)
        {
            var nome = (u.Name ?? "").Trim().ToLowerInvariant();
            // Containment is checked in both directions, so either the update name or the program
            // name may be the longer one.
            if (ContieneLaParola(nome, q) || ContieneLaParola(q, nome)) return u;
            if (ContieneLaParola(nome, p) || ContieneLaParola(p, nome)) return u;
        }
        return null;
    }

    /// <summary>Ricerca di parola intera: mai dentro un'altra parola. "git" non è contenuto in "gitlab", perché lì non è una parola.</summary>
    public static bool ContieneLaParola(string dove, string parola)
    {
        // Words shorter than four characters never match, stricter than the three-character rule
        // for exact matches.
        if (string.IsNullOrEmpty(dove) || string.IsNullOrEmpty(parola) || parola.Length < 4) return false;
        for (int i = 0; ; )
        {
            var at = dove.IndexOf(parola, i, StringComparison.Ordinal);
            if (at < 0) return false;
            var primoConfine = at == 0 || !char.IsLetterOrDigit(dove[at - 1]);
            var fine = at + parola.Length;
            var secondoConfine = fine >= dove.Length || !char.IsLetterOrDigit(dove[fine]);
            if (primoConfine && secondoConfine) return true;
            // The search restarts one character later, so a hit inside a word does not hide a
            // whole-word hit further on.
            i = at + 1;
        }
    }
}
