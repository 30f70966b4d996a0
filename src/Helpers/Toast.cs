using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BraleTra.Helpers;

/// <summary>
/// Notifiche dentro la finestra, al posto dei MessageBox modali: il riquadro
/// si chiude da solo o col suo pulsante, senza fermare nient'altro.
/// </summary>
public static class Toast
{
    // Quanto resta visibile un avviso che si chiude da sé, e quanti riquadri
    // stanno insieme al massimo.
    internal const double SecondiVisibili = 6.0;
    private const int AlMassimo = 3;

    /// <summary>La notifica di fine lavoro, solo per i lavori avviati dall'utente.</summary>
    public static void FineLavoro(bool chiestoDaUtente, string message, ToastKind kind = ToastKind.Success)
    {
        // Background jobs finish silently; only work the user started gets a notification.
        if (!chiestoDaUtente) return;
        Show(message, kind);
    }

    public static void Show(string message, ToastKind kind = ToastKind.Success)
        => Show(message, "", kind, "", null);

    /// <summary>
    /// Notifica con titolo, una frase sotto e, se chi la mostra sa dove mandare
    /// l'utente, un'azione sola che porta dove dice. Si mostra sul Dispatcher
    /// dell'applicazione.
    /// </summary>
    public static void Show(string titolo, string frase, ToastKind kind, string azione = "", Action alClic = null, double secondi = 0)
    {
        // Without an application or with an empty title, nothing is shown and nothing is queued.
        if (System.Windows.Application.Current is not System.Windows.Application app
            || string.IsNullOrWhiteSpace(titolo)) return;
        // Always queued through BeginInvoke, so callers on any thread can use it without blocking.
        app.Dispatcher.BeginInvoke(() => ShowCore(titolo, frase, kind, azione, alClic, null, secondi));
    }

