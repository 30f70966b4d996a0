/*
 * Reads the NTFS master file table of a drive straight from the volume device and sums file sizes
 * per folder. Leggi queries volume data with DeviceIoControl and finds the table through its first
 * record. It then reads the table's runs in 8 MiB blocks and passes each record to Interpreta,
 * which fills the per-record arrays of a Tabella and adds one parent-child arc for each long name.
 * Struttura_ turns the arcs into per-folder child ranges that SommaFigli and SommaSotto walk to
 * total bytes, file counts and allocation. SommeDirette instead totals only the direct files of
 * each folder and builds full paths.
 */
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace BraleTra.Services;

public static class IndiceDelDisco
{
    /// <summary>
    /// Control code that Interroga, Leggi and ByteDelCluster pass to DeviceIoControl; each call
    /// fills a 96-byte buffer and is accepted only when enough bytes come back.
    /// </summary>
    private const uint FsctlGetNtfsVolumeData = 0x00090064;
    /// <summary>
    /// Attribute type codes, matched against the first four bytes of each attribute in a record;
    /// TipoNome also serves as a byte offset into the volume data buffer.
    /// </summary>
    private const int TipoNome = 0x30, TipoDati = 0x80, TipoReparse = 0xC0, TipoListaAttributi = 0x20;
    /// <summary>
    /// A name whose parent is record 5 lies directly under the drive root; records below
    /// PrimoRecordUtente get no names and are skipped in sums. BloccoLettura is the read size used
    /// by Leggi.
    /// </summary>
    private const int RecordRadice = 5, PrimoRecordUtente = 24, BloccoLettura = 8 * 1024 * 1024;
    /// <summary>
    /// Bit flags OR-ed into Tabella.Stato, one bit each, so a record can carry several; SommaFigli
    /// tests InUso and Cartella together to tell files from folders.
    /// </summary>
    internal const byte InUso = 1, Cartella = 2, Collegamento = 4, SoloOnline = 8, CompressoOSparso = 16,
        DelCloud = 32, CompressoDaWindows = 0x40, DatiDaScaricare = 0x80;

    /// <summary>
    /// ByteContati also tests this value as Stato bit 16, the same value as CompressoOSparso, which
    /// Interpreta sets for compressed or sparse data.
    /// </summary>
    private const int TipoInformazioni = 0x10;

