using System;
using System.Runtime.CompilerServices;
using System.Windows;

namespace BraleTra.Helpers
{
    /// <summary>
    /// Esegue un'azione quando una finestra messa in attesa <b>torna visibile</b> — non
    /// appena si riporta in primo piano. Se lo è già, l'azione parte subito.
    /// </summary>
    public static class CambioAVista
    {
        // Quanto dura la transizione fra un valore e il successivo.
        public static readonly TimeSpan Durata = TimeSpan.FromMilliseconds(600);

        /// <summary>
        /// Il valore a metà strada fra quello di prima e quello nuovo, secondo
        /// <paramref name="t"/> (fra 0 e 1).
        /// </summary>
        public static double? Fra(double? vecchio, double? nuovo, double t)
        {
            // With no new value the result is null rather than an interpolated zero.
            if (nuovo is not { } n) return null;     // nessuna misura → nessuno zero
            if (vecchio is not { } v) return n;      // prima misura → arriva diretta
            // t is clamped, so t = 1.5 gives the new value; with vecchio 10, nuovo 20 and t 0.25
            // the result is 12.5.
            var f = Math.Clamp(t, 0d, 1d);
            return v + (n - v) * f;
        }

        /// <summary>
        /// Weak keys keep a waiting window from being held alive only by this table.
        /// </summary>
        private static readonly ConditionalWeakTable<FrameworkElement, Attesa> _inAttesa = new();

        private sealed class Attesa
        {
            public DependencyPropertyChangedEventHandler? Gestore;
            public Action Parti = static () => { };
        }

        /// <summary>
        /// Appena <paramref name="dove"/> è visibile, esegue <paramref name="parti"/> — poi
        /// non la guarda più. Se è già visibile, la fa partire subito; altrimenti la lascia
        /// in attesa. Rimettere la stessa finestra in attesa <b>sostituisce</b> la prima.
        /// </summary>
        public static void QuandoAVista(FrameworkElement? dove, Action parti)
        {
            // A null target runs the action at once, and any earlier pending wait on a visible
            // target is dropped first.
            if (dove is null || dove.IsVisible)
            {
                Togli(dove);
                parti();
                return;
            }
            var attesa = _inAttesa.GetOrCreateValue(dove);
            attesa.Parti = parti;
            // The handler is attached only once per element; a later call just swaps the action it
            // will read.
            if (attesa.Gestore is not null) return;          // era già in attesa: basta l'azione nuova
            attesa.Gestore = (_, _) =>
            {
                if (!dove.IsVisible) return;                  // non ancora visibile
                var dopo = attesa.Parti;
                // The action is read first and the entry removed before it runs, so an action that
                // queues the same element again starts a fresh wait.
                Togli(dove);                                  // prima di aprire il resto, sennò il
                dopo();                                       // passo che gli viene dietro si ritroverebbe
            };                                                // di nuovo nell'attesa — e la farebbe partire due volte
            dove.IsVisibleChanged += attesa.Gestore;
        }

        private static void Togli(FrameworkElement? dove)
        {
            if (dove is null || !_inAttesa.TryGetValue(dove, out var attesa)) return;
            if (attesa.Gestore is not null) dove.IsVisibleChanged -= attesa.Gestore;
            _inAttesa.Remove(dove);
        }
    }
}
