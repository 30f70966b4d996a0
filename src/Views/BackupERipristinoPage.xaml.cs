using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Services;
using BraleTra.ViewModels;

namespace BraleTra.Views
{
    // Una schermata con le due linguette: «Backup dei miei file» (lo strumento di Backup) e «Punti di
    // ripristino di Windows» (lo strumento di Punto di ripristino).
    public partial class BackupERipristinoPage : Page, IPaginaAschede
    {
        // Le due schede, nell'ordine delle linguette.
        private static readonly Type[] Schede = { typeof(BackupPage), typeof(RestorePointPage) };
        /// <summary>
        /// Builds and shows the tab contents inside Contenuto, in the order of Schede.
        /// </summary>
        private readonly PagineAschede _schede = new();
        /// <summary>
        /// A tab asked for before loading; -1 means none, and it is used once and reset in
        /// OnLoaded.
        /// </summary>
        private int _schedaChiesta = -1;

        public BackupERipristinoPage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            // Le linguette mostrano i guai delle loro schede e restano aggiornate mentre si sta qui dentro.
            Loaded += (_, _) => { SaluteCorrente.Cambiato += AggiornaContatori; AggiornaContatori(); };
            Unloaded += (_, _) => SaluteCorrente.Cambiato -= AggiornaContatori;
        }

        // I numeri sulle due linguette: quante cose di questa pagina riguardano ciascuna scheda; vuoto se
        // nessuna.
        internal static (string guarda, string sistema) Contatori(IEnumerable<CosaDaGuardare>? cose)
        {
            // Null input or null items count as nothing; only items whose Voce is this page are
            // counted.
            var diQui = (cose ?? Enumerable.Empty<CosaDaGuardare>())
                .Where(c => c is not null && c.Voce == nameof(BackupERipristinoPage)).ToList();
            int delBackup       = diQui.Count(c => ContoDelleCose.PaginaDellaCosa(c) == typeof(BackupPage));
            int delPuntoDiRipr  = diQui.Count(c => ContoDelleCose.PaginaDellaCosa(c) == typeof(RestorePointPage));
            // An empty string, not "0", when a tab has nothing, so the tab shows no number.
            return (delBackup > 0 ? delBackup.ToString() : "", delPuntoDiRipr > 0 ? delPuntoDiRipr.ToString() : "");
        }

        internal static (string? guarda, string? sistema) LivelliDeiContatori(IEnumerable<CosaDaGuardare>? cose)
        {
            var diQui = (cose ?? Enumerable.Empty<CosaDaGuardare>())
                .Where(c => c is not null && c.Voce == nameof(BackupERipristinoPage)).ToList();
            // "sistema" if at least one item for that tab must be fixed, otherwise "guarda", even
            // when there are no items at all.
            string? Peggiore(Type pagina) => diQui.Any(c => ContoDelleCose.PaginaDellaCosa(c) == pagina && c.DaSistemare) ? "sistema" : "guarda";
            return (Peggiore(typeof(BackupPage)), Peggiore(typeof(RestorePointPage)));
        }

        private void AggiornaContatori()
        {
            // Cambiato can fire from another thread; the update is moved onto the UI thread before
            // the tabs are touched.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(AggiornaContatori); return; }
            var (d, p) = Contatori(SaluteCorrente.Cose);
            var (dl, pl) = LivelliDeiContatori(SaluteCorrente.Cose);
            Helpers.Componenti.SetContatore(Linguetta1, d);
            Helpers.Componenti.SetContatore(Linguetta2, p);
            Helpers.Componenti.SetContatoreLivello(Linguetta1, dl);
            Helpers.Componenti.SetContatoreLivello(Linguetta2, pl);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _schede.Chiedi = Chiedi;
            _schede.Costruisci(Contenuto, Schede);

            // La testata: il bottone «Esegui» e quello «Apri Ripristino configurazione di sistema» lavorano coi
            // dati delle pagine delle due schede.
            try
            {
                var svc = App.Services.GetService<Services.IShellService>();
                // The header buttons bind to the DataContext of the tab pages, so the Esegui
                // command and the restore-point button act on those view models; a failure here
                // only leaves the header without data.
                BtnEsegui.DataContext            = ((FrameworkElement?)svc?.GetOrCreatePage(typeof(BackupPage)))?.DataContext;
                BtnRipristinoWindows.DataContext = ((FrameworkElement?)svc?.GetOrCreatePage(typeof(RestorePointPage)))?.DataContext;
            }
            catch (Exception ex) { Services.Log.Warn("backup", "testata: " + ex.Message); }

            // The tab asked for through ApriScheda before loading wins; otherwise the first tab
            // opens.
            int indice = _schedaChiesta >= 0 ? _schedaChiesta : 0;
            _schedaChiesta = -1;
            Apri(indice);
        }

        // Apre una scheda; se la pagina non è ancora pronta, la apre al caricamento.
        public void ApriScheda(int indice)
        {
            // Before the tabs are built, showing a tab would have nothing to show, so the index is
            // kept for OnLoaded.
            if (_schede.Costruite && IsLoaded) Apri(indice);
            else _schedaChiesta = indice;
        }

        public int SchedaAperta => _schede.Aperta;

        private void Apri(int indice)
        {
            // Any index other than 0 or 1 unchecks both tabs and hides both header buttons.
            Linguetta1.IsChecked = indice == 0;
            Linguetta2.IsChecked = indice == 1;
            BtnEsegui.Visibility           = indice == 0 ? Visibility.Visible : Visibility.Collapsed;
            BtnRipristinoWindows.Visibility = indice == 1 ? Visibility.Visible : Visibility.Collapsed;
            _schede.Mostra(indice);
        }

        private void OnLinguetta1(object sender, RoutedEventArgs e) => Apri(0);
        private void OnLinguetta2(object sender, RoutedEventArgs e) => Apri(1);

        // Il bottone della scheda dei punti di ripristino nella testata: con la protezione spenta chiede di
        // accenderla, altrimenti apre Ripristino configurazione di sistema.
        private void OnRipristinoWindows(object sender, RoutedEventArgs e)
        {
            // Does nothing until the header has the restore-point view model.
            if (BtnRipristinoWindows.DataContext is not RestorePointViewModel vm) return;
            if (vm.ProtezioneSpenta) vm.ApriProtezioneCommand.Execute(null);
            else vm.OpenWindowsRestoreCommand.Execute(null);
        }
    }
}
