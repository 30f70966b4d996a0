using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.ViewModels;

namespace BraleTra.Views;

/// <summary>
/// L'interruttore della pagina Game Mode: si accende con la spunta e si spegne togliendola.
/// </summary>
public partial class ProfiloGiocoSezione : UserControl
{
    /// <summary>
    /// The view model comes from the service container, so its lifetime and sharing are decided
    /// there; the page's DataContext points to the same instance.
    /// </summary>
    private readonly GamingViewModel _vm;

    public ProfiloGiocoSezione()
    {
        InitializeComponent();
        _vm = App.Services.GetRequiredService<GamingViewModel>();
        DataContext = _vm;
        _vm.PropertyChanged += OnCambiato;
    }

    private void OnCambiato(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Se il gioco viene spento da un'altra parte, questa interfaccia se ne accorge.
        if (e.PropertyName != nameof(GamingViewModel.IsActive)) return;

        // La pagina dei tweak ospita la sezione del Game Mode: la si fa ricaricare.
        DependencyObject? pagina = this;
        // Walks up the visual tree to the hosting Page; if the control is not yet in a Page, the
        // loop reaches null and nothing is reloaded.
        while (pagina != null && pagina is not System.Windows.Controls.Page)
            pagina = VisualTreeHelper.GetParent(pagina);
        if (pagina is System.Windows.Controls.Page p && p.DataContext is TuningViewModel tuning
            && tuning.LoadCommand.CanExecute(null))
            tuning.LoadCommand.Execute(null);
    }

    private void OnGiocoAcceso(object sender, RoutedEventArgs e)
    {
        // The IsActive guard stops a re-entrant call when the checkbox follows a state change that
        // came from elsewhere.
        if (!_vm.IsActive && _vm.ActivateCommand.CanExecute(null))
            _vm.ActivateCommand.Execute(null);
    }

    private void OnGiocoSpento(object sender, RoutedEventArgs e)
    {
        // Same guard as on activation: unchecking because IsActive already went false does not
        // deactivate twice.
        if (_vm.IsActive && _vm.DeactivateCommand.CanExecute(null))
            _vm.DeactivateCommand.Execute(null);
    }
}
