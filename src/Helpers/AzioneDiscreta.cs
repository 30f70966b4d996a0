using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;

namespace BraleTra.Helpers
{
    /// <summary>
    /// Azioni che stanno in riga e appaiono solo quando la riga è in uso. Al riposo, sopra
    /// una pila di righe, la stessa azione ripetuta identica su ognuna diventa rumore.
    ///
    /// L'opacità da sola non spegne l'accesso: la riga si accende per tre strade — col
    /// puntatore sopra, col fuoco della tastiera dentro di sé (<c>IsKeyboardFocusWithin</c>),
    /// e con la scelta segnata. Una riga è un <c>ListBoxItem</c> oppure un elemento marcato
    /// con <see cref="RigaProperty"/>.
    /// </summary>
    public static class AzioneDiscreta
    {
        /// <summary>
        /// Quanto tempo ci mette l'azione a comparire o sparire: breve, per non mettersi
        /// in mezzo alla mano che cerca l'azione.
        /// </summary>
        public static readonly TimeSpan Durata = TimeSpan.FromMilliseconds(120);

        public static readonly DependencyProperty AttivaProperty =
            DependencyProperty.RegisterAttached("Attiva", typeof(bool), typeof(AzioneDiscreta),
                new PropertyMetadata(false, AttivaCambiata));

        /// <summary>
        /// Segnala la *riga* quando il contenitore non è un <c>ListBoxItem</c>,
        /// che già conta da sé come riga.
        /// </summary>
        public static readonly DependencyProperty RigaProperty =
            DependencyProperty.RegisterAttached("Riga", typeof(bool), typeof(AzioneDiscreta),
                new PropertyMetadata(false));

        /// <summary>
        /// Remembers which row an action attached to, so it can detach from that same row even
        /// after leaving the tree.
        /// </summary>
        private static readonly DependencyProperty AgganciataAProperty =
            DependencyProperty.RegisterAttached("AgganciataA", typeof(FrameworkElement), typeof(AzioneDiscreta),
                new PropertyMetadata(null));

        /// <summary>
        /// Marks a row whose events are already subscribed, so several actions on one row add the
        /// handlers only once.
        /// </summary>
        private static readonly DependencyProperty AscoltataProperty =
            DependencyProperty.RegisterAttached("Ascoltata", typeof(bool), typeof(AzioneDiscreta),
                new PropertyMetadata(false));

        /// <summary>
        /// Last target opacity requested; lets an animation's Completed handler tell whether it has
        /// since been reversed.
        /// </summary>
        private static readonly DependencyProperty BersaglioProperty =
            DependencyProperty.RegisterAttached("Bersaglio", typeof(double), typeof(AzioneDiscreta),
                new PropertyMetadata(1d));

        public static bool GetAttiva(DependencyObject d) => (bool)d.GetValue(AttivaProperty);
        public static void SetAttiva(DependencyObject d, bool v) => d.SetValue(AttivaProperty, v);
        public static bool GetRiga(DependencyObject d) => (bool)d.GetValue(RigaProperty);
        public static void SetRiga(DependencyObject d, bool v) => d.SetValue(RigaProperty, v);

        private static void AttivaCambiata(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement azione) return;

            // Handlers are removed first so toggling Attiva repeatedly never subscribes them
            // twice.
            azione.Loaded -= Caricata;
            azione.Unloaded -= Scaricata;

            if (!(bool)e.NewValue)
            {
                Stacca(azione);
                // Turning the feature off restores a fully visible, clickable action.
                azione.Opacity = 1d;
                azione.IsHitTestVisible = true;
                return;
            }

            azione.Loaded += Caricata;
            azione.Unloaded += Scaricata;
            if (azione.IsLoaded) Aggancia(azione);
        }

        private static void Caricata(object s, RoutedEventArgs e) => Aggancia((FrameworkElement)s);
        private static void Scaricata(object s, RoutedEventArgs e) => Stacca((FrameworkElement)s);

        /// <summary>
        /// La riga che regge questa azione: il primo antenato che è una riga, risalendo
        /// l'albero visuale e, dove non c'è, quello logico — dentro i <c>DataTemplate</c>
        /// il padre logico da solo non basta.
        /// </summary>
        internal static FrameworkElement RigaDi(DependencyObject azione)
        {
            for (var p = azione; p is not null;)
            {
                // Visual parents are followed where they exist; otherwise the logical parent, for
                // elements outside the visual tree.
                p = p is Visual or Visual3D ? VisualTreeHelper.GetParent(p) : LogicalTreeHelper.GetParent(p);
                if (p is not FrameworkElement f) continue;
                if (GetRiga(f) || f is ListBoxItem) return f;
            }
            return null;
        }

        /// <summary>
        /// La regola sola davvero, per collaudarla senza scomodare la finestra.
        /// </summary>
        internal static bool Visibile(bool mouseSullaRiga, bool fuocoNellaRiga, bool rigaScelta)
            => mouseSullaRiga || fuocoNellaRiga || rigaScelta;

