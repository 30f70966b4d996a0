using CommunityToolkit.Mvvm.ComponentModel;

namespace BraleTra.ViewModels;

/// <summary>Una voce del resoconto di «Ripara tutto»: cosa si è fatto e com'è andata.</summary>
public sealed class VoceResocontoVista : ObservableObject
{
    private bool _spuntata;

    public string Titolo { get; init; } = "";
    public string Testo { get; init; } = "";
    public bool Riuscita { get; init; }
    /// <summary>L'esito non si è potuto leggere: non si dice né riuscita né no.</summary>
    public bool NonLeggibile { get; init; }
    public bool Annullabile { get; init; }

    /// <summary>La spunta che la sintesi finale mette, una voce per volta.</summary>
    public bool Spuntata { get => _spuntata; set => SetProperty(ref _spuntata, value); }
}
