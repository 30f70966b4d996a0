using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services.Telefono
{
    /// <summary>
    /// Il file telefono.json: le coppie telefono-computer e il resto di quel che si deve
    /// ricordare da una sessione all'altra.
    /// È piccolo – il registro si ferma a un numero fisso di voci.
    /// </summary>
    public sealed class ArchivioTelefono
    {
        /// <summary>
        /// An empty path means nothing is written to disk: the data lives only in memory and
        /// SiRicorda stays false.
        /// </summary>
        private readonly string _file;
        private DatiTelefono _dati;
        private bool _fileBloccato;
        private readonly object _serratura = new();
        private bool _ultimoSalvataggioRiuscito = true;

        /// <summary>
        /// Quante voci del registro si tengono: oltre, le più vecchie si scartano.
        /// </summary>
        public const int VociRegistroMassime = 200;

        public ArchivioTelefono(string file)
        {
            _file = file;
        }

        // ---- percorso / predisposizione -----------------------------------

        /// <summary>Dove sta telefono.json: nella cartella sicura dell'utente; stringa vuota se non c'è.</summary>
        public static string FileDiSerie()
        {
            var dir = CartellaSicura.DellUtente("telefono");
            return dir.Length == 0 ? "" : Path.Combine(dir, "telefono.json");
        }

        public string File => _file;
        public bool SiRicorda => _file.Length > 0 && _ultimoSalvataggioRiuscito;

        // ---- accesso (serializzato: un solo chiamante alla volta) ---------

        public DatiTelefono Leggi()
        {
            // Callers get a deep copy, so changes they make to it never reach the cached state
            // without going through Modifica.
            lock (_serratura) return Copia(Carica());
        }

        /// <summary>
        /// Load, change, trim and save all happen under one lock, so two callers cannot overwrite
        /// each other's edits.
        /// </summary>
        public DatiTelefono Modifica(Action<DatiTelefono> cambia)
        {
            lock (_serratura)
            {
                var d = Carica();
                cambia(d);
                // Only the oldest entries at the front are dropped; with 205 entries the first 5
                // go and the last 200 stay.
                if (d.Registro.Count > VociRegistroMassime)
                    d.Registro.RemoveRange(0, d.Registro.Count - VociRegistroMassime);
                Salva(d);
                return Copia(d);
            }
        }

        private DatiTelefono Carica()
        {
            // After the first load the cached object is the source of truth; the file is not read
            // again unless the cache is cleared.
            if (_dati != null) return _dati;
            _fileBloccato = false;
            if (_file.Length > 0)
            {
                var esito = LetturaSicura.Leggi(_file, t => JsonSerializer.Deserialize<DatiTelefono>(t), "archivio del telefono");
                _dati = esito.Valore;
                _fileBloccato = esito.Stato == StatoLettura.Bloccato;
            }
            // A missing, empty or unreadable file gives a fresh empty record, and each collection
            // is filled in so callers never see null.
            _dati ??= new DatiTelefono();
            _dati.Telefoni ??= new List<TelefonoAbbinato>();
            _dati.CidVisti ??= new Dictionary<string, long>(StringComparer.Ordinal);
            _dati.Registro ??= new List<VoceRegistroTelefono>();
            _dati.CurePerComando ??= new Dictionary<string, string>(StringComparer.Ordinal);
            return _dati;
        }

        private void Salva(DatiTelefono d)
        {
            _dati = d;
            if (_file.Length == 0)
            {
                _ultimoSalvataggioRiuscito = false; // senza file l'abbinamento non sopravvive al riavvio: è esplicito
                return;
            }
            // A file that exists but cannot be opened is not overwritten, so the stored pairings
            // are not lost. The cache is cleared so the next access tries the file again.
            if (_fileBloccato)
            {
                _dati = null;
                _ultimoSalvataggioRiuscito = false;
                Log.Warn("telefono", "archivio non salvato: il file c'e' ma non si apre");
                return;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                // Any failure leaves SiRicorda false rather than throwing, so a save error never
                // undoes the change already applied in memory.
                _ultimoSalvataggioRiuscito = AtomicFile.WriteAllText(_file, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }), true);
                if (!_ultimoSalvataggioRiuscito) Log.Warn("telefono", "archivio non salvato");
            }
            catch (Exception ex)
            {
                _ultimoSalvataggioRiuscito = false;
                Log.Warn("telefono", "archivio non salvato: " + ex.Message);
            }
        }

        /// <summary>Copia passando per il JSON: chi chiama non tocca lo stato tenuto in memoria.</summary>
        private static DatiTelefono Copia(DatiTelefono d)
            => JsonSerializer.Deserialize<DatiTelefono>(JsonSerializer.Serialize(d))!;

        // ---- segreto a riposo: DPAPI, vincolato a questo Windows e a questo utente ---

        private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("BraleTra|telefono|v1");

        /// <summary>Cifra per l'utente corrente. Stringa vuota se non c'è niente da cifrare.</summary>
        public static string Proteggi(byte[]? segreto)
            => segreto is { Length: > 0 }
                ? Convert.ToBase64String(ProtectedData.Protect(segreto, Entropia, DataProtectionScope.CurrentUser))
                : "";

        /// <summary>Svela; <c>null</c> se non si può.</summary>
        public static byte[]? Svela(string protetto)
        {
            // Empty input, bad Base64, data from another user or machine, or a different entropy
            // all give null.
            if (string.IsNullOrEmpty(protetto)) return null;
            try { return ProtectedData.Unprotect(Convert.FromBase64String(protetto), Entropia, DataProtectionScope.CurrentUser); }
            catch { return null; }
        }

        public static string ProteggiTesto(string? s) => string.IsNullOrEmpty(s) ? "" : Proteggi(Encoding.UTF8.GetBytes(s));
        public static string SvelaTesto(string protetto)
        { var b = Svela(protetto); return b == null ? "" : Encoding.UTF8.GetString(b); }

        /// <summary>
        /// Dal vaglio dei doppioni scarta i cid visti più di due giorni fa.
        /// </summary>
        public static void PotaCid(DatiTelefono d, long adesso)
        {
            // The list is built with ToList before removing, because removing entries while
            // enumerating the dictionary would throw. The window of 172800 seconds matches
            // MemoriaCidS.
            foreach (var k in d.CidVisti.Where(kv => kv.Value < adesso - 2 * 24 * 3600).Select(kv => kv.Key).ToList())
                d.CidVisti.Remove(k);
        }
    }
}
