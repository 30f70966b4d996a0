using BraleTra.Services.Recupero.Formati;
using BraleTra.Services.Recupero.VeraCrypt;

namespace BraleTra.Services.Recupero.Ntfs;

/// <summary>
/// Rilegge la &lt;c&gt;$MFT&lt;/c&gt;, da cui si ricavano i nomi dei file assieme ai loro dati.
///
/// L’&lt;c&gt;$MFT&lt;/c&gt; non sta tutta in un punto: è un file come gli altri, e NTFS la tiene
/// sparsa su un certo numero di intervalli di cluster (i &lt;em&gt;run&lt;/em&gt; del suo elenco
/// dei pezzi). Per questo i record non hanno una posizione calcolabile dal solo numero:
/// prima si legge quell’elenco dal record 0, poi si raggiungono i record attraverso di esso.
/// </summary>
public sealed class TabellaMft
{
    /// <summary>Primo record che non corrisponda a un file di sistema.</summary>
    public const long PrimoRecordUtente = 16;

    /// <summary>Record della directory radice.</summary>
    public const long RecordRadice = 5;

    /// <summary>Record di &lt;c&gt;$Bitmap&lt;/c&gt;: la mappa dei cluster del volume.</summary>
    public const long RecordBitmap = 6;

    private readonly ILettoreVolume _lettore;
    private readonly GeometriaNtfs _g;

    // L’$MFT può essere sparsa su più run e troppo grande per stare tutta in memoria.
    // Si tengono quindi pochi pezzi letti di recente e, quando il record cercato non è in
    // uno di quelli, si rilegge il tratto contiguo che lo contiene (al più
    // ByteDaLeggereInsieme byte), scartando un posto libero o il pezzo usato meno di recente.
    private const long ByteDaLeggereInsieme = 512 * 1024;
    private const int QuantiPezzi = 4;

    private long _orologioDegliUsi;
    private readonly System.Collections.Generic.List<TrattoCluster> _pezzi = [];
    private readonly byte[][] _pezzi_dati = new byte[QuantiPezzi][];
    private readonly long[] _pezzi_da = new long[QuantiPezzi];
    private readonly int[] _pezzi_lunghi = new int[QuantiPezzi];
    private readonly long[] _pezzi_usati = new long[QuantiPezzi];

    private TabellaMft(ILettoreVolume lettore, GeometriaNtfs geometria)
    {
        _lettore = lettore;
        _g = geometria;
    }

    /// <summary>Numero di record effettivamente presenti nell’$MFT.</summary>
    public long QuantiRecord { get; private set; }

    /// <summary>
    /// Apre la tabella: legge il record di &lt;c&gt;$MFT&lt;/c&gt;, ne ricava l’elenco dei pezzi
    /// e calcola quanti record contiene. Restituisce &lt;c&gt;null&lt;/c&gt; se qualcosa non
    /// quadra: senza elenco non c’è modo serio di raggiungere i record.
    /// </summary>
    public static TabellaMft? Apri(ILettoreVolume lettore, GeometriaNtfs geometria)
    {
        if (lettore is null || geometria is null) return null;

        var t = new TabellaMft(lettore, geometria);

        // Il record 0 sta nel punto canonico indicato dal boot: è la prima cosa che va letta.
        var record0 = RecordMft.Leggi(LettureVolume.Blocco(lettore, geometria.InizioMft, geometria.ByteRecord),
            0, geometria.ByteSettore);
        if (record0 is null) return null;

        var daDati = record0.Attributo(0x80);
        if (daDati is null || !daDati.NonResidente || daDati.Tratti.Count == 0) return null;

        long clusterUsati = 0;
        foreach (var tratto in daDati.Tratti)
        {
            // Sparse runs are left out of _pezzi, so PosizioneRecord skips them and record numbers
            // after a hole map onto the following runs.
            if (tratto.Sparso) continue;     // un buco nell’$MFT non si legge: mancano i suoi record
            t._pezzi.Add(tratto);
            clusterUsati += tratto.Quanti;
        }
        if (t._pezzi.Count == 0) return null;

        long byteTabella = clusterUsati * geometria.ByteCluster;
        // DimensioneReale is used only when it is positive and smaller than the allocated
        // clusters. Example: 3 clusters of 4096 bytes give 12288, but a real size of 10240 with
        // 1024-byte records gives 10 records rather than 12.
        if (daDati.DimensioneReale > 0 && daDati.DimensioneReale < byteTabella)
            byteTabella = daDati.DimensioneReale;   // la coda dell’ultimo cluster non fa parte della tabella

        // Integer division drops a partial record at the end of the table.
        t.QuantiRecord = byteTabella / geometria.ByteRecord;
        return t;
    }

    /// <summary>
    /// Record numero &lt;paramref name="numero"/> dell’$MFT, oppure &lt;c&gt;null&lt;/c&gt; se manca
    /// (fuori dalla tabella, o pezzo illeggibile).
    ///
    /// Il record si cerca prima fra i pezzi letti di recente; se non c’è, si rilegge il tratto
    /// contiguo che lo contiene e lo si tiene in memoria, perché servirà per i record vicini.
    /// </summary>
    public RecordMft? Record(long numero)
    {
        if (!Pezzo(numero, out int quale, out int dentro)) return null;
        int dim = _g.ByteRecord;
        var copia = new byte[dim];
        // The record is copied so that RecordMft.Leggi can work on its own buffer, and a later
        // refill of this slot cannot change it.
        System.Array.Copy(_pezzi_dati[quale], dentro, copia, 0, dim);
        return RecordMft.Leggi(copia, numero, _g.ByteSettore);
    }

