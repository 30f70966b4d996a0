/*
 * Holds the string keys that name each cure, plus one helper that builds the full key for a family
 * taking an argument. Each value is a lowercase area, a dot and a hyphenated action. The constant
 * name and the value do not always share the same area, so the string value is the key and the
 * name is only a handle. The four servizio.* families are listed in
 * CatalogoRisoluzioni.FamiglieConArgomento, and Servizio completes them with a service name.
 */
namespace BraleTra.Services.Risoluzioni;

/// <summary>Le chiavi delle cure; quelle delle famiglie con argomento si compongono con <see cref="Servizio"/>.</summary>
public static class ChiaviRisoluzione
{
    /// <summary>
    /// No value here contains ':', because that is the separator Servizio puts before a service
    /// name.
    /// </summary>
    public const string WindowsUpdateRipristina = "windows-update.ripristina";
    public const string StampaSvuotaCoda = "stampa.svuota-coda";
    public const string ReteRipristina = "rete.ripristina";
    public const string ReteProfondo = "rete.profondo";
    public const string ReteProxyTogli = "rete.proxy-togli";
    public const string ReteHostsPulisci = "rete.hosts-pulisci";
    public const string ReteDnsAutomatico = "rete.dns-automatico";
    public const string ReteIndirizzoAutomatico = "rete.indirizzo-automatico";
    public const string AudioRipara = "audio.ripara";
    public const string StampaRipara = "stampa.ripara";
    public const string StampaRiprendi = "stampa.riprendi";
    public const string UsbRipara = "usb.ripara";
    public const string BluetoothRipara = "bluetooth.ripara";
    public const string VideoRipara = "video.ripara";
    public const string VideoReset = "video.reset";
    public const string TemperaturaChiudi = "temperatura.chiudi";
    public const string EsploraRiavvia = "esplora.riavvia";
    public const string EsploraCache = "esplora.cache";
    public const string RicercaRipara = "ricerca.ripara";
    public const string RicercaRicostruisci = "ricerca.ricostruisci";
    public const string StoreRipara = "store.ripara";
    public const string OraSincronizza = "ora.sincronizza";
    public const string OraImpostazioni = "ora.impostazioni";
    public const string AvvioAlleggerisci = "avvio.alleggerisci";
    public const string AvvioMacchineVirtuali = "avvio.macchine-virtuali";
    public const string LentezzaMettiDaParte = "lentezza.metti-da-parte";
    public const string LentezzaPiano = "lentezza.piano";
    public const string SospensioneTimer = "sospensione.timer";
    public const string SospensioneReteNonSveglia = "sospensione.rete-non-sveglia";
    public const string SchermiImpostazioni = "schermi.impostazioni";
    public const string StampaImpostazioni = "stampa.impostazioni";

    public const string AntivirusAggiornaDefinizioni = "antivirus.aggiorna-definizioni";
    public const string CaratteriCache = "caratteri.cache";
    public const string ReteDnsSvuota = "rete.dns-svuota";
    /// <summary>
    /// The area in the value is sistema, not avvio; renaming the constant leaves the key unchanged.
    /// </summary>
    public const string AvvioRapidoSpegni = "sistema.avvio-rapido-spegni";
    /// <summary>
    /// This key is filed under the spazio area, and the value names no ibernazione area.
    /// </summary>
    public const string IbernazioneTogli = "spazio.ibernazione";
    public const string FirewallPredefinito = "firewall.predefinito";
    public const string DiscoControllo = "disco.controllo";
    public const string StoreRiregistra = "store.riregistra";
    public const string EnergiaRapporto = "energia.rapporto";
    public const string AvvioWindowsRipara = "avvio.windows-ripara";
    public const string ProfiloSalvaCopia = "profilo.salva-copia";
    public const string ProfiloRipara = "profilo.ripara";
    public const string DriverTornaPrecedente = "driver.torna-precedente";
    public const string DriverRimettiNelComputer = "driver.rimetti-nel-computer";
    public const string DriverCercaWindowsUpdate = "driver.cerca-windows-update";
    public const string DriverDaWindowsUpdate = "driver.da-windows-update";
    public const string SchermataBluTornaDriver = "schermata-blu.torna-driver";
    /// <summary>
    /// ErroriTornaDriver and ProgrammaAggiorna are the two entries of
    /// CatalogoRisoluzioni.FamiglieDiDispositivo.
    /// </summary>
    public const string ErroriTornaDriver = "errori.torna-driver";
    public const string AggiornamentiCronologia = "aggiornamenti.cronologia";
    public const string ProgrammaAggiorna = "programma.aggiorna";
    /// <summary>
    /// The value says componente-spento, not add-in.
    /// </summary>
    public const string OutlookAddInSpento = "outlook.componente-spento";
    public const string OutlookCacheRifatta = "outlook.cache-rifatta";
    public const string OneDriveAvvia = "onedrive.avvia";
    public const string OneDriveSblocca = "onedrive.sblocca";
    /// <summary>
    /// RiparazioneEfi.Applica writes this same value as a literal for its VoceCura key, and uses
    /// the separate hyphenated id windows-update-efi for undoing; changing only this constant would
    /// make the two keys differ.
    /// </summary>
    public const string WindowsUpdateEfi = "windows-update.efi";
    public const string WifiRisparmio = "wifi.risparmio";
    public const string SpazioComponenti = "spazio.componenti";
    public const string MicrofonoWebcamRipara = "microfono-webcam.ripara";
    public const string ProcessoCalma = "processo.calma";
    public const string ProcessoChiudi = "processo.chiudi";
    public const string MemoriaRiavviaChiCresce = "memoria.riavvia-chi-cresce";
    public const string BatteriaRapporto = "batteria.rapporto";
    public const string DiscoVerifica = "disco.verifica";
    public const string BackupCopia = "backup.copia";
    public const string BackupSalvataggio = "backup.salvataggio";

