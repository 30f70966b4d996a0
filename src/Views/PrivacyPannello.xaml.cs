using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BraleTra.Services;
using BraleTra.ViewModels;

namespace BraleTra.Views;

/// <summary>
/// Le tracce del PC, dal quadro della sicurezza. Si legge solo quando
/// si apre.
/// </summary>
public partial class PrivacyPannello : UserControl
{
    public PrivacyPannello()
    {
        InitializeComponent();
    }

    private bool _letto;

    /// <summary>
    /// Si chiama quando la scheda del quadro si sta aprendo.
    /// Legge una volta sola. Se la prima lettura va male, si riprova la
    /// prossima volta che si apre — non resta muto per sempre.
    /// </summary>
    public async void Mostra()
    {
        // The view model is created on the first open, and the collection is subscribed once,
        // together with it.
        if (DataContext is not PrivacyViewModel vm)
        {
            DataContext = vm = new PrivacyViewModel();
            vm.Righe.CollectionChanged += RigheCambiate;
        }
        if (_letto) return;
        // Set before the await so a second open during the read does not start another one.
        _letto = true;
        try { await vm.CaricaAsync(); }
        catch (Exception ex)
        {
            Log.Warn("privacy", "lettura: " + ex.Message);
            _letto = false; // riproverà la prossima volta che si apre
        }
    }

    /// <summary>
    /// Tiene aggiornato il segno su tutte le voci da eliminare.
    /// Ascolta tanto l'elenco quanto ciascuna riga.
    /// </summary>
    private void RigheCambiate(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
            foreach (RigaPrivacy r in e.OldItems.OfType<RigaPrivacy>())
                r.PropertyChanged -= RigaCambiata;
        if (e.NewItems is not null)
            foreach (RigaPrivacy r in e.NewItems.OfType<RigaPrivacy>())
                r.PropertyChanged += RigaCambiata;
        AggiornaTutte();
    }

    private void RigaCambiata(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RigaPrivacy.IsSelected)) AggiornaTutte();
    }

    private void AggiornaTutte()
    {
        if (DataContext is not PrivacyViewModel vm) return;
        int quante = vm.Righe.Count(r => r.IsSelected);
        // Three states: empty list or none selected gives unchecked, all gives checked, some gives
        // null (the indeterminate mark).
        TutteLeVoci.IsChecked = vm.Righe.Count == 0 ? false
            : quante == vm.Righe.Count ? true
            : quante == 0 ? false : null;
    }

    /// <summary>
    /// La casella in cima: spunta quel che è ancora fuori, e se sono
    /// già tutte spuntate le toglie a ogni voce.
    /// </summary>
    private void OnTutteONessuna(object sender, RoutedEventArgs e)
    {
        // Libero false blocks changes to the selection while the view model is busy.
        if (DataContext is not PrivacyViewModel vm || !vm.Libero) return;
        // If even one is unchecked, everything gets checked; only a full selection is cleared.
        bool ce_voce_da_mettere = vm.Righe.Any(r => !r.IsSelected);
        foreach (var r in vm.Righe) r.IsSelected = ce_voce_da_mettere;
        AggiornaTutte();
    }

    /// <summary>
    /// Un clic sulla riga la spunta o la toglie. Il clic su un comando
    /// dentro la riga fa da sé, e la riga non cambia.
    /// </summary>
    private void OnRigaClic(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement el) return;
        // Clicks on a control inside the row are left to that control.
        if (ClicSullaRiga.DaUnComando(e.OriginalSource, el)) return;
        if (DataContext is not PrivacyViewModel vm || !vm.Libero) return;
        if (el.DataContext is not RigaPrivacy r) return;
        r.IsSelected = !r.IsSelected;
        // Handled stops the same click from reaching other handlers further up.
        e.Handled = true;
    }

}
