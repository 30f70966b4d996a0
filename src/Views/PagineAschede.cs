using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Services;

namespace BraleTra.Views;

/// <summary>
/// Colonna a schede: una scheda per pagina e appare solo quella della voce del
/// menù che si è aperta. Tutte le schede restano pronte, perché ogni pagina
/// costruisce il suo contenuto una volta sola e il passaggio dall'una all'altra
/// resta immediato.
/// </summary>
internal sealed class PagineAschede
{
    private Panel? _contenitore;
    private readonly List<(Frame Cornice, Type Vista)> _schede = new List<(Frame, Type)>();
    /// <summary>
    /// -1 means no tab opened yet; Mostra only fades in on a switch away from an already open tab.
    /// </summary>
    private int _aperta = -1;

    public int Aperta => _aperta;

    /// <summary>Il chiedi-all-assistente che segue la scheda aperta.</summary>
    public BraleTra.Controls.ChiediAllAssistente? Chiedi { get; set; }
    /// <summary>Vero se le schede sono già state costruite.</summary>
    public bool Costruite => _contenitore != null;

    /// <summary>Proprietà agganciata che segna la dicitura di testa di una
    /// pagina: nelle pagine a scheda la si nasconde.</summary>
    public static readonly System.Windows.DependencyProperty IntestazioneProperty =
        System.Windows.DependencyProperty.RegisterAttached(
            "Intestazione", typeof(bool), typeof(PagineAschede),
            new System.Windows.PropertyMetadata(false));

    public static bool GetIntestazione(System.Windows.DependencyObject obj) => (bool)obj.GetValue(IntestazioneProperty);
    public static void SetIntestazione(System.Windows.DependencyObject obj, bool value) => obj.SetValue(IntestazioneProperty, value);

    /// <summary>Il margine del padre della dicitura prima che questa venisse
    /// nascosta, per rimetterlo quando torna visibile.</summary>
    private static readonly DependencyProperty MargineDiPrimaProperty =
        DependencyProperty.RegisterAttached("MargineDiPrima", typeof(Thickness?),
            typeof(PagineAschede), new PropertyMetadata(null));

    /// <summary>Il margine di un ascendente prima che gli si togliesse lo
    /// spazio in alto, per rimetterlo quando la dicitura torna visibile.</summary>
    private static readonly DependencyProperty RespiroDiPrimaProperty =
        DependencyProperty.RegisterAttached("RespiroDiPrima", typeof(Thickness?),
            typeof(PagineAschede), new PropertyMetadata(null));

    /// <summary>La durata della dissolvenza al cambio di scheda.</summary>
    internal static readonly System.TimeSpan CambioDiScheda = System.TimeSpan.FromMilliseconds(160L);

    /// <summary>Nasconde o mostra le diciture di testa segnate dentro il nodo,
    /// togliendo o rimettendo il margine in alto e in basso del loro padre e
    /// lo spazio in alto del primo ascendente che ne ha.</summary>
    private static void Intestazione(System.Windows.DependencyObject nodo, bool visibile)
    {
        if (nodo is System.Windows.FrameworkElement elemento && GetIntestazione(elemento))
        {
            elemento.Visibility = visibile ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (System.Windows.Media.VisualTreeHelper.GetParent(elemento) is System.Windows.FrameworkElement padre)
            {
                if (!visibile)
                {
                    // The original margin is saved only once, so hiding twice does not overwrite
                    // it with the already zeroed margin.
                    if (padre.GetValue(MargineDiPrimaProperty) == null)
                        padre.SetValue(MargineDiPrimaProperty, padre.Margin);
                    padre.Margin = new System.Windows.Thickness(padre.Margin.Left, 0, padre.Margin.Right, 0);
                }
                else if (padre.GetValue(MargineDiPrimaProperty) is System.Windows.Thickness margine)
                {
                    padre.Margin = margine;
                    padre.SetValue(MargineDiPrimaProperty, null);
                }
            }
            RespiroSopraIlTitolo(elemento, visibile);
        }
        // Logical children are walked, so headers inside content that is not yet rendered are
        // still found.
        foreach (var figlio in System.Windows.LogicalTreeHelper.GetChildren(nodo))
            if (figlio is System.Windows.DependencyObject dipendente)
                Intestazione(dipendente, visibile);
    }

