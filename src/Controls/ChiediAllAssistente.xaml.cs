/*
 * A question bar is placed at the bottom of a page. It cycles through example questions chosen for
 * the page the bar sits in. It sends what the user asks to the assistant view model that the whole
 * app shares, and it shows the last few conversation rows with buttons that act on them. Typing
 * and Enter lead to ChiediDalCampo and then Chiedi: that method fetches the view model the first
 * time, refreshes its state at most once a minute across every bar, subscribes to its events and
 * hands the question over. While the bar is collecting, OnConversazione copies new rows into a
 * local list of at most six, and Chiudi ends this by clearing the list and unsubscribing. The bar
 * also limits its own width and, on first load, may move itself onto a row of its own that spans
 * the whole grid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Cervello;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.ViewModels;
using BraleTra.Views;

namespace BraleTra.Controls;

/// <summary>
/// <b>«Chiedimi qualcosa»</b> — la barra dell'Assistente in fondo alla pagina su cui stai.
/// Una riga in cui scrivere, con esempi che ruotano, e sotto le ultime risposte
/// dell'Assistente con i tasti per agire, confermare, annullare o andare alla pagina.
/// </summary>
public partial class ChiediAllAssistente : UserControl
{
    /// <summary>
    /// Width cap used by both MeasureOverride and ArrangeOverride; when less space is available,
    /// the smaller space wins.
    /// </summary>
    internal const double LarghezzaDellaBarra = 720;
    public const double AltezzaDellaBarra = 32;

    /// <summary>
    /// Changing Domanda rebuilds the example list, so a non-blank question becomes the first
    /// rotating example.
    /// </summary>
    public static readonly DependencyProperty DomandaProperty =
        DependencyProperty.Register(nameof(Domanda), typeof(string), typeof(ChiediAllAssistente),
            new PropertyMetadata("", (d, _) => ((ChiediAllAssistente)d).RifaiGliEsempi()));

    /// <summary>
    /// Da dove prendere il modello che risponde: lo stesso servizio condiviso da tutta l'app.
    /// </summary>
    public static Func<AssistenteViewModel?> Modello { get; set; } = () => { try { return App.Services?.GetService<AssistenteViewModel>(); } catch { return null; } };

    public string Domanda
    {
        get => (string)GetValue(DomandaProperty);
        set => SetValue(DomandaProperty, value);
    }

    /// <summary>
    /// Il nome della pagina a cui si riferiscono le domande; se è vuoto lo si cerca
    /// risalendo l'albero dell'interfaccia.
    /// </summary>
    public string Pagina { get; set; } = "";

    /// <summary>
    /// Keys are page type names as returned by PaginaCheMiContiene, and Loc.T picks the Italian or
    /// English text of each pair. A page missing from the table gets only its Domanda, or the
    /// generic fallback question.
    /// </summary>
    internal static readonly Dictionary<string, (string it, string en)[]> AltriEsempi = new()
    {
        { "SpeedUpPage",    new[] {("Perché il PC è lento?", "Why is the PC slow?"),
                                   ("Cosa parte con Windows?", "What starts with Windows?") } },
        { "PuliziaPage",    new[] {("Quanto spazio posso liberare?", "How much space can I free up?"),
                                   ("Chi occupa più spazio?", "What takes up the most space?") } },
        { "SpazioPage",     new[] {("Quanto spazio posso liberare?", "How much space can I free up?"),
                                   ("Chi occupa più spazio?", "What takes up the most space?") } },
        { "SpaceAnalyzerPage", new[] {("Quali sono i file più grossi?", "Which are the biggest files?"),
                                      ("Ho dei doppioni?", "Do I have duplicates?") } },
        { "StartupPage",    new[] {("Perché ci mette tanto ad accendersi?", "Why does it take so long to start?"),
                                   ("Cosa posso togliere dall'avvio?", "What can I remove from startup?") } },
        { "ProcessesPage",  new[] {("Cosa sta usando il processore?", "What is using the processor?"),
                                   ("Quale programma mi rallenta adesso?", "Which program is slowing me down now?") } },
        { "UninstallerPage",new[] {("Come tolgo un programma?", "How do I remove a program?"),
                                   ("Ci sono programmi inutili?", "Are there useless programs?") } },
        { "UpdatesPage",    new[] {("Windows è aggiornato?", "Is Windows up to date?"),
                                   ("Gli aggiornamenti si bloccano", "Updates get stuck") } },
        { "EventLogPage",   new[] {("Ci sono errori gravi?", "Are there serious errors?"),
                                   ("Cosa è successo al PC ieri?", "What happened to the PC yesterday?") } },
        { "RestorePointPage",new[] {("Crea un punto di ripristino", "Create a restore point"),
                                    ("Torna indietro a ieri", "Go back to yesterday") } },
        { "BackupPage",        new[] {("Quando ho fatto l'ultima copia?", "When did I last back up?"),
                                      ("Voglio fare un backup", "I want to make a backup") } },
        { "RecuperoFilePage",  new[] {("Ho svuotato il Cestino per sbaglio", "I emptied the Recycle Bin by mistake"),
                                      ("È sparito un file", "A file has disappeared") } },
        { "HardwareInfoPage",  new[] {("Quanta RAM ha questo PC?", "How much RAM does this PC have?"),
                                      ("Il disco sta bene?", "Is the drive healthy?") } },
        { "PrevisionePage",  new[] {("Il disco sta bene?", "Is the drive healthy?"),
                                   ("Il disco si sta rovinando?", "Is the drive wearing out?") } },
        { "HealthTrendPage", new[] {("Cosa è cambiato rispetto alla settimana scorsa?", "What changed since last week?"),
                                    ("Va tutto bene col PC?", "Is the PC all right?") } },
        { "CosaECambiatoPage", new[] {("Il PC va peggio di prima?", "Is the PC worse than before?"),
                                      ("Cosa è successo al PC ieri?", "What happened to the PC yesterday?") } },
        { "TuningPage",      new[] {("La batteria dura poco", "The battery runs out fast"),
                                    ("Attiva il Profilo Gioco", "Turn on the Gaming Profile") } },
        { "AdvancedToolsPage", new[] {("Windows si è rotto?", "Is Windows broken?"),
                                      ("Ci sono errori?", "Are there errors?") } },
        { "RiparazioniPage",   new[] {("Internet non va", "The internet doesn't work"),
                                      ("La stampante non stampa", "The printer doesn't print") } },
    };

    /// <summary>
    /// Static, so one bar's refresh holds off refreshes in every other bar for 60 seconds; MinValue
    /// makes the very first question always refresh.
    /// </summary>
    private static DateTime _ultimaLettura = DateTime.MinValue;

    private AssistenteViewModel? _vm;
    /// <summary>
    /// Index into _esempi; it is clamped wherever it is read, because the list can be rebuilt
    /// shorter.
    /// </summary>
    private int _esempio;
    /// <summary>
    /// Set by Chiedi and cleared by Chiudi; OnConversazione ignores every row while it is false.
    /// </summary>
    private bool _raccogli;
    private bool _ridotto;
    /// <summary>
    /// Loaded can fire again whenever the control re-enters the tree; this flag makes the grid
    /// rearrangement run at most once.
    /// </summary>
    private bool _sistemata;
    /// <summary>
    /// The bar's own question, captured on the first SeguiLaScheda call and restored when the
    /// followed tab has no question of its own.
    /// </summary>
    private string? _domandaDiSerie;

    /// <summary>
    /// Rows shown under the bar: a trimmed copy of the conversation, not the whole conversation.
    /// </summary>
    private readonly ObservableCollection<RigaConversazione> _mie = new();
    private readonly List<string> _esempi = new();
    private readonly DispatcherTimer _giro = new() { Interval = TimeSpan.FromSeconds(6) };

    public ChiediAllAssistente()
    {
        // Added before InitializeComponent so that markup referring to SeAltraPagina can find it
        // while it loads.
        Resources["SeAltraPagina"] = new AltraPagina(this);
        InitializeComponent();
        Righe.ItemsSource = _mie;

        _giro.Tick += (_, _) => RuotaLEsempio();

        Loaded += (_, _) =>
        {
            // Rebuilt on load because the page lookup walks parents that exist only once the
            // control is in the tree.
            RifaiGliEsempi();
            _giro.Start();
            // Queued at Loaded priority rather than run inline, so the grid is rearranged after
            // the current Loaded handling ends.
            Dispatcher.BeginInvoke(new Action(SuUnaRigaSua), DispatcherPriority.Loaded);
        };

        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true && _esempi.Count > 0)
            {
                // Removing the animation cancels a fade that may have been left midway while the
                // bar was hidden; MostraLEsempio then sets full opacity.
                Esempio.BeginAnimation(OpacityProperty, null);
                MostraLEsempio(false);
            }
        };

        Esempio.SizeChanged += (_, e) =>
        {
            // A width change can change which wording fits, so the current example's text is
            // picked again.
            if (e.WidthChanged && _esempi.Count > 0)
                Esempio.Text = TestoDellEsempio(EsempioInVista);
        };

        Unloaded += (_, _) =>
        {
            _giro.Stop();
            // Unsubscribing from the long-lived view model stops its events reaching an unloaded
            // bar and stops it keeping the bar referenced.
            Stacca();
        };

        AutomationProperties.SetName(Campo, Loc.T("Chiedi qualcosa su questa pagina", "Ask something about this page"));
    }

    /// <summary>
    /// Returns resource key names: empty or whitespace input gives the dim arrow, anything else the
    /// blue one.
    /// </summary>
    internal static string ColoreDellaFreccia(string scritto) =>
        string.IsNullOrWhiteSpace(scritto) ? "Testo3" : "BluTesto";

    protected override Size MeasureOverride(Size constraint)
    {
        // For example, 1000 available gives 720 and 500 gives 500; infinite width also gives 720.
        double larghezza = Math.Min(LarghezzaDellaBarra, constraint.Width);
        Size misura = base.MeasureOverride(new Size(larghezza, constraint.Height));
        return new Size(larghezza, misura.Height);
    }

    protected override Size ArrangeOverride(Size arrangeBounds) =>
        base.ArrangeOverride(new Size(Math.Min(LarghezzaDellaBarra, arrangeBounds.Width), arrangeBounds.Height));

    /// <summary>
    /// Se la barra sta in una colonna affiancata ad altre, la sposta (con quello che
    /// la segue) su una riga propria che occupa tutta la larghezza della griglia.
    /// </summary>
    internal void SuUnaRigaSua()
    {
        // The flag is set before any check, so a layout that does not qualify, or an attempt that
        // throws, is never retried.
        if (_sistemata)
            return;
        _sistemata = true;

        try
        {
            // Applies only when the bar is a direct child of a StackPanel that sits inside a Grid
            // with at least two columns.
            if (Parent is not StackPanel colonna || colonna.Children.IndexOf(this) < 0)
                return;
            if (colonna.Parent is not Grid griglia || griglia.ColumnDefinitions.Count < 2)
                return;

            int colonne = griglia.ColumnDefinitions.Count;
            int riga = Grid.GetRow(colonna);
            // The StackPanel must start in the first column and must not already span every
            // column.
            if (Grid.GetColumn(colonna) != 0 || Grid.GetColumnSpan(colonna) >= colonne)
                return;

            // Another child counts as side by side if its row range covers riga and it sits in a
            // different column. For example, a child at row 0 with row span 2 covers riga 1.
            bool affiancata = griglia.Children.OfType<UIElement>().Any(c =>
                c != colonna
                && Grid.GetRow(c) <= riga
                && Grid.GetRow(c) + Grid.GetRowSpan(c) > riga
                && Grid.GetColumn(c) != Grid.GetColumn(colonna));
            if (!affiancata)
                return;

            // A grid with no row definitions has one implicit row, so riga is 0. Two Auto rows are
            // added, and the bar moves to row 1.
            if (griglia.RowDefinitions.Count == 0)
            {
                griglia.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                griglia.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            else
            {
                // Children below riga move down by one, then a new Auto row is inserted directly
                // after riga to receive the bar.
                foreach (UIElement figlio in griglia.Children.OfType<UIElement>().ToList())
                {
                    if (Grid.GetRow(figlio) > riga)
                        Grid.SetRow(figlio, Grid.GetRow(figlio) + 1);
                }
                griglia.RowDefinitions.Insert(riga + 1, new RowDefinition { Height = GridLength.Auto });
            }

            // Elements after the bar in the same StackPanel move with it, in their original order.
            List<UIElement> seguenti = colonna.Children.OfType<UIElement>()
                .Skip(colonna.Children.IndexOf(this) + 1)
                .ToList();

            FrameworkElement daSpostare = this;
            // Each element is removed from the old panel before being added elsewhere, because a
            // WPF element can have only one logical parent.
            colonna.Children.Remove(this);
            if (seguenti.Count > 0)
            {
                var pila = new StackPanel();
                pila.Children.Add(this);
                foreach (UIElement seguente in seguenti)
                {
                    colonna.Children.Remove(seguente);
                    pila.Children.Add(seguente);
                }
                daSpostare = pila;
            }

            Grid.SetRow(daSpostare, riga + 1);
            Grid.SetColumn(daSpostare, 0);
            // Spanning every column gives the bar the full width of the grid.
            Grid.SetColumnSpan(daSpostare, colonne);
            griglia.Children.Add(daSpostare);
            // The moved content follows the original column's Visibility, so hiding that column
            // still hides the bar.
            daSpostare.SetBinding(VisibilityProperty, new Binding("Visibility") { Source = colonna });
        }
        catch (Exception ex)
        {
            // Failures are only logged; elements already moved stay where they are.
            Log.Warn("chiedi", "barra su una riga sua: " + ex.Message);
        }
    }

    private void RifaiGliEsempi()
    {
        // Order is Domanda first, then the page's examples with duplicates skipped, then the
        // generic question only if the list is still empty.
        _esempi.Clear();

        string domanda = (Domanda ?? "").Trim();
        if (domanda.Length > 0)
            _esempi.Add(domanda);

        if (AltriEsempi.TryGetValue(PaginaCheMiContiene(), out var altri))
        {
            foreach (var (it, en) in altri)
            {
                string testo = Loc.T(it, en);
                // For example, with Domanda "Ho dei doppioni?" on SpaceAnalyzerPage in Italian,
                // the list holds two entries, not three.
                if (!_esempi.Contains(testo))
                    _esempi.Add(testo);
            }
        }

        if (_esempi.Count == 0)
            _esempi.Add(Loc.T("Come sta il mio PC?", "How is my PC?"));

        _esempio = 0;
        MostraLEsempio(false);
    }

    private void RuotaLEsempio()
    {
        // Rotation pauses while the bar is hidden, while there are fewer than two examples, and
        // while the user is typing or the field has focus.
        if (!IsVisible)
            return;
        if (_esempi.Count < 2 || Campo.Text.Length > 0 || Campo.IsKeyboardFocused)
            return;

        // For example, with three examples, index 2 wraps to (2+1)%3 = 0.
        _esempio = (_esempio + 1) % _esempi.Count;
        // The fade is used only when Movimento.Attive is true; otherwise the text is swapped
        // instantly.
        MostraLEsempio(Movimento.Attive);
    }

    private void MostraLEsempio(bool dissolvenza)
    {
        // Clamped so that an index from before a rebuild cannot go past the end.
        string testo = TestoDellEsempio(_esempi[Math.Min(_esempio, _esempi.Count - 1)]);
        if (!dissolvenza)
        {
            Esempio.Text = testo;
            Esempio.Opacity = 1;
            return;
        }

        // A 180 ms fade-out runs, and only when it completes is the text swapped and faded back in
        // over 220 ms, so the change never shows at full opacity.
        var sparisci = new DoubleAnimation(0, TimeSpan.FromMilliseconds(180));
        sparisci.Completed += (_, _) =>
        {
            Esempio.Text = testo;
            Esempio.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(220)));
        };
        Esempio.BeginAnimation(OpacityProperty, sparisci);
    }

    /// <summary>
    /// Il testo più lungo che sta nella larghezza della riga; se nessuno ci sta,
    /// il più corto, lasciato andare a capo.
    /// </summary>
    internal string TestoDellEsempio(string esempio)
    {
        // Two wordings, long then short; the first one whose measured width fits is used.
        string[] testi =
        {
            Loc.T("Chiedi qualcosa su questa pagina… es. “{0}”", "Ask something about this page… e.g. “{0}”", esempio),
            Loc.T("Es. “{0}”", "E.g. “{0}”", esempio),
        };

        double larghezza = Esempio.ActualWidth;
        // Before layout the width is 0, so the long wording is returned without changing wrapping;
        // the SizeChanged handler picks again once a width is known.
        if (larghezza <= 0)
            return testi[0];

        var carattere = new Typeface(Esempio.FontFamily, Esempio.FontStyle, Esempio.FontWeight, Esempio.FontStretch);
        // FormattedText needs the DPI scale to measure in device-independent units.
        double pixelsPerDip = VisualTreeHelper.GetDpi(Esempio).PixelsPerDip;

        foreach (string testo in testi)
        {
            var misurato = new FormattedText(testo, CultureInfo.CurrentCulture, Esempio.FlowDirection,
                carattere, Esempio.FontSize, Esempio.Foreground, pixelsPerDip);
            if (misurato.Width <= larghezza)
            {
                InUnaRiga(true);
                return testo;
            }
        }

        // When neither wording fits, the short one is returned with wrapping on and no trimming.
        InUnaRiga(false);
        return testi[testi.Length - 1];
    }

    private void InUnaRiga(bool ciSta)
    {
        Esempio.TextWrapping = ciSta ? TextWrapping.NoWrap : TextWrapping.Wrap;
        Esempio.TextTrimming = ciSta ? TextTrimming.CharacterEllipsis : TextTrimming.None;
    }

    /// <summary>
    /// Empty when there are no examples; ChiediDalCampo uses it as the question when the field is
    /// empty.
    /// </summary>
    internal string EsempioInVista =>
        _esempi.Count == 0 ? "" : _esempi[Math.Min(_esempio, _esempi.Count - 1)];

    private void Campo_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The example acts as a placeholder and is hidden as soon as anything is typed.
        Esempio.Visibility = Campo.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        IconaInvio.SetResourceReference(TextElement.ForegroundProperty, ColoreDellaFreccia(Campo.Text));
    }

    private void Campo_Fuoco(object sender, KeyboardFocusChangedEventArgs e) => ColoraIlBordo();

    private void Barra_Mouse(object sender, MouseEventArgs e) => ColoraIlBordo();

    private void ColoraIlBordo()
    {
        // Keyboard focus takes priority over hover, and hover over the default; the strings are
        // resource keys.
        Barra.SetResourceReference(Border.BorderBrushProperty,
            Campo.IsKeyboardFocused ? "Focus" : Barra.IsMouseOver ? "Testo3" : "BordoCampo");
    }

    private void Campo_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter is always marked handled, so the text box never receives it.
            e.Handled = true;
            ChiediDalCampo();
            return;
        }

        // Escape closes the answer only when it is visible; otherwise the key is left unhandled.
        if (e.Key == Key.Escape && Riquadro.Visibility == Visibility.Visible)
        {
            e.Handled = true;
            Chiudi();
        }
    }

    private void Chiedi_Click(object sender, RoutedEventArgs e) => ChiediDalCampo();

    private void ChiediDalCampo()
    {
        string scritto = (Campo.Text ?? "").Trim();
        // An empty field asks the example currently on show.
        string domanda = scritto.Length > 0 ? scritto : EsempioInVista;
        // The field is cleared even when Chiedi then returns early, for instance because the model
        // is busy.
        Campo.Text = "";
        Chiedi(domanda, new RichiestaDallaSchermata { Pagina = PaginaCheMiContiene() });
    }

    public void Chiedi(string domanda, RichiestaDallaSchermata richiesta)
    {
        domanda = (domanda ?? "").Trim();
        if (domanda.Length == 0)
            return;

        // If Modello yields null, the next question tries again, because ??= assigns only while
        // _vm is null.
        _vm ??= Modello?.Invoke();
        if (_vm == null)
            return;
        // A question asked while the model is thinking or acting is dropped, not queued.
        if (_vm.StaPensando || _vm.StaAgendo)
            return;

        // A failed Refresh is logged, and the timestamp still moves forward, so it is not retried
        // on every question.
        if ((DateTime.Now - _ultimaLettura).TotalSeconds > 60)
        {
            try
            {
                _vm.Refresh();
            }
            catch (Exception ex)
            {
                Log.Warn("assistente", "barra: lettura dello stato: " + ex.Message);
            }
            _ultimaLettura = DateTime.Now;
        }

        // Subscribes and turns on collecting before the question is handed over, so rows produced
        // by this question are caught.
        Attacca();
        _raccogli = true;
        Riquadro.Visibility = Visibility.Visible;
        // Every new question expands the answer even if it had been collapsed.
        Riduci(false);

        richiesta ??= new RichiestaDallaSchermata();
        if (string.IsNullOrEmpty(richiesta.Pagina))
            richiesta.Pagina = PaginaCheMiContiene();

        // The request is deposited first, and only then is PorreLaDomandaInSospeso called.
        AssistenteViewModel.DepositaRichiesta(richiesta, domanda);
        _vm.PorreLaDomandaInSospeso();
        // Shows the waiting indicator at once if the model is already busy.
        AggiornaAttesa();
        // Deferred to Background priority so the newly shown panel is laid out before scrolling to
        // it.
        Dispatcher.BeginInvoke(new Action(() => Riquadro.BringIntoView()), DispatcherPriority.Background);
    }

    private void Attacca()
    {
        if (_vm == null)
            return;
        // Unsubscribing first keeps repeated questions from attaching each handler twice.
        Stacca();
        _vm.Conversazione.CollectionChanged += OnConversazione;
        _vm.PropertyChanged += OnModello;
    }

    private void Stacca()
    {
        if (_vm == null)
            return;
        _vm.Conversazione.CollectionChanged -= OnConversazione;
        _vm.PropertyChanged -= OnModello;
    }

    private void OnConversazione(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (!_raccogli)
            return;

        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            // A Reset of the conversation empties the local copy.
            _mie.Clear();
            return;
        }

        if (e.NewItems == null)
            return;

        foreach (object nuova in e.NewItems)
        {
            // Rows already shown are skipped.
            if (nuova is RigaConversazione riga && !_mie.Contains(riga))
                _mie.Add(riga);
        }

        // Keeps at most six rows by dropping the oldest; for example, eight rows lose the first
        // two.
        while (_mie.Count > 6)
            _mie.RemoveAt(0);
    }

    private void OnModello(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "StaPensando" || e.PropertyName == "StaAgendo")
            Dispatcher.BeginInvoke(new Action(AggiornaAttesa));
    }

    private void AggiornaAttesa()
    {
        Attesa.Visibility = _vm != null && (_vm.StaPensando || _vm.StaAgendo)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Each row's buttons carry the row as their DataContext; anything else gives null.
    /// </summary>
    private static RigaConversazione? RigaDi(object sender) =>
        (sender as FrameworkElement)?.DataContext as RigaConversazione;

    private void Esegui_Click(object sender, RoutedEventArgs e)
    {
        var riga = RigaDi(sender);
        // The click does nothing when the command's CanExecute refuses the row.
        if (riga != null && _vm != null && _vm.EseguiCommand.CanExecute(riga))
            _vm.EseguiCommand.Execute(riga);
    }

    private void Conferma_Click(object sender, RoutedEventArgs e)
    {
        var riga = RigaDi(sender);
        if (riga != null && _vm != null && _vm.ConfermaCommand.CanExecute(riga))
            _vm.ConfermaCommand.Execute(riga);
    }

    private void Annulla_Click(object sender, RoutedEventArgs e)
    {
        var riga = RigaDi(sender);
        if (riga != null && _vm != null && _vm.AnnullaCommand.CanExecute(riga))
            _vm.AnnullaCommand.Execute(riga);
    }

    private void Modo_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ModoProposto modo || _vm == null)
            return;

        // ScegliIlModo receives a callback that asks the resulting phrase through this bar, for
        // the current page.
        _vm.ScegliIlModo(modo, frase =>
            Chiedi(frase, new RichiestaDallaSchermata { Pagina = PaginaCheMiContiene() }));
    }

    private void Scelta_Click(object sender, RoutedEventArgs e)
    {
        // The choice text travels in the button's Tag; a blank Tag is ignored.
        string? scelta = (sender as FrameworkElement)?.Tag as string;
        if (!string.IsNullOrWhiteSpace(scelta))
            Chiedi(scelta, new RichiestaDallaSchermata { Pagina = PaginaCheMiContiene() });
    }

    private void Perche_Click(object sender, RoutedEventArgs e)
    {
        var riga = RigaDi(sender);
        if (riga != null)
            riga.PercheAperto = true;
    }

    private void Vai_Click(object sender, RoutedEventArgs e)
    {
        var riga = RigaDi(sender);
        // Rows with no target page do nothing.
        if (riga?.AzionePage == null)
            return;

        // Both static tab selectors are derived from AzioneSchermata and set before Navigate is
        // called, whatever the target page.
        SettingsPage.SchedaDaAprire = SettingsPage.SchedaDellaChiave(riga.AzioneSchermata);
        SpeedUpPage.LinguettaDaAprire = SpeedUpPage.LinguettaDellaChiave(riga.AzioneSchermata);
        try
        {
            // Navigation errors are only logged.
            App.Services.GetRequiredService<INavigationService>().Navigate(riga.AzionePage);
        }
        catch (Exception ex)
        {
            Log.Warn("assistente", "barra: navigazione fallita: " + ex.Message);
        }
    }

    /// <summary>
    /// Does nothing when the main window is not a MainWindow.
    /// </summary>
    private void Apri_Click(object sender, RoutedEventArgs e)
    {
        (Application.Current?.MainWindow as MainWindow)?.Navigate(typeof(AssistentePage));
    }

    private void Riduci_Click(object sender, RoutedEventArgs e) => Riduci(!_ridotto);

    /// <summary>
    /// Folds the answer from outside; it is a no-op when the panel is hidden or already folded.
    /// </summary>
    internal void RiduciLaRisposta()
    {
        if (Riquadro.Visibility == Visibility.Visible && !_ridotto)
            Riduci(true);
    }

    /// <summary>
    /// Collapses or shows the body, and swaps the chevron and the accessible name to match.
    /// </summary>
    private void Riduci(bool ridotto)
    {
        _ridotto = ridotto;
        Corpo.Visibility = ridotto ? Visibility.Collapsed : Visibility.Visible;
        IconaRiduci.Symbol = ridotto
            ? Wpf.Ui.Controls.SymbolRegular.ChevronDown24
            : Wpf.Ui.Controls.SymbolRegular.ChevronUp24;
        AutomationProperties.SetName(TastoRiduci, ridotto
            ? Loc.T("Mostra la risposta", "Show the answer")
            : Loc.T("Riduci la risposta", "Collapse the answer"));
    }

    private void Chiudi_Click(object sender, RoutedEventArgs e) => Chiudi();

    private void Chiudi()
    {
        // Stops collecting, clears the rows, hides the panel and unsubscribes; _vm is kept for the
        // next question.
        _raccogli = false;
        _mie.Clear();
        Riquadro.Visibility = Visibility.Collapsed;
        Stacca();
        Campo.Focus();
    }

    internal string PaginaCheMiContiene()
    {
        // An explicit Pagina wins; otherwise the nearest enclosing Page's type name is used, or ""
        // when there is none.
        if (!string.IsNullOrEmpty(Pagina))
            return Pagina;

        for (DependencyObject? nodo = this; nodo != null; nodo = Genitore(nodo))
        {
            if (nodo is Page pagina)
                return pagina.GetType().Name;
        }
        return "";
    }

    internal static ChiediAllAssistente? LaBarraDellaPagina(DependencyObject da)
    {
        // Unlike PaginaCheMiContiene, the walk continues to the outermost Page, so with nested
        // pages the outer page is searched.
        Page? ultima = null;
        for (DependencyObject? nodo = da; nodo != null; nodo = Genitore(nodo))
        {
            if (nodo is Page pagina)
                ultima = pagina;
        }
        return ultima != null ? CercaVisibile(ultima) : null;
    }

    /// <summary>
    /// Depth-first over the logical tree, returning the first bar that is visible; an invisible
    /// bar's children are still searched.
    /// </summary>
    private static ChiediAllAssistente? CercaVisibile(DependencyObject d)
    {
        foreach (object figlio in LogicalTreeHelper.GetChildren(d))
        {
            if (figlio is ChiediAllAssistente barra && barra.IsVisible)
                return barra;
            if (figlio is DependencyObject nodo)
            {
                var trovata = CercaVisibile(nodo);
                if (trovata != null)
                    return trovata;
            }
        }
        return null;
    }

    public void SeguiLaScheda(Page scheda)
    {
        // Set only on the first call, so the bar's own question is what gets restored later.
        _domandaDiSerie ??= Domanda ?? "";

        ChiediAllAssistente? barra = scheda == null ? null : CercaIn(scheda);
        Pagina = scheda?.GetType().Name ?? "";
        // Takes the tab's bar question if it is non-blank, otherwise the default. RifaiGliEsempi
        // is still called explicitly, because only the Pagina change has no callback and Domanda
        // may be unchanged.
        Domanda = barra != null && !string.IsNullOrWhiteSpace(barra.Domanda) ? barra.Domanda : _domandaDiSerie;
        RifaiGliEsempi();
    }

    /// <summary>
    /// Same search as CercaVisibile, but any bar qualifies whether visible or not.
    /// </summary>
    internal static ChiediAllAssistente? CercaIn(DependencyObject d)
    {
        foreach (object figlio in LogicalTreeHelper.GetChildren(d))
        {
            if (figlio is ChiediAllAssistente barra)
                return barra;
            if (figlio is DependencyObject nodo)
            {
                var trovata = CercaIn(nodo);
                if (trovata != null)
                    return trovata;
            }
        }
        return null;
    }

    private static DependencyObject? Genitore(DependencyObject nodo)
    {
        // The visual parent is preferred, with the logical parent as a fallback for non-visual
        // nodes or when there is no visual parent.
        DependencyObject? su = nodo is Visual ? VisualTreeHelper.GetParent(nodo) : null;
        return su ?? LogicalTreeHelper.GetParent(nodo);
    }

    /// <summary>
    /// Nasconde il tasto «vai alla pagina» quando la pagina indicata è quella in cui
    /// la barra si trova già.
    /// </summary>
    private sealed class AltraPagina : IValueConverter
    {
        private readonly ChiediAllAssistente _barra;

        public AltraPagina(ChiediAllAssistente barra)
        {
            _barra = barra;
        }

        /// <summary>
        /// Expects a page Type and hides the button for anything else. It hides the button when the
        /// bar or any ancestor has exactly that type; subclasses do not match.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            if (value is not Type tipo)
                return Visibility.Collapsed;

            for (DependencyObject? nodo = _barra; nodo != null; nodo = Genitore(nodo))
            {
                if (nodo.GetType() == tipo)
                    return Visibility.Collapsed;
            }
            return Visibility.Visible;
        }

        /// <summary>
        /// One-way only; nothing flows back.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
    }
}
