using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.ViewModels;

namespace BraleTra.Views
{
    public partial class TutteLeFunzioniPage : System.Windows.Controls.Page
    {
        public TutteLeFunzioniPage()
        {
            // The command is created before InitializeComponent so bindings find it when the XAML
            // loads.
            VaiAllAssistenteCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(VaiAllAssistente);
            InitializeComponent();
            DataContext = App.Services.GetRequiredService<TutteLeFunzioniViewModel>();
            // Al caricamento il cursore va nella casella di ricerca.
            Loaded += (_, _) => FiltroBox?.Focus();
            // Ogni volta che la pagina torna visibile la vista si aggiorna.
            IsVisibleChanged += (_, e) => { if (e.NewValue is true && DataContext is TutteLeFunzioniViewModel vm) vm.Aggiorna(); };
        }

        // Passa il testo del filtro all'Assistente come domanda e apre la sua pagina.
        public System.Windows.Input.ICommand VaiAllAssistenteCommand { get; }
        private void VaiAllAssistente()
        {
            // A null filter counts as empty; spaces are trimmed, so a blank filter only opens the
            // assistant.
            var t = (DataContext as TutteLeFunzioniViewModel)?.Filtro?.Trim() ?? "";
            // The question is deposited before navigating so a freshly created assistant page can
            // read it.
            if (t.Length > 0) AssistenteViewModel.DepositaDomanda(t);
            (Window.GetWindow(this) as MainWindow)?.Navigate(typeof(AssistentePage));
            // If the assistant page already existed, this asks the question there after
            // navigating.
            if (t.Length > 0) AssistentePage.PoniLaDomandaSeGiaAperta();
        }

        // Svuota il filtro e rimette il cursore nella casella.
        private void OnSvuotaRicerca(object sender, RoutedEventArgs e)
        {
            if (DataContext is TutteLeFunzioniViewModel vm) vm.Filtro = "";
            FiltroBox.Focus();
        }
    }
}
