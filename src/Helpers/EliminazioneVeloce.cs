using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BraleTra.Helpers;

/// <summary>
/// Toglie una cartella con tutto il suo contenuto più in fretta di
/// <c>Directory.Delete(…, true)</c>, che fa un file alla volta su un solo filo.
///
/// <para>Le cartelle si scoprono mentre si percorrono e si consegnano a più fili, ognuno
/// sulla sua. Un’avaria non ferma mai il giro: un file o una cartella che non si
/// tolgono si contano e basta.</para>
/// </summary>
public static class EliminazioneVeloce
{
    /// <summary>Come si è conclusa un’eliminazione veloce.</summary>
    public readonly record struct Esito(long FileTolti, long NonTolti, bool Fermata);

    /// <summary>
    /// Toglie la cartella e tutto ciò che c’è dentro. Se è un punto di riparazione (un
    /// link simbolico o una giunzione di cartelle) toglie solo quello: il suo bersaglio
    /// non si apre e non si tocca.
    ///
    /// <para>Con <paramref name="fili"/> pari a zero o meno si usa il numero di fili
    /// predefinito.</para>
    ///
    /// <para>Da chiamare fuori dal filo della grafica. <paramref name="fatti"/> riferisce
    /// quanti file si sono tolti dall’ultima volta che è stata chiamata, e viene chiamata
    /// dai fili di lavoro.</para>
    /// </summary>
    public static Esito Cartella(string cartella,
        CancellationToken ferma = default, Action<int>? fatti = null, int fili = 0)
    {
        // Any failure while inspecting the root, such as a bad path or denied access, counts as
        // one item not removed rather than throwing.
        try
        {
            var radice = new DirectoryInfo(cartella);
            if (!radice.Exists)
                return new Esito(0, 0, false);

            // Di un punto di riparazione si toglie il punto, e il suo bersaglio non si apre.
            if (radice.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                try
                {
                    // With recursive set to false only the link itself goes, so the tree it points
                    // to is never walked.
                    Directory.Delete(cartella, false);   // recursive obbligatorio a false sui punti
                    return new Esito(0, 0, false);
                }
                catch
                {
                    // A reparse point that cannot be removed counts as one failure, and nothing
                    // beneath it is tried.
                    return new Esito(0, 1, false);
                }
            }
        }
        catch
        {
            return new Esito(0, 1, false);
        }

        var giro = new Giro(ferma, fatti);
        // A thread count of zero or less falls back to CancellazioneVeloce.Fili.
        return giro.Fai(cartella, fili <= 0 ? CancellazioneVeloce.Fili : fili);
    }

    private static IEnumerable<(string Percorso, FileAttributes Attributi)> Elenca(string cartella)
    {
        // AttributesToSkip is None so hidden and system entries are listed too; otherwise they
        // would stay behind and their folders could not be removed.
        var opzioni = new EnumerationOptions
        {
            AttributesToSkip = FileAttributes.None,
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            ReturnSpecialDirectories = false,
        };
        // Each entry carries its attributes so the caller can tell files, folders and reparse
        // points apart without another call to the disk.
        return new FileSystemEnumerable<(string, FileAttributes)>(cartella,
            static (ref FileSystemEntry e) => (e.ToFullPath(), e.Attributes), opzioni);
    }

    /// <summary>
    /// L’eliminazione di una cartella su più fili. Ogni filo prende una cartella dalla
    /// coda, ne cancella sul posto i file e i punti di riparazione, e accoda le
    /// sottocartelle che trova. Così ogni cartella viene elencata una volta sola.
    ///
    /// <para>Nessuno chiude la coda dall’esterno: c’è quindi il conto delle cartelle
    /// ancora da scandire, e il filo che lo porta a zero chiude la coda.</para>
    /// </summary>
    private sealed class Giro
    {
        private readonly CancellationToken _ferma;
        private readonly Action<int>? _fatti;

        private readonly BlockingCollection<(string Percorso, int Livello, FileAttributes Attributi)> _daFare
            = new();

        /// <summary>Le cartelle scandite, raccolte per cancellarle poi, ormai vuote, in
        /// ordine di profondità.</summary>
        private readonly ConcurrentBag<(string Percorso, int Livello, FileAttributes Attributi)> _lavorate = new();

        /// <summary>
        /// Starts at 1 for the root folder; each subfolder found adds 1 before it is queued, and
        /// each folder taken off the queue subtracts 1 once it is done.
        /// </summary>
        private int _inSospeso;          // cartelle ancora da scandire
        private long _tolti;
        private long _no;

