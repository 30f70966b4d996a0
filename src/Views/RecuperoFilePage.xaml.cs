using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Controls;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.ViewModels;

namespace BraleTra.Views
{
    public partial class RecuperoFilePage : Page
    {
        /// <summary>
        /// Built once in the constructor; null only until CreaIlCoach has run.
        /// </summary>
        private CoachDiPagina? _coach;
        // Il controllo nel quale l'utente ha appena fatto la scelta, perché
        // le altre non la segnino più.
        private ListBox? _listaConLaScelta;

        internal CoachDiPagina? Coach => _coach;

        public RecuperoFilePage()
        {
            InitializeComponent();

            // Il tipo dei supporti si chiede subito: quando si elencano le unità è già pronto.
            Services.Recupero.Volumi.PreparaInSottofondo();
            var vm = App.Services.GetRequiredService<RecuperoFileViewModel>();
            DataContext = vm;
            CreaIlCoach(vm);

            // Brings the results into view only when a search has just ended, that is InCorso
            // turned false after HaCercato became true; every other property change is ignored.
            vm.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != nameof(RecuperoFileViewModel.InCorso)) return;
                if (vm.InCorso || !vm.HaCercato) return;
                // Deferred at Background priority so the results list has been laid out before it
                // is scrolled to; a failure to scroll is swallowed.
                Dispatcher.BeginInvoke(() =>
                {
                    try { Risultati.BringIntoView(); } catch { }
                }, System.Windows.Threading.DispatcherPriority.Background);
            };
        }

        // Dove sta ciascuno dei passi del recupero.
        private (FrameworkElement? Scheda, FrameworkElement? Pulsante) BersaglioDelPasso(string passo)
            => passo switch
            {
                "disco" => (PassoDove, null),
                "cerca" => PassoCome.IsVisible
                    ? (PassoCome, BtnCerca)
                    : (SchedaProfonda, null),
                "scegli" => (TabellaTrovati, null),
                "dove" => (SchedaDoveRiportarli, null),
                "recupera" => (SchedaDoveRiportarli, BtnRecupera),
                _ => (null, null),
            };

        /// <summary>
        /// The coach watches the view model, its Voci list and the page itself, and asks
        /// BersaglioDelPasso where each step should be shown.
        /// </summary>
        private void CreaIlCoach(RecuperoFileViewModel vm)
        {
            _coach = new CoachDiPagina(this,
                    PannelloCoach,
                    Scorrevole,
                    guidaId: "recupero-file",
                    GuidaDelRecupero.Crea(() => vm.StatoPerIlCoach),
                    BersaglioDelPasso)
                .Guarda(vm)
                .GuardaLElenco(vm.Voci)
                .SeguiLaPagina();
        }

        /// <summary>
        /// A deselection alone (no added items) or an item that is not a VoceRecupero leaves the
        /// choice unchanged.
        /// </summary>
        private void VoceScelta(object mittente, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0) return;
            if (e.AddedItems[0] is not VoceRecupero voce) return;

            var vm = DataContext as RecuperoFileViewModel;
            if (vm == null) return;

            // Remembered before the loop below, so the list just used keeps its selection while
            // every other one is cleared.
            _listaConLaScelta = mittente as ListBox;
            vm.Selezionata = voce;

            // Si scorrono *tutte* le liste della pagina e si toglie la scelta a
            // quelle che non sono la lista appena usata.
            foreach (var elenco in Liste(this))
            {
                // Setting SelectedIndex to -1 raises SelectionChanged again with no added items,
                // which the first check returns from.
                if (elenco != _listaConLaScelta && elenco.SelectedIndex >= 0)
                    elenco.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Walks the whole visual tree depth-first and yields only ListBoxes tagged "risultati";
        /// lists not yet realised in the tree are not found.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<ListBox> Liste(DependencyObject? radice)
        {
            if (radice == null) yield break;
            int quanti = VisualTreeHelper.GetChildrenCount(radice);
            for (int i = 0; i < quanti; i++)
            {
                var figlio = VisualTreeHelper.GetChild(radice, i);
                if (figlio is ListBox elenco && elenco.Tag as string == "risultati") yield return elenco;
                // Recursion continues inside a matching ListBox as well, so nested tagged lists
                // are also returned.
                foreach (var l in Liste(figlio)) yield return l;
            }
        }

        private void OnRiparaUnFile(object mittente, RoutedEventArgs e)
        {
            // The expander must be opened first, otherwise there is no laid-out content to bring
            // into view.
            Riparazione.IsExpanded = true;
            // Dopo che il layout ha fatto spazio allo spoglio aperto, perché
            // il portarlo a vista prima del ridisegno non ha effetto.
            Dispatcher.BeginInvoke(() =>
            {
                try { Riparazione.BringIntoView(); } catch { }
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }
}
