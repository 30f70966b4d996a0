using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.ViewModels;

namespace BraleTra.Views;

/// <summary>
/// La schermata Disinstalla.
/// </summary>
public partial class UninstallerPage : Page
{
    /// <summary>
    /// Created in the constructor after DataContext is set, so it is null only while the page is
    /// still being built.
    /// </summary>
    private Helpers.CoachDiPagina? _coach;

    /// <summary>
    /// La posizione della sezione dei residui.
    /// </summary>
    public const int SezioneDeiResidui = 3;

    /// <summary>
    /// True while the Residui section is open; that section belongs to the page alone and is never
    /// written to the model's Sezione.
    /// </summary>
    private bool _residui;

    /// <summary>
    /// The section shown last, with 3 for Residui; -1 until the first ApriSezione, so the first
    /// opening never fades in.
    /// </summary>
    private int _aperta = -1;

    /// <summary>Il coach, o null se non c'è.</summary>
    internal Helpers.CoachDiPagina? Coach => _coach;

    /// <summary>
    /// Crea il coach della schermata e gli dice cosa guardare.
    /// </summary>
    private void CreaIlCoach(UninstallerViewModel vm)
    {
        // Maps a guide step to the element to highlight; an unknown step gets a null element.
        System.Func<string, (FrameworkElement, FrameworkElement?)> bersaglio = passo =>
            passo switch
            {
                "scegli" => ((FrameworkElement)TabellaProgrammi, null),
                "disinstalla" => ((FrameworkElement)BarraDisinstalla, null),
                "residui" => ((FrameworkElement)RiquadroResidui, null),
                _ => (null!, null),
            };

        _coach = new Helpers.CoachDiPagina(
            this, PannelloCoach, Scorrimento,
            "disinstalla",
            Services.GuidaDellaDisinstallazione.Crea(() => vm.StatoPerIlCoach),
            bersaglio)
        {
            // All'avvio il coach riporta dai Residui alla sezione del modello.
            AllAvvio = () =>
            {
                // Residui is not stored in the model, so returning to vm.Sezione is what brings
                // back the program list.
                if (_residui) { ApriSezione(vm.Sezione); }
            },
        };
        // The coach follows the model and both lists, so changes to programs or leftovers can move
        // the guide forward.
        _coach.Guarda(vm).GuardaLElenco(vm.Programs).GuardaLElenco(vm.Leftovers).SeguiLaPagina();
    }

    /// <summary>
    /// La sezione che corrisponde alla chiave di una schermata: Residui per «residui»,
    /// altrimenti -1.
    /// </summary>
    public static int SezioneDellaChiave(string schermata)
        => schermata == "residui" ? SezioneDeiResidui : -1;

    public UninstallerPage()
    {
        InitializeComponent();

        var vm = App.Services.GetRequiredService<UninstallerViewModel>();
        DataContext = vm;
        CreaIlCoach(vm);

        // The minimum-list behaviour applies only while a program section is open, never on
        // Residui.
        Helpers.ElencoConUnMinimo.Collega(Scorrimento, Radice, 3, 180,
            () => !_residui);

        // Il filtro lasciato da chi ci ha aperti vale una volta sola: con un filtro
        // la schermata si apre su Utenti.
        var domanda = Services.Risoluzioni.AncoraDiNavigazione.Filtro;
        // Cleared right after it is read, so a later visit without a new filter does not pick it
        // up again.
        Services.Risoluzioni.AncoraDiNavigazione.Filtro = "";

        int sezione = (DataContext as UninstallerViewModel)?.Sezione ?? 0;
        // A filter is applied to the program list, so it forces section 0 (Utenti) over the
        // model's saved section.
        if (domanda.Length > 0)
        {
            if (DataContext is UninstallerViewModel corrente) { corrente.FilterText = domanda; sezione = 0; }
        }

        // Runs while _aperta is still -1, which sets the tabs and visibility without an animation.
        ApriSezione(sezione);

        Loaded += delegate
        {
            // Consumed once and reset to -1, so the menu's choice does not reopen on a later load.
            if (SezioneDaAprire >= 0)
            { ApriSezione(SezioneDaAprire); SezioneDaAprire = -1; }
        };
    }

