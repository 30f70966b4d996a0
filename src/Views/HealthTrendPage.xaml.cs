/*
 * Binds the health trend view model from the service container and asks it to refresh every time
 * the page becomes visible.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.ViewModels;

namespace BraleTra.Views;

public partial class HealthTrendPage : Page
{
    private readonly HealthTrendViewModel _vm;

    public HealthTrendPage()
    {
        InitializeComponent();
        _vm = App.Services.GetRequiredService<HealthTrendViewModel>();
        DataContext = _vm;
        IsVisibleChanged += OnVisibleChanged;
    }

    private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only the change to visible refreshes; hiding the page does nothing.
        if (e.NewValue is true) _vm.RefreshAsync();
    }
}
