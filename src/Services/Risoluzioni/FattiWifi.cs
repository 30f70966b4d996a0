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
    /// <summary>Il risparmio energetico della scheda; null se non letto.</summary>
    public EnergiaWifi? Energia { get; set; }
}

/// <summary>Una volta in cui il Wi-Fi si è staccato da solo.</summary>
public sealed class CadutaWifi
{
    public DateTime Quando { get; set; }
    public string Motivo { get; set; } = "";
}

/// <summary>Il risparmio energetico della scheda Wi-Fi: com'è, e i valori per poterlo rimettere.</summary>
public sealed class EnergiaWifi
{
    public bool Letta { get; set; }
    /// <summary>Windows può spegnere la scheda per risparmiare energia (Gestione dispositivi).</summary>
    public bool SpegnimentoConsentito { get; set; }
    /// <summary>Il piano energetico fa risparmiare la scheda wireless.</summary>
    public bool PianoRisparmia { get; set; }
    /// <summary>La chiave della scheda nella classe delle schede di rete.</summary>
    public string ChiaveClasse { get; set; } = "";
    /// <summary>PnPCapabilities della scheda; null se il valore non c'è.</summary>
    public int? Pnp { get; set; }
    /// <summary>Il piano energetico in uso e il suo risparmio della scheda wireless, a corrente e a batteria.</summary>
    public string Piano { get; set; } = "";
    public int RisparmioCa { get; set; }
    public int RisparmioCc { get; set; }
}
