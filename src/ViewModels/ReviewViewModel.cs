/*
 * Runs a review form where the user picks 1 to 5 stars from a fixed list of star items, writes
 * text and a signature, and sends them through the review service. Setting Stars lights the
 * matching items and refreshes the label and the send command's enabled state. IsBusy also
 * refreshes that command. Sending needs at least one star and no send already running. Success
 * sets Sent, and a false result shows an error toast.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Services;
using Avanzamento = BraleTra.Services.Avanzamento;

namespace BraleTra.ViewModels;

public sealed class StellaItem : ObservableObject
{
    private bool _isOn;
    public int Value { get; }
    public bool IsOn { get => _isOn; set => SetProperty(ref _isOn, value); }
    public StellaItem(int value) => Value = value;
    public string Nome => Value == 1 ? Helpers.Loc.T("1 stella", "1 star") : Helpers.Loc.T("{0} stelle", "{0} stars", Value);
}

public sealed class ReviewViewModel : ObservableObject
{
    private readonly IReviewService _reviews;
    private readonly INavigationService _nav;

    public Avanzamento Avanzamento { get; }

    private int _stars;
    private string _testo = "";
    private string _firma = "";
    private bool _isBusy;
    private bool _sent;
    private AsyncRelayCommand? _sendCommand;
    private RelayCommand<object?>? _setStarsCommand;
    private RelayCommand? _notNowCommand;

    public ObservableCollection<StellaItem> Stelle { get; } = new()
    {
        new StellaItem(1), new StellaItem(2), new StellaItem(3), new StellaItem(4), new StellaItem(5)
    };

    public ReviewViewModel(IReviewService reviews, INavigationService nav)
    {
        // Avanzamento is built from this view model's IsBusy property with the "Sending" caption,
        // so it reflects the send in progress.
        Avanzamento = AvanzamentoDaStato.Segui(this, nameof(IsBusy), null,
            Helpers.Loc.T("Invio in corso", "Sending"));
        _reviews = reviews;
        _nav = nav;
    }

    public int Stars
    {
        get => _stars;
        set
        {
            // The value is clamped to 0–5 before storing, so 9 becomes 5 and -2 becomes 0. The
            // follow-up updates run only when the stored value actually changes.
            if (SetProperty(ref _stars, Math.Max(0, Math.Min(5, value))))
            {
                // With 3 stars, items 1–3 are on and items 4–5 are off.
                foreach (var s in Stelle) s.IsOn = s.Value <= _stars;
                OnPropertyChanged(nameof(StarLabel));
                SendCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string StarLabel => _stars switch
    {
        1 => Helpers.Loc.T("Da rivedere", "Needs work"),
        2 => Helpers.Loc.T("Sufficiente", "Fair"),
        3 => Helpers.Loc.T("Buono", "Good"),
        4 => Helpers.Loc.T("Molto buono", "Very good"),
        5 => Helpers.Loc.T("Eccellente", "Excellent"),
        _ => Helpers.Loc.T("Nessun voto", "No rating"),
    };

    public string Testo
    {
        get => _testo;
        set { if (SetProperty(ref _testo, value ?? "")) OnPropertyChanged(nameof(CharCountText)); }
    }
    /// <summary>
    /// The 600 is only shown here; the setter does not limit the text length.
    /// </summary>
    public string CharCountText => _testo.Length + " / 600";

    public string Firma { get => _firma; set => SetProperty(ref _firma, value ?? ""); }

    public bool IsBusy { get => _isBusy; set { if (SetProperty(ref _isBusy, value)) SendCommand.NotifyCanExecuteChanged(); } }
    public bool Sent { get => _sent; set => SetProperty(ref _sent, value); }

    /// <summary>
    /// Accepts a star item, an int or a numeric string from the view. Any other parameter, or a
    /// string that does not parse, leaves Stars unchanged.
    /// </summary>
    public RelayCommand<object?> SetStarsCommand => _setStarsCommand ??= new RelayCommand<object?>(p =>
    {
        if (p is StellaItem s) Stars = s.Value;
        else if (p is int i) Stars = i;
        else if (p is string str && int.TryParse(str, out var v)) Stars = v;
    });

    public AsyncRelayCommand SendCommand => _sendCommand ??= new AsyncRelayCommand(SendAsync, () => Stars >= 1 && !IsBusy);

    public RelayCommand NotNowCommand => _notNowCommand ??= new RelayCommand(() => _nav.Navigate("DashboardPage"));

    private async Task SendAsync()
    {
        // Repeats the can-execute check in case the method runs without it being consulted.
        if (Stars < 1) return;
        IsBusy = true;
        // The finally clears IsBusy even if the service throws, so the command becomes usable
        // again while the exception still propagates.
        try
        {
            var ok = await _reviews.SendAsync(Stars, Testo, Firma);
            if (ok) Sent = true;
            else Helpers.Toast.Show(Helpers.Loc.T("Invio non riuscito: controlla la connessione e riprova.", "Sending failed: check your connection and try again."), Helpers.ToastKind.Error);
        }
        finally { IsBusy = false; }
    }
}
