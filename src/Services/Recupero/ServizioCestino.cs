using System.IO;
using System.Text;
using BraleTra.Helpers;

namespace BraleTra.Services.Recupero;

/// <summary>
/// Legge il Cestino di Windows.
///
/// Un file mandato nel Cestino non viene cancellato: Windows lo rinomina in
/// <c>$R…</c> dentro <c>$Recycle.Bin</c> e scrive accanto una scheda <c>$I…</c> di
/// poche centinaia di byte con dimensione, data di eliminazione e percorso originale.
/// Per questo un "file nel Cestino" è spesso il file più facile da riportare alla
/// vita: la copia è già sul disco.
///
/// A volte la scheda manca e resta solo il contenuto. In quel caso il file
/// resta elencato: i dati sono ancora lì, e il nome è ricavato da quello del contenuto.
/// </summary>
public sealed class ServizioCestino
{
    /// <summary>
    /// Folder name joined to the drive root; every Recycle Bin lookup on a drive starts from it.
    /// </summary>
    public const string NomeCartella = "$Recycle.Bin";

    /// <summary>
    /// File che si trovano nel Cestino dell'unità indicata, come "C:\".
    /// Non lancia eccezioni su unità senza Cestino: restituisce un elenco vuoto.
    /// </summary>
    public IList<FileRecuperabile> Leggi(string radiceUnita, CancellationToken annulla = default)
    {
        var trovati = new List<FileRecuperabile>();
        // An empty or blank root gives an empty list instead of an exception, as the summary
        // promises.
        if (string.IsNullOrWhiteSpace(radiceUnita)) return trovati;

        string cestino;
        try { cestino = System.IO.Path.Combine(radiceUnita, NomeCartella); }
        catch { return trovati; }

        if (!System.IO.Directory.Exists(cestino)) return trovati;

        // Se le sottocartelle non si possono elencare si legge almeno la cartella principale.
        var cartelle = new List<string> { cestino };
        // The main folder is always in the list, so if the per-user subfolders can't be listed,
        // any files at the top level are still read.
        try { cartelle.AddRange(System.IO.Directory.GetDirectories(cestino)); }
        catch (UnauthorizedAccessException) { }
        catch (System.IO.IOException) { }

        foreach (var cartella in cartelle)
        {
            annulla.ThrowIfCancellationRequested();
            LeggiCartella(cartella, trovati, annulla);
        }

        return trovati;
    }

    /// <summary>
    /// Come <see cref="Leggi(string, CancellationToken)"/> ma per piu' unita' in un
    /// colpo solo, concatenando i risultati.
    /// </summary>
    public IList<FileRecuperabile> LeggiTutte(IEnumerable<string> radiciUnita,
        CancellationToken annulla = default)
    {
        var trovati = new List<FileRecuperabile>();
        if (radiciUnita == null) return trovati;
        foreach (var r in radiciUnita)
        {
            annulla.ThrowIfCancellationRequested();
            // A drive that fails to read is skipped and the others still count; only cancellation
            // is let through.
            try { trovati.AddRange(Leggi(r, annulla)); }
            catch (OperationCanceledException) { throw; }
            catch { }
        }
        return trovati;
    }

    private void LeggiCartella(string cartella, List<FileRecuperabile> trovati,
        CancellationToken annulla)
    {
        string[] schede;
        try { schede = System.IO.Directory.GetFiles(cartella, "$I*"); }
        catch (UnauthorizedAccessException) { return; }
        catch (System.IO.IOException) { return; }

        // Holds the content paths already matched to a record, so the $R pass below doesn't list
        // the same file a second time as orphaned.
        HashSet<string> schedeUsate = new(StringComparer.OrdinalIgnoreCase);

        foreach (var scheda in schede)
        {
            annulla.ThrowIfCancellationRequested();
            FileRecuperabile? f = LeggiScheda(scheda);
            if (f == null) continue;
            schedeUsate.Add(f.FileSorgente);
            trovati.Add(f);
        }

        // Contenuti senza scheda: restano visibili, anche se mancano nome e percorso.
        string[] contenuti;
        // Records must be read before this pass: the content skip depends on schedeUsate being
        // complete.
        try { contenuti = System.IO.Directory.GetFiles(cartella, "$R*"); }
        catch { return; }

        foreach (var contenuto in contenuti)
        {
            annulla.ThrowIfCancellationRequested();
            if (schedeUsate.Contains(contenuto)) continue;

            FileRecuperabile? f = DaContenutoOrfano(contenuto);
            if (f != null) trovati.Add(f);
        }
    }

