using System.Diagnostics;
using System.IO;
using System.Management;
using BraleTra.Helpers;
using Microsoft.Win32;

namespace BraleTra.Services;

/// <summary>
/// I punti di ripristino di Windows: si leggono e si creano attraverso la classe SystemRestore di
/// WMI (root\default), la Protezione sistema si accende da lì, e per tornare a un punto si apre il
/// Ripristino configurazione di sistema di Windows. BraleTra non cancella punti da sé.
/// </summary>
public sealed class RestorePointService
{
    public enum StatoProtezione { NonSiSa, NonNoto = NonSiSa, Attiva, Spenta }

    public enum EsitoCreazione { Creato, Riuscita = Creato, SenzaPermessi, NonCreato }

    public enum EsitoAttivazione { Riuscita, SenzaPermessi, NonRiuscita, NonRiletta }

    /// <summary>L'elenco dei punti, dal più recente; se non si legge, perché.</summary>
    public sealed class EsitoPunti
    {
        public bool LetturaRiuscita { get; set; }
        public List<RestorePoint> Punti { get; set; } = new();
        public string Diagnosi { get; set; } = "";
    }

    private const string ChiaveRipristino = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";
    private const string ValoreFreno = "SystemRestorePointCreationFrequency";
    private static readonly TimeSpan DurataLettura = TimeSpan.FromMinutes(1);

    private static readonly object _serratura = new();
    private static EsitoPunti? _letti;
    private static DateTime _lettiQuando;

    /// <summary>Perché l'ultimo punto chiesto da chiunque non si è creato; vuoto se si è creato.</summary>
    public static string UltimoPercheNonCreato { get; private set; } = "";

    /// <summary>Quel che si è dovuto sistemare prima di creare l'ultimo punto (servizio, limite delle 24 ore).</summary>
    public string? UltimaPreparazione { get; private set; }
    public string? UltimaDiagnosiCreazione { get; private set; }
    public string? UltimaDiagnosiAttivazione { get; private set; }

    /// <summary>La lettura dei punti non vale più: la prossima si rifà.</summary>
    public static void Dimentica()
    {
        lock (_serratura) _letti = null;
    }

    public static bool Elevato() => Elevazione.Attiva();

