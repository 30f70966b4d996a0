namespace BraleTra.Services;

/// <summary>Chi attiva il backup impostato a parole dall'assistente: controlla la destinazione, salva e pianifica.</summary>
public interface IAttivatoreBackup
{
    EsitoBackup Attiva(BackupConfig configurazione);
}