    public const string SpazioPulizia = "spazio.pulizia";
    public const string MemoriaDiagnosi = "memoria.diagnosi";
    public const string DispositiviApri = "dispositivi.apri";

    // Famiglie di servizio: la chiave completa aggiunge il nome del servizio (Servizio).
    public const string ServizioAvvia = "servizio.avvia";
    public const string ServizioRiattiva = "servizio.riattiva";
    public const string ServizioRiavvia = "servizio.riavvia";
    public const string ServizioDipendenza = "servizio.dipendenza";
    /// <summary>
    /// Only the four servizio.* keys above are in FamiglieConArgomento; this key and the ones after
    /// it are not listed there.
    /// </summary>
    public const string WindowsUpdateRiattiva = "windows-update.riattiva";
    public const string WindowsUpdateImpostazioni = "windows-update.impostazioni";
    public const string WindowsUpdateSblocca = "windows-update.sblocca";
    /// <summary>
    /// The area is sicurezza, shared with SicurezzaApri, not a bitlocker area.
    /// </summary>
    public const string BitLockerSalvaChiave = "sicurezza.bitlocker-salva";
    public const string WindowsUpdateStrumento = "windows-update.strumento";
    public const string WindowsUpdateProfondo = "windows-update.profondo";
    public const string IntegritaRipara = "integrita.ripara";
    public const string IntegritaSfc = "integrita.sfc";
    public const string IntegritaProcedura = "integrita.procedura";
    public const string SicurezzaApri = "sicurezza.apri";
    public const string AntivirusScansiona = "antivirus.scansiona";
    public const string AntivirusApri = "antivirus.apri";
    public const string PrestazioniRapporto = "prestazioni.rapporto";
    public const string PrestazioniStrumento = "prestazioni.strumento";
    public const string FirewallRiaccendi = "firewall.riaccendi";
    public const string ReteRendiPrivata = "rete.rendi-privata";
    /// <summary>
    /// The area in the value is remoto, not accesso.
    /// </summary>
    public const string AccessoRemotoChiudi = "remoto.chiudi";
    public const string Smb1Spegni = "smb1.spegni";
    public const string PasswordTogliInChiaro = "password.togli-chiaro";
    public const string PasswordApriOpzioni = "password.opzioni";
    public const string BrowserTogliImposte = "browser.togli-imposte";
    public const string DischiTrimAccendi = "dischi.trim-accendi";
    public const string DischiOttimizzazioneAccendi = "dischi.ottimizzazione-accendi";
    public const string DischiOttimizza = "dischi.ottimizza";
    public const string MemoriaTestAlRiavvio = "memoria.test-al-riavvio";
    public const string DnsPiuVeloce = "dns.piu-veloce";
    public const string SistemaRiavvia = "sistema.riavvia";
    public const string SistemaRiavvioAnnulla = "sistema.riavvio-annulla";
    public const string ProgrammiAggiornamenti = "programmi.aggiornamenti";

    /// <summary>
    /// Trims only the name and treats a null name as empty; the family is used as given. For
    /// example, Servizio(ServizioRiavvia, " Spooler ") gives "servizio.riavvia:Spooler", and a null
    /// name leaves just the family followed by the colon.
    /// </summary>
    public static string Servizio(string famiglia, string nome) => famiglia + ":" + (nome ?? "").Trim();
}
