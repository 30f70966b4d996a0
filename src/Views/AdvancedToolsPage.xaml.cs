using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.ViewModels;

namespace BraleTra.Views;

/// <summary>
/// La scheda degli strumenti avanzati dell'hub Riparazioni: i residui dei programmi, la copia del
/// registro e la cancellazione dello spazio libero.
/// </summary>
public partial class AdvancedToolsPage : Page
{
    public AdvancedToolsPage()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<AdvancedToolsViewModel>();
    }
}
