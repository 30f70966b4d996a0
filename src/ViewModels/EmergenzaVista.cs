using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

/// <summary>
/// La scia di una riparazione di emergenza, come la disegna la pagina: il passo in corso, le voci
/// fatte, quello che resta da fare a mano e l'esito. La riempie <see cref="CoordinatoreEmergenza"/>.
/// </summary>
public sealed class EmergenzaVista : ObservableObject
{
    private bool _inCorso;
    private bool _visibile;
    private bool _nienteDaFare;
    private bool _haAnnullabili;
    private string _esito = "";
    private string _resto = "";
    private string _passoCorrente = "";
    private string _notaPunto = "";
    private string _esitoAnnulla = "";

    /// <summary>Le voci del resoconto, una per riparazione eseguita.</summary>
    public ObservableCollection<VoceResocontoVista> Voci { get; } = new();

    /// <summary>I problemi che non si sistemano da soli: servono una scelta o un passo a mano.</summary>
    public ObservableCollection<ProblemaEscluso> DaFareAMano { get; } = new();

    /// <summary>La sintesi finale del giro: il punteggio prima e dopo, le voci spuntate.</summary>
    public FinaleRiparaTutto Finale { get; } = new();

    public bool InCorso { get => _inCorso; set => SetProperty(ref _inCorso, value); }
    public bool Visibile { get => _visibile; set => SetProperty(ref _visibile, value); }
    public bool NienteDaFare { get => _nienteDaFare; set => SetProperty(ref _nienteDaFare, value); }
    public bool HaAnnullabili { get => _haAnnullabili; set => SetProperty(ref _haAnnullabili, value); }
    public string PassoCorrente { get => _passoCorrente; set => SetProperty(ref _passoCorrente, value); }
    public string NotaPunto { get => _notaPunto; set => SetProperty(ref _notaPunto, value); }
    public string EsitoAnnulla { get => _esitoAnnulla; set => SetProperty(ref _esitoAnnulla, value); }

    public string Esito
    {
        get => _esito;
        set { if (SetProperty(ref _esito, value)) OnPropertyChanged(nameof(Riepilogo)); }
    }

    /// <summary>La frase su quello che resta da guardare dopo il giro.</summary>
    public string Resto
    {
        get => _resto;
        set { if (SetProperty(ref _resto, value)) OnPropertyChanged(nameof(Riepilogo)); }
    }

    /// <summary>L'esito seguito dal resto, in una riga sola.</summary>
    public string Riepilogo => string.Join(" ", new[] { Esito, Resto }.Where(s => s.Length > 0));

    public int QuantiAMano => DaFareAMano.Count;
    public bool CiSonoDaFareAMano => DaFareAMano.Count > 0;

    /// <summary>Riporta la scia a vuoto prima di un giro nuovo.</summary>
    public void Azzera()
    {
        Voci.Clear();
        DaFareAMano.Clear();
        NienteDaFare = false;
        HaAnnullabili = false;
        Esito = "";
        Resto = "";
        PassoCorrente = "";
        NotaPunto = "";
        EsitoAnnulla = "";
        AggiornaConteggi();
    }

    /// <summary>Avvisa dei conteggi dopo che le liste sono cambiate.</summary>
    public void AggiornaConteggi()
    {
        OnPropertyChanged(nameof(QuantiAMano));
        OnPropertyChanged(nameof(CiSonoDaFareAMano));
    }
}
