using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Controls;
using BraleTra.ViewModels;
using BraleTra.Helpers;
using BraleTra.Interop;
using BraleTra.Services;
using BraleTra.Services.Traguardi;

namespace BraleTra.Views;

public partial class DashboardPage : Page
{
    private readonly DashboardViewModel _vm;
    private readonly IReviewService _reviews;
    private bool _entrancePlayed;
    private bool _pannelloCollegato;
	private readonly PagineOspitate _ospitate = new PagineOspitate();

	/// <summary>Sezioni in ordine di mostra, nella colonna destra.</summary>
	internal static readonly (string Nome, string Intestazione, System.Type? Pagina)[] Coda = { };

	private static readonly (string, string, string)[] Vitali =
	{
		("disco", "Spazio su disco", "Disk space"),
		("salutedisco", "Salute del disco", "Disk health"),
		("memoria", "Memoria", "Memory"),
		("avvio", "Avvio", "Startup"),
		("protezione", "Protezione", "Protection"),
		("pulizia", "Pulizia disponibile", "Cleanup available"),
		("accensione", "Ultimo avvio", "Last startup"),
		("aggiornamenti", "Aggiornamenti", "Updates"),
		("backup", "Backup", "Backup"),
		("ripristino", "Punti di ripristino", "Restore points"),
		("errori", "Errori di Windows", "Windows errors"),
		("andamento", "Salute nel tempo", "Health over time"),
	};

	public DashboardPage()
    {
        InitializeComponent();
        _vm = App.Services.GetRequiredService<DashboardViewModel>();
        _reviews = App.Services.GetRequiredService<IReviewService>();
        DataContext = _vm;
        IsVisibleChanged += OnVisibleChanged;
        Loaded += OnFirstLoaded;
		Loaded += OnLoadedCoda;
		Loaded += (s, e) => AggiornaTessere();
		// Handlers are attached on every Loaded and removed on every Unloaded, so navigating away
		// and back never stacks duplicate subscriptions. The colour and the measurement time are
		// refreshed here because changes made while the page was unloaded were not heard.
		Loaded += (s, e) => { _vm.PropertyChanged += AlCambioDelLivello; _vm.ApriIlPasso += AlPassoDaAprire; SaluteCorrente.Cambiato += AlCambioDelQuadro; SaluteCorrente.OraCambiata += AlCambioDellOra; AggiornaColoreDellArea(); _vm.RiscriviLOraDellaMisura(); _vm.RinfrescaLoStato(); };
        // This mirrors the Loaded handler above. It must detach the same three handlers, or the
        // static SaluteCorrente events would keep this page alive and keep redrawing it.
        Unloaded += (s, e) => { _vm.PropertyChanged -= AlCambioDelLivello; _vm.ApriIlPasso -= AlPassoDaAprire; SaluteCorrente.Cambiato -= AlCambioDelQuadro; SaluteCorrente.OraCambiata -= AlCambioDellOra; };
		// The medals are drawn once at load and then again on every change. The Unloaded line
		// below detaches the handler.
		Loaded += (s, e) => { MostraITraguardi(); Traguardi().Cambiato += AlCambioDeiTraguardi; };
		Unloaded += (s, e) => Traguardi().Cambiato -= AlCambioDeiTraguardi;
	}

	private static TraguardiService Traguardi() => App.Services.GetRequiredService<TraguardiService>();
	/// <summary>
	/// The medal service may raise Cambiato off the UI thread, so the redraw is marshalled through
	/// the Dispatcher.
	/// </summary>
	private void AlCambioDeiTraguardi() => Dispatcher.BeginInvoke(MostraITraguardi);

	/// <summary>La fila delle medaglie, dove ne ho. L'elenco lo prendo qui e lo regalo a chi la disegna, per non rileggerlo due volte.
	/// Senza medaglie la sezione se ne va, e mi lascia la frase di prima: una cosa più in là, non un vuoto.</summary>
	private void MostraITraguardi()
	{
		// A failing medal service only logs a warning. The dashboard keeps whatever was shown
		// before.
		try
		{
			var medaglie = Traguardi().Medaglie();
			// At most the three most recent medals are shown. The full list is still passed on so
			// the fallback sentence can find the closest one.
			var ultime = RegoleTraguardi.UltimeOttenute(medaglie, 3);

			ElencoMedaglie.ItemsSource = ultime;
			// The list and the sentence are mutually exclusive: exactly one of the two is visible.
			ElencoMedaglie.Visibility = ultime.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

			FraseTraguardi.Text = FraseSenzaMedaglie(medaglie);
			FraseTraguardi.Visibility = ultime.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
		}
		catch (Exception ex) { Log.Warn("traguardi", "Stato del computer: " + ex.Message); }
	}

