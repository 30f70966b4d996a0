using System.Globalization;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Traduce in parole comuni i codici di errore di Windows che compaiono nelle
/// righe del backup (copie e cartelle di rete).
/// </summary>
public static class ErroriDelBackup
{
    // I codici più comuni, in italiano. Quelli senza parola restano come sono:
    // tradurne uno a caso sarebbe peggio di lasciarlo stare.
    private const int AccessoNegato = 5;
    private const int FileNonTrovato = 2;
    private const int PercorsoNonTrovato = 3;
    private const int FileInUso = 32;
    private const int PercorsoDiReteNonTrovato = 53;
    private const int ReteCaduta = 64;
    private const int NomeDiReteNonTrovato = 67;
    private const int TroppeConnessioni = 71;
    private const int PasswordDiReteSbagliata = 86;
    private const int SpazioEsaurito = 112;
    private const int NomeTroppoLungo = 206;
    /// <summary>
    /// Internal rather than private, so other parts of the assembly can test for this code.
    /// </summary>
    internal const int FileTroppoGrande = 223; // ERROR_FILE_TOO_LARGE: chiavetta FAT32
    private const int UnitaNonPronta = 21;
    private const int DispositivoNonCollegato = 1167;
    // Il dispositivo non c'è più: disco scollegato durante la copia.
    private const int DispositivoSparito = 55;

    // Due utenze diverse sulle cartelle di condivisione di uno stesso NAS:
    // Windows apre un solo collegamento per NAS e non ne accetta due insieme.
    private const int DueUtentiSulloStessoNas = 1219;
    private const int LoginDiReteFallito = 1326;
    private const int AccountDisabilitato = 1331;
    private const int PasswordScaduta = 1330;

    /// <summary>Il codice tra parentesi, tradotto — oppure stringa vuota se non
    /// c'è codice o non lo conosciamo.</summary>
    public static string InParoleComuni(string? riga)
    {
        int codice = CodiceDentro(riga);
        // 0 means "no code"; an unknown code also gives the empty string through PerCodice.
        return codice == 0 ? "" : PerCodice(codice);
    }

    /// <summary>Il codice tra parentesi ("(0x5)") — 0 se non c'è.</summary>
    public static int CodiceDentro(string? riga)
    {
        if (string.IsNullOrWhiteSpace(riga)) return 0;
        // The "0x" prefix is matched case-insensitively; only the first parenthesis with that
        // prefix is read.
        int a = riga!.IndexOf("(0x", StringComparison.OrdinalIgnoreCase);
        if (a < 0) return 0;
        int b = riga.IndexOf(')', a);
        if (b < 0) return 0;
        // The text between "(0x" and ")" is parsed; for example "(0x5)" gives 5 and "(0x4C3)"
        // gives 1219.
        string dentro = riga[(a + 3)..b].Trim();
        // Al massimo 8 cifre esadecimali.
        if (dentro.Length == 0 || dentro.Length > 8) return 0;
        return int.TryParse(dentro, NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                out int codice)
            ? codice
            : 0;
    }

