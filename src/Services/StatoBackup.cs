using BraleTra.Services;

namespace BraleTra.Cervello;

/// <summary>
/// Lo stato del backup nella forma che serve all'assistente (<see cref="BackupService.StatoPerLAssistente"/>):
/// se è impostato, da quanti giorni c'è una copia, dove va e chi altro protegge i dati.
/// </summary>
public sealed class StatoBackup
{
    /// <summary>Il backup di BraleTra ha una destinazione e delle cartelle.</summary>
    public bool Configurato { get; set; }
    /// <summary>Il backup automatico è acceso.</summary>
    public bool Automatico { get; set; }
    /// <summary>Giorni dall'ultima copia riuscita, di BraleTra o di un altro programma; -1 se nessuna.</summary>
    public int GiorniDallUltimo { get; set; } = -1;
    public string Destinazione { get; set; } = "";
    public GiudizioDestinazione DoveVaLaCopia { get; set; } = GiudizioDestinazione.NonConfigurata;
    /// <summary>Il programma che protegge i dati al posto di BraleTra; vuoto se nessuno.</summary>
    public string ProtettoDa { get; set; } = "";
    public string FraseProtezione { get; set; } = "";
    /// <summary>I dati sono protetti altrove, ma il backup impostato in BraleTra non riesce.</summary>
    public bool BraleTraInDifetto { get; set; }
    /// <summary>Perché il programma di backup indicato non risulta attivo; vuoto altrimenti.</summary>
    public string MotivoIndicato { get; set; } = "";
    /// <summary>Un altro backup trovato sul computer, detto in una frase.</summary>
    public string AncheAltro { get; set; } = "";
    /// <summary>Perché il backup impostato non ha mai fatto una copia.</summary>
    public string Causa { get; set; } = "";
    /// <summary>Lo stato viene dal conto delle cose (lo stesso giudizio della pagina), non dai soli giorni.</summary>
    public bool DalConto { get; set; }
    public bool FallitoNelConto { get; set; }
    public bool DaGuardareNelConto { get; set; }
    public string FraseDelConto { get; set; } = "";
}
