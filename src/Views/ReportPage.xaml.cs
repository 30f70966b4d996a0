/*
 * Binds the page to a ReportViewModel taken from the application's service container; there is no
 * other logic.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using BraleTra.Controls;
using BraleTra.Services;
using BraleTra.ViewModels;

namespace BraleTra.Views
{
    public partial class ReportPage : Page
    {
        public ReportPage()
        {
            InitializeComponent();
            // GetRequiredService throws when no ReportViewModel is registered, so the page cannot
            // be built without one.
            DataContext = App.Services.GetRequiredService<ReportViewModel>();
        }
    }
}
