/*
 * Drives a tuning page: it samples live processor figures and sensor rows on a dispatcher timer,
 * reads and writes Windows power settings through PowerTuningService, and loads paging-file, board
 * and latency-tool status through TuningService. The summary tiles are computed properties over
 * shared private fields, so after each read NotificaTessere, NotificaPiano or NotificaStrumenti
 * raises their change notifications by hand. Setting a power property writes it to Windows through
 * ApplyValue, except while _suppressApply is on. MostraEnergia turns that flag on while it copies
 * a fresh reread back into the properties, so displaying values never writes them again. Until the
 * first live read and the first load finish, the tiles show placeholder or empty texts.
 */
using System.Collections.ObjectModel;
using System.Security.Principal;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Models;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

/// <summary>
/// Implements IDisposable only so that Dispose can stop the monitor timer.
/// </summary>
public class TuningViewModel : ObservableObject, IDisposable
{
    private readonly TuningService _service;
    private readonly PowerTuningService _power;
    private readonly HardwareMonitorService _hw;
    /// <summary>
    /// Ticks on the dispatcher thread, so the awaits in ReadLiveAsync resume there, and the
    /// collections and properties are updated on the UI thread.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _monitorTimer;
    /// <summary>
    /// Guards ReadLiveAsync so that a tick arriving during a slow read, or a Resume during a tick,
    /// returns at once instead of starting a second read. The finally block resets it even when a
    /// read throws.
    /// </summary>
    private bool _reading;
    /// <summary>
    /// Only MostraEnergia turns this on, and it clears it in a finally block, so a failed copy
    /// cannot leave the setters unable to write.
    /// </summary>
    private bool _suppressApply; // true while loading values (avoid loops)
    /// <summary>
    /// Makes Dispose idempotent: a second call returns at once.
    /// </summary>
    private bool _disposed;

    private int _cpuCores;
    private int _cpuThreads;
    /// <summary>
    /// Null means not measured. The CPU and temperature tiles test HasValue to choose between a
    /// number and a placeholder.
    /// </summary>
    private double? _cpuUsage;
    private double? _cpuTemp;

    /// <summary>
    /// ReadLiveAsync refreshes these rows in place when the core count is unchanged (see
    /// UpdateCores), so bound items survive from one tick to the next.
    /// </summary>
    public ObservableCollection<CpuCore> Cores { get; } = new();
    /// <summary>
    /// Fans and Temps are rebuilt only when the number of rows changes. Otherwise UpdateSensorGroup
    /// overwrites the existing rows.
    /// </summary>
    public ObservableCollection<SensorRow> Fans { get; } = new();
    public ObservableCollection<SensorRow> Temps { get; } = new();

    private bool _hasFans;
    private bool _hasTemps;
    private bool _hasSensors;

    public bool HasFans
    {
        get => _hasFans;
        private set => SetProperty(ref _hasFans, value);
    }

    public bool HasTemps
    {
        get => _hasTemps;
        private set => SetProperty(ref _hasTemps, value);
    }

    /// <summary>
    /// NoSensors is derived from this flag, so a real change raises it as well.
    /// </summary>
    public bool HasSensors
    {
        get => _hasSensors;
        private set
        {
            if (SetProperty(ref _hasSensors, value))
                OnPropertyChanged(nameof(NoSensors));
        }
    }

    /// <summary>
    /// Evaluated once per instance by ComputeElevated. NeedsElevation, NoSensorsText and
    /// TemperaturaDettaglio all read this stored value.
    /// </summary>
    public bool IsElevated { get; } = ComputeElevated();
    public bool NeedsElevation => !IsElevated;
    /// <summary>
    /// Any exception while querying the current identity counts as not elevated.
    /// </summary>
    private static bool ComputeElevated()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    // Diventa vero la prima volta che BraleTra legge i sensori, che è anche la
    // prima volta che legge il processore.
    private bool _primaLetturaFatta;

    /// <summary>
    /// Every tile text and NoSensors test _primaLetturaFatta. When the flag flips, they are
    /// notified here, because none of them has a setter of its own.
    /// </summary>
    public bool PrimaLetturaFatta
    {
        get => _primaLetturaFatta;
        private set
        {
            if (SetProperty(ref _primaLetturaFatta, value))
            {
                NotificaTessere();
                OnPropertyChanged(nameof(NoSensors));
            }
        }
    }

    // La scheda esplica perché mancano i sensori: vale solo quando la misura è
    // finita e non c'è nulla.
    public bool NoSensors => _primaLetturaFatta && !_hasSensors;

    // Senza il driver PawnIO la libreria non legge i sensori.
    public string NoSensorsText
    {
        // The checks run in the same order as MotivoTemperatura: a missing driver wins over
        // missing rights, and the board is blamed only when both are present.
        get
        {
            if (!HardwareMonitorService.SensorDriverInstalled) { return Loc.T(
                "Su questo computer manca PawnIO, il driver firmato che serve per leggere temperature, ventole e voltaggi. Di solito lo installa il programma di installazione di BraleTra: si rimette lanciando PawnIO_setup.exe dalla cartella prereq, dentro la cartella di BraleTra, oppure reinstallando BraleTra. Finché manca, questi valori restano non misurati.",
                "PawnIO is missing on this computer: it's the signed driver needed to read temperatures, fans and voltages. The BraleTra installer normally installs it: you can put it back by running PawnIO_setup.exe from the prereq folder inside the BraleTra folder, or by reinstalling BraleTra. While it's missing these values stay unmeasured."); }
            if (!IsElevated) { return Loc.T(
                "I sensori di ventole e scheda madre richiedono i permessi di amministratore: nella versione installata compaiono qui.",
                "Fan and motherboard sensors require administrator rights: they appear here in the installed version."); }
            return Loc.T(
                "Questa scheda madre non espone letture che BraleTra possa leggere in modo affidabile.",
                "This motherboard doesn't expose readings BraleTra can read reliably.");
        }
    }

    // ── Riepilogo vitali ──
    // Le tessere leggono ciò che questa vista misura già per sé: il processore e
    // la temperatura da _hw.GetSnapshot(), il piano e le regolazioni da
    // _power.GetActivePlan() e dai Get___(). Il giudizio usa le soglie di
    // Soglie.LivelloProcessore / Soglie.LivelloTemperatura, con la parola del
    // giudizio per chi non legge le sfumature di colore.

