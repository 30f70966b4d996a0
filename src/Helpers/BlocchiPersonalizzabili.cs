using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace BraleTra.Helpers
{
    /// <summary>
    /// Ordine e visibilità dei blocchi d'una pagina. Cosa si tiene e come si verifica sta in
    /// <see cref="PersonalizzazioneCruscotto"/>; qui la meccanica: riordinare e nascondere i
    /// blocchi d'un contenitore, e raggrupparli in righe.
    /// </summary>
    public static class BlocchiPersonalizzabili
    {
        /// <summary>
        /// Weak table keyed by panel: the first-seen order lives as long as the panel and does not
        /// keep it alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Panel, List<string>> _ordineDiSerie = new();

        /// <summary>La chiave d'un blocco: quel che segue il prefisso sul suo Tag — null se non è della serie.</summary>
        public static string Chiave(object elemento, string prefisso)
        {
            if (elemento is FrameworkElement fe && fe.Tag is string tag
                && tag.StartsWith(prefisso, StringComparison.OrdinalIgnoreCase))
                return tag.Substring(prefisso.Length);
            return null;
        }

        /// <summary>
        /// Rimette il contenitore secondo l'ordine salvato e nasconde i blocchi da
        /// togliere. I blocchi occupano gli stessi posti che avevano nel contenitore;
        /// il resto del contenitore non si tocca.
        /// </summary>
        public static void Applica(Panel contenitore, string prefisso, string ordineSalvato, string nascosteSalvate)
        {
            if (contenitore == null) return;

            var blocchi = new List<(int indice, string chiave, UIElement elemento)>();
            for (int i = 0; i < contenitore.Children.Count; i++)
            {
                var k = Chiave(contenitore.Children[i], prefisso);
                if (k != null) blocchi.Add((i, k, contenitore.Children[i]));
            }
            // A container with no tagged blocks is left exactly as it is.
            if (blocchi.Count == 0) return;

            // L'ordine di serie è quello della prima volta; si tengono solo le chiavi dei blocchi
            // presenti, e si aggiungono in coda quelli nuovi. Nascosto non vuol dire fuori.
            var tutteLeChiavi = _ordineDiSerie.GetValue(contenitore, _ => blocchi.Select(b => b.chiave).ToList())
                .Where(k => blocchi.Any(b => string.Equals(b.chiave, k, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            foreach (var b in blocchi)
                if (!tutteLeChiavi.Contains(b.chiave, StringComparer.OrdinalIgnoreCase))
                    tutteLeChiavi.Add(b.chiave);
            var ordine = PersonalizzazioneCruscotto.Ordina(tutteLeChiavi, ordineSalvato);

            // Original slot indexes in ascending order: the n-th block of the new order goes into
            // the n-th slot the blocks occupied, leaving other children in place.
            var posti = blocchi.Select(b => b.indice).ToList();
            foreach (var b in blocchi) contenitore.Children.Remove(b.elemento);
            for (int n = 0; n < ordine.Count; n++)
            {
                var elemento = blocchi.First(b => string.Equals(b.chiave, ordine[n], StringComparison.OrdinalIgnoreCase)).elemento;
                // Math.Min guards against an index beyond the current count while blocks are being
                // reinserted.
                contenitore.Children.Insert(Math.Min(posti[n], contenitore.Children.Count), elemento);
                elemento.Visibility = PersonalizzazioneCruscotto.Nascosta(nascosteSalvate, ordine[n]) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// I blocchi visibili e disponibili, in ordine, divisi in righe: i due della
        /// <paramref name="coppia"/> stanno sulla stessa riga quando si trovano di seguito,
        /// tutti gli altri hanno una riga a testa.
        /// <paramref name="nonDisponibili"/> sono i blocchi che qui non si possono mostrare.
        /// </summary>
        public static IReadOnlyList<IReadOnlyList<string>> Righe(
            IReadOnlyList<string> diSerie, string ordineSalvato, string nascosteSalvate,
            IReadOnlyCollection<string> nonDisponibili, (string, string) coppia)
        {
            var sopra = PersonalizzazioneCruscotto.Ordina(diSerie, ordineSalvato)
                .Where(k => !PersonalizzazioneCruscotto.Nascosta(nascosteSalvate, k)
                    && (nonDisponibili == null || !nonDisponibili.Contains(k, StringComparer.OrdinalIgnoreCase)))
                .ToList();
            var righe = new List<IReadOnlyList<string>>();
            for (int i = 0; i < sopra.Count; i++)
            {
                // Two blocks pair only when both are the pair's members and differ; two copies of
                // the same key each take their own row.
                bool appaiati = i + 1 < sopra.Count
                    && Suona(sopra[i]) && Suona(sopra[i + 1])
                    && !string.Equals(sopra[i], sopra[i + 1], StringComparison.OrdinalIgnoreCase);
                righe.Add(appaiati ? [sopra[i], sopra[i + 1]] : [sopra[i]]);
                // Skips the partner so it is not emitted again as a single row.
                if (appaiati) i++;
            }
            return righe;

            bool Suona(string k) => string.Equals(k, coppia.Item1, StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(k, coppia.Item2, StringComparison.OrdinalIgnoreCase);
        }
    }
}
