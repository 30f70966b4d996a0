using System.Windows;
using System.Windows.Controls;
using BraleTra.Services;
using BraleTra.ViewModels;

namespace BraleTra.Views.Controls
{
    /// <summary>
    /// Il riquadro "Prima / Dopo": mostra l'esito di una prova, com'era prima e com'era dopo.
    /// </summary>
    public partial class RiquadroPrimaDopo : UserControl
    {
        /// <summary>
        /// Quello da mostrare.
        /// </summary>
        public static readonly DependencyProperty EsitoProperty =
            DependencyProperty.Register(nameof(Esito), typeof(EsitoPrimaDopo), typeof(RiquadroPrimaDopo), new PropertyMetadata(null));

        /// <summary>
        /// Null means nothing to show; the close button sets it back to null.
        /// </summary>
        public EsitoPrimaDopo? Esito
        {
            get => (EsitoPrimaDopo?)this.GetValue(EsitoProperty);
            set => this.SetValue(EsitoProperty, value);
        }

        public RiquadroPrimaDopo()
        {
            this.InitializeComponent();
        }

        /// <summary>Lo chiude senza sganciare un eventuale binding su Esito.</summary>
        private void OnChiudi(object sender, RoutedEventArgs e) => this.SetCurrentValue(EsitoProperty, null);
    }
}
