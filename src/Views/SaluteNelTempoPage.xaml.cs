using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Services;

namespace BraleTra.Views;

/// <summary>
/// La salute nel tempo, storia e cosa sta succedendo ora. Due linguette: cosa è cambiato, e l
/// andamento della salute.
/// </summary>
public partial class SaluteNelTempoPage : Page, IPaginaAschede
{
    /// <summary>Le pagine delle linguette, nell'ordine dei loro indici.</summary>
    private static readonly Type[] Schede =
    [
        typeof(CosaECambiatoPage), // 0
        typeof(HealthTrendPage),
    ];

    /// <summary>
    /// Tab pages are built only once the page has loaded; until then Aperta and Costruite cannot be
    /// relied on.
    /// </summary>
    private readonly PagineAschede _schede = new PagineAschede();
    /// <summary>
    /// Tab asked for before loading; -1 means none, so loading opens tab 0.
    /// </summary>
    private int _schedaChiesta = -1;

    public SaluteNelTempoPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _schede.Chiedi = Chiedi;
        _schede.Costruisci(Contenuto, Schede);
        // A request made before loading wins over the default first tab, and it is cleared so a
        // later reload goes back to tab 0.
        var da = _schedaChiesta >= 0 ? _schedaChiesta : 0;
        _schedaChiesta = -1;
        Apri(da);
    }

    public int SchedaAperta => _schede.Aperta;

    /// <summary>Chiamata dal menu. Se la pagina non era ancora costruita, la scheda resta a ricordarlo.</summary>
    public void ApriScheda(int indice)
    {
        // Before the tabs exist, Mostra would have nothing to show, so the index is kept for
        // OnLoaded instead.
        if (_schede.Costruite && IsLoaded) Apri(indice);
        else _schedaChiesta = indice;
    }

    private void Apri(int indice)
    {
        // Both tab buttons are set here so that calls from the menu also move the checked tab, not
        // just clicks.
        Linguetta1.IsChecked = indice == 0;
        Linguetta2.IsChecked = indice == 1;
        _schede.Mostra(indice);
    }
    private void OnCreaIlReport(object sender, RoutedEventArgs e)
    {
        // If navigation fails, the error is only logged and the user stays on this page.
        try { App.Services.GetRequiredService<INavigationService>().Navigate(typeof(ReportPage)); }
        catch (Exception ex) { Log.Warn("salute", $"verso il report: {ex.Message}"); }
    }
    private void OnLinguetta1(object sender, RoutedEventArgs e) => Apri(0);
    private void OnLinguetta2(object sender, RoutedEventArgs e) => Apri(1);

}