	/// <summary>La frase da dire quando non ho medaglie, dove la più vicina non è alzata da zero: vorrebbe dire niente, e a me
	/// non mi va di una barra vuota per mostrarti quanta strada ti manca.</summary>
	internal static string FraseSenzaMedaglie(IEnumerable<Medaglia> medaglie)
	{
		// OrderByDescending on an empty sequence gives null through FirstOrDefault, which takes
		// the generic sentence. So does a top progress of zero or below, so the closest medal is
		// never named with nothing earned.
		var piuVicina = medaglie.OrderByDescending(m => m.Avanzamento).FirstOrDefault();
		return piuVicina == null || piuVicina.Avanzamento <= 0
			? Loc.T("Ancora nessuna medaglia: arrivano con i giorni, dalle buone abitudini del computer.", "No medals yet: they come with time, from good habits on this computer.")
			: Loc.T("Ancora nessuna medaglia. La più vicina è {0}: {1}.", "No medals yet. The closest is {0}: {1}.", piuVicina.Nome, piuVicina.ProssimaTesto);
	}

	private void OnApriTraguardi(object sender, RoutedEventArgs e)
	{
		try { App.Services.GetRequiredService<INavigationService>().Navigate(typeof(TraguardiPage)); }
		catch (Exception ex) { Log.Warn("traguardi", "apertura: " + ex.Message); }
	}

	// Lo stato in alto dice il vero ma non ti sosteneva quando sei appena arrivato. L'ora a lato è il pezzo che mancava:
	// "tra poco" ma rimasto lì da ieri non va bene. Da "appena adesso" a "rimasto qui da …" un po' per volta, senza aspettare che
	// cambi qualcosa sul computer e senza trattarlo come segnalato: sto solo dicendo da quanto è quello che vedi.
	private void AlCambioDelQuadro() => Dispatcher.BeginInvoke(() => { _vm.RinfrescaLoStato(); AggiornaColoreDellArea(); });
	/// <summary>
	/// Same reason as above: the time events can come from another thread, so the text is rewritten
	/// on the Dispatcher.
	/// </summary>
	private void AlCambioDellOra() => Dispatcher.BeginInvoke(_vm.RiscriviLOraDellaMisura);

	// Il colore va quando il quadro CAMBIA, non ogni volta che lo stato si ridisegna. Prima lo ricontrollavo a ogni Loaded e a
	// ogni scambio con il VM: passare da Dashboard a Giorno a Impostazioni e tornare faceva tre animazioni sovrapposte sullo
	// stesso riquadro, che restavano finite ognuna a metà e si leggevano come un colore stinto. Lo stesso è il caso più frequente.
	private void AlCambioDelLivello(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// Only a change of level recolours the area. Other property changes on the VM must not
		// start another animation on the same brushes.
		if (e.PropertyName == nameof(DashboardViewModel.LivelloDelQuadro))
			Dispatcher.BeginInvoke(AggiornaColoreDellArea);
	}