    private static void RespiroSopraIlTitolo(System.Windows.FrameworkElement intestazione, bool visibile)
    {
        System.Windows.DependencyObject? nodo = intestazione;
        // Climbs at most 12 levels and stops at the Page, so spacing outside the page is never
        // changed.
        for (int i = 0; nodo != null && i < 12; i++)
        {
            nodo = Sopra(nodo);
            if (nodo is System.Windows.Controls.Page) return;
            if (nodo is System.Windows.FrameworkElement spessore)
            {
                if (visibile)
                {
                    if (spessore.GetValue(RespiroDiPrimaProperty) is System.Windows.Thickness respiro)
                    {
                        spessore.Margin = respiro;
                        spessore.SetValue(RespiroDiPrimaProperty, null);
                        return;
                    }
                }
                else if (spessore.Margin.Top > 0)
                {
                    if (spessore.GetValue(RespiroDiPrimaProperty) == null)
                        spessore.SetValue(RespiroDiPrimaProperty, spessore.Margin);
                    spessore.Margin = new System.Windows.Thickness(spessore.Margin.Left, 0, spessore.Margin.Right, spessore.Margin.Bottom);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Visual parent first, logical parent as a fallback, so nodes not yet in the visual tree can
    /// still climb up.
    /// </summary>
    private static System.Windows.DependencyObject? Sopra(System.Windows.DependencyObject nodo)
        => (nodo is System.Windows.Media.Visual) ? System.Windows.Media.VisualTreeHelper.GetParent(nodo) ?? System.Windows.LogicalTreeHelper.GetParent(nodo) : System.Windows.LogicalTreeHelper.GetParent(nodo);

    public void Costruisci(Panel contenitore, IEnumerable<Type> pagine)
    {
        // Builds only once; later calls are ignored even with other pages.
        if (_contenitore != null || contenitore == null) return;
        _contenitore = contenitore;
        foreach (var vista in pagine)
        {
            // Every frame starts hidden; Mostra makes one visible.
            var cornice = new Frame { NavigationUIVisibility = NavigationUIVisibility.Hidden, Background = System.Windows.Media.Brushes.Transparent, Focusable = false, Visibility = Visibility.Collapsed };
            contenitore.Children.Add(cornice);
            _schede.Add((cornice, vista));
        }
    }

    /// <summary>Mostra la scheda della pagina <paramref name="indice"/>
    /// nascondendo le altre e la aggancia alla sua pagina; passando da una
    /// scheda all'altra la fa comparire con una breve dissolvenza, se le
    /// animazioni non sono ridotte.</summary>
    public void Mostra(int indice)
    {
        if (indice < 0 || indice >= _schede.Count) return;
        // True only when switching from another open tab; reopening the same tab or the first
        // opening gets no fade.
        bool giaAperta = _aperta >= 0 && _aperta != indice;
        _aperta = indice;
        for (int i = 0; i < _schede.Count; i++)
            _schede[i].Cornice.Visibility = i == indice ? Visibility.Visible : Visibility.Collapsed;
        Aggancia();
        if (giaAperta && !BraleTra.Helpers.Animazioni.AnimazioniRidotte)
        {
            try
            {
                var cornice = _schede[indice].Cornice;
                BraleTra.Helpers.Animazioni.Breve(cornice, System.Windows.UIElement.OpacityProperty, 0, 1,
                    CambioDiScheda, new CubicEase { EasingMode = EasingMode.EaseOut }, default);
            }
            catch (InvalidOperationException) { /* cornice non in un albero visivo */ }
        }
    }

    /// <summary>Aggancia la scheda aperta alla sua pagina, creandola se serve,
    /// e ne nasconde la dicitura di testa.</summary>
    public void Aggancia()
    {
        if (_aperta < 0 || _aperta >= _schede.Count) return;
        BraleTra.Services.IShellService? shell = null;
        try { shell = App.Services?.GetService<BraleTra.Services.IShellService>(); } catch { }
        var (cornice, vista) = _schede[_aperta];
        try
        {
            var cronometro = System.Diagnostics.Stopwatch.StartNew();
            var pagina = shell?.GetOrCreatePage(vista);
            // Only pages that take 50 ms or more to be ready are logged.
            if (cronometro.ElapsedMilliseconds >= 50)
                BraleTra.Services.Log.Info("schede", "scheda " + vista.Name + " pronta in " + cronometro.ElapsedMilliseconds + " ms");
            if (pagina == null) return;
            // The page is moved only if it is not already shown by this frame, which avoids a
            // needless reattach.
            if (!(cornice.Content == pagina && RisaliAlRiquadro(pagina) == cornice))
            {
                // A page may belong to only one parent, so it is detached from its previous host
                // first.
                MainWindow.DetachFromHost(pagina);
                ViaggiDeiRiquadri.Segna(cornice, pagina);
                // Clearing Content first makes the frame take the page again even when the same
                // object is already its content.
                cornice.Content = null;
                cornice.Content = pagina;
            }
            // In tabs the page does not use the host's scrolling; in stacked columns it does.
            HubPageBase.SetHostedScrolling(pagina, false);
            // Runs on every attach, because the page may have been shown elsewhere with its header
            // visible.
            Intestazione(pagina, false);
            Chiedi?.SeguiLaScheda(pagina);
        }
        catch (Exception ex)
        {
            // A tab that fails to attach is logged and stays empty; the other tabs are not
            // affected.
            BraleTra.Services.Log.Warn("schede", $"scheda {vista.Name} non agganciata: {ex.GetBaseException().Message}");
        }
    }

    /// <summary>Il riquadro contenitore di una pagina: il primo cornice dell'albero
    /// visivo risalendo.</summary>
    private static Frame? RisaliAlRiquadro(Page page)
    {
        System.Windows.DependencyObject? corrente = page;
        // Climbs at most 12 levels; beyond that the page is treated as having no frame.
        for (int i = 0; corrente != null && i < 12; i++)
        {
            corrente = System.Windows.Media.VisualTreeHelper.GetParent(corrente);
            if (corrente is Frame cornice) return cornice;
        }
        return null;
    }
}

/// <summary>
/// Colonna di pagine ospitate tutte insieme: un riquadro per pagina, separati
/// da un filo sottile.
/// </summary>
internal sealed class PagineOspitate
{
    private readonly List<(Frame Host, Type Page)> _hosts = new List<(Frame, Type)>();
    private bool _costruite;

    /// <summary>Costruisce i riquadri delle pagine e li aggiunge come figli di
    /// <paramref name="contenitore"/>, ciascuno preceduto da un filo; il filo
    /// prima della prima pagina si può omettere.</summary>
    public void Costruisci(Panel contenitore, IEnumerable<(string Title, string? ViewTitle, Type Page)> pagine, bool filoPrimaDellaPrima = true)
    {
        // Like the tabs, this builds only once.
        if (_costruite || contenitore == null) return;
        _costruite = true;

        // Gainsboro is used when the theme has no AppLine brush.
        var linea = contenitore.TryFindResource("AppLine") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gainsboro;
        bool primo = true;
        foreach (var (_, _, page) in pagine)
        {
            // The line before the first page is left out only when filoPrimaDellaPrima is false.
            if (!primo || filoPrimaDellaPrima)
                contenitore.Children.Add(new System.Windows.Controls.Border
                {
                    Height = 1,
                    Background = linea,
                    Margin = new Thickness(0, 6, 0, 6)
                });
            primo = false;
            var cornice = new Frame { NavigationUIVisibility = NavigationUIVisibility.Hidden, Background = System.Windows.Media.Brushes.Transparent, Focusable = false };
            contenitore.Children.Add(cornice);
            _hosts.Add((cornice, page));
        }
    }

    /// <summary>Il riquadro contenitore di una pagina: il primo cornice dell'albero
    /// visivo risalendo.</summary>
    private static Frame? RisaliAlRiquadro(Page page)
    {
        System.Windows.DependencyObject? cur = page;
        for (int i = 0; cur != null && i < 12; i++)
        {
            cur = System.Windows.Media.VisualTreeHelper.GetParent(cur);
            if (cur is Frame f) return f;
        }
        return null;
    }

    /// <summary>Aggancia ogni pagina al suo riquadro.</summary>
    public void Aggancia()
    {
        IShellService? shell = null;
        try { shell = App.Services?.GetService<IShellService>(); } catch { }
        foreach (var (cornice, TipoPagina) in _hosts)
        {
            try
            {
                var page = shell?.GetOrCreatePage(TipoPagina);
                // Pages that cannot be created are skipped; their frame stays empty.
                if (page == null) continue;
                if (!(cornice.Content == page && RisaliAlRiquadro(page) == cornice))
                {
                    MainWindow.DetachFromHost(page);
                    ViaggiDeiRiquadri.Segna(cornice, page);
                    cornice.Content = null;
                    cornice.Content = page;
                }
                HubPageBase.SetHostedScrolling(page, true);
            }
            catch
            {
                /* Una pagina che non si crea o non si ospita non deve far
                   sparire il resto della colonna */
            }
        }
    }
}
