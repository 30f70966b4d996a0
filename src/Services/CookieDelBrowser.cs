using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;

namespace BraleTra.Services;

/// <summary>
/// Works on Chromium "cookies" and Firefox "moz_cookies" stores; callers get -1 or null instead of
/// exceptions.
/// </summary>
public static class CookieDelBrowser
{
    // P/Invoke al sqlite3 di sistema di Windows (winsqlite3.dll): niente
    // pacchetti né DLL extra.
    private const int SQLITE_OK = 0, SQLITE_ROW = 100, SQLITE_DONE = 101;
    private const int SQLITE_OPEN_READONLY = 0x1, SQLITE_OPEN_READWRITE = 0x2;
    private const string Sqlite = "winsqlite3.dll";

    [DllImport(Sqlite, CallingConvention = CallingConvention.StdCall)]
    private static extern int sqlite3_open_v2(byte[] nome, out nint db, int flags, nint vfs);
    [DllImport(Sqlite, CallingConvention = CallingConvention.StdCall)]
    private static extern int sqlite3_close_v2(nint db);
    [DllImport(Sqlite, CallingConvention = CallingConvention.StdCall)]
    private static extern int sqlite3_prepare_v2(nint db, byte[] sql, int n, out nint st, nint coda);
    [DllImport(Sqlite, CallingConvention = CallingConvention.StdCall)]
    private static extern int sqlite3_step(nint st);
    [DllImport(Sqlite, CallingConvention = CallingConvention.StdCall)]
    private static extern int sqlite3_finalize(nint st);
    [DllImport(Sqlite, CallingConvention = CallingConvention.StdCall)]
    private static extern nint sqlite3_column_text(nint st, int i);
    [DllImport(Sqlite, CallingConvention = CallingConvention.StdCall)]
    private static extern int sqlite3_bind_text(nint st, int i, byte[] valore, int n, nint distruttore);
    [DllImport(Sqlite, CallingConvention = CallingConvention.StdCall)]
    private static extern int sqlite3_changes(nint db);
    [DllImport(Sqlite, CallingConvention = CallingConvention.StdCall)]
    private static extern int sqlite3_exec(nint db, byte[] sql, nint callback, nint arg, nint errore);
    /// <summary>
    /// SQLITE_TRANSIENT makes sqlite copy the bound bytes, so the managed array may move or be
    /// collected after the bind call.
    /// </summary>
    private static readonly nint SQLITE_TRANSIENT = new(-1); // (sqlite3_destructor_type)-1

    /// <summary>
    /// Normalizza host o indirizzo in un "sito" comparabile: dominio minuscolo,
    /// senza schema, porta, cammino, punti iniziali o "www.".<br/>
    /// Es.: "https://WWW.Teams.MICROSOFT.com:443/path" → "teams.microsoft.com".
    /// </summary>
    public static string Sito(string? hostOIndirizzo)
    {
        // Null or blank input gives "", which DaTenere skips and Siti drops.
        string s = (hostOIndirizzo ?? "").Trim().ToLowerInvariant();
        int i = s.IndexOf("://", StringComparison.Ordinal);     // togli lo schema
        if (i >= 0) s = s[(i + 3)..];
        int f = s.IndexOfAny(new[] { '/', '?', '#' });           // togli cammino
        if (f >= 0) s = s[..f];
        int p = s.IndexOf(':');                                  // togli porta
        if (p >= 0) s = s[..p];
        // Cookie hosts such as ".example.com" carry a leading dot for domain cookies; it is
        // removed so they match "example.com".
        s = s.TrimStart('.');
        if (s.StartsWith("www.", StringComparison.Ordinal)) s = s[4..];  // togli www
        return s;
    }

