using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.ViewModels;

namespace BraleTra.Views;

/// <summary>
/// La pagina del sostegno a BraleTra: come donare, e due riquadri.
///
/// Da una parte la scheda della recensione: chi usa BraleTra può lasciare
/// un voto senza mai aprire le impostazioni. Dall'altra il bottone che porta
/// su Ko-fi per un invito al caffè.
///
/// Il pulsante di Ko-fi apre una pagina esterna nel browser predefinito.
/// </summary>
public partial class DonazioniPage : Page
{
    /// <summary>Il collegamento di Ko-fi viene da un punto solo, per non
    /// scrivere lo stesso indirizzo in due posti della stessa pagina.</summary>
    private static string Collegamento => ModelloCommerciale.IndirizzoDonazioni;

    public DonazioniPage()
    {
        InitializeComponent();

        DataContext = App.Services.GetRequiredService<ReviewViewModel>();

        // A blank donation address leaves the button disabled, so the page still shows without a
        // usable link.
        PulsanteDona.IsEnabled = !string.IsNullOrWhiteSpace(Collegamento);
        ComeFunzionaKofi.Text = InvitoAlCaffe.ComeFunziona;
    }

    // ----------------------------------------------------------------
    // Il pulsante "Dona su Ko-fi"
    // ----------------------------------------------------------------
    
    private void OnDona(object sender, RoutedEventArgs e)
    {
        // This check repeats the one in the constructor, so a click never passes an empty address
        // to ApriIndirizzo.
        if (string.IsNullOrWhiteSpace(Collegamento))
            return;

        // A failure to open the browser is only logged; the user gets no message and the page
        // stays as it is.
        if (!ApriDocumento.ApriIndirizzo(Collegamento))
            Log.Warn("donazioni",
                "pagina delle donazioni non aperta");
    }
}
