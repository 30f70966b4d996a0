using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BraleTra.Controls;

/// <summary>
/// L'avviso "alcune cose qui dentro ti chiedono i permessi di amministratore".
///
/// <para>Dirlo dentro la schermata che le fa, prima che l'operazione parta, evita di
/// scoprirlo nel momento più scomodo.</para>
/// <para>Lo legge una sola volta all'avvio: <see cref="WindowsPrincipal.IsInRole"/> non cambia a processo vivo.</para>
/// </summary>
public class AvvisoAmministratore : ContentControl
{
    /// <summary>
    /// Calcolato una volta all'avvio. Se la lettura fallisce si presume
    /// elevati, per non raccontare un ostacolo inventato.
    /// </summary>
    public static bool Elevato { get; } = Calcola();

    private static bool Calcola()
    {
        try
        {
            // The identity is disposed once the role has been read; the result stays in Elevato
            // for the rest of the process.
            using var attuale = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(attuale).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return true; }
    }

    public AvvisoAmministratore()
    {
        // Decided only in the constructor: Elevato cannot change, so the notice never needs
        // updating.
        if (Elevato)
        {
            // Nascosto del tutto: un contenitore vuoto lascerebbe un margine appeso
            // tra i comandi.
            Visibility = Visibility.Collapsed;
            return;
        }

        // The margin is only set when the notice is visible.
        Margin = new Thickness(0, 0, 0, 16);
        Content = Costruisci();
    }

    private static UIElement Costruisci()
    {
        var riga = new Grid();
        riga.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        riga.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var icona = new Icona { Symbol = SymbolRegular.ShieldQuestion24, FontSize = 16,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 10, 0) };
        icona.SetResourceReference(Control.ForegroundProperty, "AppAmber");
        Grid.SetColumn(icona, 0);
        riga.Children.Add(icona);

        var testo = new TextBlock
        {
            Text = BraleTra.Helpers.Loc.T(
                "Alcune operazioni di questa schermata richiedono i permessi di amministratore, e questa copia di BraleTra non li ha: quelle non partono. La versione installata li ha già.",
                "Some operations on this screen need administrator rights, and this copy of BraleTra doesn't have them, so those won't start. The installed version already has them."),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
        };
        // Testo1 e non l'ambra: un avviso che dice cosa non funziona non si colora da segnalazione fine a se stessa.
        testo.SetResourceReference(TextBlock.ForegroundProperty, "Testo1");
        Grid.SetColumn(testo, 1);
        riga.Children.Add(testo);

        // Superficie + bordo, non l'ambraSoft del rinvio di tinta: questo avverte di
        // un'operazione che non partirà, non racconta una scelta fatta altrove.
        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 11, 14, 11),
            BorderThickness = new Thickness(1),
            Child = riga,
        };
        card.SetResourceReference(Border.BackgroundProperty, "Superficie");
        card.SetResourceReference(Border.BorderBrushProperty, "Bordo");
        return card;
    }
}
