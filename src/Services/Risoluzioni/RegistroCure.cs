using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// La prova senza sprechi: ogni cura che tocca la macchina finisce qui, col suo passo
/// della risoluzione in corso. Così si sa che cosa ha dato e l'ultima riga del log non è più un
/// finto indizio. Thread-safe: il motore gira su thread diversi dalla WebView.
/// </summary>
public sealed class RegistroCure
{
    public const int VociMassime = 200;
    private readonly string _file;

    // Lock, voci e file non letto stanno nello stato condiviso di questo file.
    private object _lock => _stato;
    private List<VoceCura> _voci { get => _stato.Voci; set => _stato.Voci = value; }
    private bool _fileNonLetto { get => _stato.NonLetto; set => _stato.NonLetto = value; }

    /// <summary>
    /// File messo da parte alla prima scrittura dopo una lettura illeggibile: perché il registro non
    /// venga sovrascritto senza accorgersene. "" quando non è successo.
    /// </summary>
    public string FileMessoDaParte { get; private set; } = "";

    public RegistroCure() : this(CureDati.Percorso("cure.json")) { }

    public RegistroCure(string file)
    {
        _file = file;
        // Un registro per file: le istanze che puntano allo stesso file ne condividono lo stato in memoria.
        string chiave;
        try { chiave = Path.GetFullPath(file ?? ""); } catch { chiave = file ?? ""; }
        // The key is the full path, compared without case, so "C:\x\cure.json" and
        // "c:\X\cure.json" share one in-memory state and one lock; if the path cannot be resolved,
        // the raw string is used as the key.
        _stato = _perFile.GetOrAdd(chiave, _ => new StatoDelFile());
    }

    /// <summary>Il passo della risoluzione in corso, così ogni cura ci si aggancia da sola.</summary>
    public string PassoInCorso { get; set; } = "";

    /// <summary>Mette una cura nel registro; in memoria è l'unico che scrive, quindi i numeri tornano.</summary>
    public VoceCura Registra(VoceCura voce)
    {
        lock (_lock)
        {
            var voci = Carica();
            if (string.IsNullOrWhiteSpace(voce.Id)) voce.Id = Guid.NewGuid().ToString("N");
            // A caller-supplied Id, time or step is kept; defaults are filled in only when they
            // are missing.
            if (voce.Quando == default) voce.Quando = DateTime.Now;
            // This assumes Passo is never null: it reads Length directly, unlike the null-tolerant
            // checks on Id.
            if (voce.Passo.Length == 0) voce.Passo = PassoInCorso ?? "";
            voci.Add(voce);
            // Once the journal passes 200 entries only the newest 200 in insertion order are kept,
            // so the oldest are dropped first; with 201 entries, Skip(1) removes the first one.
            if (voci.Count > VociMassime) voci = voci.Skip(voci.Count - VociMassime).ToList();
            Salva(voci);
            return voce;
        }
    }

    public List<VoceCura> Elenco()
    {
        // Results are copies ordered by time, but they hold the same VoceCura objects as the
        // cache, so changing one changes the cached entry.
        lock (_lock) return Carica().OrderByDescending(v => v.Quando).ToList();
    }

    /// <summary>Le cure di un passo della risoluzione, dalla più recente. Per la verifica a fine lavori.</summary>
    public List<VoceCura> VociDelPasso(string passo)
    {
        if (string.IsNullOrEmpty(passo)) return new List<VoceCura>();
        lock (_lock) return Carica().Where(v => v.Passo == passo).OrderByDescending(v => v.Quando).ToList();
    }

    /// <summary>
    /// Quando il servizio s'è acceso in questo computer (per davvero: una cura riuscita che lo
    /// avvia o lo riavvia), l'ultima volta. Serve a non leggere «il servizio è fermo» mentre s'è
    /// appena acceso. Null se non risulta nulla: allora vale la lettura di ora.
    /// </summary>
    public DateTime? UltimoAvvioDi(string servizio)
    {
        if (string.IsNullOrWhiteSpace(servizio)) return null;
        // Only successful entries whose key starts with "servizio.avvia:" or "servizio.riavvia:"
        // count. Cancelled entries still count here, unlike in UltimaRiuscita.
        lock (_lock)
            return Carica()
                .Where(v => v.Riuscita && string.Equals(v.Servizio, servizio, StringComparison.OrdinalIgnoreCase)
                            && (v.Chiave.StartsWith("servizio.riavvia:", StringComparison.Ordinal)
                                || v.Chiave.StartsWith("servizio.avvia:", StringComparison.Ordinal)))
                .Select(v => (DateTime?)v.Quando).OrderByDescending(q => q).FirstOrDefault();
    }

