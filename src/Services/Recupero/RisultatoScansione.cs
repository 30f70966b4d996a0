namespace BraleTra.Services.Recupero;

/// <summary>
/// Esito di una ricerca: file trovati, file system riconosciuto e conteggi
/// per stato da mostrare nel riepilogo.
/// </summary>
public sealed class RisultatoScansione
{
    public TipoFilesystem Filesystem { get; set; }
    public bool FilesystemLetto { get; set; }
    public bool Profonda { get; set; }
    public bool UnitaScollegata { get; set; }

    /// <summary>File il cui contenuto non c'è più.</summary>
    public int SenzaContenuto => File.Count(f => f.ContenutoSvanito);

    /// <summary>File il cui contenuto è stato azzerato.</summary>
    public int Azzerati => File.Count(f => f.ContenutoAzzerato);

    /// <summary>File recuperabili e non vuoti.</summary>
    public int Recuperabili => File.Count(f => f.Stato == StatoRecupero.Recuperabile && !FiltriRisultati.Vuoto(f));

    /// <summary>
    /// Counted independently of Stato: an empty file is also counted under its own state, apart
    /// from Recuperabili.
    /// </summary>
    public int Vuoti => File.Count(f => FiltriRisultati.Vuoto(f));

    public int Parziali => File.Count(f => f.Stato == StatoRecupero.Parziale);

    public int Sovrascritti => File.Count(f => f.Stato == StatoRecupero.Sovrascritto);

    /// <summary>
    /// The counts above are computed from this list on every read, so they always match its current
    /// contents.
    /// </summary>
    public IList<FileRecuperabile> File { get; } = new List<FileRecuperabile>();
    public string Avviso { get; set; } = "";
}