    // ── CPU: percentuale, con il nome del processore e i core nella riga di sotto.
    public bool HaMisuraProcessore => _cpuUsage.HasValue;
    /// <summary>
    /// The "0" format rounds to a whole number: a reading of 73.6 shows as "74", and a missing
    /// reading shows as "-".
    /// </summary>
    public string ProcessoreValore => _cpuUsage.HasValue ? _cpuUsage.Value.ToString("0") : "-";
    public string ProcessoreUnita => _cpuUsage.HasValue ? "%" : "";
    // Per la barra della tessera: 0-100 come un progresso, non il testo "73%".
    public double ProcessorePercento => _cpuUsage ?? 0;
    /// <summary>
    /// "sconosciuto" is the level key used when there is no reading. ParolaProcessore does not pass
    /// it on; it shows the not-read word instead.
    /// </summary>
    public string LivelloProcessore => _cpuUsage.HasValue ? Soglie.LivelloProcessore(_cpuUsage.Value) : "sconosciuto";
    /// <summary>
    /// Three states: empty before the first live read, the not-read word after a read without a
    /// value, and otherwise the word for the threshold level.
    /// </summary>
    public string ParolaProcessore => _primaLetturaFatta
        ? (_cpuUsage.HasValue ? ProcessesViewModel.ParolaDelLivello(LivelloProcessore) : ParoleDegliStati.NonLetto)
        : "";
    /// <summary>
    /// Recomputed from _cpuName, _cpuCores and _primaLetturaFatta. It is notified by CpuName's
    /// setter and by NotificaTessere.
    /// </summary>
    public string ProcessoreDettaglio => DettaglioProcessore(_cpuName, _cpuCores, _primaLetturaFatta);

    /// <summary>Il nome del processore con i suoi core, o niente prima che
    /// la lettura sia finita.</summary>
    internal static string DettaglioProcessore(string nome, int core, bool letto) =>
        !letto ? "" :
        (string.IsNullOrWhiteSpace(nome) ? Loc.T("Processore", "Processor") : nome.Trim())
        + (core > 0 ? " · " + Loc.T("{0}\u00A0core", "{0}\u00A0cores", core) : "");

    private string _cpuName = "";

    /// <summary>
    /// A real change also notifies ProcessoreDettaglio, which is built from this name.
    /// </summary>
    public string CpuName
    {
        get => _cpuName;
        private set
        {
            if (SetProperty(ref _cpuName, value))
                OnPropertyChanged(nameof(ProcessoreDettaglio));
        }
    }

    /// <summary>
    /// Empty while the core count is 0, which covers both the state before the first read and a
    /// snapshot reporting no cores.
    /// </summary>
    public string CpuCoresText => _cpuCores > 0 ? Loc.T("{0} core · {1} thread", "{0} cores · {1} threads", _cpuCores, _cpuThreads) : "";

    public string CpuClockText
    {
        get => _cpuClockText;
        private set => SetProperty(ref _cpuClockText, value);
    }

    // Annotazione della tessera Processore, la riga sotto la percentuale: la
    // frequenza, o che manca.
    public string FrequenzaDettaglio => _primaLetturaFatta ? (_hasClock ? _cpuClockText : Loc.T("non letta", "not read")) : "";

    /// <summary>
    /// Filled by TestiVitali.Frequenza on every live read. FrequenzaDettaglio shows it only when
    /// HasClock is true.
    /// </summary>
    private string _cpuClockText = "";

    // ── Temperatura ────────────────────────────────────────────────────────
    private bool _hasClock;

    /// <summary>
    /// ReadLiveAsync sets this to true only for a clock of at least 100 MHz. A reading of 0 or 50
    /// is therefore treated as not read.
    /// </summary>
    public bool HasClock
    {
        get => _hasClock;
        private set => SetProperty(ref _hasClock, value);
    }

    public bool HasTemperature => _cpuTemp.HasValue;
    // La lettura dipende da driver e permessi: senza, la tessera si nasconde.
    // Prima del primo giro di letture resta visibile, così la scheda non salta.
    public bool MostraTemperatura => TesseraTemperaturaVisibile(_primaLetturaFatta, _cpuTemp.HasValue);
    /// <summary>
    /// Truth table: not read yet gives visible, so the layout stays put. Read with a temperature
    /// gives visible. Read without one gives hidden.
    /// </summary>
    public static bool TesseraTemperaturaVisibile(bool primaLetturaFatta, bool letta) => !primaLetturaFatta || letta;
    public string TemperaturaUnita => _cpuTemp.HasValue ? " °C" : "";
    /// <summary>
    /// Shows "-" before the first read and "" after a read with no value (the tile is hidden then).
    /// Otherwise it shows the rounded degrees, for example 61.4 as "61".
    /// </summary>
    public string TemperaturaValore => _primaLetturaFatta
        ? (_cpuTemp.HasValue ? _cpuTemp.Value.ToString("0") : "")
        : "-";
    // Il motivo quando non c'è, scelto sulla cosa vera: driver assente, permessi
    // mancanti, o scheda che non espone il sensore.
    public string TemperaturaDettaglio => _primaLetturaFatta
        ? (_cpuTemp.HasValue ? Loc.T("del processore, adesso", "of the processor, right now")
                             : MotivoTemperatura(HardwareMonitorService.SensorDriverInstalled, IsElevated))
        : "";
    /// <summary>
    /// Shares the "sconosciuto" fallback key with LivelloProcessore.
    /// </summary>
    public string LivelloTemperatura => _cpuTemp.HasValue ? Soglie.LivelloTemperatura(_cpuTemp.Value) : "sconosciuto";
    public string ParolaTemperatura => _primaLetturaFatta
        ? (_cpuTemp.HasValue ? ProcessesViewModel.ParolaDelLivello(LivelloTemperatura) : ParoleDegliStati.NonLetto)
        : "";

    /// <summary>
    /// The driver check comes first: with no driver, elevation is not mentioned even when it is
    /// also missing.
    /// </summary>
    internal static string MotivoTemperatura(bool driverPresente, bool amministratore)
    {
        if (!driverPresente) return Loc.T("manca il driver che la legge", "the driver that reads it is missing");
        if (!amministratore) return Loc.T("servono i permessi di amministratore", "administrator permissions are needed");
        return Loc.T("questa scheda madre non la espone", "this motherboard doesn't expose it");
    }

    // ── Piano energetico e regolazioni ──────────────────────────────────────
    public string PianoValore => _pianoLetto ? _activePlanName : "-";
    /// <summary>
    /// All four inputs are fields that MostraEnergia fills, so this text changes only when
    /// NotificaPiano runs.
    /// </summary>
    public string PianoDettaglio => DettaglioPiano(_energiaLetta, _pianoLetto, _regolazioniLette, _activeProfile);
    /// <summary>
    /// True only after a reread finished and GetActivePlan returned null. Before any reread it
    /// stays false.
    /// </summary>
    public bool PianoNonLetto => _energiaLetta && !_pianoLetto;

    // La riga sotto il nome del piano non lo ripete: dice di che genere sono
    // le regolazioni.
    internal static string DettaglioPiano(bool energiaLetta, bool pianoLetto,
                                          bool regolazioniLette, string profilo)
    {
        // The first missing piece wins: nothing before the first reread, then the plan, then the
        // settings, then whether they match a profile.
        if (!energiaLetta) return "";
        if (!pianoLetto)
            return Loc.T("Windows non ha detto quale piano è attivo", "Windows didn't say which plan is active");
        if (!regolazioniLette)
            return Loc.T("le regolazioni non si sono potute leggere", "the settings couldn't be read");
        // Example: profile "quiet" gives the phrase naming NomeProfilo("quiet"). An empty key
        // means the readable settings match none of the three.
        return profilo.Length > 0
            ? Loc.T("regolazioni del profilo “{0}”", "settings of the “{0}” profile", NomeProfilo(profilo))
            : Loc.T("regolazioni diverse dai tre profili", "settings different from the three profiles");
    }

