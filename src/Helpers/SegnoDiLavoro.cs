using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Controls;
using BraleTra.Services;

namespace BraleTra.Helpers;

/// <summary>
/// Il segno che un bottone ha avviato un lavoro: una barra sottile sotto il pulsante finché il lavoro
/// dura, per tutti i pulsanti del programma.
/// </summary>
/// <remarks>
/// Il clic si ascolta qui per ogni pulsante. Un lavoro si riconosce dal comando asincrono del pulsante,
/// da un nuovo <see cref="Avanzamento"/> attivo, dalla pagina che legge (per le linguette) o da
/// <see cref="Inizia"/> chiamato a mano.
/// </remarks>
public static class SegnoDiLavoro
{
    public static readonly DependencyProperty InCorsoProperty =
        DependencyProperty.RegisterAttached(
            "InCorso", typeof(bool), typeof(SegnoDiLavoro),
            new PropertyMetadata(false));

    public static bool GetInCorso(DependencyObject o) => (bool)o.GetValue(InCorsoProperty);
    public static void SetInCorso(DependencyObject o, bool v) => o.SetValue(InCorsoProperty, v);

    /// <summary>Quante barre di lavoro sono mostrate adesso.</summary>
    public static int BarreAccese { get; private set; }

    /// <summary>
    /// Il testo letto dai lettori di schermo: ci si scrive l'inizio e la fine dei lavori.
    /// </summary>
    public static TextBlock? Voce { get; set; }

    public static void Attiva()
    {
        if (_attivo) return;
        _attivo = true;
        // Registered once per process, for every ButtonBase, including clicks that were already
        // handled.
        EventManager.RegisterClassHandler(typeof(ButtonBase), ButtonBase.ClickEvent, new RoutedEventHandler(AlClic),
            handledEventsToo: true);
    }

    private static void AlClic(object sender, RoutedEventArgs e)
    {
        if (sender is not ButtonBase b) return;

        // Una linguetta (RadioButton con questo stile) è anche un ToggleButton, e qui non è un comando
        // ma il passaggio a un'altra pagina — va guardata sulla pagina che si apre, non sul Comando.
        if (b is RadioButton r && ELinguetta(r))
        {
            // The snapshot of active progress items taken at click time lets Lavora count only
            // those that appear afterwards.
            Segui(new LavoroSeguito(b, null, Avanzamento.Attivi(), linguetta: true));
            return;
        }

        if (b is ToggleButton) return; // gli altri interruttori non avviano lavori
        // A command that is not an IAsyncRelayCommand gives null, so the work is detected only
        // through new progress items.
        Segui(new LavoroSeguito(b, b.Command as IAsyncRelayCommand, Avanzamento.Attivi(), linguetta: false));
    }

    /// <summary>
    /// Se il RadioButton è una linguetta delle pagine: ha proprio lo stile <c>Tf.Scheda</c>, confrontato per identità.
    /// </summary>
    private static bool ELinguetta(RadioButton r)
    {
        var chiave = r.TryFindResource("Tf.Scheda");
        // Identity comparison: a style based on Tf.Scheda, or a copy of it, does not count as a
        // tab.
        return chiave != null && ReferenceEquals(r.Style, chiave);
    }

    private static void Segui(LavoroSeguito l)
    {
        // The set keeps a strong reference to the follower while its timer runs; Fine removes it.
        _seguiti.Add(l);
        l.Parti();
    }

    /// <summary>
    /// Segna un lavoro avviato dal codice: resta acceso finché non si chiama <see cref="IDisposable.Dispose"/>.
    /// </summary>
    public static IDisposable Inizia(object sender)
    {
        if (sender is not FrameworkElement fe)
            return new FineDelLavoro(null);

        var l = new LavoroSeguito(fe, null, Avanzamento.Attivi(), linguetta: false) { Manuale = true };
        Segui(l);
        return new FineDelLavoro(l);
    }

