using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Services;
using BraleTra.ViewModels;
using Ui = Wpf.Ui.Controls;

namespace BraleTra.Views;

/// <summary>
/// Sezione riusabile su audio e video, legata al TuningViewModel.
/// </summary>
public partial class ScattiAudioVideoSezione : UserControl
{
    public ScattiAudioVideoSezione()
    {
        InitializeComponent();
        // Every instance shares the TuningViewModel that the container hands out, whatever
        // DataContext the parent has.
        DataContext = App.Services.GetRequiredService<TuningViewModel>();
    }
}
