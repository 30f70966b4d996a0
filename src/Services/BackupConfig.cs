namespace BraleTra.Services;

/// <summary>
/// Le impostazioni del backup e l'esito delle ultime corse, in <c>backup.json</c> nella cartella dati.
/// Gli esiti (<see cref="LastResult"/>, <see cref="LastImageResult"/>) si scrivono come
/// <c>esito|dettaglio</c>, con l'esito "ok", "warn" o "fail".
/// </summary>
public sealed class BackupConfig
{
    /// <summary>Dove va la copia: una cartella su un disco (<c>E:\Backup</c>) o in rete (<c>\\NAS\backup</c>).</summary>
    public string TargetPath { get; set; } = "";
    /// <summary>L'utente della cartella di rete.</summary>
    public string Username { get; set; } = "";
    /// <summary>La password della cartella di rete, cifrata per l'utente di Windows (DPAPI).</summary>
    public string ProtectedPassword { get; set; } = "";
    public List<string> Folders { get; set; } = new();

    /// <summary>L'ora del backup automatico, ogni giorno.</summary>
    public int Hour { get; set; } = 12;
    public int Minute { get; set; } = 30;
    /// <summary>Il backup automatico è acceso.</summary>
    public bool Enabled { get; set; }
    /// <summary>Quel che si cancella dal computer resta nella copia.</summary>
    public bool IncrementalOnly { get; set; } = true;
    /// <summary>Prima di sovrascrivere o togliere un file dalla copia, se ne tiene la versione di prima.</summary>
    public bool KeepVersions { get; set; } = true;
    /// <summary>Di quanti backup si tengono le versioni (i giorni del ripristino per data).</summary>
    public int VersionsToKeep { get; set; } = 10;
    /// <summary>Il backup parte quando si collega il disco della destinazione.</summary>
    public bool PartiQuandoSiCollega { get; set; }
    /// <summary>Alla fine il disco si scollega, così un virus non raggiunge la copia.</summary>
    public bool ScollegaAllaFine { get; set; }
    /// <summary>La copia si comprime (NTFS), dove il disco lo permette.</summary>
    public bool Comprimi { get; set; }

    /// <summary>Anche l'immagine di sistema di Windows.</summary>
    public bool IncludeSystemImage { get; set; }
    /// <summary>Dove va l'immagine; vuoto: sul disco della copia dei file.</summary>
    public string ImageTargetPath { get; set; } = "";
    /// <summary>Ogni quanti giorni l'immagine si rifà.</summary>
    public int GiorniImmagine { get; set; } = 7;

    public DateTime? LastRunUtc { get; set; }
    public string LastResult { get; set; } = "";
    public DateTime? LastImageUtc { get; set; }
    public string LastImageResult { get; set; } = "";
    /// <summary>Se l'attività pianificata di Windows risultava registrata all'ultimo controllo.</summary>
    public bool? ScheduledKnown { get; set; }
    /// <summary>La cartella d'origine e il nome che ha nella copia.</summary>
    public Dictionary<string, string> NomiNellaCopia { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>L'ultimo backup dei file riuscito (anche con avvisi).</summary>
    public DateTime? UltimoRiuscitoUtc { get; set; }
    /// <summary>Da quando il backup ha una destinazione e delle cartelle.</summary>
    public DateTime? ConfiguratoDaUtc { get; set; }
    /// <summary>Da quando il backup automatico è registrato in Windows.</summary>
    public DateTime? AutomaticoDaUtc { get; set; }
    /// <summary>I file aperti in un altro programma e saltati nell'ultima corsa.</summary>
    public int SaltatiInUso { get; set; }
    /// <summary>L'ultimo ricontrollo a campione della copia (<see cref="EsitoVerificaBackup.Codifica"/>).</summary>
    public string UltimaVerifica { get; set; } = "";
    public DateTime? UltimaVerificaUtc { get; set; }
}
