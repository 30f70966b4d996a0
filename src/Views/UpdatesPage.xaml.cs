/*
 * Builds the Updates page: the constructor takes the view model from the service container, sets
 * it as the data context and creates the coach, which watches the view model, its Updates list and
 * the page. Every Loaded event starts RicaricaQuadroAsync without awaiting it, then calls
 * PrimaApertura.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.ViewModels;

namespace BraleTra.Views;

/// <summary>
/// The Updates page.
/// </summary>
public partial class UpdatesPage : Page
{
    private Helpers.CoachDiPagina? _coach;

    /// <summary>Il coach, o null se non c'è.</summary>
    internal Helpers.CoachDiPagina? Coach => _coach;

    /// <summary>
    /// Crea il coach della schermata e gli dice cosa guardare.
    /// </summary>
    private void CreaIlCoach(UpdatesViewModel vm)
    {
        // Unknown step names map to a null element.
        System.Func<string, (FrameworkElement, FrameworkElement?)> bersaglio = passo =>
            passo switch
            {
                "controlla" => (BtnRicontrolla, null),
                "scegli" => (TabellaProgrammi, null),
                "aggiorna" => (AzioniElenco, BtnAggiornaScelti),
                _ => (null!, null),
            };

        _coach = new Helpers.CoachDiPagina(
            this, PannelloCoach, Scorrimento,
            "updates",
            Services.GuidaDegliAggiornamenti.Crea(() => vm.StatoPerIlCoach),
            bersaglio).Guarda(vm).GuardaLElenco(vm.Updates).SeguiLaPagina();
    }

    /// <summary>Scorre fino al titolo dell'elenco.</summary>
    private void OnVaiAllElenco(object sender, RoutedEventArgs e)
    {
        // The title's origin, taken relative to Scorrimento, gives its distance from the visible
        // top. With offset 300 and Y 120 the new offset is 412, leaving the title 8 pixels below
        // the top.
        var punto = TitoloElenco.TransformToAncestor(Scorrimento)
            .Transform(new System.Windows.Point(0, 0));
        Scorrimento.ScrollToVerticalOffset(Scorrimento.VerticalOffset + punto.Y - 8);
    }

    public UpdatesPage()
    {
        InitializeComponent();

        var vm = App.Services.GetRequiredService<UpdatesViewModel>();
        DataContext = vm;
        CreaIlCoach(vm);

        Loaded += delegate
        {
            vm.RicaricaQuadroAsync();
            vm.PrimaApertura();
        };
    }
}
