using System.IO;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Il Meccanico: legge il diario del computer giorno per giorno (dischi, batteria, spazio,
/// aggiornamenti, punti di ripristino, servizi, memoria) e ne fa le schede della diagnosi, con la
/// pagina dove mettere mano. L'analisi si riusa finché è fresca.
/// </summary>
public sealed class MeccanicoService
{
    private readonly ControlliProfonditaService _profondita;
    private readonly object _serratura = new();
    private List<SchedaDiagnosi>? _ultime;
    private DateTime _ultimeUtc;

    private static long _virtualiByte = -1;
    private static int _virtualiInMisura;

    public MeccanicoService(ControlliProfonditaService profondita) => _profondita = profondita;

    /// <summary>Il titolo della scheda che dice che va tutto bene.</summary>
    public static string TitoloNienteDaSegnalare => Loc.T("Niente da segnalare nel diario del computer", "Nothing to report in the computer's diary");

    /// <summary>La fotografia di oggi nel diario, se non c'è ancora.</summary>
    public void RegistraDiarioOggi() => _profondita.RegistraOggiSeServe();

    /// <summary>Le schede, dall'analisi di non più di <paramref name="eta"/> fa, o da una nuova.</summary>
    public List<SchedaDiagnosi> AnalizzaConCache(TimeSpan eta)
    {
        lock (_serratura)
            if (_ultime != null && DateTime.UtcNow - _ultimeUtc <= eta && eta > TimeSpan.Zero) return _ultime.ToList();
        var schede = Schede(_profondita.Leggi());
        lock (_serratura) { _ultime = schede; _ultimeUtc = DateTime.UtcNow; }
        return schede.ToList();
    }

    /// <summary>Le osservazioni del diario come schede, con l'area del punteggio e la pagina dove si agisce.</summary>
    internal static List<SchedaDiagnosi> Schede(ProfonditaReport r)
    {
        var schede = new List<SchedaDiagnosi>();
        foreach (var o in r?.Osservazioni ?? new List<OsservazioneProfonda>())
        {
            var (area, pagina, icona, etichetta) = o.Area switch
            {
                "smart" => ("disco", "HardwareEDischiPage", "HardDrive24", Loc.T("Vedi i dischi", "See the drives")),
                "spazio" => ("spazio", "SpazioPage", "Storage24", Loc.T("Libera spazio", "Free up space")),
                "ram" => ("memoria", "ProcessesPage", "DeveloperBoard24", Loc.T("Vedi i processi", "See the processes")),
                "batteria" => ("", "HardwareInfoPage", "BatteryCharge24", Loc.T("Vedi la batteria", "See the battery")),
                "aggiornamenti" => ("", "UpdatesPage", "ArrowSync24", Loc.T("Vedi gli aggiornamenti", "See the updates")),
                "ripristino" => ("", "RestorePointPage", "History24", Loc.T("Vedi i punti di ripristino", "See the restore points")),
                "servizi" => ("", "DiagnosticPage", "Settings24", Loc.T("Vedi i servizi", "See the services")),
                _ => ("", "", "Heart24", ""),
            };
            var tipo = pagina.Length > 0 ? Type.GetType("BraleTra.Views." + pagina) : null;
            schede.Add(new SchedaDiagnosi
            {
                Severita = o.Severita switch
                {
                    "attenzione" or "urgente" => SchedaDiagnosi.Attenzione,
                    "osserva" => SchedaDiagnosi.Osserva,
                    _ => SchedaDiagnosi.Ok,
                },
                Area = area,
                Titolo = o.Titolo,
                Fatto = o.Fatto,
                Testo = o.Azione,
                AzionePage = tipo,
                AzioneLabel = tipo != null ? etichetta : "",
                Icona = icona,
                EBuonaNotizia = o.Severita == "ok",
                SenzaAzione = tipo == null,
            });
        }
        return schede;
    }

    /// <summary>
    /// Per la Dashboard: le schede con qualcosa da dire, e, quando non ce n'è nessuna, una scheda
    /// sola che dice che va tutto bene (col fatto della prima buona notizia, se c'è).
    /// </summary>
    public static void SelezionaPerDashboard(List<SchedaDiagnosi>? schede, out List<SchedaDiagnosi> problemi, out SchedaDiagnosi? ok)
    {
        var tutte = (schede ?? new List<SchedaDiagnosi>()).Where(s => s != null).ToList();
        problemi = tutte.Where(s => s.Severita != SchedaDiagnosi.Ok && !ContoDelleCose.SoloInformazione(s.Area)).ToList();
        ok = problemi.Count > 0 ? null : new SchedaDiagnosi
        {
            Severita = SchedaDiagnosi.Ok,
            Titolo = TitoloNienteDaSegnalare,
            Fatto = tutte.FirstOrDefault(s => s.EBuonaNotizia && s.Fatto.Length > 0)?.Fatto ?? "",
            EBuonaNotizia = true,
            SenzaAzione = true,
        };
    }

    /// <summary>La mediana dei valori; 0 se non ce ne sono.</summary>
    public static double Mediana(IEnumerable<double> valori)
    {
        var v = (valori ?? Enumerable.Empty<double>()).OrderBy(x => x).ToList();
        if (v.Count == 0) return 0;
        return v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2;
    }

    /// <summary>
    /// Quanto occupano i dischi delle macchine virtuali (Hyper-V, WSL), dall'ultima misura: non
    /// aspetta, e se non c'è ancora una misura risponde -1 e la fa partire in sottofondo.
    /// </summary>
    public static long DischiVirtualiByteSenzaAspettare()
    {
        if (Interlocked.Exchange(ref _virtualiInMisura, 1) == 0)
            Task.Run(() =>
            {
                try { Interlocked.Exchange(ref _virtualiByte, MisuraDischiVirtuali()); }
                catch { }
                finally { Interlocked.Exchange(ref _virtualiInMisura, 0); }
            });
        return Interlocked.Read(ref _virtualiByte);
    }

    private static long MisuraDischiVirtuali()
    {
        long totale = 0;
        var cartelle = new List<(string Cartella, SearchOption Come)>
        {
            (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "Virtual Hard Disks"), SearchOption.AllDirectories),
            (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "Hyper-V", "Virtual hard disks"), SearchOption.AllDirectories),
            // WSL keeps one disk per distribution in the app's LocalState folder.
            (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages"), SearchOption.AllDirectories),
        };
        foreach (var (cartella, come) in cartelle)
        {
            if (cartella.Length == 0 || !Directory.Exists(cartella)) continue;
            try
            {
                foreach (var f in Directory.EnumerateFiles(cartella, "*.*hdx", new EnumerationOptions { RecurseSubdirectories = come == SearchOption.AllDirectories, IgnoreInaccessible = true }))
                    try { totale += new FileInfo(f).Length; } catch { }
            }
            catch { }
        }
        return totale;
    }
}
