namespace BraleTra.Services.Risoluzioni;

/// <summary>La scheda Wi-Fi e la connessione di adesso, come le dice Windows.</summary>
public sealed class FattiWifi
{
    public bool Letti { get; set; } = true;
    public bool SchedaPresente { get; set; }
    public bool Connesso { get; set; }
    /// <summary>Il nome della rete (SSID).</summary>
    public string Rete { get; set; } = "";
    /// <summary>Il tipo di radio, per esempio 802.11ax.</summary>
    public string Standard { get; set; } = "";
    /// <summary>-1 se non letto.</summary>
    public int SegnalePercento { get; set; } = -1;
    /// <summary>0 se non letto.</summary>
    public int Canale { get; set; }
    /// <summary>La velocità del collegamento con il router; 0 se non letta.</summary>
    public int VelocitaMbps { get; set; }
}

/// <summary>Una volta in cui il Wi-Fi si è staccato da solo.</summary>
public sealed class CadutaWifi
{
    public DateTime Quando { get; set; }
    public string Motivo { get; set; } = "";
}

/// <summary>Il risparmio energetico della scheda Wi-Fi: come lo si legge, per poterlo rimettere.</summary>
public sealed class EnergiaWifi
{
    /// <summary>La chiave della scheda nella classe delle schede di rete.</summary>
    public string ChiaveClasse { get; set; } = "";
    /// <summary>PnPCapabilities della scheda (“Consenti al computer di spegnere il dispositivo”); null se non c'è.</summary>
    public int? Pnp { get; set; }
    /// <summary>Il piano energetico in uso.</summary>
    public string Piano { get; set; } = "";
    /// <summary>Il risparmio della scheda wireless nel piano, a corrente e a batteria.</summary>
    public int CorrenteAlternata { get; set; }
    public int CorrenteContinua { get; set; }
}