    /// <summary>Il "riquadro" da confrontare in misura con il bottone: scheda, riga dell'elenco, finestrella d'azione.</summary>
    internal static FrameworkElement? Contenitore(DependencyObject da)
    {
        for (var p = VisualTreeHelper.GetParent(da); p != null; p = VisualTreeHelper.GetParent(p))
        {
            var dopo = VisualTreeHelper.GetParent(p);
            // Reaching a page or window means no card or row encloses the button.
            if (p is Page or System.Windows.Window) return null; // siamo già fuori: niente misura di confronto
            if (p is not FrameworkElement fe) continue;

            if (p is CardConOmbra or ListBoxItem or DataGridRow)
                return fe;
            if (p is ContentControl cc && HaLoStile(cc, "Tf.Card"))
                return fe;
            // Checked after the card tests, so an element inside a card that sits in an items
            // panel returns the card.
            if (dopo is Panel { IsItemsHost: true })
                return fe; // senza schede: l'elemento figlio del pannello degli elementi
        }
        return null;
    }

    private static bool HaLoStile(FrameworkElement fe, string chiave)
    {
        var cercato = fe.TryFindResource(chiave);
        // Walks the BasedOn chain, so styles derived from the key also match.
        for (var s = fe.Style; s != null && cercato != null; s = s.BasedOn)
            if (ReferenceEquals(s, cercato)) return true;
        return false;
    }

    /// <summary>
    /// Il nome del pulsante: l'AutomationProperties.Name se c'è, altrimenti il testo del pulsante; si
    /// tiene quel che sta prima dei «:».
    /// </summary>
    private static string NomeDi(FrameworkElement b)
    {
        var n = AutomationProperties.GetName(b);
        if (string.IsNullOrWhiteSpace(n) && b is ContentControl cc) n = cc.Content as string ?? "";
        // Only the text before the first colon is kept; "Scan: 3 items" becomes "Scan". Non-string
        // content gives an empty name.
        return n.Split(':')[0].Trim();
    }

    private static void Di(string frase)
    {
        if (Voce != null) Voce.Text = frase;
    }

    // Le linguette non hanno il Comando: si guarda se la pagina legge (IsBusy, StaLeggendo, Occupato,
    // InLettura, IsAnalyzing). La pagina è il DataContext del suo contenuto.
    internal static bool StaLeggendo(object? pagina)
    {
        if (pagina == null) return false;
        var t = pagina.GetType();
        foreach (var nome in SegnaliDiLettura)
            if (t.GetProperty(nome)?.GetValue(pagina) is bool vero && vero)
                return true;
        return false;
    }

    private static object? PaginaDellaLinguetta(DependencyObject linguetta)
    {
        DependencyObject? p = linguetta;
        while (p != null && p is not Page)
            p = VisualTreeHelper.GetParent(p);
        if (p == null) return null;

        var fr = FrameVisibile(p);
        // The page's view model is the DataContext of the visible frame's content, not the tab
        // itself.
        return (fr?.Content as FrameworkElement)?.DataContext;
    }

