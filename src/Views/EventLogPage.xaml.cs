using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.ViewModels;

namespace BraleTra.Views;

/// <summary>
/// La scheda degli errori di Windows (Registro eventi). Al primo caricamento legge gli errori.
/// </summary>
public partial class EventLogPage : Page
{
    public EventLogPage()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<EventLogViewModel>();

        // Once read, the list stays until Ricontrolla asks for a new reading.
        Loaded += (_, _) =>
        {
            if (DataContext is EventLogViewModel { HasScanned: false } vm && vm.ScanCommand.CanExecute(null))
                vm.ScanCommand.Execute(null);
        };
    }
}