    /// <summary>Aggiorna le tessere di questa pagina (riepilogo). Le tessere sono
    /// proprietà calcolate, quindi ognuna va notificata a mano.</summary>
    private void NotificaTessere()
    {
        // Every computed tile that reads _cpuUsage, _cpuTemp, _cpuCores or _primaLetturaFatta must
        // be listed here. A tile left out keeps showing its old text.
        foreach (var p in new[] {
            nameof(HaMisuraProcessore), nameof(ProcessoreValore), nameof(ProcessoreUnita),
            nameof(ProcessorePercento), nameof(LivelloProcessore), nameof(ParolaProcessore),
            nameof(ProcessoreDettaglio), nameof(CpuCoresText), nameof(FrequenzaDettaglio),
            nameof(HasTemperature), nameof(MostraTemperatura), nameof(TemperaturaUnita),
            nameof(TemperaturaValore), nameof(TemperaturaDettaglio),
            nameof(LivelloTemperatura), nameof(ParolaTemperatura),
        }) OnPropertyChanged(p);
    }

    /// <summary>Aggiorna le tessere del piano nel riepilogo (carta Piano), da
    /// chiamare a ogni rilettura delle regolazioni.</summary>
    private void NotificaPiano()
    {
        // Lists every property derived from _activeProfile, _activePlanName, _pianoLetto,
        // _regolazioniLette or _energiaLetta. These fields are assigned directly, so nothing else
        // notifies them.
        foreach (var p in new[] {
            nameof(ActiveProfile), nameof(PianoValore), nameof(PianoDettaglio),
            nameof(PianoNonLetto), nameof(NotaProfili), nameof(RegolazioniLette),
        }) OnPropertyChanged(p);
    }

    /// <summary>Il nome di un profilo rapido, per metterlo dentro una frase.
    /// Non riconosciuta → stringa vuota.</summary>
    internal static string NomeProfilo(string chiave) => chiave switch
    {
        "max" => Loc.T("Prestazioni massime", "Maximum performance"),
        "balanced" => Loc.T("Bilanciato", "Balanced"),
        "quiet" => Loc.T("Silenzioso", "Quiet"),
        _ => "",
    };

    /// <summary>Le regolazioni attive sono state davvero lette da Windows? Se no,
    /// i profili non le segnano e si dice perché.</summary>
    public bool RegolazioniLette => _regolazioniLette;

    /// <summary>Riga di testo sotto i tre profili: scrive il motivo quando nessuno
    /// è segnato — perché Windows non ha dato le regolazioni, o perché quelle che
    /// ha davanti non corrispondono a nessun profilo rapido.</summary>
    internal static string FraseProfili(bool energiaLetta, bool regolazioniLette, string profilo)
    {
        // Empty before the first reread or when a profile matches. Otherwise the sentence says
        // whether the settings were unreadable or readable but matching no profile.
        if (!energiaLetta || profilo.Length > 0) return "";
        return regolazioniLette
            ? Loc.T("Le regolazioni di adesso non corrispondono a nessun profilo. Scegliendone uno, diventano quelle del profilo.",
                    "The current settings don't match any profile. If you choose one, they become the profile’s settings.")
            : Loc.T("Le regolazioni di adesso non si sono potute leggere da Windows: nessun profilo è segnato.",
                    "The current settings couldn't be read from Windows: no profile is marked.");
    }

    /// <summary>
    /// Recomputed on each get. It is notified only through NotificaPiano.
    /// </summary>
    public string NotaProfili => FraseProfili(_energiaLetta, _regolazioniLette, _activeProfile);

    /// <summary>
    /// Holds "", "max", "balanced" or "quiet", as set by ProfiloDalleRegolazioni in MostraEnergia.
    /// </summary>
    public string ActiveProfile => _activeProfile;

    /// <summary>Chiave del profilo rapido (max/balanced/quiet) corrispondente alle
    /// regolazioni che Windows ha davvero, o vuoto se non corrispondono a nessuno.
    /// Pura e statica, così l'abbinamento si controlla senza la macchina.</summary>
    internal static string ProfiloDalleRegolazioni(
        int min, int max, int boost, int parkMin, int parkMax,
        int idle, int cooling, int usb, int aspm)
    {
        // Any -1 (an unreadable setting) yields no profile, so a partial read can never be
        // mistaken for a match.
        if (parkMax < 0 || new[] { min, max, boost, parkMin, parkMax, idle, cooling, usb, aspm }.Any(v => v < 0)) return "";
        if (parkMax != 100) return "";     // gli altri profili chiedono sempre tutti i core svegli
        // The compared order is min, max, boost, parkMin, idle, cooling, usb, aspm. ParkMax is
        // left out because it is fixed at 100 above. SequenceEqual needs the same length and
        // order, so each profile array must hold these eight values in this order. Max is tried
        // first, then balanced, then quiet.
        if (new[] { min, max, boost, parkMin, idle, cooling, usb, aspm }
            .SequenceEqual(PowerTuningService.MaxProfile)) return "max";
        if (new[] { min, max, boost, parkMin, idle, cooling, usb, aspm }
            .SequenceEqual(PowerTuningService.BalancedProfile)) return "balanced";
        if (new[] { min, max, boost, parkMin, idle, cooling, usb, aspm }
            .SequenceEqual(PowerTuningService.QuietProfile)) return "quiet";
        return "";
    }

    // chiave fra "max", "balanced", "quiet"
    public IRelayCommand<string> ProfiloCommand => profiloCommand ??= new RelayCommand<string>(ApplicaProfilo);
    /// <summary>
    /// Created on first access and then reused.
    /// </summary>
    private RelayCommand<string>? profiloCommand;

    // ProfiloCommand non chiede conferma: una chiave sconosciuta non fa nulla.
    [SenzaDomanda(SenzaDomandaAttribute.Perche.Interruttore, "")]
    private void ApplicaProfilo(string chiave)
    {
        // The cast on the first arm gives the switch expression the type Func<bool>, so the other
        // method groups and null convert to it.
        var f = chiave switch
        {
            "max" => (Func<bool>)_power.ApplyMaxPerformance,
            "balanced" => _power.ApplyBalanced,
            "quiet" => _power.ApplyQuiet,
            _ => null,
        };
        // An unknown or null key returns here: nothing is written and PowerStatus is untouched.
        if (f == null) return;
        // Il nome va segnato qui, perché "scelta" da sola non dice quale dei tre.
        var nome = NomeProfilo(chiave);
        // Passes three texts: the working message, the success message, and the choice name that
        // ApplyValue hands to the care memory.
        ApplyValue(f, Loc.T("Profilo “{0}” in applicazione…", "Applying the “{0}” profile…", nome),
            Loc.T("Profilo “{0}” applicato.", "“{0}” profile applied.", nome),
            Loc.T("Profilo energetico “{0}” (Prestazioni)", "“{0}” power profile (Performance)", nome));
    }

