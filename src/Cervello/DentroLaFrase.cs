using BraleTra.Helpers;

namespace BraleTra.Cervello;

/// <summary>
/// Trova, tra le voci date, quella il cui nome compare nella frase già normalizzata.
/// Di ogni nome conta la prima parola di almeno tre lettere presente nella frase:
/// vince la voce con la parola più lunga.
/// </summary>
internal static class DentroLaFrase
{
    /// <summary>
    /// Returns null for null voci or a blank phrase. The phrase must already be normalized, because
    /// names are run through Testo.Normalizza before Contains is called.
    /// </summary>
    internal static T? TrovaPerNome<T>(IEnumerable<T> voci, string fraseNormalizzata, Func<T, string> nomeDi)
        where T : class
    {
        if (voci is null || string.IsNullOrWhiteSpace(fraseNormalizzata))
            return null;

        T? trovata = null;
        var lunghezzaMigliore = 0;

        foreach (var voce in voci)
        {
            if (voce is null) continue;

            var nome = Testo.Normalizza(nomeDi(voce));
            // Names shorter than 3 characters after normalizing are skipped entirely.
            if (nome.Length < 3) continue;

            foreach (var parola in Testo.Parole(nome))
            {
                if (parola.Length < 3 || !fraseNormalizzata.Contains(parola, StringComparison.Ordinal))
                    continue;

                if (parola.Length > lunghezzaMigliore)
                {
                    trovata = voce;
                    lunghezzaMigliore = parola.Length;
                }
                // Only the first matching word of each name counts, even if a later word is
                // longer. Ties keep the earlier item, because the comparison is strict.
                break;
            }
        }

        return trovata;
    }
}
