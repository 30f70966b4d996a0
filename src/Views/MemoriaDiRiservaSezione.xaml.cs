/*
 * A user control whose data context is the TuningViewModel taken from the app's service container.
 * Its button handler first asks for confirmation in a modal dialog owned by the window holding the
 * control, and only then runs the view model's restore-pagefile command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Helpers;
using BraleTra.ViewModels;

namespace BraleTra.Views;

/// <summary>
/// La sezione della memoria di riserva: il bottone che la rimette automatica
/// chiede prima conferma.
/// </summary>
public partial class MemoriaDiRiservaSezione : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
{
    public MemoriaDiRiservaSezione()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<TuningViewModel>();
    }

    private void OnRimettiAutomatica(object sender, RoutedEventArgs e)
    {
        var conferma = new ConfirmDialog(
            TuningViewModel.DomandaMemoriaRiserva,
            TuningViewModel.SpiegazioneMemoriaRiserva,
            true,
            false,
            Loc.T("Rimetti automatica", "Set back to automatic"),
            Loc.T("Annulla", "Cancel"))
        { Owner = Window.GetWindow(this) };
        // ShowDialog returns null or false when the dialog is cancelled or dismissed, so anything
        // but true leaves the setting untouched.
        if (conferma.ShowDialog() != true) return;
        if (DataContext is TuningViewModel vm) vm.RestorePagefileCommand.Execute(null);
    }
}
