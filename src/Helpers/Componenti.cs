// Componenti.cs — Proprietà attached condivise, registrate come proprietà di
// dipendenza perché gli stili e i trigger WPF possano leggerle.
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Wpf.Ui.Controls;
namespace BraleTra.Helpers;
/// <summary>
/// Proprietà attached condivise con nomi coerenti, usate dagli stili dei
/// componenti.
/// </summary>
public static class Componenti
{
    // --- Icone ---------------------------------------------------------------
    public static readonly DependencyProperty IconaProperty =
        DependencyProperty.RegisterAttached(
            "Icona",
            typeof(SymbolRegular),
            typeof(Componenti),
            new FrameworkPropertyMetadata(default(SymbolRegular),
                FrameworkPropertyMetadataOptions.Inherits));
    /// <summary>
    /// IconaProperty is registered with Inherits. Reading it on an element that has no local value
    /// returns the value set on its nearest ancestor, or default(SymbolRegular) if no ancestor sets
    /// one, so a style can set the icon once on a container.
    /// </summary>
    public static SymbolRegular GetIcona(DependencyObject d) => (SymbolRegular)d.GetValue(IconaProperty);
    public static void SetIcona(DependencyObject d, SymbolRegular v) => d.SetValue(IconaProperty, v);
    /// <summary>Lato dell'icona in unità indipendenti dal dispositivo.</summary>
    public static readonly DependencyProperty DimensioneIconaProperty =
        DependencyProperty.RegisterAttached(
            "DimensioneIcona",
            typeof(double),
            typeof(Componenti),
            new FrameworkPropertyMetadata(18.0,
                FrameworkPropertyMetadataOptions.Inherits));
    /// <summary>
    /// The default is 18.0 and the value inherits like Icona. A size set on a panel therefore
    /// applies to every icon inside it unless a child sets its own.
    /// </summary>
    public static double GetDimensioneIcona(DependencyObject d) => (double)d.GetValue(DimensioneIconaProperty);
    public static void SetDimensioneIcona(DependencyObject d, double v) => d.SetValue(DimensioneIconaProperty, v);
    /// <summary>Vero quando l'icona va disegnata nella forma piena.</summary>
    public static readonly DependencyProperty IconaPienaProperty =
        DependencyProperty.RegisterAttached(
            "IconaPiena",
            typeof(bool),
            typeof(Componenti),
            new PropertyMetadata(false));
    /// <summary>
    /// This property is registered with plain PropertyMetadata, without Inherits. It only affects
    /// the element it is set on, and it defaults to false.
    /// </summary>
    public static bool GetIconaPiena(DependencyObject d) => (bool)d.GetValue(IconaPienaProperty);
    public static void SetIconaPiena(DependencyObject d, bool v) => d.SetValue(IconaPienaProperty, v);
    // --- Colori (trasparenti finché lo stile non li imposta) -----------------
    public static readonly DependencyProperty FondoSopraProperty = Pennello("FondoSopra");
    /// <summary>
    /// Every property created by Pennello starts as Brushes.Transparent and does not inherit. A
    /// trigger that uses one of these brushes before the style sets it draws nothing rather than
    /// failing.
    /// </summary>
    public static readonly DependencyProperty BordoSopraProperty = Pennello("BordoSopra");
    public static readonly DependencyProperty FondoPremutoProperty = Pennello("FondoPremuto");
    public static readonly DependencyProperty BordoPremutoProperty = Pennello("BordoPremuto");
    /// <summary>
    /// The getter casts straight to Brush, so a null set on the element comes back as null rather
    /// than as the transparent default.
    /// </summary>
    public static Brush GetFondoSopra(DependencyObject d) => (Brush)d.GetValue(FondoSopraProperty);
    public static void SetFondoSopra(DependencyObject d, Brush v) => d.SetValue(FondoSopraProperty, v);
    public static Brush GetBordoSopra(DependencyObject d) => (Brush)d.GetValue(BordoSopraProperty);
    public static void SetBordoSopra(DependencyObject d, Brush v) => d.SetValue(BordoSopraProperty, v);
    public static Brush GetFondoPremuto(DependencyObject d) => (Brush)d.GetValue(FondoPremutoProperty);
    public static void SetFondoPremuto(DependencyObject d, Brush v) => d.SetValue(FondoPremutoProperty, v);
    public static Brush GetBordoPremuto(DependencyObject d) => (Brush)d.GetValue(BordoPremutoProperty);
    public static void SetBordoPremuto(DependencyObject d, Brush v) => d.SetValue(BordoPremutoProperty, v);
    /// <summary>
    /// Vero quando il fuoco è arrivato dalla tastiera: un clic col mouse lo
    /// riporta a falso, così l'anello del fuoco resta spento a riposo.
    /// </summary>
    public static readonly DependencyProperty FuocoDaTastieraProperty =
        DependencyProperty.RegisterAttached(
            "FuocoDaTastiera",
            typeof(bool),
            typeof(Componenti),
            new PropertyMetadata(false));
    /// <summary>
    /// For ToggleButton and its subclasses, the class handlers in AgganciaIlFuoco write this flag.
    /// On any other element it changes only through an explicit SetFuocoDaTastiera.
    /// </summary>
    public static bool GetFuocoDaTastiera(DependencyObject d) => (bool)d.GetValue(FuocoDaTastieraProperty);
    public static void SetFuocoDaTastiera(DependencyObject d, bool v) => d.SetValue(FuocoDaTastieraProperty, v);
    /// <summary>
    /// The initializer exists to run AgganciaIlFuoco once, when the class's static fields are
    /// initialized, for example the first time a style touches one of these properties. The stored
    /// true is never read.
    /// </summary>
    private static readonly bool _fuocoAgganciato = AgganciaIlFuoco();
    // --- Tessera, raggio e messaggio -----------------------------------------
    public static readonly DependencyProperty TesseraProperty =
        DependencyProperty.RegisterAttached(
            "Tessera",
            typeof(string),
            typeof(Componenti),
            new PropertyMetadata("piena"));
    /// <summary>
    /// Tessera is a free string that defaults to "piena"; the class itself gives no list of allowed
    /// values.
    /// </summary>
    public static string GetTessera(DependencyObject d) => (string)d.GetValue(TesseraProperty);
    public static void SetTessera(DependencyObject d, string v) => d.SetValue(TesseraProperty, v);
    public static readonly DependencyProperty RaggioProperty =
        DependencyProperty.RegisterAttached(
            "Raggio",
            typeof(CornerRadius),
            typeof(Componenti),
            new PropertyMetadata(new CornerRadius(8)));
    /// <summary>
    /// The default CornerRadius(8) rounds all four corners by 8 device-independent units.
    /// </summary>
    public static CornerRadius GetRaggio(DependencyObject d) => (CornerRadius)d.GetValue(RaggioProperty);
    public static void SetRaggio(DependencyObject d, CornerRadius v) => d.SetValue(RaggioProperty, v);
    /// <summary>
    /// Testo dell'errore del campo. HaErrore è calcolata qui, al cambio del
    /// testo: vale vero quando il testo non è vuoto.
    /// </summary>
    public static readonly DependencyProperty ErroreProperty =
        DependencyProperty.RegisterAttached(
            "Errore",
            typeof(string),
            typeof(Componenti),
            new PropertyMetadata(string.Empty, (d, e) =>
                d.SetValue(HaErroreProperty,
                    !string.IsNullOrWhiteSpace(e.NewValue as string))));
    /// <summary>
    /// Setting Errore also rewrites HaErrore through the change callback above. For example,
    /// "Required field" gives true, while "   " or null gives false, because IsNullOrWhiteSpace
    /// treats both as empty.
    /// </summary>
    public static string GetErrore(DependencyObject d) => (string)d.GetValue(ErroreProperty);
    public static void SetErrore(DependencyObject d, string v) => d.SetValue(ErroreProperty, v);
    /// <summary>
    /// HaErrore is declared after Errore. This is harmless, because the Errore callback reads
    /// HaErroreProperty only when a value changes, after the static fields have been initialized.
    /// </summary>
    public static readonly DependencyProperty HaErroreProperty =
        DependencyProperty.RegisterAttached(
            "HaErrore",
            typeof(bool),
            typeof(Componenti),
            new PropertyMetadata(false));
    /// <summary>
    /// A value set directly here is overwritten by the next change of Errore. The callback runs
    /// only on an actual change, so setting the same text again leaves it alone.
    /// </summary>
    public static bool GetHaErrore(DependencyObject d) => (bool)d.GetValue(HaErroreProperty);
    public static void SetHaErrore(DependencyObject d, bool v) => d.SetValue(HaErroreProperty, v);
    /// <summary>Livello del messaggio.</summary>
    public static readonly DependencyProperty LivelloProperty =
        DependencyProperty.RegisterAttached(
            "Livello",
            typeof(string),
            typeof(Componenti),
            new PropertyMetadata("sconosciuto"));
    /// <summary>
    /// Livello defaults to the string "sconosciuto" rather than empty, so a style can tell "not
    /// set" apart from an explicit level.
    /// </summary>
    public static string GetLivello(DependencyObject d) => (string)d.GetValue(LivelloProperty);
    public static void SetLivello(DependencyObject d, string v) => d.SetValue(LivelloProperty, v);
    /// <summary>Colori del punto e del suo bordo.</summary>
    public static readonly DependencyProperty PuntoBordoProperty = Pennello("PuntoBordo");
    /// <summary>
    /// Punto is also created through Pennello, so it too starts transparent until a style or caller
    /// assigns a brush.
    /// </summary>
    public static readonly DependencyProperty PuntoProperty = Pennello("Punto");
    public static Brush GetPuntoBordo(DependencyObject d) => (Brush)d.GetValue(PuntoBordoProperty);
    public static void SetPuntoBordo(DependencyObject d, Brush v) => d.SetValue(PuntoBordoProperty, v);
    public static Brush GetPunto(DependencyObject d) => (Brush)d.GetValue(PuntoProperty);
    public static void SetPunto(DependencyObject d, Brush v) => d.SetValue(PuntoProperty, v);
    /// <summary>Suggerimento mostrato vicino al messaggio.</summary>
    public static readonly DependencyProperty SuggerimentoProperty =
        DependencyProperty.RegisterAttached(
            "Suggerimento",
            typeof(string),
            typeof(Componenti),
            new PropertyMetadata(string.Empty));
    /// <summary>
    /// Suggerimento defaults to an empty string, not null, so a binding that shows it gets empty
    /// text when nothing is set.
    /// </summary>
    public static string GetSuggerimento(DependencyObject d) => (string)d.GetValue(SuggerimentoProperty);
    public static void SetSuggerimento(DependencyObject d, string v) => d.SetValue(SuggerimentoProperty, v);
    public static readonly DependencyProperty ContatoreProperty =
        DependencyProperty.RegisterAttached(
            "Contatore",
            typeof(string),
            typeof(Componenti),
            new PropertyMetadata(string.Empty));
    /// <summary>
    /// Contatore is stored as a string, so any number has to be formatted by the caller before it
    /// is set.
    /// </summary>
    public static string GetContatore(DependencyObject d) => (string)d.GetValue(ContatoreProperty);
    public static void SetContatore(DependencyObject d, string v) => d.SetValue(ContatoreProperty, v);
    /// <summary>Etichetta del Livello scritta accanto al punto.</summary>
    public static readonly DependencyProperty ContatoreLivelloProperty =
        DependencyProperty.RegisterAttached(
            "ContatoreLivello",
            typeof(string),
            typeof(Componenti),
            new PropertyMetadata(string.Empty));
    /// <summary>
    /// ContatoreLivello defaults to empty, like Contatore.
    /// </summary>
    public static string GetContatoreLivello(DependencyObject d) => (string)d.GetValue(ContatoreLivelloProperty);
    public static void SetContatoreLivello(DependencyObject d, string v) => d.SetValue(ContatoreLivelloProperty, v);
    public static readonly DependencyProperty SottotitoloProperty =
        DependencyProperty.RegisterAttached(
            "Sottotitolo",
            typeof(string),
            typeof(Componenti),
            new PropertyMetadata(string.Empty));
    /// <summary>
    /// Sottotitolo defaults to an empty string.
    /// </summary>
    public static string GetSottotitolo(DependencyObject d) => (string)d.GetValue(SottotitoloProperty);
    public static void SetSottotitolo(DependencyObject d, string v) => d.SetValue(SottotitoloProperty, v);
    // --- Registrazioni -------------------------------------------------------
    private static DependencyProperty Pennello(string nome) =>
        DependencyProperty.RegisterAttached(
            nome,
            typeof(Brush),
            typeof(Componenti),
            new PropertyMetadata(Brushes.Transparent));
    // Gestori di classe per tutti i ToggleButton, CheckBox compresi.
    private static bool AgganciaIlFuoco()
    {
        // A class handler registered on ToggleButton also fires for every derived class, which in
        // WPF includes RadioButton as well as CheckBox.
        var tipo = typeof(ToggleButton);
        // GotKeyboardFocus bubbles, and handledEventsToo makes the handler run even after another
        // handler has marked the event handled. Without the check below, a ToggleButton would
        // react to focus landing on one of its descendants.
        EventManager.RegisterClassHandler(tipo,
            System.Windows.Input.Keyboard.GotKeyboardFocusEvent,
            new System.Windows.Input.KeyboardFocusChangedEventHandler((s, e) =>
            {
                if (s != e.NewFocus) return;
                // The most recent input device decides the flag. Tabbing onto the button leaves
                // the keyboard as the last device, so the flag becomes true. A click that gives
                // focus leaves the mouse as the last device, so it becomes false.
                if (s is DependencyObject d)
                    SetFuocoDaTastiera(d, ArrivaDallaTastiera(
                        System.Windows.Input.InputManager.Current.MostRecentInputDevice));
            }), handledEventsToo: true);
        // The flag is cleared when focus leaves, so the ring is off when the button regains focus,
        // until the next keyboard arrival sets it again.
        EventManager.RegisterClassHandler(tipo,
            System.Windows.Input.Keyboard.LostKeyboardFocusEvent,
            new System.Windows.Input.KeyboardFocusChangedEventHandler((s, e) =>
            {
                if (s != e.OldFocus) return;
                if (s is DependencyObject d) SetFuocoDaTastiera(d, false);
            }), handledEventsToo: true);
        // PreviewMouseDown tunnels, so it arrives before a click moves focus. There is no sender
        // check here, so a press anywhere inside the button clears the flag. For example, if a
        // user tabs to a checkbox and then clicks it, the ring switches off even though focus
        // never changed.
        EventManager.RegisterClassHandler(tipo, UIElement.PreviewMouseDownEvent,
            new System.Windows.Input.MouseButtonEventHandler((s, _) =>
            {
                if (s is DependencyObject d) SetFuocoDaTastiera(d, false);
            }), handledEventsToo: true);
        // The return value exists only to initialize _fuocoAgganciato.
        return true;
    }
    /// <summary>
    /// A null device gives false, since the type test fails; only an actual KeyboardDevice counts
    /// as keyboard arrival.
    /// </summary>
    internal static bool ArrivaDallaTastiera(
        System.Windows.Input.InputDevice? ultimo) =>
        ultimo is System.Windows.Input.KeyboardDevice;
}
