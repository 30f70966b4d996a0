namespace BraleTra.Services.Risoluzioni;

/// <summary>Microsoft Store su questo computer: se c'è, la sua cache, le installazioni non riuscite.</summary>
public interface IMondoStore
{
    /// <summary>Lo Store è installato per l'utente di adesso.</summary>
    bool StorePresente();
    /// <summary>La cache dello Store: quanti byte e quante voci (file e cartelle) ci sono.</summary>
    (long Byte, int Voci) Cache();
    /// <summary>Le installazioni e gli aggiornamenti di app non riusciti negli ultimi giorni, dal momento dato, con le date.</summary>
    (int Fallite, DateTime? Ultima, List<DateTime> Date) InstallazioniFallite(int giorni, DateTime dal);
    /// <summary>Sposta il contenuto della cache nella cartella data; quante voci.</summary>
    int MettiDaParteLaCache(string cartella);
    /// <summary>Rimette nella cache quello messo da parte nella cartella; quante voci.</summary>
    int RimettiLaCache(string cartella);
    /// <summary>Lo strumento di Microsoft che azzera la cache e riapre lo Store.</summary>
    EsitoComando Wsreset();
    void Aspetta(int millisecondi);
}