	// Il riquadro non ha sfondo suo: si vede l'area di scorrimento sotto. Lo stesso colore anche sul bordo e sull'anello del
	// punteggio, così l'area del quadro parla per intero con un colore solo.
	private void AggiornaColoreDellArea()
	{
		var livello = _vm.LivelloDelQuadro;
		// Unknown or empty levels fall back to the neutral text colour, so the ring still gets a
		// valid brush.
		var nomeBottone = livello switch { "ok" => "OkPunto", "da-guardare" => "GuardaPunto", "da-sistemare" => "SistemaPunto", _ => "Testo3" };
		// The hero section stays transparent on every level; only the border and the ring carry
		// the level colour.
		HeroSection.Background = Brushes.Transparent;
		// L'anello lo faccio scorrere dal colore che ha a quello nuovo. Quando la dashboard si ridisegna mentre resto lì —il
		// punteggio ricalcolato, le altre sezioni che si chiudono e aprono— ridisegno l'anello: se lo rimettevo subito al colore
		// del nuovo livello il passaggio era già arrivato a metà e si vedeva un colore intermedio, non quello del contorno.
		var bordo = Application.Current.FindResource("Bordo") as SolidColorBrush;
		AnimaPennello(ColonnaDestraEroe.BorderBrush, bordo, c => ColonnaDestraEroe.BorderBrush = c);
		AnimaPennello(AnelloPunteggio.TrackBrush, Application.Current.FindResource("EroeTracciaNeutra") as SolidColorBrush, c => AnelloPunteggio.TrackBrush = c);
		// Il pulsante è il colore di sempre, non quello del quadro: non è una parte dello stato, è un'azione.
		PulsanteInizia.Background = Application.Current.FindResource("Accento") as Brush;
		PulsanteInizia.Foreground = Application.Current.FindResource("SuAccento") as Brush;
		PulsanteInizia.BorderBrush = Application.Current.FindResource("Accento") as Brush;
		AnimaPennello(AnelloPunteggio.RingBrush, Application.Current.FindResource(nomeBottone) as SolidColorBrush, c => AnelloPunteggio.RingBrush = c);
	}

	/// <summary>
	/// Il colore scorre da dov'è a dove arriva: il pennello dato in modo dichiarativo non accetta animazioni, e il riquadro
	/// salterebbe lì di colpo. Così ne rimetto uno mio, lo animo, e quando finisce gli fisso il colore d'arrivo. Senza
	/// animazioni prende quello nuovo di colpo.
	/// </summary>
	private static void AnimaPennello(Brush? attuale, SolidColorBrush? arrivo, Action<SolidColorBrush> imposta)
	{
		// A missing resource leaves the current brush in place rather than clearing it.
		if (arrivo == null) return;
		// Only a solid colour has a starting point to animate from. Any other brush, or animations
		// turned off, means an immediate switch.
		bool anima = Movimento.Attive && attuale is SolidColorBrush;
		// With animation the new brush starts from the current colour; without it, it starts
		// already at the target colour, so the caller gets a finished brush either way.
		var nuovo = new SolidColorBrush(anima ? ((SolidColorBrush)attuale!).Color : arrivo.Color);
		// A fresh brush is assigned before animating because a brush set in XAML or taken from
		// resources may be frozen and reject BeginAnimation.
		imposta(nuovo);
		if (!anima) return;
		var anim = new ColorAnimation(arrivo.Color, TimeSpan.FromMilliseconds(420)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop };
		// FillBehavior.Stop lets the colour fall back to its base value when the animation ends,
		// so the animation is removed and the target colour is set as the base value. Without this
		// the brush would snap back to the starting colour after 420 ms.
		anim.Completed += (_, _) => { nuovo.BeginAnimation(SolidColorBrush.ColorProperty, null); nuovo.Color = arrivo.Color; };
		nuovo.BeginAnimation(SolidColorBrush.ColorProperty, anim);
    }

    private void OnLoadedCoda(object sender, RoutedEventArgs e)
    {
        // Coda is empty as declared here, so the section queue stays empty unless entries are
        // added.
        _ospitate.Costruisci(CodaSezioni, Coda, filoPrimaDellaPrima: true);
        _ospitate.Aggancia();
    }

    private static AppSettings Impostazioni => AppSettings.Current;

    /// <summary>Le tessere piccole vanno nell'ordine scelto e nascono nelle sole scelte: le altre restano al loro posto, piene.</summary>
    private void AggiornaTessere() => BlocchiPersonalizzabili.Applica(GrigliaVitali, "", Impostazioni.VitaliOrdine, Impostazioni.VitaliNascoste);