    private string _powerStatus = "";

    /// <summary>
    /// ApplyValue sets this twice, once before the write and once after the reread.
    /// </summary>
    public string PowerStatus
    {
        get => _powerStatus;
        set => SetProperty(ref _powerStatus, value);
    }

    [SenzaDomanda(SenzaDomandaAttribute.Perche.Interruttore, "")]
    public int MinProcState
    {
        get => _minProcState;
        set
        {
            // SetProperty returns false for an unchanged value, so choosing the same value again
            // writes nothing. With _suppressApply on, the field still changes and notifies, but
            // Windows is not written.
            if (SetProperty(ref _minProcState, value) && !_suppressApply)
                ApplyValue(() => _power.SetMinProcState(value), Loc.T("Frequenza minima in applicazione…", "Applying minimum frequency…"));
        }
    }

    [SenzaDomanda(SenzaDomandaAttribute.Perche.Interruttore, "")]
    public int MaxProcState
    {
        get => _maxProcState;
        set
        {
            // Same pattern as MinProcState: write only on a real change made by the user, not
            // while MostraEnergia copies a reread in.
            if (SetProperty(ref _maxProcState, value) && !_suppressApply)
                ApplyValue(() => _power.SetMaxProcState(value), Loc.T("Tetto di frequenza in applicazione…", "Applying frequency ceiling…"));
        }
    }

    [SenzaDomanda(SenzaDomandaAttribute.Perche.Interruttore, "")]
    public int ParkMinCores
    {
        get => _parkMinCores;
        set
        {
            // Same pattern as MinProcState: the value is sent to PowerTuningService on a real
            // change outside a reread.
            if (SetProperty(ref _parkMinCores, value) && !_suppressApply)
                ApplyValue(() => _power.SetParkMinCores(value), Loc.T("Core sempre attivi in applicazione…", "Applying always-active cores…"));
        }
    }

    [SenzaDomanda(SenzaDomandaAttribute.Perche.Interruttore, "")]
    public int ParkMaxCores
    {
        get => _parkMaxCores;
        set
        {
            // Same pattern as MinProcState. It is written only outside a reread and only on a real
            // change.
            if (SetProperty(ref _parkMaxCores, value) && !_suppressApply)
                ApplyValue(() => _power.SetParkMaxCores(value), Loc.T("Core sempre attivi in applicazione…", "Applying always-active cores…"));
        }
    }

    [SenzaDomanda(SenzaDomandaAttribute.Perche.Interruttore, "")]
    public int BoostMode
    {
        get => _boostMode;
        set
        {
            if (SetProperty(ref _boostMode, value) && !_suppressApply)
            {
                // BoostModeText is notified only inside this branch. That is why MostraEnergia
                // notifies it separately after a suppressed copy.
                OnPropertyChanged(nameof(BoostModeText));
                ApplyValue(() => _power.SetBoostMode(value), Loc.T("Spinta oltre la frequenza base in applicazione…", "Applying boost beyond base frequency…"));
            }
        }
    }
    /// <summary>
    /// Any value above 1 reads as Aggressive, 1 as On, and 0 or below as Off. MostraEnergia clamps
    /// reads above 2 down to 2.
    /// </summary>
    public string BoostModeText => _boostMode switch
    {
        > 1 => Loc.T("Aggressivo", "Aggressive"),
        1 => Loc.T("Acceso", "On"),
        _ => Loc.T("Spento", "Off"),
    };

    [SenzaDomanda(SenzaDomandaAttribute.Perche.Interruttore, "")]
    public bool IdleDisabled
    {
        get => _idleDisabled;
        set
        {
            // The bool goes straight to SetIdleDisabled. On reread, only a value of 1 maps back to
            // true.
            if (SetProperty(ref _idleDisabled, value) && !_suppressApply)
                ApplyValue(() => _power.SetIdleDisabled(value), Loc.T("Impostazione del processore in applicazione…", "Applying the processor setting…"));
        }
    }

    [SenzaDomanda(SenzaDomandaAttribute.Perche.Interruttore, "")]
    public bool CoolingActive
    {
        get => _coolingActive;
        set
        {
            // Maps true to policy 1 and false to 0. MostraEnergia applies the reverse mapping on
            // reread.
            if (SetProperty(ref _coolingActive, value) && !_suppressApply)
                ApplyValue(() => _power.SetCoolingPolicy(value ? 1 : 0), Loc.T("Raffreddamento in applicazione…", "Applying the cooling policy…"));
        }
    }

    [SenzaDomanda(SenzaDomandaAttribute.Perche.Interruttore, "")]
    public bool UsbSuspend
    {
        get => _usbSuspend;
        set
        {
            // On reread, only a value of 1 maps back to true; any other readable value shows as
            // false.
            if (SetProperty(ref _usbSuspend, value) && !_suppressApply)
                ApplyValue(() => _power.SetUsbSuspend(value), Loc.T("Sospensione delle porte USB in applicazione…", "Applying USB port suspend…"));
        }
    }

    [SenzaDomanda(SenzaDomandaAttribute.Perche.Interruttore, "")]
    public int PciAspm
    {
        get => _pciAspm;
        set
        {
            if (SetProperty(ref _pciAspm, value) && !_suppressApply)
            {
                // As with BoostMode, the text is notified only here, so MostraEnergia notifies it
                // separately.
                OnPropertyChanged(nameof(PciAspmText));
                ApplyValue(() => _power.SetPciAspm(value), Loc.T("Risparmio sulle schede interne in applicazione…", "Applying internal card power saving…"));
            }
        }
    }
    /// <summary>
    /// Same banding as BoostModeText: above 1, exactly 1, and anything else.
    /// </summary>
    public string PciAspmText => _pciAspm switch
    {
        > 1 => Loc.T("Massimo risparmio", "Max savings"),
        1 => Loc.T("Moderato", "Moderate"),
        _ => Loc.T("Spento", "Off"),
    };

    // _pianoLetto dice "il piano attivo è stato letto"; _regolazioniLette dice
    // che ogni regolazione è stata letta (una illeggibile vale -1).
    private bool _pianoLetto;
    /// <summary>
    /// Set by MostraEnergia. RegolazioniLette and the profile sentence depend on it.
    /// </summary>
    private bool _regolazioniLette;

    private int _minProcState;
    /// <summary>
    /// These defaults show until the first reread. MostraEnergia overwrites only the values read as
    /// 0 or more, so an unreadable setting keeps its previous value.
    /// </summary>
    private int _maxProcState = 100;
    private int _parkMinCores = 100;
    private int _parkMaxCores = 100;
    private int _boostMode = 2;
    private bool _idleDisabled;
    private bool _coolingActive = true;
    private bool _usbSuspend = true;
    private int _pciAspm;
    /// <summary>
    /// Becomes true after the first MostraEnergia, even if every read inside it failed, and never
    /// goes back to false.
    /// </summary>
    private bool _energiaLetta;

