using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.ViewModels;

using RigaMemo = BraleTra.ViewModels.RigaConversazione;

namespace BraleTra.Views;

public partial class AssistentePage : Page
{
    /// <summary>
    /// The page reads its view model straight from the app's service container, so the instance is
    /// whatever lifetime that container registered.
    /// </summary>
    private readonly AssistenteViewModel _vm;
    /// <summary>
    /// True while new text should pull the view down; cleared when the reader scrolls up, set again
    /// on reaching the bottom or on a new question.
    /// </summary>
    private bool _seguiIlTesto = true;
    /// <summary>
    /// Tracks whether the handlers are attached, so Loaded and Unloaded pairs never subscribe twice
    /// or remove what was never added.
    /// </summary>
    private bool _inAscolto;
    /// <summary>
    /// Pixels of slack: within 150 of the end still counts as being at the bottom, so small layout
    /// changes don't break following.
    /// </summary>
    private const double VicinoAlFondo = 150;

    public AssistentePage()
    {
        InitializeComponent();
        _vm = App.Services.GetRequiredService<AssistenteViewModel>();
        DataContext = _vm;
        IsVisibleChanged += OnVisibleChanged;
        // Most recently built instance, used by the static entry point below; an older page that
        // is unloaded or hidden is filtered out there.
        _ultima = this;
        // L'ascolto nasce e muore con la pagina nell'albero: lo stato si rilegge quando so guardarlo
        // e non si accumula a ogni apertura.
        Loaded += (_, _) => Ascolta(true);
        Unloaded += (_, _) => Ascolta(false);
    }

    /// <summary>
    /// A failed reload is only logged, and the pending question is still put, so it is never lost
    /// to a refresh error.
    /// </summary>
    private async Task RileggiEPoniAsync()
    {
        try { await _vm.RefreshAsync(); }
        catch (Exception ex) { Log.Warn("assistente", "rilettura: " + ex.Message); }
        _vm.PorreLaDomandaInSospeso();
    }

    // I punteggi possono cambiare da qualunque thread: si torna al thread dell'interfaccia prima di rileggere.
    private void OnPunteggioCambiato()
    {
        try
        {
            // The refresh task is discarded: its errors are not observed here.
            Dispatcher.BeginInvoke(() => _ = _vm.RefreshAsync());
        }
        catch
        {
            // Accade quando l'evento arriva a pagina già chiusa e dispatcher fermato: si ignora.
        }
    }

    // L'ascolto segue la vita della pagina (Loaded/Unloaded), non i passaggi per il menu, e
    // l'iscrizione è conservata per attaccarci e staccarci senza doppioni.
    private void Ascolta(bool attacca)
    {
        // Repeated calls with the same value do nothing, which keeps the three event sources and
        // row handlers at exactly one subscription.
        if (attacca == _inAscolto) return;
        _inAscolto = attacca;
        if (attacca)
        {
            SaluteCorrente.Cambiato += OnPunteggioCambiato;
            SaluteCorrente.OraCambiata += OnPunteggioCambiato;
            MisureDelGiorno.Cambiato += OnPunteggioCambiato;
            _vm.Conversazione.CollectionChanged += OnConversazioneCambiata;
            // Rows already present get their handler here; rows added later get it in the
            // collection handler.
            foreach (var riga in _vm.Conversazione) riga.PropertyChanged += OnRigaCambiata;
            // Not animated, so returning to the page lands at the end at once.
            ScorriInFondo(sempre: true, animato: false);
        }
        else
        {
            SaluteCorrente.Cambiato -= OnPunteggioCambiato;
            SaluteCorrente.OraCambiata -= OnPunteggioCambiato;
            MisureDelGiorno.Cambiato -= OnPunteggioCambiato;
            _vm.Conversazione.CollectionChanged -= OnConversazioneCambiata;
            // Rows removed from the collection while listening keep their handler, since removals
            // are never unsubscribed.
            foreach (var riga in _vm.Conversazione) riga.PropertyChanged -= OnRigaCambiata;
        }
    }

    private void OnConversazioneCambiata(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only the last new row of a batch decides the scroll behaviour; every new row still gets
        // the text handler.
        RigaMemo? aggiunta = null;
        if (e.NewItems != null)
            foreach (object it in e.NewItems)
                if (it is RigaMemo r) { r.PropertyChanged += OnRigaCambiata; aggiunta = r; }
        // Removals, resets and moves carry no new rows and leave the scroll untouched.
        if (aggiunta is null) return;

        if (aggiunta.EDomanda)
        {
            // La domanda è di chi scrive: si porta in vista anche se si era scorso più in su.
            _seguiIlTesto = true;
            ScorriInFondo(sempre: true);
        }
        else if (EraInFondo())
        {
            _seguiIlTesto = true;
            // At the bottom the reply is brought in from its top if it is taller than the view.
            PortaAllaRisposta(aggiunta);
        }
        else
        {
            _seguiIlTesto = false;
            // Reader is higher up: the position is kept and the down arrow appears instead.
            CeAltroSotto = true;
        }
    }

