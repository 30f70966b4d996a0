using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;
using BraleTra.Controls;
using BraleTra.ViewModels;

namespace BraleTra.Views;

/// <summary>
/// La pagina del risolutore di problemi. Al caricamento apre il modello
/// della pagina.
/// </summary>
public partial class DiagnosticPage : Page
{
    public DiagnosticPage()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<DiagnosticViewModel>();

        // Loaded fires again each time the page re-enters the visual tree, so ApriLaPagina can run
        // on every return to this page, not just once.
        Loaded += async (_, _) =>
        {
            if (DataContext is DiagnosticViewModel vm)
                await vm.ApriLaPagina();
        };
    }
}
