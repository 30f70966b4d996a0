using System.Windows;
using System.Windows.Controls;

namespace BraleTra.Controls;

public partial class BarraDellAzione : UserControl
{
    /// <summary>La cosa da fare: di solito un pulsante (primario, una soltanto).</summary>
    public static readonly DependencyProperty AzioneProperty =
        DependencyProperty.Register(nameof(Azione), typeof(object), typeof(BarraDellAzione));

    /// <summary>Cosa tocca e quanto pesa.</summary>
    public static readonly DependencyProperty RiepilogoProperty =
        DependencyProperty.Register(nameof(Riepilogo), typeof(object), typeof(BarraDellAzione));

    public object Azione
    {
        get => GetValue(AzioneProperty);
        set => SetValue(AzioneProperty, value);
    }

    public object Riepilogo
    {
        get => GetValue(RiepilogoProperty);
        set => SetValue(RiepilogoProperty, value);
    }

    /// <summary>
    /// Il «torna in cima» lo sa fare la finestra; il bottone qui chiama questo codice,
    /// così la barra resta rifinitura della pagina e non prende pezzi del cablaggio.
    /// </summary>
    public static System.Action? QuandoTornaInCima;

    /// <summary>A barra creata.</summary>
    public BarraDellAzione()
    {
        InitializeComponent();
    }

    /// <summary>
    /// La finestra dice alla barra se la pagina sta scorrendo, e il «torna in cima» si
    /// vede o no — la barra non consulta lo scorrimento.
    /// </summary>
    public void MostraTornaInCima(bool si)
    {
        // Hidden and not Collapsed: the column keeps its width, so the action button does not
        // shift when the arrow appears.
        TornaInCima.Visibility = si ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>Il pulsante «torna in cima» è stato premuto.</summary>
    private void OnTornaInCima(object sender, RoutedEventArgs e) => QuandoTornaInCima?.Invoke();
}