    private string _activePlanName = "";
    /// <summary>
    /// Recomputed on every MostraEnergia from the raw reread values.
    /// </summary>
    private string _activeProfile = ""; // "", "max", "balanced", "quiet"

    /// <summary>Lo stato dell'energia per il Coach, dai campi qui sopra.</summary>
    public StatoDellEnergiaPerIlCoach StatoPerIlCoach =>
        new(_energiaLetta, _activeProfile ?? "", IsElevated);

    // ── Memoria di riserva ──────────────────────────────────────────────────
    private PagefileStatus? _pagefile;

    /// <summary>
    /// Passes null until the tools have been read, so an earlier partial value never shows.
    /// TestoMemoriaRiserva then answers "Reading".
    /// </summary>
    public string MemoriaRiservaTesto =>
        TestoMemoriaRiserva(_strumentiLetti ? _pagefile?.AutomaticoSeLetto : null, _strumentiLetti);

    /// <summary>
    /// Four outcomes: not read yet, automatic, set by hand, or unknown when Windows gave no answer
    /// (null).
    /// </summary>
    internal static string TestoMemoriaRiserva(bool? automatica, bool letto)
    {
        if (!letto) return Loc.T("In lettura.", "Reading.");
        return automatica switch
        {
            true => Loc.T("La gestisce Windows da solo: è la scelta consigliata, niente da cambiare.",
                          "Windows manages it on its own: this is the recommended choice, nothing to change."),
            false => Loc.T("È impostata a mano. Impostata male causa blocchi, lentezza e il disco al 100%: rimettila automatica e decide Windows.",
                           "It's set by hand. Set the wrong way it causes freezes, slowness and the disk at 100%: set it back to automatic and Windows decides."),
            _ => Loc.T("Windows non ha detto come è impostata: non si è potuta leggere.",
                       "Windows didn't say how it is set: it couldn't be read."),
        };
    }

    /// <summary>Livello della carta della memoria di riserva: come la legge Windows,
    /// e il colore.</summary>
    public string LivelloMemoriaRiserva =>
        _pagefile?.AutomaticoSeLetto is bool a ? (a ? "ok" : "da-guardare") : "sconosciuto";
    /// <summary>
    /// Empty until the first load, so the word does not flash "unknown" before the tools are read.
    /// </summary>
    public string ParolaMemoriaRiserva =>
        _strumentiLetti ? ProcessesViewModel.ParolaDelLivello(LivelloMemoriaRiserva) : "";

    /// <summary>
    /// True only when the paging file was read and is not automatic. A null status or an unknown
    /// answer gives false.
    /// </summary>
    public bool PagefileNeedsFix => _pagefile?.AutomaticoSeLetto == false;

    /// <summary>
    /// Joins the file entries with newlines, one per line, and gives "" before the first load.
    /// </summary>
    public string PagefileFiles => _pagefile != null ? string.Join("\n", _pagefile.Files) : "";

    // ── Produttore e driver ─────────────────────────────────────────────────

    private ChipsetInfo? _chipset;

    /// <summary>
    /// False while _chipset is null, and also when its address is blank.
    /// </summary>
    public bool HasSupportUrl => !string.IsNullOrWhiteSpace(_chipset?.SupportUrl);

    /// <summary>True quando l'indirizzo è del produttore vero: non la ricerca
    /// col modello della scheda, che è il ripiego quando il marchio non c'è.</summary>
    public bool SitoUfficiale =>
        HasSupportUrl && EUnSitoUfficiale(_chipset!.SupportUrl);

    /// <summary>
    /// Depends on three flags, so it is refreshed only through NotificaStrumenti.
    /// </summary>
    public string DriverTesto =>
        TestoDriver(_strumentiLetti, HasSupportUrl, SitoUfficiale);

    public string DriverPulsante =>
        SitoUfficiale ? Loc.T("Vai al sito", "Go to the site") : Loc.T("Cerca i driver", "Search for drivers");

    /// <summary>
    /// Any address that does not contain the search path counts as the maker's own site. The test
    /// ignores case, so an uppercase search address is also caught.
    /// </summary>
    internal static bool EUnSitoUfficiale(string url) =>
        !url.Contains("google.com/search", StringComparison.OrdinalIgnoreCase);

    /// <summary>Il testo della carta Driver al produttore, con le tre condizioni
    /// distinte: non ancora letto, modello non riconosciuto, sito ufficiale o ricerca.</summary>
    internal static string TestoDriver(bool letto, bool haSito, bool ufficiale)
    {
        // Checks in order: not read, then no address, then official site versus search.
        if (!letto) return Loc.T("In lettura.", "Reading.");
        if (!haSito)
            return Loc.T(
                "Il modello della scheda madre non si è potuto leggere: i driver si cercano sul sito di chi ha costruito il computer.",
                "The motherboard model couldn't be read: look for the drivers on the computer manufacturer's site.");
        return ufficiale
            ? Loc.T("Si scaricano dal sito di chi l’ha costruita. BraleTra apre il sito ufficiale e non installa driver.",
                    "They are downloaded from the manufacturer’s site. BraleTra opens the official site and doesn't install drivers.")
            : Loc.T("Si scaricano dal sito di chi l’ha costruita. BraleTra apre una ricerca col modello della scheda e non installa driver.",
                    "They are downloaded from the manufacturer’s site. BraleTra opens a search with the board model and doesn't install drivers.");
    }

    /// <summary>
    /// Empty before the load and "not read" for a blank model. Trim covers a blank manufacturer: ""
    /// + " " + "M" gives "M".
    /// </summary>
    public string MotherboardInfo
    {
        get
        {
            if (_chipset == null) return "";
            if (string.IsNullOrWhiteSpace(_chipset.MotherboardModel)) return Loc.T("non letta", "not read");
            return (_chipset.MotherboardManufacturer + " " + _chipset.MotherboardModel).Trim();
        }
    }

    /// <summary>
    /// Shows the BIOS version with " · date" appended only when a date is present. It shows "not
    /// read" when the board info or the version is missing.
    /// </summary>
    public string BiosInfo
    {
        get
        {
            if (_chipset == null || string.IsNullOrEmpty(_chipset.BiosVersion)) return Loc.T("non letto", "not read");
            return _chipset.BiosVersion + (string.IsNullOrEmpty(_chipset.BiosDate) ? "" : " · " + _chipset.BiosDate);
        }
    }

    // ── LatencyMon ─────────────────────────────────────────────────────────

    private bool _latencyMonInstalled;

