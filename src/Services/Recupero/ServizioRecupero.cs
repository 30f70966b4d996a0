using System.IO;
using BraleTra.Helpers;
using BraleTra.Services.Recupero.Integrita;
using BraleTra.Services.Recupero.Ntfs;

namespace BraleTra.Services.Recupero;

/// <summary>
/// Coordina le fonti di ritrovamento.
///
/// Due livelli:
///  • Rapida — Cestino di Windows e le voci cancellate lasciate dal file system
///    (FAT, exFAT, NTFS quando la tabella dei file e' leggibile), piu' su NTFS
///    i nomi rimasti nel giornale USN.
///  • Profonda — in piu' la ricerca per firme, che ritrova file cancellati di
///    cui il file system ha perso nome e posizione.
/// La profonda riusa cio' che la rapida ha gia' trovato e aggiunge solo cio'
/// che non ha trovato (deduplicazione su primo settore).
/// </summary>
public sealed class ServizioRecupero
{
    private readonly ServizioCestino _cestino = new();

    /// <summary>
    /// Esegue la ricerca rapida: Cestino di Windows e, su NTFS con la tabella
    /// dei file leggibile, anche le voci cancellate nella tabella stessa.
    /// Senza permessi di amministratore si elenca il solo Cestino.
    /// </summary>
    public RisultatoScansione ScansioneRapida(string lettera,
        IProgress<AvanzamentoScansione>? avanzamento = null,
        CancellationToken annulla = default,
        IProgress<FileRecuperabile>? trovato = null,
        FiltroCartella? cartella = null)
    {
        if (string.IsNullOrWhiteSpace(lettera))
            throw new ArgumentException("unita' vuota", nameof(lettera));

        // Accepts "C", "C:" or "C:\" and always produces "C:\".
        string radice = lettera.Trim().TrimEnd('\\');
        if (!radice.EndsWith(":", StringComparison.Ordinal)) radice += ":";
        radice += "\\";

        ILettoreVolume lettore;
        // The raw volume can't be opened without administrator rights, so only the Recycle Bin is
        // read.
        try { lettore = new LettoreDispositivo(radice); }
        catch (UnauthorizedAccessException)
        {
            var soloCestino = new RisultatoScansione
            {
                Avviso = Loc.T(
                    "Per analizzare a fondo l'unità {0} servono i permessi di amministratore. Riavvia BraleTra come amministratore per includere anche i file eliminati fuori dal Cestino.",
                    "Administrator permissions are required to fully scan drive {0}. Restart BraleTra as administrator to include files deleted outside the Recycle Bin.",
                    radice),
            };
            // Passing null for trovato means these files aren't reported live; only the returned
            // result carries them.
            Aggiungi(soloCestino, DalCestino(radice, cartella, annulla), null);
            return soloCestino;
        }

        using (lettore)
            return ScansioneRapida(lettore, radice, avanzamento, annulla, trovato, cartella);
    }

    /// <summary>
    /// Come sopra, ma su un lettore volume gia' aperto, che resta al chiamante.
    /// </summary>
    public RisultatoScansione ScansioneRapida(ILettoreVolume lettore, string radiceUnita = "",
        IProgress<AvanzamentoScansione>? avanzamento = null, CancellationToken annulla = default,
        IProgress<FileRecuperabile>? trovato = null, FiltroCartella? cartella = null)
    {
        if (lettore == null) throw new ArgumentNullException(nameof(lettore));
        // The disconnect check runs after the scan, so a drive that drops mid-scan marks the
        // result as incomplete.
        return SeScollegata(ScansioneRapidaDentro(lettore, radiceUnita, avanzamento, annulla, trovato, cartella), lettore);
    }

