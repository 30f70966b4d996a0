using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.ViewModels;
using Ui = Wpf.Ui.Controls;
using Wui = Wpf.Ui.Appearance;
using WpfApp = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfDataGrid = System.Windows.Controls.DataGrid;
using RadioButton = System.Windows.Controls.RadioButton;

namespace BraleTra.Views;

/// <summary>
/// Impostazioni, in cinque schede: il programma, questo computer, cosa fa da solo,
/// privacy e telefono. Una scheda alla volta, scelta con le linguette in alto.
/// </summary>
public partial class SettingsPage : Page
{
    // I numeri delle schede, in ordine: l'ordine di Schede, che sta sotto, e basta.
    public const int NumeroSchedaBraleTra = 0;
    /// <summary>
    /// These values must match the order of Schede and the Tag strings in the XAML, because
    /// OnSchedaImpostazioni parses the tag as this index.
    /// </summary>
    public const int NumeroSchedaQuestoComputer = 1;
    public const int NumeroSchedaCosaFaDaSolo = 2;
    public const int NumeroSchedaPrivacy = 3;
    public const int NumeroSchedaTelefono = 4;

    /// <summary>
    /// Set from outside before navigating here; it is consumed and reset to -1 at the next Loaded,
    /// so it applies once.
    /// </summary>
    public static int SchedaDaAprire { get; set; } = -1;

    /// <summary>La scheda che mostra una schermata chiesta per chiave; -1 se nessuna.</summary>
    public static int SchedaDellaChiave(string schermata) =>
        schermata is "controllo-automatico" or "pulizia-periodica" ? NumeroSchedaCosaFaDaSolo : -1;

    // la scheda aperta ora; -1 finché non se n'è aperta nessuna
    private int _schedaAperta = -1;

    public SettingsPage()
    {
        InitializeComponent();
        var vm = App.Services.GetRequiredService<SettingsViewModel>();
        DataContext = vm;
        Loaded += OnLoadedAutomazioni;
        SchedaTelefono.DataContext = App.Services.GetRequiredService<TelefonoViewModel>();
        // Opening the first tab in the constructor sets _schedaAperta, so the first change the
        // user makes afterwards gets the fade.
        ApriScheda(NumeroSchedaBraleTra);
    }

    /// <summary>Le schede, linguetta e contenuto, nell'ordine dei numeri qui sopra.</summary>
    private (RadioButton Linguetta, UIElement Scheda)[] Schede => new (RadioButton, UIElement)[]
    {
        (LinguettaProgramma, SchedaProgramma),
        (LinguettaComputer, SchedaComputer),
        (LinguettaAutomatico, SchedaAutomatico),
        (LinguettaPrivacy, SchedaPrivacy),
        (LinguettaTelefono, SchedaTelefono),
    };

    private void OnSchedaImpostazioni(object sender, RoutedEventArgs e)
    {
        // A tab button with no numeric Tag is ignored and the open tab stays as it is.
        if (sender is RadioButton linguetta && int.TryParse(linguetta.Tag as string, out int quale))
            ApriScheda(quale);
    }

    /// <summary>Una scheda alla volta, nell'ordine di Schede: l'indice è quello, i tag dell'XAML coincidono.</summary>
    public void ApriScheda(int quale)
    {
        var schede = Schede;
        // An index out of range, such as -1 from SchedaDellaChiave, falls back to the first tab.
        if (quale < 0 || quale >= schede.Length) quale = NumeroSchedaBraleTra;
        for (var i = 0; i < schede.Length; i++)
        {
            bool aperta = i == quale;
            schede[i].Linguetta.IsChecked = aperta;
            schede[i].Scheda.Visibility = aperta ? Visibility.Visible : Visibility.Collapsed;
        }
        // There is no fade on the first opening (_schedaAperta still -1) or when the same tab is
        // chosen again.
        bool cambiata = _schedaAperta >= 0 && _schedaAperta != quale;
        _schedaAperta = quale;
        // la scheda nuova entra in dissolvenza, ma al cambio, non all'entrare sulla pagina
        if (cambiata && !BraleTra.Helpers.Animazioni.AnimazioniRidotte)
        {
            try
            {
                BraleTra.Helpers.Animazioni.Breve(
                    schede[quale].Scheda, UIElement.OpacityProperty, da: 0, a: 1,
                    durata: PagineAschede.CambioDiScheda,
                    andamento: new CubicEase { EasingMode = EasingMode.EaseOut });
            }
            catch (InvalidOperationException) { }
        }
        // Each tab switch starts from the top, since the tabs share one scroll viewer.
        ScorrimentoImpostazioni?.ScrollToTop();
    }

