using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BraleTra.Cervello;
using BraleTra.Helpers;
using BraleTra.ViewModels;
using BraleTra.Views;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;

namespace BraleTra.Controls;

/// <summary>
/// "Chiedi all'assistente" — la porta dalla schermata all'assistente.
///
/// Parte da una schermata che l'utente ha già davanti: porta con sé la domanda e
/// quello che la schermata ha già letto, così l'assistente risponde senza farlo
/// rileggere (`ChiediAllAssistente`).
/// </summary>
public sealed class ChiediSuQuesto : Button
{
    public string Domanda
    {
        get => (string)GetValue(DomandaProperty);
        set => SetValue(DomandaProperty, value);
    }

    public string Dottore
    {
        get => (string)GetValue(DottoreProperty);
        set => SetValue(DottoreProperty, value);
    }

    public string Cura
    {
        get => (string)GetValue(CuraProperty);
        set => SetValue(CuraProperty, value);
    }

    public string Fatti
    {
        get => (string)GetValue(FattiProperty);
        set => SetValue(FattiProperty, value);
    }

    /// <summary>
    /// La schermata, messa a mano. Se è vuoto, la schermata si cerca nell'albero
    /// visivo (`PaginaCheMiContiene`).
    /// </summary>
    public string Pagina { get; set; } = "";

    /// <summary>
    /// Only Domanda has a change callback: the accessible name follows the question text, while the
    /// other three are read only when the button is clicked.
    /// </summary>
    public static readonly DependencyProperty DomandaProperty =
        DependencyProperty.Register(nameof(Domanda), typeof(string), typeof(ChiediSuQuesto),
            new PropertyMetadata("", (d, _) => ((ChiediSuQuesto)d).AggiornaIlNome()));

    public static readonly DependencyProperty DottoreProperty =
        DependencyProperty.Register(nameof(Dottore), typeof(string), typeof(ChiediSuQuesto),
            new PropertyMetadata(""));

    public static readonly DependencyProperty CuraProperty =
        DependencyProperty.Register(nameof(Cura), typeof(string), typeof(ChiediSuQuesto),
            new PropertyMetadata(""));

    public static readonly DependencyProperty FattiProperty =
        DependencyProperty.Register(nameof(Fatti), typeof(string), typeof(ChiediSuQuesto),
            new PropertyMetadata(""));

    /// <summary>
    /// Dove la richiesta arriva quando non c'è una barra dell'assistente nella pagina.
    /// Di serie la deposita e apre la pagina dell'assistente (`ConsegnaDiSerie`).
    /// </summary>
    public static Action<RichiestaDallaSchermata, string>? Consegna { get; set; } = ConsegnaDiSerie;

    public ChiediSuQuesto()
    {
        SetResourceReference(StyleProperty, "VoceVaiA");
        Cursor = Cursors.Hand;
        Padding = new Thickness(8, 3, 8, 3);
        MinHeight = 0;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;
        SetResourceReference(ForegroundProperty, "AppAccent");
        SetResourceReference(FontSizeProperty, "Text12");

        var contenuto = new StackPanel { Orientation = Orientation.Horizontal };
        var icona = new Icona
        {
            Symbol = SymbolRegular.Chat24,
            FontSize = 14,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var testo = new TextBlock
        {
            Text = Loc.T("Chiedi all'assistente", "Ask the assistant"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        contenuto.Children.Add(icona);
        contenuto.Children.Add(testo);

        // La stessa freccetta di «Vai a: …», dallo stile "FrecciaVai".
        var freccia = new Icona { Margin = new Thickness(4, 0, 0, 0) };
        freccia.SetResourceReference(StyleProperty, "FrecciaVai");
        contenuto.Children.Add(freccia);

        Content = contenuto;
        AutomationProperties.SetName(this, Loc.T("Chiedi all'assistente", "Ask the assistant"));
        ToolTip = Loc.T("Apre l'assistente con questa domanda già scritta e quello che questa schermata ha già letto.",
                        "Opens the assistant with this question already filled in, plus what this screen has already read.");
    }

    /// <summary>
    /// An empty or whitespace-only question falls back to the generic name, so screen readers never
    /// announce "Ask the assistant: " with nothing after it.
    /// </summary>
    private void AggiornaIlNome()
    {
        var cosa = (Domanda ?? "").Trim();
        AutomationProperties.SetName(this, cosa.Length == 0
            ? Loc.T("Chiedi all'assistente", "Ask the assistant")
            : Loc.T("Chiedi all'assistente: {0}", "Ask the assistant: {0}", cosa));
    }

    protected override void OnClick()
    {
        // The base call runs first so that Click handlers and any bound Command fire before the
        // request leaves the screen.
        base.OnClick();

        // Null properties become empty strings, so the request never carries null fields.
        var richiesta = new RichiestaDallaSchermata
        {
            Dottore = Dottore ?? "",
            Cura = Cura ?? "",
            Fatti = Fatti ?? "",
            Pagina = PaginaCheMiContiene(),
        };

        var domanda = (Domanda ?? "").Trim();
        // A button with no question still asks something: it falls back to a general question
        // about the PC.
        if (domanda.Length == 0)
            domanda = Loc.T("Come sta il mio PC?", "How is my PC?");

        // Se la pagina ha la sua barra dell'assistente, la domanda va lì; altrimenti
        // passa dalla consegna.
        var barra = ChiediAllAssistente.LaBarraDellaPagina(this);
        // A bar on the page takes priority, and the early return keeps the request from also being
        // delivered through Consegna.
        if (barra is not null) { barra.Chiedi(domanda, richiesta); return; }
        // Consegna can be set to null, and the handler may throw; an exception here is only logged
        // so that a click never brings down the app.
        try { Consegna?.Invoke(richiesta, domanda); }
        catch (Exception ex) { Services.Log.Warn("assistente", $"chiedi all'assistente: {ex.Message}"); }
    }

    /// <summary>
    /// La schermata che contiene questo pulsante: il nome di classe della prima
    /// `Page` risalendo l'albero visivo (o quello logico, dove il visivo finisce).
    /// </summary>
    internal string PaginaCheMiContiene()
    {
        // A name set by hand wins over the tree walk and saves it.
        if (!string.IsNullOrEmpty(Pagina)) return Pagina;
        // The walk goes up the visual parent while there is one and switches to the logical parent
        // where the visual tree stops. Non-Visual elements, such as content elements inside text,
        // only have a logical parent.
        for (DependencyObject? dov = this; dov is not null;
             dov = (dov is Visual ? VisualTreeHelper.GetParent(dov) : null) ?? LogicalTreeHelper.GetParent(dov))
        {
            if (dov is Page pagina) return pagina.GetType().Name;
        }
        // Outside any Page the result is an empty string, not null.
        return "";
    }

    /// <summary>
    /// La consegna dalle pagine che non hanno la LORO barra: la richiesta si deposita,
    /// si apre la pagina dell'assistente e, se era già aperta, le si pone la domanda.
    /// </summary>
    private static void ConsegnaDiSerie(RichiestaDallaSchermata richiesta, string domanda)
    {
        // The request is deposited before navigating, so the assistant page finds it when it
        // opens.
        AssistenteViewModel.DepositaRichiesta(richiesta, domanda);
        (Application.Current?.MainWindow as MainWindow)?.Navigate(typeof(AssistentePage));
        // When the page was already open, navigation does not make it pick up the deposit, so the
        // question is asked here instead.
        AssistentePage.PoniLaDomandaSeGiaAperta();
    }
}
