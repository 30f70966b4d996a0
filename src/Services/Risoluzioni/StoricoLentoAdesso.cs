using System.IO;
using System.Text.Json;
using BraleTra.Cervello.Momento;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Lo storico di “Guarda adesso”: cosa si è visto e quando, e le riparazioni fatte dopo. Resta su
/// disco, così la scheda della lentezza lo ritrova anche dopo aver chiuso il programma.
/// </summary>
public sealed class StoricoLentoAdesso
{
    /// <summary>Quante voci si tengono, e per quanti giorni.</summary>
    public const int VociMassime = 50;
    public const int Giorni = 7;

    private readonly string _file;
    private readonly object _serratura = new();

    public StoricoLentoAdesso(string file) => _file = file;

    /// <summary>Lo storico nella cartella delle cure.</summary>
    public static StoricoLentoAdesso DiSerie() => new(CureDati.Percorso("lento-adesso.json"));

    /// <summary>Quello che una finestra osservata dice, all'ora data.</summary>
    public static VistoAdesso Da(VerdettoMomento v, FinestraOsservata f, DateTime quando) => new()
    {
        Quando = quando,
        Chiave = v?.Chiave ?? "",
        Titolo = v?.Titolo ?? "",
        Programma = v?.Programma ?? "",
        // Carico quando una regola ha nominato una causa, o il carico c'era senza un nome.
        Carico = v != null && !v.MisuraInsufficiente && v.Chiave != "non-era-carico" && v.Chiave != "misura-insufficiente",
    };

    /// <summary>Le voci degli ultimi giorni, dalla più vecchia.</summary>
    public List<VistoAdesso> Elenco()
    {
        lock (_serratura)
        {
            var limite = DateTime.Now.AddDays(-Giorni);
            return Leggi().Where(x => x != null && x.Quando >= limite).OrderBy(x => x.Quando).ToList();
        }
    }

    public void Registra(VistoAdesso visto)
    {
        if (visto == null) return;
        lock (_serratura)
        {
            var voci = Elenco();
            voci.Add(visto);
            if (voci.Count > VociMassime) voci = voci.Skip(voci.Count - VociMassime).ToList();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file) ?? ".");
                File.WriteAllText(_file, JsonSerializer.Serialize(voci));
            }
            catch (Exception ex) { Log.Warn("lento-adesso", "storico non scritto: " + ex.Message); }
        }
    }

    private List<VistoAdesso> Leggi()
    {
        try { return File.Exists(_file) ? JsonSerializer.Deserialize<List<VistoAdesso>>(File.ReadAllText(_file)) ?? new() : new(); }
        catch (Exception ex) { Log.Warn("lento-adesso", "storico non letto: " + ex.Message); return new(); }
    }
}