    /// <summary>
    /// Al rientro sulla pagina si rileggono gli interruttori e i dati del computer,
    /// poi si apre la scheda chiesta da fuori, se ce n'è una.
    /// </summary>
    private void OnLoadedAutomazioni(object sender, RoutedEventArgs e)
    {
        // Each refresh is guarded on its own, so a failure in one still lets the other and the
        // pending tab run.
        try { (DataContext as SettingsViewModel)?.RileggiInterruttori(); }
        catch { }
        try { (DataContext as SettingsViewModel)?.RileggiComputer(); }
        catch { }
        // il comando «apri le impostazioni» arriva una volta sola, non a ogni trovarsi su Impostazioni
        if (SchedaDaAprire >= 0) { ApriScheda(SchedaDaAprire); SchedaDaAprire = -1; }
    }

    private async void OnUninstallApp(object sender, RoutedEventArgs e)
    {
        using var segno = SegnoDiLavoro.Inizia(sender);
        var owner = Window.GetWindow(this);
        var scelta = new ConfirmDialog(
            Loc.T("Disinstallare BraleTra da questo computer?", "Uninstall BraleTra from this computer?"),
            Loc.T("Il programma viene disinstallato da Windows. Subito dopo si sceglie se tenere o cancellare i dati salvati su questo computer.",
                "The program is removed from Windows. Right after, you choose whether to keep or delete the data saved on this computer."),
            true, false,
            testoSi: Loc.T("Disinstalla BraleTra", "Uninstall BraleTra"),
            testoNo: Loc.T("Annulla", "Cancel")) { Owner = owner };
        // Closing or cancelling the first dialog ends the uninstall before anything else is asked.
        if (scelta.ShowDialog() != true) return;

        var cancellaDati = new ConfirmDialog(
            Loc.T("Cancellare anche i dati di BraleTra?", "Also delete the BraleTra data?"),
            Loc.T("I dati sono il diario del computer (le misure raccolte giorno per giorno), le impostazioni e i report salvati. Tenendoli, una reinstallazione futura riparte da dove era rimasta.",
                "The data is the computer’s history (the measurements collected day by day), the settings and the saved reports. If you keep them, a future reinstall picks up where it left off."),
            false, false,
            testoSi: Loc.T("Cancella anche i dati", "Delete the data too"),
            testoNo: Loc.T("Annulla", "Cancel"),
            testoTerzo: Loc.T("Tieni i dati", "Keep the data"),
            nota: Loc.T("Non si può annullare: i dati cancellati non si recuperano.",
                "It can't be undone: deleted data can't be recovered.")) { Owner = owner };
        var detto = cancellaDati.ShowDialog();
        // Delete returns true and Keep sets TerzaScelta; any other close, Cancel or the X, aborts
        // the whole uninstall.
        if (!(detto == true) && !cancellaDati.TerzaScelta) return; // chiuso con la X: non si fa nulla

        var cancella = detto == true;
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try
        {
            // If the telemetry service can't be resolved, a null sender is passed and the
            // uninstall still goes ahead.
            ITelemetryService? telemetria = null;
            try { telemetria = App.Services.GetService<ITelemetryService>(); }
            catch { }
            // The server notice is capped at 10 seconds so a slow network can't block the
            // uninstall; the wait cursor is cleared even if it throws.
            await DisinstallazioneApp.AvvisaIlServerAsync(
                telemetria != null ? new Func<System.Threading.Tasks.Task>(telemetria.SendUninstallAsync) : null,
                TimeSpan.FromSeconds(10));
        }
        finally { System.Windows.Input.Mouse.OverrideCursor = null; }

        var avviata = DisinstallazioneApp.Avvia(cancella);
        // The loop repeats while the user chooses Try again; any other answer leaves the loop with
        // nothing started.
        while (!avviata && DangerGate.Errore(
            Loc.T("La rimozione non è partita", "The removal didn't start"),
            Loc.T("Windows non ha avviato la disinstallazione di BraleTra.",
                "Windows didn't start the BraleTra uninstall."),
            Loc.T("Riprova. Se ancora non parte, rimuovi BraleTra da Impostazioni di Windows, App installate.",
                "Try again. If it still doesn't start, remove BraleTra from Windows Settings, Installed apps."),
            "",
            Loc.T("Riprova", "Try again"),
            ""))
        {
            avviata = DisinstallazioneApp.Avvia(cancella);
        }
    }

    private void OnNovita(object sender, RoutedEventArgs e)
    {
        try { (System.Windows.Window.GetWindow(this) as MainWindow)?.ApriLeNovita(); }
        catch (Exception ex) { Log.Warn("novita", $"non aperte dalle impostazioni: {ex.Message}"); }
    }

    /// <summary>
    /// Rilancia la visita guidata del programma.
    /// </summary>
    private void OnReplayTutorial(object sender, RoutedEventArgs e)
    {
        try { (System.Windows.Window.GetWindow(this) as MainWindow)?.StartTour(false); }
        catch { }
    }

    private void OnEmailNavigate(object sender, RequestNavigateEventArgs e)
    {
        ApriDocumento.ApriIndirizzo(e.Uri.AbsoluteUri);
        e.Handled = true;
    }
}
