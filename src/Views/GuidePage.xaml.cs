using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.ViewModels;

namespace BraleTra.Views;

/// <summary>
/// Le guide passo passo: l'elenco per gruppi con la ricerca, e la guida scelta.
/// </summary>
public partial class GuidePage : Page
{
    /// <summary>
    /// La guida da aprire al prossimo ingresso nella pagina (chi ci porta la mette prima di
    /// navigare); si usa una volta sola. Null o vuota: nessuna.
    /// </summary>
    public static string? GuidaDaAprire { get; set; }

    private readonly GuideViewModel _vm;

    public GuidePage()
    {
        InitializeComponent();
        _vm = App.Services.GetRequiredService<GuideViewModel>();
        DataContext = _vm;
        Loaded += (_, _) => ApriLaGuidaChiesta();
        IsVisibleChanged += (_, e) => { if (e.NewValue is true) ApriLaGuidaChiesta(); };
    }

    private void ApriLaGuidaChiesta()
    {
        var chiave = GuidaDaAprire;
        if (string.IsNullOrEmpty(chiave)) return;
        GuidaDaAprire = null;
        _vm.ApriGuida(chiave);
    }
}