    /// <summary>
    /// LoadAsync writes the field directly and raises this name itself. This setter's
    /// NotificaStrumenti runs only for a real change made through it.
    /// </summary>
    public bool LatencyMonInstalled
    {
        get => _latencyMonInstalled;
        private set
        {
            if (SetProperty(ref _latencyMonInstalled, value))
                NotificaStrumenti();
        }
    }

    /// <summary>
    /// "Reading" until the first load. After that, the text depends only on whether the tool was
    /// found.
    /// </summary>
    public string LatencyMonStatus
    {
        get
        {
            if (!_strumentiLetti) return Loc.T("In lettura.", "Reading.");
            return _latencyMonInstalled
                ? Loc.T("LatencyMon, gratuito, misura cosa fa scattare Windows. È installato: si apre da qui.", "LatencyMon, free, measures what makes Windows stutter. It's installed: open it from here.")
                : Loc.T("LatencyMon, gratuito, misura cosa fa scattare Windows. Non è ancora installato.", "LatencyMon, free, measures what makes Windows stutter. It isn't installed yet.");
        }
    }
    /// <summary>
    /// The button label follows the same flag as OpenLatencyMon's path: open when installed,
    /// download otherwise.
    /// </summary>
    public string LatencyMonPulsante => _latencyMonInstalled ? Loc.T("Apri", "Open") : Loc.T("Scarica", "Download");

    /// <summary>Vero dopo la prima lettura di pagefile, chipset e LatencyMon:
    /// fino ad allora i testi degli strumenti dicono "In lettura".</summary>
    public bool StrumentiLetti => _strumentiLetti;
    /// <summary>
    /// Set by LoadAsync and never cleared, so later reloads keep showing values instead of
    /// "Reading".
    /// </summary>
    private bool _strumentiLetti;

    /// <summary>
    /// Covers every property derived from _pagefile, _chipset, _latencyMonInstalled or
    /// _strumentiLetti.
    /// </summary>
    private void NotificaStrumenti()
    {
        foreach (var p in new[] {
            nameof(MemoriaRiservaTesto), nameof(LivelloMemoriaRiserva), nameof(ParolaMemoriaRiserva),
            nameof(PagefileNeedsFix), nameof(PagefileFiles),
            nameof(HasSupportUrl), nameof(SitoUfficiale), nameof(DriverTesto), nameof(DriverPulsante),
            nameof(MotherboardInfo), nameof(BiosInfo), nameof(LatencyMonStatus), nameof(LatencyMonPulsante),
            nameof(StrumentiLetti)}) OnPropertyChanged(p);
    }

    private bool _isBusy;
    private string _statusText = "";

    /// <summary>
    /// Set by LoadAsync and RestorePagefileAsync. RestorePagefileAsync refuses to start while it is
    /// true.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// Each command is created on first access and then reused.
    /// </summary>
    public IAsyncRelayCommand LoadCommand => loadCommand ??= new AsyncRelayCommand(LoadAsync);
    private AsyncRelayCommand? loadCommand;
    public IAsyncRelayCommand RestorePagefileCommand => restorePagefileCommand ??= new AsyncRelayCommand(RestorePagefileAsync);
    private AsyncRelayCommand? restorePagefileCommand;
    public IRelayCommand OpenSupportCommand => openSupportCommand ??= new RelayCommand(OpenSupport);
    private RelayCommand? openSupportCommand;
    public IRelayCommand OpenLatencyMonCommand => openLatencyMonCommand ??= new RelayCommand(OpenLatencyMon);
    private RelayCommand? openLatencyMonCommand;

    public TuningViewModel(TuningService service, PowerTuningService power, HardwareMonitorService hw)
    {
        _service = service;
        _power = power;
        _hw = hw;
        // A 1.5-second interval: each tick triggers one ReadLiveAsync, which is skipped while a
        // previous read is still running.
        _monitorTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        _monitorTimer.Tick += async (_, _) => await ReadLiveAsync();
        // Starts the settings and tools load at once. The live timer is not started here; it
        // starts only when Resume is called.
        LoadAsync();
        // Registers this instance under "prestazioni" with a busy check on IsBusy and LoadAsync as
        // the reload. When the reload runs is decided inside Aggancia.
        AggiornamentoDopoCura.Aggancia<TuningViewModel>("prestazioni", this,
            v => v.IsBusy, (v, _) => v.LoadAsync());
    }

    /// <summary>
    /// Reads once immediately so values appear without waiting for the first 1.5-second tick.
    /// </summary>
    public void Resume() { _monitorTimer.Start(); ReadLiveAsync(); }
    public void Pause() => _monitorTimer.Stop();

    /// <summary>
    /// Both hardware calls run on the thread pool. Fields are assigned after each await, back on
    /// the dispatcher thread.
    /// </summary>
    private async Task ReadLiveAsync()
    {
        if (_reading) return;
        _reading = true;
        try
        {
            var msCpu = await Task.Run(() => _hw.GetSnapshot());
            var cpu = msCpu.Cpu;
            CpuName = string.IsNullOrWhiteSpace(cpu.Name) ? "" : cpu.Name;
            _cpuCores = cpu.CoreCount;
            _cpuThreads = cpu.ThreadCount;
            // Float readings are widened to double, and a missing reading stays null.
            _cpuUsage = cpu.UsagePercent is float u ? (double)u : null;
            _cpuTemp = cpu.TemperatureCelsius is float t ? (double)t : null;
            CpuClockText = TestiVitali.Frequenza(cpu.ClockMhz is float c ? (double)c : null);
            // See HasClock: below 100 MHz the clock counts as not read.
            HasClock = cpu.ClockMhz is float cc && cc >= 100;
            UpdateCores(cpu.Cores);
            // The sensor read starts only after the snapshot has been processed, so the two calls
            // never overlap.
            var sensors = await Task.Run(() => _hw.ReadSensors());
            // La scelta dei sensori da mostrare sta in SensoriDaMostrare.
            UpdateSensorGroup(Fans, SensoriDaMostrare.Ventole(sensors));
            // The processor temperature is passed in so that SensoriDaMostrare can take it into
            // account when choosing the temperature rows.
            UpdateSensorGroup(Temps, SensoriDaMostrare.Temperature(sensors, _cpuTemp));
            HasFans = Fans.Count > 0;
            HasTemps = Temps.Count > 0;
            HasSensors = Fans.Count + Temps.Count > 0;
            // Reached only when the whole pass succeeds. If an exception occurs earlier, the flag
            // stays false and the tiles keep their placeholders.
            PrimaLetturaFatta = true;
            // The usage, temperature and core fields were assigned without setters, so the tiles
            // are notified on every tick, not just the first.
            NotificaTessere();
        }
        catch (Exception ex) { Log.Warn("tuning", "misure dal vivo: " + ex.Message); }
        finally { _reading = false; }
    }