        private static void Aggancia(FrameworkElement azione)
        {
            // Detach first so a reload or re-attach does not leave the action tied to an old row.
            Stacca(azione);

            var riga = RigaDi(azione);
            if (riga is null)
            {
                // Un'azione orfana resta visibile: togliersi senza riga sarebbe perderla del tutto.
                azione.Opacity = 1d;
                azione.IsHitTestVisible = true;
                return;
            }

            azione.SetValue(AgganciataAProperty, riga);

            if (!(bool)riga.GetValue(AscoltataProperty))
            {
                riga.SetValue(AscoltataProperty, true);
                riga.MouseEnter += RigaCambiata;
                riga.MouseLeave += RigaCambiata;
                riga.IsKeyboardFocusWithinChanged += RigaCambiataFuoco;

                if (riga is ListBoxItem voce)
                {
                    voce.Selected += RigaCambiata;
                    voce.Unselected += RigaCambiata;
                }
            }

            Aggiorna(riga, animata: false);
        }

        private static void Stacca(FrameworkElement azione)
        {
            if (azione.GetValue(AgganciataAProperty) is not FrameworkElement riga) return;
            azione.ClearValue(AgganciataAProperty);

            // Una riga la possono condividere più azioni: si smette di ascoltarla solo quando non
            // ne rimane nessuna.
            if (Azioni(riga).Count > 0) return;

            riga.ClearValue(AscoltataProperty);
            riga.MouseEnter -= RigaCambiata;
            riga.MouseLeave -= RigaCambiata;
            riga.IsKeyboardFocusWithinChanged -= RigaCambiataFuoco;

            if (riga is ListBoxItem voce)
            {
                voce.Selected -= RigaCambiata;
                voce.Unselected -= RigaCambiata;
            }
        }

        private static void RigaCambiata(object s, RoutedEventArgs e) => Aggiorna((FrameworkElement)s, true);

        private static void RigaCambiataFuoco(object s, DependencyPropertyChangedEventArgs e) => Aggiorna((FrameworkElement)s, true);

        private static List<FrameworkElement> Azioni(FrameworkElement riga)
        {
            var trovate = new List<FrameworkElement>();
            Cerca(riga, riga, trovate);
            return trovate;
        }

        private static void Cerca(DependencyObject nodo, FrameworkElement riga, List<FrameworkElement> trovate)
        {
            // Only Visual nodes are walked for children; a non-visual node ends that branch.
            for (int i = 0, n = nodo is Visual ? VisualTreeHelper.GetChildrenCount(nodo) : 0; i < n; i++)
            {
                var bambino = VisualTreeHelper.GetChild(nodo, i);
                if (bambino is FrameworkElement azione
                    && ReferenceEquals(azione.GetValue(AgganciataAProperty), riga))
                    trovate.Add(azione);
                Cerca(bambino, riga, trovate);
            }
        }

        /// <summary>
        /// Porta l'opacità di ogni azione della riga al valore che le spetta: tutte insieme,
        /// e non solo quella che ha scatenato il cambio.
        /// </summary>
        private static void Aggiorna(FrameworkElement riga, bool animata)
        {
            var selezionata = riga is ListBoxItem voce && voce.IsSelected;
            var accesa = Visibile(riga.IsMouseOver, riga.IsKeyboardFocusWithin, selezionata);
            var arrivo = accesa ? 1d : 0d;

            foreach (var azione in Azioni(riga))
            {
                // Hidden actions also stop receiving clicks, so an invisible button cannot be hit
                // by accident.
                azione.IsHitTestVisible = arrivo > 0d;

                // Non-animated refresh with the same target just snaps opacity, avoiding a new
                // animation on every attach.
                if ((double)azione.GetValue(BersaglioProperty) == arrivo && !animata)
                {
                    azione.Opacity = arrivo;
                    continue;
                }

                azione.SetValue(BersaglioProperty, arrivo);

                if (!animata || Animazioni.AnimazioniRidotte)
                {
                    // Clearing the animation is needed before setting Opacity, otherwise a held
                    // animation value would override the local value.
                    azione.BeginAnimation(UIElement.OpacityProperty, null);
                    azione.Opacity = arrivo;
                    continue;
                }

                var anim = new DoubleAnimation(arrivo, Durata)
                {
                    FillBehavior = FillBehavior.HoldEnd
                };
                anim.Completed += (_, __) =>
                {
                    // Se nel frattempo si è invertito, non c'è da chiudere niente: l'animazione
                    // di andata è già stata rimpiazzata da quella di ritorno.
                    if ((double)azione.GetValue(BersaglioProperty) != arrivo) return;
                    // Once finished, the held animation is replaced by the local value, so later
                    // direct Opacity assignments take effect.
                    azione.BeginAnimation(UIElement.OpacityProperty, null);
                    azione.Opacity = arrivo;
                };
                azione.BeginAnimation(UIElement.OpacityProperty, anim);
            }
        }
    }
}
