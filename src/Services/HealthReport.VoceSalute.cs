namespace BraleTra.Services;

/// <summary>Una singola voce di salute per la tabella del report.</summary>
public class VoceSalute
{
    public string Area { get; set; } = "";      // nome (es. "SSD", "HDD")
    /// <summary>
    /// Ok, Warn and Crit are separate counts for one area, and Stato is read as a summary of them.
    /// </summary>
    public int Ok { get; set; }                  // quantita' di ok tracciati (tenuti)
    public int Warn { get; set; }                // quantita' di warn (degradati)
    public int Crit { get; set; }                // quantita' di crit (bloccanti)
    public string Stato { get; set; } = "";     // es. "Perfetto", "Parziale", "Degradato", "Critico"
}
