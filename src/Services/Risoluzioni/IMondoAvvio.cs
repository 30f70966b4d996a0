namespace BraleTra.Services.Risoluzioni;

/// <summary>Il computer attorno alla configurazione di avvio: i comandi di Windows, i file, BitLocker.</summary>
public interface IMondoAvvio
{
    EsitoComando Esegui(string exe, string[] argomenti, int millisecondi);
    bool FileEsiste(string percorso);
    long GrandezzaFile(string percorso);
    /// <summary>Lo stato della protezione BitLocker del disco; null se non si legge.</summary>
    int? ProtezioneBitLocker(string disco);
}
