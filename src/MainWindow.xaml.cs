using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;
using BraleTra.Controls;
using BraleTra.Helpers;
using BraleTra.Modules;
using BraleTra.Services;
using BraleTra.Services.Traguardi;
using BraleTra.ViewModels;
using BraleTra.Views;

namespace BraleTra;

/// <summary>
/// La finestra principale: il menu a sinistra (le voci di <see cref="ModuleCatalog"/>, per gruppo),
/// la pagina aperta a destra, e sopra a tutto le notifiche, la faccia dell'assistente, il velo
/// delle finestre di dialogo, la medaglia e la visita guidata.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Le pagine già fatte, una per tipo: tornarci le ritrova come le si era lasciate.</summary>
    private readonly Dictionary<Type, Page> _pagine = new();
    private readonly INavigationService _nav;
    private Type? _paginaAperta;
    private int _veli;
    private WindowState _statoPrima;

    public MainWindow()
    {
        InitializeComponent();
        _nav = App.Services.GetRequiredService<INavigationService>();
        if (_nav is NavigationService nav) nav.Navigator = MostraPagina;

        // Le pagine stanno nella cornice senza la cronologia di un browser: indietro non si torna
        // con Backspace, e le pagine lasciate non restano appese alla cornice.
        Contenuto.Navigated += (_, _) => { while (Contenuto.CanGoBack) Contenuto.RemoveBackEntry(); };

        AdattaLeMinime();
        if (AppSettings.Current.FinestraIngrandita == true) WindowState = WindowState.Maximized;
        _statoPrima = WindowState;
        CostruisciIlMenu();
        AggiornaLaFormaDelMenu();
        MedagliaAperta.Collega(Navigate);
        Visita.Next += () => PassoDellaVisita(_passo + 1);
        Visita.Prev += () => PassoDellaVisita(_passo - 1);
        Visita.Skip += FinisciLaVisita;
        Visita.Ridimensionato += PuntaIlPasso;
        MouseWheelHelper.AttachToWindow(this);

        SaluteCorrente.Cambiato += QuandoCambiaLaSalute;
        // Il «torna in cima» delle barre d'azione: la finestra guarda lo scorrimento della pagina.
        Contenuto.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(QuandoLaPaginaScorre));
        BarraDellAzione.QuandoTornaInCima = () => _scorrimentoDellaPagina?.ScrollToTop();
        App.Services.GetRequiredService<TraguardiService>().MedagliaNuova += QuandoArrivaUnaMedaglia;

        // La prima pagina: quella scelta nelle impostazioni (lo stato, l'assistente o l'ultima aperta).
        var s = AppSettings.Current;
        Navigate(PaginaDiApertura.Scegli(PaginaDiApertura.Normalizza(s.PaginaApertura, s.AvviaConAssistente),
            s.UltimaPagina, PaginaDiApertura.VoceDelMenu) ?? typeof(AssistentePage));
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        try { SfondoMica.Applica(this, ThemeService.ScuroInUso); } catch { }
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        DopoIlPrimoFotogramma.Segna();
        // Alla prima apertura la visita guidata; altrimenti, una volta per versione, le novità.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            if (!TutorialState.Seen) StartTour(true);
            else if (RegolaDelleNovita.DaMostrare(AppSettings.Current.NovitaViste, typeof(App).Assembly.GetName().Version))
                ApriLeNovita();
        }));
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        // Tornata dall'icona della barra: le voci del menu si rileggono, intanto possono essere cambiate.
        if (RitornoFinestra.TornataDallIcona(_statoPrima, WindowState)) AggiornaLeVoci();
        _statoPrima = WindowState;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // F5 rilegge la pagina aperta, col suo pulsante di aggiornamento.
        if (e.Key == Key.F5 && Scorciatoia.PremiAggiorna(Contenuto.Content as DependencyObject)) e.Handled = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        SaluteCorrente.Cambiato -= QuandoCambiaLaSalute;
        try
        {
            AppSettings.Current.FinestraIngrandita = WindowState == WindowState.Maximized;
            AppSettings.Current.Save();
        }
        catch (Exception ex) { Log.Warn("finestra", "impostazioni non salvate alla chiusura: " + ex.Message); }
        base.OnClosed(e);
    }

    // =====================================================================================
    // Le pagine
    // =====================================================================================

    /// <summary>Apre la pagina, passando dal servizio di navigazione che ricorda la precedente.</summary>
    public void Navigate(Type pageType) => _nav.Navigate(pageType);

    /// <summary>La pagina di quel tipo, fatta la prima volta che serve e poi sempre la stessa.</summary>
    public Page GetOrCreatePage(Type pageType)
    {
        if (!_pagine.TryGetValue(pageType, out var pagina))
        {
            pagina = (Page)Activator.CreateInstance(pageType)!;
            ColoriDelleAree.ApplicaA(pagina);
            _pagine[pageType] = pagina;
        }
        return pagina;
    }

    /// <summary>
    /// Stacca la pagina dalla cornice che la mostra: una pagina può stare in una cornice sola, e
    /// chi la mette altrove la stacca prima.
    /// </summary>
    public static void DetachFromHost(Page? page)
    {
        if (page is null) return;
        for (DependencyObject? d = VisualTreeHelper.GetParent(page); d != null; d = VisualTreeHelper.GetParent(d))
        {
            if (d is Frame cornice)
            {
                if (ReferenceEquals(cornice.Content, page)) cornice.Content = null;
                return;
            }
        }
    }

    /// <summary>Mostra la pagina; una scheda di una pagina unificata apre la sua pagina su quella scheda.</summary>
    private void MostraPagina(Type tipo)
    {
        var (ospite, indice) = MappaDelleSchede.Dove(tipo);
        var voce = indice >= 0 ? ospite : tipo;
        var pagina = GetOrCreatePage(voce);
        if (indice >= 0 && pagina is IPaginaAschede schede) schede.ApriScheda(indice);
        if (!ReferenceEquals(Contenuto.Content, pagina))
        {
            DetachFromHost(pagina);
            Contenuto.Content = pagina;
        }
        HubPageBase.SetHostedScrolling(pagina, false);
        _paginaAperta = voce;
        foreach (var v in Menu.Children.OfType<VoceMenu>())
            v.IsChecked = ReferenceEquals(v.Tag, voce);
        if (PaginaDiApertura.DaRicordare(tipo) is { } ultima) AppSettings.Current.UltimaPagina = ultima;
    }

    /// <summary>
    /// Le pagine si ricordano il tema e la taglia del testo con cui sono nate: si rifanno, e
    /// quella aperta si riapre.
    /// </summary>
    public void ReloadPagesForTheme()
    {
        foreach (var p in _pagine.Values) DetachFromHost(p);
        _pagine.Clear();
        Contenuto.Content = null;
        if (_paginaAperta is { } aperta) MostraPagina(aperta);
    }

    /// <summary>Il fuoco torna dove si leggeva: all'elemento dato, o alla pagina aperta.</summary>
    public void RiportaIlFuocoAllaPagina(IInputElement? dove)
    {
        if (dove is not null && dove.Focusable) { Keyboard.Focus(dove); return; }
        if (Contenuto.Content is Page pagina)
            pagina.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
    }

    // =====================================================================================
    // Il menu
    // =====================================================================================

    /// <summary>
    /// Il menu: in cima l'assistente, poi le voci del catalogo visibili nel modo scelto, gruppo
    /// per gruppo, ciascuna col suo stato.
    /// </summary>
    private void CostruisciIlMenu()
    {
        Menu.Children.Clear();
        Menu.Children.Add(Voce(typeof(AssistentePage), Loc.T("Assistente", "Assistant"), SymbolRegular.Chat24));
        foreach (var gruppo in ModuleCatalog.VisibleFor(AppModeState.IsExpert).GroupBy(m => m.Group))
        {
            Menu.Children.Add(new TitoloGruppoMenu
            {
                Nome = Loc.T(AppIndex.NomeGruppoIt(gruppo.Key), AppIndex.NomeGruppoEn(gruppo.Key)),
            });
            foreach (var m in gruppo)
                Menu.Children.Add(Voce(m.PageType, Loc.T(m.TitleIt, m.TitleEn), m.Icon));
        }
        AggiornaLeVoci();
        foreach (var v in Menu.Children.OfType<VoceMenu>())
            v.IsChecked = ReferenceEquals(v.Tag, _paginaAperta);
    }

    private VoceMenu Voce(Type pagina, string nome, SymbolRegular icona)
    {
        var voce = new VoceMenu { Etichetta = nome, Simbolo = icona, Tag = pagina, ToolTip = DescrizioneLungaDellaVoce(pagina.Name) };
        voce.Click += (_, _) => Navigate(pagina);
        return voce;
    }

    /// <summary>Lo stato di ogni voce: la riga sotto il nome, il suo colore e il badge.</summary>
    private void AggiornaLeVoci()
    {
        foreach (var v in Menu.Children.OfType<VoceMenu>())
        {
            if (v.Tag is not Type pagina) continue;
            var (badge, stato, daGuardare, daSistemare) = StatoDellaVoce(pagina.Name);
            v.Sotto = stato;
            v.SottoDaGuardare = daGuardare;
            v.SottoDaSistemare = daSistemare;
            v.BadgeTipo = badge.Tipo;
            v.BadgeTesto = badge.Numero > 0 ? badge.Numero.ToString() : "";
            AutomationProperties.SetName(v, badge.Acceso && badge.Frase.Length > 0 ? badge.Frase
                : stato.Length > 0 ? v.Etichetta + ", " + stato : v.Etichetta);
        }
    }

    private void QuandoCambiaLaSalute() => Dispatcher.BeginInvoke(new Action(AggiornaLeVoci));

    /// <summary>
    /// Lo stato di una voce del menu secondo l'ultima misura: il badge, la frase della cosa da
    /// guardare (vuota se non ce n'è), e se è da guardare o da sistemare.
    /// </summary>
    public static (BadgeDiVoce Badge, string Stato, bool DaGuardare, bool DaSistemare) StatoDellaVoce(string nomePagina)
    {
        var badge = SaluteCorrente.BadgeDellaVoce(nomePagina) ?? BadgeDiVoce.Nessuno;
        var qui = (SaluteCorrente.Cose ?? Array.Empty<CosaDaGuardare>()).Where(c => c.Voce == nomePagina).ToList();
        bool daSistemare = qui.Any(c => c.DaSistemare);
        var prima = qui.FirstOrDefault(c => c.DaSistemare) ?? qui.FirstOrDefault();
        return (badge, prima?.Frase ?? "", !daSistemare && qui.Count > 0, daSistemare);
    }

    /// <summary>Cosa c'è dietro una voce del menu, in una frase: il suggerimento della voce.</summary>
    public static string DescrizioneLungaDellaVoce(string nomePagina) => nomePagina switch
    {
        "AssistentePage" => Loc.T("Fai una domanda sul computer: l'assistente guarda e risponde, e se serve sistema.", "Ask a question about the computer: the assistant looks, answers and, if needed, fixes."),
        "DashboardPage" => Loc.T("Il punteggio del computer e le cose da guardare adesso.", "The computer's score and what needs checking now."),
        "RiparazioniHubPage" => Loc.T("I problemi trovati, le riparazioni, gli errori di Windows e gli strumenti avanzati.", "Problems found, repairs, Windows errors and advanced tools."),
        "SpeedUpPage" => Loc.T("Le regolazioni di Windows che lo rendono più svelto, con la strada per tornare indietro.", "Windows tweaks that make it faster, with a way back."),
        "TuningPage" => Loc.T("Il piano energetico, la batteria e le temperature.", "Power plan, battery and temperatures."),
        "AvvioEProcessiPage" => Loc.T("I programmi che partono con Windows e quelli che girano adesso.", "Programs that start with Windows and those running now."),
        "SpazioPage" => Loc.T("Quanto spazio c'è, cosa lo occupa e cosa si può liberare.", "How much space there is, what takes it and what can be freed."),
        "UninstallerPage" => Loc.T("I programmi installati, da togliere insieme ai loro avanzi.", "Installed programs, to remove along with their leftovers."),
        "HardwareEDischiPage" => Loc.T("I componenti del computer e la salute dei dischi.", "The computer's components and the health of its drives."),
        "SaluteNelTempoPage" => Loc.T("Come è cambiato il computer nei giorni: cosa è successo e l'andamento.", "How the computer changed over the days: what happened and the trend."),
        "BackupERipristinoPage" => Loc.T("Le copie dei file e i punti di ripristino di Windows.", "File backups and Windows restore points."),
        "RecuperoFilePage" => Loc.T("Cerca i file cancellati per sbaglio e li riporta indietro.", "Finds files deleted by mistake and brings them back."),
        "UpdatesPage" => Loc.T("Gli aggiornamenti dei programmi e di Windows.", "Updates for programs and for Windows."),
        "ReportPage" => Loc.T("Un resoconto del computer da salvare o da mandare a chi aiuta.", "A report on the computer to save or send to whoever helps."),
        "GuidePage" => Loc.T("Le guide passo passo per le cose di tutti i giorni.", "Step-by-step guides for everyday things."),
        "TutteLeFunzioniPage" => Loc.T("Tutto quello che BraleTra sa fare, in un elenco solo.", "Everything BraleTra can do, in one list."),
        "SettingsPage" => Loc.T("Tema, testo, avvisi, cosa fa da solo e il telefono.", "Theme, text, alerts, what it does on its own and the phone."),
        _ => "",
    };

    /// <summary>Il nome del gruppo del menu con cui si sceglie il colore delle sue voci.</summary>
    public static string NomeDelGruppoPerIColori(ModuleGroup gruppo) => gruppo switch
    {
        ModuleGroup.Overview => "Panoramica",
        ModuleGroup.Cleaning => "Velocita",
        ModuleGroup.Space => "Spazio",
        ModuleGroup.Diagnostics => "Diagnosi",
        ModuleGroup.Maintenance => "Manutenzione",
        ModuleGroup.System => "Sistema",
        _ => "Generale",
    };

    /// <summary>Il modo base o esperto è cambiato: il menu mostra le voci di quel modo.</summary>
    public void ApplyMode()
    {
        CostruisciIlMenu();
        AggiornaLaFormaDelMenu();
        if (_paginaAperta is { } aperta && Menu.Children.OfType<VoceMenu>().All(v => !ReferenceEquals(v.Tag, aperta))
            && ModuleCatalog.All.Any(m => m.PageType == aperta))
            Navigate(typeof(DashboardPage));
    }

    /// <summary>Il menu rifatto con le taglie del testo di adesso.</summary>
    public void RifaiIlTestoCompatto() => CostruisciIlMenu();

    /// <summary>Il menu compresso (solo le icone) o disteso, come scelto; la larghezza segue il testo.</summary>
    public void AggiornaLaFormaDelMenu()
    {
        bool stretto = AppSettings.Current.MenuCompresso;
        ColonnaMenu.Width = new GridLength(stretto ? 60 : 248 * AccessibilitaService.FattoreDelTesto);
        Intestazione.Visibility = stretto ? Visibility.Collapsed : Visibility.Visible;
        foreach (var v in Menu.Children.OfType<VoceMenu>()) v.Stretto = stretto;
        foreach (var t in Menu.Children.OfType<TitoloGruppoMenu>()) t.Stretto = stretto;
        AutomationProperties.SetName(PulsanteForma, stretto ? Loc.T("Allarga il menu", "Expand the menu") : Loc.T("Stringi il menu", "Collapse the menu"));
    }

    private void OnFormaDelMenu(object sender, RoutedEventArgs e)
    {
        AppSettings.Current.MenuCompresso = !AppSettings.Current.MenuCompresso;
        try { AppSettings.Current.Save(); } catch { }
        AggiornaLaFormaDelMenu();
    }

    /// <summary>La misura minima della finestra, che cresce col testo grande e non esce dallo schermo.</summary>
    public void AdattaLeMinime()
    {
        var area = SystemParameters.WorkArea;
        var minime = PosizioneIniziale.MinimeDentro(new Rect(0, 0, area.Width, area.Height), AppSettings.Current.TestoGrande);
        MinWidth = minime.Width;
        MinHeight = minime.Height;
    }

    /// <summary>Il punteggio del computer, sotto il nome in cima al menu, col colore della sua fascia.</summary>
    public void SetSystemStatus(int score)
    {
        StatoDelSistema.Text = score < 0 ? "" : Loc.T("Punteggio {0} su 100", "Score {0} out of 100", score);
        StatoDelSistema.SetResourceReference(TextBlock.ForegroundProperty, SemaforoStato.ChiaveColoreMenu(SemaforoStato.Fascia(score)));
        AggiornaLeVoci();
    }

    // =====================================================================================
    // Quello che sta sopra alla pagina
    // =====================================================================================

    /// <summary>Il velo sulla finestra mentre una finestra di dialogo è aperta sopra.</summary>
    public void MostraIlVelo()
    {
        _veli++;
        Velo.Visibility = Visibility.Visible;
    }

    public void TogliIlVelo()
    {
        _veli = Math.Max(0, _veli - 1);
        if (_veli == 0) Velo.Visibility = Visibility.Collapsed;
    }

    /// <summary>L'assistente si fa avanti con l'avviso; toccarlo esegue l'azione data.</summary>
    public bool MostraLaFaccia(AvvisoDaMostrare avviso, Action? tocco)
        => Faccia.Mostra(avviso, () => tocco?.Invoke(), () => { });

    /// <summary>La medaglia: appena vinta (festeggia) o riaperta.</summary>
    public void MostraMedaglia(Medaglia m, bool festeggia) => MedagliaAperta.Mostra(m, festeggia);

    private void QuandoArrivaUnaMedaglia(Medaglia m)
        => Dispatcher.BeginInvoke(new Action(() => MostraMedaglia(m, true)));

    /// <summary>Le novità di questa versione; da lì si può andare a collegare il telefono.</summary>
    public void ApriLeNovita()
    {
        var finestra = new NovitaWindow { Owner = this };
        DangerGate.MostraFinestra(finestra);
        RegolaDelleNovita.SegnaViste(AppSettings.Current);
        if (finestra.CollegaScelto)
        {
            SettingsPage.SchedaDaAprire = SettingsPage.NumeroSchedaTelefono;
            Navigate(typeof(SettingsPage));
        }
    }

    // =====================================================================================
    // La visita guidata
    // =====================================================================================

    private List<TourStep> _passi = new();
    private int _passo = -1;

    /// <summary>Vero mentre la visita guidata è aperta.</summary>
    public bool TourInCorso { get; private set; }

    /// <summary>La visita guidata: il menu, il punteggio, l'assistente, le impostazioni.</summary>
    /// <param name="primaVolta">Partita da sola alla prima apertura, e non chiesta dalle impostazioni.</param>
    public void StartTour(bool primaVolta)
    {
        if (TourInCorso) return;
        Log.Info("visita", primaVolta ? "visita guidata alla prima apertura" : "visita guidata chiesta");
        _passi = PassiDellaVisita();
        TourInCorso = true;
        Visita.Entra();
        PassoDellaVisita(0);
    }

    private static List<TourStep> PassiDellaVisita() =>
    [
        new TourStep
        {
            TitleIt = "Il menu", TitleEn = "The menu", ShellElement = "Menu", Lato = LatoDelFumetto.Destra,
            BodyIt = "Da qui si va in ogni parte di BraleTra. Sotto una voce compare quello che c'è da guardare.",
            BodyEn = "From here you reach every part of BraleTra. Under an item you see what needs checking.",
        },
        new TourStep
        {
            TitleIt = "Lo stato del computer", TitleEn = "Computer status", NavigateTo = typeof(DashboardPage),
            ShellElement = "Contenuto", Lato = LatoDelFumetto.Sinistra, AspettaINumeri = true,
            Corpo = () =>
            {
                int quante = SaluteCorrente.Avvisi;
                return TourStep.TestoDelPunteggio(SaluteCorrente.CeUnPunteggio, SaluteCorrente.Punteggio, SaluteCorrente.Giudizio,
                    quante, quante > 0 ? ParoleDegliStati.CoseDaControllare(quante) : "");
            },
        },
        new TourStep
        {
            TitleIt = "L'assistente", TitleEn = "The assistant", NavigateTo = typeof(AssistentePage),
            ShellElement = "Contenuto", Lato = LatoDelFumetto.Sinistra,
            BodyIt = "Scrivi una domanda con parole tue: l'assistente guarda il computer, risponde e, se glielo chiedi, sistema.",
            BodyEn = "Write a question in your own words: the assistant looks at the computer, answers and, if you ask, fixes.",
        },
        new TourStep
        {
            TitleIt = "Le impostazioni", TitleEn = "Settings", NavigateTo = typeof(SettingsPage),
            ShellElement = "Contenuto", Lato = LatoDelFumetto.Sinistra,
            BodyIt = "Tema, testo grande, avvisi e quello che BraleTra fa da solo. Da qui puoi anche rivedere questa visita.",
            BodyEn = "Theme, large text, alerts and what BraleTra does on its own. From here you can also replay this tour.",
        },
    ];

    private void PassoDellaVisita(int indice)
    {
        if (!TourInCorso) return;
        if (indice >= _passi.Count) { FinisciLaVisita(); return; }
        _passo = Math.Max(0, indice);
        var passo = _passi[_passo];
        if (passo.NavigateTo is { } pagina) Navigate(pagina);
        // La pagina appena aperta va disegnata prima di misurarne il posto.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!TourInCorso || _passi.Count == 0) return;
            var corpo = passo.Corpo?.Invoke() ?? Loc.T(passo.BodyIt, passo.BodyEn);
            Visita.ShowStep(DoveSta(passo), Loc.T(passo.TitleIt, passo.TitleEn), corpo,
                _passo, _passi.Count, _passo > 0, _passo == _passi.Count - 1, passo.Lato);
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void PuntaIlPasso()
    {
        if (TourInCorso && _passo >= 0 && _passo < _passi.Count) Visita.AggiornaBersaglio(DoveSta(_passi[_passo]));
    }

    /// <summary>Il rettangolo dell'elemento del passo, nelle coordinate della visita.</summary>
    private Rect? DoveSta(TourStep passo)
    {
        FrameworkElement? bersaglio = null;
        if (passo.ShellElement is { Length: > 0 } nome) bersaglio = FindName(nome) as FrameworkElement;
        else if (passo.MenuTag is { Length: > 0 } voce)
            bersaglio = Menu.Children.OfType<VoceMenu>().FirstOrDefault(v => (v.Tag as Type)?.Name == voce);
        else if (passo.TourId is { Length: > 0 } id && Contenuto.Content is DependencyObject pagina)
            bersaglio = ConIlSegno(pagina, id);
        if (bersaglio is null || !bersaglio.IsVisible) return null;
        try
        {
            return bersaglio.TransformToVisual(Visita).TransformBounds(new Rect(bersaglio.RenderSize));
        }
        catch (InvalidOperationException) { return null; }
    }

    private ScrollViewer? _scorrimentoDellaPagina;

    /// <summary>La pagina scorre (il suo scorrimento, non quello di un elenco): le sue barre d'azione mostrano il «torna in cima».</summary>
    private void QuandoLaPaginaScorre(object sender, ScrollChangedEventArgs e)
    {
        if (e.VerticalChange == 0 || e.OriginalSource is not ScrollViewer sv || sv.TemplatedParent != null) return;
        _scorrimentoDellaPagina = sv;
        if (Contenuto.Content is DependencyObject pagina) MostraTornaInCima(pagina, sv.VerticalOffset > 0);
    }

    private static void MostraTornaInCima(DependencyObject radice, bool si)
    {
        if (radice is BarraDellAzione barra) { barra.MostraTornaInCima(si); return; }
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(radice); i++)
            MostraTornaInCima(VisualTreeHelper.GetChild(radice, i), si);
    }

    private static FrameworkElement? ConIlSegno(DependencyObject radice, string id)
    {
        if (radice is FrameworkElement fe && Tour.GetId(fe) == id) return fe;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(radice); i++)
            if (ConIlSegno(VisualTreeHelper.GetChild(radice, i), id) is { } trovato) return trovato;
        return null;
    }

    private void FinisciLaVisita()
    {
        if (!TourInCorso) return;
        Visita.Esci(() =>
        {
            TourInCorso = false;
            _passo = -1;
            try { TutorialState.MarkSeen(); } catch (Exception ex) { Log.Warn("visita", "non segnata come vista: " + ex.Message); }
            RiportaIlFuocoAllaPagina(null);
        });
    }
}
