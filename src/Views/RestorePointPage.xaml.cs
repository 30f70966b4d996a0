using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.ViewModels;

namespace BraleTra.Views
{
    /// <summary>
    /// Strumenti → Punto di Ripristino.
    /// </summary>
    public partial class RestorePointPage : Page
    {
        /// <summary>
        /// Set only by CreaIlCoach, called from the constructor after InitializeComponent so the
        /// named elements exist.
        /// </summary>
        private CoachDiPagina? _coach;
        internal CoachDiPagina? Coach => _coach;

        private void CreaIlCoach(RestorePointViewModel vm)
        {
            // Here the coach watches only the view model and the page; there is no item list to
            // follow.
            _coach = new CoachDiPagina(this,
                    PannelloCoach,
                    Scorrimento,
                    guidaId: "ripristino",
                    GuidaDelRipristino.CreaIlMotore(() => vm.StatoPerIlCoach),
                    BersaglioDelPasso)
                .Guarda(vm)
                .SeguiLaPagina();
        }

        /// <summary>
        /// Il passo `protezione` si mostra sulla scheda di conferma se è
        /// visibile, altrimenti sulla fascia di stato.
        /// </summary>
        private (FrameworkElement? Scheda, FrameworkElement? Pulsante) BersaglioDelPasso(string passo)
            => passo switch
            {
                "protezione" => SchedaConferma.IsVisible
                    ? (SchedaConferma, null)
                    : (FasciaStato, null),
                // La fascia mostra il pulsante e la barra di avanzamento.
                "crea" => (FasciaStato, null),
                _ => (null, null),
            };

        /// <summary>
        /// InitializeComponent must come before CreaIlCoach, because BersaglioDelPasso reads
        /// elements created by the XAML.
        /// </summary>
        public RestorePointPage()
        {
            InitializeComponent();

            var vm = App.Services.GetRequiredService<RestorePointViewModel>();
            DataContext = vm;
            CreaIlCoach(vm);
        }
    }
}
