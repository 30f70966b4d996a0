using System;
using System.Collections.Generic;

namespace BraleTra.Services.Recupero;

/// <summary>
/// Un file ritrovato: come si chiamava, dov'era, quanto era grande, e dove stanno sul volume
/// i byte che ne restano. È l'unico risultato che le ricerche passano al resto del recupero.
/// </summary>
public sealed class FileRecuperabile
{
    public string Nome { get; set; } = "";
    /// <summary>La cartella da cui veniva ("\Documenti\Foto"), vuota se non si sa.</summary>
    public string PercorsoOriginale { get; set; } = "";
    public long Dimensione { get; set; }
    /// <summary>Quanti dei byte del file si possono ancora leggere.</summary>
    public long ByteDisponibili { get; set; }
    public DateTime? DataModifica { get; set; }
    public DateTime? DataEliminazione { get; set; }
    /// <summary>Estensione in minuscolo, senza punto.</summary>
    public string Estensione { get; set; } = "";
    /// <summary>Una delle categorie di <see cref="TipiFile"/>.</summary>
    public string Categoria { get; set; } = TipiFile.Altro;
    public OrigineRitrovamento Origine { get; set; }
    public StatoRecupero Stato { get; set; }
    public IntegritaFile Integrita { get; set; }
    public string Nota { get; set; } = "";
    public bool Cartella { get; set; }

    /// <summary>Numero della scheda nella tabella dei file (NTFS), 0 se non c'è.</summary>
    public long RecordFile { get; set; }

    /// <summary>Un file ancora intero sul disco da cui copiarlo (il contenuto nel Cestino).</summary>
    public string FileSorgente { get; set; } = "";

    /// <summary>Il contenuto conservato nella scheda stessa (file piccoli su NTFS).</summary>
    public byte[]? ContenutoResidente { get; set; }

    /// <summary>I pezzi del contenuto sul volume, in ordine.</summary>
    public List<TrattoDati> Tratti { get; } = new();

    /// <summary>Il contenuto non c'è più: al suo posto c'è altro, o solo zeri.</summary>
    public bool ContenutoSvanito { get; set; }
    public bool ContenutoAzzerato { get; set; }
    /// <summary>Il contenuto c'è ma non si sa leggere (cifrato, compresso).</summary>
    public bool ContenutoNonInterpretabile { get; set; }
    /// <summary>L'estensione è stata dedotta dal contenuto, non dal nome.</summary>
    public bool TipoDalContenuto { get; set; }
    /// <summary>Il nome è quello della scheda di servizio, non quello originale.</summary>
    public bool NomePerso { get; set; }
}

/// <summary>Un pezzo del contenuto di un file: dove sta sul volume e quanto è lungo. Un pezzo
/// mancante (un buco) ha solo la lunghezza: al suo posto il file ha degli zeri.</summary>
public sealed class TrattoDati
{
    public TrattoDati(long posizione, long lunghezza)
    {
        Posizione = posizione;
        Lunghezza = lunghezza;
    }

    public long Posizione { get; }
    public long Lunghezza { get; }
    public bool Mancante { get; private init; }

    public static TrattoDati Buco(long lunghezza) => new(-1, lunghezza) { Mancante = true };
}

public enum StatoRecupero
{
    Sconosciuto,
    Recuperabile,
    /// <summary>Se ne legge solo una parte.</summary>
    Parziale,
    /// <summary>C'è, ma non si aprirebbe.</summary>
    Danneggiato,
    /// <summary>Ne resta solo il nome.</summary>
    Sovrascritto,
}

public enum OrigineRitrovamento
{
    /// <summary>Una voce cancellata del file system.</summary>
    VoceCancellata,
    Cestino,
    DalCestino = Cestino,
    /// <summary>Ritrovato per firma nello spazio libero.</summary>
    Firma,
}

public enum IntegritaFile
{
    /// <summary>Non si è potuto stabilire se il file è completo.</summary>
    NonVerificata,
    Sconosciuto = NonVerificata,
    Integro,
    Troncato,
    Illeggibile,
}