    /// <summary>
    /// Legge una scheda $I: versione, dimensione, data di eliminazione, percorso.
    /// Due versioni note: la 1 con percorso a lunghezza fissa, la 2 con lunghezza
    /// prima del testo.
    /// </summary>
    internal static SchedaCestino? LeggiSchedaDaByte(byte[] dati)
    {
        // The header is version, size and deletion time, 8 bytes each, so under 24 bytes there is
        // nothing to decode.
        if (dati == null || dati.Length < 24) return null;

        // The fields are read at fixed offsets: 0 version, 8 size, 16 FILETIME; the path starts at
        // 24 (v1) or 28 (v2).
        ulong versione = LettureVolume.U64(dati, 0);
        SchedaCestino s = new SchedaCestino
        {
            Dimensione = (long)LettureVolume.U64(dati, 8),
            QuandoRaw = (long)LettureVolume.U64(dati, 16),
        };

        // Version 1 needs at least one UTF-16 character (2 bytes) after the header.
        if (versione == 1 && dati.Length >= 26)
        {
            // Percorso in UTF-16, lunghezza fissa (MAX_PATH = 520), poi terminatore.
            s.PercorsoOriginale = TestoUtf16(dati, 24, Math.Min(520, dati.Length - 24));
        }
        else if (versione == 2 && dati.Length >= 28)
        {
            // Lunghezza in caratteri (inclusivo del terminatore) prima del testo.
            int caratteri = (int)LettureVolume.U32(dati, 24);
            // Bounded by the bytes actually present, so a wrong length field can't read past the
            // end. For example, 40 characters with only 60 bytes after offset 28 gives min(80, 60)
            // = 60 bytes. A negative count is clamped to 0.
            int lunghezza = Math.Max(0, Math.Min(caratteri * 2, dati.Length - 28));
            s.PercorsoOriginale = TestoUtf16(dati, 28, lunghezza);
        }
        else if (dati.Length > 28)
        {
            // Versione sconosciuta ma che assomiglia alla 2: proviamo comunque.
            int caratteri = (int)LettureVolume.U32(dati, 24);
            // Same bounds as version 2, for any version whose record is longer than 28 bytes.
            int lunghezza = Math.Max(0, Math.Min(caratteri * 2, dati.Length - 28));
            s.PercorsoOriginale = TestoUtf16(dati, 28, lunghezza);
        }

        // An unknown version with 28 bytes or fewer still returns size and time, with the path
        // left empty.
        return s;
    }

    /// <summary>
    /// Legge la scheda "$Recycle.Bin\S-1-5-…\$I7K2M4Q.pdf" e la abbina al contenuto
    /// "…\$R7K2M4Q.pdf". Null se la scheda non si legge o il contenuto manca.
    /// </summary>
    internal static FileRecuperabile? LeggiScheda(string percorsoScheda)
    {
        byte[] dati;
        try { dati = System.IO.File.ReadAllBytes(percorsoScheda); }
        catch { return null; }

        SchedaCestino? scheda = LeggiSchedaDaByte(dati);
        if (scheda == null) return null;

        long dimensione = scheda.Dimensione;
        long quando = scheda.QuandoRaw;
        string percorsoOriginale = scheda.PercorsoOriginale;

        string contenuto = PercorsoContenuto(percorsoScheda);
        // Deleting a folder leaves a $R folder, not a file, so both kinds have to be checked
        // before the record is called orphaned.
        bool haCartella = System.IO.Directory.Exists(contenuto);
        if (!haCartella && !System.IO.File.Exists(contenuto)) return null; // scheda orfana

        string nome = string.IsNullOrEmpty(percorsoOriginale)
            ? SenzaNomeVero(contenuto)
            : System.IO.Path.GetFileName(percorsoOriginale);
        // GetFileName returns an empty string for a path that ends in a separator, so the fallback
        // is applied a second time.
        if (string.IsNullOrEmpty(nome)) nome = SenzaNomeVero(contenuto);

        FileRecuperabile f = new FileRecuperabile
        {
            Nome = nome,
            PercorsoOriginale = CartellaDi(percorsoOriginale),
            Dimensione = haCartella ? DimensioneCartella(contenuto) : DimensioneFile(contenuto, dimensione),
            DataEliminazione = DaFiletime(quando),
            Estensione = TipiFile.Estensione(nome),
            Categoria = haCartella ? "Altro" : TipiFile.Categoria(nome),
            Origine = OrigineRitrovamento.Cestino,
            Stato = StatoRecupero.Recuperabile,
            Cartella = haCartella,
            FileSorgente = contenuto,
        };
        // Recycle Bin content is already whole on disk, so every byte counts as available.
        f.ByteDisponibili = f.Dimensione;
        if (string.IsNullOrEmpty(percorsoOriginale))
            f.Nota = Loc.T("Percorso originale non disponibile: il file viene recuperato ugualmente.",
                           "Original path not available: the file is recovered anyway.");
        return f;
    }

    /// <summary>
    /// Nome ricavato dal contenuto stesso: "$R7K2M4Q.pdf" diventa
    /// "recuperato_7K2M4Q.pdf".
    /// </summary>
    internal static string SenzaNomeVero(string percorsoContenuto)
    {
        string nomeContenuto = System.IO.Path.GetFileName(percorsoContenuto) ?? "";
        // TrimStart strips every leading '$' and 'R', not just the prefix. "$R7K2M4Q.pdf" gives
        // "7K2M4Q.pdf", but "$RRX.pdf" would give "X.pdf".
        return "recuperato_" + nomeContenuto.TrimStart('$', 'R');
    }

