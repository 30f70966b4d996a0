/*
 * Shows a grid of medals bound to a view model built on a shared service, and marks the chosen
 * medal's button with a top border. A click on a medal button sets the view model's Scelta, and
 * each Scelta change walks the visual tree to restyle the buttons. Service change notifications
 * refresh the view model only while the page is loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Helpers;
using BraleTra.Services.Traguardi;
using BraleTra.ViewModels;

namespace BraleTra.Views
{
    public partial class TraguardiPage : Page
    {
        private readonly TraguardiViewModel _vm;
        private readonly TraguardiService _servizio;

        public TraguardiPage()
        {
            InitializeComponent();
            _servizio = App.Services.GetRequiredService<TraguardiService>();
            _vm = new TraguardiViewModel(_servizio);
            DataContext = _vm;

            _vm.PropertyChanged += (_, e) =>
            {
                if (string.Equals(e.PropertyName, nameof(TraguardiViewModel.Scelta), StringComparison.Ordinal))
                    SegnaLaScelta();
            };
            // Subscribing in Loaded and unsubscribing in Unloaded stops the service from holding
            // on to the page while it is off screen, and the list is refreshed on each load.
            Loaded += (_, _) => { _vm.Aggiorna(); _servizio.Cambiato += AlCambio; };
            Unloaded += (_, _) => _servizio.Cambiato -= AlCambio;
        }

        /// <summary>
        /// Queues the refresh on the page's dispatcher, so it runs on the UI thread whichever
        /// thread raises Cambiato.
        /// </summary>
        private void AlCambio() =>
            Dispatcher.BeginInvoke(_vm.Aggiorna);

        private void OnScegli(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is Medaglia m)
                _vm.Scelta = m;
        }

        private void SegnaLaScelta() => SegnaLaScelta(GrigliaMedaglie);

        /// <summary>
        /// This is a depth-first walk that stops at each medal button, so it does not search the
        /// content inside a button.
        /// </summary>
        private void SegnaLaScelta(DependencyObject da)
        {
            int n = VisualTreeHelper.GetChildrenCount(da);
            for (int i = 0; i < n; i++)
            {
                DependencyObject figlio = VisualTreeHelper.GetChild(da, i);
                if (figlio is Button b && b.DataContext is Medaglia)
                    Segna(b);
                else
                    SegnaLaScelta(figlio);
            }
        }

        private void Segna(Button b)
        {
            // Compares references with the selected medal, and the resource reference lets the
            // border follow later changes to the "Blu" resource.
            if (b.DataContext == _vm.Scelta)
                b.SetResourceReference(Componenti.BordoSopraProperty, "Blu");
            else
                b.ClearValue(Componenti.BordoSopraProperty);
        }

        /// <summary>
        /// Marks each medal button as it loads, because the tree walk only reaches buttons already
        /// in the visual tree.
        /// </summary>
        private void OnMedagliaCaricata(object sender, RoutedEventArgs e)
        {
            if (sender is Button b) Segna(b);
        }

        private void OnRivedi(object sender, RoutedEventArgs e)
        {
            var m = _vm.Scelta;
            // A medal can be shown again only if it has been obtained and the page is hosted in
            // MainWindow, and it is shown without the celebration.
            if (m is { Ottenuta: true } && Window.GetWindow(this) is MainWindow f)
                f.MostraMedaglia(m, festeggia: false);
        }
    }
}