    private void OnRigaCambiata(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only changes to the shown text move the view; other row properties are ignored.
        if (e.PropertyName != nameof(RigaMemo.TestoVisibile)) return;
        if (!_seguiIlTesto)
        {
            if (!EraInFondo()) CeAltroSotto = true;
            return;
        }
        ScorriInFondo(sempre: false);
    }

    // Un'altra pagina (lo stato del sistema) può spingere una domanda nell'assistente: si apre
    // qui dentro, nella conversazione, senza svuotare quello che il testo ha già preso su di sé.
    public static void PoniLaDomandaSeGiaAperta()
    {
        var vista = _ultima;
        // Does nothing if no page was built or it is not on screen; the question then waits for
        // the next time the page becomes visible.
        if (vista is null || !vista.IsLoaded || !vista.IsVisible) return;
        vista._vm.PorreLaDomandaInSospeso();
    }

    private static AssistentePage? _ultima;

    private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only the hidden-to-visible transition is handled.
        if (e.NewValue is not true) return;

        // Si torna qui ogni volta che la pagina ricompare: i punteggi e lo stato possono essere
        // cambiati mentre si era altrove, e la domanda lasciata in sospeso si pone adesso.
        _vm.ScadiProceduraInSospeso();
        // Not awaited, so the focus request below runs without waiting for the reload.
        _ = RileggiEPoniAsync();

        // Il cursore va da sé nella casella della domanda.
        Dispatcher.BeginInvoke(
            () => CasellaDomanda.Focus(),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    // Invio spedisce: è l'abitudine di chi scrive in chat, non un'opzione da cercare.
    private void OnDomandaKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marked handled before the check, so Enter never inserts a newline even when the command
        // cannot run.
        e.Handled = true;
        if (_vm.ChiediCommand.CanExecute(null)) _vm.ChiediCommand.Execute(null);
    }

