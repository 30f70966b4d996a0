/*
 * Holds the string keys that name skill repair activities, plus the list of keys that belong to
 * the doctor and a membership test over that list. Each key is a compile-time constant, so every
 * comparison of an activity id is made against the same literal text.
 */
namespace BraleTra.Cervello;

/// <summary>
/// Le chiavi delle attività di riparazione degli skill, perché siano le stesse nella proposta,
/// nel registro e nella prova.
/// </summary>
public static class ChiaviRiparazione
{
    /// <summary>
    /// Of this first group, only rete, audio, stampanti and windows-update appear in DelDottore;
    /// sfc, dism, chkdsk, memoria and dispositivi are left out, so EDelDottore returns false for
    /// them.
    /// </summary>
    public const string FileDiSistema = "sfc";
    public const string ImmagineWindows = "dism";
    public const string ControlloDisco = "chkdsk";
    public const string Rete = "rete";
    public const string Audio = "audio";
    public const string Stampanti = "stampanti";
    public const string WindowsUpdate = "windows-update";
    public const string DiagnosiMemoria = "memoria";
    public const string GestioneDispositivi = "dispositivi";

    /// <summary>
    /// Every key declared from here to the end of the class is also listed in DelDottore.
    /// </summary>
    public const string Usb = "usb";
    public const string Bluetooth = "bluetooth";
    public const string Video = "video";
    public const string Temperatura = "temperatura";
    public const string Programmi = "programmi";
    public const string SchermataBlu = "schermata-blu";
    public const string Esplora = "esplora";
    public const string Ricerca = "ricerca";
    public const string Store = "store";
    public const string Ora = "ora";
    public const string AvvioLento = "avvio-lento";
    public const string Sospensione = "sospensione";
    public const string Profilo = "profilo";
    public const string SpazioNascosto = "spazio-nascosto";
    public const string MicrofonoWebcam = "microfono-webcam";
    public const string Connessione = "connessione";
    public const string Processo = "processo";

    public const string Batteria = "batteria";
    public const string Schermi = "schermi";
    public const string Lentezza = "lentezza";
    public const string Disco = "disco";
    public const string Servizi = "servizi";
    public const string Driver = "driver";
    public const string Ram = "ram";
    public const string Wifi = "wifi";

    public const string AvvioSospetto = "avvio-sospetto";

    /// <summary>
    /// I certificati in scadenza.
    /// </summary>
    public const string Certificati = "certificati";
    public const string SicurezzaWindows = "sicurezza-windows";
    public const string Outlook = "outlook";
    public const string OneDrive = "onedrive";
    public const string ReteLenta = "rete-lenta";

    /// <summary>
    /// Le chiavi che appartengono al dottore.
    /// </summary>
    public static readonly string[] DelDottore =
    [
        Rete, Audio, Stampanti, WindowsUpdate,
        Usb, Bluetooth, Video, Temperatura, Programmi, SchermataBlu, Esplora, Ricerca, Store, Ora, AvvioLento,
        Sospensione, Profilo, SpazioNascosto, MicrofonoWebcam, Connessione, Processo,
        Batteria, Schermi, Lentezza, Disco, Servizi, Driver, Ram, Wifi, AvvioSospetto, Certificati, SicurezzaWindows,
        Outlook, OneDrive, ReteLenta,
    ];

    /// <summary>
    /// Linear search with Array.IndexOf, which uses default string equality, so the match is exact
    /// and case-sensitive: "Rete" or " rete" returns false. A null id becomes an empty string,
    /// which no key equals, so it also returns false.
    /// </summary>
    public static bool EDelDottore(string id) => Array.IndexOf(DelDottore, id ?? "") >= 0;
}
