/*
 * Remembers which cleanup items the user checked or unchecked, and a list of sites to keep, in an
 * indented JSON file in the data folder. The shared instance is rebuilt whenever the data folder
 * changes. Each instance reads its file lazily on first use, caches the state, and writes it back
 * after every change. Items are matched by a key built from their kind and normalized paths, and
 * only choices that differ from an item's default are stored. Those stored choices are then
 * applied to the categories of the periodic cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    public sealed class SceltePulizia
    {
        // La cartella dei dati si decide all'ultimo momento; se finisce in un'altra, si rilegge dal disco.
        private static readonly object _serraturaCorrenti = new();
        private static SceltePulizia? _correnti;
        private static string? _cartellaCorrenti;
        public static SceltePulizia Correnti
        {
            get
            {
                var cartella = PortablePaths.DataDir;
                lock (_serraturaCorrenti)
                {
                    // The new instance does not read the file here; reading waits for the first
                    // call to Corrente.
                    if (_correnti == null || _cartellaCorrenti != cartella)
                    {
                        _correnti = new SceltePulizia(Path.Combine(cartella, "scelte-pulizia.json"));
                        _cartellaCorrenti = cartella;
                    }
                    return _correnti;
                }
            }
        }
        /// <summary>
        /// With the cache cleared, the next Correnti builds a new instance that rereads the file,
        /// even if the folder is unchanged.
        /// </summary>
        public static void Ricarica() { lock (_serraturaCorrenti) _correnti = null; }
        private sealed class Stato
        {
            public Dictionary<string, bool> Scelte { get; set; } = new();
            public List<string> SitiDaTenere { get; set; } = new();
        }
        private readonly object _lock = new();
        private readonly string _file;
        private Stato? _stato;
        public SceltePulizia(string file) { _file = file; }
        private Stato Corrente()
        {
            lock (_lock)
            {
                if (_stato != null) return _stato;
                try
                {
                    // A missing file, a JSON literal null, or any read or parse error all give an
                    // empty state, so a corrupt file is replaced on the next save.
                    _stato = File.Exists(_file)
                        ? JsonSerializer.Deserialize<Stato>(File.ReadAllText(_file)) ?? new Stato()
                        : new Stato();
                    // Explicit nulls in the JSON leave these properties null, and they are reset
                    // here.
                    _stato.Scelte ??= new Dictionary<string, bool>();
                    _stato.SitiDaTenere ??= new List<string>();
                }
                catch { _stato = new Stato(); }
                return _stato;
            }
        }
        private void Salva()
        {
            try
            {
                // Write errors are swallowed, so the choice stays in memory but is lost on reload.
                CodaSuDisco.ScriviTesto(_file,
                    JsonSerializer.Serialize(Corrente(), new JsonSerializerOptions { WriteIndented = true }), false);
            }
            catch { }
        }
        /// <summary>
        /// Example: a browser category named "Chrome" with files "C:\A\" and "b" gives
        /// "browser:chrome:b|c:\a". An empty key means the item is never remembered.
        /// </summary>
        public static string Chiave(object? voce) => voce switch
        {
            CleanupCategory c => "sistema:" + (string.IsNullOrEmpty(c.SpecialAction) ? Percorsi(c.Paths) : c.SpecialAction),
            AppCleanupCategory a => "programma:" + Percorsi(a.Paths),
            BrowserCleanupCategory b => "browser:" + (b.BrowserName ?? "").ToLowerInvariant() + ":" + Percorsi(b.Files),
            _ => ""
        };
        /// <summary>
        /// Path order, case, surrounding spaces and a trailing backslash do not change the key.
        /// </summary>
        private static string Percorsi(IEnumerable<string>? percorsi) =>
            string.Join("|", (percorsi ?? Enumerable.Empty<string>())
                .Select(p => (p ?? "").Trim().TrimEnd('\\').ToLowerInvariant()).OrderBy(p => p, StringComparer.Ordinal));
        public bool? Scelta(object? voce)
        {
            var chiave = Chiave(voce);
            lock (_lock)
                return chiave.Length > 0 && Corrente().Scelte.TryGetValue(chiave, out var v) ? v : null;
        }
        public void Ricorda(object? voce, bool spuntata, bool diSerie)
        {
            var chiave = Chiave(voce);
            if (chiave.Length == 0) return;
            lock (_lock)
            {
                var scelte = Corrente().Scelte;
                var c = scelte.TryGetValue(chiave, out var v);
                // A choice equal to the default removes the entry instead of storing it. For
                // example, unchecking an item that starts checked stores false, and checking it
                // again deletes the entry. Cases that change nothing return without saving.
                if (spuntata == diSerie) { if (!c) return; scelte.Remove(chiave); }
                else if (c && v == spuntata) return;
                else scelte[chiave] = spuntata;
            }
            Salva();
        }
        public bool CiSonoScelte { get { lock (_lock) return Corrente().Scelte.Count > 0; } }
        /// <summary>
        /// This resets every item to its default, while the sites to keep are not touched.
        /// </summary>
        public void Consigliate() { lock (_lock) Corrente().Scelte.Clear(); Salva(); }
        public void PerLaPuliziaPeriodica(IEnumerable<CleanupCategory> categorie)
        {
            HashSet<string> tolteDaiBrowser;
            lock (_lock)
                tolteDaiBrowser = new HashSet<string>(Corrente().Scelte
                    .Where(s => !s.Value && s.Key.StartsWith("browser:", StringComparison.Ordinal))
                    .SelectMany(s => s.Key[(s.Key.IndexOf(':', "browser:".Length) + 1)..].Split('|')),
                    StringComparer.Ordinal);
            foreach (var c in categorie ?? Enumerable.Empty<CleanupCategory>())
            {
                var scelta = Scelta(c);
                // An item that is not checked by default stays off even when the stored choice is
                // true.
                var tolta = scelta == false ||
                    (c.Group == "Browser" && (c.Paths ?? new List<string>()).Any(p =>
                        tolteDaiBrowser.Contains((p ?? "").Trim().TrimEnd('\\').ToLowerInvariant())));
                c.IsSelected = c.NasceSpuntata && !tolta;
            }
        }
        /// <summary>
        /// The caller gets a copy, so changing it does not change the stored list.
        /// </summary>
        public List<string> SitiDaTenere { get { lock (_lock) return Corrente().SitiDaTenere.ToList(); } }
        public void ImpostaSitiDaTenere(IEnumerable<string> siti)
        {
            lock (_lock)
                Corrente().SitiDaTenere = (siti ?? Enumerable.Empty<string>())
                    .Select(CookieDelBrowser.Sito)
                    .Where(s => s.Length > 0).Distinct(StringComparer.Ordinal)
                    .OrderBy(s => s, StringComparer.Ordinal).ToList();
            Salva();
        }
    }
}
