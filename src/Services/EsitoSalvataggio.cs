namespace BraleTra.Services;

/// <summary>L'esito di una copia di salvataggio: se è partita, dove, e quanti file dell'origine ci sono davvero.</summary>
public sealed class EsitoSalvataggio
{
    public bool Partita { get; set; }
    /// <summary>Perché non è partita.</summary>
    public string Motivo { get; set; } = "";
    /// <summary>Dove sta la copia, detto in breve.</summary>
    public string Dove { get; set; } = "";
    public int FileNellOrigine { get; set; }
    public int FileSalvati { get; set; }
    public int CartelleIlleggibili { get; set; }
    public List<string> EsempiMancanti { get; set; } = new();
    public int FileMancanti => Math.Max(0, FileNellOrigine - FileSalvati);
    /// <summary>Ogni file delle cartelle è nella copia e ogni cartella si è letta.</summary>
    public bool Completa => Partita && FileMancanti == 0 && CartelleIlleggibili == 0;
}