    /// <summary>La sezione da aprire al caricamento, scelta dal menu; -1 se nessuna.</summary>
    public static int SezioneDaAprire { get; set; } = -1;

    private void OnSezioneResidui(object sender, RoutedEventArgs e) => ApriSezione(SezioneDeiResidui);
    // Le sezioni del modello hanno le posizioni della scheda di sopra: 0 Utenti,
    // 1 Store, 2 Windows.
    private void OnSezioneUtente(object sender, RoutedEventArgs e) => ApriSezione(0);
    private void OnSezioneStore(object sender, RoutedEventArgs e) => ApriSezione(1);
    private void OnSezioneWindows(object sender, RoutedEventArgs e) => ApriSezione(2);

    /// <summary>
    /// Apre una sezione: Utenti, Store, Windows o Residui. Le prime tre viaggiano col
    /// modello; Residui resta alla pagina. Una sezione diversa dalla precedente entra
    /// in dissolvenza, salvo animazioni ridotte.
    /// </summary>
    private void ApriSezione(int sezione)
    {
        // Set first because the tabs, the visibility and the coach's AllAvvio all read it.
        _residui = sezione == SezioneDeiResidui;

        if (!_residui && DataContext is UninstallerViewModel vm)
        {
            vm.Sezione = sezione;
        }

        // Read back from the model, not from the argument: for Residui this keeps the last program
        // section so the tabs stay consistent.
        int sezioneCorrente = (DataContext as UninstallerViewModel)?.Sezione ?? 0;

        LinguettaUtente.IsChecked = !_residui && sezioneCorrente == 0;
        LinguettaStore.IsChecked = !_residui && sezioneCorrente == 1;
        LinguettaWindows.IsChecked = !_residui && sezioneCorrente == 2;
        LinguettaResidui.IsChecked = _residui;

        var sezioneProgrammi = _residui ? Visibility.Collapsed : Visibility.Visible;
        ZonaAvviso.Visibility = sezioneProgrammi;
        RicercaERiepilogo.Visibility = sezioneProgrammi;
        TabellaProgrammi.Visibility = sezioneProgrammi;
        SottoLaTabella.Visibility = sezioneProgrammi;
        BarraDisinstalla.Visibility = sezioneProgrammi;
        SezioneResidui.Visibility = _residui
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Residui is counted as 3 so it is told apart from the three program sections, 0 to 2.
        int sezioneApertaDopo = _residui ? 3 : sezioneCorrente;
        // Only a change between two real sections fades; reopening the same section or the first
        // opening does not.
        bool ingressoUtile = _aperta >= 0 && _aperta != sezioneApertaDopo;
        _aperta = sezioneApertaDopo;
        if (!ingressoUtile || Helpers.Animazioni.AnimazioniRidotte) { return; }

        if (_residui)
        {
            Entra(SezioneResidui);
        }
        else
        {
            // BarraDisinstalla and SottoLaTabella become visible without fading.
            Entra(ZonaAvviso);
            Entra(RicercaERiepilogo);
            Entra(TabellaProgrammi);
        }
    }

    /// <summary>
    /// Fa entrare il contenuto in dissolvenza, da trasparente a pieno, nel tempo di
    /// un cambio di scheda (CambioDiScheda).
    /// </summary>
    private static void Entra(UIElement contenuto)
    {
        // Without a UI dispatcher the animation throws InvalidOperationException; the element then
        // stays at its current opacity.
        try
        {
            Helpers.Animazioni.Breve(contenuto, UIElement.OpacityProperty, 0,
                1, PagineAschede.CambioDiScheda,
                new System.Windows.Media.Animation.CubicEase
                { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut });
        }
        catch (System.InvalidOperationException)
        {
            // Those running in a non-UI environment.
        }
    }
}
