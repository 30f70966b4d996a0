namespace BraleTra.Services;

/// <summary>Il registro di salute di un'unità NVMe (la pagina di log 02h).</summary>
public sealed class SaluteNvme
{
    /// <summary>Il byte dell'avviso critico: ogni bit è un motivo (0x01 riserva, 0x02 temperatura, 0x04 affidabilità, 0x08 sola lettura).</summary>
    public int AvvisoCritico { get; set; }
    public int? TemperaturaC { get; set; }
    /// <summary>La riserva disponibile, in percentuale.</summary>
    public int Riserva { get; set; }
    /// <summary>La soglia della riserva sotto cui l'unità si dichiara in pericolo.</summary>
    public int SogliaRiserva { get; set; }
    /// <summary>La vita consumata dichiarata dall'unità, in percentuale (può passare 100).</summary>
    public int PercentualeUsata { get; set; }
    public long DatiScrittiByte { get; set; }
    public long Accensioni { get; set; }
    public long OreAccensione { get; set; }
    public long ErroriDeiDati { get; set; }
}
