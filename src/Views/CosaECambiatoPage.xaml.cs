using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Services;
using BraleTra.ViewModels;

namespace BraleTra.Views;

/// <summary>
/// Il diario di cosa cambia nel tempo su questa macchina, dall'ultima volta.
/// </summary>
public partial class CosaECambiatoPage : Page
{
    private readonly CosaECambiatoViewModel _vm;

    public CosaECambiatoPage()
    {
        InitializeComponent();
        _vm = App.Services.GetRequiredService<CosaECambiatoViewModel>();
        DataContext = _vm;
        // The page reloads every time it becomes visible, not only when it is created.
        IsVisibleChanged += OnVisibleChanged;
    }

    /// <summary>Si aggiorna a ogni apertura.</summary>
    private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The refresh is started without being awaited, so its exceptions are not observed here.
        if (e.NewValue is true) _ = _vm.RefreshAsync();
    }

    /// <summary>Apre la pagina dell'azione proposta.</summary>
    private void OnAzione(object sender, RoutedEventArgs e) => ApriLaPagina(_vm.AzionePagina);

    /// <summary>Aprendo una riga si apre la pagina indicata nel suo Tag.</summary>
    private void OnApriRiga(object sender, RoutedEventArgs e) =>
        ApriLaPagina((sender as FrameworkElement)?.Tag as string);

    private static void ApriLaPagina(string nome)
    {
        // The name is resolved only within the BraleTra.Views namespace; an empty or unknown name
        // does nothing.
        var tipo = string.IsNullOrEmpty(nome) ? null : Type.GetType("BraleTra.Views." + nome);
        if (tipo is null) return;
        // Navigation errors are logged as warnings and not shown to the user.
        try { App.Services.GetRequiredService<INavigationService>().Navigate(tipo); }
        catch (Exception ex) { Log.Warn("confronto", "navigazione: " + ex.Message); }
    }
}