    private RisultatoScansione ScansioneRapidaDentro(ILettoreVolume lettore, string radiceUnita,
        IProgress<AvanzamentoScansione>? avanzamento, CancellationToken annulla,
        IProgress<FileRecuperabile>? trovato, FiltroCartella? cartella)
    {
        var risultato = new RisultatoScansione();

        // 1) Cestino: si fa anche se il file system dell'unità non è riconosciuto.
        // Senza radice (unita' senza lettera) il Cestino si salta.
        if (!string.IsNullOrWhiteSpace(radiceUnita))
        {
            Riporta(avanzamento, Loc.T("Analisi del Cestino di Windows", "Scanning the Windows Recycle Bin"), risultato);
            // Only this step forwards files through trovato; the file system scanners below get
            // trovato directly.
            try { Aggiungi(risultato, DalCestino(radiceUnita, cartella, annulla), trovato); }
            catch (OperationCanceledException) { throw; }
            catch { /* Cestino illeggibile non blocca il resto */ }
        }

        annulla.ThrowIfCancellationRequested();

        // 2) File cancellati nelle voci di directory, letti dal file system stesso.
        string radice = string.IsNullOrWhiteSpace(radiceUnita) ? "" : radiceUnita.TrimEnd('\\');

        // FAT is tried before exFAT and NTFS; the first match returns, so only one file system is
        // ever scanned.
        BraleTra.Services.Recupero.Fat.GeometriaFat? fat = BraleTra.Services.Recupero.Fat.GeometriaFat.Leggi(lettore);
        if (fat != null)
        {
            risultato.Filesystem = fat.Tipo;
            risultato.FilesystemLetto = true;
            Riporta(avanzamento, Loc.T("Analisi delle voci eliminate ({0})", "Scanning deleted entries ({0})", Nome(fat.Tipo)), risultato);
            // The scanner reports through trovato itself; passing null here keeps each file from
            // being reported twice.
            Aggiungi(risultato, new BraleTra.Services.Recupero.Fat.ScansioneFat().Scansiona(lettore, fat, radice, avanzamento, annulla, trovato, cartella), null);
            return risultato;
        }

        BraleTra.Services.Recupero.Fat.GeometriaExFat? exfat = BraleTra.Services.Recupero.Fat.GeometriaExFat.Leggi(lettore);
        if (exfat != null)
        {
            risultato.Filesystem = TipoFilesystem.ExFat;
            risultato.FilesystemLetto = true;
            Riporta(avanzamento, Loc.T("Analisi delle voci eliminate (exFAT)", "Scanning deleted entries (exFAT)"), risultato);
            Aggiungi(risultato, new BraleTra.Services.Recupero.Fat.ScansioneExFat().Scansiona(lettore, exfat, radice, avanzamento, annulla, trovato, cartella), null);
            return risultato;
        }

        GeometriaNtfs? g = GeometriaNtfs.Leggi(lettore);
        if (g != null)
        {
            risultato.Filesystem = TipoFilesystem.Ntfs;
            TabellaMft? mft = TabellaMft.Apri(lettore, g);
            if (mft == null)
            {
                // Marked unread so that the deep scan doesn't take this partial result as a file
                // system listing.
                risultato.FilesystemLetto = false;
                risultato.Avviso = Loc.T(
                    "Unità NTFS: la tabella dei file non è leggibile (volume danneggiato o cifrato con BitLocker non sbloccato). "
                    + "Sono stati elencati i soli file presenti nel Cestino di Windows. "
                    + "La ricerca a fondo non usa la tabella dei file: su questa unità è la strada da provare.",
                    "NTFS drive: the file table can't be read (damaged volume, or BitLocker locked). "
                    + "Only the files in the Windows Recycle Bin have been listed. "
                    + "The deep scan doesn't use the file table: it's the approach to try on this drive.");
                return risultato;
            }
            risultato.FilesystemLetto = true;
            Riporta(avanzamento, Loc.T("Analisi della tabella dei file (NTFS)", "Scanning the file table (NTFS)"), risultato);
            Aggiungi(risultato, new ScansioneNtfs().Scansiona(lettore, g, mft, radice, avanzamento, annulla, trovato, cartella), null);

            // File eliminati rimasti solo nel giornale USN. Solo da aggiungere
            // ai gia' trovati: chi ha gia' il nome dalla scansione resta lui.
            // Col filtro cartella attivo si salta: aggiungerebbe voci senza
            // percorso.
            if (!string.IsNullOrWhiteSpace(radiceUnita)
                && (cartella== null || !cartella.Attivo))
            {
                // Needs a drive root, because the journal is opened by path rather than through
                // the raw reader.
                AggiungiDalGiornale(risultato, radiceUnita, annulla);
            }
            return risultato;
        }

        risultato.Filesystem = TipoFilesystem.Sconosciuto;
        risultato.FilesystemLetto = false;
        risultato.Avviso = Loc.T(
            "File system non riconosciuto: l'unità può essere stata formattata, essere danneggiata o essere cifrata. "
            + "La ricerca a fondo legge l'unità così com'è e non ha bisogno del file system: su questa unità è la strada giusta. "
            + "I file che trova escono però senza nome né cartella di provenienza.",
            "File system not recognized: the drive may have been formatted, damaged or encrypted. "
            + "The deep scan reads the drive as it is and doesn't need a file system: it's the right approach on this drive. "
            + "The files it finds, however, come back without their original name or folder.");
        return risultato;
    }