    /// <summary>
    /// A null or empty list keeps the previous rows. A count change replaces the rows with the
    /// fresh objects (for example 0 to 8 on the first read). An equal count copies Load and
    /// ClockMhz into the existing rows.
    /// </summary>
    private void UpdateCores(List<CpuCore> fresh)
    {
        if (fresh == null || fresh.Count == 0) return;
        if (Cores.Count != fresh.Count)
        {
            Cores.Clear();
            foreach (var c in fresh) Cores.Add(c);
            return;
        }
        for (int i = 0; i < fresh.Count; i++)
        {
            Cores[i].Load = fresh[i].Load;
            Cores[i].ClockMhz = fresh[i].ClockMhz;
        }
    }

    /// <summary>
    /// A count change rebuilds the rows, so an empty fresh list clears them. An equal count
    /// overwrites Name and Display in place, keeping the bound rows.
    /// </summary>
    private static void UpdateSensorGroup(ObservableCollection<SensorRow> target, IEnumerable<HwSensor> fresh)
    {
        var list = fresh.ToList();
        if (target.Count != list.Count)
        {
            target.Clear();
            for (int i = 0; i < list.Count; i++) target.Add(new SensorRow { Name = list[i].Name, Display = list[i].Display });
            return;
        }
        for (int i = 0; i < list.Count; i++)
        {
            target[i].Name = list[i].Name;
            target[i].Display = list[i].Display;
        }
    }

    // Richiamata dai comandi da clic (ApplicaProfilo) e dai setter delle
    // regolazioni.
    private async void ApplyValue(Func<bool> action, string workingMsg, string? riuscito = null, string? nomeDellaScelta = null)
    {
        // The working text shows before any work; the final text replaces it once the reread has
        // been displayed.
        PowerStatus = workingMsg;
        bool ok = false, errore = false;
        // Il nome della scelta, per la memoria della cura.
        var scelta = nomeDellaScelta ?? Loc.T("Regolazioni dell'energia (Prestazioni)", "Power settings (Performance)");
        LetturaEnergia lettura;
        try
        {
            // La memoria di questa cura dev'essere già pronta quando la scelta
            // tocca il sistema.
            (ok, lettura) = await Task.Run(() =>
            {
                // Any failure while resolving CuraServizi is swallowed, so the change still goes
                // ahead.
                try { App.Services?.GetService(typeof(CuraServizi)); } catch { }
                // The before-entry is taken ahead of the action. DopoIlCambio and SegnaLaScelta
                // run only when the action reports success.
                var voce = EnergiaComeEra.Attivo?.PrimaDiCambiare(scelta);
                var riuscita = action();
                if (riuscita) LentoAdesso.SegnaLaScelta(scelta);
                if (riuscita) EnergiaComeEra.Attivo?.DopoIlCambio(voce);
                // The reread runs in the same pool task right after the write, so the page shows
                // what Windows holds now, whether the write worked or not.
                return (riuscita, LeggiEnergia());
            });
        }
        catch (Exception ex) { Log.Error("tuning", ex); errore = true; lettura = await Task.Run(LeggiEnergia); }
        // Runs on the dispatcher thread, where the properties can be set. _suppressApply inside it
        // stops the reread from being written back.
        MostraEnergia(lettura);
        // Asks for a remeasure of "lentezza" only when the write succeeded.
        if (ok) CureEventi.Rimisura("lentezza");
        // An exception wins over a refusal, and a refusal wins over success. On success, the
        // caller's text is used, or the generic one.
        PowerStatus = errore
            ? Loc.T("Non riuscito (errore imprevisto).", "Failed (unexpected error).")
            : !ok
                ? Loc.T("Non riuscito: Windows non ha accettato la modifica. Qui sopra ci sono le regolazioni rilette da Windows.", "Failed: Windows didn't accept the change. Above are the settings as Windows reports them now.")
                : riuscito ?? Loc.T("Impostazione applicata.", "Setting applied.");
    }

    /// <summary>
    /// Every value starts at -1, meaning not read. If an exception stops LeggiEnergia partway, the
    /// remaining values stay -1.
    /// </summary>
    private sealed class LetturaEnergia
    {
        public PowerTuningService.PowerPlan? Piano;
        public int Min = -1, Max = -1, ParkMin = -1, ParkMax = -1, Boost = -1, Idle = -1, Cooling = -1, Usb = -1, Aspm = -1;
        /// <summary>
        /// Listed in the field order and used only for the all-readable test, so order does not
        /// matter there.
        /// </summary>
        public int[] Tutte => new[] { Min, Max, ParkMin, ParkMax, Boost, Idle, Cooling, Usb, Aspm };
    }

    /// <summary>
    /// Set only after EnsureSettingsVisible returns. If that call throws, it is tried again on the
    /// next read.
    /// </summary>
    private bool _ensuredVisible; // chiamata di EnsureSettingsVisible già fatta, una sola volta

    /// <summary>
    /// An exception is logged and the partly filled result is returned, so a single failing getter
    /// leaves -1 in it and in every later value.
    /// </summary>
    private LetturaEnergia LeggiEnergia()
    {
        var l = new LetturaEnergia();
        try
        {
            // EnsureSettingsVisible una volta sola, prima delle letture.
            if (!_ensuredVisible) { _power.EnsureSettingsVisible(); _ensuredVisible = true; }

            l.Piano = _power.GetActivePlan();
            l.Min = _power.GetMinProcState();
            l.Max = _power.GetMaxProcState();
            l.ParkMin = _power.GetParkMinCores();
            l.ParkMax = _power.GetParkMaxCores();
            l.Boost = _power.GetBoostMode();
            l.Idle = _power.GetIdleDisable();
            l.Cooling = _power.GetCoolingPolicy();
            l.Usb = _power.GetUsbSuspend();
            l.Aspm = _power.GetPciAspm();
        }
        catch (Exception ex) { Log.Warn("tuning", "rilettura dell'energia: " + ex.Message); }
        return l;
    }

