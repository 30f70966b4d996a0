using BraleTra.Models;

namespace BraleTra.Services.Recupero;

/// <summary>
/// Come lasciare i file recuperati nella cartella di destinazione: se ricostruire le
/// cartelle originali, se includere i file sovrascritti, se scrivere un registro e
/// se verificare l'integrità dopo la copia.
/// </summary>
public sealed class OpzioniRipristino
{
    /// <summary>
    /// When off, recovered files are written without their original folder structure.
    /// </summary>
    public bool RicostruisciCartelle { get; set; }

    /// <summary>
    /// When off, files whose space has already been reused are left out of the copy.
    /// </summary>
    public bool IncludiSovrascritti { get; set; }

    /// <summary>
    /// The log is on by default.
    /// </summary>
    public bool ScriviRegistro { get; set; } = true;
    /// <summary>
    /// Integrity checking after the copy is on by default.
    /// </summary>
    public bool VerificaIntegrita { get; set; } = true;
}

/// <summary>Avanzamento del ripristino: file fatti su quelli previsti, file in corso,
/// byte scritti e percentuale (-1 se non nota).</summary>
public sealed class AvanzamentoRipristino
{
    public int Fatti { get; set; }
    public int Totali { get; set; }
    public string FileCorrente { get; set; } = "";
    /// <summary>
    /// -1 means the percentage isn't known yet.
    /// </summary>
    public double Percentuale { get; set; } = -1;
    public long ByteScritti { get; set; }
}

/// <summary>
/// Risultato complessivo di una passata di recupero: riusciti, parziali, falliti,
/// saltati, con i conteggi per integrità e una riga per file.
/// </summary>
public sealed class EsitoRipristino
{
    public int Riusciti { get; set; }
    public int Parziali { get; set; }
    public int Falliti { get; set; }

    /// <summary>File non copiati.</summary>
    public int Saltati { get; set; }

    public int Integri { get; set; }

    public int Troncati { get; set; }
    public int Illeggibili { get; set; }

    /// <summary>Riusciti ma con il controllo di integrità non eseguito.</summary>
    public int NonVerificati { get; set; }

    public long ByteScritti { get; set; }
    public string CartellaDestinazione { get; set; } = "";
    public string Avviso { get; set; } = "";
    public string Registro { get; set; } = "";

    public IList<RigaEsitoRipristino> Righe { get; } = new List<RigaEsitoRipristino>();
}
