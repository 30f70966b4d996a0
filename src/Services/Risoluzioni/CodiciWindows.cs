namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// I codici di errore che Windows mette negli eventi 7000, 7009 e 7023: dicono
/// perché un servizio non si era avviato. Qui ci sono quelli che sappiamo dire a
/// parole; gli altri si riportano col loro numero.
/// </summary>
public static class CodiciWindows
{
    /// <summary>
    /// The constants are Win32 error codes as they appear in events 7000, 7009 and 7023; InParole
    /// matches on them directly, so changing a value changes which sentence a code gets.
    /// </summary>
    public const int AccessoNegato      = 5;
    public const int ParametroNonValido = 87;
    public const int TempoScaduto       = 1053;   // non ha risposto al comando di partenza in tempo
    public const int GiaInEsecuzione    = 1056;
    public const int Disattivato        = 1058;   // Disabled: non parte neanche a mano
    public const int NonEsiste          = 1060;
    public const int ChiusoDaSolo       = 1067;   // partito e uscito subito
    public const int DipendenzaNonPartita = 1068;
    public const int AccessoAccount     = 1069;   // logon failure: l'account col quale dovrebbe girare

    /// <summary>
    /// Never returned by DaWmi or matched by InParole; a code equal to it falls to the generic
    /// "Windows answered with code" sentence.
    /// </summary>
    public const int Generico = -1;

    /// <summary>
    /// I codici WMI che non hanno un equivalente fra quelli di Windows si portano
    /// sopra questa base, così <see cref="InParole"/> li riconosce e li dice con le
    /// parole di WMI.
    /// </summary>
    public const int BaseWmi = 100000;

    /// <summary>
    /// Maps a WMI service-method return value onto the Windows code with the same meaning, so both
    /// sources share one set of sentences. Example: WMI 14 becomes 1058; WMI 9 has no equivalent
    /// and becomes 100009.
    /// </summary>
    public static int DaWmi(int codiceWmi)
    {
        // WMI 12 and 13 both become 1068. An unlisted WMI code ends up at or above BaseWmi, where
        // InParole recovers it by subtraction.
        return codiceWmi switch
        {
            0  => 0,
            2  => AccessoNegato,
            7  => TempoScaduto,
            10 => GiaInEsecuzione,
            12 => DipendenzaNonPartita,
            13 => DipendenzaNonPartita,
            14 => Disattivato,
            15 => AccessoAccount,
            20 => NonEsiste,
            21 => ParametroNonValido,
            _  => BaseWmi + codiceWmi,
        };
    }

    /// <summary>Le parole per i codici WMI che non hanno un equivalente fra quelli di
    /// Windows; il vuoto per gli altri.</summary>
    private static string ParoleWmi(int codiceWmi)
    {
        // Only WMI codes that DaWmi does not map need words here; any other value gives the empty
        // string, and InParole then reports the bare WMI number.
        return codiceWmi switch
        {
            1  => BraleTra.Helpers.Loc.T("la richiesta non è supportata", "the request isn't supported"),
            3  => BraleTra.Helpers.Loc.T("altri servizi che dipendono da lui sono in esecuzione", "other services that depend on it are running"),
            4  => BraleTra.Helpers.Loc.T("il comando non è valido per questo servizio", "the command isn't valid for this service"),
            5  => BraleTra.Helpers.Loc.T("il servizio non può accettare comandi adesso", "the service can't accept commands right now"),
            6  => BraleTra.Helpers.Loc.T("il servizio non è attivo", "the service isn't active"),
            8  => BraleTra.Helpers.Loc.T("errore sconosciuto", "unknown failure"),
            9  => BraleTra.Helpers.Loc.T("il programma del servizio non si trova", "the service's program can't be found"),
            11 => BraleTra.Helpers.Loc.T("il database dei servizi è bloccato", "the service database is locked"),
            16 => BraleTra.Helpers.Loc.T("il servizio è segnato per la rimozione", "the service is marked for deletion"),
            17 => BraleTra.Helpers.Loc.T("il servizio non è riuscito a mettersi al lavoro", "the service couldn't get its work started"),
            18 => BraleTra.Helpers.Loc.T("dipendenza circolare", "circular dependency"),
            19 => BraleTra.Helpers.Loc.T("nome duplicato", "duplicate name"),
            22 => BraleTra.Helpers.Loc.T("account del servizio non valido", "invalid service account"),
            23 => BraleTra.Helpers.Loc.T("il servizio esiste già", "the service already exists"),
            24 => BraleTra.Helpers.Loc.T("il servizio è già in pausa", "the service is already paused"),
            _  => "",
        };
    }

    /// <summary>
    /// Quello che vuol dire, in una frase. Per il codice 0 il vuoto.
    /// </summary>
    public static string InParole(int codice)
    {
        // Must come before the switch below, or a lifted WMI code would fall to the generic
        // Windows sentence. Example: 100016 gives WMI 16, "marked for deletion".
        if (codice >= BaseWmi)
        {
            string parole = ParoleWmi(codice - BaseWmi);
            return parole.Length > 0
                ? BraleTra.Helpers.Loc.T("la configurazione del servizio ha risposto: {0} (codice WMI {1}).", "the service configuration answered: {0} (WMI code {1}).", parole, codice - BaseWmi)
                : BraleTra.Helpers.Loc.T("la configurazione del servizio ha risposto con il codice WMI {0}.", "the service configuration answered with WMI code {0}.", codice - BaseWmi);
        }
        // Code 0 gives the empty string so a caller can append nothing; every other unknown value
        // still gets a sentence with its number.
        return codice switch
        {
            AccessoNegato       => BraleTra.Helpers.Loc.T("Windows ha negato il permesso (codice 5).", "Windows denied permission (code 5)."),
            TempoScaduto        => BraleTra.Helpers.Loc.T("non ha risposto entro il tempo massimo (codice 1053).", "it didn't answer within the time limit (code 1053)."),
            GiaInEsecuzione     => BraleTra.Helpers.Loc.T("è già in esecuzione (codice 1056).", "it's already running (code 1056)."),
            Disattivato         => BraleTra.Helpers.Loc.T("è disattivato e non può partire (codice 1058).", "it's disabled and can't start (code 1058)."),
            NonEsiste           => BraleTra.Helpers.Loc.T("non esiste su questo computer (codice 1060).", "it doesn't exist on this computer (code 1060)."),
            ChiusoDaSolo        => BraleTra.Helpers.Loc.T("è partito e si è chiuso subito (codice 1067): il difetto è nel programma del servizio.", "it started and closed at once (code 1067): the fault is in the service's own program."),
            DipendenzaNonPartita => BraleTra.Helpers.Loc.T("un servizio da cui dipende non è partito (codice 1068).", "a service it depends on didn't start (code 1068)."),
            AccessoAccount      => BraleTra.Helpers.Loc.T("l'account con cui gira non può accedere (codice 1069).", "the account it runs under can't log on (code 1069)."),
            0                   => "",
            _                   => BraleTra.Helpers.Loc.T("Windows ha risposto con il codice {0}.", "Windows answered with code {0}.", codice),
        };
    }
}