    /// <summary>
    /// Codes with no entry give "", so callers can fall back to a generic sentence.
    /// </summary>
    public static string PerCodice(int codice) => codice switch
    {
        PasswordDiReteSbagliata or LoginDiReteFallito or PasswordScaduta or AccountDisabilitato
            => Loc.T("La cartella di rete non è accessibile: l’utente o la password non sono stati accettati. Controlla utente e password del NAS nelle impostazioni del backup.",
                     "The network folder is not accessible: the username or password was not accepted. Check the NAS username and password in the backup settings."),
        DueUtentiSulloStessoNas
            => Loc.T("Windows è già collegato a questo NAS con un altro utente, e non ne accetta due insieme. Chiudi l’altra connessione (o riavvia il computer) e riprova.",
                     "Windows is already connected to this NAS as a different user, and it does not accept two at once. Close the other connection (or restart the computer) and try again."),
        PercorsoDiReteNonTrovato or NomeDiReteNonTrovato
            => Loc.T("La cartella di rete non risponde: il NAS potrebbe essere spento, scollegato o avere un altro indirizzo.",
                     "The network folder is not answering: the NAS may be off, unplugged, or at a different address."),
        ReteCaduta
            => Loc.T("Il collegamento con il NAS è caduto durante la copia. Se è in Wi-Fi, un cavo di rete rende il backup molto più stabile.",
                     "The connection to the NAS dropped during the copy. If it is on Wi-Fi, a network cable makes the backup far more stable."),
        TroppeConnessioni
            => Loc.T("Il NAS non accetta altri collegamenti in questo momento: ha raggiunto il suo limite. Riprova più tardi.",
                     "The NAS is not accepting more connections right now: it has reached its limit. Try again later."),
        AccessoNegato
            => Loc.T("Accesso negato: su questa cartella manca il permesso di leggere o di scrivere. Se è una cartella di sistema, per salvare tutto il computer serve l’Immagine di sistema.",
                     "Access denied: reading or writing in this folder is not allowed. If it is a system folder, the System image saves the whole computer."),
        FileNonTrovato or PercorsoNonTrovato
            => Loc.T("Il percorso non esiste più: la cartella è stata spostata, rinominata o si trova su un disco scollegato.",
                     "The path no longer exists: the folder was moved or renamed, or it is on a disk that is not connected."),
        FileInUso
            => Loc.T("Alcuni file erano aperti in un altro programma e sono stati saltati: vengono ripresi al prossimo backup.",
                     "Some files were open in another program and were skipped: they are picked up at the next backup."),
        SpazioEsaurito
            => Loc.T("Sulla destinazione non c’è più spazio. Libera spazio sul disco o sul NAS, poi riprova.",
                     "There is no space left on the destination. Free some space on the disk or the NAS, then try again."),
        NomeTroppoLungo
            => Loc.T("Alcuni file hanno un percorso troppo lungo per Windows e sono stati saltati: accorcia i nomi delle cartelle o portali più in alto.",
                     "Some files have a path that is too long for Windows and were skipped: shorten the folder names or move them higher up."),
        FileTroppoGrande
            => FraseFileTroppoGrandi(),
        UnitaNonPronta or DispositivoSparito or DispositivoNonCollegato
            => Loc.T("Il disco di backup si è scollegato durante la copia. Ricollegalo e rifai il backup: l'ultimo backup riuscito resta quello di prima.",
                     "The backup drive was disconnected during the copy. Reconnect it and run the backup again: the last successful backup is still the previous one."),
        _ => "",
    };

    /// <summary>La frase per i file più grandi di 4 GB su un disco di backup FAT32.</summary>
    public static string FraseFileTroppoGrandi() => Loc.T("Alcuni file sono più grandi di 4 GB e il disco di backup, in formato FAT32, non li accetta: sono stati saltati. Per salvarli serve un disco in formato NTFS o exFAT (riformattarlo cancella quello che c'è sopra).",
        "Some files are larger than 4 GB and the backup drive, formatted as FAT32, doesn't accept them: they were skipped. To save them you need a drive formatted as NTFS or exFAT (reformatting erases what's on it).");

    /// <summary>Cartella di Windows o disco intero: la si salva con l'Immagine di
    /// sistema, copiandola file per file non si può (ERROR_ACCESS_DENIED).</summary>
    public static string CartellaDaImmagineDiSistema(string cartella) =>
        Loc.T("“{0}”: non si può copiare file per file. " +
        "Se è un disco intero o una cartella protetta di Windows (come Programmi), per salvarla serve l’Immagine di sistema.",
        "“{0}”: it cannot be copied file by file. If it is a whole drive or a protected Windows folder (such as Program Files), use the System image to save it.", cartella);

    /// <summary>Il collegamento alla cartella di rete non è riuscito.</summary>
    public static string ReteNonCollegata(string percorso) =>
        Loc.T("Collegamento a {0} non riuscito. Controlla che il NAS sia acceso e raggiungibile, " +
        "e che utente e password nelle impostazioni del backup siano quelli giusti.",
        "Connection to {0} failed. Check that the NAS is on and reachable, and that the username and password in the backup settings are the right ones.", percorso);

    /// <summary>Le parole del codice, se lo si conosce; altrimenti la frase
    /// generica del collegamento non riuscito.</summary>
    public static string CollegamentoNonRiuscito(string percorso, int codice)
    {
        // Zero or negative codes go straight to the generic connection message.
        string parole = codice > 0 ? PerCodice(codice) : "";
        return parole.Length > 0 ? parole : ReteNonCollegata(percorso);
    }

    public static string CredenzialiDaRiscrivere() =>
        Loc.T("La password del NAS salvata non è più leggibile su questo account di Windows: riscrivila nelle impostazioni del backup.",
        "The saved NAS password can no longer be read under this Windows account: type it again in the backup settings.");
}
