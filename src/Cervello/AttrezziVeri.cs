/*
 * Connects the assistant's skills to the same services the pages use, through the IAttrezzi
 * interface. Each method calls one service or the cure catalog, then reshapes the result into the
 * assistant's own types. Many failures come back as null, -1, false or an error text rather than
 * as exceptions, so the skill can explain them. Catalogo and Registro are set after construction,
 * and the cure methods return null or false until they are. Some calls depend on earlier ones:
 * EseguiRisoluzione fills the Ultimo… properties, and CercaResidui fills the list that
 * RimuoviResidui works from. Several methods block the calling thread on asynchronous service
 * calls until they finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BraleTra.Cervello.Momento;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Cervello;

/// <summary>
/// Gli attrezzi veri: ogni skill arriva qui agli stessi servizi delle pagine (il pulitore, il
/// catalogo delle cure e il loro registro, il disinstallatore, gli aggiornamenti…). Il
/// contenitore dei servizi lo crea, e gli passa il catalogo e il registro delle cure che usano
/// le pagine. Ogni lettura che non riesce restituisce null, e lo skill lo dice.
/// </summary>
public sealed class AttrezziVeri : IAttrezzi
{
    /// <summary>
    /// Each service arrives through the constructor and is used only by the skill methods of its
    /// own section below.
    /// </summary>
    private readonly MotoreRisoluzioni _risoluzioni;
    private readonly CleanupService _pulizia;
    private readonly AppCleanupService _pulizieProgrammi;
    private readonly BrowserCleanupService _pulizieBrowser;
    private readonly BigFilesService _file;
    private readonly UpdateService _aggiornamenti;
    private readonly ProcessService _processi;
    private readonly HardwareInfoService _hardware;
    private readonly HardwareMonitorService _monitor;
    private readonly SystemInfoService _sistema;
    private readonly ReportService _report;
    private readonly AdvancedToolsService _strumenti;
    private readonly RestorePointService _ripristino;
    private readonly BackupService _backup;
    private readonly UninstallerService _disinstallatore;
    private readonly OptimizationService _ottimizzazioni;
    private readonly StartupService _avvio;
    private readonly PowerTuningService _energia;
    private readonly GamingModeService _gioco;
    private readonly DriverDispositiviService _driver;
    private readonly AutomationService _automazioni;
    private readonly ThemeService _tema;
    private readonly ITelemetryService _telemetria;
    private readonly TemperaturaService _temperatura;
    private readonly CrashService _crash;
    private readonly AttivazioneService _attivazione;

    /// <summary>Gli avanzi trovati dall'ultima ricerca, per toglierli per percorso.</summary>
    private List<OrphanCandidate> _avanzi = new();

    /// <summary>
    /// AttivazioneService is optional. When none is passed, a new instance is made, so _attivazione
    /// is never null.
    /// </summary>
    public AttrezziVeri(MotoreRisoluzioni risoluzioni, CleanupService pulizia, AppCleanupService pulizieProgrammi,
        BrowserCleanupService pulizieBrowser, BigFilesService file, UpdateService aggiornamenti, ProcessService processi,
        HardwareInfoService hardware, HardwareMonitorService monitor, SystemInfoService sistema, ReportService report,
        AdvancedToolsService strumenti, RestorePointService ripristino, BackupService backup, UninstallerService disinstallatore,
        OptimizationService ottimizzazioni, StartupService avvio, PowerTuningService energia, GamingModeService gioco,
        DriverDispositiviService driver, AutomationService automazioni, ThemeService tema, ITelemetryService telemetria,
        TemperaturaService temperatura, CrashService crash, AttivazioneService? attivazione = null)
    {
        _risoluzioni = risoluzioni; _pulizia = pulizia; _pulizieProgrammi = pulizieProgrammi; _pulizieBrowser = pulizieBrowser;
        _file = file; _aggiornamenti = aggiornamenti; _processi = processi; _hardware = hardware; _monitor = monitor;
        _sistema = sistema; _report = report; _strumenti = strumenti; _ripristino = ripristino; _backup = backup;
        _disinstallatore = disinstallatore; _ottimizzazioni = ottimizzazioni; _avvio = avvio; _energia = energia;
        _gioco = gioco; _driver = driver; _automazioni = automazioni; _tema = tema; _telemetria = telemetria;
        _temperatura = temperatura; _crash = crash; _attivazione = attivazione ?? new AttivazioneService();
    }

    /// <summary>Il catalogo delle cure delle pagine.</summary>
    public CatalogoRisoluzioni? Catalogo { get; set; }

    /// <summary>Il registro delle cure delle pagine: dice cosa ogni cura ha cambiato.</summary>
    public RegistroCure? Registro { get; set; }

    // ------------------------------------------------------------------ impostazioni

    public List<StatoImpostazione>? LeggiImpostazioni()
    {
        // Reads the live settings object. Nothing is saved here; the method only reports what is
        // set.
        var s = AppSettings.Current;
        string OnOff(bool acceso) => acceso ? "on" : "off";
        // Each setting is reported as "on" or "off". The combined "avvisi" entry is "on" only when
        // all four single alert settings are on, so one alert switched off makes it "off".
        var stati = new List<StatoImpostazione>
        {
            new() { Chiave = "avviso-spazio", Valore = OnOff(s.AvvisoSpazio) },
            new() { Chiave = "avviso-backup", Valore = OnOff(s.AvvisoBackup) },
            new() { Chiave = "avviso-salute", Valore = OnOff(s.AvvisoSalute) },
            new() { Chiave = "avviso-avvio", Valore = OnOff(s.AvvisoAvvio) },
            new() { Chiave = "avvisi", Valore = OnOff(s.AvvisoSpazio && s.AvvisoBackup && s.AvvisoSalute && s.AvvisoAvvio) },
            new() { Chiave = "rete-sicurezza", Valore = OnOff(s.RestorePointBeforeRiskyOps) },
            new() { Chiave = "aggiornamenti-automatici", Valore = OnOff(s.CheckUpdatesOnStart) },
            new() { Chiave = "rapporti-errore", Valore = OnOff(s.CrashReportsEnabled) },
            new() { Chiave = "statistiche", Valore = OnOff(_telemetria.IsEnabled) },
            new() { Chiave = "tema", Valore = ThemeService.Scelta },
            new() { Chiave = "lingua", Valore = Loc.Preference },
        };
        // If Autostart cannot be read, the entry shows "off" and is marked as not changeable, and
        // the reason goes to the user instead of an exception.
        var avvio = new StatoImpostazione { Chiave = "avvio-automatico" };
        try { avvio.Valore = OnOff(Autostart.IsEnabled()); }
        catch (Exception ex) { avvio.Valore = "off"; avvio.Modificabile = false; avvio.PercheNo = MessaggioDiErrore.Motivo("assistente", "avvio automatico", ex); }
        stati.Add(avvio);
        // Both scheduled automations are read the same way. A failure on one only affects its own
        // entry.
        foreach (var (chiave, id) in new[] { ("controllo-salute-automatico", AutomationService.HealthId), ("pulizia-periodica", AutomationService.CleanupId) })
        {
            var pianificata = new StatoImpostazione { Chiave = chiave };
            try { pianificata.Valore = OnOff(_automazioni.Get(id).Enabled); }
            catch (Exception ex) { pianificata.Valore = "off"; pianificata.Modificabile = false; pianificata.PercheNo = MessaggioDiErrore.Motivo("assistente", chiave, ex); }
            stati.Add(pianificata);
        }
        return stati;
    }

    public bool CambiaImpostazione(string chiave, string valore, out string? dubbio)
    {
        dubbio = null;
        var s = AppSettings.Current;
        // Only the exact lowercase "on" switches a setting on. Any other value, including "On",
        // switches it off.
        bool on = valore == "on";
        try
        {
            switch (chiave)
            {
                case "avviso-spazio": s.AvvisoSpazio = on; break;
                case "avviso-backup": s.AvvisoBackup = on; break;
                case "avviso-salute": s.AvvisoSalute = on; break;
                case "avviso-avvio": s.AvvisoAvvio = on; break;
                case "avvisi": s.AvvisoSpazio = s.AvvisoBackup = s.AvvisoSalute = s.AvvisoAvvio = on; break;
                case "rete-sicurezza": s.RestorePointBeforeRiskyOps = on; break;
                case "aggiornamenti-automatici": s.CheckUpdatesOnStart = on; break;
                // Recording that the user made the choice keeps the crash-report setting from
                // being treated as an unset default.
                case "rapporti-errore": s.CrashReportsEnabled = on; s.CrashReportsChosenByUser = true; break;
                // Statistics, theme, language, autostart and the automations save through their
                // own services and return before s.Save(). Only the cases that reach break write
                // AppSettings.
                case "statistiche": _telemetria.IsEnabled = on; return true;
                case "tema": _tema.Change(valore); return true;
                case "lingua":
                    Loc.SetPreference(valore);
                    // The change succeeds, but dubbio tells the assistant to warn that it only
                    // takes effect on the next start.
                    dubbio = Loc.T("la lingua cambia dal prossimo avvio", "the language changes from the next start");
                    return true;
                // Success here is the state actually read back after Set, not merely that Set did
                // not throw.
                case "avvio-automatico":
                    Autostart.Set(on);
                    return Autostart.IsEnabled() == on;
                // Both keys share one branch. The key picks the automation id, and the result of
                // Apply is returned as is.
                case "controllo-salute-automatico":
                case "pulizia-periodica":
                    string id = chiave == "pulizia-periodica" ? AutomationService.CleanupId : AutomationService.HealthId;
                    var config = _automazioni.Get(id);
                    config.Enabled = on;
                    return _automazioni.Apply(id, config);
                default:
                    return false;
            }
            // Reached only by the plain flag cases above. An unknown key has already returned
            // false without saving.
            s.Save();
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from a setter, a service or Save becomes false, with a reason the
            // assistant can show.
            dubbio = MessaggioDiErrore.Motivo("assistente", chiave, ex);
            return false;
        }
    }

    // ------------------------------------------------------------------ riparazioni e dottori

    public string? UltimoEsitoRiparazione { get; private set; } = "";
    /// <summary>
    /// Holds the registry id of the undoable entry written by the last EseguiRisoluzione. It is
    /// empty when the cure wrote none.
    /// </summary>
    public string? UltimaVoceCuraId { get; private set; } = "";
    public bool UltimoEsitoSoloAperta { get; private set; }
    public bool UltimoEsitoServeRiavvio { get; private set; }

    /// <summary>
    /// Returns null for a key the catalog does not know. The label prefers the cure's button text
    /// and falls back to its general label when that text is empty.
    /// </summary>
    public SchedaCura? SchedaDellaCura(string chiave)
    {
        var r = Catalogo?.Trova(chiave);
        if (r == null) return null;
        return new SchedaCura
        {
            Chiave = r.Chiave,
            Titolo = r.Titolo,
            Etichetta = r.Pulsante.Length > 0 ? r.Pulsante : r.Etichetta,
            Conferma = r.TestoDellaConferma(),
            Durata = r.Durata,
            Porta = r.Modo == ModoRisoluzione.Porta,
            Esegue = r.Modo == ModoRisoluzione.Esegue,
            Reversibile = r.Reversibile,
            NonSiAnnulla = r.NonSiAnnulla,
        };
    }

    /// <summary>
    /// Esegue la cura come la esegue la pagina, già confermata dal passo giallo: il punto di
    /// ripristino, il tempo massimo e la rilettura del risultato restano quelli del motore delle cure.
    /// </summary>
    public bool EseguiRisoluzione(string chiave)
    {
        // All four results are cleared first, so an unknown key or a failure leaves no values from
        // the previous cure.
        UltimoEsitoRiparazione = "";
        UltimaVoceCuraId = "";
        UltimoEsitoSoloAperta = false;
        UltimoEsitoServeRiavvio = false;
        var r = Catalogo?.Trova(chiave);
        if (r == null) return false;
        // The ids already in the registry are recorded before the cure runs, so the entry it adds
        // can be told apart afterwards.
        var prima = new HashSet<string>((Registro?.Elenco() ?? new List<VoceCura>()).Select(v => v.Id));
        // Applica runs on the thread pool and this thread waits for it. giaConfermata skips the
        // confirmation the assistant already asked for; puntoGiaFatto false lets the engine make
        // its own restore point.
        var esito = Task.Run(() => _risoluzioni.Applica(r, null, giaConfermata: true, puntoGiaFatto: false)).GetAwaiter().GetResult();
        UltimoEsitoRiparazione = esito.Testo ?? "";
        UltimoEsitoSoloAperta = esito.Stato == StatoEsito.Aperta;
        UltimoEsitoServeRiavvio = esito.ServeRiavvio;
        // La voce del registro che questa cura ha scritto è quella che la annulla.
        var nuova = Registro?.Elenco().FirstOrDefault(v => !prima.Contains(v.Id) && v.Annullabile);
        UltimaVoceCuraId = nuova?.Id ?? "";
        return esito.Riuscita;
    }

    /// <summary>Le riparazioni di fondo (file di sistema, immagine, disco, memoria, dispositivi) sono cure del catalogo.</summary>
    public bool EseguiRiparazione(string id) => EseguiRisoluzione(id switch
    {
        ChiaviRiparazione.FileDiSistema => "integrita.sfc",
        ChiaviRiparazione.ImmagineWindows => "integrita.procedura",
        ChiaviRiparazione.ControlloDisco => "disco.controllo",
        ChiaviRiparazione.DiagnosiMemoria => "memoria.diagnosi",
        ChiaviRiparazione.GestioneDispositivi => "dispositivi.apri",
        _ => id ?? "",
    });

    /// <summary>
    /// Looks only at the first entry Elenco returns for that key. It is true only when that entry
    /// exists and is undoable.
    /// </summary>
    public bool UltimaCuraAnnullabile(string chiave) =>
        Registro?.Elenco().FirstOrDefault(v => v.Chiave == chiave) is { Annullabile: true };

    public bool AnnullaCura(string idVoce, out string dettaglio)
    {
        dettaglio = "";
        // A missing entry and a missing catalog give the same "no longer there" message.
        var voce = Registro?.Trova(idVoce);
        if (voce == null || Catalogo == null) { dettaglio = Loc.T("la voce non c'è più", "the entry is no longer there"); return false; }
        // If Annulla returns null, the undo counts as failed with an empty detail.
        var esito = Catalogo.Annulla(voce);
        dettaglio = esito?.Testo ?? "";
        return esito?.Riuscita ?? false;
    }

    /// <summary>
    /// Without a catalog there are no doctors to ask, so the result is null.
    /// </summary>
    public DiagnosiDelDottore? DiagnosiDottore(string id)
    {
        var c = Catalogo;
        if (c == null) return null;
        // Each repair key is mapped to its doctor's Rileva. An unknown key yields null and so a
        // null result.
        DiagnosiGuaio? d = id switch
        {
            ChiaviRiparazione.Rete => c.DottoreRete.Rileva(),
            ChiaviRiparazione.Audio => c.DottoreAudio.Rileva(),
            ChiaviRiparazione.Stampanti => c.DottoreStampa.Rileva(),
            ChiaviRiparazione.WindowsUpdate => c.DottoreWindowsUpdate.Rileva(),
            ChiaviRiparazione.Usb => c.DottoreUsb.Rileva(),
            ChiaviRiparazione.Bluetooth => c.DottoreBluetooth.Rileva(),
            ChiaviRiparazione.Video => c.DottoreVideo.Rileva(),
            ChiaviRiparazione.Temperatura => c.DottoreTemperatura.Rileva(),
            ChiaviRiparazione.Programmi => c.DottoreApp.Rileva(),
            ChiaviRiparazione.SchermataBlu => c.DottoreSchermataBlu.Rileva(),
            ChiaviRiparazione.Esplora => c.DottoreEsplora.Rileva(),
            ChiaviRiparazione.Ricerca => c.DottoreRicerca.Rileva(),
            ChiaviRiparazione.Store => c.DottoreStore.Rileva(),
            ChiaviRiparazione.Ora => c.DottoreOra.Rileva(),
            ChiaviRiparazione.AvvioLento => c.DottoreAvvioLento.Rileva(),
            ChiaviRiparazione.Sospensione => c.DottoreSospensione.Rileva(),
            ChiaviRiparazione.Profilo => c.DottoreProfilo.Rileva(),
            ChiaviRiparazione.SpazioNascosto => c.DottoreSpazioNascosto.Rileva(),
            ChiaviRiparazione.MicrofonoWebcam => c.DottoreMicrofonoWebcam.Rileva(),
            ChiaviRiparazione.Connessione => c.DottoreConnessione.Rileva(),
            ChiaviRiparazione.Processo => c.DottoreProcesso.Rileva(),
            ChiaviRiparazione.Batteria => c.DottoreBatteria.Rileva(),
            ChiaviRiparazione.Schermi => c.DottoreSchermi.Rileva(),
            ChiaviRiparazione.Lentezza => c.DottoreLentezza.Rileva(),
            ChiaviRiparazione.Disco => c.DottoreDisco.Rileva(),
            ChiaviRiparazione.Servizi => c.DottoreServizi.Rileva(),
            ChiaviRiparazione.Driver => c.DottoreDriver.Rileva(),
            ChiaviRiparazione.Ram => c.DottoreMemoria.Rileva(),
            ChiaviRiparazione.Wifi => c.DottoreWifi.Rileva(),
            ChiaviRiparazione.AvvioSospetto => c.DottoreAvvioSospetto.Rileva(),
            ChiaviRiparazione.Certificati => c.DottoreCertificati.Rileva(),
            ChiaviRiparazione.SicurezzaWindows => c.DottoreSicurezzaWindows.Rileva(),
            ChiaviRiparazione.Outlook => c.DottoreOutlook.Rileva(),
            ChiaviRiparazione.OneDrive => c.DottoreOneDrive.Rileva(),
            ChiaviRiparazione.ReteLenta => c.DottoreReteLenta.Rileva(),
            _ => null,
        };
        if (d == null) return null;
        // A recommended cure counts only if the catalog can find it. Otherwise all cure fields
        // stay empty.
        var cura = d.CuraConsigliata.Length > 0 ? c.Trova(d.CuraConsigliata) : null;
        // CausaFuori is true as soon as any signal names a cause outside the computer. Signals
        // read "Titolo: Dettaglio", or just the title when the detail is empty.
        return new DiagnosiDelDottore
        {
            Letta = d.Letta,
            APosto = d.APosto,
            CausaFuori = d.Segnali.Any(s => s.FuoriDalComputer.Length > 0),
            Spiegazione = d.Spiegazione,
            Segnali = d.Segnali.Select(s => s.Dettaglio.Length > 0 ? s.Titolo + ": " + s.Dettaglio : s.Titolo).ToList(),
            CuraChiave = cura != null ? d.CuraConsigliata : "",
            CuraTitolo = cura != null ? (d.EtichettaCura.Length > 0 ? d.EtichettaCura : cura.Titolo) : "",
            CuraConferma = cura?.TestoDellaConferma() ?? "",
            CuraAnnullabile = cura != null && !cura.NonSiAnnulla,
            ServeRiattivare = d.ServeRiattivare,
        };
    }

    /// <summary>
    /// Elevation is needed exactly when the process is not already running elevated.
    /// </summary>
    public bool ServonoPermessiDiAmministratore() => !BraleTra.Controls.AvvisoAmministratore.Elevato;

    // ------------------------------------------------------------------ misure

    public MisureAdesso? LeggiMisure(Misure sensori)
    {
        var m = new MisureAdesso();
        // Each flag fills only its own fields. Fields for flags not asked for keep their
        // MisureAdesso defaults.
        if (sensori.HasFlag(Misure.Consumi))
        {
            // The same top five processes are ordered twice, once by CPU and once by memory, so
            // the two lists may differ in order.
            var top = _sistema.GetTopProcesses(5, withCpu: true);
            foreach (var p in top.OrderByDescending(p => p.CpuPercent)) m.CpuElenco.Add((p.Name, p.CpuPercent));
            foreach (var p in top.OrderByDescending(p => p.MemoryMB)) m.RamElenco.Add((p.Name, p.MemoryMB));
            // The "top" values are the first item of each ordering and stay unset when no process
            // was returned.
            if (m.CpuElenco.Count > 0) { m.CpuTopNome = m.CpuElenco[0].Item1; m.CpuTopPercento = m.CpuElenco[0].Item2; }
            if (m.RamElenco.Count > 0) { m.RamTopNome = m.RamElenco[0].Item1; m.RamTopMb = m.RamElenco[0].Item2; }
            var memoria = GC.GetGCMemoryInfo();
            if (memoria.TotalAvailableMemoryBytes > 0)
            {
                // 1073741824 is 2^30, so byte counts become GiB.
                m.RamTotaleGb = memoria.TotalAvailableMemoryBytes / 1073741824d;
                // Free memory is total minus memory load, floored at zero. For example, 16 GiB
                // total with 12 GiB load gives 4.
                m.RamLiberaGb = Math.Max(0, memoria.TotalAvailableMemoryBytes - memoria.MemoryLoadBytes) / 1073741824d;
            }
        }
        if (sensori.HasFlag(Misure.Temperatura))
        {
            var t = _temperatura.Leggi();
            if (t.CpuMisurata) m.TemperaturaCpu = t.CpuGradi;
            if (t.GpuMisurata) m.TemperaturaGpu = t.GpuGradi;
            m.VentolaGiri = t.VentolaGiri;
            m.TemperaturaSpiegazione = t.Spiegazione;
        }
        if (sensori.HasFlag(Misure.Spazio))
        {
            // The disk measured is the one holding the system directory. "C:\\" is used only when
            // its root cannot be read.
            var disco = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\");
            if (disco.IsReady)
            {
                m.SpazioGbLiberi = disco.AvailableFreeSpace / 1073741824d;
                m.SpazioGbTotali = disco.TotalSize / 1073741824d;
            }
        }
        if (sensori.HasFlag(Misure.Batteria))
        {
            var b = _sistema.GetBatteryInfo();
            m.BatteriaPresente = b.HasBattery;
            m.BatteriaSpiegazione = b.HasBattery ? b.Status : "";
        }
        if (sensori.HasFlag(Misure.Crash))
        {
            // Crashes are read over 7 days. Totals are filled only when the reading actually
            // succeeded.
            var c = _crash.Leggi(7);
            if (c.Misurato) { m.CrashTotali = c.Totale; m.CrashGiorni = c.GiorniGuardati; }
        }
        if (sensori.HasFlag(Misure.Attivazione))
            (m.WindowsAttivo, m.AttivazioneSpiegazione) = _attivazione.Leggi();
        if (sensori.HasFlag(Misure.Errori))
        {
            // A negative count means the log could not be read, so ErroriQuanti is left unset.
            int errori = EventLogService.ErroriDellaSettimana();
            if (errori >= 0) m.ErroriQuanti = errori;
        }
        // Both the suspicious-program check and the startup check need the same list of programs
        // started with Windows.
        if (sensori.HasFlag(Misure.Sospetti) || sensori.HasFlag(Misure.Accensione))
            m.ProgrammiAllAvvio = _avvio.GetStartupItems().Select(i => i.NomeVisibile).ToList();
        return m;
    }

    public List<(string, string)>? LeggiHardware(string chiave)
    {
        // An unknown key or a section the hardware service did not return both give null.
        var voce = MappaHardware.Pezzi.FirstOrDefault(v => v.Chiave == chiave);
        if (voce == null) return null;
        var sezione = _hardware.GetAllInfo().FirstOrDefault(s => s.Chiave == voce.Sezione);
        if (sezione == null) return null;
        var righe = new List<(string, string)>();
        // Le etichette della voce, nel loro ordine; senza etichette, tutta la sezione.
        IEnumerable<HardwareDetail> dettagli = voce.Etichette.Length > 0
            ? voce.Etichette.Select(e => sezione.Details.FirstOrDefault(d => d.Chiave == e)).Where(d => d != null)!
            : sezione.Details;
        // A main detail, when named and present, comes first. Otherwise, only for sections without
        // chosen labels, the section subtitle is shown as the model.
        if (voce.Principale.Length > 0 && sezione.Details.FirstOrDefault(d => d.Chiave == voce.Principale) is { } principale)
            righe.Add((principale.Label, principale.Value));
        else if (voce.Etichette.Length == 0 && !string.IsNullOrWhiteSpace(sezione.Subtitle))
            righe.Add((Loc.T("Modello", "Model"), sezione.Subtitle));
        // Rows are deduplicated by label, so the main detail or a repeated label appears only
        // once.
        foreach (var d in dettagli)
            if (!righe.Any(r => r.Item1 == d.Label)) righe.Add((d.Label, d.Value));
        return righe;
    }

    public DriverLetti? LeggiDriver()
    {
        // The current time and 3 are passed to the driver reader. If it has nothing to return, the
        // result is null.
        var d = _driver.Leggi(DateTime.Now, 3);
        if (d == null) return null;
        // Dates are shown as month and year, in the culture chosen for dates.
        string Data(DateTime data) => data.ToString(Loc.FormatoData("MMMM yyyy"), Loc.CulturaDelleDate);
        return new DriverLetti
        {
            Misurato = d.Misurato,
            Totale = d.Totale,
            Controllati = d.Controllati,
            SogliaAnni = d.SogliaAnni,
            Spiegazione = d.Spiegazione,
            SoloDriverDiWindows = new List<string>(d.ComponentiSenzaDriverDelProduttore),
            DaControllare = d.DaControllare.Select(g => new VoceDriverDaControllare
            {
                Categoria = g.Categoria,
                ConArticolo = g.Componente.Length > 0 ? g.Componente : g.Categoria,
                Produttori = string.Join(", ", g.Produttori),
                Data = Data(g.Data),
                DataPiuRecente = Data(g.DataPiuRecente),
                Anni = g.Anni,
                Quanti = g.Quanti,
                Dispositivi = g.Voci.Select(v => v.Dispositivo).ToList(),
                Pagina = g.Pagina,
                DoveCercare = g.DoveCercare,
            }).ToList(),
        };
    }

    public bool ApriPaginaDriver(string pagina) => ApriNelBrowser(pagina);

    /// <summary>
    /// The observation runs for the given seconds with the system disk's type, reports progress
    /// through parlo and stops on annulla.
    /// </summary>
    public FinestraOsservata? OsservaIlMomento(int secondi, IProgress<string> parlo, CancellationToken annulla) =>
        new OsservatoreMomento().Osserva(new OpzioniOsservazione { Secondi = secondi, TipoDiscoSistema = TipoDisco.DelDiscoDiSistema() }, parlo, annulla);

    /// <summary>Il verdetto di «che sta succedendo adesso» va al dottore della lentezza, come quello della pagina.</summary>
    public void RicordaIlMomento(VerdettoMomento verdetto, FinestraOsservata finestra) =>
        Catalogo?.DottoreLentezza.GuardaAdesso(() => finestra);

    // ------------------------------------------------------------------ spazio

    public RilevazionePulizia? MisuraPulizia(CancellationToken annulla)
    {
        try
        {
            // Uses a measurement that was just taken, or measures now. Cancellation is rethrown
            // below, while any other error becomes Errore.
            var vivo = InventarioPulizia.MisuraAdessoOPrendiQuellaAppenaFatta(_pulizia, _pulizieProgrammi, _pulizieBrowser, out _, annulla);
            var f = vivo?.Fotografia;
            // No snapshot means no figures to give, so the result says the measurement didn't
            // arrive instead of returning null.
            if (f == null) return new RilevazionePulizia { Errore = Loc.T("la misura non è arrivata", "the measurement didn't arrive") };
            return new RilevazionePulizia
            {
                Riuscita = true,
                BytePredefiniti = f.BytePredefiniti,
                ByteCestino = f.ByteCestino,
                ByteTotaleComeSchermata = f.ByteTotali,
                Categorie = new List<VoceCategoria>(f.Voci),
            };
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return new RilevazionePulizia { Errore = ex.Message }; }
    }

    public EsitoPulizia? EseguiPulizia(List<string> categorie, CancellationToken annulla)
    {
        // A snapshot fresh enough for the page is reused. Only when there is none is a new
        // measurement made, which may still give null.
        var vivo = InventarioPulizia.PrendiLaVivaSeFresca(InventarioPulizia.FreschezzaPerLaPagina)
                   ?? InventarioPulizia.MisuraAdessoOPrendiQuellaAppenaFatta(_pulizia, _pulizieProgrammi, _pulizieBrowser, out _, annulla);
        if (vivo == null) return null;
        // Only system categories whose names match the requested ones exactly, case-sensitively,
        // are cleaned. A null list cleans nothing.
        var scelte = new HashSet<string>(categorie ?? new List<string>(), StringComparer.Ordinal);
        var sistema = vivo.Sistema.Where(c => scelte.Contains(c.Name)).ToList();
        // Free space is read before and after, so the space actually freed can be measured rather
        // than estimated.
        double prima = GbLiberiDiSistema();
        // The cleaning job is opened before Clean and closed on every path below, with success,
        // failure or "already running".
        var lavoro = _pulizia.IniziaLaPulizia("assistente");
        CleanupResult esito;
        try { esito = _pulizia.Clean(sistema); }
        catch (Exception ex)
        {
            // An exception closes the job as failed, using the exception text as its reason.
            CleanupService.FinisciLaPulizia(lavoro, false, ex.Message);
            return new EsitoPulizia { Errore = ex.Message };
        }
        // A cleaning already in progress elsewhere closes this job as unsuccessful and returns the
        // "already running" message.
        CleanupService.FinisciLaPulizia(lavoro, !esito.GiaInCorso, null);
        if (esito.GiaInCorso) return new EsitoPulizia { Errore = CleanupService.FraseGiaInCorso };
        double dopo = GbLiberiDiSistema();
        // Freed bytes are the measured change in free space when both readings worked, floored at
        // zero. For example, 50.0 to 51.5 GB gives 1610612736 bytes. If either reading was -1, the
        // service's own count is used.
        var fatto = new EsitoPulizia
        {
            Riuscita = true,
            ByteTolti = esito.BytesFreed,
            ByteLiberati = prima >= 0 && dopo >= 0 ? Math.Max(0, (long)((dopo - prima) * 1073741824d)) : esito.BytesLiberatiDavvero,
            FileCancellati = esito.FilesDeleted,
            FileSaltati = esito.FilesSkipped,
            Intero = esito,
        };
        // Programs that were open during cleaning are reported so the assistant can mention them.
        fatto.ProgrammiAperti.AddRange(esito.ProgrammiAperti);
        return fatto;
    }

    public double GbLiberiDiSistema()
    {
        try
        {
            var disco = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\");
            // -1 means "not measured", both for a drive that isn't ready and for any exception.
            // Callers check for a negative value.
            return disco.IsReady ? disco.AvailableFreeSpace / 1073741824d : -1;
        }
        catch { return -1; }
    }

    public List<FileGrande>? FileGrandi(int quanti, CancellationToken annulla)
    {
        // Only the user profile folder is scanned, asking the service for the largest quanti
        // files.
        var r = _file.Scan(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), largestCount: quanti, ct: annulla);
        // A file without a known last-write time gets an empty date rather than a default date.
        return r.Largest.Take(quanti).Select(f => new FileGrande
        {
            Nome = f.Name,
            Percorso = f.FullPath,
            Byte = f.SizeBytes,
            UltimaModifica = f.LastWrite == default ? "" : f.LastWrite.ToString(Loc.FormatoData("d MMMM yyyy"), Loc.CulturaDelleDate),
        }).ToList();
    }

    public RilevazioneDoppioni? CercaDoppioni(int gruppi, CancellationToken annulla)
    {
        string dove = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        try
        {
            // The same scanner is used without a count limit, and its duplicate groups are read.
            var r = _file.Scan(dove, ct: annulla);
            // Groups are sorted by wasted bytes and cut to the requested number. The first file of
            // each group is the one named, and the rest go in Altre.
            return new RilevazioneDoppioni
            {
                Riuscita = true,
                Dove = dove,
                FileGuardati = r.FilesScanned,
                GruppiTotali = r.GroupsFound,
                ByteSprecatiTotali = r.WastedBytesTotal,
                Gruppi = r.Groups.OrderByDescending(g => g.WastedBytes).Take(gruppi).Select(g => new GruppoDoppi
                {
                    Nome = g.Files.Count > 0 ? Path.GetFileName(g.Files[0].FullPath) : "",
                    Percorso = g.Files.Count > 0 ? g.Files[0].FullPath : "",
                    Byte = g.SizeBytes,
                    ByteSprecati = g.WastedBytes,
                    Altre = g.Files.Skip(1).Select(f => f.FullPath).ToList(),
                }).ToList(),
            };
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return new RilevazioneDoppioni { Errore = ex.Message, Dove = dove }; }
    }

    public RilevazioneCestino? GuardaNelCestino(CancellationToken annulla)
    {
        // Every ready fixed drive is searched, so removable and network drives are skipped.
        var unita = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName);
        // Newest deletion comes first. Entries with no deletion date sort last because they count
        // as DateTime.MinValue.
        var recenti = new BraleTra.Services.Recupero.ServizioCestino().LeggiTutte(unita, annulla)
            .OrderByDescending(v => v.DataEliminazione ?? DateTime.MinValue).ToList();
        return new RilevazioneCestino
        {
            Riuscita = true,
            Quanti = recenti.Count,
            PrimiNomi = recenti.Take(5).Select(v => v.Nome).ToList(),
            PiuRecente = recenti.Count > 0 ? recenti[0].Nome : "",
        };
    }

    public RilevazioneResidui? CercaResidui(CancellationToken annulla)
    {
        OrphanScanResult r;
        try { r = _strumenti.ScanOrphans(); }
        catch (Exception ex) { return new RilevazioneResidui { Errore = ex.Message }; }
        // The candidates are kept so that RimuoviResidui can act only on items found by this scan.
        _avanzi = r.Candidates.ToList();
        return new RilevazioneResidui
        {
            Riuscita = true,
            Voci = _avanzi.Select(o => new VoceResiduo
            {
                Percorso = o.Path,
                Programma = o.RelatedProgram,
                Tipo = o.Type == "Folder" ? Loc.T("Cartella", "Folder") : Loc.T("Chiave di registro", "Registry key"),
                Byte = o.SizeBytes,
                Confidenza = o.Confidence,
            }).ToList(),
        };
    }

    public EsitoResidui? RimuoviResidui(List<string> percorsi)
    {
        // Only paths that were in the last scan are removed. Any other path is ignored, and
        // nothing is removed before a scan.
        var scelti = _avanzi.Where(o => percorsi.Contains(o.Path)).ToList();
        var esito = new EsitoResidui { Riuscita = true };
        foreach (var o in scelti)
        {
            if (_strumenti.RemoveOrphan(o)) { esito.Rimossi++; esito.ByteLiberati += Math.Max(0, o.SizeBytes); }
            else esito.Falliti++;
        }
        // Success means at least one removal, or that nothing matched. For example, 3 chosen with
        // 0 removed fails with the message below.
        esito.Riuscita = esito.Rimossi > 0 || scelti.Count == 0;
        if (!esito.Riuscita) esito.Errore = Loc.T("Windows non ha lasciato toccare nessuno di quegli elementi", "Windows didn't let me touch any of those items");
        return esito;
    }

    public EsitoCopiaRegistro? BackupDelRegistro()
    {
        var r = _strumenti.BackupRegistry();
        return new EsitoCopiaRegistro { Riuscita = r.Success, Errore = r.ErrorMessage, Percorso = r.BackupPath, Byte = r.SizeBytes };
    }

    // ------------------------------------------------------------------ programmi, processi, avvio

    public List<VoceProgramma>? LeggiProgrammi() =>
        _disinstallatore.GetInstalledPrograms()
            .Where(p => !p.EDiWindows)
            .Select(p => new VoceProgramma { Nome = p.NomeMostrato, Editore = p.ProduttoreVisibile, Byte = p.EstimatedSize, PerTuttoIlComputer = !p.FromCurrentUser })
            .ToList();

    public (bool Ok, string Messaggio) Disinstalla(string nome)
    {
        // The program is found by its display name or its internal name. If neither matches, it is
        // reported as no longer installed.
        var programma = _disinstallatore.GetInstalledPrograms().FirstOrDefault(p => p.NomeMostrato == nome || p.Name == nome);
        if (programma == null) return (false, Loc.T("{0} non risulta più installato.", "{0} no longer shows as installed.", nome));
        // Il disinstallatore è del programma: prima, il punto di ripristino per chi è installato per tutti.
        if (!programma.FromCurrentUser) DangerGate.TryCreateRestorePoint(Loc.T("Disinstallazione di {0}", "Uninstalling {0}", nome));
        // The thread waits here until the program's own uninstaller has been started.
        var esito = _disinstallatore.AvviaDisinstallazioneAsync(programma).GetAwaiter().GetResult();
        // Success means only that the uninstaller was launched. Every other outcome is turned into
        // an explanation that includes the last code and the processes still open.
        bool partito = esito == UninstallerService.EsitoDisinstallazione.Avviato;
        return (partito, partito ? "" : UninstallerService.SpiegaEsito(esito, programma.Name, _disinstallatore.UltimoCodice, UninstallerService.ProcessiAperti(programma)));
    }

    public bool WingetDisponibile() => _aggiornamenti.IsWingetAvailable();

    public List<VoceAggiornamento>? AggiornamentiDisponibili()
    {
        var elenco = _aggiornamenti.GetAvailableUpdatesAsync().GetAwaiter().GetResult();
        return elenco?.Select(u => new VoceAggiornamento { Id = u.Id, Nome = u.Name, VersioneAttuale = u.CurrentVersion, VersioneNuova = u.AvailableVersion }).ToList();
    }

    public string? AggiornaTutto() => _aggiornamenti.UpdateAllAsync().GetAwaiter().GetResult();

    /// <summary>
    /// The settings page counts as opened when the helper returns an empty string.
    /// </summary>
    public bool ApriWindowsUpdate() => Apri.SchermataDiWindows("ms-settings:windowsupdate").Length == 0;

    public List<VoceProcesso>? LeggiProcessi() =>
        _processi.GetProcesses()
            .Select(p => new VoceProcesso { Pid = p.Pid, Nome = p.Name, MemoriaMb = p.MemoryMb, Critico = ProcessService.ECritico(p.Name) || ProcessService.EProtetto(p.Pid) })
            .ToList();

    public bool ChiudiProcesso(int pid, string nome, out string errore) => _processi.KillProcess(pid, nome, out errore);

    public List<VoceOttimizzazione>? LeggiOttimizzazioni() =>
        _ottimizzazioni.GetOptimizations().Select(o => new VoceOttimizzazione { Nome = o.Name, GiaAttiva = o.IsApplied }).ToList();

    public EsitoOttimizzazione? EseguiOttimizzazione(Action<string> passo)
    {
        var esito = new EsitoOttimizzazione { Riuscita = true };
        var errori = new List<string>();
        // Only optimizations not yet applied are attempted, and each one reports its name through
        // passo first.
        foreach (var o in _ottimizzazioni.GetOptimizations().Where(o => !o.IsApplied))
        {
            passo?.Invoke(o.Name + "…");
            if (_ottimizzazioni.Toggle(o, out var errore)) { esito.Applicate++; esito.Nomi.Add(o.Name); }
            else if (!string.IsNullOrWhiteSpace(errore)) errori.Add(errore);
        }
        // The run fails only when nothing was applied and at least one error was given, and the
        // first error is shown. For example, 1 applied and 2 errors still counts as success.
        if (esito.Applicate == 0 && errori.Count > 0) { esito.Riuscita = false; esito.Errore = errori[0]; }
        return esito;
    }

    public (int Totale, int Abilitati) ContoAvvio()
    {
        // Any failure gives (-1, -1), which callers read as "not counted".
        try { return (_avvio.TutteLeVoci().Count, _avvio.QuantiPartonoConWindows()); }
        catch { return (-1, -1); }
    }

    public List<string>? LeggiAvvio() => _avvio.GetStartupItems().Select(i => i.NomeVisibile).ToList();

    public ProfiloEnergia? LeggiProfiloEnergia()
    {
        var piano = _energia.GetActivePlan();
        return piano == null ? null : new ProfiloEnergia { Nome = piano.Name };
    }

    public StatoGioco? LeggiStatoGioco()
    {
        var s = _gioco.GetStatus();
        return s == null ? null : new StatoGioco { Attiva = s.Active, PianoEnergetico = s.PowerPlanName, GameModeDiWindows = s.GameModeOn };
    }

    public bool ModalitaGioco(bool attiva) => attiva ? _gioco.Activate() : _gioco.Deactivate();

    // ------------------------------------------------------------------ backup e ripristino

    public StatoBackup? LeggiStatoBackup() => _backup.StatoPerLAssistente();

    public bool SpegniBackupAutomatico() => _backup.SpegniAutomatico();

    /// <summary>
    /// Any protection state other than off or on becomes an empty string.
    /// </summary>
    public string ProtezioneDelSistema() => RestorePointService.ProtezioneSuiDischi() switch
    {
        RestorePointService.StatoProtezione.Spenta => "spenta",
        RestorePointService.StatoProtezione.Attiva => "accesa",
        _ => "",
    };

    public EsitoPunto CreaPunto(string nome)
    {
        var esito = _ripristino.CreaPunto(nome);
        // NonTentato marks a missing permission, which is kept apart from a failed attempt. The
        // reason is filled in only when no point was created.
        bool creato = esito == RestorePointService.EsitoCreazione.Creato;
        return new EsitoPunto
        {
            Creato = creato,
            NonTentato = esito == RestorePointService.EsitoCreazione.SenzaPermessi,
            Perche = creato ? "" : _ripristino.UltimaDiagnosiCreazione ?? "",
            Preparazione = _ripristino.UltimaPreparazione ?? "",
        };
    }

    public string CreaReport()
    {
        // A null path or any exception gives an empty string, and the exception is written to the
        // log.
        try { return _report.GenerateAndSave(_monitor.GetSnapshot()) ?? ""; }
        catch (Exception ex) { Log.Warn("assistente", "report: " + ex.Message); return ""; }
    }

    private static bool ApriNelBrowser(string indirizzo)
    {
        if (string.IsNullOrWhiteSpace(indirizzo)) return false;
        // Shell execution hands the address to its default handler, and a failure is logged and
        // returned as false.
        try { Process.Start(new ProcessStartInfo { FileName = indirizzo, UseShellExecute = true }); return true; }
        catch (Exception ex) { Log.Warn("assistente", "pagina non aperta: " + ex.Message); return false; }
    }
}
