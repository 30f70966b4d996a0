using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.ViewModels;
using Coach = BraleTra.Helpers.CoachDiPagina;
using Guida = BraleTra.Services.GuidaDelleRegolazioni;

namespace BraleTra.Views;

public partial class SpeedUpPage : Page
{
    /// <summary>Il coach della pagina.</summary>
    internal Coach? Coach => _coach;
    private Coach? _coach;

    /// <summary>
    /// Tab index to open on the next load, -1 meaning none; the Loaded handler consumes it and
    /// resets it to -1 so a later load keeps the current tab.
    /// </summary>
    public static int LinguettaDaAprire { get; set; } = -1;

    public const int NumeroLinguettaPrivacy = 1;

    /// <summary>
    /// Crea il coach della pagina, che guida la scelta e l'applicazione delle regolazioni.
    /// </summary>
    private void CreaIlCoach(SpeedUpViewModel vm)
    {
        // The coach reads the view model's state lazily through the lambda, so each step sees the
        // current value rather than a snapshot taken here.
        _coach = new Coach(this, PannelloCoach, Scorrimento, "velocizza",
            Guida.Crea(() => vm.StatoPerIlCoach), BersaglioDelPasso)
        {
            // Il coach guida le regolazioni: se è aperta la privacy, riporta alla linguetta dell'ottimizzazione.
            AllAvvio = () =>
            {
                // Only the optimization tab has a step target, so a coach started on the privacy
                // tab first switches back to tab 0.
                if (LinguettaPrivacy.IsChecked == true) ApriLinguetta(0);
            }
        };
        _coach.Guarda(vm).GuardaLElenco(vm.Optimizations).SeguiLaPagina();
    }

    /// <summary>
    /// Dove si indica ciascun passo: «scegli» indica l'elenco delle regolazioni e «applica»
    /// indica la barra dell'azione.
    /// </summary>
    private (FrameworkElement? Avanti, FrameworkElement? Indietro) BersaglioDelPasso(string passo)
        => passo switch
        {
            "scegli" => (TabellaOttimizzazioni, null),
            "applica" => (BarraRegolazioni, null),
            _        => (null, null)
        };

    /// <summary>
    /// Maps a screen key to a tab index: "privacy" gives 1, "velocizza" gives 0, anything else -1,
    /// which the Loaded handler treats as no tab to open.
    /// </summary>
    public static int LinguettaDellaChiave(string schermata) => schermata switch
    {
        "privacy" => NumeroLinguettaPrivacy,
        "velocizza" => 0,
        _ => -1
    };

    public SpeedUpPage()
    {
        InitializeComponent();
        var vm = App.Services.GetRequiredService<SpeedUpViewModel>();
        DataContext = vm;
        CreaIlCoach(vm);
        Loaded += (_, _) =>
        {
            if (LinguettaDaAprire < 0) return;
            ApriLinguetta(LinguettaDaAprire);
            LinguettaDaAprire = -1;
        };
    }

    public void ApriLinguetta(int quale)
    {
        // Any index other than the privacy one, including -1 or out-of-range values, opens the
        // optimization tab, so exactly one tab is always checked.
        LinguettaPrivacy.IsChecked = quale == NumeroLinguettaPrivacy;
        LinguettaVelocizza.IsChecked = quale != NumeroLinguettaPrivacy;
        // Setting IsChecked from code is followed by an explicit call so panels, the Apply binding
        // and the fade run even if no checked event fires.
        OnLinguetta(this, new RoutedEventArgs());
    }

    private SpeedUpViewModel? Vm => DataContext as SpeedUpViewModel;

    private void OnLinguetta(object sender, RoutedEventArgs e)
    {
        bool privacy = LinguettaPrivacy.IsChecked == true;
        // Solo se cambia davvero: anche il segnale di partenza passa di qui e non va animato.
        bool sbianca = IsLoaded && ((PannelloPrivacy.Visibility == Visibility.Visible) != privacy);
        PannelloPrivacy.Visibility = privacy ? Visibility.Visible : Visibility.Collapsed;
        PannelloVelocizza.Visibility = privacy ? Visibility.Collapsed : Visibility.Visible;
        // Hidden rather than Collapsed keeps the commands' space reserved, so the tab buttons do
        // not jump up when switching to privacy.
        ComandiVelocizza.Visibility = privacy ? Visibility.Hidden : Visibility.Visible;
        if (privacy) PannelloPrivacy.Mostra();
        // The single Apply button must be rebound on every switch; otherwise it would run the
        // command of the list no longer shown.
        CollegaApplica(privacy);
        if (sbianca && !Helpers.Animazioni.AnimazioniRidotte)
        {
            try
            {
                // Fades the newly shown panel from opacity 0 to 1; an InvalidOperationException
                // from starting the animation is swallowed so the tab switch itself still
                // completes.
                Helpers.Animazioni.Breve(privacy ? PannelloPrivacy : PannelloVelocizza,
                    OpacityProperty, 0, 1, PagineAschede.CambioDiScheda,
                    new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut });
            }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>Collega «Applica le selezionate» alla linguetta aperta.</summary>
    private void CollegaApplica(bool privacy)
    {
        object? contesto = privacy ? PannelloPrivacy.DataContext : DataContext;
        if (BarraRegolazioni.Azione is not Button pulsante) return;
        var (comando, azionabile, nome) = ComandoDiApplica(privacy);
        // The DataContext is set before the bindings so the command and IsEnabled paths resolve
        // against the privacy panel's context or the page's view model.
        pulsante.DataContext = contesto;
        pulsante.SetBinding(ButtonBase.CommandProperty, new Binding(comando));
        pulsante.SetBinding(IsEnabledProperty, new Binding(azionabile) { Mode = BindingMode.OneWay });
        AutomationProperties.SetName(pulsante, nome);
    }

    /// <summary>
    /// L'ottimizzazione e la privacy hanno una lista a testa e un solo pulsante «Applica»: non potendo
    /// averne uno per lista, l'unico che resta deve agire su quella che si sta guardando.
    /// </summary>
    internal static (string Comando, string Azionabile, string Nome) ComandoDiApplica(bool privacy) => privacy
        ? ("ApplicaCommand", "SiPuoApplicare", Helpers.Loc.T(
            "Applica le selezionate: applica le voci di privacy selezionate",
            "Apply selected: apply the selected privacy items"))
        : ("OptimizeAllCommand", "SiPuoOttimizzare", Helpers.Loc.T(
            "Applica le selezionate: applica le ottimizzazioni selezionate",
            "Apply selected: apply the selected optimizations"));

    /// <summary>
    /// Clic su una riga = selezione: la mette o la toglie.
    /// </summary>
    private void OnRigaClic(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        // Il clic su un comando dentro la riga resta al comando.
        if (ClicSullaRiga.DaUnComando(e.OriginalSource, fe)) return;
        // Rows cannot be toggled while the view model is busy, nor when the view model is missing
        // or the row is not an optimization.
        if (Vm is not { IsBusy: false } || fe.DataContext is not Services.Optimization opt) return;
        opt.IsSelected = !opt.IsSelected;
        e.Handled = true;
    }

    private void OnVaiAEnergia(object sender, RoutedEventArgs e)
    {
        // Navigation failures are logged and swallowed so a click never brings down the page.
        try { App.Services.GetRequiredService<Services.INavigationService>().Navigate(typeof(TuningPage)); }
        catch (Exception ex) { Services.Log.Warn("velocizza", $"navigazione: {ex.Message}"); }
    }
}
