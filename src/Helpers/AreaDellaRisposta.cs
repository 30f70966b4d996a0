using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using BraleTra.Modules;

namespace BraleTra.Helpers
{
    /// <summary>
    /// Di che colore è la risposta dell'Assistente, e quale titolo le si scrive sopra.
    /// Le due cose si tengono per il collo: il colore dice dove si risponde e il titolo
    /// lo ripete in parole, così si legge anche senza colori e senza fidarsi dell'occhio.
    /// Un posto solo, perché uno si ricorda sempre di aggiornarne uno e lascia che gli
    /// altri raccontino una storia vecchia.
    /// </summary>
    public static class AreaDellaRisposta
    {
        /// <summary>La chiave del colore quando la pagina non ha area: è l'Assistente stessa.</summary>
        public const string Riserva = "AreaAssistente";

        /// <summary>
        /// Da che area è una pagina, già tradotta: "AppTermico", "AppLinea"...
        /// <see cref="ColoriDelleAree.TokenDi"/> risponde "AppAccent" quando la
        /// pagina non ha un'area propria: in quel caso il colore è quello dell'Assistente.
        /// </summary>
        public static string Token(Type pagina)
        {
            // A null page gets the Assistant's own key, the same as a page without an area.
            if (pagina == null)
                return Riserva;

            var t = ColoriDelleAree.TokenDi(pagina);
            // "AppAccent" means the page has no area of its own; it is swapped for the reserve key
            // so the Assistant colour and title apply.
            return t == "AppAccent" ? Riserva : t;
        }

        /// <summary>
        /// I titoli, indicizzati per chiave del colore.
        ///
        /// Si calcolano una volta sola, e non a ogni messaggio.
        ///
        /// I titoli vanno cercati fra i moduli, non fra le pagine, perché è il modulo
        /// a portare il titolo. Se due moduli parlano con la stessa pagina, vince il primo
        /// per ordine di catalogo.
        /// </summary>
        private static readonly Lazy<Dictionary<string, string>> Titoli = new(() =>
        {
            // Ordinal keys: the colour keys are matched exactly, case included.
            var titoli = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                // Grouped by page name, keeping the first module in catalogue order, so a page
                // claimed by two modules takes the earlier one's title.
                var perPagina = ModuleCatalog.All
                    .Where(d => d?.PageType != null)
                    .GroupBy(d => d.PageType.Name, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

                // È l'elenco delle madri di `ColoriDelleAree` che è canonico,
                // non quello delle pagine con modulo: il titolo vero è quello
                // del modulo che porta la pagina madre.
                foreach (var mappa in ColoriDelleAree.TutteLeMadri())
                {
                    // Several mother pages can share one colour key; the first one listed keeps
                    // the title and later ones are skipped.
                    if (titoli.ContainsKey(mappa.Value))
                        continue;
                    if (perPagina.TryGetValue(mappa.Key, out var descrittore))
                        titoli[mappa.Value] = Loc.T(descrittore.TitleIt, descrittore.TitleEn);
                }

                // L'Assistente non è in quella lista: la sua chiave è quella
                // della riserva, e il titolo si prende dalla sua pagina.
                if (!titoli.ContainsKey(Riserva)
                    && perPagina.TryGetValue("AssistentePage", out var assistente))
                    titoli[Riserva] = Loc.T(assistente.TitleIt, assistente.TitleEn);
            }
            catch
            {
                // In anteprima, e nei test senza app vera, il catalogo può essere
                // vuoto: la risposta resta senza intestazione.
            }
            // Returned even when the catalogue threw, so the dictionary may be empty or partial
            // and every lookup then yields an empty title.
            return titoli;
        });

        /// <summary>Il titolo da scrivere sopra la risposta, per chiave del colore; vuoto se non c'è.</summary>
        public static string Etichetta(string token)
        {
            if (string.IsNullOrEmpty(token))
                return "";

            // Unknown keys give an empty string, never null, so callers can show it directly.
            return Titoli.Value.TryGetValue(token, out var titolo) ? titolo : "";
        }

        /// <summary>
        /// Il titolo com'è scritto nel menu, a partire dalla sua versione in maiuscolo.
        /// Se nessun modulo lo riconosce, lo restituisce con la sola iniziale maiuscola.
        /// </summary>
        public static string ComeNelMenu(string maiuscolo)
        {
            if (string.IsNullOrWhiteSpace(maiuscolo))
                return "";

            // Preso dal catalogo, nella lingua in cui è scritto il titolo riconosciuto.
            try
            {
                foreach (var d in ModuleCatalog.All)
                {
                    if (d == null) continue;
                    // Comparison is ordinal against the invariant upper case, so the input must
                    // already be upper-cased the same way, e.g. "IMPOSTAZIONI" matches
                    // "Impostazioni".
                    if (string.Equals(d.TitleIt?.ToUpperInvariant(), maiuscolo, StringComparison.Ordinal))
                        return d.TitleIt;
                    if (string.Equals(d.TitleEn?.ToUpperInvariant(), maiuscolo, StringComparison.Ordinal))
                        return d.TitleEn;
                }
            }
            catch
            {
                // Stesso patto di `Titoli`: in anteprima il catalogo è vuoto.
            }

            // Fallback keeps only the first letter capital: "RETE LOCALE" becomes "Rete locale".
            // Whitespace-only input was rejected above, so index 0 exists.
            var basso = maiuscolo.ToLowerInvariant();
            return char.ToUpperInvariant(basso[0]) + basso[1..];
        }

        /// <summary>
        /// La fascia del titolo e quella di dietro, prese dai pennelli del tema.
        /// </summary>
        public static Brush Tinta(string token) => ColoriDelleAree.Pennello("AreaTinta");
        /// <summary>
        /// The token is not used: every area gets the same theme brush key, and the area colour
        /// must come from the brush resources themselves.
        /// </summary>
        public static Brush Vivo(string token) => ColoriDelleAree.Pennello("AreaVivo");
        public static Brush Velo(string token) => ColoriDelleAree.Pennello("AreaVelo");

        /// <summary>I titoli senza pennelli, per chi li vuole tutti davanti a sé.</summary>
        public static IReadOnlyDictionary<string, string> TutteLeEtichette() => Titoli.Value;
    }
}
