using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.ViewModels;

namespace BraleTra.Views;

/// <summary>
/// La sezione che copia le impostazioni di Windows su altri account e sulla
/// schermata iniziale.
/// </summary>
public partial class CopiaImpostazioniSezione : UserControl
{
    public CopiaImpostazioniSezione()
    {
        InitializeComponent();
        // The view model comes from the application's service container and must be registered
        // there, because GetRequiredService throws when it is not.
        DataContext = App.Services.GetRequiredService<AdvancedToolsViewModel>();
    }
}