    private static FileRecuperabile? DaContenutoOrfano(string percorsoContenuto)
    {
        bool haCartella = System.IO.Directory.Exists(percorsoContenuto);
        if (!haCartella && !System.IO.File.Exists(percorsoContenuto)) return null;

        string nomeContenuto = System.IO.Path.GetFileName(percorsoContenuto);
        string estensione = TipiFile.Estensione(nomeContenuto);
        string nomeFinto = SenzaNomeVero(percorsoContenuto);

        FileRecuperabile f = new FileRecuperabile
        {
            Nome = nomeFinto,
            PercorsoOriginale = "",
            Dimensione = haCartella ? DimensioneCartella(percorsoContenuto) : DimensioneFile(percorsoContenuto, 0),
            DataEliminazione = DataUltimaModifica(percorsoContenuto),
            Estensione = estensione,
            Categoria = haCartella ? "Altro" : TipiFile.Categoria(nomeContenuto),
            Origine = OrigineRitrovamento.Cestino,
            Stato = StatoRecupero.Recuperabile,
            Cartella = haCartella,
            FileSorgente = percorsoContenuto,
            Nota = Loc.T(
                "Scheda del Cestino non disponibile: il contenuto è integro, ma nome e percorso originali non sono più registrati.",
                "Recycle Bin record not available: the content is intact, but the original name and path are no longer stored."),
        };
        f.ByteDisponibili = f.Dimensione;
        return f;
    }

    /// <summary>"$Recycle.Bin\…\$I7K2M4Q.pdf" → "$Recycle.Bin\…\$R7K2M4Q.pdf"</summary>
    internal static string PercorsoContenuto(string percorsoScheda)
    {
        string cartella = System.IO.Path.GetDirectoryName(percorsoScheda) ?? "";
        string nome = System.IO.Path.GetFileName(percorsoScheda) ?? "";
        // Only the first two characters change; the random part and the extension stay, so the
        // record and its content differ in that one letter.
        if (nome.StartsWith("$I", StringComparison.OrdinalIgnoreCase))
            nome = "$R" + nome[2..];
        return System.IO.Path.Combine(cartella, nome);
    }

    /// <summary>
    /// Testo in UTF-16 LE di <paramref name="quanti"/> byte a partire da inizio,
    /// terminatore già rimosso e spazi fuori. Vuoto se la lunghezza non torna.
    /// </summary>
    private static string TestoUtf16(byte[] dati, int inizio, int quanti)
    {
        if (dati == null || quanti <= 0 || inizio < 0 || inizio >= dati.Length) return "";
        // Clamped so GetString never reads past the array, even when the caller passes too large a
        // count.
        quanti = Math.Min(quanti, dati.Length - inizio);

        string testo = Encoding.Unicode.GetString(dati, inizio, quanti);
        // Fixed-length v1 paths are padded with NULs, so the text ends at the first terminator.
        int fine = testo.IndexOf('\0');
        if (fine >= 0) testo = testo[..fine];
        return testo.Trim();
    }

    /// <summary>Cartella del percorso; vuoto se il percorso manca o non è valido.</summary>
    private static string CartellaDi(string percorsoCompleto)
    {
        if (string.IsNullOrWhiteSpace(percorsoCompleto)) return "";
        try { return System.IO.Path.GetDirectoryName(percorsoCompleto) ?? ""; }
        catch { return ""; }
    }

    /// <summary>Dimensione del contenuto; se non si legge, quella dichiarata nella scheda.</summary>
    private static long DimensioneFile(string percorso, long dichiarata)
    {
        try { return new System.IO.FileInfo(percorso).Length; }
        catch { return Math.Max(0, dichiarata); }
    }

    /// <summary>
    /// Somma i file dentro una cartella del Cestino, sottocartelle comprese.
    /// I file che non si leggono non contano.
    /// </summary>
    private static long DimensioneCartella(string percorso)
    {
        long totale = 0;
        try
        {
            foreach (string f in System.IO.Directory.EnumerateFiles(percorso, "*", System.IO.SearchOption.AllDirectories))
            {
                try { totale += new System.IO.FileInfo(f).Length; }
                catch { }
            }
        }
        catch { }
        return totale;
    }

    private static DateTime? DataUltimaModifica(string percorso)
    {
        try { return System.IO.File.GetLastWriteTime(percorso); }
        catch { return null; }
    }

    /// <summary>
    /// I FILETIME sono in UTC, e qualunque altro punto dell'app ragiona in ora
    /// locale: senza la conversione la data mostrata è sbagliata di tante ore quanto
    /// dista il nostro fuso dall'UTC.
    /// </summary>
    private static DateTime? DaFiletime(long filetime)
    {
        // Zero or negative means the time is missing. Values outside the DateTime range throw, and
        // the catch turns that into null.
        if (filetime <= 0) return null;
        try { return DateTime.FromFileTime(filetime); }
        catch { return null; }
    }

    /// <summary>Scheda del Cestino decodificata, prima del controllo sul contenuto.</summary>
    internal sealed class SchedaCestino
    {
        public string PercorsoOriginale = "";
        public long Dimensione;
        public long QuandoRaw;
    }
}