    /// <summary>
    /// Upper bound of 4 MiB on an attribute list read from outside its record;
    /// EstensioniDallElencoFuoriScheda refuses longer ones.
    /// </summary>
    internal const int ElencoMassimo = 4 * 1024 * 1024;
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string nome, uint accesso, uint condivisione,
        nint sicurezza, uint creazione, uint flag, nint modello);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint codice, nint dentro, int lungDentro,
        [Out] byte[] fuori, int lungFuori, out int restituiti, nint overlapped);

    /// <summary>
    /// Returns null when the path is not a bare drive root; otherwise hands the normalized root,
    /// such as "C:\", to the disk index.
    /// </summary>
    public static Dictionary<string, Misura>? MisuraCartelleDellaRadice(string radice,
        CancellationToken ct)
    {
        var lettera = LetteraDellaRadice(radice);
        return lettera is null ? null : Indice.IndiceDeiDischi.MisuraFigli(lettera, ct);
    }
    /// <summary>
    /// After trimming, accepts only a letter and a colon, optionally followed by one slash or
    /// backslash: " d: " gives "d:\", "E:/" gives "E:\", and "C:\Temp" or "" give null.
    /// </summary>
    internal static string? LetteraDellaRadice(string percorso)
    {
        if (string.IsNullOrWhiteSpace(percorso)) return null;
        var p = percorso.Trim();
        return p.Length == 2 && p[1] == ':' && char.IsLetter(p[0]) ? p + "\\"
             : p.Length == 3 && p[1] == ':' && (p[2] == '\\' || p[2] == '/') && char.IsLetter(p[0]) ? p[..2] + "\\"
             : null;
    }

    /// <summary>
    /// NumeroDiSerie is the first eight bytes of the buffer; RecordNellaTabella is the value at
    /// 0x38 divided by ByteRecord, so 1 MiB at 1024 bytes per record gives 1024.
    /// </summary>
    internal readonly record struct DatiDelVolume(long NumeroDiSerie, int ByteRecord, long RecordNellaTabella);

    /// <summary>
    /// Returns null when the call fails, fewer than 0x58 bytes come back, the per-record size is
    /// outside 512–65536 or the value at 0x38 is not positive, so the division never uses zero.
    /// </summary>
    internal static DatiDelVolume? Interroga(SafeFileHandle volume)
    {
        var t = new byte[96];
        if (!DeviceIoControl(volume, FsctlGetNtfsVolumeData, 0, 0, t, t.Length, out var n, 0) || n < 0x58)
            return null;
        var bytePerSettore = BinaryPrimitives.ReadUInt32LittleEndian(t.AsSpan(TipoNome));
        var bytePerVolume = BinaryPrimitives.ReadInt64LittleEndian(t.AsSpan(0x38));
        return bytePerSettore is < 512 or > 65536 || bytePerVolume <= 0
            ? null : new DatiDelVolume(BinaryPrimitives.ReadInt64LittleEndian(t),
                (int)bytePerSettore, bytePerVolume / bytePerSettore);
    }

    /// <summary>
    /// Drops the trailing backslash so "C:\" opens \\.\C:. The caller owns the handle and must
    /// check IsInvalid, since failure gives an invalid handle rather than an exception.
    /// </summary>
    internal static SafeFileHandle ApriIlVolume(string lettera) => CreateFileW(@"\\.\" + lettera.TrimEnd('\\'),
        0x80000000, 3, 0, 3, 0, 0);

    /// <summary>
    /// Returns null on any failed query or read and when fewer than tot records were parsed, so
    /// callers get either a full table or none. passo gets the records done so far and the total
    /// after each block, and ct is checked once per block.
    /// </summary>
    internal static Tabella? Leggi(SafeFileHandle volume, CancellationToken ct, bool tuttiINomi = false,
        Action<long, long>? passo = null)
    {
        var t = new byte[96];
        if (!DeviceIoControl(volume, FsctlGetNtfsVolumeData, 0, 0, t, t.Length, out var n, 0) || n < 0x58)
            return null;
        // Cluster numbers below are multiplied by clusterPerRecord to get byte offsets on the
        // volume; ByteDelCluster reads this same field.
        var byteCluster = BinaryPrimitives.ReadUInt32LittleEndian(t.AsSpan(0x28));
        var clusterPerRecord = BinaryPrimitives.ReadUInt32LittleEndian(t.AsSpan(0x2C));
        var byteRecord = BinaryPrimitives.ReadUInt32LittleEndian(t.AsSpan(TipoNome));
        if (clusterPerRecord == 0 || byteRecord < 512 || byteRecord > 65536) return null;
        var nSerie = BinaryPrimitives.ReadInt64LittleEndian(t.AsSpan(0x38));
        var mftOffset = BinaryPrimitives.ReadInt64LittleEndian(t.AsSpan(0x40));
        // nSerie is treated as the byte length of the table, so dividing it by byteRecord gives
        // tot.
        if (nSerie <= 0 || byteCluster == 0) return null;
        // The buffer is at least one cluster long, but only the first byteRecord bytes are fixed
        // up and parsed.
        var recordUno = new byte[Math.Max(byteRecord, byteCluster)];
        // The record at the table's start describes the table itself, and its data runs say where
        // every later record lies.
        if (RandomAccess.Read(volume, recordUno, mftOffset * clusterPerRecord) < byteRecord) return null;
        if (!Aggiusta(recordUno.AsSpan(0, (int)byteRecord))) return null;
        var pezzi = PezziDeiDati(recordUno.AsSpan(0, (int)byteRecord));
        // PezziDeiDati also returns null when that record holds an attribute list, so a table
        // spread over extension records is not read.
        if (pezzi is null || pezzi.Count == 0) return null;

        // Capped below int.MaxValue because records are indexed by int.
        var tot = (int)Math.Min(int.MaxValue - 1, nSerie / byteRecord);
        // Occupato starts at -1 in every slot, meaning no compressed or sparse size was seen;
        // Modificato is allocated only in full-name mode.
        var elenco = new Tabella { Record = tot, Dimensione = new long[tot], Occupato = new long[tot], Allocato = new long[tot], Stato = new byte[tot],
            Completo = tuttiINomi, Modificato = tuttiINomi ? new long[tot] : [],
            ByteRecord = (int)byteRecord };
        Array.Fill(elenco.Occupato, -1);
        if (tuttiINomi)
            elenco.Nomi = new char[Math.Max(1<<16, Math.Min(tot, 4_000_000)*16)];
        var blocco = new byte[BloccoLettura];
        long numero = 0;
        foreach (var (offset, lunghezza) in pezzi)
        {
            // Byte position of this run on the volume, and its length in bytes.
            var letti = offset * clusterPerRecord;
            var daLeggere = lunghezza * clusterPerRecord;
            for (long fatti = 0; fatti < daLeggere && numero < tot; )
            {
                ct.ThrowIfCancellationRequested();
                var quanti = (int)Math.Min(blocco.Length, daLeggere - fatti);
                // Trimmed to whole records so no record is split between blocks: with 1024-byte
                // records and 5000 bytes left, quanti becomes 4096.
                quanti -= quanti % (int)byteRecord;
                if (quanti <= 0) break;
                var r = RandomAccess.Read(volume, blocco.AsSpan(0, quanti), letti + fatti);
                if (r <= 0) return null;
                // Record numbers follow position across the runs taken in order, so run order must
                // match table order.
                for (int p = 0; p + byteRecord <= r && numero < tot; p += (int)byteRecord, numero++)
                    Interpreta(elenco, (int)numero, blocco.AsSpan(p, (int)byteRecord));
                fatti += r;
                passo?.Invoke(numero, tot);
            }
        }
        return numero < tot ? null : elenco;
    }
    /// <summary>
    /// Checks the "FILE" signature and undoes the update sequence. The last two bytes of each
    /// 512-byte sector must equal the sentinel stored at aggiunta, and are replaced by the saved
    /// pair that follows it. sommaErate counts the sentinel plus one pair per sector, so 3 means
    /// two sectors. The span is changed in place, which is why Interpreta accepts giaAggiustato for
    /// records already fixed up.
    /// </summary>
    private static bool Aggiusta(Span<byte> r)
    {
        if (r.Length < 0x30 || r[0] != 'F' || r[1] != 'I' || r[2] != 'L' || r[3] != 'E') return false;
        int aggiunta = BinaryPrimitives.ReadUInt16LittleEndian(r[4..]), sommaErate = BinaryPrimitives.ReadUInt16LittleEndian(r[6..]);
        // Rejects counts that would read the array or a sector end past the record.
        if (sommaErate < 2 || aggiunta + sommaErate * 2 > r.Length || (sommaErate - 1) * 512 > r.Length) return false;
        ushort sentinella = BinaryPrimitives.ReadUInt16LittleEndian(r[aggiunta..]);
        for (int k = 1; k < sommaErate; k++)
        {
            int fine = k * 512 - 2;
            if (BinaryPrimitives.ReadUInt16LittleEndian(r[fine..]) != sentinella) return false;
            r[fine] = r[aggiunta + k * 2]; r[fine + 1] = r[aggiunta + k * 2 + 1];
        }
        return true;
    }
    internal enum Letto { Niente, Base, Estensione }
    /// <summary>
    /// Returns Niente for unreadable, unused or out-of-range records, Base for a record that stands
    /// for itself, and Estensione when the base reference is set. In that case every size, flag and
    /// name found is credited to the base record. proprietarioAtteso, when given, rejects any other
    /// owner.
    /// </summary>
    internal static Letto Interpreta(Tabella t, int numero, Span<byte> r, bool giaAggiustato = false,
        List<int>? estensioni = null, int proprietarioAtteso = -1, ElencoFuoriScheda? fuori = null)
    {
        // With giaAggiustato, a record that was already fixed up passes on its signature alone.
        if (!Aggiusta(r) && !(giaAggiustato && r.Length >= 0x30 && r[0] == 'F'
               && r[1] == 'I' && r[2] == 'L' && r[3] == 'E')) return Letto.Niente;
        var stato = BinaryPrimitives.ReadUInt16LittleEndian(r[0x16..]);
        // Bit 1 of the flags word marks the record in use; bit 2, tested below, marks a folder.
        if ((stato & 1) == 0) return Letto.Niente;
        // Se è l'estensione di un altro record, i dati vanno a quello.
        var quale = BinaryPrimitives.ReadInt64LittleEndian(r[0x20..]) & 0x0000_FFFF_FFFF_FFFF;
        var osservato = quale != 0 ? (int)Math.Min(quale, int.MaxValue) : numero;
        if (osservato < 0 || osservato >= t.Record) return Letto.Niente;
        if (proprietarioAtteso >= 0 && osservato != proprietarioAtteso) return Letto.Niente;
        // Only base records set InUso and Cartella, so an extension on its own never marks its
        // owner as existing.
        if (quale == 0)
        {
            t.Stato[osservato] |= InUso;
            if ((stato & 2) != 0) t.Stato[osservato] |= Cartella;
        }
        // Offset of the first attribute. The loop stops at the end marker, or at any length that
        // is under 16 or runs past the record.
        int o = BinaryPrimitives.ReadUInt16LittleEndian(r[0x14..]);
        while (o + 0x10 <= r.Length)
        {
            uint tipo = BinaryPrimitives.ReadUInt32LittleEndian(r[o..]);
            if (tipo == 0xFFFF_FFFF) break;
            int lung = (int)BinaryPrimitives.ReadUInt32LittleEndian(r[(o + 4)..]);
            if (lung < 0x10 || o + lung > r.Length) break;
            var a = r.Slice(o, lung);
            // Byte 8 is zero for a resident attribute, whose value lies inside the record; byte 9
            // is kept as nomeCorto.
            bool residente = a[8] == 0;
            int nomeCorto = a[9];
            // System records below PrimoRecordUtente get no arcs.
            if (tipo == TipoNome && residente && osservato >= PrimoRecordUtente)
            {
                // Il nome corto (8.3) non va guardato.
                int dd = BinaryPrimitives.ReadUInt16LittleEndian(a[20..]);
                if (dd + 66 <= a.Length)
                {
                    var nome = a[dd..];
                    if (nome[65] != 2) // 2 = solo DOS, il nome corto
                    {
                        int lung2 = nome[64];
                        // The name length in UTF-16 chars is at byte 64 and the name itself at
                        // byte 66. Each accepted name adds one arc, so a file with two long names
                        // gets two arcs.
                        if (66 + lung2 * 2 <= nome.Length)
                        {
                            var padre = BinaryPrimitives.ReadInt64LittleEndian(nome) & 0x0000_FFFF_FFFF_FFFF;
                            // The bytes are reinterpreted in place as chars. The last argument
                            // keeps the string only for names under the root record, which is all
                            // that non-full mode stores.
                            t.AggiungiArco(osservato, (int)Math.Min(padre, int.MaxValue),
                                System.Runtime.InteropServices.MemoryMarshal.Cast<byte, char>(nome.Slice(66, lung2 * 2)), padre == RecordRadice);
                        }
                    }
                }
            }
            else if (tipo == TipoInformazioni && residente)
            {
                int o2 = BinaryPrimitives.ReadUInt16LittleEndian(a[20..]);
                if (o2 + 36 <= a.Length)
                {
                    // Modificato is filled only in full-name mode; the two attribute bits below
                    // set SoloOnline and DatiDaScaricare.
                    if (t.Completo) t.Modificato[osservato] = BinaryPrimitives.ReadInt64LittleEndian(a[(o2 + 8)..]);
                    int attr = BinaryPrimitives.ReadInt32LittleEndian(a[(o2 + 0x20)..]);
                    if ((attr & 0x1000) != 0) t.Stato[osservato] |= SoloOnline;
                    if ((attr & 0x400000) != 0) t.Stato[osservato] |= DatiDaScaricare;
                }
            }
            else if (tipo == TipoDati && nomeCorto == 0)
            {
                // Only data with nomeCorto zero counts. Resident size is the value length;
                // non-resident sizes are read only from the extent starting at cluster 0.
                if (residente) t.Dimensione[osservato] = BinaryPrimitives.ReadUInt32LittleEndian(a[0x10..]);
                else if (BinaryPrimitives.ReadInt64LittleEndian(a[0x10..]) == 0 && a.Length >= 64)
                {
                    t.Dimensione[osservato] = BinaryPrimitives.ReadInt64LittleEndian(a[0x30..]);
                    ushort fl = BinaryPrimitives.ReadUInt16LittleEndian(a[0x0C..]);
                    // When flag bits 0x8001 are set and the attribute is long enough, the value at
                    // 0x40 goes to Occupato and bit 16 is set; Allocato then takes that value,
                    // otherwise the one at 0x28.
                    if ((fl & 0x8001) != 0 && a.Length >= 72)
                    {
                        t.Occupato[osservato] = BinaryPrimitives.ReadInt64LittleEndian(a[0x40..]);
                        t.Stato[osservato] |= 16;
                    }
                    t.Allocato[osservato] = (fl & 0x8001) != 0 && a.Length >= 72 ? t.Occupato[osservato]
                        : BinaryPrimitives.ReadInt64LittleEndian(a[0x28..]);
                }
            }
            else if (tipo == TipoReparse) {
                // A reparse tag that is not recognized or can't be read marks the record
                // Collegamento, which keeps folder walks from descending into it.
                if (residente)
                {
                    int dd = BinaryPrimitives.ReadUInt16LittleEndian(a[20..]);
                    if (dd + 4 <= a.Length)
                    {
                        uint marca = BinaryPrimitives.ReadUInt32LittleEndian(a[dd..]);
                        // Compressione di Windows (WOF).
                        if (marca == 0x80000017) t.Stato[osservato] |= CompressoDaWindows;
                        // File del cloud, qualunque sia la sottoparte del tag.
                        else if ((marca & 0xFFFF0FFF) == 0x9000001A) t.Stato[osservato] |= DelCloud;
                        else t.Stato[osservato] |= Collegamento;
                    }
                    else t.Stato[osservato] |= Collegamento;
                }
                else t.Stato[osservato] |= Collegamento;
            }
            else if (tipo == 0x20 && !residente && fuori is not null && a.Length >= 64)
            {
                // Elenco degli attributi non residente: i suoi pezzi vanno letti a parte, su richiesta.
                fuori.Pezzi = PezziDi(a);
                // Pezzi is null if the runs can't be decoded; EstensioniDallElencoFuoriScheda then
                // returns false.
                fuori.Lunghezza = BinaryPrimitives.ReadInt64LittleEndian(a[0x30..]);
            }
            else if (tipo == 0x20 && estensioni is not null && residente)
            {
                // File spezzato in più record: l'elenco residente li nomina tutti.
                int da = BinaryPrimitives.ReadUInt16LittleEndian(a[20..]);
                int usato = (int)BinaryPrimitives.ReadUInt32LittleEndian(a[0x10..]);
                // numero is passed as the base, so entries pointing back at this record are not
                // added.
                if (da + usato <= a.Length) RaccogliEstensioni(a.Slice(da, usato), numero, estensioni);
            }
            o += lung;
        }
        return quale != 0 ? Letto.Estensione : Letto.Base;
    }
    /// <summary>
    /// Walks attribute list entries of at least 26 bytes. Each entry gives a type, the entry
    /// length, a name length at byte 6, a starting cluster at 8 and an owning record at 0x10.
    /// Owners other than numeroBase are added once each for name, information and reparse entries,
    /// and for unnamed data starting at cluster 0.
    /// </summary>
    internal static void RaccogliEstensioni(ReadOnlySpan<byte> elenco, int numeroBase, List<int> estensioni)
    {
        for (int p = 0; p + 26 <= elenco.Length; )
        {
            uint tipo = BinaryPrimitives.ReadUInt32LittleEndian(elenco[p..]);
            int lung = BinaryPrimitives.ReadUInt16LittleEndian(elenco[(p + 4)..]);
            if (lung < 26 || p + lung > elenco.Length) break;
            long vcn = BinaryPrimitives.ReadInt64LittleEndian(elenco[(p + 8)..]);
            long padre = BinaryPrimitives.ReadInt64LittleEndian(elenco[(p + 0x10)..]) & 0x0000FFFFFFFFFFFF;
            if ((tipo == TipoNome || tipo == TipoInformazioni || tipo == TipoReparse
                    || (tipo == TipoDati && vcn == 0 && elenco[p + 6] == 0))
                && padre != numeroBase && padre < int.MaxValue)
                if (!estensioni.Contains((int)padre)) estensioni.Add((int)padre);
            p += lung;
        }
    }
    /// <summary>
    /// Reads the non-resident list run by run through leggi at offset*byteCluster, joins the bytes
    /// up to fuori.Lunghezza, then passes them to RaccogliEstensioni. Example: Lunghezza 5000 with
    /// one 2-cluster run of 4096-byte clusters reads 8192 bytes and copies the first 5000. Returns
    /// false and adds nothing on missing runs, bad sizes, a throwing or short read, or too little
    /// data.
    /// </summary>
    internal static bool EstensioniDallElencoFuoriScheda(ElencoFuoriScheda? fuori, int numeroBase, long byteCluster,
        Func<long, int, byte[]> leggi, List<int> estensioni)
    {
        if (fuori?.Pezzi is not { Count: >0 } || byteCluster <= 0 || fuori.Lunghezza is <= 0 or >ElencoMassimo) return false;
        var elenco = new byte[fuori.Lunghezza];
        int fatti = 0;
        foreach (var (offset, lunghezza) in fuori.Pezzi)
        {
            if (fatti >= elenco.Length) break;
            var ampiezza = lunghezza * byteCluster;
            // Each run is limited to ElencoMassimo plus one cluster, which also keeps the int cast
            // of ampiezza in range.
            if (offset < 0 || lunghezza <= 0 || ampiezza > ElencoMassimo + byteCluster) return false;
            byte[] letti;
            try { letti = leggi(offset * byteCluster, (int)ampiezza); } catch { return false; }
            // A read is short only against the bytes still needed, so the last run may return less
            // than its full span.
            if (letti == null || letti.Length < Math.Min(ampiezza, elenco.Length - fatti)) return false;
            var copia = Math.Min(letti.Length, elenco.Length - fatti);
            Array.Copy(letti, 0, elenco, fatti, copia);
            fatti += copia;
        }
        if (fatti < elenco.Length) return false;
        RaccogliEstensioni(elenco, numeroBase, estensioni);
        return true;
    }
    /// <summary>
    /// Decodes the run list starting at the offset stored at 0x20. In each header byte, the low
    /// four bits give the size of the length field and the high four the size of the offset field;
    /// both fields are little-endian. The offset is signed and relative to the previous run's
    /// start. Example: 21 10 00 01 then 11 08 F0 gives (256, 16), then (240, 8), since F0 is −16.
    /// </summary>
    internal static List<(long Offset, long Lunghezza)>? PezziDi(ReadOnlySpan<byte> a)
    {
        if (a.Length < 0x22) return null;
        var pezzi = new List<(long, long)>();
        int p = BinaryPrimitives.ReadUInt16LittleEndian(a[0x20..]);
        long vcn = 0;
        while (p < a.Length && a[p] != 0)
        {
            int lo = a[p] & 15, lv = a[p] >> 4;
            if (lo == 0 || lo > 8 || lv > 8 || p + 1 + lo + lv > a.Length) return null;
            long lun = 0;
            for (int k = lo - 1; k >= 0; k--) lun = lun << 8 | a[p + 1 + k];
            if (lv == 0) return null; // un pezzo senza principio è un buco, qui non s'ammette
            long dist = 0;
            for (int k = lv - 1; k >= 0; k--) dist = dist << 8 | a[p + 1 + lo + k];
            // Sign-extends from the top bit of the last, most significant offset byte.
            if ((a[p + lo + lv] & 0x80) != 0) dist -= 1L << (lv * 8);
            vcn += dist;
            pezzi.Add((vcn, lun));
            p += 1 + lo + lv;
        }
        return pezzi;
    }
    /// <summary>
    /// Returns the field at 0x2C, the same one Leggi multiplies cluster numbers by, or 0 when the
    /// query fails.
    /// </summary>
    internal static long ByteDelCluster(SafeFileHandle volume)
    {
        var t = new byte[96];
        return DeviceIoControl(volume, FsctlGetNtfsVolumeData, 0, 0, t, t.Length, out var n, 0) && n >= 0x30
            ? BinaryPrimitives.ReadUInt32LittleEndian(t.AsSpan(0x2C)) : 0;
    }

    /// <summary>
    /// Scans the table's own first record for non-resident data with nomeCorto zero and returns its
    /// runs. Resident data is passed over, and null is returned at the first attribute list or when
    /// no such data is found.
    /// </summary>
    private static List<(long Offset, long Lunghezza)>? PezziDeiDati(Span<byte> r)
    {
        int o = BinaryPrimitives.ReadUInt16LittleEndian(r[0x14..]);
        while (o + 0x10 <= r.Length)
        {
            uint tipo = BinaryPrimitives.ReadUInt32LittleEndian(r[o..]);
            if (tipo == 0xFFFF_FFFF) break;
            int lung = (int)BinaryPrimitives.ReadUInt32LittleEndian(r[(o + 4)..]);
            if (lung < 0x10 || o + lung > r.Length) break;
            var a = r.Slice(o, lung);
            if (tipo == TipoListaAttributi) return null;
            if (tipo == TipoDati && a[9] == 0 && a[8] != 0) return PezziDi(a);
            o += lung;
        }
        return null;
    }

    /// <summary>Quanto occupa davvero il file sul disco.</summary>
    internal static long ByteContati(Tabella t, int x)
    {
        var stato = t.Stato[x];
        long logici = t.Dimensione[x];
        if ((stato & SoloOnline) != 0) return 0; // dati solo online: niente sul disco
        if ((stato & DelCloud) != 0)
        {
            // File del cloud ancora da scaricare, o compresso/sparso senza nulla allocato: niente.
            if ((stato & DatiDaScaricare) != 0 || ((stato & TipoInformazioni) != 0 && logici > 0 && t.Allocato[x] == 0))
                return 0;
        }
        long mbr = t.Occupato[x];
        return mbr > 0 && mbr < logici ? mbr : logici;
    }

    /// <summary>
    /// Per-record arrays are indexed by record number, and parallel arc lists by arc number: arc k
    /// links Figlio[k] to Genitore[k] under one name. Names are stored either as strings in Nome,
    /// or, when Completo, packed in Nomi at NomeDove[k] with length NomeLungo[k].
    /// </summary>
    internal sealed class Tabella
    {
        public int Record;
        public bool Completo;
        public long[] Dimensione = [], Occupato = [], Allocato = [];
        public byte[] Stato = [];
        public List<int> Figlio = [], Genitore = [];
        public List<string?> Nome = [];
        public char[] Nomi = [];
        public List<int> NomeDove = [];
        public List<byte> NomeLungo = [];
        /// <summary>
        /// Chars of Nomi already used; AggiungiArco appends from here.
        /// </summary>
        public int NomiUsati;
        public long[] Modificato = [];
        /// <summary>
        /// Compares ignoring case; in non-full mode a null name matches only an empty span.
        /// </summary>
        public bool HaNome(int arco, ReadOnlySpan<char> nome)
            => Completo ? nome.Equals(Nomi.AsSpan(NomeDove[arco], NomeLungo[arco]), StringComparison.OrdinalIgnoreCase)
                        : nome.Equals(Nome[arco].AsSpan(), StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// In non-full mode, only arcs whose parent was the root record have a stored name.
        /// </summary>
        public string NomeDi(int arco) => Completo ? new string(Nomi, NomeDove[arco], NomeLungo[arco]) : Nome[arco]!;
        public void AggiungiArco(int figlio, int genitore, ReadOnlySpan<char> nome, bool tieniIlNome)
        {
            Figlio.Add(figlio); Genitore.Add(genitore);
            if (!Completo) { Nome.Add(tieniIlNome ? new string(nome) : null); return; }
            if (NomiUsati + nome.Length > Nomi.Length)
                Array.Resize(ref Nomi, Math.Max(Nomi.Length * 2, Math.Max(1 << 16, NomiUsati + nome.Length)));
            nome.CopyTo(Nomi.AsSpan(NomiUsati));
            NomeDove.Add(NomiUsati);
            // The length is kept in a byte capped at 255; names from Interpreta fit, since their
            // length comes from a single byte.
            NomeLungo.Add((byte)Math.Min(255, nome.Length));
            NomiUsati += nome.Length;
        }
        public int ByteRecord;
        /// <summary>
        /// Only grows. New slots get Occupato -1, as in Leggi, and zeros elsewhere; the arc lists
        /// are untouched.
        /// </summary>
        public void Allarga(int record)
        {
            if (record <= Record) return;
            int vecchio = Record;
            Array.Resize(ref Dimensione, record); Array.Resize(ref Occupato, record); Array.Resize(ref Allocato, record);
            Array.Resize(ref Stato, record);
            if (Completo) Array.Resize(ref Modificato, record);
            Array.Fill(Occupato, -1, vecchio, record - vecchio);
            Record = record;
        }
        /// <summary>
        /// Returns a record to the state of a fresh slot, with Occupato -1; arcs already added for
        /// it remain.
        /// </summary>
        public void Azzera(int record)
        {
            Stato[record] = 0; Dimensione[record] = 0; Occupato[record] = -1; Allocato[record] = 0;
            if (Completo) Modificato[record] = 0;
        }
    }

    /// <summary>Elenco degli attributi non residente: i suoi pezzi, da leggere su richiesta.</summary>
    internal sealed class ElencoFuoriScheda
    {
        /// <summary>
        /// Runs as decoded by PezziDi, in cluster units.
        /// </summary>
        public List<(long Offset, long Lunghezza)>? Pezzi;
        /// <summary>
        /// Byte length of the list, used to trim the data read from the last run.
        /// </summary>
        public long Lunghezza;
    }

    /// <summary>Elenco compresso e denso dei figli di ogni cartella, per calcolarne la misura.</summary>
    internal sealed class Struttura
    {
        /// <summary>
        /// Inizio has one slot more than there are records. The children of folder p are
        /// Figli[Inizio[p]] up to Figli[Inizio[p+1]] exclusive, and they hold arc numbers, not
        /// record numbers.
        /// </summary>
        public int[] Inizio = [];
        public int[] Figli = [];
        /// <summary>
        /// First arc number of each record, or -1 for a record with no name.
        /// </summary>
        public int[] PrimoNome = [];
    }

    /// <summary>
    /// Byte is the on-disk size from ByteContati, File the file count, Occupato the allocated size.
    /// </summary>
    public readonly record struct Misura(long Byte, int File, long Occupato = 0);

    /// <summary>
    /// Measures each direct child of the root record.
    /// </summary>
    internal static Dictionary<string, Misura> Somma(Tabella t, CancellationToken ct)
        => SommaFigli(t, Struttura_(t), RecordRadice, ct);
    /// <summary>
    /// Counts arcs per parent, turns the counts into running starts, then fills each parent's slots
    /// in arc order. Example: arcs with parents 5, 5, 7 give Inizio[6]=2 and Inizio[8]=3, so folder
    /// 5 owns Figli[0..2) and folder 7 owns Figli[2..3). Arcs with a negative child or an
    /// out-of-range parent are left out.
    /// </summary>
    internal static Struttura Struttura_(Tabella t)
    {
        var n = t.Figlio.Count;
        var st = new Struttura { Inizio = new int[t.Record + 1], Figli = new int[n], PrimoNome = new int[t.Record] };
        for (int k = 0; k < n; k++)
        {
            int p = t.Genitore[k];
            if (t.Figlio[k] >= 0 && p >= 0 && p < t.Record) st.Inizio[p + 1]++;
        }
        for (int k = 0; k < t.Record; k++) st.Inizio[k + 1] += st.Inizio[k];
        // A copy serves as the fill cursor, so Inizio keeps the range starts.
        var fatti = (int[])st.Inizio.Clone();
        for (int k = 0; k < n; k++)
        {
            var p = t.Genitore[k];
            if (t.Figlio[k] >= 0 && p >= 0 && p < t.Record) st.Figli[fatti[p]++] = k;
        }
        Array.Fill(st.PrimoNome, -1);
        for (int k = 0; k < n; k++)
        {
            var f = t.Figlio[k];
            if (f >= 0 && f < t.Record && st.PrimoNome[f] < 0) st.PrimoNome[f] = k;
        }

        return st;
    }
    /// <summary>
    /// Gives one entry per name directly under cartella. A file reports its own size with count 1,
    /// and a folder that is not a link reports SommaSotto's totals. visitati is shared by all
    /// children, so a folder reachable under two children is totalled only under the first. Names
    /// that differ only in case overwrite each other, and the later arc wins.
    /// </summary>
    internal static Dictionary<string, Misura> SommaFigli(Tabella t, Struttura st, int cartella,
        CancellationToken ct)
    {
        var inizio = st.Inizio; var figli = st.Figli;
        var risultato = new Dictionary<string, Misura>(StringComparer.OrdinalIgnoreCase);
        if (cartella < 0 || cartella >= t.Record) return risultato;
        var visitati = new bool[t.Record]; var pila = new Stack<int>();
        for (int k = inizio[cartella]; k < inizio[cartella + 1]; k++)
        {
            var arco = figli[k]; var f = t.Figlio[arco];
            // System records below PrimoRecordUtente are skipped.
            if (f < PrimoRecordUtente) continue;
            if ((t.Stato[f] & (InUso | Cartella)) == InUso)
                risultato[t.NomeDi(arco)] = new Misura(ByteContati(t, f), 1, t.Allocato[f]);
            else if ((t.Stato[f] & (InUso | Cartella)) == (InUso | Cartella) && (t.Stato[f] & Collegamento) == 0)
            { var (b, n, o) = SommaSotto(t, st, f, visitati, pila, ct); risultato[t.NomeDi(arco)] = new Misura(b, n, o); }
        }
        return risultato;
    }
    /// <summary>
    /// Walks folders depth-first with an explicit stack and marks each in visitate before pushing
    /// it, so repeated parent arcs can't loop. Each file name found adds its bytes and one to the
    /// count, so a file with two names in the tree counts twice in both. Allocation is added only
    /// at the record's first arc overall, which may lie outside this tree.
    /// </summary>
    internal static (long Byte, int File, long Occupato) SommaSotto(Tabella t, Struttura st, int cartella,
        bool[] visitate, Stack<int> pila, CancellationToken ct)
    {
        var inizio = st.Inizio; var figli = st.Figli; var primoNome = st.PrimoNome;
        long byte_ = 0, occupato = 0;
        int file = 0;
        pila.Clear(); 
        pila.Push(cartella); 
        visitate[cartella] = true;
        while (pila.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var i = pila.Pop();
            for (int k = inizio[i]; k < inizio[i + 1]; k++)
            {
                int arco = figli[k];
                int f = t.Figlio[arco];
                var stato = t.Stato[f];
                // Unused records are skipped, whether they are files or folders.
                if ((stato & InUso) == 0) continue;
                if ((stato & Cartella) != 0)
                { if ((stato & Collegamento) == 0 && !visitate[f]) { visitate[f] = true; pila.Push(f); } continue; }
                byte_ += ByteContati(t, f);
                file++;
                // Con più nomi l'occupazione si conta una volta sola, al primo nome.
                if (primoNome[f] == arco) occupato += t.Allocato[f];
            }
        }
        return (byte_, file, occupato);
    }
    /// <summary>Ogni cartella del volume con la somma dei soli file che contiene direttamente, letta dall'indice.
    /// Costosa: legge tutto l'indice con i nomi.</summary>
    internal static List<(string Percorso, long Byte, int File)>? SommeDirette(string radice, CancellationToken ct)
    {
        // Returns null for a path that is not a root, a volume that can't be opened or an
        // incomplete table. Each folder gets the bytes and count of the files whose arcs point
        // straight at it, and a file with several names counts once per name.
        var lettera = LetteraDellaRadice(radice);
        if (lettera is null) return null;
        // Same device path as ApriIlVolume; the handle is disposed when the method returns.
        using var volume = CreateFileW(@"\\.\" + lettera.TrimEnd('\\'), 0x80000000, 3, 0, 3, 0, 0);
        if (volume.IsInvalid) return null;
        var t = Leggi(volume, ct, tuttiINomi: true);
        if (t is null) return null;
        var nome = new string?[t.Record]; var genitore = new int[t.Record];
        var byte_ = new long[t.Record]; var file = new int[t.Record];
        for (int k = 0; k < t.Figlio.Count; k++)
        {
            var f = t.Figlio[k]; var p = t.Genitore[k];
            if (f < 0 || p < 0 || p >= t.Record || (t.Stato[f] & InUso) == 0) continue;
            // A folder keeps only its first name and parent, which define its single path.
            if ((t.Stato[f] & Cartella) != 0) { if (nome[f] == null) { nome[f] = t.NomeDi(k); genitore[f] = p; } }
            else { byte_[p] += ByteContati(t, f); file[p]++; }
        }
        var risultato = new List<(string, long, int)>();
        for (int k = 0; k < t.Record; k++)
        {
            // Folders without a name are skipped, except the root, which yields the bare drive
            // path.
            if (k != RecordRadice && nome[k] == null) continue;
            var nomi = new List<string>(); int c = k, g = 0; bool semTrucco = false;
            // Climbs parent links for at most 1000 steps. A chain that doesn't reach the root
            // within that limit, or that passes through a link, is dropped below.
            while (c != RecordRadice && g++ < 1000 && nome[c] != null)
            {
                if ((t.Stato[c] & Collegamento) != 0) semTrucco = true; // giunzione o collegamento: percorso non vero
                nomi.Add(nome[c]!); c = genitore[c];
            }
            if (c != RecordRadice || semTrucco) continue;
            nomi.Reverse();
            // For the root itself the name list is empty, and combining "C:\" with "" gives "C:\".
            risultato.Add((Path.Combine(lettera, string.Join("\\", nomi)), byte_[k], file[k]));
        }
        return risultato;
    }
}
