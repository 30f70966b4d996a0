/*
 * Loads the control's markup and binds it to a view model taken from the app's service container.
 */
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace BraleTra.Views
{
    public partial class CancellaSpazioLiberoSezione : UserControl
    {
        /// <summary>
        /// GetRequiredService throws if the view model is not registered, so construction fails
        /// instead of leaving the control unbound.
        /// </summary>
        public CancellaSpazioLiberoSezione()
        {
            InitializeComponent();
            // Il DataContext è il VM degli strumenti avanzati.
            DataContext = App.Services.GetRequiredService<ViewModels.AdvancedToolsViewModel>();
        }
    }
}