    /// <summary>
    /// Incluso o no? Combacia se host==sito o host è sotto-dominio (".sito")
    /// di uno dei siti (normalizzati con "Sito").
    /// </summary>
    public static bool DaTenere(string host, IEnumerable<string> siti)
    {
        string h = (host ?? "").Trim().ToLowerInvariant().TrimStart('.');
        foreach (string raw in siti ?? Enumerable.Empty<string>())
        {
            string s = Sito(raw);
            if (s.Length == 0) continue;
            // The dot prefix stops "notexample.com" from matching kept site "example.com", while
            // "a.example.com" still matches.
            if (h == s || h.EndsWith("." + s, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// I siti presenti in un archivio dei cookie, per la selezione a spunta.
    /// Riusa la stessa lettura da copia di <see cref="Host"/> (null se non
    /// leggibile).
    /// </summary>
    public static List<string>? Siti(string archivio)
    {
        List<string>? tutti = Host(archivio);
        if (tutti is null) return null;
        return tutti.Select(Sito).Where(s => s.Length > 0)
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(s => s, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Cancella dall'archivio dei cookie tutti i domini non inclusi
    /// (corrispondenza esatta o sotto-dominio — vedi <see cref="DaTenere"/>).<br/>
    /// Restituisce il numero di cookie cancellati, o -1 se l'archivio non è
    /// pulibile — va CHIUSO prima.
    /// </summary>
    public static int CancellaTranne(string archivio, IEnumerable<string> siti)
    {
        List<string> tenuti = siti?.ToList() ?? new List<string>();
        nint db = 0;
        try
        {
            if (!File.Exists(archivio)) return -1;
            if (sqlite3_open_v2(Utf8(archivio), out db, SQLITE_OPEN_READWRITE, 0) != SQLITE_OK) return -1;
            var (tabella, colonna) = Tabella(db);
            if (tabella is null) return -1;
            List<string>? hostTutti = Colonna(db, $"select distinct {colonna} from {tabella}");
            if (hostTutti is null) return -1;

            // Hosts are chosen before the transaction starts; each distinct host then gets its own
            // delete.
            List<string> daTogliere = hostTutti.Where(h => !DaTenere(h, tenuti)).ToList();
            // "begin immediate" takes the write lock at once, so a browser holding the file makes
            // this fail here before anything is deleted.
            if (Esegui(db, "begin immediate") != SQLITE_OK) return -1;
            int cancellati = 0;
            foreach (string h in daTogliere)
            {
                // The table and column names come only from Tabella's fixed pairs, so
                // interpolating them into SQL stays within those two names.
                int n = CancellaHost(db, tabella, colonna!, h);
                // One failed host undoes every earlier delete, so the store is either fully
                // cleaned or left untouched.
                if (n < 0) { Esegui(db, "rollback"); return -1; }
                cancellati += n;
            }
            // If commit fails, the rollback ends the still-open transaction before closing.
            if (Esegui(db, "commit") != SQLITE_OK) { Esegui(db, "rollback"); return -1; }
            return cancellati;
        }
        catch (Exception ex)
        {
            try { Log.Warn("cookie", "archivio non pulito (" + Path.GetFileName(archivio) + "): " + ex.Message); } catch { }
            return -1;
        }
        finally
        {
            // Chiude SEMPRE, anche nei rami di errore sopra. Protetto, perché
            // la chiusura non deve far fallire il chiamante.
            if (db != 0) { try { sqlite3_close_v2(db); } catch { } }
        }
    }

    /// <summary>
    /// Legge l'elenco distinto degli host da una copia temporanea
    /// dell'archivio. Restituisce null se il file non si apre o non contiene
    /// una tabella di cookie nota.
    /// </summary>
    internal static List<string>? Host(string archivio)
    {
        if (!File.Exists(archivio)) return null;
        // Apro una copia, non l'originale: il browser può tenerlo aperto
        // anche in scrittura.
        string copia = Path.Combine(Path.GetTempPath(), "braletra-cookie-" + Guid.NewGuid().ToString("N") + ".sqlite");
        nint db = 0;
        try
        {
            // The "-wal" file is copied too because recent writes may sit there and not yet be in
            // the main file.
            try { File.Copy(archivio, copia, true); if (File.Exists(archivio + "-wal")) File.Copy(archivio + "-wal", copia + "-wal", true); }
            catch { copia = archivio; }   // se non si copia, provo comunque sull'originale
            if (sqlite3_open_v2(Utf8(copia), out db, SQLITE_OPEN_READONLY, 0) != SQLITE_OK) return null;
            var (tabella, colonna) = Tabella(db);
            return tabella is null ? null : Colonna(db, $"select distinct {colonna} from {tabella}");
        }
        catch (Exception ex)
        {
            // Log + null: il motivo finisce nel log.
            try { Log.Warn("cookie", "archivio non letto (" + Path.GetFileName(archivio) + "): " + ex.Message); } catch { }
            return null;
        }
        finally
        {
            if (db != 0) { try { sqlite3_close_v2(db); } catch { } }
            // Only the temporary copy and its sidecar files are deleted; sqlite may create "-shm"
            // while reading.
            if (copia != archivio)
                foreach (string f in new[] { copia, copia + "-wal", copia + "-shm" })
                    try { File.Delete(f); } catch { }
        }
    }

    private static (string?, string?) Tabella(nint db)
    {
        var esistenti = Colonna(db, "select name from sqlite_master where type='table'") ?? new List<string>();
        // "cookies" is checked first, so a file holding both tables is read as the Chromium
        // layout.
        if (esistenti.Contains("cookies")) return ("cookies", "host_key");
        if (esistenti.Contains("moz_cookies")) return ("moz_cookies", "host");
        return (null, null);
    }

    private static List<string>? Colonna(nint db, string sql)
    {
        if (sqlite3_prepare_v2(db, Utf8(sql), -1, out nint st, 0) != SQLITE_OK) return null;
        try
        {
            var elenco = new List<string>();
            int rit;
            while ((rit = sqlite3_step(st)) == SQLITE_ROW)
            {
                nint p = sqlite3_column_text(st, 0);
                // NULL values are skipped, so a host count may be lower than the row count.
                if (p != 0) elenco.Add(Marshal.PtrToStringUTF8(p) ?? "");
            }
            // Any step result other than DONE, such as a busy or corrupt file, gives null instead
            // of a partial list.
            return rit == SQLITE_DONE ? elenco : null;
        }
        finally { sqlite3_finalize(st); }
    }

    private static int CancellaHost(nint db, string tabella, string colonna, string host)
    {
        if (sqlite3_prepare_v2(db, Utf8($"delete from {tabella} where {colonna} = ?1"), -1, out nint st, 0) != SQLITE_OK) return -1;
        try
        {
            byte[] b = Encoding.UTF8.GetBytes(host ?? "");
            if (sqlite3_bind_text(st, 1, b, b.Length, SQLITE_TRANSIENT) != SQLITE_OK) return -1;
            if (sqlite3_step(st) != SQLITE_DONE) return -1;
            // sqlite3_changes counts rows changed by this delete only, so its sum is the cookies
            // removed.
            return sqlite3_changes(db);
        }
        finally { sqlite3_finalize(st); }
    }

    private static int Esegui(nint db, string sql)
        => sqlite3_exec(db, Utf8(sql), 0, 0, 0);

    /// <summary>
    /// The trailing NUL is needed because the byte-array strings are passed to sqlite without a
    /// length, or with -1, which reads up to the terminator.
    /// </summary>
    private static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s + "\0");
}
