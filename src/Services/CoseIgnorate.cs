using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Una voce che adesso taciamo (perché te l'hanno chiesto).</summary>
public sealed class CosaIgnorata
{
    public string Chiave { get; set; } = "";
    public string Voce { get; set; } = "";
    public string Nome { get; set; } = "";      // per chi legge
    public bool EraDaSistemare { get; set; }
    public string Variante { get; set; } = "";
    public DateTime Quando { get; set; }
    public DateTime? Fino { get; set; }   // null = per sempre; c'è una data = "rimandata": torna sola a scadenza

    public bool Rimandata => Fino.HasValue;
}

/// <summary>
/// Ignorare le cose da guardare e gli avvisi.
///
/// Si salva la chiave della cosa, quando l'abbiamo nascosta, se era da sistemare e la sua variante, e a ogni giro la si
/// riconfronta: se nel frattempo è finita da sistemare, o la variante non è più quella di allora, torna a farsi vedere da sola.
///
/// Un elenco solo, che si salva in cose-ignorate.json nella cartella dei dati. Finestra e avvisi leggono la stessa istanza
/// (<see cref="Correnti"/>): se una finestra segna o toglie, gli altri se ne accorgono con l'evento <see cref="Cambiato"/>.
///
/// «Rimandata» tiene la voce fino a <see cref="GiorniDelRimando"/> giorni, poi torna da sola.
/// </summary>
public sealed class CoseIgnorate
{
    /// <summary>Per quanti giorni <see cref="CosaIgnorata.Rimandata"/> tiene la voce, prima di farla tornare da sola.</summary>
    public const int GiorniDelRimando = 30;

    private static CoseIgnorate? _correnti;
    private static string? _cartellaCorrenti;
    private static readonly object _serraturaCorrenti = new();

    /// <summary>La memoria di sempre, nella cartella dei dati: una istanza sola, condivisa.</summary>
    public static CoseIgnorate Correnti
    {
        get
        {
            // The data folder is read outside the lock; when it changes, a fresh instance on the
            // new folder's file replaces the shared one, so callers holding the old instance keep
            // writing to the old file.
            var cartella = PortablePaths.DataDir;
            lock (_serraturaCorrenti)
            {
                // Both the missing instance and a moved data folder trigger a rebuild, so the
                // instance always matches the folder read just above.
                if (_correnti == null || _cartellaCorrenti != cartella)
                {
                    _correnti = new CoseIgnorate(Path.Combine(cartella, "cose-ignorate.json"));
                    _cartellaCorrenti = cartella;
                }
                return _correnti;
            }
        }
    }

    /// <summary>Scatta quando l'elenco condiviso cambia o si ricarica.</summary>
    public static event Action? Cambiato;

    private readonly object _lock = new();
    private Stato? _stato;
    private readonly string _file;

    public CoseIgnorate(string file) => _file = file;

    /// <summary>Scarta l'istanza condivisa, così la prossima lettura riparte dal disco, e lo annuncia.</summary>
    public static void Ricarica()
    {
        // Only the shared reference is cleared; the next read of Correnti builds a new instance
        // that loads from disk, while existing holders keep their cached state.
        lock (_serraturaCorrenti) _correnti = null;
        try { Cambiato?.Invoke(); } catch { /* pazienza */ }
    }

    private sealed class Stato { public List<CosaIgnorata> Cose { get; set; } = new(); }

    /// <summary>
    /// Loads lazily once per instance and caches the result; an unreadable or malformed file yields
    /// an empty list instead of an error, and the next save overwrites it.
    /// </summary>
    private Stato Corrente()
    {
        lock (_lock)
        {
            if (_stato != null) return _stato;
            try
            {
                _stato = File.Exists(_file)
                             ? (JsonSerializer.Deserialize<Stato>(File.ReadAllText(_file)) ?? new Stato())
                             : new Stato();
                // A file holding "Cose": null would leave the list null; this keeps every later
                // caller free of null checks.
                _stato.Cose ??= new List<CosaIgnorata>();
                // Le voci senza chiave si scartano.
                _stato.Cose.RemoveAll(c => c == null || string.IsNullOrWhiteSpace(c.Chiave));
            }
            catch { _stato = new Stato(); }
            return _stato;
        }
    }

    private void Salva()
    {
        // Corrente() takes _lock again on the same thread, which Monitor allows because it is
        // reentrant. Write failures are swallowed, so the change lives only in memory until a
        // later save succeeds.
        try { CodaSuDisco.ScriviTesto(_file, JsonSerializer.Serialize(Corrente(), new JsonSerializerOptions { WriteIndented = true }), false); } catch { /* sì, pazienza */ }
    }

    /// <summary>Le cose ignorate che valgono adesso (senza le rimandate scadute), da mostrare in fondo alla lista.</summary>
    public List<CosaIgnorata> Elenco(DateTime adesso)
    {
        // Returns copies, so callers cannot alter the stored entries without going through Metti
        // or Riprendi.
        lock (_lock) return Corrente().Cose.Where(c => Vale(c, adesso)).Select(Copia).ToList();
    }

    /// <summary>Quante cose ignorate valgono adesso.</summary>
    public int Quante(DateTime adesso)
    {
        lock (_lock) return Corrente().Cose.Count(c => Vale(c, adesso));
    }

    /// <summary>Le aree ignorate sul punteggio ("area:&lt;nome&gt;"), lette dall'istanza condivisa.</summary>
    public static IEnumerable<string> AreeDelPunteggioIgnorate()
        => AreeDelPunteggioIgnorate(Correnti.Elenco(DateTime.Now));

    /// <summary>
    /// Keys are matched with an ordinal, case-sensitive "area:" prefix, while the area names are
    /// deduplicated ignoring case; "area: Spazio" and "area:spazio" both give one "Spazio" or
    /// "spazio", whichever comes first.
    /// </summary>
    internal static IEnumerable<string> AreeDelPunteggioIgnorate(IEnumerable<CosaIgnorata>? ignorate)
        => (ignorate ?? Enumerable.Empty<CosaIgnorata>())
            .Where(c => c.Chiave != null && c.Chiave.StartsWith("area:", StringComparison.Ordinal))
            .Select(c => c.Chiave.Substring("area:".Length).Trim())
            .Where(a => a.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>Come <see cref="Ignora"/>, ma da tempo: fino a <see cref="GiorniDelRimando"/> giorni, poi torna da sola.</summary>
    public void Rimanda(CosaDaGuardare cosa, string nome, DateTime adesso)
    {
        if (cosa == null) return;
        // Postponing is allowed even for items that need fixing, unlike Ignora; it expires after
        // GiorniDelRimando days, e.g. postponed on the 1st, it shows again from the 31st.
        Metti(cosa, nome, adesso, adesso.AddDays(GiorniDelRimando));
    }

    /// <summary>Mette una cosa da guardare tra quelle ignorate. Le cose da sistemare non si ignorano (quelle si sistemano): ritorna false.</summary>
    public bool Ignora(CosaDaGuardare cosa, string nome, DateTime adesso)
    {
        // A null or needs-fixing item is refused with false and nothing is saved.
        if (cosa == null || cosa.DaSistemare) return false;
        Metti(cosa, nome, adesso, null);
        return true;
    }

    private void Metti(CosaDaGuardare cosa, string nome, DateTime adesso, DateTime? fino)
    {
        lock (_lock)
        {
            var s = Corrente();
            // Removing any earlier entry first keeps at most one entry per key, so ignoring again
            // replaces the old date, variant and expiry.
            s.Cose.RemoveAll(c => c.Chiave == cosa.Chiave);
            s.Cose.Add(new CosaIgnorata { Chiave = cosa.Chiave, Voce = cosa.Voce ?? "", Nome = !string.IsNullOrWhiteSpace(nome) ? nome : cosa.Frase ?? "",
                                          EraDaSistemare = cosa.DaSistemare, Variante = cosa.Variante ?? "", Quando = adesso, Fino = fino });
        }
        // Saving and notifying happen outside _lock, so listeners that read back into this
        // instance do not run while holding it.
        Salva();
        Avvisa();
    }

    /// <summary>Riprende una cosa ignorata: torna a farsi vedere.</summary>
    public void Riprendi(string chiave)
    {
        if (string.IsNullOrEmpty(chiave)) return;
        bool tolta;
        // Only a real removal saves and notifies; an unknown key changes nothing on disk.
        lock (_lock) tolta = Corrente().Cose.RemoveAll(c => c.Chiave == chiave) > 0;
        if (!tolta) return;
        Salva();
        Avvisa();
    }

    /// <summary>Avvisa chi legge lo stato condiviso che è cambiato.</summary>
    private void Avvisa()
    {
        // Only the shared instance raises Cambiato; a private instance built on another file stays
        // silent so readers of the shared list are not told about changes they cannot see.
        lock (_serraturaCorrenti)
            if (!ReferenceEquals(this, _correnti)) return;
        try { Cambiato?.Invoke(); } catch { /* nessuno resta in ascolto, pazienza */ }
    }

    /// <summary>Scinde la lista in quel che resta da far vedere e quel che questo giro resta nascosto.</summary>
    public (List<(CosaDaGuardare Cosa, object Voce)> Da, List<CosaDaGuardare> Tenute) Filtra(IEnumerable<(CosaDaGuardare Cosa, object Voce)> voci, DateTime adesso)
    {
        var da = new List<(CosaDaGuardare Cosa, object Voce)>();
        var tenute = new List<CosaDaGuardare>();
        bool puliti = false;
        lock (_lock)
        {
            var s = Corrente();
            foreach (var (cosa, voce) in voci ?? Enumerable.Empty<(CosaDaGuardare Cosa, object Voce)>())
            {
                // Only the first entry with the key is looked at; Metti keeps keys unique, though
                // a hand-edited file could hold duplicates.
                var c = s.Cose.FirstOrDefault(x => x.Chiave == cosa.Chiave);
                // An item stays hidden only while its entry is in force and has not got worse; an
                // expired or worsened entry is dropped here and the item shows again.
                if (c != null && Vale(c, adesso) && !Peggiorata(c, cosa.DaSistemare, cosa.Variante)) tenute.Add(cosa);
                else
                {
                    // A caller passing a null tuple element would throw here; the loop assumes
                    // every Cosa is non-null.
                    if (c != null) { s.Cose.Remove(c); puliti = true; }   // se ne va da sola: niente lasciti che si accumulano
                    da.Add((cosa, voce));
                }
            }
        }
        // Dropping stale entries changes the stored list, so it is saved once for the whole pass
        // rather than per item.
        if (puliti) { Salva(); Avvisa(); }
        return (da, tenute);
    }

    /// <summary>
    /// Se un avviso va taciuto perché la sua voce è tra quelle ignorate. Un avviso grave tace solo se la voce era stata
    /// ignorata quando era già da sistemare.
    /// </summary>
    public bool Taciuto(AvvisoDaMostrare avviso, DateTime adesso)
    {
        if (avviso == null) return false;
        var chiavi = ChiaviDellAvviso(avviso.Tipo);
        if (chiavi.Length == 0) return false;
        // Level 3 and above counts as serious: such alerts stay silent only if the item was
        // ignored while it already needed fixing; a postponed but not-yet-serious item does not
        // mute them.
        bool grave = avviso.Livello >= 3;
        lock (_lock) return Corrente().Cose.Any(r => chiavi.Contains(r.Chiave) && Vale(r, adesso)
                                                  && (!grave || r.EraDaSistemare));
    }

    /// <summary>Le chiavi delle voci ignorate che fanno tacere l'avviso di questo tipo.</summary>
    public static string[] ChiaviDellAvviso(TipoAvviso tipo) => tipo switch
    {
        TipoAvviso.Spazio or TipoAvviso.SpazioInCalo => new[] { ContoDelleCose.ChiaveDellArea("spazio") },
        TipoAvviso.Disco                              => new[] { ContoDelleCose.ChiaveDellArea("disco") },
        TipoAvviso.Backup                             => new[] { "backup" },
        TipoAvviso.Avvio                              => new[] { ContoDelleCose.ChiaveDellArea("avvio") },
        TipoAvviso.Errori                             => new[] { ContoDelleCose.ChiaveDellArea("errori") },
        _ => Array.Empty<string>(),
    };

    /// <summary>Vale adesso: senza scadenza per sempre, con scadenza nel futuro.</summary>
    internal static bool Vale(CosaIgnorata r, DateTime adesso) => r != null && (!r.Fino.HasValue || adesso < r.Fino.Value);

    /// <summary>Si è aggravata: adesso è da sistemare e prima non lo era, o ha cambiato variante.</summary>
    internal static bool Peggiorata(CosaIgnorata r, bool adessoDaSistemare, string variante)
        => (adessoDaSistemare && !r.EraDaSistemare) || !string.Equals(r.Variante ?? "", variante ?? "", StringComparison.Ordinal);

    private static CosaIgnorata Copia(CosaIgnorata c) => new()
        { Chiave = c.Chiave, Voce = c.Voce, Nome = c.Nome, EraDaSistemare = c.EraDaSistemare, Variante = c.Variante, Quando = c.Quando, Fino = c.Fino };
}
