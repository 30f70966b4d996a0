/*
 * Hosts the hardware view model, taken from the app's service container, and rereads its tiles
 * whenever the page is loaded again after its first load. Clicking a tile or the report button
 * navigates through the navigation service, and failures in rereading or navigating are logged as
 * warnings instead of propagating.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Services;
using BraleTra.ViewModels;

namespace BraleTra.Views;

public partial class HardwareInfoPage : Page
{
    /// <summary>
    /// Set by the first Loaded event, so only later loads (returning to the page) trigger a reread.
    /// </summary>
    private bool _giaAperta;

    public HardwareInfoPage()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<HardwareInfoViewModel>();
        Loaded += OnAperta;
    }

    // --- Al rientro, le tessere ---
    private async void OnAperta(object sender, RoutedEventArgs e)
    {
        if (!_giaAperta)
        {
            _giaAperta = true;
            return;
        }

        try
        {
            // If the DataContext has been replaced by another object, the reread is skipped.
            if (DataContext is HardwareInfoViewModel vm)
            {
                await vm.RileggiLeTessereAsync();
            }
        }
        catch (Exception ex)
        {
            // The handler is async void, so errors are logged here rather than rethrown.
            Log.Warn("hardware", "rilettura delle tessere: " + ex.Message);
        }
    }

    // --- Aprire la pagina di una tessera ---
    private void OnTessera(object sender, RoutedEventArgs e)
    {
        // A tile carries its TesseraHardware as DataContext; any other sender, or an empty
        // destination, does nothing.
        if (sender is not FrameworkElement elemento ||
            elemento.DataContext is not TesseraHardware t ||
            string.IsNullOrEmpty(t.Destinazione))
        {
            return;
        }

        // Destinazione is a bare type name resolved in BraleTra.Views; an unknown name yields
        // null, which Vai ignores.
        Vai(Type.GetType("BraleTra.Views." + t.Destinazione));
    }

    private void OnCreaIlReport(object sender, RoutedEventArgs e)
    {
        Vai(typeof(ReportPage));
    }

    /// <summary>
    /// A null type, for example from an unresolved destination name, is a no-op.
    /// </summary>
    private static void Vai(Type? pagina)
    {
        if (pagina is null)
        {
            return;
        }

        try
        {
            App.Services.GetRequiredService<INavigationService>().Navigate(pagina);
        }
        catch (Exception ex)
        {
            Log.Warn("hardware", "navigazione: " + ex.Message);
        }
    }
}
