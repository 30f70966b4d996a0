using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;
using System.ComponentModel;

namespace BraleTra.Helpers;

/// <summary>
/// Annuncia agli screen reader un cambiamento di testo: senza, NVDA e Narratore
/// lasciano il cursore nella vecchia posizione e tacciono.
///
/// In due modi:
/// •	Attiva, chiamato una volta sola, segue da sé ogni elemento che ha
///   AutomationProperties.LiveSetting diverso da Off e lo annuncia quando il
///   suo testo cambia o quando torna visibile.
/// •	Annuncia e Notifica servono ai punti dove il testo si costruisce un po'
///   per volta: a costruzione finita annunciano una volta sola, su richiesta.
/// </summary>
public static class Annunci
{
    /// <summary>
    /// Gli elementi già seguiti: ciascuno una volta sola, e senza tenerlo in vita.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, Seguito> _seguiti = new();

    /// <summary>
    /// Elementi con un annuncio già in coda: una raffica di cambiamenti ne
    /// produce uno solo. Un annuncio per segno è solo rumore; uno alla fine basta.
    /// </summary>
    private static readonly HashSet<UIElement> _inAttesa = new();

    /// <summary>Osservatore per i test: senza, la prova resterebbe a vuoto.</summary>
    internal static Action<UIElement>? Osservatore { get; set; }

    /// <summary>Per i test: distingue «seguito» da «già perso di vista».</summary>
    internal static bool Segue(FrameworkElement el)
        => _seguiti.TryGetValue(el, out _);

    /// <summary>
    /// Per element state: the descriptors it listens to and whether they are hooked, so Loaded and
    /// Unloaded can be paired without double subscriptions.
    /// </summary>
    private sealed class Seguito
    {
        private readonly FrameworkElement _el;
        private bool _agganciato;
        private readonly List<DependencyPropertyDescriptor> _proprieta = new();

        public Seguito(FrameworkElement el)
        {
            _el = el;
            // An element already loaded when followed never raises Loaded again, so it is hooked
            // here; the flag in Aggancia stops the later Loaded from hooking twice.
            if (el.IsLoaded) Aggancia();
            el.Loaded += (_, _) => Aggancia();
            // Unloading drops the value-changed handlers, since a DependencyPropertyDescriptor
            // subscription otherwise keeps the element reachable; a later Loaded hooks it again.
            el.Unloaded += (_, _) => Stacca();
        }

        private void Aggancia()
        {
            // Loaded can fire more than once for the same element, for example after being moved
            // in the tree.
            if (_agganciato) return;
            _agganciato = true;
            foreach (var dp in DaSeguire(_el))
            {
                // A null descriptor means the property does not apply to this type, so it is
                // skipped and not remembered for Stacca.
                var pds = DependencyPropertyDescriptor.FromProperty(dp, _el.GetType());
                if (pds != null)
                {
                    pds.AddValueChanged(_el, Cambiato);
                    _proprieta.Add(pds);
                }
            }
            _el.IsVisibleChanged += Visibile;
        }

        private void Stacca()
        {
            if (!_agganciato) return;
            _agganciato = false;
            // Removal uses the same descriptors and the same handler instance that were added,
            // otherwise the unsubscription would not match.
            foreach (var pds in _proprieta)
                pds.RemoveValueChanged(_el, Cambiato);
            _proprieta.Clear();
            _el.IsVisibleChanged -= Visibile;
        }

        private static IEnumerable<DependencyProperty> DaSeguire(FrameworkElement el)
        {
            // The automation Name is watched for every element; Text and Content only for the
            // types that have them.
            yield return AutomationProperties.NameProperty;
            if (el is TextBlock) yield return TextBlock.TextProperty;
            if (el is ContentControl) yield return ContentControl.ContentProperty;
        }

        private void Cambiato(object? sender, EventArgs e)
        {
            // Changes on a hidden element are not announced; the element is announced when it
            // becomes visible again, through Visibile.
            if (_el.IsVisible) Annuncia(_el);
        }

        private void Visibile(object? sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the transition to visible is announced, not the one to hidden.
            if (e.NewValue is bool vero && vero) Annuncia(_el);
        }
    }

