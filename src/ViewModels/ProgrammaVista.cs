using CommunityToolkit.Mvvm.ComponentModel;

namespace BraleTra.ViewModels;

/// <summary>Una riga di «Programmi che si chiudono da soli»: il programma, le tre righe che lo raccontano,
/// e lo stato della ricerca di un aggiornamento o di una riparazione.</summary>
public sealed class ProgrammaVista : ObservableObject
{
    private bool _staCercando;
    private bool _haAggiornamento;
    private string _esitoAggiornamento = "";
    private string _idAggiornamento = "";
    private string _etichettaAggiorna = "";
    private string _daCercareInDisinstallazione = "";

    /// <summary>Il nome del file del programma, come lo scrivono gli eventi.</summary>
    public string Programma { get; init; } = "";
    public string Nome { get; init; } = "";
    public string Prodotto { get; init; } = "";
    public string Produttore { get; init; } = "";
    public string Percorso { get; init; } = "";
    /// <summary>Falso per i programmi di Windows e le app dello Store: non c'è una riparazione da chiedere.</summary>
    public bool PuoRiparare { get; init; }
    public string Riga1 { get; init; } = "";
    public string Riga2 { get; init; } = "";
    public string Riga3 { get; init; } = "";

    /// <summary>Il nome da mostrare: quello in chiaro, altrimenti il file.</summary>
    public string Titolo => !string.IsNullOrWhiteSpace(Nome) ? Nome : Programma;

    public bool StaCercando { get => _staCercando; set => SetProperty(ref _staCercando, value); }
    public bool HaAggiornamento { get => _haAggiornamento; set => SetProperty(ref _haAggiornamento, value); }
    public string EsitoAggiornamento { get => _esitoAggiornamento; set => SetProperty(ref _esitoAggiornamento, value); }
    /// <summary>L'id di winget dell'aggiornamento trovato; vuoto se non ce n'è.</summary>
    public string IdAggiornamento { get => _idAggiornamento; set => SetProperty(ref _idAggiornamento, value); }
    public string EtichettaAggiorna { get => _etichettaAggiorna; set => SetProperty(ref _etichettaAggiorna, value); }
    /// <summary>Il nome da cercare in Disinstallazione quando non c'è una strada per ripararlo.</summary>
    public string DaCercareInDisinstallazione
    {
        get => _daCercareInDisinstallazione;
        set { if (SetProperty(ref _daCercareInDisinstallazione, value)) OnPropertyChanged(nameof(HaDaCercare)); }
    }
    public bool HaDaCercare => DaCercareInDisinstallazione.Length > 0;
}
