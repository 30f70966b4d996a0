/*
 * Builds an error window on a CorniceFinestra frame: a paragraph saying what happened, an optional
 * styled block saying what to do next, an optional collapsible read-only details box, and a Close
 * button with an optional retry button. Only the retry button sets Riprova to true, so a caller
 * reads Riprova after the window has closed to learn whether to retry.
 */
using System.Windows;
using System.Windows.Controls;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;

namespace BraleTra.Helpers;

/// <summary>
/// La finestra d'errore di <see cref="DangerGate.Errore(string, string, string, string, string, string)"/>:
/// che cosa è successo, che cosa fare adesso, il dettaglio tecnico dietro «Dettagli» e, se
/// c'è, il pulsante per riprovare.
/// </summary>
public sealed class FinestraDiErrore : Window
{
    /// <summary>Vero se la finestra si è chiusa col pulsante di riprova.</summary>
    public bool Riprova { get; private set; }

    public FinestraDiErrore(string titolo, string sottotitolo, string cosaESuccesso, string cosaFare,
        string dettagli = "", string testoRiprova = "")
    {
        Animazioni.AllApertura(this);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var f = new CorniceFinestra(this, titolo, sottotitolo ?? "", "Tf.Finestra.Icona.Pericolo",
            SymbolRegular.ErrorCircle24, larghezza: 480);
        f.Chiudi.Click += (_, _) => Close();
        // The gap below the paragraph is 14 only when a "what to do" block follows it; otherwise
        // it is 0.
        f.Paragrafo(cosaESuccesso ?? "", sotto: string.IsNullOrEmpty(cosaFare) ? 0 : 14);
        if (!string.IsNullOrEmpty(cosaFare))
        {
            var passo = new ContentControl { Content = cosaFare };
            passo.SetResourceReference(StyleProperty, "Tf.Messaggio.Guarda");
            f.Corpo.Children.Add(passo);
        }
        // A details string of only spaces adds no expander, whereas cosaFare only needs to be
        // non-empty.
        if (!string.IsNullOrWhiteSpace(dettagli))
        {
            var sotto = new Expander
            {
                Header = Loc.T("Dettagli", "Details"),
                Margin = new Thickness(0, 14, 0, 0),
                Content = new TextBox
                {
                    Text = dettagli, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 200, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                },
            };
            f.Corpo.Children.Add(sotto);
        }
        // Close takes the primary style only when there is no retry button, so exactly one button
        // looks primary.
        var chiudi = f.Pulsante(Loc.T("Chiudi", "Close"),
            string.IsNullOrEmpty(testoRiprova) ? "Tf.Pulsante.Principale" : "Tf.Pulsante.Secondario");
        // With IsCancel, Esc closes the window the same way and leaves Riprova false.
        chiudi.IsCancel = true;
        chiudi.Click += (_, _) => Close();
        if (!string.IsNullOrEmpty(testoRiprova))
        {
            var riprova = f.Pulsante(testoRiprova, "Tf.Pulsante.Principale");
            riprova.Margin = new Thickness(10, 0, 0, 0);
            // Enter triggers retry, and retry also gets the focus once the window has loaded.
            riprova.IsDefault = true;
            riprova.Click += (_, _) => { Riprova = true; Close(); };
            Loaded += (_, _) => riprova.Focus();
        }
        else
        {
            chiudi.IsDefault = true;
            Loaded += (_, _) => chiudi.Focus();
        }
    }
}
