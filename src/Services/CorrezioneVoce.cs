namespace BraleTra.Services;

/// <summary>Come si corregge una voce della scansione rapida.</summary>
public enum CorrezioneVoce
{
    Nessuna,
    /// <summary>La pulizia dei file che si tolgono senza rischi.</summary>
    PuliziaSicura,
    /// <summary>Le regolazioni di Windows consigliate.</summary>
    Ottimizzazioni,
    /// <summary>Una risoluzione del catalogo, indicata dalla voce.</summary>
    Risoluzione,
}
