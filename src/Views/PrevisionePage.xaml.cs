using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Services;
using BraleTra.ViewModels;

namespace BraleTra.Views;

/// <summary>La pagina della previsione, col rimando al backup quando conviene una copia dei file.</summary>
public partial class PrevisionePage : Page
{
    public PrevisionePage()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<PrevisioneViewModel>();
        // Non nel costruttore: la lettura parte quando la pagina è caricata.
        Loaded += OnLoaded;

        // Il pulsante per la copia dei file si mostra solo quando il
        // modello la consiglia.
        if (DataContext is PrevisioneViewModel vm)
        {
            vm.PropertyChanged += (_, e) =>
            {
                // Only this property changes the button; other notifications are ignored.
                if (e.PropertyName == nameof(PrevisioneViewModel.ConsigliaLaCopia))
                    MostraIlPulsante(vm);
            };
            // Applies the current value right away, since the handler only catches later changes.
            MostraIlPulsante(vm);
        }
    }

    private void MostraIlPulsante(PrevisioneViewModel vm)
    {
        // The view model may notify from a background thread; the control is only touched on the
        // UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => MostraIlPulsante(vm));
            return;
        }
        BtnCopia.Visibility = vm.ConsigliaLaCopia ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// async void because it is an event handler; an exception from AvviaAsync is not caught here.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is PrevisioneViewModel vm)
            await vm.AvviaAsync();
    }

    /// <summary>Si va in Backup per fare la copia dei file.</summary>
    private void OnCopiaDeiFile(object sender, RoutedEventArgs e)
    {
        try { App.Services.GetRequiredService<INavigationService>().Navigate(typeof(BackupPage)); }
        catch (Exception ex) { Log.Warn("dischi", "verso il backup: " + ex.Message); }
    }
}
