using System.IO;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>Una misura di un processo seguito nel tempo.</summary>
public sealed class MisuraDiMemoria
{
    public DateTime QuandoUtc { get; set; }
    public int Pid { get; set; }
    public long Avvio { get; set; }
    public string Nome { get; set; } = "";
    public string Percorso { get; set; } = "";
    public int Sessione { get; set; } = -1;
    public double Mb { get; set; }
    public long Handle { get; set; }
}

/// <summary>
/// Le misure dei processi nel tempo, su disco: si tengono solo quelli abbastanza pesanti da
/// contare, per due giorni.
/// </summary>
public static class RegistroMemoriaNelTempo
{
    /// <summary>Sotto questi MB e questi handle un processo non si segue.</summary>
    public const double MbDaSeguire = 100;
    public const long HandleDaSeguire = 2000;
    public static readonly TimeSpan Finestra = TimeSpan.FromHours(48);

    private static readonly object _serratura = new();
    internal static Func<string> File_ = () => CureDati.Percorso("memoria-nel-tempo.json");

    public static List<MisuraDiMemoria> Leggi()
    {
        lock (_serratura)
        {
            try
            {
                var f = File_();
                return File.Exists(f) ? JsonSerializer.Deserialize<List<MisuraDiMemoria>>(File.ReadAllText(f)) ?? new() : new();
            }
            catch (Exception ex) { Log.Warn("memoria-tempo", "registro non letto: " + ex.Message); return new(); }
        }
    }

    /// <summary>Aggiunge un giro di misure e toglie quelle uscite dalla finestra.</summary>
    public static void Aggiungi(IEnumerable<ProcessoFotografato> foto, DateTime adessoUtc)
    {
        lock (_serratura)
        {
            var tutte = Leggi().Where(m => adessoUtc - m.QuandoUtc <= Finestra).ToList();
            tutte.AddRange((foto ?? Enumerable.Empty<ProcessoFotografato>())
                .Where(p => p.Avvio > 0 && (p.Mb >= MbDaSeguire || p.Handle >= HandleDaSeguire))
                .Select(p => new MisuraDiMemoria { QuandoUtc = adessoUtc, Pid = p.Pid, Avvio = p.Avvio, Nome = p.Nome, Percorso = p.Percorso, Sessione = p.Sessione, Mb = p.Mb, Handle = p.Handle }));
            try
            {
                var f = File_();
                Directory.CreateDirectory(Path.GetDirectoryName(f) ?? ".");
                File.WriteAllText(f, JsonSerializer.Serialize(tutte));
            }
            catch (Exception ex) { Log.Warn("memoria-tempo", "registro non scritto: " + ex.Message); }
        }
    }
}

/// <summary>Un giro di misura: al massimo uno ogni <see cref="Intervallo"/>, gli altri si saltano.</summary>
public static class CampionatoreMemoria
{
    public static readonly TimeSpan Intervallo = TimeSpan.FromMinutes(15);

    public static void UnGiro()
    {
        var adesso = DateTime.UtcNow;
        var ultima = RegistroMemoriaNelTempo.Leggi().Select(m => (DateTime?)m.QuandoUtc).Max();
        if (ultima is { } u && adesso - u < Intervallo) return;
        RegistroMemoriaNelTempo.Aggiungi(FotografiaDeiProcessi.Scatta(), adesso);
    }
}

/// <summary>
/// Chi cresce e non restituisce: un processo (stesso pid, stessa partenza) seguito per almeno
/// <see cref="OreMinime"/> ore e <see cref="MisureMinime"/> misure, la cui memoria (o i cui
/// handle) è cresciuta molto e non è mai scesa di più di un decimo dal massimo toccato.
/// </summary>
public static class GiudiceMemoriaNelTempo
{
    public const double OreMinime = 6;
    public const int MisureMinime = 6;
    /// <summary>La memoria deve almeno raddoppiare e crescere di 500 MB, o di un ventesimo della memoria del computer se è di più.</summary>
    public const double MbMinimi = 500;
    public const double QuotaDellaRam = 0.05;
    /// <summary>Gli handle devono almeno triplicare e passare questa soglia.</summary>
    public const long HandleMinimi = 10000;
    /// <summary>L'ultima misura dev'essere recente: chi non si vede da più di un'ora non c'è più.</summary>
    public static readonly TimeSpan UltimaMisuraEntro = TimeSpan.FromHours(1);

    public static List<ProgrammaCheCresce> Valuta(List<MisuraDiMemoria> misure, double ramMb, DateTime adessoUtc)
    {
        var crescono = new List<ProgrammaCheCresce>();
        double sogliaMb = Math.Max(MbMinimi, ramMb > 0 ? ramMb * QuotaDellaRam : 0);
        foreach (var g in (misure ?? new()).Where(m => m != null).GroupBy(m => (m.Pid, m.Avvio)))
        {
            var serie = g.OrderBy(m => m.QuandoUtc).ToList();
            var prima = serie[0];
            var ultima = serie[^1];
            double ore = (ultima.QuandoUtc - prima.QuandoUtc).TotalHours;
            if (serie.Count < MisureMinime || ore < OreMinime || adessoUtc - ultima.QuandoUtc > UltimaMisuraEntro) continue;
            var cosa = CosaCresce.Niente;
            if (ultima.Mb - prima.Mb >= sogliaMb && ultima.Mb >= 2 * prima.Mb && MaiGiu(serie.Select(m => m.Mb)))
                cosa |= CosaCresce.Memoria;
            if (ultima.Handle >= HandleMinimi && ultima.Handle >= 3 * prima.Handle && MaiGiu(serie.Select(m => (double)m.Handle)))
                cosa |= CosaCresce.Handle;
            if (cosa == CosaCresce.Niente) continue;
            crescono.Add(new ProgrammaCheCresce
            {
                Pid = ultima.Pid, Nome = ultima.Nome, Percorso = ultima.Percorso, Avvio = ultima.Avvio, Sessione = ultima.Sessione,
                Cosa = cosa, InizioMb = prima.Mb, AdessoMb = ultima.Mb, MbAllOra = (ultima.Mb - prima.Mb) / ore,
                InizioHandle = prima.Handle, AdessoHandle = ultima.Handle, Ore = ore, Misure = serie.Count,
            });
        }
        // Il più pesante per primo: è quello che la riparazione riavvia.
        return crescono.OrderByDescending(p => p.AdessoMb).ToList();
    }

    /// <summary>Non restituisce: nessuna misura scende di più di un decimo sotto il massimo toccato prima.</summary>
    private static bool MaiGiu(IEnumerable<double> valori)
    {
        double massimo = double.MinValue;
        foreach (var v in valori)
        {
            if (v < massimo * 0.9) return false;
            massimo = Math.Max(massimo, v);
        }
        return true;
    }
}