    /// <summary>
    /// L'ultimo fermo di questo servizio DOPO una data fatto per mano di BraleTra (la cura «fermo
    /// fisso»): serve a non prendersela col Windows Update quando lo ha fermato la prova di prima.
    /// Null se non risulta nulla.
    /// </summary>
    public VoceCura FermatoDaBraleTra(string servizio, DateTime dopo)
    {
        if (string.IsNullOrWhiteSpace(servizio)) return null;
        // Matching uses the "servizio" entry in Dati and the restore tag "processo-servizio", not
        // the Servizio field; the time bound is inclusive.
        lock (_lock)
            return Carica().Where(v => !v.Annullata && v.Riuscita && v.Quando >= dopo
                                       && v.Ripristino == "processo-servizio"
                                       && v.Dati != null && v.Dati.TryGetValue("servizio", out var s)
                                       && string.Equals(s, servizio, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(v => v.Quando).FirstOrDefault();
    }

    /// <summary>
    /// L'ultima volta che una cura con una di queste chiavi è riuscita e non è stata annullata.
    /// Serve a non leggere «fermo» una cosa che BraleTra ha appena riparato. Null se non risulta nulla.
    /// </summary>
    public DateTime? UltimaRiuscita(params string[] chiavi)
    {
        if (chiavi == null || chiavi.Length == 0) return null;
        lock (_lock)
            return Carica()
                .Where(v => v.Riuscita && !v.Annullata && chiavi.Any(k => string.Equals(v.Chiave, k, StringComparison.Ordinal)))
                .Select(v => (DateTime?)v.Quando).OrderByDescending(q => q).FirstOrDefault();
    }

    public VoceCura Trova(string id)
    {
        lock (_lock) return Carica().FirstOrDefault(v => v.Id == id);
    }

    public void ChiediDopoIlRiavvio(string id, string domanda)
    {
        lock (_lock)
        {
            var voci = Carica();
            var voce = voci.FirstOrDefault(x => x.Id == id);
            // A question that is already set is never replaced, so the first request after a
            // restart wins.
            if (voce == null || !string.IsNullOrEmpty(voce.DopoIlRiavvio)) return;
            voce.DopoIlRiavvio = domanda ?? "";
            Salva(voci);
        }
    }

    public void ScriviEsitoDopoIlRiavvio(string id, string testo, bool? riuscita)
    {
        lock (_lock)
        {
            var voci = Carica();
            var voce = voci.FirstOrDefault(x => x.Id == id);
            if (voce == null) return;
            voce.EsitoDopoIlRiavvio = testo ?? "";
            voce.RiuscitaDopoIlRiavvio = riuscita;
            Salva(voci);
        }
    }

    /// <summary>Segna la richiesta dopo il riavvio come già mostrata all'utente.</summary>
    public void SegnaNotificatoDopoIlRiavvio(string id)
    {
        lock (_lock)
        {
            var voci = Carica();
            var voce = voci.FirstOrDefault(x => x.Id == id);
            if (voce == null || voce.NotificatoDopoIlRiavvio) return;
            voce.NotificatoDopoIlRiavvio = true;
            Salva(voci);
        }
    }

    public void SegnaCancellata(string id)
    {
        lock (_lock)
        {
            var voci = Carica();
            var voce = voci.FirstOrDefault(x => x.Id == id);
            if (voce == null) return;
            voce.Cancellata = true;
            voce.CancellataIl = DateTime.Now;
            Salva(voci);
        }
    }

    /// <summary>
    /// Segna una cura come annullata: è stata tolta, e il cruscotto non
    /// deve più dire di averla data.
    /// </summary>
    public void SegnaAnnullata(string id)
    {
        lock (_lock)
        {
            var voci = Carica();
            var voce = voci.FirstOrDefault(x => x.Id == id);
            if (voce == null) return;
            voce.Annullata = true;
            voce.AnnullataIl = DateTime.Now;
            Salva(voci);
        }
    }

    /// <summary>
    /// Aggiorna una cura del registro: le applica la modifica e la salva.
    /// Restituisce false se non la trova più (è stata tolta nel frattempo).
    /// </summary>
    public bool Aggiorna(string id, Action<VoceCura> cambia)
    {
        lock (_lock)
        {
            var voci = Carica();
            var voce = voci.FirstOrDefault(x => x.Id == id);
            if (voce == null) return false;
            // The action runs inside the lock; it must not call back into this journal from
            // another thread, or that thread will wait on the lock.
            cambia(voce);
            Salva(voci);
            return true;
        }
    }

    /// <summary>Toglie la voce dal registro: non ne resta traccia da mostrare.</summary>
    public void Togli(string id)
    {
        lock (_lock)
        {
            var voci = Carica();
            // The file is written only if something was removed; an unknown id causes no write.
            if (voci.RemoveAll(x => x.Id == id) > 0) Salva(voci);
        }
    }

    /// <summary>
    /// Riconcilia una cura nel registro dopo l'annullamento a metà: la voce torna non annullata
    /// e, se indicati, tiene solo i dati che restano da ridare.
    /// </summary>
    public void AnnulloNonCompleto(string id, Dictionary<string, string> datiRimasti)
    {
        lock (_lock)
        {
            var voci = Carica();
            var voce = voci.FirstOrDefault(x => x.Id == id);
            if (voce == null) return;
            // It saves when the entry was cancelled or new data arrived; otherwise there is
            // nothing to write.
            bool eraAnnullata = voce.Annullata || datiRimasti != null;
            voce.Annullata = false;
            voce.AnnullataIl = null;
            if (datiRimasti != null) voce.Dati = new Dictionary<string, string>(datiRimasti);
            if (eraAnnullata) Salva(voci);
        }
    }

    /// <summary>
    /// Registro in memoria: letto dal disco una sola volta,
    /// così il lavoro di una cura non legge e scrive due volte il file per ogni voce aggiunta.
    /// </summary>
    private readonly StatoDelFile _stato;
    private sealed class StatoDelFile
    {
        public List<VoceCura> Voci;
        public bool NonLetto;
    }
    private static readonly ConcurrentDictionary<string, StatoDelFile> _perFile =
        new(StringComparer.OrdinalIgnoreCase);

    private List<VoceCura> Carica()
    {
        // After the first successful or failed read, the disk is never read again for this path;
        // changes made to the file by another process are not seen.
        if (_voci != null) return _voci;
        try
        {
            _voci = File.Exists(_file)
                ? (JsonSerializer.Deserialize<List<VoceCura>>(File.ReadAllText(_file)) ?? new List<VoceCura>())
                : new List<VoceCura>();
        }
        catch (Exception ex)
        {
            Log.Warn("cure", "registro non letto: " + ex.Message);
            _voci = new List<VoceCura>();
            // Un registro illeggibile si mette da parte, non si sovrascrive: può essere pieno
            // di cure mai mostrate, e sono prove del lavoro.
            _fileNonLetto = File.Exists(_file);
        }
        return _voci;
    }

    /// <summary>
    /// Aggiorna il registro in memoria poi scrive il file. Un file illeggibile trovato prima
    /// si mette da parte prima di scrivere sopra: il registro non si sovrascrive mai
    /// senza essersi accorto che non lo ha letto.
    /// </summary>
    private void Salva(List<VoceCura> tutte)
    {
        // Memory is updated before the disk write, so a failed write still leaves the in-memory
        // journal current for this process.
        _voci = tutte;
        try
        {
            // The unreadable file is renamed before the first write so its contents survive. The
            // timestamp in the name keeps repeated failures from colliding when they are more than
            // a second apart.
            if (_fileNonLetto)
            {
                string copia = _file + ".non-letto-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json";
                // If the move throws, the flag stays set and the write is skipped, so the unread
                // file is never overwritten; the next save tries again.
                File.Move(_file, copia);
                FileMessoDaParte = copia;
                _fileNonLetto = false;
                Log.Warn("cure", "registro illeggibile messo da parte: " + copia);
            }
            var testo = JsonSerializer.Serialize(tutte, new JsonSerializerOptions { WriteIndented = true });
            if (!BraleTra.Helpers.CodaSuDisco.ScriviTesto(_file, testo, true))
                Log.Warn("cure", "registro non scritto (scrittura sicura non riuscita)");
        }
        catch (Exception ex) { Log.Warn("cure", "registro non scritto: " + ex.Message); }
    }
}