    /// <summary>
    /// Da chiamare una volta all'avvio: ogni elemento a cui si imposta
    /// AutomationProperties.LiveSetting diverso da Off viene seguito, senza
    /// toccare i punti chiamanti. Se i metadati della proprietà non si possono
    /// sovrascrivere, l'elemento si riconosce alla sua prima misura.
    /// </summary>
    public static void Attiva()
    {
        // Overriding metadata twice for the same type throws, so a second call must do nothing.
        if (_attivo) return;
        _attivo = true;
        try
        {
            // The change callback fires whenever LiveSetting is set to something other than Off,
            // so elements are followed without touching the code that sets it.
            AutomationProperties.LiveSettingProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(AutomationLiveSetting.Off,
                    (d, e) => { if (d is FrameworkElement el && e.NewValue is AutomationLiveSetting vero && vero != AutomationLiveSetting.Off) Segui(el); }));
        }
        catch (Exception)
        {
            // Fallback when the override is refused: elements are recognised on their SizeChanged,
            // including events already marked handled.
            EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.SizeChangedEvent,
                new SizeChangedEventHandler(AllaPrimaMisura), handledEventsToo: true);
        }
    }

    private static bool _attivo;

    private static void AllaPrimaMisura(object sender, SizeChangedEventArgs e)
    {
        if (sender is not FrameworkElement el) return;
        // SizeChanged fires on every resize; Segui ignores elements already followed, so this
        // stays cheap after the first time.
        if (AutomationProperties.GetLiveSetting(el) == AutomationLiveSetting.Off) return;
        Segui(el);
    }

    private static void Segui(FrameworkElement el)
    {
        // ConditionalWeakTable.Add throws on a duplicate key, hence the check first.
        if (_seguiti.TryGetValue(el, out _)) return;
        _seguiti.Add(el, new Seguito(el));
    }

    /// <summary>
    /// Annuncia «il testo di questo elemento è cambiato». Da chiamare DOPO che
    /// il testo è già impostato.
    ///
    /// Un giro di coda perché lo screen reader veda il testo appena impostato:
    /// uno spostamento di fuoco appena avvenuto può far arrivare l'annuncio
    /// prima che UIA veda il testo nuovo, e si legge quello vecchio.
    /// </summary>
    public static void Annuncia(UIElement elemento)
    {
        if (elemento is null) return;
        // If an announcement for this element is already queued, this call merges into it.
        if (!_inAttesa.Add(elemento)) return;
        elemento.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // Removed before the work, so a change made during the announcement queues a new one.
            _inAttesa.Remove(elemento);
            try
            {
                if (Osservatore != null) { Osservatore(elemento); return; }
                // With no screen reader listening, no peer is created.
                if (!AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged)) return;
                var peer = UIElementAutomationPeer.FromElement(elemento)
                           ?? UIElementAutomationPeer.CreatePeerForElement(elemento);
                if (peer is null) return;
                peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            }
            catch { /* annuncio perso è meglio di un'eccezione nel Dispatcher */ }
        });
    }

    /// <summary>
    /// Osservatore dei test: riceve il testo al posto dell'annuncio.
    /// </summary>
    internal static Action<string>? OsservatoreNotifiche { get; set; }

    /// <summary>
    /// Un annuncio su richiesta, con il testo da dire, per i punti in cui il
    /// testo non si può seguire da elemento a elemento.
    ///
    /// Da chiamare DOPO che tutto il testo e' al suo posto: una raffica di
    /// annunci mentre il testo si costruisce si concentra in uno solo.
    /// </summary>
    public static void Notifica(UIElement origine, string testo)
    {
        // Blank text says nothing, so nothing is raised.
        if (origine is null || string.IsNullOrWhiteSpace(testo)) return;
        try
        {
            if (OsservatoreNotifiche != null) { OsservatoreNotifiche(testo); return; }
            var peer = UIElementAutomationPeer.FromElement(origine)
                       ?? UIElementAutomationPeer.CreatePeerForElement(origine);
            if (peer is null) return;
            // ImportantAll asks the screen reader to read every notification without dropping any.
            peer.RaiseNotificationEvent(
                AutomationNotificationKind.Other,
                AutomationNotificationProcessing.ImportantAll, testo, "BraleTra.Avviso");
        }
        catch { /* annuncio perso e' meglio di un'eccezione a catena */ }
    }
}