    /// <summary>
    /// Il riquadro dell'errore: la frase dice che cosa non è andato, "Dettagli"
    /// apre il messaggio completo e, se è stata data, "Riprova" ripete
    /// l'operazione. L'errore non si chiude da solo.
    /// </summary>
    public static void Errore(string titolo, Exception errore, Action? riprova = null)
    {
        (string successo, _) = MessaggioDiErrore.Spiega(errore);
        if (System.Windows.Application.Current is not System.Windows.Application app
            || string.IsNullOrWhiteSpace(titolo)) return;
        app.Dispatcher.BeginInvoke(() =>
        {
            // "Riprova" prima di "Dettagli".
            StackPanel? azioni = null;
            if (riprova != null)
            {
                azioni = new StackPanel { Orientation = Orientation.Horizontal };
                var riprovaBtn = new System.Windows.Controls.Button
                {
                    Content = Loc.T("Riprova", "Try again"),
                    Margin = new Thickness(0, 0, 14, 0),
                };
                riprovaBtn.SetResourceReference(FrameworkElement.StyleProperty, "Tf.Pulsante.Secondario.Piccolo");
                Componenti.SetIcona(riprovaBtn, Wpf.Ui.Controls.SymbolRegular.ArrowClockwise24);
                // The card closes before the retry runs, so a retry that fails again shows a fresh
                // card instead of stacking on this one.
                riprovaBtn.Click += (_, _) =>
                {
                    ChiudiQuella(riprovaBtn);
                    riprova();
                };
                azioni.Children.Add(riprovaBtn);
            }

            var dettagli = new System.Windows.Controls.Button
            {
                Content = Loc.T("Dettagli", "Details"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            dettagli.SetResourceReference(FrameworkElement.StyleProperty, "Tf.Collegamento");
            dettagli.Click += (_, _) =>
            {
                ChiudiQuella(dettagli);
                // La finestra dei dettagli può offrire anche lei di riprovare.
                if (DangerGate.Errore(titolo, errore,
                    riprova != null ? Loc.T("Riprova", "Try again") : "", ""))
                    riprova?.Invoke();
            };
            azioni ??= new StackPanel { Orientation = Orientation.Horizontal };
            azioni.Children.Add(dettagli);
            ShowCore(titolo, successo, ToastKind.Error, "", null, azioni);
        });
    }

    /// <summary>
    /// Notifica con un'azione che apre una pagina del programma.
    /// </summary>
    public static void ShowConPagina(string titolo, string frase, ToastKind kind, string azione, Type pagina)
    {
        // Senza il servizio di navigazione il clic non fa niente.
        Show(titolo, frase, kind, azione, () =>
        {
            // Errors in navigation are logged, not thrown: the click comes from the notification,
            // not from a page that could handle them.
            try { (App.Services?.GetService(typeof(BraleTra.Services.INavigationService))
                        as BraleTra.Services.INavigationService)?.Navigate(pagina); }
            catch (Exception ex)
            {
                BraleTra.Services.Log.Warn("notifica", "apertura della pagina dalla notifica: " + ex.Message);
            }
        });
    }

    internal static string StileDi(ToastKind kind) => kind switch
    {
        ToastKind.Success => "Tf.Notifica.Ok",
        ToastKind.Warning => "Tf.Notifica.Guarda",
        ToastKind.Error => "Tf.Notifica.Errore",
        _ => "Tf.Notifica.Info",
    };

    /// <summary>Il riquadro con il solo messaggio, per le prove.</summary>
    public static FrameworkElement CostruisciCardPerLeProve(string message, ToastKind kind)
        => CostruisciCard(message, "", kind, "", null, null);

    /// <summary>Il riquadro con titolo, frase e azione, per le prove.</summary>
    public static FrameworkElement CostruisciCardPerLeProve(string titolo, string frase, ToastKind kind, string azione)
        => CostruisciCard(titolo, frase, kind, azione, () => { }, null);

    /// <summary>
    /// Costruisce il riquadro: titolo come intestazione, frase come contenuto,
    /// stile secondo il tipo. Le azioni vanno nel Tag, dove le prende il
    /// template: o il pannello già pronto, o un collegamento per l'azione.
    /// </summary>
    internal static FrameworkElement CostruisciCard(string titolo, string frase, ToastKind kind, string azione, Action? alClic, FrameworkElement azioni)
    {
        var card = new HeaderedContentControl
        {
            Header = titolo,
            // null, e non "": una stringa vuota darebbe un contenuto alto una
            // riga senza niente dentro.
            Content = string.IsNullOrWhiteSpace(frase) ? null : frase,
            HorizontalAlignment = HorizontalAlignment.Right,
            Cursor = System.Windows.Input.Cursors.Arrow,
        };
        card.SetResourceReference(FrameworkElement.StyleProperty, StileDi(kind));

        // A ready-made action panel takes precedence over the single action and its link.
        if (azioni != null)
            card.Tag = azioni;
        else if (!string.IsNullOrWhiteSpace(azione) && alClic != null)
        {
            // L'azione come collegamento: chiude il riquadro e poi esegue.
            var link = new System.Windows.Controls.Button { Content = azione };
            link.SetResourceReference(FrameworkElement.StyleProperty, "Tf.Collegamento");
            link.Click += (_, _) =>
            {
                ChiudiQuella(link);
                alClic();
            };
            card.Tag = link;
        }

        // Per i lettori di schermo: nome completo, e l'errore annunciato subito.
        AutomationProperties.SetName(card, string.IsNullOrWhiteSpace(frase) ? titolo : titolo + ". " + frase);
        // Errors are announced at once, the other kinds when the screen reader is idle.
        AutomationProperties.SetLiveSetting(card, kind == ToastKind.Error
            ? AutomationLiveSetting.Assertive : AutomationLiveSetting.Polite);
        return card;
    }

    /// <summary>
    /// Chiude il riquadro che contiene il pulsante premuto, risalendo gli
    /// alberi logico e visuale fino al riquadro.
    /// </summary>
    private static void ChiudiQuella(System.Windows.DependencyObject dentro)
    {
        System.Windows.DependencyObject? d = dentro;
        // Each step tries the logical parent first, falling back to the visual one, because
        // buttons inside a template have no logical parent.
        while (d != null && d is not HeaderedContentControl)
            d = System.Windows.LogicalTreeHelper.GetParent(d) ?? System.Windows.Media.VisualTreeHelper.GetParent(d);
        if (d is HeaderedContentControl riquadro
            && riquadro.Parent is Panel parent)
            Togli(parent, riquadro, false);
    }

    private static void ShowCore(string titolo, string frase, ToastKind kind, string azione, Action? alClic,
                                  FrameworkElement azioni = null, double secondi = 0)
    {
        try
        {
            if (System.Windows.Application.Current?.MainWindow is not System.Windows.Window window) return;
            // Il contenitore dei riquadri si cerca per nome nella finestra principale.
            if (!(window.FindName("ToastHost") is Panel host)) return;

            // Al massimo tre riquadri insieme: il più vecchio cede quando
            // ne arriva un nuovo.
            if (host.Children.Count >= AlMassimo)
                foreach (var figlio in host.Children)
                    if (figlio is HeaderedContentControl vecchio
                        && !Componenti.GetHaErrore(vecchio))
                    {
                        Togli(host, vecchio, false);
                        // The loop stops after the first removal, so the collection is not changed
                        // while being enumerated further.
                        break;
                    }

            var card = (HeaderedContentControl)CostruisciCard(titolo, frase, kind, azione, alClic, azioni);
            card.Margin = new Thickness(0, 10, 0, 0);
            card.Opacity = 0;
            var sposta = new TranslateTransform(0, 12);
            card.RenderTransform = sposta;
            host.Children.Add(card);
            Annunci.Annuncia(card);

            // Il pulsante per chiudere sta nel template: se non c'è, la
            // notifica resta senza pulsante.
            card.ApplyTemplate();
            if (card.Template?.FindName("PART_Chiudi", card) is System.Windows.Controls.Button chiudi)
                chiudi.Click += (_, _) => Togli(host, card, false);

            // With animations off the card appears straight away at its final place.
            if (Movimento.Attive)
            {
                card.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
                sposta.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(220))
                    { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }
            else
            {
                card.Opacity = 1;
                sposta.Y = 0;
            }

            // Tre tipi si chiudono da sé, l'errore no: quello resta finché chi
            // legge non lo toglie. Con il mouse sopra o il fuoco dentro, resta.
            if (kind != ToastKind.Error)
            {
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(Math.Max(SecondiVisibili, secondi)),
                };
                timer.Tick += (_, _) =>
                {
                    // The timer keeps ticking while the card is hovered or focused, and closes it
                    // on the first tick after that ends.
                    if (card.IsKeyboardFocusWithin || card.IsMouseOver) return;
                    timer.Stop();
                    Togli(host, card, lento: true);
                };
                timer.Start();
            }
        }
        // Una notifica che non riesce a mostrarsi non deve mai disfare il
        // lavoro di chi la chiedeva.
        catch { }
    }

    private static void Togli(Panel host, FrameworkElement card, bool lento)
    {
        // Makes repeated closes harmless: close button, timer and action may all fire for the same
        // card.
        if (!host.Children.Contains(card)) return;
        // Se il fuoco era nella notifica, torna alla pagina.
        if (card.IsKeyboardFocusWithin)
            (System.Windows.Application.Current?.MainWindow as MainWindow)?.RiportaIlFuocoAllaPagina(null);
        if (!Movimento.Attive || !lento)
        {
            host.Children.Remove(card);
            return;
        }
        var svanisci = new DoubleAnimation(card.Opacity, 0, TimeSpan.FromMilliseconds(200));
        // Removal waits for the fade-out; until then the card is still counted in the host.
        svanisci.Completed += (_, _) => host.Children.Remove(card);
        card.BeginAnimation(UIElement.OpacityProperty, svanisci);
    }
}
