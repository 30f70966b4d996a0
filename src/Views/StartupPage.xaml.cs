using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Controls;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.ViewModels;
using Guida = BraleTra.Services.GuidaDellAvvio;

namespace BraleTra.Views;

public partial class StartupPage : Page
{
    private CoachDiPagina? _coach;
    /// <summary>Il coach della pagina.</summary>
    internal CoachDiPagina Coach => _coach!;

    private void CreaIlCoach(StartupViewModel vm)
    {
        _coach = new CoachDiPagina(this, PannelloCoach, Scorrimento, "avvio",
            Guida.Crea(() => vm.StatoPerIlCoach), BersaglioDelPasso)
            .Guarda(vm).GuardaLElenco(vm.Items).SeguiLaPagina();
    }

    /// <summary>
    /// Dove si indica ciascun passo: «scegli» indica la tabella con l'elenco e «togli» la barra
    /// dell'azione.
    /// </summary>
    private (FrameworkElement? Avanti, FrameworkElement? Indietro) BersaglioDelPasso(string passo)
        => passo switch
        {
            "scegli" => (TabellaAvvio, ElencoAvvio),
            "togli"  => (BarraAvvio, null),
            _        => (null, null)
        };

    public StartupPage()
    {
        InitializeComponent();
        StartupViewModel vm = App.Services.GetRequiredService<StartupViewModel>();
        DataContext = vm;
        CreaIlCoach(vm);

        // La fascia dei grafici si mostra solo se c'è altezza a sufficienza, o finché ci sono voci tolte.
        SizeChanged += SpazioCambiato;
        vm.PropertyChanged += (_, e) =>
        {
            if (string.Equals(e.PropertyName, nameof(StartupViewModel.HaTolti), StringComparison.Ordinal))
                SpazioCambiato(this, null!);
        };

        // Ogni volta che la pagina torna visibile, l'elenco si rilegge se è vecchio.
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true)
                _ = Dispatcher.BeginInvoke(new Action(vm.RileggiSeVecchia), DispatcherPriority.ApplicationIdle);
        };

        // Il filtro vale per entrambe le viste.
        FiltroDiVista.Collega(this, "VistaAvvio", vm, nameof(StartupViewModel.Filtro),
            o => vm.CorrispondeRiga(o as RigaAvvio));
        FiltroDiVista.Collega(this, "VistaAltri", vm, nameof(StartupViewModel.Filtro),
            o => vm.CorrispondeAltroGruppo(o as GruppoAltri));

        // Freccia destra apre e freccia sinistra chiude il programma con più voci su cui si è.
        ElencoAvvio.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is not Key.Right and not Key.Left) return;
            // Arrows act only on programs with several entries; single-entry rows keep the
            // ListBox's default arrow handling.
            if (vm.SelectedRiga is not { Programma.HaPiuVoci: true } riga) return;
            bool apri = e.Key == Key.Right;
            // Opening an open header or closing a closed one is left unhandled, so the key keeps
            // its normal behaviour.
            if (riga.EIntestazione && riga.Aperto == apri) return;
            if (!riga.EIntestazione && apri) return; // su una voce si può solo chiudere il programma
            vm.ApriChiudi(riga.Programma, apri);
            e.Handled = true;
        };

        // Un filtro lasciato dalla navigazione si applica al caricamento, una volta sola.
        Loaded += (_, __) =>
        {
            var ancora = Services.Risoluzioni.AncoraDiNavigazione.Filtro;
            if (ancora.Length == 0) return;
            // The anchor is cleared before use so a later load does not reapply the same filter.
            Services.Risoluzioni.AncoraDiNavigazione.Filtro = "";
            vm.Filtro = ancora;
        };
        Unloaded += (_, __) => vm.ChiudiPrimaDopo();
    }

    private void SpazioCambiato(object sender, SizeChangedEventArgs e)
    {
        // Guards SizeChanged arriving before the named band exists.
        if (FasciaGrafici is null) return;
        var oraVisibili = FasciaGrafici.Visibility == Visibility.Visible;
        bool conTolti = (DataContext as StartupViewModel)?.HaTolti == true;
        FasciaGrafici.Visibility = GraficiVisibili(oraVisibili, ActualHeight, AltezzaMinimaPerIGrafici, conTolti)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private const double AltezzaMinimaPerIGrafici = 640;

    /// <summary>Quanto di spazio in più si vuole vedere prima di mostrare di nuovo i grafici nascosti.</summary>
    internal const double IsteresiDeiGrafici = 80;

    /// <summary>
    /// Se mostrare i grafici: sotto la soglia si nascondono e tornano solo con un margine in più,
    /// per non sfarfallare.
    /// </summary>
    internal static bool GraficiVisibili(bool oraVisibili, double altezza, double soglia, bool conTolti = false)
    {
        // Finché ci sono voci tolte, i grafici restano visibili.
        if (conTolti) return true;
        if (altezza <= 0) return oraVisibili; // non ancora misurata
        // With a 640 threshold and 80 hysteresis, hidden charts return at 720 and visible ones
        // hide below 640, so heights between 640 and 720 keep the current state.
        return !oraVisibili ? altezza >= soglia + IsteresiDeiGrafici : altezza >= soglia;
    }
}
