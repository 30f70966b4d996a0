/*
 * Shows a banner that stays collapsed until a different remembered account is known and Cosa is
 * not blank; then it shows the phrase from UtenteDellaSessione.FraseAltroAccount next to an amber
 * person icon. The banner refreshes on every load, on every change of Cosa, and whenever the
 * static DiversoSaputo event fires. It subscribes to that event on load and unsubscribes on
 * unload.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using BraleTra.Helpers;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BraleTra.Controls;

/// <summary>
/// La fascia in cima a una schermata che avvisa quando è ricordato un altro account
/// (<see cref="Helpers.UtenteDellaSessione"/>) e dice quale — l'email e il nome.
/// </summary>
public class AvvisoAltroAccount : ContentControl
{
    public AvvisoAltroAccount()
    {
        // Starts collapsed, so neither the banner nor its bottom margin takes space before
        // Aggiorna has decided.
        Visibility = Visibility.Collapsed;
        Margin = new Thickness(0, 0, 0, 12);
        Loaded += (_, _) =>
        {
            // The static event would otherwise keep this control alive. Each Loaded adds the
            // handler again, paired with the removal on Unloaded.
            UtenteDellaSessione.DiversoSaputo += QuandoSiSa;
            Aggiorna();
        };
        Unloaded += (_, _) => UtenteDellaSessione.DiversoSaputo -= QuandoSiSa;
    }

    /// <summary>
    /// L'account diverso si è saputo mentre questa schermata era aperta: la fascia si
    /// aggiorna subito.
    /// </summary>
    private void QuandoSiSa()
    {
        // Queues the refresh on this control's dispatcher instead of running it inside the event
        // raiser. Any failure to schedule is ignored.
        try { Dispatcher.BeginInvoke(new System.Action(Aggiorna)); }
        catch { }
    }

    public static readonly DependencyProperty CosaProperty =
        DependencyProperty.Register(nameof(Cosa), typeof(string), typeof(AvvisoAltroAccount),
            new PropertyMetadata("", (d, _) => ((AvvisoAltroAccount)d).Aggiorna()));

    /// <summary>Che cosa è stato prodotto — "gli studi video", "il materiale del sito".</summary>
    public string Cosa
    {
        get => (string)GetValue(CosaProperty);
        set => SetValue(CosaProperty, value);
    }

    private void Aggiorna()
    {
        // Both conditions must hold: a blank or whitespace Cosa hides the banner even when another
        // account is remembered.
        if (!UtenteDellaSessione.DiversoRicordato(out var email, out var nome)
            || string.IsNullOrWhiteSpace(Cosa))
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        // Content is rebuilt on every refresh, so the phrase follows the current email, name and
        // Cosa.
        Content = Costruisci(UtenteDellaSessione.FraseAltroAccount(email, nome, Cosa));
        Visibility = Visibility.Visible;
    }

    private static UIElement Costruisci(string frase)
    {
        var riga = new Grid();
        riga.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        riga.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icona = new Icona { Symbol = SymbolRegular.Person24, FontSize = 16, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 10, 0) };
        icona.SetResourceReference(Control.ForegroundProperty, "AppAmber");
        Grid.SetColumn(icona, 0);
        riga.Children.Add(icona);
        var testo = new TextBlock { Text = frase, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center, FontSize = 12, FontWeight = FontWeights.SemiBold };
        testo.SetResourceReference(TextBlock.ForegroundProperty, "AppAmber");
        Grid.SetColumn(testo, 1);
        riga.Children.Add(testo);
        var card = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 11, 14, 11), Child = riga };
        card.SetResourceReference(Border.BackgroundProperty, "AppAmberSoft");
        // The whole phrase becomes the card's automation name, so assistive tools announce the
        // banner as one message.
        System.Windows.Automation.AutomationProperties.SetName(card, frase);
        return card;
    }
}
