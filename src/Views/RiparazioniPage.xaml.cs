using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Controls;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;
using BraleTra.ViewModels;

namespace BraleTra.Views;

// La pagina dove si guarda e si sistema il PC. In alto la fascia che dice
// cosa c'è da guardare e lo stato (FasciaDiStato), sotto le schede: quelle
// con un guaio nel conto stanno fra le da guardare, le altre in archivio.
public partial class RiparazioniPage : Page
{
    private string _aperta = "";

    public RiparazioniPage()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<DiagnosticViewModel>();
        Loaded += async (_, _) =>
        {
            // The anchor is read and cleared at once, so it is consumed on this load only and a
            // later load of the page does not jump to it again.
            var ancora = AncoraDiNavigazione.Prossima;
            AncoraDiNavigazione.Prossima = "";
            if (ancora.Length > 0)
            {
                // The short delay lets the first layout pass finish before VaiAllaScheda measures
                // the card position.
                await Task.Delay(80);
                VaiAllaScheda(ancora);
            }

            if (DataContext is DiagnosticViewModel vm)
            {
                await vm.ApriLaPagina();
            }
        };
        // Il legame col quadro sta qui, legato al caricamento della pagina,
        // e si scioglie allo scaricamento.
        Loaded += (_, _) =>
        {
            if (DataContext is DiagnosticViewModel vmLoaded)
            {
                // Removing the handler before adding it keeps one subscription when Loaded fires
                // more than once for the same view model.
                vmLoaded.PropertyChanged -= OnCambioDelQuadro;
                vmLoaded.PropertyChanged += OnCambioDelQuadro;
            }
            SistemaLeSchede();
            // La fascia si riordina a ogni cambio della salute. Iscrizione al
            // Loaded, NON nel costruttore: nel costruttore resterebbe iscritta
            // anche navigando via.
            SaluteCorrente.Cambiato += AggiornaLaFascia;
            AggiornaLaFascia();
        };
        Unloaded += (_, _) =>
        {
            if (DataContext is DiagnosticViewModel vm)
            {
                vm.PropertyChanged -= OnCambioDelQuadro;
            }
            SaluteCorrente.Cambiato -= AggiornaLaFascia;
        };
    }

    // Al cambio del quadro le schede si risistemano; dopo una cura la pagina
    // torna in cima.
    private void OnCambioDelQuadro(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not DiagnosticViewModel vm)
        {
            return;
        }
        if (e.PropertyName == nameof(DiagnosticViewModel.ContatoreGuai)
            || e.PropertyName == nameof(DiagnosticViewModel.Riassunto))
        {
            SistemaLeSchede();
        }

        // Only a change of UltimoEsitoCura that leaves a result present scrolls back to the top;
        // the other properties stop here.
        if (e.PropertyName != nameof(DiagnosticViewModel.UltimoEsitoCura) || !vm.HaUltimoEsitoCura)
        {
            return;
        }
        // Quello che hai appena fatto RIORDINA la pagina senza che tu tocchi
        // lo scorrimento: la pagina resta in fondo e il bottone della cura
        // finisce sotto. Qui si torna in cima.
        _ = TornaSuDopoLaCura();
    }

    // La via per TOGLIERE un guaio dal conto da controllare, dopo una conferma.
    // Solo le cose del guaio.
    private void OnNonContareGuaio(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not DiagnosticViewModel.SegnaleVista riga)
        {
            return;
        }
        // An empty key cannot build a "guai:" id, so the button does nothing.
        if (riga.ChiaveDelGuaio.Length == 0)
        {
            return;
        }
        var id = "guai:" + riga.ChiaveDelGuaio;
        var lista = CosaDelGuaio(SaluteCorrente.Cose, id);
        // Fuori lista: o non contava, o qualcuno ha già scelto (riga in
        // Nascoste). Il tasto non resta a fare niente: dice cosa c'è da fare.
        if (lista is null || lista.DaSistemare)
        {
            // Checking Nascoste decides which of the two messages is shown: already ignored, or
            // simply not in the count.
            var glaGia = CosaDelGuaio(SaluteCorrente.Nascoste, id) is not null;
            Log.Warn("riparazioni", "non contare: " + id + (glaGia ? " già fuori dal conto" : " non è nel conto da controllare"));
            Toast.Show(glaGia
                    ? Loc.T("Questa cosa non conta già. La rivedi in Impostazioni → Cosa fa da solo → Cose ignorate.", "This already doesn't count. You can review it in Settings → What it does on its own → Ignored items.")
                    : Loc.T("Adesso non è fra le cose da controllare: non c'è niente da togliere. Premi “Ricontrolla” per rileggere le aree.", "It isn't among the things that need checking right now: there's nothing to remove. Press “Re-check” to read the areas again."),
                ToastKind.Info);
            return;
        }
        var nome = ContoDelleCose.NomeBreve(lista);
        var dove = Loc.T("Si trova in Impostazioni → Cosa fa da solo → Cose ignorate.", "It's in Settings → What it does on its own → Ignored items.");
        // Anything other than an explicit true, including closing the dialog, leaves the item
        // counted.
        if (new ConfirmDialog(Loc.T("Non contare “{0}”?", "Don’t count “{0}”?", nome),
                Loc.T("Non conta più nelle cose da controllare e non dà avvisi. {0} Se peggiora, ricompare.", "It no longer counts among the things that need checking and gives no alerts. {0} If it gets worse, it comes back.", ModelloDelVoto.FraseDelVotoTogliendo(SaluteCorrente.Cose, lista)) + " " + dove, true,
                testoSi: Loc.T("Non contare", "Don’t count"), testoNo: Loc.T("Annulla", "Cancel")) { Owner = Window.GetWindow(this) }.ShowDialog() != true)
        {
            return;
        }
        // The item is ignored under its short name and the current local time.
        CoseIgnorate.Correnti.Ignora(lista, nome, DateTime.Now);
        Toast.Show(Loc.T("Fatto: “{0}” non conta più. La rivedi in Impostazioni → Cosa fa da solo → Cose ignorate.", "Done: “{0}” no longer counts. You can review it in Settings → What it does on its own → Ignored items.", nome), ToastKind.Success);
    }

    /// <summary>
    /// Null input counts as empty. The match is ordinal, so the key case must agree exactly, and
    /// only items whose Fonte is "guai" qualify.
    /// </summary>
    internal static CosaDaGuardare? CosaDelGuaio(System.Collections.Generic.IEnumerable<CosaDaGuardare> cose, string id)
        => (cose ?? Array.Empty<CosaDaGuardare>()).FirstOrDefault(x => x.Fonte == "guai" && string.Equals(x.Chiave, id, StringComparison.Ordinal));


    // Dalla chiave al nome della scheda, in un posto solo: lo usano
    // SistemaLeSchede, VaiAllaScheda e OnTessera.
    internal static string NomeDellaScheda(string chiave) => chiave switch
    {
        "rete" => nameof(CardRete),
        "usb" => nameof(CardUsb),
        "bluetooth" => nameof(CardBluetooth),
        "audio" => nameof(CardAudio),
        "stampa" => nameof(CardStampa),
        "windows-update" => nameof(CardWindowsUpdate),
        "programmi" => nameof(CardProgrammi),
        "schermata-blu" => nameof(CardSchermataBlu),
        "video" => nameof(CardVideo),
        "temperatura" => nameof(CardTemperatura),
        "disco" => nameof(CardDisco),
        "servizi" => nameof(CardServizi),
        "driver" => nameof(CardDriver),
        "ram" => nameof(CardMemoria),
        "wifi" => nameof(CardWifi),
        "outlook" => nameof(CardOutlook),
        "onedrive" => nameof(CardOneDrive),
        "avvio-sospetto" => nameof(CardAvvioSospetto),
        "certificati" => nameof(CardCertificati),
        "sicurezza-windows" => nameof(CardSicurezzaWindows),
        "store" => nameof(CardStore),
        "esplora" => nameof(CardEsplora),
        "ricerca" => nameof(CardRicerca),
        "ora" => nameof(CardOra),
        "avvio-lento" => nameof(CardAvvioLento),
        "lentezza" => nameof(CardLentezza),
        "sospensione" => nameof(CardSospensione),
        "profilo" => nameof(CardProfilo),
        "spazio-nascosto" => nameof(CardSpazioNascosto),
        "microfono-webcam" => nameof(CardMicrofonoWebcam),
        "connessione" => nameof(CardConnessione),
        "processo" => nameof(CardProcesso),
        "batteria" => nameof(CardBatteria),
        "schermi" => nameof(CardSchermi),
        _ => "",
    };

    // Una scheda sta fra le da guardare solo se il suo guaio è nel conto.
    static internal bool DaMostrareFraLeDaGuardare(GuaioVista v) => v.NelConto;
    void SistemaLeSchede()
    {
        // PropertyChanged and SaluteCorrente.Cambiato may be raised off the UI thread; the call is
        // re-posted to the dispatcher rather than touching elements from another thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke((Action)SistemaLeSchede);
            return;
        }
        if (DataContext is not DiagnosticViewModel vm || Archivio is null)
        {
            return;
        }
        var davDaGuardare = 0;
        var ordine = new List<FrameworkElement>();
        foreach (var tessera in vm.Quadro)
        {
            // Tiles whose key has no mapped card, or whose card is not a Border, are skipped and
            // never counted in davDaGuardare.
            if (FindName(NomeDellaScheda(tessera.Chiave)) is not Border scheda)
            {
                continue;
            }
            if (DaMostrareFraLeDaGuardare(tessera.Vista))
            {
                ordine.Add(scheda);
                scheda.SetResourceReference(Border.BorderBrushProperty, "Bordo");
                scheda.BorderThickness = new Thickness(1);
                davDaGuardare++;
            }
            else
            {
                scheda.SetResourceReference(Border.BorderBrushProperty, "Bordo");
                scheda.BorderThickness = new Thickness(1);
                // An area that drops out of the count goes back to the archive, unless it is the
                // one currently open, which stays in the open-card panel so that a refresh does
                // not close it under the user.
                var casa = tessera.Chiave == _aperta ? SchedaApertaPannello : (Panel)Archivio;
                Sposta(scheda, casa);
            }
        }
        // Riordino SOLO se cambia: SistemaLeSchede gira anche senza che nulla
        // sia cambiato (handler del quadro, Loaded), e rimettere le stesse
        // schede a ogni passaggio le ridisegnava per niente.
        if (!SchedeDaGuardare.Children.Cast<UIElement>().SequenceEqual(ordine))
        {
            foreach (var s in ordine)
            {
                // rimetti forces a remove-and-add even when the card already sits in
                // SchedeDaGuardare, so the children end up in the order of vm.Quadro.
                Sposta(s, SchedeDaGuardare!, rimetti: true);
            }
        }
        SezioneDaGuardare!.Visibility = davDaGuardare > 0 ? Visibility.Visible : Visibility.Collapsed;
        SezioneSchedaAperta!.Visibility = SchedaApertaPannello!.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Il conto delle aree viene dai riquadri presenti.
        var aree = vm.Quadro.Count(q => !q.Vista.NonPresente);
        // The group count is the number of families, while areas marked NonPresente are left out
        // of the area count.
        ContoAree.Text = Loc.T("{0} aree in {1} gruppi", "{0} areas in {1} groups", aree, vm.Famiglie.Count);
    }

    // Spostare una Card non cambia il suo DataContext: il ViewModel della
    // pagina arriva per ereditarietà a qualunque profondità.
    void Sposta(FrameworkElement scheda, Panel dove, bool rimetti = false)
    {
        // Without rimetti, a card already in the target panel keeps its place and margin.
        if (scheda.Parent == dove && !rimetti)
        {
            return;
        }
        (scheda.Parent as Panel)?.Children.Remove(scheda);
        dove.Children.Add(scheda);
        // Cards in the to-check grid get a right margin as well, for the spacing between columns;
        // elsewhere only the bottom one.
        scheda.Margin = dove == SchedeDaGuardare ? new Thickness(0, 0, 12, 12) : new Thickness(0, 0, 0, 12);
    }

    // Dopo una cura la pagina torna in CIMA. Ci riprova qualche volta: la cura
    // si conclude mentre la pagina si sta ancora riordinando.
    async Task TornaSuDopoLaCura()
    {
        try
        {
            // Six tries: the first after 350 ms, then five more 250 ms apart, about 1.6 s in all
            // before giving up with a warning.
            for (var giro = 0; giro < 6; giro++)
            {
                await Task.Delay(giro == 0 ? 350 : 250);
                if (Scorrimento is null)
                {
                    return;
                }
                // Any smooth scroll still running is stopped first, so that it cannot carry the
                // page down again after the jump to zero.
                ScorrimentoDolce.Ferma(Scorrimento);
                Scorrimento.ScrollToVerticalOffset(0);
                // Controlla SUBITO se ci è arrivata.
                Scorrimento.UpdateLayout();
                if (Scorrimento.VerticalOffset < 2)
                {
                    Log.Info("riparazioni", "dopo la cura: tornato alla panoramica");
                    return;
                }
            }
            Log.Warn("riparazioni", "dopo la cura: la pagina non è tornata in cima");
        }
        catch (Exception ex)
        {
            Log.Warn("riparazioni", "ritorno alla panoramica: " + ex.Message);
        }
    }

    // Chiude la scheda aperta e la rimette in archivio.
    private void OnChiudiSchedaAperta(object sender, RoutedEventArgs e)
    {
        _aperta = "";
        // ToList takes a copy first, because Sposta removes children from the collection being
        // walked.
        foreach (var fe in SchedaApertaPannello!.Children.OfType<FrameworkElement>().ToList())
        {
            Sposta(fe, Archivio!);
        }
        SezioneSchedaAperta!.Visibility = Visibility.Collapsed;
    }

    // Il testo della fascia: le cose da guardare di Riparazioni che non sono
    // guai, raggruppate per linguetta. Ogni gruppo: dove sta, poi l'elenco
    // delle frasi.
    internal static string TestoDellaFascia(IReadOnlyList<CosaDaGuardare> cose)
    {
        // Only Riparazioni items that are not "guai" belong in the banner; guai already have their
        // own cards. No items give an empty string, which hides the banner.
        var elenco = (cose ?? Array.Empty<CosaDaGuardare>())
            .Where(c => c.Voce == "RiparazioniHubPage" && c.Fonte != "guai").ToList();
        if (elenco.Count == 0)
        {
            return "";
        }
        var gruppi = new List<string>();
        // Stesso ordine delle linguette; quelle fuori da Riparazioni in fondo.
        foreach (var g in elenco.GroupBy(LinguettaDiRiparazioni).OrderBy(g => g.Key < 0 ? int.MaxValue : g.Key))
        {
            var intro = DoveNellaFascia(g.Key);
            // Only later groups get a capital letter, because they follow ". "; the first one
            // follows "In più, " and stays lowercase.
            if (gruppi.Count > 0)
            {
                intro = char.ToUpper(intro[0]) + intro[1..];
            }
            gruppi.Add(intro + ElencoDiFrasi.Unisci(g.Select(c => MinuscolaDopoIDuePunti(c.Frase))));
        }
        return Loc.T("In più, ", "Also, ") + string.Join(". ", gruppi) + ".";
    }


    // Una frase che va dopo i due punti comincia minuscola se apre con un
    // articolo o un soggetto comune (Il, La, L', Un', The, It...).
    internal static string MinuscolaDopoIDuePunti(string frase)
    {
        if (string.IsNullOrEmpty(frase))
        {
            return frase ?? "";
        }
        // Only the first word is tested, compared case-sensitively. A phrase like "L'app" matches
        // through the prefix check, so apostrophe forms need no listing.
        var primo = frase.Split(' ', 2)[0];
        var e = new[] { "Il", "Lo", "La", "I", "Gli", "Le", "Un", "Uno", "Una", "Un'", "È", "C'è", "Ci", "The", "A", "An", "There", "It" };
        var scrittoAMano = primo.StartsWith("L'", StringComparison.Ordinal) || primo.StartsWith("Un'", StringComparison.Ordinal);
        if (!e.Contains(primo) && !scrittoAMano)
        {
            return frase;
        }
        // Only the first character is lowered: "Il disco è pieno" becomes "il disco è pieno".
        return char.ToLower(frase[0]) + frase[1..];
    }

    // La linguetta di Riparazioni se la voce ha la sua pagina lì, -1 se sta
    // altrove.
    static int LinguettaDiRiparazioni(CosaDaGuardare c)
    {
        var (tipo, scheda) = MappaDelleSchede.Dove(ContoDelleCose.PaginaDellaCosa(c));
        return tipo == typeof(RiparazioniHubPage) ? scheda : -1;
    }

    // I tre numeri SONO linguette di Riparazioni — niente mappa a parte.
    static string DoveNellaFascia(int scheda) => scheda switch
    {
        1 => Loc.T("nel Controllo completo: ", "in the Full check: "),
        2 => Loc.T("negli Errori di Windows: ", "in Windows errors: "),
        3 => Loc.T("nelle Riparazioni profonde: ", "in Deep repairs: "),
        _ => Loc.T("in Riparazioni: ", "in Repairs: "),
    };

    void AggiornaLaFascia()
    {
        // Same rule as SistemaLeSchede: Cambiato may fire from any thread, and the text and
        // visibility are only set on the dispatcher thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke((Action)AggiornaLaFascia);
            return;
        }
        var testo = TestoDellaFascia(SaluteCorrente.Cose);
        TestoAltreCose!.Text = testo;
        FasciaAltreCose!.Visibility = testo.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Il primo gruppo in ordine: il bottone lo apre.
        var primo = PrimaLinguettaDellaFascia(SaluteCorrente.Cose);
        PulsanteAltreCose!.Tag = primo;
        PulsanteAltreCose.Content = CollegamentoDellaFascia(primo);
    }

    // La linguetta che il bottone della fascia apre: la prima in ordine, -1 se
    // non c'è niente.
    internal static int PrimaLinguettaDellaFascia(IReadOnlyList<CosaDaGuardare> cose)
    {
        var voci = (cose ?? Array.Empty<CosaDaGuardare>())
            .Where(c => c.Voce == "RiparazioniHubPage" && c.Fonte != "guai")
            .Select(LinguettaDiRiparazioni).ToList();
        // Same ordering as the banner groups, so the button opens the first group listed; -1 means
        // there is nothing to open.
        return voci.Count == 0 ? -1 : voci.OrderBy(k => k < 0 ? int.MaxValue : k).First();
    }

    // Nome del bottone della fascia secondo la linguetta che apre.
    internal static string CollegamentoDellaFascia(int scheda) => scheda switch
    {
        1 => Loc.T("Apri il Controllo completo", "Open the Full check"),
        3 => Loc.T("Apri le Riparazioni profonde", "Open Deep repairs"),
        _ => Loc.T("Guarda gli errori", "See the errors"),
    };

    void OnApriErrori(object sender, RoutedEventArgs e)
    {
        // Tab 1 opens DiagnosticPage and tab 3 opens AdvancedToolsPage; every other value,
        // including -1 or a missing Tag, opens EventLogPage.
        var pagina = (sender as FrameworkElement)?.Tag is int scheda
            ? scheda switch { 1 => typeof(DiagnosticPage), 3 => typeof(AdvancedToolsPage), _ => typeof(EventLogPage) }
            : typeof(EventLogPage);
        try
        {
            App.Services.GetRequiredService<BraleTra.Services.INavigationService>().Navigate(pagina);
        }
        catch (Exception ex)
        {
            // Senza questo la fascia resterebbe un pannello morto senza farsi notare.
            Log.Warn("riparazioni", "apri dalla fascia: " + ex.Message);
        }
    }

    private void OnTessera(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string chiave)
        {
            return;
        }
        VaiAllaScheda(chiave);
        // Il focus va nella scheda aperta, così la tastiera e il lettore di
        // schermo arrivano lì.
        if (FindName(NomeDellaScheda(chiave)) is FrameworkElement scheda)
        {
            // The focus moves to the first focusable element inside the card.
            scheda.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }
    }

    // Apre una scheda anche da fuori pagina: se non sta fra le da guardare
    // prende il posto della scheda aperta, poi la pagina scorre fin lì.
    public void VaiAllaScheda(string chiave)
    {
        var nome = NomeDellaScheda(chiave);
        if (FindName(nome) is not FrameworkElement scheda)
        {
            return;
        }
        // A card already in the to-check grid stays put and is only scrolled to; any other card
        // takes the single open slot.
        if (scheda.Parent != SchedeDaGuardare)
        {
            // Un'altra scheda aperta torna in archivio, questa prende il posto.
            foreach (var fe in SchedaApertaPannello!.Children.OfType<FrameworkElement>().ToList())
            {
                Sposta(fe, Archivio!);
            }
            _aperta = chiave;
            Sposta(scheda, SchedaApertaPannello!);
            if (DataContext is DiagnosticViewModel vm)
            {
                TitoloSchedaAperta!.Text = vm.Quadro.FirstOrDefault(q => q.Chiave == chiave)?.Titolo ?? "";
            }
            SezioneSchedaAperta!.Visibility = Visibility.Visible;
            // The layout is forced so that the card's new position can be measured below.
            UpdateLayout();
        }
        try
        {
            if (Scorrimento?.Content is Visual contenuto
                && scheda.TransformToVisual(contenuto).Transform(new Point(0, 0)) is { } punto)
            {
                // The 8-pixel margin leaves a little space above the card; Math.Max keeps the
                // offset from going negative.
                Scorrimento.ScrollToVerticalOffset(Math.Max(0, punto.Y - 8));
                return;
            }
        }
        catch
        {
            // TransformToVisual salta se i due pezzi non sono collegati: resta BringIntoView.
        }
        scheda.BringIntoView();
    }
}
