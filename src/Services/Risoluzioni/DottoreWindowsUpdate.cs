/*
 * Gathers facts about the health of Windows Update and turns them into a diagnosis. Rileva calls
 * LeggiFatti, which fills one FattiWindowsUpdate with data from the watched services, the System
 * event log, update history, registry policies, pending reboots, cache folder sizes and free disk
 * space. Most steps are wrapped so one failed probe does not stop the rest. Valuta then builds the
 * diagnosis and StoriaDeiServizi enriches it. Outside collaborators are settable delegates with
 * real defaults, so each can be replaced. The probes that touch the live system run only when the
 * service reader reports Vero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il dottore di Windows Update. Raccoglie i fatti (servizi, errori negli eventi, storico degli
/// aggiornamenti, criteri, proxy, riavvii in attesa, cache e disco) e ne ricava la diagnosi.
/// </summary>
public sealed partial class DottoreWindowsUpdate
{
    /// <summary>Codice di "Aggiornamenti in attesa".</summary>
    public const string CodiceAggiornamentiInAttesa = "aggiornamenti-in-attesa";
    /// <summary>Esito 0x80242014: l'installazione aspetta il riavvio per finire.</summary>
    public const int CodiceAspettaIlRiavvio = -2145116140;
    public const int SecondiDiAttesa = 20;
    /// <summary>
    /// LeggiEventi turns this into milliseconds for the event-log time filter: 14 days =
    /// 1,209,600,000 ms.
    /// </summary>
    public const int GiorniEventi = 14;    // finestra degli errori degli ultimi giorni
    public const int GiorniStorico = 30;   // finestra degli aggiornamenti falliti
    public const double CacheGonfiaGb = 3.0;
    public const double DiscoBassoGb = 10.0; // sotto: senza spazio gli aggiornamenti non passano
    public const double DiscoCriticoGb = 4.0;
    private const string Prefisso = ".tfx-";
    /// <summary>
    /// Besides reading services, its Vero flag decides whether constructors and LeggiFatti run the
    /// live-system probes.
    /// </summary>
    private readonly IServiziDiWindows _windows;
    private readonly RegistroCure? _registro;
    /// <summary>
    /// LeggiFatti measures its Download subfolder and uses this path's root to choose which disk to
    /// measure.
    /// </summary>
    private readonly string _softwareDistribution;
    private readonly string _catroot2;

    public const int GiorniPerSuperato = 7;
    public const string ChiaveCriteri = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
    public const string ChiaveCriteriAu = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
    public const string ChiavePausa = @"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings";
    public const int GiorniPausaDaCriterio = 35;
    /// <summary>
    /// Key under which CollegaAnnulla registers AnnullaBlocchi in the cure undo table.
    /// </summary>
    public const string RipristinoBlocchi = "windows-update-blocchi";
    /// <summary>
    /// Key under which CollegaAnnulla registers AnnullaProfondo.
    /// </summary>
    public const string RipristinoProfondo = "windows-update-profondo";
    public const string ChiaveIdentita = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate";

    /// <summary>
    /// Il motivo per cui la riparazione non parte: il primo servizio guardato che risulta
    /// disattivato. Vuoto se nessuno lo è.
    /// </summary>
    public static string PercheServiziSpenti(System.Collections.Generic.IEnumerable<string> servizi, System.Func<string, InfoServizio> leggi)
    {
        // A null sequence counts as empty and gives "". Services are checked in the order given,
        // so the first disabled one decides the message.
        foreach (var s in servizi ?? [])
        {
            InfoServizio? info = null;
            try { info = leggi(s); } catch { } // un diniego non è il suo tipo di avvio: si salta
            // Skips a service if reading it threw (info stays null) or if it does not exist. The
            // message depends on whether the name is in ServiziDaFermare, compared
            // case-insensitively: those get the "re-enable" hint, and any other service gets the
            // text saying its startup is not changed.
            if (info is { Esiste: true, Avvio: TipoAvvio.Disabilitato })
                return Array.Exists(ServiziDaFermare, n => n.Equals(s, StringComparison.OrdinalIgnoreCase))
                    ? BraleTra.Helpers.Loc.T("Riparazione non avviata: {0} è disattivato e non ripartirebbe. Prima va riattivato (pulsante “Riattiva”).",
                        "Repair not started: {0} is disabled and wouldn't start again. It must be re-enabled first (“Re-enable” button).", NomeUmano(s))
                    : BraleTra.Helpers.Loc.T("Riparazione non avviata: {0} è disattivato, e senza di lui gli aggiornamenti non si installano nemmeno dopo la riparazione. BraleTra non cambia l'avvio di questo servizio: va rimesso com'era di serie da Servizi di Windows (services.msc) o da chi gestisce il computer. Niente è stato toccato.",
                        "Repair not started: {0} is disabled, and without it updates don't install even after the repair. BraleTra doesn't change this service's startup: it must be set back to its default from Windows Services (services.msc) or by whoever manages the computer. Nothing was touched.", NomeUmano(s));
        }
        // An empty string means no watched service blocks the repair.
        return "";
    }
    /// <summary>Il RUMORE DI FONDO: se è attiva una cura che ferma Windows Update, il Dottore dice PERCHÉ adesso no.</summary>
    public System.Func<string> PercheNonAdesso { get; set; }
    /// <summary>La ricerca degli aggiornamenti disponibili; il costruttore col registro la collega alla ricerca vera.</summary>
    public System.Func<System.TimeSpan, EsitoRicercaWu> CercaAggiornamenti { get; set; }

    /// <summary>
    /// Uses real services and no cure registry, so UltimaCacheMessaDaParte always stays null.
    /// </summary>
    public DottoreWindowsUpdate() : this(new ServiziDiWindowsVeri(), null) { }

    /// <summary>
    /// LeggiFatti and ServerAggiornamenti pass this to LeggiCause, so replacing it redirects every
    /// policy read.
    /// </summary>
    public System.Func<string, string, object?> LeggiRegistro { get; set; } = LeggiHklm;

    /// <summary>
    /// Default paths sit under the Windows folder, for example C:\Windows\SoftwareDistribution.
    /// Only this constructor assigns the real update search. Built with the four-argument one,
    /// CercaAggiornamenti stays unset until a caller assigns it.
    /// </summary>
    public DottoreWindowsUpdate(IServiziDiWindows windows, RegistroCure? registro) : this(windows, registro,
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SoftwareDistribution"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "catroot2"))
    {
        CercaAggiornamenti = CercaDavvero;
    }

    public System.Func<System.Nullable<bool>> InDominio { get; set; } = LeggiInDominio;
    public System.Func<string, string, bool> TogliValore { get; set; } = TogliHklm;
    public CassaforteCure Cassaforte { get; set; } = new CassaforteCure();
    public System.Func<List<string>> FileCodaBits { get; set; } = FileCodaBitsVeri;
    public System.Func<int> AzzeraIdentita { get; set; } = AzzeraIdentitaVera;
    public System.Func<Dictionary<string, string>> LeggiIdentita { get; set; } = LeggiIdentitaVera;
    public System.Func<Dictionary<string, string>, int> RimettiIdentita { get; set; } = RimettiIdentitaVera;
    public System.Func<string> LeggiProxy { get; set; } = LeggiProxyVero;
    /// <summary>
    /// Runs netsh winhttp reset proxy with a 30-second timeout and returns netsh's exit code.
    /// </summary>
    public System.Func<int> ResetProxy { get; set; } = () =>
        ProcessRunner.Run(ProcessRunner.ResolveSystemExe("netsh.exe"), new[] { "winhttp", "reset", "proxy" }, 30000, false, null).ExitCode;
    /// <summary>
    /// Same as ResetProxy, but sets the given server as the WinHTTP proxy.
    /// </summary>
    public System.Func<string, int> ImpostaProxy { get; set; } = server =>
        ProcessRunner.Run(ProcessRunner.ResolveSystemExe("netsh.exe"), new[] { "winhttp", "set", "proxy", server }, 30000, false, null).ExitCode;
    public System.Func<int, System.Nullable<bool>> AscoltaInLocale { get; set; } = AscoltaInLocaleVero;

    public DottoreWindowsUpdate(IServiziDiWindows windows, RegistroCure? registro, string softwareDistribution, string catroot2)
    {
        _windows = windows;
        _registro = registro;
        _softwareDistribution = softwareDistribution;
        _catroot2 = catroot2;
        // With a reader that is not Vero, these stay unassigned, and PercheNonAdesso is null.
        // LeggiFatti tolerates that through its null-conditional call.
        if (windows is { Vero: true })
        {
            PercheNonAdesso = () => RiavvioInAttesa.PercheNonAdesso(RiavvioInAttesa.LeggiSenzaChiedere());
            LeggiWinHttpGrezzo = DottoreRete.LeggiImpostazioniWinHttp;
            ScriviWinHttpGrezzo = ScriviWinHttpVero;
            // Reuses LeggiCause on a throwaway facts object, with domain membership unknown, only
            // to pull out the company update server.
            ServerAggiornamenti = () => { var f = new FattiWindowsUpdate(); LeggiCause(f, LeggiRegistro, null); return f.ServerAziendale; };
        }
    }

    /// <summary>Collega alle cure gli annullatori delle riparazioni del Dottore.</summary>
    public void CollegaAnnulla(CuraServizi cure)
    {
        // A null target is ignored.
        if (cure == null) return;
        cure.AnnullaCartelle = Annulla;
        // Indexer assignment replaces any earlier handler under the same key, so calling this
        // twice leaves one entry per key.
        cure.Annullatori[RipristinoProfondo] = AnnullaProfondo;
        cure.Annullatori[RipristinoBlocchi] = AnnullaBlocchi;
    }

    public EsitoRiparazioneWindowsUpdate UltimaRiparazione { get; private set; }

    public DiagnosiWindowsUpdate Rileva()
    {
        FattiWindowsUpdate fatti;
        try
        {
            // If reading throws, a diagnosis is still produced from empty facts marked Letti =
            // false.
            fatti = LeggiFatti();
        }
        catch (Exception ex)
        {
            Log.Warn("dottore-wu", "lettura non riuscita: " + ex.Message);
            fatti = new FattiWindowsUpdate { Letti = false };
        }
        var diagnosi = Valuta(fatti);
        StoriaDeiServizi.Arricchisci(diagnosi, _windows);
        return diagnosi;
    }

    public DiagnosiWindowsUpdate Rivaluta(FattiWindowsUpdate fatti)
    {
        // Judges facts that were already read, without probing the system again.
        var diagnosi = Valuta(fatti);
        StoriaDeiServizi.Arricchisci(diagnosi, _windows);
        return diagnosi;
    }

    // Conta solo i fallimenti (codice 4) dentro la finestra e non più vecchi della linea di base.
    internal static bool FallimentoDaContare(int codice, DateTime quando, DateTime taglio)
        => codice == 4 && quando >= taglio && !LineaDiBaseErrori.Vecchio(quando);

    public FattiWindowsUpdate LeggiFatti()
    {
        // A null marketing version is stored as "".
        var f = new FattiWindowsUpdate { VersioneInstallata = VersioneWindows.VersioneCommerciale ?? "" };
        try
        {
            (f.Prodotto, f.VersioneRegistro, f.Edizione, f.TipoProdotto) = DottoreSicurezzaWindows.LeggiVersioneDelPc();
        }
        catch { }
        // Any failure leaves the default pending-update count.
        try { f.AggiornamentiInAttesa = MisureDelGiorno.Aggiornamenti; } catch { }
        foreach (var nome in ServiziGuardati)
        {
            // A service whose read throws is recorded as non-existent, so every watched name
            // always has an entry.
            try { f.Servizi[nome] = _windows.Leggi(nome); }
            catch { f.Servizi[nome] = new InfoServizio { Nome = nome, Esiste = false }; }
        }
        try { LeggiEventi(f); }
        catch (Exception ex) { Log.Warn("dottore-wu", "eventi: " + ex.Message); }
        try { LeggiStorico(f); }
        catch (Exception ex) { Log.Warn("dottore-wu", "storico: " + ex.Message); }
        bool? inDominio = null;
        // Stays null when membership is unknown or the probe throws; LeggiCause receives the null.
        try { inDominio = InDominio(); } catch { }
        LeggiCause(f, LeggiRegistro, inDominio);
        f.CriteriLocali = CriteriLocali.DelComputer();
        if (_windows.Vero)
            f.ConnessioneAConsumo = ConnessioneAConsumoVera();
        if (_windows.Vero)
            f.GuaiNoti = GuaiNotiDiMicrosoft.DiQuestoPc();
        // This extra cause reading runs only on a live system, and only when the facts gathered so
        // far set Fallisce0922.
        if (_windows.Vero && f.Fallisce0922)
        {
            try { f.Cause0922 = LetturaCause0922.Leggi(); }
            catch (Exception ex) { Log.Warn("dottore-wu", "0922: " + ex.Message); }
        }
        // A null result leaves both reboot flags at their defaults.
        var riavvio = RiavvioInAttesa.Leggi();
        if (riavvio.HasValue)
        {
            f.RiavvioDiWindowsUpdate = riavvio.Value.Item1;
            f.RiavvioDiComponenti = riavvio.Value.Item2;
            f.RiavvioInAttesa = f.RiavvioDiWindowsUpdate || f.RiavvioDiComponenti;
        }
        // Updates waiting for a reboot force the Windows Update reboot flag, even if the registry
        // check reported none.
        if (f.AspettanoIlRiavvio > 0)
        {
            f.RiavvioDiWindowsUpdate = true;
            f.RiavvioInAttesa = true;
        }
        try { f.CureFerme = PercheNonAdesso?.Invoke() ?? ""; } catch { }
        LeggiPerLaDiagnosiProfonda(f);
        try
        {
            f.CacheDownloadGb = PesoGb(Path.Combine(_softwareDistribution, "Download"));
            f.Catroot2Gb = PesoGb(_catroot2);
        }
        catch (Exception ex) { Log.Warn("dottore-wu", "cache: " + ex.Message); }
        try
        {
            // For example, "C:\Windows\SoftwareDistribution" gives "C:\". A relative path gives an
            // empty root, and then the disk is not measured.
            var radice = Path.GetPathRoot(_softwareDistribution) ?? "";
            if (radice.Length > 0)
            {
                var disco = SpazioDisco.Leggi(radice);
                if (disco != null)
                {
                    f.DiscoLiberiGb = disco.LiberiGb;
                    f.DiscoTotaleGb = disco.TotaleGb;
                }
            }
        }
        catch (Exception ex) { Log.Warn("dottore-wu", "disco: " + ex.Message); }
        return f;
    }

    private void LeggiPerLaDiagnosiProfonda(FattiWindowsUpdate f)
    {
        // Picks the oldest open problem tried at least twice, and reads the component cause
        // starting from that day's date.
        var ripetuto = f.Aperti.Where(a => a.Tentativi >= 2).OrderBy(a => a.DalGiorno).FirstOrDefault();
        if (_windows.Vero && ripetuto != null)
            f.CausaCbs = CausaDaiComponenti.Leggi(ripetuto.DalGiorno.Date);
        try
        {
            // Finds the latest cache reset that succeeded and was not undone. DefaultIfEmpty makes
            // Max return null instead of throwing when there is none. A null registry also yields
            // null.
            f.UltimaCacheMessaDaParte = _registro?.Elenco()
                .Where(v => string.Equals(v.Chiave, "windows-update.ripristina", StringComparison.Ordinal) && v.Riuscita && !v.Annullata)
                .Select(v => (DateTime?)v.Quando)
                .DefaultIfEmpty()
                .Max();
        }
        catch (Exception ex) { Log.Warn("dottore-wu", "registro delle cure: " + ex.Message); }
    }

    // Gli errori dei pacchetti e dei prodotti dello Store non sono aggiornamenti di Windows.
    internal static bool EEventoDiAggiornamentoWindows(string messaggio)
        => !PacchettoDelloStore.IsMatch(messaggio ?? "") && !ProdottoDelloStore.IsMatch(messaggio ?? "");

    private static void LeggiEventi(FattiWindowsUpdate f)
    {
        long finestraMs = (long)TimeSpan.FromDays(GiorniEventi).TotalMilliseconds;
        // Asks for Level 2 (error) events from the WindowsUpdateClient provider, created within
        // the window.
        string filtro = "*[System[Provider[@Name='Microsoft-Windows-WindowsUpdateClient'] and (Level=2) and TimeCreated[timediff(@SystemTime) <= "
            + finestraMs.ToString(CultureInfo.InvariantCulture) + "]]]";
        // Newest first, so the break on the first old event skips everything older, and the first
        // code found is the most recent.
        var query = new EventLogQuery("System", PathType.LogName, filtro) { ReverseDirection = true };
        int errori = 0;
        using (var lettore = new EventLogReader(query))
        {
            for (var evento = lettore.ReadEvent(); evento != null; evento = lettore.ReadEvent())
            {
                using (evento)
                {
                    if (LineaDiBaseErrori.Vecchio(evento.TimeCreated))
                        break;
                    string testo = "";
                    // If formatting the description throws, the text stays empty and the event is
                    // still counted.
                    try { testo = evento.FormatDescription() ?? ""; } catch { }
                    // Store package and product errors are skipped entirely and do not count
                    // toward the total.
                    if (!EEventoDiAggiornamentoWindows(testo))
                        continue;
                    errori++;
                    // Only the newest event's hexadecimal code is kept.
                    if (f.UltimoCodiceEvento.Length == 0)
                    {
                        var codice = CodiceEsadecimale.Match(testo);
                        if (codice.Success)
                            f.UltimoCodiceEvento = codice.Value;
                    }
                    // Stops after 500 counted errors.
                    if (errori >= 500)
                        break;
                }
            }
            // Set only when reading finishes. If the reader throws, the count keeps its old value,
            // and LeggiFatti logs the failure.
            f.ErroriEventi = errori;
        }
    }

    /// <summary>
    /// Checks the live registry.
    /// </summary>
    public static bool InterrogareRiattiva() => InterrogareRiattiva(LeggiAvvioDalRegistro);

    // Vero se uno dei servizi da fermare ha l'avvio disattivato (Start = 4).
    public static bool InterrogareRiattiva(System.Func<string, int?> avvio)
    {
        foreach (var servizio in ServiziDaFermare)
        {
            // Start = 4 means disabled. The first disabled service returns true.
            if (avvio(servizio) == 4)
                return true;
        }
        return false;
    }

    private static int? LeggiAvvioDalRegistro(string servizio)
    {
        try
        {
            using var chiave = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + servizio);
            // A missing key, a missing value or a non-integer value gives null, which is never
            // treated as disabled.
            return chiave?.GetValue("Start") is int avvio ? avvio : null;
        }
        catch
        {
            // A failed read, such as a denied key, also gives null.
            return null;
        }
    }

    private static void LeggiStorico(FattiWindowsUpdate f)
    {
        var voci = LeggiVociStorico();
        // Null means the history could not be read, so the facts keep their defaults.
        if (voci == null)
            return;
        // An empty history means zero failures, and the last result counts as successful.
        if (voci.Count == 0)
        {
            f.AggiornamentiFalliti = 0;
            f.UltimoRiuscito = true;
            return;
        }
        // The boot time is now minus the uptime. For example, a TickCount64 of 7,200,000 ms places
        // the boot two hours ago.
        RiassumiStorico(f, voci, DateTime.Now, DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64));
    }
}