    /// <summary>
    /// Esegue la ricerca profonda su un volume/disco già aperto.
    ///
    /// Comincia dalla rapida su file system riconoscibile, riversa ogni file
    /// trovato subito via `trovato` (così la UI lo mostra mentre la ricerca
    /// gira), poi aggiunge la ricerca per firme per quello che il file system
    /// non ha restituito.
    /// </summary>
    public RisultatoScansione ScansioneProfonda(ILettoreVolume lettore, string radiceUnita = "",
        IProgress<AvanzamentoScansione>? avanzamento = null, CancellationToken annulla = default,
        IProgress<FileRecuperabile>? trovato = null)
    {
        if (lettore == null) throw new ArgumentNullException(nameof(lettore));

        var risultato = new RisultatoScansione { Profonda = true };
        // First-sector offsets of the files already found; a signature hit that starts at one of
        // these is taken as the same file.
        HashSet<long> inizi = new();

        // Prepara in sottofondo la prova di apertura dei file trovati.
        ProvaDiApertura.ScaldaInSottofondo();

        // 1) Prima la passata rapida. Mostriamo via via quanto si trova dal
        //    filesystem stesso.
        //    Se la rapida fallisce o la partizione non è leggibile, continuiamo
        //    comunque col resto della ricerca per firme.
        RisultatoScansione? rapida = null;
        // Passing null for trovato and the folder filter means files are reported only in the loop
        // below, and always without a filter.
        try { rapida = ScansioneRapida(lettore, radiceUnita, avanzamento, annulla, null, null); }
        catch (OperationCanceledException) { throw; }
        catch { rapida = null; }

        // Quick-scan files are kept only when the file system was really read; the Recycle Bin
        // alone doesn't count.
        if (rapida != null && rapida.FilesystemLetto)
        {
            risultato.FilesystemLetto = true;
            foreach (FileRecuperabile f in rapida.File)
            {
                // Folders are left out here; FAT folders come back in step 2.
                if (f.Cartella) continue;
                risultato.File.Add(f);
                trovato?.Report(f);
                // Sizeless entries and entries with a missing first extent add no offset and so
                // can't suppress a signature hit.
                if (f.Tratti.Count > 0 && !f.Tratti[0].Mancante)
                    inizi.Add(f.Tratti[0].Posizione);
            }
        }

        // 2) Cartelle eliminate rimaste su FAT: la ricerca per firme non le
        //    trova e la passata rapida le ha escluse.
        try
        {
            BraleTra.Services.Recupero.Fat.GeometriaFat? fatCartelle
                = BraleTra.Services.Recupero.Fat.GeometriaFat.Leggi(lettore);
            if (fatCartelle != null)
            {
                string radiceCartelle = string.IsNullOrWhiteSpace(radiceUnita) ? "" : radiceUnita.TrimEnd('\\');
                foreach (FileRecuperabile f in new BraleTra.Services.Recupero.Fat.ScansioneFat()
                    .CartelleRimaste(lettore, fatCartelle, radiceCartelle, annulla))
                {
                    // Folders with no known start are always kept. Otherwise HashSet.Add returns
                    // false on a duplicate, which drops it and records the new offset in the same
                    // step.
                    if (f.Tratti.Count <= 0 || f.Tratti[0].Mancante
                        || inizi.Add(f.Tratti[0].Posizione))
                    {
                        risultato.File.Add(f);
                        trovato?.Report(f);
                    }
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { }

        // 3) Mappa dello spazio occupato, per la ricerca per firme.
        MappaSpazio mappa = MappaDelloSpazio(lettore, risultato);

        // 4) Ricerca per firme del resto. Inviamo ogni candidato via `trovato`
        //    man mano che viene trovato: la lista della UI cresce davvero in
        //    corso d'opera.
        foreach (FileRecuperabile f in new BraleTra.Services.Recupero.Firme.ScansioneProfonda().Scansiona(lettore, mappa, avanzamento, annulla, null))
        {
            // Se un candidato ha lo stesso primo settore di un file già ritrovato
            // dal filesystem, è chiaramente lo stesso file: lo scartiamo.
            if (f.Tratti.Count > 0 && inizi.Contains(f.Tratti[0].Posizione)) continue;
            risultato.File.Add(f);
            trovato?.Report(f);
        }

        if (!mappa.Conosciuta)
        {
            risultato.Avviso = Loc.T(
                "Il file system non è leggibile: la ricerca è stata fatta su tutta l'unità. "
                + "I file trovati non hanno più nome né cartella di provenienza.",
                "The file system is unreadable: the whole drive was searched. "
                + "The files found no longer have their original name or folder.");
        }
        return SeScollegata(risultato, lettore);
    }

    /// <summary>
    /// Mappa dello spazio del disco secondo il primo file system riconosciuto
    /// (FAT, exFAT, NTFS). Se non se ne legge nessuno, la mappa copre tutta
    /// l'unità come sconosciuta.
    /// </summary>
    private static MappaSpazio MappaDelloSpazio(ILettoreVolume lettore, RisultatoScansione risultato)
    {
        try
        {
            BraleTra.Services.Recupero.Fat.GeometriaFat? fat = BraleTra.Services.Recupero.Fat.GeometriaFat.Leggi(lettore);
            if (fat != null)
            {
                risultato.Filesystem = fat.Tipo;
                BraleTra.Services.Recupero.Fat.TabellaFat fat32 = new BraleTra.Services.Recupero.Fat.TabellaFat(lettore, fat);
                // FAT entries 0 and 1 are reserved, so map cluster c is FAT cluster c + 2.
                return new MappaSpazio(fat.ByteCluster, fat.NumeroCluster, c => !fat32.Libero((uint)(c + 2)))
                {
                    InizioDati = fat.InizioDati,
                };
            }

            BraleTra.Services.Recupero.Fat.GeometriaExFat? exfat = BraleTra.Services.Recupero.Fat.GeometriaExFat.Leggi(lettore);
            if (exfat != null)
            {
                risultato.Filesystem = TipoFilesystem.ExFat;
                BraleTra.Services.Recupero.Fat.ScansioneExFat.MappaOccupazione? mappaExFat = BraleTra.Services.Recupero.Fat.ScansioneExFat.MappaOccupazione.Leggi(lettore, exfat);
                if (mappaExFat != null)
                    return new MappaSpazio(exfat.ByteCluster, exfat.NumeroCluster, c => mappaExFat.Occupato((uint)(c + 2)))
                    {
                        InizioDati = exfat.InizioDati,
                    };
            }

            GeometriaNtfs? g = GeometriaNtfs.Leggi(lettore);
            if (g != null)
            {
                risultato.Filesystem = TipoFilesystem.Ntfs;
                TabellaMft? mft = TabellaMft.Apri(lettore, g);
                MappaClusterNtfs? mappaNtfs = mft != null ? MappaClusterNtfs.Leggi(lettore, g, mft) : null;
                if (mappaNtfs != null)
                    return new MappaSpazio(g.ByteCluster, g.ByteVolume / g.ByteCluster, mappaNtfs.Occupato);
            }
        }
        catch { /* mappa non conosciuta: la firma sara' prudente ovunque */ }

        // When no map can be read, the whole device is covered in 4096-byte units, all treated as
        // unknown.
        return MappaSpazio.Tutta(lettore.Byte, 4096);
    }

    /// <summary>
    /// Giornale USN: file eliminati che la passata rapida non ha trovato.
    /// Ne resta solo il nome: si elencano come sovrascritti, senza dimensione.
    /// </summary>
    private void AggiungiDalGiornale(RisultatoScansione risultato, string radiceUnita,
        CancellationToken annulla)
    {
        try
        {
            // Keyed on record plus name, so a journal entry for a file already found by the table
            // scan is skipped.
            HashSet<string> gia = new(StringComparer.OrdinalIgnoreCase);
            foreach (FileRecuperabile f in risultato.File)
                gia.Add(ChiaveDelFile(f.RecordFile, f.Nome));

            foreach (BraleTra.Services.Recupero.Ntfs.VoceGiornale voce in new BraleTra.Services.Recupero.Ntfs.GiornaleUsn()
                .Eliminazioni(radiceUnita, 20_000, annulla))
            {
                if (string.IsNullOrEmpty(voce.Nome)) continue;
                // Add returns false when the key is already there, so this skips duplicates both
                // against earlier results and within the journal itself.
                if (!gia.Add(ChiaveDelFile(voce.RecordFile, voce.Nome))) continue;

                FileRecuperabile f = new FileRecuperabile
                {
                    Nome = voce.Nome,
                    RecordFile = voce.RecordFile,
                    PercorsoOriginale = "",
                    Dimensione = 0,
                    ByteDisponibili = 0,
                    DataEliminazione = voce.Quando == DateTime.MinValue ? null : voce.Quando,
                    Estensione = TipiFile.Estensione(voce.Nome),
                    Categoria = TipiFile.Categoria(voce.Nome),
                    Origine = OrigineRitrovamento.VoceCancellata,
                    Stato = StatoRecupero.Sovrascritto,
                    Nota = Loc.T(
                        "Di questo file resta solo il nome: Windows ha registrato che è stato eliminato, ma il posto dove stava è già stato usato da altri dati.",
                        "Only the name of this file is left: Windows recorded that it was deleted, but the space where it used to be has already been used by other data."),
                };
                risultato.File.Add(f);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { /* giornale illeggibile: restano le voci rilevate dalla tabella */ }
    }

    /// <summary>
    /// Chiave per non elencare due volte lo stesso file tra una passata e
    /// l'altra: record della tabella dei file e nome.
    /// </summary>
    internal static string ChiaveDelFile(long record, string nome)
        => record.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + nome;

    private IList<FileRecuperabile> DalCestino(string radiceUnita, FiltroCartella? cartella, CancellationToken annulla)
    {
        IList<FileRecuperabile> tutti = _cestino.Leggi(radiceUnita, annulla);
        // With no active filter the reader's list is returned as it is, not a copy.
        if (cartella == null || !cartella.Attivo) return tutti;

        List<FileRecuperabile> dentro = new();
        foreach (FileRecuperabile f in tutti)
            if (cartella.Dentro(f)) dentro.Add(f);
        return dentro;
    }

    private static void Aggiungi(RisultatoScansione risultato, IEnumerable<FileRecuperabile>? file,
        IProgress<FileRecuperabile>? trovato = null)
    {
        if (file == null) return;
        foreach (FileRecuperabile f in file)
        {
            risultato.File.Add(f);
            trovato?.Report(f);
        }
    }

    /// <summary>
    /// Controllo dello stato del lettore alla fine del giro.
    /// Se l'unita' si e' scollegata, il risultato porta l'avviso: uscire
    /// come "elenco completo" sarebbe una bugia.
    /// </summary>
    internal static RisultatoScansione SeScollegata(RisultatoScansione risultato, ILettoreVolume? lettore)
    {
        if (lettore == null || !lettore.Scollegata) return risultato;
        risultato.UnitaScollegata = true;
        risultato.Avviso = Loc.T(
            "Il disco si è scollegato durante la ricerca: l'elenco è incompleto e quello che non si è fatto in tempo a controllare non compare. Ricollegalo e ripeti la ricerca.",
            "The drive was disconnected during the search: the list is incomplete and what couldn't be checked in time isn't shown. Reconnect it and search again.");
        return risultato;
    }

    private static void Riporta(IProgress<AvanzamentoScansione>? avanzamento, string fase, RisultatoScansione risultato)
    {
        // -1 means the percentage isn't known during phase changes.
        avanzamento?.Report(new AvanzamentoScansione { Fase = fase, Trovati = risultato.File.Count, Percentuale = -1 });
    }

    private static string Nome(TipoFilesystem tipo) => tipo switch
    {
        TipoFilesystem.Fat12 => "FAT12",
        TipoFilesystem.Fat16 => "FAT16",
        TipoFilesystem.Fat32 => "FAT32",
        TipoFilesystem.ExFat => "exFAT",
        TipoFilesystem.Ntfs => "NTFS",
        _ => "sconosciuto",
    };
}
