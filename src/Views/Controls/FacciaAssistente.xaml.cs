/*
 * Shows an assistant face whose visual state follows the Stato dependency property. Each change of
 * Stato reaches VaiAlloStato through the static callback. OnInitialized applies the current value
 * once more, because the callback does not run for the unchanged default Fermo.
 */
using System.Windows;
using System.Windows.Controls;
using BraleTra.Helpers;

namespace BraleTra.Views.Controls;

public partial class FacciaAssistente : UserControl
{
    public FacciaAssistente()
    {
        InitializeComponent();
    }

    /// <summary>Lo stato che mostra.</summary>
    public static readonly DependencyProperty StatoProperty = DependencyProperty.Register(
        nameof(Stato), typeof(StatoFaccia), typeof(FacciaAssistente),
        new PropertyMetadata(StatoFaccia.Fermo, QuandoCambiaStato));

    public StatoFaccia Stato
    {
        get => (StatoFaccia)GetValue(StatoProperty);
        set => SetValue(StatoProperty, value);
    }

    private static void QuandoCambiaStato(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FacciaAssistente f) f.VaiAlloStato((StatoFaccia)e.NewValue);
    }

    protected override void OnInitialized(System.EventArgs e)
    {
        base.OnInitialized(e);
        VaiAlloStato(Stato);
    }

    /// <summary>
    /// Any value without its own case, Fermo included, falls to the "Fermo" state.
    /// </summary>
    private void VaiAlloStato(StatoFaccia stato)
    {
        // Senza movimento, la misura si mostra come l'ascolto.
        var nome = stato switch
        {
            StatoFaccia.Ascolta => "Ascolta",
            StatoFaccia.Misura => Movimento.Attive ? "Misura" : "Ascolta",
            StatoFaccia.Consegna => "Consegna",
            StatoFaccia.NonSo => "NonSo",
            _ => "Fermo",
        };
        // Passing true plays the transitions defined between states instead of jumping straight to
        // the new one.
        VisualStateManager.GoToElementState(Radice, nome, true);
    }
}
