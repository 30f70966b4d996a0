using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace BraleTra.Services.Indice
{
/// <summary>Una voce dell'indice come la riguardano le misure: dove sta, quanto pesa e se
/// ha altri nomi. Niente di più — le misure non guardano mai il resto.</summary>
public readonly record struct FileDellIndice(
    string Percorso,
    long Lunghezza,
    DateTime ModificatoUtc,
    bool HaCollegamento);

/// <summary>
/// Indice dei dischi di BraleTra: la cartella dove si tengono le copie degli indici,
/// più la porta che il resto del programma apre per misurare con l'indice invece
/// che cartella per cartella.
/// </summary>
public static class IndiceDeiDischi
{
    /// <summary>
    /// Every public entry point checks this first and falls back to normal measuring when it is
    /// false.
    /// </summary>
    internal static bool Attivo = true;
    internal static string Cartella =
        Path.Combine(BraleTra.Helpers.CartellaSicura.Radice, "indice");

    // Il tempo sotto cui un indice in memoria si ritiene ancora valido senza controlli.
    private static readonly TimeSpan Fresco = TimeSpan.FromSeconds(2);

    // Il tempo sotto cui un indice senza giornale si ritiene ancora valido quando il
    // disco non è stato segnato come cambiato.
    private static readonly TimeSpan FotografiaValida = TimeSpan.FromSeconds(30);
    /// <summary>
    /// A saved copy older than seven days since its last full read is not loaded from disk.
    /// </summary>
    private static readonly TimeSpan EtaMassima = TimeSpan.FromDays(7);

    // Il tempo per cui un volume del quale non ci si fida resta fermo <b>prima</b> di
    // essere guardato di nuovo (<see cref="Volume.NonPrimaDi"/>).
    private static readonly TimeSpan NonRiprovare = TimeSpan.FromMinutes(5);

    /// <summary>Un disco visto dall'indice: l'indice in memoria, se ce l'ha già,
    /// e se è stato segnato come cambiato.</summary>
    private sealed class Volume
    {
        /// <summary>
        /// Per-volume lock: every read or change of the fields below is done under it, except
        /// InAttesa (Interlocked) and Cambiato (volatile).
        /// </summary>
        public readonly object Chiave = new();
        public IndiceDelVolume Indice;
        public DateTime NonPrimaDi = DateTime.MinValue;
        public DateTime UsatoUtc = DateTime.MinValue;
        /// <summary>
        /// -1 means no full read or journal update has been timed yet; Tempi reports these as they
        /// stand.
        /// </summary>
        public long UltimaLetturaMs = -1;
        public long UltimoAggiornamentoMs = -1;
        /// <summary>
        /// Count of callers waiting in Chiedi, so a long full read can tell someone else is queued
        /// for this volume.
        /// </summary>
        public int InAttesa;
        /// <summary>
        /// Volatile because EAppenaCambiata sets it without taking Chiave.
        /// </summary>
        public volatile bool Cambiato;
    }

    /// <summary>
    /// Keys are drive roots like "C:\"; case-insensitive so "c:\" and "C:\" share one Volume.
    /// </summary>
    private static readonly Dictionary<string, Volume> _volumi =
        new(StringComparer.OrdinalIgnoreCase);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetLongPathNameW(
        string lpszShortPath, StringBuilder lpszLongPath, uint cchBuffer);

    /// <summary>
    /// La radice del volume di un percorso (<c>C:\</c>), o <c>null</c> se il percorso
    /// non comincia con una lettera di unità.
    /// </summary>
    internal static string LetteraDi(string percorso)
    {
        if (string.IsNullOrWhiteSpace(percorso))
            return null;
        var s = percorso.Trim();
        // Accepts "C:", "C:\" or "C:/" only; UNC paths, relative paths and "C:x" give null and are
        // measured the usual way.
        if (s.Length >= 2 && s[1] == ':' && char.IsAsciiLetter(s[0])
            && (s.Length == 2 || s[2] == '\\' || s[2] == '/'))
            return char.ToUpperInvariant(s[0]) + ":\\";
        return null;
    }

    // ----------------------------------------------------------- le domande

    /// <summary>
    /// Misura i figli di una cartella con l'indice del suo disco.
    /// </summary>
    /// <returns>
    /// <c>null</c> se l'indice non è attivo, non c'è o non si fida: la misura si
    /// fa come sempre.
    /// </returns>
    public static Dictionary<string, IndiceDelDisco.Misura> MisuraFigli(
        string cartella, CancellationToken ct)
        => Chiedi(cartella, ct,
            i => i.MisuraFigli(cartella, ct));

    /// <summary>
    /// Misura una cartella con l'indice del suo disco.
    /// </summary>
    /// <returns>
    /// <c>null</c> se l'indice non è attivo, non c'è o non si fida.
    /// </returns>
    public static (long byti, int file)? Misura(
        string cartella, CancellationToken ct)
        => Chiedi(cartella, ct,
            i => i.Misura(cartella, ct));

    /// <summary>
    /// Tutti i file a partire da una cartella <b>maggiori di una soglia</b>,
    /// insieme al numero dei saltati.
    /// </summary>
    /// <returns>
    /// <c>null</c> se l'indice non è attivo, non c'è o non si fida: la scansione
    /// si fa come sempre.
    /// </returns>
    public static (IReadOnlyList<FileDellIndice> file, int saltati)?
        File(string radice, long minimo, Func<string, bool> salta, CancellationToken ct)
    {
        // The explicit nullable type lets a null list from the index turn into a null result
        // rather than a tuple holding null.
        return Chiedi<(IReadOnlyList<FileDellIndice> file, int saltati)?>(radice, ct, i =>
        {
            var file = i.File(radice, minimo, salta, ct, out var saltati);
            return file is null ? null : (file, saltati);
        });
    }

    /// <summary>
    /// La misura dall'indice <b>se è già in memoria</b>, senza leggere il disco
    /// per intero per averla.
    /// </summary>
    /// <remarks>
    /// Se il volume è occupato non aspetta più di un attimo: risponde <c>null</c>.
    /// </remarks>
    public static (long byti, int file)? MisuraSeInMemoria(
        string cartella, CancellationToken ct)
    {
        var lettera = LetteraDi(cartella);
        if (!Attivo || lettera == null)
            return null;
        var v = Di(lettera);
        // Waits at most 50 ms: this path is meant to answer from memory only, never to stall
        // behind a full read.
        if (!Monitor.TryEnter(v.Chiave, millisecondsTimeout: 50))
            return null;
        try
        {
            // With no index already in memory, returns without opening the volume; Pronto may
            // still refresh an existing one with the journal.
            if (v.Indice == null)
                return null;
            var indice = Pronto(v, lettera, ct,
                senzaLetturaIntera: true);
            if (indice == null)
                return null;
            v.UsatoUtc = DateTime.UtcNow;
            return indice.Misura(cartella, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates instead of marking the volume unusable for five minutes.
            throw;
        }
        catch (Exception ex)
        {
            Log.Warn("indice", $"indice del disco {lettera} non usato (si misura come sempre): {ex.Message}");
            // Any other failure drops the index and backs off for NonRiprovare, so a broken volume
            // is not retried on every call.
            v.Indice = null;
            v.NonPrimaDi = DateTime.UtcNow + NonRiprovare;
            return null;
        }
        finally { Monitor.Exit(v.Chiave); }
    }

    /// <summary>
    /// Le foglie di una cartella da pulire, lette dall'indice del suo disco.
    /// </summary>
    /// <returns>
    /// <c>null</c> se l'indice non è attivo, non c'è o non si fida: il
    /// giro fa quello che ha sempre fatto.
    /// </returns>
    /// <remarks>
    /// Non fa mai una lettura intera del disco: usa l'indice solo quando c'è già.
    /// </remarks>
    public static IReadOnlyList<(string percorso, long byti, bool haCollegamento)>
        FileDaPulireSeCe(string cartella, CancellationToken ct)
    {
        // The long form is taken before the drive letter and lookup, so an 8.3 short path matches
        // the index's long-name entries.
        var aperto = PercorsoLungo(cartella);
        var lettera = LetteraDi(aperto);
        if (!Attivo || lettera == null)
            return null;
        var v = Di(lettera);
        // Waits up to two seconds, longer than MisuraSeInMemoria, but still gives up rather than
        // block the cleanup.
        if (!Monitor.TryEnter(v.Chiave, millisecondsTimeout: 2000))
            return null; // occupato: il giro fa come sempre, torna dopo
        try
        {
            var indice = Pronto(v, lettera, ct,
                senzaLetturaIntera: true);
            if (indice == null)
                return null;
            v.UsatoUtc = DateTime.UtcNow;
            return indice.FileDaPulire(aperto, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Warn("indice", $"indice del disco {lettera} non usato per la pulizia (si misura come sempre): {ex.Message}");
            v.Indice = null;
            v.NonPrimaDi = DateTime.UtcNow + NonRiprovare;
            return null;
        }
        finally { Monitor.Exit(v.Chiave); }
    }

    /// <summary>
    /// La forma lunga di un percorso (<c>GetLongPathName</c>), o il percorso così
    /// com'è se non riesce.
    /// </summary>
    internal static string PercorsoLungo(string percorso)
    {
        try
        {
            var sb = new StringBuilder(1024);
            // A buffer of 1024 characters; for example, a result of 1024 or more means the long
            // name did not fit and is discarded.
            var n = GetLongPathNameW(percorso, sb, (uint)sb.Capacity);
            // Riuscito solo se ci sta davvero: altrimenti (percorso > buffer,
            // o 0 per errore) il risultato si getta e resta il percorso dato.
            return n > 0 && n < (uint)sb.Capacity ? sb.ToString() : percorso;
        }
        catch
        {
            return percorso;
        }
    }

    /// <summary>
    /// Prende l'indice del volume e gli chiede una cosa; se qualcosa va storto,
    /// l'indice si lascia e il volume non si riguarda per un po'.
    /// </summary>
    private static TEsito Chiedi<TEsito>(
        string percorso,
        CancellationToken ct,
        Func<IndiceDelVolume, TEsito> domanda)
    {
        var lettera = LetteraDi(percorso);
        if (!Attivo || lettera == null)
            return default;
        var v = Di(lettera);
        // Raised before taking the lock, so a full read already holding it can see this caller
        // waiting via Prepara's callback.
        Interlocked.Increment(ref v.InAttesa);
        try
        {
            lock (v.Chiave)
            {
                var indice = Pronto(v, lettera, ct);
                if (indice == null)
                    return default;
                v.UsatoUtc = DateTime.UtcNow;
                return domanda(indice);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Warn("indice", $"indice del disco {lettera} non usato (si misura come sempre): {ex.Message}");
            // The lock is taken again here because the first one was released when the exception
            // left the block.
            lock (v.Chiave)
            {
                v.Indice = null;
                v.NonPrimaDi = DateTime.UtcNow + NonRiprovare;
            }
            return default;
        }
        finally
        {
            Interlocked.Decrement(ref v.InAttesa);
        }
    }

    // ------------------------------------------------------ l'indice del disco

    /// <summary>
    /// Il volume col suo indice pronto per chi lo interroga (chiave del volume
    /// già presa), o <c>null</c> se il volume non se ne può servire in questo
    /// momento.
    /// </summary>
    /// <remarks>
    /// Se l'indice in memoria è fresco (<see cref="Fresco"/>) e non segnato come
    /// cambiato, va bene così com'è senza aprire il volume. Altrimenti il volume si
    /// interroga e l'indice si aggiorna col giornale o, se non basta, si rilegge
    /// per intero (salvo <paramref name="senzaLetturaIntera"/>).
    /// </remarks>
    private static IndiceDelVolume Pronto(
        Volume v, string lettera, CancellationToken ct,
        Action<long, long> passo = null, bool senzaLetturaIntera = false)
    {
        var ora = DateTime.UtcNow;
        // Only blocks when there is no index: an existing index is still refreshed even during the
        // back-off.
        if (v.Indice == null && ora < v.NonPrimaDi)
            return null; // guardato da poco e non usabile: non si riguarda ancora
        // Under two seconds old and not marked changed: answered without touching the disk at all.
        if (v.Indice != null && !v.Cambiato && ora - v.Indice.AggiornatoUtc < Fresco)
            return v.Indice;
        if (!SiPuoSu(lettera))
        {
            // guardato e non fatto: non si ripassa per 5 minuti
            v.Indice = null;
            v.NonPrimaDi = ora + NonRiprovare;
            return null;
        }
        // The volume handle is closed before any full read, which opens its own access.
        using (var volume = IndiceDelDisco.ApriIlVolume(lettera))
        {
            var dati = volume.IsInvalid ? null : IndiceDelDisco.Interroga(volume);
            if (dati == null)
            {
                // Non gestibile: si misura cartella per cartella, senza tornarci
                // per 5 minuti (NonPrimaDi).
                v.Indice = null;
                v.NonPrimaDi = ora + NonRiprovare;
                return null;
            }
            // The serial number lets QuelloCheCeBasta reject an index that belongs to another disc
            // now mounted on the same letter.
            if (QuelloCheCeBasta(v, lettera, volume, dati.Value.NumeroDiSerie, ct))
                return v.Indice;
        }
        // When the full read is not allowed, null means "not ready", not a failure, so no back-off
        // is set.
        if (!senzaLetturaIntera)
            return LettoPerIntero(v, lettera, ct, passo);
        return null;
    }

    /// <summary>
    /// Se l'indice attuale basta così com'è, o si aggiorna sul posto col giornale.
    /// Se non c'è in memoria, prova prima la copia salvata su disco.
    /// </summary>
    private static bool QuelloCheCeBasta(
        Volume v, string lettera, SafeFileHandle volume, long numeroDiSerie, CancellationToken ct)
    {
        var ora = DateTime.UtcNow;
        var sw = Stopwatch.StartNew();
        if (v.Indice == null)
        {
            var salvato = IndiceDelVolume.Carica(FileDi(lettera), lettera, numeroDiSerie);
            // A saved copy is used only if it has a journal and is under seven days old; without a
            // journal it could not be brought up to date.
            if (salvato != null && salvato.Giornale != 0 && ora - salvato.LettoPerInteroUtc < EtaMassima)
                v.Indice = salvato;
        }
        // Un altro disco con la stessa lettera: l'indice non è suo.
        if (v.Indice != null && v.Indice.NumeroDiSerie != numeroDiSerie)
            v.Indice = null;
        if (v.Indice == null)
            return false;
        // Giornale 0 means no journal, so the index is a snapshot that can only be trusted for 30
        // seconds.
        if (v.Indice.Giornale == 0)
        {
            // Senza giornale l'indice vale solo finché è recente e il disco non è
            // stato segnato come cambiato.
            if (!v.Cambiato && ora - v.Indice.AggiornatoUtc < FotografiaValida)
                return true;
            v.Indice = null;
            return false;
        }
        // Entry count before the update, kept only for the log comparison.
        var voci = v.Indice.Voci;
        if (v.Indice.Aggiorna(volume, ct))
        {
            // Changed is cleared only after a successful update, so a failed update still forces a
            // recheck.
            v.Cambiato = false;
            v.UltimoAggiornamentoMs = sw.ElapsedMilliseconds;
            Log.Info("indice", $"indice del disco {lettera} aggiornato col giornale in {sw.ElapsedMilliseconds} ms ({v.Indice.Voci.ToString("N0", CultureInfo.InvariantCulture)} voci, erano {voci.ToString("N0", CultureInfo.InvariantCulture)})");
            return true;
        }
        Log.Info("indice", $"indice del disco {lettera}: il giornale non basta piu', si rilegge per intero");
        v.Indice = null;
        return false;
    }

    /// <summary>
    /// Legge l'indice del volume per intero, lo tiene in memoria e lo salva in
    /// sottofondo. Se non si riesce, il volume non si riguarda per un po'.
    /// </summary>
    private static IndiceDelVolume LettoPerIntero(
        Volume v, string lettera, CancellationToken ct, Action<long, long> passo = null)
    {
        var sw = Stopwatch.StartNew();
        var indice = IndiceDelVolume.LeggiTutto(lettera, ct, passo);
        // Cleared even when the read fails, so the back-off below is not skipped by a pending
        // change flag.
        v.Cambiato = false;
        if (indice == null)
        {
            v.NonPrimaDi = DateTime.UtcNow + NonRiprovare;
            Log.Info("indice", $"indice del disco {lettera} non leggibile: si misura cartella per cartella");
            return null;
        }
        v.Indice = indice;
        v.UltimaLetturaMs = sw.ElapsedMilliseconds;
        Log.Info("indice", $"indice del disco {lettera} letto per intero in {sw.ElapsedMilliseconds} ms ({indice.Voci.ToString("N0", CultureInfo.InvariantCulture)} voci, {indice.ByteInMemoria / (1024 * 1024)} MB in memoria, giornale {(indice.Giornale != 0 ? "si'" : "no")})");
        // Saving runs on another thread that waits for Chiave, so it starts only after the current
        // caller releases the volume.
        SalvaInSottofondo(v, lettera);
        return indice;
    }

    /// <summary>Se il disco si può indicizzare: pronto e formattato NTFS.</summary>
    private static bool SiPuoSu(string lettera)
    {
        try
        {
            var drive = new DriveInfo(lettera);
            // Only NTFS volumes are indexed; unready drives and other file systems measure folder
            // by folder.
            return drive.IsReady && string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    // --------------------------------------------------- l'udito e i collaudi

    /// <summary>Il file dell'indice di un volume nella <see cref="Cartella"/>: un file
    /// per volume, con la lettera nel nome.</summary>
    private static string FileDi(string lettera)
    {
        // One file per letter, e.g. "C:\" gives "C.indice" inside Cartella.
        return Path.Combine(Cartella, $"{char.ToUpperInvariant(lettera[0])}.indice");
    }

    /// <summary>
    /// Salva la copia dell'indice su un thread a parte, sotto il lock del volume,
    /// solo se c'è qualcosa da salvare.
    /// </summary>
    private static void SalvaInSottofondo(Volume v, string lettera)
    {
        new Thread(() =>
        {
            try
            {
                lock (v.Chiave)
                {
                    var indice = v.Indice;
                    // Rechecked under the lock because the index may have been dropped, saved or
                    // replaced before this thread got the lock.
                    if (indice == null || !indice.DaSalvare || indice.Giornale == 0)
                        return; // tolto nel frattempo o niente da salvare
                    var sw = Stopwatch.StartNew();
                    if (indice.Salva(FileDi(lettera)))
                        Log.Info("indice", $"indice del disco {lettera} salvato in {sw.ElapsedMilliseconds} ms");
                }
            }
            catch (Exception ex)
            {
                Log.Warn("indice", $"salvataggio dell'indice non riuscito: {ex.Message}");
            }
        })
        {
            // A background thread can be cut off when the program closes, leaving the save
            // unfinished.
            IsBackground = true, // un utente che chiude il programma non aspetta un salvataggio
            Priority = ThreadPriority.BelowNormal, // salva chi ha meno fretta
            Name = "indice-salva",
        }.Start();
    }

    /// <summary>
    /// Prepara l'indice del volume di una cartella <b>prima di interrogarla</b>.
    /// Se il volume è occupato non aspetta.
    /// </summary>
    /// <returns>Se l'indice è pronto dopo l'operazione.</returns>
    public static bool Prepara(string percorso, CancellationToken ct, Action qualcunoAspetta = null)
    {
        var lettera = LetteraDi(percorso);
        if (!Attivo || lettera == null)
            return false;
        var v = Di(lettera);
        // No wait at all: preparing is optional and must never hold up a measurement already
        // running.
        if (!Monitor.TryEnter(v.Chiave))
            return false; // occupato (misura o aggiornamento in corso): non si aspetta qui
        try
        {
            var pronto = Pronto(v, lettera, ct,
                qualcunoAspetta is null ? null
                    : (_, _) =>
                    {
                        // The callback fires on progress only while another caller is waiting,
                        // letting the preparer hand over the volume.
                        if (Volatile.Read(ref v.InAttesa) > 0)
                            qualcunoAspetta();
                    }) != null;
            if (pronto)
                v.UsatoUtc = DateTime.UtcNow;
            return pronto;
        }
        catch (OperationCanceledException)
        {
            // Cancellation here is just "not ready", with no back-off, unlike other errors.
            return false;
        }
        catch (Exception ex)
        {
            Log.Warn("indice", $"indice del disco {lettera} non preparato: {ex.Message}");
            v.Indice = null;
            v.NonPrimaDi = DateTime.UtcNow + NonRiprovare;
            return false;
        }
        finally { Monitor.Exit(v.Chiave); }
    }

    /// <summary>
    /// Lascia andare dalla memoria gli indici che nessuno usa da un po',
    /// salvandoli prima su disco se serve.
    /// </summary>
    public static void LasciaSeFermo(TimeSpan daQuanto)
    {
        List<KeyValuePair<string, Volume>> visti;
        // Volumes are copied first so _volumi is not locked while indexes are saved.
        lock (_volumi) visti = new(_volumi);
        foreach (var riga in visti)
        {
            var v = riga.Value;
            if (!Monitor.TryEnter(v.Chiave))
                continue; // in uso adesso: si guarda alla prossima passata
            try
            {
                var indice = v.Indice;
                // continue inside try still runs finally, so the volume lock is always released.
                if (indice == null || DateTime.UtcNow - v.UsatoUtc < daQuanto)
                    continue;
                // Saved before being dropped only when it has changes and a journal, so it can be
                // reloaded later.
                if (indice.DaSalvare && indice.Giornale != 0)
                    indice.Salva(FileDi(riga.Key));
                v.Indice = null;
                Log.Info("indice", $"indice del disco {riga.Key} lasciato: nessuno lo usa da un po' (resta salvato su disco)");
            }
            catch (Exception ex)
            {
                Log.Warn("indice", $"indice non lasciato: {ex.Message}");
            }
            finally { Monitor.Exit(v.Chiave); }
        }
    }

    /// <summary>
    /// Dimentica gli indici della sessione, <b>anche su disco se lo si è chiesto</b>, per i
    /// collaudi. Mai nel programma che funziona davvero.
    /// </summary>
    internal static void Dimentica(bool ancheSuDisco = false)
    {
        // Only the table is cleared; Volume objects still held by running calls keep working on
        // their own copy.
        lock (_volumi)
            _volumi.Clear();
        if (!ancheSuDisco)
            return;
        try
        {
            if (Directory.Exists(Cartella))
                foreach (var f in Directory.EnumerateFiles(Cartella, "*.indice*"))
                    System.IO.File.Delete(f);
        }
        catch
        {
            // Un collaudo senza la pulizia dura legge l'indice vecchio: controllabile a vista.
        }
    }

    /// <summary>I tempi dell'ultima lettura e dell'ultimo aggiornamento del disco di questo
    /// percorso, in millisecondi, e il numero di voci dell'indice.</summary>
    /// <remarks>-1 se non c'è l'indice o non è il caso del percorso.</remarks>
    internal static (long letturaMs, long aggiornamentoMs, int voci) Tempi(string percorso)
    {
        var lettera = LetteraDi(percorso);
        if (lettera == null)
            return (-1, -1, 0);
        var v = Di(lettera);
        // Waits for the volume, unlike EPronto, so it may block behind a full read.
        lock (v.Chiave)
            return (v.UltimaLetturaMs, v.UltimoAggiornamentoMs, v.Indice?.Voci ?? 0);
    }

    private static Volume Di(string lettera)
    {
        lock (_volumi)
        {
            // Creates a Volume on first sight of a letter; entries are never removed outside
            // Dimentica.
            if (!_volumi.TryGetValue(lettera, out var v))
                _volumi[lettera] = v = new Volume();
            return v;
        }
    }

    /// <summary>Se l'indice del volume del percorso è già in memoria. Se il volume è
    /// occupato risponde <c>false</c> senza aspettare.
    /// </summary>
    public static bool EPronto(string percorso)
    {
        var lettera = LetteraDi(percorso);
        if (!Attivo || lettera == null)
            return false;
        var v = Di(lettera);
        if (!Monitor.TryEnter(v.Chiave))
            return false;
        try { return v.Indice != null; }
        finally { Monitor.Exit(v.Chiave); }
    }

    /// <summary>Segna che il disco del percorso è cambiato: alla prossima domanda
    /// l'indice si ricontrolla.</summary>
    public static void EAppenaCambiata(string percorso)
    {
        var lettera = LetteraDi(percorso);
        if (lettera != null)
            Di(lettera).Cambiato = true;
    }
}
}
