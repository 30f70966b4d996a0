/*
 * Turns the gaming profile on or off through the service and shows its current state. Each command
 * runs the service call on a worker thread, puts a message in Avviso when it fails or throws, then
 * clears IsBusy and re-reads the status. IsBusy disables both commands while either one runs.
 * RefreshStatus reads the state off the UI thread when called on the dispatcher and applies only
 * the newest read; otherwise it reads synchronously.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

/// <summary>
/// Modalità Gioco: attiva o disattiva il profilo consigliato.
///
/// Niente conferma preventiva: è un interruttore di una sola cosa.
/// </summary>
public class GamingViewModel : ObservableObject
{
    private readonly GamingModeService _service;
    private bool _isActive;
    private bool _isBusy;
    private AsyncRelayCommand? _activate;
    private AsyncRelayCommand? _deactivate;

    /// <summary>
    /// Numero dell'ultima lettura dello stato partita: il risultato di una
    /// lettura più vecchia viene scartato.
    /// </summary>
    private int _giroDiLettura;

    private string _powerPlanText = "-";
    private string _gameModeText = "-";
    private string _avviso = "";

    public GamingViewModel(GamingModeService service)
    {
        _service = service;
        // Reads the state right away, so the "-" placeholders are replaced once the first read is
        // applied.
        RefreshStatus();
    }

    public bool IsActive
    {
        get => _isActive;
        private set
        {
            if (SetProperty(ref _isActive, value))
            {
                OnPropertyChanged(nameof(IsInactive));
                OnPropertyChanged(nameof(StateText));
            }
        }
    }

    public bool IsInactive => !_isActive;

    public string StateText => _isActive
        ? Loc.T("Profilo Gioco: acceso", "Gaming Profile: on")
        : Loc.T("Profilo Gioco: spento", "Gaming Profile: off");

    public string PowerPlanText
    {
        get => _powerPlanText;
        private set => SetProperty(ref _powerPlanText, value);
    }

    public string GameModeText
    {
        get => _gameModeText;
        private set => SetProperty(ref _gameModeText, value);
    }

    public string Avviso
    {
        get => _avviso;
        private set => SetProperty(ref _avviso, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                // Both commands get their CanExecute from !_isBusy, so they must re-query it
                // whenever busy changes.
                ActivateCommand.NotifyCanExecuteChanged();
                DeactivateCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Created on first access; the same instance is returned afterwards.
    /// </summary>
    public AsyncRelayCommand ActivateCommand => _activate ??= new AsyncRelayCommand(ActivateAsync, () => !_isBusy);
    public AsyncRelayCommand DeactivateCommand => _deactivate ??= new AsyncRelayCommand(DeactivateAsync, () => !_isBusy);

    // SenzaDomanda - Interruttore: "Attiva" e "Disattiva" sono le due facce di
    // un solo interruttore. Chiederne conferma è un passaggio di troppo per
    // ciò che succede - si mette o si toglie il Profilo Gioco.
    [SenzaDomanda(SenzaDomandaAttribute.Perche.Interruttore)]
    private async Task ActivateAsync()
    {
        IsBusy = true;
        Avviso = "";
        try
        {
            // Task.Run keeps the possibly slow service call off the UI thread; a false result
            // means the change did not take effect.
            bool ok = await Task.Run(_service.Activate);
            if (ok)
                CureEventi.Rimisura("lentezza");
            if (!ok)
                Avviso = Loc.T(
                    "Profilo Gioco non attivato: potrebbero servire i permessi di amministratore.",
                    "Gaming Profile not turned on: administrator permissions may be required.");
        }
        catch (Exception ex)
        {
            Avviso = MessaggioDiErrore.PerLUtente("modalita gioco", "l'attivazione", ex);
        }
        finally
        {
            // Runs on success, failure and exception alike, so the commands re-enable and the
            // shown state matches what the service reports.
            IsBusy = false;
            RefreshStatus();
        }
    }

    [SenzaDomanda(SenzaDomandaAttribute.Perche.Interruttore)]
    private async Task DeactivateAsync()
    {
        IsBusy = true;
        Avviso = "";
        try
        {
            bool ok = await Task.Run(_service.Deactivate);
            if (ok)
                CureEventi.Rimisura("lentezza");
            if (!ok)
                Avviso = Loc.T(
                    "Profilo Gioco non disattivato: potrebbero servire i permessi di amministratore.",
                    "Gaming Profile not turned off: administrator permissions may be required.");
        }
        catch (Exception ex)
        {
            Avviso = MessaggioDiErrore.PerLUtente("modalita gioco", "la disattivazione", ex);
        }
        finally
        {
            IsBusy = false;
            RefreshStatus();
        }
    }

    public void RefreshStatus()
    {
        // With no application or dispatcher, or when called from another thread, the state is read
        // synchronously on the caller's thread.
        var ui = System.Windows.Application.Current?.Dispatcher;
        if (ui != null && ui.CheckAccess())
        {
            // Each asynchronous read takes a new ticket. If reads 1 and 2 overlap and 1 finishes
            // last, its ticket no longer matches and its result is dropped.
            int giro = ++_giroDiLettura;
            Task.Run(_service.GetStatus).ContinueWith(t =>
            {
                // The continuation runs on the UI thread through the captured synchronization
                // context. A faulted read is only logged. A cancelled or stale read changes
                // nothing.
                if (t.Status == TaskStatus.RanToCompletion && giro == _giroDiLettura)
                    Applica(t.Result);
                else if (t.Exception != null)
                    Log.Warn("gioco", "stato non letto: " + t.Exception.GetBaseException().Message);
            }, TaskScheduler.FromCurrentSynchronizationContext());
            return;
        }
        Applica(_service.GetStatus());
    }

    private void Applica(GamingStatus s)
    {
        IsActive = s.Active;
        PowerPlanText = s.PowerPlanName;
        GameModeText = s.GameModeOn ? Loc.T("Accesa", "On") : Loc.T("Spenta", "Off");
        // Raised even when IsActive kept its value, so the views bound to IsActive, IsInactive and
        // StateText refresh after every read.
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(IsInactive));
        OnPropertyChanged(nameof(StateText));
    }
}