    /// <summary>Scrive su tutti gli stati di questa scheda, con _suppressApply
    /// acceso perché i setter non riscrivano su Windows.</summary>
    private void MostraEnergia(LetturaEnergia l)
    {
        // Everything below writes through the public setters, which raise notifications but skip
        // the write to Windows while this flag is on.
        _suppressApply = true;
        try
        {
            // A null plan marks the plan as unread and blanks its name. PianoValore then shows
            // "-".
            _pianoLetto = l.Piano != null;
            _activePlanName = l.Piano?.Name ?? "";
            // _regolazioniLette è un AND su tutti i campi
            // (< 0 significa "illeggibile" per ciascuno di loro).
            _regolazioniLette = l.Tutte.All(v => v >= 0);
            // Only readable values overwrite. A -1 keeps the last shown value, and
            // _regolazioniLette above has already gone false.
            if (l.Min >= 0) MinProcState = l.Min;
            if (l.Max >= 0) MaxProcState = l.Max;
            if (l.ParkMin >= 0) ParkMinCores = l.ParkMin;
            if (l.ParkMax >= 0) ParkMaxCores = l.ParkMax;
            // Reads above 2 are clamped, so a read of 3 shows as 2, the top of the control's
            // range.
            if (l.Boost >= 0) BoostMode = l.Boost > 2 ? 2 : l.Boost;
            // Only 1 maps to true. Any other readable value, such as 0 or 2, shows as false.
            if (l.Idle >= 0) IdleDisabled = l.Idle == 1;
            // This is the reverse of the mapping in the CoolingActive setter: policy 1 is active.
            if (l.Cooling >= 0) CoolingActive = l.Cooling == 1;
            if (l.Usb >= 0) UsbSuspend = l.Usb == 1;
            if (l.Aspm >= 0) PciAspm = l.Aspm > 2 ? 2 : l.Aspm;
            // The setters raise these texts only outside suppression, so after a reread they are
            // raised here.
            OnPropertyChanged(nameof(BoostModeText));
            OnPropertyChanged(nameof(PciAspmText));
            // Matching uses the raw reads, not the clamped values copied above.
            _activeProfile = ProfiloDalleRegolazioni(l.Min, l.Max, l.Boost, l.ParkMin, l.ParkMax, l.Idle, l.Cooling, l.Usb, l.Aspm);
        }
        finally
        {
            _suppressApply = false;
            _energiaLetta = true;
            // _energiaLetta is set and NotificaPiano runs even if an assignment threw, so the plan
            // card always leaves its empty state.
            NotificaPiano(); // sempre, anche se una lettura non è riuscita
        }
    }

    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            PagefileStatus? pf = null;
            ChipsetInfo? cs = null;
            bool latency = false;
            LetturaEnergia? energia = null;
            // The four reads run one after another in a single pool task. If any of them throws,
            // nothing below runs and the catch sets StatusText.
            await Task.Run(() =>
            {
                energia = LeggiEnergia();
                pf = _service.GetPagefileStatus();
                cs = _service.GetChipsetInfo();
                latency = _service.FindLatencyMon() != null;
            });
            // energia is assigned first inside the task, and this line is reached only when the
            // whole task finished.
            MostraEnergia(energia!);
            _pagefile = pf;
            _chipset = cs;
            _strumentiLetti = true;
            // Written straight to the field, so the setter's NotificaStrumenti does not run twice.
            // The next two lines notify instead.
            _latencyMonInstalled = latency;
            NotificaStrumenti();
            OnPropertyChanged(nameof(LatencyMonInstalled));
        }
        catch (Exception ex) { StatusText = MessaggioDiErrore.PerLUtente("regolazioni", "errore", ex); }
        finally { IsBusy = false; }
    }

    // ── Memoria di riserva ──────────────────────────────────────────────────

    /// <summary>Nome del pezzo della cura.</summary>
    internal const string ChiaveMemoriaRiserva = "ram.file-di-scambio";

    /// <summary>
    /// Confirmation texts made available as static properties. RestorePagefileAsync does not show
    /// them; it starts the restore directly.
    /// </summary>
    public static string DomandaMemoriaRiserva =>
        Loc.T("Rimettere automatica la memoria di riserva?", "Set the paging file back to automatic?");
    public static string SpiegazioneMemoriaRiserva =>
        Loc.T("Windows torna a decidere da solo quanto spazio del disco usare. La modifica vale dal prossimo riavvio.", "Windows goes back to deciding on its own how much disk space to use. The change takes effect at the next restart.");

    /// <summary>
    /// The attribute names OnRimettiAutomatica as the caller. This method does no confirming of its
    /// own.
    /// </summary>
    [SenzaDomanda(SenzaDomandaAttribute.Perche.ChiestoDaChiChiama, "OnRimettiAutomatica")]
    private async Task RestorePagefileAsync()
    {
        // Refuses with an info toast while a load or another restore is running, so two restores
        // can never overlap.
        if (IsBusy) { Toast.Show(Loc.T("La pagina sta ancora lavorando. Riprova fra un momento.", "The page is still working: try again in a moment."), ToastKind.Info); return; }
        IsBusy = true;
        StatusText = Loc.T("La memoria di riserva torna automatica…", "Setting the paging file back to automatic…");
        try
        {
            var ok = await Task.Run(() => _service.RestoreAutomaticPagefile());
            // Cleared before the reload, because LoadAsync sets and clears IsBusy on its own. The
            // finally block clears it again on every path.
            IsBusy = false;
            // The reload refreshes the paging-file card with what Windows reports after the
            // change.
            await LoadAsync();
            CureEventi.Segnala(ChiaveMemoriaRiserva, ok, false);
            // Set after the reload, so it replaces any error text that LoadAsync may have written.
            StatusText = ok
                ? Loc.T("Fatto: la memoria di riserva la gestisce di nuovo Windows. Vale dal prossimo riavvio.",
                        "Done: Windows manages the paging file again. It takes effect at the next restart.")
                : Loc.T("Non riuscito: Windows non ha accettato la modifica.", "Failed: Windows didn't accept the change.");
        }
        catch (Exception ex) { StatusText = MessaggioDiErrore.PerLUtente("regolazioni", "errore", ex); }
        finally { IsBusy = false; }
    }

    private void OpenSupport()
    {
        // With no address, the click does nothing and StatusText is unchanged.
        if (!HasSupportUrl) return;
        // HasSupportUrl has just confirmed that _chipset and its SupportUrl are present.
        var aviso = _service.OpenSupportSite(_chipset!.SupportUrl!);
        // Apertura riuscita → messaggio normale; pagina non aperta → messaggio
        // di OpenSupportSite.
        StatusText = aviso.Length > 0 ? aviso
            : SitoUfficiale
                ? Loc.T("Aperto nel browser il sito del produttore: i driver si cercano col modello della scheda madre.", "The manufacturer’s site is open in the browser: look for the drivers by motherboard model.")
                : Loc.T("Aperta nel browser una ricerca col modello della scheda madre.", "A search with the motherboard model is open in the browser.");
    }

    private void OpenLatencyMon()
    {
        // The download page is opened only when the launch fails, because the second call sits on
        // the false branch.
        var ok = _service.LaunchLatencyMon();
        StatusText = EsitoLatencyMon(ok, ok ? "" : _service.OpenLatencyMonDownload());
    }

    /// <summary>Testo dopo il clic su LatencyMon: avvio riuscito, motivo del ripiego,
    /// o pagina del download.</summary>
    internal static string EsitoLatencyMon(bool avviato, string motivoDownload)
    {
        // Launch success wins. Otherwise a reason returned by OpenLatencyMonDownload is shown as
        // it is, and an empty reason gives the standard download message.
        if (avviato)
            return Loc.T("LatencyMon è aperto: il pulsante “Start” nella sua finestra comincia la misura.",
                         "LatencyMon is open: the “Start” button in its window starts measuring.");
        if (motivoDownload.Length > 0) return motivoDownload;
        return Loc.T("LatencyMon non è installato: aperta nel browser la pagina ufficiale da cui si scarica.",
                     "LatencyMon isn't installed: the official download page is open in the browser.");
    }

    /// <summary>
    /// Only stops the timer. A second call returns at once because of _disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _monitorTimer.Stop();
    }
}
