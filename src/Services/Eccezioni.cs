using System.IO;
using System.Linq;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Le eccezioni dell'utente, in eccezioni.json nella cartella dei dati: le voci di pulizia da non
/// pulire mai, i programmi da lasciare sempre all'avvio e le scelte che non contano come problema.
/// </summary>
public sealed class Eccezioni
{
    private static readonly object _serraturaCorrenti = new();
    private static Eccezioni? _correnti;
    private static string? _cartellaCorrenti;

    /// <summary>Le eccezioni di sempre, una istanza sola; se la cartella dei dati cambia, si rilegge da lì.</summary>
    public static Eccezioni Correnti
    {
        get
        {
            var cartella = PortablePaths.DataDir;
            lock (_serraturaCorrenti)
            {
                if (_correnti == null || _cartellaCorrenti != cartella)
                {
                    _correnti = new Eccezioni(Path.Combine(cartella, "eccezioni.json"));
                    _cartellaCorrenti = cartella;
                }
                return _correnti;
            }
        }
    }

    /// <summary>La prossima lettura riparte dal file (dopo un'importazione).</summary>
    public static void Ricarica() { lock (_serraturaCorrenti) _correnti = null; }

    private sealed class Stato { public List<Eccezione> Voci { get; set; } = new(); }

    private readonly object _lock = new();
    private readonly string _file;
    private Stato? _stato;

    public Eccezioni(string file) => _file = file;

    /// <summary>La chiave di un programma d'avvio: la stessa per tutte le sue voci.</summary>
    public static string ChiaveDelProgramma(StartupItem voce)
    {
        var chiave = ProgrammiDellAvvio.Chiave(voce);
        return chiave.Length > 0 ? chiave : "voce:" + voce.Location + ":" + (voce.Name ?? "").ToLowerInvariant();
    }

    /// <summary>La chiave di una voce di pulizia: i suoi percorsi, come per le scelte della pulizia.</summary>
    public static string ChiaveDellaCategoria(CleanupCategory categoria) => SceltePulizia.Chiave(categoria);

    private Stato Corrente()
    {
        lock (_lock)
        {
            if (_stato != null) return _stato;
            try
            {
                // A missing or unreadable file gives no exceptions, and entries without a key are dropped.
                _stato = File.Exists(_file) ? JsonSerializer.Deserialize<Stato>(File.ReadAllText(_file)) ?? new Stato() : new Stato();
                _stato.Voci ??= new List<Eccezione>();
                _stato.Voci.RemoveAll(e => e == null || string.IsNullOrWhiteSpace(e.Chiave));
            }
            catch { _stato = new Stato(); }
            return _stato;
        }
    }

    private void Salva()
    {
        try { CodaSuDisco.ScriviTesto(_file, JsonSerializer.Serialize(Corrente(), new JsonSerializerOptions { WriteIndented = true }), false); }
        catch { }
    }

    private static bool Uguale(Eccezione e, string tipo, string chiave)
        => e.Tipo == tipo && string.Equals(e.Chiave, chiave, StringComparison.OrdinalIgnoreCase);

    public bool Contiene(string tipo, string chiave)
    {
        if (string.IsNullOrEmpty(chiave)) return false;
        lock (_lock) return Corrente().Voci.Any(e => Uguale(e, tipo, chiave));
    }

    /// <summary>Le eccezioni di un tipo, dalla più vecchia; copie, così l'elenco cambia solo da qui.</summary>
    public List<Eccezione> Elenco(string tipo)
    {
        lock (_lock)
            return Corrente().Voci.Where(e => e.Tipo == tipo).OrderBy(e => e.Quando)
                .Select(e => new Eccezione { Tipo = e.Tipo, Chiave = e.Chiave, Nome = e.Nome, Quando = e.Quando }).ToList();
    }

    /// <summary>Segna l'eccezione; se c'era già resta com'era, con la sua data.</summary>
    public void Metti(string tipo, string chiave, string nome, DateTime quando)
    {
        if (string.IsNullOrEmpty(chiave)) return;
        lock (_lock)
        {
            if (Corrente().Voci.Any(e => Uguale(e, tipo, chiave))) return;
            Corrente().Voci.Add(new Eccezione { Tipo = tipo ?? "", Chiave = chiave, Nome = nome ?? "", Quando = quando });
        }
        Salva();
    }

    /// <summary>Toglie l'eccezione: vero se c'era.</summary>
    public bool Togli(string tipo, string chiave)
    {
        int tolte;
        lock (_lock) tolte = Corrente().Voci.RemoveAll(e => Uguale(e, tipo, chiave));
        if (tolte > 0) Salva();
        return tolte > 0;
    }

    /// <summary>Mette l'eccezione se manca, la toglie se c'è: risponde com'è adesso.</summary>
    public bool Inverti(string tipo, string chiave, string nome, DateTime quando)
    {
        if (Togli(tipo, chiave)) return false;
        Metti(tipo, chiave, nome, quando);
        return Contiene(tipo, chiave);
    }

    /// <summary>Una scelta dell'utente che non conta come problema: la chiave del lavoro e com'era fatta.</summary>
    public void MettiScelta(string lavoro, string impronta, string nome, DateTime quando)
    {
        var chiave = (lavoro ?? "") + ":" + (impronta ?? "");
        // One choice per job: a newer one takes the place of the older.
        lock (_lock) Corrente().Voci.RemoveAll(e => e.Tipo == "scelta" && e.Chiave.StartsWith((lavoro ?? "") + ":", StringComparison.OrdinalIgnoreCase));
        Metti("scelta", chiave, nome, quando);
    }

    public bool SempreAllAvvio(StartupItem voce) => voce != null && Contiene("avvio", ChiaveDelProgramma(voce));

    public bool MaiPulire(CleanupCategory categoria) => categoria != null && Contiene("pulizia", ChiaveDellaCategoria(categoria));
}