    // Il Frame visibile qui sotto — quello che mostra la pagina adesso.
    private static Frame? FrameVisibile(DependencyObject d)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var c = VisualTreeHelper.GetChild(d, i);
            if (c is Frame f)
            {
                // A hidden Frame is skipped, along with its subtree, and the search moves to the
                // next sibling.
                if (f.Visibility == Visibility.Visible) return f;
            }
            else if (FrameVisibile(c) is { } dentro)
                return dentro;
        }
        return null;
    }

    /// <summary>Ogni quanto si controlla il lavoro prima che la barra compaia.</summary>
    private static readonly TimeSpan Giro = TimeSpan.FromMilliseconds(40);

    private static readonly TimeSpan AttesaDelLavoro = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan RitardoDelPulsante = TimeSpan.FromMilliseconds(80);
    private static readonly TimeSpan AttesaDellaLinguetta = TimeSpan.FromMilliseconds(900);
    private static readonly TimeSpan GiroLento = TimeSpan.FromMilliseconds(120);
    private static readonly string[] SegnaliDiLettura = { "IsBusy", "StaLeggendo", "Occupato", "InLettura", "IsAnalyzing" };
    internal static readonly TimeSpan RitardoDellaLinguetta = TimeSpan.FromMilliseconds(150);
    private static readonly TimeSpan DurataMinima = TimeSpan.FromMilliseconds(250);

    private static readonly HashSet<LavoroSeguito> _seguiti = new();
    private static bool _attivo;

    /// <summary>Tiene acceso il lavoro manuale finché non si chiama Dispose.</summary>
    private sealed class FineDelLavoro : IDisposable
    {
        private LavoroSeguito? _l;
        public FineDelLavoro(LavoroSeguito? l) { _l = l; }
        public void Dispose()
        {
            // Turning off Manuale does not remove the bar at once; the next timer tick ends it
            // once the minimum time has passed.
            if (_l != null) _l.Manuale = false;
            _l = null;
        }
    }

    /// <summary>
    /// Un lavoro seguito su un bottone: parte, si mette su, e si toglie da sé quando non c'è più nulla da aspettare.
    /// </summary>
    private sealed class LavoroSeguito
    {
        private readonly FrameworkElement _da;
        private readonly IAsyncRelayCommand? _comando;
        private readonly HashSet<Avanzamento> _giaAccesi;
        private readonly bool _linguetta;
        private readonly DispatcherTimer _timer;
        private DateTime _inizio = DateTime.UtcNow;
        private DateTime _mostrata;
        private bool _confermaAperta;
        public bool Manuale { get; set; }

        /// <summary>Se era già modale quando il clic è arrivato, quella finestra era già aperta: la conferma viene dopo.</summary>
        private readonly bool _modaleAlClic = ComponentDispatcher.IsThreadModal;

        private readonly List<(AdornerLayer col, BarraDiLavoro bar)> _barre = new();

        public LavoroSeguito(FrameworkElement da, IAsyncRelayCommand? comando, HashSet<Avanzamento> giaAccesi, bool linguetta)
        {
            _da = da;
            _comando = comando;
            _giaAccesi = giaAccesi;
            _linguetta = linguetta;
            // The timer runs on the element's dispatcher, so all ticks stay on its UI thread.
            _timer = new DispatcherTimer(DispatcherPriority.Normal, da.Dispatcher) { Interval = Giro };
            _timer.Tick += (_, _) => AdOgniGiro();
        }

        public void Parti() => _timer.Start();

        /// <summary>Se sta lavorando adesso: il comando, un avanzamento nuovo, o la pagina della linguetta.</summary>
        private bool Lavora()
        {
            if (Manuale || _comando?.IsRunning == true) return true;
            if (Avanzamento.Attivi().Any(a => !_giaAccesi.Contains(a))) return true;
            return _linguetta && SegnoDiLavoro.StaLeggendo(PaginaDellaLinguetta(_da));
        }

        private void AdOgniGiro()
        {
            if (_mostrata == default)
            {
                // Una finestra modale aperta dopo il clic (una conferma): il tempo riparte da quando si chiude.
                if (ComponentDispatcher.IsThreadModal && !_modaleAlClic)
                {
                    // The delay clock keeps restarting while the dialog is open, so the bar cannot
                    // appear behind a confirmation.
                    _inizio = DateTime.UtcNow;
                    _confermaAperta = true;
                    return;
                }
                var passato = DateTime.UtcNow - _inizio;
                if (passato < (_linguetta ? RitardoDellaLinguetta : RitardoDelPulsante)) return;
                // An async command shows the bar after the delay even before IsRunning turns true,
                // unless a confirmation came up in between.
                if (Lavora() || (_comando != null && !_confermaAperta)) { Mostra(); return; }

                // Niente lavoro in questa attesa: si smette di seguire.
                var attesa = _linguetta ? AttesaDellaLinguetta : AttesaDelLavoro;
                // A tab waits 900 ms and a button 500 ms for work to show up before tracking stops
                // with no bar shown.
                if (passato > attesa) Fine();
                return;
            }

            if (!_da.IsVisible) { Fine(); return; }
            // Once shown, a bar stays at least 250 ms, so quick work does not just flicker.
            if (!Lavora() && DateTime.UtcNow - _mostrata >= DurataMinima) Fine();
        }

        private void Mostra()
        {
            if (!_da.IsVisible) { Fine(); return; }
            _mostrata = DateTime.UtcNow;

            // Once the bar is visible, checks slow to every 120 ms.
            _timer.Interval = GiroLento;
            Aggiungi(_da, 3, 6);

            // La linguetta ha solo la barra: niente contenitore, stato né voce.
            if (_linguetta) return;

            // Anche il contenitore, se è più grande del pulsante.
            var box = SegnoDiLavoro.Contenitore(_da);
            // The container gets its own bar only when it is more than 8 px taller or wider than
            // the button.
            if (box != null && (box.ActualHeight > _da.ActualHeight + 8 || box.ActualWidth > _da.ActualWidth + 8))
                Aggiungi(box, 4, 12);

            SegnoDiLavoro.SetInCorso(_da, true);
            AutomationProperties.SetItemStatus(_da, Loc.T("In corso", "In progress"));
            SegnoDiLavoro.Di(Loc.T("In corso: {0}", "In progress: {0}", SegnoDiLavoro.NomeDi(_da)));
        }

        /// <summary>
        /// Mette una barra sullo strato degli adornamenti dell'elemento.
        /// </summary>
        private void Aggiungi(FrameworkElement su, double alta, double rientro)
        {
            var strato = AdornerLayer.GetAdornerLayer(su);
            if (strato == null) return;
            var b = new BarraDiLavoro(su, alta, rientro);
            strato.Add(b);
            _barre.Add((col: strato, bar: b));
            SegnoDiLavoro.BarreAccese++;
        }

        private void Fine()
        {
            _timer.Stop();
            _seguiti.Remove(this);
            // If the work was never shown, the status and voice text were never set, so there is
            // nothing to undo.
            if (_mostrata == default) return;

            foreach (var s in _barre)
            {
                // Each bar is removed from the layer it was added to, which may differ from the
                // element's current layer.
                try { s.col.Remove(s.bar); } catch (InvalidOperationException) { /* lo strato è già andato via con la finestra */ }
                SegnoDiLavoro.BarreAccese--;
            }
            _barre.Clear();

            if (_linguetta) return;
            SegnoDiLavoro.SetInCorso(_da, false);
            _da.ClearValue(AutomationProperties.ItemStatusProperty);
            SegnoDiLavoro.Di(Loc.T("Finito: {0}", "Finished: {0}", SegnoDiLavoro.NomeDi(_da)));
        }

    }

    /// <summary>
    /// La barra di lavorazione: una riga indeterminata in fondo all'elemento adornato.
    /// </summary>
    /// <remarks>
    /// Un adornamento, non un figlio dell'elemento: non cambia la sua disposizione.
    /// </remarks>
    private sealed class BarraDiLavoro : Adorner
    {
        private readonly ProgressBar _barra;
        private readonly double _alta;
        private readonly double _rientro;

        public BarraDiLavoro(FrameworkElement su, double alta, double rientro) : base(su)
        {
            _alta = alta;
            _rientro = rientro;
            IsHitTestVisible = false;
            _barra = new ProgressBar { IsIndeterminate = true, Height = alta, IsHitTestVisible = false, Focusable = false };
            if (su.TryFindResource("Tf.Barra.Caricamento.Sottile") is Style s)
                _barra.Style = s;
            // The height is set again after the style, because a style cannot override a local
            // value but would set Height if the initial value were missing.
            _barra.Height = alta; // l'altezza voluta vince su quella dello stile
            AddVisualChild(_barra);
        }

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => _barra;

        protected override Size MeasureOverride(Size constraint)
        {
            _barra.Measure(constraint);
            // The adorner takes the adorned element's full size, so the bar can sit at its bottom
            // edge.
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Il rientro ai lati solo se l'elemento è abbastanza largo.
            double x = AdornedElement.RenderSize.Width > _rientro * 4 ? _rientro : 0;
            // The bar sits 1 px above the bottom edge; Math.Max keeps its position and width from
            // going negative on small elements.
            _barra.Arrange(new Rect(x, Math.Max(0, AdornedElement.RenderSize.Height - _alta - 1),
                Math.Max(0, AdornedElement.RenderSize.Width - x * 2), _alta));
            return finalSize;
        }
    }
}
