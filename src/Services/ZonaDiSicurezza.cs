/*
 * Moves files picked for deletion into per-cleanup subfolders of a zone folder instead of deleting
 * them, and later either puts them back or deletes them for good. An open Pulizia renames each
 * already-open file into its subfolder under a numbered name. Before each rename it appends a
 * diary line, so an interruption still leaves a record. Chiudi turns that record into a JSON index
 * and registers a care entry whose data points back to the subfolder. Listing the zone first
 * rebuilds an index from the diary of any folder that has none and is not open in this process.
 * Restores need a free original path and a folder that still resolves to itself; PrendiIlTurno
 * guards the zone with an in-process map plus an exclusive lock file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using BraleTra.Helpers;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services;

/// <summary>Dove la pulizia mette da parte i file, prima di cancellarli, e da dove si riportano al loro posto.
/// La pulizia non cancella più subito: sposta i file qui e ricorda dove stavano. Dopo 3 giorni si svuota da sola,
/// alla prima apertura di BraleTra dopo la scadenza; finché c'è, Annulla rimette ogni file dov'era.
/// Non conviene usarla quando il disco è quasi pieno, né per file che stanno su un altro disco.</summary>
public sealed class ZonaDiSicurezza
{
    /// <summary>Quanto resta prima che il file messo da parte si cancelli davvero.</summary>
    public const int GiorniDiConservazione = 3;

    /// <summary>Il nome del ripristino con cui Annulla riconosce le voci della zona, e anche quello della sua cartella.</summary>
    public const string NomeRipristino = "zona-sicurezza";

    /// <summary>La chiave con cui una pulizia messa da parte si registra fra le cure.</summary>
    public const string ChiaveCura = "pulizia.zona-sicurezza";

    /// <summary>La cartella della zona, nella stessa radice delle cure.</summary>
    public static ZonaDiSicurezza DiSerie(RegistroCure? registro = null) =>
        new(CureDati.Percorso(NomeRipristino), registro);

    /// <summary>
    /// Root of the zone. Each cleanup lives in a direct child folder of it, which is exactly what
    /// EDellaZona accepts.
    /// </summary>
    private readonly string _cartella;
    /// <summary>
    /// Optional registry. When it is null nothing is registered and VoceId stays empty, so
    /// restoring or emptying never touches a registry.
    /// </summary>
    private readonly RegistroCure? _registro;

    public ZonaDiSicurezza(string cartella, RegistroCure? registro)
    {
        _cartella = cartella;
        _registro = registro;
    }

    /// <summary>
    /// Append-only text log written while a cleanup runs. It is deleted once the JSON index has
    /// been written in the same folder.
    /// </summary>
    private const string NomeDiario = "diario.txt";
    internal const string NomeTurno = "turno.lock";
    /// <summary>
    /// The presence of this file marks a cleanup folder as finished, so recovery leaves that folder
    /// alone.
    /// </summary>
    private const string NomeIndice = "indice.json";

    /// <summary>
    /// Static, so it is shared by every instance: the full folders of cleanups open in this
    /// process, compared ignoring case. Recovery skips them, so a diary still being written is not
    /// taken for an interrupted one.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Aperte = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One Turno per full zone path for the whole process. TryAdd on this map is the in-process
    /// exclusion.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Turno> Turni = new(StringComparer.OrdinalIgnoreCase);

    public string Cartella => _cartella;

    /// <summary>Se mettere da parte ha senso: con il disco quasi pieno si cancella subito.</summary>
    public static bool Conviene(double liberiGb, double totaleGb) =>
        totaleGb > 0 && !HealthScoreService.DiscoQuasiPienoDavvero(liberiGb, totaleGb);

    /// <summary>Se il file sta sullo stesso disco della zona, così che spostarlo sia solo rinominarlo.</summary>
    public bool StessoDisco(string file)
    {
        // Relative paths are resolved against the current directory before their roots are
        // compared. Two paths on drive C, with roots differing only in case, count as the same
        // disk; a drive letter against a UNC share does not. An invalid path throws and gives
        // false, so that file is not moved.
        try
        {
            var radiceFile = Path.GetPathRoot(Path.GetFullPath(file)) ?? "";
            var radiceZona = Path.GetPathRoot(Path.GetFullPath(_cartella)) ?? "";
            // A path with no root counts as another disk.
            return radiceFile.Length > 0 && string.Equals(radiceFile, radiceZona, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Shared by Chiudi (interrotta false) and by recovery (true). It registers first, so the
    /// entry's id can be saved into the index. A registry failure is only logged, and the index is
    /// still written with an empty VoceId.
    /// </summary>
    private VoceCura? RegistraEScrivi(string cartella, IndiceDellaZona indice, bool interrotta)
    {
        VoceCura? voce = null;
        try
        {
            if (_registro != null)
            {
                var cosa = interrotta
                    ? Loc.N(indice.File.Count,
                        "Pulizia interrotta: 1 file messo da parte ({1}) nella zona di sicurezza per {2} giorni",
                        "Pulizia interrotta: {0} file messi da parte ({1}) nella zona di sicurezza per {2} giorni",
                        "Interrupted cleanup: 1 file set aside ({1}) in the safety zone for {2} days",
                        "Interrupted cleanup: {0} files set aside ({1}) in the safety zone for {2} days",
                        CleanupService.FormatBytes(indice.Byte, null), GiorniDiConservazione)
                    : Loc.N(indice.File.Count,
                        "Pulizia: 1 file messo da parte ({1}) nella zona di sicurezza per {2} giorni",
                        "Pulizia: {0} file messi da parte ({1}) nella zona di sicurezza per {2} giorni",
                        "Cleanup: 1 file set aside ({1}) in the safety zone for {2} days",
                        "Cleanup: {0} files set aside ({1}) in the safety zone for {2} days",
                        CleanupService.FormatBytes(indice.Byte, null), GiorniDiConservazione);
                // The entry stores the cleanup folder under "cartella". That key is the only thing
                // Annulla reads to find the index again.
                voce = _registro.Registra(new VoceCura
                {
                    Chiave = ChiaveCura,
                    Cosa = cosa,
                    Ripristino = NomeRipristino,
                    Dati = new Dictionary<string, string> { ["cartella"] = cartella },
                    Riuscita = true,
                    Esito = Loc.N(GiorniDiConservazione,
                        "Con Annulla i file tornano al loro posto. Dopo 1 giorno si eliminano da soli; da Pulizia si può svuotare subito.",
                        "Con Annulla i file tornano al loro posto. Dopo {0} giorni si eliminano da soli; da Pulizia si può svuotare subito.",
                        "With Undo the files go back in place. After 1 day they are deleted on their own; from Cleanup you can empty it right away.",
                        "With Undo the files go back in place. After {0} days they are deleted on their own; from Cleanup you can empty it right away."),
                });
            }
        }
        catch (Exception ex)
        {
            Log.Warn("zona", "registro: " + ex.Message);
        }

        // Left empty when there is no registry or registration failed. Later code checks the
        // length before calling the registry.
        indice.VoceId = voce?.Id ?? "";
        // The diary is removed only after the index is saved. If saving fails, the folder keeps
        // its diary and no index, so the next listing recovers it again.
        if (ScriviIndice(cartella, indice))
        {
            try { File.Delete(Path.Combine(cartella, NomeDiario)); } catch { }
        }
        return voce;
    }

    /// <summary>Ricostruisce l'indice di una pulizia dal suo diario, riga per riga, tenendo solo i file che ci sono ancora.</summary>
    internal static IndiceDellaZona? LeggiDiario(string cartella)
    {
        try
        {
            // The result is null when there is no diary, and the caller then skips the folder.
            var percorso = Path.Combine(cartella, NomeDiario);
            if (!File.Exists(percorso))
                return null;

            // The folder's creation time is the fallback start time. A "#" header line in
            // round-trip format replaces it.
            var indice = new IndiceDellaZona { Quando = Directory.GetCreationTime(cartella) };
            foreach (var riga in File.ReadAllLines(percorso))
            {
                if (riga.StartsWith("#", StringComparison.Ordinal))
                {
                    if (DateTime.TryParse(riga.Substring(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var quando))
                        indice.Quando = quando;
                    continue;
                }

                var campi = riga.Split('\t');
                // Keeps only lines with exactly three tab-separated fields whose first field is a
                // bare file name with no slash, backslash or colon, and whose file is still in the
                // folder. A line written just before a rename that failed is therefore dropped.
                if (campi.Length == 3 && campi[0].Length != 0 && campi[0].IndexOfAny(new[] { '\\', '/', ':' }) < 0
                    && File.Exists(Path.Combine(cartella, campi[0])))
                {
                    // A size that does not parse leaves 0. The file is still listed, just with no
                    // size.
                    long.TryParse(campi[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var dimensione);
                    indice.File.Add(new FileMessoDaParte { NellaZona = campi[0], Originale = campi[1], Byte = dimensione });
                }
            }
            return indice;
        }
        catch (Exception ex)
        {
            // Any read error is logged and gives null, so that folder is skipped until a later
            // listing.
            Log.Warn("zona", "diario non letto: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Finds cleanup folders that have a diary but no index and are not open in this process, and
    /// turns each into a registered, indexed cleanup.
    /// </summary>
    private void RecuperaInterrotte()
    {
        try
        {
            if (!Directory.Exists(_cartella))
                return;

            foreach (var cartella in Directory.GetDirectories(_cartella))
            {
                if (Aperte.ContainsKey(cartella) || File.Exists(Path.Combine(cartella, NomeIndice)))
                    continue;

                var indice = LeggiDiario(cartella);
                if (indice == null)
                    continue;

                // Every file listed in the diary is gone. The diary is deleted, and the folder
                // only if it is then empty, so unknown leftovers are kept.
                if (indice.File.Count == 0)
                {
                    try
                    {
                        File.Delete(Path.Combine(cartella, NomeDiario));
                        if (!Directory.EnumerateFileSystemEntries(cartella).Any())
                            Directory.Delete(cartella);
                    }
                    catch { }
                    continue;
                }

                // Registered with the "interrupted" wording. Writing the index is what stops this
                // folder from being picked up again.
                RegistraEScrivi(cartella, indice, true);
                Log.Info("zona", "pulizia interrotta recuperata: " + Path.GetFileName(cartella) + ", " + indice.File.Count + " file");
            }
        }
        catch (Exception ex)
        {
            Log.Warn("zona", "recupero delle interrotte: " + ex.Message);
        }
    }

    /// <summary>Prende il turno esclusivo sulla zona, in questo processo e fra processi; null se ce l'ha già qualcun altro.</summary>
    public Turno? PrendiIlTurno()
    {
        // The full path is the key, so different spellings of the same zone share one turn in the
        // case-insensitive map.
        var chiave = Path.GetFullPath(_cartella);
        // A placeholder with no file claims the key before the lock file is opened. Any other
        // caller in this process then gets null at once.
        var soloQui = new Turno(chiave, null);
        if (!Turni.TryAdd(chiave, soloQui))
            return null;

        try
        {
            Directory.CreateDirectory(_cartella);
            // FileShare.None makes another process fail to open the same file while this stream is
            // open. DeleteOnClose removes the file when the stream is disposed.
            var file = new FileStream(Path.Combine(_cartella, NomeTurno), FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None, 1, FileOptions.DeleteOnClose);
            var turno = new Turno(chiave, file);
            // Swaps the placeholder for the file-backed turn under the same key.
            Turni[chiave] = turno;
            return turno;
        }
        // 32 e 33: il file è già aperto o bloccato da un altro processo.
        catch (IOException ex) when ((ex.HResult & 0xFFFF) == 32 || (ex.HResult & 0xFFFF) == 33)
        {
            // Removes the key only if it still maps to this placeholder, then reports that the
            // zone is busy.
            Turni.TryRemove(new KeyValuePair<string, Turno>(chiave, soloQui));
            return null;
        }
        catch (Exception ex)
        {
            // Other failures, such as access denied, fall back to a turn valid only in this
            // process. The placeholder stays in Turni and is returned.
            Log.Warn("zona", "turno fra processi non disponibile, vale solo in questo processo: " + ex.Message);
            return soloQui;
        }
    }

    /// <summary>Apre una nuova pulizia, in una sua cartella dentro la zona.</summary>
    public Pulizia Apri(DateTime adesso)
    {
        // Local time to the second, then six hex characters of a new GUID, so two cleanups in the
        // same second get different folders. The folder itself is created only when the first file
        // is moved.
        var nome = adesso.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        var pulizia = new Pulizia(this, adesso, Path.Combine(_cartella, nome));
        // Marked as open before any file moves, so recovery will not touch it. Dispose or Chiudi
        // removes the mark.
        Aperte[pulizia.Cartella] = 0;
        return pulizia;
    }

    private static bool ScriviIndice(string cartella, IndiceDellaZona indice)
    {
        try
        {
            Directory.CreateDirectory(cartella);
            // Any failure is logged and returns false. The caller uses that to keep the diary.
            AtomicFile.WriteAllText(Path.Combine(cartella, NomeIndice),
                JsonSerializer.Serialize(indice, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("zona", "indice non scritto: " + ex.Message);
            return false;
        }
    }

    private static IndiceDellaZona? LeggiIndice(string cartella)
    {
        try
        {
            var percorso = Path.Combine(cartella, NomeIndice);
            if (!File.Exists(percorso))
                return null;
            // A missing, unreadable or malformed index gives null. Such a folder is not listed,
            // and is therefore not restored or emptied here.
            return JsonSerializer.Deserialize<IndiceDellaZona>(File.ReadAllText(percorso));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Le pulizie che sono nella zona, dalla più recente.</summary>
    public List<(string Cartella, IndiceDellaZona Indice)> Pulizie()
    {
        var pulizie = new List<(string Cartella, IndiceDellaZona Indice)>();
        // Recovery runs first, so interrupted cleanups show up with their newly written index.
        RecuperaInterrotte();
        try
        {
            if (!Directory.Exists(_cartella))
                return pulizie;

            foreach (var cartella in Directory.GetDirectories(_cartella))
            {
                var indice = LeggiIndice(cartella);
                if (indice != null)
                    pulizie.Add((cartella, indice));
            }
        }
        catch { }
        // Newest first by start time. If enumeration throws, whatever was collected so far is
        // still returned.
        return pulizie.OrderByDescending(x => x.Indice.Quando).ToList();
    }

    /// <summary>
    /// The total comes from the indexes, not from sizes on disk. Like every listing, it also runs
    /// recovery.
    /// </summary>
    public long ByteInZona() => Pulizie().Sum(p => p.Indice.Byte);

    /// <summary>Aggancia la zona all'Annulla delle cure.</summary>
    public void CollegaAnnulla(CuraServizi? cure)
    {
        // Annulla is registered under NomeRipristino, the same name every zone entry carries as
        // its Ripristino.
        if (cure != null)
            cure.Annullatori[NomeRipristino] = Annulla;
    }

    /// <summary>Rimette al loro posto i file di una pulizia; quelli che non possono tornare restano nella zona.</summary>
    public EsitoCura Annulla(VoceCura voce)
    {
        // The folder comes only from the entry's "cartella" value. A null entry, null data or a
        // missing key gives an empty string and a refusal.
        var cartella = voce?.Dati != null && voce.Dati.TryGetValue("cartella", out var c) ? c : "";
        var indice = cartella.Length > 0 ? LeggiIndice(cartella) : null;
        if (indice == null)
        {
            // Rifiutata says nothing was tried, so callers skip registry updates and events.
            return new EsitoCura
            {
                Rifiutata = true,
                Riuscita = false,
                Testo = Loc.T("I file di questa pulizia non ci sono più: la zona di sicurezza è già stata svuotata.",
                    "The files of this cleanup are no longer there: the safety zone has already been emptied."),
            };
        }

        var tornati = 0;
        var rimasti = 0;
        long byteTornati = 0;
        var restano = new List<FileMessoDaParte>();
        foreach (var file in indice.File)
        {
            var nellaZona = Path.Combine(cartella, file.NellaZona);
            try
            {
                // A file already gone from the zone, for example one taken back by RiportaUno, is
                // not counted and drops out of the rewritten index.
                if (!File.Exists(nellaZona))
                    continue;
                // An existing file at the original path is never overwritten; the zone file stays.
                if (File.Exists(file.Originale) || !RiportaNellaCartellaVera(nellaZona, file.Originale))
                {
                    restano.Add(file);
                    rimasti++;
                    continue;
                }
                tornati++;
                byteTornati += file.Byte;
            }
            catch (Exception ex)
            {
                restano.Add(file);
                rimasti++;
                PerchePocheVolte.Segna("zona", "file non riportato", ex);
            }
        }

        // With 5 indexed files, 3 moved back, 1 missing and 1 blocked, restano holds 1 and the
        // index is rewritten with it alone, so a later undo retries only that file. With nothing
        // left, the whole folder, index included, is deleted.
        if (restano.Count == 0)
        {
            try { Directory.Delete(cartella, true); } catch { }
        }
        else
        {
            indice.File = restano;
            ScriviIndice(cartella, indice);
        }

        var testo = Loc.N(tornati,
            "1 file è tornato al suo posto ({1}).",
            "{0} file sono tornati al loro posto ({1}).",
            "1 file went back in place ({1}).",
            "{0} files went back in place ({1}).",
            CleanupService.FormatBytes(byteTornati, null));
        if (rimasti > 0)
        {
            testo += " " + Loc.N(rimasti,
                "1 non è tornato: al suo posto c'è già un file nuovo o è in uso; resta nella zona.",
                "{0} non sono tornati: al loro posto c'è già un file nuovo o sono in uso; restano nella zona.",
                "1 didn't go back: a new file is already in its place or it's in use; it stays in the zone.",
                "{0} didn't go back: new files are already in their place or they are in use; they stay in the zone.");
        }

        // DatiRimasti hands the caller the folder when some files stayed, so a partial undo can
        // still point at them.
        return new EsitoCura
        {
            Riuscita = rimasti == 0,
            Testo = testo,
            DatiRimasti = rimasti != 0 ? new Dictionary<string, string> { ["cartella"] = cartella } : null,
        };
    }

    /// <summary>Sposta il file nella cartella d'origine, ma solo se quella cartella sta ancora dove dice il suo nome.</summary>
    private static bool RiportaNellaCartellaVera(string sorgente, string originale)
    {
        // Walks up to the nearest existing ancestor and checks that it resolves to itself, then
        // creates the missing folders and checks the destination too. For C:\a\b\c\f.txt with only
        // C:\a present, it checks C:\a, creates b\c, then checks C:\a\b\c.
        var destinazione = Path.GetDirectoryName(originale) ?? "";
        if (destinazione.Length == 0)
            return false;

        var esistente = destinazione;
        while (esistente != null && !Directory.Exists(esistente))
            esistente = Path.GetDirectoryName(esistente);

        if (esistente == null || !StaDoveDice(esistente))
        {
            Log.Warn("zona", "file non riportato: la cartella d'origine non sta piu' dove dice il nome (" + destinazione + ")");
            return false;
        }

        Directory.CreateDirectory(destinazione);
        // The handle from TieniFerma stays open until the method returns, so it covers the move. A
        // null handle, or a resolved path that differs from the destination, stops the restore.
        using var ferma = CancellaDentro.TieniFerma(destinazione, out var vero);
        if (ferma == null || !StessoPercorso(vero, destinazione))
        {
            Log.Warn("zona", "file non riportato: la cartella d'origine porta altrove (" + destinazione + " -> " + vero + ")");
            return false;
        }
        // This move does not overwrite, so it throws if a file has appeared at the original path
        // in the meantime. Both callers catch that and keep the file in the zone.
        File.Move(sorgente, originale);
        return true;
    }

    private static bool StaDoveDice(string cartella)
    {
        using var ferma = CancellaDentro.TieniFerma(cartella, out var vero);
        return ferma != null && StessoPercorso(vero, cartella);
    }

    /// <summary>
    /// Ignores case and trailing backslashes, so "C:\A\" equals "c:\a". A null counts as an empty
    /// string.
    /// </summary>
    private static bool StessoPercorso(string? a, string? b) =>
        string.Equals((a ?? "").TrimEnd('\\'), (b ?? "").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// With no index the deadline is DateTime.MinValue plus the keeping days.
    /// </summary>
    public static DateTime Scadenza(IndiceDellaZona? indice) =>
        (indice?.Quando ?? DateTime.MinValue).AddDays(GiorniDiConservazione);

    public static string FraseDellaDurata() =>
        Loc.N(GiorniDiConservazione,
            "I file messi da parte dalla pulizia restano qui 1 giorno: finché ci sono li puoi rimettere al loro posto, poi BraleTra li elimina da solo, alla prima apertura dopo la scadenza. I file temporanei che Windows tiene nel suo spazio riservato invece si cancellano subito e non passano da qui.",
            "I file messi da parte dalla pulizia restano qui {0} giorni: finché ci sono li puoi rimettere al loro posto, poi BraleTra li elimina da solo, alla prima apertura dopo la scadenza. I file temporanei che Windows tiene nel suo spazio riservato invece si cancellano subito e non passano da qui.",
            "The files set aside by the cleanup stay here 1 day: while they are here you can put them back in place, then BraleTra deletes them on its own, the first time it opens after the deadline. The temporary files Windows keeps in its reserved space are instead deleted right away and don't go through here.",
            "The files set aside by the cleanup stay here {0} days: while they are here you can put them back in place, then BraleTra deletes them on its own, the first time it opens after the deadline. The temporary files Windows keeps in its reserved space are instead deleted right away and don't go through here.");

    /// <summary>I file nella zona il cui nome contiene il testo, fino a un massimo.</summary>
    public IReadOnlyList<FileTrovato> Cerca(string? testo, int massimo)
    {
        var trovati = new List<FileTrovato>();
        // A null or blank text matches every file. Only the original file name is searched, not
        // its folder.
        var cercato = (testo ?? "").Trim();
        foreach (var (cartella, indice) in Pulizie())
        {
            foreach (var file in indice.File)
            {
                // The limit applies across all cleanups, newest first. A limit of zero or less
                // returns an empty list.
                if (trovati.Count >= massimo)
                    return trovati;
                if (cercato.Length > 0
                    && Path.GetFileName(file.Originale ?? "").IndexOf(cercato, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                trovati.Add(new FileTrovato { Cartella = cartella, Quando = indice.Quando, File = file });
            }
        }
        return trovati;
    }

    private bool EDellaZona(string? cartella)
    {
        try
        {
            // True only for a direct child of the zone. The zone itself, a deeper folder or an
            // invalid path gives false.
            var piena = Path.GetFullPath(cartella ?? "").TrimEnd('\\');
            var zona = Path.GetFullPath(_cartella).TrimEnd('\\');
            return string.Equals(Path.GetDirectoryName(piena), zona, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static EsitoCura NonCePiu() => new()
    {
        Rifiutata = true,
        Riuscita = false,
        Testo = Loc.T("Questo file nella zona di sicurezza non c’è più: è già stato ripreso, oppure la zona è stata svuotata.",
            "This file is no longer in the safety zone: it has already been taken back, or the zone has been emptied."),
    };

    /// <summary>Rimette al suo posto un solo file di una pulizia.</summary>
    public EsitoCura RiportaUno(string cartella, string nellaZona)
    {
        // A folder outside the zone is refused before anything is read or deleted.
        if (!EDellaZona(cartella))
            return NonCePiu();

        var indice = LeggiIndice(cartella);
        // The name inside the zone is matched ignoring case.
        var file = indice?.File.FirstOrDefault(x => string.Equals(x.NellaZona, nellaZona, StringComparison.OrdinalIgnoreCase));
        if (indice == null || file == null)
            return NonCePiu();

        var nome = Path.GetFileName(file.Originale);
        var percorso = Path.Combine(cartella, file.NellaZona);
        try
        {
            if (!File.Exists(percorso))
                return NonCePiu();

            if (File.Exists(file.Originale))
            {
                return new EsitoCura
                {
                    Riuscita = false,
                    Testo = Loc.T("{0} non è tornato: al suo posto c’è già un file con lo stesso nome, creato dopo la pulizia, e non lo si sovrascrive. Resta nella zona di sicurezza.",
                        "{0} didn't go back: a file with the same name, created after the cleanup, is already in its place, and it isn't overwritten. It stays in the safety zone.",
                        nome),
                };
            }

            if (!RiportaNellaCartellaVera(percorso, file.Originale))
            {
                return new EsitoCura
                {
                    Riuscita = false,
                    Testo = Loc.T("{0} non è tornato: la cartella da cui veniva non è più quella di allora. Resta nella zona di sicurezza.",
                        "{0} didn't go back: the folder it came from is no longer the one it was. It stays in the safety zone.",
                        nome),
                };
            }
        }
        catch (Exception ex)
        {
            PerchePocheVolte.Segna("zona", "file non riportato", ex);
            return new EsitoCura
            {
                Riuscita = false,
                Testo = Loc.T("{0} non è tornato: {1}. Resta nella zona di sicurezza.",
                    "{0} didn't go back: {1}. It stays in the safety zone.",
                    nome, MessaggioDiErrore.Motivo("zona", "riporto di " + nome + " dalla zona di sicurezza", ex)),
            };
        }

        // The index changes only after a successful move. Taking back the last file deletes the
        // folder and marks the registry entry as undone.
        indice.File.Remove(file);
        if (indice.File.Count == 0)
        {
            try { Directory.Delete(cartella, true); } catch { }
            if (indice.VoceId.Length > 0)
            {
                try { _registro?.SegnaAnnullata(indice.VoceId); } catch { }
            }
        }
        else
        {
            ScriviIndice(cartella, indice);
        }

        Log.Info("zona", "ripreso un file da " + Path.GetFileName(cartella));
        return new EsitoCura
        {
            Riuscita = true,
            Testo = Loc.T("{0} è tornato al suo posto: {1}", "{0} is back in place: {1}",
                nome, Path.GetDirectoryName(file.Originale) ?? ""),
        };
    }

    /// <summary>Rimette al loro posto tutti i file di una pulizia e aggiorna il registro delle cure.</summary>
    public EsitoCura RiportaTutta(string cartella)
    {
        if (!EDellaZona(cartella))
            return NonCePiu();

        // The index is read before Annulla runs, because Annulla may delete the folder and its
        // index. The VoceId read here is what updates the registry afterwards.
        var indice = LeggiIndice(cartella);
        if (indice == null)
            return NonCePiu();

        // A bare entry holding only the folder reuses the Annulla logic without going through the
        // registry.
        var esito = Annulla(new VoceCura
        {
            Dati = new Dictionary<string, string>(StringComparer.Ordinal) { ["cartella"] = cartella },
        });

        if (esito != null && !esito.Rifiutata && indice.VoceId.Length > 0)
        {
            try
            {
                if (esito.Riuscita)
                    _registro?.SegnaAnnullata(indice.VoceId);
                else
                    _registro?.AnnulloNonCompleto(indice.VoceId, esito.DatiRimasti);
            }
            catch (Exception ex)
            {
                Log.Warn("zona", "registro dopo il ripristino: " + ex.Message);
            }
        }

        // The event fires only when a restore was actually tried.
        if (esito != null && !esito.Rifiutata)
            CureEventi.Segnala(ChiaveCura, esito.Riuscita, true);

        return esito!;
    }

    /// <summary>Cancella davvero le pulizie più vecchie dei giorni di conservazione; restituisce i byte liberati.</summary>
    public long SvuotaScadute(DateTime adesso) =>
        Svuota(p => (adesso - p.Indice.Quando).TotalDays >= GiorniDiConservazione);

    public long SvuotaTutto() => Svuota(_ => true);

    /// <summary>
    /// Goes through Pulizie, so interrupted cleanups are recovered and registered before they can
    /// be deleted. A cleanup's bytes are added, and its entry marked deleted, only if the folder
    /// deletion did not throw.
    /// </summary>
    private long Svuota(Func<(string Cartella, IndiceDellaZona Indice), bool> quali)
    {
        long liberati = 0;
        foreach (var pulizia in Pulizie())
        {
            if (!quali(pulizia))
                continue;
            try
            {
                SafetyGuard.CancellaAncheSolaLettura(pulizia.Cartella);
                liberati += pulizia.Indice.Byte;
                if (pulizia.Indice.VoceId.Length > 0)
                {
                    try { _registro?.SegnaCancellata(pulizia.Indice.VoceId); } catch { }
                }
                Log.Info("zona", "svuotata " + Path.GetFileName(pulizia.Cartella) + ": " + CleanupService.FormatBytes(pulizia.Indice.Byte, null));
            }
            catch (Exception ex)
            {
                Log.Warn("zona", "non svuotata " + pulizia.Cartella + ": " + ex.Message);
            }
        }
        return liberati;
    }

    /// <summary>Una pulizia in corso: sposta i file nella sua cartella e ne tiene un diario, così che un'interruzione non li perda.</summary>
    public sealed class Pulizia : IDisposable
    {
        private readonly ZonaDiSicurezza _zona;
        /// <summary>
        /// Per-cleanup counter that numbers the files moved into the folder.
        /// </summary>
        private int _progressivo;
        private StreamWriter? _diario;
        /// <summary>
        /// Cached id of the Windows reserve holding the zone, computed on first use.
        /// </summary>
        private int? _riservaDellaZona;
        private readonly object _lock = new();
        private readonly IndiceDellaZona _indice = new();

        internal Pulizia(ZonaDiSicurezza zona, DateTime adesso, string cartella)
        {
            _zona = zona;
            Cartella = cartella;
            _indice.Quando = adesso;
        }

        public string Cartella { get; }

        /// <summary>
        /// The cleanup folder may not exist yet, so the lookup walks up to the nearest existing
        /// ancestor. If none is found the value is 0.
        /// </summary>
        private int RiservaDellaZona
        {
            get
            {
                if (_riservaDellaZona.HasValue)
                    return _riservaDellaZona.Value;

                var esistente = Cartella;
                while (!string.IsNullOrEmpty(esistente) && !Directory.Exists(esistente))
                    esistente = Path.GetDirectoryName(esistente);

                _riservaDellaZona = string.IsNullOrEmpty(esistente) ? 0 : RiservaDiWindows.IdDi(esistente);
                return _riservaDellaZona.Value;
            }
        }

        public int Quanti
        {
            get { lock (_lock) return _indice.File.Count; }
        }

        public long Byte
        {
            get { lock (_lock) return _indice.Byte; }
        }

        public bool MettiDaParte(string file)
        {
            // The handle is opened for moving and disposed once the move has been tried.
            using var h = CancellaDentro.ApriPerSpostare(file);
            return MettiDaParte(h, file);
        }

        /// <summary>Sposta il file già aperto nella zona; false se sta su un altro disco o in un'altra riserva di Windows.</summary>
        public bool MettiDaParte(Microsoft.Win32.SafeHandles.SafeFileHandle h, string file)
        {
            // Two checks decide whether the move can be a plain rename: same disk as the zone, and
            // same Windows reserve as the zone folder. On false the caller handles the file
            // itself.
            if (!_zona.StessoDisco(file))
                return false;
            if (RiservaDiWindows.IdDi(h) != RiservaDellaZona)
                return false;

            long dimensione = 0;
            try
            {
                // The size is read from the open handle. If that fails it comes from the path, and
                // otherwise it stays 0.
                dimensione = RandomAccess.GetLength(h);
            }
            catch
            {
                try { dimensione = new FileInfo(file).Length; } catch { }
            }

            string nome;
            lock (_lock)
            {
                // Numbering happens under the lock, so concurrent calls get distinct names. The
                // extension is kept: the seventh file, report.pdf, becomes 000007.pdf.
                _progressivo++;
                nome = _progressivo.ToString("D6") + Path.GetExtension(file);
            }

            var destinazione = Path.Combine(Cartella, nome);
            Directory.CreateDirectory(Cartella);
            lock (_lock)
            {
                // The diary line is written and flushed before the rename. If the rename then
                // throws, the exception propagates and the file is not added to the index. Its
                // diary line is ignored on recovery because no such file is in the folder.
                ScriviNelDiario(nome, file, dimensione);
            }

            CancellaDentro.RinominaAperto(h, destinazione);

            lock (_lock)
            {
                _indice.File.Add(new FileMessoDaParte { Originale = file, NellaZona = nome, Byte = dimensione });
            }
            return true;
        }

        private void ScriviNelDiario(string nome, string originale, long length)
        {
            // The diary is opened on the first file. Its first line is the start time in
            // round-trip format, which LeggiDiario reads back.
            if (_diario == null)
            {
                _diario = new StreamWriter(
                    new FileStream(Path.Combine(Cartella, NomeDiario), FileMode.Append, FileAccess.Write, FileShare.Read),
                    new UTF8Encoding(false));
                _diario.WriteLine("#" + _indice.Quando.ToString("o", CultureInfo.InvariantCulture));
            }
            _diario.WriteLine(nome + "\t" + originale + "\t" + length.ToString(CultureInfo.InvariantCulture));
            _diario.Flush();
        }

        /// <summary>
        /// Closes the diary and drops the open mark without writing an index. A cleanup that moved
        /// files but was never closed is therefore recovered as interrupted on the next listing.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                try { _diario?.Dispose(); } catch { }
                _diario = null;
            }
            Aperte.TryRemove(Cartella, out _);
        }

        /// <summary>Chiude la pulizia: se ha messo da parte qualcosa la registra fra le cure, altrimenti toglie la sua cartella.</summary>
        public VoceCura? Chiudi()
        {
            // All under the lock, so no MettiDaParte can add a file while the cleanup is being
            // closed and registered.
            lock (_lock)
            {
                try { _diario?.Dispose(); } catch { }
                _diario = null;
                Aperte.TryRemove(Cartella, out _);

                // Nothing was moved: the diary is deleted, and the folder only if it is then
                // empty.
                if (_indice.File.Count == 0)
                {
                    try { File.Delete(Path.Combine(Cartella, NomeDiario)); } catch { }
                    try
                    {
                        if (Directory.Exists(Cartella) && !Directory.EnumerateFileSystemEntries(Cartella).Any())
                            Directory.Delete(Cartella);
                    }
                    catch { }
                    return null;
                }

                return _zona.RegistraEScrivi(Cartella, _indice, false);
            }
        }
    }

    /// <summary>Il turno esclusivo sulla zona: finché è tenuto, nessun altro la riempie o la svuota, in questo
    /// processo né, quando il file di turno si apre, in un altro.</summary>
    public sealed class Turno : IDisposable
    {
        private readonly string _chiave;
        private System.IO.FileStream? _file;

        internal Turno(string chiave, System.IO.FileStream? file)
        {
            _chiave = chiave;
            _file = file;
        }

        public void Dispose()
        {
            // Exchange makes a second Dispose see null and do nothing. Closing the stream deletes
            // the lock file because of DeleteOnClose.
            var f = System.Threading.Interlocked.Exchange(ref _file, null);
            try { f?.Dispose(); } catch { }
            // Removes the key only if it still maps to this instance, so disposing a replaced
            // placeholder leaves the file-backed turn in place.
            Turni.TryRemove(new KeyValuePair<string, Turno>(_chiave, this));
        }
    }

    /// <summary>Un file trovato nella zona, con la pulizia da cui viene.</summary>
    public sealed class FileTrovato
    {
        public DateTime Quando { get; set; }
        /// <summary>
        /// Together with File.NellaZona, this is what RiportaUno needs to take the file back.
        /// </summary>
        public string Cartella { get; set; } = "";
        public FileMessoDaParte File { get; set; } = new();
    }
}
