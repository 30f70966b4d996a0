namespace BraleTra.Services;

/// <summary>
/// I nomi (senza dati) con cui la telemetria registra schermate, azioni, riparazioni e domande. In
/// italiano, come il resto della telemetria. I nomi sono un contratto con chi li legge: non vanno
/// cambiati, e una chiave fuori elenco vale stringa vuota (o "fuori-tema" per le domande).
/// </summary>
public static class NomiTelemetria
{
    // ---- Schermate ---------------------------------------------------------------------------

    public static string Schermata(string chiaveApp) => chiaveApp switch
    {
        // Voci del menù laterale (pagine principali).
        "assistente" => "assistente",
        "stato" => "stato-pc",
        "spazio-pulizia" => "liberare-spazio",
        "velocizza" => "velocizzare",
        "avvio-processi" => "alleggerire-avvio",
        "prest" => "energia-servizi",
        "salute" => "controllo-salute",
        "salute-controllo" => "controllo-salute",
        "backup" => "proteggere-dati",
        "backup-copia" => "proteggere-dati",
        "tutte" => "togliere-programmi",
        "utilita" => "utilita-sistema",
        "updates" => "aggiornare-pc",
        "report" => "report",
        "impostazioni" => "impostazioni",
        "log" => "errori-windows",

        // Navigazioni "profonde": alcuni tab delle pagine Salute e Spazio arrivano con la chiave
        // del tab e si raccolgono sotto un nome a sé.
        "salute-previsione" => "salute-dischi",
        "spazio-disco" => "file-grandi",

        // Le altre pagine
        _ => "",
    };

    // ---- Azioni ------------------------------------------------------------------------------

    public static string Azione(string chiaveSkill) => chiaveSkill switch
    {
        "pulizia" => "pulizia-completa",
        "velocizza" => "ottimizzazione",
        "avvio-leggero" => "avvio-leggero",
        "energia" => "profilo-energia",
        "aggiorna" => "aggiornamenti-winget",
        "processi" => "chiusura-processi",
        "disinstalla" => "disinstallazione",
        "file-grandi" => "analisi-spazio",
        "backup" => "backup-guidato",
        "report" => "report-generato",
        "ripristino" => "punto-ripristino",
        _ => "",
    };

    /// <summary>
    /// Maps a repair id to its fixed telemetry name. An unknown id, including one added to the
    /// catalog but not listed here, gives an empty string, so a new repair stays unnamed until it
    /// is added here.
    /// </summary>
    public static string Riparazione(string id) => id switch
    {
        "sfc" => "riparazione-sfc",
        "dism" => "riparazione-dism",
        "chkdsk" => "riparazione-chkdsk",
        "rete" => "riparazione-rete",
        "audio" => "riparazione-audio",
        "stampanti" => "riparazione-stampanti",
        "windows-update" => "reset-windows-update",
        _ => "",
    };

    // ---- Domande all'Assistente --------------------------------------------------------------

    /// <summary>
    /// Una domanda riconosciuta, senza le parole di chi la fa. Le situazioni che portano a un'azione del
    /// catalogo sono coperte da <see cref="Situazione"/>.
    /// </summary>
    public static string Domanda(string intento) => intento switch
    {
        "lentezza" => "perche-lento",
        "spazio" => "spazio-disco",
        "pulizia" => "pulizia",
        "avvio" => "avvio",
        "memoria" => "memoria",
        "temperatura" => "temperature",
        "disco-salute" => "salute-disco",
        "errori" => "errori-windows",
        "blocchi" => "errori-windows",
        "aggiornamenti" => "aggiornamenti",
        "backup" => "backup",
        "ripristino" => "backup",
        "batteria" => "batteria",
        "hardware" => "hardware",
        "impostazioni" => "impostazioni",
        "stato-impostazioni" => "impostazioni",
        "salute" => "stato-generale",
        "cosa-fare" => "stato-generale",
        "cambiato" => "stato-generale",
        "cosa-sai" => "come-si-fa",
        "capacita" => "come-si-fa",
        "fuori-ambito" => "non-capito",
        "licenza" => "licenza",
        "periferiche" => "hardware",
        "riparazioni" => "errori-windows",
        "cos-e-processo" => "come-si-fa",
        "processi" => "memoria",
        "sicurezza" => "aggiornamenti",
        "velocizza" => "perche-lento",
        "lento-adesso" => "perche-lento",
        "doppioni" or "residui" or "file-grandi" => "spazio-disco",
        "disinstalla" => "impostazioni",
        "file-spariti" => "backup",
        "report" => "stato-generale",
        "gioco" => "come-si-fa",
        "privacy" => "come-si-fa",
        "privacy-windows" => "come-si-fa",
        "garanzie" => "come-si-fa",
        // Le richieste che l'Assistente non misura o non fa finiscono sotto "non capito".
        "non-lo-misuro" => "non-capito",
        "non-lo-faccio" => "non-capito",
        // Il problema com'è percepito
        "schermata-blu" => "errori-windows",
        "sintomo-windows" => "errori-windows",
        "non-ti-ho-aiutato" => "non-capito",
        // Non portano al catalogo e non sono problemi del PC: sono cortesia, e non fanno rumore.
        "consenso" or "saluto" or "rifiuto" or "ringraziamento" or "stop" => "",
        _ => "fuori-tema",
    };

    /// <summary>
    /// La situazione del PC che l'Assistente riconosce. Una chiave fuori elenco vale stringa vuota.
    /// </summary>
    public static string Situazione(string chiaveSituazione) => chiaveSituazione switch
    {
        "poco-spazio" => "disco-quasi-pieno",
        "avvio-pesante" => "troppi-programmi-avvio",
        "memoria-piena" => "memoria-satura",
        "pc-scalda" => "temperature-alte",
        "batteria-poco" => "batteria-consumata",
        "errori-windows" => "errori-ripetuti",
        // senza-backup e "niente da fare" non hanno un nome nel contratto: valgono stringa vuota.
        _ => "",
    };

    /// <summary>
    /// Checks that a name keeps to the contract's shape: 1 to 40 characters, each a lowercase ASCII
    /// letter, a digit or a hyphen. For example "riparazione-sfc" passes, while "Riparazione" and
    /// "" are rejected.
    /// </summary>
    public static bool NomeValido(string nome)
    {
        // A null, an empty string or a name of 41 or more characters fails here, before any
        // character is looked at.
        if (string.IsNullOrEmpty(nome) || nome.Length > 40)
            return false;
        foreach (char c in nome)
        {
            // Uppercase, accented letters, spaces and underscores all fail. The test uses
            // character ranges, so it is the same under every culture.
            if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-'))
                return false;
        }
        // Only reached when every character is in the allowed set.
        return true;
    }
}