    /// <summary>
    /// Il record è in uso di sicuro? Vero solo se il record porta la firma &lt;c&gt;FILE&lt;/c&gt;
    /// e ha acceso il bit «in uso» nei suoi flag; in ogni altro caso la risposta è no.
    /// </summary>
    public bool InUsoDiSicuro(long numero)
    {
        // The answer is false whenever SaltaLeSchedeInUso is off or the record can't be reached,
        // so callers treat every such record as free to recover.
        if (!SaltaLeSchedeInUso || !Pezzo(numero, out int quale, out int dentro)) return false;

        var d = _pezzi_dati[quale];
        // Reads the signature and the flags straight from the cached bytes, without copying or
        // parsing the record; byte 22 is the low byte of the record's flag word.
        return d[dentro] == 'F' && d[dentro + 1] == 'I' && d[dentro + 2] == 'L' && d[dentro + 3] == 'E'
           && (d[dentro + 22] & 0x01) != 0;
    }

    internal static bool SaltaLeSchedeInUso = true;

    /// <summary>
    /// Trova il record fra i pezzi residenti, altrimenti rilegge il tratto che lo contiene
    /// e lo prende da lì, al posto di un pezzo libero o di quello usato meno di recente.
    /// </summary>
    private bool Pezzo(long numero, out int quale, out int dentro)
    {
        quale = -1;
        dentro = 0;
        long da = PosizioneRecord(numero, out long contiguiDaQui);
        if (da < 0) return false;

        int dim = _g.ByteRecord;
        quale = PezzoCheContiene(da, dim);
        if (quale < 0)
        {
            // The read stops at the end of the current run, because the next run of the $MFT sits
            // elsewhere on disk. Example: 300 KB left in the run gives a 300 KB read, while 2 MB
            // left gives 512 KB.
            int quanti = (int)System.Math.Min(ByteDaLeggereInsieme, contiguiDaQui);
            // A run shorter than a record still has to yield a whole record, so the read reaches
            // past the run's end.
            if (quanti < dim) quanti = dim;          // si legge almeno un record intero
            quale = IlPezzoDaButtare();
            // The buffer is reused if it is big enough, so its length can exceed the valid bytes;
            // _pezzi_lunghi holds the real count.
            if (_pezzi_dati[quale] is null || _pezzi_dati[quale].Length < quanti)
                _pezzi_dati[quale] = new byte[quanti];

            // The slot is marked empty before the read, so a failed or short read never leaves old
            // bytes labelled with the new position.
            _pezzi_da[quale] = -1;           // se la lettura fallisce non resta un pezzo fasullo
            _pezzi_lunghi[quale] = 0;
            var letto = LettureVolume.Blocco(_lettore, da, quanti, out int quantiLetti);
            if (quantiLetti <= 0) return false;

            System.Array.Copy(letto, _pezzi_dati[quale], quantiLetti);
            _pezzi_da[quale] = da;
            _pezzi_lunghi[quale] = quantiLetti;

            // A short read near the end of the volume may return fewer than one record's bytes;
            // the slot is kept, but this record is reported as missing.
            if (!DentroIlPezzo(quale, da, dim)) return false;   // meno di un record letto davvero
        }

        // Stamping the slot on every hit, not just on reads, is what makes IlPezzoDaButtare drop
        // the least recently used piece.
        _pezzi_usati[quale] = ++_orologioDegliUsi;
        dentro = (int)(da - _pezzi_da[quale]);
        return true;
    }

    /// <summary>Il pezzo residente che contiene questa finestra, oppure -1.</summary>
    private int PezzoCheContiene(long posizione, int quanti)
    {
        for (int i = 0; i < QuantiPezzi; i++)
            if (DentroIlPezzo(i, posizione, quanti)) return i;
        return -1;
    }

    private bool DentroIlPezzo(int quale, long posizione, int quanti) =>
        _pezzi_da[quale] >= 0 && posizione >= _pezzi_da[quale]
        && posizione + quanti <= _pezzi_da[quale] + _pezzi_lunghi[quale];

    /// <summary>Quale pezzo letto dal disco, per fare spazio a uno nuovo: uno vuoto se c'è, senno il più vecchio.</summary>
    private int IlPezzoDaButtare()
    {
        int piuVecchio = 0;
        for (int i = 0; i < QuantiPezzi; i++)
        {
            // An empty slot is taken first, so the four slots fill up before any piece is dropped.
            if (_pezzi_da[i] < 0) return i;          // c'è un posto libero: niente spreco
            if (_pezzi_usati[i] < _pezzi_usati[piuVecchio]) piuVecchio = i;
        }
        return piuVecchio;
    }

    /// <summary>Posizione sul disco del record, in byte (-1 se fuori tabella).</summary>
    public long PosizioneRecord(long numero) => PosizioneRecord(numero, out _);

    /// <summary>
    /// Posizione del record e quanti byte della $MFT seguono di seguito da lì, fino alla fine
    /// del tratto che lo contiene.
    /// </summary>
    private long PosizioneRecord(long numero, out long contiguiDaQui)
    {
        contiguiDaQui = 0;
        if (numero < 0) return -1;
        // Record numbers count only across the non-sparse runs, in the order they appear in the
        // run list.
        long daSalta = numero * _g.ByteRecord;

        foreach (var t in _pezzi)
        {
            long lun = t.Quanti * _g.ByteCluster;
            if (daSalta < lun)
            {
                contiguiDaQui = lun - daSalta;
                // contiguiDaQui measures from the record to the end of this run, not to the end of
                // the table.
                return _g.PosizioneCluster(t.PrimoCluster) + daSalta;
            }
            daSalta -= lun;
        }
        return -1;                       // record oltre la fine dell’$MFT
    }
}
