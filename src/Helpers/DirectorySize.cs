using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace BraleTra.Helpers;

public static class DirectorySize
{
    private static int _qualcunoAspetta;
    internal static Func<string, CancellationToken,
                         IReadOnlyList<(string Percorso, long Byte, bool InEsclusiva)>>?
        ElencoVeloce = Services.Indice.IndiceDeiDischi.FileDaPulireSeCe;
    public const int PassoDelConto = 2000;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetCompressedFileSizeW(
        string lpFileName, out uint lpFileSizeHigh);
    public static long Bytes(string path, CancellationToken ct = default)
        => Measure(path, ct).bytes;
    public static (long bytes, int files) Measure(
        string path, CancellationToken ct = default)
        => Measure(path, ct, null);
    public static (long bytes, int files) Measure(
        string path, CancellationToken ct, Action<long, int>? passo)
    {
        long total = 0;
        int files = 0;
        // This is held for the whole walk and released when the measurement returns or throws.
        using var _ = LavoriPesanti.Prendi(ct);
        foreach (var b in EnumeraLunghezze(path, ct))
        {
            total += b;
            // The progress callback fires every 2000 files and the yield every 1000. At 4000 files
            // that means two callbacks and four yields.
            if (++files % PassoDelConto == 0) passo?.Invoke(total, files);
            if (files % 1000 == 0) LavoriPesanti.Cedi(ct);
        }
        return (total, files);
    }
    public readonly record struct MisuraPulizia(
        long Byte, int File, long ByteInUso, int FileInUso);
    public static MisuraPulizia MisuraDaPulire(
        string root, int insieme, DateTime? limiteUtc,
        CancellationToken ct = default, bool primoPiano = false)
    {
        // A missing or empty root gives an all-zero result.
        if (!EsisteDavvero(root)) return default;

        // The fast list carries no dates, so it is used only when there is no date limit. A null
        // result falls back to walking the disk.
        if (!limiteUtc.HasValue && Elenco(root, ct) is { } elenco)
            return MisuraDallElenco(elenco, insieme, ct, primoPiano, Apertura.InEsclusivaFuoriDallaRadice);

        long byteTot = 0, byteInUso = 0;
        int fileTot = 0, fileInUso = 0;
        var cartelle = new List<string>();
        try
        {
            // Only the top level is listed here. Its files are probed in shared mode on this
            // thread, and its subfolders are collected for the parallel walk, where files get the
            // exclusive probe.
            var cognizioni = new FileSystemEnumerable<(bool cartella, bool collegamento,
                                                       string percorso, long byteSuDisco,
                                                       DateTime ultimaData)>(
                root,
                static (ref FileSystemEntry v) => (
                    v.IsDirectory, EUnCollegamento(ref v), v.ToFullPath(),
                    v.IsDirectory ? 0 : DimensioneSuDisco(ref v),
                    v.IsDirectory ? default : UltimaData(ref v)),
                new EnumerationOptions
                {
                    RecurseSubdirectories = false,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.None,
                    ReturnSpecialDirectories = false,
                });
            foreach (var v in cognizioni)
            {
                ct.ThrowIfCancellationRequested();
                if (v.cartella)
                {
                    // Folders that are reparse points are neither entered nor measured.
                    if (!v.collegamento) cartelle.Add(v.percorso);
                    continue;
                }
                if (limiteUtc.HasValue && v.ultimaData > limiteUtc.Value) continue;
                var apertura = CancellaDentro.ProvaApertura(v.percorso, sondaInEsclusiva: false);
                // Busy files and access-denied files are left out of both totals. Any other state
                // that is not Libero counts as in use.
                if (apertura == CancellaDentro.StatoApertura.Occupato ||
                    apertura == CancellaDentro.StatoApertura.ColpitoDaAccessNegato) continue;
                if (apertura == CancellaDentro.StatoApertura.Libero)
                {
                    byteTot += v.byteSuDisco; fileTot++;
                }
                else
                {
                    byteInUso += v.byteSuDisco; fileInUso++;
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { }

        try
        {
            // Each folder keeps local sums and merges them with Interlocked once, so worker
            // threads touch the shared totals only four times per folder.
            Parallel.ForEach(cartelle,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = Math.Max(1, insieme),
                    CancellationToken = ct
                },
                s =>
                {
                    var filo = Thread.CurrentThread;
                    var prioritaDiPartenza = filo.Priority;
                    // A background measurement runs below normal priority, unless someone is
                    // waiting or primoPiano is set.
                    AllaPrioritaGiusta(filo, primoPiano);
                    try
                    {
                        long byteP = 0, byteInUsoP = 0;
                        int fileP = 0, fileInUsoP = 0;
                        int contati = 0;
                        using var _l = LavoriPesanti.Prendi(ct);
                        foreach (var (percorso, byteSuDisco, ultimaData) in
                                 EnumerateFilesConDimensioneEData(s, ct))
                        {
                            ct.ThrowIfCancellationRequested();
                            if (++contati % 1000 == 0) LavoriPesanti.Cedi(ct);
                            // The waiting flag is checked on every file, so a background walk goes
                            // back to Normal priority as soon as someone starts waiting.
                            if (!primoPiano && QualcunoAspetta)
                                AllaPrioritaGiusta(filo, primoPiano);
                            if (limiteUtc.HasValue && ultimaData > limiteUtc.Value) continue;
                            var apertura = CancellaDentro.ProvaApertura(percorso, sondaInEsclusiva: true);
                            if (apertura == CancellaDentro.StatoApertura.Occupato ||
                                apertura == CancellaDentro.StatoApertura.ColpitoDaAccessNegato) continue;
                            if (apertura == CancellaDentro.StatoApertura.Libero)
                            {
                                byteP += byteSuDisco; fileP++;
                            }
                            else
                            {
                                byteInUsoP += byteSuDisco; fileInUsoP++;
                            }
                        }
                        Interlocked.Add(ref byteTot, byteP);
                        Interlocked.Add(ref fileTot, fileP);
                        Interlocked.Add(ref byteInUso, byteInUsoP);
                        Interlocked.Add(ref fileInUso, fileInUsoP);
                    }
                    finally
                    {
                        // Pool threads are reused, so the starting priority is restored even when
                        // the body throws. A failure to restore it is ignored.
                        try { filo.Priority = prioritaDiPartenza; }
                        catch { }
                    }
                });
        }
        catch (AggregateException) when (ct.IsCancellationRequested)
        {
            throw new OperationCanceledException(ct);
        }
        catch (OperationCanceledException) { throw; }
        return new MisuraPulizia(byteTot, fileTot, byteInUso, fileInUso);
    }
    internal enum Apertura { Nessuna, Condivisa, InEsclusivaFuoriDallaRadice }
    private static IReadOnlyList<(string Percorso, long Byte, bool InEsclusiva)>? Elenco(
        string root, CancellationToken ct)
    {
        // Any failure of the fast list other than cancellation yields null, so callers walk the
        // disk instead.
        try { return ElencoVeloce?.Invoke(root, ct); }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }
    internal static MisuraPulizia MisuraDallElenco(
        IReadOnlyList<(string Percorso, long Byte, bool InEsclusiva)> elenco,
        int insieme, CancellationToken ct, bool primoPiano, Apertura apertura)
    {
        long byteTot = 0, byteInUso = 0;
        int fileTot = 0, fileInUso = 0;
        // Nessuna mode opens no file: every entry counts as free, and an empty list gives zero
        // totals.
        if (apertura == Apertura.Nessuna)
        {
            foreach (var v in elenco) { byteTot += v.Byte; fileTot++; }
            return new MisuraPulizia(byteTot, fileTot, 0, 0);
        }
        // An empty list returns before the parallel loop is set up.
        if (elenco.Count == 0) return default;
        try
        {
            Parallel.ForEach(
                Partitioner.Create(0, elenco.Count, 256),
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, insieme), CancellationToken = ct },
                pezzo =>
                {
                    var filo = Thread.CurrentThread;
                    var prioritaDiPartenza = filo.Priority;
                    AllaPrioritaGiusta(filo, primoPiano);
                    try
                    {
                        long byteP = 0, byteInUsoP = 0;
                        int fileP = 0, fileInUsoP = 0;
                        using var _l = LavoriPesanti.Prendi(ct);
                        for (int i = pezzo.Item1; i < pezzo.Item2; i++)
                        {
                            ct.ThrowIfCancellationRequested();
                            var (percorso, byteSuDisco, inEsclusiva) = elenco[i];
                            // The exclusive probe is used only in InEsclusivaFuoriDallaRadice
                            // mode, and only for entries whose InEsclusiva flag is false; every
                            // other entry gets the shared probe.
                            var sondaInEsclusiva = apertura == Apertura.InEsclusivaFuoriDallaRadice && !inEsclusiva;
                            var stato = CancellaDentro.ProvaApertura(percorso, sondaInEsclusiva);
                            if (stato == CancellaDentro.StatoApertura.Occupato ||
                                stato == CancellaDentro.StatoApertura.ColpitoDaAccessNegato) continue;
                            if (stato == CancellaDentro.StatoApertura.Libero)
                            {
                                byteP += byteSuDisco; fileP++;
                            }
                            else if (apertura == Apertura.InEsclusivaFuoriDallaRadice)
                            {
                                byteInUsoP += byteSuDisco; fileInUsoP++;
                            }
                        }
                        Interlocked.Add(ref byteTot, byteP);
                        Interlocked.Add(ref fileTot, fileP);
                        Interlocked.Add(ref byteInUso, byteInUsoP);
                        Interlocked.Add(ref fileInUso, fileInUsoP);
                    }
                    finally
                    {
                        try { filo.Priority = prioritaDiPartenza; }
                        catch { }
                    }
                });
        }
        catch (AggregateException) when (ct.IsCancellationRequested)
        {
            throw new OperationCanceledException(ct);
        }
        return new MisuraPulizia(byteTot, fileTot, byteInUso, fileInUso);
    }
    public static (long bytes, int files) MisuraInParallelo(
        string root, int insieme, DateTime? limiteUtc, CancellationToken ct = default,
        bool soloCioCheSiTogliere = false, bool primoPiano = false)
    {
        // With a date limit, the removable-only count comes entirely from MisuraDaPulire, and the
        // in-use figures are discarded.
        if (soloCioCheSiTogliere && limiteUtc.HasValue)
        {
            var (byteDaTogliere, fileDaTogliere, _, _) = MisuraDaPulire(
                root, insieme, limiteUtc, ct, primoPiano);
            return (byteDaTogliere, fileDaTogliere);
        }
        if (!EsisteDavvero(root)) return (0, 0);

        if (!limiteUtc.HasValue && Elenco(root, ct) is { } elenco)
        {
            var (byteS, fileS, _, _) = MisuraDallElenco(
                elenco, insieme, ct, primoPiano, soloCioCheSiTogliere ? Apertura.Condivisa : Apertura.Nessuna);
            return (byteS, fileS);
        }

        long byteTot = 0;
        int fileTot = 0;
        var cartelle = new List<string>();
        try
        {
            var cognizioni = new FileSystemEnumerable<(bool cartella, bool collegamento, string percorso, long byteSuDisco, DateTime ultimaData)>(
                root,
                static (ref FileSystemEntry v) => (
                    v.IsDirectory,
                    EUnCollegamento(ref v),
                    v.ToFullPath(),
                    v.IsDirectory ? 0 : DimensioneSuDisco(ref v),
                    v.IsDirectory ? default : UltimaData(ref v)
                ),
                new EnumerationOptions
                {
                    RecurseSubdirectories = false,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.None,
                    ReturnSpecialDirectories = false,
                });

            foreach (var v in cognizioni)
            {
                ct.ThrowIfCancellationRequested();
                if (v.cartella)
                {
                    if (!v.collegamento) cartelle.Add(v.percorso);
                    continue;
                }
                if (limiteUtc.HasValue && v.ultimaData > limiteUtc.Value) continue;
                if (soloCioCheSiTogliere &&
                    CancellaDentro.ProvaApertura(v.percorso, sondaInEsclusiva: false) != CancellaDentro.StatoApertura.Libero)
                    continue;
                byteTot += v.byteSuDisco;
                fileTot++;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { }


        try
        {
            Parallel.ForEach(cartelle,
                new ParallelOptions {
                    MaxDegreeOfParallelism = Math.Max(1, insieme),
                    CancellationToken = ct
                },
                s =>
                {
                    var filo = Thread.CurrentThread;
                    var prioritaDiPartenza = filo.Priority;
                    AllaPrioritaGiusta(filo, primoPiano);
                    try
                    {
                        long byteParziale = 0;
                        int fileParziale = 0;
                        int contati = 0;
                        using var _l = LavoriPesanti.Prendi(ct);
                        if (soloCioCheSiTogliere && limiteUtc.HasValue)
                        {
                            var cartellaFileDatati = new List<(string percorso, long byteSuDisco, DateTime ultimaData)>(
                                EnumerateFilesConDimensioneEData(s, ct));
                            cartellaFileDatati.Sort((x, y) => y.ultimaData.CompareTo(x.ultimaData));
                            bool impattato = false;
                            var lasciatiDaParte = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (var f in cartellaFileDatati)
                            {
                                ct.ThrowIfCancellationRequested();
                                var apertura = CancellaDentro.ProvaApertura(f.percorso, sondaInEsclusiva: true);
                                if (apertura == CancellaDentro.StatoApertura.Occupato ||
                                    apertura == CancellaDentro.StatoApertura.ColpitoDaAccessNegato)
                                    lasciatiDaParte.Add(f.percorso);
                                else if (apertura != CancellaDentro.StatoApertura.Libero)
                                {
                                    impattato = true;
                                    break;
                                }
                            }
                            if (!impattato)
                                foreach (var f in cartellaFileDatati)
                                    if (f.ultimaData <= limiteUtc.Value &&
                                        !lasciatiDaParte.Contains(f.percorso))
                                    { byteParziale += f.byteSuDisco; fileParziale++; }
                        }
                        else
                        {
                            foreach (var (percorso, byteSuDisco, ultimaData) in EnumerateFilesConDimensioneEData(s, ct))
                            {
                                if (++contati % 1000 == 0) LavoriPesanti.Cedi(ct);
                                if (!primoPiano && QualcunoAspetta)
                                    AllaPrioritaGiusta(filo, primoPiano);
                                if (limiteUtc.HasValue && ultimaData > limiteUtc.Value) continue;
                                if (soloCioCheSiTogliere &&
                                    CancellaDentro.ProvaApertura(percorso, sondaInEsclusiva: false) !=
                                        CancellaDentro.StatoApertura.Libero)
                                    continue;
                                byteParziale += byteSuDisco;
                                fileParziale++;
                            }
                        }
                        Interlocked.Add(ref byteTot, byteParziale);
                        Interlocked.Add(ref fileTot, fileParziale);
                    }
                    finally
                    {
                        try { filo.Priority = prioritaDiPartenza; }
                        catch { }
                    }
                });
        }
        catch (AggregateException) when (ct.IsCancellationRequested)
        {
            throw new OperationCanceledException(ct);
        }
        catch (OperationCanceledException) { throw; }
        return (byteTot, fileTot);
    }


    /// <summary>
    /// This is half the processors, kept between 1 and 4: 2 cores give 1 and 16 cores give 4.
    /// </summary>
    public static int CartelleInsieme =>
        Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
    public static int CartelleInsiemeInPrimoPiano =>
        PerLePersone(Environment.ProcessorCount);
    /// <summary>
    /// This is kept between 2 and 4, so even one processor gets two workers and 8 processors get
    /// four.
    /// </summary>
    internal static int PerLePersone(int processori) => Math.Clamp(processori, 2, 4);
    public static bool QualcunoAspetta => Volatile.Read(in _qualcunoAspetta) > 0;
    public static void ComincioAdAspettare() => Interlocked.Increment(ref _qualcunoAspetta);
    public static void HoSmessoDiAspettare()
    {
        // Extra stops are clamped back to zero, so one unmatched stop cannot leave the counter
        // negative and hide a later start.
        if (Interlocked.Decrement(ref _qualcunoAspetta) < 0)
            Interlocked.Exchange(ref _qualcunoAspetta, 0);
    }
    internal static ThreadPriority PrioritaDellaMisura(bool primoPiano, bool qualcunoAspetta)
        => primoPiano || qualcunoAspetta ? ThreadPriority.Normal : ThreadPriority.BelowNormal;
    internal static void AllaPrioritaGiusta(Thread filo, bool primoPiano)
    {
        var voluta = PrioritaDellaMisura(primoPiano, QualcunoAspetta);
        if (filo.Priority != voluta) { try { filo.Priority = voluta; } catch { } }
    }





    public static IEnumerable<string> EnumerateFilesSafe(
        string root,
        CancellationToken ct = default,
        Func<string, bool>? skipDir = null)
    {
        if (!EsisteDavvero(root)) yield break;

        IEnumerator<string> passo;
        // C# forbids yield inside a try that has a catch, so building the enumerator and each
        // MoveNext are wrapped on their own, and the yield stays outside. A failure at either
        // point ends the sequence quietly.
        try { passo = Elenco(root, skipDir, soloCartelle: false,
            static (ref FileSystemEntry v) => v.ToFullPath()).GetEnumerator(); }
        catch { yield break; }

        // The enumerator is disposed even when the caller stops iterating early.
        using (passo)
        {
            while (true)
            {


                // Cancellation is checked before every step, so it surfaces as an exception in the
                // caller's foreach rather than as a shorter sequence.
                ct.ThrowIfCancellationRequested();
                bool haPasso;
                try { haPasso = passo.MoveNext(); }
                catch { break; }
                if (!haPasso) break;
                yield return passo.Current;
            }
        }
    }
    public static IEnumerable<(string percorso, long byteSuDisco)> EnumerateFilesConDimensione(
        string root,
        CancellationToken ct = default,
        Func<string, bool>? skipDir = null)
    {
        if (!EsisteDavvero(root)) yield break;

        IEnumerator<(string percorso, long byteSuDisco)> passo;
        try { passo = Elenco(root, skipDir, soloCartelle: false,
            static (ref FileSystemEntry v) => (v.ToFullPath(), DimensioneSuDisco(ref v))).GetEnumerator(); }
        catch { yield break; }

        using (passo)
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                bool haPasso;
                try { haPasso = passo.MoveNext(); }
                catch { break; }
                if (!haPasso) break;
                yield return passo.Current;
            }
        }
    }
    public static IEnumerable<(string percorso, long byteSuDisco, DateTime ultimaData)> EnumerateFilesConDimensioneEData(
        string root,
        CancellationToken ct = default,
        Func<string, bool>? skipDir = null)
    {
        if (!EsisteDavvero(root)) yield break;

        IEnumerator<(string percorso, long byteSuDisco, DateTime ultimaData)> passo;
        try { passo = Elenco(root, skipDir, soloCartelle: false,
            static (ref FileSystemEntry v) => (v.ToFullPath(), DimensioneSuDisco(ref v), UltimaData(ref v))).GetEnumerator(); }
        catch { yield break; }

        using (passo)
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                bool haPasso;
                try { haPasso = passo.MoveNext(); }
                catch { break; }
                if (!haPasso) break;
                yield return passo.Current;
            }
        }
    }
    private static DateTime UltimaData(ref FileSystemEntry v)
    {
        // The later of write and creation time is used, so a file counts as older than a limit
        // only when both times are at or before it.
        var m = v.LastWriteTimeUtc.UtcDateTime;
        var c = v.CreationTimeUtc.UtcDateTime;
        return m > c ? m : c;
    }
    public static IEnumerable<string> EnumerateDirectoriesSafe(
        string root,
        bool includeRoot = false,
        CancellationToken ct = default,
        Func<string, bool>? skipDir = null)
    {
        if (!EsisteDavvero(root)) yield break;

        // The root is returned as given, without passing through skipDir.
        if (includeRoot) yield return root;

        IEnumerator<string> passo;
        try { passo = Elenco(root, skipDir, soloCartelle: true,
            static (ref FileSystemEntry v) => v.ToFullPath()).GetEnumerator(); }
        catch { yield break; }

        using (passo)
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                bool haPasso;
                try { haPasso = passo.MoveNext(); }
                catch { break; }
                if (!haPasso) break;
                yield return passo.Current;
            }
        }
    }


    private static IEnumerable<long> EnumeraLunghezze(string root, CancellationToken ct)
    {
        if (!EsisteDavvero(root)) yield break;

        IEnumerator<long> passo;
        try { passo = Elenco(root, null, soloCartelle: false,
            static (ref FileSystemEntry v) => DimensioneSuDisco(ref v)).GetEnumerator(); }
        catch { yield break; }

        using (passo)
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                bool haPasso;
                try { haPasso = passo.MoveNext(); }
                catch { break; }
                if (!haPasso) break;
                yield return passo.Current;
            }
        }
    }

    private static bool EsisteDavvero(string root)
    {
        if (string.IsNullOrEmpty(root)) return false;
        // Paths that make Directory.Exists throw are treated as missing, so every enumerator
        // yields nothing for them.
        try { return Directory.Exists(root); }
        catch { return false; }
    }
    private static FileSystemEnumerable<T> Elenco<T>(
        string root,
        Func<string, bool>? skipDir,
        bool soloCartelle,
        FileSystemEnumerable<T>.FindTransform trasforma)
    {
        var opzioni = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.None,
            ReturnSpecialDirectories = false,
        };

        // A skipped folder or a reparse point is never entered. In folder mode it is also left out
        // of the results.
        var elenco = new FileSystemEnumerable<T>(root, trasforma, opzioni)
        {
            ShouldIncludePredicate = soloCartelle
                ? (ref FileSystemEntry v) =>
                    v.IsDirectory && !EUnCollegamento(ref v) && !DaSaltare(ref v, skipDir)
                : static (ref FileSystemEntry v) => !v.IsDirectory,
            ShouldRecursePredicate = (ref FileSystemEntry v) =>
                !EUnCollegamento(ref v) && !DaSaltare(ref v, skipDir),
        };

        return elenco;
    }
    private static bool EUnCollegamento(ref FileSystemEntry v)
        => (v.Attributes & FileAttributes.ReparsePoint) != 0;


    private static long DimensioneSuDisco(ref FileSystemEntry v)
    {
        // Entries whose data is not held locally count as zero bytes, so they never add to what a
        // cleanup would free.
        if (!OccupaSpazioLocale(v.Attributes)) return 0;
        var unaSedia = v.Length;
        if ((v.Attributes & (FileAttributes.SparseFile | FileAttributes.Compressed)) == 0)
            return unaSedia;

        try
        {
            uint basso = GetCompressedFileSizeW(v.ToFullPath(), out uint alto);
            // GetCompressedFileSizeW reports failure as an all-ones low word, but a real size can
            // have that same low word, so only a nonzero last error marks the call as failed.
            if (basso == 0xFFFFFFFFu && Marshal.GetLastWin32Error() != 0) return unaSedia;
            // The two halves are joined into one size: alto = 1 and basso = 0x10 give
            // 4,294,967,312 bytes.
            long altoEBasso = ((long)alto << 32) | basso;
            // The compressed or sparse size is used only when it is positive and smaller than the
            // logical length; otherwise the logical length stands. A 10 MB file held in 3 MB
            // counts as 3 MB.
            return altoEBasso > 0 && altoEBasso < unaSedia ? altoEBasso : unaSedia;
        }
        catch { return unaSedia; }
    }

    public static bool OccupaSpazioLocale(FileAttributes attributi)
    {
        // These attribute flags have no member in FileAttributes, so they are named here.
        const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
        const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;
        return (attributi & (FileAttributes.Offline
                             | RecallOnOpen
                             | RecallOnDataAccess)) == 0;
    }
    private static bool DaSaltare(ref FileSystemEntry v, Func<string, bool>? skipDir)
    {
        if (skipDir is null) return false;
        // A skipDir predicate that throws makes its folder count as skipped.
        try { return skipDir(v.ToFullPath()); }
        catch { return true; }
    }
}