        public Giro(CancellationToken ferma, Action<int>? fatti)
        {
            _ferma = ferma;
            _fatti = fatti;
        }

        public Esito Fai(string cartella, int fili)
        {
            // Set before the root is queued, so no worker can see zero and close the queue early.
            _inSospeso = 1;
            _daFare.Add((cartella, 0, FileAttributes.Directory));

            // At least one worker, so the queue is always drained and closed even with a count of
            // zero.
            var consumatori = new Task[Math.Max(1, fili)];
            for (var i = 0; i < consumatori.Length; i++)
                consumatori[i] = Task.Factory.StartNew(
                    Lavora, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            try { Task.WaitAll(consumatori); }
            catch { /* ognuno gestisce le sue */ }
            // Safe to dispose here because every worker has left its consuming loop.
            _daFare.Dispose();

            // Più profondo prima: quando si cancella un contenitore i suoi figli sono
            // già stati tolti.
            foreach (var (percorso, _, attributi) in _lavorate.OrderByDescending(x => x.Livello))
            {
                try
                {
                    // A read-only folder refuses deletion, so the flag is cleared first.
                    if (attributi.HasFlag(FileAttributes.ReadOnly))
                        File.SetAttributes(percorso, attributi & ~FileAttributes.ReadOnly);
                    Directory.Delete(percorso, false);
                }
                catch
                {
                    // After cancellation, folders that still hold files are expected to fail and
                    // are not counted as failures.
                    if (!_ferma.IsCancellationRequested)
                        Interlocked.Increment(ref _no);
                }
            }
            return new Esito(Interlocked.Read(ref _tolti), Interlocked.Read(ref _no), _ferma.IsCancellationRequested);
        }

        private void Lavora()
        {
            // Il filo che porta a zero il conto delle cartelle da scandire chiude la coda,
            // e con essa il giro di tutti i fili.
            foreach (var (percorso, livello, attributi) in _daFare.GetConsumingEnumerable())
            {
                try
                {
                    // After cancellation, items are still drained so the counter reaches zero and
                    // the queue closes, but they are no longer scanned.
                    if (_ferma.IsCancellationRequested) continue;

                    // Recorded before scanning, so a folder that fails partway is still tried at
                    // the end.
                    _lavorate.Add((percorso, livello, attributi));
                    UnaCartella(percorso, livello);
                }
                catch
                {
                    Interlocked.Increment(ref _no);
                }
                finally
                {
                    // Runs on every path, including cancel and exception; missing a decrement
                    // would leave every worker blocked forever.
                    if (Interlocked.Decrement(ref _inSospeso) == 0)
                        _daFare.CompleteAdding();
                }
            }
        }

        private void UnaCartella(string cartella, int livello)
        {
            var tolti = 0;
            foreach (var (percorso, attributi) in Elenca(cartella))
            {
                if (_ferma.IsCancellationRequested) break;

                var cartella2 = attributi.HasFlag(FileAttributes.Directory);
                if (cartella2 && !attributi.HasFlag(FileAttributes.ReparsePoint))
                {
                    // Increment before Add: if it came after, another thread could bring the count
                    // to zero and close the queue while this folder was still pending, and Add
                    // would then throw.
                    Interlocked.Increment(ref _inSospeso);
                    _daFare.Add((percorso, livello + 1, attributi));
                    continue;
                }

                // Un file o un punto di riparazione, e in entrambi i casi c’è solo da
                // toglierlo.
                try
                {
                    // A directory reparse point: only the link is removed, and its target is never
                    // entered.
                    if (cartella2)
                    {
                        Directory.Delete(percorso, false);   // recursive obbligatorio a false sui punti
                        continue;
                    }
                    // A read-only file cannot be deleted until the flag is cleared.
                    if (attributi.HasFlag(FileAttributes.ReadOnly))
                        File.SetAttributes(percorso, attributi & ~FileAttributes.ReadOnly);

                    File.Delete(percorso);

                    // Il conto si riferisce a blocchi di 256 file, non uno alla volta.
                    if (++tolti >= 256)
                    {
                        Interlocked.Add(ref _tolti, tolti);
                        _fatti?.Invoke(tolti);
                        tolti = 0;
                    }
                }
                catch
                {
                    Interlocked.Increment(ref _no);
                }
            }
            // Reports the remainder, for example 100 files when a folder holds 612.
            if (tolti > 0)
            {
                Interlocked.Add(ref _tolti, tolti);
                _fatti?.Invoke(tolti);
            }
        }
    }
}