    // `sempre = false` solo per gli arrivi di altro testo: torniamo in fondo solo se si stava già
    // seguendo la risposta, non si trascina chi ha scorso più su a rileggere.
    private void ScorriInFondo(bool sempre = true, bool animato = true)
    {
        // Queued at Loaded priority so sizes reflect the newly rendered text before the check and
        // the scroll.
        Dispatcher.BeginInvoke(() =>
        {
            if (!sempre && !EraInFondo()) return;
            // Al primo ingresso si arriva in fondo senza far passare nessuno sotto gli occhi.
            if (!animato) Scorri.ScrollToEnd();
            else ScorrimentoDolce.PortaA(Scorri, Scorri.ScrollableHeight, 220);
            CeAltroSotto = false;
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Also true when nothing scrolls (height zero or less), so a short conversation always counts
    /// as at the bottom.
    /// </summary>
    private bool EraInFondo() =>
        Scorri.ScrollableHeight <= 0 || Scorri.VerticalOffset >= Scorri.ScrollableHeight - VicinoAlFondo;

    // Una risposta viene dall'alto: se è più alta dello schermo si legge cominciando dall'inizio
    // della riga; se ci sta, si va semplicemente in fondo.
    private void PortaAllaRisposta(RigaMemo riga)
    {
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // With no generated or visible container yet, falls back to going to the end.
                if (ListaConversazione.ItemContainerGenerator.ContainerFromItem(riga) is not System.Windows.FrameworkElement contenitore || !contenitore.IsVisible)
                { ScorriInFondo(); return; }
                double visibile = Scorri.ViewportHeight;
                // Fits with 40 px to spare: just go to the end. E.g. viewport 600, item 560 or
                // less scrolls to the end.
                if (contenitore.ActualHeight <= visibile - 40) { ScorriInFondo(); return; }
                // Item top in content coordinates; scrolling to 16 px above it leaves a margin,
                // clamped at zero for the first row.
                double y = contenitore.TransformToAncestor(ContenutoConversazione).Transform(new System.Windows.Point(0, 0)).Y;
                ScorrimentoDolce.PortaA(Scorri, System.Math.Max(0, y - 16), 220);
                CeAltroSotto = false;
            }
            catch { ScorriInFondo(); }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // Sotto, se c'è qualcosa che non si sta guardando, si vede una freccia e non un'intera risposta
    // spinta via all'improvviso.
    public bool CeAltroSotto
    {
        get => (bool)GetValue(CeAltroSottoProperty);
        set => SetValue(CeAltroSottoProperty, value);
    }

    public static readonly DependencyProperty CeAltroSottoProperty =
        DependencyProperty.Register(nameof(CeAltroSotto), typeof(bool), typeof(AssistentePage),
            new PropertyMetadata(false));

    // Lo scorrimento in corso è un movimento automatico: se chi legge tocca la rotella si ferma e
    // si lascia la posizione scelta, senza combatterla a ogni parola nuova.
    private void OnScorrimentoCambiato(object sender, ScrollChangedEventArgs e)
    {
        // Changes of half a pixel or less are layout jitter; a real move up, away from the bottom,
        // stops following and any running smooth scroll.
        if (e.VerticalChange < -0.5 && !EraInFondo())
        {
            _seguiIlTesto = false;
            ScorrimentoDolce.Ferma(Scorri);
        }
        // Checked after the block above, so reaching the bottom always wins and hides the arrow.
        if (EraInFondo()) { _seguiIlTesto = true; CeAltroSotto = false; }
    }

    private void OnTornaInFondo(object sender, RoutedEventArgs e)
    {
        _seguiIlTesto = true;
        ScorrimentoDolce.PortaA(Scorri, Scorri.ScrollableHeight, 320);
        CeAltroSotto = false;
    }

    private void OnAltreClick(object sender, RoutedEventArgs e)
    {
        // Aprirla la tiene aperta.
        if ((sender as FrameworkElement)?.DataContext is not RigaConversazione riga) return;
        // Queued at Background, after layout, so the enlarged row has its final size when it is
        // brought into view.
        riga.AltreAperte = true;
        // Il pannello cresce e chi ha premuto rischierebbe di vedersi sparire il pulsante:
        // si aspetta che il layout abbia già fatto posto.
        Dispatcher.BeginInvoke(() =>
            (ListaConversazione.ItemContainerGenerator.ContainerFromItem(riga)
                as FrameworkElement)?.BringIntoView(),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private void OnVaiAlloStato(object sender, RoutedEventArgs e)
    {
        try { App.Services.GetRequiredService<INavigationService>().Navigate(typeof(DashboardPage)); }
        catch (System.Exception ex) { Log.Warn("assistente", "navigazione allo stato fallita: " + ex.Message); }
    }

    // Il riquadro di destra c'è solo se ha spazio: sotto una certa larghezza la pagina torna una
    // colonna e il quadro si vede da sé, cliccabile come ogni altro.
    private void OnPaginaRidimensionata(object sender, SizeChangedEventArgs e)
    {
        // E.g. at 1099 px wide the side panel collapses and the compact button in the header shows
        // instead.
        bool abbastanza = e.NewSize.Width >= LarghezzaDelPannello;
        PannelloStato.Visibility = abbastanza ? Visibility.Visible : Visibility.Collapsed;
        // Si rimisura ai tasti del testo oggi impostato, non a quelli con cui era nato.
        PannelloStato.Width = LarghezzaDelPannelloStato(AppSettings.Current.TestoGrande);
        QuadroCompatto.Visibility = abbastanza ? Visibility.Collapsed : Visibility.Visible;
    }

    // Sotto questa larghezza il pannello di destra lascia il posto al quadro compatto.
    internal const double LarghezzaDelPannello = 1100;

    // Col testo grande il riquadro ha bisogno di più spazio.
    internal static double LarghezzaDelPannelloStato(bool testoGrande) =>
        testoGrande ? 264 : 220;

    private void OnNumeroClick(object sender, RoutedEventArgs e)
    {
        // Il numero della firma è il pulsante per la sua finestra.
        if ((sender as FrameworkElement)?.DataContext is not NumeroFirma firma || firma.Pagina is null) return;
        try { App.Services.GetRequiredService<INavigationService>().Navigate(firma.Pagina); }
        catch (System.Exception ex) { Log.Warn("assistente", "navigazione dal pannello fallita: " + ex.Message); }
    }

    // Il secondo pulsante della scheda di diagnosi.
    private void OnAltraAzioneClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SchedaDiagnosi scheda ||
            scheda.AzionePage is null) return;
        try { App.Services.GetRequiredService<INavigationService>().Navigate(scheda.AzionePage); }
        catch (System.Exception ex) { Log.Warn("assistente", "navigazione dalla scheda fallita: " + ex.Message); }
    }

    private void OnAzioneClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not RigaConversazione r) return;
        if (r.AzionePage is null) return;
        // The hand-off and the target tab keys are set before navigating so the destination page
        // can read them when it opens.
        BancoConsegne.Deposita(r.Consegna);
        // La pagina delle impostazioni si apre sulla scheda giusta.
        SettingsPage.SchedaDaAprire = SettingsPage.SchedaDellaChiave(r.AzioneSchermata);
        // E quella dell'accelerazione sulla linguetta giusta.
        SpeedUpPage.LinguettaDaAprire = SpeedUpPage.LinguettaDellaChiave(r.AzioneSchermata);
        try { App.Services.GetRequiredService<INavigationService>().Navigate(r.AzionePage); }
        catch (System.Exception ex) { Log.Warn("assistente", "navigazione fallita: " + ex.Message); }
    }

    // Compare al CLIC, non nel suggerimento di gruppo: il perché non è una cosa che interessa a tutti.
    private void Perche_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is RigaConversazione r) r.PercheAperto = true;
    }
}
