namespace BraleTra.Services.Risoluzioni;

/// <summary>Un dispositivo che usa un certo file di driver, con il pacchetto installato e quello precedente rimasto nel computer.</summary>
public sealed class DispositivoDelDriver
{
    /// <summary>L'ID dell'istanza del dispositivo.</summary>
    public string Id { get; set; } = "";
    public string Nome { get; set; } = "";
    /// <summary>Il file del driver, per esempio nvlddmkm.sys.</summary>
    public string Driver { get; set; } = "";
    /// <summary>Il pacchetto in uso; null se non si legge.</summary>
    public PacchettoDriver? Attuale { get; set; }
    /// <summary>Il pacchetto precedente dello stesso fornitore; null se non c'è.</summary>
    public PacchettoDriver? Precedente { get; set; }
}