    /// <summary>Porta lo sguardo sulle cose da fare, quando ce n'è qualcuna e la sezione si vede.</summary>
    public void MostraLeCoseDaGuardare(bool ceQualcosa)
    {
        // With nothing to look at, the page keeps its scroll position.
        if (!ceQualcosa) return;
        Dispatcher.BeginInvoke(() =>
        {
            // BringIntoView is posted at Loaded priority so layout has run. Any exception while
            // layout is not ready is swallowed, because scrolling is only a courtesy.
            try { if (DaFareSection.Visibility == Visibility.Visible) DaFareSection.BringIntoView(); } catch { /* layout ancora fermo */ }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnSchedaDaFare(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SchedaDaFare scheda) return;
        if (scheda.Pagina != null) NavigateTo(scheda.Pagina);
        else if (scheda.Chiave == "protezione") OnApriSicurezza(sender, e);
    }

    private void OnAltroDellaScheda(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement elemento || elemento.DataContext is not SchedaDaFare scheda) return;
        var menu = new ContextMenu { PlacementTarget = elemento, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };

        // Only the "guai" card can bundle several reported items. For any other key, doppioni
        // stays null and the single card action is used.
        var doppioni = scheda.Chiave == "guai"
            ? (SaluteCorrente.Cose ?? Array.Empty<CosaDaGuardare>()).Where(c => c.Fonte == "guai").ToList()
            : null;
        // With one "guai" item or none, the card-level action is used, the same as for any other
        // card.
        if (doppioni != null && doppioni.Count > 1)
        {
            // Se ci sono più segnalazioni insieme, una voce per ciascuna: se ne leva una sola.
            foreach (var cosa in doppioni)
            {
                // Items that need fixing can only be postponed; the others can be left out of the
                // count.
                var voce = cosa.DaSistemare
                    ? Loc.T("Rimanda: {0}", "Postpone: {0}", ContoDelleCose.NomeBreve(cosa))
                    : Loc.T("Non contare: {0}", "Don’t count: {0}", ContoDelleCose.NomeBreve(cosa));
                var item = new MenuItem { Header = voce, DataContext = cosa };
                item.Click += OnNonContareUnaCosa;
                menu.Items.Add(item);
            }
        }
        else
        {
            var item = new MenuItem { Header = scheda.ComandoMettiDaParte, DataContext = scheda };
            item.Click += OnMettiDaParte;
            menu.Items.Add(item);
        }

        // Il backup non lo faccio io: qui si può dire quale programma fa le copie.
        if (scheda.Chiave == "backup" || scheda.Chiave == "punteggio:copie")
        {
            var prog = new MenuItem { Header = Loc.T("Le copie le fa un altro programma", "Copies are made by another program") };
            prog.Click += (_, _) => ProgrammaDiBackupWindow.Scegli(Window.GetWindow(this));
            menu.Items.Add(prog);
        }
        menu.IsOpen = true;
    }

    // Una sola delle cose segnalate insieme: rimandata se è da sistemare, altrimenti non contata.
    private void OnNonContareUnaCosa(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not CosaDaGuardare cosa) return;
        var dove = Loc.T("Si trova in Impostazioni → Cosa fa da solo → Cose ignorate.", "It's in Settings → What it does on its own → Ignored items.");
        var voce = ContoDelleCose.NomeBreve(cosa);
        var dialogo = cosa.DaSistemare
            ? new ConfirmDialog(Loc.T("Rimandare “{0}” di {1} giorni?", "Postpone “{0}” for {1} days?", voce, 30),
                Loc.T("È una cosa da sistemare: non si può ignorare per sempre. Per {0} giorni non conta e non dà avvisi, poi torna. Se peggiora, torna subito.", "This needs fixing: it can’t be ignored forever. For {0} days it won’t count and won’t give alerts, then it comes back. If it gets worse, it comes back right away.", 30) + " " + dove, true,
                testoSi: Loc.T("Rimanda", "Postpone"), testoNo: Loc.T("Annulla", "Cancel"))
            : new ConfirmDialog(Loc.T("Non contare “{0}”?", "Don’t count “{0}”?", voce),
                Loc.T("Non conta più nelle cose da controllare e non dà avvisi. {0} Se peggiora, ricompare.", "It no longer counts among the things to check and won't give alerts. {0} If it gets worse, it comes back.", ModelloDelVoto.FraseDelVotoTogliendo(SaluteCorrente.Cose, cosa)) + " " + dove, true,
                testoSi: Loc.T("Non contare", "Don’t count"), testoNo: Loc.T("Annulla", "Cancel"));
        dialogo.Owner = Window.GetWindow(this);
        // A null result from ShowDialog, meaning the dialog was closed without answering, counts
        // as cancel, and nothing is stored.
        if (!(dialogo.ShowDialog() ?? false)) return;
        // Postponing and ignoring are written with the current local time, which the 30-day
        // postponement is measured from.
        if (cosa.DaSistemare) CoseIgnorate.Correnti.Rimanda(cosa, voce, DateTime.Now);
        else CoseIgnorate.Correnti.Ignora(cosa, voce, DateTime.Now);
        // Loc.N picks the singular or plural text from the count; with 30 it uses the "{0} giorni"
        // form.
        Toast.Show(cosa.DaSistemare
            ? Loc.N(30, "Rimandata di un giorno. La rivedi in Impostazioni → Cosa fa da solo → Cose ignorate.", "Rimandata di {0} giorni. La rivedi in Impostazioni → Cosa fa da solo → Cose ignorate.",
                "Postponed for one day. You can review it in Settings → What it does on its own → Ignored items.", "Postponed for {0} days. You can review it in Settings → What it does on its own → Ignored items.")
            : Loc.T("Fatto: “{0}” non conta più. La rivedi in Impostazioni → Cosa fa da solo → Cose ignorate.", "Done: “{0}” no longer counts. You can review it in Settings → What it does on its own → Ignored items.", voce), ToastKind.Success);
    }

