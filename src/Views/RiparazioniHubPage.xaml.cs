using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.ViewModels;
using UButton = System.Windows.Controls.Button;
using UBorder = System.Windows.Controls.Border;
using UGrid = System.Windows.Controls.Grid;

namespace BraleTra.Views
{
    /// <summary>
    /// Hub "Riparazioni": schede a linguette in alto.
    ///   •  Riparazioni (catalogo) — default
    ///   •  Diagnostica del PC
    ///   •  Errori (Registro Eventi)
    ///   •  Residui dei Programmi
    /// </summary>
    public partial class RiparazioniHubPage : Page, IPaginaAschede
    {
        /// <summary>
        /// Holds the four tab pages; it is built on Loaded, and until then ApriScheda only stores
        /// the request.
        /// </summary>
        private readonly PagineAschede _schede = new PagineAschede();

        // Una richiesta arrivata prima della costruzione: si conserva qui in
        // attesa del caricamento, e vale alla prima apertura.
        private int _schedaChiesta = -1;

        public RiparazioniHubPage()
        {
            InitializeComponent();
            // If the view model cannot be resolved the page stays without a DataContext, and
            // Ricontrolla on tabs 0 and 1 then does nothing.
            try
            {
                DataContext = App.Services.GetRequiredService<DiagnosticViewModel>();
            }
            catch { }

            Loaded += OnLoaded;

            // Numero degli errori da guardare, scritto sul segnalino della
            // linguetta Errori.
            Loaded += (_, __) =>
            {
                BraleTra.ViewModels.EventLogViewModel.DaGuardareCambiato += AggiornaErrori;
                AggiornaErrori();
            };
            Unloaded += (_, __) => BraleTra.ViewModels.EventLogViewModel.DaGuardareCambiato -= AggiornaErrori;
        }

        // Il segnalino sulla linguetta degli errori mostra quanti sono
        // gli errori da guardare; a zero resta vuoto.
        internal static string ContatoreErrori(int errori)
            => errori > 0 ? errori.ToString() : "";

        private void AggiornaErrori()
        {
            // DaGuardareCambiato can be raised off the UI thread; the update is posted to the
            // Dispatcher before the tab is touched.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(AggiornaErrori);
                return;
            }
            Componenti.SetContatore(Linguetta3, ContatoreErrori(BraleTra.ViewModels.EventLogViewModel.UltimiDaGuardare));
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Chiedi is assigned before Costruisci so the tab pages can use it from the moment
            // they are built.
            _schede.Chiedi = Chiedi;
            _schede.Costruisci(Contenuto, Schede);

            // Si apre la scheda chiesta prima del caricamento, se c'è.
            int da = _schedaChiesta >= 0 ? _schedaChiesta : 0;
            _schedaChiesta = -1;
            Apri(da);
        }

        /// <summary>La scheda aperta, per chi apre l'hub sopra una scheda precisa.</summary>
        public int SchedaAperta => _schede.Aperta;

        public void ApriScheda(int indice)
        {
            // Before loading, only the last requested index is kept.
            if (_schede.Costruite && IsLoaded) Apri(indice);
            else _schedaChiesta = indice;
        }

        private void Apri(int indice)
        {
            // The index is expected to be 0–3; any other value unchecks all four tabs, and what
            // Mostra does with it is outside this page.
            Linguetta1.IsChecked = indice == 0;
            Linguetta2.IsChecked = indice == 1;
            Linguetta3.IsChecked = indice == 2;
            Linguetta4.IsChecked = indice == 3;

            BtnRiparaTutto.Visibility = RiparaTuttoSiVede(indice) ? Visibility.Visible : Visibility.Collapsed;

            _schede.Mostra(indice);
        }

        /// <summary>
        /// Il "Ripara tutto" vale per il catalogo e per la diagnostica.
        /// </summary>
        internal static bool RiparaTuttoSiVede(int linguetta) => linguetta is 0 or 1;

        private void OnLinguetta1(object sender, RoutedEventArgs e) => Apri(0);
        private void OnLinguetta2(object sender, RoutedEventArgs e) => Apri(1);
        private void OnLinguetta3(object sender, RoutedEventArgs e) => Apri(2);
        private void OnLinguetta4(object sender, RoutedEventArgs e) => Apri(3);

        /// <summary>Ricontrolla: rilancia la diagnosi/lettura della scheda corrente.</summary>
        private void OnRicontrolla(object sender, RoutedEventArgs e)
        {
            // Any failure while rerunning is only logged, so the page stays open.
            try
            {
                // Residui dei Programmi (scheda 3): rilegge i residui freschi.
                if (_schede.Aperta == 3)
                {
                    // GetService returns null when the view model is not registered, and then
                    // nothing happens.
                    var atv = App.Services.GetService<AdvancedToolsViewModel>();
                    if (atv != null)
                    {
                        if (atv.IsBusy)
                            Toast.Show(AdvancedToolsViewModel.FraseOccupata, ToastKind.Info);
                        else _ = atv.RileggiAsync(ancheIResidui: true);
                    }
                    return;
                }

                // Errori (scheda 2): rilegge gli errori.
                if (_schede.Aperta == 2)
                {
                    // The error page's view model is obtained from the shell, which creates the
                    // page if it does not exist yet.
                    var el = App.Services.GetService<IShellService>()?.GetOrCreatePage(typeof(EventLogPage))?.DataContext as BraleTra.ViewModels.EventLogViewModel;
                    if (el != null)
                    {
                        // The command's CanExecute is false while a reading is in progress; the
                        // user gets a notice instead of a second run.
                        if (el.ScanCommand.CanExecute(null)) el.ScanCommand.Execute(null);
                        else Toast.Show(Loc.T("Lettura degli errori già in corso…", "Already reading the errors…"), ToastKind.Info);
                    }
                    return;
                }

                // Catalogo (0) o Diagnostica del PC (1): ricarica la diagnosi.
                if (DataContext is DiagnosticViewModel vm)
                {
                    // Tabs 0 and 1 share the same DiagnosticViewModel, so one reload serves both.
                    if (vm.LoadCommand.CanExecute(null)) vm.LoadCommand.Execute(null);
                    else Toast.Show(Loc.T("Controllo già in corso…", "Already checking…"), ToastKind.Info);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("riparazioni", "ricontrolla: " + ex.Message);
            }
        }

        // Le quattro schede nell'ordine delle linguette.
        private static readonly Type[] Schede =
        {
            typeof(RiparazioniPage),
            typeof(DiagnosticPage),
            typeof(EventLogPage),
            typeof(AdvancedToolsPage),
        };
    }
}
