using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using BraleTra.Controls;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.ViewModels;

namespace BraleTra.Views;

/// <summary>
/// Metti a posto è un foglio solo: si analizza, si guarda quel che c'è, si scelgono le voci e si
/// fa. Un clic sulla riga di una categoria ne apre o chiude le voci.
/// </summary>
public partial class PuliziaPage : Page
{
    internal CoachDiPagina Coach { get; private set; } = null!;

    // ═══ Coach ═══════════════════════════════════════════════════════════

    private void CreaIlCoach(PuliziaViewModel vm)
    {
        // Legge lo stato per l'istruzione del passo.
        Coach = new CoachDiPagina(
            this, PannelloCoach, Scorrimento, "spazio-pulizia",
            GuidaDellaPulizia.Crea(() => vm.StatoPerIlCoach),
            BersaglioDelPasso)
            .Guarda(vm).SeguiLaPagina();
    }

    /// <summary>
    /// L'elemento della pagina da indicare per ciascun passo del coach.
    /// </summary>
    private (FrameworkElement? principal, FrameworkElement? contextual) BersaglioDelPasso(
        string passo) => passo switch
    {
        "aspetta"   => (null, null),
        "analizza"  => (FasciaStato, null),
        "scegli"    => (TabellaVoci, null),
        "pulisci"   => (BarraAzione, null),
        _           => (null, null),
    };

    private readonly PagineOspitate _ospitate = new();

    public PuliziaPage()
    {
        InitializeComponent();
        var vm = App.Services.GetRequiredService<PuliziaViewModel>();
        DataContext = vm;
        // The coach is created after DataContext is set, because it watches this view model.
        CreaIlCoach(vm);
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Hosted pages are built on Loaded, when CodaSezioni is part of the tree; with Coda empty,
        // nothing is added.
        _ospitate.Costruisci(CodaSezioni, Coda, true);
        _ospitate.Aggancia();

        (DataContext as PuliziaViewModel)?.AnalizzaAllIngresso();
    }

    // ─── Scegli i siti da tenere ──────────────────────────────────────────

    private void OnSitiDaTenere(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PuliziaViewModel vm) return;
        var dlg = new SitiDaTenereWindow(vm.SitiDaScegliere(), SceltePulizia.Correnti.SitiDaTenere)
        {
            Owner = Window.GetWindow(this),
        };
        // The saved sites change only when the dialog is confirmed; closing it in any other way
        // keeps the previous choice.
        if (dlg.ShowDialog() == true) vm.SalvaSitiDaTenere(dlg.Scelti);
    }

    // ─── Apri o chiudi una categoria ──────────────────────────────────────

    private void OnCategoriaClic(object sender, MouseButtonEventArgs e)
    {
        // Clicks that come from a command inside the row are skipped, so a button in the row does
        // not also open or close the category.
        if (sender is not FrameworkElement riga || ClicSullaRiga.DaUnComando(e.OriginalSource, riga)) return;
        // Categories without items do not open.
        if (riga.DataContext is not PuliziaSezione sezione || !sezione.HasVoci) return;
        sezione.ToggleDettagliCommand.Execute(null);
        // Marking the event handled stops the click from also reaching the containers around the
        // row.
        e.Handled = true;
    }

    /// <summary>
    /// Le pagine ospitate in fondo, nel vano CodaSezioni.
    /// </summary>
    internal static readonly (string Proxy, string Titolo, Type Vm)[] Coda = { };
}
