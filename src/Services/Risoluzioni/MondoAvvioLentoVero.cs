/*
 * Reads what lies behind a slow start and changes some of it: boot times from the diary, startup
 * entries grouped by program with their measured cost, Hyper-V machines and their automatic start
 * action through WMI, Fast Startup from the registry, and whether the Windows disk is mechanical.
 * Reads catch their failures and fall back to -1, empty lists or null, so the page always gets an
 * answer. Changes to startup entries first pass through Scegli, which must find exactly one entry,
 * and are then handed to StartupService. Hyper-V start actions are changed by a PowerShell command
 * built in ComandoAvvio and run by ImpostaAvvio.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Gli strumenti che la pagina usa per toccare il computer.
/// </summary>
public sealed class MondoAvvioLentoVero : IMondoAvvioLento
{
    private readonly StartupService _avvio;
    private readonly DiarioService _diario;
    private readonly EventLogService _eventi;

    public MondoAvvioLentoVero(StartupService avvio, DiarioService diario, EventLogService eventi)
    {
        _avvio = avvio;
        _diario = diario;
        _eventi = eventi;
    }

    /// <summary>
    /// Dal diario: quanto ci mette di solito ad accendersi e quanto ci ha
    /// messo l'ultima volta; -1 dove non si sa.
    /// </summary>
    public (double Solito, double UltimaVolta) SecondiDiAccensione()
    {
        try
        {
            // The summary covers the whole diary as of now; a missing usual time or a missing last
            // boot becomes -1 in the tuple, and any exception makes both -1.
            var q = AvvioStorico.Accensione(_diario.Load(), DateTime.Now);
            return (q.Solito ?? -1, q.Ultima?.Secondi ?? -1);
        }
        catch { return (-1, -1); }
    }

    /// <summary>
    /// Le voci di avvio raggruppate per il programma a cui appartengono, con
    /// quanto ha pesato ciascuna sull'accensione.
    /// </summary>
    public List<ProgrammaAllAvvio> Programmi()
    {
        var programmi = new List<ProgrammaAllAvvio>();
        var voci = _avvio.TutteLeVoci();
        List<VoceRitardoAvvio> ritardi;
        // This is the same event log read as CauseNelRegistro, but with 100 in place of 10 for
        // Riassumi; if it throws, rows are still built and simply carry no cost.
        try { ritardi = ContoAccensione.Riassumi(_eventi.LeggiRitardiAvvio(60, 30), 100); }
        catch { ritardi = new(); }
        // Classification runs on every entry before the rows are built, because the rows read
        // DiSistema and MotivoSistema.
        foreach (var v in voci)
        {
            v.RiconosciSistema();
        }
        // Maps each entry to the program that holds it; if one entry were listed under two
        // programs, the later program would win.
        var perVoce = new Dictionary<StartupItem, ProgrammaDiAvvio>();
        foreach (var p in ProgrammiDellAvvio.Programmi(voci))
        {
            foreach (var v in p.Voci)
            {
                perVoce[v] = p;
            }
        }
        foreach (var v in voci)
        {
            // An entry that belongs to no program still gets a row, with an empty program key and
            // name.
            perVoce.TryGetValue(v, out var programma);
            var riga = new ProgrammaAllAvvio
            {
                Programma = programma?.Chiave ?? "",
                NomeProgramma = programma?.Nome ?? "",
                Nome = v.NomeVisibile,
                Comando = v.Command ?? "",
                Attivo = v.Attivo,
                DiSistema = v.DiSistema,
                MotivoSistema = v.MotivoSistema,
                Protetto = Eccezioni.Correnti.SempreAllAvvio(v),
                Voce = Identita(v),
            };
            try
            {
                // A cost of 3 seconds or more marks the row as heavy, so 2.9 is not heavy and 3.0
                // is; a failed match leaves only this row without a cost.
                var costo = AvvioStorico.TrovaCosto(v, ritardi);
                if (costo != null)
                {
                    riga.CostoSecondi = costo.Secondi;
                    riga.Pesante = costo.Secondi >= 3d;
                }
            }
            catch { }
            programmi.Add(riga);
        }
        return programmi;
    }

    /// <summary>
    /// Le cause di ritardo lette dal registro eventi.
    /// </summary>
    public List<VoceRitardoAvvio> CauseNelRegistro()
    {
        try { return ContoAccensione.Riassumi(_eventi.LeggiRitardiAvvio(60, 30), 10); }
        catch { return new(); }
    }

    /// <summary>
    /// Only settings of type Realized are read, and each row needs a parsable, non-empty
    /// identifier. On any error, the machines collected so far are still returned.
    /// </summary>
    public List<MacchinaVirtualeAllAvvio> MacchineVirtuali()
    {
        var elenco = new List<MacchinaVirtualeAllAvvio>();
        try
        {
            using var cercatore = new ManagementObjectSearcher(
                @"root\virtualization\v2",
                "SELECT VirtualSystemIdentifier, ElementName, AutomaticStartupAction FROM Msvm_VirtualSystemSettingData WHERE VirtualSystemType = 'Microsoft:Hyper-V:System:Realized'");
            foreach (var riga in cercatore.Get().Cast<ManagementObject>())
            {
                if (!Guid.TryParse(riga["VirtualSystemIdentifier"]?.ToString(), out var id) || id == Guid.Empty)
                {
                    continue;
                }
                elenco.Add(new MacchinaVirtualeAllAvvio
                {
                    Id = id,
                    Nome = riga["ElementName"]?.ToString() ?? "",
                    Azione = AzioneDaWmi(riga["AutomaticStartupAction"]),
                });
            }
        }
        catch (Exception ex)
        {
            // Hyper-V assente o non leggibile.
            Log.Info("dottore-avvio", "macchine virtuali non lette: " + ex.Message);
        }
        return elenco;
    }

    /// <summary>
    /// A null or unconvertible value falls back to 2. Only 3 and 4 have their own names, so 2 and
    /// any other code become Nothing; for example, "4" converts to 4 and gives Start.
    /// </summary>
    internal static string AzioneDaWmi(object valore)
    {
        int codice;
        try
        {
            codice = Convert.ToInt32(valore ?? 2, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            codice = 2;
        }
        return codice switch
        {
            3 => "StartIfRunning",
            4 => "Start",
            _ => "Nothing",
        };
    }

    public bool NonAvviareLaMacchina(Guid id, out string messaggio)
    {
        return ImpostaAvvio(id, "Nothing", out messaggio);
    }

    /// <summary>
    /// Any action other than Start is restored as StartIfRunning, so restoring never sets Nothing.
    /// </summary>
    public bool RimettiAvvioMacchina(Guid id, string azione, out string messaggio)
    {
        return ImpostaAvvio(id, azione == "Start" ? "Start" : "StartIfRunning", out messaggio);
    }

    /// <summary>
    /// Il comando PowerShell che cambia l'azione all'avvio di una macchina:
    /// il guid è formattato e l'azione è una di tre, così nel comando non
    /// entra altro.
    /// </summary>
    internal static string ComandoAvvio(Guid id, string azione)
    {
        // The guid in D form is only hex digits and hyphens, so it cannot break out of the single
        // quotes. Error action Stop on both cmdlets makes a failure in either one end the command.
        return "Get-VM -Id '" + id.ToString("D") + "' -ErrorAction Stop"
             + " | Set-VM -AutomaticStartAction "
             + (azione == "Start" || azione == "StartIfRunning" ? azione : "Nothing")
             + " -ErrorAction Stop";
    }

    private static bool ImpostaAvvio(Guid id, string azione, out string messaggio)
    {
        messaggio = "";
        // An empty guid is refused before PowerShell is started.
        if (id == Guid.Empty)
        {
            messaggio = BraleTra.Helpers.Loc.T("macchina non indicata", "no machine given");
            return false;
        }
        // Waits at most 30 seconds; standard output is not captured, since only the exit code and
        // StdErr are used below.
        var r = ProcessRunner.Run("powershell.exe", new[]
        {
            "-NoProfile", "-NonInteractive", "-Command",
            ComandoAvvio(id, azione),
        }, 30_000, redirectStdout: false);
        // Success needs all three: the process started, it did not time out, and it exited with 0.
        if (!r.StartFailed && !r.TimedOut && r.ExitCode == 0)
        {
            return true;
        }
        Log.Warn("dottore-avvio", "Set-VM " + azione + " non riuscito (" + r.ExitCode + "): " + (r.StdErr ?? "").Trim());
        // The message checks for a start failure first, then a timeout, and otherwise reports that
        // Hyper-V refused.
        messaggio = r.StartFailed
            ? BraleTra.Helpers.Loc.T("PowerShell non è partito", "PowerShell didn't start")
            : (r.TimedOut
                ? BraleTra.Helpers.Loc.T("Hyper-V non ha risposto in tempo", "Hyper-V didn't answer in time")
                : BraleTra.Helpers.Loc.T("Hyper-V ha rifiutato il cambio", "Hyper-V refused the change"));
        return false;
    }

    /// <summary>
    /// Avvio rapido acceso o spento, dal registro; null se non si sa.
    /// </summary>
    public bool? AvvioRapido()
    {
        try
        {
            using var chiave = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Power");
            using var potenza = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Power");
            // A value that is missing or not a DWORD reads as null through the int? cast, and
            // AvvioRapidoEffettivo then decides.
            return AvvioRapidoEffettivo(
                chiave?.GetValue("HiberbootEnabled") as int?,
                potenza?.GetValue("HibernateEnabled") as int?,
                potenza?.GetValue("HibernateEnabledDefault") as int?);
        }
        catch
        {
            return null;
        }
    }

    public bool DiscoDiSistemaMeccanico()
    {
        // An unknown disk type counts as not mechanical.
        return DiscoDiWindowsMeccanico() ?? false;
    }

    public static bool? DiscoDiWindowsMeccanico()
    {
        try
        {
            // For a system directory under C:\, the root is "C:\", and its first two characters
            // "C:" are the key used to find the disk number.
            var radice = System.IO.Path.GetPathRoot(Environment.SystemDirectory) ?? "";
            if (radice.Length < 2)
            {
                return null;
            }
            if (!CopiaDiSalvataggio.DiscoPerLettera().TryGetValue(radice.Substring(0, 2), out var disco))
            {
                return null;
            }
            // The disk number is written with invariant culture because it goes straight into the
            // WQL DeviceId filter.
            using var cercatore = new ManagementObjectSearcher(
                @"root\Microsoft\Windows\Storage",
                "SELECT MediaType, BusType, SpindleSpeed FROM MSFT_PhysicalDisk WHERE DeviceId = '"
                    + disco.ToString(CultureInfo.InvariantCulture) + "'");
            using var risultati = cercatore.Get();
            foreach (var riga in risultati)
            {
                using (riga)
                {
                    // A missing MediaType or BusType becomes 0 and a missing SpindleSpeed becomes
                    // -1; only the first row returned is used.
                    int tipo = riga["MediaType"] != null ? Convert.ToInt32(riga["MediaType"], CultureInfo.InvariantCulture) : 0;
                    int bus = riga["BusType"] != null ? Convert.ToInt32(riga["BusType"], CultureInfo.InvariantCulture) : 0;
                    long giri = riga["SpindleSpeed"] != null ? Convert.ToInt64(riga["SpindleSpeed"], CultureInfo.InvariantCulture) : -1;
                    return MeccanicoDalTipo(TipoUnita.Decidi(
                        tipo, bus,
                        giri < 0 || giri >= uint.MaxValue ? -1 : (int)giri));
                }
            }
            // No matching physical disk means the type is unknown.
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// HDD is mechanical, SSD and NVMe are not, and any other label, unknown included, gives null.
    /// </summary>
    internal static bool? MeccanicoDalTipo(string tipo)
    {
        return tipo switch
        {
            "HDD" => true,
            "SSD" or "NVMe" => false,
            _ => null,
        };
    }

    /// <summary>
    /// Hiberboot conta solo se l'ibernazione è accesa; se non è scritta si
    /// guarda il valore di serie.
    /// </summary>
    public static bool? AvvioRapidoEffettivo(
        int? hiberboot, int? ibernazione, int? ibernazioneDiSerie)
    {
        if (hiberboot is null)
        {
            return null;
        }
        if (hiberboot == 0)
        {
            return false;
        }
        // Example: hiberboot 1 with no HibernateEnabled and a default of 1 gives true; hiberboot 1
        // with HibernateEnabled 0 gives false whatever the default is.
        int? efficace = ibernazione ?? ibernazioneDiSerie;
        if (efficace is null)
        {
            return null;
        }
        return efficace != 0;
    }

    internal static string Identita(StartupItem i)
    {
        // Location L and Name N give "@L:N". The leading @ is what Scegli uses to tell an identity
        // apart from a plain name.
        return "@" + i.Location + ":" + i.Name;
    }

    /// <summary>
    /// Con l'identità (che comincia con @) si cerca la voce precisa; sennò
    /// si cerca per nome, e vale solo se la voce trovata è una sola.
    /// </summary>
    internal static StartupItem? Scegli(IEnumerable<StartupItem> voci, string chi, out string messaggio)
    {
        messaggio = "";
        // An identity must match in full, ignoring case; a plain name may match either
        // NomeVisibile or Name.
        var trovate = chi.StartsWith("@", StringComparison.Ordinal)
            ? voci.Where(v => string.Equals(Identita(v), chi, StringComparison.OrdinalIgnoreCase)).ToList()
            : voci.Where(v => v.NomeVisibile.Equals(chi, StringComparison.OrdinalIgnoreCase)
                           || v.Name.Equals(chi, StringComparison.OrdinalIgnoreCase)).ToList();
        if (trovate.Count == 1)
        {
            return trovate[0];
        }
        // Zero matches and several matches both return null, each with its own message.
        messaggio = trovate.Count == 0
            ? BraleTra.Helpers.Loc.T("voce non trovata", "entry not found")
            : BraleTra.Helpers.Loc.T("più voci con questo nome: si sceglie dalla pagina Avvio", "several entries with this name: choose it from the Startup page");
        return null;
    }

    public bool Disattiva(string nome, out string messaggio)
    {
        // Only active entries are searched; system entries and those the user keeps always at
        // startup are refused before DisableStartupItem is called.
        var voce = Scegli(_avvio.TutteLeVoci().Where(v => v.Attivo), nome, out messaggio);
        if (voce == null)
        {
            return false;
        }
        // Classification is run again here because DiSistema is checked right after.
        voce.RiconosciSistema();
        if (voce.DiSistema)
        {
            messaggio = BraleTra.Helpers.Loc.T("voce di sistema: non si tocca", "system entry: not touched");
            return false;
        }
        if (Eccezioni.Correnti.SempreAllAvvio(voce))
        {
            messaggio = BraleTra.Helpers.Loc.T("sempre all'avvio per scelta dell'utente: non si tocca", "always at startup by the user's choice: not touched");
            return false;
        }
        return _avvio.DisableStartupItem(voce, out messaggio);
    }

    /// <summary>
    /// Rimette all'avvio una voce disattivata.
    /// </summary>
    public bool Riattiva(string nome, out string messaggio)
    {
        // Only disabled entries are searched, and no system or protection check applies when
        // restoring.
        var voce = Scegli(_avvio.GetDisabledItems(), nome, out messaggio);
        if (voce == null)
        {
            return false;
        }
        return _avvio.RestoreStartupItem(voce, out messaggio);
    }
}
