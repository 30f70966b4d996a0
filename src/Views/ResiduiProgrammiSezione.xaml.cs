using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.ViewModels;

namespace BraleTra.Views
{
    /// <summary>
    /// Sezione dei Residui dei Programmi: prende il modello e a ogni
    /// caricamento lancia la prima lettura.
    /// </summary>
    public partial class ResiduiProgrammiSezione : UserControl
    {
        public ResiduiProgrammiSezione()
        {
            InitializeComponent();
            DataContext = App.Services.GetRequiredService<AdvancedToolsViewModel>();
            // Loaded fires each time the section enters the visual tree again, so
            // PrimaLetturaAsync runs on every load, not only the first.
            Loaded += async (_, _) =>
            {
                if (DataContext is AdvancedToolsViewModel vm) await vm.PrimaLetturaAsync();
            };
        }
    }
}