    private void OnMettiDaParte(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SchedaDaFare scheda) return;
        var dove = Loc.T("Si trova in Impostazioni → Cosa fa da solo → Cose ignorate.", "It's in Settings → What it does on its own → Ignored items.");
        var dialogo = scheda.DaSistemare
            ? new ConfirmDialog(Loc.T("Rimandare questa segnalazione di {0} giorni?", "Postpone this item for {0} days?", 30),
                Loc.T("È una cosa da sistemare: non si può ignorare per sempre. Per {0} giorni non conta nelle cose da controllare e non dà avvisi, poi torna. Se peggiora, torna subito.", "This needs fixing: it can't be ignored forever. For {0} days it won't count among the things to check and won't give alerts, then it comes back. If it gets worse, it comes back right away.", 30) + " " + dove, true,
                testoSi: Loc.T("Rimanda", "Postpone"), testoNo: Loc.T("Annulla", "Cancel"))
            : new ConfirmDialog(Loc.T("Ignorare questa segnalazione?", "Ignore this item?"),
                // A sommare i punti si leva meno di quello che la voce pesa: il voto resta alto e io sembro scontento dopo aver fatto la scelta.
                Loc.T("Non conta più nelle cose da controllare e non dà avvisi. {0} Se peggiora, ricompare.", "It no longer counts among the things to check and won't give alerts. {0} If it gets worse, it comes back.", ModelloDelVoto.FraseDelVotoTogliendo(SaluteCorrente.Cose, DaFare.CoseDellaScheda(scheda, SaluteCorrente.Cose ?? Array.Empty<CosaDaGuardare>()))) + " " + dove, true,
                testoSi: Loc.T("Ignora", "Ignore"), testoNo: Loc.T("Annulla", "Cancel"));
        dialogo.Owner = Window.GetWindow(this);
        if (!(dialogo.ShowDialog() ?? false)) return;
        // The card is set aside against the current list of items, so every item behind the card
        // is covered, not just the first.
        DaFare.MettiDaParte(scheda, SaluteCorrente.Cose, CoseIgnorate.Correnti, DateTime.Now);
        Toast.Show(scheda.DaSistemare
            ? Loc.N(30, "Rimandata di un giorno. La rivedi in Impostazioni → Cosa fa da solo → Cose ignorate.", "Rimandata di {0} giorni. La rivedi in Impostazioni → Cosa fa da solo → Cose ignorate.", "Postponed for one day. You can review it in Settings → What it does on its own → Ignored items.", "Postponed for {0} days. You can review it in Settings → What it does on its own → Ignored items.")
            : Loc.T("Fatto: non conta più. La rivedi in Impostazioni → Cosa fa da solo → Cose ignorate.", "Done: it no longer counts. You can review it in Settings → What it does on its own → Ignored items."), ToastKind.Success);
    }

    private void OnIniziaDalleCose(object sender, RoutedEventArgs e) => _vm.AvviaIlPercorso();

    private void OnMiglioraIlPunteggio(object sender, RoutedEventArgs e) => _vm.AvviaIlPercorsoDelPunteggio();

    /// <summary>Apre la sezione del voto, voce per voce, e ci porta lo sguardo.</summary>
    private void OnDaDoveVieneIlPunteggio(object sender, RoutedEventArgs e)
    {
        ApriIlPunteggio(true);
        // Same deferral as MostraLeCoseDaGuardare: the section has only just been made visible and
        // has no layout yet.
        Dispatcher.BeginInvoke(() => { try { if (PunteggioSection.Visibility == Visibility.Visible) PunteggioSection.BringIntoView(); } catch { /* layout ancora fermo */ } }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnChiudiPunteggio(object sender, RoutedEventArgs e) => ApriIlPunteggio(false);

    internal void ApriIlPunteggio(bool apri) => PunteggioSection.Visibility = apri ? Visibility.Visible : Visibility.Collapsed;

    private void OnVocePunteggio(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not VocePunteggio voce) return;
        // La pagina del recupero la sa già chi ha scritto la spiegazione: da altre righe certi controlli ci sono e altrove no.
        if (voce.PaginaDelRecupero != null) { NavigateTo(voce.PaginaDelRecupero); return; }

        // Niente pagina qui per questa area: chiedo al cervello perché pesa e cosa valga la pena fare, al posto di una scheda muta con il titolo dell'area.
        ApriLArea(voce.Area, voce.Nome + ": " + voce.Dettaglio, NavigateTo);
    }

    /// <summary>Apre un'area usando la pagina di quella, o, se quella non c'è, spiega al cervello da cosa viene l'area: la pagina resta l'informazione principale.</summary>
    internal static void ApriLArea(string area, string fatti, Action<Type> naviga)
    {
        // Areas with a page open it directly. Any other area goes to the assistant with the given
        // facts, or an empty string when fatti is null.
        var pagina = PaginaDellArea(area);
        if (pagina != null) { naviga(pagina); return; }

        var mostrare = new BraleTra.Cervello.RichiestaDallaSchermata { Fatti = fatti ?? "" };
        // When no assistant handler is registered, Consegna is null and nothing happens.
        BraleTra.Controls.ChiediSuQuesto.Consegna?.Invoke(mostrare, Loc.T("Il mio PC scalda troppo?", "Is my PC running too hot?"));
    }

	internal static Type? PaginaDellArea(string area) => area switch
	{
		"spazio" => typeof(PuliziaPage),       // non c'è una pagina dello spazio da sola: chi ne pesa sul voto apre la Pulizia
		"pulizia" => typeof(PuliziaPage),
		"disco" => typeof(PrevisionePage),
		"memoria" => typeof(ProcessesPage),
		"avvio" => typeof(StartupPage),
		"errori" => typeof(EventLogPage),
		"copie" => typeof(BackupPage),
		"sicurezza" => typeof(DiagnosticPage),
		"manutenzione" => typeof(DiagnosticPage),
		_ => null,
	};

    private void OnOpenSaluteDischi(object sender, RoutedEventArgs e) => NavigateTo(typeof(PrevisionePage));

    private void OnPersonalizzaTessere(object sender, RoutedEventArgs e)
    {
        // The button toggles the panel: a visible panel closes, anything else opens, and the label
        // changes to "Done" while it is open.
        bool aperto = PannelloPersonalizza.Visibility != Visibility.Visible;
        PannelloPersonalizza.Visibility = aperto ? Visibility.Visible : Visibility.Collapsed;
        BtnPersonalizza.Content = aperto ? Loc.T("Fine", "Done") : Loc.T("Personalizza le tessere", "Customize the tiles");
        if (aperto) CostruisciPannello();
    }

    /// <summary>
    /// Il pannello delle tessere: ordine e nascoste si salvano in silenzio a ogni cambio.
    /// </summary>
    private void CostruisciPannello()
    {
        // Cambiato is subscribed only once, however many times the panel is opened. Otherwise
        // every change would save and redraw once per opening.
        if (!_pannelloCollegato)
        {
            _pannelloCollegato = true;
            Pannello.Cambiato += Salva;
        }
        // The panel reads and writes the order and the hidden tiles through these delegates, so it
        // edits AppSettings directly. The keys come from Vitali and must match the Tag values in
        // the XAML grid.
        Pannello.Imposta(new[] { new GruppoPersonalizzabile(Loc.T("Le tessere dei numeri", "The number tiles"), Vitali.Select(v => new VoceRiordinabile(v.Item1, Loc.T(v.Item2, v.Item3), true)).ToList(), () => Impostazioni.VitaliOrdine, o => Impostazioni.VitaliOrdine = o, () => Impostazioni.VitaliNascoste, n => Impostazioni.VitaliNascoste = n) });
    }

    private void Salva()
    {
        // A failed save is ignored so the tiles still update on screen for this session.
        try { Impostazioni.Save(); } catch { }
        AggiornaTessere();
    }

    /// <summary>Apre o chiude la scelta delle aree che contano nel punteggio, senza passare dalle Impostazioni.</summary>
    private void OnPersonalizzaAree(object sender, RoutedEventArgs e)
    {
        bool aperto = PannelloAree.Visibility != Visibility.Visible;
        PannelloAree.Visibility = aperto ? Visibility.Visible : Visibility.Collapsed;
        TxtAreeSalute.Text = aperto ? Loc.T("Fine", "Done") : Loc.T("Scegli le aree", "Choose areas");
        if (aperto) CostruisciSceltaAree();
    }

    /// <summary>Una spunta per area: quelle spuntate pesano sul punteggio. Un'area che non si può escludere resta spenta.</summary>
    private void CostruisciSceltaAree()
    {
        ListaAree.Children.Clear();
        // The list is rebuilt from the saved settings each time, so the check marks always show
        // what was stored.
        var escluse = AreeSalute.Escluse(AppSettings.Current.AreeSaluteEscluse);
        foreach (var area in AreeSalute.Tutte)
        {
            var spunta = new CheckBox
            {
                Content = AreeSalute.Nome(area),
                Tag = area,
                IsChecked = !escluse.Contains(area),
                IsEnabled = AreeSalute.SiPuoEscludere(escluse, area),
                Margin = new Thickness(0, 0, 18, 8),
                MinWidth = 170,
            };
            spunta.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "AppInk");
            spunta.Checked += AreeCambiate;
            spunta.Unchecked += AreeCambiate;
            ListaAree.Children.Add(spunta);
        }
    }

    private void AreeCambiate(object sender, RoutedEventArgs e)
    {
        // Le escluse sono quelle deselezionate: si salvano così, le nuove in arrivo restano nel contatore da sole.
        var escluse = new List<string>();
        foreach (var child in ListaAree.Children)
            if (child is CheckBox c && c.Tag is string chiave && c.IsChecked != true) escluse.Add(chiave);
        AppSettings.Current.AreeSaluteEscluse = AreeSalute.Salva(escluse);
        AppSettings.Current.Save();
        // The rebuild drops and recreates these check boxes, including the sender. Its handlers go
        // with it, and no event fires from the rebuild itself.
        CostruisciSceltaAree();
        // Il contatore della sezione segue, senza navigare via.
        if (DataContext is DashboardViewModel vm) vm.RicalcolaIlPunteggioAsync();
    }

    private void OnFirstLoaded(object sender, RoutedEventArgs e)
    {
        // The entrance animation runs only on the first load of this instance. Returning to the
        // page does not replay it.
        if (_entrancePlayed) return;
        _entrancePlayed = true;
        Entrance.Play(HeroSection, DaFareSection, VitaliSection, GrigliaVitali);
    }

    private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is bool visible)
        {
            // Hiding the page pauses the VM's work and showing it resumes it. The review invite is
            // re-checked on each return.
            if (visible) { _vm.Resume(); AggiornaInvitoRecensione(); }
            else _vm.Pause();
        }
    }

    /// <summary>L'invito si mostra solo se il servizio lo vuole e non c'è niente da fare.</summary>
    internal static bool InvitoSiMostra(bool ilServizioLoVuole, int coseDaFare) => ilServizioLoVuole && coseDaFare == 0;

    private void AggiornaInvitoRecensione()
    {
        try
        {
            // -1 stands for an item list not yet computed, so the invite stays hidden until it is
            // known to be empty.
            var coseDaFare = SaluteCorrente.Cose?.Count ?? -1;   // -1 = non ancora calcolate
            // Any failure from the review service leaves the invite as it was.
            ReviewInviteSection.Visibility = InvitoSiMostra(_reviews.ShouldShowInvite(), coseDaFare) ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { }
    }

    /// <summary>Apre la pagina dell'azione di un consiglio.</summary>
    private void OnConsiglioClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is SchedaDiagnosi scheda && scheda.AzionePage != null)
        {
            NavigateTo(scheda.AzionePage);
        }
    }

    private void OnReviewOpen(object sender, RoutedEventArgs e)
    {
        NavigateTo(typeof(DonazioniPage));
    }

    private void OnReviewLater(object sender, RoutedEventArgs e)
    {
        // Postponing and declining both hide the invite at once. When it returns is up to the
        // service.
        _reviews.PostponeInvite();
        ReviewInviteSection.Visibility = Visibility.Collapsed;
    }

    private void OnReviewNever(object sender, RoutedEventArgs e)
    {
        _reviews.DeclineInvite();
        ReviewInviteSection.Visibility = Visibility.Collapsed;
    }

    private void OnOpenCleanup(object sender, RoutedEventArgs e) => NavigateTo(typeof(PuliziaPage));
    private void OnOpenProcesses(object sender, RoutedEventArgs e) => NavigateTo(typeof(ProcessesPage));
    private void OnOpenDiagnostica(object sender, RoutedEventArgs e) => NavigateTo(typeof(DiagnosticPage));
    private void OnReportClick(object sender, RoutedEventArgs e) => NavigateTo(typeof(ReportPage));
    private void OnOpenStartup(object sender, RoutedEventArgs e) => NavigateTo(typeof(StartupPage));

    /// <summary>Una tessera in più: apre la pagina di quella cosa.</summary>
    private void OnTesseraInPiu(object sender, RoutedEventArgs e)
    {
        // Tiles with an unknown or missing Tag open nothing.
        var tipo = PaginaDellaTessera((sender as FrameworkElement)?.Tag as string);
        if (tipo != null) NavigateTo(tipo);
    }

    /// <summary>A ogni tessera opzionale la pagina di quella cosa.</summary>
    internal static Type? PaginaDellaTessera(string? chiave) => chiave switch
    {
        "pulizia"      => typeof(PuliziaPage),
        "accensione"   => typeof(StartupPage),
        "aggiornamenti"=> typeof(UpdatesPage),
        "backup"       => typeof(BackupPage),
        "ripristino"   => typeof(RestorePointPage),
        "errori"       => typeof(EventLogPage),
        _ => null,
    };

    /// <summary>A ogni card in primo piano la pagina di quella cosa.</summary>
    internal static Type? PaginaDellaCard(string chiave) => chiave switch
    {
        "punteggio"   => typeof(HealthTrendPage),
        "spazio"      => typeof(PuliziaPage),
        "temperatura" => typeof(HardwareInfoPage),
        "accensione"  => typeof(StartupPage),
        _ => null,
    };
    private void OnOpenCronologia(object sender, RoutedEventArgs e) => NavigateTo(typeof(CosaECambiatoPage));
    private void OnApriSicurezza(object sender, RoutedEventArgs e)
    {
        if (Apri.SchermataDiWindows("windowsdefender:").Length == 0) return;
        Apri.SchermataDiWindowsEDillo("ms-settings:windowsdefender");
    }
    private static void OpenWindowsUpdate()
    {
        if (Apri.SchermataDiWindows("ms-settings:windowsupdate-optionalupdates").Length > 0)
            Apri.SchermataDiWindowsEDillo("ms-settings:windowsupdate");
    }

    // Il percorso non apre pagine da sé: il passo da aprire porta qui la sua.
    private void AlPassoDaAprire(PassoDelPercorso passo)
    {
        if (passo.Pagina != null) NavigateTo(passo.Pagina);
    }

    private void NavigateTo(Type pageType)
    {
        // Navigation errors are logged and shown to the user, so a click never crashes the page.
        try { App.Services.GetRequiredService<INavigationService>().Navigate(pageType); }
        catch (Exception ex) { MessaggioDiErrore.Registra("navigazione", "apri pagina dalla dashboard", ex); DangerGate.Errore(Loc.T("La schermata non si è aperta", "The screen didn't open"), ex); }
    }
}
