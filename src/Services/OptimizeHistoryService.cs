using System.IO;
using System.Linq;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Lo storico delle ottimizzazioni applicate, nella cartella dei dati: le più recenti prima.</summary>
public sealed class OptimizeHistoryService
{
    /// <summary>Quante voci si tengono: il file non cresce senza fine.</summary>
    public const int Tenute = 50;

    private readonly object _serratura = new();
    private readonly Func<string> _file;

    public OptimizeHistoryService() : this(() => Path.Combine(PortablePaths.DataDir, "storico-ottimizzazioni.json")) { }

    internal OptimizeHistoryService(Func<string> file) => _file = file;

    /// <summary>Le voci, dalla più recente; un file che manca o non si legge dà un elenco vuoto.</summary>
    public List<OptimizeRecord> Load()
    {
        lock (_serratura)
        {
            try
            {
                var file = _file();
                if (!File.Exists(file)) return new List<OptimizeRecord>();
                return (JsonSerializer.Deserialize<List<OptimizeRecord>>(File.ReadAllText(file)) ?? new List<OptimizeRecord>())
                    .Where(r => r != null).OrderByDescending(r => r.Date).ToList();
            }
            catch (Exception ex)
            {
                Log.Warn("ottimizzazioni", "storico non leggibile: " + ex.Message);
                return new List<OptimizeRecord>();
            }
        }
    }

    public void Add(OptimizeRecord voce)
    {
        if (voce == null) return;
        lock (_serratura)
        {
            var voci = Load();
            voci.Insert(0, voce);
            AtomicFile.WriteAllText(_file(), JsonSerializer.Serialize(voci.OrderByDescending(r => r.Date).Take(Tenute).ToList(),
                new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