    /// <summary>La radice del disco di Windows, come "C:\".</summary>
    public static string DiscoDiSistema()
        => Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) is { Length: > 0 } r ? r : "C:\\";

    /// <summary>Un criterio spegne i punti di ripristino; null se il registro non si legge.</summary>
    public static bool? CriterioSpento()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows NT\SystemRestore", false);
            return k != null && (k.GetValue("DisableSR") is int sr && sr == 1 || k.GetValue("DisableConfig") is int c && c == 1);
        }
        catch { return null; }
    }

    /// <summary>La protezione del disco di Windows, come la dice il registro.</summary>
    public static StatoProtezione ProtezioneSuiDischi()
    {
        try { return StatoDelRipristino.LeggiProtezione(StatoDelRipristino.DiscoDiWindows()).Item1; }
        catch { return StatoProtezione.NonSiSa; }
    }

    /// <summary>I punti di ripristino, dal più recente; la lettura vale un minuto.</summary>
    public EsitoPunti LeggiPunti()
    {
        lock (_serratura)
        {
            if (_letti != null && DateTime.UtcNow - _lettiQuando < DurataLettura) return Copia(_letti);
        }
        var esito = new EsitoPunti();
        try
        {
            using var q = new ManagementObjectSearcher(@"root\default", "SELECT * FROM SystemRestore");
            using var r = q.Get();
            foreach (ManagementBaseObject o in r)
            {
                using var _ = o;
                esito.Punti.Add(new RestorePoint
                {
                    SequenceNumber = Convert.ToInt32(o["SequenceNumber"] ?? 0),
                    Description = Convert.ToString(o["Description"]) ?? "",
                    RestorePointType = Convert.ToString(o["RestorePointType"]) ?? "",
                    CreationTime = Data(Convert.ToString(o["CreationTime"])),
                });
            }
            esito.Punti = esito.Punti.OrderByDescending(p => p.CreationTime).ThenByDescending(p => p.SequenceNumber).ToList();
            esito.LetturaRiuscita = true;
        }
        catch (Exception e)
        {
            esito.Diagnosi = e.Message;
            Log.Warn("ripristino", "punti non letti: " + e.Message);
        }
        lock (_serratura)
        {
            if (esito.LetturaRiuscita) { _letti = esito; _lettiQuando = DateTime.UtcNow; }
        }
        return Copia(esito);
    }

    private static EsitoPunti Copia(EsitoPunti e) => new() { LetturaRiuscita = e.LetturaRiuscita, Punti = e.Punti.ToList(), Diagnosi = e.Diagnosi };

    private static DateTime Data(string? dmtf)
    {
        try { return string.IsNullOrEmpty(dmtf) ? DateTime.MinValue : ManagementDateTimeConverter.ToDateTime(dmtf); }
        catch { return DateTime.MinValue; }
    }

    /// <summary>
    /// Crea un punto col nome dato. Prima riporta ad avvio manuale il servizio delle copie shadow se è
    /// disattivato e toglie il limite di un punto ogni 24 ore, che poi rimette com'era; dopo, il
    /// punto si cerca nell'elenco: vale creato solo se c'è.
    /// </summary>
    public EsitoCreazione CreaPunto(string descrizione)
    {
        UltimaPreparazione = "";
        UltimaDiagnosiCreazione = "";
        if (!Elevato())
        {
            UltimoPercheNonCreato = Loc.T("Servono i permessi di amministratore.", "Administrator rights are needed.");
            return EsitoCreazione.SenzaPermessi;
        }
        var preparazione = new List<string>();
        if (StatoDelRipristino.ServiziDisattivati() == true && RiattivaServizi())
            preparazione.Add(Loc.T("Il servizio Copia shadow del volume è tornato ad avvio manuale.", "The Volume Shadow Copy service is back to manual start."));

        var prima = LeggiPunti();
        var numeriPrima = new HashSet<int>(prima.Punti.Select(p => p.SequenceNumber));
        (bool frenoLetto, int? freno) = (false, null);
        try { (frenoLetto, freno) = LeggiIlFrenoVero(); } catch { }
        bool frenoTolto = frenoLetto && freno != 0 && ScriviIlFrenoVero(0);

        long codice = 0;
        try
        {
            using var classe = new ManagementClass(new ManagementScope(@"\\.\root\default"), new ManagementPath("SystemRestore"), null);
            using var dentro = classe.GetMethodParameters("CreateRestorePoint");
            dentro["Description"] = Nome(descrizione);
            dentro["RestorePointType"] = 12;     // MODIFY_SETTINGS
            dentro["EventType"] = 100;           // BEGIN_SYSTEM_CHANGE
            using var fuori = classe.InvokeMethod("CreateRestorePoint", dentro, null);
            codice = Convert.ToInt64(fuori?["ReturnValue"] ?? 0L);
        }
        catch (ManagementException e) { codice = (long)e.ErrorCode; Log.Warn("ripristino", "punto non creato: " + e.Message); }
        catch (Exception e) { codice = e.HResult; Log.Warn("ripristino", "punto non creato: " + e.Message); }
        finally
        {
            if (frenoTolto && ScriviIlFrenoVero(freno))
                preparazione.Add(Loc.T("Il limite di un punto ogni 24 ore è stato tolto per questo punto e poi rimesso.", "The one-point-every-24-hours limit was lifted for this point and then put back."));
        }
        UltimaPreparazione = string.Join(" ", preparazione);

        Dimentica();
        var dopo = LeggiPunti();
        bool ritrovato = codice == 0 && dopo.LetturaRiuscita && dopo.Punti.Any(p => !numeriPrima.Contains(p.SequenceNumber));
        if (ritrovato)
        {
            UltimoPercheNonCreato = "";
            return EsitoCreazione.Creato;
        }
        var perche = StatoDelRipristino.PercheNonCreato(StatoDelRipristino.Misura(), codice);
        if (perche.Length == 0)
            perche = Loc.T("Windows ha risposto senza errori, ma il punto nuovo non compare nell'elenco.", "Windows answered without errors, but the new point doesn't show in the list.");
        UltimaDiagnosiCreazione = perche;
        UltimoPercheNonCreato = perche;
        return EsitoCreazione.NonCreato;
    }

    /// <summary>Il nome del punto: Windows ne accetta al più 256 caratteri.</summary>
    private static string Nome(string? descrizione)
    {
        var d = string.IsNullOrWhiteSpace(descrizione) ? "BraleTra" : descrizione.Trim();
        return d.Length > 256 ? d[..256] : d;
    }

    private static bool RiattivaServizi()
    {
        bool fatto = false;
        foreach (var servizio in new[] { "VSS", "swprv" })
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + servizio, true);
                if (k?.GetValue("Start") is int avvio && avvio == 4) { k.SetValue("Start", 3, RegistryValueKind.DWord); fatto = true; }
            }
            catch (Exception e) { Log.Warn("ripristino", servizio + " non riattivato: " + e.Message); }
        }
        return fatto;
    }

    /// <summary>Accende la Protezione sistema sul disco di Windows e la rilegge.</summary>
    public EsitoAttivazione AttivaProtezione()
    {
        UltimaDiagnosiAttivazione = "";
        if (!Elevato()) return EsitoAttivazione.SenzaPermessi;
        try
        {
            using var classe = new ManagementClass(new ManagementScope(@"\\.\root\default"), new ManagementPath("SystemRestore"), null);
            using var dentro = classe.GetMethodParameters("Enable");
            dentro["Drive"] = DiscoDiSistema();
            using var fuori = classe.InvokeMethod("Enable", dentro, null);
            long codice = Convert.ToInt64(fuori?["ReturnValue"] ?? 0L);
            if (codice != 0)
            {
                UltimaDiagnosiAttivazione = StatoDelRipristino.PercheNonCreato(new MisuraRipristino { Disco = StatoDelRipristino.DiscoDiWindows() }, codice);
                return EsitoAttivazione.NonRiuscita;
            }
        }
        catch (Exception e)
        {
            UltimaDiagnosiAttivazione = e.Message;
            return EsitoAttivazione.NonRiuscita;
        }
        Dimentica();
        return ProtezioneSuiDischi() switch
        {
            StatoProtezione.Attiva => EsitoAttivazione.Riuscita,
            StatoProtezione.Spenta => EsitoAttivazione.NonRiuscita,
            _ => EsitoAttivazione.NonRiletta,
        };
    }

    /// <summary>Il limite di Windows di un punto ogni tanti minuti: se si legge, e quanto vale (null se non c'è).</summary>
    public static (bool leggibile, int? periodo) LeggiIlFrenoVero()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(ChiaveRipristino, false);
            if (k == null) return (false, null);
            return (true, k.GetValue(ValoreFreno) is int n ? n : null);
        }
        catch { return (false, null); }
    }

    /// <summary>Scrive il limite dei punti (null lo toglie, come quando Windows non ne ha).</summary>
    public static bool ScriviIlFrenoVero(int? periodo)
    {
        try
        {
            using var k = Registry.LocalMachine.CreateSubKey(ChiaveRipristino, true);
            if (periodo is int n) k.SetValue(ValoreFreno, n, RegistryValueKind.DWord);
            else k.DeleteValue(ValoreFreno, false);
            return true;
        }
        catch (Exception e) { Log.Warn("ripristino", "limite dei punti non scritto: " + e.Message); return false; }
    }

    /// <summary>Apre la Protezione sistema di Windows; vuoto se si è aperta, altrimenti il motivo.</summary>
    public string ApriPannelloProtezione()
        => Avvia("SystemPropertiesProtection.exe")
            ? ""
            : Loc.T("La Protezione sistema di Windows non si è aperta. Aprila a mano: tasto Windows, scrivi “Crea un punto di ripristino”.",
                    "Windows System Protection didn't open. Open it by hand: press the Windows key, type “Create a restore point”.");

    public void OpenWindowsRestoreUI() => Avvia("rstrui.exe");

    /// <summary>Apre il Ripristino configurazione di sistema, da cui si sceglie il punto.</summary>
    public bool ApriRipristinoSuPunto(RestorePoint punto) => punto != null && Avvia("rstrui.exe");

    private static bool Avvia(string exe)
    {
        try
        {
            Process.Start(new ProcessStartInfo(ProcessRunner.ResolveSystemExe(exe)) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception e) { Log.Warn("ripristino", exe + " non aperto: " + e.Message); return false; }
    }

    /// <summary>Come scegliere il punto nella finestra del Ripristino di Windows.</summary>
    public static string IstruzioneScelta(RestorePoint punto)
        => Loc.T("Nella finestra di Windows premi “Avanti” (o “Scegli un punto di ripristino diverso”), poi scegli “{0}” del {1} e premi “Avanti” e “Fine”. Il computer si riavvia.",
                 "In the Windows window press “Next” (or “Choose a different restore point”), then pick “{0}” from {1} and press “Next” and “Finish”. The computer restarts.",
                 punto?.Description ?? "", punto?.TimeReadable ?? "");

    /// <summary>Come si cancellano i punti dalla Protezione sistema di Windows.</summary>
    public static string IstruzioneCancellazione()
        => Loc.T("Nella Protezione sistema scegli il disco di Windows, premi “Configura…” e poi “Elimina”: Windows cancella tutti i punti di quel disco.",
                 "In System Protection pick the Windows drive, press “Configure…” and then “Delete”: Windows deletes all the points on that drive.");

    /// <summary>Quando BraleTra è stato installato su questo computer; null se non si sa.</summary>
    public static DateTime? DataDiQuestaInstallazione()
    {
        try
        {
            var exe = Environment.ProcessPath;
            return string.IsNullOrEmpty(exe) || !File.Exists(exe) ? null : File.GetCreationTime(exe);
        }
        catch { return null; }
    }

    /// <summary>L'avviso quando il punto è di prima che BraleTra ci fosse; vuoto altrimenti.</summary>
    public static string AvvisoSuBraleTra(RestorePoint punto, DateTime? installazione)
        => punto != null && installazione.HasValue && punto.CreationTime > DateTime.MinValue && punto.CreationTime < installazione.Value
            ? Loc.T("Questo punto è di prima che BraleTra fosse installato: tornandoci, anche BraleTra sparisce e va reinstallato.",
                    "This point is from before BraleTra was installed: going back to it removes BraleTra too, and it will need reinstalling.")
            : "";

    /// <summary>La domanda prima di tornare a un punto: cosa si perde e cosa resta.</summary>
    public static string TestoConferma(RestorePoint punto, DateTime? installazione, List<InstalledProgram>? programmi)
    {
        var parti = new List<string>
        {
            Loc.T("Windows si riavvia e torna com'era il {0}: programmi, driver e aggiornamenti installati dopo spariscono. I file personali non vengono toccati.",
                  "Windows restarts and goes back to how it was on {0}: programs, drivers and updates installed afterwards are removed. Personal files aren't touched.",
                  punto?.TimeReadable ?? ""),
        };
        var dopo = (programmi ?? new List<InstalledProgram>())
            .Where(p => p != null && punto != null && InstalledProgram.DataDiInstallazione(p.InstallDate) is DateTime d && d.Date >= punto.CreationTime.Date)
            .Select(p => p.NomeMostrato).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (dopo.Count > 0)
            parti.Add(Loc.N(dopo.Count, "Va via 1 programma installato da allora: {1}.", "Vanno via {0} programmi installati da allora: {1}.",
                "1 program installed since then goes away: {1}.", "{0} programs installed since then go away: {1}.",
                string.Join(", ", dopo.Take(8)) + (dopo.Count > 8 ? ", …" : "")));
        var avviso = AvvisoSuBraleTra(punto!, installazione);
        if (avviso.Length > 0) parti.Add(avviso);
        return string.Join(" ", parti);
    }
}
