using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.ViewModels;
using BraleTra.Views;

namespace BraleTra.Views;

public partial class ProcessesPage : Page
{
    private readonly ProcessesViewModel _vm;

    public ProcessesPage()
    {
        InitializeComponent();

        _vm = App.Services.GetRequiredService<ProcessesViewModel>();
        DataContext = _vm;

        IsVisibleChanged += OnVisibleChanged;
        // Quante righe ci stanno per davvero in questa finestra.
        Helpers.ElencoConUnMinimo.Collega(Scorrimento, Radice, 3, 180);
        FiltroDiVista.Collega(this, "VistaProcessi", _vm, nameof(ProcessesViewModel.Filtro),
            o => _vm.Corrisponde(o as Services.ProcessInfo));
    }

    // Fermo mentre la pagina non si vede; Resume riparte con una lettura nuova.
    private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Stops reading processes while the page is hidden; showing it again resumes with a fresh
        // read.
        if (e.NewValue is bool visibile)
        {
            if (visibile) _vm.Resume();
            else _vm.Pause();
        }
    }
}
