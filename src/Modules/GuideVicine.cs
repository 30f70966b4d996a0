using System;
using System.Collections.Generic;
using System.Linq;

namespace BraleTra.Modules;

/// <summary>
/// Guide vicine: data una guida, propone fino a tre altre guide affini.
///
/// <para>Il tema di una guida è dedotto dal suo contenuto nel catalogo: il titolo, le parole
/// rapide, i passi che contengono il rimando, le destinazioni dei passi e il tipo di esecuzione.</para>
///
/// <para>La vicinanza di due guide è la somma dei pesi IDF dei temi che condividono: le parole
/// presenti in quasi ogni guida pesano quasi zero, quelle rare pesano molto.</para>
/// </summary>
public static class GuideVicine
{
    /// <summary>Lunghezza massima della radice dopo la stemmatura leggera.</summary>
    internal const int Radice = 6;

    /// <summary>Punteggio minimo di vicinanza (somma dei pesi IDF dei temi condivisi) perché
    /// una guida sia proposta come vicina.</summary>
    internal const double Soglia = 3.5;

    /// <summary>Formula di rimando a un'altra guida, tolta dal testo dei passi prima di
    /// estrarne i temi.</summary>
    internal const string Rimando = "guida apposta";

    /// <summary>Tetto di guide vicine proposte.</summary>
    internal const int Massimo = 3;

    /// <summary>Le guide vicine alla guida data, le più simili prima, fino a tre. Senza una guida
    /// di riferimento (null) o con meno di due guide nel catalogo restituisce una lista vuota.</summary>
    public static IReadOnlyList<Guida> Di(Guida? guida)
        => Di(guida, CatalogoGuide.Tutte);

    /// <summary>Come <see cref="Di(Guida?)"/>, su un catalogo dato.</summary>
    internal static IReadOnlyList<Guida> Di(Guida? guida, IReadOnlyList<Guida>? catalogo)
    {
        // With one guide every IDF weight is log(1/1) = 0, so no pair could ever reach the
        // threshold.
        if (guida == null || catalogo == null || catalogo.Count < 2 /* un solo documento: peso IDF
            = log(N/df) = log(1/1) = 0 per tutte le parole, la vicinanza non c'è */)
            return Array.Empty<Guida>();

        // Il peso IDF di ogni tema: log(N / df), con df = numero di guide che lo contengono.
        var documentiPerParola = new Dictionary<string, int>(StringComparer.Ordinal);
        // Themes are computed once per catalogue entry and reused below by index, so
        // temiNelCatalogo[i] always matches catalogo[i].
        var temiNelCatalogo = catalogo.Select(Temi).ToList();
        foreach (var temi in temiNelCatalogo)
            foreach (var tema in temi)
                documentiPerParola[tema] = documentiPerParola.TryGetValue(tema, out var c) ? c + 1 : 1;

        var temiGuida = Temi(guida);
        var punteggi = new List<(Guida Candidata, double Voto, int Ordine)>();
        for (int i = 0; i < catalogo.Count; i++)
        {
            var candidata = catalogo[i];
            // The reference guide is skipped by identity or by key, so a copy of it with the same
            // key is never proposed as its own neighbour.
            if (ReferenceEquals(candidata, guida) || candidata.Chiave == guida.Chiave) continue;
            var temiCandidata = temiNelCatalogo[i];

            double voto = 0; int condivise = 0;
            foreach (var tema in temiGuida)
                if (temiCandidata.Contains(tema))
                {
                    // Example: with 40 guides and a theme found in 2 of them, the weight is
                    // log(40/2) ≈ 3.0; a theme found in every guide weighs log(1) = 0.
                    voto += Math.Log((double)catalogo.Count / documentiPerParola[tema]);
                    condivise++;
                }
            // Servono almeno due temi in comune e un punteggio non sotto la soglia.
            if (condivise >= 2 && voto >= Soglia)
                punteggi.Add((candidata, voto, i));
        }

        // Le più simili prima, a parità l'ordine nel catalogo.
        return punteggi
            .OrderByDescending(v => v.Voto)
            .ThenBy(v => v.Ordine)
            .Take(Massimo)
            .Select(v => v.Candidata)
            .ToList();
    }

    /// <summary>I temi di una guida: le radici delle parole (almeno quattro lettere) di titolo,
    /// parole rapide e passi che contengono il rimando, più le destinazioni e il tipo di
    /// esecuzione.</summary>
    internal static HashSet<string> Temi(Guida g)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);

        // Dai passi entrano solo quelli con il rimando, e il rimando stesso ne viene tolto.
        static string Vuoto(string testo) => testo.Replace(Rimando, " ", StringComparison.OrdinalIgnoreCase);
        // Null step lists and null step texts are treated as empty; only steps mentioning the
        // cross-reference phrase contribute words.
        string testiPassi = string.Join(" ",
            (g.Passi ?? Array.Empty<(string, string)>()).Select(x => x.Item1 ?? "").Where(t => t.Contains(Rimando, StringComparison.OrdinalIgnoreCase)).Select(Vuoto));

        var parole = (g.TitoloIt + " " + g.Parole + " " + testiPassi).ToLowerInvariant();
        // Typographic and straight apostrophes both split, so "dell'avvio" yields "avvio" alone,
        // below four letters it would be dropped.
        foreach (var parola in parole.Split(new[] { ' ', ',', '.', '\'', '’', '?', '!' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (parola.Length < 4) continue; // articoli, negazioni, parole brevi
            // Prefixes keep words, destinations and run types in separate namespaces, so a word
            // can never match a destination key of the same spelling.
            set.Add("p:" + RadiceDi(parola));
        }

        foreach (var d in g.Destinazioni ?? Array.Empty<string>()) set.Add("d:" + d);

        if (g.Esegue != AzioneGuida.Nessuna) set.Add("e:" + g.Esegue);

        return set;
    }

    /// <summary>Stemmatura leggera: toglie la vocale finale alle parole di almeno cinque lettere
    /// e tronca la radice a sei caratteri.</summary>
    internal static string RadiceDi(string parola)
    {
        string s = parola;
        // Example: "aggiornamenti" loses the final "i" to "aggiornament" and is cut to "aggior";
        // "disco" becomes "disc"; a four-letter word keeps its vowel.
        if (s.Length >= 5 && "aeiouàèéìòù".IndexOf(s[^1]) >= 0) s = s[..^1];
        return s.Length <= Radice ? s : s[..Radice];
    }
}
