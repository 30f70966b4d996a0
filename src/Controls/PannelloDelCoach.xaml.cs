using System.Windows;
using System.Windows.Controls;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Controls;

/// <summary>
/// Il fumetto dell’assistenza alla guida: mostra il passo corrente, il
/// tratteggio del percorso e, quando serve, ciò che resta da fare.
/// </summary>
public partial class PannelloDelCoach : UserControl
{
    public PannelloDelCoach()
    {
        InitializeComponent();
    }

    /// <summary>«Avanti»: il passo successivo, o «Chiudi la guida» alla fine.</summary>
    public event EventHandler? Avanti;

    /// <summary>Interrompe la guida.</summary>
    public event EventHandler? Esci;

    private void OnAvanti(object sender, RoutedEventArgs e) => Avanti?.Invoke(this, EventArgs.Empty);
    private void OnEsci(object sender, RoutedEventArgs e) => Esci?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Mostra lo stato corrente del percorso. Va chiamato dopo ogni spostamento,
    /// perché il fumetto segua la guida.
    /// </summary>
    /// <param name="dicoCosaManca">
    /// Se mostrare ciò che manca del passo corrente, quando non sta per avanzare
    /// e la guida non è finita.
    /// </param>
    public void Mostra(MotoreDelCoach motore, bool dicoCosaManca)
    {
        if (motore is null) return;

        var m = motore.Messaggio();
        var perSempre = motore.Finita;

        CoachEtichetta.Text = m.Etichetta;
        CoachTitolo.Text = m.Titolo;
        CoachTesto.Text = m.CosaFare;
        CoachPerche.Text = m.Perche;
        CoachPerche.Visibility = string.IsNullOrEmpty(m.Perche) ? Visibility.Collapsed : Visibility.Visible;

        CoachFatto.Text = Loc.T(
            "Fatto: {0}. Passo al successivo…",
            "Done: {0}. Moving on…",
            m.Fatto);
        // The "done" row shows only while the engine is about to move on.
        CoachFattoRiga.Visibility = motore.StaPerAvanzare ? Visibility.Visible : Visibility.Collapsed;

        CoachManca.Text = m.CosaManca;
        // What is missing shows only when asked, not advancing, not finished, and with text to
        // show.
        CoachManca.Visibility = dicoCosaManca && !motore.StaPerAvanzare && !perSempre && !string.IsNullOrEmpty(m.CosaManca)
            ? Visibility.Visible : Visibility.Collapsed;

        // Il tratteggio del percorso: uno per passo.
        while (CoachTratti.Children.Count < motore.Passi)
        {
            var t = new Border
            {
                Width = 24, Height = 4, Margin = new Thickness(0, 0, 4, 0)
            };
            t.SetResourceReference(Border.CornerRadiusProperty, "RaggioCorsia");
            CoachTratti.Children.Add(t);
        }

        while (CoachTratti.Children.Count > motore.Passi)
            CoachTratti.Children.RemoveAt(CoachTratti.Children.Count - 1);

        for (var i = 0; i < CoachTratti.Children.Count; i++)
        {
            // Done steps, or all once finished, are green; the current one blue; the rest neutral.
            string risorsa = perSempre || i < motore.Indice ? "OkPunto" : i == motore.Indice ? "Blu" : "Superficie3";
            ((Border)CoachTratti.Children[i]).SetResourceReference(Border.BackgroundProperty, risorsa);
        }

        // At the end the "next" button becomes "close" and "exit" is hidden, since both would
        // close the guide.
        CoachIcona.Symbol = perSempre ? Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24 : Wpf.Ui.Controls.SymbolRegular.ChatHelp24;
        CoachAvanti.Content = perSempre ? Loc.T("Chiudi la guida", "Close the guide") : Loc.T("Avanti", "Next");
        CoachEsci.Visibility = perSempre ? Visibility.Collapsed : Visibility.Visible;
    }
}
